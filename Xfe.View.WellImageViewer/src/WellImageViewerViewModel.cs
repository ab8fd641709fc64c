using System.ComponentModel.Composition;
using MIRONO.Client.Domain;
using Vortex.Client.Domain;
using Xfe.View.AnalyzeBase;

namespace Xfe.View.WellImageViewer
{
    /// <summary>
    /// View model of the well image viewer: the plate of the opened assay, the image set shown and
    /// the heat map the plate is drawn with.
    /// </summary>
    [Export(typeof(WellImageViewerViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class WellImageViewerViewModel : AnalyzeBaseViewModel
    {
        private ImageSet _selectedImageSet;
        private HeatMapOptions _selectedHeatMapOption = HeatMapOptions.HeatMapNone;
        private bool _showImagesInHeatMaps;

        /// <summary>
        /// The number of wells on the plate.
        /// </summary>
        public int PlateSize
        {
            get { return RowCount * ColumnCount; }
        }

        public ImageSet SelectedImageSet
        {
            get { return _selectedImageSet; }
            set
            {
                _selectedImageSet = value;
                RaisePropertyChanged(() => SelectedImageSet);
            }
        }

        public HeatMapOptions SelectedHeatMapOption
        {
            get { return _selectedHeatMapOption; }
            set
            {
                _selectedHeatMapOption = value;
                RaisePropertyChanged(() => SelectedHeatMapOption);
            }
        }

        public bool ShowImagesInHeatMaps
        {
            get { return _showImagesInHeatMaps; }
            set
            {
                _showImagesInHeatMaps = value;
                RaisePropertyChanged(() => ShowImagesInHeatMaps);
            }
        }
    }
}
