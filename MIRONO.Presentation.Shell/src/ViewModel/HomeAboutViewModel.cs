/*
 * Drives a help/about screen that shows instrument, firmware, licence, service and update details
 * and offers commands that open help files, folders, links and test dialogs. Data arrives through
 * event-aggregator subscriptions: system status events fill the instrument fields and the
 * connection state, client-attention events set the service-due state, and update-saved events set
 * the pending update. Each handler ends by calling UpdateCommands so the bound commands re-query
 * their Can methods. Enabled combines connection, readiness, running tests and automation state,
 * and is re-raised whenever one of those changes. Dispose removes every subscription because all
 * of them hold strong references.
 */
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;
using CommonServiceLocator;
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Ionic.Zip;

using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;

using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.Barcode;


namespace MIRONO.Presentation.Shell.ViewModel
{
    /// <summary>
    /// Exported as one shared instance, so every importer gets the same view model and the same
    /// subscriptions.
    /// </summary>
    [Export( typeof( HomeAboutViewModel ) )]
    [PartCreationPolicy( CreationPolicy.Shared )]
    [ExportOrderMap("5")]
    public class HomeAboutViewModel : ViewModelBase, IDisposable, System.ComponentModel.Composition.IPartImportsSatisfiedNotification
    {
		/// <summary>
		/// Backing field for UpdatePending; only OnUpdateSavedEvent assigns it, copying it from
		/// UpdateService.
		/// </summary>
		private bool _updatepending;

        /// <summary>
        /// Feeds Enabled. It is true from construction when not on the device, and on the device it
        /// becomes true only at ProtocolExecutionCompleted; nothing here sets it back to false.
        /// </summary>
        private bool _readyToBeUsed;

        [Import]
        public IAuditLogFileManager AuditLogManager { get; set; }

        /// <summary>
        /// Filled either by the import setter or lazily by the getter. OnSystemStatusChanged reads
        /// this field directly, so the locator fallback does not apply there.
        /// </summary>
        private IXFEServiceProxy _serviceProxy;

        [Import]
        protected IXFEServiceProxy ServiceProxy
        {
            get
            {
                // When the import has not set the field, the getter resolves the proxy from the
                // service locator once and caches it for later reads.
                if (_serviceProxy == null)
                {
                    _serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>();
                }

                return _serviceProxy;
            }

            set
            {
                _serviceProxy = value;
            }
        }

        [Import]
        public IXfeMetricsLogService MetricsLogService { get; set; }

        /// <summary>
        /// Backing field for IsConnected; it is false on the device until ServicesStarted arrives.
        /// </summary>
        private bool _isConnected;

		private bool _hasTwoEO;

		/// <summary>
		/// Start as empty strings, so bound text shows nothing until ServicesStarted fills them.
		/// </summary>
		private string _updateCandidateVersion = "";
		private string _mainBoardFirmware = "";
		private string _eoBoard1Firmware = "";
		private string _eoBoard2Firmware = "";
		private string _instrumentSerial = "";
		private string _modelNumber = "";
		private string _pic24Revision = "";
		private bool _isNucleus = false;

        /// <summary>
        /// Builds all nine commands first, because the status subscription and property setters
        /// below may call UpdateCommands, which reads five of them.
        /// </summary>
        public HomeAboutViewModel()
        {
            ShowServiceLogCommand = new RelayCommand( ExecuteShowServiceLogCommand, CanShowServiceLog );
			showZipFilesCommand = new RelayCommand( OnShowZipFiles, CanShowZipFiles );
			ShowPdfCommand = new RelayCommand( ExecuteShowPdf, CanShowPdf );
            RequestNavigationCommand = new RelayCommand( ExecuteRequestNavigation, CanRequestNavigation );
            OpenEventViewerCommand = new RelayCommand( ExecuteOpenEventViewer, CanOpenEventViewer );
            OpenLocalFolderCommand = new RelayCommand( ExecuteOpenLocalFolder, CanOpenLocalFolder );
            RunTestAssayCommand = new RelayCommand(ExecuteRunTestAssay, CanRunTestAssay);
            UpdateApplicationCommand = new RelayCommand(ExecuteUpdateApplicationCommand, CanUpdateApplication);
			TestBarcodeWandCommand = new RelayCommand(TestBarcodeWand, CanTestBarcodeWand);

            Name = "Help";
            Icon = "XFEINSTRUMENT_ICON";

            // The backing field already starts false and the setter returns early on an equal
            // value, so this raises no change notification.
            ServiceRequired = false;

			// Passing true keeps a strong reference to this handler, so it is removed explicitly
			// in Dispose.
			EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe( OnSystemStatusChanged, true );

            IsConnected = false;

            // Off the device there is no instrument connection to wait for, so the view starts
            // connected and ready.
            if (!XfeSettings.IsRunningOnDevice)
            {
                IsConnected = true;
                _readyToBeUsed = true;
            }
        }

        public void OnImportsSatisfied()
        {

        }

		/// <summary>
		/// Re-reads the version resource on each access. On any failure it logs through
		/// ExceptionHelper and returns null, and the getters below dereference the result directly.
		/// </summary>
		private FileVersionInfo VersionInfo
		{
			get
			{
				FileVersionInfo result = null;
				try
				{
					// Falls back to the calling assembly when no entry assembly is available.
					var entry = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetCallingAssembly();
					result = FileVersionInfo.GetVersionInfo( entry.Location );
				}
				catch ( Exception ex )
				{
					ExceptionHelper.HandleException( ex );
				}

				return result;
			}
		}

		/// <summary>
		/// Raises a change only when the value actually differs, unlike most setters in this class.
		/// </summary>
		public bool UpdatePending
		{
			get { return _updatepending; }
			set
			{
				if ( value != _updatepending )
				{
					_updatepending = value;
					RaisePropertyChanged( () => UpdatePending );
				}
			}
		}

        /// <summary>
        /// Always raises both IsConnected and Enabled, even when the value is unchanged, because
        /// Enabled is computed from it.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                _isConnected = value;
                RaisePropertyChanged( () => IsConnected );
                RaisePropertyChanged( () => Enabled );
            }
        }

		/// <summary>
		/// True only on the device and only for the NUC24 and NUC24_Hydrate types. It uses the
		/// ServiceProxy property, so it can resolve the proxy through the locator.
		/// </summary>
		public bool DisplayTestBarcodeWand
		{
			get
			{
				if ( XfeSettings.IsRunningOnDevice )
				{
					if ( ( ServiceProxy.CurrentInstrumentType == InstrumentTypeID.NUC24 ) ||
						( ServiceProxy.CurrentInstrumentType == InstrumentTypeID.NUC24_Hydrate ) )
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Information used to represent software version (Persistence and Graph)
		/// </summary>
		public string UpdateCandidateVersion
		{
			get { return _updateCandidateVersion; }
			set
			{
				_updateCandidateVersion = value;
				RaisePropertyChanged( () => UpdateCandidateVersion );
			}
		}

		/// <summary>
		/// Information used to represent software version (Persistence and Graph)
		/// </summary>
		public string Version
		{
			// Reads ProductVersion from the entry assembly's file version resource on every
			// binding read.
			get { return VersionInfo.ProductVersion; }
		}

		/// <summary>
		/// Information used to represent firmware version (MainBoard)
		/// </summary>
		public string MainBoard
        {
            get { return _mainBoardFirmware; }
            set
            {
                _mainBoardFirmware = value;
                RaisePropertyChanged(() => MainBoard);
            }
        }

		/// <summary>
		/// Information used to represent firmware version (EOBoard 1)
		/// </summary>
		public string EO1
        {
            get { return _eoBoard1Firmware; }
            set
            {
                _eoBoard1Firmware = value;
                RaisePropertyChanged(() => EO1);
            }
        }

		/// <summary>
		/// Information used to represent firmware version (EOBoard 2)
		/// </summary>
		public string EO2
		{
			get { return _eoBoard2Firmware; }
			set
			{
				_eoBoard2Firmware = value;
				RaisePropertyChanged( () => EO2 );
			}
		}

		/// <summary>
		/// Information used to represent instrument serial number
		/// </summary>
		public string InstrumentSerial
        {
            get { return _instrumentSerial; }
            set
            {
                _instrumentSerial = value;
                RaisePropertyChanged(() => InstrumentSerial);
            }
        }

		public string ModelNumber
        {
            get { return _modelNumber; }
            set
            {
                _modelNumber = value;
                RaisePropertyChanged(() => ModelNumber);
            }
        }

        /// <summary>
        /// Set only to true by OnSystemStatusChanged when a second EO board is reported; it is
        /// never reset here.
        /// </summary>
        public bool HasTwoEO
        {
            get { return _hasTwoEO; }
            set
            {
                _hasTwoEO = value;
                RaisePropertyChanged(() => HasTwoEO);
            }
        }

		public bool IsNucleus
		{
			get { return _isNucleus; }
			set
			{
				_isNucleus = value;
				RaisePropertyChanged( () => IsNucleus );
			}
		}

		public string Pic24Revision
		{
			get { return _pic24Revision; }
			set
			{
				_pic24Revision = value;
				RaisePropertyChanged( () => Pic24Revision );
			}
		}

		/// <summary>
		/// Brings back the running mode for the application.
		/// </summary>
		/// <example> If the software is running on the device the running mode would be true. If the software is running on a desktop machine
		/// The running mode would be false.</example>
		public bool IsRunningOnDevice
		{
			get
			{
				return XfeSettings.IsRunningOnDevice;
			}
		}

		public string ServiceNotificationDelay
		{
			get
			{
				// The cast applies to TotalDays before dividing, and integer division drops
				// partial months. For example, 95.7 days becomes 95, and 95 / 30 gives "3".
				int months = (int)MetricsLogService.TimeSinceLastService.TotalDays / 30;
				return months.ToString();
			}
		}

        public ILicense ComplianceLicense
        {
            get
            {
                return GetLicenseForProduct(ComplianceService.LicensedProductName);
            }
        }

        public ILicense DiscoveryLicense
        {
            get
            {
                return GetLicenseForProduct(AutomationService.LicensedProductName);
            }
        }

        public string ComplianceLicenseStatus
        {
            get
            {
                return GetLicenseStatus(ComplianceLicense);
            }
        }

        public string DiscoveryLicenseStatus
        {
            get
            {
                return GetLicenseStatus(DiscoveryLicense);
            }
        }

        public string DiscoveryLicenseName
        {
            get
            {
                return "XF Discovery License";
            }
        }

        /// <summary>
        /// Maps a licence to display text. A null licence gives "Not Enabled", IsLicensed takes
        /// precedence over IsDemo, and a licence that is neither also gives "Not Enabled".
        /// </summary>
        private string GetLicenseStatus(ILicense il)
        {
            if (il == null)
            {
                return "Not Enabled";
            }

            if (il.IsLicensed)
            {
                return "Enabled";
            } else if (il.IsDemo)
            {
                return "Demo";
            }
            else
            {
                return "Not Enabled";
            }
        }

        /// <summary>
        /// Indicates whether the service requires service
        /// Set by OnClientAttentionRequestedEvent if the ShowCancel is set to true in the e
        /// packet. LastServiceDate is set here as well. 
        /// </summary>
        private bool _serviceIsRequired = false;
        /// <summary>
        /// Changed by OnClientAttentionRequestedEvent. The setter ignores an equal value, so the
        /// text below is rebuilt only on a false-to-true change.
        /// </summary>
        public bool ServiceRequired
        {
            get { return _serviceIsRequired; }
            set
            {
                if (_serviceIsRequired == value)
                {
                    return;
                }

                _serviceIsRequired = value;

                RaisePropertyChanged(() => ServiceRequired);

                // Switching back to false leaves the previous ServiceRequiredText in place.
                if (_serviceIsRequired)
                {
                    ServiceRequiredText = "It has been " + ServiceNotificationDelay + " months since the last service.";
                }
            }
        }

        private string _serviceRequiredText;
        public string ServiceRequiredText
        {
            get { return _serviceRequiredText; }
            set
            {
                _serviceRequiredText = value;
                RaisePropertyChanged(() => ServiceRequiredText);
            }
        }

        /// <summary>
        /// Main WPF info for the view
        /// </summary>
        public string ProductTitle { get { return VersionInfo.ProductName; } }
		/// <summary>
		/// ProductTitle and Product both return the same ProductName value.
		/// </summary>
		public string Product { get { return VersionInfo.ProductName; } }
		private string _lastServiceDate;
        public string LastServiceDate
		{
			get { return _lastServiceDate; }
			set
			{
				if (_lastServiceDate != value)
				{
					_lastServiceDate = value;
					RaisePropertyChanged( () => LastServiceDate );
				}
			}
		}

		/// <summary>
		/// Recomputed through XfeHelper on every read; no value is cached.
		/// </summary>
		public string MACAddress { get { return XfeHelper.GetActiveConnectionMACAddress(); } }

		public string Copyright { get { return VersionInfo.LegalCopyright; } }
		public string Company { get { return VersionInfo.CompanyName; } }
		/// <summary>
		/// Each read creates a new AboutViewModel instance.
		/// </summary>
		public AboutViewModel AboutPage { get { return new AboutViewModel(); } }

        /// <summary>
        /// A second import of the same proxy interface as ServiceProxy, with no locator fallback.
        /// The command checks use this one and test it for null.
        /// </summary>
        [Import]
        protected IXFEServiceProxy InstrumentController { get; set; }

        [Import]
        public IXfeUpdateService UpdateService { get; set; }

        /// <summary>
        /// Used to notify ViewModel to update its commands.
        /// </summary>
        protected override void InitializeEvents()
        {
            base.InitializeEvents();

			// get notified when connected or not connected
			var keepSubscriberReferenceAlive = true;
			// Every subscription below keeps a strong reference, so each one has a matching
			// Unsubscribe in Dispose. OnConnected and OnSystemStatusChanged both listen to
			// SystemStatusChangeEvent.
			this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe( OnConnected, keepSubscriberReferenceAlive );
			// Background-thread handlers call UpdateCommands off the UI thread.
			this.EventAggregator.GetEvent<AssayExecutionCompletedEvent>().Subscribe( OnAssayExecutionCompleted, ThreadOption.BackgroundThread, keepSubscriberReferenceAlive );
			this.EventAggregator.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe( OnProtocolItemChangeEvent, ThreadOption.BackgroundThread, keepSubscriberReferenceAlive );
			this.EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe( OnClientAttentionRequestedEvent, ThreadOption.BackgroundThread, keepSubscriberReferenceAlive );
			this.EventAggregator.GetEvent<UpdateSaved>().Subscribe(OnUpdateSavedEvent, keepSubscriberReferenceAlive);
			// Subscribe on the UI thread only.
			this.EventAggregator.GetEvent<TestStatusChangedEventBackground>().Subscribe(OnTestStatusChange, ThreadOption.UIThread, keepSubscriberReferenceAlive);
		}

		/// <summary>
		/// Removes the seven handlers added here and in the constructor. If one Unsubscribe throws,
		/// the remaining ones and base.Dispose are skipped, and the exception is only logged.
		/// </summary>
		public override void Dispose()
		{
			try
			{
				this.EventAggregator.GetEvent<AssayExecutionCompletedEvent>().Unsubscribe( OnAssayExecutionCompleted );
				this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Unsubscribe(OnConnected);
				this.EventAggregator.GetEvent<ProtocolItemChangeEvent_BG>().Unsubscribe(OnProtocolItemChangeEvent);
				this.EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Unsubscribe(OnClientAttentionRequestedEvent);
				this.EventAggregator.GetEvent<UpdateSaved>().Unsubscribe(OnUpdateSavedEvent);
				this.EventAggregator.GetEvent<TestStatusChangedEventBackground>().Unsubscribe(OnTestStatusChange);
				this.EventAggregator.GetEvent<SystemStatusChangeEvent>().Unsubscribe(OnSystemStatusChanged);

				base.Dispose();
			}
			catch ( Exception ex )
			{
				ExceptionHelper.HandleException( ex );
			}
		}

		/// <summary>
		/// Re-raises Icon and Enabled only for Connected, but refreshes the commands for every
		/// status.
		/// </summary>
		private void OnConnected( SystemStatusChange systemStatusChange )
		{
			if ( systemStatusChange.Status == SystemStatusChangeEventType.Connected )
			{
				RaisePropertyChanged( () => Icon );
				RaisePropertyChanged( () => Enabled );
			}
			UpdateCommands();
		}

		private void OnProtocolItemChangeEvent( ProtocolItemChange obj )
		{
			UpdateCommands();
		}

		private void OnAssayExecutionCompleted( string assayName )
		{
			UpdateCommands();
		}

		/// <summary>
		/// Handles the event that is raised when a client attention request event is raised. In this implementation the
		/// event is intended to show the user the service notification page when service is due. The way we recognize if
		/// we need to show the message is to look to the showCancel property in the packet. This allows us to use the 
		/// code with all the published instances of the ClientAttentionRequestedEvent_BG.
		/// </summary>
		/// <param name="e">The packet containing the application information. Subject to being populated.</param>
		private void OnClientAttentionRequestedEvent( ClientAttentionRequestedEventArgs e )
		{
			// A null argument returns before UpdateCommands; every non-null request refreshes the
			// commands, whatever its type.
			if (e == null)
			{
				return;
			}

			// Only ServiceRequired requests change the service state. The service date is
			// refreshed whatever ShowCancel says, and ServiceRequired is set only when running on
			// the device.
			if ( e.ClientAttentionRequest == ClientAttentionRequest.ServiceRequired )
			{                
				//Show the service notification page if the cancel bar should be shown and if the software is running on 
				//the device. 
				if (e.ShowCancel && IsRunningOnDevice)
				{
					ServiceRequired = true;
					LastServiceDate = MetricsLogService.LastServiceDate.ToShortDateString();
				}
				else
				{
					ServiceRequired = false;

					LastServiceDate = MetricsLogService.LastServiceDate.ToShortDateString();

				}

			}

			UpdateCommands();
		}

		/// <summary>
		/// Handles the update saved event received from the Wave Controller.
		/// </summary>
		/// <param name="ae">Update event args</param>
		private void OnUpdateSavedEvent(UpdateEventArgs ae)
		{
			// Does nothing when either service is missing, and ignores updates in development
			// mode, so UpdatePending then keeps its previous value.
			if ( ( ConfigurationService == null ) || ( UpdateService == null ) )
			{
				return;
			}

			if ( ConfigurationService.Get<bool>( ConfigurationSetting.DevelopmentMode ) )
			{
				return;
			}

			// Copies the state from UpdateService before refreshing commands, because
			// CanUpdateApplication reads UpdateService.UpdatePending.
			UpdatePending = UpdateService.UpdatePending;
			UpdateCandidateVersion = UpdateService.UpdateCandidateVersion.ToString();

			UpdateCommands();
		}


		/// <summary>
		/// Used to inform view that commands they may need to call RaiseCanExecuteChanged method.
		/// </summary>
		public override void UpdateCommands()
        {
            // Re-queries five of the nine commands. ShowPdf, RequestNavigation, OpenEventViewer
            // and OpenLocalFolder are not touched here. Errors are logged and not rethrown.
            try
            {
                RunTestAssayCommand.OnCanExecuteChanged();
				ShowZipFilesCommand.OnCanExecuteChanged();
                UpdateApplicationCommand.OnCanExecuteChanged();
                ShowServiceLogCommand.OnCanExecuteChanged();
				TestBarcodeWandCommand.OnCanExecuteChanged();

                base.UpdateCommands();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

		private readonly RelayCommand showZipFilesCommand;
		public RelayCommand ShowZipFilesCommand
		{
			get { return showZipFilesCommand; }
		}

        public RelayCommand UpdateApplicationCommand { get; private set; }

        /// <summary>
        /// The checks run in order: development mode, a missing update service or no pending
        /// update, missing permission, and then a protocol running on the device. Unlike the other
        /// commands, a null SecurityService does not block this one.
        /// </summary>
        public bool CanUpdateApplication( object arg )
        {
            if ( ConfigurationService.Get<bool>( ConfigurationSetting.DevelopmentMode ) ||
                 (UpdateService == null) || (!UpdateService.UpdatePending) )
            {
                return false;
            }

            if ( SecurityService != null && !SecurityService.CanDo( Permission.UpdateApplication ) )
            {
                return false;
            }

            if ( XfeSettings.IsRunningOnDevice &&
                  InstrumentController != null &&
                  InstrumentController.IsProtocolRunning )
            {
                return false;
            }

            return true;
        }

        public void ExecuteUpdateApplicationCommand( object arg )
        {
			// The extra reboot sentence is added to the prompt only when running on the device.
			string optionalText = XfeSettings.IsRunningOnDevice ? "Your XFe Analyzer Controller will need to be rebooted following the update." : "";
			try
            {
                // RunUpdate is called only when the question dialog returns true for the "Yes"
                // choice.
                if (DialogService.Question("Wave Update Available",
                    string.Format( "Update Wave to version {0}? Wave will exit immediately. {1}", UpdateService.UpdateCandidateVersion, optionalText ), "Yes", "No" ))
                {
                    UpdateService.RunUpdate();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

		public RelayCommand ShowServiceLogCommand { get; private set; }

        /// <summary>
        /// Enabled only when running on the device. No permission check applies.
        /// </summary>
        public bool CanShowServiceLog(object arg)
        {
            if (!XfeSettings.IsRunningOnDevice)
            {
                return false;
            }

            return true;
        }

        public void ExecuteShowServiceLogCommand(object arg)
        {
            try
            {
				// Any failure while building or publishing the request is logged rather than
				// shown.
				ClientAttentionRequestedEventArgs retData = null;
				// Publishes on the same event this class handles. The request type is
				// ShowServiceLog, not ServiceRequired, so OnClientAttentionRequestedEvent leaves
				// ServiceRequired as it is and only refreshes commands.
				retData = new ClientAttentionRequestedEventArgs(ClientAttentionRequest.ShowServiceLog, "Display the service Log.", false, false, null);
				EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(retData);
			}
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

		/// <summary>
		/// Gets or Sets the Command to execute TestBarcodeWandCommand For XFe96
		/// </summary>
		public RelayCommand TestBarcodeWandCommand { get; private set; }

		public bool CanTestBarcodeWand( object arg )
		{
			bool canExecute = false;
			try
			{
				// A null SecurityService yields false through the null-conditional and ?? false,
				// so the command stays disabled. The same pattern is used in the Can methods
				// below.
				if ( SecurityService?.CanDo( Permission.LaunchTestBarcodeWand ) ?? false )
				{
					canExecute = true;
				}
			}
			catch ( Exception ex )
			{
				ExceptionHelper.HandleException( ex );
			}

			return canExecute;
		}

        public FrameworkElement StatusWidgetElement { get; set; }

		public void TestBarcodeWand( object arg )
		{
			try
			{
				TraceHelper.WriteInfo("TestBarecodeWand;");

				// A new test view model is created for each invocation and shown anchored to
				// StatusWidgetElement, which must be assigned from outside.
				var vm = new BarcodeWandTestViewModel()
				{

				};
				vm.ExecuteShowWidgetDialog(this.StatusWidgetElement);
			}
			catch ( Exception ex )
			{
				ExceptionHelper.HandleException( ex );
			}
		}

		/// <summary>
		/// Gets or Sets the Command to execute ShowPdfCommand
		/// </summary>
		public RelayCommand ShowPdfCommand { get; private set; }

		public bool CanShowPdf( object arg )
		{
			bool canExecute = false;
			try
			{
				// Both the permission and a non-blank argument are required. A null argument gives
				// false, and a non-string argument throws on the cast, which is caught and leaves
				// false.
				if ( ( SecurityService?.CanDo( Permission.ShowHelpPdf ) ?? false )
					 && !String.IsNullOrWhiteSpace( (string)arg ) )
				{
					canExecute = true;
				}
			}
			catch ( Exception ex )
			{
				ExceptionHelper.HandleException( ex );
			}

			return canExecute;
		}

		public void ExecuteShowPdf( object arg )
		{
			try
			{
				TraceHelper.WriteInfo("ExecuteShowPdf;");

				// The argument is appended directly to HelpDirectory with no separator added, so
				// it is expected to be a name relative to that directory.
				var pdfPath = new FileInfo( XfeSettings.HelpDirectory + (string)arg );
				if ( pdfPath.Exists )
				{
					try
					{
						// Starts the file through its associated application. A failure here is
						// logged and also reported to the user; a missing file gets a different
						// message.
						Process.Start( pdfPath.FullName );
					}
					catch ( Exception exception )
					{
						ExceptionHelper.HandleException( exception );
						DialogService.ShowMessage( "Unable to display help file. Make sure you have a pdf viewing application installed.", "OK" );
					}
				}
				else
				{
					DialogService.ShowMessage( "Unable to locate help file.", "OK" );
				}
			}
			catch ( Exception ex )
			{
				ExceptionHelper.HandleException( ex );
			}
		}
		/// <summary>
		/// Gets or Sets the Comamnd to execute RequestNavigationCommand
		/// </summary>
		public RelayCommand RequestNavigationCommand { get; private set; }

        public bool CanRequestNavigation(object arg)
        {
			bool canExecute = false;
			try
			{
				if ( ( SecurityService?.CanDo( Permission.ShowHelpSupport ) ?? false ) )
				{
					canExecute = true;
				}
			}
			catch ( Exception ex )
			{
				ExceptionHelper.HandleException( ex );
			}

			return canExecute;
		}

        public void ExecuteRequestNavigation(object arg)
        {
            try
            {
				TraceHelper.WriteInfo("ExecuteRequestNavigation;");

				// The argument string is passed to Process.Start unchanged, so the shell decides
				// how to open it.
				Process.Start( (string)arg );
			}
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

		public RelayCommand OpenEventViewerCommand { get; private set; }

		public bool CanOpenEventViewer( object arg )
		{
			bool canExecute = false;
			try
			{
				if ( ( SecurityService?.CanDo( Permission.OpenEventViewerCommand ) ?? false ) )
				{
					canExecute = true;
				}
			}
			catch ( Exception ex )
			{
				ExceptionHelper.HandleException( ex );
			}

			return canExecute;
		}

		public void ExecuteOpenEventViewer( object arg )
		{
			try
			{
				TraceHelper.WriteInfo("ExecuteOpenEventViewer;");

				// As with RequestNavigation, the argument is passed straight to Process.Start.
				Process.Start( (string)arg );
			}
			catch ( Exception ex )
			{
				ExceptionHelper.HandleException( ex );
			}
		}

		public RelayCommand OpenLocalFolderCommand { get; private set; }

		public bool CanOpenLocalFolder( object arg )
		{
			bool canExecute = false;
			try
			{
				if ( ( SecurityService?.CanDo( Permission.OpenLocalFolderCommand ) ?? false ) )
				{
					canExecute = true;
				}
			}
			catch ( Exception ex )
			{
				ExceptionHelper.HandleException( ex );
			}

			return canExecute;
		}

		public void ExecuteOpenLocalFolder( object arg )
		{
			try
			{
				TraceHelper.WriteInfo("ExecuteOpenLocalFolder;");

				// Only the exact keys "Assay", "Plate" and "Log" open a folder. Any other value,
				// including a different case, does nothing.
				switch ( (string)arg )
				{
					case "Assay":
						Process.Start( "C:\\ProgramData\\Agilent Technologies, Inc\\Seahorse Wave Controller\\Assays" );
						break;
					case "Plate":
						Process.Start( "C:\\ProgramData\\Agilent Technologies, Inc\\Seahorse Wave Controller\\Data\\Plates" );
						break;
					case "Log":
						Process.Start( "C:\\ProgramData\\Agilent Technologies, Inc\\Seahorse Wave Controller\\Logs" );
						break;
				}
			}
			catch ( Exception ex )
			{
				ExceptionHelper.HandleException( ex );
			}
		}

        public RelayCommand RunTestAssayCommand { get; private set; }

        public bool CanRunTestAssay(object arg)
        {
            bool canExecute = false;
            try
            {
                // Requires, in order, the launch permission, a connected instrument controller and
                // no running protocol. Any failed check returns false immediately.
                if (SecurityService == null || !SecurityService.CanDo(Permission.LaunchTestAssay))
                {
                    return false;
                }

                if (InstrumentController == null || !InstrumentController.IsConnectedToInstrument)
                {
                    return false;
                }

                if (InstrumentController.IsProtocolRunning)
                {
                    return false;
                }

                return true;

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            // Reached only when a check throws; canExecute is still false then.
            return canExecute;
        }

        public void ExecuteRunTestAssay(object arg)
        {
            try
            {
                // The view model is resolved from the locator and disposed by the using block once
                // LaunchDialog returns.
                using (RunTestAssayViewModel viewModel = ServiceLocator.Current.GetInstance<RunTestAssayViewModel>())
                {
                    DialogService.LaunchDialog<IRunTestAssayView>(viewModel);
                }
            }
            catch (Exception ex)
            {
                // Uses ShowException here, where the other handlers call HandleException.
                ExceptionHelper.ShowException(ex);
            }
        }

		private bool CanShowZipFiles( object arg )
		{
			// Always enabled, so refreshing it in UpdateCommands never changes its state.
			return true;
		}

		private void OnShowZipFiles( object arg )
		{
			// Opens the about dialog with a fresh AboutViewModel each time.
			DialogService.LaunchDialog<IAboutApplicationView>( new AboutViewModel() );
		}

		/// <summary>
		/// Calling Value creates every lazy export, in LazyAboutParts order, on each read of this
		/// property.
		/// </summary>
		public IEnumerable<IAboutApplication> AboutParts => LazyAboutParts.Select( lazy => lazy.Value ).ToList<IAboutApplication>();

		[ImportMany]
		public IEnumerable<Lazy<IAboutApplication, IExportOrderMap>> LazyAboutParts
		{
			// Sorts by the export metadata ID on every get. The getter needs MEF to have set
			// _aboutParts first, because OrderBy throws on null.
			get { return _aboutParts.OrderBy( s => s.Metadata.ID ).ToList<Lazy<IAboutApplication, IExportOrderMap>>(); }
			set { _aboutParts = value; }
		}
		private IEnumerable<Lazy<IAboutApplication, IExportOrderMap>> _aboutParts;

        /// <summary>
        /// Implements property suppressing.
        /// </summary>
        public override bool Enabled
        {
            get
            {
                // Every condition must hold, for example: connected, no tests running, ready to be
                // used, and automation not running. Any failing check gives false.
                if (!IsConnected)
                {
                    return false;
                }

                // The test provider import may be absent; in that case running tests are not
                // considered.
                if ((_testServiceProvider != null) && (_testServiceProvider.RunningTests))
                {
                    return false;
                }

                if (!_readyToBeUsed)
                {
                    return false;
                }

                if (AutomationService.IsRunning)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Read by Enabled; OnTestStatusChange re-raises Enabled when tests start or stop.
        /// </summary>
        [System.ComponentModel.Composition.Import]
    	ITestServiceProvider _testServiceProvider;

		private void OnTestStatusChange(TestStatusChange testStatusChange)
		{
			// When NeedInvoke reports that marshalling is needed, the same call is queued through
			// BeginInvoke and this pass returns, so the body runs only once.
			if (NeedInvoke)
			{
				BeginInvoke(() =>
				{
					OnTestStatusChange(testStatusChange);
				});
				return;
			}

			// Only Started and Stopped affect Enabled; other test statuses are ignored.
			if ((testStatusChange.Status == TestStatusChangeEventType.Started) || (testStatusChange.Status == TestStatusChangeEventType.Stopped))
			{
				RaisePropertyChanged(()=> Enabled);
			}
		}

		/// <summary>
		/// Reacts only to ServicesStarted, Disconnecting and ProtocolExecutionCompleted; every other
		/// status is ignored here.
		/// </summary>
		private void OnSystemStatusChanged(SystemStatusChange e)
        {
            // ServicesStarted sets the connection state and, when the proxy field is set, copies
            // the serial number, model, firmware and icon from it.
            if (e.Status == SystemStatusChangeEventType.ServicesStarted)
            {
                IsConnected = true;


                // Reads the field rather than the ServiceProxy property, so nothing is resolved
                // from the locator here.
                if (_serviceProxy != null)
                {
                    InstrumentSerial = _serviceProxy.InstrumentSerial;

					// Both NUC24 types and both NUC24Flex types mark the instrument as Nucleus and
					// read the Pic24 version, each with its own model number. Other types leave
					// ModelNumber and IsNucleus unchanged.
					if ((_serviceProxy.CurrentInstrumentType == InstrumentTypeID.NUC24) ||
						(_serviceProxy.CurrentInstrumentType == InstrumentTypeID.NUC24_Hydrate))
					{
						ModelNumber = "S7850A";
						IsNucleus = true;
						Pic24Revision = _serviceProxy.XFEVersionInfo.Pic24Version;
                    }
					else if ((_serviceProxy.CurrentInstrumentType == InstrumentTypeID.NUC24Flex) ||
							 (_serviceProxy.CurrentInstrumentType == InstrumentTypeID.NUC24Flex_Hydrate))
					{
						ModelNumber = "S7851A";
						IsNucleus = true;
						Pic24Revision = _serviceProxy.XFEVersionInfo.Pic24Version;
					}


					MainBoard = _serviceProxy.XFEVersionInfo.MainBoard;

                    // For example, two boards ["A", "B"] give EO1 = "A", EO2 = "B" and HasTwoEO =
                    // true. With one board only EO1 is set, and with none both keep their earlier
                    // values.
                    if (_serviceProxy.XFEVersionInfo.EOBoards.Count() > 0)
                    {
                        EO1 = _serviceProxy.XFEVersionInfo.EOBoards[0];
                    }

                    if (_serviceProxy.XFEVersionInfo.EOBoards.Count() > 1)
                    {
                        EO2 = _serviceProxy.XFEVersionInfo.EOBoards[1];
                        HasTwoEO = true;
                    }

                    // Chooses an icon key per instrument type.
                    switch (_serviceProxy.CurrentInstrumentType)
                    {
                        case InstrumentTypeID.XFE24:
                            Icon = "XFE24_ICON";
                            break;
                        case InstrumentTypeID.XFE24_Hydrate:
                            Icon = "XFE24H_ICON";
                            break;
                        case InstrumentTypeID.XFP:
                            Icon = "XFP_ICON";
                            break;
                        case InstrumentTypeID.XFP_Hydrate:
                            Icon = "XFPH_ICON";
                            break;
                        case InstrumentTypeID.XFE96:
                            Icon = "XFE96_ICON";
                            break;
                        case InstrumentTypeID.XFE96_Hydrate:
                            Icon = "XFE96H_ICON";
                            break;
                        case InstrumentTypeID.XFE96MiniNUC:
                            Icon = "XFE96P_ICON";
                            break;
                        case InstrumentTypeID.XFE96_MiniNUC_Hydrate:
                            Icon = "RALRIVIK_ICON";
                            break;
                        // XFeSPR reuses the XFP icon key.
                        case InstrumentTypeID.XFeSPR:
                            Icon = "XFP_ICON";
                            break;
						case InstrumentTypeID.NUC24Flex:
						case InstrumentTypeID.NUC24Flex_Hydrate:
							Icon = "XFE24FLEX_ICON";
							break;
						// Unlisted types keep the current icon, which is the constructor's default
						// unless an earlier event changed it.
						default:
                            break;
                    }

                    UpdateCommands();
                }
				// Runs even when the proxy field is null, so MetricsLogService must have been
				// imported by the time ServicesStarted arrives.
				LastServiceDate = MetricsLogService.LastServiceDate.ToShortDateString();

				// ServiceNotificationDelay is computed on read, so it is raised explicitly to make
				// bindings re-read it after the metrics are available.
				RaisePropertyChanged(() => ServiceNotificationDelay);

            }
			else if (e.Status == SystemStatusChangeEventType.Disconnecting)
            {
                // The IsConnected setter also raises Enabled, so the view disables itself at once.
                IsConnected = false;

            }
            else if (e.Status == SystemStatusChangeEventType.ProtocolExecutionCompleted)
            {
                // On the device this is the only place the view becomes ready to use.
                _readyToBeUsed = true;
                RaisePropertyChanged(() => Enabled);
            }
        }
    }
}
