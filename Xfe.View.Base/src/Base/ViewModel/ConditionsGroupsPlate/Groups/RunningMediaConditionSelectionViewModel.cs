/*
 * Lets a well group pick its running media condition from the strategy-built list, whose first
 * entry is the undefined placeholder built by InitialCondition. The getter returns that first
 * entry while the well group has no media condition. Otherwise it returns the entry with the same
 * Id or, failing that, the same ConditionName. The setter ignores null, stores the choice on the
 * well group and raises notices for both the selection and ConditionName.
 */
using System.Linq;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups
{
    public class RunningMediaConditionSelectionViewModel : WellGroupConditionSelectionViewModel
    {
        public RunningMediaConditionSelectionViewModel(IXfeAssay xfeAssay, StrategyBase strategy,
            MIRONO.Client.Domain.Assay.Groups.WellGroup wellGroup) : base(xfeAssay, strategy, wellGroup)
        {
            Icon = "Media_Icon";
        }

        public override ConditionBase InitialCondition =>
            new RunningMediaCondition {ConditionName = "Media Undefined"}; // NO_I18N

        public override ConditionBase SelectedCondition
        {
            get
            {
                if (WellGroup.RunningMediaCondition == null && Conditions.Count > 0)
                {
                    return Conditions[0];
                }

                var selected =
                    Conditions.Where(vmm => vmm != null)
                        .FirstOrDefault(vm => vm.Id == WellGroup.RunningMediaCondition.Id);
                if (selected == null)
                    selected =
                        Conditions.Where(vmm => vmm != null)
                            .FirstOrDefault(vm => vm.ConditionName == WellGroup.RunningMediaCondition.ConditionName);
                return selected;
            }
            set
            {
                if (value != null)
                {
                    // The value is cast with as, so a condition of another type is stored as null.
                    WellGroup.RunningMediaCondition = value as RunningMediaCondition;
                    RaisePropertyChanged(() => SelectedCondition);
                    RaisePropertyChanged(() => ConditionName);
                }
            }
        }
    }
}
