using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataQCTestBase;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    public class DataQCExportTests
    {
        static AnalyteCalibration Statuses(params CalibrationQuality[] wells)
        {
            var calibration = new AnalyteCalibration();
            calibration.LedStatusValues.Add(new List<CalibrationQuality> { wells[0], wells[1] });
            calibration.LedStatusValues.Add(new List<CalibrationQuality> { wells[2], wells[3] });
            return calibration;
        }

        static string Text(SpreadsheetDocument document, string sheet, string reference)
        {
            string id = document.WorkbookPart.Workbook.Descendants<Sheet>().Single(s => s.Name == sheet).Id;
            Cell cell = ((WorksheetPart)document.WorkbookPart.GetPartById(id)).Worksheet.Descendants<Cell>().Single(c => c.CellReference == reference);
            return cell.CellValue.Text;
        }

        [Fact]
        public void ExportDataQC_WritesTheRunsFindingsIntoTheTemplate()
        {
            var harness = new DataQCHarness();
            var test = harness.Compose<CalibrationQCTest.CalibrationQCTest>();
            // A1 and A2 in a group, B1 a background well, B2 in no group; A1 fails its pH calibration.
            XfeAssay assay = DataQCHarness.Assay(2, 2, 2, 2, 1, 0);
            var good = CalibrationQuality.Good;
            assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"] = Statuses(good, good, good, good);
            assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"] = Statuses(CalibrationQuality.Bad, good, good, good);
            var calculator = new DataQCCalculator { Assay = assay };
            Assert.Equal(DataQCTestStatusChangeEventType.Error, harness.Run(test, assay, calculator, false));

            // As the data-QC pane hands them on: a copy of each test's results under its name, the tests from the program's list.
            var results = new DataQCTestResult();
            test.Results.CopyResults(results);
            var locator = new Mock<IAppAndInstrumentLocator>();
            locator.SetupGet(l => l.DataQCTests).Returns(new List<IDataQCTestInterface> { test });
            ((DataQCTestServiceProvider)harness.Provider).AppAndInstrumentLocator = locator.Object;
            assay.AssayDataSet.PlateTickDataSets.Add(new PlateTickDataSet());
            // The provider keeps the tests' settings in the program's data folder, which the installation makes.
            Directory.CreateDirectory(XfeSettings.DataDirectory);
            string file = Path.Combine(Path.GetTempPath(), "DataQCExport." + Guid.NewGuid().ToString("N") + ".xlsx");

            harness.Provider.ExportDataQC(file, assay, new Dictionary<string, IDataQCTestResult> { { test.TestName, results } }, false);

            using (var document = SpreadsheetDocument.Open(file, false))
            {
                const string report = "Data QC Report";
                Assert.Equal("qc.asyr", Text(document, report, "C1"));
                Assert.Equal("1", Text(document, report, "C3"));
                // The plate map (from A8): A1 under its group, B1 the background well.
                Assert.Equal("Group 2", Text(document, report, "B9"));
                Assert.Equal("BACKGROUND", Text(document, report, "B10"));
                // The results table (from A27): one row for A1's pH calibration error.
                Assert.Equal("A01", Text(document, report, "A27"));
                Assert.Equal("Group 2", Text(document, report, "B27"));
                Assert.Equal("Warning", Text(document, report, "E27"));
                Assert.Contains("pH", Text(document, report, "G27"));
            }
            File.Delete(file);
        }
    }
}
