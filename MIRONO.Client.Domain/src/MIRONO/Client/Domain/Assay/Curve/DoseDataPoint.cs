namespace MIRONO.Client.Domain.Assay.Curve
{
    /// <summary>
    /// One concentration of a titrated compound (its dose) and the response measured in the group
    /// named after it.
    /// </summary>
    public class DoseDataPoint
    {
        public DoseDataPoint(string compoundName, string displayName, string groupName, int measurementNumber, double dose, string doseUnit)
        {
            CompoundName = compoundName;
            DisplayName = displayName;
            GroupName = groupName;
            MeasurementNumber = measurementNumber;
            Dose = dose;
            DoseUnit = doseUnit;
        }

        public string CompoundName { get; private set; }

        public string DisplayName { get; private set; }

        public string GroupName { get; private set; }

        public int MeasurementNumber { get; private set; }

        public double Dose { get; private set; }

        public string DoseUnit { get; private set; }

        public double RateValue { get; set; }

        public double RateError { get; set; }
    }
}
