/*
 * A WPF window exported through MEF as IDataQCGraphOptionsWindow; the non-shared policy gives each
 * import a new instance. Its close command closes one window owned by the application's main
 * window, not necessarily this one. Eight key-down handlers pass keystrokes to two shared filters
 * that accept digits, editing keys and the current culture's decimal separator; only one of the
 * filters also accepts a minus key.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MIRONO.Infrastructure.Helpers;
using System.Transactions;
using System.Threading;
using MIRONO.Presentation.Controls;
using Infragistics.Controls.Interactions;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Interfaces.ChartOptions;

namespace Xfe.View.PropertyPanes.View
{
    /// <summary>
    /// Interaction logic for DataQCGraphOptions.xaml
    /// </summary>
    [Export(typeof(IDataQCGraphOptionsWindow))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class DataQCGraphOptions : Window, IDataQCGraphOptionsWindow
    {
        /// <summary>
        /// Created once in the constructor and exposed read-only through CloseWindowCommand for
        /// binding; CanCloseWindow returns true, so the command is never disabled.
        /// </summary>
        readonly RelayCommand closeWindowCommand;
        public DataQCGraphOptions()
        {
            InitializeComponent();
            closeWindowCommand = new RelayCommand(OnCloseWindow, CanCloseWindow);
        }

        #region commands
        public RelayCommand CloseWindowCommand
        {
            get
            {
                return closeWindowCommand;
            }
        }

        /// <summary>
        /// Used for the viewmodel to determine if triggering the Close event is 
        /// allowed when Close Command is fired
        /// </summary>
        bool CanCloseWindow(object arg) { return true; }


        /// <summary>
        /// Called to close the View when Close Command is fired
        /// </summary>
        void OnCloseWindow(object arg)
        {
            // Closes at most one of the main window's owned windows: the active one, or the single
            // owned window when there is exactly one. If several are owned and none is active,
            // nothing closes.
            foreach (Window window in Application.Current.MainWindow.OwnedWindows)
            {
                if (window.IsActive || Application.Current.MainWindow.OwnedWindows.Count == 1)
                {
                    window.Close();
                    break;
                }
            }
        }
        #endregion

        #region UI Control Handlers
        /// <summary>
        /// The handlers with no suffix and with suffixes _1, _4 and _5 allow a minus sign; _2, _3,
        /// _6 and _7 do not.
        /// </summary>
        private void RadNumericUpDown_KeyDown(object sender, KeyEventArgs e)
        {
            HandleKey(e);
        }


        private void RadNumericUpDown_KeyDown_1(object sender, KeyEventArgs e)
        {
            HandleKey(e);
        }

        private void RadNumericUpDown_KeyDown_2(object sender, KeyEventArgs e)
        {
            HandleKeyWithoutMinus(e);
        }

        private void RadNumericUpDown_KeyDown_3(object sender, KeyEventArgs e)
        {
            HandleKeyWithoutMinus(e);
        }

        private void RadNumericUpDown_KeyDown_4(object sender, KeyEventArgs e)
        {
            HandleKey(e);
        }

        private void RadNumericUpDown_KeyDown_5(object sender, KeyEventArgs e)
        {
            HandleKey(e);
        }

        private void RadNumericUpDown_KeyDown_6(object sender, KeyEventArgs e)
        {
            HandleKeyWithoutMinus(e);
        }

        private void RadNumericUpDown_KeyDown_7(object sender, KeyEventArgs e)
        {
            HandleKeyWithoutMinus(e);
        }

        /// <summary>
        /// Lets digits, editing and navigation keys, the culture's decimal separator and minus
        /// through to the numeric field; every other key is marked handled and swallowed.
        /// </summary>
        private void HandleKey(KeyEventArgs e)
        {
            String decSepStr = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Stays Key.None when the culture's separator is neither a comma nor a period, so in
            // that case no main-keyboard key counts as the separator.
            Key decSep = Key.None;


            // For example, under a culture whose separator is "," the OemComma key passes and the
            // numpad Decimal key is swallowed; with "." both OemPeriod and numpad Decimal pass.
            if (decSepStr == ",")
            {
                decSep = Key.OemComma;
            }
            else if (decSepStr == ".")
            {
                decSep = Key.OemPeriod;
            }

            // Relies on D0..D9 and NumPad0..NumPad9 each being contiguous in the Key enum. Only
            // OemMinus counts as minus, so the numpad Subtract key falls to the else branch and is
            // swallowed.
            if (((e.Key >= Key.D0) && (e.Key <= Key.D9))
                ||
                ((e.Key >= Key.NumPad0) && (e.Key <= Key.NumPad9))
                ||
                 KeyboardHelper.IsEditingKey(e.Key)
                 ||
                 (e.Key == decSep)
                 || 
                 ((e.Key == Key.Decimal) && (decSepStr == "."))
                 ||
                 (e.Key == Key.OemMinus))
            {
                e.Handled = false;
            }

            else
            {
                e.Handled = true;
            }

        }
        /// <summary>
        /// The same filter as HandleKey without the OemMinus case, so a minus key is swallowed like
        /// any other key not listed.
        /// </summary>
        private void HandleKeyWithoutMinus(KeyEventArgs e)
        {
            String decSepStr = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            Key decSep = Key.None;


            if (decSepStr == ",")
            {
                decSep = Key.OemComma;
            }
            else if (decSepStr == ".")
            {
                decSep = Key.OemPeriod;
            }

            if (((e.Key >= Key.D0) && (e.Key <= Key.D9))
                ||
                ((e.Key >= Key.NumPad0) && (e.Key <= Key.NumPad9))
                ||
                 KeyboardHelper.IsEditingKey(e.Key)
                 ||
                 (e.Key == decSep)
                 ||
                 ((e.Key == Key.Decimal) && (decSepStr == ".")))
            {
                e.Handled = false;
            }

            else
            {
                e.Handled = true;
            }

        }

        #endregion

    }
}
