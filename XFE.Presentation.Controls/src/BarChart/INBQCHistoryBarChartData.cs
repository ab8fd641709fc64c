/*
 * Describes one bar of a history bar chart as a bindable item: its key, colour bytes and title,
 * visibility, selection and highlight flags, the read-only data point it draws, and chart and axis
 * titles.
 */
using System;
using System.ComponentModel;
using Microsoft.Practices.Prism.ViewModel;

using MIRONO.Client.Domain.Assay.Data;

namespace MIRONO.Presentation.Controls.BarChart
{
    public interface INBQCHistoryBarChartData : INotifyPropertyChanged
    {
        Int32 Key { get; set; }
        Byte[] Color { get; set; }
        String Title { get; set; }
        Boolean IsVisible { get; set; }
        Boolean IsSelected { get; set; }
        Boolean IsHighlight { get; set; }

        DataPoint BarChartData { get; }

        #region chart properties
        /// <summary>
        /// Each item carries the titles for the whole chart and its axis, not just for its own bar.
        /// </summary>
        String ChartTitle { get; set; }
        String ChartAxisTitle { get; set; }
        #endregion
    }
}
