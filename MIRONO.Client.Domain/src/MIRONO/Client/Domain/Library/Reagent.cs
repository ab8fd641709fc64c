/*
 * Reagent record; it keeps the base ToString, so it displays its Name or "".
 */
namespace MIRONO.Client.Domain.Library
{
    public class Reagent : BaseDataModel
    {
        public string ReagentName { get; set; }
        public string PortConcentrationUnit { get; set; }
        public double? PortConcentration { get; set; }
        public string Solvent { get; set; }
        public decimal? SolventPercentage { get; set; }   
    }
}
