/*
 * Drives the diagnostic view. The base class loads the Y1 rate data for wells or groups, and the
 * overrides copy it into the primary line series and the bars. A second calculator, taken in
 * GetCalculatedData, computes the Y2 analyte with the same source and fills the secondary series
 * through OnY2Data. Changing the Y2 analyte, the display mode or the bar mode clears the affected
 * collections before they are rebuilt. UpdateBarChartData reuses bars by key under LockObject and
 * re-posts itself through BeginInvoke when NeedInvoke is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.ChartOptions;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;
using MIRONO.Presentation.Controls.BarChart;
using MIRONO.Presentation.Controls.LineChart;
using Xfe.View.AnalyzeBase;

namespace Xfe.View.Diagnostic
{
    /// <summary>
    /// View model of the diagnostic view: the kinetic chart of the selected rate (Y1) and of a
    /// second analyte (Y2) over the measurements, the plate of wells, and the bar chart of the
    /// selected measurement, for wells or groups.
    /// </summary>
    [Export(typeof(DiagnosticViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class DiagnosticViewModel : AnalyzeBaseViewModel, IChartViewVisualization
    {
        /// <summary>
        /// Settings exposes this instance. It is disposed in Dispose.
        /// </summary>
        private readonly KineticChartOptionsViewModelBase _settings = new KineticChartOptionsViewModelBase();
        /// <summary>
        /// Y2 has its own calculator, so it can be loaded with a different calculation type from
        /// Y1. It is null until GetCalculatedData runs and again after Dispose.
        /// </summary>
        private ICalculationParameter _y2CalculationService;
        private ICalculationDataType _selectedAnalyteY2;
        private DisplayMode _selectectedBarChartDisplayMode;
        private DataMode _selectedDataMode;
        /// <summary>
        /// Error bars are shown by default.
        /// </summary>
        private bool _barChartShowErrorBars = true;

        public DiagnosticViewModel()
        {
            InstanceGuid = Guid.NewGuid();
            LineChartPrimarySeries = new ObservableCollection<IChartGroup>();
            LineChartSecondarySeries = new ObservableCollection<IChartGroup>();
            BarChartData = new ObservableCollection<IXfeBarChartData>();

            // The first Y2 entry (None) draws no second series; the others are the rates the view
            // offers on Y1.
            AvailableY2DataTypes = new ObservableCollection<ICalculationDataType>
            {
                new CalculationDataType { CalculationType = CalculationType.None, IsAvailable = true },
                new CalculationDataType { CalculationType = CalculationType.Ocr },
                new CalculationDataType { CalculationType = CalculationType.Ecar },
                new CalculationDataType { CalculationType = CalculationType.Per }
            };
            // Starts at None, so no Y2 series is drawn until another analyte is chosen.
            _selectedAnalyteY2 = AvailableY2DataTypes[0];

            AvailableDataModes = new ObservableCollection<DataMode>
            {
                new DataMode { CalculatedResultType = CalculatedResultType.RateData }
            };
            // Rate data is the only mode offered.
            _selectedDataMode = AvailableDataModes[0];
            // Indexing [0] requires the base's AvailableDisplayModes to hold at least one entry
            // when this constructor runs.
            _selectectedBarChartDisplayMode = AvailableDisplayModes[0];
        }

        #region Chart data

        /// <summary>
        /// The Y1 series of the kinetic chart: one per well or per group, as the display mode says.
        /// </summary>
        public ObservableCollection<IChartGroup> LineChartPrimarySeries { get; private set; }

        /// <summary>
        /// The Y2 series of the kinetic chart; empty while no second analyte is chosen.
        /// </summary>
        public ObservableCollection<IChartGroup> LineChartSecondarySeries { get; private set; }

        /// <summary>
        /// One bar a well or group: its Y1 value in the selected measurement.
        /// </summary>
        public ObservableCollection<IXfeBarChartData> BarChartData { get; private set; }

        #endregion

        #region IChartViewVisualization

        public ObservableCollection<DataMode> AvailableDataModes { get; private set; }

        public ObservableCollection<ICalculationDataType> AvailableY2DataTypes { get; private set; }

        public IKineticChartOptionsViewModelBase Settings
        {
            get { return _settings; }
        }

        public DataMode SelectedDataMode
        {
            get { return _selectedDataMode; }
            set
            {
                if (_selectedDataMode == value)
                {
                    return;
                }

                _selectedDataMode = value;
                RaisePropertyChanged(() => SelectedDataMode);
            }
        }

        /// <summary>
        /// Choosing another analyte drops the old Y2 series and calculates the new one; None or
        /// null leaves the chart with Y1 only.
        /// </summary>
        public ICalculationDataType SelectedAnalyteY2
        {
            get { return _selectedAnalyteY2; }
            set
            {
                if (_selectedAnalyteY2 == value)
                {
                    return;
                }

                _selectedAnalyteY2 = value;
                // Cleared before LoadY2Data, so no stale series stays on the chart when the load
                // returns early, for example before initialization.
                LineChartSecondarySeries.Clear();
                RaisePropertyChanged(() => SelectedAnalyteY2);
                LoadY2Data();
            }
        }

        /// <summary>
        /// Bars are keyed by channel for wells and by ordinal for groups, so the old bars go before
        /// the other kind is built.
        /// </summary>
        public DisplayMode SelectectedBarChartDisplayMode
        {
            get { return _selectectedBarChartDisplayMode; }
            set
            {
                if (_selectectedBarChartDisplayMode == value)
                {
                    return;
                }

                _selectectedBarChartDisplayMode = value;
                BarChartData.Clear();
                // The bars are rebuilt before the mode change is announced, so listeners see the
                // new bars.
                UpdateBarChartData();
                RaisePropertyChanged(() => SelectectedBarChartDisplayMode);
            }
        }

        public bool BarChartShowErrorBars
        {
            get { return _barChartShowErrorBars; }
            set
            {
                if (_barChartShowErrorBars == value)
                {
                    return;
                }

                _barChartShowErrorBars = value;
                RaisePropertyChanged(() => BarChartShowErrorBars);
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// The time axis ends half a minute after the assay's last rate; the visualization widens
        /// it to the last injection while it is still there.
        /// </summary>
        public override void SetAssay(IXfeAssay assay)
        {
            // All three collections are emptied before the base sets the assay, so nothing from
            // the previous assay survives.
            LineChartPrimarySeries.Clear();
            LineChartSecondarySeries.Clear();
            BarChartData.Clear();

            base.SetAssay(assay);

            try
            {
                // With no assay, no data set or no rate spans, XAutoMax keeps its previous value.
                if (Assay != null && Assay.AssayDataSet != null && Assay.AssayDataSet.RateSpans.Count > 0)
                {
                    // EndTickIndex is used as an index into the tick data sets. For example, if
                    // the last span ends at a tick 62 minutes after tick 0, XAutoMax becomes 62.5.
                    int maxTick = Assay.AssayDataSet.RateSpans.Last().EndTickIndex;
                    double maxTime = Assay.AssayDataSet.PlateTickDataSets[maxTick].TimeStamp.TotalMinutes -
                                     Assay.AssayDataSet.PlateTickDataSets[0].TimeStamp.TotalMinutes;
                    Settings.XAutoMax = maxTime + 0.5;
                }
            }
            catch (Exception ex)
            {
                // A failure here is handled without undoing the base SetAssay.
                ex.HandleException();
            }
        }

        public override void GetCalculatedData()
        {
            base.GetCalculatedData();
            // The Y2 calculator is taken after the base call. Until this runs, LoadY2Data returns
            // without loading anything.
            _y2CalculationService = CalculationService.GetCalculator();
        }

        protected override void DisplayModeChanged()
        {
            // Only the line series are cleared here. BarChartData follows
            // SelectectedBarChartDisplayMode instead.
            LineChartPrimarySeries.Clear();
            LineChartSecondarySeries.Clear();
        }

        protected override void LoadData(SourceType source, CalculationType dataType)
        {
            base.LoadData(source, dataType);
            // Y2 reloads after every Y1 load, so both use the same source and settings.
            LoadY2Data();
        }

        protected override void OnGroupRateData(ICalculatedData calculatedData, Exception exception)
        {
            base.OnGroupRateData(calculatedData, exception);

            var data = calculatedData as CalculatedData;
            // Only group results are handled here. The bars still update when the line chart shows
            // wells, because the bar mode is chosen separately.
            if (HandleException(exception) || data == null || data.SourceType != SourceType.Group)
            {
                return;
            }

            if (SelectectedDisplayMode.SourceType == SourceType.Group)
            {
                UpdateGroupData(LineChartPrimarySeries, data, true);
            }
            UpdateBarChartData();
        }

        protected override void OnWellRateData(ICalculatedData calculatedData, Exception exception)
        {
            base.OnWellRateData(calculatedData, exception);

            var data = calculatedData as CalculatedData;
            // Unlike the group handler, this does not refresh the bars; the parameterless
            // UpdateWellData override does that.
            if (HandleException(exception) || data == null || SelectectedDisplayMode.SourceType != SourceType.Well)
            {
                return;
            }

            UpdateWellData(LineChartPrimarySeries, GetDataPointsFromWellData(data));
        }

        /// <summary>
        /// Runs when the wells get the selected measurement's values; the bars follow them.
        /// </summary>
        protected override void UpdateWellData()
        {
            base.UpdateWellData();
            UpdateBarChartData();
        }

        public override void Dispose()
        {
            try
            {
                // The null check covers a view that never reached GetCalculatedData.
                _y2CalculationService?.Dispose();
                _y2CalculationService = null;
                _settings.Dispose();
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        /// <summary>
        /// Calculates the Y2 analyte for the same wells, baseline and normalization as Y1.
        /// </summary>
        private void LoadY2Data()
        {
            // While uninitialized, without a Y2 calculator or without a Y1 data type, nothing is
            // loaded and any existing Y2 series is left as is.
            if (!IsInitialized || _y2CalculationService == null || SelectedDataType == null)
            {
                return;
            }

            if (_selectedAnalyteY2 == null || _selectedAnalyteY2.CalculationType == CalculationType.None)
            {
                LineChartSecondarySeries.Clear();
                return;
            }

            // The Y1 display mode's source is used, so Y2 is per well or per group, matching Y1.
            LoadCalculator(_y2CalculationService, SelectectedDisplayMode.SourceType, _selectedAnalyteY2.CalculationType);
            // Results arrive asynchronously in OnY2Data.
            _y2CalculationService.GetData(OnY2Data);
        }

        private void OnY2Data(ICalculatedData calculatedData, Exception exception)
        {
            try
            {
                if (HandleException(exception))
                {
                    return;
                }

                var data = calculatedData as CalculatedData;
                if (data == null)
                {
                    return;
                }

                // Y2 results are routed by their own SourceType, not by the current display mode.
                if (data.SourceType == SourceType.Group)
                {
                    UpdateGroupData(LineChartSecondarySeries, data, true);
                }
                else
                {
                    UpdateWellData(LineChartSecondarySeries, GetDataPointsFromWellData(data));
                }
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }
        }

        /// <summary>
        /// Gives each grouped well, or each group, its bar from the selected measurement (the
        /// first while none is selected); an excluded one is hidden.
        /// </summary>
        private void UpdateBarChartData()
        {
            if (NeedInvoke)
            {
                // Re-posts the update asynchronously and returns, so the bar collection is only
                // touched on the dispatcher's thread.
                BeginInvoke(new Action(UpdateBarChartData));
                return;
            }

            try
            {
                // With no bar mode set, bars are built per well.
                SourceType source = _selectectedBarChartDisplayMode == null ? SourceType.Well : _selectectedBarChartDisplayMode.SourceType;
                IEnumerable<IChartGroup> series = source == SourceType.Group ? GroupRateData : WellRateData;
                // The -1 turns IndexPosition into a list index: IndexPosition 3 reads
                // group.Data[2]. With no measurement selected, the first point is used; an
                // IndexPosition of 0 gives -1 and so no point.
                int index = SelectedMeasurement == null ? 0 : SelectedMeasurement.IndexPosition - 1;

                lock (LockObject)
                {
                    // The series is copied with ToList before iterating. Only entries with a
                    // WellGroup get a bar, so ungrouped wells have none.
                    foreach (IChartGroup group in series.Where(s => s.WellGroup != null).ToList())
                    {
                        // Bars are matched by Key. An existing bar is updated in place and a
                        // missing one is appended.
                        var bar = BarChartData.FirstOrDefault(b => b.Key == group.Key);
                        if (bar == null)
                        {
                            bar = new XfeBarChartDataItem
                            {
                                Key = group.Key,
                                GroupColor = group.GroupColor,
                                Title = group.GroupName,
                                WellName = group.Tag as string,
                                BarChartSource = source
                            };
                            BarChartData.Add(bar);
                        }

                        bar.IsVisible = !group.IsExcluded;
                        bar.IsSelected = group.IsSelected;

                        // With no point at that index, the bar gets MeasurementPeriod -1, zero
                        // values and errors, and Valid false.
                        DataPoint point = index >= 0 && group.Data.Count > index ? group.Data[index] : null;
                        bar.BarChartData.SeriesID = group.Key;
                        bar.BarChartData.MeasurementPeriod = point == null ? -1 : point.MeasurementPeriod;
                        bar.BarChartData.Data1 = point == null ? 0 : point.Data1;
                        bar.BarChartData.Data2 = point == null ? 0 : point.Data2;
                        bar.BarChartData.DataError1 = point == null ? 0 : point.DataError1;
                        bar.BarChartData.DataError2 = point == null ? 0 : point.DataError2;
                        bar.BarChartData.Valid = point != null && point.Valid;
                    }
                }

                // Raised once, after the lock is released, for the whole batch of bar changes.
                RaisePropertyChanged(() => BarChartData);
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }
        }
    }
}
