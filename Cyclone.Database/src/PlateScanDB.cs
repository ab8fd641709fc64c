/*
 * Entity row for one scan of a plate; DeletePlatesDB compares each plate's Scanned times with a
 * cutoff to find old plates.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace Cyclone.Database
{
    public partial class PlateScanDB
    {
        public long ID { get; set; }
        public string PlateID { get; set; }
        public Nullable<System.DateTime> Scanned { get; set; }
        public string Notes { get; set; }
    
        public virtual PlateDB Plate { get; set; }
    }
}
