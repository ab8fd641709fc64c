/*
 * Entity row for a labelled cell count on one plate, tied to a PlateDB barcode through PlateID.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace Cyclone.Database
{
    public partial class CellCountDB
    {
        public long ID { get; set; }
        public string PlateID { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// FlagWellDB stores -1 here for rows made only to hold a flag, and GetCountsForPlateDB
        /// skips any count not above zero.
        /// </summary>
        public Nullable<long> Count { get; set; }
        public string Notes { get; set; }
        public Nullable<long> Flag { get; set; }
    
        public virtual PlateDB Plate { get; set; }
    }
}
