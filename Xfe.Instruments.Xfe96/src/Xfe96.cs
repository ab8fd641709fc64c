/*
 * Describes the XFe96 analyzer to the host through two MEF exports. Xfe96 is one shared instance.
 * It reports the 8 by 12 plate and the analyte setup, builds new, test and QC assays and the blank
 * template, and checks protocol timings against limits held in InstrumentBase. Its run and
 * validation hooks return success without doing any work. Xfe96InstrumentConfiguration adds this
 * model's configuration defaults after the common ones. Its FixDefaults then overwrites stored
 * values that are out of date or below a floor, using keys that end in the same "96" suffix.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using MIRONO.Client.Domain.Assay;
using XfeInstrumentBase;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Client.Domain.FileCache;

namespace Xfe.Instruments.Xfe96
{
    [Export(typeof(IInstrumentType))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class Xfe96 : InstrumentBase, IInstrumentType
    {
        #region Instrument Information Constants
        /// <summary>
        /// These constants are internal so that Xfe96OptionsViewModel in the same assembly can show
        /// the same name, text and icon key as the instrument.
        /// </summary>
        internal const string InstrumentName = "XFe96";                
        internal const string InstrumentDescription = "XFe96 Extracellular Flux Analyzer";
        internal const string InstrumentTooltip = "XFe96 Analyzer simultaneously measures oxygen consumption\nrate (OCR), and extracellular acidification rate (ECAR)";
        internal const string InstrumentIcon = "XFE96_ICON";
        /// <summary>
        /// FixDefaults below writes keys with "96" typed out by hand, so a change here must be
        /// matched there.
        /// </summary>
        internal const string Suffix = "96";
        #endregion

        /// <summary>
        /// This object is built once for the type and returned by Analytes, so every caller gets
        /// the same instance.
        /// </summary>
        private static readonly IXfeAnalyteConfiguration AnalyteConfiguration = new XfeInstrumentBase.XfeAnalyteConfiguration("96-2", 2, 12,
                                                                                    new List<string> { "O2", "pH" },
                                                                                    new List<int> { 1, 2 });
        public override string DeviceSuffix { get { return Suffix; } }

        public Xfe96()
            : base()
        {
        }

        #region Implementation of IInstrumentType

        #region Properties
        public InstrumentTypeID Device { get { return InstrumentTypeID.Xfe96; } }
        public IXfeAnalyteConfiguration Analytes { get { return Xfe96.AnalyteConfiguration; } }
        public string Name { get { return Xfe96.InstrumentName; } }
        public string Description { get { return Xfe96.InstrumentDescription; } }
        public string Tooltip { get { return Xfe96.InstrumentTooltip; } }
        public string DeviceIcon { get { return Xfe96.InstrumentIcon; } }
        public int NumEOBoards { get { return 2; } }
        /// <summary>
        /// RowCount, ColumnCount and NumberOfWells are separate literals, and 8 × 12 = 96 only
        /// holds while they are edited together.
        /// </summary>
        public int RowCount { get { return 8; } }
        public int ColumnCount { get { return 12; } }
        /// <summary>
        /// Number of wells on the instrument's plate
        /// </summary>
        public int NumberOfWells { get { return 96; }  }
        public Guid Id { get { return AppAndInstrumentLocator.Xfe96Guid; } }
        
        #endregion

        #region Methods
        public IXfeAssay CreateAssay()
        {
            // The flag passed on is the negation of the ShowHidden setting, so hidden items are
            // excluded exactly when that setting is false.
            var assay = AssayHelper.CreateNewAssay(this, !ConfigurationService.Get<bool>(ConfigurationSetting.ShowHidden));
            assay.Instrument = Id;
            assay.Name = "New XFe96 Assay";

            // New assays from this method start with the Ksv temperature correction of the O2 data
            // switched off.
            assay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection = false;

            //setup the baseline measurement step with the default values, plus the default wait time
            AssayHelper.AddMeasurementInstruction(assay, "Baseline", DefaultCycleCount, DefaultMixTime, DefaultWaitTime, DefaultMeasureTime, false, true);
            // If wells are numbered row by row from 0 on the 8 × 12 plate, these are the four
            // corners: 0 and 11 end the first row, and 84 = 7×12 and 95 = 7×12+11 end the last.
            // GetQCAssay repeats the same list as a separate literal.
            AssayHelper.SetBackgroundWells(assay, new List<int> { 0, 11, 84, 95 });
            // The pressure is read once at creation, so a later change to the setting does not
            // alter an assay that already exists.
            assay.AtmosphericPressure = ConfigurationService.Get<double>(ConfigurationSetting.AtmosphericPressure);

            return assay;
        }

        public IXfeAssay GetTestAssay(string operatorName, string notes)
        {
            // Unlike the QC assay below, no background wells are set here after AssayHelper
            // returns.
            var testAssay = AssayHelper.CreateDefaultTestAssay(this, operatorName, notes, !ConfigurationService.Get<bool>(ConfigurationSetting.ShowHidden));
            return testAssay;
        }

        public IXfeAssay GetQCAssay(string operatorName, string notes)
        {
            var qcAssay = AssayHelper.CreateQCAssay(this, operatorName, notes, !ConfigurationService.Get<bool>(ConfigurationSetting.ShowHidden));
            // This applies the same corner wells as CreateAssay, so QC runs share its background
            // layout.
            AssayHelper.SetBackgroundWells(qcAssay, new List<int> { 0, 11, 84, 95 });
            return qcAssay;
        }
        /// <summary>
        /// A new locked template object is built on every call. Its LastChange is the write time of
        /// the executing assembly's file, so the date follows the installed build rather than any
        /// saved template.
        /// </summary>
        public IXfeAssayFileInfo GetTemplate()
        {
            return new XfeAssayFileInfo()
            {
                IsTemplate = true,
                Name = "Blank",
                IsLocked = true,
                Instrument = Id,
                Device = Device,
                Description = "Blank design template for an XFe 96",
                LastChange = new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime,
                TemplateId = -1,
                Icon = DeviceIcon,
                Author = "Agilent Technologies"
            };
        }

        /// <summary>
        /// This model has no protocol commands of its own, so recalculate is always false and the
        /// command is reported as handled.
        /// </summary>
        public bool RunProtocolCommand(IXfeAssay assay, IInstrumentCommandBase cmd, out bool recalculate)
        {
            recalculate = false;
            return true; //nothing to process
        }

        /// <summary>
        /// No end-of-run processing is needed, so the method succeeds with an empty message.
        /// </summary>
        public bool CompleteAssayRun(IXfeAssay assay, out string errorMessage)
        {
            errorMessage = string.Empty;
            return true; //no additional work
        }

        public bool ValidateData(IXfeAssay assay, out string errorMessage)
        {
            errorMessage = "";
            return true;
        }
        /// <summary>
        /// Both lists come back null rather than empty, so a caller that reads them has to check
        /// for null first.
        /// </summary>
        public bool ValidateAssay(IXfeAssay assay, out List<string> errors, out List<string> warnings)
        {
            errors = null;
            warnings = null;
            return true;
        }

        /// <summary>
        /// Errors and warnings are appended to the caller's lists. The checks compare the assay's
        /// timings with the minimum, recommended minimum and maximum values held by InstrumentBase.
        /// </summary>
        public void VerifyAssay(IXfeAssay assay, List<string> errors, List<string> warnings)
        {
            InstrumentBase.VerifyProtocol(assay, MinMeasureTime, MinMixTime, RecommendedMinMeasureTime, RecommendedMinMixTime, MaxMeasureTime, errors, warnings);
        }

        #endregion
        #endregion
    }

    /// <summary>
    /// Each import gets its own configuration part, and it holds the defaults for keys carrying the
    /// "96" suffix.
    /// </summary>
    [Export(typeof(IConfigurationServicePart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class Xfe96InstrumentConfiguration : InstrumentConfigurationBase
    {
        protected override string DeviceSuffix { get { return Xfe96.Suffix; } }

        /// <summary>
        /// Loads defaults that are common to each analyzer as well as 
        /// defaults specific to this analyzer.
        /// </summary>
        public override void LoadDefaults(Dictionary<string, ConfigDefault> defaults)
        {
            // The common analyzer defaults are added before the model-specific values below.
            base.LoadDefaults(defaults);

            // Every default is stored as a string, and boolean values are written both as "True"
            // and as "true".
            AddDefault(ConfigurationSetting.EnableMeasureAfterInjection, "True");
            AddDefault(ConfigurationSetting.EquilibrateCycleCount, "3");
            AddDefault(ConfigurationSetting.InitialEquilibrateCycleCount, "1");
            AddDefault(ConfigurationSetting.EquilibrateMixTime, "99");
            AddDefault(ConfigurationSetting.EquilibrateWaitTime, "180");
            AddDefault(ConfigurationSetting.InitialEquilibrateMixTime, "0");
            AddDefault(ConfigurationSetting.EquilibrateMeasureTime, "43200");
            AddDefault(ConfigurationSetting.BufferCapacity, "120");
            AddDefault(ConfigurationSetting.InitialEquilibrateWaitTime, "0");
            AddDefault(ConfigurationSetting.InitialEquilibrateMeasureTime, "0");
            AddDefault(ConfigurationSetting.MixTimeMax, "43200");
            AddDefault(ConfigurationSetting.CycleWaitTime, "180");
            AddDefault(ConfigurationSetting.CycleMixTime, "60");
            AddDefault(ConfigurationSetting.CycleMeasureTime, "43200");
            AddDefault(ConfigurationSetting.HideLEAP, "False");
            AddDefault(ConfigurationSetting.WaitTimeMax, "120");
            AddDefault(ConfigurationSetting.PortVolume, "200");
            AddDefault(ConfigurationSetting.PortMinVolume, "150");
            AddDefault(ConfigurationSetting.PortMaxVolume, "275");
            AddDefault(ConfigurationSetting.WellVolume, "25");
            AddDefault(ConfigurationSetting.WellMinVolume, "20");
            AddDefault(ConfigurationSetting.WellMaxVolume, "35");
            AddDefault(ConfigurationSetting.AssayDurationLimitInHours, "24");
            AddDefault(ConfigurationSetting.ZStallCurrent, "75");
            AddDefault(ConfigurationSetting.ZOperationCurrent, "250");
            AddDefault(ConfigurationSetting.LogTemperature, "true");
            AddDefault(ConfigurationSetting.NewZOperationCurrent, "250");
            AddDefault(ConfigurationSetting.NewZStallCurrent, "75");
            AddDefault(ConfigurationSetting.XHome, "2");
            AddDefault(ConfigurationSetting.XHomeOffset, "10");
            AddDefault(ConfigurationSetting.XLoadOffset, "10");
            AddDefault(ConfigurationSetting.XLoad, "50000");
            AddDefault(ConfigurationSetting.XMeasure, "1000");
            AddDefault(ConfigurationSetting.XMeasureOffset, "15000");
            AddDefault(ConfigurationSetting.XBarcode, "35000");
            AddDefault(ConfigurationSetting.XBarcodeOffset, "0");
            AddDefault(ConfigurationSetting.XMaximum, "0");
            AddDefault(ConfigurationSetting.ZHome, "30000");
            AddDefault(ConfigurationSetting.ZHomeOffset, "60000");
            AddDefault(ConfigurationSetting.ZLoad, "45000");
            AddDefault(ConfigurationSetting.ZLoadOffset, "600");
            AddDefault(ConfigurationSetting.ZMeasure, "1");
            AddDefault(ConfigurationSetting.ZMeasureOffset, "60");
            AddDefault(ConfigurationSetting.ZBarcode, "120");
            AddDefault(ConfigurationSetting.ZBarcodeOffset, "1800");
            AddDefault(ConfigurationSetting.ZMain, "0");
            AddDefault(ConfigurationSetting.ZBottomMixOffset, "11900");
            AddDefault(ConfigurationSetting.ZWaitOffset, "200");
            AddDefault(ConfigurationSetting.ZStrip, "6000");
            AddDefault(ConfigurationSetting.ZStripOffset, "0");
            AddDefault(ConfigurationSetting.ZInject, "86000");
            AddDefault(ConfigurationSetting.ZInjectOffset, "86000");
            AddDefault(ConfigurationSetting.XInjectOffset, "86000");
            AddDefault(ConfigurationSetting.YInject, "77000");
            AddDefault(ConfigurationSetting.YInjectOffset, "79000");
            AddDefault(ConfigurationSetting.XTravelMaximum, "87000");
            AddDefault(ConfigurationSetting.ZMaximum, "86000");
            AddDefault(ConfigurationSetting.AgitatorDwell, "0");
            AddDefault(ConfigurationSetting.AgitatorSpeed, "100301");
            AddDefault(ConfigurationSetting.DefaultBackgroundOcr, "0");
            AddDefault(ConfigurationSetting.DefaultBackgroundHumidity, "0");
            AddDefault(ConfigurationSetting.DefaultBackgroundProtein, "0");
            AddDefault(ConfigurationSetting.DefaultBackgroundPh, "0");
            AddDefault(ConfigurationSetting.DefaultBackgroundTemperature, "0");
            AddDefault(ConfigurationSetting.DefaultBackgroundO2, "0");
            AddDefault(ConfigurationSetting.DefaultBackgroundEcar, "0");
            AddDefault(ConfigurationSetting.DefaultBackgroundCo2, "0");
            AddDefault(ConfigurationSetting.DefaultBackgroundPer, "0");
            AddDefault(ConfigurationSetting.DefaultBackgroundCellCount, "0");
            AddDefault(ConfigurationSetting.DefaultZoomLevel, "0");
            AddDefault(ConfigurationSetting.DefaultPlateZoomLevel, "0");
            AddDefault(ConfigurationSetting.InjectionPreOpenTimeInMilliseconds, "500");
            // This 225 is the same value that FixDefaults enforces for
            // InjectionOpenTimeInMilliseconds96.
            AddDefault(ConfigurationSetting.InjectionOpenTimeInMilliseconds, "225");
            AddDefault(ConfigurationSetting.InjectionTimeoutInMilliseconds, "2500");
            AddDefault(ConfigurationSetting.InjectionTargetPressureInPsi, "6");
            AddDefault(ConfigurationSetting.InjectionPreRefreshPaddleMinTemperatureInCelsius, "225");
            AddDefault(ConfigurationSetting.StartAgitatorAfterInjections, "10000");
            AddDefault(ConfigurationSetting.RefreshMotorCurrents, "true");
            AddDefault(ConfigurationSetting.HideTaberCalc, "false");
            // The new assay's protocol defaults, read by InstrumentBase and FixDefaults (seconds): the
            // QC assay's standard protocol of 3 cycles of 3 min mix, no wait and 3 min measure.
            AddDefault(ConfigurationSetting.CycleCount, "3");
            // MixTime and MeasureTime default to 180, which is above the floor of 120 in
            // FixDefaults, so those checks leave the defaults unchanged.
            AddDefault(ConfigurationSetting.MixTime, "180");
            AddDefault(ConfigurationSetting.WaitTime, "0");
            AddDefault(ConfigurationSetting.MeasureTime, "180");
            // The longest measurement the design lets run: 20 min, as the XFe96 PH and XFp models have it.
            AddDefault(ConfigurationSetting.MaxMeasureTime, "1200");
            // The calibration settings InstrumentBase.CalibrationConfiguration reads: the dark target
            // and the offset search range of the 12-bit offset DACs, the LED targets and limits.
            AddDefault(ConfigurationSetting.DarkTarget, "1000");
            AddDefault(ConfigurationSetting.AutozeroMin, "0");
            AddDefault(ConfigurationSetting.AutozeroMax, "4095");
            // The default offset of 2000 lies inside the AutozeroMin to AutozeroMax range of 0 to
            // 4095.
            AddDefault(ConfigurationSetting.AutozeroDefault, "2000");
            AddDefault(ConfigurationSetting.O2Target, "20000");
            AddDefault(ConfigurationSetting.PHTarget, "20000");
            AddDefault(ConfigurationSetting.MaximumLED, "4000");
            AddDefault(ConfigurationSetting.ValidityPercentage, "10");
            AddDefault(ConfigurationSetting.FinalValidityPercentage, "20");
            AddDefault(ConfigurationSetting.NumCalibrationPoints, "2");
        }
        /// <summary>
        /// Fixes incorrect or obselete defaults
        /// </summary>
        public override bool FixDefaults(IConfigurationService configurationService)
        {
            // Any stored default other than exactly "225" is replaced. A matching value is left as
            // it is.
            if (configurationService.GetDefault("InjectionOpenTimeInMilliseconds96") != "225")
                configurationService.Set("InjectionOpenTimeInMilliseconds96", "225", "");

            // The value returned here is not used. MinMeasureTime96 is set to "60" on every call,
            // whatever it was before.
            configurationService.GetDefault("MinMeasureTime96");
            configurationService.Set("MinMeasureTime96", "60", "");

            // int.Parse throws if the stored default is not an integer. As an example, a stored
            // "60" is below 120 and becomes "120", while "180" is kept. MixTime96 on the next line
            // follows the same rule.
            if (int.Parse(configurationService.GetDefault("MeasureTime96")) < 120)
                configurationService.Set("MeasureTime96", "120", "");
            if (int.Parse(configurationService.GetDefault("MixTime96")) < 120)
                configurationService.Set("MixTime96", "120", "");

            // The method reports true whether or not it changed anything.
            return true;
        }
    }


}
