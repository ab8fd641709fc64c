/*
 * Carries the settings of one calculation: source, data type, error type, measurement period,
 * runtime flag, baseline mode and indexes, point-to-point, buffer capacity and normalization.
 * Wells are toggled and background, normalization and baseline inputs are set through methods.
 * Results come back through callbacks.
 */
using MIRONO.Client.Domain;
using System;
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface ICalculationParameter : System.IDisposable
    {
        SourceType Source { get; set; }
        CalculationType DataType { get; set; }
        ErrorType ErrorType { get; set; }
        int MeasurementPeriod { get; set; }
        bool IsRuntime { get; set; }
        Dictionary<int, List<int>> WellsByGroup { get; }
        List<double> NormalizationValues { get; }
        bool IsBaselineOn { get; }
        List<int> BaseLineIndexes { get; }
        BaselineMode BaselineMode { get; set; }
        bool PointToPoint { get; set; }
        double BufferCapacity { get; set; }
        double NormalizationFactor { get; set; }

        void ToggleWell(int group, int row, int col, bool onOff);
        void SetBackgroundWells(bool backgroundCorrectionOn, List<int> wells);
        void SetNormalizationRates(double factor, List<double> rates);
        void SetBaseLineRates(List<int> rates);
        /// <summary>
        /// GetData reports through one callback taking both an ICalculatedData and an Exception, so
        /// a failure is delivered in the same call shape as data.
        /// </summary>
        void GetData(Action<ICalculatedData, System.Exception> dataCallback);
        /// <summary>
        /// CV and mean points arrive as a list of double pairs passed to the callback.
        /// </summary>
        void CalculateCvMeanValues(Action<List<Tuple<double, double>>> cvMeanDataPoints);
    }
}
