using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using Microsoft.Practices.Prism.Events;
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
    /// The diagnostic tests that no page lists (exported without order metadata) reach the program
    /// through the test locator (053), and the test service (048) runs them: composes the part with
    /// both over the harness's services and instrument.
    /// </summary>
    public class TestServiceRun
    {
        public readonly DiagnosticHarness Harness;
        public ITestServiceProvider Provider;

        public TestServiceRun(DiagnosticHarness harness)
        {
            Harness = harness;
        }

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
                if (change.Id == test.TestId && (change.Status == TestStatusChangeEventType.Completed ||
                    change.Status == TestStatusChangeEventType.Aborted || change.Status == TestStatusChangeEventType.Chilled))
                    Harness.Ended.Set();
            }, ThreadOption.PublisherThread, true);
            return test;
        }

        /// <summary>Runs the test as the utility starts a list of tests, and waits for its verdict.</summary>
        public TestResult Run(ITestInterface test, bool fromUtility = false)
        {
            Provider.RunFromUtility = fromUtility;
            Provider.StartMultipleTest(Harness.Instrument, new List<ITestInterface> { test });
            Assert.True(Harness.Ended.Wait(DiagnosticHarness.Timeout));
            return test.CurrentTestResult;
        }

        /// <summary>Answers every question the test asks with the answer the operator gives.</summary>
        public static void Answer(DiagnosticHarness harness, ITestInterface test, System.Func<TestNeedUserAction, TestAnswer> answer)
        {
            harness.Events.GetEvent<TestNeedUserActionEvent>().Subscribe(request => test.ContinueTest(answer(request)), ThreadOption.PublisherThread, true);
        }
    }
}
