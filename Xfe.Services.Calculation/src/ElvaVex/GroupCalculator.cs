/*
 * Builds per-group results out of per-well results. Calculate walks each row of the input
 * DataMatrix, skipping empty rows. For each group with at least one well it makes a DataPoint
 * holding the mean of the wells' Data1 and Data2 values, plus a spread chosen by errorType. Each
 * row of group points is then appended to a new result. CalculateCvMeanValues looks at a single
 * row instead and returns a (spread, mean) pair of Data2 for each group.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Helpers;

namespace ElvaVex
{
    public class GroupCalculator
    {
        public static CalculatedResult Calculate(CalculatedResult data, Dictionary<int, List<int>> wellIndicesByWellGroupIndex, ErrorType errorType)
        {
            if (data == null)
            {
                return null;
            }
            // The result copies the type, variable names, units, method description and
            // calibration flag from the input, but its source is GroupCalculation.
            var calculatedResultSet = new CalculatedResult(data.CalculatedResultType, SourceType.GroupCalculation, data.Var1Name, data.Var1UnitOfMeasure, data.Var2Name, data.Var2UnitOfMeasure, data.MethodDescription, data.ValidCalibration);

            foreach (var row in data.DataMatrix)
            {
                // Empty rows add nothing to the result, and this also lets ProcessWellGroup read
                // the row's first point safely.
                if (row.Count == 0)
                {
                    continue;
                }

                var groupDataPoints = new List<DataPoint>();

                foreach (var wellGroupIndex in wellIndicesByWellGroupIndex.Keys)
                {
                    // Well indices are used as positions in the row, so an index at or beyond
                    // row.Count throws ArgumentOutOfRangeException.
                    var wellGroupDataList = ProcessWellGroup(wellIndicesByWellGroupIndex[wellGroupIndex], row, wellGroupIndex, errorType);

                    if (wellGroupDataList != null)
                    {
                        groupDataPoints.Add(wellGroupDataList);
                    }
                }

                ProcessResultData(calculatedResultSet, groupDataPoints);
            }

            return calculatedResultSet;
        }

        public static List<Tuple<double, double>> CalculateCvMeanValues(CalculatedResult resultData,
                                                                         Dictionary<int, List<int>> wellGroups,
                                                                         int measurementPeriod, ErrorType errorType)
        {
            var cvMeanList = new List<Tuple<double, double>>();
            if (resultData == null)
            {
                return cvMeanList;
            }

            if (measurementPeriod < 0)
            {
                return cvMeanList;
            }

            // Guards the row lookup below: with 3 rows, a measurementPeriod of 3 returns an empty
            // list.
            if (resultData.DataMatrix.Count <= measurementPeriod)
            {
                return cvMeanList;
            }

            var currentRow = resultData.DataMatrix[measurementPeriod];

            foreach (var wellsInGroup in wellGroups.Values)
            {
                // Wells are matched here by SeriesID, unlike ProcessWellGroup, which uses list
                // positions. Groups appear in the dictionary's Values order.
                var yVals = currentRow.Where(dataPoint => wellsInGroup.Contains(dataPoint.SeriesID))
                                                     .Select(dataPoint => dataPoint.Data2).ToList();
                var avgBss = MathExtensions.Average(yVals);
                double cvBss = 0;

                // Any errorType other than the two handled cases leaves the spread at 0.
                switch (errorType)
                {
                    case (ErrorType.NoError):
                        cvBss = 0;
                        break;
                    case (ErrorType.StandardDeviation):
                        cvBss = yVals.StandardDeviation();
                        break;
                    case (ErrorType.StandardErrorOfMean):
                        cvBss = yVals.StandardErrorOfMean();
                        break;
                }

                // Item1 holds the spread and Item2 holds the mean.
                cvMeanList.Add(new Tuple<double, double>(cvBss, avgBss));
            }

            return cvMeanList;
        }

        private static DataPoint ProcessWellGroup(List<int> wellIndices, List<DataPoint> dataMatrix, int wellGroupIndex, ErrorType errorType)
        {
            var intensityValues = wellIndices.Select(wellIndex => dataMatrix[wellIndex].Data1).ToList();

            var lifetimeValues = wellIndices.Select(wellIndex => dataMatrix[wellIndex].Data2).ToList();

            // A group with no wells returns null, and Calculate leaves it out of the row.
            if (intensityValues.Count <= 0)
            {
                return null;
            }

            var avgIntensity = MathExtensions.Average(intensityValues);

            var seIntensity = 0.0;

            var avgLifetime = MathExtensions.Average(lifetimeValues);

            var seLifetime = 0.0;

            // NoError, or any other value, leaves both spreads at 0.
            switch (errorType)
            {
                case ErrorType.StandardDeviation:
                    seIntensity = intensityValues.StandardDeviation();

                    seLifetime = lifetimeValues.StandardDeviation();

                    break;

                case ErrorType.StandardErrorOfMean:
                    seIntensity = intensityValues.StandardErrorOfMean();

                    seLifetime = lifetimeValues.StandardErrorOfMean();

                    break;
            }

            // The group point takes its measurement period from the row's first point.
            var measurementPeriod = dataMatrix[0].MeasurementPeriod;

            return new DataPoint(
                wellGroupIndex,
                measurementPeriod,
                avgIntensity,
                avgLifetime,
                seIntensity,
                seLifetime,
                -1,
                "",
                true,
                false);
        }

        private static void ProcessResultData(CalculatedResult calculatedResultSet, List<DataPoint> groupDataPoints)
        {
            // AddData receives a fresh copy of the list rather than the caller's list.
            var dataPoints = new List<DataPoint>(groupDataPoints);

            calculatedResultSet.AddData(dataPoints);
        }
    }
}
