/*
 * Runs the instrument's cartridge unload sequence and its home check, reporting each as a protocol
 * step to the client. Both methods open a step with doControllerNextProtocolItem and close it with
 * doControllerProtocolItemCompleted, with a failure message when something goes wrong. Unloading
 * moves the tray out, waits on user prompts until the cartridge is gone, strips the cartridge,
 * then optionally returns the tray in. Homing only checks the Z and X motor statuses and throws
 * when either is not OK. Shared controller fields such as _cartridgeOnTray, _cartridgeWasLoaded
 * and _abortAvailable carry state between these steps and the rest of the controller.
 */
using System;
using System.Runtime.CompilerServices;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Diagnostics;

namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    {
        /// <summary>
        /// The three flags choose the optional steps: a utility-plate prompt first, the
        /// completed-plate eject prompts, and the final move back in. Any exception thrown here
        /// leaves _abortAvailable false, because it is only reset at the very end.
        /// </summary>
        public virtual void RunUnloadCartridge(bool AskForUtilityPlate = false, bool AskIfReady = true, bool GoInAfterEject = true)
        {
            TraceHelper.WriteInfo("RunUnloadCartridge; RunUnloadCartridge was called");

            // Abort is disabled for the whole unload, so an early return or throw below leaves it
            // disabled.
            _abortAvailable = false;

            System.DateTime currentTime = System.DateTime.Now;

            // Current Time minus Protocol Start Time = Elapsed Time
            System.TimeSpan elapsedTime = currentTime - _protocolStartTime;

            // We need all the parameters here to properly rebuild a Controller Protocol Status item
            CControllerProtocolItemStatus protocolStatusItem = new CControllerProtocolItemStatus(ProtocolSubInstruction.UnloadCartridge, elapsedTime, currentTime, 0, "Unload Cartridge", 0, "");

            // The elapsed time is measured from _protocolStartTime, so the reported step time is
            // relative to the running protocol.
            doControllerNextProtocolItem(protocolStatusItem);

            // The utility-plate prompt is only shown when the caller asks for it and a cartridge
            // is known to be loaded.
            if (AskForUtilityPlate && CartridgeWasLoaded)
            {
                // new method to move both assays [don't change this method]
                MoveInfo mInfo = new MoveInfo(MotorAxis.X, MotorPosition.Out, false, false, true);

                // The tray move and prompt repeat until the tracked X position reads Out. They
                // also stop if the X motor reports anything other than OK or MovingTrue. For
                // example, an X status of OK with the position still not Out repeats the move and
                // the prompt.
                while (true)
                {
                    this.ExecuteMoveTray(mInfo);

                    // This request must be sent in any situation but in simulation mode
                    WaitForUserAction("Please put Utility plate on the tray.", false, ClientAttentionRequest.LoadUtilityPlate);

#pragma warning disable S127 // "for" loop stop conditions should be invariant
                    if (_controllerMotor.XMotorPosition == MotorPosition.Out)
                        break;
#pragma warning restore S127 // "for" loop stop conditions should be invariant

                    MotorStatus motorStatus = _controllerMotor.GetMotorStatus(MotorAxis.X);
                    if (motorStatus != MotorStatus.OK && motorStatus != MotorStatus.MovingTrue)
                        break;
                }
#pragma warning restore S127
            }

            // default indicator to return value for Strip Cartridge
            bool successed = true;


            // Stripping runs only when a cartridge was loaded. Otherwise successed stays true and
            // the method goes straight to the optional move in.
            if (_cartridgeWasLoaded)
            {
                // The user is asked to remove the cartridge until a barcode read returns an empty
                // string or simulation mode is on. Only then is _cartridgeOnTray cleared.
                while (_cartridgeOnTray == true)
                {
                    MoveInfo mInfo = new MoveInfo(MotorAxis.X, MotorPosition.Out, false, false, false);
                    XFEMoveResultType moveResult = this.PerformeMove(mInfo);
                    // An end request or a failed move reports the step as Interrupt and ends the
                    // action. It then returns without completing UnloadCartridge and without
                    // restoring _abortAvailable.
                    if (this.EndCurrentAction || moveResult != XFEMoveResultType.MOVE_OK)
                    {
                        ControllerCommunication.PublishError("ControllerBase.Interrupt; cancel requested.");

                        doControllerProtocolItemCompleted(ProtocolSubInstruction.Interrupt, "Command Aborted");
                        this.EndAction(false, 280);

                        return;
                    }

                    WaitForUserAction("Please Remove the cartridge and leave de plate in the tray.", false, ClientAttentionRequest.RemoveCartridge);

                    // Only the tracked position is set to Eject here; this line issues no move.
                    _controllerMotor.XMotorPosition = MotorPosition.Eject;

                    // Check for simulation
                    ControllerBarcode.ReadCartridgeBarcode(false);
                    _ = ControllerBarcode.SimulationMode;

                    if (ControllerBarcode.ReadCartridgeBarcode(false).Length == 0 || SimulationMode)
                    {
                        _cartridgeOnTray = false;
                    }
                }

                // The backup path for stripping is used only when no protocol is running.
                var useBackup = true;
                if (RunningProtocol)
                    useBackup = false;

                // Any result other than STRIP_OK marks the unload as failed. A failed unload skips
                // both the completed-plate eject prompts and the final move in.
                XFEStripCartridgeResultType stripCartridgeResult = this.StripCartridge(useBackup);
                if (stripCartridgeResult != XFEStripCartridgeResultType.STRIP_OK)
                {
                    successed = false;
                    ClientAttentionRequest attentionRequest = ClientAttentionRequest.RemoveCartridge;

                    string strippingErrorMessage = XFEStripCartridgeResult.XFEStripCartridgeResultDescription(stripCartridgeResult);

                    // Each known stripping failure maps to its own client attention request. Any
                    // other failure keeps RemoveCartridge, which the check below uses to mean "no
                    // specific error to show".
                    switch (stripCartridgeResult)
                    {
                        case XFEStripCartridgeResultType.BROKEN_STRIP_PACK:
                            attentionRequest = ClientAttentionRequest.StrippingBrokenPack;
                            break;

                        case XFEStripCartridgeResultType.OTHER_STRIPPING_PROBLEM:
                            attentionRequest = ClientAttentionRequest.StrippingOther;
                            break;

                        case XFEStripCartridgeResultType.STRIP_MOVE_SENSOR_FAILED:
                            attentionRequest = ClientAttentionRequest.MoveSensorYFailure;
                            break;

                        case XFEStripCartridgeResultType.STRIP_Z_START_POSITION_NOT_FOUND:
                            attentionRequest = ClientAttentionRequest.StackLeverSensorFailure;
                            break;

                        case XFEStripCartridgeResultType.STRIP_Y_START_POSITION_NOT_FOUND:
                            attentionRequest = ClientAttentionRequest.ErrorNoMagnet;
                            break;

                        case XFEStripCartridgeResultType.STRIP_HOME_POSITION_NOT_FOUND:
                            attentionRequest = ClientAttentionRequest.StripHomePositionFailure;
                            break;
                    }

                    // Only the mapped failures raise a displayed error. Unmapped failures fail
                    // silently apart from successed being false.
                    if (attentionRequest != ClientAttentionRequest.RemoveCartridge)
                        this.RequestDisplayError("Unload Cartridge Failure", strippingErrorMessage, attentionRequest);
                }
            }


            // Added to avoid overriding the stripping alert message
            if (_cartridgeOnTray && successed)
            {
                // The prompt is chosen in order: enzyme-activity assays first, then a loaded cell
                // plate, then the generic completed-plate request.
                if ((CurrentAssay as MIRONO.Client.Domain.Assay.XfeAssay).AssayType == MIRONO.Client.Domain.AssayType.ENZYME_ACTIVITY)
                {
                    WaitForUserAction("Ready to eject cartridge. Press OK when ready.", false, ClientAttentionRequest.PleaseFindActivityCompletedPlate);
                }
                else if (CellPlateLoaded)
                {
                    WaitForUserAction("Ready to eject cartridge. Press OK when ready.", false, ClientAttentionRequest.PleaseFindCellPlateCompletedPlate);
                }
                else
                {
                    WaitForUserAction("Ready to eject cartridge. Press OK when ready.", false, ClientAttentionRequest.PleaseFindCompletedPlate);
                }

                // No need to add PleaseFindUtilityPlate because the user will see the MOTOR_Y_NOT_ZERO message.
                // we're already waiting to the user for this in any situation, no matter what is the loaded plate.

                if (EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase.RunUnloadCartridge; End operation was asked");
                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadCartridge, "Command Aborted");
                    // An end request here completes the step as "Command Aborted" and then throws,
                    // so the tray is not moved out or back in.
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Unload Cartridge Failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.LoadPlateFailure);
                }


                // Any exception from the tray moves or prompts is caught and discarded. The method
                // then continues to the optional move in and the normal completion.
                try
                {
                    // new method to move both assays [don't change this method]
                    MoveInfo mInfo = new MoveInfo(MotorAxis.X, MotorPosition.Out, false, false, true);

                    // This loop repeats like the utility-plate loop above. The prompt depends on
                    // whether a plate was loaded and, if so, on the assay type.
                    while (true)
                    {
                        this.ExecuteMoveTray(mInfo);

                        // Show a different message if there is not any plate under the cartridge
                        if (_plateWasLoaded)
                        {
                            if ((CurrentAssay as MIRONO.Client.Domain.Assay.XfeAssay).AssayType == MIRONO.Client.Domain.AssayType.ENZYME_ACTIVITY)
                            {
                                WaitForUserAction("Please Remove the used activity plate and cartridge from the tray.", false, ClientAttentionRequest.RemoveUsedActivityPlate);
                            }
                            else
                            {
                                WaitForUserAction("Please Remove the used plate and cartridge from the tray.", false, ClientAttentionRequest.RemoveUsedPlate);
                            }
                        }
                        else
                        {
                            WaitForUserAction("Please Remove the utility plate and cartridge from the tray.", false, ClientAttentionRequest.RemoveUtilityPlate);
                        }

#pragma warning disable S127 // "for" loop stop conditions should be invariant
                        // The loop leaves once the tracked X position reads Out, which is the
                        // position this move asks for.
                        if (_controllerMotor.XMotorPosition == MotorPosition.Out)
                            break;
#pragma warning restore S127 // "for" loop stop conditions should be invariant

                        MotorStatus motorStatus = _controllerMotor.GetMotorStatus(MotorAxis.X);
                        if (motorStatus != MotorStatus.OK && motorStatus != MotorStatus.MovingTrue)
                            break;
                    }
#pragma warning restore S127
                }
                catch (System.Exception)
                {
                    //      Get out now
                }
            }


            // The tray goes back in only when requested and stripping did not fail. When no
            // cartridge was loaded, successed stays true and the move still runs.
            if (GoInAfterEject  && successed)
            {
                // new method to move both assays
                MoveInfo mInfo = new MoveInfo(MotorAxis.X, MotorPosition.In, false, false, true);
                this.ExecuteMoveTray(mInfo);
            }

            // With no message argument, the step is reported as completed normally.
            doControllerProtocolItemCompleted(ProtocolSubInstruction.UnloadCartridge);

            // Abort becomes available again only on this path.
            _abortAvailable = true;
        }

        /// <summary>
        /// Homing reads motor statuses and reports the step; in this method it issues no move
        /// commands.
        /// </summary>
        public virtual void RunHomeCommand()
        {
            TraceHelper.WriteInfo("RunHomeCommand; RunHomeCommand was called");

            System.DateTime currentTime = System.DateTime.Now;

            // Current Time minus Protocol Start Time = Elapsed Time
            System.TimeSpan elapsedTime = currentTime - _protocolStartTime;

            // We need all the parameters here to properly rebuild a Controller Protocol Status item
            CControllerProtocolItemStatus protocolStatusItem = new CControllerProtocolItemStatus(ProtocolSubInstruction.HOME, elapsedTime, currentTime, 0, "Home", 0, "");

            doControllerNextProtocolItem(protocolStatusItem);

            // The tracked X position is set to In before any check, so it stays In even when the
            // checks below fail and throw.
            _controllerMotor.XMotorPosition = MotorPosition.In;

            if (EndCurrentAction)
            {
                ControllerCommunication.PublishError("ControllerBase.RunHomeCommand; EndOperation was asked.");
                doControllerProtocolItemCompleted(ProtocolSubInstruction.HOME, "Home Failure");
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Home Failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MoveError);
            }

            // Z is checked before X. Any status other than OK fails, including MovingTrue, which
            // the unload loops accept.
            MotorStatus motorStatus = _controllerMotor.GetMotorStatus(MotorAxis.Z);
            if (motorStatus != MotorStatus.OK)
            {
                this.ControllerCommunication.PublishError("ControllerBase.RunHomeCommand; Z Home Faile {0}.", motorStatus.ToString());
                doControllerProtocolItemCompleted(ProtocolSubInstruction.HOME, "Z Start MOTOR STATUS " + motorStatus.ToString());
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Home Error", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MotorStatus);
            }

            motorStatus = _controllerMotor.GetMotorStatus(MotorAxis.X);
            if (motorStatus != MotorStatus.OK)
            {
                // As with Z, the failure message carries the motor status text, and the step is
                // completed before the exception is thrown.
                doControllerProtocolItemCompleted(ProtocolSubInstruction.HOME, "X Start MOTOR STATUS " + motorStatus.ToString());
                this.ControllerCommunication.PublishError("ControllerBase.RunHomeCommand; X Home Faile {0}.", motorStatus.ToString());
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Home Error", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MotorStatus);
            }

            // This is reached only when both Z and X report OK and no end was requested.
            doControllerProtocolItemCompleted(ProtocolSubInstruction.HOME);
        }
    }
}
