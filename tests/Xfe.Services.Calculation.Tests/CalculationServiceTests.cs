/*
 * Composes the calculation part through MEF, loads a hand-built three-well assay into the exported
 * IAssayCalculationService, sets up the calculator it hands back, and checks the data that
 * Calculation.GetData awaits from the calculator's callback. xUnit builds a new instance for each
 * test, so each test gets its own container, disposed afterwards. Well 0 is the background group
 * and wells 1 and 2 the sample group. The expected values are worked by hand from TestAssay's
 * per-well slopes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;
using static Xfe.Services.Calculation.Tests.TestAssay;

namespace Xfe.Services.Calculation.Tests
{
    /// <summary>The analysis jobs: an assay loaded into the exported IAssayCalculationService and its data asked for.</summary>
    public class CalculationServiceTests : IDisposable
    {
        private readonly CompositionContainer container;
        private readonly IAssayCalculationService service;

        public CalculationServiceTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            // Compose adds NoConfiguration, whose Get returns the default for every setting; the
            // proton efflux tests depend on that.
            container = Calculation.Compose();
            service = container.GetExportedValue<IAssayCalculationService>();
        }

        public void Dispose()
        {
            container.Dispose();
        }

        /// <summary>
        /// LoadAssay must come before GetCalculator, and the settings go onto the calculator it
        /// returns. With the default Well source, each measurement holds one point per well, and
        /// its SeriesID is the well index that Calculation.Value looks up.
        /// </summary>
        private ICalculationParameter Load(XfeAssay assay, CalculationType type, SourceType source = SourceType.Well)
        {
            service.LoadAssay(assay);
            ICalculationParameter cp = service.GetCalculator();
            cp.DataType = type;
            cp.Source = source;
            return cp;
        }

        [Fact]
        public void OcrOfEachRateIsTheTwoPointO2SlopeTimesVolumeAndDissolvedO2()
        {
            // Worked case: well 2 in rate 1 falls 8 * 2 = 16 mmHg a minute, so 16 * 2.8239490813 =
            // 45.18318530, checked to 6 decimals.
            CalculatedData data = Calculation.GetData(Load(TestAssay.Make(), CalculationType.Ocr));

            Assert.Equal(SourceType.Well, data.SourceType);
            // One key per RateSpan in TestAssay: ticks 0..4 and 5..9.
            Assert.Equal(new[] { 0, 1 }, data.Keys.OrderBy(k => k));
            for (int rate = 0; rate < 2; rate++)
            {
                for (int well = 0; well < 3; well++)
                {
                    // (level at first tick - level at last tick) / 4 minutes, converted to a rate.
                    Assert.Equal(O2Slope[well] * (rate + 1) * OcrPerMmHgPerMinute, Calculation.Value(data, rate, well), 6);
                }
                // Stamped at the middle tick of the rate: minute 2 and minute 7.
                Assert.All(data[rate], p => Assert.Equal(rate * 5 + 2, p.Data1, 9));
            }
        }

        [Fact]
        public void EcarOfEachRateIsTheTwoPointPhDropInMilliPhPerMinute()
        {
            CalculatedData data = Calculation.GetData(Load(TestAssay.Make(), CalculationType.Ecar));

            for (int rate = 0; rate < 2; rate++)
            {
                for (int well = 0; well < 3; well++)
                {
                    // Worked case: well 1 in rate 1 drops 10 * 2 = 20 milli-pH a minute.
                    Assert.Equal(MilliPhSlope[well] * (rate + 1), Calculation.Value(data, rate, well), 9);
                }
            }
        }

        [Fact]
        public void ProtonEffluxIsEcarTimesVolumeBufferFactorAndKVolume()
        {
            XfeAssay assay = TestAssay.Make();
            // A KVolume set on the plate is used in place of the default 1.41.
            assay.AssayDataSet.pHDataModifiers.Plate.KVolume = 1.5;
            var media = new RunningMediaCondition();
            media.RunningMedia.Add(new XFeMedia { BufferFactor = 2.5m });
            // Groups[1] is the sample group, so only wells 1 and 2 get the buffer factor 2.5.
            assay.Groups[1].RunningMediaCondition = media;

            CalculatedData data = Calculation.GetData(Load(assay, CalculationType.Per));

            // Sample wells: ECAR * 2.0 * 2.5 * 1.5; the background well has no buffer factor of its own and the
            // configured one cannot be read, so it takes 0.
            Assert.Equal(10 * 7.5, Calculation.Value(data, 0, 1), 9);
            // Well 2 in rate 0: ECAR 20 * volume 2.0 * 2.5 * 1.5 = 150.
            Assert.Equal(20 * 7.5, Calculation.Value(data, 0, 2), 9);
            // Rate 1 doubles the well's ECAR to 40, so 300.
            Assert.Equal(40 * 7.5, Calculation.Value(data, 1, 2), 9);
            Assert.Equal(0, Calculation.Value(data, 0, 0), 9);
        }

        [Fact]
        public void ProtonEffluxWithoutAKVolumeOrPlateServiceUsesTheDefaultKVolume()
        {
            XfeAssay assay = TestAssay.Make();
            var media = new RunningMediaCondition();
            media.RunningMedia.Add(new XFeMedia { BufferFactor = 2.5m });
            assay.Groups[1].RunningMediaCondition = media;

            // No KVolume on the plate and no plate service to look it up: ECAR * 2.0 * 2.5 * 1.41.
            CalculatedData data = Calculation.GetData(Load(assay, CalculationType.Per));

            // ECAR 20 * 2.0 * 2.5 = 100, then times 1.41 gives 141.
            Assert.Equal(20 * 5 * 1.41, Calculation.Value(data, 0, 2), 9);
        }

        [Fact]
        public void GroupDataIsTheMeanAndStandardDeviationOfTheGroupsWells()
        {
            // With a Group source, each point stands for one group, and its SeriesID is the
            // group's Ordinal: 1 for background, 2 for sample.
            ICalculationParameter cp = Load(TestAssay.Make(), CalculationType.Ecar, SourceType.Group);
            cp.ErrorType = ErrorType.StandardDeviation;

            CalculatedData data = Calculation.GetData(cp);

            IDataPoint sample = data[1].Single(p => p.SeriesID == 2);
            // In rate 1 the sample wells have ECAR 20 and 40, so the mean is 30.
            Assert.Equal((20 + 40) / 2.0, sample.Data2, 9);
            Assert.Equal(Math.Sqrt(200), sample.DataError2, 9);     // sample SD of 20 and 40
            // The background group has only well 0, whose rate 1 ECAR is 2 * 2 = 4.
            Assert.Equal(4, data[1].Single(p => p.SeriesID == 1).Data2, 9);
        }

        [Fact]
        public void CvMeanValuesGiveTheErrorAndMeanOfEachGroupForOneMeasurement()
        {
            ICalculationParameter cp = Load(TestAssay.Make(), CalculationType.Ecar, SourceType.Group);
            cp.ErrorType = ErrorType.StandardErrorOfMean;
            // Period 0 selects rate 0, where the ECAR values are 2, 10 and 20.
            cp.MeasurementPeriod = 0;
            List<Tuple<double, double>> values = null;
            using (var done = new ManualResetEventSlim())
            {
                // The wait is bounded, so a callback that never comes fails the test instead of
                // hanging it.
                cp.CalculateCvMeanValues(v => { values = v; done.Set(); });
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            }

            // Groups 1 (background: 2) and 2 (10 and 20: mean 15, SEM = 7.0711 / sqrt 2 = 5).
            Assert.Equal(2, values.Count);
            Assert.Equal(0, values[0].Item1, 9);
            Assert.Equal(2, values[0].Item2, 9);
            Assert.Equal(5, values[1].Item1, 9);
            Assert.Equal(15, values[1].Item2, 9);
        }

        [Fact]
        public void NormalizationDividesByTheWellsValueTimesTheFactorAndAZeroMarksTheWellInvalid()
        {
            ICalculationParameter cp = Load(TestAssay.Make(), CalculationType.Ecar);
            // Factor 2.0, with one normalization value per well in well order.
            cp.SetNormalizationRates(2.0, new List<double> { 5, 4, 0 });

            CalculatedData data = Calculation.GetData(cp);

            // Well 0 was given 5 but reports 0.
            Assert.Equal(0, cp.NormalizationValues[0]);     // a background well is never normalized
            // Well 1 in rate 0: ECAR 10 / 4 * 2.0 = 5.
            Assert.Equal(10 / 4.0 * 2.0, Calculation.Value(data, 0, 1), 9);
            // Well 2 was given 0, so its point keeps a value of 0 and is flagged invalid.
            IDataPoint zero = data[0].Single(p => p.SeriesID == 2);
            Assert.Equal(0, zero.Data2);
            Assert.False(zero.Valid);
        }

        [Fact]
        public void RateBaselineGivesEachRateAsAPercentOfTheBaselineRate()
        {
            ICalculationParameter cp = Load(TestAssay.Make(), CalculationType.Ecar);
            cp.BaselineMode = BaselineMode.Rate;
            // Rate 0 serves as the baseline for every rate.
            cp.SetBaseLineRates(new List<int> { 0 });

            CalculatedData data = Calculation.GetData(cp);

            // Rate 0 is its own baseline, so it gives exactly 100.
            Assert.Equal(100, Calculation.Value(data, 0, 1), 9);
            Assert.Equal(200, Calculation.Value(data, 1, 1), 9);     // (20 - 10) / 10 * 100 + 100
        }

        [Fact]
        public void TooFewTicksForARateGiveAnUndefinedResultAndNoError()
        {
            XfeAssay assay = TestAssay.Make();
            assay.AssayDataSet.RateSpans.Clear();
            // A span of a single tick leaves the two-point technique no second tick to work with.
            assay.AssayDataSet.RateSpans.Add(new RateSpan(0, 0, false));

            Exception error;
            CalculatedData data = Calculation.GetData(Load(assay, CalculationType.Ecar), out error);

            Assert.Null(error);
            // The callback still delivers a data object, but it has an Unknown source and no
            // measurements.
            Assert.Equal(SourceType.Unknown, data.SourceType);
            Assert.Empty(data);
        }

        [Fact]
        public void AnythingButAnXfeAssayIsRefused()
        {
            // Assert.Throws matches the exact type, so this passes only if LoadAssay throws a
            // plain Exception, not a subclass.
            Exception error = Assert.Throws<Exception>(() => service.LoadAssay(null));
            Assert.Equal("Assay is not valid", error.Message);
        }
    }
}
