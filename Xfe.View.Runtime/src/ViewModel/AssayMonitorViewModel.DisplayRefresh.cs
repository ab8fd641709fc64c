/*
 * Tracks assay protocol progress and refreshes the monitor's line charts, well plates and group
 * details from calculated rate data. Each refresh runs one calculator over the current Assay with
 * a selected calculation type and the well exclusion list, which fills a pair of well and group
 * CalculatedResult objects. A matching Refresh method moves the work onto the UI thread through
 * ViewModelBase.BeginInvoke when NeedInvoke is set, merges the results into shared rate-data
 * collections, rebuilds the series or per-well values, and then disposes the results.
 * RefreshDisplay runs every view in a fixed order, and OnNewRateRangeEvent runs only the views
 * that the new rate range affects. Exceptions are passed to ExceptionHelper rather than rethrown.
 */
using System;
using System.Linq;
using System.Threading;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using Xfe.View.Runtime.ViewModel.Commands;
using Xfe.View.Runtime.ViewModel.Instructions;

namespace Xfe.View.Runtime.ViewModel
{
    public partial class AssayMonitorViewModel
    {
        #region Methods

        /// <summary>
        /// Marks the mix command that has just started in the current protocol item. The steps run
        /// in a fixed order: instruction progress first, then the one-time calibration notice, then
        /// ClearActiveCommand, and only after that is the chosen command flagged, so the new
        /// command becomes active after the clear.
        /// </summary>
        private void Mix(ProtocolItemChange change)
        {
            // update the protocol progress
            this.ActivateInstruction(change.Instruction, change.LoopStatus);

            // The first Mix of a run publishes the Calibrated state change; CalibrationIsDone
            // ignores every later call.
            this.CalibrationIsDone();

            this.ClearActiveCommand(change);

            ICommandViewModelBase commandVm = null;

            // ProtocolItems is indexed from zero while change.Instruction counts from one, so
            // instruction 1 is item 0; an instruction of 0 or past the end throws here.
            if (this.ProtocolItems[change.Instruction - 1] is CustomInstructionViewModel)
            {
                // A custom instruction may order its mix commands in any way, so the one to mark
                // is the first mix command that has not yet run. Once every mix command has
                // HasOccured set, no command is marked.
                var pendingMixCommands = this.ProtocolItems[change.Instruction - 1].Commands
                    .Where(c => c is MixCommandViewModel && !c.HasOccured)
                    .ToList();

                if (pendingMixCommands.Count > 0)
                {
                    commandVm = pendingMixCommands[0];
                }
            }
            else
            {
                // A standard instruction repeats its mix commands per loop, so LoopStatus is used
                // as a zero-based index into the mix commands. For example, LoopStatus 2 with
                // three mix commands picks the third one, while LoopStatus 2 with only two mix
                // commands marks nothing.
                var mixCommands = this.ProtocolItems[change.Instruction - 1].Commands
                    .Where(c => c is MixCommandViewModel)
                    .ToList();

                if (mixCommands.Count > change.LoopStatus)
                {
                    commandVm = mixCommands[change.LoopStatus];
                }
            }

            if (commandVm != null)
            {
                // The command is flagged as both done and active, which is the same HasOccured
                // flag that the custom-instruction search checks.
                commandVm.HasOccured = true;
                commandVm.IsActive = true;
            }

        }

        /// <summary>
        /// Starting coarse calibration ends the pre-calibration and getting-started display states.
        /// </summary>
        private void CoarseCalibrate(ProtocolItemChange change)
        {
            this.PreCalibrating = false;
            this.GettingStarted = false;

            var calibrateInstruction = this.ProtocolItems[change.Instruction - 1] as CalibrationInstructionViewModel;

        }

        /// <summary>
        /// Ends the pre-calibration and getting-started states and sets the calibration
        /// instruction's step count from the estimated duration plus a plate-size term. Nothing is
        /// changed unless the current protocol item is a CalibrationInstructionViewModel.
        /// </summary>
        private void OffsetCalibrate(ProtocolItemChange change)
        {
            this.PreCalibrating = false;
            this.GettingStarted = false;

            var calibrateInstruction = this.ProtocolItems[change.Instruction - 1] as CalibrationInstructionViewModel;
            if (calibrateInstruction != null)
            {
                // Durations 24, 8 and 2 each set a fixed base count. Any other duration keeps the
                // current NumberOfProtocolSteps as the base.
                if (change.EstimateDuration == 24)
                {
                    calibrateInstruction.NumberOfProtocolSteps = 226;
                }
                else if (change.EstimateDuration == 8)
                {
                    calibrateInstruction.NumberOfProtocolSteps = 66;
                }
                else if (change.EstimateDuration == 2)
                {
                    calibrateInstruction.NumberOfProtocolSteps = 28;
                }

                // Adds four steps per well. For example, a duration of 8 on a plate with 8 rows
                // and 12 columns gives 66 + 8 × 12 × 4 = 450.
                calibrateInstruction.NumberOfProtocolSteps += Assay.Plate.ColumnCount * Assay.Plate.RowCount * 4;
            }

        }

        /// <summary>
        /// Like the other calibration handlers, fine calibration clears the pre-calibration and
        /// getting-started flags.
        /// </summary>
        private void FineCalibrate(ProtocolItemChange change)
        {
            this.PreCalibrating = false;
            this.GettingStarted = false;

            var calibrateInstruction = this.ProtocolItems[change.Instruction - 1] as CalibrationInstructionViewModel;

        }

        /// <summary>
        /// Like the other calibration handlers, gain calibration clears the pre-calibration and
        /// getting-started flags.
        /// </summary>
        private void GainCalibrate(ProtocolItemChange change)
        {
            this.PreCalibrating = false;
            this.GettingStarted = false;

            var calibrateInstruction = this.ProtocolItems[change.Instruction - 1] as CalibrationInstructionViewModel;

        }

        /// <summary>
        /// Publishes the Calibrated AssayStateChangeEvent for this Assay at most once, guarded by
        /// _calibrationNotificationIsSent.
        /// </summary>
        private void CalibrationIsDone()
        {
            if (this._calibrationNotificationIsSent)
            {
                return;
            }

            this.EventAggregator.GetEvent<AssayStateChangeEvent>().Publish(
                new AssayStateChangeEventArgs
                {
                    ChangeType = AssayStateChangeType.Calibrated,
                    Assay = this.Assay,
                });

            // The flag is set only after Publish returns, so if publishing throws, the next call
            // tries to publish again.
            this._calibrationNotificationIsSent = true;
        }

        /// <summary>
        /// Responds to a newly available rate range by refreshing only the views that depend on it.
        /// Without a selected measurement nothing is refreshed.
        /// </summary>
        private void OnNewRateRangeEvent(RateRangeEventData rateRange)
        {
            try
            {
                if (this.SelectedMeasurement == null)
                {
                    return;
                }

                // Both line charts cover every measurement period, so they are refreshed
                // incrementally for any rate range.
                this.AsyncRefreshDisplayLineChart(true);
                this.AsyncRefreshDisplayEcarLineChart(true);
                // The plates and group details show only the selected measurement, so they are
                // recalculated only when the new range has that measurement's index.
                if (this.SelectedMeasurement.IndexPosition == rateRange.RateID)
                {
                    this.AsyncRefreshDisplaySecondaryWellPlate();

                    this.AsyncRefreshDisplayWellPlate();

                    this.AsyncRefreshDisplayGroupDetails();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Refreshes every view in turn, but only after the first measurement has been taken and at
        /// least one measurement period exists. Before that there is no data to calculate.
        /// </summary>
        private void RefreshDisplay(bool autoUpdates)
        {
            if (_firstMeasurementTaken == false || MeasurementPeriods == null || MeasurementPeriods.Count == 0)
            {
                return;
            }

            // The order is secondary plate, Ecar chart, primary plate, primary chart, then group
            // details. Each Thread.Sleep blocks the calling thread for 500 ms, so a full pass
            // waits about two seconds in total.
            this.AsyncRefreshDisplaySecondaryWellPlate();
            Thread.Sleep(500);

            // Only the line charts receive autoUpdates. The plates always rebuild their data in
            // full.
            this.AsyncRefreshDisplayEcarLineChart(autoUpdates);
            Thread.Sleep(500);

            //Wells on right panel
            this.AsyncRefreshDisplayWellPlate();
            Thread.Sleep(500);

            this.AsyncRefreshDisplayLineChart(autoUpdates);
            Thread.Sleep(500);

            this.AsyncRefreshDisplayGroupDetails();
        }

        /// <summary>
        /// Calculates the primary line-chart data with LineChartCalculator and hands it to
        /// RefreshLineChart. Nothing happens if the calculator is not set or if the selected data
        /// mode maps to CalculationType.None.
        /// </summary>
        private void AsyncRefreshDisplayLineChart(bool autoUpdates)
        {
            try
            {
                if (this.LineChartCalculator == null)
                {
                    return;
                }

                TraceHelper.WriteDebug("AsyncRefreshDisplayLineChart;");

                ICalculatedResult wellData = new CalculatedResult();
                ICalculatedResult groupData = new CalculatedResult();

                // Asks for the line-chart type of the primary data mode: Ocr when the mode shows
                // rates, Rate when it shows statistics.
                var type = this.GetSelectedType(true, true);

                if (type == CalculationType.None)
                {
                    return;
                }

                // The calculator can replace wellData and groupData through ref. It is given the
                // exclusion list so that excluded wells are left out of the results.
                this.LineChartCalculator.Calculate(Assay, type, ref wellData, ref groupData, true, this.GetWellExclusionList());

                // CalculationType.Rate here only sends RefreshLineChart into its primary branch,
                // whatever type was actually calculated.
                this.RefreshLineChart(wellData as CalculatedResult, groupData as CalculatedResult, autoUpdates, CalculationType.Rate);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Does the same job as AsyncRefreshDisplayLineChart for the Ecar chart, using
        /// LineChartEcarCalculator and the alternate data mode.
        /// </summary>
        private void AsyncRefreshDisplayEcarLineChart(bool autoUpdates)
        {
            try
            {
                if (this.LineChartEcarCalculator == null)
                {
                    return;
                }

                TraceHelper.WriteDebug("AsyncRefreshDisplayEcarLineChart;");

                ICalculatedResult wellData = new CalculatedResult();
                ICalculatedResult groupData = new CalculatedResult();

                var type = this.GetSelectedType(true, false);

                if (type == CalculationType.None)
                {
                    return;
                }

                // A calculation failure is handled here rather than ending the method, so
                // RefreshLineChart still runs with whatever wellData and groupData hold at that
                // point, which may be the empty results created above.
                try
                {
                    this.LineChartEcarCalculator.Calculate(Assay, type, ref wellData, ref groupData, true, this.GetWellExclusionList());
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }

                this.RefreshLineChart(wellData as CalculatedResult, groupData as CalculatedResult, autoUpdates, CalculationType.EcarRate);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Maps the selected data mode to a calculation type. isOcrChart chooses between
        /// SelectedDataMode and SelectedDataModeAlt, and isLineChart chooses between the
        /// per-measurement types (Ocr, Ecar) and the rate types (Rate, EcarRate) for a mode that
        /// shows rates. A mode that shows statistics always maps to the rate type. Any other result
        /// type returns None, which callers treat as nothing to draw.
        /// </summary>
        private CalculationType GetSelectedType(bool isLineChart, bool isOcrChart)
        {
            CalculationType type = CalculationType.None;
            if (isOcrChart)
            {
                if (this.SelectedDataMode.CalculatedResultType == CalculatedResultType.Rate)
                {
                    type = isLineChart ? CalculationType.Ocr : CalculationType.Rate;
                }
                else if (this.SelectedDataMode.CalculatedResultType == CalculatedResultType.Statistic)
                {
                    type = CalculationType.Rate;
                }
            }
            else
            {
                if (this.SelectedDataModeAlt.CalculatedResultType == CalculatedResultType.Rate)
                {
                    type = isLineChart ? CalculationType.Ecar : CalculationType.EcarRate;
                }
                else if (this.SelectedDataModeAlt.CalculatedResultType == CalculatedResultType.Statistic)
                {
                    type = CalculationType.EcarRate;
                }
            }

            return type;
        }

        /// <summary>
        /// Merges calculated well and group results into the primary or Ecar line-chart
        /// collections, then rebuilds the matching series and axes. A null argument means the
        /// calculator returned a result that is not a CalculatedResult, and the call is skipped.
        /// </summary>
        private void RefreshLineChart(CalculatedResult wellData, CalculatedResult groupData, bool autoUpdates, CalculationType calculationType)
        {
            if (wellData == null || groupData == null)
            {
                return;
            }

            // When called off the UI thread, the method queues a call to itself with the same
            // captured arguments and returns. All collection changes below therefore happen on the
            // UI thread.
            if (ViewModelBase.NeedInvoke)
            {
                try
                {
                    ViewModelBase.BeginInvoke(new Action(() => this.RefreshLineChart(wellData, groupData, autoUpdates, calculationType)));
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }

                return;
            }

            try
            {
                // Rate and Ocr go to the primary collections, while EcarRate and Ecar go to the
                // Ecar collections. Any other type only updates the X axis and disposes the
                // results.
                if (calculationType == CalculationType.Rate || calculationType == CalculationType.Ocr)
                {
                    this.UpdateGroupExclude();

                    // A full refresh (autoUpdates false) resets the well and group rate
                    // collections before new values are added. An automatic update adds to the
                    // existing collections.
                    if (!autoUpdates)
                    {
                        this.SetupWellAndGroupRateData(this.LineChartGroupRateData, this.LineChartWellRateData);
                    }

                    // add the values of the datamode
                    this.AddWellRateData(wellData, this.LineChartWellRateData, true, false, this.SelectedDataMode.CalculatedResultType);

                    // add the values of the datamode
                    this.AddDataToGroup(groupData, this.LineChartGroupRateData, true, this.SelectedDataMode.CalculatedResultType);

                    // Rebuilds the series from the merged collections. The Y axis is then updated
                    // again here, whether or not UpdateLineChart has already done so.
                    this.UpdateLineChart(autoUpdates);

                    this.UpdateY1Axis(true);
                }
                else if (calculationType == CalculationType.EcarRate || calculationType == CalculationType.Ecar)
                {
                    this.UpdateGroupExclude();

                    if (!autoUpdates)
                    {
                        this.SetupWellAndGroupRateData(this.LineChartEcarGroupRateData, this.LineChartEcarWellRateData);
                    }

                    // add the values of the datamode
                    this.AddWellRateData(wellData, this.LineChartEcarWellRateData, true, false, this.SelectedDataModeAlt.CalculatedResultType);

                    // add the values of the datamode
                    this.AddDataToGroup(groupData, this.LineChartEcarGroupRateData, true, this.SelectedDataModeAlt.CalculatedResultType);

                    this.UpdateEcarLineChart(autoUpdates);

                    this.UpdateY1Axis(false);
                }

                this.UpdateXAxis();

                // The results are disposed only after all their values have been copied into the
                // rate-data collections.
                wellData.Dispose();
                groupData.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Fills LineChartPrimarySeries from the well or group rate data, depending on the display
        /// mode's source type, while holding LockObject. A full refresh clears both series lists
        /// first. An automatic update only appends keys that are not already present.
        /// </summary>
        private void UpdateLineChart(bool autoUpdate)
        {
            lock (LockObject)
            {
                if (!autoUpdate)
                {
                    this.LineChartPrimaryDisplaySeries.Clear();
                    this.LineChartPrimarySeries.Clear();
                }

                if (SelectectedDisplayMode.SourceType == SourceType.Well)
                {
                    foreach (var well in this.LineChartWellRateData)
                    {
                        // Skips any entry whose Key already has a series. For example, if series A
                        // and B exist and the incoming data is A, B and C, only C is considered
                        // for adding.
                        if (!this.LineChartPrimarySeries.All(i => i.Key != well.Key))
                        {
                            continue;
                        }

                        if (well.IsExcluded)
                        {
                            continue;
                        }

                        this.LineChartPrimarySeries.Add(well);
                    }
                }
                else
                {
                    foreach (var group in this.LineChartGroupRateData)
                    {
                        if (!this.LineChartPrimarySeries.All(i => i.Key != group.Key))
                        {
                            continue;
                        }

                        // Groups with no data points are left out along with excluded groups, so
                        // an empty group never creates a series.
                        if (group.IsExcluded || group.Data.Count <= 0)
                        {
                            continue;
                        }

                        this.LineChartPrimarySeries.Add(group);
                    }
                }

                if (!autoUpdate)
                {
                    this.UpdateY1Axis(true);
                }
            }
        }

        /// <summary>
        /// Mirrors UpdateLineChart for LineChartEcarSeries and the alternate display mode, without
        /// taking LockObject. A full refresh also clears LineChartPrimaryDisplaySeries.
        /// </summary>
        private void UpdateEcarLineChart(bool autoUpdate)
        {
            if (!autoUpdate)
            {
                this.LineChartPrimaryDisplaySeries.Clear();
                this.LineChartEcarSeries.Clear();
            }

            if (SelectedDisplayModeAlt.SourceType == SourceType.Well)
            {
                foreach (var well in this.LineChartEcarWellRateData)
                {
                    if (!this.LineChartEcarSeries.All(i => i.Key != well.Key))
                    {
                        continue;
                    }

                    if (well.IsExcluded)
                    {
                        continue;
                    }

                    this.LineChartEcarSeries.Add(well);
                }

            }
            else
            {
                foreach (var group in this.LineChartEcarGroupRateData)
                {
                    if (!this.LineChartEcarSeries.All(i => i.Key != group.Key))
                    {
                        continue;
                    }

                    if (group.IsExcluded || group.Data.Count <= 0)
                    {
                        continue;
                    }

                    this.LineChartEcarSeries.Add(group);
                }

            }

            if (!autoUpdate)
            {
                this.UpdateY1Axis(false);
            }
        }

        /// <summary>
        /// Resets the Y1 value markers to a single marker at 0. An empty marker list is left empty,
        /// so a zero marker is never added where no markers exist; for example, markers {5, 10}
        /// become {0}.
        /// </summary>
        private void ResetValueLines()
        {
            if (this.Y1ValueMarkers.Count <= 0)
            {
                return;
            }

            this.Y1ValueMarkers.Clear();
            this.Y1ValueMarkers.Add(0);
        }

        /// <summary>
        /// Calculates the primary well-plate values using the calculation type of SelectedDataType.
        /// The Rate tag passed on only selects the primary plate collections in RefreshPlateData.
        /// </summary>
        private void AsyncRefreshDisplayWellPlate()
        {
            try
            {
                if (this.WellPlateCalculator == null)
                {
                    return;
                }

                ICalculatedResult wellData = new CalculatedResult();
                ICalculatedResult groupData = new CalculatedResult();

                this.WellPlateCalculator.Calculate(this.Assay, this.SelectedDataType.CalculationType, ref wellData, ref groupData, true, this.GetWellExclusionList());

                this.RefreshPlateData(wellData as CalculatedResult, groupData as CalculatedResult, CalculationType.Rate);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Calculates the secondary plate using SelectedDataTypeAlt. The EcarRate tag selects the
        /// secondary plate collections.
        /// </summary>
        private void AsyncRefreshDisplaySecondaryWellPlate()
        {
            try
            {
                if (this.SecondaryWellPlateCalculator == null)
                {
                    return;
                }

                ICalculatedResult wellData = new CalculatedResult();
                ICalculatedResult groupData = new CalculatedResult();

                this.SecondaryWellPlateCalculator.Calculate(this.Assay, this.SelectedDataTypeAlt.CalculationType, ref wellData, ref groupData, true, this.GetWellExclusionList());

                this.RefreshPlateData(wellData as CalculatedResult, groupData as CalculatedResult, CalculationType.EcarRate);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Rebuilds one plate's well rate data from a calculated result and pushes the selected
        /// measurement's values to that plate's wells. Unlike RefreshLineChart, the BeginInvoke
        /// call is not wrapped in its own try.
        /// </summary>
        private void RefreshPlateData(CalculatedResult wellData, CalculatedResult groupData, CalculationType calculationType)
        {
            if (wellData == null || groupData == null)
            {
                return;
            }

            if (ViewModelBase.NeedInvoke)
            {
                ViewModelBase.BeginInvoke(new Action(() => this.RefreshPlateData(wellData, groupData, calculationType)));
                return;
            }

            if (calculationType == CalculationType.Rate)
            {
                try
                {
                    this.UpdateGroupExclude();

                    // The plate always resets its collections before adding, because it shows one
                    // measurement at a time. The group result is not added here and is only
                    // disposed.
                    this.SetupWellAndGroupRateData(this.WellPlateGroupRateData, this.WellRateData);

                    //add the values of the datamode
                    this.AddWellRateData(wellData, this.WellRateData, false, true, this.SelectedDataMode.CalculatedResultType);

                    this.UpdatePlateData(CalculationType.Rate);

                    wellData?.Dispose();
                    // Setting the parameter to null affects only this call. The values have
                    // already been copied by AddWellRateData.
                    wellData = null;

                    groupData?.Dispose();
                    groupData = null;
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
            }
            else if (calculationType == CalculationType.EcarRate)
            {
                try
                {
                    // The secondary branch does not call UpdateGroupExclude before resetting and
                    // filling its collections.
                    this.SetupWellAndGroupRateData(this.SecondaryWellPlateGroupRateData, this.SecondaryWellRateData);

                    //add the values of the datamode
                    this.AddWellRateData(wellData, this.SecondaryWellRateData, false, true, this.SelectedDataModeAlt.CalculatedResultType);

                    this.UpdatePlateData(CalculationType.EcarRate);

                    wellData?.Dispose();
                    wellData = null;

                    groupData?.Dispose();
                    groupData = null;
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
            }
        }

        /// <summary>
        /// Copies one measurement period's values from a plate's well rate series into its well
        /// view models, matching series to wells by SeriesID and Channel. Nothing happens unless a
        /// measurement with a non-negative index is selected. The caller's thread is switched to
        /// the UI thread if needed.
        /// </summary>
        private void UpdatePlateData(CalculationType calculationType)
        {
            if (this.SelectedMeasurement == null || this.SelectedMeasurement.IndexPosition < 0)
            {
                return;
            }

            if (ViewModelBase.NeedInvoke)
            {
                ViewModelBase.BeginInvoke(new Action(() => this.UpdatePlateData(calculationType)));
                return;
            }

            if (calculationType == CalculationType.Rate)
            {
                try
                {
                    // The first pass sets hasValidData if any series has a non-null entry at the
                    // selected index that maps to a well, has a non-zero Data2 and is Valid.
                    // Series shorter than the index are skipped.
                    bool hasValidData = false;

                    foreach (var item in this.WellRateData)
                    {
                        if (item.Data.Count > this.SelectedMeasurement.IndexPosition)
                        {
                            var currentMeasurement = item.Data[this.SelectedMeasurement.IndexPosition];

                            if (currentMeasurement != null)
                            {
                                if (this.Wells.FirstOrDefault(g => g.Channel == currentMeasurement.SeriesID) != null)
                                {
                                    if (currentMeasurement.Data2 != 0 && currentMeasurement.Valid)
                                    {
                                        hasValidData = true;
                                    }
                                }
                            }
                        }
                    }

                    // Every well is first reset to zero values, with ValidData set to the
                    // plate-wide flag. A well with no matching series keeps these zeros, so it can
                    // show ValidData true when other wells have valid data.
                    foreach (var well in this.Wells)
                    {
                        well.X = 0;
                        well.Y = 0;
                        well.YError = 0;
                        well.ValidData = hasValidData;
                        well.MeasurementPeriod = this.SelectedMeasurement.IndexPosition;
                        well.Analyte = this.SelectedDataType.Analyte;
                    }

                    foreach (var item in this.WellRateData)
                    {
                        if (item.Data.Count > this.SelectedMeasurement.IndexPosition)
                        {
                            var currentMeasurement = item.Data[this.SelectedMeasurement.IndexPosition];

                            if (currentMeasurement != null)
                            {
                                // If several wells share a Channel, only the first receives the
                                // values.
                                var well = this.Wells.FirstOrDefault(g => g.Channel == currentMeasurement.SeriesID);
                                if (well != null)
                                {
                                    well.MeasurementPeriod = currentMeasurement.MeasurementPeriod;
                                    well.X = currentMeasurement.Data1;
                                    well.Y = currentMeasurement.Data2;
                                    well.YError = currentMeasurement.DataError2;
                                    well.Analyte = this.SelectedDataType.Analyte;

                                    // Per-measurement validity is used only when some well has
                                    // valid non-zero data. For example, if every Data2 is 0, every
                                    // well stays invalid even where the measurement is marked
                                    // Valid.
                                    if (hasValidData)
                                    {
                                        well.ValidData = currentMeasurement.Valid;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
            }
            else if (calculationType == CalculationType.EcarRate)
            {
                try
                {
                    // Uses the same two-pass logic as the Rate branch, applied to
                    // SecondaryWellRateData, SecondaryWells and the analyte of
                    // SelectedDataTypeAlt.
                    bool hasValidData = false;

                    foreach (var item in this.SecondaryWellRateData)
                    {
                        if (item.Data.Count > this.SelectedMeasurement.IndexPosition)
                        {
                            var currentMeasurement = item.Data[this.SelectedMeasurement.IndexPosition];

                            if (currentMeasurement != null)
                            {
                                if (this.SecondaryWells.FirstOrDefault(g => g.Channel == currentMeasurement.SeriesID) != null)
                                {
                                    if (currentMeasurement.Data2 != 0 && currentMeasurement.Valid)
                                    {
                                        hasValidData = true;
                                    }
                                }
                            }
                        }
                    }

                    foreach (var well in this.SecondaryWells)
                    {
                        well.X = 0;
                        well.Y = 0;
                        well.YError = 0;
                        well.MeasurementPeriod = this.SelectedMeasurement.IndexPosition;
                        well.Analyte = this.SelectedDataTypeAlt.Analyte;
                        well.ValidData = hasValidData;
                    }

                    foreach (var item in this.SecondaryWellRateData)
                    {
                        if (item.Data.Count > this.SelectedMeasurement.IndexPosition)
                        {
                            var currentMeasurement = item.Data[this.SelectedMeasurement.IndexPosition];

                            if (currentMeasurement != null)
                            {
                                var well = this.SecondaryWells.FirstOrDefault(g => g.Channel == currentMeasurement.SeriesID);
                                if (well != null)
                                {
                                    well.MeasurementPeriod = currentMeasurement.MeasurementPeriod;
                                    well.X = currentMeasurement.Data1;
                                    well.Y = currentMeasurement.Data2;
                                    well.YError = currentMeasurement.DataError2;
                                    well.Analyte = this.SelectedDataTypeAlt.Analyte;

                                    if (hasValidData == true)
                                    {
                                        well.ValidData = currentMeasurement.Valid;
                                    }
                                }
                            }
                        }
                    }

                    foreach (var well in this.Wells)
                    {
                        well.RaisePropertyChanged();
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
            }
        }

        /// <summary>
        /// Calculates group-details data with GroupDetailsCalculator using the primary data type,
        /// and hands it to RefreshGroupDetails. Nothing happens if the calculator is not set.
        /// </summary>
        private void AsyncRefreshDisplayGroupDetails()
        {
            try
            {
                if (this.GroupDetailsCalculator == null)
                {
                    return;
                }

                ICalculatedResult wellData = new CalculatedResult();
                ICalculatedResult groupData = new CalculatedResult();

                this.GroupDetailsCalculator.Calculate(this.Assay, this.SelectedDataType.CalculationType, ref wellData, ref groupData, true, this.GetWellExclusionList());

                this.RefreshGroupDetails(wellData as CalculatedResult, groupData as CalculatedResult);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Adds both the well and the group results to the group-details collections on the UI
        /// thread, then rebuilds the details. No reset call is made first, so the values are added
        /// to whatever the collections already hold.
        /// </summary>
        private void RefreshGroupDetails(CalculatedResult wellData, CalculatedResult groupData)
        {
            if (wellData == null || groupData == null)
            {
                return;
            }

            if (ViewModelBase.NeedInvoke)
            {
                ViewModelBase.BeginInvoke(new Action(() => this.RefreshGroupDetails(wellData, groupData)));
                return;
            }

            try
            {
                this.UpdateGroupExclude();

                //add the values of the datamode
                this.AddWellRateData(wellData, this.GroupDetailsWellRateData, false, false, this.SelectedDataMode.CalculatedResultType);

                //add the values of the datamode
                this.AddDataToGroup(groupData, this.GroupDetailsGroupRateData, false, this.SelectedDataMode.CalculatedResultType);

                this.UpdateGroupDetails();

                wellData?.Dispose();

                groupData?.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion
    }
}
