/*
 * Runs an instrument calibration as one sequence: optional cartridge load, an optional
 * pre-calibration soak with timed mix and wait cycles, dark-offset (autozero), coarse LED and fine
 * measurement steps, and a reference gain adjustment. ExecuteCalibrate drives the sequence and
 * calls ExecutePreCalibration, which returns true when it was aborted. Each step is announced with
 * doControllerNextProtocolItem and closed with doControllerProtocolItemCompleted. Between steps,
 * MonitorInstrument and EndCurrentAction are checked, and any failure ends the action, clears
 * Calibrating and then either throws or asks the user for attention. Results go into the shared
 * Calibration object and, when AddToCurrentAssay is set, into _currentAssay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XFECore;
using MIRONO.Infrastructure;
using System.Threading;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Client.Domain.Instrument;

using System.Windows.Forms;
using System.Globalization;
using Xfe.Instrument.Controller.Exceptions;

using MIRONO.Client.Domain.Assay;
using Xfe.Instrument.Controller.Enums;
using System.ComponentModel;
using System.Collections;
using CommonServiceLocator;
using MIRONO.Infrastructure.Diagnostics;

namespace ControllerBase
{
    #region XFeControllerBase
    public abstract partial class XFeControllerBase
    {
        //*****************************************************************************
        //Routine:          ExecutePreCalibration
        //Description:      Execute the Precalibration protocol
        //*****************************************************************************
        public virtual bool ExecutePreCalibration(CalibrationInfo CalibData)
        {
            // PreCalibrationDuration is only updated at the end of each mix/wait cycle. With
            // NumMixWaitCycles of 0 it stays at zero, and the method reports Success right after
            // the initial wait.
            PreCalibrating = false;
            PreCalibrationDuration = TimeSpan.FromSeconds(0);
            long Wait;
            DateTime PreCalibrationStart = DateTime.Now;

            PreCalibrating = true;

            TraceHelper.WriteInfo("ExecutePreCalibration; Pre-Calibration steps");

            DateTime Now = DateTime.Now;
            TimeSpan CommandsTime = Now - this._protocolStartTime;
            // The estimate is WaitAfterLoading plus one WaitTime and one MixTime for every cycle.
            // For example, 300 + 3 * (120 + 60) gives 840.
            int duration = (int)(this._PreCalibrationStepsSettings.WaitAfterLoading +
               this._PreCalibrationStepsSettings.NumMixWaitCycles *
               (this._PreCalibrationStepsSettings.WaitTime + this._PreCalibrationStepsSettings.MixTime));

            // The estimate tests the configured TrayTemperatureSet, but the real wait below tests
            // the controller's CurrentTrayTargetTemperature. When the two differ, the reported
            // duration and the actual wait can differ by the adjustment. Both comparisons are
            // exact equality against 37.00.
            if (_configurationService.Get<double>(ConfigurationSetting.TrayTemperatureSet) != 37.00)
            {
                duration = duration + this.PreCalibrationWaitAfterLoadingAdjustment;
            }

            // Integer division truncates, so 840 becomes 14 and 899 also becomes 14. In simulation
            // the item is announced with a zero duration.
            duration = duration / 60;
            if (this.ControllerCommunication.SimulationMode)
                duration = 0;

            CControllerProtocolItemStatus protocolItemStatus = new
                CControllerProtocolItemStatus(
                 ProtocolSubInstruction.PreCalibration,
                 CommandsTime,
                 Now,
                 CalibData.CalibrationCommandIndex,
                 "PreCalibration",
                 duration,
                 "");
            // The item is announced before any waiting, so observers see the estimate at once. It
            // is closed either by the Success report at the end or by one of the abort reports
            // below.
            this.doControllerNextProtocolItem(protocolItemStatus, true);

            // This initial wait happens once, before the cycles. Like the estimate, it is
            // lengthened by PreCalibrationWaitAfterLoadingAdjustment whenever the tray target is
            // not exactly 37.00.
            Wait = this._PreCalibrationStepsSettings.WaitAfterLoading;
            if (this._controllerTemperature.CurrentTrayTargetTemperature != 37.00)
            {
                TraceHelper.WriteInfo("ExecutePreCalibration; EXTRA WAIT because temp: " + this._controllerTemperature.CurrentTrayTargetTemperature.ToString());
                Wait = Wait + this.PreCalibrationWaitAfterLoadingAdjustment;
            }
            if (Wait > 0)
            {
                TraceHelper.WriteInfo("ExecutePreCalibration; Pre-Calibration Wait {0}", Wait);
                if (!this.ControllerCommunication.SimulationMode)
                    this.Wait(Wait);
                // Every abort point follows the same rule. If a protocol is running, it throws.
                // Otherwise it returns true, which ExecuteCalibrate treats as an aborted
                // pre-calibration. "Command Aborted" is only reported when AddToCurrentAssay is
                // set.
                if (this.EndCurrentAction)
                {
                    this.PreCalibrating = false;
                    this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");
                    if (CalibData.AddToCurrentAssay)
                        this.doControllerProtocolItemCompleted(ProtocolSubInstruction.PreCalibration, "Command Aborted", -1);
                    if (this.RunningProtocol)
                        throw new XFEApplicationException("Wait Not completed", XFEApplicationExceptionType.WaitFailure);
                    return true;
                }
            }

            // Each cycle mixes for MixTime and then rests for WaitTime, and it checks for errors
            // and abort requests after each phase.
            for (int i = 0; i < this._PreCalibrationStepsSettings.NumMixWaitCycles; i++)
            {

                // The plate type is read again on every cycle, so agitation parameters follow the
                // barcode state at that moment.
                string plateType = this._controllerBarcode.GetPlateType();
                Wait = this._PreCalibrationStepsSettings.MixTime;
                int speed = 0;
                int stroke = 0;
                int dwell = 0;
                // there are many agitation settings just before this one so there are
                // many motor composite movement commands
                // so we do not want our agitation setting changes to immediately 
                // call save

                this._controllerMotor.AutoSave = false;
                // A plate type can supply its own speed, stroke and dwell. A value of 0, or an
                // unknown plate type, falls back to the instrument's Agitator configuration.
                if (PlateService.IsPlateTypeAvailable(plateType))
                {
                    speed = PlateService.AgitateSpeedFromPlateType(plateType);
                    stroke = PlateService.StrokeLengthFromPlateType(plateType);
                    dwell = PlateService.DwellTimeFromPlateType(plateType);
                }
                if (speed == 0)
                    speed = ((XfeConfigurationData)_configurationService.InstrumentConfigurationData).Agitator.Speed;
                if (stroke == 0)
                    stroke = ((XfeConfigurationData)_configurationService.InstrumentConfigurationData).Agitator.StrokeLength;
                if (dwell == 0)
                    dwell = ((XfeConfigurationData)_configurationService.InstrumentConfigurationData).Agitator.DwellTime;
                // Only nonzero values are written to the motor. If both the plate value and the
                // configured value are 0, the motor keeps whatever it had before.
                if (speed != 0)
                    this._controllerMotor.AgitationSpeed = speed;
                if (stroke != 0)
                    this._controllerMotor.AgitationStrokeLength = stroke;
                if (dwell != 0)
                    this._controllerMotor.AgitationDwellTime = dwell;

                TraceHelper.WriteInfo("ExecutePreCalibration; Pre-Calibration Mix {0}", Wait);
                try
                {
                    if ((!this.ControllerCommunication.SimulationMode) && Wait > 0)
                        this.Mix(Wait);
                }
                catch (Exception Ex)
                {
                    // The configured agitation values are restored before the exception is
                    // rethrown, so a failed mix does not leave plate-specific settings on the
                    // motor. AutoSave is switched back on only after the restore.
                    if (speed != 0)
                        this._controllerMotor.AgitationSpeed = ((XfeConfigurationData)_configurationService.InstrumentConfigurationData).Agitator.Speed;
                    if (stroke != 0)
                        this._controllerMotor.AgitationStrokeLength = ((XfeConfigurationData)_configurationService.InstrumentConfigurationData).Agitator.StrokeLength;
                    if (dwell != 0)
                        this._controllerMotor.AgitationDwellTime = ((XfeConfigurationData)_configurationService.InstrumentConfigurationData).Agitator.DwellTime;

                    this._controllerMotor.AutoSave = true;
                    throw (Ex);
                }
                // After a normal mix, the motor goes back to the configured defaults, and only for
                // the parameters that were changed above. AutoSave is then re-enabled, so the
                // restore is written as the final state.
                if (speed != 0)
                    this._controllerMotor.AgitationSpeed = ((XfeConfigurationData)_configurationService.InstrumentConfigurationData).Agitator.Speed;
                if (stroke != 0)
                    this._controllerMotor.AgitationStrokeLength = ((XfeConfigurationData)_configurationService.InstrumentConfigurationData).Agitator.StrokeLength;
                if (dwell != 0)
                    this._controllerMotor.AgitationDwellTime = ((XfeConfigurationData)_configurationService.InstrumentConfigurationData).Agitator.DwellTime;

                this._controllerMotor.AutoSave = true;
                // MonitorInstrument returning true is treated as an instrument error and stops the
                // cycles. It is reported as "Error", not "Command Aborted".
                if (this.MonitorInstrument(false))
                {
                    this.PreCalibrating = false;
                    this.ControllerCommunication.PublishError("ControllerBase.RunCalibrate; End operation was asked 1");
                    if (CalibData.AddToCurrentAssay)
                        this.doControllerProtocolItemCompleted(ProtocolSubInstruction.PreCalibration, "Error", -1);
                    if (this.RunningProtocol)
                        throw new XFEApplicationException("Mix Not completed", XFEApplicationExceptionType.MixFailure);
                    return true;

                }

                if (this.EndCurrentAction)
                {
                    this.PreCalibrating = false;
                    this.ControllerCommunication.PublishError("ControllerBase.RunCalibrate; End operation was asked 2");
                    // The method waits for the magnet and agitation axis to stop before reporting
                    // the abort, so no move is still running when control returns.
                    this._controllerMotor.WaitWhileMoving(MotorAxis.XEmagnetAndZagitation);
                    if (CalibData.AddToCurrentAssay)
                        this.doControllerProtocolItemCompleted(ProtocolSubInstruction.PreCalibration, "Command Aborted", -1);
                    if (this.RunningProtocol)
                        throw new XFEApplicationException("Mix Not completed", XFEApplicationExceptionType.MixFailure);
                    return true;
                }


                // The rest phase is skipped in simulation but still checks EndCurrentAction, so an
                // abort can still be taken there.
                Wait = this._PreCalibrationStepsSettings.WaitTime;
                TraceHelper.WriteInfo("ExecutePreCalibration; Pre-Calibration Wait {0}", Wait);
                if (!this.ControllerCommunication.SimulationMode)
                    this.Wait(Wait);

                if (this.EndCurrentAction)
                {
                    this.PreCalibrating = false;
                    this.ControllerCommunication.PublishError("ControllerBase.RunCalibrate; End operation was asked 3");
                    if (CalibData.AddToCurrentAssay)
                        this.doControllerProtocolItemCompleted(ProtocolSubInstruction.PreCalibration, "Command Aborted", -1);
                    if (this.RunningProtocol)
                        throw new XFEApplicationException("Wait Not completed", XFEApplicationExceptionType.WaitFailure);
                    return true;
                }

                DateTime Now1 = DateTime.Now;
                // The elapsed time is measured from PreCalibrationStart, so it grows with each
                // completed cycle.
                PreCalibrationDuration = Now1 - PreCalibrationStart;

            } //end of loop

            this.PreCalibrating = false;
            // Success is reported whether or not AddToCurrentAssay is set, unlike the abort paths.
            // Returning false tells ExecuteCalibrate to continue.
            this.doControllerProtocolItemCompleted(ProtocolSubInstruction.PreCalibration, "Success", -1);
            return false;

        }
        #region Calibration

		// calibration execution.......
		//*****************************************************************************
		//Routine:          ExecuteCalibrate
		//*****************************************************************************
		public virtual void ExecuteCalibrate(object BoardToCalibrate)
		{
            // EndCurrentAction is cleared first, so an abort request left over from an earlier
            // action does not stop this calibration at once. The assay's old data is cleared
            // before any new calibration values are written.
            this.EndCurrentAction = false;
            TraceHelper.WriteInfo("ExecuteCalibrate;");
			AssayHelper.ClearAssay(_currentAssay, true, false);             // get rid of old data on the xfecompat assay object
			// The parameter is taken as object but must be a CalibrationInfo. Any other type fails
			// here with an InvalidCastException before StartAction runs.
			CalibrationInfo CalibData = ((CalibrationInfo)(BoardToCalibrate));
			IList<string> analytesToCalibrate = (IList<string>)CalibData.AnalytesToCalibrate;

			StartAction("Calibrate");

			Calibrating = true;
			// Only the analytes listed in CalibData are reset and later passed to the autozero,
			// LED and measure steps.
			Calibration.ResetFlags(analytesToCalibrate, true, true, false);
			Calibration.CalibrationDate = DateTime.Now;
            // The same timestamp is used as the calibration date and the experiment start. The
            // total calibration time near the end is measured from it.
            CurrentData.ExperimentStartTime = Calibration.CalibrationDate;
			CurrentData.InstrumentSerialNumber = InstrumentSerialNumber;
			Calibration.CartridgeBarcode = ControllerBarcode.CurrentCartridgeBarcode;
			Calibration.CartridgeType = ControllerBarcode.GetCartridgeType();
			Calibration.CartridgeSerial = ControllerBarcode.GetCartridgeSerial();
			Calibration.CartridgeLot = ControllerBarcode.GetCartridgeLot();
			Calibration.InstrumentSerial = InstrumentSerialNumber;
            bool DoKsvTempCorrection = false;
            double TempVal = ControllerTemperature.TrayHeaterSetTemperature;
            double TempTol = ConfigurationService.Get<double>(ConfigurationSetting.TrayTemperatureTolerance);

            // The Ksv temperature correction is enabled for any heater set point other than
            // exactly 37.00. For example, 36.99 enables it.
            if (TempVal != 37.00)
                DoKsvTempCorrection = true;

            _currentAssay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection = DoKsvTempCorrection;
            _currentAssay.AssayDataSet.EnvironmentDataModifiers.Temperature = TempVal;
            _currentAssay.AssayDataSet.EnvironmentDataModifiers.TemperatureTolerance = TempTol;

            // The method number stored on the assay records which algorithm ran. The same
            // UseNewCalibration flag also chooses the engines' mode and the number of fine points
            // below.
            if (CalibData.UseNewCalibration)
                _currentAssay.AssayDataSet.CalibrationMethod = 2;
            else
                _currentAssay.AssayDataSet.CalibrationMethod = 1;

			DateTime StartTime = DateTime.Now;

			if (ControllerCommunication.SimulationMode)
			{
                // In simulation, each analyte's LED target is set to the value GetLEDTarget
                // returns for it.
                foreach (string s in analytesToCalibrate)
                { 
                    SetLEDTarget(s, GetLEDTarget(s));
                }
			}

			// just to make sure there are no LEDs currently on
			ControllerEO.AllLEDOff();


            // In simulation, a LED or pre-calibration run with no cartridge detected forces a
            // cartridge load, so the later steps have a cartridge state to work with.
            if (CalibData.DoLed || CalibData.DoPreCalibration)
            {
                if ((!CartridgeDetected) && ControllerCommunication.SimulationMode)
                    CalibData.LoadCartridge = true;
            }

            if (CalibData.LoadCartridge)
            {
                // The user places the cartridge when asked under the load request of the tests' loads (048 LoadCartridge), which
                // the status widget shows; asked under None, no dialog showed it and the calibration waited for ever.
                LoadCartridgeInfo LoadCartridgeData = new LoadCartridgeInfo(CalibData.ReadBarcode, true, true, false, "", ClientAttentionRequest.LoadCartridge, true, false, true, "", true);
                this.ExecuteLoadCartridge(LoadCartridgeData);
            }


            // The calibrant plate is marked as loaded whether or not a load was requested here.
            this.CalibrantPlateLoaded = true;

			// Most later failure checks report the calibration as completed with a failure code.
			// This first check does not, because no completion report is sent on this path.
			if (MonitorInstrument(false))
			{
                this.ControllerCommunication.PublishError("ControllerBase.Calibrate; MonitorInstrument returned true.");
                this.EndAction(false, 10);
			    Calibrating = false;
                if (CalibData.ThrowError)
                    throw new XFEApplicationException("Load Cartridge failure", XFEApplicationExceptionType.LoadCartridgeFailure);
                else
                    this.WaitForUserAction("", false, ClientAttentionRequest.CriticalError, "Load Cartridge failure");
			    return;
			}

            if (CalibData.DoPreCalibration)
            {
                // A true result means the pre-calibration ended early without throwing. Exceptions
                // from ExecutePreCalibration are not caught here, so they leave this method
                // directly without EndAction or clearing Calibrating.
                if(this.ExecutePreCalibration(CalibData))
                {
                    EndAction(false);
                    Calibrating = false;
                    if (! this.RunningProtocol)
                    { 
                        TimeSpan Duration = DateTime.Now - StartTime;
                        this.doControllerCalibrationCompleted(false,
                                                        CalibrationCompletionCode.AutoZeroIntercationAborted,
                                                        "Duration : " + Duration.TotalMinutes.ToString("F2") + "min",
                                                        false,
                                                        null);
                    }
                    if (CalibData.ThrowError)
                        throw new XFEApplicationException("AutoZero failure", XFEApplicationExceptionType.AutoZeroFailure);
                    return;
                }
            }


            // The X stage is moved to its middle position for every run. The Z stage is moved only
            // when LED calibration is requested.
            this.ControllerMotor.XMotorPosition = MotorPosition.MiddlePosition;

            if (MonitorInstrument(false))
            {
                this.ControllerCommunication.PublishError("ControllerBase.Calibrate; MonitorInstrument returned true.");
                EndAction(false, 10);
                Calibrating = false;
                TimeSpan Duration = DateTime.Now - StartTime;
                if (CalibData.AddToCurrentAssay)
                {

                    SendCalibrationToCurrentAssay(false);
                    this.doControllerCalibrationCompleted(false,
                                                    CalibrationCompletionCode.AutoZeroIntercationAborted,
                                                    "Duration : " + Duration.TotalMinutes.ToString("F2") + "min",
                                                    false,
                                                    null);
                }

                if (CalibData.ThrowError)
                    throw new XFEApplicationException("AutoZero failure", XFEApplicationExceptionType.AutoZeroFailure);
                else
                    this.WaitForUserAction("", false, ClientAttentionRequest.CriticalError, "AutoZero failure");
                return;
            }

            if (CalibData.DoLed)
            { 
                this.ControllerMotor.ZMotorPosition = MotorPosition.MiddlePosition;
            }

            if (MonitorInstrument(false))
            {
                this.ControllerCommunication.PublishError("ControllerBase.Calibrate; MonitorInstrument returned true.");
                EndAction(false, 11);

                TimeSpan Duration = DateTime.Now - StartTime;
                Calibrating = false;
                if (CalibData.AddToCurrentAssay)
                {

                    SendCalibrationToCurrentAssay(false);
                    this.doControllerCalibrationCompleted(false,
                                                    CalibrationCompletionCode.AutoZeroIntercationAborted,
                                                    "Duration : " + Duration.TotalMinutes.ToString("F2"),
                                                    false,
                                                    null);
                }

                if (CalibData.ThrowError)
                    throw new XFEApplicationException("AutoZero failure", XFEApplicationExceptionType.AutoZeroFailure);
                else
                    this.WaitForUserAction("", false, ClientAttentionRequest.CriticalError, "AutoZero failure");
                return;
            }

            // everything including offset, fine and gain calibration
            // that use smtray will get conducted with smtray at middle position

            DateTime Now = DateTime.Now;
            // Now and CommandsTime are captured once and shared by the offset and coarse LED
            // items. CommandsTime is measured from the protocol start, not from the calibration
            // start.
            TimeSpan CommandsTime = Now - this._protocolStartTime;
            System.Threading.Thread.Sleep(50);

            // If reading the tray temperature throws, it is read once more after 50 ms. A second
            // failure propagates out of the method.
            try
            {
                Calibration.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
                if (CalibData.AddToCurrentAssay)
                {
                    _currentAssay.AssayDataSet.CalibrationStartTemperature = Calibration.Temperature;
                    _currentAssay.AssayDataSet.CalibrationValidityPercentage = this.CalibrationConfig.ValidityPercentage;
                    _currentAssay.AssayDataSet.CalibrationFinalValidityPercentage = this.CalibrationConfig.FinalValidityPercentage;
                    _currentAssay.AssayDataSet.CalibrationNumPoints = this.CalibrationConfig.NumCalibrationPoints;
                }

            }
            catch (Exception)
            {
                // On the retry, only the start temperature is copied to the assay. The validity
                // percentages and the number of points are not set on this path.
                System.Threading.Thread.Sleep(50);
                Calibration.Temperature = ControllerTemperature.CurrentSampleTrayTemperature;
                if (CalibData.AddToCurrentAssay)
                {
                    _currentAssay.AssayDataSet.CalibrationStartTemperature = Calibration.Temperature;
                }
            }

			if (CalibData.DoOffset)
			{
                TraceHelper.WriteInfo("ExecuteCalibrate; DOING CALIBRATION OFFET");
                try
                {
                    CControllerProtocolItemStatus protocolItemStatus = new
                     CControllerProtocolItemStatus(
                     ProtocolSubInstruction.OffsetCalibrate, 
                     CommandsTime,
                     Now,
                     this._calibrationCommandIndex,
                     "OffsetCalibrate",
                     (int)(this.ControllerEO.NumChannelsPerAnalyte*ControllerEO.GetAvailableAnalytes().Count),
                     "");
                    this.doControllerNextProtocolItem(protocolItemStatus, true);
                
                    this.AutoZeroCalibrationEngine.CreateDebugFile = CreateCalibrationDebugFile;
                    // The autozero runs at the tray temperature read at this moment, for the
                    // requested analytes only.
                    CalibrationCompletionCode res = this.AutoZeroCalibrationEngine.DoAutozero(ControllerTemperature.CurrentSampleTrayTemperature, analytesToCalibrate, CalibData.ManualOffsetCalibration, null, CalibData.UseNewCalibration);

                    if (res != CalibrationCompletionCode.AutoZeroSuccess)
                    {
                        this.ControllerCommunication.PublishError("ControllerBase.Calibrate; Autozero returned an error {0}", res);
                        this.EndAction(false, 12);
                        Calibrating = false;
                        TimeSpan Duration = DateTime.Now - StartTime;
                        if (CalibData.AddToCurrentAssay)
                        {

                            SendCalibrationToCurrentAssay(false);
                            this.doControllerCalibrationCompleted(false,
                                                            res,
                                                            "Autozero returned an error. Duration : " + Duration.TotalMinutes.ToString("F2") + "min",
                                                            false,
                                                            null);
                        }
                        string ErrorString = "Critical error during the Dark Offset Calibration: " + res.ToString() + ". The assay cannot continue.";
                        // This throw is inside the try block. The catch below therefore handles
                        // it, runs its own EndAction and completion report a second time, and
                        // throws a new exception that carries this message.
                        if (CalibData.ThrowError)
                            throw new XFEApplicationException(ErrorString, XFEApplicationExceptionType.AutoZeroFailure);
                        else
                            this.WaitForUserAction("", false, ClientAttentionRequest.CriticalError, ErrorString);
                        return;

                    }

                }
                catch (Exception Ex)
                {
                    // This catch handles both engine exceptions and the failure exception thrown
                    // just above. In every case it ends the action with AutoZeroException, or
                    // rethrows when ThrowError is set.
                    this.ControllerCommunication.PublishError("ControllerBase.Calibrate; Exception Caught. Ending Assay  {0} {1}", Ex.Message, Ex.InnerException);
                    this.EndAction(false, 13);
                    Calibrating = false;
                    TimeSpan Duration = DateTime.Now - StartTime;
                    if (CalibData.AddToCurrentAssay)
                    {

                        SendCalibrationToCurrentAssay(false);
                        this.doControllerCalibrationCompleted(false,
                                                        CalibrationCompletionCode.AutoZeroException,
                                                        "Autozero Error thrown. Duration : " + Duration.TotalMinutes.ToString("F2"),
                                                        false,
                                                        null);

                    }
                    if (CalibData.ThrowError)
                        throw new XFEApplicationException(Ex.Message, XFEApplicationExceptionType.AutoZeroFailure);
                    else
                        this.WaitForUserAction("", false, ClientAttentionRequest.CriticalError, Ex.Message);
                    return;
                }
                // The offset step is only reported as a success after DoAutozero returns
                // AutoZeroSuccess without throwing.
                this.doControllerProtocolItemCompleted(ProtocolSubInstruction.OffsetCalibrate, "Success", -1);

			}


            if (CalibData.DoLed)
            {
                try
                {
                    CControllerProtocolItemStatus protocolItemStatus = new
                     CControllerProtocolItemStatus(
                     ProtocolSubInstruction.CoarseCalibrate,
                     CommandsTime,
                     Now,
                     this._calibrationCommandIndex,
                     "CoarseCalibrate",
                     (int)(this.ControllerEO.NumWellsPerAnalyte * ControllerEO.GetAvailableAnalytes().Count),
                     "");
                    this.doControllerNextProtocolItem(protocolItemStatus, true);

                    TraceHelper.WriteInfo("ExecuteCalibrate; DOING CALIBRATION LED");
                    AutoLEDCalibrationEngine.CreateDebugFile = this._createCalibrationDebugFile;

                    // get rid of any value left over in the default start values -
                    // for this XFE pH coarse x may be as low as 25
                    AutoLEDCalibrationEngine.O2StartDefault = this.InstrumentConfigurationData.Calibration.O2StartLEDValue;
                    AutoLEDCalibrationEngine.pHStartDefault = this.InstrumentConfigurationData.Calibration.pHStartLEDValue;

                    // If an abort was requested, the LED engine is never called. This default code
                    // is then not AutoLEDSuccess, so the failure branch below runs.
                    CalibrationCompletionCode res = CalibrationCompletionCode.AutoZeroIntercationAborted;
                    if (!EndCurrentAction) 
                    {
                        res = AutoLEDCalibrationEngine.DoAutoLED(analytesToCalibrate, CalibData.ManualLEDCalibration, CalibData.AcceptSaturation, CalibData.UseNewCalibration);
                        this.InstrumentConfigurationData.Calibration.O2StartLEDValue = AutoLEDCalibrationEngine.O2StartDefault;
                        this.InstrumentConfigurationData.Calibration.pHStartLEDValue = AutoLEDCalibrationEngine.pHStartDefault;
                        this.InstrumentType.SaveCalibrationSettings();
                    }
                    if (res != CalibrationCompletionCode.AutoLEDSuccess)
                    {
                        // Every LED failure path turns all LEDs off first, so no LED is left lit
                        // after an abort.
                        this.ControllerCommunication.PublishError("ControllerBase.Calibrate; AutoLED returned an error");
                        ControllerEO.AllLEDOff();
                        EndAction(false, 14);
                        Calibrating = false;
                        TimeSpan Duration = DateTime.Now - StartTime;
                        if (CalibData.AddToCurrentAssay)
                        {

                            SendCalibrationToCurrentAssay(false);
                            this.doControllerCalibrationCompleted(false,
                                                            res,
                                                            "AutoLED returned an error. Duration : " + Duration.TotalMinutes.ToString("F2") + "min",
                                                            false,
                                                            null);
                        }
                        if (CalibData.ThrowError)
                            throw new XFEApplicationException("AutoLED failure", XFEApplicationExceptionType.AutoLEDFailure);
                        else
                            this.WaitForUserAction("", false, ClientAttentionRequest.CriticalError, "Autoled Failure");
                        return;

                    }

                }
                catch (Exception Ex)
                {
                    this.ControllerCommunication.PublishError("ControllerBase.Calibrate; AutoLED Error thrown {0}", Ex.Message);
                    ControllerEO.AllLEDOff();
                    EndAction(false, 15);
                    Calibrating = false;
                    TimeSpan Duration = DateTime.Now - StartTime;
                    if (CalibData.AddToCurrentAssay)
                    {

                        SendCalibrationToCurrentAssay(false);
                        this.doControllerCalibrationCompleted(false,
                                                        CalibrationCompletionCode.AutoLEDException,
                                                        "AutoLED Error thrown. Duration : " + Duration.TotalMinutes.ToString("F2"),
                                                        false,
                                                        null);

                    }
                    // When ThrowError is off, this catch returns without calling
                    // WaitForUserAction, unlike the other failure paths.
                    if (CalibData.ThrowError)
                        throw new XFEApplicationException("AutoLED failure " + Ex.Message, XFEApplicationExceptionType.AutoLEDFailure);
                    return;
                } // end catch 
                this.doControllerProtocolItemCompleted(ProtocolSubInstruction.CoarseCalibrate, "Success", -1);
                // CommandsTime is refreshed after the coarse step, so the fine and gain items
                // report elapsed time from the protocol start at this point.
                CommandsTime = DateTime.Now - this._protocolStartTime;

                // when using new algorithm we don't use fine LED so you always need new points
                MeasureInfo MeasureData;
                // The new algorithm always takes 10 measurement points. The other algorithm takes
                // CalibrationConfig.NumCalibrationPoints.
                if (CalibData.UseNewCalibration)
                    MeasureData = new MeasureInfo(analytesToCalibrate, 10, 800, CalibData.ManualLEDCalibration, true, true, true);
                else
                    MeasureData = new MeasureInfo(analytesToCalibrate, CalibrationConfig.NumCalibrationPoints, 800, CalibData.ManualLEDCalibration, true, false, true);
                CControllerProtocolItemStatus fineCalibrateStatus = new
                 CControllerProtocolItemStatus(
                    ProtocolSubInstruction.FineCalibrate,
                    CommandsTime,
                    DateTime.Now,
                    this._calibrationCommandIndex,
                    "FineCalibrate",
                    (int)MeasureData.Duration,
                    "");

                this.doControllerNextProtocolItem(fineCalibrateStatus, true);
                try
                {
                    DateTime StartTimeMeasure = DateTime.Now;
                    // The wall-clock time of the fine measurement is passed to the LED engine as
                    // CalibFineDuration.
                    ExecuteMeasure(MeasureData);
                    DateTime EndTimeMeasure = DateTime.Now;
                    AutoLEDCalibrationEngine.CalibFineDuration = EndTimeMeasure - StartTimeMeasure;
                }
                catch (Exception Ex)
                {
                    this.ControllerCommunication.PublishError("XFeControllerBase.Calibrate; Exception Caught. Ending Assay  {0} {1}", Ex.Message, Ex.InnerException);
                    TimeSpan Duration = DateTime.Now - StartTime;
                    ControllerEO.AllLEDOff();
                    EndAction(false, 16);
                    Calibrating = false;
                    if (CalibData.AddToCurrentAssay)
                    {
                        SendCalibrationToCurrentAssay(false);
                        this.doControllerCalibrationCompleted(false,
                                                        CalibrationCompletionCode.FineCalibrateException,
                                                        "DoMeasure Error thrown. Duration : " + Duration.TotalMinutes.ToString("F2") + "min",
                                                        false,
                                                        null);

                    }
                    if (CalibData.ThrowError)
                        throw new XFEApplicationException("Fine AutoLED failure: " + Ex.Message, XFEApplicationExceptionType.AutoLEDFailure);
                    else
                        this.WaitForUserAction("", false, ClientAttentionRequest.CriticalError, Ex.Message);
                    return;
                } // end catch

                this.doControllerProtocolItemCompleted(ProtocolSubInstruction.FineCalibrate, "Success", -1);
            }

            // The LEDs are turned off here even when the LED steps were skipped, so the gain
            // adjustment starts with every LED off.
            ControllerEO.AllLEDOff();

            CControllerProtocolItemStatus gainCalibrateStatus = new
              CControllerProtocolItemStatus(
              ProtocolSubInstruction.GainCalibrate,
              CommandsTime,
              DateTime.Now,
              this._calibrationCommandIndex,
              "GainCalibrate",
              0,
              "");
            this.doControllerNextProtocolItem(gainCalibrateStatus, true);

            // The gain adjustment runs whatever steps were selected. It is not wrapped in a try,
            // so its exceptions leave the method without EndAction or clearing Calibrating.
            ExecuteReferenceGainAdjust(CalibData.AnalytesToCalibrate);

            this.doControllerProtocolItemCompleted(ProtocolSubInstruction.GainCalibrate, "Success", -1);

            // Total time is measured from the calibration start, which already includes any
            // pre-calibration soak.
            TimeSpan TotalCalibTime = DateTime.Now - Calibration.CalibrationDate;

            if (CalibData.AddToCurrentAssay)
            {
                // Minutes are stored with the invariant culture, so 12.5 minutes is saved as
                // "12.5" whatever the machine's locale.
                this._configurationService.Set(ConfigurationSetting.CalibrationTime, TotalCalibTime.TotalMinutes.ToString(CultureInfo.InvariantCulture),"");
                this._configurationService.SaveInstrumentConfigurationData();

                //Have to add to Current assay, as it's the one being observed by the controller status object.
                SendCalibrationToCurrentAssay(true);
                // The end temperature uses the same rule as the start: one retry after 50 ms, and
                // a second failure propagates.
                try
                {
                    _currentAssay.AssayDataSet.CalibrationEndTemperature = ControllerTemperature.CurrentSampleTrayTemperature;
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(50);
                    _currentAssay.AssayDataSet.CalibrationEndTemperature = ControllerTemperature.CurrentSampleTrayTemperature;
                }
                TimeSpan Duration = DateTime.Now - StartTime;
                // Success is reported with AutoLEDSuccess even when LED calibration was not
                // requested. The populated Calibration object is passed along only on this path.
                this.doControllerCalibrationCompleted(true,
                                                CalibrationCompletionCode.AutoLEDSuccess,
                                                "Duration : " + Duration.TotalMinutes.ToString("F2") + "min",
                                                false,
                                                this.Calibration);


            }
			// Without AddToCurrentAssay, a successful run only clears Calibrating and ends the
			// action, and no completion event is raised.
			Calibrating = false;

            EndAction(true);
		}
		#endregion
    }
    #endregion
}
