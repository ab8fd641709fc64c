/*
 * Describes a selectable calculation data type: name, description, icon, availability, level and
 * percentage labelling, its CalculationType and analyte, and error and warning flags.
 */
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface ICalculationDataType
    {
        string Name { get; }
        string Description { get; }
        string Icon { get; }
        bool IsAvailable { get; set; }
        bool IsLevel { get; }
        string PercentageLabel { get; }
        CalculationType CalculationType { get; set; }
        CalculationType Analyte { get; }
        bool HasErrors { get; set; }
        bool HasWarnings { get; set; }
    }
}
