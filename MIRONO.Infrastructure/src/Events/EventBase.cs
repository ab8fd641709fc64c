using System;
using System.Collections.Generic;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Infrastructure.Events
{
    /// <summary>
    /// Event which indicates that the view was removed
    /// from the presentation model
    /// </summary>
    public class RuntimeViewRemovedEvent : CompositePresentationEvent<Empty>
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public RuntimeViewRemovedEvent() { }
    }

    /// <summary>
    /// Event which indicates that the assigned well has been changed
    /// </summary>
    public class AssayWellAssignmentChangedEvent : CompositePresentationEvent<AssayWellAssignmentChangedEventArgs> { }

    /// <summary>
    /// Carries one entry per well whose assignment changed, spread over three parallel lists that
    /// share an index.
    /// </summary>
    public class AssayWellAssignmentChangedEventArgs
    {
        public string AssayFileName { get; }

        /// <summary>
        /// Entry i here pairs with entry i in GroupOrdinal and PreviousGroupOrdinal; only
        /// AddUnassignmentData keeps the three lists the same length, so direct Add calls on one
        /// list break that pairing.
        /// </summary>
        public List<int> WellIndex { get; }

        public List<int> GroupOrdinal { get; }

        public List<int> PreviousGroupOrdinal { get; }

        /// <summary>
        /// The lists start empty, so a handler can always iterate them without a null check; an
        /// event published with no calls to AddUnassignmentData reports no wells.
        /// </summary>
        public AssayWellAssignmentChangedEventArgs(string assayFileName)
        {
            WellIndex = new List<int>();
            GroupOrdinal = new List<int>();
            PreviousGroupOrdinal = new List<int>();
            AssayFileName = assayFileName;
        }

        /// <summary>
        /// The argument order (well, previous, new) differs from the order the lists are filled in,
        /// so callers must pass previous before new. For example, moving well 5 from group 2 to
        /// group 0 is AddUnassignmentData(5, 2, 0).
        /// </summary>
        public void AddUnassignmentData(int WellIndex, int PreviousGroupOrdinal, int GroupOrdinal)
        {
            this.WellIndex.Add(WellIndex);
            this.GroupOrdinal.Add(GroupOrdinal);
            this.PreviousGroupOrdinal.Add(PreviousGroupOrdinal);
        }
    }
    /// <summary>
    /// Event which indicates that the well flag has been changed
    /// (used for Titrate Only)
    /// </summary>
    public class AssayWellFlagChangedEvent : CompositePresentationEvent<AssayWellFlagChangedEventArgs> { }

    /// <summary>
    /// Published with a well id string rather than an index, unlike the assignment event, so
    /// handlers must resolve the id themselves.
    /// </summary>
    public class AssayWellFlagChangedEventArgs
    {
        public string AssayFileName { get; set; }

        public string WellId { get; set; }

        public Flag Status { get; set; }
    }

    /// <summary>
    /// Event which indicates barcode events 
    /// </summary>
    public class BarcodeEvent : CompositePresentationEvent<BarcodeEventArgs> { }

    public class BarcodeEventArgs
    {
        public BarcodeEventType EventType { get; set; }
        public string Barcode { get; set; }
        public BarcodeSourceType Source { get; set; }
        public string Model { get; set; }
    }

    /// <summary>
    /// Event which triggers calibration LED search
    /// </summary>
    /// 
    public class CalibrationLEDSearchEventData
    {
        /// <summary>
        /// Identifies which LED the search applies to; Power, Emission and Reference hold the
        /// readings taken for that LED.
        /// </summary>
        public int LEDIndex { get; set; }
        public string Analyte { get; set; }
        public long Power { get; set; }
        public long Emission { get; set; }
        public long Reference { get; set; }
        /// <summary>
        /// Only 1 and 2 are given a meaning; handlers should treat any other value as undefined.
        /// </summary>
        public int SearchPosition { get; set; } //1: search to left/bottom of 80% peak; 2: search to right/top of 80% peak
        /// <summary>
        /// Only 1 to 3 are given a meaning: power, ratio to dark offset, or ratio to blank.
        /// </summary>
        public int Type { get; set; } //1: calibrate power; 2:calibrate ratio to dark offset; 3: calibrate ratio to blank;
    }
    /// <summary>
    /// The _BG suffix is shared by the calibration, save, controller action and heater events in
    /// this file.
    /// </summary>
    public class CalibrationLEDSearchEvent_BG : CompositePresentationEvent<CalibrationLEDSearchEventData> { }

    /// <summary>
    /// Event which triggers calibration offset search
    /// </summary>
    /// 
    public class CalibrationOffsetSearchEventData
    {
        /// <summary>
        /// Channel and Analyte together select what the offset search targets; Offset and Emission
        /// are the values for that channel.
        /// </summary>
        public int Channel { get; set; }
        public string Analyte { get; set; }
        public int Offset { get; set; }
        public int Emission { get; set; }
    }
    public class CalibrationOffsetSearchEvent_BG : CompositePresentationEvent<CalibrationOffsetSearchEventData> { }

    /// <summary>
    /// Simple event indicating that the catalog has changed.
    /// </summary>
    public class CatalogItemChangeEvent : CompositePresentationEvent<CatalogItemChangeEventArgs> { }

    public class CatalogItemChangeEventArgs
    {
        /// <summary>
        /// ChangeType uses the file system watcher flags, so a single change may combine several
        /// flags such as Created and Changed.
        /// </summary>
        public CatalogItemChangeEventArgs(string subDir, System.IO.WatcherChangeTypes changeType)
        {
            SubDir = subDir;
            ChangeType = changeType;
        }

        public string SubDir { get; }
        public System.IO.WatcherChangeTypes ChangeType { get; }
    }

    public class CommitReadyEvent : CompositePresentationEvent<CommitReadyEventArgs> { }

    public class CommitReadyEventArgs
    {
        /// <summary>
        /// Both values are stored as given, so either may be null.
        /// </summary>
        public CommitReadyEventArgs(string filepath, string comment)
        {
            Filepath = filepath;
            Comment = comment;
        }

        public string Filepath { get; }
        public string Comment { get; }
    }

    /// <summary>
    /// Immutable once built, so handlers receiving the same instance see the same time and cause.
    /// </summary>
    public class ComplianceConnectionEventData
    {
        public ComplianceConnectionEventType EventType { get; }

        public DateTime EventTime { get; }

        /// <summary>
        /// The parameter order is time then type, the reverse of the property order.
        /// </summary>
        public ComplianceConnectionEventData(DateTime when, ComplianceConnectionEventType why)
        {
            EventTime = when;
            EventType = why;
        }
    }

    public class ComplianceServiceConnectionEvent : CompositePresentationEvent<ComplianceConnectionEventData> { }

    /// <summary>
    /// Event which indicates that the display compounds has been changed
    /// </summary>
    public class CompoundSelectedChangeEvent : CompositePresentationEvent<CompoundSelectedEventArgs> { }

    public class CompoundSelectedEventArgs
    {
        public string CompoundName { get; set; }

        /// <summary>
        /// Has no initialiser, so it is null unless the publisher sets it.
        /// </summary>
        public List<string> ConditionNames { get; set; }
    }

    /// <summary>
    /// Event which indicates that the display compounds has been changed
    /// (used for Titrate Only)
    /// </summary>
    public class CompoundConcentrationSelectedEvent : CompositePresentationEvent<string> { }

    /// <summary>
    /// Event which indicates that the Titrate Background Concentration 
    /// selection check box has been changed
    /// (used for Titrate Only)
    /// </summary>
    public class TitrateBackgroundSelectedEvent : CompositePresentationEvent<bool> { }

    /// <summary>
    /// Event for Plate changes
    /// </summary>
    public class PlateOrientationEventArgs
    {
        public bool IsHorizontalFill { get; set; }

        /// <summary>
        /// Together with IsHorizontalFill this gives four fill orders, such as horizontal and
        /// increasing, or vertical and decreasing.
        /// </summary>
        public bool IsIncreasingFill { get; set; }
    }

    public class PlateOrientationChangedEvent : CompositePresentationEvent<PlateOrientationEventArgs> { }

    public class WellUsageChangedEvent : CompositePresentationEvent<int> { }
    /// <summary>
    /// Event when Titrate has had the well plate cleared, must be handled in main GUI
    /// since that is where the calculation associated with TitrateBtns are done
    /// </summary>
    public class TitrateWellPlateClearEvent : CompositePresentationEvent<TitrateWellPlateClearEventArgs> { }

    public class TitrateWellPlateClearEventArgs
    {
        public string AssayId { get; set; }

        /// <summary>
        /// Only a flag passed to handlers of the clear request; this class does not define what it
        /// overrides.
        /// </summary>
        public bool Force { get; set; }
    }

    /// <summary>
    /// Event for tracking application configuration and settings changes
    /// </summary>
    public class ConfigurationChangedEvent : CompositePresentationEvent<DateTime> { }

    /// <summary>
    /// Event for triggering atmospheric pressure readings
    /// </summary>
    public class AtmosphericPressureChangedEvent : CompositePresentationEvent<DateTime> { }

    /// <summary>
    /// Event for tracking content discovery events.
    /// </summary>
    public class ContentFound : CompositePresentationEvent<ContentEventArgs> { }

    /// <summary>
    /// Event for tracking content delivery events.
    /// </summary>
    public class ContentDeployed : CompositePresentationEvent<ContentEventArgs> { }

    /// <summary>
    /// Event args for content events.
    /// </summary> 
    public class ContentEventArgs : EventArgs
    {
        /// <summary>
        /// Null when the content step succeeded; set to the exception when it failed.
        /// </summary>
        public Exception Error { get; set; }
        public IPackageContent ContentPackage { get; set; }
    }

    public class CalibrationCompletedEventData
    {
        public bool Success { get; set; }
    }
    
    public class ControllerCalibrationCompletedEvent_BG : CompositePresentationEvent<CalibrationCompletedEventData> { }

    public class SaveAssayEventEventData
    {
        /// <summary>
        /// Lower-case names are part of the contract, and publishers and handlers bind to them as
        /// written.
        /// </summary>
        public IXfeAssay assay { get; set; }

        public int index { get; set; }
    }
    public class SaveAssayEvent_BG : CompositePresentationEvent<SaveAssayEventEventData> { }

    /// <summary>
    /// Event which indicates a unit action has been done
    /// </summary>
    public class ControllerActionData
    {
        public ControllerActionStatusType ActionType { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// A plain integer whose meaning depends on ActionType.
        /// </summary>
        public int Data { get; set; }

        public string message { get; set; }
    }
    public class ControllerActionChangeEvent_BG : CompositePresentationEvent<ControllerActionData> { }

    /// <summary>
    /// Event to spawn wizard for CSV file import
    /// </summary>
    public class CSVImportEvent : CompositePresentationEvent<bool> { }

    public class DesignTabButtonClickEvent : CompositePresentationEvent<DesignTabButtonClick> { }

    public class DesignTabButtonClick
    {
        /// <summary>
        /// The setters are private, so a click record cannot be altered after it is published.
        /// </summary>
        public int TabIndex { get; private set; }

        public string Header { get; private set; }

        public DesignTabButtonEventType ClickEventType { get; private set; }

        public DesignTabButtonClick(int tabIndex, string header, DesignTabButtonEventType clickEventType)
        {
            TabIndex = tabIndex;
            Header = header;
            ClickEventType = clickEventType;
        }
    }

    public class DisplayHelpEvent : CompositePresentationEvent<int> { }

    public class DoseResponseUpdateEvent : CompositePresentationEvent<DoseResponseUpdateEventArgs> { }

    public class DoseResponseUpdateEventArgs
    {
        /// <summary>
        /// The series is kept as object so this type does not depend on a charting library;
        /// handlers must cast it to the series type they expect.
        /// </summary>
        public DoseResponseUpdateEventArgs(object series, string assayName)
        {
            AssayName = assayName;
            GraphLineSeries = series;
        }

        public string AssayName { get; set; }

        public object GraphLineSeries { get; set; }
    }

    /// <summary>
    /// Event for measure number change when read measurements. 
    /// </summary>
    public class MeasureNumberChangeEvent : CompositePresentationEvent<int> { }

    /// <summary>
    /// Event for mouse hover and mouse left button over system events
    /// </summary>
    public class CompoundStateEvent : CompositePresentationEvent<CompoundStateEventArgs> { }

    public class CompoundStateEventArgs
    {
        public CompoundStateEventArgs(bool isHover, bool isSelected, string cmpName, string assayName)
        {
            IsHover = isHover;
            IsSelected = isSelected;
            CompoundName = cmpName;
            AssayName = assayName;
        }

        public string AssayName { get; set; }

        public bool IsHover { get; set; }

        public bool IsSelected { get; set; }

        public string CompoundName { get; set; }
    }

    /// <summary>
    /// Event for clearing compounds during read (clean up). 
    /// </summary>
    public class ClearCompoundsEvent : CompositePresentationEvent<ClearCompoundEventArgs> { }

    public class ClearCompoundEventArgs
    {
        public string AssayName { get; set; }

        public List<int> GroupKeys { get; set; }

        /// <summary>
        /// The list is stored, not copied, so later changes by the publisher are visible to
        /// handlers.
        /// </summary>
        public ClearCompoundEventArgs(string assayName, List<int> groupKeys)
        {
            AssayName = assayName;
            GroupKeys = groupKeys;
        }
    }

    /// <summary>
    /// Event for display error bars. 
    /// </summary>
    public class CompoundErrorBarsEvent : CompositePresentationEvent<CompoundErrorBarsEventArgs> { }

    public class CompoundErrorBarsEventArgs
    {
        public string AssayName { get; set; }

        /// <summary>
        /// Whether error bars are shown for the named assay.
        /// </summary>
        public bool IsTrue { get; set; }
    }

    /// <summary>
    /// Event for enabling QC. 
    /// </summary>
    public class EnableQCEvent : CompositePresentationEvent<int> { }

    /// <summary>
    /// Event for ask password if QC is needed.
    /// </summary>
    public class AskQCPasswordEvent : CompositePresentationEvent<int> { }

    public class LoadFirmwareChange
    {
        /// <summary>
        /// The parameter order (type, address, info) differs from the order the properties are
        /// assigned in.
        /// </summary>
        public LoadFirmwareChange(LoadFirmwareChangeType type, BoardAddress address, int info)
        {
            Type = type;
            Info = info;
            Address = address;
        }

        /// <summary>
        /// A plain integer whose meaning depends on Type.
        /// </summary>
        public int Info { get; set; }

        public LoadFirmwareChangeType Type { get; set; }

        public BoardAddress Address { get; set; }
    }

    public class FirmwareLoadEvent : CompositePresentationEvent<LoadFirmwareChange> { }

    public class GroupConditionsCoverEvent : CompositePresentationEvent<bool> { }

    public class HeaterStatusChangeEvent_BG : CompositePresentationEvent<bool> { }
}
