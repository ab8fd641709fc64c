/*
 * Converts acidification rates into proton production rates for each well position, using per-well
 * buffer capacities rather than buffer factors. Calculate requires a pH calibration and gets ECAR
 * and ppECAR matrices from PhCalculator. It stores a rate-based result under "PPR" and a
 * point-by-point result under "PPPPR". Each value is (ECAR / 1000) * plate volume * 1e6 * buffer
 * capacity, with capacities layered by LoadBufferCapacity from the assay default, background-well
 * overrides and running-media values. CalculateBufferCapacityExponential separately turns one
 * capacity into the exponential of a weighted log-linear fit over pH 6.0 to about 7.4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Interfaces.Services;

namespace ElvaVex
{
    public class ProtonFluxCalculator : Calculator
    {
        #region Internal Constants

        /// <summary>
        /// Key for the rate-based result; it is also the label key passed to both results.
        /// </summary>
        internal const string pprDataKey = "PPR";
        internal const string pppprDataKey = "PPPPR";

        #endregion Internal Constants

        #region Public Constructors

        public ProtonFluxCalculator(bool runTimeCalculator = false) : base(runTimeCalculator)
        {
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Returns false and stores nothing without a pH calibration. Otherwise both results are
        /// stored, and the first may be null when there are fewer than two ticks.
        /// </summary>
        public override bool Calculate(XfeAssay assay, int startTick = 0, O2CalculationMethod calculationMethod = O2CalculationMethod.Normal)
        {
            // can't calculate PPR w/o data
            if (!assay.AssayDataSet.AnalyteCalibrationsByAnalyteName.Keys.Contains("pH"))
            {
                return false;
            }
            // Make sure we have an ECAR data set first
            var ecarResultSet = PhCalculator.GetEcar(assay, IsRuntimeCalculator);
            // Now calculate PPR
            var pprDataResult = CalculatePpr(assay, ecarResultSet.DataMatrix, IsRuntimeCalculator);
            CalculatedResultSet.Add(pprDataKey, pprDataResult);
            //  Now we calculate ppECAR
            var ppEcarResultSet = PhCalculator.GetPpEcar(assay, IsRuntimeCalculator);

            var ppPprDataResult = CalculatePpPpr(assay, ppEcarResultSet.DataMatrix, IsRuntimeCalculator);

            CalculatedResultSet.Add(pppprDataKey, ppPprDataResult);

            return true;
        }

        /// <summary>
        /// Same flow as the PER rate path: null with fewer than two ticks, and no row for rates
        /// beyond the ECAR matrix or with too short a span. x is measured in minutes from the first
        /// tick to each rate's midpoint tick.
        /// </summary>
        internal static CalculatedResult CalculatePpr(XfeAssay assay, List<List<DataPoint>> ecarResultSet, bool isRuntime = false)
        {
            var tickCount = GetTickCount(assay, isRuntime);

            var rateCount = GetRateCount(assay, isRuntime);

            if (tickCount < 2)
            {
                return null;
            }

            var pprResultSet = CalculateResultSet(assay);
            var bufferCapacity = LoadBufferCapacity(assay);
            var tZero = assay.AssayDataSet.PlateTickDataSets[0].TimeStamp;

            for (var rateIndex = 0; rateIndex < rateCount; rateIndex++)
            {
                if (rateIndex < ecarResultSet.Count)
                {
                    var pprRateDataPoints = CalculatePpr(assay, ecarResultSet, rateIndex, bufferCapacity, tZero, isRuntime);
                    if (pprRateDataPoints != null)
                    {
                        pprResultSet.DataMatrix.Add(pprRateDataPoints);
                    }
                }
            }

            return pprResultSet;
        }

        /// <summary>
        /// Fills every well position with assay.DefaultBufferCapacity, then applies overrides. A
        /// background well takes its own BufferCapacity whenever it is set, including zero or
        /// negative values. Any other well takes its group's first running-medium capacity only
        /// when that capacity is positive. Null wells keep the default.
        /// </summary>
        private static List<double> LoadBufferCapacity(XfeAssay assay)
        {
            var bufferCapacity = new List<double>();
            //
            // Initialize the list of buffer capacity with the global value
            //
            for (var wellIdx = 0; wellIdx < (assay.Plate.RowCount * assay.Plate.ColumnCount); wellIdx++)
            {
                var capacity = assay.DefaultBufferCapacity;
                bufferCapacity.Add(capacity);
            }
            //
            // Now apply Background & Sample 
            //
            for (var wellIdx = 0; wellIdx < (assay.Plate.RowCount * assay.Plate.ColumnCount); wellIdx++)
            {
                var well = assay.Plate.Wells[wellIdx];
                if (well != null)
                {
                    //
                    // If background well, the user can overwrite the value by specifying the buffer capacity.
                    //
                    if (well.IsBackground)
                    {
                        if (well.BufferCapacity != null)
                        {
                            bufferCapacity[wellIdx] = (double)well.BufferCapacity;
                        }
                    }
                    else
                    {
                        var runningMediaCondition = well.ParentGroup?.RunningMediaCondition;
                        if (runningMediaCondition != null && runningMediaCondition.RunningMedia != null && runningMediaCondition.RunningMedia.Count > 0)
                        {
                            var runningMedia = runningMediaCondition.RunningMedia[0];
                            if (runningMedia.BufferCapacity > 0)
                            {
                                bufferCapacity[wellIdx] = (double)runningMedia.BufferCapacity;
                            }
                        }
                    }
                }
            }
            return bufferCapacity;
        }

        private static List<DataPoint> CalculatePpr(XfeAssay assay, List<List<DataPoint>> ecarResultSet, int rateIndex, List<double> bufferCapacity, TimeSpan timeZero, bool isRuntime)
        {
            var startTick = assay.AssayDataSet.RateSpans[rateIndex].StartTickIndex;
            var endTick = assay.AssayDataSet.RateSpans[rateIndex].EndTickIndex;

            // We will use the tick at the midpoint of the rate
            var midpointTickIndex = (startTick + endTick) / 2;
            var timestamp = assay.AssayDataSet.PlateTickDataSets[midpointTickIndex].TimeStamp;

            // Unlike the PER path, the first tick uses the pH rate modifier's offset; the
            // resulting range only decides whether this rate is emitted.
            var firstTick = GetRateFirstTick(assay, rateIndex, assay.AssayDataSet.pHDataModifiers.RateModifier.Offset);
            var lastTick = GetRateLastTick(assay, rateIndex);

            if (firstTick >= lastTick)
            {
                return null;
            }

            var dataPoints = new List<DataPoint>();

            for (var wellIndex = 0; wellIndex < (assay.Plate.RowCount * assay.Plate.ColumnCount); wellIndex++)
            {
                // No kvol term is used here, and the ECAR row must hold an entry for every well
                // position.
                var pprValue = CalculatePprValue(assay.AssayDataSet.O2DataModifiers.PlateVolume,
                                ecarResultSet[rateIndex][wellIndex].Data2, bufferCapacity[wellIndex]);

                var dataPoint = new DataPoint(wellIndex, rateIndex, (timestamp - timeZero).TotalMinutes, pprValue,
                                                        0.0, 0.0, -1.0, "", ecarResultSet[rateIndex][wellIndex].Valid);
                dataPoints.Add(dataPoint);
            }

            return dataPoints;
        }

        /// <summary>
        /// Example: ECAR 20, plate volume 2 and capacity 0.005 give 0.02 * 2 * 1e6 * 0.005 = 200.
        /// </summary>
        private static double CalculatePprValue(double plateVolume, double ecarValue, double bufferCapacity)
        {
            return (ecarValue / 1000.0) * plateVolume * 1e6 * bufferCapacity;
        }

        /// <summary>
        /// Point-by-point variant shaped like the ppPER path. It has no tick checks and takes x
        /// from each ppECAR point's Data1. Wells past a row's end are skipped, and a row is added
        /// for every rate even when it is empty.
        /// </summary>
        internal static CalculatedResult CalculatePpPpr(XfeAssay assay, List<List<DataPoint>> ppecarData, bool isRuntime)
        {
            var validData = AssayHelper.ValidateCalibration(assay, "pH");
            // init results
            var results = new CalculatedResult(CalculatedResultType.Original, SourceType.Processed, "Time",
                UnitOfMeasure.Proton, pprDataKey, UnitOfMeasure.ProtonEffluxRate,
                GetMethodDescription(assay, pppprDataKey), validData);
            var bufferCapacity = LoadBufferCapacity(assay);
            for (var rateIndex = 0; rateIndex < ppecarData.Count; rateIndex++)
            {
                var data = new List<DataPoint>();

                for (var wellIndex = 0; wellIndex < (assay.Plate.RowCount * assay.Plate.ColumnCount); wellIndex++)
                {
                    var envBufferCapacity = bufferCapacity[wellIndex];
                    if (ppecarData.Count > rateIndex && ppecarData[rateIndex].Count > wellIndex)
                    {
                        var ppecarValue = ppecarData[rateIndex][wellIndex].Data2;
                        var x = ppecarData[rateIndex][wellIndex].Data1; // x value from ppecarData

                        // Calculate PPR
                        var pprValue = GetppPprValue(assay.AssayDataSet.O2DataModifiers.PlateVolume, ppecarValue, envBufferCapacity);

                        var point = new DataPoint(wellIndex, rateIndex, x, pprValue,
                                                        0.0, 0.0, -1.0, "", ppecarData[rateIndex][wellIndex].Valid);
                        data.Add(point);
                    }
                }

                results.AddData(data);
            }

            return results;
        }

        private static double GetppPprValue(double plateVolume, double ecarValue, double bufferCapacity)
        {
            return (ecarValue / 1000.0) * plateVolume * 1e6 * bufferCapacity;
        }

        /// <summary>
        /// Like the PER description, but with the assay's default buffer capacity in place of the
        /// configured buffer factor, so no configuration read is involved.
        /// </summary>
        private static string GetMethodDescription(XfeAssay assay, string key)
        {
            var ephDataModifiers = assay.AssayDataSet.pHDataModifiers;
            var rateDataModifiers = ephDataModifiers.RateModifier;

            return key +
                rateDataModifiers.Technique +
                ephDataModifiers.PPRTechnique +
                rateDataModifiers.Average +
                assay.DefaultBufferCapacity +
                rateDataModifiers.Delta +
                rateDataModifiers.Offset +
                ephDataModifiers.PPROffset +
                assay.AssayDataSet.O2DataModifiers.PlateVolume;
        }

        /// <summary>
        /// In biology, buffer capacity is defined between ranges of pH.  For example, a weak buffer has a buffering capacity of 0.01 between pH 6.0 and pH 8.0
        /// This method uses geometric averaging to determine the integral of buffering capacity over a range of pH values starting at pH 6.0.
        /// The result can then be used as a buffer factor.
        /// </summary>
        /// <param name="bufferCapacity">
        /// A value in moles/liter
        /// </param>
        internal static double CalculateBufferCapacityExponential(double bufferCapacity)
        {
            var pHArray = new List<double>();
            var buffInt = new List<double>();
            var concentration = new List<double>();

            // pH starts at 6.0 and steps by 0.1 for 15 samples, ending near 7.4 with
            // floating-point drift; concentration holds 10^-pH for each sample.
            var pH = 6.0;

            // 15 pH samples
            for (var i = 0; i < 15; i++)
            {
                pHArray.Add(pH);
                var H = Math.Pow(10, -pH);
                concentration.Add(H);
                pH += 0.1;
            }
            // Slot 0 has no previous sample, so it is set to 0 and left out of every later sum.
            // Each other slot is the drop in hydrogen concentration per pH step, which is a
            // positive finite difference.
            buffInt.Add(0);
            for (var i = 1; i < 15; i++)
            {
                var temp = (concentration[i - 1] - concentration[i]) / (pHArray[i] - pHArray[i - 1]);
                buffInt.Add(temp);
            }
            // normalize buffer values
            var norm = bufferCapacity / buffInt[14];
            // norm is taken from the raw last slope before that slot is overwritten. The loop then
            // rescales slots 13 down to 1 by the same factor, so the curve keeps its shape and
            // ends exactly at the supplied capacity.
            buffInt[14] = bufferCapacity;
            for (var i = 13; i > 0; i--)
            {
                buffInt[i] = buffInt[i] * norm;
            }

            var p1 = 0d;
            var p2 = 0d;
            var p3 = 0d;
            var p4 = 0d;
            var p5 = 0d;
            // Weighted sums for a least-squares line of ln(buffInt) against pH, with each sample
            // weighted by its own buffInt value w: p5 = Σw, p3 = Σw·pH, p1 = Σw·pH², p2 = Σw·ln w,
            // p4 = Σw·ln w·pH.
            for (var i = 1; i < 15; i++)
            {
                p1 += buffInt[i] * pHArray[i] * pHArray[i];
                p3 += buffInt[i] * pHArray[i];
                p5 += buffInt[i];
                p2 += buffInt[i] * Math.Log(buffInt[i]);
                p4 += buffInt[i] * Math.Log(buffInt[i]) * pHArray[i];
            }
            // This is the intercept of that weighted line, i.e. ln of the fitted curve at pH 0,
            // and the method returns its exponential. A capacity of zero or less leaves the
            // logarithms undefined, so the result is NaN.
            var exponent = (p1 * p2 - p3 * p4) / (p5 * p1 - p3 * p3);
            var result = Math.Exp(exponent);
            return result;
        }

        /// <summary>
        /// Empty Rate-type result labelled with the PPR key; its validity flag comes from the pH
        /// calibration check.
        /// </summary>
        private static CalculatedResult CalculateResultSet(XfeAssay assay)
        {
            var validData = AssayHelper.ValidateCalibration(assay, "pH");
            return new CalculatedResult(CalculatedResultType.Rate, SourceType.Processed, "Time",
                UnitOfMeasure.Proton, pprDataKey, UnitOfMeasure.ProtonEffluxRate,
                GetMethodDescription(assay, pprDataKey), validData);
        }

        #endregion Public Methods
    }
}
