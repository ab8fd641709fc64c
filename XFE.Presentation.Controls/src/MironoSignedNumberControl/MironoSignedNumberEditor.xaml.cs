/*
 * Splits a nullable signed double into a sign ("+" or "-") and a magnitude, and joins them again.
 * Setting SelectedSign or UnsignedValue recomputes Value through UpdateValue. Any change to Value,
 * from those setters or from a binding, runs OnValuePropertyChanged. That call rebuilds the sign
 * and magnitude fields and raises PropertyChanged for both. A KeyDown handler lets through only
 * digits, the culture's decimal separator and editing keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MIRONO.Infrastructure.Helpers;
using Microsoft.Practices.Prism.ViewModel;
using Telerik.Windows.Controls;

namespace MIRONO.Presentation.Controls.MironoSignedNumberControl
{
    public partial class MironoSignedNumberEditor : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The combined signed number; null means no value is entered.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = 
            DependencyProperty.Register(
            "Value", 
            typeof(double?), 
            typeof(MironoSignedNumberEditor), 
            new PropertyMetadata(null, OnValuePropertyChanged));

        /// <summary>
        /// The choices offered for the sign, filled in the constructor as "+" then "-".
        /// </summary>
        private readonly List<string> _signValues;
        private string _selectedSign = String.Empty;
        private double? _unsgnedValue;

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public List<string> SignValues
        {
            get { return _signValues; }
        }

        public string SelectedSign
        {
            get
            {
                return _selectedSign;
            }

            set
            {
                _selectedSign = value;
                UpdateValue();
            }

        }

        public double? UnsignedValue
        {
            get
            {
                return _unsgnedValue;
            }

            set
            {
                _unsgnedValue = value;
                UpdateValue();
            }

        }

        public MironoSignedNumberEditor()
        {
            InitializeComponent();
            _signValues = new List<string>
            {
                "+", "-"
            };
        }

        /// <summary>
        /// Example: sign "-" with magnitude 3.5 gives -3.5, while "+" or an empty sign keeps 3.5. A
        /// null magnitude stays null, because negating a null double? yields null.
        /// </summary>
        private void UpdateValue()
        {
            Value = (_selectedSign == "-")
                 ? -_unsgnedValue
                 : _unsgnedValue;
        }

        /// <summary>
        /// Writes the backing fields directly rather than the properties, so that UpdateValue is
        /// not called again while Value is being split.
        /// </summary>
        private void PopulateSignAndValue()
        {
            if (Value == null)
            {
                // A null Value clears the sign to empty rather than "+".
                _selectedSign = String.Empty;
                _unsgnedValue = null;
            }
            else if (Value < 0)
            {
                _selectedSign = "-";
                // Takes the magnitude by formatting with the invariant culture and dropping the
                // leading minus: -2.25 becomes "-2.25", then "2.25", then 2.25.
                _unsgnedValue = Double.Parse(Value.Value.ToString(CultureInfo.InvariantCulture).Substring(1), CultureInfo.InvariantCulture);
            }
            else
            {
                // Zero and positive values land here and keep their value unchanged.
                _selectedSign = "+";
                _unsgnedValue = Value;
            }

            RaisePropertyChanged(() => SelectedSign);
            RaisePropertyChanged(() => UnsignedValue);
        }

        private static void OnValuePropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            (sender as MironoSignedNumberEditor).PopulateSignAndValue();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Turns a lambda such as () =&gt; SelectedSign into its property name before raising the
        /// event.
        /// </summary>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            var propertyName = PropertySupport.ExtractPropertyName(propertyExpression);
            this.RaisePropertyChanged(propertyName);
        }

        private void RadNumericUpDown_KeyDown(object sender, KeyEventArgs e)
        {
            HandleKey(e);
        }

        private void HandleKey(KeyEventArgs e)
        {
            string cultureDecimalSeparator = Convert.ToString(Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            // Stays Key.None when the culture's separator is neither "," nor ".", so no separator
            // key matches.
            Key culturalKey = Key.None;
            if (cultureDecimalSeparator == ",")
            {
                culturalKey = Key.OemComma;
            }
            else if (cultureDecimalSeparator == ".")
            {
                culturalKey = Key.OemPeriod;
            }

            // The numpad Decimal key is accepted only when the separator is ".". Handled set to
            // true blocks any other keystroke.
            if((e.Key >= Key.D0 && e.Key <= Key.D9)
                || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                || e.Key == culturalKey
                || (e.Key == Key.Decimal && cultureDecimalSeparator == ".")
                || KeyboardHelper.IsEditingKey(e.Key))
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }
        }

    }
}
