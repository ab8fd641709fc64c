/*
 * Averages repeated readings within each burst into one value per position, then fits a
 * least-squares line of those averages against each burst's time to give one slope per position,
 * with the sign flipped. RowData.DoStatistics first recomputes every burst's averages and time, so
 * the fit always uses fresh values.
 */
using System.Collections.Generic;

namespace LEDDriftTest
{
    public class RowDataBurst
    {
        public List<List<long>> Data;
        public List<System.TimeSpan> Time;
        public List<long> Average;
        public System.TimeSpan AverageTime;

        public RowDataBurst()
        {
            Data = new List<List<long>>();
            Time = new List<System.TimeSpan>();
            Average = new List<long>();
        }

        public void DoStatistics()
        {
            Average.Clear();
            if (Data.Count == 0) { return; }

            // The first reading sets the column count, so every other reading needs at least that
            // many values. Integer division truncates: readings 3 and 4 average to 3.
            int maxInts = Data[0].Count;
            for (int i = 0; i < maxInts; ++i)
            {
                long sum = 0;
                for (int j = 0; j < Data.Count; ++j) { sum += Data[j][i]; }
                sum = (long)(sum / Data.Count);
                Average.Add(sum);
            }
            // The burst's first timestamp stands for the whole burst, so Time must be non-empty
            // whenever Data is.
            AverageTime = Time[0];
        }
    }

    public class RowData
    {
        public int ID;
        public List<RowDataBurst> Data;
        public List<double> Slope;

        public RowData(int iD)
        {
            ID = iD;
            Data = new List<RowDataBurst>();
            Slope = new List<double>();
        }

        // Do Least Squares
        public void DoStatistics()
        {
            foreach (RowDataBurst data in Data) { data.DoStatistics(); }
            Slope.Clear();
            if (Data.Count == 0) { return; }

            // Every burst needs at least as many averages as the first.
            int maxBytes = Data[0].Average.Count;
            for (int s = 0; s < maxBytes; s++)
            {
                double B = 0; double T = 0; double Pj = 0;
                double T2 = 0; double n = 0;

                foreach (RowDataBurst data in Data)
                {
                    Pj += data.Average[s];
                    double t = data.AverageTime.TotalSeconds;
                    B += t * data.Average[s];
                    T += t;
                    T2 += t * t;
                    n += 1;
                }

                double m = 0;
                // With fewer than two bursts, or all burst times equal, the denominator is zero
                // and the slope stays 0.
                if (n != 0 && ((n * T2) - (T * T)) != 0)
                {
                    // Example: times 0 and 10 s with averages 100 and 80 give
                    // (1600-1800)/(200-100) = -2, negated to 2, so falling readings yield positive
                    // slopes.
                    m = -1.0 * ((n * B) - (T * Pj)) / ((n * T2) - (T * T));
                }

                Slope.Add(m);
            }
        }
    }
}
