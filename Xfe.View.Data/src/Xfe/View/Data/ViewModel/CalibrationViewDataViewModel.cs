/*
 * Drives a plate-layout view of per-LED calibration quality for an assay. SetAssay calls Refresh,
 * which runs the base refresh and then LoadWells. LoadWells loads the base well list, clears each
 * well's CalibrationData and, for every analyte, appends one quality entry to the well whose
 * Channel matches the running LED position. Copy, export and print first turn the passed element
 * into a single-page report visual and hand that to the base implementation, sending errors to
 * ExceptionHelper. Layout dimensions come from the assay's plate and are zero while no assay is
 * set.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation;
using Infragistics.Documents.Excel;
using Xfe.View.Base.ViewModel;
using Workbook = Infragistics.Documents.Excel.Workbook;
using ImageSource = System.Windows.Media.ImageSource;

namespace Xfe.View.Data.ViewModel
{
    /// <summary>
    /// The view model for the <see cref="M:Calibration View"/> tab, tied to the <see cref="CalibrationViewDataView"/> view
    /// </summary>
    [Export(typeof(IVisualizationData))]
    [Export(typeof(CalibrationViewDataViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("5")]
    public class CalibrationViewDataViewModel : RawDataBaseViewModel, IVisualizationData
    {
        private DateTime _whenCalibrated;
        private double _targetEmissionValue;

        protected CalibrationViewDataViewModel()
        {
            Name = "Calibration View";
        }

        /// <summary>
        /// Gets or sets when the assay was calibrated
        /// </summary>
        /// <value>
        /// The when calibrated.
        /// </value>
        public DateTime WhenCalibrated
        {
            get { return _whenCalibrated; }
            set
            {
                if (_whenCalibrated == value)
                    return;

                _whenCalibrated = value;

                RaisePropertyChanged(() => WhenCalibrated);
            }
        }

        public double TargetEmissionValue
        {
            get { return _targetEmissionValue; }
            set {
                if (Math.Abs(_targetEmissionValue - value) < Double.Epsilon)
                    return;

                _targetEmissionValue = value;

                RaisePropertyChanged(() => TargetEmissionValue);
            }
        }

        public int LayoutColumns
        {
            get
            {
                if (Assay == null)
                {
                    return 0;
                }

                return Assay.Plate.ColumnCount;
            }
        }

        public int LayoutRows
        {
            get
            {
                if (Assay == null)
                {
                    return 0;
                }

                return Assay.Plate.RowCount;
            }
        }

        /// <summary>
        /// This view writes no header cells; it only returns 5 to the caller.
        /// </summary>
        protected override int GetExportHeader(Worksheet sheet)
        {
            return 5;
        }

        public override void ExecuteCopyToClipboard(object arg)
        {
            try
            {
                Visual output = GetOutput(arg);

                base.ExecuteCopyToClipboard(output);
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
                Visual output = GetOutput(arg);

                base.ExecuteExport(output);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public override void ExecutePrint(object arg)
        {
            try
            {
                Visual output = GetOutput(arg);

                base.ExecutePrint(output);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Returns null when arg is not a FrameworkElement, and the calling command then passes
        /// that null on to the base implementation.
        /// </summary>
        private Visual GetOutput(object arg)
        {
            var target = arg as FrameworkElement;

            if (target == null)
            {
                return null;
            }

            return ReportService.GetSinglePageReportVisual(target, null, null);
        }

        public override void Refresh()
        {
            base.Refresh();

            LoadWells();
        }

        /// <summary>
        /// Refresh follows base.SetAssay so the wells are rebuilt for the new assay straight away.
        /// </summary>
        public override void SetAssay(IXfeAssay assay)
        {
            base.SetAssay(assay);

            Refresh();
        }

        /// <summary>
        /// Declared here without override, so Refresh in this class calls this version, which wraps
        /// base.LoadWells.
        /// </summary>
        private void LoadWells()
        {
            base.LoadWells();
            
            // Clearing first keeps repeated refreshes from piling up entries; wells with a null
            // list are skipped here.
            foreach (var well in Wells)
            {
                if (well.CalibrationData != null)
                {
                    well.CalibrationData.Clear();
                }
            }

            // Merge analyte calibrations
            foreach (var analyte in AssayDataSet.AnalyteCalibrationsByAnalyteName.Keys)
            {
                var calibration = AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte];

                // tick restarts at 0 for each analyte, so the same wells get one entry per
                // analyte. For example, with O2 and pH the well whose Channel is 0 gets two
                // entries, both from channel 0, LED 0.
                var tick = 0;

                for (var channel = 0; channel < calibration.LedValues.Count; channel++) // Dye
                {
                    for (var ledIndex = 0; ledIndex < calibration.LedStatusValues[channel].Count; ledIndex++) // LED
                    {
                        // A well is matched when its Channel equals the LED's position counted
                        // across all channels. An LED with no matching well is skipped, and only
                        // the first match gets the entry.
                        var well = Wells.FirstOrDefault(w => w.Channel == tick);

                        if (well != null) 
                        {
                            // Quality is the LED status value cast to int.
                            well.CalibrationData.Add(
                                new AnalyteCalibrationData() 
                                { 
                                    Analyte = analyte,
                                    Quality = (int)calibration.LedStatusValues[channel][ledIndex]
                                }); 
                        }

                        tick++;
                    }
                }
            }
        }

        #region IVisualizationData Members

        string IVisualizationData.Icon
        {
            get { return Icon; }
        }

        #endregion
    }
}
