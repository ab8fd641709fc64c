/*
 * Drives the tray and probe axes with four-byte commands to the motor board and waits for each
 * move by reading the position back. Each public move first checks the link and asks the common
 * base's PreMoveAction whether it may go. It then sends its command, marks the axis moving, waits
 * in WaitWhileMoving if DoWaitWhileMoving is set, records the result with SetPosition and returns
 * PostMoveAction's answer. A true return means the move was blocked, refused or stalled. The two
 * moving flags are the only motion state kept here: sending a command sets them, and only
 * WaitWhileMoving or StopMotors clears them. After an unwaited move, IsMotorMoving therefore stays
 * true until something waits.
 */
using System;
using System.Threading;

using ElvaVio.Util;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace ControllerBase
{
    /// <summary>
    /// Tray (X) and probe (Z) motors on the motor board: home (153), absolute move (157), relative
    /// move (158) and position read (160). A move is over once the position read back stops
    /// changing; the models override what their boards do differently.
    /// </summary>
    public abstract class ControllerMotorBase : ControllerMotorCommonBase
    {
        #region Data Members
        /// <summary>
        /// Paces the position reads in WaitWhileMoving: one read per 100 ms.
        /// </summary>
        private const int PollIntervalInMilliseconds = 100;
        /// <summary>
        /// A move still changing after 60000 ms is treated as stalled. The check runs only after a
        /// read that showed a change.
        /// </summary>
        private const int MoveTimeoutInMilliseconds = 60000;

        /// <summary>
        /// Only paces the polling loop. It is reset before each wait and nothing in this class sets
        /// it, so each WaitOne lasts the full interval.
        /// </summary>
        private readonly EventWaitHandle _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Set when a command goes to the board and cleared by WaitWhileMoving or StopMotors.
        /// IsMotorMoving and GetMotorStatus answer from these flags, not from the board.
        /// </summary>
        private bool _xMoving;
        private bool _zMoving;
        #endregion

        #region Constructor
        public ControllerMotorBase(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
        }
        #endregion

        #region Board commands
        private static byte AxisByte(MotorAxis Axis)
        {
            // Second byte of the absolute move: 128 for a probe axis, 0 for the tray.
            return MotorPositionMap.IsZ(Axis) ? (byte)128 : (byte)0;
        }

        private void CheckConnected(string Operation)
        {
            // Checked before a command is built, so a lost link surfaces as CommunicationLinkDown
            // rather than as a send error.
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
                throw new XFEInstrumentControllerException("Lost communication (" + Operation + ")",
                    XFEInstrumentControllerExceptionType.CommunicationLinkDown);
            }
        }

        private void SetMoving(MotorAxis Axis, bool Moving)
        {
            // All probe axes share one flag and all tray axes the other, as MotorPositionMap.IsZ
            // decides.
            if (MotorPositionMap.IsZ(Axis))
                _zMoving = Moving;
            else
                _xMoving = Moving;
        }

        /// <summary>
        /// Sends the home command without waiting for the axis to get there.
        /// </summary>
        public void SendHomeAxisCommand(MotorAxis Axis)
        {
            CheckConnected("SendHomeAxisCommand");
            // Home uses its own axis byte, 2 for the probes and 1 for the tray, unlike the
            // position read and the moves.
            byte[] SendBytes = new byte[4] { 153, MotorPositionMap.IsZ(Axis) ? (byte)2 : (byte)1, 0, 0 };
            byte[] Response = new byte[4];
            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Motors, SendBytes, Response, true);
            }
            catch
            {
                // Any send failure becomes SendDataError and the underlying exception is not
                // passed on; the moving flag is then not set.
                throw new XFEApplicationException("Communication Error (HomeAxis)", XFEApplicationExceptionType.SendDataError);
            }
            // Set only after SendAndGet returned, so IsMotorMoving turns true only for a home that
            // was actually sent.
            SetMoving(Axis, true);
        }

        /// <summary>
        /// Three-byte position read; only the low 16 bits count, sign-extended.
        /// </summary>
        public override long GetPositionValue(MotorAxis Axis)
        {
            CheckConnected("GetPositionValue");
            // 1 selects the probes and 0 the tray.
            byte[] SendBytes = new byte[4] { 160, MotorPositionMap.IsZ(Axis) ? (byte)1 : (byte)0, 0, 0 };
            byte[] Response = new byte[4];
            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Motors, SendBytes, Response, true);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (GetPositionValue)", XFEApplicationExceptionType.SendDataError);
            }
            // Cast to short so the word is signed: a word of 65535 gives -1, and 32768 gives
            // -32768.
            return (short)BitHelper.MakeWord(Response[3], Response[2]);
        }

        public override bool HomeAxis(MotorAxis Axis)
        {
            TraceHelper.WriteInfo("HomeAxis; Axis = {0}", Axis.ToString());
            // A blocked home returns true without sending anything and without setting
            // MotionError.
            if (PreMoveAction(Axis, MotorPosition.POS_Home, 0))
            {
                return true;
            }
            // Announced before the command, so listeners see Homing even if the send then throws.
            doMotorStateChange(Axis, true, MotorStatus.Homing, false);
            SendHomeAxisCommand(Axis);
            // The first-home flags are cleared only after SendHomeAxisCommand returned, so a
            // throwing send leaves them set.
            if (MotorPositionMap.IsZ(Axis))
                FirstZHome = false;
            else
                FirstXHome = false;
            // When DoWaitWhileMoving is false the wait is skipped, and the value read next is
            // wherever the axis happens to be at that moment.
            if (DoWaitWhileMoving && WaitWhileMoving(Axis))
            {
                return true;
            }
            // Home is recorded at the value read back from the board, not at the stored home
            // position.
            SetPosition(Axis, MotorPosition.POS_Home, GetPositionValue(Axis));
            return PostMoveAction(Axis, MotorPosition.POS_Home);
        }

        public override bool MoveToPosition(MotorAxis Axis, long Position)
        {
            TraceHelper.WriteInfo("MoveToPosition; {0} {1} ", Axis.ToString(), Position.ToString());
            // The link is checked before PreMoveAction, so even a move that would be blocked
            // throws when the link is down.
            CheckConnected("MoveToPosition");
            // The target is named by its value. If 500 is the resolved Measure value, the move is
            // recorded as POS_Measure; an unmatched value is recorded as POS_Unknown.
            MotorPosition named = ValueToMotorPosition(Axis, Position);
            if (PreMoveAction(Axis, named, Position))
            {
                MotionError = true;
                return true;
            }
            // The target is sent as 16 bits. Values outside -32768..32767 wrap, so 70000 goes out
            // as 4464.
            byte[] SendBytes = new byte[4] { 157, AxisByte(Axis), BitHelper.HiByte((short)Position), BitHelper.LoByte((short)Position) };
            byte[] Response = new byte[4];
            // Moving is announced before the send, and a send failure turns it into FAILED before
            // the exception is thrown.
            doMotorStateChange(Axis, true, MotorStatus.MOTOR_Moving, false);
            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Motors, SendBytes, Response, true);
            }
            catch
            {
                doMotorStateChange(Axis, false, MotorStatus.FAILED, false);
                throw new XFEApplicationException("Communication Error (MoveToPosition)", XFEApplicationExceptionType.SendDataError);
            }
            // A non-zero second byte means the board refused the move.
            if (Response[1] != 0)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.MoveToPosition; Acceptance error");
                MotionError = true;
                doMotorStateChange(Axis, false, MotorStatus.FAILED, false);
                return true;
            }
            SetMoving(Axis, true);
            if (DoWaitWhileMoving && WaitWhileMoving(Axis))
            {
                return true;
            }
            // On success the requested value is recorded, not a value read back from the board.
            SetPosition(Axis, named, Position);
            return PostMoveAction(Axis, named);
        }

        protected override void Move(MotorAxis Axis, MotorPosition Position)
        {
            long value = MotorPositionToValue(Axis, Position);
            // Home goes through HomeAxis so that the board's own home command is used; every other
            // position is sent by value.
            if (MotorPositionMap.Slot(Axis, Position) == MotorPosition.POS_Home)
            {
                HomeAxis(Axis);
                return;
            }
            if (!MoveToPosition(Axis, value))
            {
                // MoveToPosition recorded the name it found by value. That name can differ from
                // the requested one when two positions share a value or the name is missing from
                // ValueToMotorPosition's list, so this records the requested name over it. A
                // failed move keeps whatever MoveToPosition left.
                SetPosition(Axis, Position, value);
            }
        }

        /// <summary>
        /// Direction 1 moves towards larger values; the count goes in bytes 2 and 3.
        /// </summary>
        public override bool MoveMotorNumSteps(MotorAxis Axis, long Direction, long NumSteps, long PositionToGo)
        {
            // Zero steps send nothing and return false, the same answer as a successful move.
            if (NumSteps == 0)
            {
                return false;
            }
            CheckConnected("MoveMotorNumSteps");
            if (PreMoveAction(Axis, MotorPosition.POS_Unknown, PositionToGo))
            {
                return true;
            }
            // Probe axes get 128 for Direction 1 and 192 otherwise. The tray gets 0 for any
            // non-zero Direction and 64 for 0. So Direction 2 counts as 1 on the tray but not on
            // the probes.
            byte direction = MotorPositionMap.IsZ(Axis) ? (Direction == 1 ? (byte)128 : (byte)192) : (Direction != 0 ? (byte)0 : (byte)64);
            // NumSteps is cut to 16 bits, like MoveToPosition's target.
            byte[] SendBytes = new byte[4] { 158, direction, BitHelper.HiByte((short)NumSteps), BitHelper.LoByte((short)NumSteps) };
            byte[] Response = new byte[4];
            try
            {
                ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Motors, SendBytes, Response, true);
            }
            catch
            {
                throw new XFEApplicationException("Communication Error (MoveMotorNumSteps)", XFEApplicationExceptionType.SendDataError);
            }
            SetMoving(Axis, true);
            if (DoWaitWhileMoving && WaitWhileMoving(Axis))
            {
                return true;
            }
            // There is no SetPosition here: the recorded named position and value stay as they
            // were, and only PostMoveAction's answer is returned.
            return PostMoveAction(Axis, MotorPosition.POS_Unknown);
        }

        public override bool IsMotorMoving(MotorAxis Axis)
        {
            return MotorPositionMap.IsZ(Axis) ? _zMoving : _xMoving;
        }

        /// <summary>
        /// Polls the position until two reads agree. True when the move was stopped or did not
        /// end in time, which counts as a stall.
        /// </summary>
        public override bool WaitWhileMoving(MotorAxis Axis)
        {
            DateTime start = DateTime.Now;
            long last = GetPositionValue(Axis);
            while (true)
            {
                _waitHandle.Reset();
                // The loop ends on the first interval without a change. Reads of 100, 180 and 180
                // stop after the third read.
                _waitHandle.WaitOne(PollIntervalInMilliseconds);
                long current = GetPositionValue(Axis);
                if (current == last)
                {
                    break;
                }
                last = current;
                // ForceStop and the timeout are checked only after a read that changed. A stop set
                // while the axis stands still therefore ends the loop through the equal-read
                // branch instead.
                if (ForceStop || (DateTime.Now - start).TotalMilliseconds > MoveTimeoutInMilliseconds)
                {
                    SetMoving(Axis, false);
                    // Sets MotionError and reports Stalled; the caller sees true and skips
                    // recording the position.
                    MotionError = true;
                    doMotorStateChange(Axis, false, MotorStatus.Stalled, false);
                    return true;
                }
            }
            // Normal end: the flag clears, and false lets the caller record the target.
            SetMoving(Axis, false);
            return false;
        }

        public override MotorStatus GetMotorStatus(MotorAxis Axis)
        {
            if (IsMotorMoving(Axis))
            {
                return MotorStatus.MOTOR_Moving;
            }
            // After a move, the answer depends on MotionError: a stalled or refused move keeps
            // reporting Stalled until a later SetPosition clears it.
            return MotionError ? MotorStatus.Stalled : MotorStatus.Idle;
        }

        /// <summary>
        /// Blocks further moves until ForceStop is cleared.
        /// </summary>
        public override bool StopMotors()
        {
            // Only local state changes here; no command goes to the board. PreMoveAction then
            // refuses every move while ForceStop stays set.
            ForceStop = true;
            _xMoving = false;
            _zMoving = false;
            return true;
        }
        #endregion
    }
}
