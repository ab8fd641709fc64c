/*
 * Exercises the temperature, tray and probe widget view models against a WidgetProgram, which
 * supplies settings, the event aggregator, a simulated analyzer and Moq mocks for the proxy,
 * automation and engineering tests. xUnit creates a new instance of the test class for every test,
 * so each test gets a fresh program, and Dispose tears it down. Analyzer calls and event
 * publications go through OnUi. Several tests change a mock's setup after the widget exists and
 * then read CanExecute or Enabled again, which shows that the widgets query the proxy's state at
 * each call.
 */
using System;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Widgets.ProbeWidget.ViewModel;
using MIRONO.Widgets.TemperatureWidget.ViewModel;
using MIRONO.Widgets.TrayWidget.ViewModel;
using Moq;
using Xunit;

namespace MIRONO.Widgets.Tests
{
    /// <summary>
    /// The temperature (097), tray (098) and probe (095) widgets: the tray temperature and its
    /// alarm, and the commands that move the tray, the probes and the cartridge.
    /// </summary>
    public class InstrumentWidgetTests : IDisposable
    {
        private readonly WidgetProgram _program;

        public InstrumentWidgetTests()
        {
            // The WPF helper types must be registered before WidgetProgram builds anything that
            // uses them.
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            _program = new WidgetProgram();
        }

        public void Dispose() => _program.Dispose();

        [Fact]
        public void TemperatureWidgetRaisesItsAlarmFromTheAnalyzersReading()
        {
            var widget = _program.Widget<TemperatureWidgetViewModel>();
            // Before the analyzer connects, there is no reading to raise the alarm from.
            Assert.False(widget.IsTempOutOfRange);

            // The simulated tray holds the target of 37 degrees it connected with; the target is then 32.
            _program.OnUi(() => _program.Analyzer.Connected());
            _program.Settings.Set(ConfigurationSetting.TrayTargetTemperature, "32");
            _program.Settings.Set(ConfigurationSetting.TrayTargetTemperatureDrift, "1");
            // With a target of 32 and a drift of 1, the accepted range is 31 to 33. The tray's
            // reading of about 37 lies outside it, so the alarm is raised.
            _program.OnUi(() => _program.Analyzer.Controller.MonitorTemperature());

            Assert.InRange(widget.CurrentTemp, 37.0, 38.0);
            Assert.True(widget.IsTempOutOfRange);
        }

        [Fact]
        public void TemperatureSettingsAreSavedOnlyOnceEditedAndTheAnalyzerHasReported()
        {
            _program.Settings.Set(ConfigurationSetting.TrayTargetTemperature, "37");
            _program.Settings.Set(ConfigurationSetting.HeaterOn, "True");
            var widget = _program.Widget<TemperatureWidgetViewModel>();
            // The widget's name follows the HeaterOn setting read when it was created.
            Assert.Equal("Heater On", widget.Name);
            // Nothing has been edited yet, so there is nothing to save.
            Assert.False(widget.SaveCommand.CanExecute(null));

            widget.TrayTargetTemperature = 36;
            Assert.True(widget.SaveCommand.CanExecute(null));
            // Saving before the analyzer has reported discards the edit: the setting stays 37, and
            // the widget goes back to 37.
            widget.SaveCommand.Execute(null);
            Assert.Equal(37.0, _program.Settings.Get<double>(ConfigurationSetting.TrayTargetTemperature));
            Assert.Equal(37.0, widget.TrayTargetTemperature);

            var saved = false;
            _program.Events.GetEvent<TrayTemperatureSettingsChangeEvent>().Subscribe(t => saved = true, true);
            // After the analyzer connects, the same edit is saved, and
            // TrayTemperatureSettingsChangeEvent is published.
            _program.OnUi(() => _program.Analyzer.Connected());
            widget.TrayTargetTemperature = 36;
            widget.SaveCommand.Execute(null);
            Assert.Equal(36.0, _program.Settings.Get<double>(ConfigurationSetting.TrayTargetTemperature));
            Assert.True(saved);
        }

        [Fact]
        public void TrayCommandsFollowTheInstrument()
        {
            var widget = _program.Composed(() => new TrayWidgetViewModel());
            // Mock properties not set up return false, so the tray cannot go in yet.
            Assert.False(widget.TrayInCommand.CanExecute(null));

            _program.Proxy.SetupGet(p => p.CanTrayGoIn).Returns(true);
            Assert.True(widget.TrayInCommand.CanExecute(null));
            // TrayOutCommand does not follow CanTrayGoIn, so it stays disabled.
            Assert.False(widget.TrayOutCommand.CanExecute(null));
            widget.TrayInCommand.Execute(null);
            // Verify passes if the command called TrayIn at least once.
            _program.Proxy.Verify(p => p.TrayIn());
        }

        [Fact]
        public void TrayAndProbeWidgetsAreDisabledWhileTestsOrAutomationRun()
        {
            var tray = _program.Composed(() => new TrayWidgetViewModel());
            var probes = _program.Composed(() => new ProbeWidgetViewModel());
            Assert.True(tray.Enabled);
            Assert.True(probes.Enabled);

            _program.Automation.SetupGet(a => a.IsRunning).Returns(true);
            // Enabled is read again after each setup change: running automation alone disables the
            // tray widget.
            Assert.False(tray.Enabled);
            _program.Automation.SetupGet(a => a.IsRunning).Returns(false);
            _program.Tests.SetupGet(t => t.RunningTests).Returns(true);
            // Running engineering tests disables both widgets, even with automation stopped.
            Assert.False(tray.Enabled);
            Assert.False(probes.Enabled);
        }

        [Fact]
        public void ProbeCommandsFollowTheInstrumentAndStopShowsDuringEngineeringTests()
        {
            var widget = _program.Composed(() => new ProbeWidgetViewModel());
            _program.Proxy.SetupGet(p => p.CanRaiseProbes).Returns(true);
            Assert.True(widget.RaiseProbesCommand.CanExecute(null));
            // LoadCartridgeCommand does not follow CanRaiseProbes, so it stays disabled.
            Assert.False(widget.LoadCartridgeCommand.CanExecute(null));
            widget.RaiseProbesCommand.Execute(null);
            _program.Proxy.Verify(p => p.RaiseProbes());

            Action<DeviceStatusChangeEventType> device = type =>
                _program.OnUi(() => _program.Events.GetEvent<DeviceStatusChangeEvent_BG>().Publish(new DeviceStatusChange(MotorAxis.ProbeCarousel, type)));
            // Beginning engineering tests shows the stop action.
            device(DeviceStatusChangeEventType.BeginMultipleEngineeringTests);
            Assert.True(widget.StopActionVisible);
            // A motor-at-position event in between keeps the stop action visible.
            device(DeviceStatusChangeEventType.XfeMotorEvent_MotorAtPosition);
            Assert.True(widget.StopActionVisible);
            // Only the probes reaching home hides the stop action again.
            device(DeviceStatusChangeEventType.ProbesPosHome);
            Assert.False(widget.StopActionVisible);
        }
    }
}
