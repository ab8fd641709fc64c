/*
 * Runs a whole assay protocol on the instrument from one call and ends with the instrument
 * unloaded and the run marked finished. It converts the protocol argument into instructions and
 * resets the run state. For runs that do not start with a calibration it first checks the
 * cartridge, the calibration data and the plate. It loads the cartridge, and the plate too when
 * needed, ahead of the first calibration instruction, then sends each entry of
 * _runningProtocolList to RunCalibrate, RunMeasure, RunCustom or RunInjection. An inner catch
 * records the error and rethrows it. An outer catch cleans up, tells the user, unloads and ends
 * the action. doControllerDeleteLastMeasurement raises the delete event that this worker uses to
 * drop an invalid last measurement.
 */
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Instrument;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;
using XFECore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Threading;
using System.Management;
using System.Windows.Forms;

namespace ControllerBase
{
    public abstract partial class XFeControllerBase
	{
        #region Run Protocol

		/// <summary>
		/// The argument must be a List&lt;object&gt; whose items are all InstructionBase. The casts
		/// run before any try block, so a wrong type throws out of this method with no cleanup and
		/// no audit entry.
		/// </summary>
		public virtual void RunProtocolWorker(object Protocol)
        {
            TraceHelper.WriteInfo("RunProtocolWorker; RunProtocolWorker was called");
            _protocolStartTime = DateTime.Now;
            List<InstructionBase> protocol = new List<InstructionBase>();

            foreach (Object instruction in (List<object>)Protocol)
                protocol.Add((InstructionBase)instruction); //cast the objects to InstructionBase

            // An empty protocol returns before RunningProtocol, StartAction or the audit log are
            // touched, so nothing has to be undone.
            if (protocol.Count == 0) //should not send empty protocol - but to be safe
                return;

            _actionName = "";

            // After Reset, WaitOne blocks until another thread sets the handle or 3000 ms pass,
            // whichever comes first. The return value is ignored, so the run goes on either way.
            RunningProtocol = true;
            _waitHandle.Reset();
            _waitHandle.WaitOne(3000);

            // The first runs should always unload the cartridge ahead of time
            _cartridgeWasLoaded = false;
            // Both cartridge flags start cleared. _cartridgeWasLoaded is set again below if a
            // cartridge is already detected.
            _cartridgeOnTray = false;

            // firstCal and CartridgeIsUndepletedLot are passed by ref to the load and run methods,
            // so their values carry from one protocol item to the next.
            bool firstCal = false;
            bool CartridgeIsUndepletedLot = true;
            // StartAction comes before PrepareRunningProtocolList. Pending protocol changes from
            // an earlier run are cleared so DoProtocolChanges starts empty.
            StartAction("RunProtocol");
            PrepareRunningProtocolList(protocol);
            _listOfProtocolChanges.Clear();
            IList<string> LDescriptors;
            // With no analyte selection every calibration descriptor is used. Otherwise only
            // selected analytes known to the calibration config are kept, in selection order. For
            // example, descriptors {O2, pH} and selection {pH, X} give {pH}, and an empty
            // selection gives an empty list.
            if (_AnalytesSetForRun == null)
                LDescriptors = CalibrationConfig.Descriptors;
            else
                {
                LDescriptors = new List<string>();
                foreach (string analyte in _AnalytesSetForRun)
                    if (CalibrationConfig.Descriptors.Contains(analyte))
                        LDescriptors.Add(analyte);
                }

            // Stores the tray target temperature that is in force at start on the assay record.
            _currentAssay.SetTemperature = _controllerTemperature.CurrentTrayTargetTemperature;

            // Alarms from any earlier run are cleared so temperature monitoring for this assay
            // starts clean.
            _TemperatureMonitoringInfo.Alarms.Clear();
            _TemperatureMonitoringInfo.ResetAlarm();

            // The same start time feeds the kit status item and both duration entries written at
            // the end of the run.
            DateTime assayStartTime = _protocolStartTime;
            this.ControllerCommunication.AddEntryToAuditLog(AuditLogEntryType.StartAssay, "Starting Assay");

            // The agitator speed and stroke length come from the instrument configuration. The
            // same values are written back on both the success path and the error path.
            _controllerMotor.AgitationSpeed = (long)(ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.Speed;
            _controllerMotor.AgitationStrokeLength = (long)(ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.StrokeLength;
            // A non-empty kit barcode adds an AddNewKitToProtocol status item labelled "barcode
            // SWID" and then marks it completed right away, so the kit shows in the run before any
            // real step.
            if (_currentAssay.AssayKitBarcode.Length > 0)
            {
                CControllerProtocolItemStatus crPIS
                    = new CControllerProtocolItemStatus(MIRONO.Infrastructure.Events.ProtocolSubInstruction.AddNewKitToProtocol,
                                                        new TimeSpan(), assayStartTime, 0, _currentAssay.AssayKitBarcode + " " + _currentAssay.AssayKitSWID, 0, "");
                this.doControllerNextProtocolItem(crPIS, true);

                this.doControllerProtocolItemCompleted(ProtocolSubInstruction.AddNewKitToProtocol, "", -1);
            }

            // A cartridge that is already in place counts as loaded. Without one, stale barcodes
            // are cleared.
            if (CartridgeDetected)
                _cartridgeWasLoaded = true;
            else
                _controllerBarcode.ResetBarcodes();

            // Set only in the inner catch, and only when the user did not ask to end. The outer
            // catch shows an error dialog only when this is non-empty.
            string strError = "";
            try
            {
                // A protocol that does not begin with a calibration needs a cartridge already
                // present. RunningTests bypasses this check. The failure is thrown straight to the
                // outer catch.
                if (!(protocol[0] is CalibrationInstruction) && !CartridgeDetected && !RunningTests)
                {
                    RequestDisplayError(("Start Assay Warning."), ("No cartridge loaded"), (ClientAttentionRequest.StartAssayError_NoCartridgeLoaded), LEDColor.Red);
                    this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");
                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadCartridge, ("Command Was aborted"), -1);
                    throw new XFEApplicationException("Load Cartridge Failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                }

                // These pre-checks check calibration against all configured descriptors, not only
                // the selected analytes.
                if (!(protocol[0] is CalibrationInstruction) && !RunningTests)
                {
                    CalibrationInfo CalibInfo = new CalibrationInfo(CalibrationConfig.Descriptors, false, false, true, true, false, false, false, false, false, false, 1, true);
                    bool hasCalibData = DoWeHaveCalibrationData(CalibInfo);
                    // When calibration data is missing the user is asked. Only an end request
                    // aborts; otherwise the run continues.
                    if (!hasCalibData)
                    {
                        WaitForUserAction("Missing Calibration Data. The Assay cannot continue.", true, (ClientAttentionRequest.CalibrationNeeded_FullRecalib), "", true);
                        if (EndCurrentAction)
                        {
                            this.ControllerCommunication.PublishError("ControllerBase.RunCalibrate; End operation was asked 7");
                            throw new XFEApplicationException("Calibration Failure", XFEApplicationExceptionType.CalibrationNotAcceptedByUser);
                        }
                    }

                    // CheckCalibration returns an empty string when calibration is acceptable. Any
                    // text is shown to the user, and the run aborts only if the user ends it.
                    string calibrationError = CheckCalibration(CalibInfo);
                    if (calibrationError.Length > 0)
                    {
                        WaitForUserAction(calibrationError, true, (ClientAttentionRequest.Calibration_Error), "", true);
                        if (EndCurrentAction)
                        {
                            this.ControllerCommunication.PublishError("ControllerBase.RunCalibrate; End operation was asked 8");
                            throw new XFEApplicationException("Calibration Failure", XFEApplicationExceptionType.CalibrationNotAcceptedByUser);
                        }
                    }

                    // A failed temperature read is retried once after 50 ms. A second failure goes
                    // to the outer catch, which means no error dialog because strError is still
                    // empty.
                    try
                    {
                        _currentAssay.AssayDataSet.CalibrationEndTemperature = this.ControllerTemperature.CurrentSampleTrayTemperature;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(50);
                        _currentAssay.AssayDataSet.CalibrationEndTemperature = this.ControllerTemperature.CurrentSampleTrayTemperature;
                    }

                    #region check plate expiration date
                    // The expiry and plate checks run only when a plate barcode has been read.
                    if (ControllerBarcode.CurrentPlateBarcode.Length > 0)
                    {
                        if (ControllerBarcode.IsPlateExpired(null))
                        {
                            // The prompt lets the user go on with an expired plate. Continuing
                            // writes a warning with the expiry date to the audit log, and
                            // cancelling aborts the run.
                            WaitForUserAction(string.Format("Warning! This plate has expired. Expiration date = {0}. Press OK to continue or Cancel to terminate run.", ControllerBarcode.GetExpirationDate(null, false).ToShortDateString()), true, (ClientAttentionRequest.PlateExpired_Run_Ok_Cancel), ControllerBarcode.GetExpirationDate(null, false).ToShortDateString(), false);

                            if (EndCurrentAction)
                            {
                                this.ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                                this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, ("Command Was aborted"), -1);
                                throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                            }
                            else
                                this.ControllerCommunication.AddEntryToAuditLog(AuditLogEntryType.Warning, "Plate is expired. Expiration date = " + ControllerBarcode.GetExpirationDate(null, false).ToShortDateString());
                        }


                        // A true result from doPlateLoaded is treated as an abort and ends the
                        // run.
                        if (doPlateLoaded(_controllerBarcode.GetPlateType(null)))
                        {
                            this.ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                            this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, ("Command Was aborted"), -1);
                            throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                        }
                    }
                    #endregion

                    // Opens the plate tray before the inner try block starts.
                    MoveInfo mi = new MoveInfo(MotorAxis.PlateTray, MotorPosition.OPEN, false, false, false);
                    PerformeMove(mi, false);
                }
                // Exceptions from here on pass through the inner catch, which records the message
                // and rethrows to the outer catch.
                try
                {
                    // The pre-run tests are skipped while a calibration is in progress.
                    if (!Calibrating)
                        PreRunProtocolTests();

                    // This loop only prepares the first CalibrationInstruction it meets. Every
                    // path inside the calibration branch ends in break, and all other instruction
                    // types are passed over.
                    foreach (InstructionBase item in protocol)
                    {
                        InstructionBase currentProcess = _runningProtocolList[0];
                        if (item is CalibrationInstruction)
                        {
                            // Closes the tray and checks for a cartridge before loading one.
                            MoveInfo mi = new MoveInfo(MotorAxis.PlateTray, MotorPosition.CLOSE, false, false, false);
                            PerformeMove(mi, false);
                            CartridgeDetected = DetectCartridge("O2", 0, 0, false, 5000, 120);
                            // A cartridge found when it should not be kept gives a warning. If the
                            // user ends, the run aborts. Otherwise the cartridge is unloaded, with
                            // the flag set only for that call.
                            if (CartridgeDetected && !_keepLoadedCartridge)
                            {
                                RequestDisplayError(("Start Assay Warning."), ("A cartridge is already loaded"), (ClientAttentionRequest.StartAssayWarning_CartridgeAlreadyLoaded), LEDColor.Red);
                                if (EndCurrentAction)
                                {
                                    this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");
                                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadCartridge, ("Command Was aborted"), -1);
                                    throw new XFEApplicationException("Load Cartridge Failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                                }
                                else
                                {
                                    _cartridgeWasLoaded = true;
                                    RunUnloadCartridge(true, false, false);
                                    _cartridgeWasLoaded = false;
                                }
                            }
                            else if (CartridgeDetected && _keepLoadedCartridge)
                            {
                                _cartridgeWasLoaded = true;
                            }
                            // A cartridge that is kept skips homing and loading completely.
                            if (_cartridgeWasLoaded)
                                break;

                            RunHomeCommand();

                            // If the running list holds any CalibrationInstruction, only the
                            // cartridge is loaded here. Otherwise cartridge and plate are loaded
                            // together.
                            bool skipPreCal = false;
                            for (int i = 0; i < _runningProtocolList.Count; i++)
                            {
                                if (_runningProtocolList[i] is CalibrationInstruction)
                                {
                                    skipPreCal = true;      //we already have a calibration coming up next - no need to Pre-calibrate again
                                    break;
                                }
                            }

                            if (!skipPreCal)
                            {
                                RunLoadCartridgeAndPlate(ref firstCal, (item as CalibrationInstruction).GetTargetsFromBarcode, true);
                                break;
                            }
                            RunLoadCartridge((item as CalibrationInstruction).GetTargetsFromBarcode, true);

                            break;
                        }
                    }

                    // protocolItemNum is 1-based and passed to the run methods. Count is read
                    // again on every pass, so the loop follows any change in the list's length
                    // made while it runs.
                    for (int protocolItemNum = 1; protocolItemNum <= _runningProtocolList.Count; protocolItemNum++)
                    {
                        // Pending protocol changes are applied before each item is picked. The
                        // wait for editing runs just before dispatch.
                        DoProtocolChanges(true);

                        InstructionBase currentProcess = _runningProtocolList[protocolItemNum - 1];

                        _runningCurrentInstruction = currentProcess;

                        PauseProtocolWhileEditing();

                        if (currentProcess is CalibrationInstruction)
                        {
                            CalibrationInstruction currentInstruction = currentProcess as CalibrationInstruction;

                            int loopCount = ConfigurationService.Get<Int32>(ConfigurationSetting.O2CalibrationLoopCount);
                            int mixTime = ConfigurationService.Get<Int32>(ConfigurationSetting.O2CalibrationMixTimeMinutes);
                            int waitTime = ConfigurationService.Get<Int32>(ConfigurationSetting.O2CalibrationWaitTimeMinutes);
                            int measureTime = ConfigurationService.Get<Int32>(ConfigurationSetting.O2CalibrationMeasureTimeMinutes);

                            // Calibration uses the selected analyte descriptors, not the full set
                            // used in the pre-checks.
                            RunCalibrate(protocolItemNum, currentInstruction.SkipPrecalibration, currentInstruction.InstructionName, LDescriptors);

                            DoProtocolChanges(true);

                            // Three cases: a plate is loaded after calibration by request; a plate
                            // is loaded when no plate barcode is known yet; or an already-read
                            // plate is checked and the plate-loaded attention request is cleared.
                            if (currentInstruction.LoadPlateAfterCalibration)
                                RunLoadPlate(ref firstCal, MotorPosition.OPEN, false);
                            else if (ControllerBarcode.CurrentPlateBarcode.Length == 0)
                                RunLoadPlate(ref firstCal, MotorPosition.OPEN, true);
                            else
                            {
                                if (doPlateLoaded(ControllerBarcode.CurrentPlateBarcode))
                                {
                                    this.ControllerCommunication.PublishError("ControllerBase.RunLoadPlate; End operation was asked");
                                    this.doControllerProtocolItemCompleted(ProtocolSubInstruction.LoadPlate, ("Command Was aborted"), -1);
                                    throw new XFEApplicationException("Load Plate Failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                                }
                                ClientAttentionRequestedEventArgs clearEventArgs = null;
                                clearEventArgs = new ClientAttentionRequestedEventArgs(ClientAttentionRequest.PlateLoaded_AttentionRequestClear, "", false, false, null);
                                this.EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(clearEventArgs);
                            }
                            O2CalculationMethod calcMethod = _currentAssay.AssayDataSet.O2DataModifiers.O2CalculationMethod;
                            // Calculate the mix and wait time "adjusted" by calibration
                            // Measurement loop will not be used by measurement period
                            loopCount = ConfigurationService.Get<Int32>(ConfigurationSetting.O2ProtocolCalibrationEquilibrateLoopCount);
                            mixTime = ConfigurationService.Get<Int32>(ConfigurationSetting.O2ProtocolCalibrationEquilibrateMixTimeMinutes);
                            waitTime = ConfigurationService.Get<Int32>(ConfigurationSetting.O2ProtocolCalibrationEquilibrateWaitTimeMinutes);
                            measureTime = 0;
                            currentInstruction.LoopCount = loopCount;
                            currentInstruction.MixTime = TimeSpan.FromMinutes(mixTime);
                            currentInstruction.WaitTime = TimeSpan.FromMinutes(waitTime);
                            currentInstruction.MeasureTime = TimeSpan.FromMinutes(measureTime);
                            // Equilibration runs only when the instruction asks for it, using the
                            // timings just written.
                            if (currentInstruction.EqualibrateAfterCalibrate)
                            {
                                RunEquilibrate(currentInstruction.LoopCount, currentInstruction.MixTime, currentInstruction.WaitTime, currentInstruction.MeasureTime, ref firstCal, ref CartridgeIsUndepletedLot, true);
                            }
                        }
                        else if (currentProcess is MeasurementInstruction)
                        {
                            DoProtocolChanges(true);

                            MeasurementInstruction currentInstruction = currentProcess as MeasurementInstruction;
                            // TimeSpans are passed as whole seconds, truncated. For example, 2.5
                            // min gives 150 and 90.7 s gives 90.
                            RunMeasure(protocolItemNum, currentInstruction.InstructionName, currentInstruction.LoopCount, (long)currentInstruction.MixTime.TotalSeconds,
                                        (long)currentInstruction.WaitTime.TotalSeconds, (long)currentInstruction.MeasureTime.TotalSeconds, ref firstCal, ref CartridgeIsUndepletedLot, LDescriptors);
                        }
                        else if (currentProcess is CustomCycleInstruction)
                        {
                            CustomCycleInstruction currentInstruction = currentProcess as CustomCycleInstruction;
                            // Unlike the measurement and injection branches, no
                            // DoProtocolChanges(true) runs right before a custom cycle.
                            RunCustom(protocolItemNum, currentInstruction, ref firstCal, ref CartridgeIsUndepletedLot, LDescriptors);
                        }
                        else if (currentProcess is InjectionInstruction)
                        {
                            DoProtocolChanges(true);

                            InjectionInstruction currentInstruction = currentProcess as InjectionInstruction;
                            RunInjection(protocolItemNum, currentInstruction, ref firstCal, ref CartridgeIsUndepletedLot, LDescriptors);
                        }

                        // Called with false after every item whatever its type. Unknown
                        // instruction types only pass through these change calls.
                        DoProtocolChanges(false);
                    }
                    // Success path: barcodes are cleared, the configured agitator settings and
                    // AutoSave are restored, and the cartridge is unloaded.
                    _controllerBarcode.ResetBarcodes();
                    _controllerMotor.AgitationSpeed = (long)(ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.Speed;
                    _controllerMotor.AgitationStrokeLength = (long)(ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.StrokeLength;
                    _controllerMotor.AutoSave = true;
                    RunUnloadCartridge(false, true, true);

                    // The success notice goes out before the duration entry. The duration is
                    // written in minutes with no fixed format, unlike the F2 used on cancel.
                    doWaitForUserAction("", false, (ClientAttentionRequest.End_Assay_Success), null);
                    TimeSpan runTime = DateTime.Now - assayStartTime;

                    TraceHelper.WriteInfo("RunProtocolWorker; Assay end success");
                    this.ControllerCommunication.AddEntryToAuditLog(AuditLogEntryType.EndAssay, "Ending Assay with success. Duration: " + runTime.TotalMinutes.ToString() + " min");
                }
                catch (Exception x)
                {
                    // Calibration flags are cleared first. The message is kept only when the user
                    // did not ask to end, so a user stop shows no error dialog.
                    PreCalibrating = false;
                    Calibrating = false;

                    if (!EndCurrentAction)
                        strError = x.Message;

                    this.ControllerCommunication.PublishError("ControllerBase.RunProtocolWorker; Exception Caught. Ending Assay  {0} {1}", x.Message, x.GetType().ToString());
                    ReportInstrumentControlerAndApplicationExceptions(x);
                    // Rethrown so the outer catch does the single shared cleanup.
                    throw;
                }
            }
            catch(Exception x)
            {
                // Reached both by the rethrow and by pre-check failures. EndCurrentAction is reset
                // here only after the inner catch has read it.
                PreCalibrating = false;
				Calibrating = false;
                _controllerMotor.ForceStop = false;
                EndCurrentAction = false;

                // A last measurement marked invalid is deleted from the assay and announced
                // through the delete event, with index 0.
                if (!_LastMeasureIsValid)
                {
                    DeleteLastMeasurementInCurrentAssay();
                    doControllerDeleteLastMeasurement(0);
                }

                // The error notice carries the exception message even when no dialog follows.
                WaitForUserAction("", false, ClientAttentionRequest.End_Assay_Error, x.Message, true);

                TimeSpan runTime = DateTime.Now - assayStartTime;
                this.ControllerCommunication.AddEntryToAuditLog(AuditLogEntryType.EndAssay, "Assay was canceled. Duration: " + runTime.TotalMinutes.ToString("F2") + " min");

                // The dialog appears only when strError was set. Pre-check failures and user-ended
                // runs skip it.
                if (strError.Length > 0)
                {
                    // A MessageBox is used when run from the utility; otherwise the dialog service
                    // is used.
                    if (RunningFromUtility)
                        MessageBox.Show(String.Format("The Assay cannot continue because an error occured while running the protocol.\r\nPlease contact Northwind Technical Support for more information.\r\nError is :\r\n{0}", strError),
                            "Assay will end", MessageBoxButtons.OK);
                    else
                        DialogService.ShowError("Assay will end", String.Format("The Assay cannot continue because an error occured while running the protocol.\r\nPlease contact Northwind Technical Support for more information.\r\nError is :\r\n{0}", strError));
                }

                // The first unload argument is true only when neither a cell plate nor a calibrant
                // plate is loaded.
                RunUnloadCartridge(!CellPlateLoaded && !CalibrantPlateLoaded, true, true);
                RunningProtocol = false;
                // The action is ended as failed, with the StartProtocol index.
                this.EndAction(false, (int)MIRONO.Infrastructure.Events.ProtocolSubInstruction.StartProtocol_Index);

                TraceHelper.WriteInfo("RunProtocolWorker; Assay end BAD");
                doWaitForUserAction("", false, (ClientAttentionRequest.End_Assay_After_Error), null);

                // The stored protocol thread is aborted and its reference cleared so a later run
                // starts with none.
                if (_RunThreadProtocol != null)
                {
                    _RunThreadProtocol.Abort();
                    _RunThreadProtocol = null;
                }

                // Same restore of barcodes, agitator settings and AutoSave as on the success path.
                _controllerBarcode.ResetBarcodes();
                _controllerMotor.AgitationSpeed = (long)(ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.Speed;
                _controllerMotor.AgitationStrokeLength = (long)(ConfigurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.StrokeLength;
                _controllerMotor.AutoSave = true;

                // Returns so the success-only tail below is not run after an error.
                return;
            }
            // Success tail. It drops an invalid last measurement, clears RunningProtocol, ends the
            // action as successful, sends End_Assay_Fully and resets the raw data.
            if (!_LastMeasureIsValid)
            {
                DeleteLastMeasurementInCurrentAssay();
                doControllerDeleteLastMeasurement(0);
            }

            RunningProtocol = false;
            EndAction(true);

            doWaitForUserAction("", false, (ClientAttentionRequest.End_Assay_Fully), null);
            _RawData.Reset();
        }

        /// <summary>
        /// doControllerDeleteLastMeasurement
        /// Method that fires off an event of type ControllerDeleteLastMeasurementEventHandler
        /// </summary>
        public void doControllerDeleteLastMeasurement(int MeasureIndex)
        {
            // The trace line is written even when no handler is attached. The event is raised only
            // when there are subscribers, with the given index in its args.
            TraceHelper.WriteInfo("doControllerDeleteLastMeasurement; Done");
            if (null != ControllerDeleteLastMeasurementEvent)
            {
                ControllerDeleteLastMeasurementEventArgs args = new ControllerDeleteLastMeasurementEventArgs(MeasureIndex);
                ControllerDeleteLastMeasurementEvent(this, args);
            }
        }
        /// <summary>
        /// Handler signature for the delete-last-measurement event raised above.
        /// </summary>
        public delegate void ControllerDeleteLastMeasurementEventHandler(object sender, ControllerDeleteLastMeasurementEventArgs args);

        public event ControllerDeleteLastMeasurementEventHandler ControllerDeleteLastMeasurementEvent;

        #endregion
        #region Events

        /// <summary>
        /// Static, so one instance is shared by every controller. It starts unsignaled, so a
        /// WaitOne blocks until Set is called.
        /// </summary>
        public static ManualResetEvent requestPauseCompletedManualResetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Handler signature for protocol-item completion notices.
        /// </summary>
        public delegate void ControllerProtocolItemCompletedEventHandler(object sender, ControllerProtocolItemCompletedEventArgs args);

        /// <summary>
        /// Handler signatures for application and instrument controller exceptions.
        /// </summary>
        public delegate void XFEApplicationExceptionEventHandler(object sender, XFEApplicationExceptionEventArgs args);
        public delegate void XFEInstrumentControllerExceptionEventHandler(object sender, XFEInstrumentControllerExceptionEventArgs args);


        #endregion
    }
}
