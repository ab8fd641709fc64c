/*
 * Builds a MEF-exported data QC test that rates OCR and ECAR data per well and measurement cycle
 * for injection problems and injection failures. It also turns the stored results into messages,
 * plot series and spreadsheet rows. OnImportsSatisfied registers the test's identity and its two
 * sub-tests. InitializeTest must then accept the assay and, on first use only, seeds four tuning
 * parameters. DoTest runs the post-injection analysis and passes its confidences to the
 * early-injection analysis. The detail methods read confidences back, with 0 as error and values
 * strictly between 0 and 1 as warning, and the Write helpers append rows to a report sheet through
 * a shared per-sheet row cursor.
 */
using DataQCTestBase;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using XfeAssay = MIRONO.Client.Domain.Assay.XfeAssay;

namespace InjectionQCTest
{
    /// <summary>
    /// Check for stick bubbles injection failures
    /// </summary>
    [Export(typeof(IDataQCTestInterface))]
    public partial class InjectionQCTest : DataQCTestBaseClass, IDataQCTestInterface, IPartImportsSatisfiedNotification
    {
        #region Subtests
        /// <summary>
        /// Sub-test names. Result lookups use them behind an analyte prefix, as in the literal keys
        /// "OCR:Injection Problem" and "ECAR:Injection Failure" matched by the detail methods
        /// below.
        /// </summary>
        public static readonly string INJECTIONPROBLEM_SUBTEST = "Injection Problem";
        public static readonly string INJECTIONFAILURE_SUBTEST = "Injection Failure";
        #endregion
        #region Members
        /// <summary>
        /// Bare template file name; GetExportTemplate puts the InjectionQCTest prefix in front of
        /// it.
        /// </summary>
        private static readonly string REPORT_TEMPLATE_FILE = "QCInjectionTestTemplate.xlsx";
        #endregion

        #region Private Calculation Parameters
        /// <summary>
        /// Pre-injection pair of tuning values, with low kept below high (defaults 1.5 and 2.0).
        /// They are assigned only when InitializeTest runs while Initialized is false, and stay 0
        /// until then.
        /// </summary>
        private double _lowPreInjection;
        private double _highPreInjection;
        /// <summary>
        /// Post-injection pair, defaults 0.2 and 0.4, assigned under the same first-initialization
        /// rule as the pre-injection pair.
        /// </summary>
        private double _lowPostInjection;
        private double _highPostInjection;
        /// <summary>
        /// Background well indexes, fetched again on every InitializeTest call that gets past all
        /// the assay checks.
        /// </summary>
        private List<int> _backgroundWells;
        #endregion
        /// <summary>
        /// Called by MEF once the part's imports are satisfied, so identity, version and sub-tests
        /// are in place before InitializeTest or DoTest run. Each sub-test is registered for both
        /// the OCR and ECAR traces, with its own error and warning text per trace.
        /// </summary>
        public void OnImportsSatisfied()
        {
            Id = new Guid("{A1ABD925-A4CE-4B1C-8D1F-79CF032457A3}");
            Version = 1.21;
            TestAssayVersion = 1.0;
            Name = "Injection Test";
            Description = "This test will check if injections where successful";
            Priority = 6.0;
            #region Sub-Tests
            // Both names are listed first; each is then registered with its traces and messages
            // below.
            SubTestsNames.Add(INJECTIONPROBLEM_SUBTEST);
            SubTestsNames.Add(INJECTIONFAILURE_SUBTEST);
            #region OCR/ECAR
            // Both sub-tests watch the same two traces, so one list is shared by the two
            // AddSubTest calls.
            List<string> InterestingTraces = new List<string>() { OCRKey, ECARKey };
            //OCR/ECAR
            AddSubTest(INJECTIONPROBLEM_SUBTEST, SubTestType.Both, InterestingTraces);
            // For the problem sub-test the error and warning texts are identical; only the failure
            // sub-test words its warning as a possible failure.
            SetSubTestErrorDescription(INJECTIONPROBLEM_SUBTEST, OCRKey, "OCR data in one or more measurement cycle may have an injection problem.");
            SetSubTestErrorDescription(INJECTIONPROBLEM_SUBTEST, ECARKey, "ECAR data in one or more measurement cycle may have an injection problem.");
            SetSubTestWarningDescription(INJECTIONPROBLEM_SUBTEST, OCRKey, "OCR data in one or more measurement cycle may have an injection problem.");
            SetSubTestWarningDescription(INJECTIONPROBLEM_SUBTEST, ECARKey, "ECAR data in one or more measurement cycle may have an injection problem.");
            AddSubTest(INJECTIONFAILURE_SUBTEST, SubTestType.Both, InterestingTraces);
            SetSubTestErrorDescription(INJECTIONFAILURE_SUBTEST, OCRKey, "OCR data in one or more measurement cycle indicates an injection failure.");
            SetSubTestErrorDescription(INJECTIONFAILURE_SUBTEST, ECARKey, "ECAR data in one or more measurement cycle indicates an injection failure.");
            SetSubTestWarningDescription(INJECTIONFAILURE_SUBTEST, OCRKey, "OCR data in one or more measurement cycle indicates a possible injection failure.");
            SetSubTestWarningDescription(INJECTIONFAILURE_SUBTEST, ECARKey, "ECAR data in one or more measurement cycle indicates a possible injection failure.");
            #endregion //OCR/ECAR
            #endregion
        }

        /// <summary>
        /// Adds nothing to the base reset. The tuning fields and the background-well list keep
        /// their values, and the fields are refilled only by InitializeTest while Initialized is
        /// false.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();
        }

        /// <summary>
        /// Runs a chain of guards. The first guard that fails stores its reason in InitError and
        /// returns false, so later checks are not reached. A false from the base call returns
        /// without setting InitError here.
        /// </summary>
        public override bool InitializeTest(MIRONO.Infrastructure.Interfaces.IXfeAssay Assay, bool reset = true, bool doExport = false)
        {
            if (!base.InitializeTest(Assay, reset, doExport))
            {
                return false;
            }

            // Equilibration assays are refused before any plate or environment check.
            if(Assay.AssayType == MIRONO.Client.Domain.AssayType.Equilibration)
            {
                InitError = INVALID_ASSAY_TYPE;
                return false;
            }

            //Does not run on quartz plate.
            if(InstrumentFromAssay() == InstrumentDescriptor.XFe96 && (PlateTypeFromAssay() != "R" && PlateTypeFromAssay() != "S"))
            {
                // Reached only for an XFe96 instrument whose plate type is neither R nor S. Other
                // instruments skip this plate check entirely.
                InitError = INVALID_PLATE_TYPE;
                return false;
            }

            //Checks if assay is hypoxia assay
            if(MIRONO.Client.Domain.Assay.AssayHelper.IsHypoxiaAssay(Assay as XfeAssay))
            {
                InitError = HYPOXIA_ASSAY;
                return false;
            }

            // From here on the assay must be an XfeAssay. The as cast yields null for anything
            // else, and the property access on the next line would then throw a
            // NullReferenceException.
            XfeAssay xfeAssay = Assay as XfeAssay;
            // Pressure must equal 760.0 exactly, as a double comparison, so any other value, even
            // 759.99, rejects the assay.
            if (xfeAssay.AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure != 760.0)
            {
                InitError = INVALID_PRESSURE;
                return false;
            }
            // The temperature check applies only when the assay version stamp is 5.0 or higher. It
            // then requires a temperature within 0.1 of 37.0: 37.05 passes and 37.2 is refused. A
            // stamp of 4.9 skips the check.
            double assayVersion = GetAssayVersionStamp();
            if (assayVersion >= 5.0 && Math.Abs(xfeAssay.AssayDataSet.EnvironmentDataModifiers.Temperature - 37.0) > 0.1)
            {
                InitError = INVALID_TEMPERATURE;
                return false;
            }

            // A plate type of B decoded from the barcode is refused whatever the instrument,
            // independently of the XFe96 check above.
            if(MIRONO.Infrastructure.BarcodeDecoder.GetPlateType(Assay.PlateBarcode) == "B")
            {
                InitError = INVALID_PLATE_TYPE;
                return false;
            }

            // Scans the protocol only until the first injection instruction is found. A protocol
            // with none is refused with NO_INJECTION.
            bool hasInjection = false;
            foreach(var inInstruction in xfeAssay.Protocol.Instructions)
            {
                if(inInstruction is MIRONO.Client.Domain.Assay.Protocol.InjectionInstruction)
                {
                    hasInjection = true;
                    break;
                }
            }

            if(!hasInjection)
            {
                InitError = NO_INJECTION;
                return false;
            }

            // Refreshed on every initialization that passes the checks, before the parameter
            // block, so a re-initialized test holds the current assay's background wells.
            _backgroundWells = MIRONO.Client.Domain.Assay.AssayHelper.GetBackgroundWells(xfeAssay, null);

            // The parameters are built only on the first initialization; later calls keep whatever
            // TestParameters and the fields already hold. The list is cleared first so the four
            // entries are not appended on top of older ones.
            if (!Initialized)
            {
                TestParameters.Clear();
                _highPreInjection = 2.0;
                _lowPreInjection = 1.5;
                _highPostInjection = 0.4;
                _lowPostInjection = 0.2;
                // Each parameter takes its name, the field's value, the same default again, and
                // two further numbers: 0.1 and 10.0 for the pre-injection pair, 0.01 and 0.8 for
                // the post-injection pair.
                var tParam = new TestParameter("LowPreInjection", _lowPreInjection, 1.5, 0.1, 10.0);
                var tParam1 = new TestParameter("HighPreInjection", _highPreInjection, 2.0, 0.1, 10.0);
                var tParam2 = new TestParameter("LowPostInjection", _lowPostInjection, 0.2, 0.01, 0.8);
                var tParam3 = new TestParameter("HighPostInjection", _highPostInjection, 0.4, 0.01, 0.8);
                TestParameters.Add(tParam);
                TestParameters.Add(tParam1);
                TestParameters.Add(tParam2);
                TestParameters.Add(tParam3);
            }

            return true;
        }

        /// <summary>
        /// Runs the analysis in a fixed order and finishes with TestResult.Completed whatever the
        /// analysis finds.
        /// </summary>
        public override void DoTest(Object Data)
        {
            // When BeginTest returns true, the test is completed at once with an empty message and
            // neither analysis runs.
            if (BeginTest(Data))
            {
                CompleteTest(TestResult.Completed, "");
                return;
            }

            //Calls functions for early and late injection failure tests.
            var postInjectionData = new Dictionary<int, List<int>>();
            // The three dictionaries start empty and are handed to DoPostInjectionTest4; only
            // postInjectionData is passed on afterwards.
            var earlyInjectionDataBook1 = new Dictionary<int, List<int>>();
            var earlyInjectionDataBook2 = new Dictionary<int, List<int>>();
            // The post-injection call must come first, because its returned confidences and the
            // postInjectionData dictionary it was given are the inputs of DoEarlyInjectionTest2C.
            Dictionary<string, Dictionary<int, int>> confidences = DoPostInjectionTest4(postInjectionData, earlyInjectionDataBook1, earlyInjectionDataBook2);
            DoEarlyInjectionTest2C(postInjectionData, confidences);

            CompleteTest(TestResult.Completed, "");
        }
        /// <summary>
        /// Gets the Z-Scores from the given rates and adds them per well.
        /// </summary>
        private List<double> GetCombinedZScores(List<int> WellList, int StartRate, int EndRate, bool IsECAR)
        {
            // Returns one running sum per entry of WellList, in the same order. For every rate
            // from StartRate up to but excluding EndRate, the listed wells' values are z-scored
            // against each other and each well's score is added to its sum. Example: wells [3, 7]
            // with StartRate 2 and EndRate 4 cover rates 2 and 3; scores [1.0, -1.0] then [0.5,
            // -0.5] give [1.5, -1.5].
            List<double> resultValues = new List<double>(); //Temporary storing list
            // An empty well list returns an empty list before any grouping is done.
            if (WellList.Count == 0) return resultValues;

            // Always reads the normalized calculator's data, whatever UseNormalization holds.
            // Grouping by MeasurementPeriod gives one bucket per period, so the Where below
            // matches at most one bucket per rate.
            var groupRates = NormalizedTestCalculator.WellData.GroupBy(mrate => mrate.MeasurementPeriod,
                                                             (ratebuckets) => ratebuckets);

            List<double> RateValues = new List<double>();

            // Seeds one zero per well so that the += below can index the sums by position.
            foreach(int WellIndex in WellList)
            {
                resultValues.Add(0.0);
            }

            // rate is compared with MeasurementPeriod directly, so StartRate and EndRate must use
            // the same numbering as that field.
            for (int rate = StartRate; rate < EndRate; rate++)
            {
                RateValues.Clear();
                // Inside a bucket, wells are picked by position. dataRates[WellIndex] assumes the
                // bucket holds one entry per plate well, ordered by well index.
                foreach (IList<WellData> dataRates in groupRates.Where(measurechunk => measurechunk.Key == rate))
                {
                    foreach (int WellIndex in WellList)
                    {
                        if (IsECAR)
                        {
                            RateValues.Add(dataRates[WellIndex].ECAR); //Add that well's ECAR data from chosen rate to List
                        }
                        else
                        {
                            RateValues.Add(dataRates[WellIndex].OCR); //Add that well's OCR data from chosen rate to List
                        }
                    }
                }

                // The z-scores are relative to the wells in WellList only, so the same well can
                // score differently when it is grouped with another list.
                List<double> zScores = TestCalculator.GetZScores(RateValues); //Calculates z-scores (one from each well)

                // zScores follows the order in which values were added, which is WellList order.
                // wellIndex here is therefore a position in WellList, not a plate well index.
                for (int wellIndex = 0; wellIndex < zScores.Count; wellIndex++) //Add up z-scores per well for later use when deciding sub test result per well.
                {
                    resultValues[wellIndex] += zScores[wellIndex];
                }
            }
            return resultValues;
        }

        /// <summary>
        /// Builds one message for each stored result of the well whose confidence is exactly 0.0,
        /// the error level. SubTestName must be the analyte-prefixed name, such as "OCR:Injection
        /// Failure". The message quotes the result's RateOrTick as the measurement cycle.
        /// </summary>
        public override List<string> GetWellSubTestErrorDetails(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            var retValue = new List<string>();
            string s = "";

            List<IQCWellResult> res;
            // Reads the live Results unless a saved result set is passed in. The well is picked by
            // its position in the returned list, so WellIndex must be in range for it.
            if (testResults == null)
                res = Results.GetWellsResults(SubTestName);
            else
                res = testResults.GetWellsResults(SubTestName);

            // Only the value of each stored pair is read; its RateOrTick and Confidence drive the
            // message.
            foreach (var detail in res[WellIndex].QCResults)
            {
                var wellData = detail.Value;
                int rate = detail.Value.RateOrTick;

                if (detail.Value.Confidence == 0.0)
                {
                    switch (SubTestName)
                    {
                        case ("OCR:Injection Problem"):
                            s = "OCR data in measurement cycle " + rate + " may have an injection problem.";
                            break;
                        case ("ECAR:Injection Problem"):
                            s = "ECAR data in measurement cycle " + rate + " may have an injection problem.";
                            break;
                        case ("OCR:Injection Failure"):
                            s = "OCR data in measurement cycle " + rate + " indicates an injection failure when compared to rate data from other wells in this group for the same measurement cycle.";
                            break;
                        case ("ECAR:Injection Failure"):
                            s = "ECAR data in measurement cycle " + rate + " indicates an injection failure when compared to rate data from other wells in this group for the same measurement cycle.";
                            break;
                        default:
                            break;
                    }
                    retValue.Add(s);
                }
            }

            return retValue;
        }

        /// <summary>
        /// Uses the same selection as the error details, confidence exactly 0.0, but returns the
        /// RateOrTick values themselves in the order the results are stored.
        /// </summary>
        public override List<int> GetWellSubTestMeasErrorList(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            List<int> retValue = new List<int>();

            List<IQCWellResult> res;
            if (testResults == null)
                res = Results.GetWellsResults(SubTestName);
            else
                res = testResults.GetWellsResults(SubTestName);

            foreach (var detail in res[WellIndex].QCResults)
            {
                var wellData = detail.Value;
                int rate = detail.Value.RateOrTick;

                if (detail.Value.Confidence == 0.0)
                {
                    retValue.Add(rate);
                }
            }

            return retValue;
        }

        /// <summary>
        /// Warning level means confidence above 0.0 and below 1.0, so both 0.0 (error) and 1.0 are
        /// left out. Example: a result with confidence 0.5 in cycle 3 of OCR:Injection Failure
        /// yields the possible-failure message for cycle 3.
        /// </summary>
        public override List<string> GetWellSubTestWarningDetails(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            var retValue = new List<string>();
            string s = "";

            List<IQCWellResult> res;
            if (testResults == null)
                res = Results.GetWellsResults(SubTestName);
            else
                res = testResults.GetWellsResults(SubTestName);

            foreach (var detail in res[WellIndex].QCResults)
            {
                var wellData = detail.Value;
                int rate = detail.Value.RateOrTick;
                double confidence = detail.Value.Confidence;

                if (confidence > 0.0 && confidence < 1.0)
                {
                    switch (SubTestName)
                    {
                        case ("OCR:Injection Problem"):
                            s = "OCR data in measurement cycle " + rate + " may have an injection problem.";
                            break;
                        case ("ECAR:Injection Problem"):
                            s = "ECAR data in measurement cycle " + rate + " may have an injection problem.";
                            break;
                        case ("OCR:Injection Failure"):
                            s = "OCR data in measurement cycle " + rate + " indicates a possible injection failure when compared to rate data from other wells in this group for the same measurement cycle.";
                            break;
                        case ("ECAR:Injection Failure"):
                            s = "ECAR data in measurement cycle " + rate + " indicates a possible injection failure when compared to rate data from other wells in this group for the same measurement cycle.";
                            break;
                        default:
                            break;
                    }
                    retValue.Add(s);
                }
            }

            return retValue;
        }

        /// <summary>
        /// Warning counterpart of GetWellSubTestMeasErrorList. It returns the RateOrTick of every
        /// result whose confidence lies strictly between 0 and 1.
        /// </summary>
        public override List<int> GetWellSubTestMeasWarningList(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            List<int> retValue = new List<int>();
            List<IQCWellResult> res;
            if (testResults == null)
                res = Results.GetWellsResults(SubTestName);
            else
                res = testResults.GetWellsResults(SubTestName);

            foreach (var detail in res[WellIndex].QCResults)
            {
                var wellData = detail.Value;
                int rate = detail.Value.RateOrTick;
                double confidence = detail.Value.Confidence;

                if(confidence > 0.0 && confidence < 1.0)
                {
                    retValue.Add(rate);
                }
            }

            return retValue;
        }

        /// <summary>
        /// Builds plot series for every well in group GroupID, keyed by plate well index, plus an
        /// average series under key -1, which no well index uses. dataType selects either rates
        /// (OCR, ECAR, PER) or raw levels (O2, pH). Any other value leaves the per-well map empty
        /// and yields only an empty average series.
        /// </summary>
        public override Dictionary<int, List<MIRONO.Client.Domain.Assay.Data.DataPoint>> GetDataFromTest(int GroupID, int SelectedWellIndex, string dataType, string subTestName, IDataQCTestResult results = null)
        {
            Dictionary<int, List<MIRONO.Client.Domain.Assay.Data.DataPoint>> returnValues = new Dictionary<int, List<MIRONO.Client.Domain.Assay.Data.DataPoint>>();
            // Rate data come from the normalized calculator when UseNormalization is set. The rate
            // count and the last tick are still read from TestCalculator.
            var tempCalc = TestCalculator;
            if (UseNormalization)
                tempCalc = NormalizedTestCalculator;

            var groupRates = tempCalc.WellData
                                     .GroupBy(mrate => mrate.MeasurementPeriod,
                                              (ratebuckets) => ratebuckets);

            List<MIRONO.Client.Domain.Assay.Well> wells = MIRONO.Client.Domain.Assay.AssayHelper.GetWellsForGroup(Assay as XfeAssay, GroupID);

            // Valid rates are the zero-based span indexes 0 through GetNumValidRate - 1, so with
            // 12 valid rates maxRate is 11.
            int minRate = 0;
            int maxRate = MIRONO.Client.Domain.Assay.AssayHelper.GetNumValidRate(TestCalculator.Assay) - 1;

            // The tick window runs from the first valid rate's start to the last valid rate's end,
            // and it limits which level readings the O2/pH branch uses.
            int firstTick = tempCalc.Assay.AssayDataSet.RateSpans[minRate].StartTickIndex;
            int lastTick = TestCalculator.Assay.AssayDataSet.RateSpans[maxRate].EndTickIndex;
            #region ECAR/OCR
            // T0 is the zero of the time axis; each point's x value is the number of minutes since
            // T0.
            TimeSpan T0 = MIRONO.Client.Domain.Assay.AssayHelper.GetT0(Assay as XfeAssay);
            // Set by whichever branch runs, because the average series is built with one point for
            // each point of the selected well.
            int selectedWellPointCount = 0;
            if (dataType == OCRKey || dataType == ECARKey || dataType == "PER")
            {
                foreach (var well in wells)
                {
                    List<MIRONO.Client.Domain.Assay.Data.DataPoint> wellDataPoints = new List<MIRONO.Client.Domain.Assay.Data.DataPoint>();
                    // Row-major plate index: on a 12-column plate, row 2, column 3 is well 27. It
                    // must match the order in which the rate buckets hold their entries.
                    int wellIndex = (well.RowIndex * tempCalc.Assay.Plate.ColumnCount) + well.ColumnIndex;
                    foreach (IList<WellData> dataRates in groupRates)
                    {
                        double value = 0;
                        // MeasurementPeriod is one-based while rate spans are zero-based, hence
                        // the minus one, and periods beyond the valid rates are skipped. With
                        // maxRate 11, period 12 is kept and period 13 is dropped.
                        if (dataRates[wellIndex].MeasurementPeriod - 1 >= minRate && dataRates[wellIndex].MeasurementPeriod - 1 <= maxRate)
                        {
                            int rateNumber = dataRates[wellIndex].MeasurementPeriod - 1;
                            int rateStart = (Assay as XfeAssay).AssayDataSet.RateSpans[rateNumber].StartTickIndex;
                            int rateEnd = (Assay as XfeAssay).AssayDataSet.RateSpans[rateNumber].EndTickIndex;
                            // The point is placed at the time stamp of the tick halfway through
                            // the span; for ticks 40 to 50 that is tick 45, using integer
                            // division.
                            TimeSpan x = (Assay as XfeAssay).AssayDataSet.PlateTickDataSets[(rateStart + rateEnd) / 2].TimeStamp - T0;

                            switch (dataType)
                            {
                                case "OCR":
                                    value = dataRates[wellIndex].OCR;
                                    break;
                                case "ECAR":
                                    value = dataRates[wellIndex].ECAR;
                                    break;
                                case "PER":
                                    value = dataRates[wellIndex].ECAR;
                                    break;
                            }

                            // Result keys combine analyte and sub-test name with a colon, as in
                            // OCR:Injection Problem.
                            string subTest = dataType + ":" + subTestName;

                            // Points default to confidence 1. Only OCR and ECAR look up a stored
                            // confidence, so PER points of the selected well keep 1.
                            double conf = 1;
                            if (dataType == OCRKey || dataType == ECARKey)
                            {
                                if (results == null)
                                {
                                    conf = Results.GetWellConfidence(subTest, wellIndex, dataRates[wellIndex].MeasurementPeriod);
                                }
                                else
                                {
                                    conf = results.GetWellConfidence(subTest, wellIndex, dataRates[wellIndex].MeasurementPeriod);
                                }
                            }

                            // Every well other than the selected one gets confidence 20 in place
                            // of its stored value, so only the selected well's points carry
                            // sub-test confidences.
                            if (SelectedWellIndex != wellIndex)
                            {
                                conf = 20;
                            }

                            var p = new MIRONO.Client.Domain.Assay.Data.DataPoint(wellIndex, dataRates[wellIndex].MeasurementPeriod, x.TotalMinutes, value, 0, 0, conf, "", true, false);  // Create new point
                            wellDataPoints.Add(p);
                        }
                    }
                    if (wellIndex == SelectedWellIndex)
                    {
                        selectedWellPointCount = wellDataPoints.Count;
                    }

                    returnValues.Add(wellIndex, wellDataPoints);
                }
            }
            #endregion ECAR/OCR
            #region O2/pH
            if (dataType == "O2" || dataType == "pH")
            { 
                foreach (var well in wells)
                {
                    List<MIRONO.Client.Domain.Assay.Data.DataPoint> wellDataPoints = new List<MIRONO.Client.Domain.Assay.Data.DataPoint>();

                    int currentRateStart = -1;

                    // Same row-major index as in the rate branch, computed from the assay plate's
                    // column count.
                    int wellIndex = well.ColumnIndex + well.RowIndex * (Assay as XfeAssay).Plate.ColumnCount;
                    // Takes this well's level readings that fall inside the tick window, in the
                    // order Leveldata holds them.
                    foreach (var leveldata in TestCalculator.Leveldata.Where(ld=>(ld.Well == wellIndex && ld.Tick >= firstTick && ld.Tick <= lastTick)))
                    {
                        int currentRate;
                        (Assay as XfeAssay).AssayDataSet.GetRateSpanIndexByTickIndex(leveldata.Tick, out currentRate);
                        // currentRate is the zero-based span that contains the tick. The point
                        // stores it as it is, while the confidence lookup below adds one to match
                        // one-based measurement periods.
                        currentRateStart = currentRate;
                        string subTest = "";
                        double point = 0;

                        // O2 readings take their confidences from the OCR result and pH readings
                        // from the ECAR result.
                        switch (dataType)
                        {
                            case "O2":
                                point = leveldata.O2;
                                subTest = "OCR:" + subTestName;
                                break;
                            case "pH":
                                point = leveldata.Ph;
                                subTest = "ECAR:" + subTestName;
                                break;
                        }
                        //Adds data to Datapoint for plot
                        TimeSpan x = leveldata.TimeStamp - T0;

                        double conf = 1;
                        if (results == null)
                        {
                            conf = Results.GetWellConfidence(subTest, leveldata.Well, currentRate + 1);
                        }
                        else
                        {
                            conf = results.GetWellConfidence(subTest, leveldata.Well, currentRate + 1);
                        }
                       
                        // Non-selected wells again get confidence 20, exactly as in the rate
                        // branch.
                        if (SelectedWellIndex != wellIndex)
                        {
                            conf = 20;
                        }

                        var p = new MIRONO.Client.Domain.Assay.Data.DataPoint(leveldata.Well, currentRateStart, x.TotalMinutes, point, 0, 0, conf, "", true, false);  // Create new point
                        wellDataPoints.Add(p);
                     }
                     if (wellIndex == SelectedWellIndex)
                     {
                        selectedWellPointCount = wellDataPoints.Count;
                     }
                     returnValues.Add(wellIndex, wellDataPoints);
                }
            }
            #endregion O2/pH
            #region Calculate average of the well data for faded colors
            // The average series has one point for each point of the selected well, matched by
            // position i. Every other well in the group must therefore have at least as many
            // points as the selected well.
            List<MIRONO.Client.Domain.Assay.Data.DataPoint> avgDataPoints = new List<MIRONO.Client.Domain.Assay.Data.DataPoint>();

            // If SelectedWellIndex is not in the group, the count stays 0 and the average series
            // is empty.
            for (int i = 0; i < selectedWellPointCount; i++)
            {
                double avgValue = 0; //for calculating average
                double data = returnValues[SelectedWellIndex][i].Data2; //selected well data for that rate
                double time = returnValues[SelectedWellIndex][i].Data1;
                // Average points default to confidence 10; a point with no other well to average
                // falls back to 0.5.
                double conf = 10;
                int rateofpoint = returnValues[SelectedWellIndex][i].MeasurementPeriod;
                double avgd = 0; //for storing std dev

                //adds all data from that rate together regardless of well
                List<double> weightedData = new List<double>();
                // Another well is included whenever its point's confidence is nonzero. Those
                // points carry 20, so each other well counts.
                foreach (var wellEntry in returnValues.Where(kvp => kvp.Key != SelectedWellIndex))
                {
                    if (wellEntry.Value[i].DataConfidence != 0)
                    {
                        weightedData.Add(wellEntry.Value[i].Data2);
                        avgValue += wellEntry.Value[i].Data2;
                    }

                }
                if (weightedData.Count == 0) //If selected well is the only one with data, no average or std dev to plot
                {
                    // With no other well present, the selected well's own value becomes the
                    // average and the spread stays 0.
                    avgValue = data;
                    conf = 0.5;
                }
                else
                {
                    // Example: other wells at 10, 12 and 14 give an average of 12, with their
                    // standard deviation as the spread.
                    avgValue = weightedData.Average();
                    avgd = weightedData.StandardDeviation();
                }
                //Adds to data point for avg line
                var p = new MIRONO.Client.Domain.Assay.Data.DataPoint(-1, rateofpoint, time, avgValue, 0, avgd, conf, "", true, false); //Create new point
                avgDataPoints.Add(p);

            }
            // Key -1 holds the average series and is added even when that series is empty.
            returnValues.Add(-1, avgDataPoints);
            #endregion Calculate average of the well data for faded colors

            return returnValues;
        }
        #region Report data
        /// <summary>
        /// Writes a bold label and the injection rate numbers along the sheet's current row, then
        /// moves the row cursor down two, leaving a blank row. Does nothing when no spreadsheet
        /// writer is present.
        /// </summary>
        private void WriteInjections(string SheetName, List<int> Injections)
        {
            if (Xlsxwrapper == null)
            {
                return;
            }
            int currentCol = 1;
            Xlsxwrapper.SetValue(SheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[SheetName].CurrentRow,
                "Injection Rates:",
                StyleMap["BOLD_STYLE"]);
            for (int i = 0; i < Injections.Count(); i++)
            {
                Xlsxwrapper.SetValue(SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentCol),
                    reportSheets[SheetName].CurrentRow,
                    Injections[i],
                    StyleMap["GRID_STYLE"]);
                currentCol++;
            }
            reportSheets[SheetName].CurrentRow++;
            reportSheets[SheetName].CurrentRow++;
        }

        /// <summary>
        /// Writes a titled block with three rows: well names, response and percent response. Each
        /// row has its title in column 1 and its values from column 2 on. The lists are written
        /// independently, so columns line up only if the caller passes them in the same well order
        /// and length. The block uses five rows in all, the last one left blank.
        /// </summary>
        private void WriteInjectionDifferences(string SheetName, string Analyte, double baseline, List<double> diffInjectionAfter, List<double> diffInjectionPrct, List<int> WellIndexes)
        {
            if (Xlsxwrapper == null)
            {
                return;
            }
            int currentCol = 1;
            Xlsxwrapper.SetValue(SheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[SheetName].CurrentRow,
                "Injection Response " + Analyte,
                StyleMap["BOLD_STYLE"]);

            reportSheets[SheetName].CurrentRow++;

            Xlsxwrapper.SetValue(SheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[SheetName].CurrentRow,
                "Well:",
                StyleMap["GRID_TITLE_STYLE"]);
            currentCol++;
            // Well indexes are written as names through GetWellName, one column each.
            for (int i = 0; i < WellIndexes.Count; i++)
            {
                Xlsxwrapper.SetValue(SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentCol),
                    reportSheets[SheetName].CurrentRow,
                    GetWellName(WellIndexes[i]),
                    StyleMap["GRID_STYLE"]);
                currentCol++;
            }
            reportSheets[SheetName].CurrentRow++;
            currentCol = 1;

            Xlsxwrapper.SetValue(SheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[SheetName].CurrentRow,
                "Response:",
                StyleMap["GRID_TITLE_STYLE"]);
            currentCol++;
            for (int i = 0; i < diffInjectionAfter.Count; i++)
            {
                Xlsxwrapper.SetValue(SheetName,
                            OpenXMLUtil.ColumnNumberToLabel(currentCol),
                            reportSheets[SheetName].CurrentRow,
                            diffInjectionAfter[i],
                            StyleMap["GRID_STYLE"]);
                currentCol++;
            }
            reportSheets[SheetName].CurrentRow++;
            currentCol = 1;

            Xlsxwrapper.SetValue(SheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[SheetName].CurrentRow,
                "% Response:",
                StyleMap["GRID_TITLE_STYLE"]);
            currentCol++;
            for (int i = 0; i < diffInjectionPrct.Count; i++)
            {
                Xlsxwrapper.SetValue(SheetName,
                            OpenXMLUtil.ColumnNumberToLabel(currentCol),
                            reportSheets[SheetName].CurrentRow,
                            diffInjectionPrct[i],
                            StyleMap["GRID_STYLE"]);
                currentCol++;
            }
            reportSheets[SheetName].CurrentRow++;
            reportSheets[SheetName].CurrentRow++;
        }

        /// <summary>
        /// Writes a bold Rate N heading at the current row, then moves two rows down so a blank row
        /// separates it from the next block.
        /// </summary>
        private void WriteRate(string SheetName, int Rate)
        {
            if (Xlsxwrapper == null)
            {
                return;
            }
            int currentCol = 1;
            Xlsxwrapper.SetValue(SheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[SheetName].CurrentRow,
                "Rate " + Rate.ToString(),
                StyleMap["BOLD_STYLE"]);
            reportSheets[SheetName].CurrentRow++;
            reportSheets[SheetName].CurrentRow++;
        }

        /// <summary>
        /// Writes four label and value rows, with labels in column 1 and values in column 2. The
        /// rows hold the Do ECAR and Do OCR flags as Yes or No, then the ECAR and OCR limits, and a
        /// blank row follows, five rows in all.
        /// </summary>
        private void WriteDo(string SheetName, bool DoECAR, bool DoOCR, double ECARLimit, double OCRLimit)
        {
            if (Xlsxwrapper == null)
            {
                return;
            }
            int currentCol = 1;
            Xlsxwrapper.SetValue(SheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[SheetName].CurrentRow,
                "Do ECAR:",
                StyleMap["BOLD_STYLE"]);
            if(DoECAR)
            {
                Xlsxwrapper.SetValue(SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentCol+1),
                    reportSheets[SheetName].CurrentRow,
                    "Yes",
                    StyleMap["NORMAL_STYLE"]);
            }
            else
            {
                Xlsxwrapper.SetValue(SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentCol + 1),
                    reportSheets[SheetName].CurrentRow,
                    "No",
                    StyleMap["NORMAL_STYLE"]);
            }
            reportSheets[SheetName].CurrentRow++;

            Xlsxwrapper.SetValue(SheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[SheetName].CurrentRow,
                "Do OCR:",
                StyleMap["BOLD_STYLE"]);
            if (DoOCR)
            {
                Xlsxwrapper.SetValue(SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentCol + 1),
                    reportSheets[SheetName].CurrentRow,
                    "Yes",
                    StyleMap["NORMAL_STYLE"]);
            }
            else
            {
                Xlsxwrapper.SetValue(SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentCol + 1),
                    reportSheets[SheetName].CurrentRow,
                    "No",
                    StyleMap["NORMAL_STYLE"]);
            }
            reportSheets[SheetName].CurrentRow++;

            Xlsxwrapper.SetValue(SheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[SheetName].CurrentRow,
                "ECAR Limit:",
                StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentCol + 1),
                    reportSheets[SheetName].CurrentRow,
                    ECARLimit,
                    StyleMap["NORMAL_STYLE"]);
            reportSheets[SheetName].CurrentRow++;

            Xlsxwrapper.SetValue(SheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[SheetName].CurrentRow,
                "OCR Limit:",
                StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(SheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentCol + 1),
                    reportSheets[SheetName].CurrentRow,
                    OCRLimit,
                    StyleMap["NORMAL_STYLE"]);
            reportSheets[SheetName].CurrentRow++;

            reportSheets[SheetName].CurrentRow++;
        }
        #endregion
        /// <summary>
        /// Prefixes the template name with InjectionQCTest, giving
        /// InjectionQCTest.QCInjectionTestTemplate.xlsx.
        /// </summary>
        public override string GetExportTemplate()
        {
            return "InjectionQCTest." + REPORT_TEMPLATE_FILE;
        }

        /// <summary>
        /// Writes an ECAR block and then an OCR block, each made of a bold heading, a row of well
        /// names and a row of results. Each dictionary is enumerated twice with no change in
        /// between, so names and results stay in matching columns.
        /// </summary>
        private void WriteInjectionFailureList(string SheetName,
                                               Dictionary<int, double> EcarList,
                                               Dictionary<int, double> OcrList)
        {
            if (Xlsxwrapper == null)
                return;

            int currentCol = 1;
            Xlsxwrapper.SetValue(SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(currentCol),
                                 reportSheets[SheetName].CurrentRow,
                                 "ECAR Results",
                                  StyleMap["BOLD_STYLE"]);
            reportSheets[SheetName].CurrentRow++;
            Xlsxwrapper.SetValue(SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(currentCol),
                                 reportSheets[SheetName].CurrentRow,
                                 "Well:",
                                  StyleMap["GRID_TITLE_STYLE"]);
            currentCol++;

            foreach (var wellItr in EcarList)
            {
                Xlsxwrapper.SetValue(SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(currentCol),
                                 reportSheets[SheetName].CurrentRow,
                                 GetWellName(wellItr.Key),
                                  StyleMap["GRID_STYLE"]);
                currentCol++;
            }

            reportSheets[SheetName].CurrentRow++;
            currentCol = 1;

            Xlsxwrapper.SetValue(SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(currentCol),
                                 reportSheets[SheetName].CurrentRow,
                                 "Result:",
                                 StyleMap["GRID_TITLE_STYLE"]);
            currentCol++;
            foreach (var wellItr in EcarList)
            {
                // A value of exactly 1.0 prints OK, exactly 0.0 prints Warning in the error style,
                // and anything else, such as 0.5, prints Caution in the abort style.
                if (wellItr.Value == 1.0)
                {
                    Xlsxwrapper.SetValue(SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(currentCol),
                                 reportSheets[SheetName].CurrentRow,
                                 "OK",
                                  StyleMap["GRID_GOOD_STYLE"]);
                }
                else if(wellItr.Value == 0.0)
                {
                    Xlsxwrapper.SetValue(SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(currentCol),
                                 reportSheets[SheetName].CurrentRow,
                                 "Warning",
                                  StyleMap["GRID_ERROR_STYLE"]);
                }
                else
                {
                    Xlsxwrapper.SetValue(SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(currentCol),
                                 reportSheets[SheetName].CurrentRow,
                                 "Caution",
                                  StyleMap["GRID_ABORT_STYLE"]);
                }

                currentCol++;
            }

            // Leaves one blank row after the ECAR results before the OCR block starts.
            reportSheets[SheetName].CurrentRow += 2;
            currentCol = 1;

            Xlsxwrapper.SetValue(SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(currentCol),
                                 reportSheets[SheetName].CurrentRow,
                                 "OCR Results",
                                  StyleMap["BOLD_STYLE"]);
            reportSheets[SheetName].CurrentRow++;
            Xlsxwrapper.SetValue(SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(currentCol),
                                 reportSheets[SheetName].CurrentRow,
                                 "Well:",
                                  StyleMap["GRID_TITLE_STYLE"]);
            currentCol++;

            foreach (var wellItr in OcrList)
            {
                Xlsxwrapper.SetValue(SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(currentCol),
                                 reportSheets[SheetName].CurrentRow,
                                 GetWellName(wellItr.Key),
                                  StyleMap["GRID_STYLE"]);
                currentCol++;
            }

            reportSheets[SheetName].CurrentRow++;
            currentCol = 1;

            Xlsxwrapper.SetValue(SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(currentCol),
                                 reportSheets[SheetName].CurrentRow,
                                 "Result:",
                                 StyleMap["GRID_TITLE_STYLE"]);
            currentCol++;
            foreach (var wellItr in OcrList)
            {
                // Same value-to-status mapping as for ECAR.
                if (wellItr.Value == 1.0)
                {
                    Xlsxwrapper.SetValue(SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(currentCol),
                                 reportSheets[SheetName].CurrentRow,
                                 "OK",
                                  StyleMap["GRID_GOOD_STYLE"]);
                }
                else if (wellItr.Value == 0.0)
                {
                    Xlsxwrapper.SetValue(SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(currentCol),
                                 reportSheets[SheetName].CurrentRow,
                                 "Warning",
                                  StyleMap["GRID_ERROR_STYLE"]);
                }
                else
                {
                    Xlsxwrapper.SetValue(SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(currentCol),
                                 reportSheets[SheetName].CurrentRow,
                                 "Caution",
                                  StyleMap["GRID_ABORT_STYLE"]);
                }


                currentCol++;
            }

            reportSheets[SheetName].CurrentRow += 2;
        }

        /// <summary>
        /// Writes the four sub-test sections in a fixed order: failures before problems, and OCR
        /// before ECAR within each. Each call starts at the row returned by the previous one,
        /// beginning at 0, so reordering the calls reorders the sections in the sheet.
        /// </summary>
        public override void WriteErrorsToReport()
        {
            if (Xlsxwrapper == null)
            {
                return;
            }

            uint NextRow = WriteSubTestToReport("OCR:Injection Failure", 0);

            NextRow = WriteSubTestToReport("ECAR:Injection Failure", NextRow);

            NextRow = WriteSubTestToReport("OCR:Injection Problem", NextRow);

           WriteSubTestToReport("ECAR:Injection Problem", NextRow);
        }

        /// <summary>
        /// Writes a Range for % heading, skips a row, then a two-row table of well names over their
        /// range values. Every well in wellsToDo must be a key of avgRateRangeDictionary, or the
        /// lookup throws KeyNotFoundException.
        /// </summary>
        private void WriteDataRange(string ReportSheetName, List<int> wellsToDo, Dictionary<int, double> avgRateRangeDictionary)
        {
            if (Xlsxwrapper == null)
            {
                return;
            }
            int wellCol = 1;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol), reportSheets[ReportSheetName].CurrentRow, "Range for %:", StyleMap["BOLD_STYLE"]);
            reportSheets[ReportSheetName].CurrentRow += 2;

            int currentCol = 1;
            Xlsxwrapper.SetValue(ReportSheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[ReportSheetName].CurrentRow,
                "Well:", StyleMap["GRID_TITLE_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[ReportSheetName].CurrentRow + 1,
                "Range:", StyleMap["GRID_TITLE_STYLE"]);
            currentCol++;

            foreach (var Well in wellsToDo)
            {
                Xlsxwrapper.SetValue(ReportSheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentCol),
                    reportSheets[ReportSheetName].CurrentRow,
                    GetWellName(Well), StyleMap["GRID_STYLE"]);
                Xlsxwrapper.SetValue(ReportSheetName,
                   OpenXMLUtil.ColumnNumberToLabel(currentCol),
                   reportSheets[ReportSheetName].CurrentRow + 1,
                   avgRateRangeDictionary[Well], StyleMap["GRID_STYLE"]);
                currentCol++;
            }
            // Moves past the two table rows and one blank row.
            reportSheets[ReportSheetName].CurrentRow += 3;
        }

        /// <summary>
        /// Writes a Data heading, skips a row, then a seven-row table with titles in column 1. Each
        /// following column holds one well with its rate, average, median, standard deviation,
        /// z-score and difference, matched to wells by list position.
        /// </summary>
        private void WriteInjectionProblemData(string ReportSheetName, List<int> wellId, List<double> rateData, List<double> rateDataAvg,
                                               List<double> rateDataMedian, List<double> rateDataStdDev, List<double> rateZScore,
                                               List<double> rateDataMinusBase)
        {
            if (Xlsxwrapper == null)
            {
                return;
            }
            int wellCol = 1;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol), reportSheets[ReportSheetName].CurrentRow, "Data:", StyleMap["BOLD_STYLE"]);
            reportSheets[ReportSheetName].CurrentRow += 2;

            int currentCol = 1;
            Xlsxwrapper.SetValue(ReportSheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[ReportSheetName].CurrentRow,
                "Well:", StyleMap["GRID_TITLE_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[ReportSheetName].CurrentRow + 1,
                "Rate:", StyleMap["GRID_TITLE_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[ReportSheetName].CurrentRow + 2,
                "Average:", StyleMap["GRID_TITLE_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[ReportSheetName].CurrentRow + 3,
                "Median:", StyleMap["GRID_TITLE_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[ReportSheetName].CurrentRow + 4,
                "Std Dev:", StyleMap["GRID_TITLE_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[ReportSheetName].CurrentRow + 5,
                "ZScore:", StyleMap["GRID_TITLE_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName,
                OpenXMLUtil.ColumnNumberToLabel(currentCol),
                reportSheets[ReportSheetName].CurrentRow + 6,
                "Difference:", StyleMap["GRID_TITLE_STYLE"]);
            currentCol++;

            var j = 0;
            foreach (var well in wellId)
            {
                // The loop stops at the shortest value list, so wells beyond it get no column.
                // With five wells and four z-scores, only four columns are written.
                if (j >= rateData.Count || j >= rateDataAvg.Count || j >= rateDataMedian.Count || j >= rateDataStdDev.Count || j >= rateZScore.Count)
                    break;
                if (j >= rateDataMinusBase.Count)
                        break;
                
                Xlsxwrapper.SetValue(ReportSheetName,
                    OpenXMLUtil.ColumnNumberToLabel(currentCol),
                    reportSheets[ReportSheetName].CurrentRow,
                    GetWellName(well), StyleMap["GRID_STYLE"]);
                Xlsxwrapper.SetValue(ReportSheetName,
                   OpenXMLUtil.ColumnNumberToLabel(currentCol),
                   reportSheets[ReportSheetName].CurrentRow + 1,
                   rateData[j], StyleMap["GRID_STYLE"]);
                Xlsxwrapper.SetValue(ReportSheetName,
                   OpenXMLUtil.ColumnNumberToLabel(currentCol),
                   reportSheets[ReportSheetName].CurrentRow + 2,
                   rateDataAvg[j], StyleMap["GRID_STYLE"]);
                Xlsxwrapper.SetValue(ReportSheetName,
                   OpenXMLUtil.ColumnNumberToLabel(currentCol),
                   reportSheets[ReportSheetName].CurrentRow + 3,
                   rateDataMedian[j], StyleMap["GRID_STYLE"]);
                Xlsxwrapper.SetValue(ReportSheetName,
                   OpenXMLUtil.ColumnNumberToLabel(currentCol),
                   reportSheets[ReportSheetName].CurrentRow + 4,
                   rateDataStdDev[j], StyleMap["GRID_STYLE"]);
                Xlsxwrapper.SetValue(ReportSheetName,
                   OpenXMLUtil.ColumnNumberToLabel(currentCol),
                   reportSheets[ReportSheetName].CurrentRow + 5,
                   rateZScore[j], StyleMap["GRID_STYLE"]);
                Xlsxwrapper.SetValue(ReportSheetName,
                   OpenXMLUtil.ColumnNumberToLabel(currentCol),
                   reportSheets[ReportSheetName].CurrentRow + 6,
                   rateDataMinusBase[j], StyleMap["GRID_STYLE"]);
                currentCol++;
                j++;
            }
            // Moves past the seven table rows and one blank row.
            reportSheets[ReportSheetName].CurrentRow += 8;
        }

        /// <summary>
        /// Writes six label and value rows: the worst well, its raw and corrected values, and three
        /// percent values. A status row and a blank row follow.
        /// </summary>
        private void WriteInjectionProblemAnalysis(string ReportSheetName, int worstWell, double valuemax, double valuemax2, double prctmax, double prctmax2, double prctmax3, bool error, bool warning)
        {
            if (Xlsxwrapper == null)
            {
                return;
            }
            int wellCol = 1;
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol), reportSheets[ReportSheetName].CurrentRow, "Worst Well:", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol+1), reportSheets[ReportSheetName].CurrentRow, GetWellName(worstWell), StyleMap["GRID_STYLE"]);
            reportSheets[ReportSheetName].CurrentRow++;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol), reportSheets[ReportSheetName].CurrentRow, "Value:", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol + 1), reportSheets[ReportSheetName].CurrentRow, valuemax, StyleMap["GRID_STYLE"]);
            reportSheets[ReportSheetName].CurrentRow++;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol), reportSheets[ReportSheetName].CurrentRow, "Corrected Value:", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol + 1), reportSheets[ReportSheetName].CurrentRow, valuemax2, StyleMap["GRID_STYLE"]);
            reportSheets[ReportSheetName].CurrentRow++;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol), reportSheets[ReportSheetName].CurrentRow, "% Value:", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol + 1), reportSheets[ReportSheetName].CurrentRow, prctmax, StyleMap["GRID_STYLE"]);
            reportSheets[ReportSheetName].CurrentRow++;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol), reportSheets[ReportSheetName].CurrentRow, "Corrected % Value:", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol + 1), reportSheets[ReportSheetName].CurrentRow, prctmax2, StyleMap["GRID_STYLE"]);
            reportSheets[ReportSheetName].CurrentRow++;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol), reportSheets[ReportSheetName].CurrentRow, "Ref Diff % Value:", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol + 1), reportSheets[ReportSheetName].CurrentRow, prctmax3, StyleMap["GRID_STYLE"]);
            reportSheets[ReportSheetName].CurrentRow++;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol), reportSheets[ReportSheetName].CurrentRow, "Status:", StyleMap["BOLD_STYLE"]);
            if (!error && !warning)
            {
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol + 1), reportSheets[ReportSheetName].CurrentRow, "OK", StyleMap["GRID_GOOD_STYLE"]);
            }
            
            // error alone prints Warning in the error style and warning alone prints Caution in
            // the abort style. With both flags set, none of the branches writes a status value.
            if (!error && !warning)
            {
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol + 1), reportSheets[ReportSheetName].CurrentRow, "OK", StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (error && !warning)
            {
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol + 1), reportSheets[ReportSheetName].CurrentRow, "Warning", StyleMap["GRID_ERROR_STYLE"]);
            }       
            else if (!error && warning)
            {
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(wellCol + 1), reportSheets[ReportSheetName].CurrentRow, "Caution", StyleMap["GRID_ABORT_STYLE"]);
            }
            reportSheets[ReportSheetName].CurrentRow++;
            reportSheets[ReportSheetName].CurrentRow++;
        }
    }
}
