using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Controls;
using Xfe.View.Design.ViewModel.AssayDesign.Summary;
using Xfe.View.Runtime.ViewModel;
using Xfe.View.Runtime.ViewModel.Instructions;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using Xfe.View.Data.ViewModel;
using MIRONO.Widgets.ProbeWidget.ViewModel;
using MIRONO.Widgets.StatusWidget.ViewModel;
using MIRONO.Widgets.TemperatureWidget.ViewModel;
using MIRONO.Widgets.TrayWidget.ViewModel;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>
    /// One working session on the instrument of the program's configuration (its simulator), as a user
    /// has it from the program's start: the proxy connects, an
    /// assay (calibration with the plate loaded after it, a measurement with mix, wait and measure, one
    /// injection) runs to its end and its measurements reach the assay; the status and temperature
    /// widgets follow; the run starts from the design and the run monitor follows it; then the user ejects the plate
    /// and a cartridge with the tray and probe widgets, and a second run is cancelled from the monitor. The user answers every
    /// request of the instrument with OK, as the status widget's message box does.
    /// </summary>
    internal static class SimulatorRun
    {
        public static void Run()
        {
            Connect();
            Session();
            Eject();
            Abort();
        }

        /// <summary>The program's start: the proxy starts its services and connects to the simulator without asking the user anything.</summary>
        public static IXFEServiceProxy Connect()
        {
            TheProgram.Start();
            IXFEServiceProxy proxy = TheProgram.Get<IXFEServiceProxy>();
            Assert.True(Until(() => proxy.IsRunning, 120), "the proxy did not start: " + string.Join("; ", TheProgram.Dialogs));
            Assert.True(proxy.IsConnectedToInstrument);
            Assert.Empty(TheProgram.Dialogs);
            return proxy;
        }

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
            events.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(request =>
            {
                lock (requests) requests.Add(request.ClientAttentionRequest);
                proxy.ContinueAssay(0);
            }, ThreadOption.BackgroundThread, true);
            Func<ClientAttentionRequest[], bool> asked = kinds => { lock (requests) return requests.Any(kinds.Contains); };

            // The run, started from the design and followed by the run monitor.
            var items = new List<ProtocolSubInstruction>();
            events.GetEvent<ProtocolItemChangeEvent_BG>().Subscribe(item => { lock (items) items.Add(item.ProtocolIndex); }, true);
            // On the XFe8 the measurements are of 7 ticks, the fewest the O2 levels and OCR are calculated from (O2LevelsAndOcr).
            bool o2 = XfeSettings.ControllerName == "ControllerXFe_8";
            AssayMonitorViewModel monitor = RunFromTheDesign(ShortAssay(proxy, o2 ? 7 : 1));
            XfeAssay assay = monitor.Assay;
            var shown = new List<object>();
            monitor.PropertyChanged += (s, e) => { if (e.PropertyName == "CurrentInstruction") lock (shown) shown.Add(monitor.CurrentInstruction); };
            Assert.True(Until(() => asked(new[] { ClientAttentionRequest.End_Assay_Fully, ClientAttentionRequest.End_Assay_After_Error }), 300), "the run did not end");
            Assert.True(asked(new[] { ClientAttentionRequest.End_Assay_Success }), "the run failed: " + string.Join(", ", requests));
            lock (items)
            {
                Assert.True(items.IndexOf(ProtocolSubInstruction.GainCalibrate) > 0, string.Join(", ", items));
                Assert.True(items.IndexOf(ProtocolSubInstruction.LoadPlate) > items.IndexOf(ProtocolSubInstruction.GainCalibrate), string.Join(", ", items));
                Assert.Equal("Mix Wait Measure Inject Measure", string.Join(" ", items.Where(i =>
                    i == ProtocolSubInstruction.Mix || i == ProtocolSubInstruction.Wait || i == ProtocolSubInstruction.Measure || i == ProtocolSubInstruction.Inject)));
            }

            Assert.InRange(temperature.CurrentTemp, 15.0, 45.0);
            Assert.Equal(o2 ? 14 : 2, assay.AssayDataSet.PlateTickDataSets.Count());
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
            return monitor;
        }

        /// <summary>A second run, cancelled from its monitor as soon as the monitor shows it (the user answers Yes): the run ends, not as a success.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Abort()
        {
            IXFEServiceProxy proxy = TheProgram.Get<IXFEServiceProxy>();
            var requests = new List<ClientAttentionRequest>();
            TheProgram.Get<IEventAggregator>().GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(
                request => { lock (requests) requests.Add(request.ClientAttentionRequest); }, ThreadOption.BackgroundThread, true);
            Func<ClientAttentionRequest[], bool> asked = kinds => { lock (requests) return requests.Any(kinds.Contains); };
            AssayMonitorViewModel monitor = RunFromTheDesign(ShortAssay(proxy));
            Assert.True(Until(() => monitor.CurrentInstruction != null && monitor.CancelRunningAssayCommand.CanExecute(null), 300), "the monitor did not show the run");
            TheProgram.Answers["Question"] = true;
            monitor.CancelRunningAssayCommand.Execute(null);
            Assert.True(Until(() => asked(new[] { ClientAttentionRequest.End_Assay_Fully, ClientAttentionRequest.End_Assay_After_Error }), 300), "the cancelled run did not end: " + string.Join(", ", requests));
            Assert.True(asked(new[] { ClientAttentionRequest.End_Assay_Error }), string.Join(", ", requests));
            Assert.False(asked(new[] { ClientAttentionRequest.End_Assay_Success }), string.Join(", ", requests));
            Assert.True(Until(() => !proxy.IsProtocolRunning), "the instrument did not stop");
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
            var requests = new List<ClientAttentionRequest>();
            TheProgram.Get<IEventAggregator>().GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(
                request => { lock (requests) requests.Add(request.ClientAttentionRequest); }, ThreadOption.BackgroundThread, true);
            Func<bool> ended = () => { lock (statuses) return statuses.Contains(SystemStatusChangeEventType.AssayActionEnded); };
            Action<ICommand> act = command => { lock (statuses) statuses.Clear(); Assert.True(command.CanExecute(null)); command.Execute(null); };

            Assert.True(proxy.IsCellPlateLoaded());
            Assert.True(probes.LoadCartridgeCommand.CanExecute(null) && !probes.StripCartridgeCommand.CanExecute(null));
            act(tray.TrayOutCommand);
            Assert.True(Until(() => ended() && tray.TrayInCommand.CanExecute(null)), "the tray did not go out");
            act(tray.TrayInCommand);
            Assert.True(Until(() => ended() && !proxy.IsCellPlateLoaded() && tray.TrayOutCommand.CanExecute(null)), "the plate was not taken off");

            act(probes.LoadCartridgeCommand);
            Assert.True(Until(() => ended() && probes.StripCartridgeCommand.CanExecute(null)), "no cartridge was loaded");
            Assert.False(probes.LoadCartridgeCommand.CanExecute(null));
            act(probes.StripCartridgeCommand);
            Func<bool> unloaded = () => { lock (requests) return requests.Contains(ClientAttentionRequest.UnloadPlateFromTray); };
            Assert.True(Until(() => unloaded() && ended() && probes.LoadCartridgeCommand.CanExecute(null)), "the cartridge was not stripped");
            Assert.False(probes.StripCartridgeCommand.CanExecute(null));
        }

        /// <summary>
        /// The instrument type's new assay, cut short: calibration (no equilibration, the plate loaded
        /// after it), then one measurement (mix, wait, measure) and one injection from port A with a
        /// measurement after it; the measurements take the given seconds.
        /// </summary>
        private static XfeAssay ShortAssay(IXFEServiceProxy proxy, int measure = 1)
        {
            var assay = (XfeAssay)proxy.CurrentInstrument.CreateAssay();
            assay.FileName = Guid.NewGuid() + ".asyr";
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
        private static T Widget<T>() => (T)TheProgram.Container.GetExportedValues<IWidget>().Single(w => w.GetType() == typeof(T));

        /// <summary>Waits until the condition holds; the instrument works on its own threads.</summary>
        private static bool Until(Func<bool> condition, int seconds = 60)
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
