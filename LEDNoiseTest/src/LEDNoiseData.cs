/*
 * Holds repeated readings for one row and computes, for each position, the sample standard
 * deviation across all readings into StdDev.
 */
using System;
using System.Collections.Generic;

public class LEDNoiseData
{
    /// <summary>
    /// Each inner list is one reading; DoStatistics takes the number of positions from the first.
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

        if (Data.Count == 0)
        {
            return;
        }

        int rows = Data[0].Count;

        for (int r = 0; r < rows; r++)
        {
            double sum = 0;
            double sum2 = 0;
            double n = 0;
            double var = 0;

            double sd = 0;

            for (int v = 0; v < Data.Count; v++)
            {
                sum += Data[v][r];
                sum2 += Data[v][r] * Data[v][r];
                n++;
            }

            if (n > 1)
            {
                // Sample variance from running sums: readings 2 and 4 give (2·20−36)/(2·1)=2, so
                // sd≈1.414.
                var = ((n * sum2) - (sum * sum)) / (n * (n - 1));
            }

            // Rounding can leave a near-zero variance slightly negative; a single reading leaves
            // it at zero.
            if (var > 0)
            {
                sd = (double)Math.Sqrt(var);
            }
            else
            {
                sd = 0;
            }

            StdDev.Add(sd);
        }
    }
}
