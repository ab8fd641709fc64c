/*
 * Builds the per-LED calibration table for an assay from its O2 and pH analyte calibrations and
 * exposes the calibration header values for binding, printing and Excel export. Refresh resets the
 * row counters and calls LoadData. LoadData fills RawData with one CalibrationData row per LED,
 * pairing the O2 and pH entries at the same channel and LED index, and sets the date, target and
 * temperature properties. ExecutePrint and GetExportHeader read those properties back, so they
 * reflect the last completed load. Exceptions in loading, printing and header export are passed to
 * ExceptionHelper rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation;
using Infragistics.Documents.Excel;
using Workbook = Infragistics.Documents.Excel.Workbook;
using MIRONO.Infrastructure.Exceptions;

namespace Xfe.View.Data.ViewModel
{
    /// <summary>
    /// The view model for the <see cref="M:Calibration Data"/> tab, tied to the <see cref="CalibrationDataView"/> view
    /// </summary>
    [Export(typeof(IVisualizationData))]
    [Export(typeof(CalibrationDataViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("4")]
    public class CalibrationDataViewModel : RawDataBaseViewModel, IVisualizationData
    {
        /// <summary>
        /// Backing fields for the header properties; LoadData assigns them through the property
        /// setters so bound views are notified.
        /// </summary>
        private DateTime _whenCalibrated;
        private double _targetEmissionValueO2;
        private double _targetEmissionValuePh;
        /// <summary>
        /// The temperatures are held as display text, so a zero reading can be shown as "N.R."
        /// instead of a number.
        /// </summary>
        private string _calibrationStartTemperature;
        private string _calibrationEndTemperature; 

        protected CalibrationDataViewModel()
        {
            Name = "Calibration";
            // RawData starts empty rather than null, so bindings and the Clear in LoadData can use
            // it before the first Refresh.
            RawData = new System.Collections.ObjectModel.ObservableCollection<CalibrationData>();
            CanDoBackgroundCorrection = false;
        }

        /// <summary>
        /// Dispose of view model
        /// </summary>
        public override void Dispose()
        {
            // Clearing before dropping the reference raises a Reset on the collection, so a bound
            // grid empties before RawData becomes null. The null-conditional covers a second
            // Dispose call.
            RawData?.Clear();
            RawData = null;
            base.Dispose();
        }

        /// <summary>
        /// The background correction data. This is the data the has not been corrected and is immutable.
        /// NOTE: This a fix to fix duplicating observed collection keys from AssayDataSet => RawDataSet => StringReplicates.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<CalibrationData> RawData { get; private set; }

        /// <summary>
        /// Gets or sets when the assay was calibrated
        /// </summary>
        /// <value>
        /// The when calibrated.
        /// </value>
        public DateTime WhenCalibrated
        {
            get { return _whenCalibrated;}
            set
            {
                // An equal time returns without raising PropertyChanged, so reloading the same
                // calibration does not refresh bindings.
                if (_whenCalibrated == value)
                {
                    return;
                }

                _whenCalibrated = value;

                RaisePropertyChanged(() => WhenCalibrated);
            }
        }

        /// <summary>
        /// Gets or sets the target emission value for oxygen
        /// </summary>
        /// <value>
        /// The target emission value for oxygen.
        /// </value>
        public double TargetEmissionValueO2
        {
            get { return _targetEmissionValueO2; }
            set 
            {
                // Double.Epsilon is the smallest positive double, so this check only skips a value
                // exactly equal to the current one. NaN never compares less, so assigning NaN
                // always notifies.
                if (Math.Abs(_targetEmissionValueO2 - value) < Double.Epsilon)
                {
                    return;
                }

                _targetEmissionValueO2 = value;

                RaisePropertyChanged(() => TargetEmissionValueO2);
            }
        }

        /// <summary>
        /// Gets or sets the target emission value for pH
        /// </summary>
        /// <value>
        /// The target emission value for pH.
        /// </value>
        public double TargetEmissionValuePh
        {
            get { return _targetEmissionValuePh; }
            set 
            {
                // Same exact-match check as the O2 target.
                if (Math.Abs(_targetEmissionValuePh - value) < Double.Epsilon)
                {
                    return;
                }

                _targetEmissionValuePh = value;

                RaisePropertyChanged(() => TargetEmissionValuePh);
            }
        }

        /// <summary>
        /// Gets or sets the calibration start temperature.
        /// </summary>
        /// <value>
        /// The calibration start temperature.
        /// </value>
        public string CalibrationStartTemperature
        {
            get { return _calibrationStartTemperature; }
            set
            {
                // Unlike the other setters there is no equality check, so every assignment, even
                // of the same text, raises PropertyChanged.
                _calibrationStartTemperature = value;

                RaisePropertyChanged(() => CalibrationStartTemperature);
            }
        }

        /// <summary>
        /// Gets or sets the calibration end temperature
        /// </summary>
        /// <value>
        /// The calibration end temperature.
        /// </value>
        public string CalibrationEndTemperature
        {
            get { return _calibrationEndTemperature; }
            set
            {
                _calibrationEndTemperature = value;
                
                RaisePropertyChanged(() => CalibrationEndTemperature);
            }
        }

        /// <summary>
        /// Rebuilds RawData and the header properties from AssayDataSet; Refresh calls it after
        /// setting MaxRows.
        /// </summary>
        private void LoadData()
        {
            try
            {
                var index = 0;

                // Without an O2 calibration the method returns before clearing, so RawData and the
                // header properties keep whatever the previous load left.
                if (!AssayDataSet.AnalyteCalibrationsByAnalyteName.ContainsKey(CalculationType.O2.ToString()))
                {
                    return;
                }

                RawData.Clear();

                var o2 = AssayDataSet.AnalyteCalibrationsByAnalyteName[CalculationType.O2.ToString()];
                var ph = AssayDataSet.AnalyteCalibrationsByAnalyteName[CalculationType.pH.ToString()];

                // The O2 calibration drives the loop bounds and the calibration date. pH is
                // indexed with the same channel and LED positions, so it must have at least the
                // same shape.
                var calibration = o2;

                WhenCalibrated = calibration.WhenCalibrated;
                TargetEmissionValueO2 = calibration.TargetEmissionValue;
                TargetEmissionValuePh = ph.TargetEmissionValue;

                // A stored zero is treated as not recorded and shown as "N.R."; any other value is
                // formatted with two decimals, e.g. 37.1 becomes "37.10", with the separator
                // following the current culture.
                CalibrationStartTemperature = AssayDataSet.CalibrationStartTemperature == 0
                    ? "N.R."
                    : AssayDataSet.CalibrationStartTemperature.ToString("F2");

                CalibrationEndTemperature = AssayDataSet.CalibrationEndTemperature == 0
                    ? "N.R."
                    : AssayDataSet.CalibrationEndTemperature.ToString("F2");


                // index runs across all channels without resetting, so 2 channels of 3 LEDs give
                // rows GetWellText(0) through GetWellText(5) in channel-then-LED order. The outer
                // bound counts LedValues, while the inner bound counts LedStatusValues for that
                // channel.
                for (var channel = 0; channel < calibration.LedValues.Count; channel++) // Dye
                {
                    for (var ledIndex = 0; ledIndex < calibration.LedStatusValues[channel].Count; ledIndex++) // LED
                    {
                        // Each row pairs the O2 and pH values at the same [channel][ledIndex].
                        // Status values become text through ToString, and emission values are
                        // narrowed with an explicit int cast.
                        var cData = new CalibrationData() 
                        {
                            Well = GetWellText(index++),
                            O2Status = o2.LedStatusValues[channel][ledIndex].ToString(),
                            O2LedValue = o2.LedValues[channel][ledIndex],
                            O2CalibrationEmissionValue = (int)o2.CalibrationEmissionValues[channel][ledIndex],
                            O2InitialReferenceDeltaValue = o2.IntialReferenceDeltaValues[channel][ledIndex],
                            PhStatus = ph.LedStatusValues[channel][ledIndex].ToString(),
                            PhLedValue = ph.LedValues[channel][ledIndex],
                            PhCalibrationEmissionValue = (int)ph.CalibrationEmissionValues[channel][ledIndex],
                            PhInitialReferenceDeltaValue = ph.IntialReferenceDeltaValues[channel][ledIndex],
                        };

                        RawData.Add(cData);
                        // UpdateRowCount runs after every Add, once per row rather than once per
                        // load.
                        UpdateRowCount();
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        /// <summary>
        /// Builds multi-line header text and previews the grid passed in arg; if arg is not a
        /// XamDataGrid, the as cast hands null to PreviewReport.
        /// </summary>
        public override void ExecutePrint(object arg)
        {
            try
            {
                string name = "Calibration Data";

                // The cartridge barcode is split by position: character 0 is the type, characters
                // 1–5 the serial and 6–10 the lot. A barcode shorter than 11 characters makes
                // Substring throw, so no preview is shown. LastRunOn is interpolated as is, so a
                // null run date prints as empty text.
                string headerInfo = $"Assay: {Assay.Name}\r\n" +
                                    $"Run Date: {Assay.LastRunOn}\r\n" +
                                    $"Instrument ID: {Assay.InstrumentSerialNumber}\r\n" +
                                    $"O2 Target: {TargetEmissionValueO2}\r\n" +
                                    $"pH Target: {TargetEmissionValuePh}\r\n" +
                                    $"Date of Calibration: {WhenCalibrated.ToString("g")}\r\n" +
                                    $"Cartridge Type: {Assay.CartridgeBarcode.Substring(0, 1)}\r\n" +
                                    $"Cartridge Serial: {Assay.CartridgeBarcode.Substring(1, 5)}\r\n" +
                                    $"Cartridge Lot {Assay.CartridgeBarcode.Substring(6, 5)}\r\n" +
                                    $"Temp at Start: {CalibrationStartTemperature}\r\n" +
                                    $"Temp at End: {CalibrationEndTemperature}";

                // The print time is local time in the short "g" format and reaches the report
                // separately from the header text.
                var printTime = DateTime.Now.ToString("g");

                ReportService.PreviewReport(arg as Infragistics.Windows.DataPresenter.XamDataGrid, false, headerInfo, printTime);
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        /// <summary>
        /// Resets CurrentRow, sets MaxRows to the expected row count and then reloads. Unlike
        /// LoadData, it indexes the O2 calibration without a ContainsKey check and outside any try
        /// block.
        /// </summary>
        public override void Refresh()
        {
            CurrentRow = 0;

            var maxRows = AssayDataSet.AnalyteCalibrationsByAnalyteName[CalculationType.O2.ToString()];

            // MaxRows is the sum of the LED counts over all O2 channels, e.g. channels of 3 and 3
            // LEDs give 6. This matches the rows LoadData adds when LedValues and LedStatusValues
            // hold the same number of channels.
            MaxRows = maxRows.LedStatusValues.Sum(d => d.Count);

            LoadData();
        }

        /// <summary>
        /// Writes the header block of the Excel sheet, with bold labels in column A and values in
        /// column C. Row 4 is left blank between the instrument and target sections.
        /// </summary>
        protected override int GetExportHeader(Worksheet sheet)
        {
            try
            {
                sheet.Name = "Calibration";

                // Merges columns A and B on zero-based rows 0–8 (sheet rows 1–9), so those labels
                // span both columns; rows 10–12 are labelled but not merged.
                sheet.MergedCellsRegions.Add(0, 0, 0, 1);
                sheet.MergedCellsRegions.Add(1, 0, 1, 1);
                sheet.MergedCellsRegions.Add(2, 0, 2, 1);
                sheet.MergedCellsRegions.Add(3, 0, 3, 1);
                sheet.MergedCellsRegions.Add(4, 0, 4, 1);
                sheet.MergedCellsRegions.Add(5, 0, 5, 1);
                sheet.MergedCellsRegions.Add(6, 0, 6, 1);
                sheet.MergedCellsRegions.Add(7, 0, 7, 1);
                sheet.MergedCellsRegions.Add(8, 0, 8, 1);

                sheet.GetCell("A1").Value = "Assay";
                sheet.GetCell("A1").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A2").Value = "Run Date";
                sheet.GetCell("A2").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A3").Value = "Instrument ID";
                sheet.GetCell("A3").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A5").Value = "O2 Target Emission Value";
                sheet.GetCell("A5").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A6").Value = "pH Target Emission Value";
                sheet.GetCell("A6").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A7").Value = "Date of Calibration";
                sheet.GetCell("A7").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A8").Value = "Cartridge Type";
                sheet.GetCell("A8").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A9").Value = "Cartridge Lot";
                sheet.GetCell("A9").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A10").Value = "Cartridge Serial";
                sheet.GetCell("A10").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A11").Value = "Temp at Start:";
                sheet.GetCell("A11").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A12").Value = "Temp at end:";
                sheet.GetCell("A12").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;

                sheet.GetCell("C1").Value = Assay.Name;
                // A missing run date becomes an empty cell instead of a formatted date.
                sheet.GetCell("C2").Value = Assay.LastRunOn.HasValue
                    ? Assay.LastRunOn.GetValueOrDefault().ToString("g")
                    : "";
                sheet.GetCell("C3").Value = Assay.InstrumentSerialNumber;
                sheet.GetCell("C5").Value = TargetEmissionValueO2;
                sheet.GetCell("C6").Value = TargetEmissionValuePh;
                sheet.GetCell("C7").Value = WhenCalibrated.ToString("g");
                // Uses the same barcode positions as the print header: type from character 0, lot
                // from 6–10 and serial from 1–5, written here in lot-then-serial row order.
                sheet.GetCell("C8").Value = Assay.CartridgeBarcode.Substring(0, 1);
                sheet.GetCell("C9").Value = Assay.CartridgeBarcode.Substring(6, 5);
                sheet.GetCell("C10").Value = Assay.CartridgeBarcode.Substring(1, 5);
                // The temperatures are written as the raw numbers from the data set, not as the
                // formatted properties, so an unrecorded zero appears as 0 rather than "N.R.".
                sheet.GetCell("C11").Value = Assay.AssayDataSet.CalibrationStartTemperature;
                sheet.GetCell("C12").Value = Assay.AssayDataSet.CalibrationEndTemperature;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            // 13 is returned even when an exception was handled partway through, so the caller's
            // layout does not depend on how much of the header was written.
            return 13;
        }

        #region IVisualizationData Members

        /// <summary>
        /// Explicit implementation that forwards to the inherited Icon property.
        /// </summary>
        string IVisualizationData.Icon
        {
            get { return Icon; }
        }

        #endregion
    }

    /// <summary>
    /// Added to help with duplicating observed collection keys from AssayDataSet => RawDataSet => StringReplicates
    /// </summary>
    public class CalibrationData
    {
        /// <summary>
        /// One grid row per LED, filled by LoadData, with the O2 and pH values side by side for the
        /// same well text.
        /// </summary>
        public string Well { get; set; }

        public string O2Status { get; set; }
        public int O2LedValue { get; set; }
        public int O2CalibrationEmissionValue { get; set; }
        public int O2InitialReferenceDeltaValue { get; set; }

        public string PhStatus { get; set; }
        public int PhLedValue { get; set; }
        public int PhCalibrationEmissionValue { get; set; }
        public int PhInitialReferenceDeltaValue { get; set; }
    }
}
