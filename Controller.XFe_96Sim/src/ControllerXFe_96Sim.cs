// The XFe96 simulator: the XFe96 controller over the simulated boards that stand in for the instrument.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using CommonServiceLocator;
using ControllerBase;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;
using XFECore;

namespace Controller.XFe_96Sim
{
    /// <summary>
    /// Simulated XFe96: the XFe96 controller over the simulated boards of this part, which stand in
    /// for the instrument. The program picks it by its name when the simulation mode is set.
    /// </summary>
    [Export(typeof(IInstrumentController))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ControllerXFe_96Sim : XFeControllerBase, IInstrumentController
    {
        #region Member variables
        /// <summary>
        /// Last door state seen by MonitorDoor. It starts closed, so a door that is already open
        /// raises the close-door prompt on the first idle check.
        /// </summary>
        private bool _lastDoorStatus;
        /// <summary>
        /// Starts true and is cleared on the first tick of every measurement that is not a
        /// calibration. Nothing in this class sets it back.
        /// </summary>
        public bool _LastMeasureIsValid;
        /// <summary>
        /// Colour shown before the door opened, as returned by StatusLEDOn, and put back when the
        /// door closes.
        /// </summary>
        private LEDColor _previousStatusLED;
        /// <summary>
        /// Colour last lit by StatusLEDOn, which that method returns as the previous colour on its
        /// next call.
        /// </summary>
        private LEDColor _currentLED;
        #endregion

        #region Construction and connection
        public ControllerXFe_96Sim()
        {
            _lastDoorStatus = false;
            _LastMeasureIsValid = true;
            Name = "ControllerXFe_96Sim";
            // 96 sensors per analyte: 8 acquisition rows of 12 channels.
            CurrentData = new CXFERawData(96);
            // The calibration engines need the boards; Connect builds them.
            AutoZeroCalibrationEngine = null;
            AutoLEDCalibrationEngine = null;
        }

        /// <summary>
        /// In simulation the cartridge is seen exactly when one was loaded, so LoadCartridge and
        /// StripCartridge set CartridgeWasLoaded before they look for it.
        /// </summary>
        public override bool DetectCartridge(string Analyte = "O2", int Row = 0, int Column = 0, bool CheckAutozero = false, int LEDPower = 5000, double Threshold = 120)
        {
            // The arguments are not used in simulation. The probes monitor hears of the cartridge
            // only when the detected state changes, so repeated calls publish nothing.
            if (CartridgeDetected != CartridgeWasLoaded)
            {
                CartridgeDetected = CartridgeWasLoaded;
                XFEProbesMonitor.SetCartridgeStatus(CartridgeDetected);
            }
            return CartridgeWasLoaded;
        }

        /// <summary>
        /// The strip leaves the cartridge on the utility plate, so the simulated probes no longer
        /// hold it when the strip looks for it.
        /// </summary>
        public override XFEStripCartridgeResultType StripCartridge(bool EjectCartridge = true, bool CallEndAction = true)
        {
            CartridgeWasLoaded = false;
            return base.StripCartridge(EjectCartridge, CallEndAction);
        }

        /// <summary>
        /// Connects the simulated boards, loads the calibration and power settings, builds the
        /// calibration engines, reads the offsets, applies the motor and injection defaults of the
        /// instrument type, homes Z and X and starts the temperature control. Setting changes are
        /// saved once at the end.
        /// </summary>
        public override bool Connect(IInstrumentType Instrument, bool CheckSerialNumber = true)
        {
            // When the base connect fails, all setup is skipped and control falls through to the
            // disconnected, amber-LED end.
            if (base.Connect(Instrument))
            {
                // The boards must exist before anything below uses ControllerMonitoring,
                // ControllerEO or the motors, so they are built first.
                InitInterfaces();
                ControllerMonitoring.Busy = true;
                PrepareAcqArrays();

                List<string> AnalytesNames = new List<string>();
                AnalytesNames.AddRange(ControllerEO.GetAvailableAnalytes());
                // Calibration is rebuilt on every connect for the analytes the EO board reports,
                // 96 sensors each, and the loads below fill it.
                Calibration = new CXFECalibration(AnalytesNames, 96, 12);

                // The same ForceEEPROMUpdate setting drives both loads. The changed flag collects
                // whether any step wrote defaults, so the configuration is saved at most once,
                // after the temperatures are set.
                bool Loaded = ConfigurationService.Get<bool>(ConfigurationSetting.ForceEEPROMUpdate);
                bool changed = false;
                if (LoadCalibrationSettings(forceEEPROMUpdate: Loaded))
                    changed = true;
                if (LoadPowerSettings(forceEEPROMUpdate: Loaded))
                    changed = true;

                // Both engines take the freshly loaded Calibration and the limits from
                // CalibrationConfig, which is why they are built only after the loads.
                AutoZeroCalibrationEngine = new AutoZeroCalibrationEngine(ControllerEO, ControllerMonitoring, ControllerLCD, Calibration,
                    (int)CalibrationConfig.AutozeroMin, (int)CalibrationConfig.AutozeroMax, (int)CalibrationConfig.AutozeroDefault,
                    (int)CalibrationConfig.DarkTarget, EventAggregator);
                AutoLEDCalibrationEngine = new AutoLEDCalibrationEngine(ControllerEO, ControllerMonitoring, ControllerLCD, Calibration,
                    true, 8, CalibrationConfig, EventAggregator);

                ControllerEO.AllLEDOff();

                // The Windows 10 reader is tried first; when no scanner claims, the simulated
                // reader takes its place.
                ControllerBarcode.Init();
                // InitInterfaces creates the Windows 10 reader only on a 64-bit system, so this
                // fallback can apply only there. The unconnected reader is disposed before its
                // replacement is made and initialised.
                if (!ControllerBarcode.Connected && ControllerBarcode is ControllerBarcodeBaseWin10)
                {
                    ControllerBarcode.Dispose();
                    ControllerBarcode = new ControllerBarcodeXFe_96Sim(ConfigurationService, EventAggregator);
                    ControllerBarcode.Init();
                }
                doConnectionStatus(ConnectionDescriptor.Barcode, ControllerBarcode.Connected);

                // For each analyte, channel i is mapped to its channel on the board, and that
                // channel's high-gain offset is stored at index i of the analyte's Offsets. The
                // calibration therefore keeps offsets in analyte channel order, not board order.
                foreach (string AnalyteName in ControllerEO.GetAvailableAnalytes())
                {
                    BoardAddress current = ControllerEO.MapBoard(AnalyteName);
                    for (int i = 0; i < ControllerEO.NumChannelsPerAnalyte; i++)
                    {
                        int channel = ControllerEO.MapChannelOnBoard(AnalyteName, i);
                        Calibration.GetCalibrationData(AnalyteName).Offsets[i] = (int)ControllerEO.GetHighGainOffset(current, channel);
                    }
                }

                // The dark background of the first O2 channel is checked at every start.
                CheckCurrentAutozero(false, new List<string>() { "O2" }, new List<int>() { 0 });

                // For the newer stall motor the new currents are tried first. The older currents
                // are tried only when the first call returns false, and a true result from either
                // marks the configuration as changed.
                if (ControllerMotor.MotorType == MotorType.StallNew)
                {
                    if (ControllerMotor.InitDefaultsForInstrument(InstrumentType.ZNewStallCurrent, InstrumentType.ZNewOperationCurrent))
                        changed = true;
                    else if (ControllerMotor.InitDefaultsForInstrument(InstrumentType.ZStallCurrent, InstrumentType.ZOperationCurrent))
                        changed = true;
                }
                // Set before the position and offset defaults below are applied.
                ControllerMotor.InstrumentType = InstrumentType;
                if (ControllerMotor.InitXDefaultPositions(InstrumentType.XHome, InstrumentType.XLoad, InstrumentType.XMeasure, InstrumentType.XBarcode, InstrumentType.XMaximum))
                    changed = true;
                if (ControllerMotor.InitZDefaultPositions(InstrumentType.ZHome, InstrumentType.ZLoad, InstrumentType.ZMeasure, InstrumentType.ZBarcode, InstrumentType.ZStrip, InstrumentType.ZInject, InstrumentType.ZWait, InstrumentType.ZBottomMix, InstrumentType.ZMain, InstrumentType.ZMaximum))
                    changed = true;
                if (ControllerMotor.InitXDefaultPositionsOffsets(InstrumentType.XHomeOffset, InstrumentType.XLoadOffset, InstrumentType.XMeasureOffset, InstrumentType.XBarcodeOffset))
                    changed = true;
                if (ControllerMotor.InitZDefaultPositionsOffsets(InstrumentType.ZHomeOffset, InstrumentType.ZLoadOffset, InstrumentType.ZMeasureOffset, InstrumentType.ZBarcodeOffset, InstrumentType.ZStripOffset, InstrumentType.ZInjectOffset, InstrumentType.ZWaitOffset, InstrumentType.ZBottomMixOffset))
                    changed = true;
                if (ControllerMotor.InitAgitatorDefaultsForInstrument(InstrumentType.AgitatorDWell, InstrumentType.AgitatorSpeed, InstrumentType.AgitatorStrokeLength))
                    changed = true;
                if (ControllerInjection.InitDefaultsForInstrument(InstrumentType.InjectionTargetPressure, InstrumentType.InjectionOpenTimeInMilliseconds, InstrumentType.InjectionTimeoutInMilliseconds))
                    changed = true;

                // Z is homed before X so the tray never moves with the probes down.
                if (ControllerMonitoring.DoorStatus)
                {
                    // With the door open, X is homed once without homing Z first. The flag is then
                    // restored for the regular homing order below.
                    ControllerMotor.HomZBeforeMovingX = false;
                    ControllerMotor.HomeAxis(MotorAxis.X);
                    ControllerMotor.HomZBeforeMovingX = true;
                }
                ControllerMotor.HomeAxis(MotorAxis.Z);
                ControllerMotor.HomeAxis(MotorAxis.X);
                // The arguments are ignored in simulation, so the result simply follows
                // CartridgeWasLoaded.
                CartridgeDetected = DetectCartridge("O2", 0, 0, true, 5000, 120.0);

                // The temperatures are initialised after every other default, so the single save
                // below covers them too.
                if (ControllerTemperature.InitTemperatures())
                    changed = true;
                if (changed)
                    ConfigurationService.SaveInstrumentConfigurationData();

                // Built only on the first successful connect. Later connects keep the target and
                // heater state that RunTemperature may have stored. MonitorTemperatureRange and
                // RunTemperature both rely on this object existing.
                if (_TemperatureMonitoringInfo == null)
                {
                    _TemperatureMonitoringInfo = new TemperatureMonitoringInfo(ConfigurationService.Get<bool>(ConfigurationSetting.HeaterOn),
                        ConfigurationService.Get<bool>(ConfigurationSetting.TrayTargetTemperatureDriftOn),
                        ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDrift),
                        ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature));
                }
                return true;
            }

            // Reached only when the base connect returns false.
            doConnectionStatus(ConnectionDescriptor.Connection, false);
            StatusLEDOn(LEDColor.Amber);
            return false;
        }

        /// <summary>
        /// A cartridge left on the probes is stripped with the user's help. Then the tray and probe
        /// states are published, the LCD shows Ready and the serial number is checked last.
        /// </summary>
        public override bool AfterConnect(bool CheckSerialNumber = true)
        {
            base.AfterConnect(CheckSerialNumber);
            // This detection skips the autozero check. In simulation it is true only when a
            // cartridge was loaded and not yet stripped.
            CartridgeDetected = DetectCartridge("O2", 0, 0, false, 5000, 120);
            if (CartridgeDetected)
            {
                // RunningProtocol and Busy stop MonitorDoor from prompting while the user handles
                // the plate. Moving X to position One also keeps the tray out of the door check.
                RunningProtocol = true;
                ExecuteMoveTray(new MoveInfo(MotorAxis.X, MotorPosition.One, false, false, true));
                ControllerMonitoring.Busy = true;
                WaitForUserAction("Please put Utility plate on the tray.", false, ClientAttentionRequest.UtilityPlateRequired);
                // EndCurrentAction is tested first, so a cancelled wait never reaches the strip.
                // Either failure disconnects, clears the flags set above and returns false before
                // Ready is shown.
                if (EndCurrentAction || StripCartridge() != XFEStripCartridgeResultType.Success)
                {
                    ControllerCommunication.PublishError("ControllerXFe_96Sim.Connect; Unload Cartridge Aborted");
                    ControllerMonitoring.Busy = false;
                    Disconnect();
                    doConnectionStatus(ConnectionDescriptor.Connection, false);
                    RunningProtocol = false;
                    return false;
                }
                // Reached only after a successful strip.
                WaitForUserAction("Please Remove the used plate and cartridge from the tray.", false, ClientAttentionRequest.UtilityPlateUnloadRequired);
            }
            // X is homed whether or not a cartridge had to be removed.
            ControllerMotor.HomeAxis(MotorAxis.X);

            // The simulated motors reach every position at once and never fail.
            XFETrayMonitor.SetStatus(DeviceStatusChangeEventType.XfeMotorEvent_MotorAtPosition, false, ControllerMonitoring.DoorStatus,
                XFEMotorErrorDescription.MotorErrorDescription(ControllerMotor.GetMotorStatus(MotorAxis.X)));
            XFEProbesMonitor.SetStatus(DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorAtPosition, false, CartridgeDetected,
                XFEMotorErrorDescription.MotorErrorDescription(ControllerMotor.GetMotorStatus(MotorAxis.Z)));

            // Busy and RunningProtocol are cleared only after Ready is shown, so MonitorDoor
            // resumes its checks from here on.
            ControllerLCD.LCDWrite(0, "Ready", true);
            ControllerLCD.LCDTemperatureDisplayStatus = true;
            RunningProtocol = false;
            ControllerMonitoring.Busy = false;

            doConnectionStatus(ConnectionDescriptor.Connection, true);
            StatusLEDOn(LEDColor.Blue);

            // Checked last, after the instrument already shows as connected. An invalid number
            // reverses the connection status and turns the LED from blue to red.
            if (CheckSerialNumber && !IsSerialNumberValid())
            {
                ServiceLocator.Current.GetInstance<IDialogService>().ShowError("Invalid Serial Number", "The serial number assigned to this analyzer is not a valid serial number. Please contact Agilent Cell Analysis Technical Support.");
                doConnectionStatus(ConnectionDescriptor.Connection, false);
                StatusLEDOn(LEDColor.Red);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the simulated boards. Monitoring comes first, since the others take it.
        /// </summary>
        public override void InitInterfaces()
        {
            // The three 112 values match the LED power defaults that LoadPowerSettings writes when
            // none are stored.
            ControllerMonitoring = new ControllerMonitoringXFe_96Sim(ControllerCommunication, EventAggregator, 112, 112, 112);
            ControllerLCD = new ControllerLCDXFe_96Sim();
            ControllerInjection = new ControllerInjectionXFe_96Sim(ControllerMonitoring, ConfigurationService);
            // A 32-bit system always gets the simulated barcode reader. A 64-bit system gets the
            // Windows 10 reader, which Connect replaces with the simulated one when it does not
            // connect.
            if (!Environment.Is64BitOperatingSystem)
                ControllerBarcode = new ControllerBarcodeXFe_96Sim(ConfigurationService, EventAggregator);
            else
                ControllerBarcode = new ControllerBarcodeXFeWin10_96(ControllerMonitoring, ConfigurationService, EventAggregator, PlateService, "PL-3307-B100R");
            ControllerMotor = new ControllerMotorXFe_96Sim(ControllerMonitoring, ConfigurationService);
            ControllerTemperature = new ControllerTemperatureXFe_96Sim(ControllerMonitoring, ConfigurationService, EventAggregator);
            ControllerLoader = new ControllerLoaderXFe_96Sim(ControllerMonitoring, EventAggregator);
            ControllerEO = new ControllerEOXFe_96Sim(ControllerMonitoring, ConfigurationService);
            ControllerCommunication.RecordToFile = _configurationService.Get<bool>(ConfigurationSetting.Firmware);
        }

        /// <summary>
        /// Every LED of the 8 x 12 matrix of each analyte board takes part in acquisition 1.
        /// </summary>
        public void PrepareAcqArrays()
        {
            // The 8 x 12 loops cover the 96 sensors of each analyte. Acquisition 1 is the one that
            // SetAcqLEDStatus later switches row by row.
            foreach (string AnalyteName in ControllerEO.GetAvailableAnalytes())
            {
                BoardAddress CurBoard = ControllerEO.MapBoard(AnalyteName);
                for (int i = 0; i < 8; i++)
                    for (int j = 0; j < 12; j++)
                        ControllerEO.EnableLEDForAcquisition(CurBoard, i, j, 1, true);
            }
        }
        #endregion

        #region Monitoring
        /// <summary>
        /// Door check on its edges: opening the door asks the user to close it, closing it takes
        /// the request back. Returns true when the door changed.
        /// </summary>
        public override bool MonitorDoor()
        {
            // While tests run, the door is never checked and no event is raised.
            if (TestServiceProvider.RunningTests)
                return false;
            if (!ControllerCommunication.Connected)
                throw new XFEInstrumentControllerException("Lost communication (MonitorDoor)", XFEInstrumentControllerExceptionType.ExceptionInMethodMonitorDoor);

            bool EventRaised = false;
            // The door is watched only when the instrument is idle, no protocol runs and the tray
            // is away from position One. A change during other times is acted on at the first idle
            // check afterwards.
            if (!ControllerMonitoring.Busy && !RunningProtocol && ControllerMotor.XMotorPosition != MotorPosition.One)
            {
                bool openTrayStatus = ControllerMonitoring.DoorStatus;
                // Only a change from the last seen state acts, so a door held open prompts once
                // and not on every check.
                if (_lastDoorStatus != openTrayStatus)
                {
                    EventRaised = true;
                    _lastDoorStatus = openTrayStatus;
                    if (openTrayStatus)
                    {
                        // The colour shown before amber is kept, so the close branch can restore
                        // it.
                        _previousStatusLED = StatusLEDOn(LEDColor.Amber);
                        doWaitForUserAction("Please Close the door to prevent temperature loss.", false, ClientAttentionRequest.CloseDoor);
                    }
                    else
                    {
                        // On closing, an empty request of the close-door kind is sent first, then
                        // the saved colour is restored, and only then is the pending request
                        // resent.
                        doWaitForUserAction(string.Empty, false, ClientAttentionRequest.CloseCoverAndCloseDoorRequired2);
                        StatusLEDOn(_previousStatusLED);
                        doResendWaitForUserAction();
                    }
                }
            }
            return EventRaised;
        }

        /// <summary>
        /// Keeps the tray heaters on the target and state of the temperature monitoring, and asks
        /// for attention when the tray leaves the allowed range.
        /// </summary>
        public override void MonitorTemperatureRange(double currentTemperature, bool FireAlararm = true)
        {
            // Nothing happens without a temperature board or a connection.
            // _TemperatureMonitoringInfo is not checked, so Connect must have succeeded first.
            if (ControllerTemperature == null)
                return;
            if (!ControllerCommunication.Connected)
                return;
            if (ControllerTemperature.CurrentTrayTargetTemperature != _TemperatureMonitoringInfo.TemperatureTarget)
                ControllerTemperature.TrayHeaterSetTemperature = _TemperatureMonitoringInfo.TemperatureTarget;
            // The environmental heater is switched only together with the tray heater, and only
            // when the tray heater differs from the stored state, so it always follows the tray
            // heater.
            if (ControllerTemperature.TrayHeaterStatus != _TemperatureMonitoringInfo.HeaterStatus)
            {
                ControllerTemperature.TrayHeaterStatus = _TemperatureMonitoringInfo.HeaterStatus;
                ((ControllerTemperatureXFe_96Sim)ControllerTemperature).EnvHeaterStatus = _TemperatureMonitoringInfo.HeaterStatus;
            }
            // Target and heater state are enforced even while monitoring is inactive; only the
            // range check is skipped.
            if (!_TemperatureMonitoringInfo.Active)
                return;
            // Every call that finds the tray out of range publishes the attention event and writes
            // an audit entry, so a lasting excursion repeats both on each check.
            if (_TemperatureMonitoringInfo.CheckTemperature(currentTemperature) == TemperatureStatus.OutOfRange && FireAlararm)
            {
                ClientAttentionRequestedEventArgs e = new ClientAttentionRequestedEventArgs(ClientAttentionRequest.TemperatureOutOfRange, "Temperature is out of acceptable range.", false, false);
                EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(e);
                ControllerMonitoring.XFECommunication.AddEntryToAuditLog(AuditLogEntryType.InstrumentError, "Temperature: " + currentTemperature.ToString() + " is out of range.");
            }
        }

        /// <summary>
        /// Protocol temperature step: sets the tray target and both heaters, and keeps them in the
        /// temperature monitoring.
        /// </summary>
        public override void RunTemperature(int CommandIndex, bool HeaterStatus, double Target)
        {
            ActionEngine actionEngine = new ActionEngine("Temperature", ControllerMonitoring, ControllerLCD);
            actionEngine.StartActionProgressMode("Temperature", -1);
            DateTime CurrentTime = DateTime.Now;
            // The step is reported with its elapsed time since ProtocolStartTime and completed at
            // the end of the method, after the heaters are set.
            doControllerNextProtocolItem(new CControllerProtocolItemStatus((int)ProtocolSubInstruction.Temperature, CurrentTime - ProtocolStartTime, CurrentTime, CommandIndex, "Temperature", 0, ""));

            // The target is written to the board only when it differs, but it is always stored in
            // the monitoring info so that MonitorTemperatureRange keeps enforcing it afterwards.
            if (ControllerTemperature.CurrentTrayTargetTemperature != Target)
                ControllerTemperature.TrayHeaterSetTemperature = Target;
            _TemperatureMonitoringInfo.TemperatureTarget = Target;
            _TemperatureMonitoringInfo.HeaterStatus = HeaterStatus;
            // As in MonitorTemperatureRange, the environmental heater is switched only when the
            // tray heater changes.
            if (ControllerTemperature.TrayHeaterStatus != HeaterStatus)
            {
                ControllerTemperature.TrayHeaterStatus = HeaterStatus;
                ((ControllerTemperatureXFe_96Sim)ControllerTemperature).EnvHeaterStatus = HeaterStatus;
            }
            doControllerProtocolItemCompleted(ProtocolSubInstruction.Temperature, "");
        }
        #endregion

        #region Measuring
        /// <summary>
        /// Lights the LEDs of one acquisition row of the analyte.
        /// </summary>
        public override void SetAcqLEDStatus(string AnalyteName, int Acq, bool Status)
        {
            if (!ControllerCommunication.Connected)
                throw new XFEApplicationException("No Connection (SetAcqLEDStatus)", XFEApplicationExceptionType.NoConnection);
            // One acquisition per row of the 8 x 12 matrix, so valid values are below 8.
            if (Acq >= 8)
                throw new XFEApplicationException("Invalid Parameters (SetAcqLEDStatus)", XFEApplicationExceptionType.InvalidParameters);
            // The board row of the acquisition is taken from its sensor at column 0. The whole row
            // is then switched on acquisition 1, the one that PrepareAcqArrays enabled.
            int row = ControllerEO.MapAnalyteOnBoard(AnalyteName, Acq, 0).Row;
            ControllerEO.SetAcqRowLEDStatus(ControllerEO.MapBoard(AnalyteName), 1, row, Status);
        }

        /// <summary>
        /// Reads one ADC of the analyte board into the 96 sensors of one acquisition row, or of all
        /// rows when Acq is negative (dark reads, with every LED off).
        /// </summary>
        private void ReadADC(string AnalyteName, ADCType Type, int Acq, List<int> Sensors)
        {
            // One ADC conversion yields 12 values, one per board column. Every acquisition row
            // written below takes its sensors from this same buffer.
            long[] Buffer = new long[12];
            ControllerEOXFe_96Sim eo = (ControllerEOXFe_96Sim)ControllerEO;
            BoardAddress board = ControllerEO.MapBoard(AnalyteName);
            eo.DoArgusADC(board, Type);
            eo.WaitWhileBoardBusy(board);
            eo.GetADC(board, Buffer);
            // A sensor's index is the acquisition times 12 plus the position: acquisition 3,
            // position 5 fills Sensors[41] from the buffer column that MapAnalyteOnBoard gives for
            // it. A negative Acq writes all 96 entries; otherwise only that row's 12 change.
            // Sensors must already hold 96 entries, or the indexer throws.
            for (int a = 0; a < 8; a++)
            {
                if (Acq >= 0 && a != Acq)
                    continue;
                for (int i = 0; i < 12; i++)
                    Sensors[(a * 12) + i] = (int)Buffer[ControllerEO.MapAnalyteOnBoard(AnalyteName, a, i).Column];
            }
        }

        /// <summary>
        /// Tick-based measurement: a dark read with every LED off, then the ticks of the duration,
        /// each lighting the 8 acquisition rows in turn.
        /// A calibration keeps, per sensor, the emission and reference of the last tick. Throws when
        /// the door is open or monitoring stops the action.
        /// </summary>
        public override bool Measure(MeasureInfo MeasureData)
        {
            try
            {
                ActionEngine actionEngine = new ActionEngine("Measure", ControllerMonitoring, ControllerLCD);
                bool visibleMeasure = MeasureData.VisibleMeasure;

                List<string> InstrumentAnalyteList = new List<string>();
                // Analytes with no board on this instrument are dropped without notice. If none
                // remain, ticks still run but carry no analyte data.
                foreach (string AnalyteName in MeasureData.AnalytesToMeasure)
                {
                    if (ControllerEO.MapBoard(AnalyteName) != BoardAddress.BoardAddressUnknown)
                        InstrumentAnalyteList.Add(AnalyteName);
                }

                // SetActionProgress is called once per analyte per tick. For a calibration or a
                // measurement under 30 s, the ticks equal Duration, so 2 analytes over 10 s give
                // 20 steps. Longer measurements start with 0 steps.
                if (MeasureData.Calibration)
                    actionEngine.StartActionProgressMode("Calib. Meas.", InstrumentAnalyteList.Count * (int)MeasureData.Duration);
                else if (MeasureData.Duration < 30)
                    actionEngine.StartActionProgressMode("Measuring", InstrumentAnalyteList.Count * (int)MeasureData.Duration);
                else
                    actionEngine.StartActionProgressMode("Measuring", 0);

                // Dark data
                ControllerEO.AllLEDOff();
                // Dark values are read once, before the loop, and every tick reuses them.
                CXFE_PlateTickData DarkTick = new CXFE_PlateTickData(96, InstrumentAnalyteList);
                foreach (string AnalyteName in InstrumentAnalyteList)
                {
                    // The door is checked per analyte only during the dark read. During the ticks,
                    // MonitorInstrument takes over this check.
                    if (ControllerMonitoring.DoorStatus)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_96Sim.Measure; Door was open");
                        throw new XFEApplicationException("Door is open.", XFEApplicationExceptionType.ExceptionInMethodMeasureMultiBoard);
                    }
                    CXFENewTickData dark = new CXFENewTickData(AnalyteName, 96);
                    DarkTick.SetTickData(dark);
                    // An Acq of -1 fills all 96 sensors from a single conversion per ADC, taken
                    // with every LED off.
                    ReadADC(AnalyteName, ADCType.Reference, -1, dark.Reference_OFF);
                    ReadADC(AnalyteName, ADCType.HighGain, -1, dark.Emission_OFF);
                }

                // MoreData is true only for the first tick. It goes to AddTick and
                // doControllerNewTick, and on that first tick it clears _LastMeasureIsValid.
                bool MoreData = true;
                long ticks = 0;
                bool repeat;
                do
                {
                    // A true result ends the measurement with an exception whose message depends
                    // on MonitoringError. Codes other than 1 to 3 give "Unknown error".
                    if (MonitorInstrument())
                    {
                        ControllerCommunication.PublishError("ControllerXFe_96Sim.Measure; MonitorInstrument returned true");
                        string exceptionString = "Unknown error";
                        switch (MonitoringError)
                        {
                            case 1: exceptionString = "Communication lost with instrument."; break;
                            case 2: exceptionString = "Assay was canceled."; break;
                            case 3: exceptionString = "Motor error during measure."; break;
                        }
                        throw new XFEApplicationException(exceptionString, XFEApplicationExceptionType.ExceptionInMethodMeasureMultiBoard);
                    }

                    CXFE_PlateTickData Tick = new CXFE_PlateTickData(96, InstrumentAnalyteList);
                    // Temperatures are read once per tick and copied into each analyte's data.
                    Tick.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
                    Tick.EnvTemperature = ControllerTemperature.CurrentEnvTemperature;
                    foreach (string AnalyteName in InstrumentAnalyteList)
                    {
                        CXFENewTickData data = new CXFENewTickData(AnalyteName, 96);
                        data.Temperature = Tick.Temperature;
                        data.EnvTemperature = Tick.EnvTemperature;
                        Tick.SetTickData(data);
                        data.Reference_OFF = DarkTick.GetTickData(AnalyteName).Reference_OFF;
                        data.Emission_OFF = DarkTick.GetTickData(AnalyteName).Emission_OFF;
                        // Each of the 8 rows is lit, read on both ADCs and switched off before the
                        // next row, so only one row is ever lit. The rows fill the 96 on-values 12
                        // at a time.
                        for (int Acq = 0; Acq < 8; Acq++)
                        {
                            SetAcqLEDStatus(AnalyteName, Acq, true);
                            ReadADC(AnalyteName, ADCType.Reference, Acq, data.Reference_ON);
                            ReadADC(AnalyteName, ADCType.HighGain, Acq, data.Emission_ON);
                            SetAcqLEDStatus(AnalyteName, Acq, false);
                        }
                        // LEDUsed records each sensor's calibrated LED value. CorrectedEmission is
                        // computed only after all 8 rows have been read.
                        for (int sensor = 0; sensor < 96; sensor++)
                        {
                            data.LEDUsed[sensor] = (int)Calibration.GetCalibrationData(AnalyteName).LEDValues[sensor];
                            data.CorrectedEmission[sensor] = data.EmissionDelta(sensor);
                        }
                        actionEngine.SetActionProgress(string.Empty);
                    }

                    // CurrentData collects every tick; the calibration step below reads the newest
                    // one.
                    CurrentData.AddTick(Tick, MoreData);
                    if (!MeasureData.Calibration)
                    {
                        doControllerNewTick(Tick, MoreData, false, visibleMeasure);
                        if (MoreData)
                            _LastMeasureIsValid = false;
                    }
                    else
                    {
                        // A calibration tick is announced without its data.
                        doControllerNewTick(null, false, true, visibleMeasure);
                    }
                    MoreData = false;
                    // The loop is a do-while, so at least one tick is taken even for a Duration of
                    // 0. For example, Duration 20 gives 20 ticks; Duration 64 gives 64 / 6.4 = 10,
                    // plus 1, so 11 ticks; Duration 30 gives 4.6875, truncated to 4, plus 1, so 5
                    // ticks.
                    ticks++;

                    // A calibration takes one tick per point and a measurement under 30 s one per
                    // second; a longer one takes as many as the 8 rows at 0.8 s each fit in it.
                    if (MeasureData.Calibration || MeasureData.Duration < 30)
                        repeat = ticks < MeasureData.Duration;
                    else
                        repeat = ticks < (long)(MeasureData.Duration / 6.4) + 1;
                } while (repeat);

                if (MeasureData.Calibration)
                {
                    // NumTicks - 1 is the tick added last. Every measured analyte is then marked
                    // as LED-calibrated.
                    CXFE_PlateTickData last = CurrentData.RawData[(int)CurrentData.NumTicks - 1];
                    foreach (string AnalyteName in InstrumentAnalyteList)
                    {
                        IXFECalibrationData data = Calibration.GetCalibrationData(AnalyteName);
                        for (int sensor = 0; sensor < 96; sensor++)
                        {
                            data.Emissions[sensor] = (int)last.GetTickData(AnalyteName).EmissionDelta(sensor);
                            data.InitialReferenceDeltas[sensor] = (int)last.GetTickData(AnalyteName).ReferenceDelta(sensor);
                        }
                        data.LEDCalibrationDone = true;
                    }
                }
                // EndAction(true) runs only when every tick succeeded. The catch instead ends the
                // action as failed and rethrows, so the caller still sees the original exception.
                EndAction(true);
            }
            catch (Exception Ex)
            {
                ControllerCommunication.PublishError("ControllerXFe_96Sim.Measure; Exception Caught. Ending Assay  {0} {1}", Ex.Message, Ex.InnerException);
                ExceptionHelper.HandleException(Ex);
                EndAction(false, 41);
                throw;
            }
            return false;
        }

        public override string GetDefaultPlateType()
        {
            return "V";
        }

        /// <summary>
        /// Away from 37 °C the O2 Ksv is scaled linearly with the tray set temperature.
        /// </summary>
        public override bool FillO2DataModifier(ref O2DataModifiers o2DataModifiers)
        {
            // A true result from the base is returned at once, with no temperature correction. At
            // exactly 37 °C the Ksv is left as the base set it. At 25 °C, 61.491 + 1.106 × 25 =
            // 89.141, so CorrectedKsv = Ksv × 0.89141.
            if (base.FillO2DataModifier(ref o2DataModifiers))
                return true;
            double temperature = ControllerTemperature.TrayHeaterSetTemperature;
            if (temperature != 37.0)
            {
                o2DataModifiers.CorrectedKsv = o2DataModifiers.Ksv * (61.491 + 1.106 * temperature) / 100;
                o2DataModifiers.DoKsvTempCorrection = true;
            }
            return false;
        }

        /// <summary>
        /// Away from 37 °C the pH gain is scaled linearly with the tray set temperature.
        /// </summary>
        public override void FillpHDataModifier(ref pHDataModifiers phDataModifiers)
        {
            // Unlike the O2 case, the base result never skips the correction. At 25 °C, 0.7215 ×
            // 25 + 73.6081 = 91.6456, giving a gain correction of 0.916456.
            base.FillpHDataModifier(ref phDataModifiers);
            double temperature = ControllerTemperature.TrayHeaterSetTemperature;
            if (temperature != 37.0)
            {
                phDataModifiers.TemperatureGainCorrection = (0.7215 * temperature + 73.6081) / 100;
                phDataModifiers.DoTemperatureGainCorrection = true;
            }
        }
        #endregion

        #region Power settings and status LED
        /// <summary>
        /// Returns true when defaults were written so the caller saves the configuration; otherwise
        /// the stored powers go to the simulated monitoring board.
        /// </summary>
        public virtual bool LoadPowerSettings(bool forceEEPROMUpdate = false)
        {
            ControllerMonitoringXFe_96Sim monitoring = (ControllerMonitoringXFe_96Sim)ControllerMonitoring;
            // Only the amber power is tested. A value of zero or less counts as unset: all three
            // colours get 112 and the method returns true so the caller saves. The monitoring
            // board then keeps the 112 values it was built with in InitInterfaces.
            if (InstrumentConfigurationData.PowerSettings.amberLEDPower <= 0)
            {
                InstrumentConfigurationData.PowerSettings.amberLEDPower = 112;
                InstrumentConfigurationData.PowerSettings.blueLEDPower = 112;
                InstrumentConfigurationData.PowerSettings.redLEDPower = 112;
                return true;
            }
            monitoring.AmberLEDPower = InstrumentConfigurationData.PowerSettings.amberLEDPower;
            monitoring.BlueLEDPower = InstrumentConfigurationData.PowerSettings.blueLEDPower;
            monitoring.RedLEDPower = InstrumentConfigurationData.PowerSettings.redLEDPower;
            return false;
        }

        /// <summary>
        /// Copies the changed LED powers back to the configuration and saves it when one changed.
        /// </summary>
        public virtual void SavePowerSettings(bool saveToEEPROM = true)
        {
            ControllerMonitoringXFe_96Sim monitoring = (ControllerMonitoringXFe_96Sim)ControllerMonitoring;
            bool changed = false;
            // Each colour is compared on its own, but the configuration is saved only once, and
            // only if any colour changed.
            if (InstrumentConfigurationData.PowerSettings.amberLEDPower != monitoring.AmberLEDPower)
            {
                InstrumentConfigurationData.PowerSettings.amberLEDPower = monitoring.AmberLEDPower;
                changed = true;
            }
            if (InstrumentConfigurationData.PowerSettings.blueLEDPower != monitoring.BlueLEDPower)
            {
                InstrumentConfigurationData.PowerSettings.blueLEDPower = monitoring.BlueLEDPower;
                changed = true;
            }
            if (InstrumentConfigurationData.PowerSettings.redLEDPower != monitoring.RedLEDPower)
            {
                InstrumentConfigurationData.PowerSettings.redLEDPower = monitoring.RedLEDPower;
                changed = true;
            }
            if (changed)
                ConfigurationService.SaveInstrumentConfigurationData();
        }

        /// <summary>
        /// Lights one status LED colour only, optionally publishes it, and returns the colour it
        /// replaces. Off lights the blue LED, as Blue does.
        /// </summary>
        public virtual LEDColor StatusLEDOn(LEDColor color, bool publishEvent = true)
        {
            LEDColor previousStatusLED = _currentLED;
            ControllerMonitoringXFe_96Sim monitoring = (ControllerMonitoringXFe_96Sim)ControllerMonitoring;
            // At most one LED is lit. A colour other than Amber, Red, Blue or Off leaves all three
            // dark.
            monitoring.AmberLED = color == LEDColor.Amber;
            monitoring.BlueLED = color == LEDColor.Off || color == LEDColor.Blue;
            monitoring.RedLED = color == LEDColor.Red;
            _currentLED = color;
            // The event carries the new colour. The return value gives the old one, which
            // MonitorDoor uses to restore it later.
            if (publishEvent)
                EventAggregator.GetEvent<StatusLEDColorChangeEvent>().Publish(_currentLED);
            return previousStatusLED;
        }
        #endregion

        public override InstrumentDescriptor Descriptor
        {
            get { return InstrumentDescriptor.XFe96; }
        }

        public override bool SimulationMode
        {
            get { return true; }
        }
    }
}
