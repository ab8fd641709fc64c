/*
 * Code-behind for a question dialog that MEF exports as IAssayCloseDialog, with a new instance for
 * each import. Both the bindable command and the interface close the dialog.
 */
using MIRONO.Infrastructure.Commands;
using MIRONO.Presentation.Abstraction;

namespace MIRONO.Presentation.Shell.View.Dialog
{
    [System.ComponentModel.Composition.Export(typeof(IAssayCloseDialog))]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public partial class ApplicationQuestionView : IAssayCloseDialog
    {
        private readonly RelayCommand closeWindowCommand;

        public ApplicationQuestionView()
        {
            this.InitializeComponent();

            // The command is built after InitializeComponent, and CanCloseWindow always returns
            // true, so it is always enabled.
            this.closeWindowCommand = new RelayCommand(this.OnCloseWindow, this.CanCloseWindow);
        }

        public RelayCommand CloseWindowCommand
        {
            get { return this.closeWindowCommand; }
        }

        private bool CanCloseWindow(object arg)
        {
            return true;
        }

        private void OnCloseWindow(object arg)
        {
            this.Close();
        }

        #region IAssayCloseDialog Members

        /// <summary>
        /// Here this.Close() binds to the class's accessible Close rather than this explicit
        /// member, so it does not recurse.
        /// </summary>
        void IAssayCloseDialog.Close()
        {
            this.Close();
        }

        #endregion
    }
}
