using System;
using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Presentation.Controls;

namespace XfeInstrumentBase.ViewModels
{
    /// <summary>
    /// Base for an instrument type's options page. The page is dirty once a value changes after
    /// Initialize has run; the Save, Cancel and Default commands wrap SaveChanges, CancelChanges and
    /// SetDefaults, and Cancel and Default ask for confirmation first.
    /// </summary>
    public abstract class InstrumentOptionsViewModelBase : ViewModelBase, IPartImportsSatisfiedNotification
    {
        protected InstrumentOptionsViewModelBase()
        {
            SaveCommand = new RelayCommand(ExecuteSave, CanSave);
            CancelCommand = new RelayCommand(ExecuteCancel, CanCancel);
            DefaultCommand = new RelayCommand(ExecuteDefault, CanDefault);
        }

        /// <summary>
        /// Suffix of the instrument's configuration keys; it matches the instrument type's suffix.
        /// </summary>
        protected abstract string DeviceSuffix { get; }

        /// <summary>
        /// Identifier of the instrument type this page belongs to.
        /// </summary>
        public Guid Id { get; set; }

        public static readonly DependencyProperty IsDirtyProperty =
            DependencyProperty.Register("IsDirty", typeof(bool), typeof(InstrumentOptionsViewModelBase), new PropertyMetadata(false));

        public override bool IsDirty
        {
            get { return (bool)GetValue(IsDirtyProperty); }
            set { SetValue(IsDirtyProperty, value); }
        }

        public static readonly DependencyProperty DefaultO2PercentProperty =
            DependencyProperty.Register("DefaultO2Percent", typeof(double), typeof(InstrumentOptionsViewModelBase), new PropertyMetadata(0.0, OnPropertyValueChanged));

        /// <summary>
        /// Default oxygen level of a hypoxia instrument; each hypoxia page loads and saves it under
        /// its own key.
        /// </summary>
        public double DefaultO2Percent
        {
            get { return (double)GetValue(DefaultO2PercentProperty); }
            set { SetValue(DefaultO2PercentProperty, value); }
        }

        /// <summary>
        /// True when the page has a value to warn about (a hypoxia page: oxygen below the supported minimum).
        /// </summary>
        public virtual bool ShowWarning
        {
            get { return false; }
        }

        /// <summary>
        /// True when the instrument warns on a measurement longer than its maximum.
        /// </summary>
        public virtual bool WarnOnMaxMeasurement
        {
            get { return false; }
        }

        public RelayCommand SaveCommand { get; private set; }

        public RelayCommand CancelCommand { get; private set; }

        public RelayCommand DefaultCommand { get; private set; }

        public virtual bool CanSave(object arg)
        {
            return true;
        }

        public virtual void ExecuteSave(object arg)
        {
            SaveChanges();
        }

        public virtual bool CanCancel(object arg)
        {
            return true;
        }

        public virtual void ExecuteCancel(object arg)
        {
            if (DialogService.Question("Cancel Changes", "Are you sure you want to discard the changes?", "Yes", "No"))
            {
                CancelChanges();
            }
        }

        public virtual bool CanDefault(object arg)
        {
            return true;
        }

        public virtual void ExecuteDefault(object arg)
        {
            if (DialogService.Question("Reset Defaults", "Are you sure you want load the default settings?", "Yes", "No"))
            {
                SetDefaults();
            }
        }

        /// <summary>
        /// Values set before this runs (loading the stored settings) do not mark the page dirty.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            initialized = true;
        }

        public virtual void SaveChanges()
        {
            IsDirty = false;
            UpdateCommands();
        }

        /// <summary>
        /// Reloads the stored values over the edits.
        /// </summary>
        public virtual void CancelChanges()
        {
            initialized = false;
            Initialize();
            IsDirty = false;
            UpdateCommands();
        }

        public virtual void SetDefaults()
        {
        }

        public virtual void OnInstrumentOptionsViewModelBasePropertyChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        public override void UpdateCommands()
        {
            base.UpdateCommands();

            SaveCommand.OnCanExecuteChanged();
            CancelCommand.OnCanExecuteChanged();
            DefaultCommand.OnCanExecuteChanged();
        }

        private static void OnPropertyValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var viewModel = (InstrumentOptionsViewModelBase)o;

            if (viewModel.initialized)
            {
                viewModel.IsDirty = true;
                viewModel.OnInstrumentOptionsViewModelBasePropertyChanged(e);
                viewModel.UpdateCommands();
            }
        }

        /// <summary>
        /// Called by MEF once the imports are set; a failure in Initialize is handled, not thrown.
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

        protected bool initialized;
    }
}
