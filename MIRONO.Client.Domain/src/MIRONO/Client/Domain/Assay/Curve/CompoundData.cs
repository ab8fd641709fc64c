/*
 * Holds one titrated compound's dose points at one measurement, with its display colour, its
 * selection and hover state, and the well groups and group names that go with it. The constructor
 * starts all three lists empty, and callers fill them afterwards.
 */
using System.Collections.Generic;
using MIRONO.Client.Domain.Assay.Groups;

namespace MIRONO.Client.Domain.Assay.Curve
{
    /// <summary>
    /// The dose points of one titrated compound at one measurement, with the groups that hold its
    /// concentrations.
    /// </summary>
    public class CompoundData
    {
        public CompoundData(string compoundName, int measurementNumber, byte[] compoundColor)
        {
            CompoundName = compoundName;
            MeasurementNumber = measurementNumber;
            CompoundColor = compoundColor;
            DoseResponseData = new List<DoseDataPoint>();
            AllGroups = new List<WellGroup>();
            AllGroupNames = new List<string>();
        }

        public string CompoundName { get; private set; }

        public int MeasurementNumber { get; private set; }

        public byte[] CompoundColor { get; private set; }

        public bool IsSelected { get; set; }

        public bool IsHover { get; set; }

        /// <summary>
        /// Callers can change what this list holds, but the list object itself is set only once, in
        /// the constructor.
        /// </summary>
        public List<DoseDataPoint> DoseResponseData { get; private set; }

        public List<WellGroup> AllGroups { get; set; }

        public List<string> AllGroupNames { get; set; }
    }
}
