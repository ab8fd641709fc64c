/*
 * Code-behind for the raw data grid view. It hides the progress bar once the value reaches the
 * maximum. It also renames the EnvironmentalTemperature column to the view model's
 * TemperatureLabel. When the grid builds a field layout, it applies per-column numeric format
 * strings from the view model as editor styles. The relabel is triggered from progress changes and
 * guarded by a flag so it runs at most once per view instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.DataPresenter.Events;
using Xfe.View.Data.ViewModel;

namespace Xfe.View.Data.View
{
    /// <summary>
    /// Interaction logic for RawData.xaml
    /// </summary>
    public partial class RawDataView
    {
        /// <summary>
        /// Set before the relabel loop runs, so only the first progress change relabels; later
        /// calls return immediately.
        /// </summary>
        private bool _labelUpdated;

        public RawDataView()
        {
            InitializeComponent();
        }

        private void RawDataProgressBar_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sender is ProgressBar progressBar)
            {
                // Both sides are rounded to int before comparing. For example, a Value of 99.6 and
                // a Maximum of 100 both give 100, so the bar hides; 99.4 gives 99, so it stays
                // visible.
                progressBar.Visibility = Convert.ToInt32(progressBar.Value) == Convert.ToInt32(progressBar.Maximum)
                    ? Visibility.Hidden
                    : Visibility.Visible;
            }

            // Called on every value change, even when the sender is not a ProgressBar.
            UpdateLabels();
        }

        private void UpdateLabels()
        {
            if (_labelUpdated)
            {
                return;
            }
            _labelUpdated = true;

            var viewModel = DataContext;
            foreach (var fieldLayout in DataGrid.FieldLayouts)
            {
                foreach (var field in fieldLayout.Fields)
                {
                    // Matched by exact field name; fields in every layout with this name get the
                    // label.
                    if (field.Name == "EnvironmentalTemperature")
                    {
                        field.Label = (viewModel as RawDataBaseViewModel).TemperatureLabel;
                    }
                }
            }
        }

        private void DataGrid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        ///     Change the format of a numeric cell in a data grid.
        ///     This function is needed since the Infragistics data grid does not allow dynamic setting of format,
        ///     therefore the database can not contain a formatting string.
        /// </summary>
        private void DataGrid_OnFieldLayoutInitialized(object sender, FieldLayoutInitializedEventArgs e)
        {
            var viewModel = DataContext as RawDataBaseViewModel;
            // Maps field names to format strings; fields absent from the map keep their default
            // editor.
            var dict = viewModel.GetNumericColumnFormats();
            // Apply styles
            foreach (var field in e.FieldLayout.Fields)
            {
                if (dict.ContainsKey(field.Name))
                {
                    var format = dict[field.Name];
                    // A null or empty format leaves the field's existing editor style untouched.
                    if (!string.IsNullOrEmpty(format))
                    {
                        // Replaces the field's editor style with a numeric editor style whose only
                        // setter is the format string.
                        var style = new Style(typeof(Infragistics.Windows.Editors.XamNumericEditor));
                        style.Setters.Add(new Setter(Infragistics.Windows.Editors.ValueEditor.FormatProperty, format));
                        field.Settings.EditorStyle = style;
                    }
                }
            }
        }
    }
}
