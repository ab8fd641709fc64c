/*
 * Builds the host the instrument tests run in. One MEF container covers the locator and run-time
 * calculator types and every assembly holding one of the listed instrument types, seeded with the
 * Settings object, a mock dialog service and mocks of the other imports. After composing those
 * values, the constructor points the static CommonServiceLocator at the container, lets every
 * configuration part load its defaults into Settings.Defaults, and copies each default into
 * Settings.Values. Tests then overwrite Values before creating assays, and dispose the program to
 * dispose the container. Settings answers the configuration interface from two plain dictionaries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using CommonServiceLocator;
using ElvaVex;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Options;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using Moq;

namespace Instruments.Tests
{
    /// <summary>
    /// The instrument parts as the program joins them: one MEF container over the eight instrument
    /// assemblies, the instrument locator and the run-time calculator, with a configuration that
    /// holds every default the configuration parts load; the services the option pages' base
    /// imports but these jobs do not use are mocks. The service locator resolves from the container.
    /// </summary>
    internal sealed class InstrumentProgram : IDisposable
    {
        private readonly CompositionContainer _container;

        public InstrumentProgram()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            // DataFolder is a static field, so it exists before this constructor first runs;
            // Directory.CreateDirectory also succeeds when the folder is already there.
            Environment.SetEnvironmentVariable("INSTRUMENTS_TESTS_DATA", DataFolder);
            var catalog = new AggregateCatalog(new TypeCatalog(typeof(AppAndInstrumentLocator), typeof(RuntimeCalculator)));
            foreach (var part in new[]
            {
                typeof(Xfe.Instruments.Xfe24.Xfe24), typeof(Xfe.Instruments.Xfe24P.Xfe24P), typeof(Xfe.Instruments.Xfe24Ph.Xfe24Ph),
                typeof(Xfe.Instruments.Xfe96.Xfe96), typeof(Xfe.Instruments.Xfe96h.XfeInstrumentConfiguration), typeof(Xfe.Instruments.RalriVik.RalriVik),
                typeof(Xfe.Instruments.XFp.XFe8InstrumentConfiguration), typeof(Xfe.Instruments.XFph.Xfph),
            })
            {
                // Each listed type only picks an assembly: every part exported from that assembly
                // joins the catalog.
                catalog.Catalogs.Add(new AssemblyCatalog(part.Assembly));
            }

            _container = new CompositionContainer(catalog);
            // Values in the batch satisfy the imports of parts the container creates afterwards,
            // which is why the batch is composed before anything is resolved.
            var batch = new CompositionBatch();
            // The type argument makes Settings the export for the IConfigurationService contract
            // rather than for its own class.
            batch.AddExportedValue<IConfigurationService>(Settings);
            batch.AddExportedValue(Dialogs.Object);
            batch.AddExportedValue(Mock.Of<IRegionManager>());
            batch.AddExportedValue(Mock.Of<IUserManager>());
            batch.AddExportedValue(Mock.Of<ISecurityService>());
            batch.AddExportedValue(Mock.Of<ICatalogDataService>());
            batch.AddExportedValue(Mock.Of<ICycloneDataService>());
            batch.AddExportedValue(Mock.Of<IConfigureDatabase>());
            batch.AddExportedValue(Mock.Of<IXfeAutomationService>());
            batch.AddExportedValue(Mock.Of<IXfeComplianceService>());
            _container.Compose(batch);
            // The provider is static, so each new program replaces the locator of the one before;
            // it is set after composing so that lookups see the batch values.
            ServiceLocator.SetLocatorProvider(() => new ContainerLocator(_container));

            // As the configuration service does: every part adds its defaults to one dictionary,
            // and each default becomes the stored value.
            foreach (var part in _container.GetExportedValues<IConfigurationServicePart>())
            {
                // GetExportedValues creates every configuration part, and all of them write into
                // the same Defaults dictionary.
                part.LoadDefaults(Settings.Defaults);
            }
            foreach (var setting in Settings.Defaults)
            {
                // Runs after every part has loaded, so Values holds each default as stored text.
                Settings.Values[setting.Key] = setting.Value.DefaultValue;
            }
        }

        private static readonly string DataFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Instruments.Tests")).FullName;

        public Settings Settings { get; } = new Settings();

        public Mock<IDialogService> Dialogs { get; } = new Mock<IDialogService>();

        public IAppAndInstrumentLocator Locator => _container.GetExportedValue<IAppAndInstrumentLocator>();

        public IEnumerable<T> All<T>() => _container.GetExportedValues<T>();

        /// <summary>
        /// Lazy exports with their order metadata; a part is created only when its Value is read.
        /// </summary>
        public IEnumerable<Lazy<T, IExportOrderMap>> Parts<T>() => _container.GetExports<T, IExportOrderMap>();

        /// <summary>
        /// The instrument option page of the given type, created as the preferences module creates it.
        /// </summary>
        public T OptionsPage<T>() => Parts<IInstrumentOptionsPart>().Select(p => p.Value).OfType<T>().Single();

        /// <summary>
        /// The protocol defaults an instrument type reads, stored under its suffix (the test's data).
        /// </summary>
        public void StoreProtocolDefaults(string suffix, int cycles, int mixSeconds, int waitSeconds, int measureSeconds)
        {
            // Keys are the setting's string form plus the suffix, and numbers are written in
            // invariant culture, the culture Settings.Get parses them with.
            Settings.Values[ConfigurationSetting.CycleCount + suffix] = cycles.ToString(CultureInfo.InvariantCulture);
            Settings.Values[ConfigurationSetting.MixTime + suffix] = mixSeconds.ToString(CultureInfo.InvariantCulture);
            Settings.Values[ConfigurationSetting.WaitTime + suffix] = waitSeconds.ToString(CultureInfo.InvariantCulture);
            Settings.Values[ConfigurationSetting.MeasureTime + suffix] = measureSeconds.ToString(CultureInfo.InvariantCulture);
        }

        public void Dispose() => _container.Dispose();

        private sealed class ContainerLocator : ServiceLocatorImplBase
        {
            private readonly CompositionContainer _container;

            public ContainerLocator(CompositionContainer container) => _container = container;

            /// <summary>
            /// An explicit key is used as the contract name, otherwise the type's contract name;
            /// FirstOrDefault yields null when nothing is exported.
            /// </summary>
            protected override object DoGetInstance(Type serviceType, string key) =>
                _container.GetExportedValues<object>(key ?? AttributedModelServices.GetContractName(serviceType)).FirstOrDefault();

            /// <summary>
            /// Keys play no part when all instances are asked for.
            /// </summary>
            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) =>
                _container.GetExportedValues<object>(AttributedModelServices.GetContractName(serviceType));
        }
    }

    /// <summary>
    /// The configuration as the configuration service keeps it: stored values and the parts'
    /// defaults, by key.
    /// </summary>
    internal sealed class Settings : IConfigurationService
    {
        public Dictionary<string, ConfigDefault> Defaults { get; } = new Dictionary<string, ConfigDefault>();

        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        public T Get<T>(ConfigurationSetting setting) => Get<T>(setting.ToString());

        /// <summary>
        /// A missing key gives default(T), that is 0, false or null. Strings come back unchanged,
        /// and anything else goes through Convert.ChangeType in invariant culture. So "745.5"
        /// becomes the double 745.5, and non-numeric text read as int throws FormatException.
        /// </summary>
        public T Get<T>(string setting)
        {
            string value;
            if (!Values.TryGetValue(setting, out value))
            {
                return default(T);
            }
            return typeof(T) == typeof(string) ? (T)(object)value : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Descriptions are dropped and every write is stored at once.
        /// </summary>
        public void Set(ConfigurationSetting settting, string settingValue, string description = "") => Values[settting.ToString()] = settingValue;

        public void Set(string setting, string settingValue, string description = "") => Values[setting] = settingValue;

        public void Set(string setting, string settingValue, string description, bool setModified) => Values[setting] = settingValue;

        /// <summary>
        /// No setting is ever reported as modified.
        /// </summary>
        public bool IsSettingModified(ConfigurationSetting setting) => false;

        public string GetDefault(ConfigurationSetting settting) => GetDefault(settting.ToString());

        /// <summary>
        /// An unknown key gives an empty string rather than throwing.
        /// </summary>
        public string GetDefault(string settting) => Defaults.ContainsKey(settting) ? Defaults[settting].DefaultValue : "";

        public IXfeConfigurationData InstrumentConfigurationData => null;

        public void SaveInstrumentConfigurationData()
        {
        }

        public void ReloadInstrumentConfigurationData()
        {
        }

        public void Reload()
        {
        }
    }
}
