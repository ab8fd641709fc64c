using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using DataQCTestBase;
using EvroZo;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using MIRONO.Modules.Preferences;
using MIRONO.Presentation.Abstraction;
using Mirono.Services.Catalog;
using Moq;
using Test.TestBase;
using Xfe.Services.Compliance;
using Xfe.Services.File;
using XfeConfigurationService;

namespace MIRONO.Modules.Preferences.Tests
{
    /// <summary>
    /// The preferences as the program makes them: one MEF container, as ComposedProgram makes it,
    /// over the real configuration, compliance, catalog, security, test and data-QC test services,
    /// the instrument locator and this part's exported view models (its types but the views, which
    /// are WPF), with the services they import that are not built here as stand-ins (StandIns), the
    /// event aggregator and the service locator over the container. The view models live on a UI
    /// thread of their own, as on the screens; the instrument is a mocked controller, the one the
    /// configuration names.
    /// </summary>
    internal sealed class PreferencesProgram : IDisposable
    {
        private readonly Dispatcher _ui;
        private readonly CompositionContainer _container;

        public PreferencesProgram()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            StandIns.Reset();
            // The pack: URI scheme, which a WPF application has registered before the modules load.
            _ = System.IO.Packaging.PackUriHelper.UriSchemePack;
            _ui = StartUi();
            var catalog = new AggregateCatalog(
                new AssemblyCatalog(typeof(ConfigurationService).Assembly),
                new AssemblyCatalog(typeof(XfeComplianceService).Assembly),
                new TypeCatalog(typeof(FileSystemStorageProvider)),
                new AssemblyCatalog(typeof(CatalogService).Assembly),
                new AssemblyCatalog(typeof(UserManager).Assembly),
                new AssemblyCatalog(typeof(TestServiceProvider).Assembly),
                new AssemblyCatalog(typeof(DataQCTestServiceProvider).Assembly),
                new TypeCatalog(typeof(AppAndInstrumentLocator)),
                new TypeCatalog(ModelTypes(typeof(PreferenceModule).Assembly)),
                new AssemblyCatalog(typeof(StandIns).Assembly));
            _container = new CompositionContainer(catalog);
            var batch = new CompositionBatch();
            // Made on the UI thread, as the program makes it: its UI-thread subscribers are called there.
            batch.AddExportedValue<IEventAggregator>(OnUi(() => new EventAggregator()));
            _container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new MefServiceLocatorAdapter(_container));
            // The configuration comes first, as in the program. The general page's folder and
            // database settings have values, as in a program in use: Mono's dependency properties
            // refuse the null that the configuration gives for a setting never set.
            var configuration = Get<IConfigurationService>();
            configuration.Set(ConfigurationSetting.TemplateDirectory, "/lab/templates/");
            configuration.Set(ConfigurationSetting.LastCloneDatabasePath, "/lab/cyclone.cyclonedb");
        }

        /// <summary>The part's types but its views (WPF, in the View namespace), which Mono does not load.</summary>
        private static IEnumerable<Type> ModelTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types;
            }

            return types.Where(t => t != null && t.Namespace != "MIRONO.Modules.Preferences.View");
        }

        public IConfigurationService Configuration => Get<IConfigurationService>();

        public IEventAggregator Events => Get<IEventAggregator>();

        /// <summary>The exported view model, as the screens get it, made on the UI thread.</summary>
        public T ViewModel<T>() => OnUi(() => Get<T>());

        public T Get<T>() => _container.GetExportedValue<T>();

        /// <summary>Runs the function on the UI thread, after the work already posted there.</summary>
        public T OnUi<T>(Func<T> function)
        {
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                _ui.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    try { result = function(); }
                    catch (Exception ex) { error = ex; }
                    done.Set();
                }));
                if (!done.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The UI thread did not run the action.");
            }

            if (error != null) throw new InvalidOperationException("On the UI thread: " + error, error);
            return result;
        }

        public void OnUi(Action action) => OnUi(() => { action(); return 0; });

        public void Dispose()
        {
            OnUi(() => _container.Dispose());
            _ui.InvokeShutdown();
        }

        /// <summary>The application's UI thread, whose synchronization context posts to its dispatcher, as WPF's does.</summary>
        private static Dispatcher StartUi()
        {
            Dispatcher dispatcher = null;
            using (var ready = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    new System.Windows.Application();
                    dispatcher = Dispatcher.CurrentDispatcher;
                    SynchronizationContext.SetSynchronizationContext(new UiContext(dispatcher));
                    ready.Set();
                    Dispatcher.Run();
                }) { IsBackground = true, Name = "UI" };
                thread.Start();
                ready.Wait();
            }

            return dispatcher;
        }

        /// <summary>Posts to the UI thread's dispatcher (Mono's own DispatcherSynchronizationContext is not implemented).</summary>
        private sealed class UiContext : SynchronizationContext
        {
            private readonly Dispatcher _dispatcher;

            public UiContext(Dispatcher dispatcher) => _dispatcher = dispatcher;

            public override void Post(SendOrPostCallback d, object state) =>
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => d(state)));

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    /// <summary>
    /// The services the preferences import that are not built here, exported to the program's
    /// container: the dialogs (answers set by each test), the automation service (idle), the
    /// instrument's service proxy (no instrument connected to this computer), the application's
    /// resource dictionaries, the image database services, a region manager, the services a
    /// diagnostic test reports through, and the instrument's controller, named as the configuration
    /// names it (a mock, as in the test base's tests). The file manager and report service name WPF
    /// types, which Mono does not load: they are absent (null), as in the test base's tests.
    /// </summary>
    public class StandIns
    {
        public static Mock<IDialogService> Dialogs { get; private set; }

        public static Mock<IXfeAutomationService> Automation { get; private set; }

        public static Mock<IInstrumentController> Controller { get; private set; }

        public static Mock<IXFEServiceProxy> Proxy { get; private set; }

        public static Mock<IResourceDictionaryManager> Dictionaries { get; private set; }

        internal static void Reset()
        {
            Dialogs = new Mock<IDialogService>();
            Automation = new Mock<IXfeAutomationService>();
            Controller = new Mock<IInstrumentController>();
            Proxy = new Mock<IXFEServiceProxy>();
            Dictionaries = new Mock<IResourceDictionaryManager>();
            Proxy.SetupGet(p => p.IsConnectedToInstrument).Returns(false);
            var communication = new Mock<IControllerCommunication>();
            var monitoring = new Mock<IControllerMonitoring>();
            var motor = new Mock<IControllerMotor>();
            var eo = new Mock<IControllerEO>();
            Controller.SetupGet(c => c.Name).Returns(XfeSettings.ControllerName);
            Controller.SetupGet(c => c.ControllerCommunication).Returns(communication.Object);
            Controller.SetupGet(c => c.ControllerMonitoring).Returns(monitoring.Object);
            Controller.SetupGet(c => c.ControllerMotor).Returns(motor.Object);
            Controller.SetupGet(c => c.ControllerEO).Returns(eo.Object);
            communication.SetupGet(c => c.Connected).Returns(true);
            communication.SetupGet(c => c.NumberOfWells).Returns(96);
            communication.SetupGet(c => c.InstrumentDescriptor).Returns(InstrumentDescriptor.INST_96_2_4);
            communication.Setup(c => c.TimeSinceConnection()).Returns(TimeSpan.FromHours(1));
            monitoring.SetupProperty(m => m.Busy);
            monitoring.Setup(m => m.GetSpecialProperty("HeartbeatLED")).Returns(true);
            motor.Setup(m => m.GetMotorStatus(It.IsAny<MotorAxis>())).Returns(MotorStatus.Home);
            eo.Setup(e => e.GetAvailableAnalytes()).Returns(new List<string> { "O2", "pH" });
        }

        [Export(typeof(IDialogService))]
        public IDialogService DialogService => Dialogs.Object;

        [Export(typeof(IXfeAutomationService))]
        public IXfeAutomationService AutomationService => Automation.Object;

        [Export(typeof(IResourceDictionaryManager))]
        public IResourceDictionaryManager ResourceDictionaries => Dictionaries.Object;

        [Export(typeof(IXFEServiceProxy))]
        public IXFEServiceProxy ServiceProxy => Proxy.Object;

        [Export(typeof(IInstrumentController))]
        public IInstrumentController InstrumentController => Controller.Object;

        [Export(typeof(ICycloneDataService))]
        public ICycloneDataService CycloneDataService { get; } = Mock.Of<ICycloneDataService>();

        [Export(typeof(IConfigureDatabase))]
        public IConfigureDatabase CycloneDatabase { get; } = Mock.Of<IConfigureDatabase>();

        [Export(typeof(IRegionManager))]
        public IRegionManager RegionManager { get; } = new RegionManager();

        [Export(typeof(IXfeFileManager))]
        public IXfeFileManager FileManager => null;

        [Export(typeof(IReportService))]
        public IReportService ReportService => null;

        [Export(typeof(ITestLogFileManager))]
        public ITestLogFileManager TestLog { get; } = Mock.Of<ITestLogFileManager>();

        [Export(typeof(ICalibrationDataFileManager))]
        public ICalibrationDataFileManager CalibrationFiles { get; } = Mock.Of<ICalibrationDataFileManager>();

        [Export(typeof(IXfeCartridgeService))]
        public IXfeCartridgeService Cartridges { get; } = Mock.Of<IXfeCartridgeService>();

        [Export(typeof(IXfePlateService))]
        public IXfePlateService Plates { get; } = Mock.Of<IXfePlateService>();

        [Export(typeof(IXfeExportService))]
        public IXfeExportService Export { get; } = Mock.Of<IXfeExportService>();

        [Export(typeof(ICartridgeBarcodeCacheProvider))]
        public ICartridgeBarcodeCacheProvider CartridgeBarcodes { get; } = Mock.Of<ICartridgeBarcodeCacheProvider>();

        [Export(typeof(IPlateBarcodeCacheProvider))]
        public IPlateBarcodeCacheProvider PlateBarcodes { get; } = Mock.Of<IPlateBarcodeCacheProvider>();
    }

    /// <summary>
    /// A diagnostic test of the overall system, exported to the program as its test parts are: it
    /// reads the instrument's well count and passes when it is at least its limit.
    /// </summary>
    [Export(typeof(ITestInterface)), ExportOrderMap("OverallSystemTest0")]
    public class WellCountTest : XFETestBase, ITestInterface
    {
        public WellCountTest()
        {
            Id = Guid.NewGuid();
            Name = "Well Count Test";
            Priority = 1;
            Released = true;
            InstrumentList.Add(InstrumentDescriptor.INST_96_2_4);
            AddParameter("MinimumWells", 24, 24, 1, 96);
        }

        public override void DoTest(object Data)
        {
            if (BeginTest(true))
                return;
            Reading = Controller.ControllerCommunication.NumberOfWells;
            if (CheckAbort())
                return;
            CompleteTest();
        }

        public int Reading { get; private set; }

        public override TestResult AnalyzeTestResults()
        {
            return Reading >= (int)GetParameter("MinimumWells").Value ? TestResult.Passed : TestResult.Failed;
        }
    }
}
