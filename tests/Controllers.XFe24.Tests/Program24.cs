using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Xml.Serialization;
using CommonServiceLocator;
using Controller.XFe_24;
using Controller.XFe_24Sim;
using ControllerBase.Services;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Consumables;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;
using Xfe.Instruments.Xfe24;
using Xfe.Instruments.Xfe24P;
using Xfe.Services.Consumables;

namespace Controllers.XFe24.Tests
{
    /// <summary>
    /// The controller side of the program as it is joined: a MEF container over the XFe24 and XFe24P
    /// controllers and simulators, the instrument locator and the two instrument types, and the controller
    /// manager that the service proxy builds over the locator (App.config: simulation, XFe24). The
    /// services the manager hands on are held in memory; a user answers each request for action.
    /// </summary>
    internal sealed class Program24 : IDisposable
    {
        private readonly CompositionContainer _container;
        private readonly string _consumables = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public EventAggregator Events { get; } = new EventAggregator();
        public Settings Configuration { get; } = new Settings();
        public IAppAndInstrumentLocator Locator { get; }
        public IInstrumentType Instrument => Manager.CurrentInstrument;
        public XfeNewControllerManager Manager { get; }
        public IInstrumentController Controller => Manager.GetController();
        public Recorded<IAuditLogFileManager> AuditLog { get; } = new Recorded<IAuditLogFileManager>();
        public Recorded<IDialogService> Dialogs { get; } = new Recorded<IDialogService>();
        public Recorded<ITestServiceProvider> Tests { get; } = new Recorded<ITestServiceProvider>();
        public Recorded<ICartridgeBarcodeCacheProvider> CartridgeBarcodes { get; } = new Recorded<ICartridgeBarcodeCacheProvider>();

        /// <summary>The requests for action the controller made, in order.</summary>
        public ConcurrentQueue<ClientAttentionRequest> Requests { get; } = new ConcurrentQueue<ClientAttentionRequest>();

        /// <summary>
        /// How the user answers a request, as the program's dialogs do through the service proxy:
        /// by default with Continue.
        /// </summary>
        public Action<ClientAttentionRequest> User { get; set; }

        static Program24()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        public Program24(Action<Settings> configure = null, bool cartridgeInCatalog = true)
        {
            User = request => Manager.ContinueAssay(0);
            var catalog = new AggregateCatalog(
                new AssemblyCatalog(typeof(ControllerXFe_24).Assembly), new AssemblyCatalog(typeof(ControllerXFe_24Sim).Assembly),
                new AssemblyCatalog(typeof(ControllerXFe_24P.ControllerXFe_24P).Assembly), new AssemblyCatalog(typeof(ControllerXFe_24PSim.ControllerXFe_24PSim).Assembly),
                new TypeCatalog(typeof(AppAndInstrumentLocator), typeof(Xfe24), typeof(Xfe24P), typeof(XfeCartridgeService), typeof(XfePlateService)));
            _container = new CompositionContainer(catalog);
            WriteConsumables(cartridgeInCatalog);
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(Events);
            batch.AddExportedValue<IConfigurationService>(Configuration);
            batch.AddExportedValue(new Recorded<IRunTimeCalculator>().Service);
            batch.AddExportedValue(Dialogs.Service);
            batch.AddExportedValue(Tests.Service);
            _container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new ContainerLocator(_container));
            Locator = _container.GetExportedValue<IAppAndInstrumentLocator>();
            var cartridges = _container.GetExportedValue<IXfeCartridgeService>();
            var plates = _container.GetExportedValue<IXfePlateService>();
            // The catalogs read their folders in the background at start, as in the program.
            SpinWait.SpinUntil(() => plates.IsPlateTypeAvailable("J") && cartridges.IsCartridgeTypeAvailable("B"), 5000);

            // The analyzer's stored serial number, an XFe24's (prefix 42), its tray at 37 C with the
            // heater on, and its calibration settings: the dark (offset) target, the LED targets of
            // O2 and pH and their limits.
            Configuration.Data.InstrumentManifest.serialNumber = "00420000";
            Configuration.With(ConfigurationSetting.TrayTargetTemperature, 37).With(ConfigurationSetting.HeaterOn, true);
            Configuration.With("DarkTarget24", 1000).With("AutozeroDefault24", 45000).With("O2Target24", 12000)
                .With("PHTarget24", 20000).With("MaximumLED24", 50000).With("ValidityPercentage24", 10)
                .With("FinalValidityPercentage24", 15).With("NumCalibrationPoints24", 1);
            configure?.Invoke(Configuration);

            Events.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(OnRequest, true);

            Manager = new XfeNewControllerManager(Events, null, new Recorded<IXfeFileManager>().Service, AuditLog.Service,
                new Recorded<ICalibrationDataFileManager>().Service, cartridges,
                plates, Configuration, CartridgeBarcodes.Service,
                new Recorded<IPlateBarcodeCacheProvider>().Service, Locator,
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

        public bool Requested(ClientAttentionRequest request) => Requests.Contains(request);

        private void OnRequest(ClientAttentionRequestedEventArgs args)
        {
            Requests.Enqueue(args.ClientAttentionRequest);
            // The user reads the request and answers a moment later.
            ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(150); User(args.ClientAttentionRequest); });
        }

        /// <summary>
        /// The consumables the simulator's barcodes name: the XFe24 cartridge of type B and the XFe24
        /// cell plate of type J, as definition files in the folders the configuration names. Without
        /// the cartridge in the catalog, its type B is defined for another instrument.
        /// </summary>
        private void WriteConsumables(bool cartridgeInCatalog)
        {
            Configuration.With(ConfigurationSetting.PathCartridge, _consumables).With(ConfigurationSetting.PlateDefinitionsFolder, _consumables);
            var cartridge = new XfeCartridge
            {
                Version = 1, Name = "B", Rows = 4, Columns = 6, NumAnalytes = 2, NumPorts = 4, DefaultKsv = 0.0217, InstrumentsCompatibility = cartridgeInCatalog ? "XFe24" : "XFe96"
            };
            using (var file = File.Create(Path.Combine(_consumables, "XFe24CarB.cartridge")))
                    new XmlSerializer(typeof(XfeCartridge)).Serialize(file, cartridge);
            var plate = new XfePlate
            {
                Version = 1, Type = "J", Name = "XFe24 Cell Culture Plate", Rows = 4, Columns = 6, Volume = 100, KVolume = 100,
                ChamberVolume = 7, TauAC = 746, TauAW = 296, TauC = 246, TauP = 60, TauW = 296, InstrumentsCompatibility = "XFe24",
                ALams = "0.8 0.2", CalFactor = 1, DeltaT = 1, StartTicks = 0, StopTicks = 2,
                Residues = Enumerable.Range(0, 4).Select(i => new Residue { arrIstr = "1 2", peeIstr = "1 2", rPwrIstr = "1 2" }).ToList()
            };
            using (var file = File.Create(Path.Combine(_consumables, "XFe24PlaJ.plate")))
                new XmlSerializer(typeof(XfePlate)).Serialize(file, plate);
        }

        public void Dispose()
        {
            Manager.KillMonitorTask();
            _container.Dispose();
            try { Directory.Delete(_consumables, true); } catch (IOException) { }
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
    /// The program's settings held in memory: a setting not given reads as its type's default (an
    /// empty text for a string); the instrument configuration data is kept and "saved" in place.
    /// </summary>
    internal sealed class Settings : IConfigurationService
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public XfeConfigurationData Data { get; } = new XfeConfigurationData();

        public Settings With(object setting, object value)
        {
            _values[setting.ToString()] = Convert.ToString(value, CultureInfo.InvariantCulture);
            return this;
        }

        public T Get<T>(ConfigurationSetting setting) => Get<T>(setting.ToString());

        public T Get<T>(string setting)
        {
            if (!_values.TryGetValue(setting, out string value)) value = typeof(T) == typeof(string) ? string.Empty : null;
            if (value == null) return default(T);
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public void Set(ConfigurationSetting settting, string settingValue, string description = "") => Set(settting.ToString(), settingValue);
        public void Set(string setting, string settingValue, string description = "") => _values[setting] = settingValue;
        public void Set(string setting, string settingValue, string description, bool setModified) => Set(setting, settingValue);
        public bool IsSettingModified(ConfigurationSetting setting) => false;
        public string GetDefault(ConfigurationSetting settting) => string.Empty;
        public string GetDefault(string settting) => string.Empty;
        public IXfeConfigurationData InstrumentConfigurationData => Data;
        public void SaveInstrumentConfigurationData() { }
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
