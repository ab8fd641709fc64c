// Stand-in for Telerik's plain text and RTF format providers (Telerik.Windows.Documents.FormatProviders.*).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Telerik.Windows.Documents.Model;
using BaselineAlignment = Telerik.Windows.Documents.Model.BaselineAlignment;

namespace Telerik.Windows.Documents.FormatProviders
{
    /// <summary>What the providers share: the page they lay out on and the unit conversions.</summary>
    public abstract class DocumentFormatProviderBase
    {
        protected static readonly Size PageSize = RadDocument.PageSize;

        protected const double DipPerPoint = 96.0 / 72.0;

        protected const double DipPerTwip = 96.0 / 1440.0;

        /// <summary>A new document with one empty section for an importer to fill.</summary>
        protected static RadDocument CreateDocument(out Section section)
        {
            var document = new RadDocument();
            section = new Section();
            document.Sections.Add(section);
            return document;
        }

        protected static double ContentWidth(RadDocument document)
        {
            return PageSize.Width - document.SectionDefaultPageMargin.Left - document.SectionDefaultPageMargin.Right;
        }
    }
}

namespace Telerik.Windows.Documents.FormatProviders.Txt
{
    /// <summary>
    /// This stub only imports, and only from a string; Telerik's TxtFormatProvider also exports a
    /// document to text and can read and write streams.
    /// </summary>
    public class TxtFormatProvider : DocumentFormatProviderBase
    {
        /// <summary>One paragraph per line of the text.</summary>
        public RadDocument Import(string input)
        {
            Section section;
            RadDocument document = CreateDocument(out section);
            foreach (string line in input.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var paragraph = new Paragraph();
                if (line.Length > 0)
                    paragraph.Inlines.Add(new Span(line));
                section.Blocks.Add(paragraph);
            }
            return document;
        }
    }
}

namespace Telerik.Windows.Documents.FormatProviders.Rtf
{
    /// <summary>
    /// Writes paragraphs, character formatting, tables and PNG/JPEG pictures as RTF, and reads them back.
    /// Tables are read back as paragraphs whose cells are separated by tabs.
    /// </summary>
    public class RtfFormatProvider : DocumentFormatProviderBase
    {
        public string Export(RadDocument document)
        {
            var fonts = new List<string>();
            var colors = new List<Color>();
            var body = new StringBuilder();
            bool first = true;
            foreach (Section section in document.Sections)
            {
                if (!first)
                    body.Append("\\sect\r\n");
                first = false;
                foreach (Block block in section.Blocks)
                    WriteBlock(block, document, body, fonts, colors);
            }

            var rtf = new StringBuilder("{\\rtf1\\ansi\\ansicpg1252\\deff0{\\fonttbl");
            for (int i = 0; i < fonts.Count; i++)
                rtf.Append("{\\f").Append(i).Append("\\fnil ").Append(fonts[i]).Append(";}");
            rtf.Append("}{\\colortbl;");
            foreach (Color color in colors)
                rtf.Append("\\red").Append(color.R).Append("\\green").Append(color.G).Append("\\blue").Append(color.B).Append(';');
            rtf.Append("}\r\n");
            Margins(rtf, document);
            return rtf.Append(body).Append('}').ToString();
        }

        public RadDocument Import(string input)
        {
            return new Reader(input).Read();
        }

        private static void Margins(StringBuilder rtf, RadDocument document)
        {
            var margin = document.SectionDefaultPageMargin;
            rtf.Append("\\margl").Append(Twips(margin.Left)).Append("\\margt").Append(Twips(margin.Top))
               .Append("\\margr").Append(Twips(margin.Right)).Append("\\margb").Append(Twips(margin.Bottom)).Append("\r\n");
        }

        private static int Twips(double dip)
        {
            return (int)Math.Round(dip / DipPerTwip);
        }

        private static void WriteBlock(Block block, RadDocument document, StringBuilder rtf, List<string> fonts, List<Color> colors)
        {
            if (block is Paragraph paragraph)
            {
                WriteParagraph(paragraph, document, rtf, fonts, colors, false);
                rtf.Append("\\par\r\n");
            }
            else if (block is Table table)
            {
                WriteTable(table, document, rtf, fonts, colors);
            }
        }

        private static void WriteParagraph(Paragraph paragraph, RadDocument document, StringBuilder rtf, List<string> fonts, List<Color> colors, bool inTable)
        {
            rtf.Append("\\pard");
            if (inTable)
                rtf.Append("\\intbl");
            rtf.Append(paragraph.TextAlignment == RadTextAlignment.Center ? "\\qc" : paragraph.TextAlignment == RadTextAlignment.Right ? "\\qr" : "\\ql");
            rtf.Append("\\li").Append(Twips(paragraph.LeftIndent)).Append("\\sa").Append(Twips(document.ParagraphDefaultSpacingAfter));
            if (paragraph.LineSpacing != 1.0)
                rtf.Append("\\sl").Append((int)Math.Round(240 * paragraph.LineSpacing)).Append("\\slmult1");
            rtf.Append(' ');
            foreach (Inline inline in paragraph.Inlines)
            {
                if (inline is Span span)
                    WriteSpan(span, rtf, fonts, colors);
                else if (inline is ImageInline image)
                    WritePicture(image, rtf);
                else if (inline is FloatingImageBlock floating)
                    WritePicture(floating.ImageInline, rtf);
            }
        }

        /// <summary>
        /// Italic, underline and strikethrough are not written here, so they are lost on export,
        /// unlike Telerik's RTF provider, which writes them.
        /// </summary>
        private static void WriteSpan(Span span, StringBuilder rtf, List<string> fonts, List<Color> colors)
        {
            string font = span.FontFamily == null ? "Arial" : span.FontFamily.Source;
            if (!fonts.Contains(font))
                fonts.Add(font);
            if (!colors.Contains(span.ForeColor))
                colors.Add(span.ForeColor);
            rtf.Append("{\\f").Append(fonts.IndexOf(font))
               .Append("\\fs").Append((int)Math.Round(span.FontSize / DipPerPoint * 2))
               .Append("\\cf").Append(colors.IndexOf(span.ForeColor) + 1);
            if (span.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight())
                rtf.Append("\\b");
            if (span.BaselineAlignment == BaselineAlignment.Subscript)
                rtf.Append("\\sub");
            else if (span.BaselineAlignment == BaselineAlignment.Superscript)
                rtf.Append("\\super");
            rtf.Append(' ');
            foreach (char c in span.Text ?? string.Empty)
            {
                switch (c)
                {
                    case '\\': rtf.Append("\\\\"); break;
                    case '{': rtf.Append("\\{"); break;
                    case '}': rtf.Append("\\}"); break;
                    case '\n': rtf.Append("\\line "); break;
                    case '\t': rtf.Append("\\tab "); break;
                    default:
                        if (c > 127)
                            rtf.Append("\\u").Append((short)c).Append('?');
                        else
                            rtf.Append(c);
                        break;
                }
            }
            rtf.Append('}');
        }

        private static void WritePicture(ImageInline image, StringBuilder rtf)
        {
            byte[] data = image.ImageData;
            if (data == null || data.Length < 4)
                return;
            bool png = data[0] == 0x89 && data[1] == (byte)'P';
            bool jpeg = data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpeg)
                return;
            rtf.Append("{\\pict").Append(png ? "\\pngblip" : "\\jpegblip");
            if (!image.Size.IsEmpty && image.Size.Width > 0)
                rtf.Append("\\picwgoal").Append(Twips(image.Size.Width)).Append("\\pichgoal").Append(Twips(image.Size.Height));
            rtf.Append("\r\n");
            for (int i = 0; i < data.Length; i++)
            {
                rtf.Append(data[i].ToString("x2"));
                if (i % 64 == 63)
                    rtf.Append("\r\n");
            }
            rtf.Append('}');
        }

        private static void WriteTable(Table table, RadDocument document, StringBuilder rtf, List<string> fonts, List<Color> colors)
        {
            double available = ContentWidth(document);
            double width = table.PreferredWidth == null ? available : table.PreferredWidth.Resolve(available);
            int columns = Math.Max(1, table.GridColumnCount);
            foreach (TableRow row in table.Rows)
            {
                rtf.Append("\\trowd\\trgaph").Append(Twips(table.CellPadding.Left)).Append("\\trleft").Append(Twips(table.TableIndent));
                double x = table.TableIndent;
                foreach (TableCell cell in row.Cells)
                {
                    x += width * Math.Max(1, cell.ColumnSpan) / columns;
                    rtf.Append("\\cellx").Append(Twips(x));
                }
                rtf.Append("\r\n");
                foreach (TableCell cell in row.Cells)
                {
                    var paragraphs = cell.Blocks.OfType<Paragraph>().ToList();
                    if (paragraphs.Count == 0)
                        rtf.Append("\\pard\\intbl ");
                    for (int i = 0; i < paragraphs.Count; i++)
                    {
                        WriteParagraph(paragraphs[i], document, rtf, fonts, colors, true);
                        if (i < paragraphs.Count - 1)
                            rtf.Append("\\par ");
                    }
                    rtf.Append("\\cell\r\n");
                }
                rtf.Append("\\row\r\n");
            }
            rtf.Append("\\pard\r\n");
        }

        private enum Destination { Text, Skip, FontTable, ColorTable, Picture }

        private class Picture
        {
            public int Depth;
            public readonly StringBuilder Hex = new StringBuilder();
            public double Width;
            public double Height;
        }

        private class State
        {
            public Destination Destination;
            public bool Bold;
            public int HalfPoints = 24;
            public int Font;
            public int Color;
            public BaselineAlignment Baseline;
            public int UnicodeSkip = 1;
            public Picture Picture;

            public State Clone()
            {
                return (State)MemberwiseClone();
            }
        }

        /// <summary>Reads the RTF that <see cref="Export"/> writes and the plain RTF of other programs.</summary>
        private class Reader
        {
            private static readonly Encoding Ansi = Encoding.GetEncoding(1252);
            private readonly string text;
            private readonly Stack<State> stack = new Stack<State>();
            private readonly Dictionary<int, string> fonts = new Dictionary<int, string>();
            private readonly List<Color> colors = new List<Color>();
            private readonly StringBuilder pending = new StringBuilder();
            private readonly StringBuilder fontName = new StringBuilder();
            private RadDocument document;
            private Section section;
            private Paragraph paragraph;
            private State pendingState;
            private State state = new State();
            private int pos;
            private int red, green, blue;

            public Reader(string text)
            {
                this.text = text ?? string.Empty;
            }

            public RadDocument Read()
            {
                document = CreateDocument(out section);
                while (pos < text.Length)
                {
                    char c = text[pos++];
                    switch (c)
                    {
                        case '{':
                            stack.Push(state);
                            state = state.Clone();
                            break;
                        case '}':
                            if (state.Picture != null && state.Picture.Depth == stack.Count)
                                AddPicture(state.Picture);
                            if (stack.Count > 0)
                                state = stack.Pop();
                            break;
                        case '\\':
                            ReadControl();
                            break;
                        case '\r':
                        case '\n':
                            break;
                        default:
                            Character(c);
                            break;
                    }
                }
                Flush();
                return document;
            }

            private void Character(char c)
            {
                switch (state.Destination)
                {
                    case Destination.Text:
                        Append(c.ToString());
                        break;
                    case Destination.Picture:
                        if (Uri.IsHexDigit(c))
                            state.Picture.Hex.Append(c);
                        break;
                    case Destination.FontTable:
                        if (c == ';')
                        {
                            fonts[state.Font] = fontName.ToString().Trim();
                            fontName.Clear();
                        }
                        else
                            fontName.Append(c);
                        break;
                    case Destination.ColorTable:
                        if (c == ';')
                        {
                            colors.Add(Color.FromRgb((byte)red, (byte)green, (byte)blue));
                            red = green = blue = 0;
                        }
                        break;
                }
            }

            private void ReadControl()
            {
                if (pos >= text.Length)
                    return;
                char c = text[pos];
                if (!char.IsLetter(c))
                {
                    pos++;
                    if (c == '\'' && pos + 2 <= text.Length)
                    {
                        int code;
                        if (int.TryParse(text.Substring(pos, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            Character(Ansi.GetString(new[] { (byte)code })[0]);
                        pos += 2;
                    }
                    else if (c == '*')
                        state.Destination = Destination.Skip;
                    else if (c == '~')
                        Character('\u00A0');
                    else if (c == '\\' || c == '{' || c == '}')
                        Character(c);
                    return;
                }

                int start = pos;
                while (pos < text.Length && char.IsLetter(text[pos]))
                    pos++;
                string word = text.Substring(start, pos - start);
                int numberStart = pos;
                if (pos < text.Length && text[pos] == '-')
                    pos++;
                while (pos < text.Length && char.IsDigit(text[pos]))
                    pos++;
                bool hasParameter = pos > numberStart;
                int parameter = 0;
                if (hasParameter)
                    int.TryParse(text.Substring(numberStart, pos - numberStart), NumberStyles.Integer, CultureInfo.InvariantCulture, out parameter);
                if (pos < text.Length && text[pos] == ' ')
                    pos++;
                Control(word, hasParameter, parameter);
            }

            private void Control(string word, bool hasParameter, int parameter)
            {
                switch (word)
                {
                    case "fonttbl": state.Destination = Destination.FontTable; break;
                    case "colortbl": state.Destination = Destination.ColorTable; break;
                    case "stylesheet":
                    case "info":
                    case "header":
                    case "footer":
                    case "headerl":
                    case "headerr":
                    case "footerl":
                    case "footerr":
                        state.Destination = Destination.Skip;
                        break;
                    case "pict":
                        state.Destination = Destination.Picture;
                        state.Picture = new Picture { Depth = stack.Count };
                        break;
                    case "picwgoal": if (state.Picture != null) state.Picture.Width = parameter * DipPerTwip; break;
                    case "pichgoal": if (state.Picture != null) state.Picture.Height = parameter * DipPerTwip; break;
                    case "red": red = parameter; break;
                    case "green": green = parameter; break;
                    case "blue": blue = parameter; break;
                    case "f": state.Font = parameter; break;
                    case "fs": state.HalfPoints = parameter; break;
                    case "cf": state.Color = parameter; break;
                    case "b": state.Bold = !hasParameter || parameter != 0; break;
                    case "sub": state.Baseline = BaselineAlignment.Subscript; break;
                    case "super": state.Baseline = BaselineAlignment.Superscript; break;
                    case "nosupersub": state.Baseline = BaselineAlignment.Baseline; break;
                    case "plain":
                        state.Bold = false;
                        state.HalfPoints = 24;
                        state.Baseline = BaselineAlignment.Baseline;
                        state.Color = 0;
                        break;
                    case "uc": state.UnicodeSkip = parameter; break;
                    case "u":
                        Character((char)(short)parameter);
                        SkipFallback();
                        break;
                    case "par":
                    case "row":
                        EndParagraph();
                        break;
                    // \page starts a new section here; Telerik's reader keeps it as a page break
                    // inside the current section.
                    case "sect":
                    case "page":
                        EndParagraph();
                        section = new Section();
                        document.Sections.Add(section);
                        break;
                    case "line": Character('\n'); break;
                    case "tab":
                    case "cell":
                        Character('\t');
                        break;
                    case "pard":
                        if (state.Destination == Destination.Text && paragraph != null)
                        {
                            Flush();
                            paragraph.TextAlignment = RadTextAlignment.Left;
                            paragraph.LeftIndent = 0;
                            paragraph.LineSpacing = 1.0;
                        }
                        break;
                    case "ql": CurrentParagraph().TextAlignment = RadTextAlignment.Left; break;
                    case "qc": CurrentParagraph().TextAlignment = RadTextAlignment.Center; break;
                    case "qr": CurrentParagraph().TextAlignment = RadTextAlignment.Right; break;
                    case "li": CurrentParagraph().LeftIndent = parameter * DipPerTwip; break;
                    case "sl": if (parameter > 0) CurrentParagraph().LineSpacing = parameter / 240.0; break;
                }
            }

            private void SkipFallback()
            {
                for (int i = 0; i < state.UnicodeSkip && pos < text.Length; i++)
                {
                    if (text[pos] == '\\' && pos + 1 < text.Length && text[pos + 1] == '\'')
                        pos += 4;
                    else if (text[pos] == '{' || text[pos] == '}' || text[pos] == '\\')
                        return;
                    else
                        pos++;
                }
            }

            private Paragraph CurrentParagraph()
            {
                if (paragraph == null)
                {
                    paragraph = new Paragraph();
                    section.Blocks.Add(paragraph);
                }
                return paragraph;
            }

            private void Append(string s)
            {
                if (pendingState != null && !SameFormat(pendingState, state))
                    Flush();
                if (pendingState == null)
                    pendingState = state.Clone();
                pending.Append(s);
            }

            private static bool SameFormat(State a, State b)
            {
                return a.Bold == b.Bold && a.HalfPoints == b.HalfPoints && a.Font == b.Font && a.Color == b.Color && a.Baseline == b.Baseline;
            }

            private void Flush()
            {
                if (pendingState == null)
                    return;
                var span = new Span(pending.ToString())
                {
                    FontSize = pendingState.HalfPoints / 2.0 * DipPerPoint,
                    FontWeight = pendingState.Bold ? FontWeights.Bold : FontWeights.Normal,
                    BaselineAlignment = pendingState.Baseline,
                };
                string font;
                if (fonts.TryGetValue(pendingState.Font, out font) && font.Length > 0)
                    span.FontFamily = new FontFamily(font);
                if (pendingState.Color > 0 && pendingState.Color <= colors.Count)
                    span.ForeColor = colors[pendingState.Color - 1];
                CurrentParagraph().Inlines.Add(span);
                pending.Clear();
                pendingState = null;
            }

            private void EndParagraph()
            {
                if (state.Destination != Destination.Text)
                    return;
                Flush();
                CurrentParagraph();
                paragraph = null;
            }

            private void AddPicture(Picture picture)
            {
                string hex = picture.Hex.ToString();
                var data = new byte[hex.Length / 2];
                for (int i = 0; i < data.Length; i++)
                    data[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                Flush();
                Size size = picture.Width > 0 ? new Size(picture.Width, picture.Height) : Size.Empty;
                CurrentParagraph().Inlines.Add(new ImageInline(data, size));
            }
        }
    }
}
