using System;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Client.Domain.Assay.Data
{
    /// <summary>
    /// One calculated value of one well: its measurement (rate span or tick) index, the time (Data1, minutes)
    /// and value (Data2), the error terms, a label, and whether its calibration was valid.
    /// </summary>
    [Serializable]
    public class DataPoint : IDataPoint
    {
        public DataPoint()
        {
            Valid = true;
        }

        public DataPoint(int well, int measurement, double x, double y, double errorX, double errorY, double confidence, string label = "", bool valid = true)
            : this(well, measurement, x, y, errorX, errorY, confidence, label, valid, false)
        {
        }

        public DataPoint(int well, int measurement, double x, double y, double errorX, double errorY, double confidence, string label, bool valid, bool excluded)
        {
            SeriesID = well;
            MeasurementPeriod = measurement;
            Data1 = x;
            Data2 = y;
            DataError1 = errorX;
            DataError2 = errorY;
            DataConfidence = confidence;
            Label = label;
            Valid = valid;
            Excluded = excluded;
        }

        public int SeriesID { get; set; }

        public int MeasurementPeriod { get; set; }

        public double Data1 { get; set; }

        public double Data2 { get; set; }

        public double DataError1 { get; set; }

        public double DataError2 { get; set; }

        public double DataConfidence { get; set; }

        public string Label { get; set; }

        public bool Valid { get; set; }

        public bool Excluded { get; set; }

        /// <summary>The file the point was read from, and two pass flags, as a QC history bar shows them.</summary>
        public string SourceFile { get; set; }

        public bool Flag { get; set; }

        public bool Flag2 { get; set; }

        /// <summary>The point belongs to a well whose data QC flags the user ignores.</summary>
        public bool Ignored { get; set; }

        /// <summary>
        /// The brush a chart draws this point's marker with (null: the series' own). Held as an object so the
        /// point loads where there is no WPF, and not serialized.
        /// </summary>
        [NonSerialized]
        private object _markerBrush;

        public System.Windows.Media.Brush MarkerBrush
        {
            get { return _markerBrush as System.Windows.Media.Brush; }
            set { _markerBrush = value; }
        }

        public override string ToString() => string.Format("Well {0}, measurement {1}: ({2}, {3})", SeriesID, MeasurementPeriod, Data1, Data2);
    }
}
