/*
 * Runs equilibration cycles on the instrument. Each loop mixes the plate using agitator settings
 * taken from the plate type or, failing that, from the instrument configuration. It then waits
 * and, if measureTime is at least one second, measures and saves the assay. RunEquilibrate is the
 * protocol-driven variant: when fromProtocol is true it reports item start and completion, and in
 * protocol mode it signals aborts by throwing XFEApplicationException. Equilibrate wraps the same
 * loop in StartAction/EndAction with an ActionEngine progress display and ends the action on
 * abort. Both methods put the motor's agitation parameters back to the configured values and turn
 * AutoSave back on after each mix.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows.Forms;

using CommonServiceLocator;

using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;

namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    {
        #region Methods

        /// <summary>
        /// Every duration is truncated to whole seconds, and a step whose truncated value is zero
        /// is skipped. With loopCount of zero or less, no loop runs and only the start and
        /// completion reports are sent. The ref flags belong to the caller and are cleared here, so
        /// a usage increase and the first-measure info happen once across repeated calls.
        /// </summary>
        public virtual void RunEquilibrate(int loopCount, TimeSpan mixTime, TimeSpan waitTime, TimeSpan measureTime, 
                                                    ref bool IncreaseUsage, ref bool FirstMeasure, bool fromProtocol = true)
        {

            TraceHelper.WriteInfo("RunEquilibrate; RunEquilirate was called {0} {1} {2} {3}",
                        loopCount, mixTime, waitTime, measureTime);

            // Calcule le temps passé depuis le début du protocol
            DateTime protocolItemStartTime = DateTime.Now;
            // Elapsed time since _protocolStartTime is sent with the item status; for example, a
            // protocol started at 10:00:00 and reaching this point at 10:02:30 reports 00:02:30.
            TimeSpan protocolItemStartTimeFromBeginning = (protocolItemStartTime - _protocolStartTime);

            CControllerProtocolItemStatus itemStartStatus = new CControllerProtocolItemStatus((int)ProtocolSubInstruction.Equilibrate,
                                                                protocolItemStartTimeFromBeginning, protocolItemStartTime,
                                                                1, "Equilibrate", 0, string.Empty);
            if (fromProtocol)
            {
                // The start status is only published in protocol mode; a direct call (fromProtocol
                // false) runs silently apart from trace output.
                doControllerNextProtocolItem(itemStartStatus, true);
            }

            if (IncreaseUsage)
            {
                // IncreaseUsage is reset right after the barcode usage increase, so a caller
                // passing the same variable into later calls does not count the barcode again.
                IncreaseBarcodeUsage();
                IncreaseUsage = false;
            }

            long value;
            // The plate type is read once, before the loop, so every loop uses the same agitator
            // settings source.
            string plateTypeBarcode = _controllerBarcode.GetPlateType();
            for (int j = 0; j < loopCount; j++)
            {
                // Truncation drops fractions: a mixTime of 90.7 s gives 90, and anything under 1 s
                // gives 0, which skips Mix.
                value = (long)mixTime.TotalSeconds;

                TraceHelper.WriteInfo("RunEquilibrate; Mix {0}", value);

                //Agitator Parameters(Load)
                int agitatorSpeed = 0;
                int agitatorStrokeLength = 0;
                int agitatorDwellTime = 0;
                _controllerMotor.AutoSave = false; //Turn off AutoSave
                // If the plate type is unknown, all three values stay 0 and fall through to the
                // configuration defaults below.
                if (PlateService.IsPlateTypeAvailable(plateTypeBarcode))
                {
                    agitatorSpeed = PlateService.AgitateSpeedFromPlateType(plateTypeBarcode);
                    agitatorStrokeLength = PlateService.StrokeLengthFromPlateType(plateTypeBarcode);
                    agitatorDwellTime = PlateService.DwellTimeFromPlateType(plateTypeBarcode);
                }

                // Zero means "not set" for each value independently; for example, a plate type
                // with speed 0 but stroke length 12 gets the configured speed and keeps stroke
                // length 12.
                if (agitatorSpeed == 0)
                {
                    agitatorSpeed = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.Speed;
                }
                if (agitatorStrokeLength == 0)
                {
                    agitatorStrokeLength = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.StrokeLength;
                }
                if (agitatorDwellTime == 0)
                {
                    agitatorDwellTime = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.DwellTime;
                }
                // A value is written to the motor only if it is nonzero; if both plate type and
                // configuration give 0, the motor keeps whatever it already had.
                if (agitatorSpeed != 0)
                    _controllerMotor.AgitationSpeed = agitatorSpeed;
                if (agitatorStrokeLength != 0)
                    _controllerMotor.AgitationStrokeLength = agitatorStrokeLength;
                if (agitatorDwellTime != 0)
                    _controllerMotor.AgitationDwellTime = agitatorDwellTime;
                try
                {
                    if (value > 0)
                    {
                        this.Mix(value);
                    }
                }
                catch (Exception ex)
                {

                    //Agitator Parameters(Restore)
                    if (agitatorSpeed != 0)
                        _controllerMotor.AgitationSpeed = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.Speed;
                    // The restore writes the configured values, not the motor's values from before
                    // this call, and only for parameters that were set above.
                    if (agitatorStrokeLength != 0)
                        _controllerMotor.AgitationStrokeLength = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.StrokeLength;
                    if (agitatorDwellTime != 0)
                        _controllerMotor.AgitationDwellTime = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.DwellTime;
                    // AutoSave is turned back on before the exception leaves the method, so a
                    // failed mix does not leave it switched off.
                    _controllerMotor.AutoSave = true; //Turn on AutoSave
                    throw ex;

                }
               
                //Agitator Parameters(Restore)
                if (agitatorSpeed != 0)
                    _controllerMotor.AgitationSpeed = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.Speed;
                if (agitatorStrokeLength != 0)

                    _controllerMotor.AgitationStrokeLength = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.StrokeLength;
                if (agitatorDwellTime != 0)
                    _controllerMotor.AgitationDwellTime = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.DwellTime;

                // The same restore runs on the normal path, so each loop starts from configuration
                // values before the plate-type values are applied again.
                _controllerMotor.AutoSave = true; //Turn on AutoSave



                /// Surveille l'état du l'instruement (fond de plateau, couvercle ouvert, etc...) pour validé si l'assay 
                /// peux continuer normalement
                if (this.MonitorInstrument(false))
                {
                    // When monitoring reports a problem, the item is marked "Command Aborted" and
                    // the method throws whether or not fromProtocol is set. Abort completion here
                    // is reported even when fromProtocol is false.
                    ControllerCommunication.PublishError("ControllerBase.RunEquilibrate; Monitor Instrument returned true");
                    doControllerProtocolItemCompleted(ProtocolSubInstruction.Equilibrate, "Command Aborted", -1);
                    string sCause = "Unknown error";
                    // MonitoringError codes 1 to 3 pick a specific message; any other value keeps
                    // "Unknown error".
                    switch (MonitoringError)
                    {
                        case 1:
                            sCause = "Communication lost with instrument.";
                            break;
                        case 2:
                            sCause = "Assay was canceled.";
                            break;
                        case 3:
                            sCause = "Motor error during measure.";
                            break;
                    }

                    throw new XFEApplicationException(sCause, XFEApplicationExceptionType.MixFailure);
                }

                //Vérifie s'il est possible de continuer l'assay.
                //Attend un peu pour arrêter les vibrations...
                if (this.EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase.RunEquilibrate; End Operation was asked");
                    
                    // In protocol mode the method throws MixFailure; in direct mode it ends the
                    // action with EndAction(false, 280) and returns, skipping the wait, the
                    // measure and all remaining loops.
                    _controllerMotor.WaitWhileMoving(MotorAxis.Agitator);
                    if (fromProtocol)
                    {
                        doControllerProtocolItemCompleted(ProtocolSubInstruction.Equilibrate,
                                                                        "Command Aborted", -1);
                        throw new XFEApplicationException("Mix Not completed", XFEApplicationExceptionType.MixFailure);
                    }
                    else
                    {
                        EndAction(false, 280);
                    }

                    return;
                }
                //Fin du bloc 5

                value = (long)waitTime.TotalSeconds;
                TraceHelper.WriteInfo("RunEquilibrate; Wait {0}", value);

                // The wait and its abort check are wrapped so that any exception, including the
                // WaitFailure thrown inside, is rethrown to the caller.
                try
                {
                    if (value > 0)
                    {
                        this.Wait(value);
                    }
                    //Vérifie s'il est possible de continuer l'assay.
                    if (this.EndCurrentAction)
                    {
                       
                        ControllerCommunication.PublishError("ControllerBase.RunEquilibrate; End operation was called");
                        
                        // On abort after the wait, protocol mode throws WaitFailure and direct
                        // mode ends the action and returns, as after the mix.
                        if (fromProtocol)
                        {
                            doControllerProtocolItemCompleted(ProtocolSubInstruction.Equilibrate,
                                                                            "Command Aborted", -1);
                            throw new XFEApplicationException("Wait Not completed", XFEApplicationExceptionType.WaitFailure);
                        }
                        else
                        {
                            EndAction(false, 280);
                        }

                        return;
                    }
                    //Fin du bloc 5
                }
                catch (Exception ex)
                {
                    throw ex;
                }
             
                    // The measure step runs only when measureTime is at least one whole second;
                    // otherwise the loop goes straight on to its next mix.
                    value = (long)measureTime.TotalSeconds;
                    if (value > 0)
                    {
                        TraceHelper.WriteInfo("RunEquilibrate; Measure {0}", value);

                        // The measurement uses the current calibration descriptors and the
                        // truncated duration, with the remaining arguments fixed for every
                        // equilibrate measure.
                        MeasureInfo info = new MeasureInfo(
                                                    this.CalibrationConfig.Descriptors,
                                                    value,
                                                    800,
                                                    false,
                                                    false,
                                                    false,
                                                    false);
                        // Basic assay info (calibration date and cartridge and plate barcodes) is
                        // sent before the first measure of a protocol only; clearing FirstMeasure
                        // stops later calls from sending it again.
                        if (FirstMeasure && fromProtocol)
                        {
                            SendBasicInfoToAssay(_Calibration.CalibrationDate, _controllerBarcode.CurrentCartridgeBarcode,
                                                  _controllerBarcode.CurrentPlateBarcode);
                            FirstMeasure = false;
                        }

                        ExecuteMeasure(info);
                        // The measurement is marked valid only if no end was requested during
                        // ExecuteMeasure. The last RateSpan entry is flagged, so RateSpans must
                        // hold at least one entry at this point.
                        if (!this.EndCurrentAction)
                        {
                            _LastMeasureIsValid = true;
                            _currentAssay.AssayDataSet.RateSpans[_currentAssay.AssayDataSet.RateSpans.Count - 1].ValideRate = true;
                        }
                        // The assay is saved before the abort check, so data from an interrupted
                        // measurement is still persisted.
                        doSaveAssay(false);
                       
                        //Vérifie s'il est possible de continuer l'assay.
                        if (this.EndCurrentAction)
                        {
                            
                            ControllerCommunication.PublishError("ControllerBase.RunEquilibrate; End operation was called");
                            
                            // An abort after the measure is handled like one after the wait:
                            // protocol mode throws WaitFailure, direct mode calls EndAction(false,
                            // 280) and returns.
                            if (fromProtocol)
                            {
                                doControllerProtocolItemCompleted(ProtocolSubInstruction.Equilibrate,
                                                                               "Command Aborted", -1);
                                throw new XFEApplicationException("Wait Not completed", XFEApplicationExceptionType.WaitFailure);
                            }
                            else
                            {
                                EndAction(false, 280);
                            }
                            return;
                        }
                        //Fin du bloc 5
                      
                    }

            }
            // Normal completion, with an empty message, is reported only after all loops finish
            // without an abort or exception.
            if (fromProtocol)
            {
                doControllerProtocolItemCompleted(ProtocolSubInstruction.Equilibrate,string.Empty, -1);
            }
        }

        /// <summary>
        /// Runs the same mix/wait/measure loop as a standalone action, without protocol item
        /// reports, barcode usage counting or basic assay info. Every abort path calls
        /// EndAction(false, 280) and returns, with no exception thrown. Only a run that completes
        /// all loops calls EndAction(true, -1).
        /// </summary>
        public virtual void Equilibrate(int loopCount, TimeSpan mixTime, TimeSpan waitTime, TimeSpan measureTime)
        {
            TraceHelper.WriteInfo("Equilibrate; Equilirate was called {0} {1} {2} {3}",
                                   loopCount, mixTime, waitTime, measureTime);

            long value;

            const string ActionName = "Equilibrate";

            // StartAction must come before the loop, because each exit path calls EndAction to
            // close the action it opened.
            this.StartAction(ActionName);

            ActionEngine engine = new ActionEngine(ActionName, this.ControllerMonitoring, this.ControllerLCD);
            // The engine is put in progress mode for the whole run; it is not updated again inside
            // the loop.
            engine.StartActionProgressMode(ActionName, -1);

            // As in RunEquilibrate, the plate type is read once and reused for every loop.
            string plateTypeBarcode = _controllerBarcode.GetPlateType();

            for (int j = 0; j < loopCount; j++)
            {
                
                value = (long)mixTime.TotalSeconds;

                TraceHelper.WriteInfo("RunEquilibrate; Mix {0}", value);

                //Agitator Parameters(Load)
                int agitatorSpeed = 0;
                int agitatorStrokeLength = 0;
                int agitatorDwellTime = 0;
                // AutoSave is switched off here and back on in both the exception path and the
                // normal path, after the configured agitation values are restored.
                _controllerMotor.AutoSave = false; //Turn off AutoSave
                if (PlateService.IsPlateTypeAvailable(plateTypeBarcode))
                {
                    agitatorSpeed = PlateService.AgitateSpeedFromPlateType(plateTypeBarcode);
                    agitatorStrokeLength = PlateService.StrokeLengthFromPlateType(plateTypeBarcode);
                    agitatorDwellTime = PlateService.DwellTimeFromPlateType(plateTypeBarcode);
                }

                // A zero from the plate type falls back to the configured value, one parameter at
                // a time.
                if (agitatorSpeed == 0)
                {
                    agitatorSpeed = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.Speed;
                }
                if (agitatorStrokeLength == 0)
                {
                    agitatorStrokeLength = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.StrokeLength;
                }
                if (agitatorDwellTime == 0)
                {
                    agitatorDwellTime = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.DwellTime;
                }
                if (agitatorSpeed != 0)
                    _controllerMotor.AgitationSpeed = agitatorSpeed;
                if (agitatorStrokeLength != 0)
                    _controllerMotor.AgitationStrokeLength = agitatorStrokeLength;
                if (agitatorDwellTime != 0)
                    _controllerMotor.AgitationDwellTime = agitatorDwellTime;
                // An exception from Mix propagates after the agitator values are restored and
                // AutoSave is reset; EndAction is not called on that path.
                try
                {
                    if (value > 0)
                    {
                        this.Mix(value);
                    }
                }
                catch (Exception ex)
                {
                    //Agitator Parameters(Restore)
                    if (agitatorSpeed != 0)
                        _controllerMotor.AgitationSpeed = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.Speed;
                    if (agitatorStrokeLength != 0)
                        _controllerMotor.AgitationStrokeLength = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.StrokeLength;
                    if (agitatorDwellTime != 0)
                        _controllerMotor.AgitationDwellTime = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.DwellTime;
                    _controllerMotor.AutoSave = true; //Turn on AutoSave
                    throw ex;

                }

                //Agitator Parameters(Restore)
                if (agitatorSpeed != 0)
                    _controllerMotor.AgitationSpeed = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.Speed;
                if (agitatorStrokeLength != 0)

                    _controllerMotor.AgitationStrokeLength = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.StrokeLength;
                if (agitatorDwellTime != 0)
                    _controllerMotor.AgitationDwellTime = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.DwellTime;

                // From here each loop runs with the motor back on the configured agitation values.
                _controllerMotor.AutoSave = true; //Turn on AutoSave


                /// Surveille l'état du l'instruement (fond de plateau, couvercle ouvert, etc...) pour validé si l'assay 
                /// peux continuer normalement
                if (this.MonitorInstrument(false))
                {
                    // Unlike RunEquilibrate, a monitoring problem here ends the action and returns
                    // instead of mapping MonitoringError to a message and throwing.
                    ControllerCommunication.PublishError("ControllerBase.Interrupt; MonitorInstrument returned true.");
                    this.EndAction(false, 280);
                    return;
                }

                //Vérifie s'il est possible de continuer l'assay.
                //Attend un peu pour arrêter les vibrations...
                if (this.EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase.RunEquilibrate; End Operation was asked");
                    // The wait for the agitator to stop comes before EndAction, so the action is
                    // not closed while the agitator is still moving.
                    _controllerMotor.WaitWhileMoving(MotorAxis.Agitator);
                    this.EndAction(false, 280);
                    return;
                }
                //Fin du bloc 5

                value = (long)waitTime.TotalSeconds;
                TraceHelper.WriteInfo("RunEquilibrate; Wait {0}", value);

                // The wait here is not wrapped in a try block; any exception from Wait propagates
                // directly, without EndAction.
                if (value > 0)
                {
                    this.Wait(value);
                }
                //Vérifie s'il est possible de continuer l'assay.
                if (this.EndCurrentAction)
                {
                    ControllerCommunication.PublishError("ControllerBase.Interrupt; MonitorInstrument returned true.");
                    EndAction(false, 280);
                    return;
                }
                //Fin du bloc 5

                value = (long)measureTime.TotalSeconds;
                // A measureTime under one second skips measuring and saving for this loop.
                if (value > 0)
                {
                    TraceHelper.WriteInfo("RunEquilibrate; Measure {0}", value);

                    MeasureInfo info = new MeasureInfo(
                                                this.CalibrationConfig.Descriptors,
                                                value,
                                                800,
                                                false,
                                                false,
                                                false,
                                                false);
                    ExecuteMeasure(info);
                    if (!this.EndCurrentAction)
                    {
                        // The measurement is recorded as valid only when no end was requested
                        // during it; this needs at least one RateSpan entry, as in RunEquilibrate.
                        _LastMeasureIsValid = true;
                        _currentAssay.AssayDataSet.RateSpans[_currentAssay.AssayDataSet.RateSpans.Count - 1].ValideRate = true;
                    }
                    // The assay is saved even when the measure was interrupted, before the abort
                    // check ends the action.
                    doSaveAssay(false);
                   
                    //Vérifie s'il est possible de continuer l'assay.
                    if (this.EndCurrentAction)
                    {
                        ControllerCommunication.PublishError("ControllerBase.Interrupt; MonitorInstrument returned true.");
                        EndAction(false, 280);
                        return;
                    }
                   
                }

            }
            // Success is reported only after every loop completed; all early exits have already
            // called EndAction(false, 280).
            this.EndAction(true, -1);
        }

        #endregion
    }
}
