using System.Collections.Generic;

namespace MIRONO.Client.Domain.Assay.Curve
{
    /// <summary>
    /// The dose response of every titrated compound at one measurement (1-based).
    /// </summary>
    public class DoseResponseMeasurement
    {
        public DoseResponseMeasurement(int measurementNumber)
        {
            MeasurementNumber = measurementNumber;
            CompoundDataSet = new List<CompoundData>();
        }

        public int MeasurementNumber { get; private set; }

        public List<CompoundData> CompoundDataSet { get; private set; }
    }
}
