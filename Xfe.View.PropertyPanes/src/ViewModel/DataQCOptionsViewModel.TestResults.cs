/*
 * Builds and lays out the Data QC results for an assay. It turns protocol measure instructions
 * into numbered measurement periods with estimated start times, and works out when injections
 * started from the recorded command history. It reruns the QC tests when a well is unassigned or
 * reassigned, then folds every test's per-well errors and warnings into the shared error/warning
 * list and the per-well counters. From those results it chooses which grid and which wells to show
 * and which well to select. On exit it compares the current state with the state captured earlier,
 * asks whether to save, and publishes ApplySelections or CancelSelections.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Infrastructure.Model;
using Xfe.View.Base.ViewModel;
using Xfe.View.PropertyPanes.View;

using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using DataQCTestBase;
#endregion

namespace Xfe.View.PropertyPanes.ViewModel
{
    public partial class DataQCOptionsViewModel : AssayBaseViewModel, IAnalysisPropertyPane, IDataQCOptionsViewModel, IDataQCPlateGrid
    {
        #region Private Methods

        /// <summary>
        /// This function is called when a new measurement instruction is detected.
        /// It adds the appropriate measurement periods to the measurement periods collection.
        /// </summary>
        protected void AddNewMeasurementInstruction(MeasurementPeriod instruction, int position, bool fromInjection, ref int currentIndex, ref double estimatedStartTime)
        {
            // Counts the cycle periods this call creates. It starts at zero, so the first cycle
            // period gets CycleCommand 0, the next 1, and so on.
            int cycleCommand = 0;

            // Outside an injection, a header period named after the instruction is added first,
            // with CycleCommand -1. It takes the current index and start time but advances
            // neither, so the first cycle period shares its start.
            if (!fromInjection)
            {
                //position is the location index of the command (in the event of a loop, all containing measurements have the same position value)
                MeasurementDisplayPeriod displayPeriod = new MeasurementDisplayPeriod
                {
                    ProtocolIndex = position,
                    CycleCommand = -1,
                    DisplayName = instruction.InstructionName,
                    DisplayIndex = _measurementPeriods.Count + 1,
                    IndexPosition = currentIndex,
                    Name = instruction.InstructionName,
                    Start = estimatedStartTime,
                    Duration = instruction.MeasureTime.TotalMinutes,
                    HasOccurred = true,
                    Tag = null,
                };

                // The header increases _measurementPeriods.Count, so the cycle periods get the
                // following DisplayIndex values. For example, with 3 periods already listed, the
                // header gets 4 and the first cycle gets 5.
                _measurementPeriods.Add(displayPeriod);
            }

            // One cycle period is attempted per loop iteration. A LoopCount of zero or less adds
            // only the header.
            for (int i = 0; i < instruction.LoopCount; i++)
            {
                // _numMeasurementsAdded persists across calls and is capped by
                // _numValidMeasurements. Once the cap is reached, later iterations and later
                // instructions add no more cycle periods.
                if (_numMeasurementsAdded < _numValidMeasurements)
                {
                    try
                    {
                        // currentIndex is shared with the caller by ref and incremented before
                        // use. If the caller passes 4, the first cycle period is named "5", and
                        // the caller gets back the last index used.
                        currentIndex++;
                        // DisplayName and Name both hold the running measurement number. Name uses
                        // the invariant culture, so its text is the same on every machine locale.
                        MeasurementDisplayPeriod displayPeriod = new MeasurementDisplayPeriod
                        {
                            ProtocolIndex = position,   // (index of protocol command that created this period)
                            CycleCommand = cycleCommand, // (CycleCommand #N within measurement instruction)
                            DisplayName = String.Format("{0}", currentIndex),
                            DisplayIndex = _measurementPeriods.Count + 1,   
                            IndexPosition = currentIndex,
                            Name = currentIndex.ToString(CultureInfo.InvariantCulture),
                            Start = estimatedStartTime,
                            Duration = instruction.MeasureTime.TotalMinutes,
                            HasOccurred = true,
                            Tag = null
                        };

                        TraceHelper.WriteDebug("AddNewMeasurementInstruction; Measurement Period {0} starting at {1}", displayPeriod.DisplayName,
                                               estimatedStartTime);

                        _measurementPeriods.Add(displayPeriod);

                        // Both counters advance only after the period has been added.
                        cycleCommand++;
                        _numMeasurementsAdded++;

                        // Start times are in minutes and carry over to the caller through the ref
                        // parameter. For example, measure 3 min, wait 0, mix 3 min plus the fixed
                        // 5 s (about 0.083 min) moves the next start 6.083 minutes later.
                        estimatedStartTime += instruction.MeasureTime.TotalMinutes + instruction.WaitTime.TotalMinutes + instruction.MixTime.TotalMinutes + TimeSpan.FromSeconds(5).TotalMinutes;
                    }
                    catch (Exception ex)
                    {
                        // An exception is handled per iteration, so the loop goes on to the next
                        // cycle.
                        ExceptionHelper.HandleException(ex);
                    }
                }
            }
        }


        /// <summary>
        /// Returns the injection start in minutes, measured from the earliest inject or measure
        /// command in the history. The out flag reports whether the value came from the history or
        /// had to be estimated from the measurement periods.
        /// </summary>
        private double GetInjectionStart(IDisplayPeriod injectionPeriod, out bool isEstimated)
        {

            // The defaults are 0 minutes and not estimated. These are returned unchanged when no
            // measure command exists in the history or when an exception is raised early.
            double retVal = 0;
            isEstimated = false;

            try
            {
                // A period with a DisplayIndex of zero or less yields 0 with isEstimated false,
                // and the history is not searched.
                if (injectionPeriod.DisplayIndex <= 0)
                {
                    return 0;
                }

                //The injection might be at the end of a cycle in which case the injection would have already happened here.
                CommandHistory injectionCommand = Assay.AssayDataSet.CommandHistory.FirstOrDefault(h =>(h.CommandName == "Inject" || h.CommandName == "XF - PC_Inject"  || h.CommandName.Contains("Inject")) && h.CommandIndex == injectionPeriod.ProtocolIndex);

                // A history entry whose CommandIndex matches the period's ProtocolIndex and whose
                // name contains "Inject" gives a recorded start time. The Contains test already
                // covers the two exact names.
                if (injectionCommand != null)
                {
                    // The first inject and first measure commands in history order serve as
                    // candidate time origins.
                    CommandHistory firstInjectCommand = Assay.AssayDataSet.CommandHistory.FirstOrDefault(h =>( h.CommandName == "Inject" || h.CommandName == "XF - PC_Inject" ||  h.CommandName.Contains("Inject")) );
                    CommandHistory firstMeasureCommand = Assay.AssayDataSet.CommandHistory.FirstOrDefault(h => h.CommandName =="Measure" || h.CommandName == "XF - PC_Measure");
                    // Without any measure command the result stays at 0, even though the injection
                    // was found.
                    if (firstMeasureCommand != null)
                    {
                        // The origin is whichever came first; a tie goes to the measure command.
                        // Example: first measure at 10:00, first inject at 10:20, this inject at
                        // 10:45, so the result is 45 minutes.
                        if (firstInjectCommand.StartTime < firstMeasureCommand.StartTime)
                        {
                            retVal = (injectionCommand.StartTime - firstInjectCommand.StartTime).TotalMinutes;
                        }
                        else
                        {
                            retVal = (injectionCommand.StartTime - firstMeasureCommand.StartTime).TotalMinutes;
                        }
                    }
                }
                else
                {
                    //No last injection command because no measurements are set after the injection instruction.
                    IDisplayPeriod previousPeriod = _measurementPeriods.LastOrDefault(m => m.ProtocolIndex == (injectionPeriod.ProtocolIndex - 1));
                    // The estimate uses the last period created by the protocol command just
                    // before the injection. It places the injection 10 s (about 0.167 min) after
                    // that period's End, so an End of 12.0 gives about 12.167.
                    if (previousPeriod != null)
                    {
                        retVal = previousPeriod.End + TimeSpan.FromSeconds(10).TotalMinutes;
                    }
                    else
                    {
                        // With no preceding period, the injection period's own Start is used as
                        // the estimate.
                        retVal = injectionPeriod.Start;
                    }

                    // Only this branch marks the result as estimated, both on the period itself
                    // and through the out flag.
                    injectionPeriod.IsEstimated = true;
                    isEstimated = true;                    
                }
            }
            catch (Exception ex)
            {
                // After an exception, whatever retVal held at that point is still returned.
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Stores the normalization options view model in a field for use by other members of this
        /// class.
        /// </summary>
        public void SetNormalizationData(INormalizationOptionsViewModel normalizationData)
        {
            _normalizationData = normalizationData;
        }


        public RelayCommand ExitDataQCCommand
        {
            get; private set;
        }

        /// <summary>
        /// Always returns true, so the exit command is always enabled.
        /// </summary>
        public virtual bool CanExitDataQC( object arg )
        {
            return true;
        }

        /// <summary>
        /// Decides whether anything changed since the state was captured in _previousIgnoreList and
        /// _previousDataQCNotes. If so it asks the user whether to save; then it publishes a status
        /// change carrying Guid.Empty and the assay's file name without its folder.
        /// </summary>
        public virtual void ExecuteExitDataQC( object arg )
        {
            TraceHelper.WriteDebug("ExecuteExitDataQC; Exiting Data Quality");
            try
            {
                bool ignoreListChanged=false;

                // DisplayGroup is cleared before any comparison or prompt, so it stays false
                // whatever the user answers.
                DisplayGroup = false;

                // A different count means the ignore list changed. With equal counts, any earlier
                // key that is no longer in the assay's ignore flags also counts as a change.
                if (_previousIgnoreList.Count != Assay.AssayDataSet.DataQCIgnoreWellFlags.Count)
                {
                    ignoreListChanged=true;
                }
                else
                {
                    foreach (string key in _previousIgnoreList)
                    {
                        if (!(Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(key)))
                        {
                            ignoreListChanged=true;
                            break;
                        }
                    }
                }

                // Any one of these counts as a modification: unassigned wells, a changed ignore
                // list, different notes, or O2/pH choices that differ from the assay.
                // String.Equals here is an ordinal comparison and treats two nulls as equal.
                if ((NumUnassignedWells > 0 ) || ignoreListChanged || !(String.Equals(DataQCNotes,_previousDataQCNotes))
                    || (UseO2InQC != Assay.DoO2QC) || (UsepHInQC !=Assay.DopHQC))
                {
                    //There is modified, so it will ask if those modifications must be taken for further requests
                    var promptResult = DialogService.YesNoCancelQuestion("Save Modifications", "Do you want to save the modifications you did to the Assay?", "Yes", "No");
                    // The O2 and pH choices are written to the assay before ApplySelections is
                    // published, so handlers see the new values. A result other than Ok or No
                    // publishes nothing.
                    if (promptResult == MessageDialogResult.Ok)
                    {
                        Assay.DoO2QC = UseO2InQC;
                        Assay.DopHQC = UsepHInQC;
                        EventAggregator.GetEvent<DataQCTestBase.DataQCTestStatusChanged>().Publish(new DataQCTestBase.DataQCTestStatusChange(
                        Guid.Empty, Path.GetFileName(Assay.FileName), DataQCTestBase.DataQCTestStatusChangeEventType.ApplySelections, null, ""));
                    }
                    else if(promptResult == MessageDialogResult.No)
                    {
                        EventAggregator.GetEvent<DataQCTestBase.DataQCTestStatusChanged>().Publish(new DataQCTestBase.DataQCTestStatusChange(
                        Guid.Empty, Path.GetFileName(Assay.FileName), DataQCTestBase.DataQCTestStatusChangeEventType.CancelSelections, null, ""));
                    }
                }
                else
                {
                    // With nothing modified, CancelSelections is published without prompting.
                    EventAggregator.GetEvent<DataQCTestBase.DataQCTestStatusChanged>().Publish(new DataQCTestBase.DataQCTestStatusChange(
                    Guid.Empty, Path.GetFileName(Assay.FileName), DataQCTestBase.DataQCTestStatusChangeEventType.CancelSelections, null, ""));
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Collects the positions of the wells marked IsUnselected, clears the group of the
        /// matching plate wells, and reports them all in one event. This relies on DataQCWells
        /// being in the same order as Assay.Plate.Wells.
        /// </summary>
        public void UnassignWells()
        {
            int pos = 0;


            List<int> indexList = new List<int>();

            foreach (IDataQCWellViewModel well in DataQCWells)
            {
                if (well.IsUnselected)
                {
                    indexList.Add(pos);
                }

                pos++;
            }

            AssayWellAssignmentChangedEventArgs payload = new AssayWellAssignmentChangedEventArgs(Assay.FileName);

            foreach (int index in indexList)
            {
                // Wells that already have no group are skipped and left out of the payload. The
                // previous group ordinal is recorded, and -1 is passed as the new one.
                if (Assay.Plate.Wells[index].ParentGroup != null)
                {
                    int assignedOrdinal = Assay.Plate.Wells[index].ParentGroup.Ordinal;
                    Assay.Plate.Wells[index].ParentGroup = null;

                    payload.AddUnassignmentData(index, assignedOrdinal, -1);
                }
            }

            // Published once, after the loop, with every well that was unassigned.
            if(payload.WellIndex.Count > 0)
            {
                EventAggregator.GetEvent<AssayWellAssignmentChangedEvent>().Publish(payload);
            }
        }


        /// <summary>
        /// Uses the same IsUnselected position scan as UnassignWells, but hands each well back to
        /// its own view model to reassign. It returns immediately when DataQCWells is null, and
        /// publishes no event itself.
        /// </summary>
        public void ReassignWells()
        {
            int pos = 0;

            if(DataQCWells == null)
            {
                return;
            }

            List<int> indexList = new List<int>();

            foreach (IDataQCWellViewModel well in DataQCWells)
            {
                if (well.IsUnselected)
                {
                    indexList.Add(pos);
                }

                pos++;
            }

            foreach (int index in indexList)
            {
                DataQCWells[index].ReassignWell(Assay);
            }
        }

        /// <summary>
        /// Unassigns one well and reruns every QC test on a worker thread. The method is async
        /// void, so callers cannot await it or observe when the rerun ends.
        /// </summary>
        private async void UnassignWell(int wellIndex)
        {
            // The well's ignore flag is cleared before it is unassigned, so the rerun treats it as
            // not ignored.
            DataQCWells[wellIndex].IsIgnored = false;
            DataQCWells[wellIndex].UnassignWell(Assay);

            // The busy state and message are set before the rerun starts. The continuation clears
            // RunningTests whether the task succeeds or fails.
            RunningTests = true;
            WaitMessage = "Running Data Quality....";

            // The analytes follow the current O2 and pH choices. If both are off, each test runs
            // with an empty list.
            List<string> analytesToTest = new List<string>();

            if(_useO2InQC)
            {
                analytesToTest.Add("O2");
            }

            if (_usepHInQC)
            {
                analytesToTest.Add("pH");
            }


            
            // The three calculators are configured before the tests receive them. The calculator
            // without background correction is configured with false; the other two use true.
            await Task.Run(
                () =>
                {
                    (_Calculator as DataQCCalculator).ConfigureService(Assay, true);
                    (_CalculatorNormalized as DataQCCalculator).ConfigureService(Assay, true);
                    (_CalculatorNOBckgrndCorr as DataQCCalculator).ConfigureService(Assay, false);

                    // For each test, the order is: assign calculators, initialize, set
                    // normalization, then run. Each step depends on the one before it.
                    foreach (IDataQCTestInterface test in _testsList)
                    {
                        test.Calculator = _Calculator;
                        test.CalculatorNorm = _CalculatorNormalized;
                        test.CalculatorNoCorr = _CalculatorNOBckgrndCorr;
                        (test as DataQCTestBaseClass).InitializeTest(Assay, true, false);
                        (test as DataQCTestBaseClass).UseNormalization = UseNormalization;
                        (test as DataQCTestBaseClass).DoTest(analytesToTest);
                    }

                    // Passing false keeps the wells and the current selection. This call is made
                    // from the worker thread, and FillTestResults re-dispatches itself when
                    // NeedInvoke is true.
                    FillTestResults(false);
                })
                            .ContinueWith((task) => { RunningTests = false; });
        }




        /// <summary>
        /// Reassigns one well and reruns all tests synchronously on the calling thread, using the
        /// same sequence as UnassignWell but without the busy indicator.
        /// </summary>
        public void ReassignWell(int wellIndex)
        {
            DataQCWells[wellIndex].ReassignWell(Assay);

            List<string> analytesToTest = new List<string>();

            if (_useO2InQC)
            {
                analytesToTest.Add("O2");
            }

            if (_usepHInQC)
            {
                analytesToTest.Add("pH");
            }

            (_Calculator as DataQCCalculator).ConfigureService(Assay, true);
            (_CalculatorNormalized as DataQCCalculator).ConfigureService(Assay, true);
            (_CalculatorNOBckgrndCorr as DataQCCalculator).ConfigureService(Assay, false);
            
            foreach (IDataQCTestInterface test in _testsList)
            {
                test.Calculator = _Calculator;
                test.CalculatorNorm = _CalculatorNormalized;
                test.CalculatorNoCorr = _CalculatorNOBckgrndCorr;
                (test as DataQCTestBaseClass).InitializeTest(Assay, true,false);
                (test as DataQCTestBaseClass).UseNormalization = UseNormalization;
                (test as DataQCTestBaseClass).DoTest(analytesToTest);
            }

            FillTestResults(false);

            // This check runs after FillTestResults, which may have switched to "Assay Wells". It
            // uses SelectedWellIndex rather than wellIndex, so it follows the currently selected
            // well.
            if (DataQCWells[SelectedWellIndex].IsBackground)
            {
                SetCurrentGrid("Background Wells");
            }
        }


        /// <summary>
        /// Rebuilds all aggregated QC results from the tests in _testsList. It resets flags and
        /// counters, collects each test's entries through SetTestResults, then sets the grid, which
        /// wells are displayed, the selection and the ignore-all button text.
        /// </summary>
        public void FillTestResults(bool resetWells = true)
        {
            // When called off the UI thread, it re-posts itself with the same argument and returns
            // without doing any work.
            if (NeedInvoke)
            {
                BeginInvoke(() => FillTestResults(resetWells));
                return;
            }

            LineChartPrimarySeries.Clear();
            DisplayTab = false;
            // AllTestsPassed starts true and is cleared further down once the new entries are
            // known.
            AllTestsPassed = true;
            TemperatureError = false;
            HasTemperatureError = false;
            HasBackgroundFailures = false;
            HasErrors = false;

            LoadWells(DataQCWells, Assay.Plate.RowCount, Assay.Plate.ColumnCount,resetWells);

            // Old results are disposed before the collection is cleared. SetTestResults adds one
            // entry per test name, so clearing first stops a rerun from adding a name twice.
            foreach (var entry in _testResults)
            {
                entry.Value.Dispose();
            }
            _testResults.Clear();
            DataQCErrorsAndWarningsList.Clear();

            // The per-well counters are reset because SetTestResults only ever increments them.
            foreach (IDataQCWellViewModel well in DataQCWells)
            {
                well.NumTestsWithWarnings = 0;
                well.NumTestsWithErrors = 0;
                well.OnlyCalibrationError = false;

            }

            // Tests run in list order. That order affects how SetTestResults promotes warnings
            // into the error counts.
            foreach (IDataQCTestInterface test in _testsList)
            {
                SetTestResults(test);
            }

            RaisePropertyChanged(() => DataQCErrorsAndWarningsList);

            // Any entry, including a warning-only one, clears AllTestsPassed.
            if(HasTemperatureError || DataQCErrorsAndWarningsList.Count > 0)
            {
                AllTestsPassed = false;
            }

            // SetTestResults sets HasErrors for any non-background test with bad or warning wells.
            // The tab is therefore shown for warnings too, but it jumps to the background grid
            // only on a full reset.
            if (HasErrors || HasBackgroundFailures || HasTemperatureError)
            {
                DisplayTab = true;

                if (HasBackgroundFailures && (resetWells == true))
                {
                    CurrentGrid = "Background Wells";
                }
            }

            // With no tab every well is shown. Otherwise the "Assay Wells" grid shows only
            // non-background wells, and any other grid shows only background wells.
            if(DisplayTab == false)
            {
                //Nothing has Failed, so display all the wells.
                foreach (IDataQCWellViewModel well in DataQCWells)
                {
                    well.IsDisplay = true;
                }
            }
            else if(CurrentGrid == "Assay Wells")
            {
                //Just display assay wells, which are all the wells that are not background wells
                foreach (IDataQCWellViewModel well in DataQCWells)
                {
                    if(well.IsBackground)
                    {
                        well.IsDisplay = false;
                    }
                    else
                    {
                        well.IsDisplay = true;
                    }
                }

            }
            else
            {
                //Just display background wells
                foreach (IDataQCWellViewModel well in DataQCWells)
                {
                    if (well.IsBackground)
                    {
                        well.IsDisplay = true;
                    }
                    else
                    {
                        well.IsDisplay = false;
                    }
                }
            }

            //Expand the background test view if it exists
            foreach (IDataQCErrorAndWarningViewModel item in DataQCErrorsAndWarningsList)
            {
                // Background Test entries start expanded with their test name visible.
                if(item.TestName == "Background Test")
                {
                    item.IsExpanded = true;
                    item.TestNameVisible = true;
                }
            }

            // The grid falls back to "Assay Wells" only after the display flags above have been
            // set from the previous grid value.
            if (HasBackgroundFailures == false && HasTemperatureError == false)
            {
                CurrentGrid = "Assay Wells";
            }

            SetOpacityParameters();

            // -1 means no well to keep after a reset. Otherwise the current selection is passed on
            // so it survives the refresh.
            int wellToSelect = -1;
            if(!resetWells)
            {
                wellToSelect = SelectedWellIndex;
            }

            // The first argument is true only when the background grid is shown and background
            // failures exist.
            if (CurrentGrid == "Assay Wells")
            {
                SetSelectionsToWorst(false, wellToSelect);
            }
            else
            {
                SetSelectionsToWorst(HasBackgroundFailures, wellToSelect);
            }

            FixWells(DataQCWells);

            // When no ignorable errors remain, the button offers to show warnings again instead of
            // ignoring them.
            if(GetNumIgnorableErrors() == 0)
            {
                IgnoreAllCommandText = "Show All Warnings";
                IgnoreAllButtonToolTip = @"Resets the visibility of all warnings alerts for all wells on the plate.";
            }
            else
            {
                IgnoreAllCommandText = "Ignore All Warnings";
                IgnoreAllButtonToolTip = @"Toggles the visibility of all warnings alerts to <Ignored> for all wells on the plate.";
            }
        }

        /// <summary>
        /// Stores a copy of one test's results under its name and adds its entries to the
        /// error/warning list. The temperature test yields one plate-level entry with well index
        /// -1. Other tests yield one entry per flagged well, scanned row by row.
        /// </summary>
        private void SetTestResults(IDataQCTestInterface test)
        {
            string testName = test.TestName;


            // With no wells, it returns before storing anything, so _testResults has no entry for
            // this test.
            if(DataQCWells.Count == 0)
            {
                TraceHelper.WriteDebug("SetTestResults; Error in SetTestResults there are no QC wells.");
                return;
            }

            _testResults.Add(testName,new DataQCTestResult());
            (test as DataQCTestBaseClass).Results.CopyResults(_testResults[testName]);


            // For the temperature test only bad wells count, warnings are ignored, and its ignore
            // state is keyed by "Temperature". It sets HasTemperatureError rather than HasErrors.
            if(test.TestId == TemperatureTestId)
            {
                if ((test as DataQCTestBaseClass).NumBadWells > 0)
                {
                    HasTemperatureError = true;


                    Dictionary<string, SubtestInfo> SubTestsInfoList = (test as DataQCTestBaseClass).SubTestsInfoList;

                    Guid testId = (test as DataQCTestBaseClass).TestId;

                    DataQCErrorAndWarningViewModel errorResult = new DataQCErrorAndWarningViewModel(DataQCEntryType.Temperature, testId, "Temperature Test",-1, Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey("Temperature"));

                    foreach(KeyValuePair<string, SubtestInfo>  subtest in SubTestsInfoList)
                    {
                        Dictionary<string, List<string>> subTestErrors = new Dictionary<string, List<string>>();

                        foreach(string key in subtest.Value.ResultKeys)
                        {
                            // Details are asked for well 0 because this is a plate-level result.
                            List<string> messages = (test as DataQCTestBaseClass).GetWellSubTestErrorDetails(subtest.Key, key, 0, null);

                            if (messages.Count > 0)
                            {
                                subTestErrors.Add(key, messages);
                            }

                            TraceHelper.WriteDebug("SetTestResults; DataQC Temperature Error found " + messages.Count);
                        }

                        // Only subtests that produced messages are added to the entry.
                        if(subTestErrors.Keys.Count > 0)
                        {
                            errorResult.SubTestErrorResults.Add(subtest.Key, subTestErrors);
                        }

                    }
     
                    DataQCErrorsAndWarningsList.Add(errorResult);

                    RaisePropertyChanged(() => DataQCErrorsAndWarningsList);
                }
            }
            else if((test as DataQCTestBaseClass).NumBadWells > 0 || (test as DataQCTestBaseClass).NumWarningWells > 0)
            {
                IDataQCTestResult testResults = (test as DataQCTestBaseClass).Results;

                Guid testId = (test as DataQCTestBaseClass).TestId;

                // The index advances row by row, so row i, column j maps to i × ColumnCount + j.
                // On a 12-column plate, row 1 column 2 is index 14. This must match the order of
                // DataQCWells.
                int wellIndex = 0;

                for (int i = 0; i < Assay.Plate.RowCount; i++)
                {
                    for (int j = 0; j < Assay.Plate.ColumnCount; j++)
                    {
                        // The -1 values stay if the lookup throws. Then no branch below matches,
                        // the well is treated as None, and it gets no entry.
                        int errors = -1;
                        int warnings = -1;

                        try
                        {
                            string wellNumberString = "";

                            errors = testResults.GetWellNumErrors(wellIndex, wellNumberString);
                            warnings = testResults.GetWellNumWarnings(wellIndex, wellNumberString);
                        }
                        catch(Exception ecp)
                        {
                            TraceHelper.WriteError("FillTestResults; " + ecp.Message);                        
                        }

                        DataQCEntryType errorType = DataQCEntryType.None;

                        // Before counting an error-only test, a well with warnings but no errors
                        // has its error count raised to its warning count. For example, a well
                        // with 2 warning tests then gets an error-only test, and its error count
                        // becomes 3.
                        if (errors > 0 && warnings == 0)
                        {
                            errorType = DataQCEntryType.Error;

                            if (DataQCWells[wellIndex].NumTestsWithWarnings > 0 && DataQCWells[wellIndex].NumTestsWithErrors == 0)
                            {
                                DataQCWells[wellIndex].NumTestsWithErrors = DataQCWells[wellIndex].NumTestsWithWarnings;
                            }

                            DataQCWells[wellIndex].NumTestsWithErrors++;
                        }
                        else if (errors > 0 && warnings > 0)
                        {
                            errorType = DataQCEntryType.Mixed;

                            DataQCWells[wellIndex].NumTestsWithErrors++;
                            DataQCWells[wellIndex].NumTestsWithWarnings++;
                        }
                        else if (errors == 0 && warnings > 0)
                        {
                            errorType = DataQCEntryType.Warning;

                            DataQCWells[wellIndex].NumTestsWithWarnings++;

                            // Once a well has any error, each later warning-only test also raises
                            // its error count. From then on the error count covers every flagged
                            // test.
                            if (DataQCWells[wellIndex].NumTestsWithErrors > 0)
                            {
                                DataQCWells[wellIndex].NumTestsWithErrors++;
                            }

                        }
                        

                        if (errorType != DataQCEntryType.None)
                        {


                            Dictionary<string, SubtestInfo> SubTestsInfoList = (test as DataQCTestBaseClass).SubTestsInfoList;

                            // The entry's ignore state is looked up by the well's text, as built
                            // by AssayHelper.GetWellText.
                            DataQCErrorAndWarningViewModel errorResult = new DataQCErrorAndWarningViewModel(errorType, testId, testName, wellIndex,Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(AssayHelper.GetWellText(Assay, wellIndex)));


                            try
                            {
                                foreach (KeyValuePair<string, SubtestInfo> subtest in SubTestsInfoList)
                                {
                                    Dictionary<string, List<string>> subTestErrors = new Dictionary<string, List<string>>();
                                    Dictionary<string, List<string>> subTestWarnings = new Dictionary<string, List<string>>();

                                    

                                    foreach (string key in subtest.Value.ResultKeys)
                                    {
                                        List<string> messages = (test as DataQCTestBaseClass).GetWellSubTestErrorDetails(subtest.Key, key, wellIndex, null);

                                        if (messages.Count > 0)
                                        {
                                            subTestErrors.Add(key, messages);
                                        }

                                        List<string> warningMessages = (test as DataQCTestBaseClass).GetWellSubTestWarningDetails(subtest.Key, key, wellIndex, null);

                                        if (warningMessages.Count > 0)
                                        {
                                            subTestWarnings.Add(key, warningMessages);
                                        }

                                    }

                                    if (subTestErrors.Keys.Count > 0)
                                    {
                                        errorResult.SubTestErrorResults.Add(subtest.Key, subTestErrors);
                                    }

                                    if (subTestWarnings.Keys.Count > 0)
                                    {
                                        errorResult.SubTestWarningResults.Add(subtest.Key, subTestWarnings);
                                    }

                                    // A Background Test with calibration subtest errors marks the
                                    // well as OnlyCalibrationError.
                                    if (testName == "Background Test" && subtest.Key == "Calibration" && subTestErrors.Count > 0)
                                    {
                                        DataQCWells[wellIndex].OnlyCalibrationError = true;
                                    }

                                }
                                
                            }
                            catch(Exception)
                            {
                                // An exception while gathering details is discarded. The entry is
                                // still added with whatever details were collected before it.
                                ;
                            }

                            // Any flagged well from the calibration test is marked
                            // OnlyCalibrationError, whatever its subtests reported.
                            if (testId == CalibrationTestId)
                            {
                                DataQCWells[wellIndex].OnlyCalibrationError = true;
                            }

                            DataQCErrorsAndWarningsList.Add(errorResult);
                        }

                        // The index advances for every plate position, flagged or not, so it stays
                        // aligned with the grid.
                        wellIndex++;

                    }
                }

                RaisePropertyChanged(() => DataQCErrorsAndWarningsList);

                // The background test sets HasBackgroundFailures. Any other test that reaches this
                // branch sets HasErrors, even when it had only warnings.
                if (testId == BackgroundTestId)
                {
                    HasBackgroundFailures = true;
                }
                else
                {
                    HasErrors = true;
                }

            }


        }

        #endregion
    }
}
