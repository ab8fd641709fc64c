/*
 * Backs a normalization pane for a plate assay. It holds one editable record of per-well
 * normalization values for each plate row, can fill those values from cell counts read through
 * CycloneDataService, and publishes committed values through the event aggregator. SetAssay must
 * run first: it builds the records, restores earlier values, loads raw counts and calls
 * DataChanged, which compares the records with the converted counts to set the info text, import
 * button and alert. ExecuteImport pushes converted counts into the records, and ApplyChanges
 * validates units and scale factor before publishing. Flat per-well lists and records map to each
 * other in row-major order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Infragistics.Documents.Excel;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.ExcelExporter;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.View.Base.ViewModel;
using Xfe.View.PropertyPanes.Properties;

namespace Xfe.View.PropertyPanes.ViewModel
{
    /// <summary>
    /// A non-shared pane, so each request gets its own instance with its own records, counts and
    /// import state.
    /// </summary>
    [Export(typeof(NormalizationOptionsViewModel))]
    [Export(typeof(INormalizationOptionsViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("1")]
    public class NormalizationOptionsViewModel : AssayBaseViewModel, IAnalysisPropertyPane, INormalizationOptionsViewModel
    {
        /// <summary>
        /// True once counts count as imported. SetAssay resets it, ExecuteImport sets it, and
        /// DataChanged also sets it when the records already equal the converted counts.
        /// </summary>
        private bool _cellCountsImported;
        /// <summary>
        /// The last committed or imported flat per-well values, in row-major order.
        /// SetNormalizationValuesHelper rebuilds Records from it, so it survives a change of assay.
        /// </summary>
        private List<double> _normalizationValuesCopy = new List<double>();
        /// <summary>
        /// The committed units, which only change in ApplyChanges or when empty at SetAssay, while
        /// _units holds the value being edited.
        /// </summary>
        private string _normalizationUnits = Strings.NORMALIZATION_UNIT_DEFAULT;
        private string _units;
        private double _normalizationFactor;
        /// <summary>
        /// Per-well counts from the imaging data in plate order, with background wells zeroed
        /// wherever this class loads them.
        /// </summary>
        private List<double> _rawCellCounts = new List<double>();
        /// <summary>
        /// Whole-well counts produced by the last import, after conversion and zeroing of
        /// background and ungrouped wells.
        /// </summary>
        private List<double> _cellCounts = new List<double>();
        private string _cellCountInfoText = String.Empty;
        private string _importButtonText = String.Empty;
        private bool _showCellCountAlert;
        private bool _importButtonEnabled;


        public List<double> NormalizationValues
        {
            // Flattens the records row by row into one list per well and zeroes background wells
            // by well index. This relies on record order matching well order: on a 96-well plate,
            // row B column 3 lands at 1*12+2 = 14. Returns null when every value is zero, so an
            // untouched grid counts as "no normalization". A new list is built on each read.
            get
            {
                var values = new List<double>(Assay.Plate.Wells.Count);

                foreach (NormalizationRecord record in Records)
                {
                    values.AddRange(record.Columns);
                }
                var wellsWithBackground = AssayHelper.GetBackgroundWells(Assay);
                foreach (int index in wellsWithBackground)
                {
                    values[index] = 0;

                }

                return values.All(v => v == 0) ? null : values;
            }
        }

        public string NormalizationUnits
        {
            get
            {
                return _normalizationUnits;
            }
            set
            {
                if (_normalizationUnits == value)
                {
                    return;
                }
                _normalizationUnits = value;
                RaisePropertyChanged(() => NormalizationUnits);
            }
        }

        public string Units
        {
            get
            {
                return _units;
            }
            set
            {
                if (_units == value)
                {
                    return;
                }
                _units = value;
                RaisePropertyChanged(() => Units);
            }
        }

        public double NormalizationFactor
        {
            get
            {
                return _normalizationFactor;
            }
            set
            {
                if (_normalizationFactor == value)
                {
                    return;
                }
                _normalizationFactor = value;
                RaisePropertyChanged(() => NormalizationFactor);
            }
        }

        public List<double> RawCellCounts
        {
            get
            {
                return _rawCellCounts;
            }
            // Ignores null and the same reference. It also notifies CellCountsAvailable, because
            // that value is derived from this list's count.
            set
            {
                if (_rawCellCounts == value)
                {
                    return;
                }
                if (value == null)
                {
                    return;
                }
                _rawCellCounts = value;
                RaisePropertyChanged(() => RawCellCounts);
                RaisePropertyChanged(() => CellCountsAvailable);
            }
        }

        public List<double> CellCounts
        {
            get
            {
                return _cellCounts;
            }
            // Null is ignored, so CellCounts never becomes null through this setter.
            set
            {
                if (_cellCounts == value)
                {
                    return;
                }
                if (value == null)
                {
                    return;
                }
                _cellCounts = value;
                RaisePropertyChanged(() => CellCounts);
            }
        }

        public bool HasImages
        {
            get { return FileManager.HasImages(Assay); }
        }

        public bool CanImportCount
        {
            // Importing needs images for the assay and a plate type other than "J". The same "J"
            // check in DataChanged disables the import button.
            get
            {
                return FileManager.HasImages(Assay) &&
                       BarcodeDecoder.GetPlateType(Assay.PlateBarcode) != "J";
            }
        }
        public bool CellCountsAvailable
        {
            get { return RawCellCounts.Count > 0; }
        }

        public bool ShowCellCountAlert
        {
            // The stored flag only shows when the assay has images, so a true value set by
            // DataChanged still reads false without images.
            get
            {
                return _showCellCountAlert && HasImages;
            }
            set
            {
                if (_showCellCountAlert == value)
                {
                    return;
                }
                _showCellCountAlert = value;
                RaisePropertyChanged(() => ShowCellCountAlert);
            }
        }

        public string CellCountInfoText
        {
            get
            {
                return _cellCountInfoText;
            }
            set
            {
                if (_cellCountInfoText == value)
                {
                    return;
                }
                _cellCountInfoText = value;
                RaisePropertyChanged(() => CellCountInfoText);
            }
        }

        public string ImportButtonText
        {
            get
            {
                return _importButtonText;
            }
            set
            {
                if (_importButtonText == value)
                {
                    return;
                }
                _importButtonText = value;
                RaisePropertyChanged(() => ImportButtonText);
            }
        }

        public bool ImportButtonEnabled
        {
            get
            {
                return _importButtonEnabled;
            }
            set
            {
                if (_importButtonEnabled == value)
                {
                    return;
                }
                _importButtonEnabled = value;
                RaisePropertyChanged(() => ImportButtonEnabled);
            }
        }

        public ObservableCollection<NormalizationRecord> Records { get; private set; }

        public bool Is96
        {
            // Also true with no assay, so the 96-well layout is the default.
            // GetWholeWellCellCounts uses it to choose the conversion ratio.
            get { return Assay == null || Assay.Plate.ColumnCount == 12; }
        }

        public RelayCommand SelectAllCommand { get; private set; }

        /// <summary>
        /// Enabled only when a security service exists and grants the paste permission. Any
        /// exception from the check leaves the result false.
        /// </summary>
        public virtual bool CanSelectAll(object arg)
        {
            bool blnResult = false;

            try
            {
                if ((SecurityService != null) && SecurityService.CanDo(Permission.PASTE))
                {
                    // If we are here, we know user has permissions
                    blnResult = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return blnResult;
        }

        /// <summary>
        /// Selects nothing itself. It only traces and raises a change notification for
        /// SelectAllCommand.
        /// </summary>
        public virtual void ExecuteSelectAll(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSelectAll;");

                RaisePropertyChanged(() => SelectAllCommand);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }


        public RelayCommand ImportCommand { get; private set; }

        /// <summary>
        /// Follows the button state that DataChanged computes, so the command and the button stay
        /// in step.
        /// </summary>
        public virtual bool CanImport(object arg)
        {
            return ImportButtonEnabled;
        }

        /// <summary>
        /// Converts the raw counts to whole-well counts and writes them into the records, replacing
        /// any values the user entered.
        /// </summary>
        public virtual void ExecuteImport(object arg)
        {
            CellCounts = GetWholeWellCellCounts(RawCellCounts);
            for (var i = 0; i < Assay.Plate.Wells.Count; i++)
            {
                // Background wells and wells in no group are zeroed here but not in the raw counts.
                // DoRecordsMatchCellCounts zeroes the wells in no group before comparing, but not the
                // background wells.
                if (Assay.Plate.Wells[i].IsBackground || Assay.Plate.Wells[i].ParentGroup == null)
                {
                    CellCounts[i] = 0;
                }
            }

            // SetNormalizationValues rebuilds the records and runs DataChanged. When the records
            // now equal the converted counts, DataChanged sets _cellCountsImported, so the flag
            // check below can already see true on a first import.
            if (CellCounts.Count > 0)
            {
                SetNormalizationValues(CellCounts);

                // The scale factor is reset from configuration on each import. The unit text uses
                // its integer part, so a factor of 1000.7 is shown as 1000.
                NormalizationFactor = ConfigurationService.Get<double>(ConfigurationSetting.NormalizeFactor);
                Units = string.Format(Strings.NORMALIZATION_UNIT_CELLS_PER ,(int) NormalizationFactor);


                try
                {
                    // Only wells that have no flag yet are added. The stored value is whether the
                    // image flag is Acceptable, and each added well is announced with a grey
                    // status.
                    if (_cellCountsImported && CycloneDataService != null)
                    {
                        var wellsWithFlags = CycloneDataService.GetFlags(Assay.PlateBarcode);
                        foreach (var flag in wellsWithFlags)
                        {
                            if (!Assay.AssayDataSet.WellFlags.ContainsKey(flag.Key))
                            {
                                Assay.AssayDataSet.WellFlags.Add(flag.Key, flag.Value == ImageFlags.Acceptable);
                                EventAggregator.GetEvent<AssayWellFlagChangedEvent>().Publish(new AssayWellFlagChangedEventArgs
                                {
                                    Status = Flag.GREY,
                                    WellId = flag.Key,
                                    AssayFileName = Assay.FileName
                                });
                            }
                        }
                    }
                }
                catch (CycloneMissingDBException cycloneMissingDBException)
                {
                    TraceHelper.WriteInfo("ExecuteImport; No imaging database available. " + cycloneMissingDBException.Message);
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
                // Set only when there were counts to import.
                _cellCountsImported = true;
            }
        }

        public NormalizationOptionsViewModel()
        {
            Records = new ObservableCollection<NormalizationRecord>();
            SelectAllCommand = new RelayCommand(ExecuteSelectAll, CanSelectAll);
            ImportCommand = new RelayCommand(ExecuteImport, CanImport);
            Name = "Normalization";
            Icon = "/XFE.Presentation.Styles;component/Images/Normalization.png";
            // Starts at 1, so ApplyChanges accepts the factor until an import or the user changes
            // it.
            NormalizationFactor = 1;
        }

        public override void Dispose()
        {
            try
            {
                if (Records != null)
                {
                    // Disposes each record before dropping the collection, then clears the
                    // committed values before the base cleanup.
                    CollectionHelper.DisposeCollection(Records);
                }
                Records = null;

                _normalizationValuesCopy?.Clear();
                _normalizationValuesCopy = null;

                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        void IAnalysisPropertyPane.SetAssay(IXfeAssay xfeAssay)
        {
            try
            {
                // The assay becomes null if the passed object is not an XfeAssay. The calls below
                // then throw, and the catch reports it.
                Assay = xfeAssay as XfeAssay;

                if (string.IsNullOrEmpty(NormalizationUnits))
                {
                    NormalizationUnits = Strings.NORMALIZATION_UNIT_DEFAULT;
                }
                // Starts the editable units from the committed units, so unapplied edits from a
                // previous assay are dropped.
                Units = NormalizationUnits;

                // Empty records are only built when none exist. Records must exist before
                // GetCellCountsFromDB, which walks them to build well keys.
                if (Records == null || Records.Count == 0)
                {
                    Records = GenerateEmptyRecords();
                }


                RaisePropertyChanged(() => Is96);

                // Restores the last committed values into fresh records, if there are any.
                SetNormalizationValuesHelper();               

                _cellCountsImported = false;
                // An empty list means no counts: there is no service, no counts for the barcode,
                // or the read failed. RawCellCounts then keeps its previous content.
                List<double> cellcounts = GetCellCountsFromDB();
                if (cellcounts.Count != 0)
                {
                    for (var i = 0; i < Assay.Plate.Wells.Count; i++)
                    {
                        if (Assay.Plate.Wells[i].IsBackground)
                        {
                            cellcounts[i] = 0;
                        }
                    }
                    RawCellCounts = cellcounts;                   
                }

                // Recomputes the info text, button and alert for the new assay and counts.
                DataChanged();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public override void ExecuteExport(object arg)
        {
            try
            {
                var myGrid = arg as XamDataGrid;
                // A blank path means the dialog was cancelled, so nothing is written.
                var path = DialogService.GetSaveFileName("Export to Excel", "Excel|*.xlsx", "", true);

                if (String.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                var workbook = new Workbook();
                var worksheet = workbook.Worksheets.Add("Normalization Data");

                workbook.SetCurrentFormat(WorkbookFormat.Excel2007);

                // The header fills the first two rows, and the grid is written from row index 3,
                // column 0.
                int startExporting = GetExportHeader(worksheet);

                var exporter = new DataPresenterExcelExporter();
                // Bolds each header row that the exporter writes.
                exporter.HeaderLabelExporting += OnExporterHeaderLabelExporting;

                exporter.Export(myGrid, worksheet, startExporting, 0);

                workbook.Save(path);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        public override void ExecutePrint(object arg)
        {
            try
            {
                // Passes the grid, a two-line text with assay name and last run time, and the
                // current time in short date and time form.
                ReportService.PreviewReport(arg as XamDataGrid, false, string.Format("Assay: {0}\r\nRun Date: {1}", Assay.Name, Assay.LastRunOn), DateTime.Now.ToString("g"));
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }   

        public override void ExecuteCopyToClipboard(object arg)
        {
            try
            {
                var myGrid = arg as XamDataGrid;
                // The most specific selection wins: cells, then whole records, then whole fields.
                // With none of these, or no grid, the base copy runs.
                if (myGrid != null && myGrid.SelectedItems.Cells.Count > 0)
                {
                    CopySelectedCells(myGrid);
                }
                else if (myGrid != null && myGrid.SelectedItems.Records.Count > 0)
                {
                    CopySelectedRecords(myGrid);
                }
                else if (myGrid != null && myGrid.SelectedItems.Fields.Count > 0)
                {
                    CopySelectedFields(myGrid);
                }
                else
                {
                    base.ExecuteCopyToClipboard(arg);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Adds paste and select-all to the base refresh, since both depend on the security check
        /// in CanSelectAll.
        /// </summary>
        public override void UpdateCommands()
        {
            base.UpdateCommands();
            PasteCommand.OnCanExecuteChanged();
            SelectAllCommand.OnCanExecuteChanged();
        }

        /// <summary>
        /// Pastes nothing itself. It only traces and raises a change notification for PasteCommand.
        /// </summary>
        public override void ExecutePaste(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecutePaste;");

                RaisePropertyChanged(() => PasteCommand);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public void CancelChanges()
        {
        }

        /// <summary>
        /// Each check applies only when some well is non-zero, since NormalizationValues is null
        /// for an all-zero grid. Each failing check shows a message and returns false, leaving
        /// nothing committed. An exception is handled and still returns true.
        /// </summary>
        public bool ApplyChanges()
        {
            try
            {
                if (NormalizationValues != null)
                {
                    if (NormalizationValues.Count > 0 && String.IsNullOrWhiteSpace(Units))
                    {
                        DialogService.ShowMessage("Normalization Units are required, please enter units and try again", "OK");
                        return false;
                    }
                }

                if (NormalizationValues != null)
                {
                    if (NormalizationValues.Count > 0 && (String.IsNullOrWhiteSpace(NormalizationFactor.ToString())))
                    {
                        DialogService.ShowMessage("A Scale Factor is required, please enter a Scale Factor > 0", "OK");
                        return false;
                    }
                }

                if (NormalizationValues != null)
                {
                    // Together with the check below, the accepted range is above 0 up to and
                    // including 1000000000.
                    if (NormalizationValues.Count > 0 && (NormalizationFactor <= 0))
                    {
                        DialogService.ShowMessage("The Scale Factor cannot be 0, please enter a Scale Factor > 0", "OK");
                        return false;
                    }
                }

                if (NormalizationValues != null)
                {
                    if (NormalizationValues.Count > 0 && (NormalizationFactor > 1000000000))
                    {
                        DialogService.ShowMessage("The Scale Factor cannot be 0, please enter a Scale Factor < 999999999.999999999", "OK");
                        return false;
                    }
                }

                // Commits the current grid as the values that SetNormalizationValuesHelper
                // restores, and commits the edited units. The published tuple holds the assay
                // guid, units, values (null when all zero), factor, converted counts and raw
                // counts.
                _normalizationValuesCopy = NormalizationValues;
                NormalizationUnits = Units;
                EventAggregator.GetEvent<AssayNormalizationValuesChangeEvent>().Publish(new Tuple<string, string, List<double>, double, List<double>, List<double>>(Assay.Guid, NormalizationUnits, NormalizationValues, NormalizationFactor, CellCounts, RawCellCounts));
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return true;
        }

        /// <summary>
        /// An empty list or null is stored but leaves the records unchanged, because the helper
        /// only rebuilds from a non-empty list.
        /// </summary>
        public void SetNormalizationValues(List<double> values)
        {
            _normalizationValuesCopy = values;
            SetNormalizationValuesHelper();
        }

        /// <summary>
        /// Fills the raw counts only when none are loaded yet, so later calls do nothing. The
        /// values are appended to the existing list in place, so the RawCellCounts setter is
        /// skipped and only CellCountsAvailable is notified. The counts must have one entry per
        /// well, or the zeroing loop indexes past the end.
        /// </summary>
        public void SetRawCellCounts(List<double> counts)
        {
            if (counts.Count == 0)
            {
                return;
            }

            if (RawCellCounts.Count == 0)
            {
                RawCellCounts.AddRange(counts);

                for (int i = 0; i < Assay.Plate.Wells.Count; i++)
                {
                    if (Assay.Plate.Wells[i].IsBackground)
                    {
                        RawCellCounts[i] = 0;
                    }
                }

                RaisePropertyChanged(() => CellCountsAvailable);
            }
        }

        public void DataChanged()
        {
            var plateType = BarcodeDecoder.GetPlateType(Assay.PlateBarcode);
            var isJPlate = false;
            if (plateType == "J")
            {
                isJPlate = true;
            }

            // Every branch below except the last needs CellCountsAvailable, and a match already
            // implies it. The last branch therefore runs exactly when no raw counts are loaded.
            var matches = DoRecordsMatchCellCounts();

            // The records differ from counts that were imported before, so the user edited them
            // and can re-import.
            if (!matches && CellCountsAvailable && _cellCountsImported)
            {
                CellCountInfoText = Strings.CELL_COUNT_DATA_MODIFIED;
                ImportButtonText = Strings.IMPORT_BUTTON_REIMPORT;
                ImportButtonEnabled = true;
                ShowCellCountAlert = true;
            }
            else if (!matches && CellCountsAvailable && !_cellCountsImported && !isJPlate)
            {
                CellCountInfoText = Strings.CELL_COUNT_DATA_AVAILABLE;
                ImportButtonText = Strings.IMPORT_BUTTON_IMPORT;
                ImportButtonEnabled = true;
                ShowCellCountAlert = true;
            }
            else if (!matches && CellCountsAvailable && !_cellCountsImported && isJPlate)
            {
                CellCountInfoText = Strings.CELL_COUNT_DATA_JPLATE;
                ImportButtonText = Strings.IMPORT_BUTTON_IMPORT;
                ImportButtonEnabled = false;
                ShowCellCountAlert = true;
            }
            else if (matches && CellCountsAvailable)
            {
                CellCountInfoText = Strings.CELL_COUNTS_IMPORTED;
                ImportButtonText = Strings.IMPORT_BUTTON_IMPORT;
                _cellCountsImported = true;
                ImportButtonEnabled = false;
                ShowCellCountAlert = false;
            }
            else
            {
                CellCountInfoText = Strings.CELL_COUNT_UNAVAILABLE;
                ImportButtonText = Strings.IMPORT_BUTTON_IMPORT;
                ImportButtonEnabled = false;
                ShowCellCountAlert = false;
            }
        }

        /// <summary>
        /// Builds one zeroed record per plate row, labelled 'A' plus the row index: row 0 is "A"
        /// and row 7 is "H". GetCellCountsFromDB builds its lookup keys from these labels.
        /// </summary>
        private ObservableCollection<NormalizationRecord> GenerateEmptyRecords()
        {
            var records = new ObservableCollection<NormalizationRecord>();
            for (var r = 0; r < Assay.Plate.RowCount; r++)
            {
                records.Add(new NormalizationRecord(Assay.Plate.ColumnCount) { Label = ((char)('A' + r)).ToString(CultureInfo.InvariantCulture) });
            }
            return records;
        }


        /// <summary>
        /// Bolds the whole worksheet row where the exporter writes a header label, not just the
        /// label's cell.
        /// </summary>
        private void OnExporterHeaderLabelExporting(object sender, HeaderLabelExportingEventArgs e)
        {
            try
            {
                e.CurrentWorksheet.Rows[e.CurrentRowIndex].CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Merges A1:B1 and A2:B2 and writes "Assay" in bold with the assay name in C1. A failure
        /// here is handled, and the grid still starts at row index 3.
        /// </summary>
        private int GetExportHeader(Worksheet sheet)
        {
            int startHeaders = 3;

            try
            {
                sheet.MergedCellsRegions.Add(0, 0, 0, 1);
                sheet.MergedCellsRegions.Add(1, 0, 1, 1);

                sheet.GetCell(@"A1").Value = "Assay";
                sheet.GetCell(@"A1").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell(@"C1").Value = Assay.Name;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return startHeaders;
        }


        /// <summary>
        /// Joins cells with tabs while they belong to the same record, and starts a new line when
        /// the record changes. Selected cells A, B in record 0 and C in record 1 give
        /// "A\tB\r\nC\r\n". Cells of one record that are not adjacent in the selection end up on
        /// separate lines.
        /// </summary>
        private static void CopySelectedCells(XamDataGrid myGrid)
        {
            string clipboardValue = null;
            int record = 0;

            foreach (var cell in myGrid.SelectedItems.Cells)
            {
                if (clipboardValue == null)
                {
                    record = cell.Record.DataItemIndex;
                    clipboardValue = "" + cell.Value;
                }
                else if (cell.Record.DataItemIndex == record)
                {
                    clipboardValue = clipboardValue + "	" + cell.Value;
                }
                else
                {
                    record = cell.Record.DataItemIndex;
                    clipboardValue = clipboardValue + "\r\n" + cell.Value;
                }
            }

            clipboardValue += "\r\n";

            // Send value to clipboard
            Clipboard.Clear();
            Clipboard.SetText(clipboardValue);
        }
        /// <summary>
        /// Writes one line per selected record, with all of its cells tab-separated.
        /// afterElemCreation marks the first cell of each line so that no leading tab is added.
        /// </summary>
        private static void CopySelectedRecords(XamDataGrid myGrid)
        {
            string clipboardValue = null;
            bool afterElemCreation = true;

            // Read all seleted records
            foreach (Record record in myGrid.SelectedItems.Records)
            {
                // Read each cell
                foreach (Cell cell in ((DataRecord)record).Cells)
                {
                    // Add value to clipboard string
                    if (clipboardValue == null || afterElemCreation)
                    {
                        clipboardValue += "" + cell.Value;
                        afterElemCreation = false;
                    }
                    else
                    {
                        clipboardValue = clipboardValue + "	" + cell.Value;
                    }
                }
                afterElemCreation = true;
                clipboardValue += "\r\n";
            }

            // Send value to clipboard
            Clipboard.Clear();
            if (clipboardValue != null)
            {
                Clipboard.SetText(clipboardValue);
            }
        }
        /// <summary>
        /// Walks every record in the grid, not only selected ones, and writes the selected fields'
        /// values in selection order, one line per record. With no records nothing is set, and the
        /// clipboard is only cleared.
        /// </summary>
        private static void CopySelectedFields(XamDataGrid myGrid)
        {
            string clipboardValue = null;
            bool afterElemCreation = true;

            // Read all seleted records
            var selectedFields = myGrid.SelectedItems.Fields;
            foreach (DataRecord record in myGrid.Records)
            {
                // Read all selected fields
                foreach (var field in selectedFields)
                {
                    // Add value to clipboard string
                    if (clipboardValue == null || afterElemCreation)
                    {
                        clipboardValue += "" + record.Cells[field].Value;
                        afterElemCreation = false;
                    }
                    else
                    {
                        clipboardValue = clipboardValue + "	" + record.Cells[field].Value;
                    }
                }
                afterElemCreation = true;
                clipboardValue += "\r\n";
            }

            // Send value to clipboard
            Clipboard.Clear();
            if (clipboardValue != null)
            {
                Clipboard.SetText(clipboardValue);
            }
        }

        /// <summary>
        /// Rebuilds the records from the flat copy, reading element j + i * ColumnCount. On a
        /// 24-column plate, row C column 5 reads index 4 + 2*24 = 52, so the copy needs at least
        /// rows times columns entries. Records is replaced by a new collection and DataChanged runs
        /// against it.
        /// </summary>
        private void SetNormalizationValuesHelper()
        {
            if (_normalizationValuesCopy != null && _normalizationValuesCopy.Count > 0)
            {
                // Set data
                var records = GenerateEmptyRecords();
                for (int i = 0; i < records.Count; i++)
                {
                    for (int j = 0; j < records[i].ColumnCount; j++)
                    {
                        records[i].Set(j, _normalizationValuesCopy[(j + (i * records[i].ColumnCount))]);
                    }
                }
                Records = records;
                RaisePropertyChanged(() => Records);
                DataChanged();
            }
        }

        /// <summary>
        /// Looks up each well by row label plus a two-digit column, such as "B07". A missing well
        /// adds 0, so the list stays in row-major well order. Both exception types are only logged,
        /// and the result is then whatever was collected before the failure.
        /// </summary>
        private List<double> GetCellCountsFromDB()
        {
            var cellCounts = new List<double>();
            try
            {
                IDictionary<string, long> cells = null;

                if (CycloneDataService != null)
                {
                    cells = CycloneDataService.GetCountsForPlate(Assay.PlateBarcode);

                    if (cells.Count > 0)
                    {
                        foreach (var record in Records)
                        {
                            for (int i = 1; i <= record.ColumnCount; i++)
                            {
                                if (cells.ContainsKey(record.Label + i.ToString("D2")))
                                {
                                    cellCounts.Add((double)cells[record.Label + i.ToString("D2")]);
                                }
                                else
                                {
                                    cellCounts.Add(0);
                                }
                            }
                        }
                    }
                }
            }
            catch (CycloneMissingDBException cycloneMissingDBException)
            {
                TraceHelper.WriteInfo("GetCellCountsFromDB; No imaging database available. " + cycloneMissingDBException.Message);
            }
            catch (Exception ex)
            {
                TraceHelper.WriteInfo("GetCellCountsFromDB; Problem with database, {0}", ex.Message);
            }

            return cellCounts;
        }

        /// <summary>
        /// Scales each raw count by the configured 96- or 384-well ratio and rounds. Math.Round
        /// rounds halves to even: a raw 5 with ratio 2.5 gives 12.5, which becomes 12. An empty
        /// input gives an empty list.
        /// </summary>
        private List<double> GetWholeWellCellCounts(List<double> cellCounts)
        {
            var newCounts = new List<double>();
            var factor = ConfigurationService.Get<double>(Is96 ? ConfigurationSetting.ConversionRatio96Well : ConfigurationSetting.ConversionRatio384Well);
            for (var i = 0; i < cellCounts.Count; i++)
            {
                var normalizedValue = Math.Round(cellCounts[i] * factor);
                // Inserting at i on a list of length i appends, so output order matches input
                // order.
                newCounts.Insert(i, normalizedValue);
            }
            return newCounts;
        }

        /// <summary>
        /// False when no raw counts are loaded. Otherwise the raw counts are converted, ungrouped
        /// wells are zeroed, and each record value is truncated to int before comparison. A record
        /// value of 299.7 becomes 299 and so does not match a converted 300.
        /// </summary>
        private bool DoRecordsMatchCellCounts()
        {
            if (RawCellCounts.Count > 0)
            {
                var cellCountsNormalized = GetWholeWellCellCounts(RawCellCounts);
                for (var i = 0; i < Assay.Plate.Wells.Count; i++)
                {
                    if (Assay.Plate.Wells[i].ParentGroup == null)
                    {
                        cellCountsNormalized[i] = 0;
                    }
                }
                for (int r = 0; r < Records.Count; r++)
                {
                    for (int c = 0; c < Records[r].ColumnCount; c++)
                    {
                        if (cellCountsNormalized[(c + (r * Records[r].ColumnCount))] != (int)Records[r].Columns[c])
                        {
                            return false;
                        }
                    }
                }
                return true;
            }

            return false;
        }
   }

    /// <summary>
    /// One plate row of normalization values: a fixed-size list of doubles, zeroed at creation,
    /// plus a row label. Column1 to Column12 expose the first twelve positions as separate bindable
    /// properties.
    /// </summary>
    public class NormalizationRecord : IDisposable
    {
        private readonly List<double> _columns;

        public NormalizationRecord(int columns)
        {
            _columns = new List<double>();
            for (int i = 0; i < columns; i++)
            {
                _columns.Add(0.0);
            }
        }

        public void Dispose()
        {
            try
            {
                // After disposal ColumnCount is 0, and the ColumnN getters throw.
                _columns.Clear();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public string Label { get; set; }

        public int ColumnCount
        {
            get { return _columns.Count; }
        }

        /// <summary>
        /// Writes the value at the zero-based column index col.
        /// </summary>
        public void Set(int col, double newValue)
        {
            if (ColumnCount >= col)
            {
                _columns[col] = newValue;
            }
        }

        public List<double> Columns
        {
            // Returns the live list, so changes made through it change the record.
            get { return _columns; }
        }

        public double Column1
        {
            // Each ColumnN getter reads a fixed position and throws when the record has fewer
            // columns.
            get { return _columns[0]; }
            set
            {
                if (ColumnCount >= 0)
                {
                    _columns[0] = value;
                }
            }
        }

        public double Column2
        {
            get { return _columns[1]; }
            set
            {
                if (ColumnCount >= 1)
                {
                    _columns[1] = value;
                }
            }
        }

        public double Column3
        {
            get { return _columns[2]; }
            set
            {
                if (ColumnCount >= 2)
                {
                    _columns[2] = value;
                }
            }
        }

        public double Column4
        {
            get { return _columns[3]; }
            set
            {
                if (ColumnCount >= 3)
                {
                    _columns[3] = value;
                }
            }
        }

        public double Column5
        {
            get { return _columns[4]; }
            set
            {
                if (ColumnCount >= 4)
                {
                    _columns[4] = value;
                }
            }
        }

        public double Column6
        {
            get { return _columns[5]; }
            set
            {
                if (ColumnCount >= 5)
                {
                    _columns[5] = value;
                }
            }
        }

        public double Column7
        {
            get { return _columns[6]; }
            set
            {
                if (ColumnCount >= 6)
                {
                    _columns[6] = value;
                }
            }
        }

        public double Column8
        {
            get { return _columns[7]; }
            set
            {
                if (ColumnCount >= 7)
                {
                    _columns[7] = value;
                }
            }
        }

        public double Column9
        {
            get { return _columns[8]; }
            set
            {
                if (ColumnCount >= 8)
                {
                    _columns[8] = value;
                }
            }
        }

        public double Column10
        {
            get { return _columns[9]; }
            set
            {
                if (ColumnCount >= 9)
                {
                    _columns[9] = value;
                }
            }
        }

        public double Column11
        {
            get { return _columns[10]; }
            set
            {
                if (ColumnCount >= 10)
                {
                    _columns[10] = value;
                }
            }
        }

        public double Column12
        {
            get { return _columns[11]; }
            set
            {
                if (ColumnCount >= 11)
                {
                    _columns[11] = value;
                }
            }
        }

    }
}
