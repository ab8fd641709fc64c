/*
 * A dialog for editing a heat-map color gradient from a given list of colors. The user picks a
 * stop spacing between 5% and 25% plus a start and an end color, and the result is previewed as a
 * diagonal linear gradient. The constructor fills the spacing combo, then ParseGradient turns the
 * incoming color count into a spacing and seeds the two pickers from the first and last colors,
 * and then the bar is drawn. Each later combo or picker change redraws the bar and rebuilds
 * NewColorGradient from the brush's stops. Apply and Cancel set DialogResult.
 */
namespace MIRONO.Presentation.Controls.WellMap
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    using Infragistics.Controls.Editors;

    using Microsoft.Practices.Prism.Regions;

    using MIRONO.Infrastructure.Behaviors;
    using MIRONO.Infrastructure.Commands;
    using MIRONO.Infrastructure.Interfaces.Views;

    /// <summary>
    /// Interaction logic for XfeHeatMapOptions.xaml
    /// </summary>
    public partial class XfeHeatMapOptions : Window
    {
        private readonly RelayCommand closeWindowCommand;
        private List<Color> ColorGradient;
        /// <summary>
        /// Percent spacings shown in the combo. RedrawGradientBar turns each into a stop count: 25
        /// to 4, 20 to 5, 15 to 7, 10 to 10, 5 to 20.
        /// </summary>
        private List<int> stopRanges = new List<int>() { 5, 10, 15, 20, 25 };
        /// <summary>
        /// Replaced on each redraw that gets past the null-selection check; stays null until the
        /// first such redraw.
        /// </summary>
        public List<Color> NewColorGradient;

        public XfeHeatMapOptions(List<Color> colorGradient)
        {
            InitializeComponent();
            this.ColorGradient = colorGradient;
            // Its CanExecute always returns true.
            this.closeWindowCommand = new RelayCommand(new Action<object>(this.OnCloseWindow), new Func<object, bool>(this.CanCloseWindow));

            foreach (int item in this.stopRanges)
            {
                // Items are plain strings such as "5%", and ParseGradient and RedrawGradientBar
                // both match them by exact text.
                string stopString = item.ToString() + "%";
                this.StopListCombo.Items.Add(stopString);
            }

            this.ParseGradient();
            // Returns early without drawing when ParseGradient selected no combo item.
            this.RedrawGradientBar();
        }

        /// <summary>
        /// Reverses the redraw mapping: a list of 4 colors selects "25%", 5 selects "20%", 7
        /// selects "15%", 10 selects "10%" and 20 selects "5%". Any other count leaves count at 0
        /// and tries to select "0%", which is not one of the combo's items.
        /// </summary>
        private void ParseGradient()
        {
            int count = 0;
            switch (this.ColorGradient.Count)
            {
                case 4:
                    count = 25;
                    break;
                case 5:
                    count = 20;
                    break;
                case 7:
                    count = 15;
                    break;
                case 10:
                    count = 10;
                    break;
                case 20:
                    count = 5;
                    break;
                case 6:
                    break;
                case 8:
                    break;
                case 9:
                    break;
                default:
                    break;
            }

            this.StopListCombo.SelectedItem = count.ToString() + "%";

            // The pickers are seeded whether or not a spacing matched.
            this.InitializePickerColors(this.ColorGradient.Count);
        }

        public RelayCommand CloseWindowCommand
        {
            get
            {
                return this.closeWindowCommand;
            }
        }

        /// <summary>
        /// Makes the close command always executable.
        /// </summary>
        private bool CanCloseWindow(object arg)
        {
            return true;
        }

        /// <summary>
        /// Closes the first window owned by the application's main window that is active, or the
        /// only owned window when there is just one, and stops after one close. The window it
        /// closes is not necessarily this dialog.
        /// </summary>
        private void OnCloseWindow(object arg)
        {
            foreach (var window in Application.Current.MainWindow.OwnedWindows)
            {
                if (((Window)window).IsActive || Application.Current.MainWindow.OwnedWindows.Count == 1)
                {
                    ((Window)window).Close();
                    break;
                }
            }
        }

        private void StopListCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.RedrawGradientBar();
        }

        /// <summary>
        /// stopCount - 1 indexes the last color, so with 5 colors Picker2 gets ColorGradient[4]. An
        /// empty list fails on the [0] read.
        /// </summary>
        private void InitializePickerColors(int stopCount)
        {
            this.Picker1.SelectedColor = this.ColorGradient[0];
            this.Picker2.SelectedColor = this.ColorGradient[stopCount - 1];
        }

        private void Picker_SelectedColorChanged(object sender, Infragistics.Controls.Editors.SelectedColorChangedEventArgs e)
        {
            this.RedrawGradientBar();
        }

        /// <summary>
        /// Builds a brush with exactly as many stops as the chosen spacing's count, spaced evenly
        /// from 0 to 1. The first stop uses Picker1's color, the last uses Picker2's, and every
        /// stop between is white. Because NewColorGradient takes one color per stop, its length is
        /// always 4, 5, 7, 10 or 20, which ParseGradient recognizes when the list is passed back
        /// in.
        /// </summary>
        private void RedrawGradientBar()
        {
            // A null selection, as after an unmatched color count, leaves both the bar and
            // NewColorGradient unchanged.
            if (this.StopListCombo.SelectedItem == null) return;
            int count = 0;
            switch ((string)this.StopListCombo.SelectedItem)
            {
                case "25%":
                    count = 4;
                    break;
                case "20%":
                    count = 5;
                    break;
                case "15%":
                    count = 7;
                    break;
                case "10%":
                    count = 10;
                    break;
                case "5%":
                    count = 20;
                    break;
                default:
                    break;
            }

            // Gap between neighbouring offsets. For "20%" count is 5, so stopValue is 0.25 and the
            // stops sit at 0, 0.25, 0.5, 0.75 and 1.0. For "25%" count is 4, so the stops sit at
            // 0, 1/3, 2/3 and 1.
            double stopValue = 1.0 / (count - 1);
            LinearGradientBrush lgbrush = new LinearGradientBrush();
            lgbrush.StartPoint = new Point(0, 0);
            // A start of (0,0) and an end of (1,1) in relative brush space run the gradient
            // diagonally from the top left to the bottom right.
            lgbrush.EndPoint = new Point(1.0, 1);
            // All spacings share these first three stops; the second switch adds the rest so the
            // final Picker2 stop lands at (count - 1) * stopValue, which is 1.0.
            lgbrush.GradientStops.Add(new GradientStop() { Color = this.Picker1.SelectedColor.Value, Offset = 0 });
            lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = stopValue });
            lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 2) });

            switch ((string)this.StopListCombo.SelectedItem)
            {
                case "25%":
                    // "25%" needs only one more stop: the fourth of 4, at 3/3.
                    lgbrush.GradientStops.Add(new GradientStop() { Color = this.Picker2.SelectedColor.Value, Offset = (stopValue * 3) });
                    break;
                case "20%":
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 3) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = this.Picker2.SelectedColor.Value, Offset = (stopValue * 4) });
                    break;
                case "15%":
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 3) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 4) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 5) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = this.Picker2.SelectedColor.Value, Offset = (stopValue * 6) });
                    break;
                case "10%":
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 3) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 4) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 5) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 6) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 7) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 8) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = this.Picker2.SelectedColor.Value, Offset = (stopValue * 9) });
                    break;
                case "5%":
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 3) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 4) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 5) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 6) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 7) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 8) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 9) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 10) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 11) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 12) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 13) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 14) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 15) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 16) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 17) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = Colors.White, Offset = (stopValue * 18) });
                    lgbrush.GradientStops.Add(new GradientStop() { Color = this.Picker2.SelectedColor.Value, Offset = (stopValue * 19) });
                    break;
                default:
                    break;
            }

            this.GradientBar.Background = lgbrush;
            // Only colors are copied, in the brush's stop order; the offsets are not kept.
            this.NewColorGradient = new List<Color>();
            foreach (var item in lgbrush.GradientStops)
            {
                this.NewColorGradient.Add(item.Color);
            }
        }

        private void ApplyGradient_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog.
            this.DialogResult = true;
        }

        private void CancelGradient_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
