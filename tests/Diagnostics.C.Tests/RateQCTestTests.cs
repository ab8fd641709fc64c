using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DataQCTestBase;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MIRONO.Infrastructure;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;
using Rate = RateQCTest.RateQCTest;

namespace Diagnostics.Tests
{
    public class RateQCTestTests
    {
        readonly DataQCHarness harness = new DataQCHarness();
        readonly Rate test;
        // A1 is a background well; A2, B1 and B2 are the group charted, over two rates of three ticks.
        readonly XfeAssay assay = QCData.Ticks(DataQCHarness.Assay(2, 2, 1, 2, 2, 2), 2, 3);
        readonly DataQCCalculator calculator;

        public RateQCTestTests()
        {
            test = harness.Compose<Rate>();
            calculator = QCData.Levels(assay, new Dictionary<int, double[]>());
            QCData.Rates(calculator, new[] { 5.0, 100, 120, 140 }, new[] { 5.0, 90, 100, 130 });
        }

        [Fact]
        public void Run_ChartsAWellsRatesAgainstTheOthersOfItsGroup()
        {
            // Every grouped well is within the minimums (the background well A1, under them, is not tested): it passes.
            Assert.Equal(DataQCTestStatusChangeEventType.Finished, harness.Run(test, assay, calculator));
            Assert.Equal(0, test.NumBadWells);

            Dictionary<int, List<DataPoint>> ocr = test.GetDataFromTest(2, 1, "OCR", Rate.RANGE_SUBTEST);
            Assert.Equal(new[] { -1, 1, 2, 3 }, ocr.Keys.OrderBy(k => k));
            Assert.Equal(new[] { 100.0, 90 }, ocr[1].Select(p => p.Data2));
            // Each rate at the middle tick of its span: ticks 1 and 4, 1 and 4 minutes after the first.
            Assert.Equal(new[] { 1.0, 4 }, ocr[1].Select(p => p.Data1));
            Assert.Equal(new[] { 1, 2 }, ocr[1].Select(p => p.MeasurementPeriod));
            Assert.Equal(new[] { 1.0, 1 }, ocr[1].Select(p => p.DataConfidence));
            Assert.Equal(new[] { 130.0, 115 }, ocr[-1].Select(p => p.Data2));
            Assert.Equal(MIRONO.Infrastructure.Helpers.MathExtensions.StandardDeviation(new List<double> { 120, 140 }), ocr[-1][0].DataError2, 9);
            Assert.Equal(new[] { 10.0, 9 }, test.GetDataFromTest(2, 1, "ECAR", Rate.RANGE_SUBTEST)[1].Select(p => p.Data2));
        }

        [Fact]
        public void Run_FailsTheRangeTestForAGroupedWellUnderTheMinimum()
        {
            // A2's OCR of the second cycle, under the minimum of 13 pmol/min of an XFe plate.
            calculator.WellData.Single(d => d.WellIndex == 1 && d.MeasurementPeriod == 2).OCR = 9.5;
            Assert.Equal(DataQCTestStatusChangeEventType.Failed, harness.Run(test, assay, calculator));

            Assert.Equal(new List<string> { "OCR data is 9.5 pmol/min at measurement cycle 2, which is below the minimum acceptable baseline OCR of 13 pmol/min." },
                test.GetWellSubTestErrorDetails(Rate.RANGE_SUBTEST, "OCR", 1));
            Assert.Equal(new List<int> { 2 }, test.GetWellSubTestMeasErrorList(Rate.RANGE_SUBTEST, "OCR", 1));
            Assert.Equal(new[] { 1.0, 0 }, test.GetDataFromTest(2, 1, "OCR", Rate.RANGE_SUBTEST)[1].Select(p => p.DataConfidence));
            Assert.Equal(1, test.NumBadWells);
        }

        [Fact]
        public void InitializeTest_SetsTheMinimumsByPlateAndRefusesAKitAssay()
        {
            assay.AssayType = AssayType.KitAssay;
            Assert.False(test.InitializeTest(assay));
            Assert.Equal(DataQCTestBaseClass.INVALID_ASSAY_TYPE, test.InitError);

            assay.AssayType = AssayType.Experimental;
            assay.PlateBarcode = "S1234567890K";
            Assert.True(test.InitializeTest(assay));
            Assert.Equal(500.0, test.GetParameter("MinimumOCR").Value);
            Assert.Equal(5.5, test.GetParameter("MinimumECAR").Value);

            // Outside the XFe96 (DX) the fixed configuration keeps the minimums of an S plate.
            test.FixConfiguration();
            Assert.Equal(500.0, test.GetParameter("MinimumOCR").Value);
            Assert.Equal(5.5, test.GetParameter("MinimumECAR").Value);
        }

        [Fact]
        public void Run_WithExportOn_WritesTheTestsFiguresInTheNamedCellsOfItsReport()
        {
            harness.Run(test, assay, calculator, export: true);

            // The report lies two levels above the program's data folder, under _sh/Tests; it is complete once
            // the test has closed it.
            string report = Path.Combine(new DirectoryInfo(XfeSettings.ApplicationDataFolder).Parent.Parent.FullName, "_sh", "Tests", "QC_Rate Test_qc.xlsx");
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try { using (File.Open(report, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return true; }
                catch (IOException) { return false; }
            }, DiagnosticHarness.Timeout));

            using (SpreadsheetDocument document = SpreadsheetDocument.Open(report, false))
            {
                Assert.Equal("qc", Named(document, "FILE_NAME", 0).CellValue.Text);
                Assert.Equal(DateTime.Today, DateTime.FromOADate(double.Parse(Named(document, "TEST_DATE", 0).CellValue.Text, CultureInfo.InvariantCulture)).Date);
                Assert.Equal("1.19", Named(document, "TEST_VERSION", 2).CellValue.Text);
                Assert.Equal("13", Named(document, "Minimum_OCR", 0).CellValue.Text);
                Assert.Equal("3", Named(document, "Minimum_ECAR", 0).CellValue.Text);
                // The subtests are listed from OUTPUTPLACE on, in the template's bold style.
                Cell subtest = Named(document, "OUTPUTPLACE", 0);
                Assert.Equal("OCR:Range Test", subtest.CellValue.Text);
                Assert.Equal(Named(document, "BOLD_STYLE", 0).StyleIndex.Value, subtest.StyleIndex.Value);
            }
        }

        /// <summary>The cell a defined name of the workbook points at, or one that many columns right of it.</summary>
        static Cell Named(SpreadsheetDocument document, string name, int columnsRight)
        {
            string[] reference = document.WorkbookPart.Workbook.DefinedNames.Elements<DefinedName>().Single(n => n.Name == name).Text.Split('!');
            Sheet sheet = document.WorkbookPart.Workbook.Sheets.Elements<Sheet>().Single(s => s.Name == reference[0].Trim('\''));
            string[] cell = reference[1].Split('$');
            string at = OpenXMLUtil.ColumnNumberToLabel(OpenXMLUtil.ColumnLabelToNumber(cell[1]) + columnsRight) + cell[2];
            return ((WorksheetPart)document.WorkbookPart.GetPartById(sheet.Id)).Worksheet.Descendants<Cell>().Single(c => c.CellReference == at);
        }
    }
}
