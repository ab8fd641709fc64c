/*
 * Drives the data QC plate grid: which wells can be selected, hovered or made current, and the
 * commands that unassign, flag or ignore wells or the temperature warning. DataQCWells is indexed
 * by well position, and SelectedWellIndex, set by Toggle, is the well that each command's
 * Can/Execute pair works on. Every toggle updates the well view model, then the Assay.AssayDataSet
 * dictionaries keyed by well text (DataQCWellActions, WellFlags, DataQCIgnoreWellFlags, plus a
 * "Temperature" key), the button text and tooltip, and appends a line to DataQCNotes. LoadWells
 * builds the well view models from the plate and restores their flagged and ignored states;
 * FixWells then makes wells with nothing to show unselectable.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel.Composition;

using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using Xfe.View.Base.ViewModel;
using MIRONO.Infrastructure.Interfaces.ChartOptions;

using MIRONO.Infrastructure.Helpers;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.LineChart;
using Microsoft.Practices.Prism.Events;
using Xfe.View.Base;
using MIRONO.Infrastructure.Interfaces.Services;

#endregion Namespaces

namespace Xfe.View.PropertyPanes.ViewModel
{
	public partial class DataQCOptionsViewModel : AssayBaseViewModel, IAnalysisPropertyPane, IDataQCOptionsViewModel, IDataQCPlateGrid
	{
        /// <summary>
        /// Clears every well's selection and recomputes IsSelectable, but only for wells that have
        /// errors, warnings or are unassigned; other wells keep their current IsSelectable. Branch
        /// order matters: a well with WasBackground set is selectable on either grid before the
        /// IsBackground checks run. For example, a background well with a warning shown on the
        /// assay grid (IsBackground true, not the background grid, WasBackground false) ends up
        /// unselectable.
        /// </summary>
        void SetOpacityParameters()
        {
            // Grid names are compared as plain strings; "Assay Wells", "Background Wells" and
            // "Temperature" are the values tested in this class.
            bool isBackgroundGrid = CurrentGrid == "Background Wells";

            foreach (IDataQCWellViewModel w in DataQCWells)
            {
                w.IsSelected = false;
                w.IsCurrentWell = false;
                if (!DisplayTemperatureError)
                {
                    if (w.HasErrors || w.HasWarnings || w.IsUnselected)
                    {
                        if ((w.IsBackground == false && w.WasBackground == false) && isBackgroundGrid == true)
                        {
                            w.IsSelectable = false;
                        }
                        else if (w.WasBackground == true)
                        {
                            w.IsSelectable = true;
                        }
                        else if (w.IsBackground == false && isBackgroundGrid == false)
                        {
                            w.IsSelectable = true;
                        }
                        else if (w.IsBackground == true && isBackgroundGrid == false)
                        {
                            w.IsSelectable = false;
                        }
                        else if (w.IsBackground == true && isBackgroundGrid == true)
                        {
                            w.IsSelectable = true;
                        }
                        // When DisplayTab is false, this overrides the grid-based choice above and
                        // makes every well with errors, warnings or an unassigned state
                        // selectable.
                        if (DisplayTab == false)
                        {
                            w.IsSelectable = true;
                        }
                    }
                }
                else
                {
                    // While the temperature error is displayed, no well can be selected, whatever
                    // its state.
                    w.IsSelectable = false;
                }
            }

        }

        /// <summary>
        /// No bounds check: wellIdx must be a valid index into DataQCWells.
        /// </summary>
        public void ToggleMouseOver(int wellIdx)
        {
            IDataQCWellViewModel well = DataQCWells[wellIdx];

            well.IsHover = !well.IsHover;
        }

        /// <summary>
        /// The width is stored in _currentCellWidth only when wells exist. LoadWells gives new
        /// wells _currentCellWidth, so a width set while DataQCWells is null is not kept.
        /// </summary>
        public void SetCellWidth(double CellWidth)
        {
            if(this.DataQCWells == null)
            {
                return;
            }
            _currentCellWidth = CellWidth;
            foreach(IDataQCWellViewModel well in this.DataQCWells)
            {
                well.CellWidth = CellWidth;
            }
        }

        /// <summary>
        /// Makes one well the current well. Unselectable wells and the well that is already current
        /// are ignored. isSelected is always true, so all wells are cleared first; with
        /// DisplayGroup set, the other wells of the same GroupID are then marked selected but not
        /// current.
        /// </summary>
        public void Toggle(int wellIdx)
        {
            bool isSelected = true;

            IDataQCWellViewModel well = DataQCWells[wellIdx];

            if (well.IsSelectable == false)
            {
                return;
            }

            if(well.IsCurrentWell == true)
            {
                return;
            }

            isSelected = true;

            if (isSelected)
            {
                foreach (IDataQCWellViewModel w in DataQCWells)
                {
                    w.IsSelected = false;
                    w.IsCurrentWell = false;
                }
                // Picking a well drops the temperature selection, so CanToggleIgnoreState and
                // ToggleWellIgnoreState stop taking the temperature path.
                TempFailureSelected = false;
            }

            well.IsSelected = isSelected;
            well.IsCurrentWell = isSelected;

            SelectedWellIndex = wellIdx;

            if (DisplayGroup)
            {
                // Toggle all the rest of the group
                int groupID = well.GroupID;

                foreach (IDataQCWellViewModel w in DataQCWells)
                {
                    if (w.GroupID == groupID)
                    {
                        w.IsSelected = isSelected;
                    }
                }
            }
            // Passes whether the background grid is showing, together with the index just stored.
            if(SelectedWellIndex >= 0)
                SetSelectionsToWorst(CurrentGrid == "Background Wells", SelectedWellIndex);
        }

        /// <summary>
        /// Resets the position of every error entry whose TestName differs, and makes the matching
        /// entry current and expanded. An entry that matches TestName must exist, or an earlier
        /// call must have set _currentErrorView, because its EntryType is read right after the
        /// loop.
        /// </summary>
        public void SetCurrentTestSelection(string TestName, string SubTestName, int index = -1)
        {
            foreach (IDataQCErrorAndWarningViewModel errorView in SelectedErrorList)
            {
                if (errorView.TestName != TestName)
                {
                    errorView.CurrentSubTest = null;
                    errorView.CurrentIndex = -1;
                }
                else
                {
                    this._currentErrorView = errorView as DataQCErrorAndWarningViewModel;
                    _currentErrorView.IsExpanded = true;
                    if (index >= 0)
                    {
                        _currentErrorView.CurrentIndex = index;
                    }
                }
            }
            // The sub-error list is refilled only when the test entry or the sub-test name differs
            // from the previous call. Repeating the same pair changes nothing past the loop above.
            DataQCEntryType entryType = this._currentErrorView.EntryType;
            //if its a new test
            if (this._previousErrorView != this._currentErrorView || _currentSubTestName != SubTestName)
            {
                FillSelectedSubErrorList(entryType, TestName, SubTestName);

                // The position of SubTestName in SubTestNames becomes CurrentIndex and replaces
                // any index argument. For example, with names A, B, C and SubTestName B,
                // CurrentIndex becomes 1. If the name is missing, the value set in the loop above
                // stays.
                int subTestListIndex = 0;
                foreach (string subTestName1 in _currentErrorView.SubTestNames)
                {
                    if (subTestName1 == SubTestName)
                    {
                        this._currentErrorView.CurrentIndex = subTestListIndex;
                        break;
                    }
                    subTestListIndex++;
                }
                // Remembered so the next call can tell whether the selection changed.
                _previousErrorView = this._currentErrorView;
                _currentSubTestName = SubTestName;
                _currentTestName = TestName;
            }
        }
        #region Send to Summary command
        public RelayCommand SendToSummaryCommand { get; private set; }

        /// <summary>
        /// Check if we can send to summary and set the enabled/disabled
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns></returns>
        public virtual bool CanSendToSummary(object arg)
        {
            // False when there is no SecurityService or when the user lacks the advanced view
            // settings permission. An exception is handed to HandleException and also yields
            // false.
            bool result = false;
            try
            {
                if (SecurityService != null
                    && SecurityService.CanDo(Permission.AdvancedAssayAnalysisViewSettings))
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return result;
        }

        /// <summary>
        /// Executes the send to summary.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public virtual void ExecuteSendToSummary(object arg)
        {
            try
            {
                TraceHelper.WriteDebug("ExecuteSendToSummary;");

                // arg is the element to capture. It is rendered at 96 by 96 dpi and published with
                // the assay's Guid and no page.
                if (arg != null)
                {
                    System.Windows.Media.Imaging.BitmapSource bitImage;
                    bitImage = XfeHelper.GetBitmapImageOfUserControl(arg as System.Windows.FrameworkElement, 96d, 96d);

                    SummaryData data = new SummaryData
                    {
                        AssayId = this.Assay.Guid,
                        Page = null,
                        Image = bitImage
                    };
                    this.EventAggregator.GetEvent<NewSummaryDataEvent>().Publish(data);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion
		#region Toggle Unassign State commands

		public RelayCommand ToggleUnassignedStateCommand { get; private set; }

        /// <summary>
        /// Only needs some well to be selected. Unlike the flag command it does not check
        /// IsSelectable; ToggleWellUnselectedState returns early for unselectable wells instead.
        /// </summary>
        public bool CanToggleUnassignState(object arg)
        {
            bool result = false;
            try
            {
                if (SelectedWellIndex >= 0)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        /// <summary>
        /// The two Show properties are raised after the toggle so bound buttons can swap between
        /// unassign and reassign.
        /// </summary>
        public void ExecuteToggleUnassignState(object arg)
        {
            try
            {
                ToggleWellUnselectedState(SelectedWellIndex);
                RaisePropertyChanged(() => ShowReassignWell);
                RaisePropertyChanged(() => ShowUnassignWell);
            }
            catch(Exception ex) { ExceptionHelper.ShowException(ex); }
        }

		/// <summary>
		/// The new state is computed before the selectable check, so an unselectable well is left
		/// unchanged. On unassign, the UnassignWell action is recorded and the background state
		/// remembered; on reassign, the action entry is removed and WasBackground cleared. In both
		/// cases the ignore-all text is recomputed afterwards.
		/// </summary>
		public void ToggleWellUnselectedState(int wellIdx)
		{
			bool isUnselected = true;
			IDataQCWellViewModel well = DataQCWells[wellIdx];

			isUnselected = !well.IsUnselected;

            if (!well.IsSelectable)
            {
                return;
            }

            // An ignored well loses its ignore flag first. fillTestResults is false, so the ignore
            // call changes no button text, writes no note and does not refill the error list.
            if (Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(well.WellText))
            {
                ToggleWellIgnoreState(wellIdx, false);
            }

			well.IsUnselected = isUnselected;

            // Read before UnassignWell is called, so WasBackground records the well's state at the
            // moment of unassigning.
            bool wasBack = well.IsBackground;
			if (well.IsUnselected)
			{
				UnassignCommandText = "Assign Well";
                // Add-or-overwrite: a well keeps a single action entry, so an earlier FlagWell or
                // IgnoreWell action is replaced.
                if(Assay.AssayDataSet.DataQCWellActions.ContainsKey(well.WellText))
                    Assay.AssayDataSet.DataQCWellActions[well.WellText] = DataQCWellAction.UnassignWell;
                else
                    Assay.AssayDataSet.DataQCWellActions.Add(well.WellText, DataQCWellAction.UnassignWell);
                UnassignWell(well.Channel);
                // With no index given, the note names the well at SelectedWellIndex, not
                // necessarily wellIdx.
                SendAcionToNotes(DataQCWellAction.UnassignWell);
                UnassignButtonToolTip = "Reassigns the well back to its original group, including it in all analysis calculations.";

                if (wasBack)
                {
                    well.WasBackground = true;
                }
			}
			else
            {
                // Reassigning removes the well's action entry whatever action it held.
                Assay.AssayDataSet.DataQCWellActions.Remove(well.WellText);
                UnassignCommandText = "Unassign Well";
                ReassignWell(well.Channel);
                SendAcionToNotes(DataQCWellAction.ReassignWell);
                UnassignButtonToolTip = "Grays out the selected well, unassigning it from the group and removing it from all analysis calculations.";
                well.WasBackground = false;
			}

            // No un-ignored well with warnings or errors left on the current grid means the button
            // now offers to show everything again.
            if(GetNumIgnorableErrors() == 0)
            {
                IgnoreAllCommandText = "Show All Warnings";
                IgnoreAllButtonToolTip = "Resets the visibility of all warnings alerts for all wells on the plate.";
            }
            else
            {
                IgnoreAllCommandText = "Ignore All Warnings";
                IgnoreAllButtonToolTip = "Toggles the visibility of all warnings alerts to <Ignored> for all wells on the plate.";
            }

            RaisePropertyChanged(() => NumUnassignedWells);
		}

		#endregion Toggle Unassign State commands

		#region Toggle Flagged State commands

		public RelayCommand ToggleFlaggedStateCommand { get; private set; }

        /// <summary>
        /// Needs a selected well that is also selectable.
        /// </summary>
        public bool CanToggleFlagState(object arg)
        {
            bool result = false;
            try
            {
                if (SelectedWellIndex >= 0)
                {
                    result = true;
                    if(DataQCWells[SelectedWellIndex].IsSelectable == false)
                    {
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }
        public void ExecuteToggleFlagState(object arg)
        {
            try
            {
                ToggleWellFlaggedState(SelectedWellIndex);
                RaisePropertyChanged(() => ShowAddFlag);
                RaisePropertyChanged(() => ShowRemoveFlag);
            }
            catch(Exception ex) { ExceptionHelper.ShowException(ex); }
        }

		/// <summary>
		/// Flagging adds the well to WellFlags, records the FlagWell action and publishes Flagged;
		/// unflagging removes both entries and publishes Normal. The dictionary checks are
		/// independent of the view-model state, so an event is published only when WellFlags
		/// actually changes.
		/// </summary>
		public void ToggleWellFlaggedState(int wellIdx)
		{
			bool isFlagged = true;
			IDataQCWellViewModel well = DataQCWells[wellIdx];

            // Computed before the selectable check; an unselectable well is left as it is.
            isFlagged = !well.IsFlagged;
            if (!well.IsSelectable)
            {
                return;
            }
			well.IsFlagged = isFlagged;
            if(well.IsFlagged)
            {
                FlagCommandText = "Unflag Well";
                SendAcionToNotes(DataQCWellAction.FlagWell);
                FlagButtonToolTip = "Removes the flag from the well. Flag will be removed from Plate Map in all analysis views.";
            }
            else
            {
                FlagCommandText = "Flag Well";
                SendAcionToNotes(DataQCWellAction.UnFlagWell);
                FlagButtonToolTip = "Adds a flag to the well. Flag will persist on Plate Map in all analysis views.";
            }

            // Flagging a well that is already a key in WellFlags changes no dictionary and
            // publishes nothing.
            if (!Assay.AssayDataSet.WellFlags.ContainsKey(well.WellText) && isFlagged)
			{
                Assay.AssayDataSet.WellFlags.Add(well.WellText, true);
                if (Assay.AssayDataSet.DataQCWellActions.ContainsKey(well.WellText))
                    Assay.AssayDataSet.DataQCWellActions[well.WellText] = DataQCWellAction.FlagWell;
                else
                    Assay.AssayDataSet.DataQCWellActions.Add(well.WellText, DataQCWellAction.FlagWell);
                this.EventAggregator.GetEvent<AssayWellFlagChangedEvent>().Publish(new AssayWellFlagChangedEventArgs
                {
                    Status = Flag.Flagged,
                    WellId = well.WellText,
                    AssayFileName = Assay.FileName
                });
			}
            if(Assay.AssayDataSet.WellFlags.ContainsKey(well.WellText) && !isFlagged)
            {
                Assay.AssayDataSet.WellFlags.Remove(well.WellText);
                // The action entry is removed even if it holds an action other than FlagWell.
                Assay.AssayDataSet.DataQCWellActions.Remove(well.WellText);
                this.EventAggregator.GetEvent<AssayWellFlagChangedEvent>().Publish(new AssayWellFlagChangedEventArgs
                {
                    Status = Flag.Normal,
                    WellId = well.WellText,
                    AssayFileName = Assay.FileName
                });
            }
		}

		#endregion Toggle Flagged State commands

		#region Toggle Ignore State commands

		public RelayCommand ToggleIgnoreStateCommand { get; private set; }

        /// <summary>
        /// Normally needs a selected, assigned well. A selected temperature failure enables the
        /// command in any case.
        /// </summary>
        public bool CanToggleIgnoreState(object arg)
        {
            bool result = false;
            try
            {
                if (SelectedWellIndex >= 0)
                {
                    result = true;
                    if(DataQCWells[SelectedWellIndex].IsUnselected == true)
                    {
                        result = false;
                    }
                }
                if (TempFailureSelected)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }
        /// <summary>
        /// When the temperature failure is selected, SelectedWellIndex is expected to be -1, which
        /// steers ToggleWellIgnoreState onto its temperature path.
        /// </summary>
        public void ExecuteToggleIgnoreState(object arg)
        {
            try
            {
                ToggleWellIgnoreState(SelectedWellIndex);
                RaisePropertyChanged(() => ShowIgnoreWell);
                RaisePropertyChanged(() => ShowUseWell);
                RaisePropertyChanged(() => CurrentWellIgnored);
            }
            catch(Exception ex) { ExceptionHelper.ShowException(ex); }
        }

		/// <summary>
		/// wellIdx -1 with TempFailureSelected acts on the "Temperature" key. forceTo sets the
		/// state to forceValue instead of inverting it. fillTestResults false skips the per-well
		/// button text, the note and the error-list refill; the unassign and ignore-all callers
		/// pass false.
		/// </summary>
		public void ToggleWellIgnoreState(int wellIdx, bool fillTestResults = true, bool forceTo = false, bool forceValue = false)
		{
			bool isIgnored = true;
            string wellIdStr = "";

            // A negative index skips the well branch, so wellIdStr stays empty unless the
            // temperature path below fills it, and then no dictionary is touched.
            if (wellIdx >= 0)
            {
                IDataQCWellViewModel well = DataQCWells[wellIdx];

                isIgnored = !well.IsIgnored;

                if(forceTo)
                {
                    isIgnored = forceValue;
                }

                well.IsIgnored = isIgnored;

                wellIdStr = well.WellText;

                if (fillTestResults)
                {
                    if (well.IsIgnored)
                    {
                        IgnoreCommandText = "Reset Warnings";
                        IgnoreButtonToolTip = "Resets the visibility of the warnings alerts for selected well. ";
                        SendAcionToNotes(DataQCWellAction.IgnoreWell);
                    }
                    else
                    {
                        IgnoreCommandText = "Ignore Warnings";
                        IgnoreButtonToolTip = "Toggles the visibility of the warnings alerts to <Ignored> for selected well.";
                        SendAcionToNotes(DataQCWellAction.ReenableWell);
                    }
                }

            }

            // The temperature state is inverted from the dictionary: no entry means ignore, an
            // entry means un-ignore.
            if (TempFailureSelected && wellIdx == -1)
            {
                wellIdStr = "Temperature";
                if (!Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(wellIdStr))
                {
                    isIgnored = true;
                }
                else
                {
                    isIgnored = false;
                }
            }

            if(wellIdStr != "")
            {
                // The dictionaries change only on a real change. Ignoring a well already in
                // DataQCIgnoreWellFlags adds nothing and keeps its current action entry.
                if (!Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(wellIdStr) && isIgnored)
                {
                    Assay.AssayDataSet.DataQCIgnoreWellFlags.Add(wellIdStr, true);
                    if (Assay.AssayDataSet.DataQCWellActions.ContainsKey(wellIdStr))
                        Assay.AssayDataSet.DataQCWellActions[wellIdStr] = DataQCWellAction.IgnoreWell;
                    else
                        Assay.AssayDataSet.DataQCWellActions.Add(wellIdStr, DataQCWellAction.IgnoreWell);
                }
                else if (Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(wellIdStr) && !isIgnored)
                {
                    Assay.AssayDataSet.DataQCIgnoreWellFlags.Remove(wellIdStr);
                    Assay.AssayDataSet.DataQCWellActions.Remove(wellIdStr);
                }
            }

            // The temperature path sets the single-item button from the dictionary; for wells the
            // ignore-all button is recomputed instead.
            if(wellIdStr == "Temperature")
            {
                if(Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey("Temperature"))
                {
                    IgnoreCommandText = "Reset Warning";
                    IgnoreButtonToolTip = "Resets the visibility of the temperature warning alert.";
                    SendAcionToNotes(DataQCWellAction.IgnoreWell);
                }
                else
                {
                    IgnoreCommandText = "Ignore Warning";
                    IgnoreButtonToolTip = "Toggles the visibility of the temperature warning alert.";
                    SendAcionToNotes(DataQCWellAction.ReenableWell);
                }
                RaisePropertyChanged(() => TemperatureErrorIgnored);
            }
            else if(GetNumIgnorableErrors() == 0)
            {
                IgnoreAllCommandText = "Show All Warnings";
                IgnoreAllButtonToolTip = "Resets the visibility of all warnings alerts for all wells on the plate.";
            }
            else
            {
                IgnoreAllCommandText = "Ignore All Warnings";
                IgnoreAllButtonToolTip = "Toggles the visibility of all warnings alerts to <Ignored> for all wells on the plate.";
            }

            // Mirrors the new state onto every list entry with this WellIndex. For wellIdx -1 that
            // means the entries with WellIndex -1.
            foreach (IDataQCErrorAndWarningViewModel entry in DataQCErrorsAndWarningsList)
            {
                if (entry.WellIndex == wellIdx)
                {
                    entry.IsIgnored = isIgnored;
                }
            }

            if (fillTestResults)
            {
                FillTestResults(false); //update the error list
            }
        }

        /// <summary>
        /// Counts wells on the current grid that have warnings or errors and are not in
        /// DataQCIgnoreWellFlags, plus one for an unignored temperature error on the "Temperature"
        /// grid. For example, three warning wells on "Assay Wells" with one ignored gives 2. On the
        /// "Temperature" grid no well matches, so the result is 0 or 1.
        /// </summary>
        int GetNumIgnorableErrors()
        {
            int ret = 0;
            foreach (IDataQCWellViewModel well in DataQCWells)
            {
                if ((well.IsBackground == false && CurrentGrid == "Assay Wells") || (well.IsBackground == true && CurrentGrid == "Background Wells"))
                {
                    if (well.HasWarnings == true || well.HasErrors == true)
                    {
                        if (!Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(well.WellText))
                        {
                            ret++;
                        }
                    }
                }
            }
            if(HasTemperatureError == true && CurrentGrid == "Temperature")
            {
                if (!Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey("Temperature"))
                {
                    ret++;
                }
            }
            return ret;
        }

		#endregion Toggle Ignore State commands
       
		#region Toggle Ignore All State commands

		public RelayCommand ToggleIgnoreAllStateCommand { get; private set; }

        /// <summary>
        /// Counts entries with WellIndex of zero or more or exactly -1; entries with any other
        /// negative index are not counted. True as soon as one is found; an exception yields false.
        /// </summary>
        public bool CanToggleIgnoreAllState(object arg)
        {
            bool result = false;
            try
            {
                int numberOfErrorsAndWarnings = 0;
                foreach (IDataQCErrorAndWarningViewModel entry in DataQCErrorsAndWarningsList)
                {
                    if (entry.WellIndex >= 0)
                    {
                        numberOfErrorsAndWarnings++;
                    }
                    if (entry.WellIndex == -1)
                    {
                        numberOfErrorsAndWarnings++;
                    }
                }
                if (numberOfErrorsAndWarnings > 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        /// <summary>
        /// A nonzero count means something is left to ignore, so the pass ignores everything; a
        /// zero count un-ignores everything. Only wells whose IsIgnored differs from the target are
        /// forced, and each gets its own note. The temperature entry is handled separately, then
        /// the error list is refilled once.
        /// </summary>
        public void ExecuteToggleIgnoreAllState(object arg)
        {
            try
            {
                bool isAnyIgnored = false;

                if(GetNumIgnorableErrors() != 0)
                {
                    isAnyIgnored = true;
                }

                foreach (IDataQCWellViewModel well in DataQCWells)
                {
                    if (well.HasWarnings || well.HasErrors)
                    {
                        if (isAnyIgnored != well.IsIgnored)
                        {
                            // These empty branches skip wells off the current grid. Under any grid
                            // other than "Assay Wells" or "Background Wells", every well with
                            // warnings or errors reaches the else branch.
                            if ((well.IsBackground && CurrentGrid == "Assay Wells"))
                            {
                                
                            }
                            else if((!well.IsBackground && CurrentGrid == "Background Wells"))
                            {

                            }
                            else
                            {
                                // well.Channel is passed as both the DataQCWells index and the
                                // notes index, so this depends on Channel matching the well's
                                // position.
                                ToggleWellIgnoreState(well.Channel, false, true, isAnyIgnored);
                                if (isAnyIgnored)
                                {
                                    SendAcionToNotes(DataQCWellAction.IgnoreWell, well.Channel);
                                }
                                else
                                {
                                    SendAcionToNotes(DataQCWellAction.ReenableWell, well.Channel);
                                }
                            }
                        }
                    }
                }
                if(HasTemperatureError == true && CurrentGrid == "Temperature")
                {
                    if(!Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey("Temperature") && isAnyIgnored)
                    {
                        Assay.AssayDataSet.DataQCIgnoreWellFlags.Add("Temperature", true);
                        if (Assay.AssayDataSet.DataQCWellActions.ContainsKey("Temperature"))
                            Assay.AssayDataSet.DataQCWellActions["Temperature"] = DataQCWellAction.IgnoreWell;
                        else
                            Assay.AssayDataSet.DataQCWellActions.Add("Temperature", DataQCWellAction.IgnoreWell);
                        SendAcionToNotes(DataQCWellAction.IgnoreWell, -1);
                    }
                    else if (Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey("Temperature") && !isAnyIgnored)
                    {
                        Assay.AssayDataSet.DataQCIgnoreWellFlags.Remove("Temperature");
                        Assay.AssayDataSet.DataQCWellActions.Remove("Temperature");
                        SendAcionToNotes(DataQCWellAction.ReenableWell, -1);
                    }
                    RaisePropertyChanged(() => TemperatureErrorIgnored);
                }

                FillTestResults(false);
            }
            catch (Exception ex) { ExceptionHelper.ShowException(ex); }
        }

        /// <summary>
        /// A wellIndex of -2 means use SelectedWellIndex; -1 means no well and adds no "Well"
        /// prefix. For example, a well whose text is B3 and one entry T with error sub-test S keyed
        /// k1 and k2 gives "Well B3: T Errors : S {k1;k2}  (IgnoreWell)" followed by CRLF.
        /// </summary>
        protected void SendAcionToNotes(DataQCWellAction action, int wellIndex = -2)
        {
            string action_string = "";
            if (wellIndex == -2)
            {
                wellIndex = SelectedWellIndex;
            }
            if(wellIndex >= 0)
            {
                action_string += "Well "+ AssayHelper.GetWellText(Assay, wellIndex)+": ";
            }
            // Reassign notes carry only the well prefix, without test details.
            if(action != DataQCWellAction.ReassignWell)
            { 
                foreach(IDataQCErrorAndWarningViewModel error in DataQCErrorsAndWarningsList)
                {
                    if(error.WellIndex == wellIndex)
                    {
                        action_string += error.TestName;
                        action_string += " ";
                        if (error.SubTestErrorResults.Count > 0)
                        {
                            action_string += "Errors : ";
                            foreach (KeyValuePair<string, Dictionary<string, List<string>>>subTestResults in error.SubTestErrorResults)
                            {
                                action_string += subTestResults.Key;
                                action_string += " {";
                                // non_first puts a ';' between keys but not before the first one.
                                bool non_first = false;
                                foreach (string key in subTestResults.Value.Keys)
                                {
                                    if (non_first)
                                    {
                                        action_string += ";";
                                        
                                    }
                                    non_first = true;
                                    action_string += key;
                                }
                                action_string += "} ";
                            }
                        }
                        if (error.SubTestWarningResults.Count > 0)
                        {
                            action_string += "Warnings : ";
                            foreach (KeyValuePair<string, Dictionary<string, List<string>>> subTestResults in error.SubTestWarningResults)
                            {
                                action_string += subTestResults.Key;
                                action_string += " {";
                                bool non_first = false;
                                foreach(string key in subTestResults.Value.Keys)
                                {
                                    if (non_first)
                                    {
                                        action_string += ";";

                                    }
                                    non_first = true;
                                    action_string += key;
                                }
                                action_string += "} ";
                            }
                        }
                    }
                }
                
            }
            // Nothing is appended when the text is empty, which happens for a negative index with
            // no matching entries.
            if(action_string.Length > 0)
            {
                action_string +=  " ("+action.ToString()+")";
                action_string += "\r\n";
                DataQCNotes += action_string;
            }
        }

		#endregion Toggle Ignore All State commands

		#region Initialize and load all wells

		/// <summary>
		/// When called off the UI thread, the call is re-queued there and returns at once, so the
		/// wells are filled later. With clear, the wells are rebuilt from Assay.Plate.Wells and
		/// their flagged and ignored states are restored from the dataset where stored as true.
		/// Without clear, only errors, warnings and selection are reset; the selectable, flagged,
		/// ignored and unassigned states stay.
		/// </summary>
		protected void LoadWells(ObservableCollection<IDataQCWellViewModel> wells, int numRows, int numColumns, bool clear = true)
		{
			if (ViewModelBase.NeedInvoke)
			{
				ViewModelBase.BeginInvoke(new Action(() => this.LoadWells(wells, numRows, numColumns, clear)));
				return;
			}
			lock (LockObject)
			{
				TraceHelper.WriteDebug("LoadWells;");

				if (clear)
				{
					wells.Clear();
                    LayoutRows = numRows;
                    LayoutColumns = numColumns;

                    foreach(var w in Assay.Plate.Wells)
					{
                        wells.Add(new DataQCWellViewModel(w, numRows, numColumns)
						{
							IsSelected = false,
							HasErrors = false,
							HasWarnings = false,
							IsUnselected = false,
							IsSelectable = false,
                            CellWidth = _currentCellWidth,
                            IsFlagged = false
						});
						// The well just added is the last one in the list; its WellText is the key
						// into the dataset dictionaries.
						string wellId = wells[wells.Count - 1].WellText;
                        if (Assay.AssayDataSet.WellFlags.ContainsKey(wellId))
                        {
                            if (Assay.AssayDataSet.WellFlags[wellId]  == true)
                            {
                                wells[wells.Count - 1].IsFlagged = true;
                            }
                        }
                        if (Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(wellId))
                        {
                            if (Assay.AssayDataSet.DataQCIgnoreWellFlags[wellId] == true)
                            {
                                wells[wells.Count - 1].IsIgnored = true;
                            }
                        }
					}
				}
				else
				{
                    foreach (IDataQCWellViewModel well in wells)
					{
						well.HasErrors = false;
						well.HasWarnings = false;
                        well.IsSelected = false;
					}
				}
			}
		}

		/// <summary>
		/// Turns off selectability for wells that are selectable but neither unassigned nor showing
		/// errors or warnings. It uses the same UI-thread re-queue and lock as LoadWells.
		/// </summary>
		protected void FixWells(ObservableCollection<IDataQCWellViewModel> wells)
		{
			if (ViewModelBase.NeedInvoke)
			{
				ViewModelBase.BeginInvoke(new Action(() => this.FixWells(wells)));
				return;
			}
			lock (LockObject)
			{
				foreach (IDataQCWellViewModel well in wells)
				{
					if (well.IsSelectable == true && well.IsUnselected == false && well.HasErrors == false && well.HasWarnings == false)
					{
						well.IsSelectable = false;
					}
				}
			}
		}

		#endregion Initialize and load all wells

		#region Initialization

		/// <summary>
		/// Y1ValueMarkers must already exist, since the initial zero marker is added here. The
		/// change handler is attached to _optionsDialog, not to the new Settings object.
		/// </summary>
		private void InitializeGraphOptions()
		{
			this.Settings = new KineticChartOptionsViewModelBase
			{
				ViewType = typeof(IKineticGraphOptionsWindow),
				ShowY2Options = false,
				ShowMeasurementBar = false,
				CanShowMeasurementBar = false
			};

			// Register with settings property so we can update the markers
			_optionsDialog.PropertyChanged += SettingsPropertyChanged;

			Y1ValueMarkers.Add(0);
		}

		/// <summary>
		/// Keeps one zero marker in step with ShowY1ZeroLine. The Any checks prevent a duplicate
		/// zero on show, and Remove(0) drops one occurrence on hide.
		/// </summary>
		private void SettingsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "ShowY1ZeroLine")
			{
				if (Settings.ShowY1ZeroLine == true)
				{
					if (!Y1ValueMarkers.Any(m => Math.Abs(m - 0) < double.Epsilon))
					{
						Y1ValueMarkers.Add(0);
					}
				}
				else
				{
					if (Y1ValueMarkers.Any(m => Math.Abs(m - 0) < double.Epsilon))
					{
						Y1ValueMarkers.Remove(0);
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Its zero value is added and removed by SettingsPropertyChanged.
		/// </summary>
		public ObservableCollection<double> Y1ValueMarkers { get; private set; }
		public List<ICalculationDataType> AvailableDataTypes { get; private set; }

    }

}
