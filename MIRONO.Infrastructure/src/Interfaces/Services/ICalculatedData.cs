/*
 * Tags a calculated result with its source type and calculation type.
 */
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface ICalculatedData
    {
        SourceType SourceType { get; set; }
        CalculationType CalculationType { get; set; }
    }
}
