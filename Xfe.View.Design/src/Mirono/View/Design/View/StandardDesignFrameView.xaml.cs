/*
 * A MEF-composed design view that uses its imported IDesignFrameViewModel as its DataContext. It
 * watches that view model's PropertyChanged and, on IsActive, becomes the selected item of a
 * parent RadTabControl. The import goes through DataContext, so DataContextChanged attaches the
 * property handler. Dispose, run from Unloaded, removes the handlers, and Loaded puts them back.
 * Exceptions from any handler go to ExceptionHelper.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Views;
using MIRONO.Presentation.Controls;

namespace Mirono.View.Design.View
{
    [Export(typeof(StandardDesignFrameView))]
    [Export(typeof(IStandardDesignFrameView))]
    [Region(Regions.DesignContent)]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class StandardDesignFrameView : UserControl, IStandardDesignFrameView
    {
        #region Constructors
        public StandardDesignFrameView()
        {
            InitializeComponent();
            // Property imports are satisfied after construction, so this subscription exists
            // before the ViewModel setter first changes DataContext.
            DataContextChanged += OnDataContextChanged;
            // Unloaded triggers Dispose; Loaded hooks the handlers up again, so a view that is
            // unloaded and loaded again still follows its view model.
            Unloaded += StandardDesignFrameView_Unloaded;
            Loaded += StandardDesignFrameView_Loaded;
        }
        #endregion
        #region Public members
        /// <summary>
        /// Detaches DataContextChanged, Unloaded and the current view model's PropertyChanged
        /// handler. Loaded is kept so a reload can reattach them. Detaching a handler that is not
        /// attached is a no-op, so repeated calls are harmless.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Unbind master events
                DataContextChanged -= OnDataContextChanged;
                Unloaded -= StandardDesignFrameView_Unloaded;
                if (DataContext != null)
                {
                    INotifyPropertyChanged notifyPropertyChanged = DataContext as INotifyPropertyChanged;
                    if (notifyPropertyChanged != null)
                    {
                        notifyPropertyChanged.PropertyChanged -= OnPropertyChanged;
                    }
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }
        #endregion

        #region StandardDesignFrameView Unloaded 

        private void StandardDesignFrameView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The constructor has already attached DataContextChanged and Unloaded by the
                // first load. Removing before adding leaves one copy of each instead of two.
                DataContextChanged -= OnDataContextChanged;
                DataContextChanged += OnDataContextChanged;
                Unloaded -= StandardDesignFrameView_Unloaded;
                Unloaded += StandardDesignFrameView_Unloaded;
                INotifyPropertyChanged notifyPropertyChanged = DataContext as INotifyPropertyChanged;
                if (notifyPropertyChanged != null)
                {
                    notifyPropertyChanged.PropertyChanged -= OnPropertyChanged;
                    notifyPropertyChanged.PropertyChanged += OnPropertyChanged;
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        /// <summary>
        /// Runs Dispose on every unload, so the view stops listening to its view model while it is
        /// out of the visual tree.
        /// </summary>
        private void StandardDesignFrameView_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Dispose();
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        #endregion

        #region Private members
        // DataContext changed handler for master
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // Only the new DataContext gets a subscription. Null, or an object without
                // INotifyPropertyChanged, is skipped.
                INotifyPropertyChanged notifyPropertyChanged = DataContext as INotifyPropertyChanged;
                if (notifyPropertyChanged != null)
                {
                    notifyPropertyChanged.PropertyChanged += OnPropertyChanged;
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }
        /// <summary>
        /// Views the view model property changed handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // The IsActive value itself is not read, so any IsActive notification selects this
                // view. A parent that is not a RadTabControl makes this a no-op.
                if (e.PropertyName == "IsActive")
                {
                    RadTabControl parentControl = Parent as RadTabControl;
                    if (parentControl != null)
                        parentControl.SelectedItem = this;
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        /// <summary>
        /// Assigning the import writes DataContext directly. Reading it yields null if DataContext
        /// is not an IDesignFrameViewModel.
        /// </summary>
        [Import]
        private IDesignFrameViewModel ViewModel
        {
            set { DataContext = value; }
            get { return DataContext as IDesignFrameViewModel; }
        }
        #endregion

        #region View Events  

        private void DesignNavigation_OnSelectionChanged(object sender, RadSelectionChangedEventArgs e)
        {
            try
            {
                // An empty AddedItems, as in a removal-only change, does nothing. Only the first
                // added item is tried, and only if it is an IAssayBaseViewModel.
                if (e.AddedItems.Count > 0)
                {
                    var viewModel = e.AddedItems[0] as IAssayBaseViewModel;
                    if (viewModel != null)
                    {
                        viewModel.SelectionChanged();
                    }
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        #endregion
    }
}
