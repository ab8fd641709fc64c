/*
 * Display state for one well in a plate view. It covers position and channel, exclusion, selection
 * and hover, and control roles. It also holds plotted X and Y values with error, group membership,
 * analyte and calibration data, and quality text. Image display, zoom and heat map colour sit
 * alongside cell details. Control roles, background, quality and cell fields are read-only, while
 * display flags and plotted values are settable.
 */
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces.Assay;
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IWellViewModel : IDisposable
    {
        int ColumnIndex { get; }
        int RowIndex { get; }
        int Channel { get; }
        int MeasurementPeriod { get; set; }
        bool IsExcluded { get; set; }
        bool IsSelected { get; set; }
        bool IsHover { get; set; }
        bool IsBackground { get; }
        bool CanBeNormalized { get; set; }
        bool IsPositiveControl { get; }
        bool IsNegativeControl { get; }
        bool IsVehicleControl { get; }
        bool IsRotenoneControl { get; }
        double X { get; set; }
        double Y { get; set; }
        double YError { get; set; }
        bool ValidData { get; set; }
        IWellGroup Group { get; }
        /// <summary>
        /// Settable on its own, separately from the read-only Group it sits beside.
        /// </summary>
        int PreviousGroupOrdinal { get; set; }
        string WellText { get; }
        CalculationType Analyte { get; set; }
        ObservableCollection<AnalyteCalibrationData> CalibrationData { get; }
        string QualityText { get; }
        string ToolTipValueText { get; }
        int Quality { get; }
        ImagePlateState PlateDisplayState { get; set; }
        ImageIconType WellIconType { get; set; }
        double HeatMapFactor { get; set; }
        Color HeatMapColor { get; set; }
        bool IsColorSaturated { get; set; }
        double ImageZoom { get; set; }
        double ImagePosX { get; set; }
        double ImagePosY { get; set; }
        double Roundness { get;  }
        double ImageQuality { get; }
        double Seahorses { get; }
        string CellName { get; }
        string CellType { get; }
        int SeedingDensity { get;  }
        double CellCount { get; set; }
        Flag WellFlag { get; set; }
        /// <summary>
        /// Takes no property name, and the interface does not itself extend INotifyPropertyChanged.
        /// </summary>
        void RaisePropertyChanged();
    }
}
