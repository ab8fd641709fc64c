using log4net;
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure
{
    /// <summary>
    /// Codes run 2001 to 2010. Only StripOK means success; every other value is a failure or an
    /// abort.
    /// </summary>
    public enum XFEStripCartridgeResultType
    {
        StripOK = 2001,
        MonitoringError = 2002,
        GripperReleaseError = 2003,
        TrayMovementError = 2004,
        ProbesMovementError = 2005,
        CartridgeDetectedError = 2006,
        NoCommunicationError = 2007,
        UnknownError = 2008,
        StripAborted = 2009,
        StallError = 2010,
        // Names the controller base (007) uses.
        BROKEN_STRIP_PACK = 2011,
        CartridgeNotRemoved = 2012,
        DoorOpen = 2013,
        FailToStrip = 2014,
        HomeError = 2015,
        MoveError = 2016,
        OTHER_STRIPPING_PROBLEM = 2017,
        STRIP_HOME_POSITION_NOT_FOUND = 2018,
        STRIP_MOVE_SENSOR_FAILED = 2019,
        STRIP_Y_START_POSITION_NOT_FOUND = 2020,
        STRIP_Z_START_POSITION_NOT_FOUND = 2021,
        UtilityPlateMissing = 2022,
        CARTRIDGE_STRIP_OK = StripOK,
        CartridgeDettectedAfterUnload = CartridgeDetectedError,
        CommunicationError = NoCommunicationError,
        NotConnected = NoCommunicationError,
        NotReleasedError = GripperReleaseError,
        NotStripped = CartridgeDetectedError,
        OperationAborted = StripAborted,
        STRIP_OK = StripOK,
        Success = StripOK,
        Unknown = UnknownError,
    }
}
