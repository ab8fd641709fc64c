/*
 * Entity row for one image file in an image set, linked by ImageSetID; AddImageDB fills Path,
 * Label and Notes, and DeleteImageDB removes rows by set and label.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace Cyclone.Database
{
    public partial class ImageDB
    {
        public long ID { get; set; }
        public string Label { get; set; }
        public string Path { get; set; }
        public long ImageSetID { get; set; }
        public string Notes { get; set; }
    
        public virtual ImageSetDB ImageSet { get; set; }
    }
}
