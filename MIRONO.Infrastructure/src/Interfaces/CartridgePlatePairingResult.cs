namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Result of checking whether a cartridge and a plate can be paired.
    /// </summary>
    public enum CartridgePlatePairingResult
    {
        /// <summary>
        /// Values 5 and 6 report that this is the last permitted use, 6 also with a wrong
        /// orientation.
        /// </summary>
        Success = 0,
        ExccedsUsageLimit = 1,
        CartridgeAlreadyInUse = 2,
        PlateAlreadyInUse = 3,
        WrongPlateOrientation = 4,
        LastTimeItCanBeUsed = 5,
        LastTimeCanBeUsedAndWrongOrientation = 6,
        UnknownError = 7,
        // Names the controller base (007) uses.
        CartridgePlateIssue = 8,
        CartridgePlateMismatch = 9,
        CartridgeWrongProduct = 10,
        IsAllowed = 11,
        IsReuse = 12,
        IsReuseForever = 13,
        PlateNotInCache = 14,
        ReadyForOrientation = 15,
        ReadyForOrientationOnReuseCount = 16,
        Wash = 17,
        WashAndPlateOrientationFail = 18,
        Ok = Success,
        PlateOrientationFail = WrongPlateOrientation,
        PlateUsageCountReached = ExccedsUsageLimit,
        // Names the controller base (007) uses.
        Error = 19,
        FailureLastTime = 20,
        FailureManualBypass = 21,
        NotSupported = 22,
        SuccessLastTime = 23,
        Warning = 24,
    }
}
