/*
 * Keeps the assay monitor's chart axis ranges and titles in step with the plotted data, estimates
 * the remaining run time, and reacts to protocol item change events during an acquisition.
 * OnProtocolItemChangeEvent drops events for other assays or when _executeEvents is off, passes
 * each event to a handler chosen by its sub-instruction, then calls UpdateProgress to close
 * earlier steps, recompute the estimate and refresh the display. The handlers read ProtocolItems
 * at change.Instruction - 1, so instruction numbers are one-based, and they mark progress by
 * setting HasOccured and IsActive on command view models. GetAutoMin and GetAutoMax supply the
 * data extents that the two graph-settings methods write into Settings and EcarSettings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Views;
using MIRONO.Infrastructure.Model;
using MIRONO.Presentation.Controls.LineChart;
using Xfe.View.Base.ViewModel;
using Xfe.View.Runtime.ViewModel.Commands;
using Xfe.View.Runtime.ViewModel.Instructions;

namespace Xfe.View.Runtime.ViewModel
{
    public partial class AssayMonitorViewModel : AssayBaseViewModel, IXfeLineChartData, IAssayMonitorViewModel
    {
        /// <summary>
        /// Writes the rounded data extents into the auto limits every time; the manual Y1Min and
        /// Y1Max move only in auto mode, and only outward. If every value is 0, both extents are 0,
        /// so they become -1 and 1 and the axis does not collapse to a single line.
        /// </summary>
        private void UpdateMainGraphSettings(ObservableCollection<IChartGroup> series)
        {
            var autoMin = GetAutoMin(series);
            var autoMax = GetAutoMax(series);

            if (autoMin.Equals(0) && autoMax.Equals(0))
            {
                autoMin--;
                autoMax++;
            }

            // Y1Min is lowered only when the new minimum is nonzero and below the current one, so
            // auto mode widens the range but never narrows it.
            if (Settings.Y1AutoMode && !autoMin.Equals(0))
                if (autoMin < Settings.Y1Min)
                    Settings.Y1Min = MathExtensions.RoundFloor(autoMin, autoMax);
            Settings.Y1AutoMin = MathExtensions.RoundFloor(autoMin, autoMax);

            // The autoMax > autoMin guard keeps the maximum from being set when the data span is
            // empty or inverted.
            if (Settings.Y1AutoMode && autoMax > autoMin)
                if (autoMax > Settings.Y1Max)
                    Settings.Y1Max = MathExtensions.RoundCeiling(autoMax, autoMin);

            Settings.Y1AutoMax = MathExtensions.RoundCeiling(autoMax, autoMin);
        }

        /// <summary>
        /// Same widening rule as the main chart, but the extents are written unrounded and an
        /// all-zero data set is not expanded to -1..1, so with both extents at 0 Y1Max stays as it
        /// was.
        /// </summary>
        private void UpdateSecondaryGraphSettings(ObservableCollection<IChartGroup> series)
        {
            var autoMin = GetAutoMin(series);
            if (EcarSettings.Y1AutoMode && !autoMin.Equals(0))
                if (autoMin < EcarSettings.Y1Min)
                    EcarSettings.Y1Min = autoMin;
            EcarSettings.Y1AutoMin = autoMin;

            var autoMax = GetAutoMax(series);

            if (EcarSettings.Y1AutoMode && autoMax > autoMin)
                if (autoMax > EcarSettings.Y1Max)
                    EcarSettings.Y1Max = autoMax;
            EcarSettings.Y1AutoMax = autoMax;
        }

        private void UpdateY1AxisTitle(bool isOcrChart)
        {
            // When NeedInvoke is set, the call is queued again through BeginInvoke with the same
            // argument and this pass returns without changing anything.
            if (NeedInvoke)
            {
                BeginInvoke(new Action(() => UpdateY1AxisTitle(isOcrChart)));
                return;
            }

            // Nothing happens until both a data type and a data mode are selected.
            if (SelectedDataType == null || SelectedDataMode == null)
                return;

            CalculationType type;
            if (isOcrChart)
            {
                Settings.Y1AxisTitle = SelectedDataType.Description;
                type = GetSelectedType(true, true);
            }
            else
            {
                // The secondary chart takes its first title from SelectedDataTypeAlt, not
                // SelectedDataType.
                EcarSettings.Y1AxisTitle = SelectedDataTypeAlt.Description;
                type = GetSelectedType(true, false);
            }

            // The title set above from the selected data type is overwritten when the calculation
            // type is OCR, PPR, ECAR or Acidification; OCR always writes the main chart title and
            // PPR, ECAR and Acidification always write the secondary one, whichever chart was
            // asked for.
            switch (type)
            {
                case CalculationType.Ocr:
                    Settings.Y1AxisTitle = new CalculationDataType {CalculationType = CalculationType.Ocr}.Description;
                    break;
                case CalculationType.PPR:
                    EcarSettings.Y1AxisTitle =
                        new CalculationDataType {CalculationType = CalculationType.PPR}.Description;
                    break;
                case CalculationType.Ecar:
                    EcarSettings.Y1AxisTitle = new CalculationDataType {CalculationType = CalculationType.Ecar}.Description;
                    break;
                case CalculationType.Acidification:
                    EcarSettings.Y1AxisTitle =
                        new CalculationDataType {CalculationType = CalculationType.Acidification}.Description;
                    break;
            }
        }

        /// <summary>
        /// Returns 0 for a null or empty sequence. Otherwise it takes the lowest Data2 - DataError2
        /// over the groups that are not excluded, but only when the last group has data; the result
        /// is 0 if it does not.
        /// </summary>
        private double GetAutoMin(IEnumerable<IChartGroup> series)
        {
            if (series == null || !series.Any())
                return 0;

            var autoMin = 0.0;
            try
            {
                // If every group is excluded, or an included group has no points, Min throws; the
                // exception goes to ExceptionHelper and the method returns whatever autoMin held,
                // 0 in that case.
                if (series != null && series.Any() && series.Last().Data.Count > 0)
                    autoMin = series.Where(s => !s.IsExcluded).ToList()
                        .Min(p => p.Data.Min(d => d.Data2 - d.DataError2));

                // Values outside (-1, 1) are floored to a multiple of 0.5: 3.7 gives floor(7.4) *
                // 0.5 = 3.5 and -1.2 gives floor(-2.4) * 0.5 = -1.5. Smaller values such as 0.3
                // are kept as they are.
                if (!(autoMin < 1 && autoMin > -1)) autoMin = Math.Floor(autoMin / 0.5) * 0.5;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return autoMin;
        }

        /// <summary>
        /// Mirror of GetAutoMin using Data2 + DataError2, except that a null or empty sequence
        /// returns 1. When the last group has no points it still returns 0.
        /// </summary>
        private double GetAutoMax(IEnumerable<IChartGroup> series)
        {
            if (series == null || !series.Any())
                return 1;

            var autoMax = 0.0;

            try
            {
                if (series != null && series.Any() && series.Last().Data.Count > 0)
                    autoMax = series.Where(s => !s.IsExcluded).ToList()
                        .Max(p => p.Data.Max(d => d.Data2 + d.DataError2));

                // Rounds upward to a multiple of 0.5, for example 3.2 gives ceil(6.4) * 0.5 = 3.5.
                if (!(autoMax < 1 && autoMax > -1)) autoMax = Math.Ceiling(autoMax / 0.5) * 0.5;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }

            return autoMax;
        }

        /// <summary>
        /// Adds the durations of every command in incomplete items that has not yet occurred or is
        /// still active, so the running command counts in full. With pending commands of 3 and 5
        /// minutes while calibrating, the total is 8 + 25 = 33 minutes and the completion time is
        /// now plus 33 minutes. It stores the short time string and returns the total in minutes.
        /// </summary>
        private double CalculateEstimatedTime(bool sendNotify = true)
        {
            var totalRunTime = TimeSpan.FromSeconds(0);
            foreach (var item in ProtocolItems)
            {
                if (item.IsComplete)
                    continue;
                foreach (var c in item.Commands)
                    if (c.HasOccured == false || (c.HasOccured && c.IsActive))
                        totalRunTime += c.Duration;
                    else if (item is IMeasureInstructionViewModel)
                        TraceHelper.WriteDebug("CalculateEstimatedTime; Has Occured");
            }

            // While calibration runs, a fixed 25 minutes is added on top of the command durations.
            if (Calibrating)
                totalRunTime += TimeSpan.FromMinutes(25);

            var completionTime = DateTime.Now.AddMinutes(totalRunTime.TotalMinutes);

            _estimatedTimeOfCompletion = completionTime.ToShortTimeString();
            // Callers can pass false to update the backing field without raising a change notice.
            if (sendNotify)
                RaisePropertyChanged(() => EstimatedTimeOfCompletion);
            return totalRunTime.TotalMinutes;
        }

        /// <summary>
        /// Sums the whole-item durations of items positioned before pos; for items at positions 1,
        /// 2 and 3 lasting 10, 5 and 8 minutes, pos 3 gives 15.
        /// </summary>
        private double GetEstimatedDuration(int pos)
        {
            var totalRunTime = TimeSpan.FromSeconds(0);
            foreach (var item in ProtocolItems)
                if (item.Position < pos)
                    totalRunTime += item.Duration;

            return totalRunTime.TotalMinutes;
        }

        #region Guts for Event Switch

        /// <summary>
        /// Entry point for protocol progress events. Any exception in a handler or in
        /// UpdateProgress is caught here and passed to ExceptionHelper, so a failing event never
        /// reaches the publisher.
        /// </summary>
        protected void OnProtocolItemChangeEvent(ProtocolItemChange change)
        {
            try
            {
                // Events from other assay files are ignored.
                if (change.AssayFileName != Assay.FileName)
                    return;

                //Only process events if we are running an acquisition
                if (_executeEvents == false)
                    return;


                TraceHelper.WriteDebug("OnProtocolItemChangeEvent; Instruction={0} Command={1} Time: {2}",
                    change.Instruction,
                    change.ProtocolIndex, change.TimeSinceStart.TotalMinutes);


                // Each sub-instruction goes to its own handler; the cases grouped below and any
                // unknown index fall through to UpdateProgress without one.
                switch (change.ProtocolIndex)
                {
                    case ProtocolSubInstruction.PreCalibration:
                        PreCalibrate(change);
                        break;
                    case ProtocolSubInstruction.MainCalibration:
                        CoarseCalibrate(change);
                        break;
                    case ProtocolSubInstruction.OffsetCalibration:
                        OffsetCalibrate(change);
                        break;
                    case ProtocolSubInstruction.CalibrationStabilization:
                        FineCalibrate(change);
                        break;
                    case ProtocolSubInstruction.GainCalibration:
                        GainCalibrate(change);
                        break;
                    case ProtocolSubInstruction.Done:
                        CalibrationIsDone();
                        break;
                    case ProtocolSubInstruction.Inject:
                        Inject(change);
                        break;
                    case ProtocolSubInstruction.Mix:
                        Mix(change);
                        break;
                    case ProtocolSubInstruction.Wait:
                        Wait(change);
                        break;
                    case ProtocolSubInstruction.Measure:
                        Measure(change);
                        break;
                    case ProtocolSubInstruction.LoopEnd:
                        LoopEnd(change);
                        break;
                    case ProtocolSubInstruction.Calibrate:
                        Calibrate(change);
                        break;
                    case ProtocolSubInstruction.Equilibrate:
                        Equilibrate(change);
                        break;
                    case ProtocolSubInstruction.LoadPlate:
                        LoadPlate();
                        break;
                    case ProtocolSubInstruction.Interrupt:
                        Interrupt(change);
                        break;
                    case ProtocolSubInstruction.CalibrationDone:
                    case ProtocolSubInstruction.Photobleach:
                    case ProtocolSubInstruction.Cleanup:
                    case ProtocolSubInstruction.PhotobleachDone:
                        break;
                    default:
                        TraceHelper.WriteError("OnProtocolItemChangeEvent; Un handled protocol instruction: ",
                            change.ProtocolIndex);
                        break;
                }

                // Runs after every accepted event, including the unknown ones logged by the
                // default case.
                UpdateProgress(change);
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        private void Inject(ProtocolItemChange change)
        {
            // Passes -1 as the loop status and forwards the event's kinetic time span, unlike the
            // other handlers, which pass null.
            ActivateInstruction(change.Instruction, -1, change.KineticTimeSpan);
        }

        private void Interrupt(ProtocolItemChange change)
        {
            ActivateInstruction(change.Instruction, change.LoopStatus, null);

            CalibrationIsDone();
            ClearActiveCommand(change);

            //Mark the last interrupt command as done
            var interruptCommands = ProtocolItems[change.Instruction - 1].Commands.Where(c => c is InterruptCommandViewModel)
                .ToList();
            interruptCommands[interruptCommands.Count - 1].HasOccured = true;
            interruptCommands[interruptCommands.Count - 1].IsActive = true;

            // Points the selection at the latest occurred measurement period through the backing
            // field, without the SelectedMeasurement notice that Measure raises.
            _selectedMeasurement =
                MeasurementPeriods.LastOrDefault(mp => mp.HasOccurred);
            RefreshDisplay(true);
            CalculateEstimatedTime();
            RaisePropertyChanged(() => EstimatedTimeOfCompletion);
        }

        private void LoadPlate()
        {
            CalculateEstimatedTime();
            RaisePropertyChanged(() => EstimatedTimeOfCompletion);
        }

        private void PreCalibrate(ProtocolItemChange change)
        {
            PreCalibrating = true;
            GettingStarted = false;
            // The step count shown on the calibration instruction is taken from the event's
            // EstimateDuration.
            var calInstruction = ProtocolItems[change.Instruction - 1] as CalibrationInstructionViewModel;
            if (calInstruction != null)
                calInstruction.NumberOfProtocolSteps = change.EstimateDuration;

            // The pre-calibration command is always looked up in the first protocol item, whatever
            // the event's instruction number.
            var preCalibrationCommand = ProtocolItems[0].Commands.FirstOrDefault(c => c is PreCalibrationCommandViewModel) as
                PreCalibrationCommandViewModel;
            if (preCalibrationCommand != null)
            {
                preCalibrationCommand.HasOccured = true;
                preCalibrationCommand.IsActive = true;
            }
        }

        private void Equilibrate(ProtocolItemChange change)
        {
            // Equilibration is tied to the first protocol item, so the shared change object is
            // rewritten to instruction 1; UpdateProgress later sees this value, and its loop over
            // earlier items then does nothing.
            change.Instruction = 1;
            ActivateInstruction(change.Instruction, change.LoopStatus, null);
            CalibrationIsDone();
            ClearActiveCommand(change);
            if (change.Instruction == 0)
                return;

            var equilibrateCommands = ProtocolItems[change.Instruction - 1].Commands.Where(c => c is EquilibrateCommandViewModel)
                .ToList();
            equilibrateCommands[equilibrateCommands.Count - 1].HasOccured = true;
            equilibrateCommands[equilibrateCommands.Count - 1].IsActive = true;

            _selectedMeasurement =
                MeasurementPeriods.LastOrDefault(mp => mp.HasOccurred);
            RefreshDisplay(true);
            CalculateEstimatedTime();
            RaisePropertyChanged(() => EstimatedTimeOfCompletion);
        }

        private void Calibrate(ProtocolItemChange change)
        {
            // The flags are set before CalculateEstimatedTime so the estimate already includes the
            // 25-minute calibration allowance.
            PreCalibrating = true;
            Calibrating = true;

            CalculateEstimatedTime();
            _calibrationNotificationIsSent = false;
            GettingStarted = false;
            var calibrationCommand = ProtocolItems[change.Instruction - 1].Commands.FirstOrDefault(c => c is CalibrationCommandViewModel) as
                CalibrationCommandViewModel;
            if (calibrationCommand != null)
            {
                calibrationCommand.HasOccured = true;
                calibrationCommand.IsActive = true;
            }
        }

        private void LoopEnd(ProtocolItemChange change)
        {
            // Loop ends inside custom instructions leave completion state unchanged.
            if (ProtocolItems[change.Instruction - 1] is CustomInstructionViewModel)
                return;

            ClearActiveCommand(change);

            // Every item before the current one is marked complete. The current item is marked
            // complete only on its last cycle: with CycleCount 3, a zero-based LoopStatus of 2
            // completes it but 1 does not. Items that are not ProtocolInstructionBaseViewModel are
            // marked complete whatever their cycle.
            for (var i = 0; i <= change.Instruction - 1; i++)
            {
                var protocolItem = ProtocolItems[i] as ProtocolInstructionBaseViewModel;
                if (protocolItem != null)
                {
                    if (change.Instruction - 1 > i || (change.Instruction - 1 == i && protocolItem.CycleCount - 1 <= change.LoopStatus))
                        ProtocolItems[i].IsComplete = true;
                }
                else
                {
                    ProtocolItems[i].IsComplete = true;
                }
            }
        }

        /// <summary>
        /// Closes every ProtocolInstructionBaseViewModel item strictly before the current
        /// instruction and deactivates the first active command in each. It then records the
        /// sub-instruction, recomputes the estimate, refreshes the display and forces a full
        /// garbage collection after each event.
        /// </summary>
        private void UpdateProgress(ProtocolItemChange change)
        {
            for (var i = 0; i < change.Instruction - 1; i++)
                if (ProtocolItems[i] as ProtocolInstructionBaseViewModel != null)
                {
                    ProtocolItems[i].IsComplete = true;
                    var activeCommands = ProtocolItems[i].Commands.Where(c => c.IsActive).ToList();
                    if (activeCommands.Count > 0)
                        activeCommands[0].IsActive = false;
                }

            CurrentProtocolSubInstruction = change.ProtocolIndex;
            CalculateEstimatedTime();
            RaisePropertyChanged(() => EstimatedTimeOfCompletion);
            RefreshDisplay(true);
            GC.Collect();
        }

        /// <summary>
        /// Instruction 0 means there is no item to clear. For instruction 3 it looks for active
        /// commands in item index 2 and, if none are active there, in index 1; only the first
        /// active command found is deactivated.
        /// </summary>
        private void ClearActiveCommand(ProtocolItemChange change)
        {
            if (change.Instruction == 0)
                return;

            var previousCommand = ProtocolItems[change.Instruction - 1].Commands.Where(c => c.IsActive).ToList();
            if (previousCommand.Count == 0 && change.Instruction - 1 > 0)
                previousCommand = ProtocolItems[change.Instruction - 2].Commands.Where(c => c.IsActive).ToList();

            if (previousCommand.Count > 0)
                previousCommand[0].IsActive = false;
        }

        /// <summary>
        /// Returns the last item flagged IsActiveAndRunning, or null when none is.
        /// </summary>
        private IInstructionViewModel FindActiveInstruction()
        {
            IInstructionViewModel active = null;
            foreach (var item in ProtocolItems)
                if (item.IsActiveAndRunning)
                    active = item;
            return active;
        }


        private void Measure(ProtocolItemChange change)
        {
            ActivateInstruction(change.Instruction, change.LoopStatus, null);

            CalibrationIsDone();
            ClearActiveCommand(change);
            // LoopStatus picks the measure command for the current cycle, so cycle 2 marks the
            // third measure command; an index past the list marks nothing.
            var measureCommands = ProtocolItems[change.Instruction - 1].Commands.Where(c => c is MeasureCommandViewModel)
                .ToList();
            if (measureCommands.Count > change.LoopStatus)
            {
                measureCommands[change.LoopStatus].HasOccured = true;
                measureCommands[change.LoopStatus].IsActive = true;
            }

            _firstMeasurementTaken = true;

            // Moves the selection to the latest period that has occurred and raises
            // SelectedMeasurement so bindings update.
            _selectedMeasurement =
                MeasurementPeriods.LastOrDefault(mp => mp.HasOccurred);

            RaisePropertyChanged(() => SelectedMeasurement);

            RefreshDisplay(true);
        }

        /// <summary>
        /// Counts the unbroken run of occurred periods from the start and returns the zero-based
        /// index of its last member. Occurred, occurred, pending, occurred gives 1, and an empty
        /// list or a pending first period gives -1.
        /// </summary>
        private int GetCurrentMeasurementIndex()
        {
            var index = -1;
            foreach (var p in MeasurementPeriods)
            {
                if (p.HasOccurred == false)
                    break;
                index++;
            }

            return index;
        }

        private void Wait(ProtocolItemChange change)
        {
            ActivateInstruction(change.Instruction, change.LoopStatus, null);

            CalibrationIsDone();
            ClearActiveCommand(change);
            ICommandViewModelBase waitCommand = null;
            // Custom instructions use the first wait command not yet marked as occurred; other
            // instructions use the wait command at the LoopStatus index, and an out-of-range index
            // leaves nothing marked.
            if (ProtocolItems[change.Instruction - 1] is CustomInstructionViewModel)
            {
                var waitCommands = ProtocolItems[change.Instruction - 1].Commands
                    .Where(c => c is WaitCommandViewModel && !c.HasOccured).ToList();
                if (waitCommands.Count > 0)
                    waitCommand = waitCommands[0];
            }
            else
            {
                var waitCommands = ProtocolItems[change.Instruction - 1].Commands.Where(c => c is WaitCommandViewModel)
                    .ToList();
                if (waitCommands.Count > change.LoopStatus)
                    waitCommand = waitCommands[change.LoopStatus];
            }

            if (waitCommand != null)
            {
                waitCommand.HasOccured = true;
                waitCommand.IsActive = true;
            }
        }

        #endregion
    }
}
