/*
 * Holds the state behind one ribbon tab: its header, date, icon and type, plus many bool flags
 * bound to the enabled state or visibility of ribbon buttons and groups. Most flags are recomputed
 * from the security service in CheckPermissions, which runs at construction, on each permission
 * change and on an enable-controls request for this tab. Design-related flags also read as false
 * while the automation service is running. For ASSAY tabs the constructor subscribes to
 * visualization, DataQC and atmospheric-pressure events on the Prism event aggregator and asks for
 * the available visualizations. Incoming events are matched to this tab by comparing their target
 * name or instance id with AssayHeader or CurrentVisualizations.
 */
using Microsoft.Practices.Prism.ViewModel;
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using IEventAggregator = Microsoft.Practices.Prism.Events.IEventAggregator;
using System.IO;

namespace MIRONO.Presentation.Controls.RibbonComponents
{
    /// <summary>
    /// Derives from Prism's NotificationObject, whose RaisePropertyChanged takes a lambda naming
    /// the property, so renaming a property keeps its notification in step.
    /// </summary>
    public class RibbonTabItemViewModel : NotificationObject, IDisposable
    {
        /// <summary>
        /// Resolved from ServiceLocator on first use and cached. The constructor subscribes through
        /// it, so ServiceLocator.Current must already be set when a tab is created.
        /// </summary>
        protected IEventAggregator EventAggregator => _eventAggregator ?? (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>());

        /// <summary>
        /// Can be injected through the MEF Import; if it is still null on first read, it is fetched
        /// from ServiceLocator. GetViewIndex reads the workspace region through it.
        /// </summary>
        [Import]
        public Microsoft.Practices.Prism.Regions.IRegionManager RegionManager
        {
            get => _regionManager ?? (_regionManager = ServiceLocator.Current.GetInstance<Microsoft.Practices.Prism.Regions.IRegionManager>());
            set => _regionManager = value;
        }

        /// <summary>
        /// Read by every design-related getter below on each read, so the service is resolved the
        /// first time any of those flags is bound or read.
        /// </summary>
        [Import]
        protected IXfeAutomationService AutomationService
        {
            get => _automationService ?? (_automationService = ServiceLocator.Current.GetInstance<IXfeAutomationService>());
            set => _automationService = value;
        }


        /// <summary>
        /// Stays null until the SecurityService getter resolves it or the setter assigns it.
        /// </summary>
        private ISecurityService _securityService = null;
        private bool _isDataQC;
        private IEventAggregator _eventAggregator;
        private Microsoft.Practices.Prism.Regions.IRegionManager _regionManager;
        private IXfeAutomationService _automationService;
        private IDialogService _dialogService;

        /// <summary>
        /// Compared against Guid.ToString().ToUpper(), which gives the hyphenated 36-character form
        /// in upper case, so these constants must keep upper-case hex digits to match.
        /// </summary>
        private const string SummaryTypeGuidString = "F334855E-19DF-4D24-83BA-76D8B9CFA01E";
        private const string DataTypeGuidString = "76455276-2BAA-4581-89CC-09D1A0D6C5AA";
        private const string WellImageTypeGuidString = "B5BDAE2E-0D80-4285-9603-6C5E75269432";
        private const string ScreeningTypeGuidString = "7D3B961F-8894-414F-8BE3-0C6D33A18964";
        private const string TitrationTypeGuidString = "76F32EEA-ADF7-46A0-A428-C3AAB3921F58";

        private ObservableCollection<IRibbonAnalysisVisualization> _currentVisualizations;
        /// <summary>
        /// Created only in the ASSAY branch of the constructor. For other tab types it stays null,
        /// and the handlers that walk it are only subscribed for ASSAY tabs.
        /// </summary>
        public ObservableCollection<IRibbonAnalysisVisualization> CurrentVisualizations
        {
            get => _currentVisualizations;
            set
            {
                _currentVisualizations = value;
                RaisePropertyChanged(() => CurrentVisualizations);
            }
        }

        #region AtmPressure

        private bool _displayAtmPressureToggle;
        private bool _applyAtmPressureFix;

        /// <summary>
        /// Text depends on ApplyAtmPressureFix, so the ApplyAtmPressureFix setter raises a change
        /// for this property as well.
        /// </summary>
        public string AtmPressureFixTipText
        {
            get
            {
                if (ApplyAtmPressureFix) return "Disable data correction for atmospheric pressure";
                return "Enable recommended data correction for atmospheric pressure";
            }
        }

        public bool DisplayAtmPressureToggle
        {
            get => _displayAtmPressureToggle;
            set
            {
                _displayAtmPressureToggle = value;
                RaisePropertyChanged(() => DisplayAtmPressureToggle);
            }
        }

        /// <summary>
        /// Raises no events and publishes nothing when the value is unchanged. A real change
        /// notifies the UI and publishes an AtmPressureUpdate carrying AssayHeader. This tab also
        /// subscribes to that event, and OnUpdateAtmPressure writes the backing field directly, so
        /// the echo does not call this setter again.
        /// </summary>
        public bool ApplyAtmPressureFix
        {
            get => _applyAtmPressureFix;
            set
            {
                if (value == _applyAtmPressureFix) return;
                _applyAtmPressureFix = value;
                RaisePropertyChanged(() => ApplyAtmPressureFix);
                RaisePropertyChanged(() => AtmPressureFixTipText);
                var update = new AtmPressureUpdate(AssayHeader, true, _applyAtmPressureFix /*From UI*/, true);
                EventAggregator.GetEvent<RibbonUpdateAtmPressureEvent>().Publish(update);
            }
        }




        #endregion

        #region DataQC

        private bool _canRunDataQC;


        /// <summary>
        /// Cleared by OnEnableControlsRequest when the enable-controls request names this tab's
        /// view.
        /// </summary>
        public bool IsDataQC
        {
            get => _isDataQC;
            set
            {
                _isDataQC = value;
                RaisePropertyChanged(() => IsDataQC);
            }
        }
        #endregion DataQC    

        #region Visualizations

        private int _selectedVisIndex;

        /// <summary>
        /// Starts false and is only set from DataQC updates. Because CheckPermissions combines it
        /// with the RunDataQC permission, the DataQC button starts disabled until an update arrives
        /// with CanRunDataQC true.
        /// </summary>
        public bool CanRunDataQC
        {
            get => _canRunDataQC;
            set
            {
                _canRunDataQC = value;
                RaisePropertyChanged(() => CanRunDataQC);
            }

        }

        /// <summary>
        /// Set from the navigation index of a sync event, together with the matching
        /// SelectedVisualization.
        /// </summary>
        public int SelectedVisIndex
        {
            get => _selectedVisIndex;
            set
            {
                _selectedVisIndex = value;
                RaisePropertyChanged(() => SelectedVisIndex);
            }
        }

        private RibbonAnalysisVisualizationItem _selectedVisualization;

        /// <summary>
        /// Setting a visualization marks the item with the same InstanceId as selected and clears
        /// IsSelected on all others. It then refreshes the export and send-to-summary flags from
        /// the item's ViewId.
        /// </summary>
        public RibbonAnalysisVisualizationItem SelectedVisualization
        {
            get => _selectedVisualization;
            set
            {
                _selectedVisualization = value;

                // For items with InstanceIds A, B and C, selecting B sets A false, B true and C
                // false. A null selection clears all three.
                foreach (var visualization in CurrentVisualizations)
                {
                    if (_selectedVisualization != null && visualization.InstanceId == _selectedVisualization.InstanceId)
                    {
                        visualization.IsSelected = true;
                    }
                    else
                    {
                        visualization.IsSelected = false;
                    }
                }

                RaisePropertyChanged(() => SelectedVisualization);
                UpdateRibbonButtonEnabledState(value.ViewId);
            }
        }

        /// <summary>
        /// Replaced as a whole by OnAvailableVisualizationsUpdated. The setter is private, so the
        /// list only comes from that event.
        /// </summary>
        private List<RibbonAnalysisVisualizationItem> _availableVisualizations;

        public List<RibbonAnalysisVisualizationItem> AvailableVisualizations
        {
            get => _availableVisualizations;
            private set
            {
                _availableVisualizations = value;
                RaisePropertyChanged(() => AvailableVisualizations);
            }
        }

        /// <summary>
        /// Builds a new filtered list on each read. It has no backing field and raises no change
        /// notification of its own.
        /// </summary>
        public List<RibbonAnalysisVisualizationItem> NonDeprecatedVisualizations => AvailableVisualizations.Where(v => !v.IsDeprecated).ToList();



        #endregion


        #region Public Properties

        private string _assayHeader;
        /// <summary>
        /// The setter raises PropertyChanged even when the value is unchanged. Event handlers
        /// compare this header with target names, so changing it changes which events the tab
        /// accepts.
        /// </summary>
        public string AssayHeader
        {
            get => _assayHeader;
            set
            {
                if (value != _assayHeader)
                {
                    _assayHeader = value;
                }

                RaisePropertyChanged(() => AssayHeader);
            }
        }
        private string _assayIcon;
        /// <summary>
        /// Like the other header properties, the setter notifies on every assignment, not just when
        /// the value changes.
        /// </summary>
        public string AssayIcon
        {
            get => _assayIcon;
            set
            {
                if (value != _assayIcon)
                {
                    _assayIcon = value;
                }

                RaisePropertyChanged(() => AssayIcon);
            }
        }

        private bool _displayAssayDate;
        /// <summary>
        /// Set true only for ASSAY tabs. OnAssayNameChanged also treats false as meaning that the
        /// header carries the ".asyt" suffix.
        /// </summary>
        public bool DisplayAssayDate
        {
            get => _displayAssayDate;
            set
            {
                if (value != _displayAssayDate)
                {
                    _displayAssayDate = value;
                }

                RaisePropertyChanged(() => DisplayAssayDate);
            }
        }

        private DateTime _assayDate;
        public DateTime AssayDate
        {
            get => _assayDate;
            set
            {
                if (value != _assayDate)
                {
                    _assayDate = value;
                }

                RaisePropertyChanged(() => AssayDate);
            }
        }
        private Guid _tabGuid;
        public Guid TabGuid
        {
            get => _tabGuid;
            set
            {
                _tabGuid = value;
                RaisePropertyChanged(() => TabGuid);
            }
        }
        /// <summary>
        /// Assigned once in the constructor. The ASSAY and QC branches there depend on the
        /// constructor argument rather than this property.
        /// </summary>
        private RibbonTabType _tabType;
        public RibbonTabType TabType
        {
            get => _tabType;
            set
            {
                _tabType = value;

                RaisePropertyChanged(() => TabType);
            }
        }

        /// <summary>
        /// Starts true, but CheckPermissions in the constructor overwrites this flag and the other
        /// permission-driven flags before the tab is shown.
        /// </summary>
        private bool _isRibbonTabItemEnabledSave = true;
        public bool IsRibbonTabItemEnabledSave
        {
            get => _isRibbonTabItemEnabledSave;
            set
            {
                _isRibbonTabItemEnabledSave = value;

                RaisePropertyChanged(() => IsRibbonTabItemEnabledSave);
            }
        }

        private bool _isRibbonTabItemEnabledSaveAs = true;
        public bool IsRibbonTabItemEnabledSaveAs
        {
            get => _isRibbonTabItemEnabledSaveAs;
            set
            {
                _isRibbonTabItemEnabledSaveAs = value;

                RaisePropertyChanged(() => IsRibbonTabItemEnabledSaveAs);
            }
        }

        private bool _isRibbonTabItemEnabledNormalize = true;
        public bool IsRibbonTabItemEnabledNormalize
        {
            get => _isRibbonTabItemEnabledNormalize;
            set
            {
                _isRibbonTabItemEnabledNormalize = value;

                RaisePropertyChanged(() => IsRibbonTabItemEnabledNormalize);
            }
        }

        private bool _isRibbonTabItemEnabledDataQC = true;
        public bool IsRibbonTabItemEnabledDataQC
        {
            get => _isRibbonTabItemEnabledDataQC;
            set
            {
                _isRibbonTabItemEnabledDataQC = value;

                RaisePropertyChanged(() => IsRibbonTabItemEnabledDataQC);
            }
        }

        private bool _isRibbonTabItemEnabledModify = true;
        public bool IsRibbonTabItemEnabledModify
        {
            get => _isRibbonTabItemEnabledModify;
            set
            {
                _isRibbonTabItemEnabledModify = value;
                RaisePropertyChanged(() => IsRibbonTabItemEnabledModify);
            }
        }

        private bool _isRibbonTabItemEnabledAdd = true;
        public bool IsRibbonTabItemEnabledAdd
        {
            get => _isRibbonTabItemEnabledAdd;
            set
            {
                _isRibbonTabItemEnabledAdd = value;
                RaisePropertyChanged(() => IsRibbonTabItemEnabledAdd);
            }
        }



        private bool _isRibbonTabItemEnabledOpenView = true;
        public bool IsRibbonTabItemEnabledOpenView
        {
            get => _isRibbonTabItemEnabledOpenView;
            set
            {
                _isRibbonTabItemEnabledOpenView = value;
                RaisePropertyChanged(() => IsRibbonTabItemEnabledOpenView);
            }
        }

        private bool _isRibbonTabItemEnabledOpenAnalysis = true;
        public bool IsRibbonTabItemEnabledOpenAnalysis
        {
            get => _isRibbonTabItemEnabledOpenAnalysis;
            set
            {
                _isRibbonTabItemEnabledOpenAnalysis = value;
                RaisePropertyChanged(() => IsRibbonTabItemEnabledOpenAnalysis);
            }
        }

        private bool _isExportEnabled = true;
        public bool IsExportEnabled
        {
            get => _isExportEnabled;
            set
            {
                _isExportEnabled = value;
                RaisePropertyChanged(() => IsExportEnabled);
            }
        }

        private bool _isSendToSummaryEnabled = true;
        public bool IsSendToSummaryEnabled
        {
            get => _isSendToSummaryEnabled;
            set
            {
                _isSendToSummaryEnabled = value;
                RaisePropertyChanged(() => IsSendToSummaryEnabled);
            }
        }

        private bool _hasDataQCErrorsAndWarnings;
        public bool HasDataQCErrorsAndWarnings
        {
            get => _hasDataQCErrorsAndWarnings;
            set
            {
                _hasDataQCErrorsAndWarnings = value;
                RaisePropertyChanged(() => HasDataQCErrorsAndWarnings);
            }
        }


        /// <summary>
        /// Resolved lazily from ServiceLocator and used for the close-view confirmation in
        /// OnRemoveVisualizationRequest.
        /// </summary>
        protected IDialogService DialogService
        {
            get => _dialogService ?? (_dialogService = ServiceLocator.Current.GetInstance<IDialogService>());
            set => _dialogService = value;
        }


        /// <summary>
        /// Each permission check in this class tests the result for null first and treats a null
        /// service as denying the permission.
        /// </summary>
        [Import]
        protected ISecurityService SecurityService
        {
            get => _securityService ?? (_securityService = ServiceLocator.Current.GetInstance<ISecurityService>());

            set
            {
                // Assigning the instance already held is ignored, so the debug trace is written
                // only for a real change.
                if (ReferenceEquals(_securityService, value))
                {
                    return;
                }
                _securityService = value;
                TraceHelper.WriteDebug("SecurityService; {0}", value != null);
            }
        }

        private bool _isRibbonTabItemEnabledDesignSave = true;
        /// <summary>
        /// While AutomationService.IsRunning is true this getter returns false whatever was stored.
        /// The stored value is kept and is returned again on a later read once automation is not
        /// running.
        /// </summary>
        public bool IsRibbonTabItemEnabledDesignSave
        {
            get
            {
                if (AutomationService.IsRunning) return false;

                return _isRibbonTabItemEnabledDesignSave;
            }
            set
            {
                _isRibbonTabItemEnabledDesignSave = value;
                RaisePropertyChanged(() => IsRibbonTabItemEnabledDesignSave);
            }
        }

        private bool _isRibbonTabItemEnabledDesignSaveAs = true;
        public bool IsRibbonTabItemEnabledDesignSaveAs
        {
            get
            {
                if (AutomationService.IsRunning) return false;

                return _isRibbonTabItemEnabledDesignSaveAs;
            }
            set
            {
                _isRibbonTabItemEnabledDesignSaveAs = value;
                RaisePropertyChanged(() => IsRibbonTabItemEnabledDesignSaveAs);
            }
        }

        private bool _isRibbonTabItemEnabledGroupDefinition = true;
        public bool IsRibbonTabItemEnabledGroupDefinition
        {
            get
            {
                if (AutomationService.IsRunning) return false;

                return _isRibbonTabItemEnabledGroupDefinition;
            }
            set
            {
                _isRibbonTabItemEnabledGroupDefinition = value;
                RaisePropertyChanged(() => IsRibbonTabItemEnabledGroupDefinition);
            }
        }

        private bool _isRibbonTabFileGroupVisible = true;
        /// <summary>
        /// Group visibility follows the same rule as the design flags: it reads as hidden while
        /// automation runs, whatever value is stored.
        /// </summary>
        public bool IsRibbonTabFileGroupVisible
        {
            get
            {
                if (AutomationService.IsRunning) return false;

                return _isRibbonTabFileGroupVisible;
            }
            set
            {
                _isRibbonTabFileGroupVisible = value;
                RaisePropertyChanged(() => IsRibbonTabFileGroupVisible);
            }
        }

        private bool _isRibbonTabDesignGroupVisible = true;
        public bool IsRibbonTabDesignGroupVisible
        {
            get
            {
                if (AutomationService.IsRunning) return false;

                return _isRibbonTabDesignGroupVisible;
            }
            set
            {
                _isRibbonTabDesignGroupVisible = value;
                RaisePropertyChanged(() => IsRibbonTabDesignGroupVisible);
            }
        }

        private bool _isRibbonTabQCDesignGroupVisible = true;
        public bool IsRibbonTabQCDesignGroupVisible
        {
            get
            {
                if (AutomationService.IsRunning) return false;

                return _isRibbonTabQCDesignGroupVisible;
            }
            set
            {
                _isRibbonTabQCDesignGroupVisible = value;
                RaisePropertyChanged(() => IsRibbonTabQCDesignGroupVisible);
            }
        }

        /// <summary>
        /// Not gated by automation. It is cleared in the constructor when the security service
        /// denies RunAssay.
        /// </summary>
        private bool _isRibbonTabItemVisibleGroupDefinition = true;
        public bool IsRibbonTabItemVisibleGroupDefinition
        {
            get => _isRibbonTabItemVisibleGroupDefinition;
            set
            {
                _isRibbonTabItemVisibleGroupDefinition = value;
                RaisePropertyChanged(() => IsRibbonTabItemVisibleGroupDefinition);
            }
        }
        private bool _isRibbonTabItemEnabledPlateMap = true;
        public bool IsRibbonTabItemEnabledPlateMap
        {
            get
            {
                if (AutomationService.IsRunning) return false;

                return _isRibbonTabItemEnabledPlateMap;
            }
            set
            {
                _isRibbonTabItemEnabledPlateMap = value;
                RaisePropertyChanged(() => IsRibbonTabItemEnabledPlateMap);
            }
        }

        /// <summary>
        /// Not gated by automation. It is cleared with the group-definition and protocol visibility
        /// flags when RunAssay is denied.
        /// </summary>
        private bool _isRibbonTabItemVisiblePlateMap = true;
        public bool IsRibbonTabItemVisiblePlateMap
        {
            get => _isRibbonTabItemVisiblePlateMap;
            set
            {
                _isRibbonTabItemVisiblePlateMap = value;
                RaisePropertyChanged(() => IsRibbonTabItemVisiblePlateMap);
            }
        }
        private bool _isRibbonTabItemEnabledProtocol = true;
        public bool IsRibbonTabItemEnabledProtocol
        {
            get
            {
                if (AutomationService.IsRunning) return false;

                return _isRibbonTabItemEnabledProtocol;
            }
            set
            {
                _isRibbonTabItemEnabledProtocol = value;
                RaisePropertyChanged(() => IsRibbonTabItemEnabledProtocol);
            }
        }

        private bool _isRibbonTabItemVisibleProtocol = true;
        public bool IsRibbonTabItemVisibleProtocol
        {
            get => _isRibbonTabItemVisibleProtocol;
            set
            {
                _isRibbonTabItemVisibleProtocol = value;
                RaisePropertyChanged(() => IsRibbonTabItemVisibleProtocol);
            }
        }

        private bool _isRibbonTabItemEnabledReviewRun = true;
        public bool IsRibbonTabItemEnabledReviewRun
        {
            get
            {
                if (AutomationService.IsRunning) return false;

                return _isRibbonTabItemEnabledReviewRun;
            }
            set
            {
                _isRibbonTabItemEnabledReviewRun = value;
                RaisePropertyChanged(() => IsRibbonTabItemEnabledReviewRun);
            }
        }




        #endregion  Public Properties


        /// <summary>
        /// Set to a default in the constructor and then replaced by each DataQC update aimed at
        /// this tab.
        /// </summary>
        private string _dataQCToolTipMessage;
        public string DataQCToolTipMessage
        {
            get => _dataQCToolTipMessage;

            set
            {
                _dataQCToolTipMessage = value;
                RaisePropertyChanged(() => DataQCToolTipMessage);
            }
        }

        /// <summary>
        /// Reset to its default text whenever the enable-controls request names this tab's view.
        /// </summary>
        private string _exportToolTipMessage;
        public string ExportToolTipMessage
        {
            get => _exportToolTipMessage;

            set
            {
                _exportToolTipMessage = value;
                RaisePropertyChanged(() => ExportToolTipMessage);
            }
        }



        #region Constructor

        /// <summary>
        /// The header is assigned first because the suffix step, the visualization request and the
        /// event filters all read AssayHeader. For example, header "Plate1" with a non-ASSAY type
        /// becomes "Plate1.asyt".
        /// </summary>
        public RibbonTabItemViewModel(string header, Guid tabGuid, RibbonTabType tabType, DateTime assayDate, string assayIcon, bool displayAtmPressureToggle)
        {

            AssayHeader = header;
            TabGuid = tabGuid;
            TabType = tabType;
            AssayIcon = assayIcon;

            // Any type other than ASSAY, including QC, takes the else branch, so its header gains
            // the ".asyt" suffix.
            if (tabType == RibbonTabType.ASSAY)
            {
                DisplayAssayDate = true;
            }
            else
            {
                DisplayAssayDate = false;
                AssayHeader += ".asyt";
            }

            AssayDate = assayDate;

            TraceHelper.WriteInfo("Constructor; Creating new RibbonTabItemViewModel, type = {0}, header = {1} , GUID = {2}", TabType.ToString(), AssayHeader, TabGuid.ToString());

            // Only ASSAY tabs take part in visualization, DataQC and atmospheric-pressure events.
            // For other types CurrentVisualizations and SwitchAnalysisViewCommand stay null.
            if (TabType == RibbonTabType.ASSAY)
            {
                CurrentVisualizations = new ObservableCollection<IRibbonAnalysisVisualization>();

                EventAggregator.GetEvent<RibbonUpdateAvailableVisualizationsEvent>().Subscribe(OnAvailableVisualizationsUpdated);
                EventAggregator.GetEvent<RibbonRequestRemoveVisualizationEvent>().Subscribe(OnRemoveVisualizationRequest);
                EventAggregator.GetEvent<RibbonRequestDuplicateVisualizationEvent>().Subscribe(OnDuplicateVisualizationRequest);
                EventAggregator.GetEvent<RibbonSyncVisualizationEvent>().Subscribe(OnVisualizationSyncRequest);
                EventAggregator.GetEvent<AnalysisTabEnableControlsEvent>().Subscribe(OnEnableControlsRequest);
                EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Subscribe(OnUpdateDataQCStatus);
                EventAggregator.GetEvent<RibbonUpdateAtmPressureEvent>().Subscribe(OnUpdateAtmPressure);

                // Subscriptions are made before this request. Prism's default subscription runs on
                // the publisher's thread, so a reply published during the request still reaches
                // OnAvailableVisualizationsUpdated.
                RequestAvailableVisualizations();

                SwitchAnalysisViewCommand = new RelayCommand(ExecuteSwitchAnalysisView, CanSwitchAnalysisView);
            }
            // Every tab type listens for renames so that its header follows the assay's name.
            EventAggregator.GetEvent<AssayNameChangeEvent>().Subscribe(OnAssayNameChanged);

            CloseViewCommand = new RelayCommand(ExecuteCloseView, CanCloseView);

            EventAggregator.GetEvent<PermissionChangedEvent>().Subscribe(OnPermissionChangedEvent);

            // Runs before the QC block below, so for QC tabs the forced false values replace the
            // permission results. A later CheckPermissions call sets those five flags from
            // permissions again.
            CheckPermissions();




            DataQCToolTipMessage = "Run automated QC tests to verify data integrity";
            ExportToolTipMessage = "Export the assay data to a report generator or an external application";
            IsRibbonTabFileGroupVisible = true;
            IsRibbonTabDesignGroupVisible = true;
            IsRibbonTabQCDesignGroupVisible = false;


            // b is true only when a security service exists and denies RunAssay. With no service,
            // the three items stay visible.
            bool b = false;
            if (SecurityService != null && !SecurityService.CanDo(Permission.RunAssay))
            {
                b = true;
            }
            if (b)
            {
                IsRibbonTabItemVisibleGroupDefinition = false;
                IsRibbonTabItemVisiblePlateMap = false;
                IsRibbonTabItemVisibleProtocol = false;
            }

            // QC tabs disable the design buttons, hide the file and design groups, and show the QC
            // design group instead.
            if (tabType == RibbonTabType.QC) //QC assays
            {
                IsRibbonTabItemEnabledDesignSave = false;
                IsRibbonTabItemEnabledDesignSaveAs = false;
                IsRibbonTabItemEnabledGroupDefinition = false;
                IsRibbonTabItemEnabledPlateMap = false;
                IsRibbonTabItemEnabledProtocol = false;

                IsRibbonTabFileGroupVisible = false;
                IsRibbonTabDesignGroupVisible = false;
                IsRibbonTabQCDesignGroupVisible = true;
            }
            // The toggle's visibility comes from the caller. Its checked state arrives later
            // through RibbonUpdateAtmPressureEvent.
            DisplayAtmPressureToggle = displayAtmPressureToggle;

        }

        #endregion  Constructor


        #region Event Handler

        /// <summary>
        /// The request carries the header without its extension. For example, "Run 3.xyz" is sent
        /// as "Run 3", and a header with no extension is sent unchanged.
        /// </summary>
        private void RequestAvailableVisualizations()
        {
            var updateTarget = new VisualizationUpdateTarget();
            updateTarget.AssayName = Path.GetFileNameWithoutExtension(AssayHeader);
            EventAggregator.GetEvent<RequestAvailableVisualizationsEvent>().Publish(updateTarget);
        }
        /// <summary>
        /// Every ASSAY tab receives the same broadcast. A tab takes the list only when the first
        /// item's Target exactly equals its header, and that comparison is case-sensitive, unlike
        /// the string.Compare checks in the other handlers.
        /// </summary>
        private void OnAvailableVisualizationsUpdated(List<RibbonAnalysisVisualizationItem> availableVisualizationsList)
        {
            if (availableVisualizationsList[0].Target == AssayHeader)
            {
                AvailableVisualizations = availableVisualizationsList;

                /* Remove the work flow summary view from the list of available visualizations */
                for (int i = 0; i < AvailableVisualizations.Count; i++)
                {
                    // The ViewId is upper-cased so that it can be compared with
                    // SummaryTypeGuidString in the same form.
                    if (AvailableVisualizations.ElementAt(i).ViewId.ToString().ToUpper() == SummaryTypeGuidString)
                        AvailableVisualizations.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Only updates whose target name equals the header, ignoring case, are applied. The field
        /// is written directly, so the UI is notified without publishing a new AtmPressureUpdate.
        /// </summary>
        private void OnUpdateAtmPressure(AtmPressureUpdate AtmPressureStatus)
        {
            if (string.Compare(AssayHeader, AtmPressureStatus.TargetAssayName, true) != 0)
                return;
            _applyAtmPressureFix = AtmPressureStatus.Status;
            RaisePropertyChanged(() => ApplyAtmPressureFix);

        }

        /// <summary>
        /// The target name must equal the header, ignoring case. Other tabs return at once.
        /// </summary>
        private void OnUpdateDataQCStatus(DataQCUpdate DataQCStatus)
        {
            if (string.Compare(AssayHeader, DataQCStatus.TargetAssayName, true) != 0)
                return;

            if (DataQCStatus.HasErrorsAndWarnings) HasDataQCErrorsAndWarnings = true;
            else HasDataQCErrorsAndWarnings = false;

            // Stored so that later CheckPermissions calls also require it before enabling the
            // DataQC button.
            CanRunDataQC = DataQCStatus.CanRunDataQC;

            // This path sets the DataQC button from CanRunDataQC and the RunDataQC permission.
            if (!CanRunDataQC) IsRibbonTabItemEnabledDataQC = false;
            else IsRibbonTabItemEnabledDataQC = SecurityService != null && SecurityService.CanDo(Permission.RunDataQC);

            DataQCToolTipMessage = DataQCStatus.ToolTipMessage;
        }

        /// <summary>
        /// There is no name check. A tab acts only if the InstanceId is found in its own
        /// CurrentVisualizations, so the tab that does not hold the view leaves index at -1 and
        /// does nothing.
        /// </summary>
        private void OnRemoveVisualizationRequest(RibbonVisualizationUpdate obj)
        {
            RibbonAnalysisVisualizationItem visObj = obj.VisualizationItem;

            int index = -1;
            if (obj.VisualizationActionEventType == RibbonAnalysisVisualizationAction.CLOSE_VIEW)
            {
                for (int i = 0; i < CurrentVisualizations.Count; i++)
                {
                    if (CurrentVisualizations.ElementAt(i).InstanceId == visObj.InstanceId)
                    {
                        index = i;
                        break;
                    }
                }

                if (index > -1)
                {
                    // Question returns true for the first button. Only then is removal published
                    // and the item removed locally.
                    if (DialogService.Question("Close View", "Are you sure you want to close this view?", "Yes", "No"))
                    {
                        // Removal is published before RemoveAt, so subscribers receive the index
                        // the item had before removal.
                        var args = new RibbonVisualizationRemovalArgs(RibbonAnalysisVisualizationAction.CLOSE_VIEW, visObj, index, AssayHeader);
                        EventAggregator.GetEvent<RibbonRemoveVisualizationEvent>().Publish(args);
                        CurrentVisualizations.RemoveAt(index);
                    }

                    //sync
                    if (CurrentVisualizations.Count == 0) return;
                    // Runs whether or not the close was confirmed. With three views and index 1
                    // confirmed, two remain, and the one formerly at index 2 becomes selected and
                    // is switched to. The cast requires the item to be a
                    // RibbonAnalysisVisualizationItem.
                    RibbonAnalysisVisualizationItem lastvis = (RibbonAnalysisVisualizationItem)CurrentVisualizations.Last();
                    SelectedVisualization = lastvis;
                    ExecuteSwitchAnalysisView(lastvis);
                }
            }
        }

        /// <summary>
        /// Matching works as in the close handler. No confirmation is asked, and the same index is
        /// sent with the DUPLICATE action.
        /// </summary>
        private void OnDuplicateVisualizationRequest(RibbonVisualizationUpdate obj)
        {
            RibbonAnalysisVisualizationItem visObj = obj.VisualizationItem;
            int index = -1;
            if (obj.VisualizationActionEventType == RibbonAnalysisVisualizationAction.DUPLICATE)
            {
                for (int i = 0; i < CurrentVisualizations.Count; i++)
                {
                    if (CurrentVisualizations.ElementAt(i).InstanceId == visObj.InstanceId)
                    {
                        index = i;
                        break;
                    }
                }

                if (index > -1)
                {
                    var args = new RibbonVisualizationRemovalArgs(RibbonAnalysisVisualizationAction.DUPLICATE, visObj, index, AssayHeader);
                    EventAggregator.GetEvent<RibbonDuplicateVisualizationEvent>().Publish(args);

                    // sync
                    RibbonAnalysisVisualizationItem lastvis = (RibbonAnalysisVisualizationItem)CurrentVisualizations.Last();
                    // This method does not add to CurrentVisualizations, so the item selected is
                    // whatever is last in the list after Publish returns.
                    SelectedVisualization = lastvis;
                    ExecuteSwitchAnalysisView(lastvis);
                }
            }
        }

        /// <summary>
        /// Applied only when the target name equals the header, ignoring case. The navigation index
        /// must lie within CurrentVisualizations, because it is used directly as a list index.
        /// </summary>
        private void OnVisualizationSyncRequest(RibbonSyncVisualizationArgs args)
        {
            if (string.Compare(AssayHeader, args.TargetAssayName, true) == 0)
            {
                SelectedVisIndex = args.VisualizationNavigationIndex;
                SelectedVisualization = (RibbonAnalysisVisualizationItem)CurrentVisualizations[args.VisualizationNavigationIndex];
            }
        }

        /// <summary>
        /// Event names have no ".asyt" suffix. For tabs without an assay date, the suffix is added
        /// before the exact comparison and again to the new header. For example, header
        /// "Plate1.asyt" with old "Plate1" and new "Plate2" becomes "Plate2.asyt".
        /// </summary>
        private void OnAssayNameChanged(AssayNameChangeEventArgs args)
        {
            string old = args.OldName;
            string _new = args.NewName;
            if (!DisplayAssayDate)
            {
                old += ".asyt";
            }
            if (AssayHeader == old)
            {
                AssayHeader = _new;
                if (!DisplayAssayDate)
                {
                    AssayHeader += ".asyt";
                }
            }
        }
        #endregion Event Handler


        // Checks that this request is for this tab
        private void OnEnableControlsRequest(int requestedTabIndex)
        {
            // The request is matched by the position of the active workspace view, not by header.
            // So only the tab whose view is active can match, and it restores permissions, the
            // export tooltip and IsDataQC.
            int viewIndex = GetViewIndex();
            if (viewIndex == requestedTabIndex)
            {
                CheckPermissions();
                ExportToolTipMessage = "Export the assay data to a report generator or an external application";
                IsDataQC = false;
            }
        }

        /// <summary>
        /// Created only for ASSAY tabs and null for other types.
        /// </summary>
        public RelayCommand SwitchAnalysisViewCommand { get; private set; }

        /// <summary>
        /// Returns true for any argument here. It is virtual so that a subclass can restrict
        /// switching.
        /// </summary>
        public virtual bool CanSwitchAnalysisView(object arg) => true;

        /// <summary>
        /// The argument must be a RibbonAnalysisVisualizationItem. If its InstanceId is found, the
        /// item becomes SelectedVisualization, which also updates IsSelected and the export and
        /// send-to-summary flags.
        /// </summary>
        public virtual void ExecuteSwitchAnalysisView(object arg)
        {
            var visualization = (RibbonAnalysisVisualizationItem)arg;
            int index = -1;
            for (int i = 0; i < CurrentVisualizations.Count; i++)
            {
                if (visualization.InstanceId == CurrentVisualizations[i].InstanceId)
                {
                    index = i;
                    SelectedVisualization = visualization;
                    break;
                }

            }

            // The click is published even when the item was not found, in which case the index
            // sent is -1.
            var viewIndex = GetViewIndex();
            var buttonEventType = AnalysisTabButtonEventType.ANALYSIS_VIEW_CHANGE;
            var evt = new AnalysisTabButtonClick(viewIndex, AssayHeader, buttonEventType, index, "not defined");

            EventAggregator.GetEvent<AnalysisTabButtonClickEvent>().Publish(evt);
        }





        /// <summary>
        /// These flags are also set by CheckPermissions from permissions alone, so whichever of the
        /// two methods runs last decides their values.
        /// </summary>
        public void UpdateRibbonButtonEnabledState(Guid typeGuid)
        {
            string guidstring = typeGuid.ToString().ToUpper();
            // Summary, data and well-image views allow neither export nor send-to-summary.
            // Screening views allow only send-to-summary, and every other view type allows both,
            // each only where its permission allows it.
            if (guidstring == SummaryTypeGuidString || guidstring == DataTypeGuidString || guidstring == WellImageTypeGuidString)
            {
                IsExportEnabled = false;
                IsSendToSummaryEnabled = false;
            }
            else if (guidstring == ScreeningTypeGuidString)
            {
                IsExportEnabled = false;
                IsSendToSummaryEnabled = SecurityService != null && SecurityService.CanDo(Permission.SendAssayToSummary);
            }
            else
            {
                IsExportEnabled = SecurityService != null && SecurityService.CanDo(Permission.ExportAssay);
                IsSendToSummaryEnabled = SecurityService != null && SecurityService.CanDo(Permission.SendAssayToSummary);
            }
        }

        public RelayCommand CloseViewCommand { get; private set; }

        public virtual bool CanCloseView(object arg) => true;

        /// <summary>
        /// Only announces the close with this tab's guid, header and type. This method does not
        /// remove the tab itself.
        /// </summary>
        public virtual void ExecuteCloseView(object arg)
        {
            var evt = new AssayCloseArgs(TabGuid, AssayHeader, TabType);
            EventAggregator.GetEvent<AssayCloseEvent>().Publish(evt);
        }

        /// <summary>
        /// Finds the first active view of the workspace region by reference in the region's Views.
        /// With views [A, B, C] and B active, the result is 1, and it is -1 when the active view is
        /// not in the collection. The region needs at least one active view, because ElementAt(0)
        /// is read first.
        /// </summary>
        private int GetViewIndex()
        {
            object activeView = RegionManager.Regions[Regions.WorkspaceRegion.ToString()].ActiveViews.ElementAt(0);
            Microsoft.Practices.Prism.Regions.IViewsCollection viewscollection = RegionManager.Regions[Regions.WorkspaceRegion.ToString()].Views;
            int viewIndex = -1;
            for (int i = 0; i < viewscollection.Count(); i++)
            {
                if (viewscollection.ElementAt(i) == activeView)
                {
                    viewIndex = i;
                    break;
                }
            }
            return viewIndex;
        }

        /// <summary>
        /// Any permission change recomputes every permission-driven flag, whatever the arguments
        /// say.
        /// </summary>
        private void OnPermissionChangedEvent(PermissionChangeEventArgs args)
        {
            CheckPermissions();
        }

        /// <summary>
        /// Each flag becomes true only when the service exists and grants its permission.
        /// OpenAnalysis is set true unconditionally, and DataQC also needs CanRunDataQC. If a check
        /// throws, flags set earlier keep their new values, later ones keep their old values, and
        /// the exception goes to ExceptionHelper.
        /// </summary>
        private void CheckPermissions()
        {
            try
            {
                IsRibbonTabItemEnabledOpenAnalysis = true;


                if (SecurityService != null && SecurityService.CanDo(Permission.OpenAssay))
                {
                    IsRibbonTabItemEnabledOpenView = true;
                }
                else
                {
                    IsRibbonTabItemEnabledOpenView = false;
                }

                if (SecurityService != null && SecurityService.CanDo(Permission.SaveAssay))
                {
                    IsRibbonTabItemEnabledSave = true;
                }
                else
                {
                    IsRibbonTabItemEnabledSave = false;
                }

                if (SecurityService != null && SecurityService.CanDo(Permission.SaveAsAssay))
                {
                    IsRibbonTabItemEnabledSaveAs = true;
                }
                else
                {
                    IsRibbonTabItemEnabledSaveAs = false;
                }

                if (SecurityService != null && SecurityService.CanDo(Permission.ModifyAnalysis))
                {
                    IsRibbonTabItemEnabledModify = true;
                }
                else
                {
                    IsRibbonTabItemEnabledModify = false;
                }

                //normalization
                if (SecurityService != null && SecurityService.CanDo(Permission.ApplyNormalizeView))
                {
                    IsRibbonTabItemEnabledNormalize = true;
                }
                else
                {
                    IsRibbonTabItemEnabledNormalize = false;
                }

                //DataQC
                if (SecurityService != null && SecurityService.CanDo(Permission.RunDataQC) && CanRunDataQC)
                {
                    IsRibbonTabItemEnabledDataQC = true;
                }
                else
                {
                    IsRibbonTabItemEnabledDataQC = false;
                }

                if (SecurityService != null && SecurityService.CanDo(Permission.AddNewAnalysis))
                {
                    IsRibbonTabItemEnabledAdd = true;
                }
                else
                {
                    IsRibbonTabItemEnabledAdd = false;
                }




                // The permission alone decides the flag here, without regard to the selected view
                // type. UpdateRibbonButtonEnabledState applies the view-type rules when a
                // visualization is selected.
                if (SecurityService != null && SecurityService.CanDo(Permission.ExportAssay))
                {
                    IsExportEnabled = true;
                }
                else
                {
                    IsExportEnabled = false;
                }

                if (SecurityService != null && SecurityService.CanDo(Permission.SendAssayToSummary))
                {
                    IsSendToSummaryEnabled = true;
                }
                else
                {
                    IsSendToSummaryEnabled = false;
                }


                // These setters store the permission result, but the getters still read as false
                // while automation runs.
                if (SecurityService != null && SecurityService.CanDo(Permission.DesignTabSave))
                {
                    IsRibbonTabItemEnabledDesignSave = true;
                }
                else
                {
                    IsRibbonTabItemEnabledDesignSave = false;
                }

                if (SecurityService != null && SecurityService.CanDo(Permission.DesignTabSaveAs))
                {
                    IsRibbonTabItemEnabledDesignSaveAs = true;
                }
                else
                {
                    IsRibbonTabItemEnabledDesignSaveAs = false;
                }

                if (SecurityService != null && SecurityService.CanDo(Permission.DesignTabGroupDefinition))
                {
                    IsRibbonTabItemEnabledGroupDefinition = true;
                }
                else
                {
                    IsRibbonTabItemEnabledGroupDefinition = false;
                }

                if (SecurityService != null && SecurityService.CanDo(Permission.DesignTabPlateMap))
                {
                    IsRibbonTabItemEnabledPlateMap = true;
                }
                else
                {
                    IsRibbonTabItemEnabledPlateMap = false;
                }

                if (SecurityService != null && SecurityService.CanDo(Permission.DesignTabProtocol))
                {
                    IsRibbonTabItemEnabledProtocol = true;
                }
                else
                {
                    IsRibbonTabItemEnabledProtocol = false;
                }

                // The ReviewRun button depends on the AddViewToActiveAssay permission rather than
                // a permission of its own name.
                if (SecurityService != null && SecurityService.CanDo(Permission.AddViewToActiveAssay))
                {
                    IsRibbonTabItemEnabledReviewRun = true;
                }
                else
                {
                    IsRibbonTabItemEnabledReviewRun = false;
                }


            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

        }


        /// <summary>
        /// CurrentVisualizations is null for non-ASSAY tabs, hence the null-conditional. Clear
        /// raises a reset notification to bound views.
        /// </summary>
        public void Dispose()
        {
            CurrentVisualizations?.Clear();
        }

    }
}
