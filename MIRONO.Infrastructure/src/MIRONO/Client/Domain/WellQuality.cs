namespace MIRONO.Client.Domain
{
    /// <summary>
    /// Qualities a well can hold beside its calibration quality (CalibrationQuality, which runs to
    /// 10): a direct-stain well is shown but kept out of the screening heat map's range.
    /// </summary>
    public enum WellQuality
    {
        DirectStain = 11
    }
}
