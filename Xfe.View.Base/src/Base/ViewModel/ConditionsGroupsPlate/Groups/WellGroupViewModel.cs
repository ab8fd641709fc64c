/*
 * Wraps an IWellGroup for display, passing the assay, group and collapse state (false unless
 * given) to the base and keeping the host view model string.
 */
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups
{
    public class WellGroupViewModel : WellGroupBaseViewModel
    { 
        public WellGroupViewModel(IXfeAssay xfeAssay, IWellGroup wellGroup, string hostViewModel,
            bool DefaultCollapseState = false) : base(xfeAssay, wellGroup, DefaultCollapseState)
        { 
            this.hostViewModel = hostViewModel;
        }
    }
}
