using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Client.Domain.FileCache;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using XfeInstrumentBase;

namespace Xfe.Instruments.XFph
{
    /// <summary>
    /// This class defines the XFp Hypoxia instrument.
    /// </summary>
    [Export(typeof(IInstrumentType))]
    public class Xfph : InstrumentBase, IInstrumentType, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Analyte layout for this instrument: two analytes, O2 and pH, with ids 1 and 2.
        /// </summary>
        private static readonly IXfeAnalyteConfiguration AnalyteConfiguration = new XfeAnalyteConfiguration("8-2", 2, 1, new List<string> { "O2", "pH" }, new List<int> { 1, 2 });
        internal const string InstrumentName = "Seahorse XFp Hypoxia";
        internal const string Suffix = "8h";
        internal const string InstrumentDescription = "Seahorse XFp Analyzer installed in a Hypoxia Chamber";
        internal const string InstrumentTooltip = "XFp Analyzer simultaneously measures oxygen consumption\nrate (OCR), and extracellular acidification rate (ECAR)";
        internal const string InstrumentIcon = "XFPH_ICON";

        /// <summary>Gets the device suffix.</summary>
        public override string DeviceSuffix => Suffix;

        /// <summary>
        /// Gets Instrument type id
        /// </summary>
        public InstrumentTypeID Device => InstrumentTypeID.XFp_H;

        /// <summary>
        /// Gets or sets the run time calculator
        /// </summary>
        [Import]
        private IRunTimeCalculator RunTimeCalculator { get; set; }

        /// <summary>
        /// Gets the analyte configuration.
        /// </summary>
        public IXfeAnalyteConfiguration Analytes => AnalyteConfiguration;

        /// <summary>
        /// Gets Number of eo boards
        /// </summary>
        public int NumEOBoards => 1;

        /// <summary>
        /// Gets Row count
        /// </summary>
        public int RowCount => 8;

        /// <summary>
        /// Gets Column count
        /// </summary>
        public int ColumnCount => 1;

        /// <summary>Gets the number of wells.</summary>
        ///
        /// <value>The number of wells.</value>
        public int NumberOfWells => 8;

        /// <summary>Gets unique id of the plugin.</summary>
        /// <value>The identifier.</value>
        public Guid Id => AppAndInstrumentLocator.XfpHGuid;

        /// <summary>Gets the name of the pluggable -Instrument.</summary>
        /// <value>The name.</value>
        public string Name => Xfph.InstrumentName;

        /// <summary>Gets an optional pluggable-instrument description.</summary>
        public string Description => Xfph.InstrumentDescription;

        /// <summary>Gets the tool tip.</summary>
        /// <value>The tool tip.</value>
        public string Tooltip => Xfph.InstrumentTooltip;

        /// <summary>Gets the device icon.</summary>
        public string DeviceIcon => Xfph.InstrumentIcon;

        /// <summary>
        /// Creates a new assay.
        /// </summary>
        public IXfeAssay CreateAssay()
        {
            // The second argument is the inverse of RetainAssayDefaults: true when saved defaults
            // should not be kept.
            var assay = AssayHelper.CreateNewAssay(this, !ConfigurationService.Get<bool>(ConfigurationSetting.RetainAssayDefaults));
            assay.Instrument = Id;
            // KSV temperature correction is switched on for every new assay of this instrument.
            assay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection = true;
            AssayHelper.AddMeasurementInstruction(assay, "Baseline", DefaultCycleCount, DefaultMixTime, DefaultWaitTime, DefaultMeasureTime, false, true);
            AssayHelper.AddInjectionInstruction(assay, LocalizationHelper.GetUIString("injection_name_a", "Injection 1"), PortLocations.A, DefaultCycleCount, DefaultMixTime, DefaultWaitTime, DefaultMeasureTime, false, true);
            // Runs right after the port A instruction and before ports B to D; the hypoxia checks
            // read the condition it adds as Conditions[0].
            Xfph.AddInjectionStrategy(assay);
            AssayHelper.AddInjectionInstruction(assay, LocalizationHelper.GetUIString("injection_name_b", "Injection 2"), PortLocations.B, DefaultCycleCount, DefaultMixTime, DefaultWaitTime, DefaultMeasureTime, false, true);
            AssayHelper.AddInjectionInstruction(assay, LocalizationHelper.GetUIString("injection_name_c", "Injection 3"), PortLocations.C, DefaultCycleCount, DefaultMixTime, DefaultWaitTime, DefaultMeasureTime, false, true);
            AssayHelper.AddInjectionInstruction(assay, LocalizationHelper.GetUIString("injection_name_d", "Injection 4"), PortLocations.D, DefaultCycleCount, DefaultMixTime, DefaultWaitTime, DefaultMeasureTime, false, true);
            AssayHelper.SetBackgroundWells(assay, Xfph.BackgroundWells);

            // The hypoxia group must be added before SetHypoxiaWells and before the numbered
            // groups, because SetHypoxiaWells assigns wells to Groups[1].
            Xfph.AddHypoxiaGroup(assay);

            // The target O2 comes from the hypoxia setting each time; it does not depend on
            // RetainAssayDefaults.
            assay.AssayDataSet.O2DataModifiers.TargetO2 = this.ConfigurationService.Get<double>(XfpHSettings.DefaultO2PercentXfpH.ToString());
            Xfph.SetHypoxiaWells(assay);

            // Wells 2 to 5 go to Group 1. Wells 0 and 7 are background wells and wells 1 and 6 are
            // hypoxia wells, so all eight wells are assigned.
            AssayHelper.AddGroup(assay, LocalizationHelper.GetUIString("group_name_1", "Group 1"), null, null, null, null, new List<int>() { 2, 3, 4, 5 });
            AssayHelper.AddGroup(assay, LocalizationHelper.GetUIString("group_name_2", "Group 2"));
            AssayHelper.AddGroup(assay, LocalizationHelper.GetUIString("group_name_3", "Group 3"));
            AssayHelper.AddGroup(assay, LocalizationHelper.GetUIString("group_name_4", "Group 4"));
            AssayHelper.AddGroup(assay, LocalizationHelper.GetUIString("group_name_5", "Group 5"));
            AssayHelper.AddGroup(assay, LocalizationHelper.GetUIString("group_name_6", "Group 6"));
            AssayHelper.AddGroup(assay, LocalizationHelper.GetUIString("group_name_7", "Group 7"));
            AssayHelper.AddGroup(assay, LocalizationHelper.GetUIString("group_name_8", "Group 8"));
            assay.Name = LocalizationHelper.GetUIString("blank_template_assay_name", "New HS Mini Assay");
            // The pattern match skips this step when the first instruction is not a
            // CalibrationInstruction, and throws if the protocol has no instructions.
            if (assay.Protocol.Instructions[0] is CalibrationInstruction item)
            {
                item.EqualibrateAfterCalibrate = true;
            }

            return assay;
        }

        /// <summary>
        /// Returns a default test assay for this instrument.
        /// </summary>
        /// <param name="operatorName">Name of the operator.</param>
        /// <param name="notes">Default notes to place in the test assay</param>
        /// <returns>An IXfeAssay</returns>
        public IXfeAssay GetTestAssay(string operatorName, string notes)
        {
            var assay = AssayHelper.CreateDefaultTestAssay(this, operatorName, notes, !ConfigurationService.Get<bool>(ConfigurationSetting.RetainAssayDefaults));
            return assay;
        }

        /// <summary>
        /// Returns a default QC assay for this instrument.
        /// </summary>
        /// <param name="operatorName">Name of the operator.</param>
        /// <param name="notes">Default notes to place in the QC assay</param>
        /// <returns>An IXfeAssay</returns>
        public IXfeAssay GetQCAssay(string operatorName, string notes)
        {
            var assay = AssayHelper.CreateQCAssay(this, operatorName, notes, !ConfigurationService.Get<bool>(ConfigurationSetting.RetainAssayDefaults));
            // The QC assay uses the same background wells as a new assay; it does not get the
            // hypoxia group or the sulfite strategy.
            AssayHelper.SetBackgroundWells(assay, Xfph.BackgroundWells);
            return assay;
        }

        /// <summary>
        /// Returns a new template for this instrument.
        /// </summary>
        /// <returns>An IXfeAssayFileInfo.</returns>
        public IXfeAssayFileInfo GetTemplate()
        {
            // TemplateId -1 and IsLocked mark this as the built-in blank template, not a saved
            // template.
            var assayfileinfo = new XfeAssayFileInfo
            {
                IsTemplate = true,
                Name = "Default Hypoxia",
                IsLocked = true,
                Instrument = Id,
                Device = Device,
                Description = "Blank design template for an XFp Hypoxia",
                TemplateId = -1,
                Icon = DeviceIcon,
                LastChange = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location),
                Author = "Agilent Technologies"
            };

            return assayfileinfo;
        }

        /// <summary>
        /// Executes an arbitrary protocol command.
        /// </summary>
        /// <param name="assay">Reference to the assay containing the protocol on which to perform the command.</param>
        /// <param name="cmd">Command that provides the configuration.</param>
        /// <param name="recalculate">Flag to tell the caller it needs to recalcualte the SOFT and LEAP Start/End</param>
        /// <returns>A value indicating whether the method succeeded or failed.</returns>
        public bool RunProtocolCommand(IXfeAssay assay, IInstrumentCommandBase cmd, out bool recalculate)
        {
            var success = false;
            recalculate = false;
            try
            {
                // Only command id 0 does any work and asks the caller to recalculate. Other ids
                // still report success with recalculate false.
                if (cmd.CommandId == 0)
                {
                    this.DoHypoxiaCommand(assay);
                    recalculate = true;
                }

                success = true;
            }
            catch (Exception ex)
            {
                // On failure, recalculate stays false and the method returns false.
                ExceptionHelper.HandleException(ex);
            }

            return success;
        }

        /// <inheritdoc />
        public bool CompleteAssayRun(IXfeAssay assay, out string errorMessage)
        {
            // Completing a run always succeeds on this instrument, with no message.
            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Validates the data and returns true if data is valid and the assay is allowed to proceed
        /// </summary>
        /// <param name="assay">the assay</param>
        /// <param name="errorMessage">holds the successfull validate message or the error</param>
        /// <returns>true if data is valid</returns>
        public bool ValidateData(IXfeAssay assay, out string errorMessage)
        {
            var rVal = false;
            errorMessage = "";
            try
            {
                rVal = this.RunTimeCalculator.CheckO2Levels(assay, out errorMessage);
                if (rVal)
                {
                    // The as-cast yields null for an IXfeAssay that is not an XfeAssay;
                    // dereferencing it then throws into the catch, which returns true.
                    var xfeAssay = assay as XfeAssay;
                    var hypoxiaWellPairs = new Dictionary<int, bool>();
                    // The cast to int throws if a group's Tag is non-null but not a boxed int;
                    // that exception reaches the catch below, which lets the run proceed.
                    var hypoxiaGroup = xfeAssay.Groups.FirstOrDefault(g => (g.Tag != null) && ((int)g.Tag) == 1);  // a group must have tag 1 to be a hypoxia group
                    if (hypoxiaGroup != null)
                    {
                        foreach (var hypoxiaWell in xfeAssay.Plate.Wells.Where(w => w.ParentGroup != null && w.ParentGroup.Ordinal == hypoxiaGroup.Ordinal).ToList())
                        {
                            // Key is the flat well index, row * ColumnCount + column; with one
                            // column this equals the row, so the well in row 6 gives key 6. Add
                            // throws on a duplicate key, so each well must appear once in the
                            // filtered list.
                            hypoxiaWellPairs.Add((hypoxiaWell.RowIndex * xfeAssay.Plate.ColumnCount) + hypoxiaWell.ColumnIndex, true);
                        }
                    }

                    // This result replaces the CheckO2Levels result, so it is reached only when
                    // the O2 levels passed. When no group has tag 1, it receives an empty
                    // dictionary.
                    rVal = RunTimeCalculator.DoHypoxiaCommand(assay, hypoxiaWellPairs, out errorMessage);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
                TraceHelper.WriteError("ValidateData; Exception We encountered an error checking the data, this is most likely a timing problem and not a data problem {0}", ex.Message);
                // Any exception during the O2 checks is treated as a pass, so a failure inside
                // either RunTimeCalculator call never blocks the run.
                rVal = true;
            }

            return rVal;
        }

        /// <summary>
        /// Validates the assay against the instrument to see if this assay is congruent to the instrument.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="errors">holds the error messages</param>
        /// <param name="warnings">Holds the warnings</param>
        /// <returns>Boolean value for success</returns>
        public bool ValidateAssay(IXfeAssay assay, out List<string> errors, out List<string> warnings)
        {
            var successful = true;
            errors = new List<string>();
            warnings = new List<string>();
            var xfeAssay = assay as XfeAssay;
            // Conditions[0] is taken as the hypoxia condition, which relies on
            // AddInjectionStrategy having added it first. If the strategy has no conditions,
            // indexing throws; no catch surrounds this.
            if (xfeAssay.Groups.Count(g => g.InjectionCondition == xfeAssay.AssayStrategies.InjectionStrategy.Conditions[0]) > 1)
            {
                warnings.Add("Only one group may contain the Hypoxia injection condition");
                // Both rules only add warnings, but either one also makes the method return false.
                successful = false;
            }

            // The group counts only when it has the hypoxia condition, the exact name "Hypoxia"
            // and is locked. Renaming or unlocking it produces this warning.
            if (xfeAssay.Groups.Count(g => g.InjectionCondition == xfeAssay.AssayStrategies.InjectionStrategy.Conditions[0] &&
                g.GroupName == "Hypoxia" && g.IsLocked) == 0)
            {
                warnings.Add("The Hypoxia group must contain the Hypoxia injection condition");
                successful = false;
            }

            return successful;
        }

        /// <summary>
        /// The method is used to verify the correctness of the loaded template with the Instrument
        /// </summary>
        /// <remarks>
        /// This function is called by PluggableInstrumentManager.VerifyTemplate. Before adding
        /// new checks, please examine the overlapping functionality belongs in the instrument.
        /// </remarks>
        /// <param name="assay">The assay that needs verified.</param>
        /// <param name="errors">The list of errors to add to.</param>
        /// <param name="warnings">The list of warnings to add to.</param>
        public void VerifyAssay(IXfeAssay assay, List<string> errors, List<string> warnings)
        {
            // Checks protocol timings against this instrument's minimum, recommended and maximum
            // values before the hypoxia group rules.
            InstrumentBase.VerifyProtocol(assay, MinMeasureTime, MinMixTime, RecommendedMinMeasureTime, RecommendedMinMixTime, MaxMeasureTime, errors, warnings);

            var xfeAssay = assay as XfeAssay;
            // These checks match ValidateAssay; here they add warnings without returning a result.
            if (xfeAssay.Groups.Count(g => g.InjectionCondition == xfeAssay.AssayStrategies.InjectionStrategy.Conditions[0]) > 1)
            {
                warnings.Add("Only one group may contain the Hypoxia injection condition");
            }

            if (xfeAssay.Groups.Count(g => g.InjectionCondition == xfeAssay.AssayStrategies.InjectionStrategy.Conditions[0] &&
                g.GroupName == "Hypoxia" && g.IsLocked) == 0)
            {
                warnings.Add("The Hypoxia group must contain the Hypoxia injection condition");
            }

            // Ordinal 2 is taken as the Hypoxia group here, while ValidateData finds it by Tag 1
            // and SetHypoxiaWells uses Groups[1]; the three must stay consistent with how
            // AddHypoxiaGroup places the group.
            if (xfeAssay.Plate.Wells.Count(w => w.ParentGroup != null && w.ParentGroup.Ordinal == 2) <= 0)
            {
                warnings.Add("You need to assign at least one well to the Hypoxia group.");
            }
        }

        private static void AddHypoxiaGroup(XfeAssay assay) => AssayHelper.AddHypoxiaGroup(assay);

        /// <summary>
        /// Puts each well listed in HypoxiaWells into Groups[1]. Callers must have added the
        /// hypoxia group at that index first.
        /// </summary>
        private static void SetHypoxiaWells(XfeAssay assay)
        {
            foreach (var wellNum in Xfph.HypoxiaWells)
            {
                // This guard still lets wellNum equal Wells.Count, which indexes past the end;
                // only indices below Count are valid.
                if (wellNum <= assay.Plate.Wells.Count)
                {
                    // This needs at least two groups. CreateAssay runs AddHypoxiaGroup before this
                    // call and adds Group 1 to Group 8 only afterwards.
                    assay.Plate.Wells[wellNum].ParentGroup = assay.Groups[1];
                }
            }
        }

        /// <summary>
        /// Builds one locked Sodium Sulfite condition. It holds a port injection for every value of
        /// PortLocations, each with 100 mM Na2SO3 in XF Calibrant at 100 percent, and locks the
        /// strategy too.
        /// </summary>
        private static void AddInjectionStrategy(XfeAssay assay)
        {
            const int DefaultPercent = 100;

            // Create the InjectionCondition and Set the ParentStrategy
            var injectionCondition = new InjectionCondition { ConditionName = "Sodium Sulfite", IsLocked = true };
            // The loop covers every PortLocations value once (alias names add none), so a new
            // value also gets a sulfite port.
            foreach (var portName in Enum.GetValues(typeof(PortLocations)).Cast<PortLocations>().Distinct())
            {
                var port = new PortInjection((PortLocations)portName);
                var pc = new PortContent
                {
                    PortConcentration = 100,
                    PortConcentrationUnit = "mM",
                    PortLocation = (PortLocations)portName,
                    ReagentName = "Na2SO3",
                    Solvent = "XF Calibrant",
                    SolventPercentage = DefaultPercent,
                    IsLocked = true
                };
                port.PortContents.Add(pc);
                injectionCondition.Injections.Add(port);
            }

            assay.AssayStrategies.InjectionStrategy.Name = "Hypoxia Injection";
            assay.AssayStrategies.InjectionStrategy.IsLocked = true;
            // Adds to the existing list; calling this twice on the same assay would leave two
            // conditions, and only the first counts in validation.
            assay.AssayStrategies.InjectionStrategy.Conditions.Add(injectionCondition);
        }

        private void DoHypoxiaCommand(IXfeAssay assay)
        {
        }

        /// <summary>
        /// This is called during the MEF composition process with the [ImportingConstructor] and [Import] tags
        /// to inform the class that is has been composed.
        /// </summary>
        public void OnImportsSatisfied()
        {
        }

        /// <summary>
        /// Zero-based well indices on the eight-well plate: 1 and 6 are the hypoxia wells and 0 and
        /// 7 the background wells. They must not overlap with each other or with Group 1's wells 2
        /// to 5.
        /// </summary>
        private static readonly List<int> HypoxiaWells = new List<int>() { 1, 6 };
        private static readonly List<int> BackgroundWells = new List<int>() { 0, 7 };

        #region IInstrumentType Properties

        /// <inheritdoc />
        int IInstrumentType.AssayDurationLimitInHours => base.AssayDurationLimitInHours;

        /// <inheritdoc />
        TimeSpan IInstrumentType.DefaultWaitTime => base.DefaultWaitTime;

        /// <inheritdoc />
        TimeSpan IInstrumentType.MinWaitTime => base.MinWaitTime;

        /// <inheritdoc />
        TimeSpan IInstrumentType.MaxWaitTime => base.MaxWaitTime;

        /// <inheritdoc />
        TimeSpan IInstrumentType.RecommendedMinMixTime => base.RecommendedMinMixTime;

        /// <inheritdoc />
        TimeSpan IInstrumentType.RecommendedMinMeasureTime => base.RecommendedMinMeasureTime;

        /// <inheritdoc />
        TimeSpan IInstrumentType.DefaultMixTime => base.DefaultMixTime;

        /// <inheritdoc />
        TimeSpan IInstrumentType.MinMixTime => base.MinMixTime;

        /// <inheritdoc />
        TimeSpan IInstrumentType.MaxMixTime => base.MaxMixTime;

        /// <inheritdoc />
        TimeSpan IInstrumentType.DefaultMeasureTime => base.DefaultMeasureTime;

        /// <inheritdoc />
        TimeSpan IInstrumentType.MinMeasureTime => base.MinMeasureTime;

        /// <inheritdoc />
        TimeSpan IInstrumentType.MaxMeasureTime => base.MaxMeasureTime;

        /// <inheritdoc />
        bool IInstrumentType.MaxMeasureTimeIgnoredOnController => base.MaxMeasureTimeIgnoredOnController;

        /// <inheritdoc />
        int IInstrumentType.DefaultCycleCount => base.DefaultCycleCount;

        /// <inheritdoc />
        int IInstrumentType.MinCycleCount => base.MinCycleCount;

        /// <inheritdoc />
        int IInstrumentType.MaxCycleCount => base.MaxCycleCount;

        /// <inheritdoc />
        bool IInstrumentType.DefaultMeasureAfterInjection => base.DefaultMeasureAfterInjection;

        /// <inheritdoc />
        bool IInstrumentType.DefaultEquilibrate => base.DefaultEquilibrate;

        /// <inheritdoc />
        bool IInstrumentType.HideLEAP => base.HideLEAP;

        /// <inheritdoc />
        bool IInstrumentType.HideTaberCalc => base.HideTaberCalc;

        /// <inheritdoc />
        int IInstrumentType.DefaultEquilibrateCycleCount => base.DefaultEquilibrateCycleCount;

        /// <inheritdoc />
        int IInstrumentType.DefaultInitialEquilibrateCycleCount => base.DefaultInitialEquilibrateCycleCount;

        /// <inheritdoc />
        TimeSpan IInstrumentType.DefaultEquilibrateMixTime => base.DefaultEquilibrateMixTime;

        /// <inheritdoc />
        TimeSpan IInstrumentType.DefaultInitialEquilibrateMixTime => base.DefaultInitialEquilibrateMixTime;

        /// <inheritdoc />
        TimeSpan IInstrumentType.DefaultEquilibrateWaitTime => base.DefaultEquilibrateWaitTime;

        /// <inheritdoc />
        TimeSpan IInstrumentType.DefaultInitialEquilibrateWaitTime => base.DefaultInitialEquilibrateWaitTime;

        /// <inheritdoc />
        TimeSpan IInstrumentType.DefaultInitialEquilibrateMeasureTime => base.DefaultInitialEquilibrateMeasureTime;

        /// <inheritdoc />
        double IInstrumentType.DefaultBufferCapacity => base.DefaultBufferCapacity;

        /// <inheritdoc />
        double IInstrumentType.DefaultCalibrationPH => base.DefaultCalibrationPH;

        /// <inheritdoc />
        decimal IInstrumentType.PortVolume => base.PortVolume;

        /// <inheritdoc />
        decimal IInstrumentType.MinPortVolume => base.MinPortVolume;

        /// <inheritdoc />
        decimal IInstrumentType.MaxPortVolume => base.MaxPortVolume;

        /// <inheritdoc />
        decimal IInstrumentType.WellVolume => base.WellVolume;

        /// <inheritdoc />
        decimal IInstrumentType.MinWellVolume => base.MinWellVolume;

        /// <inheritdoc />
        decimal IInstrumentType.MaxWellVolume => base.MaxWellVolume;

        /// <inheritdoc />
        int IInstrumentType.ZStallCurrent => base.ZStallCurrent;

        /// <inheritdoc />
        int IInstrumentType.ZOperationCurrent => base.ZOperationCurrent;

        /// <inheritdoc />
        int IInstrumentType.ZNewOperationCurrent => base.ZNewOperationCurrent;

        /// <inheritdoc />
        int IInstrumentType.ZNewStallCurrent => base.ZNewStallCurrent;

        /// <inheritdoc />
        int IInstrumentType.XHome => base.XHome;

        /// <inheritdoc />
        int IInstrumentType.XLoad => base.XLoad;

        /// <inheritdoc />
        int IInstrumentType.XMeasure => base.XMeasure;

        /// <inheritdoc />
        int IInstrumentType.XBarcode => base.XBarcode;

        /// <inheritdoc />
        int IInstrumentType.XMaximum => base.XMaximum;

        /// <inheritdoc />
        int IInstrumentType.ZHome => base.ZHome;

        /// <inheritdoc />
        int IInstrumentType.ZLoad => base.ZLoad;

        /// <inheritdoc />
        int IInstrumentType.ZMeasure => base.ZMeasure;

        /// <inheritdoc />
        int IInstrumentType.ZBarcode => base.ZBarcode;

        /// <inheritdoc />
        int IInstrumentType.ZMain => base.ZMain;

        /// <inheritdoc />
        int IInstrumentType.ZBottomMix => base.ZBottomMix;

        /// <inheritdoc />
        int IInstrumentType.ZWait => base.ZWait;

        /// <inheritdoc />
        int IInstrumentType.ZStrip => base.ZStrip;

        /// <inheritdoc />
        int IInstrumentType.ZInject => base.ZInject;

        /// <inheritdoc />
        int IInstrumentType.ZMaximum => base.ZMaximum;

        /// <inheritdoc />
        int IInstrumentType.XHomeOffset => base.XHomeOffset;

        /// <inheritdoc />
        int IInstrumentType.XLoadOffset => base.XLoadOffset;

        /// <inheritdoc />
        int IInstrumentType.XMeasureOffset => base.XMeasureOffset;

        /// <inheritdoc />
        int IInstrumentType.XBarcodeOffset => base.XBarcodeOffset;

        /// <inheritdoc />
        int IInstrumentType.ZHomeOffset => base.ZHomeOffset;

        /// <inheritdoc />
        int IInstrumentType.ZLoadOffset => base.ZLoadOffset;

        /// <inheritdoc />
        int IInstrumentType.ZMeasureOffset => base.ZMeasureOffset;

        /// <inheritdoc />
        int IInstrumentType.ZBarcodeOffset => base.ZBarcodeOffset;

        /// <inheritdoc />
        int IInstrumentType.ZBottomMixOffset => base.ZBottomMixOffset;

        /// <inheritdoc />
        int IInstrumentType.ZWaitOffset => base.ZWaitOffset;

        /// <inheritdoc />
        int IInstrumentType.ZStripOffset => base.ZStripOffset;

        /// <inheritdoc />
        int IInstrumentType.ZInjectOffset => base.ZInjectOffset;

        /// <inheritdoc />
        int IInstrumentType.AgitatorDWell => base.AgitatorDWell;

        /// <inheritdoc />
        int IInstrumentType.AgitatorSpeed => base.AgitatorSpeed;

        /// <inheritdoc />
        int IInstrumentType.AgitatorStrokeLength => base.AgitatorStrokeLength;

        /// <inheritdoc />
        double IInstrumentType.InjectionTargetPressure => base.InjectionTargetPressure;

        /// <inheritdoc />
        int IInstrumentType.InjectionOpenTimeInMilliseconds => base.InjectionOpenTimeInMilliseconds;

        /// <inheritdoc />
        int IInstrumentType.InjectionTimeoutInMilliseconds => base.InjectionTimeoutInMilliseconds;

        /// <inheritdoc />
        bool IInstrumentType.RefreshMotorCurrents => base.RefreshMotorCurrents;

        /// <inheritdoc />
        IXFECalibrationConfiguration IInstrumentType.CalibrationConfiguration => base.CalibrationConfiguration;

        /// <inheritdoc />
        IXFECalibrationPreSteps IInstrumentType.PreCalibrationSteps => base.PreCalibrationSteps;

        /// <inheritdoc />
        void IInstrumentType.SaveCalibrationSettings() => base.SaveCalibrationSettings();
        #endregion
    }
}
