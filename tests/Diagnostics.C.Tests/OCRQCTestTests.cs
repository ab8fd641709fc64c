using System.Collections.Generic;
using System.Linq;
using DataQCTestBase;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using Xunit;
using Ocr = OCRQCTest.OCRQCTest;

namespace Diagnostics.Tests
{
    public class OCRQCTestTests
    {
        readonly DataQCHarness harness = new DataQCHarness();
        readonly Ocr test;

        public OCRQCTestTests()
        {
            test = harness.Compose<Ocr>();
        }

        [Fact]
        public void Run_FlagsTheRateOfAWellWhoseOxygenCurveHasAnotherShape()
        {
            // A1 and A2 are background wells; A3, B1 and B2 fall by 10 mmHg a tick, B3 holds its level then drops.
            XfeAssay assay = QCData.Ticks(DataQCHarness.Assay(2, 3, 1, 1, 2, 2, 2, 2), 1, 3);
            var calculator = QCData.Levels(assay, new Dictionary<int, double[]>
            {
                { 2, new[] { 150.0, 140, 130 } }, { 3, new[] { 155.0, 145, 135 } }, { 4, new[] { 148.0, 138, 128 } }, { 5, new[] { 150.0, 150, 130 } }
            });
            QCData.Rates(calculator, new[] { 0.0, 0, 40, 41, 39, 42.5 });

            // A run that flags a well is reported as Invalid, which the data-QC base sends as an error.
            Assert.Equal(DataQCTestStatusChangeEventType.Error, harness.Run(test, assay, calculator));
            Assert.Equal(TestResult.Invalid, test.GlobalTestResult);

            Assert.Equal(1, test.NumBadWells);
            Assert.Equal(0, test.Results.GetWellConfidence("OCR:" + Ocr.OUTLIER_SUBTEST, 5, 1));
            Assert.All(new[] { 2, 3, 4 }, well => Assert.Equal(1, test.Results.GetWellConfidence("OCR:" + Ocr.OUTLIER_SUBTEST, well, 1)));
            Assert.Equal(new List<string> { "Based on the oxygen level curves, the OCR of 42.5 pmol/min at measurement cycle 1 is considered an outlier and should be unassigned." },
                test.GetWellSubTestErrorDetails(Ocr.OUTLIER_SUBTEST, "OCR", 5));
            Assert.Equal(new List<int> { 1 }, test.GetWellSubTestMeasErrorList(Ocr.OUTLIER_SUBTEST, "OCR", 5));
            Assert.Equal(new[] { 0.0, 0, 0 }, test.GetDataFromTest(2, 5, "O2", Ocr.OUTLIER_SUBTEST)[5].Select(p => p.DataConfidence));
        }

        [Fact]
        public void Run_PassesWhenNoWellsOxygenCurveHasAnotherShape()
        {
            XfeAssay assay = QCData.Ticks(DataQCHarness.Assay(2, 3, 1, 1, 2, 2, 2, 2), 1, 3);
            var calculator = QCData.Levels(assay, new Dictionary<int, double[]>
            {
                { 2, new[] { 150.0, 140, 130 } }, { 3, new[] { 155.0, 145, 135 } }, { 4, new[] { 148.0, 138, 128 } }, { 5, new[] { 152.0, 142, 132 } }
            });
            QCData.Rates(calculator, new[] { 0.0, 0, 40, 41, 39, 40.5 });

            Assert.Equal(DataQCTestStatusChangeEventType.Finished, harness.Run(test, assay, calculator));
            Assert.Equal(0, test.NumBadWells);
        }

        [Fact]
        public void Run_JudgesAGroupAtTheWellThresholdByItsCurvesPastTheirFirstTwoTicks()
        {
            // Seven wells of a group over six ticks: five fall alike, the sixth differs in its first
            // two ticks only, the last holds its level for two ticks.
            XfeAssay assay = QCData.Ticks(DataQCHarness.Assay(2, 5, 1, 1, 1, 2, 2, 2, 2, 2, 2, 2), 1, 6);
            var calculator = QCData.Levels(assay, new Dictionary<int, double[]>
            {
                { 3, new[] { 160.0, 150, 140, 130.3, 120, 110 } }, { 4, new[] { 165.0, 155, 145, 135, 125.4, 115 } },
                { 5, new[] { 157.0, 147, 137.2, 127, 117, 107 } }, { 6, new[] { 162.0, 152, 142, 132, 122, 112.5 } },
                { 7, new[] { 160.0, 150, 140, 129.8, 120.2, 110 } },
                { 8, new[] { 140.0, 160, 140, 130, 120, 110 } }, { 9, new[] { 160.0, 150, 140, 140, 140, 110 } }
            });
            QCData.Rates(calculator, new[] { 0.0, 0, 0, 40, 41, 39, 42, 40, 38, 44 });
            string outlier = "OCR:" + Ocr.OUTLIER_SUBTEST;

            // Under the threshold of 9 wells the whole curves are compared pair by pair.
            harness.Run(test, assay, calculator);
            Assert.Equal(new[] { 8, 9 }, Enumerable.Range(0, 10).Where(well => test.Results.GetWellConfidence(outlier, well, 1) == 0));

            // At or above it, a well is an outlier when its fit to the group's curve, past the first
            // two ticks, lies beyond 5.5 interquartile ranges of the others.
            harness.Ended.Reset();
            Assert.True(test.InitializeTest(assay));
            Assert.True(test.ModifyParameter("NumWellsThreshold", 7));
            Assert.True(harness.Provider.StartMultipleTest(assay, calculator, calculator, calculator, new List<IDataQCTestInterface> { test }, false));
            Assert.True(harness.Ended.Wait(DiagnosticHarness.Timeout));
            Assert.Equal(new[] { 9 }, Enumerable.Range(0, 10).Where(well => test.Results.GetWellConfidence(outlier, well, 1) == 0));
        }

        [Fact]
        public void InitializeTest_RefusesAnAssayCalculatedByTheOmegaMethod()
        {
            XfeAssay assay = QCData.Ticks(DataQCHarness.Assay(2, 2, 1, 2, 2, 2), 1, 3);
            assay.AssayDataSet.O2DataModifiers.O2CalculationMethod = O2CalculationMethod.OMEGA;
            Assert.False(test.InitializeTest(assay));
            Assert.Equal(DataQCTestBaseClass.INVALID_CALCULATION_TYPE, test.InitError);

            assay.AssayDataSet.O2DataModifiers.O2CalculationMethod = default(O2CalculationMethod);
            assay.AssayType = AssayType.AFL_CALIBRANT;
            Assert.False(test.InitializeTest(assay));
            Assert.Equal(DataQCTestBaseClass.INVALID_ASSAY_TYPE, test.InitError);
        }
    }
}
