/*
 * Converts extracellular acidification rates into proton efflux rates for each well position on an
 * assay plate. Calculate first checks for a pH calibration and gets the ECAR and ppECAR matrices
 * from PhCalculator. It then stores two results: a rate-based PER matrix under "PER" and a
 * point-by-point ppPER matrix under "PPPER". Both paths multiply each ECAR value by plate volume,
 * a per-well buffer factor and a kvol value from AssayHelper. Buffer factors come from
 * LoadBufferFactor, which layers configuration, well and running-media settings. The plate and
 * configuration services sit in static, lazily filled fields that all instances share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Interfaces.Services;

namespace ElvaVex
{
    public class ProtonEffluxCalculator : Calculator
    {
        #region Internal Constants

        /// <summary>
        /// Key under which Calculate stores the rate-based result. It is also passed as the label
        /// key to the point-by-point result and prefixes the rate result's method description.
        /// </summary>
        internal const string perDataKey = "PER";
        internal const string ppperDataKey = "PPPER";

        #endregion Internal Constants

        #region Internal Fields

        internal const int PEROffset = 1;
        /// <summary>
        /// Tick offset passed to GetRateFirstTick in the per-rate path. It only decides whether a
        /// rate has a long enough span to produce points.
        /// </summary>
        internal const int PERRateModifierOffset = 3;

        /// <summary>
        /// Buffer factor used when reading the configured legacy value throws.
        /// </summary>
        internal const double MinimumBufferFactor = 0.0;

        #endregion Internal Fields

        #region Protected Properties

        /// <summary>
        /// Resolved from the service locator on first read and cached in a static field, so every
        /// instance and static method shares one service. Assigning through the setter replaces the
        /// cached instance.
        /// </summary>
        [Import]
        protected static IXfePlateService PlateService
        {
            get
            {
                if (_plateService == null)
                {
                    _plateService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IXfePlateService>();
                }

                return _plateService;
            }
            set { _plateService = value; }
        }

        /// <summary>
        /// Same lazy, shared caching as PlateService. LoadBufferFactor and GetMethodDescription
        /// read it.
        /// </summary>
        protected static IConfigurationService ConfigurationService
        {
            get
            {
                if (_configurationService == null)
                {
                    _configurationService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IConfigurationService>();
                }

                return _configurationService;
            }

            set { _configurationService = value; }
        }

        #endregion Protected Properties

        #region Private Fields

        private static IXfePlateService _plateService;
        private static IConfigurationService _configurationService;

        #endregion Private Fields

        #region Public Constructors

        public ProtonEffluxCalculator(bool runTimeCalculator = false) : base(runTimeCalculator)
        {
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Returns false and stores nothing when the assay has no pH calibration. Otherwise both
        /// results are stored and true is returned, even when CalculatePer gave null because there
        /// were fewer than two ticks.
        /// </summary>
        public override bool Calculate(XfeAssay assay, int startTick = 0, O2CalculationMethod calculationMethod = O2CalculationMethod.Normal)
        {
            // can't calculate PER w/o data
            if (!assay.AssayDataSet.AnalyteCalibrationsByAnalyteName.Keys.Contains("pH"))
            {
                return false;
            }
            // Make sure we have an ECAR data set first
            var ecarResultSet = PhCalculator.GetEcar(assay, IsRuntimeCalculator);
            // Now calculate PER
            var perDataResult = CalculatePer(assay, ecarResultSet.DataMatrix, IsRuntimeCalculator);

            CalculatedResultSet.Add(perDataKey, perDataResult);

            //  Now we calculate ppECAR
            var ppEcarResultSet = PhCalculator.GetPpEcar(assay, IsRuntimeCalculator);

            var ppperDataResult = CalculatePpPer(assay, ppEcarResultSet.DataMatrix, IsRuntimeCalculator);

            CalculatedResultSet.Add(ppperDataKey, ppperDataResult);

            return true;
        }

        /// <summary>
        /// Builds one row of PER points per rate and returns null when there are fewer than two
        /// ticks. Rates past the end of the ECAR matrix, and rates whose tick span is too short,
        /// get no row. Row positions in DataMatrix can therefore drift from rate indices, but each
        /// point still carries its own rate index.
        /// </summary>
        public static CalculatedResult CalculatePer(XfeAssay assay, List<List<DataPoint>> ecarResultSet, bool isRuntime = false)
        {
            var tickCount = GetTickCount(assay, isRuntime);

            var rateCount = GetRateCount(assay, isRuntime);

            if (tickCount < 2)
            {
                return null;
            }

            // Buffer factors are resolved once per call and looked up by well position for every
            // rate.
            var bufferFactor = LoadBufferFactor(assay);
            var perResultSet = CalculateResultSet(assay);

            // Time origin for x values: each point's time is measured in minutes from the first
            // plate tick.
            var tZero = assay.AssayDataSet.PlateTickDataSets[0].TimeStamp;

            for (var rateIndex = 0; rateIndex < rateCount; rateIndex++)
            {
                if (rateIndex < ecarResultSet.Count)
                {
                    var perRateDataPoints = CalculatePer(assay, ecarResultSet, rateIndex, bufferFactor, tZero,
                        isRuntime);
                    if (perRateDataPoints != null)
                    {
                        perResultSet.DataMatrix.Add(perRateDataPoints);
                    }
                }
            }

            return perResultSet;
        }

        /// <summary>
        /// Returns one buffer factor per well position, up to RowCount * ColumnCount, so
        /// Plate.Wells must hold at least that many entries. A null well keeps the configured
        /// legacy value. A background well with no BufferFactor uses legacy, uses its own value
        /// when positive, and otherwise uses the running-media value from assay.GetBufferFactor().
        /// Any other well uses the running-media value when its group's first medium is marked for
        /// lookup, that medium's own factor when positive, and legacy otherwise.
        /// </summary>
        private static List<double> LoadBufferFactor(XfeAssay assay)
        {
            //
            // Get the legacy buffer factor from the configuration
            //
            var LegacyBufferFactor = 0.0;
            try
            {
                // With no configuration service the legacy value stays 0.0, and a throwing lookup
                // also yields 0.0 through MinimumBufferFactor.
                if (ConfigurationService != null)
                    LegacyBufferFactor = ConfigurationService.Get<double>(ConfigurationSetting.BufferFactor);
            }
            catch
            {
                LegacyBufferFactor = MinimumBufferFactor;
            }

            //
            // Get the running media buffer factor
            //
            var runningMediaBufferFactor = assay.GetBufferFactor();
            var bufferFactor = new List<double>();

            for (int wellIdx = 0; wellIdx < assay.Plate.RowCount * assay.Plate.ColumnCount; wellIdx++)
            {
                //
                // Use legacy by default unless we find a running media on this well
                //
                var envBufferFactorValue = LegacyBufferFactor;

                var well = assay.Plate.Wells[wellIdx];
                if (well != null)
                {
                    //
                    // If background well, the user can overwrite the value by specifying the buffer factor.
                    //
                    if (well.IsBackground)
                    {
                        // An unset well factor means legacy, while a set factor of zero or less
                        // falls through to the looked-up running-media value.
                        if (well.BufferFactor == null)
                        {
                            envBufferFactorValue = LegacyBufferFactor;
                        }
                        else
                        {
                            if (well.BufferFactor != null && well.BufferFactor > 0.0)
                            {
                                envBufferFactorValue = (double)well.BufferFactor;
                            }
                            else
                            {
                                envBufferFactorValue = runningMediaBufferFactor;
                            }
                        }
                    }
                    else
                    {
                        var runningMediaCondition = well.ParentGroup?.RunningMediaCondition;
                        if (runningMediaCondition != null && runningMediaCondition.RunningMedia != null && runningMediaCondition.RunningMedia.Count > 0)
                        {
                            // Only the first running medium of the group is consulted.
                            var media = runningMediaCondition.RunningMedia[0];
                            //
                            // Check to see if this media uses a looked up buffer factor
                            //
                            if (media.BufferFactorLookup)
                            {
                                envBufferFactorValue = runningMediaBufferFactor;
                            }
                            else if (media.BufferFactor > 0.0m)
                            {
                                envBufferFactorValue = (double)media.BufferFactor;
                            }
                        }
                    }
                }
                bufferFactor.Add(envBufferFactorValue);
            }
            return bufferFactor;
        }

        /// <summary>
        /// Computes one PER point per well for a single rate. The x value is the time of the rate's
        /// midpoint tick, e.g. start tick 3 and end tick 6 give (3 + 6) / 2 = 4 by integer
        /// division. The method returns null when the first tick found with an offset of 3 is not
        /// before the last tick. ecarResultSet[rateIndex] must hold an entry for every well
        /// position.
        /// </summary>
        private static List<DataPoint> CalculatePer(XfeAssay assay, List<List<DataPoint>> ecarResultSet, int rateIndex, List<double> bufferFactor, TimeSpan timeZero, bool isRuntime)
        {
            var startTick = assay.AssayDataSet.RateSpans[rateIndex].StartTickIndex;
            var endTick = assay.AssayDataSet.RateSpans[rateIndex].EndTickIndex;

            // We will use the tick at the midpoint of the rate
            var midpointTickIndex = (startTick + endTick) / 2;

            var timestamp = assay.AssayDataSet.PlateTickDataSets[midpointTickIndex].TimeStamp;

            var firstTick = GetRateFirstTick(assay, rateIndex, PERRateModifierOffset);
            var lastTick = GetRateLastTick(assay, rateIndex);
            // The tick range only decides whether this rate is emitted; the values come directly
            // from the ECAR matrix.
            if (firstTick >= lastTick)
            {
                return null;
            }

            // kvol is looked up once per rate and applied to every well.
            var kvol = AssayHelper.GetKVolume(assay, () => PlateService);

            var rateDataPoints = new List<DataPoint>();

            for (var wellIndex = 0; wellIndex < (assay.Plate.RowCount * assay.Plate.ColumnCount); wellIndex++)
            {
                var perValue = CalculatePerValue(assay.AssayDataSet.O2DataModifiers.PlateVolume,
                                ecarResultSet[rateIndex][wellIndex].Data2, bufferFactor[wellIndex], kvol);
                // Validity is copied from the ECAR point, so an invalid ECAR gives an invalid PER
                // point; the remaining numeric fields get fixed values.
                var dataPoint = new DataPoint(wellIndex, rateIndex, (timestamp - timeZero).TotalMinutes, perValue,
                                                        0.0, 0.0, -1.0, "", ecarResultSet[rateIndex][wellIndex].Valid);
                rateDataPoints.Add(dataPoint);
            }

            return rateDataPoints;
        }

        /// <summary>
        /// Plain product, e.g. ECAR 10, plate volume 2, buffer factor 2.5 and kvol 1.5 give 10 * 2
        /// * 2.5 * 1.5 = 75.
        /// </summary>
        private static double CalculatePerValue(double plateVolume, double ecarValue, double bufferFactor, double kvol)
        {
            return ecarValue * plateVolume * bufferFactor * kvol;
        }

        /// <summary>
        /// Point-by-point variant that builds an Original-type result with no tick-count or
        /// tick-span checks. Each x value comes from the ppECAR point's Data1 rather than a
        /// midpoint time. Wells past the end of a ppECAR row are skipped, so a short row yields
        /// fewer points, and a row is added for every rate even when it is empty.
        /// </summary>
        private static CalculatedResult CalculatePpPer(XfeAssay assay, List<List<DataPoint>> ppecarData, bool isRuntime)
        {
            var validData = AssayHelper.ValidateCalibration(assay, "pH");

            // init results
            var results = new CalculatedResult(CalculatedResultType.Original, SourceType.Processed, "Time",
                UnitOfMeasure.Proton, perDataKey, UnitOfMeasure.ProtonEffluxRate,
                GetMethodDescription(assay, ppperDataKey), validData);

            // As in the per-rate PER path, the fixed default 1.41 is used when the plate service
            // lookup fails.
            var kvol = AssayHelper.GetKVolume(assay, () => PlateService);

            var bufferFactor = LoadBufferFactor(assay);

            for (var rateIndex = 0; rateIndex < ppecarData.Count; rateIndex++)
            {
                var data = new List<DataPoint>();

                for (var wellIndex = 0; wellIndex < (assay.Plate.RowCount * assay.Plate.ColumnCount); wellIndex++)
                {
                    var envBufferFactorValue = bufferFactor[wellIndex];

                    if (ppecarData.Count > rateIndex && ppecarData[rateIndex].Count > wellIndex)
                    {
                        var ppecarValue = ppecarData[rateIndex][wellIndex].Data2;
                        var x = ppecarData[rateIndex][wellIndex].Data1;

                        // Calculate PER
                        var perValue = GetppPerValue(assay.AssayDataSet.O2DataModifiers.PlateVolume, ppecarValue, envBufferFactorValue, kvol);

                        var point = new DataPoint(wellIndex, rateIndex, x, perValue,
                                                        0.0, 0.0, -1.0, "", ppecarData[rateIndex][wellIndex].Valid);
                        data.Add(point);
                    }
                }

                results.AddData(data);
            }

            return results;
        }

        /// <summary>
        /// Same product as CalculatePerValue, applied to a ppECAR value.
        /// </summary>
        private static double GetppPerValue(double plateVolume, double ecarValue, double bufferFactor, double kvol)
        {
            return ecarValue * plateVolume * bufferFactor * kvol;
        }

        /// <summary>
        /// Joins the key and the settings that shape the values into one string with no separators:
        /// techniques, averaging, legacy buffer factor, delta, offsets and plate volume. Changing
        /// any of these changes the description. A failing configuration read is swallowed and
        /// contributes 0.
        /// </summary>
        private static string GetMethodDescription(XfeAssay assay, string key)
        {
            var LegacyBufferFactor = 0.0;
            try
            {
                LegacyBufferFactor = ConfigurationService.Get<double>(ConfigurationSetting.BufferFactor);
            }
            catch (Exception)
            {
            }

            var ephDataModifiers = assay.AssayDataSet.pHDataModifiers;
            var rateDataModifiers = ephDataModifiers.RateModifier;

            return key +
                rateDataModifiers.Technique +
                ephDataModifiers.PPRTechnique +
                rateDataModifiers.Average +
                LegacyBufferFactor +
                rateDataModifiers.Delta +
                rateDataModifiers.Offset +
                ephDataModifiers.PPROffset +
                assay.AssayDataSet.O2DataModifiers.PlateVolume;
        }

        /// <summary>
        /// Empty Rate-type result labelled with the PER key; its validity flag comes from the pH
        /// calibration check.
        /// </summary>
        private static CalculatedResult CalculateResultSet(XfeAssay assay)
        {
            var validData = AssayHelper.ValidateCalibration(assay, "pH");

            return new CalculatedResult(CalculatedResultType.Rate, SourceType.Processed, "Time", UnitOfMeasure.Proton,
                perDataKey, UnitOfMeasure.ProtonEffluxRate, GetMethodDescription(assay, perDataKey), validData);
        }

        #endregion Public Methods
    }
}
