/*
 * Pretreatment record with the same compound and solvent fields as Compound, plus Details.
 */
namespace MIRONO.Client.Domain.Library
{
    public class Pretreatment : BaseDataModel
    {       
        public double? Concentration { get; set; }
        public string ConcentrationUnit { get; set; }
        public string CompoundName { get; set; }
        public string Solvent { get; set; }
        public decimal? SolventPercentage { get; set; }    
        public string Details { get; set; }
        public override string ToString()
        {
            // Displays Name, not CompoundName, the opposite choice to Compound.
            if (!string.IsNullOrWhiteSpace(Name))
                return Name;

            return "";
        }
    }
}
