namespace Mirono.View.Screening
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;
    using Infragistics.Documents.Excel;
    using Infragistics.Windows.DataPresenter.ExcelExporter;
    using Microsoft.Practices.Prism.Events;
    using Microsoft.Practices.Prism.Regions;
    using Microsoft.Practices.Prism.ViewModel;
    using MIRONO.Client.Domain;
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
    using MIRONO.Presentation.Controls.BarChart;
    using MIRONO.Presentation.Controls.GroupList;
    using MIRONO.Presentation.Controls.LineChart;
    using MIRONO.Presentation.Controls.Output;
    using MIRONO.Presentation.Controls.WellMap;
    using Xfe.View.AnalyzeBase;
    using Xfe.View.AnalyzeBase.ViewModel;
    using Xfe.View.Base.ViewModel;

    /// <summary>
    /// Screening ViewModel
    /// </summary>
    /// <seealso cref="Mirono.View.AnalyzeBase.AnalyzeBaseViewModel" />
    /// <seealso cref="MIRONO.Infrastructure.Interfaces.Assay.IChartViewVisualization" />
    /// <seealso cref="MIRONO.Infrastructure.Interfaces.Assay.IHeatMapViewVisualization" />
    [Export(typeof(ScreeningViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ScreeningViewModel : AnalyzeBaseViewModel, IChartViewVisualization, IHeatMapViewVisualization
    {
        /// <summary>
        /// Calculator for the secondary (Y2) series. GetCalculatedData assigns it, LoadY2Data
        /// configures and queries it, SetWellExclusion tells it about excluded wells, and Dispose
        /// releases it and sets it to null. It is a separate instance from the Y1 calculator, so
        /// each axis keeps its own source, data type, point-to-point and normalization settings.
        /// </summary>
        private ICalculationParameter _y2CalculationService;
        /// <summary>
        /// Calculator for the primary (Y1) series, with the same life cycle as the Y2 calculator.
        /// LoadY1Data is the member here that calls its GetData, and the result arrives in
        /// OnY1Data.
        /// </summary>
        private ICalculationParameter _y1CalculationService;
        /// <summary>
        /// Kinetic chart options, exposed as Settings. Axis titles, auto ranges, intervals,
        /// zero-line flags and error-bar flags are written into this object, and
        /// InitializeGraphOptions subscribes SettingsPropertyChanged to its changes.
        /// </summary>
        private KineticChartOptionsViewModelBase _optionsDialog;
        /// <summary>
        /// Heat map options, exposed as HeatMapSettings. UpdateHeatMap stores the computed value
        /// range here, and InitializeHeatMapOptions sets the title and colour stop values.
        /// </summary>
        private HeatMapOptionsViewModelBase _heatMapOptionsDialog;
        /// <summary>
        /// Bar chart display mode. Its SourceType becomes BarChartSource, which decides whether bar
        /// items are keyed by well channel or by group ordinal.
        /// </summary>
        private DisplayMode _selectectedBarChartDisplayMode;
        /// <summary>
        /// Source of the line chart series. Refresh brings it in line with
        /// SelectectedDisplayMode.SourceType, and UpdateLineChartPrimaryData only accepts data from
        /// this source.
        /// </summary>
        private SourceType _lineChartSource;
        private ObservableCollection<DataMode> _availableDataModes;
        /// <summary>
        /// Rate or Level mode. In Level mode, Refresh converts the data type with
        /// ConvertRateToLevel and LoadY1Data hands the normalization factor to the calculator.
        /// </summary>
        private DataMode _selectedDataMode;
        /// <summary>
        /// Point-to-point flag for the Y2 calculator. It is copied from the options in
        /// InitializeView, SettingsPropertyChanged and SelectionChanged.
        /// </summary>
        private bool _y2PointToPoint;
        private int _minMeasurement;
        private int _maxMeasurement;
        private bool _allowY2Selection;
        /// <summary>
        /// Data type plotted on Y2. Its None entry means no Y2 data is requested and no Y2 sheet is
        /// exported. InitializeView defaults it to the first entry of AvailableY2DataTypes.
        /// </summary>
        private ICalculationDataType _selectedAnalyteY2;
        private bool _hideGroupDetails;
        /// <summary>
        /// Upper bound of the bar chart axis, set from GetBarChartMax at the end of each bar chart
        /// rebuild.
        /// </summary>
        private double _barChartAxisScale;
        private bool _barChartShowErrorBars;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScreeningViewModel"/> class.
        /// </summary>
        public ScreeningViewModel()
        {
            AllowY2Selection = true;
            TraceHelper.WriteDebug("Constructor;");
            // Gives this instance its own identity. The SelectedDataMode setter sends it with
            // every baseline availability event, and the NonShared creation policy means several
            // instances can exist at once.
            InstanceGuid = Guid.NewGuid();

            // Indexes the base class's display mode list: entry 1 for the line chart here and
            // entry 0 for the bar chart below. That list must therefore already hold at least two
            // entries when this constructor runs.
            SelectectedDisplayMode = AvailableDisplayModes[1];
            // Starting value only. Refresh replaces it with the selected display mode's source
            // whenever the two differ, clearing the old series first.
            LineChartSource = SourceType.Well;

            // The chart collections are created before any setter that touches them runs. Most
            // members below use them without a null check until Dispose sets them to null.
            LineChartPrimarySeries = new ObservableCollection<IChartGroup>();
            LineChartPrimaryDisplaySeries = new ObservableCollection<IChartGroup>();
            LineChartSecondarySeries = new ObservableCollection<IChartGroup>();
            BarChartData = new ObservableCollection<IXfeBarChartData>();
            Y1ValueMarkers = new ObservableCollection<double>();
            Y2ValueMarkers = new ObservableCollection<double>();
            // Choices for the secondary axis, each marked available. The first entry, None, is the
            // default that InitializeView picks, and it turns off loading and export of Y2 data.
            AvailableY2DataTypes = new ObservableCollection<ICalculationDataType>
            {
                new CalculationDataType { CalculationType = CalculationType.None, IsAvailable = true },
                new CalculationDataType { CalculationType = CalculationType.SignalToBackground, IsAvailable = true },
                new CalculationDataType { CalculationType = CalculationType.BackgroundCorrected, IsAvailable = true },
                new CalculationDataType { CalculationType = CalculationType.FluorescenceToBackground, IsAvailable = true },
                new CalculationDataType { CalculationType = CalculationType.RawData, IsAvailable = true },
            };
            // Both option objects carry the interface type of the window that shows them. The
            // kinetic options become Settings and the heat map options become HeatMapSettings.
            _optionsDialog = new KineticChartOptionsViewModelBase
            {
                ViewType = typeof(IScreeningGraphOptionsWindow)
            };
            _heatMapOptionsDialog = new HeatMapOptionsViewModelBase
            {
                ViewType = typeof(IHeatMapOptionsWindow)
            };
            // Must stay after BarChartData is created, because the setter clears BarChartData and
            // calls UpdateBarChartData. UpdateBarChartData returns early as long as no measurement
            // is selected.
            SelectectedBarChartDisplayMode = AvailableDisplayModes[0];

            // Rate comes first and is the initial mode. Level switches Y1 to level data and
            // changes how OnDataSelectionChange maps the axis title.
            AvailableDataModes = new ObservableCollection<DataMode>
            {
                new DataMode { CalculatedResultType = CalculatedResultType.Rate },
                new DataMode { CalculatedResultType = CalculatedResultType.Level }
            };

            // Written to the field rather than the property, so the setter's Refresh, Settings
            // updates and baseline event do not run during construction.
            _selectedDataMode = AvailableDataModes[0];

            // Mouse events
            OnMouseDownCommand = new RelayCommand(ExecuteOnMouseDown, CanOnMouseDown);
            OnMouseEnterCommand = new RelayCommand(ExecuteOnMouseEnter, CanOnMouseEnter);
            OnMouseLeaveCommand = new RelayCommand(ExecuteOnMouseLeave, CanOnMouseLeave);
            OnMouseDoubleClickCommand = new RelayCommand(ExecuteOnMouseDoubleClick, CanOnMouseDoubleClick);
            // Whether this command can run depends on the ClearSelectedWells permission of the
            // security service.
            ClearAllSelectionsCommand = new RelayCommand(ExecuteClearAllSelections, CanClearAllSelections);

            // Replaces whatever data types the base class offered with two rate types.
            // InitializeView later picks the first of them, SignalToBackground, when nothing is
            // selected.
            AvailableDataTypes.Clear();
            AvailableDataTypes.Add(new CalculationDataType { CalculationType = CalculationType.SignalToBackground });
            AvailableDataTypes.Add(new CalculationDataType { CalculationType = CalculationType.BackgroundCorrected });

            DisplayHeatMapOptionsCommand = new RelayCommand(ExecuteDisplayHeatMapOptions, CanDisplayHeatMapOptions);
            // Sets five gradient stops and the default blue-to-red colour list that UpdateHeatMap
            // hands to ColorHeatMap.
            InitializeColorGradient();
        }

        /// <summary>
        /// Initializes the view.
        /// </summary>
        /// <param name="normaliztionValues">The normalization values.</param>
        /// <param name="normalizationLabel">The normalization label.</param>
        /// <param name="normalizationFactor">The normalization factor.</param>
        public override void InitializeView(List<double> normaliztionValues, string normalizationLabel, double normalizationFactor)
        {
            // The point-to-point flags are copied straight into the backing fields, so no change
            // notification or reload is triggered at this stage.
            _isPointToPoint = _optionsDialog.Y1PointToPoint;
            _y2PointToPoint = _optionsDialog.Y2PointToPoint;

            // Defaults are filled in before InitializeGraphOptions runs. That method reads
            // SelectedDataMode and the IsLevel flag of the Y2 data type, so the Y2 type must not
            // be null by then.
            if (_selectedDataType == null)
            {
                _selectedDataType = AvailableDataTypes[0];
            }

            if (_selectedAnalyteY2 == null)
            {
                _selectedAnalyteY2 = AvailableY2DataTypes[0];
            }

            // Order matters: the graph options need the defaults above and the assay name.
            // OnDataSelectionChange, called at the end of InitializeGraphOptions, sets the Y1
            // title from the chosen mode and type.
            InitializeGraphOptions();
            InitializeHeatMapOptions();
            UpdateMeasurements();
            base.InitializeView(normaliztionValues, normalizationLabel, normalizationFactor);
        }

        /// <summary>
        /// Releases the resources held by this instance.
        /// </summary>
        public override void Dispose()
        {
            // Each resource is released and then its reference is cleared. Everything runs inside
            // one try block, so an exception in an early step skips the remaining steps,
            // base.Dispose included, and is passed to ExceptionHelper.
            try
            {
                (_y1CalculationService as IDisposable)?.Dispose();
                _y1CalculationService = null;
                (_y2CalculationService as IDisposable)?.Dispose();
                _y2CalculationService = null;

                // The series collections are handed to CollectionHelper.DisposeCollection before
                // their properties are set to null.
                CollectionHelper.DisposeCollection(LineChartPrimarySeries);
                LineChartPrimarySeries = null;
                CollectionHelper.DisposeCollection(LineChartPrimaryDisplaySeries);
                LineChartPrimaryDisplaySeries = null;
                CollectionHelper.DisposeCollection(LineChartSecondarySeries);
                LineChartSecondarySeries = null;

                // The remaining collections are emptied with the null-conditional operator, which
                // also covers a collection that is already null.
                BarChartData?.Clear();
                BarChartData = null;
                Y1ValueMarkers?.Clear();
                Y1ValueMarkers = null;
                Y2ValueMarkers?.Clear();
                Y2ValueMarkers = null;
                AvailableY2DataTypes?.Clear();
                AvailableY2DataTypes = null;
                AvailableDataModes?.Clear();
                AvailableDataModes = null;

                // Disposing the option objects leaves Settings and HeatMapSettings returning null.
                // OnErrorCorrectionChange, DataTypeChanged, OnDataSelectionChange and
                // UpdateHeatMap check for that case.
                _optionsDialog?.Dispose();
                _optionsDialog = null;
                _heatMapOptionsDialog?.Dispose();
                _heatMapOptionsDialog = null;

                OnMouseDownCommand = null;
                OnMouseEnterCommand = null;
                OnMouseLeaveCommand = null;
                OnMouseDoubleClickCommand = null;

                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Initializes the color gradient.
        /// </summary>
        private void InitializeColorGradient()
        {
            // Five stops, one for each colour in the list below: blue at the low end, three whites
            // in the middle and red at the high end. Assigning CurrentGradient raises its change
            // notification.
            GradientStops = 5;
            List<Color> gradient = new List<Color>();
            gradient.AddRange(new[] { Colors.Blue, Colors.White, Colors.White, Colors.White, Colors.Red });
            CurrentGradient = gradient;
        }

        /// <summary>
        /// Toggles the selection of a group and its wells.
        /// </summary>
        /// <param name="wellGroupViewModel">The well group view model.</param>
        public virtual void ToggelGroupSelection(IChartGroup wellGroupViewModel)
        {
            try
            {
                // A null group is ignored.
                if (wellGroupViewModel == null)
                {
                    return;
                }

                // The group's flag is flipped first, and its new value is then copied to every
                // well whose Group equals the group's WellGroup, so a group with mixed well
                // selections becomes uniform. Example: a selected group with two of its three
                // wells selected ends up with the group and all three wells unselected.
                wellGroupViewModel.IsSelected = !wellGroupViewModel.IsSelected;
                foreach (var w in Wells.Where(well => well.Group == wellGroupViewModel.WellGroup))
                {
                    w.IsSelected = wellGroupViewModel.IsSelected;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Highlights the wells of a group.
        /// </summary>
        /// <param name="wellGroupViewModel">The well group view model.</param>
        /// <param name="highlight">if set to <c>true</c> [highlight].</param>
        public virtual void HighlightWell(IChartGroup wellGroupViewModel, bool highlight)
        {
            try
            {
                if (wellGroupViewModel != null)
                {
                    // The group entry itself always loses its hover state here; only its wells
                    // take the requested highlight value.
                    wellGroupViewModel.IsHover = false;
                    foreach (var w in Wells.Where(well => well.Group == wellGroupViewModel.WellGroup))
                    {
                        w.IsHover = highlight;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Called when the error correction changes.
        /// </summary>
        protected override void OnErrorCorrectionChange()
        {
            // Nothing is updated once the options are gone, for example after Dispose.
            if (Settings == null)
            {
                return;
            }

            // Only the X and Y1 error bars follow the error correction; the Y2 error bar flags are
            // left as they are.
            if (SelectedErrorCorrection == ErrorType.None)
            {
                Settings.XErrorBars = false;
                Settings.Y1ErrorBars = false;
                return;
            }

            // Toggle to force the chart to refresh
            Settings.XErrorBars = false;
            Settings.XErrorBars = true;
            Settings.Y1ErrorBars = false;
            Settings.Y1ErrorBars = true;
        }

        /// <summary>
        /// Initializes the graph options.
        /// </summary>
        protected virtual void InitializeGraphOptions()
        {
            // A non-empty title is kept. Otherwise the assay name is used, so Assay must be set
            // before InitializeView runs.
            if (string.IsNullOrEmpty(_optionsDialog.GraphTitle))
            {
                _optionsDialog.GraphTitle = Assay.Name;
            }

            // The Y1 zero line is offered only in Rate mode, and the Y2 zero line only for a Y2
            // type that is not a level type.
            _optionsDialog.CanShowY1ZeroLine = SelectedDataMode.CalculatedResultType == CalculatedResultType.Rate;
            _optionsDialog.CanShowY2ZeroLine = !_selectedAnalyteY2.IsLevel;

            // A missing or zero X maximum is replaced by the base class's padding value.
            if (!_optionsDialog.XMax.HasValue || _optionsDialog.XMax.Value == 0)
            {
                _optionsDialog.XMax = GetXPadding();
            }

            // From here on, zero-line and point-to-point changes made in the options are handled
            // by SettingsPropertyChanged.
            _optionsDialog.PropertyChanged += SettingsPropertyChanged;
            _optionsDialog.CanShowPointToPoint = true;
            // Point-to-point is offered until SelectionChanged finds a baseline, and the Y2
            // section of the options window is hidden.
            _optionsDialog.ShowY2Options = false;
            // Starts the Y1 axis with a zero marker, the same value that SettingsPropertyChanged
            // adds or removes for ShowY1ZeroLine.
            Y1ValueMarkers.Add(0);
            // Sets the Y1 axis title from the current data mode and data type.
            OnDataSelectionChange();
        }

        /// <summary>
        /// Handles changes of the chart settings.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void SettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The case labels are property names raised by the options object. A renamed property
            // there would stop being handled here without any error.
            switch (e.PropertyName)
            {
                case "ShowY1ZeroLine":
                    if (Settings.ShowY1ZeroLine)
                    {
                        // Math.Abs(m) < double.Epsilon only holds for 0 and -0, so this is an
                        // exact test for a zero marker. It keeps this path from adding a second
                        // zero line.
                        if (!Y1ValueMarkers.Any(m => Math.Abs(m) < double.Epsilon))
                        {
                            Y1ValueMarkers.Add(0);
                        }
                    }
                    else if (Y1ValueMarkers.Any(m => Math.Abs(m) < double.Epsilon))
                    {
                        // Remove takes out only the first marker equal to 0.
                        Y1ValueMarkers.Remove(0);
                    }

                    break;
                case "ShowY2ZeroLine":
                    if (Settings.ShowY2ZeroLine)
                    {
                        if (!Y2ValueMarkers.Any(m => Math.Abs(m) < double.Epsilon))
                        {
                            Y2ValueMarkers.Add(0);
                        }
                    }
                    else if (Y2ValueMarkers.Any(m => Math.Abs(m) < double.Epsilon))
                    {
                        Y2ValueMarkers.Remove(0);
                    }

                    break;
                // The flag is passed to the calculator in LoadY1Data, so a change needs a full
                // reload through Refresh; the Y2 case works the same way through LoadY2Data.
                case "Y1PointToPoint":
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
        /// Initializes the heat map options.
        /// </summary>
        protected virtual void InitializeHeatMapOptions()
        {
            // A non-empty title is kept. Otherwise it becomes the assay name followed by "
            // HeatMap".
            if (string.IsNullOrEmpty(_heatMapOptionsDialog.HeatMapTitle))
            {
                _heatMapOptionsDialog.HeatMapTitle = Assay.Name + " HeatMap";
            }

            // These values go to the options object. The ColorStopMin, ColorStopMax and
            // GradientStops properties of this class are separate and are not changed here.
            _heatMapOptionsDialog.ColorStopMin = 1;
            _heatMapOptionsDialog.ColorStopMax = 5;
            _heatMapOptionsDialog.GradientStops = 5;
        }

        /// <summary>
        /// Gets the calculated data.
        /// </summary>
        public override void GetCalculatedData()
        {
            // Two separate calculators are taken so that Y1 and Y2 can be loaded with different
            // sources, data types, point-to-point settings and normalization. Both must exist
            // before Refresh or SetWellExclusion use them.
            base.GetCalculatedData();
            _y1CalculationService = CalculationService.GetCalculator();
            _y2CalculationService = CalculationService.GetCalculator();
        }

        /// <summary>
        /// Refreshes this instance.
        /// </summary>
        public override void Refresh()
        {
            // Nothing is loaded before initialization, during a load, or without a data type.
            // Setters that call Refresh while the view is being set up therefore return without
            // loading.
            if (!IsInitialized)
            {
                return;
            }

            if (IsLoading)
            {
                return;
            }

            if (SelectedDataType == null)
            {
                return;
            }

            // When the selected display mode's source differs, the old source's series are cleared
            // before LineChartSource switches. Responses are later filtered by source, so the old
            // series would otherwise stay on the chart.
            if (LineChartSource != SelectectedDisplayMode.SourceType)
            {
                if (LineChartPrimarySeries != null)
                {
                    LineChartPrimarySeries.Clear();
                }

                if (LineChartSecondarySeries != null)
                {
                    LineChartSecondarySeries.Clear();
                }

                LineChartSource = SelectectedDisplayMode.SourceType;
            }

            // Well data for the selected type is loaded through the base class whatever the
            // display mode's source is.
            LoadData(SourceType.Well, SelectedDataType.CalculationType);
            // In Level mode, ConvertRateToLevel turns the rate type into its level counterpart
            // before the Y1 calculator is loaded; in Rate mode the selected type is used as it is.
            LoadY1Data(
                SelectectedDisplayMode.SourceType,
                SelectedDataMode.CalculatedResultType == CalculatedResultType.Level ? ConvertRateToLevel(SelectedDataType.CalculationType) : SelectedDataType.CalculationType);
            LoadLevelData();

            // The None entry, or no Y2 choice at all, skips the Y2 request, and the Y2 series
            // keeps whatever it held.
            if (_selectedAnalyteY2 != null && _selectedAnalyteY2.CalculationType != CalculationType.None)
            {
                LoadY2Data(SelectectedDisplayMode.SourceType, _selectedAnalyteY2.CalculationType);
            }

            // CalculateCvMeanValues only runs when the group settings ask for measurement details.
            if (GroupSettings.ShowMeasurmentDetails)
            {
                CalculateCvMeanValues();
            }

            // These notifications are raised once the requests are made; the data callbacks fill
            // the collections themselves whenever their data arrives.
            RaisePropertyChanged(() => BarChartAxisTitle);
            RaisePropertyChanged(() => Wells);
            RaisePropertyChanged(() => LineChartPrimarySeries);
            RaisePropertyChanged(() => LineChartSecondarySeries);
            RaisePropertyChanged(() => GroupRateData);
        }

        /// <summary>
        /// Called when the data type changes.
        /// </summary>
        protected override void DataTypeChanged()
        {
            base.DataTypeChanged();
            // After the base class has handled the new data type, the options' ExecuteClearY1 is
            // run whenever the options still exist.
            Settings?.ExecuteClearY1(null);
        }

        /// <summary>
        /// Loads the Y1 data.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="dataType">Type of the data.</param>
        private void LoadY1Data(SourceType source, CalculationType dataType)
        {
            // LoadCalculator, from the base class, points the calculator at the source and data
            // type. The settings below are applied after it.
            LoadCalculator(_y1CalculationService, source, dataType);
            // Point-to-point is only passed on when baseline points are available; otherwise the
            // calculator's setting is not touched here.
            if (AvailableBaseLinePoints != null && AvailableBaseLinePoints.Count > 0)
            {
                _y1CalculationService.PointToPoint = IsPointToPoint;
            }

            // In Level mode the normalization factor is handed to the calculator; in Rate mode
            // this call is skipped.
            if (SelectedDataMode.CalculatedResultType == CalculatedResultType.Level)
            {
                _y1CalculationService.SetNormalizationRates(NormalizationFactor, null);
            }

            // GetData reports back through OnY1Data, possibly from another thread.
            // OnDataSelectionChange then sets the Y1 title from the current mode and type.
            _y1CalculationService.GetData(OnY1Data);
            OnDataSelectionChange();
        }

        /// <summary>
        /// Called when the Y1 data is available.
        /// </summary>
        /// <param name="calculatedData">The calculated data.</param>
        /// <param name="exception">The exception.</param>
        private void OnY1Data(ICalculatedData calculatedData, Exception exception)
        {
            // A call from another thread is re-posted to the UI thread with the same arguments and
            // then returns; the UI-thread call does the work.
            if (NeedInvoke)
            {
                BeginInvoke(() => OnY1Data(calculatedData, exception));
                return;
            }

            try
            {
                // An error reported by the calculator ends processing here when HandleException
                // says it handled one.
                if (HandleException(exception))
                {
                    return;
                }

                // Anything that is not a CalculatedData becomes null and is not plotted, though
                // the title changes below still apply.
                var data = calculatedData as CalculatedData;
                // Inserts the normalization label before the closing parenthesis, and only once.
                // For example, "Signal (x)" with label "N" becomes "Signal (x/N)", and a title
                // already ending in "N)" is left alone. The title's last character is dropped, so
                // the title must end with ")". Level mode titles are not changed here.
                if (SelectedDataMode.CalculatedResultType != CalculatedResultType.Level && IsNormalized && !Settings.Y1AxisTitle.EndsWith(NormalizationLabel + ")"))
                {
                    string title = Settings.Y1AxisTitle.Substring(0, Settings.Y1AxisTitle.Length - 1);
                    title = title + "/" + NormalizationLabel + ")";
                    Settings.Y1AxisTitle = title;
                }

                // Appends " Point to Point" at most once, and never in Level mode.
                if (IsPointToPoint && !Settings.Y1AxisTitle.EndsWith("Point to Point") && SelectedDataMode.CalculatedResultType != CalculatedResultType.Level)
                {
                    Settings.Y1AxisTitle += " Point to Point";
                }

                // With a baseline in Rate mode, the whole title is replaced by the data type's
                // percentage label, which discards the suffixes added above.
                if (BaselineState && SelectedDataMode.CalculatedResultType != CalculatedResultType.Level)
                {
                    Settings.Y1AxisTitle = SelectedDataType.PercentageLabel;
                }

                TraceHelper.WriteInfo("OnY1Data; Load Data Y1");
                // A response whose source no longer matches the selected display mode is dropped,
                // for example one requested before the mode changed.
                if (data != null && data.SourceType == SelectectedDisplayMode.SourceType)
                {
                    UpdateY1Data(data);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Updates the Y1 data.
        /// </summary>
        /// <param name="data">The data.</param>
        private void UpdateY1Data(CalculatedData data)
        {
            // Marshals to the UI thread by itself as well, so it can be called from any thread.
            if (NeedInvoke)
            {
                BeginInvoke(() => UpdateY1Data(data));
                return;
            }

            UpdateLineChartPrimaryData(data);
        }

        /// <summary>
        /// Loads the Y2 data.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="dataType">Type of the data.</param>
        private void LoadY2Data(SourceType source, CalculationType dataType)
        {
            // Resets the Y2 title to the plain description before each request. OnY2Data then adds
            // its suffixes to a fresh title rather than to one that is already extended.
            Settings.Y2AxisTitle = _selectedAnalyteY2.Description;
            LoadCalculator(_y2CalculationService, source, dataType);
            // As for Y1, point-to-point only reaches the calculator when baseline points exist.
            if (AvailableBaseLinePoints != null && AvailableBaseLinePoints.Count > 0)
            {
                _y2CalculationService.PointToPoint = Y2PointToPoint;
            }

            // Unlike Y1, level handling here follows the Y2 type's own IsLevel flag rather than
            // the data mode.
            if (_selectedAnalyteY2.IsLevel)
            {
                _y2CalculationService.SetNormalizationRates(NormalizationFactor, null);
            }

            _y2CalculationService.GetData(OnY2Data);
            OnDataSelectionChange();
        }

        /// <summary>
        /// Called when the Y2 data is available.
        /// </summary>
        /// <param name="calculatedData">The calculated data.</param>
        /// <param name="exception">The exception.</param>
        private void OnY2Data(ICalculatedData calculatedData, Exception exception)
        {
            // Same thread hand-off as in OnY1Data.
            if (NeedInvoke)
            {
                BeginInvoke(() => OnY2Data(calculatedData, exception));
                return;
            }

            try
            {
                if (HandleException(exception))
                {
                    return;
                }

                var data = calculatedData as CalculatedData;
                // Same title rules as in OnY1Data, but driven by whether the Y2 type is a level
                // type instead of by the data mode.
                if (!_selectedAnalyteY2.IsLevel && IsNormalized && !Settings.Y2AxisTitle.EndsWith(NormalizationLabel + ")"))
                {
                    string title = Settings.Y2AxisTitle.Substring(0, Settings.Y2AxisTitle.Length - 1);
                    title = title + "/" + NormalizationLabel + ")";
                    Settings.Y2AxisTitle = title;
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
                // Besides the source, the calculation type must still match the selected Y2 type,
                // so a response for a Y2 type that was replaced in the meantime is ignored.
                if (data != null && SelectedAnalyteY2 != null && data.SourceType == SelectectedDisplayMode.SourceType && data.CalculationType == SelectedAnalyteY2.CalculationType)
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
        /// Updates the Y2 data.
        /// </summary>
        /// <param name="data">The data.</param>
        private void UpdateY2Data(CalculatedData data)
        {
            if (NeedInvoke)
            {
                BeginInvoke(() => UpdateY2Data(data));
                return;
            }

            UpdateLineChartSecondaryData(data);
        }

        #region Properties

        /// <summary>
        /// Gets or sets the line chart primary series.
        /// </summary>
        /// <value>
        /// The line chart primary series.
        /// </value>
        public ObservableCollection<IChartGroup> LineChartPrimarySeries { get; private set; }

        /// <summary>
        /// Gets or sets the line chart primary display series.
        /// </summary>
        /// <value>
        /// The line chart primary display series.
        /// </value>
        public ObservableCollection<IChartGroup> LineChartPrimaryDisplaySeries { get; private set; }

        /// <summary>
        /// Gets or sets the line chart series.
        /// </summary>
        /// <value>
        /// The line chart series.
        /// </value>
        public ObservableCollection<IChartGroup> LineChartSecondarySeries { get; private set; }

        /// <summary>
        /// Gets or sets the Y1 value markers.
        /// </summary>
        /// <value>
        /// The Y1 value markers.
        /// </value>
        public ObservableCollection<double> Y1ValueMarkers { get; private set; }

        /// <summary>
        /// Gets or sets the Y2 value markers.
        /// </summary>
        /// <value>
        /// The Y2 value markers.
        /// </value>
        public ObservableCollection<double> Y2ValueMarkers { get; private set; }

        /// <summary>
        /// Gets the bar chart data.
        /// </summary>
        /// <value>
        /// The bar chart data.
        /// </value>
        public ObservableCollection<IXfeBarChartData> BarChartData { get; private set; }

        /// <summary>
        /// Gets the bar chart source.
        /// </summary>
        /// <value>
        /// The bar chart source.
        /// </value>
        public SourceType BarChartSource => SelectectedBarChartDisplayMode.SourceType;

        /// <summary>
        /// Gets or sets the selectected bar chart display mode.
        /// </summary>
        /// <value>
        /// The selectected bar chart display mode.
        /// </value>
        public DisplayMode SelectectedBarChartDisplayMode
        {
            get => _selectectedBarChartDisplayMode;

            set
            {
                if (_selectectedBarChartDisplayMode == value)
                {
                    return;
                }

                // Well bars and group bars use different keys (channel and ordinal), so the list
                // is emptied and rebuilt for the new mode before the change is announced.
                _selectectedBarChartDisplayMode = value;
                BarChartData.Clear();
                UpdateBarChartData();
                RaisePropertyChanged(() => SelectectedBarChartDisplayMode);
            }
        }

        /// <summary>
        /// Gets or sets the line chart source.
        /// </summary>
        /// <value>
        /// The line chart source.
        /// </value>
        public SourceType LineChartSource
        {
            get => _lineChartSource;

            set
            {
                if (_lineChartSource == value)
                {
                    return;
                }

                _lineChartSource = value;
                RaisePropertyChanged(() => LineChartSource);
            }
        }

        /// <summary>
        /// Gets or sets the available data modes.
        /// </summary>
        /// <value>
        /// The available data modes.
        /// </value>
        public ObservableCollection<DataMode> AvailableDataModes
        {
            get => _availableDataModes;

            set
            {
                if (_availableDataModes == value)
                {
                    return;
                }

                _availableDataModes = value;
                RaisePropertyChanged(() => AvailableDataModes);
            }
        }

        /// <summary>
        /// Gets or sets the selected data mode.
        /// </summary>
        /// <value>
        /// The selected data mode.
        /// </value>
        public DataMode SelectedDataMode
        {
            get => _selectedDataMode;

            set
            {
                if (_selectedDataMode == value)
                {
                    return;
                }

                // The field is stored before the null check, so a null value is kept but triggers
                // no notification, reload or event.
                _selectedDataMode = value;
                if (value == null)
                {
                    return;
                }

                RaisePropertyChanged(() => SelectedDataMode);
                // Reloads the charts in the new mode before the zero-line availability and the Y1
                // options are updated.
                Refresh();

                if (Settings != null)
                {
                    // The Y1 zero line is offered only in Rate mode, matching
                    // InitializeGraphOptions.
                    Settings.CanShowY1ZeroLine = SelectedDataMode.CalculatedResultType == CalculatedResultType.Rate;
                }

                if (Settings != null)
                {
                    Settings.ExecuteClearY1(null);
                }

                // Tells listeners, together with this instance's InstanceGuid, that a baseline is
                // available in Rate mode and not in Level mode.
                if (SelectedDataMode.CalculatedResultType == CalculatedResultType.Rate)
                {
                    EventAggregator.GetEvent<BaselineAvailableChangeEvent>().Publish(new BaselineAvailableChangeArgs(true, InstanceGuid));
                }
                else
                {
                    EventAggregator.GetEvent<BaselineAvailableChangeEvent>().Publish(new BaselineAvailableChangeArgs(false, InstanceGuid));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [y2 point to point].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [y2 point to point]; otherwise, <c>false</c>.
        /// </value>
        public bool Y2PointToPoint
        {
            get
            {
                return _y2PointToPoint;
            }

            set
            {
                if (_y2PointToPoint == value)
                {
                    return;
                }

                _y2PointToPoint = value;
                RaisePropertyChanged(() => Y2PointToPoint);
            }
        }

        /// <summary>
        /// Gets the measurement start.
        /// </summary>
        /// <value>
        /// The measurement start.
        /// </value>
        public double MeasurementStart => GetMeasurementStart(SelectedMeasurementNumber);

        /// <summary>
        /// Gets the measurement end.
        /// </summary>
        /// <value>
        /// The measurement end.
        /// </value>
        public double MeasurementEnd => GetMeasurementEnd(SelectedMeasurementNumber);

        /// <summary>
        /// Gets or sets the minimum measurement.
        /// </summary>
        /// <value>
        /// The minimum measurement.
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
        /// Gets or sets the maximum measurement.
        /// </summary>
        /// <value>
        /// The maximum measurement.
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
        /// Gets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public IKineticChartOptionsViewModelBase Settings => _optionsDialog;

        /// <summary>
        /// The setter casts to HeatMapOptionsViewModelBase, so any other implementation of the
        /// interface throws InvalidCastException. It raises a change notification even for the same
        /// value.
        /// </summary>
        public IHeatMapOptionsViewModelBase HeatMapSettings
        {
            get => _heatMapOptionsDialog;
            set
            {
                _heatMapOptionsDialog = (HeatMapOptionsViewModelBase)value;
                RaisePropertyChanged(() => HeatMapSettings);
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
        /// Gets or sets a value indicating whether [allow y2 selection].
        /// </summary>
        /// <value>
        /// <c>true</c> if [allow y2 selection]; otherwise, <c>false</c>.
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
        /// Gets the selected analyte y2.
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
                // A null value is ignored, so Y2 can only be switched off by choosing the None
                // entry.
                if (_selectedAnalyteY2 == value || value == null)
                {
                    return;
                }

                _selectedAnalyteY2 = value;
                RaisePropertyChanged(() => SelectedAnalyteY2);

                // The title is reset and the old Y2 curves are removed before Refresh requests
                // data for the new type, so the old curves do not stay on screen while the new
                // data loads.
                Settings.Y2AxisTitle = _selectedAnalyteY2.Description;
                LineChartSecondarySeries.Clear();

                // The Y2 zero line is offered only for a type that is neither a level type nor
                // None.
                Settings.CanShowY2ZeroLine = !_selectedAnalyteY2.IsLevel && _selectedAnalyteY2.CalculationType != CalculationType.None;
                Refresh();

                if (Settings != null)
                {
                    // Runs after Refresh has already requested the new Y2 data.
                    Settings.ExecuteClearY2(null);
                }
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
            get => _hideGroupDetails;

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
            get => _barChartAxisScale;

            set
            {
                // Values closer than double.Epsilon, which means exactly equal, raise no
                // notification.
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
            get => _barChartShowErrorBars;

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

        /// <summary>
        /// Gets the available dat types.
        /// </summary>
        /// <value>
        /// The available dat types.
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
                // Builds the bar axis title with the same normalization rule that OnY1Data uses:
                // "Signal (x)" with label "N" becomes "Signal (x/N)", and a title that already
                // ends with the label is left alone. Unlike the Y1 title, this also applies in
                // Level mode. Only the baseline replacement is limited to non-Level modes.
                // SelectedDataType must not be null.
                string dataType = SelectedDataType.Description;
                if (IsNormalized && !dataType.EndsWith(NormalizationLabel + ")"))
                {
                    dataType = dataType.Substring(0, dataType.Length - 1);
                    dataType = dataType + "/" + NormalizationLabel + ")";
                }

                if (BaselineState && SelectedDataMode.CalculatedResultType != CalculatedResultType.Level)
                {
                    dataType = SelectedDataType.PercentageLabel;
                }

                return dataType;
            }
        }

        /// <summary>
        /// Gets or sets the heat map title.
        /// </summary>
        /// <value>
        /// The heat map title.
        /// </value>
        public string HeatMapTitle { get; set; }

        /// <summary>
        /// Gets the heat map min.
        /// </summary>
        /// <value>
        /// The heat map min.
        /// </value>
        public double HeatMapMin { get; set; }

        /// <summary>
        /// Gets the heat map max.
        /// </summary>
        /// <value>
        /// The heat map max.
        /// </value>
        public double HeatMapMax { get; set; }
        /// <summary>
        /// Public field starting at 5. InitializeHeatMapOptions sets the options object's colour
        /// stops, not this one.
        /// </summary>
        public int _colorStopMin = 5;
        /// <summary>
        /// Gets the color stop Min.
        /// </summary>
        /// <value>
        /// The color stop Min.
        /// </value>
        public int ColorStopMin
        {
            get => _colorStopMin;
            set
            {
                // There is no equality check, so every assignment raises a notification.
                _colorStopMin = value;
                RaisePropertyChanged(() => ColorStopMin);
            }
        }

        /// <summary>
        /// Gets the color stop max.
        /// </summary>
        /// <value>
        /// The color stop max.
        /// </value>
        public int _colorStopMax;
        /// <summary>
        /// Its backing field starts at 0, unlike ColorStopMin's 5, and the setter raises a
        /// notification on every assignment.
        /// </summary>
        public int ColorStopMax
        {
            get => _colorStopMax;
            set
            {
                _colorStopMax = value;
                RaisePropertyChanged(() => ColorStopMax);
            }
        }

        /// <summary>
        /// Starts at 5, and InitializeColorGradient sets it to 5 again during construction.
        /// </summary>
        private int _gradientStops = 5;
        /// <summary>
        /// Gets the gradient stops.
        /// </summary>
        /// <value>
        /// The gradient stops.
        /// </value>
        public int GradientStops
        {
            get => _gradientStops;
            set
            {
                _gradientStops = value;
                RaisePropertyChanged(() => GradientStops);
            }
        }

        private List<Color> _currentGradient;
        /// <summary>
        /// Colour list used by ColorHeatMap in UpdateHeatMap and as the starting gradient of the
        /// heat map options window. ExecuteDisplayHeatMapOptions replaces it when the window
        /// returns a new one.
        /// </summary>
        public List<Color> CurrentGradient
        {
            get => _currentGradient;
            set
            {
                _currentGradient = value;
                RaisePropertyChanged(() => CurrentGradient);
            }
        }
        #endregion Properties

        /// <summary>
        /// Sets the assay.
        /// </summary>
        /// <param name="assay">The assay.</param>
        public override void SetAssay(IXfeAssay assay)
        {
            // Everything plotted for the previous assay is emptied before the base class loads the
            // new one, including the zero marker that InitializeGraphOptions put on Y1. These
            // calls need the collections that Dispose sets to null.
            LineChartPrimarySeries.Clear();
            LineChartSecondarySeries.Clear();
            BarChartData.Clear();
            Y1ValueMarkers.Clear();
            Y2ValueMarkers.Clear();
            LevelData.Clear();

            base.SetAssay(assay);
        }

        /// <summary>
        /// Commits the changes.
        /// </summary>
        protected override void UpdateWellData()
        {
            // Once the base class has refreshed the well values, the bar chart and the heat map,
            // which both read the wells, are rebuilt.
            base.UpdateWellData();
            UpdateBarChartData();
            UpdateHeatMap();
        }

        /// <summary>
        /// Updates the group list.
        /// </summary>
        /// <param name="data">The data.</param>
        protected override void UpdateGroupList(CalculatedData data)
        {
            // Re-posted to the UI thread when called from another thread.
            if (NeedInvoke)
            {
                BeginInvoke(() => UpdateGroupList(data));
            }
            else
            {
                base.UpdateGroupList(data);
            }
        }

        /// <summary>
        /// Handles the  series.
        /// </summary>
        /// <param name="data">The data.</param>
        private void UpdateLineChartPrimaryData(CalculatedData data)
        {
            // Data from the other source is ignored. Well data is first turned into chart points,
            // group data is merged straight into the series, and in both cases the Y1 axis range
            // is recomputed.
            if (data.SourceType == LineChartSource)
            {
                if (data.SourceType == SourceType.Well)
                {
                    var dataSeries = GetDataPointsFromWellData(data);
                    UpdateWellData(LineChartPrimarySeries, dataSeries);
                }

                if (data.SourceType == SourceType.Group)
                {
                    UpdateGroupData(LineChartPrimarySeries, data, true);
                }

                UpdateY1Axis();
            }
        }

        /// <summary>
        /// Selections the changed.
        /// </summary>
        /// <param name="args">The arguments.</param>
        public override void SelectionChanged(object args)
        {
            // Point-to-point is not offered while a baseline is on, so both flags are forced off.
            // Otherwise they are restored from the choices held in the options. All of this
            // happens before the base class handles the selection.
            _optionsDialog.CanShowPointToPoint = !BaselineState;

            if (!_optionsDialog.CanShowPointToPoint)
            {
                IsPointToPoint = false;
                Y2PointToPoint = false;
            }
            else
            {
                IsPointToPoint = _optionsDialog.Y1PointToPoint;
                Y2PointToPoint = _optionsDialog.Y2PointToPoint;
            }

            base.SelectionChanged(args);
        }

        /// <summary>
        /// Handles the y2 series.
        /// </summary>
        /// <param name="data">The data.</param>
        private void UpdateLineChartSecondaryData(CalculatedData data)
        {
            // Filtered by calculation type only; OnY2Data has already checked the source.
            if (data.CalculationType == SelectedAnalyteY2.CalculationType)
            {
                if (data.SourceType == SourceType.Well)
                {
                    var dataSeries = GetDataPointsFromWellData(data);
                    UpdateWellData(LineChartSecondarySeries, dataSeries);
                }

                if (data.SourceType == SourceType.Group)
                {
                    UpdateGroupData(LineChartSecondarySeries, data, true);
                }

                UpdateY2Axis();
            }
        }

        /// <summary>
        /// Updates the Y1 axis.
        /// </summary>
        private void UpdateY1Axis()
        {
            // Re-posted to the UI thread when called from another thread, since it writes to the
            // chart options.
            if (NeedInvoke)
            {
                BeginInvoke(UpdateY1Axis);
                return;
            }

            // The automatic range comes from the current primary series.
            double minimum = GetAutoMin(LineChartPrimarySeries);
            double maximum = GetAutoMax(LineChartPrimarySeries);

            // A range of exactly 0 to 0 is widened to -1 to 1 so the axis has a span; this also
            // sends it through the negative branch below.
            if (minimum == 0 && maximum == 0)
            {
                minimum--;
                maximum++;
            }

            // With a negative minimum, the interval starts as the size of the rounded floor, so
            // counting from that floor one tick lands on zero, and halving the interval keeps that
            // true. The loops then bring the tick count into 5 to 15. Example: if RoundFloor gives
            // -1 and RoundCeiling gives 1, the interval is 1 and the count is 2; doubling twice
            // gives 8 ticks of 0.25.
            if (minimum < 0)
            {
                double interval = MathExtensions.RoundFloor(minimum, maximum) * -1;
                double value = (MathExtensions.RoundCeiling(maximum, minimum) - MathExtensions.RoundFloor(minimum, maximum)) / interval;

                while (value < 5)
                {
                    value *= 2;
                    interval = interval / 2.0;
                    continue;
                }

                // Too many ticks are halved instead. A floor of -1 with a ceiling of 20 gives 21
                // ticks of 1, which becomes 10.5 ticks of 2.
                while (value > 15)
                {
                    value /= 2;
                    interval *= 2;
                }

                // For any positive finite count, the two loops leave it between 5 and 15, so in
                // that case this branch stores the range and interval and returns.
                if (value >= 5 && value <= 15)
                {
                    Settings.Y1AutoMin = MathExtensions.RoundFloor(minimum, maximum);
                    Settings.Y1AutoMax = MathExtensions.RoundCeiling(maximum, minimum);
                    Settings.Y1Interval = interval;

                    return;
                }
            }
            else if (Settings.Y1AutoMode)
            {
                Settings.Y1Interval = null;
            }

            // The rounded range is written in every case that did not return above.
            Settings.Y1AutoMin = MathExtensions.RoundFloor(minimum, maximum);
            Settings.Y1AutoMax = MathExtensions.RoundCeiling(maximum, minimum);
        }

        /// <summary>
        /// Updates the Y2 axis.
        /// </summary>
        private void UpdateY2Axis()
        {
            if (NeedInvoke)
            {
                BeginInvoke(UpdateY2Axis);
                return;
            }

            // Mirrors UpdateY1Axis for the secondary series and the Y2 settings; the worked
            // examples there apply unchanged.
            double minimum = GetAutoMin(LineChartSecondarySeries);
            double maximum = GetAutoMax(LineChartSecondarySeries);

            if (minimum == 0 && maximum == 0)
            {
                minimum--;
                maximum++;
            }

            if (minimum < 0)
            {
                double interval = MathExtensions.RoundFloor(minimum, maximum) * -1;
                double value = (MathExtensions.RoundCeiling(maximum, minimum) - MathExtensions.RoundFloor(minimum, maximum)) / interval;

                while (value < 5)
                {
                    value *= 2;
                    interval = interval / 2.0;
                    continue;
                }

                while (value > 15)
                {
                    value /= 2;
                    interval *= 2;
                }

                if (value >= 5 && value <= 15)
                {
                    Settings.Y2AutoMin = MathExtensions.RoundFloor(minimum, maximum);
                    Settings.Y2AutoMax = MathExtensions.RoundCeiling(maximum, minimum);
                    Settings.Y2Interval = interval;

                    return;
                }
            }
            else if (Settings.Y2AutoMode)
            {
                Settings.Y2Interval = null;
            }

            Settings.Y2AutoMin = MathExtensions.RoundFloor(minimum, maximum);
            Settings.Y2AutoMax = MathExtensions.RoundCeiling(maximum, minimum);
        }

        /// <summary>
        /// Writes the run summary block and returns the row index where the caller continues: 5
        /// with no optional lines, 6 with normalization, 7 with a baseline. MergedCellsRegions
        /// takes zero-based indexes, while cells here are addressed by their A1 names.
        /// </summary>
        private int GetExportHeader(Worksheet sheet)
        {
            int row = 5;
            try
            {
                // Header
                sheet.MergedCellsRegions.Add(0, 0, 0, 1); // A1-B1
                sheet.MergedCellsRegions.Add(1, 0, 1, 1); // A2-B2
                sheet.MergedCellsRegions.Add(2, 0, 2, 1); // A3-B3
                sheet.MergedCellsRegions.Add(3, 0, 3, 1); // A4-B4
                sheet.GetCell("A1").Value = "Assay";
                sheet.GetCell("A1").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A2").Value = "Run Date";
                sheet.GetCell("A2").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A3").Value = "Instrument ID";
                sheet.GetCell("A3").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                sheet.GetCell("A4").Value = "Background Correction";
                sheet.GetCell("A4").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                // The normalization line is written only when normalization is possible, and shows
                // On or Off.
                if (CanNormalize)
                {
                    sheet.MergedCellsRegions.Add(4, 0, 4, 1); // A5-B5
                    sheet.GetCell("A5").Value = "Normalization";
                    sheet.GetCell("A5").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                    sheet.GetCell("C5").Value = IsNormalized ? "On" : "Off";
                    row = 6;
                }

                // The baseline line always goes to row 6, even when the normalization line above
                // was not written, and raises the returned row to 7.
                if (BaselineState)
                {
                    sheet.MergedCellsRegions.Add(5, 0, 5, 1); // A6-B6
                    sheet.GetCell("A6").Value = "Baseline";
                    sheet.GetCell("A6").CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                    sheet.GetCell("C6").Value = "On";
                    row = 7;
                }

                sheet.GetCell("C1").Value = Assay.Name;
                // The run date uses the current culture's short general date-time format; an assay
                // with no run date leaves the cell empty.
                sheet.GetCell("C2").Value = Assay.LastRunOn.HasValue ? Assay.LastRunOn.Value.ToString("g") : string.Empty;
                sheet.GetCell("C3").Value = Assay.InstrumentSerialNumber;
                sheet.GetCell("C4").Value = IsBackgroundCorrectionOn ? "On" : "Off";
            }
            catch (Exception ex)
            {
                // A failure while writing is passed to ExceptionHelper, and the row reached so far
                // is still returned, so the data starts below a partial header.
                ExceptionHelper.HandleException(ex);
            }

            return row;
        }

        /// <summary>
        /// Exports the data.
        /// </summary>
        /// <param name="sheet">The sheet.</param>
        /// <param name="calcType">Type of the calc.</param>
        /// <param name="lineChartSeries">The line chart series.</param>
        private void ExportData(Worksheet sheet, string calcType, IEnumerable<IChartGroup> lineChartSeries)
        {
            // Sheet layout: the summary header, then a title row naming the sheet, the data type
            // and the source, then a table with time in the first column and one column per
            // series, or two per group in group mode with error correction.
            int row = GetExportHeader(sheet);

            // Data Header - Wells or Groups
            row++; // leave a blank row
            sheet.GetCell(ExcelExportHelper.GetCellID(row, 1)).Value = sheet.Name + ":";
            sheet.GetCell(ExcelExportHelper.GetCellID(row, 1)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            sheet.GetCell(ExcelExportHelper.GetCellID(row, 2)).Value = calcType;

            // Source
            sheet.GetCell(ExcelExportHelper.GetCellID(row, 5)).Value = "Source:";
            sheet.GetCell(ExcelExportHelper.GetCellID(row, 5)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
            // The source is the line chart's current source, which also decides below whether the
            // table has one column per well or one per group.
            sheet.GetCell(ExcelExportHelper.GetCellID(row, 6)).Value = LineChartSource.ToString();

            // Skips a row, so the column headers start two rows below the title row.
            row = row + 2;

#pragma warning disable HAA0302 // Display class allocation to capture closure
            int maxColumn = 3;
            int maxRow = row;
            int column = 2;
            // In well mode, excluded wells get no column. The time column is filled from the first
            // exported well only, so all wells are written against that well's time points.
            if (LineChartSource == SourceType.Well)
            {
                bool firstDataLoop = true;
                foreach (IChartGroup well in lineChartSeries)
                {
                    // Fill header
                    if (!well.IsExcluded)
                    {
                        sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).Value = well.Tag;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;

                        // Fill data
                        for (int i = 0; i < well.Data.Count(); i++)
                        {
                            if (firstDataLoop)
                            {
                                if (i == 0)
                                {
                                    sheet.GetCell(ExcelExportHelper.GetCellID(row, column - 1)).Value = "Time (min)";
                                    sheet.GetCell(ExcelExportHelper.GetCellID(row, column - 1)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                                    sheet.GetCell(ExcelExportHelper.GetCellID(row, column - 1)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                                    sheet.GetCell(ExcelExportHelper.GetCellID(row, column - 1)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                                    sheet.GetCell(ExcelExportHelper.GetCellID(row, column - 1)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
                                    sheet.GetCell(ExcelExportHelper.GetCellID(row, column - 1)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                                }

                                // Data1 goes under the Time (min) header, and Data2 is the plotted
                                // value written in the series column.
                                sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1, column - 1)).Value = well.Data[i].Data1;
                                sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1, column - 1)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                                sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1, column - 1)).CellFormat.FormatString = "0.00000";
                            }

                            sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1, column)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                            sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1, column)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                            // Baseline values are percentages, so they are divided by 100 and
                            // given a percent format: 25 is stored as 0.25 and shown as 25.00000%.
                            if (BaselineState)
                            {
                                sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1, column)).Value = well.Data[i].Data2 / 100;
                                sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1, column)).CellFormat.FormatString = "0.00000%";
                            }
                            else
                            {
                                sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1, column)).Value = well.Data[i].Data2;
                                sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1, column)).CellFormat.FormatString = "0.00000";
                            }

                            // maxRow tracks the deepest data row written so far, where the bottom
                            // borders go; with series of different lengths, it follows the longest
                            // one.
                            if (row + i + 1 > maxRow)
                            {
                                maxRow = row + i + 1;
                            }
                        }

                        sheet.GetCell(ExcelExportHelper.GetCellID(maxRow, 1)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                        sheet.GetCell(ExcelExportHelper.GetCellID(maxRow, column)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;

                        // firstDataLoop turns false only after a well was actually exported, so an
                        // excluded first well does not leave the time column empty.
                        column++;
                        firstDataLoop = false;
                        if (column > maxColumn)
                        {
                            maxColumn = column;
                        }
                    }
                }
            }
            else
            {
                // Group mode exports every group, with no exclusion check.
                bool firstDataLoop = true;
                int errorCorrectionOffset = 0;
                // With error correction, each group gets a subheader row, so all data moves down
                // one row and each group takes two columns.
                if (SelectedErrorCorrection != ErrorType.None)
                {
                    errorCorrectionOffset++;
                }

                foreach (IChartGroup group in lineChartSeries)
                {
                    // Fill header
                    sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).Value = group.GroupName;
                    sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                    sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                    sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
                    if (SelectedErrorCorrection != ErrorType.None)
                    {
                        // Spreads the group name across the group's value and error columns.
                        sheet.MergedCellsRegions.Add(row - 1, column - 1, row - 1, column);
                        sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).CellFormat.Alignment = HorizontalCellAlignment.Center;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row, column + 1)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row, column + 1)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;

                        // The subheader names the value column "Value" and the error column after
                        // the error correction type.
                        sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column)).Value = "Value";
                        sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column)).CellFormat.Alignment = HorizontalCellAlignment.Center;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column + 1)).Value = SelectedErrorCorrection.ToString();
                        sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column + 1)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column + 1)).CellFormat.Alignment = HorizontalCellAlignment.Center;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column + 1)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column + 1)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                    }
                    else
                    {
                        sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                        sheet.GetCell(ExcelExportHelper.GetCellID(row, column)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
                    }

                    // Fill data
                    for (int i = 0; i < group.Data.Count(); i++)
                    {
                        if (firstDataLoop)
                        {
                            if (i == 0)
                            {
                                sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column - 1)).Value = "Time (min)";
                                sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column - 1)).CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                                sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column - 1)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                                sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column - 1)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                                sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column - 1)).CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;
                                sheet.GetCell(ExcelExportHelper.GetCellID(row + errorCorrectionOffset, column - 1)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                            }

                            sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1 + errorCorrectionOffset, column - 1)).Value = group.Data[i].Data1;
                            sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1 + errorCorrectionOffset, column - 1)).CellFormat.FormatString = "0.00000";
                            sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1 + errorCorrectionOffset, column - 1)).CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                            sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1 + errorCorrectionOffset, column - 1)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                        }

                        sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1 + errorCorrectionOffset, column)).Value = group.Data[i].Data2;
                        if (BaselineState)
                        {
                            sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1 + errorCorrectionOffset, column)).Value = group.Data[i].Data2 / 100;
                            sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1 + errorCorrectionOffset, column)).CellFormat.FormatString = "0.00000%";
                        }
                        else
                        {
                            sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1 + errorCorrectionOffset, column)).Value = group.Data[i].Data2;
                            sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1 + errorCorrectionOffset, column)).CellFormat.FormatString = "0.00000";
                        }

                        if (SelectedErrorCorrection != ErrorType.None)
                        {
                            // The error column holds DataError2, the error that belongs to the
                            // plotted Data2 value.
                            sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1 + errorCorrectionOffset, column + 1)).Value = group.Data[i].DataError2;
                            sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1 + errorCorrectionOffset, column + 1)).CellFormat.FormatString = "0.00000";
                            sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1 + errorCorrectionOffset, column + 1)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                        }
                        else
                        {
                            sheet.GetCell(ExcelExportHelper.GetCellID(row + i + 1 + errorCorrectionOffset, column)).CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                        }

                        if (row + i + 1 + errorCorrectionOffset > maxRow)
                        {
                            maxRow = row + i + 1 + errorCorrectionOffset;
                        }
                    }

                    if (SelectedErrorCorrection != ErrorType.None)
                    {
                        sheet.GetCell(ExcelExportHelper.GetCellID(maxRow, column)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                        sheet.GetCell(ExcelExportHelper.GetCellID(maxRow, column + 1)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                    }
                    else
                    {
                        sheet.GetCell(ExcelExportHelper.GetCellID(maxRow, column)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                    }

                    sheet.GetCell(ExcelExportHelper.GetCellID(maxRow, 1)).CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;

                    if (SelectedErrorCorrection != ErrorType.None)
                    {
                        // Each group takes two columns with error correction and one without.
                        column = column + 2;
                    }
                    else
                    {
                        column++;
                    }

                    firstDataLoop = false;
                    if (column > maxColumn)
                    {
                        maxColumn = column;
                    }
                }
            }

            // Fix column widths
            for (int i = 0; i < maxColumn; i++)
            {
                // Every column from the first up to the widest one used is fixed at 130 pixels.
                sheet.Columns[i].SetWidth(130, WorksheetColumnWidthUnit.Pixel);
            }

            // Leave two empty rows
            row = maxRow + 2;
#pragma warning restore HAA0302 // Display class allocation to capture closure
        }

        /// <summary>
        /// After the base class stores new group rate data, the bars are rebuilt only when the bar
        /// chart shows groups.
        /// </summary>
        protected override void OnGroupRateData(ICalculatedData data, Exception exception)
        {
            base.OnGroupRateData(data, exception);
            if (BarChartSource == SourceType.Group)
            {
                UpdateBarChartGroupData();
            }
        }

        /// <summary>
        /// The well counterpart of OnGroupRateData: bars are rebuilt only when the bar chart shows
        /// wells.
        /// </summary>
        protected override void OnWellRateData(ICalculatedData data, Exception exception)
        {
            base.OnWellRateData(data, exception);
            if (BarChartSource == SourceType.Well)
            {
                UpdateBarChartWellData();
            }
        }

        /// <summary>
        /// Rebuilds the bars for whichever source the bar display mode selects.
        /// </summary>
        private void UpdateBarChartData()
        {
            if (BarChartSource == SourceType.Well)
            {
                UpdateBarChartWellData();
                return;
            }

            UpdateBarChartGroupData();
        }

        /// <summary>
        /// Updates the bar chart group data.
        /// </summary>
        protected virtual void UpdateBarChartGroupData()
        {
            // Without a selected measurement there is no column of data to read, so nothing
            // changes.
            if (SelectedMeasurement == null)
            {
                return;
            }

            if (NeedInvoke)
            {
                BeginInvoke(() => UpdateBarChartGroupData());
            }
            else
            {
                try
                {
                    // The first pass goes over grouped wells in ordinal order and makes sure each
                    // group has exactly one bar, keyed by its ordinal; every well of a group
                    // repeats the same checks for that group.
                    foreach (var well in Wells.Where(g => g.Group != null).OrderBy(w => w.Group.Ordinal))
                    {
                        try
                        {
                            if (well == null || well.Group == null)
                            {
                                continue;
                            }

                            // A group whose wells are all excluded gets its existing bar hidden,
                            // if there is one, and no new bar.
                            if (Wells.Where(w => w.Group != null && (w.Group.Ordinal == well.Group.Ordinal)).ToList().All(w => w.IsExcluded))
                            {
                                var barItem = BarChartData.FirstOrDefault(g => well.Group != null && g.Key == well.Group.Ordinal);
                                if (barItem != null)
                                {
                                    barItem.IsVisible = false;
                                }

                                continue;
                            }

                            // A new bar starts visible and counts as selected only when every well
                            // of its group is selected.
                            if (BarChartData.All(g => g.Key != well.Group.Ordinal))
                            {
                                var barItemData = new XfeBarChartDataItem
                                {
                                    Key = well.Group.Ordinal,
                                    Title = well.Group.GroupName,
                                    GroupColor = well.Group.GroupColor,
                                    IsSelected = Wells.Where(g => g.Group != null && g.Group.Ordinal == well.Group.Ordinal).All(w => w.IsSelected),
                                    IsVisible = true
                                };

                                BarChartData.Add(barItemData);
                            }
                            else
                            {
                                // An existing bar becomes visible again, for example after a well
                                // of its group is no longer excluded.
                                var barItemData = BarChartData.First(b => b.Key == well.Group.Ordinal);

                                if (barItemData != null)
                                {
                                    barItemData.IsVisible = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ExceptionHelper.HandleException(ex);
                        }
                    }

                    // The second pass copies the selected measurement's values into each bar.
                    // IndexPosition counts from 1, hence the minus one below.
                    foreach (var dataPoint in GroupRateData)
                    {
                        if (dataPoint.Data != null)
                        {
                            var barItemData = BarChartData.FirstOrDefault(g => g.Key == dataPoint.Key);
                            if (barItemData != null)
                            {
                                // Too few points for the measurement sets the bar's value to 0.
                                // With IndexPosition 3, a series of two points gives 0, and a
                                // series of three points reads the point at index 2.
                                if (dataPoint.Data.Count < SelectedMeasurement.IndexPosition)
                                {
                                    barItemData.BarChartData.Data2 = 0;
                                }
                                else
                                {
                                    var currentMeasurement = dataPoint.Data[SelectedMeasurement.IndexPosition - 1];

                                    if (currentMeasurement != null)
                                    {
                                        barItemData.BarChartData.SeriesID = currentMeasurement.SeriesID;
                                        barItemData.BarChartData.MeasurementPeriod = currentMeasurement.MeasurementPeriod;
                                        // Hidden bars keep their key and title, but all their
                                        // values are set to 0.
                                        barItemData.BarChartData.Data1 = barItemData.IsVisible ? currentMeasurement.Data1 : 0;
                                        barItemData.BarChartData.Data2 = barItemData.IsVisible ? currentMeasurement.Data2 : 0;
                                        barItemData.BarChartData.DataError1 = barItemData.IsVisible ? currentMeasurement.DataError1 : 0;
                                        barItemData.BarChartData.DataError2 = barItemData.IsVisible ? currentMeasurement.DataError2 : 0;
                                    }
                                }
                            }
                        }
                    }

                    // Flipping the flag and back raises two notifications, so the bound error bars
                    // redraw with the new values.
                    var showErrors = BarChartShowErrorBars;
                    BarChartShowErrorBars = !BarChartShowErrorBars;
                    BarChartShowErrorBars = showErrors;

                    // The axis upper bound is the tallest visible bar plus its error.
                    BarChartAxisScale = GetBarChartMax(BarChartData);
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }

                // Raised after the try block, so it is also raised after an exception was handled.
                RaisePropertyChanged(() => BarChartData);
            }
        }

        /// <summary>
        /// Updates the bar chart well data.
        /// </summary>
        protected virtual void UpdateBarChartWellData()
        {
            if (SelectedMeasurement == null)
            {
                return;
            }

            if (NeedInvoke)
            {
                BeginInvoke(() => UpdateBarChartWellData());
            }
            else
            {
                // Each grouped well gets one bar, keyed by its channel, titled with its group name
                // and well text, and visible unless excluded. Wells without a group get no bar.
                foreach (var well in Wells.Where(g => g.Group != null).OrderBy(w => w.Group.Ordinal))
                {
                    try
                    {
                        if (well == null || well.Group == null)
                        {
                            continue;
                        }

                        if (BarChartData.All(g => g.Key != well.Channel))
                        {
                            var barItemData = new XfeBarChartDataItem
                            {
                                Key = well.Channel,
                                Title = well.Group.GroupName,
                                WellName = well.WellText,
                                GroupColor = well.Group.GroupColor,
                                IsSelected = well.IsSelected,
                                IsVisible = !well.IsExcluded
                            };

                            BarChartData.Add(barItemData);
                        }
                        else
                        {
                            var barItemData = BarChartData.FirstOrDefault(b => b.Key == well.Channel);
                            if (barItemData != null)
                            {
                                barItemData.IsVisible = !well.IsExcluded;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.HandleException(ex);
                    }
                }

                // Values are matched to bars by SeriesID, which therefore has to equal the channel
                // used as the bar key.
                foreach (var dataPoint in WellRateData)
                {
                    // A series with too few points is skipped and its bar keeps its previous
                    // values; with IndexPosition 3, a series needs at least 3 points.
                    if (dataPoint.Data.Count <= SelectedMeasurement.IndexPosition - 1)
                    {
                        continue;
                    }

                    var currentMeasurement = dataPoint.Data[SelectedMeasurement.IndexPosition - 1];
                    if (currentMeasurement != null)
                    {
                        var barItemData = BarChartData.FirstOrDefault(g => g.Key == currentMeasurement.SeriesID);
                        if (barItemData != null)
                        {
                            barItemData.BarChartData.SeriesID = currentMeasurement.SeriesID;
                            barItemData.BarChartData.MeasurementPeriod = currentMeasurement.MeasurementPeriod;
                            barItemData.BarChartData.Data1 = barItemData.IsVisible ? currentMeasurement.Data1 : 0;
                            barItemData.BarChartData.Data2 = barItemData.IsVisible ? currentMeasurement.Data2 : 0;
                            barItemData.BarChartData.DataError1 = barItemData.IsVisible ? currentMeasurement.DataError1 : 0;
                            barItemData.BarChartData.DataError2 = barItemData.IsVisible ? currentMeasurement.DataError2 : 0;
                        }
                    }
                }

                // As for groups, the axis upper bound is the tallest visible bar plus its error.
                BarChartAxisScale = GetBarChartMax(BarChartData);
            }
        }

        /// <summary>
        /// Returns the largest Data2 plus DataError2 over the visible bars.
        /// For example, bars 2 + 0.5 and 3 + 1 give 4. Hidden bars are ignored, an empty collection or a null
        /// collection gives 0, and an exception leaves the result at 0.
        /// </summary>
        private double GetBarChartMax(ObservableCollection<IXfeBarChartData> series)
        {
            double result = 0;

            try
            {
                if (series != null && series.Any())
                {
                    result = series.Where(s => s.IsVisible).Select(p => p.BarChartData.Data2 + p.BarChartData.DataError2).DefaultIfEmpty(0).Max();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return result;
        }
#pragma warning disable HAA0603 // Delegate allocation from a method group
        /// <summary>
        /// After the base class's handling, sets the Y1 axis title from the data mode and data
        /// type. It needs the options, a data type and a data mode; after Dispose the options are
        /// null and only the base handling runs.
        /// </summary>
        protected override void OnDataSelectionChange()
#pragma warning restore HAA0603 // Delegate allocation from a method group
        {
            base.OnDataSelectionChange();
            if (_optionsDialog != null && SelectedDataType != null && SelectedDataMode != null)
            {
                switch (SelectedDataMode.CalculatedResultType)
                {
                    // In Level mode the title names the level counterpart of the rate type:
                    // SignalToBackground shows FluorescenceToBackground's description, while
                    // BackgroundCorrected, AnalyteTimesBackground and LightUnitsminuteBkg show
                    // RawData's. Any other type keeps the existing title.
                    case CalculatedResultType.Level:
                        switch (SelectedDataType.CalculationType)
                        {
                            case CalculationType.SignalToBackground:
                                // A temporary CalculationDataType is built only to read its
                                // Description.
                                _optionsDialog.Y1AxisTitle = new CalculationDataType { CalculationType = CalculationType.FluorescenceToBackground }.Description;
                                break;
                            case CalculationType.BackgroundCorrected:
                                _optionsDialog.Y1AxisTitle = new CalculationDataType { CalculationType = CalculationType.RawData }.Description;
                                break;
                            case CalculationType.AnalyteTimesBackground:
                                _optionsDialog.Y1AxisTitle = new CalculationDataType { CalculationType = CalculationType.RawData }.Description;
                                break;
                            case CalculationType.LightUnitsminuteBkg:
                                _optionsDialog.Y1AxisTitle = new CalculationDataType { CalculationType = CalculationType.RawData }.Description;
                                break;
                            default:
                                break;
                        }

                        break;
                    default:
                        // Rate mode uses the selected type's own description.
                        _optionsDialog.Y1AxisTitle = SelectedDataType.Description;
                        break;
                }
            }
        }

        /// <summary>
        /// Recomputes the heat map range and colours every well. With the options disposed, there
        /// is nowhere to store the range, so nothing happens.
        /// </summary>
        private void UpdateHeatMap()
        {
            if (HeatMapSettings == null)
            {
                return;
            }

            // Mark direct stains in gray to be excluded, these wonot be used to calculate heat map range
            foreach (var well in Wells)
            {
                if (well.Quality == (int)WellQuality.DirectStain)
                {
                    well.IsExcluded = true;
                }
                else
                {
                    // Reset the flag
                    well.IsExcluded = false;
                }
            }

            // The range runs from the smallest to the largest Y over wells that are neither
            // background nor excluded; Y values 2, 7 and 4 give a range of 2 to 7. If no well
            // qualifies, the previous range is kept.
            bool first = true;
            for (int i = 0; i < Wells.Count; i++)
            {
                if (!Wells[i].IsBackground && !Wells[i].IsExcluded)
                {
                    double y = Wells[i].Y;

                    if (first)
                    {
                        HeatMapSettings.HeatMapMin = y;
                        HeatMapSettings.HeatMapMax = y;

                        first = false;
                    }
                    else
                    {
                        if (y < HeatMapSettings.HeatMapMin)
                        {
                            HeatMapSettings.HeatMapMin = y;
                        }

                        if (y > HeatMapSettings.HeatMapMax)
                        {
                            HeatMapSettings.HeatMapMax = y;
                        }
                    }
                }
            }

            // A range of 0 to 0 leaves every well's colour as it was.
            if (HeatMapSettings.HeatMapMin == 0 && HeatMapSettings.HeatMapMax == 0)
            {
                return;
            }

            // Color heatmap
            ColorHeatMap colorHeatMap = new ColorHeatMap(CurrentGradient);
            // Background wells are black, and excluded or ungrouped wells are light gray. Every
            // other well is coloured from CurrentGradient by its Y within the range, and
            // IsColorSaturated stores the flag that ColorHeatMap reports for that well.
            foreach (var well in Wells)
            {
                if (well.IsBackground)
                {
                    well.HeatMapColor = Colors.Black;
                }
                else
                {
                    if (well.Group == null || well.IsExcluded)
                    {
                        well.HeatMapColor = Colors.Gainsboro;
                    }
                    else
                    {
                        bool isColorSaturated = false;
                        well.HeatMapColor = colorHeatMap.GetColorForValue(well.Y, HeatMapSettings.HeatMapMin, HeatMapSettings.HeatMapMax, out isColorSaturated);
                        well.IsColorSaturated = isColorSaturated;
                    }
                }
            }
        }

        #region Commands

        /// <summary>
        /// Executes the copy to clipboard.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public override void ExecuteCopyToClipboard(object arg)
        {
            try
            {
                // GetOutput wraps the element in a report page. An argument that is not a
                // FrameworkElement yields null, which is still passed to the base class.
                Visual output = GetOutput(arg);
                base.ExecuteCopyToClipboard(output);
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
                // The page is built the same way as for the clipboard, and the base class exports
                // the composed visual.
                Visual output = GetOutput(arg);
                base.ExecuteExport(output);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Executes the export graph data.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public override void ExecuteExportGraphData(object arg)
        {
            // lightweight excel export
            // http://www.infragistics.com/products/wpf/excelengineintro

            try
            {
                GetOutput(arg);
                TraceHelper.WriteInfo("ExecuteExportGraphData;");

                // Get file name
                string result = DialogService.GetSaveFileName("Export to Excel", "Excel|*.xlsx", string.Empty, true);

                // check if is empty or user didn't select any file
                if (string.IsNullOrWhiteSpace(result))
                {
                    // A blank or empty file name ends the export with nothing written.
                    return;
                }

                // Create Excel
                Workbook workbook = new Workbook();

                // Primary Y Data sheet
                Worksheet dataSheet = workbook.Worksheets.Add("Y1 Data");
                // The workbook is switched to the Excel 2007 format, which matches the .xlsx
                // filter of the save dialog.
                workbook.SetCurrentFormat(WorkbookFormat.Excel2007);
                // The Y1 sheet is always written, from the full primary series rather than only
                // the displayed ones.
                ExportData(dataSheet, SelectedDataType.Description, LineChartPrimarySeries);

                // Secondary Y Data sheet
                if (_selectedAnalyteY2 != null && _selectedAnalyteY2.CalculationType != CalculationType.None)
                {
                    // A Y2 sheet is added only when a Y2 type other than None is chosen.
                    Worksheet dataSheetY2 = workbook.Worksheets.Add("Y2 Data");
                    ExportData(dataSheetY2, _selectedAnalyteY2.Description, LineChartSecondarySeries);
                }

                // Save
                workbook.Save(result);
            }
            catch (Exception ex)
            {
                // A failure anywhere, saving included, goes to ExceptionHelper.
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
                // The page is built the same way as for the clipboard, and the base class prints
                // the composed visual.
                Visual output = GetOutput(arg);
                base.ExecutePrint(output);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the output.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns></returns>
        private Visual GetOutput(object arg)
        {
            // Get the frame element and the header
            FrameworkElement frame = arg as FrameworkElement;
            // Anything that is not a FrameworkElement gives null.
            if (frame == null)
            {
                return null;
            }

            // Add info to footer
            var footer = new OutputHeader
            {
                Title = string.Format("{0}", SelectedDataType.Name),
                Subtitle = Assay.Name,
                Trititle = Assay.LastRunOn.HasValue ? Assay.LastRunOn.Value.ToString("G") : string.Empty,
                Quadtitle = "Measurement: " + SelectedMeasurement.IndexPosition.ToString() + (IsNormalized ? " Normalized" : string.Empty),
            };

            // The footer of the Level line chart drops the " Normalized" suffix and shows only the
            // measurement number.
            if (frame.Name == "MironoLineChartMainGrid" && SelectedDataMode.CalculatedResultType == CalculatedResultType.Level)
            {
                footer.quadtitle.Text = "Measurement: " + SelectedMeasurement.IndexPosition.ToString();
            }

            // A legend bound to this view model is built for the page and shows measurements when
            // the group settings ask for them.
            var groupList = new GroupLegend { DataContext = this };

            // Measurements
            if (GroupSettings != null && GroupSettings.ShowMeasurmentDetails)
            {
                groupList.ShowMeasurements();
            }

            // When the group list itself is output, the newly built legend becomes the page
            // content, sized to the on-screen width, and no separate legend is added.
            if (frame.Name == "mironoGroupList")
            {
                groupList.Width = frame.ActualWidth;
                frame = groupList;
                groupList = null;

                // Invoking an empty action at Loaded priority blocks until queued work of higher
                // priority, such as data binding and rendering, has run, so the new legend has its
                // bound content before it is measured.
                frame.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(() =>
                    {
                    }));

                // Allow frame enough time to measure
                frame.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Measuring with unlimited space and arranging at the desired size lays the new
                // legend out at its natural size, since it has never been shown on screen.
                frame.Arrange(new Rect(frame.DesiredSize));
            }

            // Send to report service
            return ReportService.GetSinglePageReportVisual(frame, footer, groupList);
        }

        /// <summary>
        /// Makes the whole worksheet row that receives a header label bold during a grid export.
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
        /// Gets or sets the mouse command.
        /// </summary>
        /// <value>
        /// The mouse command.
        /// </value>
        public RelayCommand OnMouseDownCommand { get; private set; }

        /// <summary>
        /// Determines whether [can process on mouse down] [the specified arguments].
        /// </summary>
        /// <param name="arg">The arguments.</param>
        /// <returns></returns>
        public virtual bool CanOnMouseDown(object arg)
        {
            return true;
        }

        /// <summary>
        /// Processes the on mouse down.
        /// </summary>
        /// <param name="arg">The arguments.</param>
        public virtual void ExecuteOnMouseDown(object arg)
        {
            try
            {
                // A group toggles itself and its wells. Anything else is cast to a well, and a
                // failed cast hands null to ToggleWellSelection.
                var viewModel = arg as WellGroupViewModel;

                if (viewModel != null)
                {
                    ToggelGroupSelection(viewModel);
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
        /// Gets or sets the mouse enter command.
        /// </summary>
        /// <value>
        /// The mouse enter command.
        /// </value>
        public RelayCommand OnMouseEnterCommand { get; private set; }

        /// <summary>
        /// Determines whether [can process on mouse enter] [the specified arguments].
        /// </summary>
        /// <param name="arg">The arguments.</param>
        /// <returns></returns>
        public virtual bool CanOnMouseEnter(object arg)
        {
            return true;
        }

        /// <summary>
        /// Processes the on mouse enter.
        /// </summary>
        /// <param name="arg">The arguments.</param>
        public virtual void ExecuteOnMouseEnter(object arg)
        {
            try
            {
                // Hovering over a group highlights its wells; other arguments are ignored.
                var viewModel = arg as WellGroupViewModel;
                if (viewModel != null)
                {
                    HighlightWell(viewModel, true);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Gets or sets the mouse leave command.
        /// </summary>
        /// <value>
        /// The mouse leave command.
        /// </value>
        public RelayCommand OnMouseLeaveCommand { get; private set; }

        /// <summary>
        /// Determines whether [can process on mouse leave] [the specified arguments].
        /// </summary>
        /// <param name="arg">The arguments.</param>
        /// <returns></returns>
        public virtual bool CanOnMouseLeave(object arg)
        {
            return true;
        }

        /// <summary>
        /// Processes the on mouse leave.
        /// </summary>
        /// <param name="arg">The arguments.</param>
        public virtual void ExecuteOnMouseLeave(object arg)
        {
            try
            {
                // Leaving a group removes the highlight from its wells.
                var viewModel = arg as WellGroupViewModel;
                if (viewModel != null)
                {
                    HighlightWell(viewModel, false);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Gets or sets the mouse double click command.
        /// </summary>
        /// <value>
        /// The mouse double click command.
        /// </value>
        public RelayCommand OnMouseDoubleClickCommand { get; private set; }

        /// <summary>
        /// Determines whether [can process on mouse double click] [the specified arguments].
        /// </summary>
        /// <param name="arg">The arguments.</param>
        /// <returns></returns>
        public virtual bool CanOnMouseDoubleClick(object arg)
        {
            return true;
        }

        /// <summary>
        /// Processes the on mouse double click.
        /// </summary>
        /// <param name="arg">The arguments.</param>
        public virtual void ExecuteOnMouseDoubleClick(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteOnMouseDoubleClick;");
                // Double-clicking a group toggles its visibility through the base class; wells are
                // ignored.
                var viewModel = arg as WellGroupViewModel;
                if (viewModel != null)
                {
                    ToggleGroupVisibility(viewModel);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Gets or sets the clear all selections command.
        /// </summary>
        /// <value>
        /// The clear all selections command.
        /// </value>
        public RelayCommand ClearAllSelectionsCommand { get; private set; }

        /// <summary>
        /// Determines whether [can clear all selections] [the specified arg].
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns></returns>
        public virtual bool CanClearAllSelections(object arg)
        {
            try
            {
                // A missing security service, or any exception, counts as not allowed.
                return SecurityService != null && SecurityService.CanDo(MIRONO.Client.Domain.Permission.ClearSelectedWells);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
                return false;
            }
        }

        /// <summary>
        /// Executes the Group click.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public virtual void ExecuteClearAllSelections(object arg)
        {
            // The keys are copied first because deselecting a well removes its series from
            // LineChartPrimaryDisplaySeries, and changing a collection while it is being
            // enumerated throws.
            List<int> selectionList = new List<int>();
            try
            {
                foreach (var series in LineChartPrimaryDisplaySeries)
                {
                    selectionList.Add(series.Key);
                }

                foreach (var item in selectionList)
                {
                    WellSelection(item, false);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Gets or sets the type of the view.
        /// </summary>
        /// <value>
        /// The type of the view.
        /// </value>
        public Type ViewType { get; set; }

        /// <summary>
        /// Gets or sets the display h e a t map options command.
        /// </summary>
        /// <value>
        /// The display heat map options command.
        /// </value>
        public RelayCommand DisplayHeatMapOptionsCommand { get; private set; }

        /// <summary>
        /// Determines whether [can process on display heat map options] [the specified arguments].
        /// </summary>
        /// <param name="arg">The arguments.</param>
        /// <returns></returns>
        public virtual bool CanDisplayHeatMapOptions(object arg)
        {
            try
            {
                // A missing security service, or any exception, counts as not allowed.
                return SecurityService != null && SecurityService.CanDo(MIRONO.Client.Domain.Permission.HeatMapSettings);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
                return false;
            }
        }

        /// <summary>
        /// Processes the on display heat map options.
        /// </summary>
        /// <param name="arg">The arguments.</param>
        public virtual void ExecuteDisplayHeatMapOptions(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteDisplayHeatMapOptions;");
                // Opens a modal options window centred on the main window and seeded with the
                // current gradient.
                XfeHeatMapOptions ho = new XfeHeatMapOptions(CurrentGradient) { Owner = System.Windows.Application.Current.MainWindow, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner };
                // Only an explicit true result applies; a cancelled window or a null gradient
                // keeps the current colours.
                if (ho.ShowDialog() == true)
                {
                    if (ho.NewColorGradient != null)
                    {
                        CurrentGradient = ho.NewColorGradient;
                        UpdateHeatMap();
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion Commands

        /// <summary>
        /// Sets the well exclusion.
        /// </summary>
        /// <param name="wellViewModel">The well view model.</param>
        /// <param name="onOff">if set to <c>true</c> [on off].</param>
        public override void SetWellExclusion(IWellViewModel wellViewModel, bool onOff)
        {
            try
            {
                // Wells without a group are ignored. Both calculators receive the change so that
                // Y1 and Y2 results agree, with the flag inverted (true for a well that is not
                // excluded), before the base class handles it.
                if (wellViewModel != null && wellViewModel.Group != null)
                {
                    _y1CalculationService.ToggleWell(wellViewModel.Group.Ordinal, wellViewModel.RowIndex, wellViewModel.ColumnIndex, !onOff);
                    _y2CalculationService.ToggleWell(wellViewModel.Group.Ordinal, wellViewModel.RowIndex, wellViewModel.ColumnIndex, !onOff);

                    base.SetWellExclusion(wellViewModel, onOff);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Sets the well selection.
        /// </summary>
        /// <param name="channel">The wellchannel.</param>
        /// <param name="onOff">if set to <c>true</c> [on off].</param>
        public override void WellSelection(int channel, bool onOff)
        {
            // The base class handles the well first; the change is then mirrored into the line
            // series, keyed by channel in well mode, and into the well bars.
            base.WellSelection(channel, onOff);
            if (LineChartSource == SourceType.Well)
            {
                if (LineChartPrimarySeries != null)
                {
                    foreach (var item in LineChartSecondarySeries.Where(c => c.Key == channel))
                    {
                        item.IsSelected = onOff;
                    }
                }

                if (LineChartSecondarySeries != null)
                {
                    foreach (var item in LineChartPrimarySeries.Where(c => c.Key == channel))
                    {
                        item.IsSelected = onOff;
                    }
                }
            }

            if (BarChartSource == SourceType.Well && BarChartData != null)
            {
                foreach (var item in BarChartData.Where(c => c.Key == channel))
                {
                    item.IsSelected = onOff;
                }
            }

            // The channel doubles as an index into Wells. The well's group is updated without its
            // other wells (includeWells false), so selecting one well does not select its
            // neighbours.
            if (Wells.Count > channel && Wells[channel].Group != null)
            {
                GroupSelection(Wells[channel].Group.Ordinal, onOff, false);
            }

            // Selecting adds the primary series at position channel to the displayed series, which
            // relies on the primary series being ordered by channel.
            if (onOff)
            {
                IChartGroup item = LineChartPrimarySeries[channel];
                LineChartPrimaryDisplaySeries.Add(item);
            }
            else
            {
                if (LineChartPrimaryDisplaySeries == null)
                {
                    return;
                }

                // Deselecting removes the first displayed series with that key. The break leaves
                // the loop right after the removal, because the enumerator cannot continue over a
                // changed collection.
                foreach (IChartGroup series in LineChartPrimaryDisplaySeries)
                {
                    if (series.Key == channel)
                    {
                        LineChartPrimaryDisplaySeries.Remove(series);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the well exclusion.
        /// </summary>
        /// <param name="channel">The wellchannel.</param>
        /// <param name="onOff">if set to <c>true</c> [on off].</param>
        public override void WellExclusion(int channel, bool onOff)
        {
            // In well mode, exclusion flags the matching line series, and in well bar mode it
            // hides the matching bar.
            base.WellExclusion(channel, onOff);
            if (LineChartSource == SourceType.Well)
            {
                foreach (var item in LineChartSecondarySeries.Where(c => c.Key == channel))
                {
                    item.IsExcluded = onOff;
                }

                foreach (var item in LineChartPrimarySeries.Where(c => c.Key == channel))
                {
                    item.IsExcluded = onOff;
                }
            }

            if (BarChartSource == SourceType.Well)
            {
                foreach (var item in BarChartData.Where(c => c.Key == channel))
                {
                    item.IsVisible = !onOff;
                }
            }
        }

        /// <summary>
        /// Sets the well highlight.
        /// </summary>
        /// <param name="channel">The well channel.</param>
        /// <param name="onOff">if set to <c>true</c> [on off].</param>
        public override void WellHighlight(int channel, bool onOff)
        {
            // Hover is mirrored into the series and bars, and the well's group is highlighted
            // without its other wells.
            base.WellHighlight(channel, onOff);
            if (LineChartSource == SourceType.Well)
            {
                foreach (var item in LineChartSecondarySeries.Where(c => c.Key == channel))
                {
                    item.IsHover = onOff;
                }

                foreach (var item in LineChartPrimarySeries.Where(c => c.Key == channel))
                {
                    item.IsHover = onOff;
                }
            }

            if (BarChartSource == SourceType.Well)
            {
                foreach (var item in BarChartData.Where(c => c.Key == channel))
                {
                    item.IsHighlight = onOff;
                }
            }

            if (Wells.Count > channel && Wells[channel].Group != null)
            {
                GroupHighlight(Wells[channel].Group.Ordinal, onOff, false);
            }
        }

        /// <summary>
        /// Sets the Group selection.
        /// </summary>
        /// <param name="ordinal">The Group id.</param>
        /// <param name="onOff">if set to <c>true</c> [on off].</param>
        /// <param name="includeWells">if set to <c>true</c> [include wells].</param>
        public override void GroupSelection(int ordinal, bool onOff, bool includeWells = true)
        {
            // In group mode, the line series and bars keyed by this ordinal follow the selection.
            base.GroupSelection(ordinal, onOff, includeWells);
            if (LineChartSource == SourceType.Group)
            {
                foreach (var item in LineChartSecondarySeries.Where(c => c.Key == ordinal))
                {
                    item.IsSelected = onOff;
                }

                foreach (var item in LineChartPrimarySeries.Where(c => c.Key == ordinal))
                {
                    item.IsSelected = onOff;
                }
            }

            if (BarChartData == null)
            {
                return;
            }

            if (BarChartSource == SourceType.Group)
            {
                foreach (var item in BarChartData.Where(c => c.Key == ordinal))
                {
                    item.IsSelected = onOff;
                }
            }
            else
            {
                // Without includeWells, as when called from WellSelection, the well bars are left
                // alone because the caller has already updated its own bar.
                if (!includeWells)
                {
                    return;
                }

                // Bar keys are well channels, used here as indexes into Wells to find each bar's
                // group.
                foreach (var item in BarChartData.Where(c => Wells[c.Key].Group != null && Wells[c.Key].Group.Ordinal == ordinal))
                {
                    item.IsSelected = onOff;
                }
            }
        }

        /// <summary>
        /// Sets the Group highlight.
        /// </summary>
        /// <param name="ordinal">The group id.</param>
        /// <param name="onOff">if set to <c>true</c> [on off].</param>
        /// <param name="includeWells">if set to <c>true</c> [include wells].</param>
        public override void GroupHighlight(int ordinal, bool onOff, bool includeWells = true)
        {
            // Same pattern as GroupSelection, but for hover; in well mode without includeWells, no
            // bar changes.
            base.GroupHighlight(ordinal, onOff, includeWells);
            if (LineChartSource == SourceType.Group)
            {
                foreach (var item in LineChartSecondarySeries.Where(c => c.Key == ordinal))
                {
                    item.IsHover = onOff;
                }

                foreach (var item in LineChartPrimarySeries.Where(c => c.Key == ordinal))
                {
                    item.IsHover = onOff;
                }
            }

            if (BarChartSource == SourceType.Group)
            {
                foreach (var item in BarChartData.Where(c => c.Key == ordinal))
                {
                    item.IsHighlight = onOff;
                }
            }
            else if (includeWells)
            {
                foreach (var item in BarChartData.Where(c => Wells[c.Key].Group != null && Wells[c.Key].Group.Ordinal == ordinal))
                {
                    item.IsHighlight = onOff;
                }
            }
        }

        /// <summary>
        /// Publishes this instance.
        /// </summary>
        protected override void Publish()
        {
            // Builds a document from the Screening resource, asking GetImage for pictures and
            // GetProperty for values, and publishes its bytes with the assay's Guid as a
            // NewSummaryDataEvent.
            try
            {
                // Create report
                byte[] reportData = DocxHelper.CreateReport(Properties.Resources.Screening, GetImage, GetProperty);

                // Publish if a valid data was returned
                SummaryData data = new SummaryData
                {
                    AssayId = Assay.Guid,
                    Page = reportData
                };

                EventAggregator.GetEvent<NewSummaryDataEvent>().Publish(data);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the image.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <returns></returns>
        protected override byte[] GetImage(string name, int width, int height)
        {
            byte[] data = null;
            // The template's image names each select one export; an unknown name returns null.
            switch (name)
            {
                case "kinetic":
                    // The kinetic chart shows only the displayed primary series plus the secondary
                    // series. The property names are passed as strings and must match the
                    // properties of this class.
                    data = XfeHelper.GetJpgFromImage(XfeLineChart.Export(this, width, height, "LineChartPrimaryDisplaySeries", "LineChartSecondarySeries", "Settings", "Y1ValueMarkers", "Y2ValueMarkers", string.Empty, string.Empty));
                    break;
                case "bar":
                    data = XfeHelper.GetJpgFromImage(XfeBarChart.Export(this, width, height));
                    break;
                case "group":
                    data = XfeHelper.GetJpgFromImage(MironoGroupList.Export(this, width, height, false, false));
                    break;
                case "HeatPlate":
                    // The heat map plate is exported from the Wells property, labelled with the
                    // bar axis title.
                    data = XfeHelper.GetJpgFromImage(XfeHeatMapGrid.Export(this, "Wells", BarChartAxisTitle, width, height));
                    break;
            }

            return data;
        }

        #region Implementation of IChartViewVisualization

        /// <summary>
        /// The explicit interface members forward to the base class's display modes, data types and
        /// selected data type.
        /// </summary>
        List<DisplayMode> IChartViewVisualization.AvailableDisplayModes => AvailableDisplayModes;
        ObservableCollection<ICalculationDataType> IChartViewVisualization.AvailableDataTypes => AvailableDataTypes;

        ICalculationDataType IChartViewVisualization.SelectedDataType
        {
            get => SelectedDataType;
            set => SelectedDataType = value;
        }

        #endregion Implementation of IChartViewVisualization
    }
}
