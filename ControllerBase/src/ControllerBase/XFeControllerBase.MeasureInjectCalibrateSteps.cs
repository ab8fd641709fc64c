/*
 * Runs three kinds of protocol steps on the instrument: timed measurement cycles, port injections
 * and sensor calibration. RunMeasure repeats a cycle of optional mix, wait and measure steps, then
 * an optional pause with equilibration, re-reading its timings and loop count from the running
 * instruction on every pass. RunInjection maps the instruction's ports to indexes, injects, and
 * can hand over to RunMeasure with the same flags. RunCalibrate runs the calibration, checks its
 * results and asks the user before going on. Every step publishes a status before it starts and a
 * completion after it ends, and checks EndCurrentAction to abort with an XFEApplicationException;
 * the ref flags IncreaseUsage and FirstMeasure carry one-time actions across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using XFECore;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure.Instrument;
using MIRONO.Infrastructure;
using System.Runtime.CompilerServices;
using MIRONO.Client.Domain.Assay;


namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    {
        /// <summary>
        /// CommandIndex counts from one and selects the running instruction. The passed mix, wait
        /// and measure times are only used when that instruction is neither a
        /// MeasurementInstruction nor an InjectionInstruction; otherwise they are re-read from it
        /// on every cycle. The two ref flags are cleared once their action has run, so the caller
        /// sees whether it happened.
        /// </summary>
        public virtual void RunMeasure(int CommandIndex, string InstructionName, int numCycles, long mixTime, long waitTime, long measTime, ref bool IncreaseUsage, ref bool FirstMeasure,IList<string> AnalytesSet = null)
        {
            TraceHelper.WriteInfo("RunMeasure; RunMeasure was called {0} {1} {2} {3}", numCycles, mixTime, waitTime, measTime);
            // Clearing the ref flag here means the same check before the first measurement is
            // skipped, so usage is counted at most once for each flag the caller holds.
            if (IncreaseUsage)
            {
                IncreaseBarcodeUsage();
                IncreaseUsage = false;
            }

            // The loop counter starts at zero and numCycles is the total shown; both are updated
            // at the end of each cycle.
            CControllerLoopStatus LoopStatus = new CControllerLoopStatus(0, numCycles);
            // Entry CommandIndex - 1, so command 1 reads entry 0.
            InstructionBase ib = _runningProtocolList[CommandIndex - 1];

            // With zero cycles, the item still gets a start status (code 1) and an end status
            // (code 6), half a second apart, so it appears as passed; no mix, wait or measure
            // runs.
            if (numCycles== 0)
            {
                DateTime tNow = DateTime.Now;
                TimeSpan Elapsed = tNow - _protocolStartTime;
                CControllerProtocolItemStatus tStatus = new CControllerProtocolItemStatus(1, Elapsed, tNow, CommandIndex, InstructionName);
                tStatus.AddLoopStatus(LoopStatus);

                doControllerNextProtocolItem(tStatus, true);
                System.Threading.Thread.Sleep(500);

                tStatus = new CControllerProtocolItemStatus(6, Elapsed, tNow, CommandIndex, InstructionName);
                tStatus.AddLoopStatus(LoopStatus);
                doControllerNextProtocolItem(tStatus, true);
                return;
            }

            
            try
            {
                // numCycles is reassigned from the instruction's LoopCount at the end of each
                // pass, so the bound can change mid-run: with 3 cycles and LoopCount set to 5
                // after the first pass, i runs from 0 to 4.
                for(int i = 0; i < numCycles; i++)
                {
                    // Runs before any status for this cycle is published.
                    PauseProtocolWhileEditing();
                    DateTime tNow = DateTime.Now;
                    TimeSpan Elapsed = tNow - _protocolStartTime;
                    CControllerProtocolItemStatus tStatus = new CControllerProtocolItemStatus(1, Elapsed, tNow, CommandIndex, InstructionName);
                    tStatus.AddLoopStatus(LoopStatus);
                    // Kept in a field so other members can read the status of the cycle now
                    // running.
                    _currentProtocolItemStatus = tStatus;
                    doControllerNextProtocolItem(tStatus, true);
                    System.Threading.Thread.Sleep(500);

                    // Reading the time again on every pass lets a changed instruction take effect
                    // on the next cycle. The cast truncates, so a 90.7 second mix becomes 90.
                    if (ib is MeasurementInstruction)
                    {
                        mixTime = (long)((ib as MeasurementInstruction).MixTime.TotalSeconds);
                    }
                    else if (ib is InjectionInstruction)
                    {
                        mixTime = (long)((ib as InjectionInstruction).MixTime.TotalSeconds);
                    }

                    if (mixTime > 0)
                    {
                        tNow = DateTime.Now;
                        Elapsed = tNow - _protocolStartTime;
                        int agitateSpeed = 0;
                        int strokeLen = 0;
                        int dwellTime = 0;
                        // AutoSave is off while the agitator is given temporary settings and is
                        // set back to true on both the success and the failure path below.
                        _controllerMotor.AutoSave = false;
                        string _plateType = _controllerBarcode.GetPlateType();
                        // Plate-specific values are used when the plate type is known; any that
                        // stay zero fall back to the Agitator section of the instrument
                        // configuration.
                        if (PlateService.IsPlateTypeAvailable(_plateType))
                        {
                            agitateSpeed = PlateService.AgitateSpeedFromPlateType(_plateType);
                            strokeLen = PlateService.StrokeLengthFromPlateType(_plateType);
                            dwellTime = PlateService.DwellTimeFromPlateType(_plateType);
                        }

                        if (agitateSpeed == 0)
                        {
                            agitateSpeed = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.Speed;
                        }
                        if (strokeLen == 0)
                        {
                            strokeLen = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.StrokeLength;
                        }
                        if (dwellTime == 0)
                        {
                            dwellTime = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.DwellTime;
                        }

                        // Only non-zero values are written, so a value that is zero from both
                        // sources leaves the motor setting as it was.
                        if (agitateSpeed != 0)
                        {
                            _controllerMotor.AgitationSpeed = agitateSpeed;
                        }
                        if (strokeLen != 0)
                        {
                            _controllerMotor.AgitationStrokeLength = strokeLen;
                        }
                        if (dwellTime != 0)
                        {
                            _controllerMotor.AgitationDwellTime = dwellTime;
                        }

                        tStatus = new CControllerProtocolItemStatus(3, Elapsed, tNow, CommandIndex, InstructionName);
                        tStatus.AddLoopStatus(LoopStatus);
                        doControllerNextProtocolItem(tStatus, true);
                        TraceHelper.WriteInfo("RunMeasure; Mix {0}", mixTime);
                        // If Mix throws, each setting that was changed is set back to its
                        // configuration value and AutoSave is turned on again before the exception
                        // is rethrown.
                        try
                        {
                            if (mixTime > 0)
                            {
                                Mix(mixTime);
                            }
                        }
                        catch(Exception e)
                        {
                            if (agitateSpeed != 0)
                            {
                                _controllerMotor.AgitationSpeed = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.Speed;
                            }
                            if (strokeLen != 0)
                            {
                                _controllerMotor.AgitationStrokeLength = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.StrokeLength;
                            }
                            if (dwellTime != 0)
                            {
                                _controllerMotor.AgitationDwellTime = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.DwellTime;
                            }
                            _controllerMotor.AutoSave = true;
                            throw e;
                        }

                        // Same restore as the failure path: only values that were written above
                        // are reset to the configuration values.
                        if (agitateSpeed != 0)
                        {
                            _controllerMotor.AgitationSpeed = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.Speed;
                        }
                        if (strokeLen != 0)
                        {
                            _controllerMotor.AgitationStrokeLength = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.StrokeLength;
                        }
                        if (dwellTime != 0)
                        {
                            _controllerMotor.AgitationDwellTime = (_configurationService.InstrumentConfigurationData as XfeConfigurationData).Agitator.DwellTime;
                        }
                        _controllerMotor.AutoSave = true;

                        // Three checks run in order after mixing: instrument monitor, requested
                        // end, card tray interlock. Each reports the mix as completed with a
                        // reason and throws a MixFailure.
                        if (MonitorInstrument(false))
                        {
                            this.ControllerCommunication.PublishError("ControllerBase.RunMeasure; Monitor Instrument returned true");
                            doControllerProtocolItemCompleted(ProtocolSubInstruction.Mix, "Command Aborted");
                            throw new XFEApplicationException("Mix Not completed", XFEApplicationExceptionType.MixFailure);
                        }
                        if (EndCurrentAction)
                        {
                            this.ControllerCommunication.PublishError("ControllerBase.RunMeasure; End operation was asked");
                            // The card tray is allowed to stop moving before the abort is
                            // reported.
                            _controllerMotor.WaitWhileMoving(MotorAxis.CardTray);
                            doControllerProtocolItemCompleted(ProtocolSubInstruction.Mix, "Command Aborted");
                            throw new XFEApplicationException("Mix Not completed", XFEApplicationExceptionType.MixFailure);
                        }

                        MotorStatus eStatus = _controllerMotor.GetMotorStatus(MotorAxis.CardTray);
                        if(eStatus == MotorStatus.InterlockError)
                        {
                            this.ControllerCommunication.PublishError("ControllerBase.RunMeasure; Interlock error {0}", eStatus.ToString());
                            doControllerProtocolItemCompleted(ProtocolSubInstruction.Mix, "Interlock error");
                            throw new XFEApplicationException("Mix failure Throw 2", XFEApplicationExceptionType.MixFailure);
                        }

                        doControllerProtocolItemCompleted(ProtocolSubInstruction.Mix, "");
                    }
                    // Called after the mix, wait and measure stages alike, so it runs three times
                    // per cycle even when a stage is skipped because its time is zero.
                    DoProtocolChanges(true);
                    if (ib is MeasurementInstruction)
                    {
                        waitTime = (long)((ib as MeasurementInstruction).WaitTime.TotalSeconds);
                    }
                    else if(ib is InjectionInstruction)
                    {
                        waitTime = (long)((ib as InjectionInstruction).WaitTime.TotalSeconds);
                    }

                    // A wait stage publishes status code 4, waits, then reports completion or
                    // aborts with a WaitFailure.
                    if (waitTime > 0)
                    {
                        tNow = DateTime.Now;
                        Elapsed = tNow - _protocolStartTime;
                        tStatus = new CControllerProtocolItemStatus(4, Elapsed, tNow, CommandIndex, InstructionName);
                        tStatus.AddLoopStatus(LoopStatus);
                        doControllerNextProtocolItem(tStatus, true);
                        TraceHelper.WriteInfo("RunMeasure; Wait {0}", waitTime);
                        Wait(waitTime);

                        if (EndCurrentAction)
                        {
                            this.ControllerCommunication.PublishError("ControllerBase.RunMeasure; End operation was asked");
                            doControllerProtocolItemCompleted(ProtocolSubInstruction.Wait, "Command Aborted");
                            throw new XFEApplicationException("Wait Not completed", XFEApplicationExceptionType.WaitFailure);
                        }

                        doControllerProtocolItemCompleted(ProtocolSubInstruction.Wait, "");
                    }
                    DoProtocolChanges(true);
                    if (ib is MeasurementInstruction)
                    {
                        measTime = (long)((ib as MeasurementInstruction).MeasureTime.TotalSeconds);
                    }
                    else if (ib is InjectionInstruction)
                    {
                        measTime = (long)((ib as InjectionInstruction).MeasureTime.TotalSeconds);
                    }

                    if (measTime > 0)
                    {
                        tNow = DateTime.Now;
                        Elapsed = tNow - _protocolStartTime;
                        tStatus = new CControllerProtocolItemStatus(5, Elapsed, tNow, CommandIndex, InstructionName);
                        tStatus.AddLoopStatus(LoopStatus);
                        doControllerNextProtocolItem(tStatus, true);
                        // The analytes measured are AnalytesSet when the caller gives one, else
                        // CalibrationConfig.Descriptors.
                        MeasureInfo mInfo = new MeasureInfo(CalibrationConfig.Descriptors, (long)measTime);
                        if(AnalytesSet == null)
                        {
                            mInfo = new MeasureInfo(CalibrationConfig.Descriptors, (long)measTime);
                        }
                        else
                        {
                            mInfo = new MeasureInfo(AnalytesSet, (long)measTime);
                        }

                        // Calibration date and both barcodes are sent once, before the first
                        // measurement, and the ref flag keeps later cycles and later calls from
                        // sending them again.
                        if (FirstMeasure)
                        {
                            SendBasicInfoToAssay(_Calibration.CalibrationDate, _controllerBarcode.CurrentCartridgeBarcode, _controllerBarcode.CurrentPlateBarcode);
                            FirstMeasure = false;
                        }
                        // Counts usage here if the entry check did not already clear the flag.
                        if (IncreaseUsage)
                        {
                            IncreaseBarcodeUsage();
                            IncreaseUsage = false;
                        }

                            TraceHelper.WriteInfo("RunMeasure; Measure {0}", measTime);
                        ExecuteMeasure(mInfo);
                        // The last rate span is marked valid only when the measurement was not
                        // ended. It is indexed as Count - 1, so RateSpans must hold at least one
                        // entry at this point.
                        if(!EndCurrentAction)
                        {
                            _LastMeasureIsValid = true;
                            _currentAssay.AssayDataSet.RateSpans[_currentAssay.AssayDataSet.RateSpans.Count - 1].ValideRate = true;
                        }
                        // The assay is saved before the abort check, so the data of an ended
                        // measurement is kept too.
                        doSaveAssay(false);

                        if (EndCurrentAction)
                        {
                            this.ControllerCommunication.PublishError("ControllerBase.RunMeasure; End operation was asked");
                            doControllerProtocolItemCompleted(ProtocolSubInstruction.Measure, "Command Aborted");
                            throw new XFEApplicationException("Measure Not completed", XFEApplicationExceptionType.MeasureFailure);
                        }

                        doControllerProtocolItemCompleted(ProtocolSubInstruction.Measure, "");
                    }
                    DoProtocolChanges(true);

                    // A pause is due when the index of the cycle just measured is listed in
                    // PauseBeforeCycles. For any other instruction type PausesList stays null and
                    // no pause runs.
                    bool FoundPause = false;
                    List<int> PausesList = null;
                    if (ib is MeasurementInstruction)
                    {
                        PausesList = (ib as MeasurementInstruction).PauseBeforeCycles;
                        if (PausesList.Contains(i))
                        {
                            FoundPause = true;
                        }
                    }
                    else if (ib is InjectionInstruction)
                    {
                        PausesList = (ib as InjectionInstruction).PauseBeforeCycles;
                        if (PausesList.Contains(i))
                        {
                            FoundPause = true;
                        }
                    }
                    // Position of i in PausesList, which indexes the parallel lists
                    // EquilibrateAfterPauses and PauseTimes: with PauseBeforeCycles [1, 4] and i =
                    // 4 the position is 1.
                    int PosInPausesList = 0;
                    if (FoundPause)
                    {
                        //found pause do the Equilibrate
                        //first find the position in the pauses list

                        foreach (int iData in PausesList)
                        {
                            if (iData == i)
                            {
                                break;
                            }
                            PosInPausesList++;
                        }

                        //update controller status
                        tNow = DateTime.Now;
                        // Elapsed is measured from tNow, which the pause duration below is also
                        // measured from.
                        Elapsed = tNow - _protocolStartTime;

                        // Status code 11 is published before the interrupt starts.
                        CControllerProtocolItemStatus InterruptStatus = new CControllerProtocolItemStatus(11, Elapsed, tNow, CommandIndex, InstructionName);
                        InterruptStatus.AddLoopStatus(LoopStatus);
                        doControllerNextProtocolItem(InterruptStatus, true);

                        TraceHelper.WriteInfo("RunMeasure; Pause", waitTime);
                        // The result decides whether equilibration runs afterwards. The time spent
                        // in Interrupt is stored below in whole seconds, so 125.8 seconds is saved
                        // as 125.
                        bool bEquilibrateCompleted = Interrupt(CommandIndex);
                        TimeSpan PauseActionDuration = DateTime.Now - tNow;

                        if (ib is MeasurementInstruction)
                        {
                            (ib as MeasurementInstruction).EquilibrateAfterPauses[PosInPausesList] = bEquilibrateCompleted;
                            (ib as MeasurementInstruction).PauseTimes[PosInPausesList] = (int)PauseActionDuration.TotalSeconds;
                        }
                        else if (ib is InjectionInstruction)
                        {
                            (ib as InjectionInstruction).EquilibrateAfterPauses[PosInPausesList] = bEquilibrateCompleted;
                            (ib as InjectionInstruction).PauseTimes[PosInPausesList] = (int)PauseActionDuration.TotalSeconds;
                        }
                        // When no equilibration follows, an event carrying the loop position and
                        // command index is published so subscribers can remove this pause from the
                        // protocol.
                        if (!bEquilibrateCompleted)
                        {
                            ProtocolItemRemoveInterruptEvent eRemovePauseEvent = EventAggregator.GetEvent<ProtocolItemRemoveInterruptEvent>();
                            ProtocolItemRemoveInterruptEventArgs eEventArg = new ProtocolItemRemoveInterruptEventArgs();
                            eEventArg.LoopPosition = i;
                            eEventArg.ProtocolIndex = CommandIndex;
                            eRemovePauseEvent.Publish(eEventArg);
                        }

                        // An end requested during the pause aborts with a WaitFailure before
                        // equilibration starts.
                        if (EndCurrentAction)
                        {
                            this.ControllerCommunication.PublishError("ControllerBase.RunMeasure; End operation was asked");
                            doControllerProtocolItemCompleted(ProtocolSubInstruction.Wait, "Command Aborted");
                            throw new XFEApplicationException("Pause Not completed", XFEApplicationExceptionType.WaitFailure);
                        }

                        tNow = DateTime.Now;
                        Elapsed = tNow - _protocolStartTime;
                        // Status code 8 is sent only when equilibration will actually run.
                        if (bEquilibrateCompleted)
                        {
                            CControllerProtocolItemStatus tEquilibrationStatus = new CControllerProtocolItemStatus(8, Elapsed, tNow, CommandIndex, InstructionName);
                            tEquilibrationStatus.AddLoopStatus(LoopStatus);
                            doControllerNextProtocolItem(tEquilibrationStatus, true);
                        }

                        // The recirculation and mix settings are read as minutes. The timeout is
                        // passed as zero minutes.
                        int Temprerature = ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateForPauseTemperature);
                        int RTime = ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateForPauseRecirculation);
                        int MixTimeValue = ConfigurationService.Get<int>(ConfigurationSetting.EquilibrateForPauseMix);
                        int Timeout = 0;
                        if (bEquilibrateCompleted)
                        {
                            Equilibrate(Temprerature, TimeSpan.FromMinutes(RTime), TimeSpan.FromMinutes(MixTimeValue), TimeSpan.FromMinutes(Timeout));
                        }

                        // The Equilibrate completion is reported even when the equilibration was
                        // skipped.
                        if (EndCurrentAction)
                        {
                            this.ControllerCommunication.PublishError("ControllerBase.RunMeasure; End operation was asked");
                            doControllerProtocolItemCompleted(ProtocolSubInstruction.Equilibrate, "Command Aborted");
                            throw new XFEApplicationException("Equilibrate Not completed", XFEApplicationExceptionType.WaitFailure);
                        }

                        doControllerProtocolItemCompleted(ProtocolSubInstruction.Equilibrate, "");
                    }


                    //end loop - Restore numCycles in case we changed it durint the loop
                    if(ib is MeasurementInstruction)
                    {
                        numCycles = (ib as MeasurementInstruction).LoopCount;
                    }
                    else if (ib is InjectionInstruction)
                    {
                        numCycles = (ib as InjectionInstruction).LoopCount;
                    }

                    // Iterations takes the refreshed loop count so the end-of-cycle status (code
                    // 6) shows the current total.
                    LoopStatus.Iterations = numCycles;
                    tNow = DateTime.Now;
                    Elapsed = tNow - _protocolStartTime;
                    CControllerProtocolItemStatus EndLoopStatus = new CControllerProtocolItemStatus(6, Elapsed, tNow, CommandIndex, InstructionName);
                    EndLoopStatus.AddLoopStatus(LoopStatus);
                    doControllerNextProtocolItem(EndLoopStatus, true);

                    //increse LoopCount
                    LoopStatus.IncrementLoopCount();
                    
                }
            }
            catch (Exception genException)
            {
                // Any failure in a cycle is logged with its message and then passed on to the
                // caller.
                TraceHelper.WriteError("RunMeasure; Exception caught  {0}", genException.Message);
                throw genException;
            }
        }

        /// <summary>
        /// Ports map A→0, B→1, C→2, D→3; any other location is skipped. Ports [B, D] give indexes
        /// [1, 3] and the text "B, D" shown with status code 2.
        /// </summary>
        public virtual void RunInjection(int CommandIndex, InjectionInstruction injectCommand, ref bool IncreaseUsage, ref bool FirstMeasure, IList<string> AnalytesSet = null)
        {
            TraceHelper.WriteInfo("RunInjection; RunInjection was called");

            List<int> portNos = new List<int>();
            List<string> portStrings = new List<string>();
            foreach(PortLocations location in injectCommand.AssociatedPorts )
            {
                if(location == PortLocations.A)
                {
                    portNos.Add(0);
                    portStrings.Add("A");
                }
                else if (location == PortLocations.B)
                {
                    portNos.Add(1);
                    portStrings.Add("B");
                }
                else if (location == PortLocations.C)
                {
                    portNos.Add(2);
                    portStrings.Add("C");
                }
                else if (location == PortLocations.D)
                {
                    portNos.Add(3);
                    portStrings.Add("D");
                }
            }
            // Usage is counted before injecting, and because the flag is cleared, a RunMeasure
            // that follows does not count it again.
            if(IncreaseUsage)            {
                IncreaseBarcodeUsage();
                IncreaseUsage = false;
            }

            DateTime tNow = DateTime.Now;
            TimeSpan Elapsed = tNow - _protocolStartTime;
            string tPortsString = String.Join(", ", portStrings);
            // Elapsed is taken before any interrupt below, so the status shows the time when the
            // injection was reached.
            CControllerProtocolItemStatus tStatus = new CControllerProtocolItemStatus(2, Elapsed, tNow, CommandIndex, injectCommand.InstructionName, 0, tPortsString);
            // A pending interrupt runs before the injection status is published.
            if (NeedToInterruptAssay)
            {
                RunInterrupt(0, false, false);
            }
            doControllerNextProtocolItem(tStatus, true);
            // The inject completion is reported with an empty reason on both success and failure;
            // on failure the exception is then rethrown.
            try
            {
                ExecuteInject(portNos);
                doControllerProtocolItemCompleted(ProtocolSubInstruction.Inject, "");
            }
            catch (Exception e)
            {
                doControllerProtocolItemCompleted(ProtocolSubInstruction.Inject, "");
                throw e;
            }

            // An end requested during the injection reports a second completion, this time with a
            // reason, and aborts with an InjectFailure.
            if (EndCurrentAction)
            {
                this.ControllerCommunication.PublishError("ControllerBase.RunInjection; End operation was asked");
                doControllerProtocolItemCompleted(ProtocolSubInstruction.Inject, "Injection Not completed");
                throw new XFEApplicationException("Injection Not completed", XFEApplicationExceptionType.InjectFailure);
            }

            DoProtocolChanges(true);

            // The ref flags pass straight through, so an injection that already counted usage does
            // not count it again in the measurement. RunMeasure re-reads the times from the
            // running instruction, which may override the values given here.
            if (injectCommand.MeasureAfterInjection)
            {
                RunMeasure(CommandIndex, injectCommand.InstructionName,injectCommand.LoopCount, 
                    (long)injectCommand.MixTime.TotalSeconds, (long)injectCommand.WaitTime.TotalSeconds, (long)injectCommand.MeasureTime.TotalSeconds, 
                    ref IncreaseUsage, ref FirstMeasure,AnalytesSet);
            }
        }

        /// <summary>
        /// With a negative CommandIndex no status or completion is published, so it can run outside
        /// a protocol. Precalibration is requested as the negation of SkipPrecalibration.
        /// </summary>
        public virtual void RunCalibrate(int CommandIndex = -1,bool SkipPrecalibration = true,string CommandName = "Calibration",IList<string> AnalytesSet = null)
        {
            TraceHelper.WriteInfo("RunCalibrate; RunCalibrate was called");
            DateTime tNow = DateTime.Now;
            TimeSpan Elapsed = tNow - _protocolStartTime;
            int ProtocolItemNo = -1;
            _calibrationCommandIndex = CommandIndex;
            if (CommandIndex >= 0)
            {
                CControllerProtocolItemStatus tStatus = new CControllerProtocolItemStatus(7, Elapsed, tNow, CommandIndex, CommandName);
                doControllerNextProtocolItem(tStatus, true);
                // Taken right after the status is published, as the last index of CommandHistory;
                // every completion report below passes it to address that entry.
                ProtocolItemNo = _currentAssay.AssayDataSet.CommandHistory.Count - 1;
            }

            // The true value is replaced at once by the configuration setting.
            Boolean bNewCalibration = true;
            bNewCalibration = CalibrationConfig.UseNewCalibrationMethod;

            CalibrationInfo CalInfo;
            if(AnalytesSet == null)
            {
                // Both branches pass the same flags; they differ only in whether the analytes come
                // from CalibrationConfig.Descriptors or AnalytesSet.
                CalInfo = new CalibrationInfo(CalibrationConfig.Descriptors, false, false, true, true, false, false, true, true, bNewCalibration, !SkipPrecalibration,CommandIndex);
            }
            else
            {
                CalInfo = new CalibrationInfo(AnalytesSet, false, false, true, true, false, false, true, true, bNewCalibration, !SkipPrecalibration,CommandIndex);
            }
            // The precalibration state is reset before each calibration run.
            PreCalibrating = false;
            PreCalibrationDuration =  TimeSpan.FromSeconds(0);
            try
            {
                ExecuteCalibrate(CalInfo);
            }
            catch (Exception)
            {
                throw;
            }
            // The calibration fails when an end was requested, or when O2 or pH was among the
            // analytes to calibrate but is not marked done. All of these throw with the
            // AutoLEDFailure type.
            Boolean bEndLastCalibration = false;
            if (EndCurrentAction)
            {
                bEndLastCalibration = true;
            }
            if (!Calibration.GetCalibrationDone(ANALYTES.O2.ToString()) && CalInfo.AnalytesToCalibrate.Contains(ANALYTES.O2.ToString()))
            {
                bEndLastCalibration = true;
            }
            if (!Calibration.GetCalibrationDone(ANALYTES.pH.ToString()) && CalInfo.AnalytesToCalibrate.Contains(ANALYTES.pH.ToString()))
            {
                bEndLastCalibration = true;
            }

            if (bEndLastCalibration)
            {
                this.ControllerCommunication.PublishError("ControllerBase.RunCalibrate; End operation was asked 4");
                if (CommandIndex >= 0)
                {
                    doControllerProtocolItemCompleted(ProtocolSubInstruction.Calibration, "Calibration Not completed", ProtocolItemNo);
                }
                throw new XFEApplicationException("Calibration Not completed.", XFEApplicationExceptionType.AutoLEDFailure);
            }

            // After a successful calibration the raw data is cleared, tagged with the current
            // barcodes, and the Z motor is moved to its middle position.
            _RawData.Reset();
            _RawData.CartridgeBarcode = _controllerBarcode.CurrentCartridgeBarcode;
            _RawData.PlateBarcode = _controllerBarcode.CurrentPlateBarcode;
            _controllerMotor.ZMotorPosition = MotorPosition.Mid;

            // Missing data stops the assay until the user acts; if the user does not end the
            // action, calibration checking goes on.
            if (DoWeHaveCalibrationData(CalInfo) == false)
            {
                WaitForUserAction("Missing Calibration Data. The assay cannot continue.", true, ClientAttentionRequest.DeleteCartridgeTakePlateAssayOnHold);
                if (EndCurrentAction)
                {
                    this.ControllerCommunication.PublishError("ControllerBase.RunCalibrate; End operation was asked 5");
                    if (CommandIndex >= 0)
                    {
                        doControllerProtocolItemCompleted(ProtocolSubInstruction.Calibration, "Command Aborted", ProtocolItemNo);
                    }
                    throw new XFEApplicationException("Calibration Failure", XFEApplicationExceptionType.CalibrationNotAcceptedByUser);
                }
            }
            // An empty result means the calibration passed; any other text is shown to the user,
            // who can then end the assay.
            string tToSend = CheckCalibration(CalInfo);
            if (tToSend.Length > 0)
            {
                WaitForUserAction(tToSend, true, ClientAttentionRequest.DeleteCartridgeEjectPlateAndCartridge);
                if (EndCurrentAction)
                {
                    this.ControllerCommunication.PublishError("ControllerBase.RunCalibrate; End operation was asked 6");
                    if (CommandIndex >= 0)
                    {
                        doControllerProtocolItemCompleted(ProtocolSubInstruction.Calibration, "Command Aborted", ProtocolItemNo);
                    }
                    throw new XFEApplicationException("Calibration Failure", XFEApplicationExceptionType.CalibrationNotAcceptedByUser);
                }

            }
            // Success is reported only for calibrations run as protocol items, and the last
            // measurement is marked valid in every case that gets this far.
            if (CommandIndex >= 0)
            {
                doControllerProtocolItemCompleted(ProtocolSubInstruction.Calibration, "Success", ProtocolItemNo);
            }
            _LastMeasureIsValid = true;
        }
    }
}
