/*
 * Manages the pretreatment conditions of an assay strategy and creates a detail view model for
 * each condition. Conditions come from a default numbered name, from CSV group data, from a given
 * name, or as a copy of an existing condition. Most add paths pass the new condition to
 * AddCondition(item) and then call base.AddCondition().
 */
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Pretreatments
{
    public class PreTreatmentStrategyViewModel : StrategyBaseViewModel
    {
        public PreTreatmentStrategyViewModel(IXfeAssay xfeAssay, PretreatmentStrategy pretreatmentStrategy)
            : base(xfeAssay, pretreatmentStrategy)
        {
            Icon = "Pretreat_Icon";
            Name = "Pretreatments";
        }

        protected override ConditionBaseViewModel GetViewModel(ConditionBase condition)
        {
            return new PretreatmentConditionDetailViewModel(Assay, condition as PretreatmentCondition);
        }

        public override void AddCondition()
        {
            // GetNextDefaultConditionName gets the "Pretreatment " prefix and supplies the default
            // name.
            PretreatmentCondition item = new PretreatmentCondition() { ConditionName = GetNextDefaultConditionName("Pretreatment ") };
            AddCondition(item);
            base.AddCondition();
        }

        /// <summary>
        /// Returns null for a "Background" row, so callers must expect null. An empty PreName gives
        /// the default condition name "Pretreatment ". The concentration and solvent percentage
        /// strings go through Convert, so non-numeric text throws.
        /// </summary>
        public PretreatmentCondition AddCSVCondition(GroupData pre)
        {
            string name = "Pretreatment ";
            if (!string.IsNullOrEmpty(pre.PreName))
            {
                name = pre.PreName;
            }
            if (pre.PreName == "Background")
            {
                return null;
            }
            var preCondition = new PretreatmentCondition() { ConditionName = name };
            var pret = new MIRONO.Client.Domain.Library.Pretreatment()
            {
                Name = pre.PreName,
                CompoundName = pre.PreCompound,
                Concentration = string.IsNullOrEmpty(pre.PreConcentration) ? null : (double?)System.Convert.ToDouble(pre.PreConcentration),
                ConcentrationUnit = CleanUnit(pre.PreUnit),
                Details = pre.PreDescription,
                Solvent = pre.PreSolvent,
                SolventPercentage = string.IsNullOrEmpty(pre.PreSolventPercent) ? null : (decimal?)System.Convert.ToDecimal(pre.PreSolventPercent),

            };
            preCondition.Pretreatment = pret;
            preCondition.IsLocked = pre.IsLocked;
            AddCondition(preCondition);
            base.AddCondition();

            return preCondition;
        }


        public PretreatmentCondition AddDefaultCondition(string preName)
        {
            var condition = new PretreatmentCondition() { ConditionName = preName };
            var pret = new MIRONO.Client.Domain.Library.Pretreatment()
            {
                Name = preName
            };
            condition.Pretreatment = pret;
            AddCondition(condition);
            base.AddCondition();

            return condition;
        }

        /// <summary>
        /// Only the exact strings "uM" and "ug/ml" are rewritten; any other value, null included,
        /// is returned unchanged.
        /// </summary>
        public string CleanUnit(string fileValue)
        {
            string cleanUnit;
            if(fileValue == "uM")
            {
                cleanUnit = "µM";
            }
            else if(fileValue == "ug/ml")
            {
                cleanUnit = "µg/ml";
            }
            else
            {
                cleanUnit = fileValue;
            }
            return cleanUnit;
        }

        public override void DuplicateCondition(ConditionBase condition)
        {
            var oldCondition = condition as PretreatmentCondition;
            if (oldCondition != null)
            {
                // The nested initializer fills the Pretreatment object that the new condition
                // already holds instead of assigning a new one, so that object must exist after
                // construction.
                var newtreatmentCondition = new PretreatmentCondition()
                {
                    ConditionName = GetNewName(condition.ConditionName),
                    Pretreatment =
                        {
                            Name = oldCondition.Pretreatment.Name,
                            Details = oldCondition.Pretreatment.Details,
                            CompoundName = oldCondition.Pretreatment.CompoundName,
                            Concentration = oldCondition.Pretreatment.Concentration,
                            ConcentrationUnit = oldCondition.Pretreatment.ConcentrationUnit,
                            Solvent = oldCondition.Pretreatment.Solvent,
                            SolventPercentage = oldCondition.Pretreatment.SolventPercentage
                        }
                };
                AddCondition(newtreatmentCondition);
            }
        }

        /// <summary>
        /// Appends "*" and recurses whenever that name is taken by a pretreatment condition, e.g.
        /// "Pre 1" becomes "Pre 1*", or "Pre 1**" if "Pre 1*" exists.
        /// </summary>
        private string GetNewName(string name)
        {
            string newName = name + "*";

            foreach (var condition in Assay.AssayStrategies.PretreatmentStrategy.Conditions)
            {
                if (condition.ConditionName == newName)
                {
                    newName = GetNewName(newName);
                }
            }

            return newName;
        }
    }
}
