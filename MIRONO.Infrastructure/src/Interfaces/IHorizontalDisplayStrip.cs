/*
 * A notifying strip with a name, a tag, an integer border type, and a start and end that are both
 * settable, unlike the read-only End of IDisplayPeriod.
 */
using System.ComponentModel;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IHorizontalDisplayStrip : INotifyPropertyChanged
    {
        string Name { get; set; }
        string DisplayName { get; set; }
        string Description { get; }
        double Start { get; set; }
        double End { get; set; }
        object Tag { get; }
        int BorderType { get; set; }
    }
}
