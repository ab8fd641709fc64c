using CommonServiceLocator;

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;

using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;
using ControllerBase;
using XFECore;
using Microsoft.Practices.Prism.Events;

namespace Controller.XFe_24Sim
{
    /// <summary>
    /// MEF creates a new instance for each import (NonShared), so every consumer gets its own
    /// controller, its own sub-controllers and its own cached cover, door and LED state.
    /// </summary>
    [Export(typeof(IInstrumentController))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ControllerXFe_24Sim : XFeControllerBase, IInstrumentController
    {
        #region Member Variables

        /// <summary>
        /// Cover state last seen by MonitorCover. Prompts are sent only on the call where a fresh
        /// reading differs from this value, and MonitorCover returns it whether or not it was
        /// refreshed.
        /// </summary>
        private bool _lastCoverStatus;
        /// <summary>
        /// Door flag that MonitorCover tests to choose between tray and carousel prompt variants;
        /// InitDefaults clears it.
        /// </summary>
        private bool _lastDoorStatus;
        /// <summary>
        /// InitDefaults sets it to true, and the first tick of a non-calibration Measure or
        /// Measure2 run sets it to false.
        /// </summary>
        public bool _LastMeasureIsValid;
        /// <summary>
        /// Manual-reset handle that AfterConnect uses only as a pause. It is private and nothing in
        /// this class signals it, so each WaitOne call runs until its timeout.
        /// </summary>
        private EventWaitHandle _waitHandle;
        /// <summary>
        /// Color most recently applied by StatusLEDOn. It is handed back as the previous color, so
        /// a caller can show a prompt color and restore the earlier one afterwards.
        /// </summary>
        private LEDColor _currentLED;

        #endregion

        #region Member functions

        #region Public member functions


        /// <summary>
        /// Simulated detection: the analyte, well, autozero, LED power and threshold arguments are
        /// not read, and the result mirrors CartridgeWasLoaded. When CartridgeDetected disagrees
        /// with that flag, it is updated and XFEProbesMonitor is told, so the probes view changes
        /// only on a real transition. Callers set CartridgeWasLoaded first (LoadCartridge to true,
        /// StripCartridge to false) and then call this method to bring CartridgeDetected into line.
        /// </summary>
        public override bool DetectCartridge(string Analyte = "O2", int Row = 0, int Column = 0, bool CheckAutozero = false, int LEDPower = 5000, double Threshold = 120)
        {
            // it was not found change it
            if (CartridgeDetected != CartridgeWasLoaded)
            {
                CartridgeDetected = CartridgeWasLoaded;
                XFEProbesMonitor.SetCartridgeStatus(CartridgeDetected);
            }
            if (CartridgeWasLoaded)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Builds the controller in a disconnected state. The cached cover, door and measure flags
        /// are reset, the raw data buffer is sized for 24 wells, and both calibration engines stay
        /// null until Connect creates them with the live sub-controllers and calibration.
        /// </summary>
        public ControllerXFe_24Sim()
        {
            InitDefaults();
            Name = "ControllerXFe_24Sim";
            CurrentData = new CXFERawData(24);
            AutoZeroCalibrationEngine = null;
            AutoLEDCalibrationEngine = null;
            // Created unsignalled with manual reset, so AfterConnect's Reset and WaitOne act as a
            // plain timed delay.
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        }

        /// <summary>
        /// Runs after a connection is made. If a cartridge is loaded, it asks for the utility
        /// plate, strips the cartridge and homes the tray. In every case it then derives tray and
        /// probe status events from the two motors, shows Ready, sets the idle LED and checks the
        /// serial number. Returns false when the strip fails (the instrument is then disconnected)
        /// or when the serial number is invalid, and true otherwise.
        /// </summary>
        public override bool AfterConnect(bool CheckSerialNumber = true)
        {
            // The base result is not checked; the rest of the method runs either way.
            base.AfterConnect(CheckSerialNumber);
            // Brings CartridgeDetected into line with CartridgeWasLoaded. The fixed arguments are
            // the same ones used at every call site in this class.
            CartridgeDetected = DetectCartridge("O2", 0, 0, false, 5000, 120);
            if (CartridgeDetected)
            {
                // Marks a protocol as running while the cartridge is removed. MonitorCover skips
                // its checks while this is set, and the status code below reports 'moving for
                // protocol' instead of plain moving.
                RunningProtocol = true;
                _waitHandle.Reset();
                // Waits the full 3000 ms before the first tray move, since nothing signals this
                // handle.
                _waitHandle.WaitOne(3000);
                MotorStatus theMotorStatus;

                // Repeats the move-and-prompt cycle until the tray reports the load position. If
                // it is not there, the loop runs again only while the X motor is uninitialised or
                // idle, so a busy or error status ends the loop and the method goes on to
                // stripping.
                do
                {
                    MoveInfo theInfo = new MoveInfo(MotorAxis.MAXIS_X, MIRONO.Client.Domain.MotorPosition.MPOSITION_X_LOAD, false, false, true);
                    ExecuteMoveTray(theInfo);
                    ControllerMonitoring.Busy = true;
                    // Blocks until the user acknowledges, because Wait keeps its default of true;
                    // MonitorInstrument keeps polling during the wait.
                    WaitForUserAction("Please put Utility plate on the tray.", false, ClientAttentionRequest.Request_Load_Cartridge, "");
                    if (ControllerMotor.XMotorPosition == MIRONO.Client.Domain.MotorPosition.MPOSITION_X_LOAD)
                        break;
                    theMotorStatus = ControllerMotor.GetMotorStatus(MIRONO.Client.Domain.MotorAxis.MAXIS_X);
                } while (theMotorStatus == MIRONO.Client.Domain.MotorStatus.MSTATUS_NOT_INITIALIZED ||
                    theMotorStatus == MIRONO.Client.Domain.MotorStatus.Idle);

                // Strips with ejection and EndAction on success enabled. Any result other than
                // success tears the connection down: the error is published, busy is cleared, a
                // 500 ms pause runs, Disconnect is called, the primary connection is reported down
                // and the protocol flag is cleared.
                if (StripCartridge(true, true) != XFEStripCartridgeResultType.XFE_STRIP_CARTRIDGE_RESULT_SUCCESSFUL)
                {
                    ControllerCommunication.PublishError("ControllerXFe_96.cONNECT; Unload Cartridge FAILED");
                    ControllerMonitoring.Busy = false;
                    Thread.Sleep(500);
                    Disconnect();
                    doConnectionStatus(ConnectionDescriptor.CDESCRIPTION_PRIMARY, false);
                    RunningProtocol = false;
                    return false;

                }
                // Blocks for acknowledgement as well, since Wait again keeps its default.
                WaitForUserAction("Please Remove the used plate and cartridge from the tray.", false, ClientAttentionRequest.Request_Notification);
                // In utility runs the tray content is checked before homing X; the result of
                // CheckTrayContent is not used here.
                if (RunningFromUtility)
                {
                    CheckTrayContent(true);
                }
                ControllerMotor.HomeAxis(MIRONO.Client.Domain.MotorAxis.MAXIS_X);

            }
            else if (RunningFromUtility)
            {
                // No cartridge was loaded, but a utility run still checks the tray content and
                // homes the tray.
                CheckTrayContent(true);
                ControllerMotor.HomeAxis(MIRONO.Client.Domain.MotorAxis.MAXIS_X);

            }


            // Tray status: the X axis is classified as moving, idle at a named position,
            // uninitialised, or in some other motor state. The event starts as unknown position
            // and keeps that value when no case applies.
            bool moving = ControllerMotor.IsMotorMoving(MotorAxis.MAXIS_X);
            MotorPosition position = MotorPosition.POS_Unknown;
            MotorStatus state = MotorStatus.MSTATUS_ERROR_INVALID_POSITION;
            DeviceStatusChangeEventType theType = DeviceStatusChangeEventType.Event_Instrument_Tray_Unknown_Position;
            bool showMotorState = false;
            bool doorOpen = false;

            state = ControllerMotor.GetMotorStatus(MotorAxis.MAXIS_X);
            // While moving, neither position nor door is read, so doorOpen stays false and the
            // event depends only on RunningProtocol, which is still true here if a cartridge was
            // stripped above.
            if (moving)
            {
                if (RunningProtocol)
                {
                    theType = DeviceStatusChangeEventType.Event_Instrument_Tray_Moving_For_Protocol;
                }
                else
                {
                    theType = DeviceStatusChangeEventType.Event_Instrument_Tray_Moving;
                }
            }
            else
            {
                // Only an idle motor has a position worth reading. Positions other than measure,
                // load and barcode keep the unknown-position event.
                if (state == MotorStatus.Idle)
                {
                    position = ControllerMotor.XMotorPosition;
                    switch (position)
                    {
                        case MotorPosition.MPOSITION_X_MEASURE:
                            theType = DeviceStatusChangeEventType.Event_Instrument_Tray_Measure;
                            break;
                        case MotorPosition.MPOSITION_X_LOAD: theType = DeviceStatusChangeEventType.Event_Instrument_Tray_Load;
                            break;
                        case MotorPosition.MPOSITION_X_BARCODE: theType = DeviceStatusChangeEventType.Event_Instrument_Tray_Barcode;
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // An uninitialised motor gets its own event and leaves showMotorState false,
                    // so no error text is shown with it.
                    if (state == MotorStatus.MSTATUS_NOT_INITIALIZED)
                    {
                        theType = DeviceStatusChangeEventType.Event_Instrument_Not_Initialized;
                    }
                    else
                    {
                        // showMotorState tells the monitor to show the motor error description. It
                        // is set for every non-idle, initialised status, including statuses that
                        // the switch leaves on the unknown-position event.
                        showMotorState = true;
                        switch (state)
                        {
                            case MotorStatus.MSTATUS_BUSY:
                                theType = DeviceStatusChangeEventType.Event_Instrument_Motor_Busy;
                                break;
                            case MotorStatus.MSTATUS_ERROR_MOTOR:
                                theType = DeviceStatusChangeEventType.Event_Instrument_Motor_Error;
                                break;
                            case MotorStatus.MSTATUS_ERROR_TIMEOUT:
                                theType = DeviceStatusChangeEventType.Event_Instrument_Communication_Timeout;
                                break;
                            case MotorStatus.MSTATUS_ERROR_MOTOR_BUSY:
                                theType = DeviceStatusChangeEventType.Event_Instrument_Switching_To_False_Execute_Mode;
                                break;
                            default:
                                break;
                        }
                    }
                }
                // The door is read only when the motor is not moving.
                doorOpen = ControllerMonitoring.DoorStatus;

            }
            // XFEMotorErrorDescription turns the raw X status into the text that the tray monitor
            // shows when showMotorState is true.
            XFETrayMonitor.SetStatus(theType, showMotorState, doorOpen, XFEMotorErrorDescription.MotorErrorDescription(state));

            // Probe status: the same classification is repeated for the Z axis, reusing the locals
            // after resetting them to their unknown defaults.
            moving = ControllerMotor.IsMotorMoving(MotorAxis.ZAxis);
            position = MotorPosition.POS_Unknown;
            state = MotorStatus.MSTATUS_ERROR_INVALID_POSITION;
            showMotorState = false;

            theType = DeviceStatusChangeEventType.Event_Instrument_Carousel_Unknown_Position;

            state = ControllerMotor.GetMotorStatus(MotorAxis.ZAxis);
            if (moving)
            {
                if (RunningProtocol)
                {
                    theType = DeviceStatusChangeEventType.Event_Instrument_Carousel_Moving_For_Protocol;
                }
                else
                {
                    theType = DeviceStatusChangeEventType.Event_Instrument_Carousel_Moving;
                }
            }
            else
            {
                if (state == MotorStatus.Idle)
                {
                    // The position is read from ControllerMotor.XMotorPosition and matched against
                    // the Y positions. WAIT is reported with the same Strip event as STRIP.
                    position = ControllerMotor.XMotorPosition;
                    switch (position)
                    {
                        case MotorPosition.MPOSITION_Y_MEASURE:

                            theType = DeviceStatusChangeEventType.Event_Instrument_Carousel_Measure;
                            break;
                        case MotorPosition.MPOSITION_Y_LOAD:
                            theType = DeviceStatusChangeEventType.Event_Instrument_Carousel_Load;
                            break;
                        case MotorPosition.MPOSITION_Y_STRIP:
                            theType = DeviceStatusChangeEventType.Event_Instrument_Carousel_Strip;
                            break;
                        case MotorPosition.MPOSITION_Y_WAIT:
                            theType = DeviceStatusChangeEventType.Event_Instrument_Carousel_Strip;
                            break;
                        case MotorPosition.MPOSITION_Y_INJECT:
                            theType = DeviceStatusChangeEventType.Event_Instrument_Carousel_Inject;
                            break;
                        case MotorPosition.MPOSITION_Y_BARCODE:
                            theType = DeviceStatusChangeEventType.Event_Instrument_Carousel_Barcode;
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    if (state == MotorStatus.MSTATUS_NOT_INITIALIZED)
                    {
                        theType = DeviceStatusChangeEventType.Event_Instrument_Carousel_Not_Initialized;
                    }
                    else
                    {
                        showMotorState = true;
                        switch (state)
                        {
                            case MotorStatus.MSTATUS_BUSY:
                                theType = DeviceStatusChangeEventType.Event_Instrument_Carousel_Motor_Busy;
                                break;
                            case MotorStatus.MSTATUS_ERROR_MOTOR:
                                theType = DeviceStatusChangeEventType.Event_Instrument_Carousel_Motor_Error;
                                break;
                            case MotorStatus.MSTATUS_ERROR_TIMEOUT:
                                theType = DeviceStatusChangeEventType.Event_Instrument_Carousel_Communication_Timeout;
                                break;
                            case MotorStatus.MSTATUS_ERROR_MOTOR_BUSY:
                                theType = DeviceStatusChangeEventType.Event_Instrument_Carousel_Busy;
                                break;
                            default:
                                break;
                        }
                    }
                }

            }
            // Unlike the tray call, the third argument here is the cartridge flag rather than the
            // door state.
            XFEProbesMonitor.SetStatus(theType, showMotorState, CartridgeDetected, XFEMotorErrorDescription.MotorErrorDescription(state));
            ControllerLCD.LCDWrite(0, "Ready", true);
            ControllerLCD.LCDTemperatureDisplayStatus = true; // Turn on de Display with the temperature value

            // The protocol flag is cleared before the connection is reported, so later
            // MonitorCover calls can check the cover again.
            RunningProtocol = false;

            // Reports the primary connection as up before the serial check; an invalid serial
            // number turns it back to false below.
            doConnectionStatus(ConnectionDescriptor.CDESCRIPTION_PRIMARY, true);
            ControllerMonitoring.Busy = false;
            StatusLEDOn(LEDColor.IDLE);
            // The serial check runs only when requested. On failure an error dialog is shown
            // through the service locator, the connection is reported down and the LED turns to
            // warning, but Disconnect is not called.
            if (CheckSerialNumber && !IsSerialNumberValid())
            {
                IDialogService theDialogService = ServiceLocator.Current.GetInstance<IDialogService>();
                theDialogService.ShowError("Invalid Serial Number", "The serial number assigned to this analyzer is not a valid serial number. Please contact Agilent Cell Analysis Technical Support.");
                doConnectionStatus(ConnectionDescriptor.CDESCRIPTION_PRIMARY, false);
                StatusLEDOn(LEDColor.WARNING);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Connects through the base class and, on success, builds and configures every simulated
        /// sub-controller before returning true. The save flag gathers a true result from each Load
        /// or Init call, so the instrument configuration is written once at the end rather than
        /// once per changed default. If the base connect fails, the primary connection is reported
        /// down, the LED is set to warning and false is returned.
        /// </summary>
        public override bool Connect(IInstrumentType Instrument, bool CheckSerialNumber = true)
        {
            if (base.Connect(Instrument))
            {
                // Local unsignalled handle, used only for the 500 ms pause below.
                EventWaitHandle myEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
                // The sub-controllers must exist before anything below touches ControllerEO,
                // ControllerMotor or ControllerMonitoring.
                InitInterfaces();
                ControllerMonitoring.Busy = true;
                // Sets up the LED-to-acquisition mapping in ControllerEO before calibration and
                // measurement use it.
                PrepareAcqArrays();
                List<String> theAvailableAnalytes = new List<string>();
                theAvailableAnalytes.AddRange(ControllerEO.GetAvailableAnalytes());
                // Calibration covers the available analytes for 24 wells and 12 channels. It must
                // be created before the calibration engines, which receive this instance.
                Calibration = new CXFECalibration(theAvailableAnalytes, 24, 12);
                bool save = false;
                // Each loader returns true when it had to fill in defaults, and that marks the
                // configuration for saving.
                if (LoadCalibrationSettings())
                {
                    save = true;
                }
                if (LoadPowerSettings())
                {
                    save = true;
                }

                // Both engines are built after Calibration and the sub-controllers so they share
                // those same instances. The numeric arguments, the autozero default and the dark
                // target from CalibrationConfig are passed unchanged to the engine.
                AutoZeroCalibrationEngine = new AutoZeroCalibrationEngine(ControllerEO, ControllerMonitoring, ControllerLCD, Calibration, 30000, 60000, (int)this.CalibrationConfig.AutozeroDefault, (int)this.CalibrationConfig.DarkTarget, EventAggregator);
                AutoLEDCalibrationEngine = new AutoLEDCalibrationEngine(ControllerEO, ControllerMonitoring, ControllerLCD, Calibration, false, 6, CalibrationConfig, EventAggregator);
                // Every LED starts off after connect.
                ControllerEO.AllLEDOff();


                // If the reader chosen by InitInterfaces fails to connect and is the Win10 type,
                // it is disposed and replaced by the simulated reader, which is initialised again.
                // The secondary connection status then reflects whichever reader is in place.
                ControllerBarcode.Init();
                
                if (!ControllerBarcode.Connected)
                {
                    if (ControllerBarcode is ControllerBarcodeBaseWin10)
                    {
                        ControllerBarcode.Dispose();
                        ControllerBarcode = new ControllerBarcodeXFe_24Sim(ConfigurationService, EventAggregator);
                        ControllerBarcode.Init();
                    }
                }

                doConnectionStatus(ConnectionDescriptor.CDESCRIPTION_SECONDARY, ControllerBarcode.Connected);

                // Fixed 500 ms pause, since myEvent is never signalled.
                myEvent.Reset();
                myEvent.WaitOne(500);

                //original offsets from instrument(EEPROM)
                foreach (string analyte in ControllerEO.GetAvailableAnalytes())
                {
                    // Copies each channel's high-gain offset from ControllerEO into the
                    // calibration offsets. The offsets are indexed by column 0 to
                    // NumChannelsPerAnalyte - 1, and each column is mapped to its board channel
                    // per analyte.
                    BoardAddress theBoardIndex = ControllerEO.MapBoard(analyte);
                    for (int col = 0; col < ControllerEO.NumChannelsPerAnalyte; col++)
                    {
                        int theChannel = ControllerEO.MapChannelOnBoard(analyte, col);
                        long offset;
                        // The value passes through an int cast before it is held as a long and
                        // stored as an int again, so only its 32-bit value is kept.
                        offset = (int)ControllerEO.GetHighGainOffset(theBoardIndex, theChannel);
                        Calibration.GetCalibrationData(analyte).Offsets[col] = (int)offset;

                    }
                }


                #region initialize motor parameters

                // Only ZETADYMO motors get current defaults. The newer stall and operation
                // currents are tried first, and the older pair is tried only when that call
                // returns false; a true result from either marks save.
                if (ControllerMotor.MotorType == MotorType.MTYPE_ZETADYMO)
                {
                    if (ControllerMotor.InitDefaultsForInstrument(InstrumentType.ZNewStallCurrent, InstrumentType.ZNewOperationCurrent))
                    {
                        save = true;
                    }
                    else
                    {
                        if (ControllerMotor.InitDefaultsForInstrument(InstrumentType.ZStallCurrent, InstrumentType.ZOperationCurrent))
                        {
                            save = true;
                        }
                    }
                }

                // The motor controller receives the instrument type before its position defaults
                // are set from the same object.
                ControllerMotor.InstrumentType = InstrumentType;

                // Each Init call is seeded from InstrumentType: X and Z positions, their offsets,
                // agitator settings and injection settings. A true result from any of them marks
                // the configuration for saving.
                if (ControllerMotor.InitXDefaultPositions(InstrumentType.XHome,
                    InstrumentType.XLoad,
                    InstrumentType.XMeasure,
                    InstrumentType.XBarcode,
                    InstrumentType.XMaximum
                    ))
                {
                    save = true;
                }
                if (ControllerMotor.InitZDefaultPositions(InstrumentType.ZHome,
                    InstrumentType.ZLoad,
                    InstrumentType.ZMeasure,
                    InstrumentType.ZBarcode,
                    InstrumentType.ZStrip,
                    InstrumentType.ZInject,
                    InstrumentType.ZWait,
                    InstrumentType.ZBottomMix,
                    InstrumentType.ZMain,
                    InstrumentType.ZMaximum
                    ))
                {
                    save = true;
                }
                if (ControllerMotor.InitXDefaultPositionsOffsets(InstrumentType.XHomeOffset,
                    InstrumentType.XLoadOffset,
                    InstrumentType.XMeasureOffset,
                    InstrumentType.XBarcodeOffset
                    ))
                {
                    save = true;
                }
                if (ControllerMotor.InitZDefaultPositionsOffsets(InstrumentType.ZHomeOffset,
                    InstrumentType.ZLoadOffset,
                    InstrumentType.ZMeasureOffset,
                    InstrumentType.ZBarcodeOffset,
                    InstrumentType.ZStripOffset,
                    InstrumentType.ZInjectOffset,
                    InstrumentType.ZWaitOffset,
                    InstrumentType.ZBottomMixOffset
                    ))
                {
                    save = true;
                }
                if (ControllerMotor.InitAgitatorDefaultsForInstrument(InstrumentType.AgitatorDWell,
                    InstrumentType.AgitatorSpeed,
                    InstrumentType.AgitatorStrokeLength))
                {
                    save = true;
                }

                if (ControllerInjection.InitDefaultsForInstrument(InstrumentType.InjectionTargetPressure,
                    InstrumentType.InjectionOpenTimeInMilliseconds, InstrumentType.InjectionTimeoutInMilliseconds))
                {
                    save = true;
                }

                // When the door reads open, X is homed once with HomZBeforeMovingX turned off, and
                // the flag is then restored. After that Z and then X are homed in every case.
                if (ControllerMonitoring.DoorStatus)
                {
                    ControllerMotor.HomZBeforeMovingX = false;
                    ControllerMotor.HomeAxis(MotorAxis.MAXIS_X);
                    ControllerMotor.HomZBeforeMovingX = true;
                }
                ControllerMotor.HomeAxis(MotorAxis.ZAxis);
                ControllerMotor.HomeAxis(MotorAxis.MAXIS_X);
                
                #endregion

                #region Initialize tray and carousel temperatures
                // Temperature defaults also feed the save flag.
                if (ControllerTemperature.InitTemperatures())
                {
                    save = true;
                }
                #endregion
                // Saves once, after all defaults have been gathered, through
                // _configurationService.
                if (save)
                {
                    _configurationService.SaveInstrumentConfigurationData();
                }

                // Create Temperature alarm settings
                if (_TemperatureMonitoringInfo == null)
                {
                    // Created only when still null, so a reconnect keeps the existing info,
                    // including any target and heater state that RunTemperature has set. The
                    // arguments are read from configuration in this order: heater on, drift check
                    // on, drift, target temperature.
                    _TemperatureMonitoringInfo = new TemperatureMonitoringInfo
                        (
                        ConfigurationService.Get<bool>(ConfigurationSetting.HeaterOn),
                        ConfigurationService.Get<bool>(ConfigurationSetting.TrayTargetTemperatureDriftOn),
                        ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDrift),
                        ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature)
                        );
                }

                return true;
            }

            // Reached only when base.Connect fails.
            doConnectionStatus(ConnectionDescriptor.CDESCRIPTION_PRIMARY, false);
            StatusLEDOn(LEDColor.WARNING);
            return false;
        }
        #endregion

        #region Protected Member functions
        /// <summary>
        /// Clears the cached cover and door flags and marks the last measure valid; the constructor
        /// calls it.
        /// </summary>
        private void InitDefaults()
        {

            _lastDoorStatus = false;
            _lastCoverStatus = false;
            _LastMeasureIsValid = true;
        }


        #endregion


        #region Public matching functions
        /// <summary>
        /// Creates the simulated sub-controllers. ControllerMonitoring is built first because most
        /// of the others take it as a constructor argument, and the three 112 values are passed to
        /// it unchanged.
        /// </summary>
        public override void InitInterfaces()
        {
            ControllerMonitoring = new ControllerMonitoringXFe_24Sim(ControllerCommunication, EventAggregator, 112, 112, 112);
            ControllerLCD = new ControllerLCDXFe_24Sim();
            ControllerInjection = new ControllerInjectionXFe_24Sim(ControllerMonitoring, ConfigurationService);
            // A 32-bit OS gets the simulated barcode reader. A 64-bit OS gets the Win10 reader,
            // which Connect replaces with the simulated one if it does not connect.
            if (!Environment.Is64BitOperatingSystem)
            {
                ControllerBarcode = new ControllerBarcodeXFe_24Sim(ConfigurationService, EventAggregator);
            }
            else
            {
                ControllerBarcode = new ControllerBarcodeXFeWin10_24(ControllerMonitoring, ConfigurationService, EventAggregator, PlateService, "PL-3307-B100R");
            }
            ControllerMotor = new ControllerMotorXFe_24Sim(ControllerMonitoring, ConfigurationService);
            ControllerTemperature = new ControllerTemperatureXFe_24Sim(ControllerMonitoring, ConfigurationService, EventAggregator);
            ControllerLoader = new ControllerLoaderXFe_24Sim(ControllerMonitoring, EventAggregator);
            ControllerEO = new ControllerEOXFe_24Sim(ControllerMonitoring, ConfigurationService);
            // Trace recording follows the RecordTrace configuration setting.
            ControllerCommunication.RecordToFile = _configurationService.Get<bool>(ConfigurationSetting.RecordTrace);
        }
        /// <summary>
        /// Loads a cartridge in simulation. After the connection and already-loaded checks, it
        /// checks tray content and optionally reads barcodes. It then moves the tray home and to
        /// measure, opens the grippers, lowers Z to load, closes the grippers, homes Z, checks
        /// detection and moves the tray back to load. The outcome is stored in
        /// LastLoadCartridgeResult rather than returned, and each failure calls EndAction(false,
        /// code) with a step-specific code before returning.
        /// </summary>
        public override void LoadCartridge(bool EjectSupportPlate = true, bool ReadBarcode = true, bool HomeAtEnd = true,
            bool ReadCalibrationTargets = true, string BarcodeImage = "", bool FailOnBarcode = true)
        {
            TraceHelper.WriteInfo("LoadCartridge; LoadCartridge was called {0} {1} {2} {3}", EjectSupportPlate, ReadBarcode, HomeAtEnd, ReadCalibrationTargets);
            // Clears AskForBarcode at the start of every load attempt.
            AskForBarcode = false;
            EventWaitHandle mywaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            #region Load cartridge
            // With no connection, the method returns before StartAction, so no EndAction is
            // needed.
            if (!ControllerCommunication.Connected)
            {
                LastLoadCartridgeResult = XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_NO_CONNECTION;
                return;
            }
            try
            {
                // Reset so that a stale failure from an earlier action is not reported for this
                // load.
                LastMoveResult = XFEMoveResultType.Successful;
                ActionEngine theEngine = new ActionEngine("LoadCartridge", ControllerMonitoring, ControllerLCD);
                //Verify if we need to load a cartridge
                if (DetectCartridge("O2", 0, 0, false, 5000, 120))
                {
                    // Returns before StartAction, so this outcome is reported through the result
                    // alone.
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_CARTRIDGE_ALREADY_LOADED;
                    return;
                }

                // From here on, every failure path calls EndAction except the one taken when
                // ReadCartridgeBarcode returns a result that the switch below does not list.
                StartAction("LoadCartridge");
                // -1 is passed as the progress total here, as it is in StripCartridge and
                // RunTemperature.
                theEngine.StartActionProgressMode("Load Cartridge", -1);

                // The result is copied to LastMoveResult before it is checked, so a failed tray
                // check shows through both result properties.
                XFEMoveResultType apiResult = CheckTrayContent();
                LastMoveResult = apiResult;
                if (apiResult != XFEMoveResultType.Successful)
                {
                    EndAction(false, 27);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_UNABLE_TO_EJECT_PLATE;
                    return;
                }

                //Read barcode
                if (ReadBarcode)
                {
                    // Barcode outcomes: a read failure stops the load only when FailOnBarcode is
                    // set, and a wrong test always stops it. Success or a tolerated failure goes
                    // on to the plate barcode, and any other result is stored and returned at
                    // once.
                    XFELoadCartridgeResultType theResult = ReadCartridgeBarcode(ReadCalibrationTargets, RunningProtocolList);
                    if (theResult == XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_BARCODE_FAILURE && FailOnBarcode)
                    {
                        EndAction(false, 27);
                        LastLoadCartridgeResult = theResult;
                        return;
                    }
                    else if(theResult == XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_BARCODE_WRONG_TEST)
                    {
                        EndAction(false, 276);
                        LastLoadCartridgeResult = theResult;
                        return;
                    }
                    else
                    {
                        // Only results other than failure-with-FailOnBarcode and wrong test get
                        // here, so the BARCODE_FAILURE case is a failure that FailOnBarcode
                        // allows.
                        switch (theResult)
                        {
                            case XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_SUCCESSFUL:
                            case XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_BARCODE_FAILURE:
                                break;
                            default:
                                LastLoadCartridgeResult = theResult;
                                return;
                        }
                    }
                    // The plate barcode is read only when ReadBarcode is true and the cartridge
                    // barcode step did not stop the load.
                    ReadPlateBarcode();

                }

                //Move Tray to home position
                ControllerMotor.XMotorPosition = MIRONO.Client.Domain.MotorPosition.XHomePosition;
                // Assigning the position property performs the move. A true result from
                // MonitorInstrument afterwards is treated as a motor failure.
                if (MonitorInstrument(false))
                {
                    EndAction(false, 40);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_PROBE_INSTRUMENT_MOTOR_ERROR;
                    return;
                }

                //Move Tray to measure position
                ControllerMotor.XMotorPosition = MIRONO.Client.Domain.MotorPosition.MPOSITION_X_MEASURE;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_24Sim.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 45);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_PROBE_INSTRUMENT_MOTOR_ERROR;
                    return;
                }

                //Open Grippers
                ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).GripperStatus = false;

                //Load Cartridge
                ControllerMotor.ZMotorPosition = MIRONO.Client.Domain.MotorPosition.POS_Load;
                // CartridgeWasLoaded is set before the Z move, so the simulated detection sees a
                // cartridge once the grippers hold it.
                CartridgeWasLoaded = true;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_24Sim.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 47);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_PROBE_INSTRUMENT_MOTOR_ERROR;
                    return;
                }
                //Close Grippers
                ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).GripperStatus = true;
                //Home Z
                if (ControllerMotor.HomeAxis(MotorAxis.ZAxis))
                {
                    // A true result from HomeAxis is treated as a homing failure and reported as
                    // unable to eject plate.
                    ControllerCommunication.PublishError("ControllerXFe_24Sim.LoadCartridge; Home Z Error.");
                    EndAction(false, 49);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_UNABLE_TO_EJECT_PLATE;
                    return;
                }
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_24Sim.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 40);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_PROBE_INSTRUMENT_MOTOR_ERROR;
                    return;
                }
                //Verify cartridge loaded
                CartridgeWasLoaded = true;
                // Brings CartridgeDetected into line with the flag set above, then sends Z to
                // measure before the optional detection check.
                CartridgeDetected = DetectCartridge("O2", 0, 0, false, 5000, 120);
                ControllerMotor.ZMotorPosition = MIRONO.Client.Domain.MotorPosition.POS_Measure;

                // With cartridge detection turned off, a missing cartridge does not stop the load.
                if (UseCartridgeDetection)
                {
                    if (!CartridgeDetected)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24Sim.LoadCartridge; No Cartridge Detected.");
                        EndAction(false, 50);
                        LastLoadCartridgeResult = XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_CARTRIDGE_NOT_PRESENT;
                        return;
                    }
                }
                // The cartridge is now on the probes rather than the tray.
                CartridgeOnTray = false;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_24Sim.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 51);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_PROBE_INSTRUMENT_MOTOR_ERROR;
                    return;
                }
                //Move Tray to load position
                if (EjectSupportPlate)
                {
                    // With ejection requested, the tray returns to the load position.
                    ControllerMotor.XMotorPosition = MIRONO.Client.Domain.MotorPosition.MPOSITION_X_LOAD;
                }
                else
                {
                    // Without ejection, only a utility run whose Descriptor is ZP1 checks the tray
                    // content; the tray is then sent back to the position it had before the check.
                    if (RunningFromUtility && Descriptor == InstrumentDescriptor.ZP1)
                    {
                        MIRONO.Client.Domain.MotorPosition theCurrentPosition = ControllerMotor.XMotorPosition;
                        CheckTrayContent(true);
                        ControllerMotor.XMotorPosition = theCurrentPosition;
                    }
                }

                // A monitoring failure at this last step is reported as CARTRIDGE_EJECTED rather
                // than as a motor error.
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_24Sim.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 52);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_CARTRIDGE_EJECTED;
                    return;
                }

            }
            catch (Exception ex)
            {
                // Any exception ends the action with code 53. An XFEApplicationException of the
                // cartridge-ejected type maps to UNABLE_TO_EJECT_PLATE, and every other exception
                // maps to NO_CONNECTION.
                ControllerCommunication.PublishError("ControllerXFe_24Sim.LoadCartridge; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                EndAction(false, 53);

                if (ex is XFEApplicationException && (ex as XFEApplicationException).XFEApplicationExceptionType == XFEApplicationExceptionType.XFE_APP_EXCEPTION_TYPE_CARTRIDGE_EJECTED)
                {
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_UNABLE_TO_EJECT_PLATE;
                }
                else
                {
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_NO_CONNECTION;
                }

                return;
            }
            // Success path: the action ends successfully with -1 and the successful result is
            // stored.
            EndAction(true, -1);
            LastLoadCartridgeResult = XFELoadCartridgeResultType.XFE_LOAD_CARTRIDGE_RESULT_SUCCESSFUL;

            #endregion

        }
        /// <summary>
        /// Unloads the cartridge from the probes. The tray goes to measure, Z goes home and then to
        /// load, the grippers are cycled closed and open and checked as released, the stripper is
        /// engaged, the cartridge flag is cleared, Z is homed and detection is checked. Finally the
        /// stripper is released and, if requested, the tray is ejected. Each failure calls
        /// EndAction(false, code) and returns a specific result. CallEndAction only controls the
        /// EndAction call on success, and EjectCartridge only controls the final move to load.
        /// </summary>
        public override XFEStripCartridgeResultType StripCartridge(bool EjectCartridge = true, bool CallEndAction = true)
        {
            TraceHelper.WriteInfo("StripCartridge; StripCartridge was called");
            // With no connection, EndAction is still called, with code 1, although StartAction has
            // not run.
            if (!ControllerCommunication.Connected)
            {
                EndAction(false, 1);
                return XFEStripCartridgeResultType.XFE_STRIP_CARTRIDGE_RESULT_NO_CONNECTION;
            }
            try
            {
                EventWaitHandle mywaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
                // Started inside try, so the catch can end the action on any exception.
                StartAction("StripCartridge");
                ActionEngine theEngine = new ActionEngine("StripCartridge", ControllerMonitoring, ControllerLCD);
                theEngine.StartActionProgressMode("Unload Cartridge", -1);

                // Each position assignment is followed by MonitorInstrument, and a true result
                // aborts with a probe motor error.
                ControllerMotor.XMotorPosition = MIRONO.Client.Domain.MotorPosition.MPOSITION_X_MEASURE;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_24Sim.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, 60);
                    return XFEStripCartridgeResultType.XFE_STRIP_CARTRIDGE_RESULT_PROBE_INSTRUMENT_MOTOR_ERROR;
                }
                ControllerMotor.ZMotorPosition = MIRONO.Client.Domain.MotorPosition.POS_Home;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_24Sim.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, 61);
                    return XFEStripCartridgeResultType.XFE_STRIP_CARTRIDGE_RESULT_PROBE_INSTRUMENT_MOTOR_ERROR;
                }
                ControllerMotor.ZMotorPosition = MIRONO.Client.Domain.MotorPosition.POS_Load;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_24Sim.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, 61);
                    return XFEStripCartridgeResultType.XFE_STRIP_CARTRIDGE_RESULT_PROBE_INSTRUMENT_MOTOR_ERROR;
                }

                //close gripper
                ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).GripperStatus = true;
                // Close is held for 100 ms, then the grippers are opened and given 1000 ms before
                // the sensors are read.
                mywaitHandle.Reset();
                mywaitHandle.WaitOne(100);

                ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).GripperStatus = false;
                mywaitHandle.Reset();
                mywaitHandle.WaitOne(1000);

                // GripperSensors still reading true after the opening step means the grippers did
                // not release.
                if (((ControllerMonitoringXFe_24Sim)ControllerMonitoring).GripperSensors)
                {
                    ControllerCommunication.PublishError("ControllerXFe_24Sim.StripCartridge; Grippers did not release.");
                    EndAction(false, 2);
                    return XFEStripCartridgeResultType.XFE_STRIP_CARTRIDGE_RESULT_GRIPPER_ERROR;
                }
                //strip
                ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).StripperStatus = true;
                // The stripper is held for 1000 ms before the cartridge flag is cleared.
                mywaitHandle.Reset();
                mywaitHandle.WaitOne(1000);
                // Clearing the flag first makes the simulated DetectCartridge report no cartridge
                // on the next line.
                CartridgeWasLoaded = false;
                CartridgeDetected = DetectCartridge("O2", 0, 0, false, 5000, 120);
                //Home z
                if (ControllerMotor.HomeAxis(MotorAxis.ZAxis))
                {
                    ControllerCommunication.PublishError("ControllerXFe_24Sim.StripCartridge; Home error.");
                    EndAction(false, 3);
                    return XFEStripCartridgeResultType.XFE_STRIP_CARTRIDGE_RESULT_MOTOR_Z_HOME_ERROR;
                }
                // Detection is checked after Z is homed. In simulation it reflects the flag
                // cleared above, so this fails only if CartridgeDetected was not updated.
                if (CartridgeDetected)
                {
                    ControllerCommunication.PublishError("ControllerXFe_24Sim.StripCartridge; a cartridge is still detected.");
                    EndAction(false, 99);
                    return XFEStripCartridgeResultType.XFE_STRIP_CARTRIDGE_RESULT_CARTRIDGE_DETECTED_AFTER_STRIP;
                }

                ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).StripperStatus = false;
                // The cartridge offset goes back to 0 once the cartridge is stripped.
                ControllerMotor.CurrentCartridgeOffset = 0;

                // The stripped cartridge now rests on the tray.
                CartridgeOnTray = true;
                if (EjectCartridge)
                {
                    ControllerMotor.XMotorPosition = MIRONO.Client.Domain.MotorPosition.MPOSITION_X_LOAD;
                }
                if (MonitorInstrument(false))
                {
                    EndAction(false, 64);
                    ControllerCommunication.PublishError("ControllerXFe_24Sim.StripCartridge; MonitorInstrument returned true.");
                    return XFEStripCartridgeResultType.XFE_STRIP_CARTRIDGE_RESULT_PROBE_INSTRUMENT_MOTOR_ERROR;
                }
            }
            catch (Exception ex)
            {
                // Exceptions end the action with code 4. A busy Z motor gives MOTOR_Z_BUSY and
                // anything else gives EXCEPTION, and this path also stores the result in
                // LastStripCartridgeResult.
                ControllerCommunication.PublishError("ControllerXFe_24Sim.StripCartridge; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                EndAction(false, 4);
                MotorStatus apiResult = ControllerMotor.GetMotorStatus(MotorAxis.ZAxis);
                XFEStripCartridgeResultType ret = XFEStripCartridgeResultType.XFE_STRIP_CARTRIDGE_RESULT_EXCEPTION;
                if (apiResult == MotorStatus.MSTATUS_BUSY)
                {
                    ret = XFEStripCartridgeResultType.XFE_STRIP_CARTRIDGE_RESULT_MOTOR_Z_BUSY;
                }
                LastStripCartridgeResult = ret;
                return ret;
            }
            // Passing CallEndAction false lets a caller keep the action open after a successful
            // strip; failure paths end it regardless.
            if (CallEndAction)
            {
                EndAction(true, -1);
            }
            return XFEStripCartridgeResultType.XFE_STRIP_CARTRIDGE_RESULT_SUCCESSFUL;
        }
        /// <summary>
        /// Pushes the target temperature and heater state from _TemperatureMonitoringInfo to the
        /// temperature controller and, when monitoring is active, raises an alarm for an
        /// out-of-range reading. It returns early when there is no temperature controller or no
        /// connection. Past those checks _TemperatureMonitoringInfo is used without a null check,
        /// so Connect must already have created it.
        /// </summary>
        public override void MonitorTemperatureRange(double currentTemperature, bool FireAlararm = true)
        {
            if (ControllerTemperature == null)
            {
                return;
            }
            if (!ControllerCommunication.Connected)
            {
                return;
            }

            // Set the current temperature Target
            if (ControllerTemperature.CurrentTrayTargetTemperature != _TemperatureMonitoringInfo.TemperatureTarget)
            {
                // Written only on a difference, so repeated calls do not resend the same setpoint.
                ControllerTemperature.TrayHeaterSetTemperature = _TemperatureMonitoringInfo.TemperatureTarget;
            }
            // Set the current temperature heater status
            if (((ControllerTemperatureXFe_24Sim)ControllerTemperature).TrayHeaterStatus != _TemperatureMonitoringInfo.HeaterStatus)
            {
                // The environment heater follows the tray heater whenever the tray heater state is
                // changed here.
                TraceHelper.WriteInfo("MonitorTemperatureRange; Changing heater status {0}", _TemperatureMonitoringInfo.HeaterStatus.ToString());
                ControllerTemperature.TrayHeaterStatus = _TemperatureMonitoringInfo.HeaterStatus;
                ((ControllerTemperatureXFe_24Sim)ControllerTemperature).EnvHeaterStatus = _TemperatureMonitoringInfo.HeaterStatus;
            }
            // Check if this instrument has temperature control incorporated
            if (!_TemperatureMonitoringInfo.Active)
            {
                // Inactive monitoring still brings the target and heater into line above, but it
                // never raises an alarm.
                return;
            }
            //Check the current temperature to see if it's in range
            if ((_TemperatureMonitoringInfo.CheckTemperature(currentTemperature) == TemperatureStatus.OutOfRange) && FireAlararm)
            {
                // Needs an out-of-range result and FireAlararm set. The alarm goes out on the
                // background attention event with no cancel and no wait.
                ClientAttentionRequestedEventArgs eventArgs = null;
                eventArgs = new ClientAttentionRequestedEventArgs(ClientAttentionRequest.Request_Temperature_Out_Of_Range, "Temperature is out of acceptable range.", false, false, null);
                EventAggregator.GetEvent<MIRONO.Infrastructure.Events.ClientAttentionRequestedEvent_BG>().Publish(eventArgs);
                // The reading goes to the audit log using the default double formatting.
                ControllerMonitoring.XFECommunication.AddEntryToAuditLog(AuditLogEntryType.ERROR, "Temperature: " + currentTemperature.ToString()
                    + " is out of range.");
            }
        }

        /// <summary>
        /// Watches the cover and prompts the user when its state changes. It returns false at once
        /// while tests are running and throws XFEInstrumentControllerException when the connection
        /// is lost. Otherwise it returns the cached cover state, which is refreshed only when the
        /// monitor is not busy, the motor is not auto-closing, no protocol is running and neither
        /// axis reports an unknown status.
        /// </summary>
        public override bool MonitorCover()
        {
            if (TestServiceProvider.RunningTests)
            {
                return false;
            }

            if (!ControllerCommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (MonitorCover)", XFEInstrumentControllerExceptionType.XFEINSTRUMENTCONTROLLER_EXCEPT_TYPE_NORESPONSE);

            }
            // Used only inside the guarded block; the value returned at the end is
            // _lastCoverStatus.
            bool cover = false;
            if (!ControllerMonitoring.Busy && !ControllerMotor.AutomaticClosing && !RunningProtocol &&
                ControllerMotor.GetMotorStatus(MotorAxis.MAXIS_X) != MotorStatus.MSTATUS_UNKNOWN &&
                ControllerMotor.GetMotorStatus(MotorAxis.ZAxis) != MotorStatus.MSTATUS_UNKNOWN)
            {
                cover = ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).CoverStatus;
                // Prompts are edge-triggered: they are sent only on the call where the reading
                // differs from _lastCoverStatus, and the cache is updated before any prompt is
                // shown.
                if (_lastCoverStatus != cover)
                {
                    _lastCoverStatus = cover;
                    // A known tray position selects the tray variants of the prompts, and
                    // POS_Unknown selects the carousel variants.
                    MotorPosition theCurrentPosition = ControllerMotor.XMotorPosition;

                    // Cover true: the open-door timer is stopped and a close-cover prompt is
                    // shown, preceded by a bad-cover notice when _lastDoorStatus is set.
                    if (cover)
                    {
                        ControllerMotor.EndOpenDoorTimer();

                        if (_lastDoorStatus)
                        {
                            if (theCurrentPosition != MotorPosition.POS_Unknown)
                            {
                                doWaitForUserAction("", false, ClientAttentionRequest.Bad_Cover_With_Tray, null);
                                doWaitForUserAction("Please Close the cover and door to prevent temperature loss.", false, ClientAttentionRequest.Request_Close_Cover_And_Door, null);
                            }
                            else
                            {
                                doWaitForUserAction("", false, ClientAttentionRequest.Bad_Cover_With_Carousel, null);
                                doWaitForUserAction("Please Close the cover to prevent temperature loss.", false, ClientAttentionRequest.Request_Close_Cover, null);
                            }
                        }
                        else
                        {
                            doWaitForUserAction("Please Close the cover to prevent temperature loss.", false, ClientAttentionRequest.Request_Close_Cover, null);
                        }
                    }

                    else
                    {
                        // Cover false: with _lastDoorStatus set, door prompts are shown. Otherwise
                        // a carousel notice is sent, the pending prompt is resent, and the
                        // open-door timer starts if the door reads open.
                        if (_lastDoorStatus)
                        {
                            if (theCurrentPosition != MotorPosition.POS_Unknown)
                            {
                                doWaitForUserAction("", false, ClientAttentionRequest.Bad_Door_With_Tray, null);
                                doWaitForUserAction("Please Close the door to prevent temperature loss.", false, ClientAttentionRequest.Request_Close_Door, null);
                            }
                            else
                            {
                                doWaitForUserAction("", false, ClientAttentionRequest.Bad_Door_With_Carousel, null);
                                doWaitForUserAction("Please click OK when it is safe to home the tray.", false, ClientAttentionRequest.Request_Click_OK_Before_Home, null);
                            }
                        }
                        else
                        {
                            doWaitForUserAction("", false, ClientAttentionRequest.Bad_Door_With_Carousel, null);
                            doResendWaitForUserAction();
                            if (ControllerMonitoring.DoorStatus)
                            {
                                ControllerMotor.StartOpenDoorTimer();
                            }
                        }

                    }
                }
            }
            // Returned unchanged when the guard above was false.
            return _lastCoverStatus;
        } //MonitorCover()
        /// <summary>
        /// Runs one measurement or fine LED calibration on a 4-row by 6-column (24-well) layout per
        /// analyte. It reads dark reference and emission once, then, outside calibration, sets LEDs
        /// and gains from the assay. Each tick lights one column per analyte, reads both channels
        /// and fills Reference_ON, Emission_ON and, outside calibration, CorrectedEmission. In
        /// calibration mode each reading steps the LED toward the target, and after the loop the
        /// tick closest to target is kept per well. The method always returns false, and exceptions
        /// are logged and rethrown.
        /// </summary>
        public override Boolean Measure(MeasureInfo MeasureData)
        {
            try
            {
                TraceHelper.WriteInfo("Measure; Single Board Multi analyte called");

                // The dark readings below need every LED off.
                ControllerEO.AllLEDOff();

                DateTime dtStart = System.DateTime.Now;

                EventWaitHandle mywaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

                //Initialize Argus Boards
                Int64[] Reference_OFF = new Int64[12];
                // These twelve-entry buffers receive every board read, dark and lit alike; only
                // the entries chosen by MapChannelOnBoard are copied out.
                Int64[] Emission_OFF = new Int64[12];
                // Six acquisitions per tick, one per column. The well index is row * 6 + column,
                // so row 2, column 3 is well 15.
                int theNumRows = 4;
                int theNumColumns = 6;
                int theNumAquis = theNumColumns;
                bool basic = MeasureData.VisibleMeasure;

                List<string> AvailableAnalytes = new List<string>();

                // Analytes that map to BOARD_NONE are dropped, so the loops below only see
                // analytes that have a board.
                foreach (string analyte in MeasureData.AnalytesToMeasure)
                {
                    if (ControllerEO.MapBoard(analyte) != BoardAddress.BOARD_NONE)
                    {
                        AvailableAnalytes.Add(analyte);
                    }
                }

                CXFE_PlateTickData theMeasurement = new CXFE_PlateTickData(24, AvailableAnalytes);
                int theNumAnalytes = AvailableAnalytes.Count;

                ActionEngine theEngine = new ActionEngine("Measure", ControllerMonitoring, ControllerLCD);
                // Progress total: analytes times Duration for calibration and for runs shorter
                // than 30, and 0 for longer runs, which show a remaining-time clock instead.
                if (MeasureData.Calibration)
                {
                    theEngine.StartActionProgressMode("Calib. Meas.", theNumAnalytes * (int)MeasureData.Duration);
                }
                else
                {
                    if (MeasureData.Duration < 30)
                    {
                        theEngine.StartActionProgressMode("Measuring", theNumAnalytes * (int)MeasureData.Duration);
                    }
                    else
                    {
                        theEngine.StartActionProgressMode("Measuring", 0);
                    }
                }

                foreach (string analyte in AvailableAnalytes)
                {
                    // An analyte gets tick data only when calibrating or already calibrated; the
                    // loops below apply the same test before they use it.
                    if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                    {
                        CXFENewTickData tickData = new CXFENewTickData(analyte, 24);
                        theMeasurement.SetTickData(tickData);
                    }
                }

                // Every board call in this method uses BOARD_FIRST. Each read starts a conversion,
                // waits until the board is no longer busy and then fetches the values, with
                // reference read before emission.
                BoardAddress theBoardIndex = BoardAddress.BOARD_FIRST;
                ((ControllerEOXFe_24Sim)ControllerEO).DoArgusADC(theBoardIndex, ADCType.ADCTYPE_REFERENCE);
                ((ControllerEOXFe_24Sim)ControllerEO).WaitWhileBoardBusy(theBoardIndex);
                ((ControllerEOXFe_24Sim)ControllerEO).GetADC(theBoardIndex, Reference_OFF);

                ((ControllerEOXFe_24Sim)ControllerEO).DoArgusADC(theBoardIndex, ADCType.ADCTYPE_EMISSION);
                ((ControllerEOXFe_24Sim)ControllerEO).WaitWhileBoardBusy(theBoardIndex);
                ((ControllerEOXFe_24Sim)ControllerEO).GetADC(theBoardIndex, Emission_OFF);

                foreach (string analyte in AvailableAnalytes)
                {
                    if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                    {
                        for (int theAnalyteIndex = 0; theAnalyteIndex < theNumRows; theAnalyteIndex++)
                        {
                            for (int theColumn = 0; theColumn < theNumColumns; theColumn++)
                            {
                                // The channel depends only on the row, so all six columns of a row
                                // receive the same dark reading.
                                int theIndex = (theAnalyteIndex * theNumColumns) + theColumn;
                                int theChannel = ControllerEO.MapChannelOnBoard(analyte, theAnalyteIndex);
                                //Convert from analyte row/Column indexing to absolute Wells Index
                                theMeasurement.GetTickData(analyte).Reference_OFF[theIndex] = (int)Reference_OFF[theChannel];
                                theMeasurement.GetTickData(analyte).Emission_OFF[theIndex] = (int)Emission_OFF[theChannel];
                            }
                        }
                        if (!MeasureData.Calibration)
                        {
                            for (int theAnalyteRow = 0; theAnalyteRow < theNumRows; theAnalyteRow++)
                            {
                                for (int theAnalyteColumn = 0; theAnalyteColumn < theNumColumns; theAnalyteColumn++)
                                {
                                    Int64 theLedValue;
                                    // Outside calibration, each LED gets the value stored in the
                                    // assay's calibration for that analyte, row and column.
                                    // CurrentAssay must be an XfeAssay that holds that analyte.
                                    theLedValue = ((XfeAssay)CurrentAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte].LedValues[theAnalyteRow][theAnalyteColumn];
                                    IXfePoint2D theChannelPoint2D = ControllerEO.MapAnalyteOnBoard(analyte, theAnalyteRow, theAnalyteColumn);
                                    ControllerEO.SetLEDValue(theBoardIndex, theChannelPoint2D.Row, theChannelPoint2D.Column, theLedValue);

                                }
                            }
                            
                        }
                    }
                }

                // diffSeconds is the elapsed wall-clock time, bkgDiffSeconds counts ticks in short
                // measurement runs, and i counts calibration ticks.
                Int64 diffSeconds = 0;
                Int64 bkgDiffSeconds = 0;
                Int64 i = 0;
                bool repeat = true;
                bool firstTick = true;

                // Outside calibration, each analyte channel's reference gain is set to the
                // smallest of its six per-column assay gains, and it is written only when it
                // differs from the gain already on the board.
                Dictionary<string, List<int>> AutoGainPreviousAutoLedGain = new Dictionary<string, List<int>>();
                if (!MeasureData.Calibration)
                {
                    foreach (string analyte in AvailableAnalytes)
                    {
                        List<int> reachPrintPreviousAutoLedGain = new List<int>();
                        AutoGainPreviousAutoLedGain.Add(analyte, reachPrintPreviousAutoLedGain);
                        for (int theReach = 0; theReach < ControllerEO.NumChannelsPerAnalyte; theReach++)
                        {
                            AutoGainPreviousAutoLedGain[analyte].Add(ControllerEO.GetReferenceGain(theBoardIndex, ControllerEO.MapChannelOnBoard(analyte, theReach)));
                            List<int> autoGainPerReachPerCol = new List<int>();
                            for (i = 0; i < theNumAquis; i++)
                            {
                                int theGain = ((XfeAssay)CurrentAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte].GainValues[theReach][(int)i];
                                autoGainPerReachPerCol.Add(theGain);
                            }
                            // Example: assay gains 3, 2, 4, 2, 5, 3 give 2, and if the board
                            // already reads 2 nothing is written.
                            int theGainMinValue = autoGainPerReachPerCol.Min();
                            if (theGainMinValue != AutoGainPreviousAutoLedGain[analyte][theReach])
                            {
                                // i equals theNumAquis, 6, at this point, because the column loop
                                // has just ended.
                                ControllerEO.SetReferenceGain(theBoardIndex, ControllerEO.MapChannelOnBoard(analyte, theReach, (int)i), theGainMinValue);
                                AutoGainPreviousAutoLedGain[analyte][theReach] = theGainMinValue;
                            }
                            if (this.CreateCalibrationDebugFile)
                            {
                                TraceHelper.WriteInfo("Measure; Setting Gain For " + analyte + " Channel " + theReach.ToString() + " gain: " + AutoGainPreviousAutoLedGain[analyte][theReach].ToString());
                            }
                        }
                    }
                    // i doubles as the calibration tick counter, so it is reset before the loop.
                    i = 0;
                }

                // The loop body always runs at least once. repeat is computed partway through, so
                // the tick that sets it false is still acquired and stored.
                do
                {
                    // A true result from MonitorInstrument aborts with a message chosen from
                    // MonitoringError: 1 is lost communication, 2 is a cancelled assay, 3 is a
                    // motor error, and any other value is 'Unknown error'.
                    if (MonitorInstrument())
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; MonitorInstrument return true");
                        string theMessage = "Unknown error";
                        switch (MonitoringError)
                        {
                            case 1: theMessage = "Communication lost with instrument."; break;
                            case 2: theMessage = "Assay was canceled."; break;
                            case 3: theMessage = "Motor error during measure."; break;
                        }
                        throw new XFEApplicationException(theMessage, XFEApplicationExceptionType.XFE_APP_EXCEPTION_TYPE_MEASURING);
                    }
                    // An open door aborts the measurement with a measuring-type exception.
                    if (ControllerMonitoring.DoorStatus)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; was open");
                        throw new XFEApplicationException("Door is open.", XFEApplicationExceptionType.XFE_APP_EXCEPTION_TYPE_MEASURING);
                    }
                    if (ControllerMonitoring.DoorStatus)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Cover was open");
                        throw new XFEApplicationException("Cover is open.", XFEApplicationExceptionType.XFE_APP_EXCEPTION_TYPE_MEASURING);
                    }

                    // A new tick is built for each iteration and stamped with the sample tray and
                    // environment temperatures. Each included analyte gets tick data that carries
                    // the dark arrays from theMeasurement.
                    CXFE_PlateTickData tempTickData = new CXFE_PlateTickData(24, AvailableAnalytes);
                    tempTickData.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
                    tempTickData.EnvTemperature = ControllerTemperature.CurrentEnvTemperature;

                    foreach (string analyte in AvailableAnalytes)
                    {
                        if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                        {
                            CXFENewTickData tickData = new CXFENewTickData(analyte, 24);
                            tickData.Temperature = tempTickData.Temperature;
                            tickData.EnvTemperature = tempTickData.EnvTemperature;
                            tempTickData.SetTickData(tickData);
                            tempTickData.GetTickData(analyte).Reference_OFF = theMeasurement.GetTickData(analyte).Reference_OFF;
                            tempTickData.GetTickData(analyte).Emission_OFF = theMeasurement.GetTickData(analyte).Emission_OFF;
                        }
                    }

                    // Stop rule: calibration stops after Duration ticks counted by i, runs shorter
                    // than 30 count ticks in bkgDiffSeconds, and longer runs use elapsed seconds.
                    // Example, Duration 3 in calibration: i reads 0, 1 and 2 at this check, so the
                    // third tick sets repeat to false and is the last one.
                    TimeSpan theDiffTime = System.DateTime.Now - dtStart;
                    diffSeconds = (Int64)theDiffTime.TotalSeconds;
                    if (MeasureData.Calibration)
                    {
                        if ((i) < (MeasureData.Duration - 1))
                        {
                            repeat = true;
                        }
                        else
                        {
                            repeat = false;
                        }
                    }
                    else
                    {
                        if (MeasureData.Duration < 30)
                        {
                            if (bkgDiffSeconds < (MeasureData.Duration - 1))
                            {
                                repeat = true;
                            }
                            else
                            {
                                repeat = false;
                            }
                        }
                        else
                        {
                            if (diffSeconds < MeasureData.Duration)
                            {
                                repeat = true;
                            }
                            else
                            {
                                repeat = false;
                            }
                        }
                    }

                    // Remaining time as HH:MM:SS from Duration minus elapsed seconds, taken as an
                    // absolute value once the run overruns. Example: 3725 s gives 1 h, 2 min, 5 s,
                    // shown as 01:02:05.
                    Int64 theTimeRemaining = MeasureData.Duration - diffSeconds;
                    if (theTimeRemaining < 0)
                    {
                        theTimeRemaining = -theTimeRemaining;
                    }

                    Int64 Hours = theTimeRemaining / 3600;
                    Int64 Minutes = (theTimeRemaining - (Hours * 3600)) / 60;
                    Int64 Seconds = theTimeRemaining - (Hours * 3600) - (Minutes * 60);
                    string hourStr;
                    string minStr;
                    string secStr;

                    if (Hours < 10)
                    {
                        hourStr = "0" + Hours.ToString() + ":";
                    }
                    else
                    {
                        hourStr = Hours.ToString() + ":";
                    }

                    if (Minutes < 10)
                    {
                        minStr = "0" + Minutes.ToString() + ":";
                    }
                    else
                    {
                        minStr = Minutes.ToString() + ":";
                    }

                    if (Seconds < 10)
                    {
                        secStr = "0" + Seconds.ToString();
                    }
                    else
                    {
                        secStr = Seconds.ToString();
                    }

                    string timeStr = hourStr + minStr + secStr;
                    // The clock is shown only when Duration is above 30; otherwise progress
                    // advances with an empty label. A Duration of exactly 30 uses elapsed time
                    // above but shows no clock here.
                    if (MeasureData.Duration > 30)
                    {
                        theEngine.SetActionProgress(timeStr, String.Empty);
                    }
                    else
                    {
                        theEngine.SetActionProgress(String.Empty);
                    }

                    // In calibration, LEDUsed records the LED values in force for this tick, so
                    // the search after the loop can recover the value that gave the best emission.
                    if (MeasureData.Calibration)
                    {
                        foreach (string analyte in AvailableAnalytes)
                        {
                            tempTickData.GetTickData(analyte).LEDUsed.Clear();
                            tempTickData.GetTickData(analyte).LEDUsed.AddRange(Calibration.GetCalibrationData(analyte).LEDValues);
                        }
                    }
                    // Acquisition acq lights column acq for each analyte in turn.
                    for (int acq = 0; acq < theNumAquis; acq++)
                    {
                        foreach (string analyte in AvailableAnalytes)
                        {
                            DateTime theDTNow = System.DateTime.Now;
                            // The tick's creation time comes from the first O2 acquisition; this
                            // method does not set it when O2 is absent.
                            if (acq == 0 && analyte == "O2")
                            {
                                tempTickData.CreationTime = theDTNow;
                            }
                            // Per-well timestamps are set for every analyte, including analytes
                            // that the test below skips.
                            for (int w = 0; w < theNumRows; w++)
                            {
                                tempTickData.GetTickData(analyte).CreationTimes[w * theNumColumns + acq] = theDTNow;
                            }

                            if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                            {

                                // Door and cover are checked again before each lit acquisition.
                                if (ControllerMonitoring.DoorStatus)
                                {
                                    ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Door was open");
                                    throw new XFEApplicationException("Door is open.", XFEApplicationExceptionType.XFE_APP_EXCEPTION_TYPE_MEASURING);
                                }
                                if (((ControllerMonitoringXFe_24Sim)ControllerMonitoring).CoverStatus)
                                {
                                    ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Cover was open");
                                    throw new XFEApplicationException("Cover is open", XFEApplicationExceptionType.XFE_APP_EXCEPTION_TYPE_MEASURING);
                                }
                                // Lights the four LEDs of column acq, waits DwellTime ms (the
                                // handle is never signalled) and then reads reference and
                                // emission. The LEDs are switched off only after the values are
                                // copied.
                                SetAcqLEDStatus(analyte, acq, true);
                                mywaitHandle.Reset();
                                mywaitHandle.WaitOne(MeasureData.DwellTime);
                                ((ControllerEOXFe_24Sim)ControllerEO).DoArgusADC(theBoardIndex, ADCType.ADCTYPE_REFERENCE);
                                ((ControllerEOXFe_24Sim)ControllerEO).WaitWhileBoardBusy(theBoardIndex);
                                ((ControllerEOXFe_24Sim)ControllerEO).GetADC(theBoardIndex, Reference_OFF);
                                ((ControllerEOXFe_24Sim)ControllerEO).DoArgusADC(theBoardIndex, ADCType.ADCTYPE_EMISSION);
                                ((ControllerEOXFe_24Sim)ControllerEO).WaitWhileBoardBusy(theBoardIndex);
                                ((ControllerEOXFe_24Sim)ControllerEO).GetADC(theBoardIndex, Emission_OFF);
                                string str = "";
                                for (int t = 0; t < 12; t++)
                                {
                                    str += " " + Emission_OFF[t].ToString();
                                }
                                if (this.CreateCalibrationDebugFile && MeasureData.Calibration)
                                {
                                    TraceHelper.WriteInfo("Measure; Fine Autoled " + str);
                                }
                                // Lit values go to wells row * 6 + acq. The ON arrays receive the
                                // readings held in the buffers named _OFF.
                                for (int w = 0; w < theNumRows; w++)
                                {
                                    int theIndex = w * theNumColumns + acq;
                                    int theChannel = ControllerEO.MapChannelOnBoard(analyte, w);
                                    tempTickData.GetTickData(analyte).Reference_ON[theIndex] = (int)Reference_OFF[theChannel];
                                    tempTickData.GetTickData(analyte).Emission_ON[theIndex] = (int)Emission_OFF[theChannel];
                                    if (!MeasureData.Calibration)
                                    {
                                        double theEmissionON = tempTickData.GetTickData(analyte).Emission_ON[theIndex];
                                        double theEmissionOff = tempTickData.GetTickData(analyte).Emission_OFF[theIndex];
                                        // Outside calibration, a calibrated analyte with a nonzero
                                        // current reference delta gets CorrectedEmission = (on -
                                        // off) * initialDelta / currentDelta; otherwise it gets on
                                        // - off. Example: on 30000, off 2000, initial delta 10000,
                                        // current 8000 gives 28000 * 1.25 = 35000.
                                        double theReferenceOn = tempTickData.GetTickData(analyte).ReferenceDelta(theIndex);
                                        if (Calibration.GetCalibrationDone(analyte) && (theReferenceOn != 0))
                                        {
                                            double theReferenceDelta;
                                            theReferenceDelta = ((XfeAssay)CurrentAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte].IntialReferenceDeltaValues[w][acq];
                                            tempTickData.GetTickData(analyte).CorrectedEmission[theIndex] = ((theEmissionON - theEmissionOff) * (theReferenceDelta / theReferenceOn));
                                        }
                                        else
                                        {
                                            tempTickData.GetTickData(analyte).CorrectedEmission[theIndex] = theEmissionON - theEmissionOff;
                                        }
                                    }
                                }
                                SetAcqLEDStatus(analyte, acq, false);
                            }
                        }
                        // Calibration feedback runs after each acquisition, for the wells of
                        // column acq.
                        if (MeasureData.Calibration)
                        {
                            foreach (string analyte in AvailableAnalytes)
                            {
                                for (int theAnalyte = 0; theAnalyte < theNumRows; theAnalyte++)
                                {
                                    int theIndex = theAnalyte * theNumColumns + acq;

                                    // Wells already marked invalid are skipped and keep their LED
                                    // value.
                                    if (this.Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[theIndex] != CalibrationQuality.CQUALITY_INVALID_CHANNEL)
                                    {

                                        Int64 inLedValue = this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex];
                                        Int64 theEmission = tempTickData.GetTickData(analyte).EmissionDelta(theIndex);
                                        // The search step is reported through
                                        // doCalibrationLEDSearch before the LED is changed.
                                        doCalibrationLEDSearch(analyte, theIndex, inLedValue, tempTickData.GetTickData(analyte).Emission_ON[theIndex], tempTickData.GetTickData(analyte).Reference_ON[theIndex], -1, 1);
                                        this.Calibration.GetCalibrationData(analyte).Emissions[theIndex] = (int)theEmission;
                                        Int64 theTarget = GetLEDTarget(analyte);
                                        Int64 theError = theEmission - theTarget;
                                        Int64 theReference = tempTickData.GetTickData(analyte).ReferenceDelta(theIndex);
                                        this.Calibration.GetCalibrationData(analyte).InitialReferenceDeltas[theIndex] = (int)theReference;
                                        // Error as a percentage of target: an emission delta of
                                        // 22000 against a target of 20000 gives an error of 2000,
                                        // which is 10%.
                                        double theErrorPrct = Math.Abs((double)theError / (double)GetLEDTarget(analyte) * 100);

                                        // The previous tick is the last one in CurrentData, which
                                        // this method appends to on each iteration. With no ticks
                                        // yet, the previous LED and the previous error stay 0.
                                        int theNumTicks = (int)CurrentData.NumTicks;
                                        Int64 thePreviousLed = 0;
                                        IXFE_NewTickData thePreviousTick = null;
                                        if (theNumTicks > 0)
                                        {
                                            thePreviousTick = CurrentData.RawData[theNumTicks - 1].GetTickData(analyte);
                                            thePreviousLed = thePreviousTick.LEDUsed[theIndex];
                                        }

                                        // The step is error% * 10 LED units, taken against the
                                        // sign of the error, and it is halved when the previous
                                        // error is exactly the negative of this one. From the
                                        // example, 10% lowers the LED by 100, or by 50 after an
                                        // exact reversal. Manual calibration skips this step and
                                        // leaves the LED as it is.
                                        Int64 theNewGuess = inLedValue;
                                        if (!MeasureData.ManualCalibration)
                                        {
                                            Int64 thePreviousError = 0;
                                            if (theNumTicks > 0)
                                            {
                                                thePreviousError = thePreviousTick.EmissionDelta(theIndex) - GetLEDTarget(analyte);
                                            }
                                            if (thePreviousError == -1 * theError)
                                            {
                                                theErrorPrct /= 2;
                                            }
                                            if (theError > 0)
                                            {
                                                theNewGuess -= (Int64)(theErrorPrct * 10);
                                            }
                                            else if (theError < 0)
                                            {
                                                theNewGuess += (Int64)(theErrorPrct * 10);
                                            }
                                            // A step of zero (error 0, or under 0.1% after
                                            // truncation) would leave the LED unchanged, so it is
                                            // bumped by 1.
                                            if (theNewGuess == this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex])
                                            {
                                                theNewGuess++;
                                            }
                                            // A guess at or above MaximumLED falls back to the
                                            // larger of this LED and the previous one, and a
                                            // negative guess to the smaller. With no previous
                                            // tick, both fall back to the stored value.
                                            if (theNewGuess >= this.CalibrationConfig.MaximumLED)
                                            {
                                                if (theNumTicks >= 1)
                                                    theNewGuess = Math.Max(inLedValue, thePreviousLed);
                                                else
                                                    theNewGuess = this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex];
                                            }
                                            if (theNewGuess < 0)
                                            {
                                                if (theNumTicks >= 1)
                                                    theNewGuess = Math.Min(inLedValue, thePreviousLed);
                                                else
                                                    theNewGuess = this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex];
                                            }
                                            // The calibration copy and the board LED are both
                                            // updated before the step is reported.
                                            this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex] = (int)theNewGuess;

                                            IXfePoint2D led2DPoint = ControllerEO.MapAnalyteOnBoard(analyte, theAnalyte, acq);
                                            ControllerEO.SetLEDValue(theBoardIndex, led2DPoint.Row, led2DPoint.Column, theNewGuess);

                                            doCalibrationFoundLED(analyte, theIndex, this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex],
                                                this.Calibration.GetCalibrationData(analyte).Emissions[theIndex],
                                                this.Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[theIndex], "Fine in Measure");
                                        }
                                        if (this.CreateCalibrationDebugFile && MeasureData.Calibration)
                                        {
                                            TraceHelper.WriteInfo("Measure; Fine Autoled " + analyte + " " + theEmission.ToString() + " " + theError.ToString() + " " + inLedValue.ToString() + " " + theNewGuess.ToString());

                                            TraceHelper.WriteInfo("Measure; Fine Autoled " + analyte + " " + theMeasurement.GetTickData(analyte).Emission_OFF[theIndex] + " "
                                                + theMeasurement.GetTickData(analyte).Emission_ON[theIndex]);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The tick counters advance after acquisition: i in calibration,
                    // bkgDiffSeconds otherwise.
                    if (MeasureData.Calibration)
                    {
                        i++;
                    }
                    else
                    {
                        bkgDiffSeconds++;
                    }
                    // Every tick, calibration or not, is stored in CurrentData, and firstTick
                    // marks the tick that starts this run.
                    CurrentData.AddTick(tempTickData, firstTick);
                    
                    // Measurement ticks go to doControllerNewTick with their data. Calibration
                    // ticks send null with the calibration flag set.
                    if (!MeasureData.Calibration)
                    {
                        doControllerNewTick(tempTickData, firstTick, false, basic);
                        if (firstTick)
                        {
                            _LastMeasureIsValid = false;
                        }
                    }
                    else
                    {
                        doControllerNewTick(null, false, true, basic);
                    }
                    firstTick = false;

                } while (repeat);
                #region After measure

                // After calibration, each valid well scans every tick in CurrentData for the
                // smallest |emission delta - target| and adopts that tick's LED, emission and
                // reference delta. The starting error of 10,000,000 means the first tick wins
                // unless its error is even larger.
                if (MeasureData.Calibration)
                {
                    foreach (string analyte in AvailableAnalytes)
                    {
                        if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                        {
                            for (int theAnalyte = 0; theAnalyte < theNumRows; theAnalyte++)
                            {
                                for (int theReach = 0; theReach < theNumColumns; theReach++)
                                {
                                    int theIndex = theAnalyte * theNumColumns + theReach;

                                    if (this.Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[theIndex] != CalibrationQuality.CQUALITY_INVALID_CHANNEL)
                                    {

                                        Double theError = 10000000;
                                        int index = 0;
                                        for (i = 0; i < CurrentData.NumTicks; i++)
                                        {
                                            IXFE_NewTickData tickData;
                                            tickData = this.CurrentData.RawData[(int)i].GetTickData(analyte);
                                            if (Math.Abs(tickData.EmissionDelta(theIndex) - (double)GetLEDTarget(analyte)) < theError)
                                            {
                                                theError = Math.Abs(tickData.EmissionDelta(theIndex) - (double)GetLEDTarget(analyte));
                                                index = (int)i;
                                            }
                                            if (this.CreateCalibrationDebugFile)
                                            {
                                                TraceHelper.WriteInfo("Measure; Fine Autoled Final Measure " + analyte + " (" + theAnalyte.ToString()
                                            + ";" + theReach.ToString() + ") " + i.ToString() + " " + Math.Abs(tickData.EmissionDelta(theIndex) - (double)GetLEDTarget(analyte)).ToString() + " "
                                                + this.CurrentData.RawData[index].GetTickData(analyte).LEDUsed[theIndex].ToString());
                                            }
                                        }
                                        // The chosen LED is also written back to the board, so the
                                        // next measurement starts from it.
                                        this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex] = this.CurrentData.RawData[index].GetTickData(analyte).LEDUsed[theIndex];
                                        this.Calibration.GetCalibrationData(analyte).Emissions[theIndex] = this.CurrentData.RawData[index].GetTickData(analyte).EmissionDelta(theIndex);
                                        this.Calibration.GetCalibrationData(analyte).InitialReferenceDeltas[theIndex] = this.CurrentData.RawData[index].GetTickData(analyte).ReferenceDelta(theIndex);
                                        IXfePoint2D led2DPoint = ControllerEO.MapAnalyteOnBoard(analyte, theAnalyte, theReach);
                                        ControllerEO.SetLEDValue(theBoardIndex, led2DPoint.Row, led2DPoint.Column, this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex]);
                                        // A well whose best error exceeds FinalValidityPercentage
                                        // is marked invalid. Example: a best delta of 20600 for a
                                        // target of 20000 is 3%.
                                        double errorPrct = Math.Abs(theError / GetLEDTarget(analyte) * 100.0);
                                        if (Math.Abs(errorPrct) > this.CalibrationConfig.FinalValidityPercentage)
                                        {
                                            this.Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[theIndex] = CalibrationQuality.CQUALITY_INVALID_CHANNEL;
                                        }
                                        if (this.CreateCalibrationDebugFile)
                                        {
                                            TraceHelper.WriteInfo("Measure; FINE CALIBRATION; LED FOUND Channel : " + analyte + " LED = " + theIndex.ToString() + " LED= "
                                                + this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex].ToString()
                                                + " Emission = " + this.Calibration.GetCalibrationData(analyte).Emissions[theIndex].ToString() + " Q = "
                                                + this.Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[theIndex].ToString() + " PRCT: " + errorPrct.ToString()
                                                + " threshold: " + this.CalibrationConfig.ValidityPercentage.ToString());
                                        }
                                        doCalibrationFoundLED(analyte, theIndex, this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex],
            this.Calibration.GetCalibrationData(analyte).Emissions[theIndex],
            this.Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[theIndex], "Fine in Measure");
                                        
                                    }
                                }
                            }

                            // The analyte is marked done even if some of its wells were marked
                            // invalid.
                            this.Calibration.GetCalibrationData(analyte).LEDCalibrationDone = true;
                        }
                    }
                }
                #endregion After Measure
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so the caller still receives the original exception object.
                ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                throw ex;
            }
            // Reached only after the loop completes without an exception, and the result is false.
            return false;
        }
        /// <summary>
        /// Variant of Measure with a fit-based fine calibration. In calibration mode it keeps
        /// per-analyte, per-well histories of LED values and emissions, and it runs until every
        /// well is within ValidityPercentage or Duration ticks have passed. A new LED value comes
        /// from a linear fit once two in-range points exist, from the stored slope and offset
        /// before that, or from halving toward the last in-range value when emission is off scale.
        /// Outside calibration it works like Measure, but computes CorrectedEmission as on * ratio
        /// - off, and any exception becomes an XFEApplicationException 'Measure Failure'.
        /// </summary>
        public override Boolean Measure2(MeasureInfo MeasureData)
        {
            // Forces at least one calibration tick: the range test is skipped while this is true,
            // and it is cleared after the first check.
            bool controlLEDAllwaysOn = true;
            Dictionary<string, List<bool>> bWellInGoodRange = null;
            Dictionary<string, List<int>> bCalibrationMethod = null;
            Dictionary<string, List<List<Int64>>> bResponseEmission = null;
            Dictionary<string, List<List<Int64>>> bLedCalibResults = null;
            Dictionary<string, List<bool>> btConvergenceProbOffScale = null;
            Dictionary<string, List<Int64>> bValueOfMostInrangeConvergence = null;
            Dictionary<string, List<List<int>>> bWellUsedForConvergence = null;

            bool basic = MeasureData.VisibleMeasure;

            // The history dictionaries exist only in calibration mode; outside it they stay null
            // and no code path reads them.
            if (MeasureData.Calibration)
            {
                bWellInGoodRange = new Dictionary<string, List<bool>>();
                bCalibrationMethod = new Dictionary<string, List<int>>();
                btConvergenceProbOffScale = new Dictionary<string, List<bool>>();
                bValueOfMostInrangeConvergence = new Dictionary<string, List<Int64>>();
                bResponseEmission = new Dictionary<string, List<List<Int64>>>();
                bLedCalibResults = new Dictionary<string, List<List<Int64>>>();
                bWellUsedForConvergence = new Dictionary<string, List<List<int>>>();
            }

            try
            {
                TraceHelper.WriteInfo("Measure2; Single Board Multi analyte called");

                ControllerEO.AllLEDOff();

                DateTime dtStart = System.DateTime.Now;

                EventWaitHandle mywaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

                //Initialize Argus Boards
                Int64[] Reference_OFF = new Int64[12];
                Int64[] Emission_OFF = new Int64[12];
                int theNumRows = 4;
                int theNumColumns = 6;
                int theNumAquis = theNumColumns;


                List<string> AvailableAnalytes = new List<string>();

                // Same filtering, dark read and LED setup as Measure, with the same BOARD_FIRST
                // reads and the same row-only channel mapping.
                foreach (string analyte in MeasureData.AnalytesToMeasure)
                {
                    if (ControllerEO.MapBoard(analyte) != BoardAddress.BOARD_NONE)
                    {
                        AvailableAnalytes.Add(analyte);
                    }
                }

                CXFE_PlateTickData theMeasurement = new CXFE_PlateTickData(24, AvailableAnalytes);
                int theNumAnalytes = AvailableAnalytes.Count;

                ActionEngine theEngine = new ActionEngine("Measure", ControllerMonitoring, ControllerLCD);
                if (MeasureData.Calibration)
                {
                    theEngine.StartActionProgressMode("Calib. Meas.", theNumAnalytes * (int)MeasureData.Duration);
                }
                else
                {
                    if (MeasureData.Duration < 30)
                    {
                        theEngine.StartActionProgressMode("Measuring", theNumAnalytes * (int)MeasureData.Duration);
                    }
                    else
                    {
                        theEngine.StartActionProgressMode("Measuring", 0);
                    }
                }

                foreach (string analyte in AvailableAnalytes)
                {
                    if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                    {
                        CXFENewTickData tickData = new CXFENewTickData(analyte, 24);
                        theMeasurement.SetTickData(tickData);
                    }
                }

                BoardAddress theBoardIndex = BoardAddress.BOARD_FIRST;
                ((ControllerEOXFe_24Sim)ControllerEO).DoArgusADC(theBoardIndex, ADCType.ADCTYPE_REFERENCE);
                ((ControllerEOXFe_24Sim)ControllerEO).WaitWhileBoardBusy(theBoardIndex);
                ((ControllerEOXFe_24Sim)ControllerEO).GetADC(theBoardIndex, Reference_OFF);

                ((ControllerEOXFe_24Sim)ControllerEO).DoArgusADC(theBoardIndex, ADCType.ADCTYPE_EMISSION);
                ((ControllerEOXFe_24Sim)ControllerEO).WaitWhileBoardBusy(theBoardIndex);
                ((ControllerEOXFe_24Sim)ControllerEO).GetADC(theBoardIndex, Emission_OFF);

                foreach (string analyte in AvailableAnalytes)
                {
                    if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                    {
                        // Each row's dark value is copied to all six of its wells.
                        for (int theAnalyteIndex = 0; theAnalyteIndex < theNumRows; theAnalyteIndex++)
                        {
                            for (int theColumn = 0; theColumn < theNumColumns; theColumn++)
                            {
                                int theIndex = (theAnalyteIndex * theNumColumns) + theColumn;
                                int theChannel = ControllerEO.MapChannelOnBoard(analyte, theAnalyteIndex);
                                //Convert from analyte row/Column indexing to absolute Wells Index
                                theMeasurement.GetTickData(analyte).Reference_OFF[theIndex] = (int)Reference_OFF[theChannel];
                                theMeasurement.GetTickData(analyte).Emission_OFF[theIndex] = (int)Emission_OFF[theChannel];
                            }
                        }
                        // Outside calibration, the assay's LED values are loaded; in calibration
                        // the histories are built instead.
                        if (!MeasureData.Calibration)
                        {
                            for (int theAnalyteRow = 0; theAnalyteRow < theNumRows; theAnalyteRow++)
                            {
                                for (int theAnalyteColumn = 0; theAnalyteColumn < theNumColumns; theAnalyteColumn++)
                                {
                                    Int64 theLedValue;
                                    theLedValue = ((XfeAssay)CurrentAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte].LedValues[theAnalyteRow][theAnalyteColumn];
                                    IXfePoint2D theChannelPoint2D = ControllerEO.MapAnalyteOnBoard(analyte, theAnalyteRow, theAnalyteColumn);
                                    ControllerEO.SetLEDValue(theBoardIndex, theChannelPoint2D.Row, theChannelPoint2D.Column, theLedValue);
                                }
                            }
                        }
                        else if (MeasureData.Calibration)
                        {
                            //Used for fine calibration
                            List<bool> reach_bWellInGoodRange = new List<bool>();
                            List<int> reach_bCalibrationMethod = new List<int>();
                            List<bool> reach_btConvergenceProbOffScale = new List<bool>();
                            List<Int64> reach_bValueOfMostInrangeConvergence = new List<Int64>();

                            // Per well, the starting state is: not yet in range, no method chosen
                            // (-1), not off scale, and 350 as the 'most in-range' LED that the
                            // off-scale halving works toward.
                            for (int theWell = 0; theWell < ControllerEO.NumWellsPerAnalyte; theWell++)
                            {
                                reach_bWellInGoodRange.Add(false);
                                reach_bCalibrationMethod.Add(-1);
                                reach_btConvergenceProbOffScale.Add(false);
                                reach_bValueOfMostInrangeConvergence.Add(350);
                            }
                            bWellInGoodRange.Add(analyte, reach_bWellInGoodRange);
                            bCalibrationMethod.Add(analyte, reach_bCalibrationMethod);
                            btConvergenceProbOffScale.Add(analyte, reach_btConvergenceProbOffScale);
                            bValueOfMostInrangeConvergence.Add(analyte, reach_bValueOfMostInrangeConvergence);
                            List<List<Int64>> reach_bResponseEmission = new List<List<Int64>>();
                            bResponseEmission.Add(analyte, reach_bResponseEmission);
                            List<List<Int64>> reach_bLedCalibResults = new List<List<Int64>>();
                            bLedCalibResults.Add(analyte, reach_bLedCalibResults);
                            List<List<int>> reach_bWellUsedForConvergence = new List<List<int>>();
                            bWellUsedForConvergence.Add(analyte, reach_bWellUsedForConvergence);

                            // One empty history per well for LED values, emissions and the wells
                            // used by the fit.
                            for (int theWellIndex = 0; theWellIndex < ControllerEO.NumWellsPerAnalyte; theWellIndex++)
                            {
                                List<Int64> well_bResponseEmission = new List<long>();
                                List<Int64> well_bLedCalibResults = new List<Int64>();
                                List<int> well_bWellUsedForConvergence = new List<int>();
                                bResponseEmission[analyte].Add(well_bResponseEmission);
                                bLedCalibResults[analyte].Add(well_bLedCalibResults);
                                bWellUsedForConvergence[analyte].Add(well_bWellUsedForConvergence);
                            }
                        }
                    }
                }

                Int64 diffSeconds = 0;
                Int64 bkgDiffSeconds = 0;
                Int64 i = 0;
                bool repeat = true;
                bool firstTick = true;

                // Same minimum-gain setup as in Measure, without the debug trace.
                Dictionary<string, List<int>> AutoGainPreviousAutoLedGain = new Dictionary<string, List<int>>();
                if (!MeasureData.Calibration)
                {
                    foreach (string analyte in AvailableAnalytes)
                    {
                        List<int> reachPrintPreviousAutoLedGain = new List<int>();
                        AutoGainPreviousAutoLedGain.Add(analyte, reachPrintPreviousAutoLedGain);
                        for (int theReach = 0; theReach < ControllerEO.NumChannelsPerAnalyte; theReach++)
                        {
                            AutoGainPreviousAutoLedGain[analyte].Add(ControllerEO.GetReferenceGain(theBoardIndex, ControllerEO.MapChannelOnBoard(analyte, theReach)));
                            List<int> autoGainPerReachPerCol = new List<int>();
                            for (i = 0; i < theNumAquis; i++)
                            {
                                int theGain = ((XfeAssay)CurrentAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte].GainValues[theReach][(int)i];
                                autoGainPerReachPerCol.Add(theGain);
                            }
                            int theGainMinValue = autoGainPerReachPerCol.Min();
                            if (theGainMinValue != AutoGainPreviousAutoLedGain[analyte][theReach])
                            {
                                ControllerEO.SetReferenceGain(theBoardIndex, ControllerEO.MapChannelOnBoard(analyte, theReach, (int)i), theGainMinValue);
                                AutoGainPreviousAutoLedGain[analyte][theReach] = theGainMinValue;
                            }
                        }
                    }
                    // i doubles as the calibration tick counter, so it is reset before the loop.
                    i = 0;
                }
                
                do
                {
                    // Unlike Measure, every abort here carries the message 'Measure Failure'.
                    if (MonitorInstrument())
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; MonitorInstrument return true");
                        throw new XFEApplicationException("Measure Failure", XFEApplicationExceptionType.XFE_APP_EXCEPTION_TYPE_MEASURING);
                    }
                    if (ControllerMonitoring.DoorStatus)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; was open");
                        throw new XFEApplicationException("Measure Failure", XFEApplicationExceptionType.XFE_APP_EXCEPTION_TYPE_MEASURING);
                    }
                    if (ControllerMonitoring.DoorStatus)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Cover was open");
                        throw new XFEApplicationException("Measure Failure", XFEApplicationExceptionType.XFE_APP_EXCEPTION_TYPE_MEASURING);
                    }
                    CXFE_PlateTickData tempTickData = new CXFE_PlateTickData(24, AvailableAnalytes);
                    tempTickData.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
                    tempTickData.EnvTemperature = ControllerTemperature.CurrentEnvTemperature;
                    // The tick's creation time is the loop time, not the time of the first O2
                    // acquisition.
                    tempTickData.CreationTime = System.DateTime.Now;
                    foreach (string analyte in AvailableAnalytes)
                    {
                        if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                        {
                            CXFENewTickData tickData = new CXFENewTickData(analyte, 24);
                            tickData.Temperature = tempTickData.Temperature;
                            tickData.EnvTemperature = tempTickData.EnvTemperature;
                            tempTickData.SetTickData(tickData);
                            tempTickData.GetTickData(analyte).Reference_OFF = theMeasurement.GetTickData(analyte).Reference_OFF;
                            tempTickData.GetTickData(analyte).Emission_OFF = theMeasurement.GetTickData(analyte).Emission_OFF;
                        }
                    }

                    TimeSpan theDiffTime = System.DateTime.Now - dtStart;
                    diffSeconds = (Int64)theDiffTime.TotalSeconds;

                    // Calibration stop rule: after the first pass, repeat only while some well is
                    // out of range, and never once i reaches Duration. The inner break leaves only
                    // the well loop, but repeat stays true once set. Example, Duration 5: at most
                    // five ticks, with i from 0 to 4, and fewer if every well is in range earlier.
                    if (MeasureData.Calibration)
                    {
                        //Keep going while a well is not yet in the good range
                        repeat = true;
                        if (controlLEDAllwaysOn == false)
                        {
                            repeat = false;
                            foreach (string analyte in AvailableAnalytes)
                            {
                                for (int theWellIndex = 0; theWellIndex < ControllerEO.NumWellsPerAnalyte; theWellIndex++)
                                {
                                    if (!bWellInGoodRange[analyte][theWellIndex])
                                    {
                                        repeat = true;
                                        break;
                                    }
                                }
                            }
                        }
                        controlLEDAllwaysOn = false;
                        if (i >= MeasureData.Duration)
                        {
                            repeat = false;
                        }
                    }
                    else
                    {
                        // Outside calibration, runs shorter than 30 make Duration ticks
                        // (bkgDiffSeconds 0 to Duration - 1), and longer runs use elapsed seconds.
                        if (MeasureData.Duration < 30)
                        {
                            if (bkgDiffSeconds < MeasureData.Duration)
                            {
                                repeat = true;
                            }
                            else
                            {
                                repeat = false;
                            }
                        }
                        else
                        {
                            if (diffSeconds < MeasureData.Duration)
                            {
                                repeat = true;
                            }
                            else
                            {
                                repeat = false;
                            }
                        }
                    }

                    // The body runs only while repeat holds, so the final check adds no tick. This
                    // differs from Measure, which still acquires on the last pass.
                    if (repeat)
                    {
                        // Same HH:MM:SS formatting as Measure; 3725 s remaining shows as 01:02:05.
                        Int64 theTimeRemaining = MeasureData.Duration - diffSeconds;
                        if (theTimeRemaining < 0)
                        {
                            theTimeRemaining = -theTimeRemaining;
                        }

                        Int64 Hours = theTimeRemaining / 3600;
                        Int64 Minutes = (theTimeRemaining - (Hours * 3600)) / 60;
                        Int64 Seconds = theTimeRemaining - (Hours * 3600) - (Minutes * 60);
                        string hourStr;
                        string minStr;
                        string secStr;

                        if (Hours < 10)
                        {
                            hourStr = "0" + Hours.ToString() + ":";
                        }
                        else
                        {
                            hourStr = Hours.ToString() + ":";
                        }

                        if (Minutes < 10)
                        {
                            minStr = "0" + Minutes.ToString() + ":";
                        }
                        else
                        {
                            minStr = Minutes.ToString() + ":";
                        }

                        if (Seconds < 10)
                        {
                            secStr = "0" + Seconds.ToString();
                        }
                        else
                        {
                            secStr = Seconds.ToString();
                        }

                        string timeStr = hourStr + minStr + secStr;
                        if (MeasureData.Duration > 30)
                        {
                            theEngine.SetActionProgress(timeStr, string.Empty);
                        }
                        else
                        {
                            theEngine.SetActionProgress(string.Empty);
                        }

                        // Before acquiring, each well's LED is read back from the board into the
                        // calibration data and LEDUsed, so both hold the value set during the
                        // previous tick.
                        if (MeasureData.Calibration)
                        {
                            foreach (string analyte in AvailableAnalytes)
                            {
                                for (int w = 0; w < theNumRows; w++)
                                {
                                    for (int theColumn = 0; theColumn < theNumColumns; theColumn++)
                                    {
                                        int theIndex = (w * theNumColumns) + theColumn;
                                        IXfePoint2D led2DPoint = ControllerEO.MapAnalyteOnBoard(analyte, w, theColumn);
                                        Int64 theLedValue = ControllerEO.GetLEDValue(theBoardIndex, led2DPoint.Row, led2DPoint.Column);
                                        Calibration.GetCalibrationData(analyte).LEDValues[theIndex] = (int)theLedValue;
                                    }
                                }
                                tempTickData.GetTickData(analyte).LEDUsed.Clear();
                                tempTickData.GetTickData(analyte).LEDUsed.AddRange(Calibration.GetCalibrationData(analyte).LEDValues);
                            }
                        }
                        // Acquisition acq lights column acq for each analyte in turn, with a door
                        // and cover check before each one.
                        for (int acq = 0; acq < theNumAquis; acq++)
                        {
                            foreach (string analyte in AvailableAnalytes)
                            {
                                if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                                {

                                    if (ControllerMonitoring.DoorStatus)
                                    {
                                        ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Door was open");
                                        throw new XFEApplicationException("Measure Failure", XFEApplicationExceptionType.XFE_APP_EXCEPTION_TYPE_MEASURING);
                                    }
                                    if (((ControllerMonitoringXFe_24Sim)ControllerMonitoring).CoverStatus)
                                    {
                                        ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Cover was open");
                                        throw new XFEApplicationException("Measure Failure", XFEApplicationExceptionType.XFE_APP_EXCEPTION_TYPE_MEASURING);
                                    }
                                    // Lights the four LEDs of the column, waits DwellTime, reads
                                    // reference and emission into the shared buffers, and switches
                                    // the LEDs off after copying.
                                    SetAcqLEDStatus(analyte, acq, true);
                                    mywaitHandle.Reset();
                                    //After each acq, wait for dwell time
                                    mywaitHandle.WaitOne(MeasureData.DwellTime);
                                    ((ControllerEOXFe_24Sim)ControllerEO).DoArgusADC(theBoardIndex, ADCType.ADCTYPE_REFERENCE);
                                    ((ControllerEOXFe_24Sim)ControllerEO).WaitWhileBoardBusy(theBoardIndex);
                                    ((ControllerEOXFe_24Sim)ControllerEO).GetADC(theBoardIndex, Reference_OFF);
                                    ((ControllerEOXFe_24Sim)ControllerEO).DoArgusADC(theBoardIndex, ADCType.ADCTYPE_EMISSION);
                                    ((ControllerEOXFe_24Sim)ControllerEO).WaitWhileBoardBusy(theBoardIndex);
                                    ((ControllerEOXFe_24Sim)ControllerEO).GetADC(theBoardIndex, Emission_OFF);
                                    string str = "";
                                    for (int t = 0; t < 12; t++)
                                    {
                                        str += " " + Emission_OFF[t].ToString();
                                    }
                                    if (this.CreateCalibrationDebugFile && MeasureData.Calibration)
                                    {
                                        TraceHelper.WriteInfo("Measure2; Fine Autoled " + str);
                                    }
                                    for (int w = 0; w < theNumRows; w++)
                                    {
                                        int theIndex = w * theNumColumns + acq;
                                        int theChannel = ControllerEO.MapChannelOnBoard(analyte, w);
                                        tempTickData.GetTickData(analyte).Reference_ON[theIndex] = (int)Reference_OFF[theChannel];
                                        tempTickData.GetTickData(analyte).Emission_ON[theIndex] = (int)Emission_OFF[theChannel];
                                        if (!MeasureData.Calibration)
                                        {
                                            double theEmissionON = tempTickData.GetTickData(analyte).Emission_ON[theIndex];
                                            double theEmissionOff = tempTickData.GetTickData(analyte).Emission_OFF[theIndex];
                                            double theReferenceOn = tempTickData.GetTickData(analyte).ReferenceDelta(theIndex);
                                            // The reference ratio is applied to the raw lit
                                            // emission and the dark value is subtracted
                                            // afterwards. With on 30000, off 2000, initial delta
                                            // 10000, current 8000 this gives 30000 * 1.25 - 2000 =
                                            // 35500.
                                            if (Calibration.GetCalibrationDone(analyte) && (theReferenceOn != 0))
                                            {
                                                double theReferenceDelta;
                                                theReferenceDelta = ((XfeAssay)CurrentAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte].IntialReferenceDeltaValues[w][acq];
                                                tempTickData.GetTickData(analyte).CorrectedEmission[theIndex] = (theEmissionON * (theReferenceDelta / theReferenceOn));
                                                tempTickData.GetTickData(analyte).CorrectedEmission[theIndex] -= theEmissionOff;
                                            }
                                            else
                                            {
                                                tempTickData.GetTickData(analyte).CorrectedEmission[theIndex] = theEmissionON - theEmissionOff;
                                            }
                                        }
                                    }
                                    SetAcqLEDStatus(analyte, acq, false);
                                }
                            }
                            //Fine Calibration
                            if (MeasureData.Calibration)
                            {
                                foreach (string analyte in AvailableAnalytes)
                                {
                                    for (int theAnalyte = 0; theAnalyte < theNumRows; theAnalyte++)
                                    {
                                        int theIndex = theAnalyte * theNumColumns + acq;
                                        
                                        // Fine calibration for the wells of column acq that are
                                        // not already invalid.
                                        if (this.Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[theIndex] != CalibrationQuality.CQUALITY_INVALID_CHANNEL)
                                        {
                                            Int64 inLedValue = this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex];
                                            Int64 theEmission = tempTickData.GetTickData(analyte).EmissionDelta(theIndex);
                                            // Here the search is reported with the emission delta,
                                            // where Measure passes the raw lit emission.
                                            doCalibrationLEDSearch(analyte, theIndex, inLedValue, theEmission, tempTickData.GetTickData(analyte).Reference_ON[theIndex], -1, 1);

                                            Calibration.GetCalibrationData(analyte).Emissions[theIndex] = (int)theEmission;


                                            Int64 ledTarget = GetLEDTarget(analyte);
                                            Int64 theError = theEmission - ledTarget;

                                            Int64 theReference = tempTickData.GetTickData(analyte).ReferenceDelta(theIndex);
                                            this.Calibration.GetCalibrationData(analyte).InitialReferenceDeltas[theIndex] = (int)theReference;

                                            //Check the quality of the measure point...
                                            double theErrorPrct = Math.Abs((double)theError / (double)GetLEDTarget(analyte) * 100);

                                            // Emissions above 64000 mark the well as off scale and
                                            // are kept out of the fit history. In-range readings
                                            // update the last in-range LED and add the LED and
                                            // emission pair to the history.
                                            if (theEmission > 64000)
                                            {
                                                btConvergenceProbOffScale[analyte][theIndex] = true;
                                            }
                                            else
                                            {
                                                btConvergenceProbOffScale[analyte][theIndex] = false;
                                                bValueOfMostInrangeConvergence[analyte][theIndex] = inLedValue;
                                                bLedCalibResults[analyte][theIndex].Add(inLedValue);
                                                bResponseEmission[analyte][theIndex].Add(theEmission);
                                            }
                                            // A well is in range when |error%| is at most
                                            // ValidityPercentage. Invalid wells also count as in
                                            // range, so they cannot keep the loop going.
                                            if (Math.Abs(theErrorPrct) <= this.CalibrationConfig.ValidityPercentage || (this.Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[theIndex] == CalibrationQuality.CQUALITY_INVALID_CHANNEL))
                                            {
                                                bWellInGoodRange[analyte][theIndex] = true;
                                            }
                                            else
                                            {
                                                bWellInGoodRange[analyte][theIndex] = false;
                                            }
                                            if (!MeasureData.ManualCalibration)
                                            {
                                                Int64 newLEDValue = inLedValue;
                                                // Method -4, off scale: halve the distance to the
                                                // last in-range LED. Example: last 800 and current
                                                // 1600 give 800 + 400 = 1200.
                                                if (btConvergenceProbOffScale[analyte][theIndex])
                                                {
                                                    bCalibrationMethod[analyte][theIndex] = -4;
                                                    newLEDValue = bValueOfMostInrangeConvergence[analyte][theIndex] + (inLedValue - bValueOfMostInrangeConvergence[analyte][theIndex]) / 2;
                                                }
                                                else if (bLedCalibResults[analyte][theIndex].Count < 2)
                                                {
                                                    // Method -2, fewer than two points: invert the
                                                    // stored line, LED = (target - offset) / slope, when
                                                    // the slope differs from 0 by more than 0.001. If
                                                    // that equals the current LED, step by (target -
                                                    // emission) / slope instead. Example: target 20000,
                                                    // offset 2000 and slope 15 give 1200.
                                                    bCalibrationMethod[analyte][theIndex] = -2;
                                                    //Using old slope and offset if not enough points
                                                    if (Math.Abs(this.Calibration.GetCalibrationData(analyte).Slopes[theIndex] - 0) > 0.001)
                                                    {
                                                        newLEDValue = (Int64)((ledTarget - this.Calibration.GetCalibrationData(analyte).SlopeOffsets[theIndex]) / this.Calibration.GetCalibrationData(analyte).Slopes[theIndex]);
                                                        if (newLEDValue == inLedValue)
                                                        {
                                                            newLEDValue = (Int64)((ledTarget - theEmission) / this.Calibration.GetCalibrationData(analyte).Slopes[theIndex] + inLedValue);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Method -3: fit a line to the well's history. On
                                                    // success LED = (target - xofs) / slope, or the
                                                    // current LED is kept when the slope is exactly 0.
                                                    // If the fit fails, the stored slope and offset are
                                                    // used.
                                                    bCalibrationMethod[analyte][theIndex] = -3;
                                                    double xofs = 0.0;
                                                    double slope = 0.0;
                                                    if (ControllerBase.AutoLEDCalibrationEngine.DoLinearFit(bLedCalibResults[analyte][theIndex], bResponseEmission[analyte][theIndex], bWellUsedForConvergence[analyte][theIndex], ref slope, ref xofs, ledTarget, true))
                                                    {
                                                        if (slope != 0.0)
                                                        {
                                                            newLEDValue = (Int64)((ledTarget - xofs) / slope);
                                                        }
                                                        else
                                                        {
                                                            newLEDValue = inLedValue;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        //Slope fit not in range. Use led setting from old slope/offset
                                                        newLEDValue = (Int64)((ledTarget - this.Calibration.GetCalibrationData(analyte).SlopeOffsets[theIndex]) / this.Calibration.GetCalibrationData(analyte).Slopes[theIndex]);
                                                    }
                                                }
                                                
                                                // Values above MaximumLED, or at or below 350, are
                                                // replaced by MaximumLED.
                                                if ((newLEDValue > this.CalibrationConfig.MaximumLED) || (newLEDValue <= 350))
                                                {
                                                    newLEDValue = this.CalibrationConfig.MaximumLED;
                                                }
                                                // Method -5: if the LED did not change, is not at
                                                // the maximum and fewer than two points exist, it is
                                                // stepped 20 toward the target.
                                                if ((inLedValue == newLEDValue) && newLEDValue != this.CalibrationConfig.MaximumLED && bLedCalibResults[analyte][theIndex].Count < 2)
                                                {
                                                    bCalibrationMethod[analyte][theIndex] =-5;
                                                    if (theEmission < ledTarget)
                                                    {
                                                        newLEDValue = newLEDValue + 20; //if emission is smaller than target increase led at next run
                                                    }
                                                    else
                                                    {
                                                        newLEDValue = newLEDValue - 20; //if emission is bigger than target decrease led at next run...
                                                    }
                                                }
                                                // Only the board LED is set here; the calibration
                                                // copy picks it up through GetLEDValue at the start
                                                // of the next tick.
                                                IXfePoint2D led2DPoint = ControllerEO.MapAnalyteOnBoard(analyte, theAnalyte, acq);
                                                ControllerEO.SetLEDValue(theBoardIndex, led2DPoint.Row, led2DPoint.Column, newLEDValue);

                                                // The reported LED is the value used for this
                                                // reading, not newLEDValue.
                                                doCalibrationFoundLED(analyte, theIndex, this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex], this.Calibration.GetCalibrationData(analyte).Emissions[theIndex], this.Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[theIndex], "Fine in Measure");
                                            }
                                        }
                                    } //for theAnalyte
                                }  //foreach analyte
                            } //if MeasureData.Calibration
                        } //for acq

                        if (MeasureData.Calibration)
                        {
                            i++;
                        }
                        else
                        {
                            bkgDiffSeconds++;
                        }
                        // Each acquired tick is stored, and measurement ticks are also published
                        // with their data.
                        CurrentData.AddTick(tempTickData, firstTick);
                        if (!MeasureData.Calibration)
                        {
                            doControllerNewTick(tempTickData, firstTick, false, basic);
                            if (firstTick)
                            {
                                _LastMeasureIsValid = false;
                            }
                        }
                        else
                        {
                            doControllerNewTick(null, false, true, basic);
                        }
                        firstTick = false;
                    }
                } while (repeat);

                #region "After measure2"

                // Same best-tick selection as Measure, except that a well is marked invalid when
                // its best error exceeds ValidityPercentage.
                if (MeasureData.Calibration)
                {
                    foreach (string analyte in AvailableAnalytes)
                    {
                        if (MeasureData.Calibration || Calibration.GetCalibrationDone(analyte))
                        {
                            for (int theAnalyte = 0; theAnalyte < theNumRows; theAnalyte++)
                            {
                                for (int theWellIndex = 0; theWellIndex < theNumColumns; theWellIndex++)
                                {
                                    int theIndex = theAnalyte * theNumColumns + theWellIndex;

                                    if (this.Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[theIndex] != CalibrationQuality.CQUALITY_INVALID_CHANNEL)
                                    {

                                        Double theError = 10000000;
                                        int index = 0;
                                        for (i = 0; i < this.CurrentData.NumTicks; i++)
                                        {
                                            IXFE_NewTickData tickData;
                                            tickData = this.CurrentData.RawData[(int)i].GetTickData(analyte);
                                            if (Math.Abs(tickData.EmissionDelta(theIndex) - (double)GetLEDTarget(analyte)) < theError)
                                            {
                                                theError = Math.Abs(tickData.EmissionDelta(theIndex) - (double)GetLEDTarget(analyte));
                                                index = (int)i;
                                            }
                                            if (this.CreateCalibrationDebugFile)
                                            {
                                                TraceHelper.WriteInfo("Measure2; Fine Autoled Final Measure " + analyte + " (" + theAnalyte.ToString()
                                            + ";" + theWellIndex.ToString() + ") " + i.ToString() + " " + Math.Abs(tickData.EmissionDelta(theIndex) - (double)GetLEDTarget(analyte)).ToString() + " "
                                                + this.CurrentData.RawData[index].GetTickData(analyte).LEDUsed[theIndex].ToString());
                                            }
                                        }
                                        this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex] = this.CurrentData.RawData[index].GetTickData(analyte).LEDUsed[theIndex];
                                        this.Calibration.GetCalibrationData(analyte).Emissions[theIndex] = this.CurrentData.RawData[index].GetTickData(analyte).EmissionDelta(theIndex);
                                        this.Calibration.GetCalibrationData(analyte).InitialReferenceDeltas[theIndex] = this.CurrentData.RawData[index].GetTickData(analyte).ReferenceDelta(theIndex);
                                        IXfePoint2D led2DPoint = ControllerEO.MapAnalyteOnBoard(analyte, theAnalyte, theWellIndex);
                                        ControllerEO.SetLEDValue(theBoardIndex, led2DPoint.Row, led2DPoint.Column, this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex]);
                                        // Example: a best delta of 19400 against a target of 20000
                                        // is a 3% error.
                                        double errorPrct = Math.Abs(theError / GetLEDTarget(analyte) * 100.0);
                                        if (Math.Abs(errorPrct) > this.CalibrationConfig.ValidityPercentage)
                                        {
                                            this.Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[theIndex] = CalibrationQuality.CQUALITY_INVALID_CHANNEL;
                                        }
                                        if (this.CreateCalibrationDebugFile)
                                        {
                                            TraceHelper.WriteInfo("Measure2; FINE CALIBRATION; LED FOUND Channel : " + analyte + " LED = " + theIndex.ToString() + " LED= "
                                                + this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex].ToString()
                                                + " Emission = " + this.Calibration.GetCalibrationData(analyte).Emissions[theIndex].ToString() + " Q = "
                                                + this.Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[theIndex].ToString() + " PRCT: " + errorPrct.ToString()
                                                + " threshold: " + this.CalibrationConfig.ValidityPercentage.ToString());
                                        }
                                        doCalibrationFoundLED(analyte, theIndex, this.Calibration.GetCalibrationData(analyte).LEDValues[theIndex], 
                                            this.Calibration.GetCalibrationData(analyte).Emissions[theIndex], 
                                            this.Calibration.GetCalibrationData(analyte).LEDCalibrationQuality[theIndex], "Fine in Measure2");

                                    }
                                }
                            }

                            // The analyte is marked done even if some of its wells were marked
                            // invalid.
                            this.Calibration.GetCalibrationData(analyte).LEDCalibrationDone = true;
                        }
                    }
                }
                #endregion after measure

            }
            catch (Exception ex)
            {
                // The original exception is only logged; callers receive a new 'Measure Failure'
                // exception of the measuring type.
                ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                throw new XFEApplicationException("Measure Failure", XFEApplicationExceptionType.XFE_APP_EXCEPTION_TYPE_MEASURING);
            }
            return false;
        }
        /// <summary>
        /// Fixed plate type code reported for this simulated instrument.
        /// </summary>
        public override string GetDefaultPlateType()
        {
            return "R";
        }
        /// <summary>
        /// Shows an error prompt and blocks until the pause-completed event is signalled, polling
        /// MonitorInstrument every 100 ms. It returns without prompting if EndCurrentAction is
        /// already set. Unlike WaitForUserAction, the wait loop itself does not watch
        /// EndCurrentAction.
        /// </summary>
        public override void RequestDisplayError(string Message, string Qualifier, ClientAttentionRequest Request, LEDColor color = LEDColor.PAUSE)
        {
            // Reset before the prompt, so a signal left over from an earlier prompt cannot end
            // this wait early.
            XFeControllerBase.requestPauseCompletedManualResetEvent.Reset();

            if (EndCurrentAction)
            {
                return;
            }

            LEDColor prevLocalLEDColor = LEDColor.IDLE;
            //If firmware is loaded do not modify status light as this causes an RS232 interrupt
            if (!ControllerLoader.LoadingFirmware)
            {
                // The listed hardware and pressure requests use the PAUSE color and all other
                // requests use WARNING. The previous color is kept so it can be restored. While
                // firmware is loading the status light is not touched.
                if (Request == ClientAttentionRequest.Request_Mag_High ||
                    Request == ClientAttentionRequest.Request_Pressure_High ||
                    Request == ClientAttentionRequest.Request_Prime_Leak ||
                    Request == ClientAttentionRequest.Request_Mag_Sensor ||
                    Request == ClientAttentionRequest.Request_Switch_To_False_Execute_Mode ||
                    Request == ClientAttentionRequest.Request_Get_Empty_Plate_Info ||
                    Request == ClientAttentionRequest.Request_Hardware ||
                    Request == ClientAttentionRequest.Request_Prime_Pressure)
                {
                    prevLocalLEDColor = StatusLEDOn(LEDColor.PAUSE);
                }
                else
                {
                    prevLocalLEDColor = StatusLEDOn(LEDColor.WARNING);
                }
            }

            // The qualifier is appended to the message and also passed on separately.
            doWaitForUserAction(Message + " " + Qualifier, false, Request, Qualifier);

            bool theResult = false;
            try
            {
                while (!theResult)
                {

                    // Waiting in 100 ms slices keeps MonitorInstrument running while the user
                    // reads the message, except during firmware loading.
                    theResult = XFeControllerBase.requestPauseCompletedManualResetEvent.WaitOne(100);
                    if (!ControllerLoader.LoadingFirmware)
                    {
                        MonitorInstrument(false);
                    }

                }
                // An unknown tray position after the prompt is replaced by the home position.
                if (!ControllerLoader.LoadingFirmware && ControllerMotor.XMotorPosition == MotorPosition.POS_Unknown)
                {
                    ControllerMotor.XMotorPosition = MIRONO.Client.Domain.MotorPosition.XHomePosition;
                }

                //If firmware is loaded do not modify status light as this causes an RS232 interrupt
                if (!ControllerLoader.LoadingFirmware)
                {
                    StatusLEDOn(prevLocalLEDColor);
                }
            }
            catch (Exception ex)
            {
                ControllerCommunication.PublishError("ControllerXFe_24Sim Exception Caught in RequestDisplayError. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                ExceptionHelper.HandleException(ex);
            }

        }
        /// <summary>
        /// Shows a user prompt and, when Wait is true, blocks until the pause-completed event is
        /// signalled or EndCurrentAction becomes true. IgnoreError is cleared first. With Wait
        /// false the LED is set to IDLE, and the method returns straight after the same position
        /// fix and LED restore.
        /// </summary>
        public override void WaitForUserAction(string Message, bool Cancel, ClientAttentionRequest Type, string Qualifier = "", bool Wait = true)
        {
            IgnoreError = false;
            // Reset before the prompt is sent, so a reply that arrives after the prompt is not
            // lost and an older signal does not count.
            XFeControllerBase.requestPauseCompletedManualResetEvent.Reset();
            doWaitForUserAction(Message, Cancel, Type, Qualifier);
            bool theResult = false;
            LEDColor prevLocalLEDColor = LEDColor.IDLE;

            //If firmware is loaded do not modify status light as this causes an RS232 interrupt
            if (!ControllerLoader.LoadingFirmware)
            {
                // Waiting prompts show WARNING and non-waiting prompts show IDLE. The earlier
                // color is restored after the wait.
                if (Wait)
                {
                    prevLocalLEDColor = StatusLEDOn(LEDColor.WARNING);
                }
                else
                {
                    prevLocalLEDColor = StatusLEDOn(LEDColor.IDLE);
                }
            }

            try
            {
                // The loop ends on a signal or when the current action is ended.
                if (Wait)
                {
                    while (!theResult && !EndCurrentAction)
                    {
                        theResult = XFeControllerBase.requestPauseCompletedManualResetEvent.WaitOne(100);
                        if (!ControllerLoader.LoadingFirmware)
                        {
                            MonitorInstrument(false);
                        }
                    }
                }
                // An unknown tray position is replaced by the home position, whether or not the
                // method waited.
                if (!ControllerLoader.LoadingFirmware && ControllerMotor.XMotorPosition == MotorPosition.POS_Unknown)
                {
                    ControllerMotor.XMotorPosition = MIRONO.Client.Domain.MotorPosition.XHomePosition;
                }
                if (!ControllerLoader.LoadingFirmware)
                {
                    StatusLEDOn(prevLocalLEDColor);
                }
            }
            catch (Exception ex)
            {
                ControllerCommunication.PublishError("ControllerXFe_24Sim Exception Caught in WaitForUserAction. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                ExceptionHelper.HandleException(ex);
            }

        }
        /// <summary>
        /// Applies the stored LED power settings to the simulated monitor. If the amber value is
        /// zero or negative, all three values are set to 112 in the configuration and true is
        /// returned so that Connect saves them; in that case the monitor's powers are not written.
        /// </summary>
        public virtual bool LoadPowerSettings(bool forceEEPROMUpdate = false)
        {
            bool saveEeprom = false;
            // Only the amber value decides whether defaults are needed.
            if ((InstrumentConfigurationData.PowerSettings.amberLEDPower <= 0))
            {
                InstrumentConfigurationData.PowerSettings.amberLEDPower = 112;
                InstrumentConfigurationData.PowerSettings.blueLEDPower = 112;
                InstrumentConfigurationData.PowerSettings.redLEDPower = 112;
                saveEeprom = true;
            }
            else
            {
                ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).AmberLEDPower = InstrumentConfigurationData.PowerSettings.amberLEDPower;
                ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).BlueLEDPower = InstrumentConfigurationData.PowerSettings.blueLEDPower;
                ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).RedLEDPower = InstrumentConfigurationData.PowerSettings.redLEDPower;
            }
            return saveEeprom;
        }

        /// <summary>
        /// Copies each monitor LED power that differs from the stored configuration, then saves the
        /// configuration once if any of them changed.
        /// </summary>
        public virtual void SavePowerSettings(bool saveToEEPROM)
        {
            bool saveEeprom = false;
            if (InstrumentConfigurationData.PowerSettings.amberLEDPower != ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).AmberLEDPower)
            {
                InstrumentConfigurationData.PowerSettings.amberLEDPower = ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).AmberLEDPower;
                saveEeprom = true;
            }
            if (InstrumentConfigurationData.PowerSettings.blueLEDPower != ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).BlueLEDPower)
            {
                InstrumentConfigurationData.PowerSettings.blueLEDPower = ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).BlueLEDPower;
                saveEeprom = true;
            }
            if (InstrumentConfigurationData.PowerSettings.redLEDPower != ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).RedLEDPower)
            {
                InstrumentConfigurationData.PowerSettings.redLEDPower = ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).RedLEDPower;
                saveEeprom = true;
            }
            if (saveEeprom)
            {
                ConfigurationService.SaveInstrumentConfigurationData();
            }
        }

        #endregion
        #region Public member override

        /// <summary>
        /// Fixed descriptor for this simulated instrument; LoadCartridge compares Descriptor with
        /// ZP1.
        /// </summary>
        public override InstrumentDescriptor Descriptor
        {
            get
            {
                return InstrumentDescriptor.ZP2;
            }
        }


        /// <summary>
        /// Always true for this controller.
        /// </summary>
        public override bool SimulationMode
        {
            get { return true; }
        }

        /// <summary>
        /// Adds a synthetic drift to the base tick data so simulated runs show changing signals.
        /// Per analyte, a step (O2 +100, pH -100, CO2 -80, others 0) gives SignalShift = TickNumber
        /// * step and a per-well slope of TickNumber * (step / wells), using integer division.
        /// Example: O2 with 24 wells at tick 3 gives step / wells = 4, a shift of 300 and a slope
        /// of 12, so well 5 gains 300 + 60 = 360.
        /// </summary>
        public override void PrepareTickData(CXFE_PlateTickData NewTick, bool NewRate)
        {
            base.PrepareTickData(NewTick, NewRate);

            int TickNumber = -1;

            // TickNumber is 0 at the start of a new rate; otherwise it is the number of plate
            // ticks since the last rate span started.
            if (NewRate)
            {
                TickNumber = 0;
            }
            else
            {
                // Requires CurrentAssay to be an XfeAssay with at least one rate span.
                TickNumber = (int)((XfeAssay)CurrentAssay).AssayDataSet.PlateTickDataSets.Count() -
                        ((XfeAssay)CurrentAssay).AssayDataSet.RateSpans[((XfeAssay)CurrentAssay).AssayDataSet.RateSpans.Count - 1].StartTickIndex;
            }

            // The well count comes from the assay plate, not from the fixed 24 used elsewhere.
            int numWells = ((XfeAssay)CurrentAssay).Plate.RowCount * ((XfeAssay)CurrentAssay).Plate.ColumnCount;
            foreach (string analyte in ControllerEO.GetAvailableAnalytes())
            {
                int SignalShift = 0;
                int digitWell = 0;
                int mod = 0;
                int digitTick = 0;
                switch (analyte)
                {
                    case "O2":
                        digitTick = 100;
                        break;
                    case "pH":
                        digitTick = -100;
                        break;
                    case "CO2":
                        digitTick = -80;
                        break;
                    default:
                        break;
                }
                // Example for pH with 24 wells at tick 2: the shift is -200 and -100 / 24
                // truncates to -4, so the slope is -8.
                SignalShift = TickNumber * digitTick;
                digitWell = digitTick / numWells;
                mod = TickNumber * digitWell;
                foreach (Well well in ((XfeAssay)(CurrentAssay)).Plate.Wells)
                {
                    int extraSignal = 0;

                    int wellIndex = well.RowIndex * ((XfeAssay)CurrentAssay).Plate.ColumnCount + well.ColumnIndex;
                    // Wells with no group, or with a group that is not background, get the drift;
                    // background wells are left unchanged.
                    if (well.ParentGroup == null || (well.ParentGroup != null && !well.ParentGroup.IsBackground))
                    {
                        extraSignal = SignalShift + (wellIndex * mod);
                    }

                    // The same offset is added to both Emission_ON and CorrectedEmission for the
                    // well.
                    NewTick.GetTickData(analyte).Emission_ON[wellIndex] += extraSignal;

                    NewTick.GetTickData(analyte).CorrectedEmission[wellIndex] += extraSignal;
                }
            }
        }

        /// <summary>
        /// Protocol temperature step. It reports the item start, sets the tray target and heater
        /// when they differ, and records both in _TemperatureMonitoringInfo so later
        /// MonitorTemperatureRange calls keep applying them, then reports completion. It does not
        /// wait for the temperature to be reached.
        /// </summary>
        public override void RunTemperature(int CommandIndex, bool HeaterStatus, double Target)
        {
            TraceHelper.WriteInfo("RunTemperature; RunTemperature was called");
            ActionEngine theEngine = new ActionEngine("Temperature", ControllerMonitoring, ControllerLCD);
            theEngine.StartActionProgressMode("Temperature", -1);

            DateTime dtStart = System.DateTime.Now;
            // Elapsed time since the protocol start. It is passed with the start time and command
            // index to the status item, and 17 and 0 are passed unchanged.
            TimeSpan diffTime = dtStart - ProtocolStartTime;

            CControllerProtocolItemStatus Status = new CControllerProtocolItemStatus(17, diffTime, dtStart, CommandIndex, "Temperature", 0, string.Empty);
            
            doControllerNextProtocolItem(Status, true);

            // Only a changed target is sent to the controller.
            if (ControllerTemperature.CurrentTrayTargetTemperature != Target)
            {
                ControllerTemperature.TrayHeaterSetTemperature = Target;
            }

            // Updating the monitoring info keeps MonitorTemperatureRange from setting the old
            // target back.
            _TemperatureMonitoringInfo.TemperatureTarget = Target;
            _TemperatureMonitoringInfo.HeaterStatus = HeaterStatus;

            if (ControllerTemperature.TrayHeaterStatus != HeaterStatus)
            {
                ControllerTemperature.TrayHeaterStatus = HeaterStatus;
                ((ControllerTemperatureXFe_24Sim)ControllerTemperature).EnvHeaterStatus = HeaterStatus;
            }

            doControllerProtocolItemCompleted(ProtocolSubInstruction.Item_Type_Temperature, string.Empty, -1);


        }
        /// <summary>
        /// Switches the four row LEDs of column Acq for an analyte on or off, on that analyte's
        /// mapped board. Throws XFEApplicationException of the connection type when there is no
        /// connection, and of the parameters type when Acq is 8 or more.
        /// </summary>
        public override void SetAcqLEDStatus(string AnalyteName, int Acq, bool Status)
        {
            if (!ControllerCommunication.Connected)
            {
                throw new XFEApplicationException("No Connection (SetAcqLEDStatus)", XFEApplicationExceptionType.XFE_APP_EXCEPTION_TYPE_CONNECTION);
            }

            // Columns 0 to 7 are accepted, although the measure loops use only 0 to 5.
            if (Acq >= 8)
            {
                throw new XFEApplicationException("Invalid Parameters (SetAcqLEDStatus)", XFEApplicationExceptionType.XFE_APP_EXCEPTION_TYPE_PARAMETERS);
            }
            
            BoardAddress theAnalyteBoard = ControllerEO.MapBoard(AnalyteName);
            // One LED per row, four rows, mapped through MapAnalyteOnBoard to a board position.
            for(int i = 0; i < 4; i++)
            {
                IXfePoint2D lLED2DPoint = ControllerEO.MapAnalyteOnBoard(AnalyteName, i, Acq);
                ControllerEO.SetLEDStatus(theAnalyteBoard, lLED2DPoint.Row, lLED2DPoint.Column, Status);
            }
        }

        /// <summary>
        /// If the base fill returns true, that result is returned with no change. Otherwise, when
        /// the heater setpoint is not exactly 37.0, CorrectedKsv = Ksv * (63.4184 + 0.9823 * temp)
        /// / 100 and the correction flag is set; at 30.0 the factor is 0.928874. This path returns
        /// false.
        /// </summary>
        public override bool FillO2DataModifier(ref MIRONO.Client.Domain.Assay.Data.O2DataModifiers o2DataModifiers)
        {
            if (base.FillO2DataModifier(ref o2DataModifiers))
            {
                return true;
            }
            // The setpoint, not the measured temperature, drives the correction.
            double temp = ControllerTemperature.TrayHeaterSetTemperature;
            if (temp != 37.0)
            {
                o2DataModifiers.CorrectedKsv = o2DataModifiers.Ksv * (63.4184 + 0.9823 * (temp)) / 100;
                o2DataModifiers.DoKsvTempCorrection = true;
            }
            return false;
        }

        /// <summary>
        /// After the base fill, a setpoint other than exactly 37.0 sets TemperatureGainCorrection =
        /// (0.6052 * temp + 76.0209) / 100, which is 0.941769 at 30.0, and enables it.
        /// </summary>
        public override void FillpHDataModifier(ref MIRONO.Client.Domain.Assay.Data.pHDataModifiers phDataModifiers)
        {
            base.FillpHDataModifier(ref phDataModifiers);
            double temp = ControllerTemperature.TrayHeaterSetTemperature;
            if (temp != 37.0)
            {
                phDataModifiers.TemperatureGainCorrection = (0.6052 * temp + 76.0209) / 100;
                phDataModifiers.DoTemperatureGainCorrection = true;

                // This loop only writes each well's pH gain from CalculatepHWellGain to the trace.
                for (int i = 0; i < ControllerEO.NumWellsPerAnalyte; i++)
                {
                    double gain = CalculatepHWellGain(i);
                    TraceHelper.WriteInfo("FillpHDataModifier; pH Gain with temperature correction: Well = {0} Gain = {1}", i, gain);
                }
            }
        }


        #endregion


        #region Private member functions
        /// <summary>
        /// Sets up LED-to-acquisition assignment on each analyte's board. First every LED is
        /// disabled for acquisitions 1 to 6, then each LED is enabled for acquisition 1. The order
        /// matters because the first pass also clears acquisition 1.
        /// </summary>
        public void PrepareAcqArrays()
        {
            int theNumRows = 4;
            int theNumColumns = 6;
            TraceHelper.WriteInfo("PrepareAcqArrays; xfe 24");
            foreach (string analyte in ControllerEO.GetAvailableAnalytes())
            {
                BoardAddress theBoardAddress = ControllerEO.MapBoard(analyte);
                for (int theReach = 0; theReach < theNumColumns; theReach++)
                {
                    for (int theChannel = 0; theChannel < theNumRows; theChannel++)
                    {
                        for (int theCol = 0; theCol < theNumColumns; theCol++)
                        {
                            IXfePoint2D lChannel2DPoint = ControllerEO.MapAnalyteOnBoard(analyte, theChannel, theCol);
                            ControllerEO.EnableLEDForAcquisition(theBoardAddress, lChannel2DPoint.Row, lChannel2DPoint.Column, theReach + 1, false);

                        }
                    }
                }
            }
            // Every row and column LED is enabled for acquisition 1 only.
            foreach (string analyte in ControllerEO.GetAvailableAnalytes())
            {
                BoardAddress theBoardAddress = ControllerEO.MapBoard(analyte);
                for (int theChannel = 0; theChannel < theNumRows; theChannel++)
                {
                    for (int theReach = 0; theReach < theNumColumns; theReach++)
                    {
                        IXfePoint2D lChannel2DPoint = ControllerEO.MapAnalyteOnBoard(analyte, theChannel, theReach);
                        ControllerEO.EnableLEDForAcquisition(theBoardAddress, lChannel2DPoint.Row, lChannel2DPoint.Column, 1, true);
                    }
                }
            }
        }
        /// <summary>
        /// Sets the status lamp for a color on the simulated monitor and returns the previous
        /// color, so callers can restore it. The new color is stored and, unless publishEvent is
        /// false, published on StatusLEDColorChangeEvent.
        /// </summary>
        public virtual LEDColor StatusLEDOn(LEDColor color, bool publishEvent = true)
        {
            LEDColor ledBlink = _currentLED;
            // Lamps that do not belong to the new color are switched off first, so only one group
            // stays lit.
            if (((ControllerMonitoringXFe_24Sim)ControllerMonitoring).AmberLED && color != LEDColor.WARNING)
            {
                ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).AmberLED = false;
            }
            if (((ControllerMonitoringXFe_24Sim)ControllerMonitoring).BlueLED && color != LEDColor.ACQUISITION)
            {
                ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).BlueLED = false;
            }

            if (((ControllerMonitoringXFe_24Sim)ControllerMonitoring).RedLED && color != LEDColor.PAUSE)
            {
                ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).RedLED = false;
            }
            // WARNING and PAUSE light amber, IDLE and ACQUISITION light blue, and other values
            // light none.
            switch (color)
            {
                case LEDColor.WARNING:
                    ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).AmberLED = true;
                    break;
                case LEDColor.IDLE:
                case LEDColor.ACQUISITION:
                    ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).BlueLED = true;
                    break;
                case LEDColor.PAUSE:
                    ((ControllerMonitoringXFe_24Sim)ControllerMonitoring).AmberLED = true;
                    break;
                default:
                    break;
            }
            // Stored even when no lamp was lit, so the next call returns this color as the
            // previous one.
            _currentLED = color;
            if (publishEvent)
            {
                EventAggregator.GetEvent<StatusLEDColorChangeEvent>().Publish(_currentLED);
            }
            // Callers such as WaitForUserAction and RequestDisplayError pass this value back in to
            // restore the earlier color.
            return ledBlink;
        }
        #endregion

        #endregion

        #region IInstrumentController explicit emplementation
        /// <summary>
        /// Explicit IInstrumentController members. Each one forwards to the inherited member of the
        /// same name, so the interface and the base class read and write the same state.
        /// </summary>
        IControllerCommunication IInstrumentController.ControllerCommunication { get { return ControllerCommunication; } set { ControllerCommunication = value; } }
        IControllerBarcode IInstrumentController.ControllerBarcode { get { return ControllerBarcode; } set { ControllerBarcode = value; } }
        IControllerBarcode IInstrumentController.ControllerWandBarcode { get { return ControllerWandBarcode; } set { ControllerWandBarcode = value; } }
        IControllerEO IInstrumentController.ControllerEO { get { return ControllerEO; } set { ControllerEO = value; } }
        IControllerMotor IInstrumentController.ControllerMotor { get { return ControllerMotor; } set { ControllerMotor = value; } }
        IControllerMonitoring IInstrumentController.ControllerMonitoring { get { return ControllerMonitoring; } set { ControllerMonitoring = value; } }
        IControllerTemperature IInstrumentController.ControllerTemperature { get { return ControllerTemperature; } set { ControllerTemperature = value; } }
        IControllerInjection IInstrumentController.ControllerInjection { get { return ControllerInjection; } set { ControllerInjection = value; } }
        IControllerLCD IInstrumentController.ControllerLCD { get { return ControllerLCD; } set { ControllerLCD = value; } }
        IControllerLoader IInstrumentController.ControllerLoader { get { return ControllerLoader; } set { ControllerLoader = value; } }
        /// <summary>
        /// The result properties are read-only through the interface; only the controller's own
        /// actions set them.
        /// </summary>
        XFELoadCartridgeResultType IInstrumentController.LastLoadCartridgeResult { get { return LastLoadCartridgeResult; } }
        XFEStripCartridgeResultType IInstrumentController.LastStripCartridgeResult { get { return LastStripCartridgeResult; } }
        XFELoadPlateResultType IInstrumentController.LastLoadPlateResult { get { return LastLoadPlateResult; } }
        XFEMoveResultType IInstrumentController.LastMoveResult { get { return LastMoveResult; } }
        TimeSpan IInstrumentController.AutozeroCalibrationDuration { get { return AutozeroCalibrationDuration; } }
        TimeSpan IInstrumentController.CoarseCalibrationDuration { get { return CoarseCalibrationDuration; } }
        TimeSpan IInstrumentController.FineCalibrationDuration { get { return FineCalibrationDuration; } }
        bool IInstrumentController.InitialAutozeroValid { get { return InitialAutozeroValid; } }
        string IInstrumentController.Name { get { return Name; } }
        bool IInstrumentController.SwitchToXFeCalibrationEngine { get { return SwitchToXFeCalibrationEngine; } set { SwitchToXFeCalibrationEngine = value; } }
        bool IInstrumentController.CellPlateLoaded { get { return CellPlateLoaded; } set { CellPlateLoaded = value; } 
        }
        IXFECalibrationConfiguration IInstrumentController.CalibrationConfig { get { return CalibrationConfig; } }
        IInstrumentType IInstrumentController.InstrumentType { get { return InstrumentType; } }

        long IInstrumentController.CartridgeDetectionOFF { get { return CartridgeDetectionOFF; } set { CartridgeDetectionOFF = value; } }
        long IInstrumentController.CartridgeDetectionON { get { return CartridgeDetectionON; } set { CartridgeDetectionON = value; } }
        double IInstrumentController.CartridgeDetectionRatio { get { return CartridgeDetectionRatio; } set { CartridgeDetectionRatio = value; } }
        bool IInstrumentController.RunningProtocol { get { return RunningProtocol; } set { RunningProtocol = value; } }
        bool IInstrumentController.RunningTests { get { return RunningTests; } }
        bool IInstrumentController.CreateCalibrationDebugFile { get { return this.CreateCalibrationDebugFile; } set { this.CreateCalibrationDebugFile = value; } }
        object IInstrumentController.RunningInstruction { get { return RunningInstruction; } }
        int IInstrumentController.PreCalibrationWaitTime { get { return PreCalibrationWaitTime; } set { PreCalibrationWaitTime = value; } }
        int IInstrumentController.PreCalibrationMixTime { get { return PreCalibrationMixTime; } set { PreCalibrationMixTime = value; } }
        int IInstrumentController.PreCalibrationNumCycles { get { return PreCalibrationNumCycles; } set { PreCalibrationNumCycles = value; } }
        int IInstrumentController.PreCalibrationWaitAfterLoading { get { return PreCalibrationWaitAfterLoading; } set { PreCalibrationWaitAfterLoading = value; } }
        int IInstrumentController.PreCalibrationWaitAfterLoadingAdjustment { get { return PreCalibrationWaitAfterLoadingAdjustment; } set { PreCalibrationWaitAfterLoadingAdjustment = value; } }

        object IInstrumentController.CurrentAssay { get { return CurrentAssay; } set { CurrentAssay = value; } }
        string IInstrumentController.InstrumentSerialNumber { get { return InstrumentSerialNumber; } set { InstrumentSerialNumber = value; } }
        /// <summary>
        /// The serial helpers forward to the inherited validation and simulation-serial methods
        /// with their arguments unchanged.
        /// </summary>
        bool IInstrumentController.IsSerialNumberValid(string serialNumber, bool forceDouble0) { return IsSerialNumberValid(serialNumber, forceDouble0); }
        bool IInstrumentController.IsSerialNumberValidWithMessage(out string errorMessage, string serialNumber, bool forceDouble0) { return IsSerialNumberValidWithMessage(out errorMessage, serialNumber, forceDouble0); }
        InstrumentDescriptor IInstrumentController.InstrumentDescriptorFromSerial(string serial) { return InstrumentDescriptorFromSerial(serial); }
        string IInstrumentController.GetSimulationInstrumentSerial() { return GetSimulationInstrumentSerial(); }
        bool IInstrumentController.UseCartridgeDetection { get { return UseCartridgeDetection; } set { UseCartridgeDetection = value; } }
        bool IInstrumentController.CartridgeDetected { get { return CartridgeDetected; } }
        bool IInstrumentController.CartridgeWasLoaded { get { return CartridgeWasLoaded; } set { CartridgeWasLoaded = value; } }
       
        void IInstrumentController.ContinueAction(bool Abort) { ContinueAction(Abort); }
        void IInstrumentController.SetContinueCondition(int Condition) { SetContinueCondition(Condition); }
        void IInstrumentController.PauseAssay() { PauseAssay(); }
        double IInstrumentController.CalibrationValidityPercentage { get { return CalibrationValidityPercentage; } set { CalibrationValidityPercentage = value; } }
        
        int IInstrumentController.CalibrationMaximumLED { get { return CalibrationMaximumLED; } set { CalibrationMaximumLED = value; } }
        double IInstrumentController.DefaultAtmPressure { get { return DefaultAtmPressure; } set { DefaultAtmPressure = value; } }

        bool IInstrumentController.PlateOnTray { get { return PlateOnTray; } }

        /// <summary>
        /// The action entry points pass every argument through unchanged and return the inherited
        /// result.
        /// </summary>
        bool IInstrumentController.DoStripCartridge(bool SeperatedThread, bool NeedUser, bool EjectPlate, string Message, ClientAttentionRequest Request, bool CloseDoorIfAbort, bool ReportErrors, bool AskForUtilityPlate)
        { return DoStripCartridge(SeperatedThread, NeedUser, EjectPlate, Message, Request, CloseDoorIfAbort, ReportErrors, AskForUtilityPlate); }
        
        bool IInstrumentController.DoLoadCartridge(bool ReadBarcode, bool AskCalibrant, bool SeperatedThread, bool NeedUser, bool EjectSupportPlate, string Message, ClientAttentionRequest Request, bool DoPreload, bool CloseDoorIfAbort, bool ReportErrors, string BarcodeImage, bool FailOnBarcode)
        { return DoLoadCartridge(ReadBarcode, AskCalibrant, SeperatedThread, NeedUser, EjectSupportPlate, Message, Request, DoPreload, CloseDoorIfAbort, ReportErrors, BarcodeImage, FailOnBarcode); }

        bool IInstrumentController.DoProtocol(List<object> Protocol, bool initializeDelegates, IList<string> AnalytesSet, bool SeperatedThread, bool KeepLoadedCartridge)
        { return DoProtocol(Protocol, initializeDelegates, AnalytesSet, SeperatedThread, KeepLoadedCartridge); }

        bool IInstrumentController.DoInject(List<int> PortList, bool SeperatedThread) { return DoInject(PortList, SeperatedThread); }
        
        bool IInstrumentController.DoCalibration(IList<string> AnalytesToCalibrate, bool DoOffset, bool DoLED, bool LoadCartridge, bool ReadBarcode, bool ManualAutozero, bool ManualLED, bool SeperatedThread, bool AddToCurrentAssay, bool UseNewCalibration, bool DoPreCalibration)
        { return DoCalibration(AnalytesToCalibrate, DoOffset, DoLED, LoadCartridge, ReadBarcode, ManualAutozero, ManualLED, SeperatedThread, AddToCurrentAssay, UseNewCalibration, DoPreCalibration); }

        bool IInstrumentController.DoLoadFirmwareOnBoard(BoardAddress Board, string FileName) { return DoLoadFirmwareOnBoard(Board, FileName); }

        bool IInstrumentController.DoMeasure(IList<string> AnalytesToMeasure, int NumPoints) { return DoMeasure(AnalytesToMeasure, NumPoints); }
        
        bool IInstrumentController.DoMoveTray(object Info, bool SeperatedThread) { return DoMoveTray(Info, SeperatedThread); }
        bool IInstrumentController.DoMoveProbes(object Info, bool SeperatedThread) { return DoMoveProbes(Info, SeperatedThread); }
        bool IInstrumentController.DoLoadPlate(bool SeperatedThread, string Message, ClientAttentionRequest Request, bool readPlateBarcode) { return DoLoadPlate(SeperatedThread, Message, Request, readPlateBarcode); }
        bool IInstrumentController.DoEjectPlate(bool SeperatedThread, string Message, ClientAttentionRequest Request) { return DoEjectPlate(SeperatedThread, Message, Request); }
        bool IInstrumentController.DoSetAgitateStatus(bool Status, bool useSettingsFromPlateFile) { return DoSetAgitateStatus(Status, useSettingsFromPlateFile); }
        
        void IInstrumentController.AbortAction() { AbortAction(); }
        void IInstrumentController.IgnoreErrorInAction() { IgnoreErrorInAction(); }
        void IInstrumentController.EnableManualBarcodeInput() { EnableManualBarcodeInput(); }
        bool IInstrumentController.SetOpenTrayForBarcode(bool open) { return SetOpenTrayForBarcode(open); }
        bool IInstrumentController.SetBarcodeAndContinueAction(string Barcode) { return SetBarcodeAndContinueAction(Barcode); }
        double IInstrumentController.GetCurrentTrayTemperature() { return GetCurrentTrayTemperature(); }
        bool IInstrumentController.GetCurrentTemperatureAlarmStatus() { return GetCurrentTemperatureAlarmStatus(); }
        void IInstrumentController.ResetTemperatureAlarm() { ResetTemperatureAlarm(); }
        bool IInstrumentController.IsCurrentTemperatureValid() { return IsCurrentTemperatureValid(); }
        bool IInstrumentController.IsTrayOpen() { return IsTrayOpen(); }
        void IInstrumentController.SetLEDTarget(string AnalyteName, long Target) { SetLEDTarget(AnalyteName, Target); }
        void IInstrumentController.SetDarkOffsetTarget(long Target) { SetDarkOffsetTarget(Target); }
        long IInstrumentController.GetDefaultOffsetTarget() { return GetDefaultOffsetTarget(); }
        void IInstrumentController.SetDefaultOffsetTarget(int Default, int Min = 0, int Max = 0) { SetDefaultOffsetTarget(Default, Min, Max); }
        void IInstrumentController.SaveLEDSettingsToService() { SaveLEDSettingsToService(); }
        long IInstrumentController.GetLEDTarget(string AnalyteName) { return GetLEDTarget(AnalyteName); }
        long IInstrumentController.GetDarkOffsetTarget(string AnalyteName) { return GetDarkOffsetTarget(AnalyteName); }
        void IInstrumentController.SetLedValueInCalibration(string AnalyteName, int Row, int Column, int LedValue) { SetLedValueInCalibration(AnalyteName, Row, Column, LedValue); }
        void IInstrumentController.SetOffsetInCalibration(string AnalyteName, int Channel, int Value) { SetOffsetInCalibration(AnalyteName, Channel, Value); }
        object IInstrumentController.GetCurrentCalibrationValue(string AnalyteName,  string Name, int Index) 
        { 
            return GetCurrentCalibrationValue(AnalyteName, Name, Index);
        }
        void IInstrumentController.SetTemperatureMonitoringInfo(bool HeaterStatus, bool Active, double TemperatureDrift, double TemperatureTarget) { SetTemperatureMonitoringInfo(HeaterStatus, Active, TemperatureDrift, TemperatureTarget); }

        bool IInstrumentController.IsAssayCompatible(IXfeAssay theAssay) { return IsAssayCompatible(theAssay); }
        bool IInstrumentController.MonitorInstrument(bool ReadTemperature) { return MonitorInstrument(ReadTemperature); }
        /// <summary>
        /// The inherited result is narrowed to short to fit the interface signature.
        /// </summary>
        short IInstrumentController.AskForProtocolChange(object RequestedChange) { return (short)AskForProtocolChange(RequestedChange); }
        bool IInstrumentController.CanDeleteInstruction(int InstructionPosition) { return CanDeleteInstruction(InstructionPosition); }
        bool IInstrumentController.CanModifyInstruction(int InstructionPosition) { return CanModifyInstruction(InstructionPosition); }
        bool IInstrumentController.CanInsertInstruction(int InstructionPosition) { return CanInsertInstruction(InstructionPosition); }
        int IInstrumentController.GetCurrentInstructionPosition() { return GetCurrentInstructionPosition(); }
        void IInstrumentController.ResetDoorTimer() { ResetDoorTimer(); }
        void IInstrumentController.Disconnect() { Disconnect(); }
        double IInstrumentController.GetMinimumFirmware(BoardAddress Board) { return GetMinimumFirmware(Board); }

        void IInstrumentController.ReloadEEPROMDefaults(bool reload) { ReloadEEPROMDefaults(reload); }
        void IInstrumentController.ReloadConfigurationSettings() { ReloadConfigurationSettings(); }
        void IInstrumentController.SetAutozeroParameters(int DefaultOffset, int TargetEmission) { SetAutozeroParameters(DefaultOffset, TargetEmission); }
        void IInstrumentController.ClearCalibration() { ClearCalibration(); }
        int IInstrumentController.GetContinueCondition() { return GetContinueCondition(); }
        void IInstrumentController.SetGainValueInCalibration(string AnalyteName, int Row, int Column, int Value) { SetGainValueInCalibration(AnalyteName, Row, Column, Value); }
        #endregion

    }
}
