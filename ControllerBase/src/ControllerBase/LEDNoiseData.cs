/*
 * Holds rows of per-channel long readings and computes, for each channel index, the sample
 * standard deviation across all rows into StdDev.
 */
using System;
using System.Collections.Generic;

namespace ControllerBase
{
    public class LEDNoiseData
    {
        /// <summary>
        /// Each inner list is one reading with one value per channel; every row needs at least as
        /// many entries as the first row.
        /// </summary>
        public List<List<long>> Data;
        public List<TimeSpan> Time;
        public List<double> StdDev;
        public int RowId;

        public LEDNoiseData(int id)
        {
            Data = new List<List<long>>();
            Time = new List<TimeSpan>();
            StdDev = new List<double>();
            RowId = id;

    }

        public void DoStatistics()
        {
            StdDev.Clear();
            // With no readings, StdDev is left empty.
            if (Data.Count == 0) return;
            int channelCount = Data[0].Count;
            for (int i = 0; i < channelCount; i++)
            {
                double sum = 0;
                double sumSq = 0;
                double readingCount = 0;
                double variance = 0;
                double stddev = 0;
                for (int j = 0; j < Data.Count; j++)
                {
                    sum += Data[j][i];
                    sumSq += Data[j][i] * Data[j][i];
                    readingCount += 1;
                }
                if (readingCount > 1)
                {
                    // Sample variance with an n-1 divisor, e.g. readings 2 and 4:
                    // (2*20-36)/(2*1)=2.
                    variance = (readingCount * sumSq - sum * sum) / (readingCount * (readingCount - 1));
                }
                // A single reading or a variance at or below zero gives 0.
                if (variance > 0.0) stddev = Math.Sqrt(variance);
                else stddev = 0;
                StdDev.Add(stddev);
            }

        }
    }
}
