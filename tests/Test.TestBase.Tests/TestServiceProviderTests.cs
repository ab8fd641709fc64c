using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace Test.TestBase.Tests
{
    /// <summary>A diagnostic test exported to the program as its test parts are.</summary>
    [Export(typeof(ITestInterface))]
    public class ListedTest : WellCountTest, ITestInterface
    {
        /// <summary>
        /// Inherits from WellCountTest, so Reading and the MinimumWells limit decide each verdict.
        /// </summary>
        public ListedTest(string name, double priority, InstrumentDescriptor instrument, bool released = true)
        {
            Name = name;
            Priority = priority;
            Released = released;
            InstrumentList.Add(instrument);
        }
    }

    public class TestServiceProviderTests
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Only ends are kept, in arrival order, so the order of ids shows the order in which tests
        /// finished.
        /// </summary>
        readonly List<Tuple<Guid, TestStatusChangeEventType>> _ends = new List<Tuple<Guid, TestStatusChangeEventType>>();
        /// <summary>
        /// One entry per Started event.
        /// </summary>
        readonly List<bool> _runningAtStart = new List<bool>();
        readonly ManualResetEventSlim _runEnded = new ManualResetEventSlim(false);

        // Records each test's start and end as the screens receive them, and the end of the run.
        TestHarness Watch(TestHarness harness)
        {
            harness.Events.GetEvent<TestStatusChangedEventBackground>().Subscribe(change =>
            {
                // Both lists share this lock because the events arrive on the run's thread.
                lock (_ends)
                {
                    if (change.Status == TestStatusChangeEventType.Started)
                        _runningAtStart.Add(harness.Provider.RunningTests);
                    else if (change.Status == TestStatusChangeEventType.Completed ||
                             change.Status == TestStatusChangeEventType.Aborted ||
                             change.Status == TestStatusChangeEventType.Chilled)
                        _ends.Add(Tuple.Create(change.Id, change.Status));
                }
                // MultiEnd marks the end of the whole run; the facts wait on it before reading the
                // lists.
                if (change.Status == TestStatusChangeEventType.MultiEnd)
                    _runEnded.Set();
            }, ThreadOption.PublisherThread, true);
            return harness;
        }

        static string[] Names(IEnumerable<ITestInterface> tests)
        {
            // Sorted names make the comparisons independent of the order the service returns.
            return tests.Select(t => t.TestName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void GetAvailableTests_ListsTheReleasedTestsGivenTheController()
        {
            var released = new ListedTest("Released", 2, InstrumentDescriptor.INST_96_2_4);
            var unreleased = new ListedTest("Unreleased", 1, InstrumentDescriptor.INST_96_2_4, released: false);
            var harness = new TestHarness(96, released, unreleased);

            // Without showAllTests only the released test is listed; with it both are. Listing
            // must also hand the controller to each test.
            Assert.Equal(new[] { "Released" }, Names(harness.Provider.GetAvailableTests(harness.Controller.Object)));
            Assert.Equal(new[] { "Released", "Unreleased" }, Names(harness.Provider.GetAvailableTests(harness.Controller.Object, showAllTests: true)));
            Assert.Same(harness.Controller.Object, released.Controller);
        }

        [Fact]
        public void GetAvailableTests_LeavesOutATestTheInstrumentDoesNotSupport()
        {
            var supported = new ListedTest("Supported", 1, InstrumentDescriptor.INST_96_2_4);
            var other = new ListedTest("Other instrument", 1, InstrumentDescriptor.INST_24_2_4);
            var harness = new TestHarness(96, supported, other);

            // A test whose list names only another descriptor is left out, because the harness
            // controller reports INST_96_2_4.
            Assert.Equal(new[] { "Supported" }, Names(harness.Provider.GetAvailableTests(harness.Controller.Object)));
        }

        [Fact]
        public void StartMultipleTest_RunsTheTestsInPriorityOrderToTheirVerdicts()
        {
            var first = new ListedTest("First", 1, InstrumentDescriptor.INST_96_2_4);
            var second = new ListedTest("Second", 2, InstrumentDescriptor.INST_96_2_4);
            // 48 wells: First passes with the default 24, and Second's limit is raised to 96 so it
            // fails.
            var harness = Watch(new TestHarness(48, first, second));
            Assert.True(second.ModifyParameter("MinimumWells", 96));

            // The list is given as second then first, but the ends arrive first then second, so
            // the run orders tests by Priority, 1 before 2.
            harness.Provider.StartMultipleTest(harness.Controller.Object, new List<ITestInterface> { second, first });
            Assert.True(_runEnded.Wait(Timeout));

            Assert.Equal(new[] { first.Id, second.Id }, _ends.Select(e => e.Item1));
            Assert.Equal(TestResult.Passed, first.Result);
            Assert.Equal(TestResult.Failed, second.Result);
            // Both Started events saw RunningTests true, and it is false again after MultiEnd.
            Assert.Equal(new[] { true, true }, _runningAtStart);
            Assert.False(harness.Provider.RunningTests);
        }

        [Fact]
        public void AbortMultipleTest_StopsTheRunAndClosesTheTestsLeft()
        {
            // Needs one hour of connection while the mock below reports zero, so the test enters
            // Waiting and stays there until the abort.
            var waiting = new ListedTest("Waiting", 1, InstrumentDescriptor.INST_96_2_4) { MinimumConnectionTime = TimeSpan.FromHours(1) };
            var next = new ListedTest("Next", 2, InstrumentDescriptor.INST_96_2_4);
            var harness = Watch(new TestHarness(96, waiting, next));
            harness.Communication.Setup(c => c.TimeSinceConnection()).Returns(TimeSpan.Zero);

            harness.Provider.StartMultipleTest(harness.Controller.Object, new List<ITestInterface> { waiting, next });
            Assert.True(harness.Waiting.Wait(Timeout));
            harness.Provider.AbortMultipleTest(true);
            Assert.True(_runEnded.Wait(Timeout));

            Assert.Equal(TestResult.Aborted, waiting.Result);
            // Next never ran, so its result stays Ready and its Reading stays 0. It ends as
            // Chilled, after the waiting test's Aborted.
            Assert.Equal(TestResult.Ready, next.Result);
            Assert.Equal(0, next.Reading);
            Assert.Equal(new[] { TestStatusChangeEventType.Aborted, TestStatusChangeEventType.Chilled }, _ends.Select(e => e.Item2).ToArray());
            Assert.False(harness.Provider.RunningTests);
        }

        [Fact]
        public void StartMultipleTest_EndsTheRunWhenACriticalTestFails()
        {
            // MandatorySuccess, plus a 96-well limit on a 48-well harness, makes this test fail.
            var critical = new ListedTest("Critical", 1, InstrumentDescriptor.INST_96_2_4) { MandatorySuccess = true };
            var next = new ListedTest("Next", 2, InstrumentDescriptor.INST_96_2_4);
            var harness = Watch(new TestHarness(48, critical, next));
            Assert.True(critical.ModifyParameter("MinimumWells", 96));

            harness.Provider.StartMultipleTest(harness.Controller.Object, new List<ITestInterface> { critical, next });
            Assert.True(_runEnded.Wait(Timeout));

            Assert.Equal(TestResult.Failed, critical.Result);
            // A Reading of 0 shows the mandatory test's failure ended the run before Next could
            // read the instrument.
            Assert.Equal(0, next.Reading);
            Assert.False(harness.Provider.RunningTests);
        }
    }
}
