/*
 * Pauses a running assay so the operator can take out the cell plate, load a utility plate in its
 * place, and then put the cell plate back before the run resumes. The method steps through the
 * protocol items Pause, UnloadPlate, Pause and LoadPlate, reporting each one as completed before
 * announcing the next. Motor moves, MonitorInstrument checks and blocking operator prompts
 * alternate, and EndCurrentAction is checked after each prompt or move. Both plate loads follow
 * one pattern: LoadPlate, a barcode comparison against an earlier barcode, a mapping from failure
 * to attention request, then a cartridge pairing check, repeated until a pairing result breaks out
 * of the loop.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.IO.Ports;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Events;
using MIRONO.Client.Domain;
using Xfe.Instrument.Controller.Enums;

using System.Drawing;
using System.Windows.Forms;

using System.Runtime.InteropServices;

using Microsoft.Practices.Prism.Logging;
using CommonServiceLocator;
using Microsoft.Win32;

using System.Management;

namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    {
        #region Event Publishing
        /// <summary>
        /// Pauses a running assay so the operator can swap the cell plate for a utility plate and
        /// later reload the cell plate. It returns true only at the very end, after the cell plate
        /// has been reloaded and checked. Every abort path publishes an error, marks the current
        /// sub-instruction "Command Aborted" and ends the action with PROTOCOL_INTERRUPT_FAILURE
        /// before returning false.
        /// </summary>
        public virtual bool Interrupt(int CommandIndex)
        {
            // Every step runs inside one try block. An exception from a motor, barcode or prompt
            // call skips the remaining steps and goes to the catch at the end. That catch ends the
            // action with METHODEXCEPTION instead of the PROTOCOL_INTERRUPT_FAILURE used by every
            // handled abort.
            try
            {
                TraceHelper.WriteInfo("Interrupt; }");
                string actionName = "Interrurp";
                // StartAction is paired with EndAction on every failure path below. The bypass
                // path and the successful return at the end both leave this method without calling
                // EndAction.
                StartAction(actionName);

                // The engine receives the same action name together with ControllerMonitoring and
                // ControllerLCD. In this method it is used only to switch the progress mode.
                ActionEngine myEngine = new ActionEngine(actionName, ControllerMonitoring, ControllerLCD);
                
                // The progress display is put in "Pause" mode for the length of this action.
                myEngine.StartActionProgressMode("Pause", -1);

                // Start the new routine
                // Move Up
                _controllerMotor.ZMotorPosition = MotorPosition.ZMotorPositionUp;

                // A true result from MonitorInstrument(false) is handled as a fault. The check
                // runs straight after the Z move, so any fault it reports stops the method before
                // the first operator prompt.
                if (this.MonitorInstrument(false) == true)
                {
                    //Error!
                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; MonitorInstrument returned true.");
                    // Aborts made before UnloadPlate is announced further down mark the Pause
                    // item. The same rule holds throughout the method: each abort names the
                    // sub-instruction announced most recently, which is UnloadPlate, then Pause
                    // again, then LoadPlate.
                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Aborted", -1);
                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                    return false;
                }

                // Point to User to remove Cell plate
                this.WaitForUserAction("Press OK when ready to remove the cell plate or Cancel to terminate the run.",
                                        true, ClientAttentionRequest.OKCancelRequest, "");
                // GetContinueCondition returns the button chosen in the prompt above. On OK the
                // Pause item is reported as "Command Bypassed" and false is returned at once, with
                // no EndAction call and no plate handling. The plate swap below runs only when the
                // result is not OK and no cancel was flagged.
                if (this.GetContinueCondition() == (int)MessageBoxResult.OK)
                {
                    // Do NOT Unload the cell plate
                    doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Bypassed", -1);
                    return false;
                }
                
                // A cancel sets EndCurrentAction while the prompt waits, so it has to be checked
                // after the dialog returns.
                if (this.EndCurrentAction)
                {
                    //Error!
                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Aborted", -1);
                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                    return false;
                }

                // The Z axis is lowered before the instrument is monitored again, and any
                // monitoring fault aborts the interrupt.
                ControllerMotor.ZMotorPosition = MotorPosition.ZMotorPositionDown;
                // This is the same MonitorInstrument check as after the raise, placed here after
                // the lowering of Z. A reported fault aborts before any protocol item changes.
                if (this.MonitorInstrument(false) == true)
                {
                    //Error!
                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; MonitorInstrument returned true.");
                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Aborted", -1);
                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                    return false;
                }

                // Pause is closed with an empty status text. Every successful item in this method
                // uses that form, while aborted items carry "Command Aborted".
                this.doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "", -1);
                // The elapsed time is measured from the protocol start. For example, a start at
                // 10:00:00 and a time now of 10:42:30 give a span of 00:42:30. The Pause item is
                // reported before UnloadPlate is announced as the next item.
                DateTime currentEventTime = DateTime.Now;
                TimeSpan operationTimeSpan = currentEventTime - _protocolStartTime;
                // The status names UnloadPlate as the next item and carries the caller's
                // CommandIndex. The remaining fields are 0 and an empty string.
                CControllerProtocolItemStatus OperationStatus = new CControllerProtocolItemStatus(ProtocolSubInstruction.UnloadPlate, operationTimeSpan, currentEventTime, CommandIndex, "UnloadPlate", 0, "");
                this.doControllerNextProtocolItem(OperationStatus, true);

                //Start the depart/Arrival Plate routine
                do
                {
                    // X is moved to Position1 before the operator is asked to swap plates. A
                    // failed move or a cancel aborts.
                    MoveInfo myMoveInfo = new MoveInfo(MotorAxis.MotorAxisX, MotorPosition.XMotorPosition1, false, false, false);     //Position Left position  (move where Cell plate used to be)

                    // The move asks PerformeMove for XMotorPosition1 on the X axis.
                    // EndCurrentAction is read after the move, so a cancel flagged before or
                    // during the move is seen by the check below.
                    XFEMoveResultType outputMove = this.PerformeMove(myMoveInfo, false);

                    // A move failure is treated the same way as a cancel.
                    if (this.EndCurrentAction == true || outputMove != XFEMoveResultType.XFEMoveResultSuccess)
                    {
                        //Error!
                        this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                        this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                        this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                        return false;
                    }

                    // The operator is asked to swap the cell plate for a utility plate. The prompt
                    // uses the ReplaceCellPlateOKCancelRequest attention type with an empty extra
                    // text.
                    this.WaitForUserAction("Press OK when the cell plate has been replaced by an Utility plate or Cancel to terminate the run.",
                                            true, ClientAttentionRequest.ReplaceCellPlateOKCancelRequest, "");
                    // Only OK starts the load. Any other button skips the whole load block and
                    // falls through to the cancel check after it. If no cancel is flagged there,
                    // the swap loop repeats while the X motor is not at Position1.
                    if (this.GetContinueCondition() == (int)MessageBoxResult.OK)
                    {
                        // The barcode known before the swap is saved here, ahead of any LoadPlate
                        // call. Every comparison in the load loop therefore uses this same earlier
                        // barcode, however many retries happen.
                        string oldPlateBarcode = ControllerBarcode.CurrentPlateBarcode;
                        // The barcode prompt state is cleared before the first load attempt so
                        // that a request left over from an earlier load does not trigger a manual
                        // barcode prompt here.
                        AskForBarcode = false;
                        BarcodeFromUser = "";
                        XFELoadPlateResultType result = XFELoadPlateResultType.XFELoadPlateResultProblemNotDefined;
                        // This loop has no exit condition of its own. It is left only through a
                        // return false on an abort, or through the break statements in the pairing
                        // check further down. The continue statements and every failed load send
                        // control back to another LoadPlate call.
                        do
                        {
                            // Every attempt calls LoadPlate with the same arguments, including
                            // XMotorPosition0, and everything below depends on its result.
                            result = LoadPlate(true, "", MotorPosition.XMotorPosition0);

                            // A short home move counts as a successful load in this loop, so the
                            // ShortHomeMove case in the switch below is not reached through this
                            // value.
                            if (result == XFELoadPlateResultType.XFELoadPlateResultShortHomeMove)
                            {
                                result = XFELoadPlateResultType.XFELoadPlateResultSuccess;
                            }
                            // The barcode comparison runs only after a load that counts as
                            // successful. A failed load is never compared and goes straight to the
                            // failure mapping.
                            if (result == XFELoadPlateResultType.XFELoadPlateResultSuccess)
                            {
                                
                                //If plate barcode information are new, it seems we may have problem by removing the thermalTray and place an utility plate whch he should nt have to do after pausing
                                string currentPlateLot = ControllerBarcode.GetPlateLot(null);
                                string currentPlateSerial = ControllerBarcode.GetPlateSerial(null);
                                string currentPlateOrientation = ControllerBarcode.GetPlateOrientation(null);

                                // The values read with a null argument are compared with the same
                                // reads made on the barcode saved before the swap. For example,
                                // lot A and serial 7 now, against lot A and serial 8 before, gives
                                // MismatchcurrentPlate.
                                string oldPlateLot = ControllerBarcode.GetPlateLot(oldPlateBarcode);
                                string oldPlateSerial = ControllerBarcode.GetPlateSerial(oldPlateBarcode);
                                string oldPlateOrientation = ControllerBarcode.GetPlateOrientation(oldPlateBarcode);
                                string currentPlateType = ControllerBarcode.GetPlateType(null);

                                // Lot and serial are checked before orientation, so an orientation
                                // mismatch is reported only when lot and serial agree.
                                // string.Equals treats two nulls as equal.
                                if (!string.Equals(currentPlateLot, oldPlateLot) || !string.Equals(currentPlateSerial, oldPlateSerial))
                                {
                                    // Overwriting the success result means the success check
                                    // further down fails. A mismatched plate then goes through the
                                    // failure mapping in the same way as a mechanical load
                                    // failure.
                                    result = XFELoadPlateResultType.XFELoadPlateResultMismatchcurrentPlate;
                                    // Setting this flag sends the mismatch to the guided retry
                                    // dialog instead of the abort branch.
                                    ActionCanBeRetried = true;
                                }
                                else if(!string.Equals(currentPlateOrientation, oldPlateOrientation))
                                {
                                    // This branch runs only when lot and serial match. For
                                    // example, equal lot and serial with a different orientation
                                    // string gives MismatchCurrentPlateOrientation, which is also
                                    // marked retriable.
                                    result = XFELoadPlateResultType.XFELoadPlateResultMismatchCurrentPlateOrientation;
                                    ActionCanBeRetried = true;
                                }
                                else
                                {
                                    //nothing to do
                                }
                            }

                            // Any result other than success takes this branch, including the two
                            // mismatch results set just above.
                            if(result != XFELoadPlateResultType.XFELoadPlateResultSuccess)
                            {
                                ClientAttentionRequest request = ClientAttentionRequest.None;

                                // This maps each load failure to the attention request shown to
                                // the operator. Any result not listed leaves the request as None.
                                switch (result)
                                {
                                    // A first clamp-arm timeout has its own request,
                                    // LoadPlateErrorNoClick. The second and third clamp arms and
                                    // the foot support share PlateInstrumentSpaceRequest.
                                    case XFELoadPlateResultType.XFELoadPlateResultErrorClampArm1TimeOut:
                                        request = ClientAttentionRequest.LoadPlateErrorNoClick;     
                                        break;
                                    case XFELoadPlateResultType.XFELoadPlateResultErrorClampArm2TimeOut:
                                        request = ClientAttentionRequest.PlateInstrumentSpaceRequest;
                                        break;
                                    case XFELoadPlateResultType.XFELoadPlateResultErrorClampArm3TimeOut:
                                        request = ClientAttentionRequest.PlateInstrumentSpaceRequest;
                                        break;
                                    case XFELoadPlateResultType.XFELoadPlateResultErrorFootSupportTimeOut:
                                        request = ClientAttentionRequest.PlateInstrumentSpaceRequest;
                                        break;
                                    
                                    // In this switch only the UnableToHomeMotorX and MotorsTimeOut
                                    // cases set ActionCanBeRetried. Every other case only picks
                                    // the request, so whether the retry dialog runs for them
                                    // depends on the value the flag already has when the switch is
                                    // reached.
                                    case XFELoadPlateResultType.XFELoadPlateResultPlateBentOrBroken:
                                        request = ClientAttentionRequest.PlateBentOrBrokenRequest;
                                        break;
                                    case XFELoadPlateResultType.XFELoadPlateResultThermalTrayPositionProblem:
                                        request = ClientAttentionRequest.ThermalTrayPositionProblem;
                                        break;
                                    case XFELoadPlateResultType.XFELoadPlateResultProblemNotDefined:
                                        request = ClientAttentionRequest.LoadPlateProblemNotDefined;
                                        break;
                                    case XFELoadPlateResultType.XFELoadPlateResultShortHomeMove:
                                        request = ClientAttentionRequest.PlateIncorrectOrientationRetryRequest;
                                        break;
                                    case XFELoadPlateResultType.XFELoadPlateResultCartridgePlateMismatch:
                                        request = ClientAttentionRequest.CartridgePlateMismatch;
                                        break;
                                    case XFELoadPlateResultType.XFELoadPlateResultTopClampOpen:
                                        request = ClientAttentionRequest.MissingClampPressRetryRequest;
                                        break;
                                    case XFELoadPlateResultType.XFELoadPlateResultTopClampAlreadyClosed:
                                        request = ClientAttentionRequest.MissingClampPlaceRetryRequest;
                                        break;
                                    case XFELoadPlateResultType.XFELoadPlateResultUnableToHomeMotorX:
                                        // For an X homing failure, the request comes from the
                                        // movement-error helper, and the failure is marked as
                                        // retriable.
                                        request = this.GetRequestForMovementError(false);
                                        ActionCanBeRetried = true;
                                        break;
                                    case XFELoadPlateResultType.XFELoadPlateResultMotorsTimeOut:
                                        request = ClientAttentionRequest.MotorsTimeOut;
                                        ActionCanBeRetried = true;
                                        break;
                                    // For example, a lot or serial mismatch found above maps to
                                    // PlateMismatchew, and an orientation mismatch maps to
                                    // PlateOrientationMismatch. Both had ActionCanBeRetried set
                                    // before the switch, so both go to the retry dialog.
                                    case XFELoadPlateResultType.XFELoadPlateResultMismatchcurrentPlate:
                                        request = ClientAttentionRequest.PlateMismatchew;
                                        break;
                                    case XFELoadPlateResultType.XFELoadPlateResultMismatchCurrentPlateOrientation:
                                        request = ClientAttentionRequest.PlateOrientationMismatch;
                                        break;
                                }

                                // A failure that is not retriable ends the interrupt at once. It
                                // does not prompt the operator again.
                                if (ActionCanBeRetried)
                                {
                                    // The display call below gets this title together with the
                                    // result's description, which is computed from
                                    // XFELoadPlateResult.XFELoadPlateResultDescription on each
                                    // pass.
                                    string title = "Load Plate Failure";
                                    string description = title + XFELoadPlateResult.XFELoadPlateResultDescription(result);
                                    // This inner loop repeats only while the request is
                                    // PlateBentOrBrokenRetryRequest or
                                    // PlateInstrumentSpaceRetryRequest. For any other request it
                                    // shows the error once and moves on to the branch after it.
                                    do
                                    {
                                        // For the two retry requests, the Z axis is lowered and
                                        // the carriage is sent back to Position1 before the error
                                        // is shown again.
                                        if (request == ClientAttentionRequest.PlateBentOrBrokenRetryRequest 
                                            || request == ClientAttentionRequest.PlateInstrumentSpaceRetryRequest)
                                        {
                                            ControllerMotor.ZMotorPosition = MotorPosition.ZMotorPositionDown;

                                            if (this.EndCurrentAction == true)
                                            {
                                                //Error!
                                                this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                                this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                                                this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                                return false;
                                            }

                                            //move the X device
                                            MoveInfo retryMoveInfo = new MoveInfo(MotorAxis.MotorAxisX, MotorPosition.XMotorPosition1, false, false, false);     //Position Left position  (move where Cell plate used to be)

                                            // The same move and failure rule applies as for the
                                            // first move of the swap loop. Any result other than
                                            // success, or a cancel, aborts the UnloadPlate item.
                                            XFEMoveResultType retryOutputMove = this.PerformeMove(retryMoveInfo, false);

                                            if (this.EndCurrentAction == true || retryOutputMove != XFEMoveResultType.XFEMoveResultSuccess)
                                            {
                                                //Error!
                                                this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                                this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                                                this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                                return false;
                                            }

                                        }

                                        // The error is shown with a red LED. The cancel check that
                                        // follows catches an operator who chose to terminate from
                                        // this dialog.
                                        RequestDisplayError(title, XFELoadPlateResult.XFELoadPlateResultDescription(result), request, LEDColor.LEDColorRed);

                                        if (this.EndCurrentAction == true)
                                        {
                                            //Error!
                                            this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                            this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                                            this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                            return false;
                                        }

                                        //wait for user to move plate
                                        if ((request == ClientAttentionRequest.PlateBentOrBrokenRetryRequest || request == ClientAttentionRequest.PlateInstrumentSpaceRetryRequest) && ControllerMotor.XMotorPosition == MotorPosition.XMotorPosition1)
                                        {
                                            // The break leaves the display loop once the X motor
                                            // reports Position1. Otherwise the error is shown
                                            // again on the next pass.
                                            break;
                                        }
                                    } while (request == ClientAttentionRequest.PlateBentOrBrokenRetryRequest || request == ClientAttentionRequest.PlateInstrumentSpaceRetryRequest);

                                    // Continue restarts the outer load loop, so LoadPlate runs
                                    // again after the operator acts.
                                    if (request == ClientAttentionRequest.PlateBentOrBrokenRetryRequest)
                                    {
                                        // Both retry requests go straight back to LoadPlate. They
                                        // skip the barcode and placement prompts in the else
                                        // branch.
                                        continue;
                                    }
                                    else if (request == ClientAttentionRequest.PlateInstrumentSpaceRetryRequest)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        // in the situation in which a barcode readbarcode failure occured, wether it's of a plate ocrue
                                        //<-- in the situation in which a user intervention is required to invalidate the actioncompleted
                                        if (AskForBarcode)
                                        {
                                            // AskForBarcode was cleared before the load loop, so
                                            // it is true here only if it was set during the load
                                            // attempts. After this prompt, control reaches the end
                                            // of the loop with result still not success, and
                                            // LoadPlate runs again.
                                            WaitForUserAction("Asking For plate barcode", true, ClientAttentionRequest.AskForBarcode, "Please input a plate barcode");
                                            if (this.EndCurrentAction == true)
                                            {
                                                //Error!
                                                this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                                this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                                                this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                                return false;
                                            }
                                        }
                                        else
                                        {
                                            // The carriage is moved back to the plate position and
                                            // the operator is prompted until the X motor reports
                                            // Position1. Only then is the load retried.
                                            do
                                            {
                                                // Each pass repeats the move to Position1 before
                                                // prompting again. The loop ends only when the X
                                                // motor reports Position1 after the prompt.
                                                MoveInfo replaceMoveInfo = new MoveInfo(MotorAxis.MotorAxisX, MotorPosition.XMotorPosition1, false, false, false);     //Position Left position  (move where Cell plate used to be)

                                                XFEMoveResultType replaceOutputMove = this.PerformeMove(replaceMoveInfo, false);

                                                if (this.EndCurrentAction == true || replaceOutputMove != XFEMoveResultType.XFEMoveResultSuccess)
                                                {
                                                    //Error!
                                                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                                                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                                    return false;
                                                }
                                                
                                                // This block sits in the branch where AskForBarcode
                                                // was false. The failure prompt with the request's
                                                // own text appears only if the flag becomes true
                                                // during this loop; otherwise the plate-placement
                                                // prompt is shown.
                                                if(AskForBarcode)
                                                {
                                                    this.WaitForUserAction("Load Plate Failure : "+XFELoadPlateResult.XFELoadPlateResultDescription(result),
                                                                           false, request, request.ToString());
                                                }
                                                else
                                                {
                                                    this.WaitForUserAction("Please place the cell plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.",
                                                                        true, ClientAttentionRequest.PlaceConsumableForDisable, "Error");
                                                }
                                                if (this.EndCurrentAction == true)
                                                {
                                                    //Error!
                                                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                                                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                                    return false;
                                                }
                                            } while (ControllerMotor.XMotorPosition != MotorPosition.XMotorPosition1);
                                        }

                                    }
                                }
                                else
                                {
                                    //Error!
                                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                    // A failed load that is not retriable aborts the UnloadPlate
                                    // item with PROTOCOL_INTERRUPT_FAILURE. For example, a
                                    // PlateBentOrBroken result while ActionCanBeRetried is false
                                    // lands here without any operator prompt.
                                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                    return false;
                                }
                            }

                            // Result is success here only when LoadPlate succeeded and the barcode
                            // comparison found no mismatch. After a failure handled above, result
                            // is still not success, so the loop goes round to LoadPlate again.
                            if (result == XFELoadPlateResultType.XFELoadPlateResultSuccess)
                            {
                                // The pairing check takes the cartridge lot and serial, the plate
                                // lot and serial, a false flag, and the current orientation. All
                                // of these values are read through _controllerBarcode with a null
                                // argument.
                                CartridgePlatePairingResult can = CartridgeBarcodeService.CanPairCartridgeAndPlate(_controllerBarcode.GetCartridgeLot(null),
                                                                                     _controllerBarcode.GetCartridgeSerial(null), _controllerBarcode.GetPlateLot(null), _controllerBarcode.GetPlateSerial(null), false, _controllerBarcode.GetCurrentOrientation(null));
                                // In simulation mode, and for reuse results, the pairing is
                                // treated as allowed and passes without any operator prompt.
                                if (SimulationMode == true || can == CartridgePlatePairingResult.IsReuse || can == CartridgePlatePairingResult.IsReuseForever)
                                {
                                    can = CartridgePlatePairingResult.IsAllowed;
                                }
                                // Allow barcode reading for shunt plates
                                if (_currentAssay.AssayType == AssayType.Shunt)
                                {
                                    // This mapping runs after the simulation and reuse mapping.
                                    // For a shunt assay, an orientation-pending result also
                                    // becomes IsAllowed, so the switch below sends it to the final
                                    // else, which leaves the load loop.
                                    if (can == CartridgePlatePairingResult.ReadyForOrientation || can == CartridgePlatePairingResult.ReadyForOrientationOnReuseCount)
                                    {
                                        can = CartridgePlatePairingResult.IsAllowed;
                                    }
                                }
                                // resultCp and request change only in the cases that set them in
                                // the switch. All other cases leave them at success and None.
                                XFELoadPlateResultType resultCp = XFELoadPlateResultType.XFELoadPlateResultSuccess;
                                bool plateInWell = false;
                                bool plateNotInWell = false;
                                ClientAttentionRequest request = ClientAttentionRequest.None;
                                // Pairing results that are not listed here, such as IsAllowed,
                                // leave both flags false and reach the final else branch, which
                                // leaves the load loop.
                                switch (can)
                                {
                                    case CartridgePlatePairingResult.ReadyForOrientation:
                                        plateInWell = true;
                                        break;
                                    case CartridgePlatePairingResult.IsReuse:
                                        plateNotInWell = true;
                                        resultCp = XFELoadPlateResultType.XFELoadPlateResultShortHomeMove;
                                        request = ClientAttentionRequest.PlateIncorrectOrientationRetryRequest;
                                        break;
                                    case CartridgePlatePairingResult.ReadyForOrientationOnReuseCount:
                                        plateInWell = true;
                                        break;
                                    case CartridgePlatePairingResult.IsReuseForever:
                                        plateInWell = true;
                                        break;
                                    // Both pairing failures set plateInWell. They therefore go
                                    // through the in-well branch with its pairing prompt, not
                                    // through the abort path used for plateNotInWell.
                                    case CartridgePlatePairingResult.CartridgePlateIssue:
                                    case CartridgePlatePairingResult.CartridgePlateMismatch:
                                        plateInWell = true;
                                        resultCp = XFELoadPlateResultType.XFELoadPlateResultCartridgePlateMismatch;
                                        request = ClientAttentionRequest.CartridgePlateMismatch;
                                        break;
                                }
                                // This path shows a load failure and then aborts. It offers no
                                // retry.
                                if (plateNotInWell)
                                {
                                    // The prompt shows the description of resultCp, which the
                                    // switch sets to ShortHomeMove for this path. The UnloadPlate
                                    // item is then aborted.
                                    this.WaitForUserAction("Load Plate Failure", false, request, XFELoadPlateResult.XFELoadPlateResultDescription(resultCp));
                                    //Error!
                                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                    return false;
                                }
                                else if (plateInWell)
                                {
                                    // Plates at their last permitted use get a warning. A
                                    // reuse-forever plate then leaves the load loop without an
                                    // orientation or pairing prompt.
                                    if (can == CartridgePlatePairingResult.IsReuseForever || can == CartridgePlatePairingResult.ReadyForOrientationOnReuseCount)
                                    {
                                        // Both last-use pairing results show this warning.
                                        // ReadyForOrientationOnReuseCount then also falls into the
                                        // orientation prompt below.
                                        this.WaitForUserAction("Warning! This is the last time this cartridge can be used. Press OK to continue.",
                                                                 false, ClientAttentionRequest.LastReadForceRetry, "");

                                        if (this.EndCurrentAction == true)
                                        {
                                            //Error!
                                            this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                            this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                                            this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                            return false;
                                        }
                                        //  The plate is good for re-use if forced

                                        if (can == CartridgePlatePairingResult.IsReuseForever)
                                        {
                                            //  Plate good for reuse, is forcedgood        
                                            break;
                                        }
                                    }
                                    // An orientation that is still pending makes the operator
                                    // eject the plate. The carriage loop below then lets the
                                    // operator place it again.
                                    if (can == CartridgePlatePairingResult.ReadyForOrientation || can == CartridgePlatePairingResult.ReadyForOrientationOnReuseCount)
                                    {
                                        this.WaitForUserAction("The plate is not in the right orientation. Press OK to eject the plate, Cancel to Abort",
                                                                true, ClientAttentionRequest.PlateNotCurrentCycle, "");

                                        if (this.EndCurrentAction == true)
                                        {
                                            //Error!
                                            this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                            this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                                            this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                            return false;
                                        }
                                        //  In orientationissue:  The good plate is in wrong orientation
                                    }
                                    // After this prompt for a pairing failure, the placement loop
                                    // below runs and then LoadPlate runs again, unless IgnoreError
                                    // is set.
                                    if (can == CartridgePlatePairingResult.CartridgePlateIssue || can == CartridgePlatePairingResult.CartridgePlateMismatch)
                                    {
                                        this.WaitForUserAction("Pairing problem between the plate and cartridge",
                                                                 true, ClientAttentionRequest.CartridgePlateMismatch, "");
                                        if (this.EndCurrentAction == true)
                                        {
                                            //Error!
                                            this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                            this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                                            this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                            return false;
                                        }
                                    }
                                    // When IgnoreError is set, the plate is accepted as it is and
                                    // the load loop ends.
                                    if (IgnoreError == true)
                                    {
                                        //The plate is good for re-use and no need for forcing
                                        break;
                                    }
                                    // The carriage is repositioned and the operator is prompted
                                    // until the X motor reaches Position1, after which LoadPlate
                                    // is retried.
                                    do
                                    {
                                        MoveInfo replaceMoveInfo = new MoveInfo(MotorAxis.MotorAxisX, MotorPosition.XMotorPosition1, false, false, false);     //Position Left position  (move where Cell plate used to be)

                                        XFEMoveResultType replaceOutputMove = this.PerformeMove(replaceMoveInfo, false);

                                        if (this.EndCurrentAction == true || replaceOutputMove != XFEMoveResultType.XFEMoveResultSuccess)
                                        {
                                            //Error!
                                            this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                            this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                                            this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                            return false;
                                        }

                                        // As in every placement loop here, the button is not read.
                                        // Only a cancel or the X motor position decides whether
                                        // the prompt repeats.
                                        this.WaitForUserAction("Please place the cell plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.",
                                                                true, ClientAttentionRequest.PlaceConsumableForDisable, "Error");
                                        if (this.EndCurrentAction == true)
                                        {
                                            //Error!
                                            this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                            this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                                            this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                            return false;
                                        }
                                    } while (ControllerMotor.XMotorPosition != MotorPosition.XMotorPosition1);
                                }
                                else
                                {
                                    // Results that set neither flag, IsAllowed included, end the
                                    // load loop here. The break after the load loop then leaves
                                    // the swap loop as well.
                                    break;
                                }

                            }
                        } while (true);

                        // This break leaves the swap loop even if the X motor is not at Position1.
                        // On the OK path the while condition below is never evaluated.
                        break;
                    }//end if we continue;

                    // This point is reached only when the swap prompt returned something other
                    // than OK. Without a cancel, the move and the prompt repeat while the X motor
                    // is not at Position1. If X is already there, the loop ends without any plate
                    // being loaded.
                    if (this.EndCurrentAction == true)
                    {
                        //Error!
                        this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                        this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                        this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                        return false;
                    }
                }while (ControllerMotor.XMotorPosition != MotorPosition.XMotorPosition1);//<-- end of Loop until(load Plate)
                
                // X is set to Position2 by assigning the motor property directly, not through
                // PerformeMove, so no move result is checked. The MonitorInstrument call right
                // after it is the only check for this step.
                ControllerMotor.XMotorPosition = MotorPosition.XMotorPosition2; // We give back control to the user

                if (this.MonitorInstrument(false) == true)
                {
                    //Error!
                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; MonitorInstrument returned true.");
                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                    return false;
                }

                // Move Up, just in case 
                _controllerMotor.ZMotorPosition = MotorPosition.ZMotorPositionUp;

                // A fault in this second check after the raise still aborts the UnloadPlate item,
                // because UnloadPlate has not yet been marked complete.
                if (this.MonitorInstrument(false) == true)
                {
                    //Error!
                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; MonitorInstrument returned true.");
                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                    return false;
                }

                // UnloadPlate is marked complete and Pause is announced again while the operator
                // decides when to resume.
                this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "", -1);
                // The elapsed time is computed again from _protocolStartTime. The span announced
                // with this Pause item therefore includes the whole utility-plate load.
                currentEventTime = DateTime.Now;
                operationTimeSpan = currentEventTime - _protocolStartTime;
                CControllerProtocolItemStatus OperationStatus1 = new CControllerProtocolItemStatus(ProtocolSubInstruction.Pause, operationTimeSpan, currentEventTime, CommandIndex, "Pause", 0, "");
                this.doControllerNextProtocolItem(OperationStatus1, true);

                // The operator leaves the utility plate in place while this prompt waits, and
                // Pause is the item shown as current until it is answered.
                this.WaitForUserAction("Press OK when you are ready to resume the Assay or Cancel to terminate the run.",
                                        true, ClientAttentionRequest.ResumeAssayOKCancelRequest, "");
                if (this.EndCurrentAction == true)
                {
                    //Error!
                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Aborted", -1);
                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                    return false;
                }

                // The cancel check comes first. OK then shows the notice about the time allowed
                // for returning the plate.
                if (this.GetContinueCondition() == (int)MessageBoxResult.OK)
                {
                    // This step only shows the notice; the method starts no timer and cancels
                    // nothing after it. A button other than OK at the resume prompt skips the
                    // notice and goes straight on to lowering Z.
                    this.WaitForUserAction("Assay will be canceled in 10 minutes if plate is not returned",
                                            true, ClientAttentionRequest.ResumeTimeOut, "");
                    if (this.EndCurrentAction == true)
                    {
                        //Error!
                        this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                        this.doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Aborted", -1);
                        this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                        return false;
                    }
                }

                //Move back the Cell plate under the User
                ControllerMotor.ZMotorPosition = MotorPosition.ZMotorPositionDown;
                // Don't break here, we want the plate back

                if (this.MonitorInstrument(false) == true)
                {
                    //Error!
                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; MonitorInstrument returned true.");
                    // A monitoring fault after the lowering aborts the Pause item, because
                    // LoadPlate has not been announced yet.
                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Aborted", -1);
                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                    return false;
                }

                // Pause is closed and LoadPlate is announced before the cell plate goes back in.
                this.doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "", -1);
                // The same elapsed-time rule applies, so the span reported with LoadPlate covers
                // everything from the protocol start up to this point.
                currentEventTime = DateTime.Now;
                operationTimeSpan = currentEventTime - _protocolStartTime;
                CControllerProtocolItemStatus OperationStatus3 = new CControllerProtocolItemStatus(ProtocolSubInstruction.LoadPlate, operationTimeSpan, currentEventTime, CommandIndex, "LoadPlate", 0, "");
                this.doControllerNextProtocolItem(OperationStatus3, true);

                // The operator is prompted until the carriage is confirmed at Position1 with the
                // cell plate placed.
                do
                {
                    // Before the reload, the carriage is driven to Position1 and the operator is
                    // asked to place the cell plate. The answer to the prompt is not read; only a
                    // cancel or the motor position decides whether the loop repeats.
                    MoveInfo myMoveInfo = new MoveInfo(MotorAxis.MotorAxisX, MotorPosition.XMotorPosition1, false, false, false);     //Position Left  (move where user placed his Cellplate)

                    XFEMoveResultType outputMove = this.PerformeMove(myMoveInfo, false);

                    if (this.EndCurrentAction == true || outputMove != XFEMoveResultType.XFEMoveResultSuccess)
                    {
                        //Error!
                        this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                        this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                        this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                        return false;
                    }

                    this.WaitForUserAction("Please place the cell plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.",
                                            true, ClientAttentionRequest.PlaceConsumableForDisable, "");

                    if (this.EndCurrentAction == true)
                    {
                        //Error!
                        this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                        this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                        this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                        return false;
                    }
                } while (ControllerMotor.XMotorPosition != MotorPosition.XMotorPosition1);

                // we have a oldPlateBarcode read it
                string oldPlateBarcodeAfterPause = ControllerBarcode.CurrentPlateBarcode;

                // The comparison barcode for the reload is read only after the utility-plate loop
                // has finished. It therefore holds whatever CurrentPlateBarcode contains at that
                // moment, not the barcode saved before the first swap. reloadResult starts as
                // ProblemNotDefined and is replaced by the first LoadPlate call.
                XFELoadPlateResultType reloadResult = XFELoadPlateResultType.XFELoadPlateResultProblemNotDefined;

                
                // The barcode prompt state is reset again so the reload does not inherit the state
                // from the utility-plate loop.
                AskForBarcode = false;
                BarcodeFromUser = "";
                // As with the utility-plate loop, this loop is left only by a return false or by a
                // break in the pairing check. A failed load goes round to another LoadPlate call.
                do
                {
                    // The same verification steps as the utility-plate loop are used here. A short
                    // home move again counts as success.
                    reloadResult = LoadPlate(true, "", MotorPosition.XMotorPosition0);

                    if (reloadResult == XFELoadPlateResultType.XFELoadPlateResultShortHomeMove)
                    {
                        reloadResult = XFELoadPlateResultType.XFELoadPlateResultSuccess;
                    }
                    
                    if (reloadResult == XFELoadPlateResultType.XFELoadPlateResultSuccess)
                    {
                        //If plate barcode information are new, it seems we may have problem by removing the thermalTray and place an utility plate whch he should nt have to do after pausing
                        string currentPlateLot = ControllerBarcode.GetPlateLot(null);
                        string currentPlateSerial = ControllerBarcode.GetPlateSerial(null);
                        string currentPlateOrientation = ControllerBarcode.GetPlateOrientation(null);

                        // For example, if the reloaded plate reads lot A and serial 7, and the
                        // comparison barcode also gives lot A and serial 7 but a different
                        // orientation, reloadResult becomes MismatchCurrentPlateOrientation and
                        // the retry path runs.
                        string oldPlateLot = ControllerBarcode.GetPlateLot(oldPlateBarcodeAfterPause);
                        string oldPlateSerial = ControllerBarcode.GetPlateSerial(oldPlateBarcodeAfterPause);
                        string oldPlateOrientation = ControllerBarcode.GetPlateOrientation(oldPlateBarcodeAfterPause);
                        string currentPlateType = ControllerBarcode.GetPlateType(null);

                        if (!string.Equals(currentPlateLot, oldPlateLot) || !string.Equals(currentPlateSerial, oldPlateSerial))
                        {
                            reloadResult = XFELoadPlateResultType.XFELoadPlateResultMismatchcurrentPlate;
                            ActionCanBeRetried = true;
                        }
                        else if (!string.Equals(currentPlateOrientation, oldPlateOrientation))
                        {
                            reloadResult = XFELoadPlateResultType.XFELoadPlateResultMismatchCurrentPlateOrientation;
                            ActionCanBeRetried = true;
                        }
                        else
                        {
                            //nothing to do
                        }
                    }

                    // Reload failures are mapped to requests by the same table as in the
                    // utility-plate loop. Aborts in this section mark the LoadPlate item instead
                    // of UnloadPlate.
                    if (reloadResult != XFELoadPlateResultType.XFELoadPlateResultSuccess)// add here a barcode readings comparisons
                    {
                        ClientAttentionRequest request = ClientAttentionRequest.None;

                        switch (reloadResult)
                        {
                            case XFELoadPlateResultType.XFELoadPlateResultErrorClampArm1TimeOut:
                                request = ClientAttentionRequest.LoadPlateErrorNoClick;
                                break;
                            case XFELoadPlateResultType.XFELoadPlateResultErrorClampArm2TimeOut:
                                request = ClientAttentionRequest.PlateInstrumentSpaceRequest;
                                break;
                            case XFELoadPlateResultType.XFELoadPlateResultErrorClampArm3TimeOut:
                                request = ClientAttentionRequest.PlateInstrumentSpaceRequest;
                                break;
                            case XFELoadPlateResultType.XFELoadPlateResultErrorFootSupportTimeOut:
                                request = ClientAttentionRequest.PlateInstrumentSpaceRequest;
                                break;
                        
                            case XFELoadPlateResultType.XFELoadPlateResultPlateBentOrBroken:
                                request = ClientAttentionRequest.PlateBentOrBrokenRequest;
                                break;
                            case XFELoadPlateResultType.XFELoadPlateResultThermalTrayPositionProblem:
                                request = ClientAttentionRequest.ThermalTrayPositionProblem;
                                break;
                            case XFELoadPlateResultType.XFELoadPlateResultProblemNotDefined:
                                request = ClientAttentionRequest.LoadPlateProblemNotDefined;
                                break;
                            case XFELoadPlateResultType.XFELoadPlateResultShortHomeMove:
                                request = ClientAttentionRequest.PlateIncorrectOrientationRetryRequest;
                                break;
                            case XFELoadPlateResultType.XFELoadPlateResultCartridgePlateMismatch:
                                request = ClientAttentionRequest.CartridgePlateMismatch;
                                break;
                            case XFELoadPlateResultType.XFELoadPlateResultTopClampOpen:
                                request = ClientAttentionRequest.MissingClampPressRetryRequest;
                                break;
                            case XFELoadPlateResultType.XFELoadPlateResultTopClampAlreadyClosed:
                                request = ClientAttentionRequest.MissingClampPlaceRetryRequest;
                                break;
                            case XFELoadPlateResultType.XFELoadPlateResultUnableToHomeMotorX:
                                request = this.GetRequestForMovementError(false);
                                ActionCanBeRetried = true;
                                break;
                            case XFELoadPlateResultType.XFELoadPlateResultMotorsTimeOut:
                                request = ClientAttentionRequest.MotorsTimeOut;
                                ActionCanBeRetried = true;
                                break;
                            case XFELoadPlateResultType.XFELoadPlateResultMismatchcurrentPlate:
                                request = ClientAttentionRequest.PlateMismatchew;
                                break;
                            case XFELoadPlateResultType.XFELoadPlateResultMismatchCurrentPlateOrientation:
                                request = ClientAttentionRequest.PlateOrientationMismatch;
                                break;
                        }

                        // A failure that is not retriable skips every prompt and aborts through
                        // the else branch at the end of this block.
                        if (ActionCanBeRetried)
                        {
                            string title = "Load Plate Failure";
                            string description = title + XFELoadPlateResult.XFELoadPlateResultDescription(reloadResult);
                            do
                            {
                                // The two retry requests lower Z and return the carriage to
                                // Position1 before the error is displayed. A cancel or a failed
                                // move aborts the LoadPlate item.
                                if (request == ClientAttentionRequest.PlateBentOrBrokenRetryRequest
                                    || request == ClientAttentionRequest.PlateInstrumentSpaceRetryRequest)
                                {

                                    ControllerMotor.ZMotorPosition = MotorPosition.ZMotorPositionDown;

                                    if (this.EndCurrentAction == true)
                                    {
                                        //Error!
                                        this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                        this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                        this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                        return false;
                                    }

                                    //move the X device
                                    MoveInfo retryMoveInfo = new MoveInfo(MotorAxis.MotorAxisX, MotorPosition.XMotorPosition1, false, false, false);     //Position Left position  (move where Cell plate used to be)

                                    XFEMoveResultType retryOutputMove = this.PerformeMove(retryMoveInfo, false);

                                    if (this.EndCurrentAction == true || retryOutputMove != XFEMoveResultType.XFEMoveResultSuccess)
                                    {
                                        //Error!
                                        this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                        this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                        this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                        return false;
                                    }

                                }

                                RequestDisplayError(title, XFELoadPlateResult.XFELoadPlateResultDescription(reloadResult), request, LEDColor.LEDColorRed);

                                if (this.EndCurrentAction == true)
                                {
                                    //Error!
                                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                    return false;
                                }

                                //wait for user to move plate
                                if ((request == ClientAttentionRequest.PlateBentOrBrokenRetryRequest || request == ClientAttentionRequest.PlateInstrumentSpaceRetryRequest) && ControllerMotor.XMotorPosition == MotorPosition.XMotorPosition1)
                                {
                                    break;
                                }
                            } while (request == ClientAttentionRequest.PlateBentOrBrokenRetryRequest || request == ClientAttentionRequest.PlateInstrumentSpaceRetryRequest);

                            // Both retry requests go back to LoadPlate. Every other request
                            // continues to the barcode prompt or the placement prompt.
                            if (request == ClientAttentionRequest.PlateBentOrBrokenRetryRequest)
                            {
                                continue;
                            }
                            else if (request == ClientAttentionRequest.PlateInstrumentSpaceRetryRequest)
                            {
                                continue;
                            }
                            else
                            {
                                // A barcode request set during the reload attempts is answered
                                // here. Afterwards reloadResult is still not success, so the loop
                                // calls LoadPlate again.
                                if (AskForBarcode)
                                {
                                    WaitForUserAction("Asking For plate barcode", true, ClientAttentionRequest.AskForBarcode, "Please input a plate barcode");
                                    if (this.EndCurrentAction == true)
                                    {
                                        //Error!
                                        this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                        this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                        this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                        return false;
                                    }
                                }
                                else
                                {
                                    // The placement loop moves X to Position1 and prompts until
                                    // the motor reports Position1. Control then returns to
                                    // LoadPlate.
                                    do
                                    {
                                        MoveInfo replaceMoveInfo = new MoveInfo(MotorAxis.MotorAxisX, MotorPosition.XMotorPosition1, false, false, false);     //Position Left position  (move where Cell plate used to be)

                                        XFEMoveResultType replaceOutputMove = this.PerformeMove(replaceMoveInfo, false);

                                        if (this.EndCurrentAction == true || replaceOutputMove != XFEMoveResultType.XFEMoveResultSuccess)
                                        {
                                            //Error!
                                            this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                            this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                            this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                            return false;
                                        }

                                        if (AskForBarcode)
                                        {
                                            this.WaitForUserAction("Load Plate Failure : " + XFELoadPlateResult.XFELoadPlateResultDescription(reloadResult),
                                                                   false, request, request.ToString());
                                        }
                                        else
                                        {
                                            this.WaitForUserAction("Please place the cell plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.",
                                                                    true, ClientAttentionRequest.PlaceConsumableForDisable, "Error");
                                        }
                                        if (this.EndCurrentAction == true)
                                        {
                                            //Error!
                                            this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                            this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                            this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                            return false;
                                        }
                                    } while (ControllerMotor.XMotorPosition != MotorPosition.XMotorPosition1);
                                }
                            }
                        }
                        else
                        {
                            //Error!
                            this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                            this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                            this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                            return false;
                        }
                    }

                    // The pairing check runs only for a reload that passed the barcode comparison.
                    if (reloadResult == XFELoadPlateResultType.XFELoadPlateResultSuccess)
                    {
                        CartridgePlatePairingResult can = CartridgeBarcodeService.CanPairCartridgeAndPlate(_controllerBarcode.GetCartridgeLot(null),
                                                                             _controllerBarcode.GetCartridgeSerial(null), _controllerBarcode.GetPlateLot(null), _controllerBarcode.GetPlateSerial(null), false, _controllerBarcode.GetCurrentOrientation(null));
                        // Unlike the utility-plate check, this one has no shunt-assay exception,
                        // so an orientation-pending result always prompts.
                        if (SimulationMode == true || can == CartridgePlatePairingResult.IsReuse || can == CartridgePlatePairingResult.IsReuseForever)
                        {
                            // Simulation mode and the reuse results become IsAllowed here. The
                            // switch sends IsAllowed to the final else, which ends the reload
                            // loop.
                            can = CartridgePlatePairingResult.IsAllowed;
                        }
                        XFELoadPlateResultType result = XFELoadPlateResultType.XFELoadPlateResultSuccess;
                        bool plateInWell = false;
                        bool plateNotInWell = false;
                        ClientAttentionRequest request = ClientAttentionRequest.None;
                        // The mapping matches the utility-plate check, so each pairing result gets
                        // the same flags, result and request as before.
                        switch (can)
                        {
                            case CartridgePlatePairingResult.ReadyForOrientation:
                                plateInWell = true;
                                break;
                            case CartridgePlatePairingResult.IsReuse:
                                plateNotInWell = true;
                                result = XFELoadPlateResultType.XFELoadPlateResultShortHomeMove;
                                request = ClientAttentionRequest.PlateIncorrectOrientationRetryRequest;
                                break;
                            case CartridgePlatePairingResult.ReadyForOrientationOnReuseCount:
                                plateInWell = true;
                                break;
                            case CartridgePlatePairingResult.IsReuseForever:
                                plateInWell = true;
                                break;
                            case CartridgePlatePairingResult.CartridgePlateIssue:
                            case CartridgePlatePairingResult.CartridgePlateMismatch:
                                plateInWell = true;
                                result = XFELoadPlateResultType.XFELoadPlateResultCartridgePlateMismatch;
                                request = ClientAttentionRequest.CartridgePlateMismatch;
                                break;
                        }
                        if (plateNotInWell)
                        {
                            // The prompt shows the description of the result the switch set for
                            // this path, and the LoadPlate item is then aborted without a retry.
                            this.WaitForUserAction("Load Plate Failure", false, request, XFELoadPlateResult.XFELoadPlateResultDescription(result));
                            //Error!
                            this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                            this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                            this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                            return false;
                        }
                        else if (plateInWell)
                        {
                            // Both last-use results show this warning.
                            // ReadyForOrientationOnReuseCount then continues into the orientation
                            // prompt.
                            if (can == CartridgePlatePairingResult.IsReuseForever || can == CartridgePlatePairingResult.ReadyForOrientationOnReuseCount)
                            {
                                this.WaitForUserAction("Warning! This is the last time this cartridge can be used. Press OK to continue.",
                                                         false, ClientAttentionRequest.LastReadForceRetry, "");

                                if (this.EndCurrentAction == true)
                                {
                                    //Error!
                                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                    return false;
                                }
                                //  The plate is good for re-use if forced

                                if (can == CartridgePlatePairingResult.IsReuseForever)
                                {
                                    //The plate is good for re-use and no need for forcing
                                    break;
                                }
                            }
                            // With no shunt exception in this check, an orientation-pending result
                            // always asks the operator to eject the plate. The placement loop
                            // below then lets the operator place it again.
                            if (can == CartridgePlatePairingResult.ReadyForOrientation || can == CartridgePlatePairingResult.ReadyForOrientationOnReuseCount)
                            {
                                this.WaitForUserAction("The plate is not in the right orientation. Press OK to eject the plate, Cancel to Abort",
                                                        true, ClientAttentionRequest.PlateNotCurrentCycle, "");

                                if (this.EndCurrentAction == true)
                                {
                                    //Error!
                                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                    return false;
                                }
                                //  In orientationissue:  The good plate is in wrong orientation
                            }
                            if (can == CartridgePlatePairingResult.CartridgePlateIssue || can == CartridgePlatePairingResult.CartridgePlateMismatch)
                            {
                                this.WaitForUserAction("Pairing problem between the plate and cartridge",
                                                         true, ClientAttentionRequest.CartridgePlateMismatch, "");
                                if (this.EndCurrentAction == true)
                                {
                                    //Error!
                                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                    return false;
                                }
                            }
                            // IgnoreError accepts the reloaded plate as it is and ends the reload
                            // loop. The method then returns true even after an orientation or
                            // pairing prompt.
                            if (IgnoreError == true)
                            {
                                //The plate is good for re-use and no need for forcing
                                break;
                            }
                            // Without IgnoreError, the carriage is returned to Position1 and the
                            // operator is prompted until the motor is there. LoadPlate then runs
                            // again.
                            do
                            {
                                MoveInfo replaceMoveInfo = new MoveInfo(MotorAxis.MotorAxisX, MotorPosition.XMotorPosition1, false, false, false);     //Position Left position  (move where Cell plate used to be)

                                XFEMoveResultType replaceOutputMove = this.PerformeMove(replaceMoveInfo, false);

                                if (this.EndCurrentAction == true || replaceOutputMove != XFEMoveResultType.XFEMoveResultSuccess)
                                {
                                    //Error!
                                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                    return false;
                                }

                                this.WaitForUserAction("Please place the cell plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.",
                                                        true, ClientAttentionRequest.PlaceConsumableForDisable, "Error");
                                if (this.EndCurrentAction == true)
                                {
                                    //Error!
                                    this.ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");
                                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                    this.EndAction(false, (int)XFandangoMessageType.PROTOCOL_INTERRUPT_FAILURE);
                                    return false;
                                }
                            } while (ControllerMotor.XMotorPosition != MotorPosition.XMotorPosition1);
                        }
                        else
                        {
                            // A pairing result that sets neither flag, such as IsAllowed, ends the
                            // reload loop here and leads to the successful return.
                            break;
                        }
                    }// no more mistatchingbarcodeReadinngfailure here
                } while (true);
                // This is the only path that returns true. It is reached when a pairing result
                // leaves the reload loop through a break.
                this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "", -1);
                return true;
            }
            catch (Exception e)
            {
                // An exception ends the assay. It is rethrown only when the exception reporter
                // returns false.
                this.ControllerCommunication.PublishError("ControllerBase.Interrupt; Exception Caught. Ending Assay  {0} {1}", e.Message, e.InnerException);
                // Ending the action with METHODEXCEPTION reports an exception differently from the
                // PROTOCOL_INTERRUPT_FAILURE used by every handled abort.
                this.EndAction(false, (int)XFandangoMessageType.METHODEXCEPTION);
                // The result of this report decides below whether the exception leaves this
                // method.
                bool reported = ReportInstrumentControlerAndApplicationExceptions(e);

                // A WaitFailure local exception is reported on every exception, whatever its type.
                ReportLocalApplicationException("Wait failure", XFEApplicationExceptionType.WaitFailure);

                if (!reported)
                {
                    throw e;
                }
                // When the reporter accepted the exception, the caller sees only false, the same
                // result as a handled abort.
                return false;
            }
        }
        #endregion
     }
}
