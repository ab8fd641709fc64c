using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using CommonServiceLocator;
using Controllers.Tests;
using Microsoft.Practices.Prism.Events;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Widgets.StatusWidget.ViewModel;
using MIRONO.Widgets.TemperatureWidget.ViewModel;
using Moq;
using Xfe.Instruments.Xfe96;

namespace MIRONO.Widgets.Tests
{
    /// <summary>
    /// The widgets as the program composes them: one MEF container over the status and temperature
    /// widgets' view models and the instrument locator, with the XFe96 simulator's event aggregator
    /// and settings, and the program's service locator over it. The service proxy, the automation,
    /// dialog, compliance, security, test and metrics log services are mocks. The view models run on
    /// a UI thread of their own, as the screens do, and the tests publish the analyzer's events there:
    /// Mono's dispatcher lacks the BeginInvoke the view models re-post other threads' events with.
    /// </summary>
    internal sealed class WidgetProgram : IDisposable
    {
        private static readonly object Gate = new object();
        private static Dispatcher Ui;
        private readonly CompositionContainer _container;

        public WidgetProgram()
        {
            lock (Gate)
            {
                if (Ui == null)
                {
                    Xfe.Tests.Shared.MonoWpfTypes.Register();
                    Ui = StartApplication();
                }
            }
            Analyzer = new SimulatedAnalyzer();
            // The widgets' view models; their windows are WPF and are not made here.
            var catalog = new TypeCatalog(
                typeof(StatusWidgetViewModel), typeof(AssayCompleteActionViewModel), typeof(ControllerMustBeRebootedViewModel),
                typeof(CartridgeBarcodeFailureActionViewModel), typeof(ServiceLogWindowViewModel), typeof(TrayTemperatureAlarmStatusViewModel),
                typeof(TemperatureWidgetViewModel), typeof(HeaterWidgetViewModel),
                typeof(Xfe96), typeof(AppAndInstrumentLocator));
            _container = new CompositionContainer(catalog);
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(Analyzer.Events);
            batch.AddExportedValue<IConfigurationService>(Analyzer.Configuration);
            batch.AddExportedValue(Proxy.Object);
            batch.AddExportedValue(Automation.Object);
            batch.AddExportedValue(Dialogs.Object);
            batch.AddExportedValue(Tests.Object);
            batch.AddExportedValue(MetricsLog.Object);
            batch.AddExportedValue(Mock.Of<IXfeComplianceService>());
            batch.AddExportedValue(Mock.Of<ISecurityService>());
            _container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new Locator(_container));
        }

        /// <summary>The XFe96 simulator under the controller manager, publishing on the program's events.</summary>
        public SimulatedAnalyzer Analyzer { get; }

        public EventAggregator Events => Analyzer.Events;

        public SimulatedAnalyzer.Settings Settings => Analyzer.Configuration;

        public Mock<IXFEServiceProxy> Proxy { get; } = new Mock<IXFEServiceProxy>();

        public Mock<IXfeAutomationService> Automation { get; } = new Mock<IXfeAutomationService>();

        public Mock<IDialogService> Dialogs { get; } = new Mock<IDialogService>();

        public Mock<ITestServiceProvider> Tests { get; } = new Mock<ITestServiceProvider>();

        public Mock<IXfeMetricsLogService> MetricsLog { get; } = new Mock<IXfeMetricsLogService>();

        /// <summary>The exported widget of the given type, made on the UI thread.</summary>
        public T Widget<T>() where T : IWidget => OnUi(() => _container.GetExportedValues<IWidget>().OfType<T>().Single(w => w.GetType() == typeof(T)));

        /// <summary>A view model the program makes with <c>new</c>, its imports satisfied by the container.</summary>
        public T Composed<T>(Func<T> create) => OnUi(() =>
        {
            T part = create();
            _container.SatisfyImportsOnce(part);
            return part;
        });

        /// <summary>Runs the function on the UI thread, after the work already posted there.</summary>
        public T OnUi<T>(Func<T> function)
        {
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                // BeginInvoke and a wait: Mono's Dispatcher.Invoke from another thread never returns.
                Ui.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                        result = function();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }

                    done.Set();
                }));
                if (!done.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The UI thread did not run the action.");
            }

            if (error != null) throw new InvalidOperationException("On the UI thread: " + error.Message, error);
            return result;
        }

        public void OnUi(Action action) => OnUi(() => { action(); return 0; });

        public void Dispose()
        {
            Analyzer.Dispose();
            _container.Dispose();
        }

        private static Dispatcher StartApplication()
        {
            Dispatcher dispatcher = null;
            using (var ready = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    CreateApplication();
                    dispatcher = Dispatcher.CurrentDispatcher;
                    ready.Set();
                    Dispatcher.Run();
                }) { IsBackground = true, Name = "UI" };
                thread.Start();
                ready.Wait();
            }

            return dispatcher;
        }

        private static void CreateApplication() => new System.Windows.Application();

        /// <summary>
        /// The program's service locator over the container; what the container does not hold (the
        /// controller's own file and audit services) answers with nothing, as in the simulator's tests.
        /// </summary>
        private sealed class Locator : ServiceLocatorImplBase
        {
            private readonly CompositionContainer _container;

            public Locator(CompositionContainer container) => _container = container;

            protected override object DoGetInstance(Type serviceType, string key)
            {
                var export = _container.GetExports(serviceType, null, key).FirstOrDefault();
                return export != null
                    ? export.Value
                    : typeof(SimulatedAnalyzer).GetMethod(nameof(SimulatedAnalyzer.Nothing)).MakeGenericMethod(serviceType).Invoke(null, null);
            }

            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) =>
                _container.GetExports(serviceType, null, null).Select(e => e.Value);
        }
    }
}
