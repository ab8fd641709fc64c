using System;
using System.Collections.Generic;
using System.Linq;
using DataQCTestBase;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;

namespace Diagnostics.Tests
{
    public class InjectionQCTestTests
    {
        const string Failure = "OCR:" + "Injection Failure";
        const string Problem = "OCR:" + "Injection Problem";

        /// <summary>
        /// Two background wells (A1, A2) and a group of ten (A3 to B6); three baseline cycles, then an
        /// injection from port A and three cycles after it.
        /// </summary>
        static XfeAssay Assay()
        {
            XfeAssay assay = DataQCHarness.Assay(2, 6, 1, 1, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2);
            AssayHelper.AddMeasurementInstruction(assay, "Baseline", 3, TimeSpan.FromMinutes(3), TimeSpan.Zero, TimeSpan.FromMinutes(3));
            AssayHelper.AddInjectionInstruction(assay, "Injection", PortLocations.A, 3, TimeSpan.FromMinutes(3), TimeSpan.Zero, TimeSpan.FromMinutes(3));
            for (int rate = 0; rate < 6; rate++)
                assay.AssayDataSet.RateSpans.Add(new RateSpan(3 * rate, 3 * rate + 2, false));
            return assay;
        }

        // OCR about 100 before the injection (101 in even wells, 99 in odd ones), halved by it.
        static double Ocr(int well, int cycle)
        {
            double baseline = well % 2 == 0 ? 101 : 99;
            if (cycle <= 3)
                return well == 10 && cycle == 3 ? 60 : baseline;
            switch (well)
            {
                case 5: return baseline;   // the injection did not reach this well
                case 6: return 80;         // it reached it partly
                case 10: return 30;        // its port emptied a cycle early
                default: return baseline / 2;
            }
        }

        static DataQCCalculator Rates(XfeAssay assay)
        {
            var calculator = new DataQCCalculator { Assay = assay };
            for (int cycle = 1; cycle <= 6; cycle++)
                for (int well = 0; well < 12; well++)
                    calculator.WellData.Add(new WellData { WellIndex = well, MeasurementPeriod = cycle, OCR = Ocr(well, cycle), ECAR = 20 + well % 2 });
            return calculator;
        }

        static List<double> ZScores(List<double> values)
        {
            double mean = values.Average();
            double sd = Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1));
            return values.Select(v => (v - mean) / sd).ToList();
        }

        [Fact]
        public void Run_FlagsTheWellsTheInjectionMissedAndTheWellWhosePortEmptiedEarly()
        {
            var harness = new DataQCHarness();
            var test = harness.Compose<InjectionQCTest.InjectionQCTest>();
            XfeAssay assay = Assay();

            // The test ends its run as Completed, which the analysis screens read as finished, with its results.
            Assert.Equal(DataQCTestStatusChangeEventType.Finished, harness.Run(test, assay, Rates(assay)));
            Assert.Same(test.Results, harness.Statuses.Last(s => s.Id == test.Id).Data);

            // Injection failure at cycle 4: each well's response against the median of the others (-50%).
            Assert.Equal(0, test.Results.GetWellConfidence(Failure, 5, 4));
            Assert.Equal(0.5, test.Results.GetWellValue(Failure, 5), 9);
            Assert.Equal(0.5, test.Results.GetWellConfidence(Failure, 6, 4));
            Assert.Equal(0.5 - 21.0 / 101, test.Results.GetWellValue(Failure, 6), 9);
            Assert.Equal(1, test.Results.GetWellConfidence(Failure, 10, 4));
            Assert.Equal(new List<int> { 4 }, test.GetWellSubTestMeasErrorList(Failure, 5));
            Assert.Equal(new List<int> { 4 }, test.GetWellSubTestMeasWarningList(Failure, 6));
            Assert.Equal(new List<string> { "OCR data in measurement cycle 4 indicates an injection failure when compared to rate data from other wells in this group for the same measurement cycle." },
                test.GetWellSubTestErrorDetails(Failure, 5));

            // Injection problem at cycle 3, the cycle before the injection: the shift of each well's z-score
            // in its group from the earlier cycles. The well the injection missed is left out.
            var wells = new List<int> { 2, 3, 4, 6, 7, 8, 9, 10, 11 };
            double shift = Math.Abs(ZScores(wells.Select(w => Ocr(w, 3)).ToList())[7] - ZScores(wells.Select(w => Ocr(w, 1)).ToList())[7]);
            Assert.InRange(shift, 2.0, 10);
            Assert.Equal(0, test.Results.GetWellConfidence(Problem, 10, 3));
            Assert.Equal(shift, test.Results.GetWellValue(Problem, 10), 9);
            Assert.Equal(1, test.Results.GetWellConfidence(Problem, 3, 3));
            Assert.Empty(test.Results.GetWellsResults(Problem)[5].QCResults);
            // Background wells are not tested; ECAR did not move with the injection.
            Assert.Empty(test.Results.GetWellsResults(Failure)[0].QCResults);
            Assert.Equal(0, test.Results.GetWellNumErrors(6, "pH"));

            Assert.Equal(2, test.NumBadWells);
            Assert.Equal(1, test.NumWarningWells);
        }

        [Fact]
        public void InitializeTest_RefusesAnAssayWithoutInjectionOrOfEquilibration()
        {
            var test = new DataQCHarness().Compose<InjectionQCTest.InjectionQCTest>();
            XfeAssay assay = Assay();
            assay.Protocol.Instructions.RemoveAt(1);

            Assert.False(test.InitializeTest(assay));
            Assert.Equal(DataQCTestBaseClass.NO_INJECTION, test.InitError);

            assay = Assay();
            assay.AssayType = AssayType.Equilibration;
            Assert.False(test.InitializeTest(assay));
            Assert.Equal(DataQCTestBaseClass.INVALID_ASSAY_TYPE, test.InitError);
        }
    }
}
