// Stand-in for Telerik's PDF format provider (Telerik.Windows.Documents.FormatProviders.Pdf): lays the document out with PDFsharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Telerik.Windows.Documents.Model;
using MediaColor = System.Windows.Media.Color;

namespace Telerik.Windows.Documents.FormatProviders.Pdf
{
    /// <summary>
    /// Writes every section from a new US Letter page: paragraphs are wrapped at word boundaries,
    /// tables are drawn on an even grid with their backgrounds and borders, and pictures at their size.
    /// </summary>
    public class PdfFormatProvider : DocumentFormatProviderBase
    {
        /// <summary>
        /// Each section starts on a page of the fixed PageSize and all sections share the
        /// document's default margins; Telerik's export uses each section's own page size and
        /// margins.
        /// </summary>
        public void Export(RadDocument document, Stream output)
        {
            // Without installed fonts (outside Windows) PDFsharp needs a resolver; its fail-safe one uses fonts it ships.
            if (GlobalFontSettings.FontResolver == null && GlobalFontSettings.FallbackFontResolver == null)
                GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
            using (var pdf = new PdfDocument())
            {
                new Writer(pdf, document).Write();
                pdf.Save(output, false);
            }
        }

        private const double PointsPerDip = 0.75;

        private class Piece
        {
            public string Text;
            public XFont Font;
            public XBrush Brush;
            public BaselineAlignment Baseline;
            public XImage Image;
            public double Width;
            public double Height;
        }

        private class Line
        {
            public readonly List<Piece> Pieces = new List<Piece>();
            public double Width;
            public double Height;
        }

        private class Writer
        {
            private static readonly Regex Tokens = new Regex(@"\n|[ \t]+|[^ \t\n]+");
            private readonly PdfDocument pdf;
            private readonly RadDocument document;
            private readonly Dictionary<string, XFont> fonts = new Dictionary<string, XFont>();
            private readonly Dictionary<ImageInline, XImage> images = new Dictionary<ImageInline, XImage>();
            private readonly double left, top, width, bottom;
            private XGraphics gfx;
            private double y;

            public Writer(PdfDocument pdf, RadDocument document)
            {
                this.pdf = pdf;
                this.document = document;
                var margin = document.SectionDefaultPageMargin;
                left = margin.Left * PointsPerDip;
                top = margin.Top * PointsPerDip;
                width = (PageSize.Width - margin.Left - margin.Right) * PointsPerDip;
                bottom = (PageSize.Height - margin.Bottom) * PointsPerDip;
            }

            public void Write()
            {
                foreach (Section section in document.Sections)
                {
                    NewPage();
                    foreach (Block block in section.Blocks)
                    {
                        if (block is Paragraph paragraph)
                        {
                            WriteParagraph(paragraph);
                            // Every paragraph gets the document's default spacing after it and
                            // none before it, while Telerik's export uses each paragraph's own
                            // spacing before and after.
                            y += document.ParagraphDefaultSpacingAfter * PointsPerDip;
                        }
                        else if (block is Table table)
                            WriteTable(table);
                    }
                }
                if (gfx == null)
                    NewPage();
                gfx.Dispose();
            }

            private void NewPage()
            {
                gfx?.Dispose();
                PdfPage page = pdf.AddPage();
                page.Width = XUnit.FromPoint(PageSize.Width * PointsPerDip);
                page.Height = XUnit.FromPoint(PageSize.Height * PointsPerDip);
                gfx = XGraphics.FromPdfPage(page);
                y = top;
            }

            private void WriteParagraph(Paragraph paragraph)
            {
                double indent = paragraph.LeftIndent * PointsPerDip;
                foreach (Line line in Layout(paragraph, width - indent))
                {
                    double height = line.Height * paragraph.LineSpacing;
                    if (y + height > bottom && y > top)
                        NewPage();
                    DrawLine(line, paragraph.TextAlignment, left + indent, width - indent, y);
                    y += height;
                }
            }

            private void WriteTable(Table table)
            {
                double indent = table.TableIndent * PointsPerDip;
                double available = width - indent;
                double tableWidth = table.PreferredWidth == null ? available
                    : Math.Min(available, table.PreferredWidth.Resolve(available / PointsPerDip) * PointsPerDip);
                int columns = Math.Max(1, table.GridColumnCount);
                var columnWidths = new double[columns];
                double fixedWidth = 0;
                int free = 0;
                for (int i = 0; i < columns; i++)
                {
                    TableWidthUnit unit = table.GetGridColumnWidth(i);
                    columnWidths[i] = unit == null ? -1 : unit.Resolve(tableWidth / PointsPerDip) * PointsPerDip;
                    if (unit == null)
                        free++;
                    else
                        fixedWidth += columnWidths[i];
                }
                for (int i = 0; i < columns; i++)
                    if (columnWidths[i] < 0)
                        columnWidths[i] = Math.Max(0, tableWidth - fixedWidth) / free;

                double spacing = table.CellSpacing * PointsPerDip;
                int rowIndex = 0;
                foreach (TableRow row in table.Rows)
                {
                    var cells = new List<Tuple<TableCell, double, double, List<Line>>>();
                    double x = left + indent;
                    int column = 0;
                    double rowHeight = 0;
                    foreach (TableCell cell in row.Cells)
                    {
                        int span = Math.Max(1, cell.ColumnSpan);
                        double cellWidth = columnWidths.Skip(column).Take(span).Sum();
                        var padding = PaddingOf(cell, table);
                        var lines = new List<Line>();
                        foreach (Paragraph paragraph in cell.Blocks.OfType<Paragraph>())
                            lines.AddRange(Layout(paragraph, cellWidth - padding.Left - padding.Right));
                        rowHeight = Math.Max(rowHeight, lines.Sum(l => l.Height) + padding.Top + padding.Bottom);
                        cells.Add(Tuple.Create(cell, x, cellWidth, lines));
                        x += cellWidth;
                        column += span;
                    }
                    if (y + rowHeight > bottom && y > top)
                        NewPage();
                    for (int i = 0; i < cells.Count; i++)
                    {
                        TableCell cell = cells[i].Item1;
                        double cellX = cells[i].Item2, cellWidth = cells[i].Item3;
                        MediaColor background = cell.Background.A != 0 ? cell.Background : table.Background;
                        if (background.A != 0)
                            gfx.DrawRectangle(new XSolidBrush(ToXColor(background)), cellX, y, cellWidth, rowHeight);
                        DrawBorders(cell, table, i == 0, i == cells.Count - 1, rowIndex == 0, rowIndex == table.Rows.Count - 1, cellX, cellWidth, rowHeight);
                        var padding = PaddingOf(cell, table);
                        double lineY = y + padding.Top;
                        // All paragraphs in a cell use the first paragraph's alignment, and line
                        // spacing is not applied inside cells. Telerik's export lays out each
                        // paragraph in a cell with its own settings.
                        var alignment = cell.Blocks.OfType<Paragraph>().Select(p => p.TextAlignment).FirstOrDefault();
                        foreach (Line line in cells[i].Item4)
                        {
                            DrawLine(line, alignment, cellX + padding.Left, cellWidth - padding.Left - padding.Right, lineY);
                            lineY += line.Height;
                        }
                    }
                    y += rowHeight + spacing;
                    rowIndex++;
                }
            }

            private static System.Windows.Thickness PaddingOf(TableCell cell, Table table)
            {
                var padding = cell.Padding;
                if (padding.Left == 0 && padding.Top == 0 && padding.Right == 0 && padding.Bottom == 0)
                    padding = table.CellPadding;
                return new System.Windows.Thickness(padding.Left * PointsPerDip, padding.Top * PointsPerDip,
                                 padding.Right * PointsPerDip, padding.Bottom * PointsPerDip);
            }

            private void DrawBorders(TableCell cell, Table table, bool first, bool last, bool topRow, bool bottomRow, double x, double w, double h)
            {
                TableCellBorders own = cell.Borders;
                TableBorders outer = table.Borders;
                Border leftBorder = own != null ? own.Left : outer == null ? null : first ? outer.Left : outer.InsideVertical;
                Border topBorder = own != null ? own.Top : outer == null ? null : topRow ? outer.Top : outer.InsideHorizontal;
                Border rightBorder = own != null ? own.Right : outer == null ? null : last ? outer.Right : outer.InsideVertical;
                Border bottomBorder = own != null ? own.Bottom : outer == null ? null : bottomRow ? outer.Bottom : outer.InsideHorizontal;
                DrawEdge(leftBorder, x, y, x, y + h);
                DrawEdge(topBorder, x, y, x + w, y);
                DrawEdge(rightBorder, x + w, y, x + w, y + h);
                DrawEdge(bottomBorder, x, y + h, x + w, y + h);
            }

            private void DrawEdge(Border border, double x1, double y1, double x2, double y2)
            {
                if (border != null)
                    gfx.DrawLine(new XPen(ToXColor(border.Color), border.Thickness * PointsPerDip), x1, y1, x2, y2);
            }

            private List<Line> Layout(Paragraph paragraph, double lineWidth)
            {
                var lines = new List<Line>();
                var line = new Line();
                foreach (Inline inline in paragraph.Inlines)
                {
                    if (inline is Span span)
                    {
                        XFont font = FontOf(span);
                        XBrush brush = new XSolidBrush(ToXColor(span.ForeColor));
                        foreach (Match token in Tokens.Matches(span.Text ?? string.Empty))
                        {
                            if (token.Value == "\n")
                            {
                                if (line.Height == 0)
                                    line.Height = span.FontSize * PointsPerDip * 1.2;
                                lines.Add(line);
                                line = new Line();
                                continue;
                            }
                            var piece = new Piece { Text = token.Value, Font = font, Brush = brush, Baseline = span.BaselineAlignment };
                            piece.Width = gfx.MeasureString(token.Value, font).Width;
                            piece.Height = font.GetHeight();
                            line = Add(lines, line, piece, lineWidth, !char.IsWhiteSpace(token.Value[0]));
                        }
                    }
                    else
                    {
                        // A floating image is placed inline in the text flow here rather than
                        // positioned with text wrapped around it as Telerik's export does.
                        ImageInline image = inline as ImageInline ?? (inline as FloatingImageBlock)?.ImageInline;
                        XImage picture = image == null ? null : ImageOf(image);
                        if (picture == null)
                            continue;
                        var piece = new Piece { Image = picture };
                        piece.Width = image.Size.IsEmpty || image.Size.Width <= 0 ? picture.PointWidth : image.Size.Width * PointsPerDip;
                        piece.Height = image.Size.IsEmpty || image.Size.Height <= 0 ? picture.PointHeight : image.Size.Height * PointsPerDip;
                        line = Add(lines, line, piece, lineWidth, true);
                    }
                }
                if (line.Height == 0)
                    line.Height = 12 * PointsPerDip * 1.2;
                lines.Add(line);
                return lines;
            }

            private static Line Add(List<Line> lines, Line line, Piece piece, double lineWidth, bool canWrap)
            {
                if (canWrap && line.Pieces.Count > 0 && line.Width + piece.Width > lineWidth)
                {
                    lines.Add(line);
                    line = new Line();
                }
                line.Pieces.Add(piece);
                line.Width += piece.Width;
                line.Height = Math.Max(line.Height, piece.Height);
                return line;
            }

            private void DrawLine(Line line, RadTextAlignment alignment, double x, double lineWidth, double lineTop)
            {
                // Justified text is drawn left-aligned, whereas Telerik's export spreads justified
                // lines across the full width.
                if (alignment == RadTextAlignment.Center)
                    x += (lineWidth - line.Width) / 2;
                else if (alignment == RadTextAlignment.Right)
                    x += lineWidth - line.Width;
                foreach (Piece piece in line.Pieces)
                {
                    double pieceTop = lineTop + line.Height - piece.Height;
                    if (piece.Image != null)
                        gfx.DrawImage(piece.Image, x, pieceTop, piece.Width, piece.Height);
                    else if (piece.Baseline == BaselineAlignment.Baseline)
                        gfx.DrawString(piece.Text, piece.Font, piece.Brush, x, pieceTop, XStringFormats.TopLeft);
                    else
                    {
                        var small = Font(piece.Font.FontFamily.Name, piece.Font.Size * 0.65, piece.Font.Bold);
                        double shift = piece.Baseline == BaselineAlignment.Subscript ? piece.Height * 0.45 : 0;
                        gfx.DrawString(piece.Text, small, piece.Brush, x, pieceTop + shift, XStringFormats.TopLeft);
                    }
                    x += piece.Width;
                }
            }

            private XFont FontOf(Span span)
            {
                string family = span.FontFamily == null ? "Arial" : span.FontFamily.Source.Split(',')[0].Trim();
                // Only bold is carried over: a span's italic and underline are not drawn here,
                // unlike in Telerik's export.
                return Font(family, span.FontSize * PointsPerDip, span.FontWeight.ToOpenTypeWeight() >= System.Windows.FontWeights.Bold.ToOpenTypeWeight());
            }

            private XFont Font(string family, double size, bool bold)
            {
                string key = family + "|" + size + "|" + bold;
                XFont font;
                if (!fonts.TryGetValue(key, out font))
                    fonts[key] = font = new XFont(family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
                return font;
            }

            /// <summary>The decoded picture, or null when the image has no data in a format PDFsharp reads.</summary>
            private XImage ImageOf(ImageInline image)
            {
                XImage picture;
                if (images.TryGetValue(image, out picture))
                    return picture;
                if (image.ImageData != null)
                {
                    try
                    {
                        picture = XImage.FromStream(new MemoryStream(image.ImageData));
                    }
                    catch (Exception)
                    {
                        picture = null;
                    }
                }
                images[image] = picture;
                return picture;
            }

            private static XColor ToXColor(MediaColor color)
            {
                return XColor.FromArgb(color.A, color.R, color.G, color.B);
            }
        }
    }
}
