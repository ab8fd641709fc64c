namespace Xfe.Instruments.Xfe24Ph
{

	using System;
	using System.Collections.Generic;
	using System.ComponentModel.Composition;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Windows;
	using MIRONO.Client.Domain.Assay;
	using MIRONO.Client.Domain.Assay.Groups;
	using MIRONO.Client.Domain.Assay.Groups.Conditions;
	using MIRONO.Client.Domain.Assay.Protocol;
	using MIRONO.Client.Domain.Assay.Protocol.Commands;
	using MIRONO.Client.Domain.Assay.Strategies;
	using MIRONO.Client.Domain.FileCache;
	using MIRONO.Client.Domain.Instruments;
	using XfeInstrumentBase.Model;
	using MIRONO.Infrastructure;
	using MIRONO.Infrastructure.Diagnostics;
	using MIRONO.Infrastructure.Instrument;
	using MIRONO.Infrastructure.Instrument.Controller;
	using MIRONO.Infrastructure.Interfaces;
	using MIRONO.Infrastructure.Interfaces.Services;
	using XfeInstrumentBase;

	/// <summary>
	///   Seahorse XF Flex Hypoxia plugin
	/// </summary>
	[Export(typeof(IInstrumentType))]
	public class Xfe24Ph : InstrumentBase, IInstrumentType
	{
		internal const string InstrumentName = "Seahorse XF Flex Hypoxia";
		internal const string InstrumentDescription = "Seahorse XF Flex Analyzer installed in a Hypoxia Chamber";
		internal const string InstrumentTooltip = "XF Flex Analyzer simultaneously measures oxygen consumption\nrate (OCR), and extracellular acidification rate (ECAR)";
		internal const string InstrumentIcon = "XF24FLEXH_ICON";
		internal const string Suffix = "24Ph";
		/// <summary>
		/// Zero-based flat well indices, used by SetHypoxiaWells and compared against the row-major
		/// indices built in ValidateData.
		/// </summary>
		private static readonly List<int> HypoxiaWells = new List<int> { 5, 11, 17 };
		private static readonly List<int> BackgroundWells = new List<int> { 0, 23 };
		private static readonly IXfeAnalyteConfiguration _AnalyteConfiguration = new XfeAnalyteConfiguration("24-2", 2, 4, 
			new List<string> { "pH", "O2" }, new List<int> { 1, 3 });

		/// <summary>
		///   Gets the plate representation of this instrument
		/// </summary>
		public override string DeviceSuffix => Suffix;


		/// <summary>
		///   Required to calculate assay run times and display them.
		/// </summary>
		[Import]
		private IRunTimeCalculator RunTimeCalculator { get; set; }

		#region Implementation of IInstrumentType

		/// <summary>
		///   Gets the instrument model number.
		/// </summary>
		/// <value>The instrument model.</value>
		public InstrumentTypeID Device => InstrumentTypeID.XF24FluxPh;

		/// <summary>
		///   Gets the analyte class based on the instruments configuration
		///   in terms of if data is m/s, pH, O2 or mixed
		/// </summary>
		/// <value>The assay.</value>
		public IXfeAnalyteConfiguration Analytes => _AnalyteConfiguration;


		/// <summary>
		///   Gets the name of the instrument.
		/// </summary>
		/// <value>The name.</value>
		public string Name => InstrumentName;

		/// <summary>
		///   Gets the description of the instrument.
		/// </summary>
		/// <value>The description.</value>
		public string Description => InstrumentDescription;

		/// <summary>
		///   Gets the tooltip describing the instrument
		/// </summary>
		/// <value>The tooltip.</value>
		public string Tooltip => InstrumentTooltip;

		/// <summary>
		///   Gets the icon as a WPF string.
		/// </summary>
		/// <value>The device icon.</value>
		public string DeviceIcon => InstrumentIcon;

		/// <summary>
		///   Gets the number of measurement boards on the instrument.
		/// </summary>
		/// <value>The number of measurement boards on the instrument.</value>
		public int NumEOBoards => 1;

		/// <summary>
		///   Gets the row count.
		/// </summary>
		/// <value>The row count.</value>
		public int RowCount => 4;

		/// <summary>
		///   Gets the column count.
		/// </summary>
		/// <value>The column count.</value>
		public int ColumnCount => 6;

		/// <summary>
		///   Gets the number of wells on the instrument
		/// </summary>
		/// <value>The number of wells.</value>
		public int NumberOfWells => 24;

		/// <summary>
		///   Gets the unique identifier for this instrument.
		///   <br />NOTE: Select this GUID using the new Extension
		///   menu Create GUID. Make sure you pick the corrent one.
		/// </summary>
		/// <value>The id class.</value>
		public Guid Id => AppAndInstrumentLocator.Xfe24PHGuid;


		/// <summary>
		///   Gets the assay protocol.
		///   NOTE:  Be sure to decorate any thrown exceptions with their correct descriptions.
		///   You will also have to update the translation catalog:
		///   Right click on the main project and select: Extensions:
		///   MultiLanguage - Update Catalog
		///   You then can access the Catalog via Solution Explorer:
		///   LocalizedResourceFiles
		/// </summary>
		public IXfeAssay CreateAssay()
		{
			//   Always create an assay with the rigth instrumentType 
			var assay = AssayHelper.CreateNewAssay(this, !ConfigurationService.Get<bool>(ConfigurationSetting.EnableOxygenSensitivity));

			//   Set our instrument parameter
			assay.Instrument = Id;

			//   And set the assay name
			assay.Name = "New XF Flex Hypoxia Assay"; // $Localizable

			// KSV temperature correction is switched off for every new assay of this instrument.
			assay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection = false;

			AssayHelper.AddMeasurementInstruction(assay, "Baseline", DefaultCycleCount, DefaultMixTime, DefaultWaitTime,
				DefaultMeasureTime, false, true);
			// Wells 0 and 23 are the first and last wells of the 24-well plate.
			AssayHelper.SetBackgroundWells(assay, BackgroundWells);
			// The injection strategy is added before the hypoxia group, so the group can refer to
			// the sodium sulfite condition that VerifyAssay later looks for.
			AddInjectionStrategy(assay);
			AddHypoxiaGroup(assay);
			// This must run after AddHypoxiaGroup because it assigns wells to Groups[1].
			SetHypoxiaWells(assay);
			assay.AtmosphericPressure = ConfigurationService.Get<double>(ConfigurationSetting.AtmosphericPressure);
			// The target O2 comes from the plug-in's own setting, not from a shared configuration
			// setting.
			assay.AssayDataSet.O2DataModifiers.TargetO2 = ConfigurationService.Get<double>(nameof(Xfe24PhSettings.DefaultO2Percent24Ph));
			return assay;
		}

		/// <summary>
		///   Returns a simple test type protocol, that contains instructions for
		///   testing if an instrument is working for each type od sensor. For instance
		///   a dual mode instrument will give both a pH and O2 protocol, where a Flow
		///   instrument will only give a sensor protocol.
		///   NOTE:  Be sure to decorate any thrown exceptions with their correct descriptions.
		///   You will also have to update the translation catalog:
		///   Right click on the main project and select: Extensions:
		///   MultiLanguage - Update Catalog
		///   You then can access the Catalog via Solution Explorer:
		///   LocalizedResourceFiles
		/// </summary>
		public IXfeAssay GetTestAssay(string operatorName, string notes)
		{
			// The flag passed in is the inverse of the EnableOxygenSensitivity setting, as in
			// CreateAssay and GetQCAssay.
			return AssayHelper.CreateDefaultTestAssay(this, operatorName, notes, !ConfigurationService.Get<bool>(ConfigurationSetting.EnableOxygenSensitivity));
		}

		/// <summary>
		///   Returns a QC assay with the background wells of this instrument.
		/// </summary>
		/// <param name="operatorName">The operator name.</param>
		/// <param name="notes">The notes.</param>
		/// <returns>The QC assay.</returns>
		public IXfeAssay GetQCAssay(string operatorName, string notes)
		{
			var assay = AssayHelper.CreateQCAssay(this, operatorName, notes, !ConfigurationService.Get<bool>(ConfigurationSetting.EnableOxygenSensitivity));
			// QC assays get the same background wells as new assays, but no hypoxia group or
			// injection.
			AssayHelper.SetBackgroundWells(assay, BackgroundWells);
			return assay;
		}


		/// <summary>
		///   Create a template that will add to the available default catridges
		///   <p />
		///   NOTE: Be sure to decorate any thrown exceptions with their correct descriptions.
		///   You will also have to update the translation catalog:
		///   Right click on the main project and select: Extensions:
		///   MultiLanguage - Update Catalog
		///   You then can access the Catalog via Solution Explorer:
		///   LocalizedResourceFiles
		/// </summary>
		/// <returns>A xfeFileInfo containing the required default template</returns>
		public IXfeAssayFileInfo GetTemplate()
		{
			// NOTE: NEED an empty template!
			XfeAssayFileInfo template = new XfeAssayFileInfo
			{
				IsTemplate = true,
				Name = "Default",
				IsLocked = true,
				Instrument = Id,
				Device = Device,
				Description = "Default design template for a Seahorse XF Flex Hypoxia",
				LastChange = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location),
				Icon = DeviceIcon,
				TemplateId = -1,
				Author = "Agilent Technologies"
			};

			return template;
		}

		/// <summary>
		/// Completes the assay run. 
		/// </summary>
		/// <param name="assay">The completed run.</param>
		/// <returns>Always true.</returns>
		public bool CompleteAssayRun(IXfeAssay assay, out string message)
		{
			message = "";

			return true;



		}

		/// <summary>
		/// This method returns false if the command could not be processed. The event log trace and GUI are
		/// responsible for logging instrument errors which occurred in the command.
		/// </summary>
		/// <param name="assay">The assay.</param>
		/// <param name="cmd">The command.</param>
		/// <param name="recalculate">The recalculate.</param>
		/// <returns></returns>
		public bool RunProtocolCommand(IXfeAssay assay, IInstrumentCommandBase cmd, out bool recalculate)
		{
			var ret = false;
			recalculate = false;
			try
			{
				if (cmd.CommandId == (int)CalculateCommand.RecalculateHypoxia)
				{
					// The recalculate flag comes from DoHypoxiaCommand, which currently always
					// returns false. Other command ids are accepted with no action.
					recalculate = DoHypoxiaCommand(assay, out var errorMessage);
				}

				// Reaching this line means the command was handled, whatever DoHypoxiaCommand
				// returned. Only an exception makes this method return false.
				ret = true;
			}
			catch (Exception e)
			{
				ExceptionHelper.HandleException(e);
			}

			return ret;
		}


		/// <summary>
		/// Validates the data.
		/// </summary>
		/// <param name="assay">The assay.</param>
		/// <param name="errorMessage">The error message.</param>
		/// <returns></returns>
		public bool ValidateData(IXfeAssay assay, out string errorMessage)
		{
			var ret = false;
			errorMessage = "";
			try
			{
				// The hypoxia well check runs only when the O2 level check passes, and its result
				// replaces the earlier one. When the first check fails, its message is the one
				// returned.
				ret = RunTimeCalculator.CheckO2Levels(assay, out errorMessage);
				if (ret)
				{
					var assayInternal = assay as XfeAssay;
					// Only a group whose Tag is non-null and equals AssayHelper.GroupId.Hypoxia
					// counts here. If no group matches, an empty well map is still passed on below
					// instead of skipping the check.
					var hypoxiaGroup = assayInternal.Groups.FirstOrDefault(g => g.Tag != null && (AssayHelper.GroupId)g.Tag == AssayHelper.GroupId.Hypoxia);
					var hypoxiaWells = new Dictionary<int, bool>();
					if (hypoxiaGroup != null)
					{
						foreach (var well in assayInternal.Plate.Wells.Where(w => w.ParentGroup != null && w.ParentGroup.Ordinal == hypoxiaGroup.Ordinal).ToList())
						{
							// The key is the row-major flat index, so on this 4 x 6 plate row 1,
							// column 5 gives 1 * 6 + 5 = 11. The value is always true, and a
							// duplicate index would make Add throw.
							hypoxiaWells.Add((well.RowIndex * assayInternal.Plate.ColumnCount) + well.ColumnIndex, true);
						}
					}

					ret = RunTimeCalculator.DoHypoxiaCommand(assay, hypoxiaWells, out errorMessage);
				}
			}
			catch (Exception e)
			{
				ExceptionHelper.HandleException(e);
				TraceHelper.WriteError("ValidateData; Exception. We encountered an error checking the data, this is most likely a timing problem and not a data problem {0}", new object[] { e.Message });
				// Any exception here passes validation, so a failure inside the oxygen checks
				// never blocks the assay.
				ret = true;	//  Let it through
			}

			return ret;
		}



		/// <summary>
		///   Does the arbitrary on the Hypoxia instrument
		/// </summary>
		/// <param name="assay"></param>
		/// <param name="errorMessage"></param>
		/// <returns></returns>
		private bool DoHypoxiaCommand(IXfeAssay assay, out string errorMessage)
		{
			errorMessage = "Not implemented";

			return false;
		}

		/// <summary>
		///   Check the instrument specific parameters. Subscription validates and updates UI.
		/// </summary>
		/// <param name="assay">The assay object.</param>
		/// <param name="errors">The errors.</param>
		/// <param name="warnings">The warnings.</param>
		public void VerifyAssay(IXfeAssay assay, List<string> errors, List<string> warnings)
		{
			VerifyProtocol(assay, MinMeasureTime, MinMixTime, RecommendedMinMeasureTime, RecommendedMinMixTime, MaxMeasureTime, errors, warnings);

			var xfeAssay = assay as XfeAssay;

			// Conditions[0] is the locked sodium sulfite condition added by AddInjectionStrategy.
			// This throws if the strategy has no conditions.
			if (xfeAssay.Groups.Count(g => g.InjectionCondition == xfeAssay.AssayStrategies.InjectionStrategy.Conditions[0]) > 1)
			{
				warnings.Add("Only one group may contain the Hypoxia injection condition");
			}

			// A group meets this rule only if it has that condition, is named exactly "Hypoxia"
			// and is locked. Both problems are reported as warnings, not errors.
			if (xfeAssay.Groups.Count(g => g.InjectionCondition == xfeAssay.AssayStrategies.InjectionStrategy.Conditions[0] && g.GroupName == "Hypoxia" && g.IsLocked) == 0)
			{
				warnings.Add("The Hypoxia group must contain the Hypoxia injection condition");
			}

			// The hypoxia group has to contain at least one well
			if (xfeAssay.Plate.Wells.Count(w => w.ParentGroup != null && w.ParentGroup.Ordinal == 2) <= 0)
			{
				warnings.Add("You need to assign at least one well to the Hypoxia group.");
			}

		}

		/// <summary>
		/// Update the template protocol to conform to this instrument
		/// </summary>
		/// <param name="assay"></param>
		private void UpdateProtocol(XfeAssay assay)
        {
            // Injection
			assay.Protocol.Instructions[0].IsLocked = true;
			AssayHelper.AddInjectionInstruction(assay, "Hypoxia",
				new List<PortLocations>() { PortLocations.A }, true,
				ConfigurationService.Get<int>(nameof(Xfe24PhSettings.HypoxiaLoopCount24Ph)),
				TimeSpan.FromMinutes(ConfigurationService.Get<int>(nameof(Xfe24PhSettings.HypoxiaMixTime24Ph))),
				TimeSpan.FromMinutes(ConfigurationService.Get<int>(nameof(Xfe24PhSettings.HypoxiaWaitTime24Ph))),
				TimeSpan.FromMinutes(ConfigurationService.Get<int>(nameof(Xfe24PhSettings.HypoxiaMeasureTime24Ph))),
				true, true, false);

			// This adds a second "Baseline" after the locked injection. MoveBasal then moves the
			// first one found by name.
			AssayHelper.AddMeasurementInstruction(assay, "Baseline", DefaultCycleCount, DefaultMixTime, DefaultWaitTime,
				DefaultMeasureTime, false, true);

			// Move baseline to the end
			MoveBasal(assay);

			// The orders have changed, renumber
			ReorderProtocol(assay);
        }

		/// <summary>
		/// Reorders the protocol.
		/// </summary>
		/// <param name="assay">The assay.</param>
		private static void ReorderProtocol(XfeAssay assay)
		{
			// Positions are 1-based and follow the current list order, for example three
			// instructions become 1, 2 and 3.
			for (var i = 0; i < assay.Protocol.Instructions.Count; i++)
			{
				assay.Protocol.Instructions[i].Position = i + 1;
			}
		}

		/// <summary>
		/// Adds the injection strategy.
		/// </summary>
		/// <param name="assay">The assay.</param>
		private static void AddInjectionStrategy(XfeAssay assay)
		{
			// The solvent is 100 percent calibrant.
			const int CALIBRANT_AMOUNT = 100;

			// Sodium Sulfite Condition
			var condition = new InjectionCondition
			{
				ConditionName = "Sodium Sulfite",
				IsLocked = true
			};

			// Fill all ports
			foreach (var port in ((PortLocations[])Enum.GetValues(typeof(PortLocations))).Distinct())
			{
				var portInjection = new PortInjection(port);
				var pc = new PortContent
				{
					PortConcentration = 100,
					PortConcentrationUnit = "mM",
					PortLocation = port,
					ReagentName = "Na2SO3",
					Solvent = "XF Calibrant",
					SolventPercentage = CALIBRANT_AMOUNT,
					IsLocked = true
				};
				portInjection.PortContents.Add(pc);
				condition.Injections.Add(portInjection);
			}

			assay.AssayStrategies.InjectionStrategy.Name = "Hypoxia Injection";
			assay.AssayStrategies.InjectionStrategy.IsLocked = true;
			assay.AssayStrategies.InjectionStrategy.Conditions.Add(condition);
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
			foreach (var index in HypoxiaWells)
			{
				// This bound allows index == Count, and indexing Wells with that value would
				// throw. The listed wells 5, 11 and 17 sit well inside the 24 wells.
				if (index <= assay.Plate.Wells.Count)
				{
					// Groups[1] is taken to be the hypoxia group, so this relies on
					// AddHypoxiaGroup having run first. CreateAssay calls it just before this
					// method.
					assay.Plate.Wells[index].ParentGroup = assay.Groups[1];
				}
			}
		}

		/// <summary>
		/// Moves the basal.
		/// </summary>
		/// <param name="assay">The assay.</param>
		private static void MoveBasal(XfeAssay assay)
		{
			// First throws if no instruction is named exactly "Baseline". UpdateProtocol adds one
			// just before calling this.
			var baseline = assay.Protocol.Instructions.First(i => i.InstructionName == "Baseline");
			baseline.IsLocked = false;
			// Count + 1 is past every existing position. ReorderProtocol then renumbers the
			// positions as 1..n in list order, not by this value, so the list order is what
			// decides the final sequence.
			baseline.Position = assay.Protocol.Instructions.Count + 1;
		}

		/// <summary>
		/// Adds the custom instruction.
		/// </summary>
		/// <param name="assay">The assay.</param>
		private static void AddCustomInstruction(XfeAssay assay)
		{
			var hypoxia = new CustomCycleInstruction
			{
				InstructionName = "Hypoxia",
				Position = 3,
				IsHidden = true,
				IsLocked = true,
				InstrumentCommands = new List<InstrumentCommandBase>
				{
					new CalculationCommand
					{
						CommandId = (int)CalculateCommand.RecalculateHypoxia
					}
				}
			};
			assay.Protocol.Instructions.Add(hypoxia);
		}
		#endregion    	//	<<--End of Implementation of IInstrumentType


	}    //<<--End of Class Xfe24Ph

}    //<<--End of Namespace Xfe.Instruments.Xfe24Ph
