/*
 * Holds the state of a MEF-exported assay monitor view model. This covers the timers, flags and
 * counters behind a run, the protocol and calibration properties the view binds to, the selectable
 * data types and modes, the chart and well-plate series collections, and the rate and QC
 * calculators. Because the part is NonShared, each request the container serves for
 * IAssayMonitorViewModel builds a new instance with its own copy of all of this. The notifying
 * setters store the field and raise PropertyChanged; CurrentInstruction and AssayComplete then
 * also call RefreshCommands so command enablement follows the run. The IRunTimeCalculator
 * properties are not set by this class but by MEF composition once the object exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Windows.Threading;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;
using MIRONO.Presentation.Controls.GroupList;
using MIRONO.Presentation.Controls.LineChart;
using DataQCTestBase;

namespace Xfe.View.Runtime.ViewModel
{
    /// <summary>
    /// The monitor's run state, chart and plate collections, selections and the calculators that
    /// feed them. The runtime frame takes it from the service locator, one per run.
    /// </summary>
    [Export(typeof(IAssayMonitorViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class AssayMonitorViewModel
    {
        #region Fields

        /// <summary>
        /// Given as a System.Timers.Timer interval, which is in milliseconds, 1000 means one
        /// Elapsed event per second.
        /// </summary>
        private const double PROTOCOL_TIMER_INTERVAL = 1000;

        private IXFEServiceProxy _serviceProxy;
        private IEnumerable<Lazy<IWidget, IExportOrderMap>> _widgets;
        private bool _isInitialized;
        private bool _complianceMode;
        /// <summary>
        /// Two timers of different kinds: a DispatcherTimer raises Tick on its dispatcher's thread,
        /// while System.Timers.Timer raises Elapsed on a pool thread by default, so work started
        /// from the latter may need the NeedInvoke path of RefreshCommands.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private readonly System.Timers.Timer _protocolTimer;
        private DateTime _startDateTime;
        private string _estimatedTimeOfCompletion;
        private GroupOptionsViewModelBase _groupOptionsDialog;
        /// <summary>
        /// Readonly, like the two timers, so it can only be assigned in a constructor or
        /// initializer of this class and stays the same instance for the object's life.
        /// </summary>
        private readonly IAssayCalculationService _groupDetailsCalculationService;
        private readonly IAssayCalculationService _groupDetailsEcarCalculationService;
        private ICalculationParameter _calculator;
        private ICalculationParameter _ecarCalculator;
        private List<DisplayMode> _availableDisplayModes;
        private bool _calibrationNotificationIsSent;
        private bool _firstMeasurementTaken;
        private List<int> _ocrExclusions;
        private List<int> _ecarExclusions;
        private List<IDataQCTestInterface> _dataQCTestsToRun;
        private int _dataQCTestsReported;
        private bool _isRunningDataQCTests;
        private bool _showOptionsDialog;
        private XfeLineChartOptions _chartOptions;
        private ModifyNumCycleViewModel _instructionEditor;
        private IWellViewModel _selectedWell;

        private IInstructionViewModel _currentInstruction;
        private IInstructionViewModel _selectedInstruction;
        private bool _assayComplete;
        private bool _calibrating;
        private bool _preCalibrating;
        private bool _gettingStarted;
        private bool _showCalibrating;
        private bool _showGroupDetails;
        private bool _showProtocolPopup;
        private int _preCalibrateTime;

        #endregion

        /// <summary>The chart options the options dialog edits are the primary chart's settings.</summary>
        private KineticChartOptionsViewModelBase _optionsDialog
        {
            // It has no field of its own and re-reads Settings on every access, so replacing
            // Settings changes what the dialog works on.
            get { return Settings; }
        }

        #region Protocol and run state

        /// <summary>
        /// These collections have private setters that raise nothing; bound views follow added and
        /// removed items through ObservableCollection, but a new instance assigned here is not
        /// announced by the setter.
        /// </summary>
        public ObservableCollection<IInstructionViewModel> ProtocolItems { get; private set; }

        public ObservableCollection<RuntimeView.GroupViewModel> Groups { get; private set; }

        public CalibrationViewModel CalibrationData { get; private set; }

        /// <summary>The protocol item running now; the protocol timer finds it.</summary>
        public IInstructionViewModel CurrentInstruction
        {
            get { return _currentInstruction; }
            set
            {
                // == on an interface type compares references, so assigning the same item again
                // returns here without raising PropertyChanged or refreshing commands.
                if (_currentInstruction == value)
                {
                    return;
                }

                _currentInstruction = value;
                RaisePropertyChanged(() => CurrentInstruction);
                // Pausing depends on the running item.
                RefreshCommands();
            }
        }

        public ProtocolSubInstruction CurrentProtocolSubInstruction { get; private set; }

        public IInstructionViewModel SelectedInstruction
        {
            get { return _selectedInstruction; }
            set
            {
                // There is no equality check here, unlike CurrentInstruction, so every assignment
                // raises PropertyChanged even when the value is unchanged.
                _selectedInstruction = value;
                RaisePropertyChanged(() => SelectedInstruction);
            }
        }

        public string EstimatedTimeOfCompletion
        {
            // Read-only and silent: the getter raises nothing, so code that updates
            // _estimatedTimeOfCompletion must raise the change for this property itself.
            get { return _estimatedTimeOfCompletion; }
        }

        /// <summary>Set once the instrument reports the run finished; cancel and pause then turn off.</summary>
        public bool AssayComplete
        {
            get { return _assayComplete; }
            set
            {
                // Every assignment raises PropertyChanged and refreshes commands, including an
                // assignment of the value already held.
                _assayComplete = value;
                RaisePropertyChanged(() => AssayComplete);
                RefreshCommands();
            }
        }

        public bool Calibrating
        {
            get { return _calibrating; }
            set
            {
                _calibrating = value;
                RaisePropertyChanged(() => Calibrating);
            }
        }

        public bool PreCalibrating
        {
            get { return _preCalibrating; }
            set
            {
                _preCalibrating = value;
                RaisePropertyChanged(() => PreCalibrating);
            }
        }

        public bool GettingStarted
        {
            get { return _gettingStarted; }
            set
            {
                _gettingStarted = value;
                RaisePropertyChanged(() => GettingStarted);
            }
        }

        public bool ShowCalibrating
        {
            get { return _showCalibrating; }
            set
            {
                _showCalibrating = value;
                RaisePropertyChanged(() => ShowCalibrating);
            }
        }

        public bool ShowGroupDetails
        {
            get { return _showGroupDetails; }
            set
            {
                _showGroupDetails = value;
                RaisePropertyChanged(() => ShowGroupDetails);
            }
        }

        public bool ShowProtocolPopup
        {
            get { return _showProtocolPopup; }
            set
            {
                _showProtocolPopup = value;
                RaisePropertyChanged(() => ShowProtocolPopup);
            }
        }

        /// <summary>Seconds the pre-calibration takes.</summary>
        public int CalibrationTime { get; set; }

        /// <summary>
        /// CalibrationTime and this property are plain auto-properties that raise no
        /// PropertyChanged, so bindings to them show only the value present when the binding reads
        /// it; PreCalibrateTime below is the notifying counterpart.
        /// </summary>
        public DateTime? PrecalibrateStartTime { get; set; }

        /// <summary>Seconds of pre-calibration gone by.</summary>
        public int PreCalibrateTime
        {
            get { return _preCalibrateTime; }
            set
            {
                _preCalibrateTime = value;
                RaisePropertyChanged(() => PreCalibrateTime);
            }
        }

        /// <summary>The commands' enablement follows the run state; they are refreshed on the UI thread.</summary>
        private void RefreshCommands()
        {
            // When NeedInvoke is true, UpdateCommands is queued with BeginInvoke and this call
            // returns before it runs; otherwise it runs at once on the calling thread.
            if (NeedInvoke)
            {
                BeginInvoke(UpdateCommands);
                return;
            }

            UpdateCommands();
        }

        #endregion

        #region Data types and modes

        /// <summary>
        /// These two are plain lists and raise no collection-changed events, unlike the
        /// ObservableCollection members, so a view sees their contents only as they were when it
        /// read them.
        /// </summary>
        public List<ICalculationDataType> AvailableDataTypes { get; private set; }

        public List<ICalculationDataType> AvailableHeatMapDataTypes { get; private set; }

        public ObservableCollection<ICalculationDataType> AvailableY2DataTypes { get; private set; }

        /// <summary>
        /// The selection properties in this region have public auto setters that raise no
        /// PropertyChanged, so a value changed in code is not pushed to bound controls.
        /// </summary>
        public ICalculationDataType SelectedDataTypeAlt { get; set; }

        public ObservableCollection<DataMode> AvailableDataModes { get; private set; }

        public DataMode SelectedDataMode { get; set; }

        public DataMode SelectedDataModeAlt { get; set; }

        public DisplayMode SelectedDisplayModeAlt { get; set; }

        public List<SourceType> SourceTypes { get; private set; }

        public SourceType SelectedSourceType { get; set; }

        public ObservableCollection<double> Y1ValueMarkers { get; private set; }

        public int LayoutColumns { get; private set; }

        public int LayoutRows { get; private set; }

        #endregion

        #region Chart and plate data

        public ObservableCollection<IChartGroup> LineChartPrimarySeries { get; private set; }

        public ObservableCollection<IChartGroup> LineChartPrimaryDisplaySeries { get; private set; }

        public ObservableCollection<IChartGroup> LineChartGroupRateData { get; private set; }

        public ObservableCollection<IChartGroup> LineChartWellRateData { get; private set; }

        public ObservableCollection<IChartGroup> LineChartEcarSeries { get; private set; }

        public ObservableCollection<IChartGroup> LineChartEcarGroupRateData { get; private set; }

        public ObservableCollection<IChartGroup> LineChartEcarWellRateData { get; private set; }

        public ObservableCollection<IChartGroup> WellPlateData { get; private set; }

        public ObservableCollection<IChartGroup> WellPlateGroupRateData { get; private set; }

        public ObservableCollection<IChartGroup> SecondaryWellPlateData { get; private set; }

        public ObservableCollection<IChartGroup> SecondaryWellPlateGroupRateData { get; private set; }

        public ObservableCollection<IChartGroup> GroupDetailsData { get; private set; }

        public ObservableCollection<IChartGroup> GroupDetailsGroupRateData { get; private set; }

        public ObservableCollection<IChartGroup> GroupDetailsWellRateData { get; private set; }

        #endregion

        #region Calculators

        /// <summary>The run-time rate calculators, one per chart or plate (each import is its own instance).</summary>
        [Import]
        public IRunTimeCalculator LineChartCalculator { get; set; }

        /// <summary>
        /// MEF sets these property imports after the constructor has run, so they are still null
        /// inside it. A plain Import with no matching export makes composition fail rather than
        /// leave the property null.
        /// </summary>
        [Import]
        public IRunTimeCalculator LineChartEcarCalculator { get; set; }

        [Import]
        public IRunTimeCalculator WellPlateCalculator { get; set; }

        [Import]
        public IRunTimeCalculator SecondaryWellPlateCalculator { get; set; }

        [Import]
        public IRunTimeCalculator GroupDetailsCalculator { get; set; }

        /// <summary>
        /// These are not imported; they are assigned only inside this class and hold null until
        /// then.
        /// </summary>
        public DataQCCalculator QCCalculator { get; private set; }

        public DataQCCalculator QCCalculatorNormalized { get; private set; }

        public DataQCCalculator QCCalculatorNoBackgroundCorrection { get; private set; }

        #endregion
    }
}
