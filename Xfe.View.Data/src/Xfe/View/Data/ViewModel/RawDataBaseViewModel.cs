using System.Collections.Generic;
using Infragistics.Documents.Excel;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Interfaces.Assay;
using Xfe.View.AnalyzeBase;

namespace Xfe.View.Data.ViewModel
{
    /// <summary>
    /// Common ancestor of the data table tabs (raw, calibration, level, group): the analysis view
    /// model of an assay plus the row progress and the grid layout that a session saves.
    /// </summary>
    public abstract class RawDataBaseViewModel : AnalyzeBaseViewModel, IDataViewTab
    {
        /// <summary>
        /// Guards the rows of a tab while a load fills them.
        /// </summary>
        protected readonly object WellLock = new object();

        private int _currentRow;
        private int _maxRows;
        private string _temperatureLabel;

        protected RawDataBaseViewModel()
        {
            LoadMultiplier = 1;
        }

        public bool CanDoBackgroundCorrection { get; protected set; }

        public bool ShowNormalize { get; protected set; }

        /// <summary>
        /// The number of passes a load makes over the data, used for the progress maximum.
        /// </summary>
        protected int LoadMultiplier { get; set; }

        public int CurrentRow
        {
            get { return _currentRow; }
            set
            {
                _currentRow = value;
                RaisePropertyChanged(() => CurrentRow);
            }
        }

        public int MaxRows
        {
            get { return _maxRows; }
            set
            {
                _maxRows = value;
                RaisePropertyChanged(() => MaxRows);
            }
        }

        public string TemperatureLabel
        {
            get { return _temperatureLabel; }
            set
            {
                _temperatureLabel = value;
                RaisePropertyChanged(() => TemperatureLabel);
            }
        }

        /// <summary>
        /// The grid layout (XML) that the view applies and the session saves.
        /// </summary>
        public string GridLayout { get; set; }

        public virtual bool SkipNormalization => false;

        /// <summary>
        /// Advances the load progress by one row.
        /// </summary>
        protected void UpdateRowCount()
        {
            CurrentRow++;
        }

        /// <summary>
        /// The well's name on the assay's plate (A1, B3...).
        /// </summary>
        protected string GetWellText(int index)
        {
            return AssayHelper.GetWellText(Assay, index);
        }

        /// <summary>
        /// The display format of each numeric column, by field name; a tab with no special format
        /// returns none.
        /// </summary>
        public virtual Dictionary<string, string> GetNumericColumnFormats()
        {
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Writes the header lines of an export and returns the row where the grid starts; a tab
        /// without a header starts at the first row.
        /// </summary>
        protected virtual int GetExportHeader(Worksheet sheet)
        {
            return 0;
        }

        public void Initialize(bool isBackgroundCorrectionOn, bool isNormalized, List<double> normalizationValues, double normFactor)
        {
            IsBackgroundCorrectionOn = isBackgroundCorrectionOn;
            SetNormalizationValues(normalizationValues);
            NormalizationFactor = normFactor;
            IsNormalized = isNormalized;
        }
    }
}
