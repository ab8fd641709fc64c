using System;
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Auto-LED calibration engine; DoAutoLED reports its result as a CalibrationCompletionCode
    /// rather than throwing.
    /// </summary>
    public interface IAutoLEDCalibrationEngine
    {
        void Dispose();

        /// <summary>
        /// Gets or sets a value indicating whether to create a debug file.
        /// This parameter is not processed in the XFE and X1 controllers.
        /// Changed to OutputCalibrationData. No more debug file.
        /// </summary>
        bool CreateDebugFile { set; }

        /// <summary>
        /// The optional flags all default to false, so a plain call runs an automatic calibration
        /// without accepting saturation.
        /// </summary>
        CalibrationCompletionCode DoAutoLED(object Boards, bool ManualCalibration = false, bool AcceptSaturation = false, bool NewCalibration = false);

        void AbortCalibration();

        int O2StartDefault { get; set; }

        int pHStartDefault { get; set; }

        long GetLEDTarget(string AnalyteName);

        TimeSpan CalibCoarseDuration { get; set; }
        TimeSpan CalibFineDuration { get; set; }
    }
}
