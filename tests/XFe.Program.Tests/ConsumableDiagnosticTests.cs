using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Events;
using MIRONO.Modules.Preferences.ViewModel;
using MIRONO.Presentation.Controls.TestResult;
using MIRONO.Widgets.ProbeWidget.ViewModel;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>The consumable tests of the diagnostic screen, run on the simulator as the user runs them from their page.</summary>
    public class ConsumableDiagnosticTests
    {
        /// <summary>
        /// With a cartridge loaded, the calibration test asks whether to use it; the user answers Yes in the dialog, and the test
        /// calibrates on that cartridge: it is unloaded once, at the test's end, and no other cartridge is loaded.
        /// </summary>
        [Fact]
        public void TheCalibrationTestKeepsTheLoadedCartridgeTheUserChoosesToUse() => TheProgram.Run(KeepsTheCartridge);

        /// <summary>The Consumables page of the diagnostic screen, made as the program starts.</summary>
        private static object _page;

        private static void KeepsTheCartridge()
        {
            SimulatorRun.Connect(() => _page = TheProgram.Get<DiagnosticRootViewModel>().Options[3]);
            Calibrates();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Calibrates()
        {
            var progress = new List<string>();
            TheProgram.Get<IEventAggregator>().GetEvent<TestProgressEventBackground>().Subscribe(p => { lock (progress) progress.Add(p.ActionName); }, ThreadOption.PublisherThread, true);
            // The user answers the status widget's dialogs with their positive button, and Yes to the page's questions.
            TheProgram.Answers["LaunchDialog"] = (Func<object[], object>)TheProgram.Press;
            TheProgram.Answers["Question"] = true;
            var probes = (ProbeWidgetViewModel)TheProgram.Widgets.Single(w => w is ProbeWidgetViewModel);
            probes.LoadCartridgeCommand.Execute(null);
            Assert.True(SimulatorRun.Until(() => probes.StripCartridgeCommand.CanExecute(null), 180), "no cartridge was loaded");

            var page = (ConsumableDiagnosticViewModel)_page;
            foreach (MironoTest test in page.ConsumableTest.Tests) test.IsChecked = test.Test.GetType().Name == "CalibrationTest";
            Assert.True(SimulatorRun.Until(() => page.StartTestCommand.CanExecute(null), 60), "Start stays disabled");
            page.StartTestCommand.Execute(null);
            Assert.True(SimulatorRun.Until(() => page.AreTestsRunning == false, 300), page.CurrentTestString);

            Assert.Contains(TheProgram.Dialogs, d => d.StartsWith("Question(") && d.Contains("A cartridge is already loaded. Do you want to use this cartridge?"));
            Assert.Equal(new[] { "Unloading cartridge" }, progress.Where(p => p.Contains("oading cartridge")));
        }
    }
}
