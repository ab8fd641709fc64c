/*
 * Plots OCR against a second rate type, ECAR or PER. Two calculators return the two rate series
 * through OnChartData, which merges them per key and measurement period into shared DataPoints,
 * with the second type as X (Data1) and OCR as Y (Data2). UpdateDisplaySeries copies each key's
 * point at the selected measurement into LineChartPrimarySeries, and UpdateAxes sets titles and
 * automatic ranges. A third calculator, chained with the second-type one, fills group SD and mean
 * values. OCR and ECAR well lists mirror the base view's selection, hover, exclusion and flags,
 * and the same state feeds Excel export, printed output and report images.
 */
using Infragistics.Documents.Excel;
using Microsoft.Practices.Prism.Events;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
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
using MIRONO.Presentation.Controls.WellMap;
using Xfe.View.AnalyzeBase;
using Xfe.View.AnalyzeBase.Data.PreV2Data;
using Xfe.View.AnalyzeBase.ViewModel;
using Xfe.View.Base.ViewModel;
using Xfe.View.OcrVsEcar.Properties;

namespace Xfe.View.OcrVsEcar
{
	/// <summary>
	/// MEF exports the view model under its own type. NonShared gives each import a new instance,
	/// so each open view has its own calculators, collections and InstanceGuid.
	/// </summary>
	[Export(typeof(OcrVsEcarViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
	public class OcrVsEcarViewModel : AnalyzeBaseViewModel, IChartViewVisualization
	{
        #region Fields

        /// <summary>
        /// Calculator for the OCR rate series. GetCalculatedData creates it, LoadChartData loads
        /// and queries it, and Dispose disposes and nulls it.
        /// </summary>
        private ICalculationParameter _chartCalculatorOcr;
        /// <summary>
        /// Calculator used only for the OCR group SD and mean values requested by
        /// CalculateCvMeanValues.
        /// </summary>
        private ICalculationParameter _cvCalculator;
        /// <summary>
        /// Calculator for the second rate type, which is SelectedDataType or ECAR when none is
        /// chosen. It serves the chart data in LoadChartData and, reloaded with group source, the
        /// second CV request in OnCvMeanData. Its settings therefore change between those uses, and
        /// each use loads it again first.
        /// </summary>
        private ICalculationParameter _chartCalculatorEcar;
        /// <summary>
        /// Backing field of LineChartSource. Refresh copies it from the display mode, and
        /// ExportData uses it to choose well rows or group rows.
        /// </summary>
        private SourceType _lineChartSource;
        private DataMode _selectedDataMode;
        /// <summary>
        /// Chart options object, exposed through Settings. The constructor creates it before
        /// SelectedDataMode is first assigned, so that setter already finds Settings non-null.
        /// </summary>
        private KineticChartOptionsViewModelBase _optionsDialog;
        private bool _allowY2Selection;
        private bool _allowY1Selection;
        /// <summary>
        /// Guards AddDataToGroup and UpdateDisplaySeries against each other. Where both locks are
        /// held, this one is taken before the base LockObject.
        /// </summary>
        private object _lock = new object();
        #endregion

        #region  Constructors

        /// <summary>
        /// Builds empty collections and offers one data mode, rate data. It also offers two second
        /// types, ECAR and PER, and selects ECAR.
        /// </summary>
        public OcrVsEcarViewModel()
        {
            WellDisplayMode = WellDisplayMode.Channel;

            OcrRateData = new ObservableCollection<IChartGroup>();
            EcarRateData = new ObservableCollection<IChartGroup>();

            OcrWells = new ObservableCollection<IWellViewModel>();
            EcarWells = new ObservableCollection<IWellViewModel>();

            LineChartData = new ObservableCollection<IChartGroup>();
            LineChartPrimarySeries = new ObservableCollection<IChartGroup>();

            Y1ValueMarkers = new ObservableCollection<double>();

            // InstanceGuid tags the baseline-availability events this instance publishes, so
            // receivers can tell which view sent them.
            InstanceGuid = Guid.NewGuid();

            // ViewType names the options window interface used for this chart.
            _optionsDialog = new KineticChartOptionsViewModelBase
            {
                ViewType = typeof(IOcrvEcarGraphOptionsWindow)
            };

            AvailableDataModes = new ObservableCollection<DataMode>
            {
                new DataMode
                {
                    CalculatedResultType = CalculatedResultType.RateData
                }
            };

            // Runs the SelectedDataMode setter. Its Refresh returns at once because no calculator
            // exists yet, but the zero-line flag, the Y1 clear and the baseline event still run.
            this.SelectedDataMode = this.AvailableDataModes[0];

            this.OnMouseDownCommand = new RelayCommand(ExecuteOnMouseDown, CanOnMouseDown);
            this.OnMouseEnterCommand = new RelayCommand(ExecuteOnMouseEnter, CanOnMouseEnter);
            this.OnMouseLeaveCommand = new RelayCommand(ExecuteOnMouseLeave, CanOnMouseLeave);
            this.OnMouseDoubleClickCommand = new RelayCommand(ExecuteOnMouseDoubleClick, CanOnMouseDoubleClick);

           

            // minimize distraction while taking away controls you can't control
            Settings.ShowInjectionLines = false;

            // The base list of data types is replaced with the two choices this chart can plot
            // against OCR. Index 0, ECAR, becomes the selection.
            this.AvailableDataTypes.Clear();
            this.AvailableDataTypes.Add(new CalculationDataType { CalculationType = CalculationType.Ecar });
            this.AvailableDataTypes.Add(new CalculationDataType { CalculationType = CalculationType.Per });

            SelectedDataType = AvailableDataTypes[0];
        }
        #endregion

        /// <summary>
        /// Releases the calculators first, then every collection together with the items it holds,
        /// then the commands and the options object. Each is nulled, so later calls such as Refresh
        /// or DisplayModeChanged stop at their null guards. base.Dispose runs last. Any exception
        /// goes to ExceptionHelper, and the remaining steps do not run.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                _chartCalculatorOcr?.Dispose();
                _chartCalculatorOcr = null;
                _cvCalculator?.Dispose();
                _cvCalculator = null;
                _chartCalculatorEcar?.Dispose();
                _chartCalculatorEcar = null;

                OcrRateData?.DisposeCollection();
                OcrRateData = null;
                EcarRateData?.DisposeCollection();
                EcarRateData = null;

                OcrWells?.DisposeCollection();
                OcrWells = null;
                EcarWells?.DisposeCollection();
                EcarWells = null;

                LineChartData?.DisposeCollection();
                LineChartData = null;
                LineChartPrimarySeries?.DisposeCollection();
                LineChartPrimarySeries = null;


                Y1ValueMarkers?.Clear();
                Y1ValueMarkers = null;

                AvailableDataModes?.Clear();
                AvailableDataModes = null;

                OnMouseDownCommand = null;
                OnMouseEnterCommand = null;
                OnMouseLeaveCommand = null;
                OnMouseDoubleClickCommand = null;
                
                _optionsDialog?.Dispose();
                _optionsDialog = null;
                
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Graph options are set before base initialization, then CV values are requested.
        /// CalculateCvMeanValues does nothing unless IsInitialized is true and the CV calculator
        /// exists.
        /// </summary>
        public override void InitializeView(List<double> normaliztionValues, string normalizationLabel, double normalizationFactor)
        {
            InitializeGraphOptions();

            base.InitializeView(normaliztionValues, normalizationLabel, normalizationFactor);

            CalculateCvMeanValues();
        }

        /// <summary>
        /// The current _wells are copied before base.SetAssay replaces them, so their exclusion
        /// state can be reapplied through the base helper to the OCR and ECAR lists that LoadWells
        /// rebuilds. Chart series and Y markers are cleared because they describe the previous
        /// assay. An exception stops the sequence and ends in the empty catch, so the caller sees
        /// no error.
        /// </summary>
        public override void SetAssay(IXfeAssay assay)
        {
            try
            {
                var selectedWells = new ObservableCollection<IWellViewModel>(_wells);
                
                base.SetAssay(assay);

                LineChartData.Clear();
                LineChartPrimarySeries.Clear();

                Y1ValueMarkers.Clear();
                
                LoadWells();

                AnalyzeBaseViewModel.FixWellExclusion(OcrWells, selectedWells);

                AnalyzeBaseViewModel.FixWellExclusion(EcarWells, selectedWells);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fills the OCR list and then the ECAR list through the base overload.
        /// </summary>
        private void LoadWells()
        {
            LoadWells(OcrWells);

            LoadWells(EcarWells);
        }

        /// <summary>
        /// Parses the well label to a plate index and ignores negative results and indexes of
        /// rows×columns or more. With 8 rows and 12 columns, 96 and above return. The flag is set
        /// on the plate well and copied as FlaggedOnFault or NotFlagged to the same index of each
        /// populated well list. With sendToAssay the flag is also kept in WellFlags: an entry is
        /// removed on unflag, and added on flag only if absent, so repeated calls add no duplicate.
        /// </summary>
        public override void SetFlag(string wellid, bool flag, bool sendToAssay = false)
        {
            var well = AssayHelper.ParseLabel(this.Assay, wellid);
            if (well < 0 || well >= this.Assay.Plate.RowCount * this.Assay.Plate.ColumnCount)
                return;

            var mironoWell = this.Assay.Plate.Wells[well];
            if (mironoWell == null)
            {
                TraceHelper.WriteError("SetFlag; no well for: " + wellid);
                return;
            }

            mironoWell.Flag = flag;

            // The lists are indexed by plate position, so once populated they must hold one entry
            // per plate well in plate order. Empty lists are skipped.
            if (OcrWells.Count > 0)
                OcrWells[well].WellFlag = flag ? Flag.FlaggedOnFault : Flag.NotFlagged;

            if (EcarWells.Count > 0)
                EcarWells[well].WellFlag = flag ? Flag.FlaggedOnFault : Flag.NotFlagged;

            if (sendToAssay)
            {
                if (this.Assay.AssayDataSet.WellFlags.ContainsKey(wellid) && !flag)
                    this.Assay.AssayDataSet.WellFlags.Remove(wellid);
                else if (!this.Assay.AssayDataSet.WellFlags.ContainsKey(wellid) && flag)
                    this.Assay.AssayDataSet.WellFlags.Add(wellid, true);
            }
        }

        /// <summary>
        /// Sets option defaults. A title is set only when none exists, and the Y1 zero line is
        /// allowed only for rate data. There is no fixed X maximum, X error bars follow Y1, and a
        /// value marker is placed at 0. Each call appends another 0 to Y1ValueMarkers; SetAssay
        /// empties that list. Both axis selections are switched off after OnDataSelectionChange.
        /// </summary>
        private void InitializeGraphOptions()
        {
            if (string.IsNullOrEmpty(_optionsDialog.GraphTitle))
            {
                _optionsDialog.GraphTitle = "Energy Map";
            }

            _optionsDialog.CanShowY1ZeroLine = SelectedDataMode.CalculatedResultType == CalculatedResultType.RateData;

            _optionsDialog.CanShowY2ZeroLine = false;
            _optionsDialog.XMax = null;
            _optionsDialog.XErrorBars = _optionsDialog.Y1ErrorBars;

            Y1ValueMarkers.Add(0);

            OnDataSelectionChange();

            AllowY1Selection = false;
            AllowY2Selection = false;

            _optionsDialog.ShowQuadrantLabels = true;
        }


        /// <summary>
        /// Flips the chart group's selection and copies the new state to every well in Wells whose
        /// Group equals the group's WellGroup. A null argument does nothing.
        /// </summary>
        public virtual void ToggelGroupSelection(IChartGroup wellGroupViewModel)
        {
            try
            {
                if (wellGroupViewModel == null)
                {
                    return;
                }

                wellGroupViewModel.IsSelected = !wellGroupViewModel.IsSelected;

                var wells = Wells.Where(well => well.Group == wellGroupViewModel.WellGroup);

                foreach (var well in wells)
                {
                    well.IsSelected = wellGroupViewModel.IsSelected;
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Sets hover on the group's member wells to the given value, while the group's own IsHover
        /// is always reset to false.
        /// </summary>
        public virtual void HighlightWell(IChartGroup wellGroupViewModel, bool highlight)
        {
            try
            {
                if (wellGroupViewModel != null)
                {
                    wellGroupViewModel.IsHover = false;

                    var wells = Wells.Where(well => well.Group == wellGroupViewModel.WellGroup);

                    foreach (var well in wells)
                    {
                        well.IsHover = highlight;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// With no error type, both error-bar flags go off. Otherwise each flag is written false
        /// and then true, so a setter that notifies only on change still notifies when the flag was
        /// already true.
        /// </summary>
        protected override void OnErrorCorrectionChange()
        {
            if (Settings == null)
                return;

            if (SelectedErrorCorrection == ErrorType.None)
            {
                Settings.XErrorBars = false;
                Settings.Y1ErrorBars = false;
            }
            else
            {
                Settings.XErrorBars = false;
                Settings.XErrorBars = true;
                Settings.Y1ErrorBars = false;
                Settings.Y1ErrorBars = true;
            }
        }

        /// <summary>
        /// After the base loading, three separate calculators are taken from the service, one per
        /// request stream, and Refresh then draws the chart. Until this runs, Refresh returns
        /// immediately.
        /// </summary>
        public override void GetCalculatedData()
        {
            base.GetCalculatedData();
            _chartCalculatorOcr = this.CalculationService.GetCalculator();
            _cvCalculator = CalculationService.GetCalculator();
            _chartCalculatorEcar = this.CalculationService.GetCalculator();

            Refresh();
        }

        /// <summary>
        /// Always true for this view, which plots a second calculation type against OCR.
        /// </summary>
        public override bool UseSecondaryValues => true;

        /// <summary>
        /// Returns quietly unless all three calculators and the primary series exist and the view
        /// is initialized and not loading. It then clears the plotted points and passes the chosen
        /// second type to the base as SecondaryCalculationType. Next it starts the asynchronous
        /// chart requests, loads OCR group data through the base, syncs LineChartSource with the
        /// display mode and requests CV values. Finally it raises notifications for the titles that
        /// depend on these settings.
        /// </summary>
        public override void Refresh()
        {
            if (_chartCalculatorOcr == null)
                return;

            if (_cvCalculator == null)
                return;

            if (_chartCalculatorEcar == null)
                return;

            if (LineChartPrimarySeries == null)
                return;

            if (!IsInitialized)
                return;

            if (IsLoading)
                return;

            // The plot stays empty from here until the chart callbacks rebuild it through
            // UpdateDisplaySeries.
            LineChartPrimarySeries.Clear();

            SecondaryCalculationType = SelectedDataType;

            LoadChartData();

            LoadData(SourceType.Group, CalculationType.Ocr);

            LineChartSource = SelectectedDisplayMode.SourceType;

            CalculateCvMeanValues();

            RaisePropertyChanged(() => OcrTitle);
            RaisePropertyChanged(() => EcarTitle);
            RaisePropertyChanged(() => SecondDataTypeName);
            RaisePropertyChanged(() => SecondDataTypeDescription);
            RaisePropertyChanged(() => OcrVsEcarTitle);
        }

        /// <summary>
        /// Loads each chart calculator with the current source type and its calculation type, then
        /// starts it, with ECAR used when SelectedDataType is null. Both results return through
        /// OnChartData, which tells them apart by CalculationType.
        /// </summary>
        private void LoadChartData()
        {
            LoadCalculator(_chartCalculatorOcr, SelectectedDisplayMode.SourceType, CalculationType.Ocr);
            _chartCalculatorOcr.GetData(OnChartData);

            LoadCalculator(_chartCalculatorEcar, SelectectedDisplayMode.SourceType, SelectedDataType == null ? CalculationType.Ecar : SelectedDataType.CalculationType);
            _chartCalculatorEcar.GetData(OnChartData);
        }
        /// <summary>
        /// Empty, so the base reaction to a data-type change does not run here. Refresh reads
        /// SelectedDataType directly each time.
        /// </summary>
        protected override void DataTypeChanged()
        {
        }

        /// <summary>
        /// After the base update, the background group in GroupRateData, if there is one, is
        /// hidden. The lookup is always in GroupRateData, whichever collection was passed.
        /// </summary>
        protected override void UpdateGroupData(ObservableCollection<IChartGroup> groupData, CalculatedData data, bool removeUnsedGroups = false)
        {
            base.UpdateGroupData(groupData, data, removeUnsedGroups);

            var backgroundGroup = GroupRateData.FirstOrDefault(g => g.IsBackground);
            if (backgroundGroup != null)
                backgroundGroup.IsVisible = false;
        }
        #region Data

        /// <summary>
        /// Well-level OCR rate groups, filled in OnWellRateData through the base UpdateWellData
        /// overload.
        /// </summary>
        public ObservableCollection<IChartGroup> OcrRateData { get; private set; }
        public ObservableCollection<IChartGroup> EcarRateData { get; private set; }
 

        /// <summary>
        /// Well view models for the OCR plate map in plate order. EcarWells is the matching list
        /// for the second rate type. Both follow selection, hover, exclusion and flags.
        /// </summary>
        public ObservableCollection<IWellViewModel> OcrWells { get; private set; }

        public ObservableCollection<IWellViewModel> EcarWells { get; private set; }


        /// <summary>
        /// One series per plotted key, each holding a single point for the selected measurement.
        /// GetImage binds the chart to this collection by name.
        /// </summary>
        public ObservableCollection<IChartGroup> LineChartPrimarySeries { get; private set; }

        /// <summary>
        /// One series per group ordinal or channel, holding its points for all measurements: X in
        /// Data1 from the second type and Y in Data2 from OCR. UpdateDisplaySeries picks from it.
        /// </summary>
        public ObservableCollection<IChartGroup> LineChartData { get; private set; }


        /// <summary>
        /// Reference values drawn on the Y1 axis. InitializeGraphOptions adds 0.
        /// </summary>
        public ObservableCollection<double> Y1ValueMarkers { get; private set; }

        /// <summary>
        /// Raises a change notification only when the value differs.
        /// </summary>
        public SourceType LineChartSource
        {
            get { return _lineChartSource; }
            set
            {
                if (_lineChartSource != value)
                {
                    _lineChartSource = value;
                    RaisePropertyChanged(() => LineChartSource);
                }
            }
        }

        public ObservableCollection<DataMode> AvailableDataModes { get; private set; }

        /// <summary>
        /// The same value does nothing, and a null value is stored without refresh or notification.
        /// Otherwise the chart is refreshed, the Y1 zero line is allowed only for rate data, and
        /// the Y1 setting is cleared. An event tagged with InstanceGuid then tells listeners
        /// whether a baseline applies, which is true only for rate data.
        /// </summary>
        public DataMode SelectedDataMode
        {
            get { return _selectedDataMode; }
            set
            {
                if (_selectedDataMode == value)
                    return;

                _selectedDataMode = value;
                if (_selectedDataMode == null)
                    return;

                Refresh();

                if (Settings != null)
                {
                    Settings.CanShowY1ZeroLine = SelectedDataMode.CalculatedResultType ==
                                                 CalculatedResultType.RateData;
                }
                RaisePropertyChanged(() => SelectedDataMode);

                if (Settings != null)
                {
                    Settings.ExecuteClearY1(null);
                }

                if(SelectedDataMode.CalculatedResultType == CalculatedResultType.RateData)
                    EventAggregator.GetEvent<BaselineAvailableChangeEvent>()
                        .Publish(new BaselineAvailableChangeArgs(true, InstanceGuid));
                else
                    EventAggregator.GetEvent<BaselineAvailableChangeEvent>()
                        .Publish(new BaselineAvailableChangeArgs(false, InstanceGuid));
            }
        }

        #endregion

        #region Properties
        /// <summary>
        /// Exposes the options object through its interface. It is non-null from construction until
        /// Dispose.
        /// </summary>
        public IKineticChartOptionsViewModelBase Settings
        {
            get { return _optionsDialog; }
        }

        /// <summary>
        /// Always empty for this view.
        /// </summary>
        public string BarChartAxisTitle
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Notifies only on change. InitializeGraphOptions turns this flag and AllowY1Selection
        /// off.
        /// </summary>
        public bool AllowY2Selection
        {
            get { return _allowY2Selection; }
            set
            {
                if (_allowY2Selection != value)
                {
                    _allowY2Selection = value;
                    RaisePropertyChanged(() => AllowY2Selection);
                }
            }
        }

        public bool AllowY1Selection
        {
            get { return _allowY1Selection; }
            set
            {
                if (_allowY1Selection != value)
                {
                    _allowY1Selection = value;
                    RaisePropertyChanged(() => AllowY1Selection);
                }
            }
        }

        /// <summary>
        /// Name of the chosen second type, or of a fresh ECAR data type when nothing is selected.
        /// The same fallback is used wherever SelectedDataType is read for this view.
        /// </summary>
        public string SecondDataTypeName
        {
            get
            {
                if (SelectedDataType != null)
                    return SelectedDataType.Name;

                return new CalculationDataType { CalculationType = CalculationType.Ecar }.Name;
            }
        }

        public string SecondDataTypeDescription
        {
            get
            {
                if (SelectedDataType != null)
                    return SelectedDataType.Description;

                return new CalculationDataType { CalculationType = CalculationType.Ecar }.Description;
            }
        }

        /// <summary>
        /// Starts from the OCR description. When normalized, the last character, taken to be a
        /// closing parenthesis, becomes "/label)", so "Rate (u)" with label "N" gives "Rate (u/N)".
        /// The EndsWith check stops a second append. When a baseline is on and the data is not
        /// level data, the percentage label replaces the whole title.
        /// </summary>
        public string OcrTitle
        {
            get
            {
                var analyte = new CalculationDataType { CalculationType = CalculationType.Ocr };

                var title = analyte.Description;
                if (IsNormalized && !title.EndsWith(NormalizationLabel + ")"))
                    title = title.Substring(0, title.Length - 1) + "/" + NormalizationLabel + ")";

                if (BaselineState && SelectedDataMode.CalculatedResultType != CalculatedResultType.LevelData)
                    title = analyte.PercentageLabel;

                return title;
            }
        }

        /// <summary>
        /// Applies the same rules as OcrTitle to the second type's description, with ECAR supplying
        /// the percentage label when nothing is selected.
        /// </summary>
        public string EcarTitle
        {
            get
            {
                var title = SecondDataTypeDescription;
                if (IsNormalized && !title.EndsWith(NormalizationLabel + ")"))
                    title = title.Substring(0, title.Length - 1) + "/" + NormalizationLabel + ")";

                if (BaselineState && SelectedDataMode.CalculatedResultType != CalculatedResultType.LevelData)
                    title = SelectedDataType == null ? new CalculationDataType { CalculationType = CalculationType.Ecar }.PercentageLabel : SelectedDataType.PercentageLabel;

                return title;
            }
        }

        /// <summary>
        /// Combined title, also used as the OCR plate image title in GetImage.
        /// </summary>
        public string OcrVsEcarTitle
        {
            get
            {
                return OcrTitle + " vs. " + EcarTitle;
            }
        }

        public bool BarChartShowErrorBars { get; set; }


        #endregion

        #region Display


        /// <summary>
        /// Chart series are cleared before the base handles the new mode. Keys are group ordinals
        /// in group mode and channels in well mode, so old series would not match the new keys.
        /// </summary>
        protected override void DisplayModeChanged()
        {
            if (LineChartData != null)
                LineChartData.Clear();
            if (LineChartPrimarySeries != null)
                LineChartPrimarySeries.Clear();

            base.DisplayModeChanged();
        }

       


        
        #endregion

        
        #region Data

        #region eventhandlers

        /// <summary>
        /// Callback for both chart calculators. HandleException decides whether an error ends
        /// processing, and the call is re-posted to the UI thread when needed because the handlers
        /// change bound collections. OCR results go to the Y values and results of the current
        /// second type to the X values; any other type only reaches the source check. Series and
        /// axes are rebuilt only when the result's source type matches the current display mode.
        /// </summary>
        protected void OnChartData(ICalculatedData calculatedData, Exception exception)
        {
            if (HandleException(exception))
                return;

            if (NeedInvoke)
            {
                BeginInvoke(() => OnChartData(calculatedData, exception));
                return;
            }

            try
            {
                var data = calculatedData as CalculatedData;

                TraceHelper.WriteInfo("OnChartData; {0} {1} points", data.CalculationType, data.Count);
                if (data.CalculationType == CalculationType.Ocr)
                {
                    UpdateGroupData(data, false);
                }
                else if (data.CalculationType == (SelectedDataType == null ? CalculationType.Ecar : SelectedDataType.CalculationType))
                {
                    UpdateGroupData(data, true);
                }

                if (data.SourceType == SelectectedDisplayMode.SourceType)
                {
                    UpdateDisplaySeries();
                    UpdateAxes();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// First syncs the keys in LineChartData with the wells, then merges the values. A key
        /// whose wells are all excluded has every series with that key removed. Any other key gets
        /// one new WellGroupViewModel if absent, taking its selection from the GroupRateData entry
        /// whose group ordinal equals the key. Wells with no group are skipped, and a failing well
        /// is logged without stopping the loop.
        /// </summary>
        private void UpdateGroupData(ICalculatedData calculatedData, bool xValue)
        {
            TraceHelper.WriteInfo("UpdateGroupData; {0}", calculatedData.CalculationType);

            #region Remove unused groups
            try
            {
                var data = calculatedData as CalculatedData;
                lock (LockObject)
                {
                    foreach (var well in _wells)
                    {
                        try
                        {
                            if (well == null || well.Group == null)
                                continue;

                            // In group mode, wells of group 2 share key 2. In well mode, each well
                            // keys on its own channel.
                            var ordinal = SelectectedDisplayMode.SourceType == SourceType.Group
                                ? well.Group.Ordinal
                                : well.Channel;

                            //remove unused wells
                            if (SelectectedDisplayMode.SourceType == SourceType.Group &&
                                     _wells.Where(w => w.Group != null && w.Group.Ordinal == ordinal).ToList().All(w => w.IsExcluded) || SelectectedDisplayMode.SourceType != SourceType.Group &&
                                     _wells.Where(w => w.Channel == ordinal).ToList().All(w => w.IsExcluded))

                            {
                                // Reached when every well sharing the key is excluded. Because &&
                                // binds tighter than ||, the group test applies in group mode and
                                // the channel test otherwise. The current well always passes the
                                // filter, so All never runs on an empty list. For example, group 2
                                // with wells at channels 4 and 5, both excluded, loses its series.
                                if (LineChartData.Any(g => g.Key == ordinal))
                                {
                                    // Walks backwards so RemoveAt does not shift entries not yet
                                    // visited.
                                    for (var i = LineChartData.Count - 1; i >= 0; i--)
                                    {
                                        var group = LineChartData[i];
                                        if (group != null && group.Key == ordinal)
                                            LineChartData.RemoveAt(i);
                                    }
                                }
                            }
                            else
                            {
                                // An existing series keeps its points. Only keys without a series
                                // get a new one.
                                if (LineChartData.Any(g => g.Key == ordinal))
                                {
                                    continue;
                                }

                                var wellGroupViewModel = new WellGroupViewModel(Assay, well.Group)
                                {
                                    Key = ordinal,
                                    Tag = well.WellText,
                                    GroupName = well.Group.GroupName,
                                    GroupColor = well.Group.GroupColor
                                };

                                //Settingup IsSelected for wellgroupmodel.
                                var rateDataSource = GroupRateData.FirstOrDefault(g => g.WellGroup.Ordinal == ordinal);
                                if (rateDataSource != null)
                                {
                                    wellGroupViewModel.IsSelected = rateDataSource.IsSelected;
                                }

                                LineChartData.Add(wellGroupViewModel);
                            }
                        }
                        catch (Exception ex)
                        {
                            ExceptionHelper.HandleException(ex);
                        }
                    }
                }

                // The merge runs after the key list is settled and outside LockObject;
                // AddDataToGroup takes its own locks.
                AddDataToGroup(data, xValue);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            #endregion
        }

        /// <summary>
        /// For each series, every incoming point whose SeriesID equals the series key is matched to
        /// a stored point by SeriesID and MeasurementPeriod, and the stored point is created if
        /// absent. This way OCR and second-type results for the same period meet in one DataPoint.
        /// The incoming value is read from Data2, and xValue decides whether it lands in
        /// Data1/DataError1 or Data2/DataError2. For example, ECAR 40 and OCR 120 for period 3 give
        /// one point with Data1 40 and Data2 120, in either arrival order.
        /// </summary>
        private void AddDataToGroup(CalculatedData data, bool xValue)
        {
            TraceHelper.WriteInfo("AddDataToGroup; {0}", data.CalculationType);

            lock (_lock)
            {
                foreach (var group in LineChartData)
                {
                    foreach (var key in data.Keys)
                    {
                        // LockObject is taken inside _lock here. UpdateGroupData holds LockObject
                        // alone and releases it before calling this method.
                        lock (LockObject)
                        {
                            var points = data[key].Where(point => group.Key == point.SeriesID);
                            foreach (var point in points)
                            {
                                var groupData = group.Data.FirstOrDefault(p => p.SeriesID == point.SeriesID && p.MeasurementPeriod == point.MeasurementPeriod);

                                if (groupData == null)
                                {
                                    groupData = new DataPoint
                                    {
                                        SeriesID = point.SeriesID,
                                        MeasurementPeriod = point.MeasurementPeriod
                                    };

                                    group.Data.Add(groupData);
                                }

                                if (xValue)
                                {
                                    groupData.Data1 = point.Data2;
                                    groupData.DataError1 = point.DataError2;
                                }
                                else
                                {
                                    groupData.Data2 = point.Data2;
                                    groupData.DataError2 = point.DataError2;
                                }
                            }
                        }
                    }
                }

            }
        }

        
  

  



        /// <summary>
        /// Well-level callback with the same error and thread handling as OnChartData. The base
        /// turns the result into per-well points, which are stored in OcrRateData for OCR or in
        /// EcarRateData for the current second type.
        /// </summary>
        protected override void OnWellRateData(ICalculatedData calculatedData, Exception exception)
        {
            if (HandleException(exception))
                return;

            if (NeedInvoke)
            {
                BeginInvoke(() => OnWellRateData(calculatedData, exception));
                return;
            }

            try
            {
                var data = calculatedData as CalculatedData;

                var wellData = GetDataPointsFromWellData(data);

                if (data.CalculationType == CalculationType.Ocr)
                {
                    UpdateWellData(OcrRateData, wellData);
                }
                else if (data.CalculationType == (SelectedDataType == null ? CalculationType.Ecar : SelectedDataType.CalculationType))
                {
                    UpdateWellData(EcarRateData, wellData);
                }


            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }


        /// <summary>
        /// Needs a selected measurement. Copies the values at that measurement into the second-type
        /// wells from the base secondary collections, then into the OCR wells, tagging each with
        /// its analyte. It then refreshes the plotted series and axes.
        /// </summary>
        protected override void UpdateWellData()
        {
            if (SelectedMeasurement == null)
            {
                TraceHelper.WriteWarning("UpdateWellData; No measurement");
                return;
            }

            var ecarRateData = SecondaryWellRateData;
            var ecarWells = SecondaryWells;
            var analyte = SelectedDataType as CalculationDataType;
            if (analyte == null)
                analyte = new CalculationDataType { CalculationType = CalculationType.Ecar };

            UpdateWellData(ecarRateData, ecarWells, analyte);

            UpdateWellData(OcrRateData, OcrWells, new CalculationDataType { CalculationType = CalculationType.Ocr });


            UpdateDisplaySeries();
            TraceHelper.WriteInfo("UpdateWellData; Update Display Series");
            UpdateAxes();
        }

        /// <summary>
        /// Asks the CV calculator for OCR group SD and mean at the selected measurement.
        /// SelectedMeasurementNumber is one-based and MeasurementPeriod zero-based, so measurement
        /// 3 becomes period 2. Nothing happens until the view is initialized and the calculator
        /// exists.
        /// </summary>
        protected override void CalculateCvMeanValues()
        {
            try
            {
                if (IsInitialized && _cvCalculator != null)
                {
                    LoadCalculator(_cvCalculator, SourceType.Group, CalculationType.Ocr);
                    _cvCalculator.MeasurementPeriod = SelectedMeasurementNumber - 1;
                    _cvCalculator.CalculateCvMeanValues(OnCvMeanData);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Result entries map to GroupRateData by position: entry i gives Item1 as the SD and Item2
        /// as the mean of group i. Null entries and entries past the group count are skipped. The
        /// second-type CV request then starts on the second-type calculator, so the two requests
        /// run one after the other, and a null result ends the chain.
        /// </summary>
        private void OnCvMeanData(List<Tuple<double, double>> data)
        {
            if (data == null)
                return;

            if (NeedInvoke)
            {
                BeginInvoke(() => OnCvMeanData(data));
                return;
            }

            for (var i = 0; i < data.Count; i++)
            {
                if (data[i] != null && GroupRateData.Count > i)
                {
                    GroupRateData[i].GroupSD = data[i].Item1;
                    GroupRateData[i].GroupMean = data[i].Item2;
                }
            }

            LoadCalculator(_chartCalculatorEcar, SourceType.Group, SelectedDataType == null ? CalculationType.Ecar : SelectedDataType.CalculationType);
            _chartCalculatorEcar.MeasurementPeriod = SelectedMeasurementNumber - 1;
            _chartCalculatorEcar.CalculateCvMeanValues(OnCvMeanData2);
        }

        /// <summary>
        /// Uses the same positional mapping as OnCvMeanData to fill the second SD and mean fields
        /// of each group.
        /// </summary>
        private void OnCvMeanData2(List<Tuple<double, double>> data)
        {
            if (data == null)
                return;

            if (NeedInvoke)
            {
                BeginInvoke(() => OnCvMeanData2(data));
                return;
            }

            for (var i = 0; i < data.Count; i++)
            {
                if (data[i] != null && GroupRateData.Count > i)
                {
                    GroupRateData[i].GroupSD2 = data[i].Item1;
                    GroupRateData[i].GroupMean2 = data[i].Item2;
                }
            }
        }

        /// <summary>
        /// Builds the plotted series. Each LineChartData series gets a matching series by key
        /// holding exactly one point, copied from the stored point at position IndexPosition − 1.
        /// With IndexPosition 4 the fourth stored point is read, and only when at least four exist;
        /// otherwise the plotted point keeps its previous values. It runs on a ToList copy under
        /// _lock, then drops plotted series whose key has left LineChartData.
        /// </summary>
        private void UpdateDisplaySeries()
        {
            lock (this._lock)
            {
                foreach (var group in LineChartData.ToList())
                {
                    var lineGroup = LineChartPrimarySeries.FirstOrDefault(l => l.Key == group.Key);

                    if (lineGroup == null)
                    {
                        lineGroup = new WellGroupViewModel(Assay, group.WellGroup) { Key = group.Key, Tag = group.Tag };
                        LineChartPrimarySeries.Add(lineGroup);
                    }

                    // Reusing the first point keeps the same object, so each update changes it in
                    // place rather than adding points.
                    DataPoint point = lineGroup.Data.FirstOrDefault();
                    if (point == null)
                    {
                        point = new DataPoint();
                        lineGroup.Data.Add(point);
                    }

                    if (@group.Data.Count > SelectedMeasurement.IndexPosition - 1)
                    {
                        var groupData = group.Data[SelectedMeasurement.IndexPosition - 1];
                        if (groupData != null)
                        {
                            point.SeriesID = groupData.SeriesID;
                            point.MeasurementPeriod = groupData.MeasurementPeriod;

                            point.Data1 = groupData.Data1;
                            point.Data2 = groupData.Data2;
                            point.DataError1 = groupData.DataError1;
                            point.DataError2 = groupData.DataError2;
                        }
                    }
                }

                //remove unused groups
                for (var i = LineChartPrimarySeries.Count - 1; i >= 0; i--)
                {
                    var group = LineChartPrimarySeries[i];
                    if (group != null && LineChartData.All(d => d.Key != group.Key))
                    {
                        LineChartPrimarySeries.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// For each rate group, takes the point at the selected measurement's position and copies
        /// it to the well whose Channel equals its SeriesID. X comes from Data1, Y from Data2, and
        /// the Y error, validity, period and analyte are copied too. Groups with too few points, or
        /// with no matching well, are skipped.
        /// </summary>
        private void UpdateWellData(IEnumerable<IChartGroup> rateData, ObservableCollection<IWellViewModel> wells, CalculationDataType analyte)
        {
            foreach (var group in rateData)
            {
                if (group.Data.Count > SelectedMeasurement.IndexPosition - 1)
                {
                    var currentMeasurement = group.Data[SelectedMeasurement.IndexPosition - 1];

                    if (currentMeasurement != null)
                    {
                        var well = wells.FirstOrDefault(g => g.Channel == currentMeasurement.SeriesID);

                        if (well != null)
                        {
                            well.MeasurementPeriod = currentMeasurement.MeasurementPeriod;
                            well.X = currentMeasurement.Data1;
                            well.Y = currentMeasurement.Data2;
                            well.YError = currentMeasurement.DataError2;
                            well.Analyte = analyte.Analyte;
                            well.ValidData = currentMeasurement.Valid;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. Titles are rebuilt from the descriptions on every call, so the
        /// normalization suffix is added only once. Y1 names OCR and X names the second type; both
        /// end in "/label)" when normalized and are replaced by percentage labels when a baseline
        /// applies to non-level data. Automatic ranges come from the plotted series and stay as
        /// they were when it is empty.
        /// </summary>
        private void UpdateAxes()
        {
            if (NeedInvoke)
            {
                BeginInvoke(UpdateAxes);
                return;
            }

            
            Settings.Y1AxisTitle = new CalculationDataType { CalculationType = CalculationType.Ocr }.Description;
            Settings.XAxisTitle = SelectedDataType == null ? new CalculationDataType { CalculationType = CalculationType.Ecar }.Description : SelectedDataType.Description;

            Settings.DataName = SelectedDataType.Name + SelectedDataMode.Description;

            if (IsNormalized && !Settings.Y1AxisTitle.EndsWith(NormalizationLabel))
            {
                // Drops the last character, taken to be the closing parenthesis, and adds it back
                // after the label.
                var title = Settings.XAxisTitle.Substring(0, Settings.XAxisTitle.Length - 1);
                title = title + "/" + NormalizationLabel + ")";
                Settings.XAxisTitle = title;

                title = Settings.Y1AxisTitle.Substring(0, Settings.Y1AxisTitle.Length - 1);
                title = title + "/" + NormalizationLabel + ")";
                Settings.Y1AxisTitle = title;
            }

            if (BaselineState && SelectedDataMode.CalculatedResultType != CalculatedResultType.LevelData)
            {
                Settings.Y1AxisTitle = new CalculationDataType { CalculationType = CalculationType.Ocr }.PercentageLabel;
                Settings.XAxisTitle = SelectedDataType == null ? new CalculationDataType { CalculationType = CalculationType.Ecar }.PercentageLabel : SelectedDataType.PercentageLabel;
            }

            if (LineChartPrimarySeries.Count > 0)
            {
                var maxX = GetAutoMaxX(LineChartPrimarySeries);
                var minX = GetAutoMinX(LineChartPrimarySeries);

                // The minimum is rounded down and the maximum up, with each rounding helper given
                // the opposite bound.
                Settings.XAutoMin = minX.RoundFloor(maxX);
                Settings.XAutoMax = maxX.RoundCeiling(minX);

                var maxY1 = GetAutoMaxY(LineChartPrimarySeries);
                var minY1 = GetAutoMinY(LineChartPrimarySeries);

                Settings.Y1AutoMin = minY1.RoundFloor(maxY1);
                Settings.Y1AutoMax = maxY1.RoundCeiling(minY1);

                

            }

            // Each flag is inverted twice, so its value ends where it began. A setter that
            // notifies only on change still notifies for the new data.
            Settings.XErrorBars = !Settings.XErrorBars;
            Settings.XErrorBars = !Settings.XErrorBars;

            Settings.Y1ErrorBars = !Settings.Y1ErrorBars;
            Settings.Y1ErrorBars = !Settings.Y1ErrorBars;
        }
        #endregion

        #endregion

        #region Tools
        /// <summary>
        /// Clipboard copy, export and print each replace the argument with a report visual from
        /// GetOutput before calling the base.
        /// </summary>
        public override void ExecuteCopyToClipboard(object arg)
        {
            try
            {
                var outputHeader = GetOutput(arg);
                base.ExecuteCopyToClipboard(outputHeader);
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
                var outputHeader = GetOutput(arg);
                base.ExecuteExport(outputHeader);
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
                var outputHeader = GetOutput(arg);
                base.ExecutePrint(outputHeader);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        

        /// <summary>
        /// Asks for an .xlsx path and returns when none is given. Otherwise it writes one worksheet
        /// of the plotted points in Excel 2007 format, labelling X with the second type's
        /// description and Y with OcrTitle.
        /// </summary>
        public override void ExecuteExportGraphData(object arg)
        {
            try
            {
                var outputHeader = GetOutput(arg);

                TraceHelper.WriteInfo("ExecuteExportGraphData;");

                var filePath = DialogService.GetSaveFileName("Export to Excel", "Excel|*.xlsx", "", true);

                if (string.IsNullOrWhiteSpace(filePath))
                {
                    return;
                }

                var workbook1 = new Workbook();
                var sheet1 = workbook1.Worksheets.Add("Y1 Data");
                workbook1.SetCurrentFormat(WorkbookFormat.Excel2007);
                ExportData(sheet1, SelectedDataType.Description, OcrTitle, LineChartPrimarySeries);
                workbook1.Save(filePath);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// True when any available baseline point is marked as a baseline; false for a null or
        /// empty list.
        /// </summary>
        private bool IsBaseLined()
        {
            if (AvailableBaseLinePoints == null || AvailableBaseLinePoints.Count == 0)
                return false;

            for (var i = 0; i < AvailableBaseLinePoints.Count; i++)
            {
                if (AvailableBaseLinePoints[i].IsBaseline)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Writes label rows into merged A:B cells with values in column C. These cover the assay,
        /// run date, instrument and background correction, then optional normalization and baseline
        /// rows. It returns the first row after the header: 5 by default, 6 with normalization, 7
        /// with a baseline row. The baseline row is always row 6, so with a baseline but no
        /// normalization, row 5 stays empty and 7 is returned.
        /// </summary>
        private int GetExportHeader(Worksheet sheet)
        {
            var startPos = 5;
            try
            {
                #region Heading
                // MergedCellsRegions takes a zero-based first row, first column, last row and last
                // column, so (0,0,0,1) spans A1:B1.
                sheet.MergedCellsRegions.Add(0, 0, 0, 1);
                sheet.MergedCellsRegions.Add(1, 0, 1, 1);
                sheet.MergedCellsRegions.Add(2, 0, 2, 1);
                sheet.MergedCellsRegions.Add(3, 0, 3, 1);
                sheet.GetCell("A1").Value = "Assay";
                sheet.GetCell("A1").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A2").Value = "Run Date";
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
                    startPos = 6;
                }
                if (IsBaseLined())
                {
                    sheet.MergedCellsRegions.Add(5, 0, 5, 1);
                    sheet.GetCell("A6").Value = "Baseline";
                    sheet.GetCell("A6").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                    sheet.GetCell("C6").Value = "On";
                    startPos = 7;
                }

                sheet.GetCell("C1").Value = Assay.Name;
                // "g" gives the general short date and time. A run date with no value leaves the
                // cell empty.
                sheet.GetCell("C2").Value = Assay.LastRunOn.HasValue ? Assay.LastRunOn.GetValueOrDefault().ToString("g") : "";
                sheet.GetCell("C3").Value = Assay.InstrumentSerialNumber;
                sheet.GetCell("C4").Value = IsBackgroundCorrectionOn ? "On" : "Off";
                #endregion
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return startPos;
        }

        /// <summary>
        /// Lays out a table two rows below the header, with a source-type label in column 1 and one
        /// data row per series. Without error bars the header is one row holding the X and Y names
        /// in columns 2 and 3. With error bars each name sits in a merged two-column cell above a
        /// "Value" and error-type pair, giving columns 2 to 5. Values are written with five
        /// decimals.
        /// </summary>
        private void ExportData(Worksheet sheet, string xCalcType, string yCalcType, IEnumerable<IChartGroup> lineChartSeries)
        {
            var startPos = GetExportHeader(sheet);
            // For example, a header ending at row 5 puts the table header at row 7, and with error
            // bars the quantity names at row 6.
            startPos += 2;
            sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 1)).Value = LineChartSource.ToString();
            sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 1)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 1)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
            sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 1)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
            sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 1)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
            sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 1)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
            if (SelectedErrorCorrection != ErrorType.None)
            {
                // Merge indexes are zero-based, and each one is one below the GetCellID argument
                // used for the label written beneath.
                sheet.MergedCellsRegions.Add(startPos - 2, 1, startPos - 2, 2);

                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 2)).Value = xCalcType;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 2)).CellFormat.Font.Bold =
                    ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 2)).CellFormat.Alignment =
                    HorizontalCellAlignment.Center;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 2)).CellFormat.LeftBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 2)).CellFormat.BottomBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 2)).CellFormat.TopBorderStyle =
                    CellBorderLineStyle.Thin;


                // Column 3 of the upper row gets only borders, as the right half of the merged
                // name cell.
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 3)).CellFormat.RightBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 3)).CellFormat.BottomBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 3)).CellFormat.TopBorderStyle =
                    CellBorderLineStyle.Thin;


                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 2)).Value = "Value";
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 2)).CellFormat.Font.Bold =
                    ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 2)).CellFormat.Alignment =
                    HorizontalCellAlignment.Center;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 2)).CellFormat.LeftBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 2)).CellFormat.BottomBorderStyle =
                    CellBorderLineStyle.Thin;

                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 2)).CellFormat.RightBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 2)).CellFormat.TopBorderStyle =
                    CellBorderLineStyle.Thin;

                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 3)).Value = SelectedErrorCorrection.ToString();
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 3)).CellFormat.Font.Bold =
                    ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 3)).CellFormat.Alignment =
                    HorizontalCellAlignment.Center;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 3)).CellFormat.LeftBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 3)).CellFormat.BottomBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 3)).CellFormat.RightBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 3)).CellFormat.TopBorderStyle =
                    CellBorderLineStyle.Thin;

                sheet.MergedCellsRegions.Add(startPos - 2, 3, startPos - 2, 4);
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 4)).Value = yCalcType;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 4)).CellFormat.Font.Bold =
                    ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 4)).CellFormat.Alignment =
                    HorizontalCellAlignment.Center;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 4)).CellFormat.LeftBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 4)).CellFormat.BottomBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 4)).CellFormat.TopBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 5)).CellFormat.RightBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 5)).CellFormat.BottomBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos - 1, 5)).CellFormat.TopBorderStyle =
                    CellBorderLineStyle.Thin;

                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 4)).Value = "Value";
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 4)).CellFormat.Font.Bold =
                    ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 4)).CellFormat.Alignment =
                    HorizontalCellAlignment.Center;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 4)).CellFormat.LeftBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 4)).CellFormat.BottomBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 4)).CellFormat.RightBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 4)).CellFormat.TopBorderStyle =
                    CellBorderLineStyle.Thin;

                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 5)).Value = SelectedErrorCorrection.ToString();
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 5)).CellFormat.Font.Bold =
                    ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 5)).CellFormat.Alignment =
                    HorizontalCellAlignment.Center;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 5)).CellFormat.LeftBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 5)).CellFormat.BottomBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 5)).CellFormat.RightBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 5)).CellFormat.TopBorderStyle =
                    CellBorderLineStyle.Thin;
            }
            else

            {
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 2)).Value = xCalcType;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 2)).CellFormat.Font.Bold =
                    ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 2)).CellFormat.Alignment =
                    HorizontalCellAlignment.Center;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 2)).CellFormat.LeftBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 2)).CellFormat.BottomBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 2)).CellFormat.RightBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 2)).CellFormat.TopBorderStyle =
                    CellBorderLineStyle.Thin;

                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 3)).Value = yCalcType;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 3)).CellFormat.Font.Bold =
                    ExcelDefaultableBoolean.True;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 3)).CellFormat.Alignment =
                    HorizontalCellAlignment.Center;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 3)).CellFormat.LeftBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 3)).CellFormat.BottomBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 3)).CellFormat.RightBorderStyle =
                    CellBorderLineStyle.Thin;
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 3)).CellFormat.TopBorderStyle =
                    CellBorderLineStyle.Thin;
            }
            // Moves past the header row to the first data row.
            startPos++;

            //Export Data
            if (LineChartSource == SourceType.Well)
            {
                // In well mode, excluded series are skipped and rows are labelled with the well
                // Tag; group rows below use GroupName and include every series. Data[0] is the
                // single point UpdateDisplaySeries keeps in each plotted series, where Data1 is
                // the second type and Data2 is OCR.
                foreach (var data in lineChartSeries)
                {
                    int col = 2;
                    if (!data.IsExcluded)
                    {
                        sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 1)).Value = data.Tag;
                        sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 1)).CellFormat.LeftBorderStyle =
                            CellBorderLineStyle.Thin;
                        sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).Value = data.Data[0].Data1;
                        sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).CellFormat.FormatString = "0.00000";
                        sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).CellFormat.LeftBorderStyle =
                            CellBorderLineStyle.Thin;
                        col++;
                        if (SelectedErrorCorrection != ErrorType.None)
                        {
                            sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).Value = data.Data[0].DataError1;
                            sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).CellFormat.FormatString = "0.00000";
                            col++;
                        }

                        sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).Value = data.Data[0].Data2;
                        sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).CellFormat.FormatString = "0.00000";
                        sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).CellFormat.LeftBorderStyle =
                            CellBorderLineStyle.Thin;
                        col++;
                        if (SelectedErrorCorrection != ErrorType.None)
                        {
                            sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).Value = data.Data[0].DataError2;
                            sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).CellFormat.FormatString = "0.00000";
                            col++;
                        }

                        // A left border on the cell after the last value closes the table's right
                        // edge.
                        sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).CellFormat.LeftBorderStyle =
                            CellBorderLineStyle.Thin;
                        startPos++;
                    }
                }
            }
            else
            {
                foreach (var data in lineChartSeries)
                {
                    int col = 2;
                    sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 1)).Value = data.GroupName;
                    sheet.GetCell(ExcelExportHelper.GetCellID(startPos, 1)).CellFormat.LeftBorderStyle =
                        CellBorderLineStyle.Thin;
                    sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).Value = data.Data[0].Data1;
                    sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).CellFormat.FormatString = "0.00000";
                    sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).CellFormat.LeftBorderStyle =
                        CellBorderLineStyle.Thin;
                    col++;
                    if (SelectedErrorCorrection != ErrorType.None)
                    {
                        sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).Value = data.Data[0].DataError1;
                        sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).CellFormat.FormatString = "0.00000";                        
                        col++;
                    }
                    sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).Value = data.Data[0].Data2;
                    sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).CellFormat.FormatString = "0.00000";
                    sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).CellFormat.LeftBorderStyle =
                        CellBorderLineStyle.Thin;
                    col++;
                    if (SelectedErrorCorrection != ErrorType.None)
                    {
                        sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).Value = data.Data[0].DataError2;
                        sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).CellFormat.FormatString = "0.00000";                        
                        col++;
                    }
                    sheet.GetCell(ExcelExportHelper.GetCellID(startPos, col)).CellFormat.LeftBorderStyle =
                        CellBorderLineStyle.Thin;
                    startPos++;
                }
            }

            var cols = 3;
            //with error values the columns increase from 3 to 5
            if (SelectedErrorCorrection != ErrorType.None)
            {
                cols = 5;
            }
            // Columns is zero-based, so index i matches GetCellID column i + 1. The top border
            // drawn on the row after the last data row closes the bottom of the table.
            for (var i = 0; i < cols; i++)
            {


                sheet.Columns[i].SetWidth(130, WorksheetColumnWidthUnit.Pixel);
                sheet.GetCell(ExcelExportHelper.GetCellID(startPos, i + 1)).CellFormat.TopBorderStyle =
                    CellBorderLineStyle.Thin;
            }
        }

        /// <summary>
        /// Returns null when the argument is not a FrameworkElement. The header reads "OCR vs" plus
        /// the second type's name, then the assay, its run time and the selected measurement, with
        /// "Normalized" when normalization is on.
        /// </summary>
        private Visual GetOutput(object arg)
        {
                var element = arg as FrameworkElement;
                if (element == null)
                    return null;

            OutputHeader outputHeader = new OutputHeader
            {
                Title = string.Format("{0}", $"OCR vs {(SelectedDataType == null ? new CalculationDataType { CalculationType = CalculationType.Ecar }.Name : SelectedDataType.Name)}"),
                Subtitle = Assay.Name,
                Trititle = Assay.LastRunOn?.ToString("G") ?? "",
                Quadtitle = "Measurement: " + SelectedMeasurement.IndexPosition + (IsNormalized ? " Normalized" : "")
            };

                // Every GroupRateData entry gets OCR and ECAR detail labels and has its Data
                // cleared. Entries with a plotted series then receive one empty point.
                foreach (var item in GroupRateData)
                {
                    item.MeasurementDetails1Label = "OCR";
                    item.MeasurementDetails2Label = "ECAR";
                    item.Data.Clear();
                    if (LineChartPrimarySeries.Any(g => g.Key == item.Key))
                    {
                        item.Data.Add(new DataPoint());
                    }
                }


                // The legend binds to this view model and shows measurement details only when the
                // group settings ask for them.
                var groupLegend = new GroupLegend { DataContext = this };
                if (GroupSettings != null && GroupSettings.ShowMeasurmentDetails)
                {
                    groupLegend.ShowMeasurements();
                    groupLegend.ShowSecondLine();
                }

                // When the element is the group list itself, a new legend of the same width is
                // printed in its place and none is added beside it. The empty Invoke at Loaded
                // priority first lets queued dispatcher work of higher priority run. Measure with
                // unbounded size and Arrange at the desired size then lay out the new legend
                // before it is rendered.
                if (element.Name == "mironoGroupList")
                {
                    groupLegend.Width = element.ActualWidth;
                    element = groupLegend;
                    groupLegend = null;

                    element.Dispatcher.Invoke(DispatcherPriority.Loaded, new Action(delegate { }));
                    element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    element.Arrange(new Rect(element.DesiredSize));
                }

                return ReportService.GetSinglePageReportVisual(element, outputHeader, groupLegend);
            }

        public override void UpdateCommands()
        {
            base.UpdateCommands();
        }
        #endregion

        #region Mouse events
        /// <summary>
        /// Each mouse command is always executable, and each handler logs its own exceptions.
        /// </summary>
        public RelayCommand OnMouseDownCommand { get; private set; }
        public virtual bool CanOnMouseDown(object arg) { return true; }
        /// <summary>
        /// A group argument toggles that group. Anything else is cast to WellViewModel, giving null
        /// for other types, and passed to the base ToggleWellSelection.
        /// </summary>
        public virtual void ExecuteOnMouseDown(object arg)
        {
            try
            {
                WellGroupViewModel group = arg as WellGroupViewModel;
                if (group != null)
                {
                    ToggelGroupSelection(group);
                }
                else
                {
                    WellViewModel well = arg as WellViewModel;
                    ToggleWellSelection(well);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand OnMouseEnterCommand { get; private set; }
        public virtual bool CanOnMouseEnter(object arg) { return true; }
        /// <summary>
        /// Enter and leave set hover on a group's member wells; other arguments are ignored.
        /// </summary>
        public virtual void ExecuteOnMouseEnter(object arg)
        {
            try
            {
                WellGroupViewModel group = arg as WellGroupViewModel;
                if (group != null)
                {
                    HighlightWell(group, true);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand OnMouseLeaveCommand { get; private set; }
        public virtual bool CanOnMouseLeave(object arg) { return true; }
        public virtual void ExecuteOnMouseLeave(object arg)
        {
            try
            {
                WellGroupViewModel group = arg as WellGroupViewModel;
                if (group != null)
                {
                    HighlightWell(group, false);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand OnMouseDoubleClickCommand { get; private set; }
        public virtual bool CanOnMouseDoubleClick(object arg) { return true; }
        /// <summary>
        /// A double-click on a group toggles its visibility.
        /// </summary>
        public virtual void ExecuteOnMouseDoubleClick(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteOnMouseDoubleClick;");

                WellGroupViewModel group = arg as WellGroupViewModel;
                if (group != null)
                {
                    ToggleGroupVisibility(group);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Only the trace call is inside the try, so an exception from the base call reaches the
        /// caller.
        /// </summary>
        public override void ToggleGroupVisibility(IChartGroup wellGroupViewModel)
        {
            base.ToggleGroupVisibility(wellGroupViewModel);
            try
            {
                TraceHelper.WriteInfo("ToggleGroupVisibility;");
            }
            catch (Exception ex)
            {

                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region Well Events

        /// <summary>
        /// After the base, the exclusion is copied to the entries with the same channel in both
        /// well lists. Null lists, as after Dispose, are skipped.
        /// </summary>
        public override void WellExclusion(int channel, bool onOff)
        {
            base.WellExclusion(channel, onOff);
            if (OcrWells != null)
            {
                foreach (var ocrWell in OcrWells.Where(well => well.Channel == channel))
                {
                    ocrWell.IsExcluded = onOff;
                }
            }
            if (EcarWells != null)
            {
                foreach (var ecarWell in EcarWells.Where(well => well.Channel == channel))
                {
                    ecarWell.IsExcluded = onOff;
                }
            }
        }

        /// <summary>
        /// Sets hover on series whose key equals the channel, then on wells of that channel in both
        /// lists. For OCR wells it also highlights the group of the entry at index channel, passing
        /// includeWells false so that GroupHighlight leaves the well lists alone.
        /// </summary>
        public override void WellHighlight(int channel, bool onOff)
        {
            base.WellHighlight(channel, onOff);

            foreach (var group in LineChartData.Where(c => c.Key == channel))
            {
                group.IsHover = onOff;
            }

            if (OcrWells != null && OcrWells.Select(well => well.Channel).ToList().Contains(channel))
            {
                foreach (var well in OcrWells.Where(well => well.Channel == channel))
                {
                    well.IsHover = onOff;
                    if (OcrWells[channel].Group != null)
                    {
                        GroupHighlight(OcrWells[channel].Group.Ordinal, onOff, false);
                    }
                }
            }
            if (EcarWells != null && EcarWells.Select(well => well.Channel).ToList().Contains(channel))
            {
                foreach (var well in EcarWells.Where(well => well.Channel == channel))
                {
                    well.IsHover = onOff;
                }
            }
        }

        /// <summary>
        /// Follows the same pattern for selection. The base Wells entry at index channel supplies
        /// the group passed to GroupSelection, guarded by a count check, and includeWells false
        /// leaves that group's other wells in these lists unchanged.
        /// </summary>
        public override void WellSelection(int channel, bool onOff)
        {
            base.WellSelection(channel, onOff);

            if (OcrWells != null)
            {
                foreach (var well in OcrWells.Where(well => well.Channel == channel))
                {
                    well.IsSelected = onOff;
                    if (OcrWells[channel].Group != null)
                    {
                        GroupHighlight(OcrWells[channel].Group.Ordinal, onOff, false);
                    }
                }
            }

            if (EcarWells != null)
            {
                foreach (var well in EcarWells.Where(well => well.Channel == channel))
                {
                    well.IsSelected = onOff;
                }
            }
            if (Wells.Count > channel && Wells[channel].Group != null)
            {
                GroupSelection(Wells[channel].Group.Ordinal, onOff, false);
                
            }
        }

        /// <summary>
        /// Replaces the entry at WellIndex in each populated list with a fresh WellViewModel for
        /// the plate well. The new entry is unselected, excluded when the new ordinal is -1, keeps
        /// the previous ordinal and copies the analyte and quality of each calibration entry.
        /// Replacing at the same index keeps list order equal to plate order, which SetFlag relies
        /// on. RemoveAt followed by Insert raises remove and add notifications for the bound lists.
        /// </summary>
        public override void ChangeWellGroupAssignement(int PreviousGroupOrdinal, int NewGroupOrdinal, int WellIndex)
        {
            base.ChangeWellGroupAssignement(PreviousGroupOrdinal, NewGroupOrdinal, WellIndex);

            TraceHelper.WriteInfo("ChangeWellGroupAssignement;");


            if (OcrWells != null && OcrWells.Count != 0)
            {
                var replacewell = new WellViewModel(Assay, Assay.Plate.Wells[WellIndex], WellDisplayMode);
                replacewell.IsSelected = false;
                if (NewGroupOrdinal == -1)
                {
                    replacewell.IsExcluded = true;
                }
                else
                {
                    replacewell.IsExcluded = false;
                }
                replacewell.PreviousGroupOrdinal = PreviousGroupOrdinal;
                //Get the calibration data from the input
                for (int i = 0; i < OcrWells[WellIndex].CalibrationData.Count; i++)
                {
                    replacewell.CalibrationData.Add(new AnalyteCalibrationData { Analyte = OcrWells[WellIndex].CalibrationData[i].Analyte, Quality = OcrWells[WellIndex].CalibrationData[i].Quality });
                }

                OcrWells.RemoveAt(WellIndex);
                OcrWells.Insert(WellIndex, replacewell);
            }
            //Repeat for ECAR
            if (EcarWells != null && EcarWells.Count != 0)
            {
                var replacewell = new WellViewModel(Assay, Assay.Plate.Wells[WellIndex], WellDisplayMode);
                replacewell.IsSelected = false;
                if (NewGroupOrdinal == -1)
                {
                    replacewell.IsExcluded = true;
                }
                else
                {
                    replacewell.IsExcluded = false;
                }
                replacewell.PreviousGroupOrdinal = PreviousGroupOrdinal;
                //Get the calibration data from the input
                for (int i = 0; i < EcarWells[WellIndex].CalibrationData.Count; i++)
                {
                    replacewell.CalibrationData.Add(new AnalyteCalibrationData { Analyte = EcarWells[WellIndex].CalibrationData[i].Analyte, Quality = EcarWells[WellIndex].CalibrationData[i].Quality });
                }
                EcarWells.RemoveAt(WellIndex);
                EcarWells.Insert(WellIndex, replacewell);
            }
        }

        #endregion

        #region Group Events
        /// <summary>
        /// In group mode, series keyed by the ordinal follow the selection. In well mode, plotted
        /// series follow when their WellGroup has that ordinal and includeWells is true.
        /// </summary>
        public override void GroupSelection(int ordinal, bool onOff, bool includeWells = true)
        {
            try
            {
                // The base is passed includeWells as given. The parameter also controls the OCR
                // and ECAR well lists and the well-mode series below.
                base.GroupSelection(ordinal, onOff, includeWells);

                if (LineChartSource == SourceType.Group)
                {
                    foreach (var group in LineChartData.Where(c => c.Key == ordinal))
                    {
                        group.IsSelected = onOff;
                    }
                }
                if (includeWells)
                {
                    foreach (var well in OcrWells.Where(w => w.Group != null && w.Group.Ordinal == ordinal))
                    {
                        well.IsSelected = onOff;
                    }
                    foreach (var well in EcarWells.Where(w => w.Group != null && w.Group.Ordinal == ordinal))
                    {
                        well.IsSelected = onOff;
                    }
                }

                if (LineChartSource == SourceType.Group)
                {
                    foreach (var group in LineChartPrimarySeries.Where(chartGroup => chartGroup.Key == ordinal))
                    {
                        group.IsSelected = onOff;
                    }
                }
                else if (includeWells)
                {
                    foreach (var group in LineChartPrimarySeries.Where(chartGroup => chartGroup.WellGroup != null && chartGroup.WellGroup.Ordinal == ordinal))
                    {
                        group.IsSelected = onOff;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Mirrors GroupSelection, setting hover instead of selection.
        /// </summary>
        public override void GroupHighlight(int ordinal, bool onOff, bool includeWells = true)
        {
            try
            {
                base.GroupHighlight(ordinal, onOff, includeWells);

                if (LineChartSource == SourceType.Group)
                {
                    foreach (var group in LineChartData.Where(c => c.Key == ordinal))
                    {
                        group.IsHover = onOff;
                    }
                }

                if (includeWells)
                {
                    foreach (var well in OcrWells.Where(w => w.Group != null && w.Group.Ordinal == ordinal))
                    {
                        well.IsHover = onOff;
                    }
                    foreach (var well in EcarWells.Where(w => w.Group != null && w.Group.Ordinal == ordinal))
                    {
                        well.IsHover = onOff;
                    }
                }

                if (LineChartSource == SourceType.Group)
                {
                    foreach (var group in LineChartPrimarySeries.Where(chartGroup => chartGroup.Key == ordinal))
                    {
                        group.IsHover = onOff;
                    }
                }
                else if (includeWells)
                {
                    foreach (var group in LineChartPrimarySeries.Where(chartGroup => chartGroup.WellGroup != null && chartGroup.WellGroup.Ordinal == ordinal))
                    {
                        group.IsHover = onOff;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }


        public double MeasurementStart { get; private set; }

        public double MeasurementEnd { get; private set; }

        public ObservableCollection<ICalculationDataType> AvailableY2DataTypes { get; private set; }

        public ICalculationDataType SelectedAnalyteY2 { get; set; }

        public DisplayMode SelectectedBarChartDisplayMode { get; set; }





        #endregion

        #region WELL REPORT
        /// <summary>
        /// Builds a document from the embedded template, with GetImage and GetProperty as
        /// callbacks, and publishes the bytes with the assay Guid as a NewSummaryDataEvent.
        /// </summary>
        protected override void Publish()
        {
            try
            {
                byte[] template = DocxHelper.CreateReport(
                    Resources.ocrvsecar,
                    GetImage,
                    GetProperty);

                SummaryData data = new SummaryData
                {
                    AssayId = Assay.Guid,
                    Page = template
                };
                EventAggregator.GetEvent<NewSummaryDataEvent>().Publish(data);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }


        /// <summary>
        /// Renders a named image as JPEG bytes at the requested size; an unknown name returns null.
        /// The chart export reads this view model's properties by the names passed, and the
        /// measurement bar is switched off before the chart is rendered.
        /// </summary>
        protected override byte[] GetImage(string name, int width, int height)
        {
            byte[] image = null;
            switch (name)
            {
                case "kinetic":
                    Settings.ShowMeasurementBar = false;
                    image = XfeHelper.GetJpgFromImage(XfeLineChart.Export(this, width, height, "LineChartPrimarySeries", "LineChartSecondarySeries", "Settings", "Y1ValueMarkers", "Y2ValueMarkers", "", ""));
                    break;
                case "group":
                    image = XfeHelper.GetJpgFromImage(MironoGroupList.Export(this, width, height, true, true));
                    break;
                case "ocrplate":
                    image = XfeHelper.GetJpgFromImage(XfePlateGrid.Export(this, "OcrWells", OcrVsEcarTitle, width, height));
                    break;
                case "ecarplate":
                    image = XfeHelper.GetJpgFromImage(XfePlateGrid.Export(this, "EcarWells", EcarTitle, width, height));
                    break;
            }
            return image;
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Copies view state into an OcrVEcar for saving. This covers the name, tab index,
        /// measurement, group-list detail flag, and correction and normalization settings. It also
        /// copies baseline positions, ordinals of selected groups, and channels of OCR wells that
        /// have a group and are not excluded. Each list is cleared before filling, so the snapshot
        /// holds only the values added here.
        /// </summary>
        private static OcrVEcar GetOcrVEcar(int index, OcrVsEcarViewModel view)
        {
            OcrVEcar data = new OcrVEcar
            {
                Name = view.Name,
                TabIndex = index,
                SelectedMeasurementPeriod = view.SelectedMeasurementNumber,
                GroupList = { ShowDetails = view.GroupSettings.ShowMeasurmentDetails },
                BackgroundCorrection = view.IsBackgroundCorrectionOn,
                ErrorCorrection = view.SelectedErrorCorrection,
                IsNormalized = view.IsNormalized
            };

            data.BaseLine.Clear();
            foreach (var baseline in view.AvailableBaseLinePoints.Where(baseline => baseline.IsBaseline))
            {
                data.BaseLine.Add(baseline.IndexPosition);
            }

            data.VisibleGroups.Clear();
            data.SelectedGroups.Clear();

            foreach (var groupRate in view.GroupRateData)
            {
                if (groupRate.IsSelected)
                {
                    data.SelectedGroups.Add(groupRate.WellGroup.Ordinal);
                }
            }

            //Adding Ocr data for statistics
            data.WellsInCalculations.Clear();
            data.WellsInCalculations.AddRange(view.OcrWells.Where(well => well.Group != null && !well.IsExcluded).Select(well => well.Channel));


            return data;
        }
        #endregion

        /// <summary>
        /// Explicit interface members forward to the base properties, so the interface reads and
        /// writes the same selection as the view.
        /// </summary>
        List<DisplayMode> IChartViewVisualization.AvailableDisplayModes => AvailableDisplayModes;

		ObservableCollection<ICalculationDataType> IChartViewVisualization.AvailableDataTypes => AvailableDataTypes;

		ICalculationDataType IChartViewVisualization.SelectedDataType
		{
			get
			{
				return SelectedDataType;
			}
			set
			{
				SelectedDataType = value;
			}
		}
	}
}
