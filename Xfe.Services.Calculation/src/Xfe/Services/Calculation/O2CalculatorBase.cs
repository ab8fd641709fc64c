/*
 * Provides the base for oxygen calculators plus static oxygen-chemistry helpers. Each instance
 * registers in a static background-well list and live-instance count under one lock. Dispose, also
 * run by the finalizer, unregisters it once and clears the list when the count reaches zero.
 * CorrectKsv derives an ambient oxygen partial pressure from environment data and uses it with Ksv
 * to set plate and per-well FO values from calibration emissions. That partial pressure rests on a
 * dissolved-oxygen estimate built from a vapor-pressure curve and a percentage correction.
 * GetResultSet creates six result containers, each labelled with a description of the rate
 * settings.
 */
namespace Xfe.Services.Calculation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using MIRONO.Client.Domain;
    using MIRONO.Client.Domain.Assay;
    using MIRONO.Client.Domain.Assay.Data;
    using MIRONO.Infrastructure.Diagnostics;
    using MIRONO.Infrastructure.Helpers;

    using ElvaVex;

    public abstract class O2CalculatorBase : Calculator, IDisposable
    {
        [Flags]
        public enum O2Calculation
        {
            O2,
            OCR,
            PPOCR,
            OCRB,
            PPOCRB
        }

        /// <summary>
        /// Keys of the result set; o2DataKey also selects the O2 calibration in CorrectKsv.
        /// </summary>
        internal const string o2DataKey = "O2";
        internal const string ocrDataKey = "OCR";
        internal const string ppocrDataKey = "PPOCR";
        internal const string lcoro2DataKey = "LCOR_O2";
        /// <summary>
        /// Static field, so every instance shares one background list; the latest constructor
        /// call replaces it for all of them, and it is cleared once the last live instance is disposed.
        /// </summary>
        private static List<int> _backgroundWellIndices;

        /// <summary>
        /// Guards the static list, the count and each instance's flag together, so construction and
        /// disposal on different threads keep them consistent.
        /// </summary>
        private static readonly object _backgroundLock = new object();

        private static int _liveInstanceCount;

        /// <summary>
        /// Set while this instance is counted. The first Dispose clears it, so later calls, such as
        /// the finalizer's, do not decrement again.
        /// </summary>
        private bool _holdsBackground;

        public static List<int> BackgroundWellIndices
        {
            get
            {
                return _backgroundWellIndices;
            }
            set
            {
                _backgroundWellIndices = value;
            }
        }

        #region Constructor
        protected O2CalculatorBase(List<int> backgroundWellIndices, bool runTimeCalculator = false)
            : base(runTimeCalculator)
        {
            lock (_backgroundLock)
            {
                // Copies the argument, so later changes to the caller's list do not reach the
                // shared one. A null argument makes the List constructor throw.
                BackgroundWellIndices = new List<int>(backgroundWellIndices);
                _liveInstanceCount++;
                _holdsBackground = true;
            }
        }

        ~O2CalculatorBase()
        {
            // The finalizer calls Dispose, which clears the shared static background list only
            // when no other live instance remains.
            this.Dispose();
        }
        #endregion

        #region IDisposable
        public virtual void Dispose()
        {
            try
            {
                // The result set is disposed and dropped before the background bookkeeping, so a
                // repeat call skips it.
                if (CalculatedResultSet != null)
                {
                    this.CalculatedResultSet.Dispose();
                    this.CalculatedResultSet = null;
                }

                lock (_backgroundLock)
                {
                    if (_holdsBackground)
                    {
                        _holdsBackground = false;
                        _liveInstanceCount--;

                        // Because the property is nulled as well as cleared, BackgroundWellIndices
                        // reads null after the last disposal until a new instance is constructed.
                        if (_liveInstanceCount == 0 && BackgroundWellIndices != null)
                        {
                            BackgroundWellIndices.Clear();
                            BackgroundWellIndices = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        public static void CorrectKsv(XfeAssay assay)
        {
            // Uses the temperature-corrected Ksv when DoKsvTempCorrection is set.
            double ksv = assay.AssayDataSet.O2DataModifiers.Ksv;

            if (assay.AssayDataSet.O2DataModifiers.DoKsvTempCorrection)
            {
                ksv = assay.AssayDataSet.O2DataModifiers.CorrectedKsv;
            }

            // Without plate tick data, FO and WellFO are left as they were.
            if (assay.AssayDataSet.PlateTickDataSets.Count > 0)
            {
                double amfP = GetAmbiantPartialPressureO2(assay.AssayDataSet.EnvironmentDataModifiers);
                // FO and each well value both scale an emission by (1 + ksv * amfP); for example,
                // ksv 0.02 with amfP 150 gives a factor of 4.
                assay.AssayDataSet.O2DataModifiers.FO = (assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[O2CalculatorBase.o2DataKey].TargetEmissionValue * (1 + (ksv * amfP)));
                if (assay.AssayDataSet.O2DataModifiers.WellFO == null)
                {
                    assay.AssayDataSet.O2DataModifiers.WellFO = new List<double>();
                }
                else
                {
                    assay.AssayDataSet.O2DataModifiers.WellFO.Clear();
                }
                
                // Filled row by row, so entry r * ColumnCount + c belongs to row r, column c, the
                // same layout ToggleWell uses for well indices.
                for (int r = 0; r < assay.Plate.RowCount; r++)
                {
                    for (int c = 0; c < assay.Plate.ColumnCount; c++)
                    {
                        assay.AssayDataSet.O2DataModifiers.WellFO.Add((assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[O2CalculatorBase.o2DataKey].CalibrationEmissionValues[r][c] * (1 + (ksv * amfP))));
                    }
                }
            }
        }

        public static double GetAmbiantPartialPressureO2(EnvironmentDataModifiers edm)
        {
            return O2CalculatorBase.CalculatAmbiantPartialPressureO2(edm.Temperature, edm.O2Percentage, edm.AtmosphericPressure, edm.ApplyAtmPressureFix);
        }

        private static double CalculatAmbiantPartialPressureO2(double temperature, double o2Percent, double pressure, bool ApplyAtmPressureFix)
        {
            // A temperature at or below zero falls back to 37 with a warning. The same guard
            // repeats in each helper that takes a temperature.
            if (temperature <= 0)
            {
                TraceHelper.WriteWarning("CalculatAmbiantPartialPressureO2; Temperature is zero using default value");
                temperature = 37;
            }

            double disolvedO2 = CalculateDisolvedO2Concentration(o2Percent, temperature, pressure);
            // Cubic in temperature and scaled by 10000; CorrectO2 uses the identical term.
            double o2MwL = (-5.8333e-06 * Math.Pow(temperature, 3) + 0.0001821 * Math.Pow(temperature, 2) + 0.072405 * temperature + 2.5443) * 10000;
            
            // Calculate partial pressure
            double moles = disolvedO2 / 55.55555555555556; // mole in 1L of O2 = 2N => 16/2 = 8 (32 is mw); 1M = 55.5
            double amfP = 0;

            // With the fix on, the measured pressure is ignored and 760 is used in its place.
            if (ApplyAtmPressureFix)
            {
                // returning in units of torr(mmHg) 
                amfP = (moles * o2MwL) * 760;
            }
            else
            {
                amfP = (moles * o2MwL) * pressure;
            }

            return amfP;
        }
        
        public static double GetDisolvedO2Concentration(EnvironmentDataModifiers edm)
        {
            return CalculateDisolvedO2Concentration(edm.O2Percentage, edm.Temperature, edm.AtmosphericPressure);
        }
        
        public static double CalculateDisolvedO2Concentration(double o2Percentage, double temperature, double pressure)
        {
            if (temperature <= 0)
            {
                TraceHelper.WriteWarning("CalculateDisolvedO2Concentration; Temperature is zero using default value");
                temperature = 37;
            }
            
            double vaporPressure = CalculateVaporPressure(temperature);

            double oxygen;
            // The temperature picks one of two coefficient pairs; exactly 28.705 uses the lower
            // pair.
            if (temperature > 28.705)
            {
                oxygen = (pressure - vaporPressure) * 0.827 / (49.0 + temperature);
            }
            else
            {
                oxygen = (pressure - vaporPressure) * 0.678 / (35.0 + temperature);
            }

            // The value is divided by 1000 and then by 32 before the percentage correction scales
            // it.
            oxygen = ((oxygen / 1000.0) / 32.0);
            double correctedO2Percent = CorrectO2(o2Percentage, temperature, oxygen);
            oxygen *= correctedO2Percent;

            return oxygen;
        }

        private static double CalculateVaporPressure(double temperature)
        {
            if (temperature <= 0)
            {
                TraceHelper.WriteWarning("CalculateVaporPressure; Temperature is zero using default value");
                temperature = 37;
            }
            // Quadratic in temperature; at 37 it gives 0.0456 * 1369 - 0.8559 * 37 + 16.509, about
            // 47.27.
            return 0.0456 * Math.Pow(temperature, 2.0) - 0.8559 * temperature + 16.509;
        }

        private static double CorrectO2(double o2Percent, double temperature, double disovledOxygen)
        {
            // calculate the partial presure of O2
            double o2MwL = (-5.8333e-06 * Math.Pow(temperature, 3.0) + 0.0001821 * Math.Pow(temperature, 2.0) + 0.072405 * temperature + 2.5443) * 10000.0;
            double moles = disovledOxygen / 55.55555555555556; // mole in 1L of O2 = 2N => 16/2 = 8 (32 is mw); 1M = 55.5
            double amfP = moles * o2MwL;

            // return fixed oxygen percentage
            if (!(Math.Abs(o2Percent - 1.0) < double.Epsilon))
            {
                // The factor is the given percentage over the partial-pressure term computed from
                // the uncorrected concentration.
                return o2Percent / amfP;
            }

            // An o2Percent equal to 1 skips the correction, so the concentration is multiplied by
            // 1 and kept as is.
            return 1;
        }

        private static double CorrectKsvForTemperature(double currentKsv, double temperature)
        {
            double correctFactor = (61.491 + 1.106 * temperature) / 100;
            return currentKsv * correctFactor;
        }
        
        public static CalculatedResultSet GetResultSet(XfeAssay assay, O2CalculationMethod method, List<bool> validCalibration)
        {
            // All six results share the calibration-validity list and differ in type, key and
            // unit. The three _BCKGR entries use the O2BackgroundNormalized type.
            var resultSet = new CalculatedResultSet();
            resultSet.Add("OCR_BCKGR", new CalculatedResult(CalculatedResultType.O2BackgroundNormalized, SourceType.Normalized, "Time", UnitOfMeasure.Second, ocrDataKey, UnitOfMeasure.FemtomolesPerMinutePerPlate, GetMethodDescription(ocrDataKey, assay, method), validCalibration));
            resultSet.Add("O2_BCKGR", new CalculatedResult(CalculatedResultType.O2BackgroundNormalized, SourceType.Normalized, "Time", UnitOfMeasure.Second, o2DataKey, UnitOfMeasure.MicroMolar, GetMethodDescription(o2DataKey, assay, method), validCalibration));
            resultSet.Add("PPOCR_BCKGR", new CalculatedResult(CalculatedResultType.O2BackgroundNormalized, SourceType.Normalized, "Time", UnitOfMeasure.Second, ppocrDataKey, UnitOfMeasure.FemtomolesPerMinutePerPlate, GetMethodDescription(ppocrDataKey, assay, method), validCalibration));
            resultSet.Add(ocrDataKey, new CalculatedResult(CalculatedResultType.O2Rate, SourceType.Normalized, "Time", UnitOfMeasure.Second, ocrDataKey, UnitOfMeasure.FemtomolesPerMinutePerPlate, GetMethodDescription(ocrDataKey, assay, method), validCalibration));
            resultSet.Add(o2DataKey, new CalculatedResult(CalculatedResultType.O2Base, SourceType.Normalized, "Time", UnitOfMeasure.Second, o2DataKey, UnitOfMeasure.MicroMolar, GetMethodDescription(o2DataKey, assay, method), validCalibration));
            resultSet.Add(ppocrDataKey, new CalculatedResult(CalculatedResultType.PPO2Rate, SourceType.Normalized, "Time", UnitOfMeasure.Second, ppocrDataKey, UnitOfMeasure.FemtomolesPerMinutePerPlate, GetMethodDescription(ppocrDataKey, assay, method), validCalibration));
            return resultSet;
        }

        public static string GetMethodDescription(string key, XfeAssay assay, O2CalculationMethod method)
        {
            // Joins the key, the method, the rate modifier's technique, average, delta and offset,
            // and the plate volume, with no separator between them.
            var sb = new StringBuilder();
            sb.Append(key);
            sb.Append(method);
            sb.Append(assay.AssayDataSet.O2DataModifiers.RateModifier.Technique);
            sb.Append(assay.AssayDataSet.O2DataModifiers.RateModifier.Average);
            sb.Append(assay.AssayDataSet.O2DataModifiers.RateModifier.Delta);
            sb.Append(assay.AssayDataSet.O2DataModifiers.RateModifier.Offset);
            sb.Append(assay.AssayDataSet.O2DataModifiers.PlateVolume);
            
            return sb.ToString();
        }

    }
}
