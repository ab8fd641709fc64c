/*
 * A well-level QC test that checks every grouped, non-background well for a valid O2 and pH
 * calibration, built on the shared DataQCTestBaseClass. MEF composition triggers
 * OnImportsSatisfied, which sets the test's identity and registers one subtest covering both
 * analytes. InitializeTest rejects unsuitable assays before any run. DoTest writes a per-analyte
 * calibration status grid to the spreadsheet when a writer exists, then records each failing well
 * and collects its label into BadO2Wells or BadpHWells. WriteErrorsToReport later writes those
 * label lists out, so it only reflects a run after DoTest. The remaining overrides read stored
 * results back as messages, flags and chart points.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using DataQCTestBase;
using MIRONO.Infrastructure;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using SubTestType = MIRONO.Infrastructure.Interfaces.Services.SubTestType;
using XfeAssay = MIRONO.Client.Domain.Assay.XfeAssay;

namespace CalibrationQCTest
{
    /// <summary>
    /// MEF discovers the class through this export and, because of
    /// IPartImportsSatisfiedNotification, calls OnImportsSatisfied once composition is done; all
    /// setup lives there rather than in a constructor.
    /// </summary>
    [Export(typeof(MIRONO.Infrastructure.Interfaces.Services.IDataQCTestInterface))]
    public class CalibrationQCTest : DataQCTestBaseClass, MIRONO.Infrastructure.Interfaces.Services.IDataQCTestInterface, IPartImportsSatisfiedNotification
    {
        public static readonly string CALIBRATION_SUBTEST = "Calibration";
        /// <summary>
        /// Holds the failing O2 well labels joined by "; ", for example "A1; B3". DoTest resets it
        /// on every run and WriteErrorsToReport reads it.
        /// </summary>
        private string BadO2Wells = "";
        private string BadpHWells = "";
        /// <summary>
        /// Combined with the namespace prefix in GetExportTemplate to form the resource name.
        /// </summary>
        private static readonly string REPORT_TEMPLATE_FILE = "QCCalibrationTestTemplate.xlsx";
        public void OnImportsSatisfied()
        {
            Id = new Guid("{FB0CDADB-5BB0-45D0-97BD-A96E597CE390}");
            Version = 1.8;
            TestAssayVersion = 1.0;
            Name = "Calibration Test";
            Priority = 1;
            Description = "This test will make sure all wells have a valid calibration for O2 and pH";

            SubTestsNames.Add("O2Calibration");
            SubTestsNames.Add("pHCalibration");

            List<string> analytes = new List<string>();
            analytes.Add(O2Key);
            analytes.Add(pHKey);

            // One well-type subtest holds results for both analytes, so each failing well is
            // recorded under the same subtest name with an analyte key.
            AddSubTest(CALIBRATION_SUBTEST, SubTestType.Well, analytes, false);

            SetSubTestErrorDescription(CALIBRATION_SUBTEST, O2Key, "This well failed O2 calibration.");
            SetSubTestErrorDescription(CALIBRATION_SUBTEST, pHKey, "This well failed pH calibration.");

            // These warning texts are kept short, while the detail strings for errors come from
            // GetWellSubTestErrorDetails.
            SetSubTestWarningDescription(CALIBRATION_SUBTEST, O2Key, "O2 : -");
            SetSubTestWarningDescription(CALIBRATION_SUBTEST, pHKey, "pH : -");
        }
        public override void ResetTest()
        {
            base.ResetTest();
        }

        public override bool InitializeTest(MIRONO.Infrastructure.Interfaces.IXfeAssay Assay, bool reset = true, bool doExport = false)
        {
            // The base setup must succeed first. Each check below sets InitError and returns false
            // at the first failure, so only one reason is reported.
            if (!base.InitializeTest(Assay, reset, doExport))
                return false;
            if (AssayHelper.IsHypoxiaAssay(Assay as XfeAssay))
            {
                InitError = HYPOXIA_ASSAY;
                return false;
            }

            // The comparison is exact, so any pressure other than 760.0, even 759.99, rejects the
            // assay.
            if ((Assay as XfeAssay).AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure != 760.0)
            {
                InitError = INVALID_PRESSURE;
                return false;
            }

            double testAssayVersionStamp = GetAssayVersionStamp();
            // The temperature is only checked when the assay version stamp is 5.0 or higher. The
            // tolerance is 0.1, so 37.05 passes and 37.2 fails.
            if (testAssayVersionStamp >= 5.0)
            {
                if (Math.Abs((Assay as XfeAssay).AssayDataSet.EnvironmentDataModifiers.Temperature - 37.0) > 0.1)
                {
                    InitError = INVALID_TEMPERATURE;
                    return false;
                }
            }

            // The plate type is read from the barcode, and type "B" plates are refused.
            if (BarcodeDecoder.GetPlateType(Assay.PlateBarcode) == "B")
            {
                InitError = INVALID_PLATE_TYPE;
                return false;
            }
            return true;
        }

        public override void DoTest(object Data)
        {
            // A true return from BeginTest ends the run at once with an Error result, before
            // anything is written.
            if (BeginTest(Data))
            {
                CompleteTest(MIRONO.Infrastructure.Diagnostics.TestResult.Error);
                return;
            }

            // The spreadsheet grids are written before the per-well checks. The call does nothing
            // when no workbook writer is present.
            WriteCalibrationData(CalculationType.O2Channel);
            WriteCalibrationData(CalculationType.pHChannel);

            var assayDataSet = (Assay as XfeAssay).AssayDataSet;
            var O2Calibration = assayDataSet.AnalyteCalibrationsByAnalyteName[O2Key];
            var pHCalibration = assayDataSet.AnalyteCalibrationsByAnalyteName[pHKey];

            // These are cleared so that repeated runs on the same instance do not pile up labels.
            BadO2Wells = "";
            BadpHWells = "";

            foreach (var well in (Assay as XfeAssay).Plate.Wells)
            {
                // Background wells and wells with no parent group are skipped, so they can never
                // fail this test.
                if (!well.IsBackground && well.ParentGroup != null)
                {
                    // The index is row-major. With 12 columns, row 1 and column 2 give 1*12+2 =
                    // 14.
                    int wellIndex = well.RowIndex * TestCalculator.Assay.Plate.ColumnCount + well.ColumnIndex;
                    // The row index becomes a letter and the column becomes 1-based, so row 1 and
                    // column 2 give "B3".
                    string wellLabel = ((char)('A' + well.RowIndex)).ToString() + (well.ColumnIndex + 1).ToString();

                    if (!AssayHelper.ValidateCalibration(Assay as XfeAssay, O2Key, wellIndex))
                    {
                        // A failing well is stored with zero values. A true return from
                        // SetTestValue ends the run with Error, which leaves the later wells
                        // unchecked and the label lists partial.
                        if (SetTestValue(CALIBRATION_SUBTEST, O2Key, wellIndex, 0, 0, 0, "", false))
                        {
                            CompleteTest(MIRONO.Infrastructure.Diagnostics.TestResult.Error);
                            return;
                        }
                        // The separator is added only between entries, so a single failure gives
                        // just "B3".
                        if (BadO2Wells.Length > 0)
                            BadO2Wells += "; ";

                        BadO2Wells += wellLabel;
                    }

                    if (!AssayHelper.ValidateCalibration(Assay as XfeAssay, pHKey, wellIndex))
                    {
                        if (SetTestValue(CALIBRATION_SUBTEST, pHKey, wellIndex, 0, 0, 0, "", false))
                        {
                            CompleteTest(MIRONO.Infrastructure.Diagnostics.TestResult.Error);
                            return;
                        }
                        if (BadpHWells.Length > 0)
                            BadpHWells += "; ";

                        BadpHWells += wellLabel;
                    }
                }
            }
            // The test passes only when the base class counts no error wells that are still not
            // ignored.
            CompleteTest(NumErrorWellsNotIgnored == 0 ? MIRONO.Infrastructure.Diagnostics.TestResult.Passed : MIRONO.Infrastructure.Diagnostics.TestResult.Error);
        }

        public override System.Collections.Generic.List<string> GetWellSubTestErrorDetails( string SubTestName, int WellIndex, MIRONO.Infrastructure.Interfaces.Services.IDataQCTestResult testResults = null)
        {
            List<string> outList = new List<string>();

            string error = "";
            List<MIRONO.Infrastructure.Interfaces.Services.IQCWellResult> results;
            // With no results passed in, the method reads this instance's own stored results, and
            // otherwise it reads the given ones. The same pattern recurs in the three methods
            // below.
            if (testResults == null)
                results = this.Results.GetWellsResults(SubTestName);
            else
                results = testResults.GetWellsResults(SubTestName);

            // Each QC result entry with zero confidence adds one message. For a subtest name other
            // than the two cases, the string keeps its previous value, which is empty on the first
            // match.
            foreach (var well in results[WellIndex].QCResults)
            {
                if (well.Value.Confidence == 0)
                {
                    switch (SubTestName)
                    {
                        case "O2:Calibration":
                            {
                                error = "O2 Target calibration emission was not reached for this well. This well is excluded from any group calculations.";
                                break;
                            }
                        case "pH:Calibration":
                            {
                                error = "pH Target calibration emission was not reached for this well. This well is excluded from any group calculations.";
                                break;
                            }
                    }
                    outList.Add(error);
                }
            }

            return outList;
        }
        public override List<int> GetWellSubTestMeasErrorList(string SubTestName, int WellIndex, MIRONO.Infrastructure.Interfaces.Services.IDataQCTestResult testResults = null)
        {
            List<int> outList = new List<int>();
            List<MIRONO.Infrastructure.Interfaces.Services.IQCWellResult> results;
            if (testResults == null)
                results = this.Results.GetWellsResults(SubTestName);
            else
                results = testResults.GetWellsResults(SubTestName);

            foreach (var well in results[WellIndex].QCResults)
            {
                if (well.Value.Confidence == 0)
                {
                    // One -1 is added per zero-confidence entry, so for the same inputs this list
                    // has as many items as GetWellSubTestErrorDetails returns.
                    outList.Add(-1);
                }
            }

            return outList;
        }
        public override List<string> GetWellSubTestWarningDetails( string SubTestName, int WellIndex, MIRONO.Infrastructure.Interfaces.Services.IDataQCTestResult testResults = null)
        {
            List<string> outList = new List<string>();
          
            string warning = "";
            List<MIRONO.Infrastructure.Interfaces.Services.IQCWellResult> results;
            if (testResults == null)
                results = this.Results.GetWellsResults(SubTestName);
            else
                results = testResults.GetWellsResults(SubTestName);

            foreach (var well in results[WellIndex].QCResults)
            {
                double confidence = well.Value.Confidence;

                // Confidence strictly between 0 and 1 counts as a warning. Both known subtest
                // names produce an empty warning string.
                if (confidence > 0 && confidence < 1)
                {
                    switch (SubTestName)
                    {
                        case "O2:Calibration":
                            {
                                warning = "";
                                break;
                            }
                        case "pH:Calibration":
                            {
                                warning = "";
                                break;
                            }
                    }
                    outList.Add(warning);
                }
            }
            return outList;
        }
        public override List<int> GetWellSubTestMeasWarningList(string SubTestName, int WellIndex, MIRONO.Infrastructure.Interfaces.Services.IDataQCTestResult testResults = null)
        {
            List<int> outList = new List<int>();
            List<MIRONO.Infrastructure.Interfaces.Services.IQCWellResult> results;
            if (testResults == null)
                results = this.Results.GetWellsResults(SubTestName);
            else
                results = testResults.GetWellsResults(SubTestName);

            foreach (var well in results[WellIndex].QCResults)
            {
                double confidence = well.Value.Confidence;

                if (confidence > 0 && confidence < 1)
                {
                    // This mirrors GetWellSubTestWarningDetails, with one -1 for each entry in the
                    // open 0–1 range.
                    outList.Add(-1);
                }
            }
            return outList;
        }

        /// <summary>
        /// Builds one list of data points for each well in the group, keyed by the row-major well
        /// index, from the calculator's level data.
        /// </summary>
        public override Dictionary<int, List<MIRONO.Client.Domain.Assay.Data.DataPoint>> GetDataFromTest( int GroupID, int SelectedWellIndex, string dataType, string subTestName, MIRONO.Infrastructure.Interfaces.Services.IDataQCTestResult results = null)
        {
            Dictionary<int, List<MIRONO.Client.Domain.Assay.Data.DataPoint>> outObj = new Dictionary<int, List<MIRONO.Client.Domain.Assay.Data.DataPoint>>();

            // Point times are given in minutes relative to the assay's T0.
            TimeSpan start = AssayHelper.GetT0(Assay as XfeAssay);

            var wells = AssayHelper.GetWellsForGroup(Assay as XfeAssay, GroupID);

            foreach (var well in wells)
            {
                List<MIRONO.Client.Domain.Assay.Data.DataPoint> signalDataPoints = new List<MIRONO.Client.Domain.Assay.Data.DataPoint>();
                int rateSpanIndex = -1;
                int wellIndex = well.ColumnIndex + well.RowIndex * (Assay as XfeAssay).Plate.ColumnCount;

                foreach (LevelData lookat in TestCalculator.Leveldata.Where(ld => ld.Well == wellIndex))
                {
                    (Assay as XfeAssay).AssayDataSet.GetRateSpanIndexByTickIndex(lookat.Tick, out int tempRateSpanIndex);
                    rateSpanIndex = tempRateSpanIndex;
                    double val = 0.0;

                    // A dataType other than "O2" or "pH" leaves every value at 0.0.
                    switch (dataType)
                    {
                        case "O2":
                            {
                                val = lookat.O2;
                                break;
                            }
                        case "pH":
                            {
                                val = lookat.Ph;
                                break;
                            }
                    }

                    TimeSpan relativeTime = (lookat.TimeStamp - start);

                    // With dataType "O2" and subTestName "Calibration", the stored confidence is
                    // looked up under "O2:Calibration".
                    string curSubTestName = dataType + ":" + subTestName;
                    double confidence = 1;
                    if (results == null)
                        confidence = this.Results.GetWellConfidence(curSubTestName, lookat.Well);
                    else
                        confidence = results.GetWellConfidence(curSubTestName, lookat.Well);

                    // Wells other than the selected one get a fixed confidence of 20 in place of
                    // their stored value.
                    if (SelectedWellIndex != wellIndex)
                        confidence = 20;

                    MIRONO.Client.Domain.Assay.Data.DataPoint dp = new MIRONO.Client.Domain.Assay.Data.DataPoint(lookat.Well, rateSpanIndex, relativeTime.TotalMinutes, val, 0, 0, confidence, "", true, false);

                    signalDataPoints.Add(dp);
                }
                outObj.Add(wellIndex, signalDataPoints);
            }
            return outObj;
        }
        public override string GetExportTemplate()
        {
            // This gives "CalibrationQCTest.QCCalibrationTestTemplate.xlsx".
            return "CalibrationQCTest." + REPORT_TEMPLATE_FILE;
        }

        protected void WriteCalibrationData(CalculationType analyte)
        {
            if (Xlsxwrapper == null)
                return;

            // The enum name is used as the calibration dictionary key, and its upper-case form as
            // the range prefix. For example, O2Channel looks up "O2Channel" and draws at
            // "O2CHANNEL_CALIBRATION_STATUS". Nothing is written when the key is absent.
            var analyteName = analyte.ToString();
            var channelName = analyteName.ToUpper();

            var dict = (Assay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName;

            if (dict != null && dict.ContainsKey(analyteName))
            {
                var analyteCalibration = dict[analyteName];

                var definedName = Xlsxwrapper.GetDefinedNameByKey(channelName + "_CALIBRATION_STATUS");

                DrawWellplateHeadersAt(channelName + "_CALIBRATION_STATUS");

                if (analyteCalibration != null)
                {
                    // The loops are 1-based for the sheet, while LedStatusValues is indexed from
                    // zero. The grid starts at column number c+2 and row r+3, so well r=1, c=1
                    // lands in column 3, row 4.
                    for (uint r = 1; r <= (Assay as XfeAssay).Plate.RowCount; r++)
                    {

                        for (int c = 1; c <= (Assay as XfeAssay).Plate.ColumnCount; c++)
                        {
                            int RIndex = (int)r - 1;
                            int CIndex = c - 1;

                            // Any status other than Good, whatever its kind, is written as "Bad"
                            // with the error style.
                            if (analyteCalibration.LedStatusValues[RIndex][CIndex] == MIRONO.Client.Domain.CalibrationQuality.Good)
                            {
                                Xlsxwrapper.SetValue(definedName.SheetName, OpenXMLUtil.ColumnNumberToLabel(c + 2), r + 3, "Good", StyleMap["GRID_GOOD_STYLE"]);

                            }
                            else
                            {
                                Xlsxwrapper.SetValue(definedName.SheetName, OpenXMLUtil.ColumnNumberToLabel(c + 2), r + 3, "Bad", StyleMap["GRID_ERROR_STYLE"]);
                            }
                        }
                    }
                }
            }
        }

        public override void WriteErrorsToReport()
        {
            if (Xlsxwrapper == null)
                return;

            // When no well failed, the lists are empty strings, so the named ranges are written
            // blank.
            Xlsxwrapper.SetValueForNamedRange("O2_Calibration_Errors", BadO2Wells);
            Xlsxwrapper.SetValueForNamedRange("pH_Calibration_Errors", BadpHWells);
        }
    }
}
