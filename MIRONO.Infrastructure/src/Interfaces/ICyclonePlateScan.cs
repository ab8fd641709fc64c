using System;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// The contract for a single scan of a plate.
    /// </summary>
    public interface ICyclonePlateScan
    {
        /// <summary>
        /// The unique identifier of the scanned plate.
        /// </summary>
        string PlateID { get; set; }

        /// <summary>
        /// Time when this plate was scanned.
        /// </summary>
        DateTime? Scanned { get; set; }

        /// <summary>
        /// Additional notes about the scanning process.
        /// </summary>
        string Notes { get; set; }

        /// <summary>
        /// A Unique identifier for the REST service.
        /// </summary>
        long ID { get; set; }
    }
}
