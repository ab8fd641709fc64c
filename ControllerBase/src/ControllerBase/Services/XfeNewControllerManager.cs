/*
 * Wraps one instrument controller for the client. The constructor chooses a controller name,
 * either by probing the attached hardware or from the simulation settings, and gets that
 * controller from the locator. It then matches the controller's descriptor to an instrument entry
 * and initializes the controller with the injected services. Connect must run next: it connects in
 * two stages and starts a background task that repeatedly checks the link, user idle time,
 * temperature, door and cover, and reboot and service reminders. Most other public members forward
 * to the controller returned by GetController, and each protocol editing method sends one change
 * request and treats a nonzero reply as success. Callers and the monitoring task share state
 * through plain fields: the offline, pause and kill flags, the idle tracking, and the one-shot
 * warning flags that the Reset methods clear.
 */
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;//for processes
using System.Globalization;
using System.IO;//for file classes
using System.Linq;
using System.Reflection;//for obtaining the executable path
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;//for messageBox
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Exceptions;

namespace ControllerBase.Services {
    /// <summary>
    /// Holds one controller and one matched instrument entry for its lifetime. The descriptor field
    /// below is static, so every instance sees the value written by the most recent constructor.
    /// </summary>
    public class XfeNewControllerManager: IDisposable {

        /// <summary>
        /// Stays Unknown until a constructor reaches the descriptor assignment. On a first
        /// construction, the early missing-instrument exceptions therefore report Unknown in their
        /// message.
        /// </summary>
        private static InstrumentDescriptor _instrumentType = InstrumentDescriptor.Unknown;
        private static DateTime _nextPollTime;
        private static readonly object LockObj = new object();
        /// <summary>
        /// Written only by Connect. IsConnectedToInstrument returns its negation, and because the
        /// field defaults to false, that method reports connected before Connect has run.
        /// </summary>
        private bool _InstrumentConnectionError;


        /// <summary>
        /// Set by StartAssay through an as-cast, so it becomes null whenever the assay passed in is
        /// not an XfeAssay.
        /// </summary>
        private XfeAssay _currentAssay;
        private IInstrumentController _controller;
        /// <summary>
        /// The locator entry whose Device matches the resolved descriptor. The constructor throws
        /// if no entry matches, so this is non-null on any instance that finished construction.
        /// </summary>
        private IInstrumentType myInstrument = null;
        /// <summary>
        /// Created and started by Connect. The task runs MonitorTemperature, whose loop has no
        /// exit.
        /// </summary>
        private Task _temperatureMonitoringTask;
        /// <summary>
        /// Read once per monitoring pass. While it is true, a pass only ends any idle period and
        /// skips every check; the loop itself keeps waiting and running.
        /// </summary>
        bool KillTask;
        /// <summary>
        /// True once the monitoring task has seen the link go down or has caught an exception in
        /// its checks. It returns to false on the next pass where CheckConnection succeeds.
        /// </summary>
        bool _offline;
        /// <summary>
        /// Captured at the moment the link goes down. SystemOffline is published only if
        /// communication was enabled then. It starts as true, so an exception before any disconnect
        /// is still reported.
        /// </summary>
        bool _wasEnabled;
        /// <summary>
        /// Barcode reader connection state as seen by Connect.
        /// </summary>
        bool _barcodeWasConnected;
        /// <summary>
        /// Start time of the open idle period. It is only meaningful while _idling is true, and
        /// StartIdling and EndIdling keep the two fields in step.
        /// </summary>
        DateTime _StartIdleTime;
        bool _idling;
        /// <summary>
        /// One-shot flags. Publishing the reboot or service request sets the matching flag, which
        /// blocks repeats until the matching Reset method clears it.
        /// </summary>
        private bool _bootWarningSent;
        private bool _serviceNotificationSent;
        private bool _startUpWarningSent;

        /// <summary>
        /// Most members reach the controller through GetController, which returns this property. A
        /// few, such as SetStatusLED and CaptureTrayPicture, use _controller directly; both refer
        /// to the same object.
        /// </summary>
        protected IInstrumentController Controller {
            get {
                return _controller;
            }
            set {
                _controller = value;
            }
        }

        /// <summary>
        /// Every service is assigned once in the constructor and exposed read-only. The test
        /// service provider argument is passed to InitController but not stored.
        /// </summary>
        public IEventAggregator EventAggregator { get; private set; }
        public IRunTimeCalculator RuntimeCalculator { get; private set; }
        public IXfeFileManager FileManager { get; private set; }
        public IAuditLogFileManager AuditLogManager { get; private set; }
        public ICalibrationDataFileManager CalibrationFileManager { get; private set; }
        public IXfeCartridgeService CartridgeService { get; private set; }
        public IXfePlateService PlateService { get; private set; }
        public ICartridgeBarcodeCacheProvider CartridgeBarcodeService { get; private set; }
        public IKitBarcodeCacheProvider KitBarcodeService { get; private set; }
        public IPlateBarcodeCacheProvider PlateBarcodeService { get; private set; }
        protected IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }
        public IXfeMetricsLogService MetricsLogService { get; private set; }
        public IConfigurationService ConfigurationService { get; private set; }

        /// <summary>
        /// Read from the controller on every access and never cached.
        /// </summary>
        public string InstrumentSerial {
            get {
                return GetController().InstrumentSerialNumber;
            }
        }

        /// <summary>
        /// Device of the matched instrument entry. It cannot be null after construction because the
        /// constructor throws first.
        /// </summary>
        public InstrumentTypeID CurrentInstrumentType {
            get {
                return myInstrument.Device;
            }
        }

        public IInstrumentType CurrentInstrument {
            get {
                return myInstrument;
            }
        }

        /// <summary>
        /// Only the monitoring task changes this value, so it stays false until Connect has started
        /// that task.
        /// </summary>
        public bool Offline
        {
            get {
                return _offline;
            }
        }

        /// <summary>
        /// Steps run in a fixed order: pick a controller name, fetch the controller from the
        /// locator, read its descriptor, find the matching instrument entry, then call
        /// InitController. A missing instrument, an unknown descriptor or an empty or non-matching
        /// instrument list throws XfeMissingInstrumentException. No connection is opened here;
        /// Connect does that.
        /// </summary>
        [ImportingConstructor]
        public XfeNewControllerManager(
            IEventAggregator eventAggregator,
            IRunTimeCalculator runtimeCalculator,
            IXfeFileManager fileManager,
            IAuditLogFileManager auditLogManager,
            ICalibrationDataFileManager calibrationFileManager,
            IXfeCartridgeService cartridgeService,
            IXfePlateService plateService,
            IConfigurationService configurationService,
            ICartridgeBarcodeCacheProvider cartridgeBarcodeService,
            IPlateBarcodeCacheProvider plateBarcodeService,
            IAppAndInstrumentLocator appAndInstrumentLocator,
            ITestServiceProvider testServiceProvider,
            IXfeMetricsLogService metricsLogService,
            IKitBarcodeCacheProvider kitBarcodeService
        ) {
            EventAggregator = eventAggregator;
            RuntimeCalculator = runtimeCalculator;
            FileManager = fileManager;
            AuditLogManager = auditLogManager;
            CalibrationFileManager = calibrationFileManager;
            CartridgeService = cartridgeService;
            PlateService = plateService;
            CartridgeBarcodeService = cartridgeBarcodeService;
            PlateBarcodeService = plateBarcodeService;
            AppAndInstrumentLocator = appAndInstrumentLocator;
            MetricsLogService = metricsLogService;
            ConfigurationService = configurationService;
            KitBarcodeService = kitBarcodeService;
            // Starting state for the monitoring loop, which only begins after Connect.
            _offline = false;
            _wasEnabled = true;
            PauseMonitoring = false;
            _idling = false;
            _bootWarningSent = false;
            _serviceNotificationSent = false;
            _startUpWarningSent = false;
            myInstrument = null;


            TraceHelper.WriteInfo( "Constructor;" );

            string ControllerName = "";

            bool SimulateController;
            // Outside simulation, a temporary communication object probes for hardware to learn
            // which descriptor is attached. This probe runs before any controller exists.
            if( !XfeSettings.IsSimulationMode ) {
                ControllerCommunication cc = new ControllerCommunication( null,ConfigurationService );
                cc.FindInstrument( null );
                InstrumentDescriptor addr = cc.InstrumentDescriptor;

                // No hardware answered. The message uses the static descriptor field, not the
                // probed value.
                if( addr==InstrumentDescriptor.Unknown )
                    throw new XfeMissingInstrumentException( _instrumentType.ToString() );


                // Maps the probed descriptor to the controller name the locator knows.
                // XFe24Controller and XFeExtraCellController share ControllerXFe_24, and
                // XFe8Controller and XFe8Extracellular share ControllerXFe_8. For example, a probe
                // reporting XFp24Controller yields ControllerXfe_24P.
                switch( addr ) {
                    case InstrumentDescriptor.XFe24Controller:
                    case InstrumentDescriptor.XFeExtraCellController:
                        ControllerName = "ControllerXFe_24"; break;
                    case InstrumentDescriptor.XFe8Controller:
                    case InstrumentDescriptor.XFe8Extracellular:
                        ControllerName = "ControllerXFe_8"; break;
                    case InstrumentDescriptor.XFe8eController:
                        ControllerName = "ControllerXfe_8E"; break;
                    case InstrumentDescriptor.XFe96Controller:
                        ControllerName = "ControllerXfe_96"; break;
                    case InstrumentDescriptor.XFp96Controller:
                        ControllerName = "ControllerXfe_96P"; break;
                    case InstrumentDescriptor.XFp24Controller:
                        ControllerName = "ControllerXfe_24P"; break;
                    // Any descriptor not listed above also ends construction with an exception.
                    default:
                        throw new XfeMissingInstrumentException( _instrumentType.ToString())    ;
                }//switch
                // Closes the probe connection before the controller from the locator is fetched
                // and initialized.
                cc.Disconnect();
            } else {
                // In simulation the name comes from settings and must contain Sim somewhere. For
                // example, ControllerXFe_96P becomes ControllerXFe_96PSim, while a name that
                // already contains Sim is kept unchanged.
                ControllerName = XfeSettings.ControllerName;
                if( !ControllerName.Contains( "Sim" ) )
                    ControllerName += "Sim";
            }//is not simulationMode
            // From here on, the controller's own Descriptor, not the name, decides which
            // instrument entry is chosen below.
            Controller = AppAndInstrumentLocator.GetController( ControllerName );

            // Used only for the trace line that follows.
            SimulateController = Controller.SimulationMode;
            TraceHelper.WriteInfo( $"Constructor; SimulateController {SimulateController}" );



            // Written to the static field that all instances share.
            _instrumentType = Controller.Descriptor;

            // we do this to enable simulating the P versions of the instruments
            if( XfeSettings.IsSimulationMode ) {
                // Example: if the name is ControllerXFe_96PSim and the controller reports
                // XFe96Controller, the type becomes XFp96Controller, so the X96p entry is chosen
                // below. The name comparisons are exact and case-sensitive, so only the listed
                // spellings switch the type.
                if( _instrumentType==InstrumentDescriptor.XFe96Controller &&
                     (ControllerName=="ControllerXFe_96P" || ControllerName=="ControllerXFe_96PSim")
                ) {
                    _instrumentType=InstrumentDescriptor.XFp96Controller;
                }
                if( _instrumentType==InstrumentDescriptor.XFe24Controller &&
                     (ControllerName=="ControllerXFe_24P" || ControllerName=="ControllerXFe_24PSim")
                ) {
                    _instrumentType=InstrumentDescriptor.XFp24Controller;
                }
                if( _instrumentType==InstrumentDescriptor.XFe8Extracellular &&
                     (ControllerName=="ControllerXFe_8E" || ControllerName=="ControllerXFe_8ESim")
                ) {
                    _instrumentType=InstrumentDescriptor.XFe8eController;
                }
            }


            // An empty instrument list fails immediately with the message none, before any
            // matching is tried.
            if( !AppAndInstrumentLocator.Instruments.Any() ) {
                throw new XfeMissingInstrumentException( "none" )  ;
            }

            // Each branch takes the first entry whose Device fits the descriptor. Descriptors
            // without their own branch, such as XFe8Controller and XFe8Extracellular, fall through
            // to the final branch, which looks for X8.
            if( _instrumentType==InstrumentDescriptor.XFe96Controller ) {
                foreach( var instrument in AppAndInstrumentLocator.Instruments ) {
                    if( instrument.Device==InstrumentTypeID.X96 ) {
                        myInstrument = instrument;
                        break;
                    }//if
                }//for
            } else if( _instrumentType==InstrumentDescriptor.XFp96Controller ) {
                foreach( var instrument in AppAndInstrumentLocator.Instruments ) {
                    if( instrument.Device==InstrumentTypeID.X96p ) {
                        myInstrument = instrument;
                        break;
                    }//if
                }//for
            } else if( _instrumentType==InstrumentDescriptor.XFe24Controller
                         || _instrumentType==InstrumentDescriptor.XFeExtraCellController
            ) {
                foreach( var instrument in AppAndInstrumentLocator.Instruments ) {
                    if( instrument.Device==InstrumentTypeID.X24 ) {
                        myInstrument = instrument;
                        break;
                    }//if
                }//for
            } else if( _instrumentType==InstrumentDescriptor.XFe8eController ) {
                foreach( var instrument in AppAndInstrumentLocator.Instruments ) {
                    if( instrument.Device==InstrumentTypeID.X24e ) {
                        myInstrument = instrument;
                        break;
                    }//if
                }//for
            } else if( _instrumentType==InstrumentDescriptor.XFp24Controller ) {
                foreach( var instrument in AppAndInstrumentLocator.Instruments ) {
                    if( instrument.Device==InstrumentTypeID.X24flex ) {
                        myInstrument = instrument;
                        break;
                    }//if
                }//for
            } else {
                foreach( var instrument in AppAndInstrumentLocator.Instruments ) {
                    if( instrument.Device==InstrumentTypeID.X8 ) {
                        myInstrument = instrument;
                        break;
                    }//if
                }//for
            }//else

            // Reached when the list has entries but none has the Device that this descriptor
            // needs.
            if( myInstrument is null )
                throw new XfeMissingInstrumentException( _instrumentType.ToString() );


            // Gives the controller the matched instrument's calibration configuration along with
            // every injected service. Because this runs in the constructor, it always happens
            // before Connect.
            Controller.InitController(
                                        myInstrument.CalibrationConfiguration,
                                        configurationService,
                                        cartridgeService,
                                        plateService,
                                        cartridgeBarcodeService,
                                        PlateBarcodeService,
                                        AppAndInstrumentLocator,
                                        CalibrationFileManager,
                                        eventAggregator,
                                        FileManager,
                                        AuditLogManager,
                                        testServiceProvider,
                                        KitBarcodeService,
                                        false
                                        );
        }//ctor

        /// <summary>
        /// Connects in two stages, Connect and then AfterConnect. A failure at either stage sets
        /// the connection error flag and returns before the monitoring task starts. On success it
        /// starts monitoring, initializes the tests with this controller, records the barcode
        /// reader state, runs the firmware compatibility check with true, and publishes
        /// SystemNotBusy.
        /// </summary>
        public void Connect() {

            var connected = Controller.Connect( myInstrument,true );
            if( !connected ) {
                TraceHelper.WriteError( "Connect; Initialize Failed to Connect to device" );
                _InstrumentConnectionError = true;
                return;
            } else
                _InstrumentConnectionError = false;
            TraceHelper.WriteInfo( "Connect; Initialize OK" );

            connected = Controller.AfterConnect( true );
            if( !connected ) {
                TraceHelper.WriteError( "Connect; Initialize Failed to complete Connection to device" );
                _InstrumentConnectionError = true;
                return;
            } else
                _InstrumentConnectionError = false;
            TraceHelper.WriteInfo( "Connect; Initialize OK AFTER CONNECT COMPLETED" );


            // The monitoring loop reads KillTask only after its first 30-second wait, and the flag
            // is cleared right after Start.
            _temperatureMonitoringTask = new Task( MonitorTemperature, null );
            _temperatureMonitoringTask.Start();
            KillTask = false;

            // The test service is resolved from the global service locator, not from the
            // constructor argument, and receives the now-connected controller.
            ServiceLocator.Current.GetInstance<ITestServiceProvider>().InitializeTests( Controller );

            _barcodeWasConnected = Controller.ControllerBarcode.CheckConnection();

            Controller.IsEOFirmwareCompatible( true );

            EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish( new SystemStatusChange( SystemStatusChangeEventType.SystemNotBusy ) );
        }//Connect

        public IInstrumentController GetController() {
            return Controller;
        }



        /// <summary>
        /// Sequential layout matching the Win32 LASTINPUTINFO structure. cbSize must hold the
        /// structure size before the call, and dwTime receives the tick count of the last input
        /// event.
        /// </summary>
        [StructLayout( LayoutKind.Sequential )]
        internal struct LASTINPUTINFO {
            public UInt32 cbSize;

            public UInt32 dwTime;
        }//struct

        /// <summary>
        /// Win32 call that fills dwTime with the tick count of the last keyboard or mouse input in
        /// the session.
        /// </summary>
        [DllImport( "User32.dll" )]
        private static extern bool GetLastInputInfo( ref LASTINPUTINFO Dummy );

        /// <summary>
        /// Returns milliseconds since the last user input. Both tick counts are treated as unsigned
        /// 32-bit values, so the difference stays correct after Environment.TickCount wraps
        /// negative. Example: a tick count of 900000 and a dwTime of 500000 give 400000 ms, which
        /// is under the five-minute threshold.
        /// </summary>
        private static uint GetIdleTime() {
            LASTINPUTINFO Dummy = new LASTINPUTINFO();
            Dummy.cbSize = (uint)Marshal.SizeOf( Dummy );
            GetLastInputInfo( ref Dummy );
            return (uint)Environment.TickCount - Dummy.dwTime;
        }//GetIdleTime

        /// <summary>
        /// Idempotent. Only the first call of an idle period records the start time, so later idle
        /// passes keep the original start.
        /// </summary>
        void StartIdling() {
            if( _idling )
                return;
            _StartIdleTime = DateTime.Now;
            _idling = true;
        }

        /// <summary>
        /// Closes an open idle period and logs its length in hours; it does nothing when no period
        /// is open. Example: a period from 10:00 to 10:45 logs 0.75. Both the monitoring loop and
        /// Close call it.
        /// </summary>
        void EndIdling() {
            if( !_idling )
                return;
            var total = DateTime.Now - _StartIdleTime;
            var durationHours =  total.TotalHours;
            _idling = false;

            if( MetricsLogService != null ) {
                MetricsLogService.WriteIdleTime( durationHours );
            }
        }
        /// <summary>
        /// Body of the monitoring task, which loops forever. Each pass waits delay milliseconds on
        /// a local event that is never signalled, so every wait runs its full timeout. A pass skips
        /// all checks while firmware is loading, monitoring is paused, KillTask is set, a protocol
        /// is running or tests are running. Otherwise it updates the idle tracking and then handles
        /// three exclusive link cases: newly lost, regained, or still up. Only the still-up case
        /// polls hardware and checks the reminders.
        /// </summary>
        private void MonitorTemperature( object theObject ) {
            Thread.CurrentThread.Name = "MonitorTemperature";
            TraceHelper.WriteDebug( string.Format( "MonitorTemperature; Thread "
                + Thread.CurrentThread.ManagedThreadId.ToString()
                + " "
                + Thread.CurrentThread.Name
                , Array.Empty<object>() )
            );

            _nextPollTime = DateTime.Now;
            AutoResetEvent Event = new AutoResetEvent( false );
            // Starts at 30 seconds; the door and cover result further down switches it between
            // 2000 and 30000 ms.
            int delay = 30000;
            // Stays true until the heater question has been handled once.
            bool up = true;

            while( true ) {

                Event.WaitOne( delay );

                // Every skip ends idling first, so time spent loading firmware, paused, killed,
                // running a protocol or running tests is never counted as idle.
                if( Controller.ControllerLoader.LoadingFirmware ) {
                    EndIdling();
                    continue;
                }

                if( PauseMonitoring ) {
                    EndIdling();
                    continue;
                }
                if( KillTask ) {
                    EndIdling();
                    continue;
                }

                if( Controller.RunningProtocol ) {
                    EndIdling();
                    continue;
                }

                if( Controller.RunningTests ) {
                    EndIdling();
                    continue;
                }

                // 1000*60*5 is 300000 ms. Input older than that opens or continues an idle period,
                // and newer input closes it.
                if( GetIdleTime()>1000*60*5 )//five minutes
                    StartIdling();
                else
                    EndIdling();

                // CheckConnection can be called twice in one pass, once per condition, so the two
                // branches may see different results. Coming back online publishes SystemOnline
                // unconditionally, but hardware polling waits for the next pass.
                if( !Controller.ControllerCommunication.CheckConnection() && !_offline ) {
                    _offline = true;
                    _wasEnabled = Controller.ControllerCommunication.Enabled;
                    if( _wasEnabled )
                        EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish( new SystemStatusChange( SystemStatusChangeEventType.SystemOffline ) );
                } else if( Controller.ControllerCommunication.CheckConnection() && _offline ) {
                    EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish( new SystemStatusChange( SystemStatusChangeEventType.SystemOnline ) );
                    _offline = false;
                } else if( !_offline ) {

                    // Any exception in the polling and reminder block marks the link offline and,
                    // if communication was enabled, publishes SystemOffline. A later pass where
                    // CheckConnection succeeds publishes SystemOnline, and normal polling resumes
                    // on the pass after that.
                    try {

                        // up is true only on the first pass that reaches this point, so the heater
                        // question is asked at most once per monitoring task, and only when
                        // HeaterOn is false.
                        if( up ) {
                            // Both services come from the global service locator. If the null
                            // checks below fail, the question is skipped without an error and up
                            // is still cleared.
                            IConfigurationService _configurationService = ServiceLocator.Current.GetInstance<IConfigurationService>();
                            IDialogService _dialogService = ServiceLocator.Current.GetInstance<IDialogService>();
                            string message;
                            // The prompt text depends only on the controller's descriptor: one
                            // wording for XFp96Controller, one for XFp24Controller, and a shared
                            // wording for all others.
                            if( GetController().Descriptor==InstrumentDescriptor.XFp96Controller )
                                message = "The XF Pro Analyzer heater was previously deactivated. Would you like to turn it on now? Heater controls are also available on the widget panel to the right at any time.";
                            else if( GetController().Descriptor==InstrumentDescriptor.XFp24Controller )
                                message = "The XF Flex Analyzer heater was previously deactivated. Would you like to turn it on now? Heater controls are also available on the widget panel to the right at any time.";
                            else
                                message = "The XFe Analyzer heater was previously deactivated. Would you like to turn it on now? Heater controls are also available on the widget panel to the right at any time.";

                            // Short-circuit order means the dialog appears only when both services
                            // exist and HeaterOn is false. On Yes, HeaterOn is stored as the
                            // invariant string True. The controller then gets the heater and tray
                            // temperature settings read back from configuration, and a heater
                            // status event carrying true is published.
                            if( _configurationService != null && _dialogService != null &&
                                !(bool)_configurationService.Get<bool>( ConfigurationSetting.HeaterOn ) &&
                                _dialogService.Question( "Application Startup", message, "Yes", "No" ) ) {
                                bool status = true;
                                _configurationService.Set( ConfigurationSetting.HeaterOn, status.ToString( CultureInfo.InvariantCulture ), "" );
                                _controller.SetTemperatureMonitoringInfo(
                                           _configurationService.Get<bool>( ConfigurationSetting.HeaterOn ),
                                           _configurationService.Get<bool>( ConfigurationSetting.TrayTargetTemperatureDriftOn ),
                                           _configurationService.Get<double>( ConfigurationSetting.TrayTargetTemperatureDrift ),
                                           _configurationService.Get<double>( ConfigurationSetting.TrayTargetTemperature ) );
                                ((CompositePresentationEvent<bool>)EventAggregator.GetEvent<HeaterStatusChangeEvent_BG>()).Publish( true );
                            }

                            up = false;

                        }
                        // The reading is traced only when it is 1 or below; higher readings leave
                        // no trace.
                        var temp = GetController().MonitorTemperature();



                        if( temp<=1 )
                            TraceHelper.WriteInfo( "MonitorTemperature; " + temp );

                        // The assignment inside the condition first stores the negation of
                        // MonitorDoor. MonitorCover is called, and its result kept, only when
                        // MonitorDoor returns false. Example: MonitorDoor false and MonitorCover
                        // true give changed true and a 2-second delay; MonitorDoor true gives
                        // changed false, skips MonitorCover and uses 30 seconds.
                        bool changed = false;
                        if( changed = !GetController().MonitorDoor() )//door monitoring has priority
                            changed = GetController().MonitorCover();

                        if( changed )
                            delay = 2000;
                        else
                            delay = 30000;


                        //check if the instrument needs to be reboot before next run
                        #region reboot warning
                        int max_reboot_hours = ((ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).MaximumBootIntervalDurationHours);
                        int warning_hours = ((ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).MaximumBootIntervalDurationHours);
                        // The limit is MaximumBootIntervalDurationHours converted to minutes plus
                        // RebootWarningDelayMinutes. A negative delay suppresses the request.
                        int reboot_warning_delay_minutes = ((ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).RebootWarningDelayMinutes);


                        bool forceReboot = false;    // for debugging only, if true the warning will appear when the application is first loaded

                        // Example: 168 hours and a 30-minute delay trigger the request once uptime
                        // reaches 10110 minutes, provided it has not already been sent. When this
                        // branch is not taken and uptime is under the bare hour limit, the delay
                        // in the configuration data is reset to 0.
                        if( ( MetricsLogService.TimeSinceLastBoot.TotalMinutes >= ( max_reboot_hours * 60 + reboot_warning_delay_minutes ) && ( !_bootWarningSent && !( reboot_warning_delay_minutes < 0 ) ) ) || forceReboot ) {
                            _bootWarningSent = true;
                            ClientAttentionRequestedEventArgs args = null;


                            args = new ClientAttentionRequestedEventArgs( ClientAttentionRequest.ControllerReboot, "Controller Must Be rebooted.", false, false, null );

                            // After this, _bootWarningSent blocks repeats until ResetRebootWarning
                            // clears it.
                            EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish( args );
                        } else if( MetricsLogService.TimeSinceLastBoot.TotalMinutes < ( max_reboot_hours * 60 )  ) {
                            ( ConfigurationService.InstrumentConfigurationData as XfeConfigurationData ).RebootWarningDelayMinutes = 0;
                        }
                        #endregion reboot warning

                        bool forceService = false;    // for debugging only, if true the warning will appear when the application is first loaded
                        // The interval is fixed at 365 days, so serviceDays>0 is always true.
                        // Whether the reminder is sent depends only on the days since the last
                        // service and the sent flag.
                        var serviceDays = 365.0;
                        var daysSinceLastService = MetricsLogService.TimeSinceLastService.TotalDays;
                        if( ( daysSinceLastService >= serviceDays && serviceDays>0 && !_serviceNotificationSent )
                            || forceService ) {
                            // The flag is set before publishing, so it stays set even if
                            // publishing throws into the catch below.
                            _serviceNotificationSent = true;
                            ClientAttentionRequestedEventArgs args = null;
                            args = new ClientAttentionRequestedEventArgs( ClientAttentionRequest.ServiceRequired, "Service needed", true, false, null );

                            EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish( args );
                        }



                    } catch {
                        _offline = true;
                        if( _wasEnabled )
                            EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish( new SystemStatusChange( SystemStatusChangeEventType.SystemOffline ) );
                    }
                }//comm channel exists
            }//while alive
        }//timer callback
        #region reboot warning

        /// <summary>
        /// Re-arms the reboot request, so the next polling pass that meets the uptime limit
        /// publishes it again.
        /// </summary>
        public void ResetRebootWarning() {
            _bootWarningSent = false;
        }

        #endregion reboot warning


        #region Initial Startup
        public void ResetRestartWarning() {
            _startUpWarningSent = false;
        }
        #endregion Initial Startup

        #region service required warning


        /// <summary>
        /// Re-arms the service reminder. With the fixed 365-day interval, it is published again on
        /// the next polling pass if the days since the last service still meet that interval.
        /// </summary>
        public void ResetServiveRequiredWarning() {
            _serviceNotificationSent = false;
        }
        #endregion service required warning


        /// <summary>
        /// Fills the caller's object through the controller; nothing is returned.
        /// </summary>
        public void FillVersionInfo( XFeVersionInfo versionInfo ) {
            GetController().FillVersionInfo( versionInfo );
        }




        /// <summary>
        /// Only sets the flag; the task is not ended. From its next pass on, the task skips every
        /// check until the flag is cleared, and in this class only Connect clears it.
        /// </summary>
        public void KillMonitorTask() {
            KillTask = true;
        }


        public bool IsControllerBusy() {
            return GetController().ControllerMonitoring.Busy;
        }

        public bool IsEOFirmwareValid() {
            return GetController().IsEOFirmwareCompatible( false );
        }

        public bool IsBarcodeConnected() {
            return GetController().ControllerBarcode.CheckConnection();
        }

        public bool IsBarcodeWandConnected() {
            return GetController().BarcodeWandConnected;
        }

        public bool BarcodeWandEnabled {
            get {
                return GetController().BarcodeWandEnabled;
            }
            set {
                GetController().BarcodeWandEnabled = value;
            }
        }

        /// <summary>
        /// Reflects only the outcome of the last Connect call, not a live check. The monitoring
        /// task's link state is exposed separately through Offline.
        /// </summary>
        public bool IsConnectedToInstrument() {
            return !_InstrumentConnectionError;
        }

        public bool IsConnectedToBarcode() {
            return GetController().ControllerBarcode.Connected;
        }

        public bool IsInitialAutozeroValid() {
            return GetController().InitialAutozeroValid;
        }


        public bool IsProtocolRunning() {
            return GetController().RunningProtocol;
        }

        public bool IsCartridgeLoaded() {
            return GetController().CartridgeDetected;
        }

        public bool IsCellPlateLoaded() {
            return GetController().CellPlateLoaded;
        }

        public bool IsAssayCompatible( IXfeAssay assay ) {
            return GetController().IsAssayCompatible( assay );
        }

        public bool IsTrayOpen() {
            return GetController().IsTrayOpen();
        }



        public bool IsCurrentTemperatureValid() {
            return GetController().IsCurrentTemperatureValid();
        }

        public void ResetTemperatureAlarm() {
            GetController().ResetTemperatureAlarm();
        }

        public bool GetCurrentTemperatureAlarmStatus() {
            return GetController().GetCurrentTemperatureAlarmStatus();
        }

        public double GetCurrentTrayTemperature() {

            return GetController().GetCurrentTrayTemperature();

        }

        public double GetCurrentSetTemperature() {
            return GetController().ControllerTemperature.CurrentTrayTargetTemperature;
        }

        /// <summary>
        /// Parameters are, in order: heater status, drift-active flag, drift and target. This is
        /// the same order the monitoring task uses after the heater prompt.
        /// </summary>
        public void SetTemperatureMonitoringInfo( bool HeaterStatus, bool Active, double TemperatureDrift, double TemperatureTarget ) {
            GetController().SetTemperatureMonitoringInfo( HeaterStatus, Active, TemperatureDrift, TemperatureTarget );
        }





        /// <summary>
        /// Outside selects EJECT_POS and otherwise HOME_POS. The NULL position given to the
        /// constructor is overwritten before the move, and the tray motor status is read after
        /// DoMoveTray returns.
        /// </summary>
        public MotorStatus MoveTray( bool Outside ) {
            TraceHelper.WriteInfo( "MoveTray; " + Outside );
            var moveInfo = new MoveInfo( MotorAxis.TrayMotor, MotorPosition.NULL, true, true, true ); ;
            if( Outside )
                moveInfo.PositionToGo = MotorPosition.EJECT_POS;
            else
                moveInfo.PositionToGo = MotorPosition.HOME_POS;
            GetController().DoMoveTray( moveInfo, true );
            return GetController().ControllerMotor.GetMotorStatus( MotorAxis.TrayMotor );
        }

        /// <summary>
        /// Uses the same AbortAction call as StopAssay and CancelLoadFirmware.
        /// </summary>
        public void StopMotors() {
            TraceHelper.WriteInfo( "StopMotors;" );
            GetController().AbortAction();
        }

        /// <summary>
        /// Read by every monitoring pass; while it is true, passes skip all checks. SetStatusLED
        /// raises it for the duration of its LED call.
        /// </summary>
        bool _pauseMonitoring;
        public bool PauseMonitoring {
            get { return _pauseMonitoring; }
            set { _pauseMonitoring = value; }
        }

        /// <summary>
        /// Up moves the X axis to the position above autozero; otherwise it moves onto the
        /// cartridge. The X motor status is read after the move.
        /// </summary>
        public MotorStatus MoveProbes( bool Up ) {
            TraceHelper.WriteInfo( "MoveProbes;" + Up );
            var moveInfo = new MoveInfo( MotorAxis.XMotor, MotorPosition.NULL, true, true, true ); ;

            if( Up )
                moveInfo.PositionToGo = MotorPosition.POS_Injector_MoveDistanceAboveAutoZero;
            else
                moveInfo.PositionToGo = MotorPosition.POS_Cartridge_InjectorsOnCartridge;
            GetController().DoMoveProbes( moveInfo, true );
            return GetController().ControllerMotor.GetMotorStatus( MotorAxis.XMotor );
        }

        public bool LoadCartridge() {
            TraceHelper.WriteInfo( "LoadCartridge;" );
            return GetController().DoLoadCartridge( true, false, true, true, false, "", ClientAttentionRequest.LoadSensorAndCartridgeToTray, true, true, true, "",
                                                    true // low or high air pressure
                                                  );
        }

        public bool StripCartridge() {
            TraceHelper.WriteInfo( "StripCartridge;" );
            return GetController().DoStripCartridge( true, true, true,
                                                    "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.",  //Message 
                                                    ClientAttentionRequest.UnloadPlateFromTray, //Reason
                                                    CloseDoorIfAbort: false
                                                ); // only close the thermal tray
        }

        /// <summary>
        /// The trace text names ControllerMotor, but the call goes to the controller's own
        /// ResetDoorTimer.
        /// </summary>
        public void ResetDoorTimer() {
            TraceHelper.WriteInfo( "ResetDoorTimer; GetController().ControllerMotor.ResetDoorTimer()" );
            GetController().ResetDoorTimer();

        }

        public void CloseDoorNow() {
            TraceHelper.WriteInfo( "CloseDoorNow; GetController().ControllerMotor.CloseDoorNow()" );
            GetController().ControllerMotor.CloseDoorNow();
        }


        /// <summary>
        /// Only an XfeAssay is run. Any other IXfeAssay, or null, leaves _currentAssay null and
        /// sends nothing. The foreach casts each element to InstructionBase, so an element of
        /// another type throws InvalidCastException. The instructions are copied in order and
        /// passed to DoProtocol after the assay is set on the controller.
        /// </summary>
        public void StartAssay( IXfeAssay iXfeAssay )
        {
            TraceHelper.WriteInfo( "StartAssay;" );
            _currentAssay = iXfeAssay as XfeAssay;
            if( _currentAssay != null ) {

                GetController().CurrentAssay = _currentAssay;
                List<object> instructs = new List<object>();
                foreach( MIRONO.Client.Domain.Assay.Protocol.InstructionBase item in _currentAssay.Protocol.Instructions ) {
                    instructs.Add( item );
                }
                GetController().DoProtocol( instructs, true );
            }
        }

        public bool SetBarcodeAndContinue( string barcode  ) {
            TraceHelper.WriteInfo( "SetBarcodeAndContinue; " );
            return GetController().SetBarcodeAndContinueAction( barcode );
        }

        public bool OpenTrayForBarcode( bool open ) {
            TraceHelper.WriteInfo( "OpenTrayForBarcode;" );
            return GetController().SetOpenTrayForBarcode( open );
        }

        public void EnableManualBarcodeInput() {
            TraceHelper.WriteInfo( "EnableManualBarcodeInput;" );
            GetController().EnableManualBarcodeInput();
        }//EnableManualBarcodeInput

        public void SetRuntimeDoBackgroundCorrection( bool DoBackgroundCorrection )
        {
        }//SetRuntimeDoBackgroundCorrection

        public void StopAssay() {
            TraceHelper.WriteInfo( "StopAssay; xfe.AbortAction()" );
            GetController().AbortAction();
        }

        /// <param name="ContinueCondition">
        /// 0 = continue assay from where it was before the pause, 1= load plate and continue, 2= ignore plate change
        /// </param>
        public void ContinueAssay( int ContinueCondition ) {
            TraceHelper.WriteInfo( "ContinueAssay; xfe.ContinueAction(true)" );
            // The condition is stored before ContinueAction, which is then called with false.
            GetController().SetContinueCondition( ContinueCondition );
            GetController().ContinueAction( false );
        }

        /// <summary>
        /// Requests that a pause be inserted, with index -1 and parameter -1. A zero reply means
        /// nothing was inserted and no event is sent.
        /// </summary>
        public void PauseAssay() {
            TraceHelper.WriteInfo( "PauseAssay; xfe.PauseAction(true)" );
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = -1;
            change.Type = ProtocolChangeType.Modify;
            change.ModificationType = ModificationType.InsertPause;
            change.Parameter = -1;
            int ret = GetController().AskForProtocolChange( change );
            if( ret != 0 ) {
                // The nonzero reply is cast to short. HiByte gives the loop position and LoByte
                // gives the protocol index, and both are published with a time delta of zero.
                int loopPosition = ElvaVio.Util.BitHelper.HiByte( (short)ret );
                int protocolIndex = ElvaVio.Util.BitHelper.LoByte( (short)ret );
                var eve = EventAggregator.GetEvent<ProtocolItemInsertInterruptEvent>();
                var arg = new ProtocolInsertInterruptEventArgs() { LoopPosition = loopPosition, ProtocolIndex = protocolIndex, TimeDelta = 0 };
                eve.Publish( arg );

            }//if inserted

        }//PauseAssay


        public void IgnoreErrorInAssay() {
            TraceHelper.WriteInfo( "IgnoreErrorInAssay; xfe.IgnoreErrorInAction(true)" );
            GetController().IgnoreErrorInAction();
        }

        /// <summary>
        /// Writes the heater status only when the last Connect succeeded.
        /// </summary>
        public void  TurnOffTemperatureController() {
            TraceHelper.WriteInfo( "TurnOffTemperatureController;" );
            if( IsConnectedToInstrument() ) {
                GetController().ControllerTemperature.TrayHeaterStatus = false;
            }
        }

        /// <summary>
        /// Ends any open idle period first so its time is logged, then closes the controller only
        /// when the last Connect succeeded.
        /// </summary>
        public void Close() {
            TraceHelper.WriteInfo( "Close;" );
            EndIdling();
            if( IsConnectedToInstrument() ) {
                GetController().Close();
            }
        }



       






        #region Protocol Editing

        public bool CanDeleteInstruction( int InstructionPosition ) {
            return GetController().CanDeleteInstruction( InstructionPosition );
        }


        /// <summary>
        /// Every editing method fills one change request with ChangeDone set to false and reports
        /// success when AskForProtocolChange returns nonzero.
        /// </summary>
        public bool DeleteInstruction( int Position ) {
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = Position;
            change.Type = ProtocolChangeType.Delete;
            return ( GetController().AskForProtocolChange( change ) != 0 );

        }

        public bool CanInsertInstruction( int InstructionPosition ) {
            return GetController().CanInsertInstruction( InstructionPosition );
        }
        /// <summary>
        /// The new instruction object is passed as Parameter as is, with no type check in this
        /// method.
        /// </summary>
        public bool InsertInstruction( int Position, object NewInstruction ) {
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = Position;
            change.Type = ProtocolChangeType.Insert;
            change.Parameter = NewInstruction;
            return ( GetController().AskForProtocolChange( change ) != 0 );

        }

        public int GetCurrentInstructionPosition() {
            return GetController().GetCurrentInstructionPosition();
        }
        public bool CanModifyInstruction( int InstructionPosition ) {
            return GetController().CanModifyInstruction( InstructionPosition );
        }
        /// <summary>
        /// Always targets instruction index 1, whatever the current protocol contains.
        /// </summary>
        public bool ModifyCalibrateInstruction( bool NewEquilibrate ) {
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = 1;
            change.Type = ProtocolChangeType.Modify;
            change.ModificationType = ModificationType.Equilibrate;
            change.Parameter = NewEquilibrate;
            return ( GetController().AskForProtocolChange( change ) != 0 );

        }

        public bool ModifyInstructionName( int Position, string NewName ) {
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = Position;
            change.Type = ProtocolChangeType.Modify;
            change.ModificationType = ModificationType.Name;
            change.Parameter = NewName;

            return ( GetController().AskForProtocolChange( change ) != 0 );
        }
        public bool ModifyInstructionNumCycles( int Position, int NewNumCycles ) {
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = Position;
            change.Type = ProtocolChangeType.Modify;
            change.ModificationType = ModificationType.NumCycle;
            change.Parameter = NewNumCycles;

            return ( GetController().AskForProtocolChange( change ) != 0 );
        }

        public bool ModifyInstructionMixDuration( int Position, TimeSpan NewTime ) {
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = Position;
            change.Type = ProtocolChangeType.Modify;
            change.ModificationType = ModificationType.MixDuration;
            change.Parameter = NewTime;

            return ( GetController().AskForProtocolChange( change ) != 0 );
        }
        public bool ModifyInstructionWaitDuration( int Position, TimeSpan NewTime ) {
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = Position;
            change.Type = ProtocolChangeType.Modify;
            change.ModificationType = ModificationType.WaitDuration;
            change.Parameter = NewTime;

            return ( GetController().AskForProtocolChange( change ) != 0 );
        }
        public bool ModifyInstructionMeasureDuration( int Position, TimeSpan NewTime ) {
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = Position;
            change.Type = ProtocolChangeType.Modify;
            change.ModificationType = ModificationType.MeasureDuration;
            change.Parameter = NewTime;

            return ( GetController().AskForProtocolChange( change ) != 0 );
        }

        public bool ModifyDoMeasureOfInjectionInstruction( int Position, bool NewDoMeasure ) {
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = Position;
            change.Type = ProtocolChangeType.Modify;
            change.ModificationType = ModificationType.DoMeasure;
            change.Parameter = NewDoMeasure;

            return ( GetController().AskForProtocolChange( change ) != 0 );
        }

        public bool ModifyPortsOfInjectionInstruction( int Position, List<object> NewPorts ) {
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = Position;
            change.Type = ProtocolChangeType.Modify;
            change.ModificationType = ModificationType.ChangePorts;
            change.Parameter = NewPorts;

            return ( GetController().AskForProtocolChange( change ) != 0 );
        }

        /// <summary>
        /// Command edits put the command position in Parameter. Parameter2 carries the new command,
        /// the target position or the new duration, depending on the method.
        /// </summary>
        public bool InsertCommandInCustomCycleInstruction( int Position, int ComandPosition, MIRONO.Client.Domain.Assay.Protocol.Commands.InstrumentCommandBase NewCommand ) {
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = Position;
            change.Type = ProtocolChangeType.Modify;
            change.ModificationType = ModificationType.InsertCommand;
            change.Parameter = ComandPosition;
            change.Parameter2 = NewCommand;

            return ( GetController().AskForProtocolChange( change ) != 0 );
        }
        public bool DeleteCommandInCustomCycleInstruction( int Position, int ComandPosition ) {
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = Position;
            change.Type = ProtocolChangeType.Modify;
            change.ModificationType = ModificationType.DeleteCommand;
            change.Parameter = ComandPosition;

            return ( GetController().AskForProtocolChange( change ) != 0 );
        }
        public bool MoveCommandInCustomCycleInstruction( int Position, int ComandPosition, int NewCommandPosition ) {
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = Position;
            change.Type = ProtocolChangeType.Modify;
            change.ModificationType = ModificationType.MoveCommand;
            change.Parameter = ComandPosition;
            change.Parameter2 = NewCommandPosition;

            return ( GetController().AskForProtocolChange( change ) != 0 );
        }

        public bool ModifyCommandInCustomCycleInstruction( int Position, int ComandPosition, TimeSpan NewDuration ) {
            XFEProtocolInstructionChangeRequest change = new XFEProtocolInstructionChangeRequest();
            change.ChangeDone = false;
            change.InstructionIndex = Position;
            change.Type = ProtocolChangeType.Modify;
            change.ModificationType = ModificationType.ModifyCommand;
            change.Parameter = ComandPosition;
            change.Parameter2 = NewDuration;

            return ( GetController().AskForProtocolChange( change ) != 0 );
        }
        #endregion //protocol editing
        /// <summary>
        /// Looks for the batch file in the folder of the executing assembly. If it is missing, it
        /// shows a message box and returns; otherwise it runs the file with -n in a hidden window
        /// and blocks the calling thread until the process exits.
        /// </summary>
        private void DoFirstBackup() {
            string BatFileName = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location ) + "\\xfbackup.bat";
            TraceHelper.WriteInfo( "DoFirstBackup; Batch file is " + BatFileName );
            if( !File.Exists( BatFileName ) ) {
                System.Windows.Forms.MessageBox.Show( "The Backup was not done. The Backup batch file was not found." );
                return;
            }//if
            TraceHelper.WriteInfo( "DoFirstBackup; Running batch file" );
            Process p = new Process();
            p.StartInfo.FileName = BatFileName;
            p.StartInfo.Arguments = "-n";
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.Start();
            p.WaitForExit();

        }//DoFirstBackup


        #region firmware
        /// <summary>
        /// Loads the file through the controller. For a name ending in .HEX, compared after
        /// ToUpper, it also publishes FlashStartedFromHex addressed to BoardAddress.LAST with value
        /// 1, whether the load returned true or false. Exceptions reach the caller unchanged, and
        /// no event is sent when the load throws.
        /// </summary>
        public bool LoadFirmware( string FileName ) {

            try {
                var res = GetController().LoadFirmwareFile( FileName, false );

                if( FileName.ToUpper().EndsWith( ".HEX" ) ) {
                    // here we started before going to bootloader, so close it
                    var eve = EventAggregator.GetEvent<FirmwareLoadEvent>();
                    var msg = new LoadFirmwareChange( LoadFirmwareChangeType.FlashStartedFromHex, BoardAddress.LAST, 1 );
                    eve.Publish( msg );
                }
                return res;
            } catch {
                throw;
            }
        }

        /// <summary>
        /// Resumes a paused firmware load through the same ContinueAction call used to continue
        /// assays.
        /// </summary>
        public void ContinueLoadFirmware() {
            GetController().ContinueAction( false );
        }

        public void CancelLoadFirmware() {
            GetController().AbortAction();
        }



        #endregion firmware

        #region SeventhFloroFrame
        /// <summary>
        /// The value last given to StartAssay, or null if that value was not an XfeAssay.
        /// </summary>
        public XfeAssay CurrentAssay {
            get {
                return _currentAssay;
            }
        }

        #endregion SeventhFloroFrame

        #region Withlist
        public void Dispose() {

        }

        /// <summary>
        /// Pauses monitoring around the LED call and afterwards restores the previous pause state,
        /// so an outer pause is kept. The 100 ms sleep happens only when monitoring was not already
        /// paused; otherwise the call is made at once.
        /// </summary>
        public LEDColor SetStatusLED( LEDColor color, bool publishEvent = true ) {
            bool saved = PauseMonitoring;
            PauseMonitoring = true; if( !saved ) Thread.Sleep( 100 );
            var c = _controller.StatusLEDOn( color, publishEvent );
            PauseMonitoring = saved;

            return c;
        }

        /// <summary>
        /// Builds the file path first. It then homes the X axis, moves it to the barcode extract
        /// position, asks SnapBarcodeImage to write to that path, and homes the tray axis last. The
        /// path is returned whatever the camera call did.
        /// </summary>
        public string CaptureTrayPicture() {
            string imagePath = CreateImageFileName();
            _controller.ControllerMotor.HomeAxis( MotorAxis.XMotor );
            _controller.ControllerMotor.XMotorPosition = MotorPosition.POS_Barcode_ExtractCartridge;
            _controller.ControllerBarcode.SnapBarcodeImage( imagePath );
            _controller.ControllerMotor.HomeAxis( MotorAxis.TrayMotor );
            return imagePath;
        }


        public void SetFirstUseFlag( bool status ) {
            _controller.SetFirstUseFlag( status );
        }


        /// <summary>
        /// Builds serial_ImageCapture_date_time.jpg. ToShortDateString and ToShortTimeString follow
        /// the current culture, and spaces, slashes and colons are replaced with underscores; for
        /// example, a time of 9:05 AM becomes 9_05_AM. The folder is _sh\CapturedBarcodeImages two
        /// levels above the application data folder, and it is created if missing.
        /// </summary>
        string CreateImageFileName() {
            DateTime stamp = DateTime.Now;
            string filename = Controller.InstrumentSerialNumber + "_";
            filename = filename + "ImageCapture_" + stamp.ToShortDateString() + "_" + stamp.ToShortTimeString() + ".jpg";
            filename = filename.Replace( ' ', '_' );
            filename = filename.Replace( '/', '_' );
            filename = filename.Replace( ':', '_' );
            string path = new DirectoryInfo( XfeSettings.ApplicationDataFolder ).Parent.Parent.FullName + "\\_sh\\CapturedBarcodeImages\\";

            if( !Directory.Exists( path ) )
                Directory.CreateDirectory( path );

            return path + filename;//return the full path

        }//CreateImageFileName






        /// <summary>
        /// Forwards to the controller; Qualifier defaults to empty and Wait defaults to true.
        /// </summary>
        public void WaitForUserAction( string Message, bool Cancel, ClientAttentionRequest Type, string Qualifier = "", bool Wait = true ) {
            _controller.WaitForUserAction( Message, Cancel, Type, Qualifier, Wait );
        }





        #endregion

    }//class
}//namespace
