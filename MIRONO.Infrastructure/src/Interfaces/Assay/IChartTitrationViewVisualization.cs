/*
 * Extends the chart visualization contract with a second options set, DoseSettings, beside the
 * inherited Settings.
 */
using MIRONO.Infrastructure.Interfaces.ChartOptions;

namespace MIRONO.Infrastructure.Interfaces.Assay
{
    public interface IChartTitrationViewVisualization: IChartViewVisualization
    {
        IKineticChartOptionsViewModelBase DoseSettings { get; }
    }
}
