/*
 * Builds the header buttons of the plate-map editor the first time it loads: a numbered button for
 * each column of ColumnHeaders and a lettered button for each row of RowHeaders. A click passes
 * the header's 1-based index to the column or row selection command of a DataContext that
 * implements IPlateMapEditor. The file also holds a converter that shows an element only for a
 * positive integer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Presentation.Controls.WellPlate
{
    public partial class PlateMapEditorControl
    {
        public PlateMapEditorControl()
        {
            InitializeComponent();
            Loaded += XfePlateGrid_Loaded;
        }

        /// <summary>
        /// Loaded can fire again when the control is added back to the tree; the flag stops the
        /// header buttons from being added twice.
        /// </summary>
        private Boolean _isLoaded = false;

        void XfePlateGrid_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded)
            {
                for (var x = 0; x < ColumnHeaders.Columns; x++)
                {
                    // The label and the Tag are both 1-based: x = 0 gives "1" with Tag 1.
                    var button = new Button {Content = (x+1).ToString(System.Globalization.CultureInfo.InvariantCulture), Tag = x+1 };
                    button.Style = (Style) FindResource("AgilentPlateGridColumnHeaderButtonStyle");
                    button.Click += ColumnButton_Click;
                    ColumnHeaders.Children.Add(button);
                }

                for (var y = 0; y < RowHeaders.Rows; y++)
                {
                    // Character code 65 is 'A', so y = 0 gives "A" and y = 7 gives "H"; Tag is
                    // 1-based just as in the column headers.
                    var button = new Button { Content = ((char)(65 + y)).ToString(System.Globalization.CultureInfo.InvariantCulture), Tag=y+1};
                    button.Style = (Style)FindResource("AgilentPlateGridRowHeaderButtonStyle");
                    button.Click += RowButton_Click;
                    RowHeaders.Children.Add(button);
                }

            }

            _isLoaded = true;
        }

        private void ColumnButton_Click(Object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var viewModel = DataContext as IPlateMapEditor;
            // A click does nothing when the DataContext does not implement IPlateMapEditor.
            if (viewModel != null && button != null)
            {
                viewModel.SelectColumnCommand.Execute(button.Tag);
            }
        }

        private void RowButton_Click(Object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var viewModel = DataContext as IPlateMapEditor;
            if (viewModel != null && button!=null)
            {
                viewModel.SelectRowCommand.Execute(button.Tag);
            }
        }
    }

    public class ColumnCountToVisibilityConveter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed int: 12 gives Visible, 0 or a negative count gives
            // Collapsed, and null or any other type throws.
            return ((int)value) > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The conversion works one way only; nothing is converted back to the source.
            return null;
        }
    }
}
