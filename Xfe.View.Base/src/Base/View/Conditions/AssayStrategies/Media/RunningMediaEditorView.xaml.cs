/*
 * Code-behind for a media editor control that limits keystrokes to numeric input, decides when
 * edited text should be saved to a catalog, and validates two buffer values. TextBox_GotFocus
 * records a text box's text on entry. On exit with changed text that the view model's
 * CheckIfExistInCatalog reports absent, TextBox_LostFocus raises _saveToCatalog, and
 * TextBox_TextChanged lowers it again. Most other lost-focus and value-changed handlers call
 * SaveToCatalog, which asks the view model to save only while the flag is raised. The emptybf and
 * emptybf2 handlers parse, clamp and store BufferCapacity and BufferFactor on the selected media,
 * showing "N/A" for a zero value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MIRONO.Infrastructure.Helpers;
using System.Windows.Threading;
using CommonServiceLocator;
using Telerik.Windows.Controls;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Media;

namespace Xfe.View.Base.View.Conditions.AssayStrategies.Media
{
    /// <summary>
    /// Interaction logic for RunningMediaEditorView.xaml
    /// </summary>
    public partial class RunningMediaEditorView : UserControl
    {
        public RunningMediaEditorView()
        {
            InitializeComponent();
        }

        private void RadNumericUpDown_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            this.HandleKey(e);
        }

        private void HandleKey(System.Windows.Input.KeyEventArgs e)
        {
            // Same key filter as the pretreatment view: digits, editing and navigation keys
            // (Back, Delete, Tab, arrows) and the culture's decimal key only.
            string decimalSeparator = Convert.ToString(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);

            // Stays Key.None when the culture's separator is neither "," nor ".", so no separator
            // key passes in that case.
            Key numDecimal = Key.None;

            if (decimalSeparator == ",")
            {
                numDecimal = Key.OemComma;
            }
            else if (decimalSeparator == ".")
            {
                numDecimal = Key.OemPeriod;
            }

            // In a "," culture the main-row OemComma key passes but the numeric keypad Decimal key
            // is swallowed, because the keypad key is accepted only when the separator is ".".
            if (((e.Key >= Key.D0 && e.Key <= Key.D9) ||
                (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) ||
                KeyboardHelper.IsEditingKey(e.Key) ||
                e.Key == numDecimal ||
                (e.Key == Key.Decimal && decimalSeparator == ".")))
            {
                e.Handled = false;
            }
            else
            {
                // Marking the key handled stops it from reaching the control, so the character
                // never appears in the box.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shared across text boxes, so it holds the text of whichever one last gained focus;
        /// leaving a box with that same text skips the catalog lookup.
        /// </summary>
        string _originalString;
        /// <summary>
        /// Set to true only in TextBox_LostFocus and reset only in TextBox_TextChanged;
        /// SaveToCatalog leaves it set, so every trigger after it is raised saves again until text
        /// changes.
        /// </summary>
        bool _saveToCatalog = false;

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            _originalString = (sender as TextBox).Text;
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var viewModel = (RunningMediaConditionViewModel)this.DataContext;
            if (viewModel == null) return;

            if ((sender as TextBox).Text == _originalString) return;

            // A false result means the entered text has no catalog entry, which arms the save for
            // the next lost-focus or value-changed handler.
            var res = viewModel.CheckIfExistInCatalog((sender as TextBox).Text);
            if (!res)
            {
                _saveToCatalog = true;
            }
        }

        /// <summary>
        /// Forwards to the view model's SaveToCatalog only while the flag is raised and a view
        /// model is bound; otherwise it does nothing.
        /// </summary>
        private void SaveToCatalog()
        {
            if (!_saveToCatalog) return;

            var viewModel = (RunningMediaConditionViewModel)this.DataContext;
            if (viewModel == null) return;

            if (_saveToCatalog)
            {
                viewModel.SaveToCatalog();
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _saveToCatalog = false;
        }

        private void TextBox_LostFocus_1(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }

        private void TextBox_LostFocus_2(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }

        private void TextBox_LostFocus_3(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }

        private void DatePicker_LostFocus(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }

        private void TextBox_LostFocus_4(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }

        private void RadNumericUpDown_LostFocus(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }

        private void RadNumericUpDown_LostFocus_1(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }

        private void RadNumericUpDown_LostFocus_2(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }

        /// <summary>
        /// Calls SaveToCatalog on each text change of its source, whereas TextBox_TextChanged
        /// lowers the flag instead.
        /// </summary>
        private void TextBoxBase_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            SaveToCatalog();
        }

        private void DatePicker_OnSelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            SaveToCatalog();
        }

        private void RadRangeBase_OnValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
        {
            SaveToCatalog();
        }

        private void emptybf_KeyDown(object sender, KeyEventArgs e)
        {
            this.HandleKey(e);
        }

        private void emptybf_LostFocus(object sender, RoutedEventArgs e)
        {
            var viewModel = (RunningMediaConditionViewModel)this.DataContext;
            if (viewModel == null) return;
            double val;
            // Double.TryParse uses the current culture, so "1,5" reads as 1.5 under a ","
            // separator. An empty or unparsable entry leaves the stored value unchanged and
            // rewrites the box with it to five decimals, or with "N/A" when it is zero.
            if (!Double.TryParse((sender as TextBox).Text, out val))
            {
                (sender as TextBox).Text = viewModel.SelectedMedia.BufferCapacity == (decimal)0.0 ? "N/A" : viewModel.SelectedMedia.BufferCapacity.ToString("F5");
                return;
            }
            // Out-of-range entries are clamped and the box is rewritten to five decimals: with a
            // minimum of 0.1 and a maximum of 2, typing 5 stores 2 and shows 2.00000. An in-range
            // entry is stored and left as typed.
            if ((decimal)val < viewModel.SelectedMedia.BufferCapacityMin)
            {
                viewModel.SelectedMedia.BufferCapacity = viewModel.SelectedMedia.BufferCapacityMin;
                (sender as TextBox).Text = viewModel.SelectedMedia.BufferCapacity.ToString("F5");
            }
            else if ((decimal)val > viewModel.SelectedMedia.BufferCapacityMax)
            {
                viewModel.SelectedMedia.BufferCapacity = viewModel.SelectedMedia.BufferCapacityMax;
                (sender as TextBox).Text = viewModel.SelectedMedia.BufferCapacity.ToString("F5");
            }
            else
            {
                viewModel.SelectedMedia.BufferCapacity = (decimal)val;
            }

            SaveToCatalog();

            // Checked after storing and saving, so a stored zero is shown as "N/A" rather than
            // 0.00000.
            if (viewModel.SelectedMedia.BufferCapacity == (decimal) 0.0)
            {
                (sender as TextBox).Text = "N/A";
            }
        }

        private void emptybf_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void emptybf_GotFocus(object sender, RoutedEventArgs e)
        {
            var viewModel = (RunningMediaConditionViewModel)this.DataContext;
            if (viewModel == null)
                return;

            // Clears the "N/A" placeholder so typing starts from an empty box. If the box is left
            // empty, parsing fails in emptybf_LostFocus and the placeholder returns while the
            // stored value is zero.
            if ((sender as TextBox).Text == "N/A")
            {
                (sender as TextBox).Text = "";
            }
        }

        private void emptybf2_GotFocus(object sender, RoutedEventArgs e)
        {
            var viewModel = (RunningMediaConditionViewModel)this.DataContext;
            if (viewModel == null)
                return;

            if ((sender as TextBox).Text == "N/A")
            {
                (sender as TextBox).Text = "";
            }
        }

        /// <summary>
        /// Applies the same parse, clamp, save and "N/A" steps as emptybf_LostFocus to
        /// BufferFactor, using its BufferFactorMin and BufferFactorMax bounds.
        /// </summary>
        private void emptybf2_LostFocus(object sender, RoutedEventArgs e)
        {
            var viewModel = (RunningMediaConditionViewModel)this.DataContext;
            if (viewModel == null) return;
            double val;
            if (!Double.TryParse((sender as TextBox).Text, out val))
            {
                (sender as TextBox).Text = viewModel.SelectedMedia.BufferFactor == (decimal)0.0 ? "N/A" : viewModel.SelectedMedia.BufferFactor.ToString("F5");
                return;
            }
            if ((decimal)val < viewModel.SelectedMedia.BufferFactorMin)
            {
                viewModel.SelectedMedia.BufferFactor = viewModel.SelectedMedia.BufferFactorMin;
                (sender as TextBox).Text = viewModel.SelectedMedia.BufferFactor.ToString("F5");
            }
            else if ((decimal)val > viewModel.SelectedMedia.BufferFactorMax)
            {
                viewModel.SelectedMedia.BufferFactor = viewModel.SelectedMedia.BufferFactorMax;
                (sender as TextBox).Text = viewModel.SelectedMedia.BufferFactor.ToString("F5");
            }
            else
            {
                viewModel.SelectedMedia.BufferFactor = (decimal)val;
            }

            SaveToCatalog();

            if (viewModel.SelectedMedia.BufferFactor == (decimal)0.0)
            {
                (sender as TextBox).Text = "N/A";
            }
        }

        private void emptybf2_KeyDown(object sender, KeyEventArgs e)
        {
            this.HandleKey(e);
        }
    }
}
