/*
 * Drives the status widget view model through a WidgetProgram. The analyzer's connection and
 * SystemStatusChangeEvent publications set its Name, Status and StatusIcon, and
 * ClientAttentionRequestedEvent_BG requests make it open dialogs through the mocked dialog
 * service. WhenShown plays the user: it sets up LaunchDialog for one window type to hand the view
 * model it receives to a callback and to return true. Each test then checks what the widget did
 * with that answer, through proxy and automation verifications, settings and published events. The
 * widget is composed in the constructor, after the WPF types are registered, so its subscriptions
 * exist before any test publishes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Widgets.StatusWidget.ViewModel;
using Moq;
using Xunit;

namespace MIRONO.Widgets.Tests
{
    /// <summary>
    /// The status widget (096): the status bar entry that shows what the analyzer reports, and the
    /// windows it opens when the analyzer asks for the user's attention.
    /// </summary>
    public class StatusWidgetTests : IDisposable
    {
        private readonly WidgetProgram _program;

        /// <summary>The status widget, as the shell holds it while the program runs.</summary>
        private readonly IWidget _statusWidget;

        public StatusWidgetTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            _program = new WidgetProgram();
            // Composing the widget here means it has subscribed to the program's events before any
            // test publishes.
            _statusWidget = ComposeStatusWidget();
        }

        /// <summary>
        /// The tests cast the returned IWidget to StatusWidgetViewModel to read its state.
        /// </summary>
        private IWidget ComposeStatusWidget() => _program.Widget<StatusWidgetViewModel>();

        public void Dispose() => _program.Dispose();

        private void Request(ClientAttentionRequest request, string message = "")
        {
            // Publishing goes through OnUi, as for other publications. The remaining arguments are
            // always false, false and null.
            _program.OnUi(() => _program.Events.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(new ClientAttentionRequestedEventArgs(request, message, false, false, null)));
        }

        /// <summary>Opens the window of type T as the dialog service would, the user answering with the given action.</summary>
        private void WhenShown<TWindow, TViewModel>(Action<TViewModel> user)
        {
            // The callback runs inside the LaunchDialog call, so the user's answer is in place
            // before the widget continues. A later Setup for the same window type replaces this
            // one.
            _program.Dialogs.Setup(d => d.LaunchDialog<TWindow>(It.IsAny<object>(), It.IsAny<Window>()))
                .Callback<object, Window>((viewModel, owner) => user((TViewModel)viewModel))
                .Returns(true);
        }

        [Fact]
        public void ShowsTheStatusTheAnalyzerPublishesWhenItConnects()
        {
            var widget = (StatusWidgetViewModel)_statusWidget;
            // Before the analyzer connects, the widget's name is "Connecting".
            Assert.Equal("Connecting", widget.Name);

            _program.OnUi(() => _program.Analyzer.Connected());

            Assert.Equal(SystemStatusChangeEventType.SystemNotBusy, widget.Status);
            // The second message is the status name followed by a space, because the status
            // arrived with an empty message.
            Assert.Equal(new[] { "System started", SystemStatusChangeEventType.SystemNotBusy + " " }, widget.StatusMessages.Select(m => m.Message));
        }

        [Fact]
        public void NamesTheStepOfEachStatusAndKeepsItForCalibrationErrors()
        {
            var widget = (StatusWidgetViewModel)_statusWidget;
            Action<SystemStatusChangeEventType, string> status = (type, message) =>
                _program.OnUi(() => _program.Events.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(type, message, "")));

            status(SystemStatusChangeEventType.DeviceDisconnected, "");
            // Disconnection renames the widget to "Offline".
            Assert.Equal("Offline", widget.Name);

            status(SystemStatusChangeEventType.Error, "141");
            Assert.Equal(SystemStatusChangeEventType.Error, widget.Status);
            // An Error with message "141" changes Status but keeps the previous name, "Offline".
            Assert.Equal("Offline", widget.Name);

            status(SystemStatusChangeEventType.Error, "7");
            // An Error with message "7" renames the widget to "Error".
            Assert.Equal("Error", widget.Name);
        }

        [Fact]
        public void NamesTheMissingBarcodeReaderThatTheInstrumentProxyReports()
        {
            var widget = (StatusWidgetViewModel)_statusWidget;

            // As XFEServiceProxy.StartServices publishes it when the barcode reader does not answer.
            _program.OnUi(() => _program.Events.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.BarcodeScannerNotConnected)));

            Assert.Equal("Barcode: not connected", widget.Name);
        }

        [Fact]
        public void WarnsWhenTheAnalyzersTrayTemperatureLeavesItsRange()
        {
            var widget = (StatusWidgetViewModel)_statusWidget;
            _program.OnUi(() =>
            {
                _program.Analyzer.Connected();
                // The connection's success, which the widgets' base waits for before it reads Ready;
                // no part of the program publishes it yet.
                _program.Events.GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.ConnectSucceed));
            });
            // After the connection's success, the icon reads "Ready".
            Assert.Equal("Ready", widget.StatusIcon);

            // The simulated tray holds the target of 37 degrees it connected with; the target is then 32.
            _program.Settings.Set(ConfigurationSetting.TrayTargetTemperature, "32");
            _program.Settings.Set(ConfigurationSetting.TrayTargetTemperatureDrift, "1");
            _program.OnUi(() => _program.Analyzer.Controller.MonitorTemperature());

            // Same numbers as in the temperature widget: a reading of about 37 against 32 plus or
            // minus 1 is out of range, so the icon switches to the warning.
            Assert.InRange(widget.CurrentTemp, 37.0, 38.0);
            Assert.True(widget.IsTemperatureNotInRange);
            Assert.Equal("Temp Warning", widget.StatusIcon);
        }

        [Fact]
        public void AnalyzersTemperatureAlarmOpensTheAlarmWindowWhereTheToleranceIsWidened()
        {
            _program.Settings.Set(ConfigurationSetting.TrayTargetTemperatureDrift, "1");
            // A maximum of 5 leaves room for one press of the plus button from a drift of 1.
            _program.Settings.Set(ConfigurationSetting.TrayTargetTemperatureDriftMax, "5");
            // The proxy reports the alarm as active, so monitoring turns the out-of-range reading
            // into the alarm window.
            _program.Proxy.SetupGet(p => p.TempOORAlarmStatus).Returns(true);
            var settingsChanged = false;
            _program.Events.GetEvent<TrayTemperatureSettingsChangeEvent>().Subscribe(t => settingsChanged = true, true);
            // The user in the window widens the tolerance once and saves.
            WhenShown<ITrayTemperatureAlarmStatusWindow, TrayTemperatureAlarmStatusViewModel>(alarm =>
            {
                alarm.TolerancePlus.Execute(null);
                alarm.SaveCommand.Execute(null);
            });

            // The tray reads about 37 degrees while the analyzer is told to hold 32.
            _program.OnUi(() =>
            {
                _program.Analyzer.Connected();
                _program.Analyzer.Manager.SetTemperatureMonitoringInfo(true, true, 1.0, 32.0);
                // The arguments are used as they stand. Monitoring the instrument here is what
                // opens the alarm window.
                _program.Analyzer.Controller.MonitorInstrument(true);
            });

            // A drift of 1 plus one press is saved as 1.1, so each press adds 0.1.
            Assert.Equal(1.1, _program.Settings.Get<double>(ConfigurationSetting.TrayTargetTemperatureDrift));
            Assert.True(settingsChanged);
            // Saving from the window also resets the alarm on the proxy.
            _program.Proxy.Verify(p => p.ResetTempOORAlarm());
        }

        [Fact]
        public void TolerancePlusOfTheAlarmWindowStopsAtTheConfiguredMaximum()
        {
            _program.Settings.Set(ConfigurationSetting.TrayTargetTemperatureDrift, "0.5");
            // Drift starts at 0.5 and may reach 1; at 0.1 a press, five presses hit the maximum.
            _program.Settings.Set(ConfigurationSetting.TrayTargetTemperatureDriftMax, "1");
            double drift = 0;
            WhenShown<ITrayTemperatureAlarmStatusWindow, TrayTemperatureAlarmStatusViewModel>(alarm =>
            {
                // The user presses plus until the button is disabled.
                for (int i = 0; i < 20 && alarm.TolerancePlus.CanExecute(null); i++)
                    alarm.TolerancePlus.Execute(null);
                drift = alarm.TemperatureDrift;
            });

            Request(ClientAttentionRequest.TemperatureError, "Temperature is out of acceptable range.");

            // The drift stops at exactly 1.0, never above the configured maximum.
            Assert.Equal(1.0, drift);
        }

        [Fact]
        public void AttentionRequestShowsAMessageBoxWhoseAnswerResumesTheAssay()
        {
            MessageBoxViewModel shown = null;
            WhenShown<IMessageBoxWindow, MessageBoxViewModel>(box =>
            {
                shown = box;
                box.PositiveResponseCommand.Execute(null);
            });

            Request(ClientAttentionRequest.OpenTrayLid);

            // An open-tray-lid request gets a box whose positive button reads "Open Tray".
            Assert.Equal("Open Tray", shown.PositiveButtonLabel);
            // Compared with true so that a null answer fails the check.
            Assert.True(shown.IsConfirmed == true);
            // The positive answer resumes the assay with 0 and closes the message box.
            _program.Proxy.Verify(p => p.ContinueAssay(0));
            _program.Dialogs.Verify(d => d.CloseDialog<IMessageBoxWindow>(null));
        }

        [Fact]
        public void AssayCompleteAsksWhetherToOpenTheTray()
        {
            var widget = (StatusWidgetViewModel)_statusWidget;
            var followUps = new List<ClientAttentionRequest>();
            // Subscribed before the request, so any follow-up request the widget publishes is
            // recorded.
            _program.Events.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(e => followUps.Add(e.ClientAttentionRequest), true);
            WhenShown<IAssayCompleteActionWindow, AssayCompleteActionViewModel>(choice => choice.OpenTrayCommand.Execute(null));

            Request(ClientAttentionRequest.AssayComplete2);

            // Choosing to open the tray publishes a new attention request,
            // OpenTrayLidFromComplete.
            Assert.Contains(ClientAttentionRequest.OpenTrayLidFromComplete, followUps);
            Assert.Equal(SystemStatusChangeEventType.ProtocolFinished, widget.Status);
            // A completed assay sets Status to ProtocolFinished and the name back to "Ready".
            Assert.Equal("Ready", widget.Name);
        }

        [Fact]
        public void RebootWarningOfTheControllerSendsTheChosenReminder()
        {
            var widget = (StatusWidgetViewModel)_statusWidget;
            var requests = new List<RebootRequestEventArgs>();
            _program.Events.GetEvent<RebootRequestEvent>().Subscribe(r => requests.Add(r), true);
            WhenShown<IControllerMustBeRebootedView, ControllerMustBeRebootedViewModel>(choice =>
            {
                // The option is picked by its text containing "24 hours"; SelectectedRebootOption
                // is used as it stands.
                choice.SelectectedRebootOption = choice.AvailableRebootOptions.Single(o => o.Contains("24 hours"));
                choice.ExecuteApplyCommand(null);
            });

            // Published as the controller manager publishes it when the controller has run too long.
            Request(ClientAttentionRequest.ControllerReboot, "Controller Must Be rebooted.");

            // Exactly one reboot request is published, and it carries the 24-hour snooze.
            Assert.Equal(RebootRequestType.Snooze24Hours, requests.Single().Type);
            // While the reboot warning is handled, the widget's status is Pause.
            Assert.Equal(SystemStatusChangeEventType.Pause, widget.Status);
        }

        [Fact]
        public void CartridgeBarcodeFailureLetsTheUserTypeTheBarcode()
        {
            // Choosing manual entry turns on manual barcode input on the proxy.
            WhenShown<ICartridgeBarcodeFailureActionWindow, CartridgeBarcodeFailureActionViewModel>(failure => failure.EnterManuallyCommand.Execute(null));

            Request(ClientAttentionRequest.BarCodeOpenClosedError);

            _program.Proxy.Verify(p => p.EnableManualBarcodeInput());
            // The assay is then resumed with 0.
            _program.Proxy.Verify(p => p.ContinueAssay(0));
        }

        [Fact]
        public void CancellingAfterABarcodeFailureNeedsTheUsersYes()
        {
            WhenShown<ICartridgeBarcodeFailureActionWindow, CartridgeBarcodeFailureActionViewModel>(failure => failure.CancelCommand.Execute(null));
            // Question has no setup yet, so it does not answer yes, and the assay is not
            // cancelled.
            Request(ClientAttentionRequest.BarCodeOpenClosedError);
            _program.Proxy.Verify(p => p.CancelAssay(), Times.Never());

            // The setup applies only to a question with exactly these title and button texts.
            _program.Dialogs.Setup(d => d.Question("Cancel Assay", It.IsAny<string>(), "Cancel Assay", "No")).Returns(true);
            Request(ClientAttentionRequest.BarCodeOpenClosedError);
            // Times.Once counts calls over both requests, so the single cancel must come from the
            // second one.
            _program.Proxy.Verify(p => p.CancelAssay(), Times.Once());
        }

        [Fact]
        public void DoorClosingClosesTheMessageBoxesAndCountsDown()
        {
            DoorClosingTimerViewModel timer = null;
            // The callback only captures the timer window and never answers it.
            WhenShown<IDoorClosingTimerWindow, DoorClosingTimerViewModel>(shown => timer = shown);

            Request(ClientAttentionRequest.ExitDialog);

            // Door closing first closes any open message boxes.
            _program.Dialogs.Verify(d => d.CloseMessageBoxWindows());
            Assert.Equal("Door Closing!", timer.Title);
            // The countdown starts at 15 seconds.
            Assert.Equal(15, timer.SecondsLeft);
        }

        [Fact]
        public void WhileAutomationRunsOnlyBlockingErrorsReachTheUserAndStopIt()
        {
            var widget = (StatusWidgetViewModel)_statusWidget;
            _program.Automation.SetupGet(a => a.IsRunning).Returns(true);

            Request(ClientAttentionRequest.OpenTrayLid);
            // A non-blocking request during automation opens no message box and leaves automation
            // running.
            _program.Dialogs.Verify(d => d.LaunchDialog<IMessageBoxWindow>(It.IsAny<object>(), It.IsAny<Window>()), Times.Never());
            _program.Automation.Verify(a => a.Stop(), Times.Never());

            Request(ClientAttentionRequest.BarCodeReadError);
            // A barcode read error stops automation and clears EnableAutomationMode.
            _program.Automation.Verify(a => a.Stop());
            Assert.False(_program.Settings.Get<bool>(ConfigurationSetting.EnableAutomationMode));
            Assert.Equal(SystemStatusChangeEventType.Error, widget.Status);
            // The same error sets Status to Error and does reach the user as a message box.
            _program.Dialogs.Verify(d => d.LaunchDialog<IMessageBoxWindow>(It.IsAny<object>(), It.IsAny<Window>()));
        }

        [Fact]
        public void ServiceLogRecordsAServiceEntry()
        {
            var requests = new List<ClientAttentionRequest>();
            _program.Events.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(e => requests.Add(e.ClientAttentionRequest), true);
            // An empty service log, so the window starts with no entries.
            _program.MetricsLog.Setup(m => m.ReadAllServiceEntries()).Returns(new List<ServiceLogEntry>());
            WhenShown<IServiceLogWindow, ServiceLogWindowViewModel>(log =>
            {
                log.RefreshServiceDescription("FirstName", "Ada");
                log.RefreshServiceDescription("LastName", "Byron");
                log.RefreshServiceDescription("Description", "Replaced the tray motor");
                // The window joins the first and last names into FSE as "first, last" and stores
                // the description as Service.
                log.ExecuteAddServiceEntry(null);
            });

            Request(ClientAttentionRequest.ViewServiceLog2);

            _program.MetricsLog.Verify(m => m.WriteFSEEntry(It.Is<ServiceLogEntry>(e => e.FSE == "Ada, Byron" && e.Service == "Replaced the tray motor")));
            // Adding an entry also publishes a ServiceRequired attention request.
            Assert.Contains(ClientAttentionRequest.ServiceRequired, requests);
        }

        [Fact]
        public void ServiceEntryAddedUnderACultureWithDotDatesShowsTodaysDate()
        {
            _program.MetricsLog.Setup(m => m.ReadAllServiceEntries()).Returns(new List<ServiceLogEntry>());
            var shown = new List<DateTime>();
            WhenShown<IServiceLogWindow, ServiceLogWindowViewModel>(log =>
            {
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                // de-DE writes dates with dots. The culture is switched only around the adding,
                // and the finally restores it so the rest of the thread keeps its culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    log.RefreshServiceDescription("Description", "Replaced the tray motor");
                    log.ExecuteAddServiceEntry(null);
                    shown.AddRange(log.ServiceLogEntries.Select(e => e.EntryDate));
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }
            });

            Request(ClientAttentionRequest.ShowServiceLog, "Display the service Log.");

            // Exactly one entry, dated today at midnight: EntryDate carries the date with no time
            // of day.
            Assert.Equal(new[] { DateTime.Today }, shown);
        }

        [Fact]
        public void DoorPromptOfTheAnalyzerOpensAndClosesWithTheDoor()
        {
            MessageBoxViewModel shown = null;
            // The callback only captures the box, so it stays open until something closes it.
            WhenShown<IMessageBoxWindow, MessageBoxViewModel>(box => shown = box);

            // Published as the XFe96 simulator publishes them when its door opens, then closes.
            Request(ClientAttentionRequest.CloseDoor, "Please Close the door to prevent temperature loss.");
            // The door prompt's box is titled "Close Door" and is not closed while the door stays
            // open.
            Assert.Equal("Close Door", shown.Title);
            _program.Dialogs.Verify(d => d.CloseDialog<IMessageBoxWindow>(It.IsAny<Window>()), Times.Never());

            Request(ClientAttentionRequest.CloseCoverAndCloseDoorRequired2);
            // The request that follows the door closing closes the message box.
            _program.Dialogs.Verify(d => d.CloseDialog<IMessageBoxWindow>(It.IsAny<Window>()));
        }

        [Fact]
        public void HomingPromptOfTheAnalyzerAsksForOk()
        {
            MessageBoxViewModel shown = null;
            WhenShown<IMessageBoxWindow, MessageBoxViewModel>(box => shown = box);

            Request(ClientAttentionRequest.ClickOKToHomeTray, "Please click OK when it is safe to home the tray.");

            // The homing prompt's box is titled "Home Tray".
            Assert.Equal("Home Tray", shown.Title);
        }

        [Fact]
        public void TemperatureAlarmOfTheXFe24OpensTheAlarmWindow()
        {
            var shown = false;
            WhenShown<ITrayTemperatureAlarmStatusWindow, TrayTemperatureAlarmStatusViewModel>(alarm => shown = true);

            // Published as the XFe24 controller publishes it.
            Request(ClientAttentionRequest.TemperatureError, "Temperature is out of acceptable range.");

            // A temperature error request alone opens the alarm window, without the proxy's alarm
            // status.
            Assert.True(shown);
        }

        [Fact]
        public void ShowServiceLogCommandOpensTheServiceLog()
        {
            _program.MetricsLog.Setup(m => m.ReadAllServiceEntries()).Returns(new List<ServiceLogEntry>());
            var shown = false;
            WhenShown<IServiceLogWindow, ServiceLogWindowViewModel>(log => shown = true);

            // Published as the shell's About page publishes it.
            Request(ClientAttentionRequest.ShowServiceLog, "Display the service Log.");

            // A ShowServiceLog request opens the service log window.
            Assert.True(shown);
        }
    }
}
