/*
 * Backs a QC results page with three jobs: listing this instrument's data-QC result files, running
 * two data-QC tests on the file the user picks and showing their per-well results, and drawing
 * history bar charts of earlier QC runs. File entries arrive asynchronously from FileManager
 * through AddResultFile. Choosing one through SelectedTemplateFile opens the assay, and the
 * SelectedAssay setter calls RunQCAssayTest; OnTestStatusChange detects the end of that run, then
 * builds ResultsInterface and calls UpdateResults. History flows from the QC data service through
 * GetHistoryList and FillHistoryList into HistoryList, and FillBarChartData turns it into the OCR
 * and pH gain chart collections. The zoom commands and ScrollValue share _zoomFactor,
 * ScrollMaximum and ScrollValue, and each ScrollValue assignment publishes the visible chart
 * window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.QC;
using MIRONO.Infrastructure.Model;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.BarChart;
using DataQCTestBase;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;

namespace MIRONO.Modules.Preferences.ViewModel.Diagnostic
{
  /// <summary>
  /// Exported as a diagnostic part with a non-shared creation policy, so every import gets its own
  /// instance, with its own event subscriptions, file list and test state.
  /// </summary>
  [Export(typeof(IXfeDiagnosticPart))]
  [PartCreationPolicy(CreationPolicy.NonShared)]
  [ExportOrderMap("2")]
  public class QCAssayDiagnosticResultsViewModel : DiagnosticViewModelBase, IXfeDiagnosticPart
  {
    #region Constructor

    /// <summary>
    /// Order matters here. The data-type lists must exist before OCRHistoryDataType and
    /// pHGainHistoryDataType are set, and InitDataQC must run before any assay can be selected.
    /// HistoryTimePeriod is assigned last because its setter loads history, fills both charts and
    /// resets the zoom.
    /// </summary>
    public QCAssayDiagnosticResultsViewModel()
    {
      DisplayHelpCommand = new RelayCommand(ExecuteDisplayHelp, CanDisplayHelp);
      // Stored in a readonly field; EnableInstrumentQCCommand only exposes it.
      enableInstrumentQCCommand = new RelayCommand(EnableInstrumentQC, CanShowEnableInstrumentQC);
      ExportQCAssayCommand = new RelayCommand(ExecuteExportQCAssayCommand, CanExportQCAssayCommand);
      TestHistoryCommand = new RelayCommand(ExecuteTestHistoryCommand, CanTestHistoryCommand);
      CreateReportCommand = new RelayCommand(ExecuteCreateReportCommand, CanCreateReportCommand);
      
      SortByNameCommand = new RelayCommand(ExecuteSortByNameCommand);
      SortByDateCommand = new RelayCommand(ExecuteSortByDateCommand);
      SortByAuthorCommand = new RelayCommand(ExecuteSortByAuthorCommand);
      // CanZoomInCommand and CanZoomOutCommand disable these at the ends of the 1 to 16 zoom
      // range.
      ZoomInCommand = new RelayCommand(ExecuteZoomInCommand, CanZoomInCommand);
      ZoomOutCommand = new RelayCommand(ExecuteZoomOutCommand, CanZoomOutCommand);

      // Register to receive status changes from system
      EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChanged);
      // The handler checks the thread itself and re-posts to the dispatcher before touching the
      // file list.
      EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(OnClientAttentionRequestedEvent);
      // OnTestStatusChange uses these messages to decide when a started test run has finished.
      EventAggregator.GetEvent<DataQCTestStatusChanged>().Subscribe(OnTestStatusChange);

      _availableQCFiles = new ObservableCollection<QCResultFileItem>();
      _showHistory = false;
      HistoryButtonLabel = "Test History";

      _availableOCRHistoryDataTypes = new List<NBQCHistoryDataType>();
      _availableOCRHistoryDataTypes.Add(new NBQCHistoryDataType() {SourceType = NBQCSourceType.OCRAverage});
      _availableOCRHistoryDataTypes.Add(new NBQCHistoryDataType() { SourceType = NBQCSourceType.OCRCV });
      // The setter calls FillBarChartData(1), which touches only the OCR chart, so
      // pHGainHistoryDataType may still be null at this point. HistoryList is also still null, so
      // the fill returns early.
      OCRHistoryDataType = _availableOCRHistoryDataTypes[0];

      _availablepHGainHistoryDataTypes = new List<NBQCHistoryDataType>();
      _availablepHGainHistoryDataTypes.Add(new NBQCHistoryDataType() { SourceType = NBQCSourceType.PHGainCalculatedAverage });
      _availablepHGainHistoryDataTypes.Add(new NBQCHistoryDataType() { SourceType = NBQCSourceType.PHGainCalculatedCV });
      pHGainHistoryDataType = _availablepHGainHistoryDataTypes[0];

      // FillHistoryList switches on these five periods; the first one, All, becomes the initial
      // selection at the end of the constructor.
      _availableHistoryTimePeriods = new List<NBQCHistoryTimePeriod>();
      _availableHistoryTimePeriods.Add(new NBQCHistoryTimePeriod() { SourceType = NBQCTimePeriod.All });
      _availableHistoryTimePeriods.Add(new NBQCHistoryTimePeriod() { SourceType = NBQCTimePeriod.Last10 });
      _availableHistoryTimePeriods.Add(new NBQCHistoryTimePeriod() { SourceType = NBQCTimePeriod.Last90Days });
      _availableHistoryTimePeriods.Add(new NBQCHistoryTimePeriod() { SourceType = NBQCTimePeriod.Last1Year });
      _availableHistoryTimePeriods.Add(new NBQCHistoryTimePeriod() { SourceType = NBQCTimePeriod.Current });
      
      OCRBarChartData = new ObservableCollection<INBQCHistoryBarChartData>();
      pHGainBarChartData = new ObservableCollection<INBQCHistoryBarChartData>();

      Results = new ObservableCollection<NBQCResult>();
      ResultsLevel = new ObservableCollection<NBQCResult>();

      FileSelected = false;

      // FileManager is a property import, and such imports are set only after construction, so
      // here it is normally still null and nothing is loaded. OnSystemStatusChanged repeats this
      // call when the service first connects.
      UpdateResultFileList();

      OCRAxisTitle = "(pmol/min)";
      pHGainAxisTitle = "(cnts/min)";
      OCRChartTitle = "Difference of Averaged OCR Activity from Target";
      pHGainChartTitle = "Averaged pH Gain Calculated";

      InitDataQC();
      _selectedAssay = null;
      // Assigned through the property, not the field, so history for the All period is loaded and
      // both charts are filled right away.
      HistoryTimePeriod = _availableHistoryTimePeriods[0];
      // Both error-bar flags start on to match the Average data types chosen above;
      // FillBarChartData later sets them from the selected type.
      OCRShowErrors = true;
      pHGainShowErrors = true;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Composition sets this import. If it has not been set, the getter resolves the service from
    /// the service locator and caches it in the field.
    /// </summary>
    [Import]
    protected IReportService ReportService
    {
      get { return _reportService ?? (_reportService = ServiceLocator.Current.GetInstance<IReportService>()); }
      set { _reportService = value; }
    }

    public override void OnImportsSatisfied()
    {
      base.OnImportsSatisfied();
    }

    /// <summary>
    /// Base disposal runs first; then the chart collections are cleared and released and the file
    /// list emptied. Any exception during teardown is caught and dropped, so it does not escape
    /// Dispose.
    /// </summary>
    public override void Dispose()
    {
      try
      {
        base.Dispose();

        OCRBarChartData?.Clear();
        OCRBarChartData = null;

        pHGainBarChartData?.Clear();
        pHGainBarChartData = null;

        _availableQCFiles.Clear();
      }
      catch (Exception)
      {
      }
    }

    public ObservableCollection<QCResultFileItem> TemplateFileItems { get { return _availableQCFiles; } }

    /// <summary>
    /// Built on every read as a new sorted copy of TemplateFileItems. It raises no change notice of
    /// its own, so the sort commands raise one after changing SortMode. A mode not listed,
    /// including None, sorts by name descending.
    /// </summary>
    public List<QCResultFileItem> OrderedTemplateFileItems
    {
      get
      {
        switch (_sortMode)
        {
          case ResultFilesSortMode.NameDescending:
            return TemplateFileItems.OrderByDescending(a => a.Name).ToList();
          case ResultFilesSortMode.NameAscending:
            return TemplateFileItems.OrderBy(a => a.Name).ToList();
          case ResultFilesSortMode.DateDescending:
            return TemplateFileItems.OrderByDescending(a => a.Date).ToList();
          case ResultFilesSortMode.DateAscending:
            return TemplateFileItems.OrderBy(a => a.Date).ToList();
          case ResultFilesSortMode.AuthorDescending:
            return TemplateFileItems.OrderByDescending(a => a.Author).ToList();
          case ResultFilesSortMode.AuthorAscending:
            return TemplateFileItems.OrderBy(a => a.Author).ToList();
          default:
            return TemplateFileItems.OrderByDescending(a => a.Name).ToList();
        }
      }
    }

    public bool ScrollBarVisible
    {
      get
      {
        return _scrollBarVisible;
      }
      set
      {
        _scrollBarVisible = value;
        RaisePropertyChanged(() => ScrollBarVisible);
      }
    }

    private int _zoomFactor = 1;

    /// <summary>
    /// Replacing the assay disposes the previous one first, so a caller must not keep using an
    /// assay it assigned earlier. A non-null value starts the QC test run at once; null only clears
    /// the reference.
    /// </summary>
    public XfeAssay SelectedAssay
    {
      get
      {
        return _selectedAssay;
      }
      set
      {
        if (_selectedAssay != null)
          _selectedAssay.Dispose();
        _selectedAssay = value;
        if (SelectedAssay != null)
        {
          RunQCAssayTest(_selectedAssay);
        }
      }
    }

    /// <summary>
    /// Returns early only when the new value is exactly the stored one, because no nonzero
    /// difference between doubles is smaller than double.Epsilon.
    /// </summary>
    public double OCRBarChartAxisScale
    {
      get { return _ocrbarChartAxisScale; }
      set
      {
        if (Math.Abs(_ocrbarChartAxisScale - value) < double.Epsilon) return;
        _ocrbarChartAxisScale = value;
        RaisePropertyChanged(() => OCRBarChartAxisScale);
      }
    }

    public string OCRAxisTitle
    {
      get { return _ocrAxisTitle; }
      set
      {
        _ocrAxisTitle = value;
        RaisePropertyChanged(() => OCRAxisTitle);
      }
    }

    public string pHGainAxisTitle
    {
      get { return _pHGainAxisTitle; }
      set
      {
        _pHGainAxisTitle = value;
        RaisePropertyChanged(() => pHGainAxisTitle);
      }
    }

    public double ScrollMaximum
    {
      get
      {
        return _scrollMaximum;
      }
      set
      {
        _scrollMaximum = value;
        RaisePropertyChanged(() => ScrollMaximum);
      }
    }

    /// <summary>
    /// Every assignment publishes the visible chart window as a fraction of a 1000-unit track:
    /// start is ScrollValue / 1000 and width is (1000 - ScrollMaximum) / 1000. For example,
    /// ScrollValue 375 with ScrollMaximum 500 gives a window starting at 0.375 with width 0.5. The
    /// message goes out even when the value has not changed.
    /// </summary>
    public double ScrollValue
    {
      get
      {
        return _scrollValue;
      }
      set
      {
        _scrollValue = value;
        RaisePropertyChanged(() => ScrollValue);
        var change = new NBQCChartChange();
        change.SenderName = "";
        change.Type = NBQCChartChangeType.Drag;

        // Reads ScrollMaximum as it stands now, so the zoom methods and ResetZoomFactor set
        // ScrollMaximum before assigning ScrollValue.
        var windowStart = ScrollValue / 1000.0;
        var windowWidth = (1000 - ScrollMaximum) / 1000.0;

        change.NewRect = new Rect(windowStart, 0, windowWidth, 1);
        change.Type = NBQCChartChangeType.Drag;

        EventAggregator.GetEvent<NBQCHistoryDragModeChange>().Publish(change);
      }
    }

    public string OCRChartTitle
    {
      get { return _ocrChartTitle; }
      set
      {
        _ocrChartTitle = value;
        RaisePropertyChanged(() => OCRChartTitle);
      }
    }

    public string pHGainChartTitle
    {
      get { return _pHGainChartTitle; }
      set
      {
        _pHGainChartTitle = value;
        RaisePropertyChanged(() => pHGainChartTitle);
      }
    }

    public double pHGainBarChartAxisScale
    {
      get { return _pHGainBarChartAxisScale; }
      set
      {
        if (Math.Abs(_pHGainBarChartAxisScale - value) < double.Epsilon) return;
        _pHGainBarChartAxisScale = value;
        RaisePropertyChanged(() => pHGainBarChartAxisScale);
      }
    }

    public bool OCRShowErrors
    {
      get { return _ocrShowErrors; }
      set
      {
        if (_ocrShowErrors == value) return;
        _ocrShowErrors = value;
        RaisePropertyChanged(() => OCRShowErrors);
      }
    }

    public bool pHGainShowErrors
    {
      get { return _pHGainShowErrors; }
      set
      {
        if (_pHGainShowErrors == value) return;
        _pHGainShowErrors = value;
        RaisePropertyChanged(() => pHGainShowErrors);
      }
    }

    /// <summary>
    /// Set by RunQCAssayTest: true when the assay does not offer the two expected tests, false
    /// otherwise.
    /// </summary>
    public bool InvalidQCFile
    {
      get { return _invalidQCFile; }
      set
      {
        _invalidQCFile = value;
        RaisePropertyChanged(() => InvalidQCFile);
      }
    }

    public List<NBQCHistoryTimePeriod> AvailableHistoryTimePeriods
    {
      get
      {
        return _availableHistoryTimePeriods;
      }
      set
      {
        if (_availableHistoryTimePeriods == value) return;
        _availableHistoryTimePeriods = value;

        RaisePropertyChanged(() => AvailableHistoryTimePeriods);
      }
    }

    /// <summary>
    /// Each assignment reloads HistoryList for the new period, refills both charts and resets zoom
    /// to factor 1, even when the same period is chosen again.
    /// </summary>
    public NBQCHistoryTimePeriod HistoryTimePeriod
    {
      get
      {
        return _historyTimePeriod;
      }
      set
      {
        _historyTimePeriod = value;
        this.GetHistoryList();
        this.FillBarChartData(0);
        this.ResetZoomFactor();
        RaisePropertyChanged(() => HistoryTimePeriod);
      }
    }
    public List<NBQCHistoryDataType> AvailableOCRHistoryDataTypes
    {
      get
      {
        return _availableOCRHistoryDataTypes;
      }
      set
      {
        if (_availableOCRHistoryDataTypes == value) return;
        _availableOCRHistoryDataTypes = value;

        RaisePropertyChanged(() => AvailableOCRHistoryDataTypes);
      }
    }

    public List<NBQCHistoryDataType> AvailablepHGainHistoryDataTypes
    {
      get
      {
        return _availablepHGainHistoryDataTypes;
      }
      set
      {
        if (_availablepHGainHistoryDataTypes == value) return;
        _availablepHGainHistoryDataTypes = value;

        RaisePropertyChanged(() => AvailablepHGainHistoryDataTypes);
      }
    }

    /// <summary>
    /// Raises no change notice; the charts see new history only through the collections that
    /// FillBarChartData builds from it.
    /// </summary>
    public List<IQCAssayTestResults> HistoryList
    {
      get
      {
        return _historyList;
      }
      set
      {
        _historyList = value;
      }
    }

    /// <summary>
    /// Rebuilds only the OCR chart from the history already loaded; history is not reloaded.
    /// </summary>
    public NBQCHistoryDataType OCRHistoryDataType
    {
      get
      {
        return _ocrHistoryDataType;
      }
      set
      {
        _ocrHistoryDataType = value;
        this.FillBarChartData(1);
        RaisePropertyChanged(() => OCRHistoryDataType);
      }
    }


    /// <summary>
    /// Rebuilds only the pH gain chart from the history already loaded; history is not reloaded.
    /// </summary>
    public NBQCHistoryDataType pHGainHistoryDataType
    {
      get
      {
        return _pHGainHistoryDataType;
      }
      set
      {
        _pHGainHistoryDataType = value;
        this.FillBarChartData(2);
        RaisePropertyChanged(() => pHGainHistoryDataType);
      }
    }
  

    /// <summary>
    /// Turning history on reloads it for the current period and rebuilds both charts. Turning it
    /// off only changes the flag and keeps the loaded data.
    /// </summary>
    public bool ShowHistory
    {
      get
      {
        return _showHistory;
      }
      set
      {
        _showHistory = value;
        if (value)
        {
          GetHistoryList();
          FillBarChartData();
        }
        RaisePropertyChanged(() => ShowHistory);
      }
    }

    /// <summary>
    /// OnTestStatusChange assigns this once all tests of a run have reported; UpdateResults and
    /// ExecuteCreateReportCommand read it.
    /// </summary>
    public INBDataQCTestResult ResultsInterface
    {
      get { return _resultsInterface; }
      set
      {
        _resultsInterface = value;
        RaisePropertyChanged(() => ResultsInterface);
      }
    }

    /// <summary>
    /// UpdateResults refills these same collection instances in place, so bindings stay attached to
    /// them.
    /// </summary>
    public ObservableCollection<NBQCResult> Results
    {
      get { return _nbqcResults; }
      set
      {
        _nbqcResults = value;
        RaisePropertyChanged(() => Results);
      }
    }

    public ObservableCollection<NBQCResult> ResultsLevel
    {
      get { return _nbqcResultsLevel; }
      set
      {
        _nbqcResultsLevel = value;
        RaisePropertyChanged(() => ResultsLevel);
      }
    }

    public bool IsSelectable
    {
      get { return _isSelectable; }
      set
      {
        if (_isSelectable != value)
        {
          _isSelectable = value;
          RaisePropertyChanged(() => IsSelectable);
        }
      }
    }

    /// <summary>
    /// Becomes true on the first file selection, and only the constructor sets it to false. The
    /// export and report commands are enabled by it.
    /// </summary>
    public bool FileSelected
    {
      get { return _fileSelected; }
      set
      {
        if (_fileSelected != value)
        {
          _fileSelected = value;
          RaisePropertyChanged(() => FileSelected);
        }
      }
    }
    #endregion

    #region Fields

    private readonly ObservableCollection<QCResultFileItem> _availableQCFiles;
    private IReportService _reportService;
    private bool _scrollBarVisible;
    private XfeAssay _selectedAssay;
    private double _ocrbarChartAxisScale;
    private string _ocrAxisTitle;
    private string _pHGainAxisTitle;
    private double _scrollMaximum;
    private double _scrollValue;
    private string _ocrChartTitle;
    private string _pHGainChartTitle;
    private double _pHGainBarChartAxisScale;
    private bool _ocrShowErrors;
    private bool _pHGainShowErrors;
    private bool _invalidQCFile;
    private List<NBQCHistoryTimePeriod> _availableHistoryTimePeriods;
    private NBQCHistoryTimePeriod _historyTimePeriod;
    private List<NBQCHistoryDataType> _availableOCRHistoryDataTypes;
    private List<NBQCHistoryDataType> _availablepHGainHistoryDataTypes;
    private List<IQCAssayTestResults> _historyList;
    private NBQCHistoryDataType _ocrHistoryDataType;
    private NBQCHistoryDataType _pHGainHistoryDataType;
    private bool _showHistory;
    private INBDataQCTestResult _resultsInterface;
    private ObservableCollection<NBQCResult> _nbqcResults;
    private ObservableCollection<NBQCResult> _nbqcResultsLevel;

    private bool _isSelectable;
    private bool _fileSelected;
    public bool IsSaved;
    #endregion

    #region Dataqc
    /// <summary>
    /// Each test run receives all three calculators. RunQCAssayTest configures the first two with
    /// true and the third with false.
    /// </summary>
    private DataQCCalculator QCCalculator;
    private DataQCCalculator QCCalculatorNormalized;
    private DataQCCalculator QCCalculatorNoBackgroundCorrection;
    /// <summary>
    /// BuildTestList fills this with only the tests whose ids match the two ids below. Its count is
    /// the number of completions OnTestStatusChange waits for.
    /// </summary>
    private List<IDataQCTestInterface> _dataQCTestsToRun;
    private bool _isRunningDataQCTests;
    /// <summary>
    /// Counts completion or abort messages for the current run; RunQCAssayTest resets it to 0
    /// before starting.
    /// </summary>
    private int _dataQCTestsReported;
    /// <summary>
    /// Fixed test ids; only available tests with one of these ids are run.
    /// </summary>
    private readonly Guid CalibrationTestId = new Guid("{FB0CDADB-5BB0-45D0-97BD-A96E597CE390}");
    private readonly Guid QCAssayTestId = new Guid("{B751D5E7-ECE6-421A-B969-A866B01F7463}");

    [Import]
    public IDataQCTestServiceProviderInterface DataQCTestServiceProvider { get; set; }

    /// <summary>
    /// Makes sure the file list and history load only on the first ServiceConnected status.
    /// </summary>
    private bool FirstUpdate = true;

    /// <summary>
    /// True from the start of RunQCAssayTest until the run is rejected, fails to start, or has all
    /// its tests reported.
    /// </summary>
    public bool IsRunningDataQCTests
    {
      get { return _isRunningDataQCTests; }
      set
      {
        _isRunningDataQCTests = value;
        RaisePropertyChanged(() => IsRunningDataQCTests);
      }
    }

    /// <summary>
    /// Rebuilds the run list from the tests the provider offers for this assay, keeping those whose
    /// id matches either fixed id. The list is cleared first, so tests from a previous assay never
    /// carry over. Tests are added in the order the provider returns them, and that order decides
    /// which entry OnTestStatusChange treats as the second.
    /// </summary>
    private void BuildTestList(XfeAssay Assay)
    {
      List<IDataQCTestInterface> AvailableTests = DataQCTestServiceProvider.GetAvailableTests(Assay);
      _dataQCTestsToRun.Clear();
      foreach (IDataQCTestInterface Test in AvailableTests)
      {
        if (Test.TestId == CalibrationTestId)
        {
          _dataQCTestsToRun.Add(Test);
        }

        if (Test.TestId == QCAssayTestId)
        {
          _dataQCTestsToRun.Add(Test);
        }
      }
    }

    /// <summary>
    /// Prepares and starts one QC run for the assay. The two main calculators get normalization
    /// factor 1.0, no normalization values, an empty unit and one shared, new, empty exclusion
    /// list. The run starts only when exactly two tests were found; otherwise InvalidQCFile is
    /// raised. If the provider refuses to start, a ribbon update is published and the running flag
    /// is cleared. On success the flag stays set until OnTestStatusChange has seen every test
    /// finish.
    /// </summary>
    private void RunQCAssayTest(XfeAssay Assay)
    {
      BuildTestList(Assay);

      // Set before the checks below so that both early returns can clear it again.
      IsRunningDataQCTests = true;
      // Zeroed before starting because OnTestStatusChange compares this counter with the run list
      // count.
      _dataQCTestsReported = 0;
      List<int> WellsToExclude = new List<int>();

      QCCalculator.WellsToExclude = WellsToExclude;
      QCCalculatorNormalized.WellsToExclude = WellsToExclude;
      QCCalculator.NormalizationFactor = 1.0;
      QCCalculator.NormalizationValues = null;
      QCCalculator.NormalizationUnit = "";
      DataQCTestServiceProvider.NormalizationIsAvailable = false;

      QCCalculatorNormalized.NormalizationFactor = 1.0;
      QCCalculatorNormalized.NormalizationValues = null;
      QCCalculatorNormalized.NormalizationUnit = "";

      // The third calculator gets false where the other two get true, and its normalization and
      // exclusions are left as they were.
      QCCalculator.ConfigureService(Assay, true);
      QCCalculatorNormalized.ConfigureService(Assay, true);
      QCCalculatorNoBackgroundCorrection.ConfigureService(Assay, false);

      bool KeepOwnership = false;

      // Anything other than both tests counts as a QC file that cannot be checked. The run stops
      // before any test starts, and IsRunningDataQCTests is cleared.
      if (_dataQCTestsToRun.Count != 2)
      {
        InvalidQCFile = true;
        IsRunningDataQCTests = false;
        return;
      }
      else
      {
        InvalidQCFile = false;
      }

      if (!DataQCTestServiceProvider.StartMultipleTest(Assay, QCCalculator, QCCalculatorNormalized, QCCalculatorNoBackgroundCorrection, _dataQCTestsToRun, KeepOwnership))
      {
        // The message carries only the file name, without directory, the same form
        // OnTestStatusChange compares against.
        var update = new MIRONO.Infrastructure.Events.DataQCUpdate(Path.GetFileName(Assay.FileName), false, false, false, "No Data Quality test available for this file");
        EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(update);
        IsRunningDataQCTests = false;
        return;
      }
    }

    /// <summary>
    /// Assigns the test provider from the service locator now, because property imports are not yet
    /// set during construction. It also creates the three calculators and the empty run list that
    /// RunQCAssayTest needs.
    /// </summary>
    private void InitDataQC()
    {
      DataQCTestServiceProvider = ServiceLocator.Current.GetInstance<IDataQCTestServiceProviderInterface>();

      QCCalculator = new DataQCCalculator();
      QCCalculatorNormalized = new DataQCCalculator();
      QCCalculatorNoBackgroundCorrection = new DataQCCalculator();

      _dataQCTestsToRun = new List<IDataQCTestInterface>();
    }

    /// <summary>
    /// Counts completion or abort messages for the selected assay while a run is active; file names
    /// are compared without directory and ignoring case. When the count reaches the run list size
    /// (2 after a valid start), the result is built from the second entry as BuildTestList added
    /// it, and UpdateResults shows it. An aborted test counts the same as a completed one. Messages
    /// arriving while no run is active are ignored.
    /// </summary>
    private void OnTestStatusChange(DataQCTestStatusChange testStatusChange)
    {
      if (SelectedAssay == null) return;
        //Обработчик получает сообщения о завершении каждого теста. Слать их надо только один раз для всего набора тестов
        if (String.Compare(Path.GetFileName(SelectedAssay.FileName), testStatusChange.TargetAssay, true) != 0) return;

      if (IsRunningDataQCTests)
      {
        if (testStatusChange.Status == DataQCTestStatusChangeEventType.AllTestsComplete || testStatusChange.Status == DataQCTestStatusChangeEventType.AllTestsAborted)
        {
          //это, чтобы определить окончание всех тестов
          _dataQCTestsReported++;
          IDataQCTestInterface qcAssayTest = _dataQCTestsToRun[1]; //QCAssayTest - последний в списке
          if (_dataQCTestsReported == _dataQCTestsToRun.Count)
          {
            IsRunningDataQCTests = false;
            ResultsInterface = new NBDataQCTestResult(qcAssayTest, SelectedAssay);
            UpdateResults();
          }
        }
      }
    }
    #endregion
    #region EnableInstrumentQCCommand

    public RelayCommand EnableInstrumentQCCommand { get { return enableInstrumentQCCommand; } }
    private readonly RelayCommand enableInstrumentQCCommand;

    private bool CanShowEnableInstrumentQC(Object arg)
    {
      return true;
    }
    /// <summary>
    /// Opens the password dialog with a fresh view model; this method does not look at the dialog's
    /// outcome.
    /// </summary>
    private void EnableInstrumentQC(object arg)
    {
      this.DialogService.LaunchDialog<IEnterPasswordView>(new EnterPasswordViewModel(), null);
    }
    #endregion

    #region ZoomInCommand

    public RelayCommand ZoomInCommand { get; private set; }

    /// <summary>
    /// Doubles the zoom factor and maps it to ScrollMaximum: 2 gives 250, 4 gives 500, 8 gives 750
    /// and 16 gives 900, so the window width becomes 0.75, 0.5, 0.25 and 0.1 of the track. The
    /// position then moves forward by half the new maximum, clamped to the maximum. Starting at
    /// factor 1 and position 0, two zoom-ins give positions 125 and then 375.
    /// </summary>
    protected virtual void ExecuteZoomInCommand(Object arg)
    {
      _zoomFactor = _zoomFactor * 2;
      switch (_zoomFactor)
      {
        case 1: ScrollMaximum = 0; ScrollBarVisible = false; break;
        case 2: ScrollMaximum = 250; ScrollBarVisible = true; break;
        case 4: ScrollMaximum = 500; ScrollBarVisible = true; break;
        case 8: ScrollMaximum = 750; ScrollBarVisible = true; break;
        case 16: ScrollMaximum = 900; ScrollBarVisible = true; break;
        default: break;
      }


      double scrollValue = ScrollValue;
      scrollValue += ScrollMaximum / 2.0;
      if (scrollValue > ScrollMaximum) scrollValue = ScrollMaximum;
      // Assigned through the property so the new window is published to the charts.
      ScrollValue = scrollValue;
    }

    /// <summary>
    /// Zoom stops at 16, the largest factor the switch maps.
    /// </summary>
    protected virtual bool CanZoomInCommand(Object arg)
    {
      if (_zoomFactor == 16) return false;
      return true;
    }

    /// <summary>
    /// Returns to factor 1, a full-width window at position 0, with the scroll bar hidden.
    /// ScrollMaximum is set before ScrollValue so the published window has width 1.
    /// </summary>
    protected void ResetZoomFactor()
    {
      _zoomFactor = 1;
      ScrollMaximum = 0;
      ScrollValue = 0;
      ScrollBarVisible = false;
    }
    #endregion

    #region ZoomOutCommand

    public RelayCommand ZoomOutCommand { get; private set; }

    /// <summary>
    /// Halves the zoom factor, maps it as zoom in does, then moves the position back by half the
    /// new maximum, clamped at 0. For example, factor 8 at position 750 becomes factor 4 with
    /// maximum 500 and position 500.
    /// </summary>
    protected virtual void ExecuteZoomOutCommand(Object arg)
    {
      _zoomFactor = _zoomFactor / 2;

      switch (_zoomFactor)
      {
        case 1: ScrollMaximum = 0; ScrollBarVisible = false; break;
        case 2: ScrollMaximum = 250; ScrollBarVisible = true; break;
        case 4: ScrollMaximum = 500; ScrollBarVisible = true; break;
        case 8: ScrollMaximum = 750; ScrollBarVisible = true; break;
        case 16: ScrollMaximum = 900; ScrollBarVisible = true; break;
        default: break;
      }

      double scrollValue = ScrollValue;
      scrollValue -= ScrollMaximum / 2.0;
      if (scrollValue < 0) scrollValue = 0;
      ScrollValue = scrollValue;
    }

    /// <summary>
    /// Disabled at factor 1, so integer halving through this command never reaches 0.
    /// </summary>
    protected virtual bool CanZoomOutCommand(Object arg)
    {
      if (_zoomFactor == 1) return false;
      return true;
    }

    #endregion

    #region DisplayHelpCommand

    /// <summary>
    ///   Exposes the DisplayHelpCommand object to the view.
    /// </summary>
    public RelayCommand DisplayHelpCommand { get; private set; }

    protected virtual void ExecuteDisplayHelp(Object arg)
    {
      // Publishes the help request with argument 0; this page does not open help itself.
      EventAggregator.GetEvent<DisplayHelpEvent>().Publish(0);
    }

    protected virtual bool CanDisplayHelp(Object arg)
    {
      return true;
    }
    #endregion

    #region CreateReport Command

    public RelayCommand CreateReportCommand { get; private set; }

    /// <summary>
    /// Needs both a selected file and a finished result. ResultsInterface is set only after every
    /// started test has reported, so until the first run completes it is null and an error box
    /// appears instead of a report. The report is created for the selected assay's instrument.
    /// </summary>
    protected virtual void ExecuteCreateReportCommand(Object arg)
    {
      if (FileSelected && _selectedTemplateFile != null)
      {
        var results = ResultsInterface;
        if (results != null)
        {
          _reportService.CreateNBQCPDFReport(results, SelectedAssay.Instrument);
        }
        else
        {
          MessageBox.Show("There was an error with this report please contact Agilent Support.", "Error");
        }
      }
    }

    protected virtual bool CanCreateReportCommand(Object arg)
    {
      return FileSelected;
    }

    #endregion

    #region Export

    [Import]
    private IXfeFileManager FileManager { get; set; }

    public RelayCommand ExportQCAssayCommand { get; private set; }

    protected virtual void ExecuteExportQCAssayCommand(Object arg)
    {
        // Saves the currently selected assay through the file manager.
        FileManager.Save(SelectedAssay); 
    }

    protected virtual bool CanExportQCAssayCommand(Object arg)
    {
      return FileSelected;
    }
    #endregion

    #region TestHistoryCommand

    /// <summary>
    /// Exposes the TestHistoryCommand to the View.
    /// </summary>
    public RelayCommand TestHistoryCommand { get; private set; }

    /// <summary>
    /// Execute the TestHistoryCommand.
    /// </summary>
    protected virtual void ExecuteTestHistoryCommand(Object arg)
    {
      // Toggles ShowHistory and relabels the button to match; the label reads Close while history
      // is shown.
      if (ShowHistory)
      {
        ShowHistory = false;
        HistoryButtonLabel = "Test History";
      }
      else
      {
        ShowHistory = true;
        HistoryButtonLabel = "Close";
      }
    }

    protected virtual bool CanTestHistoryCommand(Object arg)
    {
      return true;
    }
    #endregion

    public string HistoryButtonLabel
    {
      get { return _historyButtonLabel; }
      set
      {
        _historyButtonLabel = value;
        RaisePropertyChanged(() => HistoryButtonLabel);
      }
    }

    private string _historyButtonLabel;

    #region Commands

    /// <summary>
    /// ServiceRunning only refreshes the Icon, Enabled and Header bindings. The first
    /// ServiceConnected status loads the file list and the history; later connections do nothing
    /// here because FirstUpdate is cleared.
    /// </summary>
    private void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
    {
      if (systemStatusChange.Status == SystemStatusChangeEventType.ServiceRunning)
      {
        RaisePropertyChanged(() => Icon);
        RaisePropertyChanged(() => Enabled);
        RaisePropertyChanged(() => Header);
      }
      if (systemStatusChange.Status == SystemStatusChangeEventType.ServiceConnected && FirstUpdate)
      {
        UpdateResultFileList();
        GetHistoryList();
        FirstUpdate = false;
      }
    }

    /// <summary>
    /// Runs its work only on the UI thread; when called elsewhere it re-posts itself with Send
    /// priority and returns. A reanalysis or a changed quality threshold refreshes the file list,
    /// and that refresh only adds files that are not already listed.
    /// </summary>
    private void OnClientAttentionRequestedEvent(ClientAttentionRequestedEventArgs e)
    {
      if (e == null) return;
      if (ViewModelBase.NeedInvoke)
      {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
        {
          OnClientAttentionRequestedEvent(e);
        }));

        return;
      }
      var request = e.ClientAttentionRequest;
      //Обновить списиок QC
      if (request == ClientAttentionRequest.ReanalyzedOnInstrument || request == ClientAttentionRequest.QualityThresholdChanged)
      {
        UpdateResultFileList();
      }
    }

    public override bool HasHelp { get { return true; } }
    #endregion

    #region FileList

    /// <summary>
    /// Header, Header2 and HasSecondHeaderLine together give this part its two-line title.
    /// </summary>
    public string Header { get { return "QC"; } }

    public string Header2 { get { return "Results"; } }

    public bool HasSecondHeaderLine { get { return true; } }

    /// <summary>
    /// Shows the disabled icon while automation runs or the part is disabled; OnSystemStatusChanged
    /// raises its change notice when the service starts running.
    /// </summary>
    public string Icon
    {
      get
      {
        if (AutomationService.IsRunning || !Enabled)
          return "D_QC_Assay_Results_Icon_48px";
        else
          return "QC_Assay_Results_Icon_48px";
      }
    }

    /// <summary>
    /// Fixed empty values; assignments to these are ignored.
    /// </summary>
    public string YAxisTitle { get { return ""; } set { } }

    public string Title { get { return ""; } set { } }

    public ResultFilesSortMode SortMode
    {
      get { return _sortMode; }
      set
      {
        _sortMode = value;
        RaisePropertyChanged(() => SortMode);
      }
    }

    /// <summary>
    /// Resolved from the service locator on every access, not cached.
    /// </summary>
    private IQCDataService DataQCService
    {
      get
      {
        return ServiceLocator.Current.GetInstance<IQCDataService>();
      }
    }

    /// <summary>
    /// Starts at date descending, so the first date-sort click switches to ascending.
    /// </summary>
    private ResultFilesSortMode _sortMode = ResultFilesSortMode.DateDescending;

    /// <summary>
    /// Always Visible, regardless of ScrollBarVisible.
    /// </summary>
    public Visibility ScrollBarVisibility
    {
      get { return Visibility.Visible; }
    }


    /// <summary>
    /// Requests the recent analyses for the configured instrument serial with no count limit.
    /// Results arrive through the callback to AddResultFile, which handles running on another
    /// thread.
    /// </summary>
    public void UpdateResultFileList()
    {
      if (FileManager != null)
      {
        string instrumentSerialNumber = ConfigurationService.Get<string>(ConfigurationSetting.InstrumentSerial);
        FileManager.GetRecentAnalysis(instrumentSerialNumber, true, int.MaxValue, (files, e) => AddResultFile(files, e));
      }
    }

    /// <summary>
    /// Must run on the UI thread because it refills bound collections, so it re-posts itself when
    /// needed. The well count is rows times columns of the selected plate; for example, 8 by 12
    /// gives 96. It relies on ResultsInterface being the NBDataQCTestResult that OnTestStatusChange
    /// creates.
    /// </summary>
    public void UpdateResults()
    {
      if (ViewModelBase.NeedInvoke)
      {
        ViewModelBase.BeginInvoke(new Action(UpdateResults));
        return;
      }

      int wellCount = SelectedAssay.Plate.RowCount * SelectedAssay.Plate.ColumnCount;

      ((NBDataQCTestResult)ResultsInterface).FillResultsCollection(Results, ResultsLevel, wellCount);

      RaisePropertyChanged(() => Results);
      RaisePropertyChanged(() => ResultsLevel);
    }

    /// <summary>
    /// Selecting a file sets FileSelected, refreshes command states, opens the assay read-write and
    /// assigns it to SelectedAssay, which starts the QC run. Only then does the file manager close
    /// the opened file, so the run is started while the file is still open.
    /// </summary>
    public QCResultFileItem SelectedTemplateFile
    {
      get { return _selectedTemplateFile; }
      set
      {
        _selectedTemplateFile = value;
        FileSelected = true;
        this.UpdateCommands();

        var openedAssay = FileManager.Open(_selectedTemplateFile.FileName, FileAccess.ReadWrite);
        SelectedAssay = openedAssay as XfeAssay;
        FileManager.Close(openedAssay);
      }
    }

    // Single template file selected
    private QCResultFileItem _selectedTemplateFile;

    #endregion

    #region SortByNameCommand

    public RelayCommand SortByNameCommand { get; private set; }

    /// <summary>
    /// Name sort: None becomes ascending, and after that each click flips between ascending and
    /// descending. Any date or author mode switches to name descending.
    /// </summary>
    public void ExecuteSortByNameCommand(object arg)
    {
      if (this.SortMode == ResultFilesSortMode.None)
      {
        this.SortMode = ResultFilesSortMode.NameAscending;
      }
      else if (this.SortMode == ResultFilesSortMode.NameAscending)
      {
        this.SortMode = ResultFilesSortMode.NameDescending;
      }
      else if (this.SortMode == ResultFilesSortMode.NameDescending)
      {
        this.SortMode = ResultFilesSortMode.NameAscending;
      }
      else
      {
        this.SortMode = ResultFilesSortMode.NameDescending;
      }

      // OrderedTemplateFileItems is computed, so its change has to be announced by hand after each
      // sort change.
      RaisePropertyChanged(() => OrderedTemplateFileItems);
    }

    #endregion

    #region SortByDateCommand

    public RelayCommand SortByDateCommand { get; private set; }

    /// <summary>
    /// Flips between date descending and ascending; from any non-date mode it starts at descending.
    /// </summary>
    public void ExecuteSortByDateCommand(object arg)
    {
      if (this.SortMode == ResultFilesSortMode.DateDescending)
      {
        this.SortMode = ResultFilesSortMode.DateAscending;
      }
      else if (this.SortMode == ResultFilesSortMode.DateAscending)
      {
        this.SortMode = ResultFilesSortMode.DateDescending;
      }
      else
      {
        this.SortMode = ResultFilesSortMode.DateDescending;
      }
      RaisePropertyChanged(() => OrderedTemplateFileItems);
    }

    #endregion

    #region SortByAuthorCommand

    public RelayCommand SortByAuthorCommand { get; private set; }

    /// <summary>
    /// Flips between author descending and ascending; from any non-author mode it starts at
    /// descending.
    /// </summary>
    public void ExecuteSortByAuthorCommand(object arg)
    {
      if (this.SortMode == ResultFilesSortMode.AuthorDescending)
      {
        this.SortMode = ResultFilesSortMode.AuthorAscending;
      }
      else if (this.SortMode == ResultFilesSortMode.AuthorAscending)
      {
        this.SortMode = ResultFilesSortMode.AuthorDescending;
      }
      else
      {
        this.SortMode = ResultFilesSortMode.AuthorDescending;
      }
      RaisePropertyChanged(() => OrderedTemplateFileItems);
    }

    #endregion

    #region Chart

    public ObservableCollection<INBQCHistoryBarChartData> OCRBarChartData { get; private set; }
    public ObservableCollection<INBQCHistoryBarChartData> pHGainBarChartData { get; private set; }

    #endregion

    #region Helper methods

    /// <summary>
    /// Callback target for GetRecentAnalysis; it re-posts itself to the UI thread before touching
    /// the bound list. A file is added only if it is a data-QC file, its path is not already
    /// listed, its name is not empty, and its instrument serial equals the serial of the connected
    /// service proxy. Key is the first letter of the name, which is why empty names are skipped. A
    /// failure on one file, such as a LastChange without a value, is shown, and the loop goes on
    /// with the next file.
    /// </summary>
    private void AddResultFile(List<IXfeAssayFileInfo> files, Exception e)
    {
      try
      {
        if (ViewModelBase.NeedInvoke)
        {
          ViewModelBase.BeginInvoke(new Action(() => AddResultFile(files, e)));
          return;
        }

        var ThisInstrumentSerial = ServiceLocator.Current.GetInstance<IXFEServiceProxy>().InstrumentSerial;
        foreach (var file in files)
        {
          try
          {
            if (file.Type == AssayType.DataQC)
            {
              if (_availableQCFiles.All(f => f.FileName != file.FileName) && file.Name.Length>0 && ThisInstrumentSerial == file.InstrumentSerialNumber)
              {
                _availableQCFiles.Add(new QCResultFileItem()
                {
                  FileName = file.FileName,
                  Name = file.Name,
                  Author = file.PrincipalInvestigator,
                  Date = file.LastChange.Value,
                  IsSelected = false,
                  Key = file.Name.Substring(0, 1)
                });
              }
            }
          }
          catch (Exception anException)
          {
            ExceptionHelper.ShowException(anException);
          }
        }

        // Command states are refreshed once after the whole batch rather than once per file.
        this.UpdateCommands();
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }
    } 

    /// <summary>
    /// Clears the current history in place, then reloads it only when the proxy reports an
    /// instrument connection; while disconnected the list stays empty. If loading throws, the QC
    /// database file named in settings is moved aside under a free copy name in the same folder. An
    /// error dialog then reports the new name.
    /// </summary>
    void GetHistoryList()
    {

      if (HistoryList != null) HistoryList.Clear();

      IXFEServiceProxy service = ServiceLocator.Current.GetInstance<IXFEServiceProxy>();

      
      if (!service.IsConnectedToInstrument) return;

      try
      {
        FillHistoryList(service);
      }
      catch (Exception ex)
      {
        //очистка базы
        //считываем имя файла
        string sqlDBFile = XfeSettings.PathToQCDbFile;

        string sqlPath = Path.GetDirectoryName(sqlDBFile);
        string sqlNameWithoutExt = Path.GetFileNameWithoutExtension(sqlDBFile);
        string sqlExtension = Path.GetExtension(sqlDBFile);
        

        string copyPath = "";
        string copyName = "";
        int copyNumber = 0;
        bool nameTaken = true;
        // Tries candidates in turn until a path that does not exist is found; the first candidate
        // has no number, and the next ones end in 1, 2 and so on.
        while (nameTaken)
        {
          if (copyNumber == 0)
          {
            copyName = sqlNameWithoutExt + " - Copy ";
          }
          else
          {
            copyName = sqlNameWithoutExt + " - Copy " + copyNumber.ToString();
          }
          copyPath = sqlPath + "\\" + copyName + sqlExtension;
          if (!File.Exists(copyPath)) nameTaken = false;
          copyNumber++;
        }

        // Copy comes before delete, so if the copy throws, the method exits before the original
        // file is removed.
        File.Copy(sqlDBFile, copyPath);
        File.Delete(sqlDBFile);

        base.DialogService.ShowError("QC Database Error", ex.Message + " Please contact Agilent Cell Analysis Technical Support. The old database was renamed " + copyName + " and an empty database was created. Please restart Wave");
      }
    }

    /// <summary>
    /// When the UpdateDataBase setting is true, it is reset to false and nothing is loaded this
    /// time, leaving HistoryList as GetHistoryList cleared it. Otherwise results are fetched for
    /// the full serial and, for an 8-character serial, also for characters 2 to 7; for example,
    /// AB123456 also queries 123456. Short-serial results come first in the list, followed by the
    /// full-serial results.
    /// </summary>
    void FillHistoryList(IXFEServiceProxy service)
    {

      if (ServiceLocator.Current.GetInstance<IConfigurationService>().Get<bool>(ConfigurationSetting.UpdateDataBase))
      {
        {
          ServiceLocator.Current.GetInstance<IConfigurationService>().Set(ConfigurationSetting.UpdateDataBase, false.ToString(CultureInfo.InvariantCulture), "");
        }
        return;
      }

      string serial = service.InstrumentSerial;
      // Taken once so that both queries in a branch share the same end time.
      DateTime now = DateTime.Now;

      TimeSpan lookBack;
      DateTime startDate;
      string shortSerial = "";
      if (serial.Length == 8)
      {
        shortSerial = serial.Substring(2, 6);
      }

      List<IQCAssayTestResults> shortSerialResults = null; //по инструменту
      List<IQCAssayTestResults> testResults = null; //по буферу

      
      // Current fetches with no date bounds. Last90Days and Last1Year fetch from now minus 90 or
      // 365 days up to now. All and Last10 both fetch everything up to now and keep only the final
      // ten entries of the combined list.
      switch (HistoryTimePeriod.SourceType)
      {
          case NBQCTimePeriod.Current:
            HistoryList = new List<IQCAssayTestResults>();
            testResults =  DataQCService.GetAssayTestResults(serial);
            if (shortSerial.Length > 0) shortSerialResults = DataQCService.GetAssayTestResults(shortSerial);
            if (shortSerialResults != null && shortSerialResults.Count > 0) HistoryList.AddRange(shortSerialResults);
            HistoryList.AddRange(testResults);
            break;
        case NBQCTimePeriod.Last90Days:
          lookBack = new TimeSpan(90, 0, 0, 0);
          startDate = now - lookBack;
          HistoryList = new List<IQCAssayTestResults>();

          if (shortSerial.Length > 0) shortSerialResults = DataQCService.GetAssayTestResults(shortSerial, startDate, now);
          if (shortSerialResults!=null && shortSerialResults.Count > 0) HistoryList.AddRange(shortSerialResults);

          testResults = DataQCService.GetAssayTestResults(serial,startDate,now);
          HistoryList.AddRange(testResults);

          break;
        case NBQCTimePeriod.Last1Year:
          lookBack = new TimeSpan(365, 0, 0, 0);
          startDate = now - lookBack;
          HistoryList = new List<IQCAssayTestResults>();

          if (shortSerial.Length > 0) shortSerialResults = DataQCService.GetAssayTestResults(shortSerial, startDate, now);
          if (shortSerialResults != null && shortSerialResults.Count > 0) HistoryList.AddRange(shortSerialResults);

          testResults = DataQCService.GetAssayTestResults(serial, startDate, now);
          HistoryList.AddRange(testResults);

          break;
        case NBQCTimePeriod.All:
          testResults =  DataQCService.GetAssayTestResults(serial, null, now);
          if (shortSerial.Length > 0) shortSerialResults = DataQCService.GetAssayTestResults(shortSerial, null, now);

          List<IQCAssayTestResults> combinedResults = new List<IQCAssayTestResults>();
          if (shortSerialResults != null && shortSerialResults.Count > 0) combinedResults.AddRange(shortSerialResults);
          combinedResults.AddRange(testResults);

          if (combinedResults != null)
          {
            HistoryList = new List<IQCAssayTestResults>();
            for (var i = Math.Max(combinedResults.Count - 10, 0); i < combinedResults.Count; i++)
            {
              HistoryList.Add(combinedResults[i]);
            }
          }
          break;
        case NBQCTimePeriod.Last10:
          testResults = DataQCService.GetAssayTestResults(serial, null, now);
          if (shortSerial.Length > 0) shortSerialResults = DataQCService.GetAssayTestResults(shortSerial, null, now);

          List<IQCAssayTestResults> results = new List<IQCAssayTestResults>();
          if (shortSerialResults != null && shortSerialResults.Count > 0) results.AddRange(shortSerialResults);
          results.AddRange(testResults);

          if (results != null)
          {
            
            HistoryList = new List<IQCAssayTestResults>();
            // Keeps at most the final 10 entries of the combined list. For example, 35 results
            // keep indices 25 to 34.
            for (var i = Math.Max(results.Count - 10, 0); i < results.Count; i++)
            {
              HistoryList.Add(results[i]);
            }
          }
          break;
      }
    }

    /// <summary>
    /// Rebuilds chart data from HistoryList: Chart 0 does both charts, 1 only OCR and 2 only pH
    /// gain, re-posting to the UI thread if needed. Each history entry becomes one bar per chart,
    /// labelled with its creation date in the current culture's short format and carrying the
    /// result file name, the global pass flag and the chart-specific pass flag. A null HistoryList
    /// returns from inside the try, so no change notices are raised and the error-bar flags are
    /// left as they were.
    /// </summary>
    void FillBarChartData(Int32 Chart = 0)
    {
      if (ViewModelBase.NeedInvoke)
      {
          ViewModelBase.BeginInvoke(new Action(() => FillBarChartData(Chart)));
          return;
      }
        try
      {
        if (HistoryList == null) return;

        int i = 0;
        double probeData = 0;
        double probeData2 = 0;
        double probeError = 0;
        double probeError2 = 0;
        bool ocrPass = false;
        bool pHGainPass = false;
        string day;

        if (Chart == 0 || Chart == 1)
        {
          if (OCRBarChartData != null)
            OCRBarChartData.Clear();
        }
        if (Chart == 0 || Chart == 2)
        {
          if (pHGainBarChartData != null)
            pHGainBarChartData.Clear();
        }

        // Built separately and assigned at the end, so each bound collection is replaced once
        // instead of receiving one change per bar.
        var OCRBarChartData2 = new ObservableCollection<INBQCHistoryBarChartData>();
        var pHGainBarChartData2 = new ObservableCollection<INBQCHistoryBarChartData>();

        foreach (var item in HistoryList)
        {
          probeData = 0;
          probeData2 = 0;
          probeError = 0;
          probeError2 = 0;
          ocrPass = false;
          pHGainPass = false;
          var resultFile = Path.GetFileName(item.ResultFileName);
          var globalPass = item.GlobalPass;
          day = item.Created.ToShortDateString();

          if (Chart == 0 || Chart == 1)
          {
            switch (this.OCRHistoryDataType.SourceType)
            {
              case NBQCSourceType.OCRAverage:
                // The bar shows the distance from target in either direction; for example, an
                // average of 95 against a target of 100 gives 5.
                probeData2 = Math.Abs(item.OCRAverage - item.OCRTargetActivity);
                probeError2 = item.OCRAverageError;
                OCRAxisTitle = "(pmol/min)";
                OCRChartTitle = "Difference of Averaged OCR Activity from Target";
                ocrPass = item.OCRAveragePass;

                break;
              case NBQCSourceType.OCRCV:
                // CV bars carry no error value: probeError2 stays 0, and OCRShowErrors is turned
                // off further down.
                probeData2 = item.OCRCV;
                OCRAxisTitle = "CV";
                OCRChartTitle = "OCR Coeficient of Variation (CV)";
                ocrPass = item.OCRCVPass;

                break;
            }

            // Each bar copies the titles current at this point into its own ChartAxisTitle and
            // ChartTitle.
            var ItemBarChartTuple = new NBQCHistoryBarChartDataItem()
            {
              Key = i,
              Title = day,
              Color = new byte[] { 255, 0, 0 },
              IsSelected = false,
              IsVisible = true,
              ChartAxisTitle = OCRAxisTitle,
              ChartTitle = OCRChartTitle
        };

            ItemBarChartTuple.BarChartData.Data2 = probeData2;
            ItemBarChartTuple.BarChartData.DataError2 = probeError2;
            ItemBarChartTuple.BarChartData.SourceFile = resultFile;
            ItemBarChartTuple.BarChartData.Flag = globalPass;
            ItemBarChartTuple.BarChartData.Flag2 = ocrPass;

            OCRBarChartData2.Add(ItemBarChartTuple);
          }

          if (Chart == 0 || Chart == 2)
          {
            switch (this.pHGainHistoryDataType.SourceType)
            {
              case NBQCSourceType.PHGainCalculatedAverage:
                probeData = item.pHGainCalculated;
                pHGainAxisTitle = "(cnts/min)";
                probeError = item.pHGainCalculatedError;
                pHGainChartTitle = "Averaged pH Gain Calculated";
                pHGainPass = item.pHGainCalculatedPass;

                break;
              case NBQCSourceType.PHGainCalculatedCV:
                // Like the OCR CV case, this leaves probeError at 0, and pHGainShowErrors is
                // turned off further down.
                probeData = item.pHGainCalculatedCV;
                pHGainAxisTitle = "CV";
                pHGainChartTitle = "pH Gain Coeficient of Variation (CV)";
                pHGainPass = item.pHGainCalculatedCVPass;
                break;
            }

            var ItemBarChartTuple = new NBQCHistoryBarChartDataItem()
            {
              Key = i,
              Title = day,
              Color = new byte[] { 255, 0, 0 },
              IsSelected = false,
              IsVisible = true,
              ChartAxisTitle = pHGainAxisTitle,
              ChartTitle = pHGainChartTitle
        };

            ItemBarChartTuple.BarChartData.Data2 = probeData;
            ItemBarChartTuple.BarChartData.DataError2 = probeError;
            ItemBarChartTuple.BarChartData.SourceFile = resultFile;
            ItemBarChartTuple.BarChartData.Flag = globalPass;
            ItemBarChartTuple.BarChartData.Flag2 = pHGainPass;

            pHGainBarChartData2.Add(ItemBarChartTuple);
          }
        }
        // The swap happens only after every item is built, so an exception in the loop leaves the
        // cleared previous collections in place.
        if (Chart == 0 || Chart == 1)
          OCRBarChartData = OCRBarChartData2;
        if (Chart == 0 || Chart == 2)
          pHGainBarChartData = pHGainBarChartData2;
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }

      if (Chart == 0 || Chart == 1)
      RaisePropertyChanged(() => OCRBarChartData);
      if (Chart == 0 || Chart == 2)
        RaisePropertyChanged(() => pHGainBarChartData);

      // Error bars are shown only for the Average data types, which are the only cases above that
      // fill an error value.
      if (Chart == 0 || Chart == 1)
      {
        switch (this.OCRHistoryDataType.SourceType)
        {
          case NBQCSourceType.OCRAverage:
            OCRShowErrors = true;
            break;
          case NBQCSourceType.OCRCV:
            OCRShowErrors = false;
            break;
        }
      }

      if (Chart == 0 || Chart == 2)
      {
        switch (this.pHGainHistoryDataType.SourceType)
        {
          case NBQCSourceType.PHGainCalculatedAverage:
            pHGainShowErrors = true;
            break;
          case NBQCSourceType.PHGainCalculatedCV:
            pHGainShowErrors = false;
            break;
        }
      }

    }

    #region IXfeDiagnosticPart implementation

    /// <summary>
    /// These explicit interface members forward to the base class, so the diagnostic host reads and
    /// writes the same state the base class keeps.
    /// </summary>
    bool IXfeDiagnosticPart.Enabled
    {
      get
      {
        return base.Enabled;
      }
      set
      {
        base.Enabled = value;
      }
    }

    bool IXfeDiagnosticPart.AreTestsRunning
    {
      get
      {
        return base.AreTestsRunning;
      }
    }

    bool IXfeDiagnosticPart.QCEnabled
    {
      get
      {
        return base.QCEnabled;
      }
      set
      {
        base.QCEnabled = value;
      }
    }

    #endregion
    #endregion
  }
}
