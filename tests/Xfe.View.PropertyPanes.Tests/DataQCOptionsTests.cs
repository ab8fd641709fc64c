/*
 * Tests the data quality pane on the test assay, with little of the program behind it. The service
 * locator is backed by a container holding just the event aggregator and the DataQC test service
 * provider. Every AssayWellAssignmentChangedEvent is collected, so the tests can count and read
 * what the pane published. Two tests unassign wells, two give the pane a failed level test, and
 * one reads the automatic chart range through a subclass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using CommonServiceLocator;
using DataQCTestBase;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.MefExtensions;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;
using Xfe.Services.Calculation.Tests;
using Xfe.View.Base.ViewModel;
using Xfe.View.PropertyPanes.ViewModel;
using Xunit;

namespace Xfe.View.PropertyPanes.Tests
{
    /// <summary>The data quality pane: wells the user unassigned there leave their groups when the changes are applied.</summary>
    public class DataQCOptionsTests : IDisposable
    {
        private readonly CompositionContainer container = new CompositionContainer();
        private readonly EventAggregator events = new EventAggregator();
        private readonly XfeAssay assay = TestAssay.Make();
        private readonly DataQCOptionsViewModel pane;
        private readonly List<AssayWellAssignmentChangedEventArgs> published = new List<AssayWellAssignmentChangedEventArgs>();

        public DataQCOptionsTests()
        {
            // This runs before the pane is made, because the pane and its wells use WPF types that
            // under Mono must be findable first.
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(events);
            batch.AddExportedValue<IDataQCTestServiceProviderInterface>(new DataQCTestServiceProvider());
            container.Compose(batch);
            ServiceLocator.SetLocatorProvider(() => new MefServiceLocatorAdapter(container));

            // Each change is collected in order, so published[0] is the first event and
            // Assert.Single proves it was the only one.
            events.GetEvent<AssayWellAssignmentChangedEvent>().Subscribe(published.Add);

            // One DataQCWellViewModel is added for each plate well, in plate order, so
            // DataQCWells[i] wraps assay.Plate.Wells[i].
            pane = new DataQCOptionsViewModel { Assay = assay };
            foreach (var well in assay.Plate.Wells)
                pane.DataQCWells.Add(new DataQCWellViewModel(well, 1, 3));
        }

        public void Dispose()
        {
            container.Dispose();
        }

        [Fact]
        public void UnassigningTwoGroupedWellsPublishesEachWellOnce()
        {
            // Both wells are marked before one call, and UnassignWells must report them together
            // in a single event, indexes 1 then 2, and clear each ParentGroup.
            pane.DataQCWells[1].IsUnselected = true;
            pane.DataQCWells[2].IsUnselected = true;

            pane.UnassignWells();

            Assert.Single(published);
            Assert.Equal(new[] { 1, 2 }, published[0].WellIndex);
            Assert.Null(assay.Plate.Wells[1].ParentGroup);
            Assert.Null(assay.Plate.Wells[2].ParentGroup);
        }

        [Fact]
        public void AnUnassignedWellIsReportedAsMovedFromItsGroupToNone()
        {
            pane.DataQCWells[2].IsUnselected = true;

            pane.UnassignWells();

            // Well 2 is reported as leaving group ordinal 2, and its new ordinal is -1.
            Assert.Equal(new[] { 2 }, published[0].PreviousGroupOrdinal);
            Assert.Equal(new[] { -1 }, published[0].GroupOrdinal);
        }

        [Fact]
        public void AFailedLevelTestIsShownBeforeAnAnalyteIsChosen()
        {
            FailedLevelTest();

            pane.FillTestResults();

            Assert.Null(pane.SelectedAnalyte);
            Assert.Equal("O2 Low Level Test", pane.SubErrorTitle);
            Assert.True(pane.DisplayAverageWellGroupLegend);
        }

        [Fact]
        public void ANormalizationErrorWithNoWellSelectedLeavesTheChartEmpty()
        {
            var level = FailedLevelTest();
            pane.FillTestResults(); // the error of well 1 is shown
            // The test is renamed after the results are filled, so Refresh meets it under the
            // normalization name; with SelectedWellIndex -1 there is no well to chart.
            level.Name = "Normalization Test";

            pane.SelectedWellIndex = -1;
            pane.Refresh();

            Assert.Empty(pane.LineChartPrimarySeries);
            Assert.False(pane.NormStatVisible);
        }

        [Fact]
        public void AChartRangeSkipsAWellWithNoPoints()
        {
            new System.Windows.Application(); // the axes are set on the thread of the application
            var axes = new Axes { SelectectedDisplayMode = new DisplayMode { SourceType = SourceType.Well } };
            var empty = new WellGroupViewModel(assay, new WellGroup());
            var charted = new WellGroupViewModel(assay, new WellGroup());
            charted.Data.Add(new DataPoint(1, 0, 3.2, 40.2, 0, 0, 1));
            charted.Data.Add(new DataPoint(1, 1, 6.2, 80.2, 0, 0, 1));

            // The empty group adds nothing, so the bounds come from the charted group alone and
            // lie just outside its points: X values 3.2 and 6.2 give 3.0 and 6.5, and Y values
            // 40.2 and 80.2 give 40.0 and 80.5.
            Assert.Equal(new[] { 3.0, 6.5, 40.0, 80.5 }, axes.Ranges(new List<IChartGroup> { empty, charted }));
        }

        /// <summary>
        /// Builds a level QC test on the test assay and records one low level subtest value for O2,
        /// which the pane then shows as a failed test.
        /// </summary>
        private LevelQCTest.LevelQCTest FailedLevelTest()
        {
            var level = new LevelQCTest.LevelQCTest();
            var batch = new CompositionBatch();
            batch.AddExportedValue<IXfeMetricsLogService>(new Xfe.Services.Configuration.XfeMetricsLogService());
            container.Compose(batch);
            // The metrics log service goes into the same container first, so that
            // SatisfyImportsOnce can fill the test's imports from it.
            container.SatisfyImportsOnce(level);
            // Both calculators are the same DataQCCalculator over the test assay.
            level.Calculator = level.CalculatorNoCorr = new DataQCCalculator { Assay = assay };
            Assert.True(level.InitializeTest(assay));
            level.SetTestValue(LevelQCTest.LevelQCTest.LOWLEVEL_SUBTEST, "O2", 1, 2, 35.5, 0);
            pane.TestsList = new List<IDataQCTestInterface> { level };
            new System.Windows.Application(); // the pane's lists are filled on the thread of the application
            return level;
        }

        /// <summary>
        /// Exposes the pane's automatic axis bounds in the order min X, max X, min Y, max Y, so a
        /// test can read them without a chart.
        /// </summary>
        private class Axes : DataQCOptionsViewModel
        {
            public double[] Ranges(IList<IChartGroup> series) =>
                new[] { GetAutoMinX(series), GetAutoMaxX(series), GetAutoMinY(series), GetAutoMaxY(series) };
        }
    }
}
