/*
 * Validates a plate barcode as it is typed and writes EntryError, ErrorMessage and ValidBarcode on
 * the RequestPlateBarCodeInfoViewModel from DataContext. The leading letter names a plate type
 * that IXfePlateService must know and whose column count must match the current instrument from
 * IXFEServiceProxy. The remaining characters are then checked by length. Only a 12-character form
 * ending in V or K, or an 18-character form ending in a letter, is accepted as valid.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows.Markup;
using System.Windows;
using MIRONO.Widgets.StatusWidget.ViewModel;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using MIRONO.Infrastructure.Interfaces;
using CommonServiceLocator;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;

namespace MIRONO.Widgets.StatusWidget.View
{
    [Export(typeof(IRequestPlateBarcodeInfoWindow))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class RequestPlateBarcodeInfoWindow : Window, IRequestPlateBarcodeInfoWindow
    {
        public RequestPlateBarcodeInfoWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Fixed at true, as in the other barcode windows.
        /// </summary>
        public bool DoNotCloseWindowAutomatically
        {
            get { return true; }
        }

        #region Event Handlers

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RequestPlateBarCodeInfoViewModel viewModel = this.DataContext as RequestPlateBarCodeInfoViewModel;
            if (viewModel == null)
                return;

            string newText = barcodeBox.Text.ToUpper();
            // Cleared up front, so any return or partial length leaves the barcode invalid; only
            // the two complete forms below set it.
            viewModel.ValidBarcode = false;
            if (newText.Length >= 1)
            {
                // Input is capped at 18 characters, with the caret moved to the end. Assigning
                // Text raises TextChanged again for the truncated value, and this call then
                // continues on that same value.
                if (newText.Length > 18)
                {
                    barcodeBox.Text = newText.Substring(0, 18);
                    newText = barcodeBox.Text;
                    barcodeBox.CaretIndex = 18;
                }
                char firstChar = newText[0];
                if (firstChar < 'A' || firstChar > 'Z')
                {
                    viewModel.EntryError = true;
                    viewModel.ErrorMessage = "Invalid entry - Please contact support.";
                    return;
                }
                
                viewModel.EntryError = false;
                var service = ServiceLocator.Current.GetInstance<IXfePlateService>();
                // The plate type is only the first letter, passed to the service as a
                // one-character string.
                if (!service.IsPlateTypeAvailable(firstChar.ToString()))
                {
                    viewModel.ErrorMessage = "Unknown plate type - Please contact support.";
                    viewModel.EntryError = true;
                    return;
                }
                viewModel.EntryError = false;
                //check to prevent wrong plate type (8 column with 12 column instrument etc)
                 
                if (service.NumColumnsFromPlateType(firstChar.ToString()) != ServiceLocator.Current.GetInstance<IXFEServiceProxy>().CurrentInstrument.ColumnCount)
                {
                    viewModel.EntryError = true;
                    viewModel.ErrorMessage = "Invalid plate type - Please contact support.";
                    return;
                }
                viewModel.EntryError = false;
                //columns are the same - check for valid number of characters for plate type.
                if (newText.Length > 1 && newText.Length < 12)
                {
                    bool containsErrors = false;
                    for (int i = 1; i < newText.Length; i++)
                    {
                        string currentChar = newText.Substring(i, 1);
                        if (currentChar[0] < '0' || currentChar[0] > '9') {
                            containsErrors = true;
                        }
                    }
                    viewModel.EntryError = containsErrors;
                    if (containsErrors)
                    {
                        viewModel.ErrorMessage = "Invalid entry - Please contact support.";
                    }
                }
                else if(newText.Length == 12)
                {//check for proper vessel type
                    bool containsErrors = false;
                    // At length 12, positions 1 to 10 must be digits and position 11 may be a
                    // digit, 'V' or 'K'. Only 'V' or 'K' makes the barcode valid, so
                    // 'A1234567890V' is valid while 'A12345678901' has no error but stays invalid.
                    string plateType = newText.Substring(11, 1);
                    bool isCorrectVessel = false;
                    for (int i = 1; i < 11; i++)
                    {
                        if (newText[i] < '0' || newText[i] > '9')
                        {
                            containsErrors = true;
                        }
                    }
                    if (plateType[0] < '0' || plateType[0] > '9')
                    {
                        if (plateType[0] != 'V' && plateType[0] != 'K')
                        {
                            containsErrors = true;
                        }
                        else
                        {
                            isCorrectVessel = true;
                        }                        
                    }
                    viewModel.EntryError = containsErrors;
                    if (containsErrors)
                    {
                        viewModel.ErrorMessage = "Invalid entry - Please contact support.";
                    }
                    if(!viewModel.EntryError && isCorrectVessel)
                    {
                        viewModel.ValidBarcode = true;
                    }
                }
                
                // Lengths 13 to 17 continue the long form: position 11 must not be 'V' or 'K', and
                // positions from 12 on must be digits. Positions 1 to 10 are not checked in this
                // block.
                if (newText.Length > 12 && newText.Length < 18)
                {
                    bool containsErrors = false;
                    string plateType = newText.Substring(11, 1);
                    if (plateType[0] == 'V' || plateType[0] == 'K')
                    {
                        containsErrors = true;
                    }
          
                    for (int i = 12; i < newText.Length; i++)
                    {
                        string currentChar = newText.Substring(i, 1);
                        if (currentChar[0] < '0' || currentChar[0] > '9')
                        {
                            containsErrors = true;
                        }
                    }
                    viewModel.EntryError = containsErrors;
                    if (containsErrors)
                    {
                        viewModel.ErrorMessage = "Invalid entry - Please contact support.";
                        return;
                    }
                }
                else if (newText.Length == 18)
                {// last check for alpha
                    bool containsErrors = false;
                    // At full length, positions 1 to 16 must be digits and position 17 must be a
                    // letter, so 'A1234567890123456B' is valid.
                    char lastChar = newText.Substring(17, 1)[0];
                    if (lastChar < 'A' || lastChar > 'Z')
                    {
                        containsErrors = true;
                    }
                    for (int i = 1; i < 17; i++)
                    {
                        if (newText[i] < '0' || newText[i] > '9')
                        {
                            containsErrors = true;
                        }
                    }
                    viewModel.EntryError = containsErrors;
                    if (containsErrors)
                    {
                        viewModel.ErrorMessage = "Invalid entry - Please contact support.";
                    }
                    if(!viewModel.EntryError)
                    {
                        viewModel.ValidBarcode = true;
                        return;
                    }
                } else if(newText.Length > 18)
                {
                    viewModel.EntryError = true;
                    viewModel.ErrorMessage = "Invalid entry - Please contact support.";
                    return;
                }
            }
            else if (newText.Length == 0)
            {
                // An empty box clears the error; ValidBarcode was already set to false above.
                viewModel.EntryError = false;
            }
        }
        #endregion Event Handlers
    }
}
