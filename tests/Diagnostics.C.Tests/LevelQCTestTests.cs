/*
 * Checks the level QC test against one fixed assay. The constructor composes the test through a
 * harness and builds a calculator: a background well, a three-well group whose levels fall over
 * three ticks, and one rate per well. Each fact either runs the test and reads back its charted
 * points, error texts and bad-well count, or calls InitializeTest and reads its error and
 * parameters. xUnit builds a new instance for every fact, so a fact that edits the assay leaves
 * the others untouched. In the charted dictionaries the keys are well indexes, and -1 is the
 * group's mean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataQCTestBase;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;
using Level = LevelQCTest.LevelQCTest;

namespace Diagnostics.Tests
{
    public class LevelQCTestTests
    {
        /// <summary>
        /// Composes the test, runs it and records the status the run ends with.
        /// </summary>
        readonly DataQCHarness harness = new DataQCHarness();
        readonly Level test;
        // A1 is a background well; A2, B1 and B2 are the group charted, over three ticks of one rate.
        readonly XfeAssay assay = QCData.Ticks(DataQCHarness.Assay(2, 2, 1, 2, 2, 2), 1, 3);
        /// <summary>
        /// Holds the levels and rates given in the constructor; every fact passes it with the
        /// assay.
        /// </summary>
        readonly DataQCCalculator calculator;

        public LevelQCTestTests()
        {
            test = harness.Compose<Level>();
            // Well 0 stays at 160 mmHg. Wells 1 to 3 each fall 2 mmHg a tick, starting from 150,
            // 152 and 154.
            calculator = QCData.Levels(assay, new Dictionary<int, double[]>
            {
                { 0, new[] { 160.0, 160, 160 } }, { 1, new[] { 150.0, 148, 146 } }, { 2, new[] { 152.0, 150, 148 } }, { 3, new[] { 154.0, 152, 150 } }
            });
            // One measurement period, with OCR set by well index; QCData.Rates makes each ECAR a
            // tenth of its OCR.
            QCData.Rates(calculator, new[] { 100.0, 110, 120, 130 });
        }

        [Fact]
        public void Run_ChartsAWellsLevelsAndRatesAgainstTheOthersOfItsGroup()
        {
            // Finished with no bad wells: no level breaks a limit of the test.
            Assert.Equal(DataQCTestStatusChangeEventType.Finished, harness.Run(test, assay, calculator));
            Assert.Equal(0, test.NumBadWells);

            Dictionary<int, List<DataPoint>> levels = test.GetDataFromTest(2, 1, "O2", Level.RANGE_SUBTEST);
            // Holds well 1's own series, its group partners 2 and 3, and -1 for their mean;
            // background well 0 is left out.
            Assert.Equal(new[] { -1, 1, 2, 3 }, levels.Keys.OrderBy(k => k));
            Assert.Equal(new[] { 150.0, 148, 146 }, levels[1].Select(p => p.Data2));
            // Data1 is minutes after the first tick, so ticks at 10, 11 and 12 min become 0, 1 and
            // 2.
            Assert.Equal(new[] { 0.0, 1, 2 }, levels[1].Select(p => p.Data1));
            Assert.Equal(new[] { 1.0, 1, 1 }, levels[1].Select(p => p.DataConfidence));
            // A partner's points carry confidence 20, while the well's own points carry 1.
            Assert.Equal(20, levels[3][0].DataConfidence);
            // B1 and B2 average 153, 151 and 149, a spread of 1.41 at each tick.
            Assert.Equal(new[] { 153.0, 151, 149 }, levels[-1].Select(p => p.Data2));
            // Sample deviation of 152 and 154: sqrt((1² + 1²) / 1) = sqrt(2), compared to 9
            // places.
            Assert.Equal(Math.Sqrt(2), levels[-1][1].DataError2, 9);
            Assert.Equal(10, levels[-1][0].DataConfidence);

            // One rate, drawn at the middle tick of its span.
            Dictionary<int, List<DataPoint>> rates = test.GetDataFromTest(2, 1, "OCR", Level.RANGE_SUBTEST);
            // Well 1's OCR of 110 is drawn at tick 1, the middle of the span 0 to 2.
            Assert.Equal(110, rates[1].Single().Data2);
            Assert.Equal(1, rates[1].Single().Data1);
            // The group's rate is the mean of B1's 120 and B2's 130.
            Assert.Equal(125, rates[-1].Single().Data2);
        }

        [Fact]
        public void StoredResults_AreDescribedAndChartedUnderTheirSubtestNames()
        {
            // The run fills Results, which the copy and SetTestValue then work on.
            harness.Run(test, assay, calculator);
            var earlier = new DataQCTestResult();
            // The copy is taken before the failure is set, so earlier keeps every A2 confidence at
            // 1.
            test.Results.CopyResults(earlier);
            // A2 at its last tick, under the extreme minimum of 40 mmHg.
            test.SetTestValue(Level.LOWLEVEL_SUBTEST, "O2", 1, 2, 35.5, 0);

            Assert.Equal(new List<string> { "O2 level data is 35.5 mmHg at 2 min. Acceptable O2 for ticks other than the first tick of a measurement period is above 40 mmHg." },
                test.GetWellSubTestErrorDetails(Level.LOWLEVEL_SUBTEST, "O2", 1));
            // The list holds 1, the only measurement period, whose span covers tick 2.
            Assert.Equal(new List<int> { 1 }, test.GetWellSubTestMeasErrorList(Level.LOWLEVEL_SUBTEST, "O2", 1));
            // Only the failed tick 2 drops to confidence 0.
            Assert.Equal(new[] { 1.0, 1, 0 }, test.GetDataFromTest(2, 1, "O2", Level.LOWLEVEL_SUBTEST)[1].Select(p => p.DataConfidence));
            // A2's rate takes the failed tick's confidence, and from results handed in, theirs.
            Assert.Equal(0, test.GetDataFromTest(2, 1, "OCR", Level.LOWLEVEL_SUBTEST)[1].Single().DataConfidence);
            // When earlier is passed, the rate is read from that copy instead of the test's own
            // results.
            Assert.Equal(1, test.GetDataFromTest(2, 1, "OCR", Level.LOWLEVEL_SUBTEST, earlier)[1].Single().DataConfidence);
            Assert.Equal(1, test.NumBadWells);

            // Well 2 (B1) at tick 0, a pH under the range given for a first tick.
            test.SetTestValue(Level.FIRSTTICKRANGE_SUBTEST, "pH", 2, 0, 6.8, 0);
            Assert.Equal(new List<string> { "pH level data is 6.8 ph at 0 min. Acceptable pH for the first tick of the first measurement period is between 7 pH and 7.6 pH." },
                test.GetWellSubTestErrorDetails(Level.FIRSTTICKRANGE_SUBTEST, "pH", 2));
        }

        [Fact]
        public void InitializeTest_RefusesAProbeCalibrationAnOffPressureAndATypeBPlate()
        {
            // Each refusal sets its own InitError. Every case restores the previous condition, so
            // only one condition fails at a time.
            assay.AssayType = AssayType.ProbeCalibration;
            Assert.False(test.InitializeTest(assay));
            Assert.Equal(DataQCTestBaseClass.INVALID_ASSAY_TYPE, test.InitError);

            assay.AssayType = AssayType.Experimental;
            assay.AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure = 700;
            Assert.False(test.InitializeTest(assay));
            Assert.Equal(DataQCTestBaseClass.INVALID_PRESSURE, test.InitError);

            assay.AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure = 760;
            assay.PlateBarcode = "B1234567890K";
            Assert.False(test.InitializeTest(assay));
            Assert.Equal(DataQCTestBaseClass.INVALID_PLATE_TYPE, test.InitError);

            // An S plate raises the minimum O2 from 100 to 120 mmHg.
            assay.PlateBarcode = "S1234567890K";
            // The S plate passes with the pressure at 760 and the assay Experimental.
            Assert.True(test.InitializeTest(assay));
            Assert.Equal(120.0, test.GetParameter("MinimumO2").Value);
        }
    }
}
