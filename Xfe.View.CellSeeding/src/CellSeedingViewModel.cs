/*
 * Plots the OCR and ECAR rates of each well group against that group's cell seeding density, and
 * turns the same numbers into report pages, clipboard output and an Excel sheet. After
 * GetCalculatedData has fetched three calculators, Refresh picks the last measurement before the
 * first injection, rebuilds CellSeedingData from the groups that have a seeding value, creates one
 * chart series per rate and asks the two rate calculators for data. OnChartData then fills the
 * chart points and the OCR/ECAR fields of CellSeedingData on the UI thread. A separate chain on
 * the shared calculator computes per-group SD and mean, OCR first and ECAR only after it. The
 * Excel export and the report fields read CellSeedingData, while SelectedCellDensity drives the
 * chart's vertical line and whether a new cell line can be saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

using System.ComponentModel.Composition;
using Infragistics.Documents.Excel;
using Xfe.View.AnalyzeBase.ViewModel;
using Xfe.View.Base.ViewModel;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Client.Domain.Controls;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Converters;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.ChartOptions;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.GroupList;
using MIRONO.Presentation.Controls.LineChart;
using MIRONO.Presentation.Controls.Output;
using MIRONO.Presentation.Infrastructure.Model;

namespace Xfe.View.CellSeeding
{
    /// <summary>
    /// MEF export with NonShared creation, so each import of this view model gets its own instance
    /// with its own calculators and collections.
    /// </summary>
    [Export(typeof(CellSeedingViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CellSeedingViewModel : AnalyzeBase.AnalyzeBaseViewModel
    {
        /// <summary>
        /// Shared calculator: well exclusions are toggled on it, and the CV/mean chain loads it
        /// twice, first for OCR and then for ECAR.
        /// </summary>
        private ICalculationParameter _chartCalculator;
        /// <summary>
        /// Used only for the OCR chart request in LoadChartData; created in GetCalculatedData and
        /// disposed in Dispose.
        /// </summary>
        private ICalculationParameter _ocrChartCalculator;
        /// <summary>
        /// Used only for the ECAR chart request in LoadChartData; created in GetCalculatedData and
        /// disposed in Dispose.
        /// </summary>
        private ICalculationParameter _ecarChartCalculator;
        /// <summary>
        /// Settings for the OCR plot, exposed as OcrSettings; UpdateAxes rewrites its axis limits
        /// and title after each chart result.
        /// </summary>
        private KineticChartOptionsViewModelBase _optionsOcrDialog;
        private KineticChartOptionsViewModelBase _optionsEcarDialog;
        private bool _allowY2Selection;
        private bool _allowRateDisplaySelection;
        private bool _allowY1Selection;
        private bool _showDetails;
        private SourceType _lineChartSource;
        /// <summary>
        /// Density as entered, in cells; the vertical chart line shows it divided by 1000 to match
        /// the x axis.
        /// </summary>
        private decimal? _selectedCellDensity;
        /// <summary>
        /// Free-text source that ExecuteAddCellLine stores with a new cell line.
        /// </summary>
        private string _source;

        #region constructors

        public CellSeedingViewModel()
        {
            // All collections are created here and set to null in Dispose, so bindings and
            // callbacks have nothing to write into after disposal.
            CellSeedingData = new ObservableCollection<CellSeedingRateData>();
            OcrRateData = new ObservableCollection<IChartGroup>();
            EcarRateData = new ObservableCollection<IChartGroup>();
            OcrRangeHighlights = new ObservableCollection<IValueMarker>();
            EcarRangeHighlights = new ObservableCollection<IValueMarker>();
            VerticalLines = new ObservableCollection<double>();

            // The two option objects differ only in title and Y1 axis description; both label x in
            // thousands because chart points use density divided by 1000.
            _optionsOcrDialog = new KineticChartOptionsViewModelBase
            {
                ViewType = typeof(ICellSeedingGraphOptionsWindow),
                GraphTitle = "OCR - Seeding Density",
                Y1AxisTitle = new CalculationDataType { CalculationType = CalculationType.Ocr }.Description,
                XAxisTitle = "Seeding Density times 1000",
                ShowMeasurementBar = false,
                ShowInjectionLines = false
            };

            _optionsEcarDialog = new KineticChartOptionsViewModelBase
            {
                ViewType = typeof(ICellSeedingGraphOptionsWindow),
                GraphTitle = "ECAR - Seeding Density",
                Y1AxisTitle = new CalculationDataType { CalculationType = CalculationType.Ecar }.Description,
                XAxisTitle = "Seeding Density times 1000",
                ShowMeasurementBar = false,
                ShowInjectionLines = false
            };
            InstanceGuid = Guid.NewGuid();
            // Can-execute for both commands comes from the permission checks further down;
            // AddCellLine also needs a selected density and is re-evaluated through
            // UpdateCommands.
            EditCommand = new RelayCommand(ExecuteEdit, CanEdit);
            AddCellLineCommand = new RelayCommand(ExecuteAddCellLine, CanAddCellLine);
            CanClose = false;

            // Chart is the default source; ExportData writes the density in the first column
            // unless the source is PlatesMap.
            LineChartSource = SourceType.Chart;

        }

        /// <summary>
        /// Clean up expensive resources.
        /// </summary>
        public override void Dispose()
        {
            // Chart rows and groups are disposed item by item before their collections are
            // dropped, while the marker collections are only cleared.
            if (CellSeedingData is not null) CollectionHelper.DisposeCollection(CellSeedingData);
            CellSeedingData = null;
            if (OcrRateData is not null) CollectionHelper.DisposeCollection(OcrRateData);
            OcrRateData = null;
            OcrRangeHighlights?.Clear();
            OcrRangeHighlights = null;
            EcarRangeHighlights?.Clear();
            EcarRangeHighlights = null;
            _optionsOcrDialog?.Dispose();
            _optionsOcrDialog = null;
            _optionsEcarDialog?.Dispose();
            _optionsEcarDialog = null;
            EditCommand = null;
            AddCellLineCommand = null;
            // Each null check lets Dispose run even if GetCalculatedData never created the
            // calculators.
            _chartCalculator?.Dispose();
            _chartCalculator = null;
            _ocrChartCalculator?.Dispose();
            _ocrChartCalculator = null;
            _ecarChartCalculator?.Dispose();
            _ecarChartCalculator = null;
            base.Dispose();
        }

        /// <summary>
        /// One row per well group that has a seeding density, in Assay.Groups order; OnChartData
        /// fills each row's rate and error fields, and the export and report fields read rows by
        /// position.
        /// </summary>
        public ObservableCollection<CellSeedingRateData> CellSeedingData { get; private set; }

        /// <summary>
        /// Name of the first condition of the bio-material strategy, or empty when there is no
        /// assay or no condition; ExecuteAddCellLine uses it for both names of a saved cell line.
        /// </summary>
        public string CellLineName
        {
            get
            {
                if (Assay is null) return string.Empty;
                if (Assay.AssayStrategies.BioMaterialStrategy.Conditions.Count <= 0) return string.Empty;
                return Assay.AssayStrategies.BioMaterialStrategy.Conditions[0].ConditionName;
            }
        }

        #endregion

        /// <summary>
        /// Graph option flags are set before the base initialization runs.
        /// </summary>
        public override void Initialize()
        {
            InitializeGraphOptions();
            base.Initialize();
        }

        private void InitializeGraphOptions()
        {
            // Y-axis and rate choices are locked because each chart has a fixed rate on Y1;
            // measurement details are forced on and their toggle is disabled.
            AllowRateDisplaySelection = false; 
            AllowY1Selection = false; 
            AllowY2Selection = false;
            GroupSettings.ShowMeasurmentDetails = true;
            GroupSettings.IsShowMeasurmentDetailsEnabled = false;
        }

        /// <summary>
        /// Mirrors the exclusion onto the shared calculator before the base records it. The
        /// calculator takes an enabled flag, so it receives the inverse of onOff. A null well, or a
        /// well without a group, is ignored. Until GetCalculatedData has run the calculator is
        /// null, and the call ends in the exception handler.
        /// </summary>
        public void SetWellExclusion(WellViewModel wellViewModel, bool onOff)
        {
            try
            {
                if (wellViewModel is null) return;
                if (wellViewModel.Group is null) return;
                _chartCalculator.ToggleWell(wellViewModel.Group.Ordinal, wellViewModel.RowIndex, wellViewModel.ColumnIndex, !onOff);
                base.SetWellExclusion(wellViewModel, onOff);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #region refresh data
        public override void Refresh()
        {
            // Does nothing while loading; before GetCalculatedData has created the calculators,
            // only the base refresh runs.
            if (IsLoading) return;
            if (_chartCalculator is not null)
            {
                // Selects the last measurement period before the first injection: for periods M1,
                // M2, M3, Injection, M4 it picks M3. If no measurement comes before an injection,
                // SelectedMeasurement keeps its current value.
                MeasurementDisplayPeriod lastMeasurementDisplayPeriod = null;
                foreach (IDisplayPeriod measPeriod in MeasurementPeriods)
                {
                    if (measPeriod is MeasurementDisplayPeriod) lastMeasurementDisplayPeriod = measPeriod as MeasurementDisplayPeriod;
                    if (measPeriod is InjectionDisplayPeriod) break;
                }
                if (lastMeasurementDisplayPeriod is not null) SelectedMeasurement = lastMeasurementDisplayPeriod;
                // Order matters: CellSeedingData and the single series in each rate collection
                // must exist before the chart callbacks, which look rows up by group and write
                // into index 0.
                LoadCellSeeding();
                LoadGroupData();
                LoadChartData();
            }
            base.Refresh();
        }

        /// <summary>
        /// Each rate type has its own calculator, because a calculator is read when its request
        /// runs, and the CV/mean pass reloads the shared one meanwhile. Both go through the one
        /// callback. OnChartData tells the results apart by the CalculationType on the returned
        /// data, not by call order.
        /// </summary>
        private void LoadChartData()
        {
            // Chart requests use the source type of the selected display mode, whereas the CV/mean
            // chain always loads SourceType.Chart.
            LoadCalculator(_ocrChartCalculator, SelectectedDisplayMode.SourceType, CalculationType.Ocr);
            _ocrChartCalculator.GetData(OnChartData);

            LoadCalculator(_ecarChartCalculator, SelectectedDisplayMode.SourceType, CalculationType.Ecar);
            _ecarChartCalculator.GetData(OnChartData);
        }
        #endregion


        #region ui binding

        /// <summary>
        /// Holds the one chart group built by LoadGroupData; OnChartData puts every seeding group's
        /// point into it. The report chart export refers to this property by its name as a string.
        /// </summary>
        public ObservableCollection<IChartGroup> OcrRateData { get; private set; }

        public ObservableCollection<IChartGroup> EcarRateData { get; private set; }

        public ObservableCollection<IValueMarker> OcrRangeHighlights { get; private set; }

        /// <summary>
        /// Two markers per rate, added in SetAssay from the plate's target range.
        /// </summary>
        public ObservableCollection<IValueMarker> EcarRangeHighlights { get; private set; }

        /// <summary>
        /// Vertical line at the selected density in thousands; the SelectedCellDensity setter
        /// clears it first, so it holds at most one value.
        /// </summary>
        public ObservableCollection<double> VerticalLines { get; private set; }

        /// <summary>
        /// GetImage passes this property's name as a string to the chart export, which reads the
        /// settings through it.
        /// </summary>
        public KineticChartOptionsViewModelBase OcrSettings => _optionsOcrDialog;

        public KineticChartOptionsViewModelBase EcarSettings => _optionsEcarDialog;

        public bool AllowY2Selection
        {
            get { return _allowY2Selection; }
            set
            {
                // Like the other flags here, change notification is raised only when the value
                // actually changes.
                if (_allowY2Selection == value) return;
                _allowY2Selection = value;
                RaisePropertyChanged(() => AllowY2Selection);
            }
        }

        public bool AllowRateDisplaySelection
        {
            get { return _allowRateDisplaySelection; }
            set
            {
                if (_allowRateDisplaySelection == value) return;
                _allowRateDisplaySelection = value;
                RaisePropertyChanged(() => AllowRateDisplaySelection);
            }
        }

        public bool AllowY1Selection
        {
            get { return _allowY1Selection; }
            set
            {
                if (_allowY1Selection == value) return;
                _allowY1Selection = value;
                RaisePropertyChanged(() => AllowY1Selection);
            }
        }

        public bool ShowDetails
        {
            get { return _showDetails; }
            set
            {
                if (_showDetails == value) return;
                _showDetails = value;
                RaisePropertyChanged(() => ShowDetails);
            }
        }

        /// <summary>
        /// In the Excel export, PlatesMap puts the cell line name instead of the density in the
        /// first column, and the source's name labels the table.
        /// </summary>
        public SourceType LineChartSource
        {
            get { return _lineChartSource; }
            set
            {
                if (_lineChartSource == value) return;
                _lineChartSource = value;
                RaisePropertyChanged(() => LineChartSource);
            }
        }
        /// <summary>
        /// Always true; the report chart export names it as a string.
        /// </summary>
        public bool UseGroupMarkers => true;

        public decimal? SelectedCellDensity
        {
            get { return _selectedCellDensity; }
            set
            {
                // Example: 25000 cells gives a line at x = 25, matching chart points whose x is
                // Density / 1000.
                int perThousand = 1000;
                if (_selectedCellDensity == value) return;
                _selectedCellDensity = value;
                RaisePropertyChanged(() => SelectedCellDensity);
                // A null density converts to 0, so the line moves to the origin instead of
                // disappearing.
                VerticalLines.Clear();
                VerticalLines.Add(Convert.ToDouble(_selectedCellDensity / perThousand));
                // Re-evaluates AddCellLineCommand, which is enabled only while a density is
                // present.
                UpdateCommands();
            }
        }

        public string Source
        {
            get { return _source; }
            set
            {
                if (_source == value) return;
                _source = value;
                RaisePropertyChanged(() => Source);
            }
        }
        #endregion

        #region calculations
        public override void GetCalculatedData()
        {
            base.GetCalculatedData();
            // The calculators are fetched after the base calculation and are owned and disposed here.
            _chartCalculator = CalculationService.GetCalculator();
            _ocrChartCalculator = CalculationService.GetCalculator();
            _ecarChartCalculator = CalculationService.GetCalculator();
        }

        public override void SetAssay(IXfeAssay assay)
        {
            base.SetAssay(assay);

            // The plate lookup key is the first character of the barcode, or an empty string when
            // the barcode is null, empty or whitespace.
            string plateBarcode = string.IsNullOrWhiteSpace(assay.PlateBarcode) || assay.PlateBarcode.Length < 1 ? "" : assay.PlateBarcode.Substring(0, 1);

            // Lower-bound markers pass NaN as the first value and the target minimum as the
            // second; upper-bound markers pass the maximum first and NaN second. Each label shows
            // its threshold number.
            OcrRangeHighlights.Add(new ValueMarker(Double.NaN, plateService.OcrTargetMin(plateBarcode), $"Ocr range warning < {plateService.OcrTargetMin(plateBarcode)}", Direction.Horizontal));
            OcrRangeHighlights.Add(new ValueMarker(plateService.OcrTargetMax(plateBarcode), Double.NaN, $"Ocr range warning > {plateService.OcrTargetMax(plateBarcode)}", Direction.Horizontal));
            EcarRangeHighlights.Add(new ValueMarker(Double.NaN, plateService.EcarTargetMin(plateBarcode), $"Ecar range warning < {plateService.EcarTargetMin(plateBarcode)}", Direction.Horizontal));
            EcarRangeHighlights.Add(new ValueMarker(plateService.EcarTargetMax(plateBarcode), Double.NaN, $"Ecar range warning > {plateService.EcarTargetMax(plateBarcode)}", Direction.Horizontal));
        }

        private void LoadCellSeeding()
        {
            // Rebuilds the rows from Assay.Groups. It skips groups with no bio-material condition
            // and groups whose seeding is missing, zero or negative; a missing value counts as 0.
            var test = Assay;
            CellSeedingData.Clear();
            foreach (WellGroup group in test.Groups)
            {
                BioMaterialCondition condition = group.BioMaterialCondition;
                if (condition is null) continue; 
                if (condition.CellLine.Seeding.GetValueOrDefault() <= 0) continue;
                CellSeedingData.Add(new CellSeedingRateData()
                {
                    Group = group.Ordinal,
                    GroupName = group.GroupName,
                    CellLine = condition.CellLine.Name,
                    Density = (double)condition.CellLine.Seeding.GetValueOrDefault(),
                    GroupColor = group.GroupColor
                });
            }
        }

        private void LoadGroupData()
        {
            // Builds one chart group per rate from the first group that has a condition, then
            // stops. If no group has a condition, both collections stay empty and OnChartData's
            // write to index 0 ends in its exception handler.
            OcrRateData.Clear();
            EcarRateData.Clear();
            foreach (WellGroup group in Assay.Groups)
            {
                BioMaterialCondition condition = group.BioMaterialCondition;
                if (condition is null) continue;
                OcrRateData.Add(new WellGroupViewModel(Assay, group, false) { GroupName = condition.ConditionName });
                EcarRateData.Add(new WellGroupViewModel(Assay, group, false) { GroupName = condition.ConditionName });
                break;
            }
        }

        /// <summary>
        /// Callback for both rate requests. Off the UI thread it re-posts itself and returns, so
        /// collection and row updates happen only on the UI thread.
        /// </summary>
        protected void OnChartData(ICalculatedData calculatedData, Exception exception)
        {
            if (NeedInvoke)
            {
                BeginInvoke(() => OnChartData(calculatedData, exception)); return;
            }
            try
            {
                // The result's CalculationType picks the branch; a result that is not
                // CalculatedData leaves data null and ends in the catch.
                var data = calculatedData as CalculatedData;
                TraceHelper.WriteInfo("OnChartData; {0} {1} points", data.CalculationType, data.Count);

                if (data.CalculationType == CalculationType.Ocr)
                {
                    OcrRateData[0].Data.Clear();
                    // IndexPosition is 1-based, so measurement 3 reads data[2]. Each point's
                    // SeriesID is matched to a row's group ordinal; points from groups missing
                    // from CellSeedingData, such as groups without a seeding density, are dropped.
                    foreach (IDataPoint dp in data[SelectedMeasurement.IndexPosition - 1])
                    {
                        var findGroup = CellSeedingData.FirstOrDefault(g => g.Group == dp.SeriesID);
                        if (findGroup is null) continue;
                        findGroup.OCR = dp.Data2;
                        findGroup.OCRSD = dp.DataError2;
                        // x is density in thousands (20000 cells gives 20); y is the rate with its
                        // error. The marker takes the row's group colour, so one series shows all
                        // groups.
                        DataPoint point = new DataPoint(dp.SeriesID, dp.MeasurementPeriod, (findGroup.Density / 1000), dp.Data2, 0, dp.DataError2, -1, "", dp.Valid);
                        point.MarkerBrush = ColorHelper.GetBrushFromRGB(findGroup.GroupColor);
                        OcrRateData[0].Data.Add(point);
                    }
                }
                else if (data.CalculationType == CalculationType.Ecar)
                {
                    EcarRateData[0].Data.Clear();
                    foreach (IDataPoint dp in data[SelectedMeasurement.IndexPosition - 1])
                    {
                        var findGroup = CellSeedingData.FirstOrDefault(g => g.Group == dp.SeriesID);
                        if (findGroup is null) continue;
                        findGroup.ECAR = dp.Data2;
                        findGroup.ECARSD = dp.DataError2;
                        EcarRateData[0].Data.Add(new DataPoint(dp.SeriesID, dp.MeasurementPeriod, (findGroup.Density / 1000), dp.Data2, 0, dp.DataError2, -1, "", dp.Valid) { MarkerBrush = ColorHelper.GetBrushFromRGB(findGroup.GroupColor) });
                    }
                }
                // Both axes are recomputed on every callback, whichever rate arrived. Each rate's
                // Y maximum is at least the sum of the plate's target minimum and maximum.
                string plateBarcode = string.IsNullOrWhiteSpace(Assay.PlateBarcode) || Assay.PlateBarcode.Length < 1 ? "" : Assay.PlateBarcode.Substring(0, 1);
                UpdateAxes(OcrSettings, OcrRateData, plateService.OcrTargetMin(plateBarcode) + plateService.OcrTargetMax(plateBarcode));
                UpdateAxes(EcarSettings, EcarRateData, plateService.EcarTargetMin(plateBarcode) + plateService.EcarTargetMax(plateBarcode));
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        #region cv/mean values

        /// <summary>
        /// Calculates CV and Mean Values from data
        /// </summary>
        protected override void CalculateCvMeanValues()
        {
            try
            {
                // Runs only once initialized. Starts a two-step chain on the shared calculator:
                // OCR here, then ECAR in OnCvMeanData once the OCR result is in, because both
                // steps reload the same calculator.
                if (IsInitialized)
                {
                    LoadCalculator(_chartCalculator, SourceType.Chart, CalculationType.Ocr);

                    // Unlike Refresh, this pass uses the last measurement period overall and
                    // leaves it selected. The calculator is given the measurement number minus
                    // one, so number 5 becomes period 4.
                    SelectedMeasurement = MeasurementPeriods.Last();
                    _chartCalculator.MeasurementPeriod = SelectedMeasurementNumber - 1;
                    _chartCalculator.CalculateCvMeanValues(OnCvMeanData);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Stores OCR SD (Item1) and mean (Item2) in GroupRateData, then starts the ECAR pass. A
        /// null result stops the chain, so no ECAR values are computed.
        /// </summary>
        private void OnCvMeanData(List<Tuple<double, double>> data)
        {
            if (data is null) return;

            for (int i = 0; i < data.Count; i++)
            {
                // need to shift sds to meaningful order
                int shiftedIndex = i - 1;
                // Each entry moves one slot back and the first wraps to the end: with 4 entries,
                // data[0] goes to slot 3 and data[1..3] to slots 0..2. An entry is written only
                // when it is not null and GroupRateData has more than i items.
                if (shiftedIndex < 0) shiftedIndex = data.Count - 1;
                if (data[i] is not null && GroupRateData.Count > i)
                {
                    GroupRateData[shiftedIndex].GroupSD = data[i].Item1;
                    GroupRateData[shiftedIndex].GroupMean = data[i].Item2;
                }
            }

            // The calculator is reloaded for ECAR only now, after the OCR values are stored,
            // because the OCR pass was reading this same calculator.
            LoadCalculator(_chartCalculator, SourceType.Chart, CalculationType.Ecar);
            _chartCalculator.CalculateCvMeanValues(OnCvMeanData2);
        }

        /// <summary>
        /// ECAR counterpart of OnCvMeanData, with the same index shift; it writes GroupSD2 and
        /// GroupMean2 and ends the chain.
        /// </summary>
        private void OnCvMeanData2(List<Tuple<double, double>> data)
        {
            if (data is null) return;

            for (int i = 0; i < data.Count; i++)
            {
                // need to shift sds to meaningful order
                int shiftedIndex = i - 1;
                if (shiftedIndex < 0) shiftedIndex = data.Count - 1;
                if (data[i] is not null && GroupRateData.Count > i)
                {
                    GroupRateData[shiftedIndex].GroupSD2 = data[i].Item1;
                    GroupRateData[shiftedIndex].GroupMean2 = data[i].Item2;
                }
            }
        }
        #endregion

        /// <summary>
        /// Recomputes one chart's axis limits and title on the UI thread, re-posting itself when
        /// called from another thread.
        /// </summary>
        private void UpdateAxes(KineticChartOptionsViewModelBase settings, ObservableCollection<IChartGroup> data, double yMaxValue)
        {
            if (NeedInvoke)
            {
                BeginInvoke(() => UpdateAxes(settings, data, yMaxValue)); return;
            }

            if (IsNormalized)
            {
                // Adds the normalization label once. The title's last character is dropped and
                // "/label)" appended, so "Rate (x)" with label L becomes "Rate (x/L)". The
                // EndsWith check stops repeated calls from appending it again.
                if (!settings.Y1AxisTitle.EndsWith($"/{NormalizationLabel})"))
                {
                    var title = settings.Y1AxisTitle.Substring(0, settings.Y1AxisTitle.Length - 1);
                    title = $"{title}/{NormalizationLabel})";
                    settings.Y1AxisTitle = title;
                }
            }

            // With no chart group, the axis limits stay as they are.
            if (data.Count > 0)
            {
                var maxX = GetAutoMaxX(data);
                var minX = GetAutoMinX(data);
                settings.XAutoMin = 0; // autoMin need to be 0
                settings.XAutoMax = maxX.RoundCeiling(minX);

                var maxY = GetAutoMaxY(data);
                var minY = GetAutoMinY(data);
                maxY = maxY.RoundCeiling(minY);
                settings.Y1AutoMin = 0; //autoMin need to be 0
                // The data maximum is rounded up, and the axis never ends below yMaxValue.
                // Example: a rounded maximum of 120 with a target sum of 180 ends the axis at 180.
                settings.Y1AutoMax = maxY > yMaxValue ? maxY : yMaxValue;
            }
        }

        #region Print
        public override void ExecuteCopyToClipboard(object arg)
        {
            try
            {
                // The base copy receives the composed page from GetOutput, not the clicked element
                // itself.
                var output = GetOutput(arg);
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
                // Exports the same composed page as the clipboard copy.
                var output = GetOutput(arg);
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
                // Fills the cellseeding report template, taking images from GetImage and text
                // fields through GetProperty, then opens a preview.
                var doc = DocxHelper.CreateReport(Properties.Resources.cellseeding, GetImage, GetProperty);
                ReportService.PreviewReport(doc);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }
        #endregion

        #region Export
        public override void ExecuteExportGraphData(object arg)
        {
            try
            {
                GetOutput(arg);

                TraceHelper.WriteInfo("ExecuteExportGraphData;");
                // An empty or whitespace path from the save dialog cancels before any workbook is
                // built.
                var path = DialogService.GetSaveFileName("Export to Excel", "Excel|*.xlsx", "", true);
                if (string.IsNullOrWhiteSpace(path)) return;

                var workbook = new Workbook();
                var sheet = workbook.Worksheets.Add("Y1 Data");

                // Set the current format to Excel 2007 XLSX format
                workbook.SetCurrentFormat(WorkbookFormat.Excel2007);

                // The OCR and ECAR graph titles become the column titles. The rates written are
                // the values OnChartData last stored in CellSeedingData.
                ExportData(sheet, _optionsOcrDialog.GraphTitle, _optionsEcarDialog.GraphTitle, CellSeedingData);

                // Save the document
                workbook.Save(path);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private int GetExportHeader(Worksheet sheet)
        {
            // Writes the assay header block: labels in column A merged with B, values in column C.
            // Returns the header row count: 5, or 6 when normalization is available and its row is
            // added. After an error the header may be partial, but the count is still returned.
            int headerRows = 5;
            try
            {
                sheet.MergedCellsRegions.Add(0, 0, 0, 1);
                sheet.MergedCellsRegions.Add(1, 0, 1, 1);
                sheet.MergedCellsRegions.Add(2, 0, 2, 1);
                sheet.MergedCellsRegions.Add(3, 0, 3, 1);
                sheet.GetCell("A1").Value = "Assay";
                sheet.GetCell("A1").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;

                sheet.GetCell("A2").Value = "Last Run";
                sheet.GetCell("A2").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;

                sheet.GetCell("A3").Value = "Instrument ID";
                sheet.GetCell("A3").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;

                sheet.GetCell("A4").Value = "Background Correction";
                sheet.GetCell("A4").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;

                if (CanNormalize)
                {
                    sheet.MergedCellsRegions.Add(4, 0, 4, 1);
                    sheet.GetCell("A5").Value = "Normalization";
                    sheet.GetCell("A5").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                    sheet.GetCell("C5").Value = IsNormalized ? "On" : "Off";
                    headerRows = 6;
                }

                sheet.GetCell("C1").Value = Assay.Name;
                // Last run time in the general short date/time format, or empty when the assay has
                // not run.
                sheet.GetCell("C2").Value = Assay.LastRunOn.HasValue ? Assay.LastRunOn.GetValueOrDefault().ToString("g") : "";
                sheet.GetCell("C3").Value = Assay.InstrumentSerialNumber;
                sheet.GetCell("C4").Value = IsBackgroundCorrectionOn ? "On" : "Off";
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return headerRows;
        }

        /// <summary>
        /// Writes a row's OCR and ECAR from the given column on, each followed by its error when the
        /// header shows error columns.
        /// </summary>
        private void ExportRates(Worksheet sheet, int row, int column, CellSeedingRateData seriesPoint)
        {
            // column++ moves on after each write. Starting at 2 with error columns, OCR, OCR
            // error, ECAR and ECAR error land in columns 2 to 5; without them, OCR and ECAR land
            // in 2 and 3.
            sheet.GetCell(ExcelExportHelper.GetCellID(row, column++)).Value = seriesPoint.OCR;
            if (SelectedErrorCorrection != ErrorType.NoCorrection) sheet.GetCell(ExcelExportHelper.GetCellID(row, column++)).Value = seriesPoint.OCRSD;
            sheet.GetCell(ExcelExportHelper.GetCellID(row, column++)).Value = seriesPoint.ECAR;
            if (SelectedErrorCorrection != ErrorType.NoCorrection) sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).Value = seriesPoint.ECARSD;
        }

        /// <summary>
        /// Lays out the data table below the header: a source label cell, rate titles, one row per
        /// item, then column widths and a closing border.
        /// </summary>
        private void ExportData(Worksheet sheet, string xCalcType, string yCalcType, IEnumerable<CellSeedingRateData> data)
        {
            var headerRows = GetExportHeader(sheet);

            // With a 5- or 6-row header this gives 7 or 8, leaving room for the two-row title
            // block used with error columns.
            headerRows = headerRows + 2; // add float header above columns
            sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 1)).Value = LineChartSource.ToString();
            sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 1)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 1)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
            sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 1)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
            sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 1)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
            sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 1)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;

            // With an error type selected, each rate gets a two-column block: its title on the row
            // above, over "Value" and the error type's name on the header row, with borders around
            // both rows.
            if (SelectedErrorCorrection != ErrorType.NoCorrection)
            {
                sheet.MergedCellsRegions.Add(headerRows - 2, 1, headerRows - 2, 2);
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 2)).Value = xCalcType;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 2)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 2)).CellFormat.Alignment = HorizontalCellAlignment.Left;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 2)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 2)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 2)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 3)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 3)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 3)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 2)).Value = "Value";
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 2)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 2)).CellFormat.Alignment = HorizontalCellAlignment.Left;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 2)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 2)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 2)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 2)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 3)).Value = SelectedErrorCorrection.ToString();
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 3)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 3)).CellFormat.Alignment = HorizontalCellAlignment.Left;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 3)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 3)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 3)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 3)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;

                // Same two-column block for ECAR, two columns further right.
                sheet.MergedCellsRegions.Add(headerRows - 2, 3, headerRows - 2, 4);
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 4)).Value = yCalcType;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 4)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 4)).CellFormat.Alignment = HorizontalCellAlignment.Left;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 4)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 4)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 4)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 5)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 5)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows - 1, 5)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 4)).Value = "Value";
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 4)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 4)).CellFormat.Alignment = HorizontalCellAlignment.Left;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 4)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 4)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 4)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 4)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 5)).Value = SelectedErrorCorrection.ToString();
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 5)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 5)).CellFormat.Alignment = HorizontalCellAlignment.Left;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 5)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 5)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 5)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 5)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;

            }
            else
            {
                // Without error columns there is a single header row holding the two rate titles
                // side by side.
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 2)).Value = xCalcType;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 2)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 2)).CellFormat.Alignment = HorizontalCellAlignment.Left;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 2)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 2)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 2)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 2)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 3)).Value = yCalcType;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 3)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 3)).CellFormat.Alignment = HorizontalCellAlignment.Left;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 3)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 3)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 3)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 3)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
            }
            // Data rows start on the row after the header.
            headerRows++;
            if (LineChartSource == SourceType.PlatesMap)
            {
                foreach (var seriesPoint in data)
                {
                    int currColIndex = 2; // all values shifted one column to the right if selected assay has map
                    sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 1)).Value = seriesPoint.CellLine;
                    sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 1)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                    sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, currColIndex)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                    ExportRates(sheet, headerRows, currColIndex, seriesPoint);
                    headerRows++;
                }
            }
            else
            {
                foreach (var seriesPoint in data)
                {
                    // Otherwise the first column holds the seeding density, the x of both charts.
                    sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, 1)).Value = seriesPoint.Density;
                    ExportRates(sheet, headerRows, 2, seriesPoint);
                    headerRows++;
                }
            }
            // Width matches the header, 3 columns or 5 with error columns. The top border on the
            // row after the last data row closes the table.
            var numColumns = 3;
            if (SelectedErrorCorrection != ErrorType.NoCorrection) numColumns = 5;
            for (int col = 0; col < numColumns; col++)
            {
                sheet.Columns[col].SetWidth(130.0, WorksheetColumnWidthUnit.Pixel);
                sheet.GetCell(ExcelExportHelper.GetCellID(headerRows, col + 1)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
            }
        }
        #endregion

        #region print and export helpers
        /// <summary>
        /// Composes a printable page from a UI element: a header with the rate pair, assay name,
        /// run time and measurement, plus a group legend as footer. Returns null when arg is not a
        /// FrameworkElement.
        /// </summary>
        private Visual GetOutput(object arg)
        {
            var visual = arg as FrameworkElement;
            if (visual is null) return null;

            //Report Header
            var reportHeader = new OutputHeader
            {
                Title = $"{"OCR vs " + (SelectedDataType is null ? new CalculationDataType { CalculationType = CalculationType.Ecar }.Name : SelectedDataType.Name)}",
                Subtitle = Assay.Name,
                Trititle = Assay.LastRunOn.HasValue ? Assay.LastRunOn.Value.ToString("G") : "",
                Quadtitle = "Measurement: "
                            + SelectedMeasurement.IndexPosition.ToString()
                            + (IsNormalized ? " Normalized" : String.Empty),
            };


            //Report Footer
            var reportFooter = new GroupLegend
            {
                DataContext = this
            };
            // The legend shows measurement details only when group settings ask for them;
            // InitializeGraphOptions turns this on.
            if (GroupSettings is not null && GroupSettings.ShowMeasurmentDetails)
            {
                reportFooter.ShowMeasurements();
                reportFooter.ShowSecondLine();
            }
            // When the element is the group list, the legend becomes the page body at the list's
            // width, and no separate footer is used. The empty dispatcher call at Loaded priority
            // lets pending layout and binding work run first. Measure and Arrange then size the
            // legend, which has not been laid out yet.
            if (visual.Name == "xfeGroupList")
            {
                reportFooter.Width = visual.ActualWidth;
                visual = reportFooter;
                reportFooter = null;
                visual.Dispatcher.Invoke(DispatcherPriority.Loaded,
                    new Action(delegate { return; }));
                visual.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                visual.Arrange(new Rect(visual.DesiredSize));
            }

            return ReportService.GetSinglePageReportVisual(visual, reportHeader, (FrameworkElement)reportFooter);
        }
        #endregion

        #region Commands

        /// <summary>
        /// Refreshes AddCellLineCommand's enabled state before the base commands are updated; the
        /// SelectedCellDensity setter calls this.
        /// </summary>
        public override void UpdateCommands()
        {
            AddCellLineCommand.OnCanExecuteChanged();
            base.UpdateCommands();
        }

        public RelayCommand EditCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// True only with the edit-cell-line-data permission; a failing check is handled and yields
        /// false.
        /// </summary>
        public virtual bool CanEdit(object arg)
        {
            var result = false;
            try
            {
                if (SecurityService is not null && SecurityService.CanDo(Permission.Analyze_EditCellLineData))
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        /// <summary>
        /// Reloads the data first, then toggles the details panel.
        /// </summary>
        public virtual void ExecuteEdit(object arg)
        {
            try
            {
                Refresh();
                ShowDetails = !ShowDetails;
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// MEF imports set after construction. SetAssay and OnChartData use plateService, and
        /// ExecuteAddCellLine uses catalogDataService.
        /// </summary>
        [Import]
        private ICatalogDataService catalogDataService { get; set; }

        [Import]
        private IXfePlateService plateService { get; set; }

        public RelayCommand AddCellLineCommand { get; private set; }

        /// <summary>
        /// Enabled only with the add-cell-density permission and a selected density.
        /// </summary>
        public virtual bool CanAddCellLine(object arg)
        {
            var result = false;
            try
            {
                if (SecurityService is not null && SecurityService.CanDo(Permission.Analyze_AddCellDensity))
                {
                    if (SelectedCellDensity.HasValue)
                    {
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        /// <summary>
        /// Saves a new catalog cell line named after CellLineName, with the selected density, the
        /// entered source, the current user and the local time; a missing density saves 0.
        /// </summary>
        public virtual void ExecuteAddCellLine(object arg)
        {
            try
            {
                catalogDataService.Save<CellLine>(new CellLine
                {
                    Name = CellLineName,
                    CellLineName = CellLineName,
                    SeedingDensity = SelectedCellDensity.GetValueOrDefault(),
                    Source = this.Source,
                    ModifiedBy = Environment.UserName,
                    ModifiedOn = DateTime.Now,
                }, false);

            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }
        #endregion Commands

        #region copy

        /// <summary>
        /// Builds the same report as printing and publishes its bytes as summary data for this
        /// assay on the event aggregator.
        /// </summary>
        protected override void Publish()
        {
            try
            {
                WaitCursor.Show();
                byte[] doc = DocxHelper.CreateReport(Properties.Resources.cellseeding, GetImage, GetProperty);
                SummaryData data = new SummaryData
                {
                    AssayId = Assay.Guid,
                    Page = doc
                };
                EventAggregator.GetEvent<NewSummaryDataEvent>().Publish(data);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Image callback for the report template. "group1" to "group4" give solid swatches in the
        /// colours of the first four CellSeedingData rows, "ocr" and "ecar" render the charts as
        /// JPG at the requested size, and any other name returns null. A swatch needs that many
        /// rows, or the indexer throws.
        /// </summary>
        protected override byte[] GetImage(string name, int width, int height)
        {
            byte[] result = null;
            switch (name)
            {
                //legend
                case "group1":
                    result = XfeHelper.FillImageWithColor(CellSeedingData[0].GroupColor, width, height);
                    break;
                case "group2":
                    result = XfeHelper.FillImageWithColor(CellSeedingData[1].GroupColor, width, height);
                    break;
                case "group3":
                    result = XfeHelper.FillImageWithColor(CellSeedingData[2].GroupColor, width, height);
                    break;
                case "group4":
                    result = XfeHelper.FillImageWithColor(CellSeedingData[3].GroupColor, width, height);
                    break;

                case "ocr":
                    // The chart export reads this view model's data through the property names
                    // passed here as strings.
                    result = XfeHelper.GetJpgFromImage(XfeLineChart.Export(this, width, height, "OcrRateData", "", "OcrSettings", "OcrValueMarkers", "", "VerticalLines", "UseGroupMarkers"));
                    break;

                case "ecar":
                    result = XfeHelper.GetJpgFromImage(XfeLineChart.Export(this, width, height, "EcarRateData", "", "EcarSettings", "EcarValueMarkers", "", "VerticalLines", "UseGroupMarkers"));
                    break;

            }
            return result;
        }

        /// <summary>
        /// Text fields for the report template. Group names come from Assay.Groups at indexes 1 to
        /// 4, while densities, rates and errors come from CellSeedingData rows 0 to 3. Rates use
        /// N2, so 1234.567 prints as 1,234.57 under an English culture. Unknown fields go to the
        /// base.
        /// </summary>
        protected override string GetLocalProperty(string link)
        {
            switch (link)
            {
                case "SelectedCellDensity": return SelectedCellDensity.ToString();
                // The report's cell line name is the strategy's own name, not the first condition
                // name used by the CellLineName property.
                case "CellLineName": return Assay.AssayStrategies.BioMaterialStrategy.Name;
                case "Group1": return Assay.Groups[1].GroupName;
                case "Group2": return Assay.Groups[2].GroupName;
                case "Group3": return Assay.Groups[3].GroupName;
                case "Group4": return Assay.Groups[4].GroupName;
                case "Density1": return CellSeedingData[0].Density.ToString();
                case "Density2": return CellSeedingData[1].Density.ToString();
                case "Density3": return CellSeedingData[2].Density.ToString();
                case "Density4": return CellSeedingData[3].Density.ToString();
                case "OCR1": return CellSeedingData[0].OCR.ToString("N2");
                case "OCR2": return CellSeedingData[1].OCR.ToString("N2");
                case "OCR3": return CellSeedingData[2].OCR.ToString("N2");
                case "OCR4": return CellSeedingData[3].OCR.ToString("N2");
                case "OCRSD1": return CellSeedingData[0].OCRSD.ToString("N2");
                case "OCRSD2": return CellSeedingData[1].OCRSD.ToString("N2");
                case "OCRSD3": return CellSeedingData[2].OCRSD.ToString("N2");
                case "OCRSD4": return CellSeedingData[3].OCRSD.ToString("N2");
                case "ECAR1": return CellSeedingData[0].ECAR.ToString("N2");
                case "ECAR2": return CellSeedingData[1].ECAR.ToString("N2");
                case "ECAR3": return CellSeedingData[2].ECAR.ToString("N2");
                case "ECAR4": return CellSeedingData[3].ECAR.ToString("N2");
                case "ECARSD1": return CellSeedingData[0].ECARSD.ToString("N2");
                case "ECARSD2": return CellSeedingData[1].ECARSD.ToString("N2");
                case "ECARSD3": return CellSeedingData[2].ECARSD.ToString("N2");
                case "ECARSD4": return CellSeedingData[3].ECARSD.ToString("N2");
                default: return base.GetLocalProperty(link);
            }
        }
        #endregion
    }
}
