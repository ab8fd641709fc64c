/*
 * Exposes a heat map's value range, colour-stop range, gradient stop count, colour list and title,
 * plus an IHeatMapOptionsViewModelBase settings object that declares those same members.
 */
using MIRONO.Infrastructure.Interfaces.ChartOptions;
using System.Collections.Generic;
using System.Windows.Media;

namespace MIRONO.Infrastructure.Interfaces.Assay
{
    public interface IHeatMapViewVisualization
    {
        double HeatMapMin { get; set; }
        double HeatMapMax { get; set; }
        int ColorStopMin { get; set; }
        int ColorStopMax { get; set; }
        int GradientStops { get; set; }
        List<Color> CurrentGradient { get; set; }
        IHeatMapOptionsViewModelBase HeatMapSettings { get; set; }
        string HeatMapTitle { get; set; }
    }
}
