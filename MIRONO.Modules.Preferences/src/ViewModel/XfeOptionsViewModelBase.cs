/*
 * Abstract base for options pages, wiring Save, Cancel and Default relay commands to overridable
 * hooks, with Cancel and Default confirmed through DialogService first. IsDirty is a dependency
 * property, and OnPropertyValueChanged sets it for subclass property changes once initialized is
 * true, then refreshes the commands. MEF's OnImportsSatisfied runs Initialize and routes any
 * exception to ExceptionHelper.
 */
using System;
using System.Windows;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Presentation.Controls;

namespace MIRONO.Modules.Preferences.ViewModel
{
    public abstract class XfeOptionsViewModelBase : ViewModelBase, IPartImportsSatisfiedNotification
    {
        #region Constructor/Destructor
        /// <summary>
        /// Commands are built here so UpdateCommands can always raise CanExecuteChanged on them.
        /// </summary>
        protected XfeOptionsViewModelBase()
        {
            SaveCommand = new RelayCommand(ExecuteSave, CanSave);
            CancelCommand = new RelayCommand(ExecuteCancel, CanCancel);
            DefaultCommand = new RelayCommand(ExecuteDefault, CanDefault);
        }
        #endregion

        #region Properties
        #region IsDirty

        /// <summary>
        /// Stored in a dependency property that defaults to false.
        /// </summary>
        public override bool IsDirty
        {
            get
            {
                return (bool)GetValue(isDirtyProperty);
            }
            set
            {
                SetValue(isDirtyProperty, value);
            }
        }

        /// <summary>
        /// Registered without a change callback, so setting IsDirty does not run
        /// OnPropertyValueChanged.
        /// </summary>
        public static readonly DependencyProperty isDirtyProperty =
            DependencyProperty.Register("IsDirty", typeof(bool), typeof(XfeOptionsViewModelBase), new PropertyMetadata(false));
        #endregion

        #region SaveCommand

        public RelayCommand SaveCommand
        {
            get;
            private set;
        }

        public virtual bool CanSave(object arg)
        {
            return true;
        }

        public virtual void ExecuteSave(object arg)
        {
            SaveChanges();
        }
        #endregion

        #region CancelCommand

        public RelayCommand CancelCommand
        {
            get;
            private set;
        }

        public virtual bool CanCancel(object arg)
        {
            return true;
        }

        /// <summary>
        /// CancelChanges runs only when the user answers Yes to the question.
        /// </summary>
        public virtual void ExecuteCancel(object arg)
        {
            if (DialogService.Question("Cancel Changes", "Are you sure you want to discard the changes?",
                                                 "Yes", "No"))
            {
                CancelChanges();
            }
        }
        #endregion

        #region DefaultCommand

        public RelayCommand DefaultCommand
        {
            get;
            private set;
        }

        public virtual bool CanDefault(object arg)
        {
            return true;
        }

        /// <summary>
        /// SetDefaults runs only when the user answers Yes.
        /// </summary>
        public virtual void ExecuteDefault(object arg)
        {
            if (DialogService.Question("Reset Defaults", "Are you sure you want load the default settings?",
                "Yes", "No"))
            {
                SetDefaults();
            }
        }
        #endregion
        #endregion

        #region Methods

        /// <summary>
        /// SaveChanges, CancelChanges and SetDefaults are empty hooks that subclasses override.
        /// </summary>
        public virtual void SaveChanges()
        {

        }
        public virtual void CancelChanges()
        {

        }

        public virtual void SetDefaults()
        {

        }

        #endregion

        #region Methods (Rules)

        public virtual void OnXfeOptionsViewModelBasePropertyChanged(DependencyPropertyChangedEventArgs e)
        {

        }

        #endregion

        #region Method (framework)

        /// <summary>
        /// After the base refresh, each command re-raises CanExecuteChanged so the CanSave,
        /// CanCancel and CanDefault results are re-queried.
        /// </summary>
        public override void UpdateCommands()
        {
            base.UpdateCommands();

            SaveCommand.OnCanExecuteChanged();
            CancelCommand.OnCanExecuteChanged();
            DefaultCommand.OnCanExecuteChanged();
        }

        #endregion

        #region Methods (private)

        /// <summary>
        /// Change callback for subclass dependency properties. Changes before initialized is set,
        /// such as loading values, do not mark the view dirty. o is expected to be an
        /// XfeOptionsViewModelBase; any other type would make viewModel null.
        /// </summary>
        private static void OnPropertyValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var viewModel = o as XfeOptionsViewModelBase;

            if (viewModel.initialized)
            {
                // IsDirty is written only on its first change, so later edits skip a redundant
                // SetValue.
                if (!viewModel.IsDirty)
                {
                    viewModel.IsDirty = true;
                }

                // The subclass hook runs before the command refresh, so rules it applies are seen
                // by the can-execute checks.
                viewModel.OnXfeOptionsViewModelBasePropertyChanged(e);
                viewModel.UpdateCommands();
            }
        }

        #endregion

        public virtual bool IsHidden
        {
            get { return false; }
        }

        #region IPartImportsSatisfiedNotification Members

        /// <summary>
        /// Exceptions from Initialize are handled and not rethrown.
        /// </summary>
        public void OnImportsSatisfied()
        {
            try
            {
                Initialize();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        /// <summary>
        /// Starts false; while false, property changes do not mark the view dirty.
        /// </summary>
        protected bool initialized = false;
    }
}
