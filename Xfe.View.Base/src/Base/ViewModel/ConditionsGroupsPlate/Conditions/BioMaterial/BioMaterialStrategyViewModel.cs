/*
 * View model for an assay's cell-type strategy. It creates BioMaterialCondition objects in several
 * ways: blank with a default name, filled from a CSV GroupData row, named by the caller, or
 * duplicated from an existing condition. Each condition is passed to the inherited AddCondition
 * overload. GetViewModel wraps each condition in a CellMaterialBaseViewModel, which edits the
 * condition's CellLine in place. Duplicate names are made unique by appending stars, checked
 * against the assay's BioMaterialStrategy conditions.
 */
using System;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.BioMaterial
{
	public class BioMaterialStrategyViewModel : StrategyBaseViewModel
	{
		public BioMaterialStrategyViewModel(IXfeAssay IXfeAssay, BioMaterialStrategy bioMaterialStrategy)
			: base(IXfeAssay, bioMaterialStrategy)
		{
			Icon = "Biomaterial_Icon";
			Name = "Cell Type";
		}

		public CellMaterialBaseViewModel CellLine { get; set; }

		/// <summary>
		/// The cast yields null for a condition that is not a BioMaterialCondition, and that null
		/// is passed on to the view model constructor unchanged.
		/// </summary>
		protected override ConditionBaseViewModel GetViewModel(ConditionBase condition)
		{
			return new CellMaterialBaseViewModel(Assay, condition as BioMaterialCondition);
		}

		public override void AddCondition()
		{
			BioMaterialCondition newCondition = new BioMaterialCondition();
			// The "Cell Type " prefix is passed to the base helper, which derives the next default
			// name from it.
			newCondition.ConditionName = GetNextDefaultConditionName("Cell Type ");
			AddCondition(newCondition);
			base.AddCondition();
		}

		/// <summary>
		/// Builds a condition from one imported row. The row's cell type name becomes the condition
		/// name, falling back to "Cell Type " when it is empty. The text fields are copied as they
		/// are.
		/// </summary>
		public BioMaterialCondition AddCSVCondition(GroupData cells)
		{
			string cellName = "Cell Type ";
			if (!string.IsNullOrEmpty(cells.CellTypeName))
			{
				cellName = cells.CellTypeName;
			}
			var cellMaterialCondition = new BioMaterialCondition
			{
				ConditionName = cellName
			};
			cellMaterialCondition.CellLine = new CellLine
			{
				CellLineName = cells.CellType,
				Lot = cells.CellLot,
				Source = cells.CellSource,
				PreparedBy = cells.CellPreparedBy
			};

			// Each numeric or date field is converted only when its text is non-empty, so blank
			// cells leave the CellLine default. Convert.ToDecimal and Convert.ToDateTime parse
			// with the current culture and throw FormatException on unparsable text, which aborts
			// the import before the condition is added.
			if (!string.IsNullOrEmpty(cells.SeedingDensity))
			{
				cellMaterialCondition.CellLine.Seeding = Convert.ToDecimal(cells.SeedingDensity);
			}
			if (!string.IsNullOrEmpty(cells.CellPassage))
			{
				cellMaterialCondition.CellLine.Passage = Convert.ToDecimal(cells.CellPassage);
			}
			if (!string.IsNullOrEmpty(cells.CellPrepDate))
			{
				cellMaterialCondition.CellLine.PreparedOn = Convert.ToDateTime(cells.CellPrepDate);
			}
			if (!string.IsNullOrEmpty(cells.CellsThawed))
			{
				cellMaterialCondition.CellLine.Thawed = Convert.ToDateTime(cells.CellsThawed);
			}

			AddCondition(cellMaterialCondition);
			base.AddCondition();

			return cellMaterialCondition;
		}

		public BioMaterialCondition AddDefaultCondition(string cellName)
		{
			var cellMaterialCondition = new BioMaterialCondition
				{
					ConditionName = cellName
				};
			cellMaterialCondition.CellLine = new CellLine();

			AddCondition(cellMaterialCondition);
			base.AddCondition();

			return cellMaterialCondition;
		}

		/// <summary>
		/// Only BioMaterialCondition inputs are duplicated; any other type is ignored. The cell
		/// line fields are copied one by one onto the new condition's own CellLine rather than
		/// sharing the source object. Unlike the other add paths, this one does not call
		/// base.AddCondition().
		/// </summary>
		public override void DuplicateCondition(ConditionBase condition)
		{
			var bioCondition = condition as BioMaterialCondition;
			if (bioCondition != null)
			{
				BioMaterialCondition newCondition = new BioMaterialCondition { ConditionName = GetNewName(condition.ConditionName) };
				CellLine cellLineModel = bioCondition.CellLine;
				if (cellLineModel != null)
				{
					newCondition.CellLine.CellLineName = cellLineModel.CellLineName;
					newCondition.CellLine.Thawed = cellLineModel.Thawed;
					newCondition.CellLine.ThawedOffset = cellLineModel.ThawedOffset;
					newCondition.CellLine.Lot = cellLineModel.Lot;
					newCondition.CellLine.Source = cellLineModel.Source;
					newCondition.CellLine.Name = cellLineModel.Name;
					newCondition.CellLine.Passage = cellLineModel.Passage;
					newCondition.CellLine.Supplements = cellLineModel.Supplements;
					newCondition.CellLine.PreparedBy = cellLineModel.PreparedBy;
					newCondition.CellLine.Seeding = cellLineModel.Seeding;
					newCondition.CellLine.PreparedOn = cellLineModel.PreparedOn;
					newCondition.CellLine.PreparedOnOffset = cellLineModel.PreparedOnOffset;
				}

				AddCondition(newCondition);
			}
		}

		/// <summary>
		/// Appends one star and recurses while any existing condition already has that name. For
		/// example, "Cell Type 1" becomes "Cell Type 1*", or "Cell Type 1**" if "Cell Type 1*" is
		/// taken.
		/// </summary>
		private string GetNewName(string name)
		{
			var newName = $"{name}*";
			foreach (ConditionBase strategy in Assay.AssayStrategies.BioMaterialStrategy.Conditions)
			{
				if (strategy.ConditionName == newName)
				{
					newName = GetNewName(newName);
				}
			}

			return newName;
		}
	}
}
