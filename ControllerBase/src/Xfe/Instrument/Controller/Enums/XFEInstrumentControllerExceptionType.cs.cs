/*
 * Lists instrument-controller exception kinds, each pinned to an explicit integer from 1001 to
 * 1020, so every name keeps its number if members are reordered or inserted.
 */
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
        CommunicationError = 1004,
        // Names the controller parts use.
        COMMUNICATION_CONTROLLER = 1005,
        CONTROLLER_NOT_PRESENT = 1006,
        Comm = 1007,
        CommunicationFailure = 1008,
        CommunicationLinkDown = 1009,
        Communication_Lost = 1010,
        ErrorUnexpectedly = 1011,
        ExceptionInMethodMonitorDoor = 1012,
        HardwareFailure = 1013,
        InstrumentControllerExceptionType_CommunicationIssue = 1014,
        InstrumentControllerExceptionType_InvalidTask = 1015,
        InstrumentIsNotConnected = 1016,
        LostCommunications = 1017,
        NoConnectionWithInstrument = 1018,
        XFEExceptionLostCommunication = 1019,
        XFEINSTRUMENTCONTROLLER_EXCEPT_TYPE_NORESPONSE = 1020,
    }
}
