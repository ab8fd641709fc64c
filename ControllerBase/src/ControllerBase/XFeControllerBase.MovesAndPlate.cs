/*
 * Drives the instrument's probe and tray motors and runs the plate-load, plate-eject and
 * firmware-load workflows built on top of them. PerformeMove picks MoveProbes or MoveTray from the
 * axis, then keeps retrying and showing errors until the move succeeds or the user ends the
 * action. Both move methods assign target positions on ControllerMotor and check EndCurrentAction
 * after each assignment. When an exception occurs, they turn the Y and Z motor statuses and the
 * door and cover sensors into a result code. The Execute* methods take an Object payload, cast it
 * to the expected info type, and bracket the moves with StartAction/EndAction and user prompts.
 * CellPlateLoaded, CalibrantPlateLoaded, PlateOnTray and EndCurrentAction are shared flags that
 * these methods set and read.
 */
using Microsoft.Practices.Prism.Events;
using System;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;
using MIRONO.Infrastructure;

namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    {
        #region Methods

        /// <summary>
        /// Moves the probes (Z) to Info.PositionToGo. It first homes the probes when needed, and
        /// moves the tray to MEASURE_POS when it is elsewhere, so the probes are only lowered over
        /// the measuring position. A cancel seen after any move returns USER_CANCELLED. Exceptions
        /// are turned into result codes in the catch block. When ShowAction is true, every return
        /// path inside the try calls EndAction; the early disconnected return comes before
        /// StartAction, so it has nothing to end.
        /// </summary>
        public virtual XFEMoveResultType MoveProbes(MoveInfo Info, bool ShowAction = true)
        {
            TraceHelper.WriteInfo("MoveProbes; was called {0}", Info.PositionToGo.ToString());
            if (!ControllerCommunication.Connected)
            {
                ControllerCommunication.PublishError("ControllerBase(MoveProbes) No Communication.");
                return XFEMoveResultType.ERR_NO_COMMUNICATION;
            }
            try
            {
                if (ShowAction)
                {
                    StartAction("MoveProbes");
                    ActionEngine ActionE = new ActionEngine("MoveProbes", ControllerMonitoring, ControllerLCD);
                    ActionE.StartActionProgressMode("Mov. Probes", -1);
                }
                // A HOME_POS target needs no tray preparation or homing, so the probes are sent
                // home directly and OK is returned. No EndCurrentAction check is made on this
                // path.
                if (Info.PositionToGo == MotorPosition.HOME_POS)
                {
                    ControllerMotor.ZMotorPosition = Info.PositionToGo;
                    if (ShowAction)
                    {
                        EndAction(true, -1);
                    }

                    return XFEMoveResultType.OK;
                }
                // Because && binds tighter than ||, this reads as (Z not Done and probes not at
                // home) or HomeBeforeMove. For example, Z Done with the probes at MEASURE_POS and
                // HomeBeforeMove false skips the homing step.
                if (((ControllerMotor.GetMotorStatus(MotorAxis.Z_MOTOR_AXIS) != MotorStatus.Done))
                    && (ControllerMotor.ZMotorPosition != MotorPosition.HOME_POS)
                    || Info.HomeBeforeMove)
                {
                    ControllerMotor.ZMotorPosition = MotorPosition.HOME_POS;
                    // A cancel raised during the homing move stops the method here, before the
                    // tray or probes are moved any further.
                    if (EndCurrentAction)
                    {
                        ControllerCommunication.PublishError("ControllerBase(MoveProbes) End Operation was asked.");
                        if (ShowAction)
                        {
                            EndAction(false, (int)ErrorCode.Cond_EndAction);
                        }
                        return XFEMoveResultType.USER_CANCELLED;

                    }
                }
                // The tray is prepared only when it is not already at MEASURE_POS. The target can
                // never be HOME_POS at this point, because that case returned earlier.
                if ((ControllerMotor.XMotorPosition != MotorPosition.MEASURE_POS
                  && Info.PositionToGo != MotorPosition.HOME_POS
                  && ControllerMotor.XMotorPosition != MotorPosition.MEASURE_POS))
                {
                    // The tray contents are checked before the tray moves. Any non-OK result is
                    // handed back to the caller unchanged.
                    XFEMoveResultType rs = CheckTrayContent(false);
                    if (rs != XFEMoveResultType.OK)
                    {
                        if (ShowAction)
                        {
                            EndAction(false, (int)ErrorCode.Cond_EndAction);
                        }
                        return rs;
                    }
                    if (Info.HomeBeforeMove)
                    {
                        ControllerMotor.XMotorPosition = MotorPosition.HOME_POS;
                        if (EndCurrentAction)
                        {
                            ControllerCommunication.PublishError("ControllerBase(MoveProbes) End Operation was asked.");
                            if (ShowAction)
                            {
                                EndAction(false, (int)ErrorCode.Cond_EndAction);
                            }
                            return XFEMoveResultType.USER_CANCELLED;
                        }
                    }
                    // The tray is sent to MEASURE_POS so the probes come down over it on the final
                    // step.
                    ControllerMotor.XMotorPosition = MotorPosition.MEASURE_POS;
                 }
                // The gripper status is cleared only when all three conditions hold: the well
                // count per analyte is not 8, no cartridge is detected, and the gripper status is
                // currently true. With 8 wells per analyte it is left as it is.
                if ((ControllerEO.NumWellsPerAnalyte != 8) && ((CartridgeDetected == false) && (ControllerMonitoring.GripperStatus)))
                {
                    ControllerMonitoring.GripperStatus = false;
                }
                // This is the requested probe move itself, made once the tray and probe
                // preconditions above are met.
                ControllerMotor.ZMotorPosition = Info.PositionToGo;
                if (EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase(MoveProbes) End Operation was asked.");
                    if (ShowAction)
                    {
                        EndAction(false, (int)ErrorCode.Cond_EndAction);
                    }
                    return XFEMoveResultType.USER_CANCELLED;
                }
            }
            catch (Exception ex)
            {
                // Result priority in this catch is: Y Failed, then Z Failed, then Y Aborted, then
                // Z Aborted, then the sensor checks. For example, Y Aborted with Z Failed gives
                // ERR_COMM_FAILED_GRIPPER here, whereas MoveTray gives ERR_JAMMED_GRIPPER for the
                // same statuses.
                ControllerCommunication.PublishError("ControllerBase Exception Caught in MoveProbes. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
 
                if (ShowAction)
                {
                    EndAction(false, (int)ErrorCode.Cond_EndAction);
                }
                // Both statuses are read once, after the failure, and every branch below uses
                // these snapshots.
                MotorStatus YStatus = ControllerMotor.GetMotorStatus(MotorAxis.Y_MOTOR_AXIS);
                MotorStatus ZStatus = ControllerMotor.GetMotorStatus(MotorAxis.Z_MOTOR_AXIS);
                if (YStatus == MotorStatus.Failed)
                {
                    return XFEMoveResultType.ERR_COMM_FAILED_TRAY;
                }
                else if (ZStatus == MotorStatus.Failed)
                {
                    // After a Z failure on a non-home probe target, the probes are sent home. This
                    // assignment runs inside the catch, so an exception it throws leaves
                    // MoveProbes.
                    if (Info.Axis == MotorAxis.Z_MOTOR_AXIS && Info.PositionToGo != MotorPosition.HOME_POS)
                    {
                        ControllerMotor.ZMotorPosition = MotorPosition.HOME_POS;
                    }
                    return XFEMoveResultType.ERR_COMM_FAILED_GRIPPER;
                }
                if (YStatus == MotorStatus.Aborted)
                {
                    return XFEMoveResultType.ERR_JAMMED_GRIPPER;
                }
                else if (ZStatus == MotorStatus.Aborted)
                {
                    return XFEMoveResultType.ERR_JAMMED_TRAY;
                }
                // This is reached only when neither axis is Failed or Aborted. A Done or Jammed
                // axis is then blamed when the cover sensor (or, for Z, the door sensor) reports
                // true.
                if ((YStatus == MotorStatus.Done || YStatus == MotorStatus.Jammed))
                {
                    if (ControllerMonitoring.CoverStatus)
                    {
                        return XFEMoveResultType.ERR_JAMMED_GRIPPER;
                    }
                }
                if ((ZStatus == MotorStatus.Done || ZStatus == MotorStatus.Jammed))
                {
                    if ((ControllerMonitoring.DoorStatus || ControllerMonitoring.CoverStatus))
                    {
                        return XFEMoveResultType.ERR_JAMMED_TRAY;
                    }
                }
                // No status or sensor combination matched, so the failure is reported as a general
                // error.
                return XFEMoveResultType.ERR_GENERAL_ERROR;
            }
            // This is reached only when no return above fired, that is, after the final probe move
            // completed without a cancel.
            if (ShowAction)
            {
                EndAction(true, -1);
            }
            return XFEMoveResultType.OK;
        }

        /// <summary>
        /// Runs MoveTray for a MoveInfo payload and retries failed moves after displaying an error,
        /// as long as DisplayErrors is set. It returns when the move succeeds, is cancelled, or the
        /// user ends the action from an error display.
        /// </summary>
        public virtual void ExecuteMoveTray(Object Info)
        {
            MoveInfo d = (MoveInfo)Info;
            try
            {
                // The tray position is captured before moving, so the check below can tell whether
                // the tray has just left EJECT_POS.
                MotorPosition pos = ControllerMotor.XMotorPosition;
                XFEMoveResultType rs;
                do
                {
                    rs = MoveTray(d, true);
                    // Only real failures are displayed and retried, and only when the caller asked
                    // for errors to be shown. USER_CANCELLED, or a failure with DisplayErrors
                    // false, goes straight to the plate-flag check and break.
                    if (rs != XFEMoveResultType.OK && rs != XFEMoveResultType.USER_CANCELLED && d.DisplayErrors)
                    {
                        // Abort is made available while the error is on screen. The earlier value
                        // is restored only when the user did not end the action.
                        bool lastAbortAvailable = this._abortAvailable;
                        _abortAvailable = true;
                        // A jammed gripper gets its own request. Other failures are split by
                        // target: EJECT_POS uses the eject request, and any other position uses
                        // the load request.
                        if (rs == XFEMoveResultType.ERR_JAMMED_GRIPPER)
                        {
                            RequestDisplayError("Move Tray Failure", XFEMoveResult.XFEMoveResultDescription(rs), ClientAttentionRequest.ERR_MOVE_TRAY_MOVING_GRIPPER, LEDColor.RED);
                        }
                        else if (d.PositionToGo == MotorPosition.EJECT_POS)
                        {
                            RequestDisplayError("Move Tray Failure", XFEMoveResult.XFEMoveResultDescription(rs), ClientAttentionRequest.ERR_MOVE_TRAY_EJECT, LEDColor.RED);
                        }
                        else if (d.PositionToGo != MotorPosition.EJECT_POS)
                        {
                            RequestDisplayError("Move Tray Failure", XFEMoveResult.XFEMoveResultDescription(rs), ClientAttentionRequest.ERR_MOVE_TRAY_LOAD, LEDColor.RED);
                        }
                        // Ending the action from the error display leaves the loop without
                        // retrying and without touching the plate flags.
                        if (EndCurrentAction)
                        {
                            return;
                        }
                        _abortAvailable = lastAbortAvailable;
                        // In a do-while, continue jumps to the loop condition. EndCurrentAction is
                        // false at this point, so the condition holds and MoveTray is called
                        // again.
                        continue;
                    }
                    // Moving the tray away from EJECT_POS clears both plate-loaded flags. This
                    // check uses the position captured before the move and runs whatever the
                    // result was.
                    if (pos == MotorPosition.EJECT_POS && d.PositionToGo != MotorPosition.EJECT_POS)
                    {
                        CellPlateLoaded = false;
                        CalibrantPlateLoaded = false;
                    }
                    break;
                } while (rs != XFEMoveResultType.ERR_COMM_FAILED_TRAY || EndCurrentAction == false);
            }
            catch (Exception ex)
            {
                ControllerCommunication.PublishError("Exception Caught in MTray. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                EndAction(false, (int)ErrorCode.Inter_EndAction);
            }
        }

        /// <summary>
        /// Moves the tray, whichever of its names the caller gives the axis; a probe (Z) axis
        /// request returns OK with nothing moved.
        /// </summary>
        public virtual XFEMoveResultType MoveTray(MoveInfo Info, bool ShowAction = true)
        {
            // MotorPositionMap decides whether the axis counts as Z. For such an axis, nothing is
            // moved, no action is started, and OK is returned.
            if (MotorPositionMap.IsZ(Info.Axis))
            {
                return XFEMoveResultType.OK;
            }
            TraceHelper.WriteInfo("MoveTray; was called {0}", Info.PositionToGo.ToString());
            // This early return comes before StartAction, so no EndAction or error publishing
            // happens for a lost connection.
            if (!this.ControllerCommunication.Connected)
            {
                return XFEMoveResultType.ERR_NO_COMMUNICATION;
            }
            try
            {
                ActionCanBeRetried = false;
                if (ShowAction)
                {
                    StartAction("MoveTray");
                    ActionEngine ActionE = new ActionEngine("MoveTray", ControllerMonitoring, ControllerLCD);
                    ActionE.StartActionProgressMode("Moving Tray", -1);
                }
                // The probes must be homed before the tray moves whenever the tray will move. That
                // is the case when it is not settled away from home, when HomeBeforeMove is set,
                // or simply when the target differs from the current position.
                bool p1Moved = false;
                MotorPosition currPos = ControllerMotor.XMotorPosition;
                if (((ControllerMotor.GetMotorStatus(MotorAxis.Y_MOTOR_AXIS) != MotorStatus.Done)
                            && ControllerMotor.XMotorPosition != MotorPosition.HOME_POS)
                          || Info.HomeBeforeMove)
                {
                    p1Moved = true;
                }
                if (currPos != Info.PositionToGo)
                {
                    p1Moved = true;
                }
                // Example: the tray is at MEASURE_POS with the Y status Done, and the target is
                // EJECT_POS. The probes are homed here because the positions differ, the tray
                // homing below is skipped, and the tray then goes straight to EJECT_POS.
                if (p1Moved)
                {
                    ControllerMotor.ZMotorPosition = MotorPosition.HOME_POS;
                    if (EndCurrentAction)

                    {
                        ControllerCommunication.PublishError("ControllerBase(MoveTray) End Operation was asked.");
                        if (ShowAction)
                        {
                            EndAction(false, (int)ErrorCode.Cond_EndAction);
                        }
                        return XFEMoveResultType.USER_CANCELLED;
                    }
                }
                // This is the same test as above, re-evaluated after the probe homing. When it
                // holds, the tray is sent home before it goes to its target.
                if (((ControllerMotor.GetMotorStatus(MotorAxis.Y_MOTOR_AXIS) != MotorStatus.Done)
                            && ControllerMotor.XMotorPosition != MotorPosition.HOME_POS)
                          || Info.HomeBeforeMove)
                {
                    ControllerMotor.XMotorPosition = MotorPosition.HOME_POS;
                    if (EndCurrentAction)
                    {
                        ControllerCommunication.PublishError("ControllerBase(MoveTray) End Operation was asked.");
                        if (ShowAction)
                        {
                            EndAction(false, (int)ErrorCode.Cond_EndAction);
                        }
                        return XFEMoveResultType.USER_CANCELLED;
                    }
                }
                // Leaving EJECT_POS is the point where a plate may have been placed, so the tray
                // contents are checked first, but only when the MoveInfo asks for it.
                if (currPos == MotorPosition.EJECT_POS && Info.PositionToGo != MotorPosition.EJECT_POS)
                {
                    if (Info.CheckTrayContent)
                    {
                        XFEMoveResultType rs = CheckTrayContent(true);
                        if (rs != XFEMoveResultType.OK || EndCurrentAction == true)
                        {
                            if (ShowAction)
                            {
                                EndAction(false, (int)ErrorCode.Cond_EndAction);
                            }
                            return rs;

                        }
                    }
                }
                // This is the requested tray move, made after the probes (and possibly the tray)
                // have been homed.
                ControllerMotor.XMotorPosition = Info.PositionToGo;
                if (EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase(MoveTray) End Operation was asked.");
                    if (ShowAction)
                    {
                        EndAction(false, (int)ErrorCode.Cond_EndAction);
                    }
                    return XFEMoveResultType.USER_CANCELLED;
                }

             }
            catch (Exception ex)
            {
                // Result priority in this catch is: Y Failed, then Y Aborted, then Z Failed, then
                // Z Aborted, then the sensor checks. A Y status of UserAborted is reported as
                // USER_CANCELLED, unlike in MoveProbes.
                ControllerCommunication.PublishError("ControllerBase Exception Caught in MoveTray. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                if (ShowAction)
                {
                    EndAction(false, (int)ErrorCode.Cond_EndAction);
                }
                MotorStatus YStatus = ControllerMotor.GetMotorStatus(MotorAxis.Y_MOTOR_AXIS);
                MotorStatus ZStatus = ControllerMotor.GetMotorStatus(MotorAxis.Z_MOTOR_AXIS);
                if (YStatus == MotorStatus.Failed)
                {
                    return XFEMoveResultType.ERR_COMM_FAILED_TRAY;
                }
                else if (YStatus == MotorStatus.Aborted)
                {
                    return XFEMoveResultType.ERR_JAMMED_GRIPPER;
                }
                if (ZStatus == MotorStatus.Failed)
                {
                    return XFEMoveResultType.ERR_COMM_FAILED_GRIPPER;
                }
                else if (ZStatus == MotorStatus.Aborted)
                {
                    return XFEMoveResultType.ERR_JAMMED_TRAY;
                }
                // These guards are true whenever execution reaches them, because every Failed or
                // Aborted case has already returned.
                if (YStatus != MotorStatus.Failed && YStatus != MotorStatus.Aborted)
                {
                    if (ZStatus != MotorStatus.Failed && ZStatus != MotorStatus.Aborted)
                    {
                        if ((YStatus == MotorStatus.Done || YStatus == MotorStatus.Jammed))
                        {
                            if (ControllerMonitoring.CoverStatus)
                            {
                                return XFEMoveResultType.ERR_JAMMED_GRIPPER;
                            }
                        }
                        // The cover check above cannot take this case, since UserAborted is
                        // neither Done nor Jammed.
                        if (YStatus == MotorStatus.UserAborted)
                        {
                            return XFEMoveResultType.USER_CANCELLED;
                        }
                        if ((ZStatus == MotorStatus.Done || ZStatus == MotorStatus.Jammed))
                        {
                            if ((ControllerMonitoring.DoorStatus || ControllerMonitoring.CoverStatus))
                            {
                                return XFEMoveResultType.ERR_JAMMED_TRAY;
                            }
                        }

                    }
                }
                return XFEMoveResultType.ERR_GENERAL_ERROR;
            }
            if (ShowAction)
            {
                EndAction(true, -1);
            }
            return XFEMoveResultType.OK;
        }
        #region LoadPlate
        /// <summary>
        /// Ejects the tray and prompts the user to place a plate. It repeats the eject and prompt
        /// until the tray is still at EJECT_POS after the prompt. Every failure or cancel is thrown
        /// as an XFEApplicationException, caught below, and ends the action with ERR_CONDITION.
        /// </summary>
        public XFELoadPlateResultType PreLoadPlateOperation(string message, ClientAttentionRequest request = ClientAttentionRequest.PROMPT_USER_ACTION_2)
        {
            TraceHelper.WriteInfo("PreLoadPlateOperation; Preload Plate was called");
            // When the connection is missing, the action is ended without first calling
            // StartAction.
            if (!ControllerCommunication.Connected)
            {
                EndAction(false, (int)ErrorCode.Fin_ToSlow);
                return XFELoadPlateResultType.ERR_NO_COMMUNICATION;
            }
            try
            {
                StartAction("LoadPlate");
                ActionCanBeRetried = false;
                AskForBarcode = false;


               do
                {
                    MoveInfo mInfo = new MoveInfo(MotorAxis.Y_MOTOR_AXIS, MotorPosition.EJECT_POS, false, false, false);
                    XFEMoveResultType rs = PerformeMove(mInfo, false);
                    if (EndCurrentAction || rs != XFEMoveResultType.OK)
                    {
                        // This throw is caught by this method's own catch block, which converts it
                        // to ERR_CONDITION.
                        throw new XFEApplicationException("Load Plate failure", XFEApplicationExceptionType.LoadPlateFailure);
                    }
                    // The cartridge confirmation is asked only for the PROMPT_USER_ACTION_4_23
                    // request and only when no cartridge is detected. Before each confirmation,
                    // the tray is ejected again if it has left EJECT_POS.
                    if (request == ClientAttentionRequest.PROMPT_USER_ACTION_4_23)
                    {
                        if (CartridgeDetected == false)
                        {
                            do
                            {
                                if (ControllerMotor.XMotorPosition != MotorPosition.EJECT_POS)
                                {
                                    XFEMoveResultType retryResult = PerformeMove(mInfo, false);
                                    if (EndCurrentAction || retryResult != XFEMoveResultType.OK)
                                    {
                                        throw new XFEApplicationException("Load Plate failure", XFEApplicationExceptionType.LoadPlateFailure);

                                    }

                                }
                                WaitForUserAction(" Please confirm there is a cartridge loaded. Ejecting the cartridge when there is no cartridge loaded will damage the instrument.", true, ClientAttentionRequest.PROMPT_USER_ACTION_4_23, " ", true);
                                if (EndCurrentAction)
                                {
                                    throw new XFEApplicationException("Load Plate failure", XFEApplicationExceptionType.LoadPlateFailure);

                                }

                            } while (ControllerMotor.XMotorPosition != MotorPosition.EJECT_POS);
                        }
                        // The request is downgraded to PROMPT_USER_ACTION_4, so a later pass of
                        // the outer loop does not ask for the cartridge confirmation again.
                        request = ClientAttentionRequest.PROMPT_USER_ACTION_4;
                        ControllerMotor.StartOpenDoorTimer();
                    }
                    // An empty message uses the built-in cell-plate prompt with
                    // PROMPT_USER_ACTION_2, whatever request was passed. A null message throws and
                    // ends up as ERR_CONDITION.
                    if (message.Length == 0)
                    {
                        WaitForUserAction(" Please place the the cell plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.", true, ClientAttentionRequest.PROMPT_USER_ACTION_2, " ", true);
                    }
                    else
                    {
                        WaitForUserAction(message, true, request, " ", true);
                    }
                    // If the tray is no longer at EJECT_POS once the prompt returns, the outer
                    // loop ejects again and repeats the prompt.
                    if (EndCurrentAction)
                    {
                        throw new XFEApplicationException("Load Plate failure", XFEApplicationExceptionType.LoadPlateFailure);
                    }
                } while (ControllerMotor.XMotorPosition != MotorPosition.EJECT_POS);
            }
            catch (Exception ex)
            {
                // Every exception, including the ones thrown deliberately above, ends the action
                // with Fin_ToSlow and returns ERR_CONDITION.
                ControllerCommunication.PublishError("ControllerBase.PreLoadPlateOperation; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                // ForceStop is cleared only when the door sensor reports true.
                if (ControllerMonitoring.DoorStatus)
                {
                    ControllerMotor.ForceStop = false;
                }
                EndAction(false, (int)ErrorCode.Fin_ToSlow);
                return XFELoadPlateResultType.ERR_CONDITION;
            }
            return XFELoadPlateResultType.OK;

        }
        /// <summary>
        /// Runs the whole plate load: ejecting and prompting, checking the tray contents, and
        /// getting a barcode if one is required. It then moves the tray home and to MEASURE_POS
        /// and, with a cartridge present, seats the probes. PlateOnTray is set only when every step
        /// succeeds.
        /// </summary>
        public virtual void ExecuteLoadPlate(Object data)
        {

            try
            {
                LoadPlateInfo info = (LoadPlateInfo)data;
                // Clearing the user barcode first means a value left over from an earlier load
                // cannot be taken as this plate's barcode.
                BarcodeFromUser = "";

                XFEMoveResultType rs;
                bool check;
                bool proceed = true;
                do
                {
                    // PreLoadPlateOperation ends the action itself on failure, so this code just
                    // stops without calling EndAction.
                    LastLoadPlateResult = PreLoadPlateOperation(info.Message, info.Request);
                    if (LastLoadPlateResult != XFELoadPlateResultType.OK)
                    {
                        proceed = false;
                        break;
                    }
                    // The tray contents are checked after the plate was placed. A failure is shown
                    // to the user and ends the action.
                    rs = CheckTrayContent(true);
                    if (rs != XFEMoveResultType.OK)
                    {
                        RequestDisplayError("Load Plate Failure", XFEMoveResult.XFEMoveResultDescription(rs), ClientAttentionRequest.ERR_AFTER_LOAD_PLATE, LEDColor.RED);
                        EndAction(false, (int)ErrorCode.Cond_EndAction);
                        proceed = false;
                        break;
                    }
                    check = false;

                    // When a barcode is required but none was decoded, the user is prompted. A
                    // barcode entered during the prompt is adopted, and if none was entered the
                    // whole eject-and-prompt cycle repeats.
                    if ((info.ReadPlateBarcode == true) && (ControllerBarcode.CurrentPlateBarcode.Length == 0))
                    {
                        WaitForUserAction("No Plat Barcode decoded.", true, ClientAttentionRequest.WRN_LOAD_PLATE_NO_BARCODE, "", true);
                        if (EndCurrentAction)
                        {

                            EndAction(false, (int)ErrorCode.Cond_EndAction);
                            proceed = false;
                            break;
                        }
                        if (BarcodeFromUser.Length > 0)
                        {
                            ControllerBarcode.CurrentPlateBarcode = _barcodeFromUser;
                            // The plate type comes from the adopted barcode, so both offsets must
                            // be set after CurrentPlateBarcode is assigned.
                            ControllerMotor.CurrentPlateHeightOffset = HeightOffsetFromPlate(ControllerBarcode.GetPlateType());
                            ControllerMotor.CurrentBottomMixOffset = BottomMixOffsetFromPlate(ControllerBarcode.GetPlateType());
                            BarcodeFromUser = "";
                        }
                        else
                        {
                            // check = true makes the do-while run PreLoadPlateOperation again,
                            // which ejects the tray and re-prompts for the plate.
                            check = true;
                        }

                    }
                } while (check == true);
                if (proceed)
                {
                    // The tray goes home first and then to MEASURE_POS, with a cancel check after
                    // each move.
                    ControllerMotor.XMotorPosition = MotorPosition.HOME_POS;
                    if (EndCurrentAction)
                    {
                        EndAction(false, (int)ErrorCode.Cond_EndAction);
                    }
                    else
                    {
                        ControllerMotor.XMotorPosition = MotorPosition.MEASURE_POS;
                        if (EndCurrentAction)
                        {
                            EndAction(false, (int)ErrorCode.Cond_EndAction);
                        }

                        else
                        {
                            bool cancelled = false;
                            // Without a detected cartridge the probe steps are skipped, and the
                            // load is reported as successful once the tray reaches MEASURE_POS.
                            if (CartridgeDetected)
                            {
                                if (PlateService.NeedToPushRing(ControllerBarcode.GetPlateType()))
                                {
                                    ControllerMotor.ZMotorPosition = MotorPosition.RING_POS;
                                    // Reset clears any earlier signal, so WaitOne pauses up to
                                    // 1000 ms after the ring push unless the handle is signalled
                                    // in the meantime.
                                    _waitHandle.Reset();
                                    _waitHandle.WaitOne(1000);
                                }
                                ControllerMotor.ZMotorPosition = MotorPosition.MEASURE_POS;
                                if (EndCurrentAction)
                                {
                                    EndAction(false, (int)ErrorCode.Cond_EndAction);
                                    cancelled = true;
                                }
                            }
                            // A cancel after the probe move ends the action as failed, and
                            // PlateOnTray is left unchanged.
                            if (!cancelled)
                            {
                                EndAction(true, -1);
                                PlateOnTray = true;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                ControllerCommunication.PublishError("ControllerBase.ExecuteLoadPlate; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                EndAction(false, (int)ErrorCode.Inter_EndAction);
            }
        }
        /// <summary>
        /// Loads a plate by reading barcodes and, when required, pushing the ring. It clears
        /// CellPlateLoaded before the connection check. Most failure returns end the action with a
        /// specific error code. The catch maps a MoveError exception to ERR_JAMMED_PLATE_TRAY and
        /// any other exception to ERR_NO_COMMUNICATION.
        /// </summary>
        public virtual XFELoadPlateResultType LoadPlate(bool ReadBarcode = true, string BarcodeImage = "", MotorPosition FinalZPosition = MotorPosition.HOME_POS)
        {
            TraceHelper.WriteInfo("LoadPlate; Load Plate was called");
            ActionCanBeRetried = false;
            AskForBarcode = false;
            CellPlateLoaded = false;
            if (!ControllerCommunication.Connected)
            {
                return XFELoadPlateResultType.ERR_NO_COMMUNICATION;
            }
            try
            {
                StartAction("LoadPlate");
                ActionEngine ActionE = new ActionEngine("LoadPlate", ControllerMonitoring, ControllerLCD);
                ActionE.StartActionProgressMode("Load Plate", -1);
                // The tray is moved to RINSE_POS at the end only when neither the barcode step nor
                // the ring push ran. Example: ReadBarcode false with no cartridge detected ends at
                // RINSE_POS. ReadBarcode true never does.
                bool CheckYPos = true;
                if (ReadBarcode)
                {


                    XFELoadPlateResultType retVal = ReadPlateBarcode(ReadBarcode, true);
                    CheckYPos = false;
                    try
                    {
                        // When no plate barcode was decoded and an image path was given, a barcode
                        // image is saved to that path.
                        if ((ControllerBarcode.CurrentPlateBarcode.Length == 0) && (BarcodeImage.Length > 0))
                        {
                            TraceHelper.WriteError("LoadPlate; NO BARCODE - IMAGE CAPTURED in file: " + BarcodeImage + "at X = ", new string[] { ControllerMotor.XMotorPositionValue.ToString() });
                            ControllerBarcode.SnapBarcodeImage(BarcodeImage);
                        }
                        // A failed barcode read returns its own result here, with no further moves
                        // made.
                        if (retVal != XFELoadPlateResultType.OK)
                        {
                            return retVal;
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.WriteError("LoadPlate; Exception in Block 1");
                        throw ex;
                    }
                    // Here we check if the cartridge is already on the tray
                    try
                    {
                        // A non-empty cartridge barcode together with a detected cartridge means a
                        // cartridge is already on the tray. Simulation mode forces the barcode to
                        // be empty, so this check never fires there.
                        String barcode = ControllerBarcode.ReadCartridgeBarcode(true, true);
                        if (ControllerBarcode.SimulationMode)
                        {
                            barcode = "";
                        }
                        if (barcode.Length > 0)
                        {
                            if (CartridgeDetected)
                            {
                                CartridgeOnTray = true;
                                ControllerCommunication.PublishError("ControllerBase.LoadPlate;Cartridge already loaded.");
                                EndAction(false, (int)ErrorCode.Load_CartridgeAlreadyOnTray);
                                return XFELoadPlateResultType.ERR_CARTRIDGE_ALREADY_ON_TRAY;

                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.WriteError("LoadPlate; Exception in Block 2");
                        throw ex;
                    }
                }

                // The ring is pushed only when a cartridge is detected and the plate type needs
                // it. The tray goes to MEASURE_POS, the probes go to RING_POS, then after the
                // pause they go to FinalZPosition.
                if ((CartridgeDetected) && (PlateService.NeedToPushRing(ControllerBarcode.GetPlateType())))
                {
                    ControllerMotor.XMotorPosition = MotorPosition.MEASURE_POS;
                    CheckYPos = false;
                    // A true result from MonitorInstrument aborts the load. The error code depends
                    // on the step: serial-port failure here, and door open after the probe move.
                    if (MonitorInstrument(false))
                    {
                        ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                        EndAction(false, (int)ErrorCode.Cond_SerialPortFailure);
                        return XFELoadPlateResultType.ERR_CONDITION;
                    }

                    ControllerMotor.ZMotorPosition = MotorPosition.RING_POS;
                    _waitHandle.Reset();
                    _waitHandle.WaitOne(1000);
                    // After pushing the Ring, we need to move up the probes
                    ControllerMotor.ZMotorPosition = FinalZPosition;
                    if (MonitorInstrument(false))
                    {
                        ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                        EndAction(false, (int)ErrorCode.Load_PlateDoorOpen);
                        return XFELoadPlateResultType.ERR_DOOR_OPEN;
                    }

                }
                if (CheckYPos)
                {
                    ControllerMotor.XMotorPosition = MotorPosition.RINSE_POS;
                    if (MonitorInstrument(false))
                    {
                        ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                        EndAction(false, (int)ErrorCode.Fin_ToSlow);
                        return XFELoadPlateResultType.ERR_CONDITION;
                    }
                }
            }
            catch (Exception ex)
            {
                ControllerCommunication.PublishError("ControllerBase.LoadPlate; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                EndAction(false, 58);
                // The as-cast gives null for other exception types, so the comparison is false and
                // they fall through to ERR_NO_COMMUNICATION.
                if ((ex as XFEApplicationException)?.XFEApplicationExceptionType == XFEApplicationExceptionType.MoveError)
                {
                    return XFELoadPlateResultType.ERR_JAMMED_PLATE_TRAY;
                }

                return XFELoadPlateResultType.ERR_NO_COMMUNICATION;
            }
            EndAction(true, -1);
            return XFELoadPlateResultType.OK;
        }
        /// <summary>
        /// Finishes a load by moving the tray home and then to MEASURE_POS, and lowering the probes
        /// when a cartridge is detected. It neither starts nor ends an action. It reports sensor
        /// alarms and exceptions only through its return value.
        /// </summary>
        public virtual XFELoadPlateResultType CompleteLoadPlate()
        {
            TraceHelper.WriteInfo("CompleteLoadPlate; Complete Load Plate was called");
            ActionCanBeRetried = false;
            AskForBarcode = false;
            CellPlateLoaded = false;
            CalibrantPlateLoaded = false;
            if (!ControllerCommunication.Connected)
            {
                return XFELoadPlateResultType.ERR_NO_COMMUNICATION;
            }
            try
            {
                // A MonitorInstrument alarm after the homing move returns ERR_CONDITION, while the
                // same alarm after the later moves returns ERR_DOOR_OPEN.
                ControllerMotor.XMotorPosition = MotorPosition.HOME_POS;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                    return XFELoadPlateResultType.ERR_CONDITION;
                }

                ControllerMotor.XMotorPosition = MotorPosition.MEASURE_POS;
                if (MonitorInstrument(false))
                {
                    ControllerCommunication.PublishError("ControllerBase.LoadPlate; MonitorInstrument returned TRUE.");
                    return XFELoadPlateResultType.ERR_DOOR_OPEN;
                }
                // CellPlateLoaded is set once the tray reaches MEASURE_POS, before the probe step,
                // so it stays true even if that step reports the door open.
                CellPlateLoaded = true;
                if (CartridgeDetected)
                {
                    ControllerMotor.ZMotorPosition = MotorPosition.MEASURE_POS;
                    if (MonitorInstrument(false))
                    {
                        ControllerCommunication.PublishError("ControllerBase.CompleteLoadPlate; MonitorInstrument returned TRUE.");
                        return XFELoadPlateResultType.ERR_DOOR_OPEN;
                    }
                }
            }
            catch (Exception ex)
            {
                ControllerCommunication.PublishError("ControllerBase.CompleteLoadPlate; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                // This is the same exception mapping as in LoadPlate: a MoveError gives a jammed
                // tray, and anything else is reported as no communication.
                if ((ex as XFEApplicationException)?.XFEApplicationExceptionType == XFEApplicationExceptionType.MoveError)
                {
                    return XFELoadPlateResultType.ERR_JAMMED_PLATE_TRAY;
                }

                return XFELoadPlateResultType.ERR_NO_COMMUNICATION;
            }
            return XFELoadPlateResultType.OK;

        }
        #endregion LoadPlate
        #region EjectPlate
        /// <summary>
        /// Ejects the tray and prompts the user to remove the plate. It repeats the eject and
        /// prompt until the tray is still at EJECT_POS after the prompt, then homes the tray. Both
        /// plate flags are cleared only after a successful home.
        /// </summary>
        public virtual void ExecuteEjectPlate(Object Data)
        {
            try
            {
                // The cancel and force-stop flags are cleared first, so a cancel left over from an
                // earlier action does not abort the eject.
                EndCurrentAction = false;
                ControllerMotor.ForceStop = false;
                LoadPlateInfo info = (LoadPlateInfo)Data;
                StartAction("EjectPlate");
                do
                {
                    MoveInfo mInfo = new MoveInfo(MotorAxis.Y_MOTOR_AXIS, MotorPosition.EJECT_POS, false, false, false);
                    XFEMoveResultType rs = PerformeMove(mInfo, false);
                    if (EndCurrentAction || rs != XFEMoveResultType.OK)
                    {
                        EndAction(false, (int)ErrorCode.Load_EjectCancelledNoUser);
                        return;

                    }
                    // With no message given, the request is chosen by assay type: Test uses
                    // PROMPT_USER_ACTION_22 and any other type uses PROMPT_USER_ACTION_16. A
                    // CurrentAssay that is not an XfeAssay makes the as-cast null, and the
                    // resulting exception ends the action.
                    if (info.Message.Length == 0)
                    {
                        if ((CurrentAssay as XfeAssay).AssayType == AssayType.Test)
                        {
                            WaitForUserAction("Please Remove the used plate from the tray.", false, ClientAttentionRequest.PROMPT_USER_ACTION_22, " ", true);
                        }
                        else
                        {
                            WaitForUserAction("Please Remove the used plate from the tray.", false, ClientAttentionRequest.PROMPT_USER_ACTION_16, " ", true);
                        }
                    }
                    else
                    {
                        WaitForUserAction(info.Message, false, info.Request, " ", true);
                    }

                } while (ControllerMotor.XMotorPosition != MotorPosition.EJECT_POS);
                // The flags are cleared again after the prompt loop, so a cancel given while the
                // prompt was showing does not prevent the tray from going home.
                ControllerMotor.ForceStop = false;
                EndCurrentAction = false;
                // The tray contents are checked only when running from the utility on an Edge
                // instrument, and the result is not used.
                if ((RunningFromUtility) && (Descriptor == InstrumentDescriptor.Edge))
                {
                    CheckTrayContent(true);
                }
                ControllerMotor.XMotorPosition = MotorPosition.HOME_POS;
                if (EndCurrentAction)
                {
                    EndAction(false, (int)ErrorCode.Load_EjectCancelledUser);
                    return;
                }
                // EndAction(true) runs before the plate flags are cleared.
                EndAction(true, -1);
                CellPlateLoaded = false;
                CalibrantPlateLoaded = false;
            }
            catch (Exception ex)
            {
                ControllerCommunication.PublishError("ControllerBase Exception Caught in EjectPl. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                EndAction(false, (int)ErrorCode.Inter_EndAction);
            }
        }

        #endregion EjectPLate
        #region LoadFirmware
        /// <summary>
        /// Loads a firmware file onto the given board, then either reloads the EEPROM defaults
        /// (non-hex files) or publishes a CONFIG_NOT_PRESENT firmware event (hex files). Exceptions
        /// end the action. The success path does not call EndAction.
        /// </summary>
        public virtual void ExecuteLoadFirmwareOnBoard(Object Info)
        {
            try
            {
                EndCurrentAction = false;
                LoadFirmwareInfo Inf = (LoadFirmwareInfo)Info;
                TraceHelper.WriteInfo("LoadFirmwareOnBoard;");
                bool retVal = LoadFirmwareOnBoard(Inf.Board, Inf.FileName);
                bool IsHex = false;
                // The hex test ignores case because the name is upper-cased before EndsWith is
                // checked.
                if (Inf.FileName.ToUpper().EndsWith(".HEX"))
                {
                    IsHex = true;
                }
                if (IsHex == false)
                {
                    // ReloadEEPROMDefaults(true) runs only when a load onto GENE_TIP_BOARD failed
                    // and the name contains ".s19" exactly, since Contains is case-sensitive.
                    // Example: a failed "fw.S19" load on that board reloads with false.
                    if ((retVal == false) && (Inf.FileName.Contains(".s19")) && (Inf.Board == BoardAddress.GENE_TIP_BOARD))
                    {
                        ReloadEEPROMDefaults(true);
                    }

                    else
                    {
                        ReloadEEPROMDefaults(false);
                    }
                }
                else
                {
                    // The event always names GENE_TIP_BOARD with a value of 0, whichever board was
                    // loaded.
                    FirmwareLoadEvent Event = EventAggregator.GetEvent<FirmwareLoadEvent>();
                    LoadFirmwareChange change = new LoadFirmwareChange(LoadFirmwareChangeType.CONFIG_NOT_PRESENT, BoardAddress.GENE_TIP_BOARD, 0);
                    Event.Publish(change);
                }
            }
            catch (Exception ex)
            {
                ControllerCommunication.PublishError("ControllerBase Exception Caught in ExecuteLoadFirmware  {0} {1}", ex.Message, ex.InnerException);
                EndAction(false, (int)ErrorCode.Inter_EndAction);
            }


        }
        #endregion LoadFirmware
        /// <summary>
        /// Dispatches the move to MoveProbes or MoveTray according to MotorPositionMap.IsZ. It then
        /// loops, showing a failure request for each error, until the move returns OK or
        /// USER_CANCELLED, or EndCurrentAction is set.
        /// </summary>
        public XFEMoveResultType PerformeMove(MoveInfo mInfo, bool showAction = true)
        {
            bool alreadyDisplayed = false;
            do
            {
                XFEMoveResultType rs;
                if (MotorPositionMap.IsZ(mInfo.Axis))
                {
                    rs = MoveProbes(mInfo, showAction);
                }
                else
                {
                    rs = MoveTray(mInfo, showAction);
                }
                if (rs == XFEMoveResultType.OK)
                {
                    return XFEMoveResultType.OK;
                }
                // Each failure result is mapped to the attention request shown to the user.
                // ERR_NO_COMMUNICATION and ERR_GENERAL_ERROR fall to the default, ERR_BAD_STOP.
                ClientAttentionRequest request = ClientAttentionRequest.NULL_REQUEST;
                switch (rs)
                {
                    case XFEMoveResultType.ERR_JAMMED_GRIPPER:
                        request = ClientAttentionRequest.ERR_MOVE_GRIPPER_JAMMED;
                        break;
                    case XFEMoveResultType.ERR_JAMMED_TRAY:
                        request = ClientAttentionRequest.ERR_BEFORE_LOAD_PLATE;
                        break;
                    // A tray communication failure is split by target. For example, EJECT_POS
                    // shows ERR_MOVE_TRAY_EJECT, and MEASURE_POS shows ERR_MOVE_TRAY_LOAD.
                    case XFEMoveResultType.ERR_COMM_FAILED_TRAY:
                        if (mInfo.PositionToGo == MotorPosition.EJECT_POS)
                        {
                            request = ClientAttentionRequest.ERR_MOVE_TRAY_EJECT;
                        }
                        else
                        {
                            request = ClientAttentionRequest.ERR_MOVE_TRAY_LOAD;
                        }

                        break;
                    // A probe target other than home gets another homing attempt here before the
                    // error is shown and the move is retried.
                    case XFEMoveResultType.ERR_COMM_FAILED_GRIPPER:
                        request = ClientAttentionRequest.ERR_MOVE_GRIPPER_NOT_READY;
                        alreadyDisplayed = false;
                        if (mInfo.Axis == MotorAxis.Z_MOTOR_AXIS && mInfo.PositionToGo != MotorPosition.HOME_POS)
                        {
                            ControllerMotor.ZMotorPosition = MotorPosition.HOME_POS;
                        }
                        break;
                    // A cancel is returned without showing any error.
                    case XFEMoveResultType.USER_CANCELLED:
                        return XFEMoveResultType.USER_CANCELLED;
                    default:
                        request = ClientAttentionRequest.ERR_BAD_STOP;
                        break;

                }
                // The title is "Load Plate Failure" for every move, including the eject moves made
                // by ExecuteEjectPlate.
                RequestDisplayError("Load Plate Failure", XFEMoveResult.XFEMoveResultDescription(rs), request, LEDColor.RED);
                if (alreadyDisplayed == true)
                {
                    return XFEMoveResultType.ERR_COMM_FAILED;
                }
            } while (EndCurrentAction == false);
            // The loop ends only when EndCurrentAction is true after an error display, and that is
            // reported as a user cancel.
            return XFEMoveResultType.USER_CANCELLED;
        }
        #endregion Methods
    }
}
