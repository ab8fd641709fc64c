/*
 * These tests open the titration view over a small assay that titrates one compound at two
 * concentrations. They check the rates, dose-response points, dose and bar axes, well exclusion,
 * compound selection, saved state and report that come out of it. The constructor makes a child
 * container that exports only the two titration view types and takes every other export from the
 * program's container. Open selects the display mode and rate, then gives the assay and
 * initializes on the UI thread, and waits until both measurements carry a dose point for each
 * concentration. TitrationAssay has to read the titration data only after the groups and the
 * compound are in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using DocumentFormat.OpenXml.Packaging;
using Infragistics.Controls.Charts;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Curve;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Titration;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Model;
using Xfe.View.AnalyzeBase.Tests;
using Xunit;
using static Xfe.View.AnalyzeBase.Tests.AnalysisProgram;

namespace Xfe.View.Titration.Tests
{
    /// <summary>
    /// The test assay with a titrated compound "Cpd" at 1 and 5 µM: well 1 (ECAR 10 then 20) holds
    /// the 1 µM group, well 2 (ECAR 20 then 40) the 5 µM group, well 0 is background. It is opened in the titration view as the analysis frame opens a view: taken
    /// from the container, shown by group, given the assay, initialized.
    /// </summary>
    public class TitrationTests
    {
        /// <summary>
        /// The same colour bytes are given to the compound and to both of its concentrations.
        /// </summary>
        private static readonly byte[] Red = { 255, 0, 0 };

        /// <summary>The rate chosen first, as the toolbar does: one the program's calculation service computes.</summary>
        private static readonly CalculationDataType Ecar = new CalculationDataType { CalculationType = CalculationType.Ecar };
        private readonly AnalysisProgram program;
        private readonly CompositionContainer container;

        public TitrationTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            program = AnalysisProgram.Start();
            // The catalog holds only the two titration types, and every export it lacks is
            // resolved from the program's container, which is given as the parent provider.
            container = new CompositionContainer(new TypeCatalog(typeof(VisualizationViewModel), typeof(TitrationViewModel)), program.Container);
        }

        /// <summary>The groups are named after the concentrations, and the titration is read as the file manager reads it when it loads an assay.</summary>
        private static XfeAssay TitrationAssay()
        {
            XfeAssay assay = NewAssay();
            var low = new CompoundConcentration(1, "Cpd", Red, 1, "µM");
            var high = new CompoundConcentration(2, "Cpd", Red, 5, "µM");
            // The existing ordinal-2 group becomes the 1 µM group; Single throws unless exactly
            // one group has that ordinal.
            assay.Groups.Single(g => g.Ordinal == 2).GroupName = low.DisplayName;
            var highGroup = new WellGroup { GroupName = high.DisplayName, Ordinal = 3 };
            assay.Groups.Add(highGroup);
            // Well 2 moves into the new ordinal-3 group, so group keys 2 and 3 in the tests stand
            // for 1 µM and 5 µM.
            assay.Plate.Wells[2].ParentGroup = highGroup;
            var compound = new TitrateCompound { CompoundName = "Cpd", CompoundColor = Red };
            compound.TitrateConcentrations.Add(low);
            compound.TitrateConcentrations.Add(high);
            assay.TitrateCompounds = new ObservableCollection<TitrateCompound> { compound };
            // The titration is read last, after the groups and the compound have been set up.
            AssayHelper.ReadTitrationData(assay);
            return assay;
        }

        private VisualizationViewModel Open(XfeAssay assay, VisualizationViewModel view = null)
        {
            // A view that is passed in is reused; otherwise a new one is taken from the container.
            view = view ?? container.GetExportedValue<VisualizationViewModel>();
            TitrationViewModel vm = view.LocalViewModel;
            OnUi(() =>
            {
                // The display mode and rate are chosen before SetAssay and InitializeView, as the
                // toolbar would choose them.
                vm.SelectectedDisplayMode = vm.AvailableDisplayModes.First(m => m.SourceType == SourceType.Group);
                vm.SelectedDataType = Ecar;
                view.SetAssay(assay);
                view.InitializeView(null, string.Empty, 1);
            });
            // The wait ends only when two measurements exist and each compound set holds two
            // points, one per concentration.
            WaitFor(() => vm.DoseResponseMeasurements.Count == 2
                          && vm.DoseResponseMeasurements.All(m => m.CompoundDataSet.Single().DoseResponseData.Count == 2));
            return view;
        }

        private static double[] Responses(TitrationViewModel vm, int measurement)
        {
            // The measurement is picked by its number rather than its position, and Single throws
            // if more than one compound set is present.
            return OnUi(() => vm.DoseResponseMeasurements.Single(m => m.MeasurementNumber == measurement)
                .CompoundDataSet.Single().DoseResponseData.Select(p => p.RateValue).ToArray());
        }

        private static void AssertValues(double[] expected, double[] actual, int precision = 9)
        {
            // The lengths are compared first, so the loop's index stays in range for both arrays.
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i], actual[i], precision);
            }
        }

        [Fact]
        public void OpeningATitrationGivesEachConcentrationItsRatesAndTheCompoundItsDoseResponse()
        {
            var published = new List<DoseResponseMeasurement>();
            // The subscription is made before the view opens, so every dose-response update
            // published while it loads is captured.
            program.Events.GetEvent<DoseResponseUpdateEvent>().Subscribe(a => published.Add((DoseResponseMeasurement)a.GraphLineSeries), true);

            TitrationViewModel vm = Open(TitrationAssay()).LocalViewModel;

            // Group key 2 is the 1 µM group, and its rates are well 1's values, 10 then 20.
            double[] lowRates = OnUi(() => vm.LineChartPrimarySeries.Single(g => g.Key == 2).Data.Select(p => p.Data2).ToArray());
            AssertValues(new[] { 10.0, 20.0 }, lowRates);

            DoseDataPoint[] points = OnUi(() => vm.DoseResponseMeasurements[0].CompoundDataSet.Single().DoseResponseData.ToArray());
            // The doses come out in molar: 1 µM becomes 1e-6 and 5 µM becomes 5e-6, compared to 15
            // decimal places.
            AssertValues(new[] { 1e-6, 5e-6 }, points.Select(p => p.Dose).ToArray(), 15);
            Assert.All(points, p => Assert.Equal("M", p.DoseUnit));
            // Each measurement lists the response for 1 µM first: measurement 1 gives 10 and 20,
            // measurement 2 gives 20 and 40.
            double[] first = Responses(vm, 1), second = Responses(vm, 2);
            AssertValues(new[] { 10.0, 20.0 }, first);
            AssertValues(new[] { 20.0, 40.0 }, second);

            Assert.Equal(5e-6, OnUi(() => vm.DoseSettings.HighDose), 12);
            Assert.Equal("Dose (M)", OnUi(() => vm.DoseSettings.XAxisTitle));
            Assert.Equal(1, OnUi(() => vm.SelectedMeasurementNumber));
            // The last update published is for measurement 1, the measurement that is selected
            // after opening.
            Assert.Equal(1, published.Last().MeasurementNumber);
        }

        [Fact]
        public void TheDoseAxisStartsADecadeBelowTheLowestDoseAndEndsTenPercentAboveTheHighest()
        {
            TitrationViewModel vm = Open(TitrationAssay()).LocalViewModel;

            // The low end is one decade below the lowest dose, 1e-6 / 10 = 1e-7, and the auto
            // maximum is 5e-6 × 1.1 = 5.5e-6.
            Assert.Equal(1e-7, OnUi(() => vm.DoseSettings.LowDose), 15);
            Assert.Equal(5.5e-6, OnUi(() => vm.DoseSettings.XAutoMax), 15);
            Assert.Equal(NumericScaleMode.Logarithmic, OnUi(() => vm.DoseSettings.XAxisType));
        }

        /// <summary>The bar chart starts by well: background 2, the 1 µM well 10, the 5 µM well 20.</summary>
        private TitrationViewModel OpenBars()
        {
            TitrationViewModel vm = Open(TitrationAssay()).LocalViewModel;
            // There is one bar per well: background, 1 µM and 5 µM. The wait lasts until all three
            // bars hold a positive value.
            WaitFor(() => vm.BarChartData.Count == 3 && vm.BarChartData.All(b => b.BarChartData.Data2 > 0));
            return vm;
        }

        [Fact]
        public void TheBarChartAxisEndsAtTheTallestBar()
        {
            TitrationViewModel vm = OpenBars();

            // The tallest bar is the 5 µM well at 20, so the axis scale is 20.
            Assert.Equal(20.0, OnUi(() => vm.BarChartAxisScale), 9);
        }

        [Fact]
        public void ExcludingAWellHidesItsBarAndIncludingItShowsItAgain()
        {
            TitrationViewModel vm = OpenBars();

            // Bars are keyed by well number, so excluding well 1 hides only the bar with key 1.
            OnUi(() => vm.SetWellExclusion(vm.Wells[1], true));
            Assert.False(OnUi(() => vm.BarChartData.Single(b => b.Key == 1).IsVisible));
            Assert.True(OnUi(() => vm.BarChartData.Single(b => b.Key == 2).IsVisible));

            OnUi(() => vm.SetWellExclusion(vm.Wells[1], false));
            Assert.True(OnUi(() => vm.BarChartData.Single(b => b.Key == 1).IsVisible));
        }

        [Fact]
        public void TheCompoundListSelectsACompoundOfItsOwnAssayOnly()
        {
            TitrationViewModel vm = Open(TitrationAssay()).LocalViewModel;
            var state = program.Events.GetEvent<CompoundStateEvent>();

            // The event names another assay, so it selects nothing and clear-all has nothing to
            // clear.
            OnUi(() => state.Publish(new CompoundStateEventArgs(false, true, "Cpd", "Other")));
            Assert.False(OnUi(() => vm.TitrateCompounds.Single().IsSelected));
            Assert.False(OnUi(() => vm.ClearAllSelectionsCommand.CanExecute(null)));

            // The same event with the view's own assay name selects the compound.
            OnUi(() => state.Publish(new CompoundStateEventArgs(false, true, "Cpd", vm.AssayName)));
            Assert.True(OnUi(() => vm.TitrateCompounds.Single().IsSelected));
            Assert.True(OnUi(() => vm.ClearAllSelectionsCommand.CanExecute(null)));

            OnUi(() => vm.ClearAllSelectionsCommand.Execute(null));
            Assert.False(OnUi(() => vm.TitrateCompounds.Single().IsSelected));
        }

        [Fact]
        public void TheSavedViewKeepsItsDoseAxisAndSelectedGroups()
        {
            VisualizationViewModel view = Open(TitrationAssay());
            string data = OnUi(() =>
            {
                view.LocalViewModel.DoseSettings.XAxisType = NumericScaleMode.Linear;
                // Key 3 is the 5 µM group; its selection and the linear axis are set and
                // serialized on the UI thread.
                view.LocalViewModel.GroupRateData.Single(g => g.Key == 3).IsSelected = true;
                return view.Serialize();
            });

            // The saved analyte (ECAR) is none of the view's own rates, so the reopened view shows its
            // first rate, which the program's calculation service doesn't compute: no data is awaited.
            var again = container.GetExportedValue<VisualizationViewModel>();
            XfeAssay assay = TitrationAssay();
            OnUi(() =>
            {
                // The saved state is restored onto a fresh view first, and only then does the view
                // get the assay and initialize.
                again.Deserialize(again.ViewId, data);
                again.SetAssay(assay);
                again.InitializeView(null, string.Empty, 1);
            });

            Assert.Equal(NumericScaleMode.Linear, OnUi(() => again.LocalViewModel.DoseSettings.XAxisType));
            Assert.True(OnUi(() => again.LocalViewModel.GroupRateData.Single(g => g.Key == 3).IsSelected));
        }

        [Fact]
        public void TheReportTemplateLoadsFromThePartAndItsFieldsAreFilledByTheView()
        {
            XfeAssay assay = TitrationAssay();
            assay.Name = "Dose run";
            TitrationViewModel vm = Open(assay).LocalViewModel;
            // The template bytes are read by reflection from the non-public static Titration
            // property of the view's resources.
            var template = (byte[])typeof(TitrationViewModel).Assembly.GetType("Xfe.View.Titration.Properties.Resources")
                .GetProperty("Titration", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // The view's GetProperty is bound as the delegate that fills each field of the
            // template.
            var getProperty = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), vm, "GetProperty");

            // As Publish fills it; the pictures are WPF renderings, so none is drawn here.
            byte[] report = OnUi(() => DocxHelper.CreateReport(template, (name, width, height) => null, getProperty));

            // The report is opened read-only from memory.
            using (var doc = WordprocessingDocument.Open(new MemoryStream(report), false))
            {
                string text = doc.MainDocumentPart.Document.Body.InnerText;
                Assert.Contains("Assay: Dose run", text);
                Assert.Contains("Normalization: Off", text);
                // The test treats any remaining brace as a field the view left unfilled.
                Assert.DoesNotContain("{", text);
            }
        }
    }
}
