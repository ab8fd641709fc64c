/*
 * Analyze-desktop frame view model that exposes only a read-only property-pane flag, with change
 * notification inherited from INotifyPropertyChanged.
 */
using Microsoft.Practices.Prism.Commands;
using System.ComponentModel;
using System.Windows;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Helpers;
using System.Xml.Serialization;
using System.Windows.Controls;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IAnalyzeDesktopFrameViewModel : INotifyPropertyChanged
    {
        bool IsPropertyPaneActive { get; }
    }
}
