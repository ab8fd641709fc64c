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
    }
}
