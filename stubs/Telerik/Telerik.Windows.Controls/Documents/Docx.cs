// Stand-in for Telerik's DOCX format provider (Telerik.Windows.Documents.FormatProviders.OpenXml.Docx): reads the main document part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using Telerik.Windows.Documents.Model;
using BaselineAlignment = Telerik.Windows.Documents.Model.BaselineAlignment;

namespace Telerik.Windows.Documents.FormatProviders.OpenXml.Docx
{
    /// <summary>
    /// Reads paragraphs, runs (bold, size, colour, font, sub/superscript), breaks, tables and pictures
    /// from word/document.xml. Styles, numbering, headers and footers are not read.
    /// </summary>
    public class DocxFormatProvider : DocumentFormatProviderBase
    {
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        private static readonly XNamespace PR = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const double EmuPerDip = 9525;

        /// <summary>Reads the package from the start of the stream, wherever its position is.</summary>
        public RadDocument Import(Stream input)
        {
            if (input.CanSeek)
                input.Position = 0;
            using (var zip = new ZipArchive(input, ZipArchiveMode.Read, true))
            {
                XDocument main = Load(zip, "word/document.xml");
                if (main == null)
                    throw new InvalidDataException("The package has no word/document.xml part.");
                var targets = new Dictionary<string, string>();
                XDocument rels = Load(zip, "word/_rels/document.xml.rels");
                if (rels != null)
                    foreach (XElement rel in rels.Root.Elements(PR + "Relationship"))
                        targets[(string)rel.Attribute("Id")] = (string)rel.Attribute("Target");

                Section section;
                RadDocument document = CreateDocument(out section);
                var reader = new Reader(zip, targets);
                foreach (Block block in reader.ReadBlocks(main.Root.Element(W + "body")))
                    section.Blocks.Add(block);
                return document;
            }
        }

        private static XDocument Load(ZipArchive zip, string name)
        {
            ZipArchiveEntry entry = zip.GetEntry(name);
            if (entry == null)
                return null;
            using (Stream stream = entry.Open())
                return XDocument.Load(stream);
        }

        private class Reader
        {
            private readonly ZipArchive zip;
            private readonly Dictionary<string, string> targets;

            public Reader(ZipArchive zip, Dictionary<string, string> targets)
            {
                this.zip = zip;
                this.targets = targets;
            }

            public IEnumerable<Block> ReadBlocks(XElement container)
            {
                if (container == null)
                    yield break;
                foreach (XElement element in container.Elements())
                {
                    if (element.Name == W + "p")
                        yield return ReadParagraph(element);
                    else if (element.Name == W + "tbl")
                        yield return ReadTable(element);
                    else if (element.Name == W + "sdt")
                        foreach (Block block in ReadBlocks(element.Element(W + "sdtContent")))
                            yield return block;
                }
            }

            private Table ReadTable(XElement tbl)
            {
                var table = new Table();
                foreach (XElement tr in tbl.Elements(W + "tr"))
                {
                    var row = new TableRow();
                    foreach (XElement tc in tr.Elements(W + "tc"))
                    {
                        var cell = new TableCell();
                        int span;
                        // Only gridSpan is read, so vertically merged cells (vMerge) come in as
                        // separate cells, whereas Telerik's provider turns them into row spans.
                        if (int.TryParse(Val(tc.Element(W + "tcPr")?.Element(W + "gridSpan")), out span) && span > 1)
                            cell.ColumnSpan = span;
                        foreach (Block block in ReadBlocks(tc))
                            cell.Blocks.Add(block);
                        row.Cells.Add(cell);
                    }
                    table.Rows.Add(row);
                }
                return table;
            }

            private Paragraph ReadParagraph(XElement p)
            {
                var paragraph = new Paragraph();
                XElement pPr = p.Element(W + "pPr");
                // Only centre and right map to an alignment; justified ("both") and any other
                // value keep the default, while Telerik's provider also imports justified text.
                switch (Val(pPr?.Element(W + "jc")))
                {
                    case "center": paragraph.TextAlignment = RadTextAlignment.Center; break;
                    case "right":
                    case "end": paragraph.TextAlignment = RadTextAlignment.Right; break;
                }
                double indent;
                XElement ind = pPr?.Element(W + "ind");
                if (ind != null && double.TryParse((string)ind.Attribute(W + "left") ?? (string)ind.Attribute(W + "start"), NumberStyles.Float, CultureInfo.InvariantCulture, out indent))
                    paragraph.LeftIndent = indent * DipPerTwip;

                // Runs inside hyperlinks and other wrapping elements are flattened into plain
                // spans, so a link loses its target; Telerik's provider keeps such links as
                // hyperlinks.
                foreach (XElement run in p.Descendants(W + "r"))
                {
                    if (run.Ancestors(W + "txbxContent").Any())
                        continue;
                    XElement rPr = run.Element(W + "rPr");
                    foreach (XElement part in run.Elements())
                    {
                        if (part.Name == W + "t")
                            paragraph.Inlines.Add(CreateSpan(part.Value, rPr));
                        else if (part.Name == W + "tab")
                            paragraph.Inlines.Add(CreateSpan("\t", rPr));
                        else if (part.Name == W + "br" || part.Name == W + "cr")
                            paragraph.Inlines.Add(CreateSpan("\n", rPr));
                        else if (part.Name == W + "drawing")
                        {
                            Inline image = ReadDrawing(part);
                            if (image != null)
                                paragraph.Inlines.Add(image);
                        }
                    }
                }
                return paragraph;
            }

            /// <summary>
            /// Italic, underline, strikethrough and highlight are never read in this stub, so runs
            /// come in without them, unlike Telerik's provider, which imports those properties.
            /// </summary>
            private static Span CreateSpan(string text, XElement rPr)
            {
                var span = new Span(text);
                if (rPr == null)
                    return span;
                XElement bold = rPr.Element(W + "b");
                if (bold != null && Val(bold) != "0" && Val(bold) != "false")
                    span.FontWeight = FontWeights.Bold;
                double halfPoints;
                if (double.TryParse(Val(rPr.Element(W + "sz")), NumberStyles.Float, CultureInfo.InvariantCulture, out halfPoints))
                    span.FontSize = halfPoints / 2 * DipPerPoint;
                string font = (string)rPr.Element(W + "rFonts")?.Attribute(W + "ascii");
                if (!string.IsNullOrEmpty(font))
                    span.FontFamily = new FontFamily(font);
                int rgb;
                string color = Val(rPr.Element(W + "color"));
                if (color != null && color.Length == 6 && int.TryParse(color, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
                    span.ForeColor = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
                switch (Val(rPr.Element(W + "vertAlign")))
                {
                    case "subscript": span.BaselineAlignment = BaselineAlignment.Subscript; break;
                    case "superscript": span.BaselineAlignment = BaselineAlignment.Superscript; break;
                }
                return span;
            }

            private Inline ReadDrawing(XElement drawing)
            {
                XElement frame = drawing.Element(WP + "inline") ?? drawing.Element(WP + "anchor");
                string id = (string)frame?.Descendants(A + "blip").FirstOrDefault()?.Attribute(R + "embed");
                string target;
                if (id == null || !targets.TryGetValue(id, out target))
                    return null;
                ZipArchiveEntry entry = zip.GetEntry(target.StartsWith("/") ? target.Substring(1) : "word/" + target);
                if (entry == null)
                    return null;
                byte[] data;
                using (Stream stream = entry.Open())
                using (var copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    data = copy.ToArray();
                }
                XElement extent = frame.Element(WP + "extent");
                double cx, cy;
                Size size = extent != null
                    && double.TryParse((string)extent.Attribute("cx"), NumberStyles.Float, CultureInfo.InvariantCulture, out cx)
                    && double.TryParse((string)extent.Attribute("cy"), NumberStyles.Float, CultureInfo.InvariantCulture, out cy)
                    ? new Size(cx / EmuPerDip, cy / EmuPerDip) : Size.Empty;
                var image = new ImageInline(data, size);
                return frame.Name == WP + "anchor" ? (Inline)new FloatingImageBlock(image) : image;
            }

            private static string Val(XElement element)
            {
                return (string)element?.Attribute(W + "val");
            }
        }
    }
}
