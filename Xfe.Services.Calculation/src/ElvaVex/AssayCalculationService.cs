/*
 * Computes and caches per-well and per-group O2, OCR, pH, ECAR and PER results for one loaded
 * assay, and hands them to callers through callbacks run on background tasks. LoadAssay sets the
 * assay, resets every cached result set and rebuilds the well-by-group and hypoxia caches. GetData
 * and CalculateCvMeanValues start a task that picks a result key, computes the raw set on first
 * use, then applies well normalization, background wells and optional baseline before converting
 * the points. SetBackgroundWells, Refresh and Dispose drop cached sets so the next request
 * recomputes. Separate locks guard the O2 cache and the pH-family caches.
 */
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using MathNet.Numerics.Statistics;
using Xfe.Services.Calculation;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace ElvaVex
{
    /// <summary>
    /// MEF NonShared policy gives every importer its own instance, so the cached result sets and
    /// well caches below belong to one consumer only.
    /// </summary>
    [Export(typeof(IAssayCalculationService)), PartCreationPolicy(CreationPolicy.NonShared)]
    public class AssayCalculationService : IAssayCalculationService, IDisposable
    {
        /// <summary>
        /// Raw pH and ECAR result set, computed lazily by GetPhWellData and reused until a Clear or
        /// Refresh; guarded by _phDataLock.
        /// </summary>
        private CalculatedResultSet _phData;

        /// <summary>
        /// Raw O2 and OCR result set, computed lazily by GetO2WellData; guarded by _o2DataLock.
        /// </summary>
        private CalculatedResultSet _o2Data;

        /// <summary>
        /// PPR result set, replaced on every GetPprWellData call; shares _phDataLock with the pH
        /// and PER sets.
        /// </summary>
        private CalculatedResultSet _pprData;

        /// <summary>
        /// PER result set, replaced on every GetPerWellData call; shares _phDataLock.
        /// </summary>
        private CalculatedResultSet _perData;

        private readonly object _o2DataLock = new object();

        private readonly object _phDataLock = new object();

        /// <summary>
        /// Taken only by SetBackgroundWells, ahead of the O2 and pH locks, so changes to the
        /// background lists are serialized.
        /// </summary>
        private readonly object _backgroundDataLock = new object();

        /// <summary>
        /// Serializes LoadAssay calls so cache resets and the new assay are applied as one step.
        /// </summary>
        private readonly object _assyDataLock = new object();

        private XfeAssay _assay;

        /// <summary>
        /// Every background well index as last passed in, used to detect an unchanged background
        /// selection.
        /// </summary>
        private List<int> _backgroundWells;

        /// <summary>
        /// Subset of _backgroundWells whose O2 calibration status is Excellent; this list feeds the
        /// O2 and OCR calculators.
        /// </summary>
        private List<int> _backgroundWells_O2;

        /// <summary>
        /// Subset of _backgroundWells whose pH calibration status is Excellent; this list feeds the
        /// pH, ECAR, PPR and PER calculations.
        /// </summary>
        private List<int> _backgroundWells_pH;

        /// <summary>
        /// Holds only the most recently started GetData task; Dispose disposes it.
        /// </summary>
        private Task _currentTaskHandle;

        /// <summary>
        /// Default until LoadAssay copies the method from the assay's O2 data modifiers; it chooses
        /// between the diffusion calculator and the standard O2 calculator.
        /// </summary>
        private O2CalculationMethod _o2CalculationMethod = O2CalculationMethod.CalculateIpxMethod;

        /// <summary>
        /// Well Group assigned to wells cache
        /// </summary>
        private Dictionary<int, List<int>> _wellsByGroup;

        /// <summary>
        /// Hypoxia well group cache
        /// </summary>
        private Dictionary<int, bool> _hypoxiaWells;

        /// <summary>
        /// Collections start empty, so the getters and SetBackgroundWells can read them before any
        /// assay is loaded.
        /// </summary>
        public AssayCalculationService()
        {
            _backgroundWells = new List<int>();
            _backgroundWells_O2 = new List<int>();
            _backgroundWells_pH = new List<int>();
            _wellsByGroup = new Dictionary<int, List<int>>();
            _hypoxiaWells = new Dictionary<int, bool>();
        }

        public IXfeAssay Assay
        {
            get
            {
                return _assay;
            }
        }

        /// <summary>
        /// Returns the cached dictionary itself rather than a copy, so callers see later rebuilds
        /// and reassignments.
        /// </summary>
        public Dictionary<int, List<int>> WellsByGroup
        {
            get { return _wellsByGroup; }
        }

        public Dictionary<int, bool> HypoxiaWells
        {
            get { return _hypoxiaWells; }
        }

        /// <summary>
        /// Every cached result set is cleared before the cast, so an argument that is not an
        /// XfeAssay still leaves the service with no cached results and a null assay before the
        /// exception is thrown.
        /// </summary>
        public void LoadAssay(IXfeAssay iXfAssay)
        {
            lock (this._assyDataLock)
            {
                this.ClearO2();
                this.ClearPh();
                this.ClearPPR();
                this.ClearPER();
                this._assay = iXfAssay as XfeAssay;
                if (this._assay == null)
                {
                    throw new Exception("Assay is not valid");
                }
                // Must be read before any O2 request, because GetO2WellData reads this field to
                // select the calculator.
                this._o2CalculationMethod = this._assay.AssayDataSet.O2DataModifiers.O2CalculationMethod;
                this.LoadWellsByGroup();
            }
        }

        /// <summary>
        /// Cache the well group dictionary
        /// </summary>
        public void LoadWellsByGroup()
        {
            try
            {
                if (Assay == null) return;

                this._wellsByGroup.Clear();

                // get the hypoxia group
                var hypoxiaGroup = _assay.Groups.FirstOrDefault(g => g.Tag != null && (int)g.Tag == 1);

                // check if the hypoxia group has any wells assigned to it
                if (hypoxiaGroup != null)
                {
                    // _hypoxiaWells is rebuilt only when such a group exists; a duplicate index
                    // makes Dictionary.Add throw, which the handler logs and which stops the
                    // rebuild.
                    _hypoxiaWells.Clear();

                    foreach (Well well in _assay.Plate.Wells.Where(w => w.ParentGroup != null && w.ParentGroup.Ordinal == hypoxiaGroup.Ordinal).ToList())
                    {
                        _hypoxiaWells.Add(well.RowIndex * _assay.Plate.ColumnCount + well.ColumnIndex, true);
                    }
                }

                foreach (var well in _assay.Plate.Wells)
                {
                    if (well == null || well.ParentGroup == null) continue;
                    // Wells without a parent group are skipped, so an ordinal appears only when at
                    // least one well is assigned to it, apart from ordinal 1 below.
                    if (!this._wellsByGroup.Keys.Contains(well.ParentGroup.Ordinal))
                        this._wellsByGroup.Add(well.ParentGroup.Ordinal, new List<int>());

                    if (!this._wellsByGroup[well.ParentGroup.Ordinal].Contains(well.RowIndex * _assay.Plate.ColumnCount + well.ColumnIndex))
                        this._wellsByGroup[well.ParentGroup.Ordinal].Add(well.RowIndex * _assay.Plate.ColumnCount + well.ColumnIndex);
                }
                // Ordinal 1 is always present afterward, even with no wells, so lookups on that
                // key do not throw.
                if (!this._wellsByGroup.Keys.Contains(1))
                {
                    this._wellsByGroup.Add(1, new List<int>());
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        /// <summary>
        /// An ordinal of -1 means no group: current -1 assigns the well to NewGroupOrdinal, new -1
        /// removes it from CurrentGroupOrdinal; a call with both ordinals set changes only the
        /// hypoxia cache.
        /// </summary>
        public void ChangeWellGroupAssignement(int CurrentGroupOrdinal, int NewGroupOrdinal, int WellIndex)
        {
            try
            {
                if (_assay == null) return;

                //get the hypoxia well group
                WellGroup hypoxiaWellGroup = _assay.Groups.FirstOrDefault(g => g.Tag != null && (int)g.Tag == 1);

                if (hypoxiaWellGroup != null && CurrentGroupOrdinal == hypoxiaWellGroup.Ordinal)
                {
                    _hypoxiaWells.Remove(WellIndex);
                }

                // Dictionary.Add throws if the well is already cached as hypoxia; the catch below
                // logs it, and the group update after it is skipped.
                if (hypoxiaWellGroup != null && NewGroupOrdinal == hypoxiaWellGroup.Ordinal)
                {
                    _hypoxiaWells.Add(WellIndex, true);
                }

                if (this._wellsByGroup.Keys.Contains(CurrentGroupOrdinal) && NewGroupOrdinal == -1)
                {
                    // Finds the first position of WellIndex in the group list, then removes that
                    // entry; if the well is absent, index stays -1 and nothing is removed.
                    int index = -1;
                    int nxtItem = 0;
                    foreach (int ordinal in this._wellsByGroup[CurrentGroupOrdinal])
                    {
                        if (ordinal == WellIndex)
                        {
                            index = nxtItem;
                            break;
                        }
                        nxtItem += 1;
                    }

                    if (index >= 0) this._wellsByGroup[CurrentGroupOrdinal].RemoveAt(index);
                }
                else if (CurrentGroupOrdinal == -1 && this._wellsByGroup.Keys.Contains(NewGroupOrdinal) && !this._wellsByGroup[NewGroupOrdinal].Contains(WellIndex))
                {
                    this._wellsByGroup[NewGroupOrdinal].Add(WellIndex);
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        public void SetBackgroundWells(bool backgroundCorrectionOn, List<int> wells)
        {
            // Locks are always taken in the order background, O2, pH; C# locks are reentrant, so
            // the Clear calls made by Refresh on this thread re-enter the O2 and pH locks without
            // blocking.
            lock (_backgroundDataLock)
            lock (_o2DataLock)
            lock (_phDataLock)
            {
                // With correction off, the wells argument is not read; caches are dropped only
                // when at least one list actually held wells.
                if (!backgroundCorrectionOn)
                {
                    var hasChange = false;
                    if (_backgroundWells.Count > 0)
                    {
                        _backgroundWells.Clear();
                        hasChange = true;
                    }
                    if (_backgroundWells_O2.Count > 0)
                    {
                        _backgroundWells_O2.Clear();
                        hasChange = true;
                    }
                    if (_backgroundWells_pH.Count > 0)
                    {
                        _backgroundWells_pH.Clear();
                        hasChange = true;
                    }
                    if (hasChange) Refresh();
                }
                else
                {
                    // Element-wise comparison in order: the same wells in the same sequence return
                    // early and keep the cached results, while a reordered list counts as a
                    // change.
                    if (_backgroundWells.Count == wells.Count && !wells.Where((t, i) => !(Math.Abs(_backgroundWells[i] - t) < double.Epsilon)).Any())
                    {
                        return;
                    }
                    _backgroundWells.Clear();
                    _backgroundWells_O2.Clear();
                    _backgroundWells_pH.Clear();
                    // A well is always recorded as background, but it enters the O2 or pH list
                    // only when that analyte's LED calibration status at its row and column is
                    // Excellent; for wells [0, 11] where only well 11 fails pH,
                    // _backgroundWells_pH becomes [0].
                    foreach (var well in wells)
                    {
                        _backgroundWells.Add(well);
                        if (_assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(_assay, well)][AssayHelper.ColumnIndexFromWellIndex(_assay, well)] == CalibrationQuality.Excellent)
                        {
                            _backgroundWells_O2.Add(well);
                        }
                        if (_assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(_assay, well)][AssayHelper.ColumnIndexFromWellIndex(_assay, well)] == CalibrationQuality.Excellent)
                        {
                            _backgroundWells_pH.Add(well);
                        }
                    }

                    // Dropping the caches makes the next request recompute with the new background
                    // lists.
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Clears all four cached result sets so the next request rebuilds them; the background
        /// lists and well caches are kept.
        /// </summary>
        public void Refresh()
        {
            ClearO2();
            ClearPPR();
            ClearPER();
            ClearPh();
        }

        /// <summary>
        /// Injected by MEF; every use checks it for null, so the service also works without a
        /// runtime calculator.
        /// </summary>
        [Import]
        private IRunTimeCalculator runTimeCalculator { get; set; }

        /// <summary>
        /// Each call returns a new parameter object bound to this service; its requests come back
        /// through GetData and CalculateCvMeanValues.
        /// </summary>
        public ICalculationParameter GetCalculator()
        {
            return new CalculationParameter(this);
        }

        /// <summary>
        /// Runs on a worker thread, so dataCallback is invoked there; any exception from the well
        /// path is logged and passed to the callback with null data.
        /// </summary>
        private void GetDataAsync(CalculationParameter cp, Action<CalculatedData, Exception> dataCallback)
        {
            try
            {
                TraceHelper.WriteDebug("GetDataAsync; Started GetDataAsync DataType: {0}, Source: {1}, Baseline: {2}, Point to Point: {3}, Normalization: {4} Factor: {5}",
                    cp.DataType, cp.Source, cp.BaseLineIndexes.Count > 0, cp.PointToPoint, cp.NormalizationValues.Count > 0, cp.NormalizationFactor);

                if (cp.Source == SourceType.Well)
                {
                    ConvertWellData(cp, dataCallback);
                }
                if (cp.Source == SourceType.Group)
                {
                    // The group path reports failures inside ConvertGroupData by logging them and
                    // returning null data, which ConvertGroupDataResults turns into an
                    // Unknown-source result.
                    string errorMessage;
                    var source = ConvertGroupData(cp, out errorMessage);

                    ConvertGroupDataResults(cp, source, dataCallback, errorMessage);
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
                dataCallback(null, exception);
            }
        }

        /// <summary>
        /// Returns without calling the callback when MeasurementPeriod is negative or an exception
        /// occurs; only null group data produces a null callback.
        /// </summary>
        private void CalculateCvMeanValuesAsync(CalculationParameter cp, Dictionary<int, List<int>> wellGroups, Action<List<Tuple<double, double>>> cvMeanDataPoints)
        {
            try
            {
                TraceHelper.WriteDebug("CalculateCvMeanValuesAsync;");
                if (cp.MeasurementPeriod < 0)
                {
                    TraceHelper.WriteError("CalculateCvMeanValuesAsync; Bad measurement");
                    return;
                }
                TraceHelper.WriteDebug("CalculateCvMeanValuesAsync; Calling ConvertGroupDatac");
                string errorMessage;
                // The raw result is disposed when the using block ends, after the callback has
                // received the separate list of values.
                using (var data = ConvertGroupData(cp, out errorMessage))
                {
                    if (data == null)
                    {
                        TraceHelper.WriteDebug("CalculateCvMeanValuesAsync; Group Data is NULL ");
                        cvMeanDataPoints(null);
                        return;
                    }
                    TraceHelper.WriteDebug("CalculateCvMeanValuesAsync; Calling GroupCalculator.CalculateCvMeanValues");
                    var filteredWellGroups = AssayHelper.GetWellsByGroupForCalculation(cp.Assay, cp.DataType, wellGroups, cp.NormalizationValues);

                    // Calculate CV and Mean values
                    var values = GroupCalculator.CalculateCvMeanValues(data, filteredWellGroups, cp.MeasurementPeriod, cp.ErrorType);

                    TraceHelper.WriteDebug("CalculateCvMeanValuesAsync; Calling cvMeanDataPoints");
                    cvMeanDataPoints(values);
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        /// <summary>
        /// Returns null for Calibration, for an unknown type, or when a calculator throws;
        /// errorMessage carries only a non-fatal warning from the O2 or PER path.
        /// </summary>
        private CalculatedResult ConvertGroupData(CalculationParameter cp, out string errorMessage)
        {
            CalculatedResult data = null;
            string requestedResultDataKey = "";
            errorMessage = "";

            try
            {
                // If the key cannot be built, the error is logged and the empty key is used, so
                // the cached-set lookup finds nothing and no O2 data is returned.
                requestedResultDataKey = GetDataKey(cp);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }


            try
            {
                switch (cp.DataType)
                {
                    case CalculationType.O2:
                        // For raw O2 group data the baseline indexes are emptied during the
                        // calculation and restored afterward, so the caller's list ends up
                        // unchanged.
                        List<int> baseLineWells = new List<int>();
                        if (cp.BaseLineIndexes.Count > 0)
                        {
                            baseLineWells.AddRange(cp.BaseLineIndexes);
                            cp.BaseLineIndexes.Clear();
                        }
                        data = GetO2WellData(cp, requestedResultDataKey, out errorMessage);
                        if (baseLineWells.Count > 0) cp.BaseLineIndexes.AddRange(baseLineWells);
                        break;
                    case CalculationType.Ocr:
                        data = GetO2WellData(cp, requestedResultDataKey, out errorMessage);
                        break;
                    case CalculationType.pH:
                        data = GetPhWellData(cp, requestedResultDataKey);
                        break;
                    case CalculationType.Ecar:
                        data = GetPhWellData(cp, requestedResultDataKey);
                        break;
                    case CalculationType.Per:
                        data = GetPerWellData(cp, requestedResultDataKey, out errorMessage);
                        break;
                    case CalculationType.Calibration:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
            return data;
        }

        /// <summary>
        /// Point-to-point mode picks the PP-prefixed rate keys, for example Ocr with PointToPoint
        /// gives "PPOCR" and without it "OCR"; O2 and pH keys ignore that flag.
        /// </summary>
        private static string GetDataKey(CalculationParameter cp)
        {
            string key;
            switch (cp.DataType)
            {
                case CalculationType.O2:
                    key = "O2";
                    break;
                case CalculationType.Ocr:
                    key = cp.PointToPoint ? "PPOCR" : "OCR";
                    break;
                case CalculationType.pH:
                    key = "pH";
                    break;
                case CalculationType.Ecar:
                    key = cp.PointToPoint ? "PPECAR" : "ECAR";
                    break;
                case CalculationType.Per:
                    key = cp.PointToPoint ? "PPPER" : "PER";
                    break;
                case CalculationType.Calibration:
                    key = string.Empty;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return key;
        }

        /// <summary>
        /// Group results are keyed by row position in the group matrix (0, 1, 2 and so on) rather
        /// than by measurement period.
        /// </summary>
        private static void ConvertGroupDataResults(CalculationParameter cp, CalculatedResult data, Action<CalculatedData, Exception> dataCallback, string errorMessage)
        {
            if (data == null)
            {
                dataCallback(new CalculatedData
                {
                    SourceType = SourceType.Unknown
                }, null);
                return;
            }

            var dataPoints = new CalculatedData
            {
                SourceType = cp.Source,
                CalculationType = cp.DataType
            };

            List<List<DataPoint>> groupData = null;

            try
            {
                // A failure here is sent to the callback with the exception; groupData then stays
                // null, so the final callback below still runs with an empty result.
                Dictionary<int, List<int>> filteredWellGroups = AssayHelper.GetWellsByGroupForCalculation(cp.Assay, cp.DataType, cp.WellsByGroup, cp.NormalizationValues);
                CalculatedResult result = GroupCalculator.Calculate(data, filteredWellGroups, cp.ErrorType);
                if (result != null)
                {
                    groupData = result.DataMatrix;
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
                dataCallback(null, exception);
            }
            if (groupData != null)
            {
                for (var tick = 0; tick < groupData.Count; tick++)
                {
                    if (!dataPoints.ContainsKey(tick))
                    {
                        dataPoints.Add(tick, new List<IDataPoint>(groupData[tick]));
                    }
                }
            }

            // A non-empty errorMessage turns into a CalculationWarningException sent alongside
            // valid data rather than replacing it.
            dataCallback(dataPoints, string.IsNullOrWhiteSpace(errorMessage) ? null : new CalculationWarningException(errorMessage));
        }

        /// <summary>
        /// Calibration has no case here, so it throws ArgumentOutOfRangeException, which
        /// GetDataAsync catches and reports through the callback.
        /// </summary>
        private void ConvertWellData(CalculationParameter cp, Action<CalculatedData, Exception> dataCallback)
        {
            var requestedResultDataKey = GetDataKey(cp);

            CalculatedResult data;
            string errorMessage = "";
            switch (cp.DataType)
            {
                case CalculationType.O2:
                    data = GetO2WellData(cp, requestedResultDataKey, out errorMessage);
                    break;
                case CalculationType.pH:
                    data = GetPhWellData(cp, requestedResultDataKey);
                    break;
                case CalculationType.Ocr:
                    data = GetO2WellData(cp, requestedResultDataKey, out errorMessage);
                    break;
                case CalculationType.Ecar:
                    data = GetPhWellData(cp, requestedResultDataKey);
                    break;
                case CalculationType.Per:
                    data = GetPerWellData(cp, requestedResultDataKey, out errorMessage);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            ConvertData(cp, data, dataCallback, errorMessage);

        }

        /// <summary>
        /// Flattens every tick row of the matrix and groups the points by their own
        /// MeasurementPeriod, so points from different rows with the same period share one entry.
        /// </summary>
        private static void ConvertData(CalculationParameter cp, CalculatedResult calculatedResult, Action<CalculatedData, Exception> dataCallback, string errorMessage)
        {
            if (calculatedResult == null)
            {
                dataCallback(new CalculatedData
                {
                    SourceType = SourceType.Unknown
                }, null);
                return;
            }
            var dataPoints = new CalculatedData
            {
                SourceType = cp.Source,
                CalculationType = cp.DataType
            };

            foreach (var tickData in calculatedResult.DataMatrix.ToList().SelectMany(tick => tick).ToList())
            {
                if (!dataPoints.ContainsKey(tickData.MeasurementPeriod))
                {
                    dataPoints.Add(tickData.MeasurementPeriod, new List<IDataPoint>());
                }
                dataPoints[tickData.MeasurementPeriod].Add(tickData);
            }
            dataCallback(dataPoints, string.IsNullOrWhiteSpace(errorMessage) ? null : new CalculationWarningException(errorMessage));
        }

        /// <summary>
        /// Get O2 calculated data.
        /// </summary>
        private CalculatedResult GetO2WellData(CalculationParameter cp, string requestedResultDataKey, out string errorMessage)
        {
            CalculatedResult data = null;
            errorMessage = "";
            // The O2 result set is computed once under this lock and reused by every O2 and OCR
            // request until a Clear, Refresh or LoadAssay.
            lock (_o2DataLock)
            {
                if (_o2Data == null)
                {
                    // The hypoxia command runs only when a hypoxia-tagged group exists, and runs
                    // again before each read below; its warning becomes errorMessage.
                    if (runTimeCalculator != null && AssayHelper.GetWellsForGroupByTag(cp.Assay, AssayHelper.GroupId.HypoxiaWellGroupTag) != null)
                    {
                        runTimeCalculator.DoHypoxiaCommand(cp.Assay, cp.HypoxiaWells, out errorMessage);
                    }
                    // Diffusion uses its own calculator; every other method goes to O2Calculator
                    // with the selected method, and both start at index 0.
                    if (this._o2CalculationMethod != O2CalculationMethod.CalculateDiffusion)
                    {

                        var calculator = new O2Calculator(this._backgroundWells_O2, cp.IsRuntime);
                        calculator.Calculate(cp.Assay, 0, this._o2CalculationMethod);
                        _o2Data = calculator.CalculatedResultSet;
                    }
                    else
                    {
                        var calculator = new O2DiffusionCalculator(this._backgroundWells_O2, cp.IsRuntime);
                        calculator.Calculate(cp.Assay, 0, O2CalculationMethod.CalculateDiffusion);
                        _o2Data = calculator.CalculatedResultSet;
                    }

                }
                if (_o2Data != null && _o2Data.Contains(requestedResultDataKey) && _o2Data[requestedResultDataKey] != null)
                {
                    if (AssayHelper.GetWellsForGroupByTag(cp.Assay, AssayHelper.GroupId.HypoxiaWellGroupTag) != null && runTimeCalculator != null)
                    {
                        runTimeCalculator.DoHypoxiaCommand(cp.Assay, cp.HypoxiaWells, out errorMessage);
                    }
                    // Raw O2 gets an empty normalization list so only rates such as OCR are
                    // normalized; background subtraction uses only the O2-qualified background
                    // wells.
                    data = WellCalculator.Calculate(_o2Data[requestedResultDataKey], WellCount(cp),
                        cp.DataType == CalculationType.O2 ? new List<double>() : cp.NormalizationValues,
                        cp.NormalizationFactor, this._backgroundWells_O2);
                    // Baseline is applied after normalization and background, so it works on the
                    // already corrected values.
                    if (cp.IsBaselineOn)
                    {
                        data = BaselineCalculator.Calculate(data, cp.BaselineMode, cp.BaseLineIndexes, this._backgroundWells_O2);
                    }
                }
            }
            return data;
        }

        private CalculatedResult GetPhWellData(CalculationParameter cp, string requestedResultDataKey)
        {
            lock (_phDataLock)
            {
                // Computed once with the linear method and cached until cleared; a missing or null
                // key returns null instead of throwing.
                if (_phData == null)
                {
                    var calculator = new PhCalculator(cp.IsRuntime);
                    calculator.Calculate(cp.Assay, 0, O2CalculationMethod.CalculateLinear);
                    _phData = calculator.CalculatedResultSet;
                }
                if (!_phData.Contains(requestedResultDataKey))
                {
                    return null;
                }
                if (_phData[requestedResultDataKey] == null)
                {
                    return null;
                }
                // Only raw pH skips normalization, so ECAR results use cp.NormalizationValues.
                var data = WellCalculator.Calculate(_phData[requestedResultDataKey], WellCount(cp),
                            cp.DataType == CalculationType.pH ? new List<double>() : cp.NormalizationValues,
                            cp.NormalizationFactor, this._backgroundWells_pH);
                if (cp.IsBaselineOn)
                {
                    data = BaselineCalculator.Calculate(data, cp.BaselineMode, cp.BaseLineIndexes, this._backgroundWells_pH);
                }
                return data;
            }
        }

        /// <summary>
        /// Unlike the pH set, the PPR set is recomputed on every call and replaces the cached one;
        /// ClearPPR re-enters the lock already held here.
        /// </summary>
        private CalculatedResult GetPprWellData(CalculationParameter cp, string requestedResultDataKey)
        {
            lock (_phDataLock)
            {
                ProtonFluxCalculator pprCalculator = new ProtonFluxCalculator(cp.IsRuntime);
                pprCalculator.Calculate(cp.Assay, 0, O2CalculationMethod.CalculateLinear);

                this.ClearPPR();
                _pprData = pprCalculator.CalculatedResultSet;

                var data = WellCalculator.Calculate(_pprData[requestedResultDataKey], WellCount(cp),
                            cp.DataType == CalculationType.pH ? new List<double>() : cp.NormalizationValues,
                            cp.NormalizationFactor, this._backgroundWells_pH);
                if (cp.IsBaselineOn)
                {
                    data = BaselineCalculator.Calculate(data, cp.BaselineMode, cp.BaseLineIndexes, this._backgroundWells_pH);
                }
                return data;
            }
        }

        /// <summary>
        /// Recomputes the PER set on every call; the check comparing the data type with pH does not
        /// match a PER request, so normalization values are applied.
        /// </summary>
        private CalculatedResult GetPerWellData(CalculationParameter cp, string requestedResultDataKey, out string errorMessage)
        {
            errorMessage = string.Empty;
            lock (_phDataLock)
            {
                ProtonEffluxCalculator perCalculator = new ProtonEffluxCalculator(cp.IsRuntime);
                perCalculator.Calculate(cp.Assay, 0, O2CalculationMethod.CalculateLinear);

                this.ClearPER();
                _perData = perCalculator.CalculatedResultSet;

                var data = WellCalculator.Calculate(_perData[requestedResultDataKey], WellCount(cp),
                            cp.DataType == CalculationType.pH ? new List<double>() : cp.NormalizationValues,
                            cp.NormalizationFactor, this._backgroundWells_pH);

                if (cp.IsBaselineOn)
                {
                    data = BaselineCalculator.Calculate(data, cp.BaselineMode, cp.BaseLineIndexes, this._backgroundWells_pH);
                }

                //Buffer factor is not saved until after assay is closed, which is too late, so we have to check for this here.
                foreach (var backGroundWell in _backgroundWells_pH)
                {
                    var wellModel = cp.Assay.Plate.Wells[backGroundWell];
                    if (wellModel != null && wellModel.IsBackground)
                    {
                        if (wellModel.BufferFactor == null || wellModel.BufferFactor == 0)
                        {
                            errorMessage = "One or more background wells has a 0 for buffer factor. Configure in Modify -> Assay Media.";
                            break;
                        }
                    }
                }

                return data;
            }
        }

        /// <summary>
        /// Returns without calling dataCallback when no assay is set; otherwise the work runs on a
        /// new task, and Action contravariance lets the ICalculatedData callback accept
        /// CalculatedData.
        /// </summary>
        internal void GetData(CalculationParameter cp, Action<ICalculatedData, Exception> dataCallback)
        {
            if (cp.Assay == null) return;

            _currentTaskHandle = Task.Factory.StartNew(() => GetDataAsync(cp, dataCallback));
        }

        /// <summary>
        /// Plate size as rows times columns, for example 8 rows by 12 columns gives 96, passed to
        /// WellCalculator as the well count.
        /// </summary>
        private int WellCount(CalculationParameter cp)
        {
            var rowCount = cp.Assay.Plate.RowCount;
            var columnCount = cp.Assay.Plate.ColumnCount;
            return rowCount * columnCount;
        }

        /// <summary>
        /// Fire-and-forget: the task is not stored, so Dispose cannot wait on or dispose it.
        /// </summary>
        internal void CalculateCvMeanValues(CalculationParameter cp, Dictionary<int, List<int>> wellsByGroup, Action<List<Tuple<double, double>>> cvMeanDataPoints)
        {
            Task.Factory.StartNew(() => CalculateCvMeanValuesAsync(cp, wellsByGroup, cvMeanDataPoints));
        }

        #region Private Variables

        private IConfigurationService _configurationService;

        #endregion

        #region Properties

        [Import]
        protected IConfigurationService ConfigurationService
        {
            get
            {
                // Uses the imported instance when MEF sets one; otherwise resolves it once from
                // the service locator and caches it.
                return _configurationService ?? (_configurationService = ServiceLocator.Current.GetInstance<IConfigurationService>());
            }
            set
            {
                _configurationService = value;
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Clears the result sets, the assay and the background lists, so any later request to this
        /// instance has no assay to work on.
        /// </summary>
        public void Dispose()
        {
            try
            {
                ClearO2();
                ClearPh();
                ClearPPR();
                ClearPER();

                _assay = null;

                _backgroundWells?.Clear();
                _backgroundWells = null;

                _backgroundWells_O2?.Clear();
                _backgroundWells_O2 = null;

                _backgroundWells_pH?.Clear();
                _backgroundWells_pH = null;

                // Disposes only the most recent GetData task.
                _currentTaskHandle?.Dispose();
                _currentTaskHandle = null;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        /// <summary>
        /// The PPR, PER and pH clears all take _phDataLock, so they wait for any running pH-family
        /// calculation to finish.
        /// </summary>
        private void ClearPPR()
        {
            lock (_phDataLock)
            {
                _pprData?.Dispose();
                _pprData = null;
            }
        }

        private void ClearPER()
        {
            lock (_phDataLock)
            {
                _perData?.Dispose();
                _perData = null;
            }
        }

        private void ClearPh()
        {
            lock (_phDataLock)
            {
                _phData?.Dispose();
                _phData = null;
            }
        }

        /// <summary>
        /// Only the disposal and reset run under the O2 lock, so a running O2 calculation finishes
        /// before the cached set is dropped.
        /// </summary>
        private void ClearO2()
        {
            if (_o2Data != null)
            {
                lock (_o2DataLock)
                {
                    _o2Data.Dispose();
                    _o2Data = null;
                }
            }
        }
    }
}
