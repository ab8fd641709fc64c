/*
 * Wraps one injection condition for display. It first makes sure the condition's domain model has
 * an injection for each of ports A, B, C and D, adding empty ones for any that are missing, and
 * then builds one port view model per port. Port A starts as the current port, and every port gets
 * the lock state from the base view model. Any failure goes to ExceptionHelper, and the
 * constructor still returns normally.
 */
using System;
using System.Linq;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Injections
{
    public class InjectionConditionDetailViewModel : ConditionBaseViewModel
    {
        public InjectionConditionDetailViewModel(IXfeAssay xfeAssay, InjectionCondition condition) : base(xfeAssay, condition)
        {
            try
            {
                // Each check scans the list again, so ports added by an earlier check are counted.
                // These checks change the condition that was passed in: a condition holding only A
                // and C gains empty B and D injections.
                if (condition.Injections.All(inj => inj.Port.PortLocation != PortLocations.A))
                {
                    condition.Injections.Add(new PortInjection(PortLocations.A));
                }

                if (condition.Injections.All(inj => inj.Port.PortLocation != PortLocations.B))
                {
                    condition.Injections.Add(new PortInjection(PortLocations.B));
                }

                if (condition.Injections.All(inj => inj.Port.PortLocation != PortLocations.C))
                {
                    condition.Injections.Add(new PortInjection(PortLocations.C));
                }

                if (condition.Injections.All(inj => inj.Port.PortLocation != PortLocations.D))
                {
                    condition.Injections.Add(new PortInjection(PortLocations.D));
                }

                // The checks above guarantee a match, so First cannot fail here; when a port
                // appears more than once, the earliest injection wins. IsLocked was already set by
                // the base constructor.
                PortA = new PortLocationViewModel(xfeAssay, condition.Injections.First(inj => inj.Port.PortLocation == PortLocations.A), IsLocked) { IsCurrentPort = true };
                PortB = new PortLocationViewModel(xfeAssay, condition.Injections.First(inj => inj.Port.PortLocation == PortLocations.B), IsLocked);
                PortC = new PortLocationViewModel(xfeAssay, condition.Injections.First(inj => inj.Port.PortLocation == PortLocations.C), IsLocked);
                PortD = new PortLocationViewModel(xfeAssay, condition.Injections.First(inj => inj.Port.PortLocation == PortLocations.D), IsLocked);

                // Injection Icon
                Icon = "Injection_Icon_Dark";
                Name = "Injection Condition";

            }
            catch (Exception ex)
            {
                // After a failure, the ports from the failing step on stay null, and Icon and Name
                // may be unset.
                ExceptionHelper.HandleException(ex);
            }
        }

        public PortLocationViewModel PortA { get; private set; }
        public PortLocationViewModel PortB { get; private set; }
        public PortLocationViewModel PortC { get; private set; }
        public PortLocationViewModel PortD { get; private set; }

        /// <summary>
        /// The getter reads PortA.NumInjections each time. The setter stores nothing; any
        /// assignment only raises a change notification so bindings read the getter again.
        /// </summary>
        public Int32 NumInjectionsInPortA { get { return PortA.NumInjections; }
            set
            {
                RaisePropertyChanged(() => NumInjectionsInPortA);
            }
                }

        /// <summary>
        /// Always true, whatever the condition holds.
        /// </summary>
        public bool HideAddButton
        {
            get { return true; }
        }
    }
}
