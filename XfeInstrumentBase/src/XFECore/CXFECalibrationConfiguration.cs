/*
 * Holds the settings for an LED calibration run. The configuration name, analyte count and
 * descriptor list are fixed at construction. The LED targets, dark target, autozero bounds,
 * validity percentages, LED limit, debug-file flag, point counts and method choice can be changed
 * through public setters. One constructor takes explicit values, most with defaults; the other
 * copies any IXFECalibrationConfiguration and clones its two lists. Both constructors replace a
 * zero calibration point count with 10.
 */
using System.Collections.Generic;
using System.Linq;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Helpers;

namespace XFECore
{
    /// <summary>
    /// Configuration parameters for calibration
    /// </summary>
    public class CXFECalibrationConfiguration : IXFECalibrationConfiguration
    {
        /// <summary>
        /// Backing fields for the three values that have only getters, so they cannot be reassigned
        /// after construction.
        /// </summary>
        private readonly string _CalibrationConfigurationName;
        private readonly int _NumberOfAnalytes;
        private readonly IList<string> _Descriptors;

        #region Constructors

        /// <summary>
        /// Descriptors and Targets are stored as the caller's list references, so later changes to
        /// those lists show through this object.
        /// </summary>
        public CXFECalibrationConfiguration(string CalibrationConfigurationName, int NumberOfAnalytes, IList<string> Descriptors, IList<long> Targets, long OffsetTarget = 1000, double Percentage = 2, int MaximumLED = 50000, bool CreateDebugFile = false,
                                            double FinalPercentage = 10, int NumDataPoints = 10, int autozeroMin = 30000, int autozeroMax = 60000, int autozeroDefault = 45000, bool UseNewCalibrationMethod = true)
        {
            _CalibrationConfigurationName = CalibrationConfigurationName;
            _NumberOfAnalytes = NumberOfAnalytes;
            _Descriptors = Descriptors;
            LEDTargets = Targets;
            DarkTarget = OffsetTarget;
            AutozeroMin = autozeroMin;
            AutozeroMax = autozeroMax;
            AutozeroDefault = autozeroDefault;
            ValidityPercentage = Percentage;
            FinalValidityPercentage = FinalPercentage;
            CalibrationNumPoints = NumDataPoints;
            this.MaximumLED = MaximumLED;
            this.CreateDebugFile = CreateDebugFile;

            // NumDataPoints feeds both point counts, but only NumCalibrationPoints gets the zero
            // check: passing 0 leaves CalibrationNumPoints at 0 and sets NumCalibrationPoints to
            // 10.
            NumCalibrationPoints = NumDataPoints;
            // Zero check.
            if (NumCalibrationPoints == 0) 
                NumCalibrationPoints = 10;

            this.UseNewCalibrationMethod = UseNewCalibrationMethod;
        }

        public CXFECalibrationConfiguration(IXFECalibrationConfiguration CalibrationConfiguration)
        {
            _CalibrationConfigurationName = CalibrationConfiguration.CalibrationConfigurationName;
            _NumberOfAnalytes = CalibrationConfiguration.NumberOfAnalytes;
            // The as casts hand the source lists to the cloner only when they are List<T>; any
            // other IList implementation is passed as null.
            _Descriptors = ListCloner<string>.Clone(CalibrationConfiguration.Descriptors as List<string>);
            LEDTargets = ListCloner<long>.Clone(CalibrationConfiguration.LEDTargets as List<long>);
            DarkTarget = CalibrationConfiguration.DarkTarget;
            ValidityPercentage = CalibrationConfiguration.ValidityPercentage;
            MaximumLED = CalibrationConfiguration.MaximumLED;
            CreateDebugFile = CalibrationConfiguration.CreateDebugFile;
            FinalValidityPercentage = CalibrationConfiguration.FinalValidityPercentage;
            // CalibrationNumPoints is taken from the source's NumCalibrationPoints, not its
            // CalibrationNumPoints, so a source holding 12 and 5 gives a copy with 12 in both;
            // only NumCalibrationPoints is then raised from 0 to 10.
            CalibrationNumPoints = CalibrationConfiguration.NumCalibrationPoints;
            AutozeroMin = CalibrationConfiguration.AutozeroMin;
            AutozeroMax = CalibrationConfiguration.AutozeroMax;
            AutozeroDefault = CalibrationConfiguration.AutozeroDefault;
            NumCalibrationPoints = CalibrationConfiguration.NumCalibrationPoints;

            // Zero check.
            if (NumCalibrationPoints == 0)
                NumCalibrationPoints = 10;
            UseNewCalibrationMethod = CalibrationConfiguration.UseNewCalibrationMethod;
        }
        #endregion

        #region Properties
        public string CalibrationConfigurationName { get { return _CalibrationConfigurationName; } }
        public int NumberOfAnalytes { get { return _NumberOfAnalytes; } }
        /// <summary>
        /// Returns the stored list itself, so callers can change its items even though the property
        /// has no setter.
        /// </summary>
        public IList<string> Descriptors { get { return _Descriptors; } } 

        public IList<long> LEDTargets { get; set; }
        public long DarkTarget { get; set; }
        public long AutozeroMin { get; set; }
        public long AutozeroMax { get; set; }
        public long AutozeroDefault { get; set; }

        // Percentage to override firmware-determined threshold for excitation LED.
        public double ValidityPercentage { get; set; }

        // Maximum Allowed LED calibration deviation.
        public int MaximumLED { get; set; }

        // True if the firmware should dump the calibration debug file (debug.csv) to the SDCard.
        public bool CreateDebugFile { get; set; }
        
        // The Post - Calibration threshold for the difference between the resulting LED value and the LED target by percentage.
        public double FinalValidityPercentage { get; set; }

        // The number of LED increments from lED Start to LED Target
        public int CalibrationNumPoints { get; set; }

        /// <summary>
        /// After either constructor this is never 0, though the public setter accepts any value.
        /// </summary>
        public int NumCalibrationPoints { get; set; }

        public bool UseNewCalibrationMethod { get; set; }

        #endregion
    }
}
