/*
 * Builds and maintains the assay monitor's protocol timeline and tears it down again. LoadData
 * runs once and turns the assay protocol into instruction view models, estimated measurement and
 * injection periods on a minute axis, well and group view models for the OCR and ECAR plates, and
 * the per-chart rate data. Period start times are estimated by adding up mix, wait and measure
 * times. RefreshProtocolInstructions rebuilds the periods but keeps the actual start times of
 * injections already reported through ActivateInstruction. Work on bound collections is moved to
 * the UI thread through NeedInvoke and BeginInvoke, and Dispose clears everything there, ending
 * with the assay and the base class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Runtime;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.ChartOptions;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Views;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.LineChart;
using MIRONO.Presentation.Infrastructure.Model;
using MIRONO.Widgets.StatusWidget;
using Xfe.View.Base.ViewModel;
using Xfe.View.Runtime.ViewModel.Instructions;

namespace Xfe.View.Runtime.ViewModel
{
    public partial class AssayMonitorViewModel : AssayBaseViewModel, IXfeLineChartData, IAssayMonitorViewModel
    {
        /// <summary>
        /// Dispose can run twice: once on the calling thread and again on the UI thread after it
        /// re-posts itself. Child view models are disposed before their collections are cleared,
        /// and the assay and base class are released last. Any exception goes to ExceptionHelper
        /// and is not rethrown.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                // Unsubscribing and stopping the protocol timer come before the thread check, so
                // both passes repeat them. Removing the Elapsed handler a second time has no
                // effect.
                UnsubscribeToEvents();

                _protocolTimer.Stop();
                _protocolTimer.Elapsed -= OnProtocolTimerElapsed;

                // Everything after this point touches bound collections, so it runs only on the UI
                // thread. The finally block still runs on the early return, but ResizeMode is reset
                // only on the UI thread pass.
                if (NeedInvoke)
                {
                    // The re-post is asynchronous, so an off-thread caller gets control back
                    // before any collection has been cleared.
                    BeginInvoke(Dispose);
                    return;
                }

                MeasurementPeriods.Clear();
                Injections.Clear();

                // Each protocol item is disposed before the list is cleared, because nothing
                // disposes the items once they leave the list.
                foreach (var item in ProtocolItems)
                {
                    item.Dispose();
                }

                ProtocolItems.Clear();
                Groups.Clear();

                foreach (IWellViewModel wellViewModel in Wells)
                {
                    wellViewModel.Dispose();
                }

                Wells.Clear();

                foreach (IWellViewModel wellViewModel in SecondaryWells)
                {
                    wellViewModel.Dispose();
                }

                SecondaryWells.Clear();

                SourceTypes.Clear();
                Y1ValueMarkers.Clear();

                // Each chart group's point list is emptied before the group list itself is
                // cleared. The same pattern repeats below for every rate-data collection.
                foreach (var data in LineChartPrimarySeries)
                {
                    data.Data.Clear();
                }

                LineChartPrimarySeries.Clear();

                foreach (IChartGroup data in LineChartGroupRateData)
                {
                    data.Data.Clear();
                }

                LineChartGroupRateData.Clear();

                foreach (IChartGroup data in LineChartWellRateData)
                {
                    data.Data.Clear();
                }

                LineChartWellRateData.Clear();

                // The calculators are set to null so that nothing reads them after their chart
                // data has been cleared.
                LineChartCalculator = null;

                foreach (var data in LineChartEcarSeries)
                {
                    data.Data.Clear();
                }

                LineChartEcarSeries.Clear();

                foreach (IChartGroup data in LineChartEcarGroupRateData)
                {
                    data.Data.Clear();
                }

                LineChartEcarGroupRateData.Clear();

                foreach (IChartGroup data in LineChartEcarWellRateData)
                {
                    data.Data.Clear();
                }

                LineChartEcarWellRateData.Clear();

                LineChartEcarCalculator = null;

                foreach (IChartGroup data in WellPlateGroupRateData)
                {
                    data.Data.Clear();
                }

                WellPlateGroupRateData.Clear();

                foreach (IChartGroup data in WellRateData)
                {
                    data.Data.Clear();
                }

                WellRateData.Clear();

                WellPlateData.Clear();

                WellPlateCalculator = null;

                foreach (IChartGroup data in SecondaryWellPlateGroupRateData)
                {
                    data.Data.Clear();
                }

                SecondaryWellPlateGroupRateData.Clear();

                foreach (IChartGroup data in SecondaryWellRateData)
                {
                    data.Data.Clear();
                }

                SecondaryWellRateData.Clear();

                SecondaryWellPlateData.Clear();

                SecondaryWellPlateCalculator = null;

                foreach (IChartGroup data in GroupDetailsGroupRateData)
                {
                    data.Data.Clear();
                }

                GroupDetailsGroupRateData.Clear();

                foreach (IChartGroup data in GroupDetailsWellRateData)
                {
                    data.Data.Clear();
                }

                GroupDetailsWellRateData.Clear();

                GroupDetailsData.Clear();

                // The group-details calculation services for OCR and ECAR are owned here and
                // disposed together with the data they fed.
                _groupDetailsCalculationService.Dispose();
                _groupDetailsEcarCalculationService.Dispose();

                AvailableY2DataTypes.Clear();

                // CalibrationData is created in LoadData, so this assumes LoadData has already
                // run.
                CalibrationData.Dispose();
                Assay.Dispose();
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            finally
            {
                // On the UI thread this runs on every exit, including a failure above, so the main
                // window can be resized again after this view closes.
                if (!NeedInvoke)
                {
                    Application.Current.MainWindow.ResizeMode = ResizeMode.CanResize;
                }
            }
        }

        /// <summary>
        /// Both charts get identical kinetic options with no Y2 options and no measurement bar. A
        /// zero marker is added at the start, so the Y1 zero line is present until ShowY1ZeroLine
        /// is turned off.
        /// </summary>
        private void InitializeGraphOptions()
        {
            Settings = new KineticChartOptionsViewModelBase()
            {
                ViewType = typeof(IKineticGraphOptionsWindow),
                ShowY2Options = false,
                ShowMeasurementBar = false,
                CanShowMeasurementBar = false
            };

            EcarSettings = new KineticChartOptionsViewModelBase()
            {
                ViewType = typeof(IKineticGraphOptionsWindow),
                ShowY2Options = false,
                ShowMeasurementBar = false,
                CanShowMeasurementBar = false
            };

            // The handler is attached to the options dialog, but it reads ShowY1ZeroLine from
            // Settings.
            _optionsDialog.PropertyChanged += SettingsPropertyChanged;
            Y1ValueMarkers.Add(0.0);
        }

        /// <summary>
        /// Reacts only to ShowY1ZeroLine and keeps at most one zero entry in Y1ValueMarkers. The
        /// zero is added only when it is missing and removed only when it is present.
        /// </summary>
        private void SettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ShowY1ZeroLine")
            {
                if (Settings.ShowY1ZeroLine)
                {
                    // A value whose absolute size is below double.Epsilon can only be zero, so
                    // this test matches an exact zero marker.
                    if (
                        !Y1ValueMarkers.Any(
                            m => Math.Abs(m - 0.0) < double.Epsilon)
                        )
                    {
                        Y1ValueMarkers.Add(0.0);
                    }
                }
                else
                {
                    if (
                        Y1ValueMarkers.Any(
                            m => Math.Abs(m - 0.0) < double.Epsilon)
                        )
                    {
                        // Remove takes out only the first matching entry; the add branch keeps a
                        // second zero from ever being added.
                        Y1ValueMarkers.Remove(0.0);
                    }
                }
            }
        }

        /// <summary>
        /// Timer tick that tracks how many seconds precalibration has run. It does nothing until
        /// PrecalibrateStartTime has been set.
        /// </summary>
        private void OnTimer(object sender, EventArgs e)
        {
            try
            {
                if (PrecalibrateStartTime == null)
                {
                    return;
                }

                if (_timer.IsEnabled)
                {
                    // The count keeps updating only while PreCalibrateTime is at most
                    // CalibrationTime. With CalibrationTime 600 it updates through 600, and after
                    // the first tick that sets it above 600 the value stays fixed.
                    if (CalibrationTime + 1 > PreCalibrateTime)
                    {
                        // Elapsed time is truncated to whole seconds, so 12.9 seconds becomes 12.
                        PreCalibrateTime =
                            (int)(DateTime.Now - PrecalibrateStartTime.Value).TotalSeconds;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// One-time setup guarded by _isInitialized. The order matters: protocol items and periods
        /// come first, then the wells and groups that the rate-data setup reads, then plate layout
        /// and calibration data.
        /// </summary>
        private void LoadData()
        {
            if (!_isInitialized)
            {
                // CompactOnce makes the next full collection also compact the large object heap,
                // and the mode then resets to default on its own.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect();

                TraceHelper.WriteDebug("LoadData;");

                // The flag is set before any loading starts, so a repeated call made during
                // loading returns at once instead of building the data a second time.
                _isInitialized = true;

                AddProtocolInstructions();
                LoadGraphData();

                SetupWellAndGroupRateData(LineChartGroupRateData,
                                          LineChartWellRateData);

                SetupWellAndGroupRateData(LineChartEcarGroupRateData,
                                         LineChartEcarWellRateData);

                // Group details show group rates only, so no well-rate collection is passed.
                SetupWellAndGroupRateData(GroupDetailsGroupRateData,
                                          null);

                SetupWellAndGroupRateData(WellPlateGroupRateData,
                                          WellRateData);

                SetupWellAndGroupRateData(SecondaryWellPlateGroupRateData,
                                         SecondaryWellRateData);

                LayoutColumns = Assay.Plate.ColumnCount;
                LayoutRows = Assay.Plate.RowCount;

                CalibrationData = new CalibrationViewModel(Assay);
            }
        }

        /// <summary>
        /// Builds one view model per measurement, injection, custom-cycle and calibration
        /// instruction; other instruction types are skipped. Measurement and injection items can be
        /// edited unless they are locked, compliance mode is on, or mix, wait and measure times are
        /// all zero. Custom-cycle and calibration items can never be edited. Change notification is
        /// raised once, after the loop.
        /// </summary>
        public void AddProtocolInstructions()
        {
            TraceHelper.WriteDebug("AddProtocolInstructions;");

            foreach (InstructionBase instruction in Assay.Protocol.Instructions)
            {
                if (instruction is MeasurementInstruction)
                {
                    TraceHelper.WriteDebug("AddProtocolInstructions; Adding measurement period");

                    // The editable rule is checked in order: an unlocked instruction is then
                    // blocked if all three times are zero, and compliance mode blocks it in every
                    // case.
                    bool isEditable = !instruction.IsLocked;

                    if ((instruction as MeasurementInstruction).MeasureTime.TotalSeconds == 0)
                    {
                        if ((instruction as MeasurementInstruction).MixTime.TotalSeconds == 0)
                        {
                            if ((instruction as MeasurementInstruction).WaitTime.TotalSeconds == 0)
                            {
                                isEditable = false;
                            }
                        }
                    }

                    if (_complianceMode)
                    {
                        isEditable = false;
                    }

                    ProtocolItems.Add(
                    new Instructions.MeasureInstructionViewModel(Assay,
                                                               instruction as
                                                               MeasurementInstruction)
                    {
                        IsEditable = isEditable
                    });
                }
                else if (instruction is InjectionInstruction)
                {
                    TraceHelper.WriteDebug("AddProtocolInstructions; Adding injection period");

                    bool isEditable = !instruction.IsLocked;

                    if ((instruction as InjectionInstruction).MeasureTime.TotalSeconds == 0)
                    {
                        if ((instruction as InjectionInstruction).MixTime.TotalSeconds == 0)
                        {
                            if ((instruction as InjectionInstruction).WaitTime.TotalSeconds == 0)
                            {
                                isEditable = false;
                            }
                        }
                    }

                    if (_complianceMode)
                    {
                        isEditable = false;
                    }

                    ProtocolItems.Add(
                        new Instructions.InjectionInstructionViewModel(Assay,
                                                                 instruction as
                                                                 InjectionInstruction)
                        {
                            IsEditable = isEditable
                        });
                }
                else if (instruction is CustomCycleInstruction)
                {
                    TraceHelper.WriteDebug("AddProtocolInstructions; Adding custom cycle period");

                    // Custom cycles are shown as read-only.
                    bool isEditable = false;

                    ProtocolItems.Add(
                        new Instructions.CustomInstructionViewModel(Assay,
                                                                 instruction as
                                                                 CustomCycleInstruction)
                        {
                            IsEditable = isEditable
                        });
                }
                else if (instruction is CalibrationInstruction)
                {
                    // Before the item is created, the calibration instruction is given its
                    // precalibration length, taken from the instrument's precalibration settings.
                    var instrumentCalData = AppAndInstrumentLocator.GetInstrument(Assay.Instrument).PreCalibrationSteps;

                    // For example, WaitAfterLoading 10, NumMixWaitCycles 3, MixTime 2 and WaitTime
                    // 4 give 10 + 3 × (2 + 4) = 28.
                    int precalibDuration = instrumentCalData.WaitAfterLoading +
                                           instrumentCalData.NumMixWaitCycles * (instrumentCalData.MixTime + instrumentCalData.WaitTime);

                    // The temperature adjustment is added whenever the configured preset
                    // temperature is not exactly 37.
                    if (ConfigurationService.Get<double>(ConfigurationSetting.ControlPresetTemp) != 37)
                    {
                        precalibDuration += instrumentCalData.WaitAfterLoadingTempAdjustment;
                    }

                    (instruction as CalibrationInstruction).PrecalibrationDuration = precalibDuration;

                    TraceHelper.WriteDebug("AddProtocolInstructions; Adding calibration period");

                    ProtocolItems.Add(
                        new Instructions.CalibrationInstructionViewModel(Assay,
                                                                 instruction as
                                                                 CalibrationInstruction)
                        {
                            IsEditable = false
                        });
                }
            }

            // A single notification after all items are added lets bindings refresh once.
            RaisePropertyChanged(() => ProtocolItems);
        }

        /// <summary>
        /// Appends one injection marker to the timeline at the current estimated time and moves the
        /// time forward by 0.05 minutes (3 seconds). An instruction with no ports only logs a
        /// warning and adds nothing.
        /// </summary>
        private void AddNewInjectionInstruction(InjectionInstruction instruction, ref int currentIndex, ref double estimatedStartTime)
        {
            if (instruction.AssociatedPorts.Count <= 0)
            {
                TraceHelper.WriteWarning("AddNewInjectionInstruction; Injection instrunction has no associated ports. {0}", instruction.InstructionName);
                return;
            }

            TraceHelper.WriteDebug("AddNewInjectionInstruction; Injection instrunction {0}", instruction.AssociatedPorts[0]);

            // The port names are joined with ";", so ports A and C give "A;C".
            bool isFirst = true;
            string displayName = "";

            foreach (PortLocations loc in instruction.AssociatedPorts)
            {
                if (!isFirst)
                {
                    displayName += ";";
                }

                displayName += loc.ToString();
                isFirst = false;
            }

            // CycleCommand -1 is the key that ActivateInstruction later uses to find this marker.
            // IndexPosition takes currentIndex without incrementing it, so the next measurement
            // period shares that position.
            var newPeriod =
                new InjectionDisplayPeriod
                {
                    ProtocolIndex = instruction.Position,
                    CycleCommand = -1,
                    DisplayName = instruction.InstructionName,
                    DisplayIndex = 0,
                    IndexPosition = currentIndex,
                    Name = displayName,
                    Start = estimatedStartTime,
                    Duration = .05,
                    IsEstimated = true,
                    IsInjection = true,
                    Tag = "Injection"
                };

            TraceHelper.WriteDebug("AddNewInjectionInstruction; Injection {0} starting at {1}", instruction.Position, estimatedStartTime);

            Injections.Add(newPeriod);
            MeasurementPeriods.Add(newPeriod);

            // The caller sees the new time through the ref parameter, and any
            // measure-after-injection periods begin after this gap.
            estimatedStartTime = estimatedStartTime + .05;
        }

        /// <summary>
        /// Adds one display period for each loop of the instruction, and advances both ref counters
        /// so the next instruction continues where this one ends. A LoopCount of zero or less adds
        /// nothing and leaves the time unchanged.
        /// </summary>
        private void AddNewMeasurementInstruction(MeasurementPeriod instruction, int position, ref int currentIndex, ref double estimatedStartTime)
        {
            var looper = 0;

            for (int i = 0; i < instruction.LoopCount; i++)
            {
                // Mix and wait times come before each measurement. With mix 3, wait 0, measure 3
                // and three loops starting at 0, the periods start at 3, 9 and 15, and the time
                // ends at 18.
                estimatedStartTime = estimatedStartTime + instruction.MixTime.TotalMinutes + instruction.WaitTime.TotalMinutes;

                // Object initializers assign in order, so IndexPosition takes the old index and
                // Name the incremented one: position 0 is named "1". DisplayIndex counts the
                // injection markers already in MeasurementPeriods.
                var newPeriod =
                    new MeasurementDisplayPeriod()
                    {
                        ProtocolIndex = position,
                        CycleCommand = looper,
                        DisplayName = instruction.InstructionName,
                        DisplayIndex = MeasurementPeriods.Count + 1, //ordinal we start at 1
                        IndexPosition = currentIndex++,
                        Name = currentIndex.ToString(CultureInfo.InvariantCulture),
                        Start = estimatedStartTime,
                        Duration = instruction.MeasureTime.TotalMinutes,
                        Tag = null

                    };

                TraceHelper.WriteDebug("AddNewMeasurementInstruction; Measurement Period {0} starting at {1}", newPeriod.DisplayName, estimatedStartTime);

                MeasurementPeriods.Add(newPeriod);

                looper++;

                // Moves the time past the measurement so the next loop's mix and wait begin after
                // it.
                estimatedStartTime = estimatedStartTime + instruction.MeasureTime.TotalMinutes;
            }
        }

        /// <summary>
        /// Marks the timeline entry with matching ProtocolIndex and CycleCommand as having
        /// happened. Use CycleCommand -1 for an injection or the loop number for a measurement. For
        /// injections with a known start, the estimate is replaced by the real start in minutes.
        /// Measurements keep their estimated start. Unknown keys do nothing.
        /// </summary>
        private void ActivateInstruction(int position, int index, TimeSpan? start = null)
        {
            try
            {

                if (MeasurementPeriods.Count <= 0)
                {
                    return;
                }

                // Only the first match is used, which relies on each position and cycle pair being
                // unique.
                var measurementPeriod =
                    MeasurementPeriods.FirstOrDefault(
                        mp => mp.ProtocolIndex == position && mp.CycleCommand == index);

                if (measurementPeriod == null)
                {
                    return;
                }

                measurementPeriod.HasOccurred = true;

                if (measurementPeriod.IsInjection)
                {
                    if (start.HasValue)
                    {
                        measurementPeriod.Start = start.Value.TotalMinutes;
                    }

                    measurementPeriod.IsEstimated = false;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Builds the estimated timeline and the well view models for both plates. The X auto range
        /// runs from 0 to 110% of the estimated protocol length, so a protocol that ends at 60
        /// minutes gives a maximum of 66.
        /// </summary>
        private void LoadGraphData()
        {
            TraceHelper.WriteDebug("LoadGraphData;");

            var startTime = 0.0;
            Settings.XAutoMin = startTime;
            EcarSettings.XAutoMin = startTime;

            var i = 0;

            // The index and start time are passed by value, so the periods are numbered and timed
            // starting from 0.
            startTime = AddProtocolInstructions(i, startTime);
            Settings.XAutoMax = startTime * 1.1;
            EcarSettings.XAutoMax = startTime * 1.1;

            foreach (var well in Assay.Plate.Wells)
            {
                var wellViewModel = new WellViewModel(Assay, well, WellDisplayMode.NotDisplayedPlate);

                //check to see if set to exclude
                if (Assay.AssayDataSet.WellFlags.ContainsKey(wellViewModel.WellText))
                {
                    wellViewModel.WellFlag = Flag.UserExcluded;
                }

                // A well listed in the assay's well flags starts out as user-excluded. The
                // secondary copies below do not get this flag.
                Wells.Add(wellViewModel);

                // Groups are kept unique by ordinal, so each group gets one view model however
                // many wells it has.
                if (well.ParentGroup != null)
                {
                    if (!Groups.Any(g => g.Ordinal == well.ParentGroup.Ordinal))
                    {
                        Groups.Add(new RuntimeView.GroupViewModel(well.ParentGroup));
                    }
                }
            }

            foreach (var well in Assay.Plate.Wells)
            {
                //for the secondary well plate we want to initially show secondary data
                SecondaryWells.Add(new WellViewModel(Assay, well, WellDisplayMode.NotDisplayedPlate)
                                  {
                                      Analyte = CalculationType.ecar
                                  });

                // Both loops go over the same wells, so this check finds every group already added
                // by the first loop.
                if (well.ParentGroup != null)
                {
                    if (!Groups.Any(g => g.Ordinal == well.ParentGroup.Ordinal))
                    {
                        Groups.Add(new RuntimeView.GroupViewModel(well.ParentGroup));
                    }
                }
            }

            //let the lineplot know which one is selected
            if (MeasurementPeriods.Count > 0)
            {
                // The backing field is set directly and the notification raised next. The first
                // period can be an injection marker if the protocol starts with one.
                _selectedMeasurement = MeasurementPeriods[0];
            }
            RaisePropertyChanged(() => SelectedMeasurement);

            // First throws if SourceTypes has no Well entry, so SourceTypes must be filled before
            // this runs.
            SelectedSourceType = SourceTypes.First(s => s == SourceType.Well);
        }

        /// <summary>
        /// Rebuilds the estimated timeline from the current protocol on the UI thread, keeping only
        /// the injections that have already happened.
        /// </summary>
        private void RefreshProtocolInstructions()
        {
            if (NeedInvoke)
            {
                BeginInvoke(RefreshProtocolInstructions);
                return;
            }

            double startTime = 0.0;
            int i = 0;

            MeasurementPeriods.Clear();

            // The real injection times are saved as (protocol index, cycle, start) before
            // Injections is cleared, because rebuilding sets every marker back to estimated.
            var activated = new List<Tuple<int, int, TimeSpan>>();

            foreach (IDisplayPeriod period in Injections.Where(a => !a.IsEstimated))
            {
                activated.Add(new Tuple<int, int, TimeSpan>(period.ProtocolIndex, period.CycleCommand, TimeSpan.FromMinutes(period.Start)));
            }

            Injections.Clear();

            // Both ref-advanced values start again from zero, which keeps numbering the same as in
            // LoadGraphData.
            startTime = AddProtocolInstructions(i, startTime);
            Settings.XAutoMax = startTime * 1.1;
            EcarSettings.XAutoMax = startTime * 1.1;

            if (MeasurementPeriods.Count > 0)
            {
                _selectedMeasurement = MeasurementPeriods[0];
            }

            // Applying the saved starts again puts the real injection times and HasOccurred back
            // on the newly built markers. The rebuilt measurement periods come back as new
            // estimates.
            foreach (var period in activated)
            {
                ActivateInstruction(period.Item1, period.Item2, period.Item3);
            }

            RaisePropertyChanged(() => SelectedMeasurement);
        }

        /// <summary>
        /// Walks the protocol in order, adds periods for measurements and injections, and returns
        /// the estimated end time in minutes. An injection adds its marker and, if
        /// MeasureAfterInjection is set, its own measurement loops. Custom cycles only add the
        /// total duration of their commands. Calibration adds nothing to the time.
        /// </summary>
        private double AddProtocolInstructions(int currentIndex, double startTime)
        {
            foreach (InstructionBase instruction in Assay.Protocol.Instructions)
            {
                if (instruction is MeasurementInstruction)
                {
                    TraceHelper.WriteDebug("AddProtocolInstructions; Protocol Instruction - Measure");

                    AddNewMeasurementInstruction(instruction as MeasurementInstruction, instruction.Position,
                                                    ref currentIndex, ref startTime);
                }
                else if (instruction is InjectionInstruction)
                {
                    TraceHelper.WriteDebug("AddProtocolInstructions; Protocol Instruction - Injection");

                    var injectionInstruction = instruction as InjectionInstruction;

                    AddNewInjectionInstruction(injectionInstruction, ref currentIndex, ref startTime);

                    if (injectionInstruction.MeasureAfterInjection)
                    {
                        TraceHelper.WriteDebug("AddProtocolInstructions; Protocol Instruction - Measure after Injection");

                        AddNewMeasurementInstruction(injectionInstruction, instruction.Position, ref currentIndex, ref startTime);
                    }
                }
                else if (instruction is CustomCycleInstruction)
                {
                    foreach (InstrumentCommandBase command in (instruction as CustomCycleInstruction).InstrumentCommands)
                    {
                        TraceHelper.WriteDebug("AddProtocolInstructions; Protocol Instruction {0}", command.GetType());

                        startTime += command.Duration.TotalMinutes;
                    }
                }
            }

            // The returned end time is what callers scale by 1.1 to set XAutoMax.
            return startTime;
        }

        /// <summary>
        /// Widens the X axis of both charts to the latest plotted time. The axis only grows and
        /// never shrinks here.
        /// </summary>
        private void UpdateXAxis()
        {
            Settings.XAxisTitle = "Minutes";
            EcarSettings.XAxisTitle = "Minutes";

            // The last point of the last primary series is taken as the latest time, and its Data1
            // is the X value.
            if (Settings != null && LineChartPrimarySeries.Count > 0 && LineChartPrimarySeries.Last().Data.Count > 0)
            {
                const double XMax = 0;
                var maxValue = LineChartPrimarySeries.Last().Data.Last().Data1;

                // Both charts are widened together, so the OCR and ECAR X ranges stay the same.
                if (maxValue > Settings.XMax)
                {
                    Settings.XMax = maxValue.RoundCeiling(XMax);
                    Settings.XAutoMax = maxValue.RoundCeiling(XMax);

                    EcarSettings.XMax = maxValue.RoundCeiling(XMax);
                    EcarSettings.XAutoMax = maxValue.RoundCeiling(XMax);
                }
            }
        }

        /// <summary>
        /// Applies stored series exclusions to the OCR chart or the ECAR chart, then updates that
        /// chart's settings and Y1 title on the UI thread. Nothing happens until there is an assay
        /// and the first measurement has been taken.
        /// </summary>
        private void UpdateY1Axis(bool isOcrChart)
        {
            if (NeedInvoke)
            {
                BeginInvoke(() => UpdateY1Axis(isOcrChart));
                return;
            }

            if (Assay == null || _firstMeasurementTaken == false)
            {
                return;
            }

            // The exclusion lists are created lazily here. Matching series are set to excluded,
            // and a series is never un-excluded here.
            if (isOcrChart)
            {
                if (_ocrExclusions == null)
                {
                    _ocrExclusions = new List<int>();
                }

                if (_ocrExclusions.Count > 0)
                {
                    foreach (IChartGroup element in LineChartPrimarySeries)
                    {
                        if (_ocrExclusions.Contains(element.Key))
                        {
                            element.IsExcluded = true;
                        }
                    }
                }

                UpdateMainGraphSettings(LineChartPrimarySeries);
            }
            else
            {
                if (_ecarExclusions == null)
                {
                    _ecarExclusions = new List<int>();
                }

                if (_ecarExclusions.Count > 0)
                {
                    foreach (IChartGroup element in LineChartEcarSeries)
                    {
                        if (_ecarExclusions.Contains(element.Key))
                        {
                            element.IsExcluded = true;
                        }
                    }
                }

                // The ECAR branch follows the same steps using its own exclusion list and series.
                UpdateSecondaryGraphSettings(LineChartEcarSeries);
            }

            // The title is updated for whichever chart was handled, after its settings have been
            // applied.
            UpdateY1AxisTitle(isOcrChart);
        }
    }
}
