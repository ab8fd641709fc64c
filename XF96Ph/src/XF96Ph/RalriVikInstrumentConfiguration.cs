/*
 * Supplies the 96Ph instrument's configuration defaults to a configuration service that finds it
 * through MEF as an IConfigurationServicePart, with a new instance for each import. LoadDefaults
 * lets the base class add its shared defaults first, then registers the 96Ph entries as string
 * values keyed by ConfigurationSetting constants or RalriVikSettings member names. FixDefaults
 * works on a live IConfigurationService: it writes fixed measure and mix time limits and raises
 * the measure and mix times to 120 when their defaults are lower. The class keeps no state of its
 * own; LoadDefaults fills only the dictionary it is given, and FixDefaults talks only to the
 * service.
 */
#region Using Directives

using System.Collections.Generic;
using System.ComponentModel.Composition;

using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

using XfeInstrumentBase;

#endregion Using Directives

namespace XF96Ph
{
	/// <summary>
	/// Provides default configurations for the 96Ph instrument.
	/// </summary>
	[Export(typeof(IConfigurationServicePart))]
	[PartCreationPolicy((CreationPolicy.NonShared))]
	public class RalriVikInstrumentConfiguration : InstrumentConfigurationBase
	{
		/// <summary>
		/// The same 96Ph suffix ends the literal keys FixDefaults reads and writes, such as
		/// MeasureTime96Ph.
		/// </summary>
		protected override string DeviceSuffix => "96Ph";

		#region Public Methods

		/// <summary>
		/// Load the defaults for the 96Ph Instrument.
		/// </summary>
		/// <param name="defaults">The defaults.</param>
		public override void LoadDefaults(Dictionary<string, ConfigDefault> defaults)
		{
			// Runs before the 96Ph entries, so the base set is in the dictionary first.
			base.LoadDefaults(defaults);

			// Every value here is a string and every third argument is string.Empty. Booleans
			// appear both as ConfigurationSetting.True.ToString() and as the literal "true" or
			// "false", so readers must accept both forms.
			AddDefault(ConfigurationSetting.SendMDCRecipeOnLoad, ConfigurationSetting.True.ToString(), string.Empty);
			AddDefault(ConfigurationSetting.RetrieveCombinedPhCalibrationThreshold, "3", string.Empty);
			AddDefault(ConfigurationSetting.SetO2PercentAfterScan, "1", string.Empty);
			AddDefault(ConfigurationSetting.InstrumentResetTimeout, "99", string.Empty);

			//measurement time for combined ph scan
			AddDefault(ConfigurationSetting.MeasurementTimeMilliseconds, "300", string.Empty);
			// The scan timeouts of 43200 seconds come to 12 hours (43200 / 3600).
			AddDefault(ConfigurationSetting.CombinedPhMeasurementTimeoutSeconds, "120", string.Empty);
			AddDefault(ConfigurationSetting.CombinedPhScanTimeoutSeconds, "43200", string.Empty);
			AddDefault(ConfigurationSetting.CombinedPhScanPlateReadessLimit, "120", string.Empty);
			
			//measurement time for standard ph scan
			AddDefault(ConfigurationSetting.PhMeasurementTimeMilliseconds, "0", string.Empty);
			// The standard pH scan's measurement time and readiness timeout are both zero, unlike
			// the combined and calibration scans.
			AddDefault(ConfigurationSetting.PhMeasureReadinessTimeOutSeconds, "0", string.Empty);
			AddDefault(ConfigurationSetting.PhScanTimeoutSeconds, "43200", string.Empty);
			AddDefault(ConfigurationSetting.PhScanPlateReadessLimit, "120", string.Empty);
			
			// The calibration scan keeps the 12-hour scan timeout and 120 readiness limit of the
			// other scans, with a 1200-second (20-minute) readiness timeout.
			AddDefault(ConfigurationSetting.CalibratePhMeasurementTimeMilliseconds, "60", string.Empty);
			AddDefault(ConfigurationSetting.CalibratePhMeasurementReadinessTimeoutSeconds, "1200", string.Empty);
			AddDefault(ConfigurationSetting.CalibratePhScanTimeoutSeconds, "43200", string.Empty);
			AddDefault(ConfigurationSetting.CalibratePhScanPlateReadessLimit, "120", string.Empty);
			AddDefault(ConfigurationSetting.CreateO2ProfilePlateFlag, ConfigurationSetting.True.ToString(), string.Empty);
			AddDefault(ConfigurationSetting.O2PlateReadinessLimit, "120", string.Empty);
			// The total times are given without units; the standard, combined and calibrate rows
			// keep the same order as the per-well rows below.
			AddDefault(ConfigurationSetting.TotalPhMeasTimeStd, "200", string.Empty);
			AddDefault(ConfigurationSetting.TotalPhMeasTimeCombo, "150", string.Empty);
			AddDefault(ConfigurationSetting.TotalPhMeasTimeCalibrate, "275", string.Empty);
			AddDefault(ConfigurationSetting.TotalPhWelMeasTimeStd, "25", string.Empty);
			AddDefault(ConfigurationSetting.TotalPhWelMeasTimeCombo, "20", string.Empty);
			AddDefault(ConfigurationSetting.TotalPhWelMeasTimeCalibrate, "35", string.Empty);

			// These keys are the enum member names produced by ToString, so renaming a
			// RalriVikSettings member changes the stored key.
			AddDefault(RalriVikSettings.MinimumSupportedOxygen96Ph.ToString(), "3", string.Empty);
			AddDefault(RalriVikSettings.DefaultO2Percent96Ph.ToString(), "5", string.Empty);
			AddDefault(RalriVikSettings.HypoxiaLoopCount96Ph.ToString(), "3", string.Empty);
			AddDefault(RalriVikSettings.HypoxiaMixTime96Ph.ToString(), "2", string.Empty);
			AddDefault(RalriVikSettings.HypoxiaWaitTime96Ph.ToString(), "0", string.Empty);
			AddDefault(RalriVikSettings.HypoxiaMeasureTime96Ph.ToString(), "5", string.Empty);
			// The hyperoxia high and low values and the prep before and after limits use the same
			// pair of numbers, 75 and 250.
			AddDefault(ConfigurationSetting.HyperOxiaRate, "24", string.Empty);
			AddDefault(ConfigurationSetting.HyperOxiaHi, "75", string.Empty);
			AddDefault(ConfigurationSetting.HyperOxiaLo, "250", string.Empty);
			AddDefault(ConfigurationSetting.HyperOxiaIsEnabled, "true", string.Empty);
			AddDefault(ConfigurationSetting.Hyper96PhPrepAfterLimit, "250", string.Empty);
			AddDefault(ConfigurationSetting.Hyper96PhPrepBeforeLimit, "75", string.Empty);

			// Channel numbers: the bypass and pressure-differential streams share channel 10, and
			// the N2 pump uses channel 2.
			AddDefault(ConfigurationSetting.N2GasPump96PhChannel, "2", string.Empty);
			AddDefault(ConfigurationSetting.GasStream96PhBypassChannel, "10", string.Empty);
			AddDefault(ConfigurationSetting.GasStream96PhPressureDifferentialChannel, "10", string.Empty);

			// Pressure values have no unit here. The supply fill target of 35000 sits above the
			// supply target of 15000, and both are under the pump limit of 50000.
			AddDefault(ConfigurationSetting.N2GasPump96PhPressureLimit, "50000", string.Empty);
			AddDefault(ConfigurationSetting.Gas96PhPreS1, "1000", string.Empty);

			AddDefault(ConfigurationSetting.GasStream96PhGasSupplyPressureTarget, "15000", string.Empty);
			AddDefault(ConfigurationSetting.GasStream96PhGasSupplyFillPressureTarget, "35000", string.Empty);
			AddDefault(ConfigurationSetting.GasStream96PhIsBypassControllerEnabled, "false", string.Empty);
			AddDefault(ConfigurationSetting.GasStream96PhIsPressureControllerEnabled, "false", string.Empty);

			// Standby1Measure at 45000 is shorter than its cycle of 60000.
			AddDefault(ConfigurationSetting.Pump1TargetPressure, "30000", string.Empty);
			AddDefault(ConfigurationSetting.Standby1Cycle, "60000", string.Empty);
			AddDefault(ConfigurationSetting.Standby1Measure, "45000", string.Empty);

			// Gas timing in seconds: 600 is 10 minutes of maximum flow, and 1800 is 30 minutes for
			// the total calculation.
			AddDefault(ConfigurationSetting.Gas96PhMaximumGasFlowTimeSeconds, "600", string.Empty);
			AddDefault(ConfigurationSetting.Gas96PhFlowMeasurementTimeSeconds, "1", string.Empty);
			AddDefault(ConfigurationSetting.Gas96PhEnvironmentControlLoopDelaySeconds, "60", string.Empty);
			AddDefault(ConfigurationSetting.Gas96PhFillPressureDiffTimeoutSeconds, "120", string.Empty);
			AddDefault(ConfigurationSetting.Gas96PhTotalCalculationTimeoutSeconds, "1800", string.Empty);
			
						
			AddDefault(ConfigurationSetting.DumbWDHHX, "0", string.Empty);
			// The minimum and maximum pressures of 290 and 12900 bound the black box range, and
			// the standard low and high values are 5850 and 13001.
			AddDefault(ConfigurationSetting.BlackBoxHxMaxPressure, "12900", string.Empty);
			AddDefault(ConfigurationSetting.BlackBoxHxMinPressure, "290", string.Empty);
			AddDefault(ConfigurationSetting.BlackBoxHxStdLo, "5850", string.Empty);
			AddDefault(ConfigurationSetting.BlackBoxHxStdHi, "13001", string.Empty);
			AddDefault(ConfigurationSetting.BlackBoxLedLoopBack, "0", string.Empty);
						
			// Each warning O2 range is split into pre and post values for Mg and for air, low and
			// high, plus one wide pre-air value.
			AddDefault(ConfigurationSetting.WarnO2RangePreMgLow, "95900", string.Empty);
			AddDefault(ConfigurationSetting.WarnO2RangePostMgLow, "86500", string.Empty);
			AddDefault(ConfigurationSetting.WarnO2RangePreMgHigh, "96500", string.Empty);
			AddDefault(ConfigurationSetting.WarnO2RangePostMgHigh, "96500", string.Empty);
			AddDefault(ConfigurationSetting.WarnO2RangePreAirLow, "86500", string.Empty);
			AddDefault(ConfigurationSetting.WarnO2RangePostAirLow, "100200", string.Empty);
			AddDefault(ConfigurationSetting.WarnO2RangePostAirHigh, "100200", string.Empty);
			AddDefault(ConfigurationSetting.WarnO2RangePreAirHigh, "96500", string.Empty);
			AddDefault(ConfigurationSetting.WarnO2RangePreAirWide, "100301", string.Empty);
			
			// Twelve DumbCall keys, 0 to 11, all default to "0".
			AddDefault(ConfigurationSetting.DumbCall0, "0", string.Empty);
			AddDefault(ConfigurationSetting.DumbCall1, "0", string.Empty);
			AddDefault(ConfigurationSetting.DumbCall2, "0", string.Empty);
			AddDefault(ConfigurationSetting.DumbCall3, "0", string.Empty);
			AddDefault(ConfigurationSetting.DumbCall4, "0", string.Empty);
			AddDefault(ConfigurationSetting.DumbCall5, "0", string.Empty);
			AddDefault(ConfigurationSetting.DumbCall6, "0", string.Empty);
			AddDefault(ConfigurationSetting.DumbCall7, "0", string.Empty);
			AddDefault(ConfigurationSetting.DumbCall8, "0", string.Empty);
			AddDefault(ConfigurationSetting.DumbCall9, "0", string.Empty);
			AddDefault(ConfigurationSetting.DumbCall11, "0", string.Empty);
			AddDefault(ConfigurationSetting.DumbCall10, "0", string.Empty);

			
			// The first NO2 stage is 500 and the next two are both 2500.
			AddDefault(ConfigurationSetting.NO2GasPreS1, "500", string.Empty);
			AddDefault(ConfigurationSetting.NO2GasPreS2, "2500", string.Empty);
			AddDefault(ConfigurationSetting.NO2GasPreS3, "2500", string.Empty);

			// Spin speed and velocity for the pH wells, followed by whether pH acquisition
			// commands are sent.
			AddDefault(ConfigurationSetting.Spider96Ph, "6", string.Empty);
			AddDefault(ConfigurationSetting.PhWellSpinSpeed, "225", string.Empty);
			AddDefault(ConfigurationSetting.PhWellSpinVelocity, "10000", string.Empty);
			AddDefault(ConfigurationSetting.SendPhAcqCommands, "true", string.Empty);

			AddDefault(ConfigurationSetting.PhAcqDark, "true", string.Empty);

			// The new assay's protocol defaults, read by InstrumentBase and FixDefaults (seconds): the
			// QC assay's standard protocol of 3 cycles of 3 min mix, no wait and 3 min measure.
			AddDefault(ConfigurationSetting.CycleCount, "3", string.Empty);
			AddDefault(ConfigurationSetting.MixTime, "180", string.Empty);
			AddDefault(ConfigurationSetting.WaitTime, "0", string.Empty);
			AddDefault(ConfigurationSetting.MeasureTime, "180", string.Empty);
			// The longest assay the design lets run, as the other models'.
			AddDefault(ConfigurationSetting.AssayDurationLimitInHours, "24", string.Empty);
			// The calibration settings InstrumentBase.CalibrationConfiguration reads, as the XFe96's (the same
			// 96-well, two-analyte optics): the dark target and the offset search range of the 12-bit offset
			// DACs, the LED targets and limits. The simulator builds its calibration engines only with the new
			// calibration method, the calibration configuration's own default.
			AddDefault(ConfigurationSetting.DarkTarget, "1000", string.Empty);
			AddDefault(ConfigurationSetting.AutozeroMin, "0", string.Empty);
			// 4095 is 2^12 − 1, the top of the offset range, and the 2000 default lies inside 0 to
			// 4095.
			AddDefault(ConfigurationSetting.AutozeroMax, "4095", string.Empty);
			AddDefault(ConfigurationSetting.AutozeroDefault, "2000", string.Empty);
			AddDefault(ConfigurationSetting.O2Target, "20000", string.Empty);
			AddDefault(ConfigurationSetting.PHTarget, "20000", string.Empty);
			AddDefault(ConfigurationSetting.MaximumLED, "4000", string.Empty);
			// The validity tolerance widens from 10 percent to 20 percent for the final check.
			AddDefault(ConfigurationSetting.ValidityPercentage, "10", string.Empty);
			AddDefault(ConfigurationSetting.FinalValidityPercentage, "20", string.Empty);
			AddDefault(ConfigurationSetting.NumCalibrationPoints, "2", string.Empty);
			AddDefault(ConfigurationSetting.UseNewCalibrationMethod, "true", string.Empty);

			

		}

		/// <summary>
		/// Fixes the defaults.
		/// </summary>
		public override bool FixDefaults(IConfigurationService configurationService)
		{
			// These Set calls run on every call with fixed values, so the measure time limits
			// always end as 60 to 1200 and the minimum mix time as 0, whatever was stored before.
			configurationService.GetDefault("MinMeasureTime96Ph");
			configurationService.Set("MinMeasureTime96Ph", "60", "");
			configurationService.GetDefault("MaxMeasureTime96Ph");
			configurationService.Set("MaxMeasureTime96Ph", "1200", "");

			configurationService.GetDefault("MinMixTime96Ph");
			configurationService.Set("MinMixTime96Ph", "0", "");

			//check that measure time values fit expected ranges.
			if (int.Parse(configurationService.GetDefault("MeasureTime96Ph")) < 120)
			{
				configurationService.Set("MeasureTime96Ph", "120", "");
			}

			// Raises the mix time to at least 120 even though the minimum mix time above is 0; for
			// example, a default of 60 becomes 120.
			if (int.Parse(configurationService.GetDefault("MixTime96Ph")) < 120)
			{
				configurationService.Set("MixTime96Ph", "120", "");
			}

			// No path returns false; failure shows only as an exception from int.Parse.
			return true;
		}

		#endregion Public Methods
	}
}
