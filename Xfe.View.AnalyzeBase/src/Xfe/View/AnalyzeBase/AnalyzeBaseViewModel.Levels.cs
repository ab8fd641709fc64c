using System;
using System.Collections.ObjectModel;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;

namespace Xfe.View.AnalyzeBase
{
    /// <summary>
    /// What the rate views (screening, titration) take from the base: the point-to-point choice of
    /// the Y1 chart, the level data that matches the chosen rate, the measurement times and the
    /// end of the time axis.
    /// </summary>
    public abstract partial class AnalyzeBaseViewModel
    {
        protected bool _isPointToPoint;

        /// <summary>
        /// Whether the Y1 rates are calculated point to point; the views pass it to their own
        /// calculators after LoadCalculator.
        /// </summary>
        public bool IsPointToPoint
        {
            get { return _isPointToPoint; }
            set
            {
                if (_isPointToPoint == value)
                    return;

                _isPointToPoint = value;
                RaisePropertyChanged(() => IsPointToPoint);
            }
        }

        /// <summary>
        /// The levels behind the selected rate, one series per group holding its wells' points.
        /// </summary>
        public ObservableCollection<IChartGroup> LevelData { get; } = new ObservableCollection<IChartGroup>();

        /// <summary>
        /// The level type whose change a rate type measures; a type that is no rate stays as it is.
        /// </summary>
        public static CalculationType ConvertRateToLevel(CalculationType rate)
        {
            switch (rate)
            {
                case CalculationType.Ocr:
                    return CalculationType.O2;
                case CalculationType.Ecar:
                    return CalculationType.pH;
                case CalculationType.SignalToBackground:
                    return CalculationType.FluorescenceToBackground;
                case CalculationType.BackgroundCorrected:
                case CalculationType.AnalyteTimesBackground:
                case CalculationType.LightUnitsminuteBkg:
                    return CalculationType.RawData;
                default:
                    return rate;
            }
        }

        /// <summary>
        /// Asks the level calculator for the wells' levels of the selected rate type.
        /// </summary>
        protected void LoadLevelData()
        {
            if (!IsInitialized || SelectedDataType == null)
                return;

            LoadCalculator(_levelCalculationService, SourceType.Well, ConvertRateToLevel(SelectedDataType.CalculationType));
            _levelCalculationService.GetData(OnLevelData);
        }

        private void OnLevelData(ICalculatedData calculatedData, Exception exception)
        {
            if (HandleException(exception))
                return;

            var data = calculatedData as CalculatedData;
            if (data == null)
                return;

            // One series per group first, then each group gets the points of its wells.
            UpdateGroupData(LevelData, data);
            AddWellDataToGroup(LevelData, data);
        }

        /// <summary>
        /// Makes the measurement list current for the view: its bindings are refreshed and, while
        /// none is chosen, the first enabled measurement is selected.
        /// </summary>
        protected void UpdateMeasurements()
        {
            if (SelectedMeasurement == null)
            {
                SelectedMeasurement = _measurementPeriods.FirstOrDefault(m => m.IsEnabled);
            }

            RaisePropertyChanged(() => MeasurementPeriods);
            RaisePropertyChanged(() => MeasurementCount);
        }

        /// <summary>
        /// Start time (minutes) of the measurement with the given one-based number; 0 when there is
        /// no such measurement.
        /// </summary>
        protected double GetMeasurementStart(int number)
        {
            var measurement = _measurementPeriods.FirstOrDefault(m => m.IsEnabled && m.IndexPosition == number);
            return measurement == null ? 0 : measurement.Start;
        }

        /// <summary>
        /// End time (minutes) of the measurement with the given one-based number; 0 when there is
        /// no such measurement.
        /// </summary>
        protected double GetMeasurementEnd(int number)
        {
            var measurement = _measurementPeriods.FirstOrDefault(m => m.IsEnabled && m.IndexPosition == number);
            return measurement == null ? 0 : measurement.End;
        }

        /// <summary>
        /// The end of the time axis: the data's span, from the first tick to the end of the last
        /// rate, plus half a minute; 0 (unset) when the assay holds no rates.
        /// </summary>
        protected double GetXPadding()
        {
            if (Assay == null || AssayDataSet == null || AssayDataSet.RateSpans.Count == 0 || AssayDataSet.PlateTickDataSets.Count == 0)
                return 0;

            int maxTick = AssayDataSet.RateSpans.Last().EndTickIndex;
            double maxTime = AssayDataSet.PlateTickDataSets[maxTick].TimeStamp.TotalMinutes - AssayDataSet.PlateTickDataSets[0].TimeStamp.TotalMinutes;
            return maxTime + 0.5;
        }
    }
}
