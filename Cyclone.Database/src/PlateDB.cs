/*
 * Entity row for a plate keyed by its Barcode, which the other tables reference through PlateID.
 */
using System.Collections.Generic;

namespace Cyclone.Database
{
    public partial class PlateDB
    {
        public PlateDB()
        {
            // The collections start empty so FlagWellDB and AddImageSetDB can add child rows
            // through them, and Entity Framework then ties each added row to this plate.
            this.CellCounts = new HashSet<CellCountDB>();
            this.ImageSets = new HashSet<ImageSetDB>();
            this.Outgassings = new HashSet<OutgassingDB>();
            this.PlateScans = new HashSet<PlateScanDB>();
        }
    
        public string Barcode { get; set; }
        public string Assay { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }
    
        public virtual ICollection<CellCountDB> CellCounts { get; set; }
        public virtual ICollection<ImageSetDB> ImageSets { get; set; }
        public virtual ICollection<OutgassingDB> Outgassings { get; set; }
        public virtual ICollection<PlateScanDB> PlateScans { get; set; }
    }
}
