/*
 * Lets a well group pick its biomaterial condition from the list the base class builds from a
 * strategy, whose first entry is an undefined placeholder. The getter maps the well group's
 * current condition onto an entry of that list. The setter ignores null, writes the choice back to
 * the well group and raises change notices for both the selection and its name.
 */
using System.Linq;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups
{
    public class BioMaterialConditionSelectionViewModel : WellGroupConditionSelectionViewModel
    {
        public BioMaterialConditionSelectionViewModel(IXfeAssay IXfeAssay, StrategyBase strategy,
            MIRONO.Client.Domain.Assay.Groups.WellGroup wellGroup) : base(IXfeAssay, strategy, wellGroup)
        {
            Icon = "Biomaterial_Icon";
        }

        public override ConditionBase InitialCondition =>
            new BioMaterialCondition {ConditionName = "BioMaterial Undefined"}; // NO_I18N

        public override ConditionBase SelectedCondition
        {
            get
            {
                // While the well group has no biomaterial condition, the first entry, the
                // placeholder, is shown.
                if (WellGroup.BioMaterialCondition == null && Conditions.Count > 0)
                {
                    return Conditions[0];
                }

                // Match by Id first, then by ConditionName; if neither matches, the getter returns
                // null.
                var selected =
                    Conditions.Where(vmm => vmm != null)
                        .FirstOrDefault(vm => vm.Id == WellGroup.BioMaterialCondition.Id);
                if (selected == null)
                    selected =
                        Conditions.Where(vmm => vmm != null)
                            .FirstOrDefault(vm => vm.ConditionName == WellGroup.BioMaterialCondition.ConditionName);
                return selected;
            }
            set
            {
                if (value != null)
                {
                    WellGroup.BioMaterialCondition = value as BioMaterialCondition;
                    RaisePropertyChanged(() => SelectedCondition);
                    RaisePropertyChanged(() => ConditionName);
                }
            }
        }
    }
}
