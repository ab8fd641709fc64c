// Stand-in for the Infragistics WPF control set: the numeric slider and colour picker (Infragistics.Controls.Editors).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Infragistics.Controls.Editors
{
    /// <summary>Raised when a slider's thumb has moved to a new value.</summary>
    public class ThumbValueChangedEventArgs<T> : EventArgs
    {
        internal ThumbValueChangedEventArgs(T newValue)
        {
            NewValue = newValue;
        }

        public T NewValue { get; }
    }

    /// <summary>A slider over doubles from MinValue to MaxValue that raises ThumbValueChanged as its value moves.</summary>
    public class XamNumericSlider : Slider
    {
        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(
            "MinValue", typeof(double), typeof(XamNumericSlider), new PropertyMetadata(0.0, (d, e) => ((XamNumericSlider)d).Minimum = (double)e.NewValue));

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(
            "MaxValue", typeof(double), typeof(XamNumericSlider), new PropertyMetadata(10.0, (d, e) => ((XamNumericSlider)d).Maximum = (double)e.NewValue));

        public event EventHandler<ThumbValueChangedEventArgs<double>> ThumbValueChanged;

        public double MinValue
        {
            get { return (double)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public double MaxValue
        {
            get { return (double)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            ThumbValueChanged?.Invoke(this, new ThumbValueChangedEventArgs<double>(newValue));
        }
    }

    /// <summary>Raised when a colour picker's selected colour has changed.</summary>
    public class SelectedColorChangedEventArgs : EventArgs
    {
    }

    /// <summary>A colour offered by a palette.</summary>
    public class ColorPatch
    {
    }

    /// <summary>
    /// Picks a colour: a button showing the selected colour that opens a list of the named colours.
    /// </summary>
    public class XamColorPicker : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            "SelectedColor", typeof(Color?), typeof(XamColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((XamColorPicker)d).OnSelectedColorChanged()));

        private bool _syncing;

        public XamColorPicker()
        {
            foreach (var property in typeof(Colors).GetProperties())
            {
                var color = (Color)property.GetValue(null);
                Items.Add(new ComboBoxItem
                {
                    Tag = color,
                    ToolTip = property.Name,
                    Content = new Border { Width = 16, Height = 16, Background = new SolidColorBrush(color), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) },
                });
            }
            SelectionChanged += (s, e) =>
            {
                if (!_syncing && SelectedItem is ComboBoxItem item)
                    SelectedColor = (Color)item.Tag;
            };
        }

        public event EventHandler<SelectedColorChangedEventArgs> SelectedColorChanged;

        public Color? SelectedColor
        {
            get { return (Color?)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        private void OnSelectedColorChanged()
        {
            _syncing = true;
            try
            {
                ComboBoxItem match = null;
                foreach (ComboBoxItem item in Items)
                {
                    if (SelectedColor.HasValue && (Color)item.Tag == SelectedColor.Value)
                        match = item;
                }
                if (match == null && SelectedColor.HasValue)
                {
                    var color = SelectedColor.Value;
                    match = new ComboBoxItem
                    {
                        Tag = color,
                        Content = new Border { Width = 16, Height = 16, Background = new SolidColorBrush(color), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) },
                    };
                    Items.Add(match);
                }
                SelectedItem = match;
            }
            finally
            {
                _syncing = false;
            }
            SelectedColorChanged?.Invoke(this, new SelectedColorChangedEventArgs());
        }
    }
}
