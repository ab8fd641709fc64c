/*
 * Kinds of data QC result entry, covering plain good, error and warning results, their ignored
 * variants, temperature cases and well exclusion cases.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Kind of a data QC result entry.
    /// </summary>
    public enum DataQCEntryType
    {
        /// <summary>
        /// Values are explicit and run from 0 to 22 without gaps, so a new member needs a new
        /// number rather than a shift of the existing ones.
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
        ErrorAndCalParmsIgnored = 9,
        ErrorAndWarningCalParmsIgnored = 10,
        Info = 11,
        Mixed = 12,
        None = 13,
        OutsideExclusion = 14,
        TempTest = 15,
        TemperatureFailure = 16,
        WarningAndCalParmsIgnored = 17,
        WarningAndError = 18,
        WellUndesirableHigh = 19,
        WellUndesirableHighExclusion = 20,
        WellUndesirableLow = 21,
        WellUndesirableLowExclusion = 22
    }
}
