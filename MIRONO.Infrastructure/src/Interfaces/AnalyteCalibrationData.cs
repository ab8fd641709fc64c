using System;
using System.ComponentModel;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// The calibration outcome of one analyte (O2 or pH) in one well: the analyte's name and the
    /// calibration quality. A well's view watches it to refresh the quality it shows.
    /// </summary>
    [Serializable]
    public class AnalyteCalibrationData : INotifyPropertyChanged
    {
        private string _analyte;
        private int _quality;

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public string Analyte
        {
            get { return _analyte; }
            set { _analyte = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Analyte))); }
        }

        public int Quality
        {
            get { return _quality; }
            set { _quality = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Quality))); }
        }
    }
}
