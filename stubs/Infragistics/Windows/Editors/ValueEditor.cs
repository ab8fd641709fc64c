// Stand-in for the Infragistics WPF control set: value editors (Infragistics.Windows.Editors), each a text box over a typed value.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Infragistics.Windows.Editors.Events;

namespace Infragistics.Windows.Editors
{
    /// <summary>Text whose whole content can be selected.</summary>
    public interface ISupportsSelectableText
    {
        void SelectAll();
    }

    /// <summary>
    /// An editor that shows its Value as text (formatted with Format when not editing) and turns
    /// what is typed back into a value. Focusing the text enters edit mode, leaving it ends it.
    /// </summary>
    public class ValueEditor : Control
    {
        private const string TextPart = "PART_Text";
        private bool _syncing;

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(object), typeof(ValueEditor),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ValueEditor)d).ShowValue()));

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(ValueEditor),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ValueEditor)d).OnTextChanged()));

        public static readonly DependencyProperty FormatProperty = DependencyProperty.Register(
            "Format", typeof(string), typeof(ValueEditor), new PropertyMetadata(null, (d, e) => ((ValueEditor)d).ShowValue()));

        public static readonly DependencyProperty IsInEditModeProperty = DependencyProperty.Register(
            "IsInEditMode", typeof(bool), typeof(ValueEditor), new PropertyMetadata(false, (d, e) => ((ValueEditor)d).OnIsInEditModeChanged((bool)e.NewValue)));

        public static readonly RoutedEvent EditModeStartingEvent = EventManager.RegisterRoutedEvent(
            "EditModeStarting", RoutingStrategy.Bubble, typeof(EventHandler<EditModeStartingEventArgs>), typeof(ValueEditor));

        public static readonly RoutedEvent EditModeStartedEvent = EventManager.RegisterRoutedEvent(
            "EditModeStarted", RoutingStrategy.Bubble, typeof(EventHandler<EditModeStartedEventArgs>), typeof(ValueEditor));

        public static readonly RoutedEvent EditModeEndedEvent = EventManager.RegisterRoutedEvent(
            "EditModeEnded", RoutingStrategy.Bubble, typeof(EventHandler<EditModeEndedEventArgs>), typeof(ValueEditor));

        static ValueEditor()
        {
            var text = new FrameworkElementFactory(typeof(TextBox), TextPart);
            text.SetBinding(TextBox.TextProperty, new Binding("Text")
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });
            var template = new ControlTemplate(typeof(ValueEditor)) { VisualTree = text };
            TemplateProperty.OverrideMetadata(typeof(ValueEditor), new FrameworkPropertyMetadata(template));
        }

        public ValueEditor()
        {
            AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((s, e) => IsInEditMode = true));
            AddHandler(LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((s, e) =>
            {
                if (!IsKeyboardFocusWithin)
                    IsInEditMode = false;
            }));
        }

        public event EventHandler<EditModeStartingEventArgs> EditModeStarting
        {
            add { AddHandler(EditModeStartingEvent, value); }
            remove { RemoveHandler(EditModeStartingEvent, value); }
        }

        public event EventHandler<EditModeStartedEventArgs> EditModeStarted
        {
            add { AddHandler(EditModeStartedEvent, value); }
            remove { RemoveHandler(EditModeStartedEvent, value); }
        }

        public event EventHandler<EditModeEndedEventArgs> EditModeEnded
        {
            add { AddHandler(EditModeEndedEvent, value); }
            remove { RemoveHandler(EditModeEndedEvent, value); }
        }

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public string Format
        {
            get { return (string)GetValue(FormatProperty); }
            set { SetValue(FormatProperty, value); }
        }

        public bool IsInEditMode
        {
            get { return (bool)GetValue(IsInEditModeProperty); }
            set { SetValue(IsInEditModeProperty, value); }
        }

        internal TextBox TextBox
        {
            get
            {
                ApplyTemplate();
                return GetTemplateChild(TextPart) as TextBox;
            }
        }

        /// <summary>Turns typed text into a value; returning false leaves Value unchanged.</summary>
        protected virtual bool TryConvertText(string text, out object value)
        {
            value = text;
            return true;
        }

        private void ShowValue()
        {
            if (_syncing)
                return;
            _syncing = true;
            try
            {
                var value = Value;
                string format = IsInEditMode ? null : Format;
                if (value == null)
                    Text = string.Empty;
                else if (!string.IsNullOrEmpty(format) && value is IFormattable formattable)
                    Text = formattable.ToString(format, CultureInfo.CurrentCulture);
                else
                    Text = Convert.ToString(value, CultureInfo.CurrentCulture);
            }
            finally
            {
                _syncing = false;
            }
        }

        private void OnTextChanged()
        {
            if (_syncing)
                return;
            object value;
            if (!TryConvertText(Text, out value))
                return;
            _syncing = true;
            try
            {
                Value = value;
            }
            finally
            {
                _syncing = false;
            }
        }

        private void OnIsInEditModeChanged(bool editing)
        {
            if (editing)
            {
                // Edit mode always goes ahead here, whatever EditModeStarting handlers do; in
                // Infragistics a handler can cancel entering edit mode by setting Cancel on these
                // arguments.
                RaiseEvent(new EditModeStartingEventArgs { RoutedEvent = EditModeStartingEvent });
                ShowValue();
                RaiseEvent(new EditModeStartedEventArgs { RoutedEvent = EditModeStartedEvent });
                var box = TextBox;
                if (box != null && !box.IsKeyboardFocusWithin)
                    box.Focus();
            }
            else
            {
                ShowValue();
                RaiseEvent(new EditModeEndedEventArgs { RoutedEvent = EditModeEndedEvent });
            }
        }
    }

    public class XamTextEditor : ValueEditor
    {
    }

    /// <summary>
    /// An editor whose text must fit its Mask: '#' stands for a digit and any other character for
    /// itself. Text that does not fit is kept on screen but not taken as the value.
    /// </summary>
    public class XamMaskedEditor : ValueEditor, ISupportsSelectableText
    {
        public static readonly DependencyProperty MaskProperty = DependencyProperty.Register(
            "Mask", typeof(string), typeof(XamMaskedEditor), new PropertyMetadata(null));

        public string Mask
        {
            get { return (string)GetValue(MaskProperty); }
            set { SetValue(MaskProperty, value); }
        }

        public void SelectAll()
        {
            TextBox?.SelectAll();
        }

        protected override bool TryConvertText(string text, out object value)
        {
            value = text;
            var mask = Mask;
            if (string.IsNullOrEmpty(mask) || string.IsNullOrEmpty(text))
                return true;
            if (text.Length != mask.Length)
                return false;
            for (int i = 0; i < mask.Length; i++)
            {
                if (mask[i] == '#' ? !char.IsDigit(text[i]) : text[i] != mask[i])
                    return false;
            }
            return true;
        }
    }

    /// <summary>An editor for numbers: the value is a double, or null when the text is empty.</summary>
    public class XamNumericEditor : XamMaskedEditor
    {
        protected override bool TryConvertText(string text, out object value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text))
                return true;
            double number;
            if (!double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out number))
                return false;
            value = number;
            return true;
        }
    }
}
