using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Windows;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Infrastructure.Behaviors;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.PrismAdapters;
using MIRONO.Presentation.Controls;

namespace MIRONO.Presentation.Shell
{
    /// <summary>
    /// The program's start: composes the parts in the program's folder into the one container the
    /// code uses (CompositionHost), hands out the event aggregator and the service locator over it,
    /// opens the regions the views go into, starts the modules and shows the shell (whose view model
    /// logs the user in and loads the parts' resources).
    /// </summary>
    public class App : Application
    {
        /// <summary>The catalog the program was composed from (the diagnostics files list it).</summary>
        public Bootstrapper Booty { get; private set; }

        [STAThread]
        public static void Main()
        {
            new App().Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            TraceHelper.Initialize();
            ExceptionHelper.ShowDialogs = true;
            // The shell turns closing on the last window on once its start-up dialogs are done.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/MIRONO.Presentation.Styles;component/Themes/Generic.xaml") });

            AggregateCatalog catalog = CompositionInitializer.GetCatalog();
            Booty = new Bootstrapper(catalog);
            CompositionContainer container;
            CompositionHost.TryGetOrCreateContainer(() => new CompositionContainer(catalog), out container);
            CompositionBatch batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(new EventAggregator());
            container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new MefServiceLocatorAdapter(container));

            // The configuration starts first: its start hands the instrument configuration to the
            // compliance service that the other services then ask.
            container.GetExportedValue<IConfigurationService>();

            // The shell's view model logs the user in and loads the parts' resources and services.
            ApplicationShell shell = container.GetExportedValue<ApplicationShell>();
            OpenRegions(container, shell);

            foreach (IModule module in container.GetExportedValues<IModule>())
            {
                module.Initialize();
            }

            MainWindow = shell;
            shell.Show();
        }

        /// <summary>
        /// The ribbon region is the shell's ribbon; every other named region holds one active view at
        /// a time, and is filled with the views that parts export for it.
        /// </summary>
        private static void OpenRegions(CompositionContainer container, ApplicationShell shell)
        {
            IRegionManager regionManager = container.GetExportedValue<IRegionManager>();
            IRegionBehaviorFactory behaviorFactory = container.GetExportedValue<IRegionBehaviorFactory>();
            regionManager.Regions.Add(new XamRibbonRegionAdapter(behaviorFactory).Initialize(shell.WaveRibbon, Regions.RibbonTabRegion.ToString()));
            foreach (string name in Enum.GetNames(typeof(Regions)).Distinct().Where(n => !regionManager.Regions.ContainsRegionWithName(n)))
            {
                IRegion region = new SingleActiveRegion { Name = name };
                regionManager.Regions.Add(region);
                AutoPopulateExportedViewsBehavior behavior = container.GetExportedValue<AutoPopulateExportedViewsBehavior>();
                behavior.Region = region;
                behavior.Attach();
            }
        }
    }
}
