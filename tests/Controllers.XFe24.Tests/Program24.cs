using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using CommonServiceLocator;
using Controller.XFe_24Sim;
using ControllerBase.Services;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using XfeInstrumentBase;

namespace Controllers.XFe24.Tests
{
    /// <summary>
    /// The controller side of the program as it is joined: a MEF container over the XFe24 simulator's
    /// assembly and the instrument locator, with the instrument type of the tests, and the controller
    /// manager that the service proxy builds over the locator (App.config: simulation, XFe24). The
    /// services the manager hands on are held in memory; a user answers each request for action.
    /// </summary>
    internal sealed class Program24 : IDisposable
    {
        private readonly CompositionContainer _container;

        public EventAggregator Events { get; } = new EventAggregator();
        public Settings Configuration { get; } = new Settings();
        public Instrument24 Instrument { get; }
        public XfeNewControllerManager Manager { get; }
        public IInstrumentController Controller => Manager.GetController();
        public Recorded<IAuditLogFileManager> AuditLog { get; } = new Recorded<IAuditLogFileManager>();
        public Recorded<IDialogService> Dialogs { get; } = new Recorded<IDialogService>();
        public Recorded<ITestServiceProvider> Tests { get; } = new Recorded<ITestServiceProvider>();

        /// <summary>The consumables catalog: it knows the cartridge type B that the simulator's cartridge barcode names.</summary>
        public Recorded<IXfeCartridgeService> Cartridges { get; } =
            new Recorded<IXfeCartridgeService>()
                .On(nameof(IXfeCartridgeService.IsCartridgeTypeAvailable), args => (string)args[0] == "B")
                .On(nameof(IXfeCartridgeService.IsCartridgeCompatibleWithInstrument), args => (string)args[0] == "B")
                .On(nameof(IXfeCartridgeService.NumProbesFromCartridgeType), args => (string)args[0] == "B" ? 24 : 0);
        public Recorded<IXfePlateService> Plates { get; } = new Recorded<IXfePlateService>();

        /// <summary>The requests for action the controller made, in order.</summary>
        public BlockingCollection<ClientAttentionRequest> Requests { get; } = new BlockingCollection<ClientAttentionRequest>();

        /// <summary>When true (the default) the user answers each request that waits with Continue.</summary>
        public bool UserContinues { get; set; } = true;

        static Program24()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        public Program24(Action<Settings> configure = null)
        {
            Instrument = new Instrument24(Configuration);

            var catalog = new AggregateCatalog(
                new AssemblyCatalog(typeof(ControllerXFe_24Sim).Assembly),
                new TypeCatalog(typeof(AppAndInstrumentLocator)));
            _container = new CompositionContainer(catalog);
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(Events);
            batch.AddExportedValue<IConfigurationService>(Configuration);
            batch.AddExportedValue<IInstrumentType>(Instrument);
            batch.AddExportedValue(Dialogs.Service);
            batch.AddExportedValue(Tests.Service);
            _container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new ContainerLocator(_container));

            // The analyzer's stored serial number, an XFe24's (prefix 42), and its calibration
            // settings: the dark (offset) target, the LED targets of O2 and pH and their limits.
            Configuration.Data.InstrumentManifest.serialNumber = "00420000";
            Configuration.With("DarkTarget24", 1000).With("AutozeroDefault24", 45000).With("O2Target24", 12000)
                .With("PHTarget24", 20000).With("MaximumLED24", 50000).With("ValidityPercentage24", 10)
                .With("FinalValidityPercentage24", 15);
            configure?.Invoke(Configuration);

            Events.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(OnRequest, true);

            Manager = new XfeNewControllerManager(Events, null, new Recorded<IXfeFileManager>().Service, AuditLog.Service,
                new Recorded<ICalibrationDataFileManager>().Service, Cartridges.Service,
                Plates.Service, Configuration, new Recorded<ICartridgeBarcodeCacheProvider>().Service,
                new Recorded<IPlateBarcodeCacheProvider>().Service, _container.GetExportedValue<IAppAndInstrumentLocator>(),
                Tests.Service, null, new Recorded<IKitBarcodeCacheProvider>().Service);
        }

        /// <summary>
        /// Connects as the service proxy does at start, and hands the controller a new assay of the
        /// instrument's type as the program does before it works the instrument.
        /// </summary>
        public Program24 Connected()
        {
            Manager.Connect();
            Controller.CurrentAssay = Instrument.CreateAssay();
            return this;
        }

        private void OnRequest(ClientAttentionRequestedEventArgs args)
        {
            Requests.Add(args.ClientAttentionRequest);
            if (UserContinues)
            {
                // The user answers as the program's dialogs do, through the proxy's Continue.
                ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(150); Manager.ContinueAssay(0); });
            }
        }

        public void Dispose()
        {
            Manager.KillMonitorTask();
            _container.Dispose();
        }

        private sealed class ContainerLocator : ServiceLocatorImplBase
        {
            private readonly CompositionContainer _container;

            public ContainerLocator(CompositionContainer container) => _container = container;

            protected override object DoGetInstance(Type serviceType, string key) =>
                _container.GetExports(serviceType, null, key).Single().Value;

            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) =>
                _container.GetExports(serviceType, null, null).Select(e => e.Value);
        }
    }

    /// <summary>
    /// The XFe24 instrument type as the tests make it: the XFe24 layout (one EO board, 4 by 6 wells,
    /// pH and O2) under the device name the controller manager looks for, its settings read from the
    /// tests' configuration under the suffix "24".
    /// </summary>
    internal sealed class Instrument24 : InstrumentBase, IInstrumentType
    {
        public Instrument24(IConfigurationService configuration)
        {
            ConfigurationService = configuration;
        }

        public override string DeviceSuffix => "24";
        public InstrumentTypeID Device => InstrumentTypeID.X24;
        public string Name => "XFe24";
        public IXfeAnalyteConfiguration Analytes { get; } =
            new XfeAnalyteConfiguration("24-2", 2, 4, new List<string> { "pH", "O2" }, new List<int> { 1, 3 });
        public string Description => "XFe24 of the tests";
        public string Tooltip => string.Empty;
        public int NumEOBoards => 1;
        public int RowCount => 4;
        public int ColumnCount => 6;
        public int NumberOfWells => 24;
        public string DeviceIcon => string.Empty;
        public Guid Id => AppAndInstrumentLocator.Xfe24Guid;

        /// <summary>A new assay of this type: the calibration, then one baseline measurement.</summary>
        public IXfeAssay CreateAssay()
        {
            XfeAssay assay = AssayHelper.CreateNewAssay(this, true);
            assay.Name = "XFe24 assay of the tests";
            AssayHelper.AddMeasurementInstruction(assay, "Baseline", 1, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(3), false, true);
            return assay;
        }

        public IXfeAssay GetTestAssay(string operatorName, string notes) => throw new NotSupportedException();
        public IXfeAssay GetQCAssay(string operatorName, string notes) => throw new NotSupportedException();
        public IXfeAssayFileInfo GetTemplate() => throw new NotSupportedException();

        public bool CompleteAssayRun(IXfeAssay assay, out string message)
        {
            message = string.Empty;
            return true;
        }

        public bool RunProtocolCommand(IXfeAssay assay, IInstrumentCommandBase cmd, out bool recalculate)
        {
            recalculate = false;
            return true;
        }

        public bool ValidateData(IXfeAssay assay, out string errorMessage)
        {
            errorMessage = string.Empty;
            return true;
        }

        public void VerifyAssay(IXfeAssay assay, List<string> errors, List<string> warnings)
        {
            VerifyProtocol(assay, MinMeasureTime, MinMixTime, RecommendedMinMeasureTime, RecommendedMinMixTime, MaxMeasureTime, errors, warnings);
        }
    }

    /// <summary>
    /// The program's settings held in memory: a setting not given reads as its type's default; the
    /// instrument configuration data is kept and "saved" in place.
    /// </summary>
    internal sealed class Settings : IConfigurationService
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public XfeConfigurationData Data { get; } = new XfeConfigurationData();
        public int Saves { get; private set; }

        public Settings With(object setting, object value)
        {
            _values[setting.ToString()] = Convert.ToString(value, CultureInfo.InvariantCulture);
            return this;
        }

        public T Get<T>(ConfigurationSetting setting) => Get<T>(setting.ToString());

        public T Get<T>(string setting)
        {
            if (!_values.TryGetValue(setting, out string value)) return default(T);
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public void Set(ConfigurationSetting settting, string settingValue, string description = "") => Set(settting.ToString(), settingValue);
        public void Set(string setting, string settingValue, string description = "") => _values[setting] = settingValue;
        public void Set(string setting, string settingValue, string description, bool setModified) => Set(setting, settingValue);
        public bool IsSettingModified(ConfigurationSetting setting) => false;
        public string GetDefault(ConfigurationSetting settting) => string.Empty;
        public string GetDefault(string settting) => string.Empty;
        public IXfeConfigurationData InstrumentConfigurationData => Data;
        public void SaveInstrumentConfigurationData() => Saves++;
        public void ReloadInstrumentConfigurationData() { }
        public void Reload() { }
    }

    /// <summary>
    /// A service the program hands on that the tests watch: every call is recorded by member name
    /// and answers as the test said (On), else with its return type's default.
    /// </summary>
    internal sealed class Recorded<T> : RealProxy where T : class
    {
        private readonly ConcurrentDictionary<string, Func<object[], object>> _answers = new ConcurrentDictionary<string, Func<object[], object>>();

        public Recorded() : base(typeof(T)) { Service = (T)GetTransparentProxy(); }

        public T Service { get; }
        public ConcurrentQueue<string> Calls { get; } = new ConcurrentQueue<string>();

        public Recorded<T> On(string member, Func<object[], object> answer)
        {
            _answers[member] = answer;
            return this;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            Calls.Enqueue(call.MethodName);
            Type returns = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
            object value = _answers.TryGetValue(call.MethodName, out var answer) ? answer(call.Args)
                : returns.IsValueType && returns != typeof(void) ? Activator.CreateInstance(returns) : null;
            return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
        }
    }
}
