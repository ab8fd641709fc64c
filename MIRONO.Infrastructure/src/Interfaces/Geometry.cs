/*
 * Read-only descriptions of two things: an analyte configuration, with its analyte and channel
 * counts, descriptor names and integer addresses, and a plate position given as a row and a
 * column.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public interface IXfeAnalyteConfiguration
    {
        string AnalyteConfigurationName { get; }
        int NumberOfAnalytes { get; }
        int NumberOfChannelsPerAnalyte { get; }
        System.Collections.Generic.IList<string> Descriptors { get; }
        System.Collections.Generic.IList<int> Addresses{ get; }
    }
}
namespace MIRONO.Infrastructure.Interfaces
{
    public interface IXfePoint2D
    {
        int Row { get; }
        int Column { get; }
    }
}
