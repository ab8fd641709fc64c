/*
 * Lets a well group pick its pretreatment condition from the strategy-built list, whose first
 * entry is an undefined placeholder. It uses the same lookup as the other selectors, by Id and
 * then by name. Its setter also refuses to replace a condition that is locked. For kinetic
 * fluosphere assays, a locked condition also clears the editable flag at construction.
 */
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups
{
    public class PretreatmentConditionSelectionViewModel : WellGroupConditionSelectionViewModel
    {
        public PretreatmentConditionSelectionViewModel(IXfeAssay IXfeAssay, StrategyBase strategy,
            MIRONO.Client.Domain.Assay.Groups.WellGroup wellGroup) : base(IXfeAssay, strategy, wellGroup)
        {
            Icon = "Pretreat_Icon";

            if (IXfeAssay.AssayType == AssayType.KineticFluospheres)
            {
                if (wellGroup.PretreatmentCondition != null && wellGroup.PretreatmentCondition.IsLocked)
                {
                    ConditionEditable = false;
                }
            }
        }

        public override ConditionBase InitialCondition =>
            new PretreatmentCondition {ConditionName = "Pretreatments Undefined"}; // NO_I18N

        public override ConditionBase SelectedCondition
        {
            get
            {
                if (WellGroup.PretreatmentCondition == null && Conditions.Count > 0)
                {
                    return Conditions[0];
                }

                // Match by Id first, then by ConditionName; if neither matches, null is returned.
                var selected =
                    Conditions.Where(vmm => vmm != null)
                        .FirstOrDefault(vm => vm.Id == WellGroup.PretreatmentCondition.Id);
                if (selected == null)
                    selected =
                        Conditions.Where(vmm => vmm != null)
                            .FirstOrDefault(vm => vm.ConditionName == WellGroup.PretreatmentCondition.ConditionName);
                return selected;
            }
            set
            {
                if (value != null)
                {
                    // Condition cannot be changed with a locked Xfe condition
                    if (WellGroup.PretreatmentCondition == null || WellGroup.PretreatmentCondition != null && !WellGroup.PretreatmentCondition.IsLocked)
                    {
                        WellGroup.PretreatmentCondition = value as PretreatmentCondition;
                        RaisePropertyChanged(() => SelectedCondition);
                        RaisePropertyChanged(() => ConditionName);
                    }
                }
            }
        }
    }
}
