/*
 * Lets a well group pick its injection condition from the strategy-built list, whose first entry
 * is an undefined placeholder. For kinetic fluosphere assays, a well group whose injection
 * condition is already locked makes the selector not editable at construction. The getter matches
 * the well group's condition to a list entry by Id, then by name. The setter writes a non-null
 * choice back and raises change notices.
 */
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups
{
    public class InjectionConditionSelectionViewModel : WellGroupConditionSelectionViewModel
    {
        public InjectionConditionSelectionViewModel(IXfeAssay IXfeAssay, StrategyBase strategy,
            MIRONO.Client.Domain.Assay.Groups.WellGroup wellGroup) : base(IXfeAssay, strategy, wellGroup)
        {
            Icon = "Injection_Strategies_Icon";

            // The editable flag is cleared only for this assay type; other assays keep it true
            // even when the condition is locked.
            if (IXfeAssay.AssayType == AssayType.KineticFluospheres)
            {
                if (wellGroup.InjectionCondition != null && wellGroup.InjectionCondition.IsLocked)
                {
                    ConditionEditable = false;
                }
            }
        }

        public override ConditionBase InitialCondition =>
            new InjectionCondition {ConditionName = "Injections Undefined"}; // NO_I18N

        public override ConditionBase SelectedCondition
        {
            get
            {
                if (WellGroup.InjectionCondition == null)
                {
                    // Unlike the other selectors, this returns null rather than indexing when the
                    // list is empty.
                    return Conditions.FirstOrDefault();
                }

                var selected =
                    Conditions.Where(vmm => vmm != null)
                        .FirstOrDefault(vm => vm.Id == WellGroup.InjectionCondition.Id);
                if (selected == null)
                    selected =
                        Conditions.Where(vmm => vmm != null)
                            .FirstOrDefault(vm => vm.ConditionName == WellGroup.InjectionCondition.ConditionName);
                return selected;
            }
            set
            {
                if (value != null)
                {
                    WellGroup.InjectionCondition = value as InjectionCondition;
                    RaisePropertyChanged(() => SelectedCondition);
                    RaisePropertyChanged(() => ConditionName);
                }
            }
        }
    }
}
