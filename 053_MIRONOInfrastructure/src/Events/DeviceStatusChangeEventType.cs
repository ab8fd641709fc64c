namespace MIRONO.Infrastructure.Events
{
    /// <summary>
    /// Codes are grouped by thousands: 1xxx is the tray, 2xxx the probes, 3xxx the cartridge.
    /// Unknown is 0 and therefore the default.
    /// </summary>
    public enum DeviceStatusChangeEventType
    {
        Unknown = 0,

        /// <summary>
        /// TrayError is 1012 even though it is listed first, after TrayBusyError at 1011. A new
        /// tray code should start at 1013.
        /// </summary>
        TrayError   = 1012,
        TrayMoving  = 1001,
        TrayMovingPR = 1002,
        TrayStalled = 1003,
		TrayPosUnknown = 1004,
		TrayPosLoad = 1005,
		TrayPosBarcode = 1006,
		TrayPosHome = 1007,
		TrayPosMeasure = 1008,

		TrayInterlockError = 1009,
		TrayCtrlError = 1010,
		TrayBusyError = 1011,

        /// <summary>
        /// ProbesError is 2015 even though it is listed first, after ProbesAgitating at 2014. A new
        /// probes code should start at 2016.
        /// </summary>
        ProbesError = 2015,
        ProbesMoving = 2001,
        ProbesStalled = 2002,
		ProbesPosUnknown = 2003,
		ProbesPosLoad = 2004,
		ProbesPosHome = 2005,
		ProbesPosInject = 2006,
		ProbesPosWait = 2007,
		ProbesPosMix = 2008,
		ProbesPosMeasure = 2009,

		ProbesInterlockError = 2010,
		ProbesCtrlError = 2011,
		ProbesBusyError = 2012,
        ProbesMovingPR = 2013,
        ProbesAgitating = 2014,

        CartridgeLoaded = 3000,
        CartridgeUnloaded = 3001,
        // Names the controller base (007) uses.
        CartridgeDetected = 3002,
        PROBESNOTREADY = 3003,
        PodAgitating = 3004,
        PodAlignedGrip = 3005,
        PodAlignedPipetting = 3006,
        PodAlignedSnap = 3007,
        PodClosing = 3008,
        PodFailedResetLimit = 3009,
        PodFailedResetPosition = 3010,
        PodHoming = 3011,
        PodMoving = 3012,
        PodMovingRunning = 3013,
        PodNotConnected = 3014,
        PodOpenedManual = 3015,
        PodStalled = 3016,
        PodStopped = 3017,
        TrayClosedManual = 3018,
        TrayClosing = 3019,
        TrayFailedResetLimit = 3020,
        TrayFailedResetPosition = 3021,
        TrayHoming = 3022,
        TrayMovingRunning = 3023,
        TrayNotConnected = 3024,
        TrayOpenedManual = 3025,
        TrayStopped = 3026,
        CARTRIDGELOADED = CartridgeLoaded,
        CARTRIDGENOTLOADED = CartridgeUnloaded,
        TRAYERROR = TrayError,
    }
}
