/*
 * Registers this instrument's configuration defaults and is exported as a configuration service
 * part, so the configuration service can collect it. LoadDefaults first lets the base add its
 * shared defaults and then adds the 24Ph values: motion, timing and valve settings keyed by
 * ConfigurationSetting, plus hypoxia settings keyed by the names of Xfe24PhSettings members. Those
 * enum names are the same keys the settings and options view models read through
 * ConfigurationService.Get with ToString. FixDefaults later works on an existing configuration
 * service. It overwrites several 24Ph timing limits with fixed values and raises the current
 * measure and mix times to 120 when their registered defaults are lower.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using XfeInstrumentBase;

using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Instruments.Xfe24Ph
{
    [Export(typeof(MIRONO.Infrastructure.Interfaces.IConfigurationServicePart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]

    public class Xfe24PhInstrumentConfiguration : InstrumentConfigurationBase
    {
        protected override string DeviceSuffix { get { return "24Ph"; } }
        /// <summary>
        /// The defaults dictionary is handed only to the base. Every AddDefault call after it
        /// registers values through the base helpers rather than touching the dictionary directly.
        /// </summary>
        public override void LoadDefaults(Dictionary<string, MIRONO.Infrastructure.Interfaces.ConfigDefault> defaults)
        {
            base.LoadDefaults(defaults);
            // Q102
            AddDefault(ConfigurationSetting.O2Adjust, "True");
            // Q103
            AddDefault(ConfigurationSetting.O2BaselineMinO2Percent, "3");

            // Q107
            AddDefault(ConfigurationSetting.O2PulseMaxMix, "1");

            // Q111
            AddDefault(ConfigurationSetting.O2PulseMaxMeasure, "99");

            // Q104
            AddDefault(ConfigurationSetting.DefaultMeasurementPeriod, "300");

            // Q108
            AddDefault(ConfigurationSetting.MeasurementInterval, "0");

            // Q112
            AddDefault(ConfigurationSetting.ZMaximum, "43200");

            // Q105
            AddDefault(ConfigurationSetting.MinMeasTimeOverride, "60");

            // Q110
            AddDefault(ConfigurationSetting.MinMixTimeOverride, "0");

            // Q115
            AddDefault(ConfigurationSetting.O2PulseZMaximum, "43200");

            // Q198
            AddDefault(ConfigurationSetting.ValveCloseDelayOverride, "120");

            // Q197
            AddDefault(ConfigurationSetting.ValveDelayTimeOverride, "120");

            // Q106
            AddDefault(ConfigurationSetting.DefaultPreMixTime, "120");

            // Q109
            AddDefault(ConfigurationSetting.DefaultPreMeasTime, "60");

            // Q113
            AddDefault(ConfigurationSetting.DefaultInjectMaxTime, "1200");

            // Q114
            AddDefault(ConfigurationSetting.DefaultInjectMinTime, "False");

            // Q116
            AddDefault(ConfigurationSetting.O2ExitPosition, "1000");

            // Q117
            AddDefault(ConfigurationSetting.O2PortToPortOffsetSteps, "500");

            // Q118
            AddDefault(ConfigurationSetting.O2PulseMaxMixSteps, "1000");

            // Q119
            AddDefault(ConfigurationSetting.O2WithdrawalVelocity, "75");

            // Q120
            AddDefault(ConfigurationSetting.O2AspirateHomeStepsOverride, "50");

            // Q121
            AddDefault(ConfigurationSetting.O2AspirateAfterHomeStepsOverride, "100");

            // The warning threshold both hypoxia view models compare against: an O2 percentage
            // below 3 shows the warning.
            AddDefault(Xfe24PhSettings.MinimumSupportedOxygen24Ph, "3", string.Empty);
            // The starting O2 percentage that the options page loads and that a new assay takes
            // when its target is zero or less.
            AddDefault(Xfe24PhSettings.DefaultO2Percent24Ph, "5", string.Empty);
            AddDefault(Xfe24PhSettings.HypoxiaLoopCount24Ph, "3", string.Empty);
            AddDefault(Xfe24PhSettings.HypoxiaMixTime24Ph, "5", string.Empty);
            AddDefault(Xfe24PhSettings.HypoxiaWaitTime24Ph, "1", string.Empty);
            AddDefault(Xfe24PhSettings.HypoxiaMeasureTime24Ph, "2", string.Empty);
            // This key is passed as a string, so it goes through the base's string overload rather
            // than the Xfe24PhSettings helper.
            AddDefault(ConfigurationSetting.DefaultO2Percent.ToString(), "24");
            AddDefault(ConfigurationSetting.MixingPos_1, "75");
            AddDefault(ConfigurationSetting.MixingPos_2, "250");
            AddDefault(ConfigurationSetting.ZMaximumDefaultEnableCheckBox, "true");
            AddDefault(ConfigurationSetting.MixingPos_4, "250");
            AddDefault(ConfigurationSetting.MixingPos_5, "75");

            AddDefault(ConfigurationSetting.MinMeasTime, "2");
            AddDefault(ConfigurationSetting.MinMixTime, "10");
            AddDefault(ConfigurationSetting.MinWaitTime, "10");
            // The new assay's protocol defaults, read by InstrumentBase and FixDefaults (seconds): the
            // QC assay's standard protocol of 3 cycles of 3 min mix, no wait and 3 min measure.
            AddDefault(ConfigurationSetting.CycleCount, "3");
            // These values are in seconds, so each cycle lasts 180 + 0 + 180 = 360 seconds, and
            // three cycles total 1080 seconds.
            AddDefault(ConfigurationSetting.MixTime, "180");
            AddDefault(ConfigurationSetting.WaitTime, "0");
            AddDefault(ConfigurationSetting.MeasureTime, "180");
            AddDefault(ConfigurationSetting.ZFeedingPitch, "50000");

            AddDefault(ConfigurationSetting.ZFeedingVelocity, "1000");
            AddDefault(ConfigurationSetting.ZSensorPosition_1, "15000");
            AddDefault(ConfigurationSetting.ZSensorPosition_2, "35000");
            AddDefault(ConfigurationSetting.IsMeasuringRandom, "false");
            AddDefault(ConfigurationSetting.IsInjectionCyclesRandom, "false");

            AddDefault(ConfigurationSetting.MaxXAxisCurSensorDeviation, "30000");
            AddDefault(ConfigurationSetting.MaxXAxisPreSensorDeviation, "60000");
            AddDefault(ConfigurationSetting.MaxXAxisBackSensorDeviation, "45000");
            // This entry sits apart from the ZMaximumDefaultEnableCheckBox entry registered with
            // the mixing positions.
            AddDefault(ConfigurationSetting.ZMaximumDefault, "600");

            AddDefault(ConfigurationSetting.HomingIterativeSteps, "1");
            AddDefault(ConfigurationSetting.ZcAxisReferencingOffsetSteps, "60");
            AddDefault(ConfigurationSetting.ZcAxisReferencingLimitSteps, "120");
            AddDefault(ConfigurationSetting.DefaultZSensorHomingTime, "1800");
            AddDefault(ConfigurationSetting.DefaultScanXInitialization, "0");

            AddDefault(ConfigurationSetting.DefaultScanXHome, "11900");
            AddDefault(ConfigurationSetting.DefaultScanXSubstrate, "200");
            AddDefault(ConfigurationSetting.DefaultScanXSubstratePitch, "6000");
            AddDefault(ConfigurationSetting.DefaultScanXLimit, "13001");
            AddDefault(ConfigurationSetting.DefaultScanYInitialization, "0");

            AddDefault(ConfigurationSetting.DefaultScanYLimit, "86000");
            AddDefault(ConfigurationSetting.DefaultScanYMax, "86000");
            AddDefault(ConfigurationSetting.DefaultScanYMaxOffset, "86000");
            AddDefault(ConfigurationSetting.DefaultScanZInitialization, "77000");
            AddDefault(ConfigurationSetting.DefaultScanZMax, "79000");

            AddDefault(ConfigurationSetting.DefaultScanZLimit, "87000");
            AddDefault(ConfigurationSetting.DefaultScanZOffset, "86000");
            AddDefault(ConfigurationSetting.DefaultScan_ScanZCommand_Command, "0");
            AddDefault(ConfigurationSetting.DefaultScan_ScanZCommand_Velocity, "100301");
            // All the maximum counts from here down to MaxPreInjectionCount are registered as "0".
            AddDefault(ConfigurationSetting.MaxFlushingCount, "0");

            AddDefault(ConfigurationSetting.MaxO2ValveSwitchingCount, "0");
            AddDefault(ConfigurationSetting.MaxO2ConcentrationDropDueToDegas, "0");
            AddDefault(ConfigurationSetting.MaxPreMixingCount, "0");
            AddDefault(ConfigurationSetting.MaxPreMeasurementCount, "0");
            AddDefault(ConfigurationSetting.MaxMixingCount, "0");
            AddDefault(ConfigurationSetting.MaxMeasuringCount, "0");
            AddDefault(ConfigurationSetting.MaxPostMeasurementCount, "0");
            AddDefault(ConfigurationSetting.MaxNumberOfInjectionCycles, "0");
            AddDefault(ConfigurationSetting.MaxWaitingCount, "0");
            AddDefault(ConfigurationSetting.MaxPostInjectionCount, "0");
            AddDefault(ConfigurationSetting.MaxPreInjectionCount, "0");
            AddDefault(ConfigurationSetting.MixingVelocity, "500");
            AddDefault(ConfigurationSetting.MaxMixingVelocity, "3840");
            AddDefault(ConfigurationSetting.MinMixingVelocity, "3750");

            // ValveDelayTime is registered separately from ValveDelayTimeOverride and
            // ValveDelayTimeIncrement, each under its own key.
            AddDefault(ConfigurationSetting.ValveDelayTime, "6");
            AddDefault(ConfigurationSetting.ValveDelayTimeIncrement, "700");
            AddDefault(ConfigurationSetting.DefaultWellExc, "10000");
            AddDefault(ConfigurationSetting.IncorporateReagentSpecificTimings, "true");
            // This is the last default added. Because nothing is checked here, a key repeated
            // against the base's defaults is left to the base AddDefault to resolve.
            AddDefault(ConfigurationSetting.GasSwitchingValveControlEnabled, "true");
        }
        /// <summary>
        /// Helper to easily add default values to the configuration service based on a specific enum. 
        /// Assumes the enum values map to the configuration setting display string.
        /// </summary>
        private void AddDefault(Xfe24PhSettings setting, string defaultValue, string description)
        {
            // The enum member's name becomes the key, so renaming a member of Xfe24PhSettings
            // changes the stored key and separates it from values saved under the old name.
            AddDefault(setting.ToString(), defaultValue, description);
        }
        /// <summary>
        /// The keys are written as literal strings ending in the "24Ph" suffix, not built from
        /// DeviceSuffix. The first five writes are unconditional, so they replace whatever value
        /// was stored before.
        /// </summary>
        public override bool FixDefaults(IConfigurationService configurationService)
        {
            //Read the default injection axis maximum
            configurationService.GetDefault("ZMaximum24Ph");
            //Force the value (100301)
            configurationService.Set("ZMaximum24Ph", "100301", string.Empty);

            //Read the default minimum measurement time
            configurationService.GetDefault("MinMeasureTime24Ph");
            //Force the value (60)
            configurationService.Set("MinMeasureTime24Ph", "60", string.Empty);

            //Read the default maximum measurement time
            configurationService.GetDefault("MaxMeasureTime24Ph");
            //Force the value (1200)
            configurationService.Set("MaxMeasureTime24Ph", "1200", string.Empty);

            //Force the recommended minimum measurement time (120)
            configurationService.Set("RecommendedMinMeasureTime24Ph", "120", string.Empty);

            //Force the recommended minimum mix time (120)
            configurationService.Set("RecommendedMinMixTime24Ph", "120", string.Empty);

            // int.Parse throws if the registered default is missing or not an integer string, and
            // FixDefaults then ends with that exception instead of returning.
            var defaultMeasTime = int.Parse(configurationService.GetDefault("MeasureTime24Ph"));

            //Raise the default measurement time to at least 120
            if (defaultMeasTime < 120)
            {
                // The test looks at the registered default but writes the current value. A default
                // of 90 sets MeasureTime24Ph to 120, while a default of 180 leaves the current
                // value untouched, even if it is lower.
                configurationService.Set("MeasureTime24Ph", "120", string.Empty);
            }

            //Read the Default Value in the settings MixTime24Ph
            var defaultO2MixTime = int.Parse(configurationService.GetDefault("MixTime24Ph"));

            //Raise the default mix time to at least 120
            if (defaultO2MixTime < 120)
            {
                // This follows the same rule as the measure time: a MixTime24Ph default of 60
                // forces 120, and 180 leaves the setting as it is.
                configurationService.Set("MixTime24Ph", "120", string.Empty);
            }
            // Every path that returns yields true, and failures surface only as exceptions from
            // the calls above.
            return true;
        }
    }
}
