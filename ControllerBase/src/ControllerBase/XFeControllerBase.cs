/*
 * Holds the shared state and the public entry points of an instrument controller: handles to the
 * hardware sub-controllers, services stored at initialisation, status flags, and one worker-thread
 * slot for each kind of operation. The expected order is construction, then InitController, which
 * stores the services, creates the monitors and the communication object and settles the
 * debug-file flag, then Connect or ConnectBaseBoard, then AfterConnect, which only logs board
 * revisions. Each Do method packs its arguments and runs the matching Execute or Run method either
 * on the caller's thread or on a new worker. A Do method returns true when a worker of that kind
 * is still alive. A true result can also mean that a load or strip done inline did not end OK.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain;
using XFECore;
using MIRONO.Infrastructure.Events;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Instrument;
using System.Reflection;
using MIRONO.Infrastructure.Instrument.Controller;
using Microsoft.Practices.Prism.Events;
using System.Linq;
using static MIRONO.Client.Domain.Assay.Protocol.InstructionBase;
using MIRONO.Infrastructure.Instrument;
using MIRONO.Infrastructure;

namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    {
        #region Private Members

        /// <summary>
        /// Sub-controller handles, all set to null by the constructor. Of these, InitController
        /// creates only _controllerCommunication, which Connect, Disconnect and Close all go
        /// through.
        /// </summary>
        IControllerCommunication _controllerCommunication;
        IControllerMonitoring _controllerMonitoring;
        IControllerMotor _controllerMotor;
        IControllerLCD _controllerLCD;
        IControllerTemperature _controllerTemperature;
        IControllerEO _controllerEO;
        IControllerInjection _controllerInjection;
        IControllerBarcode _controllerBarcode;
        /// <summary>
        /// A second barcode reader of the same interface type, held apart from _controllerBarcode
        /// so that each reader keeps its own handle.
        /// </summary>
        IControllerBarcode _controllerWandBarcode;
        IControllerLoader _controllerLoader;

        string _name;

        IXFECalibrationConfiguration _CalibrationConfig;

        protected int _calibrationCommandIndex;

        /// <summary>
        /// Starts at 760.0 in the constructor.
        /// </summary>
        double _atmPressure;

        XFECore.CXFECalibration _Calibration;

        IXFECalibrationPreSteps _PreCalibrationStepsSettings;

        /// <summary>
        /// Created unsignalled in manual-reset mode. Once Set, it releases every waiter and stays
        /// signalled until Reset is called.
        /// </summary>
        System.Threading.EventWaitHandle _waitHandle;

        /// <summary>
        /// Created empty in the constructor, so code can add to it before any protocol has run.
        /// </summary>
        List<InstructionBase> _runningProtocolList;

        string _barcodeFromUser;
        /// <summary>
        /// DoProtocol calls Reset on this object before every run, on both paths. The constructor
        /// does not create it, so it must be assigned before the first DoProtocol call.
        /// </summary>
        XFECore.CXFERawData _RawData;
        bool _plateWasLoaded;
        bool _cplateWasLoaded;
        bool _plateOnTray;
        int _continueCondition;
        string _actionName;
        bool _endAction;
        /// <summary>
        /// Taken from InstrumentConfigurationData.CreateDebugFile, either at once in InitController
        /// or later in DelayCreateDebugFile, depending on a configuration setting.
        /// </summary>
        protected bool _createCalibrationDebugFile;
        bool _needToInterruptAssay;
        bool _runningProtocol;
        bool _calibrating;
        bool _keepLoadedCartridge;
        double _lastTrayTemperature;
        DateTime _LastMonitorTime;
        bool _ignoreError;
        bool _actionCanBeRetried;
        bool _askForBarcode;
        bool _cartridgeDetected;
        bool _cartridgeWasLoaded;
        bool _cartridgeOnTray;
        bool _useCartridgeDetection;
        /// <summary>
        /// The last outcome of each action. DoLoadCartridge and DoStripCartridge read these through
        /// the LastLoadCartridgeResult and LastStripCartridgeResult properties to choose their
        /// inline return value.
        /// </summary>
        XFELoadCartridgeResultType _lastCartridgeResult;
        XFELoadPlateResultType _lastPlateResult;
        XFEMoveResultType _lastMoveResult;
        bool _abortAvailable;
        bool _preCalibrating;
        TimeSpan _precalibrationDuration;

        bool _needToOpenTray;
        bool _openTrayForBarcode;
        CXFEProbesMonitor _ProbesMonitor;
        CXFETrayMonitor _TrayMonitor;
        /// <summary>
        /// Starts null, so there is no earlier attention request until one is stored.
        /// </summary>
        MIRONO.Infrastructure.Events.ClientAttentionRequestedEventArgs PreviousAttentionRequestArgs;

        protected XfeAssay _currentAssay;
        string _CurrentResultFileName;
        protected DateTime _protocolStartTime;

        bool _LastMeasureIsValid;
        bool _pauseProtocol;
        bool _ChangingProtocol;
        InstructionBase _runningCurrentInstruction;
        CControllerProtocolItemStatus _currentProtocolItemStatus;
        /// <summary>
        /// Created empty in the constructor.
        /// </summary>
        List<XFEProtocolInstructionChangeRequest> _listOfProtocolChanges;

        /// <summary>
        /// The analyte list given to DoProtocol, stored just before a run. It may be null, because
        /// DoProtocol defaults AnalytesSet to null.
        /// </summary>
        IList<string> _AnalytesSetForRun;

        IInstrumentType _InstrumentType;
        InstrumentDescriptor _ControllerDescriptor;
        /// <summary>
        /// False after construction.
        /// </summary>
        bool _initialAutozeroValid;

        XFEStripCartridgeResultType _lastStripCartridgeResult;
        /// <summary>
        /// A public field, assigned in InitController rather than kept behind a property like the
        /// other services.
        /// </summary>
        public ITestServiceProvider TestServiceProvider;
        #endregion

        #region Properties

        /// <summary>
        /// Backing fields for CartridgeDetectionOFF, CartridgeDetectionON and
        /// CartridgeDetectionRatio. The constructor zeroes them through those properties, not
        /// directly.
        /// </summary>
        private long _cartridgeDetectionOFF;

        private long _cartridgeDetectionON;

        private double _cartridgeDetectionRatio;

        /// <summary>
        /// CanRaiseProbes and CanLowerProbes use the same test: connected, monitoring not busy, and
        /// a cartridge detected. CanLoadCartridge uses the opposite cartridge condition.
        /// </summary>
        public bool CanRaiseProbes
        {
            get { return this.ControllerCommunication.Connected && !ControllerMonitoring.Busy && this.CartridgeDetected; }
        }

        public bool CanLowerProbes
        {
            get { return this.ControllerCommunication.Connected && !ControllerMonitoring.Busy && this.CartridgeDetected; }
        }

        /// <summary>
        /// Stripping and tray moves need only a connection and an idle monitor; the cartridge state
        /// does not matter.
        /// </summary>
        public bool CanStripCartridge
        {
            get { return this.ControllerCommunication.Connected && !ControllerMonitoring.Busy; }
        }

        public bool CanLoadCartridge
        {
            // Loading is allowed only when no cartridge is detected, which is the reverse of the
            // probe checks above.
            get { return this.ControllerCommunication.Connected && !ControllerMonitoring.Busy && !this.CartridgeDetected; }
        }

        public bool CanTrayGoIn
        {
            get { return this.ControllerCommunication.Connected && !ControllerMonitoring.Busy; }
        }

        public bool CanTrayGoOut
        {
            get { return this.ControllerCommunication.Connected && !ControllerMonitoring.Busy; }
        }
        #endregion

        #region Configuration
        /// <summary>
        /// Set once by InitController. InstrumentConfigurationData reads from it.
        /// </summary>
        protected IConfigurationService _configurationService { get; set; }

        public XfeConfigurationData InstrumentConfigurationData
        {
            get
            {
                // The 'as' cast gives null when the stored configuration data is not an
                // XfeConfigurationData. Callers such as InitController and DelayCreateDebugFile
                // then read CreateDebugFile from the result.
                return _configurationService.InstrumentConfigurationData as XfeConfigurationData;
            }
        }
        #endregion

        #region Services
        /// <summary>
        /// Both services are assigned in InitController. Their public setters also let outside code
        /// replace them afterwards.
        /// </summary>
        public IXfeCartridgeService CartridgeService { get; set; }

        public IXfePlateService PlateService { get; set; }

        /// <summary>
        /// These services have private setters, so only code in this class can set them;
        /// InitController does it.
        /// </summary>
        public ICartridgeBarcodeCacheProvider CartridgeBarcodeService { get; private set; }

        public IPlateBarcodeCacheProvider PlateBarcodeService { get; private set; }

        protected IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

        public ICalibrationDataFileManager CalibrationFileManager { get; private set; }

        public IEventAggregator EventAggregator { get; private set; }

        public IXfeFileManager FileManager { get; private set; }

        /// <summary>
        /// May be null, because InitController's kitBarcodeServiceProvider parameter defaults to
        /// null.
        /// </summary>
        public IKitBarcodeCacheProvider KitBarcodeService { get; private set; }
        #endregion

        #region Calibration Engines
        IAutoZeroCalibrationEngine _AutozeroCalibrationEngine;
        public IAutoZeroCalibrationEngine AutoZeroCalibrationEngine
        {
            get
            {
                return this._AutozeroCalibrationEngine;
            }
            set
            {
                this._AutozeroCalibrationEngine = value;
            }
        }

        /// <summary>
        /// False by its initialiser. Every successful DoConnect overwrites it with the negation of
        /// the reflectance-zero setting for the instrument type.
        /// </summary>
        bool _switchToXFeCalibrationEngine = false;
        public bool SwitchToXFeCalibrationEngine
        {
            get
            {
                return this._switchToXFeCalibrationEngine;
            }
            set
            {
                this._switchToXFeCalibrationEngine = value;
            }
        }

        IAutoLEDCalibrationEngine _AutoLEDCalibrationEngine;
        public IAutoLEDCalibrationEngine AutoLEDCalibrationEngine
        {
            get
            {
                return this._AutoLEDCalibrationEngine;
            }
            set
            {
                this._AutoLEDCalibrationEngine = value;
            }
        }
        #endregion

        #region Thread
        /// <summary>
        /// One slot per kind of operation. A Do method refuses while its slot holds a live thread
        /// and clears the slot once that thread has ended. _RunThreadProtocol is shared by
        /// DoProtocol and DoLoadFirmwareOnBoard. _RunThreadCalibration is checked by both
        /// DoCalibration and DoMeasure.
        /// </summary>
        Thread _RunThreadLoadCartridge;
        Thread _RunThreadStripCartridge;
        Thread _RunThreadInject;
        Thread _RunThreadCalibration;
        Thread _RunThreadMoveTray;
        Thread _RunThreadMoveProbes;
        Thread _RunThreadLoadPlate;
        Thread _RunThreadEjectPlate;
        Thread _RunThreadAgitate;
        Thread _RunThreadProtocol;
        #endregion

        #region Temperature Monitoring
        public TemperatureMonitoringInfo _TemperatureMonitoringInfo;
        #endregion

        #region LoadCartridge
        /// <summary>
        /// When true, DoProtocol puts its worker thread in a single-threaded apartment.
        /// InitController sets it from its runningFromUtility argument.
        /// </summary>
        public bool RunningFromUtility;
        /// <summary>
        /// InitController resets it to false.
        /// </summary>
        public bool RemoveCartridgeAtStartup;
        bool _LoadingPlate;
        bool _LoadingCartridge;
        public int MonitoringError;
        IDialogService _dialogService;
        #endregion

        #region Construction / Destruction

        /// <summary>
        /// Sets the starting state: no assay, nothing loaded or detected, nothing running, no
        /// worker threads. Cartridge detection, retries, abort and last-measure-valid start
        /// enabled, and the last strip result reads OK.
        /// </summary>
        public XFeControllerBase()
        {
            _currentAssay = null;
            _atmPressure = 760.0;
            _ignoreError = false;
            _actionName = "";
            _endAction = false;
            _needToInterruptAssay = false;
            _createCalibrationDebugFile = false;
            _runningProtocol = false;
            _calibrating = false;
            _preCalibrating = false;
            _actionCanBeRetried = true;
            _askForBarcode = false;
            _cartridgeDetected = false;
            _cartridgeWasLoaded = false;
            _cartridgeOnTray = false;
            _useCartridgeDetection = true;
            _abortAvailable = true;
            _LastMeasureIsValid = true;
            _pauseProtocol = false;
            _keepLoadedCartridge = false;
            _barcodeFromUser = "";
            _needToOpenTray = false;
            _openTrayForBarcode = false;

            _controllerCommunication = null;
            _controllerMonitoring = null;
            _controllerMotor = null;
            _controllerLCD = null;
            _controllerTemperature = null;
            _controllerEO = null;
            _controllerInjection = null;
            _controllerBarcode = null;
            _controllerWandBarcode = null;
            _controllerLoader = null;

            // Event to know when the things are complete.
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

            // List to track all instructions in the current protocol
            _runningProtocolList = new List<InstructionBase>();

            // Pre calibration Steps Object
            _PreCalibrationStepsSettings = new CXFECalibrationPreSteps();

            PreviousAttentionRequestArgs = null;
            _plateWasLoaded = false;
            _plateOnTray = false;

            _RunThreadLoadCartridge = null;
            _RunThreadStripCartridge = null;
            _RunThreadInject = null;
            _RunThreadMoveTray = null;
            _RunThreadMoveProbes = null;
            _RunThreadLoadPlate = null;
            _RunThreadEjectPlate = null;
            _RunThreadAgitate = null;
            _RunThreadProtocol = null;

            _listOfProtocolChanges = new List<XFEProtocolInstructionChangeRequest>();

            _ControllerDescriptor = default(InstrumentDescriptor);

            _LastMonitorTime = DateTime.Now;

            // Because of this start value, reading LastStripCartridgeResult before any strip
            // reports success.
            _lastStripCartridgeResult = XFEStripCartridgeResultType.CARTRIDGE_STRIP_OK;
            _lastTrayTemperature = 0.0;

            // These go through the properties rather than the backing fields, so any logic in
            // those setters also runs during construction.
            CartridgeDetectionOFF = 0;
            CartridgeDetectionON = 0;
            CartridgeDetectionRatio = 0;

            _initialAutozeroValid = false;
        }
        #endregion

        #region Instrument Management
        /// <summary>
        /// Derived classes may override this; the base version only disconnects the communication
        /// link.
        /// </summary>
        public virtual void Close()
        {
            ControllerCommunication.Disconnect();
        }

        /// <summary>
        /// Must run before any connect call, because it creates _controllerCommunication, which
        /// DoConnect and DoConnectBaseBoard use. It stores every service and resets
        /// RemoveCartridgeAtStartup. EventAggregator is assigned before the probe and tray monitors
        /// are built, because both take it. The configuration is read only after
        /// _configurationService has been stored.
        /// </summary>
        public virtual void InitController(IXFECalibrationConfiguration calibConfig,
                                            IConfigurationService configurationService,
                                            IXfeCartridgeService cartridgeService,
                                            IXfePlateService plateService,
                                            ICartridgeBarcodeCacheProvider cartridgeBarcodeService,
                                            IPlateBarcodeCacheProvider plateBarcodeService,
                                            IAppAndInstrumentLocator appAndInstrumentLocator,
                                            ICalibrationDataFileManager calibrationFileManager,
                                            IEventAggregator eventAggregator,
                                            IXfeFileManager fileManager,
                                            IAuditLogFileManager auditLogManager,
                                            ITestServiceProvider testServiceProvider,
                                            IKitBarcodeCacheProvider kitBarcodeServiceProvider = null,
                                            bool runningFromUtility = false)
        {
            RunningFromUtility = runningFromUtility;
            RemoveCartridgeAtStartup = false;
            _CalibrationConfig = calibConfig;
            EventAggregator = eventAggregator;
            FileManager = fileManager;
            CartridgeBarcodeService = cartridgeBarcodeService;
            PlateBarcodeService = plateBarcodeService;
            CalibrationFileManager = calibrationFileManager;
            KitBarcodeService = kitBarcodeServiceProvider;
            AppAndInstrumentLocator = appAndInstrumentLocator;
            _configurationService = configurationService;
            CartridgeService = cartridgeService;
            PlateService = plateService;
            // Both monitors receive the aggregator assigned a few lines above. Moving these lines
            // earlier would hand them a null aggregator.
            _ProbesMonitor = new CXFEProbesMonitor(EventAggregator);
            _TrayMonitor = new CXFETrayMonitor(EventAggregator);
            _controllerCommunication = new ControllerCommunication(auditLogManager, configurationService);
            TestServiceProvider = testServiceProvider;
            // When serialized remote calibration querying is on, the debug-file flag is not read
            // yet. It is set later, when the compliance connection reports that its configuration
            // settings are complete. Otherwise the flag is read at once.
            if (ConfigurationService.Get<bool>(ConfigurationSetting.SERIALIZED_CALIBRATION_REMOTE_QUERY))
            {
                EventAggregator.GetEvent<ComplianceServiceConnectionEvent>().Subscribe(DelayCreateDebugFile);
            }
            else
            {
                _createCalibrationDebugFile = InstrumentConfigurationData.CreateDebugFile;
            }
        }

        /// <summary>
        /// Ignores every other event type. Each completion event re-reads CreateDebugFile, because
        /// nothing here removes the subscription.
        /// </summary>
        private void DelayCreateDebugFile(ComplianceConnectionEventData obj)
        {
            if (obj.EventType == ComplianceConnectionEventType.ConnectionConfigurationSettingsCompleted)
            {
                _createCalibrationDebugFile = InstrumentConfigurationData.CreateDebugFile;
            }
        }

        /// <summary>
        /// Does nothing in the base class. It is a hook for derived classes.
        /// </summary>
        public virtual void InitInterfaces()
        {
        }

        /// <summary>
        /// Reuses the instrument type stored by the last DoConnect or DoConnectBaseBoard. It needs
        /// one of those to have run first, since DoConnect calls ToString on that value.
        /// </summary>
        public virtual bool ReConnect()
        {
            return DoConnect(_InstrumentType);
        }

        /// <summary>
        /// Returns DoConnect's result: true when simulated, or when connected with a matching well
        /// count.
        /// </summary>
        public virtual bool Connect(IInstrumentType Instrument, bool CheckSerialNumber = true)
        {
            return DoConnect(Instrument);
        }

        /// <summary>
        /// Only writes trace lines about the connected hardware and always returns true. The three
        /// descriptor checks below pick which revisions and part numbers are read from the boards
        /// and which are logged as fixed text.
        /// </summary>
        public virtual bool AfterConnect(bool CheckSerialNumber = true)
        {
            TraceHelper.WriteInfo("AfterConnect; Connected to instrument {0} {1}", new object[] { InstrumentType.ToString(), InstrumentSerialNumber });
            TraceHelper.WriteInfo("AfterConnect; Firmware revision {0}", new object[] { this.ControllerCommunication.FirmwareRevision.ToString() });
            TraceHelper.WriteInfo("AfterConnect; EO1 Firmware revision {0}", new object[] { this.ControllerCommunication.GetEOFirmwareRevision(BoardAddress.EO1).ToString() });
            // EO1 part number. The V2 family and the P4Plus family read it from the EO1 board, the
            // V3 family logs fixed text, and any other descriptor logs no EO1 part number.
            if ((Descriptor == InstrumentDescriptor.V2) || (Descriptor == InstrumentDescriptor.V2E) || (Descriptor == InstrumentDescriptor.V2ES))
            {
                string EO1_pn = this.ControllerCommunication.GetEOFirmwarePartNumber(Descriptor, BoardAddress.EO1);
                TraceHelper.WriteInfo("AfterConnect; EO1 part number {0}", new object[] { EO1_pn });
            }
            else if ((Descriptor == InstrumentDescriptor.V3IVD) || (Descriptor == InstrumentDescriptor.V3L) || (Descriptor == InstrumentDescriptor.V3))
            {
                TraceHelper.WriteInfo("AfterConnect; EO1 part number {0}", new object[] { "101565-251" });
            }
            else if ((Descriptor == InstrumentDescriptor.P4PlusIVD) || (Descriptor == InstrumentDescriptor.P4Plus))
            {
                string EO1_pn = this.ControllerCommunication.GetEOFirmwarePartNumber(Descriptor, BoardAddress.EO1);
                TraceHelper.WriteInfo("AfterConnect; EO1 part number {0}", new object[] { EO1_pn });
                // P4Plus models also report their Pic24 revision and part number. The values come
                // back as objects and are cast to double and string, so another runtime type would
                // throw here.
                double pic24_revision = (double)ControllerMonitoring.GetSpecialProperty("Pic24Revision");
                TraceHelper.WriteInfo("AfterConnect; Pic24Revision {0}", new object[] { pic24_revision.ToString() });
                string PICpn = (string)ControllerMonitoring.GetSpecialProperty("Pic24PartNumber");
                TraceHelper.WriteInfo("AfterConnect; Pic24 part number {0}", new object[] { PICpn });
            }
            // Base board part number. The P4Plus family reads it from the MOTOR board address, the
            // V2 family logs one fixed value, and every other descriptor logs a different fixed
            // value.
            if ((Descriptor == InstrumentDescriptor.P4PlusIVD) || (Descriptor == InstrumentDescriptor.P4Plus))
            {
                string baseBoard = this.ControllerCommunication.GetFirmwarePartNumber(Descriptor, BoardAddress.MOTOR);
                TraceHelper.WriteInfo("AfterConnect; Base Board part number {0}", new object[] { baseBoard });
            }
            else if ((Descriptor == InstrumentDescriptor.V2) || (Descriptor == InstrumentDescriptor.V2E) || (Descriptor == InstrumentDescriptor.V2ES))
            {
                TraceHelper.WriteInfo("AfterConnect; Base Board part number {0}", new object[] { "102276-251" });
            }
            else
            {
                TraceHelper.WriteInfo("AfterConnect; Base Board part number {0}", new object[] { "101567-251" });
            }

            // These descriptors log no EO2 revision; of them, only the V2 family logs a motor
            // board revision, read on the X axis. Descriptors outside the list, for example V3 or
            // P4PlusIVD, fall to the else branch and log the EO2 revision.
            if ((Descriptor == InstrumentDescriptor.V3L) || (Descriptor == InstrumentDescriptor.V2) || (Descriptor == InstrumentDescriptor.V2E) || (Descriptor == InstrumentDescriptor.V2ES) || (Descriptor == InstrumentDescriptor.V3IVD) ||
               (Descriptor == InstrumentDescriptor.P4Plus))
            {
                // Not Applicable, no EO2                
                if ((Descriptor == InstrumentDescriptor.V2) || (Descriptor == InstrumentDescriptor.V2E) || (Descriptor == InstrumentDescriptor.V2ES))
                {
                    double motor_rev = (double)ControllerMotor.GetSpecialProperty("MotorBoardRevision", MotorAxis.X);
                    TraceHelper.WriteInfo("AfterConnect; Motor Board Revision {0}", new object[] { motor_rev.ToString() });
                }
            }
            else
            {
                TraceHelper.WriteInfo("AfterConnect; EO2 Board Revision {0}", new object[] { 
                    this.ControllerCommunication.GetEOFirmwareRevision(BoardAddress.EO2).ToString() });
            }

            return true;
        }

        /// <summary>
        /// Stores the instrument type before anything else, so ReConnect can reuse it even after a
        /// failed attempt. Simulation always succeeds and skips the well-count check. On hardware,
        /// a search runs only if not already connected. A well-count mismatch disconnects and
        /// returns false. Both success paths set SwitchToXFeCalibrationEngine from the same
        /// setting.
        /// </summary>
        private bool DoConnect(IInstrumentType Instrument)
        {
            TraceHelper.WriteInfo("DoConnect; Connecting " + Instrument.ToString());
            _InstrumentType = Instrument;
            if (SimulationMode)
            {
                TraceHelper.WriteInfo("DoConnect; Connecting Simulation");
                // If we are in simulation, we connect to it and return connect even if it does not have a serial number.
                this._controllerCommunication.ConnectSimulation(Instrument);
                // The serial is kept in the configuration in simulation: on a configuration that holds no
                // instrument's serial, the simulated instrument takes its serial from the simulators' inventory.
                if (InstrumentDescriptorFromSerial(InstrumentConfigurationData.InstrumentManifest.serialNumber) == InstrumentDescriptor.Unknown)
                    InstrumentSerialNumber = GetSimulationInstrumentSerial();
                // The setting key is the enum member's name followed by the type's DeviceSuffix.
                // With a suffix of "_X", for example, the key is
                // "SET_ANALYTE_INSTRUMENT_REFLECTANCE_ZERO_X". A true setting keeps the XFe engine
                // switch off; false turns it on.
                string IRZsetting = ConfigurationSetting.SET_ANALYTE_INSTRUMENT_REFLECTANCE_ZERO.ToString() + this.InstrumentType.DeviceSuffix;
                bool ViewAllAnalytes = this.ConfigurationService.Get<bool>(IRZsetting);
                if (ViewAllAnalytes)
                {
                    SwitchToXFeCalibrationEngine = false;
                }
                else
                {
                    SwitchToXFeCalibrationEngine = true;
                }
                return true;
            }
            TraceHelper.WriteInfo("DoConnect; Calling Find Instrument");
            if (!_controllerCommunication.Connected)
            {
                _controllerCommunication.FindInstrument(Instrument);
            }
            bool doLoadFirmware = _controllerCommunication.NeedReloadFirmware;

            if (_controllerCommunication.Connected)
            {
                // If the type expects 96 wells and the controller reports 24, the link is dropped
                // and the call fails. Later commands then never run against a mismatched
                // instrument.
                if (_InstrumentType.NumberOfWells != _controllerCommunication.NumberOfWells)
                {
                    Disconnect();
                    return false;
                }
                string IRZsetting = ConfigurationSetting.SET_ANALYTE_INSTRUMENT_REFLECTANCE_ZERO.ToString() + this.InstrumentType.DeviceSuffix;
                bool ViewAllAnalytes = this.ConfigurationService.Get<bool>(IRZsetting);
                if (ViewAllAnalytes)
                {
                    SwitchToXFeCalibrationEngine = false;
                }
                else
                {
                    SwitchToXFeCalibrationEngine = true;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        public virtual bool ConnectBaseBoard(IInstrumentType Instrument)
        {
            return DoConnectBaseBoard(Instrument);
        }

        /// <summary>
        /// Follows DoConnect's hardware path, with the same well-count check, but has no simulation
        /// branch and leaves SwitchToXFeCalibrationEngine unchanged.
        /// </summary>
        private bool DoConnectBaseBoard(IInstrumentType Instrument)
        {
            TraceHelper.WriteInfo("DoConnectBaseBoard; Connecting " + Instrument.ToString());
            _InstrumentType = Instrument;
            TraceHelper.WriteInfo("DoConnectBaseBoard; Calling Find Instrument");
            if (!_controllerCommunication.Connected)
            {
                _controllerCommunication.FindInstrument(Instrument);
            }
            if (_controllerCommunication.Connected)
            {
                if (_InstrumentType.NumberOfWells != _controllerCommunication.NumberOfWells)
                {
                    Disconnect();
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Does the same as the base Close, but cannot be overridden.
        /// </summary>
        public void Disconnect()
        {
            _controllerCommunication.Disconnect();
        }

        // Load Firmware code
        // This function is used to load the firmware on a given board.
        public bool DoLoadFirmwareOnBoard(BoardAddress Board, string FileName)
        {
            TraceHelper.WriteInfo("DoLoadFirmwareOnBoard; Load Firmware Was Called");
            // This slot is the one DoProtocol uses. While a protocol runs, a firmware load is
            // refused with true, and the reverse also holds.
            if (_RunThreadProtocol != null)
            {
                if (_RunThreadProtocol.IsAlive)
                {
                    // Load firmware is currently running, so we exit and return true.
                    return true;
                }
                else
                {
                    _RunThreadProtocol = null;
                }
            }

            // Start the load firmware thread.
            LoadFirmwareInfo LFI = new LoadFirmwareInfo(Board, FileName);
            // The worker is given the same name as the protocol thread, so the two cannot be told
            // apart by thread name. The call always returns false once the worker has started.
            _RunThreadProtocol = new Thread(new ParameterizedThreadStart(ExecuteLoadFirmwareOnBoard));
            _RunThreadProtocol.Name = "RunProtocolThread";
            _RunThreadProtocol.Start(LFI);
            return false; //Load firmware is being executed on a thread
        }
        #endregion

        #region Protocol
        // This function is used to run the protocol
        public bool DoProtocol(List<object> Protocol, bool initializeDelegates = true, IList<string> AnalytesSet = null, bool SeperatedThread = true, bool KeepLoadedCartridge = false)
        {
            TraceHelper.WriteInfo("DoProtocol; Do Protocal Was Called");
            // The raw data is reset and the analyte set and the keep-cartridge flag are stored in
            // fields just before the run starts.
            if (SeperatedThread == false)
            {
                _RawData.Reset();
                _AnalytesSetForRun = AnalytesSet;
                _keepLoadedCartridge = KeepLoadedCartridge;
                RunProtocol(Protocol);
                return false; //Protocol was executed on the main thread
            }
            else // Separated THread
            {
                if (_RunThreadProtocol != null)
                {
                    if (_RunThreadProtocol.IsAlive)
                    {
                        // Run Protocol is currently running, we exit and return true.
                        return true;
                    }
                    else
                    {
                        _RunThreadProtocol = null;
                    }
                }

                // These fields are written only after the busy check. A refused call therefore
                // leaves a running protocol's raw data, analyte set and keep-cartridge flag
                // untouched.
                _RawData.Reset();
                _AnalytesSetForRun = AnalytesSet;
                _keepLoadedCartridge = KeepLoadedCartridge;

                // Start Run Protocol Thread.
                _RunThreadProtocol = new Thread(new ParameterizedThreadStart(RunProtocol));
                if (RunningFromUtility)
                {
                    // The apartment state has to be set before Start; setting it on a started
                    // thread throws.
                    _RunThreadProtocol.SetApartmentState(ApartmentState.STA);
                }
                _RunThreadProtocol.Name = "RunProtocolThread";
                _RunThreadProtocol.Start(Protocol);
                return false; //Protocol was executed on thread
            }
        }
        #endregion

        #region Cartridge
        // This function is used to load one cartridge from the elevator
        // if ReadBarcode is set, the application will try to read the barcode on the cartridge
        // if AskCalibrant is set, the application will ask for the calibrant
        // if NeedUser is set, the application will wait for the user prompt response
        public bool DoLoadCartridge(bool ReadBarcode, bool AskCalibrant,
                                    bool SeperatedThread = true,
                                    bool NeedUser = true,
                                    bool EjectSupportPlate = false,
                                    string Message = "",
                                    ClientAttentionRequest Request = ClientAttentionRequest.REGULAR,
                                    bool DoPreload = true,
                                    bool CloseDoorIfAbort = true,
                                    bool ReportErrors = true,
                                    string BarcodeImage = "",
                                    bool FailOnBarcode = true)
        {
            // All options go into one LoadCartridgeInfo. Inline, the return value reflects the
            // outcome: false for CARTRIDGE_LOAD_OK, true for any other result. On a thread, false
            // only means the load started, and the outcome must be read later from
            // LastLoadCartridgeResult.
            TraceHelper.WriteInfo("DoLoadCartridge; Do Load Cartridge was called");

            LoadCartridgeInfo LCI = new LoadCartridgeInfo(ReadBarcode, AskCalibrant, NeedUser, EjectSupportPlate, Message, Request, DoPreload, CloseDoorIfAbort, ReportErrors, BarcodeImage, FailOnBarcode);
            if (SeperatedThread == false)
            {
                ExecuteLoadCartridge(LCI);
                if (LastLoadCartridgeResult == XFELoadCartridgeResultType.CARTRIDGE_LOAD_OK)
                {
                    return false; //Load Cartridge was executed on the main thread with no errors
                }    
                return true; //Load Cartridge was executed on the main thread with errors
            }
            else // Separated THread
            {
                if (_RunThreadLoadCartridge != null)
                {
                    if (_RunThreadLoadCartridge.IsAlive)
                    {
                        // Load Cartridge is currently running, we exit and return true.
                        return true;
                    }
                    else
                    {
                        _RunThreadLoadCartridge = null;
                    }
                }

                // Start Loading Cartridge Thread.
                _RunThreadLoadCartridge = new Thread(new ParameterizedThreadStart(ExecuteLoadCartridge));
                _RunThreadLoadCartridge.Name = "LoadCartridgeThread";
                _RunThreadLoadCartridge.Start(LCI);
                return false; //Load Cartridge was executed on thread
            }
        }



        // This function is used to to strip the cartridge
        // if NeedUser is set, the application will wait for the user prompt response
        // if EjectPlate is set, the application will eject the support plate.
        //      This operation may be done separately from the strip cartridge operation
        public bool DoStripCartridge(bool SeperatedThread = true,
                                    bool NeedUser = true,
                                    bool EjectPlate = true,
                                    string Message = "Please Remove the used plate and cartridge from the tray.",
                                    ClientAttentionRequest Request = ClientAttentionRequest.STRIP_CARTRIDGE,
                                    bool CloseDoorIfAbort = false,
                                    bool ReportErrors = true,
                                    bool AskForUtilityPlate = false)
        {
            // EndCurrentAction and ForceStop are cleared before the busy check. They are reset
            // even when the call is then refused because a strip thread is still alive.
            TraceHelper.WriteInfo("DoLoadCartridge; Do Strip Cartridge was called");
            EndCurrentAction = false;
            ControllerMotor.ForceStop = false;

            // Strip Assay is special case 
            if ((CurrentAssay as XfeAssay)?.AssayType == MIRONO.Client.Domain.AssayType.XFE_CL8_STRIP_ASSAY &&
                Request == ClientAttentionRequest.STRIP_CARTRIDGE)
            {
                Request = ClientAttentionRequest.CLEAN_TRAY;
            }

            StripCartridgeInfo SCI = new StripCartridgeInfo(NeedUser, EjectPlate, Message, Request, CloseDoorIfAbort, ReportErrors, AskForUtilityPlate);
            if (SeperatedThread == false)
            {
                ExecuteStripCartridge(SCI);
                // As in DoLoadCartridge, inline returns false only for CARTRIDGE_STRIP_OK. A
                // threaded call returns false as soon as the worker starts.
                if (LastStripCartridgeResult == XFEStripCartridgeResultType.CARTRIDGE_STRIP_OK)
                {
                    return false; //Strip Cartridge was executed on the main thread with no errors
                }
                return true; //Strip Cartridge was executed on the main thread with errors
            }
            else // Separated THread
            {
                if (_RunThreadStripCartridge != null)
                {
                    if (_RunThreadStripCartridge.IsAlive)
                    {
                        // Strip Cartridge is currently running, we exit and return true.
                        return true;
                    }
                    else
                    {
                        _RunThreadStripCartridge = null;
                    }
                }

                // Start Trip Cartridge Thread.
                _RunThreadStripCartridge = new Thread(new ParameterizedThreadStart(ExecuteStripCartridge));
                _RunThreadStripCartridge.Name = "StripCartridgeThread";
                _RunThreadStripCartridge.Start(SCI);
                return false; //Strip Cartridge was executed on thread
            }
        }
        #endregion

        #region Inject
        // This function is used to inject the specified wells on the current cartridge
        //          PortList is a list of the wells to inject
        public bool DoInject(List<int> PortList, bool SeperatedThread = true)
        {
            TraceHelper.WriteInfo("DoInject; Do Inject was called");
            if (SeperatedThread == false)
            {
                ExecuteInject(PortList);
                return false; //Inject was executed on the main thread
            }
            else // Separated THread
            {
                if (_RunThreadInject != null)
                {
                    if (_RunThreadInject.IsAlive)
                    {
                        // Inject is currently running, we exit and return true.
                        return true;
                    }
                    else
                    {
                        _RunThreadInject = null;
                    }
                }

                // Start Inject Thread.
                _RunThreadInject = new Thread(new ParameterizedThreadStart(ExecuteInject));
                _RunThreadInject.Name = "InjectThread";
                _RunThreadInject.Start(PortList);
                return false; //Injection was executed on thread
            }
        }
        #endregion

        #region Calibrate
        // This function is used to calibrate the instrument, for the list of analytes passed in parameter
        public bool DoCalibration(IList<string> AnalytesToCalibrate,
                                    bool DoOffset = true, bool DoLED = true, bool LoadCartridge = false, bool ReadBarcode = false,
                                    bool ManualAutozero = false, bool ManualLED = false, bool SeperatedThread = true,
                                    bool AddTuCurrentAssay = true, bool UseNewCalibration = true, bool DoPrecalibration = false)
        {
            TraceHelper.WriteInfo("DoCalibration; Do Calibration Was Called");
            // Unlike DoProtocol, the busy check here applies to both modes, so even an inline
            // calibration is refused while a calibration worker is alive.
            if (_RunThreadCalibration != null)
            {
                if (_RunThreadCalibration.IsAlive)
                {
                    // Calibration is currently running, so we exit and return true.
                    return true;
                }
                else
                {
                    _RunThreadCalibration = null;
                }
            }
            // The current data is cleared only after the busy check, so a refused call does not
            // wipe a running calibration's data.
            this.CurrentData.Reset();

            // Start the calibrate thread.
            CalibrationInfo CI = new CalibrationInfo(AnalytesToCalibrate, ManualAutozero, ManualLED, DoOffset, DoLED, LoadCartridge,
                                                        ReadBarcode, AddTuCurrentAssay, true, UseNewCalibration, DoPrecalibration);
            if (SeperatedThread)
            {
                // Only the threaded path sets ThrowError to false. An inline call keeps the value
                // the CalibrationInfo constructor gave it. Both paths return false.
                CI.ThrowError = false;
                _RunThreadCalibration = new Thread(new ParameterizedThreadStart(ExecuteCalibrate));
                _RunThreadCalibration.Name = "CalibrateThread";
                _RunThreadCalibration.Start(CI);
            }
            else
            {
                ExecuteCalibrate(CI);
            }

            // Successfully Run 
            return false; //Calibration is being executed on a thread
        }
        #endregion

        #region Measure
        // This function is used to measure the instrument, for the list of analytes passed in parameter
        public bool DoMeasure(IList<string> AnalytesToMeasure, int NumPoints)
        {
            TraceHelper.WriteInfo("DoMeasure; Do Measure Was Called");
            if (_RunThreadCalibration != null)
            {
                if (_RunThreadCalibration.IsAlive)
                {
                    // Calibration is currently running, so we exit and return true.
                    return true;
                }
                else
                {
                    _RunThreadCalibration = null;
                }
            }

            MeasureInfo MI = new MeasureInfo(AnalytesToMeasure, NumPoints, 800);
            ExecuteMeasure(MI);
            // Successfully Run 
            return false; //Measure was executed on the main thread
        }
        #endregion

        #region Move Manually
        // This function is used to move the tray
        // PositionToGo can be Load, MiddleWashPosition or Read
        // if SeperatedTHread is set, the move will be made in a seperated thread
        public bool DoMoveTray(object Info, bool SeperatedThread = true)
        {
            // Info must be a MoveInfo. The cast in this trace line throws for any other type, and
            // a null Info also fails here, before the busy check.
            TraceHelper.WriteInfo("DoMoveTray; Do Move Tray was called {0}", new object[] { ((MoveInfo)Info).PositionToGo.ToString() });
            if (_RunThreadMoveTray != null)
            {
                if (_RunThreadMoveTray.IsAlive)
                {
                    // We are currently running a tray move, we exit and return true.
                    return true;
                }
                else
                {
                    _RunThreadMoveTray = null;
                }
            }
            // The busy check above applies to both modes. An inline move leaves the slot null, so
            // it never blocks a later call.
            if (SeperatedThread)
            {
                _RunThreadMoveTray = new Thread(new ParameterizedThreadStart(ExecuteMoveTray));
                _RunThreadMoveTray.Name = "MoveTrayThread";
                _RunThreadMoveTray.Start(Info);
            }
            else
            {
                ExecuteMoveTray(Info);
            }
            return false; //Move Tray execution has just started on a thread and been returned
        }

        // This function is used to move the probes
        // PositionToGo can be Home, MiddleY, Load, Read, PipetWashWells, ServiceStop
        // if SeperatedTHread is set, the move will be made in a seperated thread
        public bool DoMoveProbes(object Info, bool SeperatedThread = true)
        {
            // The same rules as DoMoveTray apply: Info must be a MoveInfo, a live probe thread
            // refuses both modes, and an inline move leaves the slot empty.
            TraceHelper.WriteInfo("DoMoveProbes; Do Move Probes was called {0}", new object[] { ((MoveInfo)Info).PositionToGo.ToString() });
            if (_RunThreadMoveProbes != null)
            {
                if (_RunThreadMoveProbes.IsAlive)
                {
                    // We are currently running a Probe move, we exit and return true.
                    return true;
                }
                else
                {
                    _RunThreadMoveProbes = null;
                }
            }
            if (SeperatedThread)
            {
                _RunThreadMoveProbes = new Thread(new ParameterizedThreadStart(ExecuteMoveProbes));
                _RunThreadMoveProbes.Name = "MoveProbesThread";
                _RunThreadMoveProbes.Start(Info);
            }
            else
            {
                ExecuteMoveProbes(Info);
            }
            return false; //Move Probes execution has just started on a thread and been returned
        }
        #endregion
    }
}
