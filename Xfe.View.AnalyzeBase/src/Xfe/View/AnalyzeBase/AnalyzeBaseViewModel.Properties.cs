/*
 * Holds the state of an analysis view model: its wells, measurement periods, baseline choices,
 * calculator handles and the current selections. The selection setters (data type, display mode,
 * error correction) share one pattern: ignore a repeated value, store it, raise change
 * notification, call a virtual hook, then call Refresh. The constructor builds the collections and
 * commands and picks defaults by writing fields directly, so none of those side effects run during
 * construction. LoadMeasurementPeriods walks the protocol in order, threading a running index and
 * an estimated start time through the injection and measurement helpers by ref. InitializeEvents
 * subscribes to three assay events, and Dispose removes the same three handlers plus the
 * GroupSettings handler before disposing the base.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.GroupList;

namespace Xfe.View.AnalyzeBase
{
    /// <summary>
    /// The state of the analysis view model: the assay and its wells, the chosen data type, display
    /// mode, measurement, baseline, background and normalization settings, and the rate data the
    /// calculators return.
    /// </summary>
    public abstract partial class AnalyzeBaseViewModel
    {
        #region Fields

        /// <summary>
        /// Readonly so the instance bound to the view is never replaced; IsBackgroundAvailable and
        /// both RefreshWellNormalizationStatus overloads read this same collection.
        /// </summary>
        protected readonly ObservableCollection<IWellViewModel> _wells = new ObservableCollection<IWellViewModel>();
        private readonly ObservableCollection<IWellViewModel> _secondaryWells = new ObservableCollection<IWellViewModel>();
        private readonly ObservableCollection<IDisplayPeriod> _measurementPeriods = new ObservableCollection<IDisplayPeriod>();
        private readonly ObservableCollection<IDisplayPeriod> _injections = new ObservableCollection<IDisplayPeriod>();
        private readonly ObservableCollection<IDisplayPeriod> _availableBaseLinePoints = new ObservableCollection<IDisplayPeriod>();
        private readonly ObservableCollection<IChartGroup> _availableBaseLineGroups = new ObservableCollection<IChartGroup>();
        /// <summary>
        /// BaselineRates and WellsToExclude return these lists themselves, so callers edit the
        /// instance held here rather than a copy.
        /// </summary>
        private readonly List<int> _baselineRates = new List<int>();
        private readonly List<int> _wellsToExclude = new List<int>();
        /// <summary>
        /// Unlike the collections above, this list is not readonly and can be swapped for a new
        /// instance.
        /// </summary>
        private List<Well> _wellList = new List<Well>();

        private ICalculationParameter _groupRateCalculationService;
        private ICalculationParameter _wellRateCalculationService;
        private ICalculationParameter _secondaryWellRateCalculationService;
        private ICalculationParameter _levelCalculationService;

        /// <summary>
        /// _numMeasurementsAdded is reset to 0 by LoadMeasurementPeriods and reported by
        /// MeasurementCount; _inializedMeasurementPeriods becomes true only once that load
        /// finishes.
        /// </summary>
        private int _numValidMeasurements;
        private int _numMeasurementsAdded;
        private bool _inializedMeasurementPeriods;
        private bool _isNormalized;
        private string _normalizationLabel;
        /// <summary>
        /// Starts at 1.0 rather than 0; NormalizationFactor writes it with no change notification.
        /// </summary>
        private double _normalizationFactor = 1.0;
        private IWellViewModel _selectedWell;
        /// <summary>
        /// Read once in the constructor from configuration, so a later change to the setting does
        /// not reach an existing instance.
        /// </summary>
        private readonly bool isCompliance;

        /// <summary>
        /// Set once the toolbar has warned that PER is not available for this assay.
        /// </summary>
        internal bool _perExceptionShown;

        /// <summary>
        /// Protected so a derived class can write the selection directly, which skips the setter's
        /// DataTypeChanged and Refresh calls.
        /// </summary>
        protected ICalculationDataType _selectedDataType;
        private DisplayMode _selectectedDisplayMode;
        /// <summary>
        /// Observed error is the default until the user picks another ErrorType.
        /// </summary>
        private ErrorType _selectedErrorCorrection = ErrorType.Observed;
        private IDisplayPeriod _selectedMeasurement;
        private BaselineMode _baselineMode;
        /// <summary>
        /// Background correction is on by default; the setter only notifies and does not trigger a
        /// recalculation.
        /// </summary>
        private bool _isBackgroundCorrectionOn = true;
        private string _errorMessage = string.Empty;
        private bool _showGroupDetails;
        private bool _showGroupSettings;
        private bool _multiSeriesHighlight;
        /// <summary>
        /// The hypoxia icon starts hidden.
        /// </summary>
        private Visibility _hypoxiaIconVisibility = Visibility.Collapsed;
        /// <summary>
        /// These stay null until PlateService or FileManager is first read, then hold the resolved
        /// instance.
        /// </summary>
        private IXfePlateService _plateService;
        private IXfeFileManager _fileManager;

        #endregion

        #region Constructor

        /// <summary>
        /// Offers the rates the calculation service computes, OCR first, shown per well.
        /// </summary>
        protected AnalyzeBaseViewModel()
        {
            // Every data collection is created here and has a private setter, so bindings made
            // after construction keep seeing the same instances.
            GroupRateData = new ObservableCollection<IChartGroup>();
            WellRateData = new ObservableCollection<IChartGroup>();
            SecondaryWellRateData = new ObservableCollection<IChartGroup>();
            CalculatedGroupData = new ObservableCollection<IChartGroup>();
            WellDataRaw = new Dictionary<int, List<IDataPoint>>();
            NormalizationValues = new List<double>();

            // Order matters: the first entry, OCR, becomes the default selection below.
            AvailableDataTypes = new ObservableCollection<ICalculationDataType>
            {
                new CalculationDataType { CalculationType = CalculationType.Ocr },
                new CalculationDataType { CalculationType = CalculationType.Ecar },
                new CalculationDataType { CalculationType = CalculationType.Per },
                new CalculationDataType { CalculationType = CalculationType.PercentileEnergy },
                new CalculationDataType { CalculationType = CalculationType.NanodropPurityA260280 }
            };
            // Written to the field, not through SelectedDataType, so DataTypeChanged and Refresh
            // do not run before an Assay has been set.
            _selectedDataType = AvailableDataTypes[0];

            AvailableDisplayModes = new List<DisplayMode>
            {
                new DisplayMode { SourceType = SourceType.Well },
                new DisplayMode { SourceType = SourceType.Group }
            };
            // Likewise defaults to the per-well display mode without running DisplayModeChanged or
            // Refresh.
            _selectectedDisplayMode = AvailableDisplayModes[0];

            GroupSettings = new GroupOptionsViewModelBase();
            // Dispose removes this handler again; without that the GroupSettings object would keep
            // referencing this view model.
            GroupSettings.PropertyChanged += OnGroupOptionsDialogPropertyChanged;

            // Refresh is enabled from the start.
            DoRefresh = true;

            // Each command pairs an execute method with a can-execute check.
            RefreshCalculationCommand = new RelayCommand(ExecuteRefreshCalculation, CanRefreshCalculation);
            ToggleNormalizationCommand = new RelayCommand(ExecuteToggleNormalization, CanToggleNormalization);
            ShowGroupOptionsDialogCommand = new RelayCommand(ExecuteShowGroupOptionsDialog, CanShowGroupOptionsDialog);
            SendToSummaryCommand = new RelayCommand(ExecuteSendToSummary, CanSendToSummary);

            // Determines whether compliance features apply to this instance.
            isCompliance = ConfigurationService.Get<bool>(ConfigurationSetting.EnableComplianceFeatures);
        }

        /// <summary>
        /// The assay events this view follows: normalization values, well assignments and well flags.
        /// </summary>
        protected override void InitializeEvents()
        {
            // The base class sets up its own events first.
            base.InitializeEvents();
            // Each subscription made here is removed in Dispose, so Dispose must run for this view
            // model to stop receiving these events.
            EventAggregator.GetEvent<AssayNormalizationValuesChangeEvent>().Subscribe(OnAssayNormalizationValuesChanged, true);
            EventAggregator.GetEvent<AssayWellAssignmentChangedEvent>().Subscribe(OnAssayWellAssignmentChanged, true);
            EventAggregator.GetEvent<AssayWellFlagChangedEvent>().Subscribe(OnAssayWellFlagChanged, true);
        }

        public override void Dispose()
        {
            // Unsubscribes exactly the three handlers InitializeEvents added, then detaches
            // GroupSettings, and calls the base Dispose last.
            EventAggregator.GetEvent<AssayNormalizationValuesChangeEvent>().Unsubscribe(OnAssayNormalizationValuesChanged);
            EventAggregator.GetEvent<AssayWellAssignmentChangedEvent>().Unsubscribe(OnAssayWellAssignmentChanged);
            EventAggregator.GetEvent<AssayWellFlagChangedEvent>().Unsubscribe(OnAssayWellFlagChanged);
            GroupSettings.PropertyChanged -= OnGroupOptionsDialogPropertyChanged;
            base.Dispose();
        }

        #endregion

        #region Assay and wells

        public XfeAssay Assay { get; protected set; }

        public string AssayId
        {
            // Null while no assay is loaded, so bindings can read it before loading.
            get { return Assay == null ? null : Assay.Guid; }
        }

        protected AssayDataSet AssayDataSet
        {
            // Has no null check; use only after Assay is set, because with Assay null this access
            // throws.
            get { return Assay.AssayDataSet; }
        }

        public Guid InstanceGuid { get; set; }

        public bool CanClose { get; protected set; }

        public int RowCount { get; protected set; }

        public int ColumnCount { get; protected set; }

        /// <summary>
        /// The plate dialog sizes itself by the plate's columns.
        /// </summary>
        public int LayoutColumns
        {
            get { return ColumnCount; }
        }

        public WellDisplayMode WellDisplayMode { get; set; }

        public ObservableCollection<IWellViewModel> Wells
        {
            get { return _wells; }
        }

        public ObservableCollection<IWellViewModel> SecondaryWells
        {
            get { return _secondaryWells; }
        }

        /// <summary>
        /// True while a background well is still in the calculation.
        /// </summary>
        public bool IsBackgroundAvailable
        {
            // Recomputed on every read and raises no notification itself; for example one excluded
            // background well plus one included background well gives true.
            get { return _wells.Any(w => w.IsBackground && !w.IsExcluded); }
        }

        #endregion

        #region Data

        /// <summary>
        /// One entry per group ordinal, holding that group's rate in each measurement.
        /// </summary>
        public ObservableCollection<IChartGroup> GroupRateData { get; private set; }

        /// <summary>
        /// One entry per well channel, holding that well's rate in each measurement.
        /// </summary>
        public ObservableCollection<IChartGroup> WellRateData { get; private set; }

        public ObservableCollection<IChartGroup> SecondaryWellRateData { get; private set; }

        public ObservableCollection<IChartGroup> CalculatedGroupData { get; private set; }

        /// <summary>
        /// The last well data as the calculator returned it, by measurement.
        /// </summary>
        public Dictionary<int, List<IDataPoint>> WellDataRaw { get; private set; }

        public ObservableCollection<ICalculationDataType> AvailableDataTypes { get; protected set; }

        public List<DisplayMode> AvailableDisplayModes { get; protected set; }

        public ICalculationDataType SelectedDataType
        {
            get { return _selectedDataType; }
            set
            {
                // The comparison on the interface type is by reference, so assigning the same
                // instance does nothing, while a distinct instance describing the same type still
                // triggers a refresh.
                if (_selectedDataType == value)
                {
                    return;
                }

                _selectedDataType = value;
                // Order: notify the binding, let the subclass react through DataTypeChanged, then
                // Refresh.
                RaisePropertyChanged(() => SelectedDataType);
                DataTypeChanged();
                Refresh();
            }
        }

        public DisplayMode SelectectedDisplayMode
        {
            get { return _selectectedDisplayMode; }
            set
            {
                // Same sequence as the data type setter, with the DisplayModeChanged hook before
                // Refresh.
                if (_selectectedDisplayMode == value)
                {
                    return;
                }

                _selectectedDisplayMode = value;
                RaisePropertyChanged(() => SelectectedDisplayMode);
                DisplayModeChanged();
                Refresh();
            }
        }

        public ErrorType SelectedErrorCorrection
        {
            get { return _selectedErrorCorrection; }
            set
            {
                // OnErrorCorrectionChange runs before Refresh so a subclass can adjust its state
                // first.
                if (_selectedErrorCorrection == value)
                {
                    return;
                }

                _selectedErrorCorrection = value;
                RaisePropertyChanged(() => SelectedErrorCorrection);
                OnErrorCorrectionChange();
                Refresh();
            }
        }

        /// <summary>
        /// Views showing a second analyte beside the first turn this on.
        /// </summary>
        public virtual bool UseSecondaryValues
        {
            // The base returns false, so SelectedMeasurement skips UpdateSecondaryWellData unless
            // a subclass overrides this.
            get { return false; }
        }

        public ICalculationDataType SecondaryCalculationType { get; protected set; }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                // String comparison is by value, so setting identical text raises no notification.
                if (_errorMessage == value)
                {
                    return;
                }

                _errorMessage = value;
                RaisePropertyChanged(() => ErrorMessage);
            }
        }

        protected IAssayCalculationService CalculationService { get; set; }

        protected IXfePlateService PlateService
        {
            // Resolved from the service locator on first access and cached in the field for later
            // reads.
            get { return _plateService ?? (_plateService = ServiceLocator.Current.GetInstance<IXfePlateService>()); }
        }

        protected IXfeFileManager FileManager
        {
            get { return _fileManager ?? (_fileManager = ServiceLocator.Current.GetInstance<IXfeFileManager>()); }
        }

        /// <summary>
        /// With AllowDefault, MEF leaves this null when no export is available, so users of it must
        /// allow for null.
        /// </summary>
        [Import(AllowDefault = true)]
        public IDataQCTestServiceProviderInterface DataQCTestServiceProvider { get; set; }

        /// <summary>
        /// True when the assay's plate or cartridge cannot give a proton efflux rate.
        /// </summary>
        public bool PerNotAvailable { get; set; }

        #endregion

        #region Measurements

        public ObservableCollection<IDisplayPeriod> MeasurementPeriods
        {
            get { return _measurementPeriods; }
        }

        public int MeasurementCount
        {
            // Returns the counter kept by LoadMeasurementPeriods, not the size of
            // MeasurementPeriods.
            get { return _numMeasurementsAdded; }
        }

        /// <summary>
        /// The measurement whose values the wells show; the charts show every measurement.
        /// </summary>
        public IDisplayPeriod SelectedMeasurement
        {
            get { return _selectedMeasurement; }
            set
            {
                // Reference comparison; selecting the same period again does not reload the well
                // data.
                if (_selectedMeasurement == value)
                {
                    return;
                }

                // SelectedMeasurementNumber is derived from this field, so both notifications are
                // raised after the field is stored.
                _selectedMeasurement = value;
                RaisePropertyChanged(() => SelectedMeasurement);
                RaisePropertyChanged(() => SelectedMeasurementNumber);
                // Well values always follow the selection; the secondary values and the CV and
                // mean figures are recalculated only when their flags are set.
                UpdateWellData();
                if (UseSecondaryValues)
                {
                    UpdateSecondaryWellData();
                }
                if (GroupSettings.ShowMeasurmentDetails)
                {
                    CalculateCvMeanValues();
                }
            }
        }

        /// <summary>
        /// The one-based number of the selected measurement, 0 when none is selected; a number
        /// that no enabled measurement has leaves the selection as it is.
        /// </summary>
        public int SelectedMeasurementNumber
        {
            // Returns the period's IndexPosition, which LoadMeasurementPeriods numbers from 1.
            get { return _selectedMeasurement == null ? 0 : _selectedMeasurement.IndexPosition; }
            set
            {
                // Disabled periods are skipped, and FirstOrDefault takes the first match if two
                // share a number; assigning through SelectedMeasurement runs its well updates.
                var measurement = _measurementPeriods.FirstOrDefault(m => m.IsEnabled && m.IndexPosition == value);
                if (measurement != null)
                {
                    SelectedMeasurement = measurement;
                }
            }
        }

        /// <summary>
        /// Lists the protocol's measurements and injections in order: each measurement cycle
        /// numbered from 1, up to the number of valid rates the assay holds.
        /// </summary>
        protected virtual void LoadMeasurementPeriods()
        {
            // Counters restart at zero on every call, and the index and start time are shared by
            // all the helper calls below.
            _numMeasurementsAdded = 0;
            int currentIndex = 0;
            int injectionIndex = 0;
            double estimatedStartTime = 0;

            // Requires Assay and its Protocol to be set; instructions are handled strictly in
            // protocol order.
            foreach (var instruction in Assay.Protocol.Instructions)
            {
                var injection = instruction as InjectionInstruction;
                if (injection != null)
                {
                    // Only injections with ports are listed, and the index is pre-incremented only
                    // for them, so numbering stays contiguous: ported, unported, ported gives
                    // injections 1 and 2.
                    if (injection.AssociatedPorts.Count > 0)
                    {
                        AddNewInjectionInstruction(injection, ++injectionIndex, ref estimatedStartTime);
                    }
                    // Checked independently of the port test, so one injection can add both an
                    // injection entry and a measurement entry flagged true.
                    if (injection.MeasureAfterInjection)
                    {
                        AddNewMeasurementInstruction(injection, injection.Position, true, ref currentIndex, ref estimatedStartTime);
                    }
                }
                else if (instruction is MeasurementInstruction)
                {
                    // Plain measurement instructions pass false for the flag that injection-driven
                    // measurements pass as true.
                    AddNewMeasurementInstruction((MeasurementInstruction)instruction, instruction.Position, false, ref currentIndex, ref estimatedStartTime);
                }
            }

            // Set after the loop, so if any instruction throws the flag stays false.
            _inializedMeasurementPeriods = true;
        }

        #endregion

        #region Baseline

        public BaselineMode BaselineMode
        {
            get { return _baselineMode; }
            set
            {
                // Unlike the data type setter, changing the baseline mode only notifies; no
                // recalculation starts here.
                if (_baselineMode == value)
                {
                    return;
                }

                _baselineMode = value;
                RaisePropertyChanged(() => BaselineMode);
            }
        }

        public ObservableCollection<IDisplayPeriod> AvailableBaseLinePoints
        {
            get { return _availableBaseLinePoints; }
        }

        public ObservableCollection<IChartGroup> AvailableBaseLineGroups
        {
            get { return _availableBaseLineGroups; }
        }

        /// <summary>
        /// The baseline the calculators were last given: measurement indices or well channels.
        /// </summary>
        public List<int> BaselineRates
        {
            get { return _baselineRates; }
        }

        public bool BaselineRateOn
        {
            // Derived from the IsBaseline flags on the available points, not from BaselineRates.
            get { return _availableBaseLinePoints.Any(p => p.IsBaseline); }
        }

        public bool BaselineGroupOn
        {
            get { return _availableBaseLineGroups.Any(g => g.IsBaseline); }
        }

        public bool BaselineState
        {
            // True when either a baseline measurement or a baseline group is marked.
            get { return BaselineRateOn || BaselineGroupOn; }
        }

        #endregion

        #region Exclusion, background and normalization

        /// <summary>
        /// Flat indices of the wells the calculators were last told to leave out.
        /// </summary>
        public List<int> WellsToExclude
        {
            get { return _wellsToExclude; }
        }

        public bool IsBackgroundCorrectionOn
        {
            get { return _isBackgroundCorrectionOn; }
            set
            {
                if (_isBackgroundCorrectionOn == value)
                {
                    return;
                }

                // Stored and announced only; any recalculation is left to the caller.
                _isBackgroundCorrectionOn = value;
                RaisePropertyChanged(() => IsBackgroundCorrectionOn);
            }
        }

        /// <summary>
        /// One value per well, by channel.
        /// </summary>
        public List<double> NormalizationValues { get; private set; }

        public bool IsNormalized
        {
            get { return _isNormalized; }
            set
            {
                if (_isNormalized == value)
                {
                    return;
                }

                // Changing this does not itself rerun RefreshWellNormalizationStatus, which reads
                // it.
                _isNormalized = value;
                RaisePropertyChanged(() => IsNormalized);
            }
        }

        public bool CanNormalize
        {
            // True as soon as any normalization value is loaded, whatever those values are.
            get { return NormalizationValues.Count > 0; }
        }

        public string NormalizationLabel
        {
            get { return _normalizationLabel; }
            set
            {
                if (_normalizationLabel == value)
                {
                    return;
                }

                _normalizationLabel = value;
                RaisePropertyChanged(() => NormalizationLabel);
            }
        }

        public double NormalizationFactor
        {
            get { return _normalizationFactor; }
            // Set without change notification, unlike the other settings here.
            set { _normalizationFactor = value; }
        }

        /// <summary>
        /// While normalized, a well can be normalized only when it has a normalization value above
        /// 0; every well can while not normalized.
        /// </summary>
        public void RefreshWellNormalizationStatus()
        {
            foreach (var well in _wells)
            {
                // Wells that share a channel are set again for each of them, with the same result
                // each time.
                RefreshWellNormalizationStatus(well.Channel);
            }
        }

        protected void RefreshWellNormalizationStatus(int channel)
        {
            foreach (var well in _wells.Where(w => w.Channel == channel))
            {
                // With IsNormalized true and values [0.5, 0], channel 0 gives true, channel 1
                // false, and channel 2 false because the bounds check fails before indexing.
                well.CanBeNormalized = !IsNormalized || (channel < NormalizationValues.Count && NormalizationValues[channel] > 0);
            }
        }

        #endregion

        #region View state

        protected bool Initilized { get; set; }

        protected bool IsInitialized
        {
            // A read-only view of Initilized for callers that only test it.
            get { return Initilized; }
        }

        public bool IsLoading { get; set; }

        public bool DoRefresh { get; set; }

        public bool InErrorCondition { get; set; }

        public GroupOptionsViewModelBase GroupSettings { get; private set; }

        public bool ShowGroupDetails
        {
            get { return _showGroupDetails; }
            set
            {
                if (_showGroupDetails == value)
                {
                    return;
                }

                _showGroupDetails = value;
                RaisePropertyChanged(() => ShowGroupDetails);
            }
        }

        public void ToggleGroupDetails()
        {
            // Goes through the setter, so the toggle raises change notification.
            ShowGroupDetails = !ShowGroupDetails;
        }

        public bool ShowGroupSettings
        {
            get { return _showGroupSettings; }
            set
            {
                if (_showGroupSettings == value)
                {
                    return;
                }

                _showGroupSettings = value;
                RaisePropertyChanged(() => ShowGroupSettings);
            }
        }

        public bool MultiSeriesHighlight
        {
            get { return _multiSeriesHighlight; }
            set
            {
                if (_multiSeriesHighlight == value)
                {
                    return;
                }

                _multiSeriesHighlight = value;
                RaisePropertyChanged(() => MultiSeriesHighlight);
            }
        }

        public Visibility HypoxiaIconVisibility
        {
            get { return _hypoxiaIconVisibility; }
            set
            {
                // No equality check, so every assignment raises notification even when the value
                // is unchanged.
                _hypoxiaIconVisibility = value;
                RaisePropertyChanged(() => HypoxiaIconVisibility);
            }
        }

        /// <summary>
        /// The well menu offers to flag an unflagged well, to unflag a flagged one, and to unassign
        /// or reassign a well that is in a group.
        /// </summary>
        public bool ShowAddFlag
        {
            // With a well selected, exactly one of ShowAddFlag and ShowRemoveFlag is true; with
            // none selected, all of these menu flags are false.
            get { return _selectedWell != null && _selectedWell.WellFlag == Flag.None; }
        }

        public bool ShowRemoveFlag
        {
            get { return _selectedWell != null && _selectedWell.WellFlag != Flag.None; }
        }

        public bool ShowFlagSeparator
        {
            get { return _selectedWell != null; }
        }

        public bool ShowUnassignWell
        {
            // Unassign and reassign share one condition, so both show or both hide.
            get { return _selectedWell != null && _selectedWell.Group != null; }
        }

        public bool ShowReassignWell
        {
            get { return _selectedWell != null && _selectedWell.Group != null; }
        }

        /// <summary>
        /// Empty in the base; SelectedErrorCorrection calls it before Refresh.
        /// </summary>
        protected virtual void OnErrorCorrectionChange()
        {
        }

        /// <summary>
        /// Empty in the base; SelectectedDisplayMode calls it before Refresh.
        /// </summary>
        protected virtual void DisplayModeChanged()
        {
        }

        #endregion
    }
}
