/*
 * Derives the line chart's Y1 and X axis ranges from the primary chart series, and chooses which
 * QC grid (assay wells, background wells or temperature) is shown and which well and test start
 * out selected. Axis bounds come from the lowest and highest plotted values with their error bars,
 * snapped outward to multiples of 0.5. Changing the display mode refreshes the pane and then
 * recomputes the Y1 axis. SetCurrentGrid sets each well's display flag and resets the selection,
 * then calls SetSelectionsToWorst. That method asks FindWorstWell to rank wells by their tallied
 * QC errors and warnings, first leaving out ignored wells and then including them.
 */
#region Using Directives

using Infragistics.Documents.Excel;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Xfe.View.Base.ViewModel;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Model;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.LineChart;
#endregion

namespace Xfe.View.PropertyPanes.ViewModel
{
    public partial class DataQCOptionsViewModel : AssayBaseViewModel, IAnalysisPropertyPane, IDataQCOptionsViewModel, IDataQCPlateGrid
    {
        #region Private Fields
        /// <summary>
        /// Static, so one lock instance is shared by every instance of this view model.
        /// </summary>
        protected static object LockObject = new object();
        #endregion

        #region Private Method

        /// <summary>
        /// Writes Y1AutoMin, Y1AutoMax and, for data below zero, Y1Interval into Settings, from the
        /// non-excluded primary series including error bars.
        /// </summary>
        private void UpdateY1Axis()
        {
            // Re-queues itself through BeginInvoke and returns when called off the thread that
            // owns the view model, so Settings is only written on that thread.
            if (NeedInvoke)
            {
                BeginInvoke(new Action(UpdateY1Axis));
                return;
            }

            var min = GetAutoMin(LineChartPrimarySeries);
            var max = GetAutoMax(LineChartPrimarySeries);

            // With no data both bounds are 0, so they are widened to -1 and 1 to keep the axis
            // from having zero span.
            if(min == 0 && max == 0)
            {
                min -= 1;
                max += 1;
            }

            // When the data dips below zero, the tick interval starts as the magnitude of the
            // rounded minimum. That places a tick at zero, and the tick count is the rounded span
            // divided by that interval.
            if (min < 0)
            {
                var interval = (min.RoundFloor(max)) * -1;
                var tickCount = ((max.RoundCeiling(min) - min.RoundFloor(max)) / interval);

                // Halves the interval until there are at least 5 ticks. For example, rounded
                // bounds of -2 and 3 give interval 2 and 2.5 ticks, which becomes interval 1 and 5
                // ticks.
                while (tickCount < 5)
                {
                    tickCount = tickCount * 2;
                    interval = interval / 2;
                }

                // Doubles the interval until there are at most 15 ticks. A count above 15 halves
                // to at least 7.5, so the two loops never undo each other.
                while (tickCount > 15)
                {
                    tickCount = tickCount / 2;
                    interval = interval * 2;
                }

                // If the count did not settle between 5 and 15 (for example a NaN count), this is
                // skipped. Only the bounds below are then set, and the previous interval is kept.
                if (tickCount >= 5 && tickCount <= 15)
                {
                    Settings.Y1AutoMin = min.RoundFloor(max);
                    Settings.Y1AutoMax = max.RoundCeiling(min);
                    Settings.Y1Interval = interval;
                    return;
                }
            }
            else if (Settings.Y1AutoMode)
            {
                // For non-negative data in auto mode the explicit interval is cleared. Outside
                // auto mode a user-set interval is left alone.
                Settings.Y1Interval = null;
            }
            
            Settings.Y1AutoMin = min.RoundFloor(max);
            Settings.Y1AutoMax = max.RoundCeiling(min);
        }

        private void UpdateXAxis()
        {
            Settings.XAxisTitle = "Minutes";
            if (Settings != null)
            {
                if (LineChartPrimarySeries.Count > 0)
                {
                    if (LineChartPrimarySeries.Last().Data.Count > 0)
                    {
                        double min = 0;                        
                        // Takes the first field (Data1) of the last point of the last series as
                        // the right edge, plus 0.5 of padding. For example, 12.3 gives 12.8 before
                        // rounding.
                        double max = LineChartPrimarySeries.Last().Data.Last().Data1 + 0.5;
                        // The X maximum only ever grows here. A smaller dataset leaves XMax and
                        // XAutoMax at their earlier, larger values.
                        if (max > Settings.XMax)
                        {
                            Settings.XMax = max.RoundCeiling(min);
                            Settings.XAutoMax = max.RoundCeiling(min);
                        }
                    }
                }
            }  
        }

        /// <summary>
        /// Lowest Data2 minus its error across series that are not excluded and have data. It
        /// returns 0 when there is nothing to measure.
        /// </summary>
        protected static double GetAutoMin(IList<IChartGroup> series)
        {
            double min = 0;

            try
            {
                // Only the last series is checked for points, and the filter on the next line
                // drops excluded and empty series.
                if (series != null && series.Any() && series.Last().Data.Count > 0)
                {
                    // If every series is excluded, Min on the empty list throws
                    // InvalidOperationException. The catch below then leaves min at 0.
                    min = series.Where(s => !s.IsExcluded && s.Data.Count > 0).ToList().Min(p => p.Data.Min(d => d.Data2 - d.DataError2));
                }

                // Values of magnitude 1 or more are snapped down to a multiple of 0.5, for example
                // -3.2 to -3.5 and 4.3 to 4.0. Values strictly between -1 and 1 are kept exact.
                if (!(min < 1 && min > -1))
                {
                    min =  Math.Floor(min / 0.5) * 0.5;
                }
            }
            catch (Exception ex)
            {
                // Errors are reported through ExceptionHelper rather than rethrown, and the caller
                // gets 0 or the unsnapped value, depending on where the throw happened.
                ExceptionHelper.HandleException(ex);
            }

            return min;
        }

        /// <summary>
        /// Mirror of GetAutoMin: highest Data2 plus its error, snapped up, for example 7.1 to 7.5.
        /// It returns 0 on no data or on a caught exception.
        /// </summary>
        protected static double GetAutoMax(IList<IChartGroup> series)
        {
            double max = 0;

            try
            {
                if (series != null && series.Any() && series.Last().Data.Count > 0)
                {
                    max = series.Where(s => !s.IsExcluded && s.Data.Count > 0).ToList().Max(p => p.Data.Max(d => d.Data2 + d.DataError2));
                }

                if (!(max < 1 && max > -1))
                {
                    max = Math.Ceiling(max / 0.5) * 0.5;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return max;
        }

        /// <summary>
        /// Setting the same mode again returns at once. A new value raises the change notification,
        /// then calls Refresh, then UpdateY1Axis, so the axis is computed from whatever
        /// LineChartPrimarySeries holds after the refresh.
        /// </summary>
        public DisplayMode SelectectedDisplayMode
        {
            get { return _selectectedDisplayMode; }

            set { if (_selectectedDisplayMode == value)
                    return;
                _selectectedDisplayMode = value;

                RaisePropertyChanged(() => SelectectedDisplayMode);              

                this.Refresh();

                this.UpdateY1Axis();
            }
        }
        #endregion

        /// <summary>
        /// Unlike the static GetAutoMin, this includes excluded series and lets exceptions
        /// propagate. In Fi source mode the X error bars are ignored.
        /// </summary>
        protected double GetAutoMinX(IList<IChartGroup> series)
        {
            double min = 0;

            if (series != null && series.Any() && series.Last().Data.Count > 0)
            {
                // Each point contributes Data1 minus DataError1, or plain Data1 when
                // SelectectedDisplayMode has SourceType Fi.
                min = series.Where(s => s.Data.Count > 0).Min(p => p.Data.Min(d => d.Data1 - (SelectectedDisplayMode.SourceType == SourceType.Fi ? 0 : d.DataError1)));
            }

            // Same 0.5 snapping as the other bounds: -1.7 becomes -2.0, while -0.7 stays.
            if (!(min < 1 && min > -1))
            {
                min = Math.Floor(min / 0.5) * 0.5;
            }

            return min;
        }

        /// <summary>
        /// Highest Data1 plus its error (error dropped in Fi mode), snapped up to a multiple of 0.5
        /// when its magnitude is 1 or more.
        /// </summary>
        protected double GetAutoMaxX(IList<IChartGroup> series)
        {
            double max = 0;

            if (series != null && series.Any() && series.Last().Data.Count > 0)
            {
                max = series.Where(s => s.Data.Count > 0).Max(p => p.Data.Max(d => d.Data1 + (SelectectedDisplayMode.SourceType == SourceType.Fi ? 0 : d.DataError1)));
            }

            if (!(max < 1 && max > -1))
            {
                max = Math.Ceiling(max / 0.5) * 0.5;
            }

            return max;
        }

        /// <summary>
        /// Y counterpart of GetAutoMinX, using Data2 and DataError2. For example, 5.0 with error
        /// 0.4 gives 4.6, which snaps to 4.5, or 5.0 in Fi mode.
        /// </summary>
        protected double GetAutoMinY(IList<IChartGroup> series)
        {
            double min = 0;

            if (series != null && series.Any() && series.Last().Data.Count > 0)
            {
                min = series.Where(s => s.Data.Count > 0).Min(p => p.Data.Min(d => d.Data2 - (SelectectedDisplayMode.SourceType == SourceType.Fi ? 0 : d.DataError2)));
            }

            if (!(min < 1 && min > -1))
            {
                min = Math.Floor(min / 0.5) * 0.5;
            }

            return min;
        }

        /// <summary>
        /// Highest Data2 plus DataError2 (error dropped in Fi mode). For example, 5.0 with error
        /// 0.4 gives 5.4, which snaps up to 5.5.
        /// </summary>
        protected double GetAutoMaxY(IList<IChartGroup> series)
        {
            double max = 0;

            if (series != null && series.Any() && series.Last().Data.Count > 0)
            {
                max = series.Where(s => s.Data.Count > 0).Max(p => p.Data.Max(d => d.Data2 + (SelectectedDisplayMode.SourceType == SourceType.Fi ? 0 : d.DataError2)));
            }

            if (!(max < 1 && max > -1))
            {
                max = Math.Ceiling(max / 0.5) * 0.5;
            }

            return max;
        }

        /// <summary>
        /// GridName must not be null, because its Length is read. An empty name picks the grid most
        /// in need of attention: temperature first, then background wells, then assay wells.
        /// </summary>
        public void SetCurrentGrid(string GridName)
        {
            if (GridName.Length == 0)
            {
                if (HasTemperatureError)
                {
                    GridName = "Temperature";
                }
                else if (HasBackgroundFailures)
                {
                    GridName = "Background Wells";
                }
                else
                {
                    GridName = "Assay Wells";
                }
            }

            // TemperatureError is refreshed from HasTemperatureError on every call, even when the
            // method returns early below.
            TemperatureError = false;
            if (HasTemperatureError)
            {
                TemperatureError = true;
            }

            // Re-selecting the current grid, or any call while DisplayTab is false, leaves the
            // display flags and the current selection untouched.
            if (CurrentGrid == GridName)
                return;

            if (!DisplayTab)
                return;

            // From here the selection is reset: no well, an empty error list and blank titles,
            // before a new worst well is chosen.
            CurrentGrid = GridName;
            SetOpacityParameters();
            SelectedWellIndex = -1;
            FillSelectedErrorList(-1);
            ErrorTitle = "";
            ErrorGroupTitle = "";
            ErrorTestTitle = "";

            // Only the background grid, or a name that matches none of the branches, searches
            // background-test results.
            bool searchBackground = true;

            // The assay grid shows every non-background well and hides background wells. The
            // background grid does the opposite.
            if (GridName == "Assay Wells")
            {
                searchBackground = false;

                foreach (var well in DataQCWells)
                {
                    if (well.IsBackground)
                    {
                        well.IsDisplay = false;
                    }
                    else
                    {
                        well.IsDisplay = true;
                    }
                }

                TempFailureSelected = false;
            }
            else if (GridName == "Background Wells")
            {
                foreach (var well in DataQCWells)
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
                TempFailureSelected = false;
            }
            else if (GridName == "Temperature")
            {
                // The temperature grid hides every well. TempFailureSelected makes
                // SetSelectionsToWorst show the temperature range test instead of a well.
                searchBackground = false;

                foreach (var well in DataQCWells)
                {
                    well.IsDisplay = false;
                }
                TempFailureSelected = true;
            }

            // Must run after the display flags and TempFailureSelected are set, since it branches
            // on TempFailureSelected.
            SetSelectionsToWorst(searchBackground);

            // If no flagged well was found for the assay grid, the search is retried for the first
            // unselected non-background well, passing its Channel as the well filter. Unselected
            // background wells are tried only after that.
            if (SelectedWellIndex == -1 && GridName == "Assay Wells")
            {
                foreach (var well in DataQCWells)
                {
                    if (!well.IsBackground && well.IsUnselected)
                    {
                        SetSelectionsToWorst(false, well.Channel);
                        break;
                    }
                }

                if (SelectedWellIndex == -1)
                {
                    foreach (var well in DataQCWells)
                    {
                        if (well.IsBackground && well.IsUnselected)
                        {
                            SetSelectionsToWorst(false, well.Channel);
                            break;
                        }
                    }
                }


            }

            // The flag-menu visibility properties depend on the new grid and selection, so
            // bindings are told to re-read them.
            RaisePropertyChanged(() => ShowIgnoreWell);
            RaisePropertyChanged(() => ShowUseWell);
            RaisePropertyChanged(() => ShowFlagSeparator);
        }

        /// <summary>
        /// Selects the well with the most QC problems and its worst test and subtest. A WellIndex
        /// other than -1 limits the search to that well, and Background chooses between
        /// background-test results and all other tests.
        /// </summary>
        public void SetSelectionsToWorst(bool Background, int WellIndex = -1)
        {
            // Called off the owning thread, it re-queues itself with BeginInvoke on the owning
            // thread.
            if (NeedInvoke)
            {
                BeginInvoke(new Action(() => { SetSelectionsToWorst(Background); }));
                return;
            }

            // In temperature mode no well is ranked. The sub-error list shows the temperature
            // range test instead.
            if (TempFailureSelected)
            {
                FillSelectedSubErrorList(DataQCEntryType.TempTest, "Temperature Test", "Range Test");
                return;
            }

            string WorstTest = "";
            string WorstSubTest = "";

            // First pass skips wells listed in DataQCIgnoreWellFlags. The second pass, with
            // ignored wells included, runs only if the first finds nothing.
            int index = FindWorstWell(Background, out WorstTest, out WorstSubTest, true, WellIndex);
            if (index == -1)
            {
                index = FindWorstWell(Background, out WorstTest, out WorstSubTest, false, WellIndex);
            }


            if (index >= 0)
            {
                // Finds where WorstSubTest sits in SubTestNames of the first list entry matching
                // the worst test and well. It stays -1 if no such entry or subtest exists.
                int SubTestIndex = -1;
                foreach (var item in DataQCErrorsAndWarningsList)
                {
                    if (item.TestName == WorstTest)
                    {
                        if (item.WellIndex == index)
                        {
                            int i = 0;
                            foreach (var subtestname in item.SubTestNames)
                            {
                                if (subtestname == WorstSubTest)
                                {
                                    SubTestIndex = i;
                                    break;
                                }
                                ++i;
                            }
                            break;
                        }

                    }

                }

                SetCurrentWell(index);

                // If the test and subtest already being viewed still have an error (not just a
                // warning) on this well, that choice is kept instead of the computed worst one.
                if (_currentTestName.Length > 0 && _currentSubTestName.Length > 0 && WellHasError(_currentTestName, _currentSubTestName, index))
                {
                    WorstTest = _currentTestName;
                    WorstSubTest = _currentSubTestName;
                }
                
                SetCurrentTestSelection(WorstTest, WorstSubTest, SubTestIndex);
            }
            else
            {
                // No ranked result but an explicit well was requested: that well is still made
                // current.
                if(index == -1 & WellIndex != -1)
                {
                    SetCurrentWell(WellIndex);
                }

                // No result and no well filter: the selection is cleared and the pane refreshed.
                if (index == -1 & WellIndex == -1)
                {
                    SetCurrentWell(-1);
                    Refresh();
                }
            }
        }

        /// <summary>
        /// True when any entry not in the ignore list for the given well (or any well, for -1) has
        /// the named test and an error result under the named subtest. Warnings alone do not count.
        /// </summary>
        private bool WellHasError(string TestName, string SubTest, int WellIndex)
        {
            var wellCount = 0;
            foreach (var item in DataQCErrorsAndWarningsList)
            {
                var wellName = AssayHelper.GetWellText(Assay, item.WellIndex);
                if (!Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(wellName))
                {
                    wellCount++;
                }
            }

            foreach (var item in DataQCErrorsAndWarningsList)
            {
                var wellName = AssayHelper.GetWellText(Assay, item.WellIndex);
                if (!Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(wellName))
                {
                    if (item.WellIndex == WellIndex || WellIndex == -1)
                    {
                        if (item.TestName == TestName)
                        {
                            if (item.SubTestErrorResults.Keys.Contains(SubTest))
                            {
                                return true;
                            }
                        }
                    }
                }

            }
            return false;
        }

        /// <summary>
        /// Returns the index of the worst well (or -1) and sets its worst test and subtest, which
        /// stay empty when none is chosen. NotIgnored false lets ignored wells take part.
        /// </summary>
        private int FindWorstWell(bool Background, out string WorstTest, out string WorstSubTest, bool NotIgnored = true, int WellIndex = -1)
        {
            int index = -1;
            WorstTest = "";
            WorstSubTest = "";

            // When the results tab is not displayed, the requested Background flag is replaced by
            // whether background failures exist.
            if (!Background && !DisplayTab && HasBackgroundFailures)
            {
                Background = true;
            }

            if (Background && !DisplayTab && !HasBackgroundFailures)
            {
                Background = false;
            }


            int wellCount = 0;
            foreach (var item in DataQCErrorsAndWarningsList)
            {
                var wellName = AssayHelper.GetWellText(Assay, item.WellIndex);
                if (!Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(wellName))
                {
                    wellCount++;
                }
            }

            // Per-well tallies: number of flagged tests, number of flagged subtests, total error
            // and warning results, per-test error and warning counts, and the worst subtest for
            // each test.
            Dictionary<int,WellErrorStats> wellErrorStats = new Dictionary<int, WellErrorStats> ();

            foreach (var item in DataQCErrorsAndWarningsList)
            {
                var wellName = AssayHelper.GetWellText(Assay, item.WellIndex);
                if (!Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(wellName) || !NotIgnored)
                {
                    if (item.WellIndex == WellIndex || WellIndex == -1)
                    {
                        // Together with the check below, background mode keeps only "Background
                        // Test" entries and normal mode keeps every test except it. "Temperature
                        // Test" is always left out.
                        if (!Background || item.TestName == "Background Test")
                        {
                            if (item.TestName != "Temperature Test")
                            {
                                if (Background || item.TestName != "Background Test")
                                {
                                    // Each list entry counts as one flagged test for its well.
                                    if (!wellErrorStats.ContainsKey(item.WellIndex))
                                    {
                                        wellErrorStats.Add(item.WellIndex, new WellErrorStats());
                                        wellErrorStats[item.WellIndex].NumTestErrorWarning += 1;
                                    }
                                    else
                                    {
                                        wellErrorStats[item.WellIndex].NumTestErrorWarning += 1;
                                    }

                                    if (!wellErrorStats[item.WellIndex].numErrorPerTest.ContainsKey(item.TestName))
                                    {
                                        wellErrorStats[item.WellIndex].numErrorPerTest.Add(item.TestName, 0);
                                    }

                                    if (!wellErrorStats[item.WellIndex].numWarningPerTest.ContainsKey(item.TestName))
                                    {
                                        wellErrorStats[item.WellIndex].numWarningPerTest.Add(item.TestName, 0);
                                    }

                                    if (!wellErrorStats[item.WellIndex].worstSubTestPerTest.ContainsKey(item.TestName))
                                    {
                                        wellErrorStats[item.WellIndex].worstSubTestPerTest.Add(item.TestName, "");
                                    }

                                    int wellTestNumErrorWarning = 0;
                                    foreach (var subTest in item.SubTestNames)
                                    {
                                        // Any calibration test or subtest ends the search at once,
                                        // returning that well ahead of every other ranking, even
                                        // with tallies unfinished.
                                        if (item.TestName == "Calibration Test" || subTest == "Calibration")
                                        {
                                            WorstTest = item.TestName;
                                            WorstSubTest = subTest;
                                            index = item.WellIndex;
                                            return index;
                                        }

                                        // Counts the subtest once as flagged if it has any error
                                        // or warning result at all.
                                        if (item.SubTestErrorResults.Keys.Contains(subTest) || item.SubTestWarningResults.Keys.Contains(subTest))
                                        {
                                            wellErrorStats[item.WellIndex].NumSubTestErrorWarning++;
                                        }

                                        int SubTestErrorCount = 0;
                                        int SubTestCount = 0;

                                        // Error and warning counts are the sums of the sizes of
                                        // each value collection stored under the subtest.
                                        if (item.SubTestErrorResults.Keys.Contains(subTest))
                                        {
                                            foreach (var Kvp in item.SubTestErrorResults[subTest])
                                            {
                                                SubTestErrorCount += Kvp.Value.Count;
                                            }

                                        }

                                        if (item.SubTestWarningResults.Keys.Contains(subTest))
                                        {
                                            foreach (var Kvp in item.SubTestWarningResults[subTest])
                                            {
                                                SubTestCount += Kvp.Value.Count;
                                            }
                                        }

                                        wellErrorStats[item.WellIndex].NumErrorWarning += SubTestErrorCount + SubTestCount;

                                        wellErrorStats[item.WellIndex].numErrorPerTest[item.TestName] += SubTestErrorCount;
                                        wellErrorStats[item.WellIndex].numWarningPerTest[item.TestName] += SubTestCount;

                                        // Within one entry, the subtest with the most errors plus
                                        // warnings becomes that test's worst subtest, and the
                                        // first one wins ties. The running best resets for each
                                        // entry, so a later entry for the same well and test
                                        // replaces the choice whenever it has any counted result.
                                        if (SubTestErrorCount + SubTestCount > wellTestNumErrorWarning)
                                        {
                                            wellErrorStats[item.WellIndex].worstSubTestPerTest[item.TestName] = subTest;
                                            wellTestNumErrorWarning = SubTestErrorCount + SubTestCount;
                                        }


                                    }

                                }
                            }
                        }
                    }

                }

            }

            // With a well filter, a well that has no tallies returns -1 with empty outputs.
            if (WellIndex != -1)
            {
                if (!wellErrorStats.ContainsKey(WellIndex))
                {
                    return index;
                }
                int MaxNumErrorPerTest = 0;
                foreach (var item in wellErrorStats[WellIndex].numErrorPerTest)
                {
                    if (item.Value > MaxNumErrorPerTest)
                    {
                        WorstTest = item.Key;
                        WorstSubTest = wellErrorStats[WellIndex].worstSubTestPerTest[WorstTest];
                        MaxNumErrorPerTest = item.Value;
                    }
                }

                // The test with the most errors wins. Only when no test has errors is the test
                // with the most warnings used.
                if (MaxNumErrorPerTest == 0)
                {
                    foreach (var item in wellErrorStats[WellIndex].numWarningPerTest)
                    {
                        if (item.Value > MaxNumErrorPerTest)
                        {
                            WorstTest = item.Key;
                            WorstSubTest = wellErrorStats[WellIndex].worstSubTestPerTest[WorstTest];
                            MaxNumErrorPerTest = item.Value;
                        }
                    }
                }


                // A well that has tallies is returned even if all its counts are zero, in which
                // case WorstTest stays empty.
                index = WellIndex;
            }
            else
            {
                // Without a filter, wells are ranked in order by flagged tests, then flagged
                // subtests, then total results. For example, two wells with 2 tests each and 3
                // versus 4 flagged subtests go to the one with 4. On full ties the earlier well in
                // dictionary order is kept.
                int MaxTestNumErrorWarning = 0;
                int MaxSubTestNumErrorWarning = 0;
                int MaxNumErrorWarning = 0;
                foreach (var stat in wellErrorStats)
                {
                    // A new leader resets the lower-level maxima, so its subtest and result counts
                    // are recorded by the equality branch that follows.
                    if (stat.Value.NumTestErrorWarning > MaxTestNumErrorWarning)
                    {
                        MaxTestNumErrorWarning = stat.Value.NumTestErrorWarning;
                        index = stat.Key;
                        MaxSubTestNumErrorWarning = 0;
                        MaxNumErrorWarning = 0;
                    }

                    if (stat.Value.NumTestErrorWarning == MaxTestNumErrorWarning)
                    {
                        if (stat.Value.NumSubTestErrorWarning > MaxSubTestNumErrorWarning)
                        {
                            MaxSubTestNumErrorWarning = stat.Value.NumSubTestErrorWarning;
                            index = stat.Key;
                            MaxNumErrorWarning = 0;
                        }

                        if (stat.Value.NumSubTestErrorWarning == MaxSubTestNumErrorWarning)
                        {
                            if (stat.Value.NumErrorWarning > MaxNumErrorWarning)
                            {
                                MaxNumErrorWarning = stat.Value.NumErrorWarning;
                                index = stat.Key;
                            }
                        }
                    }

                }

                // The chosen well's worst test is picked the same way as in the filtered case:
                // errors first, then warnings.
                if (index != -1)
                {
                    int MaxNumErrorPerTest = 0;
                    foreach (var item in wellErrorStats[index].numErrorPerTest)
                    {
                        if (item.Value > MaxNumErrorPerTest)
                        {
                            WorstTest = item.Key;
                            WorstSubTest = wellErrorStats[index].worstSubTestPerTest[WorstTest];
                            MaxNumErrorPerTest = item.Value;
                        }
                    }

                    if (MaxNumErrorPerTest == 0)
                    {
                        foreach (var item in wellErrorStats[index].numWarningPerTest)
                        {
                            if (item.Value > MaxNumErrorPerTest)
                            {
                                WorstTest = item.Key;
                                WorstSubTest = wellErrorStats[index].worstSubTestPerTest[WorstTest];
                                MaxNumErrorPerTest = item.Value;
                            }
                        }
                    }
                }
            }

            return index;
        }

        /// <summary>
        /// Graph-data export is reported as unavailable for this pane.
        /// </summary>
        public override bool CanExportGraphData(object arg)
        {
            return false;
        }

        public override void ExecuteExportGraphData(object arg)
        {
        }

        private int GetExportHeader(Worksheet sheet)
        {
            return 5;
        }

        private void ExportData(Worksheet sheet, string calcType, IEnumerable<IChartGroup> lineChartSeries)
        {
        }
    }
}
