using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>The hardware diagnostic tests of parts 035-050 and 101, run from the program on the simulator: each writes its report from its part's template.</summary>
    public class DiagnosticReportTests2
    {
        [Theory]
        // No simulator is one of the LCD test's instruments; the light leak test's abort task ends in an endless
        // CompleteTest - TestAbortTask - EjectPlate loop on the simulator (048), and its full run takes a quarter of an hour.
        [InlineData("LCDTest.LCDTest", false)]
        [InlineData("LEDAndFiberTest.LEDAndFiberTest", true)]
        [InlineData("LEDNoiseTest.LEDNoiseTest", true)]
        [InlineData("LEDReferenceTest.LEDReferenceTest", true)]
        [InlineData("LightLeakTest.LightLeakTest", false)]
        [InlineData("NoiseTest.NoiseTest", true)]
        [InlineData("SolenoidTest.SolenoidTest", true)]
        [InlineData("TrayTemperatureTest.TrayTemperatureTest", true)]
        [InlineData("VoltageTest.VoltageTest", true)]
        [InlineData("ZProbesTest.ZProbesTest", true)]
        public void AHardwareTestRunFromTheProgramWritesItsReportFromItsTemplate(string test, bool run) => TheProgram.Run(new Run(test, run).Body);

        [Serializable]
        private sealed class Run
        {
            private readonly string _test;
            private readonly bool _run;

            public Run(string test, bool run)
            {
                _test = test;
                _run = run;
            }

            public void Body()
            {
                TheProgram.Start();
                Assert.True(SpinWait.SpinUntil(() => TheProgram.Get<IXFEServiceProxy>().IsConnectedToInstrument, TimeSpan.FromSeconds(60)));
                // The controller the diagnostic pages start their tests on (063 DiagnosticViewModelBase.ExecuteStartTest).
                IInstrumentController controller = TheProgram.Get<IAppAndInstrumentLocator>().GetController(XfeSettings.ControllerName + "Sim");
                ITestServiceProvider provider = TheProgram.Get<ITestServiceProvider>();
                ITestInterface test = TheProgram.Get<IAppAndInstrumentLocator>().Tests.Single(t => t.GetType().FullName == _test);
                IEventAggregator events = TheProgram.Get<IEventAggregator>();
                var ended = new ManualResetEventSlim();
                events.GetEvent<TestStatusChangedEventBackground>().Subscribe(c => { if (c.Status == TestStatusChangeEventType.MultiEnd) ended.Set(); }, ThreadOption.PublisherThread, true);
                // The operator: says yes to each question and goes on at each request of the instrument.
                events.GetEvent<TestNeedUserActionEvent>().Subscribe(r => test.ContinueTest(r.Type == TestAnswerType.YesNoCancel ? TestAnswer.Yes : TestAnswer.OK), ThreadOption.BackgroundThread, true);
                events.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(r => controller.ContinueAction(), ThreadOption.BackgroundThread, true);

                // The diagnostic pages list the tests (each is given the controller) before they start some.
                bool listed = provider.GetAvailableTests(controller, false, "", true).Contains(test);
                if (_run)
                {
                    Assert.True(listed);
                    provider.StartMultipleTest(controller, new List<ITestInterface> { test });
                    // A test that warms the instrument up for minutes is stopped by the operator: its report is written all the same.
                    if (!ended.Wait(TimeSpan.FromSeconds(15)))
                        provider.AbortMultipleTest();
                    Assert.True(ended.Wait(TimeSpan.FromSeconds(60)));
                }
                else
                {
                    // Closed as the test service closes the tests a run leaves.
                    test.CompleteTest(TestResult.Aborted, "Aborting all tests");
                }

                string reports = Path.Combine(new DirectoryInfo(XfeSettings.ApplicationDataFolder).Parent.Parent.FullName, "_sh", "Tests");
                using (var report = new OpenXMLUtil(Directory.GetFiles(reports).Single()))
                {
                    DefinedNameVal result = report.GetDefinedNameByKey("FINAL_RESULT");
                    string verdict = test.CurrentTestResult == TestResult.Passed ? "PASSED" : test.CurrentTestResult == TestResult.Failed ? "FAILED" : test.CurrentTestResult == TestResult.Aborted ? "ABORTED" : null;
                    Assert.Equal(verdict, report.GetValue<string>(result.SheetName, result.StartColumn, uint.Parse(result.StartRow)));
                    Assert.Equal(test.TestResultDescription, report.GetValue<string>(result.SheetName, "D", uint.Parse(result.StartRow)));
                }
            }
        }
    }
}
