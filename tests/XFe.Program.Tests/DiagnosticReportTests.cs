using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>The hardware diagnostic tests of the composed program write their reports from the templates their parts ship.</summary>
    public class DiagnosticReportTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);

        [Fact]
        public void EachHardwareTestRunOnTheSimulatorWritesItsReportFromItsTemplate() => TheProgram.Run(WritesTheReports);

        private static void WritesTheReports()
        {
            TheProgram.Start();
            var proxy = TheProgram.Get<IXFEServiceProxy>();
            Assert.True(SpinWait.SpinUntil(() => proxy.IsRunning, Timeout));
            var locator = TheProgram.Get<IAppAndInstrumentLocator>();
            // The controller the diagnostic pages start their tests on (063 DiagnosticViewModelBase.ExecuteStartTest).
            var controller = locator.GetController(XfeSettings.ControllerName + "Sim");
            var provider = TheProgram.Get<ITestServiceProvider>();
            List<ITestInterface> listed = provider.GetAvailableTests(controller, false, "", true);

            IEventAggregator events = TheProgram.Get<IEventAggregator>();
            var ended = new ManualResetEventSlim();
            events.GetEvent<TestStatusChangedEventBackground>().Subscribe(c => { if (c.Status == TestStatusChangeEventType.MultiEnd) ended.Set(); }, ThreadOption.PublisherThread, true);
            // The operator: says yes to each question and goes on at each request of the instrument.
            ITestInterface test = null;
            events.GetEvent<TestNeedUserActionEvent>().Subscribe(r => test.ContinueTest(r.Type == TestAnswerType.YesNoCancel ? TestAnswer.Yes : TestAnswer.OK), ThreadOption.BackgroundThread, true);
            events.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(r => controller.ContinueAction(), ThreadOption.BackgroundThread, true);

            string folder = Path.Combine(new DirectoryInfo(XfeSettings.ApplicationDataFolder).Parent.Parent.FullName, "_sh", "Tests");
            var failures = new List<string>();
            foreach (string part in new[] { "BarcodeTest", "CalibrationTest", "CommTest", "EODriftTest", "LEDDriftTest", "AutozeroTest", "GripperTest",
                "HighGainRiseTimeTestt", "HoldingPressureTest", "InjectionTest", "InjectionZeroTest", "LCDTest", "LEDAndFiberTest", "LEDNoiseTest",
                "LEDReferenceTest", "LightLeakTest", "NoiseTest", "SolenoidTest", "TrayTemperatureTest", "VoltageTest", "ZProbesTest" })
            {
                test = locator.Tests.Single(t => t.GetType().Name == part);
                string[] before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
                if (listed.Contains(test))
                {
                    // Started as the diagnostic pages start it; one that warms the instrument up for minutes is stopped by
                    // the operator. The test ends on its own thread with its report.
                    ended.Reset();
                    provider.StartMultipleTest(controller, new List<ITestInterface> { test });
                    if (!ended.Wait(TimeSpan.FromSeconds(15))) provider.AbortMultipleTest();
                    Assert.True(ended.Wait(Timeout), part);
                }
                else
                {
                    // Tests the program lists for no simulated instrument (the injection zero and LCD tests): their report alone.
                    Assert.True(test.CreateReport(), part);
                }

                string report = Directory.GetFiles(folder).Except(before).OrderBy(File.GetLastWriteTimeUtc).LastOrDefault();
                if (report == null)
                {
                    failures.Add(part + ": no report");
                    continue;
                }

                string verdict = test.CurrentTestResult == TestResult.Passed ? "PASSED" : test.CurrentTestResult == TestResult.Failed ? "FAILED"
                    : test.CurrentTestResult == TestResult.Aborted ? "ABORTED" : "NOT STARTED";
                using (SpreadsheetDocument document = SpreadsheetDocument.Open(report, false))
                {
                    string found = Named(document, "FINAL_RESULT") + " " + Named(document, "FINAL_RESULT", 0, "D") + " " + Named(document, "SERIAL_NUMBER") + " " + Named(document, "SERIAL_NUMBER", -2);
                    if (found != verdict + " " + test.TestResultDescription + " " + controller.InstrumentSerialNumber + " " + test.TestVersion.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        failures.Add(part + ": " + found);
                }
            }

            Assert.Empty(failures);
        }

        /// <summary>The text of the cell a defined name of the workbook points at, or of the one that many rows below it (or in another column).</summary>
        private static string Named(SpreadsheetDocument document, string name, int rowsBelow = 0, string column = null)
        {
            string[] reference = document.WorkbookPart.Workbook.DefinedNames.Elements<DefinedName>().Single(n => n.Name == name).Text.Split('!');
            Sheet sheet = document.WorkbookPart.Workbook.Sheets.Elements<Sheet>().Single(s => s.Name == reference[0].Trim('\''));
            string[] cell = reference[1].Split('$');
            string at = (column ?? cell[1]) + (int.Parse(cell[2]) + rowsBelow);
            return ((WorksheetPart)document.WorkbookPart.GetPartById(sheet.Id)).Worksheet.Descendants<Cell>().SingleOrDefault(c => c.CellReference == at)?.CellValue?.Text;
        }
    }
}
