/*
 * Exercises the run-time calculator taken from a MEF container. Each test builds the shared test
 * assay and may change its calibration, tick data or groups. It then calls Calculate or
 * DoHypoxiaCommand and checks the per-well rows, the per-group points or the O2 modifiers left on
 * the assay. xUnit makes a new instance for each test, so every test composes its own container
 * and disposes of it afterwards. Only the values TestAssay supplies are shared between tests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;
using static Xfe.Services.Calculation.Tests.TestAssay;

namespace Xfe.Services.Calculation.Tests
{
    /// <summary>The run-time job: the exported IRunTimeCalculator as the run monitor calls it.</summary>
    public class RunTimeCalculatorTests : IDisposable
    {
        private readonly CompositionContainer container;
        private readonly IRunTimeCalculator calculator;

        public RunTimeCalculatorTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            container = Calculation.Compose();
            // Taking the calculator from the container gives it the imports it was composed with.
            // The container stays in a field so Dispose can release it after each test.
            calculator = container.GetExportedValue<IRunTimeCalculator>();
        }

        public void Dispose()
        {
            container.Dispose();
        }

        /// <summary>
        /// Casts to the concrete CalculatedResult to reach DataMatrix, which is indexed by row and
        /// then by point position. It throws if a result is any other ICalculatedResult
        /// implementation.
        /// </summary>
        private static List<DataPoint> Row(ICalculatedResult result, int row) => ((CalculatedResult)result).DataMatrix[row];

        [Fact]
        public void RunTimeOcrGivesEachWellsRateAndEachGroupsMeanAndDeviation()
        {
            ICalculatedResult wells = new CalculatedResult(), groups = new CalculatedResult();

            // Both results pass by ref, so the calculator may replace the caller's objects; the
            // asserts read whatever the variables hold afterwards.
            calculator.Calculate(TestAssay.Make(), CalculationType.Ocr, ref wells, ref groups);

            Assert.Equal(8 * 2 * OcrPerMmHgPerMinute, Row(wells, 1)[2].Data2, 6);
            // Group points are found by SeriesID, not by position. Single fails if the row has no
            // point, or more than one, for series 2.
            DataPoint sample = Row(groups, 1).Single(p => p.SeriesID == 2);
            // The two wells' values, 5·2 and 8·2, average to 13, times the unit factor.
            Assert.Equal((5 + 8) * 2 / 2.0 * OcrPerMmHgPerMinute, sample.Data2, 6);
            // The expected deviation is the n−1 standard deviation. For 10 and 16 that is 6/√2 ≈
            // 4.24, where the population form would give 3.
            Assert.Equal(3 * 2 / Math.Sqrt(2) * OcrPerMmHgPerMinute, sample.DataError2, 6);
        }

        [Fact]
        public void AnExcludedWellIsLeftOutOfItsGroup()
        {
            ICalculatedResult wells = new CalculatedResult(), groups = new CalculatedResult();

            // The trailing arguments turn exclusion on and name well 2, so that well's value must
            // not reach the group.
            calculator.Calculate(TestAssay.Make(), CalculationType.Ecar, ref wells, ref groups, true, new List<int> { 2 });

            DataPoint sample = Row(groups, 0).Single(p => p.SeriesID == 2);
            Assert.Equal(10, sample.Data2, 9);
            // With one well left the deviation is exactly 0, so this comparison needs no precision
            // argument.
            Assert.Equal(0, sample.DataError2);
        }

        [Fact]
        public void AWellWhoseO2CalibrationFailedIsFlaggedAndLeftOutOfItsGroup()
        {
            XfeAssay assay = TestAssay.Make();
            // Marks well 2's O2 LED status as failed at index 0 only; every other well keeps its
            // calibration.
            assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[0][2] = CalibrationQuality.Failed;
            ICalculatedResult wells = new CalculatedResult(), groups = new CalculatedResult();

            calculator.Calculate(assay, CalculationType.Ocr, ref wells, ref groups);

            Assert.False(Row(wells, 0)[2].Valid);
            Assert.True(Row(wells, 0)[1].Valid);
            // The group mean is the other well's value alone, showing the flagged well was dropped
            // rather than averaged in.
            Assert.Equal(5 * OcrPerMmHgPerMinute, Row(groups, 0).Single(p => p.SeriesID == 2).Data2, 6);
        }

        [Fact]
        public void WithoutTicksTheCallersResultsAreLeftAsTheyWere()
        {
            XfeAssay assay = TestAssay.Make();
            assay.AssayDataSet.PlateTickDataSets.Clear();
            ICalculatedResult wells = new CalculatedResult(), groups = new CalculatedResult();
            // Copies of the references are kept aside because Assert.Same compares identity. Had
            // the calculator assigned new objects through ref, wells and groups would differ from
            // these copies.
            ICalculatedResult givenWells = wells, givenGroups = groups;

            calculator.Calculate(assay, CalculationType.Ocr, ref wells, ref groups);

            Assert.Same(givenWells, wells);
            Assert.Same(givenGroups, groups);
        }

        private static XfeAssay HypoxiaAssay()
        {
            XfeAssay assay = TestAssay.Make();
            // Moving well 2 into a new Hypoxia group makes it the well the hypoxia command reads.
            // The dictionaries in the tests below name that same well.
            var hypoxia = new WellGroup { GroupName = "Hypoxia", Ordinal = 3, Tag = 1 };
            assay.Groups.Add(hypoxia);
            assay.Plate.Wells[2].ParentGroup = hypoxia;
            // A TargetO2 of 1 is read as a percent: it later shows up as an O2Percentage of 0.01
            // and as the 1% in the Ksv equation.
            assay.AssayDataSet.O2DataModifiers.TargetO2 = 1;
            // The sodium sulfite well's emission over the last rate: mean 34000.
            for (int tick = 5; tick < 10; tick++)
            {
                // Ticks 5 to 9 get 30000, 32000, 34000, 36000 and 38000 for well 2.
                assay.AssayDataSet.PlateTickDataSets[tick].AnalyteDataSetsByAnalyteName["O2"].CorrectedEmissionValues[2] = 30000 + 1000 * (tick - 5) * 2;
            }
            return assay;
        }

        [Fact]
        public void HypoxiaSolvesKsvFromTheHypoxiaWellsLastRate()
        {
            XfeAssay assay = HypoxiaAssay();
            string message;

            Assert.True(calculator.DoHypoxiaCommand(assay, new Dictionary<int, bool> { { 2, true } }, out message));

            // Ksv = 1 / (1% of 760 mmHg) * (34000 / 10000 - 1) = 2.4 / 7.6
            Assert.Equal(2.4 / 7.6, assay.AssayDataSet.O2DataModifiers.Ksv, 12);
            // The Ksv the assay held before the command is kept in OrginalKsv alongside the solved
            // one.
            Assert.Equal((double?)Ksv, assay.AssayDataSet.O2DataModifiers.OrginalKsv);
            Assert.Equal(0.01, assay.AssayDataSet.EnvironmentDataModifiers.O2Percentage, 12);
        }

        [Fact]
        public void HypoxiaWithoutAUsableWellFallsBackToTheStandardKsv()
        {
            XfeAssay assay = HypoxiaAssay();
            string message;

            // Marking well 2 false leaves no usable well, so the command returns false and puts
            // the reason in message.
            Assert.False(calculator.DoHypoxiaCommand(assay, new Dictionary<int, bool> { { 2, false } }, out message));

            // When no well can be used, Ksv is set to the fallback of 0.021.
            Assert.Equal(0.021, assay.AssayDataSet.O2DataModifiers.Ksv);
            Assert.Contains("No valid wells", message);
        }
    }
}
