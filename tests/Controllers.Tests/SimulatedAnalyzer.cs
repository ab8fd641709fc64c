using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using CommonServiceLocator;
using Controller.XFe_96Sim;
using ControllerBase.Services;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Consumables;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Instruments.Xfe96;

namespace Controllers.Tests
{
    /// <summary>
    /// The analyzer as the program joins it in simulation: a MEF container over the XFe96 simulator,
    /// the XFe96 instrument type and the locator that finds them, and the controller manager over
    /// that locator, with the settings given here. The services the jobs under test do not use
    /// answer with nothing.
    /// </summary>
    internal sealed class SimulatedAnalyzer : IDisposable
    {
        public readonly EventAggregator Events = new EventAggregator();
        public readonly Settings Configuration = new Settings();
        public readonly List<ClientAttentionRequestedEventArgs> Requests = new List<ClientAttentionRequestedEventArgs>();
        private readonly CompositionContainer _container;

        public SimulatedAnalyzer(bool withInstrumentTypes = true)
        {
            var catalog = withInstrumentTypes
                ? new TypeCatalog(typeof(ControllerXFe_96Sim), typeof(Xfe96), typeof(AppAndInstrumentLocator))
                : new TypeCatalog(typeof(ControllerXFe_96Sim), typeof(AppAndInstrumentLocator));
            _container = new CompositionContainer(catalog);
            var batch = new CompositionBatch();
            batch.AddExportedValue<IConfigurationService>(Configuration);
            batch.AddExportedValue<IEventAggregator>(Events);
            batch.AddExportedValue(Nothing<IRunTimeCalculator>());
            _container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new Locator(this));

            Configuration.Data.InstrumentManifest.serialNumber = "00410000";
            foreach (var setting in new Dictionary<string, object>
            {
                { "TrayTargetTemperature", 37.0 }, { "HeaterOn", true },
                { "TrayTargetTemperatureDriftOn", true }, { "TrayTargetTemperatureDrift", 1.0 },
                { "DarkTarget96", 1000 }, { "O2Target96", 20000 }, { "PHTarget96", 20000 }, { "ValidityPercentage96", 10.0 },
                { "MaximumLED96", 4000 }, { "FinalValidityPercentage96", 20.0 }, { "NumCalibrationPoints96", 2 },
                { "AutozeroMin96", 0 }, { "AutozeroMax96", 4095 }, { "AutozeroDefault96", 2000 },
            })
                Configuration.Set(setting.Key, Convert.ToString(setting.Value, CultureInfo.InvariantCulture));

            Events.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(e => { lock (Requests) Requests.Add(e); }, true);

            Manager = new XfeNewControllerManager(Events, Nothing<IRunTimeCalculator>(), Nothing<IXfeFileManager>(),
                Nothing<IAuditLogFileManager>(), Nothing<ICalibrationDataFileManager>(),
                // The sensor cartridge of the simulator's barcode is known, fits the XFe96 and has 96 probes.
                Answering<IXfeCartridgeService>(("IsCartridgeTypeAvailable", true), ("IsCartridgeCompatibleWithInstrument", true), ("NumProbesFromCartridgeType", 96)),
                // The simulator's plate (type V) is known, holds 200 µl per well and has its O2 and pH correction data.
                Answering<IXfePlateService>(("IsPlateTypeAvailable", true), ("HasLeapParameters", true), ("VolumeFromPlateType", 200.0),
                    ("AKOSPlateInfoFromPlateType", new O2PlateCorrectionData(0, 0, 0, 0, 0, 0, 0, 7.5)), ("LEAPPlateInfoFromPlateType", new O2LEAPPlateCorrectionData()),
                    ("pHPlateInfoFromPlateType", new pHPlateCorrectionData(1.0, 0, 0))), Configuration, Nothing<ICartridgeBarcodeCacheProvider>(),
                Nothing<IPlateBarcodeCacheProvider>(), _container.GetExportedValue<IAppAndInstrumentLocator>(),
                Nothing<ITestServiceProvider>(), Nothing<IXfeMetricsLogService>(), Nothing<IKitBarcodeCacheProvider>());
        }

        public XfeNewControllerManager Manager { get; }

        public IInstrumentController Controller => Manager.GetController();

        /// <summary>
        /// Connects and completes the connection, as the program's service proxy does at its start.
        /// </summary>
        public SimulatedAnalyzer Connected()
        {
            Manager.Connect();
            return this;
        }

        /// <summary>
        /// Answers every request for the user's attention as the user would, with OK.
        /// </summary>
        public void AnswerRequests()
        {
            Events.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(e => Controller.ContinueAction(false), ThreadOption.BackgroundThread, true);
        }

        /// <summary>
        /// Waits, at most a minute, until the protocol that was started has run.
        /// </summary>
        public void WaitForTheProtocol()
        {
            DateTime start = DateTime.Now;
            while (!Controller.RunningProtocol && DateTime.Now - start < TimeSpan.FromSeconds(10))
                Thread.Sleep(50);
            while (Controller.RunningProtocol && DateTime.Now - start < TimeSpan.FromMinutes(1))
                Thread.Sleep(50);
        }

        public bool WasRequested(ClientAttentionRequest request)
        {
            lock (Requests) return Requests.Any(r => r.ClientAttentionRequest == request);
        }

        public void Dispose()
        {
            Manager.KillMonitorTask();
            _container.Dispose();
        }

        /// <summary>
        /// A service the jobs under test do not use: every call returns the default of its type.
        /// </summary>
        public static T Nothing<T>() => Answering<T>();

        /// <summary>
        /// A service that gives the answers named here (by member) and the default of its type to
        /// any other call.
        /// </summary>
        public static T Answering<T>(params (string Member, object Value)[] answers) =>
            (T)new NothingProxy(typeof(T), answers.ToDictionary(a => a.Member, a => a.Value)).GetTransparentProxy();

        private sealed class NothingProxy : RealProxy
        {
            private readonly Dictionary<string, object> _answers;

            public NothingProxy(Type type, Dictionary<string, object> answers = null) : base(type)
            {
                _answers = answers ?? new Dictionary<string, object>();
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                Type returnType = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
                object value;
                if (!_answers.TryGetValue(call.MethodName, out value))
                    value = returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }

        private sealed class Locator : ServiceLocatorImplBase
        {
            private readonly SimulatedAnalyzer _analyzer;

            public Locator(SimulatedAnalyzer analyzer) => _analyzer = analyzer;

            protected override object DoGetInstance(Type serviceType, string key)
            {
                var export = _analyzer._container.GetExports(serviceType, null, key).FirstOrDefault();
                return export != null ? export.Value : new NothingProxy(serviceType).GetTransparentProxy();
            }

            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) =>
                _analyzer._container.GetExports(serviceType, null, null).Select(e => e.Value);
        }

        /// <summary>
        /// The program's settings and instrument configuration, held in memory.
        /// </summary>
        internal sealed class Settings : IConfigurationService
        {
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
            public readonly XfeConfigurationData Data = new XfeConfigurationData();

            public T Get<T>(ConfigurationSetting setting) => Get<T>(setting.ToString());

            public T Get<T>(string setting)
            {
                lock (_values)
                {
                    string value;
                    if (!_values.TryGetValue(setting, out value))
                        return default(T);
                    return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
            }

            public void Set(ConfigurationSetting settting, string settingValue, string description = "") => Set(settting.ToString(), settingValue);

            public void Set(string setting, string settingValue, string description = "")
            {
                lock (_values) _values[setting] = settingValue;
            }

            public void Set(string setting, string settingValue, string description, bool setModified) => Set(setting, settingValue);

            public bool IsSettingModified(ConfigurationSetting setting) => false;

            public string GetDefault(ConfigurationSetting settting) => string.Empty;

            public string GetDefault(string settting) => string.Empty;

            public IXfeConfigurationData InstrumentConfigurationData => Data;

            public void SaveInstrumentConfigurationData() { }

            public void ReloadInstrumentConfigurationData() { }

            public void Reload() { }
        }
    }
}
