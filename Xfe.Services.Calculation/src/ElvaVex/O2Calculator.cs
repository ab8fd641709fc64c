/*
 * Turns each well's oxygen sensor emissions from an XFE assay into three results: the O2 level in
 * mmHg per tick, an OCR value per rate span and a PPOCR value per tick pair. The assay's own
 * O2CalculationMethod picks the path. For O2KsvO2 and O2, an O2 matrix is built first, either from
 * FO and Ksv or from a per-well calibration gain, and then passed to the OCR and PPOCR routines;
 * these take two-point, line-fit or tick-to-tick slopes and scale them with
 * FinalO2RateCalculation. Any other method goes through CreateO2KsvLevels. It builds two parallel
 * lists of O2DataTick, fills the gaps between rate spans with interpolated ticks, runs a
 * seven-tick weighted filter and rate model over them, and then maps the results back onto real
 * plate ticks. Every entry point first calls AssayHelper.ValidateCalibration and CorrectKsv, and
 * every DataPoint has its flag cleared for wells whose LED calibration status is Failed.
 */
namespace ElvaVex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using MIRONO.Client.Domain;
    using MIRONO.Client.Domain.Assay;
    using MIRONO.Client.Domain.Assay.Data;

    using Xfe.Services.Calculation;

    /// <summary>
    /// The instance method Calculate fills the inherited CalculatedResultSet with all three
    /// results. The static GetO2, GetOcr and GetPpOcr rebuild a single result on their own and need
    /// no instance, because every helper below is static.
    /// </summary>
    public class O2Calculator : O2CalculatorBase
    {
        /// <summary>
        /// Both arguments go straight to O2CalculatorBase. Within this class, the background well
        /// list is read back through BackgroundWellIndices only in the default, study-option branch
        /// of Calculate.
        /// </summary>
        public O2Calculator(List<int> backgroundWellIndices, bool runTimeCalculator = false)
            : base(backgroundWellIndices, runTimeCalculator)
        {
        }

	    #region Calculations

        /// <summary>
        /// Calculate and cache the O2, OCR and PPOCR results according to the O2 calculation version of the assay.
        /// </summary>
        /// <param name="assay">XFE assay</param>
        /// <param name="startTick"></param>
        /// <param name="method">Result is calculated using this method</param>
        /// <returns>true if successfull</returns>
        public override bool Calculate(XfeAssay assay, int startTick = 0, O2CalculationMethod method = O2CalculationMethod.O2KsvO2)
        {
            // Calibration validity is computed once and passed to every CalculatedResult
            // constructor below. CorrectKsv runs before any Ksv-based math, so each routine below
            // sees the assay after that call.
            List<bool> validCalibration = AssayHelper.ValidateCalibration(assay, o2DataKey);
            CorrectKsv(assay);

            // The method argument only reaches GetMethodDescription, or GetResultSet in the study
            // path. The algorithm itself is chosen from the assay's own O2DataModifiers, not from
            // the argument.
            O2CalculationMethod alg = assay.AssayDataSet.O2DataModifiers.O2CalculationMethod;
            switch (alg)
            {
                case O2CalculationMethod.O2KsvO2:
                    // OCR and PPOCR are both derived from the O2 matrix built on this line, so O2
                    // has to be computed first, and both rate routines read the same DataMatrix.
                    CalculatedResult o2Ksv = CalculateO2Ksv(assay, method, validCalibration, IsRuntimeCalculator);
                    CalculatedResult ocrKsv = CalculateOcr(assay, method, validCalibration, o2Ksv.DataMatrix, IsRuntimeCalculator);
                    CalculatedResult ppocrKsv = CalculatePpOcr(assay, method, validCalibration, o2Ksv.DataMatrix, IsRuntimeCalculator);
                    // CalculateOcr and CalculatePpOcr return null when the tick count is below
                    // two, so the OCR and PPOCR entries stored here can be null while the O2 entry
                    // is an empty result.
                    CalculatedResultSet.Add(o2DataKey, o2Ksv);
                    CalculatedResultSet.Add(ocrDataKey, ocrKsv);
                    CalculatedResultSet.Add(ppocrDataKey, ppocrKsv);
                    break;
                case O2CalculationMethod.O2:
                    CalculatedResult o2 = CalculateO2(assay, method, validCalibration, IsRuntimeCalculator);
                    CalculatedResult ocr = CalculateOcr(assay, method, validCalibration, o2.DataMatrix, IsRuntimeCalculator);
                    CalculatedResult ppocr = CalculatePpOcr(assay, method, validCalibration, o2.DataMatrix, IsRuntimeCalculator);
                    CalculatedResultSet.Add(o2DataKey, o2);
                    CalculatedResultSet.Add(ocrDataKey, ocr);
                    CalculatedResultSet.Add(ppocrDataKey, ppocr);
                    break;
                default:
                    // Every other method value lands here. The whole result set is replaced by the
                    // one CreateO2KsvLevels builds, which is null when the tick count is zero, and
                    // all three calculations are requested at once.
                    CalculatedResultSet = CreateO2KsvLevels(assay, method, BackgroundWellIndices, validCalibration, new List<O2Calculation> { O2Calculation.O2, O2Calculation.OCR, O2Calculation.PPOCR }, IsRuntimeCalculator);
                    break;
            }

            // No path in this method returns false. A failure shows up only as an exception from
            // the helpers.
            return true;
        }

        /// <summary>
        /// Calculate the O2 result.
        /// </summary>
        /// <param name="assay">XFE assay</param>
        /// <param name="method">Result is calculated using this method</param>
        /// <param name="backgroundWellIndices">These wells are considered to be part of the background</param>
        /// <param name="isRuntime"></param>
        /// <returns>The O2 result or null</returns>
        public static CalculatedResult GetO2(XfeAssay assay, O2CalculationMethod method, List<int> backgroundWellIndices, bool isRuntime = false)
        {
            // Same preamble as Calculate, so a standalone call gets the same Ksv correction and
            // calibration flags as a full calculation.
            List<bool> validCalibration = AssayHelper.ValidateCalibration(assay, o2DataKey);
            CorrectKsv(assay);
            CalculatedResult result = null;

            O2CalculationMethod alg = assay.AssayDataSet.O2DataModifiers.O2CalculationMethod;
            switch (alg)
            {
                case O2CalculationMethod.O2KsvO2:
                    result = CalculateO2Ksv(assay, method, validCalibration, isRuntime);
                    break;
                case O2CalculationMethod.O2:
                    result = CalculateO2(assay, method, validCalibration, isRuntime);
                    break;
                default: 
                    // Only StudyOption reaches CreateO2KsvLevels. Any other unrecognised method
                    // value leaves result null.
                    if (alg == O2CalculationMethod.StudyOption) 
                    {
                        CalculatedResultSet crs = CreateO2KsvLevels(assay, method, backgroundWellIndices, validCalibration, new List<O2Calculation> { O2Calculation.O2 }, isRuntime);
                        // The set is null when there are no ticks, so it is checked before it is
                        // indexed by the O2 key.
                        if (crs != null && crs[o2DataKey] != null)
                        {
                            result = crs[o2DataKey];
                        }
                    }
                    break;
            }

            return result;
        }
        
        /// <summary>
        /// PPOCR is a tick-to-tick difference of the O2 matrix, so O2 is always built first in the
        /// two direct branches. The study branch asks CreateO2KsvLevels only for PPOCR, and result
        /// stays null when no ticks exist or the method value is not recognised.
        /// </summary>
        public static CalculatedResult GetPpOcr(XfeAssay assay, O2CalculationMethod method, List<int> backgroundWellIndices, bool isRuntime = false)
        {
            List<bool> validCalibration = AssayHelper.ValidateCalibration(assay, o2DataKey);
            CorrectKsv(assay);
            CalculatedResult result = null;

            O2CalculationMethod alg = assay.AssayDataSet.O2DataModifiers.O2CalculationMethod;
            switch (alg)
            {
                case O2CalculationMethod.O2KsvO2:
                    CalculatedResult o2Data = CalculateO2Ksv(assay, method, validCalibration, isRuntime);
                    CalculatedResult ocr = CalculateOcr(assay, method, validCalibration, o2Data.DataMatrix, isRuntime);
                    result = CalculatePpOcr(assay, method, validCalibration, o2Data.DataMatrix, isRuntime);
                    break;
                case O2CalculationMethod.O2:
                    CalculatedResult o2 = CalculateO2(assay, method, validCalibration, isRuntime);
                    ocr = CalculateOcr(assay, method, validCalibration, o2.DataMatrix, isRuntime);
                    result = CalculatePpOcr(assay, method, validCalibration, o2.DataMatrix, isRuntime);
                    break;
                default:
                    if (alg == O2CalculationMethod.StudyOption)
                    {
                        // Only PPOCR is requested, so AddO2 and AddOcr are not run on this path.
                        CalculatedResultSet crs = CreateO2KsvLevels(assay, method, backgroundWellIndices, validCalibration, new List<O2Calculation> { O2Calculation.PPOCR }, isRuntime);
                        if (crs != null)
                        {
                            result = crs[ppocrDataKey];
                        }
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// The OCR counterpart of GetPpOcr. It builds O2 first and then one OCR row per usable
        /// rate, or, for StudyOption, asks CreateO2KsvLevels for OCR alone. It returns null on an
        /// unrecognised method or an empty tick list.
        /// </summary>
        public static CalculatedResult GetOcr(XfeAssay assay, O2CalculationMethod method, List<int> backgroundWellIndices, bool isRuntime = false)
        {
            List<bool> validCalibration = AssayHelper.ValidateCalibration(assay, o2DataKey);
            CorrectKsv(assay);
            CalculatedResult result = null;

            O2CalculationMethod alg = assay.AssayDataSet.O2DataModifiers.O2CalculationMethod;
            switch (alg)
            {
                case O2CalculationMethod.O2KsvO2:
                    CalculatedResult o2A = CalculateO2Ksv(assay, method, validCalibration, isRuntime);
                    result = CalculateOcr(assay, method, validCalibration, o2A.DataMatrix, isRuntime);
                    break;
                case O2CalculationMethod.O2:
                    CalculatedResult o2B = CalculateO2(assay, method, validCalibration, isRuntime);
                    result = CalculateOcr(assay, method, validCalibration, o2B.DataMatrix, isRuntime);
                    break;
                default:
                    if (alg == O2CalculationMethod.StudyOption)
                    {
                        CalculatedResultSet crs = CreateO2KsvLevels(assay, method, backgroundWellIndices, validCalibration, new List<O2Calculation> { O2Calculation.OCR }, isRuntime);
                        if (crs != null)
                        {
                            result = crs[ocrDataKey];
                        }
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Computes Stern-Volmer O2 per well and tick from corrected emissions, and can add a leak
        /// term scaled by each rate's tick interval. Rows begin at the first rate's start tick, not
        /// at plate tick 0.
        /// </summary>
        private static CalculatedResult CalculateO2Ksv(XfeAssay assay, O2CalculationMethod method, List<bool> validCalibration, bool isRuntime)
        {
            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;
            int numTicks = Calculator.GetTickCount(assay, isRuntime);

            CalculatedResult result = new CalculatedResult(
                                            CalculatedResultType.Measurement,
                                            SourceType.Measured,
                                            "Time",
                                            UnitOfMeasure.MINS,
                                            o2DataKey,
                                            UnitOfMeasure.mmHg,
                                            GetMethodDescription(o2DataKey, assay, method),
                                            validCalibration);
            // The leak array is built on every call, even when DoKsvLeakCorrection is off. Its
            // rows run from tick 0, so it can be indexed by the absolute tick used in the loop
            // below.
            CalculatedResult leakO2CorrrectionArray = BuildO2LeakCorrectionArray(assay, method, validCalibration, isRuntime);

            // With no tick data, the empty result, which already has its units and description, is
            // returned instead of null.
            if (assay.AssayDataSet.PlateTickDataSets.Count() == 0)
            {
                return result;
            }

            // Starting at the first rate's start tick means DataMatrix row 0 is that tick. Times
            // are minutes measured from AssayHelper.GetT0.
            int firstTickIndex = assay.AssayDataSet.RateSpans[0].StartTickIndex;
            TimeSpan t0 = AssayHelper.GetT0(assay);
            // ocrTime carries over between ticks. A tick without a rate span reuses the previous
            // span's interval, and the value stays 0 until the first span is seen.
            double ocrTime = 0;

            AnalyteCalibration analyteCal = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[o2DataKey];
            for (int tick = firstTickIndex; tick < numTicks; ++tick)
            {
                List<DataPoint> data = new List<DataPoint>(assay.Plate.RowCount * assay.Plate.ColumnCount);

                // calculate relative time
                TimeSpan currTime = plateTickDataSets[tick].TimeStamp - t0;

                // Get the rate span index for the current tick
                RateSpan rateSpan;
                Calculator.GetRateSpanByTickIndex(assay, tick, out rateSpan);

                if (rateSpan != null)
                {
                    // average time between the ticks of the current rate.
                    TimeSpan ratestartTime = plateTickDataSets[rateSpan.StartTickIndex].TimeStamp;
                    // Average seconds per tick interval of the span. Example: span ticks 10..13
                    // with timestamps 0, 60, 120 and 180 s gives 180 / 3 = 60 s. A one-tick span
                    // skips the division and keeps the raw difference.
                    ocrTime = (plateTickDataSets[rateSpan.EndTickIndex].TimeStamp - ratestartTime).TotalSeconds;
                    if ((rateSpan.EndTickIndex - rateSpan.StartTickIndex) > 0)
                    {
                        ocrTime /= (rateSpan.EndTickIndex - rateSpan.StartTickIndex);
                    }
                }

                for (int wellIndex = 0; wellIndex < (assay.Plate.RowCount * assay.Plate.ColumnCount); ++wellIndex)
                {
                    // A zero corrected emission yields 0 mmHg inside O2LevelFromO2CountKsv, so a
                    // dark well reads 0 here rather than dividing by zero.
                    double mmHg =
                        O2LevelFromO2CountKsv(
                            wellIndex, 
                            plateTickDataSets[tick].AnalyteDataSetsByAnalyteName[o2DataKey].CorrectedEmissionValues[wellIndex],
                            assay.AssayDataSet.O2DataModifiers);
                    
                    // The well's accumulated deviation from ambient is scaled by the tick interval
                    // and KsvLeakParameter. Example: 3 mmHg accumulated, 60 s and a parameter of
                    // 0.01 add 1.8 mmHg.
                    if (assay.AssayDataSet.O2DataModifiers.DoKsvLeakCorrection)
                    {
                        double leakValue = leakO2CorrrectionArray.DataMatrix[tick][wellIndex].Data2;
                        leakValue *= ocrTime * assay.AssayDataSet.O2DataModifiers.KsvLeakParameter;
                        mmHg += leakValue;
                    }
                    int rateSpanIndex = Calculator.GetRateSpanIndexByTickIndex(assay, tick);
                    bool flag = true;
                    // Row and column come from AssayHelper, because LedStatusValues is a
                    // row-by-column table, not a flat list indexed by well.
                    if (analyteCal.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, wellIndex)][AssayHelper.ColumnIndexFromWellIndex(assay, wellIndex)] == CalibrationQuality.Failed)
                    {
                        // Mark not flagged, this well was not calibrated or calibration failed
                        flag = false;
                    }
                    // DataPoint arguments are well, rate-span index, minutes since T0 and the mmHg
                    // value, then the constants 0, 0, -1 and an empty string before the
                    // calibration flag.
                    DataPoint o2 = new DataPoint(wellIndex, rateSpanIndex, currTime.TotalMinutes, mmHg, 0, 0, -1, string.Empty, flag, false);
                    data.Add(o2);
                }

                result.AddData(data);
            }

            return result;
        }

        /// <summary>
        /// For every tick from 0, holds each well's running sum of Stern-Volmer mmHg minus ambient
        /// O2, restarting at each rate span's start. Example: ambient 150 and readings 152, 151,
        /// 150 after a restart give 2, 3, 3.
        /// </summary>
        private static CalculatedResult BuildO2LeakCorrectionArray(XfeAssay assay, O2CalculationMethod method, List<bool> validCalibration, bool isRuntime)
        {
            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;
            CalculatedResult leakO2CorrrectionArray = new CalculatedResult(
                                            CalculatedResultType.DifferenceMeasurement,
                                            SourceType.Measured,
                                            "Time",
                                            UnitOfMeasure.MINS,
                                            o2DataKey,
                                            UnitOfMeasure.mmHg,
                                            GetMethodDescription(o2DataKey, assay, method),
                                            validCalibration);

            int numTicks = Calculator.GetTickCount(assay, isRuntime);
            int wellCount = assay.Plate.RowCount * assay.Plate.ColumnCount;

            int firstTickIndex = 0;
            AnalyteCalibration analyteCal = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[o2DataKey];
            for (int tick = firstTickIndex; tick < numTicks; ++tick)
            {
                // Ambient O2 depends only on the environment modifiers, so it is the same value
                // for every tick of the loop.
                double ambiantPartialPressureO2 = GetAmbiantPartialPressureO2(assay.AssayDataSet.EnvironmentDataModifiers);
                List<DataPoint> data = new List<DataPoint>(wellCount);

                RateSpan rateSpan;
                // rateSpan is read below without a null test, so every tick from 0 up to numTicks
                // has to belong to a rate span.
                Calculator.GetRateSpanByTickIndex(assay, tick, out rateSpan);

                for (int wellIndex = 0; wellIndex < wellCount; ++wellIndex)
                {
                    double mmHgO2 =
                        O2LevelFromO2CountKsv(
                            wellIndex,
                            plateTickDataSets[tick].AnalyteDataSetsByAnalyteName[o2DataKey].CorrectedEmissionValues[wellIndex],
                            assay.AssayDataSet.O2DataModifiers);

                    // Tick 0 and each rate start begin a new sum. Any other tick adds to the
                    // previous tick's row, which exists because a row is appended for each tick in
                    // order from 0.
                    if ((tick == rateSpan.StartTickIndex) || (tick == 0))
                    {
                        mmHgO2 -= ambiantPartialPressureO2;
                    }
                    else
                    {
                        mmHgO2 = leakO2CorrrectionArray.DataMatrix[tick - 1][wellIndex].Data2 + (mmHgO2 - ambiantPartialPressureO2);
                    }
                    int rateSpanIndex = Calculator.GetRateSpanIndexByTickIndex(assay, tick);
                    bool flag = true;
                    if (analyteCal.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, wellIndex)][AssayHelper.ColumnIndexFromWellIndex(assay, wellIndex)] == CalibrationQuality.Failed)
                    {
                        // Mark not flagged, this well was not calibrated or calibration failed
                        flag = false;
                    }
                    // Unlike the O2 results, the x value here is the tick index, not minutes;
                    // CalculateO2Ksv reads only Data2 from this array.
                    DataPoint o2LeakCorrected = new DataPoint(wellIndex, rateSpanIndex, tick, mmHgO2, 0, 0, -1, string.Empty, flag, false);
                    data.Add(o2LeakCorrected);
                }
                leakO2CorrrectionArray.AddData(data);
            }
            return leakO2CorrrectionArray;
        }

        /// <summary>
        /// Calculate the O2 result.
        /// </summary>
        /// <param name="assay">The xfe assay</param>
        /// <param name="method">Baseline option or study option</param>
        /// <param name="validCalibration"></param>
        /// <param name="isRuntime"></param>
        /// <returns></returns>
        private static CalculatedResult CalculateO2(XfeAssay assay, O2CalculationMethod method, List<bool> validCalibration, bool isRuntime)
        {
            // Calculate O2
            AnalyteCalibration analyteCal = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[o2DataKey];
            // Gain-based O2: a per-well gain is computed once from the calibration emission and
            // the four gain-equation coefficients. Each tick's level then comes from the change in
            // corrected emission since plate tick 0.
            double c1 = analyteCal.GainEquation.C1;
            double c2 = analyteCal.GainEquation.C2;
            double c3 = analyteCal.GainEquation.C3;
            double c4 = analyteCal.GainEquation.C4;

            var gains = new List<double>();
            for (var w = 0; w < assay.Plate.RowCount * assay.Plate.ColumnCount; ++w)
            {
                // Wells are numbered row-major. With 12 columns, well 25 is row 2, column 1.
                int rowIndex = w / assay.Plate.ColumnCount;
                int columnIndex = w % assay.Plate.ColumnCount;

                double gain = Calculator.CalculateGain(analyteCal.CalibrationEmissionValues[rowIndex][columnIndex], c1, c2, c3, c4);
                gains.Add(gain);
            }

            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;

            // As in CalculateO2Ksv, rows start at the first rate's start tick, so DataMatrix row 0
            // is that tick.
            int firstTickIndex = assay.AssayDataSet.RateSpans[0].StartTickIndex;
            int numTicks = Calculator.GetTickCount(assay, isRuntime);
            CalculatedResult result = new CalculatedResult(
                                            CalculatedResultType.Measurement,
                                            SourceType.Measured,
                                            "Time",
                                            UnitOfMeasure.MINS,
                                            o2DataKey,
                                            UnitOfMeasure.mmHg,
                                            GetMethodDescription(o2DataKey, assay, method),
                                            validCalibration);

            TimeSpan t0 = AssayHelper.GetT0(assay);

            for (int tick = firstTickIndex; tick < numTicks; ++tick)
            {
                List<DataPoint> data = new List<DataPoint>(assay.Plate.RowCount * assay.Plate.ColumnCount);

                // calculate relative time
                TimeSpan currTime = plateTickDataSets[tick].TimeStamp - t0;
                for (int wellIndex = 0; wellIndex < (assay.Plate.RowCount * assay.Plate.ColumnCount); ++wellIndex)
                {
                    // O2LevelFromO2Count throws for a tick at or past the last valid rate's end,
                    // or for a negative tray temperature, so numTicks must stay within that range.
                    double mmHg = O2LevelFromO2Count(assay, wellIndex, tick, gains);
                    int rateSpanIndex = Calculator.GetRateSpanIndexByTickIndex(assay, tick);
                    bool flag = true;
                    if (analyteCal.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, wellIndex)][AssayHelper.ColumnIndexFromWellIndex(assay, wellIndex)] == CalibrationQuality.Failed)
                    {
                        // Mark not flagged, this well was not calibrated or calibration failed
                        flag = false;
                    }
                    DataPoint o2 = new DataPoint(wellIndex, rateSpanIndex, currTime.TotalMinutes, mmHg, 0, 0, -1, string.Empty, flag, false);
                    data.Add(o2);
                }

                result.AddData(data);
            }

            return result;
        }

        /// <summary>
        /// Calculate O2 from Oxygen bench mark, Emissions, CorrectedEmissions and Gain
        /// </summary>
        /// <param name="assay"></param>
        /// <param name="wellIndex"></param>
        /// <param name="tick"></param>
        /// <param name="gains"></param>
        /// <returns></returns>
        private static double O2LevelFromO2Count(XfeAssay assay, int wellIndex, int tick, List<double> gains)
        {
            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;

            // Note: This is really the last tick of *rate*
            int endTick = assay.AssayDataSet.PlateTickDataSets.Count;
            // endTick ends up as one past the EndTickIndex of the last span in RateSpans with
            // ValideRate set, because later spans overwrite earlier ones. With no valid span it
            // stays at the plate tick count.
            foreach (var span in assay.AssayDataSet.RateSpans.Where(span => span.ValideRate))
                endTick = span.EndTickIndex + 1;

            if ((tick < 0) || (tick >= endTick))
            {
                throw new ArgumentException("(tick < 0) || (tick >= endTick)", "tick");
            }

            // A negative tray temperature is rejected before any emission is read.
            if (plateTickDataSets[tick].TrayTemperature < 0)
            {
                throw new ArgumentException("plateTickDataSets[tick].TrayTemperature", "tick");
            }

            double correctedEmission = plateTickDataSets[tick].AnalyteDataSetsByAnalyteName[o2DataKey].CorrectedEmissionValues[wellIndex];
            // Plate tick 0's corrected emission is the reference, so tick 0 itself reads exactly
            // ambient O2 whenever the gain is non-zero.
            double emission = plateTickDataSets[0].AnalyteDataSetsByAnalyteName[o2DataKey].CorrectedEmissionValues[wellIndex];
            double gain = gains[wellIndex];

            // A zero gain would divide by zero in CalculateO2LevelFromO2Count, so that well
            // reports 0.0 instead.
            if (Math.Abs(gain - 0) < Double.Epsilon)
            {
                return 0.0;
            }
            return CalculateO2LevelFromO2Count(assay.AssayDataSet.EnvironmentDataModifiers, emission, correctedEmission, gain);
        }

        /// <summary>
        /// Calculate the OCR result
        /// </summary>
        /// <param name="assay">Xfe assay</param>
        /// <param name="method">Baseline option or study option</param>
        /// <param name="validCalibration"></param>
        /// <param name="o2Data"></param>
        /// <param name="isRuntime"></param>
        /// <returns></returns>
        private static CalculatedResult CalculateOcr(
                                                XfeAssay assay, 
                                                O2CalculationMethod method,
                                                List<bool> validCalibration,
                                                List<List<DataPoint>> o2Data,
                                                bool isRuntime)
        {
            // OCR per rate span. Each rate's window runs from the span start plus
            // RateModifier.Offset to Calculator.GetRateLastTick, and the chosen technique turns
            // that window of the O2 matrix into one row of per-well rates.
            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;

            int numTicks = Calculator.GetTickCount(assay, isRuntime);
            int numRates = Calculator.GetRateCount(assay, isRuntime);
            if (isRuntime)
            {
                numRates = assay.AssayDataSet.RateSpans.Count; // the gui asks for the rates over and over again and we need to get the right one during a run
            }
            // Fewer than two ticks cannot give a slope, so null is returned, and the callers store
            // or return that null.
            if (numTicks < 2)
            {
                return null;
            }
            int secondRateIndex = numRates;

            int firstTickIndex = assay.AssayDataSet.RateSpans[0].StartTickIndex;
            // The loop starts at the rate-span index that tick 0 falls in. Spans before it produce
            // no OCR row.
            int secondRateIndexStart = Calculator.GetRateSpanIndexByTickIndex(assay, 0);
            TimeSpan t0 = AssayHelper.GetT0(assay);

            CalculatedResult result = new CalculatedResult(
                                            CalculatedResultType.Rate,
                                            SourceType.Measured,
                                            "Time",
                                            UnitOfMeasure.MINS,
                                            ocrDataKey, 
                                            UnitOfMeasure.mmHgPerMin,
                                             GetMethodDescription(ocrDataKey, assay, method),
                                            validCalibration);

            for (int rate = secondRateIndexStart; rate < secondRateIndex; ++rate)
            {
                int rateFirstTick = assay.AssayDataSet.RateSpans[rate].StartTickIndex;
                int rateLastTick = assay.AssayDataSet.RateSpans[rate].EndTickIndex;
                TimeSpan rateTime = plateTickDataSets[(rateLastTick + rateFirstTick) / 2].TimeStamp;  // "right" most one (actually the middle tick of the rate)

                // tick1 may be clamped by GetRateFirstTick when the offset is large. tick2 comes
                // from Calculator.GetRateLastTick with the runtime flag.
                int tick1 = GetRateFirstTick(assay, rate, assay.AssayDataSet.O2DataModifiers.RateModifier.Offset);
                int tick2 = Calculator.GetRateLastTick(assay, rate,isRuntime);
                // A window with no room, tick1 not before tick2, is skipped entirely, so no row is
                // added for that rate.
                if (tick1 < tick2)
                {
                    List<DataPoint> rates = new List<DataPoint>();

                    // A RateTechnique value other than these three leaves the list empty, and the
                    // empty row is still added.
                    switch (assay.AssayDataSet.O2DataModifiers.RateModifier.Technique)
                    {
                        case RateTechnique.TwoPoint:
                            CalculateOcrUsingTwoPoint(assay, tick2, tick1, t0, rates, rateTime, o2Data);
                            break;
                        case RateTechnique.LinearRegression:
                        case RateTechnique.ScaledRegression:
                            CalculateOcrUsingLineFit(assay, tick1, t0, rates, tick2, rateTime, o2Data);
                            break;
                    }
                    result.AddData(rates);
                }
            }

            return result;
        }

		/// <summary>
		/// Fits each well's O2 over the window and stores the converted rate. Every well gets a
		/// point, with a rate of 0 when tick2 is not after tick1.
		/// </summary>
		private static void CalculateOcrUsingLineFit(XfeAssay assay, int tick1, TimeSpan t0, List<DataPoint> rates, int tick2, TimeSpan rateTime, List<List<DataPoint>> o2Data)
        {
            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;
            AnalyteCalibration analyteCal = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[o2DataKey];
            for (int w = 0; w < (assay.Plate.RowCount * assay.Plate.ColumnCount); ++w)
            {
                double rate = 0;
                if (tick2 > tick1)
                {
                    rate = OcrTemperatureUsingLineFit(assay, w, tick1, tick2, t0, plateTickDataSets, o2Data);
                }

                // FinalO2RateCalculation
                double newRate = FinalO2RateCalculation(rate, assay.AssayDataSet.EnvironmentDataModifiers, assay.AssayDataSet.O2DataModifiers.PlateVolume);

                // All wells share one x value: minutes from T0 to the middle tick of the rate.
                TimeSpan t = (rateTime - t0);
                // The span index is looked up from tick1, the offset start, not from the span's
                // own first tick.
                int rateSpanIndex = Calculator.GetRateSpanIndexByTickIndex(assay, tick1);
                bool flag = true;
                if (analyteCal.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, w)][AssayHelper.ColumnIndexFromWellIndex(assay, w)] == CalibrationQuality.Failed)
                {
                    // Mark not flagged, this well was not calibrated or calibration failed
                    flag = false;
                }
                DataPoint ocr = new DataPoint(w, rateSpanIndex, t.TotalMinutes, newRate, 0, 0, -1, string.Empty, flag, false);
                rates.Add(ocr);
            }
		}

        /// <summary>
        /// Ordinary least-squares slope of O2 against minutes since t0, negated so that falling O2
        /// gives a positive rate. Example: 150, 148, 146 mmHg at 0, 1, 2 min gives a slope of -2
        /// and a return of 2.
        /// </summary>
        private static double OcrTemperatureUsingLineFit(XfeAssay assay, int wellIndex, int tick1, int tick2, TimeSpan t0, List<PlateTickDataSet> plateTickDataSets, List<List<DataPoint>> o2Data)
        {
            double sxy = 0;
            double sx = 0;
            double sy = 0;
            double sxx = 0;
            double n = 0;
            double y = 0;
            double slope = 0;
            // tick2 is inclusive, and o2Data is indexed by this tick and then by well.
            for (int tick = tick1; tick <= tick2; tick++)
            {
                y = o2Data[tick][wellIndex].Data2;

                TimeSpan t = plateTickDataSets[tick].TimeStamp - t0;
                double x = t.TotalMinutes;

                if (tick == tick1)
                {
                    // slope holds the window's first O2 value, not a slope. ScaledRegression
                    // compares each later value against it.
                    slope = y;
                }
                n++;
                sxy += x * y;
                sx += x;
                sy += y;
                sxx += x * x;

                // With ScaledRegression, the fit stops at the first tick whose O2 differs from the
                // window's first value by at least RateModifier.Delta, and that tick is already in
                // the sums.
                if (assay.AssayDataSet.O2DataModifiers.RateModifier.Technique == RateTechnique.ScaledRegression &&
                         Math.Abs(y - slope) >= assay.AssayDataSet.O2DataModifiers.RateModifier.Delta)
                {
                    break; // done at this tick
                }
            }
            // With no points, or all x values equal, the denominator is 0, and 0 is returned
            // instead of dividing.
            if (Math.Abs(n - 0) > double.Epsilon && Math.Abs(n * sxx - sx * sx - 0) > double.Epsilon)
            {
                return -1.0 * ((n * sxy - sx * sy) / (n * sxx - sx * sx));
            }

            return 0;
        }

		/// <summary>
		/// Averages RateModifier.Average ticks at each end of the window and divides the drop by
		/// the minutes between the two groups' centres. Example: tick1 3, tick2 12, Average 3:
		/// since 9 &gt;= 5 the window becomes 4..11, p1 averages 4..6, p2 averages 9..11, and the
		/// time runs from tick 5 to tick 10.
		/// </summary>
		private static void CalculateOcrUsingTwoPoint(XfeAssay assay, int tick2, int tick1, TimeSpan t0, List<DataPoint> rates, TimeSpan rateTime, List<List<DataPoint>> o2Data)
        {
            var pts = assay.AssayDataSet.PlateTickDataSets;
            var avg = 1;
            // When the window is too short for two groups of Average ticks, avg stays 1, and the
            // plain values and timestamps at tick1 and tick2 are used.
            if (tick2 - tick1 >= 2 * assay.AssayDataSet.O2DataModifiers.RateModifier.Average-1) //is there enough room to the do the average
            {
                tick2 -= (assay.AssayDataSet.O2DataModifiers.RateModifier.Average - 1) / 2;
                tick1 += (assay.AssayDataSet.O2DataModifiers.RateModifier.Average - 1) / 2;
				avg = assay.AssayDataSet.O2DataModifiers.RateModifier.Average;
            }

            var _t1 = pts[tick1 + avg / 2].TimeStamp;    
            var _t2 = pts[tick2 - avg / 2].TimeStamp;
            var _span = _t2 - _t1;
            // One time base is shared by all wells, because the window and the tick timestamps are
            // the same for every well.
            double _t = _span.TotalMinutes;

            double rate = 0;

            AnalyteCalibration analyteCal = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[o2DataKey];
            for (int wellIndex = 0; wellIndex < (assay.Plate.RowCount * assay.Plate.ColumnCount); ++wellIndex)
            {
                double p1 = 0;
                double p2 = 0;
                rate = 0;

                //Average the first m ticks of the window
                for (var tick=tick1;tick < tick1+avg;tick++)
                {
                    var y = o2Data[tick][wellIndex].Data2;
                    p1 += y;                    
                }
                p1 /= avg;

                //Average the last m ticks of the window
                for (var tick = tick2-avg+1; tick <= tick2; tick++)
                {
                    var y = o2Data[tick][wellIndex].Data2;
                    p2 += y;
                }
                p2 /= avg;

                //slope between last and first time of average
                if (p2 > 0 && p1 > 0)
                {
                    rate = (p1 - p2) / _t;
                }


                double newRate = FinalO2RateCalculation(rate, assay.AssayDataSet.EnvironmentDataModifiers, assay.AssayDataSet.O2DataModifiers.PlateVolume);
                // _span is reused for the point's x value: minutes from T0 to the rate's middle
                // tick.
                _span = (rateTime - t0);

                int rateSpanIndex = Calculator.GetRateSpanIndexByTickIndex(assay, tick1);
                bool flag = true;
                if (analyteCal.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, wellIndex)][AssayHelper.ColumnIndexFromWellIndex(assay, wellIndex)] == CalibrationQuality.Failed)
                {
                    // Mark not flagged, this well was not calibrated or calibration failed
                    flag = false;
                }
                DataPoint ocr = new DataPoint(wellIndex, rateSpanIndex, _span.TotalMinutes, newRate, 0, 0, -1, string.Empty, flag, false);
                rates.Add(ocr);
            }
		}

        /// <summary>
        /// Calculate the PpOCR result.
        /// </summary>
        /// <param name="assay"></param>
        /// <param name="method"></param>
        /// <param name="validCalibration"></param>
        /// <param name="o2Data"></param>
        /// <param name="isRuntime"></param>
        /// <returns></returns>
        private static CalculatedResult CalculatePpOcr(
                                                    XfeAssay assay,
                                                    O2CalculationMethod method,
                                                    List<bool> validCalibration,
                                                    List<List<DataPoint>> o2Data, 
                                                    bool isRuntime)
        {
            // Point-to-point OCR: for each tick, the O2 change to the next tick over the minutes
            // between them, converted like OCR. Example: 150 then 149 mmHg 0.5 min apart gives 2
            // mmHg/min before FinalO2RateCalculation.
            int numTicks = Calculator.GetTickCount(assay, isRuntime);
            if (numTicks < 2)
            {
                return null;
            }

            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;
            int firstTickIndex = assay.AssayDataSet.RateSpans[0].StartTickIndex;
            int lastTickIndex = numTicks;

            CalculatedResult result = new CalculatedResult(
                                            CalculatedResultType.DifferenceRate,
                                            SourceType.Measured,
                                            "Time",
                                            UnitOfMeasure.MINS,
                                            ocrDataKey,
                                            UnitOfMeasure.mmHgPerMin,
                                            GetMethodDescription(ppocrDataKey, assay, method),
                                            validCalibration);

            AnalyteCalibration analyteCal = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[o2DataKey];

            for (int tick1 = firstTickIndex; tick1 < lastTickIndex; ++tick1)
            {
                int rate = Calculator.GetRateSpanIndexByTickIndex(assay, tick1);
                // A span's end tick is skipped so that tick2 = tick1 + 1 stays inside the same
                // span. Ticks before the span start plus RateModifier.Offset are skipped as well.
                if (tick1 == assay.AssayDataSet.RateSpans[rate].EndTickIndex ||
                    tick1 < (assay.AssayDataSet.RateSpans[rate].StartTickIndex + assay.AssayDataSet.O2DataModifiers.RateModifier.Offset))
                {
                    continue;
                }

                int tick1a = tick1;
                int tick2 = tick1 + 1;

                List<DataPoint> ppocr = new List<DataPoint>();
                // t0 here is the timestamp of the first rate's start tick, taken directly rather
                // than from AssayHelper.GetT0 as the other results do.
                TimeSpan t0 = plateTickDataSets[firstTickIndex].TimeStamp;
                TimeSpan t1 = plateTickDataSets[tick1].TimeStamp;
                TimeSpan t2 = plateTickDataSets[tick2].TimeStamp;
                TimeSpan t = plateTickDataSets[tick1].TimeStamp;
                TimeSpan t3 = t2 - t1;
                double total_time = t3.TotalMinutes;
                for (int w = 0; w < (assay.Plate.RowCount * assay.Plate.ColumnCount); ++w)
                {
                    double o2_1 = o2Data[tick1a][w].Data2;
                    double o2_2 = o2Data[tick2][w].Data2;
                    double ocrNew = FinalO2RateCalculation((o2_1 - o2_2) / total_time, assay.AssayDataSet.EnvironmentDataModifiers, assay.AssayDataSet.O2DataModifiers.PlateVolume);

                    // t3 is reused: first it holds the interval between the two ticks, then the
                    // point's x value in minutes from that local t0.
                    t3 = t - t0;
                    bool flag = true;
                    if (analyteCal.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, w)][AssayHelper.ColumnIndexFromWellIndex(assay, w)] == CalibrationQuality.Failed)
                    {
                        // Mark not flagged, this well was not calibrated or calibration failed
                        flag = false;
                    }
                    // The second DataPoint argument is the tick index tick1, where the other
                    // results pass a rate-span index.
                    DataPoint o2 = new DataPoint(w, tick1, t3.TotalMinutes, ocrNew, 0, 0, -1, string.Empty, flag, false);
                    ppocr.Add(o2);
                }

                result.AddData(ppocr);
            }

            return result;
        }

        /// <summary>
        /// Returns the rate's start tick plus the offset. numTicks ends as one past the end of the
        /// last valid rate span, and an offset at or past that value is clamped to numTicks - 1.
        /// Example: a last valid span ending at tick 23 gives 24, so an offset of 30 becomes 23.
        /// </summary>
        private static int GetRateFirstTick(XfeAssay assay, int rateIndex, int offset)
        {
            int tick1 = assay.AssayDataSet.RateSpans[rateIndex].StartTickIndex;
            int numTicks = assay.AssayDataSet.PlateTickDataSets.Count;
            foreach (var span in assay.AssayDataSet.RateSpans.Where(span => span.ValideRate))
                numTicks = span.EndTickIndex + 1;

			if (offset >= numTicks)
			{
				// Can happen for long wait protocols with short rates, just use the last tick
				offset = numTicks - 1;
			}
            tick1 += offset;
            return tick1;
        }

        /// <summary>
        /// Fills one O2DataTick's O2SternVolmer array with each well's level relative to the given
        /// reference emission and the current ambient O2.
        /// </summary>
        private static void CalculateO2LevelKsv(O2DataTick newTick, AnalyteDataSet analyteDataSet, double avgTempEmission, O2DataModifiers o2DataModifiers, int wellCount, EnvironmentDataModifiers envDataModifiers, bool backgroundOn)
        {
            // We need to know the current partial pressure of oxygen to calculate the O2 level.
            double ambiantPartialPressureO2 = GetAmbiantPartialPressureO2(envDataModifiers);

            for (int w = 0; w < wellCount; ++w)
            {
                newTick.O2SternVolmer[w] = CalculateO2LevelKsvCalculation(w, analyteDataSet.CorrectedEmissionValues[w], avgTempEmission, o2DataModifiers, ambiantPartialPressureO2, backgroundOn);
			}
        }

        /// <summary>
        /// Fills levels for an inserted tick by relaxing from the level at index first toward the
        /// level at index last with a 30 s time constant, timed from the tick after first.
        /// CalculateInterval passes the previous rate's end as first and the new rate's start as
        /// last, so the first inserted tick gets the previous end level exactly.
        /// </summary>
        private static void CalculateO2LevelKsv(int o2Tick, double first, double last, List<double> levels, List<O2DataTick> o2TickData, int wellCount)
        {
            for (int w = 0; w < wellCount; ++w)
            {
                // first and last arrive as doubles and are cast back to list indices here.
                double firstKsv = GetO2KsvLevels(w, o2TickData[(int)first]);
                double lastKsv = GetO2KsvLevels(w, o2TickData[(int)last]);
                var t1 = o2TickData[(int)first + 1].Time;
                var t2 = o2TickData[o2Tick].Time;
                var spn = t2 - t1;
                var tSpan = spn.TotalSeconds;
				levels[w] = CalculateO2LevelKsvCalculationB(firstKsv, lastKsv, tSpan);
            }
        }

        private static double GetO2KsvLevels(int well, O2DataTick o2DataTick)
        {
            return o2DataTick.O2SternVolmer[well];
        }

        /// <summary>
        /// Copies the scratch levels into the tick's O2SternVolmer; i always equals w, so levels
        /// must hold at least wellCount values.
        /// </summary>
        private static void SetO2KsvLevels(List<double> levels, O2DataTick o2DataTick, int wellCount)
        {
            int i = 0;
			for (int w = 0; w < wellCount; ++w)
            {
                double level = levels[i];
                o2DataTick.O2SternVolmer[w] = level;
                i += 1;
            }
        }

        /// <summary>
        /// This is the important function that calculates the O2 results.
        /// </summary>
        /// <param name="assay">The xfe assay</param>
        /// <param name="method">Determines whether to use the Average Baseline or Study option</param>
        /// <param name="backgroundWells">List of wells in the background</param>
        /// <param name="validCalibration">List of boolean flags to mark valid or invalid calibrations</param>
        /// <param name="result">List of results that will be calculated</param>
        /// <param name="isRuntime">true if the plate is running or is complete</param>
        /// <returns></returns>
        private static CalculatedResultSet CreateO2KsvLevels(XfeAssay assay, O2CalculationMethod method, List<int> backgroundWells, List<bool> validCalibration, List<O2Calculation> result, bool isRuntime)
        {
            // Two parallel tick lists are kept at equal length. On levels use the background
            // wells' mean emission as reference, and Off levels use the calibration target
            // emission.
            var theTickDataOn = new List<O2DataTick>();
            var theTickDataOff = new List<O2DataTick>();
            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;
            int numTicks = Calculator.GetTickCount(assay, isRuntime);
            // With no ticks, null is returned, which the callers check before indexing.
            if (numTicks == 0)
            {
                return null;
            }

            int wellCount = assay.Plate.RowCount * assay.Plate.ColumnCount;
            TimeSpan firstTickTime = plateTickDataSets[0].TimeStamp;
            // CalculateInterval must run first: it fills both lists, inserts the ticks that bridge
            // rate gaps, and returns the span map from assay rates to positions in those lists.
            // The later steps read all three.
            List<RateSpan> o2RateRange = CalculateInterval(assay, firstTickTime, numTicks, theTickDataOn, theTickDataOff, backgroundWells, validCalibration);
            ExecuteO2TickCalculations(wellCount, theTickDataOn, theTickDataOff, assay.AssayDataSet.O2DataModifiers, assay.AssayDataSet.EnvironmentDataModifiers);

            CalculatedResultSet resultSet = GetResultSet(assay, method, validCalibration);

            // Background wells select the On list. Without them, the Off list, referenced to the
            // target emission, is read.
            if (backgroundWells.Count > 0)
            {
                FillResults(assay, resultSet, theTickDataOn, o2RateRange, backgroundWells, result, isRuntime);
            }
            else
            {
                FillResults(assay, resultSet, theTickDataOff, o2RateRange, backgroundWells, result, isRuntime);
            }

            return resultSet;
        }

        /// <summary>
        /// Runs the filter and rate model at each position of the On list, on both lists. The lists
        /// are appended in pairs, so each index is valid for both.
        /// </summary>
        private static void ExecuteO2TickCalculations(int wellCount, List<O2DataTick> tickDataOn, List<O2DataTick> tickDataOff, O2DataModifiers o2DataModifiers, EnvironmentDataModifiers edm)
        {
            int countTickDataOn = tickDataOn.Count;
            if (countTickDataOn > 0)
            {
                for (int tick = 0; tick < countTickDataOn; ++tick)
                {
                    ExecuteO2Calculations(wellCount, tick, tickDataOn, o2DataModifiers, edm);
                    ExecuteO2Calculations(wellCount, tick, tickDataOff, o2DataModifiers, edm);
                }
            }
        }

        private static double CalcAvgTempEmission(AnalyteDataSet analyteDataSet, int wellCount, List<int> backgroundWells, List<bool> validCalibration)
        {
            // Mean corrected emission over background wells whose calibration is valid. Example:
            // wells 0 and 5 at 1000 and 1020 give 1010. With no such well the result is 0.
            double avgTemp = 0;
            double count = 0;
            for (var w = 0; w < wellCount; ++w)
            {
                if (backgroundWells.Contains(w) && validCalibration[w])
                {
                    avgTemp += analyteDataSet.CorrectedEmissionValues[w];
                    ++count;
                }
            }
            if (count > 0)
            {
                avgTemp /= count;
            }
            return avgTemp;
        }

        private static List<RateSpan> CalculateInterval(XfeAssay assay, TimeSpan firstTickTime, long numTicks, List<O2DataTick> tickDataOn, List<O2DataTick> tickDataOff, List<int> backgroundWells, List<bool> validCalibration)
        {
            // A per-well scratch buffer for interpolated levels, reused for every inserted tick
            // and for both lists.
            var leakO2CorrectionArray = new List<double>(new double[assay.Plate.RowCount * assay.Plate.ColumnCount]);
            var o2RateRange = new List<RateSpan>();
            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;
            for (var tick = 0; tick < numTicks; ++tick)
            {
                // A span entry is appended only when the rate index equals the current number of
                // entries, so rate indices are expected to appear in order.
                int rateIndex = Calculator.GetRateSpanIndexByTickIndex(assay, tick);

                // fill in new one
                if (rateIndex == o2RateRange.Count)
                {
                    var newRateTick = new RateSpan(0, 0, true);
                    o2RateRange.Add(newRateTick);
                }

                if (rateIndex == 0)
                {
                    // Ticks are timed from tick 0, so ticks before the start of rate 0 keep
                    // non-negative times.
                    CalculateIntervalFirstRate(assay, o2RateRange, plateTickDataSets);
                }
                else
                {
                    CalculateIntervalRate(assay, tickDataOn, tickDataOff, tick, rateIndex, plateTickDataSets, o2RateRange);
                }


                // Times are seconds since plate tick 0, packed into a DateTime counted from tick
                // 0. Time.Ticks therefore converts back to the same elapsed seconds later through
                // TimeSpan.
                TimeSpan t = plateTickDataSets[tick].TimeStamp - firstTickTime;
                double tt = t.TotalSeconds;

                O2DataTick newTickOn = new O2DataTick(assay.Plate.RowCount, assay.Plate.ColumnCount);
                newTickOn.Time = new DateTime(0).AddSeconds(tt);
                newTickOn.Action = ProtocolCommand.Measurement;
                // ExpTag is exp((TauAW + 1/TauW) * elapsed seconds). The Off tick copies the value
                // because it shares the same time.
                newTickOn.ExpTag = CalculateExpTag(newTickOn.Time.Ticks, GetTauAW(assay.AssayDataSet.O2DataModifiers.Plate.TauAW), GetTauW(assay.AssayDataSet.O2DataModifiers.Plate.TauW));

                O2DataTick newTickOff = new O2DataTick(assay.Plate.RowCount, assay.Plate.ColumnCount);
                newTickOff.Time = new DateTime(0).AddSeconds(tt);
                newTickOff.Action = ProtocolCommand.Measurement;
                newTickOff.ExpTag = newTickOn.ExpTag;

                double targetEmission = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[o2DataKey].TargetEmissionValue;
                int wellCount = assay.Plate.RowCount * assay.Plate.ColumnCount;
                // Without background wells, avgTemp is the target emission, so the On and Off
                // lists get identical levels.
                double avgTemp = 0.0f;

                if (backgroundWells.Count > 0)
                {
                    avgTemp = CalcAvgTempEmission(
                                            plateTickDataSets[tick].AnalyteDataSetsByAnalyteName[o2DataKey],
                                            wellCount,
                                            backgroundWells,
                                            validCalibration);
                }
                else
                {
                    avgTemp = targetEmission;
                }

                newTickOff.AvgTempEmission = targetEmission;

                newTickOn.AvgTempEmission = avgTemp;
                CalculateO2LevelKsv(
                    newTickOn,
                    plateTickDataSets[tick].AnalyteDataSetsByAnalyteName[o2DataKey],
                    newTickOn.AvgTempEmission,
                    assay.AssayDataSet.O2DataModifiers,
                    wellCount,
                    assay.AssayDataSet.EnvironmentDataModifiers, 
                    true);
                // Each real tick is appended here, after any ticks CalculateIntervalRate inserted
                // for this tick, so its list position equals the span start that was just
                // recorded.
                tickDataOn.Add(newTickOn);

                CalculateO2LevelKsv(
                    newTickOff,
                    plateTickDataSets[tick].AnalyteDataSetsByAnalyteName[o2DataKey],
                    newTickOff.AvgTempEmission,
                    assay.AssayDataSet.O2DataModifiers,
                    wellCount,
                    assay.AssayDataSet.EnvironmentDataModifiers, 
                    false);
                tickDataOff.Add(newTickOff);
                
                // The interpolation has to follow the add above, because it reads the level at the
                // new rate's start position. It fills only the inserted positions between the
                // previous span's end and this start, in both lists.
                if ((tick == assay.AssayDataSet.RateSpans[rateIndex].StartTickIndex) && (rateIndex > 0))
                {
                    double last = o2RateRange[rateIndex - 1].EndTickIndex;
                    double first = o2RateRange[rateIndex].StartTickIndex;
                    for (int i = (int)last + 1; i < (int)first; ++i)
                    {
                        CalculateO2LevelKsv(i, last, first, leakO2CorrectionArray, tickDataOn, wellCount);
                        SetO2KsvLevels(leakO2CorrectionArray, tickDataOn[i], wellCount);
                        CalculateO2LevelKsv(i, last, first, leakO2CorrectionArray, tickDataOff, wellCount);
                        SetO2KsvLevels(leakO2CorrectionArray, tickDataOff[i], wellCount);
                    }
                }
            }
            return o2RateRange;
        }

        private static void CalculateIntervalRate(XfeAssay assay, List<O2DataTick> tickDataOn, List<O2DataTick> tickDataOff, int t, int rateIndex, List<PlateTickDataSet> plateTickDataSets, List<RateSpan> o2RateRange)
        {
            // The rate refers to the O2 rate spans which might be different from the assay rates because we can 
            // have invalid rates because of protocols. It copies the previous rate if the corresponding 
            // rate was not valid.
            if (t == assay.AssayDataSet.RateSpans[rateIndex].StartTickIndex)
            {
                TimeSpan prevRateStartTime = plateTickDataSets[assay.AssayDataSet.RateSpans[rateIndex - 1].StartTickIndex].TimeStamp;
                TimeSpan prevRateEndTime = plateTickDataSets[assay.AssayDataSet.RateSpans[rateIndex - 1].EndTickIndex].TimeStamp;
                TimeSpan rateStartTime = plateTickDataSets[assay.AssayDataSet.RateSpans[rateIndex].StartTickIndex].TimeStamp;
                // At a rate's first tick, the gap to the previous rate is filled with evenly
                // spaced ticks. Example: a previous rate of 3 ticks spanning 120 s gives 40 s per
                // tick, a 200 s gap gives 200 / 40 - 1 = 4 inserted ticks, and this rate then
                // starts 5 positions after the previous end.
                double measureTimeSpan = (prevRateEndTime - prevRateStartTime).TotalSeconds / (assay.AssayDataSet.RateSpans[rateIndex - 1].EndTickIndex - assay.AssayDataSet.RateSpans[rateIndex - 1].StartTickIndex + 1);
                double rateTimeSpan = (rateStartTime - prevRateEndTime).TotalSeconds;
                // The tick interval is truncated to whole seconds. An interval under 1 s becomes 0
                // and the following (whole-second) division throws.
                int iTickTimeSpan = (int)measureTimeSpan;
                int numTicks = (int)rateTimeSpan / iTickTimeSpan - 1;
                int listCount = tickDataOn.Count;
                // Inserted ticks are timed from the last entry in the On list, which is the latest
                // real tick.
                DateTime startTime = tickDataOn[listCount - 1].Time;

                if (numTicks > 0)
                {
                    for (int tt = 1; tt <= numTicks; ++tt)
                    {
                        O2DataTick dataTickOn = GetO2DataTick(assay, startTime, tt, iTickTimeSpan, ProtocolCommand.RunAndMeasure);
                        tickDataOn.Add(dataTickOn);

                        O2DataTick dataTickOff = GetO2DataTick(assay, startTime, tt, iTickTimeSpan, ProtocolCommand.RunAndMeasure);
                        tickDataOff.Add(dataTickOff);
                    }
                }
                // The ValideRate copied from the previous span here is replaced immediately by the
                // statement below.
                o2RateRange[rateIndex] = new RateSpan(o2RateRange[rateIndex - 1].EndTickIndex + numTicks + 1, o2RateRange[rateIndex - 1].EndTickIndex + numTicks + 1, o2RateRange[rateIndex - 1].ValideRate);
            }
            // Runs on every tick of the rate. It keeps the start and sets the end so this span has
            // the same length as the assay's span, together with its validity flag.
            o2RateRange[rateIndex] = new RateSpan(
                o2RateRange[rateIndex].StartTickIndex,
                o2RateRange[rateIndex].StartTickIndex + assay.AssayDataSet.RateSpans[rateIndex].EndTickIndex - assay.AssayDataSet.RateSpans[rateIndex].StartTickIndex,
                assay.AssayDataSet.RateSpans[rateIndex].ValideRate);
        }

        /// <summary>
        /// Rate 0 maps one-to-one: its span in the tick lists equals the assay's rate 0 span, and
        /// it replaces whatever entry index 0 held.
        /// </summary>
        private static TimeSpan CalculateIntervalFirstRate(XfeAssay assay, List<RateSpan> o2RateRange, List<PlateTickDataSet> plateTickDataSets)
        {
            var curRateTick = new RateSpan(
                assay.AssayDataSet.RateSpans[0].StartTickIndex,
                assay.AssayDataSet.RateSpans[0].EndTickIndex,
                assay.AssayDataSet.RateSpans[0].ValideRate);


            if (o2RateRange.Count == 0)
            {
                o2RateRange.Add(curRateTick);
            }
            else
            {
                o2RateRange[0] = curRateTick;
            }

            return plateTickDataSets[assay.AssayDataSet.RateSpans[0].StartTickIndex].TimeStamp;
        }

        /// <summary>
        /// Builds an inserted tick tt steps of iTickTimeSpan seconds after startTime. Its ExpTag is
        /// computed from that time, just as for a real tick.
        /// </summary>
        private static O2DataTick GetO2DataTick(XfeAssay assay, DateTime startTime, int tt, int iTickTimeSpan, ProtocolCommand cmd)
        {
            O2DataTick theTick = new O2DataTick(assay.Plate.RowCount, assay.Plate.ColumnCount);
            theTick.Time = startTime;
            theTick.Time = startTime.AddSeconds(tt * iTickTimeSpan);
            theTick.Action = cmd;
            theTick.ExpTag = CalculateExpTag(theTick.Time.Ticks, GetTauAW(assay.AssayDataSet.O2DataModifiers.Plate.TauAW), GetTauW(assay.AssayDataSet.O2DataModifiers.Plate.TauW));
            return theTick;
        }

        /// <summary>
        /// Adds rows only for the calculations listed in result, and indexes resultSet under each
        /// requested key, so those entries must already exist.
        /// </summary>
        private static void FillResults(XfeAssay assay, CalculatedResultSet resultSet, List<O2DataTick> theTickData, List<RateSpan> o2RateRange, List<int> backgroundWells, List<O2Calculation> result, bool isRuntime)
        {
            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;
            // secondRateIndex is the rate-span index of tick 0. AddOcr uses it as its first rate,
            // while AddPpOcr starts at 0.
            int secondRateIndex = Calculator.GetRateSpanIndexByTickIndex(assay, 0);
            int rateCount = Calculator.GetRateCount(assay, isRuntime);

            int wellCount = assay.Plate.RowCount * assay.Plate.ColumnCount;
            var firstTickIndex = assay.AssayDataSet.RateSpans[0].StartTickIndex;
            var t0 = AssayHelper.GetT0(assay);



            if (result.Contains(O2Calculation.O2))
            {
                List<List<DataPoint>> data = AddO2(assay, theTickData, o2RateRange, plateTickDataSets, t0, wellCount);
                resultSet[o2DataKey].DataMatrix.AddRange(data);
            }

            if (result.Contains(O2Calculation.OCR))
            {
                List<List<DataPoint>> data = AddOcr(assay, theTickData, o2RateRange, backgroundWells, secondRateIndex, rateCount, plateTickDataSets, t0, wellCount);
                resultSet[ocrDataKey].DataMatrix.AddRange(data);
            }

            if (result.Contains(O2Calculation.PPOCR))
            {
                List<List<DataPoint>> data = AddPpOcr(assay, theTickData, o2RateRange, backgroundWells, rateCount, plateTickDataSets, t0, wellCount);
                resultSet[ppocrDataKey].DataMatrix.AddRange(data);
            }
        }
		
        /// <summary>
        /// One row per real plate tick whose rate index has a span entry, reading the level from
        /// the matching list position. Example: an assay rate starting at tick 12 and mapped to
        /// position 16 reads tick 14 from position 18.
        /// </summary>
        private static List<List<DataPoint>> AddO2(XfeAssay assay, List<O2DataTick> theTickData, List<RateSpan> o2RateRange, List<PlateTickDataSet> plateTickDataSets, TimeSpan t0, int wellCount)
        {
            var data = new List<List<DataPoint>>();

            AnalyteCalibration analyteCal = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[o2DataKey];
            for (var tick = 0; tick < plateTickDataSets.Count; ++tick)
            {
                var row = new List<DataPoint>();

                // calculate relative time
                TimeSpan relativeTime = plateTickDataSets[tick].TimeStamp - t0;

                // Update the rates
                int rateSpanIndex = Calculator.GetRateSpanIndexByTickIndex(assay, tick);
                if (o2RateRange.Count > rateSpanIndex)
                {
                    int o2TickIndex = tick - assay.AssayDataSet.RateSpans[rateSpanIndex].StartTickIndex + o2RateRange[rateSpanIndex].StartTickIndex;
                    for (int w = 0; w < wellCount; ++w)
                    {
                        double o2value = 0.0;
                        // Levels are read only once the list holds at least seven entries, the
                        // length of the filter window, and while the real tick is below the list
                        // length. Otherwise the well reads 0.
                        if (theTickData.Count >= 7 && (tick < theTickData.Count))
                        {
                            o2value = theTickData[o2TickIndex].O2SternVolmer[w];
                        }

                        bool flag = true;
                        if (analyteCal.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, w)][AssayHelper.ColumnIndexFromWellIndex(assay, w)] == CalibrationQuality.Failed)
                        {
                            // Mark not flagged, this well was not calibrated or calibration failed
                            flag = false;
                        }
                        DataPoint point = new DataPoint(w, rateSpanIndex, relativeTime.TotalMinutes, o2value, 0, 0, -1, string.Empty, flag, false);
                        row.Add(point);
                    }

                    data.Add(row);
                }
            }

            return data;
        }

        /// <summary>
        /// For each rate, averages each well's per-tick OCR over the span with three positions
        /// trimmed from each end. Example: span 10..19 averages positions 13..16.
        /// </summary>
        private static List<List<DataPoint>> AddOcr(XfeAssay assay, List<O2DataTick> theTickData, List<RateSpan> o2RateRange, List<int> backgroundWells, int startRateIndex, int rateCount, List<PlateTickDataSet> plateTickDataSets, TimeSpan t0, int wellCount)
        {
            var data = new List<List<DataPoint>>();

            AnalyteCalibration analyteCal = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[o2DataKey];

            for (var rate = startRateIndex; rate < rateCount; ++rate)
            {
                var row = new List<DataPoint>();
                var tickForTimeStart = assay.AssayDataSet.RateSpans[rate].StartTickIndex;
                var tickForTimeEnd = assay.AssayDataSet.RateSpans[rate].EndTickIndex;
                TimeSpan rateTime = plateTickDataSets[(tickForTimeEnd + tickForTimeStart) / 2].TimeStamp - t0;  // "right" most one (actually the middle tick of the rate)
                int tick1 = o2RateRange[rate].StartTickIndex;
                int tick2 = o2RateRange[rate].EndTickIndex;
                int offset = 3;

                // The first tick in the rate will have 0 (zero) OCR level, 
                // so we need to skip that tick
                tick2 -= offset;
                tick1 += offset;


                // Spans shorter than seven positions are skipped, which leaves at least one
                // position after trimming. Those rates get no row, so row order no longer matches
                // rate index.
                if (o2RateRange[rate].EndTickIndex - o2RateRange[rate].StartTickIndex + 1 >= 7)
                {
                    for (int w = 0; w < wellCount; ++w)
                    {
                        double rate2 = 0.0;
                        int count = 0;
                        for (int tick = tick1; tick <= tick2; ++tick)
                        {
                            rate2 += theTickData[tick].OCR[w];
                            count++;
                        }
                        if (count > 0)
                        {
                            rate2 /= count;
                        }

                        if (backgroundWells.Contains(w))
                        {
                            // Zero out all of the background
                            rate2 = 0.0;
                        }

                        bool flag = true;
                        if (analyteCal.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, w)][AssayHelper.ColumnIndexFromWellIndex(assay, w)] == CalibrationQuality.Failed)
                        {
                            // Mark not flagged, this well was not calibrated or calibration failed
                            flag = false;
                        }

                        // Each point stores the rate index and the minutes to the rate's middle
                        // tick.
                        DataPoint ocrPoint = new DataPoint(w, rate, rateTime.TotalMinutes, rate2, 0, 0, -1, string.Empty, flag, false);
                        row.Add(ocrPoint);
                    }
                }
                else
                {
                    continue; // do not add
                }
                data.Add(row);
            }

            return data;
        }

        /// <summary>
        /// Collect the OCR levels of each tick of every rate
        /// </summary>
        /// <param name="assay"></param>
        /// <param name="theTickData"></param>
        /// <param name="o2RateRange"></param>
        /// <param name="backgroundWells"></param>
        /// <param name="rateCount"></param>
        /// <param name="plateTickDataSets"></param>
        /// <param name="t0"></param>
        /// <param name="wellCount"></param>
        /// <returns></returns>
        private static List<List<DataPoint>> AddPpOcr(XfeAssay assay, List<O2DataTick> theTickData, List<RateSpan> o2RateRange, List<int> backgroundWells, int rateCount, List<PlateTickDataSet> plateTickDataSets, TimeSpan t0, int wellCount)
        {
            var ppocrData = new List<List<DataPoint>>();

            AnalyteCalibration analyteCal = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[o2DataKey];

            // Unlike AddOcr, rates start at 0, and each kept tick becomes its own row.
            for (var rate2 = 0; rate2 < rateCount; ++rate2)
            {
                var tick1 = o2RateRange[rate2].StartTickIndex;
                var tick2 = o2RateRange[rate2].EndTickIndex;

                // The first tick in the rate will have 0 (zero) OCR level, 
                // so we need to skip that tick
                tick2 -= 3;
                tick1 += 3;
                if (tick1 <= tick2)
                {
                    var realfirstTick = assay.AssayDataSet.RateSpans[rate2].StartTickIndex;
                    for (int tick = tick1; tick <= tick2; ++tick)
                    {
                        // realTick maps a list position back to the plate tick for its timestamp.
                        // Example: assay start 12, list start 16 and position 19 give tick 15.
                        int realTick = realfirstTick + tick - o2RateRange[rate2].StartTickIndex;

                        TimeSpan timeSpanOffset = plateTickDataSets[realTick].TimeStamp - t0;
                        var row = new List<DataPoint>();

                        // This length test depends only on the span, so either every tick of a
                        // rate gets a row or none does.
                        if (o2RateRange[rate2].EndTickIndex - o2RateRange[rate2].StartTickIndex + 1 >= 7)
                        {
                            for (int w = 0; w < wellCount; ++w)
                            {
                                double ppocr = theTickData[tick].OCR[w];
                                if (backgroundWells.Contains(w))
                                {
                                    // Zero out all of the background
                                    ppocr = 0.0;
                                }
                                bool flag = true;
                                if (analyteCal.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, w)][AssayHelper.ColumnIndexFromWellIndex(assay, w)] == CalibrationQuality.Failed)
                                {
                                    // Mark not flagged, this well was not calibrated or calibration failed
                                    flag = false;
                                }
                                DataPoint point = new DataPoint(w, rate2, timeSpanOffset.TotalMinutes, ppocr, 0, 0, -1, string.Empty, flag, false);
                                row.Add(point);
                            }
                            ppocrData.Add(row);
                        }
                    }
                }
            }
            return ppocrData;
        }

        /// <summary>
        /// For list position tick, filters the seven positions ending there and stores the result
        /// three back. It then computes F1 at that centre, and F2-F4 and the corrected rates one
        /// position further back. Example: at tick 10 the window is 4..10, SG and F1 go to 7, F2-F4
        /// and rates to 6.
        /// </summary>
        private static void ExecuteO2Calculations(int wellCount, int tick, List<O2DataTick> theTickData, O2DataModifiers o2DataModifiers, EnvironmentDataModifiers edm)
        {
            double[] g1A = new double[wellCount];
            double[] g2A = new double[wellCount];
            double[] g3A = new double[wellCount];

            int savitzkyGolayTick = CalculateSavitzkyGolay(tick, g1A, g2A, g3A, theTickData, wellCount, o2DataModifiers);
            // A negative centre, tick below 3, does nothing. For ticks 3..5,
            // CalculateSavitzkyGolay returns before filling the arrays, so zero SG values are
            // stored at positions 0..2.
            if (savitzkyGolayTick >= 0)
            {
                SetSavitzkyGolay(g1A, g2A, g3A, theTickData[savitzkyGolayTick], wellCount);
                double[] f1A = new double[wellCount];
                double[] f2A = new double[wellCount];
                double[] f3A = new double[wellCount];
                double[] f4A = new double[wellCount];


                CalculateF1(savitzkyGolayTick, f1A, theTickData, wellCount, o2DataModifiers);
                SetF1Array(f1A, theTickData[savitzkyGolayTick], wellCount);

                double[] r1A = new double[wellCount];
                double[] r2A = new double[wellCount];
                // F2-F4 at centre-1 read Array1 at centre-2 through centre, so Array1 at the
                // centre must already be set, as it is just above.
                if (savitzkyGolayTick > (0))
                {
                    CalculateF2F3F4(savitzkyGolayTick - 1, f2A, f3A, f4A, theTickData, wellCount);
                    SetF2F3F4Array(f2A, f3A, f4A, theTickData[savitzkyGolayTick - 1], wellCount);

                     // Only calculate the rates beyond 3 ticks, since OCR is calculated only from tick 3 onwards.
                    CalculateCorrectedRates(r1A, r2A, savitzkyGolayTick<4 ? null : theTickData[savitzkyGolayTick - 1], wellCount, o2DataModifiers, edm);
                    // Rates land on centre-1, the same position whose O2Level was just written.
                    SetRates(wellCount, r1A, r2A, theTickData[savitzkyGolayTick - 1]);
                }
                if (savitzkyGolayTick > 1)
                {
                    // Only the last list position runs this closing step. No later call will reach
                    // its centre, so F2-F4 and the rates for it are computed here.
                    if (tick == (theTickData.Count - 1))
                    {
                        CalculateLastF2F3F4(savitzkyGolayTick, f2A, f3A, f4A, theTickData, wellCount);
                        SetF2F3F4Array(f2A, f3A, f4A, theTickData[savitzkyGolayTick], wellCount);

                        // Only calculate the rates beyond 3 ticks, since OCR is calculated only from tick 3 onwards.
                        CalculateCorrectedRates(r1A, r2A, savitzkyGolayTick<3 ? null : theTickData[savitzkyGolayTick], wellCount, o2DataModifiers, edm);
                        SetRates(wellCount, r1A, r2A, theTickData[savitzkyGolayTick]);
                    }
                }
            }
        }

        /// <summary>
        /// Like CalculateF2F3F4, but uses the three positions ending at o2Tick. With fewer than
        /// four ticks F2 and F3 are 0, and F4 is just tick 0's level over ExpTag.
        /// </summary>
        private static void CalculateLastF2F3F4(int o2Tick, double[] f2A, double[] f3A, double[] f4A, List<O2DataTick> theTickData, int wellCount)
        {
            int count = theTickData.Count;
            double t = 0.0;
            double t1 = 0.0;
            double t2 = 0.0;

            if (count >= 4)
            {
                t2 = new TimeSpan(theTickData[o2Tick - 2].Time.Ticks).TotalSeconds;
                t1 = new TimeSpan(theTickData[o2Tick - 1].Time.Ticks).TotalSeconds;
                t = new TimeSpan(theTickData[o2Tick].Time.Ticks).TotalSeconds;
            }

            for (int w = 0; w < wellCount; ++w)
            {
                if (count < 4)
                {
                    f2A[w] = 0.0;
                    f3A[w] = 0.0;
                }
                else
                {
                    double o2tm2 = theTickData[o2Tick - 2].Array1[w];
                    double o2tm1 = theTickData[o2Tick - 1].Array1[w];
                    double o2t = theTickData[o2Tick].Array1[w];

                    // f2 combines the three Array1 values with their times. The leading (t1 - t)
                    // factor makes it 0 when the last two times coincide.
                    f2A[w] = -((t1 - t) * (-((t1 - t) * (t1 - t) * o2tm2) + (t2 - t) * (3.0 * t2 - 2.0 * t1 - t) * o2tm1 + (t2 - t1) * (3.0 * t2 - t1 - 2.0 * t) * o2t)) / (6.0 * (t2 - t1) * (t2 - t));
                    // f3 accumulates: each position adds its f2 to the previous position's Array3.
                    // f4 then divides tick 0's level plus that running total by this position's
                    // ExpTag.
                    f3A[w] = f2A[w] + theTickData[o2Tick - 1].Array3[w];
                }
                f4A[w] = (1.0f / theTickData[o2Tick].ExpTag) * (theTickData[0].O2SternVolmer[w] + f3A[w]);
            }
        }

        /// <summary>
        /// Calculates Rate corrected for derivatives.
        /// </summary>
        /// <param name="o2Tick">The number of data point to calculate rates for.</param>
        /// <param name="g1A">The g1 vector from Savitzky Golai filter</param>
        /// <param name="g2A">The g2 vector from Savitzky Golai filter</param>
        /// <param name="g3A">The g3 vector from Savitzky Golai filter</param>
        /// <param name="theTickData">A collection containing calculated results from data for each point in a series (ticks).</param>
        /// <param name="wellCount">The number of wells calculate rates for.</param>
        /// <param name="o2DataModifiers"> Oxygen data parameters.</param>
        /// <returns>The index of the data point the results will be saved to.</returns>
        /// <description>
        /// 
        /// This function does two things:
        ///     1) It sets the g1, g2, and g3 vector for the tick before the current. Between ticks O1, O2 and O3, calculate the g1, g2 and g3 at the middle of the range (which is O2).
        ///     2) Then, calculates the cumulative smoothed o2 for the tick before the current one
        /// </description>
        private static int CalculateSavitzkyGolay(int o2Tick, double[] g1A, double[] g2A, double[] g3A, List<O2DataTick> theTickData, int wellCount, O2DataModifiers o2DataModifiers)
        {
            // We need at least 3 ticks to start calculating Rates.
            if (o2Tick < 6)
            {
                // Returns tick - 3 without filling the arrays, so ticks 0..2 give negative centres
                // the caller ignores.
                return (o2Tick - 3);
            }

            for (int w = 0; w < wellCount; ++w)
            {
                g1A[w] = 0.0;
                g2A[w] = 0.0;
                g3A[w] = 0.0;
                if (o2Tick >= 6)
                {
                    double g1 = 0.0;
                    double g2 = 0.0;
                    double g3 = 0.0;
                    double g4 = 0.0;
                    double g5 = 0.0;
                    // Each sum uses seven taps, so SGA1, SGA2, Smoothing, SGB1 and SGB2 each need
                    // at least seven entries. g1 is SGA1-weighted O2 over SGB1-weighted time, g2
                    // divides by the square of SGB2-weighted time, and g3 is the
                    // Smoothing-weighted O2.
                    for (int j = 0; j < 7; ++j)
                    {
                        double o2 = theTickData[o2Tick - 6 + j].O2SternVolmer[w];
                        DateTime dti = theTickData[o2Tick - 6 + j].Time;
                        TimeSpan ti = new TimeSpan(dti.Ticks);
                        double time = ti.TotalSeconds;
                        g1 = g1 + o2DataModifiers.SGA1[j] * o2;
                        g2 = g2 + o2DataModifiers.SGA2[j] * o2;
                        g3 = g3 + (o2DataModifiers.Smoothing[j] * o2);
                        g4 = g4 + o2DataModifiers.SGB1[j] * time;
                        g5 = g5 + o2DataModifiers.SGB2[j] * time;
                    }
                    g1A[w] = g1 / g4;
                    g2A[w] = g2 / (g5 * g5);
                    g3A[w] = g3;
                }
            }
            return (o2Tick - 3);
        }

        private static void SetSavitzkyGolay(double[] g1A, double[] g2A, double[] g3A, O2DataTick theTick, int wellCount)
        {
            for (int w = 0; w < wellCount; ++w)
            {
                theTick.SavitzkyGolay1[w] = g1A[w];
                theTick.SavitzkyGolay2[w] = g2A[w];
                theTick.SavitzkyGolay3[w] = g3A[w];
            }
        }

        /// <summary>
        /// F1 = ExpTag * (TauAW * CO + (level + TauP * SavitzkyGolay1) / TauW), using the SG values
        /// stored at this position just before. TauP comes from the plate modifiers like the
        /// others.
        /// </summary>
        private static void CalculateF1(int o2Tick, double[] f1A, List<O2DataTick> theTickData, int wellCount, O2DataModifiers o2DataModifiers)
        {
            O2PlateDataModifiers plate = o2DataModifiers.Plate;

            double tauAw = GetTauAW(plate.TauAW);
            double co = plate.CO;
            double tauW = GetTauW(plate.TauW);
            double tauP = GetTauP(plate.TauP);
            for (int w = 0; w < wellCount; ++w)
            {
                f1A[w] = CalculateF1Calculation(theTickData[o2Tick].ExpTag, theTickData[o2Tick].O2SternVolmer[w], theTickData[o2Tick].SavitzkyGolay1[w], tauAw, co, tauW, tauP);
            }
        }

        private static void SetF1Array(double[] f1A, O2DataTick theTick, int wellCount)
        {
            for (int w = 0; w < wellCount; ++w)
            {
                theTick.Array1[w] = f1A[w];
            }
        }

        /// <summary>
        /// At the first or last list position, F2 and F3 are 0. Otherwise f2 combines Array1 at
        /// o2Tick-1, o2Tick and o2Tick+1 with their times, f3 adds it to the previous position's
        /// Array3, and f4 turns the running total into O2Level.
        /// </summary>
        private static void CalculateF2F3F4(int o2Tick, double[] f2A, double[] f3A, double[] f4A, List<O2DataTick> theTickData, int wellCount)
        {
            int count = theTickData.Count;
            double t_1 = 0;
            double t = 0;
            double t1 = 0;
            if ((o2Tick != 0) && (o2Tick != (count - 1)))
            {
                t_1 = (new TimeSpan(theTickData[o2Tick - 1].Time.Ticks)).TotalSeconds;
                t = (new TimeSpan(theTickData[o2Tick].Time.Ticks)).TotalSeconds;
                t1 = (new TimeSpan(theTickData[o2Tick + 1].Time.Ticks)).TotalSeconds;
            }

            for (int w = 0; w < wellCount; ++w)
            {
                if ((o2Tick == 0) || (o2Tick == (count - 1)))
                {
                    f2A[w] = 0;
                    f3A[w] = 0;
                }
                else
                {
                    double o2tm1 = theTickData[o2Tick - 1].Array1[w];
                    double o2tm0 = theTickData[o2Tick].Array1[w];
                    double o2tm2 = theTickData[o2Tick + 1].Array1[w];

                    f2A[w] = -((t_1 - t) * ((2 * t_1 + t - 3 * t1) * (t - t1) * o2tm1 + (t_1 + 2 * t - 3 * t1) * (t_1 - t1) * o2tm0 - (Math.Pow(t_1 - t, 2.0)) * o2tm2)) / (6 * (t_1 - t1) * (t - t1));
                    f3A[w] = f2A[w] + theTickData[o2Tick - 1].Array3[w];
                }

                f4A[w] = (1 / (theTickData[o2Tick].ExpTag)) * ((theTickData[0].O2SternVolmer[w]) + f3A[w]);
            }
        }

        private static void SetF2F3F4Array(double[] f2A, double[] f3A, double[] f4A, O2DataTick theTick, int wellCount)
        {
            for (int w = 0; w < wellCount; ++w)
            {
                theTick.Array2[w] = f2A[w];
                theTick.Array3[w] = f3A[w];
                theTick.O2Level[w] = f4A[w];
            }
        }

        /// <summary>
        /// r1 combines ambient O2, the filtered level, O2Level and the two SG terms, weighted by
        /// the plate time constants. r2 scales r1 by chamber volume and by dissolved O2 per ambient
        /// mmHg. A null tick gives zeros for every well.
        /// </summary>
        private static void CalculateCorrectedRates(double[] r1A, double[] r2A, O2DataTick o2DataTick, int wellCount, O2DataModifiers o2DataModifiers, EnvironmentDataModifiers edm)
        {
            double ambiantPartialPressureO2 = GetAmbiantPartialPressureO2(edm);
            double disolvedO2Concentration = GetDisolvedO2Concentration(edm) * 1000; //convert disolved o2 to nmol/ml a unit of volume
            double tauAc = GetTauAC(o2DataModifiers.Plate.TauAC);
            double tauC = GetTauC(o2DataModifiers.Plate.TauC);
            double tauP = GetTauP(o2DataModifiers.Plate.TauP);
            double cV = Getcv(o2DataModifiers.Plate.ChamberVolume);

            // o2NotCorrectedRates is the vector of calculated rates before correction
            // Compute r1 and r2
            // r1 and r2 are vectors of corrected rates
            // The ExpTag is subtracted from time to make the numbers used in the calculations 
            // maller and avoid floating point errors.
            for (int w = 0; w < wellCount; ++w)
            {
                if (o2DataTick == null)
                {
                    r1A[w] = 0;
                    r2A[w] = 0;
                }
                else
                {
                    r1A[w] =
                        (1 / tauAc) * ambiantPartialPressureO2 -
                        ((1 / tauAc + 1 / tauC) * o2DataTick.SavitzkyGolay3[w]) +
                        ((1 / tauC) * o2DataTick.O2Level[w]) -
                        ((1 / tauAc + 1 / tauP + 1 / tauC) * o2DataTick.SavitzkyGolay1[w]) * tauP -
                        o2DataTick.SavitzkyGolay2[w] * tauP;

                    // The constant factor is 1e9 * 60 * 1e-6 = 60000. Example: volume 2, r1 0.1,
                    // concentration 0.2 (200 after the * 1000) and ambient 150 give 60000 * 2 *
                    // 0.1 * 200 / 150 = 16000.
                    r2A[w] = (Math.Pow(10, 9) * 60 * cV) * Math.Pow(10, -6) * ((r1A[w] * disolvedO2Concentration) / ambiantPartialPressureO2);
                }
            }
        }

        private static void SetRates(int wellCount, double[] r1, double[] r2, O2DataTick tickData)
        {
            for (int w = 0; w < wellCount; ++w)
            {
                tickData.Rate1[w] = r1[w];
                tickData.OCR[w] = r2[w];
            }
        }
		
        /// <summary>
        /// Value stored in Array1; exp is the position's ExpTag, so later positions are weighted by
        /// larger factors.
        /// </summary>
        private static double CalculateF1Calculation(double exp, double stern, double golay, double tauAw, double co, double tauW, double tauP)
        {
            double o2LagModel = exp * ((tauAw * co) + ((1 / tauW) * (stern + tauP * golay)));
            return o2LagModel;
        }

        /// <summary>
        /// Example: first 150, last 140 and 30 s give 140 - 10 * e^-1, about 136.32. At 0 s the
        /// result equals firstKsv, and it approaches lastKsv as time grows.
        /// </summary>
        private static double CalculateO2LevelKsvCalculationB(double firstKsv, double lastKsv, double tSpan)
        {
            return lastKsv - (lastKsv - firstKsv) * Math.Exp(-tSpan / 30);
		}

        /// <summary>
        /// Ambient plus FO * (ref - E) / E / ref / ksv, so a well at the reference emission reads
        /// exactly ambient. Example: ambient 150, FO 2000, ref 1000, E 1100 and ksv 0.01 give about
        /// 131.8. CorrectedKsv replaces Ksv when DoKsvTempCorrection is set.
        /// </summary>
        private static double CalculateO2LevelKsvCalculation(int wellIndex, double correctedEmission, double avgTempEmission, O2DataModifiers o2DataModifiers, double ambiantPartialPressureO2, bool backgroundOn)
        {
            double ksv = o2DataModifiers.Ksv;
            if (o2DataModifiers.DoKsvTempCorrection)
            {
                ksv = o2DataModifiers.CorrectedKsv;
            }

            return ambiantPartialPressureO2 + o2DataModifiers.FO * (avgTempEmission - correctedEmission) / correctedEmission / avgTempEmission / ksv;
        }

        /// <summary>
        /// exp((tauAw + 1/tauW) * seconds), with .NET ticks converted through TimeSpan. At time 0
        /// the value is 1.
        /// </summary>
        private static double CalculateExpTag(long ticks, double tauAw, double tauW)
        {
            TimeSpan t = new TimeSpan(ticks);
            double expAw = (tauAw + 1 / tauW) * (t.TotalSeconds);
            return Math.Exp(expAw);
        }

        /// <summary>
        /// (FO / E - 1) / ksv. Example: FO 1200, E 1000 and ksv 0.002 give 100 mmHg. A zero
        /// emission returns 0 instead of dividing.
        /// </summary>
        private static double O2LevelFromO2CountKsv(int wellIndex, double correctEmissionValue, O2DataModifiers o2DataModifiers)
        {
            double result = 0;

            if (Math.Abs(correctEmissionValue - 0) < Double.Epsilon)
            {
                return result;
            }

            double ksv = o2DataModifiers.Ksv;
            if (o2DataModifiers.DoKsvTempCorrection)
            {
                ksv = o2DataModifiers.CorrectedKsv;
            }

            return (o2DataModifiers.FO / correctEmissionValue - 1) / ksv;
        }

        /// <summary>
        /// conversion = concentration * volume / 1e6, divided by ambient, times the rate, times
        /// 1e12. Example: rate 2, concentration 200, volume 5 and ambient 150 give 2 * (0.001 /
        /// 150) * 1e12, about 1.33e7.
        /// </summary>
        private static double FinalO2RateCalculation(double rateCount, EnvironmentDataModifiers edm, double ocrRateVolume)
        {
            // Get the oxygen amount of the Sample and background plates
            double ambiantPartialPressureO2 = GetAmbiantPartialPressureO2(edm);
            double dissolvedQ2Concentration = GetDisolvedO2Concentration(edm);

            double conversionFactor = dissolvedQ2Concentration * ocrRateVolume / 1000000;
            double nmol = conversionFactor / ambiantPartialPressureO2; //dissolved oxygen

            double rate0 = rateCount * nmol;
            double umol = rate0;
            double r2 = umol * 1000000000 * 1000;  //mmHg*ul/min/Liter
            return r2;
        }

        /// <summary>
        /// Ambient plus (corrected - reference) / -gain, so a rise in emission lowers the O2 level.
        /// Example: ambient 152, reference 30000, corrected 30500 and gain 500 give 151.
        /// </summary>
        private static double CalculateO2LevelFromO2Count(EnvironmentDataModifiers envDataModifier, double emissions, double correctedEmissions, double gain)
        {
            double ambiantPartialPressureO2 = GetAmbiantPartialPressureO2(envDataModifier);

            double deltaMmHg = correctedEmissions - emissions;
            deltaMmHg /= -gain;

            double mmHgOxygen = ambiantPartialPressureO2 + deltaMmHg;

            return mmHgOxygen;
        }

        /// <summary>
        /// Each of these accessors returns its argument unchanged, so the plate constants reach the
        /// formulas exactly as configured in O2DataModifiers.
        /// </summary>
        private static double GetTauAC(double tau)
        {
            return tau;
        }

        private static double GetTauAW(double tau)
        {
            return tau;
        }

        private static double GetTauW(double tau)
        {
            return tau;
        }

        private static double GetTauP(double tau)
        {
            return tau;
        }

        private static double GetTauC(double tau)
        {
            return tau;
        }

        private static double Getcv(double cv)
        {
            return cv;
        }

		#endregion
	}
}
