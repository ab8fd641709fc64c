/*
 * A Data Quality property pane (exported through MEF as a non-shared analysis pane) that reruns a
 * configured set of data quality tests over the current assay, keeps their results, and drives the
 * review grid, graph and export. The host first passes the assay through SetAssay, which only
 * records state. It then passes the calculators through SetCalculators, which runs the tests.
 * After that, changing UseNormalization, UsepHInQC or UseO2InQC reruns every test through DoQC.
 * Each run configures the three calculators, hands them to each test in TestsList, runs the tests
 * for the chosen analytes and then rebuilds the results. CleanUp releases the wells, the chart
 * data and the stored test results, and Dispose calls it before the base class dispose.
 */
namespace Xfe.View.PropertyPanes.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Data;
    using System.Collections.ObjectModel;
    using System.ComponentModel.Composition;
    using Microsoft.Practices.Prism;
    using Microsoft.Practices.Prism.Commands;
    using CommonServiceLocator;
    using MIRONO.Client.Domain;
    using Xfe.View.Base.ViewModel;
    using MIRONO.Infrastructure.Model;
    using MIRONO.Infrastructure.Diagnostics;
    using System.Threading;
    using DataQCTestBase;
    using Microsoft.Win32;
    using MIRONO.Client.Domain.Assay;
    using MIRONO.Client.Domain.Assay.Data;
    using MIRONO.Infrastructure.Commands;
    using MIRONO.Presentation.Controls.LineChart;
    using MIRONO.Infrastructure.Events;
    using MIRONO.Infrastructure.Helpers;
    using MIRONO.Infrastructure.Interfaces;
    using MIRONO.Infrastructure.Interfaces.Assay;
    using MIRONO.Infrastructure.Interfaces.Services;

    [Export(typeof(IAnalysisPropertyPane))]
    [Export(typeof(DataQCOptionsViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("4")]
    public partial class DataQCOptionsViewModel : AssayBaseViewModel, IAnalysisPropertyPane, IDataQCOptionsViewModel, IDataQCPlateGrid

    {
        #region Private Members

        /// <summary>
        /// Fixed identifiers, one for each test kind named by its field; they are kept as given and
        /// are not derived from anything in this class.
        /// </summary>
        private System.Guid TemperatureTestId = new System.Guid("{1B7D9469-2A80-4317-BC4C-7D2C922AB18B}");
        private System.Guid BackgroundTestId = new System.Guid("{E60044C4-744F-495E-97E9-5FFE4F1102FC}");
        private System.Guid LevelTestId = new System.Guid("{A1250217-354A-42D9-B32E-E9E3EDA79DB7}");
        private System.Guid RateTestId = new System.Guid("{DF9063CF-25B0-490C-AD51-527945E0F7E2}");
        private System.Guid OCRTestId = new System.Guid("{E1582502-897C-41FC-B062-B8AF61CB8F54}");
        private System.Guid CalibrationTestId = new System.Guid("{FB0CDADB-5BB0-45D0-97BD-A96E597CE390}");
        private System.Guid InjectionTestId = new System.Guid("{A1ABD925-A4CE-4B1C-8D1F-79CF032457A3}");
        private System.Guid NormalizationTestId = new System.Guid("{94201784-9F3A-4385-9F58-9C7B61B9C07F}");
        private System.Guid QCAssayTestId = new System.Guid("{B751D5E7-ECE6-421A-B969-A866B01F7463}");


        /// <summary>
        /// Error and warning view models for the whole plate, plus the subsets for the current
        /// selection; CleanUp disposes the full plate list.
        /// </summary>
        private ObservableCollection<IDataQCErrorAndWarningViewModel> _dataQCErrorsAndWarningsList;
        private ObservableCollection<IDataQCErrorAndWarningViewModel> _selectedErrorList;
        private ObservableCollection<IDataQCSubErrorAndWarningViewModel> _selectedSubErrorList;
        // these are used to display the legend for the injection. They should represent the properties for the injection well selected. 
        private int _numMeasurementsAdded;
        private int _numValidMeasurements;
        private string _previousDataQCNotes;
        private double _currentCellWidth;
        private DataQCErrorAndWarningViewModel _currentErrorView;
        private DataQCErrorAndWarningViewModel _previousErrorView;
        private int _selectedWellIndex;
        private bool _hasBackgroundFailures;
        private string _backgoundFailureText;
        private string _currentSubTestName;
        private string _currentTestName;
        private string _displayedGroup = "";
        private List<int> _InjectionFailureIndexes;
        private List<int> _InjectionLeakIndexes;
        private IDataQCCalculator _Calculator;
        private IDataQCCalculator _CalculatorNormalized;
        private IDataQCCalculator _CalculatorNOBckgrndCorr;
        /// <summary>
        /// Test results keyed by string and owned by this pane: CleanUp disposes each value before
        /// clearing the dictionary, so a result must not be shared with anything that outlives the
        /// pane.
        /// </summary>
        private Dictionary<string, IDataQCTestResult> _testResults;
        /// <summary>
        /// Snapshot of the keys of the assay's ignore-well flags taken in SetAssay, so the ignore
        /// state at load time can be compared with later changes.
        /// </summary>
        private List<string> _previousIgnoreList;

        private bool _isRate;
        IXFEServiceProxy _serviceProxy;
        private List<string> _wellNormalizationData;
        private List<IDataQCTestInterface> _testsList;
        /// <summary>
        /// These read-only chart collections are created once in the constructor and only ever
        /// cleared, so bindings to them keep the same instance for the life of the pane.
        /// </summary>
        private readonly ObservableCollection<IDisplayPeriod> _injections;
        private readonly ObservableCollection<IDisplayPeriod> _measurementPeriods;
        private readonly ObservableCollection<IHorizontalDisplayStrip> _horizontalStrips;
        private readonly ObservableCollection<IDataQCGridSelection> _QCGrids;
        private ICalculationDataType _selectedAnalyte;
        private string _flagCommandText;
        private string _flagToolTip;
        private string _unassignCommandText;
        private string _unassignToolTip;
        private string _ignoreCommandText;
        private string _ignoreToolTip;
        private string _ignoreAllCommandText;
        private string _ignoreAllToolTip;
        private bool _useNormalization;
        private bool _usepHInQC;
        private bool _useO2InQC;
        private bool _displayGroupAverage;
        private bool _displayGroup;
        private bool _normStatVisible;
        private bool _currentwellHasErrorsOnGraph;
        private bool _canDisplayGroup;
        private bool _displayTab;
        private bool _hasErrors;
        private string _currentGrid;
        private int _selectedTabIndex;
        private bool _runningTests;
        private bool _tempFailureSelected;
        private int _layoutRows;
        private string _waitMessage;
        private int _layoutColumns;
        private bool _temperatureError;
        private bool _displatTemperatureError;
        private bool _hasTemperatureError;
        private bool _allTestsPassed;
        private string _currentWellName;
        private string _currentGroupName;
        private string _currentWellCount;
        private string _currentGroupAverage;
        private string _currentGroupStdDev;
        private string _currentGroupMedian;
        private string _errorTitle;
        private string _errorGroupTitle;
        private string _errorTestTitle;
        private string _subErrorTitle;
        private bool _allowY1Selection;
        private KineticChartOptionsViewModelBase _optionsDialog;
        private SourceType _lineChartSource;
        private bool _displayInjectionLeakLegend;
        private bool _displayFailedInjectionLegend;
        private bool _displayMeasurementErrorLegend;
        private bool _displayMeasurementTickErrorLegend;
        private bool _displayTemperatureErrorLegend;
        private bool _displayWellGroupLegend;
        private bool _displayCalibrationErrorLegend;
        private bool _displayAverageWellGroupLegend;
        private INormalizationOptionsViewModel _normalizationData;
        private ICalculationDataType _selectedDataType;
        private string _axisTitle;
        private DataMode _selectedDataMode;
        private DisplayMode _selectectedDisplayMode;
        #endregion

        #region Protected Members

        #endregion
        #region ctors
        /// <summary>
        /// constructor
        /// </summary>
        public DataQCOptionsViewModel()
            : base()
        {
            // Defaults are set in a fixed order: flags first, then both analytes on, then
            // normalization, then commands, collections and data modes.
            Name = "Data Quality";
            Icon = "/XFE.Presentation.Styles;component/Images/Normalization.png";
            this.TemperatureError = false;
            this.HasErrors = false;
            this.DisplayTab = false;
            this.AllTestsPassed = true;
            this.RunningTests = false;
            _currentCellWidth = 30;
            _testsList = new List<IDataQCTestInterface>();
            _normalizationData = null;


            this.DataQCWells = new ObservableCollection<IDataQCWellViewModel>();
            this.TempFailureSelected = false;
            this.DisplayGroup = false;
            this.DisplayGroupAverage = false;

            // RunTests is false here, so no QC run happens during construction; both analytes
            // start enabled.
            SetUseAnalyte("O2", true, null, false);
            SetUseAnalyte("pH", true, null, false);
            // start with normalization selected
            if (NormalizationIsAvailable)
                UseNormalization = true;
            else
                UseNormalization = false;


            // -1 means no well is selected; DoQC and CleanUp reset the index to this value as
            // well.
            CanDisplayGroup = false;
            SelectedWellIndex = -1;
            FlagCommandText = "Flag Well";
            FlagButtonToolTip = "Adds a flag to the well. Flag will persist on Plate Map in all analysis views.";
            UnassignCommandText = "Unassign Well";
            UnassignButtonToolTip = "Grays out the selected well, unassigning it from the group and removing it from all analysis calculations.";
            IgnoreCommandText = "Ignore Warnings";
            IgnoreButtonToolTip = "Toggles the visibility of the warnings alerts to <Ignored> for selected well.";
            IgnoreAllCommandText = "Ignore All Warnings";
            IgnoreAllButtonToolTip = "Toggles the visibility of all warning alerts to <Ignored> for all wells on the plate.";
            // Each command pairs an execute handler with a can-execute check that the UI uses to
            // enable or disable its button.
            ToggleFlaggedStateCommand = new RelayCommand(ExecuteToggleFlagState, CanToggleFlagState);
            ToggleUnassignedStateCommand = new RelayCommand(ExecuteToggleUnassignState, CanToggleUnassignState);
            ExitDataQCCommand = new RelayCommand(ExecuteExitDataQC, CanExitDataQC);
            ToggleIgnoreStateCommand = new RelayCommand(ExecuteToggleIgnoreState, CanToggleIgnoreState);
            ToggleIgnoreAllStateCommand = new RelayCommand(ExecuteToggleIgnoreAllState, CanToggleIgnoreAllState);
            SendToSummaryCommand = new RelayCommand(ExecuteSendToSummary, CanSendToSummary);

            _dataQCErrorsAndWarningsList = new ObservableCollection<IDataQCErrorAndWarningViewModel>();
            _selectedErrorList = new ObservableCollection<IDataQCErrorAndWarningViewModel>();
            _selectedSubErrorList = new ObservableCollection<IDataQCSubErrorAndWarningViewModel>();

            _injections = new ObservableCollection<IDisplayPeriod>();
            _measurementPeriods = new ObservableCollection<IDisplayPeriod>();
            _horizontalStrips = new ObservableCollection<IHorizontalDisplayStrip>();
            this.LineChartSource = SourceType.Well;
            // The selected data mode starts on the advanced-normalization result type.
            this.SelectedDataMode = new DataMode() { CalculatedResultType = CalculatedResultType.AdvNorm };
            this.LineChartPrimarySeries = new ObservableCollection<MIRONO.Client.Domain.Controls.IChartGroup>();
            Y1ValueMarkers = new ObservableCollection<double>();
            _optionsDialog = new KineticChartOptionsViewModelBase();
            _optionsDialog.ViewType = typeof(MIRONO.Infrastructure.Interfaces.ChartOptions.IDataQCGraphOptionsWindow);

            this.AvailableDataModes = new ObservableCollection<ICalculationDataType>();

            _numValidMeasurements = 0;
            _numMeasurementsAdded = 0;
            _InjectionFailureIndexes = new List<int>();
            _InjectionLeakIndexes = new List<int>();
            _QCGrids = new ObservableCollection<IDataQCGridSelection>();
            // The grid list starts with a single grid, "Assay Wells", so index 0 always exists
            // right after construction.
            _QCGrids.Add(new DataQCGridSelectionViewModel());
            _QCGrids[0].TabName = "Assay Wells";
            // -1 marks that no tab has been selected yet.
            _selectedTabIndex = -1;
            _previousErrorView = null;
            _currentErrorView = null;
            this.HasTemperatureError = false;
            this.HasBackgroundFailures = false;
            _currentSubTestName = "";
            _currentTestName = "";
            _backgoundFailureText = "NOTE: First address any background well warnings before reviewing other wells. Data Quality warnings in background wells can cause false warnings in assay wells, unassigning problem background wells can eliminate false-warnings in your assay wells.";
            _testResults = new Dictionary<string, IDataQCTestResult>();
            _previousIgnoreList = new List<string>();

            DisplayTemperatureError = false;
            // Four calculation modes are offered in this order: CARU, Rate, AdvNorm,
            // StowMercerLevel. Each starts available and with no errors or warnings; runs can
            // update these flags later.
            AvailableDataModes.Add(new CalculationDataType()
            {
                CalculationType = CalculationType.CARU,
                IsAvailable = true,

                HasErrors = false,
                HasWarnings = false
            });

            AvailableDataModes.Add(new CalculationDataType()
            {
                CalculationType = CalculationType.Rate,
                IsAvailable = true,

                HasErrors = false,
                HasWarnings = false
            });
            AvailableDataModes.Add(new CalculationDataType()
            {
                CalculationType = CalculationType.AdvNorm,
                IsAvailable = true,

                HasErrors = false,
                HasWarnings = false
            });
            AvailableDataModes.Add(new CalculationDataType()
            {
                CalculationType = CalculationType.StowMercerLevel,
                IsAvailable = true,

                HasErrors = false,
                HasWarnings = false
            });
            _wellNormalizationData = new List<string>();
        }
        #endregion

        /// <summary>
        /// Dispose
        /// </summary>
        public override void Dispose()
        {
            // CleanUp runs before base.Dispose so this pane's collections are released first; any
            // exception is logged and handled and is not thrown again to the caller.
            try
            {
                CleanUp();
                base.Dispose();
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError("Dispose; Exception when trying to run Dispose " + ex.Message);
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Clean Up routine
        /// </summary>
        public void CleanUp()
        {
            try
            {
                // The selection is cleared before the wells are disposed, so nothing bound to the
                // selected well still points at a disposed well.
                SelectedWellIndex = -1;
                if (DataQCWells != null)
                {
                    CollectionHelper.DisposeCollection(DataQCWells);
                }
                DataQCWells = null;
                if (DataQCErrorsAndWarningsList != null)
                {
                    CollectionHelper.DisposeCollection(DataQCErrorsAndWarningsList);
                }

                // Injections can be null at Dispose time
                _injections?.Clear();
                _measurementPeriods?.Clear();
                _horizontalStrips?.Clear();

                // The chart series, markers and options dialog are disposed or cleared and then
                // set to null; the null-conditional calls keep a second CleanUp from throwing on
                // those members.
                CollectionHelper.DisposeCollection(this.LineChartPrimarySeries);
                this.LineChartPrimarySeries = null;

                Y1ValueMarkers?.Clear();
                Y1ValueMarkers = null;

                _optionsDialog?.Dispose();
                _optionsDialog = null;

                _previousIgnoreList.Clear();
                // Every stored test result is disposed before the dictionary is cleared, because
                // this pane owns them.
                foreach (KeyValuePair<string, IDataQCTestResult> keyValuePair in _testResults)
                {
                    keyValuePair.Value.Dispose();
                }
                _testResults.Clear();
            }
            catch (Exception ex)
            {
                // A failure in any step stops the remaining steps; it is written to the trace and
                // passed to the central exception handler.
                TraceHelper.WriteError("CleanUp; Exception when trying to run Dispose " + ex.Message);
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Service that provides access to WCF
        /// This should be an abstract -- but since MEF needs to recognize
        /// a concrete type to import, derived classes need to redefine/declare this property
        /// i.e. it is pure virtual
        /// </summary>
        [Import]
        protected IXFEServiceProxy ServiceProxy
        {
            // If MEF did not inject a proxy, the getter resolves one from the service locator on
            // first use and caches it in the field for later calls.
            get { return _serviceProxy ?? (_serviceProxy = CommonServiceLocator.ServiceLocator
                            .Current.GetInstance
                                <MIRONO.Infrastructure.Interfaces.Services.IXFEServiceProxy>()); }
            set { _serviceProxy = value; }
        }

        /// <summary>
        /// Sets the instrument status LED to amber while a modal dialog is open. It does nothing
        /// when there is no proxy or no instrument connection, so it is safe to call while offline.
        /// </summary>
        private void InstrumentStatusAmberLED_ON()
        {
            // If serviceProxy is null, Instrument is not online
            if (ServiceProxy == null) return;

            // it this app isn't connected to instrument, then don't do anything
            if (ServiceProxy.IsConnectedToInstrument == false) return;

            // use service proxy to display amber LED
            ServiceProxy.SetInstrumentStatusLEDToAmber(true);
        }
        /// <summary>
        /// Counterpart of InstrumentStatusAmberLED_ON, with the same offline guards; call it after
        /// the dialog closes to restore the LED.
        /// </summary>
        private void RestoresInstrumentStatusLED()
        {
            // If serviceProxy is null, Instrument is not online
            if (ServiceProxy == null) return;

            // it this app isn't connected to instrument, then don't do anything
            if (ServiceProxy.IsConnectedToInstrument == false) return;

            // use service proxy to restore the status LED
            ServiceProxy.RestoreInstrumentStatusLED(true);
        }

        #region Public Properties

        /// <summary>
        /// sets all of the calculators and then initializes the calculators with the current configuration
        /// </summary>
        /// <param name="testProvider"></param>
        /// <param name="Calculator"></param>
        /// <param name="CalculatorNormalized"></param>
        /// <param name="CalculatorNOBckgrndCorr"></param>
        public void SetCalculators(IDataQCTestServiceProviderInterface testProvider, IDataQCCalculator Calculator, IDataQCCalculator CalculatorNormalized, IDataQCCalculator CalculatorNOBckgrndCorr)
        {
            // All three calculators must be stored before the rerun below, because DoQC skips the
            // tests entirely while _Calculator is null.
            _Calculator = Calculator;
            _CalculatorNormalized = CalculatorNormalized;
            _CalculatorNOBckgrndCorr = CalculatorNOBckgrndCorr;

            DataQCTestServiceProvider = testProvider;
            // force an update to the calculators
            bool usenorm = this.UseNormalization;
            // Writing the same value back goes through the setter, which always calls DoQC, so the
            // new calculators are configured and every test is rerun.
            this.UseNormalization = usenorm;
        }


        /// <summary>
        /// Export the DataQC Results
        /// </summary>
        public async void ExportDataQC()
        {
            // Lets the user pick an .xlsx target and then writes the data quality report on a
            // background task. Being async void, the method returns to the caller at the first
            // await, and the caller cannot observe when the export finishes.
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.Filter = "Excel Files (*.xlsx)|*.xlsx|All files (*.*)|*.*";
            string initialpath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string assayName = "";
            string assayPath = "";
            assayName = Assay.Name;
            assayPath = Assay.FileName;
            // The dialog opens in the assay file's folder when that folder exists, and otherwise
            // in the user's documents folder. Any error while reading the path is ignored and the
            // documents folder is kept.
            if (string.IsNullOrEmpty(assayPath) == false)
            {
                try
                {
                    string directoryName = System.IO.Path.GetDirectoryName(assayPath);
                    if (System.IO.Directory.Exists(directoryName) == true)
                    {
                        initialpath = directoryName;
                    }
                }
                catch (Exception)
                {
                }
            }

            saveDialog.InitialDirectory = initialpath;
            // The default name is the assay name followed by "_DQR"; for an assay named "Run1" the
            // dialog suggests "Run1_DQR".
            saveDialog.FileName = assayName + "_DQR";
            saveDialog.OverwritePrompt = true;

            // The status LED is amber only while the modal dialog is open and is restored right
            // after it closes, whether the user saved or cancelled.
            InstrumentStatusAmberLED_ON();

            var result = saveDialog.ShowDialog();

            RestoresInstrumentStatusLED();

            // ShowDialog returns a nullable bool; only an explicit true starts the export, and a
            // cancelled or closed dialog leaves RunningTests unchanged.
            if (result == true)
            {
                RunningTests = true;
                WaitMessage = "Creating export...";
                // The export service is resolved from the service locator inside the task. It
                // receives the chosen file name, the assay, the current TestResults and the
                // current normalization setting.
                await Task.Run(() =>
                {
                    try
                    {
                        ServiceLocator.Current.GetInstance<IDataQCTestServiceProviderInterface>().ExportDataQC(saveDialog.FileName, Assay, TestResults, UseNormalization);
                    }
                    catch (Exception ex)
                    {
                        // Export failures are reported to the user as a warning dialog instead of
                        // being thrown, so the task always completes normally.
                        base.DialogService.ShowWarning("Export Error", ex.Message, "Ok");
                    }

                }).ContinueWith((task) =>
                {
                    // The continuation clears the busy flag after the export task ends, whether
                    // the export succeeded or its error was shown.
                    RunningTests = false;

                });
            }
        }

        #region IAnalysisPropertyPane
        /// <summary>
        /// Applychanges will be called when ever the user switches to another tab or closes current tab
        /// 
        /// </summary>
        /// <returns></returns>
        public bool ApplyChanges()
        {
            // Always accepts: this pane has no pending edits to validate or commit when the user
            // leaves the tab.
            return true;
        }

        /// <summary>
        /// CancelChanges will only be called ("property changes are lost") when then use will be discarded, but not if you just close this tab.
        /// </summary>
        public void CancelChanges()
        {
        }

        /// <summary>
        /// Set the assay to be analysed
        /// </summary>
        /// <param name="xfeAssay"></param>
        void IAnalysisPropertyPane.SetAssay(IXfeAssay xfeAssay)
        {
            try
            {
                // Records the ignore flags and notes as they stand when the assay is loaded, so
                // later changes can be compared with them; empty notes are stored as an empty
                // string instead of null.
                _previousIgnoreList.Clear();

                Assay = xfeAssay as XfeAssay;
                foreach (string Key in Assay.AssayDataSet.DataQCIgnoreWellFlags.Keys)
                {
                    _previousIgnoreList.Add(Key);
                }

                if (Assay.DataQCNotes != null)
                {
                    _previousDataQCNotes = Assay.DataQCNotes;
                }
                else
                {
                    _previousDataQCNotes = string.Empty;

                }


                // The analyte choices come from the assay with RunTests false, so loading an assay
                // runs no tests by itself. If the assay turns off both analytes, the second call
                // forces O2 back on, because SetUseAnalyte never leaves both off.
                this.SetUseAnalyte("O2", Assay.DoO2QC, null, false);
                this.SetUseAnalyte("pH", Assay.DopHQC, null, false);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion
        #endregion

        #region Binding Properties

        /// <summary>
        /// set by Data Quality to display normalization difference in DataQCWellDetailView data grid, index is well coordinates
        /// </summary>
        public List<string> WellNormalizationData
        {
            get { return _wellNormalizationData; }
            set
            {
                _wellNormalizationData = value;
                this.RaisePropertyChanged(() => WellNormalizationData);
            }
        }

        /// <summary>
        /// Current assay being displayed
        /// </summary>
        public IXfeAssay CurrentAssay { get { return Assay; } }

        /// <summary>
        /// List of all test results for DataQC Data
        /// </summary>
        public Dictionary<string, IDataQCTestResult> TestResults { get { return _testResults; } }

        /// <summary>
        /// List of tests used to generate Data Quality - calculators for all tests have been set before assigning this property
        /// </summary>
        public List<IDataQCTestInterface> TestsList
        {
            get { return _testsList; }
            set
            {
                // The incoming items are copied into the existing list instead of replacing it, so
                // anything holding the list keeps a live reference. A null value makes AddRange
                // throw.
                _testsList.Clear();
                _testsList.AddRange(value);
            }
        }

        /// <summary>
        /// injection periods shown in the graph
        /// </summary>
        public ObservableCollection<IDisplayPeriod> Injections { get { return _injections; } }

        /// <summary>
        /// measurement periods shown in the graph
        /// </summary>
        public ObservableCollection<IDisplayPeriod> MeasurementPeriods { get { return _measurementPeriods; } }

        /// <summary>
        /// horizontal strips shown in the graph
        /// </summary>
        public ObservableCollection<IHorizontalDisplayStrip> HorizontalStrips { get { return _horizontalStrips; } }

        /// <summary>
        /// grids available for selection
        /// </summary>
        public ObservableCollection<IDataQCGridSelection> QCGrids { get { return _QCGrids; } }

        /// <summary>
        /// Logic Points to the active Data Quality Reviewer
        /// </summary>
        public IDataQCTestServiceProviderInterface DataQCTestServiceProvider { get; set; }

        /// <summary>
        /// List used to display the data analysis types available.
        /// </summary>
        public ObservableCollection<ICalculationDataType> AvailableDataModes { get; private set; }

        #endregion

        #region Binding Commands
        #endregion

        #region IDataQC Members

        /// <summary>
        /// currently selected analyte
        /// </summary>
        public ICalculationDataType SelectedAnalyte
        {
            get
            {
                return _selectedAnalyte;
            }
            set
            {
                // A null value or the same instance is ignored. A new instance raises the change,
                // but Refresh runs only when the analyte name differs; swapping one "pH" instance
                // for another "pH" instance does not refresh.
                if (_selectedAnalyte == value || value == null)
                    return;

                string selectedAnalyteName = "";
                if (_selectedAnalyte != null)
                    selectedAnalyteName = _selectedAnalyte.Name;

                _selectedAnalyte = value;
                this.RaisePropertyChanged(() => SelectedAnalyte);
                if (selectedAnalyteName != _selectedAnalyte.Name)
                {
                    // force refresh
                    Refresh();
                }
            }
        }


        /// <summary>
        /// returns the number of currently unassigned wells
        /// </summary>
        public int NumUnassignedWells
        {
            get
            {
                // Counted again on every read by walking DataQCWells; a well counts when
                // IsUnselected is true.
                int NumUnassigned = 0;
                foreach (IDataQCWellViewModel thisWell in this.DataQCWells)
                {
                    if (thisWell.IsUnselected)
                        NumUnassigned++;
                }
                return NumUnassigned;
            }
        }

        /// <summary>
        /// text to display in Flag button
        /// </summary>
        public string FlagCommandText
        {
            get
            {
                return _flagCommandText;
            }
            set
            {
                // Like the other button text and tooltip setters, this one skips both the
                // assignment and the change notification when the value is unchanged.
                if (_flagCommandText == value)
                    return;

                _flagCommandText = value;
                this.RaisePropertyChanged(() => FlagCommandText);
            }
        }

        /// <summary>
        /// tooltip for flag button
        /// </summary>
        public string FlagButtonToolTip
        {
            get
            {
                return _flagToolTip;
            }
            set
            {
                if (_flagToolTip == value)
                    return;

                _flagToolTip = value;
                this.RaisePropertyChanged(() => FlagButtonToolTip);
            }
        }

        /// <summary>
        /// text to display in Unassign button
        /// </summary>
        public string UnassignCommandText
        {
            get
            {
                return _unassignCommandText;
            }
            set
            {
                if (_unassignCommandText == value)
                    return;

                _unassignCommandText = value;
                this.RaisePropertyChanged(() => UnassignCommandText);
            }
        }

        /// <summary>
        /// tooltip for unassign button
        /// </summary>
        public string UnassignButtonToolTip
        {
            get
            {
                return _unassignToolTip;
            }
            set
            {
                if (_unassignToolTip == value)
                    return;

                _unassignToolTip = value;
                this.RaisePropertyChanged(() => UnassignButtonToolTip);
            }
        }

        /// <summary>
        /// text to display in Ignore button
        /// </summary>
        public string IgnoreCommandText
        {
            get
            {
                return _ignoreCommandText;
            }
            set
            {
                if (_ignoreCommandText == value)
                    return;

                _ignoreCommandText = value;
                this.RaisePropertyChanged(() => IgnoreCommandText);
            }
        }

        /// <summary>
        /// tooltip for selective ignore button
        /// </summary>
        public string IgnoreButtonToolTip
        {
            get
            {
                return _ignoreToolTip;
            }
            set
            {
                if (_ignoreToolTip == value)
                    return;

                _ignoreToolTip = value;
                this.RaisePropertyChanged(() => IgnoreButtonToolTip);
            }
        }

        /// <summary>
        /// text to display in ignore all button
        /// </summary>
        public string IgnoreAllCommandText
        {
            get
            {
                return _ignoreAllCommandText;
            }
            set
            {
                if (_ignoreAllCommandText == value)
                    return;

                _ignoreAllCommandText = value;
                this.RaisePropertyChanged(() => IgnoreAllCommandText);
            }
        }

        /// <summary>
        /// tooltip for ignore all button
        /// </summary>
        public string IgnoreAllButtonToolTip
        {
            get
            {
                return _ignoreAllToolTip;
            }
            set
            {
                if (_ignoreAllToolTip == value)
                    return;

                _ignoreAllToolTip = value;
                this.RaisePropertyChanged(() => IgnoreAllButtonToolTip);
            }
        }

        /// <summary>
        /// true when use normalization is selected - should be false when normalization is not available.
        /// </summary>
        public bool UseNormalization
        {
            get
            {
                return _useNormalization;
            }
            set
            {
                // Every write reruns the full QC, even when the value is unchanged; SetCalculators
                // relies on this. In the code shown, DoQC signals the event before returning, so
                // WaitOne does not block.
                ManualResetEvent mre = new ManualResetEvent(false);
                SetUseNormalization(value, mre);
                mre.WaitOne();
            }
        }

        /// <summary>
        /// sets normalization value
        /// </summary>
        /// <param name="useNormalization">normalization value to be set - boolean</param>
        /// <param name="mre">manual reset event</param>
        private void SetUseNormalization(bool useNormalization, ManualResetEvent mre)
        {
            // The field is set and announced before DoQC runs, because DoQC reads
            // _useNormalization and copies it into each test.
            _useNormalization = useNormalization;
            this.RaisePropertyChanged(() => UseNormalization);
            DoQC(mre);
        }

        /// <summary>
        /// true when pH should be used in the DataQC calculations. Can't be false when O2 is false as we have to use one or the other.
        /// </summary>
        public bool UsepHInQC
        {
            get
            {
                return _usepHInQC;
            }
            set
            {
                ManualResetEvent mre = new ManualResetEvent(false);
                SetUseAnalyte("pH", value, mre);
                mre.WaitOne();
            }
        }

        /// <summary>
        /// true when O2 should be used in the DataQC calculations. Can't be false when pH is false as we have to use one or the other.
        /// </summary>
        public bool UseO2InQC
        {
            get
            {
                return _useO2InQC;
            }
            set
            {
                ManualResetEvent mre = new ManualResetEvent(false);
                SetUseAnalyte("O2", value, mre);
                mre.WaitOne();
            }
        }

        /// <summary>
        /// set use analyte
        /// </summary>
        /// <param name="Analyte">analyte O2 or pH</param>
        /// <param name="useAnalyte">true or false</param>
        /// <param name="mre">manual reset event</param>
        /// <param name="RunTests">true for tests are to run or test are not to run</param>
        private void SetUseAnalyte(string Analyte, bool useAnalyte, ManualResetEvent mre, bool RunTests = true)
        {
            // Sets one analyte flag and keeps at least one analyte enabled. Unknown analyte names
            // change no flag, but DoQC still runs when RunTests is true.
            switch (Analyte)
            {
                case "O2":
                    _useO2InQC = useAnalyte;
                    this.RaisePropertyChanged(() => UseO2InQC);
                    // For example, with pH already off, turning O2 off sets pH back on, so the QC
                    // always has at least one analyte.
                    if (useAnalyte == false && UsepHInQC == false)
                    {
                        _usepHInQC = true;
                        this.RaisePropertyChanged(() => UsepHInQC);
                    }
                    break;

                case "pH":
                    _usepHInQC = useAnalyte;
                    this.RaisePropertyChanged(() => UsepHInQC);
                    if (useAnalyte == false && UseO2InQC == false)
                    {
                        _useO2InQC = true;
                        this.RaisePropertyChanged(() => UseO2InQC);
                    }
                    break;
            }
            // A null mre is allowed; DoQC only signals the event when one is passed in.
            if (RunTests)
                DoQC(mre);
        }
        /// <summary>
        /// Does the Quality Control
        /// </summary>
        /// <param name="mre"></param>
        private void DoQC(ManualResetEvent mre)
        {
            // RunningTests and the wait cursor mark the run as busy. The flag is cleared at the
            // end whether or not any tests ran.
            RunningTests = true;
            WaitCursor.Show();
            // The analyte list follows the two flags, so it holds "O2", "pH" or both;
            // SetUseAnalyte never leaves it empty once either flag has been set.
            List<string> analyteList = new List<string>();
            if (_useO2InQC)
                analyteList.Add("O2");
            if (_usepHInQC)
                analyteList.Add("pH");
            // Without calculators, which is the case during construction before SetCalculators, no
            // tests run and no results are rebuilt; the busy state is still set and cleared.
            if (_Calculator != null)
            {
                WaitMessage = "Running Data Quality....";
                (_Calculator as DataQCCalculator).ConfigureService(Assay, true);
                (_CalculatorNormalized as DataQCCalculator).ConfigureService(Assay, true);
                (_CalculatorNOBckgrndCorr as DataQCCalculator).ConfigureService(Assay, false);
                // Each test gets all three calculators and is reinitialized against the current
                // assay before DoTest. This order matters, because a test would otherwise run with
                // the calculators or normalization setting from the previous run.
                foreach (IDataQCTestInterface test in _testsList)
                {
                    test.Calculator = _Calculator;
                    test.CalculatorNorm = _CalculatorNormalized;
                    test.CalculatorNoCorr = _CalculatorNOBckgrndCorr;
                    (test as DataQCTestBase.DataQCTestBaseClass).InitializeTest(Assay, true, (test as DataQCTestBaseClass).ExportTest);
                    (test as DataQCTestBase.DataQCTestBaseClass).UseNormalization = _useNormalization;
                    (test as DataQCTestBase.DataQCTestBaseClass).DoTest(analyteList);
                }
                // The selection is cleared before the results are rebuilt, so no index from the
                // old results stays selected.
                SelectedWellIndex = -1;
                FillTestResults(false);
            }
            // HasGraphData is raised after every run so the graph rechecks whether it has data,
            // including after runs where no tests ran.
            this.RaisePropertyChanged(() => HasGraphData);
            RunningTests = false;
            // The event is signalled on every path through this method, which lets the property
            // setters that pass an event return.
            if (mre != null)
                mre.Set();
        }
        #endregion //IDataQC Members
        #region Normalization



        /// <summary>
        /// true if Normalization data/test is available, false if not
        /// </summary>
        public bool NormalizationIsAvailable
        {

            get
            {

                // Queried from the data quality service provider through the service locator on
                // every read; the value is not cached.
                return ServiceLocator.Current.GetInstance<IDataQCTestServiceProviderInterface>().NormalizationIsAvailable;
            }
        }

        #endregion
    }
}
