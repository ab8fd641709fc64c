/*
 * Manages the injection conditions of an injection strategy. It wraps each condition in a detail
 * view model, creates conditions with default names, builds conditions from imported per-group CSV
 * rows, and duplicates existing ones under a starred name. The create paths pass each new
 * condition to AddCondition(condition) and then call base.AddCondition(). CSV import turns text
 * fields into numbers and maps plain-letter micro units to the µ symbol. A duplicate is a deep
 * copy of every port and its contents, so editing the copy leaves the source unchanged.
 */
using System;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Client.Domain.Assay.Protocol;
using System.Linq.Expressions;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Diagnostics;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Injections
{
    public class InjectionStrategyViewModel : StrategyBaseViewModel
    {
        public InjectionStrategyViewModel(MIRONO.Infrastructure.Interfaces.IXfeAssay IXfeAssay, InjectionStrategy injectionStrategy)
            : base(IXfeAssay, injectionStrategy)
        {
            Icon = "Injection_Strategies_Icon";
            Name = "Injection Strategies";
        }

        protected override ConditionBaseViewModel GetViewModel(ConditionBase condition)
        {
            // The as cast hands null to the detail view model for any condition that is not an
            // InjectionCondition.
            return new InjectionConditionDetailViewModel(Assay, (condition as InjectionCondition));
        }

        private InjectionConditionDetailViewModel _selectedInjection;
        public InjectionConditionDetailViewModel SelectedInjection
        {
            get { return _selectedInjection; }
            set
            {
                // Assigning the same instance again raises no change notification.
                if (_selectedInjection == value)
                    return;
                _selectedInjection = value;

                RaisePropertyChanged(() => SelectedInjection);
            }
        }


        public override void AddCondition()
        {
            // The name comes from GetNextDefaultConditionName with this prefix, unlike the CSV and
            // default paths, which use names as given.
            var newInjection = new InjectionCondition { ConditionName = GetNextDefaultConditionName("Inj. Strategy ") };
            AddCondition(newInjection);
            
            base.AddCondition();
        }

        /// <summary>
        /// Builds an injection condition with ports A to D from one imported row, registers it, and
        /// returns it. A row named "Background" gives null, and nothing is added.
        /// </summary>
        public InjectionCondition AddCSVCondition(GroupData inject)
        {

        
            var name = "Inj. Strategy ";
            // An empty or null InjName keeps the bare prefix, trailing space included, as the full
            // condition name.
            if (!String.IsNullOrEmpty(inject.InjName))
            {
                name = inject.InjName;
            }

            // This check runs before any object is created, so a background row leaves the
            // strategy unchanged.
            if (inject.InjName == "Background")
            {
                return null;
            }

            var newInjection = new InjectionCondition { ConditionName = name,  };


            // port A

            var portContentA = new PortContent();

            // Ports B, C and D below repeat this same block with their own columns.
            portContentA.PortLocation = PortLocations.A;
            portContentA.ReagentName = inject.A_Compound;
            portContentA.IsLocked = inject.IsLocked;
            if(!String.IsNullOrEmpty(inject.A_Concentration))
            {
                // The text is parsed with the current culture. A non-numeric string throws
                // FormatException out of this method, because nothing here catches it.
                portContentA.PortConcentration =Convert.ToDouble(inject.A_Concentration);
            }
            // For example, a file value of "uM" is stored as "µM".
            portContentA.PortConcentrationUnit = CleanUnit( inject.A_Unit);
            portContentA.Solvent = inject.A_Solvent;
            if (!String.IsNullOrEmpty(inject.A_SolventPercent))
            {
                portContentA.SolventPercentage = Convert.ToDecimal(inject.A_SolventPercent);
            }

            var portA = new PortInjection( PortLocations.A);
            
            // Only a null compound skips the content; an empty string is still added. The port
            // itself is always added, so every imported condition has exactly four ports.
            if(portContentA.ReagentName != null)
                portA.PortContents.Add(portContentA);
            
            newInjection.Injections.Add(portA);

            // port B

            var portContentB = new PortContent();

            portContentB.PortLocation = PortLocations.B;
            portContentB.ReagentName = inject.B_Compound;
            portContentB.IsLocked = inject.IsLocked;
            if(!String.IsNullOrEmpty(inject.B_Concentration))
            {
               portContentB.PortConcentration =Convert.ToDouble(inject.B_Concentration);
            }
            portContentB.PortConcentrationUnit = CleanUnit(inject.B_Unit);
            portContentB.Solvent = inject.B_Solvent;
            if (!String.IsNullOrEmpty(inject.B_SolventPercent))
            {
                portContentB.SolventPercentage = Convert.ToDecimal(inject.B_SolventPercent);
            }

            var portB = new PortInjection( PortLocations.B);

            if(portContentB.ReagentName != null)
                portB.PortContents.Add(portContentB);
            
            newInjection.Injections.Add(portB);

            // port C

            var portContentC = new PortContent();

            portContentC.PortLocation = PortLocations.C;
            portContentC.ReagentName = inject.C_Compound;
            portContentC.IsLocked = inject.IsLocked;
            if(!String.IsNullOrEmpty(inject.C_Concentration))
            {
                 portContentC.PortConcentration =Convert.ToDouble(inject.C_Concentration);
            }
            portContentC.PortConcentrationUnit = CleanUnit(inject.C_Unit);
            portContentC.Solvent = inject.C_Solvent;
            if (!String.IsNullOrEmpty(inject.C_SolventPercent))
            {
                 portContentC.SolventPercentage = Convert.ToDecimal(inject.C_SolventPercent);
            }

            var portC = new PortInjection( PortLocations.C);
            
            if(portContentC.ReagentName != null)
                portC.PortContents.Add(portContentC);
            
            newInjection.Injections.Add(portC);

            // port D

            var portContentD = new PortContent();

            portContentD.PortLocation = PortLocations.D;
            portContentD.ReagentName = inject.D_Compound;
            portContentD.IsLocked = inject.IsLocked;
            if(!String.IsNullOrEmpty(inject.D_Concentration))
            {
                portContentD.PortConcentration =Convert.ToDouble(inject.D_Concentration);
            }
            portContentD.PortConcentrationUnit = CleanUnit(inject.D_Unit);
            portContentD.Solvent = inject.D_Solvent;
            if (!String.IsNullOrEmpty(inject.D_SolventPercent))
            {
                portContentD.SolventPercentage =  Convert.ToDecimal(inject.D_SolventPercent);
            }

            var portD = new PortInjection( PortLocations.D);
            
            if(portContentD.ReagentName != null)
                portD.PortContents.Add(portContentD);
            
            newInjection.Injections.Add(portD);

            // The lock flag is set on the condition as well as on each port content above.
            newInjection.IsLocked = inject.IsLocked;

            // Registration happens only after all four ports are built.
            AddCondition(newInjection);
            base.AddCondition();
            return newInjection;
        }

          
        /// <summary>
        /// Uses injName exactly as given, with no check against existing names.
        /// </summary>
        public InjectionCondition AddDefaultCondition(string injName)
        {
            var newInjection = new InjectionCondition { ConditionName = injName };
            AddCondition(newInjection);

            base.AddCondition();
            return newInjection;
        }


        /// <summary>
        /// Matches exactly and is case-sensitive: "uM" becomes "µM" and "ug/ml" becomes "µg/ml".
        /// "UM", null and every other value come back unchanged.
        /// </summary>
        public string CleanUnit(string fileValue)
        {
            if (fileValue == "uM")
                return "µM";
            if (fileValue == "ug/ml")
                return "µg/ml";

            return fileValue;
           
        }
        /// <summary>
        /// Appends "*" and recurses while a condition already has that name. For example, with "Inj
        /// 1" and "Inj 1*" present, "Inj 1" gives "Inj 1**". Names are checked against the assay's
        /// injection strategy conditions.
        /// </summary>
        private string GetNewName(string name)
        {
            var variation = name + "*";
            foreach (ConditionBase condition in Assay.AssayStrategies.InjectionStrategy.Conditions)
            {
                if (condition.ConditionName == variation)
                {
                    variation = GetNewName(variation);
                }
            }
            return variation;
        }   
        

        /// <summary>
        /// A condition that is not an InjectionCondition is ignored.
        /// </summary>
        public override void DuplicateCondition( ConditionBase condition)
        {
            var source =  condition as InjectionCondition;
            if (source != null)
            {
                var variation = GetNewName(condition.ConditionName);
                var newInjectionCondition = new InjectionCondition { ConditionName = variation };                
                // Clearing the list means the copy holds only the ports copied from the source
                // below.
                newInjectionCondition.Injections.Clear();
                foreach (var inport in source.Injections)
                {
                    // Each port keeps its location, volume and volume unit. Its contents are
                    // rebuilt as new objects, so the two conditions share no port or content
                    // instances.
                    var newInjection = new PortInjection(inport.Port.PortLocation){Volume =inport.Volume, VolumeUnit = inport.VolumeUnit};
                    foreach (var content in inport.PortContents)
                    {
                        newInjection.PortContents.Add(new PortContent()
                        {
                            PortLocation = content.PortLocation,
                            PortConcentration = content.PortConcentration,
                            PortContentName = content.PortContentName,
                            PortConcentrationUnit = content.PortConcentrationUnit,
                            Solvent = content.Solvent,
                            SolventPercentage = content.SolventPercentage,
                            ReagentName = content.ReagentName
                        });
                    }
                    newInjectionCondition.Injections.Add(newInjection);
                }
                AddCondition(newInjectionCondition);
            }
        }
    }
}
