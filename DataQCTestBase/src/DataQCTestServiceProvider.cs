/*
 * Runs a chain of DataQC tests against an assay, one test at a time, and exports the gathered
 * results to a spreadsheet built from an embedded template. A caller gets tests from
 * GetAvailableTests, which also reloads and rewrites each test's saved configuration.
 * StartMultipleTest or CheckIfAssayHasErrorsOrWarnings then gives every test the same calculators
 * and starts only the first one. Each later test is started from OnTestStatusChanged when a
 * COMPLETED, Failed or ABORTED status arrives on a background thread; it advances
 * _CurrentTestIndex under threadLock until the list ends, and EndMultipleTest then publishes
 * ALL_TESTS_COMPLETED. ExportDataQC copies the template, maps style names to style indexes,
 * collects per-well results into _reportData and _wellsErrorTypes, then writes summary cells, a
 * colored plate map, result rows, tests not run and notes, reusing the assay name and not-run list
 * kept from the last run.
 */
using DataQCTestBase;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure;
using DocumentFormat.OpenXml;

namespace DataQCTestBase
{
    /// <summary>
    /// Exported through MEF under the provider interface with a shared creation policy, so every
    /// importer in one container gets the same instance and therefore the same run state,
    /// subscription flag and report dictionaries.
    /// </summary>
    [Export(typeof(IDataQCTestServiceProviderInterface))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class DataQCTestServiceProvider : IDisposable, IDataQCTestServiceProviderInterface
    {
        /// <summary>
        /// Starts with no analyte filter (a null AnalytesToTest is what tests receive when no
        /// filter was set) and with normalization marked unavailable.
        /// </summary>
        public DataQCTestServiceProvider()
        {
            _reportData = new Dictionary<string, List<QCReportData>>();
            _wellsErrorTypes = new Dictionary<int, int>();
            _normalizationIsAvailable = false;
            AnalytesToTest = null;
        }

        /// <summary>
        /// Guards _CurrentTestList and _CurrentTestIndex, which the calling thread writes when
        /// starting or aborting a run and the background event thread reads and advances in
        /// OnTestStatusChanged.
        /// </summary>
        private readonly object threadLock = new object();

        /// <summary>
        /// Static backing field, so the lazily resolved service is cached once and shared by every
        /// instance of the provider.
        /// </summary>
        private static IConfigurationService _configurationService;

        /// <summary>
        /// Analyte filter set by SetAnalytesToTest; null means no filter. The first test of a run
        /// receives this list itself, while each later test receives its own copy built in
        /// OnTestStatusChanged.
        /// </summary>
        private List<string> AnalytesToTest;

        /// <summary>
        /// Report rows for export, keyed by well label or by the literal key "Temperature" for
        /// test-level results; each list holds one QCReportData per test that flagged that well.
        /// Rebuilt by BuildExportData and read by DoReport and WriteData.
        /// </summary>
        private Dictionary<string, List<QCReportData>> _reportData;

        /// <summary>
        /// Well index to plate-map color class: 0 for normal errors, 1 for calibration errors, 2
        /// for warnings only. Wells without problems have no entry and are drawn with the plain
        /// grid style.
        /// </summary>
        private Dictionary<int, int> _wellsErrorTypes = new Dictionary<int, int>();

        /// <summary>
        /// Initialization failures found by the latest GetAvailableTests call; it is cleared and
        /// refilled there on every call that reaches the test loop.
        /// </summary>
        private List<NotRunError> _notRunError = new List<NotRunError>();

        /// <summary>
        /// Not-run entries shown in the exported report: seeded from _notRunError when a full run
        /// starts, then extended with each finished test's ListOfNotRun as the run advances.
        /// </summary>
        private List<NotRunError> _notRunErrorsToReport = new List<NotRunError>();

        /// <summary>
        /// Source of every DataQC test; it is used to build the available list, to look tests up by
        /// Guid or by name, and to load and save their configuration.
        /// </summary>
        [Import]
        public IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

        /// <summary>
        /// This one aggregator is used both to publish run-level status events and to receive
        /// per-test status events through the same DataQCTestStatusChanged event.
        /// </summary>
        [Import]
        private IEventAggregator EventAggregator { get; set; }

        [Import]
        private static IConfigurationService ConfigurationService
        {
            // Resolves the service through ServiceLocator on first read when nothing was set, then
            // keeps it in the static field so later reads skip the lookup.
            get
            {
                return _configurationService ?? (_configurationService = ServiceLocator.Current.GetInstance<IConfigurationService>());
            }
            set
            {
                _configurationService = value;
            }
        }

        #region List of test to be run

        //The list of test to be run.
        private List<IDataQCTestInterface> _CurrentTestList;

        //Indicates if a test is running.
        private bool _Running;

        //Indicates that we want to abort all tests
        private bool _AbortAll;

        //The index of the current test to run.
        private int _CurrentTestIndex;

        /// <summary>
        /// True for a run begun by CheckIfAssayHasErrorsOrWarnings; OnTestStatusChanged uses it to
        /// pick StartQuickTest rather than StartTest for each test after the first.
        /// </summary>
        private bool _quickTests;

        /// <summary>
        /// Set true when a run starts and false in EndMultipleTest, or right away when
        /// StartMultipleTest gets an empty list; it is read without taking threadLock.
        /// </summary>
        public bool RunningTests
        {
            get
            {
                return _Running;
            }
        }

        public bool QuickTests
        {
            get
            {
                return _quickTests;
            }
        }

        /// <summary>
        /// Only the file-name part of the assay path; it goes into every status event and into the
        /// ASSAY_FILE_NAME_CELL of the export.
        /// </summary>
        private string _currentAssayName;

        public string CurrentAssayName
        {
            get
            {
                return _currentAssayName;
            }
            set
            {
                _currentAssayName = value;
            }
        }

        #region Config File Infomation

        private const string DataFileName = "DataQCConfiguration.xml";

        /// <summary>
        /// Plain string concatenation, so XfeSettings.DataDirectory has to end with a path
        /// separator for the file to land inside that directory.
        /// </summary>
        private string DataFile
        {
            get
            {
                return XfeSettings.DataDirectory + DataFileName;
            }

        }

        #endregion

        /// <summary>
        /// Builds the list of tests that accept the assay and, as a side effect, refreshes the
        /// not-run list and the configuration file. BuildExportData calls it too, so an export
        /// initializes the tests again.
        /// </summary>
        public List<IDataQCTestInterface> GetAvailableTests(IXfeAssay Assay)
        {
            List<IDataQCTestInterface> availableTests = new List<IDataQCTestInterface>();

            XfeAssay xfeAssay = Assay as XfeAssay;

            // An assay with no plate tick data returns an empty list at once, so _notRunError
            // keeps whatever an earlier call left and the configuration file is neither read nor
            // written.
            if (xfeAssay.AssayDataSet.PlateTickDataSets.Count == 0)
            {
                return availableTests;
            }

            // Cleared only here, so each call replaces rather than adds to the not-run entries
            // that the next StartMultipleTest copies into the report.
            _notRunError.Clear();
            bool noMessage = true;
            foreach (IDataQCTestInterface test in AppAndInstrumentLocator.DataQCTests)
            {
                // A test joins the list only when InitializeTest accepts the assay; the order of
                // the locator's DataQCTests is kept, which becomes the run order.
                if (test.InitializeTest(Assay, true, noMessage))
                {
                    availableTests.Add(test);
                }
                else
                {
                    // A rejected test with an empty InitError is left out without being listed as
                    // not run; one with a message is listed for every sub-test ("All") with no
                    // group or analyte.
                    if (test.InitError.Length > 0)
                    {
                        _notRunError.Add(new NotRunError { TestName = test.TestName, SubTestName = "All", GroupName = "", Message = test.InitError, Analyte = "" });
                    }
                }
            }

            // Loading first applies the stored parameters to the tests; saving straight after
            // rewrites the file from whatever each test's SaveConfiguration adds, so the file
            // follows the current set of tests.
            LoadTestsConfiguration();
            SaveTestsConfiguration();

            return availableTests;

        }

        /// <summary>
        /// Replaces the analyte filter with a private copy of the argument, so later changes to the
        /// caller's list do not reach the tests.
        /// </summary>
        public void SetAnalytesToTest(List<string> analytesToTest)
        {
            // The old filter is dropped first, so a null or empty argument leaves AnalytesToTest
            // null, which means no filter. Example: passing ["A","B"] and then an empty list ends
            // with a null filter, not ["A","B"].
            if (AnalytesToTest != null)
            {
                AnalytesToTest.Clear();
                AnalytesToTest = null;
            }

            if (AnalytesToTest == null && analytesToTest != null && analytesToTest.Count > 0)
            {
                AnalytesToTest = new List<string>();
                AnalytesToTest.AddRange(analytesToTest);
            }
            else if (AnalytesToTest != null && analytesToTest != null && analytesToTest.Count > 0)
            {
                AnalytesToTest.Clear();
                AnalytesToTest.AddRange(analytesToTest);
            }
        }
        /// <summary>
        /// Starts a full run: it records the assay, resets the report's not-run list, announces
        /// RUNNING, hands all tests their calculators and starts the first one. It returns false
        /// only when the list is empty; the remaining tests are chained by OnTestStatusChanged.
        /// </summary>
        public bool StartMultipleTest(IXfeAssay Assay, IDataQCCalculator Calculator, IDataQCCalculator CalculatorNormalized, IDataQCCalculator CalculatorNOBckgrndCorr, List<IDataQCTestInterface> Tests, bool UseNormalization)
        {

            // Copies the init failures from the last GetAvailableTests into the report list, so
            // they appear before any not-run entries that tests add while running.
            _notRunErrorsToReport.Clear();
            _notRunErrorsToReport.AddRange(_notRunError);

            _currentAssayName = Path.GetFileName(Assay.FileName);
            _currentAssay = Assay;

            //Put list of tests in a string
            string strlist = "";
            // The list of names exists only for the debug trace below; for two tests it reads "T1;
            // T2; ".
            foreach (IDataQCTestInterface Test in Tests)
            {
                strlist += Test.TestName;
                strlist += "; ";
            }

            TraceHelper.WriteDebug("StartMultipleTest; nb = " + Tests.Count + " " + strlist);

            // Marked running before the empty-list check; the empty path below sets it back to
            // false.
            _Running = true;
            _quickTests = false;
            TraceHelper.WriteDebug("StartMultipleTest; StartTest");
            // Subscribes only once per instance; without the flag each run would add another
            // handler and every status event would advance the chain more than once.
            // BackgroundThread delivery means the handler never runs on the caller's thread.
            if (!_subscribed)
            {
                EventAggregator.GetEvent<DataQCTestStatusChanged>().Subscribe(OnTestStatusChanged, ThreadOption.BackgroundThread);
                _subscribed = true;
            }

            // Run-level events use Guid.Empty as the test id. The handler also receives them, but
            // RUNNING and ALL_TESTS_COMPLETED match none of its branches, so they change nothing.
            EventAggregator.GetEvent<DataQCTestStatusChanged>().Publish(new DataQCTestStatusChange(Guid.Empty, _currentAssayName, DataQCTestStatusChangeEventType.RUNNING, null, ""));

            // Holding threadLock while the list, index and calculators are set and the first test
            // starts means any status event for this run waits until the state is complete.
            lock (threadLock)
            {
                // Keeps the caller's list object itself, not a copy; later changes to that list,
                // or Dispose clearing this field, affect the same object.
                _CurrentTestList = Tests;

                // With nothing to run, ALL_TESTS_COMPLETED follows RUNNING at once so listeners do
                // not wait for an end that never comes.
                if (_CurrentTestList.Count == 0)
                {
                    _Running = false;
                    EventAggregator.GetEvent<DataQCTestStatusChanged>().Publish(new DataQCTestStatusChange(Guid.Empty, _currentAssayName, DataQCTestStatusChangeEventType.ALL_TESTS_COMPLETED, null, ""));
                    return false;
                }

                _CurrentTestIndex = 0;

                // Every test, not just the first, receives all three calculators here, because the
                // later tests are started from the event handler, which does not pass calculators.
                for (int i = 0; i < _CurrentTestList.Count; i++)
                {
                    _CurrentTestList[i].Calculator = Calculator;
                    _CurrentTestList[i].CalculatorNoCorr = CalculatorNOBckgrndCorr;
                    _CurrentTestList[i].CalculatorNorm = CalculatorNormalized;
                }

                // The current index is 0 here, so these two lines set up and start the first test
                // with the shared filter list itself.
                _CurrentTestList[_CurrentTestIndex].UseNormalization = UseNormalization;
                _CurrentTestList[_CurrentTestIndex].StartTest(AnalytesToTest);

            }

            return true;
        }

        /// <summary>
        /// Same setup as StartMultipleTest but in quick mode: it does not reset the report's
        /// not-run list, writes no trace, and starts tests with StartQuickTest. The chain
        /// afterwards proceeds through OnTestStatusChanged in the same way.
        /// </summary>
        public bool CheckIfAssayHasErrorsOrWarnings(IXfeAssay Assay, IDataQCCalculator Calculator, IDataQCCalculator CalculatorNormalized, IDataQCCalculator CalculatorNOBckgrndCorr, List<IDataQCTestInterface> Tests, bool UseNormalization)
        {

            _currentAssayName = Path.GetFileName(Assay.FileName);
            _currentAssay = Assay;

            //Put list of tests in a string
            string strlist = "";
            foreach (IDataQCTestInterface Test in Tests)
            {
                strlist += Test.TestName;
                strlist += "; ";
            }

            _Running = true;
            // Remembered so OnTestStatusChanged keeps using StartQuickTest for every later test of
            // this run.
            _quickTests = true;
            if (!_subscribed)
            {
                EventAggregator.GetEvent<DataQCTestStatusChanged>().Subscribe(OnTestStatusChanged, ThreadOption.BackgroundThread);
                _subscribed = true;
            }

            EventAggregator.GetEvent<DataQCTestStatusChanged>().Publish(new DataQCTestStatusChange(Guid.Empty, _currentAssayName, DataQCTestStatusChangeEventType.RUNNING, null, ""));

            lock (threadLock)
            {
                _CurrentTestList = Tests;

                if (_CurrentTestList.Count == 0)
                {
                    return false;
                }

                _CurrentTestIndex = 0;

                for (int i = 0; i < _CurrentTestList.Count; i++)
                {
                    _CurrentTestList[i].Calculator = Calculator;
                    _CurrentTestList[i].CalculatorNoCorr = CalculatorNOBckgrndCorr;
                    _CurrentTestList[i].CalculatorNorm = CalculatorNormalized;
                }

                _CurrentTestList[_CurrentTestIndex].UseNormalization = UseNormalization;
                // The first quick test gets the shared filter list itself; later quick tests get a
                // copy or an empty list depending on the status path in OnTestStatusChanged.
                _CurrentTestList[_CurrentTestIndex].StartQuickTest(AnalytesToTest);
            }

            return false;
        }

        /// <summary>
        /// Resolves Guids to tests in the given order and then behaves like the list overload.
        /// </summary>
        public bool StartMultipleTest(IXfeAssay Assay, IDataQCCalculator Calculator, IDataQCCalculator CalculatorNormalized, IDataQCCalculator CalculatorNOBckgrndCorr, List<Guid> TestGuids, bool UseNormalization)
        {

            List<IDataQCTestInterface> Tests = new List<IDataQCTestInterface>();
            foreach (Guid guid in TestGuids)
            {
                IDataQCTestInterface test = AppAndInstrumentLocator.GetDataQCTest(guid);
                // A Guid the locator cannot resolve is skipped without notice; if none resolve,
                // the run ends at once through the empty-list path.
                if (test != null)
                {
                    Tests.Add(test);
                }
            }

            return StartMultipleTest(Assay, Calculator, CalculatorNormalized, CalculatorNOBckgrndCorr, Tests, UseNormalization);
        }

        /// <summary>
        /// Guid overload of the quick check; unknown Guids are skipped the same way and the order
        /// is kept.
        /// </summary>
        public bool CheckIfAssayHasErrorsOrWarnings(IXfeAssay Assay, IDataQCCalculator Calculator, IDataQCCalculator CalculatorNormalized, IDataQCCalculator CalculatorNOBckgrndCorr, List<Guid> TestGuids, bool UseNormalization)
        {

            List<IDataQCTestInterface> Tests = new List<IDataQCTestInterface>();
            foreach (Guid guid in TestGuids)
            {
                IDataQCTestInterface test = AppAndInstrumentLocator.GetDataQCTest(guid);
                if (test != null)
                {
                    Tests.Add(test);
                }
            }

            return CheckIfAssayHasErrorsOrWarnings(Assay, Calculator, CalculatorNormalized, CalculatorNOBckgrndCorr, Tests, UseNormalization);

        }

        //Will abort the current test, then abort will be invoked to prevent running remaining test.
        public void AbortMultipleTest(bool AllTests = true)
        {
            // Takes the same lock as the event handler, so the abort flag and the target test
            // cannot change between setting the flag and aborting the current test.
            lock (threadLock)
            {
                // Read when the current test's ABORTED status arrives: true makes the handler
                // close out every remaining test, false makes it just move on to the next one.
                _AbortAll = AllTests;
                _CurrentTestList[_CurrentTestIndex].AbortTest();
            }
        }

        //Get next test to run.
        private int NextCompatibleTest()
        {
            // Advances the shared index and returns it, or -1 once it runs past the end. Callers
            // store the result back in _CurrentTestIndex, so a -1 would be kept there. Example:
            // with 3 tests at index 2 it returns -1; at index 1 it returns 2.
            _CurrentTestIndex++; //will be the next test index
            if (_CurrentTestIndex >= _CurrentTestList.Count)
            {
                return -1;
            }
            return _CurrentTestIndex;
        }

        //Test finished to be run and returned a status failure or success.
        //Run next test or stop running tests if there are no more test to run.
        private void OnTestStatusChanged(DataQCTestStatusChange testStatusChange)
        {
            // Moves the chain forward for each per-test status: an abort with _AbortAll closes all
            // remaining tests; COMPLETED or Failed gathers not-run entries and starts the next
            // test; a plain ABORTED skips to the next test. The end of the run is signalled after
            // the lock is released.
            bool endMultipleTest = false;
            lock (threadLock)
            {
                //If the test aborted we need to abort all the other test to run
                if (testStatusChange.Status == DataQCTestStatusChangeEventType.ABORTED && _AbortAll)
                {
                    // Each remaining test is marked as an error without running. Example: 4 tests,
                    // abort at index 1; the loop visits 2 and 3 and stops with the index at 3, the
                    // last test, so NextCompatibleTest never returns -1 here.
                    while (_CurrentTestIndex < _CurrentTestList.Count - 1)
                    {
                        _CurrentTestIndex = NextCompatibleTest();
                        if (_CurrentTestIndex >= 0)
                        {
                            _CurrentTestList[_CurrentTestIndex].CompleteTest(TestResult.ERROR, "Aborting all tests");
                        }
                    }
                    // Cleared so a later plain ABORTED in another run follows the skip-to-next
                    // path unless AbortMultipleTest sets it again.
                    _AbortAll = false;
                    endMultipleTest = true;
                }
                else if (testStatusChange.Status == DataQCTestStatusChangeEventType.COMPLETED || testStatusChange.Status == DataQCTestStatusChangeEventType.Failed)
                {
                    // Grab the tests that have not run. There may have been some in the previous tests list.
                    if ((_CurrentTestList[_CurrentTestIndex] as DataQCTestBaseClass).ListOfNotRun.Count > 0)
                    {
                        // Assumes each test in the list derives from DataQCTestBaseClass; these
                        // entries are added after the init failures copied in at the start.
                        _notRunErrorsToReport.AddRange((_CurrentTestList[_CurrentTestIndex] as DataQCTestBaseClass).ListOfNotRun);
                    }
                    // This is the last test in the list
                    if (_CurrentTestIndex + 1 >= _CurrentTestList.Count)
                    {
                        // The index is on the last test, so no test is started and EndMultipleTest
                        // runs once the lock is released.
                        endMultipleTest = true;
                    }
                    else
                    {
                        int NumBadWll = (_CurrentTestList[_CurrentTestIndex] as DataQCTestBaseClass).NumErrorWellsNotIgnored;
                        int NumWarningWll = (_CurrentTestList[_CurrentTestIndex] as DataQCTestBaseClass).NumWarningWellsNotIgnored;

                        // A fresh copy of the filter is built for each test started from here, or
                        // null when no filter was set, so tests never share the provider's own
                        // list.
                        List<string> analytesToTest = null;
                        if (AnalytesToTest != null)
                        {
                            analytesToTest = new List<string>();
                            analytesToTest.AddRange(AnalytesToTest);
                        }

                        _CurrentTestIndex = NextCompatibleTest(); // increase the index so we are now on the next test

                        // The branch above already made sure that another test exists, so the
                        // error trace only fires if the list or index were changed some other way.
                        if (!(_CurrentTestIndex >= _CurrentTestList.Count || _CurrentTestIndex < 0))
                        {
                            if (_quickTests)
                            {
                                //Start the next test
                                _CurrentTestList[_CurrentTestIndex].StartQuickTest(analytesToTest);
                            }
                            else
                            {
                                _CurrentTestList[_CurrentTestIndex].StartTest(analytesToTest);
                            }
                        }
                        else
                        {
                            TraceHelper.WriteError("OnTestStatusChanged; Error in DataQCTSP current test list error. Index: " + _CurrentTestIndex);
                        }
                    }

                }
                else if (testStatusChange.Status == DataQCTestStatusChangeEventType.ABORTED)
                {
                    // This is the last test in the list
                    if (_CurrentTestIndex + 1 >= _CurrentTestList.Count)
                    {
                        // The aborted test was the last one, so the run ends the same way as a
                        // normal completion.
                        endMultipleTest = true;
                    }
                    else
                    {
                        List<string> analytesToTest = null;
                        int NumBadWll = (_CurrentTestList[_CurrentTestIndex] as DataQCTestBaseClass).NumErrorWellsNotIgnored;
                        int NumWarningWll = (_CurrentTestList[_CurrentTestIndex] as DataQCTestBaseClass).NumWarningWellsNotIgnored;

                        // In this path a full run passes a copy of the filter, while a quick run
                        // passes null by default.
                        if (AnalytesToTest != null && !_quickTests)
                        {
                            analytesToTest = new List<string>();
                            analytesToTest.AddRange(AnalytesToTest);
                        }

                        // Example: in a quick run the aborted test left 2 error wells and 1
                        // warning well not ignored, so 3 > 0 and the next quick test receives an
                        // empty list instead of null.
                        if (_quickTests && (NumBadWll + NumWarningWll) > 0)
                        {
                            analytesToTest = new List<string>(); //just need the check for null analytesToTest in QuickTest to kick out
                        }

                        _CurrentTestIndex = NextCompatibleTest();  // increase the index so we are now on the next test

                        if (!(_CurrentTestIndex >= _CurrentTestList.Count || _CurrentTestIndex < 0))
                        {
                            if (_quickTests)
                                _CurrentTestList[_CurrentTestIndex].StartQuickTest(analytesToTest);
                            else
                                _CurrentTestList[_CurrentTestIndex].StartTest(analytesToTest);
                        }
                        else
                        {
                            TraceHelper.WriteError("OnTestStatusChanged; Error in DataQCTSP Abort current test list error. Index: " + _CurrentTestIndex);
                        }

                    }
                }
            }

            // Called outside the lock, so the one-second wait in EndMultipleTest does not hold
            // threadLock.
            if (endMultipleTest)
            {
                EndMultipleTest();
            }
        }

        //There are no more test to be run letting the UI know that testing is complete.
        private void EndMultipleTest()
        {
            // Waits one second on the event thread before clearing the running flag and announcing
            // completion.
            Thread.Sleep(1000);
            _Running = false;

            // Guid.Empty marks this as the run-level completion, the same event the empty-list
            // path publishes.
            EventAggregator.GetEvent<DataQCTestStatusChanged>().Publish(new DataQCTestStatusChange(Guid.Empty, _currentAssayName, DataQCTestStatusChangeEventType.ALL_TESTS_COMPLETED, null, ""));
        }

        #endregion

        #region DataQCTestServiceProviderInterface Members

        /// <summary>
        /// Only stored and returned by NormalizationIsAvailable; nothing else in this class reads
        /// it.
        /// </summary>
        private bool _normalizationIsAvailable;
        /// <summary>
        /// Set the first time a run starts and never reset, which keeps the subscription single for
        /// the life of the instance.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Set when a run starts and not read elsewhere in this class.
        /// </summary>
        private IXfeAssay _currentAssay;

        //Dispose all the test to run in the Provider
        public void Dispose()
        {
            // Clears the collections in place; because _CurrentTestList is the caller's list
            // object, that list becomes empty too.
            if (_CurrentTestList != null)
            {
                _CurrentTestList.Clear();
            }
            _wellsErrorTypes.Clear();
            if (AnalytesToTest != null)
            {
                AnalytesToTest.Clear();
            }
            _reportData.Clear();
        }

        /// <summary>
        /// Writes a fresh file with one root Tests element and lets each test add its own settings
        /// under it, overwriting the previous file.
        /// </summary>
        public void SaveTestsConfiguration()
        {
            // With no tests registered it returns before writing, so an existing file stays as it
            // was.
            if (AppAndInstrumentLocator.DataQCTests.Count() == 0)
                return;

            XmlDocument document = new XmlDocument();

            XmlNode node = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            document.AppendChild(node);
            XmlNode TestsNode = document.CreateElement("Tests");
            document.AppendChild(TestsNode);

            foreach (IDataQCTestInterface Test in AppAndInstrumentLocator.DataQCTests)
            {
                Test.SaveConfiguration(document, TestsNode);
            }

            document.Save(DataFile);
        }

        /// <summary>
        /// Reads the file and hands each test the nodes found under Tests by its name; with no file
        /// or no tests it returns without loading anything.
        /// </summary>
        public void LoadTestsConfiguration()
        {
            if (!File.Exists(DataFile))
                return;

            if (AppAndInstrumentLocator.DataQCTests.Count() == 0)
                return;

            XmlDocument document = new XmlDocument();
            // A null XmlResolver stops the loader from resolving any external resources the file
            // refers to.
            document.XmlResolver = null;
            document.Load(DataFile);

            foreach (IDataQCTestInterface Test in AppAndInstrumentLocator.DataQCTests)
            {

                // The test name is used directly as an XPath element step, so a name containing a
                // space is not a valid path and SelectNodes throws.
                string query = "//Tests/" + Test.TestName;

                XmlNodeList testNodes = null;
                try
                {
                    testNodes = document.SelectNodes(query);
                }
                catch (Exception)
                {
                    // Fallback for names ending in " Test": dropping the last five characters
                    // removes that suffix. Example: "//Tests/Drift Test" becomes "//Tests/Drift".
                    if (query.Contains(" Test"))
                    {

                        string newquery = query.Substring(0, (query.Length - 5));
                        try
                        {
                            testNodes = document.SelectNodes(newquery);
                        }
                        catch (Exception)
                        {
                            // When even the shortened query fails, the test is skipped and keeps
                            // its current settings.
                            continue;
                        }
                    }
                }
                // testNodes is null when the first query failed and the name lacks " Test"; a
                // valid query with no match gives an empty list rather than null.
                Test.LoadConfiguration(testNodes);
            }

        }

        public List<string> GetSubTestResultDescription(string TestName, string SubTextName, int WellIndex)
        {

            foreach (IDataQCTestInterface test in AppAndInstrumentLocator.DataQCTests)
            {
                if (String.Equals(test.TestName, TestName))
                {
                    return null;
                }
            }

            return new List<string>();
        }

        //Starts all available tests.
        public void RunAllTest(IXfeAssay Assay, IDataQCCalculator Calculator, IDataQCCalculator CalculatorNormalized, IDataQCCalculator CalculatorNOBckgrndCorr, bool UseNormalization)
        {

            // Runs every test that accepts the assay; the boolean result of StartMultipleTest is
            // not passed on.
            List<IDataQCTestInterface> AvailableTest = GetAvailableTests(Assay);

            StartMultipleTest(Assay, Calculator, CalculatorNormalized, CalculatorNOBckgrndCorr, AvailableTest, UseNormalization);
        }

        /// <summary>
        /// Builds the spreadsheet in a fixed order: copy the template, load styles from it, gather
        /// report data, write summary cells, then write the plate map and tables. Each later step
        /// needs StyleMap and the data built by the earlier ones.
        /// </summary>
        public void ExportDataQC(string outfile, IXfeAssay Assay, Dictionary<string, IDataQCTestResult> TestResults, bool UseNormalization)
        {
            if (outfile == null)
            {
                return;
            }


            // Number of distinct wells with an error or warning, as counted by BuildExportData; it
            // decides whether result rows or "ALL TESTS PASSED" are written.
            int NumWellsWithErrorsOrWarnings = 0;

            // CreateExportFile returns true to mean "stop", which happens when there is no
            // template resource name.
            if (CreateExportFile(outfile))
            {
                return;
            }

            // The copied template is reopened for editing; OpenOrCreate leaves the bytes just
            // written by CreateExportFile in place.
            using (FileStream fs = new FileStream(outfile, FileMode.OpenOrCreate))
            {
                // Stored in a field because LoadStyles, GetStyleRef and every writer below reach
                // the workbook through it.
                _xlsxwrapper = new OpenXMLUtil(fs);
                try
                {
                    LoadStyles();
                    // Rebuilds _reportData and _wellsErrorTypes from scratch; DoReport relies on
                    // both.
                    NumWellsWithErrorsOrWarnings = BuildExportData(Assay, TestResults);
                    WriteTestGeneralInfo(NumWellsWithErrorsOrWarnings, UseNormalization, Assay.DoO2QC, Assay.DopHQC);
                    // Writes the plate map and the result, not-run and notes sections using the
                    // data prepared above.
                    DoReport(Assay, NumWellsWithErrorsOrWarnings);
                }
                catch (Exception ex)
                {
                    // Logs the exception type, message and stack trace before passing the
                    // exception on to the caller.
                    TraceHelper.WriteError("ExportDataQC; Error {0}: {1}.\r\n{2}", ex.GetType().Name, ex.Message, ex.StackTrace.ToString());

                    throw ex;

                }
                finally
                {
                    // The workbook is saved before the wrapper is disposed, and both happen while
                    // the file stream is still open inside the using block.
                    if (_xlsxwrapper != null) _xlsxwrapper.Document.WorkbookPart.Workbook.Save();

                    _xlsxwrapper.Dispose();
                }
            }
        }


        /// <summary>
        /// Builds StyleMap by reading the style index of a named cell in the template for each
        /// style name; every name must exist in the template and names may not repeat, since Add
        /// throws on a duplicate key.
        /// </summary>
        public void LoadStyles()
        {
            StyleMap = new Dictionary<string, UInt32Value>();
            string[] styleRanges = new string[]
            {
                    "BOLD_STYLE",
                    "ITALIC_STYLE",
                    "UNDERLINE_STYLE",
                    "GRID_STYLE", //normal cell with border
                    "GAGNAM_STYLE", //table header style
                    "GRID_TITLE_STYLE",
                    "ERROR_STYLE",
                    "LOW_KEY_ERROR_STYLE",
                    "GRID_ERROR_STYLE",
                    "GRID_GOOD_STYLE",
                    "BLUE_FILL_STYLE", //box colors for well plate pictures - no border
                    "RED_FILL_STYLE",
                    "GREEN_FILL_STYLE",
                    "ORANGE_FILL_STYLE",
                    "TAN_FILL_STYLE",
                    "BLUE_FILL_GRID_STYLE", //box colors for well plate pictures - with border
                    "RED_FILL_GRID_STYLE",
                    "GREEN_FILL_GRID_STYLE",
                    "ORANGE_FILL_GRID_STYLE",
                    "TAN_FILL_GRID_STYLE",
                    "NORMAL_STYLE", //normal, no border
                    "RIGHT_JUSTIFY_STYLE", //justified right, no border
                    "CENTER_STYLE", //centered, no border
                    "RIGHT_JUSTIFY_BOLD_STYLE", //justified right, bold
                    "CENTER_BOLD_STYLE", //centered, bold, no border
                    "RIGHT_JUSTIFY_GRID_STYLE", //justified right, with border
                    "CENTER_GRID_STYLE", //centered with border
                    "NUMBER_STYLE",
                    "NERD_STYLE",
                    "GRID_ABORT_STYLE",
                    "REVISION_STYLE",
                    "GRID_CENTER_TITLE",
                    "SLOPEDATA",
                    "ERROR_GRID_CELL",
                    "WARNING_GRID_CELL",
                    "CALIBRATION_GRID_CELL",
                    "BACKGROUND_GRID_CELL",
                    "UNASSIGNED_GRID_CELL"
            };

            // Runs only after _xlsxwrapper is set, because GetStyleRef reads the open workbook.
            foreach (string defname in styleRanges)
            {
                StyleMap.Add(defname, GetStyleRef(defname));
            }
        }
        /// <summary>
        /// Maps a style name to the template style index; filled by LoadStyles and indexed by name
        /// in all the writers.
        /// </summary>
        public IDictionary<string, UInt32Value> StyleMap
        {
            get { return _stylemap; }
            set { _stylemap = value; }
        }

        /// <summary>
        /// Read-only access to the workbook wrapper of the export in progress; set only inside
        /// ExportDataQC.
        /// </summary>
        public OpenXMLUtil Xlsxwrapper
        {
            get { return _xlsxwrapper; }
        }

        public bool NormalizationIsAvailable
        {
            get
            {
                return _normalizationIsAvailable;
            }
            set
            {
                _normalizationIsAvailable = value;
            }
        }

        #endregion

        /// <summary>
        /// Resource file name; GetExportTemplate puts the DataQCTestBase namespace in front of it
        /// to form the manifest resource name.
        /// </summary>
        private static readonly string ASSAY_TEMPLATE_FILE = "DataQCExportTemplate.xlsx";

        #region Export QC Data in excel file

        IDictionary<string, UInt32Value> _stylemap;


        OpenXMLUtil _xlsxwrapper;

        /// <summary>
        /// Uses the template's defined cell for the given name and returns the style index it
        /// carries, so style formatting lives in the template rather than in code.
        /// </summary>
        public UInt32Value GetStyleRef(string defname)
        {
            return _xlsxwrapper.GetCell(defname, true).StyleIndex;
        }

        /// <summary>
        /// Streams the embedded template into a new file at the export path, replacing any existing
        /// file. It returns true only when there is no resource name to copy.
        /// </summary>
        private bool CreateExportFile(string exportFileName)
        {
            string manifestTemplate = GetExportTemplate();

            if (manifestTemplate.Length == 0)
            {
                return true;
            }

            // The outer using owns the resource stream and the inner one the created file; both
            // are closed before the method returns, so ExportDataQC can reopen the file.
            using (Stream s = GetType().Assembly.GetManifestResourceStream(manifestTemplate))
            using (Stream fs = File.Create(exportFileName))
            {

                // Copies in 8192-byte blocks until Read returns 0, writing only the bytes actually
                // read on each pass.
                byte[] buf = new byte[8192];
                int size = 0;

                while ((size = s.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, size);
                }


            }
            return false;
        }

        /// <summary>
        /// Fills the plate map at WELL_PLATE_CELL, then starting at RESULTS_START_CELL writes
        /// either the result rows or a pass line, the tests-not-run table and the notes, each
        /// placed at the row the previous section returned.
        /// </summary>
        private void DoReport(IXfeAssay Assay, int numWellsWithErrorsOrWarnings)
        {

            DefinedNameVal dnv = Xlsxwrapper.GetDefinedNameByKey("RESULTS_START_CELL");
            DefinedNameVal dnvplate = Xlsxwrapper.GetDefinedNameByKey("WELL_PLATE_CELL");

            // Headers first: plate column numbers across the header row and row letters down the
            // named column.
            DrawWellplateHeadersAt(dnvplate.SheetName, dnvplate.StartColumn, uint.Parse(dnvplate.StartRow), (Assay as XfeAssay).Plate.RowCount, (Assay as XfeAssay).Plate.ColumnCount);

            int wellIndex = 0;

            // Well rows start one below the header row. wellIndex runs row by row, so on a
            // 12-column plate row 2, column 3 is index 14 and lands in sheet column D.
            uint rIdx = uint.Parse(dnvplate.StartRow) + 1;
            // Computed once for the whole plate instead of once per well.
            List<int> UnassignedWells = AssayHelper.GetUnassignedWells(Assay as XfeAssay);

            for (uint r = 1; r <= (Assay as XfeAssay).Plate.RowCount; r++)
            {
                for (int c = 1; c <= (Assay as XfeAssay).Plate.ColumnCount; c++)
                {
                    String groupname = "";
                    // The cell shows the well's group name, or stays empty when the well belongs
                    // to no group.
                    WellGroup WG = AssayHelper.GetGroupForWell(Assay as XfeAssay, wellIndex);
                    if (WG != null) groupname = WG.GroupName;
                    // Background takes precedence over unassigned, and both over error coloring,
                    // so a background well is never drawn as an error.
                    if ((Assay as XfeAssay).Plate.Wells[wellIndex].IsBackground)
                    {
                        groupname = "BACKGROUND";
                        Xlsxwrapper.SetValue(dnvplate.SheetName, OpenXMLUtil.ColumnNumberToLabel(c + 1), rIdx, groupname, StyleMap["BACKGROUND_GRID_CELL"]);
                    }
                    else if (UnassignedWells.Contains(wellIndex))
                    {
                        Xlsxwrapper.SetValue(dnvplate.SheetName, OpenXMLUtil.ColumnNumberToLabel(c + 1), rIdx, groupname, StyleMap["UNASSIGNED_GRID_CELL"]);
                    }
                    else
                    {
                        // Wells with no entry in _wellsErrorTypes had no problems in
                        // BuildExportData and get the plain grid style.
                        if (!_wellsErrorTypes.ContainsKey(wellIndex))
                        {
                            Xlsxwrapper.SetValue(dnvplate.SheetName, OpenXMLUtil.ColumnNumberToLabel(c + 1), rIdx, groupname, StyleMap["GRID_STYLE"]);
                        }
                        else if (_wellsErrorTypes[wellIndex] == 0) //errors
                        {
                            Xlsxwrapper.SetValue(dnvplate.SheetName, OpenXMLUtil.ColumnNumberToLabel(c + 1), rIdx, groupname, StyleMap["ERROR_GRID_CELL"]);
                        }
                        else if (_wellsErrorTypes[wellIndex] == 1) //calibration
                        {
                            Xlsxwrapper.SetValue(dnvplate.SheetName, OpenXMLUtil.ColumnNumberToLabel(c + 1), rIdx, groupname, StyleMap["CALIBRATION_GRID_CELL"]);
                        }
                        else if (_wellsErrorTypes[wellIndex] == 2) //warnings
                        {
                            Xlsxwrapper.SetValue(dnvplate.SheetName, OpenXMLUtil.ColumnNumberToLabel(c + 1), rIdx, groupname, StyleMap["WARNING_GRID_CELL"]);
                        }
                    }
                    // Advanced once per plate cell in row-major order, matching the indexes used
                    // by BuildExportData and WriteData.
                    wellIndex++;
                }
                rIdx++;
            }

            string sname = dnv.SheetName;
            uint refrow = uint.Parse(dnv.StartRow);
            // Result rows are written when any well had a problem or there is test-level
            // Temperature data, since Temperature does not count toward the well total.
            if (numWellsWithErrorsOrWarnings != 0 || _reportData.ContainsKey("Temperature"))
            {
                refrow = WriteData(sname, refrow, Assay);
            }
            else
            {
                Xlsxwrapper.SetValue(sname, OpenXMLUtil.ColumnNumberToLabel(1), refrow, "ALL TESTS PASSED", StyleMap["BOLD_STYLE"]);
                refrow++;
            }

            // Leaves a gap after the previous section. Example: if the result rows end at row 30,
            // WriteData returns 31 and the not-run title goes on row 33.
            refrow = refrow + 2;

            // Returns the next row after its table, or the same row when the list is empty, so the
            // notes follow on directly.
            refrow = (uint)WriteTestsNotRun(sname, (int)refrow, _notRunErrorsToReport);

            WriteNotes(sname, (int)refrow, (Assay as XfeAssay).DataQCNotes);
        }

        /// <summary>
        /// Writes a title, a blank row, a five-column header and one row per entry, and returns the
        /// next row after two more blank rows. Example: StartRow 20 with 3 entries puts the header
        /// on 22 and entries on 23–25, and returns 28.
        /// </summary>
        protected int WriteTestsNotRun(string sheetName, int StartRow, List<NotRunError> TestsNotRun)
        {
            // An empty or null list writes nothing and hands the row back unchanged.
            if (TestsNotRun == null || TestsNotRun.Count == 0)
            {
                return StartRow;
            }

            int startcol = 1;

            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(startcol), uint.Parse(StartRow.ToString()), "Tests Not Run", StyleMap["BOLD_STYLE"]);
            StartRow = StartRow + 2;

            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(startcol), uint.Parse(StartRow.ToString()), "Test Name", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(startcol + 1), uint.Parse(StartRow.ToString()), "Sub-Test Name", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(startcol + 2), uint.Parse(StartRow.ToString()), "Analyte", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(startcol + 3), uint.Parse(StartRow.ToString()), "Group Name", StyleMap["BOLD_STYLE"]);
            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(startcol + 4), uint.Parse(StartRow.ToString()), "Message", StyleMap["BOLD_STYLE"]);
            StartRow++;


            foreach (NotRunError notRunError in TestsNotRun)
            {
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(startcol), uint.Parse(StartRow.ToString()), notRunError.TestName, StyleMap["NORMAL_STYLE"]);
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(startcol + 1), uint.Parse(StartRow.ToString()), notRunError.SubTestName, StyleMap["NORMAL_STYLE"]);
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(startcol + 2), uint.Parse(StartRow.ToString()), notRunError.Analyte, StyleMap["NORMAL_STYLE"]);
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(startcol + 3), uint.Parse(StartRow.ToString()), notRunError.GroupName, StyleMap["NORMAL_STYLE"]);
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(startcol + 4), uint.Parse(StartRow.ToString()), notRunError.Message, StyleMap["NORMAL_STYLE"]);
                StartRow++;
            }

            StartRow = StartRow + 2;
            return StartRow;
        }

        /// <summary>
        /// Writes the notes under a bold "Notes" title, one spreadsheet row per line of text, in
        /// column A.
        /// </summary>
        protected void WriteNotes(string sheetName, int StartRow, string Notes)
        {

            if (Notes == null || Notes.Length == 0)
            {
                return;
            }

            int startcol = 1;

            Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(startcol), uint.Parse(StartRow.ToString()), "Notes", StyleMap["BOLD_STYLE"]);
            StartRow++;

            // The RichTextBox converts stored RTF to plain text; if Notes is not valid RTF,
            // setting Rtf throws and the raw string is used instead.
            RichTextBox rtb = new RichTextBox();
            string TextNotes;
            try
            {
                rtb.Rtf = Notes;
                TextNotes = rtb.Text;
            }
            catch
            {
                TextNotes = Notes;
            }

            if (TextNotes.Length > 0)
            {
                // Split on line feeds; a blank line still takes a row, so the spacing of the notes
                // is kept.
                string[] Notelines = TextNotes.Split('\n');
                for (int i = 0; i < Notelines.Length; i++)
                {
                    // Removes control characters such as the carriage return left by the split and
                    // tab characters.
                    string text = new string(Notelines[i].Where(c => !char.IsControl(c)).ToArray());
                    // No style is given, so the cell keeps whatever style the template or wrapper
                    // applies by default.
                    Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(startcol), uint.Parse((StartRow + i).ToString()), text, null);
                }
            }
        }


        /// <summary>
        /// Writes one row per error and per warning message, first the test-level Temperature
        /// entries and then each well in plate order, and returns the next free row. Columns: 1
        /// well, 2 analyte or group, 3 test, 4 sub-test, 5 severity, 6 measurement, 7–12 merged
        /// message, 13 well action.
        /// </summary>
        private uint WriteData(String sheetname, uint refrow, IXfeAssay Assay)
        {

            int c = 1; //column index

            //Write Temperature errors first
            if (_reportData.ContainsKey("Temperature"))
            {
                // Temperature is a test-level result, so well and analyte are shown as "N/A".
                List<QCReportData> qclist = _reportData["Temperature"];
                string wellName = "N/A";
                string testname = "";
                string subtestname = "";
                string Analyte = "N/A";

                // The action defaults to Ignore when the assay has no action stored under the key.
                DataQCWellAction wellAction = DataQCWellAction.Ignore;
                if ((Assay as XfeAssay).AssayDataSet.DataQCWellActions.ContainsKey("Temperature"))
                {
                    wellAction = (Assay as XfeAssay).AssayDataSet.DataQCWellActions["Temperature"];
                }

                foreach (QCReportData qcrd in qclist)
                {
                    //     Test_Name, Analyte Well Num/NA, SubTestname, Table of Results, 

                    testname = qcrd.TestName;

                    foreach (string subtest in qcrd.SubTestList)
                    {
                        subtestname = subtest;

                        // Only the ErrorList entries are written for Temperature, each labelled
                        // "Warning" in the severity column.
                        if ((qcrd.ErrorList.ContainsKey(subtest)))
                        {
                            int ic = 0;
                            foreach (string s in qcrd.ErrorList[subtest])
                            {

                                // ErrorMeasList is indexed in step with ErrorList, so it needs at
                                // least as many items; this block has no catch, so an exception
                                // reaches ExportDataQC.
                                int measval = qcrd.ErrorMeasList[subtest][ic];

                                c = 1;
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, wellName, StyleMap["CENTER_GRID_STYLE"]);
                                c = 2;
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, Analyte, StyleMap["CENTER_GRID_STYLE"]);
                                c = 3;
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, testname, StyleMap["CENTER_GRID_STYLE"]);
                                c = 4;
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, subtestname, StyleMap["CENTER_GRID_STYLE"]);
                                c = 5;
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "Warning", StyleMap["CENTER_GRID_STYLE"]);
                                c = 6;
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "N/A", StyleMap["CENTER_GRID_STYLE"]);
                                c = 7;
                                // Columns 7 to 12 are merged for the message; the five covered
                                // cells still get empty values with the grid style, so each cell
                                // of the merged range carries that style.
                                Xlsxwrapper.MergeCells(sheetname, (int)refrow, c, (int)refrow, c + 5);
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, s, StyleMap["GRID_STYLE"]);
                                for (int coveredCell = 0; coveredCell < 5; coveredCell++)
                                {
                                    c = c + 1;
                                    Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "", StyleMap["GRID_STYLE"]);
                                }

                                // Set directly to 13 because the merge loop leaves c at 12.
                                c = 13;
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, wellAction.ToString(), StyleMap["CENTER_GRID_STYLE"]);

                                refrow++;
                                ic++;
                            }
                        }
                    }
                }
            }

            // now look thru all the wells and write out any problem wells

            int wellIndex = 0;
            // Walks the plate row by row with the same index order as BuildExportData, so
            // wellIndex matches the index that built each report entry.
            for (uint r = 1; r <= (Assay as XfeAssay).Plate.RowCount; r++)
            {
                for (int cidx = 1; cidx <= (Assay as XfeAssay).Plate.ColumnCount; cidx++)
                {
                    string wellLbl = AssayHelper.GetWellText(Assay as XfeAssay, wellIndex);
                    string iwName = wellLbl;
                    string testname = "";
                    string subtestname = "";
                    // The well label from GetWellText is the key under which BuildExportData
                    // stored the well's entries.
                    if (_reportData.ContainsKey(wellLbl))
                    {
                        List<QCReportData> qclist = _reportData[wellLbl];
                        DataQCWellAction wellAction = DataQCWellAction.Ignore;
                        if ((Assay as XfeAssay).AssayDataSet.DataQCWellActions.ContainsKey(iwName))
                        {
                            wellAction = (Assay as XfeAssay).AssayDataSet.DataQCWellActions[iwName];
                        }

                        foreach (QCReportData qcrd in qclist)
                        {
                            //     Test_Name, Analyte Well Num/NA, SubTestname, Table of Results, 
                            testname = qcrd.TestName;
                            // Background wells show "Background"; other wells show the group of
                            // the entry's own well index, or "N/A" without a group.
                            String analyte = "N/A";
                            if ((Assay as XfeAssay).Plate.Wells[wellIndex].IsBackground)
                            {
                                analyte = "Background";
                            }
                            else
                            {
                                WellGroup wg = AssayHelper.GetGroupForWell(Assay as XfeAssay, qcrd.WellIndex);
                                if (wg != null) analyte = wg.GroupName;
                            }
                            // An exception while writing one report entry is logged and the loop
                            // goes on with the next entry; rows already written for it stay in the
                            // sheet.
                            try
                            {
                                foreach (string subtest in qcrd.SubTestList)
                                {
                                    subtestname = subtest;
                                    // Starts at -1 so column 6 reads "N/A" unless a measurement
                                    // value is found.
                                    int measval = -1;

                                    //Write Errors first
                                    if ((qcrd.ErrorList.ContainsKey(subtest)))
                                    {
                                        int ic = 0;
                                        foreach (string s in qcrd.ErrorList[subtest])
                                        {

                                            measval = qcrd.ErrorMeasList[subtest][ic];

                                            c = 1;
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, iwName, StyleMap["CENTER_GRID_STYLE"]);
                                            c = 2;
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, analyte, StyleMap["CENTER_GRID_STYLE"]);
                                            c = 3;
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, testname, StyleMap["CENTER_GRID_STYLE"]);
                                            c = 4;
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, subtestname, StyleMap["CENTER_GRID_STYLE"]);
                                            c = 5;
                                            // Error entries are labelled "Warning" and warning
                                            // entries "Caution" in the severity column.
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "Warning", StyleMap["CENTER_GRID_STYLE"]);
                                            c = 6;
                                            // A negative measurement value is written as "N/A";
                                            // zero or above is written as a number.
                                            if (measval < 0)
                                            {
                                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "N/A", StyleMap["CENTER_GRID_STYLE"]);
                                            }
                                            else
                                            {
                                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, measval, StyleMap["CENTER_GRID_STYLE"]);
                                            }
                                            c = 7;
                                            try
                                            {
                                                Xlsxwrapper.MergeCells(sheetname, (int)refrow, c, (int)refrow, c + 5);
                                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, s, StyleMap["GRID_STYLE"]);
                                                for (int coveredCell = 0; coveredCell < 5; coveredCell++)
                                                {
                                                    c = c + 1;
                                                    Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "", StyleMap["GRID_STYLE"]);
                                                }
                                            }
                                            catch (System.Exception ex)
                                            {
                                                // Printed and then rethrown, so the outer catch
                                                // still logs it and skips the rest of this entry.
                                                Console.WriteLine(ex);
                                                throw;
                                            }
                                            c = 13;
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, wellAction.ToString(), StyleMap["CENTER_GRID_STYLE"]);


                                            refrow++;
                                            ic++;
                                        }
                                    }
                                    // Warnings for the same sub-test follow its errors, so each
                                    // sub-test's rows stay together.
                                    if ((qcrd.WarningList.ContainsKey(subtest)))
                                    {
                                        int ic = 0;
                                        foreach (string s in qcrd.WarningList[subtest])
                                        {
                                            measval = qcrd.WarningMeasList[subtest][ic];

                                            c = 1;
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, iwName, StyleMap["CENTER_GRID_STYLE"]);
                                            c = 2;
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, analyte, StyleMap["CENTER_GRID_STYLE"]);
                                            c = 3;
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, testname, StyleMap["CENTER_GRID_STYLE"]);
                                            c = 4;
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, subtestname, StyleMap["CENTER_GRID_STYLE"]);
                                            c = 5;
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "Caution", StyleMap["CENTER_GRID_STYLE"]);
                                            c = 6;
                                            if (measval < 0)
                                            {
                                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "N/A", StyleMap["CENTER_GRID_STYLE"]);

                                            }
                                            else
                                            {
                                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, measval, StyleMap["CENTER_GRID_STYLE"]);
                                            }

                                            c = 7;
                                            Xlsxwrapper.MergeCells(sheetname, (int)refrow, c, (int)refrow, c + 5);
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, s, StyleMap["GRID_STYLE"]);
                                            for (int coveredCell = 0; coveredCell < 5; coveredCell++)
                                            {
                                                c = c + 1;
                                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "", StyleMap["GRID_STYLE"]);
                                            }

                                            c = 13;
                                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, wellAction.ToString(), StyleMap["CENTER_GRID_STYLE"]);

                                            refrow++;
                                            ic++;
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                TraceHelper.WriteDebug("WriteData; " + e.Message);
                            }
                        }
                    }
                    else
                    {
                        // A well with no report data but with a stored action still gets a row,
                        // all "N/A" except the action, so every action taken appears in the
                        // report.
                        if ((Assay as XfeAssay).AssayDataSet.DataQCWellActions.ContainsKey(iwName))
                        {
                            DataQCWellAction wellAction = (Assay as XfeAssay).AssayDataSet.DataQCWellActions[iwName];
                            c = 1;
                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, iwName, StyleMap["CENTER_GRID_STYLE"]);
                            c = 2;
                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "N/A", StyleMap["CENTER_GRID_STYLE"]);
                            c = 3;
                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "N/A", StyleMap["CENTER_GRID_STYLE"]);
                            c = 4;
                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "N/A", StyleMap["CENTER_GRID_STYLE"]);
                            c = 5;
                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "N/A", StyleMap["CENTER_GRID_STYLE"]);
                            c = 6;
                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "N/A", StyleMap["CENTER_GRID_STYLE"]);
                            c = 7;
                            Xlsxwrapper.MergeCells(sheetname, (int)refrow, c, (int)refrow, c + 5);
                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "N/A", StyleMap["GRID_STYLE"]);
                            for (int coveredCell = 0; coveredCell < 5; coveredCell++)
                            {
                                c = c + 1;
                                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, "", StyleMap["GRID_STYLE"]);
                            }

                            c = 13;
                            Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(c), refrow, wellAction.ToString(), StyleMap["CENTER_GRID_STYLE"]);
                            refrow++;
                        }
                    }

                    // Advanced for every plate cell, whether or not a row was written.
                    wellIndex++;
                }
            }
            // The row after the last one written; DoReport adds its gap from here.
            return refrow;
        }

        /// <summary>
        /// Manifest resource names are the default namespace plus the file name, which is the name
        /// CreateExportFile streams from.
        /// </summary>
        public string GetExportTemplate()
        {
            return "DataQCTestBase." + ASSAY_TEMPLATE_FILE;
        }

        /// <summary>
        /// Fills the summary cells of the template; numErrors is the count of wells with errors or
        /// warnings from BuildExportData.
        /// </summary>
        private void WriteTestGeneralInfo(int numErrors, bool UseNormalization, bool useO2, bool usepH)
        {

            _xlsxwrapper.SetValueForNamedRange("ASSAY_FILE_NAME_CELL", _currentAssayName, null);
            // The date is today's date in the current culture's short format, not the date the
            // tests ran.
            _xlsxwrapper.SetValueForNamedRange("TEST_DATE_CELL", DateTime.Now.ToShortDateString(), null);
            _xlsxwrapper.SetValueForNamedRange("NUM_ERROR_CELL", numErrors, null);
            _xlsxwrapper.SetValueForNamedRange("USEO2", useO2.ToString(), null);
            _xlsxwrapper.SetValueForNamedRange("USEPH", usepH.ToString(), null);
            _xlsxwrapper.SetValueForNamedRange("USENORMALIZATION", UseNormalization.ToString(), null);

            DefinedNameVal dnv = Xlsxwrapper.GetDefinedNameByKey("NUM_ERROR_CELL");
            // The normalization note goes two rows below the NUM_ERROR_CELL row, in column A of
            // the same sheet.
            uint refrow = (uint.Parse(dnv.StartRow)) + 2;

            if (UseNormalization)
            {
                Xlsxwrapper.SetValue(dnv.SheetName, OpenXMLUtil.ColumnNumberToLabel(1), refrow, "Using Normalization", StyleMap["BOLD_STYLE"]);
            }

        }

        /// <summary>
        /// Draws the plate axes: numbers 1 to cols across rowIndex starting one column right of
        /// columnName, and row letters below rowIndex in columnName.
        /// </summary>
        protected void DrawWellplateHeadersAt(string sheetname, string columnName, uint rowIndex, int rows, int cols)
        {
            for (int c = 1; c <= cols; ++c)
            {
                // Example: with columnName "A", numbers go into B onward, the same columns
                // DoReport uses when it writes wells at column c+1.
                Xlsxwrapper.SetValue(sheetname, OpenXMLUtil.ColumnNumberToLabel(OpenXMLUtil.ColumnLabelToNumber(columnName) + c), rowIndex, c, StyleMap["CENTER_BOLD_STYLE"]);
            }

            for (uint r = 1; r <= rows; ++r)
            {
                // 64 + r gives the ASCII letters: r = 1 is 'A' and r = 8 is 'H'.
                Xlsxwrapper.SetValue(sheetname, columnName, rowIndex + r, System.Convert.ToChar(64 + r), StyleMap["RIGHT_JUSTIFY_BOLD_STYLE"]);
            }
        }

        //preparation work for exporting dataQC to excel
        //1. determine which wells have errors of warnings
        //2. get all wells and error information
        //output the number of wells with problems
        private int BuildExportData(IXfeAssay Assay, Dictionary<string, IDataQCTestResult> TestResults)
        {
            // Both dictionaries are shared with DoReport and WriteData, so they are rebuilt here
            // on every export instead of adding to a previous one.
            _reportData.Clear();
            _wellsErrorTypes.Clear();

            // Used as a set of well indexes, so a well flagged by several tests is counted once in
            // the returned total.
            Dictionary<int, bool> WellsWithErrors = new Dictionary<int, bool>();
            //First check which wells have problems
            List<IDataQCTestInterface> AvailableTests = GetAvailableTests(Assay);

            // Only results with at least one bad or warning well are looked at, and only when an
            // available test carries the same name; GetAvailableTests here initializes the tests
            // again and reloads and saves their configuration.
            foreach (KeyValuePair<string, IDataQCTestResult> pair in TestResults)
            {
                // The KEY is the test name
                // The value is the IDataQCTestResult, and within that is a dictionary that is SubTestInfo that have DETAILS of Well ERRORS
                if (pair.Value.NumBadWells != 0 || pair.Value.NumWarningWells != 0)
                {

                    //get the right test for this test name
                    string TestName = pair.Key;

                    IDataQCTestResult sTestResult = pair.Value;

                    // Matching is by exact test name; a result whose test no longer accepts the
                    // assay adds nothing to the report.
                    foreach (IDataQCTestInterface test in AvailableTests.Where(test => test.TestName == TestName))
                    {


                        if (TestName == "Temperature")
                        {
                            // Temperature results are test-level and are read from well index 0.
                            int numerr = sTestResult.GetWellNumErrors(0, "");
                            int numWarn = sTestResult.GetWellNumWarnings(0, "");

                            if (numWarn != 0 || numerr != 0)
                            {
                                // All sub-test messages for Temperature go into this one record,
                                // stored under the "Temperature" key that WriteData handles first.
                                QCReportData qcrd = new QCReportData(TestName, -1); //-1 for the test level data
                                foreach (KeyValuePair<string, SubtestInfo> subTest in (test as DataQCTestBaseClass).SubTestsInfoList)
                                {
                                    Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();
                                    Dictionary<string, List<string>> warnings = new Dictionary<string, List<string>>();
                                    foreach (string ResultKeyItem in subTest.Value.ResultKeys)
                                    {
                                        List<string> errrs = (test as DataQCTestBaseClass).GetWellSubTestErrorDetails(subTest.Key, ResultKeyItem, 0, sTestResult); //well 0
                                        List<int> errrsmeas = (test as DataQCTestBaseClass).GetWellSubTestMeasErrorList(subTest.Key, ResultKeyItem, 0, sTestResult);
                                        if (errrs.Count > 0)
                                        {
                                            errors.Add(ResultKeyItem, errrs);
                                            qcrd.AddErrors(subTest.Key, errrs, errrsmeas);
                                        }

                                        List<string> wrngs = (test as DataQCTestBaseClass).GetWellSubTestWarningDetails(subTest.Key, ResultKeyItem, 0, sTestResult); //well 0
                                        List<int> wrngsmeas = (test as DataQCTestBaseClass).GetWellSubTestMeasWarningList(subTest.Key, ResultKeyItem, 0, sTestResult);
                                        if (wrngs.Count > 0)
                                        {
                                            warnings.Add(ResultKeyItem, wrngs);
                                            // Temperature warnings are stored with an empty
                                            // sub-test key, while the errors above use the
                                            // sub-test name.
                                            qcrd.AddWarnings("", wrngs, wrngsmeas);
                                        }
                                    }
                                }

                                if (!_reportData.ContainsKey("Temperature"))
                                {
                                    _reportData.Add("Temperature", new List<QCReportData>());
                                }
                                _reportData["Temperature"].Add(qcrd);
                            }
                        }
                        else
                        {

                            // The walk uses the plate of the test's own assay in row-major order,
                            // the same order that WriteData and DoReport use.
                            int wellIndex = 0;

                            for (int r = 0; r < ((test as DataQCTestBaseClass).Assay as XfeAssay).Plate.RowCount; r++)
                            {

                                for (int c = 0; c < ((test as DataQCTestBaseClass).Assay as XfeAssay).Plate.ColumnCount; c++)
                                {

                                    // Per-well totals decide whether the well is counted and
                                    // whether a report record is built for it.
                                    int numerr = sTestResult.GetWellNumErrors(wellIndex, "");
                                    int numWarn = sTestResult.GetWellNumWarnings(wellIndex, "");

                                    if (numerr > 0 || numWarn > 0)
                                    {
                                        //this is a well that has error and/or warning
                                        if (!WellsWithErrors.Keys.Contains(wellIndex))
                                        {
                                            WellsWithErrors.Add(wellIndex, true);
                                        }
                                    }

                                    // A clean well is skipped, but the index still has to advance
                                    // so that the next well keeps its correct index.
                                    if ((numWarn == 0) && (numerr == 0))
                                    {
                                        wellIndex++;
                                        continue;
                                    }
                                    // One record per well per test; it collects messages from
                                    // every sub-test and result key of that test.
                                    QCReportData qcrd = new QCReportData(TestName, wellIndex);

                                    foreach (KeyValuePair<string, SubtestInfo> subTest in (test as DataQCTestBaseClass).SubTestsInfoList) //the subtest info
                                    {
                                        Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();
                                        Dictionary<string, List<string>> warnings = new Dictionary<string, List<string>>();

                                        foreach (string ResultKeyItem in subTest.Value.ResultKeys)
                                        {
                                            List<string> errrs = (test as DataQCTestBaseClass).GetWellSubTestErrorDetails(subTest.Key, ResultKeyItem, wellIndex, sTestResult);
                                            List<int> errrsmeas = (test as DataQCTestBaseClass).GetWellSubTestMeasErrorList(subTest.Key, ResultKeyItem, wellIndex, sTestResult);
                                            List<string> uniqueErrors = new List<string>();
                                            List<int> uniqueErrorMeas = new List<int>();
                                            if (errrs.Count > 0)
                                            {
                                                // Keeps only the first message for each measurement
                                                // value. Example: measurements [3,3,5] with messages
                                                // [a,b,c] give [3,5] and [a,c]; this needs at least
                                                // as many messages as measurements.
                                                int index = 0;
                                                foreach (int a in errrsmeas)
                                                {
                                                    if (!uniqueErrorMeas.Contains(a))
                                                    {
                                                        uniqueErrorMeas.Add(a);
                                                        uniqueErrors.Add(errrs[index]);
                                                    }
                                                    index++;
                                                }
                                                errors.Add(ResultKeyItem, uniqueErrors);

                                                qcrd.AddErrors(subTest.Key, uniqueErrors, uniqueErrorMeas); //add it to the report for the well!
                                                // Between errors the last one written wins: a well
                                                // given 0 by one test and then a calibration error
                                                // by a later test ends up as 1, and the reverse
                                                // order ends at 0.
                                                if (TestName != "Calibration" && subTest.Key != "Calibration")
                                                {
                                                    //otherwise calib errors are just warnings when used for creating wells w errors
                                                    if (!_wellsErrorTypes.ContainsKey(wellIndex))
                                                    {
                                                        _wellsErrorTypes.Add(wellIndex, 0);//normal Errors
                                                    }
                                                    else
                                                    {
                                                        _wellsErrorTypes[wellIndex] = 0;
                                                    }
                                                }
                                                else
                                                {
                                                    if (!_wellsErrorTypes.ContainsKey(wellIndex))
                                                    {
                                                        _wellsErrorTypes.Add(wellIndex, 1);//Calibration Errors
                                                    }
                                                    else
                                                    {
                                                        _wellsErrorTypes[wellIndex] = 1;
                                                    }
                                                }

                                            }

                                            List<string> wrngs = (test as DataQCTestBaseClass).GetWellSubTestWarningDetails(subTest.Key, ResultKeyItem, wellIndex, sTestResult);
                                            List<int> wrngsmeas = (test as DataQCTestBaseClass).GetWellSubTestMeasWarningList(subTest.Key, ResultKeyItem, wellIndex, sTestResult);
                                            List<string> uniqueWarnings = new List<string>();
                                            List<int> uniqueWarningMeas = new List<int>();
                                            if (wrngs.Count > 0)
                                            {
                                                int index2 = 0;
                                                foreach (int b in wrngsmeas)
                                                {
                                                    if (!uniqueWarningMeas.Contains(b))
                                                    {
                                                        uniqueWarningMeas.Add(b);
                                                        uniqueWarnings.Add(wrngs[index2]);
                                                    }
                                                    index2++;
                                                }
                                                warnings.Add(ResultKeyItem, uniqueWarnings);


                                                qcrd.AddWarnings(subTest.Key, uniqueWarnings, uniqueWarningMeas);
                                                // A warning only marks wells that have no entry yet,
                                                // so it never replaces an error class set by this or
                                                // an earlier test.
                                                if (!_wellsErrorTypes.ContainsKey(wellIndex))
                                                {
                                                    _wellsErrorTypes.Add(wellIndex, 2);//Warnings
                                                }
                                            }
                                        }

                                    }
                                    // Records are keyed by the well label, the key WriteData looks
                                    // up, and added under the label even when every message was
                                    // dropped as a duplicate.
                                    string wellLbl = AssayHelper.GetWellText((test as DataQCTestBaseClass).Assay as XfeAssay, wellIndex);
                                    if (!_reportData.ContainsKey(wellLbl))
                                    {
                                        _reportData.Add(wellLbl, new List<QCReportData>());
                                    }
                                    _reportData[wellLbl].Add(qcrd);


                                    wellIndex++;

                                }
                            }
                        }



                    }
                }
            }
            // Temperature results never add to this count, which is why DoReport also checks for
            // the "Temperature" key before writing "ALL TESTS PASSED".
            return WellsWithErrors.Count;
        }
        #endregion

        #region DataQCTestServiceProviderInterface Members


        /// <summary>
        /// Finds the first test whose name matches exactly, case included, and returns its own
        /// result; false when no test has that name.
        /// </summary>
        public bool ModifyTestParameter(string TestName, string ParameterName, object Value)
        {
            foreach (IDataQCTestInterface test in AppAndInstrumentLocator.DataQCTests)
            {
                if (String.Equals(test.TestName, TestName))
                {

                    return test.ModifyParameter(ParameterName, Value);
                }
            }

            return false;
        }

        public List<ErrorSummary> GetTestErrorsSummary(string TestName)
        {
            // Same exact-name lookup; the first matching test supplies the summary.
            foreach (IDataQCTestInterface test in AppAndInstrumentLocator.DataQCTests)
            {
                if (String.Equals(test.TestName, TestName))
                {
                    return test.GetTestErrorsSummary();
                }
            }

            // An unknown test name gives an empty list, never null.
            return new List<ErrorSummary>();
        }
        #endregion

    }
}
