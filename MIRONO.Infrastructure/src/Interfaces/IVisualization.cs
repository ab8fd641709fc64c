using MIRONO.Client.Domain;
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Model;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Analysis visualization contract covering identity, assay binding, normalization and
    /// persistence.
    /// </summary>
    public interface IVisualization : IViewModel, IDisposable
    {
        /// <summary>
        /// RibbonAnalysisVisualization ID for this view. Remains the same once initialized.     
        /// </summary>
        int Id { get; }


        /// <summary>
        /// Unique identifier for this visualization implementation.
        /// </summary>
        Guid ViewId { get; }

        /// <summary>
        /// Guid of older visualization being replaced, Guid.empty if this isn't a replacement visualization.
        /// </summary>
        Guid OldViewId { get; }

        /// <summary>
        /// Is this visualization limited to a single instance only?
        /// </summary>
        bool SingleInstance { get; }

        /// <summary>
        /// Has this visualization been normalized?
        /// </summary>
        bool IsNormalized { get; }

        /// <summary>
        /// Is the visualization supported for the indicated assay?
        /// </summary>
        /// <param name="assay"></param>
        /// <returns></returns>
        bool IsSupported(IXfeAssay assay);

        /// <summary>
        /// Is the default view for its type?
        /// </summary>
        bool IsDefault { get; }

        /// <summary>
        /// Unique integer indentifier for this visualization instance
        /// </summary>
        int TabIndex { get; }

        /// <summary>
        /// Can we close this viz instance?
        /// </summary>
        bool CanClose { get; }

        /// <summary>
        /// Can we duplicate this viz instance?
        /// </summary>
        bool CanDuplicate { get; }

        /// <summary>
        /// Unique ID for this visualization instance
        /// </summary>
        Guid InstanceGuid { set;  get; }

        /// <summary>
        /// Set the assay to display
        /// </summary>
        /// <param name="assay"></param>
        void SetAssay(IXfeAssay IXfeAssay);

        /// <summary>
        /// Set the data to display and any display adjustments
        /// </summary>
        /// <param name="values"></param>
        /// <param name="label"></param>
        /// <param name="normFactor"></param>
        void InitializeView(List<double> values, string label, double normFactor);

        /// <summary>
        /// Clear the assay data
        /// </summary>
        void Reset();

        /// <summary>
        /// Normalize and refresh the display, usually after a new assay has been set
        /// </summary>
        void Refresh();

        /// <summary>
        /// Set assay and refresh.
        /// </summary>
        /// <param name="assay"></param>
        void SetAssayAndRefresh(IXfeAssay IXfeAssay);

        /// <summary>
        /// Serialize the view data to text
        /// </summary>
        /// <returns></returns>
        string Serialize();

        /// <summary>
        /// Restor the view data from a serialized object
        /// </summary>
        /// <param name="data"></param>
        void Deserialize(Guid viewId, string data);

        /// <summary>
        /// Whether the tab view should display the header in editing mode.
        /// </summary>
        bool IsHeaderInEditMode { get; set; }

        /// <summary>
        /// True while loading persisted assay attachments
        /// </summary>
        bool IsLoading { set; get; }

        /// <summary>
        /// The normalization label for the indicated assay
        /// </summary>
        string NormalizationLabel { set; get; }

        /// <summary>
        /// The value the current values are normalized by.
        /// </summary>
        double NormalizationFactor { set; get; }

        /// <summary>
        /// Set the normalization value per well.
        /// </summary>
        /// <param name="list"></param>
        void SetNormalizationValues(List<double> list);

        /// <summary>
        /// Fill the baseline rates for a kinetic view so the determination
        /// of drug concentration can be made.
        /// </summary>
        /// <param name="list"></param>
        void FillBaselineRates(List<int> list);

        /// <summary>
        /// Takes indexes of wells to leave out of calculations.
        /// </summary>
        void FillWellsToExclude(List<int> list);

        /// <summary>
        /// When the image cytometry view is active, we need to to be able to
        /// get this information to update the viewmodel appropriately
        /// </summary>
        /// <returns></returns>
        ErrorType GetErrorType();

        /// <summary>
        /// Whether or not this visualization is deprecated
        /// </summary>
        bool IsDeprecated { get; set; }
    }
}
