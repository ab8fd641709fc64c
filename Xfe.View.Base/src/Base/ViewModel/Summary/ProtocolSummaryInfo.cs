/*
 * Value types that carry display data for one injection and its reagents. Copies still share the
 * same lists and byte arrays, because those properties hold references.
 */
using System.Collections.Generic;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Protocol;

namespace Xfe.View.Base.ViewModel.Summary
{
    public struct Injection
    {
        public string InjectionName { get; set; }
        public string Port { get; set; }
        public List<WellGroup> WellGroups { get; set; }
        public string InjectionNumber { get; set; }
        public byte[] WellBackground { get; set; }
        public List<Reagent> Reagents { get; set; }
        public PortInjection PortInjection { get; set; }
    }

    public struct Reagent
    {
        public string ReagentName { get; set; }
        public string Concentration { get; set; }
        public string ConcentrationUnits { get; set; }
        public string Solvent { get; set; }
        public string SolventPercentage { get; set; }
        public bool IsBackground { get; set; }
    }
}
