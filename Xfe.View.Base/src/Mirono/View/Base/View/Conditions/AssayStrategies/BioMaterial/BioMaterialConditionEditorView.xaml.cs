/*
 * Code-behind for a biomaterial condition editor that filters numeric key input and decides when
 * to ask the bound CellMaterialBaseViewModel to save an entry to its catalog. GotFocus stores a
 * text box's text, and the matching LostFocus compares against it. If the text changed and the
 * view model reports it is not already in the catalog, a shared flag is set. TextBox_TextChanged
 * clears that flag. The other lost-focus, text-changed and date-changed handlers all route through
 * SaveToCatalog, which calls the view model only while the flag is set.
 */
namespace Mirono.View.Base.View.Conditions.AssayStrategies.BioMaterial
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.BioMaterial;

    /// <summary>
    /// Interaction logic for BioMaterialConditionEditorView.xaml
    /// </summary>
    public partial class BioMaterialConditionEditorView : UserControl
    {
        /// <summary>
        /// Text of the box when it last received focus, kept as the baseline that TextBox_LostFocus
        /// compares against.
        /// </summary>
        private string _originalString;
        /// <summary>
        /// Set only by TextBox_LostFocus for a changed, uncatalogued value, and cleared by
        /// TextBox_TextChanged; SaveToCatalog acts only while it is true.
        /// </summary>
        private bool _saveToCatalog;

        public BioMaterialConditionEditorView()
        {
            this.InitializeComponent();
            _saveToCatalog = false;
        }

        private void RadNumericUpDown_KeyDown(object sender, KeyEventArgs e)
        {
            this.HandleKey(e);
        }

        /// <summary>
        /// Lets only the top-row digit keys D0 to D9 reach the control; every other key is marked
        /// handled and suppressed, including numpad digits, Backspace and Delete.
        /// </summary>
        private void HandleKey(KeyEventArgs e)
        {
            if ((e.Key >= Key.D0) && (e.Key <= Key.D9))
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            this.HandleKey(e);
        }

        private void TextBox_KeyDown_1(object sender, KeyEventArgs e)
        {
            this.HandleKey(e);
        }

        /// <summary>
        /// Example: focus a box showing "A", type "B" and leave; the text differs from "A", so if
        /// the catalog lacks "B" the flag is set for a later SaveToCatalog call.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var viewModel = (CellMaterialBaseViewModel)this.DataContext;

            if (viewModel == null)
            {
                return;
            }

            // An unchanged value never sets the flag, so just tabbing through a box saves nothing.
            if ((sender as TextBox).Text == _originalString)
            {
                return;
            }

            if (!viewModel.CheckIfExistInCatalog((sender as TextBox).Text))
            {
                _saveToCatalog = true;
            }
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            _originalString = (sender as TextBox).Text;
        }

        private void TextBox_LostFocus_1(object sender, RoutedEventArgs e)
        {
            this.SaveToCatalog();
        }

        private void TextBox_LostFocus_2(object sender, RoutedEventArgs e)
        {
            this.SaveToCatalog();
        }

        private void TextBox_LostFocus_3(object sender, RoutedEventArgs e)
        {
            this.SaveToCatalog();
        }

        private void TextBox_LostFocus_4(object sender, RoutedEventArgs e)
        {
            this.SaveToCatalog();
        }

        private void TextBox_LostFocus_5(object sender, RoutedEventArgs e)
        {
            this.SaveToCatalog();
        }

        private void DatePicker_LostFocus(object sender, RoutedEventArgs e)
        {
            this.SaveToCatalog();
        }

        private void TextBox_LostFocus_6(object sender, RoutedEventArgs e)
        {
            this.SaveToCatalog();
        }

        private void DatePicker_LostFocus_1(object sender, RoutedEventArgs e)
        {
            this.SaveToCatalog();
        }

        /// <summary>
        /// Needs both the pending flag and a non-null DataContext; the direct cast throws if
        /// DataContext holds some other type.
        /// </summary>
        private void SaveToCatalog()
        {
            if (!_saveToCatalog)
            {
                return;
            }

            var viewModel = (CellMaterialBaseViewModel)this.DataContext;

            if (viewModel == null)
            {
                return;
            }

            viewModel.SaveToCatalog();
        }

        /// <summary>
        /// Typing in this box cancels any pending save until the next TextBox_LostFocus check sets
        /// the flag again.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _saveToCatalog = false;
        }

        /// <summary>
        /// Text edits elsewhere and date selections act as save triggers, but they save only if a
        /// save is already pending.
        /// </summary>
        private void TextBoxBase_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            this.SaveToCatalog();
        }

        private void DatePicker_OnSelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SaveToCatalog();
        }
    }
}
