using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using CommonServiceLocator;
using Cyclone.Database;
using Cyclone.Services.Persistence;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Services.Persistence.Tests
{
    /// <summary>
    /// The image database as the program joins it: a MEF container over the database and service
    /// assemblies, the service locator over that container, and the database file set through the
    /// exported IConfigureDatabase (as the shell does), in a folder of its own under the temporary
    /// folder.
    /// </summary>
    internal sealed class CycloneProgram : IDisposable
    {
        private readonly CompositionContainer _container;
        private readonly string _folder;

        public CycloneProgram(bool withDatabase = true)
        {
            _container = new CompositionContainer(new AggregateCatalog(
                new AssemblyCatalog(typeof(CycloneDataService).Assembly),
                new AssemblyCatalog(typeof(CycloneContext).Assembly)));
            ServiceLocator.SetLocatorProvider(() => new ContainerLocator(_container));
            if (withDatabase)
            {
                _folder = Path.Combine(Path.GetTempPath(), "cyclone-tests", Guid.NewGuid().ToString("N"));
                _container.GetExportedValue<IConfigureDatabase>().PathToDatabaseFile = Path.Combine(_folder, "Cyclone.cyclonedb");
            }
        }

        public ICycloneDataService Data => _container.GetExportedValue<ICycloneDataService>();

        public void Dispose()
        {
            _container.Dispose();
            if (_folder != null && Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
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
