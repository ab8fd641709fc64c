using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Threading.Tasks;
using CommonServiceLocator;
using ElvaVex;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using Moq;
using Xfe.Services.Calculation.Tests;
using Xfe.View.AnalyzeBase.Data;
using Xfe.View.AnalyzeBase.ViewModel;

namespace Xfe.View.AnalyzeBase.Tests
{
    /// <summary>
    /// The program as the analysis views meet it: a MEF container with the calculation service,
    /// the test's visualization and the services the view models import (the event aggregator for
    /// real, the others as mocks), set as the service locator, and the application's UI thread.
    /// </summary>
    internal sealed class AnalysisProgram
    {
        private static readonly UiThread ui = new UiThread();

        /// <summary>Made apart from the caller, so that the WPF types load after MonoWpfTypes.Register.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AnalysisProgram Start()
        {
            return new AnalysisProgram();
        }

        private AnalysisProgram()
        {
            Security.Setup(s => s.CanDo(It.IsAny<Permission>())).Returns(true);
            var catalog = new AggregateCatalog(new AssemblyCatalog(typeof(AssayCalculationService).Assembly),
                new TypeCatalog(typeof(RatesVisualization), typeof(RatesViewModel)));
            Container = new CompositionContainer(catalog, CompositionOptions.DisableSilentRejection);
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(Events);
            batch.AddExportedValue<IRegionManager>(new RegionManager());
            batch.AddExportedValue<IConfigurationService>(new NoConfiguration());
            batch.AddExportedValue(Security.Object);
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

        /// <summary>
        /// The test assay (a background well and a two-well sample group, two rates of raw ticks)
        /// with the protocol that measured it: a measurement, then an injection from port A and a
        /// measurement after it.
        /// </summary>
        public static XfeAssay NewAssay()
        {
            XfeAssay assay = TestAssay.Make();
            assay.Name = "Analysis";
            AssayHelper.AddMeasurementInstruction(assay, "Baseline", 1, TimeSpan.FromMinutes(1), TimeSpan.Zero, TimeSpan.FromMinutes(4));
            AssayHelper.AddInjectionInstruction(assay, "Injection", PortLocations.A, 1, TimeSpan.FromMinutes(1), TimeSpan.Zero, TimeSpan.FromMinutes(4));
            return assay;
        }

        /// <summary>
        /// A view as the analysis frame adds one: taken from the program by its type, given the
        /// assay, then initialized with the normalization (none when values is null); the rate is
        /// chosen first, as the toolbar does.
        /// </summary>
        public RatesVisualization Open(XfeAssay assay, CalculationType rate, List<double> values = null, double factor = 1)
        {
            var view = (RatesVisualization)ServiceLocator.Current.GetInstance(typeof(RatesVisualization));
            OnUi(() =>
            {
                view.Rates.SelectedDataType = view.Rates.AvailableDataTypes.First(t => t.CalculationType == rate);
                view.SetAssay(assay);
                view.InitializeView(values, values == null ? string.Empty : "cells", factor);
            });
            return view;
        }

        /// <summary>
        /// Runs on the application's UI thread, where the view models do their work; the
        /// calculation service's tasks started from there run there too, after it.
        /// </summary>
        public static void OnUi(Action action)
        {
            try
            {
                Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, ui).Wait();
            }
            catch (AggregateException e)
            {
                throw new InvalidOperationException("On the UI thread: " + e.InnerException.Message, e.InnerException);
            }
        }

        public static T OnUi<T>(Func<T> read)
        {
            T value = default(T);
            OnUi(() => { value = read(); });
            return value;
        }

        /// <summary>Waits for the calculators' results to reach the view model.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!OnUi(condition))
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The application's UI thread: the application is made on it, and it runs the tasks given
        /// to it one after another. (Mono's dispatcher cannot take work from other threads.)
        /// </summary>
        private sealed class UiThread : TaskScheduler
        {
            private readonly BlockingCollection<Task> queue = new BlockingCollection<Task>();
            private readonly Thread thread;

            public UiThread()
            {
                Xfe.Tests.Shared.MonoWpfTypes.Register();
                thread = new Thread(() =>
                {
                    new Application();
                    foreach (Task task in queue.GetConsumingEnumerable())
                    {
                        TryExecuteTask(task);
                    }
                }) { IsBackground = true };
                thread.Start();
            }

            protected override void QueueTask(Task task) => queue.Add(task);

            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) =>
                Thread.CurrentThread == thread && TryExecuteTask(task);

            protected override IEnumerable<Task> GetScheduledTasks() => queue.ToArray();
        }
    }

    /// <summary>The analysis view model of the test's view: the base as it is.</summary>
    [Export(typeof(RatesViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RatesViewModel : AnalyzeBaseViewModel
    {
    }

    /// <summary>A view as the analysis views are made: its view model imported, its data saved as VisualizationBase.</summary>
    [Export(typeof(RatesVisualization))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RatesVisualization : VisualizationBaseViewModel
    {
        public static readonly Guid Id = new Guid("0D7C2C1B-5E36-4C36-9A3B-8C3F6B2B5E01");

        public RatesVisualization() : base("Rates", null)
        {
            ViewId = Id;
        }

        [Import]
        public RatesViewModel VM { get; set; }

        public RatesViewModel Rates => (RatesViewModel)ViewModel;

        public override void OnImportsSatisfied()
        {
            ViewModel = VM;
        }

        public override void Deserialize(Guid id, string data)
        {
            SessionData = VisualizationBase.Deserialize<VisualizationBase>(data);
        }

        public override string Serialize()
        {
            return new VisualizationBase(this).Serialize<VisualizationBase>();
        }
    }
}
