/*
 * Checks two rules of the catalog browser view model inside an installed, composed LibraryProgram.
 * Enabled is false while either the test-run service or the automation reports that it is running.
 * CanModify follows whether the configured catalog folder exists, but it changes only when
 * CheckCatalogAccess is called. The constructor registers the Mono WPF types before any view model
 * is built.
 */
using System.IO;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Modules.Library.ViewModel;
using Xfe.Services.Configuration.Tests;
using Xunit;

namespace MIRONO.Modules.Library.Tests
{
    /// <summary>The catalog browser: when the library can be edited.</summary>
    public class CatalogBrowserTests
    {
        public CatalogBrowserTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        [Fact]
        public void TheCatalog_IsDisabledWhileATestOrTheAutomationRuns()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new LibraryProgram())
                {
                    var browser = program.ViewModel<CatalogBrowserViewModel>();
                    Assert.True(browser.Enabled);

                    // Enabled follows the mocked flag without any refresh call, so it is worked
                    // out each time it is read.
                    StandIns.Tests.SetupGet(t => t.RunningTests).Returns(true);
                    Assert.False(browser.Enabled);

                    StandIns.Tests.SetupGet(t => t.RunningTests).Returns(false);
                    StandIns.Automation.SetupGet(a => a.IsRunning).Returns(true);
                    Assert.False(browser.Enabled);
                }
            });
        }

        [Fact]
        public void TheCatalog_CanBeModifiedOnlyWhileItsFolderExists()
        {
            ComposedProgram.RunInstalled(() =>
            {
                using (var program = new LibraryProgram())
                {
                    var browser = program.ViewModel<CatalogBrowserViewModel>();
                    browser.CheckCatalogAccess();
                    Assert.True(browser.CanModify);

                    // A random name under the temp folder points to a folder that does not exist;
                    // CanModify keeps its old value until CheckCatalogAccess runs again.
                    program.Configuration.Set(ConfigurationSetting.PathToCatalog, Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
                    browser.CheckCatalogAccess();
                    Assert.False(browser.CanModify);
                }
            });
        }
    }
}
