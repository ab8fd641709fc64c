using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Instrument.Controller
{
    /// <summary>
    /// Calibration configuration for a specific instrument type.
    /// </summary>
    public interface IXFECalibrationConfiguration
    {
        /// <summary>
        /// The name of the calibration configuration.
        /// </summary>
        /// <remarks>
        /// This name will be used to look up the correct configuration object.
        /// </remarks>
        string CalibrationConfigurationName { get; }

        /// <summary>
        /// Number of analytes measured on the instrument.
        /// </summary>
        int NumberOfAnalytes { get; }

        /// <summary>
        /// List of unique analyte names. Analyte names are unique by instrument. The names correlate to the AnalyteType enum.
        /// </summary>
        IList<string> Descriptors { get; }

        /// <summary>
        /// Gets or sets the list of LED target values used in the calibration process.
        /// </summary>
        IList<long> LEDTargets { get; set; }

        /// <summary>
        /// Gets or sets the dark target value used in the calibration process.
        /// </summary>
        long DarkTarget { get; set; }

        /// <summary>
        /// Gets or sets the minimum autozero value, or lower bound.
        /// </summary>
        long AutozeroMin { get; set; }

        /// <summary>
        /// Gets or sets the maximum autozero value, or upper bound.
        /// </summary>
        long AutozeroMax { get; set; }

        /// <summary>
        /// Gets or sets the default autozero value.
        /// </summary>
        long AutozeroDefault { get; set; }

        /// <summary>
        /// Gets or sets the validity percentage for auto-LED calibration. This determines if it is deliberately invalid for testing purposes.
        /// This value is used in testing and is not typically used in normal operations.
        /// </summary>
        double ValidityPercentage { get; set; }

        /// <summary>
        /// Gets or sets the maximum LED value.
        /// </summary>
        int MaximumLED { get; set; }

        /// <summary>
        /// Gets or sets the final validity percentage for auto-LED calibration.
        /// </summary>
        double FinalValidityPercentage { get; set; }

        /// <summary>
        /// Gets or sets the number of calibration points.
        /// </summary>
        int NumCalibrationPoints { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to create a debug file.
        /// This parameter is not processed in the XFE and X1 controllers.
        /// </summary>
        bool CreateDebugFile { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use the new calibration method.
        /// </summary>
        bool UseNewCalibrationMethod { get; set; }
    }

    /// <summary>
    /// Pre-calibration steps for a specific instrument type.
    /// This is a temporary solution for locating the XFe96 instrument to user shortly before starting the pre-calibration process.
    /// </summary>
    public interface IXFECalibrationPreSteps
    {
        /// <summary>
        /// Gets or sets the wait time in seconds after the sample is loaded. These values are from the <see cref="DefaultsConfigurationPart"/>.
        ///
        /// On the XFe96, these parameters are used to determine the time the system will wait after a sample is loaded before beginning autoLED.
        ///
        /// On the XFe24/X1.x, these values are not used in any known calculations.
        /// </summary>
        int WaitAfterLoading { get; set; }

        /// <summary>
        /// Gets or sets the number of mixing wait cycles performed during the method run.
        /// These values are from the <see cref="DefaultsConfigurationPart"/>.
        ///
        /// On the XFe96, these parameters are used to determine the time the system will wait after a sample is loaded before beginning autoLED.
        ///
        /// On the XFe24/X1.x, these values are not used in any known calculations.
        /// </summary>
        int NumMixWaitCycles { get; set; }

        /// <summary>
        /// Gets or sets the duration (in seconds) for mixing cycles performed during the method run.
        /// These values are from the <see cref="DefaultsConfigurationPart"/>.
        ///
        /// On the XFe96, these parameters are used to determine the time the system will wait after a sample is loaded before beginning autoLED.
        ///
        /// On the XFe24/X1.x, these values are not used in any known calculations.
        /// </summary>
        int MixTime { get; set; }

        /// <summary>
        /// Gets or sets the total wait time (in seconds) chosen from the default settings to pass the temperature stabilization screen.
        /// These values are from the <see cref="DefaultsConfigurationPart"/>.
        ///
        /// On the XFe96, these parameters are used to determine the time the system will wait after a sample is loaded before beginning autoLED.
        ///
        /// On the XFe24/X1.x, these values are not used in any known calculations.
        /// </summary>
        int WaitTime { get; set; }

        /// <summary>
        /// Gets or sets the total wait time (in seconds) chosen from the default settings to pass the temperature stabilization screen.
        /// These values are from the <see cref="DefaultsConfigurationPart"/>.
        ///
        /// On the XFe96, these parameters are used to determine the time the system will wait after a sample is loaded before beginning autoLED.
        ///
        /// On the XFe24/X1.x, these values are not used in any known calculations.
        /// </summary>
        int WaitAfterLoadingTempAdjustment { get; set; }
    }
}
