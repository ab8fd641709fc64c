/*
 * Supplies the XFph instrument's configuration defaults to a MEF-composed configuration service
 * and corrects a few stored timing values afterwards. LoadDefaults lets the base class register
 * its shared defaults first, then adds this model's own keys, each value given as a string.
 * FixDefaults works on an IConfigurationService directly. It sets the minimum and maximum measure
 * times, and it raises the measure and mix times to at least 120 when their stored defaults are
 * lower. The keys FixDefaults reads and writes end in the same "8h" text that DeviceSuffix
 * returns.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using XfeInstrumentBase;
using Xfe.Instruments.XFph;

namespace Mirono.Instruments.XFph
{
    /// <summary>
    /// Exported under IConfigurationServicePart so MEF composition can find it; NonShared gives
    /// every importer its own new instance rather than one shared object.
    /// </summary>
    [Export(typeof(IConfigurationServicePart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class InstrumentConfiguration : InstrumentConfigurationBase
    {
        /// <summary>
        /// Overridden from InstrumentConfigurationBase and constant, so every instance reports the
        /// same suffix.
        /// </summary>
        protected override string DeviceSuffix => "8h";

        /// <summary>
        /// The defaults dictionary is passed on only to the base call; the entries below go through
        /// AddDefault, so how they reach the dictionary is left to the base class.
        /// </summary>
        public override void LoadDefaults(Dictionary<string, ConfigDefault> defaults)
        {
            // Runs before this model's entries, so the base defaults are registered first and this
            // model's list follows them.
            base.LoadDefaults(defaults);
            // Every value is a string whatever the setting's type: booleans as "True" or "false"
            // in either case, integers as decimal text, with parsing left to whoever reads them.
            AddDefault(ConfigurationSetting.BoolXPH42UseHypoxiaCorrectionXPH42x, "True");
            AddDefault(ConfigurationSetting.IntXPH42r11, "3");
            AddDefault(ConfigurationSetting.IntXPH42p11, "1");
            AddDefault(ConfigurationSetting.IntXPH42t11, "99");
            AddDefault(ConfigurationSetting.IntXPH42r12, "180");
            AddDefault(ConfigurationSetting.IntXPH42p12, "0");
            AddDefault(ConfigurationSetting.IntXPH42t12, "43200");
            AddDefault(ConfigurationSetting.IntXPH42mixTime, "120");
            AddDefault(ConfigurationSetting.IntXPH42r21, "180");
            AddDefault(ConfigurationSetting.IntXPH42p21, "60");
            AddDefault(ConfigurationSetting.IntXPH42t21, "1200");
            AddDefault(ConfigurationSetting.BoolXPH42i20, "True");
            AddDefault(ConfigurationSetting.IntXPH42measureTime, "120");
            AddDefault(ConfigurationSetting.IntXPH42r22, "0");
            AddDefault(ConfigurationSetting.IntXPH42p22, "0");
            AddDefault(ConfigurationSetting.IntXPH42t22, "43200");
            AddDefault(ConfigurationSetting.IntXPH42r23, "200");
            AddDefault(ConfigurationSetting.IntXPH42r24, "150");
            AddDefault(ConfigurationSetting.IntXPH42r25, "275");
            AddDefault(ConfigurationSetting.IntXPH42r31, "25");
            AddDefault(ConfigurationSetting.IntXPH42r32, "20");
            AddDefault(ConfigurationSetting.IntXPH42r33, "35");
            // These keys are XfpHSettings members turned into strings with ToString, unlike the
            // ConfigurationSetting entries around them, which are passed as they are.
            AddDefault(XfpHSettings.MinimumSupportedOxygenXfpH.ToString(), "3");
            AddDefault(XfpHSettings.DefaultO2PercentXfpH.ToString(), "5");
            AddDefault(XfpHSettings.HypoxiaLoopCountXfpH.ToString(), "3");
            AddDefault(XfpHSettings.HypoxiaMixTimeXfpH.ToString(), "2");
            AddDefault(XfpHSettings.HypoxiaWaitTimeXfpH.ToString(), "0");
            AddDefault(XfpHSettings.HypoxiaMeasureTimeXfpH.ToString(), "5");
            // Ushort-typed settings also take decimal text; "12" sits well inside the ushort range
            // of 0 to 65535.
            AddDefault(ConfigurationSetting.UshortXPH42FlowMinimumMlpMin, "12");
            AddDefault(ConfigurationSetting.IntXPH42MaxMeasureTime, "120");
            AddDefault(ConfigurationSetting.IntXPH42r14, "192");
            AddDefault(ConfigurationSetting.IntXPH42r15, "192");
            AddDefault(ConfigurationSetting.IntXPH42r16, "120");
            AddDefault(ConfigurationSetting.IntXPH42t41, "2");
            AddDefault(ConfigurationSetting.IntXPH42t42, "10");
            AddDefault(ConfigurationSetting.IntXPH42t43, "10");
            AddDefault(ConfigurationSetting.IntXPH42t44, "50000");
            AddDefault(ConfigurationSetting.IntXPH42t45, "1000");
            AddDefault(ConfigurationSetting.IntXPH42t46, "15000");
            AddDefault(ConfigurationSetting.IntXPH42t47, "35000");
            AddDefault(ConfigurationSetting.BoolXPH42i21, "false");
            AddDefault(ConfigurationSetting.BoolXPH42i22, "false");
            AddDefault(ConfigurationSetting.IntXPH42t32, "10000");
            AddDefault(ConfigurationSetting.IntXPH42t33, "40000");
            AddDefault(ConfigurationSetting.IntXPH42t34, "22750");
            AddDefault(ConfigurationSetting.IntXPH42t35, "600");
            AddDefault(ConfigurationSetting.IntXPH42t51, "1");
            AddDefault(ConfigurationSetting.IntXPH42t52, "60");
            AddDefault(ConfigurationSetting.IntXPH42t53, "120");
            AddDefault(ConfigurationSetting.IntXPH42t54, "1800");
            AddDefault(ConfigurationSetting.IntXPH42r26, "0");
            AddDefault(ConfigurationSetting.IntXPH42r27, "19250");
            AddDefault(ConfigurationSetting.IntXPH42r28, "1300");
            AddDefault(ConfigurationSetting.IntXPH42r29, "0");
            AddDefault(ConfigurationSetting.IntXPH42r2a, "13001");
            AddDefault(ConfigurationSetting.IntXPH42r2b, "0");
            AddDefault(ConfigurationSetting.IntXPH42r2c, "7500");
            AddDefault(ConfigurationSetting.IntXPH42r2d, "16720");
            AddDefault(ConfigurationSetting.IntXPH42r2e, "0");
            AddDefault(ConfigurationSetting.IntXPH42PhMembraneVoltageMin, "13750");
            AddDefault(ConfigurationSetting.IntXPH42PhMembraneVoltageMax, "13750");
            AddDefault(ConfigurationSetting.IntXPH42PhAntimonyElectrodeVoltageMin, "17550");
            AddDefault(ConfigurationSetting.IntXPH42PhAntimonyElectrodeVoltageMax, "18250");
            AddDefault(ConfigurationSetting.IntXPH42PhReferenceElectrodeVoltageMin, "0");
            AddDefault(ConfigurationSetting.IntXPH42PhReferenceElectrodeVoltageMax, "92001");
            AddDefault(ConfigurationSetting.IntXPH42r31t53, "0");
            AddDefault(ConfigurationSetting.IntXPH42r31t54, "0");
            AddDefault(ConfigurationSetting.IntXPH42r31t55, "0");
            AddDefault(ConfigurationSetting.IntXPH42r31t56, "0");
            AddDefault(ConfigurationSetting.IntXPH42r31t57, "0");
            // Negative defaults are allowed here and are written with a leading minus sign in the
            // string.
            AddDefault(ConfigurationSetting.IntXPH42r31t58, "-11300");
            AddDefault(ConfigurationSetting.IntXPH42r31t59, "-1530");
            AddDefault(ConfigurationSetting.IntXPH42r31t5a, "0");
            AddDefault(ConfigurationSetting.IntXPH42r31t5b, "-4400");
            AddDefault(ConfigurationSetting.IntXPH42r31t5c, "-4400");
            AddDefault(ConfigurationSetting.IntXPH42r31t5e, "-700");
            AddDefault(ConfigurationSetting.IntXPH42r31t5d, "0");
            AddDefault(ConfigurationSetting.Ush3r31ConversionFactorO2mgL, "200");
            AddDefault(ConfigurationSetting.Ush3r31ConversionFactorO2percent, "667");
            AddDefault(ConfigurationSetting.Ush3r31ConversionFactorO2ppm, "667");
            // The only non-integer value in the list, so it needs reading as a decimal number
            // rather than an integer.
            AddDefault(ConfigurationSetting.PhSmithbaseSbGraValue, "0.75");
            AddDefault(ConfigurationSetting.UshortSmithbaseCO2X, "110");
            AddDefault(ConfigurationSetting.UshortSmithbaseCO2Y, "10000");
            AddDefault(ConfigurationSetting.BoolXPH42i54, "true");
            AddDefault(ConfigurationSetting.BoolXPH42i18, "false");
            // The new assay's protocol defaults, read by InstrumentBase and FixDefaults (seconds): the
            // QC assay's standard protocol of 3 cycles of 3 min mix, no wait and 3 min measure.
            AddDefault(ConfigurationSetting.CycleCount, "3");
            AddDefault(ConfigurationSetting.MixTime, "180");
            AddDefault(ConfigurationSetting.WaitTime, "0");
            AddDefault(ConfigurationSetting.MeasureTime, "180");
            // The longest assay the design lets run, as the other models'.
            AddDefault(ConfigurationSetting.AssayDurationLimitInHours, "24");
            // The calibration settings InstrumentBase.CalibrationConfiguration reads (the controller's
            // only source when there is no virtual EEPROM): the dark target and the offset search
            // range, the LED targets and limits, as the XFe96's, whose EO board is of the same kind.
            AddDefault(ConfigurationSetting.DarkTarget, "1000");
            AddDefault(ConfigurationSetting.AutozeroMin, "0");
            AddDefault(ConfigurationSetting.AutozeroMax, "4095");
            AddDefault(ConfigurationSetting.AutozeroDefault, "2000");
            AddDefault(ConfigurationSetting.O2Target, "20000");
            AddDefault(ConfigurationSetting.PHTarget, "20000");
            AddDefault(ConfigurationSetting.MaximumLED, "4000");
            AddDefault(ConfigurationSetting.ValidityPercentage, "10");
            AddDefault(ConfigurationSetting.FinalValidityPercentage, "20");
            AddDefault(ConfigurationSetting.NumCalibrationPoints, "2");
        }

        /// <summary>
        /// Takes the service rather than the defaults dictionary and works through GetDefault and
        /// Set by key string. A "MeasureTime8h" or "MixTime8h" default that isn't an integer string
        /// makes int.Parse throw, ending the method before the later steps run.
        /// </summary>
        public override bool FixDefaults(IConfigurationService configurationService)
        {
            var minMeasureTimeStr = configurationService.GetDefault("MinMeasureTime8h");
            // The minimum is set to 60 here and the maximum to 1200 just below, with no condition,
            // so whatever was stored is replaced on every run.
            configurationService.Set("MinMeasureTime8h", "60", "");
            var maxMeasureTimeStr = configurationService.GetDefault("MaxMeasureTime8h");
            configurationService.Set("MaxMeasureTime8h", "1200", "");

            // Raises the measure time to a floor of 120 only when its default is lower: a default
            // of 90 becomes 120, while 120 or 180 stays as it is. The value is read with
            // GetDefault but written with Set.
            if(int.Parse(configurationService.GetDefault("MeasureTime8h")) < 120)
            {
                configurationService.Set("MeasureTime8h", "120", "");
            }
            // The same floor of 120 for the mix time: a default of 60 becomes 120, while 120 or
            // anything above it keeps its value.
            if (int.Parse(configurationService.GetDefault("MixTime8h")) < 120)
            {
                configurationService.Set("MixTime8h", "120", "");
            }
            // Reports true whenever execution gets here, whether or not any value was raised.
            return true;
        }
    }
}
