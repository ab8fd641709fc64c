/*
 * Code-behind for a pretreatment editor control that restricts keystrokes to numeric input and
 * arms a catalog save when edited text is new. TextBox_GotFocus records the entry text.
 * TextBox_LostFocus passes the new text and false to the view model's CheckIfExistInCatalog and
 * raises _saveToCatalog when the text is absent, and TextBox_TextChanged lowers the flag. The
 * other lost-focus handlers call SaveToCatalog, which calls the view model's SaveToCatalog with
 * false only while the flag is raised.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MIRONO.Infrastructure.Helpers;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Pretreatments;

namespace Xfe.View.Base.View.Conditions.AssayStrategies.Pretreatments
{
    /// <summary>
    /// Interaction logic for PretreatmentView.xaml
    /// </summary>
    public partial class PretreatmentView : UserControl
    {
        public PretreatmentView()
        {
            InitializeComponent();
        }

        private void RadNumericUpDown_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            this.HandleKey(e);
        }

        private void HandleKey(System.Windows.Input.KeyEventArgs e)
        {
            string decimalSeparator = Convert.ToString(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);

            // Left as Key.None for separators other than "," and ".", so no main-row separator key
            // is accepted then.
            Key numDecimal = Key.None;

            if (decimalSeparator == ",")
            {
                numDecimal = Key.OemComma;
            }
            else if (decimalSeparator == ".")
            {
                numDecimal = Key.OemPeriod;
            }

            // Only digit keys, editing and navigation keys (Back, Delete, Tab, arrows), the main-row
            // key matching the separator and, for a "." culture, the numeric keypad decimal key pass
            // through; anything else is marked handled and swallowed.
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
                e.Handled = true;
            }
        }

        /// <summary>
        /// Holds the text of whichever text box last gained focus; TextBox_LostFocus compares
        /// against it to skip the catalog lookup when nothing changed.
        /// </summary>
        string _originalString;
        /// <summary>
        /// Set to true only in TextBox_LostFocus and reset only in TextBox_TextChanged;
        /// SaveToCatalog leaves it set, so each later lost-focus handler saves again until text
        /// changes.
        /// </summary>
        bool _saveToCatalog = false;

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var viewModel = (PretreatmentConditionDetailViewModel)this.DataContext;
            if (viewModel == null) return;

            if ((sender as TextBox).Text == _originalString) return;

            // A false result means the text is not yet in the catalog, so the next lost-focus
            // handler will save it.
            var res = viewModel.CheckIfExistInCatalog((sender as TextBox).Text, false);
            if (!res)
            {
                _saveToCatalog = true;
            }

        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            _originalString = (sender as TextBox).Text;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _saveToCatalog = false;
        }

        private void TextBox_LostFocus_1(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }

        /// <summary>
        /// Returns early when the flag is lowered or no view model is bound, so lost-focus handlers
        /// that fire without a new entry do nothing.
        /// </summary>
        private void SaveToCatalog()
        {
            if (!_saveToCatalog) return;

            var viewModel = (PretreatmentConditionDetailViewModel)this.DataContext;
            if (viewModel == null) return;

            if (_saveToCatalog)
            {
                viewModel.SaveToCatalog(false);
            }

        }

        private void CompoundTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }

        private void TextBox_LostFocus_2(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }

        private void RadNumericUpDown_LostFocus(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }

        private void ComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }

        private void CompoundTextBox_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void CompoundTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void RadNumericUpDown_LostFocus_1(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }
    }
}
