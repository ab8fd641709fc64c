// Stand-in for Telerik's numeric up-down (Telerik.Windows.Controls RadRangeBase, RadNumericUpDown): a nullable value kept at or above its minimum.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Telerik.Windows.Controls
{
    public delegate void RadRangeBaseValueChangedEventHandler(object sender, RadRangeBaseValueChangedEventArgs e);

    public class RadRangeBaseValueChangedEventArgs : RoutedEventArgs
    {
        public RadRangeBaseValueChangedEventArgs(RoutedEvent routedEvent, object source, double? oldValue, double? newValue)
            : base(routedEvent, source)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public double? OldValue { get; private set; }

        public double? NewValue { get; private set; }
    }

    public abstract class RadRangeBase : Control
    {
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            "ValueChanged", RoutingStrategy.Bubble, typeof(RadRangeBaseValueChangedEventHandler), typeof(RadRangeBase));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double?), typeof(RadRangeBase),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(double), typeof(RadRangeBase), new PropertyMetadata(0.0, (d, e) => d.CoerceValue(ValueProperty)));

        public event RadRangeBaseValueChangedEventHandler ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        /// <summary>Null means no value (an empty box).</summary>
        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        protected virtual void OnValueChanged(double? oldValue, double? newValue)
        {
            RaiseEvent(new RadRangeBaseValueChangedEventArgs(ValueChangedEvent, this, oldValue, newValue));
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RadRangeBase)d).OnValueChanged((double?)e.OldValue, (double?)e.NewValue);
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            var range = (RadRangeBase)d;
            var number = (double?)value;
            // Only the minimum is enforced; Telerik's RadRangeBase also has a Maximum and keeps
            // the value within both bounds.
            return number.HasValue && number.Value < range.Minimum ? range.Minimum : value;
        }
    }

    /// <summary>Shows its value in a text box; the text typed there becomes the value when the box loses focus.</summary>
    public class RadNumericUpDown : RadRangeBase
    {
        public static readonly DependencyProperty ContentTextProperty = DependencyProperty.Register(
            "ContentText", typeof(string), typeof(RadNumericUpDown),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnContentTextChanged));

        private bool updating;

        static RadNumericUpDown()
        {
            // The template is a bare text box with no buttons, unlike Telerik's control, which has
            // up and down buttons that step the value.
            var box = new FrameworkElementFactory(typeof(TextBox));
            box.SetBinding(TextBox.TextProperty, new Binding("ContentText") { RelativeSource = RelativeSource.TemplatedParent });
            TemplateProperty.OverrideMetadata(typeof(RadNumericUpDown), new FrameworkPropertyMetadata(new ControlTemplate(typeof(RadNumericUpDown)) { VisualTree = box }));
        }

        /// <summary>The text shown for the value: empty for no value.</summary>
        public string ContentText
        {
            get { return (string)GetValue(ContentTextProperty); }
            set { SetValue(ContentTextProperty, value); }
        }

        protected override void OnValueChanged(double? oldValue, double? newValue)
        {
            updating = true;
            ContentText = newValue.HasValue ? newValue.Value.ToString(CultureInfo.CurrentCulture) : string.Empty;
            updating = false;
            base.OnValueChanged(oldValue, newValue);
        }

        private static void OnContentTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (RadNumericUpDown)d;
            if (box.updating)
                return;
            double number;
            string text = (string)e.NewValue;
            if (string.IsNullOrWhiteSpace(text))
                box.Value = null;
            else if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
                box.Value = number;
        }
    }
}
