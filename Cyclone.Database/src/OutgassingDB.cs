/*
 * Entity row for one outgassing run on a plate, keyed to it by PlateID, with optional start and
 * end times and a duration in minutes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace Cyclone.Database
{
    public partial class OutgassingDB
    {
        public long ID { get; set; }
        public string PlateID { get; set; }
        public Nullable<System.DateTime> Started { get; set; }
        public Nullable<System.DateTime> Ended { get; set; }
        public Nullable<long> DurationMinutes { get; set; }
    
        public virtual PlateDB Plate { get; set; }
    }
}
