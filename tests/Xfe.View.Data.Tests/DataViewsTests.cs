/*
 * Tests for the data view and its tabs, built on the shared test assay. Assay() adds LED readings,
 * calibration rows, pressure, a buffer factor and a K volume. Open hands the assay to a view the
 * way the analysis frame does, Tab<T> picks one tab from it, and the Ocr and Ecar helpers rebuild
 * the expected rates from TestAssay's slopes. Tabs that load in the background are polled with
 * WaitFor before anything is asserted. A few tests take a single tab straight from the container
 * and drive its SetAssay and Refresh on the UI scheduler themselves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using CommonServiceLocator;
using Microsoft.Practices.Prism.MefExtensions;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Moq;
using Xfe.View.AnalyzeBase.Tests;
using Xfe.View.Data.ViewModel;
using Xunit;
using static Xfe.Services.Calculation.Tests.TestAssay;
using static Xfe.View.AnalyzeBase.Tests.AnalysisProgram;

namespace Xfe.View.Data.Tests
{
    /// <summary>
    /// The test assay (background well 0 in group 1, sample wells 1 and 2 in group 2, ten ticks in
    /// two rates) opened in the data view as the analysis frame opens it: taken from the program's
    /// container as an IVisualization, given the assay, initialized.
    /// </summary>
    public class DataViewsTests
    {
        /// <summary>
        /// A child container whose catalog holds the visualization and every tab view model;
        /// services it does not export itself come from the program's container.
        /// </summary>
        private readonly CompositionContainer container;

        public DataViewsTests()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            // The started program supplies the mocked services that the tabs import, such as the
            // catalog and plate services.
            var program = AnalysisProgram.Start();
            // The licensed automation service of the program (the event log asks it for its feature).
            var automation = new Mock<IXfeAutomationService>();
            // As<ILicenseUsage> makes the same mock object implement that interface too, so the
            // event log's question for the feature name gets "Discovery".
            automation.As<ILicenseUsage>().Setup(l => l.FeatureName).Returns("Discovery");
            container = new CompositionContainer(new TypeCatalog(
                typeof(VisualizationViewModel), typeof(DataViewModel), typeof(GroupDataViewModel), typeof(RateDataViewModel),
                typeof(LevelDataViewModel), typeof(RawDataViewModel), typeof(CalibrationDataViewModel),
                typeof(CalibrationViewDataViewModel), typeof(CommandHistoryViewModel)), program.Container);
            // The automation mock goes into the child container only, so it is found next to the
            // tab view models.
            container.ComposeExportedValue(automation.Object);
            // The service locator is global, so each test's constructor points it at its own new
            // container; code resolving through it then sees this container's exports and the
            // program's.
            ServiceLocator.SetLocatorProvider(() => new MefServiceLocatorAdapter(container));
        }

        /// <summary>
        /// The test assay at 760 mmHg, with each reading's LED values (well w: on 100 + w, off 200 + w,
        /// reference on 300 + w, off 400 + w), an LED value and reference delta per calibrated well,
        /// and a buffer factor of 2.5 in the sample group.
        /// </summary>
        private static XfeAssay Assay()
        {
            XfeAssay assay = NewAssay();
            assay.AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure = 760;
            assay.AtmosphericPressure = 760;
            foreach (PlateTickDataSet tick in assay.AssayDataSet.PlateTickDataSets)
            {
                foreach (AnalyteDataSet reading in tick.AnalyteDataSetsByAnalyteName.Values)
                {
                    // Range(100, 3) gives 100, 101, 102, one value per well, so well w reads 100 +
                    // w; the raw tab later shows 102 for well 2.
                    reading.LedOnEmissionValues = Enumerable.Range(100, 3).ToList();
                    reading.LedOffEmissionValues = Enumerable.Range(200, 3).ToList();
                    reading.LedOnReferenceValues = Enumerable.Range(300, 3).ToList();
                    reading.LedOffReferenceValues = Enumerable.Range(400, 3).ToList();
                    // One use flag per well, matching the three emission values of each reading.
                    reading.LedUseValues = new List<double> { 1, 1, 1 };
                }
            }
            foreach (AnalyteCalibration calibration in assay.AssayDataSet.AnalyteCalibrationsByAnalyteName.Values)
            {
                // Adds a calibration row whose entry for well w is 10 + w, so well 1 reports an
                // LED value of 11.
                calibration.LedValues.Add(Enumerable.Range(10, 3).ToList());
                // Reference deltas follow the same rule from 20, so well 1 shows 21.
                calibration.IntialReferenceDeltaValues.Add(Enumerable.Range(20, 3).ToList());
            }
            var media = new RunningMediaCondition();
            media.RunningMedia.Add(new XFeMedia { BufferFactor = 2.5m });
            // Groups[1] is the sample group; the background group keeps no media, which is why its
            // PER stays zero.
            assay.Groups[1].RunningMediaCondition = media;
            // With the buffer factor of 2.5 and a volume of 2, this K of 1.5 makes PER 7.5 times
            // ECAR: an ECAR of 10 gives 75.
            assay.AssayDataSet.pHDataModifiers.Plate.KVolume = 1.5;
            return assay;
        }

        /// <summary>
        /// Callers do their own waiting, since each tab fills at its own pace. Values turn on
        /// normalization with the unit "cells"; without them the unit is empty and the factor is
        /// still passed.
        /// </summary>
        private VisualizationViewModel Open(XfeAssay assay, List<double> values = null, double factor = 1, VisualizationViewModel view = null)
        {
            // A view passed in keeps whatever Deserialize restored into it before the assay is
            // set.
            view = view ?? (VisualizationViewModel)container.GetExportedValue<IVisualization>();
            OnUi(() =>
            {
                view.SetAssay(assay);
                view.InitializeView(values, values == null ? string.Empty : "cells", factor);
            });
            return view;
        }

        /// <summary>
        /// Single fails the test when the view holds no tab of type T, or more than one.
        /// </summary>
        private static T Tab<T>(VisualizationViewModel view) => view.VM.Views.OfType<T>().Single();

        /// <summary>
        /// The slope grows with each measurement: the rate index 0 uses the well's slope once and
        /// index 1 uses it twice, then OcrPerMmHgPerMinute converts it.
        /// </summary>
        private static double Ocr(int well, int rate) => O2Slope[well] * (rate + 1) * OcrPerMmHgPerMinute;

        /// <summary>
        /// Well 1 thus gives 10 in the first measurement and 20 in the second, and well 2 gives 20
        /// and 40.
        /// </summary>
        private static double Ecar(int well, int rate) => MilliPhSlope[well] * (rate + 1);

        [Fact]
        public void TheDataViewHoldsItsTabsInTheirOrder()
        {
            VisualizationViewModel view = Open(Assay());

            // ViewModel and VM hand out the same object.
            Assert.Same(view.VM, view.ViewModel);
            Assert.Equal(new[] { "Group Data", "Rate Data", "Level Data", "Raw", "Calibration", "Calibration View", "Event Log" },
                view.VM.Views.Select(v => v.Name));
        }

        [Fact]
        public void TheRawDataTabListsEachWellsO2AndPhTicksAsTheAssayHoldsThem()
        {
            XfeAssay assay = Assay();
            RawDataViewModel raw = Tab<RawDataViewModel>(Open(assay));
            // Thirty rows are ten ticks times three wells.
            WaitFor(() => raw.RawData.Count == 30);

            RawDataHeader row = raw.RawData.Single(r => r.Tick == 7 && r.Well == 2);
            PlateTickDataSet tick = assay.AssayDataSet.PlateTickDataSets[7];
            Assert.Equal(tick.AnalyteDataSetsByAnalyteName["O2"].CorrectedEmissionValues[2], row.O2CorrectedEmissionValues);
            Assert.Equal(tick.AnalyteDataSetsByAnalyteName["pH"].CorrectedEmissionValues[2], row.PhCorrectedEmissionValues);
            Assert.Equal(AssayHelper.GetWellText(assay, 2), row.WellText);
            // A timestamp of seven minutes means tick 7 sits seven minutes in.
            Assert.Equal(TimeSpan.FromMinutes(7), row.TimeStamp);
            // 102 is 100 + 2, the LED on value that Assay() gave well 2.
            Assert.Equal(102, row.O2LedOnEmissionValues);
            // 402 is 400 + 2, the pH LED off reference of well 2.
            Assert.Equal(402, row.PhLedOffReferenceValues);
            Assert.Equal("Env. Temperature", raw.TemperatureLabel);
        }

        [Fact]
        public void TheRateDataTabGivesEachWellsRatesInEveryMeasurement()
        {
            RateDataViewModel rates = Tab<RateDataViewModel>(Open(Assay()));
            // Six rows are three wells times two rates; the wait lasts until every value is
            // filled, except A01's PER, since A01 is the background well.
            WaitFor(() => rates.RateData.Count == 6 && rates.RateData.All(r => r.O2 != 0 && r.Ph != 0 && (r.Per != 0 || r.WellText == "A01")));

            foreach (int rate in new[] { 0, 1 })
            {
                foreach (int well in new[] { 0, 1, 2 })
                {
                    // MeasurementPeriod counts from 1, and well indexes 0 to 2 are named A01 to
                    // A03.
                    WellData row = rates.RateData.Single(r => r.MeasurementPeriod == rate + 1 && r.WellText == "A0" + (well + 1));
                    Assert.Equal(Ocr(well, rate), row.O2, 6);
                    Assert.Equal(Ecar(well, rate), row.Ph, 9);
                    Assert.Equal(well == 0 ? 0 : Ecar(well, rate) * 7.5, row.Per, 9);     // ECAR * volume 2 * buffer factor 2.5 * K 1.5
                    Assert.Equal(well == 0 ? "Background" : "Sample", row.GroupName);
                }
            }
        }

        [Fact]
        public void TheGroupDataTabGivesEachGroupsRatesInEveryMeasurement()
        {
            GroupDataViewModel groups = Tab<GroupDataViewModel>(Open(Assay()));
            // Four rows are two groups times two measurements.
            WaitFor(() => groups.GroupDataValues.Count == 4 && groups.GroupDataValues.All(g => g.Ocr != 0 && g.Ecar != 0 && (g.Per != 0 || g.GroupName == "Background")));

            GroupData sample = groups.GroupDataValues.Single(g => g.GroupName == "Sample" && g.MeasurementPeriod == 2);
            Assert.Equal((Ocr(1, 1) + Ocr(2, 1)) / 2, sample.Ocr, 6);
            Assert.Equal((20 + 40) / 2.0, sample.Ecar, 9);
            // Deviations from the mean 30 are -10 and +10; the squares sum to 200, and divided by
            // n - 1 = 1 this gives 200, whose root is asserted.
            Assert.Equal(Math.Sqrt(200), sample.EcarError, 9);     // the standard deviation of 20 and 40
            // The group's ECAR of 30 times 7.5 gives 225.
            Assert.Equal(30 * 7.5, sample.Per, 9);
            GroupData background = groups.GroupDataValues.Single(g => g.GroupName == "Background" && g.MeasurementPeriod == 1);
            Assert.Equal(Ecar(0, 0), background.Ecar, 9);
        }

        [Fact]
        public void TheLevelDataTabGivesEachWellsO2AndPhLevels()
        {
            LevelDataViewModel levels = Tab<LevelDataViewModel>(Open(Assay()));
            WaitFor(() => levels.LevelData.Count > 0 && levels.LevelData.All(r => r.O2 != 0 && r.Ph != 0));

            // Every A03 level lies between 150 and 150 - 64 = 86 for O2, and between 7.4 and 7.24
            // for pH.
            Assert.All(levels.LevelData.Where(r => r.WellText == "A03"), r => Assert.InRange(r.O2, 150 - 8 * 2 * 4 - 1e-6, 150 + 1e-6));
            Assert.All(levels.LevelData.Where(r => r.WellText == "A03"), r => Assert.InRange(r.Ph, 7.4 - 0.02 * 2 * 4 - 1e-9, 7.4 + 1e-9));
            // Both ends of those ranges are reached by some A03 row, at the start level and at the
            // lowest.
            Assert.Contains(levels.LevelData, r => r.WellText == "A03" && Math.Abs(r.O2 - 150) < 1e-6 && Math.Abs(r.Ph - 7.4) < 1e-9);
            Assert.Contains(levels.LevelData, r => r.WellText == "A03" && Math.Abs(r.O2 - (150 - 64)) < 1e-6 && Math.Abs(r.Ph - (7.4 - 0.16)) < 1e-9);
        }

        [Fact]
        public void TheCalibrationTabShowsTheAssaysCalibration()
        {
            XfeAssay assay = Assay();
            assay.AssayDataSet.CalibrationStartTemperature = 37.456;
            CalibrationDataViewModel calibration = Tab<CalibrationDataViewModel>(Open(assay));

            Assert.Equal(O2TargetEmission, calibration.TargetEmissionValueO2);
            Assert.Equal(PhCalibrationEmission, calibration.TargetEmissionValuePh);
            // 37.456 is shown rounded to two decimals.
            Assert.Equal("37.46", calibration.CalibrationStartTemperature);
            Assert.Equal("N.R.", calibration.CalibrationEndTemperature);     // not recorded
            Assert.Equal(3, calibration.MaxRows);
            // Rows are indexed by well, so RawData[1] holds well 1.
            ViewModel.CalibrationData well = calibration.RawData[1];
            Assert.Equal(AssayHelper.GetWellText(assay, 1), well.Well);
            Assert.Equal("Good", well.O2Status);
            Assert.Equal(11, well.O2LedValue);
            Assert.Equal((int)O2TargetEmission, well.O2CalibrationEmissionValue);
            Assert.Equal((int)PhCalibrationEmission, well.PhCalibrationEmissionValue);
            Assert.Equal(21, well.PhInitialReferenceDeltaValue);
        }

        [Fact]
        public void TheCalibrationViewGivesEachWellItsO2AndPhQuality()
        {
            XfeAssay assay = Assay();
            // Only well 2's pH status in the first calibration row is failed; its O2 status is
            // still good.
            assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[0][2] = CalibrationQuality.Failed;
            CalibrationViewDataViewModel plate = Tab<CalibrationViewDataViewModel>(Open(assay));

            // The test assay's wells form one row of three columns.
            Assert.Equal(1, plate.LayoutRows);
            Assert.Equal(3, plate.LayoutColumns);
            // The calibration entries of a well are read on the UI scheduler.
            var quality = OnUi(() => plate.Wells[2].CalibrationData.ToDictionary(c => c.Analyte, c => c.Quality));
            Assert.Equal((int)CalibrationQuality.Good, quality["O2"]);
            Assert.Equal((int)CalibrationQuality.Failed, quality["pH"]);
        }

        [Fact]
        public void TheEventLogShowsTheRunsCommandsAndConsumables()
        {
            XfeAssay assay = Assay();
            assay.AssayDataSet.CommandHistory.Add(new CommandHistory { CommandName = "Mix", CommandIndex = 1 });
            assay.Cartridge.SetBarcode("C12345" + "04521");     // lot: day 45 of 2021
            assay.LastRunOn = new DateTime(2022, 2, 14);
            assay.InstrumentSerialNumber = "X1";
            CommandHistoryViewModel log = Tab<CommandHistoryViewModel>(Open(assay));

            Assert.Equal("Mix", log.CommandHistory.Single().CommandName);
            Assert.Equal("04521", log.CartridgeLot);
            Assert.Equal("Valid", log.CartridgeValidity);     // a year after 14 February 2021, the last valid day
            Assert.Equal("???", log.PlateValidity);           // the plate has no lot
            Assert.Equal(760, log.AtmosphericPressure);
            Assert.Equal("X1", log.DeviceSerial);             // read after the licence check
            Assert.True(log.Has2EOBoards);                    // three columns: only 1 or 6 have one board

            // One day past the last valid day, a fresh SetAssay works the validity out again and
            // it turns to expired.
            assay.LastRunOn = new DateTime(2022, 2, 15);
            OnUi(() => log.SetAssay(assay));
            Assert.Equal("Expired", log.CartridgeValidity);
        }

        [Fact]
        public void AnImportedPlateLotOfFourDigitsHasNoValidityAndTheEventLogStillShowsTheRest()
        {
            XfeAssay assay = Assay();
            assay.Plate.Lot = "1234";     // as an XFD file's consumable info may hold it
            assay.InstrumentSerialNumber = "X1";
            CommandHistoryViewModel log = Tab<CommandHistoryViewModel>(Open(assay));

            Assert.Equal("???", log.PlateValidity);
            // A plate lot the validity check cannot use does not keep the serial number, read
            // later, from showing.
            Assert.Equal("X1", log.DeviceSerial);
        }

        [Fact]
        public void NormalizedRatesAreDividedByEachWellsValueTimesTheFactorButRawDataIsNot()
        {
            XfeAssay assay = Assay();
            // Wells 0 to 2 get the values 3, 5 and 4, and the factor is 2.
            VisualizationViewModel view = Open(assay, new List<double> { 3, 5, 4 }, 2.0);
            RateDataViewModel rates = Tab<RateDataViewModel>(view);
            RawDataViewModel raw = Tab<RawDataViewModel>(view);
            WaitFor(() => rates.RateData.Count == 6 && rates.RateData.All(r => r.Ph != 0 || r.WellText == "A01") && raw.RawData.Count == 30);

            Assert.True(rates.IsNormalized);
            // Well A02's first ECAR of 10, divided by its value 5 and multiplied by the factor 2,
            // gives 4.
            Assert.Equal(10 / 5.0 * 2.0, rates.RateData.Single(r => r.MeasurementPeriod == 1 && r.WellText == "A02").Ph, 9);
            Assert.False(raw.IsNormalized);
            // Index 0 is the background well, whose value is not needed.
            Assert.True(rates.IsNormalizationValid(0));     // a background well needs no value
        }

        [Fact]
        public void RawDataStartsAtTheFirstRatesFirstTick()
        {
            XfeAssay assay = Assay();
            // The first rate now starts at tick 2, so ticks 0 and 1 leave the raw data: eight
            // ticks times three wells are 24 rows.
            assay.AssayDataSet.RateSpans[0] = new RateSpan(2, 4, false);
            RawDataViewModel raw = Tab<RawDataViewModel>(Open(assay));

            WaitFor(() => raw.RawData.Count == 24);
            Assert.Equal(2, raw.RawData.Min(r => r.Tick));
        }

        [Fact]
        public void RefreshingTheRawTabWhileItLoadsListsEachTickAndWellOnce()
        {
            XfeAssay assay = Assay();
            for (int tick = 0; tick < 300; tick++)
                assay.AssayDataSet.PlateTickDataSets.Add(assay.AssayDataSet.PlateTickDataSets[9]);
            var raw = container.GetExportedValue<RawDataViewModel>();
            OnUi(() => raw.SetAssay(assay));
            int loaded = 0;
            // Loads run on the thread pool, so the count of RawData changes is raised with
            // Interlocked.
            raw.PropertyChanged += (s, e) => { if (e.PropertyName == "RawData") System.Threading.Interlocked.Increment(ref loaded); };

            // Called off the test's UI scheduler, so each load runs on the thread pool as in the program.
            raw.Refresh();
            raw.Refresh();

            WaitFor(() => loaded == 2);
            // Two loads but 930 rows, 310 ticks times three wells, so the second load does not add
            // to the first one's rows.
            Assert.Equal(310 * 3, raw.RawData.Count);
        }

        [Fact]
        public void WithoutAPhCalibrationTheCalibrationTabIsLeftEmpty()
        {
            XfeAssay assay = Assay();
            assay.AssayDataSet.AnalyteCalibrationsByAnalyteName.Remove("pH");
            var calibration = container.GetExportedValue<CalibrationDataViewModel>();
            OnUi(() => calibration.SetAssay(assay));

            OnUi(() => calibration.Refresh());     // the missing pH calibration is handled

            Assert.Empty(calibration.RawData);
        }

        [Fact]
        public void TheSessionKeepsTheSelectedTabAndEachTabsSettings()
        {
            VisualizationViewModel view = Open(Assay());
            RateDataViewModel rates = Tab<RateDataViewModel>(view);
            OnUi(() =>
            {
                // Index 2 is the Level Data tab in the tab order.
                view.VM.SelectedTabIndex = 2;
                rates.IsBackgroundCorrectionOn = false;     // on by default
                rates.GridLayout = "<layout/>";
            });
            string data = OnUi(() => view.Serialize());

            var again = (VisualizationViewModel)container.GetExportedValue<IVisualization>();
            // Deserializing before the assay is opened lets the restored tab settings apply when
            // the view is set up.
            again.Deserialize(again.ViewId, data);
            Open(Assay(), view: again);

            Assert.Equal(2, again.VM.SelectedTabIndex);
            RateDataViewModel restored = Tab<RateDataViewModel>(again);
            Assert.False(restored.IsBackgroundCorrectionOn);
            Assert.Equal("<layout/>", restored.GridLayout);
            // The group tab still has background correction on, so the setting is stored for each
            // tab on its own.
            Assert.True(Tab<GroupDataViewModel>(again).IsBackgroundCorrectionOn);
        }
    }
}
