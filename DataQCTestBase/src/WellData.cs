/*
 * Three property-only classes hold per-well values: WellData holds one row of summary values with
 * their errors, LevelData holds one timed reading with separate O2 and pH channel fields, and
 * CalibrationData holds per-well calibration status and LED values for both channels. None
 * validates input, so any value, null strings included, is stored as given.
 */
using System;

namespace DataQCTestBase
{
    public class WellData
    {
        /// <summary>
        /// The initializer only repeats the int default, so a new instance has Key 0 unless a
        /// caller sets it.
        /// </summary>
        public int Key { get; set; } = 0;
        public int WellIndex { get; set; }
        public string WellText { get; set; }
        public int MeasurementPeriod { get; set; }
        public string GroupName { get; set; }
        public double X { get; set; }
        public double OCR { get; set; }
        public double ECAR { get; set; }
        public double Per { get; set; }

        public double O2Error { get; set; }
        public double PhError { get; set; }
        /// <summary>
        /// These zero initializers change nothing at run time, since a double property already
        /// starts at 0, as O2Error and PhError do.
        /// </summary>
        public double PprError { get; set; } = 0;
        public double PerError { get; set; } = 0;
    }
    public class LevelData
    {
        public int Tick { get; set; }
        public string AnalyteName { get; set; }
        /// <summary>
        /// O2TimeStamp and PhTimeStamp are separate properties, so each channel can carry its own
        /// time beside this overall one.
        /// </summary>
        public TimeSpan TimeStamp { get; set; }
        public int CalibratedWellCount { get; set; }
        public double WellTemperature { get; set; }
        public double EnvironmentalTemperature { get; set; }
        public int Well { get; set; }
        public string WellText { get; set; }
        public string GroupName { get; set; }
        public bool IsBackground { get; set; }

        #region O2 fields
        public double O2 { get; set; }
        public bool O2IsValid { get; set; }
        public int O2LedOnEmissionValue { get; set; }
        public int O2LedOffEmissionValue { get; set; }
        public int O2LedOnReferenceValue { get; set; }
        public int O2LedOffReferenceValue { get; set; }
        public double O2LedUseValue { get; set; }
        public double O2CorrectedEmissionValue { get; set; }
        public TimeSpan O2TimeStamp { get; set; }
        #endregion O2 fields

        #region pH fields
        public double Ph { get; set; }
        public bool PhIsValid { get; set; }
        public int PhLedOnEmissionValue { get; set; }
        public int PhLedOffEmissionValue { get; set; }
        public int PhLedOnReferenceValue { get; set; }
        public int PhLedOffReferenceValue { get; set; }
        public double PhLedUseValue { get; set; }
        public double PhCorrectedEmissionValue { get; set; }
        public TimeSpan PhTimeStamp { get; set; }
        #endregion pH fields
    }
    public class CalibrationData
    {
        /// <summary>
        /// Every member is internal, so code outside this assembly can create the class but cannot
        /// read or set any value.
        /// </summary>
        internal string Well { get; set; }

        #region O2 fields
        internal string O2Status { get; set; }
        internal int O2LedValue { get; set; }
        internal int O2CalibrationEmissionValue { get; set; }
        internal int O2InitialReferenceDeltaValue { get; set; }
        #endregion

        #region pH fields
        internal string PhStatus { get; set; }
        internal int PhLedValue { get; set; }
        internal int PhCalibrationEmissionValue { get; set; }
        internal int PhInitialReferenceDeltaValue { get; set; }
        #endregion
    }
}
