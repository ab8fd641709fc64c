/*
 * Backs the save-as-template dialog, holding the name, author and description the dialog edits.
 * Both commands close the dialog through IDialogService. Save needs a non-blank Name and leaves it
 * filled, while Cancel blanks Name before closing. That blank Name is how a caller reading the
 * model after the dialog returns tells a cancel from a save. IsSeahorse is derived from Author
 * alone.
 */
using Microsoft.Practices.Prism.ViewModel;
using CommonServiceLocator;
using System;
using System.Windows;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Abstraction;

namespace Xfe.View.Design.ViewModel
{
    public class SaveTemplateViewModel : NotificationObject
    {

        public SaveTemplateViewModel()
        {
            SaveCommand = new RelayCommand(ExecuteSave, CanSave);
            CancelCommand = new RelayCommand(ExecuteCancel, CanCancel);
        }


        #region SaveCommand

        public RelayCommand SaveCommand { get; private set; }

        /// <summary>
        /// Enabled only when Name has a non-whitespace character, so null, "" and "  " all disable
        /// Save.
        /// </summary>
        public virtual bool CanSave(object arg)
        {
            var canSave = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(Name))
                    canSave = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return canSave;
        }

        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value) return;
                _name = value;
                RaisePropertyChanged(() => Name);

                // Makes SaveCommand re-query CanSave, so the button follows each edit of Name,
                // including the blank set by ExecuteCancel.
                SaveCommand.OnCanExecuteChanged();
            }
        }

        /// <summary>
        /// Closes the dialog without touching the fields; the caller reads Name, Author,
        /// Description and IsSeahorse afterwards.
        /// </summary>
        public virtual void ExecuteSave(object arg)
        {
            try
            {
                var dialogSrv = ServiceLocator.Current.GetInstance<IDialogService>();
                dialogSrv.CloseDialog<ISaveTemplateView>(null);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        #endregion  SaveCommand

        #region CancelCommand

        public RelayCommand CancelCommand { get; private set; }

        public virtual bool CanCancel(object arg)
        {
            var canCancel = false;
            try
            {
                canCancel = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return canCancel;
        }

        public virtual void ExecuteCancel(object arg)
        {
            try
            {
                // Blanking Name first is the cancel signal, because the caller treats an empty or
                // whitespace Name as nothing to save.
                Name = string.Empty;

                var dialogSrv = ServiceLocator.Current.GetInstance<IDialogService>();
                dialogSrv.CloseDialog<ISaveTemplateView>(null);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        #endregion CancelCommand

        #region Author

        private string _author;
        public string Author
        {
            get { return _author; }
            set
            {
                if (_author == value) return;
                _author = value;
                RaisePropertyChanged(() => Author);
            }
        }

        #endregion Author

        #region Description

        private string _description;
        public string Description
        {
            get { return _description; }
            set
            {
                if (_description == value) return;
                _description = value;
                RaisePropertyChanged(() => Description);
            }
        }

        #endregion Description

        /// <summary>
        /// True only when Author equals one of two fixed publisher strings exactly. The comparison
        /// is ordinal and case-sensitive, and a null Author gives false.
        /// </summary>
        public bool IsSeahorse
        {
            get
            {
                return "RenteRia, Inc.".Equals(Author) || "Agilent Technologies, Inc.".Equals(Author);
            }
        }
       

    }
}
