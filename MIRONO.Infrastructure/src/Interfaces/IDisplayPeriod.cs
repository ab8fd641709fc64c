/*
 * A period placed on a timeline that raises change notifications for binding. It carries names,
 * position indexes, protocol and cycle references, and state flags such as occurred, injection,
 * baseline and estimated. A WPF Thickness positions its label.
 */
using System.ComponentModel;
using System.Windows;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IDisplayPeriod : INotifyPropertyChanged
    {
        int DisplayIndex { get; }
        int IndexPosition { get; }
        string Name { get; set; }
        string DisplayName { get; set; }
        string Description { get; }
        double Start { get; set; }
        Thickness LabelMargin { get; set; }
        /// <summary>
        /// End has no setter, so callers reposition a period through Start and Duration.
        /// </summary>
        double End { get; }
        double Duration { get; set; }
        object Tag { get; }
        int DisplayOption { get; set; }
        bool HasOccurred { get; set; }
        bool IsInjection { get; set; }
        int ProtocolIndex { get; }
        int CycleCommand { get; }
        bool IsSelected { get; set; }
        bool IsBaseline { get; set; }
        bool IsEnabled { get; }
        bool IsEstimated { get; set; }
    }
}
