using System;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using MIRONO.Modules.Library.ViewModel;
using Mirono.Services.Catalog;
using Moq;
using Xfe.Services.Configuration.Tests;

namespace MIRONO.Modules.Library.Tests
{
    /// <summary>
    /// The library as the program makes it: the real configuration, compliance and catalog services
    /// and this part's view models in the program's MEF container (ComposedProgram), with the
    /// services they import that are not built here as stand-ins (StandIns).
    /// </summary>
    internal sealed class LibraryProgram : IDisposable
    {
        private readonly ComposedProgram _program;

        public LibraryProgram()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            StandIns.Reset();
            _program = new ComposedProgram(typeof(CatalogService).Assembly, typeof(LibraryListViewModel).Assembly,
                typeof(StandIns).Assembly);
        }

        public ICatalogDataService Catalog => _program.Get<ICatalogDataService>();

        public IConfigurationService Configuration => _program.Get<IConfigurationService>();

        /// <summary>The exported view model, as the screens get it.</summary>
        public T ViewModel<T>() => _program.Get<T>();

        public void Dispose() => _program.Dispose();
    }

    /// <summary>
    /// The services the library view models import that are not built here, exported to the
    /// program's container: security (grants every operation unless a test says otherwise), the
    /// dialogs, the automation and test services (idle), the user manager, the image database
    /// services (unused here) and a region manager.
    /// </summary>
    public class StandIns
    {
        public static Mock<ISecurityService> Security { get; private set; }

        public static Mock<IDialogService> Dialogs { get; private set; }

        public static Mock<IXfeAutomationService> Automation { get; private set; }

        public static Mock<ITestServiceProvider> Tests { get; private set; }

        internal static void Reset()
        {
            Security = new Mock<ISecurityService>();
            Security.Setup(s => s.CanDo(It.IsAny<Permission>())).Returns(true);
            Dialogs = new Mock<IDialogService>();
            Automation = new Mock<IXfeAutomationService>();
            Tests = new Mock<ITestServiceProvider>();
        }

        [Export(typeof(ISecurityService))]
        public ISecurityService SecurityService => Security.Object;

        [Export(typeof(IDialogService))]
        public IDialogService DialogService => Dialogs.Object;

        [Export(typeof(IXfeAutomationService))]
        public IXfeAutomationService AutomationService => Automation.Object;

        [Export(typeof(ITestServiceProvider))]
        public ITestServiceProvider TestServiceProvider => Tests.Object;

        [Export(typeof(IUserManager))]
        public IUserManager UserManager { get; } = Mock.Of<IUserManager>();

        [Export(typeof(ICycloneDataService))]
        public ICycloneDataService CycloneDataService { get; } = Mock.Of<ICycloneDataService>();

        [Export(typeof(IConfigureDatabase))]
        public IConfigureDatabase CycloneDatabase { get; } = Mock.Of<IConfigureDatabase>();

        [Export(typeof(IRegionManager))]
        public IRegionManager RegionManager { get; } = new RegionManager();
    }
}
