using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using DataQCTestBase;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Diagnostics.Tests
{
    /// <summary>
    /// Finds a data-QC test as the program does, an IDataQCTestInterface export of its part, next
    /// to the data-QC service provider (020) that the analysis screens start the tests with.
    /// </summary>
    public class DataQCHarness
    {
        public readonly EventAggregator Events = new EventAggregator();
        public readonly List<DataQCTestStatusChange> Statuses = new List<DataQCTestStatusChange>();
        public readonly ManualResetEventSlim Ended = new ManualResetEventSlim(false);
        public IDataQCTestServiceProviderInterface Provider;

        // The reports go under the program's data folder (App.config), in the temporary folder DiagnosticHarness makes.
        static DataQCHarness() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(DiagnosticHarness).TypeHandle);

        public T Compose<T>() where T : DataQCTestBaseClass
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(Events);
            batch.AddExportedValue(new Mock<IXfeMetricsLogService>().Object);
            batch.AddExportedValue(new Mock<IAppAndInstrumentLocator>().Object);
            batch.AddExportedValue(new Mock<IConfigurationService>().Object);
            var container = new CompositionContainer(new AggregateCatalog(
                new AssemblyCatalog(typeof(T).Assembly), new AssemblyCatalog(typeof(DataQCTestServiceProvider).Assembly)));
            container.Compose(batch);
            Provider = container.GetExportedValue<IDataQCTestServiceProviderInterface>();
            T test = container.GetExportedValues<IDataQCTestInterface>().OfType<T>().Single();

            // As the analysis screens count them: a test has run when it reports it finished or failed.
            Events.GetEvent<DataQCTestStatusChanged>().Subscribe(change =>
            {
                lock (Statuses)
                    Statuses.Add(change);
                if (change.Id == test.Id && (change.Status == DataQCTestStatusChangeEventType.Finished ||
                    change.Status == DataQCTestStatusChangeEventType.Error || change.Status == DataQCTestStatusChangeEventType.Aborted))
                    Ended.Set();
            }, ThreadOption.PublisherThread, true);
            return test;
        }

        /// <summary>
        /// Runs the test on the assay through the provider and waits until it has run; with export on, as
        /// the provider's GetAvailableTests initializes it, the test writes its report workbook.
        /// </summary>
        public DataQCTestStatusChangeEventType Run(DataQCTestBaseClass test, XfeAssay assay, DataQCCalculator calculator, bool export = true)
        {
            Assert.True(test.InitializeTest(assay, true, export), test.InitError);
            Assert.True(Provider.StartMultipleTest(assay, calculator, calculator, calculator, new List<IDataQCTestInterface> { test }, false));
            Assert.True(Ended.Wait(DiagnosticHarness.Timeout));
            lock (Statuses)
                return Statuses.Last(s => s.Id == test.Id).Status;
        }

        /// <summary>A plate whose wells are given to a group (by ordinal) or left out of every group (0).</summary>
        public static XfeAssay Assay(int rows, int columns, params int[] ordinals)
        {
            var assay = new XfeAssay { Plate = new Plate("QC", rows, columns), FileName = "qc.asyr" };
            assay.AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure = 760;
            assay.AtmosphericPressure = 760;
            foreach (int ordinal in ordinals.Distinct().Where(o => o > 0))
                assay.Groups.Add(new WellGroup { GroupName = "Group " + ordinal, Ordinal = ordinal, IsBackground = ordinal == 1 });
            for (int well = 0; well < ordinals.Length; well++)
                assay.Plate.Wells[well].ParentGroup = assay.Groups.FirstOrDefault(g => g.Ordinal == ordinals[well]);
            return assay;
        }
    }
}
