/*
 * Builds the state behind the application's main window. The constructor fills MEF imports, points
 * the database configuration at the stored path and starts watching network address changes, which
 * are republished as connection status. When MEF reports its imports satisfied, compliance is
 * initialized, the user is logged in, imported resources and services are loaded, the instrument
 * controller is started and navigation views are registered. Event-aggregator subscriptions made
 * in InitializeEvents drive the bound properties (logged on, assay running, selected tab, service
 * required, automation mode), and Dispose removes them along with the network handler.
 */
#region using statements

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Shell.Properties;
using MIRONO.Presentation.Shell.View;
using EventAggregator = Microsoft.Practices.Prism.Events.EventAggregator;
using ThreadOption = Microsoft.Practices.Prism.Events.ThreadOption;

#endregion

namespace MIRONO.Presentation.Shell.ViewModel
{
	/// <summary>
	/// Per-well calibration values, with a status, LED value, emission value and reference delta
	/// for each of the O2 and pH channels.
	/// </summary>
	public class CalibrationData
	{
		public string Well { get; set; }
		public string O2Status { get; set; }
		public int O2LedValue { get; set; }
		public int O2CalibrationEmissionValue { get; set; }
		public int O2InitialReferenceDeltaValue { get; set; }
		public string PhStatus { get; set; }
		public int PhLedValue { get; set; }
		public int PhCalibrationEmissionValue { get; set; }
		public int PhInitialReferenceDeltaValue { get; set; }
	}

	/// <summary>
	/// This class defines the "Shell" of application
	/// </summary>
	/// <remarks>Wave Client</remarks>
	public class ShellViewModel : ViewModelBase, IPartImportsSatisfiedNotification
	{
		/// <summary>
		/// Holds the first-usage dialog only while DisplayFirstUsageView is blocked in ShowDialog;
		/// it is null again once the dialog closes.
		/// </summary>
		private MIRONO.Presentation.Shell.View.FirstUsageWelcomeView welcomeView = null;
		#region Fields

		/// <summary>
		/// Backing field for ServiceProxy; filled by the import or, if still null, from the service
		/// locator on first read.
		/// </summary>
		private IXFEServiceProxy _serviceProxy;
		private int _selectedIndex = 0;
		/// <summary>
		/// Copied from XfeSettings only after a successful login in OnImportsSatisfied; until then
		/// it stays false, which makes IsLoggedOn return true.
		/// </summary>
		private bool _isRunningOnDevice = false;
		private bool _serviceIsRequired = false;
		private bool _isLoggedOn = false;
		private bool _isAssayRunning = false;
		/// <summary>
		/// Raw ImportMany collection; the LazyWidgets getter returns it sorted by metadata ID.
		/// </summary>
		private IEnumerable<Lazy<IWidget, IExportOrderMap>> _widgets;
		private IEnumerable<IXfeResource> _xfeResources;
		private IEnumerable<Lazy<IRootNavigation, IExportOrderMap>> _navigationViews;
		/// <summary>
		/// Cache for InitialSelection, set the first time a navigation export with ID "0" is found.
		/// </summary>
		private IRootNavigation _initialSelection;
        private bool _isBackButtonEnabled = true;

		#endregion

		#region Constructors

		/// <summary>
		/// SatisfyImports runs first so the imported members exist before anything else reads them.
		/// </summary>
		public ShellViewModel()
		{
			try
			{
				CompositionInitializer.SatisfyImports(this);
				// The stored path may be null or empty; the two branches below treat that
				// differently.
				string databasePath = ConfigurationService.Get<string>(ConfigurationSetting.LastCloneDatabasePath);
				
				// On the device the path is assigned without a File.Exists check, and a failure is
				// only traced, with no dialog.
				if (XfeSettings.IsRunningOnDevice)
				{
					try
					{
						// A UNC path that already starts with two backslashes is used as stored.
						// A null setting throws here, and the catch only logs it.
						if (databasePath.StartsWith(@"\\"))
							TraceHelper.WriteInfo("Constructor; Using network database path " + databasePath);

						CycloneDatabaseConfigurationService.PathToDatabaseFile = databasePath;
					}
					catch
					{
						TraceHelper.WriteError("Constructor; On controller and database file error at " + databasePath);
					}
				}
				else
				{
					// On the desktop an empty setting skips the database setup entirely, leaving
					// PathToDatabaseFile as it was.
					if (!string.IsNullOrEmpty(databasePath))
					{
						// A missing file produces a warning and leaves PathToDatabaseFile
						// unchanged, so the user must choose a location in Options.
						if (!System.IO.File.Exists(databasePath))
						{
							TraceHelper.WriteError("Constructor; No database file found at " + databasePath);
							DialogService.ShowWarning("Database", "The database file cannot be found. Please select the database location in Options.", "Ok");
						}
						else
						{
							try
							{
								CycloneDatabaseConfigurationService.PathToDatabaseFile = databasePath;
							}
							catch
							{
								TraceHelper.WriteError("Constructor; Database file error at " + databasePath);
								DialogService.ShowWarning("Error Database", "The database file has an error. Please select a new database location.", "Ok");
							}
						}
					}
				}
				// The field already starts false, so this setter returns early and raises no
				// PropertyChanged.
				ServiceRequired = false; 
      
			}
			catch (Exception ex)
			{

				// Any other constructor failure is shown to the user, but construction still
				// completes.
				MIRONO.Infrastructure.Diagnostics.ExceptionHelper.ShowException(ex);
			}
            
            // Called outside the try block, so the network handler is attached even when the setup
            // above failed.
            RegisterForNetworkConnectionEvents();
        }


        private void RegisterForNetworkConnectionEvents()
        {            
            // NetworkChange is static, so this subscription keeps the view model reachable until
            // Dispose detaches it.
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            // The network counts as up only if an Ethernet adapter whose name contains "Local Area
            // Connection" is Up. For example, an active Wi-Fi adapter with a disconnected cable
            // publishes false. Every address change republishes the state, even when it has not
            // changed.
            if (NetworkInterface.GetAllNetworkInterfaces().Any(adapter => adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet && adapter.Name.Contains("Local Area Connection") && adapter.OperationalStatus == OperationalStatus.Up))
            {
                EventAggregator.GetEvent<NetworkConnectionChangeEvent>().Publish(true);

                TraceHelper.WriteInfo("NetworkChange_NetworkAddressChanged; Network Up: A Local Area Connection is Connected");
            }
            else
            {
                EventAggregator.GetEvent<NetworkConnectionChangeEvent>().Publish(false);

                TraceHelper.WriteInfo("NetworkChange_NetworkAddressChanged; Network Down: No Local Area Connection is Connected");
            }
        }
        ///<summary>
        ///Checks for abandoned run files in the background and tries to recover them
        ///</summary>
        public void RecoverFiles()
        {
            // The worker is local and has no completion handler, so the caller gets no result back
            // and RecoverFiles returns at once.
            BackgroundWorker recoveryWorker = new BackgroundWorker();
            recoveryWorker.DoWork += new DoWorkEventHandler(RecoverFilesBackground);
            recoveryWorker.RunWorkerAsync();
        }

        #endregion

        #region Imports

        [Import]
		protected IXFEServiceProxy ServiceProxy
		{
			get
			{
				// The ?? assignment caches the located instance, so the locator is queried once at
				// most while the field stays non-null.
				return _serviceProxy ?? (_serviceProxy = CommonServiceLocator.ServiceLocator.Current.GetInstance<IXFEServiceProxy>());
			}
			set
			{
				_serviceProxy = value;
			}
		}

		/// <summary>
		/// Gets or sets the InstrumentService
		/// </summary>
		[Import]
		private IXFEServiceProxy InstrumentController { get; set; }

		/// <summary>
		/// Gets or sets the FileManager service
		/// </summary>
		[Import]
		public IXfeFileManager FileManager { get; set; }

		/// <summary>
		/// Gets or sets the UpdateService
		/// </summary>
		[Import]
		public IXfeUpdateService UpdateService { get; set; }

		#endregion

		#region Methods

		/// <summary>
		/// Does nothing when there is no proxy or no instrument connection;
		/// RestoresInstrumentStatusLED below uses the same guards to undo this.
		/// </summary>
		private void InstrumentStatusAmberLED_ON()
		{
			if (ServiceProxy == null)
				return;

			if (!ServiceProxy.IsConnectedToInstrument)
				return;

			ServiceProxy.SetInstrumentStatusLEDToAmber(true);
		}

		/// <summary>
		/// Passes true to RestoreInstrumentStatusLED after the same null and connection checks as
		/// InstrumentStatusAmberLED_ON.
		/// </summary>
		private void RestoresInstrumentStatusLED()
		{
			if (ServiceProxy == null)
				return;

			if (!ServiceProxy.IsConnectedToInstrument)
				return;

			ServiceProxy.RestoreInstrumentStatusLED(true);

		}


		/// <summary>
		/// Runs on the BackgroundWorker thread. Because &amp;&amp; evaluates left to right, the
		/// abandoned-file check runs on the desktop too, but any files it finds are ignored there.
		/// </summary>
		private void RecoverFilesBackground(object sender, DoWorkEventArgs e)
		{
			if (FileManager.CheckForAbandonedRunFiles(out List<string> files) && XfeSettings.IsRunningOnDevice)
			{
				//This is where any error corrections are run
				DialogService.ShowWarning("Abandoned Files", "We have detected abandoned runtime files.  We will attempt to recover any available data.", "Ok");
				// A false result means not every file was recovered, and a second warning reports
				// that they were renamed.
				if (!FileManager.RecoverRunfiles(files, false))
				{
					DialogService.ShowWarning("Abandoned Files", "We were not able to recover all your files, these files have been renamed.", "OK");
				}
			}
		}

		#endregion


		#region Properties


		/// <summary>
		/// Gets or sets the selected tab index
		/// </summary>
		public int SelectedIndex
		{
			get
			{
				return _selectedIndex;
			}
			set
			{
				// This equality guard, repeated in the setters below, skips PropertyChanged when
				// the value is unchanged, so bindings are not refreshed needlessly.
				if (_selectedIndex == value)
					return;

				_selectedIndex = value;

				RaisePropertyChanged(() => SelectedIndex);
			}
		}

		/// <summary>
		/// Gets or sets whether the assembly is running on the device
		/// </summary>
		public bool IsRunningOnDevice
		{
			get
			{
				return _isRunningOnDevice;
			}
			set
			{
				if (_isRunningOnDevice == value)
					return;

				_isRunningOnDevice = value;

				RaisePropertyChanged(() => IsRunningOnDevice);
			}
		}

		/// <summary>
		/// Gets or sets whether the service is required
		/// </summary>
		public bool ServiceRequired
		{
			get
			{
				return _serviceIsRequired;
			}
			set
			{
				if (_serviceIsRequired == value)
					return;

				_serviceIsRequired = value;

				RaisePropertyChanged(() => ServiceRequired);
			}
		}

		/// <summary>
		/// Gets a value indicating whether the host system is awaiting a request from an external system when performing an automated test
		/// </summary>
		/// <value>
		///   <c>true</c> if [awaiting host system request when performing automated test]; otherwise, <c>false</c>.
		/// </value>
		public bool AutomationMode
		{
			get
			{
				// Has no backing field; bindings learn of a change only when OnSystemStatusChanged
				// raises PropertyChanged for it.
				return AutomationService.IsRunning;
			}
		}

		/// <summary>
		/// Get or sets if a user is correctly logged into the application
		/// </summary>
		/// <value>
		///   <c>true</c> if [logged on]; otherwise, <c>false</c>.
		/// </value>
		public bool IsLoggedOn
		{
			get
			{
				// True if the flag is set, the app is not on the device, or UserManager reports a
				// login. On the desktop it is therefore always true, whatever login events arrive.
				// A change inside UserManager alone raises no notification.
				return _isLoggedOn || !IsRunningOnDevice || UserManager.IsLoggedIn;
			}
			set
			{
				if (_isLoggedOn == value)
					return;

				_isLoggedOn = value;

				RaisePropertyChanged(() => IsLoggedOn);
			}
		}

		public bool IsAssayRunning
		{
			get { return _isAssayRunning; }
			set
			{
				// Unlike the setters above, this one has no equality check and notifies on every
				// assignment.
				_isAssayRunning = value;
				this.RaisePropertyChanged(() => this.IsAssayRunning);
			}
		}

        public bool IsBackButtonEnabled
        {
            get { return _isBackButtonEnabled; }
            set
            {
                // Notifies on every assignment, even when the value is unchanged.
                _isBackButtonEnabled = value;
                this.RaisePropertyChanged(() => this.IsBackButtonEnabled);
            }
        }

        [ImportMany(typeof(IXfeResource))]
		public IEnumerable<IXfeResource> XfeResources
		{
			get { return _xfeResources; }
			set { _xfeResources = value; }
		}

		[ImportMany(typeof(IXfeService))]
		public IEnumerable<IXfeService> XfeServices { get; set; }

		public IEnumerable<IWidget> Widgets
		{
			get
			{
				// Each read builds a new list and forces every Lazy value, which creates each
				// widget on first access in ID order.
				return LazyWidgets.Select(lazy => lazy.Value).ToList();
			}
		}

		[ImportMany(typeof(IWidget))]
		public IEnumerable<Lazy<IWidget, IExportOrderMap>> LazyWidgets
		{
			get
			{
				// Sorted by metadata ID on every read. If the ID is a string, as the comparison
				// with "0" in InitialSelection suggests, "10" sorts before "2".
				return _widgets.OrderBy(s => s.Metadata.ID).ToList();
			}
			set { _widgets = value; }
		}

		/// <summary>
		/// Gets the title for the window by appending the version number to the <see cref="XFE.Presentation.Shell.Properties.Resources.ShellViewModel_Title" />
		/// </summary>
		public string Title
		{
			get
			{
				var info = FileVersionInfo.GetVersionInfo((Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).Location);
				string baseTitle = "";

                //Show the type of WAVE Instrument type in the Tile bar to make it simple for help desk
                if (ServiceProxy != null && ServiceProxy.CurrentInstrument != null)
                {
                    // Both the ProE and ProEMirror types map to the Pro title, and both the Flex
                    // and FlexMirror types map to the Flex title.
                    if (this.ServiceProxy.CurrentInstrumentType == InstrumentTypeID.ProEMirror ||
                        this.ServiceProxy.CurrentInstrumentType == InstrumentTypeID.ProE)
                    {
                        baseTitle = Resources.ShellViewModel_Title_XF_e__Controller_Pro;
                    }
                    else if (this.ServiceProxy.CurrentInstrumentType == InstrumentTypeID.Flex ||
                        this.ServiceProxy.CurrentInstrumentType == InstrumentTypeID.FlexMirror)
                    {
                        baseTitle = Resources.ShellViewModel_Title_XF_e__Controller_Flex;
                    }
                    else 
                    {
                        baseTitle = Resources.ShellViewModel_Title_XF_e__Controller;
                    }

                }
                // Off the device the desktop title is always used. On the device with no current
                // instrument, baseTitle stays empty and the result begins with a space, as in "
                // 2.6.1".
                string instrumentType = XfeSettings.IsRunningOnDevice ? baseTitle : Resources.ShellViewModel_Title_XF_e__Desktop;
				return string.Format("{0} {1}.{2}.{3}", instrumentType, info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
			}
		}

		#endregion

		#region Base class overrides


		protected override void InitializeEvents()
		{
			// With this flag Prism holds strong references to the handlers, so Dispose must
			// unsubscribe each one or this object stays alive.
			var keepSubscriberReferenceAlive = true;
			EventAggregator.GetEvent<LoginPresentationEvent>().Subscribe(OnLoginEvent, keepSubscriberReferenceAlive);
			EventAggregator.GetEvent<AssaySelectionChangeEvent>().Subscribe(OnAssaySelectionChanged, keepSubscriberReferenceAlive);
			EventAggregator.GetEvent<UpdateSaved>().Subscribe(OnUpdateSaved, keepSubscriberReferenceAlive);
			// PublisherThread runs these handlers on the publishing thread, so UI work inside them
			// has to marshal itself, as OnAssayExecutionInitiated does.
			EventAggregator.GetEvent<AssayExecutionInitiatedEvent>().Subscribe(OnAssayExecutionInitiated, ThreadOption.PublisherThread, keepSubscriberReferenceAlive);
			EventAggregator.GetEvent<AssayExecutionCompletedEvent>().Subscribe(OnAssayExecutionCompleted, ThreadOption.PublisherThread, keepSubscriberReferenceAlive);
			EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(OnClientAttentionRequestedEvent, ThreadOption.PublisherThread, keepSubscriberReferenceAlive);
			EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChanged, keepSubscriberReferenceAlive);

			base.InitializeEvents();
		}

		protected void OnAssayExecutionInitiated(string obj)
		{
			// When NeedInvoke is true, the same call is queued through BeginInvoke and this
			// invocation returns; the window change happens in the queued call.
			if (NeedInvoke)
			{
				BeginInvoke(() => OnAssayExecutionInitiated(obj));
				return;
			}

			// Reading Application.Current.MainWindow requires the UI thread, which is why the
			// marshaling check above comes first.
			Application.Current.MainWindow.WindowState = WindowState.Maximized;
			IsAssayRunning = true;

		}

		private void OnAssayExecutionCompleted(string obj)
		{
			// Clears only the flag; the window maximized in OnAssayExecutionInitiated is left as
			// it is.
			IsAssayRunning = false;
		}

		private void OnClientAttentionRequestedEvent(ClientAttentionRequestedEventArgs e)
		{
			if (e == null)
				return;

			// Only ServiceRequired requests are handled; any other request type leaves the flag as
			// it is.
			if (e.ClientAttentionRequest == ClientAttentionRequest.ServiceRequired)
			{
				// Both conditions must hold. A request with ShowCancel on the desktop, for
				// example, still clears the flag.
				if (e.ShowCancel && IsRunningOnDevice)
				{
					ServiceRequired = true;
				}
				else
				{
					ServiceRequired = false;
				}
			}
		}



		private void OnUpdateSaved(UpdateEventArgs obj)
		{
			// While a protocol is running the notification is dropped; nothing here prompts again
			// later.
			if (InstrumentController != null && this.InstrumentController.IsProtocolRunning == true)
				return;

			if (DialogService.Question("Update Available", "A software update for Wave is available. Would you like to run the update now?", "Yes", "No"))
			{
				UpdateService.RunUpdate();
			}
		}

		private void OnLoginEvent(LoginEvent loginEvent)
		{
			// Any event other than UserLogOn clears the flag, though IsLoggedOn still reads true
			// off the device.
			IsLoggedOn = loginEvent == LoginEvent.UserLogOn;
		}

		private void OnAssaySelectionChanged(AssaySelectionChangeEventArgs a)
		{
			SelectedIndex = a.TabIndex;
		}

		/// <summary>
		/// Mirrors every subscription in InitializeEvents. If one step throws, the remaining steps,
		/// base.Dispose included, are skipped and the exception goes to HandleException.
		/// </summary>
		public override void Dispose()
		{
			try
			{
				NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
				EventAggregator.GetEvent<LoginPresentationEvent>().Unsubscribe(OnLoginEvent);
				EventAggregator.GetEvent<AssayExecutionInitiatedEvent>().Unsubscribe(OnAssayExecutionInitiated);
				EventAggregator.GetEvent<AssayExecutionCompletedEvent>().Unsubscribe(OnAssayExecutionCompleted);
				EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Unsubscribe(OnClientAttentionRequestedEvent);
				EventAggregator.GetEvent<SystemStatusChangeEvent>().Unsubscribe(OnSystemStatusChanged);
				EventAggregator.GetEvent<AssaySelectionChangeEvent>().Unsubscribe(OnAssaySelectionChanged);
				EventAggregator.GetEvent<UpdateSaved>().Unsubscribe(OnUpdateSaved);

				if (this.InstrumentController != null)
				{
					// The imported controller is disposed here, so the shell ends its lifetime.
					this.InstrumentController.Dispose();
				}

				base.Dispose();
			}
			catch (Exception e)
			{
				ExceptionHelper.HandleException(e);
			}
		}

		private void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
		{
			// The two checks are independent, and each is tested on every status change.
			if (systemStatusChange.Status == SystemStatusChangeEventType.AutomationModeChange)
			{
				RaisePropertyChanged(() => AutomationMode);
			}

			if (systemStatusChange.Status == SystemStatusChangeEventType.MethodHasFinished)
			{
                // The first-use flag is cleared through the proxy before the dialog opens, so the
                // dialog is not queued again from this handler while it is showing.
                bool isFirstUse = ConfigurationService.Get<bool>(ConfigurationSetting.IsFirstUse);

                if(isFirstUse)
                {
                    // After the first time we finish the run we dont need to look at this for any other runs;
                    CommonServiceLocator.ServiceLocator.Current.GetInstance<MIRONO.Infrastructure.Interfaces.Services.IXFEServiceProxy>().SetFirstUseFlag(false);
				
                    // This gets displayed after conf finishes the first time using the instrument
                    DisplayFirstUsageView();
                                       
                }
                    
            }
		}

        private void DisplayFirstUsageView()
        {
            // Uses the same marshaling pattern as OnAssayExecutionInitiated; ShowDialog then
            // blocks the UI thread until the welcome view closes.
            if (NeedInvoke)
            {
                BeginInvoke(() => DisplayFirstUsageView());
                return;
            }

            welcomeView = new FirstUsageWelcomeView();
            welcomeView.ShowDialog();
            welcomeView = null;

        }

        /// <summary>
        /// Starts the controller only on the device, and only when the import supplied one.
        /// </summary>
        void StartService()
		{
			if (this.InstrumentController != null && IsRunningOnDevice)
			{
				this.InstrumentController.Start();
			}
		}
		#endregion

		#region Imports

		[ImportMany]
		public IEnumerable<Lazy<IRootNavigation, IExportOrderMap>> LazyNavigationViews
		{
			// Returns a new list sorted by metadata ID, the same way as LazyWidgets.
			get { return _navigationViews.OrderBy(s => s.Metadata.ID).ToList(); }
			set { _navigationViews = value; }
		}

		/// <summary>
		/// Adds nothing beyond the base behaviour.
		/// </summary>
		protected override void OnRegionManager()
		{
			base.OnRegionManager();

		}

		#endregion

		#region Properties

		private IEnumerable<IRootNavigation> NavigationViews
		{
			get
			{
				// Forces each Lazy value, creating the navigation views in ID order.
				return LazyNavigationViews.Select(lazy => lazy.Value).ToList();
			}
		}

		public IRootNavigation InitialSelection
		{
			get
			{
				if (_initialSelection == null)
				{
					// Searches the unsorted raw collection. If no export has ID "0", the cache
					// stays null and the search repeats on every read.
					var navMeta = _navigationViews.FirstOrDefault(s => s.Metadata.ID == "0");
					if (navMeta != null)
						_initialSelection = navMeta.Value;
				}
				return _initialSelection;
			}
		}


		#endregion

		#region Methods

		/// <summary>
		/// Compliance failures other than a configuration error are handled here and startup
		/// continues. When a user is already logged in, the whole login block is skipped:
		/// IsRunningOnDevice is not set, resources and services are not loaded and the controller
		/// is not started.
		/// </summary>
		public void OnImportsSatisfied()
		{
			try
			{
				try
				{
					CheckComplianceService();
				}
				catch (Exception ex)
				{
					ExceptionHelper.HandleException(ex);
				}

				

				// Login the User
				if (!UserManager.IsLoggedIn)
				{
					if (!UserManager.Login())
					{
						TraceHelper.WriteWarning("OnImportsSatisfied; User dismissed the login dialog.");
						// Shutdown returns to the caller, so execution carries on to the
						// navigation registration below.
						Application.Current.Shutdown();
					}
					else
					{
						// Verify access rights
						if (!SecurityService.CanDo(Permission.AccessApplication))
						{
							DialogService.ShowError("Compliance Configuration", "You are not authorized to access Wave. Please contact your system administrator for assistance.");
							// Ends the process at once with exit code 21, the same code
							// CheckComplianceService uses.
							System.Environment.Exit(21);
						}

						// Setup static bindings
						IsRunningOnDevice = XfeSettings.IsRunningOnDevice;

						// Resources load before services, and both finish before StartService
						// runs.
						foreach (var resource in XfeResources)
						{
							TraceHelper.WriteDebug("OnImportsSatisfied; Loading resource {0}", resource.GetType().ToString());
							resource.LoadResources();
						}

						foreach (var service in XfeServices)
						{
							TraceHelper.WriteDebug("OnImportsSatisfied; Loading Services {0}", service.GetType().ToString());
							service.Initialize();
						}
					
						// Start the FEServiceAgent
						StartService();
					}
				}

			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}

			// A separate try block, so navigation views are still registered when the login block
			// above throws.
			try
			{
				foreach (var view in NavigationViews)
				{
					// Only the view's type is registered; the Lazy instance is created just to
					// read that type, and the region builds its own view from it.
					RegionManager.RegisterViewWithRegion(Controls.Regions.NavigationRegion.ToString(), view.GetType());
				}

			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}

		private void CheckComplianceService()
		{
			try
			{
				// Only ComplianceConfigurationException ends the process here; any other exception
				// goes back to OnImportsSatisfied, which handles it and continues.
				ComplianceService.Initialize();
			}
			catch (ComplianceConfigurationException ex)
			{
				// The dialog service is resolved directly from the locator here instead of through
				// the DialogService member.
				CommonServiceLocator.ServiceLocator.Current.GetInstance<IDialogService>().ShowError(
						"Compliance Configuration", ex.Message);
				System.Environment.Exit(21);
			}
		}

		public void WhatsNew()
		{
			try
			{
				// The device and the desktop each read their own hide setting. The document file
				// must also exist, otherwise no dialog is launched.
				if (!ConfigurationService.Get<bool>(XfeSettings.IsRunningOnDevice ? ConfigurationSetting.HideWhatsNewOnDevice : ConfigurationSetting.HideWhatsNew)
						&& File.Exists(XfeSettings.WhatsNewDocument))
				{
					DialogService.LaunchDialogBackground<IWhatsNewView>(new WhatsNewViewModel());
				}
			}
			catch (Exception e)
			{
				ExceptionHelper.HandleException(e);
			}
		}
		#endregion
	}
}
