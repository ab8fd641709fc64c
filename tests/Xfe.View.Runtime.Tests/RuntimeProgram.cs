using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Runtime.CompilerServices;
using System.Threading;
using CommonServiceLocator;
using ElvaVex;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using Moq;
using Xfe.Services.Calculation.Tests;
using Xfe.View.Runtime.ViewModel;
using static Xfe.View.AnalyzeBase.Tests.AnalysisProgram;

namespace Xfe.View.Runtime.Tests
{
    /// <summary>
    /// The program as the run monitor meets it: a MEF container with the monitor, the run-time
    /// calculators and the services it imports (the event aggregator for real, the instrument and
    /// the others as mocks), set as the service locator, and the application's UI thread.
    /// </summary>
    internal sealed class RuntimeProgram
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RuntimeProgram Start()
        {
            return new RuntimeProgram();
        }

        private RuntimeProgram()
        {
            Security.Setup(s => s.CanDo(It.IsAny<Permission>())).Returns(true);
            var version = new Mock<IXFeVersionInfo>();
            version.Setup(v => v.MainBoard).Returns("1.0");
            version.Setup(v => v.EOBoards).Returns(new List<string> { "2.0" });
            Instrument.Setup(i => i.XFEVersionInfo).Returns(version.Object);

            var catalog = new AggregateCatalog(new AssemblyCatalog(typeof(AssayCalculationService).Assembly),
                new TypeCatalog(typeof(AssayMonitorViewModel), typeof(ModifyNumCycleViewModel)));
            Container = new CompositionContainer(catalog);
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(Events);
            batch.AddExportedValue<IRegionManager>(new RegionManager());
            batch.AddExportedValue<IConfigurationService>(new NoConfiguration());
            batch.AddExportedValue(Security.Object);
            batch.AddExportedValue(Instrument.Object);
            var instrumentType = new Mock<IInstrumentType>();
            instrumentType.Setup(t => t.MinMeasureTime).Returns(TimeSpan.FromMinutes(1));
            instrumentType.Setup(t => t.MinMixTime).Returns(TimeSpan.FromMinutes(1));
            var locator = new Mock<IAppAndInstrumentLocator>();
            locator.Setup(l => l.GetInstrument(It.IsAny<Guid>())).Returns(instrumentType.Object);
            batch.AddExportedValue(locator.Object);
            batch.AddExportedValue(Mock.Of<IDataQCTestServiceProviderInterface>());
            batch.AddExportedValue(Mock.Of<IXfeFileManager>());
            batch.AddExportedValue(Mock.Of<IDialogService>());
            batch.AddExportedValue(Mock.Of<IUserManager>());
            batch.AddExportedValue(Mock.Of<ICatalogDataService>());
            batch.AddExportedValue(Mock.Of<IXfeAutomationService>());
            batch.AddExportedValue(Mock.Of<IXfeComplianceService>());
            batch.AddExportedValue(Mock.Of<ICycloneDataService>());
            batch.AddExportedValue(Mock.Of<IConfigureDatabase>());
            Container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new MefServiceLocatorAdapter(Container));
        }

        public CompositionContainer Container { get; }

        public EventAggregator Events { get; } = new EventAggregator();

        public Mock<ISecurityService> Security { get; } = new Mock<ISecurityService>();

        public Mock<IXFEServiceProxy> Instrument { get; } = new Mock<IXFEServiceProxy>();

        /// <summary>
        /// The test assay (a background well and a two-well sample group, two rates of raw ticks)
        /// with the protocol that measured it: a baseline measurement, then an injection from port A
        /// with a measurement after it.
        /// </summary>
        public static XfeAssay NewAssay()
        {
            XfeAssay assay = TestAssay.Make();
            assay.Name = "Run";
            assay.FileName = "Run.asyr";
            AssayHelper.AddMeasurementInstruction(assay, "Baseline", 1, TimeSpan.FromMinutes(1), TimeSpan.Zero, TimeSpan.FromMinutes(4));
            AssayHelper.AddInjectionInstruction(assay, "Injection", PortLocations.A, 1, TimeSpan.FromMinutes(1), TimeSpan.Zero, TimeSpan.FromMinutes(4));
            return assay;
        }

        /// <summary>The monitor as the runtime frame takes it (from the service locator) and initializes it with the run's assay.</summary>
        public AssayMonitorViewModel Monitor(XfeAssay assay)
        {
            return OnUi(() =>
            {
                var monitor = (AssayMonitorViewModel)ServiceLocator.Current.GetInstance<IAssayMonitorViewModel>();
                monitor.Initialize(assay);
                return monitor;
            });
        }
    }
}
