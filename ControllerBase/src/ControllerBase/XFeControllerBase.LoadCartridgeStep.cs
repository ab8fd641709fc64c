/*
 * Runs the operator-guided cartridge loading steps of a protocol on the instrument controller,
 * with one path for cartridge plus calibrant plate and one for cartridge plus cell plate. Each
 * path moves both axes to the intro position and prompts the user until the X axis reports Intro.
 * It then loops: LoadCartridge is called, LastLoadCartridgeResult is read, and each failure is
 * mapped to a ClientAttentionRequest shown to the user. The loop goes round again only while
 * ActionCanBeRetried is set. Cancellation is detected through EndCurrentAction after every move
 * and prompt, and when FromProtocol is true the protocol item is closed before an
 * XFEApplicationException is thrown. Both paths share controller state such as AskForBarcode,
 * BarcodeFromUser, _cartridgeOnTray and ActionCanBeRetried.
 */
using CommonServiceLocator;
using System;
using System.IO;
using MIRONO.Client.Domain;
using Xfe.Instrument.Controller;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure;

using System.Management;

using System.Drawing.Imaging;

namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    {
        /// <summary>
        /// Loads a cartridge with a calibrant plate and returns normally only after a result
        /// counted as OK. Every other outcome throws XFEApplicationException. Most aborts use
        /// LoadCartridgeFailure, a cancelled expiry warning uses UserAbort, and a cancelled reload
        /// prompt uses LoadPlateFailure. getCalibrationTargetFromBarcode is passed through
        /// unchanged to LoadCartridge. FromProtocol decides whether protocol item start and
        /// completion events are raised.
        /// </summary>
        public virtual void RunLoadCartridge(bool getCalibrationTargetFromBarcode = true, bool FromProtocol = true)
        {
            TraceHelper.WriteInfo("RunLoadCartridge; RunLoadCartridge was called");
            DateTime now = DateTime.Now;
            // Elapsed time since the protocol started, reported with the new protocol item so the
            // client can place the step on the run timeline.
            TimeSpan span = now - _protocolStartTime;

            if (FromProtocol)
            {
                // Announces the Load Cartridge sub-instruction as the current protocol item,
                // before any motion or prompt. The abort paths below close this item with "Command
                // Was aborted" and -1.
                CControllerProtocolItemStatus currentItem = new CControllerProtocolItemStatus((short)ProtocolSubInstruction.LoadCartridge, span,
                                                                        now, 0, "Load Cartridge", 0, "");
                doControllerNextProtocolItem(currentItem, true);
            }



            // The calibration-method question is only asked on these two instrument descriptors.
            if (this.Descriptor == InstrumentDescriptor.Plasma_150pt3 || this.Descriptor == InstrumentDescriptor.Plasma_150pt6)
            {


                // The prompt is skipped while RunningTests is set, so automated test runs are not
                // blocked by it.
                if (this.SwitchToXFeCalibrationEngine && !this.RunningTests)
                {
                    this.WaitForUserAction("The Calibration method is not set to the preferred method?", true, ClientAttentionRequest.SwitchingBetweenXfeandTraditionalCalibratios, "", true);





                    // EndCurrentAction is how a Cancel answer from WaitForUserAction reaches this
                    // method. It is checked right after each prompt so that nothing more happens
                    // once the user has cancelled.
                    if (this.EndCurrentAction)
                    {
                        if (FromProtocol)
                        {
                            this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                        }
                        throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                    }
                }
            }



            // This confirmation comes before any motion, so cancelling here leaves the tray where
            // it was.
            this.WaitForUserAction("Are you ready to load the Cartridge and calibrant plate? Press OK when ready or Cancel to terminate the run.", true, ClientAttentionRequest.ReadyToLoadCartridgeandPlates, "", true);

            if (EndCurrentAction)
            {
                this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                if (FromProtocol)
                {
                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                }
                throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
            }
            //
            // Move to intro position before loading the Cartridge.
            //
            MoveInfo info;

            XFEMoveResultType moveResult;

            // Repeats the move to Intro and the load prompt until the X motor reports Intro. If
            // the axis is anywhere else once the user confirms, the move and prompt run again.
            do
            {
                info = new MoveInfo(MotorAxis.BothAxes, MotorPosition.Intro, false, false, false);

                // The second argument is false in every call to PerformeMove in this file. A
                // result other than XFEMoveResult_OK is handled the same way as a cancel.
                moveResult = PerformeMove(info, false);

                if (this.EndCurrentAction || moveResult != XFEMoveResultType.XFEMoveResult_OK)
                {
                    this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                    if (FromProtocol)
                    {
                        this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                    }
                    throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                }
                // The user places the cartridge and calibrant plate only after the tray has
                // reached Intro, so the prompt always follows a successful move.
                this.WaitForUserAction("Please place the the cartridge and a calibrant plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.", true, ClientAttentionRequest.LoadCartridgeAndPlate, "", true);
                //
                // Check for end operation.
                //
                if (this.EndCurrentAction)
                {
                    this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                    if (FromProtocol)
                    {
                        this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                    }
                    throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                }
            } while (this._controllerMotor.XMotorPosition != MotorPosition.Intro);


            // From here the cartridge counts as physically on the tray, even if the barcode read
            // below then fails.
            _cartridgeOnTray = true;

            // Cleared before the retry loop, so a manual barcode prompt is only raised if the flag
            // is set again during an attempt.
            AskForBarcode = false;

            // An empty BarcodeFromUser means no manual barcode has been entered yet. The
            // RunningFromUtility check further down tests its length.
            BarcodeFromUser = "";

            XFELoadCartridgeResultType theResult;

            ClientAttentionRequest attention;

            // Retry loop. It is left in three ways: return after an OK result, a thrown exception
            // on cancel or failed move, or break when the failure cannot be retried, which ends in
            // the display-and-throw code after the loop.
            while (true)
            {
                // A fresh image path is built on each attempt and passed to LoadCartridge. Because
                // the name has minute resolution, two attempts in the same minute get the same
                // path.
                string fileName = CreateBarcodeImageFileName(true);

                // LoadCartridge reports its outcome through LastLoadCartridgeResult and returns
                // nothing to this method. That property is read on the very next line, before
                // anything else can change it.
                LoadCartridge(false, true, true, getCalibrationTargetFromBarcode, fileName,true);



                theResult = LastLoadCartridgeResult;

                // In simulation mode, invalid instrument and invalid cartridge barcode results are
                // both treated as OK, so a simulated run can go on without real barcodes.
                if (theResult == XFELoadCartridgeResultType.XFELoadCartridgeResult_InvalidInstrumentBarcode  || theResult == XFELoadCartridgeResultType.XFELoadCartridgeResult_InvalidCartridgeBarcode)
                {
                    if (this.ControllerCommunication.SimulationMode)
                    {
                        theResult = XFELoadCartridgeResultType.XFELoadCartridgeResult_OK;
                    }
                }
                if (theResult == XFELoadCartridgeResultType.XFELoadCartridgeResult_OK)
                {
                    // The expiry check is skipped when no cartridge barcode was read, that is when
                    // CurrentCartridgeBarcode is empty.
                    if ((this.ControllerBarcode.CurrentCartridgeBarcode.Length > 0) && this.ControllerBarcode.IsCartridgeExpired(null))
                    {
                        // The expiration date is shown both in the message and as the detail
                        // string of the attention request. The user can go on with an expired
                        // cartridge by pressing OK.
                        this.WaitForUserAction("Warning! This cartridge has expired. Expiration date = " + this.ControllerBarcode.GetExpirationDate(null, true).ToShortDateString() + ". Press OK to continue or Cancel to terminate run.", true, ClientAttentionRequest.CartridgeExpired, this.ControllerBarcode.GetExpirationDate(null, true).ToShortDateString(), true);

                        if (this.EndCurrentAction)
                        {
                            this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                            if (FromProtocol)
                            {
                                this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                            }
                            // Unlike the other aborts, cancelling at the expiry warning throws
                            // with type UserAbort, which lets callers tell this case apart.
                            throw new XFEApplicationException("Load Cartridge Failure", XFEApplicationExceptionType.UserAbort);
                        }
                        // When the user accepts an expired cartridge, the expiration date is
                        // written to the audit log as an Error entry, and the load then completes
                        // normally.
                        this.ControllerCommunication.AddEntryToAuditLog(AuditLogEntryType.Error, "Cartridge is expired. Expiration date = " + this.ControllerBarcode.GetExpirationDate(null, true).ToShortDateString());
                    }

                    // Success path: the protocol item is closed with an empty message and the
                    // method returns without moving the tray.
                    if (FromProtocol)
                    {
                        this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "", -1);

                    }
                    return;
                }

            
                // attention starts at the enum's default value, and any result not listed in the
                // switch keeps it. ActionCanBeRetried is only ever set to true here, so for the
                // other cases it keeps whatever value it already had.
                attention = new ClientAttentionRequest();

                switch (theResult)
                {
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_CalibrationDataError:
                        attention = ClientAttentionRequest.CantMergeCalibrationData;
                        break;


                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_FailedToRead1DCartridgeBarcode:
                        attention = ClientAttentionRequest.InvalidBarcode;
                        break;


                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_FailedToRead1DPlateBarcode:
                        attention = ClientAttentionRequest.InvalidPlateBarcode;
                        break;

                    // For ImagerNotEnabled the request comes from GetRequestForMovementError,
                    // called with true here and with false in RunLoadCartridgeAndPlate.
                    case XFELoadCartridgeResultType.XFELoadCartridgeResultImagerNotEnabled:
                        attention = GetRequestForMovementError(true);
                        // In this method, ImagerNotEnabled, ProductIDisNotCartridgeStopTests,
                        // FailToReadCartridgeDetails, CannotReadPlateBarcode, RetryPrompt,
                        // BarcodeLicenseExpired and XFECalibrationDataFileNotFoundManual make the
                        // attempt retryable.
                        ActionCanBeRetried = true;

                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResultImagerNotResponding:
                        attention = ClientAttentionRequest.InvalidInstrumentBarcodeBinUnavailable;
                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_InvalidBarcodeSN:
                        attention = ClientAttentionRequest.DontUnderstand;
                        break;     

                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_BarcodeCorruptData:
                        attention = ClientAttentionRequest.BarcodeDataBlockInvalidParameter;
                        break;     
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_XMotorMisplaced:
                        attention = ClientAttentionRequest.MoveinterruptedbyOperationsOpendoor;

                        break;


                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_ProductIDisNotCartridgeStopTests:
                        attention = ClientAttentionRequest.InvalidBarcodePleaseUseAppropriateCartridge;
                        ActionCanBeRetried = true;

                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_FailToReadCartridgeDetails:
                        attention = ClientAttentionRequest.InvalidBarcodePleaseUseAppropriateCartridge;
                        ActionCanBeRetried = true;

                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_CannotReadPlateBarcode:
                        attention = ClientAttentionRequest.InvalidBarcodePleaseUseAppropriateCartridge;
                        ActionCanBeRetried = true;
                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_InvalidInstrumentBarcode:
                        attention = ClientAttentionRequest.InvalidInstrumentBarcode;

                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_InvalidCartridgeBarcode:
                        attention = ClientAttentionRequest.InvalidCartridgeBarcode;
                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_UnableToReadCartridgeBarcode:
                        attention = ClientAttentionRequest.UnableToReadCartridgeBarcode;
                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResultRetryPrompt:
                        this.ActionCanBeRetried = true;
                        attention = ClientAttentionRequest.SomeofthefieldsarenotreadableRetryordoManualEntry;
                        break;      
                    case XFELoadCartridgeResultType.XFELoadCartridgeResultBarcodeLicenseExpired:
                        attention = ClientAttentionRequest.RescanBarcodenoimagereceived;
                        this.ActionCanBeRetried = true;

                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResultXFECalibrationDataFileNotFoundManual:
                        attention = ClientAttentionRequest.LegacyCalibrationdatafilenotfound;
                        this.ActionCanBeRetried = true;

                        break;                    
                } //switch (theResult)

                // When the failure cannot be retried, the loop is left and the code after it shows
                // the error, closes the protocol item with the error text and throws.
                if (!ActionCanBeRetried)
                {
                    break;
                }

                // Cleared after the switch, so the AskForBarcode branch below only runs if the
                // flag is set true again during the steps in between.
                this.AskForBarcode = false;

                // When an end was already requested, no error is shown. The EndCurrentAction check
                // after this block then aborts.
                if (!this.EndCurrentAction)
                {
                    if (attention != ClientAttentionRequest.AttentionNone)
                    {
                        if (attention == ClientAttentionRequest.InvalidBarcodePleaseReloadtheCartridgewithoutthelidAndretryLoadCartridgeOperation || attention == ClientAttentionRequest.UnabletoDetectCartridgeBarcodeReloadtheCartridgewithoutthelidAndretryLoadCartridgeOperation)
                        {
                            this.ControllerMotor.ZMotorPosition = MotorPosition.Out;
                            if (EndCurrentAction)
                            {
                                this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                                if (FromProtocol)
                                {
                                    this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                                }
                                throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);

                            }
                            info = new MoveInfo(MotorAxis.BothAxes, MotorPosition.Intro, false, false, false);

                            moveResult = PerformeMove(info, false);

                            if (this.EndCurrentAction || moveResult != XFEMoveResultType.XFEMoveResult_OK)
                            {
                                this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                                if (FromProtocol)
                                {
                                    this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                                }
                                throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                            }
                        }

                        // The description text for theResult is shown with an orange LED
                        // indication. This call can itself end in EndCurrentAction being set,
                        // which is checked right after.
                        this.RequestDisplayError("Load Cartridge Failure", 
                            XFELoadCartridgeResult.XFELoadCartridgeResultDescription(theResult), 
                            attention, LEDColor.Orange);

                        if (EndCurrentAction)
                        {
                            this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                            if (FromProtocol)
                            {
                                this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                            }
                            throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);

                        }

                        if (attention == ClientAttentionRequest.InvalidBarcodePleaseReloadtheCartridgewithoutthelidAndretryLoadCartridgeOperation)
                        {
                            continue;
                        }
                        else if (attention == ClientAttentionRequest.UnabletoDetectCartridgeBarcodeReloadtheCartridgewithoutthelidAndretryLoadCartridgeOperation)
                        {
                            continue;
                        }
                    }
                }
                // Catches an end request raised anywhere in the block above, including the case
                // where no error was shown at all.
                if (EndCurrentAction)
                {

                    this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                    if (FromProtocol)
                    {
                        this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                    }
                    throw new XFEApplicationException("Load Cartridge Failure", XFEApplicationExceptionType.LoadCartridgeFailure);

                }
                // Manual barcode path: the user is asked to type the cartridge barcode, and the
                // loop then restarts at LoadCartridge without moving the tray.
                if (AskForBarcode)
                {
                    // LoadingCartridge is true only while the barcode entry prompt is open.
                    LoadingCartridge = true;


                    this.WaitForUserAction("Asking For cartridge barcode", true, ClientAttentionRequest.EnterCartridgeScannedBarcode, "Please input a cartridge barcode", true);
                    LoadingCartridge = false;



                    if (EndCurrentAction)
                    {
                        this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                        if (FromProtocol)
                        {
                            this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                        }
                        throw new XFEApplicationException("Load Cartridge Failure", XFEApplicationExceptionType.LoadCartridgeFailure);

                    }
                    else
                    {
                        continue;
                    }
                }   // AskForBarcode = true
                // When running from the utility and a barcode has already been entered by the
                // user, the loop retries the read at once and skips the strip-and-reload step
                // below.
                if(RunningFromUtility )
                {
                    if(BarcodeFromUser.Length !=0)
                         continue;
                }
                // Reload step for a retryable failure. It strips any loaded cartridge, returns the
                // tray to Intro and prompts the user again, repeating until the X axis reports
                // Intro. After that the outer loop reads again.
                do
                {
                    // The cartridge is stripped only when CartridgeWasLoaded is set, so a
                    // cartridge that was never engaged is not stripped.
                    if (CartridgeWasLoaded)
                    {
                        this.StripCartridge(true, true); 
                    }

                    // move to the intro position so we can pick up the cartridge and user can place the next cartridge.
                    info = new MoveInfo(MotorAxis.BothAxes, MotorPosition.Intro, false, false, false);

                    // A failed move or an end request here throws straight away. No protocol item
                    // completion is reported on this path.
                    moveResult = PerformeMove(info, false);
                    if (this.EndCurrentAction || moveResult != XFEMoveResultType.XFEMoveResult_OK)
                    {
                        this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");
                        throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                    }
                    // The same load prompt as at the start, but with "error" as the detail string.
                    this.WaitForUserAction("Please place the the cartridge and a calibrant plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.", true, ClientAttentionRequest.LoadCartridgeAndPlate, "error", true);
                    if (EndCurrentAction)
                    {
                        this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                        if (FromProtocol)
                        {
                            this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                        }
                        throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                    }
                } while (this._controllerMotor.XMotorPosition != MotorPosition.Intro);

            }   // End of retry loop


            // Reached only through the break for a non-retryable result. theResult and attention
            // still hold the values from the last attempt.
            this.RequestDisplayError("Load Cartridge Failure", 
                XFELoadCartridgeResult.XFELoadCartridgeResultDescription(theResult), 
                attention, LEDColor.Orange);

            // The description is appended to "Load Cartridge Failure" with no separator. The
            // combined text goes into both the protocol item completion and the published error.
            string errorString = "Load Cartridge Failure" + XFELoadCartridgeResult.XFELoadCartridgeResultDescription(theResult);

            if (FromProtocol)
            {
                this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, errorString, -1);

            }

            this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; " + errorString);



            // The exception carries a fixed message. The detailed reason only reaches the client
            // through the display request, the protocol item and the published error.
            throw new XFEApplicationException("Load Cartridge Failure", XFEApplicationExceptionType.LoadCartridgeFailure);


        } // End of RunLoadCartridge

        /// <summary>
        /// Builds the full path of the JPEG file used for an undecodable barcode image. The name
        /// looks like DecodeFailure_Cartridge_&lt;short date&gt;_&lt;short time&gt;.jpg, or uses
        /// Plate_ when Cartridge is false. The target folder is created if it is missing.
        /// </summary>
        private string CreateBarcodeImageFileName (bool Cartridge)
        {

             // Local time formatted with the current culture's short date and time patterns, so
             // the exact characters of the name depend on culture.
             DateTime now = DateTime.Now;


            string filename = "DecodeFailure_";

             if (Cartridge)
            {
                filename += "Cartridge_" + now.ToShortDateString() + "_" + now.ToShortTimeString() + ".jpg";

            }
             else
             {
                 filename += "Plate_" +   now.ToShortDateString() + "_" + now.ToShortTimeString() + ".jpg";
             }
            // Spaces, slashes and colons from the date and time become underscores, so the name is
            // valid on Windows. For example, a short time of "9:05 AM" turns into "9_05_AM".
            filename = filename.Replace(' ', '_');
            filename = filename.Replace('/','_');
            filename = filename.Replace(':', '_');

            // The folder is two levels above XfeSettings.ApplicationDataFolder.
            DirectoryInfo folder = (new DirectoryInfo(XfeSettings.ApplicationDataFolder)).Parent.Parent;

             // Windows-style backslash separators are put together by hand. The folder string ends
             // with a separator, so the file name can be appended directly.
             string targetFileName = folder.FullName  + "\\_sh\\CapturedBarcodeImages\\";
             // The directory is created on first use. CreateDirectory also creates any missing
             // parent folders.
             if (!Directory.Exists(targetFileName))
                 Directory.CreateDirectory(targetFileName);
             targetFileName += filename;

             // Only a path is returned. No file is written here.
             return targetFileName;

        }
        #region instrument load cartridge and calibrant plate function

        /// <summary>
        /// Loads a cartridge together with a cell plate. The plate barcode is read first, then
        /// LoadCartridge runs, and doPlateLoaded is called with the plate type. IncreaseUsage is
        /// set to true only on full success, and the caller's value is left unchanged when the
        /// method throws.
        /// </summary>
        public virtual void RunLoadCartridgeAndPlate(ref bool IncreaseUsage, bool getCalibrationTargetFromBarcode = true, bool FromProtocol = true)
        {
            TraceHelper.WriteInfo("RunLoadCartridgeAndPlate; RunLoadCartridgeAndPlate was called");

            //
            // Indicate that we have just started a new load cartridge and calibrant plate protocol sub instruction
            //
            DateTime now = DateTime.Now;
            // Elapsed protocol time for the new item. This method also uses the LoadCartridge
            // sub-instruction id for its item.
            TimeSpan span = now - _protocolStartTime;

            if (FromProtocol)
            {
                CControllerProtocolItemStatus currentItem = new CControllerProtocolItemStatus((short)ProtocolSubInstruction.LoadCartridge, span,
                                                                        now, 0, "Load Cartridge", 0, "");
                doControllerNextProtocolItem(currentItem, true);
            }

            //
            // Move the tray to the "intro" position, this will allow the user to load the plate.
            //

            MoveInfo info;

            XFEMoveResultType moveResult;

            // Same move-and-prompt loop as in RunLoadCartridge, but the prompt asks for a cell
            // plate and uses LoadCartridgeAndCellPlate.
            do
            {
                info = new MoveInfo(MotorAxis.BothAxes, MotorPosition.Intro, false, false, false);

                moveResult = PerformeMove(info, false);

                if (this.EndCurrentAction || moveResult != XFEMoveResultType.XFEMoveResult_OK)
                {
                    this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                    if (FromProtocol)
                    {
                        this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                    }
                    throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                }
                this.WaitForUserAction("Please place the the cartridge and a cell plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.", true, ClientAttentionRequest.LoadCartridgeAndCellPlate, "", true);
                //
                // Check for end operation.
                //
                if (this.EndCurrentAction)
                {
                    this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                    if (FromProtocol)
                    {
                        this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                    }
                    throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                }
            } while (this._controllerMotor.XMotorPosition != MotorPosition.Intro);


            // The cartridge is marked as on the tray once the X axis reports Intro after the user
            // confirms.
            _cartridgeOnTray = true;


            AskForBarcode = false;

            BarcodeFromUser = "";

            XFELoadPlateResultType plateResult;

            // Retry loop. Each pass reads the plate barcode and then loads the cartridge. It is
            // left only by break on an OK result or by an exception.
            while (true)
            {
                // The plate barcode is read again on every pass, including passes after a failed
                // cartridge read.
                plateResult = ReadPlateBarcode(true, true);

                // Only NoError and InvalidPlateBarcode allow the cartridge load to go ahead. Any
                // other plate result ends the action, is stored in _lastPlateResult and throws,
                // without closing the protocol item.
                if (plateResult != XFELoadPlateResultType.XFELoadPlateResult_NoError && plateResult != XFELoadPlateResultType.XFELoadPlateResult_InvalidPlateBarcode)
                {
                    this.EndAction(false, 98);
                    _lastPlateResult = plateResult;
                    throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                }

                //
                // The plate was read or the user chose to ignore the read failure.
                //
                LoadCartridge(false, true, true, getCalibrationTargetFromBarcode, "", true);



                // LoadCartridge is called with an empty image file name here, unlike
                // RunLoadCartridge, which passes a generated path.
                XFELoadCartridgeResultType theResult = LastLoadCartridgeResult;

                // In simulation mode only InvalidInstrumentBarcode is turned into OK here.
                // InvalidCartridgeBarcode still goes through the failure handling.
                if (theResult == XFELoadCartridgeResultType.XFELoadCartridgeResult_InvalidInstrumentBarcode)
                {
                    if (this.ControllerCommunication.SimulationMode)
                    {
                        theResult = XFELoadCartridgeResultType.XFELoadCartridgeResult_OK;
                    }
                }
                // On OK the loop is left, and completion and plate handling happen after it.
                if (theResult == XFELoadCartridgeResultType.XFELoadCartridgeResult_OK)
                    break;




                // attention starts at the enum's default value. In this switch only
                // ImagerNotEnabled sets ActionCanBeRetried, so the other results depend on the
                // value the flag already holds.
                ClientAttentionRequest attention = new ClientAttentionRequest();

                switch (theResult)
                {
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_CalibrationDataError:
                        attention = ClientAttentionRequest.CantMergeCalibrationData;
                        break;


                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_FailedToRead1DCartridgeBarcode:
                        attention = ClientAttentionRequest.InvalidBarcode;
                        break;


                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_FailedToRead1DPlateBarcode:
                        attention = ClientAttentionRequest.InvalidPlateBarcode;
                        break;

                    case XFELoadCartridgeResultType.XFELoadCartridgeResultImagerNotEnabled:
                        attention = GetRequestForMovementError(false);
                        ActionCanBeRetried = true;

                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResultImagerNotResponding:
                        attention = ClientAttentionRequest.InvalidInstrumentBarcodeBinUnavailable;
                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_InvalidBarcodeSN:
                        attention = ClientAttentionRequest.DontUnderstand;
                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_XMotorMisplaced:
                        attention = ClientAttentionRequest.MoveinterruptedbyOperationsOpendoor;
                        break;


                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_ProductIDisNotCartridgeStopTests:
                        attention = ClientAttentionRequest.InvalidBarcodePleaseUseAppropriateCartridge;
                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_FailToReadCartridgeDetails:
                        attention = ClientAttentionRequest.InvalidBarcodePleaseUseAppropriateCartridge;

                        break;

                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_BarcodeCorruptData:
                        attention = ClientAttentionRequest.BarcodeDataBlockInvalidParameter;
                        break;

                    
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_CannotReadPlateBarcode:
                        attention = ClientAttentionRequest.InvalidBarcodePleaseUseAppropriateCartridge;
                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_InvalidInstrumentBarcode:
                        attention = ClientAttentionRequest.InvalidInstrumentBarcode;
                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_InvalidCartridgeBarcode:
                        attention = ClientAttentionRequest.InvalidCartridgeBarcode;
                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResult_UnableToReadCartridgeBarcode:
                        attention = ClientAttentionRequest.UnableToReadCartridgeBarcode;
                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResultRetryPrompt:
                        attention = ClientAttentionRequest.SomeofthefieldsarenotreadableRetryordoManualEntry;
                        break;
                    case XFELoadCartridgeResultType.XFELoadCartridgeResultBarcodeLicenseExpired:
                        attention = ClientAttentionRequest.RescanBarcodenoimagereceived;

                        break;     
                    case XFELoadCartridgeResultType.XFELoadCartridgeResultXFECalibrationDataFileNotFoundManual:
                        attention = ClientAttentionRequest.LegacyCalibrationdatafilenotfound;

                        break;
                } //switch (theResult)

                // Non-retryable failures are handled inside the loop here. The error is shown, the
                // protocol item is closed with the combined text, the error is published, and the
                // method throws.
                if (!ActionCanBeRetried)
                {
                    this.RequestDisplayError("Load Cartridge Failure",
                        XFELoadCartridgeResult.XFELoadCartridgeResultDescription(theResult),
                        attention, LEDColor.Orange);

                    // As in RunLoadCartridge, the description is appended to "Load Cartridge
                    // Failure" with no separator.
                    string errorString = "Load Cartridge Failure" + XFELoadCartridgeResult.XFELoadCartridgeResultDescription(theResult);

                    if (FromProtocol)
                    {
                        this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, errorString, -1);

                    }

                    this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; " + errorString);

                    throw new XFEApplicationException("Load Cartridge Failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                }

                // Cleared so that a manual barcode prompt below is only shown if the flag is set
                // again in between.
                this.AskForBarcode = false;

                if (!this.EndCurrentAction)
                {
                    if (attention != ClientAttentionRequest.AttentionNone)
                    {
                        if (attention == ClientAttentionRequest.InvalidBarcodePleaseReloadtheCartridgewithoutthelidAndretryLoadCartridgeOperation || attention == ClientAttentionRequest.UnabletoDetectCartridgeBarcodeReloadtheCartridgewithoutthelidAndretryLoadCartridgeOperation)
                        {
                            this.ControllerMotor.ZMotorPosition = MotorPosition.Out;
                            if (EndCurrentAction)
                            {
                                this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                                if (FromProtocol)
                                {
                                    this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                                }
                                throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);

                            }
                            info = new MoveInfo(MotorAxis.BothAxes, MotorPosition.Intro, false, false, false);

                            moveResult = PerformeMove(info, false);

                            if (this.EndCurrentAction || moveResult != XFEMoveResultType.XFEMoveResult_OK)
                            {
                                this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                                if (FromProtocol)
                                {
                                    this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                                }
                                throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                            }
                        }

                        this.RequestDisplayError("Load Cartridge Failure",
                            XFELoadCartridgeResult.XFELoadCartridgeResultDescription(theResult),
                            attention, LEDColor.Orange);

                        if (EndCurrentAction)
                        {
                            this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                            if (FromProtocol)
                            {
                                this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                            }
                            throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);

                        }

                        if (attention == ClientAttentionRequest.InvalidBarcodePleaseReloadtheCartridgewithoutthelidAndretryLoadCartridgeOperation)
                        {
                            continue;
                        }
                        else if (attention == ClientAttentionRequest.UnabletoDetectCartridgeBarcodeReloadtheCartridgewithoutthelidAndretryLoadCartridgeOperation)
                        {
                            continue;
                        }
                    }
                }
                if (EndCurrentAction)
                {

                    this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                    if (FromProtocol)
                    {
                        this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                    }
                    throw new XFEApplicationException("Load Cartridge Failure", XFEApplicationExceptionType.LoadCartridgeFailure);

                }
                // Unlike RunLoadCartridge, LoadingCartridge is not set around this prompt. After
                // it, the loop restarts from the plate barcode read.
                if (AskForBarcode)
                {
                    this.WaitForUserAction("Asking For cartridge barcode", true, ClientAttentionRequest.EnterCartridgeScannedBarcode, "Please input a cartridge barcode", true);

                    if (EndCurrentAction)
                    {
                        this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                        if (FromProtocol)
                        {
                            this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                        }
                        throw new XFEApplicationException("Load Cartridge Failure", XFEApplicationExceptionType.LoadCartridgeFailure);

                    }
                    else
                    {
                        continue;
                    }
                }   // AskForBarcode = true
                // Reload step before the next pass: back to Intro and prompt the user, repeating
                // until the X axis reports Intro. No cartridge strip is done in this method.
                do
                {
                    info = new MoveInfo(MotorAxis.BothAxes, MotorPosition.Intro, false, false, false);

                    moveResult = PerformeMove(info, false);

                    if (this.EndCurrentAction || moveResult != XFEMoveResultType.XFEMoveResult_OK)
                    {
                        this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");
                        throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                    }
                    // This prompt uses ReadyToLoadCartridgeandPlates and mentions a calibrant
                    // plate, while the first prompt of this method asks for a cell plate.
                    this.WaitForUserAction("Please place the the cartridge and a calibrant plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.", true, ClientAttentionRequest.ReadyToLoadCartridgeandPlates, "error", true);
                    if (EndCurrentAction)
                    {
                        this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");

                        if (FromProtocol)
                        {
                            this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "Command Was aborted", -1);

                        }
                        throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadPlateFailure);
                    }
                } while (this._controllerMotor.XMotorPosition != MotorPosition.Intro);
            }   // End of retry loop


            // The cartridge part of the protocol item is closed as successful before the plate is
            // handled.
            if (FromProtocol)
            {
                doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadCartridge, "", -1);

            }


            // The plate type from the barcode reader is passed to doPlateLoaded. A true return is
            // handled as a failure: the LoadPlate item is closed as aborted, even when
            // FromProtocol is false, and the method throws.
            if (doPlateLoaded(_controllerBarcode.GetPlateType(null)))
            {
                this.ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");


                this.doControllerProtocolItemCompleted(MIRONO.Infrastructure.Events.ProtocolSubInstruction.LoadPlate, "Command Was aborted", -1);

                throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadCartridgeFailure);
            }
            // Reached only when the cartridge loaded and doPlateLoaded returned false. Setting
            // this ref flag is how the caller learns it should count the usage.
            IncreaseUsage = true;
        }



        #endregion

    }
}
