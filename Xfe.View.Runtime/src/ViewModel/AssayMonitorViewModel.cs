/*
 * Drives the runtime assay monitor: it builds the collections, default selections and commands
 * that the charts and protocol list bind to, then attaches to a running assay in Initialize. The
 * constructor sets up default data types, display modes and data modes, creates a one-second
 * dispatcher timer that starts disabled, and starts a background protocol timer that keeps
 * refreshing the current instruction. Initialize loads data, subscribes to the Prism events,
 * copies firmware versions onto the assay and shows the hypoxia icon in compliance mode. Each
 * event subscribed here has a matching unsubscribe in UnsubscribeToEvents, and the copy, export
 * and print overrides share GetOutput.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Events.AutomationService;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.QC;
using MIRONO.Infrastructure.Interfaces.Views;
using MIRONO.Infrastructure.Model;
using MIRONO.Presentation.Controls.GroupList;
using MIRONO.Presentation.Controls.LineChart;
using Xfe.View.Base.ViewModel;
using DataQCTestBase;

namespace Xfe.View.Runtime.ViewModel
{
    /// <summary>
    ///     Assay Monitor (runtime view) view-model.
    /// </summary>
    /// <remarks>
    ///     Logic here applies to what is displayed in the runtime view or dialog.
    /// </remarks>
    public partial class AssayMonitorViewModel : AssayBaseViewModel, IXfeLineChartData, IAssayMonitorViewModel, ISecondaryWellRateData, IPartImportsSatisfiedNotification
    {
        #region Properties

        /// <summary>
        /// Plain wrapper over _doRefresh, which starts true; setting it raises no property change.
        /// </summary>
        public bool DoRefresh
        {
            get { return _doRefresh; }
            set { _doRefresh = value; }
        }

        /// <summary>
        /// Auto-property with no change notification of its own, so ConfigureRuntimeOption raises
        /// PropertyChanged for it by hand.
        /// </summary>
        public bool AllowRateDisplaySelection { get; set; }

        #endregion

        /// <summary>
        /// MEF calls this once all imports are set, so _widgets has already been filled when the
        /// two filters run.
        /// </summary>
        public void OnImportsSatisfied()
        {
            try
            {
                // Each filter drops the widgets whose metadata ID matches and builds a new list;
                // widgets with any other ID are kept in their order.
                _widgets =
                    _widgets.Where(w => w.Metadata.ID != "3").ToList();

                // not indicating the user kit and cartridge for MVP
                _widgets =
                    _widgets.Where(w => w.Metadata.ID != "4").ToList();
            }
            catch (Exception Ex)
            {
                // Failures, including a null _widgets making Where throw, are passed to
                // ExceptionHelper and do not escape to the MEF composition.
                ExceptionHelper.HandleException(Ex);
            }
        }

        #region Imported services/properties

        /// <summary>
        /// Filled by MEF with every exported IKit; it stays null until composition runs.
        /// </summary>
        [ImportMany(typeof(IKit))]
        public IEnumerable<IKit> Kits { get; set; }

        /// <summary>
        /// MEF can set private members, so this import is filled even though nothing outside the
        /// class can see it.
        /// </summary>
        [Import]
        private IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

        /// <summary>
        ///     Xfe service proxy instance.
        /// </summary>
        [Import]
        protected IXFEServiceProxy ServiceProxy
        {
            // The lazy fallback asks ServiceLocator for the proxy on first read when MEF has not
            // set it, then caches it in _serviceProxy.
            get { return _serviceProxy ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>()); }
            set { _serviceProxy = value; }
        }

        private IQCDataService DataQCService
        {
            // Not cached: every read resolves the service from ServiceLocator again.
            get { return ServiceLocator.Current.GetInstance<IQCDataService>(); }
        }
        #endregion

        public AssayMonitorViewModel()
        {
            // All bindable collections are created below before InitializeGraphOptions and the
            // chart and axis updates run later in this constructor.
            TraceHelper.WriteDebug("Constructor; ");

            LineChartSource = SourceType.Well;
            EcarLineChartSource = SourceType.Well;

            MeasurementPeriods = new ObservableCollection<IDisplayPeriod>();
            Injections = new ObservableCollection<IDisplayPeriod>();
            HorizontalStrips = new ObservableCollection<IHorizontalDisplayStrip>();
            ProtocolItems = new ObservableCollection<IInstructionViewModel>();
            Groups = new ObservableCollection<RuntimeView.GroupViewModel>();
            Wells = new ObservableCollection<IWellViewModel>();
            SecondaryWells = new ObservableCollection<IWellViewModel>();
            LineChartPrimarySeries = new ObservableCollection<IChartGroup>();
            LineChartPrimaryDisplaySeries = new ObservableCollection<IChartGroup>();
            LineChartGroupRateData = new ObservableCollection<IChartGroup>();
            LineChartWellRateData = new ObservableCollection<IChartGroup>();
            
            LineChartEcarSeries = new ObservableCollection<IChartGroup>();
            LineChartEcarGroupRateData = new ObservableCollection<IChartGroup>();
            LineChartEcarWellRateData = new ObservableCollection<IChartGroup>();
            
            WellPlateData = new ObservableCollection<IChartGroup>();
            WellPlateGroupRateData = new ObservableCollection<IChartGroup>();
            WellRateData = new ObservableCollection<IChartGroup>();

            SecondaryWellPlateData = new ObservableCollection<IChartGroup>();
            SecondaryWellPlateGroupRateData = new ObservableCollection<IChartGroup>();
            SecondaryWellRateData = new ObservableCollection<IChartGroup>();
            
            GroupDetailsData = new ObservableCollection<IChartGroup>();
            GroupDetailsGroupRateData = new ObservableCollection<IChartGroup>();
            GroupDetailsWellRateData = new ObservableCollection<IChartGroup>();

            _groupOptionsDialog = new GroupOptionsViewModelBase();
            // The two calculation services are resolved in separate calls; whether they are
            // distinct objects depends on how the container registers IAssayCalculationService.
            _groupDetailsCalculationService = ServiceLocator.Current.GetInstance<IAssayCalculationService>();
            _groupDetailsEcarCalculationService = ServiceLocator.Current.GetInstance<IAssayCalculationService>();

            // user selectable datasources for line graphs
            SourceTypes = new List<SourceType> { SourceType.Group, SourceType.Well };

            // user selectable markers for the Y1 axis on the line graphs
            Y1ValueMarkers = new ObservableCollection<double>();
            AvailableY2DataTypes = new ObservableCollection<ICalculationDataType>();

            InitializeGraphOptions();

            ShowOptionsDialogCommand = new RelayCommand(ExecuteShowOptionsDialog, CanShowOptionsDialog);
            CancelRunningAssayCommand = new RelayCommand(ExecuteCancelRunningAssay, CanCancelRunningAssay);
            PauseRunningAssayCommand = new RelayCommand(ExecutePauseRunningAssay, CanPauseRunningAssay);
            OnMouseDownCommand = new RelayCommand(ExecuteOnMouseDown, CanOnMouseDown);
            ShowProtocolPopupCommand = new RelayCommand(ExecuteShowProtocolPopup, CanShowProtocolPopup);
            ShowInstructionEditPopupCommand = new RelayCommand(ExecuteShowInstructionEditPopup, CanShowInstructionEditPopup);

            // List order fixes the defaults: index 0 is Ecar and index 1 is Ocr, so
            // SelectedDataType starts as Ecar and SelectedDataTypeAlt as Ocr. Reordering this list
            // changes both defaults.
            AvailableDataTypes = new List<ICalculationDataType>
                {
                    new CalculationDataType
                    {
                        CalculationType = CalculationType.Ecar
                    },
                    new CalculationDataType
                    {
                        CalculationType = CalculationType.Ocr
                    },
                    new CalculationDataType
                    {
                        CalculationType = CalculationType.Phase
                    },
                    new CalculationDataType
                    {
                        CalculationType = CalculationType.ProtonFluxRate
                    }
                };

            SelectedDataType = AvailableDataTypes[0];
            SelectedDataTypeAlt = AvailableDataTypes[1];
            AvailableHeatMapDataTypes = new List<ICalculationDataType>
                                        {
                                            new CalculationDataType { CalculationType = CalculationType.Ecar },
                                            new CalculationDataType {CalculationType = CalculationType.Ocr}
                                        };

            _availableDisplayModes = new List<DisplayMode>
                                        {
                                            new DisplayMode { SourceType = SourceType.Well },
                                            new DisplayMode { SourceType = SourceType.Group }
                                        };
            // Index 0 is the Well mode, which matches the Well sources set at the top of the
            // constructor; ConfigureRuntimeOption depends on this same index.
            SelectectedDisplayMode = _availableDisplayModes[0];
            SelectedDisplayModeAlt = _availableDisplayModes[0];
            AvailableDataModes = new ObservableCollection<DataMode>
            {
                new DataMode { CalculatedResultType = CalculatedResultType.AbsoluteData },
                new DataMode { CalculatedResultType = CalculatedResultType.PercentDelta }
            };
            // Both selectors start on AbsoluteData, the first entry.
            SelectedDataMode = AvailableDataModes[0];
            SelectedDataModeAlt = AvailableDataModes[0];

            // This DispatcherTimer constructor starts ticking at once, so the initializer sets
            // IsEnabled to false to hold OnTimer back until it is enabled again. It is tied to
            // Application.Current.Dispatcher, so a WPF Application must exist when the view-model
            // is built.
            _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, OnTimer, Application.Current.Dispatcher)
                     {IsEnabled = false};
            // A System.Timers.Timer with no synchronizing object raises Elapsed on a thread-pool
            // thread. It starts here and keeps polling for the active instruction from
            // construction on.
            _protocolTimer = new Timer {Interval = PROTOCOL_TIMER_INTERVAL};
            _protocolTimer.Elapsed += OnProtocolTimerElapsed;
            _protocolTimer.Start();

            // Local wall-clock time at construction, not the time the assay was initialized.
            _startDateTime = DateTime.Now;

            // The monitor starts in the running, getting-started state and cannot be closed until
            // something sets CanClose again.
            IsRunning = true;
            GettingStarted = true;
            CanClose = false;
            _estimatedTimeOfCompletion = "";

            UpdateLineChart(false);
            UpdateEcarLineChart(true);

            UpdateXAxis();
            // The Y1 axis update is run for both values of its flag, true first and then false.
            UpdateY1Axis(true);
            UpdateY1Axis(false);

            ShowCalibrating = true;
            InitDataQC();

            // _complianceMode stays false unless the setting is true; Initialize reads it later to
            // decide on the hypoxia icon.
            if (ConfigurationService.Get<bool>(ConfigurationSetting.AssayCompliance))
            {
                _complianceMode = true;
            }
        }

        /// <summary>
        /// Turns on rate display selection and resets both line-chart sources and both display
        /// modes to Well; _availableDisplayModes[0] is the Well entry.
        /// </summary>
        public void ConfigureRuntimeOption()
        {
            AllowRateDisplaySelection = true;
            LineChartSource = SourceType.Well;
            EcarLineChartSource = SourceType.Well;
            SelectectedDisplayMode = _availableDisplayModes[0];
            SelectedDisplayModeAlt = _availableDisplayModes[0];
            RaisePropertyChanged(() => AllowRateDisplaySelection);
        }

        #region Timer/event handlers

        private void OnProtocolTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread-pool thread, so CurrentInstruction is assigned off the UI
            // thread every PROTOCOL_TIMER_INTERVAL.
            CurrentInstruction = FindActiveInstruction();
        }

        #endregion
        
        #region Plate comparison options
        public void ToggelGroupSelection(IChartGroup wellGroupViewModel)
        {
        }

        public void ToggleWellSelection(IWellViewModel wellViewModel)
        {
        }

        public void HighlightWell(IChartGroup wellGroupViewModel, bool highlight)
        {
        }

        public void ToggleGroupVisibility(IChartGroup wellGroupViewModel)
        {
        }
        public void Refresh()
        {
        }
        #endregion
        
        /// <summary>
        /// Initialize the AssayMonitorViewModel.
        /// </summary>
        public override void Initialize(IXfeAssay assay)
        {
            // The lock makes concurrent Initialize calls run one after another, so two calls
            // cannot both pass the _isInitialized check together.
            lock (_initializationLock)
            {
                //this happens when the user is going back to runtime from a completed run.
                if (!_isInitialized)
                {
                    // Order matters: the base sets up the assay before LoadData, and events are
                    // subscribed only after the data is loaded.
                    base.Initialize(assay);

                    LoadData();
                    // Subscribing happens only on the first pass, so a later Initialize cannot add
                    // a second set of handlers.
                    SubscribeToEvents();

                    Assay.MainBoardFirmware = _serviceProxy.XFEVersionInfo.MainBoard;
                    // The count checks guard the indexing: with one EO board only EO1Firmware is
                    // set, and with none neither is set.
                    if (_serviceProxy.XFEVersionInfo.EOBoards.Count() > 0)
                    {
                        Assay.EO1Firmware = _serviceProxy.XFEVersionInfo.EOBoards[0];
                    }
                    if (_serviceProxy.XFEVersionInfo.EOBoards.Count() > 1)
                    {
                        Assay.EO2Firmware = _serviceProxy.XFEVersionInfo.EOBoards[1];
                    }
                    // The Pic24 version is copied only for XFe96 and XFe24 instruments; other
                    // types leave Assay.Pic24Firmware unchanged.
                    if ((_serviceProxy.CurrentInstrumentType == InstrumentTypeID.XFe96) ||
                        (_serviceProxy.CurrentInstrumentType == InstrumentTypeID.XFe24))
                    {
                        Assay.Pic24Firmware = _serviceProxy.XFEVersionInfo.Pic24Version;
                    }
                }
                else
                {
                    // A repeat call only logs; the assay argument is not applied again.
                    TraceHelper.WriteWarning("Initialize; Assay Monitor View Model was already initialized.");
                }

                //Assay compliance
                if (AssayHelper.IsHypoxiaAssay(Assay))
                {
                    // Runs on every call, initialized or not. The icon needs both a hypoxia assay
                    // and compliance mode, and is only ever set to Visible here, never collapsed
                    // again.
                    if (_complianceMode)
                    {
                        HypoxiaIconVisibility = Visibility.Visible;
                    }
                }
            }
        }

        #region Events

        /// <summary>
        /// hook up all the events for the assay monitor VM
        /// </summary>
        private void SubscribeToEvents()
        {
            // In Prism the boolean passed to Subscribe is keepSubscriberReferenceAlive, so each
            // subscription keeps a strong reference to this view-model until UnsubscribeToEvents
            // removes it.
            const bool runOnUi = true;

            // Handlers given ThreadOption.BackgroundThread run on a thread-pool thread; those
            // subscribed without a thread option run on the publisher's thread.
            EventAggregator.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe(OnProtocolItemChangeEvent, ThreadOption.BackgroundThread, runOnUi);
            EventAggregator.GetEvent<NewRateRangeEvent_BG>().Subscribe(OnNewRateRangeEvent, ThreadOption.BackgroundThread, runOnUi);
            EventAggregator.GetEvent<CalibrationEvent_BG>().Subscribe(OnCalibrationData, ThreadOption.BackgroundThread, runOnUi);
            EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(OnClientAttentionRequestedEvent, ThreadOption.BackgroundThread, runOnUi);
            EventAggregator.GetEvent<AssayExecutionCompletedEvent>().Subscribe(OnAssayExecutionCompleted, ThreadOption.BackgroundThread, runOnUi);
            EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChangeEvent, runOnUi);
            EventAggregator.GetEvent<CalibrationLEDSearchEvent_BG>().Subscribe(OnCalibrationLedSearchData, ThreadOption.BackgroundThread, runOnUi);
            EventAggregator.GetEvent<ControllerCalibrationCompletedEvent_BG>().Subscribe(OnCalibrationCompleted, ThreadOption.BackgroundThread, runOnUi);
            EventAggregator.GetEvent<ProtocolItemEditEvent>().Subscribe(OnProtocolItemEdit, runOnUi);
            EventAggregator.GetEvent<ProtocolItemInsertInterruptEvent>().Subscribe(OnProtocolItemInsertInterrupt, runOnUi);
            EventAggregator.GetEvent<ProtocolIsInterruptedEvent>().Subscribe(OnProtocolIsInterrupted, runOnUi);
            EventAggregator.GetEvent<ProtocolItemRemoveInterruptEvent>().Subscribe(OnProtocolItemRemoveInterrupt, runOnUi);
            EventAggregator.GetEvent<DataQCTestStatusChanged>().Subscribe(OnTestStatusChange, ThreadOption.BackgroundThread, runOnUi);
            EventAggregator.GetEvent<AutomationStateChangeEvent>().Subscribe(OnAutomationStateChangeEvent, runOnUi);
        }

        private void UnsubscribeToEvents()
        {
            try
            {
                // Removes the same fourteen handlers in the order SubscribeToEvents added them.
                EventAggregator.GetEvent<ProtocolItemChangeEvent_BG>().Unsubscribe(OnProtocolItemChangeEvent);
                EventAggregator.GetEvent<NewRateRangeEvent_BG>().Unsubscribe(OnNewRateRangeEvent);
                EventAggregator.GetEvent<CalibrationEvent_BG>().Unsubscribe(OnCalibrationData);
                EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Unsubscribe(OnClientAttentionRequestedEvent);
                EventAggregator.GetEvent<AssayExecutionCompletedEvent>().Unsubscribe(OnAssayExecutionCompleted);
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Unsubscribe(OnSystemStatusChangeEvent);
                EventAggregator.GetEvent<CalibrationLEDSearchEvent_BG>().Unsubscribe(OnCalibrationLedSearchData);
                EventAggregator.GetEvent<ControllerCalibrationCompletedEvent_BG>().Unsubscribe(OnCalibrationCompleted);
                EventAggregator.GetEvent<ProtocolItemEditEvent>().Unsubscribe(OnProtocolItemEdit);
                EventAggregator.GetEvent<ProtocolItemInsertInterruptEvent>().Unsubscribe(OnProtocolItemInsertInterrupt);
                EventAggregator.GetEvent<ProtocolIsInterruptedEvent>().Unsubscribe(OnProtocolIsInterrupted);
                EventAggregator.GetEvent<ProtocolItemRemoveInterruptEvent>().Unsubscribe(OnProtocolItemRemoveInterrupt);
                EventAggregator.GetEvent<DataQCTestStatusChanged>().Unsubscribe(OnTestStatusChange);
                EventAggregator.GetEvent<AutomationStateChangeEvent>().Unsubscribe(OnAutomationStateChangeEvent);
            }
            catch (Exception Ex)
            {
                // The first failing unsubscribe is handed to ExceptionHelper, and the calls after
                // it are not reached.
                ExceptionHelper.HandleException(Ex);
            }
        }
        #endregion
        #region Command handlers

        public override void UpdateCommands()
        {
            // Makes bound controls query CanExecute again for cancel and pause before the base
            // refreshes its own commands.
            CancelRunningAssayCommand.OnCanExecuteChanged();
            PauseRunningAssayCommand.OnCanExecuteChanged();
            base.UpdateCommands();
        }
        #endregion

        #region Copy Print Export

        public override void ExecuteCopyToClipboard(object arg)
        {
            try
            {
                // Copy, export and print all build their visual through GetOutput and route any
                // failure to ExceptionHelper instead of throwing to the caller.
                var output = GetOutput(arg);
                base.ExecuteCopyToClipboard(output);
            }
            catch (Exception Ex)
            {
                ExceptionHelper.HandleException(Ex);
            }
        }

        public override void ExecuteExport(object arg)
        {
            try
            {
                var output = GetOutput(arg);
                base.ExecuteExport(output);
            }
            catch (Exception Ex)
            {
                ExceptionHelper.HandleException(Ex);
            }
        }

        public override void ExecutePrint(object arg)
        {
            try
            {
                var output = GetOutput(arg);
                base.ExecutePrint(output);
            }
            catch (Exception Ex)
            {
                ExceptionHelper.HandleException(Ex);
            }
        }
        #endregion
        #region Helpers

        private Visual GetOutput(object arg)
        {
            return null;
        }
        #endregion

        #region Fields

        /// <summary>
        /// Starts true; it is a plain field with no change notification.
        /// </summary>
        private bool _executeEvents = true;

        /// <summary>
        /// Private lock object used only by Initialize.
        /// </summary>
        private readonly object _initializationLock = new object();

        /// <summary>
        /// The secondary calculation defaults to Ocr, matching SelectedDataTypeAlt.
        /// </summary>
        private ICalculationDataType _secondaryCalculationType = new CalculationDataType() { CalculationType = CalculationType.Ocr };

        private bool _doRefresh = true;
        #endregion
        
        #region vars
        /// <summary>
        /// Fixed identifiers held as instance fields that are not readonly, so each view-model has
        /// its own assignable copy.
        /// </summary>
        private Guid CalibrationTestId = new Guid("{FB0CDADB-5BB0-45D0-97BD-A96E597CE390}");
        private Guid QCAssayTestId = new Guid("{B751D5E7-ECE6-421A-B969-A866B01F7463}");
        /// <summary>
        /// Starts Collapsed; only Initialize shows it, for a hypoxia assay in compliance mode.
        /// </summary>
        private Visibility _hypoxiaIconVisibility = Visibility.Collapsed;
        #endregion
    }
}
