/*
 * Holds per-well long readings: one dark array each for sample and reference, sized by well count,
 * plus growable lists of reading arrays.
 */
using System.Collections.Generic;

namespace ZProbesTest
{
    public struct AlTestData
    {
        public long[] DarkData;
        public long[] RefDarkData;
        public List<long[]> Data;
        public List<long[]> RefData;

        /// <summary>
        /// Only this constructor allocates; a default instance leaves all four fields null.
        /// </summary>
        public AlTestData(int numWells)
        {
            this.DarkData = new long[numWells];
            this.RefDarkData = new long[numWells];
            this.Data = new List<long[]>();
            this.RefData = new List<long[]>();
        }
    }
}
