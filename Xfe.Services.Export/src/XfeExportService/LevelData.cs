/*
 * Holds records for export: LevelData is one well's reading at one tick, with LED on and off
 * emission and reference counts, LED use value, corrected emission, validity and timestamp kept
 * separately for O2 and pH; WellData is one well's values for one measurement period.
 */
using System;

using MIRONO.Infrastructure.Interfaces;

namespace XfeExportService {
    internal class LevelData {
        internal int Tick { get; set; }
        internal string AnalyteName { get; set; }
        /// <summary>
        /// Time of the reading as a whole; the O2 and pH parts each carry their own timestamp
        /// further down.
        /// </summary>
        internal TimeSpan TimeStamp { get; set; }
        internal int CalibratedWellCount { get; set; }
        internal double WellTemperature { get; set; }
        internal double EnvironmentalTemperature { get; set; }
        /// <summary>
        /// The numeric well index and its display text are stored side by side, so both must be
        /// set.
        /// </summary>
        internal int Well { get; set; }
        internal string WellText { get; set; }
        internal string GroupName { get; set; }

        internal double O2 { get; set; }
        /// <summary>
        /// Validity is a separate flag rather than encoded in the O2 value itself, so readers
        /// should check it before using O2.
        /// </summary>
        internal bool O2IsValid { get; set; }
        internal int O2LedOnEmissionValue { get; set; }
        internal int O2LedOffEmissionValue { get; set; }
        internal int O2LedOnReferenceValue { get; set; }
        internal int O2LedOffReferenceValue { get; set; }
        internal double O2LedUseValue { get; set; }
        internal double O2CorrectedEmissionValue { get; set; }
        internal TimeSpan O2TimeStamp { get; set; }

        internal double Ph { get; set; }
        internal bool PhIsValid { get; set; }
        internal int PhLedOnEmissionValue { get; set; }
        internal int PhLedOffEmissionValue { get; set; }
        internal int PhLedOnReferenceValue { get; set; }
        internal int PhLedOffReferenceValue { get; set; }
        internal double PhLedUseValue { get; set; }
        internal double PhCorrectedEmissionValue { get; set; }
        internal TimeSpan PhTimeStamp { get; set; }
    }


    /// <summary>
    /// Per-well results keyed separately from the well index, with rate values and error fields
    /// held as doubles beside them.
    /// </summary>
    internal class WellData {
        internal int Key { get; set; }
        internal int WellIndex { get; set; }
        internal string WellText { get; set; }
        internal int MeasurementPeriod { get; set; }
        internal string GroupName { get; set; }

        internal double X { get; set; }
        internal double OCR { get; set; }
        internal double ECAR { get; set; }
        internal double Per { get; set; }
        internal double O2Error { get; set; }
        internal double PhError { get; set; }
        internal double PprError { get; set; }
        internal double PerError { get; set; }
    }
}
