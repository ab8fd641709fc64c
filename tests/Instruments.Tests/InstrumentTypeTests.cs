/*
 * Tests how the program's instrument types, looked up through the locator of one InstrumentProgram
 * per test, build new assays from stored settings, correct their configuration defaults and check
 * assays against instrument limits. Each test writes the settings it needs into _program.Settings
 * before creating an assay or calling a part, because the assertions show creation and FixDefaults
 * read them. CreateAssay, WellsOf and BackgroundWells turn the created plate into well indices so
 * layouts can be compared as plain arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Options;
using Xunit;

namespace Instruments.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test method and disposes it afterwards, so no settings
    /// or parts carry over between tests.
    /// </summary>
    public class InstrumentTypeTests : IDisposable
    {
        private readonly InstrumentProgram _program = new InstrumentProgram();

        public void Dispose() => _program.Dispose();

        /// <summary>
        /// The cast throws InvalidCastException if an instrument's CreateAssay returns something
        /// other than an XfeAssay; an unknown Guid throws XfeMissingInstrumentException before
        /// that, as the refusal test shows.
        /// </summary>
        private XfeAssay CreateAssay(Guid instrument) => (XfeAssay)_program.Locator.GetInstrument(instrument).CreateAssay();

        /// <summary>
        /// Compares ParentGroup by reference and yields zero-based plate indices in plate order, or
        /// an empty array when the group has no wells.
        /// </summary>
        private static int[] WellsOf(XfeAssay assay, WellGroup group) =>
            assay.Plate.Wells.Select((well, index) => new { well, index }).Where(w => w.well.ParentGroup == group).Select(w => w.index).ToArray();

        /// <summary>
        /// Single throws unless exactly one group is marked background, so every caller also checks
        /// that there is exactly one.
        /// </summary>
        private static int[] BackgroundWells(XfeAssay assay) => WellsOf(assay, assay.Groups.Single(g => g.IsBackground));

        [Fact]
        public void TheProgramFindsEachInstrumentTypeWithItsDefaultsPagesAndSettings()
        {
            // Ordinal sorting makes the expected order independent of culture and of the order in
            // which parts were discovered.
            Assert.Equal(
                new[] { "Seahorse XF Flex", "Seahorse XF Flex Hypoxia", "Seahorse XFp Hypoxia", "Syvaren XF Pro Hypoxia", "XFe24", "XFe96" },
                _program.Locator.Instruments.Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(InstrumentTypeID.XF24FluxPh, _program.Locator.GetInstrument(AppAndInstrumentLocator.Xfe24PHGuid).Device);
            // All eight configuration parts loaded their defaults into one dictionary without a clash.
            Assert.Equal(8, _program.All<IConfigurationServicePart>().Count());
            // IDs are compared as sorted strings, which matches numeric order only while each ID
            // is one digit.
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "7", "8", "9" }, _program.Parts<IInstrumentOptionsPart>().Select(p => p.Metadata.ID).OrderBy(id => id));
            Assert.Equal(3, _program.Parts<IAssaySettingPart>().Count());
        }

        [Fact]
        public void AnUnknownInstrumentIsRefused()
        {
            Assert.Throws<XfeMissingInstrumentException>(() => _program.Locator.GetInstrument(Guid.NewGuid()));
        }

        [Fact]
        public void Xfe24AssayStartsWithItsStoredProtocolDefaults()
        {
            // Going by the assertions below, this stores 4 baseline loops, a 180 s mix (3 minutes)
            // and a 240 s measure (4 minutes) under the "24" key.
            _program.StoreProtocolDefaults("24", 4, 180, 0, 240);
            // Settings hold strings; the assay parses this one into 745.5.
            _program.Settings.Values["AtmosphericPressure"] = "745.5";

            XfeAssay assay = CreateAssay(AppAndInstrumentLocator.Xfe24Guid);

            Assert.Equal("New XFe24 Assay", assay.Name);
            Assert.Equal(24, assay.Plate.Wells.Count);
            // The calibration step takes the equilibrate defaults the base configuration adds under "24".
            var calibrate = (CalibrationInstruction)assay.Protocol.Instructions[0];
            // These values come from the equilibrate defaults, not from the protocol defaults
            // stored above.
            Assert.Equal(3, calibrate.LoopCount);
            Assert.Equal(TimeSpan.FromMinutes(2), calibrate.MixTime);
            var baseline = (MeasurementInstruction)assay.Protocol.Instructions[1];
            Assert.Equal("Baseline", baseline.InstructionName);
            Assert.Equal(4, baseline.LoopCount);
            Assert.Equal(TimeSpan.FromMinutes(3), baseline.MixTime);
            Assert.Equal(TimeSpan.FromMinutes(4), baseline.MeasureTime);
            Assert.Equal(new[] { 0, 9, 14, 23 }, BackgroundWells(assay));
            Assert.Equal(745.5, assay.AtmosphericPressure);
            Assert.False(assay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection);
        }

        [Fact]
        public void Xfe24PFixDefaultsForcesTheLimitsAndRaisesAShortMeasureTime()
        {
            // Defaults (and so stored values) of a short measure time and a long enough mix time.
            foreach (var setting in new Dictionary<string, string> { { "MeasureTime24P", "90" }, { "MixTime24P", "150" } })
            {
                // Setting both the default and the stored value to the same short time checks that
                // FixDefaults raises a stored value too, not just the default.
                _program.Settings.Defaults[setting.Key] = new ConfigDefault { DefaultValue = setting.Value };
                _program.Settings.Values[setting.Key] = setting.Value;
            }
            var part = _program.All<IConfigurationServicePart>().OfType<Xfe.Instruments.Xfe24P.Xfe24PInstrumentConfiguration>().Single();

            // The assertions show the 90 s measure time raised to 120, the 150 s mix time kept,
            // and the minimum and maximum measure limits forced to 60 and 1200 s.
            Assert.True(part.FixDefaults(_program.Settings));

            Assert.Equal("120", _program.Settings.Values["MeasureTime24P"]);
            Assert.Equal("150", _program.Settings.Values["MixTime24P"]);
            Assert.Equal("60", _program.Settings.Values["MinMeasureTime24P"]);
            Assert.Equal("1200", _program.Settings.Values["MaxMeasureTime24P"]);
            Assert.Equal("100301", _program.Settings.Values["ZMaximum24P"]);
        }

        [Fact]
        public void Xfe96AndXfe96hFixDefaultsKeepAStoredInjectionOpenTime()
        {
            // A stored open time must survive FixDefaults for both the 96 and 96h parts.
            _program.Settings.Values["InjectionOpenTimeInMilliseconds96"] = "300";
            _program.Settings.Values["InjectionOpenTimeInMilliseconds96h"] = "300";

            Assert.True(_program.All<IConfigurationServicePart>().OfType<Xfe.Instruments.Xfe96.Xfe96InstrumentConfiguration>().Single().FixDefaults(_program.Settings));
            Assert.True(_program.All<IConfigurationServicePart>().OfType<Xfe.Instruments.Xfe96h.XfeInstrumentConfiguration>().Single().FixDefaults(_program.Settings));

            Assert.Equal("300", _program.Settings.Values["InjectionOpenTimeInMilliseconds96"]);
            Assert.Equal("300", _program.Settings.Values["InjectionOpenTimeInMilliseconds96h"]);
        }

        [Fact]
        public void Xfe24PhAssayHasItsHypoxiaGroupAndSulfiteInEveryPort()
        {
            _program.StoreProtocolDefaults("24Ph", 3, 180, 0, 180);

            XfeAssay assay = CreateAssay(AppAndInstrumentLocator.Xfe24PHGuid);

            Assert.Equal(5.0, assay.AssayDataSet.O2DataModifiers.TargetO2);
            Assert.Equal(new[] { 0, 23 }, BackgroundWells(assay));
            WellGroup hypoxia = assay.Groups[1];
            Assert.Equal("Hypoxia", hypoxia.GroupName);
            // With six columns these are column 5 of rows 0 to 2: 0*6+5, 1*6+5 and 2*6+5.
            Assert.Equal(new[] { 5, 11, 17 }, WellsOf(assay, hypoxia));
            // Single throws unless the strategy holds exactly one condition; Assert.Same then
            // checks that the group references that same object, not a copy.
            var sulfite = (InjectionCondition)assay.AssayStrategies.InjectionStrategy.Conditions.Single();
            Assert.Same(sulfite, hypoxia.InjectionCondition);
            // One injection per port: the alias names of a port add none.
            Assert.Equal(new List<PortLocations> { PortLocations.None, PortLocations.A, PortLocations.B, PortLocations.C, PortLocations.D },
                sulfite.Injections.Select(i => i.Port.PortLocation).ToList());
        }

        [Fact]
        public void Xfe24PhVerifyWarnsWhenNoWellIsInTheHypoxiaGroup()
        {
            _program.StoreProtocolDefaults("24Ph", 3, 180, 0, 180);
            XfeAssay assay = CreateAssay(AppAndInstrumentLocator.Xfe24PHGuid);
            IInstrumentType instrument = _program.Locator.GetInstrument(AppAndInstrumentLocator.Xfe24PHGuid);
            var errors = new List<string>();
            var warnings = new List<string>();

            // The error and warning lists are never cleared between the two calls, so the later
            // check uses Contains rather than an exact match.
            instrument.VerifyAssay(assay, errors, warnings);
            Assert.DoesNotContain("You need to assign at least one well to the Hypoxia group.", warnings);

            // Clearing ParentGroup unassigns the wells but leaves the Hypoxia group in
            // assay.Groups, which is the case the warning covers.
            foreach (var well in assay.Plate.Wells.Where(w => w.ParentGroup == assay.Groups[1]))
            {
                well.ParentGroup = null;
            }
            instrument.VerifyAssay(assay, errors, warnings);
            Assert.Contains("You need to assign at least one well to the Hypoxia group.", warnings);
        }

        [Fact]
        public void Xfe96AssayHasTheFourCornersAsBackground()
        {
            _program.StoreProtocolDefaults("96", 3, 180, 0, 180);
            _program.Settings.Values["AtmosphericPressure"] = "760";

            XfeAssay assay = CreateAssay(AppAndInstrumentLocator.Xfe96Guid);

            Assert.Equal("New XFe96 Assay", assay.Name);
            Assert.Equal(96, assay.Plate.Wells.Count);
            // The corners of an 8 by 12 plate: 0, 11, 7*12 = 84 and 84+11 = 95.
            Assert.Equal(new[] { 0, 11, 84, 95 }, BackgroundWells(assay));
            Assert.Equal(760.0, assay.AtmosphericPressure);
        }

        [Fact]
        public void VerifyAssayChecksEachMeasuringStepAgainstTheInstrumentLimits()
        {
            // The three numeric arguments after the loop count are mix, wait and measure time, the
            // same order AddMeasurementInstruction uses below.
            _program.StoreProtocolDefaults("96", 3, 180, 0, 180);
            // Limits in seconds: measure at least 120 (recommended 180) and at most 1200, mix at least 60.
            foreach (var limit in new Dictionary<string, string>
            {
                { "MinMeasureTime96", "120" }, { "RecommendedMinMeasureTime96", "180" }, { "MaxMeasureTime96", "1200" },
                { "MinMixTime96", "60" }, { "RecommendedMinMixTime96", "60" },
            })
            {
                _program.Settings.Values[limit.Key] = limit.Value;
            }
            XfeAssay assay = CreateAssay(AppAndInstrumentLocator.Xfe96Guid);
            // Short measures 1 minute against a 120 s minimum (error); Brief measures 2.5 minutes,
            // above the minimum but below the 180 s recommendation (warning only).
            AssayHelper.AddMeasurementInstruction(assay, "Short", 1, TimeSpan.FromMinutes(3), TimeSpan.Zero, TimeSpan.FromMinutes(1));
            AssayHelper.AddMeasurementInstruction(assay, "Brief", 1, TimeSpan.FromMinutes(3), TimeSpan.Zero, TimeSpan.FromMinutes(2.5));
            // Long breaks two limits at once: a 30-minute measure above 1200 s and a 30 s mix
            // below 60 s, giving two errors.
            AssayHelper.AddMeasurementInstruction(assay, "Long", 1, TimeSpan.FromSeconds(30), TimeSpan.Zero, TimeSpan.FromMinutes(30));
            // A step that does not measure, and an injection with zero times, must add no message,
            // since the lists below are matched exactly.
            AssayHelper.AddMeasurementInstruction(assay, "Off", 1, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, false, false);
            AssayHelper.AddInjectionInstruction(assay, "Inject only", new List<PortLocations> { PortLocations.A }, false, 1, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero);
            var errors = new List<string>();
            var warnings = new List<string>();

            _program.Locator.GetInstrument(AppAndInstrumentLocator.Xfe96Guid).VerifyAssay(assay, errors, warnings);

            // Errors follow the order of the steps, and within Long the measure check comes before
            // the mix check; limits are shown in minutes with two decimals, so 120 s reads "2.00
            // minutes".
            Assert.Equal(new[]
            {
                "Short: the measure time is below the minimum of 2.00 minutes.",
                "Long: the measure time is above the maximum of 20.00 minutes.",
                "Long: the mix time is below the minimum of 1.00 minutes.",
            }, errors);
            Assert.Equal(new[] { "Brief: the measure time is below the recommended minimum of 3.00 minutes." }, warnings);
        }

        [Fact]
        public void Xfe96hAssaySettingTakesTheDefaultTargetAndWarnsBelowTheMinimum()
        {
            var setting = _program.Parts<IAssaySettingPart>().Select(p => p.Value).OfType<Xfe.Instruments.Xfe96h.Settings.HypoxiaSettingsViewModel>().Single();
            var assay = new XfeAssay();

            // Availability depends on the instrument Guid, so the same setting is offered for 96h
            // and not for 96.
            Assert.True(setting.IsAvailable(AppAndInstrumentLocator.Xfe96HGuid, Guid.Empty));
            Assert.False(setting.IsAvailable(AppAndInstrumentLocator.Xfe96Guid, Guid.Empty));
            setting.Initialize(assay);
            Assert.Equal(5.0, assay.AssayDataSet.O2DataModifiers.TargetO2);
            Assert.False(setting.ShowWarning);

            // The default target of 5.0 gives no warning; lowering it to 2 must turn ShowWarning
            // on, as the part's minimum lies between the two.
            setting.TargetO2 = 2;
            Assert.True(setting.ShowWarning);
        }

        [Fact]
        public void RalriVikVerifyWarnsWhenTwoGroupsShareTheSulfite()
        {
            _program.StoreProtocolDefaults("96Ph", 3, 180, 0, 180);
            XfeAssay assay = CreateAssay(AppAndInstrumentLocator.RalriVikGuid);
            IInstrumentType instrument = _program.Locator.GetInstrument(AppAndInstrumentLocator.RalriVikGuid);
            var warnings = new List<string>();

            // The last column of rows 1 to 6 on a 12-column plate: 1*12+11 = 23 up to 6*12+11 =
            // 83.
            Assert.Equal(new[] { 23, 35, 47, 59, 71, 83 }, WellsOf(assay, assay.Groups[1]));
            instrument.VerifyAssay(assay, new List<string>(), warnings);
            Assert.Empty(warnings);

            // The copy shares the same InjectionCondition object; it is reused so the check sees
            // two groups holding one condition without any wells being moved.
            assay.Groups.Add(new WellGroup { GroupName = "Copy", Ordinal = 3, InjectionCondition = assay.Groups[1].InjectionCondition });
            instrument.VerifyAssay(assay, new List<string>(), warnings);
            // The list is reused from the first call, so the exact match also confirms that call
            // added nothing.
            Assert.Equal(new[] { "Only one group may contain the Hypoxia injection condition" }, warnings);
        }

        [Fact]
        public void RalriVikValidateDataHandsTheHypoxiaWellsToTheCalculator()
        {
            _program.StoreProtocolDefaults("96Ph", 3, 180, 0, 180);
            XfeAssay assay = CreateAssay(AppAndInstrumentLocator.RalriVikGuid);
            string message;

            // No measurements yet: the run-time calculator refuses to recalculate.
            Assert.False(_program.Locator.GetInstrument(AppAndInstrumentLocator.RalriVikGuid).ValidateData(assay, out message));
            Assert.Equal("DoHypoxiaCommand; Measurement data not found", message);
        }

        [Fact]
        public void XfphAssayFillsItsEightWellsAndFourInjections()
        {
            // Two loops per step; the assertion on each injection's LoopCount checks that this
            // value reached all four injection steps.
            _program.StoreProtocolDefaults("8h", 2, 120, 0, 180);

            XfeAssay assay = CreateAssay(AppAndInstrumentLocator.XfpHGuid);

            Assert.Equal(8, assay.Plate.Wells.Count);
            Assert.True(assay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection);
            Assert.Equal(5.0, assay.AssayDataSet.O2DataModifiers.TargetO2);
            Assert.True(((CalibrationInstruction)assay.Protocol.Instructions[0]).EqualibrateAfterCalibrate);
            var injections = assay.Protocol.Instructions.OfType<InjectionInstruction>().ToList();
            // Single throws if an injection step has more or fewer than one port, so each step
            // must inject from exactly one port, A to D in order.
            Assert.Equal(new List<PortLocations> { PortLocations.A, PortLocations.B, PortLocations.C, PortLocations.D }, injections.Select(i => i.AssociatedPorts.Single()).ToList());
            Assert.All(injections, i => Assert.Equal(2, i.LoopCount));
            Assert.Equal(new[] { 0, 7 }, BackgroundWells(assay));
            Assert.Equal(new[] { 1, 6 }, WellsOf(assay, assay.Groups.Single(g => g.GroupName == "Hypoxia")));
            Assert.Equal(new[] { 2, 3, 4, 5 }, WellsOf(assay, assay.Groups.Single(g => g.GroupName == "Group 1")));
            // The count covers the background, Hypoxia and Group 1 groups along with every other
            // group the instrument creates.
            Assert.Equal(10, assay.Groups.Count);
        }
    }
}
