/*
 * Holds the settings for one assay calculation and forwards requests to an
 * AssayCalculationService, passing itself along so the service reads these settings. Well groups
 * and hypoxia flags are not stored here but read live from the service, so toggling a well edits
 * the service's own dictionaries and may trigger a refresh. Normalization rates and baseline
 * indexes are replaced only when the new values differ. Both updates run under locks that are
 * static and so shared by every instance. After Dispose the service reference is null, so members
 * that go through it fail.
 */
namespace Xfe.Services.Calculation
{
    using System.Collections.Generic;

    using ElvaVex;

    using MIRONO.Client.Domain;
    using MIRONO.Client.Domain.Assay;
    using MIRONO.Infrastructure.Interfaces.Services;
    using MIRONO.Infrastructure.Diagnostics;
    using System.Linq;
    using System;

    public class CalculationParameter : ICalculationParameter, IDisposable
    {

        #region Private Fields

        /// <summary>
        /// Supplies the assay, well groups and hypoxia flags, and runs the data and CV/mean
        /// calculations.
        /// </summary>
        private AssayCalculationService _calculator;

        /// <summary>
        /// Static, so updates made through different instances are serialized against each other
        /// too.
        /// </summary>
        private static readonly object NormalizationLock = new object();
        private static readonly object BaselineLock = new object();

        #endregion

        #region Constructors
        public CalculationParameter(AssayCalculationService calculator)
        {
            this._calculator = calculator;
            // Starting with empty lists means IsBaselineOn is false and there are no normalization
            // values until the setters run.
            NormalizationValues = new List<double>();
            BaseLineIndexes = new List<int>();
            PointToPoint = false;
            BufferCapacity = 0;
            NormalizationFactor = 1;
            MeasurementPeriod = 0;
            IsRuntime = false;
        }
        #endregion

        #region Properties
        public SourceType Source { get; set; }

        public CalculationType DataType { get; set; }

        public ErrorType ErrorType { get; set; }

        public int MeasurementPeriod { get; set; }

        public bool IsRuntime { get; set; }

        public List<double> NormalizationValues { get; private set; }

        /// <summary>
        /// True only while at least one baseline index is set; Dispose makes it false by nulling
        /// the list.
        /// </summary>
        public bool IsBaselineOn => BaseLineIndexes != null && BaseLineIndexes.Count > 0;

        public BaselineMode BaselineMode { get; set; }

        public List<int> BaseLineIndexes { get; private set; }

        public bool PointToPoint { get; set; }

        public double BufferCapacity { get; set; }

        public double NormalizationFactor { get; set; }

        /// <summary>
        /// Null when the service's assay is not an XfeAssay, because the cast uses as.
        /// </summary>
        internal XfeAssay Assay
        {
            get
            {
                return this._calculator.Assay as XfeAssay;
            }
        }

        public Dictionary<int, List<int>> WellsByGroup
        {
            get
            {
                return this._calculator.WellsByGroup;
            }
        }

        internal Dictionary<int, bool> HypoxiaWells
        {
            get
            {
                return this._calculator.HypoxiaWells;
            }
        }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Turns a well on or off.
        /// </summary>
        /// <param name="group">The well group index.</param>
        /// <param name="row">The plate row index.</param>
        /// <param name="col">The plate column index.</param>
        /// <param name="onOff">True to turn on, false to turn off.</param>
        public void ToggleWell(int group, int row, int col, bool onOff)
        {
            // The plate index is row-major: row 2, column 3 on a 12-column plate gives 27. A group
            // missing from WellsByGroup makes the indexer throw.
            var wellIndex = row * this.Assay.Plate.ColumnCount + col;
            if (onOff && !this.WellsByGroup[group].Contains(wellIndex))
            {
                this.WellsByGroup[group].Add(wellIndex);

                // The service refreshes only when a known hypoxia well's flag actually flips.
                // Adding an already listed well, or removing an absent one, changes nothing.
                if (this.HypoxiaWells != null && this.HypoxiaWells.ContainsKey(wellIndex) && !this.HypoxiaWells[wellIndex])
                {
                    this.HypoxiaWells[wellIndex] = true;
                    this._calculator.Refresh();
                }
            }
            else if (!onOff && this.WellsByGroup[group].Contains(wellIndex))
            {
                this.WellsByGroup[group].Remove(wellIndex);
                if (this.HypoxiaWells != null && this.HypoxiaWells.ContainsKey(wellIndex) && this.HypoxiaWells[wellIndex])
                {
                    this.HypoxiaWells[wellIndex] = false;
                    this._calculator.Refresh();
                }
            }
        }

        public void SetBackgroundWells(bool backgroundCorrectionOn, List<int> wells)
        {
            this._calculator.SetBackgroundWells(backgroundCorrectionOn, wells);
        }

        public void SetNormalizationRates(double factor, List<double> rates)
        {
            this.NormalizationFactor = factor;

            // Null clears the stored values; the factor is stored in either case.
            if (rates == null)
            {
                if (this.NormalizationValues.Count > 0)
                {
                    lock (NormalizationLock)
                    {
                        this.NormalizationValues.Clear();
                    }
                }
            }
            else
            {
                lock (NormalizationLock)
                {
                    // When the counts differ, the || short-circuits before the indexed comparison,
                    // so NormalizationValues[i] is never read past its end.
                    if (this.NormalizationValues.Count != rates.Count
                        || rates.Where((t, i) => !(Math.Abs(this.NormalizationValues[i] - t) < double.Epsilon)).Any())
                    {
                        this.NormalizationValues.Clear();
                        // Background wells get rate 0 written into the caller's own list before
                        // the copy, so the caller sees that change. A background index beyond the
                        // list makes the indexer throw.
                        var backgroundWells = AssayHelper.GetBackgroundWells(this.Assay, null);
                        if (rates != null && rates.Count > 0)
                        {
                            foreach (var backgroundWell in backgroundWells)
                            {
                                rates[backgroundWell] = 0;
                            }
                        }
                        this.NormalizationValues.AddRange(rates);
                    }
                }
            }
        }

        public void SetBaseLineRates(List<int> rates)
        {
            if (rates == null || rates.Count <= 0)
            {
                lock (BaselineLock)
                {
                    this.BaseLineIndexes.Clear();
                }
            }
            else
            {
                lock (BaselineLock)
                {
                    // The same replace-only-on-change rule as normalization applies. For ints the
                    // epsilon test amounts to exact equality, and order matters, so [2,1] replaces
                    // [1,2].
                    if (rates.Count != this.BaseLineIndexes.Count
                        || rates.Where((t, i) => !(Math.Abs(this.BaseLineIndexes[i] - t) < double.Epsilon)).Any())
                    {
                        this.BaseLineIndexes.Clear();
                        this.BaseLineIndexes.AddRange(rates);
                    }
                }
            }
        }

        public void GetData(System.Action<ICalculatedData, System.Exception> dataCallback)
        {
            // Passes this object so the service calculates with the current settings; results and
            // any error come back through the callback.
            this._calculator.GetData(this, dataCallback);
        }

        public void CalculateCvMeanValues(System.Action<List<System.Tuple<double, double>>> cvMeanDataPoints)
        {
            this._calculator.CalculateCvMeanValues(this, this.WellsByGroup, cvMeanDataPoints);
        }

        #endregion

        #region Implementation of IDisposable
        public void Dispose()
        {
            // Exceptions here go to ExceptionHelper rather than the caller. A second call does
            // nothing harmful, because the null-conditional clears skip the nulled lists.
            try
            {
                this._calculator = null;
                this.BaseLineIndexes?.Clear();
                this.BaseLineIndexes = null;
                this.NormalizationValues?.Clear();
                this.NormalizationValues = null;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion
    }
}
