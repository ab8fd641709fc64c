/*
 * Drives the plate-load step of an instrument protocol. RunLoadPlate moves the Z motor, prompts
 * the user and calls LoadPlate to read the plate barcode. It maps each failure to a
 * ClientAttentionRequest and retries until the plate and its cartridge pairing are accepted.
 * GetRequestForMovementError translates movement failures. Progress is published through
 * doControllerNextProtocolItem at the start and through the completion helper at the end or on
 * abort. Control depends on shared controller state: EndCurrentAction, checked after prompts and
 * moves, and the ActionCanBeRetried, AskForBarcode, BarcodeFromUser and IgnoreError flags.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Management.Instrumentation;
using System.Reflection;
using System.Threading;
using System.Windows;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Microsoft.Practices.Prism.Events;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;
using System.ComponentModel.Composition;
using System.Reflection.Emit;
using System.Xml.Linq;
using System.Security.Policy;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure;

namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    {
        #region  FIELDS

        public event ControllerProtocolItemCompletedEventHandler ControllerProtocolItemCompletedEvent;

        #endregion

        #region METHODS
        /// <summary>
        /// Maps the current motor state to the attention request shown to the user after a failed
        /// move. Checks run in a fixed priority: Z still in use, then X still in use, then an error
        /// signal on X, then on Z. Only when none of these hold does LastMoveResult pick the
        /// request. LoadingCartridge only matters in the X-in-use case, where it chooses between
        /// the load and eject park-out requests. Example: Z idle, X InUse and LoadingCartridge
        /// false give ZMotorParkOutFailureEjectCartridge.
        /// </summary>
        public virtual ClientAttentionRequest GetRequestForMovementError(bool LoadingCartridge)
        {
            //Determine if Z Motor or X motor had error
            ClientAttentionRequest Request;
            // Both statuses and both positions are sampled up front so the trace below reports the
            // state that drove the decision.
            MotorStatus ZStatus = ControllerMotor.GetMotorStatus(MotorAxis.Z);
            MotorStatus XStatus = ControllerMotor.GetMotorStatus(MotorAxis.X);
            long zPos = ControllerMotor.ZMotorPositionValue;
            long xPos = ControllerMotor.XMotorPositionValue;



            //if in used then it could have not been able to park
            if (ZStatus == MotorStatus.InUse)
                Request = ClientAttentionRequest.ZMotorParkInFailure;
            //if in used then it could have not been able to park
            else if (XStatus == MotorStatus.InUse)
            {
                // In this branch the Z position is read again, so the traced Z value is the one
                // taken after the status checks rather than the initial sample.
                zPos = ControllerMotor.ZMotorPositionValue;
                if (LoadingCartridge)
                    Request = ClientAttentionRequest.ZMotorParkOutFailureLoadCartridge;
                else
                    Request = ClientAttentionRequest.ZMotorParkOutFailureEjectCartridge;
            }
            //Valid movement but pass the cart tray did not go in
            else if (XStatus == MotorStatus.ErrorSignalWhileMoving)
                Request = ClientAttentionRequest.XMotorMoveFailureFromErrorSignal;
            // Valid movement and the motor moved but did not recognize as home position
            else if (ZStatus == MotorStatus.ErrorSignalWhileMoving)
                Request = ClientAttentionRequest.ZMotorMoveFailureFromErrorSignal;
            // Valid movement but the motors did not move
            else
                switch (LastMoveResult)
                {
                    // Each case translates one XFEMoveResultType into the request the dialog layer
                    // shows; a change to this mapping changes which dialog the user sees for that
                    // motor result.
                    case XFEMoveResultType.PaceMoveMotorAStalled:
                        Request = ClientAttentionRequest.MotorAStalled;
                        break;
                    case XFEMoveResultType.PaceMoveMotorAInMotion1:
                        Request = ClientAttentionRequest.MotorAInMotion;
                        break;
                    case XFEMoveResultType.PaceMoveMotorANearLimit1:
                        Request = ClientAttentionRequest.BarcodeScanNotOk;
                        break;
                    case XFEMoveResultType.PaceMoveMotorBStalled:
                        Request = ClientAttentionRequest.BarcodeCleanPlate;
                        break;
                    case XFEMoveResultType.PaceMoveMotorANearLimit2:
                        Request = ClientAttentionRequest.BarcodeExpired;
                        break;
                    case XFEMoveResultType.PaceMoveMotorBInMotion2:
                        Request = ClientAttentionRequest.LoadPlateTimeOut;
                        break;
                    case XFEMoveResultType.PaceMoveMotorBNearLimit2:
                        Request = ClientAttentionRequest.BarcodeCouldNotRead;
                        break;
                    case XFEMoveResultType.PaceMoveMotorBNearLimit1:
                        Request = ClientAttentionRequest.MotorBNearLimit1;
                        break;
                    // Any move result not listed above, including OK, falls back to the generic
                    // MoveFailure request.
                    default:
                        Request = ClientAttentionRequest.MoveFailure;
                        break;
                }
            // One info trace per call records the chosen request together with both motor statuses
            // and both positions, giving a single record of the motor state behind each movement
            // error.
            TraceHelper.WriteInfo("GetRequestForMovementError; ** Motor Movement Error ** Type = {0} " + 
                                                              "XMotor Status = {1} " +
                                                              "ZMotor Status = {2} " + 
                                                              "X Position = {3} " +
                                                              "Z Position = {4}", 
                                                               Request.ToString (), 
                                                               XStatus,
                                                               ZStatus, 
                                                               xPos, 
                                                               zPos);

            return Request;
        }

        /// <summary>
        /// Only writes a trace entry; the CalculationCommand argument is not read. The catch
        /// publishes an error and passes the exception to ExceptionHelper instead of rethrowing it
        /// here.
        /// </summary>
        public virtual void RunDeviceCommand(CalculationCommand cmd)
        {
            try
            {
                // Trace Log Write
                TraceHelper.WriteInfo("RunDeviceCommand; RunDeviceCommand was called");
            }
            catch (Exception ex)
            {
                ControllerCommunication.PublishError("ControllerBase.RunDeviceCommand; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Loads and verifies a plate in stages: an optional first prompt, a placement loop, the
        /// LoadPlate retry loop with barcode and pairing checks, an expiry warning,
        /// CompleteLoadPlate and finally doPlateLoaded. PlateAlreadyOnTray skips both the first
        /// prompt and the placement loop. Failures that the user cancels, or that cannot be
        /// retried, end the step with an XFEApplicationException, in most cases after a completion
        /// entry with -1. The method returns normally only after every stage passes.
        /// </summary>
        public virtual void RunLoadPlate(ref bool IncreaseUsage,MotorPosition ZPositionAfterPlateLoad = MotorPosition.Home, bool PlateAlreadyOnTray = false)
        {

            // Trace Log Write
            TraceHelper.WriteInfo("RunLoadPlate; RunLoadPlate was called");

            // Initialize ActionEngine
            ActionEngine av = new ActionEngine("LoadPlate", ControllerMonitoring, ControllerLCD);

            // Inform UI of current progress
            av.StartActionProgressMode("Load Plate", -1);


            // Publish command to history
            DateTime loadStartTime = DateTime.Now;
            // Elapsed time is measured from _protocolStartTime, so that value must already be set
            // when this step starts; the start entry carries both this offset and the wall-clock
            // start time.
            TimeSpan elapsed = loadStartTime - _protocolStartTime;
            CControllerProtocolItemStatus status = new CControllerProtocolItemStatus((int)ProtocolSubInstruction.LoadPlate,
                                                                                     elapsed,
                                                                                     loadStartTime,
                                                                                     1,
                                                                                     "Load Plate",
                                                                                     0,
                                                                                     "");
            // Publishes the start of the step to the execution view and, by default, to the
            // assay's command history before any motor moves.
            doControllerNextProtocolItem(status);

            // Z is set to Out before the user is prompted, so the first prompt is shown with Z
            // already in that position.
            _controllerMotor.ZMotorPosition = MotorPosition.Out;

            // CurrentAssay must be an XfeAssay here; otherwise the cast yields null and reading
            // AssayType throws. InFusion assays get the activity-plate prompt, and when
            // PlateAlreadyOnTray is true neither prompt is shown.
            if ((CurrentAssay as XfeAssay).AssayType == AssayType.InFusion && !PlateAlreadyOnTray)
                WaitForUserAction("Ready to load the Activity Plate. Press OK when ready or Cancel to abort run.", true, ClientAttentionRequest.LoadActivityPlate);
            else if(!PlateAlreadyOnTray)
                WaitForUserAction("Ready to load a plate. Press OK when ready or Cancel to abort run.", true, ClientAttentionRequest.LoadPlate);

            // EndCurrentAction is the cancel flag that the user dialogs leave set on Cancel; this
            // method checks it after its prompts and moves.
            if (EndCurrentAction)
            {
                ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                // Abort pattern used throughout the method: publish an error, record the step as
                // completed with status text and -1, then throw a LoadPlateFailure exception.
                doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
            }

            // Placement loop. It opens the tray by moving Z to Thermo, asks the user to place the
            // plate, and repeats until the X motor reports Thermo, which the code takes as the
            // plate being on the tray.
            do
            {
                // With PlateAlreadyOnTray the loop is left on its first pass, so no move or prompt
                // happens.
                if (PlateAlreadyOnTray)
                    break;

                //Move Z motor to Pass the cart tray, bypassing the sensor
                MoveInfo move = new MoveInfo(MotorAxis.Z, MotorPosition.Thermo, false, false, false);
                // A move result other than OK is handled like a cancel: the step is recorded as
                // aborted and the method throws.
                XFEMoveResultType result = PerformeMove(move);
                if (EndCurrentAction || result != XFEMoveResultType.OK)
                {
                    ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                    doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate failure", XFEApplicationExceptionType.LoadPlateFailure);
                }

                // Same InFusion split as the first prompt, asking for the activity plate instead
                // of the cell plate.
                if ((CurrentAssay as XfeAssay).AssayType == AssayType.InFusion)
                    WaitForUserAction("Please place the Activity Plate on the thermal tray. " + 
                                        "Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.",
                                        true, ClientAttentionRequest.PlaceActivityPlateOnTray);
                else
                    WaitForUserAction("Please place the cell plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.", true, ClientAttentionRequest.PlaceCellPlateOnTray);

                //If operation was cancelled from User dialog
                if (EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                    doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                }
                //Check if Plate is on tray and reask for plate if not
            } while (this._controllerMotor.XMotorPosition != MotorPosition.Thermo);

            //Determine if plate barcode is present and differs from current plate in use, else ask for new one
            AskForBarcode = false;
            // Both barcode fields are cleared before the retry loop so that values from a previous
            // load cannot steer the AskForBarcode and utility checks below.
            BarcodeFromUser = "";

            // The image file name is created once, so every LoadPlate attempt in the retry loop is
            // given the same name.
            string BarcodeFileName = CreateBarcodeImageFileName(false);


            // Retry loop. Each pass calls LoadPlate and resolves failures with the user before
            // trying again. It is left only by a break once the plate and its pairing are
            // accepted, or by an abort throw.
            while (true)
            {
                // LoadPlate receives the shared file name and the caller's requested Z position
                // for after loading; its result decides everything else in this pass.
                XFELoadPlateResultType LoadPlateResult = LoadPlate(true, BarcodeFileName,ZPositionAfterPlateLoad);
                // In simulation mode a not-paired barcode is accepted as Ok, so simulated runs go
                // on to the pairing check.
                if (LoadPlateResult == XFELoadPlateResultType.PaceLoadPlateBarcodeNotPaired && this.ControllerCommunication.SimulationMode)
                {
                    LoadPlateResult = XFELoadPlateResultType.PaceLoadPlateOk;
                }
                //If load plate was okay, check to see if this is a auto clean plate and do not let it continue
                if (LoadPlateResult == XFELoadPlateResultType.PaceLoadPlateOk)
                {
                    // Even a successful load is rejected if the plate name for the read type
                    // contains "Cleaning". The result becomes the clean-plate failure and is
                    // marked retriable, so the user is asked for another plate.
                    string type = ControllerBarcode.GetPlateType();


                    if (PlateService.PlateName(type).Contains("Cleaning"))
                    {

                        LoadPlateResult = XFELoadPlateResultType.PaceLoadPlateBarcodeCleanPlate;

                        ActionCanBeRetried = true;
                    }

                }
                // If load plate not ok, handle with user based on error type
                if (LoadPlateResult != XFELoadPlateResultType.PaceLoadPlateOk)
                {
                    // Results without a case below leave Request as Unknown.
                    ClientAttentionRequest Request = ClientAttentionRequest.Unknown;

                    switch (LoadPlateResult)
                    {
                        case XFELoadPlateResultType.PaceLoadPlateScanNotOk:
                            Request = ClientAttentionRequest.BarcodeScanNotOk;
                            break;
                        case XFELoadPlateResultType.PaceLoadPlateTransferNotOk:
                            Request = ClientAttentionRequest.BarcodeTransferNotOk;
                            break;
                        case XFELoadPlateResultType.PaceLoadPlateUsageCountExceeded:
                            Request = ClientAttentionRequest.BarcodeUsageCountExceeded;
                            break;
                        case XFELoadPlateResultType.PaceLoadPlateBarcodeExpired:
                            Request = ClientAttentionRequest.BarcodeExpired;
                            break;
                        // An empty read, an invalid type and a transferred plate all map to the
                        // same TypeInvalid request.
                        case XFELoadPlateResultType.PaceLoadPlateBarcodeReadNothing:
                            Request = ClientAttentionRequest.TypeInvalid;
                            break;
                        case XFELoadPlateResultType.PaceLoadPlateTypeInvalid:
                            Request = ClientAttentionRequest.TypeInvalid;
                            break;
                        case XFELoadPlateResultType.PaceLoadPlateTransferred:
                            Request = ClientAttentionRequest.TypeInvalid;
                            break;
                        case XFELoadPlateResultType.PaceLoadPlateBarcodeNotPaired:
                            Request = ClientAttentionRequest.BarcodeNotPaired;
                            break;
                        case XFELoadPlateResultType.PaceLoadPlateTypeNotPaired:
                            Request = ClientAttentionRequest.CartPlatePairingFail;
                            break;
                        case XFELoadPlateResultType.PaceLoadPlateTimeOut:
                            Request = ClientAttentionRequest.LoadPlateTimeOut;
                            break;
                        case XFELoadPlateResultType.PaceLoadPlateBarcodeCleanPlate:
                            Request = ClientAttentionRequest.BarcodeCleanPlate;
                            break;
                        // Move failures ask GetRequestForMovementError for a motor-specific
                        // request, passing false for the plate-load case, and are retriable.
                        // Request may then be one of the two park-out requests handled separately
                        // below.
                        case XFELoadPlateResultType.PaceLoadPlateMoveFailure:
                            Request = GetRequestForMovementError(false);
                            ActionCanBeRetried = true;
                            break;
                        // A generic not-ok result is treated as an unreadable barcode and is
                        // retriable.
                        case XFELoadPlateResultType.PaceLoadPlateNotOk:
                            Request = ClientAttentionRequest.BarcodeCouldNotRead;
                            ActionCanBeRetried = true;
                            break;
                        default:
                            break;
                    }

                    // Retriable failures are resolved with the user and the loop runs LoadPlate
                    // again; other failures show the error and abort. This method sets
                    // ActionCanBeRetried to true only for cleaning plates, move failures and
                    // generic not-ok results, so other results depend on the value the flag
                    // already holds.
                    if (ActionCanBeRetried)
                    {
                        string textToLookUp = "";

                        // The history text is the fixed prefix joined directly to the result
                        // description, with no separator between them.
                        textToLookUp = "Load Plate Failure" + XFELoadPlateResult.XFELoadPlateResultDescription(LoadPlateResult);

                        //Do Not show message if Asking for barcode, we will show when we ask
                        if (Request != ClientAttentionRequest.ZMotorParkOutFailureLoadCartridge && Request != ClientAttentionRequest.ZMotorParkOutFailureEjectCartridge)
                        {
                            // The error dialog is shown here for retriable failures other than the
                            // two park-out requests, which show it inside the recovery loop below
                            // instead.
                            RequestDisplayError("Load Plate Failure", XFELoadPlateResult.XFELoadPlateResultDescription(LoadPlateResult), Request);

                            if (EndCurrentAction)
                            {
                                ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                                doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, textToLookUp, -1);
                                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                            }
                        }


                        // Park-out recovery: bring Z In, move Z to Thermo, show the error, and
                        // repeat until X reports Thermo. Request does not change inside the loop,
                        // so it is left only by that break or by an abort throw.
                        if (Request == ClientAttentionRequest.ZMotorParkOutFailureLoadCartridge || Request == ClientAttentionRequest.ZMotorParkOutFailureEjectCartridge)
                        {
                            do
                            {
                                if (Request == ClientAttentionRequest.ZMotorParkOutFailureLoadCartridge || Request == ClientAttentionRequest.ZMotorParkOutFailureEjectCartridge)
                                {
                                    // This should bring the Z in so the tray can be opened
                                    ControllerMotor.ZMotorPosition = MotorPosition.In;

                                    // Checked right after Z is brought In, so a cancel during that
                                    // move ends the step before the tray is moved again.
                                    if (EndCurrentAction)
                                    {
                                        ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");
                                        doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, textToLookUp, -1);
                                        throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                                    }

                                    //Move Z motor to Pass the cart tray, bypassing the sensor
                                    MoveInfo move = new MoveInfo(MotorAxis.Z, MotorPosition.Thermo, false, false, false);
                                    // As in the placement loop, a move that does not return OK
                                    // aborts the step with the same history text as the failure.
                                    XFEMoveResultType result = PerformeMove(move);
                                    if (EndCurrentAction || result != XFEMoveResultType.OK)
                                    {
                                        ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");
                                        doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, textToLookUp, -1);
                                        throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                                    }

                                }

                                // Shown on each pass, so the user sees the failure again whenever
                                // the tray has not yet reported X at Thermo.
                                RequestDisplayError("Load Plate Failure", XFELoadPlateResult.XFELoadPlateResultDescription(LoadPlateResult), Request);

                                if (EndCurrentAction)
                                {
                                    ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                                    doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, textToLookUp, -1);
                                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                                }

                                //only leave this loop after the Plate has been asked to be loaded again
                                if ((Request == ClientAttentionRequest.ZMotorParkOutFailureLoadCartridge || Request ==
                                    ClientAttentionRequest.ZMotorParkOutFailureEjectCartridge) && _controllerMotor.XMotorPosition == MotorPosition.Thermo)
                                    break;

                            } while (Request == ClientAttentionRequest.ZMotorParkOutFailureLoadCartridge ||
                                    Request == ClientAttentionRequest.ZMotorParkOutFailureEjectCartridge);
                        }
                        // want to go back to the top if the first type of failure was reported
                        if (Request == ClientAttentionRequest.ZMotorParkOutFailureLoadCartridge)
                            continue;

                        // Like the load-cartridge case just above, an eject park-out request
                        // restarts the loop here. Both skip the barcode prompt and the placement
                        // loop, since recovery already waited for X to reach Thermo.
                        if (Request == ClientAttentionRequest.ZMotorParkOutFailureEjectCartridge)
                            continue;


                        // This method clears AskForBarcode before the loop and never sets it, so a
                        // true value here comes from state changed by the calls made since. When
                        // it is set, the user enters a barcode instead of placing the plate again.
                        if (AskForBarcode)
                        {
                            //Show user to ask for barcode image when toggled in Server Lookup No Record
                            LoadingPlate = true;
                            // LoadingPlate is true only while this prompt is open and is lowered
                            // as soon as it returns.
                            WaitForUserAction("Asking For plate barcode", true, ClientAttentionRequest.AskForPlateBarcode, "Please input a plate barcode");
                            LoadingPlate = false;

                            // If X still reports Thermo after the barcode prompt, the user is
                            // reminded to keep the plate on the thermal tray without a lid.
                            if (ControllerMotor.XMotorPosition == MotorPosition.Thermo)
                            {
                                DialogService.ShowMessage("Please make sure that the Cell plate is put back on the thermal tray with no lid on it.", "OK");
                            }

                            if (EndCurrentAction)
                            {
                                ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                                doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, textToLookUp, -1);
                                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                            }
                        }
                        else
                        {
                            //Loop while plate is not on
                            do
                            {
                                //initial move and pause to ensure user can see the plate if it due to Misread Barcode
                                if (!RunningFromUtility || BarcodeFromUser.Length <= 0)
                                {
                                    //Move Z motor to Pass the cart tray, bypassing the sensor
                                    MoveInfo move = new MoveInfo(MotorAxis.Z, MotorPosition.Thermo, false, false, false);
                                    // The tray is reopened unless the step runs from the utility
                                    // with a barcode already typed by the user. In that case the
                                    // move and the placement prompt are both skipped, and the loop
                                    // condition ends it after one pass.
                                    XFEMoveResultType result = PerformeMove(move);
                                    // A failed move or a cancel ends the step here with the
                                    // aborted status.
                                    if (EndCurrentAction || result != XFEMoveResultType.OK)
                                    {
                                        doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                        throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate failure", XFEApplicationExceptionType.LoadPlateFailure);
                                    }

                                }

                                //Ask the user to place plate on tray again if the read failed, if AskForBarcode is on don't do anything let that popup do the work
                                if (AskForBarcode)
                                {
                                    // If AskForBarcode is set by this point, the failure
                                    // description is shown with false as the second argument in
                                    // place of the placement prompt.
                                    WaitForUserAction(
                                          "Load Plate Failure : " + XFELoadPlateResult.XFELoadPlateResultDescription(LoadPlateResult),
                                           false, Request, Request.ToString());
                                }
                                //only show this message if not being used from the utility
                                else if (!RunningFromUtility || BarcodeFromUser.Length <= 0)
                                {
                                    // Same InFusion split as before; only the cell-plate prompt
                                    // passes the extra "error" argument.
                                    if ((CurrentAssay as XfeAssay).AssayType == AssayType.InFusion)
                                        WaitForUserAction("Please place the Activity Plate on the thermal tray. " +
                                            "Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.",
                                            true, ClientAttentionRequest.PlaceActivityPlateOnTray);
                                    else
                                        WaitForUserAction("Please place the cell plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.", true, ClientAttentionRequest.PlaceCellPlateOnTray, "error");
                                }

                                //If operation was cancelled from User dialog
                                if (EndCurrentAction)
                                {
                                    ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                                    doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                                }
                                //Check if Plate is on tray and reask for plate if not
                            } while (_controllerMotor.XMotorPosition != MotorPosition.Thermo && (!RunningFromUtility || BarcodeFromUser.Length <= 0));
                        }
                    }
                    else
                    {
                        // Non-retriable failures: the error is shown once, the step is completed
                        // with the failure text, and LoadPlateFailure is thrown without a retry.
                        RequestDisplayError("Load Plate Failure", XFELoadPlateResult.XFELoadPlateResultDescription(LoadPlateResult), Request);

                        string textToLookUp = "Load Plate Failure" + XFELoadPlateResult.XFELoadPlateResultDescription(LoadPlateResult); ;

                        doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, textToLookUp, -1);
                        throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                    }
                }

                // If load plate is ok, check pairing for usage count and throw error if not paired
                if (LoadPlateResult == XFELoadPlateResultType.PaceLoadPlateOk)
                {
                    // The pairing check runs only after a clean load. The cartridge and plate lot
                    // and serial numbers and the plate orientation are passed to
                    // CartridgeBarcodeService, with false as the fifth argument.
                    CartridgePlatePairingResult pairingResult = CartridgeBarcodeService.CanPairCartridgeAndPlate(_controllerBarcode.GetCartridgeLot(),
                                                                                                                 _controllerBarcode.GetCartridgeSerial(),
                                                                                                                 _controllerBarcode.GetPlateLot(),
                                                                                                                 _controllerBarcode.GetPlateSerial(),
                                                                                                                 false,
                                                                                                                 _controllerBarcode.GetCurrentOrientation());

                    // Allow pairing in debug without server
                    if (SimulationMode)
                        pairingResult = CartridgePlatePairingResult.Ok;

                    // If the pairing fails because of wrong orientation 
                    if (pairingResult == CartridgePlatePairingResult.PlateOrientationFail ||
                        pairingResult == CartridgePlatePairingResult.WashAndPlateOrientationFail)
                    {
                        // InFusion runs accept a wrong orientation. This includes the combined
                        // wash-and-orientation result, so for InFusion that case also skips the
                        // last-use warning below.
                        if (_currentAssay.AssayType == AssayType.InFusion)
                        {
                            pairingResult = CartridgePlatePairingResult.Ok;
                        }
                    }

                    //Check pairing result
                    XFELoadPlateResultType loadPlateResult = XFELoadPlateResultType.PaceLoadPlateOk;
                    // LoadWasBad means the plate needs more handling before it is accepted, and
                    // Cancellation means the step ends. Results not in the switch, including Ok,
                    // leave both flags false and end the loop.
                    bool LoadWasBad   = false;
                    bool Cancellation = false;

                    ClientAttentionRequest Request = ClientAttentionRequest.Unknown;

                    switch (pairingResult)
                    {
                        // Wash is marked bad only so that the last-use warning is shown; the break
                        // further down then accepts the plate.
                        case CartridgePlatePairingResult.Wash:
                            LoadWasBad = true;
                            break;
                        // A cartridge from the wrong product cannot be recovered: it maps to the
                        // not-paired result and is cancelled.
                        case CartridgePlatePairingResult.CartridgeWrongProduct:
                            Cancellation = true;
                            loadPlateResult = XFELoadPlateResultType.PaceLoadPlateBarcodeNotPaired;
                            Request = ClientAttentionRequest.BarcodeNotPaired;
                            break;
                        case CartridgePlatePairingResult.PlateOrientationFail:
                            LoadWasBad = true;
                            break;
                        case CartridgePlatePairingResult.WashAndPlateOrientationFail:
                            LoadWasBad = true;
                            break;
                        // A plate missing from the cache and a plate at its usage limit share the
                        // pairing-failure request and the eject path below.
                        case CartridgePlatePairingResult.PlateNotInCache:
                        case CartridgePlatePairingResult.PlateUsageCountReached:
                            LoadWasBad = true;
                            loadPlateResult = XFELoadPlateResultType.PaceLoadPlateTypeNotPaired;
                            Request = ClientAttentionRequest.CartPlatePairingFail;
                            break;
                    }

                    if (Cancellation)
                    {
                        // The cancellation dialog passes false where the cancellable prompts pass
                        // true. The step is then completed and thrown whatever EndCurrentAction
                        // holds.
                        WaitForUserAction("Load Plate Failure", false, Request, XFELoadPlateResult.XFELoadPlateResultDescription(loadPlateResult));
                        doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Load Plate Failure" + XFELoadPlateResult.XFELoadPlateResultDescription(loadPlateResult), -1);
                        throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);

                    }

                    // Example: pairingResult Ok leaves LoadWasBad false, so the loop is left here
                    // with the loaded plate accepted.
                    if (LoadWasBad == false)
                        break;

                    // Example paths: Wash shows this warning and breaks.
                    // WashAndPlateOrientationFail shows it, then goes on to the orientation prompt
                    // and the eject loop.
                    if (pairingResult == CartridgePlatePairingResult.Wash || pairingResult == CartridgePlatePairingResult.WashAndPlateOrientationFail)
                    {
                        WaitForUserAction("Warning! This is the last time this cartridge can be used. Press OK to continue.", false, ClientAttentionRequest.CartridgeCollectMotorFailure);
                        if (EndCurrentAction)
                        {
                            ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                            doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                        }

                        if (pairingResult == CartridgePlatePairingResult.Wash)
                            break;
                    }

                    // Pressing OK here does not accept the plate; unless IgnoreError is set, the
                    // code goes on to eject it and ask for a new placement.
                    if (pairingResult == CartridgePlatePairingResult.PlateOrientationFail || pairingResult == CartridgePlatePairingResult.WashAndPlateOrientationFail)
                    {
                        WaitForUserAction("The plate is not in the right orientation. Press OK to eject the plate, Cancel to Abort",
                            true, ClientAttentionRequest.PlateOrientationFail);

                        if (EndCurrentAction)
                        {
                            ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                            doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                        }

                    }

                    // A cache miss or a reached usage count follows the same pattern: prompt,
                    // abort on cancel, otherwise fall through to IgnoreError or the eject loop.
                    if (pairingResult == CartridgePlatePairingResult.PlateUsageCountReached || pairingResult == CartridgePlatePairingResult.PlateNotInCache)
                    {
                        WaitForUserAction("Pairing problem between the plate and cartridge", true, ClientAttentionRequest.CartPlatePairingFail);
                        if (EndCurrentAction)
                        {
                            ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                            doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                        }
                    }

                    // IgnoreError accepts the plate after any of the prompts above instead of
                    // ejecting it.
                    if (IgnoreError)
                        break;

                    //Eject Plate and reask them to load plate
                    do
                    {
                        //Move Z motor To Pass the cart tray, bypassing the sensor
                        MoveInfo move = new MoveInfo(MotorAxis.Z, MotorPosition.Thermo, false, false, false);
                        // Eject loop. It moves Z to Thermo so the plate can be swapped, prompts,
                        // and repeats until X reports Thermo; the outer loop then calls LoadPlate
                        // again for the new plate.
                        XFEMoveResultType result = PerformeMove(move);
                        if (EndCurrentAction || result != XFEMoveResultType.OK)
                        {
                            ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                            doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate failure", XFEApplicationExceptionType.LoadPlateFailure);
                        }


                        // Same InFusion split as the other placement prompts.
                        if ((CurrentAssay as XfeAssay).AssayType == AssayType.InFusion)
                            WaitForUserAction("Please place the Activity Plate on the thermal tray. " +
                                                "Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.",
                                                true, ClientAttentionRequest.PlaceActivityPlateOnTray);
                        else
                            WaitForUserAction("Please place the cell plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.", true, ClientAttentionRequest.PlaceCellPlateOnTray, "error");

                        //If operation was cancelled from User dialog
                        if (EndCurrentAction)
                        {
                            ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                            doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Aborted", -1);
                            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                        }

                        //Check if Plate is on tray and reask for plate if not
                    } while (this._controllerMotor.XMotorPosition != MotorPosition.Thermo);

                }
            }

            //Check if plate is in fact expired
            if(ControllerBarcode.CurrentPlateBarcode.Length > 0 && ControllerBarcode.IsPlateExpired())
            {
                // Expiry is checked only when a plate barcode has been read. The expiration date
                // from ControllerBarcode fills both the message text and the separate date
                // argument.
                WaitForUserAction("Warning! This plate has expired. Expiration date = " +
                                   ControllerBarcode.GetExpirationDate(null,false). ToShortDateString() + 
                                   ". Press OK to continue or Cancel to terminate run.", true, 
                                   ClientAttentionRequest.PlateExpired, 
                                   ControllerBarcode.GetExpirationDate(null, false).ToShortDateString(),false);
                // Cancelling aborts the step. Continuing writes an audit entry recording that the
                // expired-plate message was shown.
                if (EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                    doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Was aborted", -1);
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                }
                else
                {
                    ControllerCommunication.AddEntryToAuditLog(AuditLogEntryType.UserMessageDisplayed,"Plate is expired. Expiration date = " +
                        ControllerBarcode.GetExpirationDate(null, false).ToShortDateString());
                }
            }

            // Required for press of detection tray open button
            XFELoadPlateResultType completeResult = CompleteLoadPlate();
            // A failed completion throws at once, without publishing a completion entry first.
            if (completeResult != XFELoadPlateResultType.PaceLoadPlateOk)
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);

            //Publish completion to history
            doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "", -1);

            //Now let the implementer of the Plate Loaded item do something
            string plateType = _controllerBarcode.GetPlateType();


            // doPlateLoaded receives the plate type read from the barcode. A true return aborts
            // the step, even though completion was already published above with empty text.
            if (doPlateLoaded(plateType))
            {

                ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, "Command Was aborted", -1);
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadCartridgeFailure);
            }

            // IncreaseUsage is assigned only here, so on any thrown path the caller's variable
            // keeps the value it passed in.
            IncreaseUsage = true;
        }

        /// <summary>
        /// Blocks the calling thread while PauseProtocol is true, polling it about every 400 ms,
        /// and returns at once if it is false on entry.
        /// </summary>
        public void PauseProtocolWhileEditing()
        {
            if (PauseProtocol)
            {
                // The handle is local and never signalled, so each WaitOne simply times out after
                // 400 ms. Example: when PauseProtocol is cleared, the method returns within about
                // 400 ms.
                var waiting = new EventWaitHandle(false, EventResetMode.ManualReset);
                while (PauseProtocol)
                {
                    waiting.Reset();
                    waiting.WaitOne(400);
                }
            }
        }


        /// <summary>
        /// Records one more use of the plate against the cartridge through CartridgeBarcodeService.
        /// The plate details come from the current barcode reads and are marked as not typed by the
        /// user.
        /// </summary>
        public void IncreaseBarcodeUsage()
        {
            PlateBarcodeInfo info = new PlateBarcodeInfo();

            info.LotNumber = _controllerBarcode.GetPlateLot();
            info.Orientation = _controllerBarcode.GetCurrentOrientation();
            info.Type = _controllerBarcode.GetPlateType();
            info.IsUserEntered = false;

            // The argument order here is cartridge serial then lot, the reverse of the
            // lot-then-serial order used for CanPairCartridgeAndPlate.
            CartridgeBarcodeService.IncrementUsageCount(
                                                        _controllerBarcode.GetCartridgeSerial(),
                                                        _controllerBarcode.GetCartridgeLot(),
                                                        _controllerBarcode.GetPlateSerial(), info);
        }


        /// <summary>
        /// Turns a protocol item status into a ProtocolItemChange and publishes it on
        /// ProtocolItemChangeEvent_BG through the event aggregator. By default it then appends the
        /// item to the assay command history; RunLoadPlate calls it once at the start of the step.
        /// </summary>
        public void doControllerNextProtocolItem(IControllerProtocolItemStatus ProtocolItemStatus, bool AddToHistory = true)
        {
            ControllerNextProtocolItemEventArgs e = new ControllerNextProtocolItemEventArgs(ProtocolItemStatus);
            TraceHelper.WriteDebug("doControllerNextProtocolItem; OnNextProtocolItemEventHandler Thread {0} {1}", Thread.CurrentThread.ManagedThreadId, e.ProtocolItemStatus.ProtocolIndex);

            //ensure that not only controller events are being published for execution view
            var proItem = EventAggregator.GetEvent<ProtocolItemChangeEvent_BG>();

            int loopstatus = 0;

            // LoopStatus may be null or empty, in which case 0 is reported. Otherwise only the
            // first entry's counter is used; for example, a first counter of 3 publishes
            // LoopStatus 3.
            if (e.ProtocolItemStatus.LoopStatus != null && e.ProtocolItemStatus.LoopStatus.Count() > 0)
            {
                loopstatus = e.ProtocolItemStatus.LoopStatus[0].Counter;
            }

            TimeSpan time = TimeSpan.Zero;
            // Kinetic time is the span since the first raw data entry was created and stays zero
            // until the assay has plate tick data. This relies on _RawData.RawData holding an
            // entry whenever tick data exists.
            if (_currentAssay.AssayDataSet.PlateTickDataSets.Count() > 0)
            {
                time = DateTime.Now - _RawData.RawData[0].CreationTime;
            }
            // ProtocolIndex is cast from int back to ProtocolSubInstruction, and an int with no
            // matching member still casts without error.
            ProtocolItemChange proDetails = new ProtocolItemChange(_currentAssay.FileName)
            {
                TimeSinceStart = e.ProtocolItemStatus.TimeSinceStart,
                Instruction = e.ProtocolItemStatus.CommandCount,
                LoopStatus = loopstatus,
                ProtocolIndex = (ProtocolSubInstruction)e.ProtocolItemStatus.ProtocolIndex,
                KineticTimeSpan = time,
                EstimateDuration = e.ProtocolItemStatus.Duration
            };

            TraceHelper.WriteInfo("doControllerNextProtocolItem; Controller publishing Protocol Item Change Event: {0},{1},{2}", proDetails.TimeSinceStart, proDetails.Instruction, proDetails.ProtocolIndex);

            // Publishing happens before the history write, so the view receives the change even
            // when AddToHistory is false.
            proItem.Publish(proDetails);


            if (AddToHistory)
            {
                // The history gets the original event args, not the ProtocolItemChange built
                // above.
                AddCommandHistoryToAssay(e);
            }
        }
        #endregion
    }

}
