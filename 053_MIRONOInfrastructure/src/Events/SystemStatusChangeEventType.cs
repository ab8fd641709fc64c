namespace MIRONO.Infrastructure.Events
{
    /// <summary>
    /// Values are explicit numbers, so new entries must take a new number rather than reuse or
    /// reorder existing ones.
    /// </summary>
    public enum SystemStatusChangeEventType
    {
        Offline = 0,
        BarcodeOffline = 1,
        BarcodeConnected = 2,
        BarcodeListChange = 3,
        CartridgeBarcodeDecoded = 4,
        PlateBarcodeDecoded = 5,
        BarcodeTimeout = 6,
        BarcodeImageCaptured = 7,
        Connected = 8,
        Connecting = 9,
        Error = 10,
        Communicating = 11,
        Running = 12,
        Idle = 13,
        Import = 14,
        Cancelled = 15,
        DeviceChange = 16,
        Paused = 17,
        Query = 18,
        Information = 19,
        NotConnected = 20,
        Busy = 21,
        NeedRestart = 22,
        NeedReboot = 23,
        AutomationModeChange = 24,
        StartSaving = 25,
        EndSaving = 26,
        ReadyToBeUsed = 27,
        /// <summary>
        /// Added last with its own number, so existing values stay unchanged.
        /// </summary>
        KitBarcodeDecoded = 28,
        // Names the controller base (007) uses.
        AssayActionEnded = 29,
        AssayActionStarted = 30,
        AssayBeingStarted = 31,
        CALIBRATION_ERROR = 32,
        CancelAssayPushed = 33,
        DeviceConfigurationChanged = 34,
        ServicesBeingStarted = 35,
        ServicesFailedToStart = 36,
        ServicesStarted = 37,
        StatusErrorMessage = 38,
        StopAssayPushed = 39,
        SystemError = 40,
        SystemNotBusy = 41,
        SystemOnline = 42,
        BarcodeScannerConnected = BarcodeConnected,
        BarcodeScannerNotConnected = BarcodeOffline,
        InstrumentNotConnected = NotConnected,
        SystemOffline = Offline,
    }
}
