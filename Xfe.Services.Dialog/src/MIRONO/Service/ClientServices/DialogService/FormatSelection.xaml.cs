/*
 * A modal WPF window with three independent format flags, where ASYR is selected by default and
 * XLSX and PZFX are not. The flags are set before InitializeComponent, so markup that reads them
 * during loading already sees these defaults. The caller reads the flags after ShowDialog returns.
 * OK makes ShowDialog return true; Cancel closes the window without a result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MIRONO.Service.ClientServices.DialogService
{
    /// <summary>
    /// Interaction logic for FormatSelection.xaml
    /// </summary>
    public partial class FormatSelection : Window
    {
        private bool _ASYR_Selected;
        private bool _XLSX_Selected;
        private bool _PZFX_Selected;

        public FormatSelection()
        {
            // The three flags are separate booleans, so nothing here stops any number of them
            // being true, including none.
            ASYR_Selected = true;
            XLSX_Selected = false;
            PZFX_Selected = false;

            InitializeComponent();
        }



        /// <summary>
        /// Sets DialogResult to true, which closes the window, so ShowDialog reports a confirmed
        /// choice; exceptions go to ExceptionHelper instead of the event caller.
        /// </summary>
        private void OkClick(object sender, RoutedEventArgs e)
        {
            try
            {
                    this.DialogResult = true;
            }
            catch (Exception ex)
            {
                MIRONO.Infrastructure.Diagnostics.ExceptionHelper.HandleException(ex);
            }
        }


        private void CancelClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Closing without setting DialogResult makes ShowDialog return false, which lets
                // callers tell this path apart from OkClick.
                this.Close();
            }
            catch (Exception ex)
            {
                MIRONO.Infrastructure.Diagnostics.ExceptionHelper.HandleException(ex);
            }
        }
        public bool ASYR_Selected
        {
            get { return _ASYR_Selected; }
            set { _ASYR_Selected = value; }
        }

        public bool XLSX_Selected
        {
            get { return _XLSX_Selected; }
            set { _XLSX_Selected = value; }
        }

        public bool PZFX_Selected
        {
            get { return _PZFX_Selected; }
            set { _PZFX_Selected = value; }
        }
    }
}
