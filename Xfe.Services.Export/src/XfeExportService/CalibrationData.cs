/*
 * Holds one well's calibration record, keeping status, LED value, calibration emission, initial
 * reference delta and gain separately for the O2 and pH sensors, as integers except the string
 * statuses.
 */
using MIRONO.Infrastructure.Interfaces;

namespace XfeExportService {
    internal class CalibrationData {
        internal string Well { get; set; }
        internal string O2Status { get; set; }
        internal int O2LedValue { get; set; }
        internal int O2CalibrationEmissionValue { get; set; }
		internal int O2InitialReferenceDeltaValue  { get; set; }
		internal int O2Gain  { get; set; }
        internal string PhStatus { get; set; }
        internal int PhLedValue { get; set; }
        internal int PhCalibrationEmissionValue { get; set; }
        internal int PhInitialReferenceDeltaValue { get; set; }
        internal int pHGain{ get; set; }
	}
}
