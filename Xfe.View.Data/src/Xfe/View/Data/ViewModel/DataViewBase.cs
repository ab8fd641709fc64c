/*
 * Provides the shared base for data-table view models that get results from an assay calculation
 * service and show them in a grid. The constructor resolves the calculation service and subscribes
 * to group changes. InitializeEvents adds the normalization and well-assignment subscriptions, and
 * Initialize loads the assay into the service. Derived classes call LoadData from Refresh, and
 * LoadData sets up a calculator from the view's background, normalization and error settings and
 * hands the results back through OnData. A group change reruns Clear, Initialize and Refresh on
 * the UI thread, and the remaining members export the grid to Excel with a header block, print it,
 * or copy a selection to the clipboard as tab-separated text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using CommonServiceLocator;
using Infragistics.Documents.Excel;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.ExcelExporter;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using MIRONO.Infrastructure.Interfaces;
using System.Windows;
using System.Windows.Controls;
using MIRONO.Client.Domain.Assay;
using Application = System.Windows.Application;
using Xfe.View.AnalyzeBase;
using Xfe.View.Base.ViewModel;

namespace Xfe.View.Data.ViewModel
{
    /// <summary>
    /// Defines the DataViewBase, the common ancestor of the data table view models
    /// </summary>
#pragma warning disable 659
    public abstract class DataViewBase : RawDataBaseViewModel, IDisposable

    {
        /// <summary>
        /// Resolved once in the constructor, then disposed and set to null in Dispose. LoadData,
        /// Initialize and the well-assignment handling all go through it, so those calls need a
        /// live instance.
        /// </summary>
        private IAssayCalculationService _calculationService;
        private string _errorMessage;

        /// <summary>
        /// Shared with derived classes to serialise filling and clearing of result rows;
        /// GroupDataViewModel holds it both while writing calculated rows and while clearing them.
        /// </summary>
        protected readonly object GroupDataLock = new object();
        /// <summary>
        /// Guards only the write of _errorMessage; the equality check and the change notification
        /// sit outside it.
        /// </summary>
        private object _errormessagelock = new object();

        /// <summary>
        /// The last calculation error
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                // Skipping equal values means a repeated calculation that reports the same error
                // raises no second notification.
                if (string.Equals(_errorMessage, value))
                    return;
                lock (_errormessagelock)
                {
                    _errorMessage = value;
                }
                RaisePropertyChanged(() => ErrorMessage);
            }
        }

        /// <summary>
        /// Initializes a new instance of the DataViewBase class.
        /// </summary>
        protected DataViewBase()
        {
            // The service is resolved before the group-change subscription below, so a rebuild
            // triggered by that event can reach it through Initialize.
            _calculationService =
                ServiceLocator.Current.GetInstance<IAssayCalculationService>();
            CanDoBackgroundCorrection = false;
            // The private setter means only this constructor fills the list, here with standard
            // error, standard deviation and range.
            AvailableErrorCorrection = new List<ErrorType>
                {
                    ErrorType.StdErr, 
                    ErrorType.StdDev, 
                    ErrorType.Range
                };
            
            ShowNormalize = true;

            // Only group changes are subscribed here; the normalization and well-assignment events
            // are added in InitializeEvents.
            EventAggregator.GetEvent<GroupsInfoChangeEvent>().Subscribe(OnGroupInfoChanged);
        }


        protected override void InitializeEvents()
        {
            try
            {
                base.InitializeEvents();
                // These subscriptions are made after the base has set up its own events. A failure
                // goes to the exception helper instead of reaching the caller.
                EventAggregator.GetEvent<AssayNormalizationValuesChangeEvent>().Subscribe(OnAssayNormalizationValuesChanged);
                EventAggregator.GetEvent<AssayWellAssignmentChangedEvent>().Subscribe(OnAssayWellAssignmentChanged);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

      

        /// <summary>
        /// Handle disposal of the view model
        /// </summary>
        public override void Dispose()
        {
            // The service is disposed and the field cleared before base disposal, so any later
            // LoadData or Initialize on this instance has no service to call.
            try
            {
                ((IDisposable)_calculationService)?.Dispose();
                _calculationService = null;
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #region Event handlers

        /// <summary>
        /// Item1 carries the assay Guid; events for other assays are dropped, and any failure
        /// during the rebuild is ignored rather than reported.
        /// </summary>
        private void OnGroupInfoChanged(Tuple<string, string> e)
        {
            try
            {
                if (e.Item1 != Assay.Guid)
                    return;

                GroupInfoChanged();
            }
            catch (Exception ex)
            {
                ExceptionHelper.Ignore(ex);
            }
        }

        // executed when subscribed event handler occurs
        public void GroupInfoChanged()
        {
            // Off the UI thread, the method re-enters itself synchronously through the application
            // dispatcher and returns, so the rebuild below runs on the dispatcher thread.
            if (ViewModelBase.NeedInvoke)
            {
                Application.Current.Dispatcher.Invoke(new Action(GroupInfoChanged));
                return;
            }

            // Order matters: Clear drops the old rows, Initialize reloads the assay into the
            // calculation service so new group assignments are seen, and Refresh then requests
            // fresh calculations.
            Clear();
            Initialize();
            Refresh();
        }

        #endregion

        /// <summary>
        /// The changing only in the derived svc vm
        /// </summary>
        public List<ErrorType> AvailableErrorCorrection { get; private set; }

        /// <summary>
        /// Reset results
        /// </summary>
        protected virtual void Clear()
        {
        }

        private ErrorType _selectedErrorCorrection;

        /// <summary>
        /// The current error type
        /// </summary>
        public ErrorType SelectedErrorCorrection
        {
            get { return _selectedErrorCorrection; }
            set
            {
                // Each real change raises the notification and then reruns Refresh, so choosing
                // another error type recomputes the data; assigning the current value does
                // nothing.
                if (_selectedErrorCorrection == value)
                    return;
                _selectedErrorCorrection = value;
                RaisePropertyChanged(() => SelectedErrorCorrection);
                Refresh();
            }
        }

        /// <summary>
        /// Handle changes in group assignments
        /// </summary>
        /// <param name="args"></param>
        public virtual void OnAssayWellAssignmentChanged(AssayWellAssignmentChangedEventArgs args)
        {
            // If this event does not apply to the view's assay, exit out
            if (Assay == null)
                return;

            // Matching here is by file name, while the group and normalization events match by
            // Guid.
            if (args.AssayFileName != Assay.FileName)
                return;

            try
            {
                // The three lists in args are parallel: entry i moves well WellIndex[i] from group
                // PreviousGroupOrdinal[i] to GroupOrdinal[i]. WellIndex.Count sets how many moves
                // are made, so the other two lists must be at least that long. This base version
                // only updates the service, and the derived views refresh afterwards.
                for (int i = 0; i < args.WellIndex.Count; i++)
                {
                    _calculationService.ChangeWellGroupAssignement(
                        args.PreviousGroupOrdinal[i], 
                        args.GroupOrdinal[i], 
                        args.WellIndex[i]);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        // Handle the AssayNormailzationValuesChanged
        private void OnAssayNormalizationValuesChanged(Tuple<string, string, List<double>, double, List<double>, List<double>> e)
        {
            // Item1 is the assay Guid, Item2 the label, Item3 the per-well values and Item4 the
            // factor; Item5 and Item6 are not read here.
            try
            {

                if (Assay.Guid == e.Item1)
                {
                    // Null values to Normalization values means update values with no adjustment to the data
                    if (e.Item2 == null)
                    {
                        // The label and factor are left as they were; only the values and the
                        // normalized flag are reset.
                        NormalizationValues.Clear();
                        IsNormalized = false;
                    }
                    // else this is a new setting of the normalizationValues so update the label and values here 
                    else
                    {
                        // This branch does not change IsNormalized. A null value list keeps the
                        // previous values, while the label and factor are still replaced.
                        NormalizationLabel = e.Item2 ?? "";
                        if (e.Item3 != null)
                        {
                            SetNormalizationValues(e.Item3);
                        }
                        NormalizationFactor = e.Item4;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        protected virtual void OnData(ICalculatedData data, Exception exception)
        {
            // A calculation failure sets a generic message and still shows the exception. A
            // warning only sets ErrorMessage to its text and returns without a dialog. Any other
            // exception is shown without a message change. ErrorMessage is not cleared here when a
            // later call succeeds.
            if (exception != null)
            {
               if(exception is CalculationFailedException)
                    ErrorMessage = "Unable to perform requested calculation for this assay";

                if (exception is CalculationWarningException)
                {
                    ErrorMessage = exception.Message;
                    return;
                }

                ExceptionHelper.ShowException(exception);
            }
        }

        public override void Initialize()
        {
            try
            {
                base.Initialize();
                // Loading the assay here is important because aspects of initializing the view model
                // sometimes trigger events that require the assay to be loaded
                _calculationService.LoadAssay(Assay);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        
        /// <summary>
        /// Base calculation and gathering of the calculation data
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="source"></param>
        /// <param name="error"></param>
        protected void LoadData(CalculationType dataType, SourceType source, ErrorType error)
        {
            // Each call sets up the calculator for one calculation type; GroupDataViewModel calls
            // this three times per Refresh, once each for Ocr, Ecar and Per.
            var calculator = _calculationService.GetCalculator();

            calculator.Source = source;
            calculator.DataType = dataType;
            
            calculator.ErrorType = error;

            //Get Background Wells
            var wells = new List<int>();
            // Background wells are the channels of wells whose group is marked background and that
            // are not excluded; two background wells with one excluded give a one-element list.
            // The list is built even when correction is off, because the flag is passed alongside
            // it.
            if (Wells != null)
            {
                wells.AddRange(from well in _wells
                               where well.Group != null && well.Group.IsBackground && !well.IsExcluded
                               select well.Channel);
            }
            calculator.SetBackgroundWells(IsBackgroundCorrectionOn, wells);
            
            //Get Baseline Wells
            calculator.SetBaseLineRates(new List<int>());
                        
            // No baseline wells are passed, and the measurement period is fixed at 0 for every
            // request.
            calculator.MeasurementPeriod = 0;

            // Per-well normalization values reach the calculator only when normalization is on and
            // values exist; otherwise the factor is passed with a null list.
            if (IsNormalized && NormalizationValues.Count > 0)
                calculator.SetNormalizationRates(NormalizationFactor, NormalizationValues);
            else
                calculator.SetNormalizationRates(NormalizationFactor, null);

            // Results come back through the OnData callback, which derived classes override to
            // fill their rows.
            calculator.GetData(OnData);
       }

        protected static string GetWellText(Well well)
        {
           // Rows map to letters from 'A' (65), and columns are one-based with a leading zero
           // below 10: RowIndex 1 and ColumnIndex 2 give "B03", and ColumnIndex 11 gives "B12".
           return string.Format("{0}{1}{2}", Convert.ToChar(65 + well.RowIndex), 
                (well.ColumnIndex + 1 < 10 ? "0":string.Empty),
                (well.ColumnIndex +1) );
        }
        
        protected string GetGroupName(Well well)
        {
            // A well with no parent group yields an empty name rather than null.
            return well.ParentGroup != null ? well.ParentGroup.GroupName : "";
        }

        protected string GetGroupName(WellViewModel wellViewModel)
        {
            return wellViewModel.Group != null ? wellViewModel.Group.GroupName : "";
        }

        protected string GetGroupName(int groupIdx)
        {
            string name = string.Empty;
            try
            {
                // Matches on each group's Ordinal value. An unknown ordinal makes First throw;
                // that error is reported through the helper and the empty name is returned.
                name = Assay.Groups.First(g => g.Ordinal == groupIdx).GroupName;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return name;
        }

        protected string GetGroupName(WellGroup group)
        {
            // Here Ordinal is used as a list position instead of being matched against each
            // group's Ordinal; an ordinal past the end of Groups yields an empty name.
            if (Assay.Groups.Count <= group.Ordinal)
                return "";
            return Assay.Groups[group.Ordinal].GroupName;
        }

        protected string GetMeasurementName(int period)
        {
            // Periods are zero-based internally and shown one-based, so period 0 becomes "1",
            // formatted with the invariant culture.
            return (period + 1).ToString(CultureInfo.InvariantCulture);
        }

        protected int GetMeasurementNumber(int period)
        {
            return period + 1;
        }

        public override void ExecuteExport(object arg)
        {
            try
            {
                var myGrid = arg as XamDataGrid;
                // An empty or whitespace path from the save dialog means the user cancelled, and
                // nothing is written.
                var fileSpec = DialogService.GetSaveFileName("Export to Excel", "Excel|*.xlsx", "", true);

                if (string.IsNullOrWhiteSpace(fileSpec))
                    return;

                var book = new Workbook();
                // The grid goes into this first sheet; derived GetExportHeader overrides rename
                // it, for example to "Group" or "Raw".
                var sheet = book.Worksheets.Add("Sheet1");
                book.SetCurrentFormat(WorkbookFormat.Excel2007);
                // GetExportHeader returns the zero-based row at which the grid export starts,
                // below the header block.
                var startRow = GetExportHeader(sheet);

                if (IsNormalized) // Enables this sheet, which gives us a file with two sheets
                {
                    // The normalization sheet is added after the main sheet, so the grid sheet
                    // stays first in the file.
                    var normalizationSheet = book.Worksheets.Add("Normalization Data");
                    AddNormalizationData(normalizationSheet);
                }

                var exporter = new DataPresenterExcelExporter();
                // Header labels written by the exporter are made bold through
                // OnExporterHeaderLabelExporting.
                exporter.HeaderLabelExporting += OnExporterHeaderLabelExporting;
                exporter.Export(myGrid, sheet, startRow, 0);
                book.Save(fileSpec);
            }
            catch (Exception e)
            {
                // Export failures go to ShowException, not HandleException as in most other
                // handlers here.
                ExceptionHelper.ShowException(e);
            }
        }

        private void OnExporterHeaderLabelExporting(object sender, HeaderLabelExportingEventArgs e)
        {
            try
            {
                // Bolds the whole worksheet row at the exporter's current row index, not only the
                // label cell.
                e.CurrentWorksheet.Rows[e.CurrentRowIndex].CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        protected override int GetExportHeader(Worksheet sheet)
        {
            // Rows are zero-based. Rows 0 to 3 hold the four fixed labels, so the default 5 leaves
            // row 4 blank before the grid. When the normalization line fills row 4, 6 is returned
            // instead.
            var row = 5;
            try
            {
                // Each label spans columns A and B of its row, and its value goes in column C.
                sheet.MergedCellsRegions.Add(0, 0, 0, 1);
                sheet.MergedCellsRegions.Add(1, 0, 1, 1);
                sheet.MergedCellsRegions.Add(2, 0, 2, 1);
                sheet.MergedCellsRegions.Add(3, 0, 3, 1);

                sheet.GetCell("A1").Value = "Assay";
                sheet.GetCell("A1").CellFormat.Font.Bold = ExcelDefaultableBoolean.True; ;
                sheet.GetCell("A2").Value = "Run date";
                sheet.GetCell("A2").CellFormat.Font.Bold = ExcelDefaultableBoolean.True; ;
                sheet.GetCell("A3").Value = "Instrument ID";
                sheet.GetCell("A3").CellFormat.Font.Bold = ExcelDefaultableBoolean.True; ;
                sheet.GetCell("A4").Value = "Background Correction";
                sheet.GetCell("A4").CellFormat.Font.Bold = ExcelDefaultableBoolean.True; ;
                // The normalization line is written only when normalization is both possible and
                // shown; LevelDataViewModel sets ShowNormalize to false, so its header has four
                // lines.
                if (CanNormalize && ShowNormalize)
                {
                    sheet.MergedCellsRegions.Add(4, 0, 4, 1);
                    sheet.GetCell("A5").Value = "Normalization";
                    sheet.GetCell("A5").CellFormat.Font.Bold = ExcelDefaultableBoolean.True; ;
                    sheet.GetCell("C5").Value = (IsNormalized ? "On" : "Off");
                    row = 6;
                }

                sheet.GetCell("C1").Value = Assay.Name;
                // "g" gives the current culture's short date and time; an assay with no run date
                // leaves the cell empty.
                sheet.GetCell("C2").Value = Assay.LastRunOn.HasValue ? Assay.LastRunOn.Value.ToString("g") : "";
                sheet.GetCell("C3").Value = Assay.InstrumentSerialNumber;
                sheet.GetCell("C4").Value = IsBackgroundCorrectionOn ? "On" : "Off";
            }
            catch (Exception ex)
            {
                // If a header step fails, the error goes to the helper and the start row reached
                // so far is returned: 5, or 6 once the normalization line was written.
                ExceptionHelper.HandleException(ex);
            }
            return row;
        }

        public override void ExecutePrint(object arg)
        {
            try
            {
                // The date passed to the report is the time of printing, while runInfo carries the
                // assay's run date; the two flags print as True or False.
                string date = DateTime.Now.ToString("g");
                string runInfo = string.Format("Assay: {0}\r\nRun date: {1}\r\n" +
                                               "Instrument ID: {2}\r\nBackground Correction = {3}\r\n" +
                                               "Normalization = {4}",
                    Assay.Name, Assay.LastRunOn, Assay.InstrumentSerialNumber, IsBackgroundCorrectionOn, IsNormalized);
                ReportService.PreviewReport(arg as XamDataGrid, false, runInfo, date);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        // Copy selected cells, rows or columns of the DataGrid to the clipboard
        public override void ExecuteCopyToClipboard(object arg)
        {
            try
            {
                var myGrid = arg as XamDataGrid;
                // Cell selections take precedence over record selections, and record selections
                // over field selections; with no grid or no selection, the base copy runs.
                if (myGrid != null && myGrid.SelectedItems.Cells.Count > 0)
                    CopySelectedCells(myGrid);
                else if (myGrid != null && myGrid.SelectedItems.Records.Count > 0)
                    CopySelectedRecords(myGrid);
                else if (myGrid != null && myGrid.SelectedItems.Fields.Count > 0)
                    CopySelectedFields(myGrid);
                else
                    base.ExecuteCopyToClipboard(arg);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private static void CopySelectedCells(XamDataGrid myGrid)
        {
            string clipboardData = null;
            int firstIndex = 0;
            // Create a loop for each individual cell that has been selected in the XamDataGrid. 
            foreach (var cell in myGrid.SelectedItems.Cells)
            {
                // The first cell starts the text. Later cells from the same record are tab-joined,
                // and a cell from another record starts a new line, so cells 1 and 2 of one record
                // followed by cell 3 of the next give "1\t2\r\n3\r\n".
                if (clipboardData == null)
                {
                    firstIndex = cell.Record.DataItemIndex;
                    clipboardData = Convert.ToString(cell.Value);
                }
                    // Keep working across a row adding cells with tabs between them.
                else if (cell.Record.DataItemIndex == firstIndex)
                    clipboardData += "\t" + cell.Value;
                else
                {
                    firstIndex = cell.Record.DataItemIndex;
                    clipboardData += "\r\n" + cell.Value;
                }
            }
            // A trailing line break is appended before the text replaces the clipboard contents.
            clipboardData = clipboardData + "\r\n";
            Clipboard.Clear();
            Clipboard.SetText(clipboardData);
        }

        private static void CopySelectedRecords(XamDataGrid myGrid)
        {
            string clipboardData = null;
            bool firstCell = true;
            // Each selected record becomes one line of all its cells, tab-separated. firstCell is
            // reset per record so no line starts with a tab, and every record is cast to
            // DataRecord.
            foreach (Record item in myGrid.SelectedItems.Records)
            {
                foreach (Cell cell in ((DataRecord)item).Cells)
                {
                    if (clipboardData == null | firstCell)
                    {
                        clipboardData += cell.Value;
                        firstCell = false;
                    }
                    else
                        clipboardData += "\t" + cell.Value;
                }
                firstCell = true;
                clipboardData += "\r\n";
            }
            Clipboard.Clear();
            Clipboard.SetText(clipboardData);
        }

        private static void CopySelectedFields(XamDataGrid myGrid)
        {
            string clipboardData = null;
            bool firstCell = true;
            SelectedFieldCollection fields = myGrid.SelectedItems.Fields;
            // Every record in the grid is copied, not only the selected ones, but only the
            // selected fields' columns. For example, two selected fields in a three-row grid give
            // three lines of two tab-separated values.
            foreach (DataRecord item in myGrid.Records)
            {
                foreach (Field field in fields)
                {
                    if (clipboardData == null || firstCell)
                    {
                        clipboardData += item.Cells[field].Value;
                        firstCell = false;
                    }
                    else
                        clipboardData += "\t" + item.Cells[field].Value;
                }
                firstCell = true;
                clipboardData += "\r\n";
            }
            Clipboard.Clear();
            Clipboard.SetText(clipboardData);
        }

        private void AddNormalizationData(Worksheet normalizationData)
        {
            try
            {
                var ordinal = 0;
                // Normalization data header with row of column indices (1-12)
                for (var i = 1; i <= Assay.Plate.ColumnCount; i++)
                {
                    // Column headers start in column B (65 + 1), leaving column A for the row
                    // letters; with 12 columns the headers run from B1 to M1 and hold 1 to 12.
                    var cellKey = string.Format("{0}1", Convert.ToChar(65 + i));
                    normalizationData.GetCell(cellKey).Value = i;
                    normalizationData.GetCell(cellKey).CellFormat.Alignment = HorizontalCellAlignment.Left;
                    normalizationData.GetCell(cellKey).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                }
                for (var i = 1; i <= Assay.Plate.RowCount; i++)
                {
                    // Add the letters down column A (A-H)
                    var rowHeaderCell = string.Format("A{0}", i + 1);
                    normalizationData.GetCell(rowHeaderCell).CellFormat.Alignment = HorizontalCellAlignment.Center;
                    normalizationData.GetCell(rowHeaderCell).CellFormat.VerticalAlignment = VerticalCellAlignment.Top;
                    // Row letters start at 'A' (64 + 1) in column A from sheet row 2, so plate row
                    // i sits on sheet row i + 1.
                    normalizationData.GetCell(rowHeaderCell).Value = Convert.ToChar(64 + i);
                    normalizationData.GetCell(rowHeaderCell).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                }

                // Add all the cells with double values
                for (var j = 1; j <= Assay.Plate.RowCount; j++)
                {
                    for (var i = 1; i <= Assay.Plate.ColumnCount; i++)
                    {
                        // Values are read in row-major order: plate row j, column i takes
                        // NormalizationValues[(j - 1) * ColumnCount + (i - 1)]. With 12 columns,
                        // cell D3 (j 2, i 3) gets index 14.
                        var cellKey = ((char)(65 + i)).ToString(CultureInfo.InvariantCulture) + (j + 1);
                        normalizationData.GetCell(cellKey).Value = NormalizationValues[ordinal];
                        ordinal++;
                    }
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        /// <summary>
        /// key is both checked against the background well list and used as an index into
        /// NormalizationValues. Background wells count as valid without a value; any other well
        /// needs a nonzero value at that index.
        /// </summary>
        public bool IsNormalizationValid(int key )
        {
            if (Assay == null)
                return false;
            // no need for normalization for background wells
            if (AssayHelper.GetBackgroundWells(Assay).Contains(key))
                return true;
            if (NormalizationValues == null)
                return false;

            if (NormalizationValues[key] != 0) return true;
            return false;
        }
    }
}
