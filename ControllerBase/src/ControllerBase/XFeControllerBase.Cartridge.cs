/*
 * Runs the instrument's cartridge handling: loading a cartridge onto the module, stripping
 * (unloading) it back onto a utility plate, and resetting calibration. ExecuteLoadCartridge is the
 * outer loop. It optionally preloads, calls LoadCartridge, maps a failed outcome to a
 * ClientAttentionRequest for the user, strips any cartridge already engaged, and retries while
 * ActionCanBeRetried allows. LoadCartridge and StripCartridge drive the X and Z motors step by
 * step and call MonitorInstrument between moves. They record their outcome in last-result state
 * (_lastCartridgeResult, LastStripCartridgeResult, LastMoveResult) that the callers read
 * afterwards. EndCurrentAction, CartridgeDetected, _cartridgeWasLoaded, AskForBarcode and
 * BarcodeFromUser are shared flags that carry user aborts and tray state between these methods.
 */
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
#region Directives

using System;
using System.Security.Principal;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel.Composition;
using System.Management;
using System.Security.Policy;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using XFECore;
using Xfe.Instrument.Controller;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;
using Point = System.Drawing.Point;
using MIRONO.Infrastructure;
#endregion

namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    {
        #region Public Methods

        /// <summary>
        /// This routine serves as the base Load Cartridge with barcode, etc... 
        /// It calls an overloadable base function in order to allow sub-classes
        /// to override the main part of the routine.
        /// </summary>
        public void ExecuteLoadCartridge(object LoadInfo)
        {
            // Everything below sits in one try, so any exception ends up in the catch at the
            // bottom. That includes the UserAbort thrown when an expired cartridge is cancelled
            // and the LoadPlateFailure thrown after the loop. The catch publishes the error and
            // calls EndAction; nothing is rethrown to the caller.
            try
            {
                // The parameter is typed object, so the caller must pass a LoadCartridgeInfo. An
                // object of another type makes this cast throw, which lands in the catch below and
                // ends the action.
                LoadCartridgeInfo info = (LoadCartridgeInfo)LoadInfo;

                // Starts as Success so the first pass calls LoadCartridge. Later passes set it
                // from StripCartridge, and a failed strip makes the next pass skip LoadCartridge
                // entirely. In that case stripResult stays Unknown and is reported as a generic
                // load error.
                XFEStripCartridgeResultType stripCartridgeResult = XFEStripCartridgeResultType.Success;
                // Set to true on every exit from the loop except a cancelled barcode prompt. If it
                // is still false after the loop, a LoadPlateFailure is thrown.
                bool loadDone = false;
                // The abort flag is only cleared outside calibration, so an abort already
                // requested during calibration still stops this load.
                if (!Calibrating)
                {
                    EndCurrentAction = false;
                }
                // Clears the barcode request state from any earlier run. An empty BarcodeFromUser
                // is what allows the preload step further down.
                AskForBarcode = false;
                BarcodeFromUser = "";


                // pre-load and loop
                while (true)
                {
                    // CartridgeDetected still holds the last detection result. If a cartridge is
                    // seen on the module, the full strip flow runs first with a removal prompt, so
                    // a new cartridge is never loaded on top of one.
                    if (CartridgeDetected)
                    {
                        StripCartridgeInfo stipInfo = new StripCartridgeInfo(true, true, "Please remove the utility plate and cartridge from the tray.",ClientAttentionRequest.CartridgeRemovalRequest, true, true, true);
                        ExecuteStripCartridge(stipInfo);
                    }


                    // Defaults to Success so that, when no preload is needed, the pass goes
                    // straight on to LoadCartridge.
                    XFELoadCartridgeResultType LoadResult = XFELoadCartridgeResultType.Success;



                        // Without a requested preload, the tray is moved to the barcode position
                        // and probed. An empty barcode means no cartridge is presented, so a
                        // preload is forced. DoPreload is changed on the shared info object and
                        // stays true for every later pass.
                        if (!info.DoPreload)
                        {
                            ControllerMotor.XMotorPosition = MotorPosition.BarcodeReadPosition;

                            if (ControllerBarcode.ReadCartridgeBarcode(false, true).Length == 0)
                            {
                                info.DoPreload = true;
                            }
                        }



                        // A barcode the user typed in skips the preload, so the retry goes
                        // straight to loading.
                        if (info.DoPreload && BarcodeFromUser.Length == 0)
                        {
                            // The preload outcome is also stored in LastLoadCartridgeResult. Any
                            // non-Success value takes the else branch at the end of this block,
                            // which ends the loop with loadDone true, so no exception is thrown.
                            LoadResult = PreLoadCartridgeOperation(info.AskCalibrant, info.NeedUser,
                                info.Request, info.Message);
                            LastLoadCartridgeResult = LoadResult;
                        }


                        // before loading the cartridge we verify that the last one was removed
                        if (LoadResult == XFELoadCartridgeResultType.Success)
                        {
                            // Despite its name, this holds the load result. The Unknown default is
                            // what remains when the load was skipped because the previous strip
                            // failed.
                            XFELoadCartridgeResultType stripResult = XFELoadCartridgeResultType.Unknown;

                            if (stripCartridgeResult == XFEStripCartridgeResultType.Success)
                            {
                                /**********************************************
                                * Load the cartridge in position
                                * *******************************************/

                                LoadCartridge(info.EjectSupportPlate, info.ReadBarcode, true, true, info.BarcodeImage, info.FailOnBarcode);
                                // LoadCartridge returns nothing; its outcome is read back from
                                // LastLoadCartridgeResult right after the call.
                                stripResult = LastLoadCartridgeResult;
                            }

                            // The expiry check runs only after a successful load, with a non-empty
                            // barcode and outside test runs.
                            if ((stripResult == XFELoadCartridgeResultType.Success) &&
                                (ControllerBarcode.CurrentCartridgeBarcode.Length > 0) &&
                                ControllerBarcode.IsCartridgeExpired() && !RunningTests)
                            {
                                // The user's OK or Cancel is read back through EndCurrentAction,
                                // which is checked immediately after this call.
                                WaitForUserAction("Warning! This cartridge is expired. Expiration date = " +
                                                  ControllerBarcode.GetExpirationDate().ToShortDateString() +
                                                  ". Press OK to continue or Cancel to terminate run.", RunningProtocol,
                                    ClientAttentionRequest.ExpiredCartridge,
                                    ControllerBarcode.GetExpirationDate().ToShortDateString());
                                // Cancel throws UserAbort. The catch recognises that type and
                                // skips a second error prompt.
                                if (EndCurrentAction)
                                {
                                    ControllerCommunication.PublishError(
                                        "ControllerBase.RunLoadCartridge; End operation was asked");
                                    throw new XFEApplicationException("Load Cartridge Failure",
                                        XFEApplicationExceptionType.UserAbort);
                                }
                                else
                                {
                                    // OK continues the run but records the expiry in the audit log
                                    // and the trace. stripResult is still Success, so the loop
                                    // then ends normally.
                                    ControllerCommunication.AddEntryToAuditLog(
                                        AuditLogEntryType.Error,
                                        "Cartridge is expired. Expiration date = " +
                                        ControllerBarcode.GetExpirationDate()
                                            .ToShortDateString());
                                    TraceHelper.WriteWarning(
                                        "RunLoadCartridge; Cartridge is expired. Expiration date = " +
                                        ControllerBarcode.GetExpirationDate().ToShortDateString());
                                }
                            }

                            // In simulation mode, a barcode image processing failure is treated as
                            // a successful load.
                            if ((stripResult == XFELoadCartridgeResultType.BarcodeImageProcessingError) &&
                                (ControllerCommunication.SimulationMode))
                            {
                                stripResult = XFELoadCartridgeResultType.Success;
                            }

                            // Errors are shown and retried only when both ReportErrors and
                            // NeedUser are set. A failure without them takes the else branch and
                            // ends the loop with loadDone true, the same way a success does.
                            if (((stripResult != XFELoadCartridgeResultType.Success) && (info.ReportErrors == true) &&
                                 (info.NeedUser == true)))
                            {
                                // Stays None for any result not listed in the switch. No error is
                                // shown then, but the retry check below still runs.
                                ClientAttentionRequest _Request = ClientAttentionRequest.None;

                                // Several load results can share one request. For example,
                                // CalibrationTargetNotFound and both barcode failures all become
                                // LoadCartridgeBarcodeReadFail, while Unknown and InstrumentError
                                // become LoadCartridgeGenericError.
                                switch (stripResult)
                                {
                                    case XFELoadCartridgeResultType.CartridgeNotSeated:
                                        _Request = ClientAttentionRequest.CartridgeNotSeated;
                                        break;

                                    case XFELoadCartridgeResultType.BarcodeReadFailed:
                                    case XFELoadCartridgeResultType.BarcodeReadFailedUnknown:
                                    case XFELoadCartridgeResultType.CalibrationTargetNotFound:
                                        _Request = ClientAttentionRequest.LoadCartridgeBarcodeReadFail;
                                        break;
                                    case XFELoadCartridgeResultType.CodeTargetNotFound:
                                        _Request = ClientAttentionRequest.CodeTargetNotFound;
                                        break;
                                    case XFELoadCartridgeResultType.BarcodeImageProcessingError:
                                        _Request = ClientAttentionRequest.LCartridgeBarcodeImageProcessingError;
                                        break;
                                    case XFELoadCartridgeResultType.MoveError:
                                        // For motor failures, the request is chosen by
                                        // GetRequestForMovementError rather than fixed here.
                                        _Request = GetRequestForMovementError(true);
                                        break;
                                    case XFELoadCartridgeResultType.Unknown:
                                    case XFELoadCartridgeResultType.InstrumentError:
                                        _Request = ClientAttentionRequest.LoadCartridgeGenericError;
                                        break;
                                    case XFELoadCartridgeResultType.DoorOpen:
                                        _Request = ClientAttentionRequest.TrayDoorOpenDuringRun;
                                        break;
                                    case XFELoadCartridgeResultType.KeyTargetNotFound:
                                        _Request = ClientAttentionRequest.KeyTargetNoTFound;
                                        break;
                                    case XFELoadCartridgeResultType.NotConnected:
                                        _Request = ClientAttentionRequest.ClientDsconnected;
                                        break;
                                    case XFELoadCartridgeResultType.OffsetError:
                                        _Request = ClientAttentionRequest.OffsetError;
                                        break;
                                    case XFELoadCartridgeResultType.BarcodeAlreadyUsed:
                                        _Request = ClientAttentionRequest.BarcodeAlreadyUsed;
                                        break;
                                    case XFELoadCartridgeResultType.ToManyCartridgesOnTray:
                                        _Request = ClientAttentionRequest.ToManyCartridgesOnTray;
                                        break;
                                    case XFELoadCartridgeResultType.UnknownCartridgeOnTray:
                                        _Request = ClientAttentionRequest.UnknownCartridgeOnTray;
                                        break;
                                    case XFELoadCartridgeResultType.CartridgeAlreadyLoaded:
                                        _Request = ClientAttentionRequest.CartridgePresent;
                                        break;
                                    case XFELoadCartridgeResultType.CartridgeNotDetectedAtPosition:
                                        _Request = ClientAttentionRequest.CartridgeNotDetected;
                                        break;
                                }

                                // Under the test service, retries are disabled so the loop ends
                                // after the first failure.
                                if (TestServiceProvider != null && TestServiceProvider.RunningTests)
                                {
                                    ActionCanBeRetried = false;
                                }

                                if (_Request != ClientAttentionRequest.None)
                                {
                                    // An abort already requested means there is no point retrying,
                                    // and no error is displayed.
                                    if (EndCurrentAction)
                                    {
                                        /* doesn't need to be retried */
                                        ActionCanBeRetried = false;
                                    }

                                    if (!EndCurrentAction)
                                    {
                                        // LastMoveResult is set by the move steps inside
                                        // LoadCartridge. If a motor move failed, the move
                                        // description and the MoveError request are shown instead
                                        // of the mapped load request.
                                        if (LastMoveResult != XFEMoveResultType.Success)
                                        {
                                            RequestDisplayError("Load Cartridge Failure",
                                                XFEMoveResult.XFEMoveResultDescription(LastMoveResult),
                                                ClientAttentionRequest.MoveError, LEDColor.Red);
                                        }
                                        else
                                        {
                                            // Shows the description of the load result together
                                            // with the request chosen by the switch above.
                                            RequestDisplayError("Load Cartridge Failure",
                                                XFELoadCartridgeResult.XFELoadCartridgeResultDescription(stripResult),
                                                _Request, LEDColor.Red);
                                        }

                                        // EndCurrentAction is read again after the error display,
                                        // so an abort set during it also stops further retries.
                                        if (EndCurrentAction)
                                        {
                                            ActionCanBeRetried = false;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                loadDone = true;
                                break;
                            }
                        }
                        else
                        {
                            loadDone = true;
                            break;
                        }

                        // When no retry is allowed, the action is ended and the loop exits with
                        // loadDone true. No exception follows, and PlateOnTray is still set below.
                        if (!ActionCanBeRetried)
                        {
                            _endAction = true;
                            EndAction(false, 255);
                            loadDone = true;
                            break;
                        }

                        // need to strip cartridge before we can do another preload...
                        if (CartridgeWasLoaded)
                        {
                            // A cartridge engaged by the failed load must be stripped before
                            // another preload. The result decides whether the next pass calls
                            // LoadCartridge; CallEndAction is false so the action is not closed as
                            // a success here.
                            stripCartridgeResult = StripCartridge(false, false);
                        }

                        // When a barcode has been requested and none is entered yet, the user is
                        // prompted. If BarcodeFromUser is filled, the next pass skips the preload.
                        if (AskForBarcode)
                        {
                            if (BarcodeFromUser.Length <= 0)
                            {
                                WaitForUserAction("Asking For plate barcode", true, ClientAttentionRequest.AskForBarcode,
                                    "Please input a cartridge barcode");
                                if (EndCurrentAction)
                                {
                                    // Cancelling the barcode prompt leaves loadDone false, which
                                    // raises LoadPlateFailure right after the loop.
                                    break;
                                }
                            }
                        }
                    }

                // Reached only through the barcode-prompt cancel. The exception is handled by the
                // catch below, which prompts the user and ends the action.
                if (!loadDone)
                {
                    ControllerCommunication.PublishError(
                        "ControllerBase.ExecuteLoadCartridge; End operation was asked");
                    throw new XFEApplicationException("Load Cartridge Failure",
                        XFEApplicationExceptionType.LoadPlateFailure);
                }

                // Set on every loop exit that had loadDone true, including exits after a failure
                // that was not reported or not retried.
                PlateOnTray = true;
            }
            catch (Exception ex)
            {
                // The inner exception is appended as text; when it is null, nothing extra is
                // added.
                String MyError = "XFeControllerBase.LoadCart; Exception Caught. Ending Assay " + ex.Message +
                                 ex.InnerException;
                ControllerCommunication.PublishError(MyError);
                XFEApplicationException appException = ex as XFEApplicationException;
                // A user abort was asked for by the user, so it gets no ControllerException
                // prompt. Any other exception does.
                if (appException == null ||
                    appException.XFEApplicationExceptionType != XFEApplicationExceptionType.UserAbort)
                {
                    WaitForUserAction(MyError, false, ClientAttentionRequest.ControllerException, "");
                }

                // Every exceptional path ends the action as failed with the same code, and
                // PlateOnTray is left unchanged.
                EndAction(false, 5);
            }
        }

        /// <summary>
        /// Loads one cartridge onto the module and stores the outcome in _lastCartridgeResult
        /// instead of returning it. The steps are: barcode position, already-loaded check, tray
        /// check, barcode read, fork arm engage, Z home, detection, and an optional move to the
        /// eject position. Each failed step ends the action with its own numeric code and returns
        /// early. BarcodeImage names an image file to capture when no barcode is read.
        /// FailOnBarcode makes a plain barcode read failure fatal.
        /// </summary>
        public virtual void LoadCartridge(bool EjectSupportPlate = true, bool ReadBarcode = true,
            bool HomeAtEnd = true, bool ReadCalibrationTargets = true, string BarcodeImage = "",
            bool FailOnBarcode = true)
        {
            TraceHelper.WriteInfo("LoadCartridge; Load Cartridge was called {0} {1} {2} {3}", EjectSupportPlate,
                ReadBarcode, HomeAtEnd, ReadCalibrationTargets);

            // Cleared on entry, so a barcode request can only come from this call's own steps.
            AskForBarcode = false;

            EventWaitHandle ewhResetEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

            // Returns before StartAction, so a disconnected instrument records NotConnected
            // without any EndAction call.
            if (!ControllerCommunication.Connected)
            {
                _lastCartridgeResult = XFELoadCartridgeResultType.NotConnected;
                return;
            }


            /****************************************
            * try to execute the instruction
            * *************************************/
            try
            {
                const string action = "LoadCartridge";

                // Drives the progress display for this action through the monitoring and LCD
                // objects.
                ActionEngine MyAction = new ActionEngine(action, ControllerMonitoring, ControllerLCD);

                // The first move goes to the barcode read position. Its result is copied into
                // LastMoveResult so that ExecuteLoadCartridge can show the move description if the
                // load fails.
                MoveInfo minfo = new MoveInfo(MotorAxis.XMotor, MotorPosition.BarcodeReadPosition, false, false, false);
                XFEMoveResultType moveResult = PerformeMove(minfo);
                LastMoveResult = moveResult;
                if (moveResult != XFEMoveResultType.Success)
                {
                    EndAction(false, 197);
                    RequestDisplayError("Load Plate Failure", XFEMoveResult.XFEMoveResultDescription(moveResult),
                        ClientAttentionRequest.MoveError, LEDColor.Red);
                    {
                        _lastCartridgeResult = XFELoadCartridgeResultType.MoveError;
                        return;
                    }
                }


                // Finding a cartridge already at the module means nothing is loaded.
                // _cartridgeWasLoaded is set so the caller strips it before retrying, and the
                // CartridgeAlreadyLoaded result is shown as CartridgePresent.
                if (DetectCartridge("O2", 0, 0, true, 5000, 120.0))
                {
                    _cartridgeWasLoaded = true;
                    _lastCartridgeResult = XFELoadCartridgeResultType.CartridgeAlreadyLoaded;
                    return;
                }


                // The action is started only after the pre-checks pass, so the early returns above
                // never start it.
                StartAction(action);

                MyAction.StartActionProgressMode("Load Cartridge", -1);


                /********************************************
                * Check tray content
                * *****************************************/

                XFEMoveResultType moveToTrayResult = CheckTrayContent();
                // A failed tray check is also stored in LastMoveResult, so the caller shows it as
                // a move error.
                LastMoveResult = moveToTrayResult;
                if (moveToTrayResult != XFEMoveResultType.Success)
                {
                    EndAction(false, 97);
                    RequestDisplayError("Load Plate Failure", XFEMoveResult.XFEMoveResultDescription(moveToTrayResult),
                        ClientAttentionRequest.MoveError, LEDColor.Red);

                    _lastCartridgeResult = XFELoadCartridgeResultType.MoveError;
                    return;
                }

                // The read result is sorted into three cases. BarcodeReadFailed stops the load
                // only when FailOnBarcode is set. CartridgeNotSeated always stops it. Any other
                // non-Success value stops it. A BarcodeReadFailed with FailOnBarcode false carries
                // on to the plate barcode read.
                if (ReadBarcode)
                {
                    XFELoadCartridgeResultType readResult = ReadCartridgeBarcode(ReadCalibrationTargets,
                        RunningProtocolList);

                    // An image is captured only when no cartridge barcode was read and a file name
                    // was given.
                    if ((ControllerBarcode.CurrentCartridgeBarcode.Length == 0) && (BarcodeImage.Length > 0))
                    {
                        TraceHelper.WriteError("LoadCartridge; NO BARCODE - IMAGE CAPTURED at X = ",
                            ControllerMotor.XMotorPositionValue.ToString());
                        ControllerBarcode.SnapBarcodeImage(BarcodeImage);
                    }

                    if ((readResult == XFELoadCartridgeResultType.BarcodeReadFailed) && FailOnBarcode)
                    {
                        EndAction(false, 98);

                        _lastCartridgeResult = readResult;
                        return;
                    }
                    else if (readResult == XFELoadCartridgeResultType.CartridgeNotSeated)
                    {
                        EndAction(false, 276);
                        // This branch stores its result through the LastLoadCartridgeResult
                        // property, while every other branch writes _lastCartridgeResult.
                        LastLoadCartridgeResult = readResult;
                        return;
                    }
                    else if ((readResult != XFELoadCartridgeResultType.Success) &&
                             (readResult != XFELoadCartridgeResultType.BarcodeReadFailed))
                    {
                        EndAction(false, 98);
                        _lastCartridgeResult = readResult;
                        return;
                    }


                    // The plate barcode is read whenever the cartridge read was accepted,
                    // including a tolerated BarcodeReadFailed.
                    ReadPlateBarcode();
                }


                /********************************************************
                * First move will check any trasparent block
                * *****************************************************/
                ControllerMotor.XMotorPosition = MotorPosition.XHomePosition;
                // MonitorInstrument returns true on an instrument error or a user stop. Each check
                // here maps to InstrumentError, with a distinct EndAction code per step.
                if (MonitorInstrument())
                {
                    EndAction(false, 40);
                    _lastCartridgeResult = XFELoadCartridgeResultType.InstrumentError;
                    return;
                }

                /******************************************************
                * Move under the module and engage the fork arm
                * ***************************************************/

                ControllerMotor.XMotorPosition = MotorPosition.XFeLoadPosition;
                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("XFeControllerBase.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 45);
                    _lastCartridgeResult = XFELoadCartridgeResultType.InstrumentError;
                    return;
                }

                // Lowering Z to the engaged position picks up the cartridge. _cartridgeWasLoaded
                // is set right after, so any later failure makes the caller strip before retrying.
                ControllerMotor.ZMotorPosition = MotorPosition.ForkArmEngaged;

                // if there is an error or if the user stopped the move we want to stop the flow
                _cartridgeWasLoaded = true;
                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("XFeControllerBase.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 47);
                    _lastCartridgeResult = XFELoadCartridgeResultType.InstrumentError;
                    return;
                }



                // HomeAxis returns true on failure, which is reported as MoveError rather than
                // InstrumentError.
                if (ControllerMotor.HomeAxis(MotorAxis.ZMotor))
                {
                    ControllerCommunication.PublishError("XFeControllerBase.LoadCartridge; Home Z Error.");
                    EndAction(false, 49);
                    _lastCartridgeResult = XFELoadCartridgeResultType.MoveError;
                    return;
                }
                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("XFeControllerBase.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 40);
                    _lastCartridgeResult = XFELoadCartridgeResultType.InstrumentError;
                    return;
                }


                // Stores the detection result in CartridgeDetected, which is also what
                // ExecuteLoadCartridge checks at the top of its next pass.
                CartridgeDetected = DetectCartridge("O2", 0, 0, false, 5000, 120.0);

                // The X axis goes home and back to the load position, and Z moves to the load
                // position, before the detection result is acted on. So the mechanics are
                // repositioned even when the load then fails.
                ControllerMotor.XMotorPosition = MotorPosition.XHomePosition;
                ControllerMotor.XMotorPosition = MotorPosition.XFeLoadPosition;
                ControllerMotor.ZMotorPosition = MotorPosition.XFeLoadPosition;

                // Missing detection only fails the load when _useCartridgeDetection is enabled;
                // otherwise a missing cartridge is not caught here.
                if (_useCartridgeDetection && !_cartridgeDetected)
                {
                    ControllerCommunication.PublishError("XFeControllerBase.LoadCartridge; No Cartridge Detected.");
                    EndAction(false, 50);
                    _lastCartridgeResult = XFELoadCartridgeResultType.CartridgeNotDetectedAtPosition;
                    return;
                }

                // if there is an error or if the user stopped the move we want to stop the flow
                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("XFeControllerBase.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 51);
                    _lastCartridgeResult = XFELoadCartridgeResultType.InstrumentError;
                    return;
                }


                /******************************************************
                * Move tray to the eject position
                * ***************************************************/
                if (EjectSupportPlate)
                {
                    // With EjectSupportPlate, the tray moves out to the eject position. An abort
                    // request or a failed move both end the load as MoveError.
                    MoveInfo minfoEJ = new MoveInfo(MotorAxis.XMotor, MotorPosition.Eject, false, false, false);
                    XFEMoveResultType ejectMoveResult = PerformeMove(minfoEJ);
                    if (EndCurrentAction || (ejectMoveResult != XFEMoveResultType.Success))
                    {
                        ControllerCommunication.PublishError("XFeControllerBase.LoadCartridge; Eject Aborted.");
                        EndAction(false, 52);
                        _lastCartridgeResult = XFELoadCartridgeResultType.MoveError;
                        return;
                    }
                }

                // if there is an error or if the user stopped the move we want to stop the flow
                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("XFeControllerBase.LoadCartridge; MonitorInstrument returned TRUE.");
                    EndAction(false, 52);
                    // The final monitor check records Unknown, which ExecuteLoadCartridge reports
                    // as a generic load error.
                    _lastCartridgeResult = XFELoadCartridgeResultType.Unknown;
                    return;
                }
            }
            catch (Exception ex)
            {
                String MyError = "XFeControllerBase.LoadCartridge; Exception Caught. Ending Assay " + ex.Message +
                                 ex.InnerException;
                ControllerCommunication.PublishError(MyError);
                EndAction(false, 53);
                // Only a MoveError application exception keeps its meaning. Every other exception,
                // of any type, is recorded as NotConnected.
                XFEApplicationException appException = ex as XFEApplicationException;
                if (appException != null && appException.XFEApplicationExceptionType ==
                    XFEApplicationExceptionType.MoveError)
                {
                    _lastCartridgeResult = XFELoadCartridgeResultType.MoveError;
                }
                else
                {
                    _lastCartridgeResult = XFELoadCartridgeResultType.NotConnected;
                }

                WaitForUserAction(MyError, false, ClientAttentionRequest.ControllerException, "");
                return;
            }


            // Reached only when every step above succeeded; this is the single place that records
            // Success.
            EndAction(true);
            _lastCartridgeResult = XFELoadCartridgeResultType.Success;
        }

        /// <summary>
        /// Unloads a cartridge for a direct request and, optionally, ejects the tray so the user
        /// can remove it. It resets the abort and force-stop flags, makes sure a utility plate is
        /// on the tray (asking for one if needed), and calls StripCartridge. It then shows a mapped
        /// error, or loops on the eject move until the tray actually reaches the eject position.
        /// PlateOnTray is cleared only on the success path.
        /// </summary>
        public virtual void ExecuteStripCartridge(object Data)
        {
            StripCartridgeInfo data = (StripCartridgeInfo)Data;
            // Clearing both flags lets this flow run even right after an aborted action.
            EndCurrentAction = false;
            ControllerMotor.ForceStop = false;
            TraceHelper.WriteInfo("ExecuteStripCartridge; ExecuteStripCartridge was called");

            try
            {
                XFEStripCartridgeResultType stripCartridgeResult = XFEStripCartridgeResultType.Success;

                // A failed tray check forces the utility plate request, whatever the caller asked
                // for.
                if (CheckTrayContent() != XFEMoveResultType.Success)
                {
                    data.AskForUtilityPlate = true;
                }

                if (data.AskForUtilityPlate)
                {
                    // The user is asked to place a utility plate. Any result other than Success
                    // homes X and ends the action.
                    LastLoadPlateResult = PreLoadPlateOperation(
                        "Please put a utility plate on the thermal tray.", ClientAttentionRequest.UtilityPlateRequest);
                }
                else
                {
                    LastLoadPlateResult = XFELoadPlateResultType.Success;
                }


                if (LastLoadPlateResult != XFELoadPlateResultType.Success)
                {
                    ControllerMotor.XMotorPosition = MotorPosition.XHomePosition;
                    EndAction(false, 108);
                    return;
                }


                // The tray is checked again after the plate request. Still failing homes X, ends
                // the action and shows UnloadCartridgeUtilityPlateMissing.
                XFEMoveResultType moveToTrayResult = CheckTrayContent();
                if (moveToTrayResult != XFEMoveResultType.Success)
                {
                    ControllerMotor.XMotorPosition = MotorPosition.XHomePosition;
                    EndAction(false, 108);

                    RequestDisplayError("Unload Cartridge Failure",
                        XFEMoveResult.XFEMoveResultDescription(moveToTrayResult),
                        ClientAttentionRequest.UnloadCartridgeUtilityPlateMissing, LEDColor.Red);
                    return;
                }


                // CallEndAction is false, so StripCartridge does not close the action on success;
                // this method calls EndAction itself at the end.
                stripCartridgeResult = StripCartridge(data.EjectPlate, false);

                // With ReportErrors set, a mapped error is shown only if NeedUser is also set.
                // Results without a case, such as MoveError or Unknown, leave ourRequest at None
                // and show nothing. Both branches end the action with the same code.
                if (stripCartridgeResult != XFEStripCartridgeResultType.Success && data.ReportErrors)
                {
                    // here we assume that it is a direct call and not from the protocol

                    if (data.NeedUser)
                    {
                        ClientAttentionRequest ourRequest = ClientAttentionRequest.None;

                        String message = XFEStripCartridgeResult.XFEStripCartridgeResultDescription(stripCartridgeResult);

                        switch (stripCartridgeResult)
                        {
                            case XFEStripCartridgeResultType.CartridgeDettectedAfterUnload:
                                ourRequest = ClientAttentionRequest.CartridgeDetectedDuringStrip;
                                break;
                            case XFEStripCartridgeResultType.CartridgeNotRemoved:
                                ourRequest = ClientAttentionRequest.CartridgeNotRemovedFromTray;
                                break;
                            case XFEStripCartridgeResultType.UtilityPlateMissing:
                                ourRequest = ClientAttentionRequest.UnloadCartridgeUtilityPlateMissing;
                                break;
                            case XFEStripCartridgeResultType.DoorOpen:
                                ourRequest = ClientAttentionRequest.DoorNotClosing;
                                break;
                            case XFEStripCartridgeResultType.FailToStrip:
                                ourRequest = ClientAttentionRequest.LoadCartridgeGenericError;
                                break;
                            case XFEStripCartridgeResultType.HomeError:
                                ourRequest = ClientAttentionRequest.HomeError;
                                break;
                            case XFEStripCartridgeResultType.NotConnected:
                                ourRequest = ClientAttentionRequest.ClientDsconnected;
                                break;
                        }

                        if (ourRequest != ClientAttentionRequest.None)
                        {
                            RequestDisplayError("Unload Cartridge Failure", message, ourRequest, LEDColor.Red);
                        }
                    }

                    EndAction(false, 100);
                    return;
                }

                // Without ReportErrors, a failed strip ends the action silently.
                if (stripCartridgeResult != XFEStripCartridgeResultType.Success && !data.ReportErrors)
                {
                    EndAction(false, 100);
                    return;
                }


                if (data.EjectPlate)
                {
                    // Each pass moves X to the eject position and waits for the user. The loop
                    // repeats until XMotorPosition reads Eject after the wait, so a tray moved
                    // during the wait is sent back out.
                    do
                    {
                        
                        MoveInfo minfo = new MoveInfo(MotorAxis.XMotor,
                            MotorPosition.Eject, false, false, false);
                        XFEMoveResultType moveResult = PerformeMove(minfo);

                        // An abort or a failed move ends the action at once and leaves PlateOnTray
                        // unchanged.
                        if (EndCurrentAction || (moveResult != XFEMoveResultType.Success))
                        {
                            EndAction(false, 101);
                            return;
                        }

                        // loop is the user wants it.
                        // need for utility, but not necessary for other protocol
                        WaitForUserAction(data.Message, false, data.Request, "");
                    } while (ControllerMotor.XMotorPosition != MotorPosition.Eject);


                    // The flags are cleared after the user interaction. EndCurrentAction can then
                    // only be set again by the tray check or the homing move below.
                    ControllerMotor.ForceStop = false;
                    EndCurrentAction = false;


                    // The extra tray check runs only for the XFe96 descriptor when running from
                    // the utility.
                    if (RunningFromUtility && (Descriptor == InstrumentDescriptor.XFe96))
                    {
                        CheckTrayContent(true);
                    }

                    ControllerMotor.XMotorPosition = MotorPosition.XHomePosition;

                    // Catches an abort raised during the tray check or the homing move after the
                    // flags were cleared.
                    if (EndCurrentAction)
                    {
                        EndAction(false, 102);
                        return;
                    }

                    if (data.DoHomeIfAbort)
                    {
                        // With DoHomeIfAbort, X is homed again only while
                        // ControllerMonitoring.DoorStatus is true.
                        if (ControllerMonitoring.DoorStatus)
                        {
                            ControllerMotor.XMotorPosition = MotorPosition.XHomePosition;
                        }
                    }
                }

                // Without EjectPlate, a successful strip comes straight here and the action is
                // ended as a success.
                EndAction(true);
                PlateOnTray = false;
            }
            catch (Exception ex)
            {
                String MyError = "XFeControllerBase.StripCart; Exception Caught. Ending Assay " + ex.Message +
                                 ex.InnerException;
                ControllerCommunication.PublishError(MyError);
                EndAction(false, 5);
                WaitForUserAction(MyError, false, ClientAttentionRequest.ControllerException, "");
            }
        }

        /// <summary>
        /// Unloads the cartridge from the module and both returns the outcome and stores it in
        /// LastStripCartridgeResult. The sequence is: X to the load position, Z home, Z to the
        /// engaged position, gripper released, a pause, Z homed. Then X moves under the sensor to
        /// confirm the cartridge is gone, the recorded gripper offset is cleared, and the tray
        /// optionally ejects. Failures always call EndAction. Success calls it only when
        /// CallEndAction is true, so callers inside a larger action can pass false.
        /// </summary>
        public virtual XFEStripCartridgeResultType StripCartridge(bool EjectCartridge = true, bool CallEndAction = true)
        {
            TraceHelper.WriteInfo("StripCartridge; StripCartridge was called");

            // Unlike LoadCartridge, the disconnected case here does call EndAction, even though no
            // action has been started yet.
            if (!ControllerCommunication.Connected)
            {
                EndAction(false, 1);
                LastStripCartridgeResult = XFEStripCartridgeResultType.NotConnected;
                return LastStripCartridgeResult;
            }

            /****************************************
             * try to execute the instruction
             * *************************************/
            try
            {
                // The handle is local and created unsignaled, so nothing else can set it. The
                // WaitOne(1000) after the gripper release is therefore always a fixed 1000 ms
                // pause.
                EventWaitHandle ewhResetEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

                StartAction("StripCartridge");

                ActionEngine MyAction = new ActionEngine("StripCartridge", ControllerMonitoring, ControllerLCD);

                MyAction.StartActionProgressMode("Unload Cartridge", -1);


                ControllerMotor.XMotorPosition = MotorPosition.XFeLoadPosition;


                /***********************************************************
                * Monitor existance of transparent objets above module
                * ********************************************************/
                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("XFeControllerBase.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, 60);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.MoveError;
                    return LastStripCartridgeResult;
                }


                /***********************************************************
                * move up to the load pos in z ifmodule is under fork arm 
                * ********************************************************/
                ControllerMotor.ZMotorPosition = MotorPosition.HomePosition;

                // if the user wants to stop the move we want to stop the flow
                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("XFeControllerBase.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, 61);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.MoveError;
                    return LastStripCartridgeResult;
                }

                ControllerMotor.ZMotorPosition = MotorPosition.ForkArmEngaged;

                // if the user wants to stop the move we want to stop the flow
                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("XFeControllerBase.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, 61);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.MoveError;
                    return LastStripCartridgeResult;
                }


                // Releasing the gripper while the fork arm is engaged is what leaves the cartridge
                // behind. The pause that follows gives the release time before Z is homed.
                ControllerMonitoring.GripperStatus = false;
                ewhResetEvent.Reset();
                ewhResetEvent.WaitOne(1000);


                /**********************************************
                * home the z
                * *******************************************/
                if (ControllerMotor.HomeAxis(MotorAxis.ZMotor) == true)
                {
                    ControllerCommunication.PublishError("XFeControllerBase.StripCartridge; Home error.");
                    EndAction(false, 3);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.HomeError;
                    return LastStripCartridgeResult;
                }

                /**********************************************
                * move under the home sensor
                * *******************************************/
                ControllerMotor.XMotorPosition = MotorPosition.BarcodeReadPosition;



                if (MonitorInstrument())
                {
                    ControllerCommunication.PublishError("XFeControllerBase.StripCartridge; MonitorInstrument returned true.");
                    EndAction(false, 3);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.MoveError;
                    return LastStripCartridgeResult;
                }


                // Detection runs at the barcode read position after homing. A cartridge still seen
                // there means the strip did not take, and the result is
                // CartridgeDettectedAfterUnload.
                CartridgeDetected = DetectCartridge("O2", 0, 0, false, 5000, 120.0);

                if (CartridgeDetected)
                {
                    ControllerCommunication.PublishError(
                        "XFeControllerBase.StripCartridge; a cartridge is still detected.");
                    EndAction(false, 99);
                    LastStripCartridgeResult = XFEStripCartridgeResultType.CartridgeDettectedAfterUnload;
                    return LastStripCartridgeResult;
                }

                // Clear any prior recoded gripper offset
                ControllerMotor.CurrentCartridgeOffset = 0;

                if (EjectCartridge)
                {
                    /***********************************************
                     * move the loaded module to the eject position
                     * ********************************************/
                    MoveInfo minfo = new MoveInfo(MotorAxis.XMotor, MotorPosition.Eject, false, false, false);
                    XFEMoveResultType moveResult = PerformeMove(minfo);
                    // The ejecting move is abandoned on an abort request as well as on a failed
                    // move.
                    if (EndCurrentAction || moveResult != XFEMoveResultType.Success)
                    {
                        EndAction(false, 64);
                        ControllerCommunication.PublishError(
                            "XFeControllerBase.StripCartridge; MonitorInstrument returned true.");
                        LastStripCartridgeResult = XFEStripCartridgeResultType.MoveError;
                        return LastStripCartridgeResult;
                    }
                }

                // if the user wants to stop the move we want to stop the flow
                if (MonitorInstrument())
                {
                    EndAction(false, 64);
                    ControllerCommunication.PublishError(
                        "XFeControllerBase.StripCartridge; MonitorInstrument returned true.");
                    LastStripCartridgeResult = XFEStripCartridgeResultType.MoveError;
                    return LastStripCartridgeResult;
                }
            }

            /***********************************
             * trap exception
             * ********************************/
            catch (Exception ex)
            {
                String MyError = "XFeControllerBase.StripCartridge; Exception Caught. Ending Assay " + ex.Message +
                                 ex.InnerException;
                ControllerCommunication.PublishError(MyError);
                EndAction(false, 4);
                // Any exception is recorded as Unknown after ending the action. The user is then
                // shown the error with a ControllerException request.
                LastStripCartridgeResult = XFEStripCartridgeResultType.Unknown;
                WaitForUserAction(MyError, false, ClientAttentionRequest.ControllerException, "");
                return LastStripCartridgeResult;
            }

            // With CallEndAction false, the action stays open on success for the caller to end.
            if (CallEndAction)
            {
                EndAction(true);
            }
            LastStripCartridgeResult = XFEStripCartridgeResultType.Success;
            return LastStripCartridgeResult;
        }

        /// <summary>
        /// Resets the calibration and writes fixed starting LED values for O2 and pH into the
        /// configuration. SaveCalibrationSettings is called after those assignments so that they
        /// are included in what it saves.
        /// </summary>
        public void ClearCalibration()
        {
            Calibration.Reset();
            InstrumentConfigurationData.Calibration.O2StartLEDValue = 1000;
            InstrumentConfigurationData.Calibration.pHStartLEDValue = 8000;
            InstrumentType.SaveCalibrationSettings();
        }

        #endregion

    }
}
