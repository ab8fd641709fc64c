/*
 * Registers, through MEF, a data QC test that checks the baseline OCR and ECAR rates of each
 * grouped, non-background well against minimums chosen by instrument and plate type, and supplies
 * the texts, per-well lists, chart series and Excel report cells that go with the results. Once
 * the host composes the class, OnImportsSatisfied sets the test's identity and declares the Range
 * and Baseline subtests. InitializeTest then rejects unsupported assays and, on its first
 * successful call, fills the threshold fields and the TestParameters list. DoTest copies those
 * parameters back into the fields by position before it records errors, so the list order built in
 * InitializeTest and the indexes read in UpdateParameters must stay in step. The detail messages
 * and WriteTestGeneralInfo read the same private fields, so they show the thresholds current at
 * the time of the call, and DoTest in this class records values only under the Range subtest.
 */
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using DataQCTestBase;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace RateQCTest
{
    #region Main

    /// <summary>
    /// Exported as IDataQCTestInterface so a MEF container can discover it; because the class also
    /// implements IPartImportsSatisfiedNotification, the container calls OnImportsSatisfied once
    /// the part is composed, and that is where all of the test's metadata is set.
    /// </summary>
    [Export(typeof(IDataQCTestInterface))]
    public class RateQCTest : DataQCTestBase.DataQCTestBaseClass, IDataQCTestInterface, IPartImportsSatisfiedNotification
    {
        #region Constructor 

        /// <summary>
        /// These strings are the subtest keys; results are later looked up by data type plus
        /// subtest, for example "OCR:Range Test", and those combined names are written out
        /// literally in the detail methods and WriteErrorsToReport, so renaming a constant means
        /// changing those literals too.
        /// </summary>
        public static readonly string RANGE_SUBTEST = "Range Test";
        public static readonly string BASELINE_SUBTEST = "Baseline Test";

        /// <summary>
        /// Needs no assay: it only sets identity, ranking and subtest declarations, so it can run
        /// before InitializeTest ever sees data.
        /// </summary>
        public void OnImportsSatisfied()
        {
            // A fixed Guid, so the test keeps the same identity every time it is composed.
            Id = new Guid("{DF9063CF-25B0-490C-AD51-527945E0F7E2}");
            Version = 1.19;

            //Run with all Assays
            TestAssayVersion = 1.0;

            Name = "Rate Test";
            Description = "This test will make sure the rates are in a valid range";
            Priority = 5; //Information only


            //Declare the TestNames 
            SubTestsNames.Add("OCRTest");
            SubTestsNames.Add("ECARTest");
            SubTestsNames.Add("OCRBaseline");
            SubTestsNames.Add("ECARBaseline");

            //Declare the TestParams             
            //Declare subtests parameters 
            List<string> DataTypesForRangeSubTest = new List<string>();
            // One list is passed to both AddSubTest calls below, so the Range and Baseline
            // subtests each track exactly the OCR and ECAR data types.
            DataTypesForRangeSubTest.Add(DataQCTestBaseClass.OCRKey);
            DataTypesForRangeSubTest.Add(DataQCTestBaseClass.ECARKey);


            //Declare the two subtests
            //I need to check the rates of each well to confirm they are inside the expected ranges.
            /*
                OCR                         30.00   ===> ERROR
                ECAR                        10.00   ===> ERROR
                OCR R 5.5%                  30.00   ===> ERROR
                ECAR R 5.5%                 5.50    ===> ERROR
                OCR XF                      13.00   ===> ERROR
                OCR XF 5.5%                 3.00    ===> ERROR
                OCR XFSVP                   500.00  ===> ERROR
                ECAR XFSVP                  5.50    ===> ERROR
             */
            //SubTest 0: RANGE SUBTEST 
            AddSubTest(RANGE_SUBTEST, SubTestType.WellsAndMeasures, DataTypesForRangeSubTest);
            // Error and warning descriptions are keyed by subtest plus data type, so each of the
            // four combinations gets its own text.
            SetSubTestErrorDescription(RANGE_SUBTEST, DataQCTestBaseClass.OCRKey, "OCR data in one or more baseline measurement cycle is outside the acceptable warning range.");
            SetSubTestErrorDescription(RANGE_SUBTEST, DataQCTestBaseClass.ECARKey, "ECAR data in one or more baseline measurement cycle is outside the acceptable warning range.");
            SetSubTestWarningDescription(RANGE_SUBTEST, DataQCTestBaseClass.OCRKey, "OCR data in one or more baseline measurement cycle is inside the caution range.");
            SetSubTestWarningDescription(RANGE_SUBTEST, DataQCTestBaseClass.ECARKey, "ECAR data in one or more baseline measurement cycle is inside the caution range.");
            // The Baseline subtest is declared with the same two data types, and its descriptions
            // are set the same way as the Range subtest's.
            AddSubTest(BASELINE_SUBTEST, SubTestType.WellsAndMeasures, DataTypesForRangeSubTest);
            SetSubTestErrorDescription(BASELINE_SUBTEST, DataQCTestBaseClass.OCRKey, "Baseline OCR exceeds the allowable % baseline difference for the group.");
            SetSubTestErrorDescription(BASELINE_SUBTEST, DataQCTestBaseClass.ECARKey, "Baseline ECAR exceeds the allowable % baseline difference for the group.");
            SetSubTestWarningDescription(BASELINE_SUBTEST, DataQCTestBaseClass.OCRKey, "Baseline OCR falls within the allowable % baseline difference caution range for the group.");
            SetSubTestWarningDescription(BASELINE_SUBTEST, DataQCTestBaseClass.ECARKey, "Baseline ECAR falls within the allowable % baseline difference caution range for the group.");

        }

        #endregion

        #region Test Specific Methods

        /// <summary>
        /// Adds nothing of its own; all reset work is left to the base class.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();
        }

        /// <summary>
        /// Threshold fields shared by the whole class: InitializeTest sets their starting values,
        /// UpdateParameters overwrites them from TestParameters before each run, and the message
        /// builders and report writer read them afterwards.
        /// </summary>
        private double _minOCR;
        private double _minECAR;
        private double _OCRBaselinePrctMin;
        private double _ECARBaselinePrctMin;
        private double _OCRBaselinePrctMax;
        private double _ECARBaselinePrctMax;
        /// <summary>
        /// Three coefficients per rate type, exposed as parameters 6 to 11 and written to the
        /// report's std-dev cells.
        /// </summary>
        private double _OCRStdDevBaselineP1;
        private double _OCRStdDevBaselineP2;
        private double _OCRStdDevBaselineP3;
        private double _ECARStdDevBaselineP1;
        private double _ECARStdDevBaselineP2;
        private double _ECARStdDevBaselineP3;

        /// <summary>
        /// Stablish the Min and Max Acceptable values
        /// </summary>
        /// <param name="Assay"></param>
        /// <param name="reset"></param>
        /// <param name="doExport"></param>
        /// <returns></returns>
        public override bool InitializeTest(IXfeAssay Assay, bool reset = true, bool doExport = false)
        {
            // The base checks run first; if they fail, this method returns false without setting
            // an InitError of its own.
            if (!base.InitializeTest(Assay, reset, doExport)) return false;
            // Each guard below sets InitError to a specific reason and returns false, so the first
            // failing check decides the reported reason and the later checks are not reached.
            if (Assay.AssayType == AssayType.KitAssay)
            {
                InitError = DataQCTestBaseClass.INVALID_ASSAY_TYPE;
                return false;
            }

            // The casts here and below expect Assay to be an XfeAssay.
            if (AssayHelper.IsHypoxiaAssay(Assay as XfeAssay))
            {
                InitError = DataQCTestBaseClass.HYPOXIA_ASSAY;
                return false;
            }

            // An exact comparison: any pressure other than 760.00, such as 760.01, rejects the
            // assay.
            if ((Assay as XfeAssay).AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure != 760.00)
            {
                InitError = DataQCTestBaseClass.INVALID_PRESSURE;
                return false;
            }

            // Plate type "B" is rejected outright; SetMinimums handles the other plate types it
            // recognises.
            if (BarcodeDecoder.GetPlateType(Assay.PlateBarcode) == "B")
            {
                InitError = DataQCTestBaseClass.INVALID_PLATE_TYPE;
                return false;
            }
            // The temperature check applies only to assays whose version stamp is 5.0 or higher;
            // with a tolerance of 0.1, a reading of 37.05 passes and 37.2 fails because |37.2 -
            // 37.0| = 0.2.
            if (GetAssayVersionStamp() >= 5.0)
            {
                var tempAssay = Assay as XfeAssay;
                if (Math.Abs(tempAssay.AssayDataSet.EnvironmentDataModifiers.Temperature - 37.0) > 0.1)
                {
                    InitError = DataQCTestBaseClass.INVALID_TEMPERATURE;
                    return false;
                }
            }

            // When Initialized is already true this block is skipped, so the fields and parameter
            // list keep their earlier values; FixConfiguration is the path that recomputes the
            // minimums for the current assay.
            if (!Initialized)
            {
                // SetMinimums reads the class's Assay property, not this method's Assay parameter.
                SetMinimums();

                // Each rate type has a lower and an upper baseline percentage, with the lower one
                // below the upper: 25 and 40 for OCR, 35 and 50 for ECAR.
                _OCRBaselinePrctMax = 40.0;
                _ECARBaselinePrctMax = 50.0;
                _OCRBaselinePrctMin = 25.0;
                _ECARBaselinePrctMin = 35.0;

                _OCRStdDevBaselineP1 = 0.0058;
                _OCRStdDevBaselineP2 = -0.4755;
                _OCRStdDevBaselineP3 = 12.718;

                _ECARStdDevBaselineP1 = 0.0095;
                _ECARStdDevBaselineP2 = -0.9257;
                _ECARStdDevBaselineP3 = 25.511;

                //Declare the test parameters
                TestParameters.Clear();
                // The parameter names matter as well as the order: FixConfiguration finds
                // "MinimumOCR" and "MinimumECAR" by name through ModifyParameter.
                TestParameter ParamMinOCR = new TestParameter("MinimumOCR", _minOCR, _minOCR, 5.0, 100.0, "");
                TestParameter ParamMinECAR = new TestParameter("MinimumECAR", _minECAR, _minECAR, 1.0, 100.0, "");
                TestParameter ParamOCRBaselineMin = new TestParameter("NewOCRBaselinePrctMin", _OCRBaselinePrctMin, 25.0, 5.0, 50.0, "");
                TestParameter ParamECARBaselineMin = new TestParameter("NewECARBaselinePrctMin", _ECARBaselinePrctMin, 35.0, 5.0, 50.0, "");
                TestParameter ParamOCRBaselinePrctMax = new TestParameter("NewOCRBaselinePrctMax", _OCRBaselinePrctMax, 40.0, 5.0, 50.0, "");
                TestParameter ParamECARBaselinePrctMax = new TestParameter("NewECARBaselinePrctMax", _ECARBaselinePrctMax, 50.0, 5.0, 50.0, "");

                TestParameter ParamOCRStdDevBaselineP1 = new TestParameter("OCRStdDevBaselineP1", _OCRStdDevBaselineP1, 50.0, 5.0, 50.0, "");
                TestParameter ParamOCRStdDevBaselineP2 = new TestParameter("OCRStdDevBaselineP2", _OCRStdDevBaselineP2, 50.0, 5.0, 50.0, "");
                TestParameter ParamOCRStdDevBaselineP3 = new TestParameter("OCRStdDevBaselineP3", _OCRStdDevBaselineP3, 50.0, 5.0, 50.0, "");

                TestParameter ParamECARStdDevBaselineP1 = new TestParameter("ECARStdDevBaselineP1", _ECARStdDevBaselineP1, 50.0, 5.0, 50.0, "");
                TestParameter ParamECARStdDevBaselineP2 = new TestParameter("ECARStdDevBaselineP2", _ECARStdDevBaselineP2, 50.0, 5.0, 50.0, "");
                TestParameter ParamECARStdDevBaselineP3 = new TestParameter("ECARStdDevBaselineP3", _ECARStdDevBaselineP3, 50.0, 5.0, 50.0, "");

                // This Add order must match the indexes used in UpdateParameters; inserting a
                // parameter anywhere but the end shifts every later index.
                TestParameters.Add(ParamMinOCR);
                TestParameters.Add(ParamMinECAR);
                TestParameters.Add(ParamOCRBaselineMin);
                TestParameters.Add(ParamECARBaselineMin);
                TestParameters.Add(ParamOCRBaselinePrctMax);
                TestParameters.Add(ParamECARBaselinePrctMax);

                TestParameters.Add(ParamOCRStdDevBaselineP1);
                TestParameters.Add(ParamOCRStdDevBaselineP2);
                TestParameters.Add(ParamOCRStdDevBaselineP3);
                TestParameters.Add(ParamECARStdDevBaselineP1);
                TestParameters.Add(ParamECARStdDevBaselineP2);
                TestParameters.Add(ParamECARStdDevBaselineP3);
            }

            // Reached only when every guard passes, whether or not the parameter block ran.
            return true;
        }
        /// <summary>
        /// Recomputes only the two minimums for the current assay and writes them into the named
        /// parameters; the baseline percentages and coefficients keep whatever values they already
        /// hold.
        /// </summary>
        public override void FixConfiguration()
        {
            SetMinimums();
            ModifyParameter("MinimumOCR", _minOCR);
            ModifyParameter("MinimumECAR", _minECAR);
        }

        /// <summary>
        /// The minimums for the assay's instrument and plate, as InitializeTest and
        /// FixConfiguration set them: 13 and 3, or 30 and 10 on the DX. The plate-type checks run
        /// after the instrument check and override it: an "S" or "R" plate sets the minimums
        /// whatever the instrument is (in the range comments above, the XFSVP and R 5.5% rows).
        /// </summary>
        private void SetMinimums()
        {
            // Defaults first, then each matching check overwrites them, so the last match wins;
            // for example, a DX instrument with an "S" plate ends at 500 and 5.5, not 30 and 10.
            _minOCR = 13;
            _minECAR = 3;
            if (InstrumentFromAssay() == InstrumentDescriptor.DX)
            {
                _minOCR = 30;
                _minECAR = 10;
            }
            // GetPlateType returns a single value, so at most one of the "S" and "R" branches can
            // apply.
            if (BarcodeDecoder.GetPlateType(Assay.PlateBarcode) == "S")
            {
                _minOCR = 500;
                _minECAR = 5.5;
            }
            if (BarcodeDecoder.GetPlateType(Assay.PlateBarcode) == "R")
            {
                _minOCR = 30;
                _minECAR = 5.5;
            }
        }
        /// <summary>
        /// Reads the parameters by position, not by name. Each Value must hold a boxed double,
        /// because unboxing a boxed int with a (double) cast throws InvalidCastException.
        /// </summary>
        private void UpdateParameters()
        {
            _minOCR = (double)TestParameters[0].Value;
            _minECAR = (double)TestParameters[1].Value;
            _OCRBaselinePrctMin = (double)TestParameters[2].Value;
            _ECARBaselinePrctMin = (double)TestParameters[3].Value;
            _OCRBaselinePrctMax = (double)TestParameters[4].Value;
            _ECARBaselinePrctMax = (double)TestParameters[5].Value;
            _OCRStdDevBaselineP1 = (double)TestParameters[6].Value;
            _OCRStdDevBaselineP2 = (double)TestParameters[7].Value;
            _OCRStdDevBaselineP3 = (double)TestParameters[8].Value;

            _ECARStdDevBaselineP1 = (double)TestParameters[9].Value;
            _ECARStdDevBaselineP2 = (double)TestParameters[10].Value;
            _ECARStdDevBaselineP3 = (double)TestParameters[11].Value;
        }

        #endregion

        #region RunSubTest Methods
        /// <summary>
        /// Range Test: each grouped well's OCR and ECAR at each baseline measurement cycle (the
        /// cycles before the first injection) below its minimum is an error (confidence 0). The
        /// test sets no caution range, so it gives no warnings.
        /// </summary>
        public override void DoTest(object Data)
        {
            // Read first, so the report's header, written by BeginTest, shows the values used.
            UpdateParameters();
            // A true return from BeginTest marks the run as failed before any rate is checked.
            if (BeginTest(Data))
            {
                CompleteTest(TestResult.Failed);
                return;
            }

            XfeAssay xfeAssay = Assay as XfeAssay;
            // The number of baseline rates is the count of valid rates, capped at the rates
            // expected before the first injection instruction. For example, 12 valid rates with
            // the first injection at instruction 4 give Math.Min(12, FindNumExpectedRates(assay,
            // 3)). With no injection FindIndex returns -1 and all valid rates count; with an
            // injection at instruction 0 the cap is 0.
            int baselineRates = AssayHelper.GetNumValidRate(xfeAssay);
            int firstInjection = xfeAssay.Protocol.Instructions.FindIndex(i => i is InjectionInstruction);
            if (firstInjection >= 0)
                baselineRates = Math.Min(baselineRates, firstInjection == 0 ? 0 : AssayHelper.FindNumExpectedRates(xfeAssay, firstInjection - 1));

            // Normalized or raw rates are chosen by UseNormalization, and GetDataFromTest makes
            // the same choice.
            DataQCCalculator calc = UseNormalization ? NormalizedTestCalculator : TestCalculator;
            // Well indexes are row-major: row 1, column 3 on a 12-column plate gives 1 * 12 + 3 =
            // 15. Only wells in a group, not marked background, and accepted by
            // IsWellValidForNormalization are checked.
            List<int> groupedWells = xfeAssay.Plate.Wells.Where(w => w.ParentGroup != null && !w.IsBackground)
                .Select(w => w.RowIndex * xfeAssay.Plate.ColumnCount + w.ColumnIndex).Where(IsWellValidForNormalization).ToList();

            // Measurement periods are 1-based, so "<= baselineRates" takes periods 1 through
            // baselineRates, and a cap of 0 checks nothing. Because of the short-circuit "||", an
            // OCR failure that does not end the test still lets the ECAR check run for the same
            // rate, while an OCR failure that ends the test skips ECAR.
            foreach (WellData rate in calc.WellData.Where(d => d.MeasurementPeriod <= baselineRates && groupedWells.Contains(d.WellIndex)))
            {
                // A true return (quick mode, a well that counts) ends the test at once.
                if ((rate.OCR < _minOCR && SetTestValue(RANGE_SUBTEST, OCRKey, rate.WellIndex, rate.MeasurementPeriod, rate.OCR, 0)) ||
                    (rate.ECAR < _minECAR && SetTestValue(RANGE_SUBTEST, ECARKey, rate.WellIndex, rate.MeasurementPeriod, rate.ECAR, 0)))
                {
                    CompleteTest(TestResult.Failed);
                    return;
                }
            }
            // Passes only when no error well remains that is not ignored; in quick mode the loop
            // above has already returned on the first counted error.
            CompleteTest(NumErrorWellsNotIgnored == 0 ? TestResult.Passed : TestResult.Failed);
        }

        /// <summary>
        /// Builds one message per stored result whose confidence is exactly 0, the value DoTest
        /// records for an error. Results come from the supplied testResults if given, otherwise
        /// from this test's own Results. SubTestName must be the combined form, such as "OCR:Range
        /// Test". Thresholds are taken from the fields as they are at call time.
        /// </summary>
        public override List<string> GetWellSubTestErrorDetails(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            List<string> lstErrorDescription = new List<string>();
            string DescriptionMessage = "";
            List<IQCWellResult> results;
            if (testResults == null)
            {
                results = Results.GetWellsResults(SubTestName);
            }
            else
            {
                results = testResults.GetWellsResults(SubTestName);
            }
            // The results list is indexed directly by well index, so it needs an entry at
            // WellIndex.
            foreach (KeyValuePair<int, QCResult> qcResult in results[WellIndex].QCResults)
            {
                var testValue = qcResult.Value.TestValue;
                var testRate = qcResult.Value.RateOrTick;
                var confidence = qcResult.Value.Confidence;

                if (confidence == 0)
                {
                    switch (SubTestName)
                    {
                        case "OCR:Range Test":
                            // The "0.##" format keeps at most two decimals and drops trailing
                            // zeros: 8.456 shows as "8.46" and 12.0 as "12".
                            DescriptionMessage =
                                "OCR data is " + testValue.ToString("0.##") + " pmol/min at measurement cycle " + testRate.ToString() + ", which is below the minimum acceptable baseline OCR of " + _minOCR.ToString() + " pmol/min.";
                            break;
                        case "ECAR:Range Test":
                            DescriptionMessage =
                                "ECAR data is " + testValue.ToString("0.##") + " mpH/min at measurement cycle " + testRate.ToString() + ", which is below the minimum acceptable baseline ECAR of " + _minECAR.ToString() + " mpH/min.";
                            break;
                        case "OCR:Baseline Test":
                            // The baseline messages quote the lower percentage field as the
                            // allowed ± difference.
                            DescriptionMessage =
                               "OCR data is " + testValue.ToString("0.##") + "% different compared to the group average in measurement cycle " + testRate.ToString() + ". The acceptable % difference is ±" + _OCRBaselinePrctMin.ToString() + "% of the group average. Standard Deviation criteria was not met.";
                            break;
                        case "ECAR:Baseline Test":
                            DescriptionMessage =
                              "ECAR data is " + testValue.ToString("0.##") + "% different compared to the group average in measurement cycle " + testRate.ToString() + ". The acceptable % difference is ±" + _ECARBaselinePrctMin.ToString() + "% of the group average. Standard Deviation criteria was not met.";
                            break;
                    }
                    lstErrorDescription.Add(DescriptionMessage);
                }
            }

            return lstErrorDescription;
        }
        /// <summary>
        /// Returns the measurement periods (RateOrTick) whose confidence is 0, in the order the
        /// well's QCResults enumerate, using the same choice of result source as the detail method.
        /// </summary>
        public override List<int> GetWellSubTestMeasErrorList(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            List<int> lstErrorDescription = new List<int>();
            List<IQCWellResult> results;
            if (testResults == null)
            {
                results = Results.GetWellsResults(SubTestName);
            }
            else
            {
                results = testResults.GetWellsResults(SubTestName);
            }
            foreach (KeyValuePair<int, QCResult> qcResult in results[WellIndex].QCResults)
            {
                var testRate = qcResult.Value.RateOrTick;
                var confidence = qcResult.Value.Confidence;

                if (confidence == 0)
                {
                    lstErrorDescription.Add(testRate);
                }
            }

            return lstErrorDescription;
        }

        /// <summary>
        /// Mirrors the error details, but selects confidences strictly between 0 and 1: 0.5 counts
        /// as a warning, while 0 (error) and 1 are excluded.
        /// </summary>
        public override List<string> GetWellSubTestWarningDetails(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            List<string> lstErrorDescription = new List<string>();
            string DescriptionMessage = "";
            List<IQCWellResult> results;
            if (testResults == null)
            {
                results = Results.GetWellsResults(SubTestName);
            }
            else
            {
                results = testResults.GetWellsResults(SubTestName);
            }
            foreach (KeyValuePair<int, QCResult> qcResult in results[WellIndex].QCResults)
            {
                var testValue = qcResult.Value.TestValue;
                var testRate = qcResult.Value.RateOrTick;
                var confidence = qcResult.Value.Confidence;

                if (confidence > 0 && confidence < 1)
                {
                    switch (SubTestName)
                    {
                        case "OCR:Range Test":
                            DescriptionMessage =
                                "OCR data is " + testValue.ToString("0.##") + " pmol/min at measurement cycle " + testRate.ToString() + ", which is below the minimum acceptable baseline OCR of " + _minOCR.ToString() + " pmol/min.";
                            break;
                        case "ECAR:Range Test":
                            DescriptionMessage =
                                "ECAR data is " + testValue.ToString("0.##") + " mpH/min at measurement cycle " + testRate.ToString() + ", which is below the minimum acceptable baseline ECAR of " + _minECAR.ToString() + " mpH/min.";
                            break;
                        case "OCR:Baseline Test":
                            DescriptionMessage =
                               "OCR data is " + testValue.ToString("0.##") + "% different compared to the group average in measurement cycle " + testRate.ToString() + ". The acceptable % difference is ±" + _OCRBaselinePrctMin.ToString() + "% of the group average. Standard Deviation criteria is very close to the error threshold.";
                            break;
                        case "ECAR:Baseline Test":
                            DescriptionMessage =
                              "ECAR data is " + testValue.ToString("0.##") + "% different compared to the group average in measurement cycle " + testRate.ToString() + ". The acceptable % difference is ±" + _ECARBaselinePrctMin.ToString() + "% of the group average. Standard Deviation criteria is very close to the error threshold.";
                            break;
                    }
                    lstErrorDescription.Add(DescriptionMessage);
                }
            }

            return lstErrorDescription;
        }
        /// <summary>
        /// Returns the measurement periods of the warning-range confidences (0 &lt; c &lt; 1) for
        /// one well, matching the entries that GetWellSubTestWarningDetails describes.
        /// </summary>
        public override List<int> GetWellSubTestMeasWarningList(string SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            List<int> lstErrorDescription = new List<int>();
            List<IQCWellResult> results;
            if (testResults == null)
            {
                results = Results.GetWellsResults(SubTestName);
            }
            else
            {
                results = testResults.GetWellsResults(SubTestName);
            }
            foreach (KeyValuePair<int, QCResult> qcResult in results[WellIndex].QCResults)
            {
                var tick = qcResult.Value.RateOrTick;
                var confidence = qcResult.Value.Confidence;

                if (confidence > 0 && confidence < 1)
                {
                    lstErrorDescription.Add(tick);
                }
            }

            return lstErrorDescription;
        }

        /// <summary>
        /// Builds chart series for one group: one list of points per group well, keyed by well
        /// index, plus key -1 holding the average of the other wells. Rate data types give one
        /// point per valid measurement period, and "O2" or "pH" give one point per level reading;
        /// the x value is minutes since the assay's T0.
        /// </summary>
        public override Dictionary<int, List<DataPoint>> GetDataFromTest(
            int GroupID, int SelectedWellIndex,
            string dataType, string subTestName,
            IDataQCTestResult results = null)
        {
            DataQCCalculator calc = TestCalculator;
            if (UseNormalization) calc = NormalizedTestCalculator;

            Dictionary<int, List<DataPoint>> data = new Dictionary<int, List<DataPoint>>();
            // Buckets the calculator's well data by measurement period, one bucket per period.
            IEnumerable<IGrouping<int, WellData>> groupRate = from mrate in calc.WellData
                                                              group mrate by mrate.MeasurementPeriod into ratebuckets
                                                              select ratebuckets;

            List<Well> lstWellIDs = AssayHelper.GetWellsForGroup(Assay as XfeAssay, GroupID);

            int firstRate = 0;
            // Rate indexes are zero-based here: 12 valid rates give lastRate 11, so measurement
            // periods 1 to 12 pass the range check below. firstTick and lastTick bound the level
            // data used for "O2" and "pH".
            int lastRate = AssayHelper.GetNumValidRate(TestCalculator.Assay) - 1;
            int firstTick = calc.Assay.AssayDataSet.RateSpans[firstRate].StartTickIndex;
            int lastTick = TestCalculator.Assay.AssayDataSet.RateSpans[lastRate].EndTickIndex;

            TimeSpan firstT = AssayHelper.GetT0(Assay as XfeAssay);
            int selectedMax = 0;

            if (dataType == DataQCTestBaseClass.OCRKey ||
                dataType == DataQCTestBaseClass.ECARKey ||
                dataType == DataQCTestBaseClass.PERKey)
            {
                foreach (var well in lstWellIDs)
                {
                    List<DataPoint> lstRates = new List<DataPoint>();
                    int wellIndex = well.RowIndex * calc.Assay.Plate.ColumnCount + well.ColumnIndex;
                    // Each bucket is indexed by well index, which relies on it holding one
                    // WellData per well in well-index order.
                    foreach (IList<WellData> rateWells in groupRate)
                    {
                        double testData = 0;
                        if (rateWells[wellIndex].MeasurementPeriod - 1 >= firstRate &&
                            rateWells[wellIndex].MeasurementPeriod - 1 <= lastRate)
                        {
                            int rateIndex = rateWells[wellIndex].MeasurementPeriod - 1;
                            int tickIndex1 = (Assay as XfeAssay).AssayDataSet.RateSpans[rateIndex].StartTickIndex;
                            int tickIndex2 = (Assay as XfeAssay).AssayDataSet.RateSpans[rateIndex].EndTickIndex;
                            // The point's time is taken at the middle tick of its rate span, using
                            // integer division: ticks 40 to 49 give (40 + 49) / 2 = 44.
                            int tickIndex = (tickIndex1 + tickIndex2) / 2;

                            TimeSpan currentT = (Assay as XfeAssay).AssayDataSet.PlateTickDataSets[tickIndex].TimeStamp;
                            TimeSpan deltaT = currentT - firstT;

                            switch (dataType)
                            {
                                case "OCR":
                                    testData = rateWells[wellIndex].OCR;
                                    break;
                                case "ECAR":
                                    testData = rateWells[wellIndex].ECAR;
                                    break;
                                case "PER":
                                    testData = rateWells[wellIndex].ECAR;
                                    break;
                            }
                            // Built in the same "type:subtest" form as the result names, so the
                            // confidence lookup below finds this subtest's stored values.
                            string testName = dataType + ":" + subTestName;
                            double conf = 1;
                            // Confidence is looked up only for OCR and ECAR; any other rate type
                            // keeps confidence 1.
                            if (dataType == DataQCTestBaseClass.OCRKey || dataType == DataQCTestBaseClass.ECARKey)
                            {
                                if (results == null)
                                {
                                    conf = Results.GetWellConfidence(testName, wellIndex,
                                        rateWells[wellIndex].MeasurementPeriod);
                                }
                                else
                                {
                                    conf = results.GetWellConfidence(testName, wellIndex,
                                        rateWells[wellIndex].MeasurementPeriod);
                                }
                            }

                            // Points from wells other than the selected one get confidence 20, so
                            // only the selected well's points carry its real result confidence. As
                            // a result, the nonzero-confidence filter in the averaging step below
                            // always admits the other wells.
                            if (SelectedWellIndex != wellIndex)
                            {
                                conf = 20;
                            }

                            DataPoint point = new DataPoint(wellIndex,
                                rateWells[wellIndex].MeasurementPeriod,
                                deltaT.TotalMinutes,
                                testData, 0, 0, conf);
                            lstRates.Add(point);
                        }
                    }

                    // The selected well's point count sets how many average points are built; if
                    // the selected well is not in the group this stays 0 and the average series is
                    // empty.
                    if (wellIndex == SelectedWellIndex) selectedMax = lstRates.Count;
                    data.Add(wellIndex, lstRates);
                }
            }

            // Level data ("O2" or "pH") is plotted tick by tick within the valid rate range, and
            // each tick is mapped to its rate span to find a confidence.
            if (dataType == DataQCTestBaseClass.O2Key || dataType == "pH")
            {
                foreach (var well in lstWellIDs)
                {
                    List<DataPoint> lstRates = new List<DataPoint>();
                    int rateIndex = -1;
                    int wellIndex = well.ColumnIndex + well.RowIndex * (Assay as XfeAssay).Plate.ColumnCount;

                    // Raw level readings come from TestCalculator, even when the rate branch above
                    // used the normalized calculator.
                    var levels = from ld in TestCalculator.Leveldata
                                 where ld.Well == wellIndex && ld.Tick >= firstTick && ld.Tick <= lastTick
                                 select ld;

                    foreach (var levelData in levels)
                    {
                        (Assay as XfeAssay).AssayDataSet.GetRateSpanIndexByTickIndex(levelData.Tick, out rateIndex);

                        string testName = "";

                        double testData = 0;
                        switch (dataType)
                        {
                            // O2 readings take their confidence from the OCR results, and pH
                            // readings from the ECAR results.
                            case "O2":
                                testData = levelData.O2;
                                testName = "OCR" + ":" + subTestName;
                                break;
                            case "pH":
                                testData = levelData.Ph;
                                testName = "ECAR" + ":" + subTestName;
                                break;
                        }

                        TimeSpan currentT = levelData.TimeStamp;
                        TimeSpan deltaT = currentT - firstT;

                        double conf = 1;
                        if (results == null)
                        {
                            conf = Results.GetWellConfidence(testName, levelData.Well, rateIndex + 1);
                        }
                        else
                        {
                            conf = results.GetWellConfidence(testName, levelData.Well, rateIndex + 1);
                        }

                        if (SelectedWellIndex != wellIndex)
                        {
                            conf = 20;
                        }

                        DataPoint point = new DataPoint(levelData.Well, rateIndex,
                            deltaT.TotalMinutes,
                            testData, 0, 0, conf);

                        lstRates.Add(point);
                    }

                    if (wellIndex == SelectedWellIndex) selectedMax = lstRates.Count;
                    data.Add(wellIndex, lstRates);
                }
            }

            // For each position of the selected well's series, averages Data2 over the other
            // wells. For example, others at 20, 24 and 28 give an average of 24. Each other well's
            // list must be at least selectedMax long, or key.Value[measIndex] throws.
            List<DataPoint> averagePoints = new List<DataPoint>();
            for (int measIndex = 0; measIndex < selectedMax; measIndex++)
            {
                double avgRate = 0;
                double standardDeviation = 0.0;
                double tempBaseline = data[SelectedWellIndex][measIndex].Data2;
                double tempTick = data[SelectedWellIndex][measIndex].Data1;
                double conf = 10;
                int rateIndex = data[SelectedWellIndex][measIndex].MeasurementPeriod;


                List<double> temprates = new List<double>();
                foreach (var key in data.Where(kvp => kvp.Key != SelectedWellIndex))
                {
                    if (key.Value[measIndex].DataConfidence != 0)
                    {
                        temprates.Add(key.Value[measIndex].Data2);
                        avgRate += key.Value[measIndex].Data2;
                    }
                }

                // With no other well to average, the point falls back to the selected well's own
                // value with confidence 0.5 and a standard deviation of 0; otherwise it gets
                // confidence 10.
                if (temprates.Count == 0)
                {
                    avgRate = tempBaseline;
                    conf = 0.5;
                }
                else
                {
                    avgRate = temprates.Average();
                    standardDeviation = MathExtensions.StandardDeviation(temprates);
                }


                DataPoint tempPoint = new DataPoint(-1, rateIndex, tempTick, avgRate, 0, standardDeviation, conf);
                averagePoints.Add(tempPoint);
            }

            // Key -1 cannot collide with a real well, because well indexes start at 0.
            data.Add(-1, averagePoints);
            return data;
        }
        #endregion

        #region Export Report

        /// <summary>
        /// Combined with the "RateQCTest." prefix in GetExportTemplate to form the template name.
        /// </summary>
        private static readonly string REPORT_TEMPLATE_FILE = "QCRateTestTemplate.xlsx";

        /// <summary>
        /// Returns the name of the report template id used for this test.
        /// If a test doesn't do any report export just return null
        /// </summary>
        /// <returns></returns>
        public override string GetExportTemplate()
        {
            // string.Format is given no placeholders, so it returns the concatenated name
            // unchanged: "RateQCTest.QCRateTestTemplate.xlsx".
            return string.Format("RateQCTest." + REPORT_TEMPLATE_FILE);
        }
        /// <summary>
        /// Does nothing without a workbook wrapper. The base writes its general section first, and
        /// then each threshold field goes to a named range, so the template must define every one
        /// of these names.
        /// </summary>
        public override void WriteTestGeneralInfo()
        {
            if (Xlsxwrapper == null) return;
            base.WriteTestGeneralInfo();

            Xlsxwrapper.SetValueForNamedRange("Minimum_OCR", _minOCR);
            Xlsxwrapper.SetValueForNamedRange("Minimum_ECAR", _minECAR);

            Xlsxwrapper.SetValueForNamedRange("Minimum_OCR_Baseline", _OCRBaselinePrctMin);
            Xlsxwrapper.SetValueForNamedRange("Maximum_OCR_Baseline", _OCRBaselinePrctMax);

            Xlsxwrapper.SetValueForNamedRange("Minimum_ECAR_Baseline", _ECARBaselinePrctMin);
            Xlsxwrapper.SetValueForNamedRange("Maximum_ECAR_Baseline", _ECARBaselinePrctMax);

            Xlsxwrapper.SetValueForNamedRange("OCR_Std_Dev_Parameter_1", _OCRStdDevBaselineP1);
            Xlsxwrapper.SetValueForNamedRange("OCR_Std_Dev_Parameter_2", _OCRStdDevBaselineP2);
            Xlsxwrapper.SetValueForNamedRange("OCR_Std_Dev_Parameter_3", _OCRStdDevBaselineP3);

            Xlsxwrapper.SetValueForNamedRange("ECAR_Std_Dev_Parameter_1", _ECARStdDevBaselineP1);
            Xlsxwrapper.SetValueForNamedRange("ECAR_Std_Dev_Parameter_2", _ECARStdDevBaselineP2);
            Xlsxwrapper.SetValueForNamedRange("ECAR_Std_Dev_Parameter_3", _ECARStdDevBaselineP3);
        }

        /// <summary>
        /// Writes the four result sections in a fixed order; each call returns the next free row,
        /// which the next call starts from, so the sections stack without overlapping.
        /// </summary>
        public override void WriteErrorsToReport()
        {
            if (Xlsxwrapper == null) return;
            uint nextRow = WriteSubTestToReport("OCR:Range Test");
            nextRow = WriteSubTestToReport("ECAR:Range Test", nextRow);
            nextRow = WriteSubTestToReport("OCR:Baseline Test", nextRow);
            nextRow = WriteSubTestToReport("ECAR:Baseline Test", nextRow);
        }
        /// <summary>
        /// Writes a title, skips a row, then a five-row grid with labels in column 1 and one column
        /// per well from column 2; three wells fill columns 2 to 4. The four data lists are read in
        /// parallel with WellIndexes and must be at least as long.
        /// </summary>
        private void WriteBaselineData(string ReportSheetName, string Title, List<int> WellIndexes, List<double> BaselineData, List<double> avgRateRange, List<double> zscores, List<double> stddev)
        {
            if (Xlsxwrapper == null) return;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[ReportSheetName].CurrentRow, Title, StyleMap["BOLD_STYLE"]);
            reportSheets[ReportSheetName].CurrentRow += 2;

            int currCol = 1;
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(currCol), reportSheets[ReportSheetName].CurrentRow, "Well:", StyleMap["GRID_TITLE_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(currCol), reportSheets[ReportSheetName].CurrentRow + 1, "Rate:", StyleMap["GRID_TITLE_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(currCol), reportSheets[ReportSheetName].CurrentRow + 2, "Average:", StyleMap["GRID_TITLE_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(currCol), reportSheets[ReportSheetName].CurrentRow + 3, "Std Dev:", StyleMap["GRID_TITLE_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(currCol), reportSheets[ReportSheetName].CurrentRow + 4, "ZScore:", StyleMap["GRID_TITLE_STYLE"]);

            currCol++;

            int i = 0;
            foreach (int wellIndex in WellIndexes)
            {
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(currCol), reportSheets[ReportSheetName].CurrentRow, GetWellName(wellIndex), StyleMap["GRID_STYLE"]);
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(currCol), reportSheets[ReportSheetName].CurrentRow + 1, BaselineData[i], StyleMap["GRID_STYLE"]);
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(currCol), reportSheets[ReportSheetName].CurrentRow + 2, avgRateRange[i], StyleMap["GRID_STYLE"]);
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(currCol), reportSheets[ReportSheetName].CurrentRow + 3, stddev[i], StyleMap["GRID_STYLE"]);
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(currCol), reportSheets[ReportSheetName].CurrentRow + 4, zscores[i], StyleMap["GRID_STYLE"]);

                currCol++;
                i++;
            }
            // Moves past the five grid rows plus one blank row, so the next block starts clear of
            // this one.
            reportSheets[ReportSheetName].CurrentRow += 6u;

        }

        /// <summary>
        /// Writes six label/value rows (worst well, difference, percent, standard deviation,
        /// threshold and status) in columns 1 and 2, advancing CurrentRow after each row. After the
        /// status row it advances once more to leave a blank line.
        /// </summary>
        private void WriteIBaselineAnalysis(string ReportSheetName, int worstWell, double diff, double prct, double stdDev, double stdDevLimit, bool error, bool warning)
        {
            if (Xlsxwrapper == null) return;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[ReportSheetName].CurrentRow, "Worst Well:", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(2), reportSheets[ReportSheetName].CurrentRow, GetWellName(worstWell), StyleMap["GRID_STYLE"]);
            reportSheets[ReportSheetName].CurrentRow++;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[ReportSheetName].CurrentRow, "Difference:", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(2), reportSheets[ReportSheetName].CurrentRow, diff, StyleMap["GRID_STYLE"]);
            reportSheets[ReportSheetName].CurrentRow++;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[ReportSheetName].CurrentRow, "%:", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(2), reportSheets[ReportSheetName].CurrentRow, prct, StyleMap["GRID_STYLE"]);
            reportSheets[ReportSheetName].CurrentRow++;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[ReportSheetName].CurrentRow, "StdDev:", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(2), reportSheets[ReportSheetName].CurrentRow, stdDev, StyleMap["GRID_STYLE"]);
            reportSheets[ReportSheetName].CurrentRow++;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[ReportSheetName].CurrentRow, "StdDev Threshold:", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(2), reportSheets[ReportSheetName].CurrentRow, stdDevLimit, StyleMap["GRID_STYLE"]);
            reportSheets[ReportSheetName].CurrentRow++;

            Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(1), reportSheets[ReportSheetName].CurrentRow, "Status:", StyleMap["BOLD_STYLE"]);
            if (!error && !warning)
            {
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(2), reportSheets[ReportSheetName].CurrentRow, "OK",
                    StyleMap["GRID_GOOD_STYLE"]);
            }

            if (!error && !warning)
            {
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(2), reportSheets[ReportSheetName].CurrentRow, "OK",
                    StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (error && !warning)
            {
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(2), reportSheets[ReportSheetName].CurrentRow, "Warning",
                    StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (!error && warning)
            {
                Xlsxwrapper.SetValue(ReportSheetName, OpenXMLUtil.ColumnNumberToLabel(2), reportSheets[ReportSheetName].CurrentRow, "Caution",
                    StyleMap["GRID_ABORT_STYLE"]);
            }
            reportSheets[ReportSheetName].CurrentRow++;
            reportSheets[ReportSheetName].CurrentRow++;
        }

        #endregion

    }
    #endregion
}
