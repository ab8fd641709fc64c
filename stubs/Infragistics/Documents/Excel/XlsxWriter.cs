// Stand-in for the Infragistics Excel engine (Infragistics.Documents.Excel): writes a workbook as an Office Open XML (.xlsx) package.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;

namespace Infragistics.Documents.Excel
{
    internal static class XlsxWriter
    {
        private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string PackageRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";

        public static string ColumnName(int columnIndex)
        {
            var name = new StringBuilder();
            for (int n = columnIndex + 1; n > 0; n = (n - 1) / 26)
                name.Insert(0, (char)('A' + (n - 1) % 26));
            return name.ToString();
        }

        public static void Write(Workbook workbook, Stream stream)
        {
            if (!workbook.Worksheets.Any())
                throw new InvalidOperationException("A workbook needs at least one worksheet to be saved.");

            var styles = new StyleTable();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                var sheets = workbook.Worksheets.ToList();
                for (int i = 0; i < sheets.Count; i++)
                    WritePart(zip, "xl/worksheets/sheet" + (i + 1) + ".xml", w => WriteSheet(w, sheets[i], styles));
                WritePart(zip, "xl/styles.xml", styles.Write);
                WritePart(zip, "xl/workbook.xml", w => WriteWorkbook(w, sheets));
                WritePart(zip, "xl/_rels/workbook.xml.rels", w => WriteWorkbookRels(w, sheets.Count));
                WritePart(zip, "_rels/.rels", w =>
                {
                    w.WriteStartElement("Relationships", PackageRelNs);
                    Relationship(w, "rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "xl/workbook.xml");
                    w.WriteEndElement();
                });
                // Every format, Excel97To2003 included, is saved here as an .xlsx package, and
                // only Excel2007MacroEnabled changes the workbook's content type; Infragistics
                // instead writes the binary .xls format when the format is Excel97To2003.
                WritePart(zip, "[Content_Types].xml", w => WriteContentTypes(w, workbook.CurrentFormat, sheets.Count));
            }
        }

        private static void WritePart(ZipArchive zip, string name, Action<XmlWriter> write)
        {
            var entry = zip.CreateEntry(name);
            using (var entryStream = entry.Open())
            using (var w = XmlWriter.Create(entryStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                w.WriteStartDocument(true);
                write(w);
                w.WriteEndDocument();
            }
        }

        private static void Relationship(XmlWriter w, string id, string type, string target)
        {
            w.WriteStartElement("Relationship", PackageRelNs);
            w.WriteAttributeString("Id", id);
            w.WriteAttributeString("Type", type);
            w.WriteAttributeString("Target", target);
            w.WriteEndElement();
        }

        private static void WriteContentTypes(XmlWriter w, WorkbookFormat format, int sheetCount)
        {
            const string ns = "http://schemas.openxmlformats.org/package/2006/content-types";
            w.WriteStartElement("Types", ns);
            w.WriteStartElement("Default", ns);
            w.WriteAttributeString("Extension", "rels");
            w.WriteAttributeString("ContentType", "application/vnd.openxmlformats-package.relationships+xml");
            w.WriteEndElement();
            w.WriteStartElement("Default", ns);
            w.WriteAttributeString("Extension", "xml");
            w.WriteAttributeString("ContentType", "application/xml");
            w.WriteEndElement();
            Override(w, ns, "/xl/workbook.xml", format == WorkbookFormat.Excel2007MacroEnabled
                ? "application/vnd.ms-excel.sheet.macroEnabled.main+xml"
                : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
            Override(w, ns, "/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");
            for (int i = 1; i <= sheetCount; i++)
                Override(w, ns, "/xl/worksheets/sheet" + i + ".xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
            w.WriteEndElement();
        }

        private static void Override(XmlWriter w, string ns, string part, string contentType)
        {
            w.WriteStartElement("Override", ns);
            w.WriteAttributeString("PartName", part);
            w.WriteAttributeString("ContentType", contentType);
            w.WriteEndElement();
        }

        private static void WriteWorkbook(XmlWriter w, List<Worksheet> sheets)
        {
            w.WriteStartElement("workbook", MainNs);
            w.WriteAttributeString("xmlns", "r", null, RelNs);
            w.WriteStartElement("sheets", MainNs);
            for (int i = 0; i < sheets.Count; i++)
            {
                w.WriteStartElement("sheet", MainNs);
                w.WriteAttributeString("name", sheets[i].Name);
                w.WriteAttributeString("sheetId", (i + 1).ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("id", RelNs, "rId" + (i + 1));
                w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();
        }

        private static void WriteWorkbookRels(XmlWriter w, int sheetCount)
        {
            w.WriteStartElement("Relationships", PackageRelNs);
            for (int i = 1; i <= sheetCount; i++)
                Relationship(w, "rId" + i, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", "worksheets/sheet" + i + ".xml");
            Relationship(w, "rId" + (sheetCount + 1), "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles", "styles.xml");
            w.WriteEndElement();
        }

        private static void WriteSheet(XmlWriter w, Worksheet sheet, StyleTable styles)
        {
            var inv = CultureInfo.InvariantCulture;
            w.WriteStartElement("worksheet", MainNs);

            w.WriteStartElement("sheetFormatPr", MainNs);
            w.WriteAttributeString("defaultColWidth", (sheet.DefaultColumnWidth / 256.0).ToString("0.##", inv));
            w.WriteAttributeString("defaultRowHeight", (sheet.DefaultRowHeight / 20.0).ToString("0.##", inv));
            w.WriteEndElement();

            var widths = sheet.Columns.Items.Where(c => c.Value.Width256.HasValue).ToList();
            if (widths.Count > 0)
            {
                w.WriteStartElement("cols", MainNs);
                foreach (var column in widths)
                {
                    string index = (column.Key + 1).ToString(inv);
                    w.WriteStartElement("col", MainNs);
                    w.WriteAttributeString("min", index);
                    w.WriteAttributeString("max", index);
                    w.WriteAttributeString("width", (column.Value.Width256.Value / 256.0).ToString("0.##", inv));
                    w.WriteAttributeString("customWidth", "1");
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }

            w.WriteStartElement("sheetData", MainNs);
            var rowIndexes = sheet.Cells.Keys.Select(k => k.Row).Concat(sheet.Rows.Items.Keys).Distinct().OrderBy(r => r);
            foreach (int rowIndex in rowIndexes)
            {
                WorksheetRow row;
                sheet.Rows.Items.TryGetValue(rowIndex, out row);
                var rowFormat = row != null && !row.CellFormat.IsDefault ? row.CellFormat : null;

                w.WriteStartElement("row", MainNs);
                // A row carries only its number and, when set, its style; no height or hidden flag
                // is written, so every row comes back at the sheet's default height, unlike
                // Infragistics, which saves each row's own height and hidden state.
                w.WriteAttributeString("r", (rowIndex + 1).ToString(inv));
                if (rowFormat != null)
                {
                    w.WriteAttributeString("s", styles.IndexOf(rowFormat).ToString(inv));
                    w.WriteAttributeString("customFormat", "1");
                }
                foreach (var cell in sheet.Cells.Values.Where(c => c.RowIndex == rowIndex).OrderBy(c => c.ColumnIndex))
                    WriteCell(w, cell, cell.CellFormat.Over(rowFormat), styles);
                w.WriteEndElement();
            }
            w.WriteEndElement();

            var merged = sheet.MergedCellsRegions.ToList();
            if (merged.Count > 0)
            {
                w.WriteStartElement("mergeCells", MainNs);
                w.WriteAttributeString("count", merged.Count.ToString(inv));
                foreach (var region in merged)
                {
                    w.WriteStartElement("mergeCell", MainNs);
                    w.WriteAttributeString("ref", ColumnName(region.FirstColumn) + (region.FirstRow + 1) + ":" + ColumnName(region.LastColumn) + (region.LastRow + 1));
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        private static void WriteCell(XmlWriter w, WorksheetCell cell, WorksheetCellFormat format, StyleTable styles)
        {
            var inv = CultureInfo.InvariantCulture;
            object value = cell.Value;
            if (value is DateTime && format.FormatString == null)
            {
                format = new WorksheetCellFormat { FormatString = "yyyy-mm-dd hh:mm:ss" }.Over(format);
            }
            if (value == null && format.IsDefault)
                return;

            w.WriteStartElement("c", MainNs);
            w.WriteAttributeString("r", ColumnName(cell.ColumnIndex) + (cell.RowIndex + 1));
            if (!format.IsDefault)
                w.WriteAttributeString("s", styles.IndexOf(format).ToString(inv));

            switch (value)
            {
                case null:
                    break;
                case bool b:
                    w.WriteAttributeString("t", "b");
                    w.WriteElementString("v", MainNs, b ? "1" : "0");
                    break;
                case DateTime d:
                    w.WriteElementString("v", MainNs, d.ToOADate().ToString("R", inv));
                    break;
                case double _:
                case float _:
                case decimal _:
                case int _:
                case long _:
                case short _:
                case byte _:
                case uint _:
                case ulong _:
                case ushort _:
                case sbyte _:
                    double number = Convert.ToDouble(value, inv);
                    if (double.IsNaN(number) || double.IsInfinity(number))
                    {
                        WriteInlineString(w, number.ToString(inv));
                    }
                    else
                    {
                        w.WriteElementString("v", MainNs, number.ToString("R", inv));
                    }
                    break;
                default:
                    WriteInlineString(w, Convert.ToString(value, CultureInfo.CurrentCulture));
                    break;
            }
            w.WriteEndElement();
        }

        private static void WriteInlineString(XmlWriter w, string text)
        {
            w.WriteAttributeString("t", "inlineStr");
            w.WriteStartElement("is", MainNs);
            w.WriteStartElement("t", MainNs);
            w.WriteAttributeString("xml", "space", null, "preserve");
            w.WriteString(text);
            w.WriteEndElement();
            w.WriteEndElement();
        }

        /// <summary>The distinct cell formats of a workbook, written as styles.xml.</summary>
        private class StyleTable
        {
            private readonly List<WorksheetCellFormat> _formats = new List<WorksheetCellFormat> { new WorksheetCellFormat() };
            private readonly Dictionary<string, int> _indexes = new Dictionary<string, int>();

            public StyleTable()
            {
                _indexes.Add(_formats[0].Key, 0);
            }

            public int IndexOf(WorksheetCellFormat format)
            {
                int index;
                if (!_indexes.TryGetValue(format.Key, out index))
                {
                    index = _formats.Count;
                    _formats.Add(format);
                    _indexes.Add(format.Key, index);
                }
                return index;
            }

            public void Write(XmlWriter w)
            {
                var inv = CultureInfo.InvariantCulture;
                var numFmts = _formats.Select(f => f.FormatString).Where(s => s != null).Distinct().ToList();
                var fills = new List<string>();
                var borders = new List<string>();
                foreach (var f in _formats)
                {
                    string fill = FillKey(f.Fill);
                    if (fill != null && !fills.Contains(fill)) fills.Add(fill);
                    string border = BorderKey(f);
                    if (border != null && !borders.Contains(border)) borders.Add(border);
                }

                w.WriteStartElement("styleSheet", MainNs);

                if (numFmts.Count > 0)
                {
                    w.WriteStartElement("numFmts", MainNs);
                    w.WriteAttributeString("count", numFmts.Count.ToString(inv));
                    for (int i = 0; i < numFmts.Count; i++)
                    {
                        w.WriteStartElement("numFmt", MainNs);
                        w.WriteAttributeString("numFmtId", (164 + i).ToString(inv));
                        w.WriteAttributeString("formatCode", numFmts[i]);
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }

                // Of a format's font, only Bold is saved: every cell gets 11-point Calibri,
                // regular or bold, so any other font setting is lost, unlike Infragistics, which
                // writes the whole font of each format.
                w.WriteStartElement("fonts", MainNs);
                w.WriteAttributeString("count", "2");
                foreach (bool bold in new[] { false, true })
                {
                    w.WriteStartElement("font", MainNs);
                    if (bold) w.WriteElement("b");
                    w.WriteElement("sz", "val", "11");
                    w.WriteElement("name", "val", "Calibri");
                    w.WriteEndElement();
                }
                w.WriteEndElement();

                w.WriteStartElement("fills", MainNs);
                w.WriteAttributeString("count", (2 + fills.Count).ToString(inv));
                WritePatternFill(w, "none", null, null);
                WritePatternFill(w, "gray125", null, null);
                foreach (var fill in fills)
                {
                    var parts = fill.Split(':');
                    WritePatternFill(w, parts[0], parts[1], parts[2]);
                }
                w.WriteEndElement();

                w.WriteStartElement("borders", MainNs);
                w.WriteAttributeString("count", (1 + borders.Count).ToString(inv));
                WriteBorder(w, new[] { "", "", "", "" });
                foreach (var border in borders)
                    WriteBorder(w, border.Split(':'));
                w.WriteEndElement();

                w.WriteStartElement("cellXfs", MainNs);
                w.WriteAttributeString("count", _formats.Count.ToString(inv));
                foreach (var f in _formats)
                {
                    string fill = FillKey(f.Fill);
                    string border = BorderKey(f);
                    w.WriteStartElement("xf", MainNs);
                    w.WriteAttributeString("numFmtId", (f.FormatString == null ? 0 : 164 + numFmts.IndexOf(f.FormatString)).ToString(inv));
                    w.WriteAttributeString("fontId", f.Font.Bold == ExcelDefaultableBoolean.True ? "1" : "0");
                    w.WriteAttributeString("fillId", (fill == null ? 0 : 2 + fills.IndexOf(fill)).ToString(inv));
                    w.WriteAttributeString("borderId", (border == null ? 0 : 1 + borders.IndexOf(border)).ToString(inv));
                    if (f.FormatString != null) w.WriteAttributeString("applyNumberFormat", "1");
                    if (f.Font.Bold == ExcelDefaultableBoolean.True) w.WriteAttributeString("applyFont", "1");
                    if (fill != null) w.WriteAttributeString("applyFill", "1");
                    if (border != null) w.WriteAttributeString("applyBorder", "1");
                    bool align = f.Alignment != HorizontalCellAlignment.Default || f.VerticalAlignment != VerticalCellAlignment.Default
                                 || f.WrapText == ExcelDefaultableBoolean.True || f.ShrinkToFit == ExcelDefaultableBoolean.True;
                    if (align)
                    {
                        w.WriteAttributeString("applyAlignment", "1");
                        w.WriteStartElement("alignment", MainNs);
                        if (f.Alignment != HorizontalCellAlignment.Default)
                            w.WriteAttributeString("horizontal", f.Alignment.ToString().ToLowerInvariant());
                        if (f.VerticalAlignment != VerticalCellAlignment.Default)
                            w.WriteAttributeString("vertical", f.VerticalAlignment.ToString().ToLowerInvariant());
                        if (f.WrapText == ExcelDefaultableBoolean.True) w.WriteAttributeString("wrapText", "1");
                        if (f.ShrinkToFit == ExcelDefaultableBoolean.True) w.WriteAttributeString("shrinkToFit", "1");
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }
                w.WriteEndElement();

                w.WriteEndElement();
            }

            private static string FillKey(CellFill fill)
            {
                if (fill == null)
                    return null;
                // Any pattern other than Solid is saved as gray0625, so every other
                // FillPatternStyle is lost; Infragistics keeps the pattern that was set.
                string pattern = fill.Pattern == FillPatternStyle.Solid ? "solid" : "gray0625";
                return pattern + ":" + Rgb(fill.Foreground) + ":" + Rgb(fill.Background);
            }

            private static string BorderKey(WorksheetCellFormat f)
            {
                var sides = new[] { f.LeftBorderStyle, f.RightBorderStyle, f.TopBorderStyle, f.BottomBorderStyle };
                if (sides.All(s => s == CellBorderLineStyle.Default))
                    return null;
                return string.Join(":", sides.Select(s => s == CellBorderLineStyle.Default ? "" : s.ToString().ToLowerInvariant()));
            }

            private static string Rgb(Color color)
            {
                return color.ToArgb().ToString("X8", CultureInfo.InvariantCulture);
            }

            private static void WritePatternFill(XmlWriter w, string pattern, string foreground, string background)
            {
                w.WriteStartElement("fill", MainNs);
                w.WriteStartElement("patternFill", MainNs);
                w.WriteAttributeString("patternType", pattern);
                if (foreground != null) w.WriteElement("fgColor", "rgb", foreground);
                if (background != null) w.WriteElement("bgColor", "rgb", background);
                w.WriteEndElement();
                w.WriteEndElement();
            }

            private static void WriteBorder(XmlWriter w, string[] sides)
            {
                w.WriteStartElement("border", MainNs);
                string[] names = { "left", "right", "top", "bottom" };
                for (int i = 0; i < names.Length; i++)
                {
                    if (sides[i].Length == 0)
                    {
                        w.WriteElement(names[i]);
                    }
                    else
                    {
                        w.WriteStartElement(names[i], MainNs);
                        w.WriteAttributeString("style", sides[i]);
                        // Every styled border side is written with the automatic color, whereas
                        // Infragistics saves the border colors set on the format.
                        w.WriteElement("color", "auto", "1");
                        w.WriteEndElement();
                    }
                }
                w.WriteElement("diagonal");
                w.WriteEndElement();
            }
        }

        private static void WriteElement(this XmlWriter w, string name, string attribute = null, string value = null)
        {
            w.WriteStartElement(name, MainNs);
            if (attribute != null)
                w.WriteAttributeString(attribute, value);
            w.WriteEndElement();
        }
    }
}
