/*
 * Pauses a running assay so the user can take the plate out and put it back, and sets the tray
 * heater for a temperature command. Both methods report progress the same way: a
 * CControllerProtocolItemStatus stamped with the time since _protocolStartTime is passed to
 * doControllerNextProtocolItem when a step opens, and doControllerProtocolItemCompleted closes
 * that step. RunInterrupt moves the Z and X motors and the arm, waits for the user between moves,
 * and reads EndCurrentAction after each move or prompt. When that flag is set it closes the open
 * step as aborted and throws XFEApplicationException. Outside utility mode it also reads the plate
 * barcode before removal, reloads the plate with retries, compares the new plate with the old one
 * and with the cartridge, and then runs RunEquilibrate with configured values.
 */
using System;
using System.Windows.Forms;

using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using System.ComponentModel.Composition;


using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Events;

using CommonServiceLocator;


using Xfe.Instrument.Controller;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;

using MIRONO.Infrastructure;

namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    {
        /// <summary>
        /// to run the command interrupt
        /// </summary>
        /// <param name="CommandIndex"></param>
        public virtual void RunInterrupt(int CommandIndex, bool DisableAutomaticDoorClosing, bool FromCommand = true)
        {
            // Passed by ref to RunEquilibrate at the end of the non-utility path. This method does
            // not read its value after that call.
            bool To31 = false;
            // Cleared on entry. This method never sets it again, in either branch.
            NeedToInterruptAssay = false;
            TraceHelper.WriteInfo("RunInterrupt; RunInterrupt was called");
            // A progress engine named Pause is started with -1, the same argument RunTemperature
            // passes for its own engine. The object is not used again after this call.
            ActionEngine ActionEngine = new ActionEngine("Pause", ControllerMonitoring, ControllerLCD);
            ActionEngine.StartActionProgressMode("Pause", -1);
            // Duration is the wall-clock time since _protocolStartTime. For example, if the
            // protocol began 750 seconds before this line, Duration is 12 minutes 30 seconds. Each
            // later step recomputes it the same way.
            DateTime CurrentTime = DateTime.Now;
            TimeSpan Duration = CurrentTime - _protocolStartTime;
            // Opens the Pause step with the success code and empty text. The real outcome is given
            // later, when doControllerProtocolItemCompleted closes the step either with empty text
            // or with Command Aborted.
            CControllerProtocolItemStatus ControllerProtocolItemStatus = new CControllerProtocolItemStatus(
                (int)ProtocolSubInstruction.Pause,
                Duration,
                CurrentTime,
                CommandIndex,
                "Pause",
                (int)XFEMethodResult.XFE_METHOD_COMMAND_COMPLETE_WITHOUT_ERROR,
                "");
            doControllerNextProtocolItem(ControllerProtocolItemStatus, true);
            // RunningFromUtility selects a shorter flow with only the Pause step. It skips the
            // barcode read, the plate reload, the pairing checks and the equilibration that the
            // else branch performs.
            if (RunningFromUtility)
            { // Clone of interrupt for user to throw plate instead of cartridge
                // In this branch Z is lowered before the X moves. The else branch does the
                // opposite and raises Z first.
                _controllerMotor.ZMotorPosition = MotorPosition.ZMotorDown;
                do
                {
                    // The X move is repeated on every pass. If the user presses OK before the X
                    // axis reports XMotorLower, the move and the prompt run again.
                    _controllerMotor.XMotorPosition = MotorPosition.XMotorLowerArea;
                    // Abort checks follow every motor move and every prompt, and each does three
                    // things in this order. It publishes the error, closes the step that is open
                    // with Command Aborted and -1, then throws. The step is closed before the
                    // throw, so the caller receives an item status even though the method ends by
                    // exception.
                    if (EndCurrentAction)
                    {
                        ControllerCommunication.PublishError("ControllerBase.RunInterrupt; End operation was asked");
                        doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Aborted", -1);
                        throw new XFEApplicationException("The interrupt was aborted", XFEApplicationExceptionType.InterruptAborted);
                    }
                    // Only this branch reads DisableAutomaticDoorClosing. When it is set, the door
                    // timer is ended on each pass of the loop, before the user is prompted.
                    if (DisableAutomaticDoorClosing)
                    {
                        _controllerMotor.EndOpenDoorTimer();
                    }

                    // This call waits on the user. The EndCurrentAction check right after it
                    // covers anything that happened during the wait.
                    WaitForUserAction("Press OK when ready to continue assay or Cancel to terminate the run.", true, ClientAttentionRequest.W_XFE_APPLICATION_INTERRUPT, "", true);

                    if (EndCurrentAction)
                    {
                        ControllerCommunication.PublishError("ControllerBase.RunInterrupt; End operation was asked");
                        doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Aborted", -1);
                        throw new XFEApplicationException("The interrupt was aborted", XFEApplicationExceptionType.InterruptAborted);
                    }
                } while (_controllerMotor.XMotorPosition != MotorPosition.XMotorLower);
                // After the loop, X goes to the upper area and Z is raised, which reverses the
                // start of this branch. The Pause step is then closed with empty text.
                _controllerMotor.XMotorPosition = MotorPosition.XMotorUpperArea;
                if (EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase.RunInterrupt; End operation was asked");
                    doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Aborted", -1);
                    throw new XFEApplicationException("The interrupt was aborted", XFEApplicationExceptionType.InterruptAborted);
                }
                _controllerMotor.ZMotorPosition = MotorPosition.ZMotorUp;
                if (EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase.RunInterrupt; End operation was asked");
                    doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Aborted", -1);
                    throw new XFEApplicationException("The interrupt was aborted", XFEApplicationExceptionType.InterruptAborted);
                }
                // Empty text with -1 is the normal closing used throughout this file. Abort paths
                // pass Command Aborted or a failure description in its place.
                doControllerProtocolItemCompleted(
                    ProtocolSubInstruction.Pause,
                    "",
                    -1);
            }
            else
            {// original flow
                // The original flow raises Z before asking the user to remove the plate, and
                // lowers it again once the user answers.
                _controllerMotor.ZMotorPosition = MotorPosition.ZMotorUp;
                if (EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase.RunInterrupt; End operation was asked");
                    doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Aborted", -1);
                    throw new XFEApplicationException("The interrupt was aborted", XFEApplicationExceptionType.InterruptAborted);
                }
                // The user is prompted with the remove-cartridge attention request.
                // EndCurrentAction is checked right after the wait.
                WaitForUserAction("Press OK when ready to remove the cell plate or Cancel to terminate the run.", true, ClientAttentionRequest.W_XFE_APPLICATION_PLEASE_REMOVE_CARTRIDGE, "", true);

                if (EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase.RunInterrupt; End operation was asked");
                    doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Aborted", -1);
                    throw new XFEApplicationException("The interrupt was aborted", XFEApplicationExceptionType.InterruptAborted);
                }
                _controllerMotor.ZMotorPosition = MotorPosition.ZMotorDown;
                // The first Pause step is closed before the unload. A new Pause step is opened
                // later for the resume wait. One interrupt therefore reports Pause, UnloadPlate,
                // Pause and LoadPlate in that order, followed by the equilibration and a CloseDoor
                // completion.
                doControllerProtocolItemCompleted(
                    ProtocolSubInstruction.Pause,
                    "",
                    -1);

                // X goes to the reading area, and the barcode of the plate still loaded is kept in
                // BarcodeBefore. After the reload, the lot, serial and orientation derived from it
                // are compared with those of the new plate.
                _controllerMotor.XMotorPosition = MotorPosition.XMotorReadingArea;
                //Get the barcode for debug, because throwing the plate
                string BarcodeBefore = ControllerBarcode.ReadPlateBarcode(false);

                // Duration is recomputed for each new step, so each status carries its own elapsed
                // time rather than the value from the first Pause.
                CurrentTime = DateTime.Now;
                Duration = CurrentTime - _protocolStartTime;
                CControllerProtocolItemStatus ControllerProtocolItemStatus1 = new CControllerProtocolItemStatus(
                    (int)ProtocolSubInstruction.UnloadPlate,
                    Duration,
                    CurrentTime,
                    CommandIndex,
                    "UnloadPlate",
                    (int)XFEMethodResult.XFE_METHOD_COMMAND_COMPLETE_WITHOUT_ERROR,
                    "");
                doControllerNextProtocolItem(ControllerProtocolItemStatus1, true);

                // The arm is moved to the load position and the user is asked to swap the plate.
                // This repeats until the X axis reads XMotorLower.
                do
                {
                    MoveInfo Params = new MoveInfo(MotorAxis.Arm, MotorPosition.ArmLoad, false, false, false);
                    XFEMoveResultType Result = PerformeMove(Params);
                    // A move result other than XFE_MOVE_SUCCESS is handled exactly like a cancel.
                    // UnloadPlate is closed with Command Aborted and InterruptAborted is thrown.
                    if (EndCurrentAction || (Result != XFEMoveResultType.XFE_MOVE_SUCCESS))
                    {
                        ControllerCommunication.PublishError("ControllerBase.RunInterrupt; End operation was asked");
                        doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                        throw new XFEApplicationException("The interrupt was aborted", XFEApplicationExceptionType.InterruptAborted);
                    }

                    WaitForUserAction("Press OK when the cell plate has been replaced by an hydration plate or Cancel to terminate the run.", true, ClientAttentionRequest.W_XFE_APPLICATION_INTERRUPT, "", true);

                    if (EndCurrentAction)
                    {
                        ControllerCommunication.PublishError("ControllerBase.RunInterrupt; End operation was asked");
                        doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                        throw new XFEApplicationException("The interrupt was aborted", XFEApplicationExceptionType.InterruptAborted);
                    }

                } while (_controllerMotor.XMotorPosition != MotorPosition.XMotorLower);
                // Once the swap is done, X goes to the upper area and Z is raised, with an abort
                // check after each move. UnloadPlate is then closed.
                _controllerMotor.XMotorPosition = MotorPosition.XMotorUpperArea;
                if (EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase.RunInterrupt; End operation was asked");
                    doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                    throw new XFEApplicationException("The interrupt was aborted", XFEApplicationExceptionType.InterruptAborted);
                }
                _controllerMotor.ZMotorPosition = MotorPosition.ZMotorUp;
                if (EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase.RunInterrupt; End operation was asked");
                    doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadPlate, "Command Aborted", -1);
                    throw new XFEApplicationException("The interrupt was aborted", XFEApplicationExceptionType.InterruptAborted);
                }
                doControllerProtocolItemCompleted(
                    ProtocolSubInstruction.UnloadPlate,
                    "",
                    -1);
                CurrentTime = DateTime.Now;
                Duration = CurrentTime - _protocolStartTime;
                // A second Pause step opens for the time the plate is out. Its status uses the
                // same CommandIndex as the other steps of this interrupt.
                CControllerProtocolItemStatus ControllerProtocolItemStatus3 = new CControllerProtocolItemStatus(
    (int)ProtocolSubInstruction.Pause,
    Duration,
    CurrentTime,
    CommandIndex,
    "Pause",
    (int)XFEMethodResult.XFE_METHOD_COMMAND_COMPLETE_WITHOUT_ERROR,
    "");
                doControllerNextProtocolItem(ControllerProtocolItemStatus3, true);



                // The run stays here until the user answers this resume prompt, or aborts.
                WaitForUserAction("Press OK when you are ready to resume the Assay or Cancel to terminate the run.", true, ClientAttentionRequest.W_XFE_APPLICATION_PLEASE_REPLACE_CARTRIDGE, "", true);

                if (EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase.RunInterrupt; End operation was asked");
                    doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Aborted", -1);
                    throw new XFEApplicationException("The interrupt was aborted", XFEApplicationExceptionType.InterruptAborted);
                }
                // Only a return value of exactly 1 adds a second prompt with the plate-return
                // timeout warning. Any other value skips straight to lowering Z.
                if (GetContinueCondition() == 1)
                {
                    WaitForUserAction("Assay will be canceled in 10 minutes if plate is not returned", true, ClientAttentionRequest.W_XFE_APPLICATION_PLATE_RETURN_TIMEOUT_WARNING, "", true);
                    if (EndCurrentAction)
                    {
                        ControllerCommunication.PublishError("ControllerBase.RunInterrupt; End operation was asked");
                        doControllerProtocolItemCompleted(ProtocolSubInstruction.Pause, "Command Aborted", -1);
                        throw new XFEApplicationException("The interrupt was aborted", XFEApplicationExceptionType.InterruptAborted);
                    }
                }
                // Z is lowered and the resume Pause is closed before the LoadPlate step opens.
                _controllerMotor.ZMotorPosition = MotorPosition.ZMotorDown;
                doControllerProtocolItemCompleted(
    ProtocolSubInstruction.Pause,
    "",
    -1);

                CurrentTime = DateTime.Now;
                Duration = CurrentTime - _protocolStartTime;
                // Opens the LoadPlate step. From this point on, aborts close LoadPlate instead of
                // Pause or UnloadPlate.
                CControllerProtocolItemStatus ControllerProtocolItemStatus2 = new CControllerProtocolItemStatus(
    (int)ProtocolSubInstruction.LoadPlate,
    Duration,
    CurrentTime,
    CommandIndex,
    "LoadPlate",
    (int)XFEMethodResult.XFE_METHOD_COMMAND_COMPLETE_WITHOUT_ERROR,
    "");
                doControllerNextProtocolItem(ControllerProtocolItemStatus2, true);

                // This is the same arm-to-load-and-prompt loop as for the unload. It ends once X
                // reads XMotorLower, and by then the user has confirmed the plate is on the tray.
                do
                {
                    MoveInfo Params = new MoveInfo(MotorAxis.Arm, MotorPosition.ArmLoad, false, false, false);
                    XFEMoveResultType Result = PerformeMove(Params);
                    if (EndCurrentAction || (Result != XFEMoveResultType.XFE_MOVE_SUCCESS))
                    {
                        // From here on, an abort throws LoadPlateFailure rather than
                        // InterruptAborted. The published text also names RunLoadPlate.
                        ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                        doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                        throw new XFEApplicationException("Load Plate failure", XFEApplicationExceptionType.LoadPlateFailure);
                    }
                    WaitForUserAction("Please place the cell plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.", true, ClientAttentionRequest.W_XFE_APPLICATION_LOAD_PLATE_USER, "", true);
                    if (EndCurrentAction)
                    {
                        ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                        doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                        throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                    }

                } while (_controllerMotor.XMotorPosition != MotorPosition.XMotorLower);

                // AskForBarcode is read later in this loop to choose between asking for a barcode
                // and asking the user to reseat the plate. Both members are reset here, so values
                // left from earlier do not steer this load.
                AskForBarcode = false;
                BarcodeFromUser = "";
                // Retries the load until the plate is accepted. A retryable failure ends with the
                // user reseating the plate, or entering a barcode, and the loop runs again. A
                // failure that is not retryable, or a failing pairing, throws LoadPlateFailure.
                // The loop is left only through the break statements that accept the plate, or by
                // a throw.
                do
                {
                    XFELoadPlateResultType ResultType = LoadPlate(true);
                    // WAIT_FOR_COMMAND is turned into a success. It then goes through the same
                    // identity and pairing checks as a normal success.
                    if (ResultType == XFELoadPlateResultType.XFE_LOAD_PLATE_WAIT_FOR_COMMAND)
                    {
                        ResultType = XFELoadPlateResultType.XFE_LOAD_PLATE_SUCCESS;
                    }
                    // When RunningTests is true, the before-and-after comparison is skipped and
                    // the plate goes straight to the pairing check.
                    if ((ResultType == XFELoadPlateResultType.XFE_LOAD_PLATE_SUCCESS) && (RunningTests == false))
                    {
                        // Each value is read once with a null argument and once with
                        // BarcodeBefore, and the two sets are compared pairwise below.
                        string LotAfter = ControllerBarcode.GetPlateLot(null);
                        string SerialNumberAfter = ControllerBarcode.GetPlateSerial(null);
                        string OrientationAfter = ControllerBarcode.GetPlateOrientation(null);

                        string LotBefore = ControllerBarcode.GetPlateLot(BarcodeBefore);
                        string SerialNumberBefore = ControllerBarcode.GetPlateSerial(BarcodeBefore);
                        string OrientationBefore = ControllerBarcode.GetPlateOrientation(BarcodeBefore);

                        string plateType = ControllerBarcode.GetPlateType(null);

                        // A lot or serial mismatch is tested first and takes precedence. A plate
                        // that differs in both identity and orientation is reported as a different
                        // plate. string.Equals returns true for two nulls, so a value missing on
                        // both sides counts as equal.
                        if (!string.Equals(LotAfter, LotBefore) || !string.Equals(SerialNumberAfter, SerialNumberBefore))
                        {
                            // Both mismatch results set ActionCanBeRetried. The user is then sent
                            // through the reseat prompt instead of having the run end.
                            ResultType = XFELoadPlateResultType.XFE_LOAD_PLATE_JUST_REMOVED_PLATE_DIFFRENCT;
                            ActionCanBeRetried = true;
                        }
                        else if (!string.Equals(OrientationAfter, OrientationBefore))
                        {
                            ResultType = XFELoadPlateResultType.XFE_LOAD_PLATE_JUST_REMOVED_PLATE_BAD_ORIENTATION;
                            ActionCanBeRetried = true;
                        }
                    }

                    // Any result other than success, including the two mismatch results set just
                    // above, goes through the mapping and retry logic below.
                    if (ResultType != XFELoadPlateResultType.XFE_LOAD_PLATE_SUCCESS)
                    {
                        // Starts from the enum default. A result type with no case below keeps
                        // that default value as its attention request.
                        ClientAttentionRequest ClientAttentionRequest = new ClientAttentionRequest();
                        switch (ResultType)
                        {
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_FAILURE_GENERAL:
                                ClientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_UNKNOWN_ERROR;
                                break;
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_FAILURE_MALFORMED_BARCODE:
                                ClientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_PLATE_BARCODE_ERROR;
                                break;
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_FAILURE_PLATE_TYPE_NOT_SUPPORTED:
                                ClientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_PLATE_TYPE_ERROR;
                                break;
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_FAILURE_PLATE_IS_EMPTY:
                                ClientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_PLEASE_INSERT_PLATE;
                                break;
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_FAILURE_BARCODE_PROBLEM:
                                // The three unreadable-barcode results all map to the same
                                // attention request.
                                ClientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_UNREADABLE_PLATE_U;
                                break;
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_FAILURE_BARCODE_PROBLEM_2:
                                ClientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_UNREADABLE_PLATE_U;
                                break;
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_UNREADABLE_PLATE_SMOOTH_FAILURE:
                                ClientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_UNREADABLE_PLATE_U;
                                break;
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_FAILURE_PLATE_NOT_SUPPORTED_CART:
                                ClientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_CARTRIDGE_PLATE_NOT_SUPPORTED;
                                break;
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_WARNING_PLATE_CARTRIDGE_TYPE_NOT_SUPPORTED:
                                ClientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_WARNING_PLATE_CARTRIDGE_TYPE_NOT_SUPPORTED;
                                break;
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_NO_MOVEMENT:
                                ClientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_PLEASE_CHECK;
                                break;
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_FAILURE_PLATE_IS_CARRY_IN:
                                ClientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_REMOVE_CARRIER_PLATE;
                                break;
                            // For this case the request comes from
                            // GetRequestForMovementError(false) rather than a fixed value, and the
                            // failure is marked retryable.
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_DEF_NO_MOTION_DETECTED:
                                ClientAttentionRequest = GetRequestForMovementError(false);
                                ActionCanBeRetried = true;
                                break;
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_FAILURE_PLATE_RECOGNITION:
                                ClientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_UNRECOGNIZED_PLATE;
                                ActionCanBeRetried = true;
                                break;
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_JUST_REMOVED_PLATE_DIFFRENCT:
                                ClientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_JUST_REMOVED_PLATE_DIFFRENCT;
                                break;
                            case XFELoadPlateResultType.XFE_LOAD_PLATE_JUST_REMOVED_PLATE_BAD_ORIENTATION:
                                ClientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_JUST_REMOVED_PLATE_BAD_ORIENTATION;
                                break;
                        }

                        // This method sets ActionCanBeRetried but never clears it. A value that is
                        // already true when this point is reached, from any earlier source, also
                        // leads to the retry path.
                        if (ActionCanBeRetried)
                        {
                            String ErrorDescription = "";
                            // Built once per failed attempt. It is used as the closing text of
                            // LoadPlate if an abort happens during the retry prompts below.
                            ErrorDescription = "Load Plate Failure" + XFELoadPlateResult.XFELoadPlateResultDescription(ResultType);
                            // For most requests this block runs once and just shows the error. For
                            // the two check-plate requests, each pass lowers Z, moves the arm to
                            // load and shows the error, and it repeats until X reads XMotorLower.
                            do
                            {
                                if ((ClientAttentionRequest == ClientAttentionRequest.W_XFE_APPLICATION_PLEASE_CHECK_PLATE) ||
                                    (ClientAttentionRequest == ClientAttentionRequest.W_XFE_APPLICATION_PLEASE_CHECK_PLATE_DEF))
                                {
                                    ControllerMotor.ZMotorPosition = MotorPosition.ZMotorDown;
                                    if (EndCurrentAction)
                                    {
                                        ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");
                                        doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, ErrorDescription, -1);
                                        throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                                    }
                                    MoveInfo Params = new MoveInfo(MotorAxis.Arm, MotorPosition.ArmLoad, false, false, false);
                                    XFEMoveResultType Result = PerformeMove(Params);
                                    // A failed arm move or an abort closes LoadPlate with the
                                    // failure description and throws LoadPlateFailure.
                                    if (EndCurrentAction || (Result != XFEMoveResultType.XFE_MOVE_SUCCESS))
                                    {
                                        ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");
                                        doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, ErrorDescription, -1);
                                        throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                                    }
                                }
                                // Shows the failure title, the result description and the
                                // attention request, with the yellow LED colour.
                                RequestDisplayError(
                                    "Load Plate Failure",
                                    XFELoadPlateResult.XFELoadPlateResultDescription(ResultType),
                                    ClientAttentionRequest,
                                    LEDColor.XFE_LED_COLOR_YELLOW);
                                if (EndCurrentAction)
                                {
                                    ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                                    doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, ErrorDescription, -1);
                                    throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                                }
                                // For the check-plate requests this break ends the block once X
                                // reads XMotorLower. Any other request leaves by the while
                                // condition after one pass.
                                if (((ClientAttentionRequest == ClientAttentionRequest.W_XFE_APPLICATION_PLEASE_CHECK_PLATE) ||
                                    (ClientAttentionRequest == ClientAttentionRequest.W_XFE_APPLICATION_PLEASE_CHECK_PLATE_DEF)) &&
                                    (_controllerMotor.XMotorPosition == MotorPosition.XMotorLower))
                                {
                                    break;
                                }
                            } while ((ClientAttentionRequest == ClientAttentionRequest.W_XFE_APPLICATION_PLEASE_CHECK_PLATE) ||
                                     (ClientAttentionRequest == ClientAttentionRequest.W_XFE_APPLICATION_PLEASE_CHECK_PLATE_DEF));
                            // After the check-plate handling, the load is retried at once through
                            // continue. The barcode and reseat prompts below are skipped.
                            if (ClientAttentionRequest == ClientAttentionRequest.W_XFE_APPLICATION_PLEASE_CHECK_PLATE)
                            {
                                continue;
                            }
                            if (ClientAttentionRequest == ClientAttentionRequest.W_XFE_APPLICATION_PLEASE_CHECK_PLATE_DEF)
                            {
                                continue;
                            }
                            // With AskForBarcode set, the user is asked for a plate barcode and
                            // the load retries without any arm move. Otherwise the arm goes to
                            // load and the user is asked to reseat the plate.
                            if (AskForBarcode)
                            {
                                WaitForUserAction("Asking For plate barcode", true, ClientAttentionRequest.W_XFE_APPLICATION_PLEASE_CORRECT_PLATE_BC, "Please input a plate barcode", true);
                                if (EndCurrentAction)
                                {
                                    ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                                    doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, ErrorDescription, -1);
                                    throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                                }
                            }
                            else
                            {
                                do
                                {
                                    // The reseat loop moves the arm to load and prompts until X
                                    // reads XMotorLower. The outer loop then calls LoadPlate
                                    // again.
                                    MoveInfo Params = new MoveInfo(MotorAxis.Arm, MotorPosition.ArmLoad, false, false, false);
                                    XFEMoveResultType Result = PerformeMove(Params);
                                    if (EndCurrentAction || (Result != XFEMoveResultType.XFE_MOVE_SUCCESS))
                                    {
                                        doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                        throw new XFEApplicationException("Load Plate failure", XFEApplicationExceptionType.LoadPlateFailure);
                                    }
                                    if (AskForBarcode)
                                    {
                                        WaitForUserAction("Load Plate Failure : " + XFELoadPlateResult.XFELoadPlateResultDescription(ResultType), false, ClientAttentionRequest, ClientAttentionRequest.ToString(), true);
                                    }
                                    else
                                    {
                                        WaitForUserAction("Please place the cell plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.", true, ClientAttentionRequest.W_XFE_APPLICATION_LOAD_PLATE_USER, "Error", true);
                                    }

                                    if (EndCurrentAction)
                                    {
                                        ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                                        doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                        throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                                    }

                                } while (_controllerMotor.XMotorPosition != MotorPosition.XMotorLower);
                            }
                        }
                        else
                        {
                            // A failure not marked retryable is shown once, closes LoadPlate with
                            // the description, and throws, which ends the interrupt.
                            RequestDisplayError(
                                 "Load Plate Failure",
                                 XFELoadPlateResult.XFELoadPlateResultDescription(ResultType),
                                 ClientAttentionRequest,
                                 LEDColor.XFE_LED_COLOR_YELLOW);
                            String ErrorDescription = "Load Plate Failure" + XFELoadPlateResult.XFELoadPlateResultDescription(ResultType);
                            doControllerProtocolItemCompleted(
                                ProtocolSubInstruction.LoadPlate,
                                ErrorDescription,
                            -1);
                            throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                        }
                    }
                    else if (ResultType == XFELoadPlateResultType.XFE_LOAD_PLATE_SUCCESS)
                    {
                        // Checks that the cartridge and the reloaded plate can be paired. It uses
                        // the lot and serial of each plus the current orientation, and passes
                        // false as the fifth argument.
                        MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult pairingResult = CartridgeBarcodeService.CanPairCartridgeAndPlate(_controllerBarcode.GetCartridgeLot(null), _controllerBarcode.GetCartridgeSerial(null), _controllerBarcode.GetPlateLot(null), _controllerBarcode.GetPlateSerial(null), false, _controllerBarcode.GetCurrentOrientation(null));
                        // SimulationMode, Error and SuccessLastTime are all replaced with Success.
                        // With Success, no case below matches, fail and warning stay false, and
                        // the break at the end of this block accepts the plate.
                        if (SimulationMode || pairingResult == MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.Error || pairingResult == MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.SuccessLastTime)
                            pairingResult = MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.Success;

                        XFELoadPlateResultType newResultType = XFELoadPlateResultType.XFE_LOAD_PLATE_SUCCESS;
                        Boolean fail = false;
                        Boolean warning = false;
                        ClientAttentionRequest clientAttentionRequest = new ClientAttentionRequest();
                        // Only the fail and warning flags decide what follows. newResultType and
                        // clientAttentionRequest are used only by the failure prompt.
                        switch (pairingResult)
                        {
                            case MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.SuccessLastTime:
                                warning = true;
                                break;
                            case MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.Error:
                                fail = true;
                                newResultType = XFELoadPlateResultType.XFE_LOAD_PLATE_FAILURE_PLATE_NOT_SUPPORTED_CART;
                                clientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_CARTRIDGE_PLATE_NOT_SUPPORTED;
                                break;
                            case MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.FailureLastTime:
                                warning = true;
                                break;
                            case MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.FailureManualBypass:
                                warning = true;
                                break;
                            case MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.Warning:
                            case MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.NotSupported:
                                warning = true;
                                newResultType = XFELoadPlateResultType.XFE_LOAD_PLATE_WARNING_PLATE_CARTRIDGE_TYPE_NOT_SUPPORTED;
                                clientAttentionRequest = ClientAttentionRequest.W_XFE_APPLICATION_WARNING_PLATE_CARTRIDGE_TYPE_NOT_SUPPORTED;
                                break;
                        }
                        // A failing pairing shows the prompt, closes LoadPlate and throws. It
                        // offers no retry and makes no EndCurrentAction check.
                        if (fail == true)
                        {
                            WaitForUserAction("Load Plate Failure", false, clientAttentionRequest, XFELoadPlateResult.XFELoadPlateResultDescription(newResultType), true);
                            doControllerProtocolItemCompleted(
                       ProtocolSubInstruction.LoadPlate,
                       "Load Plate Failure" + XFELoadPlateResult.XFELoadPlateResultDescription(newResultType),
                   -1);
                            throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                        }
                        // How a warning is handled depends on the pairing result. FailureLastTime
                        // gets the last-use prompt and then the orientation prompt.
                        // FailureManualBypass gets only the orientation prompt. Warning and
                        // NotSupported get the pairing prompt.
                        if (warning == true)
                        {
                            if (pairingResult == MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.SuccessLastTime
                            || pairingResult == MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.FailureLastTime)
                            {
                                WaitForUserAction("Warning! This is the last time this cartridge can be used. Press OK to continue.", false, ClientAttentionRequest.W_XFE_APPLICATION_WARNING_LAST_TIME_FOR_CARTRIDGE, "", true);

                                if (EndCurrentAction)
                                {
                                    ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                                    doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                    throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                                }
                                if (pairingResult == MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.SuccessLastTime)
                                    break;
                            }
                            if (pairingResult == MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.FailureLastTime ||
                                pairingResult == MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.FailureManualBypass)
                            {
                                // The user is prompted about orientation. EndCurrentAction is
                                // checked after the wait, and an abort closes LoadPlate with
                                // Command Aborted.
                                WaitForUserAction("The plate is not in the right orientation. Press OK to eject the plate, Cancel to Abort", true, ClientAttentionRequest.W_XFE_APPLICATION_PLEASE_CHECK_ORIENTATION, "", true);
                                if (EndCurrentAction)
                                {
                                    ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                                    doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                    throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                                }
                            }
                            if (pairingResult == MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.Warning ||
                                pairingResult == MIRONO.Infrastructure.Interfaces.CartridgePlatePairingResult.NotSupported)
                            {
                                WaitForUserAction("Pairing problem between the plate and cartridge", true, ClientAttentionRequest.W_XFE_APPLICATION_WARNING_PLATE_CARTRIDGE_TYPE_NOT_SUPPORTED, "", true);
                                if (EndCurrentAction)
                                {
                                    ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                                    doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                    throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                                }
                            }
                            // IgnoreError accepts the plate despite the warning by leaving the
                            // load loop. Without it, the plate must be reseated and the whole load
                            // is repeated.
                            if (IgnoreError == true)
                                break;
                            // This is the same reseat loop as in the retry path. The arm moves to
                            // load, the user is prompted, and this repeats until X reads
                            // XMotorLower.
                            do
                            {
                                MoveInfo Params = new MoveInfo(MotorAxis.Arm, MotorPosition.ArmLoad, false, false, false);
                                XFEMoveResultType Result = PerformeMove(Params);
                                if (EndCurrentAction || (Result != XFEMoveResultType.XFE_MOVE_SUCCESS))
                                {
                                    ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                                    doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                    throw new XFEApplicationException("Load Plate failure", XFEApplicationExceptionType.LoadPlateFailure);
                                }
                                WaitForUserAction("Please place the cell plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.", true, ClientAttentionRequest.W_XFE_APPLICATION_LOAD_PLATE_USER, "Error", true);
                                if (EndCurrentAction)
                                {
                                    ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                                    doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                    throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                                }

                            } while (_controllerMotor.XMotorPosition != MotorPosition.XMotorLower);

                            // Goes back to LoadPlate with the reseated plate. Lot, serial,
                            // orientation and pairing are all checked again.
                            continue;
                        }
                        // Reached when there is neither a fail nor a warning. This is the normal
                        // exit from the load loop.
                        break;
                    }
                } while (true);
                // The preconditioning settings are read as whole numbers and converted to minutes
                // in the call below. For example, a hold setting of 5 becomes
                // TimeSpan.FromMinutes(5), which is five minutes.
                int TempValue = ConfigurationService.Get<int>(ConfigurationSetting.PreConditionTempValue);
                int TempHoldTime = ConfigurationService.Get<int>(ConfigurationSetting.PreConditionTempHold);
                int TempStateUntilCriteriaTime = ConfigurationService.Get<int>(ConfigurationSetting.PreConditionTempStabilityCheckTime);
                // Fixed at 0, so RunEquilibrate always receives TimeSpan.Zero for this argument
                // from here.
                int TempDurationTimeout = 0;
                // Passed by ref together with To31. Its value after the call is not read in this
                // method.
                bool SkipAllRest = false;

                // LoadPlate is closed before RunEquilibrate is called. The equilibration runs
                // after that step has already been reported complete.
                doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "", -1);

                RunEquilibrate(TempValue, TimeSpan.FromMinutes(TempHoldTime), TimeSpan.FromMinutes(TempStateUntilCriteriaTime), TimeSpan.FromMinutes(TempDurationTimeout), ref SkipAllRest, ref To31);
                // A CloseDoor completion is reported with empty text once equilibration returns.
                // This method does not open a CloseDoor step itself.
                doControllerProtocolItemCompleted(
                    ProtocolSubInstruction.CloseDoor,
                    "",
                    -1);
            } //Else clause
        }

        /// <summary>
        /// to run the command temperature
        /// </summary>
        /// <param name="CommandIndex"></param>
        public virtual void RunTemperature(int CommandIndex, Boolean HeaterStatus, double Target)
        {
            // Sets the tray heater setpoint and the heater state inside a single Temperature step
            // that opens and closes within this call. Nothing in this method waits for the tray to
            // reach Target.
            TraceHelper.WriteInfo("RunTemperature; RunTemperature was called");
            ActionEngine ActionEngine = new ActionEngine("Temperature", ControllerMonitoring, ControllerLCD);
            ActionEngine.StartActionProgressMode("Temperature", -1);
            DateTime CurrentTime = DateTime.Now;
            TimeSpan Duration = CurrentTime - _protocolStartTime;
            CControllerProtocolItemStatus ControllerProtocolItemStatus = new CControllerProtocolItemStatus(
                (int)ProtocolSubInstruction.Temperature,
                Duration,
                CurrentTime,
                CommandIndex,
                "Temperature",
                (int)XFEMethodResult.XFE_METHOD_COMMAND_COMPLETE_WITHOUT_ERROR,
                "");
            doControllerNextProtocolItem(ControllerProtocolItemStatus, true);

            // The setpoint is written only when it differs from the current target, and doubles
            // are compared exactly. For example, 37.0 against 37.0 skips the write, while 37.0
            // against 37.05 sends it.
            if (_controllerTemperature.CurrentTrayTargetTemperature != Target)
            {
                _controllerTemperature.TrayHeaterSetTemperature = Target;
            }
            // The monitoring info is updated on every call, even when neither hardware value
            // changed. It therefore holds the last requested target and state.
            _TemperatureMonitoringInfo.TemperatureTarget = Target;
            _TemperatureMonitoringInfo.HeaterStatus = HeaterStatus;

            // The heater state is also written only on change. The setpoint above is always
            // written first, before the heater state.
            if (_controllerTemperature.TrayHeaterStatus != HeaterStatus)
            {
                _controllerTemperature.TrayHeaterStatus = HeaterStatus;
            }
            // The step is closed with empty text and -1, the same normal completion used elsewhere
            // in this file.
            doControllerProtocolItemCompleted(
                ProtocolSubInstruction.Temperature,
                "",
                -1);
        }


    }
}
