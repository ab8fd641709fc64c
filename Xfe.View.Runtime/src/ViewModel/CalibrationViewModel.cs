/*
 * Shows the calibration phase of a running assay as a plate grid that records, for each well, the
 * latest O2 and pH calibration quality. The constructor builds one WellCalibrationData per plate
 * well, each seeded with both analytes at quality -1, and subscribes to four aggregator events.
 * Calibration events find the well by channel and update its analyte quality. The completion
 * events stop further updates or clear IsCalibrating. The same well list drives the Excel export,
 * and Dispose removes the four subscriptions and disposes the wells.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Infragistics.Documents.Excel;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;
using Xfe.View.Base.ViewModel;
using TraceHelper = MIRONO.Infrastructure.Diagnostics.TraceHelper;

namespace Xfe.View.Runtime.ViewModel
{
    /// <summary>
    ///     Represents a XAML view model for the run phase of the Calibration assays.
    /// </summary>
    public partial class CalibrationViewModel : AssayBaseViewModel
    {
        /// <summary>
        /// Starts false but is set to true in the constructor, and is cleared only when the
        /// controller reports that calibration is complete.
        /// </summary>
        private bool _isCalibrating;
        /// <summary>
        /// Cleared once the assay run finishes, after which OnCalibrationData ignores every event,
        /// so late calibration events cannot change the grid.
        /// </summary>
        private bool _executeEvents = true;
        /// <summary>
        /// Text shown while waiting; it switches to "Calibrating Sensors" on the first optical or
        /// temperature-channel calibration event.
        /// </summary>
        private string _waitMessage =  "Stabilization";

        /// <summary>
        ///     Initializes a new instance of the <see cref="CalibrationViewModel" /> class.
        /// </summary>
        public CalibrationViewModel(IXfeAssay xfeAssay) : base(xfeAssay)
        {

            IsCalibrating = true;
            // Built once here and filled in plate order; OnCalibrationData, CanExport and the
            // export all read this list.
            Wells = new List<WellCalibrationData>();

            foreach (Well well in Assay.Plate.Wells)
            {
                // Wells without a parent group are not background and get a fixed fallback color,
                // so SetCellValue can always read three color components during export.
                Wells.Add(new WellCalibrationData()
                {
                    RowIndex = well.RowIndex,
                    ColumnIndex = well.ColumnIndex,
                    IsBackground = well.ParentGroup != null
                                   && well.ParentGroup.IsBackground,
                    WellGroupColor =
                      well.ParentGroup == null
                          ? new byte[] {225, 227, 229}
                          : well.ParentGroup.GroupColor,
                    Channel = well.RowIndex*Assay.Plate.ColumnCount +
                              well.ColumnIndex,
                    IsPositiveControl = well.IsPositiveControl,
                    IsNegativeControl = well.IsNegativeControl,
                    IsRotenoneControl = well.IsRotenoneControl,
                    IsVehicleControl = well.IsVehicleControl
                });
                
                // Every well gets exactly one O2 and one pH entry at quality -1, which
                // ConvertQuality shows as "Unknown" until an event arrives; SetCellValue and
                // CanExport both depend on these two entries existing.
                Wells[Wells.Count() - 1].CalibrationData.Add(new AnalyteCalibrationData()
                                                                {Analyte = "O2", Quality = -1});
                Wells[Wells.Count() - 1].CalibrationData.Add(new AnalyteCalibrationData()
                                                                {Analyte = "pH", Quality = -1});
             }

            const bool keepSubscriberReferenceAlive = true;
            // The subscription passes no thread option, so this handler marshals itself to the UI
            // thread through NeedInvoke and BeginInvoke.
            EventAggregator.GetEvent<CalibrationEvent_BG>().Subscribe(OnCalibrationData, keepSubscriberReferenceAlive);
            EventAggregator.GetEvent<AssayExecutionCompletedEvent>().Subscribe(
                OnAssayExecutionCompleted, ThreadOption.BackgroundThread, keepSubscriberReferenceAlive);
            EventAggregator.GetEvent<CalibrationLEDSearchEvent_BG>().Subscribe(
                OnCalibrationLEDSearchData,
                ThreadOption.BackgroundThread, keepSubscriberReferenceAlive);

            EventAggregator.GetEvent<ControllerCalibrationCompletedEvent_BG>()
                .Subscribe(
                    OnCalibrationCompleted, 
                    ThreadOption.BackgroundThread, 
                    keepSubscriberReferenceAlive);
        }
        
        /// <summary>
        ///     Reset subscriptions used in this viewmodel.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                // All four subscriptions made in the constructor are removed here.
                EventAggregator.GetEvent<CalibrationEvent_BG>()
                    .Unsubscribe(OnCalibrationData);

                EventAggregator.GetEvent<AssayExecutionCompletedEvent>()
                    .Unsubscribe(OnAssayExecutionCompleted);

                EventAggregator.GetEvent<CalibrationLEDSearchEvent_BG>()
                    .Unsubscribe(OnCalibrationLEDSearchData);

                EventAggregator.GetEvent<ControllerCalibrationCompletedEvent_BG>()
                    .Unsubscribe(OnCalibrationCompleted);

                // Each well is disposed before the list is cleared, so the view model keeps no
                // reference to the released wells.
                if (Wells != null)
                {
                    foreach (var wellCalibrationData in Wells)
                    {
                        wellCalibrationData.Dispose();
                    }
                    Wells.Clear();
                }
                
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

        }

        /// <summary>
        /// Called when assay execution has completed.
        /// </summary>
        /// <param name="assayName">Name of the assay.</param>
        private void OnAssayExecutionCompleted(string assayName)
        {
            // Only sets the flag; wells keep the last quality values they received.
            _executeEvents = false;
        }

        /// <summary>
        ///     Executes the print command..
        /// </summary>
        /// <param name="arg">The argument.</param>
        public override void ExecutePrint(object arg)
        {
            try
            {
                Visual visual = GetOutput(arg);
                ReportService.PreviewReport(visual as FrameworkElement);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        ///     Handles received calibration events. XFE calibration events will update the UI representation of
        ///     the plate if the viewmodel instance data.
        /// </summary>
        /// <param name="calibration">The calibration eventdata instance.</param>
        private void OnCalibrationData(CalibrationEventData calibration)
        {
            // Events are dropped once assay execution has completed.
            if (!_executeEvents) return;

            // Only optical and temperature-channel steps change well quality; other steps reach
            // the check at the end of the method.
            if (calibration.Step == CalibrationStep.Optical ||
                calibration.Step == CalibrationStep.TemperatureChannels)
            {

                if (NeedInvoke)
                {
                    // The same event is queued again through BeginInvoke and this call returns, so
                    // the update below runs only in the queued call.
                    BeginInvoke(new Action(() => OnCalibrationData(calibration)));
                    return;
                }

                try
                {
                    if (WaitMessage != "Calibrating Sensors")
                        WaitMessage = "Calibrating Sensors";

                    TraceHelper.WriteDebug("OnCalibrationData; Analyte={0} Quality={1}",
                                           calibration.Analyte, calibration.Quality);

                    // Get the well to update.
                    WellCalibrationData wellCalibrationData = Wells.FirstOrDefault(w => w.Channel == calibration.Channel);
                    if (wellCalibrationData != null)
                    {
                        // Get the analyte quality
                        AnalyteCalibrationData analyteCalibrationData =
                            wellCalibrationData.CalibrationData.FirstOrDefault(cd => cd.Analyte == calibration.Analyte);

                        if (analyteCalibrationData != null)
                        {
                            // The event quality is cast to int, and ConvertQuality maps the values
                            // -1 to 2 to text. UpdateCommands then re-queries export availability.
                            analyteCalibrationData.Quality = (int)calibration.Quality;
                            UpdateCommands();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
            }

            if (calibration.Step == CalibrationStep.LEDsearch)
            {
                if (NeedInvoke)
                {
                    BeginInvoke(new Action(() => OnCalibrationData(calibration)));
                    return;
                }
            }
        }


        private void OnCalibrationLEDSearchData(CalibrationLEDSearchEventData obj)
        {
        }

         /// <summary>
        /// Called when [calibration completed].
        /// </summary>
        /// <param name="obj">The obj.</param>
        private void OnCalibrationCompleted(CalibrationCompletedEventData obj)
        {
            IsCalibrating = false;
        }

        /// <summary>
        /// Gets or sets the wells.
        /// </summary>
        /// <value>
        ///     The wells.
        /// </value>
        public List<WellCalibrationData> Wells { get; private set; }

        /// <summary>
        ///     Gets the layout rows.
        /// </summary>
        public int LayoutRows
        {
            get { return Assay.Plate.RowCount; }
        }

        /// <summary>
        ///     Gets the layout columns.
        /// </summary>
        public int LayoutColumns
        {
            get { return Assay.Plate.ColumnCount; }
        }

        /// <summary>
        /// Updates the state of the commands.
        /// </summary>
        public override void UpdateCommands()
        {
            base.UpdateCommands();
            // Export availability depends on the well data, so its CanExecute is raised in
            // addition to the base commands.
            ExportCommand.OnCanExecuteChanged();
        }

        public bool IsCalibrating
        {
            get
            {
                return _isCalibrating;
            }
            set
            {
                _isCalibrating = value;
                RaisePropertyChanged(() => IsCalibrating);
            }
        }

        public string WaitMessage
        {
            get
            {
                return _waitMessage;
            }
            set
            {
                if (_waitMessage != value)
                {
                    _waitMessage = value;
                    RaisePropertyChanged(() => WaitMessage);
                }
            }
        }

        /// <summary>
        ///     Executes the copy any plate map output to the clipboard.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public override void ExecuteCopyToClipboard(object arg)
        {
            try
            {
                Visual visual = GetOutput(arg);
                base.ExecuteCopyToClipboard(visual);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>The page that prints or copies the given element; null when the argument is no element.</summary>
        private Visual GetOutput(object arg)
        {
            var target = arg as FrameworkElement;

            if (target == null)
            {
                return null;
            }

            return ReportService.GetSinglePageReportVisual(target, null, null);
        }

        public override bool CanExport(object arg)
        {
            // Export is blocked while any well with data holds fewer than two analyte entries.
            // SetCellValue calls First for both O2 and pH and would throw if either entry were
            // missing.
            return !Wells.Any(wellCalibrationData => wellCalibrationData.CalibrationData != null && wellCalibrationData.CalibrationData.Count < 2);
        }
       
        /// <summary>
        ///     Executes the export.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public override void ExecuteExport(object arg)
        {
            try
            {
                PlateGridExport();
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Exports the plate grid to Excel.
        /// </summary>
        private void PlateGridExport()
        {
            string xlsxFileName = DialogService.GetSaveFileName("Export to Excel", "Excel|*.xlsx", "", true);
            // A cancelled or blank file choice ends the export without creating a workbook.
            if (string.IsNullOrWhiteSpace(xlsxFileName)) return;

            Workbook workbook = new Workbook();
            Worksheet worksheet = workbook.Worksheets.Add("PlateGrid");

            workbook.SetCurrentFormat(WorkbookFormat.Excel2007);

            worksheet.GetCell("A1").Value = "Assay";
            worksheet.GetCell("A1").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            worksheet.GetCell("B1").Value = Assay.Name;

            for (int i = 1; i <= Assay.Plate.ColumnCount; i++)
            {
                // Column headers 1..ColumnCount go in row 5 starting at column B (65 + 1 gives
                // 'B'), leaving column A for row letters.
                string cellId = string.Format("{0}5", Convert.ToChar(65 + i));
                worksheet.GetCell(cellId).Value = i;
                worksheet.GetCell(cellId).CellFormat.Alignment = HorizontalCellAlignment.Center;
                worksheet.GetCell(cellId).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            }

            for (int i = 1; i <= Assay.Plate.RowCount; i++)
            {
                // Row labels start at A6; 64 + i turns row 1 into 'A', row 2 into 'B', and so on.
                string cellId = string.Format("A{0}", i + 5);
                worksheet.GetCell(cellId).CellFormat.Alignment = HorizontalCellAlignment.Right;
                worksheet.GetCell(cellId).CellFormat.VerticalAlignment = VerticalCellAlignment.Center;
                worksheet.GetCell(cellId).Value = Convert.ToChar(64 + i);
                worksheet.GetCell(cellId).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            }

            for (int index = 0; index < Wells.Count; index++)
            {
                WellCalibrationData item = Wells[index];
                // Zero-based indices are offset to match the header layout. A well at RowIndex 0
                // and ColumnIndex 0 lands in B6, under header "1" and beside label "A".
                string cellId = string.Format("{0}{1}", Convert.ToChar(66 + item.ColumnIndex), item.RowIndex + 6);
                SetCellValue(worksheet.GetCell(cellId), item);
            }

            SetFormatting(worksheet);

            workbook.Save(xlsxFileName);
        }

        private void SetCellValue(WorksheetCell cell, WellCalibrationData well)
        {
            // The two qualities are separated by "\r", and WrapText below shows them on separate
            // lines within the cell.
            cell.Value = string.Format("O2: {0}\rpH: {1}", 
                ConvertQuality(well.CalibrationData.First(c => c.Analyte == "O2").Quality),
                ConvertQuality(well.CalibrationData.First(c => c.Analyte == "pH").Quality)
                );

            if (well.IsBackground)
            {
                // Background wells get a patterned fill instead of their group color.
                cell.CellFormat.Fill = CellFill.CreatePatternFill(
                    System.Drawing.Color.White, System.Drawing.Color.Black, FillPatternStyle.Gray6percent);
            }
            else
            {
                cell.CellFormat.Fill =
                    CellFill.CreateSolidFill(new WorkbookColorInfo(System.Drawing.Color.FromArgb(
                        well.WellGroupColor[0], well.WellGroupColor[1], well.WellGroupColor[2])));
            }

            cell.CellFormat.WrapText = ExcelDefaultableBoolean.True;
            cell.CellFormat.VerticalAlignment = VerticalCellAlignment.Center;
            cell.CellFormat.Alignment = HorizontalCellAlignment.Left;
        }


        /// <summary>
        /// Gets a string representation of the calibration data quality.
        /// </summary>
        /// <param name="quality">The quality.</param>
        /// <returns></returns>
        private string ConvertQuality(int quality)
        {
            // Unknown quality codes fall through to "?" instead of throwing.
            switch (quality)
            {
                case -1:
                    return "Unknown";

                case 0:
                    return "Good";
                    
                case 1:
                    return "Warning";

                case 2:
                    return "Bad";

                default:
                    return "?";
            }
        }

        private void SetFormatting(Worksheet worksheet)
        {
            // The defaults apply to every column and row that has no explicit size, which enlarges
            // all cells enough for the two-line text.
            worksheet.DefaultColumnWidth = 5000;
            worksheet.DefaultRowHeight = 1000;
        }
    }
}
