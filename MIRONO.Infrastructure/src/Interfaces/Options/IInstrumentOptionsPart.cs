/*
 * Contract for an instrument options section with header and icon strings.
 */
namespace MIRONO.Infrastructure.Interfaces.Options
{
    public interface IInstrumentOptionsPart
    {
        string Header { get; }
        string Icon { get; }
    }
}
