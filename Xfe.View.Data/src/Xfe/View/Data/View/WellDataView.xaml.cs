/*
 * Code-behind for the well data view. It hides the level data progress bar once its value, rounded
 * to a whole number, equals its rounded maximum, and shows it otherwise.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Xfe.View.Data.View
{
    /// <summary>
    /// Interaction logic for WellData.xaml
    /// </summary>
    public partial class WellDataView : UserControl
    {
        public WellDataView()
        {
            InitializeComponent();
        }

        private void LevelDataProgressBar_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sender is ProgressBar progressBar)
            {
                progressBar.Visibility = Convert.ToInt32(progressBar.Value) == Convert.ToInt32(progressBar.Maximum)
                    ? Visibility.Hidden
                    : Visibility.Visible;
            }
        }
    }
}
