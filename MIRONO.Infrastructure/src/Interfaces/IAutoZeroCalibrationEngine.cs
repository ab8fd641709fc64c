using System;
using System.Collections.Generic;
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Auto-zero calibration engine; Calibrating reports whether a run is in progress.
    /// </summary>
    public interface IAutoZeroCalibrationEngine
    {
        bool Calibrating { get; }

        int DefaultOffset { get; set; }

        int TargetEmission { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to create a debug file.
        /// This parameter is not processed in the XFE and X1 controllers.
        /// Changed to OutputCalibrationData. No more debug file.
        /// </summary>
        bool CreateDebugFile { set; }

        TimeSpan CalibDuration { get; }

        void AbortCalibration();

        /// <summary>
        /// When ChannelsToCalibrate is null, the implementation chooses the channels; the current
        /// temperature is passed in by the caller.
        /// </summary>
        CalibrationCompletionCode DoAutozero(double CurrentTemperature, IList<string> AnalytesToCalibrate, bool ManualAutozero = false, IList<int> ChannelsToCalibrate = null, bool NewCalibration = false);

        void Dispose();
    }
}
