/*
 * IChartGroup describes one plotted well group: display state flags, group identity and colour,
 * two sets of mean, SD and CV statistics, and its data points. Implementers must raise property
 * changes and be disposable. ISecondaryWellRateData pairs primary and secondary chart groups and
 * wells, with UseSecondaryValues and SecondaryCalculationType describing the secondary set.
 */
using System;
using System.Windows.Media;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Interfaces.Assay;
using System.Collections.ObjectModel;
using System.ComponentModel;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Annotations;

namespace MIRONO.Client.Domain.Controls
{
    public interface IChartGroup : INotifyPropertyChanged, IDisposable
    {       
        #region Public Properties ------------------------------------------------

        int Ordinal { get; }
        bool IsBackground { get; }
        bool IsPrimarySeries { get; set; }
        bool IsSelected { get; set; }
        bool IsEnabled { get; set; }
        bool IsVisible { get; set; }
        bool IsRate { get; set; }
        bool IsVisibleInLegend { get; }    
        bool IsHover { get; set; }
        bool IsExcluded { get; set; }
        bool IsBaseline { get; set; }

        #region Group Properties        
        string GroupName { get; }
        /// <summary>
        /// Raw colour bytes; GroupColorBrush exposes a WPF Brush alongside them.
        /// </summary>
        byte[] GroupColor { get; }
        int Key { get; }
        /// <summary>
        /// Settable, unlike MeasurementStart and MeasurementEnd, which are read-only.
        /// </summary>
        int Measurement { get; set;
        }
        double MeasurementStart { get; }
        double MeasurementEnd { get; }
        double GroupCV { get; set; }
        double GroupSD { get; set; }
        double GroupMean { get; set; }
        string MeasurementDetails1Label { get; set; }        
        /// <summary>
        /// Second statistics set, labelled by MeasurementDetails2Label, just as the first set uses
        /// MeasurementDetails1Label.
        /// </summary>
        double GroupMean2 { get; set; }
        double GroupCV2 { get; set; }
        double GroupSD2 { get; set; }
        string MeasurementDetails2Label { get; set; }        
        object Tag { get; set; }       
        #endregion
        
        DataPoint CurrentMeasurement { get; }        
        /// <summary>
        /// An ObservableCollection raises collection-changed events when points are added or
        /// removed.
        /// </summary>
        ObservableCollection<DataPoint> Data { get; }

        IWellGroup WellGroup { get; }
        
        Brush GroupColorBrush { get; }

        bool IsDataQCChart { get; }

        bool IsPrimaryQCChart { get; }      

        #endregion

        #region Public Functions -------------------------------------------------

        /// <summary>
        /// Takes an IWellGroup; the current group is exposed through WellGroup, which has no
        /// setter.
        /// </summary>
        void UpdateGroupProperties(IWellGroup group);

        #endregion
    }

    public interface ISecondaryWellRateData
    {
        bool UseSecondaryValues { get; }
        ICalculationDataType SecondaryCalculationType { get; }
        ObservableCollection<IChartGroup> WellRateData { get; }
        ObservableCollection<IChartGroup> SecondaryWellRateData { get; }
        ObservableCollection<IWellViewModel> Wells { get; }
        ObservableCollection<IWellViewModel> SecondaryWells { get; }
    }

   
}
