/*
 * Opens the shared test assay in a RatesVisualization through AnalysisProgram and checks the ECAR
 * rates the analysis view model shows. The checks cover group means per measurement, the selected
 * measurement's well values, the protocol's periods, well exclusion, baseline percentages and
 * normalization. They also cover which calculation types are offered and saving, comparing and
 * auditing the session. Every read or change of the view model goes through OnUi, because the view
 * models work on the program's UI thread. Results are computed after the call returns, so tests
 * wait with WaitFor, mostly through Loaded, before asserting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.View.AnalyzeBase.Data;
using Xunit;
using static Xfe.View.AnalyzeBase.Tests.AnalysisProgram;

namespace Xfe.View.AnalyzeBase.Tests
{
    /// <summary>
    /// An assay with data opened in an analysis view (background well 0 with ECAR 2 then 4; sample
    /// wells 1 and 2 with ECAR 10 then 20 and 20 then 40), and the rules its rates rest on.
    /// </summary>
    public class AnalysisTests
    {
        private readonly AnalysisProgram program;

        public AnalysisTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            // Start comes after Register so that the WPF types load only once the Mono types are
            // registered.
            program = AnalysisProgram.Start();
        }

        private static double[] GroupRates(RatesVisualization view, int ordinal)
        {
            // Picks the group by its ordinal key and returns each point's Data2, which is one rate
            // per measurement.
            return OnUi(() => view.Rates.GroupRateData.Single(g => g.Key == ordinal).Data.Select(p => p.Data2).ToArray());
        }

        private static void AssertRates(double[] expected, double[] actual)
        {
            // The lengths are compared first, so the loop cannot index past the end of actual.
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i], actual[i], 9);
            }
        }

        /// <summary>
        /// This runs inside WaitFor's own OnUi call. FirstOrDefault yields null until the group has
        /// any points.
        /// </summary>
        private static bool FirstRateIs(RatesVisualization view, int ordinal, double rate)
        {
            var first = view.Rates.GroupRateData.Single(g => g.Key == ordinal).Data.FirstOrDefault();
            return first != null && Math.Abs(first.Data2 - rate) < 1e-9;
        }

        private static RatesVisualization Loaded(RatesVisualization view)
        {
            // Loaded means both groups, background and sample, have two points each and a
            // measurement is selected.
            WaitFor(() => view.Rates.GroupRateData.Count == 2 && view.Rates.GroupRateData.All(g => g.Data.Count == 2)
                          && view.Rates.SelectedMeasurement != null);
            return view;
        }

        [Fact]
        public void OpeningAnAssayWithDataGivesEachGroupItsRateInEveryMeasurement()
        {
            RatesVisualization view = Loaded(program.Open(NewAssay(), CalculationType.Ecar));

            // Ordinal 2 is the sample group and ordinal 1 the background group.
            IChartGroup sample = OnUi(() => view.Rates.GroupRateData.Single(g => g.Key == 2));
            Assert.Equal("Sample", sample.GroupName);
            AssertRates(new[] { 15.0, 30.0 }, GroupRates(view, 2));     // means of 10 and 20, 20 and 40
            // The background group has a single well, so its rates are that well's own: 2 and 4.
            AssertRates(new[] { 2.0, 4.0 }, GroupRates(view, 1));
        }

        [Fact]
        public void TheWellsShowTheSelectedMeasurement()
        {
            RatesVisualization view = Loaded(program.Open(NewAssay(), CalculationType.Ecar));

            // Measurement numbers start at 1. Well 1 shows 10 in the first measurement and 20
            // after switching to the second.
            Assert.Equal(1, OnUi(() => view.Rates.SelectedMeasurementNumber));
            Assert.Equal(10, OnUi(() => view.Rates.Wells[1].Y), 9);

            OnUi(() => view.Rates.SelectedMeasurementNumber = 2);
            Assert.Equal(20, OnUi(() => view.Rates.Wells[1].Y), 9);
        }

        [Fact]
        public void TheProtocolGivesNumberedMeasurementsWithItsInjectionBetween()
        {
            RatesVisualization view = Loaded(program.Open(NewAssay(), CalculationType.Ecar));

            IDisplayPeriod[] periods = OnUi(() => view.Rates.MeasurementPeriods.ToArray());
            Assert.Equal(new[] { "Baseline", "1", "Injection", "2" }, periods.Select(p => p.Name));
            Assert.False(periods[0].IsEnabled);     // the instruction's own line, not a measurement
            Assert.True(periods[2].IsInjection);
            // Only the two measurement periods are enabled non-injections, at positions 1 and 2.
            Assert.Equal(new[] { 1, 2 }, periods.Where(p => p.IsEnabled && !p.IsInjection).Select(p => p.IndexPosition));
        }

        [Fact]
        public void AnExcludedWellLeavesItsGroupsRate()
        {
            RatesVisualization view = Loaded(program.Open(NewAssay(), CalculationType.Ecar));

            // Excluding well 2 leaves well 1 alone in the sample group, so its rates are 10 and
            // 20.
            OnUi(() => view.Rates.Exclude(2, true));

            // Recalculation happens later on the UI thread, so the test waits for the first rate
            // to become 10.
            WaitFor(() => FirstRateIs(view, 2, 10));
            AssertRates(new[] { 10.0, 20.0 }, GroupRates(view, 2));
            Assert.Equal(new List<int> { 2 }, OnUi(() => view.Rates.WellsToExclude));
        }

        [Fact]
        public void AMeasurementBaselineGivesTheRatesAsAPercentOfIt()
        {
            RatesVisualization view = Loaded(program.Open(NewAssay(), CalculationType.Ecar));

            OnUi(() =>
            {
                // Marks the enabled point at position 1 as the baseline, sets rate mode and
                // triggers the recalculation. The sample means 15 and 30, taken against 15, give
                // 100 % and 200 %.
                view.Rates.AvailableBaseLinePoints.Single(p => p.IndexPosition == 1 && p.IsEnabled).IsBaseline = true;
                view.Rates.BaselineMode = BaselineMode.Rate;     // as the toolbar's baseline box sets it
                view.Rates.SelectionChanged(null);
            });

            WaitFor(() => FirstRateIs(view, 2, 100));
            AssertRates(new[] { 100.0, 200.0 }, GroupRates(view, 2));
            Assert.True(OnUi(() => view.Rates.BaselineRateOn));
        }

        [Fact]
        public void NormalizedRatesAreDividedByEachWellsValueTimesTheFactor()
        {
            // The values 3, 5 and 4 belong to wells 0, 1 and 2, with a factor of 2. The test waits
            // only for the sample group's two points.
            RatesVisualization view = program.Open(NewAssay(), CalculationType.Ecar, new List<double> { 3, 5, 4 }, 2.0);
            WaitFor(() => view.Rates.GroupRateData.Any(g => g.Key == 2 && g.Data.Count == 2));

            Assert.True(OnUi(() => view.Rates.IsNormalized));
            // Well 1: 10 / 5 * 2 = 4, well 2: 20 / 4 * 2 = 10; their mean, then twice that.
            AssertRates(new[] { 7.0, 14.0 }, GroupRates(view, 2));
        }

        [Fact]
        public void WithoutNanodropItsPurityIsNotOffered()
        {
            RatesVisualization view = Loaded(program.Open(NewAssay(), CalculationType.Ecar));

            CalculationType[] offered = OnUi(() => view.Rates.AvailableDataTypes.Select(t => t.CalculationType).ToArray());
            // PER stays offered because the plate barcode says nothing against it.
            Assert.DoesNotContain(CalculationType.NanodropPurityA260280, offered);
            Assert.Contains(CalculationType.Per, offered);     // no plate barcode says otherwise
        }

        [Fact]
        public void TheSessionKeepsEachViewsDataAndTheSelectedTab()
        {
            RatesVisualization view = Loaded(program.Open(NewAssay(), CalculationType.Ecar));
            var views = new List<IVisualization> { view };

            // Serializes the session under "Analysis" with no normalization and tab index 0.
            string session = SessionSerializer.GetSerializedData("Analysis", null, views, 0);

            Assert.Contains("<XfeKeyValuePair>", session);     // the element the compliance audit compares
            INormalizationOptionsViewModel normalization;
            int tab;
            // Loading returns no normalization, tab 0 and one entry keyed by the view's Id, whose
            // value deserializes to a VisualizationBase named "Rates".
            List<XfeKeyValuePair<Guid, string>> saved = SessionSerializer.Load(session, view.Rates.Assay, out normalization, out tab);
            Assert.Null(normalization);
            Assert.Equal(0, tab);
            Assert.Equal(RatesVisualization.Id, saved.Single().Key);
            Assert.Equal("Rates", VisualizationBase.Deserialize<VisualizationBase>(saved.Single().Value).Name);

            Assert.True(SessionSerializer.CompareSessionData(session, "Analysis", null, views));
            // Renaming the view changes its serialized data, so the stored session no longer
            // compares equal.
            view.Name = "Rates 2";
            Assert.False(SessionSerializer.CompareSessionData(session, "Analysis", null, views));
        }

        [Fact]
        public void AnAuditedSessionChangeIsKeptInTheAssaysAuditTrail()
        {
            XfeAssay assay = NewAssay();
            RatesVisualization view = Loaded(program.Open(assay, CalculationType.Ecar));
            var views = new List<IVisualization> { view };
            // The assay keeps the session at tab 0, and the helper compares it with a session at
            // tab 1, so exactly one SelectedTabIndex entry is written for "analyst".
            assay.SessionData = SessionSerializer.GetSerializedData("Analysis", null, views, 0);

            new XfeAssaySessionAuditHelper(assay, SessionSerializer.GetSerializedData("Analysis", null, views, 1), "analyst").Run();

            AuditTrailEntry entry = Assert.Single(assay.AuditTrail, e => e.Category == "SelectedTabIndex");
            // The expected description is the exact text, including its trailing space.
            Assert.Equal("SelectedTabIndex Edited From 0 to 1 ", entry.Description);
            Assert.Equal("analyst", entry.UserId);
        }
    }
}
