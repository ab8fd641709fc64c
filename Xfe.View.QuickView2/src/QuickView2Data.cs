/*
 * Captures a visualization's settings from its view model: display flags, the selected measurement
 * number, ordinals of the selected groups, channels of the wells used in calculations, and a plate
 * grid and group list built from the same view model.
 */
using System.Collections.Generic;
using System.Linq;
using Xfe.View.AnalyzeBase.Data;

namespace Xfe.View.QuickView2 {
    public class QuickView2Data : VisualizationBase {
        /// <summary>
        /// Leaves every list and object property null; only the view-model constructor fills them.
        /// </summary>
        public QuickView2Data() { }

        public QuickView2Data(VisualizationViewModel vm) : base(vm) {
            BackgroundWells = new List<int>();
            VisibleGroups = new List<int>();
            SelectedGroups = new List<int>();

            Name = vm.Name;
            TabIndex = vm.TabIndex;
            IsNormalized = vm.IsNormalized;

            BackgroundCorrection = vm.ViewModel.IsBackgroundCorrectionOn;
            SelectedMeasurementPeriod = vm.ViewModel.SelectedMeasurementNumber;
     
            VisibleGroups.Clear();
            SelectedGroups.Clear();

            // Only groups flagged IsSelected are added, stored by their well-group ordinal;
            // VisibleGroups stays empty.
            foreach (var grp in vm.ViewModel.GroupRateData) {
                if (grp.IsSelected) {
                    SelectedGroups.Add(grp.WellGroup.Ordinal);
                }
            }

            WellsInCalculations = new List<int>();
            // A well counts only if it has a group and is not excluded, so ungrouped or excluded
            // wells add no channel.
            WellsInCalculations.AddRange(vm.ViewModel.Wells.Where(well => well.Group != null && !well.IsExcluded).Select(well => well.Channel));

            PlateGrid = new PlateGrid(vm.ViewModel);
            GroupList = new GroupList(vm.ViewModel);
        }

        public bool BackgroundCorrection { get; set; }
        public int SelectedMeasurementPeriod { get; set; }
        public List<int> BackgroundWells { get; set; }
        public List<int> VisibleGroups { get; set; }
        public List<int> SelectedGroups { get; set; }

        /// <summary>
        /// Neither constructor sets these charts, so they stay null unless assigned after
        /// construction.
        /// </summary>
        public LineChart OCRChart { get; set; }
        public LineChart ECARChart { get; set; }
        public LineChart PPRChart { get; set; }
        public LineChart OCRvECARChart { get; set; }

        public PlateGrid PlateGrid { get; set; }
        public GroupList GroupList { get; set; }
    }
}
