/*
 * Drives an analysis frame that shows one assay as a row of visualization tabs, with a slide-in
 * pane for modifying the assay, editing normalization or reviewing Data Quality (Data QC) results.
 * SetAssay loads the tabs and modify panes once, decides whether Data QC may run for the file,
 * publishes that verdict to the ribbon and starts a quick check. RunDataQC configures three shared
 * calculators and hands an ordered test list to the test provider, and OnTestStatusChange counts
 * completion reports on a background thread until the run ends. Each show-pane command works on a
 * clone of the assay in _cloneAssay; applying replaces Assay with a copy of that clone and re-runs
 * the eligibility checks, and cancelling normalization or Data QC disposes the clone. The ribbon
 * and other frames reach this class through event-aggregator events addressed by the assay's file
 * name or Guid, and session data written into the assay records the open tabs, normalization and
 * selected tab.
 */
using DataQCTestBase;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Data;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using Xfe.View.AnalyzeBase.Data;
using Xfe.View.Base.ViewModel;
using Xfe.View.PropertyPanes.View;
using Xfe.View.PropertyPanes.ViewModel;

namespace Xfe.View.AnalyzeBase.ViewModel
{
    /// <summary>
    /// Subclasses supply IsViewSupported, which filters the views restored from session data; tabs,
    /// panes, Data QC gating and saving are handled here. Through
    /// IPartImportsSatisfiedNotification, MEF calls OnImportsSatisfied once the [Import] and
    /// [ImportMany] members below have been set.
    /// </summary>
    public abstract class AnalyzeFrameViewModelBase : FrameViewModelBase, IPartImportsSatisfiedNotification
    {
        #region Fields

        /// <summary>
        /// Pane currently shown in the slide-in area. Each show command assigns it, and
        /// ExecuteApplyNormalization and ExecuteApplyDataQC call ApplyChanges on whatever it holds
        /// at that moment.
        /// </summary>
        private IAnalysisPropertyPane _activePropertyPane;
        /// <summary>
        /// Working copy of the assay that the open pane edits. Each show command disposes any
        /// earlier clone before making a new one; the apply paths replace Assay with a copy of it
        /// and then dispose it, and Dispose releases whatever is left.
        /// </summary>
        private XfeAssay _cloneAssay;
        /// <summary>
        /// Besides showing the pane, this flag gates the second half of OnTestStatusChange:
        /// ApplySelections and CancelSelections reports from the Data QC pane are acted on only
        /// while it is true.
        /// </summary>
        private bool _isPropertyPaneActive;

        /// <summary>
        /// Current normalization settings, or null when there are none. Filled from session data in
        /// LoadVisualizations or rebuilt by OnAssayNormalizationValuesChanged, and read when tabs
        /// are selected or initialized, when panes are built, when saving and in RunDataQC.
        /// </summary>
        private INormalizationOptionsViewModel _normalizationData;

        /// <summary>
        /// Static, so one lock object is shared by every instance of this class and its subclasses;
        /// it is the lock registered with WPF for PropertyPanes in the constructor.
        /// </summary>
        protected static object syncLock = new object();
        /// <summary>
        /// Set by either SetAssay overload after the first load of views and panes and not cleared
        /// anywhere in this class.
        /// </summary>
        private bool _propertyPanesAndVisualizationsLoaded;

        /// <summary>
        /// Backing store for the MEF-imported AvailableVisualizations; it is read only through that
        /// property's sorted getter.
        /// </summary>
        private IEnumerable<IVisualization> _visualization;

        /// <summary>
        /// Random Guid string created per instance and sent in RibbonSyncVisualizationArgs and with
        /// GroupsInfoChangeEvent next to the assay identity, so two frames of the same assay carry
        /// different ids.
        /// </summary>
        private string ObjectId;
        /// <summary>
        /// These two lists are filled in place by the selected visualization (FillBaselineRates,
        /// FillWellsToExclude) when a tab is selected and again just before Save As, and are then
        /// passed to SaveAssayAsCopy.
        /// </summary>
        private List<int> _baselineRates;
        private List<int> _wellsToExclude;
        /// <summary>
        /// Error type reported by the selected visualization; among the methods here it is read
        /// only by ExecuteSaveAs.
        /// </summary>
        private ErrorType _errorType;

        /// <summary>
        /// Starts collapsed; ExecuteShowPropertyPane makes it visible and the other two show
        /// commands collapse it again.
        /// </summary>
        private Visibility _normalizationVisibility = Visibility.Collapsed;

        private bool isCompliance;
        /// <summary>
        /// Data QC pane view model, assigned only in GetDataQCPane. While it is still null,
        /// RunDataQC decides normalization from NormalizationIsAvailable instead of the pane's
        /// UseNormalization choice, and OnAnalysisDataQCExport and the Data QC apply and cancel
        /// paths call into it.
        /// </summary>
        private IDataQCOptionsViewModel _dataQCData;

        /// <summary>
        /// The three calculators are created once in InitDataQC, reconfigured at the start of every
        /// RunDataQC, handed to the Data QC pane in ExecuteShowDataQCPane and disposed in Dispose.
        /// </summary>
        private DataQCTestBase.DataQCCalculator QCCalculator;
        private DataQCTestBase.DataQCCalculator QCCalculatorNormalized;
        private DataQCTestBase.DataQCCalculator QCCalculatorNoBackgroundCorrection;
        /// <summary>
        /// Replaced on each RunDataQC by BuildTestList with a newly ordered list. Its Count is the
        /// number of Finished or Error reports OnTestStatusChange waits for before it declares the
        /// run over.
        /// </summary>
        private List<IDataQCTestInterface> _dataQCTestsToRun;
        EventWaitHandle _waitHandle;
        /// <summary>
        /// Ids of the Data QC tests BuildTestList accepts; tests returned by the provider with any
        /// other TestId are not run.
        /// </summary>
        private Guid TemperatureTestId = new Guid("{1B7D9469-2A80-4317-BC4C-7D2C922AB18B}");
        private Guid BackgroundTestId = new Guid("{E60044C4-744F-495E-97E9-5FFE4F1102FC}");
        private Guid LevelTestId = new Guid("{A1250217-354A-42D9-B32E-E9E3EDA79DB7}");
        private Guid RateTestId = new Guid("{DF9063CF-25B0-490C-AD51-527945E0F7E2}");
        private Guid OCRTestId = new Guid("{E1582502-897C-41FC-B062-B8AF61CB8F54}");
        private Guid CalibrationTestId = new Guid("{FB0CDADB-5BB0-45D0-97BD-A96E597CE390}");
        private Guid InjectionTestId = new Guid("{A1ABD925-A4CE-4B1C-8D1F-79CF032457A3}");
        private Guid NormalizationTestId = new Guid("{94201784-9F3A-4385-9F58-9C7B61B9C07F}");
        private Guid QCAssayTestId = new Guid("{B751D5E7-ECE6-421A-B969-A866B01F7463}");

        private int _dataQCTestsReported;

        /// <summary>
        /// Compared with ViewId.ToString().ToUpper() in UpdateAvailableRibbonAnalysisViewList.
        /// Guid.ToString() yields the hyphenated form without braces, so these constants must stay
        /// upper case, hyphenated and unbraced to match.
        /// </summary>
        const string WellImageTypeGuidString = "B5BDAE2E-0D80-4285-9603-6C5E75269432";//Image
        const string TitrationTypeGuidString = "76F32EEA-ADF7-46A0-A428-C3AAB3921F58";//Titration Main
        const string ScreeningTypeGuidString = "7D3B961F-8894-414F-8BE3-0C6D33A18964";//Screening


        /// <summary>
        /// Starts true in the constructor. The one-argument SetAssay can only clear it; the
        /// two-argument SetAssay resets it to true and then re-checks; RunDataQC returns at once
        /// while it is false.
        /// </summary>
        private bool _canRunDataQC;

        private IXfePlateService _plateService;

        #endregion

        #region Constructors

        /// <summary>
        /// Order matters: the collections and commands exist before InitDataQC, which resolves the
        /// Data QC provider and creates the calculators that Dispose later disposes
        /// unconditionally.
        /// </summary>
        protected AnalyzeFrameViewModelBase()
        {
            this.ObjectId = System.Guid.NewGuid().ToString();

            this.CurrentVisualizations = new ObservableCollection<IVisualization>();
            this.PropertyPanes = new ObservableCollection<IAnalysisPropertyPane>();

            // Lets bound views observe PropertyPanes changes made off the UI thread, provided
            // those changes lock syncLock.
            BindingOperations.EnableCollectionSynchronization(this.PropertyPanes, AnalyzeFrameViewModelBase.syncLock);

            this.Visualizations = new List<IVisualization>();


            // Each RelayCommand pairs an Execute method with its Can method. UpdateCommands
            // re-raises CanExecuteChanged for five of them: add visualization, remove analysis,
            // remove visualization, save and save as.
            this.AddVisualizationCommand = new RelayCommand(this.ExecuteAddVisualization, this.CanAddVisualization);
            this.RemoveVisualizationCommand = new RelayCommand(this.ExecuteRemoveVisualization, this.CanRemoveVisualization);
            this.RemoveAnalysisCommand = new RelayCommand(this.ExecuteRemoveAnalysis, this.CanRemoveAnalysis);
            this.SaveCommand = new RelayCommand(this.ExecuteSave, this.CanSave);
            this.SaveAsCommand = new RelayCommand(this.ExecuteSaveAs, this.CanSaveAs);
            this.ShowPropertyPaneCommand = new RelayCommand(this.ExecuteShowPropertyPane, this.CanShowPropertyPane);
            this.ShowDataQCPaneCommand = new RelayCommand(this.ExecuteShowDataQCPane, this.CanShowDataQCPane);
            this.ShowModifyPropertyPanesCommand = new RelayCommand(this.ExecuteShowModifyPropertyPanes, this.CanShowModifyPropertyPanes);
            this.CancelPropertyPaneCommand = new RelayCommand(this.ExecuteCancelPropertyPane, this.CanCancelPropertyPane);
            this.ApplyPropertyPaneCommand = new RelayCommand(this.ExecuteApplyPropertyPaneCommand, this.CanApplyPropertyPaneCommand);
            this.CancelNormalizationCommand = new RelayCommand(this.ExecuteCancelNormalization, this.CanCancelNormalization);
            this.ApplyNormalizationCommand = new RelayCommand(this.ExecuteApplyNormalization, this.CanApplyNormalization);
            this.ExportDataQCCommand = new RelayCommand(this.ExecuteExportDataQC, this.CanExportDataQC);

            this.DuplicateTabCommand = new RelayCommand(ExecuteDuplicateTab, CanDuplicateTab);
            this.RenameVisualizationCommand = new RelayCommand(ExecuteRenameVisualization, CanRenameVisualization);

            this._baselineRates = new List<int>();
            this._wellsToExclude = new List<int>();
            _canRunDataQC = true;
            InitDataQC();
            // Read once per instance; ExecuteSave and ExecuteSaveAs use this cached value.
            isCompliance = ConfigurationService.Get<bool>(ConfigurationSetting.EnableComplianceFeatures);

            // Manual-reset handle used only as a 50 ms timed wait in ExecuteShowDataQCPane.
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Consulted only while restoring views from session data in LoadVisualizations; a saved
        /// view that fails it is skipped without any message.
        /// </summary>
        protected abstract bool IsViewSupported(IVisualization view, IXfeAssay assay);

        /// <summary>
        /// Tells the base frame class that this is an analysis frame.
        /// </summary>
        protected override FrameViewModelBase.FrameViewType TypeOfFrame
        {
            get
            {
                return FrameViewModelBase.FrameViewType.analzye;
            }
        }

        public List<IVisualization> Visualizations { get; private set; }

        /// <summary>
        /// Holds the modify panes added by LoadPropertyPanes. The normalization and Data QC panes
        /// are not in it: they are resolved fresh each time they are shown.
        /// </summary>
        public ObservableCollection<IAnalysisPropertyPane> PropertyPanes { get; private set; }

        /// <summary>
        /// The open tabs in tab order. SelectedTabIndex indexes into it, the ribbon addresses tabs
        /// by their position in it, and session saving serializes it.
        /// </summary>
        public ObservableCollection<IVisualization> CurrentVisualizations { get; private set; }

        /// <summary>
        /// Raised at the end of LoadVisualizations so the header updates once the assay is known.
        /// </summary>
        public string ViewHeader
        {
            get
            {
                try
                {
                    // Name without extension. The catch falls back to the full file name.
                    if (this.Assay != null)
                    {
                        return System.IO.Path.GetFileNameWithoutExtension(this.Assay.FileName);
                    }
                    return string.Empty;
                }
                catch (Exception)
                {
                    return Path.GetFileName(this.Assay.FileName);
                }
            }
        }


        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public bool IsPropertyPaneActive
        {
            get
            {
                return this._isPropertyPaneActive;
            }
            set
            {
                this._isPropertyPaneActive = value;
                this.RaisePropertyChanged<bool>(() => this.IsPropertyPaneActive);
            }
        }

        public IAnalysisPropertyPane ActivePropertyPane
        {
            get
            {
                return this._activePropertyPane;
            }
            set
            {
                this._activePropertyPane = value;
                this.RaisePropertyChanged<IAnalysisPropertyPane>(() => this.ActivePropertyPane);
            }
        }

        [Import]
        protected IXfePlateService PlateService
        {
            // Falls back to the service locator when MEF has not supplied the service.
            get { return _plateService ?? (_plateService = ServiceLocator.Current.GetInstance<IXfePlateService>()); }
            set { _plateService = value; }
        }

        /// <summary>
        /// InitDataQC in the constructor already sets this from the service locator; a later MEF
        /// import, if one is supplied, overwrites it with the imported instance.
        /// </summary>
        [Import]
        public IDataQCTestServiceProviderInterface DataQCTestServiceProvider { get; set; }

        #region Tab Controls

        private Visibility _modifyTabsVisibility;
        /// <summary>
        /// Together with DataQCTabsVisibility and NormalizationVisibility this chooses the pane
        /// content: each show command sets one of the three Visible and the other two Collapsed.
        /// </summary>
        public Visibility ModifyTabsVisibility
        {
            get
            {
                return this._modifyTabsVisibility;
            }
            set
            {
                this._modifyTabsVisibility = value;
                this.RaisePropertyChanged<Visibility>(() => this.ModifyTabsVisibility);
            }
        }

        private Visibility _dataQCTabsVisibility;
        public Visibility DataQCTabsVisibility
        {
            get
            {
                return this._dataQCTabsVisibility;
            }
            set
            {
                this._dataQCTabsVisibility = value;
                this.RaisePropertyChanged<Visibility>(() => this.DataQCTabsVisibility);
            }
        }

        public Visibility NormalizationVisibility
        {
            get
            {
                return this._normalizationVisibility;
            }
            set
            {
                this._normalizationVisibility = value;
                this.RaisePropertyChanged<Visibility>(() => this.NormalizationVisibility);
            }
        }

        private bool _isApplyNormalButtonEnabled;
        /// <summary>
        /// Also serves as the CanExecute result of ApplyNormalizationCommand;
        /// ExecuteShowPropertyPane enables it and ExecuteApplyNormalization disables it while
        /// applying.
        /// </summary>
        public bool IsApplyNormalButtonEnabled
        {
            get
            {
                return this._isApplyNormalButtonEnabled;
            }
            set
            {
                this._isApplyNormalButtonEnabled = value;
                this.RaisePropertyChanged<bool>(() => this.IsApplyNormalButtonEnabled);
            }
        }

        private bool _isRunningDataQCTests;
        /// <summary>
        /// Set true by RunDataQC when a run starts and cleared by OnTestStatusChange once every
        /// test has reported, or by RunDataQC when a full run cannot start. ExecuteShowDataQCPane
        /// polls it and CanShowDataQCPane refuses while it is true.
        /// </summary>
        public bool IsRunningDataQCTests
        {
            get
            {
                return this._isRunningDataQCTests;
            }
            set
            {
                this._isRunningDataQCTests = value;
                this.RaisePropertyChanged<bool>(() => this.IsRunningDataQCTests);
            }
        }

        private bool _hasDataQCErrorsAndWarnings;
        /// <summary>
        /// Reset to false at the start of each run and set true by any reporting test that still
        /// has error or warning wells not ignored; the value is sent to the ribbon when the run
        /// completes.
        /// </summary>
        public bool HasDataQCErrorsAndWarnings
        {
            get
            {
                return this._hasDataQCErrorsAndWarnings;
            }
            set
            {
                this._hasDataQCErrorsAndWarnings = value;
                this.RaisePropertyChanged<bool>(() => this.HasDataQCErrorsAndWarnings);
            }
        }

        private bool _isApplyModifyButtonEnabled = false;
        /// <summary>
        /// CanExecute result of ApplyPropertyPaneCommand. ExecuteShowModifyPropertyPanes enables
        /// it, and ExecuteApplyPropertyPaneCommand clears it while applying and sets it again
        /// afterwards.
        /// </summary>
        public bool IsApplyModifyButtonEnabled
        {
            get
            {
                return this._isApplyModifyButtonEnabled;
            }
            set
            {
                this._isApplyModifyButtonEnabled = value;
                this.RaisePropertyChanged<bool>(() => this.IsApplyModifyButtonEnabled);
            }
        }

        /// <summary>
        /// Backing value of the selected tab. ExecuteSaveAs reads this field directly to pick the
        /// tab whose baseline rates, exclusions and error type are saved.
        /// </summary>
        private int _selectedTabIndex;
        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            // If the value equals the current index and is above 0, nothing happens. Re-setting
            // index 0 re-initializes the tab. Other values are clamped to the range 0 to Count-1;
            // for example, with 3 tabs, 5 becomes 2 and -1 becomes 0.
            set
            {
                try
                {
                    if (value == _selectedTabIndex)
                    {
                        if (_selectedTabIndex > 0)
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (value < 0)
                        {
                            value = 0;
                        }
                        else if (value >= (CurrentVisualizations.Count))
                        {
                            value = CurrentVisualizations.Count - 1;
                        }
                    }
                    _selectedTabIndex = value;
                    // Guards the empty-tab case, where clamping yields -1.
                    if (CurrentVisualizations.Count > _selectedTabIndex)
                    {
                        var currentVisualization = CurrentVisualizations[_selectedTabIndex];
                        WaitCursor.Show();
                        // Without normalization data the view gets null values and units and a
                        // factor of 1.0.
                        currentVisualization.InitializeView(this.NormalizationData == null ? null : this.NormalizationData.NormalizationValues,
                        this.NormalizationData == null ? null : this.NormalizationData.NormalizationUnits, this.NormalizationData == null ? 1.0 : this.NormalizationData.NormalizationFactor);

                        currentVisualization.FillBaselineRates(this._baselineRates);
                        currentVisualization.FillWellsToExclude(this._wellsToExclude);
                        // Baseline rates, excluded wells and error type are cached from the
                        // selected view; ExecuteSaveAs refreshes them again before saving.
                        _errorType = currentVisualization.GetErrorType();
                        // PropertyChanged and the ribbon sync happen only when a tab exists at the
                        // new index; with no tabs the stored index changes without notification.
                        RaisePropertyChanged(() => SelectedTabIndex);
                        // The ribbon is synced after the selected view has been initialized and
                        // its baseline rates, exclusions and error type have been cached.
                        SyncVisualizationWithRibbon();
                    }
                }
                catch (Exception ee)
                {
                    ExceptionHelper.HandleException(ee);
                }
            }
        }


        /// <summary>
        /// Publishes this frame's position in the assay details region, the selected tab, this
        /// instance's ObjectId and the assay's file name, which the ribbon uses to mark the
        /// matching tab.
        /// </summary>
        private void SyncVisualizationWithRibbon()
        {
            var syncArgs = new RibbonSyncVisualizationArgs(GetCurrentViewIndex(), SelectedTabIndex, ObjectId, Path.GetFileName(Assay.FileName));
            this.EventAggregator.GetEvent<RibbonSyncVisualizationEvent>().Publish(syncArgs);
        }
        #endregion

        #endregion

        #region PostConstructor

        /// <summary>
        /// Base subscriptions are made first. Most subscriptions pass keepSubscriberReferenceAlive
        /// as true, so Prism keeps a strong reference to this view model until the handler is
        /// unsubscribed; the last three use the one-argument overload. Handlers without a
        /// ThreadOption run on the publisher's thread. Any exception during subscription is handed
        /// to ExceptionHelper and the remaining subscriptions are skipped.
        /// </summary>
        protected override void InitializeEvents()
        {
            try
            {
                base.InitializeEvents();

                var keepSubscriberReferenceAlive = true;

                this.EventAggregator.GetEvent<AssayUpdatedEvent>().Subscribe(this.OnAssayChanged, keepSubscriberReferenceAlive);
                this.EventAggregator.GetEvent<AssayNormalizationValuesChangeEvent>().Subscribe(this.OnAssayNormalizationValuesChanged, keepSubscriberReferenceAlive);
                this.EventAggregator.GetEvent<AnalysisTabButtonClickEvent>().Subscribe(this.OnAnalysisTabButtonClicked, keepSubscriberReferenceAlive);
                this.EventAggregator.GetEvent<RequestAvailableVisualizationsEvent>().Subscribe(this.FulfillAvailableVisualizationsRequest, keepSubscriberReferenceAlive);
                this.EventAggregator.GetEvent<AssayCloseEvent>().Subscribe(this.OnCloseAssayRequest, keepSubscriberReferenceAlive);
                this.EventAggregator.GetEvent<RibbonRemoveVisualizationEvent>().Subscribe(this.OnRemoveVisualization, keepSubscriberReferenceAlive);
                this.EventAggregator.GetEvent<RibbonDuplicateVisualizationEvent>().Subscribe(this.OnDuplicateVisualization, keepSubscriberReferenceAlive);
                // Delivered on a background thread, so handlers reached from here that touch the
                // UI (ExecuteApplyDataQC, ExecuteCancelDataQC) re-dispatch themselves through
                // NeedInvoke.
                this.EventAggregator.GetEvent<DataQCTestStatusChanged>().Subscribe(OnTestStatusChange, ThreadOption.BackgroundThread, keepSubscriberReferenceAlive);
                this.EventAggregator.GetEvent<AnalysisTabButtonDataQCExportDataEvent>().Subscribe(OnAnalysisDataQCExport, keepSubscriberReferenceAlive);
                this.EventAggregator.GetEvent<AssayWellAssignmentChangedEvent>().Subscribe(this.OnAssayWellAssignmentChanged);
                this.EventAggregator.GetEvent<SaveSessionAndAssayEvent>().Subscribe(this.SaveSessionDataAndAssay);
                this.EventAggregator.GetEvent<RibbonUpdateAtmPressureEvent>().Subscribe(this.OnUpdateAtmPressure);
            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }
        }

        /// <summary>
        /// Event subscriptions are removed before the visualizations and panes they could call into
        /// are disposed.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                TraceHelper.WriteInfo("Dispose; Call Garbage Collector");
                GC.Collect();
                base.Dispose();

                this.EventAggregator.GetEvent<AssayUpdatedEvent>().Unsubscribe(this.OnAssayChanged);
                this.EventAggregator.GetEvent<AssayNormalizationValuesChangeEvent>().Unsubscribe(this.OnAssayNormalizationValuesChanged);
                this.EventAggregator.GetEvent<AnalysisTabButtonClickEvent>().Unsubscribe(this.OnAnalysisTabButtonClicked);
                this.EventAggregator.GetEvent<RequestAvailableVisualizationsEvent>().Unsubscribe(this.FulfillAvailableVisualizationsRequest);
                this.EventAggregator.GetEvent<AssayCloseEvent>().Unsubscribe(this.OnCloseAssayRequest);
                this.EventAggregator.GetEvent<RibbonRemoveVisualizationEvent>().Unsubscribe(this.OnRemoveVisualization);
                this.EventAggregator.GetEvent<RibbonDuplicateVisualizationEvent>().Unsubscribe(this.OnDuplicateVisualization);
                this.EventAggregator.GetEvent<DataQCTestStatusChanged>().Unsubscribe(this.OnTestStatusChange);
                this.EventAggregator.GetEvent<AnalysisTabButtonDataQCExportDataEvent>().Unsubscribe(this.OnAnalysisDataQCExport);
                this.EventAggregator.GetEvent<AssayWellAssignmentChangedEvent>().Unsubscribe(this.OnAssayWellAssignmentChanged);
                this.EventAggregator.GetEvent<RibbonUpdateAtmPressureEvent>().Unsubscribe(this.OnUpdateAtmPressure);

                // Visualizations holds the imported instances taken from AvailableVisualizations,
                // while the tabs hold instances resolved separately in AddVisualization and
                // ExecuteDuplicateTab; both lists are disposed and cleared.
                foreach (var el in Visualizations)
                {
                    TraceHelper.WriteInfo("Dispose; Disposing " + el.Name);
                    el.Dispose();
                }
                Visualizations.Clear();


                foreach (var el in this.CurrentVisualizations)
                {
                    TraceHelper.WriteInfo("Dispose; Disposing " + el.Name);
                    el.Dispose();
                }
                this.CurrentVisualizations.Clear();

                // Modify panes are disposed after the views; the normalization and Data QC panes
                // are not in this list and are not disposed here.
                foreach (var el in this.PropertyPanes)
                {
                    TraceHelper.WriteInfo("Dispose; Disposing " + el.Name);
                    el.Dispose();
                }
                this.PropertyPanes.Clear();

                if (null != this._cloneAssay)
                {
                    _cloneAssay.Dispose();
                }
                _cloneAssay = null;

                // The calculators were created in InitDataQC during construction. Each Dispose
                // call sits inside the same try, so an exception earlier in this method skips
                // these.
                QCCalculator.Dispose();
                QCCalculatorNoBackgroundCorrection.Dispose();
                QCCalculatorNormalized.Dispose();
            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }
        }

        /// <summary>
        /// Ignores events for other assays and events whose status already matches. This early
        /// return also ends the revert cycle: the republished false status lands here once, is
        /// applied, and does not prompt again because AskToConfirm is false.
        /// </summary>
        private void OnUpdateAtmPressure(AtmPressureUpdate AtmPressureStatus)
        {
            if (string.Compare(Path.GetFileName(this.Assay.FileName), AtmPressureStatus.TargetAssayName, true) != 0)
            {
                return;
            }

            if (this.Assay.AssayDataSet.EnvironmentDataModifiers.ApplyAtmPressureFix == AtmPressureStatus.Status)
            {
                return;
            }

            // The correction is applied and views refreshed before asking, so the user confirms
            // data that is already adjusted.
            this.Assay.AssayDataSet.EnvironmentDataModifiers.ApplyAtmPressureFix = AtmPressureStatus.Status;
            // SetAssayAndRefershVisualizations rebinds every tab to the same assay object so the
            // views recompute with the new flag, and also publishes GroupsInfoChangeEvent with
            // this frame's ObjectId.
            this.SetAssayAndRefershVisualizations(this.Assay);

            // Turning the correction off never prompts; only a true status that also has
            // AskToConfirm set asks the user.
            if (AtmPressureStatus.Status)
            {
                if (AtmPressureStatus.AskToConfirm)
                {
                    //ask user to confirm that he wants to apply change !!!
                    bool confirmed = this.DialogService.InfoQuestion("Atmospheric pressure correction",
                        "Quantitative data has been adjusted to account for atmospheric pressure variations associated with changes in altitude.", "Confirm", "Revert", true);
                    // On Revert the same event object is reused with Status false and republished,
                    // which takes this handler back through the apply path.
                    if (!confirmed)
                    {
                        // User did not accept the change -> revert all changes !!!
                        AtmPressureStatus.Status = false;
                        AtmPressureStatus.AskToConfirm = false;
                        this.EventAggregator.GetEvent<RibbonUpdateAtmPressureEvent>().Publish(AtmPressureStatus);
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when the header matches this frame's file name, compared case-insensitively.
        /// The export itself is delegated to the Data QC pane stored in _dataQCData by
        /// GetDataQCPane.
        /// </summary>
        private void OnAnalysisDataQCExport(AnalysisViewDataQCExportArgs args)
        {
            var assayName = args.Header;
            if ((this.Assay == null) || (string.Compare(Path.GetFileName(this.Assay.FileName), assayName, true) != 0))
            {
                return;
            }

            this._dataQCData.ExportDataQC();
        }

        /// <summary>
        /// Unlike most handlers here, this one matches the full file path with an exact,
        /// case-sensitive comparison. It then starts a quick Data QC check, which returns at once
        /// if Data QC has been disabled for the file.
        /// </summary>
        public virtual void OnAssayWellAssignmentChanged(AssayWellAssignmentChangedEventArgs args)
        {
            try
            {
                if (Assay == null) { return; }

                if (args.AssayFileName != this.Assay.FileName) { return; }

                RunDataQC(true);
            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }
        }

        /// <summary>
        /// Two independent parts. The first counts completion reports for a running batch and, at
        /// the last one, clears the running flags and publishes a summary to the ribbon. The second
        /// forwards Apply or Cancel selections from the Data QC pane while a pane is shown. Reports
        /// for other assays are ignored by comparing file names case-insensitively.
        /// </summary>
        private void OnTestStatusChange(DataQCTestStatusChange testStatusChange)
        {
            if ((this.Assay == null) || (string.Compare(Path.GetFileName(this.Assay.FileName), testStatusChange.TargetAssay, true) != 0))
            {
                return;
            }

            if (IsRunningDataQCTests)
            {
                if ((testStatusChange.Status == DataQCTestStatusChangeEventType.Finished) || (testStatusChange.Status == DataQCTestStatusChangeEventType.Error))
                {
                    // Counts both Finished and Error as completed. The run ends only when this
                    // count equals the size of _dataQCTestsToRun, which RunDataQC resets to 0
                    // before starting.
                    _dataQCTestsReported++;
                    // The test is looked up by its Id and cast to DataQCTestBaseClass to read its
                    // counts of error and warning wells not ignored. One test with such wells
                    // keeps HasDataQCErrorsAndWarnings true for the rest of the run, since later
                    // tests never set it back to false.
                    var test = AppAndInstrumentLocator.GetDataQCTest(testStatusChange.Id);
                    if ((test as DataQCTestBaseClass).NumErrorWellsNotIgnored > 0 || (test as DataQCTestBaseClass).NumWarningWellsNotIgnored > 0)
                    {
                        HasDataQCErrorsAndWarnings = true;
                    }

                    // Every test must report Finished or Error exactly once per run; otherwise
                    // IsRunningDataQCTests stays true and the pane wait loop keeps polling.
                    if (_dataQCTestsReported == this._dataQCTestsToRun.Count)
                    {
                        IsRunningDataQCTests = false;
                        if (_dataQCData != null)
                        {
                            _dataQCData.RunningTests = false;
                        }

                        // The tip stays empty when any error or warning is not ignored; the two
                        // messages differ only in whether ignore flags exist.
                        string tipMessage = "";
                        if ((!HasDataQCErrorsAndWarnings) && (Assay.AssayDataSet.DataQCIgnoreWellFlags.Count > 0))
                        {
                            tipMessage = "Review automated Data Quality tests to verify data integrity. All Warnings and Cautions were ignored.";
                        }
                        else if ((!HasDataQCErrorsAndWarnings) && (Assay.AssayDataSet.DataQCIgnoreWellFlags.Count == 0))
                        {
                            tipMessage = "Review automated Data Quality tests to verify data integrity. All DQ Tests passed. No Warnings or Cautions.";
                        }

                        // The second argument carries the accumulated error flag, and the third is
                        // !IsRunningDataQCTests, which is true here because the flag was just
                        // cleared.
                        var update = new DataQCUpdate(Path.GetFileName(Assay.FileName), HasDataQCErrorsAndWarnings, !IsRunningDataQCTests, false, tipMessage);
                        this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
                    }
                }
            }

            if (IsPropertyPaneActive)
            {
                if (testStatusChange.Status == DataQCTestStatusChangeEventType.ApplySelections)
                {
                    // On this background thread ExecuteApplyDataQC re-queues itself to the UI
                    // thread and returns at once, so the flag recomputed below reflects the tests'
                    // state at this moment.
                    ExecuteApplyDataQC(null);
                    HasDataQCErrorsAndWarnings = false;
                    // Recomputed from scratch over the current test list rather than from the
                    // counts gathered during the run.
                    foreach (IDataQCTestInterface test in _dataQCTestsToRun)
                    {
                        if ((test as DataQCTestBaseClass).NumErrorWellsNotIgnored > 0 || (test as DataQCTestBaseClass).NumWarningWellsNotIgnored > 0)
                        {
                            HasDataQCErrorsAndWarnings = true;
                        }
                    }
                }
                else if (testStatusChange.Status == DataQCTestStatusChangeEventType.CancelSelections)
                {
                    ExecuteCancelDataQC(null);
                }
            }
        }

        /// <summary>
        /// Each ribbon button event carries a header; only the frame whose assay name plus
        /// lowercased extension matches it acts. Commands run only when their CanExecute allows. A
        /// refused Data QC request shows a busy warning and re-enables the ribbon controls. A
        /// request for a new view is resolved by display name first.
        /// </summary>
        private void OnAnalysisTabButtonClicked(AnalysisTabButtonClick args)
        {
            var targetViewHeader = args.Header;
            var buttonEvent = args.ClickEventType;
            var targetViewToAdd = args.ViewToAdd;
            var navIndex = args.NavigationIndex;

            if (Assay != null)
            {
                var extension = System.IO.Path.GetExtension(Assay.FileName).ToLower(); //.viewer or .xlsx

                // The ribbon header is compared against the assay name plus the lowercased
                // extension.
                if (targetViewHeader == (Assay.Name + extension))
                {
                    switch (buttonEvent)
                    {
                        case AnalysisTabButtonEventType.Save:
                            if (SaveCommand.CanExecute(Assay)) { SaveCommand.Execute(Assay); }
                            break;

                        case AnalysisTabButtonEventType.SaveAs:
                            if (SaveAsCommand.CanExecute(Assay)) { SaveAsCommand.Execute(Assay); }
                            break;

                        case AnalysisTabButtonEventType.SetAnalysisOptions:
                            if (ShowPropertyPaneCommand.CanExecute(Assay)) { ShowPropertyPaneCommand.Execute(Assay); }
                            break;

                        case AnalysisTabButtonEventType.ShowDataQCPane:
                            if (this.ShowDataQCPaneCommand.CanExecute(this.Assay))
                            {
                                ShowDataQCPaneCommand.Execute(this.Assay);
                            }
                            else
                            {
                                DialogService.ShowWarning("Data Quality", "Data Quality is currently busy. Please wait.", "Ok");
                                EnableRibbonControls();
                            }
                            break;

                        case AnalysisTabButtonEventType.ModifyAnalysis:
                            //in the current hosting infrastructure, we don't have a way to communicate which view the event 
                            //is coming from...canexecute is sufficient here...
                            if (ShowModifyPropertyPanesCommand.CanExecute(Assay)) { ShowModifyPropertyPanesCommand.Execute(Assay); }
                            break;

                        case AnalysisTabButtonEventType.AddNewVisualization:
                            // Looked up by display name among the imported views; a name that is
                            // not found yields null, for which CanAddVisualization returns false.
                            var targetVisualization = GetRequestedVisualization(targetVisualizationName: targetViewToAdd);
                            if (CanAddVisualization(targetVisualization))
                            {
                                ExecuteAddVisualization(targetVisualization);
                            }
                            break;

                        case AnalysisTabButtonEventType.SelectVisualization:
                            // The navigation index passes through the SelectedTabIndex setter, so
                            // out-of-range values are clamped there.
                            SelectedTabIndex = navIndex;
                            break;
                    }
                }
            }
        }

        private void OnRemoveVisualization(RibbonVisualizationRemovalArgs args)
        {
            if (Assay == null)
            {
                return;
            }

            // The ribbon addresses views by file name, compared case-insensitively, and by tab
            // index.
            if (this.Assay != null && string.Compare(Path.GetFileName(this.Assay.FileName), args.AssayViewHeader, true) == 0)
            {
                var visualizationToRemove = this.CurrentVisualizations.ElementAt(args.VisualizationItemIndex);

                // Going through CanRemoveVisualization keeps the EditAnalysis permission and the
                // view's CanClose in force for requests that come from the ribbon.
                if (CanRemoveVisualization(visualizationToRemove))
                {
                    ExecuteRemoveVisualization(visualizationToRemove);
                }
            }
        }

        /// <summary>
        /// Reuses the removal args type to address the tab by file name and index. The duplicate is
        /// made from the tab at that index and requires the DuplicateVisualization permission.
        /// </summary>
        private void OnDuplicateVisualization(RibbonVisualizationRemovalArgs args)
        {
            if (Assay == null)
            {
                return;
            }

            if (this.Assay != null && string.Compare(Path.GetFileName(this.Assay.FileName), args.AssayViewHeader, true) == 0)
            {
                var visualizationToDuplicate = this.CurrentVisualizations.ElementAt(args.VisualizationItemIndex);

                if (CanDuplicateTab(visualizationToDuplicate))
                {
                    ExecuteDuplicateTab(visualizationToDuplicate);
                }
            }
        }

        /// <summary>
        /// Returns the imported instance itself, not a new one; AddVisualization later resolves a
        /// fresh instance of its type. The first match by Name in Id order wins, and null comes
        /// back when none matches.
        /// </summary>
        protected IVisualization GetRequestedVisualization(string targetVisualizationName)
        {
            IVisualization targetVisualization = null;

            foreach (var visualization in AvailableVisualizations)
            {
                if (visualization.Name == targetVisualizationName)
                {
                    targetVisualization = visualization;
                    break;
                }
            }

            return targetVisualization;
        }

        /// <summary>
        /// Panes are resolved from the service locator. A type already in PropertyPanes is skipped,
        /// and a type that does not resolve is only logged.
        /// </summary>
        protected void AddPropertyPane<T>()
        {
            TraceHelper.WriteInfo("AddPropertyPane; Adding Property Pane: " + typeof(T)?.ToString());
            var pane = ServiceLocator.Current.GetInstance<T>() as IAnalysisPropertyPane;

            if (null != pane)
            {
                if (!this.PropertyPanes.Contains(pane))
                {
                    // The pane is first bound to the live assay here;
                    // ExecuteShowModifyPropertyPanes later rebinds every pane to the clone.
                    pane.SetAssay(this.Assay);
                    // Units, values, factor and cell counts are copied from the current
                    // normalization data; unlike GetNormalizationPane, raw cell counts are not
                    // copied and the factor is not checked.
                    var normalization = pane as INormalizationOptionsViewModel;
                    if ((null != this.NormalizationData) && (null != normalization))
                    {
                        normalization.NormalizationUnits = this.NormalizationData.NormalizationUnits;
                        normalization.SetNormalizationValues(this.NormalizationData.NormalizationValues);
                        normalization.NormalizationFactor = this.NormalizationData.NormalizationFactor;
                        normalization.CellCounts = this.NormalizationData.CellCounts;
                    }
                    this.PropertyPanes.Add(pane);
                }
                else
                {
                    TraceHelper.WriteInfo("AddPropertyPane; Property pane already exists: " + typeof(T)?.ToString());
                }
            }
            else
            {
                TraceHelper.WriteError("AddPropertyPane; Could not load property pane: " + typeof(T)?.ToString());
            }
        }

        /// <summary>
        /// A stored factor of 0 or less is replaced with 1.0 on the pane.
        /// </summary>
        protected IAnalysisPropertyPane GetNormalizationPane()
        {
            TraceHelper.WriteInfo("GetNormalizationPane; Finding Normalization Property Pane: " + typeof(Xfe.View.PropertyPanes.ViewModel.NormalizationOptionsViewModel)?.ToString());

            INormalizationOptionsViewModel normalization = null;
            // Resolved fresh from the service locator on every call and not added to
            // PropertyPanes, so Dispose does not reach it through that list.
            IAnalysisPropertyPane pane = ServiceLocator.Current.GetInstance<NormalizationOptionsViewModel>();

            if (null != pane)
            {
                normalization = pane as INormalizationOptionsViewModel;
                // The pane gets the live assay here; ExecuteShowPropertyPane rebinds it to the
                // clone right after this returns.
                pane.SetAssay(this.Assay);
                if ((null != this.NormalizationData) && (null != normalization))
                {
                    normalization.NormalizationUnits = this.NormalizationData.NormalizationUnits;
                    normalization.SetNormalizationValues(this.NormalizationData.NormalizationValues);
                    normalization.NormalizationFactor = this.NormalizationData.NormalizationFactor;

                    if (normalization.NormalizationFactor <= 0.0)
                    {
                        normalization.NormalizationFactor = 1.0;
                    }
                    normalization.SetRawCellCounts(this.NormalizationData.RawCellCounts);
                    normalization.CellCounts = this.NormalizationData.CellCounts;

                }
            }
            return pane;
        }

        /// <summary>
        /// Also stores the pane as _dataQCData, which RunDataQC and the export handler then read.
        /// </summary>
        protected IAnalysisPropertyPane GetDataQCPane()
        {
            TraceHelper.WriteInfo("GetDataQCPane; Finding Data Quality Pane: " + typeof(Xfe.View.PropertyPanes.ViewModel.DataQCOptionsViewModel)?.ToString());

            IDataQCOptionsViewModel dataQC = null;
            // Resolved on every show, so _dataQCData refers to the pane most recently shown.
            IAnalysisPropertyPane pane = ServiceLocator.Current.GetInstance<DataQCOptionsViewModel>();

            if (null != pane)
            {
                dataQC = pane as IDataQCOptionsViewModel;
                pane.SetAssay(this.Assay);

                _dataQCData = dataQC;
            }
            return pane;
        }

        protected override void Close(bool blind)
        {
            FileManager.Close(this.Assay, false);
        }

        /// <summary>
        /// Keeps the characters before the second dot and parses them with invariant culture.
        /// Example: "5.1.2" becomes "5.1", which is 5.1. A stamp with no dot is parsed whole.
        /// </summary>
        private double GetAssayVersionStamp(XfeAssay Assay)
        {
            string versionStamp = "";
            int dots = 0;
            string stamp = Assay.VersionStamp;
            for (int i = 0; i < stamp.Length; i++)
            {
                char ch = stamp[i];
                if (ch == '.') { dots++; }
                if (dots == 2) { break; }
                versionStamp = versionStamp + ch;
            }
            // The invariant culture makes the dot the decimal separator on every machine, whatever
            // its regional settings.
            return Convert.ToDouble(versionStamp, System.Globalization.CultureInfo.InvariantCulture);
        }

        protected override void SetAssay(IXfeAssay assay)
        {
            TraceHelper.WriteInfo("SetAssay;");
            // base.SetAssay runs before loading, so the Assay property is already set when
            // LoadVisualizations reads its SessionData.
            base.SetAssay(assay);

            // Visualizations and panes load once per instance. Later SetAssay calls only rebind
            // the assay.
            if (!this._propertyPanesAndVisualizationsLoaded)
            {
                this.LoadVisualizations(assay);
                this.LoadPropertyPanes();
                this._propertyPanesAndVisualizationsLoaded = true;
            }
            // The ribbon is told first, then the user is informed or prompted. Choosing "Correct
            // Data" republishes with Status true, and OnUpdateAtmPressure then applies the fix.
            if ((assay as XfeAssay).AssayDataSet.EnvironmentDataModifiers.DisplayAtmPressureFixOption)
            {
                var AtmPressureStatus = new AtmPressureUpdate(Path.GetFileName(this.Assay.FileName), true, (assay as XfeAssay).AssayDataSet.EnvironmentDataModifiers.ApplyAtmPressureFix, false);
                this.EventAggregator.GetEvent<RibbonUpdateAtmPressureEvent>().Publish(AtmPressureStatus);
                if ((assay as XfeAssay).AssayDataSet.EnvironmentDataModifiers.ApplyAtmPressureFix)
                {
                    this.DialogService.ShowInformation("Atmospheric pressure correction enabled",
                        "This file contains data which has been adjusted to account for atmospheric pressure variations associated with changes in altitude.", "Ok");
                }
                else
                {
                    //prompt user that he should apply the fix !!!
                    var prompt = DialogService.WarningQuestion("Atmospheric pressure correction recommended",
                        "This file contains data without correction for atmospheric pressure variations associated with changes in altitude. Data correction is recommended.", "Correct Data", "Skip", true);
                    if (prompt)
                    {
                        AtmPressureStatus.Status = true;
                        this.EventAggregator.GetEvent<RibbonUpdateAtmPressureEvent>().Publish(AtmPressureStatus);
                    }
                }
            }

            // Data QC is gated on temperature only for version 5 and later. A 0.1 °C tolerance
            // applies, so 37.05 passes and 36.8 disables it.
            if(GetAssayVersionStamp(Assay) >= 5 && Math.Abs(Assay.AssayDataSet.EnvironmentDataModifiers.Temperature - 37.00) > 0.1)
            {
                // Each disabling branch clears _canRunDataQC, publishes its own message and
                // returns. The first failing check decides the ribbon text, and later checks,
                // including the final quick run, are skipped.
                _canRunDataQC = false;
                var update = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "Data Quality analysis is disabled for this file. Assays performed at temperatures other than 37°C are not supported by the Data Quality function at this time.");
                this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
                return;
            }

            // Exact comparison: any pressure other than 760 disables Data QC.
            if (Assay.AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure != 760)
            {
                _canRunDataQC = false;
                var update = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "Data Quality analysis is disabled for this file. Assays performed at an atmospheric pressure other than 760 mmHg are not supported by the Data Quality function at this time.");
                this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
                return;
            }

            if (AssayHelper.IsHypoxiaAssay(Assay))
            {
                _canRunDataQC = false;
                var update = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "Data Quality analysis is disabled for this file. Hypoxia assay data are not supported by the Data Quality function at this time.");
                this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
                return;
            }

            if (Assay.AssayType == AssayType.QC)
            {
                _canRunDataQC = false;
                var update = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "Data Quality analysis is disabled for this file. QC assay data are not supported by the Data Quality function at this time.");
                this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
                return;
            }

            //Data Quality can be run only if at least one well of background is not assigned to < Excluded > group 

            var backgroundWellIndexes = AssayHelper.GetBackgroundWells(Assay);
            if (backgroundWellIndexes.Count == 0)
            {
                _canRunDataQC = false;
                var update = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "Data Quality analysis is disabled for this file. Assay files that do not have background correction wells are not supported by the Data Quality function.");
                this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
                return;
            }

            var O2BackgroundWells = new List<int>();
            var pHBackgroundWells = new List<int>();
            // Splits background wells by per-analyte calibration status. A well can count for O2,
            // for pH, for both, or for neither.
            foreach (var item in backgroundWellIndexes)
            {
                // LedStatusValues is indexed by row and then column; AssayHelper converts the flat
                // well index into both.
                if (Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(Assay, item)][AssayHelper.ColumnIndexFromWellIndex(Assay, item)] != CalibrationQuality.Failed)
                {
                    O2BackgroundWells.Add(item);
                }
                if (Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(Assay, item)][AssayHelper.ColumnIndexFromWellIndex(Assay, item)] != CalibrationQuality.Failed)
                {
                    pHBackgroundWells.Add(item);
                }
            }

            if ((pHBackgroundWells.Count == 0) && (O2BackgroundWells.Count == 0))
            {

                _canRunDataQC = false;
                var update = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "Data QC cannot be run because all background wells failed calibration");
                this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
                return;
            }

            // Short-circuit: the question is asked only when no O2 background well passed
            // calibration. Answering No disables Data QC, answering Yes continues with pH only.
            if ((O2BackgroundWells.Count == 0) && (!DialogService.Question("Data Quality", "(OCR) calibration has failed in all background wells. Would you like to proceed with Data Quality for (ECAR) data?", "Yes", "No")))
            {

                _canRunDataQC = false;
                var update = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "Data Quality cannot be run because all (OCR) calibration has failed in all background wells");
                this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
                return;
            }

            // Since the both-empty case has already returned, this question is reached only when
            // O2 wells passed, so at most one of the two questions is asked per call.
            if ((pHBackgroundWells.Count == 0) && (!DialogService.Question("Data Quality", "(ECAR) calibration has failed in all background wells. Would you like to proceed with data Quality for (OCR) data?", "Yes", "No")))
            {

                _canRunDataQC = false;
                var update = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "Data Quality cannot be run because all (ECAR) calibration has failed in all background wells");
                this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
                return;
            }

            // Quick mode checks for errors or warnings without starting the full multi-test run.
            this.RunDataQC(true);
        }

        /// <summary>
        /// Variant used after edits. It resets _canRunDataQC to true before re-checking, so a file
        /// can become eligible again. Only a false-to-true change publishes the enabled-state
        /// update.
        /// </summary>
        private void SetAssay(IXfeAssay assay, bool runDataQC)
        {
            TraceHelper.WriteInfo("SetAssay2;");
            base.SetAssay(assay);

            if (!this._propertyPanesAndVisualizationsLoaded)
            {
                this.LoadVisualizations(assay);
                this.LoadPropertyPanes();
                this._propertyPanesAndVisualizationsLoaded = true;
            }

            // Remembers the earlier eligibility so the re-enable message is sent only on a
            // transition.
            var previouslyDQCAnable = _canRunDataQC;
            _canRunDataQC = true;
            // This overload checks fewer conditions than the one-argument SetAssay: temperature,
            // pressure and the OCR or ECAR questions are not re-checked, so applying edits never
            // prompts the user.
            if (AssayHelper.IsHypoxiaAssay(Assay))
            {
                _canRunDataQC = false;
                var update = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "Data Quality cannot be done on Hypoxia Assays");
                this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
                return;
            }

            //Data Quality can be run only if at least one well of background is not assigned to < Excluded > group 

            var backgroundWellIndexes = AssayHelper.GetBackgroundWells(Assay);
            if (backgroundWellIndexes.Count == 0)
            {
                _canRunDataQC = false;
                var update = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "Data Quality can be done only if valid background wells are defined");
                this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
                return;
            }

            if (Assay.AssayType == AssayType.QC)
            {
                _canRunDataQC = false;
                // The message names the plate type that BarcodeDecoder reports for the assay's
                // plate barcode.
                var update = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "Data Quality cannot be done on Assays run on a <" + BarcodeDecoder.GetPlateType(Assay.PlateBarcode).ToString() + "> Plate type");
                this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
                return;
            }

            var O2BackgroundWells = new List<int>();
            var pHBackgroundWells = new List<int>();
            foreach (var item in backgroundWellIndexes)
            {
                if (Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(Assay, item)][AssayHelper.ColumnIndexFromWellIndex(Assay, item)] != CalibrationQuality.Failed)
                {
                    O2BackgroundWells.Add(item);
                }
                if (Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(Assay, item)][AssayHelper.ColumnIndexFromWellIndex(Assay, item)] != CalibrationQuality.Failed)
                {
                    pHBackgroundWells.Add(item);
                }
            }

            if ((pHBackgroundWells.Count == 0) && (O2BackgroundWells.Count == 0))
            {
                _canRunDataQC = false;
                var update = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "Data QC cannot be run because all background wells failed calibration");
                this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
                return;
            }

            if (!previouslyDQCAnable && _canRunDataQC)
            {
                var update = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, true, false, "");
                this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
            }

            // Callers pass false when they start RunDataQC themselves or do not want it run again.
            if (runDataQC)
            {
                this.RunDataQC(true);
            }
        }


        /// <summary>
        /// Overridable. The add order becomes the order of PropertyPanes, which is the order in
        /// which panes are rebound, applied and cancelled, and it leaves the assay properties pane
        /// as ActivePropertyPane after the modify command when all four resolve.
        /// </summary>
        protected virtual void LoadPropertyPanes()
        {
            this.AddPropertyPane<Xfe.View.PropertyPanes.ViewModel.AnalyzeAssayEditorViewModel>();
            this.AddPropertyPane<Xfe.View.PropertyPanes.ViewModel.PlateMapEditorViewModel>();
            this.AddPropertyPane<Xfe.View.PropertyPanes.ViewModel.ModifyInjectionsViewModel>();
            this.AddPropertyPane<Xfe.View.PropertyPanes.ViewModel.AssayPropertiesViewModel>();
        }

        /// <summary>
        /// Builds the initial tab set. Without session data, default non-deprecated views open
        /// directly. With session data, the saved views are restored in saved order and the saved
        /// tab is selected, or all default views open when the saved list is empty.
        /// </summary>
        protected void LoadVisualizations(IXfeAssay assay)
        {
            // The frame icon is taken from the assay's instrument before any tab is added.
            this.Icon = this.GetInstrumentIcon(assay);

            foreach(IVisualization visualization in NonDeprecatedVisualizations)
            {
                // Default views are added here only when there is no session data. The session
                // branch below handles restored files.
                if (string.IsNullOrWhiteSpace(Assay.SessionData) && visualization.IsDefault)
                {
                    this.AddVisualization(assay, visualization, new XfeKeyValuePair<Guid, string>(visualization.ViewId, string.Empty));
                }

                // Visualizations holds the views that can have multiple instances, not the open
                // tabs. Dispose also disposes these entries.
                if (!visualization.SingleInstance)
                {
                    this.Visualizations.Add(visualization);
                }
            }

            if (this.Visualizations.Count > 0)
            {
                // Deferred so the tabs added above exist before selection runs.
                ViewModelBase.BeginInvoke(() => this.SelectTab(this.Visualizations.Count - 1));
            }

            if (!string.IsNullOrWhiteSpace(Assay.SessionData))
            {
                // Receives the saved tab index through the out parameter of
                // SessionSerializer.Load.
                int selectedTabIndex = 0;
                // Session data restores both the view list and the normalization data. Background
                // wells in the restored values are zeroed, as RunDataQC also does.
                var analysis = SessionSerializer.Load(Assay.SessionData, Assay, out this._normalizationData, out selectedTabIndex);
                if ((_normalizationData != null) && (_normalizationData.NormalizationValues != null) && (_normalizationData.NormalizationValues.Count > 0))
                {
                    var backgroundWellIndexes = AssayHelper.GetBackgroundWells(assay as XfeAssay);
                    foreach (var item in backgroundWellIndexes)
                    {
                        _normalizationData.NormalizationValues[item] = 0;
                    }
                }

                if (analysis.Count > 0)
                {
                    foreach (var view in analysis)
                    {
                        // Saved views are matched by current or old ViewId, so sessions stored
                        // under a previous id still reopen. Unmatched or unsupported views are
                        // skipped.
                        IVisualization availableVersionOfView = AvailableVisualizations.FirstOrDefault(v => { return v.ViewId == view.Key || v.OldViewId == view.Key; });
                        if (null != availableVersionOfView && IsViewSupported(availableVersionOfView, assay))
                        {
                            this.AddVisualization(assay, availableVersionOfView, view);
                        }
                    }
                    // Deferred like the default selection above, so it runs after the adds queued
                    // before it.
                    ViewModelBase.BeginInvoke(() => this.SelectTab(selectedTabIndex));
                }
                else
                {
                    //This handles the case where no vizualization are selected and no saved data... Automatically add all default views...
                    foreach (IVisualization availableVersionOfView in AvailableVisualizations.Where(v => { return v.IsDefault; }))
                    {
                        this.AddVisualization(assay, availableVersionOfView, new XfeKeyValuePair<Guid, string>(availableVersionOfView.ViewId, string.Empty));
                    }
                }
            }

            this.RaisePropertyChanged<string>(() => this.ViewHeader);
        }

        /// <summary>
        /// Always runs on the UI thread: when called elsewhere it re-queues itself and returns
        /// immediately, so nothing after the call can rely on the view being added yet.
        /// </summary>
        private void AddVisualization(IXfeAssay assay, IVisualization iView, XfeKeyValuePair<Guid, string>? data)
        {
            if (NeedInvoke)
            {
                ViewModelBase.BeginInvoke(() => AddVisualization(assay, iView, data));
            }
            else
            {
                try
                {
                    try
                    {
                        // Only the lookup's exception matters: a missing instrument aborts with a
                        // message before any view is created.
                        var devcie = AppAndInstrumentLocator.GetInstrument(assay.Instrument);
                    }
                    catch
                    {// Device not installed !!!
                        TraceHelper.WriteWarning("AddVisualization; Device does not exist {0}", Assay.Instrument);
                        this.DialogService.Show("Instrument not installed", "The 'Instrument' required to open this file can not be located on this machine.  Please go to www.agilent.com for details on how to download the required files.");
                        return;
                    }

                    TraceHelper.WriteInfo("AddVisualization; ");
                    WaitCursor.Show();
                    if ((null != iView))
                    {
                        // A fresh instance is resolved by the view's type, and iView itself is
                        // never added. Deserialize runs before SetAssay so saved settings are in
                        // place when the assay binds.
                        var clone = ServiceLocator.Current.GetInstance(iView.GetType()) as IVisualization;
                        if (clone != null)
                        {
                            if (data != null)
                            {
                                clone.Deserialize(data.Value.Key, data.Value.Value);
                            }

                            // Captured before SetAssay and passed to the ribbon as this tab's
                            // instance id.
                            var instanceGuid = clone.InstanceGuid;

                            clone.SetAssay(assay);

                            // The new tab is appended, so it takes the last index.
                            this.CurrentVisualizations.Add(clone);

                            // The ribbon learns of the tab only after it has been added to
                            // CurrentVisualizations.
                            UpdateRibbonAnalysisViews(clone, RibbonAnalysisVisualizationAction.Add, instanceGuid);
                        }
                    }
                }
                catch (Exception ee)
                {
                    ExceptionHelper.ShowException(ee);
                }
            }
        }

        /// <summary>
        /// Indexes from 1 to Count are passed through; Count is then clamped by the setter to
        /// Count-1. Index 0 or anything out of range selects the last tab.
        /// </summary>
        private void SelectTab(int idx)
        {
            if (this.CurrentVisualizations.Count > 0)
            {
                if (idx > 0 && idx <= this.CurrentVisualizations.Count)
                {
                    this.SelectedTabIndex = idx;
                }
                else
                {
                    this.SelectedTabIndex = this.CurrentVisualizations.Count - 1;
                }
            }
        }

        /// <summary>
        /// Item1 is matched against the assay Guid. A null Item2 (units) clears normalization
        /// entirely; otherwise a new normalization view model is built from Item3 to Item6.
        /// </summary>
        private void OnAssayNormalizationValuesChanged(Tuple<string, string, List<double>, double, List<double>, List<double>> e)
        {
            try
            {
                if (this.Assay != null && this.Assay.Guid == e.Item1)
                {
                    TraceHelper.WriteInfo("OnAssayNormalizationValuesChanged; Updating normalization values for {0}", e.Item1);
                    if (e.Item2 == null)
                    {
                        this._normalizationData = null;
                    }
                    else
                    {
                        // A new normalization view model is resolved for every change; the
                        // previous one is dropped rather than updated.
                        this._normalizationData = ServiceLocator.Current.GetInstance<INormalizationOptionsViewModel>();
                        this.NormalizationData.NormalizationUnits = e.Item2;
                        (this.NormalizationData as IAnalysisPropertyPane).SetAssay(this.Assay);

                        var backgroundWellIndexes = AssayHelper.GetBackgroundWells(this.Assay);

                        if ((e.Item3 != null) && (e.Item3.Count > 0))
                        {
                            foreach (var item in backgroundWellIndexes)
                            {
                                // Modifies the published values list in place, setting background
                                // wells to 0.
                                e.Item3[item] = 0d;
                            }
                            this.NormalizationData.SetNormalizationValues(e.Item3);
                        }

                        this.NormalizationData.NormalizationFactor = e.Item4;
                        this.NormalizationData.CellCounts = e.Item5;
                        this.NormalizationData.RawCellCounts = e.Item6;

                        // The normalized calculator and the availability flag are reset and then
                        // refilled, so normalization counts as available only when the new data
                        // holds at least one value.
                        DataQCTestServiceProvider.NormalizationIsAvailable = false;
                        QCCalculatorNormalized.NormalizationFactor = 1.0;
                        QCCalculatorNormalized.NormalizationValues = null;
                        QCCalculatorNormalized.NormalizationUnit = "";
                        if (_normalizationData != null)
                        {
                            QCCalculatorNormalized.NormalizationFactor = _normalizationData.NormalizationFactor;
                            QCCalculatorNormalized.NormalizationValues = _normalizationData.NormalizationValues;
                            QCCalculatorNormalized.NormalizationUnit = _normalizationData.NormalizationUnits;
                            if ((_normalizationData.NormalizationValues != null) && (_normalizationData.NormalizationValues.Count > 0))
                            {
                                DataQCTestServiceProvider.NormalizationIsAvailable = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }
        }

        /// <summary>
        /// The compliance setting is read fresh here, whereas ExecuteSave and ExecuteSaveAs use the
        /// value cached in the constructor.
        /// </summary>
        private void SaveSessionData()
        {
            // Serializes the assay name, normalization data, all open tabs and the selected index
            // into one string.
            var serializedData = SessionSerializer.GetSerializedData(Assay.Name, this.NormalizationData, this.CurrentVisualizations.ToList(), SelectedTabIndex);
            bool isCompliance = ConfigurationService.Get<bool>(ConfigurationSetting.EnableComplianceFeatures);
            if (isCompliance)
            {
                // In compliance mode the serialized session and the current user are given to an
                // audit helper before the session is stored.
                var task = new XfeAssaySessionAuditHelper(Assay, serializedData, this.UserManager.CurrentUser);
                task.Run();
            }
            // SessionData is set after the audit helper is given the serialized data.
            Assay.SessionData = serializedData;
        }

        /// <summary>
        /// Reacts to AssayUpdatedEvent for the same assay Guid, including the one this frame
        /// publishes after an apply. It refreshes command states and re-initializes every tab with
        /// the current normalization.
        /// </summary>
        private void OnAssayChanged(IXfeAssay assay)
        {
            try
            {
                if (this.Assay == null || assay.Guid != this.Assay.Guid)
                {
                    return;
                }

                this.UpdateCommands();
                foreach (var visualization in this.CurrentVisualizations)
                {
                    this.InitializeVisualization(assay, visualization);
                }
            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }
        }

        /// <summary>
        /// With normalization, the label, values and view are set from NormalizationData; without
        /// it the view gets no values, an empty unit and a factor of 1. The view is refreshed in
        /// both cases.
        /// </summary>
        protected void InitializeVisualization(IXfeAssay assay, IVisualization visualization)
        {
            visualization.SetAssay(assay);
            if (null != this.NormalizationData)
            {
                visualization.NormalizationLabel = NormalizationData.NormalizationUnits;
                visualization.SetNormalizationValues(NormalizationData.NormalizationValues);
                visualization.InitializeView(NormalizationData.NormalizationValues, NormalizationData.NormalizationUnits, NormalizationData.NormalizationFactor);
            }
            else
            {
                visualization.InitializeView(null, string.Empty, 1);
            }
            visualization.Refresh();
        }

        /// <summary>
        /// Closes this frame through the base, passing the analysis frame type and false; any
        /// exception is shown to the user.
        /// </summary>
        public override void ExecuteCloseTabView(object arg)
        {
            try
            {
                this.CloseView(FrameViewType.analzye, false);
            }
            catch (Exception ee)
            {
                ExceptionHelper.ShowException(ee);
            }
        }

        /// <summary>
        /// A failure to save session data is logged only, so the base save still counts as done.
        /// </summary>
        protected override void SaveChanges()
        {
            base.SaveChanges();

            try
            {
                SaveSessionData();
            }
            catch(Exception)
            {
                TraceHelper.WriteError("SaveChanges; Failed to save analysis session data.");
            }
        }

        /// <summary>
        /// Returns false when there is no original session data or when comparing throws.
        /// </summary>
        protected override bool CompareSessionData(string originalSessionData)
        {
            bool result = false;
            try
            {
                if (originalSessionData != null)
                {
                    // Unlike saving, the comparison leaves out the selected tab index, so
                    // switching tabs alone does not count as a change.
                    result = SessionSerializer.CompareSessionData(originalSessionData, Assay.Name, this.NormalizationData, this.CurrentVisualizations.ToList());
                }
                return result;
            }
            catch(Exception)
            {
                TraceHelper.WriteError("CompareSessionData; Failed to get session data.");
            }
            return result;
        }

        private bool _isRunningOnDevice;


        /// <summary>
        /// Called by MEF once the imports are set; the device flag goes through the property so
        /// bound views are notified if it differs.
        /// </summary>
        public void OnImportsSatisfied()
        {
            try
            {
                IsRunningOnDevice = XfeSettings.IsRunningOnDevice;
            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }
        }
        #endregion

        #region Update Command
        public override void UpdateCommands()
        {
            base.UpdateCommands();

            AddVisualizationCommand.OnCanExecuteChanged();
            RemoveAnalysisCommand.OnCanExecuteChanged();
            RemoveVisualizationCommand.OnCanExecuteChanged();
            SaveCommand.OnCanExecuteChanged();
            SaveAsCommand.OnCanExecuteChanged();
        }
        #endregion

        #region AddVisualizationCommand

        public RelayCommand AddVisualizationCommand { get; private set; }

        public bool CanAddVisualization(object arg)
        {
            bool result = false;

            try
            {
                if (arg != null)
                {
                    var visualization = arg as IVisualization;


                    // Adding a view requires the EditAnalysis permission and a view that supports
                    // this assay. "Well Images" is limited to one open instance.
                    if ((SecurityService != null) && SecurityService.CanDo(Permission.EditAnalysis))
                    {
                        //base permission condition. does not cover whether visual controls are alllowed outside their sessions
                        if (visualization != null && visualization.IsSupported(this.Assay))
                        {
                            result = true;
                        }
                    }
                    //check we don't already have customer well image selection control and trying to add 2nd one
                    foreach (IVisualization cur in this.CurrentVisualizations)
                    {
                        if (string.Equals(cur.Name, "Well Images") && string.Equals(visualization.Name, "Well Images"))
                        {
                            result = false;
                            break;
                        }

                    }
                }


            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }

            return result;
        }


        /// <summary>
        /// Used to confirm that the assay's instrument is installed before a view is added, and by
        /// OnTestStatusChange to look up Data QC tests by Id.
        /// </summary>
        [Import]
        public IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

        /// <summary>
        /// Checks the instrument as AddVisualization also does, then adds the view with no saved
        /// data so Deserialize is skipped, and selects the last tab. Example: after adding to two
        /// tabs, SelectTab(2) selects index 2; with one tab, SelectTab(0) falls through to Count-1,
        /// which is also 0.
        /// </summary>
        public void ExecuteAddVisualization(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteAddVisualization;");

                try
                {
                    var devcie = AppAndInstrumentLocator.GetInstrument(Assay.Instrument);
                }
                catch
                {// Device not installed !!!
                    TraceHelper.WriteWarning("ExecuteAddVisualization; Device does not exists {0}", Assay.Instrument);
                    this.DialogService.Show("Instrument not installed", "The 'Instrument' required to open this file can not be located on this machine.  Please go to www.agilent.com for details on how to download the required files.");
                    return;
                }


                this.AddVisualization(this.Assay, arg as IVisualization, null);
                this.SelectTab(this.CurrentVisualizations.Count - 1);

            }
            catch (Exception ee)
            {
                ExceptionHelper.ShowException(ee);
            }
        }
        #endregion

        #region RemoveVisualizationCommand

        public RelayCommand RemoveAnalysisCommand { get; private set; }

        public virtual bool CanRemoveAnalysis(object arg)
        {
            bool result = false;
            try
            {
                if ((this.SecurityService != null) && this.SecurityService.CanDo(Permission.EditAnalysis))
                {
                    result = true;
                }
            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }

            return result;
        }

        /// <summary>
        /// After confirmation the assay is closed in FileManager first, and then this frame's view
        /// is closed by the assay's file name.
        /// </summary>
        public virtual void ExecuteRemoveAnalysis(object arg)
        {
            try
            {
                var result = this.DialogService.Question("Close View", "Are you sure you want to close this view?", "Yes", "No");
                if (result)
                {
                    this.FileManager.Close(this.Assay, false);
                    this.CloseView(this.Assay.FileName, false);
                }
            }
            catch (Exception ee)
            {
                ExceptionHelper.ShowException(ee);
            }
        }
        #endregion

        #region DuplicateTabCommand
        public RelayCommand DuplicateTabCommand { get; private set; }

        public virtual bool CanDuplicateTab(object arg)
        {
            bool result = false;

            try
            {
                if ((this.SecurityService != null) && this.SecurityService.CanDo(Permission.DuplicateVisualization))
                {
                    result = true;
                }
            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }

            return result;
        }

        /// <summary>
        /// The order differs from AddVisualization: the clone is added and bound to the assay
        /// first, then given the source view's serialized state.
        /// </summary>
        public virtual void ExecuteDuplicateTab(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteDuplicateTab;");
                WaitCursor.Show();

                var visualization = arg as IVisualization;

                if (visualization != null)
                {
                    var clonedVisualization = ServiceLocator.Current.GetInstance(visualization.GetType()) as IVisualization;
                    if (clonedVisualization != null)
                    {
                        // The instance Guid is captured before the clone is bound, as in
                        // AddVisualization.
                        var instanceGuid = clonedVisualization.InstanceGuid;

                        this.CurrentVisualizations.Add(clonedVisualization);
                        clonedVisualization.SetAssay(this.Assay);
                        // The source tab's serialized state is loaded under the clone's own
                        // ViewId.
                        clonedVisualization.Deserialize(clonedVisualization.ViewId, visualization.Serialize());

                        // Selects the new clone, which is the last tab.
                        this.SelectedTabIndex = this.CurrentVisualizations.Count - 1;

                        UpdateRibbonAnalysisViews(clonedVisualization, RibbonAnalysisVisualizationAction.Add, instanceGuid);
                    }
                }

            }
            catch (Exception ee)
            {
                ExceptionHelper.ShowException(ee);
            }
        }
        #endregion

        #region RemoveVisualizationCommand

        public RelayCommand RemoveVisualizationCommand { get; private set; }

        /// <summary>
        /// Requires the EditAnalysis permission, an IVisualization argument and a view that reports
        /// CanClose; any exception yields false.
        /// </summary>
        public virtual bool CanRemoveVisualization(object arg)
        {
            bool result = false;

            try
            {
                var visualization = arg as IVisualization;
                if ((this.SecurityService != null) && this.SecurityService.CanDo(Permission.EditAnalysis) && (visualization != null) && visualization.CanClose)
                {
                    result = true;
                }
            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }

            return result;
        }

        public virtual void ExecuteRemoveVisualization(object arg)
        {
            try
            {
                var visualization = arg as IVisualization;
                if (visualization != null)
                {
                    // Selection moves to the second-to-last tab before removal, whichever tab is
                    // being removed.
                    if (this.CurrentVisualizations.Count >= 2)
                    {
                        this.SelectedTabIndex = this.CurrentVisualizations.Count - 2;
                    }

                    // Example: with four tabs, removing tab 3 first selects tab 2, which is still
                    // a valid index once the list shrinks to three.
                    this.CurrentVisualizations.Remove(visualization);

                    // Disposal is deferred to Background priority so the collection change is
                    // processed before the view is torn down.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                    {
                        visualization.Dispose();
                    }));
                }
            }
            catch (Exception ee)
            {
                ExceptionHelper.ShowException(ee);
            }
        }
        #endregion

        #region SaveCommand


        public RelayCommand SaveCommand { get; private set; }

        public virtual bool CanSave(object arg)
        {
            bool result = false;
            try
            {
                if ((this.SecurityService != null) && this.SecurityService.CanDo(Permission.SaveAssayFile))
                {
                    result = true;
                }
            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }

            return result;
        }

        /// <summary>
        /// In compliance mode the audit entry and reason are recorded before the save. A read-only
        /// file is routed to Save As.
        /// </summary>
        public virtual void ExecuteSave(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSave;");
                if (isCompliance)
                {
                    string username = ComplianceService.Get<IAuthenticateUsers>().Username;
                    // The reason typed into the dialog goes into the audit entry; the entry is
                    // added only when an audit trail service is registered, while the dialog is
                    // shown either way.
                    string reason = DialogService.GetInputDialog("");
                    if (ComplianceService.Get<IProvideAuditTrail>() != null)
                        ComplianceService.Get<IProvideAuditTrail>().AddAuditTrailEntry("User " + username + " saved file", reason);
                }

                if (this.FileManager.IsAssayFileReadOnly(this.Assay.FileName))
                {
                    this.ExecuteSaveAs(arg);
                }
                else
                {
                    // Passes null because SaveSessionDataAndAssay does not use its argument; the
                    // same method is the SaveSessionAndAssayEvent handler.
                    this.SaveSessionDataAndAssay(null);
                    // Marks the current session as saved, which later CompareSessionData calls
                    // compare against.
                    this.OriginalSessionData = this.Assay.SessionData;
                }
            }
            catch (Exception ee)
            {
                ExceptionHelper.ShowException(ee);
            }
        }

        /// <summary>
        /// Session data is written into the assay before FileManager.Save, so the saved file
        /// carries the current tabs and normalization.
        /// </summary>
        private void SaveSessionDataAndAssay(object arg)
        {
            //saving session
            SaveSessionData();

            this.FileManager.Save(this.Assay, string.Empty, true, false, false, false, true, null, string.Empty, null, null, ErrorType.Full, 1.0, null, null, true, true, true);

        }

        #endregion

        #region SaveAsCommand

        public RelayCommand SaveAsCommand { get; private set; }

        public virtual bool CanSaveAs(object arg)
        {
            bool result = false;

            try
            {
                if ((this.SecurityService != null) && this.SecurityService.CanDo(Permission.SaveAsAssayFile))
                {
                    result = true;
                }
            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }

            return result;
        }

        /// <summary>
        /// Baseline rates, excluded wells and error type come from the selected tab. Without
        /// normalization the copy is saved with null values and a factor of 1.
        /// </summary>
        public virtual void ExecuteSaveAs(object arg)
        {
            try
            {
                var oldFilename = Path.GetFileName(this.Assay.FileName);
                TraceHelper.WriteInfo("ExecuteSaveAs;");

                if (isCompliance)
                {
                    string username = ComplianceService.Get<IAuthenticateUsers>().Username;
                    string reason = DialogService.GetInputDialog("");
                    if (ComplianceService.Get<IProvideAuditTrail>() != null)
                        ComplianceService.Get<IProvideAuditTrail>().AddAuditTrailEntry("User " + username + " saved file", reason);
                }
                // Session data is written first so the copy includes the current tab layout and
                // normalization.
                SaveSessionData();

                IVisualization visualization = this.CurrentVisualizations[_selectedTabIndex];
                visualization.FillBaselineRates(this._baselineRates);
                visualization.FillWellsToExclude(this._wellsToExclude);
                _errorType = visualization.GetErrorType();

                if (null == this.NormalizationData)
                {
                    this.FileManager.SaveAssayAsCopy(this.Assay, null, string.Empty, _baselineRates, _wellsToExclude, _errorType, 1, true);
                }
                else
                {
                    this.FileManager.SaveAssayAsCopy(this.Assay, this.NormalizationData.NormalizationValues, this.NormalizationData.NormalizationUnits, _baselineRates, _wellsToExclude, _errorType, this.NormalizationData.NormalizationFactor, true);
                }

                // FileName is read again after the copy so listeners get both the old and the new
                // name.
                var newFileName = Path.GetFileName(this.Assay.FileName);

                var nameChangeArgs = new AssayNameChangeEventArgs()
                {
                    OldName = oldFilename,
                    NewName = newFileName
                };

                this.EventAggregator.GetEvent<AssayNameChangeEvent>().Publish(nameChangeArgs);

                // Resets the saved baseline, so CompareSessionData treats the new copy as
                // unchanged.
                this.OriginalSessionData = this.Assay.SessionData;
            }
            catch (Exception ee)
            {
                ExceptionHelper.ShowException(ee);
            }
        }

        #endregion

        #region ShowPropertyPaneCommand

        public RelayCommand ShowPropertyPaneCommand { get; private set; }

        public virtual bool CanShowPropertyPane(object arg)
        {
            return true;
        }

        /// <summary>
        /// Session data is saved first so the pane works from current state. The pane edits a clone
        /// and the live assay stays untouched until Apply.
        /// </summary>
        public virtual void ExecuteShowPropertyPane(object arg)
        {
            try
            {
                WaitCursor.Show();
                TraceHelper.WriteInfo("ExecuteShowPropertyPane; ");

                SaveSessionData();

                if (null != this._cloneAssay) { _cloneAssay.Dispose(); }
                _cloneAssay = null;

                this.ModifyTabsVisibility = Visibility.Collapsed;
                this.DataQCTabsVisibility = Visibility.Collapsed;
                this.NormalizationVisibility = Visibility.Visible;

                //clone the existing assay
                _cloneAssay = XfeAssaySerializer.Clone(this.Assay);

                var pane = this.GetNormalizationPane();
                if (pane != null)
                {
                    TraceHelper.WriteInfo("ExecuteShowPropertyPane; {0}", pane.GetType().ToString());
                    this.ActivePropertyPane = pane;
                    // The pane got the live assay inside GetNormalizationPane and is rebound to
                    // the clone here, so edits land on the clone.
                    this.ActivePropertyPane.SetAssay(_cloneAssay);
                }

                // Apply starts enabled for a fresh edit; ExecuteApplyNormalization disables it
                // while applying.
                this.IsApplyNormalButtonEnabled = true;

                this.IsPropertyPaneActive = true;
            }
            catch (Exception ee)
            {
                ExceptionHelper.ShowException(ee);
            }
        }

        #endregion

        #region ShowDataQCPaneCommand

        public RelayCommand ShowDataQCPaneCommand { get; private set; }

        /// <summary>
        /// Refused while a run is in progress or for hypoxia assays. The other disabling conditions
        /// are not checked here; they take effect only through RunDataQC returning early when
        /// _canRunDataQC is false.
        /// </summary>
        public virtual bool CanShowDataQCPane(object arg)
        {
            bool result = true;

            if (IsRunningDataQCTests) { result = false; }
            if (AssayHelper.IsHypoxiaAssay(Assay)) { result = false; }

            return result;
        }




        /// <summary>
        /// Each open discards any earlier clone, clones the assay, wires the shared calculators and
        /// test list into the pane, then runs Data QC in full and waits for it to finish.
        /// </summary>
        public virtual void ExecuteShowDataQCPane(object arg)
        {
            try
            {
                WaitCursor.Show();
                TraceHelper.WriteInfo("ExecuteShowDataQCPane; ");


                if (null != this._cloneAssay) { _cloneAssay.Dispose(); }
                _cloneAssay = null;

                this.ModifyTabsVisibility = Visibility.Collapsed;
                this.NormalizationVisibility = Visibility.Collapsed;
                this.DataQCTabsVisibility = Visibility.Visible;

                //clone the existing assay
                _cloneAssay = XfeAssaySerializer.Clone(this.Assay);

                var pane = this.GetDataQCPane();
                if (pane != null)
                {
                    TraceHelper.WriteInfo("ExecuteShowDataQCPane; {0}", pane.GetType().ToString());
                    this.ActivePropertyPane = pane;

                    (pane as IDataQCOptionsViewModel).SetNormalizationData(this.NormalizationData);

                    this.ActivePropertyPane.SetAssay(_cloneAssay);
                    (pane as IDataQCOptionsViewModel).TestsList = _dataQCTestsToRun;
                    (pane as IDataQCOptionsViewModel).SetCalculators(DataQCTestServiceProvider, QCCalculator, QCCalculatorNormalized, QCCalculatorNoBackgroundCorrection);
                    // A full run (Quick false) starts all tests. If it cannot start,
                    // IsRunningDataQCTests is cleared and the wait below ends at once; if Data QC
                    // is disabled, RunDataQC returns without setting the flag.
                    RunDataQC();

                    // Blocks this thread, polling every 50 ms, until OnTestStatusChange clears
                    // IsRunningDataQCTests. That handler is subscribed with
                    // ThreadOption.BackgroundThread, so the flag can change while this loop runs.
                    // Reset followed by WaitOne(50) makes each pass a plain 50 ms wait.
                    while (IsRunningDataQCTests)
                    {
                        _waitHandle.Reset();
                        _waitHandle.WaitOne(50);
                    }

                    (pane as IDataQCOptionsViewModel).RunningTests = false;
                    (pane as IDataQCOptionsViewModel).FillTestResults(true);
                    (pane as IDataQCOptionsViewModel).SetCurrentGrid("");
                }
                this.IsPropertyPaneActive = true;
            }
            catch (Exception ee)
            {
                ExceptionHelper.ShowException(ee);
            }
        }

        #endregion



        #region ShowModifyPropertyPanesCommand

        public RelayCommand ShowModifyPropertyPanesCommand { get; private set; }

        public virtual bool CanShowModifyPropertyPanes(object arg)
        {
            return true;
        }

        /// <summary>
        /// The false argument re-checks Data QC eligibility without running it. Every pane gets the
        /// clone, and the last pane in PropertyPanes is left as ActivePropertyPane.
        /// </summary>
        public virtual void ExecuteShowModifyPropertyPanes(object arg)
        {
            try
            {
                WaitCursor.Show();
                TraceHelper.WriteInfo("ExecuteShowModifyPropertyPanes; ");

                // Session data is saved first, as in the normalization pane, so the pane starts
                // from the current state.
                SaveSessionData();

                if (null != this._cloneAssay) { _cloneAssay.Dispose(); }
                _cloneAssay = null;
                //clone the existing assay
                _cloneAssay = XfeAssaySerializer.Clone(this.Assay);

                this.ModifyTabsVisibility = Visibility.Visible;
                this.NormalizationVisibility = Visibility.Collapsed;
                this.DataQCTabsVisibility = Visibility.Collapsed;

                this.SetAssay(this.Assay, false);

                //pass working assay to property pane
                foreach (var pane in this.PropertyPanes)
                {
                    TraceHelper.WriteInfo("ExecuteShowModifyPropertyPanes; {0}", pane.GetType().ToString());
                    this.ActivePropertyPane = pane;
                    // Each pane in PropertyPanes is rebound from the live assay to the clone.
                    this.ActivePropertyPane.SetAssay(_cloneAssay);
                }

                this.IsApplyModifyButtonEnabled = true;

                this.IsPropertyPaneActive = true;
            }
            catch (Exception ee)
            {
                ExceptionHelper.ShowException(ee);
            }
        }

        #endregion

        #region CancelPropertyPaneCommand

        public RelayCommand CancelPropertyPaneCommand { get; private set; }

        public virtual bool CanCancelPropertyPane(object arg)
        {
            return true;
        }

        /// <summary>
        /// Hides the pane and asks every modify pane to drop its changes. The clone is not disposed
        /// here; the next show command disposes it before cloning again.
        /// </summary>
        public virtual void ExecuteCancelPropertyPane(object arg)
        {
            this.IsPropertyPaneActive = false;
            foreach (var pane in this.PropertyPanes)
            {
                pane.CancelChanges();
            }
            EnableRibbonControls();
        }

        #endregion

        #region ApplyPropertyPaneCommand

        /// <summary>
        /// Rebinds each open tab to the given assay and refreshes it, then publishes the assay Guid
        /// with ObjectId on GroupsInfoChangeEvent. An exception stops the loop and is swallowed, so
        /// tabs after the failing one are not refreshed and the event is not sent.
        /// </summary>
        private void SetAssayAndRefershVisualizations(XfeAssay assay)
        {
            try
            {
                //update all visualizations
                foreach (var visualization in this.CurrentVisualizations)
                {
                    visualization.SetAssayAndRefresh(assay);
                }
                this.EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(assay.Guid, this.ObjectId));
            }
            catch (Exception)
            {

            }
        }

        public RelayCommand ApplyPropertyPaneCommand { get; private set; }

        /// <summary>
        /// Read-only from outside; the value changes only through _normalizationData.
        /// </summary>
        public INormalizationOptionsViewModel NormalizationData
        {
            get
            {
                return this._normalizationData;
            }
        }

        /// <summary>
        /// Read-only from outside; set only through GetDataQCPane.
        /// </summary>
        public IDataQCOptionsViewModel DataQCData
        {
            get
            {
                return this._dataQCData;
            }
        }

        public virtual bool CanApplyPropertyPaneCommand(object arg)
        {
            return this.IsApplyModifyButtonEnabled;
        }

        /// <summary>
        /// Every pane's ApplyChanges is called even after one fails. The assay is replaced only
        /// when all panes succeed; otherwise the clone is kept and the pane stays open.
        /// </summary>
        public virtual void ExecuteApplyPropertyPaneCommand(object arg)
        {
            try
            {
                WaitCursor.Show();
                TraceHelper.WriteInfo("ExecuteApplyPropertyPaneCommand; Applying modifications to assay");
                this.IsApplyModifyButtonEnabled = false;
                bool someChangesAreApplied = true;
                foreach (var pane in this.PropertyPanes)
                {
                    if (!pane.ApplyChanges())
                    {
                        someChangesAreApplied = false;
                    }
                }

                if (someChangesAreApplied)
                {
                    // The assay is replaced by a copy of the edited clone, and then the clone is
                    // disposed.
                    this.Assay = XfeAssaySerializer.Clone(_cloneAssay);


                    if (null != this._cloneAssay) { _cloneAssay.Dispose(); }
                    _cloneAssay = null;

                    // A WinForms RichTextBox is used only to convert the notes between RTF and
                    // plain text.
                    var outText = new System.Windows.Forms.RichTextBox();
                    try
                    {
                        // When Data QC notes exist, Notes text is truncated at the first line that
                        // reads exactly "<Data QC>". The remaining lines are rejoined with '\n'
                        // and stored back as RTF. Failures here are swallowed and Notes stay
                        // unchanged.
                        if ((this.Assay.DataQCNotes != null) && (this.Assay.DataQCNotes.Length > 0))
                        {
                            string assayNotes = "";

                            // Loading the notes as RTF lets Lines return the plain-text lines.
                            outText.Rtf = this.Assay.Notes;

                            String[] lines = new String[outText.Lines.Length];

                            lines = outText.Lines;

                            // Example: the lines "a", "b", "<Data QC>", "c" become "a\nb".
                            for (int i = 0; i < outText.Lines.Length; i++)
                            {
                                if (lines[i] == "<Data QC>")
                                {
                                    break;
                                }

                                if (i > 0) { assayNotes += '\n'; }
                                assayNotes += lines[i];
                            }

                            outText.Text = assayNotes;

                            this.Assay.Notes = outText.Rtf;
                        }
                    }
                    catch
                    {

                    }

                    // Re-checks eligibility and runs Data QC before the views refresh and other
                    // frames are notified.
                    this.SetAssay(this.Assay, true); // run data quality after change !!!
                    this.SetAssayAndRefershVisualizations(this.Assay);
                    //notify other frames new assay available
                    this.EventAggregator.GetEvent<AssayUpdatedEvent>().Publish(this.Assay);
                    this.IsPropertyPaneActive = false;
                }

                // Re-enabled after both success and failure, so after a rejected apply the user
                // can try again.
                this.IsApplyModifyButtonEnabled = true;
            }
            catch (Exception ee)
            {
                ExceptionHelper.ShowException(ee);
            }
            finally
            {
                // Ribbon controls are re-enabled on every exit, including after exceptions.
                EnableRibbonControls();
            }
        }

        #endregion

        #region ApplyNormalizationCommand

        public RelayCommand ApplyNormalizationCommand { get; private set; }

        public virtual bool CanApplyNormalization(object arg)
        {
            return this.IsApplyNormalButtonEnabled;
        }

        #endregion

        /// <summary>
        /// Forwards subscriptions to CommandManager.RequerySuggested, so handlers fire on WPF's
        /// global requery.
        /// </summary>
        public event EventHandler CanApplyNormalizationChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        /// <summary>
        /// The Apply button is disabled while applying and re-enabled only when the pane rejects
        /// the changes.
        /// </summary>
        public virtual void ExecuteApplyNormalization(object arg)
        {
            TraceHelper.WriteInfo("ExecuteApplyNormalization; Applying change to Normalization values");
            this.IsApplyNormalButtonEnabled = false;
            try
            {
                // When the pane accepts, the assay is replaced by a copy of the clone the pane was
                // bound to.
                if (this.ActivePropertyPane.ApplyChanges())
                {

                    this.Assay = XfeAssaySerializer.Clone(this._cloneAssay);
                    if (null != this._cloneAssay) { _cloneAssay.Dispose(); }
                    _cloneAssay = null;
                    // Passes false and then calls RunDataQC() directly, so Data QC runs once as a
                    // full run instead of a quick check.
                    this.SetAssay(this.Assay, false); // DO NOT RUN DATA QC AGAIN !!!
                    this.IsPropertyPaneActive = false;

                    RunDataQC();
                }
                else
                {
                    this.IsApplyNormalButtonEnabled = true;
                }
            }

            catch (Exception ee)
            {
                ExceptionHelper.ShowException(ee);
            }
            finally
            {
                // Ribbon controls are re-enabled whether the apply succeeded, was rejected or
                // threw.
                EnableRibbonControls();
            }

        }

        /// <summary>
        /// Reached from the background-thread status handler, so it re-dispatches to the UI thread
        /// first.
        /// </summary>
        public virtual void ExecuteApplyDataQC(object arg)
        {
            if(NeedInvoke)
            {
                ViewModelBase.BeginInvoke(() => ExecuteApplyDataQC(arg));
                return;
            }
            WaitCursor.Show();
            TraceHelper.WriteInfo("ExecuteApplyDataQC; Applying change to Data Quality");
            try
            {
                if (this.ActivePropertyPane.ApplyChanges())
                {
                    // Wells are unassigned and group 0's color is set on the clone before the
                    // clone becomes the assay.
                    this.DataQCData.UnassignWells();
                    byte[] newColor = {byte.Parse("22"), byte.Parse("22"), byte.Parse("22")};
                    _cloneAssay.Groups[0].GroupColor = newColor;

                    this.Assay = XfeAssaySerializer.Clone(this._cloneAssay);
                    if (null != this._cloneAssay) { _cloneAssay.Dispose(); }
                    _cloneAssay = null;
                    this.SetAssay(this.Assay, true); // RUN DATA QC AGAIN !!!
                    this.SetAssayAndRefershVisualizations(this.Assay);

                    //notify other frames new assay available
                    this.EventAggregator.GetEvent<AssayUpdatedEvent>().Publish(this.Assay);
                    this.IsPropertyPaneActive = false;

                }
            }

            catch (Exception ee)
            {
                ExceptionHelper.ShowException(ee);
            }
            finally
            {
                EnableRibbonControls();
            }

        }

        #region CancelNormalizationCommand

        public RelayCommand CancelNormalizationCommand { get; private set; }

        public virtual bool CanCancelNormalization(object arg)
        {
            return true;
        }

        /// <summary>
        /// Discards the clone and hides the pane; the normalization data and the assay are left as
        /// they were.
        /// </summary>
        public virtual void ExecuteCancelNormalization(object arg)
        {
            try
            {
                WaitCursor.Show();
                //this returns to where you were...
                if (null != this._cloneAssay) { _cloneAssay.Dispose(); }
                _cloneAssay = null;

                this.IsPropertyPaneActive = false;
            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }
            finally
            {
                EnableRibbonControls();
            }
        }

        #endregion

        #region RenameVisualizationCommand

        public RelayCommand RenameVisualizationCommand { get; private set; }

        public virtual bool CanRenameVisualization(object arg)
        {
            bool result = false;
            try
            {
                if ((this.SecurityService != null) && this.SecurityService.CanDo(Permission.RenameVisualization))
                {
                    result = true;
                }
            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }

            return result;
        }

        /// <summary>
        /// Only sets IsHeaderInEditMode on the view; no name is changed here.
        /// </summary>
        public virtual void ExecuteRenameVisualization(object arg)
        {
            try
            {
                var visualization = arg as IVisualization;
                if (visualization != null)
                {
                    visualization.IsHeaderInEditMode = true;
                }
            }
            catch (Exception ee)
            {
                ExceptionHelper.ShowException(ee);
            }
        }
        #endregion

        /// <summary>
        /// Like ExecuteApplyDataQC, it marshals to the UI thread; it restores well assignments and
        /// discards the clone.
        /// </summary>
        public virtual void ExecuteCancelDataQC(object arg)
        {
            if (NeedInvoke)
            {
                ViewModelBase.BeginInvoke(() => ExecuteCancelDataQC(arg));
                return;
            }

            try
            {
                // Well assignments are restored through the Data QC pane before the clone is
                // dropped.
                DataQCData.ReassignWells();

                if (null != this._cloneAssay) { _cloneAssay.Dispose(); }
                _cloneAssay = null;


                this.IsPropertyPaneActive = false;
            }
            catch (Exception ee)
            {
                ExceptionHelper.HandleException(ee);
            }
            finally
            {
                EnableRibbonControls();
            }
        }

        public RelayCommand ExportDataQCCommand { get; private set; }

        public virtual bool CanExportDataQC(object arg)
        {
            return true;
        }

        public virtual void ExecuteExportDataQC(object arg)
        {
        }

        #region Properties
        /// <summary>
        /// Returned ordered by Id on every read; callers that enumerate twice sort twice.
        /// </summary>
        [ImportMany(typeof(IVisualization))]
        public IEnumerable<IVisualization> AvailableVisualizations
        {
            get { return _visualization.OrderBy(s => s.Id); }
            set { _visualization = value; }
        }

        /// <summary>
        /// Filtered from the sorted sequence. Deprecated views are left out of the default tabs
        /// opened when there is no session data, but remain available for restoring saved sessions.
        /// </summary>
        public IEnumerable<IVisualization> NonDeprecatedVisualizations
        {
            get { return AvailableVisualizations.Where(s => !s.IsDeprecated); }
        }
        /// <summary>
        /// Raises PropertyChanged only on an actual change.
        /// </summary>
        public bool IsRunningOnDevice
        {
            get { return _isRunningOnDevice; }
            set
            {
                if(_isRunningOnDevice == value)
                {
                    return;
                }

                _isRunningOnDevice = value;
                RaisePropertyChanged(() => IsRunningOnDevice);
            }
        }
        #endregion

        #region Widgets
        /// <summary>
        /// Builds a new list on each read, in Metadata.ID order; each Lazy wrapper creates its
        /// widget once, on its first read.
        /// </summary>
        public IEnumerable<IWidget> Widgets
        {
            get
            {
                return LazyWidgets.Select(lazy => lazy.Value).ToList();
            }
        }

        /// <summary>
        /// MEF imports the lazy exports with their order metadata; the getter returns a fresh list
        /// sorted by Metadata.ID.
        /// </summary>
        [ImportMany(typeof(IWidget))]
        public IEnumerable<Lazy<IWidget, IExportOrderMap>> LazyWidgets
        {
            get { return _widgets.OrderBy(s => s.Metadata.ID).ToList(); }
            set { _widgets = value; }
        }
        private IEnumerable<Lazy<IWidget, IExportOrderMap>> _widgets;
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns the position of the first active view among all views in the assay details
        /// region, or -1 if it is not found.
        /// </summary>
        private int GetCurrentViewIndex()
        {
            var currentView = this.RegionManager.Regions[Regions.AssayDetailsView.ToString()].ActiveViews.ElementAt(0);
            var allAnalysisViews = this.RegionManager.Regions[Regions.AssayDetailsView.ToString()].Views;

            int index = -1;
            // Example: with views A, B and C in the region and B active, the result is 1.
            var viewCount = allAnalysisViews.Count();
            for (int i = 0; i < viewCount; i++)
            {
                var item = allAnalysisViews.ElementAt(i);

                if (item == currentView)
                {
                    index = i;
                    break;
                }
            }

            return index;
        }

        /// <summary>
        /// Waits up to 10 × 500 ms = 5 s for an assay to be set before answering.
        /// </summary>
        private void FulfillAvailableVisualizationsRequest(VisualizationUpdateTarget target)
        {
            TraceHelper.WriteInfo("FulfillAvailableVisualizationsRequest;");

            for (int i = 0; i < 10; i++)
            {
                if (this.Assay != null)
                {
                    break;
                }
                Thread.Sleep(500);
                TraceHelper.WriteInfo("FulfillAvailableVisualizationsRequest; Assay is null !!!");
            }
            if (this.Assay.Name == target.AssayName)
            {
                // The full list is sent, deprecated views included; filtering by file content and
                // license happens in UpdateAvailableRibbonAnalysisViewList.
                this.UpdateAvailableRibbonAnalysisViewList(this.AvailableVisualizations);
            }
        }

        /// <summary>
        /// Only dynamic ribbon tabs whose header equals this assay's file name close this frame;
        /// this comparison is case-sensitive, unlike the case-insensitive file-name checks in the
        /// other ribbon handlers.
        /// </summary>
        private void OnCloseAssayRequest(AssayCloseArgs args)
        {
            if (args.TabType == RibbonTabType.DynamicTab)
            {
                if ((Assay != null) && (args.TabHeader == Path.GetFileName(Assay.FileName)))
                {
                    ExecuteCloseTabView(args);
                }
            }
        }

        private void UpdateAvailableRibbonAnalysisViewList(IEnumerable<IVisualization> availableVisualizations)
        {
            TraceHelper.WriteInfo("UpdateAvailableRibbonAnalysisViewList;");

            var witems = new List<RibbonAnalysisVisualizationItem>();

            // One license check is shared by the titration and screening views.
            bool hasFeature = Assay.GetLicensedFeatures().ContainsKey(((ILicenseUsage)this.AutomationService).FeatureName);

            foreach (var v in availableVisualizations)
            {
                var r = new RibbonAnalysisVisualizationItem();
                r.CanDuplicate = v.CanDuplicate;
                r.CanClose = v.CanClose;
                r.Name = v.Name;
                r.SingleInstance = v.SingleInstance;
                r.ViewId = v.ViewId;
                // IsSelected is false for every entry; selection is reported separately through
                // SyncVisualizationWithRibbon.
                r.IsSelected = false;
                r.Target = Path.GetFileName(Assay.FileName);
                r.IsDeprecated = v.IsDeprecated;
                Console.WriteLine(r.ViewId.ToString().ToUpper());
                // The well image view is listed only when the file has images. The titration and
                // screening views need a validated kit, the license feature or a dose-response dev
                // build, and titration also needs a titration assay.
                if (r.ViewId.ToString().ToUpper() == WellImageTypeGuidString)
                {
                    if (FileManager.HasImages(Assay))
                    {
                        witems.Add(r);
                    }
                }
                else if (r.ViewId.ToString().ToUpper() ==  TitrationTypeGuidString)
                {
                    // Check license and that it is a titration
                    if (Assay.AssayType == AssayType.Titration && (Assay.AssayKitValidated || hasFeature || AssayHelper.IsDoseResponseDevBuildAssay(Assay)))
                    {
                        witems.Add(r);
                    }
                }
                else if(r.ViewId.ToString().ToUpper() ==  ScreeningTypeGuidString)
                {
                    if (Assay.AssayKitValidated || hasFeature || AssayHelper.IsDoseResponseDevBuildAssay(Assay))
                    {
                        witems.Add(r);
                    }
                }
                else
                {
                    witems.Add(r);
                }
            }
            // Published as one list; a view that fails its check is left out entirely rather than
            // shown as disabled.
            this.EventAggregator.GetEvent<RibbonUpdateAvailableVisualizationsEvent>().Publish(witems);
        }

        /// <summary>
        /// Describes one tab to the ribbon with its capabilities and the instance Guid captured
        /// when it was created, together with this frame's index in the details region. The callers
        /// in this class pass Add.
        /// </summary>
        private void UpdateRibbonAnalysisViews(IVisualization visualization, RibbonAnalysisVisualizationAction ribbonVisualizationAction, Guid instanceGuid)
        {
            TraceHelper.WriteInfo("UpdateRibbonAnalysisViews; " + visualization.Name + " " + instanceGuid.ToString());
            var result = new RibbonAnalysisVisualizationItem();

            result.CanDuplicate = visualization.CanDuplicate;
            result.CanClose = visualization.CanClose;
            result.Name = visualization.Name;
            result.SingleInstance = visualization.SingleInstance;
            result.ViewId = visualization.ViewId;
            result.InstanceId = instanceGuid;

            var currentViewIndex = GetCurrentViewIndex();

            var update = new RibbonVisualizationUpdate(ribbonVisualizationAction, result, currentViewIndex);

            this.EventAggregator.GetEvent<RibbonUpdateVisualizationEvent>().Publish(update);
        }

        /// <summary>
        /// Publishes this frame's region index so the ribbon re-enables its controls; called at the
        /// end of apply and cancel paths and when a Data QC request is refused.
        /// </summary>
        private void EnableRibbonControls()
        {
            var currentViewIndex = GetCurrentViewIndex();

            this.EventAggregator.GetEvent<AnalysisTabEnableControlsEvent>().Publish(currentViewIndex);
        }

        /// <summary>
        /// Runs from the constructor, before MEF sets any imports, so the provider comes from the
        /// service locator. The three calculators and the empty test list created here last until
        /// Dispose.
        /// </summary>
        private void InitDataQC()
        {
            DataQCTestServiceProvider = ServiceLocator.Current.GetInstance<IDataQCTestServiceProviderInterface>();
            QCCalculator = new DataQCTestBase.DataQCCalculator();
            QCCalculatorNormalized = new DataQCTestBase.DataQCCalculator();
            QCCalculatorNoBackgroundCorrection = new DataQCTestBase.DataQCCalculator();
            _dataQCTestsToRun = new List<IDataQCTestInterface>();
            IsRunningDataQCTests = false;
        }

        /// <summary>
        /// Keeps only the tests from the provider whose TestId is one of the nine known ids, then
        /// orders them by priority. The nine ids differ, so each accepted test appears once.
        /// </summary>
        private void BuildTestList()
        {
            var testList = DataQCTestServiceProvider.GetAvailableTests(Assay);

            _dataQCTestsToRun.Clear();
            foreach (IDataQCTestInterface test in testList)
            {
                if (test.TestId == this.TemperatureTestId)   { _dataQCTestsToRun.Add(test); }
                if (test.TestId == this.BackgroundTestId)    { _dataQCTestsToRun.Add(test); }
                if (test.TestId == this.CalibrationTestId)   { _dataQCTestsToRun.Add(test); }
                if (test.TestId == this.LevelTestId)         { _dataQCTestsToRun.Add(test); }
                if (test.TestId == this.RateTestId)          { _dataQCTestsToRun.Add(test); }
                if (test.TestId == this.OCRTestId)           { _dataQCTestsToRun.Add(test); }
                if (test.TestId == this.InjectionTestId)     { _dataQCTestsToRun.Add(test); }
                if (test.TestId == this.NormalizationTestId) { _dataQCTestsToRun.Add(test); }
                if (test.TestId == this.QCAssayTestId)       { _dataQCTestsToRun.Add(test); }
            }
            // OrderTests returns a new list, which replaces _dataQCTestsToRun.
            _dataQCTestsToRun = OrderTests(_dataQCTestsToRun);
        }

        /// <summary>
        /// Stable insertion sort by Priority, ascending. Priority 0 is always put at the front, and
        /// a later 0 goes before earlier ones. Equal non-zero priorities keep their arrival order.
        /// Example: priorities 2, 0, 1, 2 give 0, 1, 2, 2.
        /// </summary>
        private List<IDataQCTestInterface> OrderTests(List<IDataQCTestInterface> CompatibleTests)
        {
            var outTests = new List<IDataQCTestInterface>();
            var orderList = new List<double>();
            foreach (IDataQCTestInterface test in CompatibleTests)
            {
                var priority = test.Priority;
                if (priority == 0)
                {
                    //Unset Priority: Execute before any other test
                    outTests.Insert(0, test);
                    orderList.Insert(0, priority);
                }
                else
                {
                    var idx = 0;
                    var contained = false;
                    // Example: a new priority 1.5 against existing priorities 0, 1, 2 passes the
                    // first two entries and goes in at index 2, before the 2.
                    foreach (double pr in orderList)
                    {
                        // Strict less-than inserts a new test after any existing ones of equal
                        // priority.
                        if (priority < pr)
                        {
                            outTests.Insert(idx, test);
                            orderList.Insert(idx, priority);
                            contained = true;
                            break;
                        }
                        idx++;
                    }
                    if (contained == false)
                    {
                        outTests.Add(test);
                        orderList.Add(priority);
                    }
                }
            }
            return outTests;
        }

        /// <summary>
        /// Does nothing once _canRunDataQC is false. Otherwise it rebuilds the test list and resets
        /// the counters that OnTestStatusChange uses to detect completion.
        /// </summary>
        private void RunDataQC(bool Quick = false)
        {
            if (!this._canRunDataQC)
            {
                return;
            }
            BuildTestList();

            IsRunningDataQCTests = true;
            HasDataQCErrorsAndWarnings = false;
            _dataQCTestsReported = 0;
            // Both calculators share one empty exclusion list instance.
            var excludedWells = new List<int>();

            QCCalculator.WellsToExclude = excludedWells;
            QCCalculatorNormalized.WellsToExclude = excludedWells;
            // The plain calculator always runs without normalization. Only QCCalculatorNormalized
            // receives normalization values, and only when values exist.
            QCCalculator.NormalizationFactor = 1.0;
            QCCalculator.NormalizationValues = null;
            QCCalculator.NormalizationUnit = "";
            DataQCTestServiceProvider.NormalizationIsAvailable = false;
            QCCalculatorNormalized.NormalizationFactor = 1.0;
            QCCalculatorNormalized.NormalizationValues = null;
            QCCalculatorNormalized.NormalizationUnit = "";
            if (_normalizationData != null)
            {
                var backgroundWellIndexes = AssayHelper.GetBackgroundWells(Assay);
                if ((_normalizationData.NormalizationValues != null) && (_normalizationData.NormalizationValues.Count != 0))
                {
                    // Background wells are forced to 0 in the normalization list, indexed by well
                    // index. The list must therefore cover every background well index.
                    foreach (var item in backgroundWellIndexes)
                    {
                        _normalizationData.NormalizationValues[item] = 0;
                    }
                }
                // Factor, values and unit are copied even when the values list is empty; only the
                // availability flag depends on having values.
                QCCalculatorNormalized.NormalizationFactor = _normalizationData.NormalizationFactor;
                QCCalculatorNormalized.NormalizationValues = _normalizationData.NormalizationValues;
                QCCalculatorNormalized.NormalizationUnit = _normalizationData.NormalizationUnits;
                if ((_normalizationData.NormalizationValues != null) && (_normalizationData.NormalizationValues.Count > 0))
                {
                    DataQCTestServiceProvider.NormalizationIsAvailable = true;
                }
            }
            // The third calculator is configured with false, unlike the other two.
            QCCalculator.ConfigureService(Assay, true);
            QCCalculatorNormalized.ConfigureService(Assay, true);
            QCCalculatorNoBackgroundCorrection.ConfigureService(Assay, false);

            var useNormalization = false;
            // With the Data QC pane loaded, its UseNormalization choice wins. Otherwise
            // normalization is used whenever values are available.
            if (_dataQCData != null)
            {
                // The pane's RunningTests is set here and cleared by OnTestStatusChange at the end
                // of the run or by a failed full start.
                _dataQCData.RunningTests = true;
                useNormalization = _dataQCData.UseNormalization;
            }
            else
            {
                
                useNormalization = DataQCTestServiceProvider.NormalizationIsAvailable;
            }
            

            foreach (IDataQCTestInterface test in _dataQCTestsToRun)
            {
                // Every test in the run gets the same normalization choice.
                test.UseNormalization = useNormalization;
            }

            var analytes = new List<string>();
            // Only the analytes flagged on the assay are tested. An empty list is passed through
            // unchanged.
            if (Assay.DoO2QC) { analytes.Add("O2"); }
            if (Assay.DopHQC) { analytes.Add("pH"); }
            DataQCTestServiceProvider.SetAnalytesToTest(analytes);

            // A false result from either start path means no test could run. The ribbon then gets
            // a "no test available" message.
            if (!Quick)
            {
                // StartMultipleTest receives all three calculators, the ordered list and the
                // normalization choice; completion is then counted in OnTestStatusChange from
                // DataQCTestStatusChanged events.
                if (!DataQCTestServiceProvider.StartMultipleTest(Assay, QCCalculator, QCCalculatorNormalized, QCCalculatorNoBackgroundCorrection, _dataQCTestsToRun, useNormalization))
                {
                    IsRunningDataQCTests = false;
                    if (_dataQCData != null)
                    {
                        _dataQCData.RunningTests = false;
                    }
                    var error = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "No Data Quality test available for this file");
                    this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(error);
                    return;
                }
            }
            else
            {
                // Quick mode passes the same calculators, ordered tests and normalization choice
                // as a full run.
                if (!DataQCTestServiceProvider.CheckIfAssayHasErrorsOrWarnings(Assay, QCCalculator, QCCalculatorNormalized, QCCalculatorNoBackgroundCorrection, _dataQCTestsToRun, useNormalization))
                {
                    var error = new DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "No Data Quality test available for this file");
                    this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(error);
                    return;
                }
            }
        }
        #endregion
    }
}
