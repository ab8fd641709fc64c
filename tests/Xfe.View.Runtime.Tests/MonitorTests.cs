/*
 * These tests drive the run monitor view model through the program's events and its UI thread.
 * Each test gets a monitor for a new assay from a freshly started program. It then either
 * publishes a protocol-item change or sets view-model state directly, and checks what the monitor
 * shows or offers. Every read and write of view-model state goes through OnUi, and the effects of
 * published events are awaited with WaitFor or a fixed pause. The permission tests set up the
 * Security mock's CanDo before they create the monitor.
 */
using System;
using System.Linq;
using System.Threading;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Events;
using Moq;
using Xfe.View.Runtime.ViewModel;
using Xfe.View.Runtime.ViewModel.Instructions;
using Xunit;
using static Xfe.View.AnalyzeBase.Tests.AnalysisProgram;

namespace Xfe.View.Runtime.Tests
{
    /// <summary>The run monitor as the runtime frame gets it, fed the run's events.</summary>
    public class MonitorTests
    {
        /// <summary>
        /// xUnit builds a new instance of this class for every test, so no test sees another's
        /// program, events or mock setups.
        /// </summary>
        private readonly RuntimeProgram program;

        public MonitorTests()
        {
            // Register is called before the program starts, in this constructor as in the other
            // test classes.
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            program = RuntimeProgram.Start();
        }

        [Fact]
        public void AfterTheFirstMeasurementThePlateShowsEachWellsRate()
        {
            XfeAssay assay = RuntimeProgram.NewAssay();
            AssayMonitorViewModel monitor = program.Monitor(assay);

            // The change carries the assay's file name, which is what ties it to this monitor: the
            // next test publishes another name and nothing occurs.
            program.Events.GetEvent<ProtocolItemChangeEvent_BG>().Publish(
                new ProtocolItemChange(assay.FileName) { ProtocolIndex = ProtocolSubInstruction.Measure, Instruction = 1, LoopStatus = 0 });
            // Handling of the event is awaited, because the period's state is set after Publish
            // returns and asserting at once could race it.
            WaitFor(() => monitor.SelectedMeasurement.HasOccurred);
            // The user includes a well again: the display is refreshed from the run's data.
            OnUi(() => monitor.Exclude(1, false));

            // The selected measurement is the first one, at index 0.
            Assert.Equal(0, OnUi(() => monitor.SelectedMeasurement.IndexPosition));
            // The last argument is the number of decimal places xUnit compares to, here 6.
            Assert.Equal(10, OnUi(() => monitor.Wells[1].Y), 6);
            Assert.Equal(20, OnUi(() => monitor.Wells[2].Y), 6);
            Assert.True(OnUi(() => monitor.Wells[2].ValidData));
        }

        [Fact]
        public void AnEventOfAnotherAssayIsIgnored()
        {
            XfeAssay assay = RuntimeProgram.NewAssay();
            AssayMonitorViewModel monitor = program.Monitor(assay);

            program.Events.GetEvent<ProtocolItemChangeEvent_BG>().Publish(
                new ProtocolItemChange("Other.asyr") { ProtocolIndex = ProtocolSubInstruction.Measure, Instruction = 1, LoopStatus = 0 });
            // There is no state to wait for when an event is ignored, so a fixed 500 ms pause
            // gives any handling time to happen before the check.
            Thread.Sleep(500);

            Assert.False(OnUi(() => monitor.MeasurementPeriods.Any(p => p.HasOccurred)));
        }

        [Fact]
        public void CancelIsOfferedWhileTheAssayRunsAndNotOnceItIsComplete()
        {
            AssayMonitorViewModel monitor = program.Monitor(RuntimeProgram.NewAssay());

            Assert.True(OnUi(() => monitor.CancelRunningAssayCommand.CanExecute(null)));
            // CanExecute is asked again after the change, so the command reflects AssayComplete at
            // the time of each call.
            OnUi(() => { monitor.AssayComplete = true; });

            Assert.False(OnUi(() => monitor.CancelRunningAssayCommand.CanExecute(null)));
        }

        [Fact]
        public void CancelNeedsThePermission()
        {
            // The denied permission is set up before the monitor exists, so every check the
            // monitor makes sees false.
            program.Security.Setup(s => s.CanDo(Permission.Assay_Cancel)).Returns(false);
            AssayMonitorViewModel monitor = program.Monitor(RuntimeProgram.NewAssay());

            Assert.False(OnUi(() => monitor.CancelRunningAssayCommand.CanExecute(null)));
        }

        [Fact]
        public void PauseIsOfferedInARunningMeasurementButNotWithoutOneOrAtAPlannedPause()
        {
            AssayMonitorViewModel monitor = program.Monitor(RuntimeProgram.NewAssay());
            // The new assay's first protocol item is a measurement and its second an injection;
            // the casts throw if that order changes.
            var measure = OnUi(() => (MeasureInstructionViewModel)monitor.ProtocolItems[0]);

            // With no current instruction there is no running measurement to pause.
            Assert.False(OnUi(() => monitor.PauseRunningAssayCommand.CanExecute(null)));

            // A current cycle together with the current instruction is what makes the measurement
            // count as running.
            OnUi(() => { measure.CurrentCycle = 1; monitor.CurrentInstruction = measure; });
            Assert.True(OnUi(() => monitor.PauseRunningAssayCommand.CanExecute(null)));

            // An entry in PauseBeforeCycles marks a planned pause, and with one in place pause is
            // no longer offered.
            OnUi(() => measure.PauseBeforeCycles.Add(0));
            Assert.False(OnUi(() => monitor.PauseRunningAssayCommand.CanExecute(null)));
        }

        [Fact]
        public void PauseNeedsThePermissionInAMeasurementAndAnInjection()
        {
            program.Security.Setup(s => s.CanDo(Permission.Assay_Pause)).Returns(false);
            AssayMonitorViewModel monitor = program.Monitor(RuntimeProgram.NewAssay());
            var measure = OnUi(() => (MeasureInstructionViewModel)monitor.ProtocolItems[0]);
            var injection = OnUi(() => (InjectionInstructionViewModel)monitor.ProtocolItems[1]);

            OnUi(() => { measure.CurrentCycle = 1; monitor.CurrentInstruction = measure; });
            Assert.False(OnUi(() => monitor.PauseRunningAssayCommand.CanExecute(null)));

            // The injection is checked as well, so the permission gate is shown to hold for both
            // instruction kinds and not only for measurements.
            OnUi(() => { injection.CurrentCycle = 1; monitor.CurrentInstruction = injection; });
            Assert.False(OnUi(() => monitor.PauseRunningAssayCommand.CanExecute(null)));
        }

        [Fact]
        public void TheInstructionEditorChangesTheCyclesOfTheRunAndItsTimeline()
        {
            XfeAssay assay = RuntimeProgram.NewAssay();
            AssayMonitorViewModel monitor = program.Monitor(assay);
            var editor = OnUi(() => (ModifyNumCycleViewModel)program.Container.GetExportedValue<ModifyNumCycleViewModel>());

            OnUi(() =>
            {
                // The editor gets the assay, then the protocol item, then the new count, and only
                // then is Apply executed.
                editor.SetAssay(assay);
                editor.SetProtocolItem(monitor.ProtocolItems[0]);
                editor.NumCycles = 3;
                editor.ApplyCommand.Execute(null);
            });

            // Apply writes the count into the assay's own protocol, which is read directly here
            // without the UI thread.
            Assert.Equal(3, ((MeasurementInstruction)assay.Protocol.Instructions[0]).LoopCount);
            // Three baseline measurements, the injection and the measurement after it.
            Assert.Equal(5, OnUi(() => monitor.MeasurementPeriods.Count));
        }
    }
}
