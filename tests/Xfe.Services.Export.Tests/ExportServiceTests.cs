/*
 * Drives the export service end to end. Each test builds its own ExportProgram, exports the assay
 * from Make() under an ExportId to a file in the program's root, and reads the result back: an
 * Excel workbook through Workbook, or a GraphPad project as XML in the Prism namespace. Expected
 * values are worked from TestAssay's slopes, pH drops and well count, so a change there moves them
 * all. Other tests cover refusals: unknown ids, undeployed or versionless templates, unsupported
 * well counts and exporter-less types. The rest cover adding and deleting exports, lot validity,
 * TIFF copies and a calculator reply that arrives late.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;
using Xunit;
using static Xfe.Services.Export.Tests.TestAssay;

namespace Xfe.Services.Export.Tests
{
    /// <summary>The export jobs through the exported IXfeExportService, with the calculation service computing the rates.</summary>
    public class ExportServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this registration runs before every test,
        /// as well as inside each ExportProgram.
        /// </summary>
        public ExportServiceTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        /// <summary>The namespace of the GraphPad project the shipped templates hold.</summary>
        private static readonly XNamespace P = "http://graphpad.com/prism/Prism.htm";

        /// <summary>
        /// Finds the one table and the one group column by title, so a missing or doubled title
        /// fails the test. It returns each subcolumn's values; for ECAR Control that is three
        /// arrays, one per well, each holding the well's two rates.
        /// </summary>
        private static List<double[]> Subcolumns(XDocument project, string table, string group) =>
            project.Descendants(P + "Table").Single(t => t.Element(P + "Title").Value == table)
                .Elements(P + "YColumn").Single(c => c.Element(P + "Title").Value == group)
                .Elements(P + "Subcolumn").Select(s => s.Elements(P + "d").Select(d => double.Parse(d.Value)).ToArray()).ToList();

        /// <summary>
        /// Gives one "guid name" string per ReportGenerator element, in file order, which the tests
        /// compare as a sequence.
        /// </summary>
        private static IEnumerable<string> Manifest(ExportProgram program) =>
            XDocument.Load(Path.Combine(program.Root, "ReportGeneratorManifest.xml")).Descendants("ReportGenerator")
                .Select(g => g.Attribute("guid").Value + " " + g.Attribute("name").Value);

        [Fact]
        public void ExcelExportWritesTheAssayAndItsRatesAndLevelsIntoTheTemplate()
        {
            using (var program = new ExportProgram())
            {
                string file = program.Output("assay.xlsx");
                program.Export.ExportAssay(Make(), file, false, false, ExportId: ExportProgram.ExcelId);

                using (var book = new Workbook(file))
                {
                    Assert.Equal("Export <test>", book["Assay Configuration", "B4"]);
                    Assert.Equal("Flux", book["Assay Configuration", "B5"]);

                    // One row per well and rate; OCR and ECAR are the hand-worked slopes times the rate number.
                    List<Dictionary<string, string>> rates = book.Rows("Rate", 5);
                    Assert.Equal(2 * Wells, rates.Count);
                    foreach (var row in rates)
                    {
                        // Column C holds the well, for example "C01". Its row letter gives the
                        // index, 'C' minus 'A' = 2. With the wells in a single column, index 0 is
                        // background, 1 to 3 are control and 4 to 7 are treated.
                        int well = row["C"][0] - 'A';
                        int rate = int.Parse(row["A"]);
                        Assert.Equal(well == 0 ? "Background" : well < 4 ? "Control" : "Treated", row["D"]);
                        // The expected OCR for well 2 at rate 2 is O2Slope[2] times 2 times
                        // OcrPerMmHgPerMinute. The last argument rounds both sides to 4 decimals
                        // before comparing.
                        Assert.Equal(O2Slope[well] * rate * OcrPerMmHgPerMinute, double.Parse(row["E"]), 4);
                        Assert.Equal(MilliPhSlope[well] * rate, double.Parse(row["F"]), 6);
                    }

                    // One row per tick and well from the first rate on; pH is 7.4 less the milli-pH drop.
                    List<Dictionary<string, string>> levels = book.Rows("Level", 5);
                    Assert.Equal(10 * Wells, levels.Count);
                    // Single fails unless exactly one row carries tick 7 of well C01; column A
                    // names the rate that tick belongs to.
                    Dictionary<string, string> tick7WellC = levels.Single(r => r["B"] == "7" && r["C"] == "C01");
                    Assert.Equal("2", tick7WellC["A"]);
                    Assert.Equal(7.4 - MilliPhDrop(2, 7) / 1000, double.Parse(tick7WellC["P"]), 6);

                    // The calibration sheet holds each well's LED value under the plate's row letters.
                    Assert.Equal("H", book["O2 Calibration", "A11"]);
                    // A11 holds H, the last of the eight row letters, and B11 holds its LED value
                    // as text.
                    Assert.Equal("107", book["O2 Calibration", "B11"]);

                    // Without normalization values or baseline rates the normalized and baselined sheets are hidden.
                    Assert.False(book.IsHidden("Rate"));
                    Assert.True(book.IsHidden("Normalized Rate"));
                    Assert.True(book.IsHidden("Baselined Rate (Groups)"));
                    // The styles sheet, which holds the template version in E1, is hidden as well.
                    Assert.True(book.IsHidden("styles"));
                }
            }
        }

        [Fact]
        public void WithoutAnErrorTypeTheRatePlatesSheetHasOnlyTheOcrAndEcarGroupTables()
        {
            using (var program = new ExportProgram())
            {
                string file = program.Output("plates.xlsx");
                program.Export.ExportAssay(Make(), file, false, false, ExportId: ExportProgram.ExcelId);

                using (var book = new Workbook(file))
                {
                    // Counts the rows whose column A reads "Measurement:", one per group table.
                    // TryGetValue skips rows that have no cell in column A.
                    Assert.Equal(2, book.Rows("Rate (Plates)", 1).Count(r => r.TryGetValue("A", out string a) && a == "Measurement:"));
                }
            }
        }

        [Fact]
        public void AReplyThatComesAfterItsWaitTimedOutDoesNotReleaseTheNextWait()
        {
            // The O2 levels come only when the pH levels are asked for, after their own wait (30 s) has timed out; the pH
            // levels then take ten seconds, well within their wait.
            Action lateO2 = null;
            var o2Computed = new ManualResetEventSlim();
            using (var program = new ExportProgram(reply: (calculator, callback) =>
            {
                // The O2 calculator's reply is held back: its callback only stores the forwarding
                // call and signals, so the service's O2 wait runs out.
                if (calculator.DataType == CalculationType.O2)
                {
                    return (data, error) => { lateO2 = () => callback(data, error); o2Computed.Set(); };
                }
                // This runs when the service calls the pH calculator's GetData, before the call
                // proceeds. The O2 reply therefore lands just as the pH wait begins, and the pH
                // reply follows ten seconds later.
                if (calculator.DataType == CalculationType.pH)
                {
                    o2Computed.Wait();
                    lateO2();
                    return (data, error) => { Thread.Sleep(10000); callback(data, error); };
                }
                // Every other calculator replies unchanged.
                return callback;
            }))
            {
                string file = program.Output("late.xlsx");
                program.Export.ExportAssay(Make(), file, false, false, ExportId: ExportProgram.ExcelId);

                using (var book = new Workbook(file))
                {
                    Dictionary<string, string> tick7WellC = book.Rows("Level", 5).Single(r => r["B"] == "7" && r["C"] == "C01");
                    // The level must be the pH computed after the late O2 reply, which shows that
                    // reply did not end the pH wait.
                    Assert.Equal(7.4 - MilliPhDrop(2, 7) / 1000, double.Parse(tick7WellC["P"]), 6);
                }
            }
        }

        [Fact]
        public void ExcelExportListsEachContentOfAPortOnItsOwnRowOfTheGroupsStrategy()
        {
            using (var program = new ExportProgram())
            {
                string file = program.Output("ports.xlsx");
                XfeAssay assay = Make();
                var port = new PortInjection(PortLocations.A);
                port.PortContents.Add(new PortContent { PortContentName = "Oligo" });
                port.PortContents.Add(new PortContent { PortContentName = "FCCP" });
                // The nested initializer adds port to the Injections collection the condition
                // already creates. Groups[1] is the group the Protocol sheet lists as Control.
                assay.Groups[1].InjectionCondition = new InjectionCondition { ConditionName = "Inject", Injections = { port } };
                program.Export.ExportAssay(assay, file, false, false, ExportId: ExportProgram.ExcelId);

                using (var book = new Workbook(file))
                {
                    Dictionary<string, string>[] rows = book.Rows("Protocol", 1).ToArray();
                    // FindIndex returns -1 if no row reads Control; indexing rows with -1 then
                    // throws and fails the test.
                    int control = Array.FindIndex(rows, r => r.ContainsKey("A") && r["A"] == "Control");
                    Assert.Equal("Oligo", rows[control]["C"]);
                    Assert.Equal("FCCP", rows[control + 1]["C"]);
                }
            }
        }

        [Fact]
        public void GraphPadExportWritesOneReplicateColumnPerWellOfEachGroup()
        {
            using (var program = new ExportProgram())
            {
                string file = program.Output("assay.pzfx");
                program.Export.ExportAssay(Make(), file, false, false, ExportId: ExportProgram.GraphPadId);

                XDocument project = XDocument.Load(file);
                // Constant fails through Single unless exactly one constant has the name.
                string Constant(string name) => project.Descendants(P + "Constant").Single(c => c.Element(P + "Name").Value == name).Element(P + "Value").Value;
                Assert.Equal("Export <test>", Constant("Experiment ID"));
                Assert.Equal("2021-3-5", Constant("Experiment Date"));
                // Checked on the raw file text, where the line-break tags appear as written; the
                // Treated group lists wells E1 to H1.
                Assert.Contains("Group Name: Treated<BR/>Group Wells: E1, F1, G1, H1<BR/>", File.ReadAllText(file));

                // Without normalization only the two rate tables are written, in this order.
                Assert.Equal(new[] { "OCR Data", "ECAR Data" }, project.Descendants(P + "Table").Select(t => t.Element(P + "Title").Value));
                List<double[]> control = Subcolumns(project, "ECAR Data", "Control");
                Assert.Equal(3, control.Count);
                for (int i = 0; i < 3; i++)
                {
                    // Control subcolumn i is well i + 1 (B1, C1, D1). Rate 1 is the well's slope
                    // and rate 2 is twice that.
                    Assert.Equal(new[] { MilliPhSlope[i + 1], MilliPhSlope[i + 1] * 2 }, control[i]);
                }
                // The background well forms no group column.
                Assert.DoesNotContain(project.Descendants(P + "YColumn"), c => c.Element(P + "Title").Value == "Background");
            }
        }

        [Fact]
        public void ReportGeneratorWorkbooksInTheContentRootAreListedAndExportedThrough()
        {
            const string id = "0b7d1c2e-1111-4a4a-9b9b-123456789abc";
            using (var program = new ExportProgram(root =>
            {
                // The xlsm with a Version sheet sits in a subfolder beside a png. NoVersion.xlsm
                // sits in the root with no Version sheet, and the expected manifest leaves it out.
                Templates.Workbook(Path.Combine(root, "reports", "Lab.xlsm"), reportGeneratorId: id);
                File.WriteAllText(Path.Combine(root, "reports", "lab.png"), "");
                using (var other = new ClosedXML.Excel.XLWorkbook())
                {
                    other.AddWorksheet("Sheet1");
                    other.SaveAs(Path.Combine(root, "NoVersion.xlsm"));
                }
            }))
            {
                IXfeExportService export = program.Export;     // loads the exports when it is composed
                // The two shipped exports come first, then the workbook found under the root,
                // listed by the id and name its named cells hold.
                Assert.Equal(new[] { ExportProgram.ExcelId + " Microsoft Excel", ExportProgram.GraphPadId + " GraphPad Prism", id + " Lab report" }, Manifest(program));

                string file = program.Output("report.xlsm");
                // The id is upper-cased here, so the lookup must ignore case to find the
                // generator.
                export.ExportAssay(Make(), file, false, false, ExportId: id.ToUpperInvariant());

                using (var book = new Workbook(file))
                {
                    Assert.Equal(2 * Wells, book.Rows("Rate", 5).Count);
                    // The Normalize sheet the template variant added comes out hidden.
                    Assert.True(book.IsHidden("Normalize"));
                }
            }
        }

        [Fact]
        public void NormalizedGraphPadExportDividesTheRatesByEachWellsValueAndListsTheValues()
        {
            using (var program = new ExportProgram())
            {
                string file = program.Output("normalized.pzfx");
                // Every well gets the value 2.
                var values = Enumerable.Repeat(2.0, Wells).ToList();
                program.Export.ExportAssay(Make(), file, false, true, values, "ug", ExportId: ExportProgram.GraphPadId);

                XDocument project = XDocument.Load(file);
                // Well B1's rates 1 and 2, each divided by 2, give slope/2 and slope.
                Assert.Equal(new[] { MilliPhSlope[1] / 2, MilliPhSlope[1] }, Subcolumns(project, "Normalized ECAR Data", "Control")[0]);
                // The calculator sets the background well's value to 0: it is never normalized.
                Assert.Equal(new[] { 0.0, 2, 2, 2, 2, 2, 2, 2 }, Subcolumns(project, "Normalization Values Data", "Norm. Values Unit: ug").Single());
            }
        }

        [Fact]
        public void ExcludedWellsAreBracketedInTheLayoutAndLeftOutOfTheTables()
        {
            using (var program = new ExportProgram())
            {
                string file = program.Output("excluded.pzfx");
                // Exclusion takes well indices; here 1 stands for B1.
                program.Export.ExportAssay(Make(), file, false, false, WellsToExclude: new List<int> { 1 }, ExportId: ExportProgram.GraphPadId);

                // B1 is bracketed in the layout text but is still named there.
                Assert.Contains("Group Wells: [B1], C1, D1<BR/>", File.ReadAllText(file));
                List<double[]> control = Subcolumns(XDocument.Load(file), "ECAR Data", "Control");
                // Only C1 and D1 remain as Control columns, each starting with its rate-1 slope.
                Assert.Equal(new[] { MilliPhSlope[2], MilliPhSlope[3] }, control.Select(c => c[0]));
            }
        }

        [Fact]
        public void AWellWhosePhCalibrationIsNotGoodIsLeftOutOfTheEcarTableOnly()
        {
            using (var program = new ExportProgram())
            {
                string file = program.Output("failed.pzfx");
                XfeAssay assay = Make();
                // Marks one entry of the pH calibration status as outside the range. The test
                // expects this to drop B1 from the ECAR table while OCR keeps all three Control
                // wells.
                assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[1][0] = CalibrationQuality.OUTSIDE_CALIBRATION_RANGE;
                program.Export.ExportAssay(assay, file, false, false, ExportId: ExportProgram.GraphPadId);

                XDocument project = XDocument.Load(file);
                Assert.Equal(new[] { new[] { MilliPhSlope[2], MilliPhSlope[2] * 2 }, new[] { MilliPhSlope[3], MilliPhSlope[3] * 2 } },
                    Subcolumns(project, "ECAR Data", "Control"));
                Assert.Equal(3, Subcolumns(project, "OCR Data", "Control").Count);
            }
        }

        [Fact]
        public void AnUnknownExportIdIsRefusedAndWritesNoFile()
        {
            using (var program = new ExportProgram())
            {
                string file = program.Output("none.xlsx");
                // The refusal happens before any file is created.
                Assert.Throws<ArgumentException>(() => program.Export.ExportAssay(Make(), file, false, false, ExportId: "no-such-export"));
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void AnExportWhoseTemplateIsNotDeployedFailsAndWritesNoFile()
        {
            using (var program = new ExportProgram())
            {
                IXfeExportService export = program.Export;     // deploys the shipped templates when it is composed
                // Removing the deployed GraphPad folder leaves that export without its template.
                Directory.Delete(Path.Combine(program.Root, ExportProgram.GraphPadId), true);
                string file = program.Output("none.pzfx");
                Assert.Throws<FileNotFoundException>(() => export.ExportAssay(Make(), file, false, false, ExportId: ExportProgram.GraphPadId));
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void AnExcelTemplateWithoutAVersionIsRefused()
        {
            // The versionless template is written before composition, so it is the one the export
            // finds in the root.
            using (var program = new ExportProgram(root => Templates.Workbook(Path.Combine(root, ExportProgram.ExcelId, "AssayExportTemplateRedux.xlsx"), version: 0)))
            {
                Assert.Throws<System.IO.FileFormatException>(() => program.Export.ExportAssay(Make(), program.Output("a.xlsx"), false, false, ExportId: ExportProgram.ExcelId));
            }
        }

        [Fact]
        public void OnlyPlatesOf8_24Or96WellsGoToExcel()
        {
            using (var program = new ExportProgram())
            {
                // A three-well plate matches none of 8, 24 or 96, and the message carries the well
                // count.
                var error = Assert.Throws<ApplicationException>(() => program.Export.ExportAssay(Make(rows: 3), program.Output("a.xlsx"), false, false, ExportId: ExportProgram.ExcelId));
                Assert.Equal("Unknown Plate configuration having 3 wells", error.Message);
            }
        }

        [Fact]
        public void AnExportTypeWithoutAnExporterIsRefused()
        {
            using (var program = new ExportProgram())
            {
                // Registered under an id the export is then asked for; its type None has no
                // exporter.
                program.Export.AddExport(new ReportGeneratorContentPackage { Id = "plain", Name = "Plain", Type = ExportType.None, ContentVersion = new SerializableVersion(1, 0, 0, 0) });
                var error = Assert.Throws<ArgumentException>(() => program.Export.ExportAssay(Make(), program.Output("a"), false, false, ExportId: "plain"));
                Assert.Equal("Unknown Export type None", error.Message);
            }
        }

        [Fact]
        public void AnExportAddedUnderAKnownIdInAnyCaseReplacesItAndDeletingRemovesIt()
        {
            using (var program = new ExportProgram())
            {
                IXfeExportService export = program.Export;
                // The upper-cased GraphPad id matches the shipped entry regardless of case, so the
                // new entry replaces it rather than sitting beside it.
                export.AddExport(new ReportGeneratorContentPackage { Id = ExportProgram.GraphPadId.ToUpperInvariant(), Name = "Prism 10", Type = ExportType.GraphPad });
                export.DeleteExport(ExportProgram.ExcelId);

                // Only the replacement remains, keeping its id in the case it was added with and
                // the new name.
                Assert.Equal(new[] { ExportProgram.GraphPadId.ToUpperInvariant() + " Prism 10" }, Manifest(program));
            }
        }

        [Fact]
        public void ALotIsValidForAYearFromTheDayOfTheYearItCarries()
        {
            using (var program = new ExportProgram())
            {
                // Cast to the concrete service to reach its Assay property and its validity
                // getters.
                var service = (global::XfeExportService.XfeExportService)program.Export;
                service.Assay = Make();
                // Lot 04521: day 45 of 2021, 14 February 2021, so valid until 14 February 2022.
                service.Assay.Cartridge.Lot = "04521";
                service.Assay.Plate.Lot = "04521";
                // A last run on the last valid day gives Valid, and a run one day later gives
                // Expired. Cartridge and plate carry the same lot, so both getters are checked
                // against the same date.
                service.Assay.LastRunOn = new DateTime(2022, 2, 14);
                Assert.Equal("Valid", service.GetCartridgeValidity());
                service.Assay.LastRunOn = new DateTime(2022, 2, 15);
                Assert.Equal("Expired", service.GetPlateValidity());
                // An engineering lot ("E") is always valid, and a missing lot is unknown.
                service.Assay.Cartridge.Lot = "E0001";
                service.Assay.Plate.Lot = "";
                Assert.Equal("Valid", service.GetCartridgeValidity());
                Assert.Equal("???", service.GetPlateValidity());
            }
        }

        [Fact]
        public void TiffImagesAreCopiedAsTheyAreAndOtherTargetsAreIgnored()
        {
            using (var program = new ExportProgram())
            {
                string source = program.Output("well.tif");
                // The copy is compared byte for byte, so the content of these bytes does not
                // matter.
                File.WriteAllBytes(source, new byte[] { 0x49, 0x49, 0x2A, 0x00, 1, 2, 3 });
                // A read-only source checks that the copy does not keep the attribute.
                File.SetAttributes(source, FileAttributes.ReadOnly);

                program.Export.ExportTiffImage(source, program.Output("copy.tif"), 0, true);
                // A .gif target writes nothing.
                program.Export.ExportTiffImage(source, program.Output("copy.gif"), 0, true);

                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(program.Output("copy.tif")));
                Assert.False(new FileInfo(program.Output("copy.tif")).IsReadOnly);
                Assert.False(File.Exists(program.Output("copy.gif")));
                // Cleared so that Dispose's recursive delete can remove the source.
                File.SetAttributes(source, FileAttributes.Normal);
            }
        }
    }
}
