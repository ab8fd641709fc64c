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
        KitBarcodeDecoded = 28
    }
}
