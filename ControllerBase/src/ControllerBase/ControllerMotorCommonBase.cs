/*
 * Keeps the motor state that the real and the simulated controllers share: the named and numeric
 * position of each axis, their status, and every stored position, offset, current and agitator
 * setting in the instrument configuration. A move runs through PreMoveAction, then SetPosition,
 * then PostMoveAction. MotorPositionToValue turns a named position into a value by adding offsets,
 * and ValueToMotorPosition goes back by searching the named positions in a fixed order. Setters
 * write into XfeConfigurationData and save through the configuration service only while AutoSave
 * is on; the Init methods fill unset values without saving and report whether anything changed. A
 * thread-pool timer counts down the open door and closes it by homing the tray.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Instrument;

namespace ControllerBase
{
    /// <summary>
    /// What the real and the simulated tray (X) and probe (Z) motors share: positions, offsets,
    /// currents and agitator settings kept in the instrument configuration, the open-door timer
    /// and the motor events. Moves here take effect at once and leave the axis idle at the
    /// target; the real motors override them with the board commands.
    /// </summary>
    public abstract class ControllerMotorCommonBase : IControllerMotor
    {
        #region Data Members
        private readonly IControllerMonitoring _controllerMonitoring;
        private readonly IConfigurationService _configurationService;

        /// <summary>
        /// Named positions start unknown and the values at 0, until a move or a home records them
        /// through SetPosition.
        /// </summary>
        private MotorPosition _xPosition = MotorPosition.POS_Unknown;
        private MotorPosition _zPosition = MotorPosition.POS_Unknown;
        private long _xPositionValue;
        private long _zPositionValue;
        private MotorStatus _xStatus = MotorStatus.Idle;
        private MotorStatus _zStatus = MotorStatus.Idle;
        /// <summary>
        /// Maximum travel of each axis, returned by GetMaximumPosition. Only the Init default
        /// methods set it, so it is 0 until then.
        /// </summary>
        private long _xMaximum;
        private long _zMaximum;
        /// <summary>
        /// The probes' barcode position lives only here, never in the configuration. It is
        /// therefore lost on restart and left out of the position file.
        /// </summary>
        private long _zBarcode;
        private bool _agitateStatus;
        /// <summary>
        /// Held in memory only, unlike the stall and operation counts, which go to the
        /// configuration.
        /// </summary>
        private int _zCurrentDACCount;
        private MotorType _motorType = MotorType.MOTOR_NotSet;

        /// <summary>
        /// Created by StartOpenDoorTimer and disposed by EndOpenDoorTimer. It is always read and
        /// written under _doorLock, because the tick runs on a thread-pool thread.
        /// </summary>
        private Timer _doorTimer;
        /// <summary>
        /// Seconds left before the door is closed; each tick takes one off.
        /// </summary>
        private int _doorTimeLeft;
        private readonly object _doorLock = new object();
        #endregion

        #region Constructor
        protected ControllerMotorCommonBase(IControllerMonitoring InstrMon, IConfigurationService configurationService)
        {
            _controllerMonitoring = InstrMon;
            _configurationService = configurationService;
            // Defaults: wait for every move, save every setting change, check the tray, and treat
            // both axes as not yet homed.
            DoWaitWhileMoving = true;
            AutoSave = true;
            NeedToCheckTray = true;
            FirstXHome = true;
            FirstZHome = true;
        }
        #endregion

        #region Helpers
        public IControllerMonitoring ControllerMonitoring
        {
            get { return _controllerMonitoring; }
        }

        protected XfeConfigurationData InstrumentConfigurationData
        {
            // The as cast gives null when the configuration is of another type. The setting
            // properties below use the result without a check, so they need XfeConfigurationData.
            get { return _configurationService.InstrumentConfigurationData as XfeConfigurationData; }
        }

        protected IConfigurationService ConfigurationService
        {
            get { return _configurationService; }
        }

        /// <summary>
        /// Brings the stored motor settings and the board's EEPROM in line: a filled EEPROM is read
        /// in, an empty one gets the stored settings.
        /// </summary>
        public virtual bool Initialize()
        {
            // A filled EEPROM wins over the stored settings. This base reports every EEPROM as
            // empty and its save does nothing, so here nothing changes.
            if (!IsEEPROMEmpty())
            {
                ReadAllSettingsFromEEPROM();
            }
            else
            {
                SaveAllSettingsToEEPROM();
            }
            return false;
        }

        /// <summary>
        /// Logs where both axes are and what state they are in.
        /// </summary>
        public virtual void WriteStatusToLog(string origin)
        {
            // Status goes through GetMotorStatus, so a derived class's board-based status appears
            // in the log; the position names and values are the recorded ones.
            TraceHelper.WriteInfo("WriteStatusToLog; {0} X {1} ({2}) {3}, Z {4} ({5}) {6}", origin,
                _xPosition, _xPositionValue, GetMotorStatus(MotorAxis.AXIS_X),
                _zPosition, _zPositionValue, GetMotorStatus(MotorAxis.AXIS_Z));
        }

        protected void SaveInstrumentConfigurationData()
        {
            // With AutoSave off, every setter below changes memory only, and the caller must save,
            // for example through SavePositionToService.
            if (AutoSave)
            {
                _configurationService.SaveInstrumentConfigurationData();
            }
        }

        /// <summary>
        /// Set true by the constructor and cleared by the first home of each axis.
        /// </summary>
        protected bool FirstXHome { get; set; }

        protected bool FirstZHome { get; set; }

        public bool CartridgeLoaded { get; set; }

        /// <summary>
        /// Runs before every move; true blocks it. A forced stop blocks every move, and with
        /// HomZBeforeMovingX the probes are homed before the tray travels.
        /// </summary>
        public virtual bool PreMoveAction(MotorAxis Axis, MotorPosition Position, long PositionToGo)
        {
            // A forced stop blocks every move until ForceStop is set false again.
            if (ForceStop)
            {
                return true;
            }
            // Applies only when the tray moves: a probe position whose slot is not home is
            // replaced by the probes' home value before the tray goes.
            if (MotorPositionMap.IsX(Axis) && HomZBeforeMovingX
                && MotorPositionMap.Slot(MotorAxis.AXIS_Z, _zPosition) != MotorPosition.POS_Home)
            {
                // This records the probes at home through SetPosition and raises its events; no
                // command is sent from here.
                SetPosition(MotorAxis.AXIS_Z, MotorPosition.POS_Home, MotorPositionToValue(MotorAxis.AXIS_Z, MotorPosition.POS_Home));
            }
            return false;
        }

        /// <summary>
        /// Runs after every move; true reports a failed move.
        /// </summary>
        public virtual bool PostMoveAction(MotorAxis Axis, MotorPosition Position)
        {
            // Returns MotionError, which SetPosition has just cleared after a recorded move, so in
            // this base a move that ran reports false.
            return MotionError;
        }

        protected MotorPosition CurrentXPosition
        {
            get { return _xPosition; }
            set { _xPosition = value; }
        }

        protected MotorPosition CurrentZPosition
        {
            get { return _zPosition; }
            set { _zPosition = value; }
        }

        public MotorPosition GetCurrentPosition(MotorAxis Axis)
        {
            return MotorPositionMap.IsZ(Axis) ? _zPosition : _xPosition;
        }

        /// <summary>
        /// The named position whose stored value equals Value, or POS_Unknown.
        /// </summary>
        public MotorPosition ValueToMotorPosition(MotorAxis Axis, long Value)
        {
            // The values compared are MotorPositionToValue's, so offsets count, including the
            // plate and cartridge offsets for the probes. The probe list has no barcode position,
            // and the tray list has no strip, inject, wait, bottom mix or main.
            MotorPosition[] slots = MotorPositionMap.IsZ(Axis)
                ? new[] { MotorPosition.POS_Home, MotorPosition.POS_Load, MotorPosition.POS_Measure, MotorPosition.POS_Strip,
                          MotorPosition.POS_Inject, MotorPosition.POS_Wait, MotorPosition.POS_BottomMix, MotorPosition.POS_Main }
                : new[] { MotorPosition.POS_Home, MotorPosition.POS_Load, MotorPosition.POS_Measure, MotorPosition.POS_Barcode };
            foreach (MotorPosition slot in slots)
            {
                // The first match in list order wins: if Load and Measure both come to 500, a
                // value of 500 is named POS_Load.
                if (MotorPositionToValue(Axis, slot) == Value)
                {
                    return slot;
                }
            }
            return MotorPosition.POS_Unknown;
        }

        public virtual long GetPositionValue(MotorAxis Axis)
        {
            // The recorded value, not a board read; ControllerMotorBase overrides this with a
            // read.
            return MotorPositionMap.IsZ(Axis) ? _zPositionValue : _xPositionValue;
        }

        public void WaitForMotorToStop(MotorAxis Axis)
        {
            // The result is dropped; the base WaitWhileMoving only returns MotionError.
            WaitWhileMoving(Axis);
        }

        protected void SetPosition(MotorAxis Axis, MotorPosition Position, long Value)
        {
            // Listeners first see the axis moving at its old position, then Successful at the new
            // one, even though the move in this base is instant.
            doMotorStateChange(Axis, true, MotorStatus.MOTOR_Moving, false);
            if (MotorPositionMap.IsZ(Axis))
            {
                _zPosition = Position;
                _zPositionValue = Value;
                _zStatus = MotorStatus.Idle;
            }
            else
            {
                _xPosition = Position;
                _xPositionValue = Value;
                _xStatus = MotorStatus.Idle;
            }
            // Recording a position always clears MotionError, so GetMotorStatus and PostMoveAction
            // report success afterwards.
            MotionError = false;
            doMotorStateChange(Axis, false, MotorStatus.Successful, false);
        }

        protected virtual void Move(MotorAxis Axis, MotorPosition Position)
        {
            // The value comes from the named position plus offsets: moving the tray to POS_Measure
            // with 2000 stored and an offset of 15 goes to 2015.
            GoTo(Axis, Position, MotorPositionToValue(Axis, Position));
        }

        /// <summary>
        /// Takes the axis to the value, known by the named position, unless the move is refused
        /// before it starts; true when it was refused or the action after it failed.
        /// </summary>
        private bool GoTo(MotorAxis Axis, MotorPosition Position, long Value)
        {
            // A refused move sets MotionError and records nothing.
            if (PreMoveAction(Axis, Position, Value))
            {
                MotionError = true;
                return true;
            }
            SetPosition(Axis, Position, Value);
            return PostMoveAction(Axis, Position);
        }
        #endregion

        #region Events
        public delegate void AutomaticDoorCloseEventHandler(object sender, AutomaticDoorCloseEventArgs args);

        public delegate void MotorStateEventHandler(object sender, MotorStateChangeEventArgs args);

        public event AutomaticDoorCloseEventHandler AutomaticDoorCloseEvent;

        public event MotorStateEventHandler MotorStateEvent;

        /// <summary>
        /// TimeLeft is 30 for the warning, 0 when the close starts and -1 when it is over, as the
        /// timer and AutomaticCloseDoor use it.
        /// </summary>
        public void doAutomaticDoorClose(int TimeLeft)
        {
            if (AutomaticDoorCloseEvent != null)
            {
                AutomaticDoorCloseEvent(this, new AutomaticDoorCloseEventArgs(TimeLeft));
            }
        }

        /// <summary>
        /// Reports a motor change; the tray axes are reported as TRAY and the probe axes as PROBES.
        /// </summary>
        public void doMotorStateChange(MotorAxis Axis, bool Moving, MotorStatus Status, bool Agitating = false)
        {
            // Without a subscriber nothing is computed; the reported position and the stalled flag
            // exist only for the event.
            if (MotorStateEvent != null)
            {
                MotorAxis device = MotorPositionMap.IsZ(Axis) ? MotorAxis.PROBES : MotorAxis.TRAY;
                // Both stalled statuses set the flag, so listeners need not check which of the two
                // came.
                bool stalled = Status == MotorStatus.Stalled || Status == MotorStatus.MOTOR_Stalled;
                MotorStateEvent(this, new MotorStateChangeEventArgs(device, Moving, stalled, GetCurrentPosition(Axis), Status, Agitating));
            }
        }
        #endregion

        #region IControllerMotor Members
        public IInstrumentType InstrumentType { get; set; }
        public bool ApplyBottomMixOffsetFromPlate { get; set; }
        public bool ForceStop { get; set; }
        public bool AutomaticClosing { get; set; }
        /// <summary>
        /// Set by refused or stalled moves and cleared by SetPosition; derived classes set it too.
        /// </summary>
        public bool MotionError { get; protected set; }
        public bool AutoSave { get; set; }
        public bool XStallSensing { get; set; }
        public bool ZStallSensing { get; set; }
        public bool DoWaitWhileMoving { get; set; }
        public bool HomZBeforeMovingX { get; set; }
        public bool ForceStallCurrentReduction { get; set; }
        public bool NeedToCheckTray { get; set; }
        public double MinimumFirmware { get; set; }
        public long CurrentPlateHeightOffset { get; set; }
        public long CurrentBottomMixOffset { get; set; }
        public long CurrentCartridgeOffset { get; set; }

        public virtual bool AgitateStatus
        {
            get { return _agitateStatus; }
            set
            {
                // Reports the new state on the probes with status Successful; StopMotors clears
                // the field without this event.
                _agitateStatus = value;
                doMotorStateChange(MotorAxis.AXIS_Z, false, MotorStatus.Successful, value);
            }
        }

        public virtual MotorType MotorType
        {
            get { return _motorType; }
            set { _motorType = value; }
        }

        public long GetMaximumPosition(MotorAxis axis)
        {
            return MotorPositionMap.IsZ(axis) ? _zMaximum : _xMaximum;
        }

        public long XMotorPositionValue
        {
            get { return GetPositionValue(MotorAxis.AXIS_X); }
            // Goes through MoveToPosition, so the name is found by value; the result is dropped.
            set { MoveToPosition(MotorAxis.AXIS_X, value); }
        }

        public long ZMotorPositionValue
        {
            get { return GetPositionValue(MotorAxis.AXIS_Z); }
            set { MoveToPosition(MotorAxis.AXIS_Z, value); }
        }

        public MotorPosition XMotorPosition
        {
            get { return _xPosition; }
            // Named moves get their value through MotorPositionToValue; in ControllerMotorBase,
            // home uses the board's home command instead.
            set { Move(MotorAxis.AXIS_X, value); }
        }

        public MotorPosition ZMotorPosition
        {
            get { return _zPosition; }
            set { Move(MotorAxis.AXIS_Z, value); }
        }

        public long AgitationStrokeLength
        {
            get { return InstrumentConfigurationData.Agitator.StrokeLength; }
            // The configuration holds ints, so the long is cast and values beyond the int range
            // wrap: 2147483648 becomes -2147483648. The same cast applies to the dwell time and
            // speed.
            set { InstrumentConfigurationData.Agitator.StrokeLength = (int)value; SaveInstrumentConfigurationData(); }
        }

        public long AgitationDwellTime
        {
            get { return InstrumentConfigurationData.Agitator.DwellTime; }
            set { InstrumentConfigurationData.Agitator.DwellTime = (int)value; SaveInstrumentConfigurationData(); }
        }

        public long AgitationSpeed
        {
            get { return InstrumentConfigurationData.Agitator.Speed; }
            set { InstrumentConfigurationData.Agitator.Speed = (int)value; SaveInstrumentConfigurationData(); }
        }

        public int MaximumDoorOpenTime
        {
            // Counted in seconds; 0 or less turns the door timer off.
            get { return InstrumentConfigurationData.DoorSettings.maximumDoorOpenTimeInSeconds; }
            set { InstrumentConfigurationData.DoorSettings.maximumDoorOpenTimeInSeconds = value; SaveInstrumentConfigurationData(); }
        }

        public virtual int ZStallDACCount
        {
            get { return InstrumentConfigurationData.CurrentSettings.zStallCurrent; }
            set { InstrumentConfigurationData.CurrentSettings.zStallCurrent = value; SaveInstrumentConfigurationData(); }
        }

        public virtual int ZOperationDACCount
        {
            get { return InstrumentConfigurationData.CurrentSettings.zOperationCurrent; }
            set { InstrumentConfigurationData.CurrentSettings.zOperationCurrent = value; SaveInstrumentConfigurationData(); }
        }

        public virtual int ZCurrentDACCount
        {
            get { return _zCurrentDACCount; }
            set { _zCurrentDACCount = value; }
        }

        public virtual bool IsMotorMoving(MotorAxis Axis)
        {
            // The base never reports motion, because its moves complete at once.
            return false;
        }

        public virtual bool HomeAxis(MotorAxis Axis)
        {
            // FirstZHome is cleared before the move, so it is cleared even when PreMoveAction
            // blocks the home.
            if (MotorPositionMap.IsZ(Axis))
            {
                FirstZHome = false;
                Move(MotorAxis.AXIS_Z, MotorPosition.POS_Home);
            }
            else
            {
                FirstXHome = false;
                Move(MotorAxis.AXIS_X, MotorPosition.POS_Home);
            }
            // true when PreMoveAction refused the home.
            return MotionError;
        }

        public virtual bool StopMotors()
        {
            // Sets the status fields and the agitation flag directly: no event is raised and
            // ForceStop is left as it is, unlike ControllerMotorBase's override.
            _xStatus = MotorStatus.Idle;
            _zStatus = MotorStatus.Idle;
            _agitateStatus = false;
            return true;
        }

        public void AutomaticCloseDoor()
        {
            // Listeners get 0 as the close begins and -1 once it is done; AutomaticClosing is true
            // in between.
            AutomaticClosing = true;
            doAutomaticDoorClose(0);
            CloseDoorNow();
            AutomaticClosing = false;
            doAutomaticDoorClose(-1);
        }

        public virtual MotorStatus GetMotorStatus(MotorAxis Axis)
        {
            return MotorPositionMap.IsZ(Axis) ? _zStatus : _xStatus;
        }

        /// <summary>
        /// Starts the countdown after which an open door is closed; 30 seconds before the end the
        /// operator is warned. A non-positive maximum time disables it.
        /// </summary>
        public void StartOpenDoorTimer()
        {
            lock (_doorLock)
            {
                // A running countdown is dropped first, so a second start restarts from the full
                // time instead of running two timers.
                EndOpenDoorTimer();
                if (MaximumDoorOpenTime <= 0)
                {
                    return;
                }
                _doorTimeLeft = MaximumDoorOpenTime;
                // First tick after one second, then every second. With 120 seconds, the warning
                // comes after 90 ticks and the close after 120. With 30 or less, the first tick
                // already leaves less than 30 and no warning is given.
                _doorTimer = new Timer(DoorTimerTick, null, 1000, 1000);
            }
        }

        public void EndOpenDoorTimer()
        {
            lock (_doorLock)
            {
                if (_doorTimer != null)
                {
                    _doorTimer.Dispose();
                    _doorTimer = null;
                }
            }
        }

        public void ResetDoorTimer()
        {
            lock (_doorLock)
            {
                // Restarts the count without touching the timer; if no timer runs, the next
                // StartOpenDoorTimer sets the value again anyway.
                _doorTimeLeft = MaximumDoorOpenTime;
            }
        }

        private void DoorTimerTick(object state)
        {
            int left;
            lock (_doorLock)
            {
                // A tick already queued when the timer was disposed finds null here and stops.
                if (_doorTimer == null)
                {
                    return;
                }
                _doorTimeLeft--;
                left = _doorTimeLeft;
            }
            // The events and the close run outside the lock, so handlers and the tray move do not
            // hold up StartOpenDoorTimer or EndOpenDoorTimer.
            if (left == 30)
            {
                doAutomaticDoorClose(30);
            }
            else if (left <= 0)
            {
                // Stops the timer before closing, so no further ticks arrive during the move;
                // CloseDoorNow ends it again, which then does nothing.
                EndOpenDoorTimer();
                AutomaticCloseDoor();
            }
        }

        public virtual byte GetMotorStatusByte(MotorAxis Axis)
        {
            // The status enum's number, cast to a byte.
            return (byte)GetMotorStatus(Axis);
        }

        public virtual bool WaitWhileMoving(MotorAxis Axis)
        {
            // Base moves finish at once, so there is nothing to wait for; MotionError tells
            // whether the last move was refused.
            return MotionError;
        }

        public long GetMotorPositionValue(MotorAxis Axis, MotorPosition Position)
        {
            // Read once, so both switches use the same configuration object.
            XfeConfigurationData data = InstrumentConfigurationData;
            if (MotorPositionMap.IsZ(Axis))
            {
                switch (MotorPositionMap.Slot(Axis, Position))
                {
                    case MotorPosition.POS_Home: return data.MotorPositionsZ2.Home;
                    // The probes' load position is stored as StallDetect and their strip position
                    // as Load_Unload.
                    case MotorPosition.POS_Load: return data.MotorPositionsZ2.StallDetect;
                    case MotorPosition.POS_Measure: return data.MotorPositionsZ2.Measure;
                    // Held in memory only; it comes from InitZDefaultPositions or
                    // SetMotorPositionValue.
                    case MotorPosition.POS_Barcode: return _zBarcode;
                    case MotorPosition.POS_Strip: return data.MotorPositionsZ2.Load_Unload;
                    case MotorPosition.POS_Inject: return data.MotorPositionsZ2.Inject;
                    case MotorPosition.POS_Wait: return data.MotorPositionsZ2.Wait;
                    case MotorPosition.POS_BottomMix: return data.MotorPositionsZ2.BottomMix;
                    case MotorPosition.POS_Main: return data.MotorPositionsZ2.Main;
                }
            }
            else
            {
                switch (MotorPositionMap.Slot(Axis, Position))
                {
                    case MotorPosition.POS_Home: return data.MotorPositionsX.Home;
                    case MotorPosition.POS_Load: return data.MotorPositionsX.Load;
                    case MotorPosition.POS_Measure: return data.MotorPositionsX.Measure;
                    case MotorPosition.POS_Barcode: return data.MotorPositionsX.Barcode;
                }
            }
            // Any slot not listed, such as POS_Unknown, gives -1.
            return -1;
        }

        public long GetMotorPositionOffsetValue(MotorAxis Axis, MotorPosition Position)
        {
            XfeConfigurationData data = InstrumentConfigurationData;
            if (MotorPositionMap.IsZ(Axis))
            {
                switch (MotorPositionMap.Slot(Axis, Position))
                {
                    case MotorPosition.POS_Home: return data.MotorPositionsZ2.HomeOffset;
                    case MotorPosition.POS_Load: return data.MotorPositionsZ2.StallDetectOffset;
                    case MotorPosition.POS_Measure: return data.MotorPositionsZ2.MeasureOffset;
                    case MotorPosition.POS_Strip: return data.MotorPositionsZ2.Load_UnloadOffset;
                    case MotorPosition.POS_Inject: return data.MotorPositionsZ2.InjectOffset;
                    case MotorPosition.POS_Wait: return data.MotorPositionsZ2.WaitOffset;
                    case MotorPosition.POS_BottomMix: return data.MotorPositionsZ2.BottomMixOffset;
                }
            }
            else
            {
                switch (MotorPositionMap.Slot(Axis, Position))
                {
                    case MotorPosition.POS_Home: return data.MotorPositionsX.HomeOffset;
                    case MotorPosition.POS_Load: return data.MotorPositionsX.LoadOffset;
                    case MotorPosition.POS_Measure: return data.MotorPositionsX.MeasureOffset;
                    case MotorPosition.POS_Barcode: return data.MotorPositionsX.BarcodeOffset;
                }
            }
            // Positions without an offset, such as the probes' barcode and main or an unknown
            // position, give 0.
            return 0;
        }

        public void SetMotorPositionValue(MotorAxis Axis, MotorPosition Position, long Value, bool Save = true)
        {
            XfeConfigurationData data = InstrumentConfigurationData;
            if (MotorPositionMap.IsZ(Axis))
            {
                switch (MotorPositionMap.Slot(Axis, Position))
                {
                    case MotorPosition.POS_Home: data.MotorPositionsZ2.Home = Value; break;
                    case MotorPosition.POS_Load: data.MotorPositionsZ2.StallDetect = Value; break;
                    case MotorPosition.POS_Measure: data.MotorPositionsZ2.Measure = Value; break;
                    // Kept out of the configuration; the Save below still writes everything else.
                    case MotorPosition.POS_Barcode: _zBarcode = Value; break;
                    case MotorPosition.POS_Strip: data.MotorPositionsZ2.Load_Unload = Value; break;
                    case MotorPosition.POS_Inject: data.MotorPositionsZ2.Inject = Value; break;
                    case MotorPosition.POS_Wait: data.MotorPositionsZ2.Wait = Value; break;
                    case MotorPosition.POS_BottomMix: data.MotorPositionsZ2.BottomMix = Value; break;
                    case MotorPosition.POS_Main: data.MotorPositionsZ2.Main = Value; break;
                    // Unlisted slots change nothing and skip the save.
                    default: return;
                }
            }
            else
            {
                switch (MotorPositionMap.Slot(Axis, Position))
                {
                    case MotorPosition.POS_Home: data.MotorPositionsX.Home = Value; break;
                    case MotorPosition.POS_Load: data.MotorPositionsX.Load = Value; break;
                    case MotorPosition.POS_Measure: data.MotorPositionsX.Measure = Value; break;
                    case MotorPosition.POS_Barcode: data.MotorPositionsX.Barcode = Value; break;
                    default: return;
                }
            }
            // Save=false lets bulk loaders change many positions and save once at the end; with
            // AutoSave off, nothing is saved either way.
            if (Save)
            {
                SaveInstrumentConfigurationData();
            }
        }

        public void SetMotorPositionOffsetValue(MotorAxis Axis, MotorPosition Position, long Value, bool Save = true)
        {
            XfeConfigurationData data = InstrumentConfigurationData;
            if (MotorPositionMap.IsZ(Axis))
            {
                switch (MotorPositionMap.Slot(Axis, Position))
                {
                    case MotorPosition.POS_Home: data.MotorPositionsZ2.HomeOffset = Value; break;
                    case MotorPosition.POS_Load: data.MotorPositionsZ2.StallDetectOffset = Value; break;
                    case MotorPosition.POS_Measure: data.MotorPositionsZ2.MeasureOffset = Value; break;
                    case MotorPosition.POS_Strip: data.MotorPositionsZ2.Load_UnloadOffset = Value; break;
                    case MotorPosition.POS_Inject: data.MotorPositionsZ2.InjectOffset = Value; break;
                    case MotorPosition.POS_Wait: data.MotorPositionsZ2.WaitOffset = Value; break;
                    case MotorPosition.POS_BottomMix: data.MotorPositionsZ2.BottomMixOffset = Value; break;
                    default: return;
                }
            }
            else
            {
                switch (MotorPositionMap.Slot(Axis, Position))
                {
                    case MotorPosition.POS_Home: data.MotorPositionsX.HomeOffset = Value; break;
                    case MotorPosition.POS_Load: data.MotorPositionsX.LoadOffset = Value; break;
                    case MotorPosition.POS_Measure: data.MotorPositionsX.MeasureOffset = Value; break;
                    case MotorPosition.POS_Barcode: data.MotorPositionsX.BarcodeOffset = Value; break;
                    default: return;
                }
            }
            if (Save)
            {
                SaveInstrumentConfigurationData();
            }
        }

        /// <summary>
        /// Writes one "axis;position;value;offset" line per stored position.
        /// </summary>
        public bool SavePositionsToFile(string FilePath)
        {
            List<string> lines = new List<string>();
            // Tray lines come first, then the probes, each in StoredPositions order, then one
            // Agitator line; LoadPositionsFromFile does not depend on this order.
            foreach (MotorAxis axis in new[] { MotorAxis.AXIS_X, MotorAxis.AXIS_Z })
            {
                foreach (MotorPosition position in StoredPositions(axis))
                {
                    // The invariant culture keeps the numbers free of group separators, and the
                    // axis and position are written by enum name, as in "AXIS_X;POS_Load;1200;5".
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3}", axis, position,
                        GetMotorPositionValue(axis, position), GetMotorPositionOffsetValue(axis, position)));
                }
            }
            // Dwell time, speed and stroke length, in the order the loader reads them back.
            lines.Add(string.Format(CultureInfo.InvariantCulture, "Agitator;{0};{1};{2}", AgitationDwellTime, AgitationSpeed, AgitationStrokeLength));
            // Overwrites an existing file. IO errors propagate, so true is the only value ever
            // returned.
            File.WriteAllLines(FilePath, lines);
            return true;
        }

        /// <summary>
        /// Reads a file written by SavePositionsToFile. MAxis limits it to one axis; AgitateOnly
        /// reads the agitator settings alone.
        /// </summary>
        public bool LoadPositionsFromFile(string FilePath, MotorAxis MAxis = MotorAxis.AXIS_None, bool AgitateOnly = false)
        {
            // A missing file returns false without changing anything.
            if (!File.Exists(FilePath))
            {
                return false;
            }
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] parts = line.Split(';');
                // Lines with other than four fields, such as blank ones, are ignored.
                if (parts.Length != 4)
                {
                    continue;
                }
                if (parts[0] == "Agitator")
                {
                    // The agitator line is applied whatever MAxis is, and each of these setters
                    // saves on its own when AutoSave is on.
                    AgitationDwellTime = long.Parse(parts[1], CultureInfo.InvariantCulture);
                    AgitationSpeed = long.Parse(parts[2], CultureInfo.InvariantCulture);
                    AgitationStrokeLength = long.Parse(parts[3], CultureInfo.InvariantCulture);
                    continue;
                }
                if (AgitateOnly)
                {
                    continue;
                }
                // Enum.Parse throws on an unknown name, and long.Parse on a bad number; values
                // already set by earlier lines then stay in memory unsaved.
                MotorAxis axis = (MotorAxis)Enum.Parse(typeof(MotorAxis), parts[0]);
                // Axes match by family: with MAxis on the probes, every probe line loads and the
                // tray lines are skipped.
                if (MAxis != MotorAxis.AXIS_None && MotorPositionMap.IsZ(MAxis) != MotorPositionMap.IsZ(axis))
                {
                    continue;
                }
                MotorPosition position = (MotorPosition)Enum.Parse(typeof(MotorPosition), parts[1]);
                // Positions are set without saving; one save at the end covers them all.
                SetMotorPositionValue(axis, position, long.Parse(parts[2], CultureInfo.InvariantCulture), false);
                SetMotorPositionOffsetValue(axis, position, long.Parse(parts[3], CultureInfo.InvariantCulture), false);
            }
            SaveInstrumentConfigurationData();
            return true;
        }

        public void SavePositionToService()
        {
            // Saves regardless of AutoSave.
            _configurationService.SaveInstrumentConfigurationData();
        }

        public virtual bool InitDefaultsForInstrument(int ZStallCurrent, int ZOperationCurrent)
        {
            bool changed = false;
            // 0 means unset; each setter saves on its own when AutoSave is on.
            if (ZStallDACCount == 0)
            {
                ZStallDACCount = ZStallCurrent;
                changed = true;
            }
            if (ZOperationDACCount == 0)
            {
                ZOperationDACCount = ZOperationCurrent;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Unset positions (a fresh configuration's: -1 for the tray, 0 for the probes) take the
        /// instrument's defaults; true when one was set.
        /// </summary>
        public bool InitXDefaultPositions(int home, int load, int measure, int barcode, int maximum)
        {
            // The maximum is taken on every call; positions only when they are unset.
            _xMaximum = maximum;
            bool changed = false;
            // |= keeps every call running even after an earlier one returned true.
            changed |= InitPosition(MotorAxis.AXIS_X, MotorPosition.POS_Home, home);
            changed |= InitPosition(MotorAxis.AXIS_X, MotorPosition.POS_Load, load);
            changed |= InitPosition(MotorAxis.AXIS_X, MotorPosition.POS_Measure, measure);
            changed |= InitPosition(MotorAxis.AXIS_X, MotorPosition.POS_Barcode, barcode);
            return changed;
        }

        public bool InitZDefaultPositions(int home, int load, int measure, int barcode, int strip, int inject, int wait, int bottomMix, int main, int maximum)
        {
            _zMaximum = maximum;
            // Always overwritten and kept out of changed, since it is not stored in the
            // configuration.
            _zBarcode = barcode;
            bool changed = false;
            changed |= InitPosition(MotorAxis.AXIS_Z, MotorPosition.POS_Home, home);
            changed |= InitPosition(MotorAxis.AXIS_Z, MotorPosition.POS_Load, load);
            changed |= InitPosition(MotorAxis.AXIS_Z, MotorPosition.POS_Measure, measure);
            changed |= InitPosition(MotorAxis.AXIS_Z, MotorPosition.POS_Strip, strip);
            changed |= InitPosition(MotorAxis.AXIS_Z, MotorPosition.POS_Inject, inject);
            changed |= InitPosition(MotorAxis.AXIS_Z, MotorPosition.POS_Wait, wait);
            changed |= InitPosition(MotorAxis.AXIS_Z, MotorPosition.POS_BottomMix, bottomMix);
            changed |= InitPosition(MotorAxis.AXIS_Z, MotorPosition.POS_Main, main);
            return changed;
        }

        public bool InitXDefaultPositionsOffsets(int home, int load, int measure, int barcode)
        {
            bool changed = false;
            changed |= InitOffset(MotorAxis.AXIS_X, MotorPosition.POS_Home, home);
            changed |= InitOffset(MotorAxis.AXIS_X, MotorPosition.POS_Load, load);
            changed |= InitOffset(MotorAxis.AXIS_X, MotorPosition.POS_Measure, measure);
            changed |= InitOffset(MotorAxis.AXIS_X, MotorPosition.POS_Barcode, barcode);
            return changed;
        }

        public bool InitZDefaultPositionsOffsets(int home, int load, int measure, int barcode, int strip, int inject, int wait, int bottomMix)
        {
            bool changed = false;
            changed |= InitOffset(MotorAxis.AXIS_Z, MotorPosition.POS_Home, home);
            changed |= InitOffset(MotorAxis.AXIS_Z, MotorPosition.POS_Load, load);
            changed |= InitOffset(MotorAxis.AXIS_Z, MotorPosition.POS_Measure, measure);
            changed |= InitOffset(MotorAxis.AXIS_Z, MotorPosition.POS_Strip, strip);
            changed |= InitOffset(MotorAxis.AXIS_Z, MotorPosition.POS_Inject, inject);
            changed |= InitOffset(MotorAxis.AXIS_Z, MotorPosition.POS_Wait, wait);
            changed |= InitOffset(MotorAxis.AXIS_Z, MotorPosition.POS_BottomMix, bottomMix);
            return changed;
        }

        public bool InitAgitatorDefaultsForInstrument(int dwell, int speed, int strokeLength)
        {
            bool changed = false;
            // Zero means unset. With dwell 0 and speed 40 stored and defaults of 5 and 50, only
            // the dwell becomes 5, and true is returned.
            if (AgitationDwellTime == 0)
            {
                AgitationDwellTime = dwell;
                changed = true;
            }
            if (AgitationSpeed == 0)
            {
                AgitationSpeed = speed;
                changed = true;
            }
            if (AgitationStrokeLength == 0)
            {
                AgitationStrokeLength = strokeLength;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Direction 1 moves towards larger values. True reports a blocked move.
        /// </summary>
        public virtual bool MoveMotorNumSteps(MotorAxis Axis, long Direction, long NumSteps, long PositionToGo)
        {
            // Direction 1 adds and any other value subtracts: from 1000, Direction 0 with 200
            // steps goes to 800.
            long target = GetPositionValue(Axis) + (Direction == 1 ? NumSteps : -NumSteps);
            return MoveToPosition(Axis, target);
        }

        public void CloseDoorNow()
        {
            // Homing the tray is what closes the door; the countdown ends afterwards.
            Move(MotorAxis.AXIS_X, MotorPosition.POS_Home);
            EndOpenDoorTimer();
        }

        public virtual bool MoveToPosition(MotorAxis Axis, long Position)
        {
            // The name is looked up by value first, so a matching named position is recorded
            // rather than POS_Unknown.
            return GoTo(Axis, ValueToMotorPosition(Axis, Position), Position);
        }

        /// <summary>
        /// The stored value of a named position plus its offset; the probe positions also follow
        /// the plate height and cartridge offsets, and the bottom mix the plate's mix offset.
        /// </summary>
        public long MotorPositionToValue(MotorAxis Axis, MotorPosition Position)
        {
            // An offset never set is stored as -1 and counts as none.
            long offset = GetMotorPositionOffsetValue(Axis, Position);
            long value = GetMotorPositionValue(Axis, Position) + (offset == -1 ? 0 : offset);
            // Probe positions other than home also take the plate height and cartridge offsets. A
            // probe Measure of 2000 with offset 15, plate height offset 30 and cartridge offset -5
            // gives 2040, while probe home gets only its stored value and offset.
            if (MotorPositionMap.IsZ(Axis) && MotorPositionMap.Slot(Axis, Position) != MotorPosition.POS_Home)
            {
                value += CurrentPlateHeightOffset + CurrentCartridgeOffset;
                if (ApplyBottomMixOffsetFromPlate && MotorPositionMap.Slot(Axis, Position) == MotorPosition.POS_BottomMix)
                {
                    value += CurrentBottomMixOffset;
                }
            }
            return value;
        }

        public virtual object GetSpecialProperty(string PropertyName, MotorAxis Axis = MotorAxis.AXIS_None)
        {
            // Any name and any axis give a boxed int 0.
            return (int)0;
        }

        public virtual void SetSpecialProperty(string PropertyName, object Value, MotorAxis Axis = MotorAxis.AXIS_None)
        {
        }

        public virtual bool IsEEPROMEmpty()
        {
            // Reports empty, so Initialize writes the stored settings, which the base save
            // ignores.
            return true;
        }

        public virtual void SaveAllSettingsToEEPROM()
        {
        }

        public virtual void ReadAllSettingsFromEEPROM()
        {
        }

        public virtual object ReadSettingFromEEPROM(string Name)
        {
            // Any name gives a boxed int 0.
            return (int)0;
        }

        public virtual void SaveSettingToEEPROM(string Name, object Value)
        {
        }

        public virtual void SavePositionToEEPROM(MotorAxis Axis, MotorPosition Position, long Value)
        {
        }

        public virtual long ReadPositionFromEEPROM(MotorAxis Axis, MotorPosition Position)
        {
            return 0;
        }

        public virtual void SaveOffsetToEEPROM(MotorAxis Axis, MotorPosition Position, long Value)
        {
        }

        public virtual long ReadOffsetFromEEPROM(MotorAxis Axis, MotorPosition Position)
        {
            return 0;
        }
        #endregion

        #region Private
        private static IEnumerable<MotorPosition> StoredPositions(MotorAxis Axis)
        {
            // Same lists as ValueToMotorPosition. The probe barcode is missing, so it is neither
            // written to the file nor found by value.
            if (MotorPositionMap.IsZ(Axis))
            {
                return new[] { MotorPosition.POS_Home, MotorPosition.POS_Load, MotorPosition.POS_Measure, MotorPosition.POS_Strip,
                               MotorPosition.POS_Inject, MotorPosition.POS_Wait, MotorPosition.POS_BottomMix, MotorPosition.POS_Main };
            }
            return new[] { MotorPosition.POS_Home, MotorPosition.POS_Load, MotorPosition.POS_Measure, MotorPosition.POS_Barcode };
        }

        /// <summary>A fresh configuration's value of an unset position or offset: -1 for the tray, 0 for the probes.</summary>
        private static long Unset(MotorAxis Axis) => MotorPositionMap.IsZ(Axis) ? 0 : -1;

        private bool InitPosition(MotorAxis Axis, MotorPosition Position, int Value)
        {
            // Only an unset stored value is replaced, and only by a default that is itself set. A
            // tray home stored as -1 with a default of 0 becomes 0 and returns true; a stored 150
            // is kept.
            if (GetMotorPositionValue(Axis, Position) != Unset(Axis) || Value == Unset(Axis))
            {
                return false;
            }
            // Not saved here; callers use the returned flag to decide on a save.
            SetMotorPositionValue(Axis, Position, Value, false);
            return true;
        }

        private bool InitOffset(MotorAxis Axis, MotorPosition Position, int Value)
        {
            // Same rule for offsets: a probe offset stored as 0 with a default of 10 becomes 10.
            if (GetMotorPositionOffsetValue(Axis, Position) != Unset(Axis) || Value == Unset(Axis))
            {
                return false;
            }
            SetMotorPositionOffsetValue(Axis, Position, Value, false);
            return true;
        }
        #endregion
    }
}
