/*
 * These tests open two analysis views, the well image viewer and QuickView2, through a child
 * container that exports their types and takes everything else from the program's container. Open
 * selects the ECAR rate, gives the assay and initializes on the UI thread, then waits until both
 * groups have a rate for each of the two measurements. The tests check the plate the viewer shows
 * and whether QuickView2's background correction survives a serialize and reopen.
 */
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Interfaces;
using Xfe.View.AnalyzeBase;
using Xfe.View.AnalyzeBase.Tests;
using Xfe.View.AnalyzeBase.ViewModel;
using Xunit;
using static Xfe.View.AnalyzeBase.Tests.AnalysisProgram;

namespace Xfe.Views.Tests
{
    /// <summary>
    /// The test assay (background group 1, sample group 2, two measurements) opened in the views
    /// as the analysis frame opens them: taken from the container, given the assay, initialized.
    /// </summary>
    public class ViewsTests
    {
        private readonly CompositionContainer container;

        public ViewsTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            var program = AnalysisProgram.Start();
            container = new CompositionContainer(new TypeCatalog(
                typeof(View.WellImageViewer.VisualizationViewModel), typeof(View.WellImageViewer.WellImageViewerViewModel),
                typeof(View.QuickView2.VisualizationViewModel), typeof(View.QuickView2.QuickView2ViewModel)), program.Container);
        }

        /// <summary>
        /// Callers pass a typed null to fix T; for a null view a new one is taken from the
        /// container, while a restored view is reused.
        /// </summary>
        private T Open<T>(XfeAssay assay, T view = null) where T : VisualizationBaseViewModel
        {
            view = view ?? container.GetExportedValue<T>();
            AnalyzeBaseViewModel vm = view.ViewModel;
            OnUi(() =>
            {
                vm.SelectedDataType = vm.AvailableDataTypes.First(t => t.CalculationType == CalculationType.Ecar);
                view.SetAssay(assay);
                view.InitializeView(null, string.Empty, 1);
            });
            // Two groups with two points each means background and sample are both loaded for both
            // measurements.
            WaitFor(() => vm.GroupRateData.Count == 2 && vm.GroupRateData.All(g => g.Data.Count == 2));
            return view;
        }

        [Fact]
        public void TheWellImageViewerShowsThePlateOfTheOpenedAssay()
        {
            var view = Open(NewAssay(), (View.WellImageViewer.VisualizationViewModel)null);

            Assert.Same(view.VM, view.ViewModel);
            Assert.Equal(view.VM.Wells.Count, view.VM.PlateSize);
            Assert.Equal(HeatMapOptions.HeatMapNone, view.VM.SelectedHeatMapOption);
        }

        [Fact]
        public void QuickView2KeepsItsBackgroundCorrectionInTheSession()
        {
            var view = Open(NewAssay(), (View.QuickView2.VisualizationViewModel)null);
            // The current value is inverted, so the check only passes if the restored view takes
            // the saved value, whatever the default is.
            bool correction = !view.VM.IsBackgroundCorrectionOn;
            string data = OnUi(() =>
            {
                view.VM.IsBackgroundCorrectionOn = correction;
                return view.Serialize();
            });

            var again = container.GetExportedValue<View.QuickView2.VisualizationViewModel>();
            // The saved data is restored before the view is opened, so the setting is already in
            // place when the view gets the assay.
            again.Deserialize(again.ViewId, data);
            Open(NewAssay(), again);

            Assert.Equal(correction, again.VM.IsBackgroundCorrectionOn);
        }
    }
}
