/*
 * Gathers a plate's barcode, assay, name and notes with its counts, image sets, scans and
 * outgassing record.
 */
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces;

namespace Vortex.Client.Domain
{
    public class Plate : CycloneObjectBase, ICyclonePlate
    {
        public string Barcode { get; set; }
        public string Assay { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }
        public IList<ICycloneCount> Counts { get; set; }
        public IList<ICycloneImageSet> ImageSets { get; set; }
        public IList<ICyclonePlateScan> PlateScans { get; set; }
        public ICycloneOutgassing Outgas { get; set; }

        /// <summary>
        /// Each collection starts as an empty list and Outgas as a new Outgassing with ID -1, so a
        /// new plate does not begin with null members.
        /// </summary>
        public Plate()
        {
            Counts = new List<ICycloneCount>();
            ImageSets = new List<ICycloneImageSet>();
            PlateScans = new List<ICyclonePlateScan>();
            Outgas = new Outgassing();
        }
    }
}
