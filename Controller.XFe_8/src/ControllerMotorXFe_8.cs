/*
 * Drives the X and Z motor axes of an XFe_8 controller by building four-byte commands for the
 * motors board, sending them through ControllerMonitoring.XFECommunication and blocking in
 * WaitForMotorToStop until the axis stops. MoveToPosition combines the other members: it may home
 * an axis first, may split a Z move into a reduced-current stage and a normal stage, and then
 * picks MoveAbsolute or MoveAbsoluteSlowly from the slow-move flags. Each move is wrapped in
 * PreMoveAction and PostMoveAction and bracketed by doMotorStateChange, which marks the axis
 * moving before the send and idle again afterwards. Board flags are read from the first byte of
 * GetBoardStatus2, or written with two commands separated by a fixed 100 ms pause. Calibration
 * values live in the monitoring object's VEEPROMData and are persisted through
 * SaveVirtualEEPROMToXDrive, either after each write or once at the end of a bulk save.
 */
using MIRONO.Infrastructure.Diagnostics;

using System;
using ElvaVio.Util;
using System.Threading;

using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;

using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Controller.XFe_8
{
   /// <summary>
   /// The move and home methods share one return convention: true means the action did not finish
   /// as asked (pre-move refusal, stall, bad post-move check or failed homing), false means it
   /// finished or nothing had to be done, and communication failures surface as exceptions.
   /// </summary>
   public class ControllerMotorXFe_8:ControllerBase.ControllerMotorBase
   {

      #region[Constructor]
      /// <summary>
      /// The wait handle starts unsignalled and nothing in this class sets it, so each later Reset
      /// followed by WaitOne(100) is a fixed 100 ms pause. _forceGrippers starts true, so the first
      /// qualifying Z move may switch the grippers on; a home clears it. The base call stores 3600
      /// as the X value for MotorPosition.Open.
      /// </summary>
      public ControllerMotorXFe_8(IControllerMonitoring InstrMon, IConfigurationService configurationService)
         : base(InstrMon, configurationService)
      {
         _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);


         _moveSlowlyX = false;
         _moveSlowlyZ = false;
         this.MinimumFirmware = 0.2;
         _forceGrippers = true;
         base.SetMotorPositionValue(MotorAxis.X, MotorPosition.Open, 3600, true);
      }
      #endregion

      #region[Methods]

      #region[public]
      /// <summary>
      /// Moves an axis by a relative step count with command 158 and waits for it to stop. Returns
      /// false without sending anything when NumSteps is 0, true when PreMoveAction refuses or a
      /// waited move ends Stalled, and false after a completed move. Unlike the absolute moves, it
      /// does not check Connected first and does not call PostMoveAction.
      /// </summary>
      public Boolean MoveMotorNumStepsSlowly(MotorAxis Axis, Int64 Direction, Int64 NumSteps, Int64 PositionToGo)
      {
         TraceHelper.WriteInfo("MoveMotorNumStepsSlowly; Axis {0} Direction {1} NumSteps {2}", Axis, Direction, NumSteps);

         if (NumSteps == 0)
         {
            return false;
         }

         // PositionToGo only reaches PreMoveAction, for its Z door and gripper checks; the command
         // itself carries NumSteps.
         if (PreMoveAction(Axis, MotorPosition.None, PositionToGo) == true)
         {
            return true;
         }

         Byte[] SendBytes = new Byte[4] { 158, 0, 0, 0 };
         Byte[] Response = new Byte[4] { 0, 0, 0, 0 };


         // Byte 1 carries the axis and direction in its top two bits: 128 selects Z, and 64 is
         // added for X when Direction is 0 and for Z when Direction is anything but 1. Other axes
         // leave byte 1 at 0.
         switch (Axis)
         {
            case MotorAxis.X:
               {
                  if (Direction != 0)
                  {
                     SendBytes[1] = 0;
                  }
                  else
                  {
                     SendBytes[1] = 64;
                  }

                  break;

               }

            case MotorAxis.Z:
               {
                  if (Direction == 1)
                  {
                     SendBytes[1] = 128;
                  }
                  else
                  {
                     SendBytes[1] = 192;
                  }
                  break;

               }
            default: { break; }
         }


         // Counts above 16 bits are clamped to 20 bits (1048575), and bits 16 to 19 go into the
         // low nibble of byte 1, below the axis and direction bits. Example: 70000 is 0x11170, so
         // byte 1 gains 1 and the remaining 0x1170 (4464) goes into bytes 2 and 3.
         if (NumSteps > 65535)
         {
            if (NumSteps > 1048575)
            {
               NumSteps = 1048575;
            }

            Int64 Temp = NumSteps;
            Temp >>= 16;
            Int64 Temp1 = SendBytes[1] | Temp;
            SendBytes[1] = (Byte)Temp1;
         }
         // The Int16 cast keeps only the low 16 bits, so the high bits have to be placed in byte 1
         // before this step; BitHelper splits the 16 bits into bytes 2 and 3.
         SendBytes[2] = BitHelper.HiByte((Int16)NumSteps);
         SendBytes[3] = BitHelper.LoByte((Int16)NumSteps);


         try
         {
            // The axis is marked moving before the send, so each failure path below clears it
            // again with doMotorStateChange before it throws or returns.
            doMotorStateChange(Axis, true, MotorStatus.Invalid, false);
            ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Motors, SendBytes, Response, true);

            // A nonzero second response byte means the board did not accept the command. This
            // throw is caught by the outer catch, so this path publishes both the acceptance error
            // and the send error and clears the state twice before the final exception leaves the
            // method.
            if (Response[1] != 0)
            {
               ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8.MoveMotorNumStepsSlowly; Acceptance error");
               doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
               throw new XFEApplicationException("Communication Error (MoveMotorNumStepsSlowly)", XFEApplicationExceptionType.SendDataError);
            }

            try
            {
               // Blocks until the board reports that the axis stopped; any failure becomes an
               // XFEApplicationException, which the outer catch replaces again with its own.
               WaitForMotorToStop(Axis);
            }
            catch
            {
               ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8.MoveMotorNumStepsSlowly; Wait error");
               doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
               throw new XFEApplicationException("Communication Error (MoveMotorNumStepsSlowly)", XFEApplicationExceptionType.SendDataError);
            }

            //still stalling, return so that the home process continues
            if (DoWaitWhileMoving == true && GetMotorStatus(Axis) == MotorStatus.Stalled)
            {
               // The stall check runs only when DoWaitWhileMoving is set, so a caller that does
               // not wait gets false here even for a stalled axis.
               TraceHelper.WriteWarning("MoveMotorNumStepsSlowly; STALL DETECTED");
               doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
               return true;
            }
         }
         catch
         {
            ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8.MoveMotorNumStepsSlowly; Send error");
            doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
            throw new XFEApplicationException("Communication Error (MoveMotorNumStepsSlowly)", XFEApplicationExceptionType.SendDataError);
         }

         TraceHelper.WriteInfo("MoveMotorNumStepsSlowly; Move slowly is done");
         doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
         return false;

      }

      /// <summary>
      /// Moves an axis to an absolute value with command 157: byte 1 is 0 for X or 128 for Z, and
      /// bytes 2 and 3 hold the target. Targets outside the Int16 range wrap in the cast, so 40000
      /// is sent as 0x9C40, which is -25536. Returns true on a pre-move refusal, a stall while
      /// waiting or a true post-move check, and false after a finished move.
      /// </summary>
      public Boolean MoveAbsolute(MotorAxis Axis, Int64 Position)
      {
         TraceHelper.WriteInfo("MoveAbsolute; Axis {0} Direction {1} ", Axis, Position);

         // The link is checked before PreMoveAction, so no gripper or door side effects happen
         // while the link is down.
         if (!ControllerMonitoring.XFECommunication.Connected)
         {
            throw new XFEInstrumentControllerException("Lost communication (MoveAbsolute)",
               XFEInstrumentControllerExceptionType.CommunicationLinkDown);
         }

         // MotorPosition.None is passed together with the raw Position, so PreMoveAction bases its
         // Z checks on this value.
         if (PreMoveAction(Axis, MotorPosition.None, Position) == true)
         {
            return true;
         }

         Byte[] SendBytes = new Byte[4] { 157, 0, 0, 0 };
         Byte[] Response = new Byte[4] { 0, 0, 0, 0 };



         switch (Axis)
         {
            case MotorAxis.X:
               {
                  SendBytes[1] = 0;

                  break;

               }

            case MotorAxis.Z:
               {
                  SendBytes[1] = 128;
                  break;

               }
            default: { break; }
         }


         SendBytes[2] = BitHelper.HiByte((Int16)Position);
         SendBytes[3] = BitHelper.LoByte((Int16)Position);


         try
         {
            doMotorStateChange(Axis, true, MotorStatus.Invalid, false);
            ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Motors, SendBytes, Response, true);

            // Same acceptance handling and catch nesting as MoveMotorNumStepsSlowly: both this
            // error and the outer send error are published.
            if (Response[1] != 0)
            {
               ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8.MoveAbsolute; Acceptance error");
               doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
               throw new XFEApplicationException("Communication Error (MoveAbsolute)",
                                                    XFEApplicationExceptionType.SendDataError);
            }

            try
            {
               WaitForMotorToStop(Axis);
            }
            catch
            {
               ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8.MoveAbsolute; Wait error");
               doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
               throw new XFEApplicationException("Communication Error (MoveAbsolute)", XFEApplicationExceptionType.SendDataError);
            }

            //still stalling, return so that the home process continues
            if (DoWaitWhileMoving == true && GetMotorStatus(Axis) == MotorStatus.Stalled)
            {
               TraceHelper.WriteWarning("MoveAbsolute; STALL DETECTED");
               doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
               return true;
            }
            // A true result from the post-move check inside the try clears the moving state and is
            // returned directly, so the trace below is skipped on that path.
            if (PostMoveAction(Axis, MotorPosition.Invalid) == true)
            {
               doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
               return true;
            }
         }
         catch
         {
            ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8.MoveAbsolute; Send error");
            doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
            throw new XFEApplicationException("Communication Error (MoveAbsolute)", XFEApplicationExceptionType.SendDataError);
         }


         // On a normal finish the state is cleared first and PostMoveAction runs a second time,
         // now with MotorPosition.None; its result is ignored and the method returns false.
         TraceHelper.WriteInfo("MoveAbsolute; Absolute Move is done");
         doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
         PostMoveAction(Axis, MotorPosition.None);
         return false;

      }

      /// <summary>
      /// Same exchange as MoveAbsolute but with command 162; MoveToPosition picks it when the
      /// slow-move flag of the axis is set. Byte 1 and bytes 2 and 3 use the same axis bit and
      /// Int16 target encoding.
      /// </summary>
      public Boolean MoveAbsoluteSlowly(MotorAxis Axis, Int64 Position)
      {
         TraceHelper.WriteInfo("MoveAbsoluteSlowly; Axis {0} Direction {1} ", Axis, Position);

         if (!ControllerMonitoring.XFECommunication.Connected)
         {
            throw new XFEInstrumentControllerException("Lost communication (MoveAbsoluteSlowly)",
               XFEInstrumentControllerExceptionType.CommunicationLinkDown);
         }

         if (PreMoveAction(Axis, MotorPosition.None, Position) == true)
         {
            return true;
         }

         Byte[] SendBytes = new Byte[4] { 162, 0, 0, 0 };
         Byte[] Response = new Byte[4] { 0, 0, 0, 0 };



         switch (Axis)
         {
            case MotorAxis.X:
               {
                  SendBytes[1] = 0;

                  break;

               }

            case MotorAxis.Z:
               {
                  SendBytes[1] = 128;
                  break;

               }
            default: { break; }
         }


         SendBytes[2] = BitHelper.HiByte((Int16)Position);
         SendBytes[3] = BitHelper.LoByte((Int16)Position);


         try
         {
            doMotorStateChange(Axis, true, MotorStatus.Invalid, false);
            ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Motors, SendBytes, Response, true);

            if (Response[1] != 0)
            {
               ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8.MoveAbsoluteSlowly; Acceptance error");
               doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
               throw new XFEApplicationException("Communication Error (MoveAbsoluteSlowly)",
                                                    XFEApplicationExceptionType.SendDataError);
            }

            try
            {
               WaitForMotorToStop(Axis);
            }
            catch
            {
               ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8.MoveAbsoluteSlowly; Wait error");
               doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
               throw new XFEApplicationException("Communication Error (MoveAbsoluteSlowly)", XFEApplicationExceptionType.SendDataError);
            }

            //still stalling, return so that the home process continues
            if (DoWaitWhileMoving == true && GetMotorStatus(Axis) == MotorStatus.Stalled)
            {
               TraceHelper.WriteWarning("MoveAbsoluteSlowly; STALL DETECTED");
               doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
               return true;
            }
            // Here a true post-move result returns at once, before the doMotorStateChange call
            // that MoveAbsolute makes on the same path.
            if (PostMoveAction(Axis, MotorPosition.Invalid) == true)
            {
               return true;
            }
         }
         catch
         {
            ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8.MoveAbsoluteSlowly; Send error");
            doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
            throw new XFEApplicationException("Communication Error (MoveAbsoluteSlowly)", XFEApplicationExceptionType.SendDataError);
         }


         TraceHelper.WriteInfo("MoveAbsoluteSlowly; Absolute Move is done");
         doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
         PostMoveAction(Axis, MotorPosition.None);
         return false;

      }
      #endregion

      #region[public]
      #region[specialbijective]
      /// <summary>
      /// Plain flag with no hardware effect; MoveToPosition reads its backing field to choose
      /// MoveAbsoluteSlowly over MoveAbsolute for X.
      /// </summary>
      public Boolean MoveSlowlyX
      {
         get
         {
            return _moveSlowlyX;
         }
         set
         {
            _moveSlowlyX = value;
         }
      }

      /// <summary>
      /// Plain flag with no hardware effect; MoveToPosition reads its backing field for Z moves,
      /// including the first stage of a two-stage Z move.
      /// </summary>
      public Boolean MoveSlowlyZ
      {
         get
         {
            return _moveSlowlyZ;
         }
         set
         {
            _moveSlowlyZ = value;
         }
      }

      /// <summary>
      /// Bits 0 to 7 of the first byte from GetBoardStatus2 are XAutoCorrection, ZAutoCorrection,
      /// XAutoHome, ZAutoHome, X and Z encoder error, and X and Z reposition error; this getter
      /// reads bit 2 and checks Connected first.
      /// </summary>
      public Boolean XAutoHome
      {
         get
         {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
               throw new XFEInstrumentControllerException("Lost communication (XAutoHome)",
                  XFEInstrumentControllerExceptionType.CommunicationLinkDown);
            }

            Byte[] SendBytes = new Byte[3] { 0, 0, 0 };
            // ControllerMonitoring has to be a ControllerMonitoringXFe_8; otherwise the as-cast
            // yields null and the member call throws NullReferenceException.
            SendBytes = (ControllerMonitoring as ControllerMonitoringXFe_8).GetBoardStatus2();
            return ControllerMonitoring.BitStatus(2, SendBytes[0]);


         }
         // Writes the flag with two commands that carry the same value byte (1 for true, 0 for
         // false): first 163 with second byte 48, then, after a fixed 100 ms pause, 223 with
         // second byte 62. Unlike the getter it does not check Connected; a failed send surfaces
         // as XFEApplicationException.
         set
         {
            Byte[] SendBytes = new Byte[4] { (Byte)163, (Byte)48, 0, 0 };

            if (value == true)
            {
               SendBytes[3] = 1;
            }

            try
            {
               ControllerMonitoring.XFECommunication.Send(BoardAddress.Motors, SendBytes);
            }
            catch
            {
               throw new XFEApplicationException("Communication Error (Set XAutoCorrection)", XFEApplicationExceptionType.SendDataError);
            }

            // Nothing sets _waitHandle, so this waits the full 100 ms before the second command.
            _waitHandle.Reset();
            _waitHandle.WaitOne(100);

            // Only the first two bytes change, so byte 3 still carries the value set above.
            SendBytes[0] = 223;
            SendBytes[1] = 62;

            TraceHelper.WriteInfo("SetXAutoHome; Setting XAutoHome to memory = {0}", value.ToString());

            try
            {
               ControllerMonitoring.XFECommunication.Send(BoardAddress.Motors, SendBytes);
            }
            catch
            {
               throw new XFEApplicationException("Communication Error (Set XAutoHome)", XFEApplicationExceptionType.SendDataError);
            }
         }
      }


      /// <summary>
      /// Same pattern as XAutoHome, using status bit 3 and second bytes 50 and 63.
      /// </summary>
      public Boolean ZAutoHome
      {
         get
         {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
               throw new XFEInstrumentControllerException("Lost communication (ZAutoHome)",
                  XFEInstrumentControllerExceptionType.CommunicationLinkDown);
            }

            Byte[] SendBytes = new Byte[3] { 0, 0, 0 };
            SendBytes = (ControllerMonitoring as ControllerMonitoringXFe_8).GetBoardStatus2();
            return ControllerMonitoring.BitStatus(3, SendBytes[0]);


         }
         set
         {
            Byte[] SendBytes = new Byte[4] { (Byte)163, (Byte)50, 0, 0 };

            if (value == true)
            {
               SendBytes[3] = 1;
            }

            try
            {
               ControllerMonitoring.XFECommunication.Send(BoardAddress.Motors, SendBytes);
            }
            catch
            {
               throw new XFEApplicationException("Communication Error (Set ZAutoHome)", XFEApplicationExceptionType.SendDataError);
            }

            _waitHandle.Reset();
            _waitHandle.WaitOne(100);

            SendBytes[0] = 223;
            SendBytes[1] = 63;

            TraceHelper.WriteInfo("ZAutoHome; Setting ZAutoHome to memory = {0}", value.ToString());

            try
            {
               ControllerMonitoring.XFECommunication.Send(BoardAddress.Motors, SendBytes);
            }
            catch
            {
               throw new XFEApplicationException("Communication Error (Set ZAutoHome)", XFEApplicationExceptionType.SendDataError);
            }
         }
      }

      /// <summary>
      /// Same pattern as XAutoHome, using status bit 0 and second bytes 44 and 60.
      /// </summary>
      public Boolean XAutoCorrection
      {
         get
         {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
               throw new XFEInstrumentControllerException("Lost communication (XAutoCorrection)",
                  XFEInstrumentControllerExceptionType.CommunicationLinkDown);
            }

            Byte[] SendBytes = new Byte[3] { 0, 0, 0 };
            SendBytes = (ControllerMonitoring as ControllerMonitoringXFe_8).GetBoardStatus2();
            return ControllerMonitoring.BitStatus(0, SendBytes[0]);


         }
         set
         {
            Byte[] SendBytes = new Byte[4] { (Byte)163, (Byte)44, 0, 0 };

            if (value == true)
            {
               SendBytes[3] = 1;
            }

            try
            {
               ControllerMonitoring.XFECommunication.Send(BoardAddress.Motors, SendBytes);
            }
            catch
            {
               throw new XFEApplicationException("Communication Error (Set XAutoCorrection)", XFEApplicationExceptionType.SendDataError);
            }

            _waitHandle.Reset();
            _waitHandle.WaitOne(100);

            SendBytes[0] = 223;
            SendBytes[1] = 60;

            TraceHelper.WriteInfo("SetXAutoCorrection; Setting XAutoCorrection to memory = {0}", value.ToString());

            try
            {
               ControllerMonitoring.XFECommunication.Send(BoardAddress.Motors, SendBytes);
            }
            catch
            {
               throw new XFEApplicationException("Communication Error (Set XAutoCorrection)", XFEApplicationExceptionType.SendDataError);
            }
         }
      }


      /// <summary>
      /// Same pattern as XAutoHome, using status bit 1 and second bytes 46 and 61.
      /// </summary>
      public Boolean ZAutoCorrection
      {
         get
         {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
               throw new XFEInstrumentControllerException("Lost communication (ZAutoCorrection)",
                  XFEInstrumentControllerExceptionType.CommunicationLinkDown);
            }

            Byte[] SendBytes = new Byte[3] { 0, 0, 0 };
            SendBytes = (ControllerMonitoring as ControllerMonitoringXFe_8).GetBoardStatus2();
            return ControllerMonitoring.BitStatus(1, SendBytes[0]);


         }
         set
         {
            Byte[] SendBytes = new Byte[4] { (Byte)163, (Byte)46, 0, 0 };

            if (value == true)
            {
               SendBytes[3] = 1;
            }

            try
            {
               ControllerMonitoring.XFECommunication.Send(BoardAddress.Motors, SendBytes);
            }
            catch
            {
               throw new XFEApplicationException("Communication Error (Set ZAutoCorrection)", XFEApplicationExceptionType.SendDataError);
            }

            _waitHandle.Reset();
            _waitHandle.WaitOne(100);

            SendBytes[0] = 223;
            SendBytes[1] = 61;

            TraceHelper.WriteInfo("SetZAutoCorrection; Setting ZAutoCorrection = {0}", value.ToString());

            try
            {
               ControllerMonitoring.XFECommunication.Send(BoardAddress.Motors, SendBytes);
            }
            catch
            {
               throw new XFEApplicationException("Communication Error (Set ZAutoCorrection)", XFEApplicationExceptionType.SendDataError);
            }
         }
      }

      /// <summary>
      /// Reads bit 4 for X and bit 5 for Z of the status byte. Any other axis returns false,
      /// although the status is still fetched first.
      /// </summary>
      public Boolean EncoderError(MotorAxis Axis)
      {
         if (!ControllerMonitoring.XFECommunication.Connected)
         {
            throw new XFEInstrumentControllerException("Lost communication (EncoderError)",
               XFEInstrumentControllerExceptionType.CommunicationLinkDown);
         }

         Byte[] SendBytes = new Byte[3] { 0, 0, 0 };
         SendBytes = (ControllerMonitoring as ControllerMonitoringXFe_8).GetBoardStatus2();

         Boolean retValue = false;
         switch (Axis)
         {
            case MotorAxis.X:
               {
                  return ControllerMonitoring.BitStatus(4, SendBytes[0]);
               }

            case MotorAxis.Z:
               {
                  return ControllerMonitoring.BitStatus(5, SendBytes[0]);
               }

            default:
               {
                  return retValue;
               }

         }
      }

      /// <summary>
      /// Reads bit 6 for X and bit 7 for Z of the status byte; any other axis returns false.
      /// </summary>
      public Boolean RepositionError(MotorAxis Axis)
      {
         if (!ControllerMonitoring.XFECommunication.Connected)
         {
            throw new XFEInstrumentControllerException("Lost communication (RepositionError)",
               XFEInstrumentControllerExceptionType.CommunicationLinkDown);
         }

         Byte[] SendBytes = new Byte[3] { 0, 0, 0 };
         SendBytes = (ControllerMonitoring as ControllerMonitoringXFe_8).GetBoardStatus2();

         Boolean retValue = false;
         switch (Axis)
         {
            case MotorAxis.X:
               {
                  return ControllerMonitoring.BitStatus(6, SendBytes[0]);
               }

            case MotorAxis.Z:
               {
                  return ControllerMonitoring.BitStatus(7, SendBytes[0]);
               }

            default:
               {
                  return retValue;
               }

         }
      }

      /// <summary>
      /// Both axes share one enable mask in the third response byte of command 223/117. A set bit
      /// means disabled, with bit 0 for X and bit 1 for Z, so the getter returns the negated bit 0.
      /// </summary>
      public Boolean XMotorEnable
      {
         get
         {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
               throw new XFEInstrumentControllerException("Lost communication (XMotorEnable)",
                  XFEInstrumentControllerExceptionType.CommunicationLinkDown);
            }

            Byte[] SendBytes = new Byte[] { 223, 117, 0, 0 };
            Byte[] Response = new Byte[4] { 0, 0, 0, 0 };

            try
            {
               ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Motors, SendBytes, Response, true);

               return !ControllerMonitoring.BitStatus(0, Response[2]);

            }
            catch
            {
               throw new XFEApplicationException("Communication Error (Get XMotorEnable)", XFEApplicationExceptionType.SendDataError);
            }
         }
         // Command 223/116 writes the whole mask, so the setter first reads the Z enable state and
         // keeps its bit. Example: enabling X while Z is disabled sends 2 (only bit 1 set);
         // disabling X while Z is enabled sends 1.
         set
         {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
               throw new XFEInstrumentControllerException("Lost communication (XMotorEnable)",
                  XFEInstrumentControllerExceptionType.CommunicationLinkDown);
            }

            Byte[] SendBytes = new Byte[] { 223, 116, 0, 0 };

            // This read is a separate round trip to the board made before the write.
            Boolean currentxval = this.ZMotorEnable;
            Boolean newxval = value;

            if (newxval == true && currentxval == true)
            {
               SendBytes[2] = 0;
            }
            else if (newxval == true && currentxval == false)
            {
               SendBytes[2] = 2;
            }
            else if (newxval == false && currentxval == true)
            {
               SendBytes[2] = 1;
            }
            else if (newxval == false && currentxval == false)
            {
               SendBytes[2] = 3;
            }

            try
            {
               ControllerMonitoring.XFECommunication.Send(BoardAddress.Motors, SendBytes);
            }
            catch
            {
               throw new XFEApplicationException("Communication Error (Set XMotorEnable)", XFEApplicationExceptionType.SendDataError);
            }
         }
      }

      /// <summary>
      /// Reads the same mask as XMotorEnable and returns the negated bit 1.
      /// </summary>
      public Boolean ZMotorEnable
      {
         get
         {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
               throw new XFEInstrumentControllerException("Lost communication (ZMotorEnable)",
                  XFEInstrumentControllerExceptionType.CommunicationLinkDown);
            }

            Byte[] SendBytes = new Byte[] { 223, 117, 0, 0 };
            Byte[] Response = new Byte[4] { 0, 0, 0, 0 };

            try
            {
               ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Motors, SendBytes, Response, true);

               return !ControllerMonitoring.BitStatus(1, Response[2]);

            }
            catch
            {
               throw new XFEApplicationException("Communication Error (Get ZMotorEnable)", XFEApplicationExceptionType.SendDataError);
            }
         }
         // Mirror of the X setter: it reads X first to keep bit 0. Example: enabling Z while X is
         // disabled sends 1; disabling Z while X is enabled sends 2.
         set
         {
            if (!ControllerMonitoring.XFECommunication.Connected)
            {
               throw new XFEInstrumentControllerException("Lost communication (XMotorEnable)",
                  XFEInstrumentControllerExceptionType.CommunicationLinkDown);
            }

            Byte[] SendBytes = new Byte[] { 223, 116, 0, 0 };

            Boolean currentxval = this.XMotorEnable;
            Boolean newxval = value;

            if (newxval == true && currentxval == true)
            {
               SendBytes[2] = 0;
            }
            else if (newxval == true && currentxval == false)
            {
               SendBytes[2] = 1;
            }
            else if (newxval == false && currentxval == true)
            {
               SendBytes[2] = 2;
            }
            else if (newxval == false && currentxval == false)
            {
               SendBytes[2] = 3;
            }

            try
            {
               ControllerMonitoring.XFECommunication.Send(BoardAddress.Motors, SendBytes);
            }
            catch
            {
               throw new XFEApplicationException("Communication Error (Set ZMotorEnable)", XFEApplicationExceptionType.SendDataError);
            }
         }
      }

      /// <summary>
      /// Maps an axis to the matching enable property, so each call queries the board; axes other
      /// than X and Z report false.
      /// </summary>
      private Boolean GetMotorEnabled(MotorAxis Axis)
      {
         if (Axis == MotorAxis.Z)
         {
            return ZMotorEnable;
         }
         else if (Axis == MotorAxis.X)
         {
            return XMotorEnable;
         }

         return false;
      }

      #endregion[special]
      #region[read only]
      /// <summary>
      /// Queries command 243 and builds major.minor from response bytes 2 and 3, dividing minor by
      /// the first power of ten above it: major 1 with minor 5 gives 1.5, minor 25 gives 1.25 and
      /// minor 205 gives 1.205. A communication exception or a true SendAndGet result yields 0.0
      /// instead of throwing; only a lost link throws.
      /// </summary>
      public Double MotorBoardRevision
      {
         get
         {
            Double Retval = 0.0;

            if (!ControllerMonitoring.XFECommunication.Connected)
            {
               throw new XFEInstrumentControllerException("Lost communication (MotorBoardRevision)",
                  XFEInstrumentControllerExceptionType.CommunicationLinkDown);
            }

            Byte[] SendBytes = new Byte[] { (Byte)243, (Byte)0, (Byte)0, (Byte)0 };
            Byte[] Response = new Byte[4] { 0, 0, 0, 0 };
            try
            {
               Boolean retVal = ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Motors, SendBytes, Response, false);
               if (retVal == true)
               {
                  return Retval;
               }
            }
            catch
            {
               return Retval;
            }

            Double major = Response[2];
            Double minor = Response[3];
            if (minor < 10.0)
            {
               Retval = major + minor / 10.0;
            }
            else if (minor >= 10.0 && minor < 100.0)
            {
               Retval = major + minor / 100.0;
            }
            else if (minor >= 100.0 && minor < 1000.0)
            {
               Retval = major + minor / 1000.0;
            }

            return Retval;
         }
      }

      /// <summary>
      /// Same exchange and major.minor decoding as MotorBoardRevision, using command 244.
      /// </summary>
      public Double MotorBootBlockRevision
      {
         get
         {
            Double Retval = 0.0;

            if (!ControllerMonitoring.XFECommunication.Connected)
            {
               throw new XFEInstrumentControllerException("Lost communication (MotorBootBlockRevision)",
                  XFEInstrumentControllerExceptionType.CommunicationLinkDown);
            }

            Byte[] SendBytes = new Byte[] { (Byte)244, (Byte)0, (Byte)0, (Byte)0 };
            Byte[] Response = new Byte[4] { 0, 0, 0, 0 };
            try
            {
               Boolean retVal = ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Motors, SendBytes, Response, false);
               if (retVal == true)
               {
                  return Retval;
               }
            }
            catch
            {
               return Retval;
            }

            Double major = Response[2];
            Double minor = Response[3];
            if (minor < 10.0)
            {
               Retval = major + minor / 10.0;
            }
            else if (minor >= 10.0 && minor < 100.0)
            {
               Retval = major + minor / 100.0;
            }
            else if (minor >= 100.0 && minor < 1000.0)
            {
               Retval = major + minor / 1000.0;
            }

            return Retval;
         }
      }
      #endregion[readonly]
      #endregion[public]
      #region[protected]
      /// <summary>
      /// Fixed at Unidirectional. Assigning that same value is accepted and does nothing; any other
      /// value throws InvalidInputParameter.
      /// </summary>
      override public MotorType MotorType
      {
         get
         {
            return MotorType.Unidirectional;
         }
         set
         {
            if (value != MotorType.Unidirectional)
            {
               throw new XFEApplicationException("Invalid Motor Type", XFEApplicationExceptionType.InvalidInputParameter);
            }
         }
      }

      /// <summary>
      /// Called by each move method and HomeAxis here; a true result cancels the action. A home
      /// passes Position Invalid, which clears _forceGrippers first, so that call cannot switch the
      /// grippers on. After the base checks, any Z action is refused while
      /// ControllerMonitoring.DoorStatus is true.
      /// </summary>
      public override Boolean PreMoveAction(MotorAxis Axis, MotorPosition Position, Int64 PositionToGo)
      {
         if (Position == MotorPosition.Invalid)
         {
            _forceGrippers = false;
         }

         if (base.PreMoveAction(Axis, Position, PositionToGo) == true)
         {
            return true;
         }

         if (ControllerMonitoring.DoorStatus == true && Axis == MotorAxis.Z)
         {
            return true;
         }
         // For Z, goingUp is set when the current value is greater than the target. An enum value
         // of -1 means the raw PositionToGo is the target; any other value is converted with
         // MotorPositionToValue.
         if (Axis == MotorAxis.Z)
         {
            Int64 CurrentZPos = ZMotorPositionValue;
            Boolean goingUp = false;
            if ((Int64)Position != -1)
            {
               if (CurrentZPos > MotorPositionToValue(Axis, Position))
               {
                  goingUp = true;
               }
            }
            else //pass position directly
            {
               if (CurrentZPos > PositionToGo)
               {
                  goingUp = true;
               }
            }
            // Grippers are switched on only when goingUp is false, a cartridge is loaded,
            // _forceGrippers is set and PositionToGo differs from the current value by more than 2
            // counts. Example: current 1000 with PositionToGo 1003 qualifies, 1002 does not. The
            // distance uses PositionToGo even when a named Position decided the direction.
            if (goingUp == false && CartridgeLoaded == true && Math.Abs((PositionToGo - CurrentZPos)) > 2 && _forceGrippers == true)
            {
               (ControllerMonitoring as ControllerMonitoringXFe_8).GripperStatus = true;
            }
         }
         return false;
      }

      /// <summary>
      /// Returns the base result unchanged.
      /// </summary>
      public override Boolean PostMoveAction(MotorAxis Axis, MotorPosition Position)
      {
         if (base.PostMoveAction(Axis, Position) == true)
         {
            return true;
         }

         return false;
      }

      /// <summary>
      /// Returns the base status unchanged.
      /// </summary>
      public override MotorStatus GetMotorStatus(MotorAxis Axis)
      {
         return base.GetMotorStatus(Axis);
      }
      /// <summary>
      /// Moves an axis to a raw value, and homes it instead when the value equals
      /// MotorPosition.Invalid. It re-homes first after a motion error or a non-idle,
      /// named-position state, skips the move when the current and target values map to the same
      /// named position, and for Z may first move to the load position at stall current. Returns
      /// true when homing or the state check stops the move, false when done or not needed, and
      /// throws MoveMotorFail when a move reports failure.
      /// </summary>
      public override Boolean MoveToPosition(MotorAxis Axis, Int64 Position)
      {
         TraceHelper.WriteInfo("MoveToPosition; {0} {1} ", Axis.ToString(), Position.ToString());

         if (!ControllerMonitoring.XFECommunication.Connected)
         {
            throw new XFEInstrumentControllerException("Lost communication (MoveToPosition)",
               XFEInstrumentControllerExceptionType.CommunicationLinkDown);
         }

         try
         {
            // The home branch also settles the door for X: a pending automatic close is issued
            // with -1 when the controller is busy and -2 otherwise, the flag is cleared, and the
            // open-door timer is stopped.
            if (Position == (Int64)MotorPosition.Invalid)
            {
               if (HomeAxis(Axis) == true)
               {
                  return true;
               }
               else
               {
                  if (Axis == MotorAxis.X)
                  {
                     if (AutomaticClosing == true)
                     {
                        if (ControllerMonitoring.Busy == true)
                        {
                           doAutomaticDoorClose(-1);
                        }
                        else
                        {
                           doAutomaticDoorClose(-2);
                        }
                        AutomaticClosing = false;
                     }
                     EndOpenDoorTimer();
                  }
                  return false;
               }
            }
            Int64 posValue = 0;

            // Saved so that the forced wait used by a recovery home can be undone afterwards.
            Boolean storedDoWaitWhileMoving = DoWaitWhileMoving;
            MotorStatus currentStatus = GetMotorStatus(Axis);

            switch (Axis)
            {
               case MotorAxis.X:
                  posValue = XMotorPositionValue;

                  // An X move to the Plate value arms ForceStallCurrentReduction, which stays set
                  // until a later qualifying Z move in this method uses and clears it. Any other X
                  // target stops the open-door timer, unless an automatic close is pending.
                  if (Position == MotorPositionToValue(MotorAxis.X, MotorPosition.Plate))
                  {
                     ForceStallCurrentReduction = true;
                  }
                  else
                  {
                     if (!AutomaticClosing)
                     {
                        EndOpenDoorTimer();
                     }
                  }
                  // A motion error, or a status other than Idle while the position still maps to a
                  // named position, triggers a recovery home with waiting forced on. posValue then
                  // becomes 0, so the same-position test below compares the target with the value
                  // 0.
                  if (MotionError == true || (currentStatus != MotorStatus.Idle && GetCurrentPosition(Axis) != MotorPosition.Invalid))
                  {
                     DoWaitWhileMoving = true;
                     TraceHelper.WriteError("MoveToPosition; Bad State. Need to home ");
                     Boolean retValue = HomeAxis(MotorAxis.X);
                     posValue = 0;
                     EndOpenDoorTimer();
                     DoWaitWhileMoving = storedDoWaitWhileMoving;
                     if (retValue == true)
                     {
                        return true;
                     }
                  }
                  // A stored position value of -10 is thrown as a move failure before any command
                  // is sent.
                  if (posValue == -10)
                  {
                     throw new XFEApplicationException("Move Error (Set XMotorPositionValue)", XFEApplicationExceptionType.MoveMotorFail);
                  }
                  break;

               // Z follows the same recovery rules as X, without the door timer or the Plate flag.
               case MotorAxis.Z:
                  posValue = ZMotorPositionValue;

                  if (MotionError == true || (currentStatus != MotorStatus.Idle && GetCurrentPosition(Axis) != MotorPosition.Invalid))
                  {
                     DoWaitWhileMoving = true;
                     TraceHelper.WriteError("MoveToPosition; Bad State. Need to home ");
                     Boolean retValue = HomeAxis(MotorAxis.Z);
                     posValue = 0;
                     EndOpenDoorTimer();
                     DoWaitWhileMoving = storedDoWaitWhileMoving;
                     if (retValue == true)
                     {
                        return true;
                     }
                  }
                  if (posValue == -10)
                  {
                     throw new XFEApplicationException("Move Error (Set XMotorPositionValue)", XFEApplicationExceptionType.MoveMotorFail);
                  }
                  break;
            }
            // Named positions are compared, not raw values; when both map to the same one, the
            // method returns false without moving.
            if (ValueToMotorPosition(Axis, posValue) == ValueToMotorPosition(Axis, Position))
            {
               return false;
            }

            if (Axis == MotorAxis.Z)
            {
               // Each Z move starts at the operation current; the stall current is only used for
               // the first stage below.
               ZCurrentDACCount = ZOperationDACCount;
               // The first-stage target is the Plate value, plus 3500 counts when a cartridge is
               // loaded.
               Int64 loadPosition = MotorPositionToValue(MotorAxis.Z, MotorPosition.Plate);

               //test -- plus offset
               if (CartridgeLoaded == true)
               {
                  loadPosition += 3500;
               }


               // Two-stage Z move: with the flag armed and a target at or beyond the load
               // position, Z first goes to the load position at stall current, with waiting forced
               // on and grippers allowed, and the current is then restored. Example: a Plate value
               // of 20000 and a loaded cartridge give 23500; a target of 30000 moves to 23500
               // first, then to 30000 at operation current.
               if (ForceStallCurrentReduction == true && Position >= loadPosition)
               {
                  TraceHelper.WriteInfo("MoveToPosition; Load position is higher than the position to go so I am reducing the current and moving to load position first");
                  ZCurrentDACCount = ZStallDACCount;
                  _forceGrippers = true;
                  TraceHelper.WriteInfo("MoveToPosition; New Current is" + ZStallDACCount);

                  // The wait flag is saved again here because the recovery home above may already
                  // have restored it; it is forced on so the first stage finishes before the
                  // current is restored.
                  storedDoWaitWhileMoving = DoWaitWhileMoving;

                  DoWaitWhileMoving = true;
                  if (_moveSlowlyZ == true)
                  {
                     // A true result means the first stage failed: the wait flag is restored, both
                     // flags are cleared and MoveMotorFail is thrown, so the second stage never
                     // runs.
                     if (MoveAbsoluteSlowly(MotorAxis.Z, loadPosition) == true)
                     {
                        DoWaitWhileMoving = storedDoWaitWhileMoving;
                        TraceHelper.WriteError("MoveToPosition; Move Error");
                        ForceStallCurrentReduction = false;
                        _forceGrippers = false;
                        throw new XFEApplicationException("Move Error (Set MoveToPosition)", XFEApplicationExceptionType.MoveMotorFail);
                     }
                  }
                  else
                  {
                     if (MoveAbsolute(MotorAxis.Z, loadPosition) == true)
                     {
                        DoWaitWhileMoving = storedDoWaitWhileMoving;
                        TraceHelper.WriteError("MoveToPosition; Move Error");
                        ForceStallCurrentReduction = false;
                        _forceGrippers = false;
                        throw new XFEApplicationException("Move Error (Set MoveToPosition)", XFEApplicationExceptionType.MoveMotorFail);
                     }
                  }
                  DoWaitWhileMoving = storedDoWaitWhileMoving;
                  posValue = ZMotorPositionValue;



                  ZCurrentDACCount = ZOperationDACCount;
                  TraceHelper.WriteInfo("MoveToPosition; Restoring current" + ZOperationDACCount);

                  // Fixed 100 ms pause after restoring the operation current, before the flag is
                  // cleared and the second stage starts.
                  _waitHandle.Reset();
                  _waitHandle.WaitOne(100);
                  ForceStallCurrentReduction = false;

                  // If the target is itself the Plate position, the first stage already reached
                  // it, for example with no cartridge loaded and a target equal to the Plate
                  // value.
                  if (ValueToMotorPosition(MotorAxis.Z, Position) == MotorPosition.Plate)
                  {
                     return false;
                  }

               }
            }

            // this fixes stall induced state toggle.
            if (this.GetMotorStatus(Axis) != MotorStatus.Idle && GetCurrentPosition(Axis) != MotorPosition.Invalid)
            {
               // Returns true without moving while the axis is not Idle but its position still
               // maps to a named position; this is checked again after the recovery home and the
               // first stage.
               return true;
            }


            // The slow-move flag of the target axis picks command 162 (MoveAbsoluteSlowly) over
            // 157 (MoveAbsolute); a true result from either becomes MoveMotorFail.
            Boolean moveSlowly = false;

            if (Axis == MotorAxis.X && _moveSlowlyX == true)
            {
               moveSlowly = true;
            }
            else if (Axis == MotorAxis.Z && _moveSlowlyZ == true)
            {
               moveSlowly = true;
            }

            if (moveSlowly == true)
            {
               if (MoveAbsoluteSlowly(Axis, Position) == true)
               {
                  throw new XFEApplicationException("Move Error (Set MoveToPosition)", XFEApplicationExceptionType.MoveMotorFail);
               }
            }
            else
            {
               if (MoveAbsolute(Axis, Position) == true)
               {
                  throw new XFEApplicationException("Move Error (Set MoveToPosition)", XFEApplicationExceptionType.MoveMotorFail);
               }
            }
            // After an X move, the plate height offset is reset when the target was the Plate
            // value, and the open-door timer is started or stopped to follow DoorStatus.
            if (Axis == MotorAxis.X)
            {
               if (MotorPositionToValue(MotorAxis.X, MotorPosition.Plate) == Position)
               {
                  CurrentPlateHeightOffset = 0;
               }
               if (ControllerMonitoring.DoorStatus)
               {
                  StartOpenDoorTimer();
               }
               else
               {
                  EndOpenDoorTimer();
               }
            }
            // Gripper forcing is cleared on the normal exit, so it only applies to moves made
            // during this call.
            _forceGrippers = false;
            MotorStatus status = GetMotorStatus(Axis);
            TraceHelper.WriteInfo("MoveToPosition; final Move status " + status);
         }
         catch (Exception err)
         {
            // Each exception, including the MoveMotorFail ones above, is published with axis and
            // target and rethrown with throw;, which keeps its stack trace.
            ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8.MoveToPosition; Exception {0} {1} {2}", Axis.ToString(), Position.ToString(), err.Message);
            throw;
         }
         return false;
      }

      /// <summary>
      /// Reads an axis position with command 160 (byte 1 is 1 for Z, 0 otherwise) and returns it as
      /// a signed 16-bit value.
      /// </summary>
      public override Int64 GetPositionValue(MotorAxis Axis)
      {
         Int64 retVal = 0;

         if (!ControllerMonitoring.XFECommunication.Connected)
         {
            throw new XFEInstrumentControllerException("Lost communication (GetPositionValue)",
               XFEInstrumentControllerExceptionType.CommunicationLinkDown);
         }

         GetMotorStatus(Axis);

         Byte[] SendBytes = new Byte[4] { 160, 0, 0, 0 };
         Byte[] Response = new Byte[4] { 0, 0, 0, 0 };
         if (Axis == MotorAxis.Z)
         {
            SendBytes[1] = 1;
         }

         try
         {
            ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Motors, SendBytes, Response, true);

            // The three response bytes are combined and then cut back to Int16, so only bytes 2
            // and 3 count and Response[1] has no effect. Example: bytes 0x01 and 0x2C give 300;
            // 0x80 and 0x00 give -32768.
            retVal = (Int16)Response[1];
            retVal <<= 8;
            retVal |= Response[2];
            retVal <<= 8;
            retVal |= Response[3];
            retVal = (Int16)retVal;
         }
         catch
         {
            throw new XFEApplicationException("Communication Error (GetPositionValue)", XFEApplicationExceptionType.SendDataError);
         }
         return retVal;
      }

      /// <summary>
      /// Homes one axis with command 153 (byte 1 is 1 for X, 2 for Z). A completed home leaves the
      /// axis Locked; when waiting is on, any other status afterwards returns true. Returns false
      /// without moving when the axis is already Locked and DoorStatus is true, true on a pre-move
      /// refusal, a stopped pre-close, a bad post-move check or a stall, and throws on
      /// communication errors.
      /// </summary>
      public override Boolean HomeAxis(MotorAxis Axis)
      {

         try
         {
            // Z homes at the operation current, which is set before anything else and followed by
            // the fixed 100 ms pause.
            if (Axis == MotorAxis.Z)
            {
               ZCurrentDACCount = ZOperationDACCount;
               _waitHandle.Reset();
               _waitHandle.WaitOne(100);
            }
            MotorStatus status = GetMotorStatus(Axis);
            if (status == MotorStatus.Locked && ControllerMonitoring.DoorStatus == true)
            {
               return false;
            }

            TraceHelper.WriteInfo("HomeAxis; Axis = {0}", Axis.ToString());
            // Besides clearing gripper forcing, this refuses a Z home while DoorStatus is true.
            if (PreMoveAction(Axis, MotorPosition.Invalid, 0) == true)
            {
               TraceHelper.WriteError("HomeAxis; PREMOVE IS BAD");
               return true;
            }

            MotorPosition CurrentPosition = ValueToMotorPosition(Axis, GetPositionValue(Axis));

            TraceHelper.WriteInfo("HomeAxis; Status {0} current pos {1}", status.ToString(), CurrentPosition);
            // The home command is sent when the position maps to a named position, when this is
            // the first home of the axis, or when the status is not Locked. Only a Locked axis at
            // an Invalid position after its first home skips straight to PostMoveAction.
            if (CurrentPosition != MotorPosition.Invalid ||
                (FirstXHome == true && Axis == MotorAxis.X)     ||
                (FirstZHome == true && Axis == MotorAxis.Z) ||
                (status != MotorStatus.Locked))
            {
               Byte axisByte = 0;

               TraceHelper.WriteInfo("HomeAxis; Calling HomeAxis {0}", Axis.ToString());
               Boolean closeFirst = false;
               switch (Axis)
               {
                  case MotorAxis.X: { axisByte = 1;
                        // A pre-close step is used only after the first home, with no encoder
                        // error, a position value above 1000 and an Idle status. The first-home
                        // flag is cleared here in every case, so the next home may pre-close.
                        if (FirstXHome == false && EncoderError(Axis) == false && XMotorPositionValue > 1000 && status == MotorStatus.Idle)
                        {
                           closeFirst = true;
                        }
                        FirstXHome = false;
                        break; }
                  case MotorAxis.Z: { axisByte = 2;
                        if (FirstZHome == false && EncoderError(Axis) == false && ZMotorPositionValue > 1000 && status == MotorStatus.Idle)
                        {
                           closeFirst = true;
                        }
                        FirstZHome = false;
                        break; }
               }
               Byte[] SendBytes = new Byte[4] { (Byte)153, 0, 0, 0 };
               Byte[] Response = new Byte[4] { 0, 0, 0, 0 };
               SendBytes[1] = axisByte;

               try
               {
                  // The pre-close step assigns OpenWide to the axis position property before the
                  // home command; if the axis is not Idle afterwards, the home is abandoned with
                  // true.
                  if (closeFirst == true)
                  {
                     switch (Axis)
                     {
                        case MotorAxis.X: XMotorPosition = MotorPosition.OpenWide; break;
                        case MotorAxis.Z: ZMotorPosition = MotorPosition.OpenWide; break;
                     }

                     MotorStatus status1 = GetMotorStatus(Axis);
                     if (status1 != MotorStatus.Idle)
                     {
                        TraceHelper.WriteError("HomeAxis; Moving closer first was stopped {0}", status1);
                        return true;
                     }

                     MotorStatus status2 = GetMotorStatus(Axis);
                     MotorPosition CurrentPosition2 = ValueToMotorPosition(Axis, GetPositionValue(Axis));

                     TraceHelper.WriteInfo("HomeAxis; After Moving closer first status {0} pos {1}", status2, CurrentPosition2);
                  }

                  // Same error nesting as the move methods, one level deeper: an acceptance or
                  // wait error is published here, again by the catch below, and once more by the
                  // outer catch of the method.
                  doMotorStateChange(Axis, true, MotorStatus.Invalid, false);
                  ControllerMonitoring.XFECommunication.SendAndGet(BoardAddress.Motors, SendBytes, Response, true);

                  if (Response[1] != 0)
                  {
                     TraceHelper.WriteError("HomeAxis; HOME AXIS BAD ACCEPT");

                     ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8.HomeAxix; Acceptance Error");
                     doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
                     throw new XFEApplicationException("Communication Error (HomeAxis)", XFEApplicationExceptionType.SendDataError);
                  }

                  try
                  {
                     WaitForMotorToStop(Axis);

                  }
                  catch
                  {
                     ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8.HomeAxix; wait Error");
                     doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
                     TraceHelper.WriteError("HomeAxis; HOME AXIS WaitForMotorToStop exception");
                     throw new XFEApplicationException("Communication Error (HomeAxis)", XFEApplicationExceptionType.SendDataError);
                  }
               }
               catch
               {
                  ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8.HomeAxix; Exception Error");
                  doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
                  TraceHelper.WriteError("HomeAxis; HOME AXIS general exception");
                  throw new XFEApplicationException("Communication Error (HomeAxis)", XFEApplicationExceptionType.SendDataError);
               }
               // The moving state is cleared before the final status is read.
               doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
               if (DoWaitWhileMoving == true)
               {
                  // checking the detection success status.
                  MotorStatus status1 = GetMotorStatus(Axis);
                  MotorPosition CurrentPosition1 = ValueToMotorPosition(Axis, GetPositionValue(Axis));
                  TraceHelper.WriteInfo("HomeAxis; DoWaitWhileMoving final status {0} pos {1}", status1.ToString(), CurrentPosition1);

                  // Locked is the expected result of a completed home; any other status returns
                  // true.
                  if (GetMotorStatus(Axis) != MotorStatus.Locked)
                  {
                     return true;
                  }

               }
            }
            // PostMoveAction gets Invalid, the same value PreMoveAction received for this home.
            if (PostMoveAction(Axis, MotorPosition.Invalid) == true)
            {
               TraceHelper.WriteError("HomeAxis; HOME PostMove is bad");
               return true;
            }
         }
         catch (Exception err)
         {
            TraceHelper.WriteError("HomeAxis; HOME AXIS EXCEPTION");
            ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8.HomeAxix; {0} {1}", Axis.ToString(), err.Message);
            throw;
         }
         TraceHelper.WriteInfo("HomeAxis; HOME AXIS completed");
         // Also reached when the home command was skipped, so a Stalled axis with waiting on still
         // returns true.
         if (DoWaitWhileMoving == true && GetMotorStatus(Axis) == MotorStatus.Stalled)
         {
            //still stalling, return so that the home process continues
            TraceHelper.WriteWarning("HomeAxis; STALL DETECTED");
            doMotorStateChange(Axis, false, GetMotorStatus(Axis), false);
            return true;
         }
         return false;

      }

      /// <summary>
      /// Names are matched case-insensitively after ToLower, and Axis is only used by encodererror
      /// and repositionerror. Most entries query the board on each call. An unknown name returns
      /// the Int32 0, not a Boolean.
      /// </summary>
      public override Object GetSpecialProperty(String PropertyName, MotorAxis Axis = MotorAxis.Invalid) 
      {
         switch (PropertyName.ToLower())
         {
            case "motorboardrevision":
               return MotorBoardRevision;
            case "motorbootblockrevision":
               return MotorBootBlockRevision;
            case "encodererror":
               return EncoderError(Axis);
            case "repositionerror":
               return RepositionError(Axis);
            case "xmotorenable":
               return XMotorEnable;
            case "zmotorenable":
               return ZMotorEnable;
            case "xautohome":
               return XAutoHome;
            case "zautohome":
               return ZAutoHome;
            case "xautocorrection":
               return XAutoCorrection;
            case "zautocorrection":
               return ZAutoCorrection;
            case "moveslowlyx":
               return MoveSlowlyX;
            case "moveslowlyz":
               return MoveSlowlyZ;
         }
         return 0;
      }

      /// <summary>
      /// Only the writable flags are handled; revision and error names and unknown names are
      /// ignored. Value has to be a boxed Boolean, otherwise the cast throws InvalidCastException
      /// before anything is sent.
      /// </summary>
      public override void SetSpecialProperty(String PropertyName, Object Value, MotorAxis Axis = MotorAxis.Invalid) 
      {

         switch (PropertyName.ToLower())
         {
            case "xmotorenable":
               XMotorEnable = (Boolean)Value;
               break;
            case "zmotorenable":
               ZMotorEnable = (Boolean)Value;
               break;
            case "xautohome":
               XAutoHome = (Boolean)Value;
               break;
            case "zautohome":
               ZAutoHome = (Boolean)Value;
               break;
            case "xautocorrection":
               XAutoCorrection = (Boolean)Value;
               break;
            case "zautocorrection":
               ZAutoCorrection = (Boolean)Value;
               break;
            case "moveslowlyx":
               MoveSlowlyX = (Boolean)Value;
               break;
            case "moveslowlyz":
               MoveSlowlyZ = (Boolean)Value;
               break;
         }
      }

      #endregion
      #region[EEPROM]

      /// <summary>
      /// Treats the store as empty when it is unavailable or its ZMain entry is 0.
      /// ReadPositionFromEEPROM returns 0 on its own errors, so those also count as empty, while an
      /// exception here, for example from the availability lookup, reports not empty.
      /// </summary>
      public override Boolean IsEEPROMEmpty()
      {
         try
         {
            // VirtualEEPROMAvailable has to come back as a boxed Boolean; each EEPROM method below
            // casts it the same way and returns early when it is false.
            Boolean motorsAvailable = (Boolean)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable");
            if (motorsAvailable == false)
            {
               return true;
            }
            if (ReadPositionFromEEPROM(MotorAxis.Z, MotorPosition.Main) == 0)
            {
               return true;
            }
            return false;
         }
         catch (System.Exception err)
         {
            ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8 (IsEEPROMEmpty) Exception {0} ", err.Message);
            return false;
         }

      }
      /// <summary>
      /// Returns stored absolute positions: X SampleTubeMeasurementPoint, Plate and Barcode map to
      /// XMeasure, XLoad and XBarcode, and Z Main maps to ZMain. Any other pair, an unavailable
      /// store or an exception returns 0, which callers cannot tell apart from a stored 0.
      /// </summary>
      public override Int64 ReadPositionFromEEPROM(MotorAxis Axis, MotorPosition Position)
      {
         try
         {
            Boolean motorsAvailable = (Boolean)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable");
            if (motorsAvailable == false)
            {
               return 0;
            }
            switch (Axis)
            {
               case MotorAxis.X:
                  {
                     switch (Position)
                     {
                        case MotorPosition.SampleTubeMeasurementPoint:
                           return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.XMeasure;
                        case MotorPosition.Plate:
                           return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.XLoad;
                        case MotorPosition.Barcode:
                           return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.XBarcode;
                     }
                     break;
                  }
               case MotorAxis.Z:
                  {
                     if (Position == MotorPosition.Main)
                     {
                        return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZMain;
                     }
                     break;
                  }
            }
            return 0;
         }
         catch (System.Exception err)
         {
            ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8 (ReadPositionFromEEPROM) Exception {0} ", err.Message);
            return 0;
         }
      }

      /// <summary>
      /// Only Z has offsets, and the position names map to differently named fields (BeforeJoin to
      /// ZInjectOffset, TubeCapType2 to ZWaitOffset, TubeCapType1 to ZStripOffset, Plate to
      /// ZLoadOffset). This mapping has to match SaveOffsetToEEPROM and the names in
      /// ReadSettingFromEEPROM. X, other positions, an unavailable store or an exception return 0.
      /// </summary>
      public override Int64 ReadOffsetFromEEPROM(MotorAxis Axis, MotorPosition Position)
      {
         try
         {
            Boolean motorsAvailable = (Boolean)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable");
            if (motorsAvailable == false)
            {
               return 0;
            }
            switch (Axis)
            {
               case MotorAxis.X:
                  {
                     break;
                  }
               case MotorAxis.Z:
                  {
                     switch (Position)
                     {
                        case MotorPosition.BottomMix:
                           return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZBottomMixOffset;
                        case MotorPosition.BeforeJoin:
                           return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZInjectOffset;
                        case MotorPosition.TubeCapType2:
                           return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZWaitOffset;
                        case MotorPosition.SampleTubeMeasurementPoint:
                           return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZMeasureOffset;
                        case MotorPosition.Plate:
                           return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZLoadOffset;
                        case MotorPosition.TubeCapType1:
                           return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZStripOffset;
                     }
                     break;
                  }
            }
            return 0;
         }
         catch (System.Exception err)
         {
            ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8 (ReadOffsetFromEEPROM) Exception {0} ", err.Message);
            return 0;
         }

      }
      /// <summary>
      /// Writes into the in-memory data using the same mapping as ReadOffsetFromEEPROM. It does not
      /// call SaveVirtualEEPROMToXDrive, so an offset saved alone is only persisted by a later call
      /// that does. Errors are published and swallowed.
      /// </summary>
      public override void SaveOffsetToEEPROM(MotorAxis Axis, MotorPosition Position, Int64 Value)
      {
         try
         {
            Boolean motorsAvailable = (Boolean)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable");
            if (motorsAvailable == false)
            {
               return;
            }
            switch (Axis)
            {
               case MotorAxis.X:
                  {
                     break;
                  }
               case MotorAxis.Z:
                  {
                     switch (Position)
                     {
                        case MotorPosition.BottomMix:
                           (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZBottomMixOffset = Value;
                           break;
                        case MotorPosition.BeforeJoin:
                           (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZInjectOffset = Value;
                           break;
                        case MotorPosition.TubeCapType2:
                           (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZWaitOffset = Value;
                           break;
                        case MotorPosition.SampleTubeMeasurementPoint:
                           (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZMeasureOffset = Value;
                           break;
                        case MotorPosition.Plate:
                           (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZLoadOffset = Value;
                           break;
                        case MotorPosition.TubeCapType1:
                           (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZStripOffset = Value;
                           break;
                     }
                     break;
                  }
            }
         }
         catch (System.Exception err)
         {
            ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8 (SaveOffsetToEEPROM) Exception {0} ", err.Message);
         }
      }

      /// <summary>
      /// Writes using the same mapping as ReadPositionFromEEPROM, then persists at once when
      /// _autosave is set; unmatched pairs change nothing but still trigger the persist. Errors are
      /// published and swallowed.
      /// </summary>
      override public void SavePositionToEEPROM(MotorAxis Axis, MotorPosition Position, Int64 Value)
      {
         try
         {
            Boolean motorsAvailable = (Boolean)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable");
            if (motorsAvailable == false)
            {
               return;
            }
            switch (Axis)
            {
               case MotorAxis.X:
                  {
                     switch (Position)
                     {
                        case MotorPosition.SampleTubeMeasurementPoint:
                           (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.XMeasure = Value;
                           break;
                        case MotorPosition.Plate:
                           (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.XLoad = Value;
                           break;
                        case MotorPosition.Barcode:
                           (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.XBarcode = Value;
                           break;
                     }
                     break;
                  }
               case MotorAxis.Z:
                  {
                     if (Position == MotorPosition.Main)
                     {
                        (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZMain = Value;
                     }
                     break;
                  }
            }
            if (_autosave == true)
            {
               (ControllerMonitoring as ControllerMonitoringXFe_8).SaveVirtualEEPROMToXDrive();
            }
         }
         catch (System.Exception err)
         {
            ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8 (SavePositionToEEPROM) Exception {0} ", err.Message);
         }
      }

      /// <summary>
      /// Copies the current positions, Z offsets, door time, Z currents and mix settings into the
      /// stored data. _autosave is off during the copy, so the single saves do not persist one by
      /// one; it is turned back on and the data is persisted once at the end.
      /// </summary>
      public override void SaveAllSettingsToEEPROM()
      {
         try
         {
            Boolean motorsAvailable = (Boolean)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable");
            if (motorsAvailable == false)
            {
               return;
            }
            _autosave = false;


            Int64 loadValue = GetMotorPositionValue(MotorAxis.X, MotorPosition.SampleTubeMeasurementPoint);
            SavePositionToEEPROM(MotorAxis.X, MotorPosition.SampleTubeMeasurementPoint,  loadValue);

            loadValue = GetMotorPositionValue(MotorAxis.X, MotorPosition.Plate);
            SavePositionToEEPROM(MotorAxis.X, MotorPosition.Plate, loadValue);

            loadValue = GetMotorPositionValue(MotorAxis.X, MotorPosition.Barcode);
            SavePositionToEEPROM(MotorAxis.X, MotorPosition.Barcode, loadValue);

            loadValue = GetMotorPositionValue(MotorAxis.Z, MotorPosition.Main);
            SavePositionToEEPROM(MotorAxis.Z, MotorPosition.Main, loadValue);

            loadValue = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.BottomMix);
            SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.BottomMix, loadValue);

            loadValue = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.BeforeJoin);
            SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.BeforeJoin, loadValue);

            loadValue = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.TubeCapType2);
            SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.TubeCapType2, loadValue);

            loadValue = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.SampleTubeMeasurementPoint);
            SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.SampleTubeMeasurementPoint, loadValue);

            loadValue = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.Plate);
            SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.Plate, loadValue);

            loadValue = GetMotorPositionOffsetValue(MotorAxis.Z, MotorPosition.TubeCapType1);
            SaveOffsetToEEPROM(MotorAxis.Z, MotorPosition.TubeCapType1, loadValue);

            // These property setters go through SaveSettingToEEPROM, which also checks _autosave,
            // so they are part of the same batch.
            MaximumDoorOpenTimeEEPROM = MaximumDoorOpenTime;

            // These two copy the live DAC counts into the stored EEPROM values.
            ZStallCurrentEEPROM = (Int32)ZStallDACCount;
            ZOperationCurrentEEPROM = (Int32)ZOperationDACCount;

            MixDwellTimeEEPROM = AgitationDwellTime;
            MixStrokeLengthEEPROM = AgitationStrokeLength;
            MixSpeedEEPROM = AgitationSpeed;

            // Turned back on before the final persist, so later single saves persist again.
            _autosave = true;
            (ControllerMonitoring as ControllerMonitoringXFe_8).SaveVirtualEEPROMToXDrive();
         }
         catch (System.Exception err)
         {
            ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8 (SaveAllSettingsToEEPROM) Exception {0} ", err.Message);
         }
      }

      /// <summary>
      /// The name is matched case-sensitively. An unknown name returns the Int32 0. An unavailable
      /// store returns 0 boxed as the type of the named setting.
      /// </summary>
      public override Object ReadSettingFromEEPROM(String Name)
      {
         try
         {
            Boolean motorsAvailable = (Boolean)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable");
            if (motorsAvailable == false)
            {
               // The type of the returned 0 matches what each typed wrapper unboxes, because
               // unboxing to a different numeric type throws InvalidCastException.
               if (Name == "MaximumDoorOpenTime" || Name == "ZStallCurrent" || Name == "ZOperationCurrent")
               {
                  return 0;
               }
               return (Int64)0;
            }

            // Each name returns the stored field boxed; the names have to match those used by
            // SaveSettingToEEPROM and the wrapper properties below.
            switch (Name)
            {
               case "XMeasure":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.XMeasure;
               case "XBarcode":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.XBarcode;
               case "XLoad":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.XLoad;
               case "ZMain":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZMain;
               case "ZMeasureOffset":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZMeasureOffset;
               case "ZLoadOffset":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZLoadOffset;
               case "ZStripOffset":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZStripOffset;
               case "ZWaitOffset":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZWaitOffset;
               case "ZInjectOffset":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZInjectOffset;
               case "ZBottomMixOffset":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZBottomMixOffset;
               case "MaximumDoorOpenTime":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.MaxOpenDoorTime;
               case "ZStallCurrent":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZStallCurrent;
               case "ZOperationCurrent":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZOperationCurrent;
               case "MixDwellTime":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.MixDwellTime;
               case "MixStrokeLength":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.MixStrokeLength;
               case "MixSpeed":
                  return (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.MixSpeed;
            }
            return 0;
         }
         catch (System.Exception err)
         {
            ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8 (ReadSettingFromEEPROM) Exception {0} ", err.Message);
            return 0;
         }

      }

      /// <summary>
      /// Unboxes Value as Int64, or as Int32 for MaximumDoorOpenTime, ZStallCurrent and
      /// ZOperationCurrent; a boxed value of another type throws InvalidCastException, which is
      /// published and swallowed, so nothing is stored. Unknown names change nothing but still
      /// trigger the persist when _autosave is set.
      /// </summary>
      override public void SaveSettingToEEPROM(String Name, Object Value)
      {
         try
         {
            Boolean motorsAvailable = (Boolean)ControllerMonitoring.GetSpecialProperty("VirtualEEPROMAvailable");
            if (motorsAvailable == false)
            {
               return;
            }

            switch (Name)
            {
               case "XMeasure":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.XMeasure = (Int64)Value;
                  break;
               case "XBarcode":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.XBarcode = (Int64)Value;
                  break;
               case "XLoad":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.XLoad = (Int64)Value;
                  break;
               case "ZMain":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZMain = (Int64)Value;
                  break;
               case "ZMeasureOffset":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZMeasureOffset = (Int64)Value;
                  break;
               case "ZLoadOffset":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZLoadOffset = (Int64)Value;
                  break;
               case "ZStripOffset":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZStripOffset = (Int64)Value;
                  break;
               case "ZWaitOffset":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZWaitOffset = (Int64)Value;
                  break;
               case "ZInjectOffset":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZInjectOffset = (Int64)Value;
                  break;
               case "ZBottomMixOffset":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZBottomMixOffset = (Int64)Value;
                  break;
               case "MaximumDoorOpenTime":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.MaxOpenDoorTime = (Int32)Value;
                  break;
               case "ZStallCurrent":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZStallCurrent = (Int32)Value;
                  break;
               case "ZOperationCurrent":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.ZOperationCurrent = (Int32)Value;
                  break;
               case "MixDwellTime":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.MixDwellTime = (Int64)Value;
                  break;
               case "MixStrokeLength":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.MixStrokeLength = (Int64)Value;
                  break;
               case "MixSpeed":
                  (ControllerMonitoring as ControllerMonitoringXFe_8).VEEPROMData.MotorData.MixSpeed = (Int64)Value;
                  break;
            }
            if (_autosave == true)
            {
               
                  (ControllerMonitoring as ControllerMonitoringXFe_8).SaveVirtualEEPROMToXDrive();
               
            }
         }
         catch (System.Exception err)
         {
            ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_8 (SaveSettingToEEPROM) Exception {0} ", err.Message);
         }
      }

      /// <summary>
      /// The typed wrappers unbox the result of ReadSettingFromEEPROM. When the store is
      /// unavailable it returns 0 boxed as the setting's type, so these getters read 0.
      /// </summary>
      public Int64 XMeasurePosEEPROM
      {
         get
         {
            return ((Int64)ReadSettingFromEEPROM("XMeasure"));
         }
         set
         {
            SaveSettingToEEPROM("XMeasure", value);
         }
      }
      public Int64 XBarcodePosEEPROM
      {
         get
         {
            return ((Int64)ReadSettingFromEEPROM("XBarcode"));
         }
         set
         {
            SaveSettingToEEPROM("XBarcode", value);
         }
      }
      public Int64 XLoadPosEEPROM
      {
         get
         {
            return ((Int64)ReadSettingFromEEPROM("XLoad"));
         }
         set
         {
            SaveSettingToEEPROM("XLoad", value);
         }
      }
      public Int64 ZMainPosEEPROM
      {
         get
         {
            return ((Int64)ReadSettingFromEEPROM("ZMain"));
         }
         set
         {
            SaveSettingToEEPROM("ZMain", value);
         }
      }
      public Int64 ZMeasurePosOffsetEEPROM
      {
         get
         {
            return ((Int64)ReadSettingFromEEPROM("ZMeasureOffset"));
         }
         set
         {
            SaveSettingToEEPROM("ZMeasureOffset", value);
         }
      }
      public Int64 ZLoadPosOffsetEEPROM
      {
         get
         {
            return ((Int64)ReadSettingFromEEPROM("ZLoadOffset"));
         }
         set
         {
            SaveSettingToEEPROM("ZLoadOffset", value);
         }
      }
      public Int64 ZStripPosOffsetEEPROM
      {
         get
         {
            return ((Int64)ReadSettingFromEEPROM("ZStripOffset"));
         }
         set
         {
            SaveSettingToEEPROM("ZStripOffset", value);
         }
      }
      public Int64 ZWaitPosOffsetEEPROM
      {
         get
         {
            return ((Int64)ReadSettingFromEEPROM("ZWaitOffset"));
         }
         set
         {
            SaveSettingToEEPROM("ZWaitOffset", value);
         }
      }
      public Int64 ZInjectPosOffsetEEPROM
      {
         get
         {
            return ((Int64)ReadSettingFromEEPROM("ZInjectOffset"));
         }
         set
         {
            SaveSettingToEEPROM("ZInjectOffset", value);
         }
      }
      public Int64 ZBottomMixOffsetEEPROM
      {
         get
         {
            return ((Int64)ReadSettingFromEEPROM("ZBottomMixOffset"));
         }
         set
         {
            SaveSettingToEEPROM("ZBottomMixOffset", value);
         }
      }
      /// <summary>
      /// Int32 wrapper: the setter boxes an Int32, which is the type SaveSettingToEEPROM unboxes
      /// for this name.
      /// </summary>
      public Int32 MaximumDoorOpenTimeEEPROM
      {
         get
         {
            return ((Int32)ReadSettingFromEEPROM("MaximumDoorOpenTime"));
         }
         set
         {
            SaveSettingToEEPROM("MaximumDoorOpenTime", value);
         }
      }
      /// <summary>
      /// SaveAllSettingsToEEPROM writes this from ZStallDACCount cast to Int32.
      /// </summary>
      public Int32 ZStallCurrentEEPROM
      {
         get
         {
            return ((Int32)ReadSettingFromEEPROM("ZStallCurrent"));
         }
         set
         {
            SaveSettingToEEPROM("ZStallCurrent", value);
         }
      }
      /// <summary>
      /// SaveAllSettingsToEEPROM writes this from ZOperationDACCount cast to Int32.
      /// </summary>
      public Int32 ZOperationCurrentEEPROM
      {
         get
         {
            return ((Int32)ReadSettingFromEEPROM("ZOperationCurrent"));
         }
         set
         {
            SaveSettingToEEPROM("ZOperationCurrent", value);
         }
      }
      /// <summary>
      /// SaveAllSettingsToEEPROM writes this from AgitationDwellTime; it is stored as Int64.
      /// </summary>
      public Int64 MixDwellTimeEEPROM
      {
         get
         {
            return ((Int64)ReadSettingFromEEPROM("MixDwellTime"));
         }
         set
         {
            SaveSettingToEEPROM("MixDwellTime", value);
         }
      }
      public Int64 MixStrokeLengthEEPROM
      {
         get
         {
            return ((Int64)ReadSettingFromEEPROM("MixStrokeLength"));
         }
         set
         {
            SaveSettingToEEPROM("MixStrokeLength", value);
         }
      }
      public Int64 MixSpeedEEPROM
      {
         get
         {
            return ((Int64)ReadSettingFromEEPROM("MixSpeed"));
         }
         set
         {
            SaveSettingToEEPROM("MixSpeed", value);
         }
      }
      #endregion

      #endregion

      #region[Variables]
      /// <summary>
      /// When true, SavePositionToEEPROM and SaveSettingToEEPROM persist after each write;
      /// SaveAllSettingsToEEPROM clears it while it copies.
      /// </summary>
      private Boolean _autosave = true;
      /// <summary>
      /// Never signalled in this class; Reset followed by WaitOne(100) serves only as a fixed 100
      /// ms delay.
      /// </summary>
      private EventWaitHandle _waitHandle;
      /// <summary>
      /// Backing flags for MoveSlowlyX and MoveSlowlyZ, read by MoveToPosition.
      /// </summary>
      private Boolean _moveSlowlyX;
      private Boolean _moveSlowlyZ;
      /// <summary>
      /// Lets PreMoveAction switch the grippers on for a qualifying Z move. It is set in the
      /// constructor and before the first stage of a two-stage Z move, and cleared by a home, by a
      /// failed first stage and at the end of MoveToPosition.
      /// </summary>
      private Boolean _forceGrippers;
      #endregion
   }
}
