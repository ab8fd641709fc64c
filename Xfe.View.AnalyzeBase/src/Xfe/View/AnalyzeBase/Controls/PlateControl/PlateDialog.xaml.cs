/*
 * Shows the plate in a window sized from the view model's LayoutColumns, binds the window to that
 * view model and offers a command that closes it.
 */
using System.Windows;
using MIRONO.Infrastructure.Commands;
using MIRONO.Presentation.Controls.WellMap;

namespace Xfe.View.AnalyzeBase.Controls.PlateControl
{
    /// <summary>
    /// Interaction logic for PlateDialog.xaml
    /// </summary>
    public partial class PlateDialog : Window
    {
        private readonly RelayCommand closeWindowCommand;

        public PlateDialog()
        {
            this.InitializeComponent();
        }

        public PlateDialog(AnalyzeBaseViewModel analyzeBaseVM)
        {
            this.InitializeComponent();

            // Fewer than 4 columns gives 456 by 575, exactly 6 gives 711 by 376, and any other
            // count, such as 4, 5 or 12, gives 961 by 575.
            if (analyzeBaseVM.LayoutColumns < 4)
            {
                this.PlateControl.Width = 456;
                this.PlateControl.Height = 575;
            }
            else
            {
                if (analyzeBaseVM.LayoutColumns == 6)
                {
                    this.PlateControl.Width = 711;
                    this.PlateControl.Height = 376;
                }
                else
                {
                    this.PlateControl.Width = 961;
                    this.PlateControl.Height = 575;
                }
            }

            // The window adds 55 in width and 100 in height around the plate, so 6 columns gives a
            // 766 by 476 window.
            this.Width = this.PlateControl.Width + 55;
            this.Height = this.PlateControl.Height + 100;

            this.DataContext = analyzeBaseVM;

            closeWindowCommand = new RelayCommand(OnCloseWindow, CanCloseWindow);
        }


        #region Commands

        /// <summary>
        /// With the parameterless constructor this returns null, because only the view-model
        /// constructor creates the command.
        /// </summary>
        public RelayCommand CloseWindowCommand
        {
            get
            {
                return closeWindowCommand;
            }
        }
        private bool CanCloseWindow(object arg)
        {
            return true;
        }
        private void OnCloseWindow(object arg)
        {
            Close();
        }

        #endregion
    }
}
