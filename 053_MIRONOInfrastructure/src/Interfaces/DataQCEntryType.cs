namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Kind of a data QC result entry.
    /// </summary>
    public enum DataQCEntryType
    {
        /// <summary>
        /// ErrorWarning combines an error and a warning; each of the last three values is the
        /// ignored form of an earlier value.
        /// </summary>
        Good = 0,
        Error = 1,
        Warning = 2,
        ErrorWarning = 3,
        Temperature = 4,
        CalibrationError = 5,
        ErrorIgnored = 6,
        WarningIgnored = 7,
        CalibrationErrorIgnored = 8,
    }
}
