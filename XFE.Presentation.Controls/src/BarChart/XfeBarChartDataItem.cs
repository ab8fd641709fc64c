/*
 * Implements a bar-chart item as a Prism notification object. Its three flags raise
 * PropertyChanged only when their value really changes, while key, colour, titles and source are
 * plain properties that raise nothing. The data point is created once in the constructor and
 * cannot be replaced from outside, so Measurement always reads from that same point.
 */
using System;
using Microsoft.Practices.Prism.ViewModel;
using MIRONO.Client.Domain;
using Assay = MIRONO.Client.Domain.Assay.Data;

namespace MIRONO.Presentation.Controls.BarChart
{
    public class XfeBarChartDataItem : NotificationObject, IXfeBarChartData
    {
        private bool _isVisible = false;
        private bool _isSelected = false;
        private bool _isHighlight = false;

        public XfeBarChartDataItem()
        {
            // Starts every item with a fixed placeholder data point, so BarChartData and
            // Measurement are usable before any real data arrives.
            this.BarChartData = new Assay.DataPoint(0, 0, 0, 0, 0, 0, -1, "", true, false);
            IsVisible = true;
        }

        public Int32 Key { get; set; }

        public Byte[] GroupColor { get; set; }
        public String Title { get; set; }
        public String WellName { get; set; }
        /// <summary>
        /// Adds one to the data point's period: a MeasurementPeriod of 0 gives 1, and one of 2
        /// gives 3.
        /// </summary>
        public Int32 Measurement { get { return this.BarChartData.MeasurementPeriod + 1; } }

        public Boolean IsVisible
        {
            get { return _isVisible; }
            set
            {
                // Returns early on an unchanged value, so bindings are not notified needlessly.
                if (_isVisible == value)
                    return;

                _isVisible = value;
                this.RaisePropertyChanged(() => this.IsVisible);
            }
        }

        public Boolean IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                    return;

                _isSelected = value;
                this.RaisePropertyChanged(() => this.IsSelected);
            }
        }

        public Boolean IsHighlight
        {
            get { return _isHighlight; }
            set
            {
                if (_isHighlight == value)
                    return;

                _isHighlight = value;
                this.RaisePropertyChanged(() => this.IsHighlight);
            }
        }


        public SourceType BarChartSource { get; set; }
        public Assay.DataPoint BarChartData { get; private set; }

        public void Highlight(Boolean highlight) { IsSelected = highlight; }
        /// <summary>
        /// Flips the selection on each call instead of setting it to a given value.
        /// </summary>
        public void Select() { IsSelected = !IsSelected; }
        public void Toggle() { IsVisible = !IsVisible; }
    }
}
