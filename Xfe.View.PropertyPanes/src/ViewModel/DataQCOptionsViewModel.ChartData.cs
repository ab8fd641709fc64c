/*
 * Builds the data-QC chart and its side panels for the error currently selected in the view.
 * Refresh finds the test whose id matches the selected error and takes one of three paths: it
 * shows normalization statistics as text, it stops early for calibration cases, or it fetches
 * per-well data points, rebuilds the analyte list with error and warning flags and passes the
 * points to UpdateWellData. UpdateWellData adds one series for each well in the group plus an
 * average series, then RefreshWellData fills them on the UI thread by matching each series Key to
 * a well index. GetWellColorForSerie and GetWellConfidenceForSerie add up error and warning counts
 * across every test for the selected analyte. The fields these methods share, mainly _testsList,
 * _currentErrorView, SelectedWellIndex, SelectedAnalyte and Settings, must be set before Refresh
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Practices.Prism;
using Xfe.View.Base;
using Xfe.View.Base.Events;
using Xfe.View.Base.ViewModel;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;
using MIRONO.Presentation.Controls;
using DataQCTestBase;

namespace Xfe.View.PropertyPanes.ViewModel
{
    public partial class DataQCOptionsViewModel: AssayBaseViewModel, IAnalysisPropertyPane, IDataQCOptionsViewModel, IDataQCPlateGrid
    {        
        /// <summary>
        /// Series collection the line chart reads. Refresh clears it and UpdateWellData appends to
        /// it, so it holds only the series of the latest refresh. Only this class can replace the
        /// collection itself.
        /// </summary>
        public ObservableCollection<IChartGroup> LineChartPrimarySeries { get; private set; }

        /// <summary>
        /// Stores the chosen data type and keeps the Y1 axis title in step with it. A value equal
        /// to the current one is ignored. Settings is read without a null check, so it must exist
        /// before a new value is assigned. A null value is stored and notified first, and then the
        /// CalculationType read throws.
        /// </summary>
        public ICalculationDataType SelectedDataType
        {
            get
            {
                return _selectedDataType;
            }
            set
            {
                if (_selectedDataType == value)
                {
                    return;
                }

                _selectedDataType = value;
                RaisePropertyChanged(() => SelectedDataType);

                // For Ocr and Ecar the title is taken from a fresh CalculationDataType, so it
                // matches that type's Description text. Any other type leaves AxisTitle as it was.
                if (SelectedDataType.CalculationType == CalculationType.Ocr)
                {
                    CalculationDataType dataFilter = new CalculationDataType() { CalculationType = CalculationType.Ocr };
                    AxisTitle = dataFilter.Description;
                }
                else if (SelectedDataType.CalculationType == CalculationType.Ecar)
                {
                    CalculationDataType dataFilter = new CalculationDataType() { CalculationType = CalculationType.Ecar };
                    AxisTitle = dataFilter.Description;
                }

                // This runs for every new type. For types other than Ocr and Ecar it writes the
                // previous AxisTitle to the chart again.
                Settings.Y1AxisTitle = AxisTitle;                
            }
        }

        /// <summary>
        /// Stores the chosen data mode. On a real change it enables the Y1 zero line only for
        /// Concentration results and then clears the Y1 modifications. When Settings is null, both
        /// steps are skipped.
        /// </summary>
        public DataMode SelectedDataMode
        {
            get
            {
                return _selectedDataMode;
            }
            set
            {
                if (_selectedDataMode == value)
                {
                    return;
                }

                _selectedDataMode = value;
                RaisePropertyChanged(() => SelectedDataMode);

                if (Settings != null)
                {
                    Settings.CanShowY1ZeroLine = SelectedDataMode.CalculatedResultType == CalculatedResultType.Concentration;
                }

                // Clear modifications
                if (Settings != null)
                {
                    // This runs after the zero-line flag is set, so the clear works on the
                    // settings for the new mode.
                    Settings.ExecuteClearY1(null);
                }        
            }
        }

        /// <summary>
        /// Unlike the other setters here, this one raises the change notification even when the
        /// value is unchanged.
        /// </summary>
        public string AxisTitle
        {
            get
            {
                return _axisTitle;
            }
            set
            {
                _axisTitle = value;
                RaisePropertyChanged(() => AxisTitle);
            }
        }
        
        /// <summary>
        /// Rebuilds the chart for the selected error. Series and value markers are cleared first,
        /// so every early return leaves an empty chart. The normalization path and the calibration
        /// path return before the axis, injection, range and legend updates at the end. All other
        /// paths, including a normalization test with no usable group, reach those updates using
        /// the last test whose id matched.
        /// </summary>
        public void Refresh()
        {
            WaitCursor.Show();
            
            LineChartPrimarySeries.Clear();
            Y1ValueMarkers.Clear();

            // With no error selected, or when every test passed, the method stops here. The chart
            // stays empty and the final axis and legend steps are skipped.
            if (_currentErrorView == null) return;
            if (AllTestsPassed) return;

            // Hidden by default. Only the normalization path below turns the statistics panel on.
            NormStatVisible = false;

            // Refresh the assay on the chart
            IDataQCTestInterface test = null;

            // The loop does not break on a match, but most matching paths return, so later tests
            // are visited only after a `continue`.
            foreach (IDataQCTestInterface testInstance in _testsList)
            {
                if (testInstance.TestId == _currentErrorView.TestGuid)
                {
                    test = testInstance;

                    // For the normalization test, the method lists each well in the selected
                    // well's group as "well text: value". The value is NormalizationValues[index]
                    // × NormalizationFactor, shown with two decimals. For example, a value of 1.5
                    // with factor 2 gives "3.00". It then fills the group average, standard
                    // deviation and median, and returns.
                    if (test.TestName == "Normalization Test")
                    {
                        WellNormalizationData.Clear();                        

                        // When no well is selected (-1) or the well belongs to no group, the loop
                        // moves on. The final chart steps then run with `test` still set to this
                        // normalization test.
                        WellGroup selectedGroup = SelectedWellIndex == -1 ? null : AssayHelper.GetGroupForWell(Assay, DataQCWells[SelectedWellIndex].Channel);
                        if (selectedGroup == null) 
                        {
                            continue;
                        }

                        List<Well> groupWells = AssayHelper.GetWellsForGroup(Assay, selectedGroup.Ordinal);
                        // An empty group returns with the statistics panel hidden and no chart
                        // updates.
                        if (groupWells.Count == 0)
                        {
                            return;
                        }

                        NormStatVisible = true;

                        CurrentWellName = DataQCWells[SelectedWellIndex].WellText;
                        CurrentWellGroup = selectedGroup.GroupName;

                        double result;
                        // SelectedWellIndex indexes NormalizationValues directly, so that array
                        // must follow the same well order as DataQCWells.
                        double normValue = _normalizationData.NormalizationValues[SelectedWellIndex] * _normalizationData.NormalizationFactor;
                        CurrentWellCount = normValue.ToString("F2");
                        List<double> currentsWellCount = new List<double>();
                        foreach (Well normWell in groupWells)
                        {
                            // Converts row and column to a plate index in row-major order. For
                            // example, row 1, column 2 on a 12-column plate gives 1 × 12 + 2 = 14.
                            // The code below uses this index for both NormalizationValues and
                            // DataQCWells.
                            int normWellIndex = normWell.RowIndex * Assay.Plate.ColumnCount + normWell.ColumnIndex;

                            currentsWellCount.Add(_normalizationData.NormalizationValues[normWellIndex] * _normalizationData.NormalizationFactor);

                            string line = DataQCWells[normWellIndex].WellText;
                            line += ": ";
                            normValue = _normalizationData.NormalizationValues[normWellIndex] * _normalizationData.NormalizationFactor;
                            line += normValue.ToString("F2");

                            WellNormalizationData.Add(line);
                        }

                        // All three statistics use the test's calculator cast to DataQCCalculator
                        // over the same list. The median comes back through the out parameter of
                        // GetDifferencesFromMedian.
                        normValue = (test.Calculator as DataQCCalculator).GetAverage(currentsWellCount);
                        CurrentGroupAverage = normValue.ToString("F2");
                        normValue = (test.Calculator as DataQCCalculator).GetStdDev(currentsWellCount);
                        CurrentGroupStdDev = normValue.ToString("F2");
                        (test.Calculator as DataQCCalculator).GetDifferencesFromMedian(currentsWellCount, out result);
                        CurrentGroupMedian = result.ToString("F2");

                        return;
                    }
                    else if (test.TestName == "Calibration Test" || (test.TestName == "Background Test" && SubErrorTitle == "Calibration"))
                    {
                        // Calibration errors, whether from the calibration test or from the
                        // background test's "Calibration" sub-error, return here and leave the
                        // chart empty.
                        return;
                    }

                    // Sets _isRate, which UpdateWellData copies into every series. With an analyte
                    // selected, only the names "OCR" and "ECAR" count as rate. With no analyte,
                    // the background and level tests are not rate and every other test is.
                    if (SelectedAnalyte != null)
                    {
                        if (SelectedAnalyte.Name != "OCR" && SelectedAnalyte.Name != "ECAR")
                        {
                            // Not a rate calculation
                            _isRate = false;
                        }
                        else
                        {
                            // Rate calculation
                            _isRate = true;
                        }
                    }
                    else
                    {
                        if (test.TestName == "Background Test" || test.TestName == "Level Test")
                        {
                            // Not a rate calculation
                            _isRate = false;
                        }
                        else
                        {
                            // Rate calculation
                            _isRate = true;
                        }
                    }

                    // The test is re-initialized when no assay is loaded, or when its assay file
                    // name differs from the current one. Only the file-name part is compared,
                    // ignoring case. The three calculators are assigned before InitializeTest is
                    // called.
                    if (Assay == null || string.Compare(Path.GetFileName(Assay.FileName), Path.GetFileName((test as DataQCTestBaseClass).Assay.FileName), true) != 0)
                    {
                        test.Calculator = _Calculator;
                        test.CalculatorNorm = _CalculatorNormalized;
                        test.CalculatorNoCorr = _CalculatorNOBckgrndCorr;
                        (test as DataQCTestBaseClass).InitializeTest(Assay, false, false);
                    }

                    // Update the data model
                    Dictionary<int, List<DataPoint>> dataPoints;

                    // For a temperature failure, data is requested for group 0 and well 0 with
                    // empty analyte and sub-error text. The series are built around well 0 and the
                    // axis gets a fixed temperature title. If the temperature error is ignored,
                    // every returned point is flagged Ignored.
                    if (TempFailureSelected)
                    {
                        dataPoints = (testInstance as DataQCTestBaseClass).GetDataFromTest(0, 0, "", "", _testResults[testInstance.TestName]);

                        UpdateWellData(LineChartPrimarySeries, dataPoints, 0);
                        Settings.Y1AxisTitle = "Temperature (°C)";
                        if (TemperatureErrorIgnored)
                        {
                            foreach (KeyValuePair<int, List<DataPoint>> wellPoints in dataPoints)
                            {
                                foreach (DataPoint datapoint in wellPoints.Value)
                                {
                                    datapoint.Ignored = true;                             
                                }                        
                            }                            
                        }
                    }
                    else
                    {
                        // Takes the group of the well whose Channel equals the error's WellIndex.
                        // When several wells match, the last one wins. When none match, it stays
                        // 0.
                        int currentGroupID = 0;

                        foreach (IDataQCWellViewModel well in DataQCWells)
                        {
                            if (well.Channel == _currentErrorView.WellIndex)
                            {
                                currentGroupID = well.GroupID;
                            }
                        }

                        // Nothing is charted in this branch unless both an analyte and a well are
                        // selected.
                        if (SelectedAnalyte != null && SelectedWellIndex != -1)
                        {
                            string analyte = SelectedAnalyte.Name;
                            IDataQCWellViewModel currentWell = DataQCWells[SelectedWellIndex];

                            dataPoints = (testInstance as DataQCTestBaseClass).GetDataFromTest(currentGroupID, SelectedWellIndex, analyte, SubErrorTitle, _testResults[testInstance.TestName]);

                            // When the selected well is ignored, every returned point is flagged,
                            // including the points of the other wells.
                            if (currentWell.IsIgnored)                                
                            {
                                foreach (KeyValuePair<int, List<DataPoint>> wellPoints in dataPoints)
                                {
                                    foreach (DataPoint datapoint in wellPoints.Value)
                                    {
                                        datapoint.Ignored = true;
                                    }                                    
                                }
                            }

                            // The name is read before the list is rebuilt, because SelectedAnalyte
                            // is then re-pointed at the new entry with that name.
                            string name = "";
                            if (SelectedAnalyte != null)
                            {
                                name = SelectedAnalyte.Name;
                            }

                            // Rebuilds four entries in a fixed order: O2, pH, OCR, ECAR. The
                            // switch below depends on this order. Each entry asks the test whether
                            // the selected well has errors or warnings for that analyte under the
                            // current sub-error.
                            AvailableDataModes.Clear();
                            AvailableDataModes.Add(new CalculationDataType()
                            {
                                CalculationType = CalculationType.Oxygen,
                                IsAvailable = true,
                                HasErrors = (testInstance as DataQCTestBaseClass).WellHasErrorsInTest(SelectedWellIndex, "O2", SubErrorTitle, _testResults[testInstance.TestName]),
                                HasWarnings = (testInstance as DataQCTestBaseClass).WellHasWarningsInTest(SelectedWellIndex, "O2", SubErrorTitle, _testResults[testInstance.TestName])
                            });
                            AvailableDataModes.Add(new CalculationDataType()
                            {
                                CalculationType = CalculationType.Acidity,
                                IsAvailable = true,
                                HasErrors = (testInstance as DataQCTestBaseClass).WellHasErrorsInTest(SelectedWellIndex, "pH", SubErrorTitle, _testResults[testInstance.TestName]),
                                HasWarnings = (testInstance as DataQCTestBaseClass).WellHasWarningsInTest(SelectedWellIndex, "pH", SubErrorTitle, _testResults[testInstance.TestName])
                            });
                            AvailableDataModes.Add(new CalculationDataType()
                            {
                                CalculationType = CalculationType.Ocr,
                                IsAvailable = true,
                                HasErrors = (testInstance as DataQCTestBaseClass).WellHasErrorsInTest(SelectedWellIndex, "OCR", SubErrorTitle, _testResults[testInstance.TestName]),
                                HasWarnings = (testInstance as DataQCTestBaseClass).WellHasWarningsInTest(SelectedWellIndex, "OCR", SubErrorTitle, _testResults[testInstance.TestName])
                            });
                            AvailableDataModes.Add(new CalculationDataType()
                            {
                                CalculationType = CalculationType.Ecar,
                                IsAvailable = true,
                                HasErrors = (testInstance as DataQCTestBaseClass).WellHasErrorsInTest(SelectedWellIndex, "ECAR", SubErrorTitle, _testResults[testInstance.TestName]),
                                HasWarnings = (testInstance as DataQCTestBaseClass).WellHasWarningsInTest(SelectedWellIndex, "ECAR", SubErrorTitle, _testResults[testInstance.TestName])
                            });
                            // Re-selects the new entry that matches the old name, so the selection
                            // is an item of the rebuilt list. Any other name leaves
                            // SelectedAnalyte pointing at the old object.
                            switch (name)
                            {
                                case "O2":
                                    SelectedAnalyte = AvailableDataModes[0];
                                    break;
                                case "pH":
                                    SelectedAnalyte = AvailableDataModes[1];
                                    break;
                                case "OCR":
                                    SelectedAnalyte = AvailableDataModes[2];
                                    break;
                                case "ECAR":
                                    SelectedAnalyte = AvailableDataModes[3];
                                    break;
                            }

                            // When the well has no group, an empty list is used, so the confidence
                            // overwrite below does nothing.
                            WellGroup selectedGroup = AssayHelper.GetGroupForWell(Assay, DataQCWells[SelectedWellIndex].Channel);
                            List<Well> groupWells = selectedGroup == null ? new List<Well>() : AssayHelper.GetWellsForGroup(Assay, selectedGroup.Ordinal);

                            // Flags the selected well as having errors when any of its points has
                            // a confidence other than exactly 1. This check runs before the
                            // overwrite below, so it sees the confidences the test returned.
                            var dataPointsOfTheSelectedWell = dataPoints.Where((KeyValuePair<int, List<DataPoint>> a) => { return a.Key == SelectedWellIndex; });
                            CurrentWellHasErrorsOnGraph = false;
                            foreach (KeyValuePair<int, List<DataPoint>> wellPoints in dataPointsOfTheSelectedWell)
                            {
                                if (wellPoints.Key == SelectedWellIndex)
                                {
                                    foreach (DataPoint datapoint in wellPoints.Value)
                                    {
                                        if (datapoint.DataConfidence != 1d)
                                        {
                                            CurrentWellHasErrorsOnGraph = true;
                                        }
                                    }
                                }
                            }

                            // Replaces the confidence of every point of each group well with that
                            // well's summary value from GetWellConfidenceForSerie (20, 30 or 40).
                            // Wells outside the group keep their original values.
                            foreach (Well normWell in groupWells)
                            {
                                int normWellIndex = normWell.RowIndex * Assay.Plate.ColumnCount + normWell.ColumnIndex;

                                double wellConfidence = GetWellConfidenceForSerie(normWellIndex);

                                foreach (KeyValuePair<int, List<DataPoint>> wellPoints in dataPoints)
                                {
                                    if (wellPoints.Key == normWellIndex)
                                    {
                                        foreach (DataPoint dataPoint in wellPoints.Value)
                                        {
                                            dataPoint.DataConfidence = wellConfidence;
                                        }
                                    }
                                }
                            }

                            // The series are centred on the error's WellIndex, not on
                            // SelectedWellIndex. With no data points, no series are added.
                            if (dataPoints.Count > 0)
                            {
                                UpdateWellData(LineChartPrimarySeries, dataPoints, _currentErrorView.WellIndex);
                            }

                            // With normalization on, the last character of the Description is
                            // dropped and "/unit)" is appended. For example, a description ending
                            // in "(u)" with unit "k" becomes "(u/k)". This assumes the Description
                            // ends with a closing parenthesis.
                            if (analyte == "OCR")
                            {
                                CalculationDataType dataFilter = new CalculationDataType() { CalculationType = CalculationType.Ocr };
                                string title = dataFilter.Description;
                                if (UseNormalization)
                                {
                                    title = dataFilter.Description.Substring(0, dataFilter.Description.Length - 1);
                                    title = title + "/" + (_CalculatorNormalized as DataQCCalculator).NormalizationUnit + ")";
                                }

                                Settings.Y1AxisTitle = title;
                            }
                            else if (analyte == "ECAR")
                            {
                                CalculationDataType dataFilter = new CalculationDataType() { CalculationType = CalculationType.Ecar };
                                string title = dataFilter.Description;
                                if (UseNormalization)
                                {
                                    title = dataFilter.Description.Substring(0, dataFilter.Description.Length - 1);
                                    title = title + "/" + (_CalculatorNormalized as DataQCCalculator).NormalizationUnit + ")";
                                }

                                Settings.Y1AxisTitle = title;
                            }
                            else if (analyte == "O2")
                            {
                                CalculationDataType dataFilter = new CalculationDataType() { CalculationType = CalculationType.Oxygen };
                                Settings.Y1AxisTitle = dataFilter.Description;
                            }
                            else if (analyte == "pH")
                            {
                                CalculationDataType dataFilter = new CalculationDataType() { CalculationType = CalculationType.Acidity };
                                Settings.Y1AxisTitle = dataFilter.Description;
                            }

                            // Adds a marker at 0. The collection's change is announced explicitly
                            // so bindings re-read it.
                            Y1ValueMarkers.Add(0);
                            RaisePropertyChanged(() => Y1ValueMarkers);
                        }
                    }
                }
            }

            // These shared final steps run for the temperature path, the analyte path and the
            // normalization `continue` case. They rely on `test` holding a matched test.
            UpdateY1Axis();
            UpdateXAxis();

            RaisePropertyChanged(() => LineChartPrimarySeries);
            RaisePropertyChanged(() => HasGraphData);

            // Finds the injection linked to the error for this test and sub-error, and then fills
            // the injection list.
            FindInjectionForError(test as DataQCTestBaseClass, SubErrorTitle);

            FillInjections();

            AddUpperAndLowerRangeArea(test, SubErrorTitle);

            // The legend is chosen last, because for some tests it depends on the SelectedAnalyte
            // that the loop above may have re-pointed.
            SetGraphLegend(test.TestName, SubErrorTitle);
        }

        /// <summary>
        /// Returns the current test's points, with confidences filled in from other tests. The
        /// parameters SelectedWellIndex and SubErrorTitle hide the properties of the same name, so
        /// the passed values are used. Level, temperature and background tests get their own data
        /// back unchanged. For every other test id outside the listed fixed ones, points of each
        /// shared well are matched by position. A confidence is copied in when it lies in [0, 1]
        /// and the current point's confidence is at least 1. For example, current 1.0 and other 0.4
        /// gives 0.4, while a current 0.6 is kept.
        /// </summary>
        private Dictionary<int, List<DataPoint>> GetCompleteDataFromTest(int GroupID, int SelectedWellIndex, string Analyte, string SubErrorTitle, IDataQCTestResult TestResults)
        {
            Dictionary<int, List<DataPoint>> resultDataPoint = null;

            foreach (IDataQCTestInterface testInstance in _testsList)
            {
                if (testInstance.TestId == _currentErrorView.TestGuid)
                {
                    resultDataPoint = (testInstance as DataQCTestBaseClass).GetDataFromTest(GroupID, SelectedWellIndex, Analyte, SubErrorTitle, TestResults);
                }
            }

            if (_currentErrorView.TestGuid == LevelTestId ||
                _currentErrorView.TestGuid == TemperatureTestId ||
                _currentErrorView.TestGuid == BackgroundTestId)
            {
                return resultDataPoint;
            }

            foreach (IDataQCTestInterface testInstance in _testsList)
            {
                if (testInstance.TestId != _currentErrorView.TestGuid &&
                    testInstance.TestId != BackgroundTestId &&
                    testInstance.TestId != TemperatureTestId &&                    
                    testInstance.TestId != NormalizationTestId &&
                    testInstance.TestId != QCAssayTestId &&
                    testInstance.TestId != LevelTestId)
                {
                    var completedPointsData = (testInstance as DataQCTestBaseClass).GetDataFromTest(GroupID, SelectedWellIndex, Analyte, SubErrorTitle, TestResults);
                    foreach (var itemOfCompletedPointsData in completedPointsData)
                    {
                        // Wells that only the other test has are skipped. For a shared well, the
                        // other test's list must not be longer than the current one, or the
                        // positional index runs past the end.
                        if (resultDataPoint.ContainsKey(itemOfCompletedPointsData.Key))
                        {
                            int itemIndex = 0;
                            foreach (var itemOfDataPoints in itemOfCompletedPointsData.Value)
                            {
                                if (itemOfDataPoints.DataConfidence >= 0d
                                    && itemOfDataPoints.DataConfidence <= 1d
                                    && resultDataPoint[itemOfCompletedPointsData.Key][itemIndex].DataConfidence >= 1d)
                                {
                                    resultDataPoint[itemOfCompletedPointsData.Key][itemIndex].DataConfidence = itemOfDataPoints.DataConfidence;
                                }

                                ++itemIndex;
                            }
                        }
                    }
                }
            }

            return resultDataPoint;
        }
        
        /// <summary>
        /// Resets all eight legend flags, then shows either the well-group legend or the average
        /// legend depending on DisplayGroup. Test-specific flags come next. For the injection,
        /// level, non-calibration background, rate and OCR tests, O2 and pH get the tick-error
        /// legend and OCR and ECAR get the measurement-error legend. A null analyte gets neither.
        /// Test names not listed keep only the group or average legend.
        /// </summary>
        private void SetGraphLegend(string testName, string SubTestName)
        {
            DisplayCalibrationErrorLegend = false;
            DisplayFailedInjectionLegend = false;
            DisplayInjectionLeakLegend = false;
            DisplayMeasurementErrorLegend = false;
            DisplayMeasurementTickErrorLegend = false;
            DisplayTemperatureErrorLegend = false;
            DisplayWellGroupLegend = false;
            DisplayAverageWellGroupLegend = false;

            if (DisplayGroup)
            {
                DisplayWellGroupLegend = true;
            }
            else
            {
                DisplayAverageWellGroupLegend = true;
            }

            // The temperature test hides the average legend even when DisplayGroup is false.
            if (testName == "Temperature Test")
            {
                DisplayTemperatureErrorLegend = true;
                DisplayAverageWellGroupLegend = false;
            }
            else if (testName == "Injection Test")
            {
                if (SelectedAnalyte?.CalculationType == CalculationType.Oxygen || SelectedAnalyte?.CalculationType == CalculationType.Acidity)
                {
                    DisplayMeasurementTickErrorLegend = true;
                }
                else if (SelectedAnalyte?.CalculationType == CalculationType.Ocr || SelectedAnalyte?.CalculationType == CalculationType.Ecar)
                {
                    DisplayMeasurementErrorLegend = true;
                }

                // Every injection error shows exactly one of the leak legend and the
                // failed-injection legend, chosen by the sub-test name.
                if (SubTestName == "Injection Problem")
                {
                    DisplayInjectionLeakLegend = true;
                }
                else
                {
                    DisplayFailedInjectionLegend = true;
                }
            }
            else if (testName == "Level Test" || (testName == "Background Test" && SubTestName != "Calibration"))
            {
                if (SelectedAnalyte?.CalculationType == CalculationType.Oxygen || SelectedAnalyte?.CalculationType == CalculationType.Acidity)
                {
                    DisplayMeasurementTickErrorLegend = true;
                }
                else if (SelectedAnalyte?.CalculationType == CalculationType.Ocr || SelectedAnalyte?.CalculationType == CalculationType.Ecar)
                {
                    DisplayMeasurementErrorLegend = true;
                }
            }
            else if (testName == "Calibration Test" || (testName == "Background Test" && SubTestName == "Calibration"))
            {
                DisplayCalibrationErrorLegend = true;
            }
            else if (testName == "Rate Test" || testName == "OCR Test")
            {                
                if (SelectedAnalyte?.CalculationType == CalculationType.Oxygen || SelectedAnalyte?.CalculationType == CalculationType.Acidity)
                {
                    DisplayMeasurementTickErrorLegend = true;
                }
                else if (SelectedAnalyte?.CalculationType == CalculationType.Ocr || SelectedAnalyte?.CalculationType == CalculationType.Ecar)
                {
                    DisplayMeasurementErrorLegend = true;
                }
            }
        }

        /// <summary>
        /// Appends one series for each well in the group of DataQCWells[currentWell], plus an
        /// average series with Key -1, and then fills them from dataPoints. currentWell is used
        /// both as a DataQCWells index and as a plate index, so the two orders must match. Series
        /// are appended, not replaced, so the caller clears the collection first. The current
        /// well's series shares one WellGroup, all other well series share a second, and the
        /// average series uses a third.
        /// </summary>
        protected void UpdateWellData(ObservableCollection<IChartGroup> groupData, Dictionary<int, List<DataPoint>> dataPoints, int currentWell)
        {
            // Add groups           
            byte[] groupColor = { Byte.Parse("47"), Byte.Parse("56"), Byte.Parse("255") };
            byte[] wellColor = { Byte.Parse("193"), Byte.Parse("198"), Byte.Parse("200") };

            List<Well> groupWells = AssayHelper.GetWellsForGroup(Assay, DataQCWells[currentWell].GroupID);

            WellGroup selectedGroup = new WellGroup();
            WellGroup otherGroup = new WellGroup();
            WellGroup averageGroup = new WellGroup();

            // An exception for one well is passed to the exception handler and the loop goes on,
            // so that well just has no series.
            foreach (Well well in groupWells)
            {
                try
                {
                    int wellIndex = well.RowIndex * Assay.Plate.ColumnCount + well.ColumnIndex;

                    string wellName = AssayHelper.GetWellText(Assay, wellIndex);

                    // The current well is always shown as the primary QC series in the fixed group
                    // colour and is never excluded.
                    if (wellIndex == currentWell)
                    {
                        WellGroupViewModel currentWellSeries = new WellGroupViewModel(Assay, selectedGroup, false)
                        {
                            FireGroupEvents = false,
                            Key = wellIndex,
                            Tag = wellName,
                            GroupName = "",
                            GroupColor = groupColor,
                            IsExcluded = false,
                            IsPrimaryQCChart = true,
                            IsSelected = false,
                            IsRate = _isRate
                        };
                        groupData.Add(currentWellSeries);
                    }
                    else
                    {
                        // Other wells are shown only when the group is displayed without its
                        // average. The average series below is shown only when both are displayed,
                        // so the two are never visible together.
                        bool excludeWell = true;
                        if (DisplayGroup && !DisplayGroupAverage)
                        {
                            excludeWell = false;
                        }

                        bool wellIsIgnored = false;
                        string wellTextOfIgnoredWell = AssayHelper.GetWellText(Assay, wellIndex);
                        // A well with no entry in the ignore flags counts as not ignored. The
                        // flags are keyed by well text, not by index.
                        if (Assay.AssayDataSet.DataQCIgnoreWellFlags.ContainsKey(wellTextOfIgnoredWell))
                        {
                            wellIsIgnored = Assay.AssayDataSet.DataQCIgnoreWellFlags[wellTextOfIgnoredWell];
                        }
                        WellGroupViewModel groupWellSeries = new WellGroupViewModel(Assay, otherGroup, false)
                        {
                            FireGroupEvents = false,
                            Key = wellIndex,
                            Tag = wellName,
                            GroupName = "",
                            GroupColor = GetWellColorForSerie(wellIndex, wellIsIgnored),
                            IsPrimarySeries = false,
                            IsExcluded = excludeWell,
                            IsPrimaryQCChart = false,
                            IsSelected = false,
                            IsRate = _isRate
                        };
                        groupData.Add(groupWellSeries);
                    }

                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
            }

            bool excludeAverage = true;
            if (DisplayGroup && DisplayGroupAverage)
            {
                excludeAverage = false;
            }

            // The average series is filled only if dataPoints contains key -1, because
            // RefreshWellData matches series by Key.
            WellGroupViewModel averageSeries = new WellGroupViewModel(Assay, averageGroup, false)
            {
                FireGroupEvents = false,
                Key = -1,
                Tag = "Avg",
                GroupName = "",
                GroupColor = wellColor,
                IsPrimarySeries = false,
                IsExcluded = excludeAverage,
                IsPrimaryQCChart = false,
                IsSelected = false,
                IsRate = _isRate
            };
            groupData.Add(averageSeries);

            RefreshWellData(groupData, dataPoints);
        }
        
        /// <summary>
        /// Picks a series colour from the well's error and warning counts for the selected analyte,
        /// added up over every test. O2 and OCR count as "O2", pH and ECAR count as "pH", and
        /// anything else uses an empty analyte. Priority is: no errors or warnings gives the
        /// default colour even when the well is ignored; otherwise an ignored well gets the ignore
        /// colour; then errors give the failure colour; warnings only give the error colour. For
        /// example, 0 errors and 2 warnings on a well that is not ignored gives the error colour.
        /// </summary>
        private byte[] GetWellColorForSerie(int wellIndex, bool isIgnored)
        {
            byte[] defaultColor = { Byte.Parse("193"), Byte.Parse("198"), Byte.Parse("200") };
            byte[] errorColor = { Byte.Parse("255"), Byte.Parse("227"), Byte.Parse("153") };
            byte[] failureColor = { Byte.Parse("254"), Byte.Parse("186"), Byte.Parse("175") };
            byte[] ignoreColor = { Byte.Parse("176"), Byte.Parse("229"), Byte.Parse("223") };

            int errorCount = 0;
            int warningCount = 0;

            try
            {
                string analyte = "";
                if (SelectedAnalyte != null)
                {
                    if (SelectedAnalyte.CalculationType == CalculationType.Oxygen || SelectedAnalyte.CalculationType == CalculationType.Ocr)
                    {
                        analyte = "O2";
                    }
                    else if (SelectedAnalyte.CalculationType == CalculationType.Acidity || SelectedAnalyte.CalculationType == CalculationType.Ecar)
                    {
                        analyte = "pH";
                    }
                }

                foreach (var test in _testsList)
                {
                    var result = (test as DataQCTestBaseClass).Results;

                    errorCount += result.GetWellNumErrors(wellIndex, analyte);
                    warningCount += result.GetWellNumWarnings(wellIndex, analyte);
                }
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError("GetWellColorForSerie; " + ex.Message);
            }

            if (errorCount == 0 && warningCount == 0)
            {
                return defaultColor;
            }

            if (isIgnored)
            {
                return ignoreColor;
            }

            if (errorCount > 0)
            {
                return failureColor;
            }

            return errorColor;
        }

        /// <summary>
        /// Uses the same counting and analyte mapping as GetWellColorForSerie, but returns a number
        /// that Refresh writes into every point of a group well. No errors or warnings gives 20,
        /// any error gives 30, and warnings only give 40. For example, 1 error and 3 warnings gives
        /// 30. If the counting throws, the counts so far are used.
        /// </summary>
        private Double GetWellConfidenceForSerie(int wellIndex)
        {
            int errorCount = 0;
            int warningCount = 0;

            try
            {
                string analyte = "";
                if (SelectedAnalyte != null)
                {
                    if (SelectedAnalyte.CalculationType == CalculationType.Oxygen || SelectedAnalyte.CalculationType == CalculationType.Ocr)
                    {
                        analyte = "O2";
                    }
                    else if (SelectedAnalyte.CalculationType == CalculationType.Acidity || SelectedAnalyte.CalculationType == CalculationType.Ecar)
                    {
                        analyte = "pH";
                    }
                }

                foreach (IDataQCTestInterface test in _testsList)
                {
                    IDataQCTestResult result = (test as DataQCTestBaseClass).Results;

                    errorCount += result.GetWellNumErrors(wellIndex, analyte);
                    warningCount += result.GetWellNumWarnings(wellIndex, analyte);
                }
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError("GetWellConfidenceForSerie; " + ex.Message);
            }

            if (errorCount == 0 && warningCount == 0)
            {
                return 20;
            }            

            if (errorCount > 0)
            {
                return 30;
            }

            return 40;
        }

        /// <summary>
        /// Copies each well's points into the series with the same Key. It replaces that series'
        /// Data, and keys with no matching series are skipped. When called off the UI thread, it
        /// posts itself to the UI thread and returns at once, so the caller continues before the
        /// data is applied.
        /// </summary>
        private void RefreshWellData(ObservableCollection<IChartGroup> wells, Dictionary<int, List<DataPoint>> dataPoints)
        {
            // we may be updating UI - need to call Dispatcher to access UI thread
            if (ViewModelBase.NeedInvoke)
            {
                ViewModelBase.BeginInvoke(new Action(() =>
                {
                    RefreshWellData(wells, dataPoints);
                }));
                return;
            }

            // The copy runs under LockObject, so it does not overlap other code that takes the
            // same lock.
            lock (LockObject)
            {
                foreach (int key in dataPoints.Keys)
                {
                    // Only the first series with a given Key is filled, so duplicate series for a
                    // key keep whatever data they had.
                    IChartGroup chartGrp = wells.FirstOrDefault(g => g.Key == key);
                    if (chartGrp != null)
                    {
                        chartGrp.Data.Clear();                     
                        chartGrp.Data.AddRange(dataPoints[key]);
                    }
                }                
            }
        }

        protected void LoadData(SourceType source, CalculationType dataType)
        {            
        }

    }
}
