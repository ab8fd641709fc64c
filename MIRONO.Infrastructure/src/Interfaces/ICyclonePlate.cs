using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Define the contract for a Cyclone plate.
    /// </summary>
    public interface ICyclonePlate
    {
        /// <summary>
        /// Gets or sets the unique identifier for the plate.
        /// </summary>
        string Barcode { get; set; }

        /// <summary>
        /// Gets or sets the COA assay associated with the plate.
        /// </summary>
        string Assay { get; set; }

        /// <summary>
        /// Gets or sets the A name to be associated with the plate.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets additional notes to be associated with the plate.
        /// </summary>
        string Notes { get; set; }

        /// <summary>
        /// List of plate counts from all scans associated with this plate.
        /// </summary>
        IList<ICycloneCount> Counts { get; }

        /// <summary>
        /// List of image sets from all scans associated with this plate.
        /// </summary>
        IList<ICycloneImageSet> ImageSets { get; }

        /// <summary>
        /// List of plate scans from all scans associated with this plate.
        /// </summary>
        IList<ICyclonePlateScan> PlateScans { get; }

        /// <summary>
        /// Plate qutgassing information.
        /// </summary>
        ICycloneOutgassing Outgas { get; }
    }
}
