/*
 * Describes one bindable bar of a chart: an identifying key, group colour bytes, title and well
 * name, visibility, selection and highlight flags, and the data point the bar draws.
 */
using System;
using System.ComponentModel;
using Microsoft.Practices.Prism.ViewModel;

using MIRONO.Client.Domain.Assay.Data;

namespace MIRONO.Presentation.Controls.BarChart
{
    public interface IXfeBarChartData : INotifyPropertyChanged
    {
        Int32 Key { get; set; }
        Byte[] GroupColor { get; set; }
        String Title { get; set; }
        String WellName { get; set; }
        /// <summary>
        /// Read-only, because implementations derive it from the data point rather than store it.
        /// </summary>
        Int32 Measurement { get; }
        Boolean IsVisible { get; set; }
        Boolean IsSelected { get; set; }
        Boolean IsHighlight { get; set; }

        DataPoint BarChartData { get; }
    }
}
