// Stand-in for the Infragistics WPF control set: exports a data grid into a worksheet (Infragistics.Windows.DataPresenter.ExcelExporter).
using System;
using System.Linq;
using System.Windows;
using Infragistics.Documents.Excel;

namespace Infragistics.Windows.DataPresenter.ExcelExporter
{
    /// <summary>Raised before the label of a field is written to the worksheet.</summary>
    public class HeaderLabelExportingEventArgs : EventArgs
    {
        internal HeaderLabelExportingEventArgs(Worksheet worksheet, int rowIndex)
        {
            CurrentWorksheet = worksheet;
            CurrentRowIndex = rowIndex;
        }

        public Worksheet CurrentWorksheet { get; }

        public int CurrentRowIndex { get; }
    }

    /// <summary>
    /// Writes a grid's visible fields to a worksheet: a row of labels, then one row for each record
    /// that passes the grid's filters, in the grid's sort order.
    /// </summary>
    public class DataPresenterExcelExporter
    {
        public event EventHandler<HeaderLabelExportingEventArgs> HeaderLabelExporting;

        public void Export(XamDataGrid dataPresenter, Worksheet worksheet, int startRow, int startColumn)
        {
            if (dataPresenter == null)
                throw new ArgumentNullException(nameof(dataPresenter));
            if (worksheet == null)
                throw new ArgumentNullException(nameof(worksheet));

            var layout = dataPresenter.FieldLayouts.Any() ? dataPresenter.FieldLayouts[0] : null;
            if (layout == null)
                return;
            var fields = layout.Fields.Where(f => f.Visibility == Visibility.Visible).ToList();

            for (int i = 0; i < fields.Count; i++)
            {
                HeaderLabelExporting?.Invoke(this, new HeaderLabelExportingEventArgs(worksheet, startRow));
                worksheet.GetCell(startRow, startColumn + i).Value = Convert.ToString(fields[i].Label ?? fields[i].Name);
            }

            int row = startRow + 1;
            foreach (var record in dataPresenter.RecordManager.GetFilteredInDataRecords())
            {
                for (int i = 0; i < fields.Count; i++)
                    worksheet.GetCell(row, startColumn + i).Value = record.Cells[fields[i]].Value;
                row++;
            }
        }
    }
}
