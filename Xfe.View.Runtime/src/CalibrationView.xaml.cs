/*
 * Builds the header cells of a calibration grid in code. It adds one bordered, numbered label for
 * each column of ColumnHeaders and one bordered, lettered label for each row of RowHeaders. Both
 * Loaded and LayoutUpdated call SetupGrid, and the build runs on whichever event first sees
 * ColumnHeaders.Columns above zero. The _isLoaded flag then blocks later runs, so the headers are
 * added once even though LayoutUpdated fires after every layout pass. Exceptions from either
 * handler go to ExceptionHelper instead of propagating.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MIRONO.Infrastructure.Diagnostics;

namespace Xfe.View.Runtime
{

    /// <summary>
    /// Interaction logic for CalibrationView.xaml
    /// </summary>
    public partial class CalibrationView
    {

        /// <summary>
        /// Becomes true once the headers are built and is never reset, so the headers are not
        /// rebuilt if the column or row counts change later.
        /// </summary>
        private bool _isLoaded;
        public CalibrationView()
        {

            InitializeComponent();

            Loaded += CalibrationViewLoaded;
            // This runs on every layout pass; after the first successful build it only checks the
            // flag.
            LayoutUpdated += CalibrationView_LayoutUpdated;
        }

        private void CalibrationView_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                SetupGrid();
            }
            catch (Exception exception)
            {

                ExceptionHelper.HandleException(exception);
            }
        }

        private void CalibrationViewLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SetupGrid();
            }
            catch (Exception exception)
            {

                ExceptionHelper.HandleException(exception);
            }
        }

        private void SetupGrid()
        {
            // With zero columns nothing is built and the flag stays false, so a later event
            // retries. The row count is not checked: with zero rows, the row loop adds nothing but
            // the flag is still set.
            if (!_isLoaded && ColumnHeaders.Columns > 0)
            {
                var borderColor = Color.FromRgb(193, 198, 200);
                var colHeadFontColor = Color.FromRgb(56, 67, 80);

                for (int i = 0; i < ColumnHeaders.Columns; i++)
                {
                    var border = new Border
                    {
                        BorderThickness = new Thickness(1),
                        BorderBrush = new SolidColorBrush(borderColor),
                        Margin = new Thickness(0, 0, -1, -1),
                    };
                    var colNumberLabel = new TextBlock
                    {
                        Text = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Tag = "C" + (i + 1),
                        TextAlignment = TextAlignment.Center,
                        FontWeight = FontWeights.Bold,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 20,
                        Foreground = new SolidColorBrush(colHeadFontColor)
                    };
                    border.Child = colNumberLabel;
                    ColumnHeaders.Children.Add(border);
                    colNumberLabel.Margin = new Thickness(1);

                }


                for (int i = 0; i < RowHeaders.Rows; i++)
                {

                    var border = new Border
                    {
                        BorderThickness = new Thickness(1),
                        BorderBrush = new SolidColorBrush(borderColor),
                        Margin = new Thickness(0, 0, -1, -1),
                    };
                    var rowLetterLabel = new TextBlock
                    {
                        Text = ((char)(65 + i)).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Tag = "R" + (i + 1),
                        TextAlignment = TextAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontWeight = FontWeights.Bold,
                        FontSize = 20,
                        Foreground = new SolidColorBrush(colHeadFontColor)
                    };

                    border.Child = rowLetterLabel;
                    RowHeaders.Children.Add(border);

                }
                _isLoaded = true;
            }
        }
    }


}
