using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Test.TestBase;
using Xunit;

namespace Diagnostics.Tests
{
    /// <summary>
    /// Finds a diagnostic test as the program does, through its test locator (053) and the test
    /// service (048) that lists and starts the tests, composed through MEF with the part over the
    /// services and instrument of a DiagnosticHarness.
    /// </summary>
    public class ProgramHarness
    {
        public readonly DiagnosticHarness Harness;
        public readonly ManualResetEventSlim RunEnded = new ManualResetEventSlim(false);
        public readonly List<TestNeedUserAction> Requests = new List<TestNeedUserAction>();
        public ITestServiceProvider Provider;

        public ProgramHarness(DiagnosticHarness harness)
        {
            Harness = harness;
        }

        /// <summary>Composes the part's assembly with the program's test locator and test service, and returns its test of type T.</summary>
        public T Compose<T>() where T : class, ITestInterface
        {
            var container = Harness.Container(new AggregateCatalog(new AssemblyCatalog(typeof(T).Assembly),
                new TypeCatalog(typeof(TestServiceProvider), typeof(AppAndInstrumentLocator))));
            Provider = container.GetExportedValue<ITestServiceProvider>();
            T test = container.GetExportedValue<IAppAndInstrumentLocator>().Tests.OfType<T>().Single();

            Harness.Events.GetEvent<TestStatusChangedEventBackground>().Subscribe(change =>
            {
                lock (Harness.Statuses)
                    Harness.Statuses.Add(change.Status);
                if (change.Status == TestStatusChangeEventType.Waiting)
                    Harness.Waiting.Set();
                if (change.Status == TestStatusChangeEventType.Completed ||
                    change.Status == TestStatusChangeEventType.Aborted ||
                    change.Status == TestStatusChangeEventType.Chilled)
                    Harness.Ended.Set();
                if (change.Status == TestStatusChangeEventType.MultiEnd)
                    RunEnded.Set();
            }, ThreadOption.PublisherThread, true);
            Harness.Events.GetEvent<TestNeedUserActionEvent>().Subscribe(r =>
            {
                lock (Requests)
                    Requests.Add(r);
            }, ThreadOption.PublisherThread, true);
            return test;
        }

        /// <summary>Runs the test as the diagnostic pages do, a run of one test, and waits for the run's end.</summary>
        public TestResult Run(ITestInterface test, bool fromUtility = false)
        {
            Provider.RunFromUtility = fromUtility;
            Provider.StartMultipleTest(Harness.Instrument, new List<ITestInterface> { test });
            Assert.True(RunEnded.Wait(DiagnosticHarness.Timeout));
            return test.CurrentTestResult;
        }
    }
}
