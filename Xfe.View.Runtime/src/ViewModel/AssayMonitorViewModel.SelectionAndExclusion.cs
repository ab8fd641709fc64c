/*
 * Propagates hover, selection and exclusion for wells and groups across the well items, the
 * primary and ECAR line-chart series and the group rate data, keyed by well channel or group
 * ordinal depending on each chart's display mode. Highlight first re-queues itself through
 * BeginInvoke when NeedInvoke is set, then dispatches to the group or well variant. Toggle,
 * Exclude and the row, column and grid toggles change IsExcluded through WellExclusion and then
 * call RefreshDisplay(false) once. The class also exposes widgets imported with ordering metadata
 * and answers the automation pause/cancel event by confirming, auditing and cancelling the assay.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events.AutomationService;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Views;
using MIRONO.Infrastructure.Model;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.LineChart;
using Xfe.View.Base.ViewModel;

namespace Xfe.View.Runtime.ViewModel
{
    public partial class AssayMonitorViewModel : AssayBaseViewModel, IXfeLineChartData, IAssayMonitorViewModel, IViewControl, IXfePlateGrid
    {
        protected static object LockObject = new object();
        protected static object LObject = new object();

        /// <summary>
        /// Sets IsSelected on everything tied to one well channel. The well's group ordinal is
        /// looked up first because group-keyed series and group rate entries are matched by
        /// ordinal; it stays -1 when the channel has no well or the well has no group.
        /// </summary>
        private void WellSelection(int channel, bool onOff)
        {
            try
            {
                //As we are introducing backgrounds the selected well needs to update
                //the associated group when highlighting to make them match up
                var groupOrdinal = -1;
                if (Wells != null)
                {
                    var well = Wells.FirstOrDefault(i => i.Channel == channel);
                    if (well != null && well.Group != null)
                    {
                        groupOrdinal = well.Group.Ordinal;
                    }
                }

                // Each chart picks its key from its own display mode, e.g. channel 5 in group 2
                // matches primary key 5 in Well mode and key 2 otherwise; the ECAR key follows
                // SelectedDisplayModeAlt independently.
                if (LineChartPrimarySeries != null)
                {
                    // Primary chart keys are well channels in Well mode and group ordinals
                    // otherwise; the ECAR series is keyed by its own display mode in the same way.
                    var ecarKey = this.SelectedDisplayModeAlt.SourceType == SourceType.Well ? channel : groupOrdinal;
                    if (this.SelectectedDisplayMode.SourceType == SourceType.Well)
                    {
                        foreach (var chartItem in from chartItem in LineChartPrimarySeries where chartItem.Key == channel select chartItem)
                        {
                            chartItem.IsSelected = onOff;
                        }

                        foreach (var chartItem in from chartItem in LineChartEcarSeries where chartItem.Key == ecarKey select chartItem)
                        {
                            chartItem.IsSelected = onOff;
                        }
                    }
                    else if (groupOrdinal > -1)
                    {
                        foreach (
                            var chartItem in from chartItem in LineChartPrimarySeries where chartItem.Key == groupOrdinal select chartItem)
                        {
                            chartItem.IsSelected = onOff;
                        }

                        foreach (var chartItem in from chartItem in LineChartEcarSeries where chartItem.Key == ecarKey select chartItem)
                        {
                            chartItem.IsSelected = onOff;
                        }
                    }
                }

                // Group rate entries are keyed by group ordinal, so selecting any well of a group
                // marks that group's entry.
                if (GroupDetailsData != null)
                {
                    foreach (var chartGroup in from chartGroup in GroupDetailsGroupRateData where chartGroup.Key == groupOrdinal select chartGroup)
                    {
                        chartGroup.IsSelected = onOff;          // change highlight for the corresponding group data
                    }
                }

                if (Wells != null)
                {
                    foreach (var well in from well in Wells where well.Channel == channel select well)
                    {
                        well.IsSelected = onOff;
                    }
                }
            }
            catch (System.Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Entry point for hover highlighting. When NeedInvoke is true the same call is queued
        /// through BeginInvoke and this call returns at once, so the work happens later on the path
        /// where NeedInvoke is false. A Group type treats key as a group ordinal; any other type
        /// treats it as a well channel.
        /// </summary>
        public void Highlight(SourceType type, int key, bool onOff)
        {
            if (NeedInvoke)
            {
                BeginInvoke(new Action(() => Highlight(type, key, onOff)));
                return;
            }

            try
            {
                if (type == SourceType.Group)
                {
                    HighlightGroup(key, onOff);
                }
                else
                {
                    HighlightWell(key, onOff);
                }
            }
            catch (System.Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Sets IsHover on all items belonging to one group. Charts shown per group are matched by
        /// ordinal directly; charts shown per well are matched by the channels of the group's
        /// wells. The primary and ECAR charts are checked separately because each has its own
        /// display mode.
        /// </summary>
        private void HighlightGroup(int ordinal, bool onOff)
        {
            try
            {
                if (this.SelectectedDisplayMode.SourceType == SourceType.Group)
                {
                    foreach (var chartGroup in from chartGroup in LineChartPrimarySeries where chartGroup.Key == ordinal select chartGroup)
                    {
                        chartGroup.IsHover = onOff;
                    }
                }
                else
                {
                    // Example: group 3 holding wells on channels 4 and 7 hovers the primary series
                    // items keyed 4 and 7.
                    var wellSet = new List<int>();
                    if (Wells != null)
                    {
                        wellSet.AddRange(
                            from well in Wells where (well.Group != null) && (well.Group.Ordinal == ordinal) select well.Channel);

                        foreach (var well in wellSet)
                        {
                            foreach (var chartItem in from chartItem in LineChartPrimarySeries where chartItem.Key == well select chartItem)
                            {
                                chartItem.IsHover = onOff;
                            }
                        }
                    }
                }

                // The ECAR chart follows SelectedDisplayModeAlt, so it can be keyed by group while
                // the primary chart is keyed by well, or the reverse.
                if (this.SelectedDisplayModeAlt.SourceType == SourceType.Group)
                {
                    foreach (var chartGroup in from chartGroup in LineChartEcarSeries where chartGroup.Key == ordinal select chartGroup)
                    {
                        chartGroup.IsHover = onOff;
                    }
                }
                else
                {
                    var wellSet = new List<int>();
                    if (Wells != null)
                    {
                        wellSet.AddRange(
                            from well in Wells where (well.Group != null) && (well.Group.Ordinal == ordinal) select well.Channel);

                        foreach (var well in wellSet)
                        {
                            foreach (var chartItem in from chartItem in LineChartEcarSeries where chartItem.Key == well select chartItem)
                            {
                                chartItem.IsHover = onOff;
                            }
                        }
                    }
                }

                // Every well whose group has this ordinal gets the hover flag; wells without a
                // group never match.
                foreach (var well in from well in Wells where well.Group != null && well.Group.Ordinal == ordinal select well)
                {
                    well.IsHover = onOff;
                }

                //Key is the ordinal of the corresponding group, never the well
                if (GroupDetailsData != null)
                {
                    foreach (var chartGroup in from chartGroup in GroupDetailsGroupRateData where chartGroup.Key == ordinal select chartGroup)
                    {
                        chartGroup.IsHover = onOff;          // change highlight for the corresponding group data
                    }
                }
            }
            catch (System.Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Hover counterpart of well selection. The well's group ordinal is resolved first,
        /// defaulting to -1, so group-keyed charts and group rate entries light up for the well's
        /// group. With -1 only items keyed -1 would match.
        /// </summary>
        private void HighlightWell(int channel, bool onOff)
        {
            try
            {
                int groupOrdinal = -1;
                if (Wells != null)
                {
                    var well = Wells.FirstOrDefault(i => i.Channel == channel);
                    if (well != null && well.Group != null)
                    {
                        groupOrdinal = well.Group.Ordinal;
                    }
                }
                if (this.SelectectedDisplayMode.SourceType == SourceType.Well)
                {
                    foreach (var chartGroup in from chartItem in LineChartPrimarySeries where chartItem.Key == channel select chartItem)
                    {
                        chartGroup.IsHover = onOff;
                    }
                }
                else
                {
                    foreach (var chartItem in from chartGroup in LineChartPrimarySeries where chartGroup.Key == groupOrdinal select chartGroup)
                    {
                        chartItem.IsHover = onOff;
                    }
                }

                // Uses the alternate display mode, so the ECAR chart may use the channel while the
                // primary chart uses the group ordinal.
                if (this.SelectedDisplayModeAlt.SourceType == SourceType.Well)
                {
                    foreach (var chartItem in from chartItem in LineChartEcarSeries where chartItem.Key == channel select chartItem)
                    {
                        chartItem.IsHover = onOff;
                    }
                }
                else
                {
                    foreach (var chartItem in from chartGroup in LineChartEcarSeries where chartGroup.Key == groupOrdinal select chartGroup)
                    {
                        chartItem.IsHover = onOff;
                    }
                }

                if (GroupDetailsData != null)
                {
                    foreach (var chartGroup in from groupItem in GroupDetailsGroupRateData where groupItem.Key == groupOrdinal select groupItem)
                    {
                        chartGroup.IsHover = onOff;          // change highlight for the corresponding group data
                    }
                }

                //Key is always the well channel id
                if (Wells != null)
                {
                    foreach (var well in from well in Wells where well.Channel == channel select well)
                    {
                        well.IsHover = onOff;
                    }
                }
            }
            catch (System.Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Group keys go to GroupExclusion, which decides the new state itself and ignores onOff;
        /// well keys pass onOff straight through. The display is refreshed once after either path.
        /// </summary>
        public void Toggle(SourceType type, int key, bool onOff)
        {
            try
            {
                if (type == SourceType.Group)
                {
                    GroupExclusion(key);

                }
                else
                {
                    WellExclusion(key, onOff);
                }
                RefreshDisplay(false);
            }
            catch (System.Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Flips a whole group between included and excluded. Selection and hover are turned off
        /// first so no highlighted items remain on the changed group.
        /// </summary>
        private void GroupExclusion(int ordinal)
        {
            try
            {
                GroupSelection(ordinal, false, true);
                HighlightGroup(ordinal, false);

                // True when at least one well of the group is still included. Example: three wells
                // with one already excluded gives true, so all three become excluded; if all three
                // were excluded it gives false and all are included again.
                var activeWell = Wells.Where(w => w.Group != null && w.Group.Ordinal == ordinal).Any(w => !w.IsExcluded && w.Group != null);

                foreach (var well in from well in Wells where well.Group != null && well.Group.Ordinal == ordinal select well)
                {
                    if (well.Group != null)
                    {
                        WellExclusion(well.Channel, activeWell);
                    }
                }

                // The group rate entry gets the same flag as the wells, keeping the group summary
                // consistent with them.
                if (GroupDetailsData != null)
                {
                    foreach (var chartGroup in from groupItem in GroupDetailsGroupRateData where groupItem.Key == ordinal select groupItem)
                    {
                        chartGroup.IsExcluded = activeWell;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Key is a position in Wells, not a channel; the channel is read from that position. An
        /// index outside Wells throws and is passed to the exception handler, leaving the display
        /// unrefreshed.
        /// </summary>
        public void Exclude(int key, bool onOff)
        {
            try
            {
                WellExclusion(Wells[key].Channel, onOff);
                RefreshDisplay(false);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Writes the exclusion flag to matching wells in both Wells and SecondaryWells so the two
        /// collections agree. It does not refresh; callers call RefreshDisplay after all their
        /// changes.
        /// </summary>
        private void WellExclusion(int channel, bool onOff)
        {
            try
            {
                if (this.Wells != null)
                {

                    foreach (var well in from well in Wells where well.Channel == channel select well)
                    {
                        well.IsExcluded = onOff;
                    }
                }

                if (this.SecondaryWells != null)
                {
                    foreach (var well in from well in SecondaryWells where well.Channel == channel select well)
                    {
                        well.IsExcluded = onOff;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #region Graph Controls
        public void SetIconTypes(List<ImageIconType> noList)
        {
        }

        public void SetImagePlateState(ImagePlateState PlateDisplayState)
        {
        }

        public void SetCellCounts(List<double> CellCounts)
        {
        }

        public void SetFlag(string wellid, bool flag, bool sendToAssay = false)
        {
        }

        public void SetFlagInAssay(string wellid, bool flag)
        {
        }

        public void SetHeatMapFactors(List<double> HeatMapFactors)
        {
        }

        /// <summary>
        /// Toggles one layout row; rowIndex is 1-based and Wells is laid out row by row with
        /// LayoutColumns wells per row. Example: with 12 columns, row 2 covers positions 12 to 23.
        /// The first pass leaves isActiveRow true only when no grouped, non-background well in the
        /// row is included; the second pass then excludes all such wells if any was included,
        /// otherwise includes them all.
        /// </summary>
        public virtual void ToggleRow(int rowIndex)
        {
            var isActiveRow = true;

            for (var columnIndex = 0; columnIndex < LayoutColumns; columnIndex++)
            {
                var wellPos = (LayoutColumns * (rowIndex - 1)) + columnIndex;
                var well = this.Wells[wellPos];
                if (!well.IsExcluded && well.Group != null && !well.Group.IsBackground)
                {
                    isActiveRow = false;
                    break;
                }
            }

            for (var columnIndex = 0; columnIndex < LayoutColumns; columnIndex++)
            {
                var wellPos = (LayoutColumns * (rowIndex - 1)) + columnIndex;
                var well = this.Wells[wellPos];
                // Wells without a group or in a background group are neither counted nor changed.
                if (well.Group != null && !well.Group.IsBackground)
                {
                    this.WellExclusion(well.Channel, !isActiveRow);
                }
            }

            this.RefreshDisplay(false);
        }

        /// <summary>
        /// Column counterpart of ToggleRow; columnIdx is 1-based while rows count from 0. Example:
        /// with 12 columns, column 3 covers positions 2, 14, 26 and so on, one per layout row.
        /// </summary>
        public virtual void ToggleColumn(int columnIdx)
        {
            var isActiveColumn = true;

            for (var rowIndex = 0; rowIndex < LayoutRows; rowIndex++)
            {
                var wellPos = (LayoutColumns * rowIndex) + (columnIdx - 1);
                var well = this.Wells[wellPos];
                if (!well.IsExcluded && well.Group != null && !well.Group.IsBackground)
                {
                    isActiveColumn = false;
                    break;
                }
            }

            for (var rowIndex = 0; rowIndex < LayoutRows; rowIndex++)
            {
                var wellPos = (LayoutColumns * rowIndex) + (columnIdx - 1);
                var well = this.Wells[wellPos];
                if (well.Group != null && !well.Group.IsBackground)
                {
                    this.WellExclusion(well.Channel, !isActiveColumn);
                }
            }

            this.RefreshDisplay(false);
        }

        /// <summary>
        /// Same rule over the whole plate: if any grouped, non-background well is included, all
        /// such wells are excluded; if none is, all are included. Ungrouped and background wells
        /// keep their state.
        /// </summary>
        public virtual void ToggleAll()
        {
            var isActiveGrid = !Wells.Any(w => !w.IsExcluded && w.Group != null && !w.Group.IsBackground);

            foreach (var well in Wells)
            {
                if (well.Group != null && !well.Group.IsBackground)
                {
                    WellExclusion(well.Channel, !isActiveGrid);
                }
            }
            this.RefreshDisplay(false);
        }

        #endregion

        /// <summary>
        /// Resolves each lazy import, which creates the widget on first access of Value, and
        /// returns a new list in Metadata.ID order on every read.
        /// </summary>
        public IEnumerable<IWidget> Widgets
        {
            get { return LazyWidgets.Select(lazy => lazy.Value).ToList(); }
        }

        /// <summary>
        /// Filled by the composition container with every IWidget export and its ordering metadata;
        /// the getter returns a new list sorted by Metadata.ID, so the stored order does not
        /// matter.
        /// </summary>
        [ImportMany(typeof(IWidget))]
        public IEnumerable<Lazy<IWidget, IExportOrderMap>> LazyWidgets
        {
            get { return _widgets.OrderBy(s => s.Metadata.ID).ToList(); }
            set { this._widgets = value; }
        }

        /// <summary>
        /// Returns true only when a security service exists, the user holds StartStopAssay and the
        /// assay is not complete. Any exception is handled and yields false.
        /// </summary>
        private bool CanCancelRunningAssay()
        {
            var result = false;

            try
            {
                if (this.SecurityService != null)
                {
                    // Verify that the user has the appropriate privileges to execute this function
                    if (this.SecurityService.CanDo(Permission.StartStopAssay))
                    {
                        // The assay must still be running
                        if (!this.AssayComplete)
                        {
                            result = true;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        /// <summary>
        /// Reacts only to the PuaseCancelClicked status; every other status is traced and ignored.
        /// After the permission check the user must confirm, then an audit entry naming this class
        /// is written before CancelAssay is called.
        /// </summary>
        private void OnAutomationStateChangeEvent(AutomationStateChangeEventArgs args)
        {
            TraceHelper.WriteDebug("OnAutomationStateChangeEvent; " + args.Message);
            if (args.Status == AutomationStateChangeEventType.PuaseCancelClicked)
            {
                if (CanCancelRunningAssay())
                {
                    try
                    {
                        if (this.DialogService.Question("Cancel Assay", "Are you sure you want to cancel the Assay?", "Yes", "No"))
                        {
                            TraceHelper.WriteDebug("OnAutomationStateChangeEvent; Execute");
                            IProvideAuditTrail auditTrailService = this.ComplianceService.Get<IProvideAuditTrail>();
                            // Without an audit trail service the cancel still goes ahead, just
                            // without an entry.
                            if (auditTrailService != null)
                            {
                                auditTrailService.AddAuditTrailEntry(
                                    "User has elected to cancel the assay",
                                    this.GetType().Name);
                            }
                            this.InstrumentController.CancelAssay();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in the dialog, audit write or cancel is logged as an error and
                        // handed to the exception handler, so the event handler itself does not
                        // throw.
                        TraceHelper.WriteError("OnAutomationStateChangeEvent; ERROR! Failed to cancel the assay, please see the log for more details");
                        ExceptionHelper.HandleException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Both properties read AutomationService.IsRunning on every access, so PauseAvailable is
        /// always the inverse of AutomationMode.
        /// </summary>
        public bool PauseAvailable { get { return !AutomationService.IsRunning; } }
        public bool AutomationMode { get { return AutomationService.IsRunning; } }
    }
}
