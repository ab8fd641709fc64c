/*
 * Checks the QC report that PdfReportGenerator builds from a QcRun. Each test either exports the
 * document to PDF bytes with WritePdf and reads them back, or takes the first section's tables
 * with Tables and compares cell text from Row. The table indexes used throughout follow the
 * report's fixed block order, so a change to that order moves every index. Each test makes its own
 * QcRun, changes a few arrays or flags, and builds a fresh generator, so tests share no run data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FendaVan;
using MIRONO.Client.Domain.Instruments;
using MIRONO.Infrastructure.Interfaces.Services;
using PdfSharp.Pdf.IO;
using Telerik.Windows.Documents.FormatProviders.Pdf;
using Telerik.Windows.Documents.Layout;
using Telerik.Windows.Documents.Model;
using Xunit;

namespace Xfe.Services.Report.Tests
{
    /// <summary>
    /// The QC report that IReportService.CreateNBQCPDFReport builds (PdfReportGenerator) and writes as PDF. Under Mono the
    /// service class itself does not load (its IReportService signatures name WPF's Visual and DataTemplate) and its save
    /// asks for the file in a SaveFileDialog, so the tests run the generator and write its document as SaveToPdf does.
    /// </summary>
    public class ReportServiceTests
    {
        public ReportServiceTests()
        {
            // Runs before every test, because xUnit makes a new instance of the class for each
            // one.
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        /// <summary>SaveToPdf's steps after the dialog: paged layout, measure, arrange, export.</summary>
        private static byte[] WritePdf(RadDocument document)
        {
            // Paged mode is set before Measure so the layout is measured as pages, Arrange uses
            // the size Measure produced, and Export runs only after both.
            document.LayoutMode = DocumentLayoutMode.Paged;
            document.Measure(RadDocument.MAX_DOCUMENT_SIZE);
            document.Arrange(new RectangleF(PointF.Empty, document.DesiredSize));
            using (var output = new MemoryStream())
            {
                new PdfFormatProvider().Export(document, output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Returns only the tables that sit directly in the first section's blocks, in document
        /// order, so an index such as [2] or [5] counts from the report's header table.
        /// </summary>
        private static List<Table> Tables(RadDocument document) =>
            document.Sections.First().Blocks.OfType<Table>().ToList();

        /// <summary>Each cell of a row as the text of its spans.</summary>
        private static string[] Row(Table table, int row) =>
            table.Rows[row].Cells.Select(c => string.Concat(c.EnumerateChildrenOfType<Span>().Select(s => s.Text))).ToArray();

        [Fact]
        public void QcReportOfARunIsWrittenAsAPdfOfSeveralPages()
        {
            // A 96-well run with all flags at their defaults, laid out for the instrument that
            // Xfe96PId selects.
            var run = new QcRun(96);
            RadDocument document = new PdfReportGenerator(run, InstrumentInfo.Xfe96PId).BuildReport();

            byte[] pdf = WritePdf(document);

            // A PDF begins with the ASCII bytes %PDF-, so the first five bytes show that the
            // export wrote a PDF.
            Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(pdf, 0, 5));
            // More pages than sections means at least one section broke over a page, and the page
            // count is put into the failure message.
            using (var read = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import))
                Assert.True(read.PageCount > document.Sections.Count, "pages: " + read.PageCount);
            Assert.Equal(2, document.Sections.Count);
            Assert.Contains(document.EnumerateChildrenOfType<Span>(), s => s.Text == "QC Report for Assay: QC run 7");
            // Table 1 holds the run information, and its row 1 pairs the serial label with the
            // run's InstrumentSerial.
            Assert.Equal(new[] { "XF Pro Serial Number", "45001234" }, Row(Tables(document)[1], 1));
        }

        [Fact]
        public void PlateMapsAndWellTableFollowTheInstrumentAndUnknownInstrumentsGet96Wells()
        {
            var run = new QcRun(96);
            // On the 24-well map (4 rows of 6), well 7 is row B, second column, so map row 2 reads
            // B and then Fail in its second cell; the run has 96 wells, but only 24 are laid out.
            run.O2Calibrated[7] = false;
            List<Table> xfe24 = Tables(new PdfReportGenerator(run, InstrumentInfo.Xfe24Id).BuildReport());
            // A new GUID matches no instrument, and the asserts below expect the 96-well map (8 x
            // 12) and well table for it.
            List<Table> unknown = Tables(new PdfReportGenerator(run, Guid.NewGuid()).BuildReport());

            // Tables: header, run info, summary, header, levels, O2 map, pH map, wells.
            Assert.Equal(1 + 4, xfe24[5].Rows.Count);
            // Each map has one header row and one label column, and the well table has two rows
            // besides one row per well.
            Assert.Equal(1 + 6, xfe24[5].Rows[0].Cells.Count);
            Assert.Equal(new[] { "B", "Pass", "Fail", "Pass", "Pass", "Pass", "Pass" }, Row(xfe24[5], 2));
            Assert.Equal(2 + 24, xfe24[7].Rows.Count);
            Assert.Equal(1 + 8, unknown[5].Rows.Count);
            Assert.Equal(1 + 12, unknown[5].Rows[0].Cells.Count);
            Assert.Equal(2 + 96, unknown[7].Rows.Count);
        }

        [Fact]
        public void SummaryRowsTakeResultsFromTheFlagsAndTheLowestOcrFromTestedWellsOnly()
        {
            var run = new QcRun(96);
            // Well 0 is background, so its rate of 1 is left out, and well 1 failed O2
            // calibration, so its rate of 2 is left out too; that leaves well 13 at 150.04 as the
            // lowest, shown as B02 (row B, column 2 of 12) to one decimal.
            run.BackgroundWells.Add(0);
            run.OcrRate[0] = 1;
            run.O2Calibrated[1] = false;
            run.OcrRate[1] = 2;
            run.OcrRate[13] = 150.04;

            // Table 2 is the summary: row 1 shows PlateRate 211.96 as 212, and row 2 shows PlateCV
            // 4.04 as 4% with Fail from PlateCVSuccess.
            Table summary = Tables(new PdfReportGenerator(run, InstrumentInfo.Xfe96PId).BuildReport())[2];

            Assert.Equal(new[] { "OCR Avg (plate)", "(160-240) pmol/min", "212  pmol/min", "Pass" }, Row(summary, 1));
            Assert.Equal(new[] { "OCR CV% (plate)", "<10.0%", "4%", "Fail" }, Row(summary, 2));
            Assert.Equal(new[] { "OCR (well)", "> 100.00 pmol/min", "Min OCR = 150.0 pmol/min at well(B02)", "Pass" }, Row(summary, 5));
        }

        [Fact]
        public void LevelRowsListTheTestedWellsOutOfRangeTruncatedUnlessThePlatePassed()
        {
            // The failing O2 plate flag makes the row list wells instead of Pass; A03 shows 151.69
            // - 21.206 = 130.484 as 130.48 and A06 shows 151.69 + 25.008 = 176.698 as 176.69, so
            // values are cut to two decimals rather than rounded.
            var run = new QcRun(96) { PlateO2LevelOk = false };
            run.O2LevelOk[2] = run.O2LevelOk[5] = run.O2LevelOk[6] = false;
            run.O2Level[2] = -21.206;
            run.O2Level[5] = 25.008;
            // A well that failed O2 calibration is not tested, so it is not listed.
            run.O2Calibrated[6] = false;
            // pH well 9 is out of range, but the pH plate flag stays true, so the pH row reads
            // Pass.
            run.PhLevelOk[9] = false;

            Table levels = Tables(new PdfReportGenerator(run, InstrumentInfo.Xfe96PId).BuildReport())[4];

            Assert.Equal(new[] { "O2 level (well)", "151.69 +/- 20.0mmHg", "A03: 130.48; A06: 176.69" }, Row(levels, 1));
            Assert.Equal(new[] { "pH level (well)", "7.40+0.2/-0.3 pH", "Pass" }, Row(levels, 2));
        }

        [Fact]
        public void InstrumentIsTakenFromTheSerialPrefixOfFourOrTwoDigits()
        {
            var generator = new PdfReportGenerator(new QcRun(96), InstrumentInfo.Xfe96PId);

            // "00461234" and "4612" give the same instrument, so where the prefix is taken depends
            // on the serial's length; a three-character serial matches neither length and gives
            // Unknown.
            Assert.Equal(InstrumentDescriptor.Xfe8, generator.InstrumentFromSerialNumber("00461234"));
            Assert.Equal(InstrumentDescriptor.Xfe8, generator.InstrumentFromSerialNumber("4612"));
            Assert.Equal(InstrumentDescriptor.Xfe96, generator.InstrumentFromSerialNumber("0042"));
            Assert.Equal(InstrumentDescriptor.Unknown, generator.InstrumentFromSerialNumber("461"));
        }

        /// <summary>
        /// The constructor already reads the result, so a null result fails there, before
        /// BuildReport is ever called.
        /// </summary>
        [Fact]
        public void AReportWithoutAResultFailsBeforeAnythingIsBuilt()
        {
            // CreateNBQCPDFReport has no catch: this reaches its caller.
            Assert.Throws<NullReferenceException>(() => new PdfReportGenerator(null, InstrumentInfo.Xfe96PId));
        }
    }
}
