/*
 * Defines the base for instrument tests. It holds each test's metadata and parameters, runs DoTest
 * on a dedicated thread started by StartTest, and supplies helpers that derived tests call from
 * that thread: motor moves, cartridge and plate handling, timed waits and user prompts.
 * InitializeTest must attach a controller before StartTest can run anything. BeginTest marks the
 * controller busy, publishes a Start event, writes an audit entry, homes the axes and turns the
 * heartbeat off; CompleteTest undoes this, writes the audit and test logs, homes again, writes an
 * xlsx report and publishes the final status. User prompts pause on a static ManualResetEvent
 * shared by every instance: AskForUserInput resets it and waits, and ContinueTest or AbortTest set
 * it. Most helpers return true to mean the run must stop because the test has already been
 * completed.
 */
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Practices.Prism.ViewModel;
using Microsoft.Practices.Prism.Events;

using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Runtime.CompilerServices;
namespace Test.TestBase
{
    /// <summary>
    /// Derived tests override DoTest and the report hooks (GetExportTemplate, DoReport,
    /// AnalyzeTestResults, GetResultDescription). They call BeginTest, the helpers and CompleteTest
    /// from the run thread.
    /// </summary>
    public abstract class XFETestBase : IDisposable
    {
        /// <summary>
        /// The [Import] properties are filled by MEF composition and stay null until the object has
        /// been composed. TestLogManager receives one entry per CompleteTest call.
        /// </summary>
        [Import]
        public ITestLogFileManager TestLogManager { get; set; }

        /// <summary>
        /// CreateReport reads ApplicationSimulationMode from this service and skips the report
        /// entirely when it is set.
        /// </summary>
        [Import]
        public IConfigurationService ConfigurationService { get; set; }

        [Import]
        public IXfeCartridgeService CartridgeService { get; private set; }
        
        [Import]
        public IXfePlateService PlateService { get; private set; }
        
        [Import]
        public IXfeExportService ExportService { get; private set; }
        
        [Import]
        public IXfeFileManager FileManager { get; private set; }

        /// <summary>
        /// BeginTest and CompleteTest each add one Operational entry here, marking the start and
        /// end of a run.
        /// </summary>
        [Import]
        public IAuditLogFileManager AuditLogManager { get; set; }

        [Import]
        public ICalibrationDataFileManager CalibrationFileManager { get; set; }

        [Import]
        public ICartridgeBarcodeCacheProvider CartridgeBarcodeService { get; private set; }

        [Import]
        public IPlateBarcodeCacheProvider PlateBarcodeService { get; private set; }

        [Import]
        public IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

        /// <summary>
        /// Every status, progress and user-prompt event in this class is published through this
        /// aggregator, so it must be composed before any test runs.
        /// </summary>
        [Import]
        public IEventAggregator EventAggregator { get; private set; }

        [Import]
        public IDialogService DialogService { get; set; }

        /// <summary>
        /// CreateReport writes one metrics entry per report. It does so before the export file is
        /// created, so a run is logged even when no workbook follows.
        /// </summary>
        [Import]
        public IXfeMetricsLogService MetricsLogService { get; set; }

        #region Fields

        private string _name;
        private string _shortDescription;
        private string _description;
        private List<string> _fullTestDescription;
        private List<string> _whatYouNeed;
        private bool _mandatorySuccess;
        private string _type;
        private double _priority;
        private TestResult _result;
        private TestStatus _status;
        private List<InstrumentDescriptor> _instrumentList;
        private string _resultDescription;
        private List<TestParameter> _parameters;
        
        /// <summary>
        /// The thread running DoTest. StartTest waits for it to end before starting a new one, and
        /// Dispose aborts it if it is still alive.
        /// </summary>
        private Thread _RunThreadProtocol;
        /// <summary>
        /// Set from the caller's thread by AbortTest or by ContinueTest with Cancel. CheckAbort
        /// polls it on the run thread and clears it there.
        /// </summary>
        private bool _needToAbort;
        /// <summary>
        /// Static, so all test instances share a single gate. AskForUserInput resets it before
        /// publishing a prompt, and ContinueTest or AbortTest on any instance set it, which wakes
        /// every waiting thread.
        /// </summary>
        public static ManualResetEvent requestPauseCompletedManualResetEvent = new ManualResetEvent(false);
        /// <summary>
        /// The start time is stamped in StartTest and the end time in CompleteTest. Both go into
        /// the test log and into the report's TEST_DATE, TIME_START and TIME_END cells.
        /// </summary>
        private DateTime _testStartTime;
        private DateTime _testEndTime;
        private Guid _id;
        private bool _needUser;
        /// <summary>
        /// ContinueTest stores the reply here before setting the gate, so AskForUserInput reads the
        /// new answer after it wakes.
        /// </summary>
        private TestAnswer _currentAnswer;
        public object AnswerValue;
        /// <summary>
        /// Makes InitializeTest take effect only once. Dispose clears it, so the test can be
        /// initialized again afterwards.
        /// </summary>
        private bool _initialized;
        private bool _released;
        private TimeSpan _duration;
        /// <summary>
        /// Assigned only inside CreateReport's using block. GetStyleRef, WriteTestGeneralInfo and
        /// overrides of DoReport depend on it being open at that time.
        /// </summary>
        private OpenXMLUtil _xlsxwrapper;
        /// <summary>
        /// Maps a style name to the StyleIndex read from the template. LoadStyles rebuilds it for
        /// each report.
        /// </summary>
        private IDictionary<string, UInt32Value> _stylemap;
        /// <summary>
        /// Zero by default, so BeginTest and WaitForConnectionTime never wait unless a derived test
        /// raises it.
        /// </summary>
        private TimeSpan _minimumConnectionTime;
        private List<Guid> _mandatoryTests;
        private bool _runningFromUtility;
        /// <summary>
        /// Heartbeat state saved by BeginTest before it switches the heartbeat off; CompleteTest
        /// restores it.
        /// </summary>
        private bool _oldHeartbeat;
        private double _version;
        private bool _useDefaultResultFileName;
        /// <summary>
        /// Used only when _useDefaultResultFileName is false and the name is non-empty; otherwise
        /// CreateTestFileName builds a name itself.
        /// </summary>
        private string _outputFileName;
        private FileStream _outputStream;
        /// <summary>
        /// When true, CreateReport returns right away, and reporting is expected to go through
        /// DoMultiReport.
        /// </summary>
        private bool _multiReport;
        private int _loopIndex;
        private int _numLoops;
        private string _notes;
        private bool _running;
        private bool _availableInUtility;
        /// <summary>
        /// The last prompt sent, kept so that ResendPreviousRequest can publish the same request
        /// again.
        /// </summary>
        private TestNeedUserAction _previousTestRequest;
        /// <summary>
        /// Assigned only by InitializeTest. Controller-dependent members throw a
        /// NullReferenceException or refuse to run while it is null.
        /// </summary>
        private IInstrumentController _controller;

        // Copies of some controller data that are safe to read from background threads (such as PH, O2)
        public int ControllerNumAnalytes = 2;
        /// <summary>
        /// These defaults describe 2 analytes, 96 wells, 12 channels and an 8 x 12 grid (8 × 12 =
        /// 96). InitializeTest replaces them with values from ControllerEO when it is given a
        /// controller.
        /// </summary>
        public int ControllerNumWells = 96;
        public int ControllerNumChannels = 12;
        public int ControllerNumRows = 8;
        public int ControllerNumColumns = 12;
        public List<string> ControllerAvailableAnalytes = new List<string>() { "O2", "pH" };
        #endregion Fields

        /// <summary>
        /// Starts the test as Ready and NotStarted, with an empty Id, a 1-second duration, priority
        /// -1 and the default report file naming. _shortDescription, the loop counters and the
        /// report fields keep their language defaults (null or 0).
        /// </summary>
        public XFETestBase()
        {
            _name = "";
            _description = "";
            _mandatorySuccess = false;
            _type = "";
            _priority = -1;
            _result = TestResult.NotStarted;
            _instrumentList = new List<InstrumentDescriptor>();
            _parameters = new List<TestParameter>();
            _resultDescription = "";
            _RunThreadProtocol = null;
            _needToAbort = false;
            _needUser = false;
            _id = Guid.Empty;
            _initialized = false;
            _released = false;

            // Writes the field directly. The value matches the 1-second floor that the Duration
            // setter enforces.
            _duration = TimeSpan.FromSeconds(1);
            _status = TestStatus.Ready;

            _minimumConnectionTime = TimeSpan.FromMinutes(0);
            _mandatoryTests = new List<Guid>();
            _runningFromUtility = false;

            _previousTestRequest = null;
            _version = 1.0;

            _useDefaultResultFileName = true;
            _outputFileName = "";
            _outputStream = null;

            _multiReport = false;

            _notes = "";
            _running = false;
            _fullTestDescription = new List<string>();
            _whatYouNeed = new List<string>();
            _availableInUtility = true;
        }

        /// <summary>
        /// Runs on the finalizer thread, and only when the test is still initialized. Dispose
        /// clears that flag, so an earlier explicit Dispose is not repeated here.
        /// </summary>
        ~XFETestBase()
        {
            if (Initialized)
                Dispose();
        }

        #region Properties
        /// <summary>
        /// When true, CreateTestFileName builds a time-stamped name and ignores OutputFileName.
        /// </summary>
        public bool UseDefaultResultFileName
        {
            get { return _useDefaultResultFileName; }
            set { _useDefaultResultFileName = value; }
        }
        /// <summary>Displayed name of the test.</summary>
        public string Name { get { return _name; } set { _name = value; } }

        /// <summary>Short description of the test.</summary>
        public string ShortDescription { get { return _shortDescription; } set { _shortDescription = value; } }

        /// <summary>
        /// Read-only here. StartTest and InitializeTest set it, and CanStartTest combines it with
        /// AvailableInUtility.
        /// </summary>
        public bool RunningFromUtility
        {
            get { return _runningFromUtility; }
        }

        /// <summary>Output file name</summary>
        public string OutputFileName
        {
            get { return _outputFileName; }
            set { _outputFileName = value; }
        }

        /// <summary>Text describing the test.</summary>
        public string Description { get { return _description; } set { _description = value; } }

        /// <summary>Full test description</summary>
        public List<string> FullTestDescription
        {
            get { return _fullTestDescription; }
        }

        /// <summary>What user need for this test</summary>
        public List<string> WhatYouNeed
        {
            get { return _whatYouNeed; }
        }

        /// <summary>Flag that indicates that test is critical.</summary>
        public bool MandatorySuccess { get { return _mandatorySuccess; } set { _mandatorySuccess = value; } }
        /// <summary>
        /// True from BeginTest until CompleteTest. CompleteTest uses it to tell an abort during a
        /// live run from a repeated completion.
        /// </summary>
        public bool Running { get { return _running; } set { _running = value; } }

        /// <summary>Type of the test.</summary>
        public string Type { get { return _type; } set { _type = value; } }

        /// <summary>Priority of the test.</summary>
        public double Priority { get { return _priority; } set { _priority = value; } }

        /// <summary>Result of the test.</summary>
        public TestResult Result { get { return _result; } set { _result = value; } }

        /// <summary>Current status of the test.</summary>
        public TestStatus Status { get { return _status; } set { _status = value; } }

        /// <summary>List of supported instruments</summary>
        public List<InstrumentDescriptor> InstrumentList { get { return _instrumentList; } }

        /// <summary>Result description.</summary>
        public string ResultDescription { get { return _resultDescription; } set { _resultDescription = value; } }

        /// <summary>Flag indicating whether the test should be stopped.</summary>
        public bool NeedToAbort { get { return _needToAbort; } }

        /// <summary>Interface to the instrument controller.</summary>
        public IInstrumentController Controller { get { return _controller; } }

        /// <summary>Test ID.</summary>
        public Guid Id { get { return _id; } set { _id = value; } }

        /// <summary>Test flag indicating that test need user involvement.</summary>
        public bool NeedUser { get { return _needUser; } set { _needUser = value; } }

        /// <summary>Flag indicating whether test is initialized.</summary>
        public bool Initialized { get { return _initialized; } }

        /// <summary>Flag indicating whther the test is sealed.</summary>
        public bool Released { get { return _released; } set { _released = value; } }

        /// <summary>Versio of the test.</summary>
        public double Version { get { return _version; } set { _version = value; } }

        public bool MultiReport { get { return _multiReport; } set { _multiReport = value; } }

        /// <summary>
        /// Zero-based: StartTest stores CurrentLoop here, and the report prints LoopIndex + 1.
        /// </summary>
        public int LoopIndex { get { return _loopIndex; } set { _loopIndex = value; } }
        public int NumLoops { get { return _numLoops; } set { _numLoops = value; } }

        public string Notes { get { return _notes; } set { _notes = value; } }

        /// <summary>
        /// CanStartTest refuses to start when the test runs from the utility and this flag is
        /// false.
        /// </summary>
        public bool AvailableInUtility { get { return _availableInUtility; } set { _availableInUtility = value; } }

        /// <summary>Estimated duration of the test.</summary>
        public TimeSpan Duration
        {
            get { return _duration; }
            // Clamps any value of one second or less, including zero and negatives, up to one
            // second. For example, 0.5 s becomes 1 s, while 1.5 s is kept as is.
            set
            {
                _duration = value;
                if (_duration.TotalSeconds <= 1)
                {
                    _duration = TimeSpan.FromSeconds(1);
                }
            }
        }

        /// <summary>
        /// Null until the first report, and set only by CreateReport.
        /// </summary>
        public OpenXMLUtil Xlsxwrapper
        {
            get { return _xlsxwrapper; }
        }

        public IDictionary<string, UInt32Value> StyleMap { get { return _stylemap; } set { _stylemap = value; } }

        public TimeSpan MinimumConnectionTime { get { return _minimumConnectionTime; } set { _minimumConnectionTime = value; } }

        /// <summary>List of tests mandatory successfuly completed before this test.</summary>
        public List<Guid> MandatoryTests { get { return _mandatoryTests; } }

        #endregion Properties
        /// <summary>
        /// Also usable for resetting: it clears the initialized flag, the supported instrument list
        /// and the parameters. Until the list is filled again, CanStartTest and IsTestCompatible
        /// return false. A still-running DoTest thread is aborted.
        /// </summary>
        public virtual void Dispose()
        {
            _initialized = false;
            _instrumentList.Clear();
            _parameters.Clear();
            if (_RunThreadProtocol != null)
            {
                if (_RunThreadProtocol.IsAlive)
                {
                    _RunThreadProtocol.Abort();
                }
                _RunThreadProtocol = null;
            }
        }
        /// <summary>
        /// Builds a display line from the name, the upper-cased type and a flag for user
        /// involvement. For example, Name "Pump", Type "motor" and NeedUser true give "Pump [MOTOR]
        /// (Need User)".
        /// </summary>
        public string Info
        {
            get
            {
                // create test info
                string info = TestName + " [" + TestType.ToUpper() + "]";
                if (TestNeedUser)
                {
                    info += " (Need User)";
                }

                return info;
            }
        }
        /// <summary>
        /// Returns OutputFileName when custom naming is on and a name is set. Otherwise it builds
        /// "serial_Name[_LOOP_n]_date_time.xlsx" in a Tests folder, which it creates if missing.
        /// The default path needs a non-null Controller for the serial number.
        /// </summary>
        public string CreateTestFileName(int Loop = -1)
        {
            if (_useDefaultResultFileName || (_outputFileName.Length == 0))
            {
                // create file name for report
                DateTime now = DateTime.Now;
                string fileName;
                // The default Loop of -1 leaves out the loop tag. For example, Loop 2 with serial
                // X1 and name "Tray Test" gives "X1_Tray_Test_LOOP_2_" followed by the date and
                // time.
                if (Loop >= 0)
                {
                    fileName = Controller.InstrumentSerialNumber + "_" + Name + "_LOOP_" + Loop.ToString()
                        + "_" + now.ToShortDateString() + "_" + now.ToLongTimeString() + ".xlsx";
                }
                else
                {
                    fileName = Controller.InstrumentSerialNumber + "_" + Name 
                        + "_" + now.ToShortDateString() + "_" + now.ToLongTimeString() + ".xlsx";
                }

                // Short-date and long-time strings can contain spaces, slashes and colons
                // depending on culture. Slashes and colons are not valid in Windows file names, so
                // all three become underscores.
                fileName = fileName.Replace(' ', '_');
                fileName = fileName.Replace('/', '_');
                fileName = fileName.Replace(':', '_');
                // The reports go two directory levels above the application data folder, under
                // "_sh\Tests\".
                string reportPath = new DirectoryInfo(XfeSettings.ApplicationDataFolder).Parent.Parent.FullName;
                string folder = reportPath + "\\_sh\\Tests\\";
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                return folder + fileName;
            }
            else
                return _outputFileName;
        }
        
        /// <summary>
        /// Adds numeric parameter with limits
        /// </summary>
        /// <param name="Name">name of the parameter</param>
        /// <param name="Default">default value</param>
        /// <param name="Min">minimum</param>
        /// <param name="Max">maximum</param>
        public bool AddParameter(string Name, object Current, object Default, object Min, object Max, string Unit = "", bool Locked = false)
        {
            foreach (TestParameter Parameter in _parameters)
            {
                if (String.Equals(Name.ToLower(), Parameter.Name.ToLower()))
                {
                    return false;
                }
            }

            TestParameter NewParameter = new TestParameter(Name, Current, Default, Min, Max, Unit, Locked);
            _parameters.Add(NewParameter);

            return true;
        }

        /// <summary>
        /// Adds parameter with list of values
        /// </summary>
        /// <param name="Name">name of the parameter</param>
        /// <param name="Default">default value</param>
        /// <param name="List">list of values</param>
        public bool AddParameter(string Name, object Current, object Default, List<object> List, bool Locked = false)
        {
            foreach (TestParameter Parameter in _parameters)
            {
                if (String.Equals(Name.ToLower(), Parameter.Name.ToLower()))
                {
                    return false;
                }
            }

            TestParameter NewParameter = new TestParameter(Name, Current, Default, List, Locked);
            _parameters.Add(NewParameter);

            return true;
        }

        public string TestName { get { return Name; } }
        public string TestDescription { get { return Description; } }
        public string TestType { get { return Type; } }
        public string TestResultDescription { get { return ResultDescription; } }
        public TestResult CurrentTestResult { get { return Result; } }
        public TestStatus CurrentTestStatus { get { return Status; } }
        public double TestPriority { get { return Priority; } }
        public Guid TestId { get { return Id; } }
        public bool TestNeedUser { get { return NeedUser; } }
        public bool TestMandatorySuccess { get { return MandatorySuccess; } }
        public bool TestIsReleased { get { return Released; } }
        public List<TestParameter> TestParameters { get { return _parameters; } }
        public TimeSpan TestDuration { get { return Duration; } }
        public string TestInfo { get { return Info; } }
        public TimeSpan TestMinimumConnectionTime { get { return MinimumConnectionTime; } }
        public double TestVersion { get { return Version; } }

        public string TestOutputFileName
        {
            get { return OutputFileName; }
            set { OutputFileName = value; }
        }

        public bool TestUseDefaultResultFileName
        {
            get { return UseDefaultResultFileName; }
            set { UseDefaultResultFileName = value; }
        }

        /// <summary>
        /// Finds a parameter by name (case insensitive)
        /// </summary>
        /// <param name="name">name of the parameter</param>
        public TestParameter GetParameter(string name)
        {
            if (TestParameters.Count == 0)
                return null;

            foreach (TestParameter Parameter in TestParameters)
            {
                if (String.Equals(name.ToLower(), Parameter.Name.ToLower()))
                {
                    return Parameter;
                }
            }

            return null;
        }
                
        #region Control methods

        /// <summary>
        /// Performs the test.
        /// </summary>
        /// <param name="Data">void pointer to data used for the test.</param>
        /// 
        public virtual void DoTest(object Data)
        {
            BeginTest(true);
            CompleteTest(TestResult.Passed, "Test passed");
        }

        /// <summary>
        /// Checks if can startthe next test based on the current result.
        /// </summary>
        /// 
        public bool CanStartNextTest()
        {
            if (Result != TestResult.Passed && MandatorySuccess == true)
                return false;

            if (Result == TestResult.NotStarted)
                return false;

            if (Status != TestStatus.Ready)
                return false;

            return true;
        }
        /// <summary>
        /// Checks if can start the test in the current context.
        /// </summary>
        /// 
        public bool CanStartTest()
        {
            if (Controller == null)
            {
                return false;
            }

            // check if busy
            if (Status != TestStatus.Ready)
            {
                return false;
            }

            // check if instrument is not connected
            if (!Controller.ControllerCommunication.Connected)
            {
                return false;
            }

            // check if instrument is busy
            if (Controller.ControllerMonitoring.Busy)
            {
                return false;
            }

            // check if could be run on this type of instrument
            if (!InstrumentList.Contains(Controller.ControllerCommunication.InstrumentDescriptor))
            {
                return false;
            }

            if (RunningFromUtility && !AvailableInUtility)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks if cateris complitable with specific instrument.
        /// </summary>
        /// 
        public bool IsTestCompatible()
        {
            if ((this.Controller) == null)
            {
                return false;
            }
            if (!InstrumentList.Contains(this.Controller.ControllerCommunication.InstrumentDescriptor))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts the test.
        /// </summary>
        /// <returns>True if started, False if couldn't start (busy, instrument not ready etc).</returns>
        public bool StartTest(bool FromUtility, bool NewLoop = false, int CurrentLoop = 0, int NumLoops = 0)
        {
            _runningFromUtility = FromUtility;
            LoopIndex = CurrentLoop;
            this.NumLoops = NumLoops;

            if (Controller == null)
            {
                return false;
            }

            if (NewLoop)
            {
                // The UpdateLoop event goes out before waiting for a previous run, so the UI can
                // show the new loop early.
                EventAggregator.GetEvent<TestStatusChangedEventBackground>().Publish(new TestStatusChange(Id, TestStatusChangeEventType.UpdateLoop, 1));
            }
            // Blocks the caller, checking every two seconds, until the previous run thread has
            // ended, so only one DoTest thread per instance runs at a time.
            while (_RunThreadProtocol != null && _RunThreadProtocol.IsAlive)
            {
                Thread.Sleep(2000);
            }

            // Created without IsBackground, so it is a foreground thread. The start time is
            // stamped just before it starts.
            _RunThreadProtocol = new Thread(new ParameterizedThreadStart(DoTest));
            _RunThreadProtocol.Name = "RunProtocolThread";
            _testStartTime = DateTime.Now;
            _RunThreadProtocol.Start(new DoTestInfo(CurrentLoop, NumLoops));

            return true;
        }


        /// <summary>
        /// Called from outside the run thread. It stops the controller's current action first, then
        /// sets the flag that CheckAbort turns into an Aborted completion on the run thread.
        /// Finally it releases any prompt waiting in AskForUserInput.
        /// </summary>
        public virtual void AbortTest()
        {
            Controller.AbortAction();
            _needToAbort = true;
            
            // Wake up any threads
            requestPauseCompletedManualResetEvent.Set();
        }

        /// <summary>
        /// The answer and value are stored before the gate is set, so the woken AskForUserInput
        /// sees them. Cancel behaves like AbortTest, which makes AskForUserInput return Cancel. Any
        /// other answer resumes the controller action.
        /// </summary>
        public virtual void ContinueTest(TestAnswer Answer, object Value = null)
        {
            _currentAnswer = Answer;
            AnswerValue = Value;

            if (Answer == TestAnswer.Cancel)
            {
                Controller.AbortAction();
                _needToAbort = true;
            }
            else
            {
                // CALL HERE TO CONTINUE THE TEST 
                Controller.ContinueAction();
            }

            // Wake up any threads
            requestPauseCompletedManualResetEvent.Set();
        }

        /// <summary>
        /// Returns false when no parameter matches the name (case-insensitive). Otherwise it
        /// returns whatever TestParameter.Modify reports for the new value.
        /// </summary>
        public bool ModifyParameter(string Name, object NewValue)
        {
            foreach (TestParameter Parameter in _parameters)
            {
                if (String.Equals(Name.ToLower(), Parameter.Name.ToLower()))
                {
                    return Parameter.Modify(NewValue);
                }
            }

            return false;
        }

        /// <summary>
        /// Hook for multi-report tests. The base does nothing and returns 0.
        /// </summary>
        public virtual uint DoMultiReport(int Step, uint SartRow = 0)
        {
            return 0;
        }
        /// <summary>
        /// Returns true without writing anything in simulation mode or for multi-report tests. It
        /// returns false when no template is given. Otherwise it copies the template to the report
        /// path, opens it, fills it and saves it.
        /// </summary>
        public bool CreateReport()
        {
            if (ConfigurationService.Get<bool>(ConfigurationSetting.ApplicationSimulationMode))
                return true;

            if (_multiReport)
                return true;

            string reportPath = CreateTestFileName();
            if (reportPath == null)
                return false;

            // add entry to the metrics logger
            MetricsLogService.WriteTest(Name, _testStartTime, Result, reportPath);

            // CreateExportFile returns true when GetExportTemplate is empty. In that case no file
            // is written and the method reports false.
            if (CreateExportFile(reportPath))
            {
                return false;
            }

            // OpenOrCreate opens the template copy just written. The using assignment also stores
            // the wrapper in _xlsxwrapper so the helpers and DoReport can reach it.
            using (FileStream stream = new FileStream(reportPath, FileMode.OpenOrCreate))
            using (OpenXMLUtil oxml = _xlsxwrapper = new OpenXMLUtil(stream))
            {
                try
                {
                    // LoadStyles must run first, because WriteTestGeneralInfo and most report code
                    // index StyleMap by name.
                    LoadStyles();
                    WriteTestGeneralInfo();

                    DoReport();
                }
                catch (Exception e)
                {
                    // The exception is logged and rethrown. The finally block still saves the
                    // workbook, so whatever was written before the failure stays in the file.
                    TraceHelper.WriteInfo("CreateReport; EXCEPTION IN CREATE REPORT {0}", new object[] { e.Message });
                    throw e;
                }
                finally
                {
                    if (_xlsxwrapper != null)
                        _xlsxwrapper.Document.WorkbookPart.Workbook.Save();
                }
            }
            return true;
        }
        /// <summary>
        /// Creates report.
        /// </summary>
        /// 

        public virtual void DoReport()
        {
        }

        /// <summary>
        /// Performs action after test is aborted or stopped (perform any clean up).
        /// </summary>
        public virtual void TestAbortTask()
        {
            _needToAbort = false;
            Controller.ControllerMotor.ForceStop = false;
            MotorStatus status = Controller.ControllerMotor.GetMotorStatus(MotorAxis.Tray);
            MotorStatus status2 = Controller.ControllerMotor.GetMotorStatus(MotorAxis.Probes);
            // && binds tighter than ||, so this reads as "tray out of place OR probes out of
            // place". For example, tray Parked with probes at any other status still homes both
            // axes.
            if (status != MotorStatus.Home && status != MotorStatus.Parked
                || status2 != MotorStatus.Home && status2 != MotorStatus.Parked)
            {
                Controller.ControllerMotor.HomeAxis(MotorAxis.Probes);
                Controller.ControllerMotor.HomeAxis(MotorAxis.Tray);
            }
        }

        /// <summary>
        /// Retrieves the name of the embedded resource used for the report
        /// </summary>
        /// 
        public virtual string GetExportTemplate()
        {
            return "";
        }

        /// <summary>
        /// Checks the Abort Needed variable and aborts actions if set.
        /// </summary>
        /// 
        public bool CheckAbort()
        {
            // just check if stopped and generally completed
            if (NeedToAbort)
            {
                _needToAbort = false;
                CompleteTest(TestResult.Aborted, "Test Aborted");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Performs a delay while peridically sending messages to the UI.
        /// </summary>
        /// <param name="waitSpan">Delay time.</param>
        /// <param name="CheckInterval">Time to wait before re-checking the wait time (also check for abort).</param>
        /// <param name="WaitingEventTime">Delay between messages (over 0) to notify the user of progress.</param>
        /// <returns>true if need to abort, otherwise false.</returns>
        public bool WaitFor(TimeSpan waitSpan, int CheckInterval = 1000, int WaitingEventTime = 1000)
        {
            // 1. set timer
            EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

            DateTime w_start = DateTime.Now;
            TestStatusChangedEventBackground StatusEvent = EventAggregator.GetEvent<TestStatusChangedEventBackground>();
            TimeSpan remaining = waitSpan;

            DateTime connectionTime = DateTime.Now;
            while (true)
            {
                // 2. wait
                waitHandle.Reset();
                waitHandle.WaitOne(CheckInterval);
                TimeSpan elapsedtime = DateTime.Now - w_start;
                // Remaining time is formatted as hours:minutes:seconds without padding. For
                // example, 1 min 5 s left is sent as "0:1:5".
                remaining = waitSpan.Subtract(elapsedtime);
                // 3. check elapsed time
                if (elapsedtime >= waitSpan)
                    break;
                // 4. check stopped
                if (WaitingEventTime > 0)
                {
                    TimeSpan msgdelay = new TimeSpan(0, 0, 0, 0, WaitingEventTime);
                    if (DateTime.Now - connectionTime >= msgdelay)
                    {
                        var MyEvent = new TestStatusChange(Id, TestStatusChangeEventType.Waiting, remaining.Hours.ToString() + ":" + remaining.Minutes.ToString() + ":" + remaining.Seconds.ToString(), elapsedtime, waitSpan);
                        StatusEvent.Publish(MyEvent);
                        connectionTime = DateTime.Now;
                    }

                    if (CheckAbort())
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Performs a delay while peridically sending messages to the UI.
        /// </summary>
        /// <param name="waitSpan">Delay time.</param>
        /// <param name="CheckInterval">Time to wait before re-checking the wait time (also check for abort).</param>
        /// <param name="WaitingEventTime">Delay between messages (over 0) to notify the user of progress.</param>
        /// <returns>true if need to abort, otherwise false.</returns>
        public bool MixFor(TimeSpan waitSpan, int CheckInterval = 1000, int WaitingEventTime = 1000)
        {
            // 1. set timer
            EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

            DateTime w_start = DateTime.Now;
            TestStatusChangedEventBackground StatusEvent = EventAggregator.GetEvent<TestStatusChangedEventBackground>();
            TimeSpan remaining = waitSpan;

            DateTime connectionTime = DateTime.Now;
            Controller.ControllerMotor.AgitateStatus = true;
            while (true)
            {
                // 2. wait
                waitHandle.Reset();
                waitHandle.WaitOne(CheckInterval);
                TimeSpan elapsedtime = DateTime.Now - w_start;
                remaining = waitSpan.Subtract(elapsedtime);
                // 3. check elapsed time
                if (elapsedtime >= waitSpan)
                {
                    Controller.ControllerMotor.AgitateStatus = false;
                    return false;
                }
                // 4. check stopped
                if (WaitingEventTime > 0)
                {
                    TimeSpan msgdelay = new TimeSpan(0, 0, 0, 0, WaitingEventTime);
                    if (DateTime.Now - connectionTime >= msgdelay)
                    {
                        var MyEvent = new TestStatusChange(Id, TestStatusChangeEventType.Mixing, remaining.Hours.ToString() + ":" + remaining.Minutes.ToString() + ":" + remaining.Seconds.ToString(), elapsedtime, waitSpan);
                        StatusEvent.Publish(MyEvent);
                        connectionTime = DateTime.Now;
                    }
                    if (CheckAbort())
                        break;
                }
            }
            Controller.ControllerMotor.AgitateStatus = false;
            return true;
        }
        /// <summary>
        /// Initializes the test with controller.
        /// </summary>
        /// <param name="Controller">Pointer to the test controller interface.</param>
        /// 
        public virtual void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            if (!Initialized)
            {
                _runningFromUtility = FromUtility;
                _controller = Controller;

                if (Controller != null)
                {
                    // Copies the instrument's geometry into plain fields so the run thread can
                    // read it without going back to the controller. ControllerAvailableAnalytes
                    // keeps the list the controller returns.
                    ControllerNumAnalytes = Controller.ControllerEO.GetAvailableAnalytes().Count;
                    ControllerNumWells = Controller.ControllerEO.NumWellsPerAnalyte;
                    ControllerNumChannels = Controller.ControllerEO.NumChannelsPerAnalyte;

                    ControllerNumRows = Controller.ControllerEO.NumRowsPerAnalyte;
                    ControllerNumColumns = Controller.ControllerEO.NumColumnsPerAnalyte;

                    ControllerAvailableAnalytes = Controller.ControllerEO.GetAvailableAnalytes();
                }
                // Reset before the initialized flag is set, so the first run always begins from
                // NotStarted with an empty description.
                ResetTest();
                _initialized = true;
            }
        }

        /// <summary>
        /// Resets the test. Call for every run performed before actual running.
        /// </summary>
        /// 
        public virtual void ResetTest()
        {
            Result = TestResult.NotStarted;
            ResultDescription = "";
        }

        /// <summary>
        /// Returns the test result based on the measurement collected from the instrument, called at the end of the test before we return the result and release the controller.
        /// </summary>
        /// 
        public virtual TestResult AnalyzeTestResults()
        {
            // THIS ONE JUST RETURNS UNKNOWN RESULTS
            return TestResult.NotStarted;
        }

        /// <summary>
        /// Gets a description of the result, called at the end of the test before we return the result and release the controller.
        /// </summary>
        /// 
        public virtual string GetResultDescription()
        {
            string RDescription = string.Empty;
            
            // THIS ONE JUST PROVIDES A GENERIC RESULT DESCRIPTION BASED ON THE RESULT
            if (Result == TestResult.NotStarted)
                return "Result unknown";

            else if (Result == TestResult.Aborted)
                return "Test aborted";

            else if (Result == TestResult.Failed)
                return "Test Failed.";

            else if (Result == TestResult.Ready)
                return "Test Not Started.";

            return "Test Passed.";
        }
        /// <summary>
        /// For each name, it reads the style of the template cell found under that name and records
        /// its index. A name the template lacks is logged and skipped. Report code that later
        /// indexes StyleMap with that name then gets a KeyNotFoundException.
        /// </summary>
        public virtual void LoadStyles()
        {
            StyleMap = new Dictionary<string, UInt32Value>();

            string [] foo = { 
                "BOLD_STYLE", 
                "ITALIC_STYLE", 
                "UNDERLINE_STYLE", 
                "GRID_STYLE", 
                "GAGNAM_STYLE",
                "GRID_TITLE_STYLE", 
                "ERROR_STYLE", 
                "LOW_KEY_ERROR_STYLE", 
                "GRID_ERROR_STYLE", 
                "GRID_GOOD_STYLE", 
                "BLUE_FILL_STYLE", 
                "RED_FILL_STYLE", 
                "GREEN_FILL_STYLE", 
                "ORANGE_FILL_STYLE", 
                "TAN_FILL_STYLE",
                "BLUE_FILL_GRID_STYLE", 
                "RED_FILL_GRID_STYLE", 
                "GREEN_FILL_GRID_STYLE", 
                "ORANGE_FILL_GRID_STYLE", 
                "TAN_FILL_GRID_STYLE",
                "NORMAL_STYLE", "RIGHT_JUSTIFY_STYLE", "CENTER_STYLE", "RIGHT_JUSTIFY_BOLD_STYLE", "CENTER_BOLD_STYLE", "RIGHT_JUSTIFY_GRID_STYLE", "CENTER_GRID_STYLE",
                "NUMBER_STYLE", "NERD_STYLE", "GRID_ABORT_STYLE",
                "REVISION_STYLE", "DATE_CELL", "TIME_CELL"};

            var getStyles = StyleMap;
            foreach (var style in foo)
            {
                try {
                    getStyles.Add(style, GetStyleRef(style));
                }
                catch (Exception e)
                {
                    TraceHelper.WriteInfo("LoadStyles; Exception : {0}", new object[] {e.Message });
                }
            }
        }
        /// <summary>
        /// Requires an open workbook. It returns the StyleIndex of the cell found for the given
        /// name, which OpenXML leaves null when the cell carries no style attribute.
        /// </summary>
        public UInt32Value GetStyleRef(string defname)
        {
            Cell cellStyle = _xlsxwrapper.GetCell(defname, true);
            return cellStyle.StyleIndex;
        }
        /// <summary>
        /// Start running the test, call before starting the test.
        /// </summary>
        /// <param name="DoWait">Wait for instrument to stop movemnet.</param>
        public bool BeginTest(bool DoWait = true)
        {
            TraceHelper.WriteInfo("BeginTest; Starting test: " + TestName);

            Running = true;
            ResetTest();
            _controller.ControllerMonitoring.Busy = true;

            Result = TestResult.NotStarted;          // could be already set to actual final result
            ResultDescription = "";

            Status = TestStatus.Busy;
            _needToAbort = false;

           var StatusEvent = EventAggregator.GetEvent<TestStatusChangedEventBackground>();
           var MyEvent = new TestStatusChange(Id, TestStatusChangeEventType.Start, 1);
           // The Start event goes out before the audit entry and the homing moves, so the UI shows
           // the test as started while the axes move.
           StatusEvent.Publish(MyEvent);

            {
                AuditLogEntry newEntry = new AuditLogEntry();
                newEntry.TimeStamp = DateTime.Now;
                newEntry.LogType = AuditLogEntryType.Operational;
                newEntry.ProcessItem = AuditLogEntry.AuditLogItem(AuditLogEntryType.Operational);
                newEntry.Details = "Starting Test: " + Name;
                AuditLogManager.AddAuditLogEntry(newEntry);
            }

            // Go to default axis position
            if (GoTo(MotorAxis.Probes, MotorPosition.Default, -1, -1))
                return true;
            if (GoTo(MotorAxis.Tray, MotorPosition.Default, -1, -1))
                return true;

            if (DoWait)
            {
                // wait for a bit if necessary
                TimeSpan conntectiontimett = Controller.ControllerCommunication.TimeSinceConnection();
                if (conntectiontimett < MinimumConnectionTime)
                {
                    // Need to wait a littlebit more
                    TimeSpan deltatimett = MinimumConnectionTime;
                    deltatimett = deltatimett.Subtract(conntectiontimett);

                    if (WaitFor(deltatimett))
                        return true;

                }
            }

            // Kill the heartbeat
            _oldHeartbeat = GetHeartBeat();
            SetHeartBeat(false);
            return false;
        }

        /// <summary>
        /// Returns true if device has been powered on for at least the minimum connection time.  Will also do the special maneuvers required for thermal calibration.
        /// </summary>
        public bool WaitForConnectionTime(bool CartridgeIn = false)
        {
            if (Controller.SimulationMode)
                return false;

            TimeSpan conntectiontimett = Controller.ControllerCommunication.TimeSinceConnection();
            bool waited = false;
            if (conntectiontimett < MinimumConnectionTime)
            {
                // Going in, the tray moves first and then the probes. Coming back, the order is
                // reversed: probes first, then the tray.
                if (CartridgeIn)
                {
                    waited = true;
                    if (GoTo(MotorAxis.Tray, MotorPosition.InThermal, -1, -1))
                        return true;
                    if (GoTo(MotorAxis.Probes, MotorPosition.Thermal, -1, -1))
                        return true;
                }
                // Need to wait a little bit more
                TimeSpan deltatimett = MinimumConnectionTime;
                deltatimett = deltatimett.Subtract(conntectiontimett);

                if (WaitFor(deltatimett))
                    return true;
            }
            // waited is true only when the thermal moves were made, so the return moves are
            // skipped when no wait was needed.
            if (CartridgeIn && waited)
            {
                if (GoTo(MotorAxis.Probes, MotorPosition.Default, -1, -1))
                    return true;
                if (GoTo(MotorAxis.Tray, MotorPosition.Default, -1, -1))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Call when test completed. Final cleanup has to be performed before calling it.
        /// </summary>
        /// <param name="TResult">Result of the test.</param>
        /// <param name="RDescription">String description of the result.</param>
        public virtual void CompleteTest(TestResult TResult, string RDescription)
        {

            TraceHelper.WriteInfo("CompleteTest; Test " + TestName + " is completed " + TResult.ToString());
            // An abort while not Running, for example a second CompleteTest after an earlier abort
            // already finished, is downgraded to Ready. That publishes Chilled instead of Aborted
            // and skips the homing in TestAbortTask. Running is cleared before the abort task, whose
            // unload completes the test a second time when the instrument refuses it.
            if (TResult == TestResult.Aborted)
            {
                if (Running == true)
                {
                    Running = false;
                    TestAbortTask();
                }
                else
                    TResult = TestResult.Ready;
            }

            // Covers the results other than Aborted, which never entered the branch above.
            Running = false;

            Result = TResult;
            ResultDescription = RDescription;
            Status = TestStatus.Ready;

            var StatusEvent = EventAggregator.GetEvent<TestStatusChangedEventBackground>();



            {
                AuditLogEntry newEntry = new AuditLogEntry();
                newEntry.LogType = AuditLogEntryType.Operational;
                newEntry.TimeStamp = DateTime.Now;

                newEntry.ProcessItem = AuditLogEntry.AuditLogItem(AuditLogEntryType.Operational);
                newEntry.Details = "Ending Test: " + Name + " = " + Result.ToString();
                AuditLogManager.AddAuditLogEntry(newEntry);
            }

            // Set before CreateReport so the report's TIME_END cell gets this run's end time.
            _testEndTime = DateTime.Now;

            TestLogEntry newTestEntry = new TestLogEntry();
            newTestEntry.TimeStamp = _testStartTime;
            newTestEntry.TestName = Name;
            // Records TResult after any downgrade from Aborted to Ready.
            newTestEntry.Result = TResult;
            newTestEntry.ResultDescription = RDescription;
            newTestEntry.EndTime = _testEndTime;
            TestLogManager.AddTestLogEntry(newTestEntry);

            // Restores the heartbeat state that BeginTest saved before it switched the heartbeat
            // off.
            SetHeartBeat(_oldHeartbeat);

            // home axis
            Controller.ControllerMotor.HomeAxis(MotorAxis.Probes);
            Controller.ControllerMotor.HomeAxis(MotorAxis.Tray);

            // create report
            CreateReport();

            TestStatusChange MyEvent;

            // Aborted sends Aborted with 1, a downgraded Ready sends Chilled with 1, and any other
            // result sends Completed with 0.
            if (TResult == TestResult.Aborted)
                MyEvent = new TestStatusChange(Id, TestStatusChangeEventType.Aborted, 1);
            else if (TResult == TestResult.Ready)
                MyEvent = new TestStatusChange(Id, TestStatusChangeEventType.Chilled, 1);
            else
                MyEvent = new TestStatusChange(Id, TestStatusChangeEventType.Completed, 0);

            StatusEvent.Publish(MyEvent);
            _controller.ControllerMonitoring.Busy = false;
        }
        /// <summary>
        /// The result is stored before GetResultDescription is called, because that method reads
        /// Result to choose its text.
        /// </summary>
        public void CompleteTest()
        {
            Result = AnalyzeTestResults();
            CompleteTest(Result, GetResultDescription());
            
        }
        /// <summary>
        /// Publishes one progress event for this test's Id. Position and Range are passed on
        /// unchanged for the UI to display.
        /// </summary>
        public void SetTestProgress(string ActionName, int Position, int Range, bool Status = true)
        {
            var MyEvent = new TestProgressChange(Id, ActionName, Position, Range, Status);
            TestProgressEventBackground StatusEvent = EventAggregator.GetEvent<TestProgressEventBackground>();
            StatusEvent.Publish(MyEvent);
        }

        /// <summary>
        /// Blocks the run thread until ContinueTest or AbortTest sets the gate. Between 100 ms
        /// waits it calls MonitorInstrument(false). It returns Cancel after an abort but leaves the
        /// abort flag set, so the next CheckAbort still completes the test as Aborted.
        /// </summary>
        public TestAnswer AskForUserInput(TestMessageID MessageID, string Message, TestAnswerType AnswerType)
        {
            // First reset the event so that we can receive the reply
            requestPauseCompletedManualResetEvent.Reset();

            // Tell the clients
            TestNeedUserActionEvent uiMsgPublisher = EventAggregator.GetEvent<TestNeedUserActionEvent>();
            TestNeedUserAction newRequest = new TestNeedUserAction(Id, MessageID, Message, AnswerType);
            uiMsgPublisher.Publish(newRequest);

            // Wait for them to issue a reply
            bool requestCompleted = false;
            // Saved so that ResendPreviousRequest can publish the same prompt again if a client
            // missed it.
            _previousTestRequest = newRequest;
            while (requestCompleted == false)
            {
                requestCompleted = requestPauseCompletedManualResetEvent.WaitOne(100);
                Controller.MonitorInstrument(false);
            }

            if (NeedToAbort)
                return TestAnswer.Cancel;

            // They sent back the reply
            return _currentAnswer;
        }

        /// <summary>
        /// Publishes the saved request object again without resetting the gate. It does nothing if
        /// no prompt has been sent yet.
        /// </summary>
        public void ResendPreviousRequest()
        {
            if (_previousTestRequest == null)
                return;
            // Tell the clients
            TestNeedUserActionEvent uiMsgPublisher = EventAggregator.GetEvent<TestNeedUserActionEvent>();
            uiMsgPublisher.Publish(_previousTestRequest);     
        }

        /// <summary>
        /// Returns true when the run must stop. The cartridge is stripped when detected, when
        /// detection is off, or when ForceStrip is set. A strip error completes the test only if
        /// SendEvents is set. Any exception is caught, completes the test as Aborted if SendEvents
        /// is set, and returns true.
        /// </summary>
        public bool UnloadCartridge(int Position, int Range, string Message = "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.", bool Eject = true, 
            bool SendEvents = true, ClientAttentionRequest Request = ClientAttentionRequest.EjectBothCartridgeAndPlate, bool ForceStrip = false, bool ReportErrors = true)
        {
            try
            {
                SetTestProgress("Unloading cartridge", Position, Range, true);
                if (Controller.CartridgeDetected || !Controller.UseCartridgeDetection || ForceStrip)
                {
                    if (Controller.DoStripCartridge(false, true, Eject, Message, Request, false, ReportErrors, false))
                    {
                        if (SendEvents)
                            CompleteTest(TestResult.Aborted, "Error during Unload");

                        return true;
                    }
                    else if (SendEvents && CheckAbort())
                        return true;
                }
                else
                {
                    // Reached only when detection is enabled, no cartridge is detected and
                    // ForceStrip is false.
                    if (Controller.CartridgeWasLoaded)
                        Controller.CartridgeWasLoaded = false;      // if we just ejected the plate, cartridge was already loaded on tray
                    if (Eject)
                    {
                        // EjectPlate completes the test on failure whatever SendEvents says.
                        return EjectPlate(Position, Range, Message, Request);
                    }
                }

            }
            catch (Exception)
            {
                if (SendEvents)
                    CompleteTest(TestResult.Aborted, "Exception was thrown during Unload");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Ejects the plate under the same true-means-stop rule. Unlike EjectPlate, it honours
        /// SendEvents and checks for an abort after a successful eject.
        /// </summary>
        public bool UnloadPlate(int Position, int Range, string Message = "Please remove the plate from the thermal tray. Press OK when it is done.", bool Eject = true,
            bool SendEvents = true, ClientAttentionRequest Request = ClientAttentionRequest.EjectPlate, bool ReportErrors = true)
        {
            try
            {
                SetTestProgress("Unloading plate", Position, Range, true);
                if (Controller.DoEjectPlate(false, Message, Request))
                {
                    if (SendEvents)
                        CompleteTest(TestResult.Aborted, "Error during Unload");
                    return true;
                }
                else if (SendEvents && CheckAbort())
                    return true;
            }
            catch (Exception)
            {
                if (SendEvents)
                    CompleteTest(TestResult.Aborted, "Exception was thrown during Unload");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the run must stop: a load error, an empty cartridge barcode when
        /// ReadBarcode is set, or an exception. The test is completed as Aborted only when
        /// SendCompleTestIfErrors is true.
        /// </summary>
        public bool LoadCartridge(bool ReadBarcode, bool AskCalibrant, int Position, int Range, bool EjectSupportPlate = false, string Message = "", ClientAttentionRequest Request = ClientAttentionRequest.LoadCartridge,
            bool DoPreload = true, bool ReportErrors = true, bool SendCompleTestIfErrors = true, string BarcodeImage = "", bool FailOnBarcode = true)
        {
            try
            {
                SetTestProgress("Loading cartridge", Position, Range, true);
                if (Controller.DoLoadCartridge(ReadBarcode, AskCalibrant, false, true, EjectSupportPlate, 
                    Message, Request, DoPreload, true, ReportErrors, BarcodeImage, false))
                {
                    if (SendCompleTestIfErrors)
                        CompleteTest(TestResult.Aborted, "Error during during Load");
                    return true;
                }
                else if (ReadBarcode && (Controller.ControllerBarcode.CurrentCartridgeBarcode.Length == 0))
                {
                    if (SendCompleTestIfErrors)
                        CompleteTest(TestResult.Aborted, "No Barcode on Cartridge.");
                    return true;
                }
            }
            catch (Exception)
            {
                if (SendCompleTestIfErrors)
                    CompleteTest(TestResult.Aborted, "Exception was thrown during Load");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Always completes the test as Aborted on failure or exception. Unlike the unload helpers,
        /// it does not check for an abort afterwards.
        /// </summary>
        public bool LoadPlate(int Position, int Range, string Message = "", ClientAttentionRequest Request = ClientAttentionRequest.EjectCartridgeAndHit)
        {
            try
            {
                SetTestProgress("Loading plate", Position, Range, true);
                if (Controller.DoLoadPlate(false, Message, Request, false))
                {
                    CompleteTest(TestResult.Aborted, "Error during during Load");
                    return true;
                }

            }
            catch (Exception)
            {
                CompleteTest(TestResult.Aborted, "Exception was thrown during Load");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shares UnloadPlate's eject call, but always completes the test on failure and does not
        /// check for an abort afterwards. UnloadCartridge calls it when no cartridge is present.
        /// </summary>
        public bool EjectPlate(int Position, int Range, string Message = "", ClientAttentionRequest Request = ClientAttentionRequest.EjectCartridgeAndHit)
        {
            try
            {
                SetTestProgress("Unloading plate", Position, Range, true);
                if (Controller.DoEjectPlate(false, Message, Request))
                {
                    CompleteTest(TestResult.Aborted, "Error during during Unload");
                    return true;
                }

            }
            catch (Exception)
            {
                CompleteTest(TestResult.Aborted, "Exception was thrown during Eject plate");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves one axis and returns true when the run must stop: after an abort, or after
        /// completing the test as Failed because an axis is neither Home nor Parked. With
        /// AbortOnStall false, a bad status or an exception just returns false, and the test stays
        /// running.
        /// </summary>
        public bool GoTo(MotorAxis Axis, MotorPosition Position, int TestPosition, int TestRange, bool AbortOnStall = true)
        {
            try
            {
                // check if someone gave us optional position and range
                if ((TestPosition >= 0) && (TestRange >= 0))
                    SetTestProgress("Moving " + Axis.ToString() + " to " + Position.ToString(), TestPosition, TestRange, true);

                MotorStatus Status;

                bool needtempmove= false;
                switch(Axis)
                {
                    case MotorAxis.Tray:
                        MoveInfo moveinfo1 = new MoveInfo(MotorAxis.Tray, Position, false, false, false);
                        // When ZMotorPosition is not Default, the tray move also counts as moving
                        // the probes, so the probe axis status is checked after the move as well.
                        if (Controller.ControllerMotor.ZMotorPosition != MotorPosition.Default)
                            needtempmove = true;
                        Controller.DoMoveTray(moveinfo1, false);
                        break;
                    case MotorAxis.Probes:
                        // A probe move to any target other than Default, while XMotorPosition is
                        // not InThermal, triggers the same check of the tray axis.
                        if ((Controller.ControllerMotor.XMotorPosition != MotorPosition.InThermal) && (Position != MotorPosition.Default))
                            needtempmove = true;
                        MoveInfo moveinfo2 = new MoveInfo(MotorAxis.Probes, Position, false, false, false);
                        Controller.DoMoveProbes(moveinfo2, false);
                        break;
                }
                   
                // check if someone pressed stop
                if (CheckAbort())
                    return true;

                // check final position
                Status = Controller.ControllerMotor.GetMotorStatus(Axis);
                if (Status != MotorStatus.Home && !AbortOnStall)
                    return false;

                if (Status != MotorStatus.Home && Status != MotorStatus.Parked)
                {
                    CompleteTest(TestResult.Failed, "Motor final position is not valid after move");
                    return true;
                }

                // For example, moving the tray to Default while ZMotorPosition is elsewhere
                // requires both the tray and the probes to end Home or Parked.
                if (needtempmove)
                {
                    MotorAxis Axis2;
                    if (Axis == MotorAxis.Tray)
                        Axis2 = MotorAxis.Probes;
                    else
                        Axis2 = MotorAxis.Tray;
                    
                    Status = Controller.ControllerMotor.GetMotorStatus(Axis2);
                    if (Status != MotorStatus.Home && !AbortOnStall)
                        return false;

                    if (Status != MotorStatus.Home && Status != MotorStatus.Parked)
                    {
                        CompleteTest(TestResult.Failed, "Motor final position is not valid after move 2");
                        return true;
                    }
                }
            }
            catch (Exception )
            {
                if (!AbortOnStall)
                    return false;
                CompleteTest(TestResult.Failed, "Exception was thrown during Move");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Acts only when the controller reports 8 for NumberOfWells, writing the same value to
        /// both the monitoring board and the EO board. For any other value it does nothing.
        /// </summary>
        public void SetHeartBeat(bool status)
        {
            if (Controller.ControllerCommunication.NumberOfWells == 8)
            {
                Controller.ControllerMonitoring.SetSpecialProperty("HeartbeatLED", status);
                Controller.ControllerEO.SetSpecialProperty(BoardAddress.EO, "HeartbeatLED", status);
            }
        }

        /// <summary>
        /// Returns false unless NumberOfWells is 8. In that case it reads the monitoring board's
        /// property and casts it to bool.
        /// </summary>
        public bool GetHeartBeat()
        {
            bool hbeat = false;
            if (Controller.ControllerCommunication.NumberOfWells == 8)
            {
                hbeat = (bool)Controller.ControllerMonitoring.GetSpecialProperty("HeartbeatLED");
            }

            return hbeat;
        }

        #endregion Control methods

        #region Private Methods

        /// <summary>
        /// Returns true when no template is given and nothing is written. Otherwise it copies the
        /// named embedded resource from the derived test's assembly into a new or truncated file
        /// and returns false. The name must match a manifest resource exactly.
        /// </summary>
        private bool CreateExportFile(string exportFileName)
        {
            string exportTemplate = GetExportTemplate();
            if (exportTemplate.Length == 0) return true;
            using (Stream fs = GetType().Assembly.GetManifestResourceStream(exportTemplate))
            using (Stream outFileStream = File.Create(exportFileName))
            {
                // Copies in 8 KB chunks until Read returns 0.
                byte[] buffer = new byte[8 * 1024];
                int len;
                while ((len = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    outFileStream.Write(buffer, 0, len);
                }
            }

            return false;
        }

        /// <summary>
        /// Fills the template's named ranges for serial, date, start and end times and notes. Dates
        /// are written as OLE Automation numbers, formatted through the template's DATE_CELL and
        /// TIME_CELL styles.
        /// </summary>
        private void WriteTestGeneralInfo()
        {
            _xlsxwrapper.SetValueForNamedRange("SERIAL_NUMBER", Controller.InstrumentSerialNumber ?? "");
            _xlsxwrapper.SetValueForNamedRange("TEST_DATE", _testStartTime.ToOADate(), StyleMap["DATE_CELL"]);
            _xlsxwrapper.SetValueForNamedRange("TIME_START", _testStartTime.ToOADate(), StyleMap["TIME_CELL"]);
            _xlsxwrapper.SetValueForNamedRange("TIME_END", _testEndTime.ToOADate(), StyleMap["TIME_CELL"]);
            _xlsxwrapper.SetValueForNamedRange("TESTNOTES", Notes);

            // now put the version
            // Use the test serial number cell as a basis
            DefinedNameVal cell = Xlsxwrapper.GetDefinedNameByKey("SERIAL_NUMBER");
            string DestSheet = cell.SheetName;
            // The version goes two rows above SERIAL_NUMBER, in the same column. For example,
            // StartRow "5" writes it on row 3, so SERIAL_NUMBER must start on row 3 or lower.
            uint row = UInt32.Parse(cell.StartRow) - 2;
            _xlsxwrapper.SetValue(DestSheet, cell.StartColumn, row, _version, StyleMap["BOLD_STYLE"]);

            // if user selected +Num+ of loop to run - report looping info into the file
            if(NumLoops > 1)
            {
                _xlsxwrapper.SetValue(DestSheet, OpenXMLUtil.ColumnNumberToLabel(3), row, "LOOP:", StyleMap["BOLD_STYLE"]);
                _xlsxwrapper.SetValue(DestSheet, OpenXMLUtil.ColumnNumberToLabel(4), row, (LoopIndex + 1), StyleMap["NORMAL_STYLE"]);
                _xlsxwrapper.SetValue(DestSheet, OpenXMLUtil.ColumnNumberToLabel(5), row, "of", StyleMap["BOLD_STYLE"]);
                _xlsxwrapper.SetValue(DestSheet, OpenXMLUtil.ColumnNumberToLabel(6), row, NumLoops, StyleMap["NORMAL_STYLE"]);
            }
        }

        #endregion Private Methods

        /// <summary>
        /// Hooks for derived tests. The data loaders report success by default, and DoManualTest
        /// does nothing.
        /// </summary>
        public virtual bool LoadTestData(string Analyte, object TestData) { return true; }
        public virtual bool LoadCalibrationData(string analyte, object CalibrationData) { return true; }
        public virtual void DoManualTest() { }
    }
}
