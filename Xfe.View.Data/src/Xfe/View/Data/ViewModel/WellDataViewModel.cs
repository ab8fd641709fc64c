/*
 * Turns calculated results into per-point rows that hold O2, pH and PER values with their errors.
 * OnData receives a result, sets the progress range from the total number of points, and passes a
 * copy of the series dictionary to GetData. GetData walks every point under GroupDataLock and
 * hands each one to ProcessDataPoint, which finds or creates the row at that point's running
 * position and fills the columns for the calculation type. Clear can stop a load in progress
 * through the _cancelEvent flag before it empties the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.View.Data.ViewModel
{
    public abstract class WellDataViewModelBase : DataViewBase
    {
        /// <summary>
        /// Rows keyed by running point position. Guarded by GroupDataLock, with WellLock taken
        /// inside it per point.
        /// </summary>
        private List<WellData> _wellData;
        /// <summary>
        /// Set by Clear before it waits for GroupDataLock, so a GetData loop holding that lock sees
        /// it at the next point and stops.
        /// </summary>
        private bool _cancelEvent;

        protected WellDataViewModelBase()
            : base()
        {
            _wellData = new List<WellData>();
        }

        public override void Dispose()
        {
            lock (GroupDataLock)
            {
                _wellData?.Clear();
                _wellData = null;
            }

            base.Dispose();
        }

        public List<WellData> WellData => new List<WellData>(_wellData);

        /// <summary>
        /// The flag is raised before locking; otherwise Clear would wait for the whole load to
        /// finish. A load that sees the flag resets it itself, and Clear resets it again once the
        /// rows are cleared.
        /// </summary>
        protected void Clear()
        {
            _cancelEvent = true;
            lock (GroupDataLock)
            {
                _wellData.Clear();
                _cancelEvent = false;
            }
            CurrentRow = 0;
        }

        protected virtual void LoadData(CalculationType data)
        {
            LoadData(data, SourceType.Well, ErrorType.StandardDeviation);
        }

        /// <summary>
        /// A null result is ignored and never reaches the base class.
        /// </summary>
        protected override void OnData(ICalculatedData calculatedData, Exception exception)
        {
            if (calculatedData == null)
            {
                return;
            }

            base.OnData(calculatedData, exception);

            CalculatedData data = calculatedData as CalculatedData;
            if (data != null)
            {
                // The total point count over all series sets the progress range. For example, two
                // series of 12 points with LoadMultiplier 1 give MaxRows 24, and CurrentRow is set
                // to that once GetData returns.
                var keySum = data.Keys.Sum(key => data[key].Count);
                MaxRows = LoadMultiplier * keySum;
                GetData(new Dictionary<int, List<IDataPoint>>(data), data.CalculationType);
                CurrentRow = MaxRows;
            }
        }

        protected virtual void GetData(Dictionary<int, List<IDataPoint>> data, CalculationType calculationType)
        {
            try
            {
                lock (GroupDataLock)
                {
                    var count = 0;

                    // count runs across all series without restarting, so with two series of 3
                    // points the keys are 0 to 2 and then 3 to 5. Loading another calculation type
                    // fills the same rows only when its points come in the same order.
                    foreach (var key in data.Keys)
                    {
                        foreach (var point in data[key])
                        {
                            // Returning here leaves both loops and releases the lock, which lets a
                            // waiting Clear proceed.
                            if (!ProcessDataPoint(calculationType, point, count)) return;

                            count++;
                        }

                        UpdateRowCount();
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private bool ProcessDataPoint(CalculationType calculationType, IDataPoint point, int key)
        {
            if (_cancelEvent)
            {
                _cancelEvent = false;
                UpdateRowCount();
                return false;
            }
            // Always taken inside GroupDataLock, so any other code taking both locks must keep
            // that order.
            lock (WellLock)
            {
                var wellData = _wellData.FirstOrDefault(w => w.Key == key) ?? AddWell(point as DataPoint, key);

                // Validity is overwritten by each calculation type loaded, so the last one loaded
                // decides it for the row.
                wellData.DataValid = point.Valid;

                switch (calculationType)
                {
                    case CalculationType.O2:
                        wellData.O2 = point.Data2;
                        wellData.O2Error = point.DataError2;
                        break;
                    case CalculationType.Ph:
                    case CalculationType.pH:
                        wellData.Ph = point.Data2;
                        wellData.PhError = point.DataError2;
                        break;
                    case CalculationType.O2V:
                    case CalculationType.Ocr:
                        wellData.O2 = point.Data2;
                        wellData.O2Error = point.DataError2;
                        break;
                    case CalculationType.PhV:
                    case CalculationType.Ecar:
                        wellData.Ph = point.Data2;
                        wellData.PhError = point.DataError2;
                        break;
                    case CalculationType.Per:
                        wellData.Per = point.Data2;
                        wellData.PerError = point.DataError2;
                        break;
                    default:
                        // Thrown for any other type, which the catch in GetData hands to
                        // ExceptionHelper, ending that load.
                        throw new ArgumentOutOfRangeException("calculationType");
                }
            }
            return true;
        }

        private WellData AddWell(DataPoint point, int key)
        {
            var wellData = new WellData
            {
                Key = key,
                WellText = GetWellText(point.SeriesID),
                MeasurementPeriod = GetMeasurementNumber(point.MeasurementPeriod),
                GroupName = Wells[point.SeriesID].Group == null ? "" : Wells[point.SeriesID].Group.GroupName,
                X = point.Data1,
            };

            _wellData.Add(wellData);

            return wellData;
        }
    }

    public class WellData
    {
        public int Key { get; set; }
        public string WellText { get; set; }
        public int MeasurementPeriod { get; set; }
        public string GroupName { get; set; }
        public double X { get; set; }
        public double O2 { get; set; }
        public double Ph { get; set; }
        public double Per { get; set; }
        public double O2Error { get; set; }
        public double PhError { get; set; }
        public double PprError { get; set; }
        public double PerError { get; set; }
        public bool DataValid { get; set; }
        /// <summary>
        /// The rounded number properties give numeric values to four places. The text properties
        /// show the same four places, or N/A for every analyte when DataValid is false.
        /// </summary>
        public double O2Num => System.Math.Round(O2, 4);
        public double PhNum => System.Math.Round(Ph, 4);
        public double PerNum => System.Math.Round(Per, 4);
        public string O2Text => DataValid ? O2.ToString("F4") : "N/A";
        public string PHText => DataValid ? Ph.ToString("F4") : "N/A";
        public string PerText => DataValid ? Per.ToString("F4") : "N/A";
    }
}
