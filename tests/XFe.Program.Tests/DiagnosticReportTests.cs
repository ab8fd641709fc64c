using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Modules.Preferences.ViewModel;
using MIRONO.Presentation.Controls.TestResult;
using MIRONO.Presentation.Shell.ViewModel;
using MIRONO.Widgets.StatusWidget.ViewModel;
using Xunit;
using TestStatus = MIRONO.Presentation.Controls.TestResult.TestStatus;

namespace XFe.Program.Tests
{
    /// <summary>The hardware diagnostic tests of the composed program write their reports from the templates their parts ship.</summary>
    public class DiagnosticReportTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);

        [Fact]
        public void EachHardwareTestRunOnTheSimulatorWritesItsReportFromItsTemplate() => TheProgram.Run(WritesTheReports);

        /// <summary>The System Check page of the diagnostic screen, made as the program starts.</summary>
        private static object _systemCheck;

        private static void WritesTheReports()
        {
            TheProgram.Start(MakeTheSystemCheck);
            RunsEachTest();
        }

        /// <summary>Each hardware test, run as the user runs it, writes its report.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunsEachTest()
        {
            var proxy = TheProgram.Get<IXFEServiceProxy>();
            Assert.True(SpinWait.SpinUntil(() => proxy.IsRunning, Timeout));
            // The screens made before the instrument connected are enabled once the proxy has started its services.
            Assert.True(TheProgram.Get<DiagnosticRootViewModel>().Enabled);
            Assert.True(TheProgram.Get<PreferencesRootViewModel>().Enabled);
            var locator = TheProgram.Get<IAppAndInstrumentLocator>();
            // The controller the diagnostic pages start their tests on (063 DiagnosticViewModelBase.ExecuteStartTest).
            var controller = locator.GetController(XfeSettings.ControllerName + "Sim");
            var provider = TheProgram.Get<ITestServiceProvider>();
            List<ITestInterface> listed = provider.GetAvailableTests(controller, false, "", true);

            string folder = Path.Combine(new DirectoryInfo(XfeSettings.ApplicationDataFolder).Parent.Parent.FullName, "_sh", "Tests");
            RunsTheSystemCheck(listed, folder);

            IEventAggregator events = TheProgram.Get<IEventAggregator>();
            var ended = new ManualResetEventSlim();
            events.GetEvent<TestStatusChangedEventBackground>().Subscribe(c => { if (c.Status == TestStatusChangeEventType.MultiEnd) ended.Set(); }, ThreadOption.PublisherThread, true);
            // The operator: says yes (OK) to each question of the pages and the dialog service and answers each of the status
            // widget's dialogs with its positive button.
            TheProgram.Answers["Question"] = true;
            TheProgram.Answers["Show"] = System.Windows.MessageBoxResult.OK;
            var shown = new List<ClientAttentionRequest>();
            TheProgram.Answers["LaunchDialog"] = (Func<object[], object>)(launched =>
            {
                if (launched[0] is MessageBoxViewModel box) lock (shown) shown.Add(box.Status);
                return TheProgram.Press(launched);
            });

            var page = (SystemDiagnosticViewModel)_systemCheck;
            List<MironoTest> onPage = new[] { page.OverallSystemTests, page.MeasurementSystemTests, page.ThermalTests }.SelectMany(g => g.Tests).ToList();
            var failures = new List<string>();
            // Not the LED and fiber test: it asks the user from its start, which only a page that started it answers, and no
            // page lists it.
            foreach (string part in new[] { "BarcodeTest", "CalibrationTest", "CommTest", "EODriftTest", "LEDDriftTest", "AutozeroTest", "GripperTest",
                "HighGainRiseTimeTestt", "HoldingPressureTest", "InjectionTest", "InjectionZeroTest", "LCDTest", "LEDNoiseTest",
                "LEDReferenceTest", "LightLeakTest", "NoiseTest", "SolenoidTest", "TrayTemperatureTest", "VoltageTest", "ZProbesTest" })
            {
                ITestInterface test = locator.Tests.Single(t => t.GetType().Name == part);
                MironoTest mine = onPage.SingleOrDefault(t => t.Test == test);
                string[] before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
                if (mine != null)
                {
                    // The user ticks the test alone on the System Check page and starts it; one that warms the instrument up
                    // for minutes is cancelled with the page's Cancel, which the user confirms. The noise test goes to its
                    // result, its calibration's cartridge load asked in the widget's dialog. The page follows the test to its
                    // end, and the test writes its report.
                    ended.Reset();
                    lock (shown) shown.Clear();
                    foreach (MironoTest t in onPage) t.IsChecked = t == mine;
                    Assert.True(SimulatorRun.Until(() => page.StartTestCommand.CanExecute(null), 60), part + ": Start stays disabled");
                    page.StartTestCommand.Execute(null);
                    if (part != "NoiseTest" && !SimulatorRun.Until(() => ended.IsSet, 15)) page.AbortTestCommand.Execute(null);
                    Assert.True(SimulatorRun.Until(() => ended.IsSet && !page.AreTestsRunning, part == "NoiseTest" ? 300 : (int)Timeout.TotalSeconds), part + ": " + page.CurrentTestString);
                    if (part == "NoiseTest")
                        Assert.True((test.CurrentTestResult == TestResult.Passed || test.CurrentTestResult == TestResult.Failed) && shown.Contains(ClientAttentionRequest.LoadCartridge),
                            test.TestResultDescription + ": " + string.Join(", ", shown));
                }
                else if (listed.Contains(test))
                {
                    // Tests that the System Check page does not list are started as the pages start theirs; one that warms the
                    // instrument up or waits for a request that no dialog shows is stopped as the pages stop theirs. The gripper
                    // test loads and unloads the cartridge ten times to its result, its prompts answered in the widget's dialogs.
                    ended.Reset();
                    lock (shown) shown.Clear();
                    provider.StartMultipleTest(controller, new List<ITestInterface> { test });
                    if (part != "GripperTest" && !SimulatorRun.Until(() => ended.IsSet, 15)) provider.AbortMultipleTest();
                    Assert.True(SimulatorRun.Until(() => ended.IsSet, (int)Timeout.TotalSeconds), part);
                    if (part == "GripperTest")
                        Assert.True(test.CurrentTestResult != TestResult.Aborted && shown.Contains(ClientAttentionRequest.LoadCartridge)
                            && shown.Contains(ClientAttentionRequest.UnloadCartridgeAndPlate), test.TestResultDescription + ": " + string.Join(", ", shown));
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

        /// <summary>
        /// Preferences, Diagnostic: the diagnostic screen and its pages (062), the System Check page the screen opens on, and
        /// the preferences screen; they and Start wait for the instrument.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void MakeTheSystemCheck()
        {
            var root = TheProgram.Get<DiagnosticRootViewModel>();
            Assert.False(root.Enabled);
            // The general page's folder and database as a user has saved them there (Mono's dependency properties refuse the
            // null a fresh configuration gives, and the preferences screen makes every page).
            var configuration = TheProgram.Get<IConfigurationService>();
            configuration.Set(ConfigurationSetting.TemplateDirectory, Path.GetFullPath("Templates"), "");
            configuration.Set(ConfigurationSetting.LastCloneDatabasePath, Path.GetFullPath("cyclone.cyclonedb"), "");
            Assert.False(TheProgram.Get<PreferencesRootViewModel>().Enabled);
            var page = Assert.IsType<SystemDiagnosticViewModel>(root.CurrentOption);
            Assert.False(page.StartTestCommand.CanExecute(null));
            _systemCheck = page;
            // The About page, made with the shell's menu: the Enabled it shows at each change.
            var about = TheProgram.Get<HomeAboutViewModel>();
            about.PropertyChanged += (s, e) => { if (e.PropertyName == "Enabled") _aboutEnabled = about.Enabled; };
        }

        private static bool? _aboutEnabled;

        /// <summary>
        /// Once the instrument is connected, the System Check page lists the tests compatible with it in its groups, all
        /// selected, and its Start is enabled; the user keeps two of them and starts them: the page follows them to their
        /// results and each writes its report. The first-use wizard's system check lists the same tests, Start enabled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunsTheSystemCheck(List<ITestInterface> listed, string folder)
        {
            var page = (SystemDiagnosticViewModel)_systemCheck;
            Assert.True(SimulatorRun.Until(() => page.StartTestCommand.CanExecute(null), 60), "Start stays disabled: " + page.StartTestString);
            MiroNoTestHeader[] groups = { page.OverallSystemTests, page.MeasurementSystemTests, page.ThermalTests };
            Assert.Equal(new[] { "CommTest VoltageTest HoldingPressureTest SolenoidTest", "AutozeroTest NoiseTest HighGainRiseTimeTestt", "TrayTemperatureTest" },
                groups.Select(g => string.Join(" ", g.Tests.Select(t => t.Test.GetType().Name))));
            List<MironoTest> tests = groups.SelectMany(g => g.Tests).ToList();
            Assert.All(tests, t => Assert.Contains(t.Test, listed));
            Assert.Equal(tests.Count, page.NumTestsSelected);

            // The user clears "Select all", ticks the communication and voltage tests and starts them.
            page.SelectAll = false;
            page.SelectAllCommand.Execute(null);
            Assert.False(page.StartTestCommand.CanExecute(null));
            MironoTest[] two = { tests[0], tests[1] };
            foreach (MironoTest test in two) test.IsChecked = true;
            string[] before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            Assert.True(page.StartTestCommand.CanExecute(null));
            _aboutEnabled = null;
            page.StartTestCommand.Execute(null);
            Assert.True(SimulatorRun.Until(() => !page.AreTestsRunning, 180), "the page's run did not end: " + page.CurrentTestString);
            Assert.True(SimulatorRun.Until(() => _aboutEnabled == true), "the About page is not enabled again");
            Assert.All(two, t => Assert.True(t.IsComplete && (t.Status == TestStatus.Passed || t.Status == TestStatus.Failed), t.Test.TestName + ": " + t.Status));
            Assert.All(tests.Except(two), t => Assert.False(t.IsComplete, t.Test.TestName));
            string[] reports = Directory.GetFiles(folder).Except(before).ToArray();
            Assert.Equal(2, reports.Length);
            foreach (string report in reports)
            {
                using (SpreadsheetDocument document = SpreadsheetDocument.Open(report, false))
                {
                    string version = Named(document, "SERIAL_NUMBER", -2);
                    MironoTest test = two.Single(t => t.Test.TestVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) == version);
                    Assert.Equal(test.Status == TestStatus.Passed ? "PASSED" : "FAILED", Named(document, "FINAL_RESULT"));
                }
            }

            // The first-use wizard (the view makes its model and fills its tabs) after the instrument's first run.
            var welcome = new FirstUsageWelcomeViewModel();
            welcome.FillTab();
            var check = welcome.FirstUsageSystemCheckVM;
            Assert.Equal(tests.Select(t => t.Test), new[] { check.OverallSystemTests, check.MeasurementSystemTests, check.ThermalTests }.SelectMany(g => g.Tests).Select(t => t.Test));
            Assert.True(check.StartTestCommand.CanExecute(null));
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
