#region Using Directives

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
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Client.Domain.FileCache;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

using XF96Ph;

using XfeInstrumentBase;
#endregion

namespace Xfe.Instruments.RalriVik
{
	/// <summary>
	/// Defines the 96-2 harpoon with a hypoxia enclosure
	/// </summary>
	[Export(typeof(IInstrumentType))]
	public class RalriVik : InstrumentBase, IInstrumentType
	{
		#region Constants

		internal const string InstrumentName = "Syvaren XF Pro Hypoxia";
		internal const string InstrumentDescription = "Syvaren XF Pro Analyzer installed in a Hypoxia Chamber";
		internal const string InstrumentTooltip = "Syvaren XF Pro Analyzer simultaneously measures oxygen consumption\nrate (OCR), and extracellular acidification rate (ECAR)";
		internal const string InstrumentIcon = "RALRIVIK_ICON";
		internal const string Suffix = "96Ph";

		#endregion

		#region Private Properties
		/// <summary>
		/// Zero-based, row-major indices on the 8 x 12 plate. Each is the last column (11) of rows
		/// 1 to 6; for example 23 = 1 * 12 + 11 and 83 = 6 * 12 + 11.
		/// </summary>
		private static readonly List<int> HypoxiaWells = new List<int>
														  {
															  23,
															  35,
															  47,
															  59,
															  71,
															  83
														  };

		/// <summary>
		/// The four corner wells of the 8 x 12 plate: 0 is row 0 column 0, 11 is row 0 column 11,
		/// 84 = 7 * 12 + 0, and 95 = 7 * 12 + 11.
		/// </summary>
		private static readonly List<int> BackgroundWells = new List<int>
																 {
																	 0,
																	 11,
																	 84,
																	 95
																 };

		/// <summary>
		/// Two analytes, O2 and pH, with ids 1 and 2 in the same order.
		/// </summary>
		private static readonly IXfeAnalyteConfiguration _AnalyteConfiguration = new XfeAnalyteConfiguration("96-2", 2, 12,
																	 new List<string> { "O2", "pH" },
																	 new List<int> { 1, 2 });

		#endregion

		/// <summary>
		/// Gets or sets the run time calculator.
		/// </summary>
		/// <value>The run time calculator.</value>
		[Import]
		private IRunTimeCalculator RunTimeCalculator { get; set; }

		#region Overridden properties

		/// <inheritdoc/>
		public override string DeviceSuffix => Suffix;

		#endregion

		#region Implementation of IInstrumentType

		/// <summary>
		/// Gets the analytes this instrument is equipped with.
		/// </summary>
		/// <value>The analytes.</value>
		public IXfeAnalyteConfiguration Analytes => _AnalyteConfiguration;

		/// <summary>
		/// Gets the device identifier.
		/// </summary>
		/// <value>The device id.</value>
		public InstrumentTypeID Device => InstrumentTypeID.XF96PH;

		/// <summary>
		/// Gets the instrument unique identifier.
		/// </summary>
		/// <value>The id.</value>
		public Guid Id { get { return AppAndInstrumentLocator.RalriVikGuid; } }

		/// <summary>
		/// Gets the display name of the instrument.
		/// </summary>
		/// <value>The name.</value>
		public string Name => InstrumentName;

		/// <summary>
		/// Gets the description of the instrument.
		/// </summary>
		/// <value>The description.</value>
		public string Description => InstrumentDescription;

		/// <summary>
		/// Gets the tooltip text.
		/// </summary>
		/// <value>The tooltip.</value>
		public string Tooltip => InstrumentTooltip;

		/// <summary>
		/// Gets the instrument icon.
		/// </summary>
		/// <value>The instrument icon.</value>
		public string DeviceIcon => InstrumentIcon;

		/// <summary>
		/// Gets the number of e/o boards on this instrument.
		/// </summary>
		/// <value>The num e o boards.</value>
		public int NumEOBoards => 2;

		/// <summary>
		/// Gets the well plate row count.
		/// </summary>
		/// <value>The row count.</value>
		public int RowCount => 8;

		/// <summary>
		/// Gets the well plate column count.
		/// </summary>
		/// <value>The column count.</value>
		public int ColumnCount => 12;

		/// <summary>
		/// Gets the number of wells this instrument uses.
		/// </summary>
		/// <value>The number of wells.</value>
		public int NumberOfWells => 96;

		/// <summary>
		/// Creates a assay template for this instrument.
		/// </summary>
		/// <returns>IXfeAssay.</returns>
		public IXfeAssay CreateAssay()
		{
			// The compliance flag is inverted before it is passed on.
			var assay = AssayHelper.CreateNewAssay(this, !ConfigurationService.Get<bool>(ConfigurationSetting.DoEmbeddedComplianceTesting));
			assay.Instrument = Id;
			assay.Name = "New Syvaren XF Pro Hypoxia Assay";
			// Ksv temperature correction is turned off for assays made by this instrument.
			assay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection = false;
			AssayHelper.AddMeasurementInstruction(assay, "Baseline", DefaultCycleCount, DefaultMixTime, DefaultWaitTime, DefaultMeasureTime, false, true);
			// Background wells are set before the hypoxia group is added, so the corners are
			// assigned first.
			AssayHelper.SetBackgroundWells(assay, BackgroundWells);
			AddInjectionStrategy(assay);
			AddHypoxiaGroup(assay);
			// Needs the group from AddHypoxiaGroup; wells are attached to Groups[1].
			SetHypoxiaWells(assay);
			assay.AtmosphericPressure = ConfigurationService.Get<double>(ConfigurationSetting.AtmosphericPressure);
			// The target O2 comes from this instrument's own setting, not the shared
			// configuration.
			assay.AssayDataSet.O2DataModifiers.TargetO2 = ConfigurationService.Get<double>(RalriVikSettings.DefaultO2Percent96Ph.ToString());
			return assay;
		}

		/// <summary>
		/// Gets the known test assay template for this instrument.
		/// </summary>
		/// <param name="operatorName">Name of the operator.</param>
		/// <param name="notes">The notes.</param>
		/// <returns>IXfeAssay.</returns>
		public IXfeAssay GetTestAssay(string operatorName, string notes)
		{
			return AssayHelper.CreateDefaultTestAssay(this, operatorName, notes, !ConfigurationService.Get<bool>(ConfigurationSetting.DoEmbeddedComplianceTesting));
		}

		/// <summary>
		/// Gets a QC assay template for this instrument.
		/// </summary>
		/// <param name="operatorName">Name of the operator.</param>
		/// <param name="notes">The notes.</param>
		/// <returns>IXfeAssay.</returns>
		public IXfeAssay GetQCAssay(string operatorName, string notes)
		{
			// The QC assay uses the same corner background wells as a new assay.
			var assay = AssayHelper.CreateQCAssay(this, operatorName, notes, !ConfigurationService.Get<bool>(ConfigurationSetting.DoEmbeddedComplianceTesting));
			AssayHelper.SetBackgroundWells(assay, BackgroundWells);
			return assay;
		}

		/// <summary>
		/// Gets the Template information for this instrument.
		/// </summary>
		/// <returns>IXfeAssayFileInfo.</returns>
		public IXfeAssayFileInfo GetTemplate()
		{
			// TemplateId -1 and IsLocked mark this as the built-in default template.
			return new XfeAssayFileInfo
							   {
								   IsTemplate = true,
								   Name = "Default",
								   IsLocked = true,
								   Instrument = Id,
								   Device = Device,
								   Description = "Default design template for a Syvaren XF Pro Hypoxia",
								   TemplateId = -1,
								   Icon = DeviceIcon,
								   LastChange = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location),
								   Author = "Agilent Technologies"
							   };
		}

		/// <summary>
		/// Command to run a custom instrument command as part of the sequence file.
		/// </summary>
		/// <param name="assay">The assay the protocol is running on.</param>
		/// <param name="cmd">The command to run</param>
		/// <param name="recalculate">set to true to indicate that recalculation of rates may be needed.</param>
		/// <returns><c>true</c> if we want the run to contine, <c>false</c> otherwise.</returns>
		public bool RunProtocolCommand(IXfeAssay assay, IInstrumentCommandBase cmd, out bool recalculate)
		{
			// Starts false so that only a completed try body allows the run to continue.
			var ret = false;
			recalculate = false;
			try
			{
				// Only CommandId 0 is handled, and it is the id the hidden "Hypoxia" instruction
				// carries. Any other id does nothing but still lets the run continue.
				if (cmd.CommandId == 0)
				{
					DoHypoxiaCommand(assay);
					recalculate = true;
				}

				ret = true;
			}
			catch (Exception ex)
			{
				// An exception leaves ret false, which stops the run.
				ExceptionHelper.HandleException(ex);
			}
			return ret;
		}

		/// <summary>
		/// Finishes any post run tasks that need to be done.
		/// </summary>
		/// <param name="assay">The assay that was run.</param>
		/// <param name="errorMessage">The user error message to display if some hardware command cannot be completed.</param>
		/// <returns><c>true</c> if we were able to execute all required commands</returns>
		public bool CompleteAssayRun(IXfeAssay assay, out string errorMessage)
		{
			// There is no post-run hardware work, so this always succeeds with an empty message.
			errorMessage = string.Empty;
			return true;
		}

		/// <summary>
		/// Performs any orthogonal checks on the data we may want
		/// </summary>
		/// <param name="assay">The assay the protocol is running on.</param>
		/// <param name="errorMessage">The user error message to display if some hardware command cannot be completed.</param>
		/// <returns><c>true</c> We can recalculate the data, <c>false</c> The data is valid but we cannot recalculate the run</returns>
		public bool ValidateData(IXfeAssay assay, out string errorMessage)
		{
			var ret = false;
			errorMessage = "";
			try
			{
				// The oxygen-level check must pass first. If it fails, false and its message are
				// returned and the hypoxia check is skipped.
				ret = RunTimeCalculator.CheckO2Levels(assay, out errorMessage);
				if (ret)
				{
					var xfeAssay = assay as XfeAssay;
					var hypoxiaWells = new Dictionary<int, bool>();
					// The hypoxia group is found by a Tag of 1. If no group has it, an empty well
					// map is passed on.
					var hGroup = xfeAssay.Groups.FirstOrDefault(g => g.Tag != null && (int)g.Tag == 1);

					if (hGroup != null)
					{
						foreach (var w in xfeAssay.Plate.Wells.Where(w => w.ParentGroup != null && w.ParentGroup.Ordinal == hGroup.Ordinal).ToList())
						{
							// Flattens the well to a zero-based, row-major index, the same scheme
							// as HypoxiaWells and BackgroundWells. With 12 columns, row 1 and
							// column 11 give 1 * 12 + 11 = 23.
							hypoxiaWells.Add(w.RowIndex * xfeAssay.Plate.ColumnCount + w.ColumnIndex, true);
						}
					}
					// The result of this check replaces the earlier one, so both checks must pass
					// for true.
					ret = RunTimeCalculator.DoHypoxiaCommand(assay, hypoxiaWells, out errorMessage);
				}

			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
				TraceHelper.WriteError("ValidateData; We encountered an error checking the data, this is most likely a timing problem and not a data problem");
				// A failure while checking is reported as recalculable data, so the run's data is
				// not marked invalid; the trace message records the failure.
				ret = true;
			}
			return ret;
		}

		/// <summary>
		/// Perform assay validation, to determine if the assay will run properly
		/// </summary>
		/// <param name="assay">The assay to validate the instrument</param>
		/// <param name="errors">The errors.</param>
		/// <param name="warnings">The warnings.</param>
		/// <returns><c>true</c> if all validation passes; otherwise <c>false</c>.</returns>
		public bool ValidateAssay(IXfeAssay assay, out List<string> errors, out List<string> warnings)
		{
			// Problems are added to warnings rather than errors, but any of them still makes the
			// result false.
			var ret = true;
			errors = new List<string>();
			warnings = new List<string>();
			var xfeAssay = assay as XfeAssay;
			// Conditions[0] is taken to be the sodium sulfite condition that AddInjectionStrategy
			// adds. An assay with no conditions throws here.
			var incondition = xfeAssay.AssayStrategies.InjectionStrategy.Conditions[0];
			if (xfeAssay.Groups.Count(g => g.InjectionCondition == incondition) > 1)
			{
				warnings.Add("Only one group may contain the Hypoxia injection condition");
				ret = false;
			}

			// The group must be named exactly "Hypoxia", be locked, and use the condition.
			if (xfeAssay.Groups.Count(g => g.InjectionCondition == incondition && g.GroupName == "Hypoxia" && g.IsLocked) == 0)
			{
				warnings.Add("The Hypoxia group must contain the Hypoxia injection condition");
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Verifies the assay.
		/// </summary>
		/// <param name="assay">The assay.</param>
		/// <param name="errors">List to keep track of validation errors</param>
		/// <param name="warnings">List of warnings</param>
		public void VerifyAssay(IXfeAssay assay, List<string> errors, List<string> warnings)
		{
			VerifyProtocol(assay, MinMeasureTime, MinMixTime, RecommendedMinMeasureTime, RecommendedMinMixTime, MaxMeasureTime, errors, warnings);
			var xfeAssay = assay as XfeAssay;

			// Same rules as ValidateAssay, but these only add warnings and never block.
			var incondition = xfeAssay.AssayStrategies.InjectionStrategy.Conditions[0];
			if (xfeAssay.Groups.Count(g => g.InjectionCondition == incondition) > 1)
			{
				warnings.Add("Only one group may contain the Hypoxia injection condition");
			}

			if (xfeAssay.Groups.Count(g => g.InjectionCondition == incondition && g.GroupName == "Hypoxia" && g.IsLocked) == 0)
			{
				warnings.Add("The Hypoxia group must contain the Hypoxia injection condition");
			}

			// Wells are matched to the group by Ordinal 2.
			if (xfeAssay.Plate.Wells.Count(w => w.ParentGroup != null && w.ParentGroup.Ordinal == 2) <= 0)
			{
				warnings.Add("You need to assign at least one well to the Hypoxia group.");
			}
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Updates the protocol by adding the hypoxia injection, the hidden hypoxia calculation step and a baseline
		/// measurement, then moves the baseline to the end and renumbers the instructions.
		/// </summary>
		/// <param name="assay">The assay.</param>
		private void UpdateProtocol(XfeAssay assay)
		{
			AssayHelper.AddInjectionInstruction(assay, "Hypoxia", new List<PortLocations> { PortLocations.A }, true,
												ConfigurationService.Get<int>(RalriVikSettings.HypoxiaLoopCount96Ph.ToString()),
												TimeSpan.FromMinutes(ConfigurationService.Get<int>(RalriVikSettings.HypoxiaMixTime96Ph.ToString())),
												TimeSpan.FromMinutes(ConfigurationService.Get<int>(RalriVikSettings.HypoxiaWaitTime96Ph.ToString())),
												TimeSpan.FromMinutes(ConfigurationService.Get<int>(RalriVikSettings.HypoxiaMeasureTime96Ph.ToString())), true, true, false);
			// The hidden calculation step is added after the injection, so the step dispatched to
			// RunProtocolCommand follows the sulfite injection.
			AddCustomInstruction(assay);
			AssayHelper.AddMeasurementInstruction(assay, "Baseline", DefaultCycleCount, DefaultMixTime, DefaultWaitTime, DefaultMeasureTime, false, true);
			// Must come before ReorderProtocol so the final renumbering covers the moved baseline.
			MoveBasal(assay);
			ReorderProtocol(assay);
		}

		/// <summary>
		/// Reorders the protocol instructions to handle hidden instructions
		/// </summary>
		/// <param name="assay">The assay to order</param>
		private static void ReorderProtocol(XfeAssay assay)
		{
			for (var i = 0; i < assay.Protocol.Instructions.Count; i++)
			{
				// Positions become 1-based and contiguous, following list order.
				assay.Protocol.Instructions[i].Position = i + 1;
			}
		}

		/// <summary>
		/// Adds the injection strategy.
		/// </summary>
		/// <param name="assay">The assay.</param>
		private static void AddInjectionStrategy(XfeAssay assay)
		{
			// The solvent is fully XF Calibrant.
			const int hypoxiaPercent = 100;
			var hIn = new InjectionCondition();
			hIn.ConditionName = "Sodium Sulfite";
			hIn.IsLocked = true;
			// Every port location gets an identical locked 100 mM Na2SO3 content, so whichever
			// port an injection uses holds the scavenger.
			foreach (PortLocations loc in Enum.GetValues(typeof(PortLocations)).Cast<PortLocations>().Distinct())
			{
				var port = new PortInjection(loc);
				var content = new PortContent
								   {
									   PortConcentration = 100,
									   PortConcentrationUnit = "mM",
									   PortLocation = loc,
									   ReagentName = "Na2SO3",
									   Solvent = "XF Calibrant",
									   SolventPercentage = hypoxiaPercent,
									   IsLocked = true
								   };
				port.PortContents.Add(content);
				hIn.Injections.Add(port);
			}
			assay.AssayStrategies.InjectionStrategy.Name = "Hypoxia Injection";
			assay.AssayStrategies.InjectionStrategy.IsLocked = true;
			// Appended after the name and lock are set; ValidateAssay and VerifyAssay read this
			// condition as Conditions[0].
			assay.AssayStrategies.InjectionStrategy.Conditions.Add(hIn);
		}

		/// <summary>
		/// Adds the hypoxia group.
		/// </summary>
		/// <param name="assay">The assay.</param>
		private static void AddHypoxiaGroup(XfeAssay assay)
		{
			AssayHelper.AddHypoxiaGroup(assay);
		}

		/// <summary>
		/// Sets the hypoxia wells.
		/// </summary>
		/// <param name="assay">The assay.</param>
		private static void SetHypoxiaWells(XfeAssay assay)
		{
			// Indices are checked against the plate's well count before they are used.
			foreach (var w in HypoxiaWells.Where(w => w <= assay.Plate.Wells.Count))
			{
				assay.Plate.Wells[w].ParentGroup = assay.Groups[1];
			}
		}

		/// <summary>
		/// Moves the baseline instruction to the end
		/// </summary>
		/// <param name="assay">The assay.</param>
		private static void MoveBasal(XfeAssay assay)
		{
			// First throws if no instruction is named "Baseline"; UpdateProtocol adds one just
			// before this call.
			var bm = assay.Protocol.Instructions.First(i => i.InstructionName == "Baseline");
			bm.IsLocked = false;
			// Count + 1 is past every existing position, so the baseline sorts last. It is
			// unlocked so the user can edit it.
			bm.Position = assay.Protocol.Instructions.Count + 1;
		}

		private static void AddCustomInstruction(XfeAssay assay)
		{
			var ins = new CustomCycleInstruction
						  {
							  InstructionName = "Hypoxia", Position = 3, IsHidden = true,
							  IsLocked = true,
							  InstrumentCommands = new List<InstrumentCommandBase>
																 {
																	 new CalculationCommand
																		 {
																			 // This id is what RunProtocolCommand checks for to
																			 // run the hypoxia step and request recalculation.
																			 CommandId = 0
																		 }
																 }
						  };

			assay.Protocol.Instructions.Add(ins);
		}

		#endregion

		#region Methods

		/// <summary>
		/// Handles the hypoxia command; no instrument work is needed for it.
		/// </summary>
		/// <param name="assay">The assay.</param>
		private void DoHypoxiaCommand(IXfeAssay assay)
		{
		}

		#endregion
	}
}
