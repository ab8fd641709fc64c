/*
 * Builds calculation parameters from the view model's wells, then takes calculated results back
 * into chart collections and well view models. The LoadCalculator methods run first; each writes
 * the source, data type, error correction, background wells, well exclusions, baseline rates,
 * normalization and measurement period into an ICalculationParameter. While doing so they rebuild
 * the shared _wellsToExclude and _baselineRates lists. The result callbacks pass any exception
 * through HandleException and stop on a fatal one; otherwise they convert the data and refresh
 * group or well collections. UpdateWellData and UpdateSecondaryWellData then copy the selected
 * measurement period's point onto each matching well, re-queuing through BeginInvoke when
 * NeedInvoke is set.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Exceptions;
using System.Windows.Input;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Views;
using Xfe.View.Base;
using MIRONO.Presentation.Controls;
using Xfe.View.AnalyzeBase.ViewModel;
using MIRONO.Presentation.Controls.GroupList;
using WellGroupViewModel = Xfe.View.AnalyzeBase.ViewModel.WellGroupViewModel;

namespace Xfe.View.AnalyzeBase
{
    public abstract partial class AnalyzeBaseViewModel : ViewModelBase, IViewControl, IXfePlateGrid, ISecondaryWellRateData
    {
        #region Load Calculator
        /// <summary>
        /// Secondary-well counterpart of LoadCalculator; it reads _secondaryWells, the wells' own
        /// IsExcluded flag and SecondaryCalculationType. Nothing is written to the calculator until
        /// the view model reports IsInitialized.
        /// </summary>
        protected void LoadCalculatorForSecondaryWells(ICalculationParameter calculator, SourceType source, CalculationType dataType)
        {
            if (!IsInitialized)
            {
                return;
            }

            calculator.PointToPoint = false;
            calculator.Source = source;
            calculator.DataType = dataType;
            calculator.ErrorType = SelectedErrorCorrection;
            
            // Each secondary well gets the secondary analyte before any rates are gathered, so
            // every well carries the analyte of the current calculation.
            foreach (var well in _secondaryWells)
            {
                well.Analyte = SecondaryCalculationType.Analyte;
            }

            // Only wells in a background group that are not excluded count as background channels.
            // The list is built and passed even when background correction is off; the flag
            // travels with it.
            var bgRates = new List<int>();
            if (SecondaryWells != null)
            {
                bgRates.AddRange(
                    _secondaryWells.Where(well => well.Group != null && well.Group.IsBackground && !well.IsExcluded)
                        .Select(well => well.Channel));
            }
            calculator.SetBackgroundWells(IsBackgroundCorrectionOn, bgRates);

            // The exclusion list is rebuilt from scratch on every load, so it only reflects the
            // wells' current state.
            _wellsToExclude.Clear();

            // Excluded background wells are switched off under group ordinal 1, whatever their
            // group is.
            foreach (var well in _secondaryWells.Where(w => w.IsBackground && w.IsExcluded))
            {
                calculator.ToggleWell(1, well.RowIndex, well.ColumnIndex, false);
                // Row-major plate index: a well at row 2, column 3 on a 12-column plate gives 2 *
                // 12 + 3 = 27.
                var wellToggle = (well.RowIndex * Assay.Plate.ColumnCount) + well.ColumnIndex;

                _wellsToExclude.Add(wellToggle);
            }

            // Wells with no group are skipped here. Grouped non-background wells are switched on
            // or off under their own group ordinal, and the excluded ones are also recorded by
            // plate index.
            foreach (var well in _secondaryWells.Where(w => w.Group != null && w.IsBackground == false))
            {
                calculator.ToggleWell(well.Group.Ordinal, well.RowIndex, well.ColumnIndex, !well.IsExcluded);

                if (well.IsExcluded)
                {
                    var wellToggle = (well.RowIndex * Assay.Plate.ColumnCount) + well.ColumnIndex;
                    _wellsToExclude.Add(wellToggle);
                }
            }


            _baselineRates.Clear();

            // In Rate mode the baseline is a set of zero-based measurement indices. In
            // group mode it is a set of well channels, so the list means different things
            // depending on BaselineMode.
            if (BaselineMode == BaselineMode.Rate)
            {
                if (AvailableBaseLinePoints != null && AvailableBaseLinePoints.Count > 0)
                {
                    // IndexPosition is one-based, so a baseline point at position 3 is stored as
                    // index 2.
                    _baselineRates.AddRange(AvailableBaseLinePoints
                        .Where(p => p.IsBaseline)
                        .Select(baseline => baseline.IndexPosition - 1)
                        .ToList());
                }
            }
            else
            {
                // Each selected baseline group contributes the channels of its non-excluded wells,
                // so a group with no wells adds nothing.
                var baselineGroups = _availableBaseLineGroups
                    .Where(p => p.IsBaseline)
                    .Select(baseline => baseline.Ordinal).ToList();
                
                foreach (int group in baselineGroups)
                {
                    _baselineRates.AddRange(Wells.Where(a => a.Group != null && a.Group.Ordinal == group && !a.IsExcluded)
                            .Select(a => a.Channel));
                }
            }

            // With any baseline entries present, point-to-point stays off.
            if (_baselineRates.Count > 0)
            {
                calculator.PointToPoint = false;
            }

            calculator.BaselineMode = BaselineMode;
            calculator.SetBaseLineRates(_baselineRates);

            // The normalization factor is always passed. The values go along only when
            // normalization is on and at least one value exists; otherwise null is passed.
            if (IsNormalized && NormalizationValues.Count > 0)
            {
                calculator.SetNormalizationRates(_normalizationFactor, NormalizationValues);
            }
            else
            {
                calculator.SetNormalizationRates(_normalizationFactor, null);
            }
            

            // With no period selected the calculator gets 0; a selection at IndexPosition 4
            // becomes 3.
            calculator.MeasurementPeriod = SelectedMeasurement == null ? 0 : SelectedMeasurement.IndexPosition - 1;
        }

        /// <summary>
        /// Primary-well version of the loader; exclusion comes from IsPrimaryWellExcluded rather
        /// than the well's own flag, and the analyte comes from SelectedDataType.
        /// </summary>
        protected void LoadCalculator(ICalculationParameter calculator, SourceType source, CalculationType dataType)
        {
            if (!IsInitialized)
            {
                return;
            }

            calculator.PointToPoint = false;
            calculator.Source = source;
            calculator.DataType = dataType;
            calculator.ErrorType = SelectedErrorCorrection;

            // Each primary well takes the analyte of the selected data type before the parameters
            // are built.
            foreach (IWellViewModel well in _wells)
            {
                well.Analyte = this.SelectedDataType.Analyte;
            }

            // Background channels are non-excluded wells in a background group, as judged by
            // IsPrimaryWellExcluded.
            var bgRates = new List<int>();
            if (Wells != null)
            {
                bgRates.AddRange(
                    _wells.Where(well => well.Group != null && well.Group.IsBackground && !IsPrimaryWellExcluded(well))
                        .Select(well => well.Channel));
            }
            calculator.SetBackgroundWells(IsBackgroundCorrectionOn, bgRates);

            _wellsToExclude.Clear();

            // Excluded background wells are switched off under group ordinal 1 and their row-major
            // plate index is recorded.
            foreach (IWellViewModel well in _wells.Where(w => w.IsBackground && IsPrimaryWellExcluded(w)))
            {
                calculator.ToggleWell(1, well.RowIndex, well.ColumnIndex, false);
                int wellToggle = (well.RowIndex * Assay.Plate.ColumnCount) + well.ColumnIndex;

                _wellsToExclude.Add(wellToggle);
            }

            foreach (IWellViewModel well in _wells.Where(w => w.Group != null && w.IsBackground == false))
            {
                // The inclusion flag passed here is the negation of the same test that decides
                // whether the well is also added to _wellsToExclude.
                calculator.ToggleWell(well.Group.Ordinal, well.RowIndex, well.ColumnIndex, !IsPrimaryWellExcluded(well));

                if (IsPrimaryWellExcluded(well))
                {
                    var wellToggle = (well.RowIndex * Assay.Plate.ColumnCount) + well.ColumnIndex;
                    _wellsToExclude.Add(wellToggle);
                }
            }


            _baselineRates.Clear();

            // Rate stores zero-based period indices. Other modes store well channels.
            if (BaselineMode == BaselineMode.Rate)
            {
                if (AvailableBaseLinePoints != null && AvailableBaseLinePoints.Count > 0)
                {
                    // One-based period positions become zero-based indices, for example position 1
                    // becomes 0.
                    _baselineRates.AddRange(AvailableBaseLinePoints
                        .Where(p => p.IsBaseline)
                        .Select(baseline => baseline.IndexPosition - 1)
                        .ToList());
                }
            }
            else
            {
                // Channels of non-excluded wells in every group marked as baseline are gathered
                // into the baseline list.
                var baselineGroups = _availableBaseLineGroups
                    .Where(p => p.IsBaseline)
                    .Select(baseline => baseline.Ordinal).ToList();
                foreach (int group in baselineGroups)
                {
                    _baselineRates.AddRange(Wells.Where(a => a.Group != null && a.Group.Ordinal == group && !a.IsExcluded)
                            .Select(a => a.Channel));
                }
            }

            if (_baselineRates.Count > 0)
            {
                calculator.PointToPoint = false;
            }

            calculator.BaselineMode = BaselineMode;
            calculator.SetBaseLineRates(_baselineRates);

            // Normalization values are only sent when normalization is on and the list is
            // non-empty; otherwise null is passed alongside the factor.
            if (IsNormalized && NormalizationValues.Count > 0)
            {
                calculator.SetNormalizationRates(_normalizationFactor, NormalizationValues);
            }
            else
            {
                calculator.SetNormalizationRates(_normalizationFactor, null);
            }

            // Zero-based period index, or 0 when nothing is selected.
            calculator.MeasurementPeriod = SelectedMeasurement == null ? 0 : SelectedMeasurement.IndexPosition - 1;
        }
        #endregion

        #region Handle data event
        /// <summary>
        /// Handles the general result callback. On a fatal exception the method returns before
        /// UpdateCommands. Errors thrown while processing are handled in the catch block, after
        /// which UpdateCommands still runs.
        /// </summary>
        protected virtual void OnData(ICalculatedData calculatedData, Exception exception)
        {
            try
            {
                if (HandleException(exception)) return;

                var data = calculatedData as CalculatedData;

                // Raw-data replacement, group refresh and CV/mean recalculation run under
                // LockObject so they are not interleaved with other holders of that lock.
                lock (LockObject)
                {
                    // WellDataRaw is replaced only by well-sourced results. UpdateGroupList is
                    // still called for any other source and when the cast yields null.
                    if (data != null && data.SourceType == SourceType.Well)
                    {
                        this.WellDataRaw.Clear();
                        foreach (var kv in data)
                        {
                            this.WellDataRaw.Add(kv.Key, kv.Value);
                        }
                    }
                    UpdateGroupList(data);
                    if (GroupSettings.ShowMeasurmentDetails)
                    {
                        CalculateCvMeanValues();
                    }
                }

                // Raised outside the lock so change handlers do not run while the lock is held.
                RaisePropertyChanged(() => SelectedDataType);


            }
            catch (Exception ex)
            {
                ex.HandleException();
            }

            UpdateCommands();
        }

        /// <summary>
        /// Group-rate callback. Results from any source other than Group are ignored, but a null
        /// cast result still reaches UpdateGroupData. A fatal exception returns before
        /// UpdateCommands.
        /// </summary>
        protected virtual void OnGroupRateData(ICalculatedData calculatedData, Exception exception)
        {
            try
            {
                if (HandleException(exception)) return;

                var data = calculatedData as CalculatedData;

                // The source check only applies when the cast succeeded.
                if (data != null && data.SourceType != SourceType.Group)
                {
                    return;
                }
                UpdateGroupData(GroupRateData, data, false);
                if (GroupSettings.ShowMeasurmentDetails)
                {
                    CalculateCvMeanValues();
                }
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }

            UpdateCommands();
        }

        /// <summary>
        /// Sets ErrorMessage and tells the caller whether to stop. A calculation failure gets a
        /// fixed message and returns true. A calculation warning shows its own message and returns
        /// false, so processing continues. Any other exception returns true. A null exception
        /// returns false and leaves ErrorMessage unchanged.
        /// </summary>
        protected bool HandleException(Exception exception)
        {
            bool fatalError = false;
            if (exception != null)
            {
                if (exception is CalculationFailedException)
                {
                    ErrorMessage = "Unable to perform requested calculation for this assay";
                    fatalError = true;
                }
                else if (exception is CalculationWarningException)
                {
                    ErrorMessage = exception.Message;
                }
                else
                {
                    ErrorMessage = exception.Message;
                    fatalError = true;
                }
            }

            return fatalError;
        }

        /// <summary>
        /// Well-rate callback. Points are regrouped by channel and pushed into WellRateData. If no
        /// measurement period is selected yet, the first enabled one is chosen; if none is enabled
        /// the selection stays null.
        /// </summary>
        protected virtual void OnWellRateData(ICalculatedData calculatedData, Exception exception)
        {
            try
            {
                if (HandleException(exception)) return;

                var data = calculatedData as CalculatedData;

                var dataPoints = GetDataPointsFromWellData(data);

                UpdateWellData(WellRateData, dataPoints);

                if (SelectedMeasurement == null && MeasurementPeriods != null
                    && MeasurementPeriods.Count > 0)
                {
                    SelectedMeasurement = MeasurementPeriods.FirstOrDefault(m => m.IsEnabled);
                }
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }

            UpdateCommands();
        }

        /// <summary>
        /// Same flow as OnWellRateData, but the points go into SecondaryWellRateData through the
        /// secondary update path.
        /// </summary>
        protected virtual void OnSecondaryWellRateData(ICalculatedData calculatedData, Exception exception)
        {
            try
            {
                if (HandleException(exception)) return;

                var data = calculatedData as CalculatedData;

                var dataPoints = GetDataPointsFromWellData(data);


                UpdateSecondaryWellData(SecondaryWellRateData, dataPoints);

                if (SelectedMeasurement == null && MeasurementPeriods != null
                    && MeasurementPeriods.Count > 0)
                {
                    SelectedMeasurement = MeasurementPeriods.FirstOrDefault(m => m.IsEnabled);
                }
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }

            UpdateCommands();
        }

        /// <summary>
        /// Adds one chart group per secondary well channel not yet present, keyed by the channel,
        /// so repeated calls do not duplicate groups. Refreshing and copying values onto the wells
        /// happen afterwards, outside SecondaryWellsLockObject.
        /// </summary>
        protected virtual void UpdateSecondaryWellData(
            ObservableCollection<IChartGroup> groupData, Dictionary<int, List<DataPoint>> dataPoints)
        {
            lock (SecondaryWellsLockObject)
            {
                foreach (IWellViewModel well in _secondaryWells)
                {
                    // Each well has its own try block, so one failing well does not stop groups
                    // being created for the rest.
                    try
                    {
                        if (groupData.All(g => g.Key != well.Channel))
                        {
                            //create a new group
                            var group = new WellGroupViewModel(Assay, well.Group, false)
                            {
                                Key = well.Channel,
                                Tag = well.WellText,
                                GroupName = (well.Group == null) ? "" : well.Group.GroupName,
                                GroupColor = (well.Group == null) ? new byte[3] : well.Group.GroupColor,
                                IsExcluded = well.IsExcluded,
                                IsSelected = well.IsSelected
                            };
                            // A well without a group gets an empty group name and a new three-byte
                            // color array.
                            group.Wells.Add(well);

                            groupData.Add(group);
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.HandleException();
                    }
                }
            }

            // Refreshes the chart series with the new points, then copies the selected period's
            // values onto the secondary wells.
            RefreshWellData(groupData, dataPoints);

            UpdateSecondaryWellData();
        }

        /// <summary>
        /// Regroups calculated points per well channel under DataLock. Every key's point list is
        /// scanned for points whose SeriesID matches the channel, so a well collects points from
        /// all keys. The extra constructor arguments are the fixed values -1, "" and false.
        /// </summary>
        protected Dictionary<int, List<DataPoint>> GetDataPointsFromWellData(CalculatedData data)
        {
            lock (DataLock)
            {
                var dataPoints = new Dictionary<int, List<DataPoint>>();

                foreach (IWellViewModel well in _wells)
                {
                    var wellPoints = new List<DataPoint>();

                    foreach (var key in data.Keys)
                    {
                        List<IDataPoint> internalPoints = data[key].Where(p => p.SeriesID == well.Channel).ToList();

                        wellPoints.AddRange(internalPoints.Select(dataPoint =>
                                                                  new DataPoint(
                                                                      dataPoint.SeriesID,
                                                                      dataPoint.MeasurementPeriod,
                                                                      dataPoint.Data1, dataPoint.Data2,
                                                                      dataPoint.DataError1, dataPoint.DataError2,
                                                                      -1, "", dataPoint.Valid, false)));
                    }

                    // Every well gets an entry, an empty list when nothing matched. Dictionary.Add
                    // throws on a duplicate channel.
                    dataPoints.Add(well.Channel, wellPoints);
                }

                return dataPoints;
            }
        }

        /// <summary>
        /// Does nothing until a period with a positive IndexPosition is selected.
        /// </summary>
        protected virtual void UpdateWellData()
        {
            if (SelectedMeasurement == null || SelectedMeasurement.IndexPosition <= 0)
            {
                return;
            }

            // When called off the dispatching thread, it re-queues itself through BeginInvoke and
            // returns. The well properties are therefore set only by the call that runs with
            // NeedInvoke false.
            if (NeedInvoke)
            {
                BeginInvoke(new Action(UpdateWellData));
                return;
            }
            try
            {
                foreach (IChartGroup group in WellRateData)
                {
                    // A group is skipped unless it holds enough points; IndexPosition 5 needs at
                    // least 5 points so that index 4 exists.
                    if (group.Data.Count > SelectedMeasurement.IndexPosition - 1)
                    {
                        var currentMeasurement = group.Data[SelectedMeasurement.IndexPosition - 1];

                        if (currentMeasurement != null)
                        {
                            // The point's SeriesID identifies its well by channel; points with no
                            // matching well are ignored.
                            IWellViewModel well = _wells.FirstOrDefault(g => g.Channel == currentMeasurement.SeriesID);

                            if (well != null)
                            {
                                well.MeasurementPeriod = currentMeasurement.MeasurementPeriod;
                                well.X = currentMeasurement.Data1;
                                well.Y = currentMeasurement.Data2;
                                well.YError = currentMeasurement.DataError2;
                                well.Analyte = this.SelectedDataType.Analyte;
                                well.ValidData = currentMeasurement.Valid;
                            }
                        }
                    }
                }
                // Background availability depends on the well values just written, so it is
                // re-announced after the loop.
                RaisePropertyChanged(() => IsBackgroundAvailable);
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }
        }

        /// <summary>
        /// Secondary version of UpdateWellData; it looks up wells in _secondaryWells and stamps
        /// SecondaryCalculationType's analyte.
        /// </summary>
        protected void UpdateSecondaryWellData()
        {
            if (SelectedMeasurement == null || SelectedMeasurement.IndexPosition <= 0)
            {
                return;
            }

            // Re-queues itself on the dispatching thread when needed, like UpdateWellData.
            if (NeedInvoke)
            {
                BeginInvoke(new Action(UpdateSecondaryWellData));
                return;
            }
            try
            {
                foreach (IChartGroup group in SecondaryWellRateData)
                {
                    // Groups with fewer points than the selected one-based position are skipped.
                    if (group.Data.Count > SelectedMeasurement.IndexPosition - 1)
                    {
                        var currentMeasurement = group.Data[SelectedMeasurement.IndexPosition - 1];

                        if (currentMeasurement != null)
                        {
                            IWellViewModel well = _secondaryWells.FirstOrDefault(g => g.Channel == currentMeasurement.SeriesID);

                            if (well != null)
                            {
                                well.MeasurementPeriod = currentMeasurement.MeasurementPeriod;
                                well.X = currentMeasurement.Data1;
                                well.Y = currentMeasurement.Data2;
                                well.YError = currentMeasurement.DataError2;
                                well.Analyte = this.SecondaryCalculationType.Analyte;
                                well.ValidData = currentMeasurement.Valid;
                            }
                        }
                    }
                }
                // Both properties depend on the secondary well values just copied, so they are
                // raised after every group has been processed.
                RaisePropertyChanged(() => UseSecondaryValues);
                RaisePropertyChanged(() => IsBackgroundAvailable);
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }
        }
        #endregion
    }
}
