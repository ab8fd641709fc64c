/*
 * Checks the normalization pane against the real calculation composition. The constructor adds an
 * event aggregator, a mocked dialog service and a mocked imaging data service to the calculation
 * container, points the service locator at it, loads the test assay, and takes a per-well ECAR
 * calculator. A subscription stands in for the analysis frame: it counts each published
 * normalization event and, for this assay's Guid, passes its values and factor to the calculator.
 * Changes made in the pane reach the rates only through that event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.MefExtensions;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using MIRONO.Client.Domain.Assay.Data;
using System.ComponentModel.Composition;
using Moq;
using Xfe.Services.Calculation.Tests;
using Xfe.View.PropertyPanes.ViewModel;
using Xunit;

namespace Xfe.View.PropertyPanes.Tests
{
    /// <summary>The normalization pane as the analysis frame uses it: values and a scale factor applied through the
    /// view model reach the calculation service (064), whose rates change.</summary>
    public class NormalizationOptionsTests : IDisposable
    {
        private readonly CompositionContainer container;
        private readonly EventAggregator events = new EventAggregator();
        private readonly Mock<IDialogService> dialogs = new Mock<IDialogService>();
        private readonly XfeAssay assay;
        private readonly ICalculationParameter cp;
        private readonly NormalizationOptionsViewModel pane;
        private int published;

        public NormalizationOptionsTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            container = Calculation.Compose();
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(events);
            batch.AddExportedValue(dialogs.Object);
            batch.AddExportedValue(Mock.Of<ICycloneDataService>());
            container.Compose(batch);
            // The pane resolves its services through the static ServiceLocator, so the locator
            // must point at this container before the pane is created.
            ServiceLocator.SetLocatorProvider(() => new MefServiceLocatorAdapter(container));

            assay = TestAssay.Make();
            var service = container.GetExportedValue<IAssayCalculationService>();
            service.LoadAssay(assay);
            cp = service.GetCalculator();
            cp.DataType = CalculationType.Ecar;
            cp.Source = SourceType.Well;

            // What the analysis frame (082) does with the published values: hand them to its calculator.
            events.GetEvent<AssayNormalizationValuesChangeEvent>().Subscribe(e =>
            {
                published++;
                // Item4 and Item3 are handed to SetNormalizationRates in that order, and events
                // for other assays are counted but not applied.
                if (e.Item1 == assay.Guid) cp.SetNormalizationRates(e.Item4, e.Item3);
            });

            pane = new NormalizationOptionsViewModel();
            ((IAnalysisPropertyPane)pane).SetAssay(assay);
        }

        public void Dispose()
        {
            container.Dispose();
        }

        [Fact]
        public void AppliedValuesAndScaleFactorChangeTheRates()
        {
            // Well 1's ECAR in measurement 1 before normalization, which is 10.
            double before = Calculation.Value(Calculation.GetData(cp), 0, 1);

            // With value 5 and factor 2, well 1 goes from 10 to 10 / 5 × 2 = 4, and with value 4,
            // well 2 goes from 20 to 20 / 4 × 2 = 10.
            pane.Records[0].Set(0, 7);       // the background well: never normalized
            pane.Records[0].Set(1, 5);
            pane.Records[0].Set(2, 4);
            pane.NormalizationFactor = 2;
            Assert.True(pane.ApplyChanges());

            CalculatedData data = Calculation.GetData(cp);
            // One ApplyChanges publishes exactly one event.
            Assert.Equal(1, published);
            Assert.Equal(10, before, 9);
            Assert.Equal(10 / 5.0 * 2, Calculation.Value(data, 0, 1), 9);
            Assert.Equal(20 / 4.0 * 2, Calculation.Value(data, 0, 2), 9);
        }

        [Fact]
        public void AScaleFactorOfZeroIsRefusedAndNothingIsApplied()
        {
            pane.Records[0].Set(1, 5);
            pane.NormalizationFactor = 0;

            // A zero factor makes ApplyChanges return false and publish nothing, and it shows a
            // single OK message that names the Scale Factor.
            Assert.False(pane.ApplyChanges());

            Assert.Equal(0, published);
            dialogs.Verify(d => d.ShowMessage(It.Is<string>(m => m.Contains("Scale Factor")), "OK"), Times.Once());
        }

        [Fact]
        public void ImportingCountsThatIncludeAWellInNoGroupMarksThemImportedAndTakesTheImagerFlags()
        {
            // Well 2 is left in no group, and the imager counted cells in it as in the others.
            assay.Plate.Wells[2].ParentGroup = null;
            // A separate container holds imaging mocks that give counts for A01, A02 and A03 and
            // no flags, plus a configuration that returns 1 for every double setting.
            var cyclone = new Mock<ICycloneDataService>();
            cyclone.Setup(c => c.GetCountsForPlate(It.IsAny<string>())).Returns(new Dictionary<string, long> { { "A01", 100 }, { "A02", 200 }, { "A03", 300 } });
            cyclone.Setup(c => c.GetFlags(It.IsAny<string>())).Returns(new Dictionary<string, ImageFlags>());
            var configuration = new Mock<IConfigurationService>();
            configuration.Setup(c => c.Get<double>(It.IsAny<ConfigurationSetting>())).Returns(1);
            var batch = new CompositionBatch();
            batch.AddExportedValue<IEventAggregator>(events);
            batch.AddExportedValue(dialogs.Object);
            batch.AddExportedValue(cyclone.Object);
            batch.AddExportedValue(configuration.Object);
            using (var imaging = new CompositionContainer())
            {
                imaging.Compose(batch);
                // The locator is pointed at this container so the new pane takes these mocks
                // instead of the constructor's.
                ServiceLocator.SetLocatorProvider(() => new MefServiceLocatorAdapter(imaging));
                var importing = new NormalizationOptionsViewModel();
                ((IAnalysisPropertyPane)importing).SetAssay(assay);

                // Although well 2 is in no group, the import asks the imaging service for flags
                // once and turns the import button off.
                importing.ExecuteImport(null);

                cyclone.Verify(c => c.GetFlags(It.IsAny<string>()), Times.Once());
                Assert.False(importing.ImportButtonEnabled);
            }
        }
    }
}
