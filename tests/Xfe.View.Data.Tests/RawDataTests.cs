using System;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using Xfe.View.AnalyzeBase.Tests;
using Xfe.View.Data.ViewModel;
using Xunit;
using static Xfe.View.AnalyzeBase.Tests.AnalysisProgram;

namespace Xfe.View.Data.Tests
{
    /// <summary>
    /// The raw data tab of an assay with raw O2 and pH readings (3 wells, 10 ticks, the first rate
    /// starting at tick 0), taken from the program's MEF container with this part's exports.
    /// </summary>
    public class RawDataTests
    {
        private readonly AnalysisProgram program;

        public RawDataTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            program = AnalysisProgram.Start();
        }

        /// <summary>The test assay with every LED reading of a well at tick t set to 100 * t + well (pH: + 50).</summary>
        private static XfeAssay AssayWithLedReadings()
        {
            XfeAssay assay = NewAssay();
            int tick = 0;
            foreach (PlateTickDataSet plateTick in assay.AssayDataSet.PlateTickDataSets)
            {
                foreach (AnalyteDataSet analyte in plateTick.AnalyteDataSetsByAnalyteName.Values)
                {
                    int offset = 100 * tick + (analyte.AnalyteName == "O2" ? 0 : 50);
                    var values = Enumerable.Range(0, 3).Select(w => offset + w).ToList();
                    analyte.IsValid = true;
                    analyte.LedOnEmissionValues = values.ToList();
                    analyte.LedOffEmissionValues = values.ToList();
                    analyte.LedOnReferenceValues = values.ToList();
                    analyte.LedOffReferenceValues = values.ToList();
                    analyte.LedUseValues = values.Select(v => (double)v).ToList();
                }
                tick++;
            }
            return assay;
        }

        private RawDataViewModel Open(XfeAssay assay)
        {
            var data = new CompositionContainer(new AssemblyCatalog(typeof(RawDataViewModel).Assembly), program.Container);
            var view = data.GetExportedValue<RawDataViewModel>();
            OnUi(() =>
            {
                view.SetAssay(assay);
                view.Refresh();
            });
            return view;
        }

        [Fact]
        public void TheRawDataListsEachWellsO2AndPhReadingsAtEveryTick()
        {
            XfeAssay assay = AssayWithLedReadings();
            RawDataViewModel view = Open(assay);

            WaitFor(() => view.RawData.Count == 30);

            RawDataHeader row = view.RawData.Single(r => r.Tick == 4 && r.Well == 2);
            Assert.Equal("O2", row.AnalyteName);
            Assert.Equal(402, row.O2LedOnEmissionValues);
            Assert.Equal(452, row.PhLedOnEmissionValues);
            Assert.Equal(452.0, row.PhLedUseValues);
            AnalyteDataSet ph = assay.AssayDataSet.PlateTickDataSets[4].AnalyteDataSetsByAnalyteName["pH"];
            Assert.Equal(ph.CorrectedEmissionValues[2], row.PhCorrectedEmissionValues);
            Assert.Equal(TimeSpan.FromMinutes(4), row.TimeStamp);
        }

        [Fact]
        public void TicksBeforeTheFirstRateAddNoRows()
        {
            XfeAssay assay = AssayWithLedReadings();
            assay.AssayDataSet.RateSpans[0] = new RateSpan(3, 4, false);
            RawDataViewModel view = Open(assay);

            WaitFor(() => view.RawData.Count == 21);

            Assert.Equal(3, view.RawData.Min(r => r.Tick));
        }
    }
}
