/*
 * Tests the data-QC test base, its service provider and its calculator. WellRateQCTest is a
 * minimal subclass whose DoTest grades preset per-well rates instead of reading assay data.
 * Compose joins it and the provider to an event aggregator and mocked services through MEF. The
 * run tests wait on DataQCTestStatusChanged events, with a timeout so that a stalled run fails
 * instead of hanging. The other facts cover assay version checks, parameters saved to and loaded
 * from XML, lowest-confidence tracking in QCWellResult, and DataQCCalculator statistics, each with
 * small numbers that can be worked by hand.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using System.Xml;
using DataQCTestBase;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xunit;

namespace Test.TestBase.Tests
{
    /// <summary>
    /// A data-QC test built the way the program's tests are: one well-rate subtest that grades each
    /// well's OCR against its MinimumRate parameter (pass, warning at half the limit, error below).
    /// </summary>
    public class WellRateQCTest : DataQCTestBaseClass
    {
        /// <summary>
        /// Rates keyed by well index, fixed at construction; DoTest grades these and ignores the
        /// Data it is given.
        /// </summary>
        readonly Dictionary<int, double> _rates;

        public WellRateQCTest(string name, Dictionary<int, double> rates)
        {
            Id = Guid.NewGuid();
            Name = name;
            _rates = rates;
            // MinimumRate starts at 10; DoTest reads it back as the limit, and the configuration
            // test changes it to 42.5.
            AddParameter("MinimumRate", 10.0, 10.0, 0.0, 100.0);
            // One subtest over both the OCR and ECAR keys; these are the keys that SetTestValue
            // records under in DoTest.
            AddSubTest("Well Rate", SubTestType.Rate, new List<string> { OCRKey, ECARKey });
        }

        public override void DoTest(object Data)
        {
            BeginTest(Data);
            double limit = (double)GetParameter("MinimumRate").Value;
            foreach (var rate in _rates)
            {
                // With limit 10: rates 20 and 10 give 1.0, rate 6 gives 0.5 because 6 is at least
                // 5, and rate 2 gives 0.0. The tests expect a 0.5 well to be a warning and a 0.0
                // well an error.
                double confidence = rate.Value >= limit ? 1.0 : rate.Value >= limit / 2 ? 0.5 : 0.0;
                // The same value and confidence go to both keys; which of them is kept depends on
                // the analytes the run asked for.
                SetTestValue("Well Rate", OCRKey, rate.Key, 0, rate.Value, confidence);
                SetTestValue("Well Rate", ECARKey, rate.Key, 0, rate.Value, confidence);
            }
            // The overall verdict is always Passed; bad wells show only in Results.
            CompleteTest(TestResult.Passed, "");
        }
    }

    public class DataQCTests
    {
        /// <summary>
        /// A generous bound for the background run; if the wait times out, the assertion fails
        /// instead of blocking the test run.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        static XfeAssay MakeAssay()
        {
            // Small plate named QC; the tests address wells 0 to 3 on it.
            return new XfeAssay { Plate = new Plate("QC", 2, 2) };
        }

        static EventAggregator Compose(params object[] parts)
        {
            var events = new EventAggregator();
            var batch = new CompositionBatch();
            // Only the event aggregator is real, because the tests listen on it; the mocked
            // services exist only so composition succeeds.
            batch.AddExportedValue<IEventAggregator>(events);
            batch.AddExportedValue(new Mock<IXfeMetricsLogService>().Object);
            batch.AddExportedValue(new Mock<IAppAndInstrumentLocator>().Object);
            batch.AddExportedValue(new Mock<IConfigurationService>().Object);
            var container = new CompositionContainer();
            container.Compose(batch);
            // SatisfyImportsOnce fills each object's imports from the batch without making it a
            // part of the container.
            foreach (var part in parts)
                container.SatisfyImportsOnce(part);
            return events;
        }

        [Fact]
        public void StartMultipleTest_RunsEachTestInTurnAndGradesTheWells()
        {
            var assay = MakeAssay();
            var first = new WellRateQCTest("Rate A", new Dictionary<int, double> { { 0, 20 }, { 1, 6 }, { 2, 2 }, { 3, 10 } });
            var second = new WellRateQCTest("Rate B", new Dictionary<int, double> { { 0, 1 } });
            var provider = new DataQCTestServiceProvider();
            var events = Compose(provider, first, second);
            var finished = new List<Guid>();
            var allDone = new ManualResetEventSlim(false);
            // Passed ids are added under a lock because the events arrive on the provider's
            // thread. The true argument keeps the lambda strongly referenced so it is not
            // collected during the run.
            events.GetEvent<DataQCTestStatusChanged>().Subscribe(change =>
            {
                if (change.Status == DataQCTestStatusChangeEventType.Passed)
                    lock (finished) finished.Add(change.Id);
                if (change.Status == DataQCTestStatusChangeEventType.ALL_TESTS_COMPLETED)
                    allDone.Set();
            }, ThreadOption.PublisherThread, true);
            Assert.True(first.InitializeTest(assay));
            Assert.True(second.InitializeTest(assay));
            var calculator = new DataQCCalculator();

            // The same calculator fills all three calculator arguments.
            Assert.True(provider.StartMultipleTest(assay, calculator, calculator, calculator,
                new List<IDataQCTestInterface> { first, second }, false));
            Assert.True(allDone.Wait(Timeout));

            // The order of the Passed events shows the tests ran one after another, in list order.
            Assert.Equal(new[] { first.Id, second.Id }, finished);
            Assert.False(provider.RunningTests);
            // With limit 10, well 2 at rate 2 is the only error and well 1 at rate 6 the only
            // warning, while well 3 at exactly 10 passes. The second test's single well at rate 1
            // counts as one bad well.
            Assert.Equal(new List<int> { 2 }, first.Results.ErrorWellsList);
            Assert.Equal(new List<int> { 1 }, first.Results.WarningWellsList);
            Assert.Equal(0.5, first.Results.GetWellConfidence("OCR:Well Rate", 1));
            Assert.Equal(1.0, first.Results.GetWellConfidence("OCR:Well Rate", 3));
            Assert.Equal(1, second.NumBadWells);
        }

        [Fact]
        public void StartMultipleTest_WithNoTestToRunEndsTheRun()
        {
            var provider = new DataQCTestServiceProvider();
            Compose(provider);
            var calculator = new DataQCCalculator();

            // An empty list returns false and leaves RunningTests false.
            Assert.False(provider.StartMultipleTest(MakeAssay(), calculator, calculator, calculator, new List<IDataQCTestInterface>(), false));
            Assert.False(provider.RunningTests);
        }

        [Fact]
        public void SetTestValue_RecordsOnlyTheAnalytesAskedFor()
        {
            var assay = MakeAssay();
            var test = new WellRateQCTest("Rate", new Dictionary<int, double> { { 0, 2 } });
            var events = Compose(test);
            var done = new ManualResetEventSlim(false);
            // The filter argument lets only a Passed event set the handle.
            events.GetEvent<DataQCTestStatusChanged>().Subscribe(c => done.Set(), ThreadOption.PublisherThread, true,
                c => c.Status == DataQCTestStatusChangeEventType.Passed);
            test.InitializeTest(assay);

            // Only pH is requested. The test expects the error from well 0's low rate to count
            // under pH and not O2, and its OCR and ECAR confidences to come back as 1.0 and 0.0
            // rather than the 0.0 that DoTest computes for both.
            test.StartTest(new List<string> { DataQCTestBaseClass.pHKey });
            Assert.True(done.Wait(Timeout));

            Assert.Equal(1, test.Results.GetWellNumErrors(0, "pH"));
            Assert.Equal(0, test.Results.GetWellNumErrors(0, "O2"));
            Assert.Equal(1.0, test.Results.GetWellConfidence("OCR:Well Rate", 0));
            Assert.Equal(0.0, test.Results.GetWellConfidence("ECAR:Well Rate", 0));
        }

        [Fact]
        public void InitializeTest_RefusesAnAssayOlderThanTheTestNeeds()
        {
            var test = new WellRateQCTest("Rate", new Dictionary<int, double>());
            var assay = MakeAssay();
            // A stamp of 2.1.7 is refused when the test needs 2.2 and accepted when it needs 2.1,
            // so TestAssayVersion acts as a lower bound. An empty stamp gets its own error text.
            assay.VersionStamp = "2.1.7";

            test.TestAssayVersion = 2.2;
            Assert.False(test.InitializeTest(assay));
            Assert.Equal("Invalid Version Stamp", test.InitError);

            test.TestAssayVersion = 2.1;
            Assert.True(test.InitializeTest(assay));

            assay.VersionStamp = "";
            Assert.False(test.InitializeTest(assay));
            Assert.Equal("Empty Version Stamp", test.InitError);
        }

        [Fact]
        public void Configuration_SavedParametersLoadBackIntoTheTest()
        {
            var saved = new WellRateQCTest("Rate Test", new Dictionary<int, double>());
            // The value moves away from 10 so the load can be seen to take the saved value rather
            // than the constructor's.
            saved.ModifyParameter("MinimumRate", 42.5);
            var document = new XmlDocument();
            XmlNode root = document.AppendChild(document.CreateElement("Tests"));
            // The XPath below expects an element named Rate under the root, not the full test name
            // Rate Test.
            saved.SaveConfiguration(document, root);

            var loaded = new WellRateQCTest("Rate Test", new Dictionary<int, double>());
            // Loading is given the Tests node list, not the test's own element.
            loaded.LoadConfiguration(document.SelectNodes("/Tests"));

            Assert.NotNull(document.SelectSingleNode("/Tests/Rate/Parameter[@Name='MinimumRate']"));
            Assert.Equal(42.5, loaded.GetParameter("MinimumRate").Value);
        }

        [Fact]
        public void QCWellResult_KeepsTheLowestConfidencePerKey()
        {
            // Key 3 receives 0.8, then 0.9, then 0.2, and key 4 receives 0.6. Key 3 ends holding
            // test value 4 at confidence 0.2, the lowest overall, so the minimum and its key both
            // point at key 3.
            var well = new QCWellResult("A01", 0, -1);
            well.AddResult(3, new QCResult { Confidence = 0.8, TestValue = 1 });
            well.AddResult(3, new QCResult { Confidence = 0.9, TestValue = 2 });
            well.AddResult(4, new QCResult { Confidence = 0.6, TestValue = 3 });
            well.AddResult(3, new QCResult { Confidence = 0.2, TestValue = 4 });

            Assert.Equal(4, well.QCResults[3].TestValue);
            Assert.Equal(0.2, well.MinimumConfidence);
            Assert.Equal(3, well.MinimumConfidenceKey);
        }

        [Fact]
        public void Calculator_SampleStandardDeviationAndZScores()
        {
            var calculator = new DataQCCalculator();
            var data = new List<double> { 2, 4, 6 };

            // For 2, 4, 6 the mean is 4. The squared deviations 4, 0 and 4 sum to 8, and 8 divided
            // by n minus 1 gives variance 4, so the standard deviation is 2 (dividing by n would
            // give about 1.63). The z-scores are (x minus 4) over 2. GetAverages gives each point
            // the mean of the others: (4+6)/2 = 5, (2+6)/2 = 4 and (2+4)/2 = 3.
            Assert.Equal(4, calculator.GetAverage(data));
            Assert.Equal(2, calculator.GetStdDev(data));
            Assert.Equal(new List<double> { -1, 0, 1 }, calculator.GetZScores(data));
            Assert.Equal(new List<double> { 5, 4, 3 }, calculator.GetAverages(data));
        }

        [Fact]
        public void Calculator_BestAveragesDropTheOutlierFromSixOrMoreOthers()
        {
            var calculator = new DataQCCalculator();
            var data = new List<double> { 10, 10, 10, 10, 10, 10, 100 };

            // Six 10s and one 100: the first and last best averages both come out at 10, so the
            // 100 is kept out. A minimum index of 0 among equal values shows the first occurrence
            // wins.
            List<double> best = calculator.GetBestAverages(data);

            Assert.Equal(10, best[0]);
            Assert.Equal(10, best[6]);
            Assert.Equal(6, calculator.GetMaxIndex(data));
            Assert.Equal(0, calculator.GetMinIndex(data));
        }

        [Fact]
        public void Calculator_TopAverageAndDifferencesFromMedian()
        {
            var calculator = new DataQCCalculator();
            var data = new List<double> { 1, 5, 3, 9 };

            // The two largest values, 9 and 5, average to 7. Asking for 5 of 4 values gives 0, and
            // the caller's list must keep its original order.
            Assert.Equal(7, calculator.GetTopAverage(data, 2));
            Assert.Equal(0, calculator.GetTopAverage(data, 5));
            Assert.Equal(new List<double> { 1, 5, 3, 9 }, data);

            double median;
            // For 1, 2 and 10 the out value is the mean 13/3, not the middle value 2. Each
            // difference is x minus the mean of the other two: 1 minus 6 = -5, 2 minus 5.5 = -3.5,
            // and 10 minus 1.5 = 8.5.
            List<double> differences = calculator.GetDifferencesFromMedian(new List<double> { 1, 2, 10 }, out median);
            Assert.Equal(new List<double> { -5, -3.5, 8.5 }, differences);
            Assert.Equal(13.0 / 3, median, 10);
        }
    }
}
