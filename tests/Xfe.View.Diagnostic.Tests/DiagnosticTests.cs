/*
 * Checks the diagnostic visualization by composing VisualizationViewModel and DiagnosticViewModel
 * in a container that takes every other import from the analysis program's container. Each test
 * takes a fresh view and may first restore a serialized session into it. Open then chooses ECAR,
 * applies any extra choice, sets the assay and initializes, all on the UI thread, and waits until
 * both groups carry two rates. The view model fills its collections after InitializeView returns,
 * so results are read back through OnUi and compared to six places.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Interfaces;
using Xfe.View.AnalyzeBase.Data;
using Xfe.View.AnalyzeBase.Data.PreV2Data;
using Xfe.View.AnalyzeBase.Tests;
using Xunit;
using static Xfe.View.AnalyzeBase.Tests.AnalysisProgram;

namespace Xfe.View.Diagnostic.Tests
{
    /// <summary>
    /// The test assay (background well 0 with ECAR 2 then 4; sample wells 1 and 2 with ECAR 10
    /// then 20 and 20 then 40; ticks a minute apart, 0 to 9) opened in the diagnostic view as the analysis frame
    /// opens it: taken from the container, given the assay, initialized.
    /// </summary>
    public class DiagnosticTests
    {
        private readonly CompositionContainer container;

        public DiagnosticTests()
        {
            // The WPF types must be registered before the container builds any view model.
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            var program = AnalysisProgram.Start();
            // The catalog holds only the two types under test, and the program's container is the
            // fallback export provider for everything they import.
            container = new CompositionContainer(new TypeCatalog(typeof(VisualizationViewModel), typeof(DiagnosticViewModel)), program.Container);
        }

        /// <summary>
        /// A null view means a fresh one from the container, while passing a view lets a test open
        /// one whose session it already deserialized. The data type and any extra choice are set
        /// before SetAssay, so they are in place when the assay is set and the view initialized.
        /// </summary>
        private VisualizationViewModel Open(XfeAssay assay, VisualizationViewModel view = null, Action<DiagnosticViewModel> choose = null)
        {
            view = view ?? (VisualizationViewModel)container.GetExportedValues<IVisualization>().Single();
            DiagnosticViewModel vm = view.LocalViewModel;
            OnUi(() =>
            {
                vm.SelectedDataType = vm.AvailableDataTypes.First(t => t.CalculationType == CalculationType.Ecar);
                choose?.Invoke(vm);
                view.SetAssay(assay);
                view.InitializeView(null, string.Empty, 1);
            });
            // The view is treated as fully charted when it shows two groups (background group 1
            // and sample group 2), each with both measurements, plus a selected measurement.
            WaitFor(() => vm.GroupRateData.Count == 2 && vm.GroupRateData.All(g => g.Data.Count == 2) && vm.SelectedMeasurement != null);
            return view;
        }

        /// <summary>
        /// Shows the line chart by group and also puts ECAR on the second axis, so primary and
        /// secondary series carry the same rates.
        /// </summary>
        private static void ChartsGroupsWithEcarOnY2(DiagnosticViewModel vm)
        {
            vm.SelectectedDisplayMode = vm.AvailableDisplayModes.Single(m => m.SourceType == SourceType.Group);
            vm.SelectedAnalyteY2 = vm.AvailableY2DataTypes.Single(t => t.CalculationType == CalculationType.Ecar);
        }

        /// <summary>
        /// Returns the Data2 values of the one series with that key, in point order; Single throws
        /// if the key is missing or repeated.
        /// </summary>
        private static double[] Rates(IEnumerable<MIRONO.Client.Domain.Controls.IChartGroup> series, int key)
        {
            return OnUi(() => series.Single(g => g.Key == key).Data.Select(p => p.Data2).ToArray());
        }

        private static double[] Bars(DiagnosticViewModel vm)
        {
            // Ordering by key gives bars for wells 0, 1, 2 (or groups 1, 2) whatever order the
            // collection was filled in.
            return OnUi(() => vm.BarChartData.OrderBy(b => b.Key).Select(b => b.BarChartData.Data2).ToArray());
        }

        private static void AssertValues(double[] expected, double[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                // Rates are computed doubles, so they are compared to six decimal places, not
                // exactly.
                Assert.Equal(expected[i], actual[i], 6);
            }
        }

        [Fact]
        public void OpeningAnAssayChartsBothAnalytesAndBarsEachWellsFirstMeasurement()
        {
            VisualizationViewModel view = Open(NewAssay(), choose: ChartsGroupsWithEcarOnY2);
            DiagnosticViewModel vm = view.LocalViewModel;
            WaitFor(() => vm.LineChartPrimarySeries.Count == 2 && vm.LineChartSecondarySeries.Count == 2
                          && vm.LineChartSecondarySeries.All(g => g.Data.Count == 2) && vm.BarChartData.Count == 3);

            Assert.Same(vm, view.ViewModel);
            // Group 2 holds wells 1 and 2, so its mean ECAR is (10 + 20) / 2 = 15 in measurement 1
            // and (20 + 40) / 2 = 30 in measurement 2.
            AssertValues(new[] { 15.0, 30.0 }, Rates(vm.LineChartPrimarySeries, 2));
            AssertValues(new[] { 15.0, 30.0 }, Rates(vm.LineChartSecondarySeries, 2));
            // Bars default to wells and to measurement 1, giving 2, 10, 20 for wells 0, 1, 2.
            AssertValues(new[] { 2.0, 10.0, 20.0 }, Bars(vm));
            Assert.Equal(9.5, OnUi(() => vm.Settings.XMax));     // the last rate ends at minute 9
        }

        [Fact]
        public void TheBarsFollowTheSelectedMeasurement()
        {
            DiagnosticViewModel vm = Open(NewAssay()).LocalViewModel;

            // The bars are read straight after the change with no wait, so they are rebuilt within
            // the same UI call: 4, 20, 40 for measurement 2.
            OnUi(() => vm.SelectedMeasurementNumber = 2);

            AssertValues(new[] { 4.0, 20.0, 40.0 }, Bars(vm));
            Assert.All(OnUi(() => vm.BarChartData.ToList()), b => Assert.Equal(1, b.BarChartData.MeasurementPeriod));
        }

        [Fact]
        public void InGroupModeTheBarsAreTheGroupsAndAnExcludedWellHidesItsOwn()
        {
            DiagnosticViewModel vm = Open(NewAssay()).LocalViewModel;

            OnUi(() => vm.SelectectedBarChartDisplayMode = vm.AvailableDisplayModes.Single(m => m.SourceType == SourceType.Group));
            Assert.Equal(new[] { 1, 2 }, OnUi(() => vm.BarChartData.Select(b => b.Key).OrderBy(k => k).ToArray()));
            // In group mode the background group 1 shows 2 and group 2 the mean 15 of its two
            // wells.
            AssertValues(new[] { 2.0, 15.0 }, Bars(vm));

            OnUi(() => vm.SelectectedBarChartDisplayMode = vm.AvailableDisplayModes.Single(m => m.SourceType == SourceType.Well));
            // Back in well mode, excluding well 2 keeps all three bars but hides well 2's bar. The
            // wait is needed because the bars refresh after the call returns.
            OnUi(() => vm.Exclude(2, true));
            WaitFor(() => vm.BarChartData.Count == 3 && !vm.BarChartData.Single(b => b.Key == 2).IsVisible);
            Assert.True(OnUi(() => vm.BarChartData.Single(b => b.Key == 1).IsVisible));
        }

        [Fact]
        public void ChoosingNoSecondAnalyteDropsTheSecondSeries()
        {
            DiagnosticViewModel vm = Open(NewAssay(), choose: ChartsGroupsWithEcarOnY2).LocalViewModel;
            WaitFor(() => vm.LineChartSecondarySeries.Count == 2);

            // Choosing the None type for the second axis empties the secondary series, while the
            // primary keeps its two groups.
            OnUi(() => vm.SelectedAnalyteY2 = vm.AvailableY2DataTypes.Single(t => t.CalculationType == CalculationType.None));

            Assert.Empty(OnUi(() => vm.LineChartSecondarySeries.ToList()));
            Assert.Equal(2, OnUi(() => vm.LineChartPrimarySeries.Count));
        }

        [Fact]
        public void TheSessionKeepsTheSecondAnalyteTheBarModeAndTheSelectedGroups()
        {
            VisualizationViewModel view = Open(NewAssay(), choose: ChartsGroupsWithEcarOnY2);
            // The session is serialized after the bar mode is switched to groups and only group 2
            // is selected.
            string data = OnUi(() =>
            {
                view.LocalViewModel.SelectectedBarChartDisplayMode = view.LocalViewModel.AvailableDisplayModes.Single(m => m.SourceType == SourceType.Group);
                view.LocalViewModel.GroupRateData.Single(g => g.Key == 2).IsSelected = true;
                return view.Serialize();
            });

            var again = (VisualizationViewModel)container.GetExportedValues<IVisualization>().Single();
            // The session is deserialized into a fresh view before Open, so SetAssay and
            // InitializeView start from the restored settings rather than the defaults.
            again.Deserialize(again.ViewId, data);
            DiagnosticViewModel vm = Open(NewAssay(), again).LocalViewModel;
            WaitFor(() => vm.LineChartSecondarySeries.Count == 2);

            Assert.Equal(CalculationType.Ecar, OnUi(() => vm.SelectedAnalyteY2.CalculationType));
            Assert.Equal(SourceType.Group, OnUi(() => vm.SelectectedBarChartDisplayMode.SourceType));
            Assert.True(OnUi(() => vm.GroupRateData.Single(g => g.Key == 2).IsSelected));
            Assert.False(OnUi(() => vm.GroupRateData.Single(g => g.Key == 1).IsSelected));
        }

        [Fact]
        public void ARestoredTimeAxisReachesTenMinutesPastTheLastInjection()
        {
            VisualizationViewModel first = Open(NewAssay());
            string data = OnUi(() => first.Serialize());
            // After the restore, the assay's command history holds a measure ending at minute 3
            // and an injection ending at minute 42. Both axis maxima come to 52.5, which is 42 +
            // 10 plus the same half minute seen past minute 9 in the first test.
            XfeAssay assay = NewAssay();
            var start = new DateTime(2020, 1, 1, 8, 0, 0);
            assay.AssayDataSet.CommandHistory.Add(new CommandHistory { CommandName = "Measure", StartTime = start, EndTime = start.AddMinutes(3) });
            assay.AssayDataSet.CommandHistory.Add(new CommandHistory { CommandName = "Inject A", StartTime = start.AddMinutes(40), EndTime = start.AddMinutes(42) });

            var again = (VisualizationViewModel)container.GetExportedValues<IVisualization>().Single();
            again.Deserialize(again.ViewId, data);
            DiagnosticViewModel vm = Open(assay, again).LocalViewModel;

            Assert.Equal(52.5, OnUi(() => vm.Settings.XMax));
            Assert.Equal(52.5, OnUi(() => vm.Settings.XAutoMax));
        }

        [Fact]
        public void AnOverviewSavedBeforeVersion2OpensAsTheDiagnosticView()
        {
            // A pre-version-2 Overview with background correction off and group 2 selected, passed
            // under OldViewId rather than ViewId so the view reads the old format.
            var overview = new Overview
            {
                Name = "Old overview", Analyte = CalculationType.Ecar, BackgroundCorrection = false, SelectedMeasurementPeriod = 2,
                WellsInCalculations = new List<int> { 0, 1, 2 }, BaseLine = new List<int>(), BackgroundWells = new List<int>(), VisibleGroups = new List<int>(), SelectedGroups = new List<int> { 2 },
                LineChart = new LineChart { Y1 = CalculationType.Ecar, DisplayMode = SourceType.Group }, BarChart = new BarChart { DisplayMode = SourceType.Well }, PlateGrid = new PlateGrid(), GroupList = new GroupList()
            };
            var view = (VisualizationViewModel)container.GetExportedValues<IVisualization>().Single();

            view.Deserialize(view.OldViewId, overview.Serialize<Overview>());
            DiagnosticViewModel vm = Open(NewAssay(), view).LocalViewModel;

            Assert.Equal("Old overview", view.Name);
            Assert.False(OnUi(() => vm.IsBackgroundCorrectionOn));
            Assert.True(OnUi(() => vm.GroupRateData.Single(g => g.Key == 2).IsSelected));
        }

        [Fact]
        public void BlankSavedDataLeavesTheViewAsMade()
        {
            var view = (VisualizationViewModel)container.GetExportedValues<IVisualization>().Single();

            // Whitespace-only data is ignored, so the view keeps its default name.
            view.Deserialize(view.ViewId, "  ");

            Assert.Equal("Overview", view.Name);
        }
    }
}
