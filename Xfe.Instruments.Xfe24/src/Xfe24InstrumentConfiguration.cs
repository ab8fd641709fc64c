using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;

using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

using XfeInstrumentBase;

namespace Xfe.Instruments.Xfe24
{
   /// <summary>
   /// NonShared gives every import its own instance, so no state is shared between users of this
   /// part.
   /// </summary>
   [Export(typeof(IConfigurationServicePart))]
   [PartCreationPolicy(CreationPolicy.NonShared)]
   public class Xfe24InstrumentConfiguration : InstrumentConfigurationBase
   {
      /// <summary>
      /// Must equal the instrument's Suffix ("24"), or the keys built from it would not match the
      /// ones the instrument reads.
      /// </summary>
      protected override string DeviceSuffix => "24";

      public override void LoadDefaults(Dictionary<string, ConfigDefault> defaults)
      {
         // Base defaults go in first; an entry added below for the same key could then override
         // one from the base.
         base.LoadDefaults(defaults);

         AddDefault(ConfigurationSetting.HardwareExternalTempAndDO, "True", String.Empty);
         AddDefault(ConfigurationSetting.WaitTimeMinimum24, "3", String.Empty);           // 3 seconds is minimum wait (pending tests)
         // A value of 1 keeps wait and mix times from being sent to the controller during
         // auto-calibration.
         AddDefault(ConfigurationSetting.WaitTimeCalibrationStep24, "1", String.Empty);   // Do not send wait and mix time values to controller in Auto-Cal
         // 99 seconds is about 1.6 minutes.
         AddDefault(ConfigurationSetting.WaitTimeMaximum24, "99", String.Empty);          // Maximum wait time of 1.6 minutes
         
         AddDefault(ConfigurationSetting.MeasureTimeDefault24, "180", String.Empty);      // Default measurement length of 3 minutes
         AddDefault(ConfigurationSetting.MeasureTimeMinimum24, "0", String.Empty);        // Zero measurement is allowed (unusual few).
         AddDefault(ConfigurationSetting.MeasureTimeMaximum24, "43200", String.Empty);    // Limit is 12 hours.

         AddDefault(ConfigurationSetting.MixTimeBottomStroke24, "120", String.Empty);         // Mix time set at 2 minutes, after consultation with Biologists.
         AddDefault(ConfigurationSetting.MixTimeDefault24, "120", String.Empty);          // 2-min default mix time, used to be 30 seconds
         // The new assay's protocol defaults, read by InstrumentBase and FixDefaults: mix and measure as
         // MixTimeDefault24 and MeasureTimeDefault24, cycles and wait as the QC assay's standard protocol.
         AddDefault(ConfigurationSetting.CycleCount, "3", String.Empty);
         AddDefault(ConfigurationSetting.MixTime, "120", String.Empty);
         AddDefault(ConfigurationSetting.WaitTime, "0", String.Empty);
         AddDefault(ConfigurationSetting.MeasureTime, "180", String.Empty);
         // The design's limits InstrumentBase reads: the longest measurement as MeasureTimeMaximum24, the
         // longest assay as the other models'.
         AddDefault(ConfigurationSetting.MaxMeasureTime, "43200", String.Empty);
         AddDefault(ConfigurationSetting.AssayDurationLimitInHours, "24", String.Empty);
         // The calibration settings InstrumentBase.CalibrationConfiguration reads: the dark target
         // and the offset search range of the 12-bit offset DACs, the LED targets and limits.
         AddDefault(ConfigurationSetting.DarkTarget, "1000", String.Empty);
         AddDefault(ConfigurationSetting.AutozeroMin, "0", String.Empty);
         AddDefault(ConfigurationSetting.AutozeroMax, "4095", String.Empty);
         AddDefault(ConfigurationSetting.AutozeroDefault, "2000", String.Empty);
         AddDefault(ConfigurationSetting.O2Target, "20000", String.Empty);
         AddDefault(ConfigurationSetting.PHTarget, "20000", String.Empty);
         AddDefault(ConfigurationSetting.MaximumLED, "4000", String.Empty);
         AddDefault(ConfigurationSetting.ValidityPercentage, "10", String.Empty);
         AddDefault(ConfigurationSetting.FinalValidityPercentage, "20", String.Empty);
         AddDefault(ConfigurationSetting.NumCalibrationPoints, "2", String.Empty);
         AddDefault(ConfigurationSetting.PortFillTimeMin24, "0", String.Empty);               // Port fill time
         AddDefault(ConfigurationSetting.PortFillTimeMax24, "43200", String.Empty);           // Filltime maximum at 12 hours
         AddDefault(ConfigurationSetting.PortFillTime24, "180", String.Empty);                // Filltime defaults at 3 minutes
         AddDefault(ConfigurationSetting.MixTimeMinimum24, "60", String.Empty);           // 1-min basic mix time
         AddDefault(ConfigurationSetting.MixTimeMaximum24, "43200", String.Empty);        // Mix time no more than twelve hours.
         AddDefault(ConfigurationSetting.MixTimeNewBehavior24, "False", String.Empty);        // Use new behavior where changing mix time value activates Port Volume and Well Volume.
         
         AddDefault(ConfigurationSetting.MixTimeT024, "120", String.Empty);             // MixTimeT0 was new sequence instruction in 1.9.1.
         
         AddDefault(ConfigurationSetting.CommandTimeoutBasic24, "1000", String.Empty);          // Basic controller commands are fast.
         AddDefault(ConfigurationSetting.CommandTimeoutControllerCheck24, "500", String.Empty); // Limits time to communicate with controller.
         AddDefault(ConfigurationSetting.CommandTimeoutComplete24, "1000", String.Empty);       // Limit on amount of time a full command can take.
         AddDefault(ConfigurationSetting.CommandTimeoutFirmware24, "75", String.Empty);         // Time out for querying firmware version. Just a few milliseconds, 75 ms is more than enough.
         AddDefault(ConfigurationSetting.CommandTimeoutHello24, "50", String.Empty);            // Basic ping-type command.
         AddDefault(ConfigurationSetting.CommandTimeoutHeartBeat24, "100", String.Empty);       // Heartbeat function used extensively.
         // Despite its name this holds the timeout for the wells query; it is not the well count.
         AddDefault(ConfigurationSetting.CommandTimeoutNumWells24, "24", String.Empty);         // Asking how many wells in the plate.
         AddDefault(ConfigurationSetting.CommandTimeoutPause24, "75", String.Empty);            // How long to wait for a Pause command to confirm.
         AddDefault(ConfigurationSetting.CommandTimeoutStatus24, "250", String.Empty);          // How long to wait for a Status command to confirm.
         // Boolean flag stored as a string; "true" means the status timeout is applied while a
         // measurement is running.
         AddDefault(ConfigurationSetting.CommandTimeoutStatusDuringMeasurement24, "true", String.Empty); // determines if the status command timeout should be used or not
         AddDefault(ConfigurationSetting.CommandTimeoutStatusOffsetX24, "250", String.Empty); // Discovered with long collector runs a start instruction can take longer than the start instruction to complete
         AddDefault(ConfigurationSetting.CommandTimeoutStatusOffsetY24, "75", String.Empty); // Discovered with long collector runs a start instruction can take longer than the start instruction to complete

         AddDefault(ConfigurationSetting.ZCoordCommandCourse24, "2", String.Empty);   // Pipettor moves in quite small increments for fine aspiration control.
         AddDefault(ConfigurationSetting.ZCoordMoveRateCourse24, "10", String.Empty);    // Course steps are not very fast
         AddDefault(ConfigurationSetting.ZCoordMoveRateFine24, "10", String.Empty);      // Need to move precisely and slowly.
         AddDefault(ConfigurationSetting.ZCoordMoveRateRapid24, "50000", String.Empty);  // Fast!

         AddDefault(ConfigurationSetting.ZCoordMoveRateStrip24, "1000", String.Empty);             // Movement speed outside of the instrument
         // Times are in milliseconds: 15000 is 15 s and 35000 is 35 s.
         AddDefault(ConfigurationSetting.PreCalibrationTimeoutInMilliseconds24, "15000", String.Empty); // Precal is 15 seconds
         AddDefault(ConfigurationSetting.PreCalibrationTimeoutOverrideInMilliseconds24, "35000", String.Empty); // Precal is 35 seconds
         AddDefault(ConfigurationSetting.ProbeSubmergeOnCalibToggle24, "false", String.Empty); // Do not submerge glass probes during calibration
         AddDefault(ConfigurationSetting.ProbeSubmergeOnCalibToggleWarning24, "false", String.Empty); // No warning, since not submerging
         AddDefault(ConfigurationSetting.TimeoutAspirate24, "30000", String.Empty);  // Default to old aspiration time.
         AddDefault(ConfigurationSetting.ZTransitCourse24, "60000", String.Empty);  // Course moves to new Z position.
         AddDefault(ConfigurationSetting.ZTransitFine24, "45000", String.Empty);  // Needs to check for collisions.
         AddDefault(ConfigurationSetting.CalibrationStabilizationTime24, "600", String.Empty); // Default time to wait before checking calibration PO2 values.
         AddDefault(ConfigurationSetting.CalibrationStabilizationTimeRetrievalRetryInterval24, "1", String.Empty); // How long to wait before reading a calibration.
         AddDefault(ConfigurationSetting.CalibrationStabilizationTimeMin24, "60", String.Empty); // Pass/Fail metric for calibration 
         AddDefault(ConfigurationSetting.CalibrationStabilizationTimeMax24, "120", String.Empty); // Pass/Fail metric for calibration
         AddDefault(ConfigurationSetting.CalibrationStabilizationTimeout24, "1800", String.Empty); // Maximum amount of time to wait before calibration times out.

         AddDefault(ConfigurationSetting.RetrieveDataWhenPaused24, "0", String.Empty); // Pause re-establishes connection and attempts to retrieve the current run data.
         AddDefault(ConfigurationSetting.NumSubsampleReads24, "11900", String.Empty);
         AddDefault(ConfigurationSetting.OutlierBandWidth24, "200", String.Empty);
         AddDefault(ConfigurationSetting.LowLightThreshold24, "6000", String.Empty);
         AddDefault(ConfigurationSetting.HighLightThreshold24, "13001", String.Empty);
         AddDefault(ConfigurationSetting.LowLightWrapAround24, "0", String.Empty);
         AddDefault(ConfigurationSetting.ProtocolBEmissionWavelengthOffset24, "86000", String.Empty);
         AddDefault(ConfigurationSetting.ProtocolDEmissionWavelengthOffset24, "86000", String.Empty);
         AddDefault(ConfigurationSetting.ProtocolFEmissionWavelengthOffset24, "86000", String.Empty);
         AddDefault(ConfigurationSetting.ProtocolGEmissionWavelengthOffset24, "77000", String.Empty);
         AddDefault(ConfigurationSetting.ProtocolJEmissionWavelengthOffset24, "79000", String.Empty);
         AddDefault(ConfigurationSetting.ProtocolKEmissionWavelengthOffset24, "87000", String.Empty);
         AddDefault(ConfigurationSetting.ProtocolLEmissionWavelengthOffset24, "86000", String.Empty);
         AddDefault(ConfigurationSetting.ProtocolMEmissionWavelengthOffset24, "0", String.Empty);
         AddDefault(ConfigurationSetting.ProtocolReferenceWavelengthOffset24, "100301", String.Empty);

         AddDefault(ConfigurationSetting.TransitionTimeAAI24, "0", String.Empty); // Initially set to zero until firmware confirms.
         AddDefault(ConfigurationSetting.TransitionTimeAIA24, "0", String.Empty);
         AddDefault(ConfigurationSetting.TransitionTimeABI24, "0", String.Empty);
         AddDefault(ConfigurationSetting.TransitionTimeBAI24, "0", String.Empty);
         AddDefault(ConfigurationSetting.TransitionTimeBIA24, "0", String.Empty);
         AddDefault(ConfigurationSetting.TransitionTimeBCI24, "0", String.Empty);
         AddDefault(ConfigurationSetting.TransitionTimeCBI24, "0", String.Empty);
         AddDefault(ConfigurationSetting.TransitionTimeCII24, "0", String.Empty);
         AddDefault(ConfigurationSetting.TransitionTimeCIC24, "0", String.Empty);
         AddDefault(ConfigurationSetting.TransitionTimeIIC24, "0", String.Empty);
         AddDefault(ConfigurationSetting.TransitionTimeICI24, "0", String.Empty);
         AddDefault(ConfigurationSetting.TransitionTimeIBI24, "0", String.Empty);
         AddDefault(ConfigurationSetting.TransitionTimeAMB24, "500", String.Empty);
         AddDefault(ConfigurationSetting.TransitionTimeAMC24, "3840", String.Empty);
         AddDefault(ConfigurationSetting.TransitionTimeCMA24, "3750", String.Empty);
         
         AddDefault(ConfigurationSetting.PipettorPattern24, "6", String.Empty);   // Discretized version of a ring for our pipette specifics.
         // 800 tenths of a microlitre per step is 80 uL; with the 10000 (1000 uL) maximum below,
         // that comes to at most 12.5 steps per pattern.
         AddDefault(ConfigurationSetting.PipettorStepInterval24, "800", String.Empty); // Tenths of uL per step for pipettor pattern.
         AddDefault(ConfigurationSetting.PipettorVolume24, "10000", String.Empty);     // Max volume of pipettor pattern, 10,000 tenths uL

         AddDefault(ConfigurationSetting.FilterFilesByInstrument24, "true", String.Empty);
   
         AddDefault(ConfigurationSetting.EnforceGen2Minimum24, "false", String.Empty);
      }

      /// <summary>
      /// Overrides stored values no matter what the user saved: the minimum measure time is always
      /// set to 60, and the default measure and mix times are raised to 120 when below that.
      /// </summary>
      public override bool FixDefaults(IConfigurationService configurationService)
      {
         // The value returned here is discarded.
         configurationService.GetDefault("MinMeasureTime24");
         configurationService.Set("MinMeasureTime24", "60", "");
         // Int32.Parse throws if the stored default is missing or not a number.
         if (Int32.Parse(configurationService.GetDefault("MeasureTime24")) < 120)
         {
            configurationService.Set("MeasureTime24", "120", "");
         }
         if (Int32.Parse(configurationService.GetDefault("MixTime24")) < 120)
         {
            configurationService.Set("MixTime24", "120", "");

         }

         return true;
      }
   }

}
