// Test helper: the program as its start (051 App.OnStartup) composes it, for Mono runs where WPF does not load.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Xml.Linq;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Behaviors;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;

namespace XFe.Program.Tests
{
    /// <summary>
    /// The program's folder (this test's output holds the program's assemblies and its XFe.exe.config) composed as
    /// App.OnStartup composes it: the catalog of CompositionInitializer.GetCatalog() read type by type (under Mono the
    /// types that name WPF types don't load and stay out, as the program catalog test reads them), the shared container
    /// of CompositionHost, the event aggregator, the service locator over the container, the configuration first, the
    /// regions and the modules. 070's dialog service is WPF windows: a recording stand-in answers for it.
    /// </summary>
    internal static class TheProgram
    {
        /// <summary>The container of the composed program (in the domain Run made).</summary>
        public static CompositionContainer Container { get; private set; }

        /// <summary>What the program asked the dialog service, one line a call: the method and its arguments.</summary>
        public static readonly List<string> Dialogs = new List<string>();

        /// <summary>
        /// The user's answers to the dialog service, by method name (the return type's default for the others); a
        /// Func&lt;object[], object&gt; answers from the call's arguments.
        /// </summary>
        public static readonly Dictionary<string, object> Answers = new Dictionary<string, object>();

        /// <summary>The parts of the program's folder that did not load under Mono (the reasons, per file).</summary>
        public static readonly List<string> NotLoaded = new List<string>();

        public static T Get<T>() => Container.GetExportedValue<T>();

        /// <summary>How often the shell showed its first-use view (FirstUsageWelcomeView, a WPF window).</summary>
        public static int FirstUseViews { get; private set; }

        /// <summary>The widgets the shell's window shows (its view model's Widgets), made as the start shows the window.</summary>
        public static List<IWidget> Widgets { get; private set; }

        /// <summary>
        /// The user's answer to a dialog launched through the dialog service (LaunchDialog's view model, as the status widget
        /// launches its message boxes): the dialog's positive button, or its negative one (Cancel) where Negative says so.
        /// </summary>
        public static object Press(object[] launched) => Press(launched, "PositiveResponseCommand");

        public static object PressNegative(object[] launched) => Press(launched, "NegativeResponseCommand");

        private static object Press(object[] launched, string button)
        {
            var command = launched[0].GetType().GetProperty(button)?.GetValue(launched[0]) as System.Windows.Input.ICommand;
            if (command != null && command.CanExecute(null)) command.Execute(null);
            return null;
        }

        /// <summary>
        /// Runs body in an application domain over the program's folder whose configuration is the shipped XFe.exe.config
        /// with a new empty application data folder (a fresh configuration) and the given appSettings ("key=value").
        /// </summary>
        public static void Run(CrossAppDomainDelegate body, params string[] settings) => Run(body, null, settings);

        /// <summary>
        /// Runs body as Run does and then, where next is given, next in a new domain on the folder the first left (a second
        /// start of the program on its data), once the first domain is unloaded with its instrument configuration saved and
        /// released.
        /// </summary>
        public static void Run(CrossAppDomainDelegate body, CrossAppDomainDelegate next, params string[] settings)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            XDocument config = XDocument.Load(Path.Combine(folder, "XFe.exe.config"));
            XElement appSettings = config.Root.Element("appSettings");
            foreach (string setting in new[] { "ApplicationDataFolder=" + Path.Combine(root, "XFe", "Application") }.Concat(settings))
            {
                string[] pair = setting.Split(new[] { '=' }, 2);
                appSettings.Elements("add").Where(e => (string)e.Attribute("key") == pair[0]).Remove();
                appSettings.Add(new XElement("add", new XAttribute("key", pair[0]), new XAttribute("value", pair[1])));
            }

            string configFile = Path.Combine(root, "XFe.exe.config");
            config.Save(configFile);
            Func<AppDomain> create = () => AppDomain.CreateDomain("XFe", null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = configFile });
            AppDomain domain = create();
            string directory = Environment.CurrentDirectory;
            try
            {
                // Fixed Windows paths the defaults name land below the temporary folder.
                Environment.CurrentDirectory = root;
                domain.DoCallBack(new Reported(body).Run);
                if (next != null)
                {
                    AppDomain.Unload(domain);
                    domain = null;
                    string saved = Directory.GetFiles(root, "InstrumentConfiguration.xml", SearchOption.AllDirectories).Single();
                    File.Open(saved, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
                    domain = create();
                    domain.DoCallBack(new Reported(next).Run);
                }
            }
            finally
            {
                Environment.CurrentDirectory = directory;
                if (domain != null) AppDomain.Unload(domain);
                try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Composes the program as App.OnStartup does, up to showing the shell window; screens is what the user has made
        /// before the instrument's service agent connects (the screens of the shell that live from its start).
        /// </summary>
        public static CompositionContainer Start(Action screens = null)
        {
            MIRONO.Infrastructure.Diagnostics.TraceHelper.Initialize();
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            // WPF registers the pack: scheme that the parts' resource URIs use as it starts.
            _ = System.IO.Packaging.PackUriHelper.UriSchemePack;
            MakeApplication();
            var catalog = new AggregateCatalog();
            foreach (DirectoryCatalog directory in CompositionInitializer.GetCatalog().Catalogs.OfType<DirectoryCatalog>())
            {
                foreach (string file in directory.LoadedFiles.Where(f => Path.GetFileName(f) != Path.GetFileName(typeof(TheProgram).Assembly.Location)))
                {
                    catalog.Catalogs.Add(new TypeCatalog(LoadableParts(file)));
                }
            }

            CompositionContainer container;
            CompositionHost.TryGetOrCreateContainer(() => new CompositionContainer(catalog), out container);
            Container = container;
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(new EventAggregator());
            batch.AddExportedValue((IDialogService)new RecordingDialogs().GetTransparentProxy());
            container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new MefServiceLocatorAdapter(container));
            container.GetExportedValue<IConfigurationService>();

            // The regions App.OnStartup opens (the ribbon region is the shell window's ribbon, which needs WPF).
            IRegionManager regionManager = container.GetExportedValue<IRegionManager>();
            foreach (string name in Enum.GetNames(typeof(Regions)).Where(n => n != Regions.RibbonTabRegion.ToString() && !regionManager.Regions.ContainsRegionWithName(n)))
            {
                IRegion region = new SingleActiveRegion { Name = name };
                regionManager.Regions.Add(region);
                AutoPopulateExportedViewsBehavior behavior = container.GetExportedValue<AutoPopulateExportedViewsBehavior>();
                behavior.Region = region;
                behavior.Attach();
            }

            foreach (IModule module in container.GetExportedValues<IModule>())
            {
                module.Initialize();
            }

            // What the shell's view model does as it is made (ShellViewModel.OnImportsSatisfied): the compliance service,
            // the user's log-in, the parts' resources and services, and the instrument's service agent on the device.
            container.GetExportedValue<IXfeComplianceService>().Initialize();
            if (container.GetExportedValue<IUserManager>().Login())
            {
                foreach (IXfeResource resource in container.GetExportedValues<IXfeResource>()) resource.LoadResources();
                foreach (IXfeService service in container.GetExportedValues<IXfeService>()) service.Initialize();
                // The shell's view model as it is made subscribes to the system statuses (ShellViewModel.OnSystemStatusChanged,
                // which does not load here): once the instrument's configuration has finished on its first use, it clears the
                // flag through the proxy and shows the first-use view.
                container.GetExportedValue<IEventAggregator>().GetEvent<SystemStatusChangeEvent>().Subscribe(s =>
                {
                    if (s.Status != SystemStatusChangeEventType.MethodHasFinished || !container.GetExportedValue<IConfigurationService>().Get<bool>(ConfigurationSetting.IsFirstUse)) return;
                    ServiceLocator.Current.GetInstance<IXFEServiceProxy>().SetFirstUseFlag(false);
                    FirstUseViews++;
                }, true);
                screens?.Invoke();
                if (XfeSettings.IsRunningOnDevice) container.GetExportedValue<IXFEServiceProxy>().Start();
            }

            // The shell's window shows its view model's widgets (ApplicationShell.xaml's items bound to ShellViewModel.Widgets).
            Widgets = ShellWidgets(container);

            // What the shell window does once loaded (ApplicationShell_Loaded): the update and content services start
            // unless the audit trail is on.
            if (!container.GetExportedValue<IConfigurationService>().Get<bool>(ConfigurationSetting.AuditTrailEnabled))
            {
                container.GetExportedValue<IXfeUpdateService>().Start();
                container.GetExportedValue<IXfeContentService>().Start();
            }

            return container;
        }

        /// <summary>
        /// What ShellViewModel.Widgets gives the window: every widget export made, in the order of its ID (the view model
        /// itself does not load under Mono: it holds a WPF view).
        /// </summary>
        private static List<IWidget> ShellWidgets(CompositionContainer container) =>
            container.GetExports<IWidget, IExportOrderMap>().OrderBy(s => s.Metadata.ID).Select(lazy => lazy.Value).ToList();

        /// <summary>The WPF application the start runs in (the tests' copy under Mono), made once the copies load.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void MakeApplication() => new System.Windows.Application();

        /// <summary>The types of an assembly of the folder that load here and that MEF reads.</summary>
        private static IEnumerable<Type> LoadableParts(string file)
        {
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(file).GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
                NotLoaded.AddRange(ex.LoaderExceptions.Select(e => Path.GetFileName(file) + ": " + e.Message.Split('\n')[0]));
            }
            catch (BadImageFormatException)
            {
                yield break;
            }

            foreach (Type type in types)
            {
                List<ComposablePartDefinition> parts;
                try
                {
                    parts = new TypeCatalog(type).Parts.ToList();
                    parts.ForEach(p => p.ExportDefinitions.Concat<object>(p.ImportDefinitions).ToList());
                }
                catch (Exception ex) when (ex is TypeLoadException || ex is FileNotFoundException)
                {
                    NotLoaded.Add(Path.GetFileName(file) + ": " + type.FullName + ": " + ex.Message.Split('\n')[0]);
                    continue;
                }

                if (parts.Count > 0) yield return type;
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
                catch (Exception ex) { throw new Exception(ex + Environment.NewLine + "Dialogs: " + string.Join(Environment.NewLine, Dialogs)); }
            }
        }

        /// <summary>Stands in for 070's dialog service (WPF windows): records each call and answers as Answers says, else with the return type's default.</summary>
        private sealed class RecordingDialogs : RealProxy
        {
            public RecordingDialogs() : base(typeof(IDialogService)) { }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                lock (Dialogs) Dialogs.Add(call.MethodName + "(" + string.Join(", ", call.InArgs) + ")");
                Type returns = ((MethodInfo)call.MethodBase).ReturnType;
                object value;
                if (!Answers.TryGetValue(call.MethodName, out value))
                    value = returns.IsValueType && returns != typeof(void) ? Activator.CreateInstance(returns) : null;
                else if (value is Func<object[], object> answer)
                    value = answer(call.InArgs);
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
