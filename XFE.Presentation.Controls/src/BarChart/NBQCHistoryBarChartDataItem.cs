/*
 * Holds one bar-chart entry's display data plus visibility, selection and highlight flags, raising
 * change notifications through NotificationObject only when a flag's value actually changes. The
 * DataPoint is built once in the constructor and cannot be replaced from outside, while Select and
 * Toggle flip their flags so a second call undoes the first.
 */
using Microsoft.Practices.Prism.ViewModel;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;

namespace MIRONO.Presentation.Controls.BarChart
{
    public class NBQCHistoryBarChartDataItem : NotificationObject, INBQCHistoryBarChartData
    {
        private bool _isVisible;
        private bool _isSelected;
        private bool _isHighlight;

        public @NBQCHistoryBarChartDataItem()
        {
            // Every item starts with a DataPoint, so BarChartData is never null, and the private
            // setter keeps other code from swapping it.
            BarChartData = new DataPoint(0, 0, 0d, 0d, 0d, 0d, -1d, "", true, false);
        }

        public DataPoint BarChartData { get; private set; }

        public int Key { get; set; }
        public byte[] Color { get; set; }
        public string Title { get; set; }
        public string ChartTitle { get; set; }
        public string ChartAxisTitle { get; set; }

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                // Returning early on an unchanged value suppresses redundant PropertyChanged
                // events; the other two flags use the same guard.
                if (_isVisible == value) return;

                _isVisible = value;
                RaisePropertyChanged(() => IsVisible);
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value) return;

                _isSelected = value;
                RaisePropertyChanged(() => IsSelected);
            }
        }

        public bool IsHighlight
        {
            get { return _isHighlight; }
            set
            {
                if (_isHighlight == value) return;

                _isHighlight = value;
                RaisePropertyChanged(() => IsHighlight);
            }
        }

        public SourceType BarChartSource { get; set; }

        public void Highlight(bool highlight)
        {
            IsSelected = highlight;
        }

        public void Select()
        {
            // Repeated calls alternate: from false, one call sets true and raises one
            // notification, the next restores false.
            IsSelected = !IsSelected;
        }

        public void Toggle()
        {
            // toggles the barchart item visibility
            IsVisible = !IsVisible;
        }
    }
}
