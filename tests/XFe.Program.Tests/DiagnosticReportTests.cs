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
            // The XFe96 simulator connects, or stops at the serial number check (an error dialog), in the background.
            var proxy = TheProgram.Get<IXFEServiceProxy>();
            Assert.True(SpinWait.SpinUntil(() => proxy.IsRunning || TheProgram.Dialogs.Count > 0, Timeout));
            var locator = TheProgram.Get<IAppAndInstrumentLocator>();
            var controller = locator.GetController(XfeSettings.ControllerName + "Sim");
            var provider = TheProgram.Get<ITestServiceProvider>();
            List<ITestInterface> listed = provider.GetAvailableTests(controller, false, "", true);

            var statuses = new List<TestStatusChange>();
            TheProgram.Get<IEventAggregator>().GetEvent<TestStatusChangedEventBackground>().Subscribe(change => { lock (statuses) statuses.Add(change); }, ThreadOption.PublisherThread, true);
            bool Seen(Func<TestStatusChange, bool> what) { lock (statuses) return statuses.Any(what); }

            string folder = Path.Combine(new DirectoryInfo(XfeSettings.ApplicationDataFolder).Parent.Parent.FullName, "_sh", "Tests");
            var failures = new List<string>();
            foreach (string part in new[] { "BarcodeTest", "CalibrationTest", "CommTest", "EODriftTest", "LEDDriftTest", "AutozeroTest", "GripperTest",
                "HighGainRiseTimeTestt", "HoldingPressureTest", "InjectionTest", "InjectionZeroTest" })
            {
                ITestInterface test = locator.Tests.Single(t => t.GetType().Name == part);
                string[] before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
                string verdict;
                if (listed.Contains(test))
                {
                    // Started as the diagnostic pages start it, and stopped once it has begun: the test ends on its own thread with its report.
                    lock (statuses) statuses.Clear();
                    provider.StartMultipleTest(controller, new List<ITestInterface> { test });
                    Assert.True(SpinWait.SpinUntil(() => Seen(s => s.Id == test.TestId && s.Status == TestStatusChangeEventType.Start), Timeout), part);
                    provider.AbortMultipleTest();
                    Assert.True(SpinWait.SpinUntil(() => Seen(s => s.Id == test.TestId && s.Status == TestStatusChangeEventType.Aborted), Timeout), part);
                    verdict = "ABORTED";
                }
                else
                {
                    // The program lists the injection zero test for no simulated instrument (only the injection testers): its report alone.
                    Assert.True(test.CreateReport(), part);
                    verdict = "NOT STARTED";
                }

                string report = Directory.GetFiles(folder).Except(before).OrderBy(File.GetLastWriteTimeUtc).LastOrDefault();
                if (report == null)
                {
                    failures.Add(part + ": no report");
                    continue;
                }

                using (SpreadsheetDocument document = SpreadsheetDocument.Open(report, false))
                {
                    string found = Named(document, "FINAL_RESULT") + " " + Named(document, "SERIAL_NUMBER") + " " + Named(document, "SERIAL_NUMBER", -2);
                    if (found != verdict + " " + controller.InstrumentSerialNumber + " " + test.TestVersion.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        failures.Add(part + ": " + found);
                }
            }

            Assert.Empty(failures);
        }

        /// <summary>The text of the cell a defined name of the workbook points at, or of the one that many rows below it.</summary>
        private static string Named(SpreadsheetDocument document, string name, int rowsBelow = 0)
        {
            string[] reference = document.WorkbookPart.Workbook.DefinedNames.Elements<DefinedName>().Single(n => n.Name == name).Text.Split('!');
            Sheet sheet = document.WorkbookPart.Workbook.Sheets.Elements<Sheet>().Single(s => s.Name == reference[0].Trim('\''));
            string[] cell = reference[1].Split('$');
            string at = cell[1] + (int.Parse(cell[2]) + rowsBelow);
            return ((WorksheetPart)document.WorkbookPart.GetPartById(sheet.Id)).Worksheet.Descendants<Cell>().SingleOrDefault(c => c.CellReference == at)?.CellValue?.Text;
        }
    }
}
