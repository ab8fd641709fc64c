/*
 * Builds the summary of one cartridge port for a port-summary view: the injections that use the
 * port, the plate wells tagged with the injection that reaches them, and radio-button entries for
 * every cartridge port with this one selected. Refresh rebuilds everything in a fixed order: the
 * background entry "B" is added first, then the numbered port injections, and only then the wells,
 * because well tagging reads the finished Injections list. The constructor calls Refresh once, and
 * Dispose empties the wells and injections lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Base.ViewModel.Summary
{
    public class PlatePortLocationSummary : AssayBaseViewModel, IDisposable
    {
        /// <summary>
        /// The port this summary describes; PortName, PortVolume and the injection filtering all
        /// read it.
        /// </summary>
        private readonly PortInfo _portInfo;
        /// <summary>
        /// Filled by LoadInjections with one entry per cartridge port, marked selected when its
        /// location equals this port's.
        /// </summary>
        private readonly List<PortSelectionInfo> _portSelectionInfo;

        public PlatePortLocationSummary(IXfeAssay xfeAssay, PortInfo portInfo) : base(xfeAssay)
        {
            _portInfo = portInfo;
            _portSelectionInfo = new List<PortSelectionInfo>();

            Wells = new List<WellInfo>();
            Injections = new List<Injection>();
            // Must follow the list creation above, because Refresh clears and fills those lists.
            Refresh();
        }

        /// <summary>
        /// Clears the wells and injections.
        /// </summary>
        public override void Dispose()
        {
            // Exceptions while clearing are handed to ExceptionHelper rather than thrown out of
            // Dispose.
            try
            {
                if (Wells != null)
                {
                    Wells.Clear();
                }
                if (Injections != null)
                {
                    Injections.Clear();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the ports.
        /// </summary>
        public List<PortInfo> Ports
        {
            get { return Assay.Cartridge.Ports; }
        }

        /// <summary>
        /// Returns the list of injections displayed in the port summary.
        /// </summary>
        public List<Injection> Injections { get; private set; }
        public List<WellInfo> Wells { get; set; }


        /// <summary>
        /// Returns the name of the port location.
        /// </summary>
        public string PortName
        {
            get { return _portInfo.PortLocation.ToString(); }
        }

        /// <summary>
        /// Returns a list of port selection info instances (aka, port radio buttons)
        /// </summary>
        public List<PortSelectionInfo> PortSelections
        {
            get { return _portSelectionInfo; }
        }

        /// <summary>
        /// Refreshes the information that this class exposes.
        /// </summary>
        public void Refresh()
        {
            // Wells is not cleared here because LoadWells clears it itself.
            Injections.Clear();
            PortSelections.Clear();
            LoadBackgroundWells();
            LoadInjections();
            LoadWells();
            // IsPortInUse and PortVolume are computed properties, so bound views are told to read
            // them again after the lists change.
            RaisePropertyChanged(() => IsPortInUse);
            RaisePropertyChanged(() => PortVolume);
        }


        /// <summary>
        /// Loads the wells 
        /// </summary>
        private void LoadWells()
        {
            Wells.Clear();
            // One WellInfo per plate well, in the plate's own order.
            foreach (var v in Assay.Plate.Wells)
            {
                Wells.Add(new WellInfo { Well = v });
            }

            //Load injection numbers for wells 
            foreach (var inject in Injections)
            {

                foreach (var well in Wells)
                {
                    // Groups are matched by Ordinal, and later injections overwrite earlier ones:
                    // a well tagged "B" by the background entry, or by injection "1", ends with
                    // "2" if its group also belongs to injection 2. Wells without a parent group
                    // keep no number.
                    if (well.Well.ParentGroup != null &&
                        inject.WellGroups.Any(g => g != null && well.Well.ParentGroup != null && g.Ordinal == well.Well.ParentGroup.Ordinal))
                    {
                        well.InjectionNumber = inject.InjectionNumber;                        
                    }

                }
            }
        }


        /// <summary>
        /// Loads a list of injections that are displayed in port summary
        /// </summary>
        private void LoadInjections()
        {
            // This return, and the later one taken when no InjectionInstruction lists this port,
            // both leave only the background entry in Injections and PortSelections empty.
            if (Assay.AssayStrategies == null || Assay.AssayStrategies.InjectionStrategy == null || Assay.AssayStrategies.InjectionStrategy.Conditions == null)
            {
                return;
            }


            //does the port location show up in any injections
            if (!Assay.Protocol.Instructions.OfType<InjectionInstruction>().Any(inj => inj.AssociatedPorts.Any(p => p == _portInfo.PortLocation)))
                return;


            // Numbers go 1, 2, 3 and advance only when an injection finds a condition, so the
            // sequence has no gaps.
            var injectionsIndex = 1;
            // Collects the injections of every condition that target this port and have contents,
            // then drops duplicates as judged by ComparePortInjections, so an injection shared by
            // several conditions yields one entry.
            foreach (var portInj in InjectionHelper.Distinct(
                (from cond in Assay.AssayStrategies.InjectionStrategy.Conditions.Cast<InjectionCondition>()
                 from inj in cond.Injections
                 where
                     (inj.Port.PortLocation == _portInfo.PortLocation) &&
                     (inj.PortContents.Count > 0)
                 select inj).ToList(), InjectionHelper.ComparePortInjections).ToList())
            {
                // Finds every condition that contains an injection equal to this one, so a single
                // summary entry can cover groups from several conditions.
                var conds = (from c in Assay.AssayStrategies.InjectionStrategy.Conditions.Cast<InjectionCondition>()
                             from inj in c.Injections
                             where
                                 InjectionHelper.ComparePortInjections(portInj, inj)
                             select c).ToList();

                if (conds.Any())
                {
                    // WellGroups holds each assay group whose InjectionCondition Id matches one of
                    // those conditions; groups without a condition are skipped.
                    var injection = new Injection
                    {
                        InjectionNumber = injectionsIndex++.ToString(CultureInfo.InvariantCulture),
                        Reagents = new List<Reagent>(),
                        PortInjection = portInj,
                        Port = _portInfo.PortLocation.ToString(),
                        WellGroups = (from inj in conds
                                      from grp in Assay.Groups
                                      select new { c = inj, g = grp }
                            into all
                                      where all.g.InjectionCondition != null && all.g.InjectionCondition.Id == all.c.Id
                                      select all.g).ToList()
                    };

                    foreach (var ap in portInj.PortContents)
                    {
                        injection.Reagents.Add(AddReagent(ap));
                    }

                    Injections.Add(injection);
                }
            }

            // Reached only when neither early return above was taken.
            Assay.Cartridge.Ports.ForEach(x => _portSelectionInfo.Add(new PortSelectionInfo(x, x.PortLocation == _portInfo.PortLocation)));
        }


        /// <summary>
        /// Loads a list of background wells that are displayed in port summary
        /// </summary>
        private void LoadBackgroundWells()
        {
            // Port is null, so this entry never counts toward IsPortInUse. If no group is marked
            // background, WellGroups holds a null entry, which the null check on g in LoadWells
            // skips.
            var injection = new Injection
            {
                InjectionNumber = "B",
                Port = null,
                PortInjection = null,
                Reagents = new List<Reagent>
                            {
                                new Reagent
                                    {
                                        ReagentName = "Background Well",
                                        IsBackground = true                                        
                                    }
                            }
                ,
                WellGroups = new List<WellGroup> { Assay.Groups.FirstOrDefault(g => g.IsBackground) }
            };

            Injections.Add(injection);
        }

        private Reagent AddReagent(PortContent contents)
        {

            // Missing values stay as empty strings rather than null.
            string unformattedConcentration = "";
            string unformattedDilutantPercentage = "";

            if (contents.PortConcentration != null)
            {
                double concentration = (double)contents.PortConcentration;
                // "N" uses the current thread culture's group separator and default decimal
                // digits; for example, 1234.5 becomes "1,234.50" under en-US.
                unformattedConcentration = concentration.ToString("N", System.Threading.Thread.CurrentThread.CurrentCulture);
            }

            if (contents.SolventPercentage != null)
            {
                decimal dilutantPercentage = (decimal)contents.SolventPercentage;
                // Formatted the same way as the concentration; for example, 5 becomes "5.00" under
                // en-US.
                unformattedDilutantPercentage = dilutantPercentage.ToString("N", System.Threading.Thread.CurrentThread.CurrentCulture);
            }


            return new Reagent
            {
                ReagentName = contents.ReagentName,
                Concentration = unformattedConcentration,
                ConcentrationUnits = contents.PortConcentrationUnit,
                Solvent = contents.Solvent,
                SolventPercentage = unformattedDilutantPercentage
            };
        }

        /// <summary>
        /// Determines if a port has any contents to dispense.
        /// </summary>
        public bool IsPortInUse
        {
            // True only when at least one injection besides the background entry, whose Port is
            // null, was added.
            get { return Injections.Any(i => i.Port != null); }
        }

        /// <summary>
        /// Determines the number of rows the plate has
        /// </summary>
        public int RowCount { get { return Assay.Plate.RowCount; } }

        /// <summary>
        /// Determines the number of columns the plate has
        /// </summary>
        public int ColumnCount { get { return Assay.Plate.ColumnCount; } }

        /// <summary>
        /// Returns the port volume.
        /// </summary>
        public decimal? PortVolume
        {
            // Passes the port's stored volume through unchanged, including null.
            get { return _portInfo.PortVolume; }
        }

    }
}
