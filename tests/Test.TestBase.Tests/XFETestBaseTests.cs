/*
 * Exercises the test base class through a WellCountTest driven by a TestHarness that supplies
 * mocked instrument services. Every case that runs a test calls InitializeTest with the harness
 * controller before StartTest. It then blocks on the harness's Ended signal, bounded by Timeout,
 * because the test body runs on its own thread, and it reads results only after that wait. The
 * remaining cases run nothing and check the start guards, the next-test rule, the parameter limits
 * and the Duration floor.
 */
using System;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Test.TestBase.Tests
{
    public class XFETestBaseTests
    {
        /// <summary>
        /// Upper bound for each wait on a harness signal, so a hung test thread fails an assertion
        /// instead of blocking the whole run.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        [Fact]
        public void StartTest_RunsTheTestOnItsThreadToAPassedVerdict()
        {
            var test = new WellCountTest();
            var harness = new TestHarness(test, numberOfWells: 96);
            test.InitializeTest(harness.Controller.Object, false);

            Assert.True(test.StartTest(false));
            // StartTest returns once the run is launched; Result and the other fields are final
            // only after Ended is signalled.
            Assert.True(harness.Ended.Wait(Timeout));

            Assert.Equal(TestResult.Passed, test.Result);
            Assert.Equal("Test Passed.", test.ResultDescription);
            Assert.Equal(TestStatus.Ready, test.Status);
            // Only the first status event is pinned; the events that follow Start are not checked
            // here.
            Assert.Equal(TestStatusChangeEventType.Start, harness.Statuses.First());
            Assert.Equal(TestResult.Passed, harness.TestLog.Single().Result);
            // The monitor's Busy flag must be cleared again once the run ends, otherwise the next
            // CanStartTest would refuse.
            Assert.False(harness.Monitoring.Object.Busy);
            harness.Motor.Verify(m => m.HomeAxis(MotorAxis.Probes));
            harness.Motor.Verify(m => m.HomeAxis(MotorAxis.Tray));
        }

        [Fact]
        public void CompleteTest_FailsAReadingBelowTheParameterLimit()
        {
            var test = new WellCountTest();
            // Eight wells against a minimum raised to 12 below, so the reading falls under the
            // limit and the verdict is Failed.
            var harness = new TestHarness(test, numberOfWells: 8);
            test.InitializeTest(harness.Controller.Object, false);
            Assert.True(test.ModifyParameter("minimumwells", 12));

            test.StartTest(false);
            Assert.True(harness.Ended.Wait(Timeout));

            Assert.Equal(TestResult.Failed, test.Result);
            Assert.Equal("Test Failed.", test.ResultDescription);
        }

        [Fact]
        public void BeginTest_FailsTheTestWhenAMotorDoesNotEndAtHome()
        {
            var test = new WellCountTest();
            var harness = new TestHarness(test);
            // Every axis reports stalled after homing, so the end-position check fails before any
            // reading is taken and Reading stays 0.
            harness.Motor.Setup(m => m.GetMotorStatus(It.IsAny<MotorAxis>())).Returns(MotorStatus.MOTOR_Stalled);
            test.InitializeTest(harness.Controller.Object, false);

            test.StartTest(false);
            Assert.True(harness.Ended.Wait(Timeout));

            Assert.Equal(TestResult.Failed, test.Result);
            Assert.Equal("Motor final position is not valid after move", test.ResultDescription);
            Assert.Equal(0, test.Reading);
        }

        [Fact]
        public void AbortTest_DuringTheWarmUpWaitEndsTheTestAborted()
        {
            var test = new WellCountTest();
            var harness = new TestHarness(test);
            // A connection age of zero against the one-hour minimum below keeps the run in its
            // warm-up wait. The harness reports that wait through Waiting, and AbortTest is issued
            // only after it, so the abort lands inside the wait.
            harness.Communication.Setup(c => c.TimeSinceConnection()).Returns(TimeSpan.Zero);
            test.MinimumConnectionTime = TimeSpan.FromHours(1);
            test.InitializeTest(harness.Controller.Object, false);

            test.StartTest(false);
            Assert.True(harness.Waiting.Wait(Timeout));
            test.AbortTest();
            Assert.True(harness.Ended.Wait(Timeout));

            Assert.Equal(TestResult.Aborted, test.Result);
            Assert.Equal("Test Aborted", test.ResultDescription);
            Assert.Contains(TestStatusChangeEventType.Aborted, harness.Statuses);
            // Aborting also forwards AbortAction to the instrument controller, not just the test's
            // own state.
            harness.Controller.Verify(c => c.AbortAction());
            Assert.False(harness.Monitoring.Object.Busy);
        }

        [Fact]
        public void CompleteTest_DowngradesAnAbortAfterTheTestHasEndedToReady()
        {
            var test = new WellCountTest();
            var harness = new TestHarness(test);
            test.InitializeTest(harness.Controller.Object, false);

            // With no run in progress, a late Aborted completion is downgraded: Result becomes
            // Ready and the only status raised is Chilled.
            test.CompleteTest(TestResult.Aborted, "late abort");

            Assert.Equal(TestResult.Ready, test.Result);
            Assert.Equal(TestStatusChangeEventType.Chilled, harness.Statuses.Single());
        }

        [Fact]
        public void StartTest_RefusesWithoutAnInstrument()
        {
            var test = new WellCountTest();
            new TestHarness(test);
            // A null controller makes both CanStartTest and StartTest refuse, and Result stays
            // NotStarted.
            test.InitializeTest(null, false);

            Assert.False(test.CanStartTest());
            Assert.False(test.StartTest(false));
            Assert.Equal(TestResult.NotStarted, test.Result);
        }

        [Fact]
        public void CanStartTest_RefusesAnInstrumentTheTestDoesNotSupportOrABusyOne()
        {
            var test = new WellCountTest();
            var harness = new TestHarness(test);
            test.InitializeTest(harness.Controller.Object, false);
            Assert.True(test.CanStartTest());

            harness.Monitoring.Object.Busy = true;
            Assert.False(test.CanStartTest());

            harness.Monitoring.Object.Busy = false;
            // With this descriptor CanStartTest refuses even though the monitor is no longer busy,
            // so WellCountTest does not support that instrument.
            harness.Communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.INST_24_2_4);
            Assert.False(test.CanStartTest());
        }

        [Fact]
        public void CanStartNextTest_IsBlockedOnlyByAFailedMandatoryTest()
        {
            // A Failed result blocks the next test only while MandatorySuccess is set, and a
            // Passed mandatory test unblocks it again.
            var test = new WellCountTest { Result = TestResult.Failed };
            Assert.True(test.CanStartNextTest());

            test.MandatorySuccess = true;
            Assert.False(test.CanStartNextTest());

            test.Result = TestResult.Passed;
            Assert.True(test.CanStartNextTest());
        }

        [Fact]
        public void Parameters_KeepTheirLimitsAndUniqueNames()
        {
            var test = new WellCountTest();

            // Names compare without regard to case, so "MINIMUMWELLS" duplicates the existing
            // parameter and the add is refused.
            Assert.False(test.AddParameter("MINIMUMWELLS", 1, 1, 0, 2));
            Assert.True(test.ModifyParameter("MinimumWells", 96));
            // 97 and 0 both fall outside the parameter's limits; the refused calls leave the value
            // at 96, as read back below.
            Assert.False(test.ModifyParameter("MinimumWells", 97));
            Assert.False(test.ModifyParameter("MinimumWells", 0));
            Assert.Equal(96, test.GetParameter("minimumWELLS").Value);

            test.AddParameter("Locked", 1, 1, 0, 2, "", true);
            // Added with the trailing true, this parameter refuses ModifyParameter.
            Assert.False(test.ModifyParameter("Locked", 2));
        }

        [Fact]
        public void Duration_IsNeverShorterThanOneSecond()
        {
            // A negative duration is raised to the one-second floor on assignment.
            var test = new WellCountTest { Duration = TimeSpan.FromMilliseconds(-5) };
            Assert.Equal(TimeSpan.FromSeconds(1), test.Duration);
        }
    }
}
