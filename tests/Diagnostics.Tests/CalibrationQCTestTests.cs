/*
 * Checks the calibration QC test on a 2 by 2 plate: A1 and A2 in a group, B1 a background well, B2
 * in no group. Each fact composes the test through its own DataQCHarness and sets O2 and pH
 * calibration qualities per well through Statuses. It then runs or initializes the test. The facts
 * show that a bad calibration flags a well only when the well is in a group.
 */
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using DataQCTestBase;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace Diagnostics.Tests
{
    public class CalibrationQCTestTests
    {
        /// <summary>
        /// Row A takes the first two qualities and row B the next two, in well order A1, A2, B1,
        /// B2. Fewer than four arguments throw on indexing; any past four are ignored.
        /// </summary>
        static AnalyteCalibration Statuses(params CalibrationQuality[] wells)
        {
            var calibration = new AnalyteCalibration();
            calibration.LedStatusValues.Add(new List<CalibrationQuality> { wells[0], wells[1] });
            calibration.LedStatusValues.Add(new List<CalibrationQuality> { wells[2], wells[3] });
            return calibration;
        }

        [Fact]
        public void Run_FlagsTheGroupedWellsThatFailedTheirCalibration()
        {
            // Each fact builds its own harness and test, so no status or result carries over
            // between facts.
            var harness = new DataQCHarness();
            var test = harness.Compose<CalibrationQCTest.CalibrationQCTest>();
            // A1 and A2 in a group, B1 a background well, B2 in no group.
            XfeAssay assay = DataQCHarness.Assay(2, 2, 2, 2, 1, 0);
            var good = CalibrationQuality.Good;
            var bad = CalibrationQuality.Bad;
            // O2 is bad at A2 and B1, and pH is bad at A1 and B2: one grouped and one ungrouped
            // failure per analyte.
            assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"] = Statuses(good, bad, bad, good);
            assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"] = Statuses(bad, good, good, bad);
            // The calculator carries only the assay; this test reads calibration statuses, not
            // levels.
            var calculator = new DataQCCalculator { Assay = assay };

            // The grouped failures end the run with Error, not Finished.
            Assert.Equal(DataQCTestStatusChangeEventType.Error, harness.Run(test, assay, calculator));
            // A failed test ends the provider's run as a passed one does.
            Assert.True(SpinWait.SpinUntil(() => { lock (harness.Statuses) return harness.Statuses.Any(s => s.Status == DataQCTestStatusChangeEventType.ALL_TESTS_COMPLETED); }, 5000));

            // Two bad wells: A2 for O2 and A1 for pH. B1 and B2 fail too but are not counted.
            Assert.Equal(2, test.NumBadWells);
            // Well index 1 is A2, counting A1, A2, B1, B2 from 0.
            Assert.Equal(0, test.Results.GetWellConfidence("O2:Calibration", 1));
            Assert.Equal(0, test.Results.GetWellConfidence("pH:Calibration", 0));
            // B1 (index 2) is the background well and keeps confidence 1 despite its bad O2
            // status.
            Assert.Equal(1, test.Results.GetWellConfidence("O2:Calibration", 2));
            // B2 (index 3) is in no group and keeps confidence 1 despite its bad pH status.
            Assert.Equal(1, test.Results.GetWellConfidence("pH:Calibration", 3));
            // Read from the test's own field of that name; it names only the grouped wells that
            // failed.
            Assert.Equal("A2", DiagnosticHarness.Field<string>(test, "BadO2Wells"));
            Assert.Equal("A1", DiagnosticHarness.Field<string>(test, "BadpHWells"));
            Assert.Equal(new List<string> { "O2 Target calibration emission was not reached for this well. This well is excluded from any group calculations." },
                test.GetWellSubTestErrorDetails("O2:Calibration", 1));
        }

        [Fact]
        public void Run_PassesWhenEveryWellPassedItsCalibration()
        {
            var harness = new DataQCHarness();
            var test = harness.Compose<CalibrationQCTest.CalibrationQCTest>();
            XfeAssay assay = DataQCHarness.Assay(2, 2, 2, 2, 1, 0);
            var good = CalibrationQuality.Good;
            assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"] = Statuses(good, good, good, good);
            assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"] = Statuses(good, good, good, good);

            // With every status Good the run ends Finished.
            Assert.Equal(DataQCTestStatusChangeEventType.Finished, harness.Run(test, assay, new DataQCCalculator { Assay = assay }));
            Assert.Equal(0, test.NumBadWells);
        }

        [Fact]
        public void InitializeTest_RefusesAnAssayRunAwayFromTheCalibrationConditions()
        {
            var test = new DataQCHarness().Compose<CalibrationQCTest.CalibrationQCTest>();
            XfeAssay assay = DataQCHarness.Assay(2, 2, 2, 2, 2, 2);

            // 755 is refused, though it is only 5 away from the 760 used below.
            assay.AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure = 755;
            Assert.False(test.InitializeTest(assay));
            Assert.Equal(DataQCTestBaseClass.INVALID_PRESSURE, test.InitError);

            assay.AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure = 760;
            // With the pressure back at 760, a temperature of 37.2 is refused.
            assay.AssayDataSet.EnvironmentDataModifiers.Temperature = 37.2;
            Assert.False(test.InitializeTest(assay));
            Assert.Equal(DataQCTestBaseClass.INVALID_TEMPERATURE, test.InitError);

            // With a VersionStamp of "4.9" the same pressure and temperature are accepted.
            assay.VersionStamp = "4.9";
            Assert.True(test.InitializeTest(assay));
        }
    }
}
