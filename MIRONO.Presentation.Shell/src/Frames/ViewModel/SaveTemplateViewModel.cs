/*
 * Backs the save-as-template dialog: the caller fills Name, Author and Description, launches the
 * dialog, then reads Name back. Save closes the dialog and keeps the entered values, while Cancel
 * clears Name first, so a blank Name afterwards tells the caller nothing should be saved. Setting
 * Name re-evaluates SaveCommand, so Save is enabled only while Name has non-whitespace text.
 */
using System;
using System.Linq.Expressions;
using Microsoft.Practices.Prism.ViewModel;
using CommonServiceLocator;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Abstraction;

namespace MIRONO.Presentation.Shell.Frames.ViewModel
{
    public class SaveTemplateViewModel : NotificationObject
    {
        public SaveTemplateViewModel()
        {
            // Both commands close the same dialog type through the service locator's
            // IDialogService.
            this.SaveCommand = new RelayCommand(this.ExecuteSave, this.CanSave);
            this.CancelCommand = new RelayCommand(this.ExecuteCancel, this.CanCancel);
        }

        private string _name;

        #region SaveCommand

        public RelayCommand SaveCommand { get; private set; }

        public bool CanSave(object arg)
        {
            bool result = false;
            try
            {
                // Whitespace-only names count as empty, so Save stays disabled for them.
                if (!string.IsNullOrWhiteSpace(Name))
                    result = true;
            }

            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }

            return result;
        }

        public void ExecuteSave(object arg)
        {
            try
            {
                var dialogService = ServiceLocator.Current.GetInstance<IDialogService>();
                dialogService.CloseDialog<ISaveTemplateView>();
            }

            catch (Exception exc)
            {
                ExceptionHelper.ShowException(exc);
            }
        }

        #endregion

        #region CancelCommand

        public RelayCommand CancelCommand { get; private set; }

        public bool CanCancel(object arg)
        {
            bool result = false;
            try
            {
                result = true;
            }

            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }

            return result;
        }

        public void ExecuteCancel(object arg)
        {
            try
            {
                // Clearing Name before closing is what makes the caller skip the save.
                Name = string.Empty;
                var dialogService = ServiceLocator.Current.GetInstance<IDialogService>();
                dialogService.CloseDialog<ISaveTemplateView>();
            }

            catch (Exception exc)
            {
                ExceptionHelper.ShowException(exc);
            }
        }

        #endregion

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value)
                    return;
                _name = value;
                this.RaisePropertyChanged(() => this.Name);
                // Name is the only property that re-evaluates Save.
                this.SaveCommand.OnCanExecuteChanged();
            }
        }


        private string _author;

        public string Author
        {
            get { return _author; }
            set
            {
                if (_author == value)
                    return;
                _author = value;
                this.RaisePropertyChanged(() => this.Author);
            }
        }

        private string _description;

        public string Description
        {
            get { return _description; }
            set
            {
                if (_description == value)
                    return;
                _description = value;
                this.RaisePropertyChanged(() => this.Description);
            }
        }

        public bool IsSeahorse
        {
            get
            {
                // Exact, case-sensitive match against two fixed author strings; any other author,
                // including null, gives false.
                return (this.Author == "Agilent Technologies, Inc." ||
                        this.Author == "Coralline Labs Ltd");
            }
        }
    }
}
