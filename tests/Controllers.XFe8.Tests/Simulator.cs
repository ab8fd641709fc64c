using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.Linq;
using CommonServiceLocator;
using ControllerBase.Services;
using Controller.XFe_8Sim;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using XfeInstrumentBase;

namespace Controllers.XFe8.Tests
{
    /// <summary>
    /// The XFe8 simulator as the program joins it: the controllers exported by the XFe8 and simulator
    /// assemblies and the instrument are composed by MEF into the AppAndInstrumentLocator, and the controller manager
    /// picks the simulator of the configured controller (App.config) and connects it. The services
    /// around the instrument are in memory.
    /// </summary>
    internal sealed class Simulator : IDisposable
    {
        private readonly CompositionContainer _container;

        public Simulator(Action<Settings> configure = null, string serial = "00440001", bool withInstrument = true)
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            // The XFp's calibration settings (suffix PE), with the dark target at the simulated
            // board's dark reading.
            Settings = new Settings()
                .With("DarkTargetPE", 1000).With("AutozeroMinPE", 0).With("AutozeroMaxPE", 65535).With("AutozeroDefaultPE", 22700)
                .With("O2TargetPE", 12000).With("PHTargetPE", 18000).With("MaximumLEDPE", 4000).With("NumCalibrationPointsPE", 1)
                .With("ValidityPercentagePE", 10).With("FinalValidityPercentagePE", 10);
            configure?.Invoke(Settings);
            Events = new EventAggregator();
            Dialogs = new Mock<IDialogService>();
            // The consumables: the simulated barcodes are of type F, plates and cartridges of eight wells.
            Plates = new Mock<IXfePlateService> { DefaultValue = DefaultValue.Mock };
            Plates.Setup(p => p.IsPlateTypeAvailable(It.IsAny<string>())).Returns(true);
            Plates.Setup(p => p.NumberOfWellFromPlateType("F")).Returns(8);
            Plates.Setup(p => p.PlateName("F")).Returns("XFp Cell Culture Miniplate");
            Plates.Setup(p => p.IsPlateCompatibleWithInstrument("F", It.IsAny<IInstrumentType>())).Returns(true);
            Cartridges = new Mock<IXfeCartridgeService>();
            Cartridges.Setup(c => c.IsCartridgeTypeAvailable(It.IsAny<string>())).Returns(true);
            Cartridges.Setup(c => c.IsCartridgeCompatibleWithInstrument(It.IsAny<string>(), It.IsAny<IInstrumentType>())).Returns(true);
            Cartridges.Setup(c => c.NumProbesFromCartridgeType("F")).Returns(8);

            _container = new CompositionContainer(new AggregateCatalog(
                new AssemblyCatalog(typeof(Controller.XFe_8.ControllerXFe_8).Assembly),
                new AssemblyCatalog(typeof(ControllerXFe_8Sim).Assembly),
                withInstrument ? new TypeCatalog(typeof(AppAndInstrumentLocator), typeof(TestXFp)) : new TypeCatalog(typeof(AppAndInstrumentLocator))));
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(Events);
            batch.AddExportedValue<IConfigurationService>(Settings);
            batch.AddExportedValue<IRunTimeCalculator>(new Mock<IRunTimeCalculator>().Object);
            _container.Compose(batch);
            Locator = _container.GetExportedValue<IAppAndInstrumentLocator>();

            var services = new Dictionary<Type, object>
            {
                { typeof(IConfigurationService), Settings },
                { typeof(IEventAggregator), Events },
                { typeof(IDialogService), Dialogs.Object },
                { typeof(ITestServiceProvider), new Mock<ITestServiceProvider>().Object },
            };
            ServiceLocator.SetLocatorProvider(() => new Services(services));
            Settings.Instrument.InstrumentManifest.serialNumber = serial;

            Manager = new XfeNewControllerManager(Events, null, new Mock<IXfeFileManager>().Object,
                new Mock<IAuditLogFileManager>().Object, new Mock<ICalibrationDataFileManager>().Object,
                Cartridges.Object, Plates.Object, Settings,
                new Mock<ICartridgeBarcodeCacheProvider>().Object, new Mock<IPlateBarcodeCacheProvider>().Object,
                Locator, new Mock<ITestServiceProvider>().Object, new Mock<IXfeMetricsLogService>().Object,
                new Mock<IKitBarcodeCacheProvider>().Object);
        }

        public Settings Settings { get; }
        public EventAggregator Events { get; }
        public Mock<IDialogService> Dialogs { get; }
        public Mock<IXfePlateService> Plates { get; }
        public Mock<IXfeCartridgeService> Cartridges { get; }

        /// <summary>The requests the controller put to the operator, in order.</summary>
        public List<ClientAttentionRequestedEventArgs> Requests { get; } = new List<ClientAttentionRequestedEventArgs>();

        /// <summary>The error numbers of the actions that ended with an error, in order.</summary>
        public List<string> ActionErrors { get; } = new List<string>();

        /// <summary>What the operator answers: true goes on (OK), false cancels.</summary>
        public Func<ClientAttentionRequestedEventArgs, bool> Operator { get; set; } = request => true;
        public IAppAndInstrumentLocator Locator { get; }
        public XfeNewControllerManager Manager { get; }
        public IInstrumentController Controller => Manager.GetController();

        /// <summary>
        /// Connects as the service proxy does at start, with a new XFp assay open and an operator who
        /// answers every request.
        /// </summary>
        public Simulator Connect()
        {
            Manager.Connect();
            Manager.KillMonitorTask();
            Controller.CurrentAssay = AssayHelper.CreateNewAssay(Manager.CurrentInstrument, true);
            Events.GetEvent<ClientAttentionRequestedEvent_BG>().Subscribe(Answer, true);
            Events.GetEvent<SystemStatusChangeEvent>().Subscribe(change =>
            {
                if (change.Status == SystemStatusChangeEventType.StatusErrorMessage)
                    lock (Requests)
                        ActionErrors.Add(change.Message);
            }, true);
            return this;
        }

        private void Answer(ClientAttentionRequestedEventArgs request)
        {
            lock (Requests)
                Requests.Add(request);
            if (Operator(request))
                Manager.ContinueAssay(0);
            else
                // A cancel comes later, from the operator's screen, while the controller waits.
                System.Threading.Tasks.Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(300);
                    Manager.StopAssay();
                });
        }

        /// <summary>Whether the controller has put one of these requests to the operator.</summary>
        public bool Asked(params ClientAttentionRequest[] kinds)
        {
            lock (Requests)
                return Requests.Any(r => kinds.Contains(r.ClientAttentionRequest));
        }

        /// <summary>Waits until the condition holds (an action runs on the controller's own thread).</summary>
        public static bool Until(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                System.Threading.Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            Manager.KillMonitorTask();
            _container.Dispose();
        }

        private sealed class Services : ServiceLocatorImplBase
        {
            private readonly Dictionary<Type, object> _services;

            public Services(Dictionary<Type, object> services) => _services = services;

            protected override object DoGetInstance(Type serviceType, string key) =>
                _services.TryGetValue(serviceType, out object service) ? service : null;

            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) =>
                _services.Values.Where(serviceType.IsInstanceOfType);
        }
    }

    /// <summary>
    /// Settings held in memory, stored as the configuration service stores them (text under the
    /// setting's name), with the instrument configuration data.
    /// </summary>
    internal sealed class Settings : IConfigurationService
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly XfeConfigurationData _data = new XfeConfigurationData();

        public Settings With(object setting, object value)
        {
            _values[setting.ToString()] = Convert.ToString(value, CultureInfo.InvariantCulture);
            return this;
        }

        public T Get<T>(ConfigurationSetting setting) => Get<T>(setting.ToString());

        public T Get<T>(string setting)
        {
            if (!_values.TryGetValue(setting, out string text))
                return typeof(T) == typeof(string) ? (T)(object)string.Empty : default(T);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        public void Set(ConfigurationSetting settting, string settingValue, string description = "") => Set(settting.ToString(), settingValue, description);
        public void Set(string setting, string settingValue, string description = "") => _values[setting] = settingValue;
        public void Set(string setting, string settingValue, string description, bool setModified) => _values[setting] = settingValue;
        public bool IsSettingModified(ConfigurationSetting setting) => false;
        public string GetDefault(ConfigurationSetting settting) => string.Empty;
        public string GetDefault(string settting) => string.Empty;
        public XfeConfigurationData Instrument => _data;
        public IXfeConfigurationData InstrumentConfigurationData => _data;
        public void SaveInstrumentConfigurationData() { }
        public void ReloadInstrumentConfigurationData() { }
        public void Reload() { }
    }

    /// <summary>
    /// The XFp instrument type the controller manager asks for (device X8): eight wells in one
    /// column, O2 and pH on one EO board.
    /// </summary>
    [Export(typeof(IInstrumentType))]
    internal sealed class TestXFp : InstrumentBase, IInstrumentType
    {
        public override string DeviceSuffix => "PE";
        public InstrumentTypeID Device => InstrumentTypeID.X8;
        public string Name => "XFp";
        public IXfeAnalyteConfiguration Analytes { get; } = new XfeAnalyteConfiguration("8-2", 2, 1, new List<string> { "O2", "pH" }, new List<int> { 1, 2 });
        public string Description => Name;
        public string Tooltip => Name;
        public int NumEOBoards => 1;
        public int RowCount => 8;
        public int ColumnCount => 1;
        public int NumberOfWells => 8;
        public string DeviceIcon => string.Empty;
        public Guid Id => AppAndInstrumentLocator.XfpGuid;
        public IXfeAssay CreateAssay() => throw new NotSupportedException();
        public IXfeAssay GetTestAssay(string operatorName, string notes) => throw new NotSupportedException();
        public IXfeAssay GetQCAssay(string operatorName, string notes) => throw new NotSupportedException();
        public IXfeAssayFileInfo GetTemplate() => throw new NotSupportedException();
        public bool CompleteAssayRun(IXfeAssay assay, out string message) { message = null; return true; }
        public bool RunProtocolCommand(IXfeAssay assay, IInstrumentCommandBase cmd, out bool recalculate) { recalculate = false; return true; }
        public bool ValidateData(IXfeAssay assay, out string errorMessage) { errorMessage = null; return true; }
        public void VerifyAssay(IXfeAssay assay, List<string> errors, List<string> warnings) { }
    }
}
