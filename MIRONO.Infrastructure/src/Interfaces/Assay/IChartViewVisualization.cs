/*
 * Chart selection state that a chart view exposes. Each Available collection holds the choices,
 * and the matching Selected property holds the current pick: display mode, data type, data mode,
 * and the second-axis analyte drawn from AvailableY2DataTypes. The data type and data mode choices
 * are ObservableCollections, so bound lists follow additions and removals. Display modes come as a
 * plain List. Settings carries the chart options.
 */
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces.ChartOptions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;

namespace MIRONO.Infrastructure.Interfaces.Assay
{
    public interface IChartViewVisualization  
    {
        /// <summary>
        /// A separate property from SelectectedDisplayMode, so the bar chart keeps its own display
        /// mode.
        /// </summary>
        DisplayMode SelectectedBarChartDisplayMode { get; set; }
        List<DisplayMode> AvailableDisplayModes { get; }
        ObservableCollection<ICalculationDataType> AvailableDataTypes { get; }
        ObservableCollection<DataMode> AvailableDataModes { get; }
        ObservableCollection<ICalculationDataType> AvailableY2DataTypes { get; }
        DisplayMode SelectectedDisplayMode { get; set; }
        ICalculationDataType SelectedDataType { get; set; }
        DataMode SelectedDataMode { get; set; }
        ICalculationDataType SelectedAnalyteY2 { get; set; }
        IKineticChartOptionsViewModelBase Settings { get; }
        bool BarChartShowErrorBars { get; set; }
        
    }
}
