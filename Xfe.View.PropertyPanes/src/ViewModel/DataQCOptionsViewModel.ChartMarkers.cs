/*
 * Builds the marker overlays for a data QC chart. For the selected QC test and sub-test,
 * AddUpperAndLowerRangeArea reads one or two limit values from fixed slots of the test's
 * TestParameters. It widens the Y1 axis range in Settings so the limits fit, and may recompute a
 * tick interval. It then appends lower and upper limit markers to _injections and raises a change
 * notification for Injections. AddNewInjectionInstruction turns a protocol injection instruction
 * into a marker carrying a failure code, a start time and a text listing what each group loads
 * into each port. It appends that marker to both _injections and _measurementPeriods, so both
 * methods build up the same marker list.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Infrastructure.Model;
using Xfe.View.Base.ViewModel;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls.LineChart;
using MIRONO.Infrastructure.Events;

namespace Xfe.View.PropertyPanes.ViewModel
{
    public partial class DataQCOptionsViewModel : AssayBaseViewModel, IAnalysisPropertyPane, IDataQCOptionsViewModel, IDataQCPlateGrid
    {
        /// <summary>
        /// Each branch picks its limits by TestId, then by SubTestName and SelectedAnalyte, and
        /// they all follow the same steps: read limits, widen the axis, fit the ticks, add markers.
        /// Markers are only ever added to _injections; nothing here removes markers added by
        /// earlier calls. Combinations with no matching branch add nothing but still notify. The
        /// switch defaults and analyte guards return early and skip that notification.
        /// </summary>
        protected void AddUpperAndLowerRangeArea(MIRONO.Infrastructure.Interfaces.Services.IDataQCTestInterface test, string SubTestName)
        {
            // Cleared on every call, including when test is null.
            HorizontalStrips.Clear();// Delete old strip limits
            // A null test or an empty SubTestName adds no markers. A null SubTestName passes this
            // check and only fails the string comparisons further down. The temperature branch
            // does not look at SubTestName at all.
            if (test != null && SubTestName != "")
            {
                // Stay 0 unless a branch assigns them; branches that read only a lower limit leave
                // upper at 0 and never use it.
                double lower = 0;
                double upper = 0;
                // Temperature limits come from parameters 0 and 1, whatever the sub-test or
                // analyte.
                if (test.TestId == TemperatureTestId)
                {
                    // The cast throws InvalidCastException if test is not a DataQCTestBaseClass,
                    // and indexing throws if TestParameters has too few entries.
                    lower = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[0].Value);
                    upper = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[1].Value);

                    // Update final strip limits
                    Settings.Y1AutoMin = Math.Min(Settings.Y1AutoMin, lower);
                    // Here the axis is always padded by 1, even when the current range already
                    // contains the limit. For example, Y1AutoMin 20 and lower 30 give min 20, then
                    // 19. The other branches pad only when a limit reaches the bound.
                    Settings.Y1AutoMin = Settings.Y1AutoMin - 1;
                    Settings.Y1AutoMax = Math.Max(Settings.Y1AutoMax, upper);
                    Settings.Y1AutoMax = Settings.Y1AutoMax + 1;

                    // The RoundFloor/RoundCeiling calls below take the axis minimum and maximum in
                    // this order.
                    double axisMin = Settings.Y1AutoMin;
                    // Axis bounds are snapshotted after padding, so the tick fitting below works
                    // from the padded range.
                    double axisMax = Settings.Y1AutoMax;
                    // The interval is recomputed only when the axis goes below zero. It starts as
                    // the distance from the rounded minimum to zero, and the count is the rounded
                    // span divided by that interval.
                    if (axisMin < 0)
                    {
                       // Construct number of intervals
                        double interval = MathExtensions.RoundFloor(axisMin, axisMax) * -1;
                        // Worked case: if RoundFloor gives -2 and RoundCeiling gives 100, interval
                        // is 2 and tickCount is 102 / 2 = 51.
                        double tickCount = (MathExtensions.RoundCeiling(axisMax, axisMin) - MathExtensions.RoundFloor(axisMin, axisMax)) / interval;
                        // Each pass keeps tickCount × interval equal to the rounded span, so only
                        // the tick granularity changes. Continuing the example, 51 becomes 25.5
                        // then 12.75, and interval becomes 4 then 8.
                        while (tickCount < 5) { tickCount *= 2.0; interval /= 2.0; }
                        while (tickCount > 15) { tickCount /= 2.0; interval *= 2.0; }
                        // The axis is committed only when the count lands in 5..15. A NaN count,
                        // for example, fails every comparison, skips both loops and leaves the
                        // padded values in place.
                        if (tickCount >= 5 && tickCount <= 15)
                        {
                            // The committed bounds are the rounded ones, not the padded snapshot,
                            // so the axis can end up wider than axisMin..axisMax.
                            Settings.Y1AutoMin = MathExtensions.RoundFloor(axisMin, axisMax);
                            Settings.Y1AutoMax = MathExtensions.RoundCeiling(axisMax, axisMin);
                            Settings.Y1Interval = interval;
                        }
                    }
                    else
                    {
                        // For a non-negative axis in auto mode, the interval is set to null
                        // instead of a computed step. Outside auto mode the existing interval is
                        // kept.
                        if (Settings.Y1AutoMode)
                        {
                            Settings.Y1Interval = null;
                        }
                    }

                    // Lower Limit
                    var lowerLimit = new RangeDisplayPeriod();
                    // The lower marker's value is stored in Start. The two markers differ only in
                    // name, Start and DisplayOption (4 for lower, 5 for upper).
                    lowerLimit.DisplayName = "LowerRangeLimit";
                    lowerLimit.Start = lower;
                    lowerLimit.Name = "LowerRangeLimit";
                    lowerLimit.DisplayOption = 4;
                    // Flagged as injections because they travel in the same _injections list as
                    // real injection markers.
                    lowerLimit.IsInjection = true;
                    // Upper Limit
                    var upperLimit = new RangeDisplayPeriod();
                    upperLimit.DisplayName = "UpperRangeLimit";
                    upperLimit.Start = upper;
                    upperLimit.Name = "UpperRangeLimit";
                    upperLimit.DisplayOption = 5;
                    upperLimit.IsInjection = true;

                    // Lower is appended before upper, so they keep that order in the list.
                    _injections.Add(lowerLimit);
                    _injections.Add(upperLimit);
                }
                else if (test.TestId == BackgroundTestId)
                {
                    // The background test draws markers only for the "Data Shift" sub-test with an
                    // O2 analyte; any other combination adds nothing but still notifies.
                    if(SubTestName == "Data Shift" && SelectedAnalyte?.Name == "O2")
                    {
                        // The limits are a centre (parameter 2) plus or minus a tolerance
                        // (parameter 4). For example, 100 and 15 give 85..115.
                        lower = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[2].Value) - (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[4].Value);
                        upper = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[2].Value) + (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[4].Value);

                        // Update final strip limits
                        if (lower <= Settings.Y1AutoMin) { Settings.Y1AutoMin = lower - 1; } if(upper >= Settings.Y1AutoMax) { Settings.Y1AutoMax = upper + 1; }

                        // Unlike the temperature branch, each bound moves only when its limit
                        // reaches or passes it. With Y1AutoMin 90 and lower 85, min becomes 84.
                        // With Y1AutoMax 120 and upper 115, max stays 120.
                        double axisMin = Settings.Y1AutoMin;
                        double axisMax = Settings.Y1AutoMax;
                        if (axisMin < 0)
                        {
                            // Construct number of intervals
                            double interval = MathExtensions.RoundFloor(axisMin, axisMax) * -1;
                            double tickCount = (MathExtensions.RoundCeiling(axisMax, axisMin) - MathExtensions.RoundFloor(axisMin, axisMax)) / interval;
                            while (tickCount < 5) { tickCount *= 2.0; interval /= 2.0; }
                            while (tickCount > 15) { tickCount /= 2.0; interval *= 2.0; }
                            if (tickCount >= 5 && tickCount <= 15)
                            {
                                Settings.Y1AutoMin = MathExtensions.RoundFloor(axisMin, axisMax);
                                Settings.Y1AutoMax = MathExtensions.RoundCeiling(axisMax, axisMin);
                                Settings.Y1Interval = interval;
                            }
                        }
                        else
                        {
                            if (Settings.Y1AutoMode)
                            {
                                Settings.Y1Interval = null;
                            }
                        }

                        // Lower Limit
                        var lowerLimit = new RangeDisplayPeriod();
                        lowerLimit.DisplayName = "LowerRangeLimit";
                        lowerLimit.Start = lower;
                        lowerLimit.Name = "LowerRangeLimit";
                        lowerLimit.DisplayOption = 4;
                        lowerLimit.IsInjection = true;
                        // Upper Limit
                        var upperLimit = new RangeDisplayPeriod();
                        upperLimit.DisplayName = "UpperRangeLimit";
                        upperLimit.Start = upper;
                        upperLimit.Name = "UpperRangeLimit";
                        upperLimit.DisplayOption = 5;
                        upperLimit.IsInjection = true;

                        _injections.Add(lowerLimit);
                        _injections.Add(upperLimit);
                    }
                }
                else if (test.TestId == LevelTestId)
                {
                    // Level Range Test limits depend on the analyte: O2 reads parameters 0 and 1,
                    // pH reads parameters 6 and 7.
                    if(SubTestName == "Range Test")
                    {
                        // A null SelectedAnalyte yields null here and falls to default.
                        switch (SelectedAnalyte?.Name)
                        {
                            case "O2":
                                lower = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[0].Value);
                                upper = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[1].Value);
                                break;
                            case "pH":
                                lower = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[6].Value);
                                upper = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[7].Value);
                                break;
                            default:
                                // This returns from the method, so the Injections notification at
                                // the end is not raised.
                                return;
                        }

                        // Update final strip limits
                        if (lower <= Settings.Y1AutoMin) { Settings.Y1AutoMin = lower - 1; } if (upper >= Settings.Y1AutoMax) { Settings.Y1AutoMax = upper + 1; }

                        // The rest of this branch repeats the axis fitting and the two markers
                        // exactly as in the temperature branch.
                        double axisMin = Settings.Y1AutoMin;
                        double axisMax = Settings.Y1AutoMax;
                        if (axisMin < 0)
                        {
                            // Construct number of intervals
                            double interval = MathExtensions.RoundFloor(axisMin, axisMax) * -1;
                            double tickCount = (MathExtensions.RoundCeiling(axisMax, axisMin) - MathExtensions.RoundFloor(axisMin, axisMax)) / interval;
                            while (tickCount < 5) { tickCount *= 2.0; interval /= 2.0; }
                            while (tickCount > 15) { tickCount /= 2.0; interval *= 2.0; }
                            if (tickCount >= 5 && tickCount <= 15)
                            {
                                Settings.Y1AutoMin = MathExtensions.RoundFloor(axisMin, axisMax);
                                Settings.Y1AutoMax = MathExtensions.RoundCeiling(axisMax, axisMin);
                                Settings.Y1Interval = interval;
                            }
                        }
                        else
                        {
                            if (Settings.Y1AutoMode)
                            {
                                Settings.Y1Interval = null;
                            }
                        }

                        // Lower Limit
                        var lowerLimit = new RangeDisplayPeriod();
                        lowerLimit.DisplayName = "LowerRangeLimit";
                        lowerLimit.Start = lower;
                        lowerLimit.Name = "LowerRangeLimit";
                        lowerLimit.DisplayOption = 4;
                        lowerLimit.IsInjection = true;
                        // Upper Limit
                        var upperLimit = new RangeDisplayPeriod();
                        upperLimit.DisplayName = "UpperRangeLimit";
                        upperLimit.Start = upper;
                        upperLimit.Name = "UpperRangeLimit";
                        upperLimit.DisplayOption = 5;
                        upperLimit.IsInjection = true;

                        _injections.Add(lowerLimit);
                        _injections.Add(upperLimit);
                    }
                    else if(SubTestName == "O2 Low Level Test")
                    {
                        // Only O2 gets this marker; any other analyte returns at once and skips
                        // the final notification.
                        if (SelectedAnalyte?.Name != "O2") { return; }
                        // Only a lower limit (parameter 8) is drawn, so only the axis minimum can
                        // move and only one marker is added.
                        lower = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[8].Value);

                        // Update final strip limits
                        if (lower <= Settings.Y1AutoMin) { Settings.Y1AutoMin = lower - 1; }

                        // Y1AutoMax is still the value from before this call, because nothing in
                        // this branch touches it.
                        double axisMin = Settings.Y1AutoMin;
                        double axisMax = Settings.Y1AutoMax;
                        if (axisMin < 0)
                        {
                            // Construct number of intervals
                            double interval = MathExtensions.RoundFloor(axisMin, axisMax) * -1;
                            double tickCount = (MathExtensions.RoundCeiling(axisMax, axisMin) - MathExtensions.RoundFloor(axisMin, axisMax)) / interval;
                            while (tickCount < 5) { tickCount *= 2.0; interval /= 2.0; }
                            while (tickCount > 15) { tickCount /= 2.0; interval *= 2.0; }
                            if (tickCount >= 5 && tickCount <= 15)
                            {
                                Settings.Y1AutoMin = MathExtensions.RoundFloor(axisMin, axisMax);
                                Settings.Y1AutoMax = MathExtensions.RoundCeiling(axisMax, axisMin);
                                Settings.Y1Interval = interval;
                            }
                        }
                        else
                        {
                            if (Settings.Y1AutoMode)
                            {
                                Settings.Y1Interval = null;
                            }
                        }

                        // Lower Limit
                        var lowerLimit = new RangeDisplayPeriod();
                        lowerLimit.DisplayName = "LowerRangeLimit";
                        lowerLimit.Start = lower;
                        lowerLimit.Name = "LowerRangeLimit";
                        lowerLimit.DisplayOption = 4;
                        lowerLimit.IsInjection = true;

                        _injections.Add(lowerLimit);
                    }
                    else if (SubTestName == "pH First Tick Range Test")
                    {
                        // Same early return as the O2 check, here for any analyte other than pH.
                        if (SelectedAnalyte?.Name != "pH") { return; }
                        // pH first-tick limits come from parameters 2 and 3.
                        lower = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[2].Value);
                        upper = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[3].Value);

                        // Update final strip limits
                        if (lower <= Settings.Y1AutoMin) { Settings.Y1AutoMin = lower - 1; } if (upper >= Settings.Y1AutoMax) { Settings.Y1AutoMax = upper + 1; }

                        double axisMin = Settings.Y1AutoMin;
                        double axisMax = Settings.Y1AutoMax;
                        if (axisMin < 0)
                        {
                            // Construct number of intervals
                            double interval = MathExtensions.RoundFloor(axisMin, axisMax) * -1;
                            double tickCount = (MathExtensions.RoundCeiling(axisMax, axisMin) - MathExtensions.RoundFloor(axisMin, axisMax)) / interval;
                            while (tickCount < 5) { tickCount *= 2.0; interval /= 2.0; }
                            while (tickCount > 15) { tickCount /= 2.0; interval *= 2.0; }
                            if (tickCount >= 5 && tickCount <= 15)
                            {
                                Settings.Y1AutoMin = MathExtensions.RoundFloor(axisMin, axisMax);
                                Settings.Y1AutoMax = MathExtensions.RoundCeiling(axisMax, axisMin);
                                Settings.Y1Interval = interval;
                            }
                        }
                        else
                        {
                            if (Settings.Y1AutoMode)
                            {
                                Settings.Y1Interval = null;
                            }
                        }

                        // Lower Limit
                        var lowerLimit = new RangeDisplayPeriod();
                        lowerLimit.DisplayName = "LowerRangeLimit";
                        lowerLimit.Start = lower;
                        lowerLimit.Name = "LowerRangeLimit";
                        lowerLimit.DisplayOption = 4;
                        lowerLimit.IsInjection = true;
                        // Upper Limit
                        var upperLimit = new RangeDisplayPeriod();
                        upperLimit.DisplayName = "UpperRangeLimit";
                        upperLimit.Start = upper;
                        upperLimit.Name = "UpperRangeLimit";
                        upperLimit.DisplayOption = 5;
                        upperLimit.IsInjection = true;

                        _injections.Add(lowerLimit);
                        _injections.Add(upperLimit);
                    }
                    // This is a separate if rather than part of the else-if chain. Because
                    // SubTestName can match only one literal, it still runs at most one of these
                    // sub-test blocks.
                    if(SubTestName == "Baseline Test" && SelectedAnalyte?.Name == "pH")
                    {
                        // Baseline limits use parameters 9 and 11; parameter 10 is not read here.
                        lower = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[9].Value);
                        upper = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[11].Value);

                        // Update final strip limits
                        if (lower <= Settings.Y1AutoMin) { Settings.Y1AutoMin = lower - 1; } if (upper >= Settings.Y1AutoMax) { Settings.Y1AutoMax = upper + 1; }

                        double axisMin = Settings.Y1AutoMin;
                        double axisMax = Settings.Y1AutoMax;
                        if (axisMin < 0)
                        {
                            // Construct number of intervals
                            double interval = MathExtensions.RoundFloor(axisMin, axisMax) * -1;
                            double tickCount = (MathExtensions.RoundCeiling(axisMax, axisMin) - MathExtensions.RoundFloor(axisMin, axisMax)) / interval;
                            while (tickCount < 5) { tickCount *= 2.0; interval /= 2.0; }
                            while (tickCount > 15) { tickCount /= 2.0; interval *= 2.0; }
                            if (tickCount >= 5 && tickCount <= 15)
                            {
                                Settings.Y1AutoMin = MathExtensions.RoundFloor(axisMin, axisMax);
                                Settings.Y1AutoMax = MathExtensions.RoundCeiling(axisMax, axisMin);
                                Settings.Y1Interval = interval;
                            }
                        }
                        else
                        {
                            if (Settings.Y1AutoMode)
                            {
                                Settings.Y1Interval = null;
                            }
                        }

                        // Lower Limit
                        var lowerLimit = new RangeDisplayPeriod();
                        lowerLimit.DisplayName = "LowerRangeLimit";
                        lowerLimit.Start = lower;
                        lowerLimit.Name = "LowerRangeLimit";
                        lowerLimit.DisplayOption = 4;
                        lowerLimit.IsInjection = true;
                        // Upper Limit
                        var upperLimit = new RangeDisplayPeriod();
                        upperLimit.DisplayName = "UpperRangeLimit";
                        upperLimit.Start = upper;
                        upperLimit.Name = "UpperRangeLimit";
                        upperLimit.DisplayOption = 5;
                        upperLimit.IsInjection = true;

                        _injections.Add(lowerLimit);
                        _injections.Add(upperLimit);
                    }
                }
                else if(test.TestId == RateTestId)
                {
                    // The rate range marker is drawn only when normalization is off. With
                    // normalization on, nothing is added and the method still notifies.
                    if (SubTestName == "Range Test" && !UseNormalization)
                    {
                        switch (SelectedAnalyte?.Name)
                        {
                            case "OCR":
                                // The single rate limit is parameter 0 for OCR and parameter 1 for
                                // ECAR. Any other analyte returns early.
                                lower = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[0].Value);
                                break;
                            case "ECAR":
                                lower = (double)(((DataQCTestBase.DataQCTestBaseClass)test).TestParameters[1].Value);
                                break;
                            default:
                                return;
                        }

                        // Update final strip limits

                        if (lower >= Settings.Y1AutoMax) { Settings.Y1AutoMax = lower + 1; } else if (lower <= Settings.Y1AutoMin) { Settings.Y1AutoMin = lower - 1; }

                        // The one limit can move just one bound: max if it is at or above
                        // Y1AutoMax, otherwise min if it is at or below Y1AutoMin. For example,
                        // Y1AutoMax 50 and lower 60 give max 61.
                        double axisMin = Settings.Y1AutoMin;
                        double axisMax = Settings.Y1AutoMax;
                        if (axisMin < 0)
                        {
                            // Construct number of intervals
                            double interval = MathExtensions.RoundFloor(axisMin, axisMax) * -1;
                            double tickCount = (MathExtensions.RoundCeiling(axisMax, axisMin) - MathExtensions.RoundFloor(axisMin, axisMax)) / interval;
                            while (tickCount < 5) { tickCount *= 2.0; interval /= 2.0; }
                            while (tickCount > 15) { tickCount /= 2.0; interval *= 2.0; }
                            if (tickCount >= 5 && tickCount <= 15)
                            {
                                Settings.Y1AutoMin = MathExtensions.RoundFloor(axisMin, axisMax);
                                Settings.Y1AutoMax = MathExtensions.RoundCeiling(axisMax, axisMin);
                                Settings.Y1Interval = interval;
                            }
                        }
                        else
                        {
                            if (Settings.Y1AutoMode)
                            {
                                Settings.Y1Interval = null;
                            }
                        }

                        // Lower Limit
                        var lowerLimit = new RangeDisplayPeriod();
                        lowerLimit.DisplayName = "LowerRangeLimit";
                        lowerLimit.Start = lower;
                        lowerLimit.Name = "LowerRangeLimit";
                        lowerLimit.DisplayOption = 4;
                        lowerLimit.IsInjection = true;

                        // Only a lower marker is added for rate tests.
                        _injections.Add(lowerLimit);
                    }
                }
            }
            // Reached on every path except the early returns above, including when test is null.
            RaisePropertyChanged(() => Injections);
        }

        /// <summary>
        /// Add a new display period for a new injection instruction within the protocol
        /// </summary>
        /// <param name="instruction">Injection instruction within the protocol</param>
        /// <param name="displayIndex">Index of the injection instruction</param>
        /// <param name="estimatedStartTime">Starting time of the injection instruction</param>
        private void AddNewInjectionInstruction(InjectionInstruction instruction, int displayIndex,
            ref double estimatedStartTime)
        {
            // Indexing AssociatedPorts[0] here and below means the instruction must carry at least
            // one port.
            TraceHelper.WriteDebug("AddNewInjectionInstruction; Injection instrunction {0}", instruction.AssociatedPorts[0]);
            // A one-based number for this injection, found by counting the entries already in
            // Injections. The failure and leak index sets are matched against it.
            int injectionNumber = Injections.Count + 1;
            // 0 means no failure. A leak (1) is checked after a failure (2), so an injection in
            // both sets gets 1.
            int failure = 0;
            if (_InjectionFailureIndexes.Contains(injectionNumber))
            {
                failure = 2;
            }
            if (_InjectionLeakIndexes.Contains(injectionNumber))
            {
                failure = 1;
            }
            // An ignored well shifts any non-zero code by 10, giving 11 or 12. Code 0 stays 0.
            if (CurrentWellIgnored && failure > 0) { failure += 10; }
            // The first port's name stands in when the instruction has no name.
            var injectionName = string.IsNullOrEmpty(instruction.InstructionName) ?
                instruction.AssociatedPorts[0].ToString() :
                instruction.InstructionName;

            // Start is first set to the estimate, then overwritten just below. The marker itself
            // is passed to GetInjectionStart, so it must already be filled in.
            var injection = new InjectionDisplayPeriod
            {
                ProtocolIndex = instruction.Position,
                CycleCommand = -1,
                Port = (int)instruction.AssociatedPorts[0],
                DisplayName = injectionName,
                DisplayIndex = displayIndex,
                IndexPosition = 0,
                Name = injectionName,
                Start = estimatedStartTime,
                Duration = 0.2,
                HasOccurred = true,
                Tag = "Injection",
                DisplayOption = failure,
                IsInjection = true
            };

            bool isEstimate;
            // This method reads estimatedStartTime but never assigns it, so the caller's value
            // comes back unchanged.
            injection.Start = GetInjectionStart(injection, out isEstimate);

            // The text opens with the start time to two decimals, with " (est)" when
            // GetInjectionStart reports an estimate. For example, 12.3456 as an estimate gives
            // "12.35 (est)".
            string desc = injection.Start.ToString("F2") + (isEstimate ? " (est)" : "") + "\n";
            // For each port there is a header, then each qualifying group's condition name, then
            // that group's contents for the port. A condition name is written under every port,
            // even when it has nothing in that port.
            foreach(PortLocations port in instruction.AssociatedPorts) 
            {
                desc += "PORT " + port.ToString() + "\n----------\n";
                foreach(WellGroup group in Assay.Groups)
                {
                    // Groups with no injection condition, with null Injections, or with the "No
                    // Injections" condition are left out of the text.
                    if (group.InjectionCondition != null && group.InjectionCondition.Injections != null && group.InjectionCondition.ConditionName != "No Injections")
                    {
                        desc += group.InjectionCondition.ConditionName + "\n";
                        foreach (PortInjection portInjection in group.InjectionCondition.Injections)
                        {
                            if (portInjection.Port.PortLocation == port)
                            {
                                foreach (PortContent portContent in portInjection.PortContents)
                                {
                                    // Tab-indented; the concentration and unit are joined with no
                                    // space between them.
                                    desc += string.Format("\t{0} {1}{2}\n", portContent.ReagentName, portContent.PortConcentration, portContent.PortConcentrationUnit);
                                }
                                
                            }
                        }
                    }
                }
                // A blank line separates the port sections.
                desc += "\n";
            }

            // Trim drops the trailing newlines left by the last port section.
            injection.SetDescription(desc.Trim());

            // Logs the estimate passed in, not the start that GetInjectionStart returned.
            TraceHelper.WriteDebug("AddNewInjectionInstruction; Injection {0} starting at {1}", instruction.Position, estimatedStartTime);
            // The same marker object goes into both lists.
            _injections.Add(injection);
            _measurementPeriods.Add(injection);
        }
    }
}
