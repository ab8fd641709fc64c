/*
 * Compound record whose display text comes from CompoundName, not the inherited Name.
 */
namespace MIRONO.Client.Domain.Library
{
    public class Compound:BaseDataModel
    {
        
        public double WorkingConcentration { get; set; }
        public string WorkingUnitMeasure { get; set; }        
        public string CompoundName { get; set; }
        public string Solvent { get; set; }       
        public decimal? SolventPercentage { get; set; }

        public override string ToString()
        {
            // A Compound with a Name but a blank CompoundName displays as "".
            if (!string.IsNullOrWhiteSpace(CompoundName))
                return CompoundName;

            return "";
        }
    }
}
