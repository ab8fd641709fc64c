/*
 * Entity row for a named image set on a plate, holding its images.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace Cyclone.Database
{
    public partial class ImageSetDB
    {
        public ImageSetDB()
        {
            // Images starts as an empty set, so a new row can take images before it is saved.
            this.Images = new HashSet<ImageDB>();
        }

        public long ID { get; set; }
        public string PlateID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Holds an ImageSetType value as a long, and AddImageSetDB casts it in each direction.
        /// </summary>
        public Nullable<long> Type { get; set; }
        public Nullable<System.DateTime> Created { get; set; }
        public string Notes { get; set; }
    
        public virtual ICollection<ImageDB> Images { get; set; }
        public virtual PlateDB Plate { get; set; }
    }
}
