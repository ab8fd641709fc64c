// Stand-in for PdfSharp.Xps (PdfSharp.Xps.XpsConverter): writes a PDF with one page per XPS fixed page, of the same size, holding the page's text where it stands; other graphics are left out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using PdfSharp.Xps.XpsModel;

namespace PdfSharp.Xps
{
    public static class XpsConverter
    {
        /// <summary>Converts the document at documentIndex of the package to a PDF file.</summary>
        public static void Convert(XpsDocument xpsDocument, string pdfFilename, int documentIndex)
        {
            if (xpsDocument == null)
                throw new ArgumentNullException(nameof(xpsDocument));
            var pdf = new PdfWriter();
            foreach (var page in xpsDocument.GetFixedPages(documentIndex))
            {
                double width = Number((string)page.Attribute("Width"), 816);
                double height = Number((string)page.Attribute("Height"), 1056);
                var texts = new List<PlacedText>();
                var resources = new Dictionary<string, XElement>();
                foreach (var element in page.Descendants())
                {
                    var key = element.Attributes().FirstOrDefault(a => a.Name.LocalName == "Key");
                    if (key != null && !resources.ContainsKey(key.Value))
                        resources[key.Value] = element;
                }
                Walk(page, Matrix.Identity, null, resources, texts);
                pdf.AddPage(width, height, texts);
            }
            using (var file = new FileStream(pdfFilename, FileMode.Create, FileAccess.Write))
                pdf.Write(file);
        }

        /// <summary>Collects the text of the element's Glyphs, placed through the transforms and brushes above them.</summary>
        private static void Walk(XElement element, Matrix parent, Rect? clip, Dictionary<string, XElement> resources, List<PlacedText> texts)
        {
            foreach (var child in element.Elements())
            {
                string name = child.Name.LocalName;
                if (name.Contains(".") || name == "ResourceDictionary")
                    continue;
                var matrix = Transform(child, "RenderTransform", resources) * parent;
                if (name == "Glyphs")
                {
                    string text = (string)child.Attribute("UnicodeString");
                    if (string.IsNullOrEmpty(text))
                        continue;
                    if (text.StartsWith("{}"))
                        text = text.Substring(2);
                    double x = Number((string)child.Attribute("OriginX"), 0), y = Number((string)child.Attribute("OriginY"), 0);
                    var origin = matrix.Apply(x, y);
                    // Each Glyphs run is kept or dropped whole, by whether its origin lies in the
                    // viewport clip of the visual brushes above it, and the elements' own Clip
                    // attributes are never read; the real PdfSharp.Xps converter clips the text it
                    // draws to those areas instead.
                    if (clip.HasValue && !clip.Value.Contains(origin.Item1, origin.Item2))
                        continue;
                    // Only a run's origin and em size are used: its FontUri, Fill, Indices and
                    // StyleSimulations are not read, so every run is set in Helvetica, with
                    // Helvetica's spacing and PDF's default black; the real converter draws the
                    // glyphs of the document's own font, with their own advances and brush.
                    double size = Number((string)child.Attribute("FontRenderingEmSize"), 12) * matrix.VerticalScale;
                    texts.Add(new PlacedText { X = origin.Item1, Y = origin.Item2, Size = size, Text = text });
                }
                else if (name == "Path")
                {
                    var brush = Property(child, "Fill", resources);
                    if (brush != null && brush.Name.LocalName == "VisualBrush")
                        WalkBrush(brush, matrix, clip, resources, texts);
                }
                else
                {
                    Walk(child, matrix, clip, resources, texts);
                }
            }
        }

        /// <summary>The brush's visual maps its Viewbox onto its Viewport; only what lands in the viewport is kept.</summary>
        private static void WalkBrush(XElement brush, Matrix pathMatrix, Rect? clip, Dictionary<string, XElement> resources, List<PlacedText> texts)
        {
            var visual = brush.Elements().FirstOrDefault(e => e.Name.LocalName == "VisualBrush.Visual");
            if (visual == null)
                return;
            var viewbox = Rect.Parse((string)brush.Attribute("Viewbox"));
            var viewport = Rect.Parse((string)brush.Attribute("Viewport"));
            if (viewbox.Width <= 0 || viewbox.Height <= 0)
                return;
            var brushMatrix = Transform(brush, "Transform", resources) * pathMatrix;
            var map = new Matrix(viewport.Width / viewbox.Width, 0, 0, viewport.Height / viewbox.Height,
                viewport.X - viewbox.X * viewport.Width / viewbox.Width, viewport.Y - viewbox.Y * viewport.Height / viewbox.Height);
            var area = brushMatrix.Bounds(viewport);
            Walk(visual, map * brushMatrix, clip.HasValue ? clip.Value.Intersect(area) : area, resources, texts);
        }

        private static Matrix Transform(XElement element, string property, Dictionary<string, XElement> resources)
        {
            string text = (string)element.Attribute(property);
            if (text != null && !text.StartsWith("{"))
                return Matrix.Parse(text);
            var transform = Property(element, property, resources);
            return transform == null ? Matrix.Identity : Matrix.Parse((string)transform.Attribute("Matrix"));
        }

        /// <summary>A property given as a child element, or as a static resource reference.</summary>
        private static XElement Property(XElement element, string property, Dictionary<string, XElement> resources)
        {
            string text = (string)element.Attribute(property);
            if (text != null && text.StartsWith("{StaticResource"))
            {
                XElement found;
                resources.TryGetValue(text.Substring(15).Trim(' ', '}'), out found);
                return found;
            }
            var holder = element.Elements().FirstOrDefault(e => e.Name.LocalName == element.Name.LocalName + "." + property);
            return holder?.Elements().FirstOrDefault();
        }

        internal static double Number(string text, double fallback)
        {
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        internal class PlacedText
        {
            public double X, Y, Size;
            public string Text;
        }

        private struct Rect
        {
            public double X, Y, Width, Height;

            public static Rect Parse(string text)
            {
                var n = (text ?? "0,0,0,0").Split(',').Select(s => Number(s.Trim(), 0)).ToArray();
                return new Rect { X = n[0], Y = n[1], Width = n[2], Height = n[3] };
            }

            public bool Contains(double x, double y)
            {
                return x >= X && x <= X + Width && y >= Y && y <= Y + Height;
            }

            public Rect Intersect(Rect other)
            {
                double left = Math.Max(X, other.X), top = Math.Max(Y, other.Y);
                double right = Math.Min(X + Width, other.X + other.Width), bottom = Math.Min(Y + Height, other.Y + other.Height);
                return new Rect { X = left, Y = top, Width = Math.Max(0, right - left), Height = Math.Max(0, bottom - top) };
            }
        }

        /// <summary>An XPS affine matrix "M11,M12,M21,M22,OffsetX,OffsetY"; a * b applies a first.</summary>
        private struct Matrix
        {
            public readonly double M11, M12, M21, M22, Dx, Dy;

            public Matrix(double m11, double m12, double m21, double m22, double dx, double dy)
            {
                M11 = m11; M12 = m12; M21 = m21; M22 = m22; Dx = dx; Dy = dy;
            }

            public static Matrix Identity
            {
                get { return new Matrix(1, 0, 0, 1, 0, 0); }
            }

            public double VerticalScale
            {
                get { return Math.Sqrt(M21 * M21 + M22 * M22); }
            }

            public static Matrix Parse(string text)
            {
                var n = (text ?? string.Empty).Split(',').Select(s => Number(s.Trim(), double.NaN)).ToArray();
                return n.Length == 6 && n.All(v => !double.IsNaN(v)) ? new Matrix(n[0], n[1], n[2], n[3], n[4], n[5]) : Identity;
            }

            public static Matrix operator *(Matrix a, Matrix b)
            {
                return new Matrix(
                    a.M11 * b.M11 + a.M12 * b.M21, a.M11 * b.M12 + a.M12 * b.M22,
                    a.M21 * b.M11 + a.M22 * b.M21, a.M21 * b.M12 + a.M22 * b.M22,
                    a.Dx * b.M11 + a.Dy * b.M21 + b.Dx, a.Dx * b.M12 + a.Dy * b.M22 + b.Dy);
            }

            public Tuple<double, double> Apply(double x, double y)
            {
                return Tuple.Create(x * M11 + y * M21 + Dx, x * M12 + y * M22 + Dy);
            }

            public Rect Bounds(Rect r)
            {
                var corners = new[] { Apply(r.X, r.Y), Apply(r.X + r.Width, r.Y), Apply(r.X, r.Y + r.Height), Apply(r.X + r.Width, r.Y + r.Height) };
                double left = corners.Min(c => c.Item1), top = corners.Min(c => c.Item2);
                return new Rect { X = left, Y = top, Width = corners.Max(c => c.Item1) - left, Height = corners.Max(c => c.Item2) - top };
            }
        }

        /// <summary>A PDF of text pages in the standard Helvetica font.</summary>
        private class PdfWriter
        {
            private readonly List<Tuple<double, double, List<PlacedText>>> _pages = new List<Tuple<double, double, List<PlacedText>>>();

            public void AddPage(double width, double height, List<PlacedText> texts)
            {
                _pages.Add(Tuple.Create(width, height, texts));
            }

            public void Write(Stream output)
            {
                var latin = Encoding.GetEncoding(28591);
                var objects = new List<byte[]>
                {
                    latin.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"),
                    null,
                    latin.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"),
                };
                var kids = new List<string>();
                foreach (var page in _pages)
                {
                    // XPS units are 1/96 inch, PDF units 1/72 inch; PDF's y axis points up.
                    double w = page.Item1 * 0.75, h = page.Item2 * 0.75;
                    var content = new StringBuilder();
                    foreach (var t in page.Item3)
                        content.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 {0:0.##} Tf {1:0.##} {2:0.##} Td ({3}) Tj ET\n", t.Size * 0.75, t.X * 0.75, h - t.Y * 0.75, Escape(t.Text));
                    var bytes = latin.GetBytes(content.ToString());
                    objects.Add(Concat(latin.GetBytes("<< /Length " + bytes.Length + " >>\nstream\n"), bytes, latin.GetBytes("\nendstream")));
                    int contentNumber = objects.Count;
                    objects.Add(latin.GetBytes(string.Format(CultureInfo.InvariantCulture,
                        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>", w, h, contentNumber)));
                    kids.Add(objects.Count + " 0 R");
                }
                objects[1] = latin.GetBytes("<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>");

                var offsets = new List<long>();
                long position = 0;
                Action<byte[]> write = b => { output.Write(b, 0, b.Length); position += b.Length; };
                write(latin.GetBytes("%PDF-1.4\n"));
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(position);
                    write(Concat(latin.GetBytes((i + 1) + " 0 obj\n"), objects[i], latin.GetBytes("\nendobj\n")));
                }
                long xref = position;
                var table = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                foreach (var offset in offsets)
                    table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
                table.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                write(latin.GetBytes(table.ToString()));
            }

            private static string Escape(string text)
            {
                var s = new StringBuilder();
                foreach (char c in text)
                {
                    if (c == '\\' || c == '(' || c == ')')
                        s.Append('\\');
                    // Characters above 255 become '?' because every page draws with the standard
                    // Helvetica font, one byte per character; the real converter draws such
                    // characters with the document's own font.
                    s.Append(c > 255 ? '?' : c);
                }
                return s.ToString();
            }

            private static byte[] Concat(params byte[][] parts)
            {
                return parts.SelectMany(p => p).ToArray();
            }
        }
    }
}
