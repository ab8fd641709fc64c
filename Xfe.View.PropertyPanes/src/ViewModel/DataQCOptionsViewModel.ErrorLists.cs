/*
 * Builds the error panel of the data QC view from the full list of errors and warnings.
 * FillSelectedErrorList picks the entries for the selected well, or the single temperature
 * failure, into SelectedErrorList. FillSelectedSubErrorList then builds sub-error rows for one
 * test and subtest from that test's texts and the selected entries' messages. It then sets the
 * worst analyte and the well's group. The sub-error pass reads messages only from
 * SelectedErrorList and reads the test id and well from _currentErrorView, so both must be set
 * first.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq.Expressions;
using DataQCTestBase;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.View.Base.ViewModel;

namespace Xfe.View.PropertyPanes.ViewModel
{
    public partial class DataQCOptionsViewModel : AssayBaseViewModel, IAnalysisPropertyPane, IDataQCOptionsViewModel, IDataQCPlateGrid
    {

        /// <summary>
        /// True only when a well is selected and at least one flag or well action is shown; with
        /// SelectedWellIndex at -1 it is false whatever the Show flags are.
        /// </summary>
        public bool ShowFlagSeparator
        {
            get
            {
                if (SelectedWellIndex < 0)
                {
                    return false;
                }
                if (ShowRemoveFlag || ShowAddFlag || ShowIgnoreWell || ShowReassignWell || ShowUnassignWell || ShowUseWell)
                {
                    return true;
                }
                return false;
            }
            // The assigned value is ignored; assigning anything only tells bindings to read the
            // getter again.
            set { RaisePropertyChanged(() => ShowFlagSeparator); }
        }

        public string DataQCNotes
        {
            get
            {
                // A null note on the assay is shown as an empty string, so bindings never receive
                // null.
                return (Assay.DataQCNotes != null) ? Assay.DataQCNotes : string.Empty;
            }
            set
            {
                // The note is written straight to the Assay, so it is kept there and not in this
                // view model.
                Assay.DataQCNotes = value;
                RaisePropertyChanged(() => DataQCNotes);
            }
        }
        /// <summary>
        /// These properties only return the fields, so callers change the contents while the
        /// collection instance stays the same and bindings stay attached.
        /// </summary>
        public ObservableCollection<IDataQCErrorAndWarningViewModel> DataQCErrorsAndWarningsList
        {
            get { return _dataQCErrorsAndWarningsList; }
        }
        public ObservableCollection<IDataQCErrorAndWarningViewModel> SelectedErrorList
        {
            get { return _selectedErrorList; }
        }
        public ObservableCollection<IDataQCSubErrorAndWarningViewModel> SelectedSubErrorList
        {
            get { return _selectedSubErrorList; }
        }

        /// <summary>
        /// Starts from an empty selection, empty sub-error list and empty chart, then fills the
        /// selection either from the temperature failure or from the entries of wellIndex.
        /// </summary>
        private void FillSelectedErrorList(int wellIndex)
        {
            SelectedErrorList.Clear();
            SelectedSubErrorList.Clear();
            LineChartPrimarySeries.Clear();
            // Raised after the chart series is cleared so views bound to HasGraphData see that it
            // is now empty.
            RaisePropertyChanged(() => HasGraphData);

            SubErrorTitle = "";
            // resetting whole error list entry-test/sub-test selected entries
             foreach (var entry in SelectedErrorList)
             {
                 entry.CurrentSubTest = null;
             }

            // Add only one temperature failure; and there can be only one
            if (TempFailureSelected)
            {
                // Only the first TemperatureFailure entry in list order is added; the break stops
                // the search even if more exist.
                foreach (var entry in DataQCErrorsAndWarningsList)
                {
                    if (entry.EntryType == DataQCEntryType.TemperatureFailure)
                    {
                        entry.CurrentSubTest = null;
                        SelectedErrorList.Add(entry);
                        break;
                    }

                }
                // The Y1 selection is turned off while the temperature failure is shown and turned
                // back on in the well branch.
                AllowY1Selection = false;
            }
            else
            {
                // CurrentSubTest is reset on every entry of the full list, not only on those that
                // match; matches are added in list order, and a well with no entries leaves the
                // selection empty.
                foreach (var entry in DataQCErrorsAndWarningsList)
                {
                    entry.CurrentSubTest = null;
                    if (entry.WellIndex == wellIndex)
                    {
                        SelectedErrorList.Add(entry);
                    }
                }
                AllowY1Selection = true;
            }
            RaisePropertyChanged(() => SelectedErrorList);
        }

        /// <summary>
        /// Each result key of the subtest can give an error row, a warning row, or both for Mixed.
        /// A row is added only if the selected entries hold messages for that key.
        /// </summary>
        private void FillSelectedSubErrorList(DataQCEntryType type, string TestName, string SubTestName)
        {
            TraceHelper.WriteDebug("FillSelectedSubErrorList; " + type.ToString() + " " + TestName + " " + SubTestName);
            SelectedSubErrorList.Clear();
            SubErrorTitle = SubTestName;
            // For TestName "Background Test" and SubTestName "Calibration" the title is "Test:
            // Background Test - Calibration".
            ErrorTestTitle = "Test: " + TestName + " - " + SubErrorTitle;
            
            // The group display is turned off only for the exact name "Temperature Test".
            if (TestName != "Temperature Test")
            {
                CanDisplayGroup = true;
            }
            else 
            {
                CanDisplayGroup = false;
            }
            
            string errorInfo = "";
            foreach (IDataQCTestInterface testInterface in _testsList)
            {
                // Tests are matched by the GUID of the current error view; the break at the end
                // means only the first match is processed.
                if (testInterface.TestId == _currentErrorView.TestGuid)
                {
                    // SubTestName is expected to be a key of the test's SubTestsInfoList, since it
                    // is read by indexer without a check.
                    foreach (string subtestkey in ((DataQCTestBaseClass)testInterface).SubTestsInfoList[SubTestName].ResultKeys)
                    {
                        switch (type)
                        {
                            #region Error Text
                            // Error, TemperatureFailure and Mixed share the error-text path; Mixed
                            // also goes through the warning block after the switch.
                            case DataQCEntryType.Error:
                            case DataQCEntryType.TemperatureFailure:
                            case DataQCEntryType.Mixed:
                                errorInfo = ((DataQCTestBaseClass)testInterface).SubTestsInfoList[SubTestName].SubTestsErrorText[subtestkey];

                                //Set Entry type for individual errors that do not have warnings
                                DataQCEntryType entry_type = DataQCEntryType.Error;
                                // Results of the calibration test, and of the Calibration subtest
                                // of the Background Test, start as WarningAndError instead of
                                // Error.
                                if (testInterface.TestId == CalibrationTestId || ((TestName == "Background Test") && (SubTestName == "Calibration")))
                                {
                                    entry_type = DataQCEntryType.WarningAndError;
                                }

                                bool error_wellFlaggedIgnoreCalParm = false;
                                // For a temperature failure the ignore flag is keyed by the
                                // literal "Temperature", and the type becomes Warning or
                                // WarningAndCalParmsIgnored, replacing the WarningAndError start.
                                if (type == DataQCEntryType.TemperatureFailure)
                                {
                                    if (this.Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey("Temperature"))
                                    {
                                        error_wellFlaggedIgnoreCalParm = true;
                                    }
                                    if (error_wellFlaggedIgnoreCalParm)
                                    {
                                        entry_type = DataQCEntryType.WarningAndCalParmsIgnored;
                                    }
                                    else
                                    {
                                        entry_type = DataQCEntryType.Warning;
                                    }

                                }

                                else if (SelectedWellIndex >= 0 && entry_type != DataQCEntryType.WarningAndError)
                                {
                                    // Ignore flags are keyed by the well text from
                                    // AssayHelper.GetWellText. With no well selected neither
                                    // branch runs, so the type stays Error or WarningAndError and
                                    // the flag stays false.
                                    if (this.Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(AssayHelper.GetWellText(this.Assay, SelectedWellIndex)))
                                    {
                                        error_wellFlaggedIgnoreCalParm = true;
                                    }
                                    if (error_wellFlaggedIgnoreCalParm)
                                    {
                                        entry_type = DataQCEntryType.ErrorAndCalParmsIgnored;
                                    }
                                    else
                                    {
                                        entry_type = DataQCEntryType.Error;
                                    }
                                }
                                else if (SelectedWellIndex >= 0 && entry_type == DataQCEntryType.WarningAndError)
                                {
                                    // A WarningAndError entry changes only when its well is
                                    // flagged; otherwise it keeps WarningAndError.
                                    if (this.Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(AssayHelper.GetWellText(this.Assay, SelectedWellIndex)))
                                    {
                                        error_wellFlaggedIgnoreCalParm = true;
                                    }
                                    if (error_wellFlaggedIgnoreCalParm)
                                    {
                                        entry_type = DataQCEntryType.ErrorAndWarningCalParmsIgnored;
                                    }
                                }



                                // The row keeps the type, the subtest's error text and the ignore
                                // flag, and is filled below with the matching messages.
                                DataQCSubErrorAndWarningViewModel subErrorAndWarningViewModel = new DataQCSubErrorAndWarningViewModel(entry_type, errorInfo,
                                                                        error_wellFlaggedIgnoreCalParm);

                                // Messages come from selected entries with the same TestName that
                                // hold results under SubTestName for this result key. Each message
                                // becomes a sub-info row with the same ignore flag.
                                foreach (IDataQCErrorAndWarningViewModel errorAndWarning in SelectedErrorList)
                                {
                                    if (errorAndWarning.TestName == TestName && errorAndWarning.SubTestErrorResults.ContainsKey(SubTestName))
                                    {
                                        foreach (var resultMessages in errorAndWarning.SubTestErrorResults[SubTestName])
                                        {
                                            if (resultMessages.Key == subtestkey)
                                            {
                                                foreach (var errorInfoString in resultMessages.Value)
                                                {

                                                    subErrorAndWarningViewModel.SubTestErrorInfoList.Add(new DataQCSubErrorInfoViewModel(errorInfoString,
                                                                                                    error_wellFlaggedIgnoreCalParm));
                                                }
                                            }
                                        }
                                    }
                                }
                                // A row with no messages is dropped, so a key that has error text
                                // but no results for the selection shows nothing.
                                if (subErrorAndWarningViewModel.SubTestErrorInfoList.Count > 0)
                                {
                                    SelectedSubErrorList.Add(subErrorAndWarningViewModel);
                                }

                                // This break leaves only the switch, not the loop over result
                                // keys, so the warning block below still runs.
                                break;
                            #endregion

                            default:
                                break;
                        }

                        #region Warning Text
                        // For Mixed this adds a warning row after the error row for the same key,
                        // giving up to two rows per key.
                        if (type == DataQCEntryType.Warning || type == DataQCEntryType.Mixed)
                        {
                            errorInfo = ((DataQCTestBaseClass)testInterface).SubTestsInfoList[SubTestName].SubTestsWarningText[subtestkey];

                            bool warning_wellFlaggedIgnoreCalParm = false;
                            DataQCEntryType warning_type = DataQCEntryType.Warning;
                            // Unlike the error path, warnings have no temperature case; the ignore
                            // flag is checked by well text only when a well is selected.
                            if (SelectedWellIndex >= 0)
                            {
                                if (this.Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(AssayHelper.GetWellText(this.Assay, SelectedWellIndex)))
                                {
                                    warning_wellFlaggedIgnoreCalParm = true;
                                }
                                if (warning_wellFlaggedIgnoreCalParm)
                                {
                                    warning_type = DataQCEntryType.WarningAndCalParmsIgnored;
                                }
                            }

                            DataQCSubErrorAndWarningViewModel subErrorAndWarningViewModel_warning = new DataQCSubErrorAndWarningViewModel(warning_type, errorInfo,
                                                                    warning_wellFlaggedIgnoreCalParm);

                            foreach (IDataQCErrorAndWarningViewModel errorAndWarning in SelectedErrorList)
                            {
                                if (errorAndWarning.TestName == TestName && errorAndWarning.SubTestWarningResults.ContainsKey(SubTestName))
                                {
                                    foreach (var resultMessages in errorAndWarning.SubTestWarningResults[SubTestName])
                                    {
                                        if (resultMessages.Key == subtestkey)
                                        {
                                            foreach (var warningInfoString in resultMessages.Value)
                                            {

                                                subErrorAndWarningViewModel_warning.SubTestErrorInfoList.Add(new DataQCSubErrorInfoViewModel(warningInfoString,
                                                                                                warning_wellFlaggedIgnoreCalParm));
                                            }
                                        }
                                    }
                                }
                            }
                            if (subErrorAndWarningViewModel_warning.SubTestErrorInfoList.Count > 0)
                            {
                                SelectedSubErrorList.Add(subErrorAndWarningViewModel_warning);
                            }
                        }
                        #endregion
                    }
                    // Raised once after all result keys are processed, not once per row.
                    RaisePropertyChanged(() => SelectedSubErrorList);
                    // The worst analyte is asked of the test with the error view's well, the
                    // subtest title and this test's results from _testResults keyed by test name.
                    string selectedAnalyteNames = ((DataQCTestBaseClass)testInterface).GetWorstAnalyte(_currentErrorView.WellIndex, SubErrorTitle,
                                                    _testResults[testInterface.TestName]);

                    // The group and analyte are updated only when the error view refers to a well;
                    // its WellIndex is used as an index into DataQCWells to get the channel.
                    if (_currentErrorView.WellIndex >= 0)
                    {
                        // also find the group associated with wellindex
                        WellGroup group = AssayHelper.GetGroupForWell(this.Assay, DataQCWells[_currentErrorView.WellIndex].Channel);
                        if (group != null) _displayedGroup = group.GroupName;
                        // The backing field is set and the change raised directly; if no data mode
                        // has the returned name, the selected analyte stays unchanged.
                        foreach (ICalculationDataType analyte in AvailableDataModes)
                        {
                            if (analyte.Name == selectedAnalyteNames)
                            {
                                _selectedAnalyte = analyte;
                                RaisePropertyChanged(() => SelectedAnalyte);
                                break;
                            }
                        }
                        if (group != null) _displayedGroup = group.GroupName;
                    }

                    // Runs after the group and analyte have been updated, so the refresh sees the
                    // new values.
                    Refresh();
                    // Stops after the first test whose id matches, so the lists are built for one
                    // test only.
                    break;
                }
            }
        }
    }
}
