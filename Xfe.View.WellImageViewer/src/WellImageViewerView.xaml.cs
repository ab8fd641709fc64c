/*
 * Code-behind for a well image viewer control, which works only through the view model found in
 * its DataContext at the time of each call. The constructor fetches the shared event aggregator
 * and subscribes to two events. On Loaded it takes the layout from the view model to size the
 * centre grid and restore the selected image set. Selection and checkbox handlers then push
 * choices back to the view model. WellCount, set on Loaded, is what later selection changes use to
 * clear the plate.
 */
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using System;
using System.Windows;
using System.Windows.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;

namespace Xfe.View.WellImageViewer
{
    /// <summary>
    /// Interaction logic for WellImageViewerView.xaml
    /// </summary>
    public partial class WellImageViewerView : UserControl
    {
        #region attributes

        readonly IEventAggregator _eventAggregator;

        #endregion

        #region properties

        public int WellCount { get; set; }
        #endregion

        #region constructor
        public WellImageViewerView()
        {
            InitializeComponent();
            try
            {
                // If resolution throws, the catch below reports it and the control is still built
                // without subscriptions; Loaded is wired outside the try, so layout still happens.
                _eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();
                // Wire up a handler for the passed in EventAggregator's event
                if (_eventAggregator != null)
                {
                    _eventAggregator.GetEvent<PlateImageIconListUpdateEvent>().Subscribe(OnUpdateImageIconList);
                    _eventAggregator.GetEvent<FlagStateUpdateEvent>().Subscribe(OnPreviewFlagUpdate);
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
            Loaded += WellImageViewerView_Loaded;
        }
        #endregion

        private void WellImageViewerView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                WellImageViewerViewModel vm = this.DataContext as WellImageViewerViewModel;
                if (vm != null)
                {
                    // Set the Layout.
                    int cols = vm.LayoutColumns;
                    int rows = vm.RowCount;
                    // This must come before the selection is restored below, because changing
                    // SelectedItem can raise SelectionChanged, which clears wells using WellCount.
                    WellCount = vm.PlateSize;

                    // For example, 6 columns give 330 and 8 give 430, both replaced by 400, while
                    // 9 columns give 480, which is kept.
                    int gridWidth = 30 + 50 * cols;
                    if (gridWidth < 450)
                    { gridWidth = 400; }
                    CenterGrid.Width = new GridLength(gridWidth);


                    ImageSetListBox.SelectedItem = vm.SelectedImageSet;

                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        #region event Handlers

        private void OnUpdateImageIconList(ImageIconListUpdateArgs args)
        {
        }

        private void OnPreviewFlagUpdate(FlagStateUpdateArgs args)
        {
            // Passes the flag state carried by the event straight to the image viewer.
            ImageViewer.WellFlagOn = args.FlagOn;
        }

        private void ImageSetListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clears existing well selections before the view model switches image sets.
            WellImagePlate.ClearAllWellSelections(WellCount);
            WellImageViewerViewModel vm = this.DataContext as WellImageViewerViewModel;
            if (vm != null)
            {
                // The as cast yields null for any item that is not an ImageSet, so an empty
                // selection is passed to the view model as null.
                vm.SelectedImageSet = ImageSetListBox.SelectedItem as Vortex.Client.Domain.ImageSet;
            }
        }

        private void comboChooseHeatMapOption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DeterminePlateVisualState();
        }

        /// <summary>
        /// Checking and unchecking share one routine, which reads ShowImagesInHeatMaps from the
        /// view model, not the checkbox.
        /// </summary>
        private void chkShowImages_Checked(object sender, RoutedEventArgs e)
        {
            DeterminePlateVisualState();
        }


        void chkShowImages_Unchecked(object sender, RoutedEventArgs e)
        {
            DeterminePlateVisualState();
        }

        /// <summary>
        /// Maps the heat map option and the show-images flag to a plate state: None gives Default,
        /// QnR gives QnRImages or QnRNoImages, and TM gives TMImages or TMNoImages.
        /// </summary>
        void DeterminePlateVisualState()
        {
            WellImageViewerViewModel vm = this.DataContext as WellImageViewerViewModel;
            if (vm != null)
            {
                switch (vm.SelectedHeatMapOption)
                {
                    case MIRONO.Client.Domain.HeatMapOptions.HeatMapNone:
                        vm.SetImagePlateState(MIRONO.Client.Domain.ImagePlateState.Default);
                        break;
                    case MIRONO.Client.Domain.HeatMapOptions.HeatMapQnR:
                        {
                            if (vm.ShowImagesInHeatMaps)
                            {
                                vm.SetImagePlateState(MIRONO.Client.Domain.ImagePlateState.QnRImages);
                            }
                            else
                            {
                                vm.SetImagePlateState(MIRONO.Client.Domain.ImagePlateState.QnRNoImages);
                            }
                        }
                        break;
                    case MIRONO.Client.Domain.HeatMapOptions.HeatMapTM:
                        {
                            if (vm.ShowImagesInHeatMaps)
                            {
                                vm.SetImagePlateState(MIRONO.Client.Domain.ImagePlateState.TMImages);
                            }
                            else
                            {
                                vm.SetImagePlateState(MIRONO.Client.Domain.ImagePlateState.TMNoImages);
                            }
                        }
                        break;
                    // Any other option leaves the current plate state unchanged.
                    default:
                        break;
                }
            }
        }
        #endregion
    }
}
