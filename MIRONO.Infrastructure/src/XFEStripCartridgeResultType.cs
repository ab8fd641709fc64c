/*
 * Result codes of a cartridge strip. Many names share one number, so the result names of several
 * controllers and simulators all map onto this one enum. An alias assigned from another member
 * carries its exact value, so comparisons go by number: Success, OK and Complete all equal
 * StripOK.
 */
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
        /// <summary>
        /// Six other names are aliases of 2001. Enum.ToString on 2001 may return any of those
        /// names, so test results by value, not by name.
        /// </summary>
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
        /// <summary>
        /// Numbering follows list position, and each alias leaves its slot unused; that is why
        /// 2026, 2039, 2050, 2055 and 2057 have no name.
        /// </summary>
        Aborted = 2023,
        COMMUNICATION_ERROR = 2024,
        CartridgeStillDetected = 2025,
        // The XFe8 controller (012) and its simulator (013) report a strip that succeeded so.
        Complete = StripOK,
        Controller_Error = 2027,
        Door_Error = 2028,
        ERROR_DETECTING_CARTRIDGE = 2029,
        ERROR_HOMING_GRIPPER = 2030,
        ERROR_STRIPPING_CARTRIDGE = 2031,
        EXCEPTION_CAUGHT = 2032,
        Last_Calibrant_Invalid = 2033,
        MotorError = 2034,
        MotorHardStopError = 2035,
        Motor_Error = 2036,
        Move_Failure = 2037,
        No_Connection = 2038,
        OK = StripOK,
        RobotFailure = 2040,
        TRAY_MOVEMENT_ERROR = 2041,
        XFEStripCartridgeResultTypeCalibrateError = 2042,
        XFEStripCartridgeResultTypeCartridgeStillDetected = 2043,
        XFEStripCartridgeResultTypeCommunication = 2044,
        XFEStripCartridgeResultTypeGripperError = 2045,
        XFEStripCartridgeResultTypeLostCommunication = 2046,
        XFEStripCartridgeResultTypeLostZCommunication = 2047,
        XFEStripCartridgeResultTypeLowError = 2048,
        /// <summary>
        /// 2049 is a value of its own, not an alias, so it does not compare equal to StripOK.
        /// </summary>
        XFEStripCartridgeResultTypeSuccess = 2049,
        // The XFe24 simulator (011) reports these results so.
        XFE_STRIP_CARTRIDGE_RESULT_CARTRIDGE_DETECTED_AFTER_STRIP = CartridgeDetectedError,
        XFE_STRIP_CARTRIDGE_RESULT_EXCEPTION = 2051,
        XFE_STRIP_CARTRIDGE_RESULT_GRIPPER_ERROR = 2052,
        XFE_STRIP_CARTRIDGE_RESULT_MOTOR_Z_BUSY = 2053,
        XFE_STRIP_CARTRIDGE_RESULT_MOTOR_Z_HOME_ERROR = 2054,
        XFE_STRIP_CARTRIDGE_RESULT_NO_CONNECTION = NoCommunicationError,
        XFE_STRIP_CARTRIDGE_RESULT_PROBE_INSTRUMENT_MOTOR_ERROR = 2056,
        XFE_STRIP_CARTRIDGE_RESULT_SUCCESSFUL = StripOK,
        ZHomeFailed = 2058
    }
}
