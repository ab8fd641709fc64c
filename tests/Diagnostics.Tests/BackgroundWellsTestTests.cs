/*
 * Checks the background-wells QC test on a two-by-two assay with three background wells and one
 * sample, using a calculator filled with hand-made O2 levels. One test traces the chart of each
 * background well against the mean and spread of the other background wells. The other shows
 * InitializeTest rejecting an assay for its well layout, then its pressure, then its temperature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataQCTestBase;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace Diagnostics.Tests
{
    public class BackgroundWellsTestTests
    {
        /// <summary>A1, A2 and B1 are background wells, B2 is a sample; three level ticks a minute apart in one rate.</summary>
        static XfeAssay Assay()
        {
            XfeAssay assay = DataQCHarness.Assay(2, 2, 1, 1, 1, 2);
            assay.AssayDataSet.RateSpans.Add(new RateSpan(0, 2, false));
            // Tick times of 10, 11 and 12 minutes match the timestamps that Levels gives the level
            // data.
            for (int tick = 0; tick < 3; tick++)
                assay.AssayDataSet.PlateTickDataSets.Add(new PlateTickDataSet { TimeStamp = TimeSpan.FromMinutes(10 + tick) });
            return assay;
        }

        static DataQCCalculator Levels(XfeAssay assay, Dictionary<int, double[]> o2)
        {
            var calculator = new DataQCCalculator { Assay = assay };
            // The array index is the tick, so each well needs one value per tick.
            foreach (var well in o2)
                for (int tick = 0; tick < well.Value.Length; tick++)
                    calculator.Leveldata.Add(new LevelData { Well = well.Key, Tick = tick, O2 = well.Value[tick], TimeStamp = TimeSpan.FromMinutes(10 + tick) });
            return calculator;
        }

        [Fact]
        public void Run_ChartsEachBackgroundWellAgainstTheAverageOfTheOthers()
        {
            var harness = new DataQCHarness();
            var test = harness.Compose<BackgroundWellsTest.BackgroundWellsTest>();
            XfeAssay assay = Assay();
            // Well 3 is the sample; its falling levels must not appear among the chart's series.
            var calculator = Levels(assay, new Dictionary<int, double[]>
            {
                { 0, new[] { 150.0, 151, 152 } }, { 1, new[] { 148.0, 150, 152 } }, { 2, new[] { 152.0, 152, 152 } }, { 3, new[] { 120.0, 110, 100 } }
            });

            Assert.Equal(DataQCTestStatusChangeEventType.Finished, harness.Run(test, assay, calculator));
            Assert.Equal(0, test.NumBadWells);

            Dictionary<int, List<DataPoint>> chart = test.GetDataFromTest(1, 0, "O2", BackgroundWellsTest.BackgroundWellsTest.DATASHIFT_SUBTEST);

            // One series for each background well, plus -1 for the average of the others.
            Assert.Equal(new[] { -1, 0, 1, 2 }, chart.Keys.OrderBy(k => k));
            Assert.Equal(new[] { 150.0, 151, 152 }, chart[0].Select(p => p.Data2));
            Assert.Equal(new[] { 0.0, 1, 2 }, chart[0].Select(p => p.Data1));
            Assert.Equal(20, chart[1][0].DataConfidence);
            // The others' average at each tick: A2 and B1 give 150, 151 and 152, spread 2.83, 1.41 and 0.
            Assert.Equal(new[] { 150.0, 151, 152 }, chart[-1].Select(p => p.Data2));
            // This is a sample standard deviation: 148 and 152 sit 2 from 150, their squares sum
            // to 8, and dividing by n - 1 = 1 gives the square root of 8.
            Assert.Equal(Math.Sqrt(8), chart[-1][0].DataError2, 9);
            Assert.Equal(Math.Sqrt(2), chart[-1][1].DataError2, 9);
            Assert.Equal(0, chart[-1][2].DataError2);
            // The average series carries confidence 10, while a single well's series carries 20.
            Assert.Equal(10, chart[-1][0].DataConfidence);
        }

        [Fact]
        public void InitializeTest_RefusesAnAssayItCannotJudgeTheBackgroundOf()
        {
            var test = new DataQCHarness().Compose<BackgroundWellsTest.BackgroundWellsTest>();

            // This layout assigns the wells differently from Assay() and is rejected on well count
            // first.
            Assert.False(test.InitializeTest(DataQCHarness.Assay(2, 2, 1, 2, 2, 2)));
            Assert.Equal(DataQCTestBaseClass.INVALID_NUMBER_OF_WELLS, test.InitError);

            XfeAssay assay = Assay();
            assay.AtmosphericPressure = 700;
            Assert.False(test.InitializeTest(assay));
            Assert.Equal(DataQCTestBaseClass.INVALID_PRESSURE, test.InitError);

            // Restoring 760 passes the pressure check, so the temperature of 37.2 becomes the next
            // rejection.
            assay.AtmosphericPressure = 760;
            assay.AssayDataSet.EnvironmentDataModifiers.Temperature = 37.2;
            Assert.False(test.InitializeTest(assay));
            Assert.Equal(DataQCTestBaseClass.INVALID_TEMPERATURE, test.InitError);
        }
    }
}
