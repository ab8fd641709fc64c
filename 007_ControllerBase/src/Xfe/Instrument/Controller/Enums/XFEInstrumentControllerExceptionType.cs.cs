namespace Xfe.Instrument.Controller.Enums
{
    /// <summary>
    /// Numbered from 1001 so they never overlap the application error codes.
    /// </summary>
    public enum XFEInstrumentControllerExceptionType
    {
        LostCommunication = 1001,
        BadMessageLength = 1002,
        MessageCannotBeSent = 1003,
        CommunicationError = 1004
    }
}
