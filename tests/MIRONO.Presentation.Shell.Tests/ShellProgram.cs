using System;
using System.Reflection;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using CommonServiceLocator;
using ElvaVex;
using EvroZo;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using Moq;
using Xfe.Services.Compliance;
using Xfe.Services.File;
using XfeConfigurationService;

namespace MIRONO.Presentation.Shell.Tests
{
    /// <summary>
    /// The shell's view models as the program composes them: one MEF container over the real
    /// configuration, compliance, security and file services, the instrument locator with the given
    /// instrument type, the region manager and the given shell parts, the event aggregator, and the
    /// program's service locator over it. The instrument and the services these jobs do not reach
    /// are mocks. Made inside ComposedProgram.RunInstalled, whose appSettings place the folders.
    /// </summary>
    internal sealed class ShellProgram : IDisposable
    {
        private readonly CompositionContainer _container;

        public ShellProgram(params Type[] shellParts)
            : this(null, shellParts)
        {
        }

        /// <summary>With the parts of an instrument type's assembly (its type and configuration part).</summary>
        public ShellProgram(Assembly instrument, params Type[] shellParts)
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            var catalog = new AggregateCatalog(
                new AssemblyCatalog(typeof(ConfigurationService).Assembly),
                new AssemblyCatalog(typeof(XfeComplianceService).Assembly),
                new AssemblyCatalog(typeof(UserManager).Assembly),
                new AssemblyCatalog(typeof(Xfe.Services.File.XfeFileManager).Assembly),
                new TypeCatalog(typeof(AppAndInstrumentLocator), typeof(RuntimeCalculator), typeof(RegionManager)),
                new TypeCatalog(shellParts));
            if (instrument != null) catalog.Catalogs.Add(new AssemblyCatalog(instrument));
            _container = new CompositionContainer(catalog);
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(Events);
            batch.AddExportedValue(Mock.Of<IDialogService>());
            batch.AddExportedValue(Mock.Of<IXFEServiceProxy>());
            batch.AddExportedValue(Mock.Of<IXfeAutomationService>());
            batch.AddExportedValue(Mock.Of<ICatalogDataService>());
            batch.AddExportedValue(Mock.Of<ICycloneDataService>());
            batch.AddExportedValue(Mock.Of<IConfigureDatabase>());
            batch.AddExportedValue(Mock.Of<IXfePlateService>());
            batch.AddExportedValue(Mock.Of<IXfeCartridgeService>());
            batch.AddExportedValue(Mock.Of<ITestServiceProvider>());
            batch.AddExportedValue(Mock.Of<IXfeMetricsLogService>());
            batch.AddExportedValue(Mock.Of<IXfeUpdateService>());
            _container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new MefServiceLocatorAdapter(_container));
            // As at the program's start, the configuration comes first.
            Get<IConfigurationService>();
        }

        public EventAggregator Events { get; } = new EventAggregator();

        public T Get<T>() => _container.GetExportedValue<T>();

        public void Dispose() => _container.Dispose();
    }
}
