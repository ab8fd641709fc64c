/*
 * Wraps one shared controller manager object and exposes its instrument operations to the rest of
 * the application: tray, probes, cartridge, assays, firmware, status LED, barcode and protocol
 * editing. Start queues StartServices on a background task. That task publishes status events,
 * builds and connects the manager in StartAssayService, subscribes to settings, reboot and
 * attention events, and sets IsRunning only when an instrument answers. Most Can/Is properties
 * check IsRunning before touching the manager, so they read false until startup has finished.
 * Motion and assay commands return at once and do their work on Task.Factory tasks. They report
 * failures through the audit log, the trace and a ServicesFailedToStart status event rather than
 * by throwing.
 */
using System;
using System.Management;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure.Interfaces.Services;
using CommonServiceLocator;
using System.Collections.Generic;
using System.Windows.Forms;
using InstrumentTypes = MIRONO.Infrastructure.Interfaces.InstrumentTypes;

namespace ControllerBase.Services
{
    /// <summary>
    /// The XFE service proxy to enable usage of XFE library.
    /// Library must be started before it can be used.
    /// </summary>
    [Export(typeof(IXFEServiceProxy))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class XFEServiceProxy : IXFEServiceProxy, IDisposable
    {
        #region Private Variables

        /// <summary>
        /// Written by ContinueAssay just before it queues ContinueAssayAsync, which reads it later
        /// on a pool thread. If a second call lands before the first task runs, both tasks pass the
        /// newer value to the manager.
        /// </summary>
        private int _continueCondition;
        /// <summary>
        /// Raised in the constructor and cleared on every exit from StartServices: success, early
        /// failure or a caught exception. IsInitializing reports it.
        /// </summary>
        private bool _initializing;
        /// <summary>
        /// Created once in the constructor so XFEVersionInfo never returns null. StartServices
        /// fills it only when an instrument is connected; otherwise it keeps the values it was
        /// constructed with.
        /// </summary>
        private XFeVersionInfo _versionInfo;
        /// <summary>
        /// Null until StartAssayService builds it on the startup task. Members that use it without
        /// a null check assume startup has already created it. The IsRunning-gated properties
        /// short-circuit before reaching it.
        /// </summary>
        private XfeNewControllerManager _xfeControllerManager;

        /// <summary>
        /// Backing field for ConfigurationService. MEF fills it through the setter, or the getter
        /// fills it from the service locator on first read.
        /// </summary>
        private IConfigurationService _configurationService;


        /// <summary>
        /// Opaque object held for callers through FirstUsageWindow. This class only stores and
        /// returns it.
        /// </summary>
        private object _firstUsageWindow;

        /// <summary>
        /// Holds the value the manager's SetStatusLED returned on the most recent LED call.
        /// RestoreInstrumentStatusLED passes it back in. Before any such call it is the enum's
        /// default value.
        /// </summary>
        private MIRONO.Client.Domain.LEDColor _currentStatusColor;

        /// <summary>
        /// Colour most recently requested through this class, as reported by StatusLEDColor. It is
        /// the requested colour, not the manager's return value, except after a restore.
        /// </summary>
        private MIRONO.Client.Domain.LEDColor _StatusLEDColor;

        /// <summary>
        /// Backing field for NegativeResponseToActionMessage. This class only stores and returns
        /// it.
        /// </summary>
        bool _negativeResponseToActionMessage;

        private static readonly object LockObj = new object();


        #endregion

        #region Import properties

        /// <summary>
        /// Imports are set by MEF after the constructor runs, so none of them can be used there.
        /// StartServices, the event handlers and the manager's constructor rely on all of them
        /// being present.
        /// </summary>
        [Import]
        private IEventAggregator EventAggregator { get; set; }

        [Import]
        public IRunTimeCalculator RuntimeCalculator { get; set; }

        [Import]
        public IXfeFileManager FileManager { get; set; }

        [Import]
        public IXfeMetricsLogService MetricsLogService { get; set; }

        [Import]
        public IAuditLogFileManager AuditLogManager { get; set; }

        [Import]
        public ICalibrationDataFileManager CalibrationFileManager { get; set; }

        /// <summary>
        /// This and the other cartridge, plate and barcode services below are passed directly into
        /// the manager's constructor in StartAssayService.
        /// </summary>
        [Import]
        public IXfeCartridgeService CartridgeService { get; private set; }

        [Import]
        public IXfePlateService PlateService { get; private set; }

        [Import]
        public ICartridgeBarcodeCacheProvider CartridgeBarcodeService { get; private set; }

        [Import]
        public IKitBarcodeCacheProvider KitBarcodeService { get; private set; }

        [Import]
        public IPlateBarcodeCacheProvider PlateBarcodeService { get; private set; }

        [Import]
        protected IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

        [Import]
        protected ITestServiceProvider TestServiceProvider { get; set; }

        [Import]
        protected IDataQCTestServiceProviderInterface DataQCTestServiceProvider { get; set; }

        [Import]
        protected IXfeFirmwareUpdateService FirmwareUpdateService { get; set; }

        #endregion

        /// <summary>
        /// Gets a flag if instrument is offline.
        /// </summary>
        /// <value>
        /// True if instrument is offline, false if not.
        /// </value>
        public bool IsOffline => (null == _xfeControllerManager) || _xfeControllerManager.Offline;

        /// <summary>
        /// Gets a flag that indicates if the controller is Initializing
        /// </summary>
        public bool IsInitializing => _initializing;

        /// <summary>
        /// Runs before MEF fills the imports, so it only prepares local state: no manager yet, an
        /// empty version object, and the initializing flag, which stays raised until StartServices
        /// clears it.
        /// </summary>
        public XFEServiceProxy()
        {
            TraceHelper.WriteInfo("Constructor;");
            _xfeControllerManager = null;
            _versionInfo = new XFeVersionInfo();
            _initializing = true;
        }

        /// <summary>
        /// Returns the injected instance when MEF has set one. Otherwise it resolves
        /// IConfigurationService from the service locator once and caches it, so a read made before
        /// injection still gets a service.
        /// </summary>
        [Import]
        protected IConfigurationService ConfigurationService
        {
            // set by MEF
            get
            {
                // Import des Services aber genutzt wird ein anderer    
                // Löst das Abhängigkeitsproblem zwischen Import und lokaler Klasse  
                return _configurationService ?? (_configurationService = ServiceLocator.Current.GetInstance<IConfigurationService>());
            }
            // A later MEF assignment replaces any instance already cached from the locator.
            set { _configurationService = value; }
        }

        /// <summary>
        /// Each read or write goes to the controller object that GetController returns at that
        /// moment. There is no null guard, so this is valid only after StartAssayService has
        /// created the manager.
        /// </summary>
        public double DefaultAtmPressure
        {
            get
            {
                return _xfeControllerManager.GetController().DefaultAtmPressure;
            }

            set
            {
                _xfeControllerManager.GetController().DefaultAtmPressure = value;
            }
        }

        /// <summary>
        /// Gets or sets a value that specifies whether monitoring is paused.
        /// </summary>
        /// <value>
        /// True if monitoring is paused.
        /// </value>
        public bool PauseMonitoring
        {
            // Passes straight through to the manager's flag, with the same requirement that
            // startup has created the manager.
            get
            {
                return _xfeControllerManager.PauseMonitoring;
            }
            set
            {
                _xfeControllerManager.PauseMonitoring = value;
            }
        }

        /// <summary>
        /// Gets XFE version information.
        /// </summary>
        /// <value>
        /// Xfe version information
        /// </value>
        public IXFeVersionInfo XFEVersionInfo => _versionInfo;

        /// <summary>
        /// Gets a flag if service is running. If it is not running some operations are 
        /// not allowed (i.e. Loading firmware)
        /// </summary>
        /// <value>
        /// True if service is running, false if not.
        /// </value>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Gets a flag that indicates whether the Raise Probes button can be enabled.
        /// </summary>
        /// <value>
        /// True if raise probes are allowed, false if not.
        /// </value>
        public bool CanRaiseProbes => IsRunning && !_xfeControllerManager.IsControllerBusy() && _xfeControllerManager.IsCartridgeLoaded();

        /// <summary>
        /// Gets a flag that indicates if the laoded firmware matches what is on the controller board.
        /// </summary>
        public bool IsEOFirmwareValid => IsRunning && _xfeControllerManager.IsEOFirmwareValid();

        /// <summary>
        /// Gets the connected instruments serial number
        /// </summary>
        public string InstrumentSerial => _xfeControllerManager == null ? "45000000" : _xfeControllerManager.InstrumentSerial;

        /// <summary>
        /// Gets a flag that indicates whether protocol is running.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [is protocol running]; otherwise, <c>false</c>.
        /// </value>
        public bool IsProtocolRunning => IsRunning &&
                _xfeControllerManager.IsProtocolRunning();

        /// <summary>
        /// Gets a flag that indicates whether the Lower Probes button can be enabled.
        /// </summary>
        /// <value>
        /// True if lower probes is allowed, false if not.
        /// </value>
        public bool CanLowerProbes => IsRunning && !_xfeControllerManager.IsControllerBusy() && _xfeControllerManager.IsCartridgeLoaded();


        /// <summary>
        /// Gets a flag that indicates whether strip cartridge is allowed.
        /// </summary>
        /// <value>
        /// True if strip cartridge is allowed, false if not.
        /// </value>
        public bool CanStripCartridge => IsRunning && !_xfeControllerManager.IsControllerBusy() && _xfeControllerManager.IsCartridgeLoaded();

        /// <summary>
        /// Gets a value indicating whether this instance is controller busy.
        /// </summary>
        public bool IsControllerBusy => _xfeControllerManager == null ? false : _xfeControllerManager.IsControllerBusy();


        /// <summary>
        /// Gets a flag that indicates whether load cartridge is allowed.
        /// </summary>
        /// <value>
        /// True if load cartridge is allowed, false if not.
        /// </value>
        public bool CanLoadCartridge => IsRunning && !_xfeControllerManager.IsControllerBusy() && !_xfeControllerManager.IsCartridgeLoaded();


        /// <summary>
        /// Gets a flag that indicates whether Tray In is allowed.
        /// </summary>
        /// <value>
        /// True if tray in is allowed, false if not.
        /// </value>
        public bool CanTrayGoIn => IsRunning && !_xfeControllerManager.IsControllerBusy();

        /// <summary>
        /// Gets a flag that indicates whether Tray Out is allowed.
        /// </summary>
        /// <value>
        /// True if tray out is allowed, false if not.
        /// </value>
        public bool CanTrayGoOut => IsRunning && !_xfeControllerManager.IsControllerBusy();

        /// <summary>
        /// Gets a boolean value that indicates whether the door is open.
        /// </summary>
        /// <value>
        /// True if the door is open, false if not.
        /// </value>
        public bool IsTrayOpen => IsRunning && _xfeControllerManager.IsTrayOpen();

        /// <summary>
        /// Determines whether the connected device is compatible with the selected assay.
        /// </summary>
        public bool IsAssayCompatible(IXfeAssay assay)
        {
            // Returns false without consulting the manager when any of three things holds: the
            // manager does not exist, startup has not set IsRunning, or the instrument link is
            // down. The null test comes first, so the other two checks never run against a null
            // manager.
            try
            {
                if ((null == _xfeControllerManager) || !IsRunning ||
                    !_xfeControllerManager.IsConnectedToInstrument())
                {
                    return false;
                }

                // Reached only with a running, connected manager. Its answer is returned
                // unchanged.
                return _xfeControllerManager.IsAssayCompatible(assay);
            }
            catch (Exception exception)
            {
                // An exception from the manager is handed to ExceptionHelper, and the method then
                // falls through to false, so callers never see a throw.
                ExceptionHelper.HandleException(exception);
            }

            return false;
        }

        /// <summary>
        /// Gets a boolean value that indicates whether the current temperature is correct.
        /// </summary>
        /// <value>
        /// True if current temperature is correct, false if not.
        /// </value>
        public bool IsCurrentTemperatureValid => _xfeControllerManager.IsCurrentTemperatureValid();

        /// <summary>
        /// Gets the type of XF Analyzers that is connected.
        /// </summary>
        /// <value>
        /// What type of device is connected
        /// </value>
        public InstrumentTypeID CurrentInstrumentType => _xfeControllerManager.CurrentInstrumentType;


        public IInstrumentType CurrentInstrument => _xfeControllerManager == null ? null : _xfeControllerManager.CurrentInstrument;


        /// <summary>
        /// Gets a value indicating the current instrument tray temperature.
        /// </summary>
        /// <value>
        /// Current tray temperature.
        /// </value>

        public double CurrentTrayTemperature => _xfeControllerManager.GetCurrentTrayTemperature();

        /// <summary>
        /// Gets a value indicating the current set temperature.
        /// </summary>
        /// <value>
        /// Current set temperature.
        /// </value>
        public double CurrentSetTemperature => _xfeControllerManager.GetCurrentSetTemperature();

        /// <summary>
        /// Gets a value indicating the current temperature OOR alarm status.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [temperature OOR alarm status]; otherwise, <c>false</c>.
        /// </value>
        public bool TempOORAlarmStatus => _xfeControllerManager.GetCurrentTemperatureAlarmStatus();

        /// <summary>
        /// Gets a boolean that indicates if the instrunt is connected.
        /// </summary>
        /// <value>
        /// True if the instrument is connected, false.
        /// </value>
        public bool IsConnectedToInstrument => (null != _xfeControllerManager) && _xfeControllerManager.IsConnectedToInstrument();

        /// <summary>
        /// Terminates the server.
        /// </summary>
        public void Terminate()
        {
            // The manager's monitor task is stopped first and the manager is closed afterwards.
            // The field keeps the closed manager, so IsOffline and the other reading properties
            // still query that object later.
            try
            {
                if (null != _xfeControllerManager)
                {
                    _xfeControllerManager.KillMonitorTask();
                    _xfeControllerManager.Close();
                }
            }
            catch (Exception exception)
            {
                // Failures while stopping are recorded through ExceptionHelper and not rethrown,
                // so Terminate always returns normally.
                ExceptionHelper.HandleException(exception);
            }
        }

        /// <summary>
        /// Resets the temp or alarm.
        /// </summary>
        public void ResetTempOORAlarm()
        {
            // Does nothing before startup has built the manager. Failures are recorded through
            // ExceptionHelper instead of being thrown.
            try
            {
                if (null != _xfeControllerManager)
                {
                    _xfeControllerManager.ResetTemperatureAlarm();
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        /// <summary>
        ///  Sets the barcode for the cartridge and cartridge plate
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns>true if the barcode is accepted, False if the barcode is rejected</returns>
        public bool SetBarcodeAndContinue(string barcode)
        {
            // Returns false in three cases: no manager yet, the manager threw, or the manager
            // rejected the barcode. The caller cannot tell these cases apart.
            try
            {
                if (null != _xfeControllerManager)
                {
                    return _xfeControllerManager.SetBarcodeAndContinue(barcode);
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }

            return false;
        }

        /// <summary>
        /// Opens or closes the tray for barcode swiping.
        /// </summary>
        /// <param name="open">true means opens the tray for swipping of barcode, false means close the tray after swipping the barcode </param>
        /// <returns>The result reported by the controller, false if no controller is available.</returns>
        public bool OpenTrayForBarcode(bool open)
        {
            // Same pattern as SetBarcodeAndContinue. The manager's answer is returned when it
            // exists; a missing manager or an exception gives false.
            try
            {
                if (null != _xfeControllerManager)
                {
                    return _xfeControllerManager.OpenTrayForBarcode(open);
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }

            return false;
        }

        public void SetAmberLED(bool status)
        {
        }
        /// <summary>
        ///  Starts listening for manual barcode input, alters the UI to allow barcode entry
        /// </summary>
        public void EnableManualBarcodeInput()
        {
            // Silently does nothing until the manager exists. Exceptions go to ExceptionHelper.
            try
            {
                if (null != _xfeControllerManager)
                {
                    _xfeControllerManager.EnableManualBarcodeInput();
                }
            }
            catch (Exception exception)
            { ExceptionHelper.HandleException(exception); }
        }



        /// <summary>
        /// Starts the server in the provided directory.
        /// The message queue is created with creation of server instance.
        /// </summary>
        public void Start()
        {
            // Returns as soon as StartServices is queued on a thread-pool task. The caller learns
            // the outcome only from SystemStatusChangeEvent and from IsRunning and IsInitializing.
            try
            {
                TraceHelper.WriteInfo("Start;");

                // This catch covers only the scheduling of the task. Errors inside StartServices
                // are handled by its own try blocks.
                Task.Factory.StartNew(StartServices);


            }

            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        /// <summary>
        /// Builds the entry using the local time and the process item that
        /// AuditLogEntry.AuditLogItem derives from the type, then hands it to AuditLogManager. This
        /// method has no catch, so a failure there propagates to the caller.
        /// </summary>
        public void AddEntryToAuditLog(AuditLogEntryType Type, string Details)
        {
            AuditLogEntry _logEntry = new AuditLogEntry();
            _logEntry.TimeStamp = DateTime.Now;
            _logEntry.LogType = Type;
            _logEntry.ProcessItem = AuditLogEntry.AuditLogItem(Type);
            _logEntry.Details = Details;
            AuditLogManager.AddAuditLogEntry(_logEntry);
        }

        /// <summary>
        /// Publish error.
        /// </summary>
        /// <param name="Message">The message.</param>
        public void PublishError(string Message)
        {
            // Make an entry in the instrument audit log
            AddEntryToAuditLog(AuditLogEntryType.Error, Message);

            // Written after the audit entry, so this trace line appears only once
            // AddEntryToAuditLog has returned.
            TraceHelper.WriteError(Message);
        }


        /// <summary>
        /// Publish error.
        /// </summary>
        /// <param name="format">The message format.</param>
        /// <param name="args">The format arguments.</param>
        public void PublishError(string format, params object[] args)
        {
            // Make an entry in the instrument audit log
            AddEntryToAuditLog(AuditLogEntryType.Error, string.Format(format, args));

            // The format is expanded once for each sink. The args must match the placeholders, or
            // string.Format throws FormatException before the audit entry is made.
            TraceHelper.WriteError(string.Format(format, args));
        }

        /// <summary>
        /// Start server.
        /// </summary>
        private void StartServices()
        {
            // The outer try catches anything not handled by the inner steps. The order of the
            // steps matters: status event, assay service, subscriptions, then the connection
            // check.
            try
            {
                TraceHelper.WriteInfo("StartServices;");

                // The first step only publishes ServicesBeingStarted. StartStatusService returns
                // ServicesFailedToStart only when that publish throws, and in that case startup
                // stops here.
                var serviceResult = StartStatusService();

                if (serviceResult == SystemStatusChangeEventType.ServicesFailedToStart)
                {
                    // Cleared here because the early return skips the assignment at the end of the
                    // method.
                    _initializing = false;
                    return;
                }

                // Hands the metrics service to the audit log manager before the controller manager
                // is built with the same audit manager.
                AuditLogManager.MetricsLogService = MetricsLogService;
                // Best effort: a failed publish is recorded and startup carries on.
                try { EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesBeingStarted)); }
                catch (Exception exception) { ExceptionHelper.HandleException(exception); /* This is best effort. */ }

                try
                {
                    // Creates and connects the manager. StartAssayService rethrows on failure, and
                    // the catch below handles it.
                    StartAssayService();
                }
                catch (Exception exception)
                {
                    // After a failure the field holds a constructed but unconnected manager, or
                    // null if construction threw. IsRunning stays false either way, so the gated
                    // properties still read false.
                    PublishError("XFEServiceProxy.StartServices; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                    ExceptionHelper.ShowException(exception);
                    TraceHelper.WriteInfo("StartServices; Instrument is not connected");
                    // Subscribers see InstrumentNotConnected on this path, after the
                    // ServicesFailedToStart event that StartAssayService already published.
                    EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.InstrumentNotConnected));
                    // Cleared here because this return also skips the final assignment.
                    _initializing = false;
                    return;
                }

                // Subscribe to events
                var keepSubscriptionAlive = true;

                // Subscriptions are made only after the manager exists, because every handler uses
                // it. If startup returned earlier, none of these handlers is registered.
                EventAggregator
                    .GetEvent<ClientAttentionRequestedEvent_BG>()
                    .Subscribe(OnClientAttentionRequested, keepSubscriptionAlive);

                // Each change of the tray temperature settings re-sends the current heater and
                // drift configuration to the manager.
                EventAggregator
                    .GetEvent<TrayTemperatureSettingsChangeEvent>()
                    .Subscribe(OnTrayTemperatureSettingsChange, keepSubscriptionAlive);

                // Forwards the background-correction flag carried by the event to the manager.
                EventAggregator
                    .GetEvent<RuntimeCalculationSettingsChangeEvent>()
                    .Subscribe(OnRuntimeCalculationSettingsChange, keepSubscriptionAlive);

                // Reboot requests update the reboot-warning delay in configuration and may restart
                // the machine.
                EventAggregator
                    .GetEvent<RebootRequestEvent>()
                    .Subscribe(OnRebootRequestEvent, keepSubscriptionAlive);

                // ClientAttentionRequestedEvent_BG gets a second subscriber here, delivered on a
                // background thread. The first subscription uses Prism's default publisher-thread
                // option, so each such event reaches both handlers.
                EventAggregator
                    .GetEvent<ClientAttentionRequestedEvent_BG>()
                    .Subscribe(OnClientAttentionRequestedEvent, ThreadOption.BackgroundThread, keepSubscriptionAlive);

                TraceHelper.WriteInfo("StartServices; Checking if instrument is connected");

                // Only a connected instrument leads to IsRunning being set. Otherwise the manager
                // exists but the service stays not running.
                if (_xfeControllerManager.IsConnectedToInstrument())
                {
                    TraceHelper.WriteInfo("StartServices; Instrument is connected");
                    // Fill in version information
                    string softwareVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;
                    // The software version is this assembly's ProductVersion. The same object is
                    // then passed to the manager to fill its remaining fields.
                    _versionInfo.SoftwareVersion = softwareVersion;

                    _xfeControllerManager.FillVersionInfo(_versionInfo);

                    // Default used when the query returns no rows or is not implemented.
                    DateTime dt = DateTime.Now;
                    // The boot time comes from WMI; where there is none (Mono), the start time stands for it.
                    try
                    {
                        // Restricts the query to the primary OS instance. LastBootUpTime comes
                        // back as a CIM datetime string, which ManagementDateTimeConverter turns
                        // into a local DateTime. Only NotImplementedException is swallowed below.
                        // Any other WMI exception goes to the outer catch, which ends startup
                        // before IsRunning is set.
                        ManagementObjectSearcher theSerached = new ManagementObjectSearcher(new SelectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary='true'"));

                        foreach (ManagementObject mo in theSerached.Get())
                        {
                            // If several rows are returned, the last one wins.
                            dt = ManagementDateTimeConverter.ToDateTime(mo.Properties["LastBootUpTime"].Value.ToString());

                            string date1 = dt.ToLongDateString();
                            string time1 = dt.ToLongTimeString();
                        }
                    }
                    catch (NotImplementedException) { }

                    // Starts metrics logging with the barcode and autozero state, the boot time
                    // found above, the serial and the instrument type. The false and null
                    // arguments are passed as they appear.
                    MetricsLogService.StartService(_xfeControllerManager.IsConnectedToBarcode(),
                        _xfeControllerManager.IsInitialAutozeroValid(),
                        dt,
                        false,
                        _xfeControllerManager.InstrumentSerial, null, _xfeControllerManager.CurrentInstrumentType);

                    // ServicesStarted is published before IsRunning becomes true. A subscriber
                    // that runs synchronously on this thread therefore still sees IsRunning and
                    // the gated Can properties as false.
                    EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesStarted, string.Empty, _xfeControllerManager.InstrumentSerial));
                    IsRunning = true;

                    // The barcode check decides which status event follows ServicesStarted.
                    if (_xfeControllerManager.IsConnectedToBarcode())
                    {
                        TraceHelper.WriteInfo("StartServices; Barcode is connected");
                        EventAggregator.GetEvent<SystemStatusChangeEvent>().
                            Publish(new SystemStatusChange(SystemStatusChangeEventType.BarcodeScannerConnected, string.Empty, _xfeControllerManager.InstrumentSerial));
                    }
                    else
                    {
                        // With no barcode scanner the LED is set red directly on the manager. This
                        // bypasses the Set LED methods, so _StatusLEDColor and _currentStatusColor
                        // are not updated.
                        _xfeControllerManager.SetStatusLED(LEDColor.Red, true);
                        TraceHelper.WriteInfo("StartServices; Barcode is not connected");
                        EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.BarcodeScannerNotConnected));
                    }
                }
                else
                {
                    // Here the manager exists but has no instrument, so IsRunning stays false and
                    // the gated properties keep reading false.
                    TraceHelper.WriteInfo("StartServices; Instrument is not connected");
                    EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.InstrumentNotConnected));
                }
            }
            catch (Exception exception)
            {
                // Cleared in the catch as well. The assignment after the block repeats it.
                _initializing = false;
                PublishError("XFEServiceProxy.StartServices; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.ShowException(exception); /* best attempt - don't throw. */
            }
            // Reached after success, after the not-connected path and after the outer catch. The
            // early returns above clear the flag themselves.
            _initializing = false;
        }

        private void StartAssayService()
        {
            try
            {
                // Announces the assay service by name before the manager is built.
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesBeingStarted, "Assay Service", ""));

                // Every imported service is passed into the manager's constructor, so all MEF
                // imports must be set before Start is called.
                _xfeControllerManager = new XfeNewControllerManager(EventAggregator,
                                                                        RuntimeCalculator,
                                                                        FileManager,
                                                                        AuditLogManager,
                                                                        CalibrationFileManager,
                                                                        CartridgeService,
                                                                        PlateService,
                                                                        ConfigurationService,
                                                                        CartridgeBarcodeService,
                                                                        PlateBarcodeService,
                                                                        AppAndInstrumentLocator,
                                                                        TestServiceProvider,
                                                                        MetricsLogService,
                                                                        KitBarcodeService);
                // Connect runs before SetDeviceType. If Connect throws, the field already holds
                // the unconnected manager.
                _xfeControllerManager.Connect();

                // SetDeviceType catches its own errors, so a configuration failure does not fail
                // startup.
                SetDeviceType();
            }
            catch (Exception exception)
            {
                // Records the error, publishes ServicesFailedToStart and rethrows. StartServices
                // therefore also sees the failure and publishes InstrumentNotConnected.
                PublishError("XFEServiceProxy.StartAssayService; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception);
                EventAggregator.GetEvent<SystemStatusChangeEvent>().
                            Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart, "Assay Service", ""));
                throw;
            }
        }

        /// <summary>
        /// Set the device type in the configuration to the supported instrument type
        /// </summary>
        private void SetDeviceType()
        {
            try
            {

                // The target is fixed to XFe96, whatever instrument the manager connected to.
                InstrumentTypes deviceType = InstrumentTypes.XFe96;

                // The stored device type is read as a plain string.
                string currentDeviceType = ConfigurationService.Get<string>(ConfigurationSetting.DeviceType);

                // Compared as strings via the enum's ToString. The setting is written, and the
                // change event published, only when the two differ, so repeated starts with the
                // same stored value do nothing.
                if (currentDeviceType != deviceType.ToString())
                {
                    ConfigurationService.Set(ConfigurationSetting.DeviceType, deviceType.ToString(), "");

                    // The message embeds the previous and the new value. A stored value of XFe24
                    // would read "Device configuration has changed from XFe24 to XFe96".
                    EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(
                                       SystemStatusChangeEventType.DeviceConfigurationChanged, String.Format("Device configuration has changed from {0} to {1}", currentDeviceType, deviceType),
                                       ""));
                }
            }
            catch (Exception exception)
            {
                // Recorded and announced as ServicesFailedToStart but not rethrown, so
                // StartAssayService completes and startup continues.
                PublishError("XFEServiceProxy.SetDeviceType; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception);
                EventAggregator.GetEvent<SystemStatusChangeEvent>().
                    Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart, "Device configuration error", ""));
            }
        }


        private SystemStatusChangeEventType StartStatusService()
        {
            // Starts as ServicesBeingStarted, which also serves as the success value StartServices
            // compares against.
            SystemStatusChangeEventType returnError = SystemStatusChangeEventType.ServicesBeingStarted;
            try
            {
                var servicesStatusEvent = new SystemStatusChange(returnError, "Status Service", "");
                // Any exception while getting or publishing the event switches the result to
                // ServicesFailedToStart.
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(servicesStatusEvent);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.StartStatusService; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception);
                returnError = SystemStatusChangeEventType.ServicesFailedToStart;
                var servicesStatusEvent = new SystemStatusChange(returnError, "Status Service", "");
                // The failure event goes through the same aggregator. If this publish also throws,
                // the exception leaves this method and reaches StartServices' outer catch.
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(servicesStatusEvent);
            }
            return returnError;
        }

        #region Communications Events

        private void OnClientAttentionRequested(ClientAttentionRequestedEventArgs clientAttentionRequestedEventArgs)
        {
            try
            {
                // Logs every attention request, including types this handler ignores.
                TraceHelper.WriteInfo("OnClientAttentionRequested; {0}: {1}", clientAttentionRequestedEventArgs.ClientAttentionRequest, clientAttentionRequestedEventArgs.MessageText);
                ClientAttentionRequest clientAttentionRequest = clientAttentionRequestedEventArgs.ClientAttentionRequest;
                // Joins the current assay's kit barcode and kit SWID with a space: barcode ABC and
                // SWID 7 give "ABC 7". It stays empty when there is no current assay.
                string Qualifier = "";
                if (_xfeControllerManager.CurrentAssay != null)
                    Qualifier = _xfeControllerManager.CurrentAssay.AssayKitBarcode + " " + _xfeControllerManager.CurrentAssay.AssayKitSWID;

                // Only the three end-of-assay requests are handled. Any other request type falls
                // through without a default branch.
                switch (clientAttentionRequest)
                {
                    // These cases read CurrentAssay without the null check used for Qualifier. A
                    // null assay throws and ends in the catch below.
                    case ClientAttentionRequest.AssayFailed:
                        // When O2 is absent, the run is closed with null calibrations instead of
                        // indexing. When O2 is present, the pH entry is indexed without its own
                        // check.
                        if (_xfeControllerManager.CurrentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName.ContainsKey("O2"))
                        {
                            MIRONO.Client.Domain.Assay.Data.AnalyteCalibration o2Cal = _xfeControllerManager.CurrentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"];
                            MIRONO.Client.Domain.Assay.Data.AnalyteCalibration pHCal = _xfeControllerManager.CurrentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"];

                            // EndRun records a failed run, passing false as the success flag,
                            // along with the barcodes, calibrations, temperatures, qualifier and
                            // assay type.
                            MetricsLogService.EndRun(_xfeControllerManager.CurrentAssay.Name, false, _xfeControllerManager.CurrentAssay.PlateBarcode,
                                                        _xfeControllerManager.CurrentAssay.CartridgeBarcode, o2Cal, pHCal, _xfeControllerManager.CurrentAssay.AssayDataSet.EnvironmentDataModifiers.Temperature,
                                                        _xfeControllerManager.CurrentAssay.AssayDataSet.CalibrationStartTemperature, _xfeControllerManager.CurrentAssay.AssayDataSet.CalibrationEndTemperature, Qualifier, _xfeControllerManager.CurrentAssay.AssayType);
                        }
                        else
                        {
                            MetricsLogService.EndRun(_xfeControllerManager.CurrentAssay.Name, false, _xfeControllerManager.CurrentAssay.PlateBarcode,
                                                        _xfeControllerManager.CurrentAssay.CartridgeBarcode, null, null, _xfeControllerManager.CurrentAssay.AssayDataSet.EnvironmentDataModifiers.Temperature,
                                                        _xfeControllerManager.CurrentAssay.AssayDataSet.CalibrationStartTemperature, _xfeControllerManager.CurrentAssay.AssayDataSet.CalibrationEndTemperature, Qualifier, _xfeControllerManager.CurrentAssay.AssayType);
                        }
                        // A negative RebootWarningDelayMinutes, such as the -1 that
                        // OnRebootRequestEvent stores at assay end, is replaced by minutes since
                        // boot minus the maximum interval in minutes. The (int) cast truncates
                        // fractional minutes. Example: 50 hours since boot with a 48-hour limit
                        // gives 3000 - 2880 = 120.
                        if ((ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).RebootWarningDelayMinutes < 0)
                        {
                            int maxBootInterval = (ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).MaximumBootIntervalDurationHours;
                            (ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).RebootWarningDelayMinutes = (int)MetricsLogService.TimeSinceLastBoot.TotalMinutes - (maxBootInterval * 60);
                            // Persists the recomputed delay so it survives a restart of the
                            // application.
                            ConfigurationService.SaveInstrumentConfigurationData();
                        }
                        break;

                    // Passed and ended assays both report success. They index O2 and pH directly,
                    // so an assay without either calibration throws here and the error is only
                    // recorded.
                    case ClientAttentionRequest.AssayPassed:
                        // These lookups run before EndRun, so a missing key means the metrics run
                        // is never closed for this assay.
                        MIRONO.Client.Domain.Assay.Data.AnalyteCalibration o2Cal2 = _xfeControllerManager.CurrentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"];
                        MIRONO.Client.Domain.Assay.Data.AnalyteCalibration pHCal2 = _xfeControllerManager.CurrentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"];
                        MetricsLogService.EndRun(_xfeControllerManager.CurrentAssay.Name, true, _xfeControllerManager.CurrentAssay.PlateBarcode,
                                                        _xfeControllerManager.CurrentAssay.CartridgeBarcode, o2Cal2, pHCal2, _xfeControllerManager.CurrentAssay.AssayDataSet.EnvironmentDataModifiers.Temperature,
                                                        _xfeControllerManager.CurrentAssay.AssayDataSet.CalibrationStartTemperature, _xfeControllerManager.CurrentAssay.AssayDataSet.CalibrationEndTemperature, Qualifier, _xfeControllerManager.CurrentAssay.AssayType);
                        // Same reboot-delay refresh as in the failed case, with the same
                        // arithmetic.
                        if ((ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).RebootWarningDelayMinutes < 0)
                        {
                            int maxBootInterval = (ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).MaximumBootIntervalDurationHours;
                            (ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).RebootWarningDelayMinutes = (int)MetricsLogService.TimeSinceLastBoot.TotalMinutes - (maxBootInterval * 60);
                            ConfigurationService.SaveInstrumentConfigurationData();
                        }
                        break;

                    // Handled exactly like AssayPassed, including success true.
                    case ClientAttentionRequest.AssayEnded:
                        MIRONO.Client.Domain.Assay.Data.AnalyteCalibration o2Cal3 = _xfeControllerManager.CurrentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"];
                        MIRONO.Client.Domain.Assay.Data.AnalyteCalibration pHCal3 = _xfeControllerManager.CurrentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"];
                        MetricsLogService.EndRun(_xfeControllerManager.CurrentAssay.Name, true, _xfeControllerManager.CurrentAssay.PlateBarcode,
                                                        _xfeControllerManager.CurrentAssay.CartridgeBarcode, o2Cal3, pHCal3, _xfeControllerManager.CurrentAssay.AssayDataSet.EnvironmentDataModifiers.Temperature,
                                                        _xfeControllerManager.CurrentAssay.AssayDataSet.CalibrationStartTemperature, _xfeControllerManager.CurrentAssay.AssayDataSet.CalibrationEndTemperature, Qualifier, _xfeControllerManager.CurrentAssay.AssayType);
                        // Same reboot-delay refresh as the other two cases.
                        if ((ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).RebootWarningDelayMinutes < 0)
                        {
                            int maxBootInterval = (ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).MaximumBootIntervalDurationHours;
                            (ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).RebootWarningDelayMinutes = (int)MetricsLogService.TimeSinceLastBoot.TotalMinutes - (maxBootInterval * 60);
                            ConfigurationService.SaveInstrumentConfigurationData();
                        }
                        break;
                }
            }

            catch (Exception exception)
            {
                // Any exception, including a missing assay or calibration, is recorded and
                // swallowed, so the handler always returns normally.
                PublishError("XFEServiceProxy.OnClientAttentionRequested; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
            }
        }

        private void OnClientAttentionRequestedEvent(ClientAttentionRequestedEventArgs e)
        {
            // Guards against a null payload on the background-thread delivery.
            if (e == null)
                return;
            // Only a ServiceRequired request without a cancel option clears the manager's
            // service-required warning. With ShowCancel true the warning stays. This handler has
            // no try/catch.
            if (e.ClientAttentionRequest == ClientAttentionRequest.ServiceRequired && e.ShowCancel == false)
            {
                _xfeControllerManager.ResetServiveRequiredWarning();
            }
        }
        private void OnRebootRequestEvent(RebootRequestEventArgs rebootRequestEventArgs)
        {
            try
            {
                // Logs the request type and message before any configuration change.
                TraceHelper.WriteInfo("OnRebootRequestEvent; Reboot Requested {0}: {1}", rebootRequestEventArgs.Type, rebootRequestEventArgs.Message);
                // Only RebootNow sets this flag. Every other type only adjusts the delay.
                bool needReboot = false;
                // Read once up front. The as cast yields null for another configuration type,
                // which then throws here and is caught below.
                int maxBootInterval = (ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).MaximumBootIntervalDurationHours;
                switch (rebootRequestEventArgs.Type)
                {
                    // Stores -1, the negative value that OnClientAttentionRequested replaces after
                    // the next assay finishes.
                    case RebootRequestType.AssayEnd:
                        (ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).RebootWarningDelayMinutes = -1;
                        ConfigurationService.SaveInstrumentConfigurationData();
                        break;
                    // Stores minutes since boot minus the limit in minutes, plus 10080 minutes.
                    // Example: 50 h since boot and a 48 h limit give 3000 - 2880 + 10080 = 10200.
                    case RebootRequestType.SnoozeOneWeek:
                        (ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).RebootWarningDelayMinutes =
                            (int)MetricsLogService.TimeSinceLastBoot.TotalMinutes -
                            (maxBootInterval * 60) + (60 * 24 * 7); // One week from today
                        ConfigurationService.SaveInstrumentConfigurationData();
                        break;
                    // With the same figures this stores 3000 - 2880 + 30 = 150.
                    case RebootRequestType.SnoozeSixHours:
                        (ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).RebootWarningDelayMinutes =
                            (int)MetricsLogService.TimeSinceLastBoot.TotalMinutes -
                            (maxBootInterval * 60) + 30; // 30 Minutes from now (last minute)
                        ConfigurationService.SaveInstrumentConfigurationData();
                        break;
                    // Configuration is left untouched. The restart happens after the warning is
                    // logged and reset.
                    case RebootRequestType.RebootNow:
                        needReboot = true;
                        break;
                    // Adds 1440 minutes. With the same figures: 3000 - 2880 + 1440 = 1560.
                    case RebootRequestType.Snooze24Hours:
                        (ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).RebootWarningDelayMinutes =
                            (int)MetricsLogService.TimeSinceLastBoot.TotalMinutes -
                            (maxBootInterval * 60) + (60 * 24); // 24 hours from today
                        ConfigurationService.SaveInstrumentConfigurationData();
                        break;
                }

                // Every request type, including ones the switch does not list, is written to the
                // metrics log with the current local time.
                MetricsLogService.WriteRebootWarning(DateTime.Now, rebootRequestEventArgs.Message);

                // Called for every request, and called again in the else branch when no restart
                // follows.
                _xfeControllerManager.ResetRebootWarning();

                if (needReboot)
                {
                    // Launches the Windows shutdown command with /r, which restarts the machine.
                    // Process.Start returns without waiting for it.
                    System.Diagnostics.Process.Start("ShutDown", "/r");
                }
                else
                {
                    _xfeControllerManager.ResetRebootWarning();
                }
            }

            catch (Exception exception)
            {
                // The logged prefix names OnClientAttentionRequested, so errors from reboot
                // handling appear under that name in the audit log.
                PublishError("XFEServiceProxy.OnClientAttentionRequested; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
            }
        }


        private void OnTrayTemperatureSettingsChange(DateTime ChangeTime)
        {
            // The event's timestamp is ignored. The heater state is read again for the trace.
            TraceHelper.WriteInfo("OnTrayTemperatureSettingsChange; {0}", ConfigurationService.Get<bool>(ConfigurationSetting.HeaterOn));
            // All four values are read fresh from configuration, so the manager always receives
            // the stored settings rather than anything carried by the event.
            _xfeControllerManager.SetTemperatureMonitoringInfo(ConfigurationService.Get<bool>(ConfigurationSetting.HeaterOn), ConfigurationService.Get<bool>(ConfigurationSetting.TrayTargetTemperatureDriftOn),
                                                            ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDrift),
                                                            ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature));
        }

        private void OnRuntimeCalculationSettingsChange(bool DoBackgroundCorrection)
        {
            TraceHelper.WriteInfo("OnRuntimeCalculationSettingsChange; {0}", DoBackgroundCorrection);
            // Passes the event's flag through unchanged. No try/catch, so a missing manager throws
            // into the aggregator.
            _xfeControllerManager.SetRuntimeDoBackgroundCorrection(DoBackgroundCorrection);

        }

        #endregion

        #region Assay Runtime

        public void StartAssay(IXfeAssay IXfeAssay)
        {
            // Null is rejected synchronously, before any task is queued. This is the only error
            // the caller sees directly.
            if (null == IXfeAssay)
            {
                throw new ArgumentNullException("IXfeAssay");
            }

            try
            {
                TraceHelper.WriteInfo("StartAssay; was called");
                // The lambda captures the assay reference. The work runs later on a pool thread,
                // and its failures surface only as events and log entries.
                Task.Factory.StartNew(() => StartAssayAsync(IXfeAssay));
            }
            catch (Exception exception)
            {
                // This catch covers only scheduling the task.
                PublishError("XFEServiceProxy.StartAssay; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception);
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }


        private void StartAssayAsync(IXfeAssay assay)
        {
            try
            {
                TraceHelper.WriteInfo("StartAssayAsync;");

                String TotalMemory;
                String Available;
                // Total and available memory are logged as ErrorJustInfo entries before the run
                // starts.
                ExceptionHelper.GetMemoryStatus(out TotalMemory, out Available);
                String message = "StartAssayAsync; Memory status before start Total: " + TotalMemory + " Available: " + Available;
                TraceHelper.WriteInfo(message);
                AddEntryToAuditLog(AuditLogEntryType.ErrorJustInfo, message);

                long mem = System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64; // The amount of memory, in bytes, allocated for the associated process that cannot be shared with other processes.
                // Divides by 1,000,000, giving decimal megabytes truncated to a whole number:
                // 734,003,200 bytes shows as 734.
                mem = mem / 1000000;   // Show memory in megabytes
                message = "StartAssayAsync; Memory Used by XFE: " + mem.ToString() + "Mb ";
                TraceHelper.WriteInfo(message);
                AddEntryToAuditLog(AuditLogEntryType.ErrorJustInfo, message);

                // The manager starts the assay before AssayBeingStarted is published and before
                // the metrics run opens. If StartAssay throws, neither happens and
                // ServicesFailedToStart is published instead.
                _xfeControllerManager.StartAssay(assay);

                EventAggregator.
                    GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.AssayBeingStarted));

                // Opens the metrics run by name. OnClientAttentionRequested closes it with EndRun
                // when the assay fails, passes or ends.
                MetricsLogService.StartRun(assay.Name);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.StartAssayAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }


        public void StopAssay()
        {
            try
            {
                TraceHelper.WriteInfo("StopAssay;");

                // StopAssayPushed is announced before the stop is requested.
                EventAggregator.
                    GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.StopAssayPushed, "Stop Assay", ""));

                // Called directly rather than queued, so StopAssay blocks until the manager's
                // StopAssay returns.
                StopAssayAsync();
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.StopAssay; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        private void StopAssayAsync()
        {
            try
            {
                // Without a manager this throws, and the catch reports ServicesFailedToStart.
                _xfeControllerManager.StopAssay();
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.StopAssayAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        public void CancelAssay()
        {
            // Published outside the try and before anything is queued, so an exception from
            // publishing reaches the caller.
            EventAggregator.
                GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.CancelAssayPushed, "Cancel Assay", ""));
            try
            {
                TraceHelper.WriteInfo("CancelAssay;");
                // Cancelling uses the manager's StopAssay, the same call StopAssay makes, but on a
                // pool thread.
                Task.Factory.StartNew(this.CancelAssayAsync);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.CancelAssay; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception);
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        private void CancelAssayAsync()
        {
            try
            {
                TraceHelper.WriteInfo("CancelAssayAsync;");
                // Without a manager the cancel quietly does nothing beyond the trace.
                if (null != _xfeControllerManager)
                {
                    _xfeControllerManager.StopAssay();
                }
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.CancelAssayAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception);
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        public void IgnoreErrorInAssay()
        {
            TraceHelper.WriteInfo("IgnoreErrorInAssay;");
            try
            {
                // Queued on a pool thread. The caller gets no result, only events on failure.
                Task.Factory.StartNew(this.IgnoreErrorInAssayAsync);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.IgnoreErrorInAssay; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        private void IgnoreErrorInAssayAsync()
        {
            try
            {
                TraceHelper.WriteInfo("IgnoreErrorInAssayAsync;");
                // No null guard. Without a manager this throws and is reported as
                // ServicesFailedToStart.
                _xfeControllerManager.IgnoreErrorInAssay();
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.IgnoreErrorInAssayAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }

        }


        public void PauseAssay()
        {
            // Synchronous, with no null check or try/catch, so any exception reaches the caller.
            _xfeControllerManager.PauseAssay();
        }

        private void PauseAssayAsync()
        {
            try
            {
                TraceHelper.WriteInfo("PauseAssayAsync;");
                if (null != _xfeControllerManager)
                {
                    _xfeControllerManager.PauseAssay();
                }
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.PauseAssayAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception);
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        public void ContinueAssay(int ContinueCondition)
        {
            // The condition reaches the task through the shared field rather than a closure, so it
            // must be written before StartNew.
            _continueCondition = ContinueCondition;
            TraceHelper.WriteInfo("ContinueAssay;");
            try
            {
                Task.Factory.StartNew(this.ContinueAssayAsync);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.ContinueAssay; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception);
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        private void ContinueAssayAsync()
        {
            try
            {
                TraceHelper.WriteInfo("ContinueAssayAsync;");
                // Without a manager the continue is skipped, but AssayBeingStarted is still
                // published.
                if (null != _xfeControllerManager)
                {
                    _xfeControllerManager.ContinueAssay(_continueCondition);
                }
                // also publish to subsystem event topic:
                EventAggregator.
                    GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.AssayBeingStarted));
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.ContinueAssayAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }



        public bool LoadFirmware(string FileName)
        {
            // Synchronous pass-through. The manager's answer is returned unchanged and exceptions
            // reach the caller.
            return _xfeControllerManager.LoadFirmware(FileName);
        }
        public void ContinueLoadFirmware()
        {
            // Forwarded synchronously to the manager, with no guard or catch.
            _xfeControllerManager.ContinueLoadFirmware();

        }

        public void CancelLoadFirmware()
        {
            // Forwarded synchronously to the manager, with no guard or catch.
            _xfeControllerManager.CancelLoadFirmware();
        }

        public void RaiseProbes()
        {
            TraceHelper.WriteInfo("RaiseProbes;");
            try
            {
                // Queued on a pool thread. The caller does not wait for the move.
                Task.Factory.StartNew(this.RaiseProbesAsync);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxyRaiseProbes; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        private void RaiseProbesAsync()
        {
            try
            {
                TraceHelper.WriteInfo("RaiseProbesAsync;");
                // True raises the probes. LowerProbesAsync passes false.
                var moveStatus = _xfeControllerManager.MoveProbes(true);
                // Idle and MoveSuccessful both count as success. Any other motor status goes
                // through PublishError, so it reaches the audit log, but no failure event is
                // published.
                if ((moveStatus != MotorStatus.Idle) && (moveStatus != MotorStatus.MoveSuccessful))
                {
                    PublishError("XFEServiceProxy.RaiseProbesAsync; Move not successful");
                }
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.RaiseProbesAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        public void LowerProbes()
        {
            TraceHelper.WriteInfo("LowerProbes;");
            try
            {
                // Queued on a pool thread, like RaiseProbes.
                Task.Factory.StartNew(this.LowerProbesAsync);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.LowerProbes; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        private void LowerProbesAsync()
        {
            try
            {
                TraceHelper.WriteInfo("LowerProbesAsync;");
                MotorStatus moveStatus = _xfeControllerManager.MoveProbes(false);
                // Same success rule as RaiseProbesAsync: only Idle or MoveSuccessful pass.
                if ((moveStatus != MotorStatus.Idle) && (moveStatus != MotorStatus.MoveSuccessful))
                {
                    PublishError("XFEServiceProxy.LowerProbesAsync; Move not successful");
                }
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.LowerProbesAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }


        public void StripCartridge()
        {
            TraceHelper.WriteInfo("StripCartridge;");
            try
            {
                // Queued on a pool thread. The outcome is visible only in logs and events.
                Task.Factory.StartNew(this.StripCartridgeAsync);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.StripCartridge; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        private void StripCartridgeAsync()
        {
            try
            {
                TraceHelper.WriteInfo("StripCartridgeAsync;");
                // A false result is only traced, not written to the audit log, unlike the probe
                // moves.
                if (!_xfeControllerManager.StripCartridge())
                {
                    TraceHelper.WriteError("Unload Cartridge not successful");
                }
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.StripCartridgeAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        public void LoadCartridge()
        {
            TraceHelper.WriteInfo("LoadCartridge;");
            try
            {
                // Queued on a pool thread, like StripCartridge.
                Task.Factory.StartNew(this.LoadCartridgeAsync);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.LoadCartridge; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        private void LoadCartridgeAsync()
        {
            try
            {
                TraceHelper.WriteInfo("LoadCartridgeAsync;");
                // A false result is only traced.
                if (!_xfeControllerManager.LoadCartridge())
                {
                    TraceHelper.WriteError("LoadCartridgeAsync; Load Cartridge not successful");
                }
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.LoadCartridgeAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        public void TrayIn()
        {
            TraceHelper.WriteInfo("TrayIn;");
            try
            {
                // Queued on a pool thread.
                Task.Factory.StartNew(this.TrayInAsync);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.TrayIn; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        private void TrayInAsync()
        {
            try
            {
                TraceHelper.WriteInfo("TrayInAsync;");
                // false moves the tray in, and TrayOutAsync passes true. A failed move is only
                // traced.
                MotorStatus moveStatus = _xfeControllerManager.MoveTray(false);
                if ((moveStatus != MotorStatus.Idle) && (moveStatus != MotorStatus.MoveSuccessful))
                {
                    TraceHelper.WriteError("TrayInAsync; Move not successful");
                }
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.TrayInAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        public void TrayOut()
        {
            TraceHelper.WriteInfo("TrayOut;");
            try
            {
                // Queued on a pool thread.
                Task.Factory.StartNew(this.TrayOutAsync);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.TrayOut; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        private void TrayOutAsync()
        {
            try
            {
                TraceHelper.WriteInfo("TrayOutAsync;");
                // Same success rule as TrayInAsync: only Idle or MoveSuccessful pass.
                MotorStatus moveStatus = _xfeControllerManager.MoveTray(true);
                if ((moveStatus != MotorStatus.Idle) && (moveStatus != MotorStatus.MoveSuccessful))
                {
                    TraceHelper.WriteError("TrayOutAsync; Move not successful");
                }
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.TrayOutAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        public void StopProbes()
        {
            TraceHelper.WriteInfo("StopProbes;");
            try
            {
                // Queued on a pool thread.
                Task.Factory.StartNew(this.StopProbesAsync);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.StopProbes; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        private void StopProbesAsync()
        {
            try
            {
                // StopProbesAsync and StopTrayAsync both call the manager's StopMotors, so the two
                // commands behave the same here.
                _xfeControllerManager.StopMotors();
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.StopProbesAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }


        public void StopTray()
        {
            TraceHelper.WriteInfo("StopTray;");
            try
            {
                // Queued on a pool thread.
                Task.Factory.StartNew(this.StopTrayAsync);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.StopTray; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        private void StopTrayAsync()
        {
            try
            {
                // Same StopMotors call as StopProbesAsync.
                _xfeControllerManager.StopMotors();
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.StopTrayAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        public void ResetDoorTimer()
        {
            TraceHelper.WriteInfo("ResetDoorTimer;");
            try
            {
                // Queued on a pool thread. No result is returned.
                Task.Factory.StartNew(this.ResetDoorTimerAsync);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.LowerProbesAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        private void ResetDoorTimerAsync()
        {
            try
            {
                TraceHelper.WriteInfo("ResetDoorTimerAsync;");
                // No null guard. Without a manager this throws and is reported as
                // ServicesFailedToStart.
                _xfeControllerManager.ResetDoorTimer();
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.ResetDoorTimerAsync; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        public void CloseDoorNow()
        {
            TraceHelper.WriteInfo("CloseDoorNow;");
            try
            {
                // Queued on a pool thread.
                Task.Factory.StartNew(this.CloseDoorNowAsync);
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy CloseDoorNow Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        private void CloseDoorNowAsync()
        {
            try
            {
                TraceHelper.WriteInfo("CloseDoorNowAsync;");
                // No null guard, same as the other async workers.
                _xfeControllerManager.CloseDoorNow();
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy CloseDoorNowAsync Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ServicesFailedToStart));
            }
        }

        #endregion

        #region Barcode Reader

        public bool BarcodeConnected
        {
            get
            {
                // Unguarded read. Valid only after startup has built the manager.
                return _xfeControllerManager.IsBarcodeConnected();
            }
        }
        public bool BarcodeWandConnected
        {
            get
            {
                // Unguarded read with the same requirement.
                return _xfeControllerManager.IsBarcodeWandConnected();
            }
        }

        public bool BarcodeWandEnabled
        {
            get
            {
                // Reads and writes pass straight through to the manager's flag.
                return _xfeControllerManager.BarcodeWandEnabled;
            }
            set
            {
                _xfeControllerManager.BarcodeWandEnabled = value;
            }
        }


        #endregion

        public object FirstUsageWindow
        {
            get
            {
                // Plain storage. The value is not interpreted here.
                return _firstUsageWindow;
            }
            set
            {
                _firstUsageWindow = value;
            }
        }



        public void TurnOffHeater()
        {
            try
            {
                TraceHelper.WriteInfo("TurnOffHeater;");
                // Reports failures through ExceptionHelper.ShowException, as CloseController does,
                // rather than the HandleException used by most methods here.
                _xfeControllerManager.TurnOffTemperatureController();
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.TurnOffHeater; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.ShowException(exception);
            }
        }

        public void CloseController()
        {
            try
            {
                TraceHelper.WriteInfo("CloseController;");
                // The manager is closed before metrics logging. If Close throws, CloseService is
                // skipped.
                _xfeControllerManager.Close();
                TraceHelper.WriteInfo("CloseController; Sending command to Close metrics logging");
                MetricsLogService.CloseService();
            }
            catch (Exception exception)
            {
                PublishError("XFEServiceProxy.CloseController; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.ShowException(exception);
            }
        }


        public void Dispose()
        {
            try
            {
                if (null != _xfeControllerManager)
                {
                    // The manager is disposed first. The field is not set to null afterwards.
                    _xfeControllerManager.Dispose();
                }

                //SOLL EIGENTLICH NICHT GEMACHT WERDEN!
                //Subscriptions must persist from the time that they are set up until Instrument closes. So do not unsubscribe!
                EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Unsubscribe(OnClientAttentionRequested);
                // Removes the handlers that StartServices subscribed. If startup ended early,
                // there is nothing to remove.
                EventAggregator.GetEvent<TrayTemperatureSettingsChangeEvent>().Unsubscribe(OnTrayTemperatureSettingsChange);
                EventAggregator.GetEvent<RuntimeCalculationSettingsChangeEvent>().Unsubscribe(OnRuntimeCalculationSettingsChange);
                EventAggregator.GetEvent<RebootRequestEvent>().Unsubscribe(OnRebootRequestEvent);
                // Second removal on ClientAttentionRequestedEvent_BG, for the background-thread
                // handler.
                EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Unsubscribe(OnClientAttentionRequestedEvent);
            }
            catch (Exception exception)
            {
                // Errors during disposal are recorded and not rethrown.
                PublishError("XFEServiceProxy.Dispose; Exception Caught {0} {1}", exception.Message, exception.InnerException);
                ExceptionHelper.HandleException(exception); /* best attempt - don't throw. */
            }
        }

        /// <summary>
        /// This and the protocol-editing members below forward instruction queries and edits to the
        /// manager synchronously, with no null check or catch. Results and exceptions reach the
        /// caller unchanged.
        /// </summary>
        public bool CanDeleteInstruction(int InstructionPosition)
        {
            return _xfeControllerManager.CanDeleteInstruction(InstructionPosition);
        }


        public bool DeleteInstruction(int InstructionPosition)
        {
            return _xfeControllerManager.DeleteInstruction(InstructionPosition);
        }

        public bool ModifyCalibrateInstruction(bool NewEquilibrate)
        {
            return _xfeControllerManager.ModifyCalibrateInstruction(NewEquilibrate);
        }

        public bool ModifyInstructionName(int Position, string NewName)
        {
            return _xfeControllerManager.ModifyInstructionName(Position, NewName);
        }


        public bool ModifyInstructionNumCycles(int Position, int NewNumCycles)
        {
            return _xfeControllerManager.ModifyInstructionNumCycles(Position, NewNumCycles);
        }


        public bool ModifyInstructionMixDuration(int Position, TimeSpan NewTime)
        {
            return _xfeControllerManager.ModifyInstructionMixDuration(Position, NewTime);
        }

        public bool ModifyInstructionWaitDuration(int Position, TimeSpan NewTime)
        {
            return _xfeControllerManager.ModifyInstructionWaitDuration(Position, NewTime);
        }

        public bool ModifyInstructionMeasureDuration(int Position, TimeSpan NewTime)
        {
            return _xfeControllerManager.ModifyInstructionMeasureDuration(Position, NewTime);
        }


        public bool ModifyDoMeasureOfInjectionInstruction(int Position, bool NewDoMeasure)
        {
            return _xfeControllerManager.ModifyDoMeasureOfInjectionInstruction(Position, NewDoMeasure);
        }

        public bool ModifyPortsOfInjectionInstruction(int Position, System.Collections.Generic.List<object> NewPorts)
        {
            // The port list is passed through as object elements. Its contents are not checked
            // here.
            return _xfeControllerManager.ModifyPortsOfInjectionInstruction(Position, NewPorts);
        }



        public bool CanInsertInstruction(int InstructionPosition)
        {
            return _xfeControllerManager.CanInsertInstruction(InstructionPosition);
        }


        public bool InsertInstruction(int InstructionPosition, object NewInstruction)
        {
            // The new instruction is passed as object, uncast.
            return _xfeControllerManager.InsertInstruction(InstructionPosition, NewInstruction);
        }

        public bool CanModifyInstruction(int InstructionPosition)
        {
            return _xfeControllerManager.CanModifyInstruction(InstructionPosition);
        }

        public int GetCurrentInstructionPosition()
        {
            return _xfeControllerManager.GetCurrentInstructionPosition();
        }

        public bool IsCellPlateLoaded()
        {
            return _xfeControllerManager.IsCellPlateLoaded();
        }

        public bool InsertCommandInCustomCycleInstruction(int Position, int ComandPosition, object NewCommand)
        {
            // NewCommand is cast to InstrumentCommandBase. Any other non-null type throws
            // InvalidCastException before the manager is called.
            return _xfeControllerManager.InsertCommandInCustomCycleInstruction(Position, ComandPosition, (InstrumentCommandBase)NewCommand);
        }

        public bool DeleteCommandInCustomCycleInstruction(int Position, int ComandPosition)
        {
            return _xfeControllerManager.DeleteCommandInCustomCycleInstruction(Position, ComandPosition);
        }

        public bool MoveCommandInCustomCycleInstruction(int Position, int ComandPosition, int NewCommandPosition)
        {
            return _xfeControllerManager.MoveCommandInCustomCycleInstruction(Position, ComandPosition, NewCommandPosition);
        }

        public bool ModifyCommandInCustomCycleInstruction(int Position, int ComandPosition, TimeSpan NewDuration)
        {
            return _xfeControllerManager.ModifyCommandInCustomCycleInstruction(Position, ComandPosition, NewDuration);
        }



        /// <summary>
        /// Reports the colour last requested through the Set methods, or the restored colour after
        /// RestoreInstrumentStatusLED.
        /// </summary>
        public LEDColor StatusLEDColor { get { return _StatusLEDColor; } }

        public void SetInstrumentStatusLEDToAmber(bool publishEvent = true)
        {
            // Each LED setter returns silently before startup and changes neither field.
            if (_xfeControllerManager == null)
                return;
            // Keeps the manager's return value for RestoreInstrumentStatusLED, then records the
            // requested colour separately.
            _currentStatusColor = _xfeControllerManager.SetStatusLED(LEDColor.Amber, publishEvent);
            _StatusLEDColor = LEDColor.Amber;
        }

        public void SetInstrumentStatusLEDToGreen(bool publishEvent = true)
        {
            if (_xfeControllerManager == null)
                return;
            // Same pattern as the amber setter.
            _currentStatusColor = _xfeControllerManager.SetStatusLED(LEDColor.Green, publishEvent);
            _StatusLEDColor = LEDColor.Green;
        }
        public void SetInstrumentStatusLEDToRed(bool publishEvent = true)
        {
            if (_xfeControllerManager == null)
                return;
            // Same pattern as the amber setter.
            _currentStatusColor = _xfeControllerManager.SetStatusLED(LEDColor.Red, publishEvent);
            _StatusLEDColor = LEDColor.Red;
        }

        public void RestoreInstrumentStatusLED(bool publishEvent = true)
        {
            if (_xfeControllerManager == null)
                return;
            // Passes the last returned colour back in and stores the new return value, so repeated
            // restores chain on the manager's answers. Both fields then hold the same value.
            _currentStatusColor = _xfeControllerManager.SetStatusLED(_currentStatusColor, publishEvent);
            _StatusLEDColor = _currentStatusColor;
        }

        public string CaptureTrayPicture()
        {
            // Returns an empty string before startup instead of throwing.
            if (_xfeControllerManager == null)
                return "";
            return _xfeControllerManager.CaptureTrayPicture();
        }

        public void SetFirstUseFlag(bool status)
        {
            // Unguarded pass-through. Valid only after startup.
            _xfeControllerManager.SetFirstUseFlag(status);
        }

        public void WaitForUserAction(string Message, bool Cancel, ClientAttentionRequest Type, string Qualifier = "", bool Wait = true)
        {
            // Forwards all five arguments, including the optional qualifier and wait flag, to the
            // manager.
            _xfeControllerManager.WaitForUserAction(Message, Cancel, Type, Qualifier, Wait);
        }

        // Display Message Popup Here
        public void DisplayActionMessage(string Message, bool ShowCancel, ClientAttentionRequest RequestedAction)
        {
            // Ask user to perform activity.
            TraceHelper.WriteInfo("DisplayActionMessage; Wait for user action {0} {1} {2}", RequestedAction.ToString(), Message, ShowCancel);
            ClientAttentionRequestedEventArgs clientAttentionRequestedEventArgs = null;

            TraceHelper.WriteInfo("DisplayActionMessage; Client Attention Request: {0}-{1}", RequestedAction.ToString(), Message);
            // The qualifier is the literal text "Qualifier" and the fourth argument is false.
            clientAttentionRequestedEventArgs = new ClientAttentionRequestedEventArgs(RequestedAction, Message, ShowCancel, false, "Qualifier");

            if (null != clientAttentionRequestedEventArgs)
            {
                // Published on ClientAttentionRequestedEvent_BG, so both handlers subscribed in
                // StartServices receive it. No manager is needed here, but those handlers exist
                // only after startup.
                EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(clientAttentionRequestedEventArgs);
            }
        }


        public bool NegativeResponseToActionMessage
        {
            // Plain stored flag. Nothing in this class sets or reads it except this property.
            get { return _negativeResponseToActionMessage; }
            set { _negativeResponseToActionMessage = value; }
        }
    }
}
