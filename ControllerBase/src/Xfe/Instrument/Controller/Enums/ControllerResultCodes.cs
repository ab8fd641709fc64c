namespace Xfe.Instrument.Controller.Enums
{
    /// <summary>
    /// Error numbers an action ends with (EndAction); the status bar shows the number.
    /// </summary>
    public enum ErrorCode
    {
        Cond_EndAction = 1,
        Cond_SerialPortFailure,
        Fin_ToSlow,
        Inter_EndAction,
        Load_CartridgeAlreadyOnTray,
        Load_EjectCancelledNoUser,
        Load_EjectCancelledUser,
        Load_PlateDoorOpen
    }

    /// <summary>
    /// Error numbers of the protocol-level failures (interrupt, method exception).
    /// </summary>
    public enum XFandangoMessageType
    {
        PROTOCOL_INTERRUPT_FAILURE = 301,
        METHODEXCEPTION
    }

    /// <summary>
    /// Result a protocol item reports with its status; 0 is the normal completion.
    /// </summary>
    public enum XFEMethodResult
    {
        XFE_METHOD_COMMAND_COMPLETE_WITHOUT_ERROR = 0
    }
}
