/*
 * Hosts the tile view of an ImageViewModel's images and keeps its grid layout matched to the
 * window size and tile count. ArrangeNormalModeLayout uses FitSquares to pick a square tile side.
 * From that side it sets the tile manager's column count, row count and preferred tile size. The
 * layout is recomputed when the window is constructed, resized, or a tile is closed. TileSide
 * stores the base size that the size slider scales. The remaining handlers keep the window
 * controls, the grid and maximized toggle buttons, and the tiles' maximized state consistent with
 * each other.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using Infragistics.Controls.Editors;
using Infragistics.Controls.Layouts;

using ImageViewer.Properties;

using MIRONO.Infrastructure.Diagnostics;

namespace ImageViewer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow(ImageViewModel vm)
        {
            InitializeComponent();

            // The DataContext is assigned even when vm is null; in that case no layout is computed
            // and TileCount stays 0.
            this.DataContext = vm;

            if (vm != null)
            {
                TileCount = vm.DisplayImages.Count;
                ArrangeNormalModeLayout(TileCount);

                this.Title = "Wave Well Image Viewer";
            }

            this.GridViewButton.IsChecked = true;
        }

        public int TileCount { get; set; }
        public double TileSide { get; set; }

        public void ArrangeNormalModeLayout(int tileCount)
        { 
            if (tileCount == 0)
                return;

            // Fixed margins are subtracted from the window size to leave the area the tiles are
            // fitted into.
            double height = this.Height - 50;
            double width = this.Width - 100;

            double tileSide = FitSquares(width, height, tileCount);
            TileSide = tileSide;

            // For example, a 900 by 550 area with 10 tiles gives a side of about 183.33, so 900 /
            // 183 = 4 per row and 10 / 4 = 2 rows, plus 1 for the remainder of 2, making 3 rows.
            int tilesPerRow = Convert.ToInt32(width) / Convert.ToInt32(tileSide);
            int rows = tileCount / tilesPerRow;
            int remainder = tileCount % tilesPerRow;

            if (remainder > 0)
                rows += 1;

            TileConstraints tileConstraints = new TileConstraints();
            // Each tile is a little narrower and shorter than the computed side, leaving room for
            // chrome; the width trim is larger.
            tileConstraints.PreferredHeight = tileSide - 3;
            tileConstraints.PreferredWidth = tileSide - 28;

            this.ImageTileManager.NormalModeSettings.TileConstraints = tileConstraints;
            this.ImageTileManager.NormalModeSettings.TileLayoutOrder = TileLayoutOrder.Horizontal;
            this.ImageTileManager.NormalModeSettings.MinColumns = tilesPerRow;
            this.ImageTileManager.NormalModeSettings.MinRows = rows;

            // The slider is reset to 1, so each fresh layout starts at the unscaled size.
            this.TileSizeSlider.Value = 1;

            return;
        }

        /// <summary>
        /// Tries two candidates: m1 columns across x, and m2 rows down y. If either grid has too
        /// few cells for n, that candidate's side is shrunk by the other dimension. The larger side
        /// wins; for 900 by 550 with n = 10, s1 = 180 and s2 = 183.33.
        /// </summary>
        private double FitSquares(double x, double y, int n) // side of the largest square of which n fit into an x by y area
        { 
            double m1 = Math.Ceiling(Math.Sqrt(n * x / y)); 
            
            double s1 ;
            if (Math.Floor(m1 * y / x) * m1 < n) 
                s1 = y / Math.Ceiling(m1 * y / x); 
            else 
                s1 = x / m1;
            
            double m2 = Math.Ceiling(Math.Sqrt(n * y / x)); 
            
            double s2;
            if (Math.Floor(m2 * x / y) * m2 < n) 
                s2 = x / Math.Ceiling(x * m2 / y); 
            else 
                s2 = y / m2;
            
            return Math.Max(s1, s2); 
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is pressed, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Slider_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled stops it bubbling to Window_MouseDown, so dragging the
            // slider does not move the window.
            e.Handled = true;
        }

        private void WindowMaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Maximized;
            this.WindowMaximizeButton.Visibility = Visibility.Collapsed;
            this.WindowRestoreButton.Visibility = Visibility.Visible;
        }

        private void WindowMinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void WindowRestoreButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Normal;
            this.WindowMaximizeButton.Visibility = Visibility.Visible;
            this.WindowRestoreButton.Visibility = Visibility.Collapsed;
        }

        private void MaxViewButton_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < this.ImageTileManager.Items.Count; ++i)
            {
                // Only the first tile that has a nonzero laid-out size is maximized; entries with
                // no tile are skipped.
                XamTile xamTile = this.ImageTileManager.TileFromItem(this.ImageTileManager.Items[i]);
                if (xamTile != null)
                {
                    if (xamTile.ActualHeight > 0 && xamTile.ActualWidth > 0)
                    {
                        xamTile.IsMaximized = true;
                        break;
                    }
                }
            }
        }

        private void GridViewButton_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < this.ImageTileManager.Items.Count; ++i)
            {
                XamTile xamTile = this.ImageTileManager.TileFromItem(this.ImageTileManager.Items[i]);
                if (xamTile != null)
                {
                    // Only the first maximized tile found is restored; in this window one
                    // maximized tile at a time is expected.
                    if (xamTile.IsMaximized)
                    {
                        xamTile.IsMaximized = false;
                        break;
                    }
                }
            }
        }

        private void ImageTileManager_TileStateChanged(object sender, TileStateChangedEventArgs e)
        {
            // Keeps the toggle buttons in step with tile state changes, including ones made inside
            // the tile manager itself; the slider is hidden while a tile is maximized.
            if (e.NewState == TileState.Maximized)
            {
                this.TileSizeSlider.Visibility = Visibility.Hidden;
                this.MaxViewButton.IsChecked = true;
            }
            else if (e.NewState == TileState.Normal)
            {
                this.TileSizeSlider.Visibility = Visibility.Visible;
                this.GridViewButton.IsChecked = true;
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A resize relayouts the grid and resets the slider to 1, discarding any user scaling.
            ArrangeNormalModeLayout(TileCount);
        }

        private void ImageTileManager_TileClosed(object sender, TileClosedEventArgs e)
        {
            // Decreasing the count before the relayout lets the remaining tiles grow; when it
            // reaches 0, ArrangeNormalModeLayout returns without changing anything.
            TileCount--;
            ArrangeNormalModeLayout(TileCount);
        }

        private void TileSizeSlider_ThumbValueChanged(object sender, ThumbValueChangedEventArgs<double> e)
        {
            try
            {
                double value = e.NewValue;

                TileConstraints tileConstraints = new TileConstraints();
                // The height simplifies to TileSide times value; at 0.5 with TileSide 183.33, the
                // height is 91.67 and the width is 77.67.
                tileConstraints.PreferredHeight = ((TileSide - 3) * value) + (3 * value);
                tileConstraints.PreferredWidth = (TileSide - 28) * value;

                this.ImageTileManager.NormalModeSettings.TileConstraints = tileConstraints;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
    }
}
