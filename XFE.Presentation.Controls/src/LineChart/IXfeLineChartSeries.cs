/*
 * Describes one line series of a chart: selection, enabled and hover flags, group name and colour,
 * a key, the measurement with its start and end, group CV, SD and mean, the current data point and
 * the full list of points.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.Practices.Prism.ViewModel;

using MIRONO.Client.Domain;
using Assay = MIRONO.Client.Domain.Assay.Data;

namespace MIRONO.Presentation.Controls.LineChart
{
    public interface IXfeLineChartSeries : INotifyPropertyChanged
    {
        Boolean IsSelected{ get; set; }
        Boolean IsEnabled{ get; set; }
        Boolean IsHover{ get; set; }
        String GroupName{ get; set; }
        Byte[] GroupColor { get; }

        Int32 Key { get; }

        Int32 Measurement { get; set; }
        Double MeasurementStart { get; }
        Double MeasurementEnd { get; }

        Double GroupCV { get; set; }
        Double GroupSD { get; set; }
        Double GroupMean { get; set; }
        Assay.DataPoint CurrentMeasurement{ get; }
        /// <summary>
        /// An observable collection lets a chart follow points as they are added or removed without
        /// replacing the list.
        /// </summary>
        ObservableCollection<Assay.DataPoint> Data{ get; }
    }
}
