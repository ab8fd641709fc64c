/*
 * Runs a 24-well analyzer through connection and startup, cartridge handling, door and cover
 * watching, heater control and optical measurement. Connect builds the sub-controllers in
 * InitInterfaces, loads calibration and power settings and homes both axes; AfterConnect then
 * clears the tray, publishes tray and probe states and clears the Busy and RunningProtocol flags
 * that keep MonitorDoor and MonitorCover silent. LoadCartridge and StripCartridge step the tray,
 * head and grippers, checking MonitorInstrument after moves and leaving their outcome in
 * LastLoadCartridgeResult and LastStripCartridgeResult. Measure and Measure2 read dark and lit ADC
 * values on board One for each acquisition and append one tick per pass to CurrentData; in
 * calibration runs they adjust each well's LED and finally keep the LED of the tick closest to
 * target. The two monitors share _lastDoorStatus and _lastCoverStatus to choose their prompts, and
 * the explicit IInstrumentController members forward to the inherited ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel.Composition;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Diagnostics;

using XFECore;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;

using CommonServiceLocator;

using ControllerBase;

namespace Controller.XFe_24
{
    /// <summary>
    /// MEF export: each import of IInstrumentController gets its own instance (NonShared), so door
    /// and cover state kept in fields is never shared between importers.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IInstrumentController))]
    public class ControllerXFe_24 : XFeControllerBase, IInstrumentController
    {
        /// <summary>
        /// Last cover state seen by MonitorCover; starts false (closed) so the first open reading
        /// counts as a change and prompts the user.
        /// </summary>
        private bool _lastCoverStatus;
        /// <summary>
        /// Last door state seen by MonitorDoor; MonitorCover reads it too to pick its prompt, so
        /// both monitors depend on each other's fields.
        /// </summary>
        private bool _lastDoorStatus;
        /// <summary>
        /// Set back to false after the first full acquisition of a non-calibration measure; only
        /// InitDefaults sets it to true.
        /// </summary>
        public bool _LastMeasureIsValid;
        /// <summary>
        /// Shared manual-reset handle used only as a timed sleep in AfterConnect; nothing in this
        /// class signals it, so WaitOne always runs to its timeout.
        /// </summary>
        private EventWaitHandle _waitHandle;
        /// <summary>
        /// Colour last requested through StatusLEDOn; returned as the previous colour so callers
        /// can restore it after a prompt.
        /// </summary>
        private LEDColor _currentLED;

        /// <summary>
        /// The calibration engines stay null until Connect builds them, so nothing may use them
        /// before a successful Connect.
        /// </summary>
        public ControllerXFe_24()
        {
            // InitDefaults runs first, so both monitor fields read closed and _LastMeasureIsValid
            // reads true before any other member can be called.
            InitDefaults();
            // This is the value the explicit IInstrumentController.Name member returns.
            Name = "ControllerXFe_24";
            // Raw data container sized for 24 wells, matching the 24 used for every tick built in
            // Measure and Measure2.
            CurrentData = new CXFERawData(24);
            AutoZeroCalibrationEngine = null;
            AutoLEDCalibrationEngine = null;
            // Manual reset: each use must call Reset before WaitOne, or a signalled state would
            // make the wait return at once.
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        }
        
        /// <summary>
        /// Connects, checks the motor type on newer firmware, loads calibration and power settings,
        /// resets the high-gain offsets, autozeros O2, applies motor and injection defaults, homes
        /// both axes and saves the configuration if anything changed. Returns false if base.Connect
        /// fails or the motor type stays undefined.
        /// </summary>
        public override bool Connect(IInstrumentType Instrument, bool CheckSerialNumber = true)
        {
            // Nothing else may run before the base connection succeeds, because every
            // sub-controller built in InitInterfaces needs ControllerCommunication.
            if (base.Connect(Instrument)) {
                // Local handle used only for the 500 ms pause after barcode init; it is never
                // signalled.
                EventWaitHandle Wait = new EventWaitHandle(false, EventResetMode.ManualReset);
                // The sub-controllers must exist before any firmware, motor or EO query below;
                // this call replaces any instances left from an earlier connection.
                InitInterfaces();
                // Only firmware above 0.72 is asked for a motor type; older firmware skips both
                // checks and connects with whatever type it reports.
                if (ControllerMonitoring.XFECommunication.FirmwareRevision > 0.72) {
                    // MotorUndefined is the only value that triggers the prompt; any defined type,
                    // ZNew or another, goes straight on to the setup below.
                    if (ControllerMotor.MotorType == MotorType.MotorUndefined) {
                        // Blocks until the user answers, so the type can be set through the UI
                        // before the second check.
                        WaitForUserAction("The Motor Type is not set. Please select it.", false, ClientAttentionRequest.MotorTypeRequired, "", true);
                    }
                    // Checked again after the prompt: if the user still set no type, the
                    // connection is dropped rather than homing with unknown motor parameters.
                    if (ControllerMotor.MotorType == MotorType.MotorUndefined) {
                        // The link is closed before the status is reported, so a listener reacting
                        // to the disconnected status finds the instrument already closed.
                        Disconnect();
                        doConnectionStatus(ConnectionDescriptor.Instrument, false);
                        // Returning here skips PrepareAcqArrays, the calibration build and all
                        // homing, so the calibration engines are left as they were before this
                        // call.
                        return false;
                    }
                }
                // Busy keeps MonitorDoor and MonitorCover silent during the homing and setup
                // below; AfterConnect clears it at the end.
                ControllerMonitoring.Busy = true;
                // Prepare for Acq
                PrepareAcqArrays();
                //
                List<string> AvailableAnalytes = new List<string>();
                // Copied into a list because the calibration constructor takes a List; the same
                // query runs again in the offset loop below.
                AvailableAnalytes.AddRange(ControllerEO.GetAvailableAnalytes());
                // Calibration covers 24 wells; the meaning of the 12 is not shown here, but it
                // equals the 12-entry ADC buffers used in Measure.
                Calibration = new CXFECalibration(AvailableAnalytes, 24, 12);
                //
                bool UpdateSettings = false;
                // Both loaders must run even if the first returns true, so each result is ORed
                // into UpdateSettings on its own line instead of in one short-circuit expression.
                if (LoadCalibrationSettings(false))
                    UpdateSettings = true;
                if (LoadPowerSettings(false))
                    UpdateSettings = true;

                // The engines get the Calibration object created just above, so it must not be
                // replaced after this point without rebuilding them.
                AutoZeroCalibrationEngine = new AutoZeroCalibrationEngine(ControllerEO, ControllerMonitoring, ControllerLCD, Calibration, (int)CalibrationConfig.AutozeroMin, (int)CalibrationConfig.AutozeroMax, (int)CalibrationConfig.AutozeroDefault, (int)CalibrationConfig.DarkTarget, EventAggregator);
                // The 6 matches the six acquisition slots (numAcqs) each analyte channel uses in
                // Measure.
                AutoLEDCalibrationEngine = new AutoLEDCalibrationEngine(ControllerEO, ControllerMonitoring, ControllerLCD, Calibration, false, 6, CalibrationConfig, EventAggregator);

                // All LEDs go off before offsets are written, so the autozero below starts from
                // dark readings.
                ControllerEO.AllLEDOff("", true);

                // The barcode reader is started here rather than in InitInterfaces, so its
                // connected state can be reported once the instrument link is up.
                ControllerBarcode.Init();
                // The barcode reader's state is reported on its own descriptor; a reader that did
                // not connect does not stop Connect.
                doConnectionStatus(ConnectionDescriptor.Barcode, ControllerBarcode.Connected);
                Wait.Reset();
                // Fixed 500 ms pause after barcode init; Wait is never signalled, so this always
                // waits the full time.
                Wait.WaitOne(500);
                // Resets every channel's high-gain offset on every analyte board and mirrors the
                // value into Calibration, so hardware and calibration agree before the autozero.
                foreach (string AnalyteName in ControllerEO.GetAvailableAnalytes()) {
                    // MapBoard picks the board for the analyte and MapChannelOnBoard the physical
                    // channel, so the hardware write below uses the board channel while
                    // Calibration is indexed by the logical channel ch.
                    BoardAddress Board = ControllerEO.MapBoard(AnalyteName);
                    // NumChannelsPerAnalyte bounds the logical index, so each analyte's Offsets
                    // list must hold at least that many entries.
                    for (int ch = 0; ch < ControllerEO.NumChannelsPerAnalyte; ch++) {
                        int Channel = ControllerEO.MapChannelOnBoard(AnalyteName, ch);
                        // The value read back is always overwritten just below, so the read only
                        // matters for any side effect of the query.
                        Int64 TestPoint = ControllerEO.GetHighGainOffset(Board, Channel);
                        // Set All offsets to 45000 (Match Discrete)
#region Offsets
                        TestPoint = 45000;
#endregion
                        // The board offset and Calibration.Offsets must stay equal; changing one
                        // without the other leaves the autozero starting from a value the hardware
                        // does not hold.
                        ControllerEO.SetHighGainOffset(Board, Channel, TestPoint);
                        // Offsets is indexed by ch, the logical channel, not by the board Channel
                        // used in the hardware call just above.
                        Calibration.GetCalibrationData(AnalyteName).Offsets[ch] = (int)TestPoint;                        
                    }
                }
                // Only O2 is autozeroed at connect time; the other analytes keep the offsets just
                // written.
                List<string> AnalytesToAutozero = new List<string>();
                // The analyte name must match the name GetAvailableAnalytes gives, since the same
                // string is used as the key for calibration data.
                AnalytesToAutozero.Add("O2");
                List<int> OffsetsToRestore = new List<int>();
                OffsetsToRestore.Add(0);
                // One entry in OffsetsToRestore lines up with the single analyte in
                // AnalytesToAutozero; keep the two lists the same length.
                CheckCurrentAutozero(false, AnalytesToAutozero, OffsetsToRestore);
                // ZNew motors get their own stall and operating current defaults; every other
                // defined type falls back to the Z defaults.
                if (ControllerMotor.MotorType == MotorType.ZNew) {
                    // A true result from each Init call is treated as a stored value that changed,
                    // which is why every one of them can set UpdateSettings.
                    if (ControllerMotor.InitDefaultsForInstrument(InstrumentType.ZNewStallCurrent, InstrumentType.ZNewOperationCurrent))
                        UpdateSettings = true;
                }
                else {
                    // Any defined type other than ZNew gets these Z currents, so adding a motor
                    // type means adding its own branch here.
                    if (ControllerMotor.InitDefaultsForInstrument(InstrumentType.ZStallCurrent, InstrumentType.ZOperationCurrent))
                        UpdateSettings = true;
                }
                // Given to the motor controller before the position defaults below, in case those
                // calls read it.
                ControllerMotor.InstrumentType = InstrumentType;
                // All position and offset defaults are applied before any homing below, so
                // HomeAxis runs only after every default for this instrument type is in place.
                if (ControllerMotor.InitXDefaultPositions(InstrumentType.XHome, InstrumentType.XLoad, InstrumentType.XMeasure, InstrumentType.XBarcode, InstrumentType.XMaximum))
                    UpdateSettings = true;
                if (ControllerMotor.InitZDefaultPositions(InstrumentType.ZHome, InstrumentType.ZLoad, InstrumentType.ZMeasure, InstrumentType.ZBarcode, InstrumentType.ZStrip, InstrumentType.ZInject, InstrumentType.ZWait, InstrumentType.ZBottomMix, InstrumentType.ZMain, InstrumentType.ZMaximum))
                    UpdateSettings = true;
                if (ControllerMotor.InitXDefaultPositionsOffsets(InstrumentType.XHomeOffset, InstrumentType.XLoadOffset, InstrumentType.XMeasureOffset, InstrumentType.XBarcodeOffset))
                    UpdateSettings = true;
                if (ControllerMotor.InitZDefaultPositionsOffsets(InstrumentType.ZHomeOffset, InstrumentType.ZLoadOffset, InstrumentType.ZMeasureOffset, InstrumentType.ZBarcodeOffset, InstrumentType.ZStripOffset, InstrumentType.ZInjectOffset, InstrumentType.ZWaitOffset, InstrumentType.ZBottomMixOffset))
                    UpdateSettings = true;
                // Agitator dwell, speed and stroke length also come from the instrument type and
                // count as a settings change when applied.
                if (ControllerMotor.InitAgitatorDefaultsForInstrument(InstrumentType.AgitatorDWell, InstrumentType.AgitatorSpeed, InstrumentType.AgitatorStrokeLength))
                    UpdateSettings = true;
                // The injection controller gets its target pressure and its open and timeout times
                // in milliseconds from the same instrument type.
                if (ControllerInjection.InitDefaultsForInstrument(InstrumentType.InjectionTargetPressure, InstrumentType.InjectionOpenTimeInMilliseconds, InstrumentType.InjectionTimeoutInMilliseconds))
                    UpdateSettings = true;
                //
                // Move to Z Home unless Door is open (Door Sensor is False)
                //
                if (ControllerMonitoring.DoorStatus) {
                    // With the door sensor true, X is homed once without homing Z first. The flag
                    // is restored right away so every later X move homes Z before it.
                    ControllerMotor.HomZBeforeMovingX = false;
                    ControllerMotor.HomeAxis(MotorAxis.XAxis);
                    ControllerMotor.HomZBeforeMovingX = true;
                }
                // Z homes before X so the probe head is up while the tray moves.
                ControllerMotor.HomeAxis(MotorAxis.ZAxis);
                // The HomeAxis results are not checked in Connect, so a homing problem here does
                // not stop the connection from succeeding.
                ControllerMotor.HomeAxis(MotorAxis.XAxis);
                // Temperature defaults come last; any change is saved in the single write below
                // together with the others.
                if (ControllerTemperature.InitTemperatures())
                    UpdateSettings = true;
                //
                if (UpdateSettings)
                    _configurationService.SaveInstrumentConfigurationData();
                // Built only once per controller instance, so reconnecting keeps any target or
                // heater state that RunTemperature changed.
                if (_TemperatureMonitoringInfo == null)
                    _TemperatureMonitoringInfo = new TemperatureMonitoringInfo(ConfigurationService.Get<Boolean>(ConfigurationSetting.HeaterOn), ConfigurationService.Get<Boolean>(ConfigurationSetting.TrayTargetTemperatureDriftOn), ConfigurationService.Get<Double>(ConfigurationSetting.TrayTargetTemperatureDrift), ConfigurationService.Get<Double>(ConfigurationSetting.TrayTargetTemperature));
                // The success path reports no instrument connection status of its own;
                // AfterConnect reports it once the tray is cleared and the monitors are free.
                return true;
            }
            else {
                // Failure path: the status light goes amber and blue goes off, so the light shows
                // no connection.
                doConnectionStatus(ConnectionDescriptor.Instrument, false);
                ((ControllerMonitoring as ControllerMonitoringXFe_24).BlueLED) = false;
                ((ControllerMonitoring as ControllerMonitoringXFe_24).AmberLED) = true;
                // Unlike the motor type failure above, this path calls no Disconnect; it only
                // reports the status and sets the lamps.
                return false;
            }
        }

        /// <summary>
        /// Runs after Connect: clears any cartridge left loaded from an earlier run, has the user
        /// empty the tray, pushes tray and probe states to the monitors, and checks the serial
        /// number. Returns false if strip fails or the serial number is invalid.
        /// </summary>
        public override bool AfterConnect(bool CheckSerialNumber = true)
        {
            // The base result is not used; the tray and cartridge checks below run whatever it
            // returned.
            base.AfterConnect(CheckSerialNumber);
            // Tray goes to the plate position first, since the cartridge check on the next line
            // reads sensors there.
            ControllerMotor.XMotorPosition = MotorPosition.XPlatePosition;
            // Uses O2 channel 0 as the presence probe; the result also goes to the motor
            // controller so its idea of a loaded cartridge matches.
            CartridgeDetected = DetectCartridge("O2", 0, 0, true);
            (ControllerMotor as ControllerMotorXFe_24).CartridgeLoaded = CartridgeDetected;
            // RunningProtocol keeps MonitorDoor and MonitorCover silent during this sequence and
            // makes moving axes report as protocol moves.
            RunningProtocol = true;
            _waitHandle.Reset();
            // Fixed 3 s pause; nothing signals _waitHandle.
            _waitHandle.WaitOne(3000);
            // CartridgeDetected picks the startup path: a cartridge still on the head is stripped,
            // while with none the tray is ejected and checked for a leftover plate or cartridge by
            // barcode.
            if (CartridgeDetected) {
                //
                // Reset Device
                //
                MoveInfo Info;
                MotorStatus mst;
                // Keeps asking for the utility plate until the tray really sits at the load
                // position. It retries only when X stalled or reset; any other motor status leaves
                // the loop without reaching load.
                do {
                    Info = new MoveInfo(MotorAxis.XAxis, MotorPosition.XLoadPosition, false, false, true);
                    // ExecuteMoveTray gives no result here; the tray position read after the
                    // prompt is what decides whether the loop ends.
                    ExecuteMoveTray(Info);

                    // Busy is set on every pass, so the door and cover monitors stay quiet while
                    // the user handles the utility plate.
                    ControllerMonitoring.Busy = true;
                    // Blocks until the user confirms; the position check after it decides whether
                    // to move again.
                    WaitForUserAction("Please put Utility plate on the tray.", false, ClientAttentionRequest.PickUpUtilityPlate, "", true);
                    if (ControllerMotor.XMotorPosition == MotorPosition.XLoadPosition)
                        break;
                    mst = ControllerMotor.GetMotorStatus(MotorAxis.XAxis);
                }
                while (mst == MotorStatus.Stall || mst == MotorStatus.Reset);
                // Strips with CallEndAction true. On failure the instrument is disconnected and
                // AfterConnect reports no connection, so the UI never sees a half-ready analyzer.
                if (StripCartridge(true, true) != XFEStripCartridgeResultType.XFEStripCartridgeResultTypeSuccess) {
                    ControllerCommunication.PublishError("ControllerXFe_96.cONNECT; Unload Cartridge FAILED");
                    ControllerMonitoring.Busy = false;
                    // Short pause before Disconnect, following the PublishError just above.
                    Thread.Sleep(500);
                    Disconnect();
                    doConnectionStatus(ConnectionDescriptor.Instrument, false);
                    // RunningProtocol is cleared on this failure path as on the success path, so
                    // the flag does not stay set after the failed start.
                    RunningProtocol = false;
                    return false;
                }                
                // The tray is already at load here, because StripCartridge with EjectCartridge
                // true ends by moving X to the load position.
                WaitForUserAction("Please Remove the used plate and cartridge from the tray.", false, ClientAttentionRequest.ClearPlateAndCartridgeFromStage, "", true);
                // Utility runs check the tray again here, because the user prompt above may not
                // have cleared it.
                if (RunningFromUtility)
                    CheckTrayContent(true);
                ControllerMotor.HomeAxis(MotorAxis.XAxis);
            }
            else {
                // Already true from above; this branch waits a second full 3 s before ejecting.
                RunningProtocol = true;
                _waitHandle.Reset();
                _waitHandle.WaitOne(3000);
                //
                MoveInfo Info = new MoveInfo(MotorAxis.XAxis, MotorPosition.XEjectPosition, false, false, true);
                // The tray is sent to eject before both barcodes are read.
                ExecuteMoveTray(Info);
                // Both readers run even when the first finds a barcode; each result is only tested
                // for length below.
                string Cartbarcode = ControllerBarcode.ReadCartridgeBarcode(false);
                string Platebarcode = ControllerBarcode.ReadPlateBarcode(false);
                // An empty string from both readers counts as an empty tray. A non-empty cartridge
                // or plate barcode means something is still there.
                if (Cartbarcode.Length > 0 || Platebarcode.Length > 0) {
                    // Outside the utility and simulation modes the user is asked to clear the
                    // tray, with the same stall or reset retry rule as the cartridge branch.
                    if (!RunningFromUtility && !SimulationMode) {
                        MoveInfo mInfo;
                        MotorStatus mst;
                        do {
                            mInfo = new MoveInfo(MotorAxis.XAxis, MotorPosition.XLoadPosition, false, false, true);
                            ExecuteMoveTray(mInfo);
                            ControllerMonitoring.Busy = true;
                            // Same prompt text and request as in the cartridge branch, so the user
                            // sees one clear-tray dialog on both startup paths.
                            WaitForUserAction("Please Remove the used plate and cartridge from the tray.", false, ClientAttentionRequest.ClearPlateAndCartridgeFromStage, "", true);
                            if (ControllerMotor.XMotorPosition == MotorPosition.XLoadPosition)
                                break;
                            mst = ControllerMotor.GetMotorStatus(MotorAxis.XAxis);
                        }
                        while (mst == MotorStatus.Stall || mst == MotorStatus.Reset);
                    }
                }
            }
            // Both branches end with X homed, so the sensor snapshot below reads a resting tray.
            // In the cartridge branch this homes X a second time.
            ControllerMotor.HomeAxis(MotorAxis.XAxis);
            // Update SensorsMonitor
            bool XIsMoving = ControllerMotor.IsMotorMoving(MotorAxis.XAxis);
            // These names start with z but this block reads the X axis; they are reused for Z
            // further down.
            var zPosition = MotorPosition.XNone;
            var zState = MotorStatus.Unknown;
            var extraInfo = false;
            var ZIsValidPoint = false;
            // Unknown stays the result when X rests in Reset at a position the switch does not
            // list, or reports a status none of the cases name.
            var newXState = DeviceStatusChangeEventType.XFETrayXUnknownEventType;
            //
            zState = ControllerMotor.GetMotorStatus(MotorAxis.XAxis);
            // Only a stopped axis is mapped from position or fault. A moving axis is reported as a
            // protocol or a user move.
            if (!XIsMoving) {
                // Reset is read as "at rest at a known position". Positions other than eject, load
                // and pick stay Unknown.
                if (zState == MotorStatus.Reset) {
                    zPosition = ControllerMotor.XMotorPosition;
                    switch (zPosition) {
                        case MotorPosition.XEjectPosition:
                            newXState = DeviceStatusChangeEventType.XFETrayXEjectEventType;
                            break;
                        case MotorPosition.XLoadPosition:
                            newXState = DeviceStatusChangeEventType.XFETrayXLoadEventType;
                            break;
                        case MotorPosition.XPickPosition:
                            newXState = DeviceStatusChangeEventType.XFETrayXPickEventType;
                            break;
                        default:
                            break;
                    }
                }
                else {
                    if (zState == MotorStatus.Stall)
                        newXState = DeviceStatusChangeEventType.XFETrayXStallEventType;
                    else {
                        // ZIsValidPoint is true only for the non-stall fault states in the switch;
                        // Reset and Stall leave it false.
                        ZIsValidPoint = true;
                        // Any status without a case, such as Unknown or Off, keeps the Unknown
                        // event while ZIsValidPoint has already been set true.
                        switch (zState) {
                            case MotorStatus.Stop:
                                newXState = DeviceStatusChangeEventType.XFETrayXHardStopEventType;
                                break;
                            case MotorStatus.Support:
                                newXState = DeviceStatusChangeEventType.XFETrayXSoftStopEventType;
                                break;
                            case MotorStatus.NotHomed:
                                newXState = DeviceStatusChangeEventType.XFETrayXNotHomedEventType;
                                break;
                            case MotorStatus.ClosedLoopError:
                                newXState = DeviceStatusChangeEventType.XFETrayXLoopErrorEventType;
                                break;
                        }
                    }
                }
                // The door state goes with the tray status only when X is at rest.
                extraInfo = ControllerMonitoring.DoorStatus;
            }
            else {
                // RunningProtocol was set true near the top of AfterConnect and is not cleared
                // until the end, so a moving X is reported as a protocol move here.
                if (RunningProtocol)
                    newXState = DeviceStatusChangeEventType.XFETrayXProtocolMovingEventType;
                else
                    newXState = DeviceStatusChangeEventType.XFETrayXUserMovingEventType;
            }
            // The error text comes from the X status read above even when the axis is moving.
            XFETrayMonitor.SetStatus(newXState, ZIsValidPoint, extraInfo, XFEMotorErrorDescription.MotorErrorDescription(zState));
            //
            // Check Probe Status
            //
            bool ZIsMoving = ControllerMotor.IsMotorMoving(MotorAxis.ZAxis);
            // Same mapping for the probe head, using the Z status.
            zPosition = MotorPosition.XNone;
            zState = MotorStatus.Unknown;
            ZIsValidPoint = false;
            // The probe block starts again from Unknown; extraInfo keeps its tray value and is not
            // used for the probe status.
            DeviceStatusChangeEventType newState = DeviceStatusChangeEventType.XFEProbeHUnknownEventType;
            //
            zState = ControllerMotor.GetMotorStatus(MotorAxis.ZAxis);
            if (!ZIsMoving) {
                if (zState == MotorStatus.Reset) {
                    // The position is read from XMotorPosition although this is the Z block, which
                    // is why some cases test X positions.
                    zPosition = ControllerMotor.XMotorPosition;
                    switch (zPosition) {
                        case MotorPosition.ZInjectPosition:
                            newState = DeviceStatusChangeEventType.XFEProbeHInjectEventType;
                            break;
                        case MotorPosition.XLoadPosition:
                            newState = DeviceStatusChangeEventType.XFEProbeHLoadEventType;
                            break;
                        case MotorPosition.XPickPosition:
                            newState = DeviceStatusChangeEventType.XFEProbeHGripEventType;
                            break;
                        // The open-gripper and pick positions both map to the grip state.
                        case MotorPosition.ZOpenGripperPosition:
                            newState = DeviceStatusChangeEventType.XFEProbeHGripEventType;
                            break;
                        case MotorPosition.ZWaitPosition:
                            newState = DeviceStatusChangeEventType.XFEProbeHWaitEventType;
                            break;
                        case MotorPosition.ZMixPosition:
                            newState = DeviceStatusChangeEventType.XFEProbeHMixEventType;
                            break;
                        default:
                            break;
                    }
                }
                else {
                    if (zState == MotorStatus.Stall)
                        newState = DeviceStatusChangeEventType.XFEProbeHStallEventType;
                    else {
                        ZIsValidPoint = true;
                        // Same fault mapping as the tray block, with probe events in place of tray
                        // events.
                        switch (zState) {
                            case MotorStatus.Stop:
                                newState = DeviceStatusChangeEventType.XFEProbeHHardStopEventType;
                                break;
                            case MotorStatus.Support:
                                newState = DeviceStatusChangeEventType.XFEProbeHSoftStopEventType;
                                break;
                            case MotorStatus.NotHomed:
                                newState = DeviceStatusChangeEventType.XFEProbeHNotHomedEventType;
                                break;
                            case MotorStatus.ClosedLoopError:
                                newState = DeviceStatusChangeEventType.XFEProbeHLoopErrorEventType;
                                break;
                        }
                    }
                }
            }
            else {
                // As for X, RunningProtocol is still true at this point, so a moving Z reads as a
                // protocol move.
                if (RunningProtocol)
                    newState = DeviceStatusChangeEventType.XFEProbeHProtocolMovingEventType;
                else
                    newState = DeviceStatusChangeEventType.XFEProbeHUserMovingEventType;
            }
            // The probe status carries CartridgeDetected as its extra information, where the tray
            // status carries the door state.
            XFEProbesMonitor.SetStatus(newState, ZIsValidPoint, CartridgeDetected, XFEMotorErrorDescription.MotorErrorDescription(zState));
            //
            // Update LCD
            ControllerLCD.LCDWrite(0, "Ready", true);
            // Clears the LCD to Ready and turns its temperature display on now that the motors are
            // idle.
            ControllerLCD.LCDTemperatureDisplayStatus = true;
            // Busy and RunningProtocol are both cleared before the connection is reported, so door
            // and cover monitoring starts at this point.
            RunningProtocol = false;
            ControllerMonitoring.Busy = false;
            doConnectionStatus(ConnectionDescriptor.Instrument, true);
            // Green and blue both light the blue LED (see StatusLEDOn).
            StatusLEDOn(LEDColor.green);
            // The check runs after the instrument is already reported connected; a failure then
            // reports it disconnected and turns the light yellow.
            if (CheckSerialNumber)
                if (!IsSerialNumberValid()) {
                    // The dialog service is resolved through the service locator at the moment of
                    // failure, and the error is shown before the status changes to disconnected.
                    ServiceLocator.Current.GetInstance<IDialogService>().ShowError("Invalid Serial Number", "The serial number assigned to this analyzer is not a valid serial number. Please contact Agilent Cell Analysis Technical Support.");
                    doConnectionStatus(ConnectionDescriptor.Instrument, false);
                    StatusLEDOn(LEDColor.yellow);
                    // Busy and RunningProtocol were already cleared above, so door and cover
                    // monitoring stays active after this false return.
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Starting state: door and cover treated as closed, last measure valid.
        /// </summary>
        private void InitDefaults()
        {
            // False means closed for both fields; the first sensor reading that differs is what
            // triggers a prompt in MonitorDoor or MonitorCover.
            _lastDoorStatus = false;
            _lastCoverStatus = false;
            _LastMeasureIsValid = true;
        }

        /*************************************************************************************************************/
        // Interface Initialization
        /*************************************************************************************************************/
        public override void InitInterfaces()
        {
            // The 112 values match the default LED power that LoadPowerSettings writes when none
            // is stored.
            ControllerMonitoring = new ControllerMonitoringXFe_24(ControllerCommunication, EventAggregator, 112, 112, 112);
            // Every sub-controller below takes the monitoring object, so it must be created first.
            ControllerLCD = new ControllerLCDXFe_24(ControllerMonitoring);
            // Each sub-controller is built fresh on every call, so state held by instances from an
            // earlier connection is not carried over.
            ControllerInjection = new ControllerInjectionXFe_24(ControllerMonitoring, ConfigurationService);
            // The barcode class depends on the OS word size: 32-bit Windows gets
            // ControllerBarcodeXFe_24, 64-bit gets the Win10 reader built with PlateService and a
            // fixed identifier.
            if (!Environment.Is64BitOperatingSystem)
                ControllerBarcode = new ControllerBarcodeXFe_24(ControllerMonitoring, ConfigurationService, EventAggregator);
            else
                ControllerBarcode = new ControllerBarcodeXFeWin10_24(ControllerMonitoring, ConfigurationService, EventAggregator, PlateService,
                    "PL-3307-B100R");
            // This must stay a ControllerMotorXFe_24, because AfterConnect, LoadCartridge and
            // StripCartridge cast it to set CartridgeLoaded.
            ControllerMotor = new ControllerMotorXFe_24(ControllerMonitoring, ConfigurationService);
            // The temperature controller is cast to ControllerTemperatureXFe_24 in
            // MonitorTemperatureRange and RunTemperature to reach the tray and environment heater
            // states.
            ControllerTemperature = new ControllerTemperatureXFe_24(ControllerMonitoring, ConfigurationService, EventAggregator);
            // The loader's LoadingFirmware flag decides whether RequestDisplayError and
            // WaitForUserAction touch the status light and call MonitorInstrument.
            ControllerLoader = new ControllerLoaderXFe_24(ControllerMonitoring, EventAggregator);
            // Measure and Measure2 cast this to ControllerEOXFe_24 for the ADC calls, so a
            // replacement of another type would turn those casts into null.
            ControllerEO = new ControllerEOXFe_24(ControllerMonitoring, ConfigurationService);
            //
            ControllerCommunication.RecordToFile = _configurationService.Get<bool>(ConfigurationSetting.RecordToFile);
        }

        /*************************************************************************************************************/
        // Load-Strip Cartridge
        /*************************************************************************************************************/
        public override void LoadCartridge(bool EjectSupportPlate = true, bool ReadBarcode = true, bool HomeAtEnd = true, bool ReadCalibrationTargets = true, string BarcodeImage = "", bool FailOnBarcode = true)
        {
            // Only the first four flags go to the trace; BarcodeImage and FailOnBarcode are not
            // logged.
            TraceHelper.WriteInfo("LoadCartridge; LoadCartridge was called {0} {1} {2} {3}", EjectSupportPlate, ReadBarcode, 
                HomeAtEnd, ReadCalibrationTargets);
            // Cleared at the start so an earlier barcode prompt does not carry into this load.
            AskForBarcode = false;
            // Used only for the one-second gripper settle time below; nothing signals it, so the
            // wait always runs to its timeout.
            EventWaitHandle Wait = new EventWaitHandle(false, EventResetMode.ManualReset);
            // Without a connection nothing is started, so EndAction is not called on this path.
            if (!ControllerCommunication.Connected) {
                // The outcome is stored in LastLoadCartridgeResult rather than returned; callers
                // read it through the interface property after the call.
                LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeLostCommunication;
                return;
            }
            try {
                // Cleared before the first move so LastMoveResult describes only this load.
                LastMoveResult = XFEMoveResultType.XFEMoveResultTypeSuccess;
                // The engine drives the LCD progress; it is built before the presence check but
                // its progress mode starts only after StartAction.
                ActionEngine TheActionEngine = new ActionEngine("LoadCartridge", ControllerMonitoring, ControllerLCD);
                // Check Cartridge Present Sensor
                var rslt = PerformeMove(new MoveInfo(MotorAxis.XAxis, MotorPosition.XPlatePosition, false, false, false), false);
                // The plate position move is needed before DetectCartridge can read the sensors;
                // any move result other than success ends the load with a motor error and an error
                // prompt.
                LastMoveResult = rslt;
                if (rslt != XFEMoveResultType.XFEMoveResultTypeSuccess)
                {
                    // The second argument is a code for the exit point; most exits in this method
                    // use their own, though 27 and 40 each appear at more than one.
                    EndAction(false, 197);
                    // RequestDisplayError blocks until the user answers, so
                    // LastLoadCartridgeResult is only written after that prompt closes.
                    RequestDisplayError("Load Plate Failure", XFEMoveResult.XFEMoveResultDescription(rslt),
                        ClientAttentionRequest.MoveFailed, LEDColor.red);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeMotorError;
                    return;
                }
                // Already loaded counts as a result of its own, not a success; CartridgeWasLoaded
                // is still set so later steps treat the cartridge as present.
                if (DetectCartridge("O2", 0, 0, true))
                {
                    // This exit is taken before any grip, so only the plate position move has been
                    // made.
                    EndAction(false, 311);
                    CartridgeWasLoaded = true;
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeCartridgeAlreadyPresent;
                    return;
                }
                // DONE WITH DETECTION THING
                (ControllerMonitoring as ControllerMonitoringXFe_24).GripperStatus = false;
                // The action starts only after the presence check, so the early returns above end
                // an action that StartAction never began.
                StartAction("LoadCartridge");
                // The total of -1 is the same value StripCartridge and RunTemperature pass for
                // their own progress.
                TheActionEngine.StartActionProgressMode("Load Cartridge", -1);
                // Check if cartridge was left on tray
                XFEMoveResultType CartridgeOnTrayCheck = CheckTrayContent(false);
                // The tray content result is also kept as the move result; any non-success ends
                // the load as a motor error, whatever the cause inside CheckTrayContent.
                LastMoveResult = CartridgeOnTrayCheck;
                if (CartridgeOnTrayCheck != XFEMoveResultType.XFEMoveResultTypeSuccess)
                {
                    EndAction(false, 27);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeMotorError;
                    return;
                }
                if (ReadBarcode) {
                    // Its result drives the three exits below; ReadCalibrationTargets and
                    // RunningProtocolList are passed through unchanged.
                    XFELoadCartridgeResultType BarcodeSuccess = ReadCartridgeBarcode(ReadCalibrationTargets, RunningProtocolList);
                    // An image is snapped only when no cartridge barcode was read and a file name
                    // was given, so an empty BarcodeImage skips it.
                    if (ControllerBarcode.CurrentCartridgeBarcode.Length == 0 && BarcodeImage.Length > 0)
                        ControllerBarcode.SnapBarcodeImage(BarcodeImage);
                    // Non-short-circuit &: a barcode failure stops the load only when
                    // FailOnBarcode is set; otherwise the switch below lets it through.
                    if ((BarcodeSuccess == XFELoadCartridgeResultType.XFELoadCartridgeResultTypeBarcodeFailure) & FailOnBarcode) {
                        EndAction(false, 27);
                        LastLoadCartridgeResult = BarcodeSuccess;
                        return;
                    }
                    // A lot ID error always stops the load, whatever FailOnBarcode says.
                    if (BarcodeSuccess == XFELoadCartridgeResultType.XFELoadCartridgeResultTypeLotIDError) {
                        EndAction(false, 276);
                        LastLoadCartridgeResult = BarcodeSuccess;
                        return;
                    }
                    // Any result other than success or an allowed barcode failure ends the load
                    // with that result.
                    switch (BarcodeSuccess) {
                        // A BarcodeFailure can reach this case only with FailOnBarcode false,
                        // because with it true the check above has already returned.
                        case XFELoadCartridgeResultType.XFELoadCartridgeResultTypeSuccess:
                        case XFELoadCartridgeResultType.XFELoadCartridgeResultTypeBarcodeFailure:
                            break;
                        default:
                            EndAction(false, 27);
                            LastLoadCartridgeResult = BarcodeSuccess;
                            return;
                    }
                    // The plate barcode is read only on the ReadBarcode path, and its result is
                    // not checked.
                    ReadPlateBarcode(true, false);
                }                
                // Setting the position property moves the axis. MonitorInstrument after each move
                // returns true on door, cancel or motor trouble, and the load stops there.
                ControllerMotor.XMotorPosition = MotorPosition.XHomePosition;
                
                // Open Door
                if (MonitorInstrument(false)) {
                    // This first stop publishes no error text, unlike the later MonitorInstrument
                    // stops in this method.
                    EndAction(false, 40);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeLowError;
                    return;
                }
                ControllerMotor.XMotorPosition = MotorPosition.XPickPosition;                
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_24.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 45);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeLowError;
                    return;
                }
                // Open Grippers
                (ControllerMonitoring as ControllerMonitoringXFe_24).GripperStatus = false;
                // The sensors must read false once the grippers are told to open, or the cartridge
                // could not be taken.
                if ((ControllerMonitoring as ControllerMonitoringXFe_24).GripperSensors)
                {
                    // The grippers were just told to open, so sensors still reading true mean the
                    // cartridge could not be taken and the head does not go down.
                    ControllerCommunication.PublishError("ControllerXFe_24.LoadCartridge; The grippers did not release.");
                    EndAction(false, 46);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeGripperNotReleased;
                    return;
                }
                // Z goes down to the cartridge with the grippers open. CartridgeWasLoaded is set
                // now, before engaging, so a later failure still counts a cartridge as possibly
                // held.
                ControllerMotor.ZMotorPosition = MotorPosition.ZOpenGripperPosition;
                CartridgeWasLoaded = true;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_24.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 47);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeLowError;
                    return;
                }
                // Engage Grippers
                (ControllerMonitoring as ControllerMonitoringXFe_24).GripperStatus = true;
                Wait.Reset();
                // 1 s for the grippers to close before their sensors are read.
                Wait.WaitOne(1000);
                // GripperSensors true means engaged; still false after the one-second wait ends
                // the load with GripperNotEngaged while Z is down.
                if (!(ControllerMonitoring as ControllerMonitoringXFe_24).GripperSensors)
                {
                    ControllerCommunication.PublishError("ControllerXFe_24.LoadCartridge; The grippers did not engage.");
                    EndAction(false, 48);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeGripperNotEngaged;
                    return;
                }
                // Home Z
                if (ControllerMotor.HomeAxis(MotorAxis.ZAxis))
                {
                    // A homing failure here leaves CartridgeWasLoaded true from above, so the
                    // cartridge is still treated as possibly held.
                    ControllerCommunication.PublishError("ControllerXFe_24.LoadCartridge; Home Z Error.");
                    EndAction(false, 49);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeMotorError;
                    return;
                }
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerXFe_24.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 40);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeLowError;
                    return;
                }
                // Tray goes back to the plate position to check that the cartridge came up with
                // the head.
                ControllerMotor.XMotorPosition = MotorPosition.XPlatePosition;
                // Detection runs with false as its last argument here, unlike the true used in the
                // early presence check and in AfterConnect; the result is stored now but tested
                // only after the moves below.
                CartridgeDetected = DetectCartridge("O2", 0, 0, false);
                (ControllerMotor as ControllerMotorXFe_24).CartridgeLoaded = CartridgeDetected;
                // Open Door
                ControllerMotor.XMotorPosition = MotorPosition.XHomePosition;
                //
                // Check Cartridge Presence
                //
                ControllerMotor.XMotorPosition = MotorPosition.XPickPosition;
                //
                ControllerMotor.ZMotorPosition = MotorPosition.XPickPosition;
                // A missing cartridge fails the load only when cartridge detection is turned on.
                if (UseCartridgeDetection && !CartridgeDetected) {
                    ControllerCommunication.PublishError("ControllerXFe_24.LoadCartridge; No Cartridge Detected.");
                    EndAction(false, 50);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeNoCartridge;
                    return;
                }
                // Move Door to 1
                CartridgeOnTray = false;
                // CartridgeOnTray is false from here because the cartridge is on the head;
                // StripCartridge sets it back to true once the cartridge has left.
                if (MonitorInstrument(false)) {
                    ControllerCommunication.PublishError("ControllerXFe_24.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 51);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeLowError;
                    return;
                }
                // Without EjectSupportPlate the tray stays at the pick position.
                if (EjectSupportPlate)
                    ControllerMotor.XMotorPosition = MotorPosition.XLoadPosition;
                // This check runs whether or not the tray moved, and a stop here is reported as a
                // general Failure rather than LowError.
                if (MonitorInstrument(false)) {
                    ControllerCommunication.PublishError("ControllerXFe_24.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 52);
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeFailure;
                    return;
                }
            }
            catch (Exception e) {
                ControllerCommunication.PublishError("ControllerXFe_24.LoadCartridge; Exception Caught. Ending Assay  {0} {1}", e.Message, e.InnerException);
                EndAction(false, 53);
                // Only the too-many-errors exception maps to a motor error; every other exception
                // is reported as lost communication.
                if (e is XFEApplicationException && (e as XFEApplicationException).XFEApplicationExceptionType == XFEApplicationExceptionType.XFEExceptionTooManyErrorsLaunching)
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeMotorError;
                else
                    LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeLostCommunication;
                // The return skips the EndAction(true) call and the success result that follow the
                // try.
                return;
            }
            // Reached only when every check above passed, so EndAction(true) runs once and only on
            // success.
            EndAction(true);
            LastLoadCartridgeResult = XFELoadCartridgeResultType.XFELoadCartridgeResultTypeSuccess;            
        }

        /*************************************************************************************************************/
        // Release - Strip Cartridge
        /*************************************************************************************************************/
        public override XFEStripCartridgeResultType StripCartridge(bool EjectCartridge = true, bool CallEndAction = true)
        {
            // Unlike LoadCartridge, no flags are logged, and StartAction runs before any presence
            // check.
            TraceHelper.WriteInfo("StripCartridge; StripCartridge was called");
            if (!ControllerCommunication.Connected) {
                // Unlike LoadCartridge, EndAction is called here even though no action was
                // started.
                EndAction(false, 1);
                LastStripCartridgeResult = XFEStripCartridgeResultType.XFEStripCartridgeResultTypeLostCommunication;
                return XFEStripCartridgeResultType.XFEStripCartridgeResultTypeLostCommunication;
            }
            try {
                // Local handle for the gripper pulse and stripper delays; nothing signals it, so
                // each WaitOne runs its full time.
                EventWaitHandle Wait = new EventWaitHandle(false, EventResetMode.ManualReset);
                // From here on every exit calls EndAction, apart from success with CallEndAction
                // false.
                StartAction("StripCartridge");
                ActionEngine TheActionEngine = new ActionEngine("StripCartridge", ControllerMonitoring, ControllerLCD);
                TheActionEngine.StartActionProgressMode("Unload Cartridge", -1);
                // The tray goes to the pick position, the same place LoadCartridge takes the
                // cartridge from.
                ControllerMotor.XMotorPosition = MotorPosition.XPickPosition;
                // Door is open or too many errors in the move thing
                if (MonitorInstrument(false)) {
                    ControllerCommunication.PublishError("ControllerXFe_24.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, 60);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.XFEStripCartridgeResultTypeLowError;
                    return XFEStripCartridgeResultType.XFEStripCartridgeResultTypeLowError;
                }
                // Z goes to the X home position value first, then down to the open-gripper
                // position, with a MonitorInstrument check after each move.
                ControllerMotor.ZMotorPosition = MotorPosition.XHomePosition;
                // Door is open or too many errors in the move thing
                if (MonitorInstrument(false)) {
                    ControllerCommunication.PublishError("ControllerXFe_24.StripCartridge; MonitorInstrument returned true.");
                    // Codes 61 and 3 are each used for two exits in this method, so the published
                    // error text tells those exits apart.
                    EndAction(false, 61);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.XFEStripCartridgeResultTypeLowError;
                    return XFEStripCartridgeResultType.XFEStripCartridgeResultTypeLowError;
                }
                ControllerMotor.ZMotorPosition = MotorPosition.ZOpenGripperPosition;
                // Door is open or too many errors in the move thing
                if (MonitorInstrument(false)) {
                    ControllerCommunication.PublishError("ControllerXFe_24.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, 61);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.XFEStripCartridgeResultTypeLowError;
                    return XFEStripCartridgeResultType.XFEStripCartridgeResultTypeLowError;
                }
                (ControllerMonitoring as ControllerMonitoringXFe_24).GripperStatus = true;
                // The grippers are closed for 100 ms and then opened, with one second to settle
                // before their sensors are read.
                Wait.Reset();
                Wait.WaitOne(100);
                (ControllerMonitoring as ControllerMonitoringXFe_24).GripperStatus = false;
                Wait.Reset();
                Wait.WaitOne(1000);
                // Sensors still true means the cartridge is still held; homing Z now would lift it
                // with the head.
                if ((ControllerMonitoring as ControllerMonitoringXFe_24).GripperSensors) {
                    ControllerCommunication.PublishError("ControllerXFe_24.StripCartridge; Grippers did not release.");
                    EndAction(false, 2);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.XFEStripCartridgeResultTypeGripperError;
                    return XFEStripCartridgeResultType.XFEStripCartridgeResultTypeGripperError;
                }
                (ControllerMonitoring as ControllerMonitoringXFe_24).StripperStatus = true;
                // The stripper stays on for one second before Z lifts and is switched off only
                // after a successful home, so the home failure exit returns with it still on.
                Wait.Reset();
                Wait.WaitOne(1000);
                // HomeAxis returns true on error.
                if (ControllerMotor.HomeAxis(MotorAxis.ZAxis)) {
                    // A Z home failure is reported as lost Z communication rather than as a motor
                    // error.
                    ControllerCommunication.PublishError("ControllerXFe_24.StripCartridge; Home error.");
                    EndAction(false, 3);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.XFEStripCartridgeResultTypeLostZCommunication;
                    return XFEStripCartridgeResultType.XFEStripCartridgeResultTypeLostZCommunication;
                }
                (ControllerMonitoring as ControllerMonitoringXFe_24).StripperStatus = false;
                // Moves to the plate position, where DetectCartridge reads the sensors, as in
                // LoadCartridge.
                ControllerMotor.XMotorPosition = MotorPosition.XPlatePosition;
                if (MonitorInstrument(false)) {
                    ControllerCommunication.PublishError("ControllerXFe_24.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, 3);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.XFEStripCartridgeResultTypeLowError;
                    return XFEStripCartridgeResultType.XFEStripCartridgeResultTypeLowError;
                }
                //
                CartridgeDetected = DetectCartridge("O2", 0, 0, false);
                (ControllerMotor as ControllerMotorXFe_24).CartridgeLoaded = CartridgeDetected;
                // A cartridge still seen on the head means the strip failed.
                if (CartridgeDetected) {
                    ControllerCommunication.PublishError("ControllerXFe_24.StripCartridge; a cartridge is still detected.");
                    EndAction(false, 99);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.XFEStripCartridgeResultTypeCartridgeStillDetected;
                    return XFEStripCartridgeResultType.XFEStripCartridgeResultTypeCartridgeStillDetected;
                }
                // The cartridge offset is cleared only after the cartridge has been seen to leave
                // the head.
                ControllerMotor.CurrentCartridgeOffset = 0;
                // CartridgeOnTray true marks the cartridge as left on the tray, the opposite of
                // what LoadCartridge sets after gripping.
                CartridgeOnTray = true;
                // Without EjectCartridge the tray stays at the plate position; AfterConnect passes
                // true, so its strip ends at load.
                if (EjectCartridge)
                    ControllerMotor.XMotorPosition = MotorPosition.XLoadPosition;
                if (MonitorInstrument(false)) {
                    // This exit calls EndAction before publishing the error, the reverse of the
                    // order used by the other exits.
                    EndAction(false, 64);
                    ControllerCommunication.PublishError("ControllerXFe_24.StripCartridge; MonitorInstrument returned true.");
                    LastStripCartridgeResult = XFEStripCartridgeResultType.XFEStripCartridgeResultTypeLowError;
                    return XFEStripCartridgeResultType.XFEStripCartridgeResultTypeLowError;
                }
            }
            catch (Exception e) {
                ControllerCommunication.PublishError("ControllerXFe_24.StripCartridge; Exception Caught. Ending Assay  {0} {1}", e.Message, e.InnerException);
                EndAction(false, 4);
                // Determine if Z is moving;                
                MotorStatus Zm = ControllerMotor.GetMotorStatus(MotorAxis.ZAxis);
                // Z stopped after an exception is reported as a calibrate error; any other Z
                // status as a communication error.
                var awnser = XFEStripCartridgeResultType.XFEStripCartridgeResultTypeCommunication;
                if (Zm == MotorStatus.Stop)
                    awnser = XFEStripCartridgeResultType.XFEStripCartridgeResultTypeCalibrateError;
                LastStripCartridgeResult = awnser;
                return awnser;
            }
            // With CallEndAction false, a successful strip does not end the action that
            // StartAction began above.
            if (CallEndAction)
                EndAction(true);
            LastStripCartridgeResult = XFEStripCartridgeResultType.XFEStripCartridgeResultTypeSuccess;
            return XFEStripCartridgeResultType.XFEStripCartridgeResultTypeSuccess;
        }

        /*************************************************************************************************************/
        // Temperature Monitoring
        /*************************************************************************************************************/
        public override void MonitorTemperatureRange(double currentTemperature, bool FireAlararm = true)
        {
            // Both early returns skip target and heater enforcement as well as the alarm, so
            // nothing is set while disconnected.
            if (ControllerTemperature == null)
                return;
            if (!ControllerCommunication.Connected)
                return;
            // The target and heater state are enforced even when monitoring is inactive; only the
            // range alarm depends on Active.
            if (ControllerTemperature.CurrentTrayTargetTemperature != _TemperatureMonitoringInfo.TemperatureTarget)
                ControllerTemperature.TrayHeaterSetTemperature = _TemperatureMonitoringInfo.TemperatureTarget;
            //
            if ((ControllerTemperature as ControllerTemperatureXFe_24).TrayHeaterStatus != _TemperatureMonitoringInfo.HeaterStatus) {
                // The tray and environment heaters are switched together to the one HeaterStatus;
                // only the tray heater's state is compared.
                TraceHelper.WriteInfo("MonitorTemperatureRange; Changing heater status in MonitorTemperatureRange {0}", _TemperatureMonitoringInfo.HeaterStatus.ToString());
                ControllerTemperature.TrayHeaterStatus = _TemperatureMonitoringInfo.HeaterStatus;
                (ControllerTemperature as ControllerTemperatureXFe_24).EnvHeaterStatus = _TemperatureMonitoringInfo.HeaterStatus;
            }
            //
            if (!_TemperatureMonitoringInfo.Active)
                return;
            //
            if ((_TemperatureMonitoringInfo.CheckTemperature(currentTemperature) == TemperatureStatus.OutOfRange) & FireAlararm) {
                // The & always evaluates CheckTemperature, even when FireAlararm is false, so the
                // range check runs on every call that gets this far.
                ClientAttentionRequestedEventArgs args = null;
                args = new ClientAttentionRequestedEventArgs(ClientAttentionRequest.TemperatureError,
                    "Temperature is out of acceptable range.",false, false, null);
                // The request is published and the method goes on at once; nothing here waits for
                // an answer.
                EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(args);
                // The audit entry carries the reading itself, so the log shows the temperature
                // that was out of range.
                ControllerMonitoring.XFECommunication.AddEntryToAuditLog(AuditLogEntryType.TemperatureError, "Temperature: " + currentTemperature.ToString() + " is out of range.");
            }
        }

        /**************************************************************************************************************/
        // MonitorDoor
        /**************************************************************************************************************/
        public override bool MonitorDoor()
        {
            // Under tests it always returns false and never touches the hardware.
            if (TestServiceProvider.RunningTests)
                return false;
            // A lost link is an exception here, not a false return, so any poller of this method
            // must catch it.
            if (!ControllerCommunication.Connected)
                throw new XFEInstrumentControllerException("Lost communication (MonitorDoor)",
                    XFEInstrumentControllerExceptionType.XFEExceptionLostCommunication);
            //
            bool doorOpened = false;
            // bGo is the return value: true only when the door reading changed since the last
            // recorded one, outside the load position.
            bool bGo = false;

            //
            if (!ControllerMonitoring.Busy && !RunningProtocol) {
                // While AutomaticClosing is set, each idle poll asks the motor controller to close
                // the door again.
                if (ControllerMotor.AutomaticClosing)
                    ControllerMotor.AutomaticCloseDoor();
                // A motor reporting Off is read as unpowered, so the door is ignored.
                if (ControllerMotor.GetMotorStatus(MotorAxis.XAxis) != MotorStatus.Off && ControllerMotor.GetMotorStatus(MotorAxis.ZAxis) != MotorStatus.Off) {
                    // Position is read before the door sensor; it decides both whether the door is
                    // watched at all and whether a prompt is shown.
                    MotorPosition Position = ControllerMotor.XMotorPosition;
                    // At the load position the tray is out and an open door is expected, so no
                    // prompt is raised and _lastDoorStatus is not updated.
                    if (Position != MotorPosition.XLoadPosition) {
                        // Example: last false, reading true gives bGo true and a door prompt; the
                        // next call still reading true finds no change and returns false.
                        doorOpened = ControllerMonitoring.DoorStatus;
                        if (_lastDoorStatus != doorOpened) {
                            bGo = true;
                            _lastDoorStatus = doorOpened;
                            if (doorOpened) {
                                // No prompt when the X position is unknown.
                                if (Position != MotorPosition.XNone) {
                                    // The prompt depends on the cover state MonitorCover last
                                    // recorded, not on a fresh cover reading.
                                    if (_lastCoverStatus) {
                                        // The Desab request with an empty message goes out before
                                        // the door-and-cover prompt.
                                        doWaitForUserAction("", false, ClientAttentionRequest.Desab);
                                        doWaitForUserAction("Please Close the door and the cover to prevent temperature loss.", false, ClientAttentionRequest.Listen);
                                    }
                                    else
                                        doWaitForUserAction("Please Close the door to prevent temperature loss.", false, ClientAttentionRequest.Listen2);
                                }
                            }
                            else {
                                // The door just closed; with the cover still open, the cover
                                // prompt replaces the door prompt.
                                if (_lastCoverStatus) {
                                    doWaitForUserAction("", false, ClientAttentionRequest.Desab2);
                                    doWaitForUserAction("Please Close the cover to prevent temperature loss.", false, ClientAttentionRequest.Listen3);
                                }
                                else {
                                    // Both closed: the Desab3 request with no message goes out
                                    // first, then the pending prompt is resent.
                                    doWaitForUserAction("", false, ClientAttentionRequest.Desab3);
                                    // Door and cover both closed: after the Desab request the last
                                    // pending prompt is sent again.
                                    doResendWaitForUserAction();
                                }
                            }
                        }
                    }
                }
            }
            // A true result reports a change, not an open door; closing the door also returns
            // true.
            return bGo;
        }

        /**************************************************************************************************************/
        // MonitorCover
        /**************************************************************************************************************/
        public override bool MonitorCover()
        {
            // As in MonitorDoor, tests skip the hardware entirely and always get false.
            if (TestServiceProvider.RunningTests)
                return false;
            if (!ControllerCommunication.Connected)
                throw new XFEInstrumentControllerException("Lost communication (MonitorCover)",
                    XFEInstrumentControllerExceptionType.XFEExceptionLostCommunication);
            bool CoverOpened = false;

            // Also skipped while the door is closing automatically, so a cover reading during that
            // move causes no prompt.
            if (!ControllerMonitoring.Busy && !ControllerMotor.AutomaticClosing && !RunningProtocol) {
                // Unlike MonitorDoor there is no load-position exception, so the cover is watched
                // at every tray position.
                if (ControllerMotor.GetMotorStatus(MotorAxis.XAxis) != MotorStatus.Off && ControllerMotor.GetMotorStatus(MotorAxis.ZAxis) != MotorStatus.Off)
                {
                    CoverOpened = (ControllerMonitoring as ControllerMonitoringXFe_24).CoverStatus;
                    // Only a change is acted on; the return at the end is the stored state, so an
                    // unchanged open cover still returns true.
                    if (_lastCoverStatus != CoverOpened) {
                        _lastCoverStatus = CoverOpened;
                        // Position is read only after a change, and only to choose the prompt.
                        MotorPosition Position = ControllerMotor.XMotorPosition;
                        if (CoverOpened) {
                            // An open cover stops the open-door timer; it starts again when the
                            // cover closes with the door still open.
                            ControllerMotor.EndOpenDoorTimer();
                            // Door already open as MonitorDoor recorded it: with a known position
                            // both closures are asked for.
                            if (_lastDoorStatus) {
                                if (Position != MotorPosition.XNone) {
                                    doWaitForUserAction("", false, ClientAttentionRequest.Desab3);
                                    doWaitForUserAction("Please Close the cover and door to prevent temperature loss.", false, ClientAttentionRequest.Listen);
                                }
                                else {
                                    // With the tray position unknown and the door open, only the
                                    // cover prompt is shown.
                                    doWaitForUserAction("", false, ClientAttentionRequest.Desab5);
                                    doWaitForUserAction("Please Close the cover to prevent temperature loss.", false, ClientAttentionRequest.Listen3);
                                }
                            }
                            else
                                doWaitForUserAction("Please Close the cover to prevent temperature loss.", false, ClientAttentionRequest.Listen3);
                        }
                        else {
                            // The cover just closed while the door is still recorded open, so only
                            // the door is left to close.
                            if (_lastDoorStatus) {
                                if (Position != MotorPosition.XNone) {
                                    doWaitForUserAction("", false, ClientAttentionRequest.Desab2);
                                    doWaitForUserAction("Please Close the door to prevent temperature loss.", false, ClientAttentionRequest.Listen2);
                                }
                                else {
                                    // Unknown position with the door open: the user is asked to
                                    // confirm it is safe to home the tray instead of closing the
                                    // door.
                                    doWaitForUserAction("", false, ClientAttentionRequest.Desab);
                                    doWaitForUserAction("Please click OK when it is safe to home the tray.", false, ClientAttentionRequest.UnableToHome);
                                }
                            }
                            else {
                                // Both closed: after the Desab request the last pending prompt is
                                // sent again.
                                doWaitForUserAction("", false, ClientAttentionRequest.Desab);
                                doResendWaitForUserAction();
                                // The door timer starts again only when both prompts are cleared
                                // and the door sensor still reads open.
                                if (ControllerMonitoring.DoorStatus)
                                    ControllerMotor.StartOpenDoorTimer();                                    
                            }
                        }
                    }
                }
            }
            // Returns the remembered cover state, also when the checks above were skipped because
            // the instrument was busy or a protocol was running.
            return _lastCoverStatus;
        }

        /**************************************************************************************************************/
        // Measurements
        /**************************************************************************************************************/
        public override bool Measure(MeasureInfo MeasureData)
        {
            // The whole run sits in one try; any exception is published and rethrown, so failures
            // reach the caller as exceptions and a normal end returns false.
            try
            {
                TraceHelper.WriteInfo("Measure; Single Board Multi analyte called");
                //
                ControllerEO.AllLEDOff("", false);
                //
                DateTime StartTime = DateTime.Now;
                // Never signalled, so each WaitOne below lasts the full DwellTime.
                EventWaitHandle Wait = new EventWaitHandle(false, EventResetMode.ManualReset);
                
                // 12 ADC values per read, indexed by the board channel from MapChannelOnBoard.
                Int64[] ADCReferenceData = new Int64[12];
                Int64[] ADCEmissionData = new Int64[12];
                // Called numAnalytes but used as 4 channels per analyte. 4 channels × 6
                // acquisitions give ADC indexes 0–23, one per well: channel 2, acquisition 3 is
                // index 2×6+3 = 15.
                int numAnalytes = 4;
                // numAcqs is the LED slot count per channel; SetAcqLEDStatus receives it as Acq
                // and accepts values below 8.
                int numAcqs = 6;
                // MaxAcq bounds both the gain loop and the acquisition loop of each tick.
                int MaxAcq = numAcqs;
                // Sent with every tick to doControllerNewTick.
                bool VisibleMeasure = MeasureData.VisibleMeasure;

                //
                // build list of analytes to measure, filtering out those where the board is unknown
                List<string> AnalytesToMeasure = new List<string>();
                foreach (string Analyte in MeasureData.AnalytesToMeasure)
                {
                    // Analytes with no mapped board are dropped; every later loop uses the
                    // filtered list.
                    if (ControllerEO.MapBoard(Analyte) != BoardAddress.None)
                    {
                        AnalytesToMeasure.Add(Analyte);
                    }
                }

                // The baseline tick: its OFF arrays are given to every tick measured below, and
                // its ON arrays appear only in a debug trace.
                CXFE_PlateTickData NewTickData = new CXFE_PlateTickData(24, AnalytesToMeasure);
                // Example: 3 analytes with Duration 10 give a progress total of 30.
                int numAnalytesToMeasure = AnalytesToMeasure.Count;
                //
                ActionEngine TheActionEngine = new ActionEngine("Measure", ControllerMonitoring, ControllerLCD);
                // Progress units are analytes × Duration for calibration and short runs. Runs of
                // 30 s or more pass 0 and show a countdown instead.
                if (MeasureData.Calibration)
                    TheActionEngine.StartActionProgressMode("Calib. Meas.", (numAnalytesToMeasure * (int)MeasureData.Duration));
                else if (MeasureData.Duration < 30)
                    TheActionEngine.StartActionProgressMode("Measuring", (numAnalytesToMeasure * (int)MeasureData.Duration));
                else
                    TheActionEngine.StartActionProgressMode("Measuring", 0);
                //
                foreach (string AnalyteName in AnalytesToMeasure)
                {
                    // Only calibrated analytes get tick data, unless this is a calibration run;
                    // GetTickData for any other analyte would find no entry.
                    if (MeasureData.Calibration || Calibration.GetCalibrationDone(AnalyteName)) {
                        CXFENewTickData ChannelTickData = new CXFENewTickData(AnalyteName, 24);
                        NewTickData.SetTickData(ChannelTickData);
                    }
                }
                // ------
                BoardAddress Board = BoardAddress.One;
                (ControllerEO as ControllerEOXFe_24).DoArgusADC(Board, ADCType.ADCTypeExtOff);
                (ControllerEO as ControllerEOXFe_24).WaitWhileBoardBusy(Board);
                (ControllerEO as ControllerEOXFe_24).GetADC(Board, ADCReferenceData);
                (ControllerEO as ControllerEOXFe_24).DoArgusADC(Board, ADCType.ADCTypeExtOn);
                (ControllerEO as ControllerEOXFe_24).WaitWhileBoardBusy(Board);
                (ControllerEO as ControllerEOXFe_24).GetADC(Board, ADCEmissionData);
                // The one dark read is copied into all 6 acquisition slots of each channel, so one
                // OFF baseline serves every acquisition in every tick.
                foreach (string AnalyteName in AnalytesToMeasure)
                {
                    if (MeasureData.Calibration || Calibration.GetCalibrationDone(AnalyteName))
                    {
                        for (int Ch = 0; Ch < numAnalytes; Ch++) {
                            for (int Acq = 0; Acq < numAcqs; Acq++) {
                                // Example: Ch 1, Acq 4 gives index 1 × 6 + 4 = 10.
                                int ADCIndex = Ch * numAcqs + Acq;
                                // The board channel depends only on the logical channel, so the
                                // same ADC value is copied into all six acquisition slots of it.
                                int Channel = ControllerEO.MapChannelOnBoard(AnalyteName, Ch);
                                NewTickData.GetTickData(AnalyteName).Reference_OFF[ADCIndex] = (int)ADCReferenceData[Channel];
                                NewTickData.GetTickData(AnalyteName).Emission_OFF[ADCIndex] = (int)ADCEmissionData[Channel];

                            }
                        }
                        // Normal runs load the assay's calibrated LED values onto the board.
                        // Calibration runs keep whatever the board already holds.
                        if (!MeasureData.Calibration)
                        {
                            for (int Ch = 0; Ch < numAnalytes; Ch++)
                            {
                                for (int Acq = 0; Acq < numAcqs; Acq++)
                                {
                                    // LedValues is read as [channel][acquisition], matching the
                                    // two nested loops.
                                    Int64 TestPoint = ((CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[AnalyteName].LedValues[Ch][Acq]);
                                    // MapAnalyteOnBoard turns the logical channel and acquisition
                                    // into the LED's row and column on the board.
                                    IXfePoint2D LED = ControllerEO.MapAnalyteOnBoard(AnalyteName, Ch, Acq);
                                    // Board is One for every analyte here, whatever MapBoard
                                    // returns for that analyte.
                                    ControllerEO.SetLEDValue(Board, LED.Row, LED.Column, TestPoint);
                                }
                            }
                        }
                    }
                } // for each analyte...
                // iterations counts calibration ticks and seconds counts normal ticks; only one of
                // them grows in a run.
                long iterations = 0;
                long seconds = 0;
                long clockSeconds = 0;
                bool doMeasurement = true;
                bool fullAcq = true;
                // Per analyte, the reference gain per channel after any change below; filled only
                // in normal runs.
                Dictionary<string, List<int>> originalGain = new Dictionary<string, List<int>>();
                // For each channel the reference gain is set to the smallest of the 6 stored
                // gains. Example: gains 5, 3, 4, 6, 3, 7 give 3.
                if (!MeasureData.Calibration)
                {
                    foreach (string AnalyteName in AnalytesToMeasure)
                    {
                        List<int> bufferGain = new List<int>();
                        originalGain.Add(AnalyteName, bufferGain);
                        for (int Ch = 0; Ch < ControllerEO.NumChannelsPerAnalyte; Ch++)
                        {
                            // The current board gain is read first, so SetReferenceGain runs only
                            // when the minimum differs from it.
                            originalGain[AnalyteName].Add(ControllerEO.GetReferenceGain(Board, ControllerEO.MapChannelOnBoard(AnalyteName, Ch)));
                            List<int> temporarySet = new List<int>();
                            int well = 0;
                            for (; well < MaxAcq; well++)
                            {
                                // GainValues is read as [channel][acquisition]; the loop variable
                                // is named well but steps through the six acquisitions.
                                int bufferGainData = (CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[AnalyteName].GainValues[Ch][well];
                                temporarySet.Add(bufferGainData);
                            }
                            int calcGain = temporarySet.Min();
                            if (calcGain != originalGain[AnalyteName][Ch])
                            {
                                // When this runs, well equals MaxAcq (6) after the loop, and that
                                // value goes to MapChannelOnBoard as its third argument.
                                ControllerEO.SetReferenceGain(Board, ControllerEO.MapChannelOnBoard(AnalyteName, Ch, well), calcGain, false);
                                originalGain[AnalyteName][Ch] = calcGain;
                            }
                            if (CreateCalibrationDebugFile)
                            {
                                TraceHelper.WriteInfo("Measure; Setting Gain For " + AnalyteName + " Channel " + Ch.ToString() + " gain: " + originalGain[AnalyteName][Ch].ToString());
                            }
                        }
                    }
                }
                //
                while (doMeasurement)
                {
                    // Checked once per tick before any LED is lit; MonitoringError picks the
                    // message for codes 1–3.
                    if (MonitorInstrument(true))
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; MonitorInstrument return true");
                        String Reason = "Unknown error";
                        // MonitoringError values other than 1, 2 and 3 keep the Unknown error
                        // text.
                        switch (MonitoringError)
                        {
                            case 1:
                                Reason = "Communication lost with instrument.";
                                break;
                            case 2:
                                Reason = "Assay was canceled.";
                                break;
                            case 3:
                                Reason = "Motor error during measure.";
                                break;
                        }
                        // The tick being built is not added, and the catch at the end publishes
                        // the error again before rethrowing.
                        throw new XFEApplicationException(Reason, XFEApplicationExceptionType.XFEExceptionMeasureFailed);
                    }
                    // Door and cover are checked once here per tick and again before each
                    // acquisition below.
                    if (ControllerMonitoring.DoorStatus)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; was open");
                        throw new XFEApplicationException("Door is open.", XFEApplicationExceptionType.XFEExceptionMeasureFailed);
                    }
                    if ((ControllerMonitoring as ControllerMonitoringXFe_24).CoverStatus)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Cover was open");
                        throw new XFEApplicationException("Cover is open.",
                            XFEApplicationExceptionType.XFEExceptionMeasureFailed);
                    }

                    // A new tick each pass; its OFF arrays share the array references of the
                    // baseline tick, so no copy is made.
                    CXFE_PlateTickData PlateTickData = new CXFE_PlateTickData(24, AnalytesToMeasure);
                    // Tray and environment temperatures are read once per tick and copied into
                    // each analyte's tick data.
                    PlateTickData.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
                    PlateTickData.EnvTemperature = ControllerTemperature.CurrentEnvTemperature;

                    foreach (string AnalyteName in AnalytesToMeasure)
                    {
                        if (MeasureData.Calibration || Calibration.GetCalibrationDone(AnalyteName))
                        {
                            CXFENewTickData ChannelTickData = new CXFENewTickData(AnalyteName, 24);
                            ChannelTickData.Temperature = PlateTickData.Temperature;
                            ChannelTickData.EnvTemperature = PlateTickData.EnvTemperature;
                            PlateTickData.SetTickData(ChannelTickData);
                            PlateTickData.GetTickData(AnalyteName).Reference_OFF = NewTickData.GetTickData(AnalyteName).Reference_OFF;
                            PlateTickData.GetTickData(AnalyteName).Emission_OFF = NewTickData.GetTickData(AnalyteName).Emission_OFF;
                        }
                    }
                    // clockSeconds is whole seconds since StartTime, truncated; it drives runs of
                    // 30 s or more and the countdown.
                    TimeSpan elapsed = DateTime.Now - StartTime;
                    clockSeconds = (long)elapsed.TotalSeconds;
                    // Calibration runs Duration iterations; a short run runs Duration seconds
                    // counted by ticks. Both test Duration − 1 before the counter is bumped, so
                    // one more tick follows the last true result: Duration 5 gives ticks 0–4.
                    if (MeasureData.Calibration) {
                        if ((iterations < (MeasureData.Duration - 1)))
                            doMeasurement = true;
                        else
                            doMeasurement = false;
                    }
                    else {
                        // Runs of 30 s or more stop on wall-clock time instead of a tick count.
                        if (MeasureData.Duration < 30) {
                            if ((seconds < (MeasureData.Duration - 1)))
                                doMeasurement = true;
                            else
                                doMeasurement = false;
                        }
                        else if (clockSeconds < MeasureData.Duration)
                            doMeasurement = true;
                        else
                            doMeasurement = false;
                    }
                    // Countdown shown as hh:mm:ss. Past the end the absolute value is shown.
                    // Example: 3725 s gives 01:02:05.
                    long rdelta = MeasureData.Duration - clockSeconds;
                    if (rdelta < 0)
                        rdelta = (rdelta * -1);
                    // Example: 3725 / 3600 gives 1 hour; (3725 − 3600) / 60 gives 2 minutes; 3725
                    // − 3720 gives 5 seconds.
                    long rhours = (rdelta / 3600);
                    long rminutes = ((rdelta - (rhours*3600)) / 60);
                    long rseconds = (rdelta - ((rhours*3600) + (rminutes*60)));
                    //
                    String Hours = "";
                    String Minutes = "";
                    String Seconds = "";
                    // Single digits get a leading zero; hours of 100 or more print all their
                    // digits.
                    if (rhours < 10)
                        Hours = "0" + rhours.ToString() + ":";
                    else
                        Hours = rhours.ToString() + ":";

                    if (rminutes < 10)
                        Minutes = "0"+ rminutes.ToString() + ":";
                    else
                        Minutes = rminutes.ToString() + ":";

                    if (rseconds < 10)
                        Seconds = "0" + rseconds.ToString();
                    else
                        Seconds = rseconds.ToString();
                    String progressSeconds = Hours + Minutes + Seconds;
                    // A Duration of exactly 30 shows no countdown here, although the start call
                    // above used countdown mode for it.
                    if (MeasureData.Duration > 30)
                        TheActionEngine.SetActionProgress(progressSeconds, "");
                    else
                        TheActionEngine.SetActionProgress("");                
                    //
                    if (MeasureData.Calibration) {
                        foreach (string AnalyteName in AnalytesToMeasure) {
                            PlateTickData.GetTickData(AnalyteName).LEDUsed.Clear();
                            // LEDUsed is filled from the stored calibration values, so it records
                            // what the board was set to by the previous tick's adjustment.
                            PlateTickData.GetTickData(AnalyteName).LEDUsed.AddRange(Calibration.GetCalibrationData(AnalyteName).LEDValues);
                        }
                    }
                    //
                    for (int wellIndex = 0; wellIndex < MaxAcq; wellIndex++)
                    {
                        foreach (string AnalyteName in AnalytesToMeasure)
                        {
                            DateTime acqStart = DateTime.Now;
                            // The tick time is the start of O2's first acquisition; a run without
                            // O2 leaves CreationTime unset.
                            if (wellIndex == 0 && AnalyteName == "O2")
                                PlateTickData.CreationTime = acqStart;
                            // Creation times are written even for analytes that are skipped below.
                            for (int ch = 0; ch < numAnalytes; ch++)
                                PlateTickData.GetTickData(AnalyteName).CreationTimes[ch * numAcqs + wellIndex] = acqStart;
                            if (MeasureData.Calibration || Calibration.GetCalibrationDone(AnalyteName)) {
                                if (ControllerMonitoring.DoorStatus) {
                                    ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Door was open");
                                    throw new XFEApplicationException("Door is open.", XFEApplicationExceptionType.XFEExceptionMeasureFailed);
                                }
                                if ((ControllerMonitoring as ControllerMonitoringXFe_24).CoverStatus) {
                                    ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Cover was open");
                                    throw new XFEApplicationException("Cover is open.",
                                        XFEApplicationExceptionType.XFEExceptionMeasureFailed);
                                }
                                // Turn LEDs ON
                                SetAcqLEDStatus(AnalyteName, wellIndex, true);
                                // Reset before each dwell; since nothing signals Wait, this always
                                // waits DwellTime milliseconds with the LEDs on.
                                Wait.Reset();
                                //
                                // measure...
                                Wait.WaitOne(MeasureData.DwellTime);
                                //
                                (ControllerEO as ControllerEOXFe_24).DoArgusADC(Board, ADCType.ADCTypeExtOff);
                                (ControllerEO as ControllerEOXFe_24).WaitWhileBoardBusy(Board);
                                (ControllerEO as ControllerEOXFe_24).GetADC(Board, ADCReferenceData);
                                (ControllerEO as ControllerEOXFe_24).DoArgusADC(Board, ADCType.ADCTypeExtOn);
                                (ControllerEO as ControllerEOXFe_24).WaitWhileBoardBusy(Board);
                                (ControllerEO as ControllerEOXFe_24).GetADC(Board, ADCEmissionData);
                                // outdata lists all 12 emission ADC values for the debug trace; it
                                // is built even when no trace is written.
                                String outdata = "";
                                for (int ij = 0; ij < 12; ij++)
                                {
                                    outdata = outdata + " " + ADCEmissionData[ij].ToString();
                                }
                                if (CreateCalibrationDebugFile && MeasureData.Calibration)
                                {
                                    TraceHelper.WriteInfo("Measure; Fine Autoled " + outdata);
                                }
                                for (int ch = 0; ch < numAnalytes; ch++)
                                {
                                    // Only this acquisition's four indexes are filled: wellIndex 2
                                    // fills 2, 8, 14 and 20.
                                    int ADCIndex = ch * numAcqs + wellIndex;
                                    int Channel = ControllerEO.MapChannelOnBoard(AnalyteName, ch);
                                    PlateTickData.GetTickData(AnalyteName).Reference_ON[ADCIndex] = (int)ADCReferenceData[Channel];
                                    PlateTickData.GetTickData(AnalyteName).Emission_ON[ADCIndex] = (int)ADCEmissionData[Channel];

                                    if (!MeasureData.Calibration) {
                                        Double Emission_ON = PlateTickData.GetTickData(AnalyteName).Emission_ON[ADCIndex];
                                        Double Emission_OFF = PlateTickData.GetTickData(AnalyteName).Emission_OFF[ADCIndex];
                                        // The emission is scaled by the stored initial reference
                                        // delta over the current one, to allow for LED drift.
                                        // Example: delta 1000, stored 500, current 400 gives 1250.
                                        // A zero reference delta, or no calibration, leaves it
                                        // unscaled.
                                        Double RefDelta = PlateTickData.GetTickData(AnalyteName).ReferenceDelta(ADCIndex);
                                        if ((Calibration.GetCalibrationDone(AnalyteName)) && (RefDelta != 0)) {
                                            // IntialReferenceDeltaValues is read as
                                            // [channel][acquisition], like LedValues.
                                            Double tempValue = (CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[AnalyteName].IntialReferenceDeltaValues[ch][wellIndex];
                                            PlateTickData.GetTickData(AnalyteName).CorrectedEmission[ADCIndex] = ((Emission_ON - Emission_OFF) * (tempValue / RefDelta));
                                        }
                                        else
                                            PlateTickData.GetTickData(AnalyteName).CorrectedEmission[ADCIndex] = (Emission_ON - Emission_OFF);
                                    }
                                    //
                                }
                                // Turn LEDs OFF
                                SetAcqLEDStatus(AnalyteName, wellIndex, false);
                            }
                        }
                        //
                        if (MeasureData.Calibration)
                        {
                            // temporary readjust
                            foreach (string AnalyteName in AnalytesToMeasure)
                            {
                                for (int ch = 0; ch < numAnalytes; ch++)
                                {
                                    long LedValue;
                                    int ADCIndex = ch * numAcqs + wellIndex;
                                    // Wells already marked cqError keep their LED value.
                                    if (Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[ADCIndex] != CalibrationQuality.cqError)
                                    {
                                        // OldLedValue is the LED value used for this tick, read
                                        // before any change to the well.
                                        long OldLedValue = Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex];
                                        //
                                        LedValue = PlateTickData.GetTickData(AnalyteName).EmissionDelta(ADCIndex);
                                        // The search callback gets the raw emission and reference
                                        // readings of this tick; -1 and 1 are passed as they
                                        // stand.
                                        doCalibrationLEDSearch(AnalyteName, ADCIndex, OldLedValue, (long)PlateTickData.GetTickData(AnalyteName).Emission_ON[ADCIndex],
                                            (long)PlateTickData.GetTickData(AnalyteName).Reference_ON[ADCIndex], -1, 1);
                                        // Emissions records the emission delta, which is what
                                        // LedValue holds here.
                                        Calibration.GetCalibrationData(AnalyteName).Emissions[ADCIndex] = (int)LedValue;
                                        //
                                        long calibrationTarget = GetLEDTarget(AnalyteName);
                                        long Delta = LedValue - calibrationTarget;
                                        long refValue = PlateTickData.GetTickData(AnalyteName).ReferenceDelta(ADCIndex);
                                        // The reference delta is stored per well, and normal runs
                                        // scale emission by the assay's copy of it.
                                        Calibration.GetCalibrationData(AnalyteName).InitialReferenceDeltas[ADCIndex] = (int)refValue;
                                        // Percent off target. Example: emission 11000, target
                                        // 10000 gives 10%.
                                        Double prct = (Math.Abs((Double)Delta / (Double)GetLEDTarget(AnalyteName)) * 100);
                                        //
                                        int tempCount = (int)CurrentData.NumTicks;
                                        long prevLedValue = 0;
                                        IXFE_NewTickData previousTick = null;
                                        // With no tick in CurrentData yet there is no previous
                                        // tick, so prevLedValue stays 0 and prevDelta stays 0.
                                        if (tempCount > 0)
                                        {
                                            previousTick = CurrentData.RawData[tempCount - 1].GetTickData(AnalyteName);
                                            prevLedValue = previousTick.LEDUsed[ADCIndex];
                                        }
                                        //
                                        long ledValueToUse = OldLedValue;
                                        // ManualCalibration skips the automatic step: the LED
                                        // stays at OldLedValue and nothing is written to the
                                        // board.
                                        if (!MeasureData.ManualCalibration) {
                                            // --
                                            long prevDelta = 0;
                                            if (tempCount > 0) {
                                                prevDelta = previousTick.EmissionDelta(ADCIndex) - GetLEDTarget(AnalyteName);
                                            }
                                            // If the sign flipped with the same size since the
                                            // last tick, the step is halved to stop oscillation.
                                            if (prevDelta == -1 * Delta) {
                                                // The step is ten LED units per percent. Example:
                                                // target 10000, previous −200, now +200: 2% becomes
                                                // 1%, so the LED drops by 10 instead of 20.
                                                prct = prct / 2;
                                            }
                                            // ---
                                            if (Delta > 0)
                                                ledValueToUse = ledValueToUse - (long)(prct * 10);
                                            else if (Delta < 0)
                                                ledValueToUse = ledValueToUse + (long)(prct * 10);
                                            // A zero step still moves the LED by one unit, so
                                            // repeated ticks do not read the same setting.
                                            if (ledValueToUse == Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex])
                                                ledValueToUse++;
                                            // At or over the maximum, or below zero, the value
                                            // falls back to the larger (or smaller) of this tick's
                                            // and the last tick's LED value, or to the stored
                                            // value on the first tick.
                                            if (ledValueToUse >= CalibrationConfig.MaximumLED) {
                                                if (tempCount >= 1)
                                                    ledValueToUse = Math.Max(OldLedValue, prevLedValue);
                                                else
                                                    ledValueToUse = Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex];
                                            }
                                            if (ledValueToUse < 0) {
                                                if (tempCount >= 1)
                                                    ledValueToUse = Math.Min(OldLedValue, prevLedValue);
                                                else
                                                    ledValueToUse = Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex];
                                            }                                        
                                            // The new value is stored before the board is set, so
                                            // the next tick's LEDUsed records it.
                                            Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex] = (int)ledValueToUse;
                                            IXfePoint2D LED = ControllerEO.MapAnalyteOnBoard(AnalyteName, ch, wellIndex);
                                            ControllerEO.SetLEDValue(Board, LED.Row, LED.Column, ledValueToUse);
                                            doCalibrationFoundLED(AnalyteName, ADCIndex,
                                                                  Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex],
                                                                  Calibration.GetCalibrationData(AnalyteName).Emissions[ADCIndex],
                                                                  Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[ADCIndex],
                                                                  "Fine in Measure");
                                        }
                                        //
                                        if (CreateCalibrationDebugFile && MeasureData.Calibration)
                                        {
                                            TraceHelper.WriteInfo("Measure; Fine Autoled " + AnalyteName + " " + LedValue.ToString() + " " + Delta.ToString() 
                                                + " " + OldLedValue.ToString() + " " + ledValueToUse.ToString());
                                            // The OFF and ON values in this trace come from the
                                            // baseline tick, not from the current one.
                                            TraceHelper.WriteInfo("Measure; Fine Autoled " + AnalyteName + " " + NewTickData.GetTickData(AnalyteName).Emission_OFF[ADCIndex].ToString()
                                                + " " + NewTickData.GetTickData(AnalyteName).Emission_ON[ADCIndex].ToString());
                                        }
                                    }

                                }
                            }
                        }
                    } // for each well...
                    //
                    if (MeasureData.Calibration)
                        iterations++;
                    else
                        seconds++;
                    // Only the first tick is marked as a full acquisition.
                    CurrentData.AddTick(PlateTickData, fullAcq);
                    if (!MeasureData.Calibration) {
                        // Normal ticks go out with their data; calibration ticks send null, so
                        // only the copy added to CurrentData holds them.
                        doControllerNewTick(PlateTickData, fullAcq, false, VisibleMeasure);
                        if (fullAcq)
                            _LastMeasureIsValid = false;
                    }
                    else
                        doControllerNewTick(null, false, true, VisibleMeasure);
                    //
                    fullAcq = false;
                }
                //
                if (MeasureData.Calibration) {
                    // The final pass picks, per well, the tick whose emission delta came closest
                    // to the target and puts that tick's LED value back on the board.
                    foreach (string AnalyteName in AnalytesToMeasure) {
                        // Inside this branch the Calibration flag already makes this test true for
                        // every analyte.
                        if (MeasureData.Calibration || Calibration.GetCalibrationDone(AnalyteName)) {
                            for (int Ch = 0; Ch < numAnalytes; Ch++) {                                
                                for (int Wl = 0; Wl < numAcqs; Wl++) {
                                    int ADCIndex = Ch * numAcqs + Wl;
                                    // Wells already in cqError keep their values and are not
                                    // reported.
                                    if (Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[ADCIndex] != CalibrationQuality.cqError) {
                                        // Starting distance larger than any expected error, so the
                                        // first tick always wins.
                                        Double absDelta = 10000000;
                                        int position = 0;
                                        int tempCount = (int)CurrentData.NumTicks;
                                        // On ties the earliest tick wins, since only a strictly
                                        // smaller distance moves position.
                                        for (int tickIndex = 0; tickIndex < tempCount; tickIndex++) {
                                            IXFE_NewTickData tick = CurrentData.RawData[tickIndex].GetTickData(AnalyteName);
                                            if (Math.Abs((Double)tick.EmissionDelta(ADCIndex) - (Double)GetLEDTarget(AnalyteName)) < absDelta) {
                                                absDelta = Math.Abs((Double)tick.EmissionDelta(ADCIndex) - (Double)GetLEDTarget(AnalyteName));
                                                position = tickIndex;
                                            }
                                            if (CreateCalibrationDebugFile)
                                            {
                                                TraceHelper.WriteInfo("Measuer; Fine Autoled Final Measure " + AnalyteName + " (" + Ch.ToString() + ";" + Wl.ToString() + ") "
                                                    + tickIndex.ToString() + " " + Math.Abs((Double)tick.EmissionDelta(ADCIndex) - (Double)GetLEDTarget(AnalyteName)).ToString() + " "
                                                    + CurrentData.RawData[position].GetTickData(AnalyteName).LEDUsed[ADCIndex].ToString());
                                            }
                                        }
                                        // All three values come from the same chosen tick, so LED,
                                        // emission and reference delta stay consistent with each
                                        // other.
                                        Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex] = CurrentData.RawData[position].GetTickData(AnalyteName).LEDUsed[ADCIndex];
                                        Calibration.GetCalibrationData(AnalyteName).Emissions[ADCIndex] = CurrentData.RawData[position].GetTickData(AnalyteName).EmissionDelta(ADCIndex);
                                        Calibration.GetCalibrationData(AnalyteName).InitialReferenceDeltas[ADCIndex] = CurrentData.RawData[position].GetTickData(AnalyteName).ReferenceDelta(ADCIndex);
                                        IXfePoint2D LED = ControllerEO.MapAnalyteOnBoard(AnalyteName, Ch, Wl);
                                        ControllerEO.SetLEDValue(Board, LED.Row, LED.Column, Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex]);
                                        // Example: distance 300 with target 10000 gives 3%, which
                                        // is compared with FinalValidityPercentage.
                                        Double prct = Math.Abs((Double)absDelta / (Double)GetLEDTarget(AnalyteName) * 100);
                                        if (Math.Abs(prct) > CalibrationConfig.FinalValidityPercentage)
                                            Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[ADCIndex] = CalibrationQuality.cqError;
                                        if (CreateCalibrationDebugFile)
                                        {
                                            TraceHelper.WriteInfo("Measure; FINE CALIBRATION; LED FOUND Channel : " + AnalyteName
                                                + " LED = " + ADCIndex.ToString() + " LED= " + Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex].ToString()
                                                + " Emission = " + Calibration.GetCalibrationData(AnalyteName).Emissions[ADCIndex].ToString()
                                                + " Q = " + Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[ADCIndex].ToString() +
                                                " PRCT: " + prct.ToString() + " threshold: " + CalibrationConfig.ValidityPercentage.ToString());
                                        }
                                        doCalibrationFoundLED(AnalyteName, ADCIndex,
                                                              Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex],
                                                              Calibration.GetCalibrationData(AnalyteName).Emissions[ADCIndex],
                                                              Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[ADCIndex],
                                                              "Fine in Measure");
                                    }
                                }
                            }
                            // Marked done for every measured analyte, even when some wells ended
                            // in cqError.
                            Calibration.GetCalibrationData(AnalyteName).LEDCalibrationDone = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Exception Caught. Ending Assay  {0} {1}", 
                  e.Message, e.InnerException);
                // throw e resets the stack trace to this line.
                throw e;
            }
            // Reached only after a full run; every failure leaves through the rethrow.
            return false;
        }

        /// <summary>
        /// Calibration variant of Measure. It fits emission against LED value per well (two-point
        /// or linear fit) and can stop early once every well is within ValidityPercentage. Normal
        /// mode stops on the check at the top of each loop, without the extra tick that Measure
        /// runs. Always returns false.
        /// </summary>
        public override bool Measure2(MeasureInfo MeasureData)
        {
            // True only for the first pass: the first calibration tick always runs before the
            // all-wells-passed check applies.
            bool UseNewCalibration = true;
            // Marks wells whose emission delta was over 64000 on their latest tick.
            Dictionary<string, List<bool>> clipping = null;
            // Records the rule that last set each well's LED: -1 none yet, -4 clipped, -2 stored
            // slope, -3 linear fit, -5 fixed 20-unit step.
            Dictionary<string, List<int>> conditionPass = null;
            //
            Dictionary<String, List<List<Int64>>> CVector = null;
            // CVector holds the LED values and BVector the emission deltas of each well's
            // unclipped ticks, in the same order, as the fit points.
            Dictionary<String, List<List<Int64>>> BVector = null;
            Dictionary<String, List<bool>> pass = null;
            // The last unclipped LED value per well, used as the fallback when a reading clips.
            Dictionary<String, List<Int64>> PassValues = null;
            //
            Dictionary<string, List<List<int>>> calibrationDeltas = null;
            // Per well, the lowest LED value that clipped; a later LED at or above it marks the
            // well cqError.
            Dictionary<string, List<Int64> > maximumEmissions = null;
            bool VisibleMeasure = MeasureData.VisibleMeasure;
            // The per-well search state exists only in calibration runs; in normal runs these
            // dictionaries stay null.
            if (MeasureData.Calibration) {
                clipping = new Dictionary<string, List<bool>>();
                conditionPass = new Dictionary<string, List<int>>();
                CVector = new Dictionary<String, List<List<Int64>>>();
                BVector = new Dictionary<String, List<List<Int64>>>();
                pass = new Dictionary<String, List<bool>>();
                PassValues = new Dictionary<String, List<Int64>>();
                calibrationDeltas = new Dictionary<string, List<List<int>>>();
                maximumEmissions = new Dictionary<string, List<long>>();
            }
            try {
                //
                TraceHelper.WriteInfo("Measure2; Single Board Multi analyte called");
                //
                ControllerEO.AllLEDOff("", false);
                //
                DateTime StartTime = DateTime.Now;
                EventWaitHandle Wait = new EventWaitHandle(false, EventResetMode.ManualReset);
                
                Int64[] ADCReferenceData = new Int64[12];
                Int64[] ADCEmissionData = new Int64[12];
                int numAnalytes = 4;
                int numAcqs = 6;
                int MaxAcq = numAcqs;
                // build list of analytes to measure, filtering out those where the board is unknown
                List<string> AnalytesToMeasure = new List<string>();
                foreach (string Analyte in MeasureData.AnalytesToMeasure)
                {
                    if (ControllerEO.MapBoard(Analyte) != BoardAddress.None)
                    {
                        AnalytesToMeasure.Add(Analyte);
                    }
                }

                // TickData plays the baseline role that NewTickData has in Measure.
                CXFE_PlateTickData TickData = new CXFE_PlateTickData(24, AnalytesToMeasure);
                int numAnalytesToMeasure = AnalytesToMeasure.Count;
                //
                ActionEngine TheActionEngine = new ActionEngine("Measure", ControllerMonitoring, ControllerLCD);
                if (MeasureData.Calibration)
                    TheActionEngine.StartActionProgressMode("Calib. Meas.", (numAnalytesToMeasure * (int)MeasureData.Duration));
                else if (MeasureData.Duration < 30)
                    TheActionEngine.StartActionProgressMode("Measuring", (numAnalytesToMeasure * (int)MeasureData.Duration));
                else
                    TheActionEngine.StartActionProgressMode("Measuring", 0);
                //
                foreach (string AnalyteName in AnalytesToMeasure)
                {
                    if (MeasureData.Calibration || Calibration.GetCalibrationDone(AnalyteName)) {
                        CXFENewTickData ChannelTickData = new CXFENewTickData(AnalyteName, 24);
                        TickData.SetTickData(ChannelTickData);
                    }
                }
                // ------
                BoardAddress Board = BoardAddress.One;
                (ControllerEO as ControllerEOXFe_24).DoArgusADC(Board, ADCType.ADCTypeExtOff);
                (ControllerEO as ControllerEOXFe_24).WaitWhileBoardBusy(Board);
                (ControllerEO as ControllerEOXFe_24).GetADC(Board, ADCReferenceData);
                (ControllerEO as ControllerEOXFe_24).DoArgusADC(Board, ADCType.ADCTypeExtOn);
                (ControllerEO as ControllerEOXFe_24).WaitWhileBoardBusy(Board);
                (ControllerEO as ControllerEOXFe_24).GetADC(Board, ADCEmissionData);
                foreach (string AnalyteName in AnalytesToMeasure)
                {
                    if (MeasureData.Calibration || Calibration.GetCalibrationDone(AnalyteName))
                    {
                        for (int Ch = 0; Ch < numAnalytes; Ch++) {
                            for (int Acq = 0; Acq < numAcqs; Acq++) {
                                int ADCIndex = Ch * numAcqs + Acq;
                                int Channel = ControllerEO.MapChannelOnBoard(AnalyteName, Ch);
                                TickData.GetTickData(AnalyteName).Reference_OFF[ADCIndex] = (int)ADCReferenceData[Channel];
                                TickData.GetTickData(AnalyteName).Emission_OFF[ADCIndex] = (int)ADCEmissionData[Channel];

                            }
                        }
                        if (!MeasureData.Calibration)
                        {
                            for (int Ch = 0; Ch < numAnalytes; Ch++)
                            {
                                for (int Acq = 0; Acq < numAcqs; Acq++)
                                {
                                    Int64 TestPoint = ((CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[AnalyteName].LedValues[Ch][Acq]);
                                    IXfePoint2D LED = ControllerEO.MapAnalyteOnBoard(AnalyteName, Ch, Acq);
                                    ControllerEO.SetLEDValue(Board, LED.Row, LED.Column, TestPoint);
                                }
                            }
                        }
                        else if (MeasureData.Calibration)
                        {
                            // One list per analyte with one entry per well; NumWellsPerAnalyte
                            // must be at least 24, since ADCIndex reaches 23 in the lookups below.
                            List<bool>clippingInfo = new List<bool>();
                            List<int> conPass = new List<int>();
                            List<bool> passed = new List<bool>();
                            List<Int64> passValuesAt = new List<Int64>();
                            List<Int64> maxEmissions = new List<Int64>();
                            // One entry per well. The starting pass value of 350 matches the lower
                            // LED limit used below, and the maximum emission starts above
                            // MaximumLED so no well is capped at first.
                            for (int well = 0; well < ControllerEO.NumWellsPerAnalyte; well++)
                            {
                                clippingInfo.Add(false);
                                // -1 marks a well no rule has adjusted yet.
                                conPass.Add(-1);
                                passed.Add(false);
                                // Each well starts with 350 as its fallback LED value until an
                                // unclipped reading replaces it.
                                passValuesAt.Add(350);
                                maxEmissions.Add(CalibrationConfig.MaximumLED + 10);
                            }
                            maximumEmissions.Add(AnalyteName, maxEmissions);
                            clipping.Add(AnalyteName, clippingInfo);
                            conditionPass.Add(AnalyteName, conPass);
                            pass.Add(AnalyteName, passed);
                            PassValues.Add(AnalyteName, passValuesAt);
                            List<List<Int64>> cv = new List<List<Int64>>();
                            CVector.Add(AnalyteName, cv);
                            List<List<Int64>> bv = new List<List<Int64>>();
                            BVector.Add(AnalyteName, bv);
                            List<List<int>> calibrationPoints = new List<List<int>>();
                            calibrationDeltas.Add(AnalyteName, calibrationPoints);
                            for (int well = 0; well < ControllerEO.NumWellsPerAnalyte; well++)
                            {
                                List<Int64> Cvec = new List<Int64>();
                                List<Int64> Bvec = new List<Int64>();
                                List<int> CalibrationPointDelta = new List<int>();
                                CVector[AnalyteName].Add(Cvec);
                                BVector[AnalyteName].Add(Bvec);
                                calibrationDeltas[AnalyteName].Add(CalibrationPointDelta);
                            }
                        }
                    }
                } // for each analyte...
                long iterations = 0;
                long seconds = 0;
                long clockSeconds = 0;
                bool doMeasurement = true;
                bool fullAcq = true;
                Dictionary<string, List<int>> originalGain = new Dictionary<string, List<int>>();
                if (!MeasureData.Calibration)
                {
                    foreach (string AnalyteName in AnalytesToMeasure)
                    {
                        List<int> bufferGain = new List<int>();
                        originalGain.Add(AnalyteName, bufferGain);
                        for (int Ch = 0; Ch < ControllerEO.NumChannelsPerAnalyte; Ch++)
                        {
                            originalGain[AnalyteName].Add(ControllerEO.GetReferenceGain(Board, ControllerEO.MapChannelOnBoard(AnalyteName, Ch)));
                            List<int> temporarySet = new List<int>();
                            int well = 0;
                            for (; well < MaxAcq; well++)
                            {
                                int bufferGainData = (CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[AnalyteName].GainValues[Ch][well];
                                temporarySet.Add(bufferGainData);
                            }
                            int calcGain = temporarySet.Min();
                            if (calcGain != originalGain[AnalyteName][Ch])
                            {
                                ControllerEO.SetReferenceGain(Board, ControllerEO.MapChannelOnBoard(AnalyteName, Ch, well), calcGain, false);
                                originalGain[AnalyteName][Ch] = calcGain;
                            }
                            if (CreateCalibrationDebugFile)
                            {
                                TraceHelper.WriteInfo("Measure2; Setting Gain For " + AnalyteName + " Channel " + Ch.ToString() + " gain: " + originalGain[AnalyteName][Ch].ToString());
                            }
                        }
                    }
                }
                while (doMeasurement)
                {
                    if (MonitorInstrument(true))
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; MonitorInstrument return true");
                        String Reason = "Unknown error";
                        switch (MonitoringError)
                        {
                            case 1:
                                Reason = "Communication lost with instrument.";
                                break;
                            case 2:
                                Reason = "Assay was canceled.";
                                break;
                            case 3:
                                Reason = "Motor error during measure.";
                                break;
                        }
                        throw new XFEApplicationException(Reason, XFEApplicationExceptionType.XFEExceptionMeasureFailed);
                    }
                    if (ControllerMonitoring.DoorStatus)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; was open");
                        throw new XFEApplicationException("Door is open.", XFEApplicationExceptionType.XFEExceptionMeasureFailed);
                    }
                    if ((ControllerMonitoring as ControllerMonitoringXFe_24).CoverStatus)
                    {
                        ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Cover was open");
                        throw new XFEApplicationException("Cover is open.",
                            XFEApplicationExceptionType.XFEExceptionMeasureFailed);
                    }

                    CXFE_PlateTickData PlateTickData = new CXFE_PlateTickData(24, AnalytesToMeasure);
                    PlateTickData.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
                    PlateTickData.EnvTemperature = ControllerTemperature.CurrentEnvTemperature;
                    // Unlike Measure, the tick time is taken once before any acquisition, and
                    // CreationTimes are not filled.
                    PlateTickData.CreationTime = DateTime.Now;

                    foreach (string AnalyteName in AnalytesToMeasure)
                    {
                        if (MeasureData.Calibration || Calibration.GetCalibrationDone(AnalyteName))
                        {
                            CXFENewTickData ChannelTickData = new CXFENewTickData(AnalyteName, 24);
                            ChannelTickData.Temperature = PlateTickData.Temperature;
                            ChannelTickData.EnvTemperature = PlateTickData.EnvTemperature;
                            PlateTickData.SetTickData(ChannelTickData);
                            PlateTickData.GetTickData(AnalyteName).Reference_OFF = TickData.GetTickData(AnalyteName).Reference_OFF;
                            PlateTickData.GetTickData(AnalyteName).Emission_OFF = TickData.GetTickData(AnalyteName).Emission_OFF;
                        }
                    }
                    TimeSpan elapsed = DateTime.Now - StartTime;
                    clockSeconds = (long)elapsed.TotalSeconds;
                    if (MeasureData.Calibration)
                    {
                        // From the second pass on, calibration stops early when every well has
                        // passed. It always stops after Duration iterations.
                        doMeasurement = true;
                        if (!UseNewCalibration) {
                            doMeasurement = false;
                            // Example: one failing well of one analyte keeps the loop going; the
                            // break leaves only the inner well loop.
                            foreach (string AnalyteName in AnalytesToMeasure)
                            {
                                for (int well = 0; well < ControllerEO.NumWellsPerAnalyte; well++)
                                {
                                    if (!pass[AnalyteName][well])
                                    {
                                        doMeasurement = true;
                                        break;
                                    }
                                }
                            }
                        }
                        UseNewCalibration = false;
                        // Example: Duration 3 runs ticks with iterations 0, 1 and 2; the check on
                        // the fourth pass sees 3 and stops.
                        if (iterations >= MeasureData.Duration)
                            doMeasurement = false;
                    }
                    else
                    {
                        if (MeasureData.Duration < 30)
                        {
                            // The count test uses Duration itself, not Duration − 1 as Measure
                            // does, because the stop is checked before the tick.
                            if (seconds < MeasureData.Duration)
                                doMeasurement = true;
                            else
                                doMeasurement = false;
                        }
                        else if (clockSeconds < MeasureData.Duration)
                            doMeasurement = true;
                        else
                            doMeasurement = false;
                    }
                    // Stopping before any LED is lit means a normal run of Duration < 30 makes
                    // exactly Duration ticks.
                    if (!doMeasurement)
                        break;

                    long rdelta = MeasureData.Duration - clockSeconds;
                    if (rdelta < 0)
                        rdelta = (rdelta * -1);
                    long rhours = (rdelta / 3600);
                    long rminutes = ((rdelta - (rhours*3600)) / 60);
                    long rseconds = (rdelta - ((rhours*3600) + (rminutes*60)));
                    //
                    String Hours = "";
                    String Minutes = "";
                    String Seconds = "";
                    if (rhours < 10)
                        Hours = "0" + rhours.ToString() + ":";
                    else
                        Hours = rhours.ToString() + ":";

                    if (rminutes < 10)
                        Minutes = "0"+ rminutes.ToString() + ":";
                    else
                        Minutes = rminutes.ToString() + ":";

                    if (rseconds < 10)
                        Seconds = "0" + rseconds.ToString();
                    else
                        Seconds = rseconds.ToString();
                    String progressSeconds = Hours + Minutes + Seconds;
                    if (MeasureData.Duration > 30)
                        TheActionEngine.SetActionProgress(progressSeconds, "");
                    else
                        TheActionEngine.SetActionProgress("");                
                    //
                    if (MeasureData.Calibration)
                    {
                        foreach (string AnalyteName in AnalytesToMeasure)
                        {
                            // Syncing local LED values and calibration.
                            for (int Ch = 0; Ch < numAnalytes; Ch++)
                            {
                                for (int Wl = 0; Wl < numAcqs; Wl++)
                                {
                                    int ADCIndex = Ch * numAcqs + Wl;
                                    // Before each calibration tick the LED values are read back
                                    // from the board, so the stored calibration matches what is
                                    // lit.
                                    IXfePoint2D LED = ControllerEO.MapAnalyteOnBoard(AnalyteName, Ch, Wl);
                                    Int64 LEDValue = ControllerEO.GetLEDValue(Board, LED.Row, LED.Column);
                                    Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex] = (int)LEDValue;
                                }
                            }
                            // ///
                            PlateTickData.GetTickData(AnalyteName).LEDUsed.Clear();
                            PlateTickData.GetTickData(AnalyteName).LEDUsed.AddRange(Calibration.GetCalibrationData(AnalyteName).LEDValues);
                        }
                    }
                    //
                    for (int wellIndex = 0; wellIndex < MaxAcq; wellIndex++)
                    {
                        // The foreach has no braces: the if and its block are its only body.
                        foreach (string AnalyteName in AnalytesToMeasure)
                            if (MeasureData.Calibration || Calibration.GetCalibrationDone(AnalyteName)) {
                                if (ControllerMonitoring.DoorStatus) {
                                    ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Door was open");
                                    throw new XFEApplicationException("Door is open.", XFEApplicationExceptionType.XFEExceptionMeasureFailed);
                                }
                                if ((ControllerMonitoring as ControllerMonitoringXFe_24).CoverStatus) {
                                    ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Cover was open");
                                    throw new XFEApplicationException("Cover is open.",
                                        XFEApplicationExceptionType.XFEExceptionMeasureFailed);
                                }
                                // Turn LEDs ON
                                SetAcqLEDStatus(AnalyteName, wellIndex, true);
                                Wait.Reset();
                                //
                                // measure...
                                Wait.WaitOne(MeasureData.DwellTime);
                                //
                                (ControllerEO as ControllerEOXFe_24).DoArgusADC(Board, ADCType.ADCTypeExtOff);
                                (ControllerEO as ControllerEOXFe_24).WaitWhileBoardBusy(Board);
                                (ControllerEO as ControllerEOXFe_24).GetADC(Board, ADCReferenceData);
                                (ControllerEO as ControllerEOXFe_24).DoArgusADC(Board, ADCType.ADCTypeExtOn);
                                (ControllerEO as ControllerEOXFe_24).WaitWhileBoardBusy(Board);
                                (ControllerEO as ControllerEOXFe_24).GetADC(Board, ADCEmissionData);
                                String outdata = "";
                                for (int ij = 0; ij < 12; ij++)
                                {
                                    outdata = outdata + " " + ADCEmissionData[ij].ToString();
                                }
                                if (CreateCalibrationDebugFile && MeasureData.Calibration)
                                {
                                    TraceHelper.WriteInfo("Measure2; Fine Autoled " + outdata);
                                }
                                for (int ch = 0; ch < numAnalytes; ch++)
                                {
                                    int ADCIndex = ch * numAcqs + wellIndex;
                                    int Channel = ControllerEO.MapChannelOnBoard(AnalyteName, ch);
                                    PlateTickData.GetTickData(AnalyteName).Reference_ON[ADCIndex] = (int)ADCReferenceData[Channel];
                                    PlateTickData.GetTickData(AnalyteName).Emission_ON[ADCIndex] = (int)ADCEmissionData[Channel];

                                    if (!MeasureData.Calibration) {
                                        Double Emission_ON = PlateTickData.GetTickData(AnalyteName).Emission_ON[ADCIndex];
                                        Double Emission_OFF = PlateTickData.GetTickData(AnalyteName).Emission_OFF[ADCIndex];
                                        Double RefDelta = PlateTickData.GetTickData(AnalyteName).ReferenceDelta(ADCIndex);
                                        if ((Calibration.GetCalibrationDone(AnalyteName)) && (RefDelta != 0)) {
                                            Double tempValue = (CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[AnalyteName].IntialReferenceDeltaValues[ch][wellIndex];
                                            PlateTickData.GetTickData(AnalyteName).CorrectedEmission[ADCIndex] = ((Emission_ON - Emission_OFF) * (tempValue / RefDelta));
                                        }
                                        else
                                            PlateTickData.GetTickData(AnalyteName).CorrectedEmission[ADCIndex] = (Emission_ON - Emission_OFF);
                                    }
                                    //
                                }
                                // Turn LEDs OFF
                                SetAcqLEDStatus(AnalyteName, wellIndex, false);
                            }
                        //
                        if (MeasureData.Calibration)
                        {
                            // temporary readjust
                            foreach (string AnalyteName in AnalytesToMeasure)
                            {
                                for (int ch = 0; ch < numAnalytes; ch++)
                                {
                                    int ADCIndex = ch * numAcqs + wellIndex;
                                    if (Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[ADCIndex] != CalibrationQuality.cqError) {
                                        // OldLedValue is the board value read back at the start of
                                        // this tick.
                                        Int64 OldLedValue = Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex];
                                        // Here LedValue holds the emission delta, not an LED
                                        // setting.
                                        Int64 LedValue = PlateTickData.GetTickData(AnalyteName).EmissionDelta(ADCIndex);
                                        // Unlike Measure, the search callback gets the emission
                                        // delta instead of the raw emission.
                                        doCalibrationLEDSearch(AnalyteName, ADCIndex, OldLedValue, LedValue,
                                                    (Int64)PlateTickData.GetTickData(AnalyteName).Reference_ON[ADCIndex], -1, 1);
                                        Calibration.GetCalibrationData(AnalyteName).Emissions[ADCIndex] = (int)LedValue;
                                        Int64 calibrationTarget = GetLEDTarget(AnalyteName);
                                        Int64 Delta = LedValue - calibrationTarget;
                                        //
                                        Int64 refValue = PlateTickData.GetTickData(AnalyteName).ReferenceDelta(ADCIndex);
                                        Calibration.GetCalibrationData(AnalyteName).InitialReferenceDeltas[ADCIndex] = (int)refValue;
                                        Double prct = (Math.Abs((Double)Delta / (Double)GetLEDTarget(AnalyteName)) * 100);
                                        // Over 64000 is treated as a clipped ADC. Clipped points
                                        // stay out of the fit, and the last unclipped LED value is
                                        // kept as the fallback.
                                        if (LedValue > 64000)
                                        {
                                            // Clipped readings leave PassValues and the fit points
                                            // untouched, so the fallback stays the last good LED.
                                            clipping[AnalyteName][ADCIndex] = true;
                                        }
                                        else
                                        {
                                            clipping[AnalyteName][ADCIndex] = false;
                                            PassValues[AnalyteName][ADCIndex] = OldLedValue;
                                            CVector[AnalyteName][ADCIndex].Add(OldLedValue);
                                            BVector[AnalyteName][ADCIndex].Add(LedValue);
                                        }

                                        // A well passes when within ValidityPercentage, or when it
                                        // is already cqError, so error wells never hold up the
                                        // early stop.
                                        if (Math.Abs(prct) <= CalibrationConfig.ValidityPercentage || 
                                            (Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[ADCIndex] == CalibrationQuality.cqError)) // Using Calibration Error
                                        {
                                            pass[AnalyteName][ADCIndex] = true;
                                        }
                                        else
                                            pass[AnalyteName][ADCIndex] = false;
                                        if (!MeasureData.ManualCalibration) {
                                            Int64 ledValueToUse = OldLedValue;
                                            if (clipping[AnalyteName][ADCIndex])
                                            {
                                                // Example: clips at 1200 and then at 1100 leave the
                                                // cap at 1100.
                                                if (OldLedValue < maximumEmissions[AnalyteName][ADCIndex])
                                                {
                                                    maximumEmissions[AnalyteName][ADCIndex] = OldLedValue;
                                                }
                                                conditionPass[AnalyteName][ADCIndex] = -4;
                                                // Clipped: the LED moves halfway back to the last
                                                // unclipped value. Example: last good 800, now 1200
                                                // gives 1000. The clipping LED value becomes the cap
                                                // for this well.
                                                ledValueToUse = (Int64)(PassValues[AnalyteName][ADCIndex] + ((OldLedValue - PassValues[AnalyteName][ADCIndex]) / 2));
                                            }
                                            else if (CVector[AnalyteName][ADCIndex].Count < 2)
                                            {
                                                // Fewer than two fit points: the stored slope and
                                                // slope offset predict the LED for the target; a
                                                // slope within 0.001 of zero leaves the LED as it
                                                // was.
                                                conditionPass[AnalyteName][ADCIndex] = -2;
                                                // checks the condition when slope = 0
                                                if (Math.Abs(Calibration.GetCalibrationData(AnalyteName).Slopes[ADCIndex] - 0.000) > 0.001)
                                                {
                                                    // Example: target 10000, offset 2000, slope 8 gives
                                                    // (10000 − 2000) / 8 = 1000.
                                                    ledValueToUse = (Int64)((calibrationTarget - Calibration.GetCalibrationData(AnalyteName).SlopeOffsets[ADCIndex]) / Calibration.GetCalibrationData(AnalyteName).Slopes[ADCIndex]);
                                                    // If the prediction equals the current LED, the step
                                                    // comes from this reading instead: (target −
                                                    // emission) / slope added to the current value.
                                                    if(ledValueToUse == OldLedValue)
                                                        ledValueToUse = (Int64)((calibrationTarget - LedValue) / Calibration.GetCalibrationData(AnalyteName).Slopes[ADCIndex] + OldLedValue);
                                                }

                                            }
                                            else
                                            {
                                                conditionPass[AnalyteName][ADCIndex] = -3;
                                                Double slope = 0.00;
                                                Double slopeOffset = 0.00;
                                                // Two or more points: a linear fit through the
                                                // stored LED and emission pairs is solved for the
                                                // target. If the fit fails, the stored slope is
                                                // used.
                                                if (ControllerBase.AutoLEDCalibrationEngine.DoLinearFit(CVector[AnalyteName][ADCIndex], BVector[AnalyteName][ADCIndex], calibrationDeltas[AnalyteName][ADCIndex], ref slope, ref slopeOffset, (Double)calibrationTarget, true))
                                                {
                                                    // A zero fitted slope keeps the current LED, since
                                                    // the target cannot be solved for.
                                                    if (slope != 0)
                                                        ledValueToUse = (Int64)((calibrationTarget - slopeOffset) / slope);
                                                    else
                                                        ledValueToUse = OldLedValue;
                                                }
                                                else
                                                    ledValueToUse = (Int64)((calibrationTarget - Calibration.GetCalibrationData(AnalyteName).SlopeOffsets[ADCIndex]) / Calibration.GetCalibrationData(AnalyteName).Slopes[ADCIndex]);
                                            }
                                            // Check Maximum Value
                                            if (ledValueToUse > CalibrationConfig.MaximumLED || ledValueToUse <= 350)
                                                ledValueToUse = CalibrationConfig.MaximumLED;
                                            // A stuck value with fewer than two points moves 20
                                            // units toward the target.
                                            if (ledValueToUse == OldLedValue && ledValueToUse != CalibrationConfig.MaximumLED)
                                            {
                                                // Example: a current 900 with emission below target
                                                // gives 920; above target it gives 880.
                                                if (CVector[AnalyteName][ADCIndex].Count < 2)
                                                {
                                                    conditionPass[AnalyteName][ADCIndex] = -5;
                                                    if (LedValue < calibrationTarget)
                                                    {
                                                        ledValueToUse = ledValueToUse + 20;
                                                    }
                                                    else
                                                        ledValueToUse = ledValueToUse - 20;
                                                }
                                            }

                                            // Reaching the clip cap marks the well as an error; it
                                            // is then skipped in later ticks.
                                            if ((ledValueToUse >= maximumEmissions[AnalyteName][ADCIndex]))
                                            {
                                               Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[ADCIndex] = CalibrationQuality.cqError;
                                            }
                                            IXfePoint2D LED = ControllerEO.MapAnalyteOnBoard(AnalyteName, ch, wellIndex);
                                            // Only the board gets the new value; the calibration
                                            // record picks it up when the board is read back at
                                            // the start of the next tick.
                                            ControllerEO.SetLEDValue(Board, LED.Row, LED.Column, ledValueToUse);
                                            // The report carries the stored values, which still
                                            // hold this tick's LED rather than the one just set.
                                            doCalibrationFoundLED(AnalyteName, ADCIndex,
                                                                  Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex],
                                                                  Calibration.GetCalibrationData(AnalyteName).Emissions[ADCIndex],
                                                                  Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[ADCIndex],
                                                                  "Fine in Measure");
                                        }
                                        //
                                    }
                                }
                            }
                        }
                    } // for each well...
                    //
                    if (MeasureData.Calibration)
                        iterations++;
                    else
                        seconds++;
                    // Calibration ticks are added too, so the final pass below can choose among
                    // them.
                    CurrentData.AddTick(PlateTickData, fullAcq);
                    if (!MeasureData.Calibration) {
                        doControllerNewTick(PlateTickData, fullAcq, false, VisibleMeasure);
                        if (fullAcq)
                            _LastMeasureIsValid = false;
                    }
                    else
                        doControllerNewTick(null, false, true, VisibleMeasure);
                    // ///
                    fullAcq = false;
                }
                
                //
                if (MeasureData.Calibration) {
                    foreach (string AnalyteName in AnalytesToMeasure) {
                        if (MeasureData.Calibration || Calibration.GetCalibrationDone(AnalyteName)) {
                            for (int Ch = 0; Ch < numAnalytes; Ch++) {
                                for (int Wl = 0; Wl < numAcqs; Wl++) {
                                    int ADCIndex = Ch * numAcqs + Wl;
                                    // Wells marked cqError, including those that reached their
                                    // clip cap during the ticks, keep their last values.
                                    if (Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[ADCIndex] != CalibrationQuality.cqError) {
                                        double absDelta = 10000000;
                                        int position = 0;
                                        int tempCount = (int)CurrentData.NumTicks;
                                        for (int tickIndex = 0; tickIndex < tempCount; tickIndex++)
                                        {
                                            IXFE_NewTickData tick = CurrentData.RawData[tickIndex].GetTickData(AnalyteName);
                                            if (Math.Abs((double)tick.EmissionDelta(ADCIndex) - GetLEDTarget(AnalyteName)) < absDelta)
                                            {
                                                absDelta = Math.Abs((double)tick.EmissionDelta(ADCIndex) - GetLEDTarget(AnalyteName));
                                                position = tickIndex;
                                            }
                                            if (CreateCalibrationDebugFile)
                                            {
                                                TraceHelper.WriteInfo("Measure2; Fine Autoled Final Measure " + AnalyteName + " (" + Ch.ToString() + ";" + Wl.ToString() + ") "
                                                    + tickIndex.ToString() + " " + Math.Abs((double)tick.EmissionDelta(ADCIndex) - GetLEDTarget(AnalyteName)).ToString() + " "
                                                    + CurrentData.RawData[position].GetTickData(AnalyteName).LEDUsed[ADCIndex].ToString());
                                            }
                                        }
                                        Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex] = CurrentData.RawData[position].GetTickData(AnalyteName).LEDUsed[ADCIndex];
                                        Calibration.GetCalibrationData(AnalyteName).Emissions[ADCIndex] = CurrentData.RawData[position].GetTickData(AnalyteName).EmissionDelta(ADCIndex);
                                        Calibration.GetCalibrationData(AnalyteName).InitialReferenceDeltas[ADCIndex] = CurrentData.RawData[position].GetTickData(AnalyteName).ReferenceDelta(ADCIndex);
                                        IXfePoint2D LED = ControllerEO.MapAnalyteOnBoard(AnalyteName, Ch, Wl);
                                        ControllerEO.SetLEDValue(Board, LED.Row, LED.Column, Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex]);
                                        // The final check uses ValidityPercentage, not
                                        // FinalValidityPercentage as in Measure.
                                        Double prct = Math.Abs(absDelta / GetLEDTarget(AnalyteName) * 100);
                                        if (Math.Abs(prct) > CalibrationConfig.ValidityPercentage)
                                            Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[ADCIndex] = CalibrationQuality.cqError;
                                        if (CreateCalibrationDebugFile)
                                        {
                                            TraceHelper.WriteInfo("Measure2; FINE CALIBRATION; LED FOUND Channel : " + AnalyteName
                                                + " LED = " + ADCIndex.ToString() + " LED= " + Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex].ToString()
                                                + " Emission = " + Calibration.GetCalibrationData(AnalyteName).Emissions[ADCIndex].ToString()
                                                + " Q = " + Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[ADCIndex].ToString() +
                                                " PRCT: " + prct.ToString() + " threshold: " + CalibrationConfig.ValidityPercentage.ToString());
                                        }
                                        doCalibrationFoundLED(AnalyteName, ADCIndex,
                                            Calibration.GetCalibrationData(AnalyteName).LEDValues[ADCIndex],
                                            Calibration.GetCalibrationData(AnalyteName).Emissions[ADCIndex],
                                            Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[ADCIndex],
                                            "Fine in Measure2");
                                    }
                                }
                            }
                            Calibration.GetCalibrationData(AnalyteName).LEDCalibrationDone = true;
                        }
                    }
                }
            } catch(Exception e) {
                ControllerCommunication.PublishError("ControllerXFe_24.MeasureSingleBoard; Exception Caught. Ending Assay  {0} {1}", 
                  e.Message, e.InnerException);
                throw e;
            }
            // As in Measure, a normal end returns false and any failure leaves through the
            // rethrow.
            return false;
        }

        public override String GetDefaultPlateType()
        {
            // Fixed for every call; no state in this class changes it.
            return "R";
        }
		
        /// <summary>
        /// Shows an error prompt and blocks until the pause event is set, checking the instrument
        /// every 100 ms, then restores the status light. Retry and abort kinds turn it red, others
        /// yellow; the color parameter is ignored. If the action is ending, it returns before
        /// prompting.
        /// </summary>
        public override void RequestDisplayError(String Message, String Qualifier, ClientAttentionRequest Request, 
            LEDColor color = LEDColor.red)
        {
            // The reset must come before the prompt, or an earlier signal would end the wait at
            // once.
            ControllerBase.XFeControllerBase.requestPauseCompletedManualResetEvent.Reset();
            // Returning early leaves the pause event reset and the status light unchanged.
            if (EndCurrentAction)
                return;
            //
            LEDColor Current = LEDColor.green;
            // During a firmware load the light is left alone and the instrument is not checked.
            if (!ControllerLoader.LoadingFirmware) {
                //
                switch (Request) {
                    case ClientAttentionRequest.AbortRetryFail:
                    case ClientAttentionRequest.RetryFail:
                    case ClientAttentionRequest.RetryIgnore:
                    case ClientAttentionRequest.RetryIgnoreFail:
                    case ClientAttentionRequest.PleaseRetry:
                    case ClientAttentionRequest.GenericRetry:
                    case ClientAttentionRequest.TryAgain:
                    case ClientAttentionRequest.Abort:
                        // StatusLEDOn returns the colour that was on before, and that colour is
                        // put back after the wait.
                        Current = StatusLEDOn(LEDColor.red);
                        break;
                    default:
                        Current = StatusLEDOn(LEDColor.yellow);
                        break;
                }
            }
            // The message shown is Message and Qualifier joined by a space; Qualifier is also
            // passed on its own.
            doWaitForUserAction(Message + " " + Qualifier, false, Request, Qualifier);
            bool Pause = false;
            try {
                while (!Pause)
                {
                    // Unlike WaitForUserAction, this loop does not stop on EndCurrentAction; only
                    // the pause event ends it.
                    Pause = XFeControllerBase.requestPauseCompletedManualResetEvent.WaitOne(100);                    
                    if (!ControllerLoader.LoadingFirmware)
                        MonitorInstrument(false);
                }
                // A tray position left unknown after the prompt sends the tray home.
                if (!ControllerLoader.LoadingFirmware)
                    if (ControllerMotor.XMotorPosition == MotorPosition.XNone)
                        ControllerMotor.XMotorPosition = MotorPosition.XHomePosition;
                // During a firmware load Current stays green but is never applied.
                if (!ControllerLoader.LoadingFirmware)
                    StatusLEDOn(Current);
            }
            catch (Exception e)
            {
                ControllerCommunication.PublishError("ControllerXFe_24.RequestDisplayError; Exception Caught. Ending Assay  {0} {1}",
                  e.Message, e.InnerException);
                ExceptionHelper.HandleException(e);
            }
        }

        /*********************************************************************************************/
        // WaitForUserAction
        /*********************************************************************************************/
        public override void WaitForUserAction(String Message, bool Cancel, ClientAttentionRequest Type, 
            String Qualifier="", bool Wait=true)
        {
            // Cleared on every prompt so an earlier ignore does not apply to this one.
            IgnoreError = false;
            // The reset comes before the prompt is sent, so an answer that arrives right after it
            // is not lost.
            ControllerBase.XFeControllerBase.requestPauseCompletedManualResetEvent.Reset();
            doWaitForUserAction(Message, Cancel, Type, Qualifier);
            bool Pause = false;
            // With Wait false the light turns green only briefly: the previous colour is put back
            // at the end without any wait.
            LEDColor currentColor = LEDColor.green;
            if (!ControllerLoader.LoadingFirmware) {
                if (Wait == true)
                    currentColor = StatusLEDOn(LEDColor.yellow);
                else
                    currentColor = StatusLEDOn(LEDColor.green);
            }
            //
#region Encapsulate Wait Logic
            try {
                if (Wait == true)
                {
                    // Ends on the pause event or when the current action is ending; each 100 ms
                    // slice also runs MonitorInstrument unless firmware is loading.
                    while (!Pause && !EndCurrentAction)
                    {
                        Pause = XFeControllerBase.requestPauseCompletedManualResetEvent.WaitOne(100);
                        if (!ControllerLoader.LoadingFirmware)
                            MonitorInstrument(false);
                    }
                }
                //
                if (!ControllerLoader.LoadingFirmware)
                    if (ControllerMotor.XMotorPosition == MotorPosition.XNone)
                        ControllerMotor.XMotorPosition = MotorPosition.XHomePosition;
                //
                if (!ControllerLoader.LoadingFirmware)
                    StatusLEDOn(currentColor);
            }
            catch (Exception e)
            {
                ControllerCommunication.PublishError(
                    "ControllerXFe_24 Exception Caught in WaitForUserAction. Ending Assay  {0} {1}", e.Message,
                    e.InnerException);
                ExceptionHelper.HandleException(e);
            }
#endregion
        }
        
        //
        // Family Specific Methods
        public virtual bool LoadPowerSettings(bool forceEEPROMUpdate = false)
        {
            bool isUpdated = false;
            // UI Driven
            if (InstrumentConfigurationData.PowerSettings.amberLEDPower <= 0)
            {
                // Only amber is tested: a stored value of 0 or less means no settings yet, so all
                // three are set to 112 and reported as changed, while the monitoring object was
                // already built with 112.
                isUpdated = true;
                InstrumentConfigurationData.PowerSettings.amberLEDPower = (Byte)112;
                InstrumentConfigurationData.PowerSettings.blueLEDPower = (Byte)112;
                InstrumentConfigurationData.PowerSettings.redLEDPower = (Byte)112;
            }
            else
            {
                (ControllerMonitoring as ControllerMonitoringXFe_24).AmberLEDPower = InstrumentConfigurationData.PowerSettings.amberLEDPower;
                (ControllerMonitoring as ControllerMonitoringXFe_24).BlueLEDPower = InstrumentConfigurationData.PowerSettings.blueLEDPower;
                (ControllerMonitoring as ControllerMonitoringXFe_24).RedLEDPower = InstrumentConfigurationData.PowerSettings.redLEDPower;
            }
            // forceEEPROMUpdate is not read; a true result makes Connect save the configuration.
            return isUpdated;
        }

        /// <summary>
        /// Copies any LED power that differs from the hardware into the configuration and saves
        /// only if one changed. saveToEEPROM is unused.
        /// </summary>
        public virtual void SavePowerSettings(bool saveToEEPROM = true)
        {
            bool saveConfiguration = false;
            if (InstrumentConfigurationData.PowerSettings.amberLEDPower != (ControllerMonitoring as ControllerMonitoringXFe_24).AmberLEDPower)
            {
                InstrumentConfigurationData.PowerSettings.amberLEDPower = (ControllerMonitoring as ControllerMonitoringXFe_24).AmberLEDPower;
                saveConfiguration = true;
            }
            if (InstrumentConfigurationData.PowerSettings.blueLEDPower != (ControllerMonitoring as ControllerMonitoringXFe_24).BlueLEDPower)
            {
                InstrumentConfigurationData.PowerSettings.blueLEDPower = (ControllerMonitoring as ControllerMonitoringXFe_24).BlueLEDPower;
                saveConfiguration = true;
            }
            if (InstrumentConfigurationData.PowerSettings.redLEDPower != (ControllerMonitoring as ControllerMonitoringXFe_24).RedLEDPower)
            {
                InstrumentConfigurationData.PowerSettings.redLEDPower = (ControllerMonitoring as ControllerMonitoringXFe_24).RedLEDPower;
                saveConfiguration = true;
            }
            if (saveConfiguration)
                ConfigurationService.SaveInstrumentConfigurationData();
        }

        /*********************************************************************************************/
        // Descriptor
        //
        public override InstrumentDescriptor Descriptor
        {
            // Fixed for this class, whatever instrument type Connect receives.
            get { return (InstrumentDescriptor.XFe24); }
        }

        /*********************************************************************************************/
        // Simulation Mode
        /*********************************************************************************************/
        public override bool SimulationMode
        {
            // Always false, so in AfterConnect the clear-tray prompt depends only on
            // RunningFromUtility.
            get { return (false); }
        }

        /**************************************************************************/
        // Protocol Temperature
        /**************************************************************************/
        public override void RunTemperature(int CommandIndex, bool HeaterStatus, Double Target)
        {
            TraceHelper.WriteInfo("RunTemperature; RunTemperature was called");
            ActionEngine TheActionEngine = new ActionEngine("Temperature", ControllerMonitoring, ControllerLCD);
            TheActionEngine.StartActionProgressMode("Temperature", -1);
            // Make the call
            DateTime StartTime = DateTime.Now;
            // RunningTime is the time since ProtocolStartTime, sent with the protocol item status.
            TimeSpan RunningTime = StartTime - ProtocolStartTime;
            CControllerProtocolItemStatus Status = new CControllerProtocolItemStatus((int)ProtocolSubInstruction.Temperature,
                                                                                   RunningTime, StartTime, CommandIndex, "Temperature", 0, "");
            // The next-item event goes out before any heater change, and the completed event only
            // after all of them.
            doControllerNextProtocolItem(Status);
            //
            // Make sure the Temperature is Set
            //
            if (ControllerTemperature.CurrentTrayTargetTemperature != Target)
                ControllerTemperature.TrayHeaterSetTemperature = Target;
            // The monitoring info is updated so MonitorTemperatureRange keeps enforcing this
            // target and heater state on later calls.
            _TemperatureMonitoringInfo.TemperatureTarget = Target;
            _TemperatureMonitoringInfo.HeaterStatus = HeaterStatus;
            // Only the tray heater's state is compared, and both heaters are then switched to
            // HeaterStatus.
            if (ControllerTemperature.TrayHeaterStatus != HeaterStatus) {
                ControllerTemperature.TrayHeaterStatus = HeaterStatus;
                (ControllerTemperature as ControllerTemperatureXFe_24).EnvHeaterStatus = HeaterStatus;
            }
            doControllerProtocolItemCompleted(ProtocolSubInstruction.Temperature);
        }

        /****************************************************************************************************************/
        // Led
        /****************************************************************************************************************/
        public override void SetAcqLEDStatus(string AnalyteName, int Acq, bool Status)
        {
            if (!ControllerCommunication.Connected)
                throw new XFEApplicationException("No Connection (SetAcqLEDStatus)",
                    XFEApplicationExceptionType.XFEExceptionNoConnection);
            // Acq must be below 8, although only 6 acquisitions are used. Negative values are not
            // checked.
            if (Acq >= 8)
                throw new XFEApplicationException("Invalid Parameters (SetAcqLEDStatus)",
                    XFEApplicationExceptionType.XFEExceptionInvalidParameters);
            // Here the board comes from MapBoard for the analyte.
            BoardAddress Board = ControllerEO.MapBoard(AnalyteName);
            // Four channels per call: every LED of one acquisition slot of the analyte is switched
            // together.
            for (int ch = 0; ch < 4; ch++) {
                IXfePoint2D Index = ControllerEO.MapAnalyteOnBoard(AnalyteName, ch, Acq);
                ControllerEO.SetLEDStatus(Board, Index.Row, Index.Column, Status);
            }
        }

        /*********************************************************************************************/
        // FillO2DataModifier
        /*********************************************************************************************/
        public override bool FillO2DataModifier(ref O2DataModifiers o2DataModifiers)
        {
            // If the base fills the modifiers, its result stands and nothing is corrected here.
            if (base.FillO2DataModifier(ref o2DataModifiers))
                return true;

            // The correction uses the heater set point, not a measured temperature.
            Double sampleTemp = ControllerTemperature.TrayHeaterSetTemperature;
            // Ksv is corrected only away from 37 °C. Example: 30 °C gives Ksv × (63.4184 + 29.469)
            // / 100 ≈ 0.929 Ksv. At 37 the factor is about 1.0.
            if (sampleTemp != 37.0) {
                o2DataModifiers.CorrectedKsv = o2DataModifiers.Ksv * (63.4184 + 0.9823 * sampleTemp) / 100.0;
                // The flag goes with CorrectedKsv; at exactly 37 neither is set.
                o2DataModifiers.DoKsvTempCorrection = true;
            }
            // False is returned even after a correction; only the base's true result is passed up.
            return false;
        }

        /*********************************************************************************************/
        // FillpHDataModifier
        /*********************************************************************************************/
        public override void FillpHDataModifier(ref pHDataModifiers phDataModifiers)
        {
            // The base fills the modifiers first, and the temperature check below always follows
            // it.
            base.FillpHDataModifier(ref phDataModifiers);

            Double sampleTemp = ControllerTemperature.TrayHeaterSetTemperature;

            // pH gain factor: (0.6052 T + 76.0209)/100. At 37 it is about 0.9842; at 30 about
            // 0.9418.
            if (sampleTemp != 37.0) {
                phDataModifiers.TemperatureGainCorrection = (0.6052 * sampleTemp + 76.0209) / 100.0;
                phDataModifiers.DoTemperatureGainCorrection = true;
                // The corrected per-well gains are only logged here.
                for (int wellIndex = 0; wellIndex < ControllerEO.NumWellsPerAnalyte; wellIndex++) {
                    // One trace line per well, up to NumWellsPerAnalyte.
                    double corrected = CalculatepHWellGain(wellIndex);
                    TraceHelper.WriteInfo("FillpHDataModifier; pH Gain with temperature correction: Well = {0} Gain = {1}", wellIndex, corrected);
                }
            }
        }

        /*********************************************************************************************/
        // PrepareAcqArrays
        /*********************************************************************************************/
        public void PrepareAcqArrays()
        {
            TraceHelper.WriteInfo("PrepareAcqArrays; xfe 24");
            // Same 4 and 6 as Measure: four channels and six slots per analyte.
            int numAnalytes = 4;
            int numWells = 6;
            // The first pass disables every LED of each analyte for acquisitions 1 to 6; Wl + 1
            // makes the acquisition number start at 1.
            foreach (string AnalyteName in ControllerEO.GetAvailableAnalytes()) {
                BoardAddress Board = ControllerEO.MapBoard(AnalyteName);
                // Remove All
                for (int Wl = 0; Wl < numWells; Wl++) {
                    for (int Ch = 0; Ch < numAnalytes; Ch++) {
                        for (int Slot = 0; Slot < numWells; Slot++) {
                            IXfePoint2D Position = ControllerEO.MapAnalyteOnBoard(AnalyteName, Ch, Slot);
                            // Example: Wl 0 disables acquisition 1 for all 24 channel-slot LEDs of
                            // the analyte.
                            ControllerEO.EnableLEDForAcquisition(Board, Position.Row, Position.Column, Wl + 1, false);
                        }
                    }
                }
            }
            //
            foreach (string AnalyteName in ControllerEO.GetAvailableAnalytes()) {
                // The second pass enables all 24 LEDs of each analyte for acquisition 1 alone;
                // acquisitions 2 to 6 stay disabled from the first pass.
                BoardAddress Board = ControllerEO.MapBoard(AnalyteName);
                for (int Ch = 0; Ch < numAnalytes; Ch++) {
                    for (int Slot = 0; Slot < numWells; Slot++) {
                        IXfePoint2D Position = ControllerEO.MapAnalyteOnBoard(AnalyteName, Ch, Slot);
                        ControllerEO.EnableLEDForAcquisition(Board, Position.Row, Position.Column, 1, true);
                    }
                }

            }
        }

        //
        //  Status Methods
        //
        public virtual LEDColor StatusLEDOn(LEDColor color, bool publishEvent = true)
        {
            // The previous colour comes from _currentLED, not from the lamps, so a lamp set
            // directly elsewhere, as in Connect's failure path, is not seen here.
            LEDColor previousColor = _currentLED;
            // Every lamp that does not match the requested colour is switched off before the
            // requested one is switched on.
            if ((ControllerMonitoring as ControllerMonitoringXFe_24).AmberLED == true &&
                (color != LEDColor.yellow)) (ControllerMonitoring as ControllerMonitoringXFe_24).AmberLED = false;
            if ((ControllerMonitoring as ControllerMonitoringXFe_24).BlueLED == true &&
                (color != LEDColor.blue)) (ControllerMonitoring as ControllerMonitoringXFe_24).BlueLED = false;
            if ((ControllerMonitoring as ControllerMonitoringXFe_24).RedLED == true &&
                (color != LEDColor.red)) (ControllerMonitoring as ControllerMonitoringXFe_24).RedLED = false;
            // A colour without a case here leaves every lamp off.
            switch (color) {
                case LEDColor.yellow:
                    (ControllerMonitoring as ControllerMonitoringXFe_24).AmberLED = true;
                    break;
                case LEDColor.green:
                // Green and blue share one physical LED, so asking for green lights the blue one.
                case LEDColor.blue: // blue and green are physically the same.
                    (ControllerMonitoring as ControllerMonitoringXFe_24).BlueLED = true;
                    break;
                case LEDColor.red:
                    (ControllerMonitoring as ControllerMonitoringXFe_24).RedLED = true;
                    break;
            }
            _currentLED = color;
            // With publishEvent false the lamps change silently; every call in this class uses the
            // default true.
            if (publishEvent == true) {
                EventAggregator.GetEvent<StatusLEDColorChangeEvent>().Publish(_currentLED);
            }

            return previousColor;
        }

        //
        // Explicit Interface Implementation;
        //
        #region Probe Explicit Interface Implementation
        IControllerCommunication IInstrumentController.ControllerCommunication {
            // Each explicit member in this region forwards to the inherited member of the same
            // name, so the interface and the class share one value.
            get {
                return ControllerCommunication;
            }
            set {
                ControllerCommunication = value;
            }
        }
        IControllerBarcode IInstrumentController.ControllerBarcode{
            get {
                // A barcode controller set through the interface replaces the one chosen by OS
                // word size in InitInterfaces.
                return ControllerBarcode;
            }
            set {
                ControllerBarcode = value;
            }
        }
        IControllerBarcode IInstrumentController.ControllerWandBarcode {
            get {
                // InitInterfaces in this class does not build a wand reader; this returns whatever
                // the inherited field holds.
                return ControllerWandBarcode;
            }
            set {
                ControllerWandBarcode = value;
            }
        }
        IControllerEO IInstrumentController.ControllerEO {
            get {
                return ControllerEO;
            }
            set {
                ControllerEO = value;
            }
        }
        IControllerMotor IInstrumentController.ControllerMotor {
            get {
                return ControllerMotor;
            }
            set {
                ControllerMotor = value;
            }
        }
        IControllerMonitoring IInstrumentController.ControllerMonitoring {
            get {
                // The casts to ControllerMonitoringXFe_24 throughout this class rely on the object
                // set here keeping that type.
                return ControllerMonitoring;
            }
            set {
                ControllerMonitoring = value;
            }
        }
        IControllerTemperature IInstrumentController.ControllerTemperature {
            get {
                return ControllerTemperature;
            }
            set {
                ControllerTemperature = value;
            }
        }

        IControllerInjection IInstrumentController.ControllerInjection {
            get {
                return ControllerInjection;
            }
            set {
                ControllerInjection = value;
            }
        }

        IControllerLCD IInstrumentController.ControllerLCD {
            get {
                return ControllerLCD;
            }
            set {
                ControllerLCD = value;
            }
        }
        IControllerLoader IInstrumentController.ControllerLoader
        {
            get {
                return ControllerLoader;
            }
            set { 
                ControllerLoader = value;
            }
        }
        XFELoadCartridgeResultType IInstrumentController.LastLoadCartridgeResult { 
            get
            { 
                // LoadCartridge writes this on every exit after its connection check.
                return (LastLoadCartridgeResult);
            }
        }
        XFEStripCartridgeResultType IInstrumentController.LastStripCartridgeResult { 
            get
            { 
                // StripCartridge writes this on every exit, including the lost-connection one.
                return (LastStripCartridgeResult);
            }
        }
        XFELoadPlateResultType IInstrumentController.LastLoadPlateResult { 
            get
            { 
                return (LastLoadPlateResult);
            }
        }
        XFEMoveResultType IInstrumentController.LastMoveResult {
            get
            {
                // LoadCartridge writes it from its first move and from the tray content check.
                return (LastMoveResult);
            }
        }

        TimeSpan IInstrumentController.AutozeroCalibrationDuration
        {
            get
            { 
                // The calibration durations are read-only through the interface.
                return (AutozeroCalibrationDuration); 
            }
        }

        TimeSpan IInstrumentController.CoarseCalibrationDuration
        {
            get
            {
                return (CoarseCalibrationDuration);
            }
        }

        TimeSpan IInstrumentController.FineCalibrationDuration {
            get {
                return (FineCalibrationDuration);
            }
        }

        bool IInstrumentController.InitialAutozeroValid {
            get { return (InitialAutozeroValid); }            
        }

        string IInstrumentController.Name {
            // Returns the Name set in the constructor.
            get { return (Name); }            
        }

        bool IInstrumentController.SwitchToXFeCalibrationEngine
        {
            get
            {
                return SwitchToXFeCalibrationEngine;
            }
            set
            {
                SwitchToXFeCalibrationEngine = value;
            }
        }

        bool IInstrumentController.CellPlateLoaded
        {
            get
            {
                return CellPlateLoaded;
            }
            set
            {
                CellPlateLoaded = value;
            }
        }

        IXFECalibrationConfiguration IInstrumentController.CalibrationConfig
        {
            get
            {
                // This configuration supplies MaximumLED, ValidityPercentage,
                // FinalValidityPercentage and the autozero limits used in this class.
                return CalibrationConfig;
            }
        }

        IInstrumentType IInstrumentController.InstrumentType
        {
            // The same instrument type supplies the motor, agitator and injection defaults applied
            // in Connect.
            get { return InstrumentType; }
        }

        Int64 IInstrumentController.CartridgeDetectionOFF
        {
            get
            {
                // The cartridge detection values pass through as is; the detection itself happens
                // in DetectCartridge.
                return (CartridgeDetectionOFF);
            }
            set
            {
                CartridgeDetectionOFF = value;
            }
        }

        Int64 IInstrumentController.CartridgeDetectionON
        {
            get
            {
                return (CartridgeDetectionON);
            }
            set
            {
                CartridgeDetectionON = value;
            }
        }

        Double IInstrumentController.CartridgeDetectionRatio
        {
            get
            {
                return (CartridgeDetectionRatio);
            }
            set
            {
                CartridgeDetectionRatio = value;
            }
        }

        Boolean IInstrumentController.RunningProtocol
        {
            get
            {
                // Setting this true silences MonitorDoor and MonitorCover and makes moving axes
                // report as protocol moves in AfterConnect.
                return (RunningProtocol);
            }
            set
            {
                RunningProtocol = value;
            }
        }

        bool IInstrumentController.RunningTests
        {
            get
            {
                return (RunningTests);
            }
        }

        bool IInstrumentController.CreateCalibrationDebugFile
        {
            get
            {
                // Turns on the gain and Fine Autoled trace lines in Measure and Measure2.
                return CreateCalibrationDebugFile;
            }
            set
            {
                CreateCalibrationDebugFile = value;
            }
        }

        object IInstrumentController.RunningInstruction
        {
            get
            {
                return RunningInstruction;
            }
        }

        int IInstrumentController.PreCalibrationWaitTime
        {
            get
            {
                return PreCalibrationWaitTime;
            }
            set
            {
                PreCalibrationWaitTime = value;
            }
        }

        int IInstrumentController.PreCalibrationMixTime
        {
            get
            {
                return PreCalibrationMixTime;
            }
            set
            {
                PreCalibrationMixTime = value;
            }
        }

        int IInstrumentController.PreCalibrationNumCycles
        {
            get
            {
                return PreCalibrationNumCycles;
            }
            set
            {
                PreCalibrationNumCycles = value;
            }
        }

        int IInstrumentController.PreCalibrationWaitAfterLoading
        {
            get
            {
                return PreCalibrationWaitAfterLoading;
            }
            set
            {
                PreCalibrationWaitAfterLoading = value;
            }
        }

        int IInstrumentController.PreCalibrationWaitAfterLoadingAdjustment
        {
            get
            {
                return PreCalibrationWaitAfterLoadingAdjustment;
            }
            set
            {
                PreCalibrationWaitAfterLoadingAdjustment = value;
            }
        }
        object IInstrumentController.CurrentAssay
        {
            get
            {
                // Measure and Measure2 cast this to XfeAssay for LED, gain and reference values in
                // normal runs, so it must hold one before such a measure.
                return CurrentAssay;
            }
            set
            {
                CurrentAssay = value;
            }
        }

        string IInstrumentController.InstrumentSerialNumber
        {
            get
            {
                return InstrumentSerialNumber;
            }
            set
            {
                InstrumentSerialNumber = value;
            }
        }

        bool IInstrumentController.IsSerialNumberValid(string serialNumber = null, bool forceDouble0 = false)
        {
            // The interface's default arguments apply when the call comes through the interface.
            return IsSerialNumberValid(serialNumber, forceDouble0);
        }

        bool IInstrumentController.IsSerialNumberValidWithMessage(out string errorMessage, string serialNumber = null, bool forceDouble0 = false)
        {
            return (IsSerialNumberValidWithMessage(out errorMessage, serialNumber, forceDouble0));
        }

        InstrumentDescriptor IInstrumentController.InstrumentDescriptorFromSerial(string serial)
        {
            return (InstrumentDescriptorFromSerial(serial));
        }

        string IInstrumentController.GetSimulationInstrumentSerial()
        {
            return GetSimulationInstrumentSerial();
        }

        bool IInstrumentController.UseCartridgeDetection
        {
            get
            {
                // When false, LoadCartridge goes on even if no cartridge is detected after
                // gripping.
                return (UseCartridgeDetection);
            }
            set
            {
                UseCartridgeDetection = value;
            }
        }

        bool IInstrumentController.CartridgeDetected
        {
            get
            {
                // Read-only through the interface; AfterConnect, LoadCartridge and StripCartridge
                // set it from DetectCartridge.
                return (CartridgeDetected);
            }
        }

        bool IInstrumentController.CartridgeWasLoaded
        {
            get
            {
                // LoadCartridge sets this true as soon as the head goes down to grip, and also
                // when a cartridge is already present.
                return (CartridgeWasLoaded);
            }
            set
            {
                CartridgeWasLoaded = value;
            }
        }

        void IInstrumentController.ContinueAction(bool Abort)
        {
            ContinueAction(Abort);
        }

        void IInstrumentController.SetContinueCondition(int Condition)
        {
            SetContinueCondition(Condition);
        }

        void IInstrumentController.PauseAssay()
        {
            PauseAssay();
        }
        //
        //
        //
        double IInstrumentController.CalibrationValidityPercentage
        {
            get
            {
                return (CalibrationValidityPercentage);
            }
            set
            {
                CalibrationValidityPercentage = value;
            }
        }

        int IInstrumentController.CalibrationMaximumLED
        {
            get
            {
                return CalibrationMaximumLED;
            }
            set
            {
                CalibrationMaximumLED = value;
            }
        }

        double IInstrumentController.DefaultAtmPressure
        {
            get
            {
                return DefaultAtmPressure;
            }
            set
            {
                DefaultAtmPressure = value;
            }
        }

        bool IInstrumentController.PlateOnTray
        {
            get
            {
                return PlateOnTray;
            }
        }
        //
        //
        //
        bool IInstrumentController.DoStripCartridge(bool SeperatedThread, bool NeedUser, bool EjectPlate, string Message, ClientAttentionRequest Request, bool CloseDoorIfAbort, bool ReportErrors, bool AskForUtilityPlate)
        {
            // Forwarded with all eight flags in the same order; the interface adds no checks of
            // its own.
            return (DoStripCartridge(SeperatedThread, NeedUser, EjectPlate, Message, Request, CloseDoorIfAbort, ReportErrors, AskForUtilityPlate));
        }
        //
        bool IInstrumentController.DoLoadCartridge(bool ReadBarcode, bool AskCalibrant, bool SeperatedThread, bool NeedUser, bool EjectSupportPlate, string Message, ClientAttentionRequest Request, bool DoPreload, bool CloseDoorIfAbort, bool ReportErrors, string BarcodeImage, bool FailOnBarcode)
        {
            // All twelve arguments pass through unchanged, BarcodeImage and FailOnBarcode among
            // them.
            return (DoLoadCartridge(ReadBarcode, AskCalibrant, SeperatedThread, NeedUser, EjectSupportPlate, Message,
                Request, DoPreload, CloseDoorIfAbort, ReportErrors, BarcodeImage, FailOnBarcode));
        }

        bool IInstrumentController.DoProtocol(List<object> Protocol, bool initializeDelegates, IList<string> AnalytesSet, bool SeperatedThread, 
            bool KeepLoadedCartridge)
        {
            // The protocol list and analyte set are passed as given, with no copy made here.
            return (DoProtocol(Protocol, initializeDelegates, AnalytesSet, SeperatedThread, KeepLoadedCartridge));
        }

        bool IInstrumentController.DoInject(List<int> PortList, bool SeperatedThread)
        {
            return (DoInject(PortList, SeperatedThread));
        }
        bool IInstrumentController.DoCalibration(IList<string> AnalytesToCalibrate, bool DoOffset, bool DoLED, bool LoadCartridge, bool ReadBarcode, bool ManualAutozero, bool ManualLED, bool SeperatedThread, bool AddToCurrentAssay, bool UseNewCalibration, bool DoPreCalibration)
        {
            // All eleven flags pass through unchanged to the inherited calibration entry point.
            return (DoCalibration(AnalytesToCalibrate, DoOffset, DoLED, LoadCartridge, ReadBarcode, ManualAutozero, ManualLED, SeperatedThread,
                AddToCurrentAssay, UseNewCalibration, DoPreCalibration));
        }

        bool IInstrumentController.DoLoadFirmwareOnBoard(BoardAddress Board, string FileName)
        {
            return (DoLoadFirmwareOnBoard(Board, FileName));
        }
        bool IInstrumentController.DoMeasure(IList<string> AnalytesToMeasure, int NumPoints)
        {
            // NumPoints passes through unchanged with the analyte list.
            return (DoMeasure(AnalytesToMeasure, NumPoints));
        }

        bool IInstrumentController.DoMoveTray(object Info, bool SeperatedThread)
        {
            return (DoMoveTray(Info, SeperatedThread));
        }
        bool IInstrumentController.DoMoveProbes(object Info, bool SeperatedThread)
        {
            return (DoMoveProbes(Info, SeperatedThread));
        }

        bool IInstrumentController.DoLoadPlate(bool SeperatedThread, string Message, ClientAttentionRequest Request, 
            bool readPlateBarcode)
        {
            return (DoLoadPlate(SeperatedThread, Message, Request, readPlateBarcode));
        }

        bool IInstrumentController.DoEjectPlate(bool SeperatedThread, string Message,
            ClientAttentionRequest Request)
        {
            return (DoEjectPlate(SeperatedThread, Message, Request));
        }

        bool IInstrumentController.DoSetAgitateStatus(bool Status, bool useSettingsFromPlateFile)
        {
            return (DoSetAgitateStatus(Status, useSettingsFromPlateFile));
        }

        void IInstrumentController.AbortAction()
        {
            AbortAction();
        }

        void IInstrumentController.IgnoreErrorInAction()
        {
            IgnoreErrorInAction();
        }

        void IInstrumentController.EnableManualBarcodeInput()
        {
            EnableManualBarcodeInput();
        }

        bool IInstrumentController.SetOpenTrayForBarcode(bool open)
        {
            return (SetOpenTrayForBarcode(open));
        }

        bool IInstrumentController.SetBarcodeAndContinueAction(String Barcode)
        {
            return (SetBarcodeAndContinueAction(Barcode));
        }

        double IInstrumentController.GetCurrentTrayTemperature()
        {
            return (GetCurrentTrayTemperature());
        }

        bool IInstrumentController.GetCurrentTemperatureAlarmStatus()
        {
            return (GetCurrentTemperatureAlarmStatus());
        }

        void IInstrumentController.ResetTemperatureAlarm()
        {
            ResetTemperatureAlarm();
        }

        bool IInstrumentController.IsCurrentTemperatureValid()
        {
            return (IsCurrentTemperatureValid());
        }

        bool IInstrumentController.IsTrayOpen()
        {
            return (IsTrayOpen());
        }

        void IInstrumentController.SetLEDTarget(string AnalyteName, long Target)
        {
            SetLEDTarget(AnalyteName, Target);
        }

        void IInstrumentController.SetDarkOffsetTarget(long Target)
        {
            SetDarkOffsetTarget(Target);
        }

        long IInstrumentController.GetDefaultOffsetTarget()
        {
            return (GetDefaultOffsetTarget());
        }

        void IInstrumentController.SetDefaultOffsetTarget(Int32 Default, Int32 Min, Int32 Max)
        {
            SetDefaultOffsetTarget(Default, Min, Max);
        }

        void IInstrumentController.SaveLEDSettingsToService()
        {
            SaveLEDSettingsToService();
        }

        long IInstrumentController.GetLEDTarget(string AnalyteName)
        {
            return (GetLEDTarget(AnalyteName));
        }

        long IInstrumentController.GetDarkOffsetTarget(string AnalyteName)
        {
            return (GetDarkOffsetTarget(AnalyteName));
        }

        void IInstrumentController.SetLedValueInCalibration(string AnalyteName, int Row, int Column, int LedValue)
        {
            SetLedValueInCalibration(AnalyteName, Row, Column, LedValue);
        }

        void IInstrumentController.SetOffsetInCalibration(string AnalyteName, int Channel, int Value)
        {
            SetOffsetInCalibration(AnalyteName, Channel, Value);
        }

        object IInstrumentController.GetCurrentCalibrationValue(string AnalyteName, string Name, int Index)
        {
            return (GetCurrentCalibrationValue(AnalyteName, Name, Index));
        }

        void IInstrumentController.SetTemperatureMonitoringInfo(bool HeaterStatus, bool Active, Double TemperatureDrift, Double TemperatureTarget)
        {
            // Changes the info MonitorTemperatureRange enforces; Active decides whether its range
            // alarm can fire.
            SetTemperatureMonitoringInfo(HeaterStatus, Active, TemperatureDrift, TemperatureTarget);
        }
        bool IInstrumentController.IsAssayCompatible(IXfeAssay theAssay)
        {
            return (IsAssayCompatible(theAssay));
        }
        bool IInstrumentController.MonitorInstrument(bool ReadTemperature)
        {
            // The same check LoadCartridge, StripCartridge and the measure loops use to stop; true
            // means stop.
            return (MonitorInstrument(ReadTemperature));
        }

        Int16 IInstrumentController.AskForProtocolChange(object RequestedChange)
        {
            return (AskForProtocolChange(RequestedChange));
        }

        bool IInstrumentController.CanDeleteInstruction(int InstructionPosition)
        {
            return (CanDeleteInstruction(InstructionPosition));
        }

        bool IInstrumentController.CanModifyInstruction(int InstructionPosition)
        {
            return (CanModifyInstruction(InstructionPosition));
        }

        bool IInstrumentController.CanInsertInstruction(int InstructionPosition)
        {
            return (CanInsertInstruction(InstructionPosition));
        }

        int IInstrumentController.GetCurrentInstructionPosition()
        {
            return (GetCurrentInstructionPosition());
        }

        void IInstrumentController.ResetDoorTimer()
        {
            // Forwards to the inherited door timer reset; MonitorCover starts and ends the same
            // timer through the motor controller.
            ResetDoorTimer();
        }

        void IInstrumentController.Disconnect()
        {
            // The same Disconnect that Connect and AfterConnect call on their failure paths.
            Disconnect();
        }

        Double IInstrumentController.GetMinimumFirmware(BoardAddress Board)
        {
            return GetMinimumFirmware(Board);
        }

        void IInstrumentController.ReloadEEPROMDefaults(Boolean reload)
        {
            // The reload flag passes through unchanged.
            ReloadEEPROMDefaults(reload);
        }

        void IInstrumentController.ReloadConfigurationSettings()
        {
            ReloadConfigurationSettings();
        }

        void IInstrumentController.SetAutozeroParameters(Int32 DefaultOffset, Int32 TargetEmission)
        {
            SetAutozeroParameters(DefaultOffset, TargetEmission);
        }

        void IInstrumentController.ClearCalibration()
        {
            // Forwarded as is; nothing in this class rebuilds Calibration afterwards, which
            // Connect creates.
            ClearCalibration();
        }

        Int32 IInstrumentController.GetContinueCondition()
        {
            return GetContinueCondition();
        }

        void IInstrumentController.SetGainValueInCalibration(string AnalyteName, int Row, int Column, int Value)
        {
            // Row, Column and Value pass through unchanged to the inherited setter.
            SetGainValueInCalibration(AnalyteName, Row, Column, Value);
        }

        #endregion
    }
}
