using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;

using Microsoft.Practices.Prism.Events;

using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Test.TestBase
{
    /// <summary>
    /// Lists the diagnostic tests the program found (every exported ITestInterface) and runs a list
    /// of them against one instrument, in loops. The tests run as a chain: the first one is started
    /// here and each later one from OnTestStatusChanged when the one before it has ended.
    /// </summary>
    [Export(typeof(ITestServiceProvider))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class TestServiceProvider : ITestServiceProvider
    {
        public TestServiceProvider()
        {
            _testNotes = "";
        }

        private readonly object threadLock = new object();

        [Import]
        public IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

        [Import]
        private IEventAggregator EventAggregator { get; set; }

        private bool _runFromUtility;
        private bool _addMandatoryTests;
        private string _testNotes;

        public bool RunFromUtility
        {
            get { return _runFromUtility; }
            set { _runFromUtility = value; }
        }

        /// <summary>
        /// When set, CheckTestsList puts the tests a test lists as mandatory in the run, before it.
        /// </summary>
        public bool AddMandatoryTests
        {
            get { return _addMandatoryTests; }
            set { _addMandatoryTests = value; }
        }

        /// <summary>Notes given to every test of the next run, written in their reports.</summary>
        public string TestNotes
        {
            get { return _testNotes; }
            set { _testNotes = value; }
        }

        #region List of test to be run

        //The list of test to be run.
        private List<ITestInterface> _CurrentTestList;

        //Indicates if a test is running.
        private bool _Running;

        //Indicates that we want to abort all tests
        private bool _AbortAll;

        //The index of the current test to run.
        private int _CurrentTestIndex;

        private int _NumLoops;
        private int _CurrentLoop;
        private TimeSpan _MaximumDuration;
        private DateTime _StartTime;
        private bool _subscribed;

        // The test of the run that was started last; null when no run is going on.
        private ITestInterface CurrentTest
        {
            get
            {
                if (!_Running || _CurrentTestList == null || _CurrentTestIndex < 0 || _CurrentTestIndex >= _CurrentTestList.Count)
                    return null;
                return _CurrentTestList[_CurrentTestIndex];
            }
        }

        public bool RunningTests
        {
            get
            {
                return _Running;
            }
        }

        /// <summary>
        /// Gives every test the controller. A test keeps the first controller it was given.
        /// </summary>
        public void InitializeTests(IInstrumentController Controller)
        {
            foreach (ITestInterface test in AppAndInstrumentLocator.Tests)
            {
                test.InitializeTest(Controller, RunFromUtility);
            }
        }

        /// <summary>
        /// The tests that run on this controller's instrument, of TestType when one is given. Only
        /// released tests unless OnlyReleasedTest is false or showAllTests is set; from the utility,
        /// only the tests available there.
        /// </summary>
        public List<ITestInterface> GetAvailableTests(IInstrumentController Controller, bool OnlyReleasedTest = true, string TestType = "", bool showAllTests = false)
        {
            List<ITestInterface> _AvailableTests = new List<ITestInterface>();

            InitializeTests(Controller);

            foreach (ITestInterface test in AppAndInstrumentLocator.Tests)
            {
                if (!test.IsTestCompatible())
                    continue;
                if (OnlyReleasedTest && !showAllTests && !test.TestIsReleased)
                    continue;
                if (RunFromUtility && !test.AvailableInUtility)
                    continue;
                if (!String.IsNullOrEmpty(TestType) && !String.Equals(test.TestType, TestType))
                    continue;

                _AvailableTests.Add(test);
            }

            return _AvailableTests;
        }

        /// <summary>
        /// Reads one test a line, by its id or its name, and returns those of the available tests in
        /// the file's order. Lines naming no available test are left out.
        /// </summary>
        public List<ITestInterface> GetTestsFromFile(IInstrumentController Controller, string FileName, bool OnlyReleasedTest = true)
        {
            List<ITestInterface> availableTests = GetAvailableTests(Controller, OnlyReleasedTest);
            List<ITestInterface> Tests = new List<ITestInterface>();

            foreach (string line in File.ReadAllLines(FileName))
            {
                string entry = line.Trim();
                Guid id;
                ITestInterface test = Guid.TryParse(entry, out id)
                    ? availableTests.FirstOrDefault(t => t.TestId == id)
                    : availableTests.FirstOrDefault(t => String.Equals(t.TestName, entry, StringComparison.OrdinalIgnoreCase));
                if (test != null)
                {
                    Tests.Add(test);
                }
            }

            return Tests;
        }

        /// <summary>
        /// Gives each test the controller and keeps those that run on its instrument (and in the
        /// utility when run from it), once each; with AddMandatoryTests, a test's mandatory tests
        /// come in before it. OrderTest sorts the list by priority.
        /// </summary>
        public List<ITestInterface> CheckTestsList(IInstrumentController Controller, List<ITestInterface> Tests, bool OrderTest = true)
        {
            List<ITestInterface> checkedTests = new List<ITestInterface>();

            foreach (ITestInterface test in Tests)
            {
                if (AddMandatoryTests)
                {
                    foreach (Guid guid in test.MandatoryTests)
                    {
                        ITestInterface mandatoryTest = AppAndInstrumentLocator.GetTest(guid);
                        if (!checkedTests.Contains(mandatoryTest))
                            checkedTests.Add(mandatoryTest);
                    }
                }
                if (!checkedTests.Contains(test))
                    checkedTests.Add(test);
            }

            foreach (ITestInterface test in checkedTests)
            {
                test.InitializeTest(Controller, RunFromUtility);
            }
            checkedTests.RemoveAll(test => !test.IsTestCompatible() || (RunFromUtility && !test.AvailableInUtility));

            if (OrderTest)
            {
                checkedTests = checkedTests.OrderBy(test => test.TestPriority).ToList();
            }

            return checkedTests;
        }

        /// <summary>
        /// Runs the checked list NumLoops times. No new loop starts once MaximumDurationInHours
        /// (when above 0) has passed since the start.
        /// </summary>
        public void StartMultipleTest(IInstrumentController Controller, List<ITestInterface> Tests, int NumLoops = 1, double MaximumDurationInHours = 0, bool OrderTestBeforeRun = true)
        {
            List<ITestInterface> testsToRun = CheckTestsList(Controller, Tests, OrderTestBeforeRun);

            //Put list of tests in a string
            string strlist = "";
            foreach (ITestInterface Test in testsToRun)
            {
                strlist += Test.TestName;
                strlist += "; ";
            }

            TraceHelper.WriteDebug("StartMultipleTest; nb = " + testsToRun.Count + " loops = " + NumLoops + " " + strlist);

            _Running = true;
            // Subscribes only once for this shared instance.
            if (!_subscribed)
            {
                EventAggregator.GetEvent<TestStatusChangedEventBackground>().Subscribe(OnTestStatusChanged, ThreadOption.BackgroundThread);
                _subscribed = true;
            }

            EventAggregator.GetEvent<TestStatusChangedEventBackground>().Publish(new TestStatusChange(Guid.Empty, TestStatusChangeEventType.MultiStarted, testsToRun.Count));

            bool endMultipleTest;
            lock (threadLock)
            {
                _CurrentTestList = testsToRun;
                _CurrentTestIndex = -1;
                _CurrentLoop = 0;
                _NumLoops = NumLoops;
                _MaximumDuration = TimeSpan.FromHours(MaximumDurationInHours);
                _StartTime = DateTime.Now;
                _AbortAll = false;

                foreach (ITestInterface Test in _CurrentTestList)
                {
                    Test.Notes = TestNotes;
                }

                endMultipleTest = !StartNextTest();
            }

            if (endMultipleTest)
            {
                EndRunning();
            }
        }

        public void StartMultipleTest(IInstrumentController Controller, List<Guid> TestGuids, int NumLoops = 1, double MaximumDurationInHours = 0, bool OrderTestBeforeRun = true)
        {
            List<ITestInterface> Tests = new List<ITestInterface>();
            foreach (Guid guid in TestGuids)
            {
                Tests.Add(AppAndInstrumentLocator.GetTest(guid));
            }

            StartMultipleTest(Controller, Tests, NumLoops, MaximumDurationInHours, OrderTestBeforeRun);
        }

        public void StartMultipleTest(IInstrumentController Controller, string FileName, int NumLoops = 1, double MaximumDurationInHours = 0, bool OrderTestBeforeRun = true)
        {
            StartMultipleTest(Controller, GetTestsFromFile(Controller, FileName), NumLoops, MaximumDurationInHours, OrderTestBeforeRun);
        }

        //Will abort the current test; with AllTests the remaining tests are not run.
        public void AbortMultipleTest(bool AllTests = true)
        {
            // The test's end status then reaches OnTestStatusChanged, which uses _AbortAll to
            // decide whether the rest of the chain is skipped.
            lock (threadLock)
            {
                if (CurrentTest == null)
                    return;
                _AbortAll = AllTests;
                CurrentTest.AbortTest();
            }
        }

        public void ResendLastTestRequest()
        {
            lock (threadLock)
            {
                if (CurrentTest != null)
                    CurrentTest.ResendPreviousRequest();
            }
        }

        public void ChangeNumLoops(int NewNumLoops)
        {
            lock (threadLock)
            {
                _NumLoops = NewNumLoops;
            }
        }

        /// <summary>
        /// Moves to the next test of the list, or to the first one of a new loop, and starts it.
        /// A test that cannot start, or whose mandatory tests have not passed, is reported
        /// NotStarted and skipped. Returns false when nothing is left to run.
        /// </summary>
        private bool StartNextTest()
        {
            bool newLoop = false;
            while (true)
            {
                _CurrentTestIndex++;
                if (_CurrentTestIndex >= _CurrentTestList.Count)
                {
                    if (_CurrentTestList.Count == 0 || _CurrentLoop + 1 >= _NumLoops)
                        return false;
                    if (_MaximumDuration > TimeSpan.Zero && DateTime.Now - _StartTime >= _MaximumDuration)
                        return false;
                    _CurrentLoop++;
                    _CurrentTestIndex = 0;
                    newLoop = true;
                }

                ITestInterface test = _CurrentTestList[_CurrentTestIndex];
                if (MandatoryTestsPassed(test) && test.StartTest(RunFromUtility, newLoop, _CurrentLoop, _NumLoops))
                    return true;

                TraceHelper.WriteInfo("StartNextTest; Test " + test.TestName + " was not started");
                EventAggregator.GetEvent<TestStatusChangedEventBackground>().Publish(new TestStatusChange(test.TestId, TestStatusChangeEventType.NotStarted, 0));
            }
        }

        // The tests a test lists as mandatory must have passed before it runs.
        private bool MandatoryTestsPassed(ITestInterface test)
        {
            foreach (Guid guid in test.MandatoryTests)
            {
                ITestInterface mandatoryTest = AppAndInstrumentLocator.Tests.FirstOrDefault(t => t.TestId == guid);
                if (mandatoryTest == null || mandatoryTest.CurrentTestResult != TestResult.Passed)
                    return false;
            }
            return true;
        }

        //Test finished to be run and returned a status failure or success.
        //Run next test or stop running tests if there are no more test to run.
        private void OnTestStatusChanged(TestStatusChange testStatusChange)
        {
            if (testStatusChange.Status != TestStatusChangeEventType.Completed &&
                testStatusChange.Status != TestStatusChangeEventType.Aborted &&
                testStatusChange.Status != TestStatusChangeEventType.Chilled)
                return;

            bool endMultipleTest = false;
            lock (threadLock)
            {
                ITestInterface currentTest = CurrentTest;
                if (currentTest == null || testStatusChange.Id != currentTest.TestId)
                    return;

                // An abort of all tests, or a critical test that did not pass, ends the run: the
                // tests left in the list are closed without running.
                if (_AbortAll || !currentTest.CanStartNextTest())
                {
                    while (_CurrentTestIndex < _CurrentTestList.Count - 1)
                    {
                        _CurrentTestIndex++;
                        _CurrentTestList[_CurrentTestIndex].CompleteTest(TestResult.Aborted, "Aborting all tests");
                    }
                    endMultipleTest = true;
                }
                else
                {
                    endMultipleTest = !StartNextTest();
                }
            }

            if (endMultipleTest)
            {
                EndRunning();
            }
        }

        //There are no more test to be run letting the UI know that testing is complete.
        public void EndRunning()
        {
            _Running = false;

            EventAggregator.GetEvent<TestStatusChangedEventBackground>().Publish(new TestStatusChange(Guid.Empty, TestStatusChangeEventType.MultiEnd, 0));
        }

        #endregion
    }
}
