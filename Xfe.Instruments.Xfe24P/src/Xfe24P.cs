/*
 * Describes a 24-well instrument to the host through IInstrumentType: fixed identity strings, a 4
 * by 6 plate, a static analyte configuration and factories for new, test and QC assays and the
 * blank template. The assay factories read the SeriesOrParallelAssay24P and AtmosphericPressure
 * settings from ConfigurationService at call time and hand construction to AssayHelper. Timing,
 * volume, motor position and calibration values are not computed here; the explicit interface
 * block forwards them to InstrumentBase members. The run and validation hooks report success
 * without inspecting the assay, while VerifyAssay applies this instrument's protocol limits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.FileCache;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument.Controller;
using XfeInstrumentBase;

namespace Xfe.Instruments.Xfe24P
{
    /// <summary>
    /// Exported through MEF as an IInstrumentType so the host can discover this instrument type.
    /// </summary>
    [Export(typeof(IInstrumentType))]
    public class Xfe24P : InstrumentBase, IInstrumentType
    {
        /// <summary>
        /// Routes the base class's suffix to the 24P constant, the same text the options view model
        /// and the configuration part return.
        /// </summary>
        public override string DeviceSuffix { get { return Suffix; } }

        /// <summary>
        /// Reports InstrumentTypeID.XfeNanoPro as the device type; GetTemplate copies this value
        /// into the template's Device field.
        /// </summary>
        public InstrumentTypeID Device { get { return InstrumentTypeID.XfeNanoPro; } }
        /// <summary>
        /// Returns the one static configuration, so every instance and caller share a single
        /// object.
        /// </summary>
        public IXfeAnalyteConfiguration Analytes { get { return AnalyteConfiguration; } }

        #region Private Data
        internal const string InstrumentName = "Seahorse XF Flex";
        internal const string InstrumentDescription = "Seahorse XF Flex Extracellular Flux Analyzer";
        internal const string InstrumentTooltip = "Seahorse XF Flex Analyzer simultaneously measures oxygen consumption\nrate (OCR), and extracellular acidification rate (ECAR)";
        internal const string InstrumentIcon = "XF24FLEX_ICON";

        internal const string Suffix = "24P";
        #endregion

        #region XFE Instrument Methods
        public string Name { get { return InstrumentName; } }
        public string Description { get { return InstrumentDescription; } }
        public string Tooltip { get { return InstrumentTooltip; } }
        public string DeviceIcon { get { return InstrumentIcon; } }

        public int NumEOBoards { get { return 1; } }
        public int RowCount { get { return 4; } }
        public int ColumnCount { get { return 6; } }
        /// <summary>
        /// 4 rows times 6 columns gives 24 wells, which is why the background well lists below stop
        /// at index 23.
        /// </summary>
        public int NumberOfWells { get { return RowCount * ColumnCount; } }
        /// <summary>
        /// Same GUID the options view model assigns to its Id, so both report one identity.
        /// </summary>
        public Guid Id { get { return AppAndInstrumentLocator.Xfe24PGuid; } }

        public IXfeAssay CreateAssay()
        {
            // The stored SeriesOrParallelAssay24P flag is inverted before AssayHelper receives it;
            // the setting is read on each call, so a changed setting affects the next assay
            // created.
            var a = AssayHelper.CreateNewAssay(this, !ConfigurationService.Get<bool>(ConfigurationSetting.SeriesOrParallelAssay24P));
            a.Instrument = Id;
            a.Name = "New Seahorse XF Flex Assay";
            // New assays start with Ksv temperature correction turned off in the O2 data
            // modifiers.
            a.AssayDataSet.O2DataModifiers.DoKsvTempCorrection = false;
            // Seeds the protocol with one Baseline measurement step built from the instrument's
            // default cycle count and mix, wait and measure times.
            AssayHelper.AddMeasurementInstruction(a,
                "Baseline",
                DefaultCycleCount,
                DefaultMixTime,
                DefaultWaitTime,
                DefaultMeasureTime,
                false,
                true);
            // Wells 0 and 23 become background wells; with 24 wells counted from 0 these are the
            // first and the last.
            AssayHelper.SetBackgroundWells(a, new List<int> { 0, 23 });
            // The configured pressure is copied onto the assay when it is created.
            a.AtmosphericPressure = ConfigurationService.Get<double>(ConfigurationSetting.AtmosphericPressure);
            return a;
        }

        public IXfeAssay GetTestAssay(string operatorName, string notes)
        {
            // Test assays get the same inverted series-or-parallel flag but no explicit background
            // wells here, unlike new and QC assays.
            return AssayHelper.CreateDefaultTestAssay(this, operatorName, notes, !ConfigurationService.Get<bool>(ConfigurationSetting.SeriesOrParallelAssay24P));
        }

        public IXfeAssay GetQCAssay(string operatorName, string notes)
        {
            // QC assays get the inverted flag and then have background wells 0 and 23 set, as new
            // assays do.
            var assay = AssayHelper.CreateQCAssay(this, operatorName, notes, !ConfigurationService.Get<bool>(ConfigurationSetting.SeriesOrParallelAssay24P));
            AssayHelper.SetBackgroundWells(assay, new List<int> { 0, 23 });
            return assay;
        }

        /// <summary>
        /// Built once when the type is first used and shared by every instance; the analyte names
        /// list pH before O2.
        /// </summary>
        private static readonly IXfeAnalyteConfiguration AnalyteConfiguration = new XfeAnalyteConfiguration("24-2",
            2,
            4,
            new List<string> { "pH", "O2" },
            new List<int> { 1, 3 }
        );

        public IXfeAssayFileInfo GetTemplate()
        {
            // Describes a locked blank template for this instrument, taking Instrument from Id,
            // Device from Device and TemplateId from ProductTemplateID.Blank; LastChange is the
            // last write time of the executing assembly's file, so the template date moves
            // whenever that file is replaced.
            return new XfeAssayFileInfo
            {
                IsTemplate = true,
                Name = "Blank",
                IsLocked = true,
                Instrument = Id,
                Device = Device,
                Description = "Blank design template for a Seahorse XF Flex",
                LastChange = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location),
                Icon = DeviceIcon,
                TemplateId = (int)ProductTemplateID.Blank,
                Author = "Agilent Technologies",
            };
        }

        /// <summary>
        /// Accepts any protocol command without acting on it: always returns true and never asks
        /// for recalculation.
        /// </summary>
        public bool RunProtocolCommand(IXfeAssay assay, IInstrumentCommandBase cmd, out bool recalculate)
        {
            recalculate = false;
            return true;
        }

        /// <summary>
        /// Reports success for every run, with an empty error message.
        /// </summary>
        public bool CompleteAssayRun(IXfeAssay assay, out string errorMessage)
        {
            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Always passes the data, leaving errorMessage empty.
        /// </summary>
        public bool ValidateData(IXfeAssay assay, out string errorMessage)
        {
            errorMessage = "";
            return true;
        }

        /// <summary>
        /// Checks the protocol against this instrument's minimum, recommended minimum and maximum
        /// measure and mix times, appending messages to the caller's errors and warnings lists.
        /// </summary>
        public void VerifyAssay(IXfeAssay assay, List<string> errors, List<string> warnings)
        {
            InstrumentBase.VerifyProtocol(assay, MinMeasureTime, MinMixTime, RecommendedMinMeasureTime, RecommendedMinMixTime, MaxMeasureTime, errors, warnings);
        }

        /// <summary>
        /// Returns true with both lists set to null rather than empty, so callers must null-check
        /// before reading them.
        /// </summary>
        public bool ValidateAssay(IXfeAssay assay, out List<string> errors, out List<string> warnings)
        {
            errors = null;
            warnings = null;
            return true;
        }
        #endregion

        /// <summary>
        /// Each explicit member below returns the InstrumentBase value of the same name; these
        /// implementations are used whenever the object is reached through an IInstrumentType
        /// reference.
        /// </summary>
        int IInstrumentType.AssayDurationLimitInHours { get { return AssayDurationLimitInHours; } }     
        TimeSpan IInstrumentType.DefaultWaitTime { get { return DefaultWaitTime; } }
        TimeSpan IInstrumentType.MinWaitTime { get { return MinWaitTime; } }
        TimeSpan IInstrumentType.MaxWaitTime { get { return MaxWaitTime; } }
        TimeSpan IInstrumentType.RecommendedMinMixTime { get { return RecommendedMinMixTime; } }
        TimeSpan IInstrumentType.RecommendedMinMeasureTime { get { return RecommendedMinMeasureTime; } }
        TimeSpan IInstrumentType.DefaultMixTime { get { return DefaultMixTime; } }
        TimeSpan IInstrumentType.MinMixTime { get { return MinMixTime; } }
        TimeSpan IInstrumentType.MaxMixTime { get { return MaxMixTime; } }
        TimeSpan IInstrumentType.DefaultMeasureTime { get { return DefaultMeasureTime; } }
        TimeSpan IInstrumentType.MinMeasureTime { get { return MinMeasureTime; } }
        TimeSpan IInstrumentType.MaxMeasureTime { get { return MaxMeasureTime; } }
        bool IInstrumentType.MaxMeasureTimeIgnoredOnController { get { return MaxMeasureTimeIgnoredOnController; } }
        int IInstrumentType.DefaultCycleCount { get { return DefaultCycleCount; } }
        int IInstrumentType.MinCycleCount { get { return MinCycleCount; } }
        int IInstrumentType.MaxCycleCount { get { return MaxCycleCount; } }
        bool IInstrumentType.DefaultMeasureAfterInjection { get { return DefaultMeasureAfterInjection; } }
        bool IInstrumentType.DefaultEquilibrate { get { return DefaultEquilibrate; } }
        bool IInstrumentType.HideLEAP { get { return HideLEAP; } }
        bool IInstrumentType.HideTaberCalc { get { return HideTaberCalc; } }
        int IInstrumentType.DefaultEquilibrateCycleCount { get { return DefaultEquilibrateCycleCount; } }
        int IInstrumentType.DefaultInitialEquilibrateCycleCount { get { return DefaultInitialEquilibrateCycleCount; } }
        TimeSpan IInstrumentType.DefaultEquilibrateMixTime { get { return DefaultEquilibrateMixTime; } }
        TimeSpan IInstrumentType.DefaultInitialEquilibrateMixTime { get { return DefaultInitialEquilibrateMixTime; } }
        TimeSpan IInstrumentType.DefaultEquilibrateWaitTime { get { return DefaultEquilibrateWaitTime; } }
        TimeSpan IInstrumentType.DefaultInitialEquilibrateWaitTime { get { return DefaultInitialEquilibrateWaitTime; } }
        TimeSpan IInstrumentType.DefaultInitialEquilibrateMeasureTime { get { return DefaultInitialEquilibrateMeasureTime; } }
        double IInstrumentType.DefaultBufferCapacity { get { return DefaultBufferCapacity; } }
        double IInstrumentType.DefaultCalibrationPH { get { return DefaultCalibrationPH; } }
        decimal IInstrumentType.PortVolume { get { return PortVolume; } }
        decimal IInstrumentType.MinPortVolume { get { return MinPortVolume; } }
        decimal IInstrumentType.MaxPortVolume { get { return MaxPortVolume; } }
        decimal IInstrumentType.WellVolume { get { return WellVolume; } }
        decimal IInstrumentType.MinWellVolume { get { return MinWellVolume; } }
        decimal IInstrumentType.MaxWellVolume { get { return MaxWellVolume; } }
        int IInstrumentType.ZStallCurrent { get { return ZStallCurrent; } }
        int IInstrumentType.ZOperationCurrent { get { return ZOperationCurrent; } }
        int IInstrumentType.ZNewOperationCurrent { get { return ZNewOperationCurrent; } }
        int IInstrumentType.ZNewStallCurrent { get { return ZNewStallCurrent; } }
        int IInstrumentType.XHome { get { return XHome; } }
        int IInstrumentType.XLoad { get { return XLoad; } }
        int IInstrumentType.XMeasure { get { return XMeasure; } }
        int IInstrumentType.XBarcode { get { return XBarcode; } }
        int IInstrumentType.XMaximum { get { return XMaximum; } }
        int IInstrumentType.ZHome { get { return ZHome; } }
        int IInstrumentType.ZLoad { get { return ZLoad; } }
        int IInstrumentType.ZMeasure { get { return ZMeasure; } }
        int IInstrumentType.ZBarcode { get { return ZBarcode; } }
        int IInstrumentType.ZMain { get { return ZMain; } }
        int IInstrumentType.ZBottomMix { get { return ZBottomMix; } }
        int IInstrumentType.ZWait { get { return ZWait; } }
        int IInstrumentType.ZStrip { get { return ZStrip; } }
        int IInstrumentType.ZInject { get { return ZInject; } }
        int IInstrumentType.ZMaximum { get { return ZMaximum; } }
        int IInstrumentType.XHomeOffset { get { return XHomeOffset; } }
        int IInstrumentType.XLoadOffset { get { return XLoadOffset; } }
        int IInstrumentType.XMeasureOffset { get { return XMeasureOffset; } }
        int IInstrumentType.XBarcodeOffset { get { return XBarcodeOffset; } }
        int IInstrumentType.ZHomeOffset { get { return ZHomeOffset; } }
        int IInstrumentType.ZLoadOffset { get { return ZLoadOffset; } }
        int IInstrumentType.ZMeasureOffset { get { return ZMeasureOffset; } }
        int IInstrumentType.ZBarcodeOffset { get { return ZBarcodeOffset; } }
        int IInstrumentType.ZBottomMixOffset { get { return ZBottomMixOffset; } }
        int IInstrumentType.ZWaitOffset { get { return ZWaitOffset; } }
        int IInstrumentType.ZStripOffset { get { return ZStripOffset; } }
        int IInstrumentType.ZInjectOffset { get { return ZInjectOffset; } }
        int IInstrumentType.AgitatorDWell { get { return AgitatorDWell; } }
        int IInstrumentType.AgitatorSpeed { get { return AgitatorSpeed; } }
        int IInstrumentType.AgitatorStrokeLength { get { return AgitatorStrokeLength; } }
        double IInstrumentType.InjectionTargetPressure { get { return InjectionTargetPressure; } }
        int IInstrumentType.InjectionOpenTimeInMilliseconds { get { return InjectionOpenTimeInMilliseconds; } }
        int IInstrumentType.InjectionTimeoutInMilliseconds { get { return InjectionTimeoutInMilliseconds; } }
        bool IInstrumentType.RefreshMotorCurrents { get { return RefreshMotorCurrents; } }

        /// <summary>
        /// Forwards to InstrumentBase so callers holding only the interface can persist calibration
        /// values.
        /// </summary>
        void IInstrumentType.SaveCalibrationSettings()
        {
            SaveCalibrationSettings();
        }

        /// <summary>
        /// Calibration configuration and pre-steps are also passed through from InstrumentBase
        /// unchanged.
        /// </summary>
        IXFECalibrationConfiguration IInstrumentType.CalibrationConfiguration { get { return CalibrationConfiguration; } }
        IXFECalibrationPreSteps IInstrumentType.PreCalibrationSteps { get { return PreCalibrationSteps; } }


    }
}
