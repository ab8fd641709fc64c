using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.ComponentModel.Composition.Hosting;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using Moq;
using Xfe.View.Base;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate;
using Xfe.View.Base.ViewModel.Protocol;
using Xfe.View.Base.ViewModel.Summary;

namespace Xfe.View.Base.Tests
{
    /// <summary>
    /// The program as the design parts meet it: a MEF container holding this part's exports and the
    /// services they import (the event aggregator for real, the other services as mocks), set as the
    /// service locator, and a 96-well instrument with a 2-hour protocol limit.
    /// </summary>
    internal sealed class DesignProgram
    {
        public DesignProgram()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            // The pack: URI scheme, which a WPF application has registered before the modules load.
            _ = System.IO.Packaging.PackUriHelper.UriSchemePack;
            string data = Path.Combine(Path.GetTempPath(), "Xfe.View.Base.Tests");
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("XFE_VIEW_BASE_TESTS_DATA", data);

            Instrument.SetupGet(i => i.Id).Returns(Guid.NewGuid());
            Instrument.SetupGet(i => i.RowCount).Returns(8);
            Instrument.SetupGet(i => i.ColumnCount).Returns(12);
            Instrument.SetupGet(i => i.AssayDurationLimitInHours).Returns(2);
            Instrument.SetupGet(i => i.DefaultCycleCount).Returns(3);
            Instrument.SetupGet(i => i.MaxCycleCount).Returns(99);
            Instrument.SetupGet(i => i.DefaultMixTime).Returns(TimeSpan.FromMinutes(3));
            Instrument.SetupGet(i => i.DefaultWaitTime).Returns(TimeSpan.FromMinutes(0));
            Instrument.SetupGet(i => i.DefaultMeasureTime).Returns(TimeSpan.FromMinutes(3));
            Instrument.SetupGet(i => i.DefaultEquilibrateCycleCount).Returns(3);
            Instrument.SetupGet(i => i.DefaultEquilibrateMixTime).Returns(TimeSpan.FromMinutes(3));
            Locator.Setup(l => l.GetInstrument(It.IsAny<Guid>())).Returns(Instrument.Object);
            Locator.SetupGet(l => l.Instruments).Returns(new[] { Instrument.Object });
            Security.Setup(s => s.CanDo(It.IsAny<Permission>())).Returns(true);

            var catalog = new TypeCatalog(typeof(KitModule), typeof(GroupsConditionsViewModel), typeof(PlateMapViewModel),
                typeof(AssayDesignProtocolViewModel), typeof(NotificationSettingsViewModel), typeof(AdvancedSettingsViewModel));
            Container = new CompositionContainer(catalog, CompositionOptions.DisableSilentRejection);
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(Events);
            batch.AddExportedValue<IRegionManager>(new RegionManager());
            batch.AddExportedValue(Dialogs.Object);
            batch.AddExportedValue(Security.Object);
            batch.AddExportedValue(Locator.Object);
            batch.AddExportedValue(Configuration.Object);
            batch.AddExportedValue(Mock.Of<IUserManager>());
            batch.AddExportedValue(Mock.Of<ICatalogDataService>());
            batch.AddExportedValue(Mock.Of<IXfeAutomationService>());
            batch.AddExportedValue(Mock.Of<IXfeComplianceService>());
            batch.AddExportedValue(Mock.Of<IXfeFileManager>());
            batch.AddExportedValue(Mock.Of<IXFEServiceProxy>());
            batch.AddExportedValue(Mock.Of<ICycloneDataService>());
            batch.AddExportedValue(Mock.Of<IConfigureDatabase>());
            Container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new MefServiceLocatorAdapter(Container));
        }

        public CompositionContainer Container { get; }

        public EventAggregator Events { get; } = new EventAggregator();

        public Mock<IDialogService> Dialogs { get; } = new Mock<IDialogService>();

        public Mock<ISecurityService> Security { get; } = new Mock<ISecurityService>();

        public Mock<IConfigurationService> Configuration { get; } = new Mock<IConfigurationService>();

        public Mock<IAppAndInstrumentLocator> Locator { get; } = new Mock<IAppAndInstrumentLocator>();

        public Mock<IInstrumentType> Instrument { get; } = new Mock<IInstrumentType>();

        /// <summary>
        /// A new assay as the instrument makes one: its plate, four ports, the calibration and a
        /// baseline measurement, and the four corner wells as background.
        /// </summary>
        public XfeAssay NewAssay()
        {
            var assay = AssayHelper.CreateNewAssay(Instrument.Object, true);
            assay.Name = "Design";
            AssayHelper.AddMeasurementInstruction(assay, "Baseline", 3, TimeSpan.FromMinutes(3), TimeSpan.Zero, TimeSpan.FromMinutes(3), false);
            AssayHelper.SetBackgroundWells(assay, new List<int> { 0, 11, 84, 95 });
            return assay;
        }

        /// <summary>A design part as the design frame adds it: taken from the program, then given the assay.</summary>
        public T DesignPart<T>(XfeAssay assay) where T : IAssayDesignPart
        {
            var part = ServiceLocator.Current.GetInstance<T>();
            part.Initialize(assay);
            return part;
        }
    }
}
