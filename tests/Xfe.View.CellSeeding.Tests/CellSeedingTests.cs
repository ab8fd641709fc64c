using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Infragistics.Documents.Excel;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xfe.View.AnalyzeBase.Tests;
using Xunit;
using static Xfe.View.AnalyzeBase.Tests.AnalysisProgram;

namespace Xfe.View.CellSeeding.Tests
{
    /// <summary>
    /// The test assay (background group 1, sample group 2 seeded with 20000 HeLa cells; ECAR 10 and 20,
    /// then 20 and 40 in the sample wells) opened in the cell seeding view as the analysis frame opens it.
    /// </summary>
    public class CellSeedingTests
    {
        private readonly AnalysisProgram program;
        private readonly CompositionContainer container;

        public CellSeedingTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            program = AnalysisProgram.Start();
            var plates = new Mock<IXfePlateService>();
            plates.Setup(p => p.OcrTargetMin(It.IsAny<string>())).Returns(20);
            plates.Setup(p => p.OcrTargetMax(It.IsAny<string>())).Returns(160);
            plates.Setup(p => p.EcarTargetMin(It.IsAny<string>())).Returns(10);
            plates.Setup(p => p.EcarTargetMax(It.IsAny<string>())).Returns(90);
            program.Container.ComposeExportedValue(plates.Object);
            container = new CompositionContainer(new TypeCatalog(typeof(VisualizationViewModel), typeof(CellSeedingViewModel)), program.Container);
        }

        private VisualizationViewModel Open(List<double> normalization = null)
        {
            XfeAssay assay = NewAssay();
            WellGroup sample = assay.Groups.Single(g => g.Ordinal == 2);
            sample.BioMaterialCondition = AssayHelper.AddCellLine(assay, "HeLa", "lab", 20);
            // No colour of its own: the marker brush is then not frozen, which Mono's WPF cannot do.
            sample.GroupColor = new byte[0];
            var view = container.GetExportedValue<VisualizationViewModel>();
            CellSeedingViewModel vm = view.VM;
            OnUi(() =>
            {
                view.Initialize();
                vm.SelectectedDisplayMode = vm.AvailableDisplayModes.First(m => m.SourceType == SourceType.Group);
                view.SetAssay(assay);
                view.InitializeView(normalization, normalization == null ? string.Empty : "cells", 1);
            });
            WaitFor(() => vm.EcarRateData.Count == 1 && vm.EcarRateData[0].Data.Count == 1);
            return view;
        }

        [Fact]
        public void TheRatesOfEachSeededGroupArePlottedAtItsDensity()
        {
            CellSeedingViewModel vm = Open().VM;

            // The background group has no cell line, so only the sample group is kept.
            CellSeedingRateData seeded = Assert.Single(vm.CellSeedingData);
            Assert.Equal(2, seeded.Group);
            Assert.Equal("HeLa", seeded.CellLine);
            Assert.Equal(20000, seeded.Density);
            Assert.Equal(30, seeded.ECAR, 9);     // mean of 20 and 40 at the last measurement
            var point = vm.EcarRateData[0].Data.Single();
            Assert.Equal(20, point.Data1, 9);    // in thousands
            Assert.Equal(30, point.Data2, 9);
            // The axis reaches at least the lower plus the upper target, so the target markers show.
            Assert.Equal(100, OnUi(() => vm.EcarSettings.Y1AutoMax), 9);
            Assert.Equal(2, vm.EcarRangeHighlights.Count);
        }

        [Fact]
        public void NormalizedTheRateAxisNamesItsLabelOnceHoweverOftenItIsRedrawn()
        {
            CellSeedingViewModel vm = Open(new List<double> { 3, 5, 4 }).VM;
            OnUi(() => vm.Refresh());
            WaitFor(() => vm.EcarRateData.Count == 1 && vm.EcarRateData[0].Data.Count == 1);

            string title = OnUi(() => vm.EcarSettings.Y1AxisTitle);
            Assert.EndsWith("/cells)", title);
            Assert.Equal(title.IndexOf("cells"), title.LastIndexOf("cells"));
        }

        [Fact]
        public void AChosenDensityIsSavedForTheCellLine()
        {
            CellSeedingViewModel vm = Open().VM;
            Assert.False(OnUi(() => vm.AddCellLineCommand.CanExecute(null)));    // no density chosen yet

            OnUi(() => vm.SelectedCellDensity = 15000m);
            Assert.Equal(new[] { 15.0 }, vm.VerticalLines);
            Assert.True(OnUi(() => vm.AddCellLineCommand.CanExecute(null)));
            OnUi(() => vm.AddCellLineCommand.Execute(null));

            var catalog = Mock.Get(program.Container.GetExportedValue<ICatalogDataService>());
            catalog.Verify(c => c.Save<CellLine>(It.Is<CellLine>(l => l.Name == "HeLa 20K" && l.SeedingDensity == 15000m), false));
        }

        [Fact]
        public void TheReportTemplateIsFilledFromTheView()
        {
            CellSeedingViewModel vm = Open().VM;
            var template = (byte[])typeof(CellSeedingViewModel).Assembly.GetType("Xfe.View.CellSeeding.Properties.Resources")
                .GetProperty("cellseeding", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var getProperty = (Func<string, string>)typeof(CellSeedingViewModel)
                .GetMethod("GetProperty", BindingFlags.NonPublic | BindingFlags.Instance).CreateDelegate(typeof(Func<string, string>), vm);

            // The charts are WPF drawings, so the pictures keep the template's own.
            byte[] report = DocxHelper.CreateReport(template, (name, width, height) => null, getProperty);

            using (var doc = WordprocessingDocument.Open(new MemoryStream(report), false))
            {
                var texts = doc.MainDocumentPart.Document.Body.Descendants<Text>().Select(t => t.Text).ToList();
                Assert.Contains("Cell Line: HeLa", texts);
                Assert.Contains("20000", texts);                     // {Density1}: the seeded group's density
                Assert.Contains("Background Correction: On", texts); // {_BackgroundCorrection}, from the base view
                Assert.DoesNotContain(texts, t => t.Contains("{"));
            }
        }

        [Fact]
        public void TheExportedGraphDataHoldsEachSeededGroupsDensityAndRates()
        {
            CellSeedingViewModel vm = Open().VM;
            Worksheet sheet = new Workbook().Worksheets.Add("Y1 Data");
            CellSeedingRateData seeded = vm.CellSeedingData.Single();

            // The export's own start is a WPF print header, so the sheet is filled as it fills it.
            typeof(CellSeedingViewModel).GetMethod("ExportData", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(vm, new object[] { sheet, "OCR", "ECAR", vm.CellSeedingData });

            // Titles on row 6, "Value" and the error type on row 7, the sample group on row 8.
            Assert.Equal(20000.0, sheet.GetCell("A8").Value);
            Assert.Equal(seeded.OCR, sheet.GetCell("B8").Value);
            Assert.Equal(seeded.OCRSD, sheet.GetCell("C8").Value);
            Assert.Equal(30, (double)sheet.GetCell("D8").Value, 9);
            Assert.Equal(seeded.ECARSD, sheet.GetCell("E8").Value);
        }
    }
}
