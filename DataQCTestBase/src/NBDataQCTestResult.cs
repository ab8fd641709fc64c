/*
 * Builds the values shown on a QC report's title-page summary from one assay run and its QC test
 * results. The constructor that takes a test and an assay reads limits from the test's named
 * parameters, and plate, well and calibration values from its current result, into tables keyed by
 * analyte. It sets TestSuccess to false if any plate test or OCR well test has confidence 0. The
 * lookup methods answer 0.0 or false for a missing key or well. FillResultsCollection then builds
 * seven summary rows from these tables through the success checks and bad-well counters, so it
 * must run after that constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain;
using System.Windows;

namespace DataQCTestBase
{
   public class NBDataQCTestResult : INBDataQCTestResult
    {
        #region private attributes
        /// <summary>
        /// Count of distinct well-calibrated wells that fail the pH or O2 level check, reset and
        /// rebuilt by each FillResultsCollection call.
        /// </summary>
        private int _numOutliers;
        private string _qcPlateBarcode;
        /// <summary>
        /// Set only by the assay constructor; NumCombinedBadWellsLevel reads the plate size from
        /// it.
        /// </summary>
        private XfeAssay _assay;
        /// <summary>
        /// Columns per plate row, used to label the lowest-rate well; 12 unless the assay
        /// constructor replaces it with the plate's column count.
        /// </summary>
        private int _columnCount = 12;
        #endregion
       
        #region ctors
        /// <summary>
        /// Leaves every table empty, so keyed lookups return 0.0 and FillResultsCollection returns
        /// false at its first check.
        /// </summary>
        public NBDataQCTestResult()
        {

            _targetActivity = new Dictionary<string, double>();
            _rateRange = new Dictionary<string, double>();
            _cvRange = new Dictionary<string, double>();
            _levelRange = new Dictionary<string, double>();
            _levelRangePos = new Dictionary<string, double>();
            _levelRangeNeg = new Dictionary<string, double>();
            _plateRate = new Dictionary<string, double>();
            _plateCV = new Dictionary<string, double>();
            _wellRate = new Dictionary<string, List<double>>();
            _wellLevel = new Dictionary<string, List<double>>();
            _wellCalibration = new Dictionary<string, List<bool>>();
            _rateRangeMin = new Dictionary<string, double>();
            _rateRangeMax = new Dictionary<string, double>();
            _wellRateRangeMin = new Dictionary<string, double>();
            _wellRateRangeMax = new Dictionary<string, double>();
            _pHGainMin = 0.0;
            _pHGainCVRange = 0.0;
            _pHGainTarget = 0.0;
            _pHGain = 0.0;
            _pHGainCV = 0.0;
            TestSuccess = true;
        }

        /// <summary>
        /// Each parameter value read here is cast to double, so every named parameter must hold a
        /// value of that type.
        /// </summary>
        public NBDataQCTestResult(IDataQCTestInterface Test, XfeAssay Assay)
        {
            _assay = Assay;
            TestSuccess = true;
            this.QCPlateBarcode = Assay.PlateBarcode;
            _columnCount = Assay.Plate.ColumnCount;

            this.ResultFileName = Assay.Name;

            // The tables are created before the null check, so with a null Test the object still
            // answers every lookup with 0.0 or false.
            _targetActivity = new Dictionary<string, double>();
            _rateRange = new Dictionary<string, double>();
            _cvRange = new Dictionary<string, double>();
            _levelRange = new Dictionary<string, double>();
            _levelRangePos = new Dictionary<string, double>();
            _levelRangeNeg = new Dictionary<string, double>();
            _plateRate = new Dictionary<string, double>();
            _plateCV = new Dictionary<string, double>();
            _wellRate = new Dictionary<string, List<double>>();
            _wellLevel = new Dictionary<string, List<double>>();
            _wellCalibration = new Dictionary<string, List<bool>>();
            _rateRangeMin = new Dictionary<string, double>();
            _rateRangeMax = new Dictionary<string, double>();
            _wellRateRangeMin = new Dictionary<string, double>();
            _wellRateRangeMax = new Dictionary<string, double>();
            if (Test == null || Assay == null)
                return;
            _pHGainMin = (double)Test.GetParameter("pHGainThreshold").Value;
            _pHGainCVRange = (double)Test.GetParameter("pHGainCVRange").Value;
            _pHGain = 0.0;
            _pHGainCV = 0.0;
            double? newValue;

            double range, rangeMin, rangeMax;

            // A run without LastRunOn gets DateTime's default value.
            this.TestDate = Assay.LastRunOn.GetValueOrDefault();
            this.InstrumentSerial = Assay.InstrumentSerialNumber;
            // The kit lot is stored as the text of the extra parameter's double value, or as an
            // empty string when that parameter is absent.
            newValue = AssayHelper.GetAssayExtraParameterByName(Assay, "QCAssayKitLotNumber");
            if (newValue.HasValue)
            {
                this.KitLotNumber = newValue.Value.ToString();
            }
            else
                this.KitLotNumber = "";

            // _rateRange keeps the raw OCRRange percentage, while min and max lie that percentage
            // around the target: target 100 and range 20 give 80 and 120.
            double target = (double)Test.GetParameter("OCRTargetActivity").Value;
            range = (double)Test.GetParameter("OCRRange").Value;
            rangeMin = (double)Test.GetParameter("OCRRange").Value;
            _rateRange.Add("OCR", rangeMin);
            rangeMin = target - (target * range) / 100f;
            _rateRangeMin.Add("OCR", rangeMin);
            rangeMax = target + (target * range) / 100f;
            _rateRangeMax.Add("OCR", rangeMax);

            range = (double)Test.GetParameter("OCRCVRange").Value;
            _cvRange.Add("OCR", range);

            // O2 has one symmetric range; pH keeps a combined range, whose presence the pH checks
            // require, plus the separate positive and negative limits those checks compare
            // against.
            range = (double)Test.GetParameter("NewO2Range").Value;
            _levelRange.Add("O2", range);
            range = (double)Test.GetParameter("pHRange").Value;
            _levelRange.Add("pH", range);
            range = (double)Test.GetParameter("pHRangePos").Value;
            _levelRangePos.Add("pH", range);
            range = (double)Test.GetParameter("pHRangeNeg").Value;
            _levelRangeNeg.Add("pH", range);

            target = (double)Test.GetParameter("OCRTargetActivity").Value;
            _targetActivity.Add("OCR", target);
            // The per-well OCR minimum is half the value of the assay's first extra parameter and
            // does not depend on OCRRange.
            rangeMin = Assay.ExtraParameters[0].Value / 2.0;
            _wellRateRangeMin.Add("OCR", rangeMin);

            IDataQCTestResult currentResult = Test.CurrentTestResult;
            List<IQCWellResult> wellsResults;

            double double_value;

            _pHGainTarget = (double)Test.GetParameter("pHGainTarget").Value;

            // Each plate-level test is read from the second well-result entry, taking the
            // QCResults item with key 0; its TestValue is stored, and a Confidence of 0 marks the
            // whole result failed.
            wellsResults = currentResult.GetWellsResults("OCR:Plate Activity Test");
            double_value = wellsResults[1].QCResults[0].TestValue;
            _plateRate.Add("OCR", double_value);
            if (wellsResults[1].QCResults[0].Confidence == 0)
                TestSuccess = false;

            wellsResults = currentResult.GetWellsResults("OCR:Rate CV Test");
            double_value = wellsResults[1].QCResults[0].TestValue;
            _plateCV.Add("OCR", double_value);
            if (wellsResults[1].QCResults[0].Confidence == 0)
                TestSuccess = false;

            wellsResults = currentResult.GetWellsResults("pH:Plate Gain Test");
            double_value = wellsResults[1].QCResults[0].TestValue;
            _pHGain = double_value;
            if (wellsResults[1].QCResults[0].Confidence == 0)
                TestSuccess = false;

            wellsResults = currentResult.GetWellsResults("pH:Gain CV Test");
            double_value = wellsResults[1].QCResults[0].TestValue;
            _pHGainCV = double_value;
            if (wellsResults[1].QCResults[0].Confidence == 0)
                TestSuccess = false;

            // Per-well tests flatten every QCResults entry of each well in order; wells with no
            // entries add nothing, so list position equals well index only while each earlier well
            // supplied exactly one value.
            wellsResults = currentResult.GetWellsResults("O2:Level Test");
            List<double> well_double_values = new List<double>();
            foreach (IQCWellResult well_result in wellsResults)
            {
                if (well_result.QCResults.Count != 0)
                {
                    foreach (KeyValuePair<int, QCResult> single_result in well_result.QCResults)
                    {
                        well_double_values.Add(single_result.Value.TestValue);
                    }
                }
            }
            _wellLevel.Add("O2", well_double_values);

            // Unlike the level tests, a zero-confidence well rate sets TestSuccess to false.
            wellsResults = currentResult.GetWellsResults("OCR:Well Rate Test");
            well_double_values = new List<double>();
            foreach (IQCWellResult well_result in wellsResults)
            {
                if (well_result.QCResults.Count != 0)
                {
                    foreach (KeyValuePair<int, QCResult> single_result in well_result.QCResults)
                    {
                        well_double_values.Add(single_result.Value.TestValue);
                        if (single_result.Value.Confidence == 0)
                            TestSuccess = false;
                    }
                }
            }
            _wellRate.Add("OCR", well_double_values);


            wellsResults = currentResult.GetWellsResults("pH:Level Test");
            well_double_values = new List<double>();
            foreach (IQCWellResult well_result in wellsResults)
            {
                if (well_result.QCResults.Count != 0)
                {
                    foreach (KeyValuePair<int, QCResult> single_result in well_result.QCResults)
                    {
                        well_double_values.Add(single_result.Value.TestValue);
                    }
                }
            }
            _wellLevel.Add("pH", well_double_values);

            // Calibration flags are flattened channel by channel, then well by well, and are true
            // only for CalibrationQuality.Good. The outer bound comes from LedValues but the
            // entries come from LedStatusValues, so LedStatusValues needs at least as many
            // channels.
            List<bool> callibrationQual = new List<bool>();
            AnalyteCalibration analyteCal = Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"];
            for (int iCh = 0; iCh < analyteCal.LedValues.Count; iCh++)
            {
                for (int iW = 0; iW < analyteCal.LedStatusValues[iCh].Count; iW++)
                {
                    if (analyteCal.LedStatusValues[iCh][iW] == CalibrationQuality.Good)
                    {
                        callibrationQual.Add(true);
                    }
                    else
                    {
                        callibrationQual.Add(false);
                    }
                }
            }
            _wellCalibration.Add("O2", callibrationQual);

            callibrationQual = new List<bool>();
            analyteCal = Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"];
            for (int iCh = 0; iCh < analyteCal.LedValues.Count; iCh++)
            {
                for (int iW = 0; iW < analyteCal.LedStatusValues[iCh].Count; iW++)
                {
                    if (analyteCal.LedStatusValues[iCh][iW] == CalibrationQuality.Good)
                    {
                        callibrationQual.Add(true);
                    }
                    else
                    {
                        callibrationQual.Add(false);
                    }
                }
            }
            _wellCalibration.Add("pH", callibrationQual);

            // Background wells are exempt from the OCR well-rate checks and from the lowest-rate
            // search.
            _backgroundWells = AssayHelper.GetBackgroundWells(Assay);
        }

        #endregion

        #region NBDataQCTestResult Properties
        private List<int> _backgroundWells;
        public List<int> BackgroundWells
        { get { return _backgroundWells; } }

        /// <summary>
        /// Set from test confidences in the constructor; the row statuses computed by
        /// FillResultsCollection never change it.
        /// </summary>
        private bool _testSuccess;
        public bool TestSuccess
        { get { return _testSuccess; } set { _testSuccess = value; } }

        private string _instrumentSerial;
        public string InstrumentSerial
        { get { return _instrumentSerial; } set { _instrumentSerial = value; } }

        private string _kitLotNumber;
        public string KitLotNumber
        { get { return _kitLotNumber; } set { _kitLotNumber = value; } }

        private string _operator;
        public string Operator
        { get { return _operator; } set { _operator = value; } }

        private DateTime _testDate;
        public DateTime TestDate
        { get { return _testDate; } set { _testDate = value; } }

        private string _resultFileName;
        public string ResultFileName
        { get { return _resultFileName; } set { _resultFileName = value; } }

        private Dictionary<string, double> _targetActivity;
        /// <summary>
        /// Each keyed lookup below returns 0.0 for an unknown key instead of throwing.
        /// </summary>
        public double TargetActivity(string Key)
        {
            if (_targetActivity.ContainsKey(Key))
                return _targetActivity[Key];
            return 0.0;
        }

        private Dictionary<string, double> _rateRange;
        public double RateRange(string Key)
        {
            if (_rateRange.ContainsKey(Key))
                return _rateRange[Key];
            return 0.0;
        }

        private Dictionary<string, double> _rateRangeMin;  // calculated
        public double RateRangeMin(string Key)
        {
            if (_rateRangeMin.ContainsKey(Key))
                return _rateRangeMin[Key];
            return 0.0;
        }

        private Dictionary<string, double> _rateRangeMax;  // calculated
        public double RateRangeMax(string Key)
        {
            if (_rateRangeMax.ContainsKey(Key))
                return _rateRangeMax[Key];
            return 0.0;
        }
        private Dictionary<string, double> _wellRateRangeMax;
        public double WellRateRangeMax(string Key)
        {
            if (_wellRateRangeMax.ContainsKey(Key))
                return _wellRateRangeMax[Key];
            return 0.0;
        }
        private Dictionary<string, double> _wellRateRangeMin;
        public double WellRateRangeMin(string Key)
        {
            if (_wellRateRangeMin.ContainsKey(Key))
                return _wellRateRangeMin[Key];
            return 0.0;
        }


        private double _pHGainMin;
        public double pHGainMinimum
        { get { return _pHGainMin; } set { _pHGainMin = value; } }

        private double _pHGainCVRange;
        public double pHGainCVRange
        { get { return _pHGainCVRange; } set { _pHGainCVRange = value; } }

        private Dictionary<string, double> _cvRange;
        public double CVRange(string Key)
        {
            if (_cvRange.ContainsKey(Key))
                return _cvRange[Key];
            return 0.0;
        }

        private Dictionary<string, double> _levelRange;
        public double LevelRange(string Key)
        {
            if (_levelRange.ContainsKey(Key))
                return _levelRange[Key];
            return 0.0;
        }

        private Dictionary<string, double> _levelRangePos;
        public double LevelRangePos(string Key)
        {
            if (_levelRangePos.ContainsKey(Key))
                return _levelRangePos[Key];
            return 0.0;
        }

        private Dictionary<string, double> _levelRangeNeg;
        public double LevelRangeNeg(string Key)
        {
            if (_levelRangeNeg.ContainsKey(Key))
                return _levelRangeNeg[Key];
            return 0.0;
        }

        private Dictionary<string, double> _plateRate; // calculated
        public double PlateRate(string Key)
        {
            if (_plateRate.ContainsKey(Key))
                return _plateRate[Key];
            return 0.0;
        }

        private Dictionary<string, double> _plateCV; // calculated
        public double PlateCV(string Key)
        {
            if (_plateCV.ContainsKey(Key))
                return _plateCV[Key];
            return 0.0;
        }

        private Dictionary<string, List<double>> _wellRate;
        /// <summary>
        /// Returns 0.0 for an unknown key or for a well past the end of the stored list.
        /// </summary>
        public double WellRate(string Key, int Well)
        {
            if (_wellRate.ContainsKey(Key) && _wellRate[Key].Count > Well)
                return _wellRate[Key][Well];
            return 0.0;
        }

        private Dictionary<string, List<double>> _wellLevel;
        public double WellLevel(string Key, int Well)
        {
            if (_wellLevel.ContainsKey(Key) && _wellLevel[Key].Count > Well)
                return _wellLevel[Key][Well];
            return 0.0;
        }

        private double _pHGain;
        public double pHGain
        { get { return _pHGain; } set { _pHGain = value; } }
        /// <summary>
        /// Passes only when the gain is strictly above the minimum; a gain equal to the minimum
        /// fails.
        /// </summary>
        public bool pHGainSuccess
        {
            get
            {
                if (pHGain <= pHGainMinimum)
                    return false;
                return true;
            }
        }

        private double _pHGainCV;
        public double pHGainCV
        { get { return _pHGainCV; } set { _pHGainCV = value; } }
        /// <summary>
        /// Passes while the CV is at or below the allowed range.
        /// </summary>
        public bool pHGainCVSuccess
        {
            get
            {
                if (pHGainCV > pHGainCVRange)
                    return false;
                return true;
            }
        }

        private double _pHGainTarget;
        public double pHGainTarget
        { get { return _pHGainTarget; } set { _pHGainTarget = value; } }

        /// <summary>
        /// Per-analyte flags keyed "O2" and "pH", read by well index, true where calibration
        /// quality was Good.
        /// </summary>
        private Dictionary<string, List<bool>> _wellCalibration;

        #endregion

        #region NB Title Page Summary
        /// <summary>
        /// Clears both collections and fills them with seven rows: five plate and OCR rows go to
        /// ResultsCollection, the O2 and pH level rows to ResultsCollectionLevel. It returns false
        /// without touching either collection unless exactly one rate key is stored, which only the
        /// assay constructor with a test provides; otherwise it returns TestSuccess.
        /// </summary>
        public bool FillResultsCollection(ObservableCollection<NBQCResult> ResultsCollection,
            ObservableCollection<NBQCResult> ResultsCollectionLevel, int numWells)
        {
            if (_rateRange.Keys.Count != 1 || ResultsCollection == null)
                return false;

            ResultsCollection.Clear();
            ResultsCollectionLevel.Clear();

            NBQCResult ocrAvgResult = new NBQCResult();
            ocrAvgResult.Description = "OCR Avg (plate)";
            NBQCResult ocrCVResult = new NBQCResult();
            ocrCVResult.Description = "OCR CV% (plate)";
            NBQCResult pHGainResult = new NBQCResult();
            pHGainResult.Description = "pH gain calculated (plate)";
            NBQCResult pHGainCVResult = new NBQCResult();
            pHGainCVResult.Description = "pH gain CV% (plate)";
            NBQCResult o2LevelResult = new NBQCResult();
            o2LevelResult.Description = "O2 Level (well)";
            NBQCResult wellOcrResult = new NBQCResult();
            wellOcrResult.Description = "OCR (well)";
            NBQCResult pHLevelResult = new NBQCResult();
            pHLevelResult.Description = "pH Level (well)";

            double range;
            double rangeMax;
            double considerPos;
            double considerNeg;

            // set up rate target
            range = RateRangeMin("OCR");
            rangeMax = RateRangeMax("OCR");
            // Whole-number target text: a min of 80 and a max of 120 show as "80-120 pmol/min".
            ocrAvgResult.Target = range.ToString("F0") + "-" + rangeMax.ToString("F0") + " pmol/min";

            range = CVRange("OCR");
            pHGainResult.Target = ">= " + this.pHGainMinimum.ToString("F0") + " cnts/min";
            ocrCVResult.Target = "< " + range.ToString("F0") + "%";
            pHGainCVResult.Target = "< " + this.pHGainCVRange.ToString("F0") + "%";

            range = LevelRange("O2");
            considerPos = LevelRangePos("pH");
            considerNeg = LevelRangeNeg("pH");
            // Level targets show the O2 base value with its symmetric range, and pH 7.40 with
            // separate upper and lower limits, each to one decimal.
            o2LevelResult.Target = "151.69 ±" + range.ToString("F1") + "mmHg";
            pHLevelResult.Target = "7.40 +" + considerPos.ToString("F1") + " -" + considerNeg.ToString("F1") + " pH";

            // Upper alert bounds; a failing well whose printed level truncates to exactly one of
            // these gets 0.01 added below.
            double alertpHTargetMax = 7.4 + considerPos;
            double alertO2Target = 151.69 + range;

            // set up level target
            range = WellRateRangeMin("OCR");
            wellOcrResult.Target = "> " + range.ToString("F1") + " pmol/min";

            // set up plate results
            double result = PlateRate("OCR");
            ocrAvgResult.Result = result.ToString("F1");
            ocrAvgResult.Status = PlateRateSuccess("OCR");

            result = PlateCV("OCR");
            ocrCVResult.Result = result.ToString("F1");
            ocrCVResult.Status = PlateCVSuccess("OCR");

            result = this.pHGain;
            pHGainResult.Result = result.ToString("F1");
            pHGainResult.Status = pHGainSuccess;

            result = this.pHGainCV;
            pHGainCVResult.Result = result.ToString("F1");
            pHGainCVResult.Status = pHGainCVSuccess;

            int numBadWells = NumBadWellsRate("OCR");
            // Fails if any non-background, well-calibrated well has an OCR rate below the well
            // minimum.
            wellOcrResult.Status = PlateWellRateSuccess("OCR");

            // minRate starts at 10000, so if no well qualifies the row reports 10000.0 with an
            // empty well label; ties keep the earliest well because the comparison is strict.
            double minRate = 10000;
            string minRateWell = "";
            string failedWellsPH = "";
            string failedWellsO2 = "";
            _numOutliers = 0;
            // failedIndexList holds each failing well once even when both pH and O2 fail;
            // failedRate holds the OCR well-rate outcome for each of those wells in the same
            // order.
            List<int> failedIndexList = new List<int>();
            List<bool> failedRate = new List<bool>();

            // numWells comes from the caller; wells beyond the stored flag lists count as badly
            // calibrated and are skipped.
            for (int i = 0; i < numWells; i++)
            {
                bool tryO2 = true;
                bool tryPH = true;
                bool tryMinRate = true;
                // Bad O2 calibration drops the well from the O2 check and from the minimum-rate
                // search; a background well leaves only the search; bad pH calibration skips only
                // the pH check.
                if (!WellCalibrationQuality("O2", i))
                {
                    tryO2 = false;
                    tryMinRate = false;
                }
                else if (BackgroundWells.Contains(i))
                    tryMinRate = false;

                if (!WellCalibrationQuality("pH", i))
                {
                    tryPH = false;
                }

                if (WellRate("OCR", i) < minRate && tryMinRate)
                {
                    minRate = WellRate("OCR", i);
                    minRateWell = AssayHelper.GetWellText(_columnCount , i);
                }

                // pH failures are appended as "well: value" entries joined by "; ".
                if (!WellLevelSuccess("pH", i) && tryPH)
                {

                    if (failedWellsPH.Length > 0)
                        failedWellsPH += "; ";
                    failedWellsPH += AssayHelper.GetWellText(12, i);// 12 columns in 96-well plate
                    failedWellsPH += ": ";

                    // The printed value is the stored offset added to 7.4, truncated rather than
                    // rounded to two decimals through decimal: an offset of 0.456 gives 7.856,
                    // then 785.6, then 785, then 7.85.
                    double val = 7.4 + WellLevel("pH", i);
                    val = val * 100.0;
                    val = (double)Math.Truncate((decimal)val);
                    val = val / 100;
                    // A value that truncates to exactly the upper alert bound is printed 0.01
                    // higher.
                    if (val == alertpHTargetMax)
                        val += 0.01;
                    failedWellsPH += val.ToString("F2");
                    // The well is counted once here, so if its O2 level also fails, the branch
                    // below does not count it again.
                    if (!failedIndexList.Contains(i))
                    {
                        _numOutliers++;
                        failedIndexList.Add(i);
                        failedRate.Add(WellRateSuccess("OCR", i));
                    }
                }
                if (!WellLevelSuccess("O2", i) && tryO2)
                {
                    if (failedWellsO2.Length > 0)
                        failedWellsO2 += "; ";
                    failedWellsO2 += AssayHelper.GetWellText(12, i);
                    failedWellsO2 += ": ";

                    // O2 values are printed the same way, as the offset plus 151.69 truncated to
                    // two decimals, with the same 0.01 bump at the alert bound.
                    double val = 151.69 + WellLevel("O2", i);
                    val = val * 100.0;
                    val = (double)Math.Truncate((decimal)val);
                    val = val / 100;
                    if (val == alertO2Target)
                        val += 0.01;
                    failedWellsO2 += val.ToString("F2");

                    if (!failedIndexList.Contains(i))
                    {
                        _numOutliers++;
                        failedIndexList.Add(i);
                        failedRate.Add(WellRateSuccess("OCR", i));
                    }
                }
            }

            wellOcrResult.Result = "Min OCR = " + minRate.ToString("F1") + " pmol/min at well (" + minRateWell + ")";

            numBadWells = NumBadWellsLevel("pH");
            pHLevelResult.Status = PlateWellLevelSuccess("pH");
            // A failing pH row is turned to pass when at most two wells fail either level check
            // and each of them still passes the OCR well-rate test; the Result text still lists
            // the failing wells. The O2 row below uses the same rule.
            if (!pHLevelResult.Status && _numOutliers <= 2 && !failedRate.Contains(false))
                pHLevelResult.Status = true;
            // The Result shows the failure list when NumBadWellsLevel finds any failing stored
            // well, and "Pass" when it finds none.
            if (numBadWells >= 1)
            {
                pHLevelResult.Result = failedWellsPH;
            }
            else if (numBadWells == 0)
                pHLevelResult.Result = "Pass";

            numBadWells = NumBadWellsLevel("O2");
            o2LevelResult.Status = PlateWellLevelSuccess("O2");
            if (!o2LevelResult.Status && _numOutliers <= 2 && !failedRate.Contains(false))
                o2LevelResult.Status = true;
            if (numBadWells >= 1)
            {
                o2LevelResult.Result = failedWellsO2;
            }
            else if (numBadWells == 0)
                o2LevelResult.Result = "Pass";

            // The level collection receives the O2 row first, then the pH row.
            ResultsCollection.Add(ocrAvgResult);
            ResultsCollection.Add(ocrCVResult);
            ResultsCollection.Add(pHGainResult);
            ResultsCollection.Add(pHGainCVResult);
            ResultsCollectionLevel.Add(o2LevelResult);
            ResultsCollection.Add(wellOcrResult);
            ResultsCollectionLevel.Add(pHLevelResult);

            // Returns the constructor's confidence-based flag, not the row statuses just set.
            return TestSuccess;
        }
        /// <summary>
        /// Passes when the plate rate lies between min and max inclusive; the check on _rateRange
        /// stands for the min and max tables, which the constructor fills together.
        /// </summary>
        public bool PlateRateSuccess(string Key)
        {
            if (!_plateRate.ContainsKey(Key) || !_rateRange.ContainsKey(Key))
                return false;
            if (_plateRate[Key] < _rateRangeMin[Key] || _plateRate[Key] > _rateRangeMax[Key])
                return false;
            return true;
        }

        /// <summary>
        /// Passes when the plate CV is at or below the limit; a missing key fails.
        /// </summary>
        public bool PlateCVSuccess(string Key)
        {
            if (!_plateCV.ContainsKey(Key) || !_cvRange.ContainsKey(Key))
                return false;
            if (_plateCV[Key] > _cvRange[Key])
                return false;
            return true;
        }

        /// <summary>
        /// True only when no well fails the OCR well-rate check for this key.
        /// </summary>
        public bool PlateWellRateSuccess(string Key)
        {
            if (NumBadWellsRate(Key) > 0)
                return false;
            return true;
        }

        /// <summary>
        /// True only when no well-calibrated well breaks its level limit for this key.
        /// </summary>
        public bool PlateWellLevelSuccess(string Key)
        {
            if (NumBadWellsLevel(Key) > 0)
                return false;
            return true;
        }

        /// <summary>
        /// Only "OCR" can count bad wells; the threshold here is the stored well minimum, and
        /// background wells and badly calibrated wells are skipped.
        /// </summary>
        public int NumBadWellsRate(string Key)
        {
            // index follows list position, and the background set and calibration flags are read
            // by that index, so the calibration list must be at least as long as the rate list.
            int numBadWells = 0;
            if (!_wellRate.ContainsKey(Key) || !_rateRange.ContainsKey(Key))
                return 0;
            int index = -1;
            string CalibrationKey = "O2";
            if (Key == "ECAR")
                CalibrationKey = "pH";
            foreach (double wellRate in _wellRate[Key])
            {
                index++;
                if (!(BackgroundWells.Contains(index)) && _wellCalibration[CalibrationKey][index] &&
                    (Key == "OCR") && (wellRate < _wellRateRangeMin[Key]))
                    numBadWells++;
            }
            return numBadWells;
        }

        /// <summary>
        /// Counts well-calibrated wells whose level breaks the limit: O2 by absolute value against
        /// one range, pH by sign against the negative or positive limit, with exactly 0 passing.
        /// Other keys count nothing. Calibration flags are indexed without a bounds check, so they
        /// must cover every stored level.
        /// </summary>
        public int NumBadWellsLevel(string Key)
        {
            int numBadWells = 0;
            if (!_wellLevel.ContainsKey(Key) || !_levelRange.ContainsKey(Key))
                return 0;
            int index = -1;
            foreach (double wellLevel in _wellLevel[Key])
            {
                index++;
                if (!_wellCalibration[Key][index])
                    continue;
                if (Key == "O2")
                {
                    if (Math.Abs(wellLevel) > _levelRange[Key])
                        numBadWells++;
                }
                else if (Key == "pH")
                {
                    if(wellLevel < 0)
                    {
                        if (Math.Abs(wellLevel) > _levelRangeNeg[Key])
                            numBadWells++;
                    }
                    else if (wellLevel > 0)
                    {
                        if (Math.Abs(wellLevel) > _levelRangePos[Key])
                            numBadWells++;
                    }
                }
            }
            return numBadWells;
        }

        /// <summary>
        /// Counts distinct wells over the full plate, rows times columns, that fail the pH or O2
        /// level check while well-calibrated for that analyte; unlike FillResultsCollection it
        /// ignores OCR results. It reads _assay, so the object must come from the assay
        /// constructor.
        /// </summary>
        public int NumCombinedBadWellsLevel()
        {
            int numBadWells = 0;
            List<int> failedIndexList = new List<int>();
            int numWells = _assay.Plate.RowCount * _assay.Plate.ColumnCount;
            for (int i = 0; i < numWells; i++)
            {
                bool tryO2 = true;
                bool tryPH = true;
                if (!WellCalibrationQuality("O2", i))
                    tryO2 = false;
                if (!WellCalibrationQuality("pH", i))
                    tryPH = false;

                if (!WellLevelSuccess("pH", i) && tryPH)
                {
                    if(!failedIndexList.Contains(i))
                    {
                        numBadWells++;
                        failedIndexList.Add(i);
                    }
                }
                if (!WellLevelSuccess("O2", i) && tryO2)
                {
                    if (!failedIndexList.Contains(i))
                    {
                        numBadWells++;
                        failedIndexList.Add(i);
                    }
                }
            }
            return numBadWells;
        }

        /// <summary>
        /// Bounds are checked first, so an unknown key or out-of-range well fails even if it is a
        /// background well; background wells in range pass whatever their rate, and a rate equal to
        /// the minimum passes.
        /// </summary>
        public bool WellRateSuccess(string Key, int Well)
        {
            if (!_wellRate.ContainsKey(Key) || !_wellRateRangeMin.ContainsKey(Key) ||
                Well >= _wellRate[Key].Count)
                return false;
            if (_backgroundWells.Contains(Well))
                return true;
            if (_wellRate[Key][Well] < _wellRateRangeMin[Key])
                return false;
            return true;
        }

        /// <summary>
        /// Applies the same limits as NumBadWellsLevel to one well: unknown keys and out-of-range
        /// wells fail, a pH offset of exactly 0 passes, and a key other than O2 or pH passes once
        /// its level range exists.
        /// </summary>
        public bool WellLevelSuccess(string Key, int Well)
        {
            if (!_wellLevel.ContainsKey(Key) || !_levelRange.ContainsKey(Key) ||
                Well >= _wellLevel[Key].Count)
                return false;
            if (Key == "O2")
            {
                if (Math.Abs(_wellLevel[Key][Well]) > _levelRange[Key])
                    return false;
            }
            else if (Key == "pH")
            {
                if(_wellLevel[Key][Well] < 0)
                {
                    if (Math.Abs(_wellLevel[Key][Well]) > _levelRangeNeg[Key])
                        return false;
                }
                else if (_wellLevel[Key][Well] > 0)
                {
                    if (Math.Abs(_wellLevel[Key][Well]) > _levelRangePos[Key])
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Wells past the end of the flag list count as badly calibrated.
        /// </summary>
        public bool WellCalibrationQuality(string Key, int Well)
        {
            if (!_wellCalibration.ContainsKey(Key) || Well >= _wellCalibration[Key].Count)
                return false;
            return _wellCalibration[Key][Well];
        }

        #endregion

        /// <summary>
        /// Set from the assay's plate barcode by the assay constructor.
        /// </summary>
        public string QCPlateBarcode
        {
            get { return _qcPlateBarcode; }
            set { _qcPlateBarcode = value; }
        }
    }

    /// <summary>
    /// Value type holding five public strings that name a test, sub-test, analyte and group, plus a
    /// message; it has no behaviour.
    /// </summary>
    public struct NotRunError
    {
        public string TestName;
        public string SubTestName;
        public string Analyte;
        public string GroupName;
        public string Message;
    }
   
}
