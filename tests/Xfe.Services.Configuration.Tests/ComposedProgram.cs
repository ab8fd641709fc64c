using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Services.Compliance;
using Xfe.Services.File;
using XfeConfigurationService;

namespace Xfe.Services.Configuration.Tests
{
    /// <summary>
    /// The parts as the program joins them: a MEF container over the configuration and compliance
    /// assemblies and the file-system storage provider, with the event aggregator, and the service
    /// locator over that container, and any further assemblies of parts given. The instrument's
    /// service proxy is absent (no instrument here).
    /// </summary>
    internal sealed class ComposedProgram : IDisposable
    {
        private readonly CompositionContainer _container;

        public ComposedProgram(params Assembly[] parts)
        {
            var catalog = new AggregateCatalog(
                new AssemblyCatalog(typeof(ConfigurationService).Assembly),
                new AssemblyCatalog(typeof(XfeComplianceService).Assembly),
                new TypeCatalog(typeof(FileSystemStorageProvider)));
            foreach (var assembly in parts) catalog.Catalogs.Add(new AssemblyCatalog(assembly));
            _container = new CompositionContainer(catalog);
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(new EventAggregator());
            batch.AddExportedValue((IXFEServiceProxy)new NoInstrument().GetTransparentProxy());
            _container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new ContainerLocator(_container));
            // The configuration comes first: its start hands the instrument configuration to the
            // compliance service, which must by then hold the configuration it imports.
            Get<IConfigurationService>();
        }

        public T Get<T>() => _container.GetExportedValue<T>();

        public void Dispose() => _container.Dispose();

        /// <summary>
        /// Runs body in an application domain of its own whose appSettings put the program's folders
        /// under a new temporary folder (as the program's configuration file would), off the instrument.
        /// </summary>
        public static void RunInstalled(CrossAppDomainDelegate body)
        {
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var application = Path.Combine(root, "XFe", "Application");
            var configFile = Path.Combine(root, "program.config");
            System.IO.File.WriteAllText(configFile, "<configuration><appSettings>" +
                "<add key=\"IsRunningOnDevice\" value=\"False\" />" +
                $"<add key=\"ApplicationDataFolder\" value=\"{application}\" />" +
                $"<add key=\"DataDirectory\" value=\"{application}/Data/\" />" +
                "</appSettings></configuration>");
            var domain = AppDomain.CreateDomain("installed", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
            var directory = Environment.CurrentDirectory;
            try
            {
                // Fixed Windows paths the defaults name land below the temporary folder.
                Environment.CurrentDirectory = root;
                domain.DoCallBack(new Reported(body).Run);
            }
            finally
            {
                Environment.CurrentDirectory = directory;
                AppDomain.Unload(domain);
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        /// <summary>Runs a body in the other domain, bringing a failure back as its text.</summary>
        [Serializable]
        private sealed class Reported
        {
            private readonly CrossAppDomainDelegate _body;

            public Reported(CrossAppDomainDelegate body) => _body = body;

            public void Run()
            {
                try { _body(); }
                catch (Exception ex) { throw new Exception(ex.ToString()); }
            }
        }

        /// <summary>The instrument's service proxy when no instrument is there: every call fails.</summary>
        private sealed class NoInstrument : RealProxy
        {
            public NoInstrument() : base(typeof(IXFEServiceProxy)) { }

            public override IMessage Invoke(IMessage msg) =>
                new ReturnMessage(new NotSupportedException("No instrument."), (IMethodCallMessage)msg);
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
}
