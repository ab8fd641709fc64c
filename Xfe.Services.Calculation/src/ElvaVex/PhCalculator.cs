/*
 * Turns raw pH sensor emission counts into per-well pH values for every tick, then derives ECAR (a
 * rate per rate span) and point-to-point ECAR (a rate between each pair of consecutive ticks).
 * Calculate first checks that there are ticks and a pH calibration, then clears
 * CalculatedResultSet. It computes pH first and passes that result's DataMatrix to both rate
 * calculations, storing each result under its key. The static GetpH, GetEcar and GetPpEcar methods
 * run the same steps one at a time and can reuse a pH result the caller already has. Rates come
 * from one of two techniques: two-point differences of averaged ticks, or a least-squares line fit
 * that can be cut short by a delta limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;

namespace ElvaVex
{
    public class PhCalculator : Calculator
    {
        /// <summary>
        /// Used both as the key for looking up the pH calibration and per-tick analyte data, and as
        /// the result-set key for the pH result.
        /// </summary>
        internal const string phDataKey = "pH";
        internal const string ecarDataKey = "ECAR";
        /// <summary>
        /// Used for the PPECAR result-set key and its method description, while the PPECAR result
        /// itself is labelled with ecarDataKey.
        /// </summary>
        internal const string ppecarDataKey = "PPECAR";

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="runTimeCalculator">Run Time Calculator</param>
        public PhCalculator(bool runTimeCalculator = false)
            : base(runTimeCalculator)
        {
        }
        #endregion

        #region Methods

        /// <summary>
        /// Calculations
        /// </summary>
        /// <param name="assay">XfeAssay</param>
        /// <param name="startTick">Start tick</param>
        public override bool Calculate(XfeAssay assay, int startTick = 0, O2CalculationMethod calculationMethod = O2CalculationMethod.BestFit)
        {
            // Both early returns happen before the clear, so a call that returns false leaves any
            // earlier results in CalculatedResultSet.
            if (GetTickCount(assay, this.IsRuntimeCalculator) == 0)
            {
                return false;
            }

            // The helpers below index AnalyteCalibrationsByAnalyteName by the pH key directly, so
            // the pH calibration has to be present before any of them run.
            if (assay.AssayDataSet.AnalyteCalibrationsByAnalyteName.Keys.Contains(phDataKey) == false)
            {
                return false;
            }

            this.CalculatedResultSet.Clear();
            
            var validCalibration = AssayHelper.ValidateCalibration(assay, phDataKey);
            
            // pH has to come first because the ECAR and PPECAR steps both read their values from
            // its DataMatrix.
            var phData = CalculatePh(assay, validCalibration, IsRuntimeCalculator);

            this.CalculatedResultSet.Add(phDataKey, phData);

            // CalculateEcar and CalculatePpEcar return null when there are fewer than two ticks;
            // that null is still stored under its key.
            var ecarData = CalculateEcar(assay, phData.DataMatrix, validCalibration, IsRuntimeCalculator);
            
            this.CalculatedResultSet.Add(ecarDataKey, ecarData);

            var ppEcarData = CalculatePpEcar(assay, phData.DataMatrix, validCalibration, IsRuntimeCalculator);

            this.CalculatedResultSet.Add(ppecarDataKey, ppEcarData);

            return true;
        }

        public static CalculatedResult GetpH(XfeAssay assay, bool isRuntime = false)
        {
            var validCalibration = AssayHelper.ValidateCalibration(assay, phDataKey);
            return CalculatePh(assay, validCalibration, isRuntime);
        }

        /// <summary>
        /// Passing a pH result the caller already has avoids recomputing it; the calibration is
        /// validated again either way.
        /// </summary>
        public static CalculatedResult GetEcar(XfeAssay assay, bool isRuntime = false, CalculatedResult phData = null)
        {
            var validCalibration = AssayHelper.ValidateCalibration(assay, phDataKey);
            phData = phData ?? CalculatePh(assay, validCalibration, isRuntime);
            return CalculateEcar(assay, phData.DataMatrix, validCalibration, isRuntime);
        }

        public static CalculatedResult GetPpEcar(XfeAssay assay, bool isRuntime = false, CalculatedResult phData = null)
        {
            var validCalibration = AssayHelper.ValidateCalibration(assay, phDataKey);
            phData = phData ?? CalculatePh(assay, validCalibration, isRuntime);
            return CalculatePpEcar(assay, phData.DataMatrix, validCalibration, isRuntime);
        }

        /// <summary>
        /// Builds one row per tick, from tick 0 up to the tick count, and one DataPoint per well in
        /// each row. Later methods read the matrix as [tick][well], which matches this order.
        /// </summary>
        private static CalculatedResult CalculatePh(XfeAssay assay, List<bool> validCalibration, bool isRuntime)
        {
            int startTick = 0;

            int lastTick = GetTickCount(assay, isRuntime);

            CalculatedResult result = new CalculatedResult(CalculatedResultType.PH,
                                                           SourceType.Raw, "Time", UnitOfMeasure.Minute, phDataKey, UnitOfMeasure.PH, 
                                                           GetMethodDescription(assay, phDataKey),
                                                           validCalibration);

            int wellCount = assay.Plate.RowCount * assay.Plate.ColumnCount;

            for (int i = startTick; i < lastTick; i++)
            {
                List<DataPoint> dataPoints = GetTickDataPoints(assay, wellCount, i);
                result.AddData(dataPoints);
            }

            return result;
        }

        /// <summary>
        /// Calculates the ECAR values.
        /// </summary>
        /// <param name="assay">The assay to calculate.</param>
        /// <param name="phData">The pH data for the assay.</param>
        /// <returns>A Calculated Result if successful; null otherwise.</returns>
        private static CalculatedResult CalculateEcar(XfeAssay assay, List<List<DataPoint>> phData, List<bool> validCalibration, bool isRuntime = false)
        {
            int tickCount = GetTickCount(assay, isRuntime);
            int rateCount = GetRateCount(assay, isRuntime);
            // A slope needs at least two ticks, so fewer than two returns null and no rate is
            // produced.
            if (tickCount < 2)
            {
                return null;
            }

            CalculatedResult result = new CalculatedResult(CalculatedResultType.ECAR,
                                                           SourceType.Raw, "Time", UnitOfMeasure.Minute, ecarDataKey, UnitOfMeasure.mPHperMin, 
                                                           GetMethodDescription(assay, ecarDataKey),
                                                           validCalibration);

            // Every x value in the rate results is measured in minutes from this t0.
            TimeSpan t0 = AssayHelper.GetT0(assay);

            // A span whose trimmed window turns out empty yields null and is skipped, so the
            // result can have fewer rows than rateCount.
            for (int rateIndex = 0; rateIndex < rateCount; rateIndex++)
            {
                List<DataPoint> rateData = GetEcarRateData(assay, phData, rateIndex, t0, isRuntime);
                if (rateData != null)
                {
                    result.AddData(rateData);
                }
            }

            return result;
        }

        /// <summary>
        /// Calculates the Point to Point ECAR values.
        /// </summary>
        /// <param name="assay">The assay to calculate.</param>
        /// <param name="phData">The pH data for the assay.</param>
        /// <returns>A Calculated Result if successful; null otherwise.</returns>
        private static CalculatedResult CalculatePpEcar(XfeAssay assay, List<List<DataPoint>> phData, List<bool> validCalibration, bool isRuntime)
        {
            int tickCount = GetTickCount(assay, isRuntime);
            if (tickCount < 2)
            {
                return null;
            }

            // Every tick is visited below, and GetPointToPointRateData returns null for ticks
            // outside a span's usable window, so only those inside it add rows.
            CalculatedResult result = new CalculatedResult(CalculatedResultType.PPECAR,
                                                           SourceType.Raw, "Time", UnitOfMeasure.Minute, ecarDataKey, UnitOfMeasure.mPHperMin, 
                                                           GetMethodDescription(assay, ppecarDataKey),
                                                           validCalibration);

            int startTickCount = 0;
            int endTickCount = tickCount;
            for (int tickCounter = startTickCount; tickCounter < endTickCount; tickCounter++)
            {
                List<DataPoint> tickData = GetPointToPointRateData(assay, phData, tickCounter);
                if (tickData != null)
                {
                    result.AddData(tickData);
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the usable tick window for one rate span and dispatches to the configured rate
        /// technique; returns null when the window is empty.
        /// </summary>
        private static List<DataPoint> GetEcarRateData(XfeAssay assay, List<List<DataPoint>> data, int rateIndex, TimeSpan t0, bool isRuntime)
        {
            int startTick = assay.AssayDataSet.RateSpans[rateIndex].StartTickIndex;
            int endTick = assay.AssayDataSet.RateSpans[rateIndex].EndTickIndex;
            // The time reported for the rate is the timestamp of the span's middle tick. For
            // example, start 3 and end 8 gives tick (3+8)/2 = 5.
            TimeSpan rateTime = assay.AssayDataSet.PlateTickDataSets[(startTick + endTick) / 2].TimeStamp;
            int rateOffset = assay.AssayDataSet.pHDataModifiers.RateModifier.Offset;
			int rateStart = GetRateFirstTick(assay, rateIndex, rateOffset, isRuntime);
            int rateEnd = GetRateLastTick(assay, rateIndex, isRuntime);
            int plateStart = assay.AssayDataSet.pHDataModifiers.Plate.StartTicks;
            int plateEnd = assay.AssayDataSet.pHDataModifiers.Plate.StopTicks;
            // The plate modifiers trim ticks from both ends of the window. For example, rateStart
            // 2 and rateEnd 9 with StartTicks 1 and StopTicks 2 leave the window 3..7.
            rateEnd -= plateEnd;
            rateStart += plateStart;
            if (rateStart >= rateEnd)
            {
                return null;
            }

            List<DataPoint> rateData = null;
            // Note the argument order below: the end tick goes to tick2 and the start tick to
            // tick1. Any technique other than these leaves rateData null, so the span is skipped.
            switch (assay.AssayDataSet.pHDataModifiers.RateModifier.Technique)
            {
                case RateTechnique.TwoPoint:
                    rateData = CalculateEcarUsingTwoPoint(assay, data, rateEnd, rateStart, rateTime, t0, rateIndex);
                    break;
                case RateTechnique.LineFit:
                case RateTechnique.LineFitDelta:
                    rateData = CalculateEcarUsingLineFit(assay, data, rateEnd, rateStart, rateTime, t0, rateIndex);
                    break;
                default:
                    break;
            }
            return rateData;
        }

        private static List<DataPoint> CalculateEcarUsingTwoPoint(XfeAssay assay, List<List<DataPoint>> phData, int tick2, int tick1, TimeSpan rateTime, TimeSpan t0, int rateIndex)
        {
            int numAverage = 1;
            // Averaging over Average ticks at each end is used only when the window is wide
            // enough. For example, Average 3 with tick1 10 and tick2 20: 10 >= 5, so the ends move
            // inward by 1 to 11 and 19, and ticks 11..13 and 17..19 are averaged. A narrower
            // window falls back to single endpoints.
            if (tick2 - tick1 >= 2 * assay.AssayDataSet.pHDataModifiers.RateModifier.Average - 1)
            {
                tick2 -= (assay.AssayDataSet.pHDataModifiers.RateModifier.Average - 1) / 2;
                tick1 += (assay.AssayDataSet.pHDataModifiers.RateModifier.Average - 1) / 2;
                numAverage = assay.AssayDataSet.pHDataModifiers.RateModifier.Average;
            }

            List<DataPoint> ecarData = new List<DataPoint>();
            AnalyteCalibration calib = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[phDataKey];
            for (int wellIndex = 0; wellIndex < assay.Plate.RowCount * assay.Plate.ColumnCount; wellIndex++)
            {
                // tick1 + numAverage/2 and tick2 - numAverage/2 are the centre ticks of the two
                // averaged groups (12 and 18 in the example above). Each well's own timestamps
                // give the elapsed minutes t between them.
                TimeSpan timeStamp1 = assay.AssayDataSet.PlateTickDataSets[tick1 + numAverage / 2].AnalyteDataSetsByAnalyteName[phDataKey].TimeStamps[wellIndex];
                TimeSpan timeSpan = assay.AssayDataSet.PlateTickDataSets[tick2 - numAverage / 2].AnalyteDataSetsByAnalyteName[phDataKey].TimeStamps[wellIndex] - timeStamp1;
                double t = timeSpan.TotalMinutes;

                double resultValue = GetEcarValue(phData, tick2, tick1, numAverage, wellIndex, t);

                // timeSpan is reused here: the point's x value becomes the span's middle time
                // relative to t0, not the averaging interval.
                timeSpan = rateTime - t0;
                bool validCalib = true;

                // A faulty LED calibration marks the point invalid, but its value is still
                // computed and added.
                if (calib.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, wellIndex)][AssayHelper.ColumnIndexFromWellIndex(assay, wellIndex)] == CalibrationQuality.Faulty)
                {
                    validCalib = false;
                }

                DataPoint ecarDataPoint = new DataPoint(wellIndex, rateIndex, timeSpan.TotalMinutes, resultValue, 0.0, 0.0, -1.0, "", validCalib);
                ecarData.Add(ecarDataPoint);
            }
            return ecarData;
        }

        /// <summary>
        /// Fits a least-squares line to each well's pH across tick1..tick2 and reports the negated
        /// slope in mpH per minute. The slope stays 0 when the window is empty or the fit is
        /// degenerate.
        /// </summary>
        private static List<DataPoint> CalculateEcarUsingLineFit(XfeAssay assay, List<List<DataPoint>> phData, int tick2, int tick1, TimeSpan rateTime, TimeSpan t0, int rateIndex)
        {
            List<DataPoint> ecarData = new List<DataPoint>();

            AnalyteCalibration calib = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[phDataKey];
            for (int wellIndex = 0; wellIndex < assay.Plate.RowCount * assay.Plate.ColumnCount; wellIndex++)
            {
                double xy = 0;
                double x = 0;
                double y = 0;
                double x2 = 0;
                double n = 0;
                double phd1 = 0;
                double a1 = 0;

                if (tick2 > tick1)
                {
                    for (int tickIterator = tick1; tickIterator <= tick2; tickIterator++)
                    {
                        // pH is scaled by 1000 to mpH, so the slope comes out in mpH per minute.
                        // Timestamps are taken relative to t0, which shifts x but does not change
                        // the slope.
                        double phd2 = phData[tickIterator][wellIndex].Data2;
                        TimeSpan timeSpan = assay.AssayDataSet.PlateTickDataSets[tickIterator].AnalyteDataSetsByAnalyteName[phDataKey].TimeStamps[wellIndex] - t0;
                        double timeStamp = timeSpan.TotalMinutes;
                        phd2 *= 1000.0;
                        // The first tick's value is the reference that LineFitDelta compares each
                        // later tick against.
                        if (tickIterator == tick1)
                        {
                            phd1 = phd2;
                        }

                        // With LineFitDelta, the fit stops at the first tick whose mpH differs
                        // from the first tick's by at least Delta. Only the ticks before it are
                        // used.
                        if ((assay.AssayDataSet.pHDataModifiers.RateModifier.Technique == RateTechnique.LineFitDelta) && System.Math.Abs(phd2 - phd1) >= assay.AssayDataSet.pHDataModifiers.RateModifier.Delta)
                        {
                            break;
                        }
                        n++;
                        xy += timeStamp * phd2;
                        x += timeStamp;
                        y += phd2;
                        x2 += timeStamp * timeStamp;
                    }

                    // The denominator is zero when no ticks were accumulated or all timestamps are
                    // equal; a1 then stays 0.
                    if ((n != 0) && ((n * x2 - x * x) != 0))
                    {
                        // The slope is negated so that falling pH gives a positive ECAR. For
                        // example, times 0 and 1 with values 7400 and 7390: (2*7390 - 14790)/(2*1
                        // - 1) = -10, so a1 = 10.
                        a1 = -(n * xy - x * y) / (n * x2 - x * x);
                    }
                }

                TimeSpan rateTimeSpan = rateTime - t0;
                bool validCalib = true;
                if (calib.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, wellIndex)][AssayHelper.ColumnIndexFromWellIndex(assay, wellIndex)] == CalibrationQuality.Faulty)
                {
                    validCalib = false;
                }
                DataPoint ecarDataPoint = new DataPoint(wellIndex, rateIndex, rateTimeSpan.TotalMinutes, a1, 0.0, 0.0, -1.0, "", validCalib);
                ecarData.Add(ecarDataPoint);
            }
            return ecarData;
        }

        /// <summary>
        /// Gets the point-to-point rate data.
        /// </summary>
        /// <param name="assay">The assay to process.</param>
        /// <param name="data">The PH data for the assay.</param>
        /// <param name="tick">The current tick index.</param>
        /// <returns>
        /// A List of DataPoints containing the PP ECAR data if successful; null otherwise.
        /// </returns>
        private static List<DataPoint> GetPointToPointRateData(XfeAssay assay, List<List<DataPoint>> data, int tick)
        {
            // The span index is used to find the window bounds and is also stored as the second
            // field of each DataPoint below.
            int rateSpanCount = GetRateSpanIndexByTickIndex(assay, tick);
            int platePrefix = assay.AssayDataSet.pHDataModifiers.Plate.StartTicks;
            int plateSuffix = assay.AssayDataSet.pHDataModifiers.Plate.StopTicks;
            // The first tick of a pair must lie before the span's end minus the plate suffix, and
            // the next tick must exist in the pH data.
            if (tick >= assay.AssayDataSet.RateSpans[rateSpanCount].EndTickIndex - plateSuffix || tick + 1 >= data.Count)
            {
                return null;
            }
            long rateOffset = assay.AssayDataSet.pHDataModifiers.RateModifier.Offset;

            // If the current tick is in the beginning of the rate, then there is no valid point-2-point value to display.
            if (tick < (assay.AssayDataSet.RateSpans[rateSpanCount].StartTickIndex + rateOffset + platePrefix))
            {
                return null;
            }
            int tick1 = tick;
            int tick2 = tick + 1;
            List<DataPoint> ecarData = new List<DataPoint>();
            TimeSpan t0 = AssayHelper.GetT0(assay);
            AnalyteCalibration calib = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[phDataKey];
            for (int wellIndex = 0; wellIndex < assay.Plate.RowCount * assay.Plate.ColumnCount; wellIndex++)
            {
                TimeSpan timeStamp1 = assay.AssayDataSet.PlateTickDataSets[tick1].AnalyteDataSetsByAnalyteName[phDataKey].TimeStamps[wellIndex];
                TimeSpan timeStamp2 = assay.AssayDataSet.PlateTickDataSets[tick2].AnalyteDataSetsByAnalyteName[phDataKey].TimeStamps[wellIndex];
                TimeSpan timeSpan = timeStamp2 - timeStamp1;
                // The point is placed at the second tick's time relative to t0, while the rate
                // divides by the minutes between the two ticks.
                TimeSpan timeStamp = timeStamp2 - t0;
                double phData1 = data[tick1][wellIndex].Data2;
                double phData2 = data[tick2][wellIndex].Data2;
                double ecarValue = GetPointToPorintEcar(phData1, phData2, timeSpan.TotalMinutes);
                bool validCalib = true;
                if (calib.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, wellIndex)][AssayHelper.ColumnIndexFromWellIndex(assay, wellIndex)] == CalibrationQuality.Faulty)
                {
                    validCalib = false;
                }

                DataPoint ecarDataPoint = new DataPoint(wellIndex, rateSpanCount, timeStamp.TotalMinutes, ecarValue, 0.0, 0.0, -1.0, "", validCalib);
                ecarData.Add(ecarDataPoint);
            }
            return ecarData;
        }

        #endregion

        #region FileLocal_Methods

        /// <summary>
        /// Evaluates the calibration's cubic gain equation at the well's calibration emission,
        /// optionally scaled by the temperature gain correction. Throws ArgumentException when the
        /// pH calibration is missing.
        /// </summary>
        private static double CalculateWellGain(XfeAssay assay, int wellIndex)
        {
            if (!assay.AssayDataSet.AnalyteCalibrationsByAnalyteName.ContainsKey(phDataKey))
            {
                throw new ArgumentException("Missing analyte", "assay");
            }
            
            AnalyteCalibration analyte = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[phDataKey];
            // Wells are numbered row by row. With 12 columns, well 14 is row 1, column 2.
            int rowIndex = wellIndex / assay.Plate.ColumnCount;
            int columnIndex = wellIndex % assay.Plate.ColumnCount;
            double gainLevel = analyte.CalibrationEmissionValues[rowIndex][columnIndex];
            double c1 = analyte.GainEquation.C1;
            double c2 = analyte.GainEquation.C2;
            double c3 = analyte.GainEquation.C3;
            double c4 = analyte.GainEquation.C4;
            double gain = (c1 * System.Math.Pow(gainLevel, 3)) + (c2 * System.Math.Pow(gainLevel, 2)) + (c3 * gainLevel) + c4;
            if (assay.AssayDataSet.pHDataModifiers.DoTemperatureGainCorrection)
            {
                gain *= assay.AssayDataSet.pHDataModifiers.TemperatureGainCorrection;
            }

            return gain;
        }

        private static List<DataPoint> GetTickDataPoints(XfeAssay assay, int wellCount, int tickIndex)
        {
            List<DataPoint> dataPoints = new List<DataPoint>(wellCount);
            TimeSpan t0 = AssayHelper.GetT0(assay);
            int rateIndex = GetRateSpanIndexByTickIndex(assay, tickIndex);
            // An assay default calibration pH of zero is replaced by 7.4 before it is used in
            // GetLevelData.
            double calibrationValue = assay.DefaultCalibrationPH;
            if (System.Math.Abs(calibrationValue) < double.Epsilon)
            {
                calibrationValue = 7.4;
            }
            AnalyteCalibration analyte = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[phDataKey];

            for (int wellIndex = 0; wellIndex < wellCount; wellIndex++)
            {
                // The gain depends only on calibration data, yet it is recalculated for every well
                // on every tick.
                double gain = CalculateWellGain(assay, wellIndex);
                double countDelta = GetCountDelta(assay, wellIndex, tickIndex);
                double level = 0;
                // A zero gain would divide by zero in GetLevelData, so the level stays 0 for that
                // well.
                if (gain != 0)
                {
                    level = GetLevelData(calibrationValue, gain, countDelta);
                }

                bool validCalib = true;
                if (analyte.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, wellIndex)][AssayHelper.ColumnIndexFromWellIndex(assay, wellIndex)] == CalibrationQuality.Faulty)
                {
                    validCalib = false;
                }
                TimeSpan timestamp = assay.AssayDataSet.PlateTickDataSets[tickIndex].AnalyteDataSetsByAnalyteName[phDataKey].TimeStamps[wellIndex] - t0;
                DataPoint dataPoint = new DataPoint(wellIndex, rateIndex, timestamp.TotalMinutes, level, 0.0, 0.0, -1.0, "", validCalib);
                dataPoints.Add(dataPoint);
            }
            return dataPoints;
        }
        
        /// <summary>
        /// Returns the well's calibration emission minus its corrected emission at this tick; the
        /// result is positive when the emission has fallen below the calibration value.
        /// </summary>
        private static double GetCountDelta(XfeAssay assay, int wellIndex, int tickIndex)
        {
            int rowIndex = wellIndex / assay.Plate.ColumnCount;
            int columnIndex = wellIndex % assay.Plate.ColumnCount;
            double corrEmission = assay.AssayDataSet.PlateTickDataSets[tickIndex].AnalyteDataSetsByAnalyteName[phDataKey].CorrectedEmissionValues[wellIndex];
            return assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[phDataKey].CalibrationEmissionValues[rowIndex][columnIndex] - corrEmission;
        }

        /// <summary>
        /// Joins the key, technique, average, delta and offset with no separators, so each result's
        /// description reflects the rate settings used.
        /// </summary>
        private static string GetMethodDescription(XfeAssay assay, string key)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(key);
            sb.Append(assay.AssayDataSet.pHDataModifiers.RateModifier.Technique); 
            sb.Append(assay.AssayDataSet.pHDataModifiers.RateModifier.Average);
            sb.Append(assay.AssayDataSet.pHDataModifiers.RateModifier.Delta);
            sb.Append(assay.AssayDataSet.pHDataModifiers.RateModifier.Offset);  
            return sb.ToString();
        }

        /// <summary>
        /// Averages the numAverage ticks starting at tick1 and the numAverage ticks ending at
        /// tick2, then returns their difference in mpH per minute. For example, 7.40 and 7.38 over
        /// 5 minutes gives 4.
        /// </summary>
        private static double GetEcarValue(List<List<DataPoint>> phData, int tick2, int tick1, int numAverage, int wellIndex, double timeSpan)
        {
            double tmp;
            double phd1 = 0;
            double phd2 = 0;
            int tickIterator = tick1;
            for (; tickIterator < (tick1 + numAverage); tickIterator++)
            {
                tmp = phData[tickIterator][wellIndex].Data2;
                phd1 += tmp;
            }
            phd1 /= numAverage;

            tickIterator = tick2 - numAverage + 1;
            for (; tickIterator <= tick2; tickIterator++)
            {
                tmp = phData[tickIterator][wellIndex].Data2;
                phd2 += tmp;
            }
            phd2 /= numAverage;

            double resultValue = 0;
            // If either average is not positive, the result is 0 instead of a rate.
            if ((phd2 > 0) && (phd1 > 0))
            {
                resultValue = ((phd1 - phd2) * 1000.0) / timeSpan;
            }
            return resultValue;
        }

        /// <summary>
        /// Equivalent to calibrationValue - countDelta / (1000 * gain). For example, calibration
        /// 7.4, gain 2 and countDelta 100 give (7400 - 50)/1000 = 7.35.
        /// </summary>
        private static double GetLevelData(double calibrationValue, double gain, double countDelta)
        {
            countDelta = countDelta / (-1 * gain);
            double level = ((calibrationValue * 1000) + countDelta) / 1000d;
            return level;
        }

        /// <summary>
        /// Falling pH gives a positive rate. For example, 7.40 then 7.39 over 0.5 minutes gives 20
        /// mpH per minute.
        /// </summary>
        private static double GetPointToPorintEcar(double phValue1, double phValue2, double timeSpan)
        {
            return ((phValue1 - phValue2) * 1000.0) / timeSpan;
        }

        #endregion

    }
}
