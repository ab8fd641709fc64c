/*
 * Holds heat map range, colour stops, gradient and title as bindable settings, announcing changes
 * through INotifyPropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using MIRONO.Infrastructure.Commands;

namespace MIRONO.Infrastructure.Interfaces.ChartOptions
{
    public interface IHeatMapOptionsViewModelBase : INotifyPropertyChanged
    {
        double HeatMapMin { get; set; }
        double HeatMapMax { get; set; }
        int ColorStopMin { get; set; }
        int ColorStopMax { get; set; }
        int GradientStops { get; set; }
        List<Color> CurrentGradient { get; set; }
        string HeatMapTitle { get; set; }

        /// <summary>
        /// Opens the options dialog; CanShowHeatMapOptionsDialog and
        /// ExecuteShowHeatMapOptionsDialog sit beside it, each taking the object argument a command
        /// receives.
        /// </summary>
        RelayCommand ShowHeatMapOptionsDialogCommand { get; }
        bool CanShowHeatMapOptionsDialog(object arg);
        void ExecuteShowHeatMapOptionsDialog(object arg);
    }
}
