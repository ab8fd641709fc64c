/*
 * Hosts the main ribbon window and keeps its ribbon tabs in step with assay views reported over
 * the Prism event aggregator. Injection events add a design or analysis tab and select it, and
 * removal events drop a tab by index and return to the application menu. Selecting a tab activates
 * the view at the same index in the content region, so tab order and view order are assumed to
 * match. Closing runs a chain of guards that can cancel the close, Closed disposes and cleans up,
 * and a window-procedure hook filters move and restore commands and audits session locks.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.ComponentModel.Composition;
using System.Windows.Interop;
using Infragistics.Windows.Ribbon;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;
using CommonServiceLocator;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.RibbonComponents;
using MIRONO.Presentation.Shell.ViewModel;
using MIRONO.Infrastructure.Diagnostics;
using RibbonTabItem = MIRONO.Presentation.Controls.RibbonComponents.RibbonTabItem;

namespace MIRONO.Presentation.Shell
{
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class ApplicationShell : XamRibbonWindow
    {
        #region Fields

        private IEventAggregator _eventAggregator;
        private IXFEServiceProxy _serviceProxy;

        /// <summary>
        /// Resolved from the service locator on first access and then cached; the constructor uses
        /// it, so the locator must be configured before the shell is created.
        /// </summary>
        protected IEventAggregator EventAggregator
        {
            get { return _eventAggregator ?? (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>()); }
        }

        #endregion

        /// <summary>
        /// Created by the field initializer, so it exists before the constructor body sets it as
        /// DataContext and before any subscribed handler can touch it.
        /// </summary>
        private readonly ShellViewModel shellViewModel = new ShellViewModel();

        #region Methods

        #region Constructor and Event Registration

        /// <summary>
        /// MEF fills the [Import] properties only after this constructor returns, so nothing here
        /// may use them; the handlers subscribed below run later. The subscriptions pass no thread
        /// option, so each handler runs on whatever thread publishes its event.
        /// </summary>
        public ApplicationShell()
        {
            InitializeComponent();
            this.Loaded += ApplicationShell_Loaded;
            this.Closing += ApplicationShell_Closing;
            this.Closed += ApplicationShell_Closed;
            this.Unloaded += ApplicationShell_Unloaded;
            this.LocationChanged += ApplicationShell_LocationChanged;

            DataContext = shellViewModel;

            this.EventAggregator.GetEvent<AssayViewInjectedEvent>().Subscribe(OnAssayViewInjected);
            this.EventAggregator.GetEvent<AssayViewRemovedEvent>().Subscribe(OnAssayViewRemoved);
            this.EventAggregator.GetEvent<RuntimeViewRemovedEvent>().Subscribe(OnRuntimeViewRemoved);
            
            // Subscribe to the visualization update event from the analysis ribbon tabs; the shell bubbles it up with the tab's guid.
            this.EventAggregator.GetEvent<RibbonUpdateVisualizationEvent>().Subscribe(OnRibbonAnalysisVisualizationUpdate);
            this.EventAggregator.GetEvent<RibbonRequestNavigateHomeEvent>().Subscribe(OnRibbonHomeNavigationRequest);
            this.EventAggregator.GetEvent<RibbonRequestNavigateDiagnosticEvent>().Subscribe(OnRibbonDiagnosticNavigationRequest);
            this.EventAggregator.GetEvent<DisplayHelpEvent>().Subscribe(OnDisplayHelp);
        }

        private void ApplicationShell_Loaded(object sender, RoutedEventArgs e)
        {
            // Each startup step has its own try, so a failure in file recovery is reported and
            // What's New still runs.
            try
            {
                shellViewModel.RecoverFiles();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            try
            {
                shellViewModel.WhatsNew();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            // With the audit trail enabled, the update and content services are left unstarted and
            // only a trace line is written.
            if (ConfigurationService.Get<bool>(ConfigurationSetting.AuditTrailEnabled))
            {
                TraceHelper.WriteInfo("ApplicationShell_Loaded; Audit Trail Enabled. Update Service and Content Service are unavailable.");
            }
            else
            {
                UpdateService.Start();
                ContentService.Start();
            }
            // From here on, the application ends when its last window closes rather than when the
            // main window closes.
            Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
        }

        /// <summary>
        /// The int payload is ignored; every DisplayHelpEvent switches to the help tab.
        /// </summary>
        private void OnDisplayHelp(int eventArgs)
        {
            SwitchAppToHelpView();
        }

        /// <summary>
        /// Closes each owned window that is a popup widget whenever the shell moves, so no popup
        /// stays at its old position; other owned windows stay open.
        /// </summary>
        private void ApplicationShell_LocationChanged(object sender, EventArgs e)
        {
            // Walking from the last index down keeps the indices not yet visited valid if closing
            // a window drops it from OwnedWindows.
            for (int i = OwnedWindows.Count - 1; i >= 0; i--)
            {
                if (OwnedWindows[i] is IWidgetPopupWindow)
                {
                    OwnedWindows[i].Close();
                }
            }
        }

        private void ApplicationShell_Unloaded(object sender, RoutedEventArgs e)
        {
            TraceHelper.WriteInfo("ApplicationShell_Unloaded; Application Unloaded");
        }

        /// <summary>
        /// Runs only once Closing was not cancelled. It disposes the view model, closes every
        /// remaining application window, and then deletes the application's folder under the user
        /// temp path.
        /// </summary>
        private void ApplicationShell_Closed(object sender, EventArgs e)
        {
            shellViewModel.Dispose();
            
            foreach (var window in Application.Current.Windows)
            {
                ((Window)window).Close();
            }

            var oDirectoryToDelete = Path.Combine(Path.GetTempPath(), "Vortex");

            // The existence check avoids the DirectoryNotFoundException that Directory.Delete
            // throws for a missing folder; passing true also removes the folder's files and
            // subfolders.
            if (Directory.Exists(oDirectoryToDelete))
            {
                Directory.Delete(oDirectoryToDelete, true);
            }

            TraceHelper.WriteInfo("ApplicationShell_Closed; Application closed");
        }

        #endregion

        #region InstrumentStatusLED

        /// <summary>
        /// Uses the same lazy pattern as EventAggregator: when MEF has not set the value, the
        /// getter falls back to the service locator and caches the result.
        /// </summary>
        [Import]
        protected IXFEServiceProxy ServiceProxy
        {
            get
            {
                return _serviceProxy ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>());
            }
            set
            {
                _serviceProxy = value;
            }
        }

        private void InstrumentStatusAmberLED_ON()
        {
            if (null == ServiceProxy) return;

            if (!ServiceProxy.IsConnectedToInstrument) return;

            ServiceProxy.SetInstrumentStatusLEDToAmber(true);
        }

        private void RestoresInstrumentStatusLED()
        {
            if (null == ServiceProxy) return;

            if (!ServiceProxy.IsConnectedToInstrument) return;

            ServiceProxy.RestoreInstrumentStatusLED(true);
        }

        #endregion
        
        /// <summary>
        /// Decides whether the window may close; every path that sets e.Cancel keeps it open. An
        /// exception is handed to ExceptionHelper and leaves e.Cancel as it was at that point. For
        /// example, with a controller, no update running and two content views, the user sees the
        /// pending-changes question; with one view, the busy and tray guards run first.
        /// </summary>
        private void ApplicationShell_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Publish both the AuditTrail and AuditLog files for upload before the application closes.
                if (ConfigurationService.Get<bool>(ConfigurationSetting.AuditTrailEnabled))
                {
                    try
                    {
                        // AuditFilePath is concatenated with the file name without a separator, so
                        // the setting must end with one. Publishing runs before every check below,
                        // so it also happens when the close is later cancelled, and a failure here
                        // is only traced.
                        EventAggregator.GetEvent<CommitReadyEvent>().Publish(new CommitReadyEventArgs(ConfigurationService.Get<string>(ConfigurationSetting.AuditFilePath) + "AuditTrail.dat", "Uploaded by Wave on exit"));
                        EventAggregator.GetEvent<CommitReadyEvent>().Publish(new CommitReadyEventArgs(ConfigurationService.Get<string>(ConfigurationSetting.AuditFilePath) + "AuditLog.dat", "Uploaded by Wave on exit"));
                    }
                    catch (Exception commitException)
                    {
                        TraceHelper.WriteError("ApplicationShell_Closing; While uploading audit files: " + commitException.Message + ".");
                    }
                }

                // A non-null controller selects the instrument-aware branch. A running protocol
                // cancels the close outright, before the update or view checks are reached.
                if (null != InstrumentController)
                {
                    if (InstrumentController.IsProtocolRunning)
                    {
                        //the instrument is running and an assay hasn't completed yet. Cancel closing the app.
                        TraceHelper.WriteWarning("ApplicationShell_Closing; Attempt to close during assay execution is denied");
                        DialogService.ShowMessage("You cannot close the application while running an assay.  Please either wait for the assay to complete or cancel the assay before exiting the application.", "OK");
                        e.Cancel = true;
                        return;
                    }

                    // Note: If an update is running, the user cannot alter the state of the instrument, and the shell should not prompt the user to close the application, 
                    // as the system will close anyway when the update process completes. Standard UpdateStatus events are displayed while updates are running anyway.
                    if (null != UpdateService && UpdateService.UpdateRunning)
                    {
                        // No question is asked and e.Cancel stays false, so the window closes.
                        TraceHelper.WriteInfo("ApplicationShell_Closed; Application closing immediately for update.");
                        InstrumentController.Terminate(); // We must close the connection before the update runs.
                    }
                    else
                    {
                        // The count is read only when the region manager, its region collection
                        // and a CONTENT region all exist; otherwise it stays 0 and the single-view
                        // path below applies.
                        var contentViewCount = 0;

                        if (null != RegionManager)
                        {
                            if (RegionManager.Regions != null)
                            {
                                if (RegionManager.Regions.ContainsRegionWithName(Regions.CONTENT.ToString()))
                                {
                                    contentViewCount =
                                        RegionManager.Regions[Regions.CONTENT.ToString()].Views.Count();
                                }
                            }
                        }

                        // With 2 or more content views, the pending-changes question replaces the
                        // busy and tray guards; with 0 or 1 views, those guards run before the
                        // plain confirmation.
                        if (contentViewCount > 1)
                        {
                            if (!DialogService.WarningQuestion("Close Application", "Any pending changes will be lost, do you want to proceed?", "Yes", "No", true))
                            {
                                //The user -does not- want to close.
                                e.Cancel = true;
                            }
                            else
                            {
                                TraceHelper.WriteInfo("ApplicationShell_Closed; Application closing");
                                InstrumentController.Terminate();
                            }
                        }
                        else
                        {
                            // These guards return before any question is shown, and they are
                            // reached only when at most one content view is open.
                            if (InstrumentController.IsControllerBusy)
                            {
                                // Do not allow the user to close the application while the instrument controller is changing state
                                DialogService.ShowWarning("Close Application", "Cannot close the application. The Instrument Controller is busy.", "Ok");
                                e.Cancel = true;
                                return;
                            }
                            if (InstrumentController.IsTrayOpen)
                            {
                                // Do not allow the user to close the application while the tray is open
                                DialogService.ShowWarning("Close Application", "Please close the tray before closing the application.", "Ok");
                                e.Cancel = true;
                                return;                               
                            }

                            if (!DialogService.WarningQuestion("Close Application", "Are you sure you want to close the application?", "Yes", "No", true))
                            {
                                e.Cancel = true;
                            }
                            else
                            {
                                TraceHelper.WriteInfo("ApplicationShell_Closed; Application closing");
                                // Only this confirmation and the no-controller confirmation switch
                                // the amber LED off before closing.
                                ServiceProxy.SetInstrumentStatusLEDToAmber(false);

                                InstrumentController.Terminate();
                            }
                        }
                    }
                }
                else
                {
                    // Note: If an update is running, the user cannot alter the state of the instrument, and the shell should not prompt the user to close the application, 
                    // as the system will close anyway when the update process completes. Standard UpdateStatus events are displayed while updates are running anyway.
                    if (null != UpdateService && UpdateService.UpdateRunning)
                    {
                        // Without a controller, a running update closes the window at once;
                        // otherwise the unsaved-changes question alone decides.
                        TraceHelper.WriteInfo("ApplicationShell_Closed; Application closing immediately for update.");
                    }
                    else
                    {
                        if (!DialogService.WarningQuestion("Close Application", "Any unsaved changes will be lost, do you want to proceed?", "Yes", "No", true))
                        {
                            //The user -does not- want to close.
                            e.Cancel = true;
                        }
                        else
                        {
                            TraceHelper.WriteInfo("ApplicationShell_Closed; Application closing");

                            ServiceProxy.SetInstrumentStatusLEDToAmber(false);

                            InstrumentController?.Terminate();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion Constructor and Event Registration

        #region WaveRibbon

        /// <summary>
        /// On first load, the shell opens the application menu; with no assay tabs, the back button
        /// starts disabled.
        /// </summary>
        private void WaveRibbon_Loaded(object sender, RoutedEventArgs e)
        {
            SwitchAppToFileView();
            if (WaveRibbon.Tabs.Count == 0)
            {
                shellViewModel.IsBackButtonEnabled = false;
            }
        }

        #endregion WaveRibbon


        #region AnalysisView Methods


        /// <summary>
        /// Opens the ribbon's application menu and enables the back button only when assay tabs
        /// exist. Any exception is swallowed, so a failure leaves the menu and the button
        /// unchanged.
        /// </summary>
        private void SwitchAppToFileView()
        {
            try
            {
                WaveRibbon.ApplicationMenu2010.IsOpen = true;
                shellViewModel.IsBackButtonEnabled = (WaveRibbon.Tabs.Count > 0);
            }
            catch
            {
            }
        }
        #endregion AnalysisView Methods

        #region Event Handlers Called Via Data Binding and Event Aggregation

        /// <summary>
        /// Imported by MEF after construction, like the properties below; Closing treats a null
        /// InstrumentController as the case with no instrument.
        /// </summary>
        [Import]
        protected IXFEServiceProxy InstrumentController { get; set; }
        
        [Import]
        protected IDialogService DialogService { get; set; }
        
        [Import]
        protected IXfeUpdateService UpdateService { get; set; }

        [Import]
        protected IXfeContentService ContentService { get; set; }

        [Import]
        protected IXfeDriveListener DriveListener { get; set; }

        [Import]
        protected IXfeDriveManager DriveManager { get; set; }

        [Import]
        public IRegionManager RegionManager { get; set; }

        [Import]
        public IXfeComplianceService ComplianceService { get; set; }

        [Import]
        public ISecurityService SecurityService { get; set; }

        [Import]
        protected IConfigurationService ConfigurationService { get; set; }
        #endregion Event Handlers Called Via Data Binding and Event Aggregation

        private void OnAssayViewInjected(AssayViewInjectedArgs args)
        {
            // Events without a tab header are ignored entirely, and no tab is added for them.
            if (args.TabHeader == null)
            {
                return;
            }

            RibbonTabItem item;

            //If the attached view is a design type, treat it with the correct ribbon tab            
            if (args.TabType == RibbonTabType.Design || args.TabType == RibbonTabType.Save)
            {
                item = new DesignRibbonTabItem(args.TabGuid, args.TabHeader, args.TabType, args.AssayDate, args.AssayIcon);
            }
            else
            {
                // Every tab type other than Design and Save gets an analysis tab; if building it
                // throws, the error is reported and no tab is added.
                try
                {
                    item = new AnalysisRibbonTabItem(args.TabGuid, args.TabHeader, args.AssayDate, args.AssayIcon, args.DisplayAtmPressureFixToggle);
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                    return;
                }
            }
           
            WaveRibbon.Tabs.Add(item);
            
            shellViewModel.IsBackButtonEnabled = true;

            // The new tab is selected by guid, not by position; if several tabs share the guid,
            // each one is marked selected.
            foreach (var tab in WaveRibbon.Tabs)
            {
                if (((RibbonTabItem) tab).TabGuid == args.TabGuid) tab.IsSelected = true;
            }
        }

        /// <summary>
        /// ViewIndex is used directly as the ribbon tab index, so the two must match. An index
        /// outside 0..Count-1 makes RemoveAt throw ArgumentOutOfRangeException, which this handler
        /// does not catch.
        /// </summary>
        private void OnAssayViewRemoved(AssayViewRemovedEventArgs eventArgs)
        {
            TraceHelper.WriteInfo("OnAssayViewRemoved; Removing ribbon tab index {0}, from {1} tabs.", eventArgs.ViewIndex.ToString(), WaveRibbon.Tabs.Count.ToString());
            WaveRibbon.Tabs.RemoveAt(eventArgs.ViewIndex);

            //When switching to a run, just remove the ribbon tab and exit early.
            if (eventArgs.IsSwitchingToRun) return;

            // Reached only when not switching to a run; returns the user to the application menu,
            // and once the last tab is gone (Count 0) the back button is disabled.
            SwitchAppToFileView();

            shellViewModel.IsBackButtonEnabled = (WaveRibbon.Tabs.Count > 0);
        }

        /// <summary>
        /// The payload is ignored; a removed runtime view sends the user back to the application
        /// menu.
        /// </summary>
        private void OnRuntimeViewRemoved(Object obj)
        {
            SwitchAppToFileView();

            shellViewModel.IsBackButtonEnabled = (WaveRibbon.Tabs.Count > 0);
        }
        
        private void OnRibbonHomeNavigationRequest(Empty obj)
        {
            SwitchAppToFileView();
            shellViewModel.IsBackButtonEnabled = (WaveRibbon.Tabs.Count > 0);
        }

        /// <summary>
        /// Selects the diagnostic tab and then refreshes the back button from the tab count.
        /// </summary>
        private void OnRibbonDiagnosticNavigationRequest(Empty obj)
        {
            SwitchAppToDiagnosticView();
            shellViewModel.IsBackButtonEnabled = (WaveRibbon.Tabs.Count > 0);
        }

        /// <summary>
        /// Turns the ribbon tab index into that tab's guid and republishes the update as a list
        /// visualization update carrying the guid. For example, with 3 tabs, index 2 publishes with
        /// the third tab's guid, while index 3 only traces an error.
        /// </summary>
        private void OnRibbonAnalysisVisualizationUpdate(RibbonVisualizationUpdate eventArgs)
        {
            var tabIndex = eventArgs.RibbonTabItemIndex;
            var tabCount = WaveRibbon.Tabs.Count();

            TraceHelper.WriteInfo("OnRibbonAnalysisVisualizationUpdate; TabIndex = " + tabIndex + " count = " + tabCount);

            if (tabCount > tabIndex)
            {
                Guid tabGuid = ((AnalysisRibbonTabItem)WaveRibbon.Tabs[tabIndex]).TabGuid;
                var vizEventArgs = new ListVisualizationUpdate(eventArgs.VisualizationActionEventType, eventArgs.VisualizationItem, tabGuid);
                EventAggregator.GetEvent<ListVisualizationUpdateEvent>().Publish(vizEventArgs);
            }
            else
            {
                TraceHelper.WriteError("OnRibbonAnalysisVisualizationUpdate; Error TabIndex OnRibbonAnalysisVisualizationUpdate : TabIndex = " + tabIndex + " count = " + tabCount);
            }
        }

        // capture the selection event from the attached ribbon when a new selection from a run tab item is available
        private void WaveRibbon_RibbonTabItemSelected(object sender, Infragistics.Windows.Ribbon.Events.RibbonTabItemSelectedEventArgs e)
        {
            // When no new tab is given, sTabHeader stays null and the handler does nothing.
            string sTabHeader = null;

            if (e.NewSelectedRibbonTabItem != null)
            {
                sTabHeader = (string)e.NewSelectedRibbonTabItem.Header;
            }
                        
            if (sTabHeader != null)
            {
                // Only the first selected tab is examined, and its index counts only when its
                // header equals the new header. For example, selecting B among tabs A, B, C gives
                // 1 and activates the second content view.
                int iCorrespondingTabIndex = -1;

                //get the ribbon indicies, which should match the view indicies, so that an assay guid may be looked up.
                for (Int32 i = 0; i < WaveRibbon.Tabs.Count; i++)
                {
                    if (WaveRibbon.Tabs[i].IsSelected)
                    {
                        if ((string)WaveRibbon.Tabs[i].Header == sTabHeader)
                        {
                            iCorrespondingTabIndex = i;
                        }
                        break;
                    }
                }

                // Expects a CONTENT region; ElementAt picks the view at the same position as the
                // tab, and the count check skips activation when the region holds no views.
                if (iCorrespondingTabIndex > -1)
                {
                    var viewCollection = RegionManager.Regions[Regions.CONTENT.ToString()].Views;

                    if (RegionManager.Regions[Regions.CONTENT.ToString()].Views.Count() > 0)
                    {
                        RegionManager.Regions[Regions.CONTENT.ToString()].Activate(viewCollection.ElementAt(iCorrespondingTabIndex));
                    }
                }
            }
        }

        /// <summary>
        /// These constants name the window messages handled in WndProc: the system-command message
        /// and the session-change message. The WTS_ values are the session-change reasons carried
        /// in wParam.
        /// </summary>
        const int WM_SYSCOMMAND = 0x0112;

        const int WM_WTSSESSION_CHANGE = 0x02B1;
        
        const int WTS_CONSOLE_CONNECT = 0x1;
        const int WTS_CONSOLE_DISCONNECT = 0x2;
        const int WTS_REMOTE_CONNECT = 0x3;
        const int WTS_REMOTE_DISCONNECT = 0x4;
        const int WTS_SESSION_LOGON = 0x5;
        const int WTS_SESSION_LOGOFF = 0x6;
        const int WTS_SESSION_LOCK = 0x7;
        const int WTS_SESSION_UNLOCK = 0x8;
        const int WTS_SESSION_REMOTE_CONTROL = 0x9;

        const int SC_MOVE = 0xF010;

        // only maximized window
        const int SC_RESTORE = 0xF120;

        /// <summary>
        /// Hooks WndProc into the window's message processing once SourceInitialized reports that
        /// the native window handle exists.
        /// </summary>
        private void XamRibbonWindow_SourceInitialized(object sender, EventArgs e)
        {
            var source = new WindowInteropHelper(this);
            var hWndSource = HwndSource.FromHwnd(source.Handle);
            hWndSource.AddHook(WndProc);
        }

        /// <summary>
        /// Setting handled to true stops default processing. A move command is dropped while the
        /// view model reports an assay running on the device, and a restore command is dropped
        /// while maximized; every message returns zero.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_SYSCOMMAND: // move
                    // The low four bits of wParam are masked off before comparing; for example,
                    // 0xF012 masks to 0xF010, which is SC_MOVE.
                    var command = wParam.ToInt32() & 0xfff0;
                    if (command == SC_MOVE && shellViewModel.IsRunningOnDevice && shellViewModel.IsAssayRunning)
                    {
                        handled = true;
                        
                    }
                    else if (command == SC_RESTORE && WindowState == WindowState.Maximized)
                    {
                        handled = true;
                    }
                    break;

                case WM_WTSSESSION_CHANGE:
                {
                    int wParamInt = wParam.ToInt32();

                    // Lock and unlock add an audit trail entry when the compliance service
                    // supplies a provider. The connect, disconnect and remote-control reasons are
                    // only traced, and logon or logoff match no case.
                    switch (wParamInt)
                    {
                        case WTS_SESSION_LOCK:
                        {
                            TraceHelper.WriteInfo("WndProc; Session entered locked state");

                            var proivder = ComplianceService.Get<IProvideAuditTrail>();
                            proivder?.AddAuditTrailEntry("Session entered locked state", AppDomain.CurrentDomain.FriendlyName);

                            break;
                        }

                        case WTS_SESSION_UNLOCK:
                        {
                            TraceHelper.WriteInfo("WndProc; Session entered unlocked state");

                            var proivder = ComplianceService.Get<IProvideAuditTrail>();
                            proivder?.AddAuditTrailEntry("Session entered unlocked state", AppDomain.CurrentDomain.FriendlyName);

                            break;
                        }

                        case WTS_REMOTE_CONNECT:
                        {
                            TraceHelper.WriteInfo("WndProc; Session was connected to the remote terminal");
                            break;
                        }

                        case WTS_REMOTE_DISCONNECT:
                        {
                            TraceHelper.WriteInfo("WndProc; Session was disconnected from the remote terminal");
                            break;
                        }

                        case WTS_CONSOLE_CONNECT:
                        {
                            TraceHelper.WriteInfo("WndProc; Session was connected to the console");
                            break;
                        }

                        case WTS_CONSOLE_DISCONNECT:
                        {
                            TraceHelper.WriteInfo("WndProc; Session was disconnected from the console");
                            break;
                        }

                        case WTS_SESSION_REMOTE_CONTROL:
                        {
                            TraceHelper.WriteInfo("WndProc; Session remote control status has changed");
                            break;
                        }
                    }
                    break;
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Selects the item at a fixed position in the second ribbon; if that position does not
        /// exist, the exception is swallowed and the selection stays unchanged.
        /// </summary>
        public void SwitchAppToHelpView()
        {
            try
            {
                WaveRibbon2.SelectedTabItem = WaveRibbon2.Items[5];                
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works like SwitchAppToHelpView but uses a different fixed position in the second ribbon.
        /// </summary>
        public void SwitchAppToOptionsView()
        {
            try
            {
                WaveRibbon2.SelectedTabItem = WaveRibbon2.Items[6];
            }
            catch
            {
            }
        }

        /// <summary>
        /// When called off the UI thread, it re-invokes itself synchronously on the application
        /// dispatcher before touching the ribbon; exceptions are swallowed as in the other switch
        /// methods.
        /// </summary>
        public void SwitchAppToDiagnosticView()
        {
            try
            {
                if (!Application.Current.Dispatcher.CheckAccess())
                {
                    Application.Current.Dispatcher.Invoke((Action)SwitchAppToDiagnosticView);
                    return;
                }

                WaveRibbon2.SelectedTabItem = WaveRibbon2.Items[2];
            }
            catch
            {
            }
        }
    }
}
