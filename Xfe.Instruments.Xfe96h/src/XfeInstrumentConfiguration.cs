/*
 * Registers the hypoxia analyzer's configuration defaults and corrects stored values at startup.
 * LoadDefaults runs the base defaults first, then adds this device's values as strings: timings,
 * purge and injection tuning, CO2 volumes, injector step flags, and the hypoxia settings keyed by
 * Xfe96hSettings names. FixDefaults works on literal keys ending in 96h. It checks registered
 * defaults and writes current values: it forces the injection open time to 225 and the minimum
 * measure time to 60, and raises measure and mix times to at least 120. It then returns true.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;

using XfeInstrumentBase;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Instruments.Xfe96h
{
    [Export(typeof(IConfigurationServicePart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class XfeInstrumentConfiguration : InstrumentConfigurationBase
    {
        #region Properties

        protected override string DeviceSuffix
        {
            get
            {
                return "96h";
            }
        }

        #endregion Properties

        public override void LoadDefaults(Dictionary<string, ConfigDefault> defaults)

        {
            // Base defaults are added first, and this device's entries follow them.
            base.LoadDefaults(defaults);

            // These are the cartridge UV and cartridge equilibration defaults.
            AddDefault(ConfigurationSetting.UseCartridgeUV, "True", string.Empty);
            AddDefault(ConfigurationSetting.CartridgeUVTime, "3", string.Empty);
            AddDefault(ConfigurationSetting.CartridgeEquilibrationTemperature, "1", string.Empty);
            AddDefault(ConfigurationSetting.CartridgeEquilibrationTemperatureTime, "99", string.Empty);

            // The equilibration, calibration and incubation groups each set a minimum, a maximum
            // and an automatic time.
            AddDefault(ConfigurationSetting.MinEquilibrationTime, "300", string.Empty);
            AddDefault(ConfigurationSetting.EquilibrationTemperature, "0", string.Empty);
            AddDefault(ConfigurationSetting.MaxEquilibrationTime, "43200", string.Empty);
            AddDefault(ConfigurationSetting.AutoEquilibrationTime, "120", string.Empty);

            AddDefault(ConfigurationSetting.MinCalibrationTime, "0", string.Empty);
            AddDefault(ConfigurationSetting.CalibrationTemperature, "0", string.Empty);
            AddDefault(ConfigurationSetting.MaxCalibrationTime, "43200", string.Empty);
            AddDefault(ConfigurationSetting.AutoCalibrationTime, "120", string.Empty);

            AddDefault(ConfigurationSetting.MinIncubationTime, "60", string.Empty);
            AddDefault(ConfigurationSetting.MaxIncubationTime, "43200", string.Empty);
            AddDefault(ConfigurationSetting.UseIncubation, "False", string.Empty);
            AddDefault(ConfigurationSetting.AutoIncubationTime, "120", string.Empty);

            AddDefault(ConfigurationSetting.BasalEchromaTime, "200", string.Empty);
            AddDefault(ConfigurationSetting.BasalDrysepTime, "150", string.Empty);
            AddDefault(ConfigurationSetting.BasalPairingTime, "275", string.Empty);
            AddDefault(ConfigurationSetting.BasalInaBadHighTime, "25", string.Empty);
            AddDefault(ConfigurationSetting.BasalPrebletTime, "20", string.Empty);
            AddDefault(ConfigurationSetting.BasalInaMultipleTime, "35", string.Empty);

            // These are the values the hypoxia view models read: 3 is the minimum below which
            // ShowWarning is true, and 5 is the default target O2 percentage.
            AddDefault(Xfe96hSettings.MinimumSupportedOxygen96h.ToString(), "3", string.Empty);
            AddDefault(Xfe96hSettings.DefaultO2Percent96h.ToString(), "5", string.Empty);
            // These are the hypoxia loop count and its mix, wait and measure times.
            AddDefault(Xfe96hSettings.HypoxiaLoopCount96h.ToString(), "3", string.Empty);
            AddDefault(Xfe96hSettings.HypoxiaMixTime96h.ToString(), "2", string.Empty);
            AddDefault(Xfe96hSettings.HypoxiaWaitTime96h.ToString(), "0", string.Empty);
            AddDefault(Xfe96hSettings.HypoxiaMeasureTime96h.ToString(), "5", string.Empty);

            AddDefault(ConfigurationSetting.PurgeTicks, "24", string.Empty);
            AddDefault(ConfigurationSetting.PurgeStabilizationTime, "75", string.Empty);
            AddDefault(ConfigurationSetting.PurgeLoopDelayTime, "250", string.Empty);
            AddDefault(ConfigurationSetting.UsePurgeWatchdog, "true", string.Empty);

            // The injection open time of 225 here matches the value FixDefaults enforces for the
            // 96h key.
            AddDefault(ConfigurationSetting.InjectionOpenTimeInMilliseconds, "225", string.Empty);
            AddDefault(ConfigurationSetting.O2InjectionStabilizationTimeInMilliseconds, "250", string.Empty);
            AddDefault(ConfigurationSetting.CO2InjectionStabilizationTimeInMilliseconds, "75", string.Empty);
            AddDefault(ConfigurationSetting.InjectionAdjustmentIterationCount, "2", string.Empty);

            AddDefault(ConfigurationSetting.InjectionAdjustmentCO2IterationCount, "10", string.Empty);
            AddDefault(ConfigurationSetting.InjectionAdjustmentO2IterationCount, "10", string.Empty);
            AddDefault(ConfigurationSetting.MaxInjectionIterationStepCount, "50000", string.Empty);
            AddDefault(ConfigurationSetting.PressureThresholdForInjectionAdjustmentInMilliTorr, "1000", string.Empty);
            AddDefault(ConfigurationSetting.XfeChamberPressureBaseLineInMilliTorr, "15000", string.Empty);
            AddDefault(ConfigurationSetting.XfeChamberPressureLimitInMilliTorr, "35000", string.Empty);
            AddDefault(ConfigurationSetting.TriggerXfeChamberPressureUpperLimitReached, "false", string.Empty);

            AddDefault(ConfigurationSetting.TriggerHardFailInjectionsNoIncreaseAcrossChamberWatchdog, "false", string.Empty);
            // Converted from the names' milliseconds, these delays are 30, 60 and 45 seconds.
            AddDefault(ConfigurationSetting.DelayBetweenInjectionAdjustInMilliseconds, "30000", string.Empty);
            AddDefault(ConfigurationSetting.DelayBetweenComplexInjectionAdjustInMilliseconds, "60000", string.Empty);
            AddDefault(ConfigurationSetting.DelayBetweenSimpleInjectionAdjustInMilliseconds, "45000", string.Empty);

            AddDefault(ConfigurationSetting.LoopWaitTime96h, "600", string.Empty);
            AddDefault(ConfigurationSetting.MinReadyTime96h, "1", string.Empty);
            AddDefault(ConfigurationSetting.ExposeTime96h, "60", string.Empty);
            AddDefault(ConfigurationSetting.ReadableTime96h, "120", string.Empty);
            AddDefault(ConfigurationSetting.ReadyRequestTimeOut96h, "1800", string.Empty);

            AddDefault(ConfigurationSetting.Co2Pulse, "0", string.Empty);
            // The default CO2 volume of 11900 lies between the minimum limit of 6000 and the
            // maximum limit of 13001.
            AddDefault(ConfigurationSetting.CO2DefaultVolume, "11900", string.Empty);
            AddDefault(ConfigurationSetting.CO2AdjustBeforeVol, "200", string.Empty);
            AddDefault(ConfigurationSetting.CO2DefaultVolMaxLimit, "13001", string.Empty);
            AddDefault(ConfigurationSetting.CO2DefaultVolMinLimit, "6000", string.Empty);

            AddDefault(ConfigurationSetting.InjectorPrefillPurgein96h, "0", string.Empty);
            AddDefault(ConfigurationSetting.LowerA02Vol, "86000", string.Empty);
            AddDefault(ConfigurationSetting.LowerA01Vol, "86000", string.Empty);
            AddDefault(ConfigurationSetting.LowerA05Vol, "86000", string.Empty);
            AddDefault(ConfigurationSetting.LowerA07Vol, "77000", string.Empty);
            AddDefault(ConfigurationSetting.LowerA08Vol, "79000", string.Empty);
            AddDefault(ConfigurationSetting.LowerA09Vol, "87000", string.Empty);
            AddDefault(ConfigurationSetting.LowerA11Vol, "86000", string.Empty);

            AddDefault(ConfigurationSetting.MixChamber, "0", string.Empty);
            AddDefault(ConfigurationSetting.PurgeVol,"100301", string.Empty);

            // All twelve injector skip steps default to 0.
            AddDefault(ConfigurationSetting.SkipInjectorStep1ForPsp, "0", string.Empty);
            AddDefault(ConfigurationSetting.SkipInjectorStep2ForPsp, "0", string.Empty);
            AddDefault(ConfigurationSetting.SkipInjectorStep3ForPsp, "0", string.Empty);
            AddDefault(ConfigurationSetting.SkipInjectorStep4ForPsp, "0", string.Empty);
            AddDefault(ConfigurationSetting.SkipInjectorStep5ForPsp, "0", string.Empty);
            AddDefault(ConfigurationSetting.SkipInjectorStep6ForPsp, "0", string.Empty);
            AddDefault(ConfigurationSetting.SkipInjectorStep7ForPsp, "0", string.Empty);
            AddDefault(ConfigurationSetting.SkipInjectorStep8ForPsp, "0", string.Empty);
            AddDefault(ConfigurationSetting.SkipInjectorStep9ForPsp, "0", string.Empty);
            AddDefault(ConfigurationSetting.SkipInjectorStep10ForPsp, "0", string.Empty);
            AddDefault(ConfigurationSetting.SkipInjectorStep12ForPsp, "0", string.Empty);
            AddDefault(ConfigurationSetting.SkipInjectorStep11ForPsp, "0", string.Empty);

            AddDefault(ConfigurationSetting.MinO2MaxCO2Vol, "500", string.Empty);
            AddDefault(ConfigurationSetting.PsPO2MaxCO2Vol, "2500", string.Empty);
            AddDefault(ConfigurationSetting.PsPO2MinCO2Vol, "2500", string.Empty);
            AddDefault(ConfigurationSetting.O2MaxCO2MixStep, "6", string.Empty);
            AddDefault(ConfigurationSetting.O2MaxCO2CompressionTime, "225", string.Empty);
            AddDefault(ConfigurationSetting.O2MaxCO2MixFlow, "10000", string.Empty);

            AddDefault(ConfigurationSetting.Use96HeaterCorrection, "true", string.Empty);
            AddDefault(ConfigurationSetting.FormatReport, "false", string.Empty);
            // The mix and measure defaults FixDefaults reads (seconds), as the QC assay's standard
            // protocol: 3 min mix, 3 min measure.
            AddDefault(ConfigurationSetting.MixTime, "180", string.Empty);
            AddDefault(ConfigurationSetting.MeasureTime, "180", string.Empty);
        }

        public override bool FixDefaults(IConfigurationService configurationService)
        {
            // The registered default is compared, but the current value is what gets set. A
            // default of "225" leaves the setting untouched; any other default sets the value to
            // "225".
            if (configurationService.GetDefault("InjectionOpenTimeInMilliseconds96h") != "225")
            {
                configurationService.Set("InjectionOpenTimeInMilliseconds96h", "225", "");
            }
            
            var minMeasureTime = configurationService.GetDefault("MinMeasureTime96h");
            // The minimum measure time is set to "60" every time, whatever its default is.
            configurationService.Set("MinMeasureTime96h", "60", "");

            // int.Parse throws if the default is missing or not an integer. For example, a default
            // of 90 sets the value to 120, while 180 leaves it unchanged.
            var measureTime = int.Parse(configurationService.GetDefault("MeasureTime96h"));
            if (measureTime < 120)
            {
                configurationService.Set("MeasureTime96h", "120", "");
            }
            // The mix time follows the same floor of 120 as the measure time.
            var mixTime = int.Parse(configurationService.GetDefault("MixTime96h"));
            if (mixTime < 120)
            {
                configurationService.Set("MixTime96h", "120", "");
            }
            // The result is true on every path that completes; a failed parse throws instead of
            // returning.
            return true;
        }
    }
}
