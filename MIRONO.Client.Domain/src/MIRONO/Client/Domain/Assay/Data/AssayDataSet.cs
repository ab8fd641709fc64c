/*
 * PlateTickDataSet holds one tick's timestamp, its tray and environmental temperatures, and
 * analyte data sets keyed by analyte name. AssayDataSet collects these ticks in a list, together
 * with rate spans, analyte calibrations, data modifiers, well flags, QC actions and command
 * history. Its two lookup methods scan RateSpans for the first span whose inclusive tick range
 * holds a given tick, and throw when none does. Dispose and Clear both dispose each plate tick and
 * analyte calibration before emptying the collections; only Dispose also disposes O2DataModifiers.
 * Exceptions in either method go to ExceptionHelper.HandleException rather than reaching the
 * caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using System.ComponentModel;
using System.Xml.Serialization;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Client.Domain.Assay.Data
{   
    /// <summary>
    /// Each PlateTickDataSet holds all the analyte data for a single plate tick.
    /// </summary>
    public class PlateTickDataSet : IDisposable
    {
        #region Public Constructors ---------------------------------------------

        /// <summary>
        /// Starts with an empty, non-null analyte dictionary; TimeStamp defaults to TimeSpan.Zero
        /// and both temperatures default to 0.
        /// </summary>
        public PlateTickDataSet()
        {
            AnalyteDataSetsByAnalyteName = new SerializableDictionary<string, AnalyteDataSet>();
        }

        #endregion

        #region Public Functions ------------------------------------------------
        /// <summary>
        /// Disposes each analyte data set, then empties the dictionary. The null check covers a
        /// dictionary set to null through the public setter, and an empty dictionary does nothing.
        /// </summary>
        public void Dispose()
        {
            if (AnalyteDataSetsByAnalyteName != null)
            {
                foreach (var analyteName in AnalyteDataSetsByAnalyteName.Keys)
                {
                    AnalyteDataSetsByAnalyteName[analyteName].Dispose();
                }
                // Removal comes after the loop because changing the dictionary while enumerating
                // its Keys would make the enumerator throw.
                AnalyteDataSetsByAnalyteName.Clear();
            } 
        }
        #endregion

        #region Public Fields ---------------------------------------------

        private double _trayTemperature;
        private double _environmentalTemperature;
        private SerializableDictionary<string, AnalyteDataSet> _analyteDataSetsByAnalyteName;

        /// <summary>
        /// Kept out of the XML directly; its value is written and read through TimeStampString as
        /// an xs:duration element named TimeStamp.
        /// </summary>
        [XmlIgnore]
        public TimeSpan TimeStamp { get; set; }

        /// <summary>
        /// Hidden from property browsers; it exists only as the XML form of TimeStamp.
        /// </summary>
        [Browsable(false)]
        [XmlElement(DataType = "duration", ElementName = "TimeStamp")]
        public string TimeStampString
        {
            // Produces duration text, for example 90 seconds becomes "PT1M30S".
            get => XmlConvert.ToString(TimeStamp);
            // Null or empty text reads back as TimeSpan.Zero instead of failing; any other text
            // must be a valid duration, or XmlConvert.ToTimeSpan throws a FormatException.
            set => TimeStamp = String.IsNullOrEmpty(value) ? TimeSpan.Zero : XmlConvert.ToTimeSpan(value);
        }

        public double TrayTemperature { get => _trayTemperature; set => _trayTemperature = value; }
      
        public double EnvironmentalTemperature { get => _environmentalTemperature; set => _environmentalTemperature = value; }
        /// <summary>
        /// Keys are analyte names; the setter accepts null, which Dispose tolerates.
        /// </summary>
        public SerializableDictionary<string, AnalyteDataSet> AnalyteDataSetsByAnalyteName { get => _analyteDataSetsByAnalyteName; set => _analyteDataSetsByAnalyteName = value; }
        #endregion
    }

    /// <summary>
    /// Represents the entirety of data collected for an analyte in an assay.
    /// </summary>
    public class AssayDataSet : IXfeAssayDataSet, IDisposable
    {
        #region Public Constructors ---------------------------------------------

        /// <summary>
        /// Constructs an AssayDataSet.
        /// </summary>
        public AssayDataSet()
        {
            // Every collection starts empty and non-null, so callers and Dispose can use them at
            // once; the calibration summary values all start at zero.
            CommandHistory = new List<CommandHistory>();      
            O2DataModifiers = new O2DataModifiers();
            pHDataModifiers = new pHDataModifiers();
            EnvironmentDataModifiers = new EnvironmentDataModifiers();
            RateSpans = new List<RateSpan>();
            PlateTickDataSets = new List<PlateTickDataSet>();
            AnalyteCalibrationsByAnalyteName = new SerializableDictionary<string, AnalyteCalibration>();
            CalibrationStartTemperature = 0.0;
            CalibrationEndTemperature = 0.0;
            CalibrationValidityPercentage = 0.0;
            CalibrationNumPoints = 0;
            CalibrationFinalValidityPercentage = 0.0;
            WellFlags = new SerializableDictionary<string, bool>();
            DataQCIgnoreWellFlags = new SerializableDictionary<string, bool>();
            DataQCWellActions = new SerializableDictionary<string, DataQCWellAction>();
            // Only this constructor sets CalibrationMethod, starting it at 1; the pre-populating
            // constructor leaves it at the int default of 0.
            _calibrationMethod = 1;
        }

        /// <summary>
        /// Constuctor uses to pre-populate all data. This is used when checking 
        /// for range selection change.
        /// </summary>
        /// <param name="o2DataModifiers"></param>
        /// <param name="analyteCalibrationsByAnalyteName"></param>
        /// <param name="rateSpans"></param>
        /// <param name="plateTickDataSets"></param>
        public AssayDataSet(O2DataModifiers o2DataModifiers, Dictionary<string, AnalyteCalibration> analyteCalibrationsByAnalyteName, IEnumerable<RateSpan> rateSpans, IEnumerable<PlateTickDataSet> plateTickDataSets)
        {
            // Builds new RateSpans and PlateTickDataSets lists from the given sequences, so later
            // adds or removals do not touch the caller's sequences, though the RateSpan and
            // PlateTickDataSet objects themselves are shared. A null sequence makes the List
            // constructor throw ArgumentNullException. The pH and environment modifiers get fresh
            // instances.
            CommandHistory = new List<CommandHistory>();
            // Stored as given, not copied, so a later Dispose on this data set disposes the
            // caller's O2DataModifiers instance too.
            O2DataModifiers = o2DataModifiers;
            pHDataModifiers = new pHDataModifiers();
            EnvironmentDataModifiers = new EnvironmentDataModifiers();
            AnalyteCalibrationsByAnalyteName = new SerializableDictionary<string, AnalyteCalibration>(analyteCalibrationsByAnalyteName);
            RateSpans = new List<RateSpan>(rateSpans);
            PlateTickDataSets = new List<PlateTickDataSet>(plateTickDataSets);
            WellFlags = new SerializableDictionary<string, bool>();
            DataQCIgnoreWellFlags = new SerializableDictionary<string, bool>();
            DataQCWellActions = new SerializableDictionary<string, DataQCWellAction>();
            CalibrationStartTemperature = 0.0;
            CalibrationEndTemperature = 0.0;
            CalibrationValidityPercentage = 0.0;
            CalibrationNumPoints = 0;
            CalibrationFinalValidityPercentage = 0.0;
        }

        #endregion

        #region Public Functions ------------------------------------------------

        /// <param name="tickIndex">This is tick index that needs to be found</param>
        /// <param name="rateSpan">the corresponding rate span for the given tick index</param>
        public void GetRateSpanByTickIndex(int tickIndex, out RateSpan rateSpan)
        {
            // Replaced only on a match; when no span matches, the method throws, so callers never
            // receive this null.
            rateSpan = null;
            int index = -1;
            // Linear scan in list order with both bounds inclusive: with spans 0–4 and 5–9, tick 4
            // matches the first span and tick 5 the second; if spans overlap, the earlier span in
            // the list wins.
            for (int i = 0; i < RateSpans.Count; i++)
            {
                if (tickIndex >= RateSpans[i].StartTickIndex && tickIndex <= RateSpans[i].EndTickIndex)
                {
                    index = i;
                    break;
                }
            }
            if (index == -1)
            {
                // Also reached when RateSpans is empty; "tickIndex" is passed as the exception
                // message, not as the parameter name.
                throw new ArgumentException("tickIndex");
            }

            rateSpan = RateSpans[index];
        }

        /// <param name="tickIndex">This is tick index that needs to be found</param>
        /// <param name="rateSpanIndex">index into the RateSpans List for the specified tickIndex</param>
        public void GetRateSpanIndexByTickIndex(int tickIndex, out int rateSpanIndex)
        {
            // Same inclusive first-match scan as GetRateSpanByTickIndex, but yields the position:
            // tick 7 with spans 0–4 and 5–9 gives 1.
            int index = -1;
            for (int i = 0; i < RateSpans.Count; i++)
            {
                if (tickIndex >= RateSpans[i].StartTickIndex && tickIndex <= RateSpans[i].EndTickIndex)
                {
                    index = i;
                    break;
                }
            }
            if (index == -1)
            {
                // Thrown for a tick outside every span, as in the other lookup.
                throw new ArgumentException("tickIndex");
            }
            rateSpanIndex = index;
        }

        #endregion

        #region Public Fields ---------------------------------------------------

        private double _calibrationStartTemperature;
        private double _calibrationEndTemperature;
        private O2DataModifiers _o2DataModifiers;
        private pHDataModifiers _pHDataModifiers;
        private EnvironmentDataModifiers _environmentDataModifiers;
        private SerializableDictionary<string, AnalyteCalibration> _analyteCalibrationsByAnalyteName;
        private SerializableDictionary<string, bool> _wellFlags;
        private SerializableDictionary<string, bool> _dataQCIgnoreWellFlags;
        private SerializableDictionary<string,DataQCWellAction> _dataQCWellActions;
        private List<RateSpan> _rateSpans;
        private List<PlateTickDataSet> _plateTickDataSets;
        private List<CommandHistory> _commandHistory;
        private double _calibrationValidityPercentage;
        private double _calibrationFinalValidityPercentage;
        private int _calibrationNumPoints;
        /// <summary>
        /// The start value depends on the constructor: 1 from the parameterless one, 0 from the
        /// pre-populating one.
        /// </summary>
        private int _calibrationMethod;
        public double CalibrationStartTemperature { get => _calibrationStartTemperature; set => _calibrationStartTemperature = value; }
        public double CalibrationEndTemperature { get => _calibrationEndTemperature; set => _calibrationEndTemperature = value; }
        public double CalibrationValidityPercentage { get => _calibrationValidityPercentage; set => _calibrationValidityPercentage = value; }
        public double CalibrationFinalValidityPercentage { get => _calibrationFinalValidityPercentage; set => _calibrationFinalValidityPercentage = value; }
        public int CalibrationMethod { get => _calibrationMethod; set => _calibrationMethod = value; }
        public int CalibrationNumPoints { get => _calibrationNumPoints; set => _calibrationNumPoints = value; }
        public O2DataModifiers O2DataModifiers { get => _o2DataModifiers; set => _o2DataModifiers = value; }
        public pHDataModifiers pHDataModifiers { get => _pHDataModifiers; set => _pHDataModifiers = value; }
        public EnvironmentDataModifiers EnvironmentDataModifiers { get => _environmentDataModifiers; set => _environmentDataModifiers = value; }
        public SerializableDictionary<string, AnalyteCalibration> AnalyteCalibrationsByAnalyteName { get => _analyteCalibrationsByAnalyteName; set => _analyteCalibrationsByAnalyteName = value; }
        public SerializableDictionary<string, bool> WellFlags { get => _wellFlags; set => _wellFlags = value; }
        public SerializableDictionary<string, bool> DataQCIgnoreWellFlags { get => _dataQCIgnoreWellFlags; set => _dataQCIgnoreWellFlags = value; }
        public SerializableDictionary<string, DataQCWellAction> DataQCWellActions { get => _dataQCWellActions; set => _dataQCWellActions = value; }
        /// <summary>
        /// Both lookup methods read this list in order, so its order decides which of two
        /// overlapping spans is found.
        /// </summary>
        public List<RateSpan> RateSpans { get => _rateSpans; set => _rateSpans = value; }
        public List<PlateTickDataSet> PlateTickDataSets { get => _plateTickDataSets; set => _plateTickDataSets = value; }
        public List<CommandHistory> CommandHistory { get => _commandHistory; set => _commandHistory = value; }

        #endregion

        #region Public Functions ------------------------------------------------

        /// <summary>
        /// Empties command history and rate spans, disposes each plate tick and analyte calibration
        /// before clearing them, then disposes O2DataModifiers. The pH and environment modifiers,
        /// well flags and QC dictionaries are left as they are.
        /// </summary>
        public void Dispose()
        {
            // An exception at any step, such as one from a child's Dispose, skips the remaining
            // steps and goes to ExceptionHelper.HandleException instead of propagating.
            try
            {
                if (CommandHistory != null)
                {
                    CommandHistory.Clear();
                }

                if (RateSpans != null)
                {
                    RateSpans.Clear();
                }
                if (PlateTickDataSets != null)
                {
                    foreach (var plateTick in PlateTickDataSets)
                    {
                        plateTick.Dispose();
                    }
                    // Cleared after the loop because modifying a List during foreach makes the
                    // enumerator throw.
                    PlateTickDataSets.Clear();
                }
                if (AnalyteCalibrationsByAnalyteName != null)
                {
                    foreach (var analyte in AnalyteCalibrationsByAnalyteName.Keys)
                    {
                        AnalyteCalibrationsByAnalyteName[analyte].Dispose();
                    }
                    AnalyteCalibrationsByAnalyteName.Clear();
                }
                // Runs last, so a failure here comes only after the collections are already
                // emptied.
                O2DataModifiers.Dispose();
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        /// <summary>
        /// Performs the same emptying and disposal as Dispose, except that O2DataModifiers is not
        /// disposed; modifiers, flags and calibration summary values stay as they are.
        /// </summary>
        public void Clear()
        {
            try
            {
                // The null-conditional operator does the same null check that Dispose writes out
                // in full.
                CommandHistory?.Clear();

                RateSpans?.Clear();
                if (PlateTickDataSets != null)
                {
                    foreach (PlateTickDataSet plateTick in PlateTickDataSets)
                    {
                        plateTick.Dispose();
                    }
                    PlateTickDataSets.Clear();
                }
                if (AnalyteCalibrationsByAnalyteName != null)
                {
                    foreach (var analyte in AnalyteCalibrationsByAnalyteName.Keys)
                    {
                        AnalyteCalibrationsByAnalyteName[analyte].Dispose();
                    }
                    AnalyteCalibrationsByAnalyteName.Clear();
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        #endregion
    }
}
