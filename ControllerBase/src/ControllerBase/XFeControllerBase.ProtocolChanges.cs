/*
 * Lets a protocol be changed while it runs, and reports progress to listeners. Callers first check
 * with the Can… methods. They then queue a change through AskForProtocolChange, which checks the
 * request against the running instruction and the changes still pending. DoProtocolChanges later
 * applies the queue in order to _runningProtocolList and keeps each instruction's 1-based Position
 * equal to its list index plus one. The _ChangingProtocol flag and _waitHandle make new requests
 * wait while a batch is being applied. Completion reports also flush any temperature alarms that
 * were collected, and RunProtocol wraps the run worker with a stop and restart of the time
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;

namespace ControllerBase
{
    //
    // ControllerBase class defines all the common code that 
    // any ControllerBase must implement
    //

    public abstract partial class XFeControllerBase
    {
        /* METHODS THAT SHOULD BE INSIDE INTERFACE */

        #region INTERFACE METHODS

        public void doControllerProtocolItemCompleted(ProtocolSubInstruction Instruction, string StatusString = "", int HistoryIndex = -1)
        {
            // The time is taken once, so the status record and the event raised for this
            // instruction carry the same timestamp.
            DateTime CompletionTime = DateTime.Now;

            // An empty status means a normal completion, so callers can leave StatusString out.
            if (StatusString.Length == 0)
            {
                StatusString = "Success";
            }

            SendControlerProtocolItemCompleted(Instruction, CompletionTime, StatusString, HistoryIndex);

            // After the instruction itself is reported, each temperature alarm collected since the
            // last call is reported as its own protocol item. A start record goes out through
            // doControllerNextProtocolItem, then a completion whose text depends on the alarm's
            // status.
            foreach (AlarmData alarm in _TemperatureMonitoringInfo.Alarms)
            {
                // The offset is measured from the protocol start. For example, a start at 10:00:00
                // and an alarm at 10:05:30 give 00:05:30.
                TimeSpan ts = alarm.AlarmTime - _protocolStartTime;
                CControllerProtocolItemStatus InstructionAlarmRecord = new CControllerProtocolItemStatus((int)ProtocolSubInstruction.TemperatureAlarm, ts, alarm.AlarmTime, 0, "Temperature Alarm", 0, "");

                doControllerNextProtocolItem(InstructionAlarmRecord, true);

                // An alarm with any status other than these two gets a start record but no
                // completion message.
                if (alarm.Status == TemperatureStatus.BackInRange)
                {
                    SendControlerProtocolItemCompleted(ProtocolSubInstruction.TemperatureAlarm, alarm.AlarmTime, "Temperature is back in accepted range");
                }
                else if (alarm.Status == TemperatureStatus.OutOfRange)
                {
                    SendControlerProtocolItemCompleted(ProtocolSubInstruction.TemperatureAlarm, alarm.AlarmTime, "Temperature is outside the accepted range");
                }

            }

            // Clearing after the loop means each alarm is reported once. The next completion sees
            // only alarms raised after this point.
            _TemperatureMonitoringInfo.Alarms.Clear();
        }

        /// <summary>
        /// Records the completion through SetProtocolItemCompeted first and only then raises the
        /// event, so subscribers find the status already stored under HistoryIndex.
        /// </summary>
        private void SendControlerProtocolItemCompleted(ProtocolSubInstruction Instruction, DateTime CompletionTime, string StatusString, int HistoryIndex = -1)
        {
            ControllerProtocolItemCompletedEventArgs Completed = new ControllerProtocolItemCompletedEventArgs(Instruction, CompletionTime, StatusString);

            SetProtocolItemCompeted(Completed, HistoryIndex);

            // The null-conditional call skips raising the event when no handler is attached.
            ControllerProtocolItemCompletedEvent?.Invoke(this, Completed);
        }

        public void doSaveAssay(bool Final)
        {
            // Nothing is written to disk while RunningTests is set.
            if (RunningTests)
            {
                return;
            }

            TraceHelper.WriteDebug("doSaveAssay; DoSaveAssayNotification: Final {0} ", Final.ToString());

            // An interim save rewrites the runtime file. The final save converts that runtime file
            // into an analysis file in the assays directory and keeps the returned name in
            // _CurrentResultFileName.
            if (!Final)
            {
                FileManager.SaveRuntimeFile(_currentAssay);
            }
            else
            {
                _CurrentResultFileName = FileManager.ConvertRuntimeFileToAnalysisFileAndSaveToAssaysDirectory(_currentAssay);
            }
        }

        public delegate void PlateLoadedEventHandler(object sender, XFEPlateLoadedEventArgs e);
        public event PlateLoadedEventHandler PlateLoadedEvent;

        /// <summary>
        /// Returns true when SendPlateInfoToAssay succeeds. Otherwise it raises PlateLoadedEvent
        /// with the plate type and returns false, so PlateType is only used on the failure path.
        /// </summary>
        public bool doPlateLoaded(string PlateType)
        {
            if (SendPlateInfoToAssay())
            {
                return true;
            }
            else
            {
                // The event is raised only when a handler is attached, but the method returns
                // false either way.
                if (PlateLoadedEvent != null)
                {
                    XFEPlateLoadedEventArgs e = new XFEPlateLoadedEventArgs(PlateType);

                    PlateLoadedEvent(this, e);
                }

                return false;
            }
        }

        /// <summary>
        /// Positions are 1-based. Position 1 is never deletable, and neither is a position past the
        /// assay's instruction count. When idle, anything else may be deleted; while running, only
        /// positions after the current one. Example with instruction 3 running: 3 is refused, 4 is
        /// allowed.
        /// </summary>
        public bool CanDeleteInstruction(int InstructionPosition)
        {
            if (InstructionPosition == 1)
            {
                return false;
            }
            else if (InstructionPosition > _currentAssay.Protocol.Instructions.Count)
            {
                return false;
            }
            else if (!RunningProtocol)
            {
                return true;
            }
            else if (CurrentRunningInstruction.Position >= InstructionPosition)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike deletion, the running instruction itself may be modified, and there is no upper
        /// bound check. With instruction 3 running, modifying 3 is allowed and modifying 2 is
        /// refused.
        /// </summary>
        public bool CanModifyInstruction(int InstructionPosition)
        {
            if (!RunningProtocol)
            {
                return true;
            }
            else if (CurrentRunningInstruction.Position > InstructionPosition)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns 0 when idle; since positions start at 1, 0 never names a real instruction.
        /// </summary>
        public int GetCurrentInstructionPosition()
        {
            if (!RunningProtocol)
            {
                return 0;
            }

            return (CurrentRunningInstruction.Position);
        }

        /// <summary>
        /// Same rules as CanDeleteInstruction but without the upper bound, so inserting right after
        /// the running instruction is allowed (e.g. at 4 while 3 runs).
        /// </summary>
        public bool CanInsertInstruction(int InstructionPosition)
        {
            if (InstructionPosition == 1)
            {
                return false;
            }
            else if (!RunningProtocol)
            {
                return true;
            }
            else if (CurrentRunningInstruction.Position >= InstructionPosition)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks a change request and, if accepted, appends it to _listOfProtocolChanges for
        /// DoProtocolChanges. It returns 0 when the request is refused and not queued, and 1 for a
        /// plain accepted request. For a resolved pause it returns the word built by MakeWord from
        /// the instruction index and loop counter, each cast to byte.
        /// </summary>
        public short AskForProtocolChange(Object Request)
        {
            short ReturnValue = 1;
            XFEProtocolInstructionChangeRequest ChaneRequest = (XFEProtocolInstructionChangeRequest)Request;

            // The request starts as not done, so DoProtocolChanges will apply it later.
            ChaneRequest.ChangeDone = false;

            // While DoProtocolChanges is applying a batch, this polls every 200 ms. Reset comes
            // before WaitOne, so each wait ends only on a later Set or the timeout, and the checks
            // below read the list after the batch.
            while (_ChangingProtocol)
            {
                _waitHandle.Reset();

                _waitHandle.WaitOne(200);
            }

            // An index of -1 means "the instruction now running" and is replaced by its position,
            // which later checks and the queued request use.
            if (ChaneRequest.InstructionIndex == -1)
            {
                ChaneRequest.InstructionIndex = _runningCurrentInstruction.Position;
            }

            switch (ChaneRequest.Type)
            {
                case ProtocolChangeType.Delete:
                    // Deletion is refused for position 1 and for anything at or before the running
                    // instruction.
                    if ((ChaneRequest.InstructionIndex <= 1) || (ChaneRequest.InstructionIndex <= _runningCurrentInstruction.Position))
                    {
                        return 0;
                    }

                    // Count is the list length once pending inserts and deletes are applied. For
                    // example, 5 instructions with one pending insert and two pending deletes give
                    // 4. Deleting position 5 is then refused (5 - 1 >= 4), while position 4 is
                    // accepted.
                    int Count = _runningProtocolList.Count;

                    foreach (XFEProtocolInstructionChangeRequest request in _listOfProtocolChanges)
                    {
                        if (request.ChangeDone == false)
                        {
                            if (request.Type == ProtocolChangeType.Insert)
                            {
                                Count++;
                            }
                            else if (request.Type == ProtocolChangeType.Delete)
                            {
                                Count--;
                            }
                        }
                    }

                    if (ChaneRequest.InstructionIndex - 1 >= Count)
                    {
                        return 0;
                    }

                    break;

                case ProtocolChangeType.Insert:
                    // An insert must land after the running instruction; inserting at current + 1
                    // is allowed.
                    if (ChaneRequest.InstructionIndex <= _runningCurrentInstruction.Position)
                    {
                        return 0;
                    }

                    break;

                case ProtocolChangeType.Modify:
                    // Earlier instructions are frozen. The running instruction accepts only some
                    // modification types, and later instructions are checked only for a zero cycle
                    // count.
                    if (ChaneRequest.InstructionIndex < _runningCurrentInstruction.Position)
                    {
                        return 0;
                    }
                    else if (ChaneRequest.InstructionIndex == _runningCurrentInstruction.Position)
                    {
                        // The ports and the measure flag of the running instruction cannot change.
                        if (ChaneRequest.ModificationType == ModificationType.ChangePorts)
                        {
                            return 0;
                        }
                        else if (ChaneRequest.ModificationType == ModificationType.DoMeasure)
                        {
                            return 0;
                        }
                        else if (ChaneRequest.ModificationType == ModificationType.NumCycle)
                        {
                            // The new cycle count must cover the loops already reached. With
                            // LoopStatus[0].Counter at 2, a request for 2 is refused (3 > 2) and 3
                            // is accepted.
                            if ((_currentProtocolItemStatus.LoopStatus[0].Counter + 1) > (int)ChaneRequest.Parameter)
                            {
                                return 0;
                            }
                            else if (0 == (int)ChaneRequest.Parameter)
                            {
                                bool canBeZero = false;
                                foreach (InstructionBase instuction in _runningProtocolList)
                                {
                                    if (instuction is MeasurementInstruction)
                                    {
                                        if (((MeasurementPeriod)(instuction as MeasurementInstruction)).LoopCount > 0)
                                        {
                                            canBeZero = true;
                                            break;
                                            
                                        }
                                    }
                                    else if (instuction is InjectionInstruction )
                                    {
                                        if ((((MeasurementPeriod)(instuction as InjectionInstruction)).LoopCount > 0 )&& (instuction as InjectionInstruction).MeasureAfterInjection)
                                        {
                                            canBeZero = true;
                                            break;
                                        }
                                    }

                                }

                                if (canBeZero == false)
                                {
                                    return 0;
                                }
                            }
                        }
                        else if (ChaneRequest.ModificationType == ModificationType.InsertPause)
                        {
                            // A pause parameter of -1 asks for a pause at the present point. The
                            // target is resolved here into an instruction index and loop, and the
                            // queued request is updated to match.
                            bool CalibInterleave = false;

                            if (-1 == ((int)ChaneRequest.Parameter))
                            {
                                // For a running measurement, the pause goes into the current loop.
                                // For example, instruction 3 at loop counter 2 gives Parameter 2
                                // and a return word made from 3 and 2.
                                if (_runningCurrentInstruction is MeasurementInstruction)
                                {
                                    ChaneRequest.Parameter = _currentProtocolItemStatus.LoopStatus[0].Counter;

                                    short InstructionAndLoopIndex = ElvaVio.Util.BitHelper.MakeWord((byte)ChaneRequest.InstructionIndex, (byte)((int)ChaneRequest.Parameter));
                                    ReturnValue = InstructionAndLoopIndex;
                                }
                                else if (_runningCurrentInstruction is InjectionInstruction)
                                {
                                    // An injection that does not measure has no loop to pause in,
                                    // so it is handled like any other instruction, by moving to
                                    // the next measuring one.
                                    if ((_runningCurrentInstruction as InjectionInstruction).MeasureAfterInjection == false)
                                    {
                                        CalibInterleave = true;
                                    }
                                    else
                                    {
                                        ChaneRequest.Parameter = _currentProtocolItemStatus.LoopStatus[0].Counter;

                                        short InstructionAndLoopIndex = ElvaVio.Util.BitHelper.MakeWord((byte)ChaneRequest.InstructionIndex, (byte)((int)ChaneRequest.Parameter));
                                        ReturnValue = InstructionAndLoopIndex;
                                    }
                                }
                                else
                                {
                                    CalibInterleave = true;
                                }


                                // The search starts at list index Position, which is the
                                // instruction after the running one because positions are 1-based.
                                // The first measurement or injection found gets the pause at loop
                                // 0. For example, with position 2 running and an injection at list
                                // index 2, InstructionIndex becomes 3 and Parameter 0.
                                if (CalibInterleave == true)
                                {
                                    for (int i = _runningCurrentInstruction.Position; i < _runningProtocolList.Count; i++)
                                    {
                                        if (_runningProtocolList[i] is MeasurementInstruction)
                                        {
                                            ChaneRequest.Parameter = 0;
                                            ChaneRequest.InstructionIndex = i + 1;
                                            break;
                                        }
                                        else if (_runningProtocolList[i] is InjectionInstruction)
                                        {
                                            ChaneRequest.Parameter = 0;
                                            ChaneRequest.InstructionIndex = i + 1;
                                            break;
                                        }
                                    }

                                    // If nothing was found, Parameter stays -1, the return value
                                    // stays 1, and the request is still queued as is.
                                    if ((int)ChaneRequest.Parameter >= 0)
                                    {
                                        short InstructionAndLoopIndex = ElvaVio.Util.BitHelper.MakeWord((byte)ChaneRequest.InstructionIndex, (byte)((int)ChaneRequest.Parameter));
                                        ReturnValue = InstructionAndLoopIndex;
                                    }
                                }

                            }
                        }
                    }
                    else if (ChaneRequest.ModificationType == ModificationType.NumCycle)
                    {

                        // Zero cycles is accepted only if another instruction will still measure
                        // once the queued changes apply. A queued cycle change for the same
                        // position overrides the loop count, and the last one in the queue wins.
                        // The instruction being changed is skipped. Example: measurements at 3 and
                        // 4 with 4 already queued to 0 means asking for 3 at 0 is refused.
                        if (0 == (int)ChaneRequest.Parameter)
                        {
                            bool canBeZero = false;
                            foreach (InstructionBase instuction in _runningProtocolList)
                            {
                                if (instuction is MeasurementInstruction)
                                {
                                    int LoopCount = ((MeasurementPeriod)(instuction as MeasurementInstruction)).LoopCount;
                                    int Position = ((InstructionBase)(instuction as MeasurementInstruction)).Position;

                                    foreach(XFEProtocolInstructionChangeRequest change in _listOfProtocolChanges)
                                    {
                                        if ((change.InstructionIndex == Position) && (change.ModificationType == ModificationType.NumCycle))
                                        {
                                            LoopCount = (int)change.Parameter;
                                        }
                                    }
                                    if (LoopCount <= 0)
                                    {
                                        continue;
                                    }

                                    if (ChaneRequest.InstructionIndex == Position)
                                    {
                                        continue;
                                    }

                                    canBeZero = true;
                                    break;


                                }
                                else if (instuction is InjectionInstruction)
                                {
                                    int LoopCount = ((MeasurementPeriod)(instuction as InjectionInstruction)).LoopCount;
                                    int Position = ((InstructionBase)(instuction as InjectionInstruction)).Position;

                                    foreach (XFEProtocolInstructionChangeRequest change in _listOfProtocolChanges)
                                    {
                                        if ((change.InstructionIndex == Position) && (change.ModificationType == ModificationType.NumCycle))
                                        {
                                            LoopCount = (int)change.Parameter;
                                        }
                                    }

                                    if (((LoopCount > 0 ) && (instuction as InjectionInstruction).MeasureAfterInjection) && (ChaneRequest.InstructionIndex != Position))
                                    {
                                        canBeZero = true;
                                        break;
                                    }
                                }

                                
                            }
                            if (canBeZero == false)
                            {
                                return 0;
                            }
                        }
                    }

                    break;

                default:
                    break;
            }

           
            // Only accepted requests reach this point, of any type, and they are queued in arrival
            // order, which DoProtocolChanges keeps.
            _listOfProtocolChanges.Add(ChaneRequest);

            return ReturnValue;
        }

        /// <summary>
        /// Applies queued, not-yet-done requests in order to _runningProtocolList and marks each
        /// one done. With ModificationOnly, inserts and deletes stay pending, and only
        /// modifications aimed at the running instruction are applied. The flag set here makes
        /// AskForProtocolChange wait until the pass ends.
        /// </summary>
        void DoProtocolChanges(bool ModificationOnly = false)
        {
            _ChangingProtocol = true;

            // Holds the current positions of instructions inserted during this pass, shifted as
            // later inserts and deletes move them. A Modify aimed at one of these positions is
            // marked done without being applied. Example: an insert at 4 records 4, a later delete
            // of 3 moves it to 3, and a modify of 3 is then skipped.
            List<int> DeletedPositions = new List<int>();

            for (int i = 0; i < _listOfProtocolChanges.Count(); i++)
            {
                XFEProtocolInstructionChangeRequest request = _listOfProtocolChanges[i];

                if (!request.ChangeDone)
                {
                    switch (request.Type)
                    {
                        case ProtocolChangeType.Delete:
                            if(ModificationOnly)
                            {
                                // continue bypasses the ChangeDone assignment at the bottom, so
                                // the request stays pending for a later full pass.
                                continue;
                            }

                            // Entries tracked at the deleted position are dropped, and those above
                            // it shift down by one, matching DeleteInstruction.
                            DeleteInstruction(request.InstructionIndex);

                            int DeletedIndex = -1;

                            for (int j = 0; j < DeletedPositions.Count; j++)
                            {
                                if (DeletedPositions[j] == request.InstructionIndex)
                                {
                                    DeletedIndex = j;
                                }
                                else if (DeletedPositions[j] > request.InstructionIndex)
                                {
                                    DeletedPositions[j]--;
                                }
                            }

                            if (DeletedIndex >= 0)
                            {
                                DeletedPositions.RemoveAt(DeletedIndex);
                            }

                            break;

                        case ProtocolChangeType.Insert:
                            if (ModificationOnly)
                            {
                                continue;
                            }

                            // Parameter must hold an InstructionBase. Tracked positions at or
                            // after the insert point move up by one before the new position is
                            // recorded.
                            InsertInstruction(request.InstructionIndex, (InstructionBase)request.Parameter);

                            for (int j = 0; j < DeletedPositions.Count; j++)
                            {
                                if (DeletedPositions[j] >= request.InstructionIndex)
                                {
                                    DeletedPositions[j]++;
                                }
                            }

                            DeletedPositions.Add(request.InstructionIndex);

                            break;

                        case ProtocolChangeType.Modify:
                            // In modification-only mode, changes to other instructions are skipped
                            // and stay pending.
                            if ((ModificationOnly) && (request.InstructionIndex != _runningCurrentInstruction.Position))
                            {
                                continue;
                            }

                            for (int j = 0; j < DeletedPositions.Count; j++)
                            {
                                if (DeletedPositions[j] == request.InstructionIndex)
                                {
                                    request.ChangeDone = true;
                                }
                            }

                            // ChangeDone is already true here, so skipping the rest still leaves
                            // the request finished.
                            if (request.ChangeDone)
                            {
                                continue;
                            }

                            switch (request.ModificationType)
                            {
                                case ModificationType.Name:
                                    // InstructionIndex is 1-based, so the list slot is one less.
                                    _runningProtocolList[request.InstructionIndex - 1].InstructionName = (string)request.Parameter;
                                    break;

                                // Equilibrate always targets the first list entry, read as a
                                // CalibrationInstruction, whatever InstructionIndex holds.
                                case ModificationType.Equilibrate:
                                    (_runningProtocolList[0] as CalibrationInstruction).EqualibrateAfterCalibrate = (bool)request.Parameter;
                                    break;

                                // A measurement only gets the new count. An injection also gets
                                // MeasureAfterInjection switched on for a count above 0 and off
                                // for 0.
                                case ModificationType.NumCycle:
                                    TraceHelper.WriteInfo("DoProtocolChanges; Changing Num Cycle to {0}", (int)request.Parameter);

                                    if (_runningProtocolList[request.InstructionIndex - 1] is MeasurementInstruction)
                                    {
                                        (_runningProtocolList[request.InstructionIndex - 1] as MeasurementInstruction).LoopCount = (int)request.Parameter;
                                    }
                                    else if(_runningProtocolList[request.InstructionIndex - 1] is InjectionInstruction)
                                    {
                                        (_runningProtocolList[request.InstructionIndex - 1] as InjectionInstruction).LoopCount = (int)request.Parameter;

                                        if ((int)request.Parameter > 0)
                                        {
                                            (_runningProtocolList[request.InstructionIndex - 1] as InjectionInstruction).MeasureAfterInjection = true;

                                        }
                                        else
                                        {
                                            (_runningProtocolList[request.InstructionIndex - 1] as InjectionInstruction).MeasureAfterInjection = false;
                                        }
                                    }
                                    break;

                                case ModificationType.DoMeasure:
                                    // Only injections carry the measure flag; for other types the
                                    // request is marked done with no change.
                                    if (_runningProtocolList[request.InstructionIndex - 1] is InjectionInstruction)
                                    {
                                        (_runningProtocolList[request.InstructionIndex - 1] as InjectionInstruction).MeasureAfterInjection = (bool)request.Parameter;
                                    }
                                    break;

                                // The three duration kinds apply to measurements and injections
                                // alike; other types are left unchanged.
                                case ModificationType.MixDuration:
                                    if (_runningProtocolList[request.InstructionIndex - 1] is MeasurementInstruction)
                                    {
                                        (_runningProtocolList[request.InstructionIndex - 1] as MeasurementInstruction).MixTime = (TimeSpan)request.Parameter;
                                    }
                                    else if (_runningProtocolList[request.InstructionIndex - 1] is InjectionInstruction)
                                    {
                                        (_runningProtocolList[request.InstructionIndex - 1] as InjectionInstruction).MixTime = (TimeSpan)request.Parameter;
                                    }
                                    break;

                                case ModificationType.WaitDuration:
                                    if (_runningProtocolList[request.InstructionIndex - 1] is MeasurementInstruction)
                                    {
                                        (_runningProtocolList[request.InstructionIndex - 1] as MeasurementInstruction).WaitTime = (TimeSpan)request.Parameter;
                                    }
                                    else if (_runningProtocolList[request.InstructionIndex - 1] is InjectionInstruction)
                                    {
                                        (_runningProtocolList[request.InstructionIndex - 1] as InjectionInstruction).WaitTime = (TimeSpan)request.Parameter;
                                    }
                                    break;

                                case ModificationType.MeasureDuration:
                                    if (_runningProtocolList[request.InstructionIndex - 1] is MeasurementInstruction)
                                    {
                                        (_runningProtocolList[request.InstructionIndex - 1] as MeasurementInstruction).MeasureTime = (TimeSpan)request.Parameter;
                                    }
                                    else if (_runningProtocolList[request.InstructionIndex - 1] is InjectionInstruction)
                                    {
                                        (_runningProtocolList[request.InstructionIndex - 1] as InjectionInstruction).MeasureTime = (TimeSpan)request.Parameter;
                                    }
                                    break;

                                case ModificationType.ChangePorts:
                                    if (_runningProtocolList[request.InstructionIndex - 1] is InjectionInstruction)
                                    {
                                        (_runningProtocolList[request.InstructionIndex - 1] as InjectionInstruction).AssociatedPorts = (List<PortLocations>)request.Parameter;
                                    }
                                    break;

                                // The command-level edits read Parameter as the command's slot
                                // within the instruction. Parameter2 carries the new command, the
                                // new duration or the target slot.
                                case ModificationType.InsertCommand:
                                    InsertCommandInInstruction(request.InstructionIndex, (int)request.Parameter, (InstrumentCommandBase)request.Parameter2);
                                    break;

                                case ModificationType.DeleteCommand:
                                    DeleteCommandInInstruction(request.InstructionIndex, (int)request.Parameter);
                                    break;

                                case ModificationType.ModifyCommand:
                                    ModifyCommandInInstruction(request.InstructionIndex, (int)request.Parameter, (TimeSpan)request.Parameter2);
                                    break;

                                case ModificationType.MoveCommand:
                                    MoveCommandInInstruction(request.InstructionIndex, (int)request.Parameter, (int)request.Parameter2);
                                    break;

                                // A pause is only traced here. The request is then marked done
                                // with no change to the running list.
                                case ModificationType.InsertPause:
                                    {
                                        TraceHelper.WriteInfo("DoProtocolChanges; Inserting pause at {0}", (int)request.Parameter);

                                    }
                                    break;
                            }

                            break;
                    }

                    // Reached by every applied request, including types that match no case, so
                    // none is applied twice.
                    request.ChangeDone = true;
                }
            }
            // Clearing the flag releases any AskForProtocolChange call waiting in its polling
            // loop.
            _ChangingProtocol = false;
        }

        /// <summary>
        /// Converts the 1-based instruction position to a list index; the command position is
        /// passed unchanged.
        /// </summary>
        void InsertCommandInInstruction(int InstructionPosition, int CommandPosition, InstrumentCommandBase NewCommand)
        {
            InsertCommandInCustomCycleInstruction(InstructionPosition - 1, CommandPosition, NewCommand);
        }

        /// <summary>
        /// Command positions are list slots, and each command's IndexPosition is kept equal to its
        /// slot. Commands between the two slots are renumbered first, then the command object is
        /// moved. Moving 1 to 3 turns 2 and 3 into 1 and 2; moving 3 to 1 turns 1 and 2 into 2 and
        /// 3.
        /// </summary>
        void MoveCommandInInstruction(int InstructionPosition, int OldCommandPosition, int NewCommandPosition)
        {
            foreach (InstrumentCommandBase cmd in (_runningProtocolList[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands)
            {
                if (NewCommandPosition > OldCommandPosition)
                {
                    if ((cmd.IndexPosition > OldCommandPosition) && (cmd.IndexPosition <= NewCommandPosition))
                    {
                        cmd.IndexPosition--;
                    }
                }
                else
                {
                    if ((cmd.IndexPosition >= NewCommandPosition) && (cmd.IndexPosition < OldCommandPosition))
                    {
                        cmd.IndexPosition++;
                    }
                }
            }

            // The renumbering loop leaves the moved command alone, because its IndexPosition
            // equals the old slot and falls outside both ranges. It is given the new slot here.
            InstrumentCommandBase TempCmd = (_runningProtocolList[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands[OldCommandPosition];
            (_runningProtocolList[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands.RemoveAt(OldCommandPosition);
            TempCmd.IndexPosition = NewCommandPosition;
            // After RemoveAt, every slot beyond the old position has moved down by one, matching
            // the shifted IndexPosition values, so a forward move also inserts at New. For example,
            // moving slot 1 to slot 3 inserts at list slot 3.
            if (NewCommandPosition > OldCommandPosition)
            {
                (_runningProtocolList[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands.Insert(NewCommandPosition, TempCmd);
            }
            else
            {
                (_runningProtocolList[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands.Insert(NewCommandPosition, TempCmd);
            }
        }

        /// <summary>
        /// Only the command's Duration changes, so no IndexPosition values need updating.
        /// </summary>
        void ModifyCommandInInstruction(int InstructionPosition, int CommandPosition, TimeSpan NewDuration)
        {
            (_runningProtocolList[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands[CommandPosition].Duration = NewDuration;
        }

        /// <summary>
        /// Later commands are renumbered before removal. Deleting slot 1 of commands 0 to 3 turns 2
        /// and 3 into 1 and 2.
        /// </summary>
        void DeleteCommandInInstruction(int InstructionPosition, int CommandPosition)
        {
            foreach (InstrumentCommandBase cmd in (_runningProtocolList[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands)
            {
                if (cmd.IndexPosition > CommandPosition)
                {
                    cmd.IndexPosition--;
                }
            }

            (_runningProtocolList[InstructionPosition - 1] as CustomCycleInstruction).InstrumentCommands.RemoveAt(CommandPosition);
        }

        /// <summary>
        /// The entry is removed first, so the shift below only touches instructions after it.
        /// Deleting 2 from positions 1 to 4 leaves 1, 2 and 3.
        /// </summary>
        void DeleteInstruction(int Position)
        {
            _runningProtocolList.RemoveAt(Position - 1);

            foreach (InstructionBase instruction in _runningProtocolList)
            {
                if (instruction.Position >= Position)
                {
                    instruction.Position--;
                }
            }
        }

        /// <summary>
        /// Existing positions are shifted before the insert, so the new instruction, which gets
        /// Position from InsertInstructionInRunningProtocol, takes the freed number. Inserting at 3
        /// into 1 to 4 moves 3 and 4 to 4 and 5, and the new one gets 3.
        /// </summary>
        void InsertInstruction(int Position, InstructionBase NewInstruction)
        {
            foreach (InstructionBase instruction in _runningProtocolList)
            {
                if (instruction.Position >= Position)
                {
                    instruction.Position++;
                }
            }

            InsertInstructionInRunningProtocol(Position - 1, NewInstruction);
        }

        /// <summary>
        /// Rebuilds the running list by appending each instruction in order, so positions come out
        /// as 1 to n.
        /// </summary>
        void PrepareRunningProtocolList(List<InstructionBase> ProtocolList)
        {
            _runningProtocolList.Clear();

            foreach (InstructionBase instruction in ProtocolList)
            {
                InsertInstructionInRunningProtocol(_runningProtocolList.Count, instruction);
            }
        }

        /// <summary>
        /// Position is a 0-based list index, while the stored Position is 1-based. A new object
        /// built from NewInstruction by its type's constructor is stored, not NewInstruction
        /// itself. An index at or past the end appends. An instruction of a type not listed here is
        /// not added.
        /// </summary>
        void InsertInstructionInRunningProtocol(int Position, InstructionBase NewInstruction)
        {
            if (NewInstruction is CalibrationInstruction)
            {
                CalibrationInstruction CalibInstruction = new CalibrationInstruction(NewInstruction as CalibrationInstruction);
                // A calibration instruction always gets Position 1, wherever it is placed in the
                // list.
                CalibInstruction.Position = 1;

                if (Position >= _runningProtocolList.Count)
                {
                    _runningProtocolList.Add(CalibInstruction);
                }
                else
                {
                    _runningProtocolList.Insert(Position, CalibInstruction);
                }
            }
            else if (NewInstruction is MeasurementInstruction)
            {
                MeasurementInstruction MeasureInstruction = new MeasurementInstruction(NewInstruction as MeasurementInstruction);

                MeasureInstruction.Position = _runningProtocolList.Count + 1;

                if (Position >= _runningProtocolList.Count)
                {
                    MeasureInstruction.Position = _runningProtocolList.Count + 1;

                    _runningProtocolList.Add(MeasureInstruction);
                }
                else
                {
                    MeasureInstruction.Position = Position + 1;
                    _runningProtocolList.Insert(Position, MeasureInstruction);
                }
            }
            else if (NewInstruction is InjectionInstruction)
            {
                InjectionInstruction InjectInstruction = new InjectionInstruction(NewInstruction as InjectionInstruction);

                if (Position >= _runningProtocolList.Count)
                {
                    InjectInstruction.Position = _runningProtocolList.Count + 1;
                    _runningProtocolList.Add(InjectInstruction);
                }
                else
                {
                    InjectInstruction.Position = Position + 1;
                    _runningProtocolList.Insert(Position, InjectInstruction);
                }
            }
            else if (NewInstruction is CustomCycleInstruction)
            {
                CustomCycleInstruction CustomCycInstruction = new CustomCycleInstruction(NewInstruction as CustomCycleInstruction);
                if (Position >= _runningProtocolList.Count)
                {
                    CustomCycInstruction.Position = _runningProtocolList.Count + 1;
                    _runningProtocolList.Add(CustomCycInstruction);
                }
                else
                {
                    CustomCycInstruction.Position = Position + 1;
                    _runningProtocolList.Insert(Position, CustomCycInstruction);
                }
            }
        }

        /// <summary>
        /// InstructionPosition here is a 0-based list index. If that entry is not a custom cycle
        /// instruction, the command is dropped without notice.
        /// </summary>
        void InsertCommandInCustomCycleInstruction(int InstructionPosition, int Position, InstrumentCommandBase NewCommand)
        {
            if (!(_runningProtocolList[InstructionPosition] is CustomCycleInstruction))
            {
                return;
            }

            (_runningProtocolList[InstructionPosition] as CustomCycleInstruction).InsertCommand(Position, NewCommand);
        }

        /// <summary>
        /// Outside simulation, a running time service is stopped for the run. The finally block
        /// restarts it even if the worker throws. Exceptions are published as errors and not
        /// rethrown, so callers return normally.
        /// </summary>
        public virtual void RunProtocol(Object Protocol)
        {
            bool TimerServiceRestart = false;

            try
            {
                if ((!SimulationMode) && (XfeHelper.IsTimeServiceRunning()))
                {
                    TimerServiceRestart = true;
                    XfeHelper.StopTimeService();
                }
                
                RunProtocolWorker(Protocol);

            }
            catch (Exception E)
            {
                ControllerCommunication.PublishError("ControllerBase.RunProtocol; Exception Caught. Ending Assay  {0} {1}", E.Message, E.InnerException);
            }
            finally
            {
                if (!SimulationMode)
                {
                    if (TimerServiceRestart)
                    {
                        XfeHelper.StartTimeService();
                    }
                }
            }
        }

        /// <summary>
        /// The base version reports false; derived controllers may override it.
        /// </summary>
        public virtual bool PreRunProtocolTests()
        {
            return false;
        }

        #endregion
    }
}
