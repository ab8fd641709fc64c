/*
 * Builds the measurement timeline for the analysis view and keeps the selection, hover and
 * exclusion state of wells and well groups consistent between the plate wells and the chart
 * series. AddNewMeasurementInstruction appends display periods to _measurementPeriods and advances
 * the caller's running index and estimated start time, so successive calls lay instructions end to
 * end. The well and group handlers match wells by Channel and chart series by Key, where a series
 * key is either a well channel or a group ordinal. Exclusion changes go through SetWellExclusion,
 * which updates the rate and level calculation services before WellExclusion updates the UI state.
 * Group exclusion toggles each well through that same path. The axis helpers compute auto-scaled
 * bounds from the non-excluded series, padded by error values and snapped outward to a 0.5 grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;


using Xfe.View.Base.ViewModel;

using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure;

using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Views;

using MIRONO.Infrastructure.Model;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;

using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.GroupList;


using MIRONO.Presentation.Infrastructure.Model;

using System.Xml.Serialization;
using System.Windows;

namespace Xfe.View.AnalyzeBase
{
    public abstract partial class AnalyzeBaseViewModel : ViewModelBase, IViewControl, IXfePlateGrid, ISecondaryWellRateData
    {
        #region Public Members

        /// <summary>
        /// Appends display periods for one measurement instruction. currentIndex and
        /// estimatedStartTime belong to the caller and carry over between calls, so instructions
        /// must be added in protocol order. No more cycles are added once _numMeasurementsAdded
        /// reaches _numValidMeasurements, which keeps the timeline within the count of valid
        /// measurements.
        /// </summary>
        protected void AddNewMeasurementInstruction(MeasurementPeriod instruction, int position, bool fromInjection, ref int currentIndex, ref double estimatedStartTime)
        {
            // Zero-based cycle number within this instruction, stored in the CycleCommand of each
            // added cycle.
            int cycleCommandPosition=0;

            // initialize with measure command
            if(!fromInjection)
            {                        
                // Header period marking the start of the instruction. CycleCommand -1 tells it
                // apart from cycles. It keeps the current index instead of taking a new one, and
                // it neither advances the start time nor counts toward _numMeasurementsAdded, so
                // its Start equals that of the first cycle.
                MeasurementDisplayPeriod displayPeriod = new MeasurementDisplayPeriod
                {
                    ProtocolIndex = position,
                    CycleCommand = -1,
                    DisplayName = instruction.InstructionName,
                    DisplayIndex = _measurementPeriods.Count + 1,
                    IndexPosition = currentIndex,
                    Name = instruction.InstructionName,
                    Start = estimatedStartTime,
                    Duration = instruction.MeasureTime.TotalMinutes,
                    HasOccurred = true,
                    Tag = null
                };
                _measurementPeriods.Add(displayPeriod);
                AddBaseLinePoint(displayPeriod);
            }

            // add one to the measure commands
            for (int i = 0; i < instruction.LoopCount; i++)
            {
                // Once the valid-measurement cap is reached, the remaining loop passes do nothing,
                // so an instruction can contribute fewer cycles than its LoopCount.
                if (_numMeasurementsAdded < _numValidMeasurements)
                {
                    try
                    {
                        // The index is incremented before the period is built, so cycles are
                        // numbered from one past the last index used by earlier instructions; for
                        // example, starting at 0 with LoopCount 3 gives names 1, 2 and 3.
                        currentIndex++;
                        // DisplayIndex is the 1-based position in _measurementPeriods and counts
                        // header periods too. Name and DisplayName hold the running measurement
                        // index, with Name formatted in the invariant culture.
                        MeasurementDisplayPeriod displayPeriod = new MeasurementDisplayPeriod
                            {
                                ProtocolIndex = position,
                                CycleCommand = cycleCommandPosition,
                                DisplayName = string.Format("{0}", currentIndex),
                                DisplayIndex = _measurementPeriods.Count + 1,
                                IndexPosition = currentIndex,
                                Name = currentIndex.ToString(CultureInfo.InvariantCulture),
                                Start = estimatedStartTime,
                                Duration = instruction.MeasureTime.TotalMinutes,
                                HasOccurred = true,
                                Tag = null
                            };
                        _measurementPeriods.Add(displayPeriod);
                        AddBaseLinePoint(displayPeriod);
                        cycleCommandPosition++;
                        _numMeasurementsAdded++;

                        // The next cycle starts after measure, wait and mix time plus a fixed 5
                        // seconds, all in minutes. For example, measure 3, wait 0 and mix 3 give 6
                        // + 0.0833, about 6.083 minutes per cycle, so starts fall at 0, 6.083 and
                        // 12.167.
                        estimatedStartTime +=
                            instruction.MeasureTime.TotalMinutes +
                            instruction.WaitTime.TotalMinutes +
                            instruction.MixTime.TotalMinutes +
                            TimeSpan.FromSeconds(5).TotalMinutes;
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.HandleException(ex);
                    }

                    // Raised after each cycle attempt, so bindings on MeasurementCount refresh
                    // while periods are being added.
                    RaisePropertyChanged(() => MeasurementCount);
                }
            }
        }
        #endregion

        #region Group Exclusions

        /// <summary>
        /// Recalculates CV and mean values only when the detail display is switched on; switching
        /// it off, or any other property change, does nothing.
        /// </summary>
        private void OnGroupOptionsDialogPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if ((e.PropertyName == "ShowMeasurmentDetails") && GroupSettings.ShowMeasurmentDetails)
                {
                    CalculateCvMeanValues();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }



        #endregion

        #region ViewModelBase Overrides
        public override void UpdateCommands()
        {
            // Command state has to be updated on the UI thread. When called from another thread,
            // the call is queued there and this call returns; the queued call then runs the rest.
            if (NeedInvoke)
            {
                BeginInvoke(new Action(UpdateCommands));
                return;
            }

            try
            {
                // Base commands are updated first, then the three analysis commands re-query
                // CanExecute so bound buttons enable or disable.
                base.UpdateCommands();
                RefreshCalculationCommand.OnCanExecuteChanged();
                ToggleNormalizationCommand.OnCanExecuteChanged();
                SendToSummaryCommand.OnCanExecuteChanged();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }           
        }
        #endregion

        #region Selection Handling
        /// <summary>
        /// Sets the selected state of the well with this channel and of the well rate series whose
        /// Key is that channel; secondary and group series are left unchanged.
        /// </summary>
        public virtual void WellSelection(int channel, bool onOff)
        {
            try
            {
                if (Wells != null)
                {
                    foreach (IWellViewModel wellViewModel in Wells.Where(well => well.Channel.Equals(channel)))
                    {
                        wellViewModel.IsSelected = onOff;
                    }
                }

                // compare Wells against WellRateData 
                if (WellRateData != null)
                {
                    foreach (IChartGroup chartGroup in WellRateData.Where(chartGroup => chartGroup.Key.Equals(channel)))
                    {
                        chartGroup.IsSelected = onOff;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Uses the same channel matching as WellSelection but sets hover state instead of
        /// selection.
        /// </summary>
        public virtual void WellHighlight(int channel, bool onOff)
        {
            try
            {
                if (Wells != null)
                {
                    foreach (IWellViewModel wellViewModel in Wells.Where(well => well.Channel.Equals(channel)))
                    {
                        wellViewModel.IsHover = onOff;
                    }
                }

                if (WellRateData != null)
                {
                    foreach (IChartGroup chartGroup in WellRateData.Where(chartGroup => chartGroup.Key.Equals(channel)))
                    {
                        chartGroup.IsHover = onOff;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Applies an exclusion state for one channel to the well, to the primary and secondary
        /// well rate series and to the group series. Only UI state changes here; SetWellExclusion
        /// informs the calculation services before it calls this.
        /// </summary>
        public virtual void WellExclusion(int channel, bool onOff)
        {
            try
            {
                // While normalized, the normalization status is refreshed first. A well that
                // cannot be normalized and is not a background well is forced to stay excluded,
                // whatever onOff asks. _wells is indexed by channel here.
                if (IsNormalized)
                {
                    RefreshWellNormalizationStatus(channel);
                    if (!_wells[channel].CanBeNormalized && !_wells[channel].IsBackground) onOff = true;                 
                }

                if (Wells != null)
                {
                    foreach (IWellViewModel wellViewModel in Wells.Where(well => well.Channel == channel))
                    {
                        wellViewModel.IsExcluded = onOff;
                        if (onOff)
                        {
                            // An excluded well drops its hover highlight so it does not stay
                            // highlighted.
                            wellViewModel.IsHover = false;
                        }
                    }

                    // Excluding or including wells can change whether a background is available,
                    // so bindings re-read it.
                    RaisePropertyChanged(() => IsBackgroundAvailable);
                }

                // compare Wells against WellRateData 
                if (WellRateData != null)
                {
                    foreach (IChartGroup chartGroup in WellRateData.Where(chartGroup => chartGroup.Key.Equals(channel)))
                    {
                        chartGroup.IsExcluded = onOff;
                    }
                }

                // compare Wells against SecondaryWellRateData 
                if (SecondaryWellRateData != null)
                {
                    foreach (IChartGroup chartGroup in SecondaryWellRateData.Where(chartGroup => chartGroup.Key.Equals(channel)))
                    {
                        chartGroup.IsExcluded = onOff;
                    }
                }

                // update group Stddev calcs IsExclude based on all wells in  group

                if (Wells != null && GroupRateData != null)
                {
                    // The group series is excluded only when every well in the group is excluded.
                    // For example, with three wells, excluding two leaves the group included and
                    // excluding the third marks it excluded; including any one well clears it
                    // again.
                    IWellViewModel well = Wells.FirstOrDefault(i => i.Channel.Equals(channel));
                    if (well != null && well.Group != null)
                    {
                        bool allExcluded = Wells.Where(w => w.Group != null && w.Group.Ordinal.Equals(well.Group.Ordinal)).All(w => w.IsExcluded);
                        foreach (IChartGroup chartGroup in GroupRateData.Where(chartGroup => chartGroup.Key.Equals(well.Group.Ordinal)))
                        {
                            chartGroup.IsExcluded = allExcluded;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Flips a whole group. If all its wells are excluded, or it has none, they are all
        /// included; otherwise all are excluded. For example, a group with one of three wells
        /// excluded gets all three excluded, and a second call includes all three.
        /// </summary>
        public void GroupExclusion(int ordinal)
        {
            try
            {
                // find all wells associated with this group
                // True ==> ALL wells are excluded; False ==> ANY wells are included

                bool onOff = !Wells.Where(w => w.Group != null && w.Group.Ordinal.Equals(ordinal)).Any(w => !w.IsExcluded && w.Group != null);
                foreach (IWellViewModel wellViewModel in Wells.Where(w => w.Group != null && w.Group.Ordinal.Equals(ordinal)))
                {
                    if (wellViewModel.Group != null)
                    {
                        // Each well goes through SetWellExclusion so the calculation services and
                        // the UI stay in step; the normalization rule there can still keep some
                        // wells excluded.
                        SetWellExclusion(wellViewModel, !onOff);
                    }                    
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Sets selection on the group's calculated and rate series, keyed by group ordinal, and,
        /// when includeWells is true, on every well in the group.
        /// </summary>
        public virtual void GroupSelection(int ordinal, bool onOff, bool includeWells = true)
        {
            try
            {
                if (CalculatedGroupData != null)
                {
                    foreach (IChartGroup chartGroup in CalculatedGroupData.Where(chartGroup => chartGroup.Key.Equals(ordinal)))
                    {
                        chartGroup.IsSelected = onOff;
                    }
                }

                // compare WellGroup against GroupRateData
                if (GroupRateData != null)
                {
                    foreach (IChartGroup chartGroup in GroupRateData.Where(chartGroup => chartGroup.Key.Equals(ordinal)))
                    {
                        chartGroup.IsSelected = onOff;
                    }
                }


                 // cascade down to wells if visible
                    if (includeWells)
                    {
                        foreach (IWellViewModel wellViewModel in Wells.Where(w => w.Group != null && w.Group.Ordinal.Equals(ordinal)))
                        {
                            wellViewModel.IsSelected = onOff;
                        }
                    }                
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Uses the same ordinal matching as GroupSelection but sets hover state.
        /// </summary>
        public virtual void GroupHighlight(int ordinal, bool onOff, bool includeWells=true)
        {
            try
            {
                if (CalculatedGroupData != null)
                {
                    foreach (IChartGroup chartGroup in CalculatedGroupData.Where(chartGroup => chartGroup.Key.Equals(ordinal)))
                    {
                        chartGroup.IsHover = onOff;
                    }
                }

                // compare WellGroup against GroupRateData
                if (GroupRateData != null)
                {
                    foreach (IChartGroup chartGroup in GroupRateData.Where(chartGroup => chartGroup.Key.Equals(ordinal)))
                    {
                        chartGroup.IsHover = onOff;
                    }
                }


                 // cascade down to wells if visible
                    if (includeWells)
                    {
                        foreach (IWellViewModel wellViewModel in Wells.Where(w => w.Group != null && w.Group.Ordinal.Equals(ordinal)))
                        {
                            wellViewModel.IsHover = onOff;
                        }
                    }                
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Flips the exclusion state of the given well, not its selection, then refreshes the view.
        /// </summary>
        public virtual void ToggleWellSelection(WellViewModel wellViewModel)
        {
            SetWellExclusion(wellViewModel, !wellViewModel.IsExcluded);
            Refresh();
        }

        /// <summary>
        /// Toggles exclusion for the whole group behind a chart series; a series without a well
        /// group is ignored.
        /// </summary>
        public virtual void ToggleGroupVisibility(IChartGroup wellGroupViewModel)
        {
            try
            {
                if (wellGroupViewModel != null && wellGroupViewModel.WellGroup != null) 
                GroupExclusion(wellGroupViewModel.WellGroup.Ordinal);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Wells without a group are ignored entirely, since the services are addressed by group
        /// ordinal.
        /// </summary>
        public virtual void SetWellExclusion(IWellViewModel wellViewModel, bool onOff)
        {
            if (wellViewModel != null && wellViewModel.Group != null)
            {
                // While normalized, a well that cannot be normalized and is not a background well
                // stays excluded, so the services receive the same state as the UI.
                if (IsNormalized)
                {
                    RefreshWellNormalizationStatus(wellViewModel.Channel);
                    if (!_wells[wellViewModel.Channel].CanBeNormalized && !_wells[wellViewModel.Channel].IsBackground) onOff = true;
                }

                // ensure exclusion in all associated services
                if (wellViewModel.Group != null)
                {
                    // The services take an included flag, hence the negation. They are updated
                    // before the UI so both show the same final state, including any forced
                    // exclusion above.
                    _groupRateCalculationService.ToggleWell(wellViewModel.Group.Ordinal, wellViewModel.RowIndex, wellViewModel.ColumnIndex, !onOff);
                    _levelCalculationService.ToggleWell(wellViewModel.Group.Ordinal, wellViewModel.RowIndex, wellViewModel.ColumnIndex, !onOff);
                }

                // handle UI side effects
                WellExclusion(wellViewModel.Channel, onOff);
            }
        }
        #endregion

        #region Axis Scaling Utilities

        /// <summary>
        /// Lower Y bound across the non-excluded series that hold data, taken as the smallest Data2
        /// minus its DataError2. Unlike the X and Y variants below, it always subtracts the error
        /// and reads no instance state, so it is static.
        /// </summary>
        protected static double GetAutoMin(IList<IChartGroup> series)
        {
            double autoMin = 0;
            try
            {
                if (series != null && series.Any())
                {
                    IList<IChartGroup> includedSeries = series.Where(s => s.IsExcluded == false && s.Data != null &&
                                                               s.Data.Count > 0).ToList();
                    if (includedSeries == null) return autoMin;

                    // If no series passes the filter, Min throws on the empty list, the catch
                    // reports it and 0 is returned. Bounds of magnitude 1 or more are floored to a
                    // multiple of 0.5: 3.7 gives 3.5 and -2.3 gives -2.5. Bounds strictly between
                    // -1 and 1 are left as they are, so 0.37 stays 0.37.
                    autoMin = includedSeries.Min(p => p.Data.Min(
                                                d => d.Data2 - d.DataError2));
                }

                // it is much prettier to round to the closest 0.5 or multiple therof
                if (!(autoMin < 1.0 && autoMin > -1.0)) autoMin = Math.Floor(autoMin / 0.5) * 0.5;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return autoMin;
        }

        /// <summary>
        /// Upper Y bound mirroring GetAutoMin: the largest Data2 plus DataError2 over the
        /// non-excluded series with data, rounded up so the error bar fits.
        /// </summary>
        protected static double GetAutoMax(IList<IChartGroup> series)
        {
            double autoMax = 0;
            try
            {
                if (series != null && series.Any())
                {
                    IList<IChartGroup> includedSeries = series.Where(s => s.IsExcluded == false && s.Data != null &&
                                                               s.Data.Count > 0).ToList();
                    if (includedSeries == null) return autoMax;
                    // Ceiling snaps outward for magnitudes of 1 or more: 3.2 gives 3.5 and -2.3
                    // gives -2.0. An empty filtered list makes Max throw, and 0 is returned.
                    autoMax = includedSeries.Max(p => p.Data.Max(
                                                d => d.Data2 + d.DataError2));
                }

                // it is much prettier to round to the closest 0.5 or multiple thereof
                if (!(autoMax < 1.0 && autoMax > -1.0)) autoMax = Math.Ceiling(autoMax / 0.5) * 0.5;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return autoMax;
        }


        /// <summary>
        /// X-axis lower bound from Data1. The DataError1 padding is dropped when the selected
        /// display mode's source type is Fi, so the bound then sits on the smallest value itself.
        /// It is an instance method because it reads SelectectedDisplayMode.
        /// </summary>
        protected double GetAutoMinX(IList<IChartGroup> series)
        {
            double autoMin = 0;
            try
            {
                if (series != null && series.Any())
                {
                    IList<IChartGroup> includedSeries = series.Where(s => s.IsExcluded == false && s.Data != null &&
                                                               s.Data.Count > 0).ToList();
                    if (includedSeries == null) return autoMin;
                    // Uses the same outward flooring to 0.5 for magnitudes of 1 or more as
                    // GetAutoMin; for example, 12.3 gives 12.0.
                    autoMin = includedSeries.Min(p => p.Data.Min(
                        d => d.Data1 - (SelectectedDisplayMode.SourceType == SourceType.Fi ? 0 : d.DataError1)));
                }

                // it is much prettier to round to the closest 0.5 or multiple thereof
                if (!(autoMin < 1.0 && autoMin > -1.0)) autoMin = Math.Floor(autoMin/0.5)*0.5;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return autoMin;
        }

        /// <summary>
        /// X-axis upper bound from Data1 plus DataError1, except with source type Fi, where no
        /// error is added.
        /// </summary>
        protected double GetAutoMaxX(IList<IChartGroup> series)
        {
            double autoMax = 0;
            try
            {
                if (series != null && series.Any())
                {
                    IList<IChartGroup> includedSeries = series.Where(s => s.IsExcluded == false && s.Data != null &&
                                                               s.Data.Count > 0).ToList();
                    if (includedSeries == null) return autoMax;
                    // Rounded up to 0.5 when the magnitude is at least 1; for example, Data1 10.2
                    // with error 0.4 gives 10.6, which becomes 11.0.
                    autoMax = includedSeries.Max(p => p.Data.Max(
                        d => d.Data1 + (SelectectedDisplayMode.SourceType == SourceType.Fi ? 0 : d.DataError1)));
                }

                // it is much prettier to round to the closest 0.5 or multiple thereof
                if (!(autoMax < 1.0 && autoMax > -1.0)) autoMax = Math.Ceiling(autoMax/0.5)*0.5;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return autoMax;
        }

        /// <summary>
        /// Y-axis lower bound from Data2. Unlike GetAutoMin, it skips the DataError2 padding when
        /// the source type is Fi.
        /// </summary>
        protected double GetAutoMinY(IList<IChartGroup> series)
        {
            double autoMin = 0;
            try
            {
                if (series != null && series.Any())
                {
                    IList<IChartGroup> includedSeries = series.Where(s => s.IsExcluded == false && s.Data != null &&
                                                               s.Data.Count > 0).ToList();
                    if (includedSeries == null) return autoMin;
                    // For example, Data2 5.0 with error 0.8 gives 4.2, which is floored to 4.0;
                    // with source type Fi the raw 5.0 is used and stays 5.0.
                    autoMin = includedSeries.Min(p => p.Data.Min(
                        d => d.Data2 - (SelectectedDisplayMode.SourceType == SourceType.Fi ? 0 : d.DataError2)));
                }

                // it is much prettier to round to the closest 0.5 or multiple thereof
                if (!(autoMin < 1.0 && autoMin > -1.0)) autoMin = Math.Floor(autoMin / 0.5) * 0.5;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return autoMin;
        }

        #endregion
    }
}
