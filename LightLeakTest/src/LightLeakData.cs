/*
 * Computes per-channel and whole-plate statistics for one set of well readings and flags wells
 * outside limits set from the plate average. The caller fills Data and DataPass in row-major
 * order, then calls CalculateStatistics, which rebuilds the channel lists, Average, the limits and
 * PrctDiffData on each call. A channel is a column of wells, or a row when the plate has 24 wells.
 */
using System;
using System.Collections.Generic;

namespace LightLeakTest
{
    public class LightLeakData
    {
        public string Name;
        public double Average;
        public double LowLimit;
        public double HighLimit;

        /// <summary>
        /// Indexed as Row * NumColumns + Col; CalculateStatistics reads it but never clears it.
        /// </summary>
        public List<double> Data;
        public List<double> PrctDiffData;
        /// <summary>
        /// Needs one entry per well before CalculateStatistics runs, since that method only sets
        /// entries to false.
        /// </summary>
        public List<bool> DataPass;
        public List<double> ChAverage;
        public List<double> ChSD;
        public List<double> ChDiff;
        public List<double> ChCV;

        /// <summary>
        /// Once a 24-well call sets this to false, later calls leave it false.
        /// </summary>
        public bool VerticalChannel;

        public LightLeakData(string name)
        {
            Name = name;
            ChAverage = new List<double>();
            ChSD = new List<double>();
            ChDiff = new List<double>();
            ChCV = new List<double>();
            Data = new List<double>();
            PrctDiffData = new List<double>();
            DataPass = new List<bool>();
            VerticalChannel = true;
        }

        public void CalculateStatistics(int NumWells, int NumChannels, int NumRows, int NumColumns, double LowThreshold, double HighThreshold)
        {
            ChAverage.Clear();
            ChSD.Clear();
            ChDiff.Clear();
            ChCV.Clear();
            PrctDiffData.Clear();
            Average = 0;
            if (NumWells == 24)
            {
                VerticalChannel = false;
            }
            //Initialize list
            for (int i = 0; i < NumChannels; i++)
            {
                ChAverage.Add(0);
                ChSD.Add(0);
                ChDiff.Add(0);
                ChCV.Add(0);
            }

            // In this pass ChAverage holds each channel's sum and ChCV its sum of squares until
            // the next loop converts them. NumChannels must cover NumColumns, or NumRows for row
            // channels.
            for (int Row = 0; Row < NumRows; Row++)
            {
                for (int Col = 0; Col < NumColumns; Col++)
                {
                    int Index = Row * NumColumns + Col;
                    if (VerticalChannel)
                    {
                        ChAverage[Col] += Data[Index];
                        ChCV[Col] += Data[Index] * Data[Index];
                    }
                    else
                    {
                        ChAverage[Row] += Data[Index];
                        ChCV[Row] += Data[Index] * Data[Index];
                    }
                    Average += Data[Index];
                }
            }
            // The sum is divided by NumWells, so this is the plate mean only when NumWells equals
            // NumRows * NumColumns.
            Average /= NumWells;

            for (int i = 0; i < NumChannels; i++)
            {
                int Num;
                if (VerticalChannel)
                {
                    Num = NumRows;
                }
                else
                {
                    Num = NumColumns;
                }
                // Sample variance from sum and sum of squares: readings 2 and 4 give (2*20 -
                // 36)/(2*1) = 2, so SD is about 1.414. With Num 1 this is 0/0, which fails the > 0
                // test and becomes 0.
                ChSD[i] = (Num * ChCV[i] - ChAverage[i] * ChAverage[i]) / (Num * (Num - 1));
                if (ChSD[i] > 0)
                {
                    ChSD[i] = Math.Sqrt(ChSD[i]);
                }
                else
                {
                    ChSD[i] = 0;
                }
                ChAverage[i] /= Num;
                ChCV[i] = ChSD[i] / ChAverage[i];
                // A plate mean of 100 and a channel mean of 125 give 1 - 0.8 = 0.2.
                ChDiff[i] = 1 - Average / ChAverage[i];
            }
            // With Average 100 and LowThreshold 0.8, LowLimit is 80.
            LowLimit = Average * LowThreshold;
            HighLimit = Average * HighThreshold;
            //Calculate the % deviation against Average of the Entire Plate
            for (int Row = 0; Row < NumRows; Row++)
            {
                for (int Col = 0; Col < NumColumns; Col++)
                {
                    // Each well's percent deviation is signed: a reading of 110 against a mean of
                    // 100 gives 10.
                    int Index = Row * NumColumns + Col;
                    // PrctDiffData is cleared at the start of each call and rebuilt here.
                    PrctDiffData.Add((Data[Index] - Average) / Average * 100);
                    if (Data[Index] < LowLimit || Data[Index] > HighLimit)
                    {
                        DataPass[Index] = false;
                    }
                }
            }

        }

    }
}
