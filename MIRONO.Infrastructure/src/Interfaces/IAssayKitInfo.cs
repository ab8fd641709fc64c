namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Description of an assay.
    /// </summary>
    public interface IAssayKitInfo
    {
        /// <summary>
        /// Part number of the assay as it appears on its packaging.
        /// </summary>
        string PartNumber { get; set; }

        /// <summary>
        /// Name of the assay.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Maximum allowed usage for this assay.
        /// </summary>
        int MaxUsage { get; set; }

        /// <summary>
        /// Instrument type which the assay is compatible with.
        /// </summary>
        string Instrument { get; set; }
    }
}
