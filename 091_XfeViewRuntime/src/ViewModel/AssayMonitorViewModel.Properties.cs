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
        private readonly ObservableCollection<IDisplayPeriod> _injections = new ObservableCollection<IDisplayPeriod>();
        private readonly ObservableCollection<IHorizontalDisplayStrip> _horizontalStrips = new ObservableCollection<IHorizontalDisplayStrip>();
        private readonly ObservableCollection<IChartGroup> _wellRateData = new ObservableCollection<IChartGroup>();
        private readonly ObservableCollection<IChartGroup> _secondaryWellRateData = new ObservableCollection<IChartGroup>();
        private readonly ObservableCollection<IWellViewModel> _wells = new ObservableCollection<IWellViewModel>();
        private readonly ObservableCollection<IWellViewModel> _secondaryWells = new ObservableCollection<IWellViewModel>();

        public ObservableCollection<IDisplayPeriod> Injections { get { return _injections; } }

        public ObservableCollection<IHorizontalDisplayStrip> HorizontalStrips { get { return _horizontalStrips; } }

        public ObservableCollection<IChartGroup> WellRateData { get { return _wellRateData; } }

        public ObservableCollection<IChartGroup> SecondaryWellRateData { get { return _secondaryWellRateData; } }

        public ObservableCollection<IWellViewModel> Wells { get { return _wells; } }

        public ObservableCollection<IWellViewModel> SecondaryWells { get { return _secondaryWells; } }

        public KineticChartOptionsViewModelBase Settings { get; set; }

        public KineticChartOptionsViewModelBase EcarSettings { get; set; }

        private IDisplayPeriod _selectedMeasurement;
        private readonly ObservableCollection<IDisplayPeriod> _measurementPeriods = new ObservableCollection<IDisplayPeriod>();

        public ObservableCollection<IDisplayPeriod> MeasurementPeriods { get { return _measurementPeriods; } }

        /// <summary>The measurement the chart marks; the run sets it to the last one taken.</summary>
        public IDisplayPeriod SelectedMeasurement { get { return _selectedMeasurement; } }

        public double MeasurementStart { get { return _selectedMeasurement != null ? _selectedMeasurement.Start : 0; } }

        public double MeasurementEnd { get { return _selectedMeasurement != null ? _selectedMeasurement.End : 0; } }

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
