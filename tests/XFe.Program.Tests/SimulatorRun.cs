using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using ControllerBase;
using ControllerBase.Services;
using MIRONO.Infrastructure.Instrument.Controller;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Controls;
using Xfe.View.Design.ViewModel.AssayDesign.Summary;
using Xfe.View.Runtime.ViewModel;
using Xfe.View.Runtime.ViewModel.Instructions;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Shell.ViewModel;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using Xfe.View.Data.ViewModel;
using MIRONO.Widgets.ProbeWidget.ViewModel;
using MIRONO.Widgets.StatusWidget.ViewModel;
using MIRONO.Widgets.TemperatureWidget.ViewModel;
using MIRONO.Widgets.TrayWidget.ViewModel;
using Xunit;
using System.Xml.Linq;
using XFEInstrumentControler.Configuration.Model;

namespace XFe.Program.Tests
{
    /// <summary>
    /// One working session on the instrument of the program's configuration (its simulator), as a user
    /// has it from the program's start: the proxy connects, an
    /// assay (calibration with the plate loaded after it, a measurement with mix, wait and measure, one
    /// injection) runs to its end and its measurements reach the assay; the status and temperature
    /// widgets follow; the run starts from the design and the run monitor follows it; then the user ejects the plate
    /// and a cartridge with the tray and probe widgets, and a second run is cancelled (from the monitor, or from a prompt's Cancel). The user answers
    /// the instrument's requests only through the prompts the status widget shows (the message box's positive button). The finished run is complete, saved in the
    /// assays folder, listed at home and mailed to its notification list; the cancelled one is not saved as complete.
    /// </summary>
    internal static class SimulatorRun
    {
        public static void Run()
        {
            Connect();
            Temperature();
            Home();
            Session();
            Saved();
            Eject();
            Abort();
            Recovered();
        }

        /// <summary>The run monitor of the last run started from the design.</summary>
        private static object _lastRun;

        /// <summary>The mail server on this machine that the mail preferences name, and the mails it took (each as the lines it was sent).</summary>
        private static TcpListener _mailServer;
        private static readonly List<List<string>> Mails = new List<List<string>>();

        /// <summary>The status widget's prompts the user answered (each launched message box's request), and whether the user cancels the next one.</summary>
        private static readonly List<ClientAttentionRequest> Prompts = new List<ClientAttentionRequest>();
        private static bool _cancel;

        /// <summary>The session's result in the assays folder.</summary>
        private static string _result;

        /// <summary>
        /// Before the session, the program at home: the home screen's files dashboard shows, and the mail preferences name a
        /// mail server on this machine, as the preferences page saves them (it takes up to ten mails).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Home()
        {
            TheProgram.Get<FileOpenViewModel>();
            _mailServer = new TcpListener(IPAddress.Loopback, 0);
            _mailServer.Start();
            Task.Run(async () => { for (int i = 0; i < 10; i++) { List<string> mail = await NotificationTests.ReceiveOneMail(_mailServer); lock (Mails) Mails.Add(mail); } });
            NotificationTests.MailPreferences(_mailServer);
        }

        /// <summary>
        /// The session's run after its end (End_Assay_Success, then End_Assay_Fully): the monitor shows it complete; its result
        /// is written in the assays folder of the fresh configuration, the run is listed in the home screen's recent files, and
        /// the result opens with its measurements and its groups' ECAR; the assay's notification list got a mail as the run
        /// started (calibration done) and one at its completion, with the result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Saved()
        {
            var monitor = (AssayMonitorViewModel)_lastRun;
            Assert.True(Until(() => monitor.AssayComplete && monitor.ProtocolItems.All(i => i.IsComplete)), "the monitor did not show the run complete");
            string name = Path.GetFileName(monitor.Assay.FileName);
            List<List<string>> mails = null;
            Func<bool> mailed = () => { lock (Mails) return (mails = Mails.Where(m => m.Any(l => l.StartsWith("From: ") && l.Contains(monitor.Assay.Name))).ToList()).Count == 2; };
            Assert.True(Until(mailed), string.Join(Environment.NewLine, Mails.Select(m => string.Join(" ", m))));
            Assert.All(mails, mail => Assert.Equal(new[] { "RCPT TO:<lab@example.com>" }, mail.Where(l => l.StartsWith("RCPT"))));
            Assert.Equal(new[] { "Subject: Calibration Complete!", "Subject: Run Completed!" }, mails.Select(m => m.First(l => l.StartsWith("Subject: "))));
            Assert.Contains(mails[1], l => l.Contains("attachment; filename=" + name));

            _result = TheProgram.Get<IConfigurationService>().Get<string>(ConfigurationSetting.PathToAssaySaveFolder) + name;
            Assert.True(File.Exists(_result), _result);
            // At home, the user picks the recent assays (picking the place that is selected reloads its list).
            var home = TheProgram.Get<FileOpenViewModel>();
            Func<bool> listed = () => home.RecentAssayItems.Any(i => i.FileName == monitor.Assay.FileName);
            Assert.True(Until(() => { home.SelectedRecentPlaceItem = home.SelectedRecentPlaceItem; return Until(listed, 15); }, 120), string.Join(", ", home.RecentAssayItems.Select(i => i.FileName)));

            IXfeFileManager files = TheProgram.Get<IXfeFileManager>();
            // Read only: Mono's MailMessage.Dispose leaves its attachments open, so the mailed result stays open for reading.
            var opened = (XfeAssay)files.Open(_result, FileAccess.Read);
            Assert.Equal(monitor.Assay.AssayDataSet.PlateTickDataSets.Count(), opened.AssayDataSet.PlateTickDataSets.Count());
            Assert.Equal(2, opened.AssayDataSet.RateSpans.Count);
            var calculation = TheProgram.Get<IAssayCalculationService>();
            calculation.LoadAssay(opened);
            ICalculationParameter ecar = calculation.GetCalculator();
            ecar.DataType = CalculationType.Ecar;
            ecar.Source = SourceType.Group;
            CalculatedData data = null;
            Exception failed = null;
            using (var done = new ManualResetEventSlim())
            {
                ecar.GetData((result, error) => { data = (CalculatedData)result; failed = error; done.Set(); });
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "no ECAR");
            }
            Assert.Null(failed);
            // The groups of the wells whose pH calibration is good (the simulated calibration marks some wells bad at random).
            List<List<CalibrationQuality>> ph = opened.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues;
            var groups = opened.Plate.Wells.Where(w => w.ParentGroup != null && ph[w.RowIndex][w.ColumnIndex] == CalibrationQuality.Good)
                .Select(w => w.ParentGroup.Ordinal).Distinct().OrderBy(o => o);
            Assert.Equal(2, data.Count);
            Assert.All(data.Values, rate => Assert.Equal(groups, rate.Select(p => p.SeriesID).OrderBy(o => o)));
            Assert.All(data.Values.SelectMany(rate => rate), p => Assert.False(double.IsNaN(p.Data2)));
            files.Close(opened, false);
        }

        /// <summary>
        /// The cancelled run is not saved as a completed run: its runtime file stays, abandoned, and the shell's recovery at
        /// the start on the device (ShellViewModel.RecoverFilesBackground) makes it a template. The runtime file of a run the
        /// program stopped in after its measurements (the controller saves it after each) is recovered into the assays folder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Recovered()
        {
            _mailServer.Stop();
            var monitor = (AssayMonitorViewModel)_lastRun;
            var configuration = TheProgram.Get<IConfigurationService>();
            string assays = configuration.Get<string>(ConfigurationSetting.PathToAssaySaveFolder);
            string name = Path.GetFileNameWithoutExtension((string)monitor.Assay.Tag);
            Assert.False(monitor.AssayComplete);
            Assert.False(File.Exists(assays + name + ".xflr"));

            IXfeFileManager files = TheProgram.Get<IXfeFileManager>();
            var stopped = (XfeAssay)files.ReadAssay(_result);
            stopped.FileName = XfeSettings.RuntimeDataDirectory + "Stopped.asyx";
            Assert.True(files.SaveRuntimeFile(stopped));
            List<string> abandoned;
            Assert.True(files.CheckForAbandonedRunFiles(out abandoned));
            Assert.Equal(new[] { name + ".asyx", "Stopped.asyx" }.OrderBy(f => f), abandoned.Select(Path.GetFileName).OrderBy(f => f));
            Assert.True(files.RecoverRunfiles(abandoned, false));
            Assert.True(File.Exists(assays + "Stopped(RECOVERED).xflr"), string.Join(", ", Directory.GetFiles(assays)));
            Assert.True(File.Exists(configuration.Get<string>(ConfigurationSetting.TemplatesDirectory) + name + "(RECOVERED).asyt"));
        }

        /// <summary>The program's start: the proxy starts its services and connects to the simulator without asking the user anything.</summary>
        public static IXFEServiceProxy Connect(Action screens = null)
        {
            TheProgram.Start(screens);
            IXFEServiceProxy proxy = TheProgram.Get<IXFEServiceProxy>();
            Assert.True(Until(() => proxy.IsRunning, 120), "the proxy did not start: " + string.Join("; ", TheProgram.Dialogs));
            Assert.True(proxy.IsConnectedToInstrument);
            Assert.Empty(TheProgram.Dialogs);
            return proxy;
        }

        /// <summary>
        /// The tray temperature the user sets reaches the instrument. The controller manager's monitoring loop pushes the
        /// controller's temperature monitoring (set point and heater) to the instrument with MonitorTemperatureRange (called
        /// with the last tray reading, as its pass calls it); under Mono that loop stops at User32 (it asks Windows for the
        /// user's idle time), so the step is called here. On the fresh configuration the controller's set point is the default,
        /// and stays so through the step; the temperature widget saves 36.5 with the heater on and the controller's monitoring
        /// takes them; the step sets the simulator's heater to 36.5 and the loop's next reading of the tray (MonitorTemperature)
        /// is near it. The session's run then records 36.5 as its assay's set temperature (on the XFe8 the user sets 37 back first).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Temperature()
        {
            IXFEServiceProxy proxy = TheProgram.Get<IXFEServiceProxy>();
            var manager = (XfeNewControllerManager)proxy.GetType().GetField("_xfeControllerManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(proxy);
            IInstrumentController controller = manager.GetController();
            TemperatureMonitoringInfo monitoring = ((XFeControllerBase)controller)._TemperatureMonitoringInfo;
            Action loopStep = () => ((XFeControllerBase)controller).MonitorTemperatureRange(controller.ControllerTemperature.LastTrayTemperature, false);
            Assert.Equal(37.0, proxy.CurrentSetTemperature);
            loopStep();
            Assert.Equal(37.0, proxy.CurrentSetTemperature);

            var widget = Widget<TemperatureWidgetViewModel>();
            widget.TrayTargetTemperature = 36.5;
            widget.HeaterOn = true;
            Assert.True(widget.SaveCommand.CanExecute(null));
            widget.SaveCommand.Execute(null);
            Assert.Equal(36.5, monitoring.TemperatureTarget);
            Assert.True(monitoring.HeaterStatus);

            loopStep();
            Assert.Equal(36.5, proxy.CurrentSetTemperature);
            Assert.True(controller.ControllerTemperature.TrayHeaterStatus);
            double tray = 0;
            Assert.True(Until(() => (tray = controller.MonitorTemperature()) >= 36.5 && tray < 37.5, 35), "the tray reads " + tray);

            // The XFe8 computes no temperature-corrected Ksv (README): its O2 run (O2LevelsAndOcr) goes at 37.
            if (!O2Run) return;
            widget.TrayTargetTemperature = 37.0;
            widget.SaveCommand.Execute(null);
            loopStep();
            Assert.Equal(37.0, proxy.CurrentSetTemperature);
        }

        /// <summary>
        /// Whether the session's run is the O2 run (on the XFe8): its measurements are of 7 ticks, the fewest the O2 levels and
        /// OCR are calculated from (O2LevelsAndOcr).
        /// </summary>
        private static bool O2Run => XfeSettings.ControllerName == "ControllerXFe_8";

        /// <summary>The session, compiled once the start has let the tests' WPF copies load.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Session()
        {
            IXFEServiceProxy proxy = TheProgram.Get<IXFEServiceProxy>();
            IEventAggregator events = TheProgram.Get<IEventAggregator>();
            var status = Widget<StatusWidgetViewModel>();
            var temperature = Widget<TemperatureWidgetViewModel>();
            var statuses = new List<SystemStatusChangeEventType>();
            status.PropertyChanged += (s, e) => { if (e.PropertyName == "Status") lock (statuses) statuses.Add(status.Status); };

            var requests = new List<ClientAttentionRequest>();
            events.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(request => { lock (requests) requests.Add(request.ClientAttentionRequest); }, ThreadOption.BackgroundThread, true);
            AnswerPrompts();
            Func<ClientAttentionRequest[], bool> asked = kinds => { lock (requests) return requests.Any(kinds.Contains); };

            // The run, started from the design and followed by the run monitor.
            var items = new List<ProtocolSubInstruction>();
            events.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe(item => { lock (items) items.Add(item.ProtocolIndex); }, true);
            bool o2 = O2Run;
            AssayMonitorViewModel monitor = RunFromTheDesign(ShortAssay(proxy, o2 ? 7 : 3));
            XfeAssay assay = monitor.Assay;
            var shown = new List<object>();
            monitor.PropertyChanged += (s, e) => { if (e.PropertyName == "CurrentInstruction") lock (shown) shown.Add(monitor.CurrentInstruction); };
            Assert.True(Until(() => asked(new[] { ClientAttentionRequest.End_Assay_Fully, ClientAttentionRequest.End_Assay_After_Error }), 300),
                "the run did not end: " + string.Join(", ", requests) + "; prompts: " + string.Join(", ", Prompts));
            Assert.True(asked(new[] { ClientAttentionRequest.End_Assay_Success }), "the run failed: " + string.Join(", ", requests));
            lock (items)
            {
                Assert.True(items.IndexOf(ProtocolSubInstruction.GainCalibrate) > 0, string.Join(", ", items));
                Assert.True(items.IndexOf(ProtocolSubInstruction.LoadPlate) > items.IndexOf(ProtocolSubInstruction.GainCalibrate), string.Join(", ", items));
                Assert.Equal("Mix Wait Measure Inject Measure", string.Join(" ", items.Where(i =>
                    i == ProtocolSubInstruction.Mix || i == ProtocolSubInstruction.Wait || i == ProtocolSubInstruction.Measure || i == ProtocolSubInstruction.Inject)));
            }

            Assert.InRange(temperature.CurrentTemp, 15.0, 45.0);
            Assert.Equal(o2 ? 37.0 : 36.5, assay.SetTemperature); // the tray temperature the user set before the run (Temperature)
            Assert.Equal(o2 ? 14 : 6, assay.AssayDataSet.PlateTickDataSets.Count());
            Assert.All(assay.AssayDataSet.PlateTickDataSets, tick => Assert.All(tick.AnalyteDataSetsByAnalyteName.Values,
                analyte => Assert.Equal(proxy.CurrentInstrument.NumberOfWells, analyte.CorrectedEmissionValues.Count)));
            lock (statuses) Assert.True(statuses.Contains(SystemStatusChangeEventType.AssayBeingStarted), string.Join(", ", statuses));
            lock (shown) Assert.True(shown.OfType<MeasureInstructionViewModel>().Any(), string.Join(", ", shown));
            if (o2) O2LevelsAndOcr(assay);
        }

        /// <summary>
        /// The run's O2 levels and OCR, asked for through the program's calculation service as the analysis views ask (the
        /// background wells corrected for), are numbers for every well and group in every tick and measurement; the data
        /// view made from the container shows them for every well.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void O2LevelsAndOcr(XfeAssay assay)
        {
            int wells = assay.Plate.Wells.Count, ticks = assay.AssayDataSet.PlateTickDataSets.Count, rates = assay.AssayDataSet.RateSpans.Count;
            List<int> background = Enumerable.Range(0, wells).Where(w => assay.Plate.Wells[w].IsBackground).ToList();
            // The groups of the wells whose O2 calibration is good (the group calculation leaves the others out).
            List<List<CalibrationQuality>> calibration = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues;
            Func<Well, bool> good = w => calibration[w.RowIndex][w.ColumnIndex] == CalibrationQuality.Good;
            int groups = assay.Plate.Wells.Where(w => w.ParentGroup != null && good(w)).Select(w => w.ParentGroup.Ordinal).Distinct().Count();
            Func<double, bool> number = value => !double.IsNaN(value) && !double.IsInfinity(value);
            var service = TheProgram.Get<IAssayCalculationService>();
            service.LoadAssay(assay);
            foreach (CalculationType type in new[] { CalculationType.O2, CalculationType.Ocr })
            {
                foreach (SourceType source in new[] { SourceType.Well, SourceType.Group })
                {
                    ICalculationParameter calculator = service.GetCalculator();
                    calculator.DataType = type;
                    calculator.Source = source;
                    calculator.SetBackgroundWells(true, background);
                    CalculatedData data = null;
                    Exception failure = null;
                    using (var done = new ManualResetEventSlim())
                    {
                        calculator.GetData((result, error) => { data = result as CalculatedData; failure = error; done.Set(); });
                        Assert.True(done.Wait(TimeSpan.FromSeconds(60)), type + " " + source);
                    }
                    Assert.True(data != null, type + " " + source + ": " + failure);
                    List<IDataPoint> points = data.Values.SelectMany(p => p).ToList();
                    Assert.Equal((type == CalculationType.O2 ? ticks : rates) * (source == SourceType.Well ? wells : groups), points.Count);
                    Assert.All(points, p => Assert.True(number(p.Data2), type + " " + source + " " + p.SeriesID + ": " + p.Data2));
                }
            }

            var view = TheProgram.Get<Xfe.View.Data.VisualizationViewModel>();
            view.SetAssay(assay);
            view.InitializeView(null, string.Empty, 1);
            RateDataViewModel ocr = view.VM.Views.OfType<RateDataViewModel>().Single();
            LevelDataViewModel levels = view.VM.Views.OfType<LevelDataViewModel>().Single();
            // A row for every well in each measurement and tick; the OCR of the measured wells (not background, calibrated) is not 0.
            List<string> measured = Enumerable.Range(0, wells).Where(w => !background.Contains(w) && good(assay.Plate.Wells[w]))
                .Select(w => AssayHelper.GetWellText(assay, w)).ToList();
            Assert.True(Until(() => ocr.RateData.Count == rates * wells && ocr.RateData.Where(r => measured.Contains(r.WellText)).All(r => r.O2 != 0)),
                "the data view's OCR: " + string.Join(" ", ocr.RateData.Select(r => r.WellText + "/" + r.MeasurementPeriod + "=" + r.O2)));
            Assert.True(Until(() => levels.LevelData.Count == ticks * wells && levels.LevelData.All(r => r.O2 != 0)),
                "the data view's O2 levels: " + string.Join(" ", levels.LevelData.Select(r => r.WellText + "=" + r.O2)));
            Assert.All(ocr.RateData.Concat(levels.LevelData), r => Assert.True(number(r.O2), r.WellText + ": " + r.O2));
        }

        /// <summary>
        /// The run as the design's Run starts it: the summary saves the run file and navigates the edit bay to the runtime
        /// frame, which starts the run and initializes its monitor. (The frame's view is WPF: a plain element with the frame's
        /// view model as its data context stands in the region for it, as the view holds it.)
        /// </summary>
        private static AssayMonitorViewModel RunFromTheDesign(XfeAssay assay)
        {
            var frame = (MonitorFrameViewModelBase)TheProgram.Get<IRuntimeFrameViewModel>();
            IRegion bay = TheProgram.Get<IRegionManager>().Regions[Regions.EditBay.ToString()];
            foreach (var earlier in bay.Views.OfType<System.Windows.FrameworkElement>().ToList()) bay.Remove(earlier);
            bay.Add(new System.Windows.FrameworkElement { DataContext = frame }, typeof(IRuntimeFrameView).FullName);
            // The user's new design (never saved: the user names its file as the run starts): the wells outside the background make one group.
            assay.FileName = Guid.NewGuid().ToString();
            TheProgram.Answers["GetSaveFileName"] = System.IO.Path.GetFullPath(Guid.NewGuid() + ".xflr");
            var group = new WellGroup { GroupName = "Cells", Ordinal = assay.Groups.Max(g => g.Ordinal) + 1 };
            assay.Groups.Add(group);
            foreach (var well in assay.Plate.Wells.Where(w => w.ParentGroup == null)) well.ParentGroup = group;
            var summary = TheProgram.Get<AssayDesignSummaryViewModel>();
            summary.Initialize(assay);
            Assert.True(summary.RunAssayCommand.CanExecute(null), string.Join("; ", summary.ErrorMessages));
            summary.RunAssayCommand.Execute(null);
            var monitor = (AssayMonitorViewModel)frame.AssayMonitorView;
            // The frame traces its monitor's hash code before it initializes the monitor with the run's assay, and Mono's
            // DependencyObject.GetHashCode throws NotImplementedException: the monitor is initialized as the frame does it.
            if (monitor.Assay == null)
                monitor.Initialize((IXfeAssay)typeof(Xfe.View.Base.ViewModel.FrameViewModelBase).GetProperty("Assay", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(frame));
            _lastRun = monitor;
            return monitor;
        }

        /// <summary>
        /// A second run, cancelled from its monitor as soon as the monitor shows it, or (XFe96P, XFe24P) with its first prompt's Cancel
        /// (the user answers Yes): the run ends, not as a success, with the widget's prompt of its end on the error.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Abort()
        {
            IXFEServiceProxy proxy = TheProgram.Get<IXFEServiceProxy>();
            var requests = new List<ClientAttentionRequest>();
            TheProgram.Get<IEventAggregator>().GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(
                request => { lock (requests) requests.Add(request.ClientAttentionRequest); }, ThreadOption.BackgroundThread, true);
            Func<ClientAttentionRequest[], bool> asked = kinds => { lock (requests) return requests.Any(kinds.Contains); };
            // The user cancels at the run's first prompt on the XFe96P and XFe24P, from the monitor on the others.
            bool fromPrompt = XfeSettings.ControllerName.EndsWith("P");
            int prompts;
            lock (Prompts) prompts = Prompts.Count;
            TheProgram.Answers["Question"] = true;
            _cancel = fromPrompt;
            AssayMonitorViewModel monitor = RunFromTheDesign(ShortAssay(proxy));
            if (!fromPrompt)
            {
                Assert.True(Until(() => monitor.CurrentInstruction != null && monitor.CancelRunningAssayCommand.CanExecute(null), 300), "the monitor did not show the run");
                monitor.CancelRunningAssayCommand.Execute(null);
            }
            Assert.True(Until(() => asked(new[] { ClientAttentionRequest.End_Assay_Fully, ClientAttentionRequest.End_Assay_After_Error }), 300), "the cancelled run did not end: " + string.Join(", ", requests));
            Assert.True(asked(new[] { ClientAttentionRequest.End_Assay_Error }), string.Join(", ", requests));
            Assert.False(asked(new[] { ClientAttentionRequest.End_Assay_Success }), string.Join(", ", requests));
            Assert.True(Until(() => !proxy.IsProtocolRunning), "the instrument did not stop");
            // The user cancelled the first prompt, or the monitor's run; the run's end on the error is a prompt too.
            lock (Prompts)
            {
                if (fromPrompt) Assert.Equal(ClientAttentionRequest.LoadCartridgeAndPlate, Prompts[prompts]);
                Assert.Contains(ClientAttentionRequest.End_Assay_Error, Prompts.Skip(prompts));
            }
        }

        /// <summary>
        /// After the run (which strips the cartridge and leaves the plate in the tray) the user ejects with the
        /// widgets: the tray widget takes the tray out and in, so the plate counts as taken off; the probe widget
        /// loads a cartridge and strips it, the plate and cartridge coming out together. Their commands follow the
        /// instrument's device status events, and the status widget its actions.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Eject()
        {
            IXFEServiceProxy proxy = TheProgram.Get<IXFEServiceProxy>();
            var probes = Widget<ProbeWidgetViewModel>();
            var tray = Widget<TrayWidgetViewModel>();
            var status = Widget<StatusWidgetViewModel>();
            var statuses = new List<SystemStatusChangeEventType>();
            status.PropertyChanged += (s, e) => { if (e.PropertyName == "Status") lock (statuses) statuses.Add(status.Status); };
            Func<bool> ended = () => { lock (statuses) return statuses.Contains(SystemStatusChangeEventType.AssayActionEnded); };
            // Each action is given 3 minutes: under load a simulator's move has outlasted one (the plate, the cartridge).
            Action<ICommand> act = command => { lock (statuses) statuses.Clear(); Assert.True(command.CanExecute(null)); command.Execute(null); };

            Assert.True(proxy.IsCellPlateLoaded());
            Assert.True(probes.LoadCartridgeCommand.CanExecute(null) && !probes.StripCartridgeCommand.CanExecute(null));
            act(tray.TrayOutCommand);
            Assert.True(Until(() => ended() && tray.TrayInCommand.CanExecute(null), 180), "the tray did not go out");
            act(tray.TrayInCommand);
            Assert.True(Until(() => ended() && !proxy.IsCellPlateLoaded() && tray.TrayOutCommand.CanExecute(null), 180), "the plate was not taken off");

            int prompts;
            lock (Prompts) prompts = Prompts.Count;
            Func<ClientAttentionRequest, bool> prompted = request => { lock (Prompts) return Prompts.Skip(prompts).Contains(request); };
            act(probes.LoadCartridgeCommand);
            Assert.True(Until(() => ended() && probes.StripCartridgeCommand.CanExecute(null), 180), "no cartridge was loaded");
            Assert.True(prompted(ClientAttentionRequest.LoadCartridgePlateTest));
            Assert.False(probes.LoadCartridgeCommand.CanExecute(null));
            lock (Prompts) prompts = Prompts.Count;
            act(probes.StripCartridgeCommand);
            Assert.True(Until(() => prompted(ClientAttentionRequest.UnloadCartridgeAndPlate) && ended() && probes.LoadCartridgeCommand.CanExecute(null), 180), "the cartridge was not stripped");
            Assert.False(probes.StripCartridgeCommand.CanExecute(null));
        }

        /// <summary>
        /// A second start of the program on the data folder the session left (TheProgram.Run's next domain): the configuration
        /// it loads keeps the probe positions the first start saved in MotorPositionsZ2 alone, the proxy connects to the
        /// simulator over them (the model's defaults), the tray widget takes the tray out and in and the probe widget loads a cartridge and strips
        /// it (the user answering the status widget's dialogs); the probe positions stay those saved. On the XFe96 a run
        /// from the design then goes to its end.
        /// </summary>
        public static void SecondStart()
        {
            XElement saved = XDocument.Parse(File.ReadAllText(XfeSettings.DataDirectory + "InstrumentConfiguration.xml")).Root.Element("MotorPositionsZ2");
            AnswerPrompts();
            IInstrumentType model = Connect().CurrentInstrument;
            // On the fresh configuration the first start took the model's probe positions.
            Assert.Equal(new long[] { model.ZHome, model.ZLoad, model.ZMeasure, model.ZWait, model.ZHomeOffset }, new[] { "Home", "StallDetect", "Measure", "Wait", "HomeOffset" }.Select(n => (long)saved.Element(n)));
            Moved(saved);
            if (XfeSettings.ControllerName == "ControllerXFe_96") RunsAgain();
        }

        /// <summary>A run from the design on the second start goes to its end, its prompts answered in the status widget's dialogs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunsAgain()
        {
            AssayMonitorViewModel monitor = RunFromTheDesign(ShortAssay(TheProgram.Get<IXFEServiceProxy>()));
            Assert.True(Until(() => monitor.AssayComplete, 420), "the second start's run did not end: " + string.Join(", ", Prompts));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Moved(XElement saved)
        {
            IXfeConfigurationData data = TheProgram.Get<IConfigurationService>().InstrumentConfigurationData;
            Action kept = () => Assert.All(saved.Elements(), e => Assert.Equal((long)e, (long)typeof(NewProbe).GetProperty(e.Name.LocalName).GetValue(data.MotorPositionsZ2)));
            kept();
            Assert.Null(data.MotorPositionsZ);
            var tray = Widget<TrayWidgetViewModel>();
            var status = Widget<StatusWidgetViewModel>();
            bool ended = false;
            status.PropertyChanged += (s, e) => { if (e.PropertyName == "Status" && status.Status == SystemStatusChangeEventType.AssayActionEnded) ended = true; };
            Action<ICommand, Func<bool>, string> act = (command, done, what) =>
            {
                ended = false;
                Assert.True(command.CanExecute(null), what);
                command.Execute(null);
                Assert.True(Until(() => ended && done(), 180), what);
            };
            act(tray.TrayOutCommand, () => tray.TrayInCommand.CanExecute(null), "the tray did not go out");
            act(tray.TrayInCommand, () => tray.TrayOutCommand.CanExecute(null), "the tray did not come in");
            var probes = Widget<ProbeWidgetViewModel>();
            // The simulators' cartridges are expired: the load ends once the user has said OK to that.
            act(probes.LoadCartridgeCommand, () => probes.StripCartridgeCommand.CanExecute(null) && Prompted(ClientAttentionRequest.ExpiredCartridge), "no cartridge was loaded");
            act(probes.StripCartridgeCommand, () => probes.LoadCartridgeCommand.CanExecute(null) && Prompted(ClientAttentionRequest.UnloadCartridgeAndPlate), "the cartridge was not stripped");
            kept();
        }

        /// <summary>
        /// The user answers the status widget's dialogs: each prompt shown is recorded in Prompts and answered with its positive
        /// button, or with its Cancel where _cancel says so (once).
        /// </summary>
        private static void AnswerPrompts() => TheProgram.Answers["LaunchDialog"] = (Func<object[], object>)(args =>
        {
            var prompt = args[0] as MessageBoxViewModel;
            if (prompt == null) return null;
            lock (Prompts) Prompts.Add(prompt.Status);
            if (!_cancel) return TheProgram.Press(args);
            _cancel = false;
            return TheProgram.PressNegative(args);
        });

        private static bool Prompted(ClientAttentionRequest request) { lock (Prompts) return Prompts.Contains(request); }

        /// <summary>
        /// The instrument type's new assay, cut short: calibration (no equilibration, the plate loaded
        /// after it), then one measurement (mix, wait, measure) and one injection from port A with a
        /// measurement after it, each measurement of the given ticks (three unless told: a rate needs several); a notification list.
        /// </summary>
        private static XfeAssay ShortAssay(IXFEServiceProxy proxy, int measure = 3)
        {
            var assay = (XfeAssay)proxy.CurrentInstrument.CreateAssay();
            assay.FileName = Guid.NewGuid() + ".asyr";
            assay.NotificationList = "lab@example.com";
            var calibrate = (CalibrationInstruction)assay.Protocol.Instructions[0];
            calibrate.EqualibrateAfterCalibrate = false;
            calibrate.LoadPlateAfterCalibration = true;
            while (assay.Protocol.Instructions.Count > 1)
                AssayHelper.RemoveInstruction(assay, 1);
            AssayHelper.AddMeasurementInstruction(assay, "Baseline", 1, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(measure));
            AssayHelper.AddInjectionInstruction(assay, "Injection A", PortLocations.A, 1, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(measure));
            return assay;
        }

        /// <summary>The program's widget of the given view model type.</summary>
        private static T Widget<T>() => (T)TheProgram.Widgets.Single(w => w.GetType() == typeof(T));

        /// <summary>Waits until the condition holds; the instrument works on its own threads.</summary>
        internal static bool Until(Func<bool> condition, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                // What the program handed to the dispatcher runs, as App.Run's loop runs it.
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
                Thread.Sleep(50);
            }

            return true;
        }
    }
}
