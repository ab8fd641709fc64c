/*
 * Implements a background-well quality check as a MEF-exported QC test, using the base class's
 * subtest, parameter, result and report helpers. OnImportsSatisfied gives the test its identity
 * and registers six subtests with their error and warning texts. InitializeTest rejects unsuitable
 * assays and, on first use only, loads default thresholds into fields and registers them as
 * editable TestParameters, which UpdateParameters copies back into the same fields. The detail and
 * list methods turn stored per-well QC results into messages and 1-based measurement cycle
 * numbers. GetDataFromTest builds one data series per background well plus an averaged series
 * under key -1, and the export methods write thresholds and result blocks into an xlsx report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;

using DataQCTestBase;

using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;

using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace BackgroundWellsTest
{
    /// <summary>
    /// Background Well Test calculations class and methods for XF8 and BLIKE using interface approach
    /// </summary>
    [Export(typeof(IDataQCTestInterface))]
    public class BackgroundWellsTest : DataQCTestBaseClass, IDataQCTestInterface, IPartImportsSatisfiedNotification
    {
        #region variables

        /// <summary>
        /// Subtest names. Result keys elsewhere in this class join an analyte key and one of these
        /// with a colon, as in "O2:Data Drift", so the switch cases below depend on these exact
        /// spellings.
        /// </summary>
        public static readonly string CALIBRATION_SUBTEST = "Calibration";
        public static readonly string DATASHIFT_SUBTEST = "Data Shift";
        public static readonly string DATASTABILITY_SUBTEST = "Data Stability";
        public static readonly string DATADRIFT_SUBTEST = "Data Drift";
        public static readonly string MEASJUMP_SUBTEST = "Meas. Jump";
        public static readonly string CELLDETECTION_SUBTEST = "Cell Detection";
        /// <summary>
        /// Joined to the class namespace by GetExportTemplate to form the template's qualified
        /// name.
        /// </summary>
        private static readonly string REPORT_TEMPLATE_FILE = "QCBackgroundTestTemplate.xlsx";


        /// <summary>
        /// Data Shift thresholds. _startO2 is the O2 target quoted in O2 Data Shift messages, and
        /// _highpHDiff and _highO2Diff are the limits quoted there. All threshold fields get
        /// defaults in InitializeTest, are refreshed from TestParameters by UpdateParameters, and
        /// are written to the report by WriteTestGeneralInfo.
        /// </summary>
        double _lowpHDiff;
        double _highpHDiff;
        double _startO2;
        double _lowO2Diff;
        double _highO2Diff;

        /// <summary>
        /// Data Stability limits, registered as the MinO2Pop, MaxO2Pop, MinpHPop and MaxpHPop
        /// parameters, so field and parameter names do not match.
        /// </summary>
        double _pHMaxDiff;
        double _O2MaxDiff;

        double _pHMinDiff;
        double _O2MinDiff;

        /// <summary>
        /// Data Drift limits. The pH maximum is registered under the name "pHDriftThreshold".
        /// </summary>
        double _pHMaxDrift;
        double _O2MaxDrift;

        double _pHMinDrift;
        double _O2MinDrift;

        /// <summary>
        /// Meas. Jump limits. The pH maximum is registered under the name "pHMeasJumpThreshold".
        /// </summary>
        double _O2MinMeasJump;
        double _O2MaxMeasJump;
        double _pHMinMeasJump;
        double _pHMaxMeasJump;

        /// <summary>
        /// Cell Detection limits. Messages quote _O2MaxCellDetect for OCR and _pHMaxCellDetect for
        /// ECAR.
        /// </summary>
        double _O2MinCellDetect;
        double _O2MaxCellDetect;
        double _pHMinCellDetect;
        double _pHMaxCellDetect;

        /// <summary>
        /// Mirrors the boolean UseBackgroundCorr parameter, whose only offered values are true and
        /// false.
        /// </summary>
        bool _useBackground;

        /// <summary>
        /// Indices of the assay's background wells. Set in InitializeTest and fetched again in
        /// GetDataFromTest; each index becomes a key of the dictionary that GetDataFromTest
        /// returns.
        /// </summary>
        List<int> _backgroundWells;

        #endregion variables

        #region methods

        /// <summary>
        /// Called by MEF once the part's imports are satisfied. It sets the test's identity and
        /// registers the six subtests, each with the same four analytes. Error and warning texts
        /// are attached per analyte: O2 and pH for the five level-based subtests, OCR and ECAR for
        /// Cell Detection.
        /// </summary>
        public void OnImportsSatisfied()
        {
            // The identifier is a constant, so every instance of this test reports the same Id.
            Guid testGUID = new Guid("{E60044C4-744F-495E-97E9-5FFE4F1102FC}");
            Id = testGUID;
            Version = 1.18;
            TestAssayVersion = 1.0;
            Name = "Background Test"; // as listed in the xml file.
            Priority = 3;

            Description = "This test will check the background wells";

            // The same analyte list is passed to every AddSubTest call, so OCR and ECAR are also
            // listed for the level subtests even though those get no descriptions for them.
            List<string> analyteList = new List<string>();
            analyteList.Add(O2Key);
            analyteList.Add(pHKey);
            analyteList.Add(OCRKey);
            analyteList.Add(ECARKey);

            // Five of the subtests are registered as SubTestType.Calibration; only Cell Detection
            // below uses SubTestType.Measurement.
            AddSubTest(CALIBRATION_SUBTEST, SubTestType.Calibration, analyteList); // These need to match what comes back from the database
            SetSubTestErrorDescription(CALIBRATION_SUBTEST, O2Key, "This well failed O2 calibration. Data in this well will not be used for background correction.");
            SetSubTestErrorDescription(CALIBRATION_SUBTEST, pHKey, "This well failed pH calibration. Data in this well will not be used for background correction.");
            SetSubTestWarningDescription(CALIBRATION_SUBTEST, O2Key, "O2 Calibration is not optimal for this well.");
            SetSubTestWarningDescription(CALIBRATION_SUBTEST, pHKey, "pH Calibration is not optimal for this well.");

            AddSubTest(DATASHIFT_SUBTEST, SubTestType.Calibration, analyteList);
            SetSubTestErrorDescription(DATASHIFT_SUBTEST, O2Key, "Starting O2 level data in one or more measurement cycle is outside the acceptable warning range.");
            SetSubTestErrorDescription(DATASHIFT_SUBTEST, pHKey, "Starting pH level data in one or more measurement cycle is outside the acceptable warning range.");
            SetSubTestWarningDescription(DATASHIFT_SUBTEST, O2Key, "Starting O2 level data in one or more measurement cycle is inside the caution range.");
            SetSubTestWarningDescription(DATASHIFT_SUBTEST, pHKey, "Starting pH level data in one or more measurement cycle is inside the caution range.");

            AddSubTest(DATASTABILITY_SUBTEST, SubTestType.Calibration, analyteList);
            SetSubTestErrorDescription(DATASTABILITY_SUBTEST, O2Key, "O2 Level data in one or more measurement cycle is not stable.");
            SetSubTestErrorDescription(DATASTABILITY_SUBTEST, pHKey, "pH Level data in one or more measurement cycle is not stable.");
            SetSubTestWarningDescription(DATASTABILITY_SUBTEST, O2Key, "O2 Level data in one or more measurement cycle is not stable.");
            SetSubTestWarningDescription(DATASTABILITY_SUBTEST, pHKey, "pH Level data in one or more measurement cycle is not stable.");

            AddSubTest(DATADRIFT_SUBTEST, SubTestType.Calibration, analyteList);
            SetSubTestErrorDescription(DATADRIFT_SUBTEST, O2Key, "O2 Level data in one or more measurement cycle drifted outside the valid range.");
            SetSubTestErrorDescription(DATADRIFT_SUBTEST, pHKey, "pH Level data in one or more measurement cycle drifted outside the valid range.");
            SetSubTestWarningDescription(DATADRIFT_SUBTEST, O2Key, "O2 Level data in one or more measurement cycle drifted inside the caution range.");
            SetSubTestWarningDescription(DATADRIFT_SUBTEST, pHKey, "pH Level data in one or more measurement cycle drifted inside the caution range.");

            AddSubTest(MEASJUMP_SUBTEST, SubTestType.Calibration, analyteList);
            SetSubTestErrorDescription(MEASJUMP_SUBTEST, O2Key, "The difference of the average O2 level data in two consecutive measurement cycles is outside the valid range. ");
            SetSubTestErrorDescription(MEASJUMP_SUBTEST, pHKey, "The difference of the average pH level data in two consecutive measurement cycles is outside the valid range. ");
            SetSubTestWarningDescription(MEASJUMP_SUBTEST, O2Key, "The difference of the average O2 level data in two consecutive measurement cycles is inside the caution range. ");
            SetSubTestWarningDescription(MEASJUMP_SUBTEST, pHKey, "The difference of the average pH level data in two consecutive measurement cycles is inside the caution range. ");

            // Cell Detection judges rate data (OCR and ECAR) rather than raw O2 and pH levels, so
            // its descriptions are keyed by the rate analytes.
            AddSubTest(CELLDETECTION_SUBTEST, SubTestType.Measurement, analyteList);
            SetSubTestErrorDescription(CELLDETECTION_SUBTEST, OCRKey, "The change in OCR data after injection is outside the acceptable warning range.");
            SetSubTestErrorDescription(CELLDETECTION_SUBTEST, ECARKey, "The change in ECAR data after injection is outside the acceptable warning range.");
            SetSubTestWarningDescription(CELLDETECTION_SUBTEST, OCRKey, "The change in OCR data after injection is  inside the caution range.");
            SetSubTestWarningDescription(CELLDETECTION_SUBTEST, ECARKey, "The change in ECAR data after injection is  inside the caution range.");
        }

        /// <summary>
        /// Adds nothing to the base reset. Threshold fields and TestParameters are left as they
        /// are.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();
        }

        /// <summary>
        /// The base initialisation must succeed first. The assay checks then run in a fixed order,
        /// and the first failing check sets InitError and returns false. Parameters are built only
        /// when the test is not yet Initialized, so a later call keeps any values already edited in
        /// TestParameters.
        /// </summary>
        public override bool InitializeTest(IXfeAssay Assay, bool reset = true, bool doExport = false)
        {
            if (!base.InitializeTest(Assay, reset, doExport))
                return false;

            // The background well list is fetched before any other check because the well count is
            // the first condition tested.
            _backgroundWells = AssayHelper.GetBackgroundWells(Assay as XfeAssay);

            // Fewer than two background wells is rejected. With one well, the average that
            // GetDataFromTest builds from the other wells would have no well to draw on.
            if (_backgroundWells.Count < 2)
            {
                this.InitError = INVALID_NUMBER_OF_WELLS;
                return false;
            }
            else if (AssayHelper.IsHypoxiaAssay(Assay as XfeAssay))
            {
                // Hypoxia assays are rejected outright.
                this.InitError = HYPOXIA_ASSAY;
                return false;
            }
            else if (Assay.AtmosphericPressure != 760.0)
            {
                // The pressure must equal 760.0 exactly under double comparison, so a value such
                // as 759.9 fails.
                InitError = INVALID_PRESSURE;
                return false;
            }
            else
            {
                // The temperature check applies only to assays stamped 5.0 or later. It allows 0.1
                // either side of 37.0: 37.05 passes and 37.2 fails.
                var assayVersion = GetAssayVersionStamp();
                var xfeAssay = Assay as XfeAssay;
                if (assayVersion >= 5.0 && Math.Abs(xfeAssay.AssayDataSet.EnvironmentDataModifiers.Temperature - 37.0) > 0.1)
                {
                    InitError = INVALID_TEMPERATURE;
                    return false;
                }
                else if (BarcodeDecoder.GetPlateType(Assay.PlateBarcode) == "B")
                {
                    // Plates whose barcode decodes to type "B" are rejected.
                    InitError = INVALID_PLATE_TYPE;
                    return false;
                }
            }

            // On the first successful initialisation, defaults are written into the fields and
            // mirrored into TestParameters.
            if (!this.Initialized)
            {
                // Background correction is switched off for this test.
                this.UseBackgroundCorrection = false;
                // Default thresholds. Each value is also passed to its TestParameter below, so a
                // default changed here must be changed in both places.
                _startO2 = 151.69;
                _lowpHDiff = 0.1;
                _highpHDiff = 0.2;
                _lowO2Diff = 10.0;
                _highO2Diff = 20.0;

                _pHMaxDiff = 0.1;
                _O2MaxDiff = 5.0;

                _pHMinDiff = 0.05;
                _O2MinDiff = 2.0;

                _pHMinDrift = 0.2;
                _O2MinDrift = 10.0;

                _pHMaxDrift = 0.4;
                _O2MaxDrift = 20.0;

                _O2MinMeasJump = 2.0;
                _O2MaxMeasJump = 5.0;
                _pHMinMeasJump = 0.05;
                _pHMaxMeasJump = 0.1;

                _O2MinCellDetect = 10.0;
                _O2MaxCellDetect = 20.0;
                _pHMinCellDetect = 5.0;
                _pHMaxCellDetect = 10.0;

                // The choice list offered for the boolean UseBackgroundCorr parameter.
                var enableDisableOptions = new List<object>();
                enableDisableOptions.Add(true);
                enableDisableOptions.Add(false);

                _useBackground = false;

                this.TestParameters.Clear();  // this is neccesary because this class is a single instance class so all variables are preserved between AssaySets.
                // Each parameter name is the key that UpdateParameters reads back with
                // GetParameter. Renaming one here without renaming it there makes the lookup fail.
                var param_LowpHDiff = new TestParameter("LowpHDiff", _lowpHDiff, 0.1, 0.05, 1.0, "", false);
                var param_HighpHDiff = new TestParameter("HighpHDiff", _highpHDiff, 0.2, 0.1, 1.0, "", false);
                var param_StartO2 = new TestParameter("StartO2", _startO2, 151.69, 140.0, 160.0, "", false);
                var param_LowO2Diff = new TestParameter("LowO2Diff", _lowO2Diff, 10.0, 5.0, 50.0, "", false);
                var param_HighO2Diff = new TestParameter("HighO2Diff", _highO2Diff, 20.0, 5.0, 50.0, "", false);


                var param_O2MinDiff = new TestParameter("MinO2Pop", _O2MinDiff, 2.0, 1.0, 50.0, "", false);
                var param_pHMinDiff = new TestParameter("MinpHPop", _pHMinDiff, 0.05, 0.01, 1.0, "", false);
                var param_O2MaxDiff = new TestParameter("MaxO2Pop", _O2MaxDiff, 5.0, 1.0, 50.0, "", false);
                var param_pHMaxDiff = new TestParameter("MaxpHPop", _pHMaxDiff, 0.1, 0.01, 1.0, "", false);

                var param_O2MinDrift = new TestParameter("MinO2Drift", _O2MinDrift, 10.0, 1.0, 50.0, "", false);
                var param_O2MaxDrift = new TestParameter("MaxO2Drift", _O2MaxDrift, 20.0, 1.0, 50.0, "", false);
                var param_pHMaxDrift = new TestParameter("pHDriftThreshold", _pHMaxDrift, 0.4, 0.01, 1.0, "", false);

                var param_O2MinMeasJump = new TestParameter("MinO2MeasJump", _O2MinMeasJump, 2.0, 1.0, 50.0, "", false);
                var param_O2MaxMeasJump = new TestParameter("MaxO2MeasJump", _O2MaxMeasJump, 5.0, 1.0, 50.0, "", false);
                var param_pHMaxMeasJump = new TestParameter("pHMeasJumpThreshold", _pHMaxMeasJump, 0.1, 0.01, 1.0, "", false);

                // The only parameter built from a list of allowed values instead of numbers.
                var param_UseBackground = new TestParameter("UseBackgroundCorr", _useBackground, false, enableDisableOptions, false);

                var param_O2MinCellDetect = new TestParameter("MinO2CellDetect", _O2MinCellDetect, 10.0, 1.0, 50.0, "", false);
                var param_O2MaxCellDetect = new TestParameter("MaxO2CellDetect", _O2MaxCellDetect, 20.0, 1.0, 50.0, "", false);

                var param_pHMinCellDetect = new TestParameter("MinpHCellDetect", _pHMinCellDetect, 5.0, 1.0, 50.0, "", false);
                var param_pHMaxCellDetect = new TestParameter("MaxpHCellDetect", _pHMaxCellDetect, 10.0, 1.0, 50.0, "", false);



                // Parameters are added in this order; UpdateParameters reads them by name, so the
                // order does not affect it.
                this.TestParameters.Add(param_LowpHDiff);
                this.TestParameters.Add(param_HighpHDiff);
                this.TestParameters.Add(param_StartO2);
                this.TestParameters.Add(param_LowO2Diff);
                this.TestParameters.Add(param_HighO2Diff);
                this.TestParameters.Add(param_O2MinDiff);
                this.TestParameters.Add(param_pHMinDiff);
                this.TestParameters.Add(param_O2MaxDiff);
                this.TestParameters.Add(param_pHMaxDiff);

                this.TestParameters.Add(param_O2MinDrift);
                this.TestParameters.Add(param_O2MaxDrift);
                this.TestParameters.Add(param_pHMaxDrift);

                this.TestParameters.Add(param_O2MinMeasJump);
                this.TestParameters.Add(param_O2MaxMeasJump);
                this.TestParameters.Add(param_pHMaxMeasJump);
                this.TestParameters.Add(param_UseBackground);
                this.TestParameters.Add(param_O2MinCellDetect);
                this.TestParameters.Add(param_O2MaxCellDetect);
                this.TestParameters.Add(param_pHMinCellDetect);
                this.TestParameters.Add(param_pHMaxCellDetect);
            }

            // Also reached when the test was already Initialized, in which case the existing
            // parameters are kept.
            return true;

        }
        /// <summary>
        /// Copies the current TestParameters values back into the threshold fields. Each value is
        /// unboxed with a cast, so a parameter holding a boxed value of any other type throws
        /// InvalidCastException.
        /// </summary>
        private void UpdateParameters()
        {
            _lowpHDiff = (double)GetParameter("LowpHDiff").Value;
            _highpHDiff = (double)GetParameter("HighpHDiff").Value;
            _lowO2Diff = (double)GetParameter("LowO2Diff").Value;
            _startO2 = (double)GetParameter("StartO2").Value;
            _highO2Diff = (double)GetParameter("HighO2Diff").Value;

            _O2MinDiff = (double)GetParameter("MinO2Pop").Value;
            _O2MaxDiff = (double)GetParameter("MaxO2Pop").Value;
            _O2MinDrift = (double)GetParameter("MinO2Drift").Value;
            _O2MaxDrift = (double)GetParameter("MaxO2Drift").Value;

            _pHMinDiff = (double)GetParameter("MinpHPop").Value;
            _pHMaxDiff = (double)GetParameter("MaxpHPop").Value;
            _pHMaxDrift = (double)GetParameter("pHDriftThreshold").Value;

            _O2MinMeasJump = (double)GetParameter("MinO2MeasJump").Value;
            _O2MaxMeasJump = (double)GetParameter("MaxO2MeasJump").Value;
            _pHMaxMeasJump = (double)GetParameter("pHMeasJumpThreshold").Value;

            _O2MinCellDetect = (double)GetParameter("MinO2CellDetect").Value;
            _O2MaxCellDetect = (double)GetParameter("MaxO2CellDetect").Value;
            _pHMinCellDetect = (double)GetParameter("MinpHCellDetect").Value;
            _pHMaxCellDetect = (double)GetParameter("MaxpHCellDetect").Value;

            _useBackground = (bool)GetParameter("UseBackgroundCorr").Value;
        }

        /// <summary>
        /// Builds one message per failed entry of a well for a full result key such as "pH:Data
        /// Shift". It reads from testResults when given and from the test's own Results otherwise.
        /// Messages are produced only when the well's overall confidence is 0, and then only for
        /// entries whose own confidence is 0. Each message names the 1-based measurement cycle that
        /// contains the entry's tick.
        /// </summary>
        public override List<string> GetWellSubTestErrorDetails(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            List<string> ret = new List<string>();

            string details = "";
            // Placeholder only; both branches below overwrite it.
            double C = 1.0;
            List<IQCWellResult> wellResults;

            // A caller can pass a saved result set to get messages for it instead of the current
            // run.
            if (testResults == null)
            {
                C = Results.GetWellConfidence(SubTestName, WellIndex);
                wellResults = Results.GetWellsResults(SubTestName);
            }
            else
            {
                C = testResults.GetWellConfidence(SubTestName, WellIndex);
                wellResults = testResults.GetWellsResults(SubTestName);
            }

            // A well whose overall confidence is above 0, such as one with warnings only, yields
            // an empty list.
            if (C == 0)
            {
                // The result list is indexed by well index, so it must hold an entry at every well
                // position up to WellIndex.
                foreach (KeyValuePair<int, QCResult> kvp in wellResults[WellIndex].QCResults)
                {
                    double value = kvp.Value.TestValue;
                    int tick = kvp.Value.RateOrTick;
                    double confidence = kvp.Value.Confidence;
                    int measPeriod;
                    (Assay as XfeAssay).AssayDataSet.GetRateSpanIndexByTickIndex(tick, out measPeriod);
                    // Converts the 0-based rate span index to the 1-based cycle number shown to
                    // users. A tick in span 2 is reported as cycle 3.
                    measPeriod = measPeriod + 1;

                    // Entries that did not fail themselves are skipped, even inside a failed well.
                    if (confidence == 0)
                    {
                        switch (SubTestName)
                        {
                            // Both calibration result keys produce the same text, without the
                            // entry's value.
                            case "pH:Calibration":
                                {
                                    details = "This well failed calibration. Data in this well will not be used for background correction.";

                                }
                                break;

                            case "O2:Calibration":
                                {
                                    details = "This well failed calibration. Data in this well will not be used for background correction.";

                                }
                                break;


                            // Values are shown with at most two decimals: 0.156 prints as "0.16"
                            // and 2.0 as "2".
                            case "pH:Data Shift":
                                {
                                    details = "The first pH level data tick in measurement cycle " + measPeriod.ToString() + " is different from the average of the other wells by " + value.ToString("0.##") + " pH. Maximum acceptable difference is " + _highpHDiff.ToString("0.##") + " pH.";

                                }
                                break;

                            case "O2:Data Shift":
                                {
                                    details = "The first O2 level data tick in measurement cycle " + measPeriod.ToString() + " is different from the target of " + _startO2.ToString("0.##") + " by " + value.ToString("0.##") + " mmHg. Maximum acceptable difference is ±" + _highO2Diff.ToString("0.##") + " mmHg.";

                                }
                                break;

                            case "pH:Data Drift":
                                {
                                    details = "The difference between the first and the last pH level data tick in measurement cycle " + measPeriod.ToString() + " is " + value.ToString("0.##") + " pH, which is outside the acceptable range of ±" + _pHMaxDrift.ToString("0.##") + " pH.";

                                }
                                break;

                            case "O2:Data Drift":
                                {
                                    details = "The difference between the first and the last O2 level data tick in measurement cycle  " + measPeriod.ToString() + " is " + value.ToString("0.##") + " mmHg, which is outside the acceptable range of ±" + _O2MaxDrift.ToString("0.##") + " mmHg.";

                                }
                                break;


                            // A jump is reported against the previous cycle. A tick in span 3
                            // gives cycle 4 and the text "cycles 3 and 4".
                            case "O2:Meas. Jump":
                                {
                                    details = "The difference of the average O2 level data in measurement cycles " + (measPeriod - 1).ToString() + " and " + measPeriod.ToString() + " is " + value.ToString("0.##") + " mmHg, which is outside the acceptable difference of ±" + _O2MaxMeasJump.ToString("0.##") + " mmHg.";
                                }
                                break;

                            case "pH:Meas. Jump":
                                {
                                    details = "The difference of the average pH level data in measurement cycles " + (measPeriod - 1).ToString() + " and " + measPeriod.ToString() + " is " + value.ToString("0.##") + " pH, which is outside the acceptable difference of ±" + _pHMaxMeasJump.ToString("0.##") + " pH.";
                                }
                                break;


                            case "pH:Data Stability":
                                {
                                    details = "The difference between two consecutive pH level data ticks in measurement cycle " + measPeriod.ToString() + " is " + value.ToString("0.##") + " pH. The acceptable difference is ±" + _pHMaxDiff.ToString("0.##") + " pH.";


                                }
                                break;

                            case "O2:Data Stability":
                                {
                                    details = "The difference between two consecutive O2 level data ticks in measurement cycle " + measPeriod.ToString() + " is " + value.ToString("0.##") + " mmHg. The acceptable difference is ±" + _O2MaxDiff.ToString("0.##") + " mmHg.";

                                }
                                break;

                            // The OCR limit quoted is _O2MaxCellDetect; the ECAR case below quotes
                            // _pHMaxCellDetect.
                            case "OCR:Cell Detection":
                                {
                                    details = "The difference in OCR data after injection at measurement cycle " + measPeriod.ToString() + " is " + value.ToString("0.##") + " pmol/min. The acceptable difference is ±" + _O2MaxCellDetect.ToString("0.##") + " pmol/min from the previous measurement cycle.";

                                }
                                break;

                            case "ECAR:Cell Detection":
                                {
                                    details = "The difference in ECAR data after injection at measurement cycle " + measPeriod.ToString() + " is " + value.ToString("0.##") + " mpH/min. The acceptable difference is ±" + _pHMaxCellDetect.ToString("0.##") + " mpH/min from the previous measurement cycle.";

                                }
                                break;

                            default:
                                break;
                        }

                        // One string is added per failed entry, under the same conditions as
                        // GetWellSubTestMeasErrorList, so both lists have the same length for the
                        // same arguments.
                        ret.Add(details);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the 1-based cycle numbers of the well's failed entries, using the same gates as
        /// GetWellSubTestErrorDetails. The list is not de-duplicated: two failed ticks in span 1
        /// give [2, 2].
        /// </summary>
        public override List<int> GetWellSubTestMeasErrorList(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            List<int> ret = new List<int>();

            double C = 1.0;
            List<IQCWellResult> wellResults;

            if (testResults == null)
            {
                C = Results.GetWellConfidence(SubTestName, WellIndex);
                wellResults = Results.GetWellsResults(SubTestName);
            }
            else
            {
                C = testResults.GetWellConfidence(SubTestName, WellIndex);
                wellResults = testResults.GetWellsResults(SubTestName);
            }

            // Nothing is listed unless the whole well failed.
            if (C == 0)
            {
                foreach (KeyValuePair<int, QCResult> kvp in wellResults[WellIndex].QCResults)
                {
                    int tick = kvp.Value.RateOrTick;
                    double confidence = kvp.Value.Confidence;
                    int measPeriod;
                    (Assay as XfeAssay).AssayDataSet.GetRateSpanIndexByTickIndex(tick, out measPeriod);
                    measPeriod = measPeriod + 1;

                    if (confidence == 0)
                    {
                        ret.Add(measPeriod);

                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds one message per warning entry of a well. Unlike the error version, it has no
        /// well-level gate. An entry counts as a warning when its confidence lies strictly between
        /// 0 and 1, so failed (0) and passed (1) entries are both skipped.
        /// </summary>
        public override List<string> GetWellSubTestWarningDetails(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            List<string> ret = new List<string>();

            string details = "";
            List<IQCWellResult> wellResults;

            if (testResults == null)
            {
                wellResults = Results.GetWellsResults(SubTestName);
            }
            else
            {
                wellResults = testResults.GetWellsResults(SubTestName);
            }

            // Every entry of the well is examined. The cycle number is worked out before the
            // confidence test, in the same way as in the error methods.
            foreach (KeyValuePair<int, QCResult> kvp in wellResults[WellIndex].QCResults)
            {
                double value = kvp.Value.TestValue;
                double confidence = kvp.Value.Confidence;
                int tick = kvp.Value.RateOrTick;
                int measPeriod;
                (Assay as XfeAssay).AssayDataSet.GetRateSpanIndexByTickIndex(tick, out measPeriod);
                measPeriod = measPeriod + 1;

                // Both bounds are exclusive: 0.5 is a warning, while 0 and 1 are not.
                if (confidence > 0 && confidence < 1)
                {
                    switch (SubTestName)
                    {
                        case "pH:Calibration":
                            {
                                details = "pH Calibration for this well is suspicious";

                            }
                            break;

                        case "O2:Calibration":
                            {
                                details = "O2 Calibration for this well is suspicious";

                            }
                            break;

                        case "pH:Data Shift":
                            {
                                details = "The first pH level data tick in measurement cycle " + measPeriod.ToString() + " is different from the average of the other wells by " + value.ToString("0.##") + " pH from the other wells, which is close to the acceptable values of ±" + _highpHDiff.ToString("0.##") + " pH.";

                            }
                            break;

                        case "O2:Data Shift":
                            {
                                details = "The first O2 level data tick in measurement cycle " + measPeriod.ToString() + " is different from the target of " + _startO2.ToString("0.##") + " mmHg by " + value.ToString("0.##") + " mmHg, which is close to the acceptable values of ±" + _highO2Diff.ToString("0.##") + " mmHg.";

                            }
                            break;

                        case "pH:Data Drift":
                            {
                                details = "The difference between the first and the last pH level data tick in measurement cycle " + measPeriod.ToString() + " is " + value.ToString("0.##") + " pH, which is close to the acceptable drift of ±" + _pHMaxDrift.ToString("0.##") + " pH.";

                            }
                            break;

                        case "O2:Data Drift":
                            {
                                details = "O2 drifted at Measurement cycle  " + measPeriod.ToString() + " is " + value.ToString("0.##") + " mmHg, which is close to the acceptable drift of ±" + _O2MaxDrift.ToString("0.##") + " mmHg.";

                            }
                            break;


                        case "O2:Meas. Jump":
                            {
                                details = "The difference of the average O2 level data in measurement cycles " + (measPeriod - 1).ToString() + " and " + measPeriod.ToString() + " is " + value.ToString("0.##") + " mmHg, which is close to the acceptable difference of ±" + _O2MaxMeasJump.ToString("0.##") + " mmHg.";
                            }
                            break;

                        case "pH:Meas. Jump":
                            {
                                details = "The difference of the average pH level data in measurement cycles " + (measPeriod - 1).ToString() + " and " + measPeriod.ToString() + " is " + value.ToString("0.##") + " pH, which is close to the acceptable difference of ±" + _pHMaxMeasJump.ToString("0.##") + " pH.";
                            }
                            break;


                        case "pH:Data Stability":
                            {
                                details = "The difference between two consecutive pH level data ticks in measurement cycle " + measPeriod.ToString() + " is " + value.ToString("0.##") + " pH, which is close to the acceptable values of ±" + _pHMaxDiff.ToString("0.##") + " pH.";


                            }
                            break;

                        case "O2:Data Stability":
                            {
                                details = "The difference between the first and the last O2 level data tick in measurement cycle " + measPeriod.ToString() + " is " + value.ToString("0.##") + " mmHg, which is close to the acceptable values of ±" + _O2MaxDiff.ToString("0.##") + " mmHg.";

                            }
                            break;

                        case "OCR:Cell Detection":
                            {
                                details = "The difference in OCR data after injection at measurement cycle " + measPeriod.ToString() + " is " + value.ToString("0.##") + " pmol/min. This is close to the acceptable difference ±" + _O2MaxCellDetect.ToString("0.##") + "pmol/min from the previous measurement cycle.";

                            }
                            break;

                        case "ECAR:Cell Detection":
                            {
                                details = "The difference in ECAR data after injection at measurement cycle " + measPeriod.ToString() + " is " + value.ToString("0.##") + " mpH/min. This is close to the acceptable difference of ±" + _pHMaxCellDetect.ToString("0.##") + " mpH/min from the previous measurement cycle.";

                            }
                            break;

                        default:
                            break;
                    }

                    // One string per warning entry, matching the entries counted by
                    // GetWellSubTestMeasWarningList.
                    ret.Add(details);


                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the 1-based cycle numbers of the well's warning entries, using the same 0 &lt;
        /// confidence &lt; 1 test as GetWellSubTestWarningDetails and with duplicates kept.
        /// </summary>
        public override List<int> GetWellSubTestMeasWarningList(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            List<int> ret = new List<int>();

            List<IQCWellResult> wellResults;

            if (testResults == null)
            {
                wellResults = Results.GetWellsResults(SubTestName);
            }
            else
            {
                wellResults = testResults.GetWellsResults(SubTestName);
            }

            foreach (KeyValuePair<int, QCResult> kvp in wellResults[WellIndex].QCResults)
            {
                double confidence = kvp.Value.Confidence;
                int tick = kvp.Value.RateOrTick;
                int measPeriod;
                (Assay as XfeAssay).AssayDataSet.GetRateSpanIndexByTickIndex(tick, out measPeriod);
                measPeriod = measPeriod + 1;

                if (confidence > 0 && confidence < 1)
                {
                    ret.Add(measPeriod);

                }
            }

            return ret;
        }

        /// <summary>
        /// Builds plot data for one analyte and subtest. Each background well gets a list of points
        /// keyed by its index, covering the valid rates only. The key -1 holds, for each point of
        /// the selected well, the average of the other wells' usable points. O2 and pH produce one
        /// point per tick; OCR, ECAR and PER produce one point per rate, placed at the time of the
        /// rate's middle tick.
        /// </summary>
        public override Dictionary<int, List<DataPoint>> GetDataFromTest(int GroupID, int SelectedWellIndex, string dataType, string subTestName, IDataQCTestResult results = null)
        {
            Dictionary<int, List<DataPoint>> ret = new Dictionary<int, List<DataPoint>>();

            int firstRate = 0;
            // The valid range runs from rate 0 to the last valid rate, so at least one valid rate
            // is assumed.
            int lastRate = AssayHelper.GetNumValidRate(TestCalculator.Assay) - 1;
            // Level data is limited to ticks from the start of the first valid rate to the end of
            // the last one.
            int firstTick = TestCalculator.Assay.AssayDataSet.RateSpans[firstRate].StartTickIndex;
            int lastTick = TestCalculator.Assay.AssayDataSet.RateSpans[lastRate].EndTickIndex;
            // All point times are minutes elapsed since this reference time.
            TimeSpan t0 = AssayHelper.GetT0(Assay as XfeAssay);
            _backgroundWells = AssayHelper.GetBackgroundWells(Assay as XfeAssay);
            // Takes the point count of the selected well and sets how many averaged points are
            // built. It stays 0 when the selected well is not a background well, and the -1 series
            // is then empty.
            var count = 0;

            // Normalised data is used instead when UseNormalization is set.
            DataQCCalculator calculator = TestCalculator;
            if (UseNormalization)
                calculator = NormalizedTestCalculator;

            // Level branch: one point per tick for each background well.
            if ((dataType == O2Key) || (dataType == pHKey))
            {
                foreach (int backgroundWell in _backgroundWells)
                {
                    List<DataPoint> mydata = new List<DataPoint>();
                    int measPeriod = -1; // init to something impossible

                    // Picks this well's level records within the valid tick range.
                    var lds = from ld in calculator.Leveldata where ((ld.Well == backgroundWell) && ((ld.Tick >= firstTick) && (ld.Tick <= lastTick))) select ld;

                    foreach (LevelData ld in lds)
                    {
                        (Assay as XfeAssay).AssayDataSet.GetRateSpanIndexByTickIndex(ld.Tick, out measPeriod);

                        // A data type that neither case matches leaves the value at 0.
                        double data = 0;
                        switch (dataType)
                        {
                            case "O2":
                                data = ld.O2;
                                break;
                            case "pH":
                                data = ld.Ph;
                                break;
                        }

                        TimeSpan span = ld.TimeStamp - t0;

                        // Result key for confidence lookups, such as "pH:Data Drift".
                        string result = dataType + ":" + subTestName;
                        double confidence = 1.0;
                        // Lookups depend on the subtest: Calibration per well, Cell Detection with
                        // the rate span index in place of a well, and all others per well and
                        // tick.
                        if (subTestName == CALIBRATION_SUBTEST)
                        {
                            if (results == null)
                                confidence = Results.GetWellConfidence(result, ld.Well);
                            else
                                confidence = results.GetWellConfidence(result, ld.Well);
                        }
                        else if(subTestName == CELLDETECTION_SUBTEST)
                        {
                            if (results == null)
                                confidence = Results.GetWellConfidence(result, measPeriod);
                            else
                                confidence = results.GetWellConfidence(result, measPeriod);
                        }
                        else
                        {
                            if (results == null)
                            {
                                confidence = Results.GetWellConfidence(result, ld.Well, ld.Tick);
                            }
                            else
                                confidence = results.GetWellConfidence(result, ld.Well, ld.Tick);
                        }

                        // Every well except the selected one is given confidence 20 unless its
                        // result failed with confidence 0, so the averaging below drops the failed
                        // points of the other wells.
                        if (SelectedWellIndex != backgroundWell && confidence != 0)
                            confidence = 20;

                        // Time in minutes is the third argument and the level the fourth. The
                        // averaging loop at the end passes Data1 back in the third position and
                        // averages Data2 into the fourth.
                        DataPoint point = new DataPoint(ld.Well, measPeriod, span.TotalMinutes, data, 0, 0, confidence, "", true, false);
                        mydata.Add(point);

                    }

                    // Records how many points the selected well has.
                    if (backgroundWell == SelectedWellIndex)
                        count = mydata.Count;

                    // Dictionary.Add throws on a duplicate key, so each background well index must
                    // appear once and must not be -1, which is kept for the averaged series.
                    ret.Add(backgroundWell, mydata);
                }

            }

            // Rate branch: one point per measurement period for each background well.
            if ((dataType == OCRKey) || (dataType == ECARKey) || (dataType == PERKey))
            {
                // Groups rate records by measurement period. Each group is indexed by well index
                // below, so it must list wells in index order with no gaps.
                var rateData = from mrate in calculator.WellData group mrate by mrate.MeasurementPeriod into ratebuckets select ratebuckets;
                foreach (int backgroundWell in _backgroundWells)
                {
                    List<DataPoint> mydata = new List<DataPoint>();

                    foreach (IList<WellData> measurechunk in rateData)
                    {
                        double data = 0;
                        // MeasurementPeriod is 1-based: period 1 becomes rate index 0, and periods
                        // outside the valid rates are skipped.
                        if ((measurechunk[backgroundWell].MeasurementPeriod - 1 >= firstRate) && ((measurechunk[backgroundWell].MeasurementPeriod - 1 <= lastRate)))
                        {
                            int measPeriod = measurechunk[backgroundWell].MeasurementPeriod - 1;

                            int firstRateTick = (Assay as XfeAssay).AssayDataSet.RateSpans[measPeriod].StartTickIndex;
                            int lastRateTick = (Assay as XfeAssay).AssayDataSet.RateSpans[measPeriod].EndTickIndex;
                            // Integer division picks the middle tick: ticks 10 to 20 give 15, and
                            // ticks 10 to 21 also give 15.
                            int midRateTick = (firstRateTick + lastRateTick) / 2;

                            // The rate point is placed at the time of its middle tick, relative to
                            // t0.
                            TimeSpan span = (Assay as XfeAssay).AssayDataSet.PlateTickDataSets[midRateTick].TimeStamp - t0;

                            // OCR confidence comes from the O2 results; ECAR and PER confidence
                            // come from the pH results.
                            string result = "";
                            switch (dataType)
                            {
                                case "OCR":
                                    data = measurechunk[backgroundWell].OCR;
                                    result = "O2:" + subTestName;
                                    break;
                                case "ECAR":
                                    data = measurechunk[backgroundWell].ECAR;
                                    result = "pH:" + subTestName;
                                    break;
                                case "PER":
                                    result = "pH:" + subTestName;
                                    data = measurechunk[backgroundWell].Per;
                                    break;
                            }

                            // Starts at 1.0, so the tick loop below can only lower it.
                            double confidence = 1.0;
                            if (subTestName == CALIBRATION_SUBTEST)
                            {
                                if (results == null)
                                    confidence = Results.GetWellConfidence(result, backgroundWell);
                                else
                                    confidence = results.GetWellConfidence(result, backgroundWell);
                            }
                            else if (subTestName == CELLDETECTION_SUBTEST)
                            {
                                if (results == null)
                                    confidence = Results.GetWellConfidence(result, measPeriod);
                                else
                                    confidence = results.GetWellConfidence(result, measPeriod);
                            }
                            else
                            {
                                // For the tick-based subtests a rate point takes the lowest
                                // confidence of any tick in its rate span, so one failed tick
                                // marks the whole rate as failed.
                                for (int t = firstRateTick; t <= lastRateTick; t++)
                                {
                                    // Reads the confidence of one tick from the supplied results,
                                    // or from the test's own Results when none are given.
                                    double tickconf = results == null ? Results.GetWellConfidence(result, backgroundWell, t) : results.GetWellConfidence(result, backgroundWell, t);
                                    if (tickconf < confidence)
                                        confidence = tickconf;
                                }
                            }

                            // As in the level branch, the confidence of wells other than the
                            // selected one is replaced by 20 unless it is 0 before the point is stored.
                            if (SelectedWellIndex != backgroundWell && confidence != 0)
                                confidence = 20;


                            // Uses the same argument order as level points, with the 0-based rate
                            // index as the measurement period.
                            DataPoint point = new DataPoint(backgroundWell, (measurechunk[backgroundWell].MeasurementPeriod - 1), span.TotalMinutes, data, 0, 0, confidence, "", true, false);
                            mydata.Add(point);
                        }
                    }

                    // Records how many rate points the selected well has.
                    if (backgroundWell == SelectedWellIndex)
                        count = mydata.Count;

                    ret.Add(backgroundWell, mydata);
                }
            }

            // Builds the averaged series. For each point index d of the selected well, it averages
            // the d-th values of all other wells whose d-th point has nonzero confidence. Every
            // other well is assumed to have at least as many points as the selected well.
            var endData = new List<DataPoint>();
            for (int d = 0; d < count; d++)
            {
                double data = 0.0;
                double sec = ret[SelectedWellIndex][d].Data2;
                double MP = ret[SelectedWellIndex][d].Data1;
                // Confidence given to an averaged point that had at least one contributing well;
                // it becomes 0.5 below when none did.
                double conf = 10.0;
                int rate = ret[SelectedWellIndex][d].MeasurementPeriod;

                List<double> values = new List<double>();
                double stddev = 0.0;
                // The selected well is never part of its own comparison average.
                foreach (KeyValuePair<int, List<DataPoint>> kvp in ret.Where(kvp => kvp.Key != SelectedWellIndex))
                {
                    if (kvp.Value[d].DataConfidence != 0.0)
                    {
                        // Only points with nonzero confidence enter the average, so failed points
                        // of the other wells are dropped.
                        values.Add(kvp.Value[d].Data2);
                        data += kvp.Value[d].Data2;
                    }
                }

                // When no other well contributes, the selected well's own value is used, with
                // confidence 0.5 and a standard deviation of 0.
                if (values.Count == 0)
                {
                    data = sec;
                    conf = 0.5;
                }
                else
                {
                    // Example: contributing values 150, 152 and 154 average to 152, and their
                    // spread goes into the point's sixth argument.
                    data = values.Average();
                    stddev = MathExtensions.StandardDeviation(values);
                }

                // Averaged points carry -1 as their well, the selected well's time and rate, and
                // the standard deviation.
                DataPoint MAD = new DataPoint(-1, rate, MP, data, 0, stddev, conf, "", true, false);
                endData.Add(MAD);
            }

            // The averaged series is stored under key -1 alongside the per-well lists.
            ret.Add(-1, endData);

            return ret;
        }

        #endregion

        #region export methods
        /// <summary>
        /// For this class the result is "BackgroundWellsTest.QCBackgroundTestTemplate.xlsx".
        /// GetType() returns the runtime type, so a subclass in another namespace would get a
        /// different prefix.
        /// </summary>
        public override string GetExportTemplate()
        {
            return this.GetType().Namespace + "." + REPORT_TEMPLATE_FILE;
        }


        /// <summary>
        /// Does nothing without a workbook wrapper. It writes ten subtest sections in a fixed
        /// order, each starting at the row returned by the one before; the first starts at row 0.
        /// Calibration results are not written here.
        /// </summary>
        public override void WriteErrorsToReport()
        {
            if (Xlsxwrapper == null)
                return;

            // Each call returns the next free row, which must be passed on so that sections do not
            // overwrite each other.
            uint currentRow = WriteSubTestToReport("O2:Data Stability", 0);
            currentRow = WriteSubTestToReport("pH:Data Stability", currentRow);
            currentRow = WriteSubTestToReport("O2:Data Shift", currentRow);
            currentRow = WriteSubTestToReport("pH:Data Shift", currentRow);
            currentRow = WriteSubTestToReport("O2:Data Drift", currentRow);
            currentRow = WriteSubTestToReport("pH:Data Drift", currentRow);
            currentRow = WriteSubTestToReport("O2:Meas. Jump", currentRow);
            currentRow = WriteSubTestToReport("pH:Meas. Jump", currentRow);
            currentRow = WriteSubTestToReport("OCR:Cell Detection", currentRow);
            currentRow = WriteSubTestToReport("ECAR:Cell Detection", currentRow);
        }

        /// <summary>
        /// Does nothing without a workbook wrapper. After the base information, it fills named
        /// ranges in the template with the current threshold fields. Those fields reflect edited
        /// parameters only after UpdateParameters has run.
        /// </summary>
        public override void WriteTestGeneralInfo()
        {
            if (Xlsxwrapper == null)
                return;

            base.WriteTestGeneralInfo();

            // Named ranges do not follow parameter names; for example, "Minimum_O2_Pop" receives
            // _O2MinDiff, which is registered as MinO2Pop.
            Xlsxwrapper.SetValueForNamedRange("Minimum_O2_Diff", _lowO2Diff);
            Xlsxwrapper.SetValueForNamedRange("Maximum_O2_Diff", _highO2Diff);
            Xlsxwrapper.SetValueForNamedRange("Minimum_pH_Diff", _lowpHDiff);
            Xlsxwrapper.SetValueForNamedRange("Maximum_pH_Diff", _highpHDiff);

            Xlsxwrapper.SetValueForNamedRange("Minimum_O2_Pop", _O2MinDiff);
            Xlsxwrapper.SetValueForNamedRange("Maximum_O2_Pop", _O2MaxDiff);
            Xlsxwrapper.SetValueForNamedRange("Minimum_pH_Pop", _pHMinDiff);
            Xlsxwrapper.SetValueForNamedRange("Maximum_pH_Pop", _pHMaxDiff);

            Xlsxwrapper.SetValueForNamedRange("Minimum_O2_Drift", _O2MinDrift);
            Xlsxwrapper.SetValueForNamedRange("Maximum_O2_Drift", _O2MaxDrift);
            Xlsxwrapper.SetValueForNamedRange("Maximum_pH_Drift", _pHMaxDrift);

            Xlsxwrapper.SetValueForNamedRange("Minimum_O2_Meas_Jump", _O2MinMeasJump);
            Xlsxwrapper.SetValueForNamedRange("Maximum_O2_Meas_Jump", _O2MaxMeasJump);
            Xlsxwrapper.SetValueForNamedRange("Maximum_pH_Meas_Jump", _pHMaxMeasJump);

            Xlsxwrapper.SetValueForNamedRange("Minimum_O2_Cell_Detection", _O2MinCellDetect);
            Xlsxwrapper.SetValueForNamedRange("Maximum_O2_Cell_Detection", _O2MaxCellDetect);
            Xlsxwrapper.SetValueForNamedRange("Minimum_pH_Cell_Detection", _pHMinCellDetect);
            Xlsxwrapper.SetValueForNamedRange("Maximum_pH_Cell_Detection", _pHMaxCellDetect);

        }

        /// <summary>
        /// Writes one Cell Detection block: a bold heading such as "OCR Rate 3", a blank row, a row
        /// of well names, and a row of differences styled by confidence. Differences and
        /// Confidences are read at the same index, so Confidences needs at least as many items as
        /// Differences. Wells is written on its own and is not checked against them.
        /// </summary>
        private void WriteCellDetection(string ReportSheetName, string Analyte, List<int> Wells, int Rate, List<double> Differences, List<double> Confidences)
        {
            if (Xlsxwrapper == null)
                return;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[ReportSheetName].CurrentRow, Analyte + " Rate " + Rate.ToString(), StyleMap["BOLD_STYLE"]);
            // Moving two rows leaves one blank row under the heading.
            reportSheets[ReportSheetName].CurrentRow += 2;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[ReportSheetName].CurrentRow, "Well:", StyleMap["GRID_TITLE_STYLE"]);
            int columnIndex = 2;
            // Well names go in columns 2 onward; column 1 holds the row title.
            for (int i = 0; i < Wells.Count; i++)
            {
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(columnIndex), reportSheets[ReportSheetName].CurrentRow, GetWellName(Wells[i]), StyleMap["GRID_STYLE"]);
                columnIndex++;
            }
            reportSheets[ReportSheetName].CurrentRow++;

            columnIndex = 2;
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[ReportSheetName].CurrentRow, "Difference:", StyleMap["GRID_TITLE_STYLE"]);


            for (int i = 0; i < Differences.Count; i++)
            {
                // Confidence is compared exactly: 1.0 gets the normal style, 0.0 the error style,
                // and any other value such as 0.5 the abort style.
                if (Confidences[i] == 1.0)
                    Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(columnIndex), reportSheets[ReportSheetName].CurrentRow, Differences[i], StyleMap["GRID_STYLE"]);
                else if (Confidences[i] == 0.0)
                    Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(columnIndex), reportSheets[ReportSheetName].CurrentRow, Differences[i], StyleMap["GRID_ERROR_STYLE"]);
                else
                    Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(columnIndex), reportSheets[ReportSheetName].CurrentRow, Differences[i], StyleMap["GRID_ABORT_STYLE"]);

                columnIndex++;
            }
            // Two increments leave one blank row before whatever is written next.
            reportSheets[ReportSheetName].CurrentRow++;
            reportSheets[ReportSheetName].CurrentRow++;


        }

        /// <summary>
        /// Writes one Meas. Jump block. Each dictionary in Data is one column and maps well index
        /// to value. Its matching dictionary in Confidences must hold every one of those keys, or
        /// the lookup throws KeyNotFoundException. Rows are per well, in each dictionary's
        /// enumeration order.
        /// </summary>
        private void WriteMeasJump(string ReportSheetName, string Analyte, List<Dictionary<int, double>> Data, List<Dictionary<int, double>> Confidences)
        {
            if (Xlsxwrapper == null)
                return;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[ReportSheetName].CurrentRow, Analyte, StyleMap["BOLD_STYLE"]);
            // Leaves one blank row under the analyte heading.
            reportSheets[ReportSheetName].CurrentRow += 2;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[ReportSheetName].CurrentRow, "Well", StyleMap["GRID_TITLE_STYLE"]);
            int columnIndex = 2;
            for (int i = 0; i < Data.Count; i++)
            {
                // Column headers start at "Meas. 2" because each column compares a measurement
                // with the one before it.
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(columnIndex), reportSheets[ReportSheetName].CurrentRow, "Meas. " + (i + 2).ToString(), StyleMap["GRID_TITLE_STYLE"]);
                columnIndex++;
            }
            reportSheets[ReportSheetName].CurrentRow++;

            columnIndex = 1;
            // Each column restarts at the first data row, so all columns fill the same rows.
            UInt32 initialRow = reportSheets[ReportSheetName].CurrentRow;
            for (int i = 0; i < Data.Count; i++)
            {
                reportSheets[ReportSheetName].CurrentRow = initialRow;
                foreach (KeyValuePair<int, double> kvp in Data[i])
                {
                    if (i == 0)
                        Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[ReportSheetName].CurrentRow, GetWellName(kvp.Key), StyleMap["GRID_STYLE"]);

                    var p = Confidences[i][kvp.Key];
                    var val = kvp.Value;

                    // Same exact-value styling rule as in WriteCellDetection: 1.0 normal, 0.0
                    // error, anything else abort.
                    if (p == 1.0)
                        Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), reportSheets[ReportSheetName].CurrentRow, val, StyleMap["GRID_STYLE"]);
                    else if (p == 0.0)
                        Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), reportSheets[ReportSheetName].CurrentRow, val, StyleMap["GRID_ERROR_STYLE"]);
                    else
                        Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(2 + i), reportSheets[ReportSheetName].CurrentRow, val, StyleMap["GRID_ABORT_STYLE"]);

                    reportSheets[ReportSheetName].CurrentRow++;
                }
            }
            // CurrentRow is left below the last row of the last column, then moved two more rows
            // so one blank row follows the block.
            reportSheets[ReportSheetName].CurrentRow++;
            reportSheets[ReportSheetName].CurrentRow++;
        }

        #endregion

    }

}
