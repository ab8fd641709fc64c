/*
 * Holds the injection strategy passed in, sets the display name to a fixed label, and exposes a
 * settable collection of port-location view models that stays null until something assigns it.
 */
using System.Collections.ObjectModel;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Injections
{
    public class ConditionInjectionStrategyViewModel : ViewModelBase
    {
        private readonly InjectionStrategy _strategy;
        public ConditionInjectionStrategyViewModel(InjectionStrategy strategy) 
        {
            _strategy = strategy;
            Name = "XF Injections";
        }
        public ObservableCollection<PortLocationViewModel> PortLocations { get; set; }
    }
}
