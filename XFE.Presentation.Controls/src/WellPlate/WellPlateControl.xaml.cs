/*
 * A lookless ItemsControl whose template must supply three UniformGrids named ColumnSelectors,
 * RowSelectors and wellGrid. When the template is applied, it fills them with numbered column
 * buttons, lettered row buttons and one white rectangle per well, sized from ColumnCount and
 * RowCount. With the defaults of 12 columns and 8 rows this gives 96 wells. The change handlers
 * for both counts do nothing, so changing a count after the template is applied does not rebuild
 * the grids.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MIRONO.Presentation.Controls.WellPlate
{
    public class WellPlateControl : ItemsControl
    {
        private UniformGrid _columnSelection;
        private UniformGrid _rowSelection;
        private UniformGrid _wellGrid;


        static WellPlateControl()
        {
            ColumnCountProperty =DependencyProperty.Register("ColumnCount", typeof(Int32), typeof(WellPlateControl),
                                                        new UIPropertyMetadata(12, HandleColumnPropertyChanged));
            RowCountProperty = DependencyProperty.Register("RowCount", typeof(Int32), typeof(WellPlateControl),
                                                        new UIPropertyMetadata(8, HandleRowCountPropertyChanged));

         
            // Makes the control look up its default style by its own type key, so its template
            // comes from the theme style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(WellPlateControl), new FrameworkPropertyMetadata(typeof(WellPlateControl)));
        }

        public Int32 ColumnCount
        {
            get { return (Int32)GetValue(ColumnCountProperty); }
            set { SetValue(ColumnCountProperty, value); }
        }
        public static readonly DependencyProperty ColumnCountProperty;

        /// <summary>
        /// Does nothing, so a new ColumnCount takes effect only when the template is applied again.
        /// </summary>
        static void HandleColumnPropertyChanged(DependencyObject dpo, DependencyPropertyChangedEventArgs args)
        {
        }

        public Int32 RowCount
        {
            get { return (Int32)GetValue(RowCountProperty); }
            set { SetValue(RowCountProperty, value); }
        }
        public static readonly DependencyProperty RowCountProperty;

        static void HandleRowCountPropertyChanged(DependencyObject dpo, DependencyPropertyChangedEventArgs args)
        {

        }

        /// <summary>
        /// The casts throw if a named part is missing or is not a UniformGrid, and a missing part
        /// leads to a null dereference on the next line.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _columnSelection = (UniformGrid)Template.FindName("ColumnSelectors", this);
            _rowSelection = (UniformGrid)Template.FindName("RowSelectors", this);
            _wellGrid = (UniformGrid)Template.FindName("wellGrid", this);
            _columnSelection.Columns = ColumnCount;

            for (var i = 0; i < ColumnCount; i++)
            {
                var bdr = new Border {Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(228, 228, 228)), BorderThickness = new Thickness(1)};
                var btn = new Button {Content = new TextBlock { Text = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center} };
                bdr.Child = btn;
                _columnSelection.Children.Add(bdr);
            }

            // Row labels use character codes from 65, so row 0 is "A" and row 7 is "H".
            _rowSelection.Rows = RowCount;
            for (var i=0; i<RowCount; i++)
            {
                var letter = ((char)(65 + i)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                var bdr = new Border();
                bdr.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(228, 228, 228));
                bdr.BorderThickness = new Thickness(1);
                var btn = new Button();
                btn.Content = new TextBlock { Text = letter, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center};
                bdr.Child = btn;
                _rowSelection.Children.Add(bdr);
            }

            _wellGrid.Columns = ColumnCount;
            _wellGrid.Rows = RowCount;
            // The default 8 × 12 grid gives 96 rectangles, which UniformGrid lays out row by row
            // from the top left.
            var wellCount = RowCount*ColumnCount;
            for (var i = 0; i < wellCount; i++)
            {
                var rect = new Rectangle();
                rect.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
                rect.StrokeThickness = 1;
                rect.Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(228, 228, 228));
                _wellGrid.Children.Add(rect);
            }
        }
    }
}
