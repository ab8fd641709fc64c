/*
 * Declares the Prism CompositePresentationEvent types and their payload classes that modules
 * exchange through the event aggregator. They fall into three groups: assay, protocol and group
 * events; instrument events for plate reading, temperature, trays and wells; and automation
 * service events. The payload classes only carry data, apart from constructors that set defaults.
 */
using Microsoft.Practices.Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interactivity;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Events.AutomationService;

namespace MIRONO.Infrastructure.Events
{
    /// <summary>
    /// Assay Normalization reference wells have changed
    /// </summary>
    public class AssayNormalizationValuesChangeEvent : CompositePresentationEvent<Tuple<string,string,List<double>,double,List<double>,List<double>>>
    { }
    /// <summary>
    /// Assay Normalization after Save as Copy
    /// </summary>
    public class AssaySaveAsCopyCompletedEvent : CompositePresentationEvent<String>
    { // AssayId 
    }
    /// <summary>
    /// Assay Normalization after Save as Template
    /// </summary>
    public class AssaySaveAsTemplateCompletedEvent : CompositePresentationEvent<Guid>
    { // Template Id
    }
    /// <summary>
    /// Save Assay (for example, after Compound Wizard)
    /// </summary>
    public class AssayStateChangeEventArgs
    {
        /// <summary>
        /// Pairs the kind of change with the assay it applies to. Both are settable, so Assay can
        /// be left null.
        /// </summary>
        public AssayStateChangeType ChangeType { get; set; }
        public IXfeAssay Assay { get; set; }
    }
    /// <summary>
    /// Updated on replicate change etc.
    /// </summary>
    public class AssayStateChangeEvent : CompositePresentationEvent<AssayStateChangeEventArgs> { }
    /// <summary>
    /// Assay Library has been updated, used to "scroll" catalogue list back to top
    /// </summary>
    public class AssaysUpdatedEvent : CompositePresentationEvent<DateTime> { }
    /// <summary>
    /// Like AssaysUpdatedEvent, its payload is only a DateTime.
    /// </summary>
    public class AssayTemplatesUpdatedEvent : CompositePresentationEvent<DateTime> { }
    /// <summary>
    /// Used to update the Calibration tab Panel for Live updates from OVERLAPPED IO in C# 
    /// </summary>
    public class CalibrationEventData
    {
        /// <summary>
        /// Reports calibration progress for one channel and analyte: the step, the quality reached,
        /// the set and output values as 64-bit integers, and a message.
        /// </summary>
        public int Channel { get; set; }
        public string Analyte { get; set; }
        public CalibrationQuality Quality { get; set; }
        public CalibrationStep Step { get; set; }
        public long SetValue { get; set; }
        public long OutputValue { get; set; }
        public string Message { get; set; }
    }
    public class CalibrationEvent_BG : CompositePresentationEvent<CalibrationEventData> { }
    /// <summary>
    /// Raised when we need to update our assay catalogue (next/of/this).
    /// </summary>
    public class ContentCatalogUpdateEvent : CompositePresentationEvent<Object>
    { }
    /// <summary>
    /// For new rate range color updates
    /// </summary>
    public class RateRangeEventData
    {
        /// <summary>
        /// FirstTick and LastTick bound a span of ticks that is tagged with RateID.
        /// </summary>
        public int FirstTick { get; set; }
        public int LastTick { get; set; }
        public int RateID { get; set; }
    }
    public class NewRateRangeEvent_BG : CompositePresentationEvent<RateRangeEventData> { }
    public class SummaryData
    {
        public string AssayId { get; set; }
        public string Bookmark { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// A page travels as raw bytes, and Image can also carry a WPF BitmapSource, next to the
        /// assay id, bookmark and comment.
        /// </summary>
        public byte[] Page { get; set; }
        public System.Windows.Media.Imaging.BitmapSource Image { get; set; }
    }
    public class NewSummaryDataEvent : CompositePresentationEvent<SummaryData> { }
    public class ProtocolItemChange
    {
        #region Construction
        /// <summary>
        /// Only AssayFileName is fixed, since its setter is private. The other fields start at
        /// zero, None or null until the publisher sets them.
        /// </summary>
        public ProtocolItemChange(string assayFileName)
        {
            AssayFileName = assayFileName;
            TimeSinceStart = TimeSpan.Zero;
            KineticTimeSpan = TimeSpan.Zero;
            Instruction = 0;
            LoopStatus = 0;
            ProtocolIndex = ProtocolSubInstruction.None;
            Tag = null;
            EstimateDuration = 0;
        }
        #endregion

        #region Properties        
        public string AssayFileName { get; private set; }
        public int Instruction { get; set; }
        public int LoopStatus { get; set; }
        public ProtocolSubInstruction ProtocolIndex { get; set; }
        public TimeSpan TimeSinceStart { get; set; }
        public TimeSpan KineticTimeSpan { get; set; }
        public Object Tag { get; set; }
        public int EstimateDuration { get; set; }
        #endregion
    }
    public class ProtocolItemChangeEvent_BG : CompositePresentationEvent<ProtocolItemChange> { }
    /// <summary>
    /// Its Boolean payload is the only data the event carries.
    /// </summary>
    public class RequestTitrateColorRefreshEvent : CompositePresentationEvent<Boolean>
    { }
    public class RequestGenerateGroupsEvent : CompositePresentationEvent<string> { }
    /// <summary>
    /// The payload is two unnamed strings that are read by position.
    /// </summary>
    public class GroupsInfoChangeEvent : CompositePresentationEvent<Tuple<string,string>> { }
    public class ProtocolChangeEvent : CompositePresentationEvent<IXfeAssay> { }
    public class RequestClearAllGroupsEvent : CompositePresentationEvent<string> { }
    public class RequestRemoveCompoundGroupEvent : CompositePresentationEvent<RemoveCompoundEventArgs> { }
    /// <summary>
    /// ConditionNames is not initialized, so it stays null unless the publisher assigns a list.
    /// </summary>
    public class RemoveCompoundEventArgs
    {
        public string AssayID { get; set; }
        public string CompoundName { get; set; }
        public List<string> ConditionNames { get; set; }
    }
    public class GroupColorChangeEvent : CompositePresentationEvent<ColorChangeEventArgs> { }
    public class ColorChangeEventArgs
    {
        public String AssayID { get; set; }
        public String GroupName { get; set; }
        /// <summary>
        /// The color travels as a raw byte array.
        /// </summary>
        public Byte[] GroupColor { get; set; }
    }
    public class GroupNameChangeEvent : CompositePresentationEvent<GroupNameChangeEventArgs> { }
    /// <summary>
    /// Carries both the old and new names, so a subscriber can find the group under the name it had
    /// before.
    /// </summary>
    public class GroupNameChangeEventArgs
    {
        public String AssayID { get; set; }
        public String OldName { get; set; }
        public String NewName { get; set; }
    }
    public class GroupConcentrationChangeEvent : CompositePresentationEvent<GroupConcentrationChangeEventArgs> { }
    /// <summary>
    /// Carries the old and new concentration together with the unit, compound and port location.
    /// </summary>
    public class GroupConcentrationChangeEventArgs
    {
        public string AssayID { get; set; }
        public double OldConcentration { get; set; }
        public double NewConcentration { get; set; }
        public string ConcentrationUnit { get; set; }
        public string Compound { get; set; }
        public string PortLocation { get; set; }
    }
    /// <summary>
    /// Its payload is a SaveAssayEventType value, with no separate arguments class.
    /// </summary>
    public class SaveAssayEvent : CompositePresentationEvent<SaveAssayEventType> { }
    /// <summary>
    /// Shows if user has effected any target temperature changes through Parameter Settings Panel
    /// </summary>
    public class TrayTemperatureSettingsChangeEvent : CompositePresentationEvent<DateTime> { }


}
namespace MIRONO.Infrastructure.Events.Cyclone
{
    ///----------------------------------------------------------------
    public class MaskImageReceivedEvent : CompositePresentationEvent<MaskImageReceivedEventArgs> { }

    public class MaskImageReceivedEventArgs
    {
        /// <summary>
        /// The mask image arrives as a string.
        /// </summary>
        public string MaskImageData { get; set; }
    }

    ///----------------------------------------------------------------
    public class PlateReaderStatusUpdate : CompositePresentationEvent<PlateReaderStatusEventArgs> { }

    public class PlateReaderStatusEventArgs
    {
        /// <summary>
        /// Values can be set only through this constructor. Message and serial default to empty
        /// strings.
        /// </summary>
        public PlateReaderStatusEventArgs(PlateReaderStatusEventType status, String message = "", String serial = "") { Status = status; Message = message; Serial = serial; }
        public PlateReaderStatusEventType Status { get; private set; }
        public String Message { get; private set; }
        public String Serial { get; private set; }
    }

    ///----------------------------------------------------------------
    public class PlateReadMonitorStatusUpdate : CompositePresentationEvent<PlateReadMonitorEventArgs> { }

    /// <summary>
    /// Unlike the status arguments, these properties are settable. They hold a reading flag plus an
    /// error code, message and count.
    /// </summary>
    public class PlateReadMonitorEventArgs : EventArgs
    {
        public Boolean Reading { get; set; }
        public Int32 ErrorCode { get; set; }
        public String ErrorMessage { get; set; }
        public Int32 ErrorCount { get; set; }
    }

    ///----------------------------------------------------------------
    public class PlateReadStatusEvent : CompositePresentationEvent<PlateReadStatusEventArgs> { }

    public class PlateReadStatusEventArgs : EventArgs
    {
        public PlateReadStatus ReadStatus { get; set; }
    }

    ///----------------------------------------------------------------
    public class ProtocolRunnerEvent : CompositePresentationEvent<ProtocolRunnerEventArgs> { }

    public class ProtocolRunnerEventArgs
    {
        public ProtocolRunnerStatusType EventType { get; set; }
    }

    ///----------------------------------------------------------------
    public class TemperatureReadingEvent : CompositePresentationEvent<TemperatureReadingEventArgs>
    { }
    public class TemperatureReadingEventArgs
    {
        /// <summary>
        /// The temperature is a Double and comes with a status value.
        /// </summary>
        public Double CurrentTemp { get; set; }
        public TemperatureStatus Status { get; set; }
    }

    /// <summary>
    /// This event's payload type is TrayMoveEventArgs.
    /// </summary>
    public class TrayStatusChange : CompositePresentationEvent<TrayMoveEventArgs> { }

    public class TrayMoveEventArgs : EventArgs
    {
        public TrayStatus Status { get; set; }
    }

    public class WellDataReceived : CompositePresentationEvent<WellDataEventArgs>    { }

    public class WellDataEventArgs
    {
        /// <summary>
        /// Points to an image by folder and file name, and adds the well coordinate and a cell
        /// count.
        /// </summary>
        public string ImageFolder { get; set; }
        public string FileName { get; set; }
        public string Coordinate { get; set; }
        public int CellCount { get; set; }
    }

}

namespace MIRONO.Infrastructure.Events.AutomationService
{
    ///----------------------------------------------------------------
    public class AutomationStateChangeEvent : CompositePresentationEvent<AutomationStateChangeEventArgs> { }

    public class AutomationStateChangeEventArgs
    {
        /// <summary>
        /// Values can be set only through this constructor. Data and message default to empty
        /// strings.
        /// </summary>
        public AutomationStateChangeEventArgs(AutomationStateChangeEventType status, String data = "", String message = "") { Status = status; Data = data; Message = message; }
        public AutomationStateChangeEventType Status { get; private set; }
        public String Data { get; private set; }
        public String Message { get; private set; }
    }

    /// <summary>
    /// The payload is the enum value itself, with no arguments class.
    /// </summary>
    public class SystemStatusSendEvent : CompositePresentationEvent<SystemStatusChangeEventType>
    { }
}
