/*
 * Shows an assay run's command history as a grid-backed visualization and handles exporting it to
 * Excel, printing it, and copying grid selections to the clipboard. SetAssay must be called first:
 * it keeps the assay and copies its cartridge, plate, kit, firmware, pressure, buffer-factor and
 * license details into backing fields, deriving cartridge and plate validity from their lot codes.
 * Export writes those details as a labelled header block above the grid, and print sends them as a
 * multi-line note with the grid to the report service. Copy turns the grid's selected cells,
 * records or fields into tab-separated text. Each menu action falls back to the base view model
 * when its argument is not a XamDataGrid, and catches exceptions and passes them to
 * ExceptionHelper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.ExcelExporter;
using Infragistics.Documents.Excel;
using System.Linq;
using System.Windows;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Presentation.Controls;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Helpers;

namespace Xfe.View.Data.ViewModel
{
    /// <summary>
    /// View model for viewing the command history log.
    /// </summary>
    [Export(typeof(IVisualizationData))]
    [Export(typeof(CommandHistoryViewModel))]
    [ExportOrderMap("6")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    
    public class CommandHistoryViewModel : ViewModelBase, IVisualizationData
    {
        #region Internal Member Variables

        /// <summary>
        /// Set only by SetAssay and null until then. CommandHistory guards against null, but the
        /// export header and print note read it directly, so those actions depend on SetAssay
        /// having run first.
        /// </summary>
        private XfeAssay _assay = null;
        private string _cartridgeType;
        private string _cartridgeSerial;
        private string _cartridgeLot;
        private string _cartridgeValidity;
        private string _plateType;
        private string _plateSerial;
        private string _plateLot;
        private string _plateOrientation;
        private string _plateValidity;
        private string _plateMoldID;
        private string _kitPartNumber;
        private string _kitLotNumber;
        private string _kitSWID;
        private string _kitValidated;
        private string _softwareVersion;
        /// <summary>
        /// Holds the raw pressure value, which the export writes as a number and the print note
        /// formats with string.Format.
        /// </summary>
        private double _atmPressure;
        /// <summary>
        /// Holds either the formatted buffer factor or the marker "N. R." when the assay reports a
        /// factor of zero or less.
        /// </summary>
        private string _bufferFactor;
        private string _deviceSerial;

        #endregion

        #region Public Properties

        /// <summary>public property to hide builtin normalization calculations</summary>
        public bool SkipNormalization { get; } = true;

        /// <summary>
        /// Gets the CommandHistory.
        /// </summary>
        public List<CommandHistory> CommandHistory
        {
            // With no assay this returns a new empty list on every read, so anything added to that
            // list is not kept.
            get { return _assay == null ? new List<CommandHistory>() : _assay.AssayDataSet.CommandHistory; }
        }

        /// <summary>
        /// Starts true, and SetAssay can only clear it; nothing in this class sets it back to true,
        /// so a later assay keeps the cleared value.
        /// </summary>
        private bool _has2EOBoards = true;
        private string _mainBoardFirmware = "";
        private string _eoBoard1Firmware = "";
        private string _eoBoard2Firmware = "";
        private string _pic24Firmware = "";
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandHistoryViewModel"/> class.
        /// </summary>
        protected CommandHistoryViewModel()
        {
            // This caption is the name the view shows for the visualization.
            Name = "Event Log";
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Set the run data on which to do data analysis
        /// </summary>
        /// <param name="assay"></param>
        public void SetAssay(IXfeAssay assay)
        {
            // The steps run in order, and the validity helpers depend on fields assigned before
            // them. If any step throws, the remaining fields keep their values from any earlier
            // call.
            try
            {
                // An argument that is null or not an XfeAssay leaves _assay null, so the next line
                // throws and the catch below reports it.
                _assay = assay as XfeAssay;
                // Backing fields are written directly rather than through the properties, so no
                // change notification is raised for them here.
                _cartridgeLot = _assay.Cartridge.Lot;
                _cartridgeSerial = _assay.Cartridge.Serial;
                _cartridgeType = _assay.Cartridge.Type;
                // Must come after the cartridge lot and _assay are set, because the helper reads
                // both the lot and the assay's run date.
                _cartridgeValidity = GetCartridgeValidity();
                _plateLot = _assay.Plate.Lot;
                _plateSerial = _assay.Plate.Serial;
                _plateType = _assay.Plate.Type;
                _plateOrientation = _assay.Plate.Orientation;
                // Must come after the plate lot is set, for the same reason as the cartridge
                // validity above.
                _plateValidity = GetPlateValidity();
                _plateMoldID = _assay.Plate.MoldID;
                _mainBoardFirmware = _assay.MainBoardFirmware;
                _eoBoard1Firmware = _assay.EO1Firmware;
                _eoBoard2Firmware = _assay.EO2Firmware;
                _pic24Firmware = _assay.Pic24Firmware;
                _atmPressure = _assay.AtmosphericPressure;
                var bufferFactor = _assay.GetBufferFactor();
                // Example: a factor of 0 or -1 shows as "N. R.", while 1.25 is shown as its
                // ToString text.
                if (bufferFactor <= 0)
                    _bufferFactor = "N. R.";
                else
                    _bufferFactor = bufferFactor.ToString();
                _softwareVersion = _assay.SWVersion;

                var features = _assay.GetLicensedFeatures();

                // The assignment inside the condition records whether the licensed features
                // contain the automation service's feature name, and the branch then uses that
                // result.
                if (HasDiscoveryLicense = features.ContainsKey(((ILicenseUsage)AutomationService).FeatureName))
                {
                    // The status is only updated when the feature is present, so otherwise it
                    // keeps whatever value it had before.
                    DiscoveryLicenseStatus = features[((ILicenseUsage)AutomationService).FeatureName].ToString();
                }
                // Part and lot numbers are both decoded from the same kit barcode by
                // BarcodeDecoder.
                _kitPartNumber = MIRONO.Infrastructure.BarcodeDecoder.KitPartNumberFromKitBarcode(_assay.AssayKitBarcode);
                _kitLotNumber = MIRONO.Infrastructure.BarcodeDecoder.KitLotNumberFromKitBarcode(_assay.AssayKitBarcode);
                _kitSWID = _assay.AssayKitSWID;
                // When the kit lot decodes to an empty string, the validated flag is shown as
                // blank rather than "No".
                if (_kitLotNumber.Length == 0)
                    _kitValidated = "";
                else
                    _kitValidated = _assay.AssayKitValidated ? "Yes" : "No";

                // Plates with a column count of 1 or 6 clear the flag through its property setter,
                // so, unlike the fields above, this change does raise a notification.
                if (_assay.Plate.ColumnCount == 1 || _assay.Plate.ColumnCount == 6)
                    Has2EOBoards = false;

                _deviceSerial = _assay.InstrumentSerialNumber;
            }
            catch (Exception ex)
            {
                // Any failure while reading the assay is shown to the user instead of being passed
                // up to the caller.
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Normalize assay data.
        /// </summary>
        /// <param name="values"></param>
        public void SetNormalizationValues(List<double> values)
        {
        }
        #endregion

        #region IVisualizationData Implementation

        /// <summary>
        /// Gets the Normalization factor.
        /// </summary>
        public double NormalizationFactor { get; set; }

        /// <summary>
        /// Gets the Baselines.
        /// </summary>
        public List<int> GeBaselineRates()
        {
            // Returns null, so callers get no baseline rates from this view.
            return null;
        }
        #endregion

        #region Menu Actions

        
        /// <summary>
        /// Execute export action.
        /// </summary>
        /// <param name="arg"></param>
        public override void ExecuteExport(object arg)
        {
            try
            {
                // Arguments that are not a XamDataGrid are left to the base view model's export.
                var myGrid = arg as Infragistics.Windows.DataPresenter.XamDataGrid;
                if(myGrid == null)
                {
                    base.ExecuteExport(arg);
                    return;
                }

                // An empty or whitespace name, such as a cancelled dialog, ends the export before
                // any workbook is built.
                var fileName = DialogService.GetSaveFileName("Export to Excel", "Excel|*.xlsx", "");
                if (string.IsNullOrWhiteSpace(fileName))
                    return;

                // Create Excel workbook and worksheet
                var workbookDoc = new Workbook();
                // The sheet is created under a temporary name, and GetExportHeader renames it.
                var sheet = workbookDoc.Worksheets.Add("Level");
                workbookDoc.SetCurrentFormat(WorkbookFormat.Excel2007MacroEnabled);
                // The returned value is the zero-based row where the grid export starts, below the
                // header block.
                var row = GetExportHeader(sheet);

                var exporter = new DataPresenterExcelExporter();
                // The handler makes each exported header row bold.
                exporter.HeaderLabelExporting += OnExporterHeaderLabelExporting;
                // The grid is written to the same sheet, starting at the row from GetExportHeader
                // and at column 0.
                exporter.Export(myGrid, sheet, row, 0);

                // Save Excel file
                workbookDoc.Save(fileName);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Get the export file header information.
        /// </summary>
        /// <param name="sheet">Worksheet</param>
        /// <returns>Header information</returns>
        protected virtual int GetExportHeader(Worksheet sheet)
        {
            try
            {
                // The default width is in the workbook library's own width units and applies to
                // every column without an explicit width.
                sheet.Name = "Event Log";
                sheet.DefaultColumnWidth = 4000;

                // Arguments are first row, first column, last row, last column, all zero-based.
                // Each label spans two cells and its value sits in the third; for example,
                // (3,3,3,4) merges D4:E4 for "Plate Serial", and the value goes in F4.
                sheet.MergedCellsRegions.Add(0, 0, 0, 1);
                sheet.MergedCellsRegions.Add(1, 0, 1, 1);
                sheet.MergedCellsRegions.Add(2, 0, 2, 1);
                sheet.MergedCellsRegions.Add(3, 0, 3, 1);
                sheet.MergedCellsRegions.Add(3, 3, 3, 4);
                sheet.MergedCellsRegions.Add(3, 6, 3, 7);
                sheet.MergedCellsRegions.Add(3, 9, 3, 10);
                sheet.MergedCellsRegions.Add(4, 0, 4, 1);
                sheet.MergedCellsRegions.Add(4, 3, 4, 4);
                sheet.MergedCellsRegions.Add(4, 6, 4, 7);
                sheet.MergedCellsRegions.Add(5, 0, 5, 1);
                sheet.MergedCellsRegions.Add(3, 12, 3, 13);
                sheet.MergedCellsRegions.Add(4, 12, 4, 13);
                sheet.MergedCellsRegions.Add(3, 15, 3, 16);
                sheet.MergedCellsRegions.Add(4, 15, 4, 16);

                // Labels fill rows 1 to 6 in groups of three columns (A, D, G, J, M, P), and each
                // label is bold.
                sheet.GetCell("A1").Value = "Assay";
                sheet.GetCell("A1").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A2").Value = "Run Date";
                sheet.GetCell("A2").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A3").Value = "Instrument ID";
                sheet.GetCell("A3").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A4").Value = "Plate Type";
                sheet.GetCell("A4").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("D4").Value = "Plate Serial";
                sheet.GetCell("D4").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("G4").Value = "Plate Lot";
                sheet.GetCell("G4").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("J4").Value = "Plate Orientation";
                sheet.GetCell("J4").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A5").Value = "Cartridge Type";
                sheet.GetCell("A5").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("D5").Value = "Cartridge Serial";
                sheet.GetCell("D5").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("G5").Value = "Cartridge Lot";
                sheet.GetCell("G5").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("G6").Value = "Plate Mold ID";
                sheet.GetCell("G6").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A6").Value = "Atmospheric Pressure";
                sheet.GetCell("A6").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                
                sheet.GetCell("J5").Value = "Buffer Factor";
                sheet.GetCell("J5").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;

                sheet.GetCell("M4").Value = "Cat. #";
                sheet.GetCell("M4").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("M5").Value = "Kit Lot #";
                sheet.GetCell("M5").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("P4").Value = "Kit SW #";
                sheet.GetCell("P4").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("P5").Value = "Kit Validated";
                sheet.GetCell("P5").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;

                // Values go two columns to the right of their labels: C, F, I, L, O and R.
                sheet.GetCell("C1").Value = _assay.Name;
                // A run with no recorded date leaves the cell empty; otherwise the date uses the
                // general short date and time pattern.
                sheet.GetCell("C2").Value = _assay.LastRunOn.HasValue ? _assay.LastRunOn.Value.ToString("g") : "";
                sheet.GetCell("C3").Value = _assay.InstrumentSerialNumber;
                sheet.GetCell("C4").Value = this.PlateType;
                sheet.GetCell("F4").Value = this.PlateSerial;
                sheet.GetCell("I4").Value = this.PlateLot;
                sheet.GetCell("L4").Value = this.PlateOrientation;
                sheet.GetCell("I6").Value = this.PlateMoldID;
                sheet.GetCell("C5").Value = this.CartridgeType;
                sheet.GetCell("F5").Value = this.CartridgeSerial;
                sheet.GetCell("I5").Value = this.CartridgeLot;
                // The pressure is written as a double, so the sheet holds it as a number rather
                // than text.
                sheet.GetCell("C6").Value = this.AtmosphericPressure;
                sheet.GetCell("L5").Value = this.BufferFactor;

                sheet.GetCell("O4").Value = this.KitPartNumber;
                sheet.GetCell("O5").Value = this.KitLotNumber;
                sheet.GetCell("R4").Value = this.KitSWID;
                sheet.GetCell("R5").Value = this.KitValidated;
            }
            catch (Exception ex)
            {
                // A failure while filling the header is handled here, and the method still returns
                // 8, so the grid export goes ahead.
                ExceptionHelper.HandleException(ex);
            }

            // Row index 8 is Excel row 9. The header uses rows 1 to 6, which leaves rows 7 and 8
            // blank between the header and the grid.
            return 8;
        }

        /// <summary>
        /// Occurs just before the exporter is about to export column header content to the specified destination, 
        /// if the returned value of the IsFormattingEnabled property is true.
        /// </summary>
        private void OnExporterHeaderLabelExporting(object sender, HeaderLabelExportingEventArgs e)
        {
            try
            {
                // The whole worksheet row at the current index is made bold, not just the header
                // cell being exported.
                e.CurrentWorksheet.Rows[e.CurrentRowIndex].CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }


        /// <summary>
        /// Execute print action.
        /// </summary>
        /// <param name="arg"></param>
        public override void ExecutePrint(object arg)
        {
            try
            {
                // Arguments that are not a XamDataGrid are left to the base view model's print.
                if (!(arg is Infragistics.Windows.DataPresenter.XamDataGrid))
                {
                    base.ExecutePrint(arg);
                    return;
                }

                // The print date is the current local time in the general short date and time
                // pattern.
                string printDate = DateTime.Now.ToString("g");
                string runDate = _assay.LastRunOn.HasValue ? _assay.LastRunOn.Value.ToString("g") : "";
                // The note has one line per item, and, unlike the export header, it includes plate
                // and cartridge validity. The 19 placeholders must stay in the same order as the
                // arguments that follow.
                string printNote = string.Format("Assay: {0}\r\nRun Date: {1}\r\nInstrument ID: {2}\r\nPlate Type: {3}\r\nPlate Serial: {4}\r\nPlate Lot: {5}\r\nPlate Validity: {6}\r\nPlate Orientation: {7}\r\nPlate Mold ID: {8}\r\nCartridge Type: {9}\r\nCartridge Serial: {10}\r\nCartridge Lot: {11}\r\nCartridge Validity: {12}\r\nAtmospheric Pressure: {13}\r\nBuffer Factor: {14}\r\nCat. #: {15}\r\nKit Lot #: {16}\r\nKit SW #: {17}\r\nKit Validated: {18}",
                    _assay.Name, runDate, _assay.InstrumentSerialNumber, this.PlateType, this.PlateSerial, this.PlateLot, this.PlateValidity, this.PlateOrientation, this.PlateMoldID, this.CartridgeType, this.CartridgeSerial, this.CartridgeLot, this.CartridgeValidity, this.AtmosphericPressure, this.BufferFactor,
                    this.KitPartNumber, this.KitLotNumber, this.KitSWID, this.KitValidated);

                var viz = arg as Infragistics.Windows.DataPresenter.XamDataGrid;
                // The grid is passed along with the print date and the note, which the report
                // service shows in its preview.
                ReportService.PreviewReport(viz, false, printDate, printNote);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Execute copy to clipboard action.
        /// </summary>
        public override void ExecuteCopyToClipboard(object arg)
        {
            try
            {
                var myGrid = arg as Infragistics.Windows.DataPresenter.XamDataGrid;
                if(myGrid == null)
                {
                    base.ExecuteCopyToClipboard(arg);
                    return;
                }

                // Only one kind of selection is copied, checked in this order: cells, then
                // records, then fields. When nothing is selected, the clipboard is left unchanged.
                if (myGrid.SelectedItems.Cells.Count > 0)
                {
                    CopySelectedCells(myGrid);
                }
                else if (myGrid.SelectedItems.Records.Count > 0)
                {
                    CopySelectedRecords(myGrid);
                }
                else if (myGrid.SelectedItems.Fields.Count > 0)
                {
                    CopySelectedFields(myGrid);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Copy selected cells in grid.
        /// </summary>
        /// <param name="myGrid">Grid</param>
        private static void CopySelectedCells(Infragistics.Windows.DataPresenter.XamDataGrid myGrid)
        {
            // A null string marks that no cell has been handled yet; this is how the loop detects
            // the first cell.
            string outputString = null;
            var row = 0;

            // Example: cells a and b from data item 0 followed by cell c from data item 1 give
            // "a\tb\r\nc\r\n". A cell whose record differs from the previous cell's starts a new
            // line, even if that record appeared earlier.
            foreach (Cell x in myGrid.SelectedItems.Cells)
            {
                if (outputString == null)
                {
                    // The first cell sets the current record. An empty value starts the text as an
                    // empty string.
                    row = x.Record.DataItemIndex;
                    outputString = x.Value?.ToString() ?? "";
                }
                else if (x.Record.DataItemIndex == row)
                {
                    // Concatenating a null value adds nothing, so an empty cell leaves two tabs
                    // next to each other and the columns stay aligned.
                    outputString = outputString + "\t" + x.Value?.ToString(); // add another column
                }
                else
                {
                    row = x.Record.DataItemIndex;
                    outputString = outputString + "\r\n" + x.Value?.ToString(); // new row
                }
            }

            // Every copy ends with a line break, including a copy of a single cell.
            outputString += "\r\n";
            // The clipboard is cleared before setting the text, so no older content or formats
            // remain alongside it.
            Clipboard.Clear();
            Clipboard.SetText(outputString);
        }


        /// <summary>
        /// Copy selected records in grid.
        /// </summary>
        /// <param name="myGrid">Grid</param>
        private static void CopySelectedRecords(Infragistics.Windows.DataPresenter.XamDataGrid myGrid)
        {
            // Each selected record becomes one line, with its cells in the record's cell order
            // joined by tabs.
            string outputString = null;
            bool first = true;

            foreach (Record x in myGrid.SelectedItems.Records)
            {
                var dataRecord = (DataRecord)x;
                foreach (Cell cell in dataRecord.Cells)
                {
                    // The first cell of each record is added without a leading tab; the flag is
                    // reset after every record.
                    if (outputString == null || first)
                    {
                        outputString = outputString + cell.Value?.ToString();
                        first = false;
                    }
                    else
                        outputString = outputString + "\t" + cell.Value?.ToString(); // new column
                }

                first = true; 
                outputString = outputString + "\r\n";// new row
            }

            Clipboard.Clear();
            // The text stays null only when there are no records to loop over. In that case the
            // clipboard is just cleared.
            if (outputString != null)
                Clipboard.SetText(outputString);
        }


        /// <summary>
        /// Copy selected fields in grid.
        /// </summary>
        /// <param name="myGrid">Grid</param>
        private static void CopySelectedFields(Infragistics.Windows.DataPresenter.XamDataGrid myGrid)
        {
            string outputString = null;
            bool first = true;

            // Only the selected fields are copied, but they are copied for every top-level record
            // in the grid, not only for selected records.
            SelectedFieldCollection fields = myGrid.SelectedItems.Fields;
            foreach (Record x in myGrid.Records)
            {
                var dataRecord = (DataRecord)x;
                foreach (Field field in fields)
                {
                    // Within each record the fields follow the selection collection's order, with
                    // tabs between them and a line break after each record.
                    if (outputString == null || first)
                    {
                        // An empty value adds nothing.
                        outputString = outputString + dataRecord.Cells[field].Value?.ToString();
                        first = false;
                    }
                    else
                        outputString = outputString + "\t" + dataRecord.Cells[field].Value?.ToString(); // new column
                }

                first = true; 
                outputString = outputString + "\r\n";// new row
            }

            // If the grid has no records, the text stays null and the clipboard ends up cleared.
            Clipboard.Clear();
            if (outputString != null)
                Clipboard.SetText(outputString);
        }

        #endregion

        #region Menu Properties

        /// <summary>
        /// Gets cartridge type.
        /// </summary>
        public string CartridgeType
        {
            get { return _cartridgeType; }
            set
            {
                // The equality check stops a notification when the value has not changed. The
                // other guarded string properties below follow the same pattern.
                if (string.Equals(_cartridgeType, value)) return;
                _cartridgeType = value;
                this.RaisePropertyChanged(() => this.CartridgeType);
            }
        }

        /// <summary>
        /// Gets cartridge serial number.
        /// </summary>
        public string CartridgeSerial
        {
            get { return _cartridgeSerial; }
            set
            {
                if (string.Equals(_cartridgeSerial, value)) return;
                _cartridgeSerial = value;
                this.RaisePropertyChanged(() => this.CartridgeSerial);
            }
        }

        /// <summary>
        /// Gets cartridge lot number.
        /// </summary>
        public string CartridgeLot
        {
            get { return _cartridgeLot; }
            set
            {
                if (string.Equals(_cartridgeLot, value)) return;
                _cartridgeLot = value;
                this.RaisePropertyChanged(() => this.CartridgeLot);
            }
        }

        /// <summary>
        /// Validity of cartridge
        /// </summary>
        public string CartridgeValidity
        {
            get { return _cartridgeValidity; }
            set
            {
                if (string.Equals(_cartridgeValidity, value)) return;
                _cartridgeValidity = value;
                this.RaisePropertyChanged(() => this.CartridgeValidity);
            }
        }

        /// <summary>
        /// Gets plate type.
        /// </summary>
        public string PlateType
        {
            get { return _plateType; }
            set
            {
                if (string.Equals(_plateType, value)) return;
                _plateType = value;
                this.RaisePropertyChanged(() => this.PlateType);
            }
        }

        /// <summary>
        /// Gets plate serial number.
        /// </summary>
        public string PlateSerial
        {
            get { return _plateSerial; }
            set
            {
                if (string.Equals(_plateSerial, value)) return;
                _plateSerial = value;
                this.RaisePropertyChanged(() => this.PlateSerial);
            }
        }

        /// <summary>
        /// Gets plate lot number.
        /// </summary>
        public string PlateLot
        {
            get { return _plateLot; }
            set
            {
                if (string.Equals(_plateLot, value)) return;
                _plateLot = value;
                this.RaisePropertyChanged(() => this.PlateLot);
            }
        }

        /// <summary>
        /// Validity of plate
        /// </summary>
        public string PlateValidity
        {
            get { return _plateValidity; }
            set
            {
                if (string.Equals(_plateValidity, value)) return;
                _plateValidity = value;
                this.RaisePropertyChanged(() => this.PlateValidity);
            }
        }

        /// <summary>
        /// Gets Plate Orientation.
        /// </summary>
        public string PlateOrientation
        {
            get { return _plateOrientation; }
            set
            {
                if (string.Equals(_plateOrientation, value)) return;
                _plateOrientation = value;
                this.RaisePropertyChanged(() => this.PlateOrientation);
            }
        }

        /// <summary>
        /// Gets Plate MoldID.
        /// </summary>
        public string PlateMoldID
        {
            get { return _plateMoldID; }
            set
            {
                if (string.Equals(_plateMoldID, value)) return;
                _plateMoldID = value;
                this.RaisePropertyChanged(() => this.PlateMoldID);
            }
        }

        /// <summary>
        /// Gets the discovery license type.
        /// </summary>
        public string DiscoveryLicenseStatus { get; private set; }

        /// <summary>
        /// Flag to identify the presence of discovery license
        /// </summary>
        public bool HasDiscoveryLicense { get; private set; }


        /// <summary>
        /// Gets / Set the Kit part number
        /// </summary>
        public string KitPartNumber
        {
            get { return _kitPartNumber; }
            set
            {
                if (string.Equals(_kitPartNumber, value)) return;
                _kitPartNumber = value;
                this.RaisePropertyChanged(() => this.KitPartNumber);
            }
        }

        /// <summary>
        /// Gets / Sets the lot number
        /// </summary>
        public string KitLotNumber
        {
            get { return _kitLotNumber; }
            set
            {
                if (string.Equals(_kitLotNumber, value)) return;
                _kitLotNumber = value;
                this.RaisePropertyChanged(() => this.KitLotNumber);
            }
        }

        /// <summary>
        /// Gets / Sets to kit SW Id
        /// </summary>
        public string KitSWID
        {
            get { return _kitSWID; }
            set
            {
                if (string.Equals(_kitSWID, value)) return;
                _kitSWID = value;
                this.RaisePropertyChanged(() => this.KitSWID);
            }
        }

        /// <summary>
        /// Gets / Sets to kit is Validated
        /// </summary>
        public string KitValidated
        {
            get { return _kitValidated; }
            set
            {
                if (string.Equals(_kitValidated, value)) return;
                _kitValidated = value;
                this.RaisePropertyChanged(() => this.KitValidated);
            }
        }

        /// <summary>
        /// Software Version Number
        /// </summary>
        public string SoftwareVersion
        {
            get { return _softwareVersion; }
            set
            {
                if (string.Equals(_softwareVersion, value)) return;
                _softwareVersion = value;
                this.RaisePropertyChanged(() => this.SoftwareVersion);
            }
        }

        /// <summary>
        /// AtmosphericPressure
        /// </summary>
        public double AtmosphericPressure
        {
            get { return _atmPressure; }
            set
            {
                // This setter has no equality check, so every assignment raises a notification,
                // even when the value is the same.
                _atmPressure = value;
                this.RaisePropertyChanged(() => this.AtmosphericPressure);
            }
        }

        /// <summary>
        /// BufferFactor
        /// </summary>
        public string BufferFactor
        {
            get { return _bufferFactor; }
            set
            {
                // Like the pressure, this setter notifies on every assignment.
                _bufferFactor = value;
                this.RaisePropertyChanged(() => this.BufferFactor);
            }
        }

        /// <summary>
        /// SetAssay sets this to false for 1- or 6-column plates; otherwise it keeps its previous
        /// value.
        /// </summary>
        public bool Has2EOBoards
        {
            get { return _has2EOBoards; }
            set
            {
                _has2EOBoards = value;
                this.RaisePropertyChanged(() => this.Has2EOBoards);
            }
        }

        /// <summary>
        /// Holds the main board firmware text from the assay. This setter, like EO1, EO2 and Pic24
        /// below it, notifies on every assignment.
        /// </summary>
        public string MainBoard
        {
            get { return _mainBoardFirmware; }
            set
            {
                _mainBoardFirmware = value;
                this.RaisePropertyChanged(() => this.MainBoard);
            }
        }

        public string EO1
        {
            get { return _eoBoard1Firmware; }
            set
            {
                _eoBoard1Firmware = value;
                this.RaisePropertyChanged(() => this.EO1);
            }
        }

        public string EO2
        {
            get { return _eoBoard2Firmware; }
            set
            {
                _eoBoard2Firmware = value;
                this.RaisePropertyChanged(() => this.EO2);
            }
        }

        public string Pic24
        {
            get { return _pic24Firmware; }
            set
            {
                _pic24Firmware = value;
                this.RaisePropertyChanged(() => this.Pic24);
            }
        }

        /// <summary>
        /// Works out the cartridge's validity from its lot code: "???" when the lot cannot be
        /// dated, "Valid" for lots outside the day-of-year form or for runs on or before one year
        /// after the lot date, and "Expired" otherwise.
        /// </summary>
        private string GetCartridgeValidity()
        {
            if (string.IsNullOrWhiteSpace(_cartridgeLot))
                return "???";

            DateTime depDate;
            // A lot containing "E" anywhere is dated from the current time, so it is Valid unless
            // the run date is more than 365 days after now.
            if (CartridgeLot.Contains("E"))
                depDate = DateTime.Now;
            else
            {
                // A lot shorter than five characters, or whose first five characters are not
                // numbers, cannot be dated and gives "???".
                if (CartridgeLot.Length < 5)
                    return "???";
                // The first three characters are read as a day of the year and the next two as a
                // year after 2000.
                var jdayString = CartridgeLot.Substring(0, 3);
                var yearString = CartridgeLot.Substring(3, 2);
                int jday, year;
                if (!int.TryParse(jdayString, out jday) || !int.TryParse(yearString, out year))
                    return "???";
                if ((jday < 1) || (jday > 366))
                {
                    // Old style lot #
                    return "Valid";
                }
                // Example: lot "04521" gives a day of 45 and the year 2021.
                year += 2000;
                var cnt = 0;
                // The loop walks through the months, subtracting each month's length until the
                // remainder fits. For day 45 in 2021, January's 31 days leave 14, February has 28
                // days, which is at least 14, so the month is 2 and the date is 14 February 2021.
                for (; cnt < 12; cnt++)
                {
                    int dim = DateTime.DaysInMonth(year, cnt + 1);
                    if (dim >= jday)
                    {
                        // set the correct month and day
                        cnt++;
                        break;
                    }
                    // Subtract days in current month
                    jday -= dim;
                }
                // create date from jday... to validate jday is alright
                depDate = new DateTime(year, cnt, jday);
            }
            // The lot date plus 365 days is the last date on which a run counts as Valid; for the
            // example above that is 14 February 2022.
            depDate = depDate.AddDays(365);
            // An assay with no run date compares against DateTime.MinValue, so any lot that can be
            // dated comes out Valid.
            var rundate = _assay.LastRunOn ?? default(DateTime);
            // Compare returns zero when the dates are equal, so a run at exactly the limit still
            // counts as Valid.
            if (DateTime.Compare(depDate, rundate) >= 0)
                return "Valid";

            return "Expired";
        }


        /// <summary>
        /// The interface's icon is taken from the base view model's Icon.
        /// </summary>
        string IVisualizationData.Icon { get { return base.Icon; } }

        /// <summary>
        /// Applies the same lot-code rules as the cartridge check, using the plate lot: an "E" lot
        /// is dated from now, the first five characters give day of year and year, and the lot date
        /// plus 365 days is compared with the run date.
        /// </summary>
        private string GetPlateValidity()
        {
            if (string.IsNullOrWhiteSpace(_plateLot))
                return "???";

            DateTime depDate;
            // As with cartridges, a lot containing "E" is dated from the current time instead of
            // being parsed.
            if (PlateLot.Contains("E"))
                depDate = DateTime.Now;
            else
            {
                if (PlateLot.Length < 5)
                    return "???";
                var jdayString = PlateLot.Substring(0, 3);
                var yearString = PlateLot.Substring(3, 2);
                int jday, year;
                if (!int.TryParse(jdayString, out jday) || !int.TryParse(yearString, out year))
                    return "???";
                // A parsed day outside 1 to 366 is treated as an older lot format and is reported
                // as Valid without any date check.
                if ((jday < 1) || (jday > 366))
                    return "Valid";

                year += 2000;
                var cnt = 0;
                // Converts the day of year to a month and day in the same way as the cartridge
                // check; for example, day 60 in 2024, a leap year, gives 29 February.
                for (; cnt < 12; cnt++)
                {
                    int dim = DateTime.DaysInMonth(year, cnt + 1);
                    if (dim >= jday)
                    {
                        // set the correct month and day
                        cnt++;
                        break;
                    }

                    // Subtract days in current month
                    jday -= dim;
                }
                // create date from jday... to validate jday is alright
                depDate = new DateTime(year, cnt, jday);
            }
            depDate = depDate.AddDays(365);
            // A missing run date becomes DateTime.MinValue, so every lot that can be dated
            // compares as Valid.
            var rundate = _assay.LastRunOn ?? default(DateTime);
            if (DateTime.Compare(depDate, rundate) >= 0)
                return "Valid";

            return "Expired";
        }

        /// <summary>
        /// Read-only: its value comes from the instrument serial number that SetAssay stores, and
        /// it raises no change notification.
        /// </summary>
        public string DeviceSerial
        {
            get { return _deviceSerial; }
        }
        #endregion
    }
}
