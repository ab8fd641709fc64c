/*
 * Code-behind for a reagent control that filters numeric key input by the current culture,
 * forwards context-menu remove and duplicate commands to a PortLocationViewModel, and requests
 * catalog saves on a PortInjectionDetailViewModel. Catalog saving follows a focus-tracking
 * pattern: GotFocus stores the text, and LostFocus sets a pending flag when the text changed and
 * is not yet in the catalog. TextChanged clears the flag. OnLostFocus_SaveToCatalog then saves
 * only while the flag is set.
 */
namespace Mirono.View.Base.View.Conditions.AssayStrategies.Injections
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Injections;
    using MIRONO.Infrastructure.Helpers;
    using System.Threading;

    /// <summary>
    /// Interaction logic for ReagentControl.xaml
    /// </summary>
    public partial class ReagentControl : UserControl
    {
        /// <summary>
        /// Pending-save flag, set by UIElement_OnLostFocus and cleared by
        /// TextBoxBase_OnTextChanged.
        /// </summary>
        private bool _saveToCatalog;
        /// <summary>
        /// Starts empty, so a box that loses focus without first getting focus is compared against
        /// "".
        /// </summary>
        private string _originalString = "";

        public ReagentControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Removal goes through a PortLocationViewModel obtained from XfeHelper.FindAncestor, while
        /// duplication below uses this control's own DataContext; if either is null, nothing
        /// happens.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = XfeHelper.FindAncestor<PortLocationViewModel>(this);

            viewModel?.ExecuteRemoveContent(null);
        }

        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            var portLocationViewModel = DataContext as PortLocationViewModel;

            portLocationViewModel?.ExecuteDuplicate(null);
        }

        private void RadNumericUpDown_KeyDown(object sender, KeyEventArgs e)
        {
            HandleKey(e);
        }

        /// <summary>
        /// The accepted separator key follows the current culture. With "," OemComma passes; with
        /// "." OemPeriod and the numpad Decimal key pass. With any other separator decimalKey stays
        /// Key.None, so no separator key is accepted.
        /// </summary>
        private void HandleKey(KeyEventArgs e)
        {
            var decimalSeparator = Convert.ToString(Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);

            var decimalKey = Key.None;

            if (decimalSeparator == ",")
            {
                decimalKey = Key.OemComma;
            }
            else if (decimalSeparator == ".")
            {
                decimalKey = Key.OemPeriod;
            }

            // Digits from both the top row and the numpad pass, along with whatever
            // KeyboardHelper.IsEditingKey accepts.
            if (((e.Key >= Key.D0) && (e.Key <= Key.D9)) || ((e.Key >= Key.NumPad0) && (e.Key <= Key.NumPad9)) ||
                KeyboardHelper.IsEditingKey(e.Key) ||
                (e.Key == decimalKey) || ((e.Key == Key.Decimal) && (decimalSeparator == ".")))
            {
                e.Handled = false;
            }
            else
            {
                // Handled suppresses every other key.
                e.Handled = true;
            }
        }

        /// <summary>
        /// The exact type comparison means a subclass of PortInjectionDetailViewModel never sets
        /// the flag.
        /// </summary>
        private void UIElement_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (DataContext != null && DataContext.GetType() == typeof(PortInjectionDetailViewModel))
            {
                PortInjectionDetailViewModel model = (PortInjectionDetailViewModel)DataContext;

                if (model == null)
                {
                    return;
                }

                if ((sender as TextBox).Text == _originalString)
                {
                    return;
                }

                if (!model.CheckIfExistInCatalog((sender as TextBox).Text))
                {
                    _saveToCatalog = true;
                }
            }
        }

        private void UIElement_OnGotFocus(object sender, RoutedEventArgs e)
        {
            _originalString = (sender as TextBox).Text;
        }

        private void TextBoxBase_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            _saveToCatalog = false;
        }

        /// <summary>
        /// The direct cast throws if DataContext is non-null and not a
        /// PortInjectionDetailViewModel; a null DataContext just returns.
        /// </summary>
        private void SaveToCatalog()
        {
            if (!_saveToCatalog)
            {
                return;
            }

            PortInjectionDetailViewModel model = (PortInjectionDetailViewModel)DataContext;

            if (model == null)
            {
                return;
            }

            if (_saveToCatalog)
            {
                model.SaveToCatalog();
            }
        }

        private void OnLostFocus_SaveToCatalog(object sender, RoutedEventArgs e)
        {
            SaveToCatalog();
        }
    }
}
