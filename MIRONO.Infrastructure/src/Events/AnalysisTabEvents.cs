using System;
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
    /// <summary>
    /// A button of an analysis ribbon tab was clicked; the analysis frame whose assay file name
    /// matches Header acts on it.
    /// </summary>
    public class AnalysisTabButtonClickEvent : CompositePresentationEvent<AnalysisTabButtonClick> { }

    public class AnalysisTabButtonClick
    {
        public int TabIndex { get; private set; }

        public string Header { get; private set; }

        public AnalysisTabButtonEventType ClickEventType { get; private set; }

        /// <summary>
        /// The visualization to show, for a navigation click.
        /// </summary>
        public int NavigationIndex { get; private set; }

        /// <summary>
        /// The name of the view to add, for an add-view click.
        /// </summary>
        public string ViewToAdd { get; private set; }

        public AnalysisTabButtonClick(int tabIndex, string header, AnalysisTabButtonEventType clickEventType, int navigationIndex, string viewToAdd)
        {
            TabIndex = tabIndex;
            Header = header;
            ClickEventType = clickEventType;
            NavigationIndex = navigationIndex;
            ViewToAdd = viewToAdd;
        }
    }

    /// <summary>
    /// Export (or send to summary) of the visualization selected in an analysis ribbon tab.
    /// </summary>
    public class AnalysisTabButtonExportDataEvent : CompositePresentationEvent<AnalysisViewExportArgs> { }

    public class AnalysisViewExportArgs
    {
        public int TabIndex { get; private set; }

        public string Header { get; private set; }

        public AnalysisTabButtonEventType ClickEventType { get; private set; }

        public RibbonAnalysisVisualizationItem CurrentVisualization { get; private set; }

        public AnalysisViewExportArgs(int tabIndex, string header, AnalysisTabButtonEventType clickEventType, RibbonAnalysisVisualizationItem currentVisualization)
        {
            TabIndex = tabIndex;
            Header = header;
            ClickEventType = clickEventType;
            CurrentVisualization = currentVisualization;
        }
    }

    /// <summary>
    /// Export of the data certification (data QC) table of an analysis tab.
    /// </summary>
    public class AnalysisTabButtonDataQCExportDataEvent : CompositePresentationEvent<AnalysisViewDataQCExportArgs> { }

    public class AnalysisViewDataQCExportArgs
    {
        public int TabIndex { get; private set; }

        public string Header { get; private set; }

        public AnalysisViewDataQCExportArgs(int tabIndex, string header)
        {
            TabIndex = tabIndex;
            Header = header;
        }
    }

    /// <summary>
    /// Asks the ribbon tab of the workspace view at the given index to enable its controls again.
    /// </summary>
    public class AnalysisTabEnableControlsEvent : CompositePresentationEvent<int> { }

    /// <summary>
    /// Asks the frame showing the assay named by TabHeader, in a tab of TabType, to close.
    /// </summary>
    public class AssayCloseEvent : CompositePresentationEvent<AssayCloseArgs> { }

    public class AssayCloseArgs
    {
        public Guid TabGuid { get; private set; }

        public string TabHeader { get; private set; }

        public RibbonTabType TabType { get; private set; }

        public AssayCloseArgs(Guid tabGuid, string tabHeader, RibbonTabType tabType)
        {
            TabGuid = tabGuid;
            TabHeader = tabHeader;
            TabType = tabType;
        }
    }
}
