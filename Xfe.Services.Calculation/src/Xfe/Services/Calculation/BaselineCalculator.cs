/*
 * Rewrites Data2 of a calculated result in place against a baseline and returns that same
 * instance. Calculate picks one of two schemes. Rate mode reads baseline values from one
 * measurement row and corrects each well against its own value there. Plane mode averages chosen
 * wells within every row and corrects the other wells against that row's average. Both modes set
 * background wells to 100.
 */
using System.Collections.Generic;
using System;
using System.Linq;

using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.Calculation
{
    public class BaselineCalculator
    {
        public static CalculatedResult Calculate(CalculatedResult data, BaselineMode baselineMode, List<int> baseLineIndices, List<int> backgroundWellIndices)
        {
            // An empty index list, or any other mode, leaves the data untouched.
            if (baseLineIndices.Count > 0 && baselineMode == BaselineMode.Rate)
            {
                BaselineRateCalculator(data, baseLineIndices, backgroundWellIndices);
            }
            else if (baseLineIndices.Count > 0 && baselineMode == BaselineMode.Plane)
            {
                BaselineGroupCalculator(data, baseLineIndices, backgroundWellIndices);
            }

            return data;
        }

        private static void BaselineRateCalculator(CalculatedResult data, List<int> baseLineIndices, List<int> backgroundWellIndices)
        {
            // In Rate mode the indices select measurement rows of DataMatrix, and only the first
            // one is read, keyed by SeriesID. A repeated SeriesID in that row makes Add throw.
            var baseLineValues = new Dictionary<int, double>();
            foreach (var dp in data.DataMatrix[baseLineIndices[0]])
            {
                baseLineValues.Add(dp.SeriesID, dp.Data2);
            }

            foreach (var dps in data.DataMatrix)
            {
                foreach (var dp in dps)
                {
                    if (backgroundWellIndices.Contains(dp.SeriesID))
                    {
                        // Background wells are forced to 100 and are not passed through
                        // BaselineCorrection.
                        dp.Data2 = 100;
                    }
                    else if (baseLineValues.Keys.Contains(dp.SeriesID))
                    {
                        // The baseline row itself is corrected too, but its values were captured
                        // beforehand, so every row is compared with the originals.
                        double baseLineValue = MathExtensions.BaselineCorrection(dp.Data2, baseLineValues[dp.SeriesID]);
                        dp.Data2 = baseLineValue;
                    }
                }
            }
        }

        private static void BaselineGroupCalculator(MIRONO.Client.Domain.Assay.Data.CalculatedResult data, List<int> baseLineIndices, List<int> backgroundWellIndices)
        {
            foreach (var dps in data.DataMatrix)
            {
                // Here the indices are SeriesIDs. The average is taken before the loop overwrites
                // baseline wells with 100; for example, baseline wells at 40 and 60 give 50 for
                // this row. A row with no baseline well makes Average throw.
                var baseLineValue = dps.Where(dp => baseLineIndices.Contains(dp.SeriesID)).Average(dp => dp.Data2);
                foreach (var dp in dps)
                {
                    if (backgroundWellIndices.Contains(dp.SeriesID))
                    {
                        dp.Data2 = 100;
                    }
                    else if (baseLineIndices.Contains(dp.SeriesID))
                    {
                        dp.Data2 = 100;
                    }
                    else
                    {
                        double data2 = MathExtensions.BaselineCorrection(dp.Data2, baseLineValue);
                        dp.Data2 = data2;
                    }
                }
            }
        }
    }
}
