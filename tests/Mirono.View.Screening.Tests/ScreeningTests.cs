/*
 * Opens the screening view model through a container layered over AnalysisProgram's. On the UI
 * thread it sets a rate type, gives the view the test assay and initializes it, then waits until
 * the well and group rates and the bars are filled. The checks run on the UI thread. Bars are
 * compared with the rate data at the selected measurement, and the heat map limits with the sample
 * wells' Y values. Group mode is checked against the group rates, and excluding every well of
 * group 2 removes its bar. A rate whose needed data is missing leaves an error message set and
 * every bar at zero.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;
using Moq;
using Xfe.View.AnalyzeBase.Tests;
using Xunit;
using static Xfe.View.AnalyzeBase.Tests.AnalysisProgram;

namespace Mirono.View.Screening.Tests
{
    /// <summary>
    /// The test assay (background well 0 in group 1, wells 1 and 2 in sample group 2, two rates)
    /// opened in the screening view as the analysis frame opens it: taken from the container,
    /// given the assay, initialized.
    /// </summary>
    public class ScreeningTests
    {
        /// <summary>
        /// Built anew for each test, since xUnit creates a new instance of the class per test.
        /// </summary>
        private readonly CompositionContainer container;

        public ScreeningTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            container = Compose();
        }

        /// <summary>Made apart from the constructor, so that the view's types load after MonoWpfTypes.Register.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static CompositionContainer Compose()
        {
            var program = AnalysisProgram.Start();
            // Only the two view models come from the TypeCatalog; everything they import is
            // resolved from the program's container, passed as the export provider.
            return new CompositionContainer(new TypeCatalog(typeof(VisualizationViewModel), typeof(ScreeningViewModel)), program.Container);
        }

        [Fact]
        public void TheScreeningViewShowsEachWellsRateAsABarAndColoursTheHeatMap()
        {
            var vm = Screen.Loaded(Screen.Open(container, CalculationType.Ecar)).VM;

            OnUi(() =>
            {
                foreach (var bar in vm.BarChartData)
                {
                    // Each well bar must equal that well's rate at the selected measurement, read
                    // through Screen.At.
                    Assert.Equal(Screen.At(vm.SelectedMeasurement.IndexPosition, vm.WellRateData, bar.Key), bar.BarChartData.Data2);
                }

                // Wells 1 and 2 must differ, so the bars cannot all match by carrying the same
                // value.
                Assert.NotEqual(vm.BarChartData.First(b => b.Key == 1).BarChartData.Data2, vm.BarChartData.First(b => b.Key == 2).BarChartData.Data2);
                // The axis scale is the highest value plus error among the visible bars; e.g. bars
                // of 4±1 and 6±0.5 give 6.5.
                Assert.Equal(vm.BarChartData.Where(b => b.IsVisible).Max(b => b.BarChartData.Data2 + b.BarChartData.DataError2), vm.BarChartAxisScale);

                // The heat map spans the sample wells; the background well is black.
                var samples = vm.Wells.Where(w => !w.IsBackground).ToList();
                Assert.Equal(samples.Min(w => w.Y), vm.HeatMapSettings.HeatMapMin);
                Assert.Equal(samples.Max(w => w.Y), vm.HeatMapSettings.HeatMapMax);
                Assert.Equal(System.Windows.Media.Colors.Black, vm.Wells.First(w => w.IsBackground).HeatMapColor);
                // Sorted by Y, the lowest sample well is blue and the highest is red.
                Assert.Equal(System.Windows.Media.Colors.Blue, samples.OrderBy(w => w.Y).First().HeatMapColor);
                Assert.Equal(System.Windows.Media.Colors.Red, samples.OrderBy(w => w.Y).Last().HeatMapColor);
            });
        }

        [Fact]
        public void GroupBarsTakeTheGroupsRateAtTheSelectedMeasurement()
        {
            var vm = Screen.Loaded(Screen.Open(container, CalculationType.Ecar)).VM;

            OnUi(() =>
            {
                // The property name is used as spelled; selecting the group mode rebuilds the bars
                // by group.
                vm.SelectectedBarChartDisplayMode = vm.AvailableDisplayModes.First(m => m.SourceType == SourceType.Group);

                // Keys 1 and 2 are the background and sample groups, so index 1 holds group 2.
                Assert.Equal(new[] { 1, 2 }, vm.BarChartData.Select(b => b.Key).ToArray());
                Assert.Equal("Sample", vm.BarChartData[1].Title);
                Assert.Equal(Screen.At(vm.SelectedMeasurement.IndexPosition, vm.GroupRateData, 2), vm.BarChartData[1].BarChartData.Data2);
            });
        }

        [Fact]
        public void AGroupWhoseWellsAreAllExcludedGetsNoBar()
        {
            var vm = Screen.Loaded(Screen.Open(container, CalculationType.Ecar)).VM;

            OnUi(() =>
            {
                // Wells without a group are skipped by the null check before Ordinal is read.
                foreach (var well in vm.Wells.Where(w => w.Group != null && w.Group.Ordinal == 2))
                {
                    well.IsExcluded = true;
                }

                vm.SelectectedBarChartDisplayMode = vm.AvailableDisplayModes.First(m => m.SourceType == SourceType.Group);

                Assert.Equal(new[] { 1 }, vm.BarChartData.Select(b => b.Key).ToArray());
            });
        }

        [Fact]
        public void WithoutTheDataItsRateNeedsTheViewShowsTheCalculatorsError()
        {
            // Loaded is not used here, since its conditions may never hold without the data; the
            // test waits only for the error message.
            var vm = Screen.Open(container, CalculationType.SignalToBackground).VM;

            WaitFor(() => !string.IsNullOrEmpty(vm.ErrorMessage));
            OnUi(() => Assert.True(vm.BarChartData.All(b => b.BarChartData.Data2 == 0)));
        }
   }

    /// <summary>
    /// The tests' helpers, apart from the test class: signatures naming the view's types would load
    /// its WPF-bound base while the tests are discovered, before MonoWpfTypes.Register.
    /// </summary>
    internal static class Screen
    {
            /// <summary>
            /// Takes the view from the container. On the UI thread it sets the data type, then the
            /// assay, then initializes it with a null first argument, an empty string and 1.
            /// </summary>
            public static VisualizationViewModel Open(CompositionContainer container, CalculationType rate)
            {
                var view = container.GetExportedValue<VisualizationViewModel>();
                OnUi(() =>
                {
                    view.VM.SelectedDataType = new CalculationDataType { CalculationType = rate };
                    view.SetAssay(NewAssay());
                    view.InitializeView(null, string.Empty, 1);
                });
                return view;
            }

            public static VisualizationViewModel Loaded(VisualizationViewModel view)
            {
                // Three well rates (wells 0 to 2), two group rates with two points each, and three
                // bars mean the view has finished loading.
                WaitFor(() => view.VM.SelectedMeasurement != null && view.VM.WellRateData.Count == 3 && view.VM.GroupRateData.Count == 2
                    && view.VM.GroupRateData.All(g => g.Data.Count == 2) && view.VM.BarChartData.Count == 3);
                return view;
            }

            public static double At(int measurement, System.Collections.Generic.IEnumerable<MIRONO.Client.Domain.Controls.IChartGroup> series, int key)
            {
                // The measurement index starts at 1 and Data at 0, so measurement 1 reads Data[0];
                // a missing key makes First throw.
                return series.First(s => s.Key == key).Data[measurement - 1].Data2;
            }
    }
}
