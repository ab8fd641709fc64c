using System;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// The calibration outcome of one analyte (O2 or pH) in one well: the analyte's name and the
    /// calibration quality.
    /// </summary>
    [Serializable]
    public class AnalyteCalibrationData
    {
        public string Analyte { get; set; }

        public int Quality { get; set; }
    }
}
