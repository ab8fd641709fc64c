using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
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
        public ExportServiceTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            log4net.Config.BasicConfigurator.Configure(); // TEMP
        }

        private static void ExcelTemplate(string root) =>
            Templates.Workbook(Path.Combine(root, ExportProgram.ExcelId, "AssayExportTemplateRedux.xlsx"));

        private static void GraphPadTemplate(string root) =>
            Templates.GraphPad(Path.Combine(root, ExportProgram.GraphPadId, "AssayExportNoPerTemplateRedux.pzfx"));

        [Fact]
        public void ExcelExportWritesTheAssayAndItsRatesAndLevelsIntoTheTemplate()
        {
            using (var program = new ExportProgram(ExcelTemplate))
            {
                string file = program.Output("assay.xlsx");
                program.Export.ExportAssay(Make(), file, false, false, ExportId: ExportProgram.ExcelId);

                File.Copy(file, "/tmp/072out.xlsx", true); // TEMP
                using (var book = new Workbook(file))
                {
                    Assert.Equal("Export <test>", book["Assay Configuration", "B4"]);
                    Assert.Equal("Flux", book["Assay Configuration", "B5"]);

                    // One row per well and rate; ECAR is the hand-worked slope times the rate number.
                    List<Dictionary<string, string>> rates = book.Rows("Rate", 5);
                    Assert.Equal(2 * Wells, rates.Count);
                    foreach (var row in rates)
                    {
                        int well = row["C"][0] - 'A';
                        int rate = int.Parse(row["A"]);
                        Assert.Equal(well == 0 ? "Background" : well < 4 ? "Control" : "Treated", row["D"]);
                        Assert.Equal(MilliPhSlope[well] * rate, double.Parse(row["F"]), 6);
                    }

                    // One row per tick and well from the first rate on; pH is 7.4 less the milli-pH drop.
                    List<Dictionary<string, string>> levels = book.Rows("Level", 5);
                    Assert.Equal(10 * Wells, levels.Count);
                    Dictionary<string, string> tick7WellC = levels.Single(r => r["B"] == "7" && r["C"] == "C01");
                    Assert.Equal("2", tick7WellC["A"]);
                    Assert.Equal(7.4 - MilliPhDrop(2, 7) / 1000, double.Parse(tick7WellC["P"]), 6);

                    // Without normalization values or baseline rates the normalized and baselined sheets are hidden.
                    Assert.False(book.IsHidden("Rate"));
                    Assert.True(book.IsHidden("Normalized Rate"));
                    Assert.True(book.IsHidden("Baselined Rate (Groups)"));
                    Assert.True(book.IsHidden("styles"));
                }
            }
        }

        [Fact]
        public void GraphPadExportWritesOneReplicateColumnPerWellOfEachGroup()
        {
            using (var program = new ExportProgram(GraphPadTemplate))
            {
                string file = program.Output("assay.pzfx");
                program.Export.ExportAssay(Make(), file, false, false, ExportId: ExportProgram.GraphPadId);

                XDocument project = XDocument.Load(file);
                string Constant(string name) => project.Descendants("Constant").Single(c => c.Element("Name").Value == name).Element("Value").Value;
                Assert.Equal("Export <test>", Constant("Experiment ID"));
                Assert.Equal("2021-3-5", Constant("Experiment Date"));
                Assert.Contains("Group Name: Treated<BR/>Group Wells: E1, F1, G1, H1<BR/>", File.ReadAllText(file));

                XElement ecar = project.Descendants("Table").Single(t => t.Element("Title").Value == "ECAR Data");
                Assert.Equal(new[] { "OCR Data", "ECAR Data" }, project.Descendants("Table").Select(t => t.Element("Title").Value));
                XElement control = ecar.Elements("YColumn").Single(c => c.Element("Title").Value == "Control");
                List<double[]> columns = control.Elements("Subcolumn").Select(s => s.Elements("d").Select(d => double.Parse(d.Value)).ToArray()).ToList();
                Assert.Equal(3, columns.Count);
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(new[] { MilliPhSlope[i + 1], MilliPhSlope[i + 1] * 2 }, columns[i]);
                }
                Assert.DoesNotContain(ecar.Elements("YColumn"), c => c.Element("Title").Value == "Background");
            }
        }
    }
}
