/*
 * Code-behind for a plate map editor control that acts at two points. When it loads, it narrows
 * the plate element if the bound view model has a single column. It also subscribes, through a
 * lazily resolved event aggregator, to a plate-clear event. That handler clears the plate and
 * resets titration state only when the event's assay id matches the view model's. Both handlers
 * read the view model from DataContext and do nothing unless it is a PlateMapEditorViewModel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using Mirono.View.Base.ViewModel.ConditionsGroupsPlate.Plate;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Plate;

namespace Mirono.View.Base.View.PlateMap
{
    /// <summary>
    /// Interaction logic for PlateMapEditorView.xaml
    /// </summary>
    public partial class PlateMapEditorView : UserControl
    {
        private IEventAggregator _eventAggregator;

        protected IEventAggregator EventAggregator
        {
            get
            {
                // The aggregator is resolved from the service locator on first access, then cached
                // for later calls.
                return _eventAggregator ?? (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>());
            }
        }

        public PlateMapEditorView()
        {
            InitializeComponent();
            this.Loaded += ViewLoaded;
            //added for Clear Plates...
            this.EventAggregator.GetEvent<TitrateWellPlateClearEvent>().Subscribe(OnCleanPlate);
        }

        private void ViewLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var viewModel = this.DataContext as PlateMapEditorViewModel;
                if (viewModel != null && viewModel.ColumnCount == 1)
                {
                    // Only the one-column case is resized: 15 * 3 + 60 * 1 gives a width of 105.
                    this.Plate.Width = 15 * 3 + 60 * viewModel.ColumnCount;
                }
               

            }
            catch (Exception exception)
            {

                ExceptionHelper.HandleException(exception);
            }
        }

        private void OnCleanPlate(TitrateWellPlateClearEventArgs CleanArgs)
        {
            var viewModel = this.DataContext as PlateMapEditorViewModel;
            if (viewModel != null && viewModel.AssayId == CleanArgs.AssayId)
            {
                if (viewModel.CanClearAll(this.CleanPlate))
                {
                    // A forced clear passes null instead of the CleanPlate element to
                    // ExecuteClearAll, though CanClearAll was still checked against the element.
                    if (CleanArgs.Force)
                    {
                        viewModel.ExecuteClearAll(null);
                    }
                    else
                    {
                        viewModel.ExecuteClearAll(this.CleanPlate);
                    }
                }
                // These resets run even when CanClearAll returns false.
                viewModel.TitrateGroups.Clear();
                viewModel.ReverseTitrateGroups.Clear();
                viewModel.IsCompoundMappingMode = false;
            }
        }
    }
}
