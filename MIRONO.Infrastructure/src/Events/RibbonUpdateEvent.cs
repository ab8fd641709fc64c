/*
 * Defines the Prism events and payloads that keep the ribbon and the analysis visualizations in
 * step. They cover pressure and data quality status, adding, removing, duplicating, syncing and
 * renaming visualizations, the visualizations available for an assay, baseline availability and
 * navigation requests. Removal and duplication each use a request event carrying a
 * RibbonVisualizationUpdate and a second event carrying RibbonVisualizationRemovalArgs, which adds
 * the assay view header. Payloads target an assay by name, a tab by index or a view by Guid.
 * Navigation events take the Empty singleton because they need no data.
 */
using System;
using System.Collections.Generic;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Infrastructure.Events
{
	public class RibbonUpdateAtmPressureEvent : CompositePresentationEvent<AtmPressureUpdate>
	{
	}


    public class RibbonUpdateDataQCEvent : CompositePresentationEvent<DataQCUpdate>
    {
    }

	public class RibbonUpdateVisualizationEvent : CompositePresentationEvent<RibbonVisualizationUpdate>
	{
	}

	public class ListVisualizationUpdateEvent : CompositePresentationEvent<ListVisualizationUpdate>
	{        
	}

	public class RibbonUpdateAvailableVisualizationsEvent : CompositePresentationEvent<List<RibbonAnalysisVisualizationItem>>
	{
	}

    public class RequestAvailableVisualizationsEvent : CompositePresentationEvent<VisualizationUpdateTarget>
	{
	}

	public class RibbonRequestRemoveVisualizationEvent : CompositePresentationEvent<RibbonVisualizationUpdate>
	{
	}

    public class RibbonRequestDuplicateVisualizationEvent : CompositePresentationEvent<RibbonVisualizationUpdate>
    {
    }

	public class RibbonRemoveVisualizationEvent : CompositePresentationEvent<RibbonVisualizationRemovalArgs>
	{
	}

	public class RibbonDuplicateVisualizationEvent : CompositePresentationEvent<RibbonVisualizationRemovalArgs>
	{
	}

	public class RibbonSyncVisualizationEvent : CompositePresentationEvent<RibbonSyncVisualizationArgs>
	{
	}
	public class RibbonVisualizationNameChangeEvent : CompositePresentationEvent<RibbonVisualizationNameChangeArgs>
	{
	}

	public class RibbonRequestNavigateHomeEvent : CompositePresentationEvent<Empty>
	{
	}

    public class RibbonRequestNavigateDiagnosticEvent : CompositePresentationEvent<Empty>
    {
    }

	public class BaselineAvailableChangeEvent : CompositePresentationEvent<BaselineAvailableChangeArgs>
	{
	}

	/// <summary>
	/// Pressure status for the ribbon, aimed at one assay by name. AskToConfirm is false when the
	/// constructor omits it.
	/// </summary>
	public class AtmPressureUpdate
	{
        public bool Display { get; set; }
        public bool Status { get; set; }
        public bool AskToConfirm { get; set; }
        public string TargetAssayName { get; set; }

        public AtmPressureUpdate(string targetAssayName, bool displayStatus, bool status, bool askToConfirm = false)
		{
            TargetAssayName = targetAssayName;
            Display = displayStatus;
			Status = status;
			AskToConfirm = askToConfirm;
		}
	}


    /// <summary>
    /// Data quality state for the ribbon: whether DQ can run, its priority, whether errors or
    /// warnings exist, and the tooltip to show.
    /// </summary>
    public class DataQCUpdate
    {
        public bool CanRunDataQC { get; set; }
        public bool HighPriority { get; set; }
        public bool HasErrorsAndWarnings { get; set; }
        public string ToolTipMessage { get; set; }
        public string TargetAssayName { get; set; }
        
        public DataQCUpdate(string targetAssayName, bool hasErrorsAndWarnings, bool canRunDataQC, bool highPriority, string toolTipMessage = "")
        {
            TargetAssayName = targetAssayName;
            HasErrorsAndWarnings = hasErrorsAndWarnings;
            CanRunDataQC = canRunDataQC;
            HighPriority = highPriority;
            // An empty message, which is also the default, is replaced by a fixed text about Data
            // Quality warnings. Any other text is kept as given.
            if (toolTipMessage.Length == 0)
            {
                toolTipMessage = "Review automated Data Quality tests to verify data integrity. One or more DQ Tests are returning Warnings or Cautions.";
            }
            ToolTipMessage = toolTipMessage;
        }
    }

	/// <summary>
	/// Carries an action on one visualization item for a ribbon tab given by index. The action and
	/// item are fixed, while the tab index and InstanceId stay writable.
	/// </summary>
	public class RibbonVisualizationUpdate
	{
        public RibbonAnalysisVisualizationAction
			VisualizationActionEventType { get; private set;}

		public RibbonAnalysisVisualizationItem VisualizationItem { get; private set; }

		public int RibbonTabItemIndex { get; set; }
		public Guid InstanceId { get; set; }

		/// <summary>
		/// InstanceId is not set here and stays Guid.Empty unless it is assigned afterwards.
		/// </summary>
		public RibbonVisualizationUpdate(RibbonAnalysisVisualizationAction visualizationAction, RibbonAnalysisVisualizationItem visualizationItem, int tabIndex)
		{
			VisualizationActionEventType = visualizationAction;
			VisualizationItem = visualizationItem;
			RibbonTabItemIndex = tabIndex;
		}
	}


	/// <summary>
	/// Tells views whether a baseline is available, keyed by the view's Guid. Both values are fixed
	/// at construction.
	/// </summary>
	public class BaselineAvailableChangeArgs
	{
	    public bool Available { get; private set; }
	    public Guid ViewId { get; private set; }

	    public BaselineAvailableChangeArgs(bool available, Guid viewId)
	    {
	        this.Available = available;
	        this.ViewId = viewId;
	    }
	}

	/// <summary>
	/// Payload of the removal and duplication events that follow the requests. Unlike
	/// RibbonVisualizationUpdate, it also names the assay view by its header.
	/// </summary>
	public class RibbonVisualizationRemovalArgs
	{
        public RibbonAnalysisVisualizationAction
			VisualizationActionEventType { get; private set; }

		public RibbonAnalysisVisualizationItem VisualizationItem { get; private set; }

		public int VisualizationItemIndex { get; set; }
		public string AssayViewHeader { get; set; }
		
		/// <summary>
		/// The tabIndex argument is stored in VisualizationItemIndex, and tabHeader is stored in
		/// AssayViewHeader.
		/// </summary>
		public RibbonVisualizationRemovalArgs(RibbonAnalysisVisualizationAction visualizationAction, RibbonAnalysisVisualizationItem visualizationItem,  int tabIndex, string tabHeader)
		{
			VisualizationActionEventType = visualizationAction;
			VisualizationItem = visualizationItem;
			VisualizationItemIndex = tabIndex;
			AssayViewHeader = tabHeader;
		}
	}

	/// <summary>
	/// Action on a visualization item for a list view, identifying the ribbon tab by Guid instead
	/// of by index.
	/// </summary>
	public class ListVisualizationUpdate
	{
		public RibbonAnalysisVisualizationAction
			VisualizationActionEventType { get; private set; }

		public RibbonAnalysisVisualizationItem VisualizationItem { get; private set; }
		public Guid RibbonTabGuid { get; set; }

		public ListVisualizationUpdate(RibbonAnalysisVisualizationAction visualizationAction, RibbonAnalysisVisualizationItem visualizationItem, Guid tabGuid)
		{
			VisualizationActionEventType = visualizationAction;
			VisualizationItem = visualizationItem;
			RibbonTabGuid = tabGuid;
		}
	}

	/// <summary>
	/// Syncs a ribbon tab with a visualization position. The tab and navigation indexes are fixed,
	/// while the tab Guid (held as a string) and the assay name can be changed.
	/// </summary>
	public class RibbonSyncVisualizationArgs
	{
		public int RibbonTabItemIndex { get; private set; }
		public int VisualizationNavigationIndex { get; private set; }
		public string TabItemGuidString { get; set; }
		public string TargetAssayName {get;set;}

		public RibbonSyncVisualizationArgs(int tabIndex, int navIndex, string tabItemGuidString, string targetAssayName)
		{
			this.RibbonTabItemIndex = tabIndex;
			this.VisualizationNavigationIndex = navIndex;
			this.TabItemGuidString = tabItemGuidString;
			this.TargetAssayName = targetAssayName;
		}
	}

	/// <summary>
	/// Settable description of one analysis visualization: its name, whether it can be closed or
	/// duplicated, single-instance use, view and instance Guids, selection, deprecation and target.
	/// </summary>
	public class RibbonAnalysisVisualizationItem : IRibbonAnalysisVisualization
	{
		public bool CanClose { get; set; }
        public bool CanDuplicate { get; set; }
		public string Name { get; set; }
		public bool SingleInstance { get; set; }
		public Guid ViewId { get; set; }
		public Guid InstanceId { get; set; }
		public bool IsSelected { get; set; }
	    public bool IsDeprecated { get; set; }
		public string Target { get; set; }
	}

	/// <summary>
	/// Rename notice for a visualization, located by tab index and instance Guid, with the old and
	/// new names fixed.
	/// </summary>
	public class RibbonVisualizationNameChangeArgs
	{
		public int TabIndex { get; private set; }
		public Guid InstanceId { get; private set; }
		public string OldName { get; private set;}
		public string NewName {get; private set;}

		public RibbonVisualizationNameChangeArgs(int tabIndex, Guid instanceId, string oldName, string newName)
		{
			this.TabIndex = tabIndex;
			this.InstanceId = instanceId;
			this.OldName = oldName;
			this.NewName = newName;
		}
	}

	/// <summary>
	/// Names the assay whose available visualizations are requested.
	/// </summary>
	public class VisualizationUpdateTarget
	{
		public string AssayName { get; set;}
	}
	
	/// <summary>
	/// Payload type for events that need no data. The private constructor limits it to the single
	/// shared Value instance.
	/// </summary>
	public class Empty
	{
		public static Empty Value
		{
			get { return _value; }
		}
		static readonly Empty _value = new Empty();

		private Empty()
		{
		}
	}
}
