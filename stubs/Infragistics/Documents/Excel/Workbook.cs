// Stand-in for the Infragistics Excel engine (Infragistics.Documents.Excel): an in-memory workbook whose Save writes an .xlsx file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Infragistics.Documents.Excel
{
    /// <summary>A workbook held in memory; Save writes it as an Office Open XML spreadsheet.</summary>
    public class Workbook
    {
        public Workbook()
        {
            Worksheets = new WorksheetCollection();
            // The stub defaults to Excel2007; a Workbook built with the Infragistics parameterless
            // constructor defaults to the Excel97To2003 format.
            CurrentFormat = WorkbookFormat.Excel2007;
        }

        public WorksheetCollection Worksheets { get; }

        internal WorkbookFormat CurrentFormat { get; private set; }

        public void SetCurrentFormat(WorkbookFormat format)
        {
            CurrentFormat = format;
        }

        public void Save(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
            {
                // The stub always writes .xlsx whatever CurrentFormat holds; Infragistics writes
                // the file in the workbook's CurrentFormat, so Excel97To2003 gives a binary .xls
                // there.
                XlsxWriter.Write(this, stream);
            }
        }
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly List<Worksheet> _sheets = new List<Worksheet>();

        /// <summary>Adds a sheet; names are unique within a workbook, ignoring case.</summary>
        public Worksheet Add(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A worksheet needs a name.", nameof(name));
            if (_sheets.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("The workbook already has a worksheet named '" + name + "'.", nameof(name));
            var sheet = new Worksheet(name);
            _sheets.Add(sheet);
            return sheet;
        }

        public IEnumerator<Worksheet> GetEnumerator()
        {
            return _sheets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Worksheet
    {
        internal readonly Dictionary<(int Row, int Column), WorksheetCell> Cells = new Dictionary<(int, int), WorksheetCell>();

        internal Worksheet(string name)
        {
            Name = name;
            Rows = new WorksheetRowCollection();
            Columns = new WorksheetColumnCollection();
            MergedCellsRegions = new WorksheetMergedCellsRegionCollection();
            DefaultColumnWidth = 2048;
            DefaultRowHeight = 300;
        }

        public string Name { get; set; }

        public WorksheetRowCollection Rows { get; }

        public WorksheetColumnCollection Columns { get; }

        public WorksheetMergedCellsRegionCollection MergedCellsRegions { get; }

        /// <summary>Default column width, in 256ths of the width of the '0' character.</summary>
        public int DefaultColumnWidth { get; set; }

        /// <summary>Default row height, in twips (1/20 of a point).</summary>
        public int DefaultRowHeight { get; set; }

        /// <summary>The cell at an A1-style address such as "C12"; it is created when first asked for.</summary>
        public WorksheetCell GetCell(string address)
        {
            int row, column;
            ParseAddress(address, out row, out column);
            WorksheetCell cell;
            if (!Cells.TryGetValue((row, column), out cell))
            {
                cell = new WorksheetCell(row, column);
                Cells.Add((row, column), cell);
            }
            return cell;
        }

        internal WorksheetCell GetCell(int row, int column)
        {
            return GetCell(XlsxWriter.ColumnName(column) + (row + 1));
        }

        private static void ParseAddress(string address, out int row, out int column)
        {
            if (address == null)
                throw new ArgumentNullException(nameof(address));
            var text = address.Trim().ToUpperInvariant();
            int i = 0;
            column = 0;
            while (i < text.Length && text[i] >= 'A' && text[i] <= 'Z')
            {
                column = column * 26 + (text[i] - 'A' + 1);
                i++;
            }
            int rowNumber;
            if (i == 0 || i == text.Length || !int.TryParse(text.Substring(i), out rowNumber) || rowNumber < 1)
                throw new ArgumentException("'" + address + "' is not a valid cell address.", nameof(address));
            row = rowNumber - 1;
            column -= 1;
        }
    }

    public class WorksheetCell
    {
        internal WorksheetCell(int rowIndex, int columnIndex)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
        }

        internal int RowIndex { get; }
        internal int ColumnIndex { get; }

        public object Value { get; set; }

        public WorksheetCellFormat CellFormat { get; } = new WorksheetCellFormat();
    }

    public class WorksheetRow
    {
        public WorksheetCellFormat CellFormat { get; } = new WorksheetCellFormat();
    }

    public class WorksheetRowCollection
    {
        internal readonly SortedDictionary<int, WorksheetRow> Items = new SortedDictionary<int, WorksheetRow>();

        public WorksheetRow this[int index]
        {
            get
            {
                if (index < 0)
                    throw new ArgumentOutOfRangeException(nameof(index));
                WorksheetRow row;
                if (!Items.TryGetValue(index, out row))
                    Items.Add(index, row = new WorksheetRow());
                return row;
            }
        }
    }

    public class WorksheetColumn
    {
        /// <summary>Width in 256ths of a character, or null for the sheet's default width.</summary>
        internal double? Width256 { get; private set; }

        /// <summary>
        /// The units argument is ignored, and value is always read as pixels: for example, 40 gives
        /// (40 - 5) / 7 × 256 = 1280. Infragistics converts the value according to the given
        /// WorksheetColumnWidthUnit.
        /// </summary>
        public void SetWidth(double value, WorksheetColumnWidthUnit units)
        {
            // A character of the default font is 7 pixels wide with 5 pixels of padding.
            Width256 = Math.Max(0, (value - 5) / 7.0) * 256;
        }
    }

    public class WorksheetColumnCollection
    {
        internal readonly SortedDictionary<int, WorksheetColumn> Items = new SortedDictionary<int, WorksheetColumn>();

        public WorksheetColumn this[int index]
        {
            get
            {
                if (index < 0)
                    throw new ArgumentOutOfRangeException(nameof(index));
                WorksheetColumn column;
                if (!Items.TryGetValue(index, out column))
                    Items.Add(index, column = new WorksheetColumn());
                return column;
            }
        }
    }

    public class WorksheetMergedCellsRegion
    {
        internal WorksheetMergedCellsRegion(int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            FirstRow = firstRow;
            FirstColumn = firstColumn;
            LastRow = lastRow;
            LastColumn = lastColumn;
        }

        internal int FirstRow { get; }
        internal int FirstColumn { get; }
        internal int LastRow { get; }
        internal int LastColumn { get; }
    }

    public class WorksheetMergedCellsRegionCollection : IEnumerable<WorksheetMergedCellsRegion>
    {
        private readonly List<WorksheetMergedCellsRegion> _regions = new List<WorksheetMergedCellsRegion>();

        /// <summary>Merges the cells of a range given by zero-based indexes; ranges may not overlap.</summary>
        public WorksheetMergedCellsRegion Add(int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            if (firstRow < 0 || firstColumn < 0 || lastRow < firstRow || lastColumn < firstColumn)
                throw new ArgumentException("The merged region's bounds are not valid.");
            if (_regions.Any(r => r.FirstRow <= lastRow && firstRow <= r.LastRow && r.FirstColumn <= lastColumn && firstColumn <= r.LastColumn))
                throw new InvalidOperationException("The merged region overlaps another merged region.");
            var region = new WorksheetMergedCellsRegion(firstRow, firstColumn, lastRow, lastColumn);
            _regions.Add(region);
            return region;
        }

        public IEnumerator<WorksheetMergedCellsRegion> GetEnumerator()
        {
            return _regions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
