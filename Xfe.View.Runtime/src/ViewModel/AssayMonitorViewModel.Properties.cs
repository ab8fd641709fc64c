/*
 * Holds the chart collections, axis settings, wells and selections that the step handlers and
 * graph updates share. The handlers set the selected measurement from MeasurementPeriods, and the
 * graph updates widen the Y1 bounds in Settings and EcarSettings.
 */
using System;
using System.Collections.ObjectModel;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;
using MIRONO.Presentation.Controls.LineChart;

namespace Xfe.View.Runtime.ViewModel
{
    /// <summary>
    /// The state the other parts of the monitor read and write: chart sources, settings, wells and
    /// the current selections.
    /// </summary>
    public partial class AssayMonitorViewModel
    {

        public ObservableCollection<IDisplayPeriod> Injections { get; private set; }

        public ObservableCollection<IHorizontalDisplayStrip> HorizontalStrips { get; private set; }

        public ObservableCollection<IChartGroup> WellRateData { get; private set; }

        public ObservableCollection<IChartGroup> SecondaryWellRateData { get; private set; }

        public ObservableCollection<IWellViewModel> Wells { get; private set; }

        public ObservableCollection<IWellViewModel> SecondaryWells { get; private set; }

        /// <summary>
        /// The main graph update writes the Y1 bounds here after rounding them, and only widens
        /// them while auto mode is on.
        /// </summary>
        public KineticChartOptionsViewModelBase Settings { get; set; }

        /// <summary>
        /// The secondary chart's settings take unrounded bounds and the PPR, ECAR or Acidification
        /// axis titles.
        /// </summary>
        public KineticChartOptionsViewModelBase EcarSettings { get; set; }

        /// <summary>
        /// The measure, interrupt and equilibrate handlers set this directly to the last period
        /// that has occurred. Only Measure raises the change notice for SelectedMeasurement.
        /// </summary>
        private IDisplayPeriod _selectedMeasurement;

        public ObservableCollection<IDisplayPeriod> MeasurementPeriods { get; private set; }

        /// <summary>The measurement the chart marks; the run sets it to the last one taken.</summary>
        public IDisplayPeriod SelectedMeasurement { get { return _selectedMeasurement; } }

        /// <summary>
        /// Both bounds read 0 while no measurement is selected, for example before the first
        /// measurement.
        /// </summary>
        public double MeasurementStart { get { return _selectedMeasurement != null ? _selectedMeasurement.Start : 0; } }

        public double MeasurementEnd { get { return _selectedMeasurement != null ? _selectedMeasurement.End : 0; } }

        /// <summary>
        /// Its description becomes the main Y1 axis title, and axis title updates are skipped while
        /// it is null.
        /// </summary>
        public ICalculationDataType SelectedDataType { get; set; }

        public SourceType LineChartSource { get; set; }

        public SourceType EcarLineChartSource { get; set; }

        public DisplayMode SelectectedDisplayMode { get; set; }

        public bool UseSecondaryValues { get; set; }

        public ICalculationDataType SecondaryCalculationType { get; set; }

        /// <summary>Shows or hides the group details pane.</summary>
        public void ToggleGroupDetails()
        {
            ShowGroupDetails = !ShowGroupDetails;
        }
    }
}
