/*
 * Finds, creates and inserts rows and cells in a worksheet's SheetData by row number and column
 * letters. New rows are kept in RowIndex order and new cells in column order. The public GetCell
 * looks the sheet up by name and hands its Worksheet to the static GetCell. The static GetCell
 * gets or creates the row through GetRow, then finds or creates the cell. AddRow, InsertRow and
 * AddRows work on the SheetData of a named sheet, and AddRow and AddRows then save the workbook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Infrastructure
{
    public partial class OpenXMLUtil
    {
        public Cell GetCell(string sheetname, string columnName, uint rowIndex, bool create = true)
        {
            // GetWorksheet returns null for an unknown sheet name, so reading Worksheet from it
            // throws NullReferenceException here.
            return GetCell(GetWorksheet(Document, sheetname).Worksheet, columnName, rowIndex, create);
        }

        /// <summary>
        /// Always gets or creates the row first, so the row exists even when create is false and no
        /// cell is made. Any exception is logged and null is returned.
        /// </summary>
        private static Cell GetCell(Worksheet worksheet, string columnName, uint rowIndex, bool create = true)
        {
            try
            {
                var row = GetRow(worksheet, rowIndex);
                if (row == null)
                    return null;

                // The reference is matched case-insensitively against column plus row, so column
                // "b" with row 4 finds a cell "B4".
                var matchingCells = row.Elements<Cell>().Where(c => String.Compare(c.CellReference.Value, columnName + rowIndex,
                    true) == 0);
                if (matchingCells.Count() > 0) return matchingCells.First();
                else if (create)
                {
                    var newcell = new Cell {CellReference = columnName + rowIndex};

                    // The new cell goes before the nearest cell whose column number is larger. In
                    // a row holding A5 and C5, a new B5 (column 2) lands before C5 (column 3).
                    // With no larger column, it is appended.
                    var insertBeforecell = row.Elements<Cell>().Where(cref =>
                        GetColumnNumberFromCoordinate(cref.CellReference) > OpenXMLUtil.ColumnLabelToNumber(columnName))
                        .OrderBy(cref => GetColumnNumberFromCoordinate(cref.CellReference))
                        .FirstOrDefault();

                    if (insertBeforecell == null)
                    {
                        row.AppendChild(newcell);
                    }
                    else
                    {
                        row.InsertBefore(newcell, insertBeforecell);
                    }

                    return newcell;

                }
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError("GetCell; " + ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Always returns a row, reusing the one with this RowIndex when present. A missing row is
        /// inserted before the first row with a larger index, so with rows 2 and 5 a new row 3 goes
        /// before row 5 and SheetData stays sorted.
        /// </summary>
        private static Row GetRow(Worksheet worksheet, uint rowIndex, bool create = true)
        {
            Row row;

            var sheetData = worksheet.GetFirstChild<SheetData>();

            if (sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).Count() != 0)
            {
                row = sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).First();
            }
            else
            {
                row = new Row { RowIndex = rowIndex, Spans = new ListValue<StringValue>() { InnerText = "1:1" } };

                var insertbeforerow = sheetData.Elements<Row>().Where(r => r.RowIndex > rowIndex)
                                           .OrderBy(r => r.RowIndex.Value).FirstOrDefault();

                if (insertbeforerow == null)
                {
                    sheetData.AppendChild(row);
                }
                else
                {
                    sheetData.InsertBefore(row, insertbeforerow);
                }
            }

            return row;
        }

        /// <summary>
        /// Gets or places the row the same way as GetRow, but for a sheet named by the caller, and
        /// then saves the workbook.
        /// </summary>
        public Row AddRow(string sheetname, uint rowIndex)
        {
            Row row = null;

            var sheetData = GetWorksheetPart(sheetname).Worksheet.GetFirstChild<SheetData>();

            if (sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).Count() != 0)
            {
                row = sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).First();
            }
            else
            {
                row = new Row { RowIndex = rowIndex, Spans = new ListValue<StringValue>() { InnerText = "1:1" } };

                var insertbeforerow = sheetData.Elements<Row>().Where(r => r.RowIndex > rowIndex)
                                           .OrderBy(r => r.RowIndex.Value).FirstOrDefault();

                if (insertbeforerow == null)
                {
                    sheetData.AppendChild(row);
                }
                else
                {
                    sheetData.InsertBefore(row, insertbeforerow);
                }
            }

            Document.WorkbookPart.Workbook.Save();

            return row;
        }
        /// <summary>
        /// Inserts row at specified row number and moves all other rows up
        /// </summary>
        /// <param name="sheetname"></param>
        /// <param name="rowIndex"></param>
        /// <returns></returns>
        public Row InsertRow(string sheetname, uint rowIndex)
        {
            // Gets or places the target row as in AddRow, then deep-clones it before any
            // renumbering, so the clone keeps the old RowIndex, cell references and values.
            Row row = null;

            var sheetData = GetWorksheetPart(sheetname).Worksheet.GetFirstChild<SheetData>();

            if (sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).Count() != 0)
            {
                row = sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).First();
            }
            else
            {
                row = new Row { RowIndex = rowIndex, Spans = new ListValue<StringValue>() { InnerText = "1:1" } };

                var insertbeforerow = sheetData.Elements<Row>().Where(r => r.RowIndex > rowIndex)
                                           .OrderBy(r => r.RowIndex.Value).FirstOrDefault();

                if (insertbeforerow == null)
                {
                    sheetData.AppendChild(row);
                }
                else
                {
                    sheetData.InsertBefore(row, insertbeforerow);
                }
            }

            //  Copy Row
            var clonedRow = (Row)row.CloneNode(true);

            // Each row at or after rowIndex gets its RowIndex raised by one. With rows 4 and 5 and
            // rowIndex 4, row 4 becomes 5 and row 5 becomes 6, leaving index 4 for the clone.
            foreach (var shiftedRow in sheetData.Descendants<Row>().Where(r => r.RowIndex >= rowIndex))
            {
                var nextrow = shiftedRow.RowIndex.Value + 1;

                foreach (var cell in shiftedRow.Elements<Cell>())
                {
                    var cellReference = cell.CellReference.Value;
                    // The cell reference is rewritten by swapping the row's digits in its text, so
                    // C7 in row 7 becomes C8.
                    cell.CellReference = new StringValue(cellReference.Replace(shiftedRow.RowIndex.Value.ToString(), nextrow.ToString()));
                }

                shiftedRow.RowIndex = new UInt32Value(nextrow);




            }
            // The clone, still numbered rowIndex, goes in front of the original row that now
            // carries rowIndex + 1.
            sheetData.InsertBefore(clonedRow, row);
            return clonedRow;
        }

        /// <summary>
        /// Max throws InvalidOperationException when the sheet has no rows, so at least one row
        /// must already exist. With cellsperrow 0, the new rows are empty.
        /// </summary>
        public void AddRows(string sheetname, int rowcount, int cellsperrow = 0)
        {
            var sheetData = GetWorksheetPart(sheetname).Worksheet.GetFirstChild<SheetData>();
            // New rows are numbered after the highest existing RowIndex. With a last row of 10 and
            // rowcount 3, rows 11, 12 and 13 are appended, each with cellsperrow empty cells from
            // column A.
            var rowstart = sheetData.Elements<Row>().Max(r => (uint)r.RowIndex);

            var rows = new List<Row>();

            for (uint i = 1; i <= rowcount; i++)
            {
                var row = new Row { RowIndex = rowstart + i, Spans = new ListValue<StringValue>() { InnerText = "1:1" } };

                for (var c = 1; c <= cellsperrow; c++)
                {
                    var cell = new Cell { CellReference = ColumnNumberToLabel(c) + (rowstart + i).ToString() };
                    row.AppendChild(cell);
                }

                rows.Add(row);
            }

            // The rows are appended in one call. Their indices exceed every existing RowIndex, so
            // SheetData stays in order.
            sheetData.Append(rows);
            Document.WorkbookPart.Workbook.Save();
        }

        #region Functions From Sample Code
        #region Internal Helpers
        #endregion
        #endregion
    }
}
