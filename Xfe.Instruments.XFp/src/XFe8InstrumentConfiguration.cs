/*
 * Registers this instrument's configuration with MEF and seeds its default settings. LoadDefaults
 * lets the base class load its own defaults first, then adds each setting as a string with an
 * empty third argument. FixDefaults works on a configuration service. It writes fixed measure and
 * mix limits and raises the measure and mix times to at least 120.
 */
using System.ComponentModel.Composition;
using System.Collections.Generic;
using XfeInstrumentBase;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces.Services;



namespace Xfe.Instruments.XFp
{
    /// <summary>
    /// NonShared gives every importer its own instance, so instances hold no state in common.
    /// </summary>
    [Export(typeof(IConfigurationServicePart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class XFe8InstrumentConfiguration : InstrumentConfigurationBase
    {

        /// <summary>
        /// This is the same "PE" suffix the options view model returns, and the timing keys added
        /// below carry it in their names.
        /// </summary>
        protected override string DeviceSuffix
        {
            get
            {
                return "PE";
            }
        }

        /// <summary>
        /// Every setting goes through the inherited AddDefault with its value as a string. The
        /// defaults dictionary itself is passed only to the base call.
        /// </summary>
        public override void LoadDefaults(Dictionary<string, ConfigDefault> defaults)
        {
            // The base defaults are loaded before any of the entries below are added.
            base.LoadDefaults(defaults);

            AddDefault(ConfigurationSetting.ExportData, "True", "");

            // This timing group holds the current mix, wait and measure values plus their min, max
            // and default bounds. Note that MeasureTimePE's 99 is below MinMeasureTimePE's 120,
            // and MixTimePE's 3 is below 120; FixDefaults raises both when it runs.
            AddDefault(ConfigurationSetting.MixTimePE, "3", "");
            AddDefault(ConfigurationSetting.WaitTimePE, "1", "");
            AddDefault(ConfigurationSetting.MeasureTimePE, "99", "");
            AddDefault(ConfigurationSetting.MaxMixTimePE, "180", "");
            AddDefault(ConfigurationSetting.MinWaitTimePE, "120", "");
            AddDefault(ConfigurationSetting.MaxWaitTimePE, "43200", "");
            AddDefault(ConfigurationSetting.MinMeasureTimePE, "120", "");
            AddDefault(ConfigurationSetting.DefaultMaxMixTimePE, "180", "");
            AddDefault(ConfigurationSetting.DefaultWaitTimePE, "60", "");
            AddDefault(ConfigurationSetting.MaxMeasureTimePE, "1200", "");
            AddDefault(ConfigurationSetting.TemplateSent, "True", "");
            AddDefault(ConfigurationSetting.DefaultMinMeasureTimePE, "120", "");
            AddDefault(ConfigurationSetting.MinMixTimePE, "0", "");
            AddDefault(ConfigurationSetting.DefaultMinWaitTimePE, "0", "");
            AddDefault(ConfigurationSetting.DefaultMaxWaitTimePE, "43200", "");

            // Chamber pressure, scale, valve, vacuum, fan and injection port values follow, each
            // given as a plain number or flag string; the code attaches no units to them.
            AddDefault(ConfigurationSetting.ExperimentalChamberPressDuration, "200", "");
            AddDefault(ConfigurationSetting.ExperimentalChamberPressInterval, "150", "");
            AddDefault(ConfigurationSetting.ExperimentalChamberPressEthDrop, "275", "");
            AddDefault(ConfigurationSetting.ExperimentalChamberPressArmed, "25", "");
            AddDefault(ConfigurationSetting.ExperimentalChamberPressArmDelay, "20", "");
            AddDefault(ConfigurationSetting.ExperimentalChamberPressHoldReleaseDelay, "35", "");
            AddDefault(ConfigurationSetting.ExperimentalChamberPressHoldReleaseRepeat, "12", "");
            AddDefault(ConfigurationSetting.ExperimentalChamberPressIsolationValveTimeout, "120", "");
            AddDefault(ConfigurationSetting.ExperimentalScaleMaxLimit, "192", "");
            AddDefault(ConfigurationSetting.ExperimentalScaleDebugStopPressState, "false", "");

            AddDefault(ConfigurationSetting.ReferenceChamberPressScaleMaxLimit, "192", "");
            AddDefault(ConfigurationSetting.ReferenceChamberPressScaleMinLimit, "120", "");

            AddDefault(ConfigurationSetting.ExperimentalValveInjectionLoopReference, "2", "");

            AddDefault(ConfigurationSetting.ExperimentalValveInjectionLoopSequence, "10", "");

            AddDefault(ConfigurationSetting.ExperimentalValveInjectionLoopExperimental, "10", "");

            AddDefault(ConfigurationSetting.ExperimentalVacuumOn, "50000", "");

            AddDefault(ConfigurationSetting.ExperimentalVacuumFlushVacuumFlow, "1000", "");

            AddDefault(ConfigurationSetting.ExperimentalVacuumSpeedup, "15000", "");

            AddDefault(ConfigurationSetting.ExperimentalVacuumSteadyState, "35000", "");

            AddDefault(ConfigurationSetting.ExperimentalVacuumDebugM5StopM11M12, "false", "");

            AddDefault(ConfigurationSetting.ExperimentalVacuumDebugM5StopM13, "false", "");

            AddDefault(ConfigurationSetting.ExperimentalVacuumFlush, "10000", "");

            AddDefault(ConfigurationSetting.ExperimentalVacuumSteadyState2, "40000", "");

            AddDefault(ConfigurationSetting.ExperimentalVacuumSteadyState3, "22750", "");

            AddDefault(ConfigurationSetting.ExperimentalVacuumTimeout, "600", "");

            AddDefault(ConfigurationSetting.ExperimentalGeneralBadAirCheck, "1", "");

            AddDefault(ConfigurationSetting.ExperimentalGeneralAirTimeout, "60", "");

            AddDefault(ConfigurationSetting.ExperimentalGeneralEthTimeout, "120", "");

            AddDefault(ConfigurationSetting.ExperimentalGeneralBadAirLogbookInterval, "1800", "");

            AddDefault(ConfigurationSetting.ExperimentalFansTemperatureBlow, "0", "");

            AddDefault(ConfigurationSetting.ExperimentalValveSoakDrop, "19250", "");

            AddDefault(ConfigurationSetting.ExperimentalValveAmbEth, "1300", "");

            AddDefault(ConfigurationSetting.ExperimentalValveEthPressureRet, "0", "");

            AddDefault(ConfigurationSetting.ExperimentalValveIsoPressure, "13001", "");

            AddDefault(ConfigurationSetting.ExperimentalValveRefPressure, "0", "");

            AddDefault(ConfigurationSetting.ExperimentalValveIsoPressureExp, "7500", "");

            AddDefault(ConfigurationSetting.ExperimentalValveDropExp, "16720", "");

            AddDefault(ConfigurationSetting.ExperimentalPressureApparatusAmbient, "0", "");

            AddDefault(ConfigurationSetting.ExperimentalStaySeal, "13750", "");

            AddDefault(ConfigurationSetting.ExperimentalCalDrop, "13750", "");

            AddDefault(ConfigurationSetting.ExperimentalCarTrigger, "17550", "");

            AddDefault(ConfigurationSetting.ExperimentalMidTrigger, "18250", "");

            AddDefault(ConfigurationSetting.ExperimentalChamberPressPostPresStop, "0", "");

            AddDefault(ConfigurationSetting.ExperimentalChamberPressTarget, "92001", "");

            AddDefault(ConfigurationSetting.ExperimentalInjectionPortOutlet, "0", "");

            AddDefault(ConfigurationSetting.ExperimentalInjectionPortInlet, "0", "");

            AddDefault(ConfigurationSetting.ExperimentalInjectionPortRefOutlet, "0", "");

            AddDefault(ConfigurationSetting.ExperimentalInjectionPortRefInlet, "0", "");

            AddDefault(ConfigurationSetting.ExperimentalInjectionPortArmed, "0", "");

            // Several injection port values are negative, so these entries are signed integers.
            AddDefault(ConfigurationSetting.ExperimentalInjectionPortDrift, "-11300", "");

            AddDefault(ConfigurationSetting.ExperimentalInjectionPortBypass, "-1530", "");

            AddDefault(ConfigurationSetting.ExperimentalInjectionPortArmDelay, "0", "");

            AddDefault(ConfigurationSetting.ExperimentalInjectionPortOpen2, "-4400", "");

            AddDefault(ConfigurationSetting.ExperimentalInjectionPortOpen3, "-4400", "");

            AddDefault(ConfigurationSetting.ExperimentalInjectionPortVacuumArmed, "-770", "");
            AddDefault(ConfigurationSetting.ExperimentalInjectionPortOpen4, "0", "");

            AddDefault(ConfigurationSetting.ExperimentalScaleExpPressSetpoint, "200", "");

            AddDefault(ConfigurationSetting.ExperimentalScaleExpPress1Tol, "667", "");

            AddDefault(ConfigurationSetting.ExperimentalScaleExpPress2Tol, "667", "");

            // 0.75 is the only fractional value in the list; reading it with int.Parse, as
            // FixDefaults does for its own keys, would throw a FormatException.
            AddDefault(ConfigurationSetting.ExperimentalScaleExpPress3Tol, "0.75", "");

            AddDefault(ConfigurationSetting.ExperimentalScaleEquilibrationDelay, "110", "");

            AddDefault(ConfigurationSetting.ExperimentalScaleEquilibrationTimeout, "10000", "");

            AddDefault(ConfigurationSetting.TesterAlign3, "true", "");

            AddDefault(ConfigurationSetting.TesterAlign4, "false", "");
        }

        /// <summary>
        /// First sets three limits unconditionally. It then applies a floor of 120 to the measure
        /// and mix times read back through GetDefault. It returns true in every case; failures
        /// surface only as exceptions.
        /// </summary>
        public override bool FixDefaults(IConfigurationService configurationService)
        {
            // MinMeasureTimePE, MaxMeasureTimePE and MinMixTimePE are set to 120, 1200 and 0, the
            // same values LoadDefaults seeds.
            configurationService.GetDefault("MinMeasureTimePE");
            configurationService.Set("MinMeasureTimePE", "120", "");
            configurationService.GetDefault("MaxMeasureTimePE");
            configurationService.Set("MaxMeasureTimePE", "1200", "");
            configurationService.GetDefault("MinMixTimePE");
            configurationService.Set("MinMixTimePE", "0", "");
            // int.Parse throws if the returned default is null or not an integer. With the seeded
            // 99, 99 < 120, so MeasureTimePE is set to "120"; a default of 150 would be left as it
            // is.
            if (int.Parse(configurationService.GetDefault("MeasureTimePE")) < 120)
            {
                configurationService.Set("MeasureTimePE", "120", "");
            }
            // The same floor applies to MixTimePE: the seeded 3 becomes "120", which still lies
            // within MaxMixTimePE's 180.
            if (int.Parse(configurationService.GetDefault("MixTimePE")) < 120)
            {
                configurationService.Set("MixTimePE", "120", "");
            }
            // The result does not depend on whether either value was raised.
            return true;

        }
    }
}
