// Stand-in for Xceed.Wpf.Toolkit.ColorPicker: holds the selected colour, its text and the recent colours, and raises SelectedColorChanged.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A colour picker. SelectedColorText is the name of the matching entry in RecentColors when
    /// there is one, otherwise the colour as "#AARRGGBB".
    /// </summary>
    public class ColorPicker : Control
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register("SelectedColor", typeof(Color), typeof(ColorPicker),
                new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedColorChanged));

        private static readonly DependencyPropertyKey SelectedColorTextPropertyKey =
            DependencyProperty.RegisterReadOnly("SelectedColorText", typeof(string), typeof(ColorPicker),
                new FrameworkPropertyMetadata(Colors.Black.ToString()));

        public static readonly DependencyProperty SelectedColorTextProperty = SelectedColorTextPropertyKey.DependencyProperty;

        public static readonly DependencyProperty RecentColorsProperty =
            DependencyProperty.Register("RecentColors", typeof(ObservableCollection<ColorItem>), typeof(ColorPicker),
                new FrameworkPropertyMetadata(null, OnRecentColorsChanged));

        public static readonly RoutedEvent SelectedColorChangedEvent =
            EventManager.RegisterRoutedEvent("SelectedColorChanged", RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<Color>), typeof(ColorPicker));

        public ColorPicker()
        {
            this.SetCurrentValue(RecentColorsProperty, new ObservableCollection<ColorItem>());
        }

        public event RoutedPropertyChangedEventHandler<Color> SelectedColorChanged
        {
            add { this.AddHandler(SelectedColorChangedEvent, value); }
            remove { this.RemoveHandler(SelectedColorChangedEvent, value); }
        }

        public Color SelectedColor
        {
            get { return (Color)this.GetValue(SelectedColorProperty); }
            set { this.SetValue(SelectedColorProperty, value); }
        }

        public string SelectedColorText
        {
            get { return (string)this.GetValue(SelectedColorTextProperty); }
        }

        public ObservableCollection<ColorItem> RecentColors
        {
            get { return (ObservableCollection<ColorItem>)this.GetValue(RecentColorsProperty); }
            set { this.SetValue(RecentColorsProperty, value); }
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ColorPicker)d;
            picker.UpdateSelectedColorText();
            var args = new RoutedPropertyChangedEventArgs<Color>((Color)e.OldValue, (Color)e.NewValue, SelectedColorChangedEvent);
            picker.RaiseEvent(args);
        }

        private static void OnRecentColorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ColorPicker)d;
            var oldColors = e.OldValue as ObservableCollection<ColorItem>;
            var newColors = e.NewValue as ObservableCollection<ColorItem>;
            if (oldColors != null)
            {
                oldColors.CollectionChanged -= picker.OnRecentColorsCollectionChanged;
            }
            if (newColors != null)
            {
                newColors.CollectionChanged += picker.OnRecentColorsCollectionChanged;
            }
            picker.UpdateSelectedColorText();
        }

        private void OnRecentColorsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.UpdateSelectedColorText();
        }

        private void UpdateSelectedColorText()
        {
            Color color = this.SelectedColor;
            ObservableCollection<ColorItem> recent = this.RecentColors;
            ColorItem named = recent == null
                ? null
                : recent.FirstOrDefault(item => item != null && item.Color == color && !string.IsNullOrEmpty(item.Name));
            this.SetValue(SelectedColorTextPropertyKey, named != null ? named.Name : color.ToString());
        }
    }
}
