/*
 * Holds the bindable state of a data quality review pane: the list of well view models, the
 * selected well with the command texts and tooltips that follow it, which line chart series are
 * excluded, and which grid tab (background wells, assay wells, temperature) is current.
 * DataQCWells, LineChartPrimarySeries, _QCGrids and the selected well index are shared by most
 * setters. Many getters are computed rather than stored, so setters raise change notifications for
 * those dependent properties by hand. Tab index and tab name are kept in step in both directions:
 * CurrentGrid picks an index, and SelectedTabIndex maps an index back to a name for
 * SetCurrentGrid. Both mappings depend on whether a background tab was inserted at index 0.
 * DataQCWells must be filled before the selection, group and background setters run, since they
 * index into it or loop over it.
 */
using Xfe.View.Base;
using Xfe.View.Base.ViewModel;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.ChartOptions;
using MIRONO.Presentation.Controls.LineChart;
using CommonServiceLocator;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using MIRONO.Infrastructure.Helpers;
using System.Windows;
using MIRONO.Client.Domain.Controls;
using MIRONO.Client.Domain.Assay.Groups;


using MIRONO.Client.Domain.Assay.Data;
using System.Collections.ObjectModel;

namespace Xfe.View.PropertyPanes.ViewModel
{
    public partial class DataQCOptionsViewModel : AssayBaseViewModel, IAnalysisPropertyPane, IDataQCOptionsViewModel, IDataQCPlateGrid
    {
        #region [ properties ]

        #region main properties
        /// <summary>
        /// Well view models in the order used by the selection index: SelectedWellIndex, the
        /// Show... getters and CurrentWellIgnored index this list directly. Only this class can
        /// replace the collection.
        /// </summary>
        public ObservableCollection<IDataQCWellViewModel> DataQCWells { get; private set; }
        public int MinimumGridWidth
        {
            get
            {
                // A plate of one column by eight rows gets the narrow width 150; every other
                // layout, whatever its size, gets 355.
                if (Assay.Plate.ColumnCount == 1 && Assay.Plate.RowCount == 8)
                {
                    return 150;
                }
                return 355;
            }
        }
        #endregion

        #region plate pane
        public bool AllowY1Selection
        {
            get { return this._allowY1Selection; }

            set
            {
                if (value == this._allowY1Selection) return;
                this._allowY1Selection = value;
                RaisePropertyChanged(() => AllowY1Selection);
            }
        }

        public bool AllowY2Selection
        {
            // Always false, with no backing field, so the second axis can never be picked from
            // this pane.
            get { return false; }
        }

        public KineticChartOptionsViewModelBase Settings
        {
            get
            {
                // Created lazily on first read with the graph options window type. If the setter
                // stores null, the next read builds a fresh default instance.
                return _optionsDialog ?? (_optionsDialog = new KineticChartOptionsViewModelBase { ViewType = typeof(IOcrvEcarGraphOptionsWindow) });
            }
            set
            {
                if (_optionsDialog == value) return;
                _optionsDialog = value;
                RaisePropertyChanged(() => Settings);
            }
        }

        public SourceType LineChartSource
        {
            get { return this._lineChartSource; }

            set
            {
                if (this._lineChartSource == value) return;
                this._lineChartSource = value;
                this.RaisePropertyChanged(() => LineChartSource);
            }
        }

        public bool DisplayGroupAverage
        {
            get { return this._displayGroupAverage; }

            set
            {
                // Toggling this only changes which series in LineChartPrimarySeries are excluded,
                // and the selected well's own series is never touched. While DataQCWells is empty
                // or no well is selected, the new value and its notification still apply but the
                // chart is left alone.
                if (this._displayGroupAverage == value)
                    return;

                this._displayGroupAverage = value;
                RaisePropertyChanged(() => DisplayGroupAverage);

                if (DataQCWells.Count == 0) return;
                if (SelectedWellIndex == -1) return;

                // Same exclusion table as in the DisplayGroup setter. Series of other wells stay
                // visible only when group view is on and the average is off; the series keyed -1
                // stays visible only when both are on. Example: DisplayGroup true, average turned
                // on, selected well 3: series 5 becomes excluded and series -1 is shown.
                foreach (var plotData in LineChartPrimarySeries)
                {
                    if (plotData.Key != SelectedWellIndex && plotData.Key != -1)
                    {
                        if (DisplayGroup)
                        {
                            if (DisplayGroupAverage)
                            {
                                plotData.IsExcluded = true;
                            }
                            else
                            {
                                plotData.IsExcluded = false;
                            }
                        }
                        else
                        {
                            plotData.IsExcluded = true;
                        }                  
                    }

                    // SelectedWellIndex cannot be -1 here because of the early return above, so
                    // this test reduces to picking out the series keyed -1.
                    if (plotData.Key != SelectedWellIndex && plotData.Key == -1)
                    {
                        if (DisplayGroup)
                        {
                            if (DisplayGroupAverage)
                            {
                                plotData.IsExcluded = false;
                            }
                            else
                            {
                                plotData.IsExcluded = true;
                            }
                        }
                        else
                        {
                            plotData.IsExcluded = true;
                        }
                    }
                }
                // The Y1 axis is recomputed only while group view is on; Refresh runs either way
                // so the new exclusions are drawn.
                if(DisplayGroup) UpdateY1Axis();
                Refresh();
            }
        }

        public bool DisplayGroup
        {
            get { return this._displayGroup; }

            set
            {
                if (this._displayGroup == value)
                    return;

                // The group name is resolved once, on the first switch to group view, and kept in
                // _displayedGroup for later toggles. This lookup is skipped while no well in the
                // list is selected or the well belongs to no group.
                if (value && _displayedGroup.Length == 0 && SelectedWellIndex >= 0 && SelectedWellIndex < DataQCWells.Count)
                {
                    var group = AssayHelper.GetGroupForWell(Assay, DataQCWells[SelectedWellIndex].Channel);
                    if (group != null) _displayedGroup = group.GroupName;
                }
                this._displayGroup = value;

                // The two legends are kept opposite each other: group view shows the well group
                // legend and hides the average one.
                DisplayWellGroupLegend = value;
                DisplayAverageWellGroupLegend = !value;

                RaisePropertyChanged(() => DisplayGroup);

                // The group name lookup, the stored value and the legend switch above have already
                // happened, so with no selection only the well selection and chart updates below
                // are skipped. A selected well whose GroupID is -1 belongs to no group and stops
                // here as well.
                if (DataQCWells.Count == 0) return;
                if (SelectedWellIndex == -1) return;
                var groupID = DataQCWells[SelectedWellIndex].GroupID;
                if (groupID == -1) return;

                // Every other well with the same GroupID is selected when group view turns on and
                // deselected when it turns off. The one skipped is the well whose Channel equals
                // SelectedWellIndex.
                foreach (var dataQcWellViewModel in DataQCWells)
                {
                    if (dataQcWellViewModel.GroupID != groupID || dataQcWellViewModel.Channel == SelectedWellIndex)
                        continue;

                    dataQcWellViewModel.IsSelected = this.DisplayGroup;
                }

                // Same table as in DisplayGroupAverage, evaluated with the new DisplayGroup value:
                // turning group view off excludes every series except the selected well's,
                // including the series keyed -1.
                foreach (var plotData in LineChartPrimarySeries)
                {
                    if (plotData.Key != SelectedWellIndex && plotData.Key != -1)
                    {
                        if (DisplayGroup)
                        {
                            if (DisplayGroupAverage)
                            {
                                plotData.IsExcluded = true;
                            }
                            else
                            {
                                plotData.IsExcluded = false;
                            }
                        }
                        else
                        {
                            plotData.IsExcluded = true;
                        }                   
                    }

                    if (plotData.Key != SelectedWellIndex && plotData.Key == -1)
                    {
                        if (DisplayGroup)
                        {
                            if (DisplayGroupAverage)
                            {
                                plotData.IsExcluded = false;
                            }
                            else
                            {
                                plotData.IsExcluded = true;
                            }
                        }
                        else
                        {
                            plotData.IsExcluded = true;
                        }
                    }
                }
                if (DisplayGroup) UpdateY1Axis();
                
                Refresh();
            }
        }

        public bool NormStatVisible
        {
            get { return _normStatVisible; }
            set
            {
                // There is no equality check, so every assignment raises both notifications.
                // HasGraphData is raised here because its getter returns false while this is true.
                _normStatVisible = value;
                RaisePropertyChanged(() => NormStatVisible);
                RaisePropertyChanged(() => HasGraphData);
            }
        }

        public bool CurrentWellHasErrorsOnGraph
        {
            get { return _currentwellHasErrorsOnGraph; }
            // Raises a notification on every assignment, even when the value is unchanged.
            set { _currentwellHasErrorsOnGraph = value; RaisePropertyChanged(() => CurrentWellHasErrorsOnGraph); }
        }

        public bool CanDisplayGroup
        {
            get { return _canDisplayGroup; }
            set
            {
                if (_canDisplayGroup == value)
                    return;

                _canDisplayGroup = value;
                // Losing the ability to show groups forces DisplayGroup off through its full
                // setter, so legends, group selection and series exclusions are reset before
                // CanDisplayGroup itself is announced.
                if (!CanDisplayGroup)
                {
                    DisplayGroup = false;
                }
                RaisePropertyChanged(() => CanDisplayGroup);
            }
        }


        public void SetCurrentWell(int index)
        {
            // When NeedInvoke is true the call is queued again through BeginInvoke and this call
            // returns at once, so callers cannot rely on the selection having changed on return.
            if (NeedInvoke)
            {
                BeginInvoke(new Action(() => SetCurrentWell(index)));
                return;
            }

            // Marks every well whose Channel equals index as current and selected; wells marked by
            // an earlier call are not cleared here. The same index is then used as a list position
            // for SelectedWellIndex.
            foreach (var item in DataQCWells)
            {
                if (item.Channel == index)
                {
                    item.IsCurrentWell = true;
                    item.IsSelected = true;
                }
            }
            SelectedWellIndex = index;
        }

        public int SelectedWellIndex
        {
            get { return this._selectedWellIndex; }

            set
            {
                // There is no equality guard, so assigning the same index again still rebuilds
                // texts, refills the error list and raises every notification. The value -1 means
                // no well is selected.
                this._selectedWellIndex = value;

                // Texts, titles and the sub error list are only updated for an index inside
                // DataQCWells; for -1 or any index past the end they keep their previous values.
                if (this.SelectedWellIndex >= 0 && this.SelectedWellIndex <= this.DataQCWells.Count - 1)
                {
                    var selectedWell = this.DataQCWells[_selectedWellIndex];

                    if (selectedWell.IsFlagged)
                    {
                        FlagCommandText = "Unflag Well";
                        FlagButtonToolTip = "Removes the flag from the well. Flag will be removed from Plate Map in all analysis views.";
                    }
                    else
                    {
                        FlagCommandText = "Flag Well";
                        FlagButtonToolTip = "Adds a flag to the well. Flag will persist on Plate Map in all analysis views.";
                    }

                    if (selectedWell.IsUnselected)
                    {
                        UnassignCommandText = "Assign Well";
                        UnassignButtonToolTip = "Reassigns the well back to its original group, including it in all analysis calculations.";
                    }
                    else
                    {
                        UnassignCommandText = "Unassign Well";
                        UnassignButtonToolTip = "Grays out the selected well, unassigning it from the group and removing it from all analysis calculations.";
                    }

                    if (selectedWell.IsIgnored)
                    {
                        IgnoreCommandText = "Reset Warnings";
                        IgnoreButtonToolTip = "Resets the visibility of the warnings alerts for selected well. ";
                    }
                    else
                    {
                       IgnoreCommandText = "Ignore Warnings";
                       IgnoreButtonToolTip = "Toggles the visibility of the warnings alerts to <Ignored> for selected well.";
                    }

                    this.ErrorTitle = "Well: " + DataQCWells[_selectedWellIndex].WellText;
                    var group = AssayHelper.GetGroupForWell(this.Assay, DataQCWells[_selectedWellIndex].Channel);
                    if (null != group)
                    {
                        this.ErrorGroupTitle = "Group: " + group.GroupName;
                    }
                    else
                    {
                        this.ErrorGroupTitle = "Group: ";
                    }
                    // The sub error list is emptied here, before FillSelectedErrorList is called
                    // for the new index below.
                    SelectedSubErrorList.Clear();
                }

                RaisePropertyChanged(() => SelectedWellIndex);
                
                // Only a non-negative index fills the error list; -1 leaves it as it is.
                if(this.SelectedWellIndex >=0)
                    FillSelectedErrorList(this.SelectedWellIndex);

                // _previousErrorView is reset on every assignment, whether or not the index
                // changed.
                _previousErrorView = null;

                // These Show... getters and CurrentWellIgnored are computed from the selected well
                // and have no backing fields, so they must be raised here for the buttons to
                // follow the new selection.
                RaisePropertyChanged(()=> ShowIgnoreWell);
                RaisePropertyChanged(()=> ShowUseWell);
                RaisePropertyChanged(()=> ShowRemoveFlag);
                RaisePropertyChanged(()=> ShowAddFlag);
                RaisePropertyChanged(()=> ShowUnassignWell);
                RaisePropertyChanged(()=> ShowReassignWell);
                RaisePropertyChanged(()=> ShowFlagSeparator);
                RaisePropertyChanged(()=> CurrentWellIgnored);
            }
        }

        public bool DisplayInjectionLeakLegend
        {
            get { return this._displayInjectionLeakLegend; }

            set
            {
                if (this._displayInjectionLeakLegend == value) return;
                this._displayInjectionLeakLegend = value;
                this.RaisePropertyChanged(() => DisplayInjectionLeakLegend);
            }
        }

        public bool DisplayFailedInjectionLegend
        {
            get { return this._displayFailedInjectionLegend; }

            set
            {
                if (this._displayFailedInjectionLegend == value) return;
                this._displayFailedInjectionLegend = value;
                this.RaisePropertyChanged(() => DisplayFailedInjectionLegend);
            }
        }

        public bool DisplayMeasurementErrorLegend
        {
            get { return this._displayMeasurementErrorLegend; }

            set
            {
                if (this._displayMeasurementErrorLegend == value) return;
                this._displayMeasurementErrorLegend = value;
                this.RaisePropertyChanged(() => DisplayMeasurementErrorLegend);
            }
        }

        public bool DisplayMeasurementTickErrorLegend
        {
            get { return this._displayMeasurementTickErrorLegend; }

            set
            {
                if (this._displayMeasurementTickErrorLegend == value) return;
                this._displayMeasurementTickErrorLegend = value;
                this.RaisePropertyChanged(() => DisplayMeasurementTickErrorLegend);
            }
        }

        public bool DisplayTemperatureErrorLegend
        {
            get { return this._displayTemperatureErrorLegend; }

            set
            {
                if (this._displayTemperatureErrorLegend == value) return;
                this._displayTemperatureErrorLegend = value;
                this.RaisePropertyChanged(() => DisplayTemperatureErrorLegend);
            }
        }

        public bool DisplayWellGroupLegend
        {
            get { return this._displayWellGroupLegend; }

            set
            {
                if (this._displayWellGroupLegend == value) return;
                this._displayWellGroupLegend = value;
                this.RaisePropertyChanged(() => DisplayWellGroupLegend);
            }
        }

        public bool DisplayCalibrationErrorLegend
        {
            get { return this._displayCalibrationErrorLegend; }

            set
            {
                if (this._displayCalibrationErrorLegend == value) return;
                this._displayCalibrationErrorLegend = value;
                this.RaisePropertyChanged(() => DisplayCalibrationErrorLegend);
            }
        }

        public bool DisplayAverageWellGroupLegend
        {
            get { return this._displayAverageWellGroupLegend; }

            set
            {
                if (this._displayAverageWellGroupLegend == value) return;
                this._displayAverageWellGroupLegend = value;
                this.RaisePropertyChanged(() => DisplayAverageWellGroupLegend);
            }
        }

        /// <summary>
        /// Computed from the selected well; the setter ignores its value and only raises a
        /// notification. With no selection (-1) both flag buttons are hidden; otherwise an
        /// unflagged well shows this one and a flagged well shows ShowRemoveFlag, so exactly one of
        /// the pair is true.
        /// </summary>
        public bool ShowAddFlag
        {
            get
            {
                if (this._selectedWellIndex < 0)
                    return false;

                if (DataQCWells[_selectedWellIndex].IsFlagged)
                    return false;

                return true;
            }
            set { RaisePropertyChanged(() => ShowAddFlag); }
        }

        public bool ShowRemoveFlag
        {
            get
            {
                if (this._selectedWellIndex < 0)
                    return false;

                if (DataQCWells[_selectedWellIndex].IsFlagged)
                    return true;

                return false;
            }
            set { RaisePropertyChanged(() => ShowRemoveFlag); }
        }

        /// <summary>
        /// Both unassign buttons are hidden when CanUnassignWell(null) is false or nothing is
        /// selected; otherwise IsUnselected decides which of ShowUnassignWell and ShowReassignWell
        /// is true.
        /// </summary>
        public bool ShowUnassignWell
        {
            get
            {
                if (this._selectedWellIndex < 0)
                    return false;

                if (!CanUnassignWell(null))
                    return false;

                if (DataQCWells[_selectedWellIndex].IsUnselected)
                    return false;

                return true;
            }
            set { RaisePropertyChanged(() => ShowUnassignWell); }
        }

        public bool ShowReassignWell
        {
            get
            {
                if (this._selectedWellIndex < 0)
                    return false;

                if (!CanUnassignWell(null))
                    return false;

                if (DataQCWells[_selectedWellIndex].IsUnselected)
                    return true;

                return false;
            }
            set { RaisePropertyChanged(() => ShowReassignWell); }
        }

        /// <summary>
        /// Works like the unassign pair, but is gated by CanToggleIgnoreState(null) and decided by
        /// IsIgnored: an ignored well shows ShowUseWell, any other well shows ShowIgnoreWell.
        /// </summary>
        public bool ShowIgnoreWell
        {
            get
            {
                if (this._selectedWellIndex < 0)
                    return false;

                if (!CanToggleIgnoreState(null))
                    return false;

                if (DataQCWells[_selectedWellIndex].IsIgnored)
                    return false;

                return true;
            }
            set { RaisePropertyChanged(() => ShowIgnoreWell); }
        }

        public bool ShowUseWell
        {
            get
            {
                if (this._selectedWellIndex < 0)
                    return false;

                if (!CanToggleIgnoreState(null))
                    return false;

                if (DataQCWells[_selectedWellIndex].IsIgnored)
                    return true;

                return false;
            }
            set { RaisePropertyChanged(() => ShowUseWell); }
        }


        #endregion

        #region data quality wells pane
        public bool HasBadBackgroundFailures
        {
            get
            {
                // Computed on each read: true only when background failures are flagged and at
                // least one background well that is neither ignored nor limited to a calibration
                // error has errors or warnings. Example: a single background well with only a
                // calibration error gives false.
                if (!HasBackgroundFailures) return false;

                var hasBadWarning = false;

                foreach (var well in DataQCWells)
                {
                    if (!well.IsBackground)
                        continue;

                    if (well.OnlyCalibrationError)
                        continue;

                    if (well.IsIgnored)
                        continue;

                    if (well.HasErrors || well.HasWarnings)
                    {
                        hasBadWarning = true;
                    }
                }

                return hasBadWarning;

            }
        }

        public bool HasBackgroundFailures
        {
            get { return _hasBackgroundFailures; }
            set
            {
                // The tab list is adjusted before the equality guard below, so setting the same
                // value again still checks for the background tab. The background tab is kept at
                // index 0 of _QCGrids, which the removal below relies on.
                if (value)
                {
                    var tabExists = false;
                    foreach (var dataQcGridSelection in this._QCGrids)
                    {
                        if (dataQcGridSelection.TabName == "Background Wells")
                        {
                            tabExists = true;
                        }
                    }

                    if (tabExists == false)
                    {
                        // Inserting at 0 shifts the assay and temperature tabs up by one, which is
                        // why SelectedTabIndex and CurrentGrid use different indices depending on
                        // this flag.
                        this._QCGrids.Insert(0, new DataQCGridSelectionViewModel());
                        this._QCGrids[0].TabName = "Background Wells";
                        // If the background grid was already current, the tab index is pointed
                        // back at the newly inserted tab.
                        if (CurrentGrid == "Background Wells")
                        {
                            SelectedTabIndex = 0;
                        }
                    }

                }
                else
                {
                    var exists = false;
                    foreach (var dataQcGridSelection in _QCGrids)
                    {
                        if (dataQcGridSelection.TabName == "Background Wells")
                        {
                            exists = true;
                        }
                    }
                    if (exists)
                    {
                        // Removal is by position and relies on the background tab sitting at index
                        // 0, where the insert above puts it.
                        this._QCGrids.RemoveAt(0);
                    }
                }
                // With background failures, index 0 is the background tab and is made visible.
                if (value) this._QCGrids[0].TabVisible = value; 

                if (_hasBackgroundFailures == value) return;
                _hasBackgroundFailures = value;
                // Each well's own HasBackgroundFailures is only updated when the value actually
                // changes.
                foreach (var well in DataQCWells)
                {
                    well.HasBackgroundFailures = value;
                }
                RaisePropertyChanged(() => HasBackgroundFailures);
                RaisePropertyChanged(() => HasBadBackgroundFailures);
            }
        }

        public string BackgroundFailureText
        {
            get { return _backgoundFailureText; }
            set
            {
                if (_backgoundFailureText == value) return;
                _backgoundFailureText = value;
                RaisePropertyChanged(() => BackgroundFailureText);
            }
        }

        public bool DisplayTab
        {
            get { return _displayTab; }
            set
            {
                if (_displayTab == value) return;
                _displayTab = value;
                RaisePropertyChanged(() => DisplayTab);
                // CurrentGrid is raised together with DisplayTab so views bound to the grid name
                // read it again when the tab strip is shown or hidden.
                RaisePropertyChanged(() => CurrentGrid);
            }
        }

        public bool HasErrors
        {
            get { return _hasErrors; }
            set
            {
                if (_hasErrors == value) return;
                _hasErrors = value;
                RaisePropertyChanged(() => HasErrors);
            }
        }

        public string CurrentGrid
        {
            get { return _currentGrid; }
            set
            {
                if (_currentGrid == value) return;
                _currentGrid = value;

                // Maps the grid name to a tab index: with the background tab present, assay is 1
                // and temperature 2; without it, 0 and 1. Any name other than the two checked is
                // treated as the temperature grid, which also turns on temperature error display
                // and selection.
                if (_currentGrid == "Background Wells")
                {
                    BackgroundFailureText = "NOTE: First address any background well warnings before reviewing other wells. Data Quality warnings in background wells can cause false warnings in assay wells, unassigning problem background wells can eliminate false-warnings in your assay wells.";
                    // Setting SelectedTabIndex maps the index back to a name and calls
                    // SetCurrentGrid; its equality guard makes that a no-op when the index is
                    // already right.
                    SelectedTabIndex = 0;
                    // Leaving the temperature grid clears both temperature flags; setting
                    // TempFailureSelected to false does not touch the well selection.
                    DisplayTemperatureError = false;
                    TempFailureSelected = false;
                }
                else if (_currentGrid == "Assay Wells")
                {
                    BackgroundFailureText = "Warning: There are still background wells with warnings. First address background well warnings as background well warnings can cause other assay wells to also have warnings.";
                    if (HasBackgroundFailures)
                    {
                        SelectedTabIndex = 1;
                    }
                    else
                    {
                        SelectedTabIndex = 0;
                    }
                    DisplayTemperatureError = false;
                    TempFailureSelected = false;
                }
                else
                {
                    BackgroundFailureText = "Warning: There are still background wells with warnings. First address background well warnings as background well warnings can cause other assay wells to also have warnings.";
                    if (HasBackgroundFailures)
                    {
                        SelectedTabIndex = 2;
                    }
                    else
                    {
                        SelectedTabIndex = 1;
                    }
                    DisplayTemperatureError = true;
                    TempFailureSelected = true;

                }
                RaisePropertyChanged(() => CurrentGrid);
                
                // The ignore-all command becomes a reset when GetNumIgnorableErrors reports
                // nothing left to ignore. This text is only recomputed when the grid changes.
                if (GetNumIgnorableErrors() == 0)
                {
                    IgnoreAllCommandText = "Show All Warnings";
                    IgnoreAllButtonToolTip = "Resets the visibility of all warnings alerts for all wells on the plate.";
                }
                else
                {
                    IgnoreAllCommandText = "Ignore All Warnings";
                    IgnoreAllButtonToolTip = "Toggles the visibility of all warnings alerts to <Ignored> for all wells on the plate.";
                }
            }
        }

        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                // Maps the tab index back to a grid name, the reverse of CurrentGrid. Example:
                // with background failures, 0 gives Background Wells, 1 Assay Wells, 2
                // Temperature; without them, 0 and any unlisted index give Assay Wells, while 1
                // and 2 both give Temperature.
                if (value == _selectedTabIndex) return;
                _selectedTabIndex = value;
                RaisePropertyChanged(() => SelectedTabIndex);
                var tabname = "Assay Wells";
                switch (_selectedTabIndex)
                {
                    case 0:
                        if (this.HasBackgroundFailures)
                        {
                            tabname = "Background Wells";
                        }
                        break;
                    case 1:
                        if (this.HasBackgroundFailures)
                        {
                            tabname = "Assay Wells";
                        }
                        else
                        {
                            tabname = "Temperature";
                        }
                        break;
                    case 2:
                        tabname = "Temperature";
                        break;
                    default:
                        break;
                }
               this.SetCurrentGrid(tabname);
            }
        }

        public bool RunningTests
        {
            get { return _runningTests; }
            set
            {
                if (_runningTests == value) return;
                _runningTests = value;
                RaisePropertyChanged(() => RunningTests);
            }
        }

        public bool TempFailureSelected
        {
            get { return _tempFailureSelected; }
            set
            {
                if (_tempFailureSelected == value) return;
                // Turning the temperature selection on deselects every well first, as the plate
                // level temperature error takes the place of any well selection.
                if (value == true)
                {
                    foreach (var well in DataQCWells)
                    {
                        well.IsSelected = false;
                    }
                }
                // The field is stored before SelectedWellIndex is set to -1 below, so
                // CurrentWellIgnored and the error titles already read the temperature case when
                // that setter raises its notifications.
                _tempFailureSelected = value;

                RaisePropertyChanged(() => TempFailureSelected);

                if (TempFailureSelected)
                {
                    if (this._selectedWellIndex >= 0)
                    {
                        DataQCWells[this._selectedWellIndex].IsCurrentWell = false;
                    }
                    // With -1, SelectedWellIndex skips the text updates but still raises all the
                    // button notifications.
                    SelectedWellIndex = -1;
                    FillSelectedErrorList(-1);
                }

                // Raised on every change because both getters return fixed text while
                // TempFailureSelected is true.
                RaisePropertyChanged(() => ErrorTitle);
                RaisePropertyChanged(() => ErrorGroupTitle);
                if (TempFailureSelected)
                {
                    SetCurrentTestSelection("Temperature Test", "Range Test", -1);
                    // The temperature ignore state is kept in the assay's DataQCIgnoreWellFlags
                    // under the key "Temperature" rather than on a well; TemperatureErrorIgnored
                    // and CurrentWellIgnored read the same key.
                    if (this.Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey("Temperature"))
                    {
                        IgnoreCommandText = "Reset Warning";
                        IgnoreButtonToolTip = "Resets the visibility of the temperature warning alert.";
                    }
                    else
                    {
                        IgnoreCommandText = "Ignore Warning";
                        IgnoreButtonToolTip = "Toggles the visibility of the temperature warning alert to <Ignored>.";
                    }
                }
            }
        }

        public int LayoutRows
        {
            get { return _layoutRows; }
            set
            {
                if (_layoutRows == value) return;
                _layoutRows = value;
                RaisePropertyChanged(() => LayoutRows);
            }
        }

        public string WaitMessage
        {
            get { return _waitMessage; }
            set
            {
                if (_waitMessage != value)
                {
                    _waitMessage = value;
                    RaisePropertyChanged(() => WaitMessage);
                }
            }
        }

        public int LayoutColumns
        {
            get { return _layoutColumns; }
            set
            {
                if (_layoutColumns == value) return;
                _layoutColumns = value;
                RaisePropertyChanged(() => LayoutColumns);
            }
        }

        public bool TemperatureError
        {
            get { return this._temperatureError; }
            set
            {
                // The if only guards the store; the notification is raised on every assignment,
                // even when unchanged.
                if (value != this._temperatureError)
                {
                    this._temperatureError = value;
                }
                RaisePropertyChanged(() => TemperatureError);
            }
        }

        public bool TemperatureErrorIgnored
        {
            get
            {
                if (this.Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey("Temperature"))
                {
                    return true;
                }
                return false;
            }
        }

        public bool DisplayTemperatureError
        {
            get { return this._displatTemperatureError; }
            set
            {
                // Every assignment, even of the current value, raises a notification and is pushed
                // to IsTemperatureError on each well.
                if (value != this._displatTemperatureError)
                {
                    this._displatTemperatureError = value;
                    
                }
                RaisePropertyChanged(() => DisplayTemperatureError);
                foreach (var well in DataQCWells)
                {
                    well.IsTemperatureError = value;
                }
            }
        }

        public bool HasTemperatureError
        {
            get { return this._hasTemperatureError; }
            set
            {
                // Setting true appends a Temperature tab at the end of _QCGrids if none exists, so
                // it always follows any background tab. Setting false leaves an existing tab in
                // place.
                if (value == true)
                {
                    var tabExists = false;
                    foreach (var dataQcGridSelection in this._QCGrids)
                    {
                        if (dataQcGridSelection.TabName == "Temperature")
                        {
                            tabExists = true;
                        }
                    }

                    if (tabExists == false)
                    {
                        this._QCGrids.Add(new DataQCGridSelectionViewModel());
                        this._QCGrids[this._QCGrids.Count - 1].TabName = "Temperature";
                    }

                }

                if (value != this._hasTemperatureError)
                {
                    this._hasTemperatureError = value;
                }
                RaisePropertyChanged(() => HasTemperatureError);
            }
        }

        public bool AllTestsPassed
        {
            get { return this._allTestsPassed; }
            set
            {
                if (value != this._allTestsPassed)
                {
                    this._allTestsPassed = value;
                }
                RaisePropertyChanged(() => AllTestsPassed);
            }
        }

        public string ErrorTitle
        {
            get
            {
                // While the temperature failure is selected the stored title is ignored and "Plate
                // Error" is returned; the setter still stores values, which appear again once that
                // selection ends.
                if (this.TempFailureSelected)
                    return "Plate Error";

                return this._errorTitle;
            }

            set
            {
                if (this._errorTitle == value)
                    return;

                this._errorTitle = value;
                RaisePropertyChanged(() => ErrorTitle);
            }
        }

        public string ErrorGroupTitle
        {
            get
            {
                // Likewise returns an empty string while the temperature failure is selected,
                // whatever is stored.
                if (this.TempFailureSelected)
                    return "";

                return this._errorGroupTitle;
            }

            set
            {
                if (this._errorGroupTitle == value)
                    return;

                this._errorGroupTitle = value;
                RaisePropertyChanged(() => ErrorGroupTitle);
            }
        }

        public string ErrorTestTitle
        {
            get { return this._errorTestTitle; }

            set
            {
                if (this._errorTestTitle == value)
                    return;

                this._errorTestTitle = value;
                RaisePropertyChanged(() => ErrorTestTitle);
            }
        }

        public string SubErrorTitle
        {
            get { return this._subErrorTitle; }

            set
            {
                if (this._subErrorTitle == value)
                    return;

                this._subErrorTitle = value;
                RaisePropertyChanged(() => SubErrorTitle);
            }
        }
        #endregion

        #region QC Batch pane
        public string CurrentWellName
        {
            get { return this._currentWellName; }
            set
            {
                if (value != this._currentWellName)
                {
                    this._currentWellName = value;
                }
                // Raised on every assignment, like the other pane fields here, even when the value
                // is unchanged.
                RaisePropertyChanged(() => CurrentWellName);
            }
        }

        public bool CurrentWellIgnored
        {
            get
            {
                // With no well selected, the answer comes from the plate level temperature ignore
                // flag, and only while the temperature failure is selected; otherwise it is false.
                if (this.SelectedWellIndex < 0)
                {
                    if (TempFailureSelected)
                    {
                        if (this.Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey("Temperature"))
                        {
                            return true;
                        }
                    }
                    return false;
                }
                // Otherwise the selected well's own IsIgnored is returned, indexing DataQCWells
                // directly with the selection.
                return DataQCWells[this.SelectedWellIndex].IsIgnored;
            }
        }

        public string CurrentWellGroup
        {
            get { return this._currentGroupName; }
            set
            {
                if (value != this._currentGroupName)
                {
                    this._currentGroupName = value;
                }
                RaisePropertyChanged(() => CurrentWellGroup);
            }
        }

        public string CurrentWellCount
        {
            get { return this._currentWellCount; }
            set
            {
                if (value != this._currentWellCount)
                {
                    this._currentWellCount = value;
                }
                RaisePropertyChanged(() => CurrentWellCount);
            }
        }

        public string CurrentGroupAverage
        {
            get { return this._currentGroupAverage; }
            set
            {
                if (value != this._currentGroupAverage)
                {
                    this._currentGroupAverage = value;
                }
                RaisePropertyChanged(() => CurrentGroupAverage);
            }
        }

        public string CurrentGroupStdDev
        {
            get { return this._currentGroupStdDev; }
            set
            {
                if (value != this._currentGroupStdDev)
                {
                    this._currentGroupStdDev = value;
                }
                RaisePropertyChanged(() => CurrentGroupStdDev);
            }
        }

        public string CurrentGroupMedian
        {
            get { return this._currentGroupMedian; }
            set
            {
                if (value != this._currentGroupMedian)
                {
                    this._currentGroupMedian = value;
                }
                RaisePropertyChanged(() => CurrentGroupMedian);
            }
        }

        public bool HasGraphData
        {
            get
            {
                // False when the chart has no series or while NormStatVisible is true;
                // NormStatVisible raises this property for that reason.
                if (LineChartPrimarySeries.Count == 0)
                    return false;
                else if (NormStatVisible)
                    return false;
                else
                    return true;
            }
        }

        #endregion

        #endregion
    }
}
