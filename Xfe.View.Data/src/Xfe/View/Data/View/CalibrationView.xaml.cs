/*
 * Builds the calibration grid's header labels in code: numbered column headers and lettered row
 * headers are added to the ColumnHeaders and RowHeaders panels declared in the XAML. SetupGrid is
 * tried both when the control loads and after each layout pass, and only acts once ColumnHeaders
 * reports a column count above zero; the _isLoaded flag then stops it from adding the headers
 * again. Exceptions from either attempt go to ExceptionHelper.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MIRONO.Infrastructure.Diagnostics;

namespace Xfe.View.Data.View
{
    /// <summary>
    /// Interaction logic for CalibrationView.xaml
    /// </summary>
    public partial class CalibrationView : UserControl
    {
        private bool _isLoaded;
        
        public CalibrationView()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(CalibrationViewLoaded);
            this.LayoutUpdated += new EventHandler(CalibrationView_LayoutUpdated);
        }

        /// <summary>
        /// Fires after every layout pass; once the headers exist, each call only checks the flag
        /// and returns.
        /// </summary>
        void CalibrationView_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                SetupGrid();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        void CalibrationViewLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SetupGrid();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
                
        private void SetupGrid()
        {
            
            if (!_isLoaded && ColumnHeaders.Columns > 0)
            {
                // Column i gets text i + 1 and tag "C" plus that number, e.g. the third column
                // shows 3 with tag C3.
                for (int i = 0; i < ColumnHeaders.Columns; i++)
                {
                    var columnHeader = new TextBlock
                        {
                            Text = (i + 1).ToString(CultureInfo.InvariantCulture),
                            Tag = "C" + (i + 1),
                            TextAlignment = TextAlignment.Center,
                            FontWeight = FontWeights.Bold
                        };
                    ColumnHeaders.Children.Add(columnHeader);
                    columnHeader.Margin = new Thickness(1);
                }

                // Rows are lettered from A, e.g. i = 2 gives C with tag R3; row headers are only
                // built when the column count is also above zero.
                for (int i = 0; i < RowHeaders.Rows; i++)
                {
                    var rowHeader = new TextBlock
                    {
                        Text = ((char)('A' + i)).ToString(CultureInfo.InvariantCulture),
                        Tag = "R" + (i + 1),
                        TextAlignment = TextAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontWeight = FontWeights.Bold
                    };
                    RowHeaders.Children.Add(rowHeader);
                }

                _isLoaded = true;
            }           

        }
    }
}
