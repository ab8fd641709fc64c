/*
 * Hosts the data tabs as one view model: the child visualizations are discovered through MEF
 * imports, sorted by their export order ID and materialized once into Views. Assay and
 * normalization values fan out from this parent to every child. InitializeView initializes each
 * child, gives it normalization values and, for data tabs, refreshes it before the parent computes
 * its data. Errors while passing the assay or normalization values on are handed to
 * ExceptionHelper instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using Xfe.View.AnalyzeBase;
using System.Collections.ObjectModel;

namespace Xfe.View.Data
{
    /// <summary>
    /// The view model.
    /// </summary>
    [PartCreationPolicy (CreationPolicy.NonShared)]
    [Export (typeof (DataViewModel))]
    public class DataViewModel : AnalyzeBaseViewModel
    {
        private int _selectedTabIndex;
        private ObservableCollection<IVisualizationData> _currentVisualizationDataViews;
        private List<IVisualizationData> _views;
        private IEnumerable<Lazy<IVisualizationData, IExportOrderMap>> _visualizationData;

        /// <summary>
        ///     Initializes a new instance of the <see cref="DataViewModel"/> class.
        /// </summary>
        public DataViewModel()
        {
            Name = "Data";
            CanClose = true;
            InstanceGuid = Guid.NewGuid();
        }

        /// <summary>
        ///     Initializes the view.
        /// </summary>
        /// <param name="values">
        /// The values.
        /// </param>
        /// <param name="label">
        /// The label.
        /// </param>
        /// <param name="factor">
        /// The factor.
        /// </param>
        public override void InitializeView(List<double> values, string label, double factor)
        {
            // Repeated calls return early once initialized, so children are not initialized or
            // refreshed twice.
            if (Initilized)
                return;

            foreach (IVisualizationData view in Views)
            {
                ((IViewModel)view).Initialize();
                // A child that opts out of normalization skips the values but still receives the
                // factor.
                if (!view.SkipNormalization)
                    view.SetNormalizationValues(values);
                view.NormalizationFactor = factor;
                // A data tab loads its rows once it has its assay and normalization.
                (view as IDataViewTab)?.Refresh();
            }

            // Runs only after every child has been initialized and given its normalization
            // settings.
            GetCalculatedData();

            base.InitializeView(values, label, factor);
        }

        public override void SetAssay(IXfeAssay assay)
        {
            try
            {
                base.SetAssay(assay);

                foreach (IVisualizationData view in Views)
                {
                    view.SetAssay(assay);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Selects the tab index.
        /// </summary>
        public int SelectedTabIndex
        {
            get
            {
                return _selectedTabIndex;
            }
            set
            {
                // Setting the same index again raises no change notification.
                if (_selectedTabIndex == value)
                    return;

                _selectedTabIndex = value;

                RaisePropertyChanged(() => SelectedTabIndex);
            }
        }

        public override void SetNormalizationValues(List<double> values)
        {
            try
            {
                foreach (IVisualizationData view in Views)
                {
                    view.SetNormalizationValues(values);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Gets the current visualization data views.
        /// </summary>
        public ObservableCollection<IVisualizationData> CurrentVisualizationDataViews
        {
            get
            {
                if (_currentVisualizationDataViews == null)
                {
                    // Created on first read holding only the first sorted visualization;
                    // Enumerable.First throws if no visualization was imported.
                    _currentVisualizationDataViews = new ObservableCollection<IVisualizationData> { VisualizationDataViews.First() };
                }

                return _currentVisualizationDataViews;
            }
        }

        public List<IVisualizationData> Views
        {
            // Materialized on first read, so later reads return the same list and the same child
            // instances until the setter replaces it.
            get { return _views ?? (_views = VisualizationDataViews.ToList()); }
            set { _views = value; }
        }

        /// <summary>
        /// Builds a new list on every read, but each Lazy creates its value once, so repeated reads
        /// yield the same child objects.
        /// </summary>
        public IEnumerable<IVisualizationData> VisualizationDataViews => LazyVisualizations.Select(lazy => lazy.Value).ToList();

        [ImportMany]
        public IEnumerable<Lazy<IVisualizationData, IExportOrderMap>> LazyVisualizations
        {
            // Sorted by metadata ID on every read, e.g. exports with IDs 3, 1 and 2 come back as
            // 1, 2, 3, which sets the order of Views and which child is first.
            get { return _visualizationData.OrderBy(s => s.Metadata.ID).ToList(); }
            set { _visualizationData = value; }
        }
    }
}
