using System;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Practices.Prism;


using ElvaVio.Util;

using ControllerBase;

using MIRONO.Client.Domain;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Instrument;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

using Xfe.Instrument.Controller;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;

using System.ComponentModel.Composition;

using CommonServiceLocator;


namespace Controller.XFe_8Sim {

    /// <summary>
    /// Implements the simulated Motor board for XFe_8,  some of the functionalities of the real Zero board is incorporated into the other boards
    /// </summary>
    public class ControllerMotorXFe_8Sim : ControllerMotorSimulationBase {

        #region Private varibales 

        /// <summary>
        /// Event handler used by the threads
        /// </summary>
        System.Threading.EventWaitHandle _waitHandle;

        /// <summary>
        /// Indicate if we want to move the X slowly (Used by some tests)
        /// </summary>
        bool _moveSlowlyX;

        /// <summary>
        /// Indicate if we want to move the Z slowly (Used by some tests)
        /// </summary>
        bool _moveSlowlyZ;

        /// <summary>
        /// Indicate if we need to do automatic home check on the X
        /// </summary>
        bool _XAutoHome;

        /// <summary>
        /// Indicate if we need to do automatic home check on the Z
        /// </summary>
        bool _ZAutoHome;

        /// <summary>
        /// Indicates if we need to do automatic position correction on X
        /// </summary>
        bool _XAutoCorrection;

        /// <summary>
        /// Indicates if we need to do automatic position correction on Z
        /// </summary>
        bool _ZAutoCorrection;

        /// <summary>
        /// Indicates if we the X motor is enabled.
        /// </summary>
        bool _XEnable;

        /// <summary>
        /// Indicates if we the Z motor is enabled.
        /// </summary>
        bool _ZEnable;

        /// <summary>
        ///  indicate if the EEPROM should write to the virtual eeprom as soon as any value is set
        /// </summary>
        private bool _autosave = true;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor of the simulated Motor Controller.
        /// </summary>
        /// <param name="InstrMon">Instrument Controller Monitoring</param>
        /// <param name="configurationService">Service that allows access to the configuration and server values</param>
        public ControllerMotorXFe_8Sim(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService) {
            // The handle is manual-reset and starts unsignalled. MoveToPosition only uses it as a
            // timed pause.
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            _moveSlowlyX = false;
            _moveSlowlyZ = false;
            // Auto home, auto correction and both enables default to on; slow moves default to
            // off.
            _XAutoHome = true;
            _ZAutoHome = true;
            _XAutoCorrection = true;
            _ZAutoCorrection = true;
            _XEnable = true;
            _ZEnable = true;
        }
        #endregion

        #region Motor Function (public)

        /// <summary>
        /// Moving Slowly to a Motor Step  using the Move for Number of Steps Command. 
        /// This command allows the ZAxis motor to move Slowly in one direction for as many as 1,048,575 steps. 
        /// When the move is finished, the motor moves backwards until there is zero motor encoder counts. 
        /// </summary>
        /// <param name="Axis">Motor Axis to use.</param>
        /// <param name="Direction">Direction we need to move to.</param>
        /// <param name="NumSteps">Number of motor steps to move.</param>
        /// <returns></returns>
        public bool MoveMotorNumStepsSlowly(MotorAxis Axis, Int64 Direction, Int64 NumSteps, Int64 PositionToGo) {
            TraceHelper.WriteInfo("MoveMotorNumStepsSlowly; Axis {0} Direction {1} NumSteps {2}", Axis, Direction, NumSteps);
            // A zero step count returns success without sending a command or changing motor state.
            if (NumSteps == 0) return false;
            // A true result from PreMoveAction means the move is refused, for example Z while the
            // door is open, and the caller sees it as a failed move.
            if (PreMoveAction(Axis, MotorPosition.Unknown, PositionToGo)) return true;
            // Opcode byte 0 is fixed; byte 1 carries the axis and direction in its top bits and
            // the step count's bits 16 to 19 in its low bits; bytes 2 and 3 hold the low 16 bits
            // of the count.
            byte[] l_Command = { 0x9E, 0x00, 0x00, 0x00 };
            byte[] l_Response = new byte[4];

            // configure command for move
            switch (Axis) {
                case MotorAxis.X:
                    // X uses 0x00 for any nonzero direction and 0x40 for zero. Z uses 0x80 only
                    // for a direction of exactly 1 and 0xC0 for everything else. Any other axis
                    // leaves byte 1 at 0x00.
                    if (Direction != 0) l_Command[1] = 0x00;
                    else l_Command[1] = 0x40;
                    break;
                case MotorAxis.Z:
                    if (Direction == 1) l_Command[1] = 0x80;
                    else l_Command[1] = 0xC0;
                    break;
            }

            // Counts above 16 bits are capped at 0xFFFFF (1,048,575) and their top four bits are
            // ORed into byte 1. For example, 0x12345 steps on Z with Direction 1 gives byte 1 =
            // 0x80 | 0x01 = 0x81, then bytes 2 and 3 = 0x23 and 0x45.
            if (NumSteps > 0xFFFF) {
                if (NumSteps > 0xFFFFF) NumSteps = 0xFFFFF;
                Int64 tmp = NumSteps;
                tmp = tmp >> 16;
                Int64 tmp1 = l_Command[1] | tmp;
                l_Command[1] = Convert.ToByte(tmp1);
            }
            // The cast to short keeps only the low 16 bits, which is all bytes 2 and 3 can hold;
            // the upper bits were already placed in byte 1.
            l_Command[2] = BitHelper.HiByte((short)NumSteps);
            l_Command[3] = BitHelper.LoByte((short)NumSteps);
            try {
                // indicate that motor is changing state (starting to move)
                doMotorStateChange(Axis, true, MotorStatus.Unknown);

                // send command and get ack
                ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Motor, l_Command, l_Response, true);
                // A nonzero second response byte is taken as a missing acknowledgement.
                if (l_Response[1] != 0) {
                    // didn't get ack
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8Sim.MoveMotorNumStepsSlowly; Acceptance error");
                    doMotorStateChange(Axis, false, GetMotorStatus(Axis));
                    throw new XFEApplicationException("Communication Error (MoveMotorNumStepsSlowly)", XFEApplicationExceptionType.XDriveCommunication);
                }

                // wait for the motor to stop before acknowleging command
                TraceHelper.WriteDebug("MoveMotorNumStepsSlowly; MoveMotorNumStepsSlowly Wait to stop");
                // Any wait failure is turned into a communication exception. That exception, like
                // the one above, then passes through the outer catch, so the error is published
                // again and the state change is reported again before the final exception is
                // thrown.
                try {
                    WaitForMotorToStop(Axis);
                }
                catch {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8Sim.MoveMotorNumStepsSlowly; Wait error");
                    doMotorStateChange(Axis, false, GetMotorStatus(Axis));
                    throw new XFEApplicationException("Communication Error (MoveMotorNumStepsSlowly)", XFEApplicationExceptionType.XDriveCommunication);
                }
                // If the axis still reports Move after the wait while waiting is enabled, the move
                // counts as stalled. The method returns true instead of throwing.
                if (DoWaitWhileMoving && GetMotorStatus(Axis) == MotorStatus.Move) {
                    TraceHelper.WriteWarning("MoveMotorNumStepsSlowly; STALL DETECTED");
                    doMotorStateChange(Axis, false, GetMotorStatus(Axis));
                    return true;
                }
            }
            catch {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8Sim.MoveMotorNumStepsSlowly; Send error");
                doMotorStateChange(Axis, false, GetMotorStatus(Axis));
                throw new XFEApplicationException("Communication Error (MoveMotorNumStepsSlowly)", XFEApplicationExceptionType.XDriveCommunication);
            }
            TraceHelper.WriteInfo("MoveMotorNumStepsSlowly; Move slowly is done");
            // indicate the end of the motor state change (motor has stopped)
            doMotorStateChange(Axis, false, GetMotorStatus(Axis));
            // false means the move completed; true means it was refused or stalled.
            return false;
        }

        /// <summary>
        /// Moving Absolutly to a Motor Step  using the Move For Number of Steps Command. 
        /// This command allows the ZAxis motor to move in one direction for as many as 1,048,575 steps. 
        /// </summary>
        /// <param name="Axis">Motor Axis to use.</param>
        /// <param name="Position">Position we will be going to (The motor locator11)</param>
        /// <returns></returns>
        public bool MoveAbsolute(MotorAxis Axis, Int64 Position) {
            // The simulated move does not step the motor. It sets the logical position straight
            // from the target value.
            TraceHelper.WriteInfo("MoveAbsolute; Axis {0} Direction {1} ", Axis, Position);
            if (PreMoveAction(Axis, MotorPosition.Unknown, Position)) return true;
            // Despite its name, this holds the axis's current position value, not a direction.
            Int64 l_Direction = 0;
            switch (Axis) {
                case MotorAxis.X:
                    l_Direction = XMotorPositionValue;
                    break;
                case MotorAxis.Z:
                    l_Direction = ZMotorPositionValue;
                    break;
            }
            // When the target equals the current value, no state change starts. The stop
            // notification and PostMoveAction below still run.
            if (Position - l_Direction != 0) {
                // indicate that motor is changing state (starting to move)
                doMotorStateChange(Axis, true, MotorStatus.Unknown);
                switch (Axis) {
                    case MotorAxis.X:
                        CurrentXPosition = ValueToMotorPosition(Axis, Position);
                        // On X the door is modelled as open only while X is at Load. Any other X
                        // target closes it.
                        if (CurrentXPosition == MotorPosition.Load) {
                            ControllerMonitoring.DoorStatus = true;
                        }
                        else {
                            ControllerMonitoring.DoorStatus = false;
                        }
                        break;
                    case MotorAxis.Z:
                        CurrentZPosition = ValueToMotorPosition(Axis, Position);
                        break;

                }
            }
            TraceHelper.WriteInfo("MoveAbsolute; Absolute Move is done");
            // indicate the end of the motor state change (motor has stopped)
            doMotorStateChange(Axis, false, GetMotorStatus(Axis));
            // PostMoveAction is called with Unknown and its result is discarded, so this method
            // returns false once PreMoveAction has passed.
            PostMoveAction(Axis, MotorPosition.Unknown);
            return false;
        }

        /// <summary>
        /// Moving Absolutly to a Motor Step  using the Move For Number of Steps Command. 
        /// This command allows the ZAxis motor to move in one direction for as many as 1,048,575 steps. 
        /// </summary>
        /// <param name="Axis">Motor Axis to use.</param>
        /// <param name="Position">Position we will be going to (The motor locator11)</param>
        /// <returns></returns>
        public bool MoveAbsoluteSlowly(MotorAxis Axis, Int64 Position) {
            // Same simulation as MoveAbsolute; in this class the slow variant differs only in its
            // trace text.
            TraceHelper.WriteInfo("MoveAbsoluteSlowly; Axis {0} Direction {1} ", Axis, Position);
            if (PreMoveAction(Axis, MotorPosition.Unknown, Position)) return true;
            Int64 l_Direction = 0;
            switch (Axis) {
                case MotorAxis.X:
                    l_Direction = XMotorPositionValue;
                    break;
                case MotorAxis.Z:
                    l_Direction = ZMotorPositionValue;
                    break;
            }
            if (Position - l_Direction != 0) {
                // indicate that motor is changing state (starting to move)
                doMotorStateChange(Axis, true, MotorStatus.Unknown);
                switch (Axis) {
                    case MotorAxis.X:
                        CurrentXPosition = ValueToMotorPosition(Axis, Position);
                        if (CurrentXPosition == MotorPosition.Load) {
                            ControllerMonitoring.DoorStatus = true;
                        }
                        else {
                            ControllerMonitoring.DoorStatus = false;
                        }
                        break;
                    case MotorAxis.Z:
                        CurrentZPosition = ValueToMotorPosition(Axis, Position);
                        break;

                }
            }
            TraceHelper.WriteInfo("MoveAbsoluteSlowly; Absolute Move is done");
            // indicate the end of the motor state change (motor has stopped)
            doMotorStateChange(Axis, false, GetMotorStatus(Axis));
            PostMoveAction(Axis, MotorPosition.Unknown);
            return false;
        }

        /// <summary>
        /// Get a special property value from the board without storing it in the board variable
        /// </summary>
        /// <remarks>
        ///     Because the property will be read from the board and without storing it, we need to be carefull
        ///     on how many times we read it (Consider a read function without storing it). Also if there if a variable (Local to the class) 
        ///         that reads/changes the property use the keyword this.PropertyName to get the local property
        /// </remarks>
        /// <param name="PropertyName">Name of the property to read</param>
        /// <param name="Axis">In case we are dealling with two axises (Motor controller for example) </param>
        /// <returns></returns>
        public override object GetSpecialProperty(string PropertyName, MotorAxis Axis = MotorAxis.None) {
            // Names are matched case-insensitively. A null name throws before the switch is
            // reached.
            switch (PropertyName.ToLower()) {
                case "motorboardrevision":
                    return this.MotorBoardRevision;
                case "motorbootblockrevision":
                    return this.MotorBootBlockRevision;
                case "encodererror":
                    return this.EncoderError(Axis);
                case "repositionerror":
                    return this.RepositionError(Axis);
                case "xmotorenable":
                    return this.XMotorEnable;
                case "zmotorenable":
                    return this.ZMotorEnable;
                case "xautohome":
                    return this.XAutoHome;
                case "zautohome":
                    return this.ZAutoHome;
                case "xautocorrection":
                    return this.XAutoCorrection;
                case "zautocorrection":
                    return this.ZAutoCorrection;
                case "moveslowlyx":
                    return this.MoveSlowlyX;
                case "moveslowlyz":
                    return this.MoveSlowlyZ;
            }
            // Unknown names return a boxed int 0, not false, so callers casting to bool will fail
            // on them.
            return 0;
        }

        /// <summary>
        /// Set a special property value from the board without storing it in the board variable
        /// </summary>
        /// <remarks>
        ///     Because the property will be write to the board and without storing it, we need to be carefull
        ///     on how many times we write it (Consider a write function without storing it). Also if there if a variable (Local to the class) 
        ///         that needs to be updated, that needs to be done here 
        /// </remarks>
        /// <param name="PropertyName">Name of the property to set</param>
        /// <param name="Axis">In case we are dealling with two axises (Motor controller for example)</param>
        /// <param name="Value">Value to be set</param>
        public override void SetSpecialProperty(string PropertyName, object Value, MotorAxis Axis = MotorAxis.None) {
            // Value must be a boxed bool for every recognised name, or the unboxing cast throws.
            // Unrecognised names are silently ignored.
            switch (PropertyName.ToLower()) {
                case "xmotorenable":
                    this.XMotorEnable = (bool)Value;
                    break;
                case "zmotorenable":
                    this.ZMotorEnable = (bool)Value;
                    break;
                case "xautohome":
                    this.XAutoHome = (bool)Value;
                    break;
                case "zautohome":
                    this.ZAutoHome = (bool)Value;
                    break;
                case "xautocorrection":
                    this.XAutoCorrection = (bool)Value;
                    break;
                case "zautocorrection":
                    this.ZAutoCorrection = (bool)Value;
                    break;
                case "moveslowlyx":
                    this.MoveSlowlyX = (bool)Value;
                    break;
                case "moveslowlyz":
                    this.MoveSlowlyZ = (bool)Value;
                    break;
            }
        }
        #endregion

        #region Properties and functions

        /// <summary>
        /// Indicate if we want to move the X slowly (Used by some tests)
        /// </summary>
        public bool MoveSlowlyX {
            get {
                return _moveSlowlyX;
            }
            set {
                _moveSlowlyX = value;
            }
        }

        /// <summary>
        /// Indicate if we want to move the Z slowly (Used by some tests)
        /// </summary>
        public bool MoveSlowlyZ {
            get {
                return _moveSlowlyZ;
            }
            set {
                _moveSlowlyZ = value;
            }
        }

        /// <summary>
        /// Indicate if we need to do automatic home check on the X
        /// </summary>
        public bool XAutoHome {
            get {
                return _XAutoHome;
            }
            set {
                _XAutoHome = value;
            }
        }

        /// <summary>
        /// Indicate if we need to do automatic home check on the Z
        /// </summary>
        public bool ZAutoHome {
            get {
                return _ZAutoHome;
            }
            set {
                _ZAutoHome = value;
            }
        }

        /// <summary>
        /// Indicates if we need to do automatic position correction on X
        /// </summary>
        public bool XAutoCorrection {
            get {
                return _XAutoCorrection;
            }
            set {
                _XAutoCorrection = value;
            }
        }

        /// <summary>
        /// Indicates if we need to do automatic position correction on Z
        /// </summary>
        public bool ZAutoCorrection {
            get {
                return _ZAutoCorrection;
            }
            set {
                _ZAutoCorrection = value;
            }
        }

        /// <summary>
        /// Function to read the status of the Encoder on a specific axis from xmotor board (if available). 
        /// Every time we read the property value it will be different from the value read earlier
        /// </summary>
        /// <param name="Axis">Which motor axis to check the encoder.</param>
        /// <returns>True if error false otherwise</returns>
        public bool EncoderError(MotorAxis Axis) {
            // The simulation never reports encoder errors.
            return false;
        }

        /// <summary>
        /// Function to read the status of the reposition error (Z axis lost motor step for example) on a specific axis from xmotor board (if available). 
        /// Every time we read the property value it will be different from the value read earlier (because after every read the error if any
        /// will be cleared).
        /// </summary>
        /// <param name="Axis">Which motor axis to check the encoder.</param>
        /// <returns>True if error false otherwise</returns>
        public bool RepositionError(MotorAxis Axis) {
            // This always returns false here, so the stall override in GetMotorStatus never
            // triggers in this class.
            return false;
        }

        /// <summary>
        /// Function to get and set the Enable option of the X Motor. 
        /// </summary>
        public bool XMotorEnable {
            get {
                return _XEnable;
            }
            set {
                _XEnable = value;
            }
        }

        /// <summary>
        /// Function to get and set the Enable option of the Z Motor. 
        /// </summary>
        public bool ZMotorEnable {
            get {
                return _ZEnable;
            }
            set {
                _ZEnable = value;
            }
        }

        /// <summary>
        /// Function to get and set the motor type of the Z Motor. 
        /// If we try to set a local value we will throw an exception
        /// </summary>
        public override MotorType MotorType {
            // The simulated board is fixed to one motor type. Setting the same type is accepted as
            // a no-op; any other type throws.
            get {
                return MotorType.XFASTXY10;
            }
            set {
                if (value != MotorType.XFASTXY10) throw new XFEApplicationException("Invalid Motor Type", XFEApplicationExceptionType.InvalidData);
            }
        }


        /// <summary>
        /// Processing function that gets called before any motor action is done 
        /// </summary>
        /// <param name="Axis">Motor axis to use.</param>
        /// <param name="Position">Position to go to.</param>
        /// <returns></returns>
        // Function to be executed before the action of going to a position 
        public override bool PreMoveAction(MotorAxis Axis, MotorPosition Position, Int64 PositionToGo) {
            // The base check runs first, and its refusal wins.
            if (base.PreMoveAction(Axis, Position, PositionToGo)) return true;
            // Z is refused only when the door is open and Z is not in Normal status. With the door
            // open and Z Normal, the move is still allowed.
            if (ControllerMonitoring.DoorStatus && Axis == MotorAxis.Z && GetMotorStatus(MotorAxis.Z) != MotorStatus.Normal) {
                // Door is open we cannot move the Z 
                return true;
            }
            return false;
        }

        /// <summary>
        /// Processing function that gets called after any motor action is done 
        /// </summary>
        /// <param name="Axis">Motor axis to use.</param>
        /// <param name="Position">Position to go to.</param>
        /// <returns></returns>
        // Function to be executed after the action of going to a position 
        public override bool PostMoveAction(MotorAxis Axis, MotorPosition Position) {
            if (base.PostMoveAction(Axis, Position)) return true;
            // Leaving Load on X closes the modelled door. Arriving at Load does not open it here;
            // MoveAbsolute does that.
            if (Axis == MotorAxis.X && CurrentXPosition != MotorPosition.Load) {
                ControllerMonitoring.DoorStatus = false;
            }
            // moveToPosition was successful
            return false;
        }

        /// <summary>
        /// Get motor Status for the connection to Axis. Over ridden to catch reposition error and set status to stalled
        /// </summary>
        /// <param name="Axis">Motor axis to use.</param>
        /// <returns>MotorStatus.</returns>
        public override MotorStatus GetMotorStatus(MotorAxis Axis) {
            MotorStatus state = base.GetMotorStatus(Axis);
            // A reposition error is reported as Stalled only when the axis is not moving.
            if (RepositionError(Axis) && state != MotorStatus.Move) return MotorStatus.Stalled;
            return state;
        }

        /// <summary>
        /// Move the Z axis from it's current position to a target position for at least two positions (X motor and Z motor)
        /// </summary>
        /// <remarks>
        /// Since this device has only one motor with two axis we need to do special handling on the X axis
        /// </remarks>
        /// <param name="Axis">Motor axis to use.</param>
        /// <param name="Position">Position to go to.</param>
        /// <returns></returns>
        public override bool MoveToPosition(MotorAxis Axis, Int64 Position) {
            TraceHelper.WriteInfo("MoveToPosition; Calling Moving to Position {0} {1} ", Axis.ToString(), Position.ToString());
            try {
                // Position 0 means home, and it is handled by HomeAxis instead of a move.
                if (Position == 0) {
                    // trying to move to home
                    if (HomeAxis(Axis)) return true;
                    // we were happy we homed, we don't mind not moving some axis
                    if (Axis == MotorAxis.X) {
                        // The argument is -1 when the monitor is busy and -2 otherwise. The
                        // one-shot AutomaticClosing flag is cleared after the close, so it is used
                        // once.
                        if (AutomaticClosing) {
                            // Waiting for analysis to end
                            if (ControllerMonitoring.Busy) doAutomaticDoorClose(-1);
                            else doAutomaticDoorClose(-2);
                            AutomaticClosing = false;
                        }
                        // Reset the value back to zero since we returned to home (Door is closed)
                        EndOpenDoorTimer();
                    }
                    // Homing succeeded; the home branch never reaches the move code below.
                    return false;
                }

                Int64 CurrentPosition = 0;
                bool l_SavedDoMove = false;
                MotorStatus CurrentStat = GetMotorStatus(Axis);
                switch (Axis) {
                    case MotorAxis.X:
                        CurrentPosition = XMotorPositionValue;
                        // If we are moving to load position then set the flag so we can reduce the movement when needed
                        if (Position == MotorPositionToValue(MotorAxis.X, MotorPosition.Load)) {
                            ForceStallCurrentReduction = true;
                        }
                        // if we are not going Load we need to reset the door open function
                        else if (!AutomaticClosing) EndOpenDoorTimer();
                        break;
                    case MotorAxis.Z:
                        CurrentPosition = ZMotorPositionValue;
                        break;
                }
                // Already at the target: this counts as success, with no move and no door timer
                // update.
                if (CurrentPosition == Position) return false;
                if (Axis == MotorAxis.Z) {
                    // Z moves start from the operation current. It is replaced with the stall
                    // current only for the pre-move to Load below.
                    ZCurrentDACCount = this.ZOperationDACCount;
                    Int64 l_lowest_position = this.MotorPositionToValue(MotorAxis.Z, MotorPosition.Load);
                    // With the reduction armed and a target at or beyond the Z Load value, Z first
                    // moves to Load at stall current while waiting is forced on. The saved
                    // DoWaitWhileMoving is restored on both the error and success paths.
                    if (ForceStallCurrentReduction && Position >= l_lowest_position) {
                        TraceHelper.WriteInfo("MoveToPosition; Load position is higher than the position to go so I am reducing the current and moving to load position first");
                        ZCurrentDACCount = this.ZStallDACCount;
                        l_SavedDoMove = DoWaitWhileMoving;
                        DoWaitWhileMoving = true;
                        if (_moveSlowlyZ) {
                            if (MoveAbsoluteSlowly(MotorAxis.Z, l_lowest_position)) {
                                DoWaitWhileMoving = l_SavedDoMove;
                                TraceHelper.WriteError("MoveToPosition; Move Error");
                                throw new XFEApplicationException("Move Error (Set MoveToPosition)", XFEApplicationExceptionType.XDriveXMotorXpt01TimeOut);
                            }
                        }
                        else {
                            if (MoveAbsolute(MotorAxis.Z, l_lowest_position)) {
                                DoWaitWhileMoving = l_SavedDoMove;
                                TraceHelper.WriteError("MoveToPosition; Move Error");
                                throw new XFEApplicationException("Move Error (Set MoveToPosition)", XFEApplicationExceptionType.XDriveXMotorXpt01TimeOut);
                            }
                        }
                        // After the pre-move: restore waiting, go back to operation current, pause
                        // 100 ms on the unsignalled handle, and disarm the flag so only one Z move
                        // is reduced.
                        DoWaitWhileMoving = l_SavedDoMove;
                        CurrentPosition = ZMotorPositionValue;
                        ZCurrentDACCount = this.ZOperationDACCount;
                        // Reset keeps the handle unsignalled, so WaitOne acts as a plain 100 ms
                        // delay.
                        _waitHandle.Reset();
                        _waitHandle.WaitOne(100);
                        ForceStallCurrentReduction = false;
                    }
                }

                // Since we are using our own movement function we need to make sure we check the status.
                CurrentStat = GetMotorStatus(Axis);
                // The status is re-read after the pre-move. Anything other than Home or Normal,
                // such as Stalled, aborts with true before the main move.
                if (CurrentStat != MotorStatus.Home && CurrentStat != MotorStatus.Normal) return true;
                bool MoveSlowly = false;
                switch (Axis) {
                    case MotorAxis.X:
                        if (_moveSlowlyX) MoveSlowly = true;
                        break;
                    case MotorAxis.Z:
                        if (_moveSlowlyZ) MoveSlowly = true;
                        break;
                }
                if (MoveSlowly) {
                    // Moving using steps (Slow step).
                    if (MoveAbsoluteSlowly(Axis, Position))
                        throw new XFEApplicationException("Move Error (Set MoveToPosition)", XFEApplicationExceptionType.XDriveXMotorXpt01TimeOut);
                }
                else {
                    // Moving using steps.
                    if (MoveAbsolute(Axis, Position))
                        throw new XFEApplicationException("Move Error (Set MoveToPosition)", XFEApplicationExceptionType.XDriveXMotorXpt01TimeOut);
                }
                if (Axis == MotorAxis.X) {
                    // Arriving at X Load resets the plate height offset to 0.
                    if (MotorPositionToValue(MotorAxis.X, MotorPosition.Load) == Position) {
                        CurrentPlateHeightOffset = 0;
                    }
                    // Since we moved we need to update the door open timer on the X (unless we are at load)
                    if (ControllerMonitoring.DoorStatus) {
                        StartOpenDoorTimer();
                    }
                    else EndOpenDoorTimer();
                }
                MotorStatus move_stat = GetMotorStatus(Axis);
                TraceHelper.WriteInfo("MoveToPosition; final Move status " + move_stat.ToString());
            }
            catch (Exception ex) {
                // The error is published with axis and target, then rethrown unchanged.
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8Sim.MoveToPosition; Exception {0} {1} {2}", Axis.ToString(), Position.ToString(), ex.Message);
                throw;
            }
            return false;
        }

        #endregion


        #region Simulation EEPROM

        public double MotorBoardRevision {
            get {
                // The simulated board reports fixed revisions.
                return 1.0;
            }
        }

        public double MotorBootBlockRevision {
            get {
                return 1.0;
            }
        }

        /// <summary>
        /// Check if the EEPROM (in this case XDrive virtual file) was not initilized yet by e.g. StorageConfiguration.
        /// </summary>
        /// <returns></returns>
        public override bool IsEEPROMEmpty() {
            try {
                // Without a virtual EEPROM the store counts as empty. Otherwise a Z ZeroMain of 0
                // is the empty marker.
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable")) return true;
                if (ReadPositionFromEEPROM(MotorAxis.Z, MotorPosition.ZeroMain) == 0) return true;
                return false;
            }
            catch (Exception ex) {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8Sim (IsEEPROMEmpty) Exception {0} ", ex.Message);
                // A failed check reports not empty, so an error here does not trigger
                // initialisation.
                return false;
            }
        }

        /// <summary>
        /// Function to read stored positions from the EEPROM.
        /// </summary>
        /// <param name="Axis">Motor Axis</param>
        /// <param name="Position">Specific sensor/position to read</param>
        /// <returns>Value of the specified position from the EEPROM</returns>
        public override Int64 ReadPositionFromEEPROM(MotorAxis Axis, MotorPosition Position) {
            try {
                // With no virtual EEPROM, or for an axis and position pair not listed, 0 is
                // returned. That is indistinguishable from a stored 0.
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable")) return 0;
                switch (Axis) {
                    case MotorAxis.X:
                        switch (Position) {
                            case MotorPosition.Measure:
                                return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.XMeasure;
                            case MotorPosition.Load:
                                return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.XLoad;
                            case MotorPosition.Barcode:
                                return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.XBarcode;
                        }
                        break;
                    case MotorAxis.Z:
                        switch (Position) {
                            case MotorPosition.ZeroMain:
                                return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZMain;
                        }
                        break;
                }
                return 0;
            }
            catch (Exception ex) {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8Sim (ReadPositionFromEEPROM) Exception {0} ", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Function to read stored offsets from the EEPROM.
        /// </summary>
        /// <param name="Axis">Motor Axis</param>
        /// <param name="Position">Specific sensor/position to read</param>
        /// <returns>Value of the specified position from the EEPROM</returns>
        public override Int64 ReadOffsetFromEEPROM(MotorAxis Axis, MotorPosition Position) {
            try {
                // X has no offsets; only the six Z positions below are stored.
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable")) return 0;
                switch (Axis) {
                    case MotorAxis.X:
                        break;
                    case MotorAxis.Z:
                        switch (Position) {
                            case MotorPosition.BottomMix:
                                return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZBottomMixOffset;
                            case MotorPosition.Inject:
                                return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZInjectOffset;
                            case MotorPosition.WaitReagent:
                                return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZWaitOffset;
                            case MotorPosition.Measure:
                                return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZMeasureOffset;
                            case MotorPosition.Load:
                                return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZLoadOffset;
                            case MotorPosition.Strip:
                                return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZStripOffset;
                        }
                        break;
                }
                return 0;
            }
            catch (Exception ex) {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8Sim (ReadOffsetFromEEPROM) Exception {0} ", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Function to Offset positions to the EEPROM.
        /// </summary>
        /// <param name="Axis">Motor Axis</param>
        /// <param name="Position">Specific sensor/position to set</param>
        /// <param name="Value">Value to be set for the specified position</param>
        public override void SaveOffsetToEEPROM(MotorAxis Axis, MotorPosition Position, Int64 Value) {
            try {
                // Offsets are written only to the in-memory data, with no autosave here. They
                // reach the drive when SaveVirtualEEPROMToXDrive runs later, as in
                // SaveAllSettingsToEEPROM or any autosaving write.
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable")) return;
                switch (Axis) {
                    case MotorAxis.X:
                        break;
                    case MotorAxis.Z:
                        switch (Position) {
                            case MotorPosition.BottomMix:
                                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZBottomMixOffset = Value;
                                break;
                            case MotorPosition.Inject:
                                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZInjectOffset = Value;
                                break;
                            case MotorPosition.WaitReagent:
                                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZWaitOffset = Value;
                                break;
                            case MotorPosition.Measure:
                                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZMeasureOffset = Value;
                                break;
                            case MotorPosition.Load:
                                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZLoadOffset = Value;
                                break;
                            case MotorPosition.Strip:
                                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZStripOffset = Value;
                                break;
                        }
                        break;
                }
            }
            catch (Exception ex) {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8Sim (SaveOffsetToEEPROM) Exception {0} ", ex.Message);
            }
        }

        /// <summary>
        /// Fuction to Save motor position in the XDrive
        /// </summary>
        /// <param name="Axis">Motor Axis</param>
        /// <param name="Position">Specific sensor/position to set</param>
        /// <param name="Value">Value to be set for the specified position</param>
        public override void SavePositionToEEPROM(MotorAxis Axis, MotorPosition Position, Int64 Value) {
            try {
                // Unlisted axis and position pairs change nothing but still trigger the autosave
                // write below.
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable")) return;
                switch (Axis) {
                    case MotorAxis.X:
                        switch (Position) {
                            case MotorPosition.Measure:
                                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.XMeasure = Value;
                                break;
                            case MotorPosition.Load:
                                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.XLoad = Value;
                                break;
                            case MotorPosition.Barcode:
                                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.XBarcode = Value;
                                break;
                        }
                        break;
                    case MotorAxis.Z:
                        switch (Position) {
                            case MotorPosition.ZeroMain:
                                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZMain = Value;
                                break;
                        }
                        break;
                }
                // Each single write persists the whole virtual EEPROM while autosave is on.
                // SaveAllSettingsToEEPROM turns it off to make one write for the batch.
                if (_autosave) ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).SaveVirtualEEPROMToXDrive();
            }
            catch (Exception ex) {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8Sim (SavePositionToEEPROM) Exception {0} ", ex.Message);
            }
        }

        /// <summary>
        /// Save All the settings back to the EEPROM
        /// </summary>
        /// <remarks>
        /// Called after the calibration and after the user edits the values in the Unit Configuration page
        /// </remarks>
        public override void SaveAllSettingsToEEPROM() {
            try {
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable")) return;
                // Autosave is off for the batch so the individual saves do not each rewrite the
                // drive. It is re-enabled just before the single final save.
                _autosave = false;
                // Values come from the working configuration; positions for X Measure, Load,
                // Barcode and Z ZeroMain, then the six Z offsets.
                Int64 PositionValue = GetMotorPositionValue(MotorAxis.X, MotorPosition.Measure);
                this.SavePositionToEEPROM(MotorAxis.X, MotorPosition.Measure, PositionValue);
                PositionValue = GetMotorPositionValue(MotorAxis.X, MotorPosition.Load);
                this.SavePositionToEEPROM(MotorAxis.X, MotorPosition.Load, PositionValue);
                PositionValue = GetMotorPositionValue(MotorAxis.X, MotorPosition.Barcode);
                this.SavePositionToEEPROM(MotorAxis.X, MotorPosition.Barcode, PositionValue);
                PositionValue = GetMotorPositionValue(MotorAxis.Z, MotorPosition.ZeroMain);
                this.SavePositionToEEPROM(MotorAxis.Z, MotorPosition.ZeroMain, PositionValue);
                Int64 OffsetValue = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.BottomMix);
                this.SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.BottomMix, OffsetValue);
                OffsetValue = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Inject);
                this.SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.Inject, OffsetValue);
                OffsetValue = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.WaitReagent);
                this.SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.WaitReagent, OffsetValue);
                OffsetValue = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Measure);
                this.SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.Measure, OffsetValue);
                OffsetValue = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Load);
                this.SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.Load, OffsetValue);
                OffsetValue = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Strip);
                this.SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.Strip, OffsetValue);
                // The remaining settings go through the EEPROM properties, which call
                // SaveSettingToEEPROM and therefore also skip autosave while it is off.
                this.MaximumDoorOpenTimeEEPROM = this.MaximumDoorOpenTime;
                this.ZStallCurrentEEPROM = Convert.ToInt32(this.ZStallDACCount);
                this.ZOperationCurrentEEPROM = Convert.ToInt32(this.ZOperationDACCount);
                this.MixDwellTimeEEPROM = this.AgitationDwellTime;
                this.MixStrokeLengthEEPROM = this.AgitationStrokeLength;
                this.MixSpeedEEPROM = this.AgitationSpeed;
                _autosave = true;
                ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).SaveVirtualEEPROMToXDrive();
            }
            catch (Exception ex) {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8Sim (SaveAllSettingsToEEPROM) Exception {0} ", ex.Message);
            }
        }

        /// <summary>
        /// Read a specific setting from EEPROM
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        public override object ReadSettingFromEEPROM(string Name) {
            try {
                // Unavailable returns a zero boxed as the setting's stored type; unknown names
                // return a boxed int 0. The Int64 properties below unbox with (Int64) and expect a
                // boxed long.
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable")) return DefaultSettingValue(Name);
                // Names are case-sensitive here, unlike GetSpecialProperty.
                switch (Name) {
                    case "XMeasure":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.XMeasure;
                    case "XBarcode":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.XBarcode;
                    case "XLoad":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.XLoad;
                    case "ZMain":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZMain;
                    case "ZMeasureOffset":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZMeasureOffset;
                    case "ZLoadOffset":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZLoadOffset;
                    case "ZStripOffset":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZStripOffset;
                    case "ZWaitOffset":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZWaitOffset;
                    case "ZInjectOffset":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZInjectOffset;
                    case "ZBottomMixOffset":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZBottomMixOffset;
                    case "MaximumDoorOpenTime":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.MaxOpenDoorTime;
                    case "ZStallCurrent":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZStallCurrent;
                    case "ZOperationCurrent":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZOperationCurrent;
                    case "MixDwellTime":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.MixDwellTime;
                    case "MixStrokeLength":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.MixStrokeLength;
                    case "MixSpeed":
                        return ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.MixSpeed;
                }
                return 0;
            }
            catch (Exception ex) {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8Sim (ReadSettingFromEEPROM) Exception {0} ", ex.Message);
                return DefaultSettingValue(Name);
            }
        }

        /// <summary>
        /// Zero boxed as the stored type of the named setting
        /// </summary>
        private static object DefaultSettingValue(string Name) {
            if (Name == "MaximumDoorOpenTime" || Name == "ZStallCurrent" || Name == "ZOperationCurrent") return (Int32)0;
            return (Int64)0;
        }

        /// <summary>
        /// Save a specific setting to EEPROM
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Value"></param>
        public override void SaveSettingToEEPROM(string Name, object Value) {
            try {
                // Value must be boxed as exactly the listed type: Int64, or Int32 for door time
                // and the two currents. Any other boxed type throws on unboxing, and the exception
                // is only published.
                if (!(bool)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable")) return;
                switch (Name) {
                    case "XMeasure":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.XMeasure = (Int64)Value;
                        break;
                    case "XBarcode":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.XBarcode = (Int64)Value;
                        break;
                    case "XLoad":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.XLoad = (Int64)Value;
                        break;
                    case "ZMain":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZMain = (Int64)Value;
                        break;
                    case "ZMeasureOffset":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZMeasureOffset = (Int64)Value;
                        break;
                    case "ZLoadOffset":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZLoadOffset = (Int64)Value;
                        break;
                    case "ZStripOffset":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZStripOffset = (Int64)Value;
                        break;
                    case "ZWaitOffset":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZWaitOffset = (Int64)Value;
                        break;
                    case "ZInjectOffset":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZInjectOffset = (Int64)Value;
                        break;
                    case "ZBottomMixOffset":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZBottomMixOffset = (Int64)Value;
                        break;
                    case "MaximumDoorOpenTime":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.MaxOpenDoorTime = (Int32)Value;
                        break;
                    case "ZStallCurrent":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZStallCurrent = (Int32)Value;
                        break;
                    case "ZOperationCurrent":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.ZOperationCurrent = (Int32)Value;
                        break;
                    case "MixDwellTime":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.MixDwellTime = (Int64)Value;
                        break;
                    case "MixStrokeLength":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.MixStrokeLength = (Int64)Value;
                        break;
                    case "MixSpeed":
                        ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).VEEPROMData.MotorData.MixSpeed = (Int64)Value;
                        break;
                }
                // When autosave is on, each named write persists the whole virtual EEPROM
                // immediately.
                if (_autosave) ((ControllerMonitoringXFe_8Sim)ControllerMonitoring).SaveVirtualEEPROMToXDrive();
            }
            catch (Exception ex) {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8Sim (SaveSettingToEEPROM) Exception {0} ", ex.Message);
            }
        }

        /// <summary>
        /// Access to load XDrive value offset from EEPROM/XDrive
        /// </summary>
        public Int64 XMeasurePosEEPROM {
            get {
                // This unboxes the stored Int64 and round-trips through the named setting.
                return (Int64)ReadSettingFromEEPROM("XMeasure");
            }
            set {
                SaveSettingToEEPROM("XMeasure", value);
            }
        }

        /// <summary>
        /// Access to load XDrive value offset from EEPROM/XDrive
        /// </summary>
        public Int64 XBarcodePosEEPROM {
            get {
                return (Int64)ReadSettingFromEEPROM("XBarcode");
            }
            set {
                SaveSettingToEEPROM("XBarcode", value);
            }
        }

        /// <summary>
        /// Access to load XDrive value offset from EEPROM/XDrive
        /// </summary>
        public Int64 XLoadPosEEPROM {
            get {
                return (Int64)ReadSettingFromEEPROM("XLoad");
            }
            set {
                SaveSettingToEEPROM("XLoad", value);
            }
        }

        /// <summary>
        /// Access to load XDrive value offset from EEPROM/XDrive
        /// </summary>
        public Int64 ZMainPosEEPROM {
            get {
                return (Int64)ReadSettingFromEEPROM("ZMain");
            }
            set {
                SaveSettingToEEPROM("ZMain", value);
            }
        }

        /// <summary>
        /// Access to load XDrive value offset from EEPROM/XDrive
        /// </summary>
        public Int64 ZMeasurePosOffsetEEPROM {
            get {
                return (Int64)ReadSettingFromEEPROM("ZMeasureOffset");
            }
            set {
                SaveSettingToEEPROM("ZMeasureOffset", value);
            }
        }

        /// <summary>
        /// Access to load XDrive value offset from EEPROM/XDrive
        /// </summary>
        public Int64 ZLoadPosOffsetEEPROM {
            get {
                return (Int64)ReadSettingFromEEPROM("ZLoadOffset");
            }
            set {
                SaveSettingToEEPROM("ZLoadOffset", value);
            }
        }

        /// <summary>
        /// Access to load XDrive value offset from EEPROM/XDrive
        /// </summary>
        public Int64 ZStripPosOffsetEEPROM {
            get {
                return (Int64)ReadSettingFromEEPROM("ZStripOffset");
            }
            set {
                SaveSettingToEEPROM("ZStripOffset", value);
            }
        }

        /// <summary>
        /// Access to load XDrive value offset from EEPROM/XDrive
        /// </summary>
        public Int64 ZWaitPosOffsetEEPROM {
            get {
                return (Int64)ReadSettingFromEEPROM("ZWaitOffset");
            }
            set {
                SaveSettingToEEPROM("ZWaitOffset", value);
            }
        }

        /// <summary>
        /// Access to load XDrive value offset from EEPROM/XDrive
        /// </summary>
        public Int64 ZInjectPosOffsetEEPROM {
            get {
                return (Int64)ReadSettingFromEEPROM("ZInjectOffset");
            }
            set {
                SaveSettingToEEPROM("ZInjectOffset", value);
            }
        }

        /// <summary>
        /// Access to load XDrive value offset from EEPROM/XDrive
        /// </summary>
        public Int64 ZBottomMixOffsetEEPROM {
            get {
                return (Int64)ReadSettingFromEEPROM("ZBottomMixOffset");
            }
            set {
                SaveSettingToEEPROM("ZBottomMixOffset", value);
            }
        }

        /// <summary>
        /// Access to maximum door open time value offset from EEPROM/XDrive
        /// </summary>
        public Int32 MaximumDoorOpenTimeEEPROM {
            get {
                // The stored door time is an Int32, so this property unboxes as Int32, unlike the
                // Int64 positions.
                return (Int32)ReadSettingFromEEPROM("MaximumDoorOpenTime");
            }
            set {
                SaveSettingToEEPROM("MaximumDoorOpenTime", value);
            }
        }

        /// <summary>
        /// Access to Z Stall Current value offset from EEPROM/XDrive
        /// </summary>
        public Int32 ZStallCurrentEEPROM {
            get {
                // The Z currents are stored as Int32; the setter passes a boxed int, matching the
                // cast in SaveSettingToEEPROM.
                return (Int32)ReadSettingFromEEPROM("ZStallCurrent");
            }
            set {
                SaveSettingToEEPROM("ZStallCurrent", value);
            }
        }

        /// <summary>
        /// Access to Z Operation Current value offset from EEPROM/XDrive
        /// </summary>
        public Int32 ZOperationCurrentEEPROM {
            get {
                return (Int32)ReadSettingFromEEPROM("ZOperationCurrent");
            }
            set {
                SaveSettingToEEPROM("ZOperationCurrent", value);
            }
        }

        /// <summary>
        /// Access to Mix Dwell Time value offset from EEPROM/XDrive
        /// </summary>
        public Int64 MixDwellTimeEEPROM {
            get {
                // The mix settings are stored as Int64 and are read and written through the named
                // setting.
                return (Int64)ReadSettingFromEEPROM("MixDwellTime");
            }
            set {
                SaveSettingToEEPROM("MixDwellTime", value);
            }
        }

        /// <summary>
        /// Access to Mix Stroke Length value offset from EEPROM/XDrive
        /// </summary>
        public Int64 MixStrokeLengthEEPROM {
            get {
                return (Int64)ReadSettingFromEEPROM("MixStrokeLength");
            }
            set {
                SaveSettingToEEPROM("MixStrokeLength", value);
            }
        }

        /// <summary>
        /// Access to Mix Speed value offset from EEPROM/XDrive
        /// </summary>
        public Int64 MixSpeedEEPROM {
            get {
                return (Int64)ReadSettingFromEEPROM("MixSpeed");
            }
            set {
                SaveSettingToEEPROM("MixSpeed", value);
            }
        }

        #endregion


    }
}
