/*
 * Checks the OCR vs. ECAR view as the analysis frame shows it, with VisualizationViewModel and
 * OcrVsEcarViewModel composed over the analysis program's container. Open sets the error
 * correction and display mode, sets a fresh test assay, initializes, and waits for every series to
 * hold one point. Each point has ECAR as Data1 and OCR as Data2 for the selected measurement, and
 * the expected OCR values come from the shared O2Slope table through Ocr. Other tests cover
 * selection, exclusion, flagging, report filling and session round trips against the view model
 * and the assay.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using DocumentFormat.OpenXml.Packaging;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Helpers;
using Xfe.View.AnalyzeBase.Tests;
using Xunit;
using static Xfe.Services.Calculation.Tests.TestAssay;
using static Xfe.View.AnalyzeBase.Tests.AnalysisProgram;

namespace Xfe.View.OcrVsEcar.Tests
{
    /// <summary>
    /// The test assay (background well 0 in group 1; sample wells 1 and 2 in group 2; two
    /// measurements) opened in the OCR vs. ECAR view as the analysis frame opens it. ECAR of wells
    /// 0, 1, 2 is 2, 10, 20 in measurement 1 and twice that in measurement 2; OCR is O2Slope times
    /// OcrPerMmHgPerMinute, doubled in measurement 2.
    /// </summary>
    public class OcrVsEcarTests
    {
        private readonly CompositionContainer container;

        public OcrVsEcarTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            var program = AnalysisProgram.Start();
            container = new CompositionContainer(new TypeCatalog(typeof(VisualizationViewModel), typeof(OcrVsEcarViewModel)), program.Container);
        }

        /// <summary>
        /// OCR grows linearly with the measurement number, so measurement 2 gives twice
        /// O2Slope[well] times OcrPerMmHgPerMinute.
        /// </summary>
        private static double Ocr(int well, int measurement = 1) => O2Slope[well] * measurement * OcrPerMmHgPerMinute;

        /// <summary>
        /// The view taken from the program, the chart shown by group (or by well), then the assay set
        /// and the view initialized; waits until every series has its point.
        /// </summary>
        private VisualizationViewModel Open(SourceType display = SourceType.Group, VisualizationViewModel view = null, bool points = true)
        {
            view = view ?? container.GetExportedValue<VisualizationViewModel>();
            OcrVsEcarViewModel vm = view.LocalViewModel;
            XfeAssay assay = NewAssay();
            // The instrument's configured pressure, which the program's configuration gives.
            assay.AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure = 760;
            OnUi(() =>
            {
                // With no error correction, group points are plain means, as the expected values
                // assume. The display mode is chosen before SetAssay so the first chart is already
                // grouped that way.
                vm.SelectedErrorCorrection = ErrorType.None;
                vm.SelectectedDisplayMode = vm.AvailableDisplayModes.First(m => m.SourceType == display);
                view.SetAssay(assay);
                view.InitializeView(null, string.Empty, 1);
            });
            // Each series must hold exactly one point with a real OCR and a non-zero ECAR. Passing
            // points as false skips this wait for a restored view whose chart need not meet it.
            if (points)
                WaitFor(() => vm.LineChartPrimarySeries.Count > 0 && vm.LineChartPrimarySeries.All(s => s.Data.Count == 1 && !double.IsNaN(s.Data[0].Data2) && s.Data[0].Data1 != 0));
            return view;
        }

        private static double[] Point(OcrVsEcarViewModel vm, int key)
        {
            return OnUi(() =>
            {
                // Both Single calls throw if the key is missing or the series holds other than one
                // point.
                var p = vm.LineChartPrimarySeries.Single(s => s.Key == key).Data.Single();
                return new[] { p.Data1, p.Data2 };
            });
        }

        private static void AssertPoint(double ecar, double ocr, double[] point)
        {
            Assert.Equal(ecar, point[0], 6);
            Assert.Equal(ocr, point[1], 6);
        }

        [Fact]
        public void OpeningTheAssayGivesEachGroupItsEcarAgainstItsOcr()
        {
            OcrVsEcarViewModel vm = Open().LocalViewModel;

            Assert.Equal(new[] { 1, 2 }, OnUi(() => vm.LineChartPrimarySeries.Select(s => s.Key).OrderBy(k => k).ToArray()));
            // Group 2 is wells 1 and 2, giving an ECAR mean of (10 + 20) / 2 = 15 and an OCR equal
            // to the mean of their two OCRs. Group 1 holds only the background well 0.
            AssertPoint(15, (Ocr(1) + Ocr(2)) / 2, Point(vm, 2));     // the sample group's means
            AssertPoint(2, Ocr(0), Point(vm, 1));
        }

        /// <summary>
        /// The report template the view publishes, from the part's resources, filled as Publish
        /// fills it (the pictures need WPF and are left as they are).
        /// </summary>
        [Fact]
        public void TheReportTemplateIsFilledWithTheViewsFields()
        {
            OcrVsEcarViewModel vm = Open().LocalViewModel;
            vm.Assay.Name = "Energy assay";
            // The template is read by reflection from the non-public Resources class, and
            // GetProperty is the view model's non-public field lookup. CreateReport uses both to
            // fill the template, with a null picture for every image.
            var template = (byte[])typeof(OcrVsEcarViewModel).Assembly.GetType("Xfe.View.OcrVsEcar.Properties.Resources")
                .GetProperty("ocrvsecar", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            MethodInfo getProperty = typeof(OcrVsEcarViewModel).GetMethod("GetProperty", BindingFlags.NonPublic | BindingFlags.Instance);

            byte[] report = OnUi(() => DocxHelper.CreateReport(template, (name, width, height) => null, field => (string)getProperty.Invoke(vm, new object[] { field })));

            using (var document = WordprocessingDocument.Open(new MemoryStream(report), false))
            {
                string text = document.MainDocumentPart.Document.Body.InnerText;
                Assert.Contains("Assay: Energy assay", text);
                Assert.Contains("Error: None", text);
                // Every placeholder must have been replaced, so no brace is left in the body text.
                Assert.DoesNotContain("{", text);
            }
        }

        [Fact]
        public void TheSelectedMeasurementChoosesThePointOfEachGroup()
        {
            OcrVsEcarViewModel vm = Open().LocalViewModel;

            // Measurement 2 doubles every value, moving group 2 to ECAR 30 and to the mean of the
            // doubled OCRs.
            OnUi(() => vm.SelectedMeasurementNumber = 2);

            AssertPoint(30, (Ocr(1, 2) + Ocr(2, 2)) / 2, Point(vm, 2));
        }

        [Fact]
        public void ShownByWellEachWellIsItsOwnPoint()
        {
            OcrVsEcarViewModel vm = Open(SourceType.Well).LocalViewModel;

            // Shown by well, the background well 0 gets its own series too, so the keys are 0, 1,
            // 2.
            Assert.Equal(new[] { 0, 1, 2 }, OnUi(() => vm.LineChartPrimarySeries.Select(s => s.Key).OrderBy(k => k).ToArray()));
            AssertPoint(10, Ocr(1), Point(vm, 1));
            AssertPoint(20, Ocr(2), Point(vm, 2));
            // Each well's series is labelled with the well's name, as the graph data export writes it.
            Assert.Equal(OnUi(() => vm.Wells[2].WellText), OnUi(() => vm.LineChartPrimarySeries.Single(s => s.Key == 2).Tag));
        }

        [Fact]
        public void SelectingAWellLeavesItsGroupMatesUnselected()
        {
            OcrVsEcarViewModel vm = Open(SourceType.Well).LocalViewModel;

            // Selecting well 1 leaves well 2 and its series unselected, though both wells are in
            // group 2.
            OnUi(() => vm.WellSelection(1, true));

            Assert.True(OnUi(() => vm.Wells[1].IsSelected));
            Assert.False(OnUi(() => vm.Wells[2].IsSelected));
            Assert.False(OnUi(() => vm.LineChartPrimarySeries.Single(s => s.Key == 2).IsSelected));
        }

        [Fact]
        public void AGroupWhoseWellsAreAllExcludedLeavesTheChart()
        {
            OcrVsEcarViewModel vm = Open().LocalViewModel;

            OnUi(() =>
            {
                // Excluding both sample wells empties group 2, which leaves the chart while group
                // 1 (well 0) stays.
                vm.Exclude(1, true);
                vm.Exclude(2, true);
            });

            WaitFor(() => vm.LineChartPrimarySeries.All(s => s.Key != 2));
            Assert.Equal(new[] { 1 }, OnUi(() => vm.LineChartPrimarySeries.Select(s => s.Key).ToArray()));
        }

        [Fact]
        public void WithMeasurementDetailsEachGroupGetsItsOcrMeanThenItsEcarMean()
        {
            OcrVsEcarViewModel vm = Open().LocalViewModel;

            // With measurement details on, GroupMean holds the OCR mean and GroupMean2 the ECAR
            // mean. The wait watches GroupMean2 because it is filled after the measurement change.
            OnUi(() => vm.GroupSettings.ShowMeasurmentDetails = true);
            OnUi(() => vm.SelectedMeasurementNumber = 2);

            WaitFor(() => vm.GroupRateData.Any(g => g.Key == 2 && g.GroupMean2 != 0));
            IChartGroup sample = OnUi(() => vm.GroupRateData.Single(g => g.Key == 2));
            Assert.Equal((Ocr(1, 2) + Ocr(2, 2)) / 2, sample.GroupMean, 6);
            Assert.Equal(30, sample.GroupMean2, 9);
        }

        [Fact]
        public void FlaggingAWellMarksItOnBothPlatesAndInTheAssayAndUnflaggingClearsIt()
        {
            OcrVsEcarViewModel vm = Open().LocalViewModel;

            // A2 is the well at index 1. Flagging it marks the assay plate, both the OCR and ECAR
            // well lists, and the WellFlags dictionary, and unflagging removes the dictionary
            // entry.
            OnUi(() => vm.SetFlag("A2", true, true));
            Assert.True(OnUi(() => vm.Assay.Plate.Wells[1].Flag));
            Assert.Equal(Flag.FlaggedOnFault, OnUi(() => vm.OcrWells[1].WellFlag));
            Assert.Equal(Flag.FlaggedOnFault, OnUi(() => vm.EcarWells[1].WellFlag));
            Assert.True(OnUi(() => vm.Assay.AssayDataSet.WellFlags.ContainsKey("A2")));

            OnUi(() => vm.SetFlag("A2", false, true));
            Assert.Equal(Flag.NotFlagged, OnUi(() => vm.OcrWells[1].WellFlag));
            Assert.False(OnUi(() => vm.Assay.AssayDataSet.WellFlags.ContainsKey("A2")));
        }

        [Fact]
        public void AWellOutsideThePlateIsNotFlagged()
        {
            OcrVsEcarViewModel vm = Open().LocalViewModel;

            // B1 matches no well of the test plate, so nothing on the plate is flagged and
            // WellFlags stays empty.
            OnUi(() => vm.SetFlag("B1", true, true));

            Assert.DoesNotContain(true, OnUi(() => vm.Assay.Plate.Wells.Select(w => w.Flag).ToArray()));
            Assert.Empty(OnUi(() => vm.Assay.AssayDataSet.WellFlags));
        }

        [Fact]
        public void TheSessionKeepsTheSecondDataTypeAndTheBackgroundCorrection()
        {
            VisualizationViewModel view = Open();
            // The test uses the opposite of the opening value, so the restore has to carry a real
            // change.
            bool correction = !OnUi(() => view.LocalViewModel.IsBackgroundCorrectionOn);
            string data = OnUi(() =>
            {
                view.LocalViewModel.SelectedDataType = view.LocalViewModel.AvailableDataTypes.First(t => t.CalculationType == CalculationType.Per);
                view.LocalViewModel.IsBackgroundCorrectionOn = correction;
                return view.Serialize();
            });

            var again = container.GetExportedValue<VisualizationViewModel>();
            again.Deserialize(again.ViewId, data);
            // Points is passed as false because the restored settings need not give the one-point
            // series that Open waits for.
            Open(SourceType.Group, again, false);

            Assert.Equal(CalculationType.Per, OnUi(() => again.LocalViewModel.SelectedDataType.CalculationType));
            Assert.Equal(correction, OnUi(() => again.LocalViewModel.IsBackgroundCorrectionOn));
        }
    }
}
