using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using MIRONO.Presentation.Controls;
using Moq;
using Xfe.Services.Compliance;
using Xfe.Services.File;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate;
using Xfe.View.Base.ViewModel.Protocol;
using Xfe.View.Base.ViewModel.Summary;
using Xfe.View.Design.ViewModel;
using Xfe.View.Design.ViewModel.AssayDesign.Summary;
using Xfe.View.Design.ViewModel.QCAssay;

namespace Xfe.View.Design.Tests
{
    /// <summary>
    /// The program as the design frames meet it: the application's UI thread, a MEF container holding the frames
    /// and their design parts, the file and compliance services for real and the other services as mocks, the
    /// shell's regions, and a 96-well instrument with a kit. The file service's folders are under a temporary
    /// folder made for the test run.
    /// </summary>
    internal sealed class DesignFrameProgram : IDisposable
    {
        public static readonly Guid QCKit = new Guid("{5a7d6b13-d1dd-41e3-bdad-3a638b01d74e}");

        private static readonly string Root;
        private static readonly Dispatcher Ui;

        static DesignFrameProgram()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            Root = Path.Combine(Path.GetTempPath(), "xfe-view-design-tests-" + Guid.NewGuid().ToString("N"));
            foreach (var folder in new[] { "Data", "Runtime", "Assays" })
            {
                Directory.CreateDirectory(Path.Combine(Root, folder));
            }

            Environment.SetEnvironmentVariable("XFE_VIEW_DESIGN_TESTS", Root);
            AppDomain.CurrentDomain.DomainUnload += (sender, args) => Directory.Delete(Root, true);
            Ui = TestApplication.Start();
        }

        public DesignFrameProgram()
        {
            Folder = Path.Combine(Root, Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(Folder + "Templates");
            Configuration.Setup(c => c.Get<string>(ConfigurationSetting.TemplatesDirectory)).Returns(Folder + "Templates/");
            Configuration.Setup(c => c.Get<string>(ConfigurationSetting.PathToAssaySaveFolder)).Returns(Folder);

            Instrument.SetupGet(i => i.Id).Returns(Guid.NewGuid());
            Instrument.SetupGet(i => i.RowCount).Returns(8);
            Instrument.SetupGet(i => i.ColumnCount).Returns(12);
            Instrument.SetupGet(i => i.NumberOfWells).Returns(96);
            Instrument.SetupGet(i => i.AssayDurationLimitInHours).Returns(2);
            Instrument.SetupGet(i => i.MaxMeasureTime).Returns(TimeSpan.FromMinutes(10));
            Instrument.SetupGet(i => i.DefaultCycleCount).Returns(3);
            Instrument.SetupGet(i => i.MaxCycleCount).Returns(99);
            Instrument.SetupGet(i => i.DefaultMixTime).Returns(TimeSpan.FromMinutes(3));
            Instrument.SetupGet(i => i.DefaultWaitTime).Returns(TimeSpan.FromMinutes(0));
            Instrument.SetupGet(i => i.DefaultMeasureTime).Returns(TimeSpan.FromMinutes(3));
            Instrument.SetupGet(i => i.DefaultEquilibrateCycleCount).Returns(3);
            Instrument.SetupGet(i => i.DefaultEquilibrateMixTime).Returns(TimeSpan.FromMinutes(3));
            Instrument.Setup(i => i.CreateAssay()).Returns(() => Assay = NewAssay());
            Instrument.Setup(i => i.GetQCAssay(It.IsAny<string>(), It.IsAny<string>())).Returns(() => Assay = NewQCAssay());
            Locator.Setup(l => l.GetInstrument(It.IsAny<Guid>())).Returns(Instrument.Object);
            Locator.SetupGet(l => l.Instruments).Returns(new[] { Instrument.Object });
            Kit.SetupGet(k => k.Id).Returns(Guid.NewGuid());
            Kit.Setup(k => k.CreateAssay(It.IsAny<IInstrumentType>(), It.IsAny<int>())).Returns((IInstrumentType i, int t) => i.CreateAssay());
            Proxy.SetupGet(p => p.CurrentInstrument).Returns(Instrument.Object);
            Security.Setup(s => s.CanDo(It.IsAny<Permission>())).Returns(true);

            var regions = new RegionManager();
            foreach (var region in new[] { Regions.WorkspaceRegion, Regions.Content, Regions.Ribbon, Regions.EditBay, Regions.Document })
            {
                regions.Regions.Add(new Region { Name = region.ToString() });
            }
            // The ribbon shows the tab of the open assay.
            regions.Regions[Regions.Ribbon.ToString()].Add(new object());
            regions.Regions[Regions.Ribbon.ToString()].Activate(regions.Regions[Regions.Ribbon.ToString()].Views.First());
            RegionManager = regions;

            var parts = new TypeCatalog(typeof(DesignFrameViewModelBase), typeof(QCAssayDesignFrameViewModelBase),
                typeof(AssayDesignSummaryViewModel), typeof(QCAssayStep1ViewModel), typeof(QCAssayStep2ViewModel), typeof(QCAssayDesignSummaryViewModel),
                typeof(GroupsConditionsViewModel), typeof(PlateMapViewModel), typeof(AssayDesignProtocolViewModel),
                typeof(AssayGeneralSummaryViewModel), typeof(NotificationSettingsViewModel), typeof(AdvancedSettingsViewModel));
            Container = new CompositionContainer(new AggregateCatalog(parts,
                new AssemblyCatalog(typeof(Xfe.Services.File.XfeFileManager).Assembly), new AssemblyCatalog(typeof(XfeComplianceService).Assembly)));
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(Events);
            batch.AddExportedValue<IRegionManager>(regions);
            batch.AddExportedValue(Dialogs.Object);
            batch.AddExportedValue(Security.Object);
            batch.AddExportedValue(Locator.Object);
            batch.AddExportedValue(Configuration.Object);
            batch.AddExportedValue(Proxy.Object);
            batch.AddExportedValue(Instrument.Object);
            batch.AddExportedValue(Kit.Object);
            batch.AddExportedValue(Mock.Of<IUserManager>());
            batch.AddExportedValue(Mock.Of<ICatalogDataService>());
            batch.AddExportedValue(Mock.Of<IXfeAutomationService>());
            batch.AddExportedValue(Mock.Of<IXfePlateService>());
            batch.AddExportedValue(Mock.Of<IXfeCartridgeService>());
            batch.AddExportedValue(Mock.Of<ICycloneDataService>());
            batch.AddExportedValue(Mock.Of<IConfigureDatabase>());
            Container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new MefServiceLocatorAdapter(Container));
        }

        /// <summary>This test's own folder, with Templates/ in it.</summary>
        public string Folder { get; }

        public CompositionContainer Container { get; }

        public IRegionManager RegionManager { get; }

        public EventAggregator Events { get; } = new EventAggregator();

        public Mock<IDialogService> Dialogs { get; } = new Mock<IDialogService>();

        public Mock<ISecurityService> Security { get; } = new Mock<ISecurityService>();

        public Mock<IConfigurationService> Configuration { get; } = new Mock<IConfigurationService>();

        public Mock<IAppAndInstrumentLocator> Locator { get; } = new Mock<IAppAndInstrumentLocator>();

        public Mock<IXFEServiceProxy> Proxy { get; } = new Mock<IXFEServiceProxy>();

        public Mock<IInstrumentType> Instrument { get; } = new Mock<IInstrumentType>();

        public Mock<IKit> Kit { get; } = new Mock<IKit>();

        public IXfeFileManager Files => Container.GetExportedValue<IXfeFileManager>();

        /// <summary>The assay the last frame opened was given (by the kit, or the instrument for a QC assay).</summary>
        public XfeAssay Assay { get; private set; }

        /// <summary>
        /// Opens a frame as the shell does: the frame the kit names is taken from the program and shown in a
        /// region, which navigates it with the request's parameters; then waits until the frame holds its assay.
        /// (The frame then hands its design parts to the view through the WPF dispatcher, whose
        /// BeginInvoke(Delegate, object[]) Mono does not implement: under Mono the parts stop there.)
        /// </summary>
        public T Open<TContract, T>(Type frameView, Regions region, Dictionary<string, string> request)
            where T : Xfe.View.Base.ViewModel.FrameViewModelBase
        {
            Assay = null;
            var frame = OnUi(() =>
            {
                var viewModel = (T)(object)ServiceLocator.Current.GetInstance<TContract>();
                // The frame's view, which shows the view model the view imports.
                RegionManager.Regions[region.ToString()].Add(new System.Windows.FrameworkElement { DataContext = viewModel }, frameView.FullName);
                viewModel.AddView(region, frameView, request);
                return viewModel;
            });
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (OnUi(() => frame.Icon) != "User_Template")
            {
                if (waited.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("The frame did not get its assay.");
                Thread.Sleep(10);
            }

            return frame;
        }

        /// <summary>A design part as the frame adds it: taken from the program, then given the frame's assay.</summary>
        public TPart DesignPart<TPart>() where TPart : IAssayDesignPart => OnUi(() =>
        {
            var part = ServiceLocator.Current.GetInstance<TPart>();
            part.Initialize(Assay);
            return part;
        });

        /// <summary>A request to design a new assay of the kit on the instrument.</summary>
        public Dictionary<string, string> CreateRequest(Guid kit) => new Dictionary<string, string>
        {
            { "operation", "Create" },
            { "kit", kit.ToString() },
            { "device", Instrument.Object.Id.ToString() },
            { "assayTemplate", null },
            { "templateId", "-1" }
        };

        /// <summary>Runs the action on the UI thread, as the screens do, after the work already posted there.</summary>
        public void OnUi(Action action) => OnUi(() => { action(); return 0; });

        public TResult OnUi<TResult>(Func<TResult> function)
        {
            TResult result = default(TResult);
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Ui.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                        result = function();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }

                    done.Set();
                }));
                if (!done.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The UI thread did not run the action.");
            }

            if (error != null) throw new InvalidOperationException("The action failed on the UI thread.", error);
            return result;
        }

        public void Dispose()
        {
            foreach (var open in Files.OpenAssays.Keys.ToList())
            {
                Files.Close(open);
            }

            Container.Dispose();
        }

        /// <summary>
        /// A new assay as the instrument makes one: its plate, four ports, the calibration and a baseline
        /// measurement, and the four corner wells as background.
        /// </summary>
        private XfeAssay NewAssay()
        {
            var assay = AssayHelper.CreateNewAssay(Instrument.Object, true);
            assay.Name = "Design";
            AssayHelper.AddMeasurementInstruction(assay, "Baseline", 3, TimeSpan.FromMinutes(3), TimeSpan.Zero, TimeSpan.FromMinutes(3), false);
            AssayHelper.SetBackgroundWells(assay, new List<int> { 0, 11, 84, 95 });
            return assay;
        }

        /// <summary>The instrument's QC assay: the activity plate's wells in one group.</summary>
        private XfeAssay NewQCAssay()
        {
            var assay = NewAssay();
            assay.Name = "QC";
            AssayHelper.AddGroup(assay, "Activity Plate", wells: Enumerable.Range(1, 10).ToList());
            return assay;
        }
    }

    /// <summary>The application and its UI thread, which pumps what the view models post to it.</summary>
    internal static class TestApplication
    {
        public static Dispatcher Start()
        {
            Dispatcher dispatcher = null;
            using (var ready = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    CreateApplication();
                    dispatcher = Dispatcher.CurrentDispatcher;
                    ready.Set();
                    Dispatcher.Run();
                }) { IsBackground = true, Name = "UI" };
                thread.Start();
                ready.Wait();
            }

            return dispatcher;
        }

        private static void CreateApplication() => new System.Windows.Application();
    }
}
