/*
 * Gives each instrument model typed access to its configuration settings and to calibration
 * objects built from them, all stored as text in the imported configuration service. Every read
 * and write goes through the private Get and Set helpers, which append the model's DeviceSuffix to
 * the setting name so that models sharing one configuration store keep separate values. The two
 * calibration properties build their objects on first read and cache them. SaveCalibrationSettings
 * later writes the cached objects' current values back to configuration. VerifyProtocol is a
 * static check that derived instruments call with their own limits to fill error and warning
 * lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using XFECore;

namespace XfeInstrumentBase
{
    /// <summary>
    /// Derived classes choose which set of settings they read only through DeviceSuffix; every
    /// other member works the same for all models.
    /// </summary>
    public abstract class InstrumentBase
    {
        #region Fields

        /// <summary>
        /// Cached pre-calibration steps, built on the first read of PreCalibrationSteps and written
        /// back by SaveCalibrationSettings.
        /// </summary>
        private IXFECalibrationPreSteps _preSteps;
        /// <summary>
        /// Cached calibration configuration, built on the first read of CalibrationConfiguration
        /// and written back by SaveCalibrationSettings.
        /// </summary>
        private IXFECalibrationConfiguration _calibrationConfig;
        private IInstrumentController _instrumentController;

        #endregion

        #region Properties

        /// <summary>
        /// Filled in by MEF composition; any settings property read before composition has set this
        /// will throw NullReferenceException.
        /// </summary>
        [Import]
        protected IConfigurationService ConfigurationService { get; set; }

        [Import]
        protected IRunTimeCalculator RuntimeCalculator { get; set; }

        /// <summary>
        /// Appended to every key used by Get and Set, so a setting named MaxWaitTime is read under
        /// MaxWaitTime plus this suffix.
        /// </summary>
        public abstract string DeviceSuffix { get; }

        #region ConfigurationService derived properties

        public int AssayDurationLimitInHours => Get<int>(ConfigurationSetting.AssayDurationLimitInHours);

        public TimeSpan DefaultWaitTime
        {
            // The stored value is a whole number of seconds, so a stored 90 gives a span of 1
            // minute 30 seconds.
            get => TimeSpan.FromSeconds(Get<int>(ConfigurationSetting.WaitTime));
            // Writes the seconds as invariant-culture text so that the value parses back the same
            // way whatever the machine's locale.
            private set => Set(ConfigurationSetting.WaitTime, value.TotalSeconds.ToString(CultureInfo.InvariantCulture));
        }

        public TimeSpan MinWaitTime => TimeSpan.FromSeconds(Get<int>(ConfigurationSetting.MinWaitTime));

        public TimeSpan MaxWaitTime => TimeSpan.FromSeconds(Get<int>(ConfigurationSetting.MaxWaitTime));

        /// <summary>
        /// Unlike the other getters, this one can write to configuration as a side effect of being
        /// read.
        /// </summary>
        public TimeSpan DefaultMixTime
        {
            get
            {
                // A stored value of exactly 100 is replaced with 120 before it is read again, so
                // callers never see 100 seconds. Any other value is returned unchanged.
                if (Get<int>(ConfigurationSetting.MixTime) == 100)
                {
                    Set(ConfigurationSetting.MixTime, 120.ToString(CultureInfo.InvariantCulture));
                }
                // This reads the setting a second time so that it returns the value just written
                // when the replacement happened.
                return TimeSpan.FromSeconds(Get<int>(ConfigurationSetting.MixTime));
            }
            private set => Set(ConfigurationSetting.MixTime, value.TotalSeconds.ToString(CultureInfo.InvariantCulture));
        }

        public TimeSpan MinMixTime => TimeSpan.FromSeconds(Get<int>(ConfigurationSetting.MinMixTime));

        public TimeSpan MaxMixTime => TimeSpan.FromSeconds(Get<int>(ConfigurationSetting.MaxMixTime));

        public TimeSpan DefaultMeasureTime
        {
            get => TimeSpan.FromSeconds(Get<int>(ConfigurationSetting.MeasureTime));
            private set => Set(ConfigurationSetting.MeasureTime, value.TotalSeconds.ToString(CultureInfo.InvariantCulture));
        }

        public TimeSpan MinMeasureTime => TimeSpan.FromSeconds(Get<int>(ConfigurationSetting.MinMeasureTime));

        /// <summary>
        /// On the device, with MaxMeasureTimeIgnoredOnController set, the stored maximum is
        /// bypassed for a fixed 12 * 60 * 60 = 43200 seconds, which is 12 hours. Otherwise the
        /// stored value is read in seconds.
        /// </summary>
        public TimeSpan MaxMeasureTime => MaxMeasureTimeIgnoredOnController && XfeSettings.IsRunningOnDevice
                                              ? TimeSpan.FromSeconds(12 * 60 * 60)
                                              : TimeSpan.FromSeconds(Get<int>(ConfigurationSetting.MaxMeasureTime));

        public TimeSpan RecommendedMinMixTime => TimeSpan.FromSeconds(Get<int>(ConfigurationSetting.RecommendedMinMixTime));

        public TimeSpan RecommendedMinMeasureTime => TimeSpan.FromSeconds(Get<int>(ConfigurationSetting.RecommendedMinMeasureTime));

        public bool MaxMeasureTimeIgnoredOnController => Get<bool>(ConfigurationSetting.MaxMeasureTimeIgnoredOnController);

        public int DefaultCycleCount
        {
            get => Get<int>(ConfigurationSetting.CycleCount);
            private set => Set(ConfigurationSetting.CycleCount, value.ToString(CultureInfo.InvariantCulture));
        }

        public int MinCycleCount => Get<int>(ConfigurationSetting.MinCycleCount);

        public int MaxCycleCount => Get<int>(ConfigurationSetting.MaxCycleCount);

        public bool DefaultMeasureAfterInjection
        {
            get => Get<bool>(ConfigurationSetting.DefaultMeasureAfterInjection);
            private set => Set(ConfigurationSetting.DefaultMeasureAfterInjection, value.ToString(CultureInfo.InvariantCulture));
        }

        public bool DefaultEquilibrate => Get<bool>(ConfigurationSetting.DefaultEquilibrate);

        public bool HideLEAP => Get<bool>(ConfigurationSetting.HideLEAP);

        public bool HideTaberCalc => Get<bool>(ConfigurationSetting.HideLEAP);

        public int DefaultEquilibrateCycleCount => Get<int>(ConfigurationSetting.DefaultEquilibrateCycleCount);

        public int DefaultInitialEquilibrateCycleCount => Get<int>(ConfigurationSetting.DefaultInitialEquilibrateCycleCount);

        /// <summary>
        /// The equilibrate durations from here to DefaultInitialEquilibrateMeasureTime are stored
        /// in minutes, not seconds, so a stored 2 becomes a span of 2 minutes.
        /// </summary>
        public TimeSpan DefaultEquilibrateMixTime => TimeSpan.FromMinutes(Get<int>(ConfigurationSetting.DefaultEquilibrateMixTime));

        public TimeSpan DefaultInitialEquilibrateMixTime => TimeSpan.FromMinutes(Get<int>(ConfigurationSetting.DefaultInitialEquilibrateMixTime));

        public TimeSpan DefaultEquilibrateWaitTime => TimeSpan.FromMinutes(Get<int>(ConfigurationSetting.DefaultEquilibrateWaitTime));

        public TimeSpan DefaultInitialEquilibrateWaitTime => TimeSpan.FromMinutes(Get<int>(ConfigurationSetting.DefaultInitialEquilibrateWaitTime));

        public TimeSpan DefaultInitialEquilibrateMeasureTime => TimeSpan.FromMinutes(Get<int>(ConfigurationSetting.DefaultInitialEquilibrateMeasureTime));

        /// <summary>
        /// These three calls go straight to ConfigurationService rather than through Get, so they
        /// read the setting name without DeviceSuffix appended.
        /// </summary>
        public double DefaultBufferCapacity => ConfigurationService.Get<double>(ConfigurationSetting.DefaultBufferCapacity);

        public double DefaultBufferFactor => ConfigurationService.Get<double>(ConfigurationSetting.DefaultBufferFactor);

        public double DefaultCalibrationPH => ConfigurationService.Get<double>(ConfigurationSetting.DefaultCalibrationPH);

        /// <summary>
        /// The well and port volumes are read as decimal and written with invariant culture, so a
        /// value such as 0.5 round-trips regardless of locale.
        /// </summary>
        public decimal WellVolume
        {
            get => Get<decimal>(ConfigurationSetting.WellVolume);
            private set => Set(ConfigurationSetting.WellVolume, value.ToString(CultureInfo.InvariantCulture));
        }

        public decimal MinWellVolume => Get<decimal>(ConfigurationSetting.MinWellVolume);

        public decimal MaxWellVolume => Get<decimal>(ConfigurationSetting.MaxWellVolume);
        
        /// <summary>
        /// Unlike the other default setters, this one is public, so callers outside the class
        /// hierarchy can persist a new port volume.
        /// </summary>
        public decimal PortVolume
        {
            get => Get<decimal>(ConfigurationSetting.PortVolume);
            set => Set(ConfigurationSetting.PortVolume, value.ToString(CultureInfo.InvariantCulture));
        }

        public decimal MinPortVolume => Get<decimal>(ConfigurationSetting.MinPortVolume);

        public decimal MaxPortVolume => Get<decimal>(ConfigurationSetting.MaxPortVolume);
        
        /// <summary>
        /// These are the stage positions for each named location; the offset properties further
        /// down are separate settings with their own keys.
        /// </summary>
        public int XHome => Get<int>(ConfigurationSetting.XHome);

        public int XLoad => Get<int>(ConfigurationSetting.XLoad);

        public int XMeasure => Get<int>(ConfigurationSetting.XMeasure);

        public int XBarcode => Get<int>(ConfigurationSetting.XBarcode);

        public int XMaximum => Get<int>(ConfigurationSetting.XMaximum);

        public int ZHome => Get<int>(ConfigurationSetting.ZHome);

        public int ZLoad => Get<int>(ConfigurationSetting.ZLoad);

        public int ZMeasure => Get<int>(ConfigurationSetting.ZMeasure);

        public int ZBarcode => Get<int>(ConfigurationSetting.ZBarcode);

        public int ZBottomMix => Get<int>(ConfigurationSetting.ZBottomMix);

        public int ZMain => Get<int>(ConfigurationSetting.ZMain);

        public int ZMaximum => Get<int>(ConfigurationSetting.ZMaximum);

        public int ZWait => Get<int>(ConfigurationSetting.ZWait);

        public int ZStrip => Get<int>(ConfigurationSetting.ZStrip);

        public int ZInject => Get<int>(ConfigurationSetting.ZInject);

        public int XHomeOffset => Get<int>(ConfigurationSetting.XHomeOffset);

        public int XLoadOffset => Get<int>(ConfigurationSetting.XLoadOffset);

        public int XMeasureOffset => Get<int>(ConfigurationSetting.XMeasureOffset);

        public int XBarcodeOffset => Get<int>(ConfigurationSetting.XBarcodeOffset);

        public int ZHomeOffset => Get<int>(ConfigurationSetting.ZHomeOffset);

        public int ZLoadOffset => Get<int>(ConfigurationSetting.ZLoadOffset);

        public int ZMeasureOffset => Get<int>(ConfigurationSetting.ZMeasureOffset);

        public int ZBarcodeOffset => Get<int>(ConfigurationSetting.ZBarcodeOffset);

        public int ZBottomMixOffset => Get<int>(ConfigurationSetting.ZBottomMixOffset);

        public int ZWaitOffset => Get<int>(ConfigurationSetting.ZWaitOffset);

        public int ZStripOffset => Get<int>(ConfigurationSetting.ZStripOffset);

        public int ZInjectOffset => Get<int>(ConfigurationSetting.ZInjectOffset);

        /// <summary>
        /// These are motor current settings, read as plain integers in whatever unit the
        /// configuration stores.
        /// </summary>
        public int ZStallCurrent => Get<int>(ConfigurationSetting.ZStallCurrent);

        public int ZNewStallCurrent => Get<int>(ConfigurationSetting.ZNewStallCurrent);

        public int ZOperationCurrent => Get<int>(ConfigurationSetting.ZOperationCurrent);

        public int ZNewOperationCurrent => Get<int>(ConfigurationSetting.ZNewOperationCurrent);
        /// <summary>
        /// This is a flag read per call. Nothing in this class acts on it.
        /// </summary>
        public bool RefreshMotorCurrents => Get<bool>(ConfigurationSetting.RefreshMotorCurrents);

        public int DarkTarget => Get<int>(ConfigurationSetting.DarkTarget);

        public int AutozeroMin => Get<int>(ConfigurationSetting.AutozeroMin);

        public int AutozeroMax => Get<int>(ConfigurationSetting.AutozeroMax);

        public int AutozeroDefault => Get<int>(ConfigurationSetting.AutozeroDefault);

        public int MaximumLED => Get<int>(ConfigurationSetting.MaximumLED);

        public bool CreateDebugFile => Get<bool>(ConfigurationSetting.CreateDebugFile);

        public bool RecordCommandsToFile => Get<bool>(ConfigurationSetting.RecordCommandsToFile);

        /// <summary>
        /// These are the same keys that CalibrationConfiguration reads for its LED targets and that
        /// SaveCalibrationSettings overwrites. A value read here can therefore differ from the
        /// cached calibration object until the save happens.
        /// </summary>
        public int O2Target => Get<int>(ConfigurationSetting.O2Target);

        public int PHTarget => Get<int>(ConfigurationSetting.PHTarget);

        /// <summary>
        /// These read the same keys that PreCalibrationSteps uses, so they are live values, while
        /// the cached steps keep whatever was read on first access.
        /// </summary>
        public int PreCalibrationWaitAfterLoadTime => Get<int>(ConfigurationSetting.PreCalibrationWaitAfterLoadTime);

        public int PreCalibrationWaitAfterTempAdjustmentLoadTime => Get<int>(ConfigurationSetting.PreCalibrationWaitAfterTempAdjustmentLoadTime);

        public int PreCalibrationCycleCountTime => Get<int>(ConfigurationSetting.PreCalibrationCycleCountTime);

        public int PreCalibrationMixTime => Get<int>(ConfigurationSetting.PreCalibrationMixTime);

        public int PreCalibrationWaitTime => Get<int>(ConfigurationSetting.PreCalibrationWaitTime);

        public int AgitatorDWell => Get<int>(ConfigurationSetting.AgitatorDWell);

        public int AgitatorSpeed => Get<int>(ConfigurationSetting.AgitatorSpeed);

        public int AgitatorStrokeLength => Get<int>(ConfigurationSetting.AgitatorStrokeLength);

        /// <summary>
        /// The injection settings are read fresh on every access, and the two timings are in
        /// milliseconds, as their names state.
        /// </summary>
        public double InjectionTargetPressure => Get<double>(ConfigurationSetting.InjectionTargetPressure);
        
        public int InjectionOpenTimeInMilliseconds => Get<int>(ConfigurationSetting.InjectionOpenTimeInMilliseconds);
        
        public int InjectionTimeoutInMilliseconds => Get<int>(ConfigurationSetting.InjectionTimeoutInMilliseconds);

        #endregion

        #region Derived configuration 

        public IXFECalibrationConfiguration CalibrationConfiguration
        {
            get
            {
                // The object is built only once per instance. Configuration changes made after the
                // first read are not picked up until a new instance is created.
                if (_calibrationConfig == null)
                {
                    // The O2 and pH targets are placed in the LED target list in that order,
                    // matching the channel-name list. SaveCalibrationSettings relies on this order
                    // when it writes index 0 to O2Target and index 1 to PHTarget.
                    var o2Led = Get<int>(ConfigurationSetting.O2Target); 
                    var phLed = Get<int>(ConfigurationSetting.PHTarget);
                    
                    // The arguments are positional, so their order must match the constructor's
                    // parameter order. All values except the literal name and channel names come
                    // from this device's suffixed settings.
                    _calibrationConfig = new CXFECalibrationConfiguration("Std Calib 96_2", 2,
                        new List<string> { "O2", "pH" }, new List<long> { o2Led, phLed }, Get<int>(ConfigurationSetting.DarkTarget),
                        Get<double>(ConfigurationSetting.ValidityPercentage), Get<int>(ConfigurationSetting.MaximumLED),
                        Get<bool>(ConfigurationSetting.CreateDebugFile), Get<double>(ConfigurationSetting.FinalValidityPercentage),
                        Get<int>(ConfigurationSetting.NumCalibrationPoints), Get<int>(ConfigurationSetting.AutozeroMin), Get<int>(ConfigurationSetting.AutozeroMax),
                        Get<int>(ConfigurationSetting.AutozeroDefault), Get<bool>(ConfigurationSetting.UseNewCalibrationMethod));
                }
                // The same instance is returned on every call, so changes a caller makes to it are
                // what SaveCalibrationSettings later persists.
                return _calibrationConfig;
            }
        }

        public IXFECalibrationPreSteps PreCalibrationSteps
        {
            get
            {
                // This is built lazily like CalibrationConfiguration. The five values must be
                // passed in the constructor's positional order: load wait, cycle count, mix, wait,
                // then wait after temperature-adjustment load.
                if (_preSteps == null)
                {
                    var loadingTime = Get<int>(ConfigurationSetting.PreCalibrationWaitAfterLoadTime);
                    var cycleCountTime = Get<int>(ConfigurationSetting.PreCalibrationCycleCountTime);
                    var mixTime = Get<int>(ConfigurationSetting.PreCalibrationMixTime);
                    var waitTime = Get<int>(ConfigurationSetting.PreCalibrationWaitTime);
                    var waitAfterLoadingTempAdjustment = Get<int>(ConfigurationSetting.PreCalibrationWaitAfterTempAdjustmentLoadTime);

                    _preSteps = new CXFECalibrationPreSteps(loadingTime, cycleCountTime, mixTime, waitTime, waitAfterLoadingTempAdjustment);
                }
                return _preSteps;
            }
        }

        #endregion

        /// <summary>
        /// This persists only the objects that have already been created. If neither calibration
        /// property was read, the call writes nothing.
        /// </summary>
        public void SaveCalibrationSettings()
        {
            // Each property of the cached configuration is written back to the key it was
            // originally read from, as invariant-culture text.
            if (_calibrationConfig != null)
            {
                Set(ConfigurationSetting.DarkTarget, _calibrationConfig.DarkTarget.ToString(CultureInfo.InvariantCulture));
                Set(ConfigurationSetting.ValidityPercentage, _calibrationConfig.ValidityPercentage.ToString(CultureInfo.InvariantCulture));
                Set(ConfigurationSetting.MaximumLED, _calibrationConfig.MaximumLED.ToString(CultureInfo.InvariantCulture));
                Set(ConfigurationSetting.CreateDebugFile, _calibrationConfig.CreateDebugFile.ToString(CultureInfo.InvariantCulture));
                Set(ConfigurationSetting.FinalValidityPercentage, _calibrationConfig.FinalValidityPercentage.ToString(CultureInfo.InvariantCulture));
                Set(ConfigurationSetting.NumCalibrationPoints, _calibrationConfig.NumCalibrationPoints.ToString(CultureInfo.InvariantCulture));
                Set(ConfigurationSetting.AutozeroDefault, _calibrationConfig.AutozeroDefault.ToString(CultureInfo.InvariantCulture));
                Set(ConfigurationSetting.AutozeroMin, _calibrationConfig.AutozeroMin.ToString(CultureInfo.InvariantCulture));
                Set(ConfigurationSetting.AutozeroMax, _calibrationConfig.AutozeroMax.ToString(CultureInfo.InvariantCulture));
                Set(ConfigurationSetting.AutozeroDefault, _calibrationConfig.AutozeroDefault.ToString(CultureInfo.InvariantCulture));
                Set(ConfigurationSetting.UseNewCalibrationMethod, _calibrationConfig.UseNewCalibrationMethod.ToString(CultureInfo.InvariantCulture));
                
                // The LED targets are written back only when the list has exactly two entries.
                // With any other count, or a null list, the stored O2 and pH targets stay
                // unchanged.
                if (_calibrationConfig.LEDTargets != null && _calibrationConfig.LEDTargets.Count == 2)
                {
                    Set(ConfigurationSetting.O2Target, _calibrationConfig.LEDTargets[0].ToString(CultureInfo.InvariantCulture));
                    Set(ConfigurationSetting.PHTarget, _calibrationConfig.LEDTargets[1].ToString(CultureInfo.InvariantCulture));
                }
            }

            // The pre-calibration steps map back property by property: WaitAfterLoading to the
            // load-wait key, and NumMixWaitCycles to the cycle-count key.
            if (_preSteps != null)
            {
                Set(ConfigurationSetting.PreCalibrationWaitAfterLoadTime, _preSteps.WaitAfterLoading.ToString(CultureInfo.InvariantCulture));
                Set(ConfigurationSetting.PreCalibrationCycleCountTime, _preSteps.NumMixWaitCycles.ToString(CultureInfo.InvariantCulture));
                Set(ConfigurationSetting.PreCalibrationMixTime, _preSteps.MixTime.ToString(CultureInfo.InvariantCulture));
                Set(ConfigurationSetting.PreCalibrationWaitTime, _preSteps.WaitTime.ToString(CultureInfo.InvariantCulture));
                Set(ConfigurationSetting.PreCalibrationWaitAfterTempAdjustmentLoadTime, _preSteps.WaitAfterLoadingTempAdjustment.ToString(CultureInfo.InvariantCulture));
            }
        }

        #endregion
        
        #region Utility functions

        /// <summary>
        /// Checks the enabled measurement and injection steps of the assay's protocol against the
        /// instrument's limits: a mix or measure time below the minimum, or a measure time above the
        /// maximum, is an error; one below the recommended minimum is a warning. An injection that
        /// does not measure after the injection is not checked.
        /// </summary>
        protected static void VerifyProtocol(IXfeAssay assay, TimeSpan minMeasureTime, TimeSpan minMixTime, TimeSpan recommendedMinMeasureTime,
            TimeSpan recommendedMinMixTime, TimeSpan maxMeasureTime, List<string> errors, List<string> warnings)
        {
            // Any assay that is not an XfeAssay, including null, returns without adding anything
            // to either list.
            var xfeAssay = assay as XfeAssay;
            if (xfeAssay == null)
            {
                return;
            }

            // This considers only enabled measurement and injection instructions. Cast requires
            // each of them to be a MeasurementPeriod, and one that is not throws
            // InvalidCastException.
            foreach (var period in xfeAssay.Protocol.Instructions.Where(i => i.IsEnabled && (i is MeasurementInstruction || i is InjectionInstruction)).Cast<MeasurementPeriod>())
            {
                // An injection is checked only if it also measures; a plain measurement
                // instruction is always checked.
                var injection = period as InjectionInstruction;
                if (injection != null && !injection.MeasureAfterInjection)
                {
                    continue;
                }

                // The else-if means a time below the hard minimum produces only the error, never
                // the warning as well. For example, with a minimum of 1 minute and a recommended
                // minimum of 3, a time of 2 minutes gives a warning and 0.5 minutes gives an
                // error.
                if (period.MeasureTime < minMeasureTime)
                {
                    errors.Add(string.Format("{0}: the measure time is below the minimum of {1:F2} minutes.", period.InstructionName, minMeasureTime.TotalMinutes));
                }
                else if (period.MeasureTime < recommendedMinMeasureTime)
                {
                    warnings.Add(string.Format("{0}: the measure time is below the recommended minimum of {1:F2} minutes.", period.InstructionName, recommendedMinMeasureTime.TotalMinutes));
                }

                // The maximum check is independent of the minimum checks, so a single period can
                // add entries from the measure checks and from the mix checks.
                if (period.MeasureTime > maxMeasureTime)
                {
                    errors.Add(string.Format("{0}: the measure time is above the maximum of {1:F2} minutes.", period.InstructionName, maxMeasureTime.TotalMinutes));
                }

                // Mix time has no upper limit check. A limit of 90 seconds appears in the message
                // as 1.50 minutes because of the F2 format.
                if (period.MixTime < minMixTime)
                {
                    errors.Add(string.Format("{0}: the mix time is below the minimum of {1:F2} minutes.", period.InstructionName, minMixTime.TotalMinutes));
                }
                else if (period.MixTime < recommendedMinMixTime)
                {
                    warnings.Add(string.Format("{0}: the mix time is below the recommended minimum of {1:F2} minutes.", period.InstructionName, recommendedMinMixTime.TotalMinutes));
                }
            }
        }

        /// <summary>
        /// This is the single read path for suffixed settings. Conversion of the stored text to T
        /// is left to ConfigurationService.Get.
        /// </summary>
        private T Get<T>(ConfigurationSetting setting)
        {
            return ConfigurationService.Get<T>(setting + DeviceSuffix);
        }

        /// <summary>
        /// This is the write counterpart of Get, using the same suffixed key. The description
        /// defaults to empty, and no caller here passes one.
        /// </summary>
        private void Set(ConfigurationSetting setting, string settingValue, string description = "")
        {
            ConfigurationService.Set(setting + DeviceSuffix, settingValue, description);
        }

        #endregion
    }
}
