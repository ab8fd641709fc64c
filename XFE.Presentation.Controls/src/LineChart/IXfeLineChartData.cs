/*
 * Describes the data behind a line chart for binding: injection periods and horizontal strips as
 * observable collections, the selected measurement with its start and end, the option settings,
 * the selected data type and the source. All properties are read-only, so callers change
 * selection, highlighting and visibility only through the methods, and Refresh is also exposed.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.Practices.Prism.ViewModel;

using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

using MIRONO.Client.Domain.Controls;

namespace MIRONO.Presentation.Controls.LineChart
{
    public interface IXfeLineChartData : INotifyPropertyChanged
    {
        ObservableCollection<IDisplayPeriod> Injections { get; }

        ObservableCollection<IHorizontalDisplayStrip> HorizontalStrips { get; }

        IDisplayPeriod SelectedMeasurement { get; }

        Double MeasurementStart { get; }

        Double MeasurementEnd { get;  }

        KineticChartOptionsViewModelBase Settings { get; }

        ICalculationDataType SelectedDataType { get; }

        MIRONO.Client.Domain.SourceType LineChartSource { get; }

        /// <summary>
        /// Takes a whole group; single wells go through ToggleWellSelection instead.
        /// </summary>
        void ToggelGroupSelection(IChartGroup wellGroupViewModel);

        void ToggleWellSelection(IWellViewModel wellViewModel);

        void HighlightWell(IChartGroup wellGroupViewModel, Boolean highlight);

        void ToggleGroupVisibility(IChartGroup wellGroupViewModel);

        void Refresh();
    }
}
