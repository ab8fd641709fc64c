/*
 * Cell line record; each date is stored twice, as a DateTime and as a DateTimeOffset.
 */
using System;

namespace MIRONO.Client.Domain.Library
{
    public class CellLine : BaseDataModel
    {
        public DateTime? Thawed { get; set; }
        public DateTimeOffset? ThawedOffset { get; set; }

        public string CellLineName { get; set; }        
        public decimal? Seeding { get; set; }
        /// <summary>
        /// Not nullable, unlike Seeding, so an unset density reads as 0.
        /// </summary>
        public decimal SeedingDensity { get; set; }
        public string SeedingDensityType { get; set; }

        public string Lot { get; set; }
        public string Source { get; set; }
        public decimal? Passage { get; set; }
        public string PreparedBy { get; set; }
        public DateTime? PreparedOn { get; set; }
        public DateTimeOffset? PreparedOnOffset { get; set; }
        public string Supplements { get; set; }
        
        /// <summary>
        /// Applies the same rule as the base class: Name, or "" when Name is blank.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(Name))
                return Name;

            return "";
        }
    }
}
