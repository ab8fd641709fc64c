/*
 * Defines a pluggable QC test over O2 and pH level data: it declares range, first-tick range,
 * low-level and spike subtests with their thresholds, and turns per-tick QC results into report
 * text and chart series. Composition calls OnImportsSatisfied, which registers the subtests and
 * their messages. InitializeTest then rejects unsupported assays and, when Initialized is false,
 * fills TestParameters in a fixed order that UpdateParameters and GetWellSubTestErrorDetails read
 * back by position. The detail and list methods read confidences from Results, or from a passed
 * result set, and treat exactly 0 as an error and values strictly between 0 and 1 as a warning.
 * GetDataFromTest builds per-well level or rate series for a group, plus a summary series stored
 * under key -1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using DataQCTestBase;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;


namespace LevelQCTest
{
    /// <summary>
    /// The MEF export lets a container discover this class as an IDataQCTestInterface; because it
    /// implements IPartImportsSatisfiedNotification, the container calls OnImportsSatisfied once
    /// its imports are satisfied.
    /// </summary>
    [Export(typeof(IDataQCTestInterface))]
    public class LevelQCTest : DataQCTestBase.DataQCTestBaseClass, IDataQCTestInterface, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Subtest names. Result lookups and the switch cases below combine a data key and one of
        /// these names with a colon, as GetDataFromTest does when it builds testName, for example
        /// "O2:Range Test".
        /// </summary>
        public static readonly string RANGE_SUBTEST = "Range Test";        
        public static readonly string FIRSTTICKRANGE_SUBTEST = "pH First Tick Range Test";
        public static readonly string LOWLEVEL_SUBTEST = "O2 Low Level Test";  
        public static readonly string SPIKE_SUBTEST = "Spike Test";

        /// <summary>
        /// Working thresholds. InitializeTest sets their defaults, and UpdateParameters overwrites
        /// them from TestParameters by position.
        /// </summary>
        double _minO2;
        double _maxO2;
        double _minpH;
        double _maxpH;
        double _minpH2;
        double _maxpH2;
        double _pHMaxDiff;
        double _O2MaxDiff;
        /// <summary>
        /// Atmospheric pressure minus 760.0, added to the O2 bounds in UpdateParameters.
        /// </summary>
        double _rangeoffset;
        double _extremeMinO2;
        /// <summary>
        /// O2 range bounds after the pressure offset; the O2 range error text reports these rather
        /// than _minO2 and _maxO2.
        /// </summary>
        double _minimumO2;
        double _maximumO2;

        public void OnImportsSatisfied()
        {
            // The fixed Guid identifies this test, so it must stay the same for existing results
            // to keep matching it.
            Id = new Guid("{A1250217-354A-42D9-B32E-E9E3EDA79DB7}");
            Version = 1.21;
            TestAssayVersion = 1;
            Name = "Level Test";
            Description = "This test will make sure the levels are in a valid range";
            Priority = 4;

            // Each subtest is registered with the data keys it covers, and each key gets its own
            // error and warning text.
            List<string> Values2Add = new List<string>();
            Values2Add.Add(O2Key);
            Values2Add.Add(pHKey);
            AddSubTest(RANGE_SUBTEST, SubTestType.Measure, Values2Add, false);
            this.SetSubTestErrorDescription(RANGE_SUBTEST, O2Key, "O2 Level data in one or more measurement cycle is outside the acceptable warning range.");
            this.SetSubTestErrorDescription(RANGE_SUBTEST, pHKey, "pH Level data in one or more measurement cycle is outside the acceptable warning range.");
            this.SetSubTestWarningDescription(RANGE_SUBTEST, O2Key, "O2 Level data in one or more measurement cycle is inside the caution range.");
            this.SetSubTestWarningDescription(RANGE_SUBTEST, pHKey, "pH Level data in one or more measurement cycle is inside the caution range.");

            List<string> Values2Add2 = new List<string>();
            Values2Add2.Add(pHKey);
            AddSubTest(FIRSTTICKRANGE_SUBTEST, SubTestType.Measure, Values2Add2, false);
            this.SetSubTestErrorDescription(FIRSTTICKRANGE_SUBTEST, pHKey, "pH Level data for the first tick of the first measurement cycle is outside the acceptable warning range.");
            this.SetSubTestWarningDescription(FIRSTTICKRANGE_SUBTEST, pHKey, "PH Level data for the first tick of the first measurement cycle is inside the caution range.");

            List<string> Values2Add3 = new List<string>();
            Values2Add3.Add(O2Key);
            AddSubTest(LOWLEVEL_SUBTEST, SubTestType.Measure, Values2Add3, false);
            this.SetSubTestErrorDescription(LOWLEVEL_SUBTEST,O2Key, "O2 Level data for one or more measurement cycle is outside the acceptable warning range.");
            this.SetSubTestWarningDescription(LOWLEVEL_SUBTEST, O2Key, "O2 Level data for one or more measurement cycle is inside the caution range.");

            // The spike subtest reuses the O2 and pH key list built for the range subtest, so it
            // covers both keys.
            AddSubTest(SPIKE_SUBTEST, SubTestType.Measure, Values2Add, false);
            this.SetSubTestErrorDescription(SPIKE_SUBTEST,O2Key, "The difference in consecutive O2 level data ticks in one or more measurement cycle is outside the acceptable warning range.");
            this.SetSubTestErrorDescription(SPIKE_SUBTEST, pHKey, "The difference in consecutive pH level data ticks in one or more measurement cycle is outside the acceptable warning range.");
            this.SetSubTestWarningDescription(SPIKE_SUBTEST, O2Key, "The difference in consecutive O2 level data ticks in one or more measurement cycle is inside the caution range.");
            this.SetSubTestWarningDescription(SPIKE_SUBTEST, pHKey, "The difference in consecutive pH level data ticks in one or more measurement cycle is inside the caution range.");
        }

        public override void ResetTest()
        {
            base.ResetTest();
        }

        public override bool InitializeTest(IXfeAssay Assay, bool reset = true, bool doExport = false)
        {
            // Base initialization runs first; if it fails, none of the checks below or the
            // parameter setup take place.
            if (!base.InitializeTest(Assay, reset, doExport))
                return false;

            if (Assay.AssayType == MIRONO.Client.Domain.AssayType.ProbeCalibration)
            {
                InitError = INVALID_ASSAY_TYPE;
                return false;
            }

            if (AssayHelper.IsHypoxiaAssay(Assay as XfeAssay))
            {
                InitError = HYPOXIA_ASSAY;
                return false;
            }

            // This is an exact double comparison, so any pressure other than 760.0, however small
            // the difference, makes initialization fail with INVALID_PRESSURE.
            if ((Assay as XfeAssay).AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure != 760.0)
            {
                InitError = INVALID_PRESSURE;
                return false;
            }

            double revdouble = GetAssayVersionStamp();
            XfeAssay ass = Assay as XfeAssay;
            // The temperature rule applies only when the version stamp is 5.0 or higher: 37.05
            // passes because 0.05 is not above 0.1, while 37.2 fails. Below stamp 5.0 the
            // temperature is not checked.
            if (revdouble >= 5.0 && Math.Abs(ass.AssayDataSet.EnvironmentDataModifiers.Temperature - 37) > 0.1)
            {
                InitError = INVALID_TEMPERATURE;
                return false;
            }

            if (MIRONO.Infrastructure.BarcodeDecoder.GetPlateType(Assay.PlateBarcode) == "B")
            {
                InitError = INVALID_PLATE_TYPE;
                return false;
            }

            // Defaults and the parameter list are built only when Initialized is false; otherwise
            // the existing TestParameters and their values are left unchanged.
            if (!Initialized)
            {
                _minO2 = 100;
                _maxO2 = 175;
                _extremeMinO2 = 40;
                _minpH = 7.0;
                _maxpH = 7.6;
                _minpH2 = 6.4;
                _maxpH2 = 7.6;
                _pHMaxDiff = 800;
                _O2MaxDiff = 800;

                // Plates of type "S" raise the minimum O2 default from 100 to 120, and MinimumO2
                // below takes that raised value as both of its first two numeric arguments.
                if(MIRONO.Infrastructure.BarcodeDecoder.GetPlateType(Assay.PlateBarcode) == "S")
                   _minO2 = 120;

                // Clearing first makes the Add order below define the indices: 0 MinimumO2, 1
                // MaximumO2, 2 MinimumpH, 3 MaximumpH, 4 MaxO2Spike, 5 MaxpHSpike, 6 MinimumpH2, 7
                // MaximumpH2, 8 ExtremeMinimumO2.
                TestParameters.Clear();
                var test_min_o2 = new TestParameter("MinimumO2", _minO2, _minO2, 40.0, 200.0, "", false);
                var test_max_o2 = new TestParameter("MaximumO2", _maxO2, 175.0, 40.0, 200.0, "", false);
                var test_min_ph = new TestParameter("MinimumpH", _minpH, 7.0, 2.0, 10.0, "", false);
                var test_max_ph = new TestParameter("MaximumpH", _maxpH, 7.6, 2.0, 10.0, "", false);
                var test_o2_spike = new TestParameter("MaxO2Spike", _O2MaxDiff, 800.0, 100.0, 5000.0, "", false);
                var test_ph_spike = new TestParameter("MaxpHSpike", _pHMaxDiff, 800.0, 100.0, 5000.0, "", false);
                var test_min_ph2 = new TestParameter("MinimumpH2", _minpH2, 6.5, 2.0, 10.0, "", false);
                var test_max_ph2 = new TestParameter("MaximumpH2", _maxpH2, 7.6, 2.0, 10.0, "", false);
                var test_min_extreme_o2 = new TestParameter("ExtremeMinimumO2", _extremeMinO2, 40.0, 40.0, 200.0, "", false);
                TestParameters.Add(test_min_o2);
                TestParameters.Add(test_max_o2);
                TestParameters.Add(test_min_ph);
                TestParameters.Add(test_max_ph);
                TestParameters.Add(test_o2_spike);
                TestParameters.Add(test_ph_spike);
                TestParameters.Add(test_min_ph2);
                TestParameters.Add(test_max_ph2);
                TestParameters.Add(test_min_extreme_o2);
            }

            return true;
        }

        /// <summary>
        /// Copies the current parameter values into the threshold fields and derives the
        /// pressure-adjusted O2 bounds.
        /// </summary>
        void UpdateParameters()
        {
            // Values are read by position, so reordering the Add calls in InitializeTest would
            // silently swap thresholds here.
            _minO2 = (double)TestParameters[0].Value;
            _minpH = (double)TestParameters[2].Value;
            _maxO2 = (double)TestParameters[1].Value;
            _maxpH = (double)TestParameters[3].Value;
            _minpH2 = (double)TestParameters[6].Value;
            _maxpH2 = (double)TestParameters[7].Value;
            _pHMaxDiff = (double)TestParameters[5].Value;
            _O2MaxDiff = (double)TestParameters[4].Value;
            _extremeMinO2 = (double)TestParameters[8].Value;
            // Worked example: at 770 mmHg the offset is 10, so a 100 to 175 O2 range becomes 110
            // to 185. An assay that passed InitializeTest has exactly 760.0, so its offset is 0.
            _rangeoffset = (Assay as XfeAssay).AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure - 760.0;
            _minimumO2 = _minO2 + _rangeoffset;
            _maximumO2 = _maxO2 + _rangeoffset;
        }

        /// <summary>
        /// Builds one message for each QC result of the well whose confidence is exactly 0,
        /// choosing the text by the combined "key:subtest" name.
        /// </summary>
        public override List<string> GetWellSubTestErrorDetails(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            List<string> subTestResults = new List<string>();
            string Reason = "";
            // Index 8 is ExtremeMinimumO2, read straight from TestParameters for the low-level
            // message rather than from _extremeMinO2.
            double minimumO2 = (double)TestParameters[8].Value;

            List<IQCWellResult> results;
            // A null testResults means the test's own Results are used; otherwise the caller's
            // result set is read.
            if(testResults == null)
            {
                results = Results.GetWellsResults(SubTestName);
            }
            else
            {
                results = testResults.GetWellsResults(SubTestName);
            }
            // Tick numbers in the messages are counted from the start tick of the first rate span.
            // For example, with a start tick of 3, a result at tick 10 is reported as ticks 7 and
            // 8.
            int first_tick_counter = TestCalculator.Assay.AssayDataSet.RateSpans[0].StartTickIndex;
            foreach (var result in results[WellIndex].QCResults)
            {
                var testvalue = result.Value.TestValue;
                var ticknum = result.Value.RateOrTick - first_tick_counter;
                var confidence = result.Value.Confidence;
                // Times are minutes since the first span's start tick. For example, timestamps of
                // 2:00 and 14:30 give 12.5 min.
                TimeSpan t0 = (Assay as XfeAssay).AssayDataSet.PlateTickDataSets[first_tick_counter].TimeStamp;
                TimeSpan resultTimeStampRelative = (Assay as XfeAssay).AssayDataSet.PlateTickDataSets[result.Value.RateOrTick].TimeStamp - t0;
                double resultTimeStampInMinutes = resultTimeStampRelative.TotalMinutes;

                // Only an exact 0 counts as an error here; the warning methods take confidences
                // strictly between 0 and 1.
                if (confidence == 0)
                {
                    switch (SubTestName)
                    {
                        case "O2:O2 Low Level Test":
                            Reason = "O2 level data is " + testvalue.ToString("0.##") + " mmHg at " + resultTimeStampInMinutes.ToString("0.##") + " min. Acceptable O2 for ticks other than the first tick of a measurement period is above " + minimumO2.ToString("0.##") + " mmHg.";
                            break;
                        case "O2:Range Test":
                            Reason = "O2 level data is " + testvalue.ToString("0.##") + " mmHg at " + resultTimeStampInMinutes.ToString("0.##") + " min. Acceptable O2 level data for the first tick of a measurement period is between " + _minimumO2.ToString("0.##") + " - " + _maximumO2.ToString("0.##") + " mmHg.";
                            break;
                        case "pH:Range Test":
                            Reason = "pH level data is " + testvalue.ToString("0.##") + " pH at " + resultTimeStampInMinutes.ToString("0.##") + " min. Acceptable pH for the first tick of a measurement period is between  " + _minpH2.ToString("0.##") + " pH and " + _maxpH2.ToString("0.##") + " pH.";
                            break;
                        case "pH:pH First Tick Range Test":
                            Reason = "pH level data is " + testvalue.ToString("0.##") + " ph at " + resultTimeStampInMinutes.ToString("0.##") + " min. " + "Acceptable pH for the first tick of the first measurement period is between " + _minpH.ToString("0.##") + " pH and " + _maxpH.ToString("0.##") + " pH.";
                            break;
                        case "O2:Spike Test":
                            Reason = "The difference in consecutive O2 level data ticks " + ticknum.ToString() + " and " + (ticknum + 1).ToString() + " is " + testvalue.ToString("0.##") + "%. The acceptable difference is " + "\x00b1" + _O2MaxDiff.ToString("0.##") + "% of the average difference in O2 level data for that measurement cycle.";
                            break;
                        case "pH:Spike Test":
                            Reason = "The difference in consecutive pH level data ticks " + ticknum.ToString() + " and " + (ticknum + 1).ToString() + " is " + testvalue.ToString("0.##") + "%. The acceptable difference is " + "\x00b1" + _pHMaxDiff.ToString("0.##") + "% of the average difference in pH level data for that measurement cycle.";
                            break;
                    }
                    // Reason is not reset for each result, so a SubTestName that matches no case
                    // adds the previous message, or an empty string for the first result.
                    subTestResults.Add(Reason);
                }
            }
            return subTestResults;
        }

        /// <summary>
        /// Returns the 1-based measurement number of each tick that has a zero-confidence result,
        /// so the list gets one entry per failing tick.
        /// </summary>
        public override List<int> GetWellSubTestMeasErrorList(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            List<int> subTestResults = new List<int>();
            List<IQCWellResult> results;
            if(testResults == null)
            {
                results = Results.GetWellsResults(SubTestName);
            }
            else
            {
                results = testResults.GetWellsResults(SubTestName);
            }
            foreach (var result in results[WellIndex].QCResults)
            {
                var ticknum = result.Value.RateOrTick;
                var confidence = result.Value.Confidence;
                int RateSpan;
                (Assay as XfeAssay).AssayDataSet.GetRateSpanIndexByTickIndex(ticknum, out RateSpan);
                // The span index is zero-based, so adding 1 gives the measurement number: a tick
                // in span 2 is reported as measurement 3. Several failing ticks in one span add
                // the same number more than once.
                RateSpan = RateSpan + 1;
                if (confidence == 0)
                {
                    subTestResults.Add(RateSpan);
                }
            }
            return subTestResults;
        }

        /// <summary>
        /// Builds warning text for each result with a confidence strictly between 0 and 1. Only the
        /// spike subtests produce wording; the other cases give empty strings.
        /// </summary>
        public override List<string> GetWellSubTestWarningDetails(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            List<string> subTestResults = new List<string>();
            string Reason = "";
            List<IQCWellResult> results;
            if(testResults == null)
            {
                results = Results.GetWellsResults(SubTestName);
            }
            else
            {
                results = testResults.GetWellsResults(SubTestName);
            }
            int first_tick_counter = TestCalculator.Assay.AssayDataSet.RateSpans[0].StartTickIndex;
            foreach (var result in results[WellIndex].QCResults)
            {
                var testvalue = result.Value.TestValue;
                // For the same tick, these numbers are one higher than in the error text: with a
                // first tick of 5 and a result at tick 9, ticks 5 and 6 are named here.
                var ticknum = result.Value.RateOrTick + 1 - first_tick_counter; //Tick number starts at 0 so convert to next tick number
                var confidence = result.Value.Confidence;

                if (confidence > 0 && confidence < 1)
                {
                    switch (SubTestName)
                    {
                        // The empty strings are still added below, so the list has one entry per
                        // warning result even when no wording is given.
                        case "O2:Range Test":
                            Reason = "";
                            break;
                        case "pH:Range Test":
                            Reason = "";
                            break;
                        case "O2:Low Level Test":
                            Reason = "";
                            break;
                        case "pH:First Tick Range Test":
                            Reason = "";
                            break;
                        case "O2:Spike Test":
                            Reason = "The difference in consecutive O2 level data ticks " + ticknum.ToString() + " and " + (ticknum + 1).ToString() + " is " + testvalue.ToString("0.##") + "%. This is close to the acceptable difference of " + "\x00b1" + _O2MaxDiff.ToString("0.##") + "% of the average difference in O2 level data for that measurement cycle.";
                            break;
                        case "pH:Spike Test":
                            Reason = "The difference in consecutive pH level data ticks " + ticknum.ToString() + " and " + (ticknum + 1).ToString() + " is " + testvalue.ToString("0.##") + "%. This is close to the acceptable difference of " + "\x00b1" + _pHMaxDiff.ToString("0.##") + "% of the average difference in pH level data for that measurement cycle.";
                            break;
                    }
                    subTestResults.Add(Reason);
                }
            }
            return subTestResults;
        }

        /// <summary>
        /// Gives the same 1-based measurement numbers as GetWellSubTestMeasErrorList, but for
        /// warning-range confidences.
        /// </summary>
        public override List<int> GetWellSubTestMeasWarningList(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            List<int> subTestResults = new List<int>();
            List<IQCWellResult> results;
            if(testResults == null)
            {
                results = Results.GetWellsResults(SubTestName);
            }
            else
            {
                results = testResults.GetWellsResults(SubTestName);
            }
            foreach (var result in results[WellIndex].QCResults)
            {
                var ticknum = result.Value.RateOrTick;
                var confidence = result.Value.Confidence;
                int RateSpan;
                (Assay as XfeAssay).AssayDataSet.GetRateSpanIndexByTickIndex(ticknum, out RateSpan);
                RateSpan = RateSpan + 1;
                if (confidence > 0 && confidence < 1)
                {
                    subTestResults.Add(RateSpan);
                }
            }
            return subTestResults;
        }


        /// <summary>
        /// Returns a series for each well in the group, keyed by well index, plus a key -1 series
        /// that sums up the other wells against the selected well, position by position.
        /// </summary>
        public override Dictionary<int, List<DataPoint>> GetDataFromTest(int GroupID, int SelectedWellIndex, string dataType, string subTestName, IDataQCTestResult results = null)
        {            
            Dictionary<int, List<DataPoint>> plateData = new Dictionary<int, List<DataPoint>>();

            var GroupWells = AssayHelper.GetWellsForGroup(Assay as XfeAssay, GroupID);            
            int rateIndex = 0;
            // The window runs from the start tick of span 0 to the end tick of the last valid
            // span, so data outside the valid measurements is left out.
            int max_range = AssayHelper.GetNumValidRate(TestCalculator.Assay) - 1;
            int firstTick = TestCalculator.Assay.AssayDataSet.RateSpans[rateIndex].StartTickIndex;
            int lastTick = TestCalculator.Assay.AssayDataSet.RateSpans[max_range].EndTickIndex;
            TimeSpan t0 = AssayHelper.GetT0(Assay as XfeAssay);

            // When normalization is on, the data comes from the normalized calculator instead of
            // the plain one.
            DataQCCalculator calc = TestCalculator;
            if (this.UseNormalization)
                calc = this.NormalizedTestCalculator;

            // The number of points in the selected well sets how many summary points are built at
            // the end; it stays 0 if the selected well is not in the group.
            int selectedWellMeasureCount = 0;

            if (dataType == O2Key || dataType == pHKey)
            {
                foreach (var well in GroupWells)
                {
                    List<DataPoint> levelData = new List<DataPoint>();
                    int rate_span = -1;                    

                    // Row-major well index: on a plate with 12 columns, row 2 and column 3 give 3
                    // + 2 × 12 = 27.
                    int wellIndex = well.ColumnIndex + (well.RowIndex * (Assay as XfeAssay).Plate.ColumnCount);

                    var wellLevels = calc.Leveldata.Where<LevelData>(ld => ld.Well == wellIndex &&
                                       ld.Tick >= firstTick && ld.Tick <= lastTick);

                    foreach (var data in wellLevels)
                    {
                        int rs;
                        (Assay as XfeAssay).AssayDataSet.GetRateSpanIndexByTickIndex(data.Tick, out rs);
                        // Each point records the zero-based rate span that contains its tick.
                        rate_span = rs;

                        // A dataType that matches neither case leaves the value at 0.
                        double value = 0;
                        switch (dataType)
                        {
                            case "O2":
                                value = data.O2;
                                break;
                            case "pH":
                                value = data.Ph;
                                break;
                        }                        

                        TimeSpan t = data.TimeStamp - t0;
                        string testName = dataType + ":" + subTestName;
                        // The confidence is looked up for this exact well and tick under the
                        // "key:subtest" name.
                        double conf = 1.0;                        
                        if (results == null)
                        {
                            conf = Results.GetWellConfidence(testName, data.Well, data.Tick);
                        }
                        else
                        {
                            conf = results.GetWellConfidence(testName, data.Well, data.Tick);
                        }

                        // Wells other than the selected one get confidence 20 whatever their QC
                        // result, so only the selected well carries its real confidence.
                        if (SelectedWellIndex != wellIndex)
                            conf = 20;
                        DataPoint dataPoint = new DataPoint(data.Well, rate_span, t.TotalMinutes, value, 0, 0, conf,"", true, false);
                        levelData.Add(dataPoint);
                    }
                    if (wellIndex == SelectedWellIndex)
                        selectedWellMeasureCount = levelData.Count;
                    plateData.Add(wellIndex, levelData);
                }
            }         
                        
            // Groups the per-well rate rows by measurement period. The query runs lazily, each
            // time the loop below enumerates it.
            var rateGroups = from mrate in calc.WellData
                              group mrate by mrate.MeasurementPeriod into ratebuckets
                              select ratebuckets;

            if (dataType == OCRKey || dataType == ECARKey || dataType == PERKey)
            {
                foreach (var well in GroupWells)
                {
                    List<DataPoint> ocData = new List<DataPoint>();
                    
                    // The same row-major index as in the level branch, here worked out from
                    // TestCalculator's plate.
                    int wellNum = well.RowIndex * TestCalculator.Assay.Plate.ColumnCount + well.ColumnIndex;
                    foreach (IList<WellData> rateBucket in rateGroups)
                    {

                        double value = 0;
                        // Buckets are indexed by well number, so each bucket must hold one row per
                        // well in well order. MeasurementPeriod is 1-based, so period 1 maps to
                        // span 0, and periods outside the valid span range are skipped.
                        if ((rateBucket[wellNum].MeasurementPeriod - 1) < rateIndex || (rateBucket[wellNum].MeasurementPeriod - 1) > max_range)
                            continue;
                        int rs = rateBucket[wellNum].MeasurementPeriod - 1;
                        int totalTickIndex = (Assay as XfeAssay).AssayDataSet.RateSpans[rs].StartTickIndex;
                        int endTickIndex = (Assay as XfeAssay).AssayDataSet.RateSpans[rs].EndTickIndex;
                        // The point is placed at the timestamp of the middle tick of the span:
                        // start 12 and end 17 give tick (12 + 17) / 2 = 14.
                        TimeSpan dTimeSpan =
                            (Assay as XfeAssay).AssayDataSet.PlateTickDataSets[(totalTickIndex + endTickIndex) / 2].TimeStamp - t0;

                        string testName = "";
                        switch (dataType)
                        {
                            case "OCR":
                                value = rateBucket[wellNum].OCR;
                                testName = O2Key + ":" + subTestName;
                                break;
                            case "ECAR":
                                value = rateBucket[wellNum].ECAR;
                                testName = pHKey + ":" + subTestName;
                                break;
                            // PER has no QC key, so testName stays empty and its confidence stays
                            // 1.0.
                            case "PER":
                                value = rateBucket[wellNum].Per;
                                break;
                        }
                        double conf = 1.0;
                        if (dataType == OCRKey || dataType == ECARKey)
                        {
                            // A rate point takes the lowest confidence of any tick in its span, so
                            // one failing tick marks the whole measurement.
                            for (int i = totalTickIndex; i <= endTickIndex; ++i)
                            {
                                double conf2 = (results ?? Results).GetWellConfidence(testName, wellNum, i);
                                if (conf2 < conf)
                                    conf = conf2;
                            }
                        }
                        if (SelectedWellIndex != wellNum)
                            conf = 20;
                        DataPoint dataPoint = new DataPoint(wellNum, rateBucket[wellNum].MeasurementPeriod, dTimeSpan.TotalMinutes,
                            value, 0, 0, conf,"", true, false);
                        ocData.Add(dataPoint);
                    }
                    if (wellNum == SelectedWellIndex)
                        selectedWellMeasureCount = ocData.Count;
                    plateData.Add(wellNum, ocData);
                }
            }

            // Final part, add the average of the other wells
            List<DataPoint> medianData = new List<DataPoint>();

            // Position rs in the selected well's series is matched with position rs in every other
            // well, so the other wells need at least as many points as the selected well.
            for (int rs = 0; rs < selectedWellMeasureCount; ++rs)
            {
                double val = 0;
                double val2 = plateData[SelectedWellIndex][rs].Data2;
                double x = plateData[SelectedWellIndex][rs].Data1;
                // A summary point has confidence 10 when other wells contributed, and 0.5 when it
                // falls back to the selected well's own value.
                double conf = 10;
                int measure = plateData[SelectedWellIndex][rs].MeasurementPeriod;
                double stdev = 0;

                List<double> otherWellValues = new List<double>();
                // First get the average
                foreach (var kvp in plateData.Where(kvp => kvp.Key != SelectedWellIndex))
                {
                    // Points with confidence 0 are left out of the mean and the spread.
                    if (kvp.Value[rs].DataConfidence == 0)
                        continue;
                    otherWellValues.Add(kvp.Value[rs].Data2);
                    val = val + kvp.Value[rs].Data2;
                }

                // then get the StdDev
                if (otherWellValues.Count == 0)
                {
                    // When no other well has usable data at this position, the summary copies the
                    // selected well's value and has a spread of 0.
                    val = val2;
                    conf = .5;
                }
                else
                {
                    val = otherWellValues.Average();
                    stdev = otherWellValues.StandardDeviation();
                }

                // The summary point uses well number -1, reuses the selected well's Data1 and
                // measurement period, and stores the standard deviation of the other wells'
                // values.
                DataPoint medData = new DataPoint(-1, measure, x, val, 0, stdev, conf,"", true, false);               
                medianData.Add(medData);
            }
            // Key -1 cannot clash with a real well index, since those start at 0.
            plateData.Add(-1, medianData);            
            

            return plateData;
        }
    }
}
