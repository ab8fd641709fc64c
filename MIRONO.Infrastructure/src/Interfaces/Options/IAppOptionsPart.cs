/*
 * Contract for an application options section with header and icon strings.
 */
namespace MIRONO.Infrastructure.Interfaces.Options
{
    public interface IAppOptionsPart
    {
        string Header { get; }
        string Icon { get; }
    }
}
