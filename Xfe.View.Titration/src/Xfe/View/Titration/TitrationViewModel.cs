/*
 * Runs a titration analysis view. It loads kinetic Y1 and optional Y2 series through two separate
 * calculators, builds bar chart values for the selected measurement, and turns group series into
 * dose-response data per compound for a second chart. Calculator results arrive through callbacks
 * that move to the UI thread and then flow into UpdateLineChartPrimaryData, which rebuilds the
 * dose data, the axes and the set of displayed lines. Two option objects hold axis, zero-line and
 * point-to-point state and report changes back through property-changed handlers. Selection, hover
 * and exclusion are mirrored across lines, bars and compounds, shared through the event
 * aggregator, and exported to Excel sheets or report visuals.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Infragistics.Controls.Charts;
using Infragistics.Windows.DataPresenter.ExcelExporter;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Curve;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Titration;
using MIRONO.Client.Domain.Controls;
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
using MIRONO.Presentation.Controls.BarChart;
using MIRONO.Presentation.Controls.GroupList;
using MIRONO.Presentation.Controls.LineChart;
using MIRONO.Presentation.Controls.Output;
using MIRONO.Presentation.Controls.WellMap;
using Xfe.View.AnalyzeBase;
using Xfe.View.AnalyzeBase.ViewModel;
using Xfe.View.Base.ViewModel;
using Xfe.View.Titration.Properties;

namespace Xfe.View.Titration
{
    /// <summary>
    /// The NonShared creation policy gives every import its own instance, so series, option
    /// dialogs, markers and calculators belong to one view only. The static lock below is the only
    /// state shared between instances.
    /// </summary>
    [Export(typeof(TitrationViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class TitrationViewModel : AnalyzeBaseViewModel, IChartTitrationViewVisualization, IChartViewVisualization
    {
        #region variables

        /// <summary>
        ///     A handle to the event aggregator, used for publishing and subscribing to application events.
        /// </summary>
        protected IEventAggregator EventAggregator => _eventAggregator ?? (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>());

        /// <summary>
        /// The Normalized Units
        /// </summary>
        public string NormalizedUnit = string.Empty;

        /// <summary>
        ///     Calculation Service for Y2 chart axis.
        /// </summary>
        private ICalculationParameter _y2CalculationService;

        /// <summary>
        ///     Calculation Service for Y1 chart axis.
        /// </summary>
        private ICalculationParameter _y1CalculationService;

        /// <summary>
        ///     A handle to the chart options dialog.
        /// </summary>
        private KineticChartOptionsViewModelBase _optionsDialog;

        /// <summary>
        ///     A handle to the chart options dialog.
        /// </summary>
        private KineticChartOptionsViewModelBase _doseOptionsDialog;

        /// <summary>
        /// titrate pretreatments
        /// </summary>
        public ObservableCollection<TitratePretreatment> TitratePretreatments;

        /// <summary>
        /// titrate injections
        /// </summary>
        public ObservableCollection<TitrateInjection> TitrateInjections;

        /// <summary>
        /// DoseResponseMeasurements
        /// </summary>
        public ObservableCollection<DoseResponseMeasurement> DoseResponseMeasurements;

        /// <summary>
        /// The titration units
        /// </summary>
        public List<string> TitrateUnits;

        /// <summary>
        /// Static, so one lock object serializes UpdateLineChartPrimaryData and
        /// LoadDoseResponseGraphSeries across every instance of this view model.
        /// LoadDoseResponseGraphSeries is called while UpdateLineChartPrimaryData already holds the
        /// lock. C# lock is reentrant on the same thread, so this nesting does not block.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Backing field for the EventAggregator property. It stays null until that property is
        /// first read, and then it holds the aggregator resolved from the service locator.
        /// </summary>
        private IEventAggregator _eventAggregator;
        private ObservableCollection<IWellViewModel> _graphWells;
        /// <summary>
        /// Backing field for the bar chart display mode. Its setter clears and rebuilds
        /// BarChartData, because bars are keyed by group ordinal in group mode and by well channel
        /// in well mode.
        /// </summary>
        private DisplayMode _selectectedBarChartDisplayMode;
        /// <summary>
        /// Records which kind of series the line charts currently hold. Refresh resets it to Group
        /// whenever it differs from the selected display mode. UpdateLineChartPrimaryData ignores
        /// any result whose source differs from this value.
        /// </summary>
        private SourceType _lineChartSource;
        /// <summary>
        /// Holds the two data modes built in the constructor: DataValue first, then Normalized.
        /// </summary>
        private ObservableCollection<DataMode> _availableDataModes;
        /// <summary>
        /// The constructor assigns this field directly rather than through SelectedDataMode. The
        /// setter would call Refresh and publish a baseline event before the view is initialized.
        /// </summary>
        private DataMode _selectedDataMode;
        /// <summary>
        /// Y2 point-to-point flag, copied from whichever options dialog changed it last. LoadY2Data
        /// passes it to the Y2 calculator only when baseline points are available.
        /// </summary>
        private bool _y2PointToPoint;
        private int _minMeasurement;
        private int _maxMeasurement;
        /// <summary>
        /// Backing field for AllowY2Selection. The constructor sets it to true.
        /// </summary>
        private bool _allowY2Selection;
        /// <summary>
        /// Minor interval for the dose X axis. UpdateDoseAxis copies XMajor here on a logarithmic
        /// axis and sets 0 otherwise.
        /// </summary>
        private double _xMinor;
        /// <summary>
        /// Selected Y2 analyte. It stays null until InitializeView picks the first
        /// AvailableY2DataTypes entry, which is the None type, so no Y2 data loads by default.
        /// </summary>
        private ICalculationDataType _selectedAnalyteY2;
        /// <summary>
        /// Backing field for HideGroupDetails. Only its property reads and writes it.
        /// </summary>
        private bool _hideGroupDetails;
        /// <summary>
        /// Upper end of the bar chart value axis. GetBarChartMax sets it to the largest visible
        /// value plus its error.
        /// </summary>
        private double _barChartAxisScale;
        /// <summary>
        /// Error bar flag for the bar chart. UpdateBarChartGroupData flips and restores it to force
        /// two change notifications.
        /// </summary>
        private bool _barChartShowErrorBars;

        #endregion variables

        #region constructor, initialization and dispose methods

        /// <summary>
        ///     Initializes a new instance of the <see cref="TitrationViewModel" /> class.
        /// </summary>
        public TitrationViewModel()
        {
            // Set first through the property, so the Y2 picker is enabled as soon as the view
            // binds.
            AllowY2Selection = true;

            TraceHelper.WriteDebug("Constructor;");
            // A fresh identity for this instance. SelectedDataMode sends it in
            // BaselineAvailableChangeArgs so receivers can tell which view changed its baseline
            // availability.
            InstanceGuid = Guid.NewGuid();
            // Group is the starting source. Refresh compares it with the selected display mode and
            // clears the series when they differ.
            LineChartSource = SourceType.Group;
            // Primary series hold every Y1 line. The display series holds only the group lines
            // that are shown and selected, and it is the one exported and rendered in reports.
            LineChartPrimarySeries = new ObservableCollection<IChartGroup>();
            LineChartSecondarySeries = new ObservableCollection<IChartGroup>();
            LineChartDoseResponseSeries = new ObservableCollection<ScatterLineSeries>();
            LineChartPrimaryDisplaySeries = new ObservableCollection<IChartGroup>();
            // Remembers the group ordinals whose lines should be shown. ResyncTitratesLineChart
            // re-adds their lines after CollectDoseResponseData clears the display series.
            DisplayGrpOrdinals = new List<int>();
            TitrateCompounds = new ObservableCollection<TitrateCompound>();
            DoseResponseMeasurements = new ObservableCollection<DoseResponseMeasurement>();
            TitrateUnits = new List<string>();
            // BarChartData must exist before the bar display mode is assigned below. That setter
            // clears this collection and calls UpdateBarChartData.
            BarChartData = new ObservableCollection<IXfeBarChartData>();
            // The zero-line markers for the kinetic Y1 axis, the dose Y1 axis and the kinetic Y2
            // axis. Each holds at most one 0 while its zero line is on.
            Y1ValueMarkers = new ObservableCollection<double>();
            DoseY1ValueMarkers = new ObservableCollection<double>();
            Y2ValueMarkers = new ObservableCollection<double>();
            // Y2 choices. None at index 0 is the default that InitializeView picks, and Refresh
            // skips Y2 loading while None is selected.
            AvailableY2DataTypes = new ObservableCollection<ICalculationDataType>
            {
                new CalculationDataType
                {
                    // The None entry lets the user hide Y2. The SelectedAnalyteY2 setter rejects
                    // null, so choosing this entry is the only way to turn Y2 off.
                    CalculationType = CalculationType.None,
                    IsAvailable = true
                },
                new CalculationDataType
                {
                    CalculationType = CalculationType.Rate,
                    IsAvailable = true
                },
                new CalculationDataType
                {
                    CalculationType = CalculationType.RelativeFR,
                    IsAvailable = true
                },
                new CalculationDataType
                {
                    CalculationType = CalculationType.Level,
                    IsAvailable = true
                },
                new CalculationDataType
                {
                    CalculationType = CalculationType.RelativeFluorescenceUnits,
                    IsAvailable = true
                }
            };
            // Two independent option sets. This one backs Settings for the kinetic chart, and the
            // next backs DoseSettings for the dose-response chart. Both write to the shared
            // IsPointToPoint and Y2PointToPoint flags through their property-changed handlers.
            _optionsDialog = new KineticChartOptionsViewModelBase();
            // ViewType is the window interface this option set uses for the kinetic compound
            // graph.
            _optionsDialog.ViewType = typeof(ICompoundGraphOptionsWindow);

            _doseOptionsDialog = new KineticChartOptionsViewModelBase();
            _doseOptionsDialog.ViewType = typeof(IDoseGraphOptionsWindow);
            // The dose chart starts with a logarithmic X axis. UpdateDoseAxis uses XMajor as
            // XMinor only in this mode and also sets the logarithmic bounds.
            _doseOptionsDialog.XAxisType = NumericScaleMode.Logarithmic;

            // Goes through the setter, which clears BarChartData and calls UpdateBarChartData.
            // That call returns early while no measurement is selected, so no bars exist yet.
            SelectectedBarChartDisplayMode = AvailableDisplayModes[0];

            // DataValue comes first, so raw values are the default. Choosing Normalized makes
            // Refresh request the level type that ConvertRateToLevel gives for the selected Y1
            // type.
            AvailableDataModes = new ObservableCollection<DataMode>
            {
                new DataMode
                {
                    CalculatedResultType = CalculatedResultType.DataValue
                },
                new DataMode
                {
                    CalculatedResultType = CalculatedResultType.Normalized
                }
            };

            _selectedDataMode = AvailableDataModes[0];

            // Each command pairs an Execute method with a Can method. All Can methods except
            // CanClearAllSelections return true.
            OnMouseDownCommand = new RelayCommand(ExecuteOnMouseDown, CanOnMouseDown);
            OnMouseEnterCommand = new RelayCommand(ExecuteOnMouseEnter, CanOnMouseEnter);
            OnMouseLeaveCommand = new RelayCommand(ExecuteOnMouseLeave, CanOnMouseLeave);
            OnMouseDoubleClickCommand = new RelayCommand(ExecuteOnMouseDoubleClick, CanOnMouseDoubleClick);
            ClearAllSelectionsCommand = new RelayCommand(ExecuteClearAllSelections, CanClearAllSelections);
            ExportDoseGraphDataCommand = new RelayCommand(ExecuteExportDoseGraphData, CanExportDoseGraphData);

            // Replaces the base class list so Y1 offers only Rate and RelativeFR. InitializeView
            // picks index 0, Rate, when nothing is selected yet.
            AvailableDataTypes.Clear();
            AvailableDataTypes.Add(new CalculationDataType { CalculationType = CalculationType.Rate });
            AvailableDataTypes.Add(new CalculationDataType { CalculationType = CalculationType.RelativeFR });
            // List of wells for graphs. Nothing else in this class reads or writes it.
            _graphWells = new ObservableCollection<IWellViewModel>();
        }

        /// <summary>
        ///     Initializes the view data values.
        /// </summary>
        /// <param name="normaliztionValues">The normalization values.</param>>
        /// <param name="normalizationLabel">The normalization label.</param>
        /// <param name="normalizationFactor">The normalization factor.</param>
        public override void InitializeView(List<double> normaliztionValues, string normalizationLabel,
            double normalizationFactor)
        {
            // The flags are copied from the kinetic options before any load, so the first
            // calculator requests use the saved point-to-point choices.
            this._isPointToPoint = _optionsDialog.Y1PointToPoint;
            this._y2PointToPoint = _optionsDialog.Y2PointToPoint;

            // Defaults are applied only when nothing is selected yet: Y1 becomes Rate and Y2
            // becomes None. A selection made before InitializeView is kept.
            if (_selectedDataType == null)
            {
                _selectedDataType = AvailableDataTypes[0];
            }

            if (_selectedAnalyteY2 == null)
            {
                _selectedAnalyteY2 = AvailableY2DataTypes[0];
            }

            // The order matters. Both option setups read Assay.Name and the selected types set
            // above, so Assay must already be set. ReadTitrationData runs after base
            // initialization and fills TitrateCompounds, which the dose axis and dose data read.
            InitializeGraphOptions();
            InitializeDoseOptions();
            UpdateMeasurements();
            base.InitializeView(normaliztionValues, normalizationLabel, normalizationFactor);
            ReadTitrationData();
        }

        /// <summary>
        ///     Initialize for Events
        /// </summary>
        protected override void InitializeEvents()
        {
            try
            {
                // The base subscriptions come first. This method only adds the two events handled
                // here.
                base.InitializeEvents();

                // With keepSubscriberReferenceAlive true, Prism holds a strong reference to these
                // handlers, which keeps this instance alive until Dispose unsubscribes them.
                bool keepSubscriberReferenceAlive = true;
                EventAggregator.GetEvent<MeasureNumberChangeEvent>()
                    .Subscribe(OnMeasureNumberChanged, keepSubscriberReferenceAlive);
                EventAggregator.GetEvent<CompoundStateEvent>().Subscribe(OnCompoundStateEventChanged, keepSubscriberReferenceAlive);
            }
            catch (Exception ex)
            {
                // Any subscription failure goes to ExceptionHelper instead of propagating, so a
                // view can finish initializing with its events unsubscribed.
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        ///     Disposes this instance.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                // Dispose releases the calculators, series, markers, lists and dialogs in turn and
                // sets each field to null. After this, no method that touches series, markers,
                // dialogs or calculators may run on the instance.
                _y1CalculationService?.Dispose();
                _y1CalculationService = null;
                _y2CalculationService?.Dispose();
                _y2CalculationService = null;

                // CollectionHelper disposes the series items before each collection reference is
                // dropped. The dose series, markers and bar data are only cleared or dropped.
                CollectionHelper.DisposeCollection(LineChartPrimarySeries);
                LineChartPrimarySeries = null;
                CollectionHelper.DisposeCollection(LineChartSecondarySeries);
                LineChartSecondarySeries = null;
                CollectionHelper.DisposeCollection(LineChartPrimaryDisplaySeries);
                LineChartPrimaryDisplaySeries = null;
                DisplayGrpOrdinals.Clear();
                DisplayGrpOrdinals = null;
                LineChartDoseResponseSeries = null;

                BarChartData?.Clear();
                BarChartData = null;

                Y1ValueMarkers?.Clear();
                Y1ValueMarkers = null;
                DoseY1ValueMarkers?.Clear();
                DoseY1ValueMarkers = null;
                Y2ValueMarkers?.Clear();
                Y2ValueMarkers = null;

                AvailableY2DataTypes?.Clear();
                AvailableY2DataTypes = null;

                AvailableDataModes?.Clear();
                AvailableDataModes = null;

                // The dialogs are disposed only after the series that bind to their settings are
                // gone. Settings and DoseSettings return null from this point.
                _optionsDialog?.Dispose();
                _optionsDialog = null;
                _doseOptionsDialog?.Dispose();
                _doseOptionsDialog = null;

                OnMouseDownCommand = null;
                OnMouseEnterCommand = null;
                OnMouseLeaveCommand = null;
                OnMouseDoubleClickCommand = null;
                // Unsubscribing releases the strong references taken in InitializeEvents. Without
                // it the aggregator would keep this instance reachable and keep delivering events
                // to it.
                EventAggregator.GetEvent<MeasureNumberChangeEvent>().Unsubscribe(OnMeasureNumberChanged);
                EventAggregator.GetEvent<CompoundStateEvent>().Unsubscribe(OnCompoundStateEventChanged);
                base.Dispose();
            }
            catch (Exception ex)
            {
                // Any failure, including one after some fields were already nulled, goes to
                // ExceptionHelper. In that case base.Dispose may not have run.
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// command to export the Dose Graph
        /// </summary>
        public RelayCommand ExportDoseGraphDataCommand { get; private set; }

        /// <summary>
        /// check if exportable
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public virtual bool CanExportDoseGraphData(object arg)
        {
            // Dose export is always enabled. ExecuteExportDoseGraphData returns quietly if no file
            // name is given.
            return true;
        }

        /// <summary>
        /// executes the command to export the Dose Graph as selected in the args
        /// </summary>
        /// <param name="arg"></param>
        public void ExecuteExportDoseGraphData(object arg)
        {
            var output = GetOutput(arg);
            TraceHelper.WriteInfo("ExecuteExportDoseGraphData;");
            // Returns without writing anything when the save dialog yields an empty or whitespace
            // name.
            string fileName = DialogService.GetSaveFileName("Export to Excel", "Excel|*.xlsx");
            if (String.IsNullOrWhiteSpace(fileName)) return;
            // A new workbook in the Excel 2007 format gets one sheet. The sheet name "Dose
            // Response Data" is also written into the sheet's title row by ExportData.
            Infragistics.Documents.Excel.Workbook workbook = new Infragistics.Documents.Excel.Workbook();
            Infragistics.Documents.Excel.Worksheet sheet = workbook.Worksheets.Add("Dose Response Data");
            workbook.SetCurrentFormat(Infragistics.Documents.Excel.WorkbookFormat.Excel2007);
            // Uses the dose overload of ExportData, which writes only measurements whose number
            // equals SelectedMeasurementNumber, one column block per compound that has dose
            // points.
            ExportData(sheet, SelectedDataType.Description, SelectedMeasurementNumber, DoseResponseMeasurements);
            workbook.Save(fileName);
        }

        #endregion constructor, initialization and dispose methods

        #region command handling methods

        /// <summary>
        ///     Toggels the group selection.
        /// </summary>
        /// <param name="wellGroupViewModel">The well group view model.</param>
        public virtual void ToggelGroupSelection(IChartGroup wellGroupViewModel)
        {
            try
            {
                // A null group is ignored. Otherwise the group's flag is flipped and the new value
                // is copied to each well whose Group is that same group object, so the group and
                // its wells agree afterwards.
                if (wellGroupViewModel == null)
                {
                    return;
                }

                wellGroupViewModel.IsSelected = !wellGroupViewModel.IsSelected;
                // Wells match by reference equality against the group's WellGroup. A well in
                // another group with the same name is not affected.
                foreach (var well in Wells.Where(well => well.Group == wellGroupViewModel.WellGroup))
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
        ///     Highlights the well.
        /// </summary>
        /// <param name="wellGroupViewModel">The well group view model.</param>
        /// <param name="highlight">if set to <c>true</c> [highlight].</param>
        public virtual void HighlightWell(IChartGroup wellGroupViewModel, bool highlight)
        {
            try
            {
                // The group's own hover flag is always cleared. Only its member wells take the
                // highlight value, so hover shows on wells rather than on the group item.
                if (wellGroupViewModel != null)
                {
                    wellGroupViewModel.IsHover = false;
                    foreach (var well in Wells.Where(well => well.Group == wellGroupViewModel.WellGroup))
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
        ///     Called when [error correction change].
        /// </summary>
        protected override void OnErrorCorrectionChange()
        {
            // Returns early while there is no kinetic options object, for example after Dispose.
            // DoseSettings is not checked separately.
            if (Settings == null)
            {
                return;
            }

            // ErrorType.None turns off X and Y1 error bars on the kinetic chart and Y1 error bars
            // on the dose chart. Any other error type turns them on.
            if (SelectedErrorCorrection == ErrorType.None)
            {
                Settings.XErrorBars = false;
                Settings.Y1ErrorBars = false;
                DoseSettings.Y1ErrorBars = false;
            }
            else
            {
                // Each flag is set to false and then to true. If a setter skips unchanged values,
                // this still produces a real change, and with it a fresh notification, even when
                // error bars were already on.
                Settings.XErrorBars = false;
                Settings.XErrorBars = true;
                Settings.Y1ErrorBars = false;
                Settings.Y1ErrorBars = true;
                DoseSettings.Y1ErrorBars = false;
                DoseSettings.Y1ErrorBars = true;
            }
        }
        #endregion command handling methods

        #region Graph Options and Events

        /// <summary>
        ///     Initializes the graph options.
        /// </summary>
        protected virtual void InitializeGraphOptions()
        {
            // Update assay name if the option dialog does not already have one.
            if (string.IsNullOrEmpty(_optionsDialog.GraphTitle))
            {
                // Keeps a title that is already set and fills in the assay name only when the
                // title is empty.
                _optionsDialog.GraphTitle = Assay.Name;
            }

            // The Y1 zero line is offered only in DataValue mode, and the Y2 zero line only for
            // analytes that are not level types. _selectedAnalyteY2 must already be non-null,
            // which InitializeView ensures.
            _optionsDialog.CanShowY1ZeroLine = SelectedDataMode.CalculatedResultType == CalculatedResultType.DataValue;
            _optionsDialog.CanShowY2ZeroLine = !_selectedAnalyteY2.IsLevel;
            // A missing X maximum, null or 0, is replaced with GetXPadding from the base class. A
            // user-set maximum is kept.
            if (_optionsDialog.XMax == null || _optionsDialog.XMax == 0)
            {
                _optionsDialog.XMax = GetXPadding();
            }

            // Routes later option changes to SettingsPropertyChanged, which keeps zero-line
            // markers and point-to-point flags in step with the dialog.
            _optionsDialog.PropertyChanged += SettingsPropertyChanged;
            _optionsDialog.CanShowPointToPoint = true;
            // Starts both Y1 marker sets with a zero line. CollectDoseResponseData later clears
            // them and adds 0 back only when ShowY1ZeroLine is on.
            Y1ValueMarkers.Add(0);
            DoseY1ValueMarkers.Add(0);
            // Sets the Y1 axis titles on both dialogs for the current data mode before any data
            // has loaded.
            OnDataSelectionChange();
        }

        /// <summary>
        ///     Initializes the graph options.
        /// </summary>
        protected virtual void InitializeDoseOptions()
        {
            // Update assay name if the option dialog does not already have one.
            if (string.IsNullOrEmpty(_doseOptionsDialog.GraphTitle))
            {
                // Same setup as InitializeGraphOptions but for the dose chart. The dose Y1 marker
                // is added in InitializeGraphOptions, and this method adds no markers.
                _doseOptionsDialog.GraphTitle = Assay.Name;
            }

            _doseOptionsDialog.CanShowY1ZeroLine = SelectedDataMode.CalculatedResultType == CalculatedResultType.DataValue;
            _doseOptionsDialog.CanShowY2ZeroLine = !_selectedAnalyteY2.IsLevel;
            if (_doseOptionsDialog.XMax == null || _doseOptionsDialog.XMax == 0)
            {
                _doseOptionsDialog.XMax = GetXPadding();
            }

            // Dose option changes go to DoseSettingsPropertyChanged, which also publishes error
            // bar changes for the dose chart.
            _doseOptionsDialog.PropertyChanged += DoseSettingsPropertyChanged;
            _doseOptionsDialog.CanShowPointToPoint = true;
        }

        /// <summary>
        /// Settingses the property changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void SettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these four property names are handled. Any other change on the kinetic dialog
            // is ignored.
            switch (e.PropertyName)
            {
                case "ShowY1ZeroLine":
                    if (Settings.ShowY1ZeroLine)
                    {
                        // Keeps at most one zero marker. A marker is added only when none is
                        // within double.Epsilon of 0, and removed only when one exists, so
                        // repeated toggling never stacks duplicates.
                        if (Y1ValueMarkers.Any(m => Math.Abs(m - 0) < double.Epsilon))
                        {
                            break;
                        }

                        Y1ValueMarkers.Add(0);
                    }
                    else
                    {
                        if (!Y1ValueMarkers.Any(m => Math.Abs(m - 0) < double.Epsilon))
                        {
                            break;
                        }

                        // Remove(0) removes the first element equal to 0, which matches the single
                        // marker kept by the checks above.
                        Y1ValueMarkers.Remove(0);
                    }

                    break;
                case "ShowY2ZeroLine":
                    if (Settings.ShowY2ZeroLine)
                    {
                        if (Y2ValueMarkers.Any(m => Math.Abs(m - 0) < double.Epsilon))
                        {
                            break;
                        }

                        Y2ValueMarkers.Add(0);
                    }
                    else
                    {
                        if (!Y2ValueMarkers.Any(m => Math.Abs(m - 0) < double.Epsilon))
                        {
                            break;
                        }

                        Y2ValueMarkers.Remove(0);
                    }

                    break;
                case "Y1PointToPoint":
                    // A point-to-point change needs new calculator data, so Refresh reloads every
                    // series with the new flag.
                    IsPointToPoint = Settings.Y1PointToPoint;
                    Refresh();
                    break;
                case "Y2PointToPoint":
                    Y2PointToPoint = Settings.Y2PointToPoint;
                    Refresh();
                    break;
            }
        }

        /// <summary>
        /// Does the settings property changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void DoseSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Follows the same zero-line and point-to-point rules as SettingsPropertyChanged, but
            // on DoseY1ValueMarkers. Both dialogs write the same IsPointToPoint and Y2PointToPoint
            // flags, so the latest change from either dialog wins.
            switch (e.PropertyName)
            {
                case "ShowY1ZeroLine":
                    if (DoseSettings.ShowY1ZeroLine)
                    {
                        if (DoseY1ValueMarkers.Any(m => Math.Abs(m - 0) < double.Epsilon))
                        {
                            break;
                        }

                        DoseY1ValueMarkers.Add(0);
                    }
                    else
                    {
                        if (!DoseY1ValueMarkers.Any(m => Math.Abs(m - 0) < double.Epsilon))
                        {
                            break;
                        }

                        DoseY1ValueMarkers.Remove(0);
                    }

                    break;
                case "Y1PointToPoint":
                    IsPointToPoint = DoseSettings.Y1PointToPoint;
                    Refresh();
                    break;
                case "Y2PointToPoint":
                    Y2PointToPoint = DoseSettings.Y2PointToPoint;
                    Refresh();
                    break;
                case "Y1ErrorBars":
                    // The sender is the dose dialog. Its XAxisTitle contains "Dose" once
                    // UpdateDoseAxis has run, because every title that method sets contains that
                    // word. Before then no error bar event is published.
                    KineticChartOptionsViewModelBase doseSettings = sender as KineticChartOptionsViewModelBase;
                    if (doseSettings.XAxisTitle.Contains("Dose"))
                    {
                        // Publishes the new error bar state together with this assay's name, so
                        // subscribers can limit the change to this assay.
                        CompoundErrorBarsEventArgs args = new CompoundErrorBarsEventArgs();
                        args.AssayName = AssayName;
                        args.IsTrue = doseSettings.Y1ErrorBars;
                        EventAggregator.GetEvent<CompoundErrorBarsEvent>().Publish(args);
                    }
                    break;
            }
        }

        /// <summary>
        ///     Gets the calculated data.
        /// </summary>
        public override void GetCalculatedData()
        {
            // The base loads its own data first. Then this method creates two separate calculator
            // instances.
            base.GetCalculatedData();

            // Separate calculators let Y1 and Y2 use different types, point-to-point flags and
            // normalization. This must run before LoadY1Data, LoadY2Data or SetWellExclusion, all
            // of which dereference these fields.
            _y1CalculationService = CalculationService.GetCalculator();
            _y2CalculationService = CalculationService.GetCalculator();
        }

        /// <summary>
        ///     Refreshes with new data.
        /// </summary>
        public override void Refresh()
        {
            // Refresh can be reached from calculator callbacks. When called off the UI thread it
            // re-posts itself through BeginInvoke and returns, and the queued call does the work.
            if (NeedInvoke)
            {
                BeginInvoke(() =>
                {
                    Refresh();
                });
                return;
            }

            // Nothing loads while refresh is disabled, before the view is initialized or while it
            // is loading. These checks come before the clear event, so nothing is published
            // either.
            if (DoRefresh is false)
            {
                return;
            }

            if (IsInitialized is false)
            {
                return;
            }

            if (IsLoading)
            {
                return;
            }

            // Before reloading, tells other views to clear the compounds of every group currently
            // drawn, identified by assay name and group ordinals. With no displayed lines nothing
            // is published.
            if (LineChartPrimaryDisplaySeries != null && LineChartPrimaryDisplaySeries.Count > 0)
            {
                var ordinals = new List<int>();

                foreach (var group in LineChartPrimaryDisplaySeries)
                {
                    ordinals.Add(group.Key);
                }
                ClearCompoundEventArgs args = new ClearCompoundEventArgs(Assay.Name, ordinals);
                EventAggregator.GetEvent<ClearCompoundsEvent>().Publish(args);
            }

            // Without a Y1 type nothing can be requested, so the method stops after the clear
            // event.
            if (SelectedDataType == null)
            {
                return;
            }

            // When the chosen display source differs from the stored one, the old series of the
            // other kind are dropped. The stored source is then set to Group whichever mode was
            // chosen.
            if (LineChartSource != SelectectedDisplayMode.SourceType)
            {
                LineChartPrimarySeries?.Clear();

                LineChartSecondarySeries?.Clear();

                LineChartDoseResponseSeries?.Clear();

                LineChartSource = SourceType.Group;
            }

            // Well-level data of the selected type loads on every refresh, whatever the chart
            // source.
            LoadData(SourceType.Well, SelectedDataType.CalculationType);
            // In Normalized mode Y1 requests the level type that ConvertRateToLevel returns for
            // the selected type. In DataValue mode the selected type is used as it is.
            LoadY1Data(SelectectedDisplayMode.SourceType,
                SelectedDataMode.CalculatedResultType == CalculatedResultType.Normalized
                    ? AnalyzeBaseViewModel.ConvertRateToLevel(SelectedDataType.CalculationType)
                    : SelectedDataType.CalculationType);
            LoadLevelData();

            // Y2 loads only when an analyte other than None is chosen. Its series are otherwise
            // left as they are.
            if (_selectedAnalyteY2 != null && _selectedAnalyteY2.CalculationType != CalculationType.None)
            {
                LoadY2Data(SelectectedDisplayMode.SourceType, _selectedAnalyteY2.CalculationType);
            }

            // Mean and CV values are computed only when the group settings show measurement
            // details.
            if (GroupSettings.ShowMeasurmentDetails)
            {
                CalculateCvMeanValues();
            }

            // Tells bindings to re-read every collection and the bar axis title that this refresh
            // may have changed. Series filled later by callbacks raise their own changes through
            // the update methods.
            RaisePropertyChanged(() => BarChartAxisTitle);
            RaisePropertyChanged(() => Wells);
            RaisePropertyChanged(() => LineChartPrimarySeries);
            RaisePropertyChanged(() => LineChartSecondarySeries);
            RaisePropertyChanged(() => LineChartDoseResponseSeries);
            RaisePropertyChanged(() => LineChartPrimaryDisplaySeries);
            RaisePropertyChanged(() => GroupRateData);
        }

        /// <summary>
        /// Called when [measure number changed].
        /// </summary>
        /// <param name="measure">The measure.</param>
        private void OnMeasureNumberChanged(int measure)
        {
        }

        private void OnCompoundStateEventChanged(CompoundStateEventArgs args)
        {
            // Events for other assays are ignored. AssayName is an empty string without an assay,
            // so an event with an empty assay name can still pass.
            if (AssayName == null || args.AssayName != AssayName)
            {
                return;
            }

            // Updates only the first compound whose name matches. On selection the loop stops, and
            // GroupSelection records the ordinals. On deselection every ordinal of the compound's
            // groups leaves DisplayGrpOrdinals, so ResyncTitratesLineChart will not re-add those
            // lines.
            for (int i = 0; i < TitrateCompounds.Count; i++)
            {
                if (TitrateCompounds[i].CompoundName == args.CompoundName)
                {
                    TitrateCompounds[i].IsHover = args.IsHover;
                    TitrateCompounds[i].IsSelected = args.IsSelected;
                    RaisePropertyChanged(() => TitrateCompounds);
                    if (args.IsSelected) break;
                    TitrateCompound compound = TitrateCompounds[i];
                    int key = 0;
                    foreach (var grpData in compound.AllGroups)
                    {
                        key = grpData.Ordinal;

                        if (DisplayGrpOrdinals.Contains(key))
                            DisplayGrpOrdinals.Remove(key);
                    }
                    break;
                }
            }
        }
        #endregion Graph Options and Events

        #region dat aloaders and handling

        /// <summary>
        ///     Called when [data type changed].
        /// </summary>
        protected override void DataTypeChanged()
        {
            // After the base reacts to the new type, ExecuteClearY1 runs on the kinetic options
            // with a null argument. Settings may be null, so the call is guarded.
            base.DataTypeChanged();
            Settings?.ExecuteClearY1(null);
        }

        /// <summary>
        /// Loads the y1 data.
        /// </summary>
        private void LoadY1Data(SourceType source, CalculationType dataType)
        {
            // LoadCalculator configures the Y1 calculator for this source and type.
            // GetCalculatedData must have created _y1CalculationService first.
            LoadCalculator(_y1CalculationService, source, dataType);

            // The point-to-point flag is passed only when baseline points are available. Otherwise
            // the calculator keeps whatever it had.
            if (AvailableBaseLinePoints != null && AvailableBaseLinePoints.Count > 0)
            {
                _y1CalculationService.PointToPoint = IsPointToPoint;
            }

            // In Normalized mode the calculator gets NormalizationFactor as its normalization
            // rate, with null as the second argument.
            if (SelectedDataMode.CalculatedResultType == CalculatedResultType.Normalized)
            {
                _y1CalculationService.SetNormalizationRates(NormalizationFactor, null);
            }

            // Results come back through OnY1Data rather than as a return value. That callback
            // checks whether it runs off the UI thread.
            _y1CalculationService.GetData(OnY1Data);

            // Axis titles are updated at once, before the data arrives. OnY1Data then adds
            // suffixes to them.
            OnDataSelectionChange();
        }

        /// <summary>
        ///     Called when [y1 data].
        /// </summary>
        /// <param name="calculatedData">The calculated data.</param>
        /// <param name="exception">The exception.</param>
        private void OnY1Data(ICalculatedData calculatedData, Exception exception)
        {
            // Callbacks may run on another thread. Off the UI thread the same call is re-posted
            // with identical arguments and the current call returns.
            if (NeedInvoke)
            {
                BeginInvoke(() =>
                {
                    OnY1Data(calculatedData, exception);
                });
                return;
            }

            try
            {
                // When HandleException returns true the result is dropped and no title or series
                // changes.
                if (HandleException(exception))
                {
                    return;
                }

                var data = calculatedData as CalculatedData;
                // Adds the normalization label when values are normalized but the mode is
                // DataValue. The trailing ")" is replaced by "/label)", so "Rate (x/min)" with
                // label "cells" becomes "Rate (x/min/cells)". The EndsWith check stops a second
                // append. A title without a closing ")" loses its last character instead.
                if (SelectedDataMode.CalculatedResultType != CalculatedResultType.Normalized && IsNormalized &&
                    !Settings.Y1AxisTitle.EndsWith(NormalizationLabel + ")"))
                {
                    string yTitle = Settings.Y1AxisTitle.Substring(0, Settings.Y1AxisTitle.Length - 1);
                    yTitle += "/" + NormalizationLabel + ")";
                    Settings.Y1AxisTitle = yTitle;
                    DoseSettings.Y1AxisTitle = yTitle;
                }

                // Appends " Point to Point" once in DataValue mode. The dose chart copies the
                // kinetic title, so both Y1 titles match.
                if (IsPointToPoint && !Settings.Y1AxisTitle.EndsWith("Point to Point") &&
                    SelectedDataMode.CalculatedResultType != CalculatedResultType.Normalized)
                {
                    Settings.Y1AxisTitle += " Point to Point";
                    DoseSettings.Y1AxisTitle = Settings.Y1AxisTitle;
                }

                // With baseline on in DataValue mode, the percentage label replaces the whole
                // title, including the suffixes added above.
                if (BaselineState && SelectedDataMode.CalculatedResultType != CalculatedResultType.Normalized)
                {
                    Settings.Y1AxisTitle = SelectedDataType.PercentageLabel;
                    DoseSettings.Y1AxisTitle = Settings.Y1AxisTitle;
                }

                TraceHelper.WriteInfo("OnY1Data; Load Data Y1");

                // A result whose source differs from the current display mode is dropped, for
                // example one requested before the user switched modes. A result that is not a
                // CalculatedData is dropped too.
                if (data != null && data.SourceType == SelectectedDisplayMode.SourceType)
                {
                    UpdateY1Data(data);
                }
            }
            catch (Exception ex)
            {
                // Failures here use ShowException, not the HandleException used elsewhere.
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Update Y1 Data
        /// </summary>
        /// <param name="data"></param>
        private void UpdateY1Data(CalculatedData data)
        {
            // Marshals a second time because UpdateY1Data can also be reached directly. The path
            // is OnY1Data, then UpdateY1Data, then UpdateLineChartPrimaryData.
            if (NeedInvoke)
            {
                BeginInvoke(() =>
                {
                    UpdateY1Data(data);
                });
                return;
            }

            UpdateLineChartPrimaryData(data);
        }

        /// <summary>
        /// Loads the y2 data.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="dataType">DataType.</param>
        private void LoadY2Data(SourceType source, CalculationType dataType)
        {
            // The Y2 title is reset to the plain description before each load. OnY2Data then adds
            // suffixes, so they never pile up across loads.
            Settings.Y2AxisTitle = _selectedAnalyteY2.Description;

            LoadCalculator(_y2CalculationService, source, dataType);

            if (AvailableBaseLinePoints != null && AvailableBaseLinePoints.Count > 0)
            {
                // The point-to-point flag reaches the Y2 calculator only when baseline points are
                // available, the same rule as Y1.
                _y2CalculationService.PointToPoint = Y2PointToPoint;
            }

            // The Y2 calculator gets normalization rates only for level analytes, whatever the
            // data mode.
            if (_selectedAnalyteY2.IsLevel)
            {
                _y2CalculationService.SetNormalizationRates(NormalizationFactor, null);
            }

            // Results arrive in OnY2Data, which marshals to the UI thread and filters out results
            // that are no longer current.
            _y2CalculationService.GetData(OnY2Data);

            OnDataSelectionChange();
        }

        /// <summary>
        ///     Called when [y2 data].
        /// </summary>
        /// <param name="calculatedData">The calculated data.</param>
        /// <param name="exception">The exception.</param>
        private void OnY2Data(ICalculatedData calculatedData, Exception exception)
        {
            if (NeedInvoke)
            {
                BeginInvoke(() =>
                {
                    OnY2Data(calculatedData, exception);
                });
                return;
            }

            try
            {
                if (HandleException(exception))
                {
                    return;
                }

                var data = calculatedData as CalculatedData;
                // The Y2 title rules match those in OnY1Data, but they depend on the analyte's
                // IsLevel rather than on the data mode, and they change only the kinetic Settings.
                if (!_selectedAnalyteY2.IsLevel && IsNormalized &&
                    !Settings.Y2AxisTitle.EndsWith(NormalizationLabel + ")"))
                {
                    string yTitle = Settings.Y2AxisTitle.Substring(0, Settings.Y2AxisTitle.Length - 1);
                    yTitle += "/" + NormalizationLabel + ")";
                    Settings.Y2AxisTitle = yTitle;
                }

                if (Y2PointToPoint && !Settings.Y2AxisTitle.EndsWith("Point to Point") && !_selectedAnalyteY2.IsLevel)
                {
                    Settings.Y2AxisTitle += " Point to Point";
                }

                if (BaselineState && !_selectedAnalyteY2.IsLevel)
                {
                    Settings.Y2AxisTitle = SelectedAnalyteY2.PercentageLabel;
                }

                TraceHelper.WriteInfo("OnY2Data; Load Data Y2");

                // Also drops results whose calculation type differs from the current Y2 analyte,
                // for example a late result after the user switched analytes.
                if (data != null && SelectedAnalyteY2 != null && data.SourceType == SelectectedDisplayMode.SourceType &&
                    data.CalculationType == SelectedAnalyteY2.CalculationType)
                {
                    UpdateY2Data(data);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Updates the y2 data.
        /// </summary>
        /// <param name="data">The data.</param>
        private void UpdateY2Data(CalculatedData data)
        {
            if (NeedInvoke)
            {
                BeginInvoke(() =>
                {
                    UpdateY2Data(data);
                });
                return;
            }

            // Runs on the UI thread only, after the check above.
            UpdateLineChartSecondaryData(data);
        }

        /// <summary>
        ///     Gets the assay name.
        /// </summary>
        /// <value>
        ///     The assay name.
        /// </value>
        public string AssayName
        {
            get
            {
                // Returns an empty string, never null, when no assay is set. Events and export use
                // this name to match assays.
                if (Assay != null)
                {
                    return Assay.Name;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// The titrate compounds within this assay
        /// </summary>
        public ObservableCollection<TitrateCompound> TitrateCompounds { get; set; }

        /// <summary>
        ///     Gets or sets the primary graph series.
        /// </summary>
        /// <value>
        ///     The primary graph series.
        /// </value>
        public ObservableCollection<IChartGroup> LineChartPrimarySeries { get; private set; }

        /// <summary>
        ///     Gets or sets the secondary graph series.
        /// </summary>
        /// <value>
        ///     The secondary graph series.
        /// </value>
        public ObservableCollection<IChartGroup> LineChartSecondarySeries { get; private set; }

        /// <summary>
        /// Gets or sets the dose response series.
        /// </summary>
        /// <value>
        /// The dose response series.
        /// </value>
        public ObservableCollection<ScatterLineSeries> LineChartDoseResponseSeries { get; set; }

        /// <summary>
        /// Gets or sets the primary display graph series.
        /// </summary>
        /// <value>
        /// The primary display graph series.
        /// </value>
        public ObservableCollection<IChartGroup> LineChartPrimaryDisplaySeries { get; private set; }

        /// <summary>
        /// Gets or sets the display group ordinals.
        /// </summary>
        /// <value>
        /// The display group ordinals.
        /// </value>
        public List<int> DisplayGrpOrdinals { get; set; }

        /// <summary>
        ///     Gets the Y1 value markers.
        /// </summary>
        /// <value>
        ///     The Y1 value markers.
        /// </value>
        public ObservableCollection<double> Y1ValueMarkers { get; private set; }

        /// <summary>
        ///     Gets the Y2 value markers.
        /// </summary>
        /// <value>
        ///     The Y2 value markers.
        /// </value>
        public ObservableCollection<double> Y2ValueMarkers { get; private set; }


        /// <summary>
        ///     Gets the Dose Response Y1 value markers.
        /// </summary>
        /// <value>
        ///     The Y1 value markers.
        /// </value>
        public ObservableCollection<double> DoseY1ValueMarkers { get; private set; }

        /// <summary>
        /// Gets or sets the bar chart data.
        /// </summary>
        /// <value>
        /// The bar chart data.
        /// </value>
        public ObservableCollection<IXfeBarChartData> BarChartData { get; private set; }

        /// <summary>
        ///     Gets the bar chart source.
        /// </summary>
        /// <value>
        ///     The bar chart source.
        /// </value>
        public SourceType BarChartSource
        {
            get
            {
                // Derived from the selected bar display mode, so it changes only through
                // SelectectedBarChartDisplayMode.
                return SelectectedBarChartDisplayMode.SourceType;
            }
        }

        /// <summary>
        ///     Gets or sets the selected bar chart display mode.
        /// </summary>
        /// <value>
        ///     The selected bar chart display mode.
        /// </value>
        public DisplayMode SelectectedBarChartDisplayMode
        {
            get
            {
                return _selectectedBarChartDisplayMode;
            }

            set
            {
                // Assigning the same mode does nothing, so no rebuild or notification happens.
                if (_selectectedBarChartDisplayMode == value)
                {
                    return;
                }

                _selectectedBarChartDisplayMode = value;
                // Bars are cleared before rebuilding because group-mode keys are ordinals and
                // well-mode keys are channels. Keeping the old bars would mix both kinds of key.
                BarChartData.Clear();
                UpdateBarChartData();
                RaisePropertyChanged(() => SelectectedBarChartDisplayMode);
            }
        }

        /// <summary>
        ///     Gets or sets the line chart source.
        /// </summary>
        /// <value>
        ///     The line chart source.
        /// </value>
        public SourceType LineChartSource
        {
            get
            {
                return _lineChartSource;
            }

            set
            {
                // Same-value assignments return early without raising a change.
                if (_lineChartSource == value)
                {
                    return;
                }

                _lineChartSource = value;
                RaisePropertyChanged(() => LineChartSource);
            }
        }

        /// <summary>
        /// Gets or sets the titration data modes available.
        /// </summary>
        /// <value>
        /// The titration data modes available.
        /// </value>
        public ObservableCollection<DataMode> AvailableDataModes
        {
            get
            {
                return _availableDataModes;
            }

            set
            {
                // Same reference does nothing. Dispose sets this to null after clearing it.
                if (_availableDataModes == value)
                {
                    return;
                }

                _availableDataModes = value;
                RaisePropertyChanged(() => AvailableDataModes);
            }
        }

        /// <summary>
        /// Gets or sets the selected titration data mode.
        /// </summary>
        /// <value>
        /// The selected titration data mode.
        /// </value>
        public DataMode SelectedDataMode
        {
            get
            {
                return _selectedDataMode;
            }

            set
            {
                // Same value does nothing.
                if (_selectedDataMode == value)
                {
                    return;
                }

                // A null mode is stored, but nothing else happens: no refresh, no title change, no
                // event.
                _selectedDataMode = value;
                if (value == null)
                {
                    return;
                }
                RaisePropertyChanged(() => SelectedDataMode);
                // Refresh runs before the zero-line flag and the Y1 clear. The zero-line flag then
                // follows the mode.
                Refresh();
                if (Settings != null)
                {
                    // The Y1 zero line is offered only in DataValue mode.
                    Settings.CanShowY1ZeroLine = SelectedDataMode.CalculatedResultType == CalculatedResultType.DataValue;
                }

                Settings?.ExecuteClearY1(null);

                // Baseline is offered to other views only in DataValue mode. InstanceGuid tells
                // them which view sent the change.
                if (SelectedDataMode.CalculatedResultType == CalculatedResultType.DataValue)
                {
                    EventAggregator.GetEvent<BaselineAvailableChangeEvent>()
                        .Publish(new BaselineAvailableChangeArgs(true, InstanceGuid));
                }
                else
                {
                    EventAggregator.GetEvent<BaselineAvailableChangeEvent>()
                        .Publish(new BaselineAvailableChangeArgs(false, InstanceGuid));
                }
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance has point to point.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance has point to point; otherwise, <c>false</c>.
        /// </value>
        public bool Y2PointToPoint
        {
            get
            {
                return _y2PointToPoint;
            }

            set
            {
                // Same value does nothing. SelectionChanged and both option handlers write here.
                if (_y2PointToPoint == value)
                {
                    return;
                }

                _y2PointToPoint = value;
                RaisePropertyChanged(() => Y2PointToPoint);
            }
        }

        /// <summary>
        ///     Gets the measurement start.
        /// </summary>
        /// <value>
        ///     The measurement start.
        /// </value>
        public double MeasurementStart => GetMeasurementStart(SelectedMeasurementNumber);

        /// <summary>
        ///     Gets the measurement end.
        /// </summary>
        /// <value>
        ///     The measurement end.
        /// </value>
        public double MeasurementEnd => GetMeasurementEnd(SelectedMeasurementNumber);


        /// <summary>
        /// Gets or sets the minimum measurement number.
        /// </summary>
        /// <value>
        /// The minimum measurement number.
        /// </value>
        public int MinMeasurement
        {
            get
            {
                return _minMeasurement;
            }

            set
            {
                if (_minMeasurement == value)
                {
                    return;
                }

                _minMeasurement = value;
                RaisePropertyChanged(() => MinMeasurement);
            }
        }

        /// <summary>
        /// Gets or sets the maximum measurement number.
        /// </summary>
        /// <value>
        /// The maximum measurement number.
        /// </value>
        public int MaxMeasurement
        {
            get
            {
                return _maxMeasurement;
            }

            set
            {
                if (_maxMeasurement == value)
                {
                    return;
                }

                _maxMeasurement = value;
                RaisePropertyChanged(() => MaxMeasurement);
            }
        }

        /// <summary>
        /// Gets or sets the minimum titrate dose.
        /// </summary>
        /// <value>
        /// The minimum titrate dose.
        /// </value>
        public double MinDose { get; set; }

        /// <summary>
        /// Gets or sets the maximum titrate dose.
        /// </summary>
        /// <value>
        /// The maximum titrate dose.
        /// </value>
        public double MaxDose { get; set; }

        /// <summary>
        ///     Gets the settings.
        /// </summary>
        /// <value>
        ///     The settings.
        /// </value>
        public IKineticChartOptionsViewModelBase Settings
        {
            get
            {
                // Returns the kinetic options object, which is null after Dispose.
                return _optionsDialog;
            }
        }

        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public IKineticChartOptionsViewModelBase DoseSettings
        {
            get
            {
                // Returns the dose options object, which is null after Dispose.
                return _doseOptionsDialog;
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [allow y2 selection].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [allow y2 selection]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowY2Selection
        {
            get
            {
                return _allowY2Selection;
            }

            set
            {
                if (_allowY2Selection == value)
                {
                    return;
                }

                _allowY2Selection = value;
                RaisePropertyChanged(() => AllowY2Selection);
            }
        }

        /// <summary>
        /// Gets or sets the x minor.
        /// </summary>
        /// <value>
        /// The x minor.
        /// </value>
        public double XMinor
        {
            get
            {
                return _xMinor;
            }
            // Unlike the other setters this raises a change every time, even for the same value.
            set
            {
                _xMinor = value;
                RaisePropertyChanged(() => XMinor);
            }
        }

        /// <summary>
        /// Gets a value indicating whether [allow rate display selection].
        /// </summary>
        /// <value>
        /// <c>true</c> if [allow rate display selection]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowRateDisplaySelection => false;

        /// <summary>
        /// Gets or sets the selected analyte y2.
        /// </summary>
        /// <value>
        /// The selected analyte y2.
        /// </value>
        public ICalculationDataType SelectedAnalyteY2
        {
            get
            {
                return _selectedAnalyteY2;
            }

            set
            {
                // Same value and null are both ignored, so Y2 can only be switched off by choosing
                // the None entry.
                if (_selectedAnalyteY2 == value)
                {
                    return;
                }

                if (value == null)
                {
                    return;
                }

                _selectedAnalyteY2 = value;

                RaisePropertyChanged(() => SelectedAnalyteY2);

                // The title is reset to the plain description. OnY2Data re-adds its suffixes when
                // data arrives.
                Settings.Y2AxisTitle = _selectedAnalyteY2.Description;

                // Old Y2 lines are cleared before Refresh. With None selected, Refresh loads no Y2
                // data, so nothing else would remove them.
                LineChartSecondarySeries.Clear();
                // The Y2 zero line is offered only for an analyte that is neither a level type nor
                // None.
                Settings.CanShowY2ZeroLine = !_selectedAnalyteY2.IsLevel && _selectedAnalyteY2.CalculationType != CalculationType.None;
                Refresh();
                // Refresh runs first, and then the Y2 clear command is sent with a null argument.
                Settings?.ExecuteClearY2(null);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [hide group details].
        /// </summary>
        /// <value>
        /// <c>true</c> if [hide group details]; otherwise, <c>false</c>.
        /// </value>
        public bool HideGroupDetails
        {
            get
            {
                return _hideGroupDetails;
            }

            set
            {
                if (_hideGroupDetails == value)
                {
                    return;
                }

                _hideGroupDetails = value;
                RaisePropertyChanged(() => HideGroupDetails);
            }
        }

        /// <summary>
        /// Gets or sets the bar chart axis scale.
        /// </summary>
        /// <value>
        /// The bar chart axis scale.
        /// </value>
        public double BarChartAxisScale
        {
            get
            {
                return _barChartAxisScale;
            }

            set
            {
                // Doubles are compared within double.Epsilon, and a change smaller than that is
                // ignored.
                if (Math.Abs(_barChartAxisScale - value) < double.Epsilon)
                {
                    return;
                }

                _barChartAxisScale = value;
                RaisePropertyChanged(() => BarChartAxisScale);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [bar chart show error bars].
        /// </summary>
        /// <value>
        /// <c>true</c> if [bar chart show error bars]; otherwise, <c>false</c>.
        /// </value>
        public bool BarChartShowErrorBars
        {
            get
            {
                return _barChartShowErrorBars;
            }
            set
            {
                // Same value does nothing. UpdateBarChartGroupData relies on this by changing the
                // value twice to get two notifications.
                if (_barChartShowErrorBars == value)
                {
                    return;
                }

                _barChartShowErrorBars = value;
                RaisePropertyChanged(() => BarChartShowErrorBars);
            }
        }

        /// <summary>
        /// Gets or sets the available y2 data types.
        /// </summary>
        /// <value>
        /// The available y2 data types.
        /// </value>
        public ObservableCollection<ICalculationDataType> AvailableY2DataTypes { get; private set; }

        /// <summary>
        /// Gets the bar chart axis title.
        /// </summary>
        /// <value>
        /// The bar chart axis title.
        /// </value>
        public string BarChartAxisTitle
        {
            get
            {
                // Follows the same rules as the kinetic Y1 title but without the point-to-point
                // suffix. "Rate (x/min)" with label "cells" becomes "Rate (x/min/cells)".
                // SelectedDataType must be non-null.
                var yTitle = SelectedDataType.Description;
                if (IsNormalized && !yTitle.EndsWith(NormalizationLabel + ")"))
                {
                    yTitle = yTitle.Substring(0, yTitle.Length - 1);
                    yTitle += "/" + NormalizationLabel + ")";
                }

                // With baseline on outside Normalized mode, the percentage label replaces the
                // title built above.
                if (BaselineState && SelectedDataMode.CalculatedResultType != CalculatedResultType.Normalized)
                {
                    yTitle = SelectedDataType.PercentageLabel;
                }

                return yTitle;
            }
        }

        /// <summary>
        ///     Sets the assay.
        /// </summary>
        /// <param name="assay">The assay.</param>
        public override void SetAssay(IXfeAssay assay)
        {
            // Clears every chart collection and marker before the base switches assays, so no
            // line, bar or marker of the previous assay remains. This must not run after Dispose
            // has nulled these collections.
            LineChartPrimarySeries.Clear();
            LineChartSecondarySeries.Clear();
            LineChartDoseResponseSeries.Clear();
            BarChartData.Clear();
            Y1ValueMarkers.Clear();
            Y2ValueMarkers.Clear();
            DoseY1ValueMarkers.Clear();
            LevelData.Clear();
            base.SetAssay(assay);
        }

        /// <summary>
        /// Selects the titrate.
        /// </summary>
        /// <param name="titrate">The titrate.</param>
        public void SelectTitrate(TitrateCompound titrate)
        {
            // Selects every group of the compound through the base Select with a group source.
            foreach (WellGroup group in titrate.AllGroups)
            {
                Select(SourceType.Group, group.Ordinal, true);
            }
        }

        #endregion dat aloaders and handling

        #region methods implemented form base classes

        /// <summary>
        /// Updates the well data.
        /// </summary>
        protected override void UpdateWellData()
        {
            // Once the base has updated the wells, bars are rebuilt for the current bar source.
            base.UpdateWellData();

            UpdateBarChartData();
        }

        /// <summary>
        /// Updates the group list.
        /// </summary>
        /// <param name="data">The data.</param>
        protected override void UpdateGroupList(CalculatedData data)
        {
            // Marshals to the UI thread before the base updates the group list.
            if (NeedInvoke)
            {
                BeginInvoke(() =>
                {
                    UpdateGroupList(data);
                });
                return;
            }
            base.UpdateGroupList(data);
        }

        /// <summary>
        /// Updates the primary line chart data.
        /// </summary>
        /// <param name="data">The data.</param>
        private void UpdateLineChartPrimaryData(CalculatedData data)
        {
            // Held for the whole update, including the dose pipeline and the call to
            // LoadDoseResponseGraphSeries, which takes the same lock again.
            lock (_lock)
            {
                // Results of the other source kind are ignored, so the primary series always match
                // LineChartSource.
                if (data.SourceType == LineChartSource)
                {
                    if (data.SourceType == SourceType.Well)
                    {
                        var groupPoints = GetDataPointsFromWellData(data);

                        UpdateWellData(LineChartPrimarySeries, groupPoints);
                    }
                    // Group results drive the dose pipeline only when at least one group series
                    // exists, because CollectDoseResponseData reads LineChartPrimarySeries[0] for
                    // the number of measurements. The steps run in this order: collect dose data,
                    // set the dose axis, notify both settings, then publish the dose series.
                    if (data.SourceType == SourceType.Group)
                    {
                        UpdateGroupData(LineChartPrimarySeries, data, true);

                        if (LineChartPrimarySeries.Count > 0)
                        {
                            CollectDoseResponseData();
                            UpdateDoseAxis();
                            RaisePropertyChanged(() => Settings);
                            RaisePropertyChanged(() => DoseSettings);
                            LoadDoseResponseGraphSeries();
                        }
                    }
                    // UpdateY1Axis ends with ResyncTitratesLineChart, which re-adds the remembered
                    // display lines that CollectDoseResponseData cleared.
                    UpdateY1Axis();
                    // Compounds already selected on the assay have their groups selected again, so
                    // the new series show the same selection as the old ones.
                    foreach (TitrateCompound compound in Assay.TitrateCompounds)
                    {
                        if (compound.IsSelected)
                        {
                            SelectTitrate(compound);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called when [well selection change].
        /// </summary>
        /// <param name="args">The <see cref="IsSelectedChangedEventArgs"/> instance containing the event data.</param>
        public override void SelectionChanged(object args)
        {
            // Point-to-point is not offered while baseline is on, and then both flags are forced
            // off. Otherwise the flags come from the dialog. The dose dialog is handled second, so
            // its values are the ones kept when both dialogs allow point-to-point.
            this._optionsDialog.CanShowPointToPoint = !BaselineState;
            if (!this._optionsDialog.CanShowPointToPoint)
            {
                IsPointToPoint = false;
                Y2PointToPoint = false;
            }
            else
            {
                IsPointToPoint = _optionsDialog.Y1PointToPoint;
                Y2PointToPoint = _optionsDialog.Y2PointToPoint;
            }

            this._doseOptionsDialog.CanShowPointToPoint = !BaselineState;
            if (!_doseOptionsDialog.CanShowPointToPoint)
            {
                IsPointToPoint = false;
                Y2PointToPoint = false;
            }
            else
            {
                IsPointToPoint = _doseOptionsDialog.Y1PointToPoint;
                Y2PointToPoint = _doseOptionsDialog.Y2PointToPoint;
            }

            // The base handles the selection itself after the flags are set.
            base.SelectionChanged(args);
        }

        /// <summary>
        /// Updates the line chart secondary data.
        /// </summary>
        /// <param name="data">The data.</param>
        private void UpdateLineChartSecondaryData(CalculatedData data)
        {
            // Ignores results whose type differs from the current Y2 analyte.
            if (data.CalculationType == SelectedAnalyteY2.CalculationType)
            {
                if (data.SourceType == SourceType.Well)
                {
                    var groupPoints = GetDataPointsFromWellData(data);

                    UpdateWellData(LineChartSecondarySeries, groupPoints);
                }

                if (data.SourceType == SourceType.Group)
                {
                    UpdateGroupData(LineChartSecondarySeries, data, true);
                }

                UpdateY2Axis();
            }
        }

        #endregion methods implemented form base classes

        #region chart data and axes updated

        /// <summary>
        /// Updates the Y1 axis.
        /// </summary>
        private void UpdateY1Axis()
        {
            // Callable off the UI thread. It re-posts itself and returns.
            if (NeedInvoke)
            {
                BeginInvoke(UpdateY1Axis);
                return;
            }

            // Bounds come from the base auto-min and auto-max over every primary series, not only
            // the displayed ones.
            var min = GetAutoMin(LineChartPrimarySeries);
            var max = GetAutoMax(LineChartPrimarySeries);
            // All-zero data is widened to -1..1, so the range is non-zero and the negative-minimum
            // branch runs.
            if (min == 0 && max == 0)
            {
                min--;
                max++;
            }

            // Adds 5% headroom above the data. With min -2 and max 8 the range is 10, so max
            // becomes 8.5.
            double range = max - min;
            max += 5 * range / 100.0;
            // With a negative minimum the interval starts at the magnitude of the rounded minimum,
            // and units is the rounded span divided by that step. The loops halve or double until
            // there are 5 to 15 units. If the rounded bounds come out as -1 and 20, step 1 gives
            // 21 units, which halve to 10.5 with step 2.
            if (min < 0)
            {
                double step = MathExtensions.RoundFloor(min, max) * -1;
                double units = (MathExtensions.RoundCeiling(max, min) - MathExtensions.RoundFloor(min, max)) / step;
                while (units < 5)
                {
                    units *= 2;
                    step /= 2;
                }

                while (units > 15)
                {
                    units /= 2;
                    step *= 2;
                }

                // When the loops end in range, both dialogs get the same bounds and interval, the
                // display lines are re-added and the method returns.
                if (units >= 5 && units <= 15)
                {
                    Settings.Y1AutoMin = MathExtensions.RoundFloor(min, max);
                    Settings.Y1AutoMax = MathExtensions.RoundCeiling(max, min);
                    Settings.Y1Interval = step;
                    DoseSettings.Y1AutoMin = MathExtensions.RoundFloor(min, max);
                    DoseSettings.Y1AutoMax = MathExtensions.RoundCeiling(max, min);
                    DoseSettings.Y1Interval = step;
                    ResyncTitratesLineChart();
                    return;
                }
            }
            else
            {
                // With a non-negative minimum, an auto-mode axis has its interval cleared so the
                // chart chooses its own.
                if (Settings.Y1AutoMode)
                {
                    Settings.Y1Interval = null;
                }
                if(DoseSettings.Y1AutoMode)
                {
                    DoseSettings.Y1Interval = null;
                }
            }

            // Fallback bounds, set for a non-negative minimum or when the loops above did not end
            // in range.
            Settings.Y1AutoMin = MathExtensions.RoundFloor(min, max);
            DoseSettings.Y1AutoMin = MathExtensions.RoundFloor(min, max);
            Settings.Y1AutoMax = MathExtensions.RoundCeiling(max, min);
            DoseSettings.Y1AutoMax = MathExtensions.RoundCeiling(max, max);
            ResyncTitratesLineChart();
        }

        /// <summary>
        /// Updates the X2 axis.
        /// </summary>
        private void UpdateDoseAxis()
        {
            // The dose axis maximum is the largest highest concentration across compounds, each
            // converted to NormalizedUnit. A compound whose highest dose is 50 µM, with
            // NormalizedUnit "M", contributes 5e-5.
            double maxConcentration = 0;
            string concentrationUnit = string.Empty;
            string compoundName = string.Empty;
            foreach (TitrateCompound compound in TitrateCompounds)
            {
                double normalizeFactor = 1;

                if (compound.ConcentrationUnit != NormalizedUnit)
                {
                    normalizeFactor = FindConversionFactor(compound.ConcentrationUnit, NormalizedUnit);
                }

                // A factor of 1 means the units already match or the pair is not in
                // FindConversionFactor's table, so the value is used as it is.
                if (normalizeFactor == 1)
                {
                    if (compound.HighestConcentration > maxConcentration)
                        maxConcentration = (double)compound.HighestConcentration;
                }
                else
                {
                    double convertedConcentration = (double)compound.HighestConcentration * normalizeFactor;
                    if (convertedConcentration > maxConcentration)
                        maxConcentration = convertedConcentration;
                }
            }

            concentrationUnit = NormalizedUnit;
            // The low dose comes from GetLowDose, a power of ten at or just below the smallest
            // dose under 1.
            DoseSettings.LowDose = GetLowDose();
            DoseSettings.HighDose = maxConcentration;
            DoseSettings.LogBase = DoseSettings.LogBase;
            DoseSettings.XAutoLogMin = DoseSettings.LowDose;
            DoseSettings.XAutoMin = 0;
            // The linear maximum gets 10% headroom, so 5e-5 becomes 5.5e-5. The logarithmic
            // maximum is one LogBase step above the data, so 5e-5 with base 10 becomes 5e-4.
            DoseSettings.XAutoMax = maxConcentration + (maxConcentration * 0.1);
            DoseSettings.XAutoLogMax = maxConcentration * DoseSettings.LogBase;
            // XMinor mirrors XMajor only on a logarithmic axis, and is 0 when XMajor is null or
            // the axis is linear.
            if (DoseSettings.XAxisType == NumericScaleMode.Logarithmic)
            {
                if (DoseSettings.XMajor != null)
                    XMinor = (double)DoseSettings.XMajor;
                else
                    XMinor = 0;
            }
            else
                XMinor = 0;

            if (compoundName != string.Empty)
            {
                DoseSettings.XAxisTitle = compoundName + " Dose (" + concentrationUnit + ")";
            }
            else
            {
                // The title reads "Dose (unit)". The word "Dose" is what
                // DoseSettingsPropertyChanged looks for before publishing error bar changes.
                DoseSettings.XAxisTitle = "Dose (" + concentrationUnit + ")";
            }

            RaisePropertyChanged(() => DoseSettings);
        }

        /// <summary>
        /// Finds the smallest converted concentration below 1 among compounds with more than one
        /// concentration, then returns the power of ten at or below it. For 0.003, three
        /// multiplications by 10 give about 3 with exp -3, so the result is 0.001. When nothing is
        /// below 1, low stays 1 and the result is 0.1.
        /// </summary>
        private double GetLowDose()
        {
            double low = 1;
            foreach (TitrateCompound compound in TitrateCompounds)
            {
                double normalizeFactor = 1;

                if (compound.ConcentrationUnit != NormalizedUnit)
                {
                    normalizeFactor = FindConversionFactor(compound.ConcentrationUnit, NormalizedUnit);
                }
                // Compounds with a single concentration are skipped and never lower the result.
                if (compound.AllConcentrations.Count > 1)
                {
                    foreach (double? concentration in compound.AllConcentrations.ToList())
                    {
                        var convertedConcentration = (double)concentration * normalizeFactor;
                        // Values of 1 or more are ignored, so low never rises above its starting
                        // 1.
                        if (convertedConcentration < 1)
                        {
                            if (convertedConcentration < low)
                                low = convertedConcentration;
                        }
                    }
                }
            }

            double exp = 0;
            if (low < 1)
            {
                // Since low is at most 1 here, the else branch runs only when low is exactly 1,
                // and its loop then never runs.
                while (low <= 1)
                {
                    low *= 10;
                    exp -= 1;
                }
            }
            else
            {
                while (low > 10)
                {
                    low /= 10;
                    exp += 1;
                }
            }

            // An exact 1 steps one decade down, giving 10^-1. After the loop in the first branch
            // low is always above 1, so this applies only to the else branch.
            if (low == 1)
                exp -= 1;
            return (System.Math.Pow(10, exp));
        }

        /// <summary>
        /// Updates the Y2 axis.
        /// </summary>
        private void UpdateY2Axis()
        {
            // Works like UpdateY1Axis but without the 5% headroom, and it updates only the kinetic
            // Settings, since the dose chart has no Y2.
            if (NeedInvoke)
            {
                BeginInvoke(UpdateY2Axis);
                return;
            }

            var min = GetAutoMin(LineChartSecondarySeries);
            var max = GetAutoMax(LineChartSecondarySeries);
            if (min == 0 && max == 0)
            {
                min--;
                max++;
            }

            if (min < 0)
            {
                double step = MathExtensions.RoundFloor(min, max) * -1;
                double units = (MathExtensions.RoundCeiling(max, min) - MathExtensions.RoundFloor(min, max)) / step;
                while (units < 5)
                {
                    units *= 2;
                    step /= 2;
                }

                while (units > 15)
                {
                    units /= 2;
                    step *= 2;
                }

                if (units >= 5 && units <= 15)
                {
                    Settings.Y2AutoMin = MathExtensions.RoundFloor(min, max);
                    Settings.Y2AutoMax = MathExtensions.RoundCeiling(max, min);
                    Settings.Y2Interval = step;
                    return;
                }
            }
            else if (Settings.Y2AutoMode)
            {
                Settings.Y2Interval = null;
            }

            Settings.Y2AutoMin = MathExtensions.RoundFloor(min, max);
            Settings.Y2AutoMax = MathExtensions.RoundCeiling(max, min);
        }

        #endregion chart data and axes updated

        #region output and export

        /// <summary>
        ///     Exports the header.
        /// </summary>
        /// <param name="sheet">The sheet.</param>
        /// <returns></returns>
        private int GetExportHeader(Infragistics.Documents.Excel.Worksheet sheet)
        {
            // Returns the row that follows the header block: 5 by default, 6 when normalization is
            // available, and 7 when baseline is on, even without a normalization row.
            var rowIdx = 5;
            try
            {
                // The label cells of the first four rows span the first two columns. These region
                // calls take zero-based row and column numbers, while GetCell uses A1-style names.
                sheet.MergedCellsRegions.Add(0, 0, 0, 1);
                sheet.MergedCellsRegions.Add(1, 0, 1, 1);
                sheet.MergedCellsRegions.Add(2, 0, 2, 1);
                sheet.MergedCellsRegions.Add(3, 0, 3, 1);

                sheet.GetCell("A1").Value = "Assay";
                sheet.GetCell("A1").CellFormat.Font.Bold =
                    Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                sheet.GetCell("A2").Value = "Run Date";
                sheet.GetCell("A2").CellFormat.Font.Bold =
                    Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                sheet.GetCell("A3").Value = "Instrument ID";
                sheet.GetCell("A3").CellFormat.Font.Bold =
                    Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                sheet.GetCell("A4").Value = "Background Correction";
                sheet.GetCell("A4").CellFormat.Font.Bold =
                    Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                // The normalization row is written only when normalization is possible, and it
                // shows On or Off.
                if (CanNormalize)
                {
                    sheet.MergedCellsRegions.Add(4, 0, 4, 1);
                    sheet.GetCell("A5").Value = "Normalization";
                    sheet.GetCell("A5").CellFormat.Font.Bold =
                        Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                    sheet.GetCell("C5").Value = IsNormalized ? "On" : "Off";
                    rowIdx = 6;
                }

                // The baseline row is written only while baseline is on.
                if (BaselineState)
                {
                    sheet.MergedCellsRegions.Add(5, 0, 5, 1);
                    sheet.GetCell("A6").Value = "Baseline";
                    sheet.GetCell("A6").CellFormat.Font.Bold =
                        Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                    sheet.GetCell("C6").Value = "On";
                    rowIdx = 7;
                }

                sheet.GetCell("C1").Value = Assay.Name;
                // The run date uses the general short "g" format and is empty when the assay has
                // never run.
                sheet.GetCell("C2").Value =
                    Assay.LastRunOn == null ? "" : ((DateTime) Assay.LastRunOn).ToString("g");
                sheet.GetCell("C3").Value = Assay.InstrumentSerialNumber;
                sheet.GetCell("C4").Value = IsBackgroundCorrectionOn ? "On" : "Off";
            }
            catch (Exception ex)
            {
                // On failure the sheet may be partly written, and the row index reached so far is
                // still returned.
                ExceptionHelper.HandleException(ex);
            }

            return rowIdx;
        }

        /// <summary>
        ///     Exports the data.
        /// </summary>
        /// <param name="sheet">The sheet.</param>
        /// <param name="calcType">Type of the calc.</param>
        /// <param name="lineChartSeries">The line chart series.</param>
        private void ExportData(Infragistics.Documents.Excel.Worksheet sheet, string calcType,
            IEnumerable<IChartGroup> lineChartSeries)
        {
            // Kinetic layout: header block, a title row with the sheet name, calculation type and
            // source, a blank row, a heading row, then one row per time point.
            var rowIdx = GetExportHeader(sheet);
            // Leaves one row after the header before the title row.
            rowIdx += 1;
            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, 1)).Value = sheet.Name + ":";
            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, 1)).CellFormat.Font.Bold =
                Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, 2)).Value = calcType;

            // Add Graph Source type
            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, 5)).Value = "Source:";
            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, 5)).CellFormat.Font.Bold =
                Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, 6)).Value = LineChartSource.ToString();
            rowIdx += 2;

            // numCols tracks the widest column used, for the widths at the end. maxIdx tracks the
            // deepest data row, for the bottom borders. Time goes in column 1 and data starts in
            // column 2.
            var numCols = 3;
            var maxIdx = rowIdx;
            var colIdx = 2;
            // Well mode gives each series that is not excluded one column headed by its Tag. The
            // time column is filled only from the first included series.
            if (LineChartSource == SourceType.Well)
            {
                var isFirst = true;
                foreach (var data in lineChartSeries)
                {
                    if (!data.IsExcluded)
                    {
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).Value = data.Tag;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.Font.Bold =
                            Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.LeftBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.RightBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.TopBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.BottomBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        // Later series line up row by row with the first series' times through
                        // index i.
                        for (var i = 0; i < data.Data.Count(); i++)
                        {
                            if (isFirst)
                            {
                                if (i == 0)
                                {
                                    sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx - 1)).Value =
                                        "Time (min)";
                                    sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx - 1)).CellFormat
                                            .Font.Bold =
                                        Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                                    sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx - 1)).CellFormat
                                            .LeftBorderStyle =
                                        Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                                    sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx - 1)).CellFormat
                                            .RightBorderStyle =
                                        Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                                    sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx - 1)).CellFormat
                                            .TopBorderStyle =
                                        Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                                    sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx - 1)).CellFormat
                                            .BottomBorderStyle =
                                        Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                                }

                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1, colIdx - 1)).Value =
                                    data.Data[i].Data1;
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1, colIdx - 1))
                                        .CellFormat.LeftBorderStyle =
                                    Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1, colIdx - 1))
                                    .CellFormat.FormatString = "0.00000";
                            }

                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1, colIdx))
                                    .CellFormat.LeftBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1, colIdx))
                                    .CellFormat.RightBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                            // Baseline values are percentages, so they are divided by 100 and
                            // shown in percent format: 85 shows as 85.00000%.
                            if (BaselineState)
                            {
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1, colIdx)).Value =
                                    data.Data[i].Data2 / 100;
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1, colIdx))
                                    .CellFormat.FormatString = "0.00000%";
                            }
                            else
                            {
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1, colIdx)).Value =
                                    data.Data[i].Data2;
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1, colIdx))
                                    .CellFormat.FormatString = "0.00000";
                            }

                            // Tracks the deepest row written so the bottom border lands under the
                            // longest column.
                            if (rowIdx + i + 1 > maxIdx)
                            {
                                maxIdx = rowIdx + i + 1;
                            }
                        }

                        sheet.GetCell(ExcelExportHelper.GetCellID(maxIdx, 1)).CellFormat.BottomBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(maxIdx, colIdx)).CellFormat.BottomBorderStyle
                            = Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        // Moves to the next column only for included series, so excluded wells
                        // leave no gap.
                        colIdx += 1;
                        isFirst = false;
                        if (colIdx > numCols)
                        {
                            numCols = colIdx;
                        }
                    }
                }
            }
            else
            {
                // Group mode gives each group one value column, or two when error correction is
                // on. With error correction an extra sub-heading row holds "Value" and the error
                // type, and srcIdx moves the data rows down by one.
                var isFirst = true;
                var srcIdx = 0;
                if (SelectedErrorCorrection != ErrorType.None)
                {
                    srcIdx += 1;
                }

                foreach (var data in lineChartSeries)
                {
                    // Every group series passed in is written, whatever its exclusion flag. The
                    // kinetic export passes only the displayed lines.
                    sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).Value = data.GroupName;
                    sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.Font.Bold =
                        Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                    sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.LeftBorderStyle =
                        Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                    sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.TopBorderStyle =
                        Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                    if (SelectedErrorCorrection != ErrorType.None)
                    {
                        sheet.MergedCellsRegions.Add(rowIdx - 1, colIdx - 1, rowIdx - 1, colIdx);
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.Alignment =
                            Infragistics.Documents.Excel.HorizontalCellAlignment.Center;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx + 1)).CellFormat.TopBorderStyle
                            = Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.TopBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx + 1)).CellFormat
                                .RightBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx)).Value = "Value";
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx)).CellFormat
                                .Alignment =
                            Infragistics.Documents.Excel.HorizontalCellAlignment.Center;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx)).CellFormat
                                .LeftBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx)).CellFormat
                                .BottomBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx)).CellFormat.Font
                                .Bold =
                            Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx + 1)).Value =
                            SelectedErrorCorrection.ToString();
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx + 1)).CellFormat
                                .Font
                                .Bold =
                            Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx + 1)).CellFormat
                                .Alignment =
                            Infragistics.Documents.Excel.HorizontalCellAlignment.Center;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx + 1)).CellFormat
                                .RightBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx + 1)).CellFormat
                                .BottomBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                    }
                    else
                    {
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.BottomBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.RightBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.TopBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                    }

                    // Time values come from the first group only, and later groups line up with
                    // them by row index.
                    for (var i = 0; i < data.Data.Count(); i++)
                    {
                        if (isFirst)
                        {
                            if (i == 0)
                            {
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx - 1))
                                        .Value =
                                    "Time (min)";
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx - 1))
                                        .CellFormat
                                        .Font.Bold =
                                    Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx - 1))
                                        .CellFormat
                                        .LeftBorderStyle =
                                    Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx - 1))
                                        .CellFormat
                                        .RightBorderStyle =
                                    Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx - 1))
                                        .CellFormat.TopBorderStyle =
                                    Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + srcIdx, colIdx - 1))
                                        .CellFormat.BottomBorderStyle =
                                    Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                            }

                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + srcIdx, colIdx - 1))
                                    .Value =
                                data.Data[i].Data1;
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + srcIdx, colIdx - 1))
                                .CellFormat.FormatString = "0.00000";
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + srcIdx, colIdx - 1))
                                    .CellFormat.LeftBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + srcIdx, colIdx - 1))
                                    .CellFormat.RightBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        }

                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + srcIdx, colIdx)).Value =
                            data.Data[i].Data2;
                        if (BaselineState)
                        {
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + srcIdx, colIdx)).Value =
                                data.Data[i].Data2 / 100;
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + srcIdx, colIdx))
                                .CellFormat.FormatString = "0.00000%";
                        }
                        else
                        {
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + srcIdx, colIdx)).Value =
                                data.Data[i].Data2;
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + srcIdx, colIdx))
                                .CellFormat.FormatString = "0.00000";
                        }

                        // With error correction on, the column next to each value holds DataError2
                        // with the same five-decimal format.
                        if (SelectedErrorCorrection != ErrorType.None)
                        {
                            sheet.GetCell(
                                ExcelExportHelper.GetCellID(rowIdx + i + 1 + srcIdx,
                                    colIdx + 1)).Value = data.Data[i].DataError2;
                            sheet.GetCell(
                                ExcelExportHelper.GetCellID(rowIdx + i + 1 + srcIdx,
                                    colIdx + 1)).CellFormat.FormatString = "0.00000";
                            sheet.GetCell(
                                    ExcelExportHelper.GetCellID(rowIdx + i + 1 + srcIdx, colIdx + 1))
                                    .CellFormat.RightBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        }
                        else
                        {
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + srcIdx, colIdx))
                                    .CellFormat.RightBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        }

                        if (rowIdx + i + 1 + srcIdx > maxIdx)
                        {
                            maxIdx = rowIdx + i + 1 + srcIdx;
                        }
                    }

                    if (SelectedErrorCorrection != ErrorType.None)
                    {
                        sheet.GetCell(ExcelExportHelper.GetCellID(maxIdx, colIdx)).CellFormat.BottomBorderStyle
                            = Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(maxIdx, colIdx + 1)).CellFormat
                                .BottomBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                    }
                    else
                    {
                        sheet.GetCell(ExcelExportHelper.GetCellID(maxIdx, colIdx)).CellFormat.BottomBorderStyle
                            = Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                    }

                    sheet.GetCell(ExcelExportHelper.GetCellID(maxIdx, 1)).CellFormat.BottomBorderStyle =
                        Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                    // Moves past the value column, and past the error column when error correction
                    // is on.
                    if (SelectedErrorCorrection != ErrorType.None)
                    {
                        colIdx += 2;
                    }
                    else
                    {
                        colIdx += 1;
                    }

                    isFirst = false;
                    if (colIdx > numCols)
                    {
                        numCols = colIdx;
                    }
                }
            }

            // Sets each of the first numCols columns to 130 pixels.
            for (var i = 0; i < numCols; i++)
            {
                sheet.Columns[i].SetWidth(130, Infragistics.Documents.Excel.WorksheetColumnWidthUnit.Pixel);
            }

            rowIdx = maxIdx + 2;
        }

        /// <summary>
        ///     Exports the data.
        /// </summary>
        /// <param name="sheet">The sheet.</param>
        /// <param name="calcType">Type of the calc.</param>
        private void ExportData(Infragistics.Documents.Excel.Worksheet sheet, string calcType,
            int selectedMeasurementNumber, IEnumerable<DoseResponseMeasurement> doseResponseMeasurements)
        {
            // Dose layout: header block, a measurement number row, a title row, a blank row, then
            // one block per compound with headings and one row per dose.
            int rowIdx = GetExportHeader(sheet);
            rowIdx += 1;
            //add currently selected measurement

            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, 1)).Value = "Measurement:";
            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, 1)).CellFormat.Font.Bold =
                Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, 2)).Value = selectedMeasurementNumber;
            rowIdx += 1;

            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, 1)).Value = sheet.Name + ":";
            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, 1)).CellFormat.Font.Bold =
                Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, 2)).Value = calcType;
            rowIdx += 2;

            var numCols = 3;
            var colIdx = 1;
            var dataIdx = 1;
            // Only measurements whose number matches the argument are written. Within them,
            // compounds with no dose points get no block.
            foreach (
                var data in
                doseResponseMeasurements.Where(
                    doseResponse => doseResponse.MeasurementNumber == selectedMeasurementNumber))
            {
                foreach (var compoundData in data.CompoundDataSet)
                {
                    if (compoundData.DoseResponseData.Count != 0)
                    {
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).Value =
                            compoundData.CompoundName;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.Font.Bold =
                            Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.LeftBorderStyle
                            = Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.TopBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        if (SelectedErrorCorrection != ErrorType.None)
                        {
                            // The merged region above each block spans two columns, or three when
                            // error correction is on.
                            sheet.MergedCellsRegions.Add(rowIdx - 1, colIdx - 1, rowIdx - 1, colIdx + 1);
                        }
                        else
                        {
                            sheet.MergedCellsRegions.Add(rowIdx - 1, colIdx - 1, rowIdx - 1, colIdx);
                        }

                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.Alignment =
                            Infragistics.Documents.Excel.HorizontalCellAlignment.Center;
                        if (SelectedErrorCorrection != ErrorType.None)
                        {
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx + 1)).CellFormat
                                    .TopBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx + 2)).CellFormat
                                    .TopBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx + 2)).CellFormat
                                    .RightBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        }
                        else
                        {
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx + 1)).CellFormat
                                    .TopBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx + 1)).CellFormat
                                    .RightBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        }

                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx, colIdx)).CellFormat.TopBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        // The dosage heading takes its unit from the compound's first dose point.
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx)).Value =
                            "Dosage (" + compoundData.DoseResponseData[0].DoseUnit + ")";
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx)).CellFormat
                                .Alignment =
                            Infragistics.Documents.Excel.HorizontalCellAlignment.Center;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx)).CellFormat
                                .LeftBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx)).CellFormat
                                .BottomBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx)).CellFormat.Font
                                .Bold =
                            Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx + 1)).Value =
                            "Value";
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx + 1)).CellFormat
                                .Alignment =
                            Infragistics.Documents.Excel.HorizontalCellAlignment.Center;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx + 1)).CellFormat
                                .BottomBorderStyle =
                            Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx + 1)).CellFormat
                                .Font.Bold =
                            Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                        if (SelectedErrorCorrection != ErrorType.None)
                        {
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx + 2)).Value =
                                SelectedErrorCorrection.ToString();
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx + 2))
                                    .CellFormat.Font.Bold =
                                Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx + 2))
                                    .CellFormat.Alignment =
                                Infragistics.Documents.Excel.HorizontalCellAlignment.Center;
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx + 2))
                                    .CellFormat.RightBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx + 2))
                                    .CellFormat.BottomBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        }
                        else
                        {
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + dataIdx, colIdx + 1))
                                    .CellFormat.RightBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                        }

                        // Writes one row per dose point: the dose, the response value as a percent
                        // under baseline, and the error when error correction is on.
                        for (var i = 0;
                            i < compoundData.DoseResponseData.Count;
                            i++)
                        {
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + dataIdx, colIdx))
                                    .Value =
                                compoundData.DoseResponseData[i].Dose;
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + dataIdx, colIdx))
                                .CellFormat.FormatString = "0.00000";
                            sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + dataIdx, colIdx))
                                    .CellFormat.LeftBorderStyle =
                                Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                            if (BaselineState)
                            {
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + dataIdx, colIdx + 1))
                                        .Value =
                                    compoundData.DoseResponseData[i].RateValue / 100;
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + dataIdx, colIdx + 1))
                                    .CellFormat.FormatString = "0.00000%";
                            }
                            else
                            {
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + dataIdx, colIdx + 1))
                                        .Value =
                                    compoundData.DoseResponseData[i].RateValue;
                                sheet.GetCell(
                                        ExcelExportHelper.GetCellID(rowIdx + i + 1 + dataIdx, colIdx + 1))
                                    .CellFormat.FormatString = "0.00000";
                            }

                            if (SelectedErrorCorrection == ErrorType.None)
                            {
                                sheet.GetCell(
                                        ExcelExportHelper.GetCellID(rowIdx + i + 1 + dataIdx,
                                            colIdx + 1)).CellFormat
                                        .RightBorderStyle =
                                    Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                            }

                            if (SelectedErrorCorrection != ErrorType.None)
                            {
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + dataIdx, colIdx + 2))
                                        .Value =
                                    compoundData.DoseResponseData[i].RateError;
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + dataIdx, colIdx + 2))
                                    .CellFormat.FormatString = "0.00000";
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + dataIdx, colIdx + 2))
                                        .CellFormat.RightBorderStyle =
                                    Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                            }

                            // The last row of each block gets a bottom border on every column of
                            // the block.
                            if (i == compoundData.DoseResponseData.Count - 1)
                            {
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + dataIdx, colIdx))
                                        .CellFormat.BottomBorderStyle =
                                    Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                                sheet.GetCell(ExcelExportHelper.GetCellID(rowIdx + i + 1 + dataIdx, colIdx + 1))
                                        .CellFormat.BottomBorderStyle =
                                    Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                                if (SelectedErrorCorrection != ErrorType.None)
                                {
                                    sheet.GetCell(
                                            ExcelExportHelper.GetCellID(rowIdx + i + 1 + dataIdx,
                                                colIdx + 2))
                                            .CellFormat
                                            .BottomBorderStyle =
                                        Infragistics.Documents.Excel.CellBorderLineStyle.Medium;
                                }
                            }
                        }

                        // Moves to the next block, three columns wide with error correction and
                        // two without.
                        if (SelectedErrorCorrection != ErrorType.None)
                        {
                            colIdx += 3;
                        }
                        else
                        {
                            colIdx += 2;
                        }

                        if (colIdx > numCols)
                        {
                            numCols = colIdx;
                        }
                    }
                }
            }

            for (var i = 0; i < numCols; i++)
            {
                sheet.Columns[i].SetWidth(130, Infragistics.Documents.Excel.WorksheetColumnWidthUnit.Pixel);
            }

            rowIdx = rowIdx + dataIdx + 1;
        }

        /// <summary>
        ///     Called when [group rate data].
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="exception">The exception.</param>
        protected override void OnGroupRateData(ICalculatedData data, Exception exception)
        {
            // Bars are rebuilt only when the bar source matches the data kind. Rate data of the
            // other kind only updates the base state.
            base.OnGroupRateData(data, exception);

            if (BarChartSource == SourceType.Group)
            {
                UpdateBarChartGroupData();
            }
        }

        /// <summary>
        ///     Called when [well rate data].
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="exception">The exception.</param>
        protected override void OnWellRateData(ICalculatedData data, Exception exception)
        {
            base.OnWellRateData(data, exception);

            if (BarChartSource == SourceType.Well)
            {
                UpdateBarChartWellData();
            }
        }

        /// <summary>
        ///     Updates the bar chart data.
        /// </summary>
        private void UpdateBarChartData()
        {
            // Picks the well or group builder from the current bar source.
            if (BarChartSource == SourceType.Well)
            {
                UpdateBarChartWellData();
            }
            else
            {
                UpdateBarChartGroupData();
            }
        }

        /// <summary>
        ///     Updates the bar chart group data.
        /// </summary>
        protected virtual void UpdateBarChartGroupData()
        {
            // Does nothing until a measurement is selected. This is checked before marshalling, so
            // no empty call is queued.
            if (SelectedMeasurement == null)
            {
                return;
            }

            if (NeedInvoke)
            {
                BeginInvoke(UpdateBarChartGroupData);
                return;
            }

            try
            {
                // The first pass keeps one bar per group ordinal. Wells are walked in ordinal
                // order, so new bars are added in that order.
                foreach (var well in _wells.Where(g => g.Group != null).OrderBy(w => w.Group.Ordinal))
                {
                    try
                    {
                        if (well == null || well.Group == null)
                        {
                            continue;
                        }

                        // If every well of the group is excluded, the group's bar is hidden when
                        // it exists. A new ordinal gets a visible bar, selected only when every
                        // well of the group is selected. An existing bar becomes visible again.
                        if (_wells.Where(w => w.Group != null && w.Group.Ordinal == well.Group.Ordinal).ToList()
                            .All(w => w.IsExcluded))
                        {
                            var gBarChartData =
                                BarChartData.FirstOrDefault(g => well.Group != null && g.Key == well.Group.Ordinal);
                            if (gBarChartData != null)
                            {
                                gBarChartData.IsVisible = false;
                            }
                        }
                        else if (BarChartData.All(g => g.Key != well.Group.Ordinal))
                        {
                            var barChartData = new XfeBarChartDataItem
                                               {
                                                   Key = well.Group.Ordinal,
                                                   Title = well.Group.GroupName,
                                                   GroupColor = well.Group.GroupColor,
                                                   IsSelected =
                                                       _wells.Where(
                                                           g => g.Group != null && g.Group.Ordinal == well.Group.Ordinal)
                                                               .All(g => g.IsSelected),
                                                   IsVisible = true
                                               };
                            BarChartData.Add(barChartData);
                        }
                        else
                        {
                            var barChartData = BarChartData.First(b => b.Key == well.Group.Ordinal);
                            if (barChartData != null)
                            {
                                barChartData.IsVisible = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one well is logged and the loop carries on with the next
                        // one.
                        ExceptionHelper.HandleException(ex);
                    }
                }

                // The second pass copies values for the selected measurement, whose IndexPosition
                // counts from 1. IndexPosition 3 reads Data[2]. With only 2 entries, Data2 is set
                // to 0 and the other fields keep their old values.
                foreach (var dataPoint in GroupRateData)
                {
                    // Entries without data are skipped, as are entries with no matching bar.
                    if ((dataPoint.Data != null) is false)
                    {
                        continue;
                    }

                    var currentSeries = BarChartData.FirstOrDefault(g => g.Key == dataPoint.Key);
                    if (currentSeries == null)
                    {
                        continue;
                    }

                    if (dataPoint.Data.Count < SelectedMeasurement.IndexPosition)
                    {
                        currentSeries.BarChartData.Data2 = 0;
                    }
                    else
                    {
                        var currentMeasurement = dataPoint.Data[SelectedMeasurement.IndexPosition - 1];

                        if (currentMeasurement != null)
                        {
                            currentSeries.BarChartData.SeriesID = currentMeasurement.SeriesID;
                            currentSeries.BarChartData.MeasurementPeriod = currentMeasurement.MeasurementPeriod;
                            // Hidden bars carry zeros, so GetBarChartMax and the chart ignore
                            // them.
                            currentSeries.BarChartData.Data1 = currentSeries.IsVisible
                                ? currentMeasurement.Data1
                                : 0;
                            currentSeries.BarChartData.Data2 = currentSeries.IsVisible
                                ? currentMeasurement.Data2
                                : 0;
                            currentSeries.BarChartData.DataError1 = currentSeries.IsVisible
                                ? currentMeasurement.DataError1
                                : 0;
                            currentSeries.BarChartData.DataError2 = currentSeries.IsVisible
                                ? currentMeasurement.DataError2
                                : 0;
                        }
                    }
                }

                // The setter raises a change only when the value differs, so flipping and
                // restoring it raises two changes. Bound error bars re-read their data while the
                // value ends where it started.
                var temp = BarChartShowErrorBars;
                BarChartShowErrorBars = !BarChartShowErrorBars;
                BarChartShowErrorBars = temp;

                // The axis scale follows the largest visible bar plus its error.
                BarChartAxisScale = GetBarChartMax(BarChartData);
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }

            // Raised even after an exception, so bindings still re-read whatever was built.
            RaisePropertyChanged(() => BarChartData);
        }

        /// <summary>
        ///     Updates the bar chart well data.
        /// </summary>
        protected virtual void UpdateBarChartWellData()
        {
            if (SelectedMeasurement == null)
            {
                return;
            }

            if (NeedInvoke)
            {
                BeginInvoke(UpdateBarChartWellData);
                return;
            }

            // Well bars are keyed by channel, and only wells in a group get one. An excluded
            // well's bar is hidden, not removed.
            foreach (var well in _wells.Where(g => g.Group != null).OrderBy(w => w.Group.Ordinal))
            {
                try
                {
                    if (well == null || well.Group == null)
                    {
                        continue;
                    }

                    if (BarChartData.All(g => g.Key != well.Channel))
                    {
                        var barChartData = new XfeBarChartDataItem
                                           {
                                               Key = well.Channel,
                                               Title = well.Group.GroupName,
                                               WellName = well.WellText,
                                               GroupColor = well.Group.GroupColor,
                                               IsSelected = well.IsSelected,
                                               IsVisible = !well.IsExcluded
                                           };
                        BarChartData.Add(barChartData);
                    }
                    else
                    {
                        var gBarChartData = BarChartData.FirstOrDefault(g => g.Key == well.Channel);
                        if (gBarChartData != null)
                        {
                            gBarChartData.IsVisible = !well.IsExcluded;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
            }


            // Entries too short for the selected measurement are skipped. IndexPosition 3 needs at
            // least 3 entries.
            foreach (var dataPoint in WellRateData)
            {
                if (dataPoint.Data.Count <= SelectedMeasurement.IndexPosition - 1)
                {
                    continue;
                }

                var currentMeasurement = dataPoint.Data[SelectedMeasurement.IndexPosition - 1];
                if (currentMeasurement == null)
                {
                    continue;
                }

                // A bar is matched by SeriesID against its channel key, so well SeriesIDs must
                // equal channels for values to land.
                var currentSeries = BarChartData.FirstOrDefault(g => g.Key == currentMeasurement.SeriesID);
                if (currentSeries != null)
                {
                    currentSeries.BarChartData.SeriesID = currentMeasurement.SeriesID;
                    currentSeries.BarChartData.MeasurementPeriod = currentMeasurement.MeasurementPeriod;
                    currentSeries.BarChartData.Data1 = currentSeries.IsVisible
                        ? currentMeasurement.Data1
                        : 0;
                    currentSeries.BarChartData.Data2 = currentSeries.IsVisible
                        ? currentMeasurement.Data2
                        : 0;
                    currentSeries.BarChartData.DataError1 = currentSeries.IsVisible
                        ? currentMeasurement.DataError1
                        : 0;
                    currentSeries.BarChartData.DataError2 = currentSeries.IsVisible
                        ? currentMeasurement.DataError2
                        : 0;
                }
            }

            // Unlike the group version, this method does not flip the error bar flag or raise a
            // BarChartData change.
            BarChartAxisScale = GetBarChartMax(BarChartData);
        }

        /// <summary>
        /// Gets the bar chart maximum.
        /// </summary>
        /// <param name="series">The series.</param>
        /// <returns></returns>
        private double GetBarChartMax(ObservableCollection<IXfeBarChartData> series)
        {
            double max = 0;
            try
            {
                if (series != null && series.Any())
                {
                    // The scale is the largest visible bar's value plus error. Example: bars
                    // 3 ± 0.5 and 4 ± 1 give 5. Empty or null input gives 0.
                    max += series.Where(s => s.IsVisible)
                        .Select(p => p.BarChartData.Data2 + p.BarChartData.DataError2).DefaultIfEmpty(0).Max();
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }

            return max;
        }

        /// <summary>
        ///     On Data Selection Change
        /// </summary>
        protected override void OnDataSelectionChange()
        {
            base.OnDataSelectionChange();

            // Every reference is checked because this runs during setup and after Dispose, when
            // dialogs or selections may be null.
            if (_optionsDialog != null && SelectedDataType != null && SelectedDataMode != null && _doseOptionsDialog != null)
            {
                // In Normalized mode a rate-type selection is titled with the matching level
                // description: Rate becomes Level, and RelativeFR and both LevelFrom types become
                // RelativeFluorescenceUnits. Any other type keeps its existing titles, since the
                // method returns before Description is used.
                if (SelectedDataMode.CalculatedResultType == CalculatedResultType.Normalized)
                {
                    switch (SelectedDataType.CalculationType)
                    {
                        case CalculationType.Rate:
                            _optionsDialog.Y1AxisTitle = new CalculationDataType() { CalculationType = CalculationType.Level }.Description;
                            _doseOptionsDialog.Y1AxisTitle = new CalculationDataType() { CalculationType = CalculationType.Level }.Description;
                            break;
                        case CalculationType.RelativeFR:
                            _optionsDialog.Y1AxisTitle = new CalculationDataType() { CalculationType = CalculationType.RelativeFluorescenceUnits }.Description;
                            _doseOptionsDialog.Y1AxisTitle = new CalculationDataType() { CalculationType = CalculationType.RelativeFluorescenceUnits }.Description;
                            break;
                        case CalculationType.LevelFromFitCurve:
                            _optionsDialog.Y1AxisTitle = new CalculationDataType() { CalculationType = CalculationType.RelativeFluorescenceUnits }.Description;
                            _doseOptionsDialog.Y1AxisTitle = new CalculationDataType() { CalculationType = CalculationType.RelativeFluorescenceUnits }.Description;
                            break;
                        case CalculationType.LevelFromThreshold:
                            _optionsDialog.Y1AxisTitle = new CalculationDataType() { CalculationType = CalculationType.RelativeFluorescenceUnits }.Description;
                            _doseOptionsDialog.Y1AxisTitle = new CalculationDataType() { CalculationType = CalculationType.RelativeFluorescenceUnits }.Description;
                            break;
                    }

                    return;
                }

                // In DataValue mode both Y1 titles are the selected type's description. OnY1Data
                // may later add suffixes.
                _optionsDialog.Y1AxisTitle = SelectedDataType.Description;
                _doseOptionsDialog.Y1AxisTitle = SelectedDataType.Description;
            }
        }

        /// <summary>
        /// reads the data of the titration
        /// </summary>
        private void ReadTitrationData()
        {
            try
            {
                //Get titrate compounds in assay
                TitrateCompounds = Assay.TitrateCompounds;
                // The dose range starts at 0, and its maximum comes from AssayHelper for this
                // assay.
                MinDose = 0;
                MaxDose = AssayHelper.GetTitrationHighestDose(Assay);
                RaisePropertyChanged(() => TitrateCompounds);
                // Must run after TitrateCompounds is assigned. It sets NormalizedUnit, which every
                // dose conversion reads.
                FindAllTitrateUnits();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }


        /// <summary>
        /// Finds all titrate units of the titrates.
        /// </summary>
        /// <returns></returns>
        private bool FindAllTitrateUnits()
        {
            // Collects each distinct concentration unit. This method does not clear TitrateUnits,
            // so units from earlier reads remain.
            foreach (TitrateCompound compound in TitrateCompounds)
            {
                var unit = compound.ConcentrationUnit;
                if (!TitrateUnits.Contains(unit))
                    TitrateUnits.Add(unit);
            }

            // With one or more units, NormalizedUnit becomes "M", so concentrations are converted
            // to molar. With no compounds it keeps its previous value, which is empty by default.
            if (TitrateUnits.Count == 1)
            {
                NormalizedUnit = "M";
                return false;
            }

            if (TitrateUnits.Count > 1)
            {
                NormalizedUnit = "M";
                return false;
            }

            return false;
        }

        /// <summary>
        /// Collect Titrate concentration and titrate response data.
        /// </summary>
        private void CollectDoseResponseData()
        {
            // Builds DoseResponseMeasurements per measurement number and per compound, with one
            // dose point for each titration concentration that has a matching group series. The
            // display series and markers are cleared first, and ResyncTitratesLineChart restores
            // the lines later.
            try
            {
                DoseResponseMeasurements.Clear();
                LineChartDoseResponseSeries.Clear();
                LineChartPrimaryDisplaySeries.Clear();
                Y1ValueMarkers.Clear();
                DoseY1ValueMarkers.Clear();

                // The number of measurements comes from the first primary series, and the caller
                // makes sure one exists. measureNo counts from 1.
                var noOfMeasurements = LineChartPrimarySeries[0].Data.Count;
                for (var measureNo = 1; measureNo < (noOfMeasurements + 1); measureNo++)
                {
                    var measurements = new DoseResponseMeasurement(measureNo);

                    foreach (TitrateCompound compound in TitrateCompounds)
                    {
                        var compoundDataPoints = new CompoundData(compound.CompoundName, measureNo,
                            compound.CompoundColor);

                        // Each compound's selection and hover state is copied into its
                        // per-measurement data.
                        compoundDataPoints.IsSelected = compound.IsSelected;
                        compoundDataPoints.IsHover = compound.IsHover;

                        double normalizeFactor = 1;
                        if (compound.ConcentrationUnit != NormalizedUnit)
                        {
                            normalizeFactor = FindConversionFactor(compound.ConcentrationUnit, NormalizedUnit);
                        }

                        foreach (var titratePoint in compound.TitrateConcentrations)
                        {
                            DoseDataPoint dataPoint;
                            // A factor of 1 keeps the concentration and its own unit. Otherwise
                            // the value is converted and labelled with NormalizedUnit, so 250 nM
                            // becomes 2.5e-7 M.
                            if (normalizeFactor == 1)
                            {
                                dataPoint = new DoseDataPoint(titratePoint.CompoundName, titratePoint.DisplayName,
                                    titratePoint.DisplayName, measureNo,
                                    titratePoint.Concentration, titratePoint.ConcentrationUnit);
                            }
                            else
                            {
                                double convertedConcentration = titratePoint.Concentration * normalizeFactor;
                                dataPoint = new DoseDataPoint(titratePoint.CompoundName, titratePoint.DisplayName,
                                    titratePoint.DisplayName, measureNo,
                                    convertedConcentration, NormalizedUnit);
                            }

                            foreach (var lineData in LineChartPrimarySeries)
                            {
                                // Names are compared after lowercasing and removing hyphens,
                                // spaces, braces and parentheses, so "Drug-A (10)" and "drug a 10"
                                // both become "druga10". The first matching series wins.
                                var seriesGroupName = lineData.GroupName
                                    .ToLower()
                                    .Replace("-", string.Empty)
                                    .Replace(" ", string.Empty)
                                    .Replace("{", string.Empty)
                                    .Replace("}", string.Empty)
                                    .Replace("(", string.Empty)
                                    .Replace(")", string.Empty);

                                var pointGroupName = dataPoint.GroupName
                                    .ToLower()
                                    .Replace("-", string.Empty)
                                    .Replace(" ", string.Empty)
                                    .Replace("{", string.Empty)
                                    .Replace("}", string.Empty)
                                    .Replace("(", string.Empty)
                                    .Replace(")", string.Empty);

                                if (seriesGroupName == pointGroupName)
                                {
                                    // When the matching series has no data or is too short for
                                    // this measurement, the point is not added.
                                    if ((lineData.Data == null) || ((measureNo == 0) || (measureNo - 1 >= lineData.Data.Count)))
                                    {
                                        break;
                                    }

                                    // The response uses Data2 and DataError2 at index measureNo -
                                    // 1 of the matching series.
                                    dataPoint.RateValue = lineData.Data[measureNo - 1].Data2;
                                    dataPoint.RateError = lineData.Data[measureNo - 1].DataError2;
                                    compoundDataPoints.DoseResponseData.Add(dataPoint);
                                    break;
                                }
                            }

                            // The group lists are set only when the compound has at least one
                            // concentration point.
                            compoundDataPoints.AllGroups = compound.AllGroups;
                            compoundDataPoints.AllGroupNames = compound.AllGroupNames;
                        }

                        measurements.CompoundDataSet.Add(compoundDataPoints);
                    }

                    DoseResponseMeasurements.Add(measurements);
                }

                // Zero markers come back only for dialogs whose zero line is on.
                if (_optionsDialog.ShowY1ZeroLine)
                {
                    Y1ValueMarkers.Add(0);
                }

                if (_doseOptionsDialog.ShowY1ZeroLine)
                {
                    DoseY1ValueMarkers.Add(0);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }


        /// <summary>
        /// Finds the conversion factor between concentration unit and normalized concentration unit.
        /// </summary>
        /// <param name="concUnit">The conc unit.</param>
        /// <param name="normalUnit">The normal unit.</param>
        /// <returns></returns>
        private double FindConversionFactor(string concUnit, string normalUnit)
        {
            // Returns the factor that turns a value in concUnit into normalUnit. Units are
            // compared exactly and case-sensitively, and any pair not listed, including unknown
            // units, gives 1. µM to M gives 1e-6, so 5 µM becomes 5e-6 M.
            double conversionFactor = 1.0;
            if (concUnit == normalUnit) return (conversionFactor);
            switch (normalUnit)
            {
                case "pM":
                    if (concUnit == "nM")
                    {
                        conversionFactor = 1000;
                    }
                    else
                    {
                        if (concUnit == "µM")
                            conversionFactor = 1000000; // = 1e6
                        else
                        {
                            if (concUnit == "mM") conversionFactor = 1000000000; //=1e9
                        }
                    }

                    break;
                case "nM":
                    if (concUnit == "pM")
                    {
                        conversionFactor = 0.001;
                    }
                    else
                    {
                        if (concUnit == "µM")
                            conversionFactor = 1000; //1e3
                        else
                        {
                            if (concUnit == "mM") conversionFactor = 1000000; //=1e6
                        }
                    }

                    break;
                case "µM":
                    if (concUnit == "pM")
                    {
                        conversionFactor = 0.000001; // 1e-6
                    }
                    else
                    {
                        if (concUnit == "nM")
                            conversionFactor = 0.001;
                        else
                        {
                            if (concUnit == "mM") conversionFactor = 1000; //1e3
                        }
                    }

                    break;
                case "mM":
                    if (concUnit == "pM")
                    {
                        conversionFactor = 0.000000001; //1e-9
                    }
                    else
                    {
                        if (concUnit == "nM")
                            conversionFactor = 0.000001; //=1e-6
                        else
                        {
                            if (concUnit == "µM") conversionFactor = 0.001; //1e-3
                        }
                    }

                    break;
                case "M":
                    if (concUnit == "pM")
                    {
                        conversionFactor = 0.000000000001; //1e-12
                    }
                    else
                    {
                        if (concUnit == "nM")
                            conversionFactor = 0.000000001; //1e-9
                        else
                        {
                            if (concUnit == "µM")
                                conversionFactor = 0.000001; //1e-6
                            else
                            {
                                if (concUnit == "mM") conversionFactor = 0.001; //1e-3
                            }
                        }
                    }

                    break;
            }

            return (conversionFactor);
        }

        /// <summary>
        /// Loads the Dose response Data to the Dose response graph data series
        /// </summary>
        private void LoadDoseResponseGraphSeries()
        {
            lock (_lock)
            {
                // Nothing is published while there are no dose measurements. The markers are then
                // left as they are.
                if (DoseResponseMeasurements == null)
                {
                    return;
                }

                if (DoseResponseMeasurements.Count < 1)
                {
                    return;
                }

                // The dose zero marker is cleared and added back below if the dose zero line is
                // on, so only one remains.
                DoseY1ValueMarkers.Clear();

                // Publishes one DoseResponseUpdateEvent, carrying this assay's name, for each
                // measurement matching SelectedMeasurementNumber. Subscribers build the dose
                // series from these.
                foreach (DoseResponseMeasurement doseResponseMeasurement in
                DoseResponseMeasurements.Where(
                        drm => drm.MeasurementNumber == SelectedMeasurementNumber).ToList())
                {
                    var args = new DoseResponseUpdateEventArgs(doseResponseMeasurement, AssayName);
                    EventAggregator.GetEvent<DoseResponseUpdateEvent>().Publish(args);
                }
                if (_doseOptionsDialog.ShowY1ZeroLine)
                {
                    DoseY1ValueMarkers.Add(0);
                }
            }
        }
        #endregion output and export
        #region commands
        /// <summary>
        /// Executes the copy to clipboard.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public override void ExecuteCopyToClipboard(object arg)
        {
            try
            {
                // Wraps the element in a report visual with a header. A non-FrameworkElement
                // argument gives null, which is passed on to the base.
                var visual = GetOutput(arg);
                base.ExecuteCopyToClipboard(visual);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Executes the export.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public override void ExecuteExport(object arg)
        {
            try
            {
                // Exports the same report visual that print and copy use.
                var visual = GetOutput(arg);
                base.ExecuteExport(visual);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        ///     Executes the export graph data.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public override void ExecuteExportGraphData(object arg)
        {
            try
            {
                var output = GetOutput(arg);
                TraceHelper.WriteInfo("ExecuteExportGraphData;");
                // Returns without writing anything when the save dialog yields an empty or
                // whitespace name.
                string fileName = DialogService.GetSaveFileName("Export to Excel", "Excel|*.xlsx");
                if (String.IsNullOrWhiteSpace(fileName)) return;
                Infragistics.Documents.Excel.Workbook workbook = new Infragistics.Documents.Excel.Workbook();
                Infragistics.Documents.Excel.Worksheet sheet = workbook.Worksheets.Add("Y1 Data");
                workbook.SetCurrentFormat(Infragistics.Documents.Excel.WorkbookFormat.Excel2007);
                // Exports only the displayed lines, that is the selected groups, not every primary
                // series.
                ExportData(sheet, SelectedDataType.Description, LineChartPrimaryDisplaySeries);
                workbook.Save(fileName);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Executes the print.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public override void ExecutePrint(object arg)
        {
            try
            {
                var visual = GetOutput(arg);
                base.ExecutePrint(visual);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        ///     Gets the output.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns></returns>
        private Visual GetOutput(object arg)
        {
            // Builds the report header: the data type name, the assay name, the full "G" run time,
            // and the measurement index, with " Normalized" added when values are normalized.
            var visual = arg as FrameworkElement;
            if (visual == null) return null;
            var header = new OutputHeader
                         {
                             Title = string.Format("{0}", SelectedDataType.Name),
                             Subtitle = Assay.Name,
                             Trititle =
                                 string.Format("{0}",
                                     Assay.LastRunOn == null ? "" : ((DateTime)Assay.LastRunOn).ToString("G")),
                             Quadtitle = string.Format("Measurement: {0}{1}", SelectedMeasurement.IndexPosition,
                                 IsNormalized ? " Normalized" : "")
                         };
            // The normalized dose chart drops the " Normalized" suffix from its measurement line.
            if (visual.Name == "DoseResponseChart" &&
                SelectedDataMode.CalculatedResultType == CalculatedResultType.Normalized)
            {
                header.quadtitle.Text = string.Format("Measurement: {0}", SelectedMeasurement.IndexPosition);
            }
            else if (visual.Name == "xfeCompoundList")
            {
                header.quadtitle.Text = "Compound List";
            }

            // The dose grid report gets a compound list built on the spot and bound one-way to
            // this instance's TitrateCompounds and AssayName.
            if (visual.Name == "doseResponseGrid")
            {
                XfeCompoundList compoundList = new XfeCompoundList();
                compoundList.DataContext = this;
                BindingOperations.SetBinding(compoundList, XfeCompoundList.ItemsSourceProperty,
                    new Binding("TitrateCompounds") { Source = this, Mode = BindingMode.OneWay });
                BindingOperations.SetBinding(compoundList, XfeCompoundList.CurrentAssayNameProperty,
                    new Binding("AssayName") { Source = this, Mode = BindingMode.OneWay });
                return ReportService.GetSinglePageReportVisual(visual, header, compoundList);
            }

            var groupList =
                new GroupLegend
                {
                    DataContext = this
                };
            // The group legend shows measurement details only when the group settings ask for
            // them.
            if (GroupSettings != null && GroupSettings.ShowMeasurmentDetails)
            {
                groupList.ShowMeasurements();
            }

            // For the compound list the group legend becomes the main visual, at the original
            // width, with no separate legend. The empty Invoke at Loaded priority lets queued
            // higher-priority work run first, and Measure with unlimited size plus Arrange at the
            // desired size lay it out before capture.
            if (visual.Name == "xfeCompoundList")
            {
                groupList.Width = visual.ActualWidth;
                visual = groupList;
                groupList = null;
                visual.Dispatcher.Invoke(DispatcherPriority.Loaded, new Action(() => { }));
                visual.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                visual.Arrange(new Rect(visual.DesiredSize));
            }

            return ReportService.GetSinglePageReportVisual(visual, header, groupList);
        }


        /// <summary>
        ///     Called when [exporter header label exporting].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The
        ///     <see
        ///         cref="Infragistics.Windows.DataPresenter.ExcelExporter.HeaderLabelExportingEventArgs" />
        ///     instance containing the event data.
        /// </param>
        private void OnExporterHeaderLabelExporting(object sender, HeaderLabelExportingEventArgs e)
        {
            try
            {
                // Makes the whole header row bold, not only the label cell.
                e.CurrentWorksheet.Rows[e.CurrentRowIndex].CellFormat.Font.Bold =
                    Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        ///     Gets the on mouse down command.
        /// </summary>
        /// <value>
        ///     The on mouse down command.
        /// </value>
        public RelayCommand OnMouseDownCommand { get; private set; }

        /// <summary>
        ///     Determines whether this instance [can on mouse down] the specified argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns></returns>
        public virtual bool CanOnMouseDown(object arg)
        {
            return true;
        }

        /// <summary>
        ///     Executes the on mouse down command.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public virtual void ExecuteOnMouseDown(object arg)
        {
            try
            {
                // A group argument toggles the group. Anything else is cast to a well, and an
                // argument that is neither reaches ToggleWellSelection as null.
                var group = arg as WellGroupViewModel;
                if (group != null)
                {
                    ToggelGroupSelection(group);
                }
                else
                {
                    var well = arg as WellViewModel;
                    ToggleWellSelection(well);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        ///     Gets the on mouse enter command.
        /// </summary>
        /// <value>
        ///     The on mouse enter command.
        /// </value>
        public RelayCommand OnMouseEnterCommand { get; private set; }

        /// <summary>
        ///     Determines whether this instance [can on mouse enter] the specified argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns></returns>
        public virtual bool CanOnMouseEnter(object arg)
        {
            return true;
        }

        /// <summary>
        ///     Executes the on mouse enter command.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public virtual void ExecuteOnMouseEnter(object arg)
        {
            try
            {
                // Only groups react to hover. Wells entering or leaving do nothing here.
                var group = arg as WellGroupViewModel;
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

        /// <summary>
        ///     Gets the on mouse leave command.
        /// </summary>
        /// <value>
        ///     The on mouse leave command.
        /// </value>
        public RelayCommand OnMouseLeaveCommand { get; private set; }

        /// <summary>
        ///     Determines whether this instance [can on mouse leave] the specified argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns></returns>
        public virtual bool CanOnMouseLeave(object arg)
        {
            return true;
        }

        /// <summary>
        ///     Executes the on mouse leave command.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public virtual void ExecuteOnMouseLeave(object arg)
        {
            try
            {
                var group = arg as WellGroupViewModel;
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

        /// <summary>
        ///     Gets the on mouse double click command.
        /// </summary>
        /// <value>
        ///     The on mouse double click command.
        /// </value>
        public RelayCommand OnMouseDoubleClickCommand { get; private set; }

        /// <summary>
        ///     Determines whether this instance [can on mouse double click] the specified argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns></returns>
        public virtual bool CanOnMouseDoubleClick(object arg)
        {
            return true;
        }

        /// <summary>
        ///     Executes the on mouse double click command.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public virtual void ExecuteOnMouseDoubleClick(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteOnMouseDoubleClick;");

                // A double-click on a group toggles its visibility. Other arguments are ignored.
                var group = arg as WellGroupViewModel;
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
        ///     Gets the clear all selections.
        /// </summary>
        /// <value>
        ///     The clear all selections.
        /// </value>
        public RelayCommand ClearAllSelectionsCommand { get; private set; }

        /// <summary>
        ///     Determines whether this instance [can clear all selections] the specified argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns></returns>
        public virtual bool CanClearAllSelections(object arg)
        {
            try
            {
                // Needs at least one selected compound and GroupSelect permission. Any failure,
                // for example a null TitrateCompounds after Dispose, gives false.
                var titrateCount = TitrateCompounds.Where(t => t.IsSelected).ToList().Count;

                return SecurityService != null && SecurityService.CanDo(Permission.GroupSelect) && titrateCount > 0;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
                return false;
            }
        }

        /// <summary>
        ///     Executes the clear all selections command.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public virtual void ExecuteClearAllSelections(object arg)
        {
            try
            {

                // Ordinals are copied first because RemoveDisplayLine removes items from
                // LineChartPrimaryDisplaySeries. Removing while enumerating that collection would
                // throw.
                var ordinals = new List<int>();
                foreach (var group in LineChartPrimaryDisplaySeries)
                {
                    ordinals.Add(group.Key);
                }

                foreach (var ordinal in ordinals)
                {
                    RemoveDisplayLine(ordinal);
                    WellSelection(ordinal, false);
                }

                // Then unselects compounds and non-background wells, forgets the remembered
                // ordinals and refreshes.
                UnselectAllCompounds();
                DisplayGrpOrdinals.Clear();
                Refresh();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Removes Line from Display Line Chart
        /// </summary>
        /// <param name="key"></param>
        public void RemoveDisplayLine(int key)
        {
            // Removes only the first line with the key. The break is required because continuing
            // the foreach after Remove would throw InvalidOperationException.
            foreach (var lineData in LineChartPrimaryDisplaySeries)
            {
                if (lineData.Key == key)
                {
                    LineChartPrimaryDisplaySeries.Remove(lineData);
                    break;
                }
            }
        }
        #endregion commands

        #region encapsulated group and well handling

        /// <summary>
        ///     Toggles all.
        /// </summary>
        public override void ToggleAll()
        {
            base.ToggleAll();
        }

        /// <summary>
        /// Toggles the column.
        /// </summary>
        /// <param name="columnIdx">Index of the column.</param>
        public override void ToggleColumn(int columnIdx)
        {
            base.ToggleColumn(columnIdx);
        }

        /// <summary>
        /// Toggles the row.
        /// </summary>
        /// <param name="rowIdx">Index of the row.</param>
        public override void ToggleRow(int rowIdx)
        {
            base.ToggleRow(rowIdx);
        }

        /// <summary>
        ///     Sets the well exclusion.
        /// </summary>
        /// <param name="wellViewModel">The well view model.</param>
        /// <param name="onOff">if set to <c>true</c> [on off].</param>
        public override void SetWellExclusion(IWellViewModel wellViewModel, bool onOff)
        {
            try
            {
                // A null well or a well without a group is ignored.
                if (wellViewModel == null)
                {
                    return;
                }

                if (wellViewModel.Group == null)
                {
                    return;
                }

                if (wellViewModel != null && wellViewModel.Group != null)
                {
                    // Both calculators receive the negated flag before the base updates its own
                    // state. GetCalculatedData must have created them.
                    _y1CalculationService.ToggleWell(wellViewModel.Group.Ordinal, wellViewModel.RowIndex,
                        wellViewModel.ColumnIndex, !onOff);
                    _y2CalculationService.ToggleWell(wellViewModel.Group.Ordinal, wellViewModel.RowIndex,
                        wellViewModel.ColumnIndex, !onOff);
                    base.SetWellExclusion(wellViewModel, onOff);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Turns selection on/off for the well with the specified channel.
        /// </summary>
        /// <param name="channel">The well channel.</param>
        /// <param name="onOff">A valud indicating whether the well is on or off.</param>
        public override void WellSelection(int channel, bool onOff)
        {
            // Channel is also used as an index into Wells. Line series follow only in well mode,
            // and bars only when the bar source is Well.
            base.WellSelection(channel, onOff);

            if (LineChartSource == SourceType.Well)
            {
                foreach (var lineData in LineChartSecondarySeries.Where(c => c.Key == channel))
                {
                    lineData.IsSelected = onOff;
                }

                foreach (var lineData in LineChartPrimarySeries.Where(c => c.Key == channel))
                {
                    lineData.IsSelected = onOff;
                }
            }

            if (BarChartSource == SourceType.Well && BarChartData != null)
            {
                foreach (var barData in BarChartData.Where(c => c.Key == channel))
                {
                    barData.IsSelected = onOff;
                }
            }

            // Checks the channel is in range, then selects the well's group with includeWells
            // false, so the change does not cascade back to that group's well bars.
            if (Wells.Count > channel && Wells[channel].Group != null)
            {
                GroupSelection(Wells[channel].Group.Ordinal, onOff, false);
            }
        }

        /// <summary>
        /// Unselects all titrate compounds
        /// </summary>
        public void UnselectAllCompounds()
        {
            foreach (var compound in TitrateCompounds)
            {
                compound.IsSelected = false;
            }

            foreach (var well in Wells)
            {
                if (!well.IsBackground)
                    well.IsSelected = false;
            }

            RaisePropertyChanged(() => TitrateCompounds);
        }

        /// <summary>
        ///     Sets the well exclusion with the specified channel.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="onOff">if set to <c>true</c> [on off].</param>
        public override void WellExclusion(int channel, bool onOff)
        {
            base.WellExclusion(channel, onOff);

            // Line series take the exclusion flag only when the line source is Well.
            if (LineChartSource == SourceType.Well)
            {
                foreach (var lineData in LineChartSecondarySeries.Where(c => c.Key == channel))
                {
                    lineData.IsExcluded = onOff;
                }

                foreach (var lineData in LineChartPrimarySeries.Where(c => c.Key == channel))
                {
                    lineData.IsExcluded = onOff;
                }
            }

            if (BarChartSource == SourceType.Well)
            {
                foreach (var barData in BarChartData.Where(c => c.Key == channel))
                {
                    // In well mode an exclusion flag of true hides the bar. This is the inverse
                    // of the value passed to IsExcluded on the line series above.
                    barData.IsVisible = !onOff;
                }
            }
        }

        /// <summary>
        /// Highlights the well with the specified channel.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="onOff">if set to <c>true</c> [on off].</param>
        public override void WellHighlight(int channel, bool onOff)
        {
            base.WellHighlight(channel, onOff);

            // In well mode, hover reaches both line sets. Bars take IsHighlight.
            if (LineChartSource == SourceType.Well)
            {
                foreach (var lineData in LineChartSecondarySeries.Where(c => c.Key == channel))
                {
                    lineData.IsHover = onOff;
                }

                foreach (var lineData in LineChartPrimarySeries.Where(c => c.Key == channel))
                {
                    lineData.IsHover = onOff;
                }
            }

            if (BarChartSource == SourceType.Well)
            {
                foreach (var barData in BarChartData.Where(c => c.Key == channel))
                {
                    barData.IsHighlight = onOff;
                }
            }

            // Highlights the well's group too, with includeWells false so the change does not
            // cascade back to well bars.
            if (Wells.Count > channel && Wells[channel].Group != null)
            {
                GroupHighlight(Wells[channel].Group.Ordinal, onOff, false);
            }
        }

        /// <summary>
        /// Turns selection on/off for the group with the specified ordinal number.
        /// </summary>
        /// <param name="ordinal">The group ordinal number.</param>
        /// <param name="onOff">A valud indicating whether the group is on or off.</param>
        /// <param name="includeWells">if set to <c>true</c> [include wells].</param>
        public override void GroupSelection(int ordinal, bool onOff, bool includeWells = true)
        {
            // In group mode the line is selected. Turning it on adds the line to the display
            // series and records the ordinal, with no duplicates. Turning it off removes the line,
            // but keeps the ordinal unless the series is excluded, so ResyncTitratesLineChart can
            // re-add it on the next Y1 axis update.
            base.GroupSelection(ordinal, onOff, includeWells);

            if (LineChartSource == SourceType.Group)
            {
                foreach (var lineData in LineChartPrimarySeries.Where(c => c.Key == ordinal))
                {
                    lineData.IsSelected = onOff;
                    if (onOff)
                    {
                        if (!LineChartPrimaryDisplaySeries.Contains(lineData))

                            LineChartPrimaryDisplaySeries.Add(lineData);
                        if (!DisplayGrpOrdinals.Contains(ordinal))

                            DisplayGrpOrdinals.Add(ordinal);
                    }
                    else
                    {
                        LineChartPrimaryDisplaySeries.Remove(lineData);
                        if (lineData.IsExcluded)
                        {
                            DisplayGrpOrdinals.Remove(ordinal);
                        }
                    }
                }
            }

            // Group bars match by ordinal. In well bar mode, with includeWells, bars whose well
            // belongs to the group change, using each bar's Key as an index into Wells.
            if (BarChartSource == SourceType.Group)
            {
                foreach (var barData in BarChartData.Where(c => c.Key == ordinal))
                {
                    barData.IsSelected = onOff;
                }
            }
            else if (includeWells)
            {
                foreach (var barData in BarChartData.Where(
                    c => Wells[c.Key].Group != null && Wells[c.Key].Group.Ordinal == ordinal))
                {
                    barData.IsSelected = onOff;
                }
            }
        }

        /// <summary>
        /// Highlights the group with the specified ordinal number.
        /// </summary>
        /// <param name="ordinal">The group ordinal number.</param>
        /// <param name="onOff">A valud indicating whether the group is on or off.</param>
        /// <param name="includeWells">if set to <c>true</c> [include wells].</param>
        public override void GroupHighlight(int ordinal, bool onOff, bool includeWells = true)
        {
            base.GroupHighlight(ordinal, onOff, includeWells);

            // Hover follows the same pattern as selection but changes no display lists.
            if (LineChartSource == SourceType.Group)
            {
                foreach (var lineData in LineChartSecondarySeries.Where(c => c.Key == ordinal))
                {
                    lineData.IsHover = onOff;
                }

                foreach (var lineData in LineChartPrimarySeries.Where(c => c.Key == ordinal))
                {
                    lineData.IsHover = onOff;
                }
            }

            if (BarChartSource == SourceType.Group)
            {
                foreach (var barData in BarChartData.Where(c => c.Key == ordinal))
                {
                    barData.IsHighlight = onOff;
                }
            }
            else if (includeWells)
            {
                foreach (var barData in BarChartData.Where(
                    c => Wells[c.Key].Group != null && Wells[c.Key].Group.Ordinal == ordinal))
                {
                    barData.IsHighlight = onOff;
                }
            }
        }

        /// <summary>
        /// This function resync the chart data with new Min, max, and axis titrations
        /// </summary>
        public void ResyncTitratesLineChart()
        {
            // Re-adds the lines for the remembered ordinals and skips excluded ones. It runs at
            // the end of UpdateY1Axis, after CollectDoseResponseData has cleared the display
            // series. With no ordinals nothing changes.
            if (DisplayGrpOrdinals.Count > 0)
            {
                var list = new List<IChartGroup>();
                foreach (int ord in DisplayGrpOrdinals)
                {
                    foreach (var lineData in LineChartPrimarySeries.Where(c => c.Key == ord))
                    {
                        if (!lineData.IsExcluded)
                            list.Add(lineData);
                    }
                }

                // AddRange appends in ordinal order. This method does not check for lines that are
                // already present.
                LineChartPrimaryDisplaySeries.AddRange(list);
            }
        }

        /// <summary>
        /// Compounds the highlight.
        /// </summary>
        /// <param name="compoundName">Name of the compound.</param>
        /// <param name="onOff">if set to <c>true</c> [on off].</param>
        public void CompoundHighlight(string compoundName, bool onOff)
        {
        }
        #endregion encapsulated group and well handling

        #region SummaryDataProvider methods

        /// <summary>
        /// Publishes this instance.
        /// </summary>
        protected override void Publish()
        {
            try
            {
                // Fills the titration report template, asking GetImage for pictures and
                // GetProperty for values, and publishes the result under the assay's Guid.
                var bytes = DocxHelper.CreateReport(
                                                    Resources.Titration,
                                                    GetImage,
                                                    GetProperty);
                var data = new SummaryData
                           {
                               AssayId = Assay.Guid,
                               Page = bytes
                           };

                EventAggregator.GetEvent<NewSummaryDataEvent>().Publish(data);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the preview.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <returns></returns>
        protected override byte[] GetImage(string name, int width, int height)
        {
            // Renders the picture named by the template. Any unknown name returns null.
            byte[] result = null;
            switch (name)
            {
                case "kinetic":
                    // Clears IsSelected on every displayed line before rendering. This changes the
                    // live chart state too, not only the image.
                    foreach (var lineData in LineChartPrimaryDisplaySeries)
                    {
                        if (lineData.IsSelected)
                        {
                            lineData.IsSelected = false;
                        }
                    }
                    // The export binds to properties of this instance by name, so renaming these
                    // properties breaks the image.
                    result = XfeHelper.GetJpgFromImage(
                        XfeLineChart.Export(
                            this,
                            width,
                            height,
                            "LineChartPrimaryDisplaySeries",
                            "LineChartSecondarySeries",
                            "Settings",
                            "Y1ValueMarkers",
                            "Y2ValueMarkers",
                            "",
                            ""));
                    break;
                case "bar":
                    result = XfeHelper.GetJpgFromImage(
                        XfeBarChart.Export(
                            this,
                            width,
                            height));
                    break;
                case "compound":
                    result = XfeHelper.GetJpgFromImage(
                        XfeCompoundList.Export(this, width, height));
                    break;
                case "response":
                    // The response image reads DoseResponseMeasurements directly and binds to
                    // DoseSettings and DoseY1ValueMarkers by name.
                    result = XfeHelper.GetJpgFromImage(
                        XfeDoseResponseChart.Export(this, width, height, DoseResponseMeasurements, "DoseSettings", "DoseY1ValueMarkers"));
                    break;
                case "plate":
                    result = XfeHelper.GetJpgFromImage(
                        XfePlateGrid.Export(
                            this,
                            "Wells",
                            BarChartAxisTitle,
                        width,
                        height));
                    break;
                case "group":
                    result = XfeHelper.GetJpgFromImage(
                        MironoGroupList.Export(
                            this,
                            width,
                            height));
                    break;
                default:
                    break;
            }

            return result;
        }

        #endregion SummaryDataProvider methods

        /// <summary>
        /// Gets the available display modes.
        /// </summary>
        /// <value>
        /// The available display modes.
        /// </value>
        List<DisplayMode> IChartViewVisualization.AvailableDisplayModes
        {
            get
            {
                // The explicit interface members pass straight through to the base class members
                // of the same names.
                return AvailableDisplayModes;
            }
        }

        /// <summary>
        /// Gets the available data types.
        /// </summary>
        /// <value>
        /// The available data types.
        /// </value>
        ObservableCollection<ICalculationDataType> IChartViewVisualization.AvailableDataTypes
        {
            get
            {
                return AvailableDataTypes;
            }
        }

        /// <summary>
        /// Gets or sets the type of the selected data.
        /// </summary>
        /// <value>
        /// The type of the selected data.
        /// </value>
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
