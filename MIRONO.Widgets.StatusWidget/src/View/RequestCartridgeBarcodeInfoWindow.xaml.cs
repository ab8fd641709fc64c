/*
 * Validates the lot number and serial number a user types for a cartridge, on each key press and
 * each text change, and writes error flags, messages and validity into the
 * RequestCartridgeBarcodeInfoViewModel taken from DataContext. RadNumericUpDown_KeyDown filters
 * keys for RadNumericUpDown senders through HandleKey. The lot handler checks the leading type
 * letter against IXfeCartridgeService and the current instrument from IXFEServiceProxy, copies
 * that letter into the serial box, then checks the digits. The serial handler repeats the type
 * checks, also requires the view model's two cartridge types to agree, and checks its own digits.
 * Each text handler does nothing when DataContext is not that view model.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows.Markup;
using System.Windows;
using MIRONO.Widgets.StatusWidget.ViewModel;
using System.Windows.Controls;
using System.Windows.Input;
using MIRONO.Infrastructure.Helpers;
using Telerik.Windows.Controls;
using MIRONO.Infrastructure.Interfaces;
using CommonServiceLocator;
using MIRONO.Infrastructure.Interfaces.Services;
using System.Threading;
using MIRONO.Presentation.Controls;

namespace MIRONO.Widgets.StatusWidget.View
{
    [Export(typeof(IRequestCartridgeBarcodeInfoWindow))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class RequestCartridgeBarcodeInfoWindow : Window, IRequestCartridgeBarcodeInfoWindow
    {
        public RequestCartridgeBarcodeInfoWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Fixed at true, as in the other barcode windows here.
        /// </summary>
        public bool DoNotCloseWindowAutomatically
        {
            get { return true; }
        }

        #region Event Handlers

        /// <summary>
        /// Senders that are not RadNumericUpDown are ignored. A control whose Minimum is below zero
        /// may receive the minus key, so with Minimum 0 minus is swallowed while with Minimum -10
        /// it passes.
        /// </summary>
        private void RadNumericUpDown_KeyDown(object sender, KeyEventArgs e)
        {
            if(sender is RadNumericUpDown)
            {
                if ((sender as RadNumericUpDown).Minimum < 0)
                {
                    //accept negatives
                    HandleKey(e,true);
                }
                else
                {
                    //no negatives
                   HandleKey(e);
                }   
            }
        }


        /// <summary>
        /// Lets digits, editing and navigation keys, the culture's decimal key and optionally minus
        /// through; every other key is marked handled and never reaches the control.
        /// </summary>
        private void HandleKey(KeyEventArgs e, bool acceptNeg = false)
        {
            // The separator comes from the thread culture, not from the control. A ',' culture
            // enables the OemComma key and a '.' culture enables OemPeriod. For any other
            // separator the key stays Key.None, and no main-keyboard separator key is accepted.
            var currentCulture = Thread.CurrentThread.CurrentCulture;
            string decimalSeparator = currentCulture.NumberFormat.NumberDecimalSeparator;
            Key decimalSeparatorKey = Key.None;
            if (decimalSeparator == ",")
            {
                decimalSeparatorKey = Key.OemComma;
            }
            else if (decimalSeparator == ".")
            {
                decimalSeparatorKey = Key.OemPeriod;
            }
            // Numpad Decimal is allowed only when the separator is '.', so under a ',' culture
            // only the main-keyboard comma works. Minus means only the OemMinus key, not numpad
            // Subtract.
            if ((e.Key >= Key.D0 && e.Key <= Key.D9) //Allow only numeric values
                || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                || KeyboardHelper.IsEditingKey(e.Key)
                || (e.Key == decimalSeparatorKey)
                || (e.Key == Key.Decimal && (decimalSeparator == "."))
                || (e.Key == Key.OemMinus && acceptNeg)
                )
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }
            // The warning is cleared on every key press, whether or not the key was blocked.
            RequestCartridgeBarcodeInfoViewModel viewModel = this.DataContext as RequestCartridgeBarcodeInfoViewModel;
            if (viewModel != null)
            {
                viewModel.DisplayWarningMessage = false;
            }
        }

        /// <summary>
        /// Runs on each change of the lot box. The checks stop at the first failure, set
        /// LotEntryError and LotErrorMessage, and return. Those early returns also skip the final
        /// EnableEntry reset, so ValidLotNumber and EnableEntry keep their previous values.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RequestCartridgeBarcodeInfoViewModel viewModel = this.DataContext as RequestCartridgeBarcodeInfoViewModel;
            if (viewModel == null)
                return;

            // Validation works on an upper-case copy while the box keeps the typed case, so
            // 'b12345' is checked as 'B12345'.
            string lotNum = lotNumber.Text.ToUpper();
           
            if (lotNum.Length >= 1)
            {
                char firstChar = lotNum[0];
                // The first letter is the cartridge type code passed to the service and copied
                // into the serial box.
                string cartType = lotNum.Substring(0, 1);
                if (firstChar < 'A' || firstChar > 'Z')
                {
                    viewModel.LotEntryError = true;
                    viewModel.LotErrorMessage = "Invalid entry - Please contact support.";
                    return;
                }
                viewModel.LotEntryError = false;
                var service = ServiceLocator.Current.GetInstance<IXfeCartridgeService>();
                if (!service.IsCartridgeTypeAvailable(cartType))
                {
                    viewModel.LotEntryError = true;
                    viewModel.LotErrorMessage = "Unknown cartridge type - Please contact support.";
                    return;
                }
                else if (!service.IsCartridgeCompatibleWithInstrument(cartType, ServiceLocator.Current.GetInstance<IXFEServiceProxy>().CurrentInstrument))
                { viewModel.LotEntryError = true;
                    viewModel.LotErrorMessage = "Cartridge type not compatible - Please contact support.";
                    return;
                }

                else { 
                    viewModel.LotEntryError = false; 
                }
                // The type's column count must equal the current instrument's ColumnCount. The
                // instrument is fetched again from the service locator for each check.
                if (service.NumColumsFromCartridgeType(cartType) != ServiceLocator.Current.GetInstance<IXFEServiceProxy>().CurrentInstrument.ColumnCount)
                {
                    viewModel.LotEntryError = true;
                    viewModel.LotErrorMessage = "Invalid cartridge type - Please contact support.";
                    return;
                }
                else {
                    viewModel.LotEntryError = false;
                }
                // Keeps the serial's first character in step with the lot's type letter. An empty
                // or one-character serial becomes just the letter, while 'X123' with lot letter
                // 'B' becomes 'B123'. Assigning Text raises the serial box's TextChanged whenever
                // the value changes.
                if(serialNumber.Text.Length == 0 || serialNumber.Text.Length == 1)
                {
                    serialNumber.Text = cartType;
                }
                else
                {
                    //not 0 or 1 - set first character to cartridge type
                    serialNumber.Text = cartType + serialNumber.Text.Substring(1, (serialNumber.Text.Length - 1)); 
                }
                if (lotNum.Length > 1)
                {
                    bool containsErrors = false;
                    // Position 1 may be a digit or 'E', and every later position must be a digit,
                    // so 'AE1234' and 'A51234' pass while 'AEE234' fails. The flag is written once
                    // after the loop, so passing text also clears an earlier error.
                    for (int i = 1; i < lotNum.Length; i++)
                    {
                        string currentChar = lotNum.Substring(i, 1);
                        if (i == 1)//first character must be a digit or E
                        {
                            if (currentChar[0] != 'E')
                            {
                                if (currentChar[0] < '0' || currentChar[0]>'9')
                                {
                                    containsErrors = true;
                                }
                            }
                        }
                        else if (i > 1)
                        {
                            if (currentChar[0] < '0' || currentChar[0] > '9') //all others must be numeric
                            {
                                containsErrors = true;
                            }
                        }
                    }
                    viewModel.LotEntryError = containsErrors;
                    if(containsErrors)
                    {
                        viewModel.LotErrorMessage = "Invalid entry - Please contact support.";
                    }
                }
                // Only a six-character lot with no error and no warning counts as valid. Entry is
                // then disabled around OnLotNumberChanged and turned back on only if that call
                // returns false. Any other length, such as 'A1234', marks the lot invalid.
                if (lotNum.Length == 6)
                {
                    if (!viewModel.LotEntryError && !viewModel.LotEntryWarning  )
                    {
                        viewModel.EnableEntry = false;
                        viewModel.ValidLotNumber = true;
                        // re-enable entry fields (or get error messge...
                        var foundInCache = viewModel.OnLotNumberChanged();
                        if (!foundInCache)
                        {
                            viewModel.EnableEntry = true;
                        }
                    }
                    else
                    {
                        viewModel.ValidLotNumber = false;
                    }
                }
                else
                {
                    viewModel.ValidLotNumber = false;
                }
            }
            else if (lotNum.Length == 0)
            {
                viewModel.LotEntryError = false;
            }
            // An invalid lot leaves entry disabled, including when the box is empty.
            if (!viewModel.ValidLotNumber)
            {
                viewModel.EnableEntry = false;
            }

        }

        /// <summary>
        /// Runs on each change of the serial box, including the changes the lot handler makes.
        /// </summary>
        private void SerialNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            RequestCartridgeBarcodeInfoViewModel viewModel = this.DataContext as RequestCartridgeBarcodeInfoViewModel;
            if (viewModel == null)
                return;

            string serNum = serialNumber.Text.ToUpper();

            // Reset first, so every early return below leaves the serial invalid.
            viewModel.ValidSerialNumber = false;

            if (serNum.Length >= 1)
            {
                char firstChar = serNum[0];
                string cartType = serNum.Substring(0, 1);

                if (firstChar < 'A' || firstChar > 'Z')
                {
                    viewModel.SerialEntryError = true;
                    viewModel.SerialErrorMessage = "Invalid entry - Please contact support.";
                    return;
                }
                viewModel.SerialEntryError = false;

                var service = ServiceLocator.Current.GetInstance<IXfeCartridgeService>();
                if (!service.IsCartridgeTypeAvailable(cartType))
                {
                    viewModel.SerialErrorMessage = "Unknown cartridge type - Please contact support.";
                    viewModel.SerialEntryError = true;
                    return;
                }
                else if (!service.IsCartridgeCompatibleWithInstrument(cartType, ServiceLocator.Current.GetInstance<IXFEServiceProxy>().CurrentInstrument))
                {
                    viewModel.SerialEntryError = true;
                    viewModel.SerialErrorMessage = "Cartridge type not compatible - Please contact support.";
                    return;
                }
                else
                {
                    viewModel.SerialEntryError = false;
                }
                if (service.NumColumsFromCartridgeType(cartType) != ServiceLocator.Current.GetInstance<IXFEServiceProxy>().CurrentInstrument.ColumnCount)
                {
                    viewModel.SerialEntryError = true;
                    viewModel.LotErrorMessage = "Invalid cartridge type - Please contact support.";
                    return;
                }
                else
                {
                    viewModel.SerialEntryError = false;
                }
                // When CartridgeType2 differs from CartridgeType, the serial is flagged and its
                // digits are not checked.
                if (viewModel.CartridgeType2 != viewModel.CartridgeType) //there's been an update to the cartridge dial - needs to match the bar code
                {
                    viewModel.LotErrorMessage = "Cartridge type mismatch.";
                    viewModel.SerialEntryError = true;
                    return;
                }      
                
                if ( serNum.Length > 1)
                {
                    bool containsErrors = false;
                    // Every character after the type letter must be a digit, so 'B12345' passes
                    // and becomes valid at length six, while 'B12A45' is flagged. A one-letter
                    // serial skips this block and stays invalid.
                    for (int i = 1; i < serNum.Length; i++)
                    {
                        string currentChar = serNum.Substring(i, 1);
                        {
                            if (currentChar[0] < '0' || currentChar[0] > '9')
                            {
                                containsErrors = true;
                            }
                        }
                        
                    }
                    viewModel.SerialEntryError = containsErrors;
                    if (containsErrors)
                    {
                        viewModel.LotErrorMessage = "Invalid entry - Please contact support.";
                    }
                    if (serNum.Length == 6 && !viewModel.SerialEntryError)
                    {
                        viewModel.ValidSerialNumber = true;
                    }
                }
            }
            else if (serNum.Length == 0)
            {
                // Clearing the box clears the error, but the serial stays invalid.
                viewModel.SerialEntryError = false;
            }
        }
        #endregion Event Handlers
    }
}
