using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ClosedXML.Excel;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.View.AnalyzeBase.ViewModel;
using Xfe.Services.Export.Tests;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>The composed program's Excel and GraphPad exports of a run assay, from the templates the program ships.</summary>
    public class ExportTests
    {
        [Fact]
        public void AnAssayIsExportedToExcelAndGraphPadFromTheShippedTemplates() => TheProgram.Run(Exports);

        [Fact]
        public void TheExportDialogListsExcelAndGraphPadForAnAssayWithData() => TheProgram.Run(ListsExports);

        private static void ListsExports()
        {
            TheProgram.Start();
            // The program's data view given an assay with data, as the analysis frame gives it; the export dialog of its
            // toolbar makes this view model with it.
            var view = TheProgram.Container.GetExportedValues<IVisualization>().OfType<Xfe.View.Data.VisualizationViewModel>().Single();
            view.SetAssay(TestAssay.Make());
            var dialog = new ExportReportGeneratorViewModel(view.ViewModel);

            Assert.Equal(new[] { "Microsoft Excel", "GraphPad Prism" }, dialog.ReportGenerators.Select(g => g.GeneratorName));
        }

        private static void Exports()
        {
            TheProgram.Start();
            IXfeFileManager files = TheProgram.Get<IXfeFileManager>();
            var assay = TestAssay.Make();
            assay.PlateBarcode = "F0000104521000000A";     // an XF 8-well plate, type F
            // Saved off the start's thread, whose dispatcher would show WPF's wait cursor.
            Assert.True(Task.Run(() => files.Save(assay, Path.GetFullPath("assay.asyr"))).Result);
            files.Export(assay, "assay.xlsx", false);
            files.Export(assay, "assay.pzfx", false);

            using (var book = new XLWorkbook("assay.xlsx"))
            {
                Assert.Equal(assay.Name, book.NamedRange("ASSAY_NAME").Ranges.Single().FirstCell().GetString());
                // One row a well and rate below the rate sheet's header, and one a tick and well on the level sheet.
                Assert.Equal(2 * TestAssay.Wells, book.Worksheet("Rate").RowsUsed(r => r.RowNumber() >= 5).Count());
                Assert.Equal(10 * TestAssay.Wells, book.Worksheet("Level").RowsUsed(r => r.RowNumber() >= 5).Count());
            }

            XNamespace prism = "http://graphpad.com/prism/Prism.htm";
            XDocument project = XDocument.Load("assay.pzfx");
            Assert.Equal(assay.Name, project.Descendants(prism + "Constant").Single(c => c.Element(prism + "Name").Value == "Experiment ID").Element(prism + "Value").Value);
            Assert.Equal(new[] { "OCR Data", "ECAR Data" }, project.Descendants(prism + "Table").Select(t => t.Element(prism + "Title").Value));
        }
    }
}
