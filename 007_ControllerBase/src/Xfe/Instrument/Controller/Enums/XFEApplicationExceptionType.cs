namespace Xfe.Instrument.Controller.Enums
{
    /// <summary>
    /// Values start at 1 and are set explicitly, so zero never stands for a valid error; never
    /// renumber them.
    /// </summary>
    public enum XFEApplicationExceptionType
    {
        CommunicationException = 1,
        InjectionTimeout = 2,
        NoConnection = 3,
        InvalidParameters = 4,
        MeasureFailure = 5,
        InjectFailure = 6,
        MixFailure = 7,
        WaitFailure = 8,
        AutoZeroFailure = 9,
        AutoLEDFailure = 10,
        BarcodeReaderNotConnected = 11,
        LoadCartridgeFailure = 12,
        LoadPlateFailure = 13,
        /// <summary>
        /// Both these and the entries above are distinct codes; keep each value unique.
        /// </summary>
        CommunicationError = 14,
        InvalidParameter = 15,
        MoveError = 16,
        Timeout = 17,
        InvalidArgument = 18,
        MotorStatus = 19,
        MaximumNumRunsReached = 20,
        WrongPlateForCartridge = 21,
        CalibrationNotAcceptedByUser = 22,
        InterruptAborted = 23,
        InjectionZeroFailure = 24,
        UserAbort = 25
    }
}
