/*
 * Contract for an options section with a header and a hidden flag.
 */
namespace MIRONO.Infrastructure.Interfaces.Options
{
    public interface IXfeOptionsPart
    {
        bool IsHidden { get; }
        string Header { get; }
    }
}
