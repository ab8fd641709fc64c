using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Injections;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Media;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Pretreatments;
using Xfe.View.PropertyPanes.ViewModel;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>What a fresh configuration gives, read by the screens that act on it, from the program's start.</summary>
    public class ConfigurationDefaultTests
    {
        [Fact]
        public void TheDesignsConditionsOfferTheConcentrationUnitsAndTheBufferRanges() => TheProgram.Run(Conditions);

        [Fact]
        public void ANormalizationByCellCountOnA96WellAssayTakesThe96WellFactor() => TheProgram.Run(Normalization);

        [Fact]
        public void AQCAssaysResultIsSavedInTheQCFolder() => TheProgram.Run(QCResult);

        private static readonly string[] Units = { "mM", "µM", "nM", "pM", "µg/ml" };

        /// <summary>
        /// A new XFe96 assay's conditions as the design's conditions page makes them (083 AssayStrategiesViewModel, whose own
        /// unit list is read the same way; it holds a WPF tree item and does not load under Mono): the concentration units,
        /// the library's list, for a port's injection and a pretreatment; a medium whose editor keeps the buffer capacity and
        /// factor in their ranges (the editor's clamp is WPF code-behind: its rule is checked on the values it reads).
        /// </summary>
        private static void Conditions()
        {
            TheProgram.Start();
            OfferTheUnitsAndTheRanges(PreferenceTests.NewAssay());
        }

        /// <summary>After the start, which loads the tests' WPF copies that the conditions' view models name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OfferTheUnitsAndTheRanges(XfeAssay assay)
        {
            var injections = new InjectionStrategyViewModel(assay, assay.AssayStrategies.InjectionStrategy);
            injections.AddCondition();
            PortLocationViewModel port = ((InjectionConditionDetailViewModel)injections.Conditions.Last()).PortA;
            Assert.Equal(Units, port.UnitsOfMeasure.Select(u => u.Item1));
            port.AddInjectionCommand.Execute(null);
            Assert.Equal(Units, port.Injections.Single().UnitsOfMeasure);

            var pretreatments = new PreTreatmentStrategyViewModel(assay, assay.AssayStrategies.PretreatmentStrategy);
            pretreatments.AddCondition();
            Assert.Equal(Units, ((PretreatmentConditionDetailViewModel)pretreatments.Conditions.Last()).UnitsOfMeasure);

            var media = new RunningMediaStrategyViewModel(assay, assay.AssayStrategies.RunningMediaStrategy);
            media.AddCondition();
            RunningMediaViewModel medium = ((RunningMediaConditionViewModel)media.Conditions.Last()).Media.Single();
            // RunningMediaEditorView's LostFocus: a value below Min or above Max is replaced by that bound.
            Assert.True(0.5m >= medium.BufferCapacityMin && 0.5m <= medium.BufferCapacityMax, medium.BufferCapacityMin + ".." + medium.BufferCapacityMax);
            Assert.True(2m > medium.BufferCapacityMax);
            Assert.True(5m >= medium.BufferFactorMin && 5m <= medium.BufferFactorMax, medium.BufferFactorMin + ".." + medium.BufferFactorMax);
        }

        /// <summary>
        /// The imaging database the general page names holds the plate's cell counts; the analysis' normalization pane
        /// imports them for a 96-well assay as whole-well counts (× the XFe96 factor) with the default scale factor.
        /// </summary>
        private static void Normalization()
        {
            TheProgram.Start();
            TheProgram.Get<IConfigureDatabase>().PathToDatabaseFile = Path.GetFullPath("Cyclone.cyclonedb");
            var images = TheProgram.Get<ICycloneDataService>();
            images.ScanPlate(new Vortex.Client.Domain.Plate { Barcode = "P96", Name = "P96" });
            images.AddCount("P96", "B03", 100);

            var assay = PreferenceTests.NewAssay();
            assay.PlateBarcode = "P96";
            var cells = new WellGroup { GroupName = "Cells", Ordinal = 2 };
            assay.Groups.Add(cells);
            assay.Plate.Wells[14].ParentGroup = cells;
            var pane = TheProgram.Get<NormalizationOptionsViewModel>();
            ((IAnalysisPropertyPane)pane).SetAssay(assay);
            Assert.True(pane.ImportCommand.CanExecute(null));
            pane.ImportCommand.Execute(null);

            Assert.Equal(Math.Round(100 * 3.99), pane.CellCounts[14]);
            Assert.Equal(1000, pane.NormalizationFactor);
        }

        /// <summary>
        /// The XFe96's QC assay, as the QC assay page's design makes it, saved as its run saves it (the review's Run writes
        /// the runtime file, the run's end the result): the result is in the QC folder of a fresh configuration.
        /// </summary>
        private static void QCResult()
        {
            TheProgram.Start();
            var files = TheProgram.Get<IXfeFileManager>();
            IXfeAssay assay = TheProgram.Container.GetExportedValues<IInstrumentType>().Single(i => i.Id == AppAndInstrumentLocator.Xfe96Guid).GetQCAssay("", "");
            Assert.True(files.SaveRuntimeFile(assay));
            files.ConvertRuntimeFileToAnalysisFileAndSaveToAssaysDirectory(assay);

            string folder = TheProgram.Get<IConfigurationService>().Get<string>(ConfigurationSetting.PathToQCReadsSaveFolder);
            Assert.Single(Directory.GetFiles(folder, "QCAssay_*.xflr"));
        }
    }
}
