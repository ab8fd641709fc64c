using System;
using System.Linq;

using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;

namespace ElvaVex
{
    /// <summary>
    /// This class is the base class for all rate calculators. All rate calculators
    /// should inherit from this.
    /// </summary>
    public abstract class Calculator
    {
        /// <summary>
        /// The flag is fixed at construction and never changes after, and each calculator starts
        /// with an empty result set.
        /// </summary>
        protected Calculator(bool runTimeCalculator = false)
        {
            IsRuntimeCalculator = runTimeCalculator;
            CalculatedResultSet = new CalculatedResultSet();
        }

        public bool IsRuntimeCalculator { get; private set; }

        public CalculatedResultSet CalculatedResultSet { get; set; }

        /// <summary>
        /// This method is the entry point to the assay data calculator
        /// </summary>
        /// <param name="assay">The assay object holding the raw data from the instument</param>
        /// <param name="startTick">The index of the first valid tick</param>
        public abstract bool Calculate(XfeAssay assay, int startTick = 0,
            O2CalculationMethod calculationMethod = O2CalculationMethod.Signal_Lifetime_Phase);
        #region PROTECTED METHODS

        /// <summary>
        /// This method calculates the gain for value
        /// </summary>
        /// <param name="val">value </param>
        protected static double CalculateGain(double val, double c1, double c2, double c3, double c4)
        {
            // Cubic polynomial in val. For example, val = 2 with c1..c4 = 1, 0, 0, 5 gives 1*8 + 0
            // + 0 + 5 = 13.
            return c1 * Math.Pow(val, 3) + c2 * Math.Pow(val, 2) + c3 * val + c4;
        }

        /// <summary>
        /// This method is used to get timestamp
        /// </summary>
        protected static TimeSpan GetTimeSpan(XfeAssay assay, int tickIndex)
        {
            // Times are relative to tick 0, so tick 0 always maps to TimeSpan.Zero. An empty tick
            // list throws here.
            var firstTimeStamp = assay.AssayDataSet.PlateTickDataSets[0].TimeStamp;
            return assay.AssayDataSet.PlateTickDataSets[tickIndex].TimeStamp - firstTimeStamp;
        }

        /// <summary>
        /// The total number of ticks collected in the assay.
        /// </summary>
        /// <param name="assay">The assay object.</param>
        /// <returns>The total number of ticks.</returns>
        protected static int GetTickCount(XfeAssay assay, bool isRuntime)
        {
            var totalTicks = 0;
            // Only the span at the final loop index survives, so the result is the end tick of
            // span (valid count - 1) plus one. The count counts valid spans but indexes spans by
            // position, so they line up only while valid spans come first. With no valid spans the
            // result is 0.
            for (var i = 0; i < GetRateCount(assay, isRuntime); ++i)
            {
                // For example, a last counted span ending at tick 11 gives 12 ticks.
                totalTicks = assay.AssayDataSet.RateSpans[i].EndTickIndex + 1; // ticks are 0 based.
            }

            return totalTicks;
        }

        /// <summary>
        /// The total number of rates in the assay.
        /// </summary>
        /// <param name="assay">The assay object.</param>
        /// <returns>The total number of rates.</returns>
        protected static int GetRateCount(XfeAssay assay, bool isRuntime)
        {
            // Spans whose ValideRate is false are excluded. The isRuntime flag has no effect on
            // the count.
            return assay.AssayDataSet.RateSpans.Count(span => span.ValideRate);
        }

        /// <summary>
        /// The index of the rate that contains the tick indicated by tickIndex. 
        /// If the tick is not contained in a rate, an ArgumentException is thrown.
        /// </summary>
        /// <param name="assay">The assay object.</param>
        /// <param name="tickIndex">The tick index.</param>
        /// <returns>The rate index.</returns>
        protected static int GetRateSpanIndexByTickIndex(XfeAssay assay, int tickIndex)
        {
            var rateIndex = -1;

            // The first span whose inclusive range holds the tick wins, so overlapping spans
            // resolve to the lower index.
            for (var i = 0; i < assay.AssayDataSet.RateSpans.Count; i++)
            {
                if (tickIndex >= assay.AssayDataSet.RateSpans[i].StartTickIndex && tickIndex <= assay.AssayDataSet.RateSpans[i].EndTickIndex)
                {
                    rateIndex = i;
                    break;
                }
            }

            // -1 means no span matched. This also covers an empty span list.
            if (rateIndex == -1)
            {
                throw new ArgumentException("tickIndex");
            }

            return rateIndex;
        }

        /// <summary>
        /// The rate span that contains the tick indicated by tickIndex. 
        /// If the tick is not contained in a rate, an ArgumentException is thrown.
        /// </summary>
        /// <param name="assay">The assay object.</param>
        /// <param name="tickIndex">The tick index.</param>
        /// <param name="rateSpan">The rate span.</param>
        public static void GetRateSpanByTickIndex(XfeAssay assay, int tickIndex, out RateSpan rateSpan)
        {
            rateSpan = null;
            var rateIndex = -1;

            for (var i = 0; i < assay.AssayDataSet.RateSpans.Count; i++)
            {
                if (tickIndex >= assay.AssayDataSet.RateSpans[i].StartTickIndex && tickIndex <= assay.AssayDataSet.RateSpans[i].EndTickIndex)
                {
                    rateIndex = i;
                    break;
                }
            }

            if (rateIndex == -1)
            {
                throw new ArgumentException("tickIndex");
            }

            rateSpan = assay.AssayDataSet.RateSpans[rateIndex];
        }

        /// <summary>
        /// Gets the beginning index of a rate.
        /// If the rate is invalid, an ArgumentException is thrown.
        /// </summary>
        /// <param name="assay">The assay object.</param>
        /// <param name="rateIndex">The rate index.</param>
        /// <param name="offset">Gets this many ticks from the start tick of the rate.</param>
        /// <returns>The rate start.</returns>
        protected static int GetRateFirstTick(XfeAssay assay, int rateIndex, int offset, bool isRuntime = false)
        {
            var rateCount = GetRateCount(assay, isRuntime);
            if (rateIndex < 0 || rateIndex >= rateCount)
            {
                throw new ArgumentException("Bad Rate", "rateIndex");
            }

            var tickCount = GetTickCount(assay, isRuntime);
            var tick = assay.AssayDataSet.RateSpans[rateIndex].StartTickIndex;
            // A start at or beyond the tick count means the span lies outside the counted ticks.
            if (tick >= tickCount)
            {
                throw new ArgumentException("Bad Rate", "rateIndex");
            }

            // The offset is clamped so the returned tick stays within both the span and the
            // counted ticks. For example, start 10, offset 3, span end 11 and tick count 12
            // return 11.
            var lastTick = Math.Min(assay.AssayDataSet.RateSpans[rateIndex].EndTickIndex, tickCount - 1);
            if (tick + offset > lastTick)
            {
                offset = lastTick - tick;
            }

            return tick + offset;
        }

        /// <summary>
        /// Get the index of the last tick of a rate.
        /// </summary>
        /// <param name="assay">The assay object.</param>
        /// <param name="rateIndex">The index of the rate.</param>
        /// <returns>The index of the last tick.</returns>
        protected static int GetRateLastTick(XfeAssay assay, int rateIndex, bool isRuntime = false)
        {
            var rateCount = GetRateCount(assay, isRuntime);
            if (rateIndex < 0 || rateIndex >= rateCount)
            {
                throw new ArgumentException("Bad Rate", "rateIndex");
            }

            var tickCount = GetTickCount(assay, isRuntime);
            var tick = assay.AssayDataSet.RateSpans[rateIndex].EndTickIndex;
            // The end tick is inclusive, so it must be below the tick count from GetTickCount.
            if (tick >= tickCount)
            {
                throw new ArgumentException("Bad Rate", "rateIndex");
            }

            return tick;
        }

        #endregion PROTECTED METHODS
    }
}
