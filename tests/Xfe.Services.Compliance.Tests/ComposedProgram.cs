/*
 * Builds, for the compliance tests, the MEF wiring the program uses, and runs test bodies inside a
 * throwaway application domain whose configuration file carries chosen appSettings. RunInstalled
 * writes a temporary config file, creates a domain over it and runs the body there through
 * Reported. It then unloads the domain and deletes the file whether or not the body failed. Inside
 * the domain a ComposedProgram composes the catalogs with an event aggregator and a Configuration
 * that reads those appSettings. It then points the global service locator at the container, so
 * services resolving through ServiceLocator find the same parts. The locator and
 * ConfigurationManager are per domain, so settings do not carry from one RunInstalled call to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using Mirono.Services.Security;

namespace Xfe.Services.Compliance.Tests
{
    /// <summary>
    /// The parts as the program joins them: a MEF container over the compliance and security
    /// assemblies, with the event aggregator and the configuration, and the service locator over
    /// that container.
    /// </summary>
    internal sealed class ComposedProgram : IDisposable
    {
        private readonly CompositionContainer _container;

        public ComposedProgram()
        {
            // Only the compliance and security assemblies are cataloged; any other import must
            // come from the batch below, or composition fails.
            _container = new CompositionContainer(new AggregateCatalog(
                new AssemblyCatalog(typeof(XfeComplianceService).Assembly),
                new AssemblyCatalog(typeof(DefaultAuthenticator).Assembly)));
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(new EventAggregator());
            batch.AddExportedValue<IConfigurationService>(new Configuration());
            // Composing the batch adds the two hand-made exports before anything is pulled from
            // the container.
            _container.Compose(batch);
            // The locator provider is static for the whole application domain, so the last
            // ComposedProgram built in a domain is the one ServiceLocator serves.
            ServiceLocator.SetLocatorProvider(() => new ContainerLocator(_container));
        }

        /// <summary>
        /// Each read asks the container again rather than caching a reference here.
        /// </summary>
        public IXfeComplianceService Compliance => _container.GetExportedValue<IXfeComplianceService>();

        public void Dispose() => _container.Dispose();

        /// <summary>
        /// Runs body in an application domain of its own whose appSettings hold the given settings,
        /// as the program's configuration file would (the installation's, and UseCompliantSoftware).
        /// </summary>
        public static void RunInstalled(CrossAppDomainDelegate body, bool onDevice, bool useCompliantSoftware, string licenseDirectory = "")
        {
            // GetTempFileName creates the file as it names it, and the finally block below deletes
            // it.
            var configFile = Path.GetTempFileName();
            // Booleans interpolate as True or False, which Configuration.Get converts back to
            // bool. Escape stops a directory holding &, < or quotes from breaking the XML. The
            // default empty string writes an empty value.
            File.WriteAllText(configFile, "<configuration><appSettings>" +
                $"<add key=\"IsRunningOnDevice\" value=\"{onDevice}\" />" +
                $"<add key=\"{ConfigurationSetting.UseCompliantSoftware}\" value=\"{useCompliantSoftware}\" />" +
                $"<add key=\"LicenseDirectory\" value=\"{SecurityElement.Escape(licenseDirectory)}\" />" +
                "</appSettings></configuration>");
            // ApplicationBase is the current one, so the new domain loads the same assemblies.
            // ConfigurationFile makes ConfigurationManager in that domain read the temporary file.
            var domain = AppDomain.CreateDomain("installed", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
            try
            {
                // Reported is Serializable, so it is copied into the new domain together with the
                // body delegate, and Run executes there.
                domain.DoCallBack(new Reported(body).Run);
            }
            finally
            {
                // The domain is unloaded and the file deleted even when the body failed; unloading
                // comes first.
                AppDomain.Unload(domain);
                File.Delete(configFile);
            }
        }

        /// <summary>Runs a body in the other domain, bringing a failure back as its text (assertion exceptions do not cross domains).</summary>
        [Serializable]
        private sealed class Reported
        {
            private readonly CrossAppDomainDelegate _body;

            public Reported(CrossAppDomainDelegate body) => _body = body;

            public void Run()
            {
                // The new exception carries the full ToString, stack trace included, as plain text
                // that can cross back to the test runner.
                try { _body(); }
                catch (Exception ex) { throw new Exception(ex.ToString()); }
            }
        }

        /// <summary>The program's settings as far as the compliance service reads them.</summary>
        private sealed class Configuration : IConfigurationService
        {
            /// <summary>
            /// The setting's enum name is the appSettings key. A missing key gives null, which
            /// converts to null for a reference type but throws InvalidCastException for bool or
            /// any other value type.
            /// </summary>
            public T Get<T>(ConfigurationSetting setting) => (T)Convert.ChangeType(ConfigurationManager.AppSettings[setting.ToString()], typeof(T));
            /// <summary>
            /// Every member other than the typed Get throws NotSupportedException, so a service
            /// that reaches for anything else fails the test at once.
            /// </summary>
            public T Get<T>(string setting) => throw new NotSupportedException(setting);
            public void Set(ConfigurationSetting settting, string settingValue, string description = "") => throw new NotSupportedException();
            public void Set(string setting, string settingValue, string description = "") => throw new NotSupportedException();
            public void Set(string setting, string settingValue, string description, bool setModified) => throw new NotSupportedException();
            public bool IsSettingModified(ConfigurationSetting setting) => throw new NotSupportedException();
            public string GetDefault(ConfigurationSetting settting) => throw new NotSupportedException();
            public string GetDefault(string settting) => throw new NotSupportedException();
            public IXfeConfigurationData InstrumentConfigurationData => throw new NotSupportedException();
            public void SaveInstrumentConfigurationData() => throw new NotSupportedException();
            public void ReloadInstrumentConfigurationData() => throw new NotSupportedException();
            public void Reload() => throw new NotSupportedException();
        }

        private sealed class ContainerLocator : ServiceLocatorImplBase
        {
            private readonly CompositionContainer _container;

            public ContainerLocator(CompositionContainer container) => _container = container;

            /// <summary>
            /// The key is the MEF contract name; Single throws when there is no matching export or
            /// more than one.
            /// </summary>
            protected override object DoGetInstance(Type serviceType, string key) =>
                _container.GetExports(serviceType, null, key).Single().Value;

            /// <summary>
            /// A null contract name takes every export of the type, which may be none.
            /// </summary>
            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) =>
                _container.GetExports(serviceType, null, null).Select(e => e.Value);
        }
    }
}
