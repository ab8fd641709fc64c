/*
 * Holds one timestamped sample of oxygen data as a set of flat value lists plus scalar readings,
 * all sized by the row and column counts passed to the constructor.
 */
namespace ElvaVex
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;

    using MIRONO.Client.Domain;

    using MathNet.Numerics;
    using MathNet.Numerics.LinearAlgebra;

    internal class O2DataTick
    {
        public DateTime Time { get; set; }

        public ProtocolCommand Action { get; set; }

        public double AvgTempEmission { get; set; }

        /// <summary>
        /// The private setters mean only the constructor assigns the lists, but callers can still
        /// read and change their contents.
        /// </summary>
        public List<double> O2SternVolmer { get; private set; }

        public double ExpTag { get; set; }

        /// <summary>
        /// These counts can be changed after construction, but that does not resize the lists.
        /// </summary>
        public int RowCount { get; set; }
        public int ColumnCount { get; set; }

        public List<double> SavitzkyGolay1 { get; private set; }
        public List<double> SavitzkyGolay2 { get; private set; }
        public List<double> SavitzkyGolay3 { get; private set; }
        public List<double> Array1 { get; private set; }
        public List<double> Array2 { get; private set; }
        public List<double> Array3 { get; private set; }
        public List<double> O2Level { get; private set; }
        public List<double> Rate1 { get; private set; }
        public List<double> OCR { get; private set; }

        /// <summary>
        /// Each list is built from a copy of the same zero-filled array, so the lists do not share
        /// storage; for example, 3 rows by 4 columns gives 12 zeros in each list.
        /// </summary>
        public O2DataTick(int rowCount, int columnCount)
        {
            RowCount = rowCount;
            ColumnCount = columnCount;
            double[] temporary = new double[rowCount * columnCount];

            O2SternVolmer = new List<double> (temporary);
            SavitzkyGolay1 = new List<double> (temporary);
            SavitzkyGolay1 = new List<double> (temporary);
            SavitzkyGolay2 = new List<double> (temporary);
            SavitzkyGolay3 = new List<double> (temporary);
            Array1 = new List<double> (temporary);
            Array2 = new List<double> (temporary);
            Array3 = new List<double> (temporary);
            O2Level = new List<double> (temporary);
            Rate1 = new List<double> (temporary);
            OCR = new List<double> (temporary);
        }
        /// <summary>
        /// This constructor leaves every list null.
        /// </summary>
        private O2DataTick() { }
    }
}
