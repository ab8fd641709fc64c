using System;
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
    /// <summary>An assay's view was put in the workspace; the shell gives it a ribbon tab.</summary>
    public class AssayViewInjectedEvent : CompositePresentationEvent<AssayViewInjectedArgs>
    {
    }

    public class AssayViewInjectedArgs
    {
        public AssayViewInjectedArgs(Guid tabGuid, string tabHeader, RibbonTabType tabType, DateTime assayDate, string assayIcon, bool displayAtmPressureFixToggle)
        {
            TabGuid = tabGuid;
            TabHeader = tabHeader;
            TabType = tabType;
            AssayDate = assayDate;
            AssayIcon = assayIcon;
            DisplayAtmPressureFixToggle = displayAtmPressureFixToggle;
        }

        public Guid TabGuid { get; private set; }

        public string TabHeader { get; private set; }

        public RibbonTabType TabType { get; private set; }

        public DateTime AssayDate { get; private set; }

        public string AssayIcon { get; private set; }

        public bool DisplayAtmPressureFixToggle { get; private set; }
    }

    /// <summary>The view at ViewIndex left the workspace, possibly because its assay is switching to the run view.</summary>
    public class AssayViewRemovedEvent : CompositePresentationEvent<AssayViewRemovedEventArgs>
    {
    }

    public class AssayViewRemovedEventArgs
    {
        public int ViewIndex { get; set; }

        public bool IsSwitchingToRun { get; set; }
    }

    /// <summary>Another assay's tab became the selected one.</summary>
    public class AssaySelectionChangeEvent : CompositePresentationEvent<AssaySelectionChangeEventArgs>
    {
    }

    public class AssaySelectionChangeEventArgs
    {
        public string Filename { get; set; }

        public int TabIndex { get; set; }
    }

    /// <summary>A request to open the named assay file.</summary>
    public class AssayOpenEvent : CompositePresentationEvent<AssayOpenArgs>
    {
    }

    public class AssayOpenArgs
    {
        public string AssayName { get; set; }
    }
}
