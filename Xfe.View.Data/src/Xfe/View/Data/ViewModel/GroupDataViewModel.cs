/*
 * Builds a flat table of group-level results, one row per group and measurement, and combines
 * three calculations into the same rows. Refresh clears the table and asks the base for Ocr, Ecar
 * and Per calculations. Each result comes back through OnData into GetData, which walks the points
 * in order and creates or updates the row at the same running position. Filling and clearing share
 * the base GroupDataLock, and Clear raises a cancel flag so that a loop still filling rows stops
 * and releases the lock. A well-assignment change for the same assay passes the moves to the
 * calculation service and then refreshes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.View.Data.ViewModel
{
   
    /// <summary>
    /// Exported under both the visualization interface and its own type; the non-shared policy
    /// gives each import its own instance.
    /// </summary>
    [Export(typeof(IVisualizationData))]
    [Export(typeof(GroupDataViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("0")]
    public class GroupDataViewModel : DataViewBase, IVisualizationData
    {
        // Keep the collection in private variables
        List<GroupData> _groupData;
        /// <summary>
        /// Clear sets this before waiting for the lock, so a GetData loop that holds the lock stops
        /// at its next point. The loop and Clear each reset the flag, so it does not cancel a later
        /// load.
        /// </summary>
        private bool _cancelEvent;

        public GroupDataViewModel()
        {
            Name = "Group Data";
            CanDoBackgroundCorrection = true;
            _groupData = new List<GroupData>();
            // Three, matching the three calculations each Refresh requests; GetData multiplies the
            // point count by this value to set MaxRows.
            LoadMultiplier = 3;
        }

      
        // Handle disposal of the view model
        public override void Dispose()
        {
            _groupData?.Clear();
            _groupData = null;
            base.Dispose();
        }

        #region Properties

        public List<GroupData> GroupDataValues
        {
            // Each read copies the list, so bound consumers get a snapshot of the rows present at
            // that moment, while the GroupData objects themselves are shared.
            get { return new List<GroupData>(_groupData); }
        }

        #endregion

        protected override void Clear()
        {
            _cancelEvent = true; // Lock critical section from spinning thread so we can clear
            lock (GroupDataLock)
            {
                _groupData.Clear();
                _cancelEvent = false;
            }

            CurrentRow = 0;
        }

        protected override void OnData(ICalculatedData calculatedData, Exception exception)
        {
            base.OnData(calculatedData, exception);

            // The calculation type is taken from the returned data rather than from the request,
            // since all three requests share this callback.
            var data = calculatedData as CalculatedData;
            var calculationType = data.CalculationType;

            GetData(data, calculationType);
        }

        private void GetData(CalculatedData data, CalculationType calculationType)
        {
            try
            {
                // For example, 10 groups with 4 points each give a count of 40 and MaxRows of 120.
                var count = data.Keys.Sum(key => data[key].Count);
                MaxRows = LoadMultiplier * count;

                lock (GroupDataLock)
                {
                    int i = 0;

                    foreach (var key in data.Keys)
                    {
                        foreach (var point in data[key])
                        {
                            if (_cancelEvent)
                            {
                                _cancelEvent = false; // clear request
                                UpdateRowCount();
                                return; // shut down worker thread
                            }

                            // Rows are matched by the running position i across all series, not by
                            // group name. The first calculation to arrive for a position creates
                            // the row with its name, period and X, and later calculations fill
                            // only their own value and error, relying on the same point order.
                            var groupData = _groupData.FirstOrDefault(w => w.Key == i) ?? AddGroup(point as DataPoint, i);

                            switch (calculationType)
                            {
                                case CalculationType.Ocr:
                                    groupData.Ocr = point.Data2;
                                    groupData.OcrError = point.DataError2;
                                    break;

                                case CalculationType.Ecar:
                                    groupData.Ecar = point.Data2;
                                    groupData.EcarError = point.DataError2;
                                    break;
                                case CalculationType.Per:
                                    groupData.Per = point.Data2;
                                    groupData.PerError = point.DataError2;
                                    break;

                                default:
                                    // Any other calculation type throws, which the catch below
                                    // reports; rows filled before that point remain.
                                    throw new ArgumentOutOfRangeException("calculationType");
                            }

                            i++;
                            UpdateRowCount();
                        }
                    }
                }

                // Raised once after the loop; a cancelled run returns early without this
                // notification.
                RaisePropertyChanged(() => GroupDataValues);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private GroupData AddGroup(DataPoint point, int key)
        {
            // SeriesID is looked up as a group ordinal, and the measurement period is stored
            // one-based.
            var newGroup = new GroupData
                {
                    Key = key,
                    MeasurementPeriod = GetMeasurementNumber(point.MeasurementPeriod),
                    GroupName = GetGroupName(point.SeriesID),
                    X = point.Data1
                };
            _groupData.Add(newGroup);
            return newGroup;
        }

        public override void Refresh()
        {
            Clear();
            LoadMultiplier = 3;

            // All three requests use the group source and standard deviation errors, whatever
            // SelectedErrorCorrection holds.
            LoadData(CalculationType.Ocr, SourceType.Group, ErrorType.StandardDeviation);
            LoadData(CalculationType.Ecar, SourceType.Group, ErrorType.StandardDeviation);
            LoadData(CalculationType.Per, SourceType.Group, ErrorType.StandardDeviation);
        }


        protected override int GetExportHeader(Infragistics.Documents.Excel.Worksheet sheet)
        {
            try
            {
                // Renames the main export sheet; if that fails, 1 is returned as the grid's start
                // row.
                sheet.Name = "Group";
                return base.GetExportHeader(sheet);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return 1;
        }

        #region Event handlers

        public override void OnAssayWellAssignmentChanged(AssayWellAssignmentChangedEventArgs args)
        {
            // If this event does not apply to the view's assay, exit out
            if (Assay == null)
                return;

            if (args.AssayFileName != Assay.FileName)
                return;
            try
            {
                // The base passes each well move to the calculation service before Refresh
                // recalculates the whole table.
                base.OnAssayWellAssignmentChanged(args);
                Refresh();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        string IVisualizationData.Icon
        {
            get { return base.Icon; }
        }
    }

    /// <summary>
    /// One row of the group table: identity fields set when the row is created, plus a value and an
    /// error for each of the three calculations.
    /// </summary>
    public class GroupData
    {
        #region Properties

        public int Key { get; set; }
        public string GroupName { get; set; }
        public int MeasurementPeriod { get; set; }
        public double X { get; set; }
        public double Ocr { get; set; }
        public double OcrError { get; set; }
        public double Ecar { get; set; }
        public double EcarError { get; set; }
        public double Per { get; set; }
        public double PerError { get; set; }

        #endregion
    }
}
