/*
 * Reads per-well and per-group rate results, O2 and pH level results, and LED calibration rows out
 * of an assay, and keeps them in lists that callers read. ConfigureService loads the calibration
 * rows first. For an assay that has run, it then gets eight calculators from the calculation
 * service and sets up their background wells, exclusions and normalization. It builds the level
 * rows and asks each calculator for data in turn, waiting for the reply before the next request.
 * The replies fill WellData, GroupData or Leveldata through the result handlers.
 * ConfigureServiceForNormalizationAndBaseline reuses the six rate calculators to fetch rates again
 * under new settings, so it must follow ConfigureService. The statistical methods only pass their
 * input to extension methods and touch no instance state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;

using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace DataQCTestBase
{
    /// <summary>
    /// Holds the assay, the calculators, their result lists and the availability flags as mutable
    /// public state. Callers set WellsToExclude, NormalizationValues, NormalizationFactor,
    /// BaselineRates and ErrorType before calling the configure methods, because those methods read
    /// them at call time.
    /// </summary>
    public class DataQCCalculator : IDisposable, IDataQCCalculator
    {
        /// <summary>
        /// Built with a getter and a setter for CalculationSynchronizer, so it can read the event
        /// that the result handlers set and also assign a new one.
        /// </summary>
        private readonly CalculatorReplies replies;

        /// <summary>
        /// The result lists start empty, so Dispose and the load methods can call Clear and Add at
        /// once. WellsToExclude, NormalizationValues and BaselineRates stay null until a caller
        /// sets them, and the configure methods test each of them for null before use.
        /// </summary>
        public DataQCCalculator()
        {
            // The lambdas read and write the property when they are called, not when they are
            // created, so replies sees the null assigned below and any later replacement.
            replies = new CalculatorReplies(() => CalculationSynchronizer, synchronizer => CalculationSynchronizer = synchronizer);
            // A null event tells ConfigureService to create one the first time it runs against an
            // assay that has run.
            CalculationSynchronizer = null;
            DoBackgroundCorrection= true;
            // ConfigureService copies this value onto the three group calculators, so unless a
            // caller changes it they get ErrorType.None rather than the ErrorType.Default that
            // ConfigureCalculator sets.
            ErrorType = ErrorType.None;

            WellData = new List<WellData>();
            GroupData = new List<WellData>();
            Leveldata = new List<LevelData>();
            Calibrationdata = new List<CalibrationData>();
        }

        /// <summary>
        /// Dispose only empties the lists. The AutoResetEvent is not disposed here.
        /// </summary>
        public void Dispose()
        {
            // The lists are cleared in place rather than replaced, so any caller holding a
            // reference to one of them sees it emptied too. A list set to null through its setter
            // makes this method throw.
            WellData.Clear();
            GroupData.Clear();
            Leveldata.Clear();
            Calibrationdata.Clear();
        }

        [Import]
        public MIRONO.Infrastructure.Interfaces.Services.IConfigurationService ConfigurationService { get; set; }

        /// <summary>
        /// Wait limit in milliseconds passed with each reply wait. The first well PER wait in
        /// ConfigureService multiplies it by 50.
        /// </summary>
        private int CALCULATOR_SERVICE_TIMEOUT_MS = 3000;

        private static Object DataLock = new Object();

        /// <summary>
        /// Set by ConfigureService from its IXfeAssay argument. Every load and configure step reads
        /// the plate, the groups and the data set through this property.
        /// </summary>
        public XfeAssay Assay
        {
            get { return _assay; }
            set { _assay = value; }
        }

        /// <summary>
        /// Resolved from the service locator on every ConfigureService call whose assay has run,
        /// and the source of every calculator.
        /// </summary>
        public IAssayCalculationService CalculationService { get; set; }

        private XfeAssay _assay;

        /// <summary>
        /// One calculator per calculation type and source. ConfigureService obtains and configures
        /// the well OCR, ECAR, PER, pH and O2 calculators and the OCR, ECAR and PER group
        /// calculators. The normalization and baseline method reuses the six rate calculators among
        /// them.
        /// </summary>
        private ICalculationParameter _ocrcalcservice;

        private ICalculationParameter _ecarcalcservice;

        private ICalculationParameter _pprcalcservice;

        private ICalculationParameter _percalcservice;

        private ICalculationParameter _o2calcservice;

        private ICalculationParameter _phcalcservice;

        private ICalculationParameter _ocrgroupcalcservice;

        private ICalculationParameter _ecargroupcalcservice;

        private ICalculationParameter _pprgroupcalcservice;

        private ICalculationParameter _pergroupcalcservice;

        /// <summary>
        /// Calibration rows built by LoadCalibrationData, one per LED entry, each labelled by its
        /// running position.
        /// </summary>
        private IList<CalibrationData> _calibrationdata;
        /// <summary>
        /// Level rows, one per well per tick. LoadLevelData creates them, and GetLevelData later
        /// fills in their O2 and pH values in place.
        /// </summary>
        private IList<LevelData> _leveldata;

        /// <summary>
        /// Well rate rows. GetRateData creates them on demand through AddWell and keys them by
        /// running point position, not by well.
        /// </summary>
        private IList<WellData> _wellData;

        /// <summary>
        /// Group rate rows, built the same way by GetGroupData through AddGroup.
        /// </summary>
        private IList<WellData> _groupData;


        /// <summary>
        /// Every result handler sets this event, on both the null and the non-null path.
        /// </summary>
        private AutoResetEvent _calculationSynchronizer;

        private WellConfiguration _wellconfig;
        /// <summary>
        /// Each availability flag is true only if the wait after its GetData call returned true,
        /// unless a later check forces it false. The two PPR flags are only ever set to false.
        /// </summary>
        private bool _wehaveOCRratedata;
        private bool _wehaveECARratedata;
        private bool _wehavePPRratedata;
        private bool _wehavePERratedata;
        private bool _wehaveOCRgroupratedata;
        private bool _wehaveECARgroupratedata;
        private bool _wehavePPRgroupratedata;
        private bool _wehavePERgroupratedata;
        private bool _wehaveo2leveldata;
        private bool _wehavepHleveldata;

        // -----------------------
        // Data QC Specific
        // -----------------------
        private bool _doBackgroundCorrection;

        /// <summary>
        /// Passed to SetNormalizationRates together with NormalizationFactor. ConfigureService
        /// treats an empty list like null and applies nothing at setup.
        /// </summary>
        private List<double> _normalizationValues;
        /// <summary>
        /// Sent through SetBaseLineRates only by ConfigureServiceForNormalizationAndBaseline.
        /// ConfigureCalculator always sends an empty list instead.
        /// </summary>
        private List<int> _baselineRates;


        /// <summary>
        /// Row-major well indices, row × ColumnCount + column. These wells are turned off in the
        /// rate calculators and left out of the background set.
        /// </summary>
        private List<int> _wellsToExclude;
        private string _normalizationUnit;

        /// <summary>
        /// Copied onto the group calculators after ConfigureCalculator sets them to
        /// ErrorType.Default. The well calculators keep ErrorType.Default.
        /// </summary>
        private ErrorType _errorType;

        /// <summary>
        /// Passed with every SetNormalizationRates call, including the calls with null values that
        /// clear normalization.
        /// </summary>
        private double _normalizationFactor;

        #region Public Properties

        public ICalculationParameter Ocrcalcservice
        {
            get { return _ocrcalcservice; }
            set { _ocrcalcservice = value; }
        }

        public ICalculationParameter Ecarcalcservice
        {
            get { return _ecarcalcservice; }
            set { _ecarcalcservice = value; }
        }

        public ICalculationParameter Pprcalcservice
        {
            get { return _pprcalcservice; }
            set { _pprcalcservice = value; }
        }

        public ICalculationParameter Percalcservice
        {
            get { return _percalcservice; }
            set { _percalcservice = value; }
        }

        public ICalculationParameter O2calcservice
        {
            get { return _o2calcservice; }
            set { _o2calcservice = value; }
        }

        public ICalculationParameter Phcalcservice
        {
            get { return _phcalcservice; }
            set { _phcalcservice = value; }
        }

        public ICalculationParameter Ocrgroupcalcservice
        {
            get { return _ocrgroupcalcservice; }
            set { _ocrgroupcalcservice = value; }
        }

        public ICalculationParameter Ecargroupcalcservice
        {
            get { return _ecargroupcalcservice; }
            set { _ecargroupcalcservice = value; }
        }

        public ICalculationParameter Pprgroupcalcservice
        {
            get { return _pprgroupcalcservice; }
            set { _pprgroupcalcservice = value; }
        }

        public ICalculationParameter Pergroupcalcservice
        {
            get { return _pergroupcalcservice; }
            set { _pergroupcalcservice = value; }
        }

        public IList<CalibrationData> Calibrationdata
        {
            get { return _calibrationdata; }
            set { _calibrationdata = value; }
        }

        public IList<LevelData> Leveldata
        {
            get { return _leveldata; }
            set { _leveldata = value; }
        }


        public IList<WellData> WellData
        {
            get { return _wellData; }
            set { _wellData = value; }
        }

        public IList<WellData> GroupData
        {
            get { return _groupData; }
            set { _groupData = value; }
        }

        /// <summary>
        /// Public so that callers and replies can swap the event. A handler sets whichever event
        /// the property holds at the moment it finishes.
        /// </summary>
        public AutoResetEvent CalculationSynchronizer
        {
            get { return _calculationSynchronizer; }
            set { _calculationSynchronizer = value; }
        }

        public WellConfiguration Wellconfig
        {
            get { return _wellconfig; }
            set { _wellconfig = value; }
        }

        public bool WehaveOCRratedata
        {
            get { return _wehaveOCRratedata; }
            set { _wehaveOCRratedata = value; }
        }

        public bool WehaveECARratedata
        {
            get { return _wehaveECARratedata; }
            set { _wehaveECARratedata = value; }
        }

        public bool WehavePPRratedata
        {
            get { return _wehavePPRratedata; }
            set { _wehavePPRratedata = value; }
        }

        public bool WehavePERratedata
        {
            get { return _wehavePERratedata; }
            set { _wehavePERratedata = value; }
        }

        public bool WehaveOCRgroupratedata
        {
            get { return _wehaveOCRgroupratedata; }
            set { _wehaveOCRgroupratedata = value; }
        }

        public bool WehaveECARgroupratedata
        {
            get { return _wehaveECARgroupratedata; }
            set { _wehaveECARgroupratedata = value; }
        }

        public bool WehavePPRgroupratedata
        {
            get { return _wehavePPRgroupratedata; }
            set { _wehavePPRgroupratedata = value; }
        }

        public bool WehavePERgroupratedata
        {
            get { return _wehavePERgroupratedata; }
            set { _wehavePERgroupratedata = value; }
        }

        public bool Wehaveo2leveldata
        {
            get { return _wehaveo2leveldata; }
            set { _wehaveo2leveldata = value; }
        }

        public bool WehavepHleveldata
        {
            get { return _wehavepHleveldata; }
            set { _wehavepHleveldata = value; }
        }

        public bool DoBackgroundCorrection
        {
            get { return _doBackgroundCorrection; }
            set { _doBackgroundCorrection = value; }
        }


        /// <summary>
        /// ConfigureService applies these only when the list has at least one value. The second
        /// configure method also looks at which values they are, not just how many.
        /// </summary>
        public List<double> NormalizationValues
        {
            get { return _normalizationValues; }
            set { _normalizationValues = value; }
        }

        public double NormalizationFactor
        {
            get { return _normalizationFactor; }
            set { _normalizationFactor = value; }
        }

        /// <summary>
        /// In baseline-only mode, a null or empty list makes
        /// ConfigureServiceForNormalizationAndBaseline return early. Whenever a baseline is
        /// requested, it also forces the well rate flags false.
        /// </summary>
        public List<int> BaselineRates
        {
            get { return _baselineRates; }
            set { _baselineRates = value; }
        }

        /// <summary>
        /// May be null. ConfigureService and the four-argument ConfigureCalculator both check for
        /// null and then treat it as having no exclusions.
        /// </summary>
        public List<int> WellsToExclude
        {
            get { return _wellsToExclude; }
            set { _wellsToExclude = value; }
        }

        public string NormalizationUnit
        {
            get { return _normalizationUnit; }
            set { _normalizationUnit = value; }
        }

        public ErrorType ErrorType
        {
            get { return _errorType; }
            set { _errorType = value; }
        }
        #endregion Public Properties

        #region Statistical ops
        /// <summary>
        /// Each statistical method hands its list straight to a MathExtensions method. Empty or
        /// null input therefore behaves as that method defines, and none of them reads or changes
        /// this object.
        /// </summary>
        public double GetAverage(List<double> data)
        {
            return MathExtensions.Average(data);
        }

        public double GetStdDev(List<double> data)
        {
            return data.StandardDeviation();
        }

        public List<double> GetZScores(List<double> data)
        {
            return data.ZScores();
        }

        public List<double> GetAbsoluteZScores(List<double> data)
        {
            return data.AbsoluteZScores();
        }

        public List<double> GetAbsoluteZScores2(List<double> data)
        {
            return data.AbsoluteZScores2();
        }

        public List<double> GetAverages(List<double> data)
        {
            return data.Averages();
        }

        public List<double> GetMedians(List<double> data)
        {
            return data.Medians();
        }

        public List<double> GetBestAverages(List<double> data)
        {
            return data.BestAverages();
        }

        public List<double> GetBestMedians(List<double> data)
        {
            return data.BestMedians();
        }

        public List<double> GetStdDevs(List<double> data)
        {
            return data.StdDevs();

        }

        public List<double> GetBestStdDevs(List<double> data)
        {
            return data.BestStdDevs();
        }

        public bool AreSameSign(double Value1, double Value2)
        {
            return Value1.SameSign(Value2);
        }

        /// <summary>
        /// numFromTop is passed through unchanged. Its bounds and meaning are set by TopAverage.
        /// </summary>
        public double GetTopAverage(List<double> data, int numFromTop)
        {
            return data.TopAverage(numFromTop);
        }

        public int GetMaxIndex(List<double> data)
        {
            return data.MaxIndex();
        }

        public int GetMinIndex(List<double> data)
        {
            return data.MinIndex();
        }

        /// <summary>
        /// The median comes back through the out parameter, filled by DifferencesFromMedian,
        /// alongside the returned list.
        /// </summary>
        public List<double> GetDifferencesFromMedian(List<double> data, out double median)
        {
            return data.DifferencesFromMedian(out median);
        }

        #endregion

        /// <summary>
        /// Runs the full setup and the first data pull. Calibration rows always load. For an assay
        /// that has run, it builds and configures eight calculators, applies exclusions and
        /// normalization, builds the level rows, then requests O2, pH, the three well rates and the
        /// three group rates in that order. The timeouts passed to the eight waits add up to 7 ×
        /// 3000 + 150000 = 171000 ms.
        /// </summary>
        public void ConfigureService(IXfeAssay assay, bool BackgroundCorrection)
        {
            // The as-cast gives null for an IXfeAssay that is not an XfeAssay. LoadCalibrationData
            // then throws a NullReferenceException when it reads Assay.AssayDataSet.
            Assay = assay as XfeAssay;

            LoadCalibrationData();

            // If the assay has not run, nothing is calculated. The calibration rows are still
            // loaded.
            if (Assay.HasRun())
            {
                // Each request below gets an event of its own through replies.Awaited, so a signal
                // left over from an earlier late callback cannot end the first wait early.
                if (CalculationSynchronizer == null)
                {
                    // Created only if none exists, so a second call keeps the event from the
                    // first.
                    CalculationSynchronizer = new AutoResetEvent(false);
                }

                // Resolved again on each call, so the previous service and all eight calculators
                // are replaced rather than reused.
                CalculationService = ServiceLocator.Current.GetInstance<IAssayCalculationService>();

                // The assay is loaded into the service before any calculator is requested from it.
                CalculationService.LoadAssay(Assay);

                // Each calculator is configured right after it is obtained, and all eight get the
                // same BackgroundCorrection argument.
                Ocrcalcservice = CalculationService.GetCalculator();
                ConfigureCalculator(Ocrcalcservice, CalculationType.Ocr, SourceType.Well, BackgroundCorrection);

                Ecarcalcservice = CalculationService.GetCalculator();
                ConfigureCalculator(Ecarcalcservice, CalculationType.Ecar, SourceType.Well,
                                    BackgroundCorrection);

                Percalcservice = CalculationService.GetCalculator();
                ConfigureCalculator(Percalcservice, CalculationType.ProtonEfflux, SourceType.Well, BackgroundCorrection);

                Phcalcservice = CalculationService.GetCalculator();
                ConfigureCalculator(Phcalcservice, CalculationType.pH, SourceType.Well, BackgroundCorrection);

                O2calcservice = CalculationService.GetCalculator();
                ConfigureCalculator(O2calcservice, CalculationType.O2, SourceType.Well, BackgroundCorrection);

                // The group calculators use SourceType.Group. Their replies go through OnGroupData
                // into GroupData instead of WellData.
                Ocrgroupcalcservice = CalculationService.GetCalculator();
                ConfigureCalculator(Ocrgroupcalcservice, CalculationType.Ocr, SourceType.Group,
                                    BackgroundCorrection);

                Ecargroupcalcservice = CalculationService.GetCalculator();
                ConfigureCalculator(Ecargroupcalcservice, CalculationType.Ecar, SourceType.Group,
                                    BackgroundCorrection);

                Pergroupcalcservice = CalculationService.GetCalculator();
                ConfigureCalculator(Pergroupcalcservice, CalculationType.ProtonEfflux, SourceType.Group, BackgroundCorrection);

                // The group calculators take the configured ErrorType after ConfigureCalculator
                // has reset them to ErrorType.Default. Reversing this order would lose the
                // setting.
                Pergroupcalcservice.ErrorType = ErrorType;
                Ecargroupcalcservice.ErrorType = ErrorType;
                Ocrgroupcalcservice.ErrorType = ErrorType;

                foreach (WellGroup group in Assay.Groups)
                {
                    if (!group.IsBackground)
                    {
                        // Wells are looked up by group ordinal, and that same ordinal is passed to
                        // ToggleWell below.
                        IEnumerable<Well> groupWells = AssayHelper.GetWellsForGroup(Assay, group.Ordinal);

                        foreach (Well well in groupWells)
                        {
                            // Row-major well index, row × ColumnCount + column. For example, row
                            // 1, column 3 on a 12-column plate gives 15. This must match the index
                            // built in ConfigureCalculator and the values stored in
                            // WellsToExclude.
                            int wellindex = well.RowIndex * Assay.Plate.ColumnCount + well.ColumnIndex;

                            // Exclusion is applied to the rate calculators only, and only for
                            // wells in non-background groups. Background wells are left out of
                            // correction separately, in ConfigureCalculator.
                            if ((WellsToExclude != null) && WellsToExclude.Contains(wellindex))
                            {
                                // The same well is turned off in all six rate calculators, so well
                                // and group results leave out the same wells. The O2 and pH
                                // calculators are never toggled.
                                Ocrcalcservice.ToggleWell(group.Ordinal, well.RowIndex, well.ColumnIndex, false);
                                Ecarcalcservice.ToggleWell(group.Ordinal, well.RowIndex, well.ColumnIndex, false);
                                Percalcservice.ToggleWell(group.Ordinal, well.RowIndex, well.ColumnIndex, false);

                                Ocrgroupcalcservice.ToggleWell(group.Ordinal, well.RowIndex, well.ColumnIndex, false);
                                Ecargroupcalcservice.ToggleWell(group.Ordinal, well.RowIndex, well.ColumnIndex, false);
                                Pergroupcalcservice.ToggleWell(group.Ordinal, well.RowIndex, well.ColumnIndex, false);
                            }
                        }
                    }
                }


                // Only OCR and ECAR get normalization at setup. PER and the PER group calculator
                // keep whatever ConfigureCalculator left them with.
                if ((NormalizationValues != null) && (NormalizationValues.Count > 0))
                {
                    // Normalization is set before any GetData call, so the first OCR and ECAR
                    // results already carry it.
                    Ocrcalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                    Ecarcalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                    Ocrgroupcalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                    Ecargroupcalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                }

                // Level rows must exist before the O2 and pH callbacks run, because GetLevelData
                // writes into Leveldata by position. With no rows, the indexer throws and the
                // exception is passed to ExceptionHelper instead of filling levels.
                LoadLevelData();     //Load level data before rate data so default well index is correct

                // O2 and pH replies go through OnLevelData and write into the rows just built.
                // Both are requested before any rate calculator.
                O2calcservice.GetData(replies.Awaited(OnLevelData));

                // Each GetData call is followed by a wait for its reply, so the calculators run one
                // at a time. A callback that arrives after its wait has timed out is dropped, so it
                // cannot release the next wait before that wait's own data arrives.
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    Wehaveo2leveldata = false;
                }
                else
                {
                    Wehaveo2leveldata = true;
                }

                // pH values go into the same level rows as O2, matched by the same running
                // position.
                Phcalcservice.GetData(replies.Awaited(OnLevelData));
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehavepHleveldata = false;
                }
                else
                {
                    WehavepHleveldata = true;
                }

                // WellData is not cleared here, so rows from an earlier call are updated in place
                // by position. Otherwise OCR creates the rows, and ECAR and PER then fill them.
                Ocrcalcservice.GetData(replies.Awaited(OnRateData));
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveOCRratedata = false;
                }
                else
                {
                    WehaveOCRratedata = true;
                }

                Ecarcalcservice.GetData(replies.Awaited(OnRateData));

                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveECARratedata = false;
                }
                else
                {
                    WehaveECARratedata = true;
                }

                // The PPR flag is set false with no PPR request. Only PER is fetched at this step.
                WehavePPRratedata = false;
                Percalcservice.GetData(replies.Awaited(OnRateData));

                // The proton efflux wait is allowed 50 times the normal timeout, 3000 × 50 =
                // 150000 ms. WehavePERratedata follows the wait result.
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS*50))
                {
                    WehavePERratedata = false;
                }
                else
                {
                    WehavePERratedata = true;
                }

                // Group OCR comes first and creates the GroupData rows. ECAR and PER then fill in
                // their rates and error values in the same rows by position.
                Ocrgroupcalcservice.GetData(replies.Awaited(OnGroupData));
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveOCRgroupratedata = false;
                }
                else
                {
                    WehaveOCRgroupratedata = true;
                }

                Ecargroupcalcservice.GetData(replies.Awaited(OnGroupData));

                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveECARgroupratedata = false;
                }
                else
                {
                    WehaveECARgroupratedata = true;
                }

                WehavePPRgroupratedata = false;
                // The PER group wait uses the normal 3000 ms, unlike the well PER wait above.
                Pergroupcalcservice.GetData(replies.Awaited(OnGroupData));

                // WehavePERgroupratedata follows the wait result.
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehavePERgroupratedata = false;
                }
                else
                {
                    WehavePERgroupratedata = true;
                }
            }
        }

        /// <summary>
        /// Fetches the six rates again with normalization, baseline or both. It does not check the
        /// calculators for null, so it relies on ConfigureService having created them. Level data
        /// is not requested again. Rows already in WellData and GroupData are updated by position,
        /// not cleared.
        /// </summary>
        internal void ConfigureServiceForNormalizationAndBaseline(bool Normalization, bool Baseline)
        {
            if (Assay.HasRun())
            {
                //These are all set to NULL because they may have been a default state so no conditions need be met.
                //NULL is the same as clearing the existing values.
                Ocrcalcservice.SetNormalizationRates(NormalizationFactor, null);
                Ecarcalcservice.SetNormalizationRates(NormalizationFactor, null);
                Percalcservice.SetNormalizationRates(NormalizationFactor, null);

                // Baselines are cleared here by passing null, while ConfigureCalculator clears
                // them with an empty list.
                Ocrcalcservice.SetBaseLineRates(null);
                Ecarcalcservice.SetBaseLineRates(null);
                Percalcservice.SetBaseLineRates(null);

                Ocrgroupcalcservice.SetNormalizationRates(NormalizationFactor, null);
                Ecargroupcalcservice.SetNormalizationRates(NormalizationFactor, null);
                Pergroupcalcservice.SetNormalizationRates(NormalizationFactor, null);

                Ocrgroupcalcservice.SetBaseLineRates(null);
                Ecargroupcalcservice.SetBaseLineRates(null);
                Pergroupcalcservice.SetBaseLineRates(null);

                // The flags are cleared before the checks, so every early return below leaves all
                // eight rate flags false. The two level flags keep their values.
                WehaveOCRratedata = false;
                WehaveECARratedata = false;
                WehavePPRratedata = false;
                WehavePERratedata = false;
                WehaveOCRgroupratedata = false;
                WehaveECARgroupratedata = false;
                WehavePPRgroupratedata = false;
                WehavePERgroupratedata = false;

                #region Test exceptions for invalid combinations

                // Normalization alone is skipped when there are no values, or when every value is
                // exactly 1 or 0. For example, {1, 0, 1} returns with nothing computed, while {1,
                // 2.5} proceeds.
                if (Normalization && (!Baseline))
                {
                    if ((NormalizationValues == null) || (NormalizationValues.Count == 0))
                    {
                        return;
                    }

                    // Exception is a plain flag that stays true only if every value is exactly 1
                    // or 0. Nothing is thrown.
                    bool Exception = true;

                    for (int i = 0; i < NormalizationValues.Count; i++)
                    {
                        // Values are compared against float literals promoted to double. This is
                        // exact for 1 and 0.
                        if ((NormalizationValues[i] != 1.0f) && (NormalizationValues[i] != 0.0f))
                        {
                            Exception = false;
                            break;
                        }
                    }

                    if (Exception)
                    {
                        return;
                    }
                }

                // Baseline-only mode needs only a non-empty list. Unlike the normalization values,
                // the baseline values themselves are not inspected.
                if ((!Normalization) && Baseline)
                {
                    if ((BaselineRates == null) || (BaselineRates.Count == 0))
                    {
                        return;
                    }
                }

                // In combined mode the run proceeds if there are usable normalization values (any
                // value other than 1 or 0) or a non-empty baseline list. It returns only when both
                // are missing.
                if (Normalization && Baseline)
                {
                    // Combined is a situation where you can't remove all selections
                    if ((NormalizationValues == null) || (NormalizationValues.Count == 0))
                    {
                        if ((BaselineRates == null) || (BaselineRates.Count == 0))
                        {
                            return;
                        }
                    }

                    bool Exception = true;

                    // The null test sits in the loop condition because in combined mode the run
                    // can continue with NormalizationValues null, as long as baselines exist.
                    // Exception then stays true and the baseline list decides.
                    for (int i = 0; (NormalizationValues != null) && (i < NormalizationValues.Count); i++)
                    {
                        if ((NormalizationValues[i] != 1.0f) && (NormalizationValues[i] != 0.0f))
                        {
                            Exception = false;
                            break;
                        }
                    }

                    // For example, values {1, 0} with baselines {3} go on to the requests, while
                    // the same values with an empty baseline list return here.
                    if (Exception)
                    {
                        if ((BaselineRates == null) || (BaselineRates.Count == 0))
                        {
                            return;
                        }
                    }
                }

                #endregion

                // A fresh event replaces the old one, so signals left from earlier waits are
                // dropped. A callback still pending from before sets the old event and is ignored
                // here.
                CalculationSynchronizer = new AutoResetEvent(false);

                // Once the checks pass, the current values are sent whenever Normalization is
                // true, even if they are all 1 or 0. When Normalization is false, the null sent
                // earlier stays in force.
                if (Normalization)
                {
                    Ocrcalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                }

                if (Baseline)
                {
                    Ocrcalcservice.SetBaseLineRates(BaselineRates);
                }

                // Each rate calculator gets its settings and is then queried and waited on before
                // the next one is touched. That way its reply is handled before the next
                // calculator's settings change.
                Ocrcalcservice.GetData(replies.Awaited(OnRateData));

                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveOCRratedata = false;
                }
                else
                {
                    WehaveOCRratedata = true;
                }


                // A requested baseline with no rates marks OCR as unavailable even if the
                // calculator returned data. The data already written into WellData stays.
                if (Baseline && ((BaselineRates == null) || (BaselineRates.Count()) == 0))
                {
                    WehaveOCRratedata = false;
                }


                // ECAR follows the same order: settings, request, wait, then the empty-baseline
                // override.
                if (Normalization)
                {
                    Ecarcalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                }

                if (Baseline)
                {
                    Ecarcalcservice.SetBaseLineRates(BaselineRates);
                }


                Ecarcalcservice.GetData(replies.Awaited(OnRateData));
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveECARratedata = false;
                }
                else
                {
                    WehaveECARratedata = true;
                }

                if (Baseline && ((BaselineRates == null) || (BaselineRates.Count()) == 0))
                {
                    WehaveECARratedata = false;
                }


                // PER takes the same normalization and baseline settings as OCR and ECAR before
                // its request.
                if (Normalization)
                {
                    Percalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                }

                if (Baseline)
                {
                    Percalcservice.SetBaseLineRates(BaselineRates);
                }

                // PPR is never produced; its flag is forced false before the PER request.
                WehavePPRratedata = false;

                if (Baseline && ((BaselineRates == null) || (BaselineRates.Count()) == 0))    //Don't think PPR is calculated but just in case
                {
                    WehavePPRratedata = false;
                }

                // This PER wait uses the normal 3000 ms, not the 150000 ms that ConfigureService
                // allows.
                Percalcservice.GetData(replies.Awaited(OnRateData));

                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehavePERratedata = false;
                }
                else
                {
                    WehavePERratedata = true;
                }

                if (Baseline && ((BaselineRates == null) || (BaselineRates.Count()) == 0))
                {
                    WehavePERratedata = false;
                }

                //------------------------------------------------------------------------------------

                if (Normalization)
                {
                    // The group calculators get the same settings as the well calculators, and
                    // their replies update GroupData by position.
                    Ocrgroupcalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                }

                if (Baseline)
                {
                    Ocrgroupcalcservice.SetBaseLineRates(BaselineRates);
                }

                Ocrgroupcalcservice.GetData(replies.Awaited(OnGroupData));

                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveOCRgroupratedata = false;
                }
                else
                {
                    WehaveOCRgroupratedata = true;
                }

                if (Normalization)
                {
                    Ecargroupcalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                }

                if (Baseline)
                {
                    Ecargroupcalcservice.SetBaseLineRates(BaselineRates);
                }

                Ecargroupcalcservice.GetData(replies.Awaited(OnGroupData));

                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveECARgroupratedata = false;
                }
                else
                {
                    WehaveECARgroupratedata = true;
                }

                if (Normalization)
                {
                    Pergroupcalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                }

                if (Baseline)
                {
                    Pergroupcalcservice.SetBaseLineRates(BaselineRates);
                }

                // The PPR group flag is always false. As in ConfigureService, the PER group flag
                // follows the wait result.
                WehavePPRgroupratedata = false;
                Pergroupcalcservice.GetData(replies.Awaited(OnGroupData));

                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehavePERgroupratedata = false;
                }
                else
                {
                    WehavePERgroupratedata = true;
                }
            }
        }

        /// <summary>
        /// Well rate handler, passed to GetData through replies.Awaited. A non-null result is
        /// copied into a new dictionary of series to point lists and handed to GetRateData, whose
        /// finally block sets the event. A null result sets the event here, so both paths release
        /// the waiting caller.
        /// </summary>
        public void OnRateData(ICalculatedData calcedData, Exception ex)
        {
            if (calcedData != null)
            {
                var calcData = calcedData as CalculatedData;
                GetRateData(new Dictionary<int, List<IDataPoint>>(calcData), calcedData.CalculationType);
            }
            else
            {
                // A null result still signals the waiter, so that wait also counts as success.
                CalculationSynchronizer.Set();
            }
        }

        /// <summary>
        /// Virtual, so a subclass can change how group results are handled. This version copies the
        /// result and passes it to GetGroupData, just as OnRateData does for wells.
        /// </summary>
        protected virtual void OnGroupData(ICalculatedData calcedData, Exception ex)
        {
            if (calcedData != null)
            {
                var calcData = calcedData as CalculatedData;
                GetGroupData(new Dictionary<int, List<IDataPoint>>(calcData), calcedData.CalculationType);
            }
            else
            {
                CalculationSynchronizer.Set();
            }
        }

        /// <summary>
        /// Handles both O2 and pH replies and passes them to GetLevelData. That method writes into
        /// existing level rows and never adds rows.
        /// </summary>
        public void OnLevelData(ICalculatedData calcedData, Exception ex)
        {
            if (calcedData != null)
            {
                var calcData = calcedData as CalculatedData;
                GetLevelData(new Dictionary<int, List<IDataPoint>>(calcData), calcedData.CalculationType);
            }
            else
            {
                CalculationSynchronizer.Set();
            }
        }

        #region Private member management methods

        /// <summary>
        /// Used for calibration labels by running position, for level rows by well position, and
        /// for rate and group rows by series ID.
        /// </summary>
        private string GetWellText(int wellId)
        {
            // An out-of-range or missing well gives an empty label rather than throwing.
            if ((Assay == null) || (Assay.Plate == null) || (Assay.Plate.Wells.Count <= wellId))
            {
                return "";
            }

            Well well = Assay.Plate.Wells[wellId];

            // The label is a row letter plus a two-digit column from 1. For example, row 1, column
            // 3 gives "B04". Rows past Z produce characters after 'Z'.
            return String.Format("{0}{1}{2}", Convert.ToChar(65 + well.RowIndex), ((well.ColumnIndex + 1) < 10 ? "0" : String.Empty), ((well.ColumnIndex) + 1));
        }

        /// <summary>
        /// This builds one calibration row per LED entry, reading O2 and pH tables with the same
        /// [i][j] indices. The pH table must exist and have the same shape as the O2 table.
        /// Otherwise the lookup throws, is only traced, and leaves a partial list.
        /// </summary>
        private void LoadCalibrationData()
        {
            // Returns before Clear, so with no data set any rows from an earlier load are kept.
            if (Assay.AssayDataSet == null)
            {
                return;                    
            }

            try
            {
                Calibrationdata.Clear();
                
                // Goes up by one per created row, so labels follow the flattened [i][j] order.
                // With two entries per outer index, i = 1, j = 0 is the third row and takes the
                // label of position 2.
                var calibrationDataIndex = 0;

                // With no O2 calibration the list stays empty, even if pH calibration exists.
                if (!Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName.ContainsKey(CalculationType.O2.ToString()))
                    return;

               var analyteCalibration =
                    Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[CalculationType.O2.ToString()];
                
                var o2Calibrated = analyteCalibration.WhenCalibrated;
                var o2EmissionTarget = analyteCalibration.TargetEmissionValue;
                // The pH entry is read with the indexer and no ContainsKey check. A data set
                // without pH calibration throws here, before any row is added, and the catch
                // leaves the list empty.
                var phEmissionTarget =
                    Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[CalculationType.pH.ToString()]
                        .TargetEmissionValue;

                // The outer bound comes from LedValues and the inner bound from
                // LedStatusValues[i]. LedStatusValues needs at least as many outer entries, and
                // every table indexed below must hold each [i][j] reached.
                for (int i = 0; i < analyteCalibration.LedValues.Count; i++) //Outer loop - well index
                {
                    for (int j = 0; j < analyteCalibration.LedStatusValues[i].Count; j++) //Inner loop - LED value index
                    {
                        // Each row reads the O2 and pH tables at the same [i][j]. Emission values
                        // are converted with an explicit int cast, and status values with
                        // ToString.
                        var data = new CalibrationData
                                   {
                                       Well = GetWellText(calibrationDataIndex++),
                                       O2Status =
                                           Assay.AssayDataSet
                                           .AnalyteCalibrationsByAnalyteName[
                                               CalculationType.O2.ToString()].LedStatusValues[i][j].ToString(),
                                       O2LedValue =
                                           Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[
                                               CalculationType.O2.ToString()].LedValues[i][j],
                                       O2CalibrationEmissionValue =
                                           (int)
                                           Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[
                                               CalculationType.O2.ToString()].CalibrationEmissionValues[i][j],
                                       O2InitialReferenceDeltaValue =
                                           Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[
                                               CalculationType.O2.ToString()].IntialReferenceDeltaValues[i][j],
                                       PhStatus =
                                           Assay.AssayDataSet
                                           .AnalyteCalibrationsByAnalyteName[
                                               CalculationType.pH.ToString()].LedStatusValues[i][j].ToString(),
                                       PhLedValue =
                                           Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[
                                               CalculationType.pH.ToString()].LedValues[i][j],
                                       PhCalibrationEmissionValue =
                                           (int)
                                           Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[
                                               CalculationType.pH.ToString()].CalibrationEmissionValues[i][j],
                                       PhInitialReferenceDeltaValue =
                                           Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[
                                               CalculationType.pH.ToString()].IntialReferenceDeltaValues[i][j]
                                   };

                        Calibrationdata.Add(data);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only traced. Rows added before the failure stay in Calibrationdata,
                // and ConfigureService goes on as normal.
                TraceHelper.WriteError("LoadCalibrationData; " + ex.ToString());
            }
        }

        /// <summary>
        /// This builds one level row per well per plate tick, in tick-then-well order. GetLevelData
        /// relies on exactly this order.
        /// </summary>
        private void LoadLevelData()
        {
            // As in LoadCalibrationData, returning before Clear keeps any earlier rows.
            if (Assay.AssayDataSet == null)
            {
                return;                    
            }

            // Counts only ticks that were loaded. Its value becomes the Tick of each row.
            var tickCount = 0;
            Leveldata.Clear();

            // Fetched once for the whole load, then tested against each row's well position.
            var backgroundWells = AssayHelper.GetBackgroundWells(Assay, null);

              foreach (var plateTick in Assay.AssayDataSet.PlateTickDataSets)    //foreach over result set
            {
                // Each tick's O2 and pH sets are looked up by the CalculationType names as
                // strings.
                AnalyteDataSet o2dataSet = null;
                AnalyteDataSet phDataSet = null;

                var haveO2Dataset = false;
                var havePhDataset = false;

                if (plateTick.AnalyteDataSetsByAnalyteName.ContainsKey(CalculationType.O2.ToString()))
                {
                    o2dataSet = plateTick.AnalyteDataSetsByAnalyteName[CalculationType.O2.ToString()];
                    haveO2Dataset = true;
                }

                if (plateTick.AnalyteDataSetsByAnalyteName.ContainsKey(CalculationType.pH.ToString()))
                {
                    phDataSet = plateTick.AnalyteDataSetsByAnalyteName[CalculationType.pH.ToString()];
                    havePhDataset = true;
                }

                // A tick with neither O2 nor pH data ends the whole load, so later ticks are
                // dropped, not just this one.
                if (!haveO2Dataset && !havePhDataset)
                    return;

                // The well count comes from the O2 set when present. The pH arrays are then
                // indexed with the same range and must be at least as long.
                var dataIndexTo = haveO2Dataset ? o2dataSet.LedOnEmissionValues.Count() : phDataSet.LedOnEmissionValues.Count();

                for (var i = 0; i < dataIndexTo; i++)
                {
                    // Plate.Wells is indexed by position in the data set. A data set longer than
                    // the plate's well list throws an out-of-range exception that nothing here
                    // catches, so it leaves ConfigureService.
                    var data = new LevelData
                               {
                                   Tick = tickCount,
                                   Well = i,
                                   GroupName = Assay.Plate.Wells[i].ParentGroup == null ? "Unassigned" : Assay.Plate.Wells[i].ParentGroup.GroupName,
                                   WellText = GetWellText(i),
                                   TimeStamp = plateTick.TimeStamp,
                                   EnvironmentalTemperature = plateTick.EnvironmentalTemperature,
                                   WellTemperature = plateTick.TrayTemperature
                               };

                    if (haveO2Dataset)
                    {
                        data.O2LedOffReferenceValue = o2dataSet.LedOffReferenceValues[i];
                        data.O2LedOnReferenceValue = o2dataSet.LedOnReferenceValues[i];
                        data.O2LedOnEmissionValue = o2dataSet.LedOnEmissionValues[i];
                        data.O2LedOffEmissionValue = o2dataSet.LedOffEmissionValues[i];
                        data.O2CorrectedEmissionValue = o2dataSet.CorrectedEmissionValues[i];
                        // IsValid belongs to the whole data set for the tick, so every well in
                        // that tick gets the same value.
                        data.O2IsValid = o2dataSet.IsValid;
                        data.O2TimeStamp = o2dataSet.TimeStamps[i];
                    }

                    if (havePhDataset)
                    {
                        data.PhLedOffReferenceValue = phDataSet.LedOffReferenceValues[i];
                        data.PhLedOnReferenceValue = phDataSet.LedOnReferenceValues[i];
                        data.PhLedOnEmissionValue = phDataSet.LedOnEmissionValues[i];
                        data.PhLedOffEmissionValue = phDataSet.LedOffEmissionValues[i];
                        data.PhCorrectedEmissionValue = phDataSet.CorrectedEmissionValues[i];
                        data.PhIsValid = phDataSet.IsValid;
                        data.PhTimeStamp = phDataSet.TimeStamps[i];
                    }

                    if (backgroundWells.Contains(data.Well))
                    {
                        data.IsBackground = true;
                    }

                    // Rows go in tick by tick. With 24 wells per tick, tick 2 well 5 lands at
                    // position 2 × 24 + 5 = 53, the position GetLevelData fills for that point.
                    Leveldata.Add(data);
                }

                tickCount++;
            }
        }



        /// <summary>
        /// This overload always uses SourceType.Well. It dereferences WellsToExclude without a null
        /// check when background correction is on.
        /// </summary>
        private void ConfigureCalculator(ICalculationParameter service, CalculationType dataType, bool BackgroundCorrection)
        {
            service.Source = SourceType.Well;
            service.DataType = dataType;
            service.ErrorType = ErrorType.Default;

            List<int> backgroundWells = new List<int>();

            if (BackgroundCorrection)
            {
                foreach (Well well in Assay.Plate.Wells)
                {
                    var index = well.ColumnIndex + (well.RowIndex)*Assay.Plate.ColumnCount;

                    if ((well.ParentGroup != null) && (well.ParentGroup.IsBackground) && (!WellsToExclude.Contains(index)))
                    {
                        backgroundWells.Add(index);
                    }
                }
            }

            service.SetBackgroundWells(true, backgroundWells);
            service.SetBaseLineRates(new List<int>());
            service.MeasurementPeriod = 0;
        }

        /// <summary>
        /// This resets ErrorType to Default, clears baselines and sets period 0. Background wells
        /// are taken from background groups, minus excluded indices. With correction off, an empty
        /// background list is still sent.
        /// </summary>
        private void ConfigureCalculator(ICalculationParameter service, CalculationType dataType, SourceType SType,
                                         bool BackgroundCorrection)
        {
            service.Source = SType;
            service.DataType = dataType;
            service.ErrorType = ErrorType.Default;

            List<int> backgroundWells = new List<int>();

            if (BackgroundCorrection)
            {
                foreach (Well well in Assay.Plate.Wells)
                {
                    // The same row-major index as in ConfigureService, written as column + row ×
                    // ColumnCount. Row 2, column 0 on a 12-column plate gives 24.
                    var index = well.ColumnIndex + (well.RowIndex)*Assay.Plate.ColumnCount;

                    // With no exclusion list, every well whose parent group is a background group
                    // is used.
                    if (WellsToExclude != null)
                    {
                        if ((well.ParentGroup != null) && (well.ParentGroup.IsBackground) &&
                            (!WellsToExclude.Contains(index)))
                        {
                            backgroundWells.Add(index);
                        }
                    }
                    else
                    {
                        if ((well.ParentGroup != null) && (well.ParentGroup.IsBackground))
                            backgroundWells.Add(index);
                    }
                }
            }

            service.SetBackgroundWells(true, backgroundWells);
            service.SetBaseLineRates(new List<int>());
            service.MeasurementPeriod = 0;
        }

        /// <summary>
        /// Writes one well-rate reply into WellData under the shared lock. The running index
        /// restarts at 0 for every reply, so each calculator writes from the first row.
        /// </summary>
        private void GetRateData(Dictionary<int, List<IDataPoint>> data, CalculationType calculationType)
        {
            try
            {
                // The rate callback locks a static object, so this lock is shared by every
                // instance. GetGroupData and GetLevelData do not take it.
                lock (DataLock)
                {
                    int dataIndex = 0;
                    // Series are visited in the copied dictionary's key order, and points within a
                    // series in list order. Both orders set which row each point reaches.
                    foreach (int wellIndex in data.Keys)
                    {
                        foreach (IDataPoint point in data[wellIndex])
                        {
                            // Rows are keyed by the running point count, not by well index. A
                            // second calculator therefore only updates the same rows if it returns
                            // series and points in the same order and number as the first. Any
                            // extra points add new rows, built from the current point.
                            var currentData = WellData.FirstOrDefault(w => w.Key == dataIndex) ??
                                              AddWell(point, dataIndex);

                            switch (calculationType)
                            {
                                case CalculationType.Ocr:
                                    // Only Data2 is stored for the rate. Data1 goes into X only
                                    // when AddWell first creates the row.
                                    currentData.OCR = point.Data2;
                                    break;
                                case CalculationType.Ecar:
                                    currentData.ECAR = point.Data2;
                                    break;
                                case CalculationType.ProtonEfflux:
                                    currentData.Per = point.Data2;
                                    break;
                                // Unknown points change no value, but a missing row is still
                                // created for them and the index still moves on.
                                case CalculationType.Unknown:
                                    break;
                                default:
                                    // This is caught below, so points written before it stay and
                                    // the rest of the reply is skipped.
                                    throw new ArgumentOutOfRangeException("calculationType");
                            }

                            dataIndex++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions go to ExceptionHelper and are not rethrown to the calculator that
                // called the handler.
                ExceptionHelper.HandleException(e);
            }
            finally
            {
                // The event is set even after an exception, so the waiting caller wakes and
                // records success. A true flag means only that a callback arrived, not that the
                // data was written.
                CalculationSynchronizer.Set();
            }
        }

        /// <summary>
        /// Group counterpart of GetRateData. Besides the rate, it stores the point's DataError2 in
        /// the error field for that type.
        /// </summary>
        private void GetGroupData(Dictionary<int, List<IDataPoint>> data, CalculationType calculationType)
        {
            try
            {
                // Restarts at 0 for each reply, as in GetRateData, so each group calculator writes
                // from the first group row.
                int dataIndex = 0;
                foreach (int groupIndex in data.Keys)
                {
                    foreach (IDataPoint point in data[groupIndex])
                    {
                        // This uses the same positional keying as GetRateData, over the group
                        // list. OCR, ECAR and PER for a group row line up only if each group
                        // calculator emits points in the same order.
                        var currentData = GroupData.FirstOrDefault(w => w.Key == dataIndex) ??
                                          AddGroup(point, dataIndex);

                        switch (calculationType)
                        {
                            case CalculationType.Ocr:
                                currentData.OCR = point.Data2;
                                // OCR error goes to O2Error, ECAR error to PhError and PER error
                                // to PerError.
                                currentData.O2Error = point.DataError2;
                                break;
                            case CalculationType.Ecar:
                                currentData.ECAR = point.Data2;
                                currentData.PhError = point.DataError2;
                                break;
                            case CalculationType.ProtonEfflux:
                                currentData.Per = point.Data2;
                                currentData.PerError = point.DataError2;
                                break;
                            case CalculationType.Unknown:
                                break;
                            default:
                                throw new ArgumentOutOfRangeException("calculationType");
                        }

                        dataIndex++;
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
            finally
            {
                CalculationSynchronizer.Set();
            }
        }

        /// <summary>
        /// Fills O2 or pH values into level rows that LoadLevelData already created. It never adds
        /// rows, and it only sets the O2 or Ph field.
        /// </summary>
        private void GetLevelData(Dictionary<int, List<IDataPoint>> data, CalculationType calculationType)
        {
            try
            {
                int dataIndex = 0;
                foreach (var kvp in data)
                {
                    foreach (IDataPoint point in kvp.Value)
                    {
                        // Points are matched to level rows only by running position across all
                        // series. The order of the calculator output must therefore match
                        // LoadLevelData's order of tick first, then well. A longer output throws
                        // on the index.
                        LevelData currentData = Leveldata[dataIndex];

                        switch (calculationType)
                        {
                            case CalculationType.O2:
                                // Only Data2 is used. The level row's tick, well and time fields
                                // stay as LoadLevelData set them.
                                currentData.O2 = point.Data2;
                                break;
                            case CalculationType.pH:
                                currentData.Ph = point.Data2;
                                break;
                            case CalculationType.Unknown:
                                break;
                            default:
                                throw new ArgumentOutOfRangeException("calculationType");
                        }

                        dataIndex++;
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
            finally
            {
                CalculationSynchronizer.Set();
            }
        }

        /// <summary>
        /// Assay.Plate.Wells is indexed by SeriesID, so SeriesID must be a valid well position.
        /// MeasurementPeriod is shown from 1.
        /// </summary>
        private WellData AddWell(IDataPoint point, int key)
        {
            var wellData = new WellData
                           {
                               Key = key,
                               WellText = GetWellText(point.SeriesID),
                               WellIndex = point.SeriesID,
                               MeasurementPeriod = point.MeasurementPeriod + 1,
                               GroupName = Assay.Plate.Wells[point.SeriesID].ParentGroup == null ? "Unassigned" : Assay.Plate.Wells[point.SeriesID].ParentGroup.GroupName,
                               X = point.Data1
                           };

            WellData.Add(wellData);

            return wellData;
        }

        /// <summary>
        /// Here SeriesID is taken as a 1-based group number into Assay.Groups. The same value is
        /// also passed to GetWellText, which treats it as a well position.
        /// </summary>
        private WellData AddGroup(IDataPoint point, int key)
        {
            var groupData = new WellData
                            {
                                Key = key,
                                WellText = GetWellText(point.SeriesID),
                                MeasurementPeriod = point.MeasurementPeriod + 1,
                                GroupName = Assay.Groups[point.SeriesID-1].GroupName,
                                X = point.Data1
                            };

            GroupData.Add(groupData);
            
            return groupData;
        }



        #endregion
    }   
}
