/*
 * Turns raw per-well results into background-corrected, normalized values in a new
 * CalculatedResult built from the input. Calculate walks either every measurement row or one
 * chosen index. For each well in range it calls ProcessWell, which subtracts the row's mean
 * background and then divides by the well's normalization value. Validity is recomputed per point,
 * so wells with a zero normalization value drop out. Finished rows are written back into the new
 * result by index, and a static lock lets only one calculation run at a time across all callers.
 */
namespace Xfe.Services.Calculation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using MIRONO.Client.Domain;
    using MIRONO.Client.Domain.Assay.Data;
    using MIRONO.Infrastructure.Helpers;

    public class WellCalculator
    {
        private static readonly object CalculatorLock = new object();

        public static CalculatedResult Calculate(CalculatedResult rawData, int wellCount, List<double> normalizationValues, double normalizationFactor, List<int> backgroundWellIndices, int measuerement = -1)
        {
            // Built from rawData. Processed rows later replace or extend its DataMatrix, while
            // rows that are not processed stay as the constructor left them.
            var resultData = new CalculatedResult(rawData);
            lock (CalculatorLock)
            {
                var data = new Dictionary<int, List<DataPoint>>();
                // Decided once for the whole call, from the result type and the background list.
                bool isBackgroundCorrectionRequired = IsBackgroundCorrectionRequired(rawData, backgroundWellIndices);
                var start = 0;
                var end = rawData.DataMatrix.Count;
                // A non-negative index limits the loop to that one row. An index past the end
                // yields no points, so the result comes back exactly as constructed.
                if (measuerement >= 0)
                {
                    start = measuerement;
                    end = measuerement + 1;
                }
                for (var measurementIndex = start; measurementIndex < end; measurementIndex++)
                {
                    // process wells
                    var wellDataPoints = new List<DataPoint>();

                    double backgroundValue = 0;

                    try
                    {
                        if (rawData.DataMatrix != null && (rawData.DataMatrix.Count > measurementIndex))
                        {
                            // get background correction value
                            if (isBackgroundCorrectionRequired)
                            {
                                // One mean per measurement row, shared by every well in that row.
                                backgroundValue = GetBackgroundValue(rawData.DataMatrix[measurementIndex], backgroundWellIndices);
                            }
                            // Only the first wellCount positions are read; a shorter row yields
                            // fewer points.
                            for (var wellIndex = 0; wellIndex < wellCount; wellIndex++)
                            {
                                try
                                {
                                    var measurementDataPoints = rawData.DataMatrix[measurementIndex];
                                    if (measurementDataPoints != null && measurementDataPoints.Count > wellIndex)
                                    {
                                        var includeMeasurement = measurementDataPoints[wellIndex].Valid;
                                        // This check needs only an entry at this position, while
                                        // ProcessWell normalizes only when the list length equals
                                        // wellCount. A short list can therefore mark a point
                                        // invalid without scaling it.
                                        if (normalizationValues != null && normalizationValues.Count > wellIndex)
                                        {
                                            // A zero normalization value marks a non-background
                                            // well invalid. This check runs whenever the list has
                                            // an entry for the well, indexing it by well number.
                                            if (normalizationValues[wellIndex] == 0 && (backgroundWellIndices == null || !backgroundWellIndices.Contains(wellIndex)))
                                            {
                                                includeMeasurement = false;
                                            }
                                        }
                                        var processedWell = ProcessWell(
                                            measurementDataPoints,
                                            normalizationValues,
                                            normalizationFactor,
                                            backgroundWellIndices,
                                            wellIndex,
                                            isBackgroundCorrectionRequired,
                                            backgroundValue,
                                            wellCount);
                                        try
                                        {
                                            // Time (Data1) and the measurement period are carried
                                            // over; only Data2 and Valid are recomputed.
                                            var dataPoint = new DataPoint
                                            {
                                                SeriesID = wellIndex,
                                                Data1 = measurementDataPoints[wellIndex].Data1,
                                                Data2 = processedWell,
                                                MeasurementPeriod = measurementDataPoints[wellIndex].MeasurementPeriod,
                                                Valid = includeMeasurement
                                            };

                                            wellDataPoints.Add(dataPoint);
                                        }
                                        catch (Exception ex)
                                        {
                                            // Each catch writes the exception to the console and
                                            // rethrows, so any failure ends the whole call, and
                                            // the lock is released as the exception leaves it.
                                            Console.WriteLine(ex);
                                            throw;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex);
                                    throw;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        throw;
                    }
                    try
                    {
                        // Rows that produced no points are left out, so UpdateResults never
                        // touches their slots.
                        if (wellDataPoints.Count > 0)
                        {
                            data.Add(measurementIndex, wellDataPoints);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        throw;
                    }
                }

                // update the results
                try
                {
                    foreach (var index in data.Keys)
                    {
                        UpdateResults(resultData, index, data[index]);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    throw;
                }
            }

            return resultData;
        }

        private static bool IsBackgroundCorrectionRequired(
            CalculatedResult resultData,
            IEnumerable<int> backgroundWellIndices)
        {
            var isBackgroundCorrectionRequired = false;
            // Only O2Rate and PPO2Rate results get background subtraction, and only when at least
            // one background well is given.
            if (backgroundWellIndices != null && backgroundWellIndices.Any())
            {
                isBackgroundCorrectionRequired = resultData != null && (resultData.CalculatedResultType
                    == CalculatedResultType.O2Rate ||
                    resultData.CalculatedResultType == CalculatedResultType.PPO2Rate);
            }

            return isBackgroundCorrectionRequired;
        }

        private static double GetBackgroundValue(List<DataPoint> data, List<int> backgroundWellIndices)
        {
            var backgroundValue = 0.0;
            var count = 0;
            // Background indices are positions in the row, not SeriesIDs; an index past the row's
            // end throws.
            foreach (var backgroundWellIndex in backgroundWellIndices)
            {
                backgroundValue += data[backgroundWellIndex].Data2;
                count++;
            }

            // An empty list returns 0; background values 10 and 30 give 20.
            if (count > 0)
            {
                backgroundValue /= count;
            }
            return backgroundValue;
        }

        private static void UpdateResults(
            CalculatedResult resultSet,
            int dataIndex,
            List<DataPoint> wellDataPoints)
        {
            // An index past the end is appended rather than placed there, so with 5 rows, index 7
            // ends up at position 5.
            if (dataIndex >= resultSet.DataMatrix.Count)
            {
                resultSet.AddData(wellDataPoints);
                return;
            }

            resultSet.DataMatrix[dataIndex] = wellDataPoints;
        }

        private static double ProcessWell(
            List<DataPoint> dataPoints,
            List<double> normalizationValues,
            double normalizationFactor,
            List<int> backgroundWellIndices,
            int wellIndex,
            bool isBackgroundCorrectionRequired,
            double backgroundValue,
            int wellCount)
        {
            var wellValue = dataPoints[wellIndex].Data2;
            // Background is subtracted before normalization. For example, 120 with background 20
            // becomes 100, and with normalization value 50 and factor 10 it becomes 100 / 50 * 10
            // = 20.
            if (isBackgroundCorrectionRequired)
            {
                wellValue = GetBackgroundCorrectedWellValue(backgroundWellIndices, wellIndex, backgroundValue, wellValue);
            }

            if (normalizationValues != null && normalizationValues.Count == wellCount)
            {
                wellValue = NormalizeWellValue(normalizationValues, normalizationFactor, wellIndex, wellValue);
            }
            return wellValue;
        }

        private static double NormalizeWellValue(
            List<double> normalizationValues,
            double normalizationFactor,
            int wellIndex,
            double wellValue)
        {
            // A near-zero normalization value yields 0 instead of dividing, and a factor of zero
            // or less skips the scaling.
            if (Math.Abs(normalizationValues[wellIndex]) < double.Epsilon)
            {
                wellValue = 0;
            }
            else
            {
                wellValue /= normalizationValues[wellIndex];

                if (normalizationFactor > 0)
                {
                    wellValue *= normalizationFactor;
                }
            }

            return wellValue;
        }

        private static double GetBackgroundCorrectedWellValue(
            List<int> backgroundWellIndices,
            int wellIndex,
            double backgroundValue,
            double wellValue)
        {
            wellValue -= backgroundValue;
            // Background wells themselves end at 0, whatever the subtraction gave.
            if (backgroundWellIndices.Contains(wellIndex))
            {
                wellValue = 0;
            }

            return wellValue;
        }

        private static double GetBaselineCorrectedWellValue(
            List<double> baseLineDataPoints,
            List<int> backgroundWellIndices,
            List<double> normalizationValues,
            double normalizationFactor,
            int wellIndex,
            double wellValue)
        {
            if (backgroundWellIndices.Contains(wellIndex))
            {
                return 100;
            }

            var baseLine = baseLineDataPoints[wellIndex];
            if (backgroundWellIndices.Count > 0)
            {
                var bkgrBaseLine = MathExtensions.Average(backgroundWellIndices.Select(backgroundWell => baseLineDataPoints[backgroundWell]).ToList());
                baseLine -= bkgrBaseLine;
            }

            if (normalizationValues != null && normalizationValues.Count > 0)
            {
                baseLine = NormalizeWellValue(normalizationValues, normalizationFactor, wellIndex, baseLine);
            }

            return wellValue.BaselineCorrection(baseLine);
        }
    }
}
