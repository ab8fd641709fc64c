using System.Collections.Generic;
using System.Linq;
using ElvaVex;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Services.Calculation;
using Xunit;
using static Xfe.Services.Calculation.Tests.TestAssay;

namespace Xfe.Services.Calculation.Tests
{
    /// <summary>The rules the rates rest on: rate techniques, offsets, averaging, tick windows and background.</summary>
    public class CalculationRuleTests
    {
        // Well 1 in rate 0 drops unevenly: 0, 1, 2, 3, 6 units at minutes 0..4 (other wells and rate 1 as usual).
        private static readonly double[] Uneven = { 0, 1, 2, 3, 6 };

        public CalculationRuleTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
        }

        [Theory]
        // Two points: (6 - 0) * 5 mmHg / 4 min = 7.5.
        [InlineData(RateTechnique.TwoPoint, 0, 7.5)]
        // Least squares over minutes 0..4 of 0, 5, 10, 15, 30: sum((t - 2)(y - 12)) / sum((t - 2)^2) = 70 / 10 = 7.
        [InlineData(RateTechnique.LinearRegression, 0, 7)]
        // Scaled regression with delta 8 stops at the first tick 8 mmHg or more from the first (minute 2, kept): slope of 0, 5, 10 = 5.
        [InlineData(RateTechnique.ScaledRegression, 8, 5)]
        public void OcrFollowsTheRateTechnique(RateTechnique technique, double delta, double mmHgPerMinute)
        {
            XfeAssay assay = TestAssay.Make(o2Drop: (w, rate, t) => w == 1 && rate == 0 ? 5 * Uneven[t] : O2Drop(w, rate, t));
            assay.AssayDataSet.O2DataModifiers.RateModifier = new RateDataModifier { Technique = technique, Delta = delta, Average = 1 };

            CalculatedResult ocr = O2Calculator.GetOcr(assay, O2CalculationMethod.O2KsvO2, new List<int>());

            Assert.Equal(mmHgPerMinute * OcrPerMmHgPerMinute, ocr.DataMatrix[0][1].Data2, 6);
        }

        [Fact]
        public void ATwoPointOcrOfAWellWhoseO2FallsBelowZeroIsZeroNotThePreviousWellsRate()
        {
            // Well 2 falls 40 mmHg a minute in rate 0, so its last level is 150 - 160 = -10.
            XfeAssay assay = TestAssay.Make(o2Drop: (w, rate, t) => w == 2 && rate == 0 ? 40 * t : O2Drop(w, rate, t));

            CalculatedResult ocr = O2Calculator.GetOcr(assay, O2CalculationMethod.O2KsvO2, new List<int>());

            Assert.Equal(5 * OcrPerMmHgPerMinute, ocr.DataMatrix[0][1].Data2, 6);
            Assert.Equal(0, ocr.DataMatrix[0][2].Data2);
        }

        [Fact]
        public void PointToPointOcrRowsAreStampedAtTheirOwnTicks()
        {
            XfeAssay assay = TestAssay.Make();
            assay.AssayDataSet.RateSpans.Clear();
            assay.AssayDataSet.RateSpans.Add(new RateSpan(0, 9, false));
            O2DataModifiers modifiers = assay.AssayDataSet.O2DataModifiers;
            modifiers.O2CalculationMethod = O2CalculationMethod.StudyOption;
            // Only the times are checked here, so any seven smoothing weights do.
            modifiers.SGA1 = modifiers.SGA2 = modifiers.SGB1 = modifiers.SGB2 = modifiers.Smoothing = Enumerable.Repeat(1.0, 7).ToList();

            CalculatedResult ppocr = O2Calculator.GetPpOcr(assay, O2CalculationMethod.StudyOption, new List<int>());

            // Ticks 3..6 of the ten-minute rate keep a rate once three are trimmed from each end.
            Assert.Equal(new double[] { 3, 4, 5, 6 }, ppocr.DataMatrix.Select(row => row[0].Data1));
        }

        [Theory]
        // Two points: 60 milli-pH / 4 min.
        [InlineData(RateTechnique.TwoPoint, 0, 1, 0, 15)]
        // Offset 1 starts the window at minute 1: (60 - 10) / 3.
        [InlineData(RateTechnique.TwoPoint, 1, 1, 0, 50 / 3.0)]
        // Average 2: means of minutes 0-1 (5) and 3-4 (45), timed from minute 1 to minute 3: 40 / 2.
        [InlineData(RateTechnique.TwoPoint, 0, 2, 0, 20)]
        // Line fit of 0, 10, 20, 30, 60 over minutes 0..4: 140 / 10.
        [InlineData(RateTechnique.LineFit, 0, 1, 0, 14)]
        // Line fit with delta 15 stops before the first tick 15 milli-pH or more from the first (20): fit of 0, 10.
        [InlineData(RateTechnique.LineFitDelta, 0, 1, 15, 10)]
        public void EcarFollowsTheRateTechniqueOffsetAndAverage(RateTechnique technique, int offset, int average, double delta, double milliPhPerMinute)
        {
            XfeAssay assay = TestAssay.Make(milliPhDrop: (w, rate, t) => w == 1 && rate == 0 ? 10 * Uneven[t] : MilliPhDrop(w, rate, t));
            assay.AssayDataSet.pHDataModifiers.RateModifier = new RateDataModifier { Technique = technique, Offset = offset, Average = average, Delta = delta };

            CalculatedResult ecar = PhCalculator.GetEcar(assay);

            Assert.Equal(milliPhPerMinute, ecar.DataMatrix[0][1].Data2, 9);
        }

        [Fact]
        public void ARateWindowTrimmedEmptyByThePlatesStopTicksGivesNoRate()
        {
            XfeAssay assay = TestAssay.Make();
            assay.AssayDataSet.pHDataModifiers.Plate.StopTicks = 4;

            Assert.Empty(PhCalculator.GetEcar(assay).DataMatrix);
        }

        [Fact]
        public void ARateSpanMarkedInvalidIsNotCalculated()
        {
            XfeAssay assay = TestAssay.Make();
            assay.AssayDataSet.RateSpans[1].ValideRate = false;

            CalculatedResult ecar = PhCalculator.GetEcar(assay);

            Assert.Single(ecar.DataMatrix);
            Assert.Equal(10, ecar.DataMatrix[0][1].Data2, 9);
        }

        private static CalculatedResult Rates(CalculatedResultType type, params double[] values)
        {
            var result = new CalculatedResult(type, SourceType.Measured, "Time", UnitOfMeasure.Minute, "OCR", UnitOfMeasure.mmHgPerMinute, "", Enumerable.Repeat(true, values.Length).ToList());
            result.AddData(values.Select((v, w) => new DataPoint(w, 0, 2, v, 0, 0, -1, "", true)).ToList());
            return result;
        }

        [Fact]
        public void BackgroundCorrectionSubtractsTheBackgroundMeanFromO2RatesAndZeroesTheBackgroundWells()
        {
            CalculatedResult corrected = WellCalculator.Calculate(Rates(CalculatedResultType.O2Rate, 4, 6, 20, 30), 4, new List<double>(), 1, new List<int> { 0, 1 });

            Assert.Equal(new double[] { 0, 0, 15, 25 }, corrected.DataMatrix[0].Select(p => p.Data2));
        }

        [Fact]
        public void ARateBaselineLeavesTheBackgroundWellsAt100()
        {
            CalculatedResult baseline = BaselineCalculator.Calculate(Rates(CalculatedResultType.ECAR, 4, 6, 20), BaselineMode.Rate, new List<int> { 0 }, new List<int> { 0 });

            Assert.Equal(new double[] { 100, 100, 100 }, baseline.DataMatrix[0].Select(p => p.Data2));
        }

        [Fact]
        public void BackgroundCorrectionLeavesOtherResultTypesAlone()
        {
            CalculatedResult corrected = WellCalculator.Calculate(Rates(CalculatedResultType.ECAR, 4, 6, 20), 3, new List<double>(), 1, new List<int> { 0 });

            Assert.Equal(new double[] { 4, 6, 20 }, corrected.DataMatrix[0].Select(p => p.Data2));
        }
    }
}
