/*
 * Registers the 24P instrument's configuration defaults with the configuration service.
 * LoadDefaults lets InstrumentConfigurationBase add its defaults first and then adds the 24P keys:
 * protocol timing in seconds, volumes, motor positions and offsets, calibration thresholds and
 * attempt counts, and the calibration targets. FixDefaults runs against a live
 * IConfigurationService, writes fixed values for the maximum Z position and the measure-time
 * limits, and raises the mix and measure times to at least 120 seconds. Every value is stored as a
 * string, so numbers and booleans must parse in whatever reads them later.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using XfeInstrumentBase;

namespace Xfe.Instruments.Xfe24P
{
    /// <summary>
    /// MEF supplies this as an IConfigurationServicePart, creating a new instance for each import.
    /// </summary>
    [Export(typeof(IConfigurationServicePart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class Xfe24PInstrumentConfiguration : InstrumentConfigurationBase
    {
        /// <summary>
        /// Same suffix text as Xfe24P.Suffix, written out here as a literal.
        /// </summary>
        protected override string DeviceSuffix { get { return "24P"; } }

        public override void LoadDefaults(Dictionary<string, ConfigDefault> defaults)
        {
            // The base class runs first so its shared defaults are registered before the
            // instrument-specific ones.
            base.LoadDefaults(defaults);

            // XF24 Specific
            AddDefault(ConfigurationSetting.Enabled24P, "True", string.Empty);
            // Cycle count defaults to 3, inside the 1 to 99 range set by the next two keys.
            AddDefault(ConfigurationSetting.CycleCount24P, "3", string.Empty);
            AddDefault(ConfigurationSetting.MinCycleCount24P, "1", string.Empty);

            AddDefault(ConfigurationSetting.MaxCycleCount24P, "99", string.Empty);
            // Times are in seconds: mix defaults to 180 with a range of 0 to 43200.
            AddDefault(ConfigurationSetting.MixTime24P, "180", string.Empty);
            AddDefault(ConfigurationSetting.MinMixTime24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.MaxMixTime24P, "43200", string.Empty);     // 12 hours * 60 minutes * 60 seconds.

            // Measure time defaults to 120 seconds, equal to the recommended minimum and inside
            // the 60 to 1200 limits set further down.
            AddDefault(ConfigurationSetting.MeasureTime24P, "120", string.Empty);
            AddDefault(ConfigurationSetting.MinWaitTime24P, "0", string.Empty);

            // Wait time shares the 0 to 43200 second range used for mixing; its default of 180 is
            // set a few lines below.
            AddDefault(ConfigurationSetting.MaxWaitTime24P, "43200", string.Empty);
            AddDefault(ConfigurationSetting.RecommendedMinMeasureTime24P, "120", string.Empty);
            AddDefault(ConfigurationSetting.RecommendedMinMixTime24P, "120", string.Empty);

            AddDefault(ConfigurationSetting.WaitTime24P, "180", string.Empty);
            AddDefault(ConfigurationSetting.MinMeasureTime24P, "60", string.Empty);
            AddDefault(ConfigurationSetting.MaxMeasureTime24P, "1200", string.Empty);
            AddDefault(ConfigurationSetting.MaxMeasureTimeIgnoredOnController24P, "False", string.Empty);
            // Well volume defaults to its maximum of 1000 with 500 as the floor; port volume
            // defaults to 75 within 50 to 100.
            AddDefault(ConfigurationSetting.WellVolume24P, "1000", string.Empty);
            AddDefault(ConfigurationSetting.MinWellVolume24P, "500", string.Empty);
            AddDefault(ConfigurationSetting.MaxWellVolume24P, "1000", string.Empty);
            AddDefault(ConfigurationSetting.PortVolume24P, "75", string.Empty);
            AddDefault(ConfigurationSetting.MinPortVolume24P, "50", string.Empty);
            AddDefault(ConfigurationSetting.MaxPortVolume24P, "100", string.Empty);
            // Assays are limited to 24 hours by default.
            AddDefault(ConfigurationSetting.AssayDurationLimitInHours24P, "24", string.Empty);
            AddDefault(ConfigurationSetting.BufferVolume24P, "75", string.Empty);
            AddDefault(ConfigurationSetting.BufferCapacity24P, "250", string.Empty);
            AddDefault(ConfigurationSetting.Equilibrate24P, "true", string.Empty);
            AddDefault(ConfigurationSetting.MaxHumidityExposure24P, "250", string.Empty);
            AddDefault(ConfigurationSetting.MinHumidityExposure24P, "75", string.Empty);

            // Z stall current and the base X and Z positions; their offsets follow in the next
            // group.
            AddDefault(ConfigurationSetting.ZStallCurrent24P, "2", string.Empty);
            AddDefault(ConfigurationSetting.XBarcode24P, "10", string.Empty);
            AddDefault(ConfigurationSetting.ZBarcode24P, "10", string.Empty);
            AddDefault(ConfigurationSetting.ZMeasure24P, "50000", string.Empty);
            AddDefault(ConfigurationSetting.XMeasure24P, "1000", string.Empty);
            AddDefault(ConfigurationSetting.XHome24P, "15000", string.Empty);
            AddDefault(ConfigurationSetting.XLoad24P, "35000", string.Empty);
            AddDefault(ConfigurationSetting.RefreshMotorCurrents24P, "false", string.Empty);
            AddDefault(ConfigurationSetting.LoopProcessing24P, "false", string.Empty);
            AddDefault(ConfigurationSetting.ZHome24P, "30000", string.Empty);
            AddDefault(ConfigurationSetting.ZLoad24P, "60000", string.Empty);
            AddDefault(ConfigurationSetting.ZWait24P, "45000", string.Empty);
            AddDefault(ConfigurationSetting.AgitatorDWell24P, "600", string.Empty);
            AddDefault(ConfigurationSetting.AgitatorSpeed24P, "1", string.Empty);
            AddDefault(ConfigurationSetting.AgitatorStrokeLength24P, "60", string.Empty);
            AddDefault(ConfigurationSetting.InjectionOpenTimeInMilliseconds24P, "120", string.Empty);
            AddDefault(ConfigurationSetting.InjectionTargetPressure24P, "1800", string.Empty);

            // Offsets paired with the positions above; the largest Z offset default, 90100 for
            // inject and bottom mix, stays below the ZMaximum default of 100301.
            AddDefault(ConfigurationSetting.ZMeasureOffset24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.XHomeOffset24P, "11900", string.Empty);
            AddDefault(ConfigurationSetting.XLoadOffset24P, "270", string.Empty);
            AddDefault(ConfigurationSetting.XMeasureOffset24P, "5800", string.Empty);
            AddDefault(ConfigurationSetting.XBarcodeOffset24P, "13001", string.Empty);
            AddDefault(ConfigurationSetting.ZHomeOffset24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.ZLoadOffset24P, "85800", string.Empty);
            AddDefault(ConfigurationSetting.ZBarcodeOffset24P, "86400", string.Empty);
            AddDefault(ConfigurationSetting.ZStripOffset24P, "86000", string.Empty);
            AddDefault(ConfigurationSetting.ZWaitOffset24P, "76400", string.Empty);
            AddDefault(ConfigurationSetting.ZMainOffset24P, "76400", string.Empty);
            AddDefault(ConfigurationSetting.ZInjectOffset24P, "90100", string.Empty);
            AddDefault(ConfigurationSetting.ZBottomMixOffset24P, "90100", string.Empty);

            AddDefault(ConfigurationSetting.XMaximum24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.ZMaximum24P, "100301", string.Empty);
            // Calibration attempt counts and sensor and vacuum thresholds default to 0, except the
            // cartridge sensor threshold of 500 and the vacuum high and low thresholds of 3840 and
            // 3750, which keep high above low.
            AddDefault(ConfigurationSetting.MaxCalibrationAttempts24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.DualOnCalibrationAttempts24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.DualOffCalibrationAttempts24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.MinCartridgeSensorThreshold1_24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.MinCartridgeSensorThreshold2_24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.VacuumDetectionMaxThreshold24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.VacuumDetectionMinThreshold24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.CalibrationAttempts24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.CalibratedBufferAttempts24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.BufferCalibrationAttempts24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.CartridgeCalibrationAttempts24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.GasCalibrationAttempts24P, "0", string.Empty);
            AddDefault(ConfigurationSetting.CartridgeSensorThreshold24P, "500", string.Empty);
            AddDefault(ConfigurationSetting.VacuumThresholdHigh24P, "3840", string.Empty);
            AddDefault(ConfigurationSetting.VacuumThresholdLow24P, "3750", string.Empty);
            AddDefault(ConfigurationSetting.MaxLeapAttempts24P, "6", string.Empty);
            AddDefault(ConfigurationSetting.ResetChipDelay24P, "700", string.Empty);
            AddDefault(ConfigurationSetting.MaxBufferThreshold24P, "10000", string.Empty);

            AddDefault(ConfigurationSetting.ServiceDoorStatusCheck24P, "true", string.Empty);
            AddDefault(ConfigurationSetting.LeapEnabled24P, "true", string.Empty);
            // The calibration settings InstrumentBase.CalibrationConfiguration reads (keys with the 24P
            // suffix): the dark target, the offset search range of the XFe24 family, the LED targets
            // and limits, and the calibration method whose engines the controller keeps.
            AddDefault(ConfigurationSetting.DarkTarget, "1000", string.Empty);
            // The autozero default of 45000 is the midpoint of its 30000 to 60000 range.
            AddDefault(ConfigurationSetting.AutozeroMin, "30000", string.Empty);
            AddDefault(ConfigurationSetting.AutozeroMax, "60000", string.Empty);
            AddDefault(ConfigurationSetting.AutozeroDefault, "45000", string.Empty);
            // The O2 and pH targets are both 20000, below the MaximumLED default of 50000.
            AddDefault(ConfigurationSetting.O2Target, "20000", string.Empty);
            AddDefault(ConfigurationSetting.PHTarget, "20000", string.Empty);
            AddDefault(ConfigurationSetting.MaximumLED, "50000", string.Empty);
            AddDefault(ConfigurationSetting.ValidityPercentage, "2", string.Empty);
            AddDefault(ConfigurationSetting.FinalValidityPercentage, "10", string.Empty);
            AddDefault(ConfigurationSetting.NumCalibrationPoints, "10", string.Empty);
            AddDefault(ConfigurationSetting.UseNewCalibrationMethod, "True", string.Empty);
            // The serial number to write back to the EEPROM after a firmware load: none until one is saved.
            AddDefault(ConfigurationSetting.InstrumentNewSerialNumber.ToString(), string.Empty);
        }

        /// <summary>
        /// Writes fixed values straight to the service each time it runs, whatever is already
        /// stored, then applies a 120 second floor to measure and mix time; it always returns true.
        /// The keys are literal strings and must keep the spelling of the ConfigurationSetting
        /// names used in LoadDefaults.
        /// </summary>
        public override bool FixDefaults(IConfigurationService configurationService)
        {
            configurationService.GetDefault("ZMaximum24P");
            // Resets ZMaximum24P to the same 100301 that LoadDefaults registers.
            configurationService.Set("ZMaximum24P", "100301", "");

            configurationService.GetDefault("MinMeasureTime24P");
            // The measure time limits are forced back to 60 and 1200 seconds.
            configurationService.Set("MinMeasureTime24P", "60", "");

            configurationService.GetDefault("MaxMeasureTime24P");
            configurationService.Set("MaxMeasureTime24P", "1200", "");

            // The recommended minimums are written every time, matching the 120 second defaults in
            // LoadDefaults.
            configurationService.Set("RecommendedMinMeasureTime24P", "120", "");
            configurationService.Set("RecommendedMinMixTime24P", "120", "");

            // int.Parse throws if the value GetDefault returns is not an integer. Example: a value
            // of 90 is below 120, so MeasureTime24P is set to 120; the registered default of 120
            // is not below it, so nothing is written.
            if (int.Parse(configurationService.GetDefault("MeasureTime24P")) < 120)
            {
                configurationService.Set("MeasureTime24P", "120", "");
            }
            // Same floor for mix time, the recommended minimum of 120 written above; the
            // registered default of 180 passes unchanged.
            if (int.Parse(configurationService.GetDefault("MixTime24P")) < 120)
            {
                configurationService.Set("MixTime24P", "120", "");
            }

            return true;
        }
    }
}
