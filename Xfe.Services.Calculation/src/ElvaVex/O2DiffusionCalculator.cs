/*
 * Turns per-tick oxygen sensor emissions of a well plate into O2 levels, OCR values per rate span
 * and PPOCR values per tick, stored under o2DataKey, ocrDataKey and ppocrDataKey. Each entry point
 * first validates the O2 calibration and calls CorrectKsv. CalculateO2Ksv then builds a
 * tick-by-well O2 matrix that the rate code reads back. For each rate span and each plate row or
 * column group, a weighted pseudo-inverse of residue-built response vectors yields a step
 * amplitude. That amplitude is scaled by CalFactor and corrected against earlier spans by
 * FixOcrValsWithStretchTime. Spans must run in ascending order from 0, because per-group time
 * lists and per-well rate histories are started there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;

using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using Domain = MIRONO.Client.Domain;

using MIRONO.Infrastructure.Model;
using MIRONO.Infrastructure.Helpers;

using Xfe.Services.Calculation;

namespace ElvaVex
{
    /// <summary>
    /// Apart from the constructor and Calculate, every member is static, so an instance only
    /// carries the background-well list, the runtime flag and the result set that Calculate stores.
    /// </summary>
    public class O2DiffusionCalculator : O2CalculatorBase
    {
        #region Private fields

        // Create the synchronization lock
        private static readonly Object _vectorLock = new Object();

        /// <summary>
        /// Shared by all instances and threads. Once storedVectors is non-null the cache is not
        /// rebuilt, so it keeps the vectors computed from the residues passed on the first build,
        /// whatever residues later calls pass.
        /// </summary>
        private static ResponseVectors storedVectors;
        private static double[] storedTimeBase;

        #endregion

        /// <summary>
        /// backgroundWellIndices chooses the O2 formula: a non-empty list makes CalculateO2Ksv use
        /// the background wells' mean emission as reference, and an empty list uses the
        /// Stern-Volmer form with each well's WellFO instead.
        /// </summary>
        public O2DiffusionCalculator(List<int> backgroundWellIndices, bool runTimeCalculator = false)
            : base(backgroundWellIndices, runTimeCalculator)
        {
        }

        /// <summary>
        /// Builds O2, OCR and PPOCR for the assay and stores them in CalculatedResultSet. Every
        /// path that completes returns true, including the one where CreateOcrData yields null for
        /// a zero tick count, so the stored set must be checked for null.
        /// </summary>
        public override bool Calculate(XfeAssay assay, int startTick = 0, O2CalculationMethod method = O2CalculationMethod.O2DiffusionCorrect)
        {
            // One flag per well; CalcAvgTempEmission indexes it by well, and it is handed to the
            // result sets so each result carries the calibration state.
            List<bool> validCalibration = AssayHelper.ValidateCalibration(assay, o2DataKey);

            // Runs before any O2 level is computed; the level formula reads CorrectedKsv instead
            // of Ksv whenever DoKsvTempCorrection is set.
            CorrectKsv(assay);

            // Both branches request O2, OCR and PPOCR, so the stored set has the same shape
            // whatever O2CalculationMethod the assay carries.
            if (assay.AssayDataSet.O2DataModifiers.O2CalculationMethod == O2CalculationMethod.O2DiffusionCorrect)
            {
                var result = new List<O2Calculation>()
                {
                    O2Calculation.O2,
                    O2Calculation.OCR,
                    O2Calculation.PPOCR,
                };
                CalculatedResultSet = CreateOcrData(assay, method, BackgroundWellIndices, validCalibration, result, IsRuntimeCalculator);
            }
            else
            {
                var result = new List<O2Calculation>()
                {
                    O2Calculation.O2,
                    O2Calculation.OCR,
                    O2Calculation.PPOCR,
                };
                CalculatedResultSet = CreateOcrData(assay, method, BackgroundWellIndices, validCalibration, result, IsRuntimeCalculator);
            }

            return true;
        }

        /// <summary>
        /// With O2DiffusionCorrect on the assay, runs the whole CreateOcrData pipeline and picks
        /// the O2 entry; the null-conditional covers CreateOcrData returning null for a zero tick
        /// count. Otherwise builds only the O2 matrix and returns null when there are no ticks.
        /// </summary>
        public static Domain.Assay.Data.CalculatedResult GetO2(Domain.Assay.XfeAssay assay, O2CalculationMethod method, List<int> backgroundWellIndices, bool isRuntime = false)
        {
            List<bool> validCalibration = AssayHelper.ValidateCalibration(assay, o2DataKey);
            CorrectKsv(assay);

            if (assay.AssayDataSet.O2DataModifiers.O2CalculationMethod == O2CalculationMethod.O2DiffusionCorrect)
            {
                return CreateOcrData(assay, method, backgroundWellIndices, validCalibration, new List<O2Calculation> { O2Calculation.O2 }, isRuntime)?[o2DataKey];
            }

            int numTicks = Calculator.GetTickCount(assay, isRuntime);
            if (numTicks == 0)
            {
                return null;
            }

            List<List<Domain.Assay.Data.DataPoint>> o2Data = CalculateO2Ksv(assay, method, numTicks, validCalibration, backgroundWellIndices, false);

            // Create result set and update the first result with single reader data
            CalculatedResultSet newResultSet = GetResultSet(assay, method, validCalibration);
            // Only the O2 entry of this fresh set receives data; the set itself is discarded after
            // its O2 result is returned.
            newResultSet[o2DataKey].DataMatrix.AddRange(o2Data);

            return newResultSet?[o2DataKey];
        }

        /// <summary>
        /// Outside O2DiffusionCorrect, OCR comes from CalculateOcr. It repeats the per-span fit of
        /// CalculateOcrData on the same O2 matrix but builds no PPOCR values.
        /// </summary>
        public static Domain.Assay.Data.CalculatedResult GetOcr(Domain.Assay.XfeAssay assay, O2CalculationMethod method, List<int> backgroundWellIndices, bool isRuntime = false)
        {
            List<bool> validCalibration = AssayHelper.ValidateCalibration(assay, o2DataKey);
            CorrectKsv(assay);

            if (assay.AssayDataSet.O2DataModifiers.O2CalculationMethod == O2CalculationMethod.O2DiffusionCorrect)
            {
                return CreateOcrData(assay, method, backgroundWellIndices, validCalibration, new List<O2Calculation> { O2Calculation.OCR }, isRuntime)?[ocrDataKey];
            }

            int numTicks = Calculator.GetTickCount(assay, isRuntime);
            if (numTicks == 0)
            {
                return null;
            }

            List<List<Domain.Assay.Data.DataPoint>> o2Data = CalculateO2Ksv(assay, method, numTicks, validCalibration, backgroundWellIndices, false);

            return CalculateOcr(assay, method, validCalibration, o2Data, isRuntime);
        }

        /// <summary>
        /// PPOCR is produced only under O2DiffusionCorrect. For any other method this returns null
        /// after the calibration check and CorrectKsv, without computing any data.
        /// </summary>
        public static Domain.Assay.Data.CalculatedResult GetPpOcr(Domain.Assay.XfeAssay assay, O2CalculationMethod method, List<int> backgroundWellIndices, bool isRuntime = false)
        {
            List<bool> validCalibration = AssayHelper.ValidateCalibration(assay, o2DataKey);
            CorrectKsv(assay);

            if (assay.AssayDataSet.O2DataModifiers.O2CalculationMethod == O2CalculationMethod.O2DiffusionCorrect)
            {
                return CreateOcrData(assay, method, backgroundWellIndices, validCalibration, new List<O2Calculation> { O2Calculation.PPOCR }, isRuntime)?[ppocrDataKey];
            }

            return null;
        }

        /// <summary>
        /// Returns the set from GetResultSet unchanged when the assay has no plate ticks. It
        /// returns null when ticks exist but GetTickCount reports zero, which is why callers index
        /// the result with ?[key].
        /// </summary>
        private static CalculatedResultSet CreateOcrData(XfeAssay assay, O2CalculationMethod method, List<int> backgroundWells, List<bool> validCalibration, List<O2Calculation> result, bool isRuntime)
        {
            CalculatedResultSet resultSet = GetResultSet(assay, method, validCalibration);

            if (assay.AssayDataSet.PlateTickDataSets.Count() == 0)
                return resultSet;

            int numTicks = Calculator.GetTickCount(assay, isRuntime);
            if (numTicks == 0)
            {
                return null;
            }

            // Rows are ticks and columns are wells; CalculateOcrData reads this matrix as
            // emission[tick][well], so that ordering must be kept.
            List<List<Domain.Assay.Data.DataPoint>> o2Data = CalculateO2Ksv(assay, method, numTicks, validCalibration, backgroundWells, false);

            // Create result set and update the first result with single reader data
            resultSet[o2DataKey].DataMatrix.AddRange(o2Data);

            // Must come after the O2 fill, because OCR and PPOCR are derived from the o2Data
            // computed just above.
            CalculateOcrData(resultSet, assay, method, validCalibration, isRuntime, o2Data);

            return resultSet;
        }

        /// <summary>
        /// For each rate span and row or column group, fits every well's O2 values over the span's
        /// ticks. The fit gives a raw rate, that rate's corrected value after
        /// FixOcrValsWithStretchTime, and a fitted curve per tick. It then appends one OCR row per
        /// span and the PPOCR rows produced by AddPpOcr.
        /// </summary>
        private static void CalculateOcrData(
            CalculatedResultSet resultSet,
            XfeAssay assay,
            O2CalculationMethod method,
            List<bool> validCalibration,
            bool isRuntime,
            List<List<Domain.Assay.Data.DataPoint>> o2Data)
        {
            // Copies Data2 of every O2 point into a plain tick-by-well table; the fits index it as
            // emission[k][i], with k a tick and i a well.
            List<List<double>> emission = new List<List<double>>();
            foreach (List<Domain.Assay.Data.DataPoint> theTick in o2Data)
            {
                List<double> rawData = new List<double>();
                rawData = theTick.Select(l => l.Data2).ToList();
                emission.Add(rawData);
            }

            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;
            int numTicks = Calculator.GetTickCount(assay, isRuntime);
            List<List<Domain.Assay.Data.DataPoint>> ocrData = new List<List<Domain.Assay.Data.DataPoint>>();
            List<List<Domain.Assay.Data.DataPoint>> ocrPpData = new List<List<Domain.Assay.Data.DataPoint>>();
            List<List<double>> ppocrValues = new List<List<double>>();

            // A zero table with the same tick-by-well shape. Each fitted well writes its
            // calibrated curve for its span's ticks here, and AddPpOcr reads those values back.
            // Wells outside every processed group stay 0.
            foreach (List<Domain.Assay.Data.DataPoint> theTick in o2Data)
            {
                List<double> rawData = new List<double>();
                rawData = theTick.Select(l => l.Data2 * 0).ToList();
                ppocrValues.Add(rawData);
            }

            // The span loop runs from the rate span that contains tick 0 up to GetRateCount;
            // numTicks is reused as that upper bound, which replaces the tick count read earlier.
            int rateSpanIndex = Calculator.GetRateSpanIndexByTickIndex(assay, 0);
            int rateCount = Calculator.GetRateCount(assay, isRuntime);

            numTicks = Calculator.GetTickCount(assay, isRuntime);
            numTicks = rateCount;

            // t0 is the origin for rateMidTime, the per-group fit times and the span start and
            // stop lists.
            TimeSpan t0 = AssayHelper.GetT0(assay);
            int numWells = assay.Plate.RowCount * assay.Plate.ColumnCount;
            // A 96-well plate is processed one row at a time (RowCount groups); other sizes are
            // processed one column at a time (ColumnCount groups). All wells of a group share one
            // time base and one pseudo-inverse.
            int numRowCol = (numWells == 96) ? assay.Plate.RowCount : assay.Plate.ColumnCount;
            double calFactor = assay.AssayDataSet.O2DataModifiers.Plate.CalFactor;
            bool useFixedOCRvals = false;
            bool useStretchTime = true;
            // aLams[0] scales the raw rates and aLams[1] stretches the gaps between spans. From
            // index 2 on, FixOcrValsWithStretchTime reads the entries in pairs.
            double[] aLams = assay.AssayDataSet.O2DataModifiers.Plate.ALams;
            // startTicks and stopTicks trim ticks from the start and end of each span, and only
            // for the PPOCR rows.
            int startTicks = assay.AssayDataSet.O2DataModifiers.Plate.StartTicks;
            int stopTicks = assay.AssayDataSet.O2DataModifiers.Plate.StopTicks;
            // Residues 0 to 3 feed the step, slope, quadratic and cubic response vectors in that
            // order, so the list needs at least four entries.
            Residue stepResidues = assay.AssayDataSet.O2DataModifiers.Plate.Residues[0];
            Residue slopeResidues = assay.AssayDataSet.O2DataModifiers.Plate.Residues[1];
            Residue quadResidues = assay.AssayDataSet.O2DataModifiers.Plate.Residues[2];
            Residue cubicResidues = assay.AssayDataSet.O2DataModifiers.Plate.Residues[3];
            // deltaT is multiplied by 0 at the CreatePseudoInverse call, so for any finite value
            // the time base there is not shifted.
            double deltaT = assay.AssayDataSet.O2DataModifiers.Plate.DeltaT;

            // One growing list per well. Each processed span appends that well's raw rate, so
            // FixOcrValsWithStretchTime sees the whole history up to the current span.
            List<List<double>> rawOcrData = new List<List<double>>(numWells);
            for (int row = 0; row < numWells; row++)
            {
                rawOcrData.Add(new List<double>());
            }

            // Per group, the start and stop seconds of every span, read from the group's first
            // well. A group's list is created at span 0 and only appended to afterwards, so the
            // loop must start at span 0 or the indexing below throws.
            List<List<double>> allRateTimeStarts = new List<List<double>>();
            List<List<double>> allRateTimeEnds = new List<List<double>>();

            var nacalList = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName;
            // Its LedStatusValues, indexed by row and column, decide each OCR point's calcPoint
            // flag.
            var nacal = nacalList[o2DataKey];

            for (int rateSpan = rateSpanIndex; rateSpan < numTicks; rateSpan++)
            {
                int msrStartTick = assay.AssayDataSet.RateSpans[rateSpan].StartTickIndex;
                int msrEndTick = assay.AssayDataSet.RateSpans[rateSpan].EndTickIndex;

                List<Domain.Assay.Data.DataPoint> thd = new List<Domain.Assay.Data.DataPoint>(numWells);
                List<double> rawOcrPpMeans = Enumerable.Repeat(0d, numWells).ToList();
                List<double> ocrRecon = Enumerable.Repeat(0d, numWells).ToList();
                // The span includes both end ticks: ticks 4 to 7 give 4 points.
                int numPoints = msrEndTick - msrStartTick + 1;
                // Integer division picks the lower middle tick: ticks 4 to 7 give tick 5. Every
                // OCR point of this span takes this plate-level time, in minutes.
                TimeSpan rateMidTime = plateTickDataSets[(msrStartTick + msrEndTick) / 2].TimeStamp - t0;
                double thisMeanTime = 0;

                for (int wellCol = 0; wellCol < numRowCol; wellCol++)
                {
                    double[] thisData = new double[numPoints];
                    double[] thistimeUsed = new double[numPoints];
                    // Times come from the group's first well: the first well of the row for 96
                    // wells, and the well in row 0 of the column otherwise.
                    GetThisRowColumnTime(thistimeUsed, assay, wellCol, msrStartTick, msrEndTick, t0);
                    // Only the first group sets the origin, so all groups in a span share it. The
                    // first group's first read becomes 0, and each other group is offset by the
                    // difference between its first read and that origin.
                    if (wellCol == 0)
                        thisMeanTime = thistimeUsed[0];

                    for (int k = 0; k < thistimeUsed.Length; k++) thistimeUsed[k] = thistimeUsed[k] - thisMeanTime;

                    // Fit weights per point: 0 drops the first read from the fit, 0.3 down-weights
                    // the second, and the rest count fully. For 4 points the weights are [0, 0.3,
                    // 1, 1].
                    double[] msrDurations = Enumerable.Repeat(1d, thistimeUsed.Length).ToArray();
                    msrDurations[0] = 0;
                    if (msrDurations.Length > 1)
                    {
                        msrDurations[1] = 0.3;
                    }

                    // Rebuilt for every group because each group has its own time base. Item1 is
                    // the weighted 5-row pseudo-inverse, Item2 the unweighted 5-column basis, and
                    // Item3 the 4-column cubic matrix A.
                    Tuple<Matrix<double>, Matrix<double>, Matrix<double>> matInvmat = CreatePseudoInverse(thistimeUsed, 0 * deltaT, stepResidues, slopeResidues, quadResidues, cubicResidues, msrDurations, numWells);
                    Matrix<double> modPinvW = matInvmat.Item1;
                    Matrix<double> fitKernel = matInvmat.Item2;
                    Matrix<double> A = matInvmat.Item3;
                    int msrRowColST, msrRowColEND;
                    // The group's first and last well index, which bound the well loop below.
                    GetCurrentRowColumnIndexes(out msrRowColST, out msrRowColEND, assay, wellCol);

                    TimeSpan thisRateSpanStartTs = plateTickDataSets[msrStartTick].AnalyteDataSetsByAnalyteName[o2DataKey].TimeStamps[msrRowColST] - t0;
                    // At span 0 a new list is added for this group, so list position equals
                    // wellCol only because groups are visited in order 0, 1, 2 and so on.
                    if (rateSpan == 0)
                    {
                        allRateTimeStarts.Add(new List<double> { thisRateSpanStartTs.TotalSeconds });
                    }
                    else
                    {
                        allRateTimeStarts[wellCol].Add(thisRateSpanStartTs.TotalSeconds);
                    }

                    TimeSpan thisRateSpanStopTs = plateTickDataSets[msrEndTick].AnalyteDataSetsByAnalyteName[o2DataKey].TimeStamps[msrRowColST] - t0;
                    if (rateSpan == 0)
                    {
                        allRateTimeEnds.Add(new List<double> { thisRateSpanStopTs.TotalSeconds });
                    }
                    else
                    {
                        allRateTimeEnds[wellCol].Add(thisRateSpanStopTs.TotalSeconds);
                    }

                    // 24-well plates step down a column by ColumnCount; all other sizes step by 1.
                    // On a 4x6 plate, group 2 covers wells 2, 8, 14 and 20. On a 96-well plate,
                    // group 1 covers wells 12 to 23.
                    int wellStep = (numWells == 24) ? assay.Plate.ColumnCount : 1;

                    for (int i = msrRowColST; i <= msrRowColEND; i += wellStep)
                    {
                        int cnt = 0;
                        // thisData is reused for every well of the group; its length equals
                        // numPoints, so each well overwrites it completely.
                        for (int k = msrStartTick; k <= msrEndTick; k++)
                        {
                            double tmp = emission[k][i];
                            thisData[cnt] = tmp;
                            cnt++;
                        }

                        // The fit works on deviations from the span mean rather than on absolute
                        // levels.
                        double mean = thisData.Average();

                        for (int k = 0; k < thisData.Length; k++) thisData[k] = thisData[k] - mean;

                        // Row 0 of the pseudo-inverse is the doubly weighted step vector divided
                        // by the squared norm of the weighted step, so ppd is the weighted
                        // least-squares amplitude of the step alone. ppd times the unweighted step
                        // column is then removed from the data before the remaining terms are
                        // fitted.
                        double ppd = modPinvW.Row(0) * Vector<double>.Build.DenseOfArray(thisData);
                        Vector<double> vNoise = ppd * fitKernel.Column(0);
                        double[] vSignal = Enumerable.Zip(thisData, vNoise, (x, y) => x - y).ToArray();

                        // Rows 1 to 4 applied to the step-free residual give the slope, quadratic,
                        // cubic and constant coefficients. Putting ppd back at position 0 makes
                        // lastPtVal a five-entry vector in basis-column order.
                        List<double> multValsIn2DVector = (modPinvW.SubMatrix(1, modPinvW.RowCount - 1, 0, modPinvW.ColumnCount) * Vector<double>.Build.DenseOfArray(vSignal)).ToList();
                        multValsIn2DVector.Insert(0, ppd);
                        Vector<double> lastPtVal = Vector<double>.Build.DenseOfArray(multValsIn2DVector.ToArray());

                        // Fit curve over the measurement points for the point-by-point values
                        Vector<double> fittedVals = A * Vector<double>.Build.DenseOfArray(lastPtVal.Take(4).ToArray());
                        // fittedVals is A times the first four coefficients: ppd becomes the
                        // constant level, and the slope, quadratic and cubic coefficients multiply
                        // the centred t, t²/2 and t³/6 columns, giving one value per tick of the
                        // span.
                        List<double> ppocrList = new List<double>();
                        cnt = 0;
                        for (int k = msrStartTick; k <= msrEndTick; k++)
                        {
                            // Each fitted value is calibrated by calFactor and written into the
                            // shared ppocrValues cell for this tick and well.
                            double tmp = calFactor * fittedVals[cnt];
                            ppocrValues[k][i] = tmp;
                            ppocrList.Add(tmp);
                            cnt++;
                        }

                        // The mean of this well's calibrated curve, which AddPpOcr subtracts so
                        // the PPOCR points sit around the corrected rate.
                        rawOcrPpMeans[i] = MathExtensions.Average(ppocrList);

                        // The raw rate is the calibrated step amplitude. It is appended before
                        // correction, so the history keeps uncorrected values and every call
                        // corrects the whole history again.
                        double rawOcr = calFactor * lastPtVal[0];
                        double ocr_recon = rawOcr;

                        rawOcrData[i].Add(rawOcr);

                        // FixOcrValsWithStretchTime returns one corrected value per span so far;
                        // only the last one, which belongs to the current span, is kept.
                        double[] rawOcrDataArray = FixOcrValsWithStretchTime(rawOcrData[i], allRateTimeStarts[wellCol], allRateTimeEnds[wellCol], aLams, useFixedOCRvals, useStretchTime, rateSpan);
                        ocr_recon = rawOcrDataArray[rawOcrDataArray.Length - 1];
                        ocrRecon[i] = ocr_recon;

                        bool calcPoint = true;
                        // A Bad LED status for the well's row and column marks the point as not to
                        // be calculated, but the point is still added.
                        CalibrationQuality status = nacal.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, i)][AssayHelper.ColumnIndexFromWellIndex(assay, i)];
                        if (status == CalibrationQuality.Bad) calcPoint = false;
                        Domain.Assay.Data.DataPoint dp = new Domain.Assay.Data.DataPoint(i, rateSpan, rateMidTime.TotalMinutes, ocr_recon, 0, 0, -1, "", calcPoint);
                        thd.Add(dp);
                    }
                }

                // One OCR row per rate span; groups append wells in row or column order, so the
                // row is sorted by SeriesID.
                ocrData.Add(thd.OrderBy(x => x.SeriesID).ToList());

                // Called inside the span loop while ocrRecon and rawOcrPpMeans still hold this
                // span's values, because both lists are recreated for the next span.
                AddPpOcr(ppocrValues, plateTickDataSets, ocrPpData, rawOcrPpMeans, ocrRecon, msrStartTick, msrEndTick, t0, numWells, rateSpan, startTicks, stopTicks);
            }

            ////
            // Get the OCR data (and PP_OCR data) onto the OCR data matrix (and PP_OCR data matrix)
            ////

            resultSet[ocrDataKey].DataMatrix.AddRange(ocrData);
            resultSet[ppocrDataKey].DataMatrix.AddRange(ocrPpData);
        }

        /// <summary>
        /// Builds the three fit matrices for one time base. When deltaT is non-zero, timeBase is
        /// shifted in place, so the caller's array changes too.
        /// </summary>
        private static Tuple<Matrix<double>, Matrix<double>, Matrix<double>> CreatePseudoInverse(double[] timeBase, double deltaT, Residue stepResidues, Residue slopeResidues, Residue quadResidues, Residue cubicResidues, double[] wtF, int numWells)
        {
            #region Create Time Basis Functions

            // Correct Time points
            if (deltaT != 0)
            {
                for (int i = 0; i < timeBase.Length; i++)
                {
                    timeBase[i] += deltaT;
                }
            }

            // Create the time basis vectors
            double[] stepRise = null;
            double[] slopeRise = null;
            double[] quadRise = null;
            double[] cubicRise = null;

            // The four response vectors do not depend on each other, so they are computed in
            // parallel; each lambda writes only its own variable, and all of them only read
            // timeBase.
            Parallel.Invoke(
                    () => { stepRise = TimeVectorFromResidues(stepResidues, timeBase); },
                    () => { slopeRise = TimeVectorFromResidues(slopeResidues, timeBase); },
                    () => { quadRise = TimeVectorFromResidues(quadResidues, timeBase); },
                    () => { cubicRise = TimeVectorFromResidues(cubicResidues, timeBase); }
                );

            // Adjust time vectors
            slopeRise = Enumerable.Zip(slopeRise, stepRise.Select(x => x * (timeBase.Last() / 2)), (x, y) => x - y).ToArray();
            // The slope, quadratic and cubic vectors each lose the step vector scaled by T/2, T²/6
            // and T³/24, where T is the last time point. With T = 60 those factors are 30, 600 and
            // 9000.
            quadRise = Enumerable.Zip(quadRise, stepRise.Select(x => x * (Math.Pow(timeBase.Last(), 2) / 6)), (x, y) => x - y).ToArray();
            cubicRise = Enumerable.Zip(cubicRise, stepRise.Select(x => x * (Math.Pow(timeBase.Last(), 3) / 24)), (x, y) => x - y).ToArray();

            // Demean the basis vectors
            double[] dummy = Enumerable.Repeat(1d, stepRise.Length).ToArray();

            // Only the step vector is centred; the constant column, dummy, is added as the fifth
            // basis column.
            double[] stepRiseAdj = stepRise.Select(x => x - stepRise.Mean()).ToArray();

            // The column order fixes the meaning of the coefficient rows: 0 step, 1 slope, 2
            // quadratic, 3 cubic, 4 constant.
            Matrix<double> fitKernel = Matrix<double>.Build.DenseOfColumnArrays(new double[][] { stepRiseAdj, slopeRise, quadRise, cubicRise, dummy });
            // sRW is the step column multiplied by the fit weights; the inner overload uses it to
            // replace row 0 of the pseudo-inverse.
            Vector<double> sRW = Vector<double>.Build.DenseOfArray(stepRiseAdj);
            sRW = sRW.PointwiseMultiply(Vector<double>.Build.DenseOfArray(wtF));

            // The inner overload weights its matrix in place with SetColumn. The clone keeps the
            // fitKernel returned here unweighted, and the callers rely on that when they build
            // vNoise from its column 0.
            Matrix<double> V_inv = CreatePseudoInverse(fitKernel.Clone(), sRW, wtF);

            // A holds a constant column plus centred t, t²/2 and t³/6 for this time base. It is
            // unweighted and does not depend on the residues.
            double[] dummy2 = Enumerable.Repeat(1d, timeBase.Length).ToArray();
            double[] dummy2Adj = timeBase;
            dummy2Adj = dummy2Adj.Select(x => x - dummy2Adj.Average()).ToArray();
            double[] stepRiseAdj2 = timeBase.Select(x => Math.Pow(x, 2) / 2).ToArray(); ;
            stepRiseAdj2 = stepRiseAdj2.Select(x => x - stepRiseAdj2.Average()).ToArray();
            double[] stepRiseAdj3 = timeBase.Select(x => Math.Pow(x, 3) / 6).ToArray(); ;
            stepRiseAdj3 = stepRiseAdj3.Select(x => x - stepRiseAdj3.Average()).ToArray();
            Matrix<double> A = Matrix<double>.Build.DenseOfColumnArrays(new double[][] { dummy2, dummy2Adj, stepRiseAdj2, stepRiseAdj3 });

            return new Tuple<Matrix<double>, Matrix<double>, Matrix<double>>(V_inv, fitKernel, A);

            #endregion
        }

        /// <summary>
        /// Weights every basis column by wtF and takes the MathNet pseudo-inverse. It then replaces
        /// row 0 with sRW divided by the sum of squares of sRW, and weights every row of the result
        /// by wtF again. With n time points the input is n x 5 and the result is 5 x n.
        /// </summary>
        private static Matrix<double> CreatePseudoInverse(Matrix<double> fitKrnl, Vector<double> sRW, double[] wtF)
        {
            for (int i = 0; i < fitKrnl.ColumnCount; i++)
            {
                Vector<double> tmp = fitKrnl.Column(i);
                tmp = tmp.PointwiseMultiply(Vector<double>.Build.DenseOfArray(wtF));
                fitKrnl.SetColumn(i, tmp);
            }

            Matrix<double> pseudoInverseA = fitKrnl.PseudoInverse();

            // SubMatrix from row 1 keeps rows 1 to 4, dropping the step row of the joint fit.
            Matrix<double> pinvFirstRow = pseudoInverseA.SubMatrix(1, pseudoInverseA.RowCount - 1, 0, pseudoInverseA.ColumnCount);

            // If sRW is all zeros, the denominator is 0 and every entry of the new row becomes
            // NaN.
            Vector<double> insertValues = Vector<double>.Build.DenseOfArray(sRW.Select(x => x / sRW.Select(s => Math.Pow(s, 2)).Sum()).ToArray());

            pseudoInverseA = pinvFirstRow.InsertRow(0, insertValues);

            // Weighting after the inversion as well means a point with weight 0 contributes
            // nothing to any coefficient.
            for (int i = 0; i < pseudoInverseA.RowCount; i++)
            {
                Vector<double> tmp = pseudoInverseA.Row(i);
                tmp = tmp.PointwiseMultiply(Vector<double>.Build.DenseOfArray(wtF));
                pseudoInverseA.SetRow(i, tmp);
            }

            return pseudoInverseA;
        }

        /// <summary>
        /// Builds one response vector over timePts, summing one term per residue entry, then
        /// multiplies every entry by 2e-5. Example with rPwrI [1], times [-1, 0, 2]: the trimmed
        /// times [0, 2] give [a, a·e^(2p)], padding gives [0, a, a·e^(2p)], and scaling follows.
        /// </summary>
        private static double[] TimeVectorFromResidues(Residue residue, double[] timePts)
        {
            // Trim off the negative time values - pad with 0 later
            double[] trimmedTimePts = Array.FindAll(timePts, x => x >= 0);
            // Zeros are padded at the front, which matches the input only when the negative times
            // lead, as in an ascending time base.
            int numPadPts = timePts.Length - trimmedTimePts.Length;

            double[] tmpVal = new double[trimmedTimePts.Length];

            // Term m adds arrI[m]·exp(peeI[m]·t) when rPwrI[m] is 1, and arrI[m]·t^(p−1)/(p−1)!
            // for any other power p.
            for (int m = 0; m < residue.rPwrI.Length; m++)
            {
                int exp = residue.rPwrI[m];

                if (exp == 1)
                {
                    for (int t = 0; t < trimmedTimePts.Length; t++)
                        tmpVal[t] += residue.arrI[m] * Math.Exp(residue.peeI[m] * trimmedTimePts[t]);
                }
                else
                {
                    int factorial = (exp - 1).Factorial();
                    for (int i = 0; i < trimmedTimePts.Length; i++)
                        tmpVal[i] += residue.arrI[m] * Math.Pow(trimmedTimePts[i], exp - 1) / factorial;
                }
            }

            // Pad with '0' positions at the beginning to catch the negative time values
            if (numPadPts > 0)
            {
                double[] outputVals = new double[timePts.Length];

                Array.Copy(tmpVal, 0, outputVals, numPadPts, tmpVal.Length);

                tmpVal = outputVals;
            }

            return tmpVal.Select(x => x * (double)(2 * Math.Pow(10, -5))).ToArray();
        }

        /// <summary>
        /// Sums arrI[m]·exp(peeI[m]·t)·t^(p−1)/(p−1)! over all entries for the non-negative times
        /// and pads zeros at the front for the negative ones. Unlike TimeVectorFromResidues, it
        /// returns the sum without further scaling.
        /// </summary>
        private static double[] TimeVectorFromResiduesOld(Residue residue, double[] timePts)
        {
            double[] tmpVal = new double[timePts.Length];

            double[] xxx = timePts.Where(x => x >= 0).ToArray();
            int numFix = timePts.Length - xxx.Length;

            if (xxx.Length != tmpVal.Length)
                tmpVal = new double[xxx.Length];

            for (int m = 0; m < residue.rPwrI.Length; m++)
            {
                int exp = residue.rPwrI[m];
                double[] tmp4 = new double[xxx.Length];

                tmp4 = xxx.Select(x => Math.Exp(residue.peeI[m] * x)).ToArray()
                                .Select(e => e * residue.arrI[m]).ToArray()
                                .Zip(xxx.Select(x => Math.Pow(x, exp - 1)), (x, y) => x * y)
                                .Select(x => x / ((exp - 1).Factorial())).ToArray();

                tmpVal = tmpVal.Zip(tmp4, (x, y) => x + y).ToArray();
            }

            // Pad with 'n=numFix' 0's
            if (numFix > 0)
            {
                // The array is copied into a list so that one zero per negative time can be
                // inserted at the front.
                List<double> lstTmpVal = tmpVal.OfType<double>().ToList();
                for (int i = 0; i < numFix; i++)
                    lstTmpVal.Insert(0, 0);

                tmpVal = lstTmpVal.ToArray();
            }

            return tmpVal;
        }

        /// <summary>
        /// Under _vectorLock, builds a fixed time grid and the four response vectors on it the
        /// first time it is called, then linearly interpolates those cached vectors onto timeBase.
        /// The returned lists are new on every call, so callers never share the cached lists.
        /// </summary>
        private static ResponseVectors AllTimeVectorFromResidues(Residue stepResidues, Residue slopeResidues, Residue quadResidues, Residue cubicResidues, double[] timeBase)
        {
            lock (_vectorLock)
            {
                double[] saveTimeBase = timeBase;

                if (storedVectors == null)
                {
                    double timeMaxValue = 3660.8;

                    var array = new double[] { 0.0539, -1.1643, 17.8108, -10.4577 };
                    int timeBaseDeltaTime = 16;
                    int arrayLength = 20;

                    // Grows the grid length in steps of 4, starting from 20, until the polynomial
                    // at that length, times 16/100, exceeds timeMaxValue.
                    while (array.Polyval(arrayLength) * timeBaseDeltaTime / 100 <= timeMaxValue)
                    {
                        arrayLength = arrayLength + 4;
                    }

                    int[] arrayPoints = new int[arrayLength + 1];

                    for (int i = 0; i <= arrayLength; i++)
                        arrayPoints[i] = i;

                    // The grid is the polynomial evaluated at 0 to arrayLength and scaled the same
                    // way; Linterp needs these values in ascending order.
                    storedTimeBase = array.Polyval(arrayPoints).Select(x => x * timeBaseDeltaTime / 100).ToArray();

                    storedVectors = new ResponseVectors();

                    storedVectors.stepRise.AddRange(TimeVectorFromResidues(stepResidues, storedTimeBase).ToList());
                    storedVectors.slopeRise.AddRange(TimeVectorFromResidues(slopeResidues, storedTimeBase).ToList());
                    storedVectors.quadRise.AddRange(TimeVectorFromResidues(quadResidues, storedTimeBase).ToList());
                    storedVectors.cubicRise.AddRange(TimeVectorFromResidues(cubicResidues, storedTimeBase).ToList());
                }

                timeBase = saveTimeBase;

                // Times before the grid's first point take its first value, and times at or past
                // its last point take its last value.
                return new ResponseVectors()
                {
                    stepRise = Linterp(storedTimeBase, storedVectors.stepRise, timeBase),
                    slopeRise = Linterp(storedTimeBase, storedVectors.slopeRise, timeBase),
                    quadRise = Linterp(storedTimeBase, storedVectors.quadRise, timeBase),
                    cubicRise = Linterp(storedTimeBase, storedVectors.cubicRise, timeBase)
                };
            }
        }

        /// <summary>
        /// Corrects each span's raw rate by adding decaying contributions from every earlier span,
        /// and returns one value per span up to rateIndex. The start, stop and raw lists must each
        /// hold rateIndex + 1 entries, one per span so far.
        /// </summary>
        private static double[] FixOcrValsWithStretchTime(
            List<double> rawOcrValsList,
            List<double> availStartList,
            List<double> availStopList,
            double[] aLams,
            bool useFixedOCRvals,
            bool useStretchTime,
            int rateIndex)
        {
            double scaleF = aLams[0];
            double stretchF = 0;

            if (useStretchTime)
            {
                stretchF = aLams[1];
            }
            else
            {
                // no stretch time processing
                stretchF = 1;
            }

            var rawLDAdjValsArray = new double[rateIndex];

            var rateStartTs = availStartList.ToList();
            var rateStopTs = availStopList.ToList();

            List<double> durSecsList = new List<double>();
            List<double> timeFromPrevRateToThisList = new List<double>();

            // Each span's duration in seconds, from its first to its last read of the group's
            // first well.
            for (int ix = 0; ix <= rateIndex; ix++)
            {
                double modL = rateStopTs[ix] - rateStartTs[ix];
                durSecsList.Add(modL);
            }

            // Gap j is the time from the stop of span j to the start of span j + 1, which gives
            // rateIndex gaps.
            if (rateIndex > 0)
            {
                for (int ix = 0; ix <= rateIndex - 1; ix++)
                {
                    double modD = rateStartTs[ix + 1] - rateStopTs[ix];
                    timeFromPrevRateToThisList.Add(modD);
                }
            }
            else
            {
                // With a single span there is no gap, so a 0 keeps the running sum below defined.
                timeFromPrevRateToThisList.Add(0);
            }


            // The work:
            double[] vector = new double[rateIndex];
            vector = timeFromPrevRateToThisList.ToArray();

            double sum = 0;
            // The running sum of the gaps with 0 prepended makes entry j the total gap time before
            // span j, and scaling by stretchF − 1 gives its shift. Gaps [100, 200] with stretchF
            // 1.5 become [0, 100, 300] and then [0, 50, 150].
            List<double> thisModsNum = vector.Select(x => sum += x).ToList();
            thisModsNum.Insert(0, 0);

            vector = thisModsNum.Select(x => x * (stretchF - 1)).ToArray();

            // modStarts is each span's midpoint plus that shift. Zip stops at the shorter input,
            // so for rateIndex 0 the two-entry shift vector yields a single entry.
            double[] modStarts = Enumerable.Zip(Enumerable.Zip(rateStartTs, rateStopTs, (x, y) => x + y).Select(x => x / 2), vector, (x, y) => x + y).ToArray();

            // get the first generation of results
            double[] rawLDvalsAdjParts = rawOcrValsList.Select(x => x * scaleF).ToArray();
            double[] outLDvals = rawLDvalsAdjParts;
            // Because iy < ix, each earlier entry is final before a later one reads it. Every
            // earlier span adds its rate times its duration times decaying exponentials of the
            // time between the shifted midpoints.
            for (int ix = 0; ix < outLDvals.Length; ix++)
            {
                for (int iy = 0; iy < ix; iy++)
                {
                    double tmpVal2 = 0;
                    if (useFixedOCRvals)
                    {
                        tmpVal2 = rawLDvalsAdjParts[iy] * durSecsList[iy];
                    }
                    else
                    {
                        tmpVal2 = outLDvals[iy] * durSecsList[iy];
                    }

                    double timeDelta = modStarts[ix] - modStarts[iy];

                    // From index 2 on, aLams is read as (amplitude, time constant) pairs, and an
                    // odd trailing value is skipped. With aLams [1, 1, 0.01, 100], raw [10, 20],
                    // durations [60, 60] and midpoints [30, 330], out[1] = 20 + 10·60·0.01·e^(−3)
                    // ≈ 20.30.
                    for (int ismo = 3; ismo < aLams.Length; ismo += 2)
                    {
                        outLDvals[ix] = outLDvals[ix] + (tmpVal2 * aLams[ismo - 1] * Math.Exp(-1 * timeDelta / aLams[ismo]));
                    }
                }
            }

            return outLDvals;
        }

        /// <summary>
        /// Runs the same demean, step projection and residual fit as the OCR loops, using row 0 of
        /// AInv and column 0 of A. Select builds a new array, so the caller's thisData is not
        /// altered.
        /// </summary>
        private static void PerformPseudoInverse(double[] thisData, double calFactor, Matrix<double> AInv, Matrix<double> A)
        {
            double mean = thisData.Average();
            thisData = thisData.Select(x => x - mean).ToArray();

            double ppd = AInv.Row(0) * Vector<double>.Build.DenseOfArray(thisData);
            Vector<double> vNoise = ppd * A.Column(0);
            double[] vSignal = Enumerable.Zip(thisData, vNoise, (x, y) => x - y).ToArray();

            List<double> multValsIn2DVector = (AInv.SubMatrix(1, AInv.RowCount - 1, 0, AInv.ColumnCount) * Vector<double>.Build.DenseOfArray(vSignal)).ToList();
            multValsIn2DVector.Insert(0, ppd);
            Vector<double> lastPtVal = Vector<double>.Build.DenseOfArray(multValsIn2DVector.ToArray());

            double ocrValue = calFactor * lastPtVal[0];
        }

        /// <summary>
        /// Piecewise linear interpolation of yVals over ascending xVals; points outside the range
        /// take the end values. With x [0, 10, 20], y [0, 5, 20] and point 15, j stops at 1 and the
        /// result is 5 + 15·5/10 = 12.5.
        /// </summary>
        public static List<double> Linterp(double[] xVals, List<double> yVals, double[] interpPts)
        {
            List<double> interpVals = new List<double>();

            for (int i = 0; i < interpPts.Length; i++)
                interpVals.Add(0.0);

            int j = 0;

            for (int k = 0; k < interpVals.Count; k++)
            {
                var interpPt = interpPts[k];

                if (interpPt < xVals[0])
                {
                    interpVals[k] = yVals[0]; continue;
                }

                if (interpPt >= xVals[xVals.Length - 1])
                {
                    interpVals[k] = yVals[yVals.Count - 1]; continue;
                }

                // j carries over from one point to the next, so ascending points need few steps;
                // the backward walk handles a point smaller than the one before it.
                while (xVals[j + 1] <= interpPt)
                    j++;

                while (xVals[j] > interpPt)
                    j--;

                interpVals[k] = yVals[j] + ((yVals[j + 1] - yVals[j]) * (interpPt - xVals[j])) / (xVals[j + 1] - xVals[j]);
            }

            return interpVals;
        }

        /// <summary>
        /// Fills thisTime with plate-level tick times in seconds since t0 for ticks msrStartTick to
        /// msrEndTick inclusive, so the array needs at least msrEndTick − msrStartTick + 1 slots.
        /// </summary>
        private static void GetThisTime(double[] thisTime, XfeAssay assay, int msrStartTick, int msrEndTick, TimeSpan t0)
        {
            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;

            int cnt = 0;
            for (int i = msrStartTick; i < msrEndTick + 1; i++)
            {
                TimeSpan tmp = plateTickDataSets[i].TimeStamp;
                TimeSpan rdCompute_elapsedT = tmp - t0;
                thisTime[cnt] = rdCompute_elapsedT.TotalSeconds;
                cnt++;
            }
        }

        /// <summary>
        /// Like GetThisTime, but it reads the per-well O2 time stamp of the group's first well:
        /// well rc·ColumnCount on a 96-well plate, and well rc otherwise, which matches the start
        /// index from GetCurrentRowColumnIndexes.
        /// </summary>
        private static void GetThisRowColumnTime(double[] thisTime, XfeAssay assay, int rc, int msrStartTick, int msrEndTick, TimeSpan t0)
        {
            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;

            int cnt = 0;
            int numWells = assay.Plate.RowCount * assay.Plate.ColumnCount;

            int rci = (numWells == 96) ? rc * assay.Plate.ColumnCount : rc;

            for (int i = msrStartTick; i < msrEndTick + 1; i++)
            {
                TimeSpan tmp = plateTickDataSets[i].AnalyteDataSetsByAnalyteName[o2DataKey].TimeStamps[rci];
                TimeSpan rdCompute_elapsedT = tmp - t0;
                thisTime[cnt] = rdCompute_elapsedT.TotalSeconds;
                cnt++;
            }
        }

        /// <summary>
        /// Writes each span's duration in seconds at index i itself, not at i − startRateIndex, so
        /// msrDurations must have at least endRateIndex slots; endRateIndex is excluded.
        /// </summary>
        private static void GetMsrDurations(double[] msrDurations, XfeAssay assay, int startRateIndex, int endRateIndex)
        {
            for (int i = startRateIndex; i < endRateIndex; i++)
            {
                int msrStartTick = assay.AssayDataSet.RateSpans[i].StartTickIndex;
                int msrEndTick = assay.AssayDataSet.RateSpans[i].EndTickIndex;
                List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;

                TimeSpan duration = plateTickDataSets[msrEndTick].TimeStamp - plateTickDataSets[msrStartTick].TimeStamp;
                msrDurations[i] = duration.TotalSeconds;
            }
        }

        /// <summary>
        /// On a 96-well plate a group is one row: group 1 on an 8x12 plate gives indexes 12 to 23.
        /// Otherwise a group is one column, from its row-0 well down to its last row: column 2 on a
        /// 4x6 plate gives 2 to 20.
        /// </summary>
        private static void GetCurrentRowColumnIndexes(out int startIndex, out int endIndex, XfeAssay assay, int rowColumnIndex)
        {
            int numWells = assay.Plate.RowCount * assay.Plate.ColumnCount;

            startIndex = (numWells == 96) ? (rowColumnIndex * assay.Plate.ColumnCount) : rowColumnIndex;

            if (numWells == 96)
            {
                endIndex = startIndex + (assay.Plate.ColumnCount - 1);
            }
            else
            {
                endIndex = startIndex + (assay.Plate.ColumnCount * (assay.Plate.RowCount - 1));
            }
        }

        /// <summary>
        /// Builds one row per tick for ticks 0 to numTicks − 1, with one point per well holding its
        /// O2 level, the time since t0 in minutes and the rate span index of the tick. It returns
        /// an empty list when the assay has no tick data.
        /// </summary>
        private static List<List<Domain.Assay.Data.DataPoint>> CalculateO2Ksv(
            XfeAssay assay,
            O2CalculationMethod method,
            int numTicks,
            List<bool> validCalibration,
            List<int> backgroundWells,
            bool isRuntime)
        {
            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;

            bool backgroundWellsOn = false;
            if (backgroundWells.Count > 0) backgroundWellsOn = true;

            List<List<Domain.Assay.Data.DataPoint>> o2Data = new List<List<Domain.Assay.Data.DataPoint>>();

            if (assay.AssayDataSet.PlateTickDataSets.Count() == 0)
                return o2Data;

            TimeSpan t0 = AssayHelper.GetT0(assay);
            double totalElapsedRateTime = 0;
            for (int index = 0; index < numTicks; index++)
            {
                // Get the "rate" index for the current tick index
                // There will be 1-2 tick indexes for each rate index
                List<Domain.Assay.Data.DataPoint> currentDataPoints =
                    new List<Domain.Assay.Data.DataPoint>(assay.Plate.RowCount * assay.Plate.ColumnCount);

                TimeSpan timeSpanSinceT0 = plateTickDataSets[index].TimeStamp - t0;
                Domain.Assay.Data.RateSpan rateSpan;
                Calculator.GetRateSpanByTickIndex(assay, index, out rateSpan);

                if (rateSpan != null)
                {
                    TimeSpan tss = plateTickDataSets[rateSpan.StartTickIndex].TimeStamp;
                    totalElapsedRateTime = (plateTickDataSets[rateSpan.EndTickIndex].TimeStamp - tss).TotalSeconds;
                    if (rateSpan.EndTickIndex - rateSpan.StartTickIndex > 0)
                    {
                        totalElapsedRateTime /= (rateSpan.EndTickIndex - rateSpan.StartTickIndex);
                    }
                }

                var nacalList = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName;
                var nacal = nacalList[o2DataKey];
                double tet = nacal.TargetEmissionValue;

                int numWells = assay.Plate.RowCount * assay.Plate.ColumnCount;
                // With background wells, the reference is the mean corrected emission of the
                // background wells with valid calibration at this tick, or 0 if none qualify.
                // Without background wells it is the calibration's TargetEmissionValue, which the
                // Stern-Volmer branch does not read.
                double avgTempEmission = (backgroundWells.Count > 0)
                        ? CalcAvgTempEmission(plateTickDataSets[index].AnalyteDataSetsByAnalyteName[o2DataKey], numWells, backgroundWells, validCalibration)
                        : tet;

                for (int wellIndex = 0; wellIndex < assay.Plate.RowCount * assay.Plate.ColumnCount; wellIndex++)
                {
                    // Calculate the O2 level for the current well at the current index
                    double o2Level = CalculateO2LevelKsv(
                        wellIndex,
                        plateTickDataSets[index].AnalyteDataSetsByAnalyteName[o2DataKey].CorrectedEmissionValues[wellIndex],
                        avgTempEmission,
                        assay.AssayDataSet.EnvironmentDataModifiers,
                        assay.AssayDataSet.O2DataModifiers,
                        backgroundWellsOn);

                    int rateSpanIndex = Calculator.GetRateSpanIndexByTickIndex(assay, index);

                    bool calcPoint = true;
                    // A Bad LED status marks the point as not to be calculated; the point is still
                    // stored so that every row has one entry per well.
                    CalibrationQuality status = nacal.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, wellIndex)][AssayHelper.ColumnIndexFromWellIndex(assay, wellIndex)];
                    if (status == CalibrationQuality.Bad) calcPoint = false;
                    Domain.Assay.Data.DataPoint dataPoint = new Domain.Assay.Data.DataPoint(
                        wellIndex, rateSpanIndex,
                        timeSpanSinceT0.TotalMinutes, o2Level, 0, 0, -1, "",
                        calcPoint);

                    currentDataPoints.Add(dataPoint);
                }

                o2Data.Add(currentDataPoints);
            }

            return o2Data;
        }

        /// <summary>
        /// Computes OCR the same way as CalculateOcrData and returns it as a standalone result with
        /// Time in minutes on one axis and values in milliliters per minute. It writes no PPOCR
        /// values, and the per-tick curve is not evaluated.
        /// </summary>
        private static Domain.Assay.Data.CalculatedResult CalculateOcr(
            XfeAssay assay,
            O2CalculationMethod method,
            List<bool> validCalibration,
            List<List<Domain.Assay.Data.DataPoint>> o2Data,
            bool isRuntime)
        {
            List<PlateTickDataSet> plateTickDataSets = assay.AssayDataSet.PlateTickDataSets;
            int numTicks = Calculator.GetTickCount(assay, isRuntime);

            List<List<double>> emission = new List<List<double>>();
            foreach (List<Domain.Assay.Data.DataPoint> theTick in o2Data)
            {
                List<double> rawData = new List<double>();
                rawData = theTick.Select(l => l.Data2).ToList();
                emission.Add(rawData);
            }

            List<List<double>> ppocrValues = new List<List<double>>();

            foreach (List<Domain.Assay.Data.DataPoint> theTick in o2Data)
            {
                List<double> rawData = new List<double>();
                rawData = theTick.Select(l => l.Data2 * 0).ToList();
                ppocrValues.Add(rawData);
            }

            int startRateIndex = Calculator.GetRateSpanIndexByTickIndex(assay, 0);
            int endRateIndex = Calculator.GetRateCount(assay, isRuntime);

            numTicks = Calculator.GetTickCount(assay, isRuntime);

            TimeSpan t0 = AssayHelper.GetT0(assay);
            int numWells = assay.Plate.RowCount * assay.Plate.ColumnCount;
            int numRowCol = (numWells == 96) ? assay.Plate.RowCount : assay.Plate.ColumnCount;

            // Each span adds one row to this result through AddData.
            CalculatedResult ocrResult = new CalculatedResult(CalculatedResultType.DataFromLists, SourceType.Calced, "Time", UnitOfMeasure.Minutes, ocrDataKey, UnitOfMeasure.MilliliterPerMinute, GetMethodDescription(ocrDataKey, assay, method), (validCalibration));

            double calFactor = assay.AssayDataSet.O2DataModifiers.Plate.CalFactor;
            bool useFixedOCRvals = false;
            bool useStretchTime = true;
            double[] aLams = assay.AssayDataSet.O2DataModifiers.Plate.ALams;
            Residue stepResidues = assay.AssayDataSet.O2DataModifiers.Plate.Residues[0];
            Residue slopeResidues = assay.AssayDataSet.O2DataModifiers.Plate.Residues[1];
            Residue quadResidues = assay.AssayDataSet.O2DataModifiers.Plate.Residues[2];
            Residue cubicResidues = assay.AssayDataSet.O2DataModifiers.Plate.Residues[3];
            double deltaT = assay.AssayDataSet.O2DataModifiers.Plate.DeltaT;

            List<List<double>> rawOcrData = new List<List<double>>(numWells);
            for (int i = 0; i < numWells; i++)
            {
                rawOcrData.Add(new List<double>());
            }

            List<List<double>> availStartTimeList = new List<List<double>>();
            List<List<double>> availStopTimeList = new List<List<double>>();

            var nacal = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[o2DataKey];

            // As in CalculateOcrData, availStartTimeList and availStopTimeList gain a group entry
            // only at span 0, so the loop must start at span 0.
            for (int rateSpan = startRateIndex; rateSpan < endRateIndex; rateSpan++)
            {
                int msrStartTick = assay.AssayDataSet.RateSpans[rateSpan].StartTickIndex;
                int msrEndTick = assay.AssayDataSet.RateSpans[rateSpan].EndTickIndex;

                List<Domain.Assay.Data.DataPoint> thd = new List<Domain.Assay.Data.DataPoint>(numWells);
                int numPoints = msrEndTick - msrStartTick + 1;
                TimeSpan rateMidTime = plateTickDataSets[(msrStartTick + msrEndTick) / 2].TimeStamp - t0;
                double thisMeanTime = 0;

                for (int wellCol = 0; wellCol < numRowCol; wellCol++)
                {
                    double[] thisData = new double[numPoints];
                    double[] thistimeUsed = new double[numPoints];
                    GetThisRowColumnTime(thistimeUsed, assay, wellCol, msrStartTick, msrEndTick, t0);
                    if (wellCol == 0)
                        thisMeanTime = thistimeUsed[0];

                    for (int k = 0; k < thistimeUsed.Length; k++) thistimeUsed[k] = thistimeUsed[k] - thisMeanTime;

                    double[] msrDurations = Enumerable.Repeat(1d, thistimeUsed.Length).ToArray();
                    msrDurations[0] = 0;
                    if (msrDurations.Length > 1)
                    {
                        msrDurations[1] = 0.3;
                    }

                    Tuple<Matrix<double>, Matrix<double>, Matrix<double>> matInvmat = CreatePseudoInverse(thistimeUsed, 0 * deltaT, stepResidues, slopeResidues, quadResidues, cubicResidues, msrDurations, numWells);
                    Matrix<double> modPinvW = matInvmat.Item1;
                    Matrix<double> fitKernel = matInvmat.Item2;
                    int msrRowColST, msrRowColEND;
                    GetCurrentRowColumnIndexes(out msrRowColST, out msrRowColEND, assay, wellCol);

                    TimeSpan thisRateSpanStartTsList = plateTickDataSets[msrStartTick].AnalyteDataSetsByAnalyteName[o2DataKey].TimeStamps[msrRowColST] - t0;
                    if (rateSpan == 0)
                    {
                        availStartTimeList.Add(new List<double> { thisRateSpanStartTsList.TotalSeconds });
                    }
                    else
                    {
                        availStartTimeList[wellCol].Add(thisRateSpanStartTsList.TotalSeconds);
                    }

                    TimeSpan thisRateSpanStopTsList = plateTickDataSets[msrEndTick].AnalyteDataSetsByAnalyteName[o2DataKey].TimeStamps[msrRowColST] - t0;
                    if (rateSpan == 0)
                    {
                        availStopTimeList.Add(new List<double> { thisRateSpanStopTsList.TotalSeconds });
                    }
                    else
                    {
                        availStopTimeList[wellCol].Add(thisRateSpanStopTsList.TotalSeconds);
                    }

                    int wellStep = (numWells == 24) ? assay.Plate.ColumnCount : 1;

                    for (int i = msrRowColST; i <= msrRowColEND; i += wellStep)
                    {
                        int cnt = 0;
                        for (int k = msrStartTick; k <= msrEndTick; k++)
                        {
                            double tmp = emission[k][i];
                            thisData[cnt] = tmp;
                            cnt++;
                        }

                        double mean = thisData.Average();

                        for (int k = 0; k < thisData.Length; k++) thisData[k] = thisData[k] - mean;

                        double ppd = modPinvW.Row(0) * Vector<double>.Build.DenseOfArray(thisData);
                        Vector<double> vNoise = ppd * fitKernel.Column(0);
                        double[] vSignal = Enumerable.Zip(thisData, vNoise, (x, y) => x - y).ToArray();

                        List<double> multValsIn2DVector = (modPinvW.SubMatrix(1, modPinvW.RowCount - 1, 0, modPinvW.ColumnCount) * Vector<double>.Build.DenseOfArray(vSignal)).ToList();
                        multValsIn2DVector.Insert(0, ppd);
                        Vector<double> lastPtVal = Vector<double>.Build.DenseOfArray(multValsIn2DVector.ToArray());

                        double rawOcr = calFactor * lastPtVal[0];
                        double ocr_recon = rawOcr;

                        rawOcrData[i].Add(rawOcr);

                        // Only the last corrected value, the one for the current span, is
                        // reported.
                        double[] rawOcrDataArray = FixOcrValsWithStretchTime(rawOcrData[i], availStartTimeList[wellCol], availStopTimeList[wellCol], aLams, useFixedOCRvals, useStretchTime, rateSpan);
                        ocr_recon = rawOcrDataArray[rawOcrDataArray.Length - 1];

                        bool calcP2 = true;
                        CalibrationQuality status2 = nacal.LedStatusValues[AssayHelper.RowIndexFromWellIndex(assay, i)][AssayHelper.ColumnIndexFromWellIndex(assay, i)];
                        if (status2 == CalibrationQuality.Bad) calcP2 = false;
                        Domain.Assay.Data.DataPoint dp = new Domain.Assay.Data.DataPoint(i, rateSpan, rateMidTime.TotalMinutes, ocr_recon, 0, 0, -1, "", calcP2);
                        thd.Add(dp);
                    }
                }
                ocrResult.AddData(new List<Domain.Assay.Data.DataPoint>(from x in thd orderby x.SeriesID select x));
            }

            return ocrResult;
        }

        /// <summary>
        /// Appends one PPOCR row per tick from msrStartTick + startTicks to msrEndTick − stopTicks
        /// inclusive, with one point per well at that well's own time stamp. Span ticks 10 to 15
        /// with startTicks 1 and stopTicks 1 give rows for ticks 11 to 14.
        /// </summary>
        private static void AddPpOcr(
            List<List<double>> theTickData,
            List<Domain.Assay.Data.PlateTickDataSet> plateTickDataSets,
            List<List<Domain.Assay.Data.DataPoint>> ocrPpData,
            List<double> rawOcrPpMeans,
            List<double> ocrRecon,
            int msrStartTick,
            int msrEndTick,
            TimeSpan t0,
            int wellCount,
            int rateIndex,
            int startTicks,
            int stopTicks)
        {
            int stTick = msrStartTick;
            int endTck = msrEndTick;
            endTck = endTck - stopTicks;
            for (int msrTick = stTick + startTicks; msrTick <= endTck; msrTick++)
            {
                List<Domain.Assay.Data.DataPoint> currentDataPoints = new List<Domain.Assay.Data.DataPoint>();

                for (int well = 0; well < wellCount; well++)
                {
                    TimeSpan thisTick = plateTickDataSets[msrTick].AnalyteDataSetsByAnalyteName[o2DataKey].TimeStamps[well] - t0;
                    // Shifts the calibrated curve so that it centres on the corrected rate:
                    // ocrRecon 5.0, fitted value 5.4 and curve mean 5.1 give 5.3. Wells that were
                    // not fitted produce 0.
                    double tmp = ocrRecon[well] + theTickData[msrTick][well] - rawOcrPpMeans[well];
                    Domain.Assay.Data.DataPoint ppOcrDataPoint = new Domain.Assay.Data.DataPoint(well, rateIndex, thisTick.TotalMinutes, tmp, 0, 0, -1, "", true);
                    currentDataPoints.Add(ppOcrDataPoint);
                }

                ocrPpData.Add(currentDataPoints);
            }
        }

        /// <summary>
        /// Reads the ambient O2 partial pressure from the environment modifiers, then applies the
        /// Ksv formula for one well.
        /// </summary>
        private static double CalculateO2LevelKsv(
            int wellIndex,
            double correctedEmission,
            double avgTempEmission,
            EnvironmentDataModifiers envDataModifiers,
            O2DataModifiers o2DataModifiers,
            bool backgroundOn)
        {
            double ambiantPartialPressureO2 = GetAmbiantPartialPressureO2(envDataModifiers);

            return CalculateO2LevelKsvCalculation(wellIndex, correctedEmission, avgTempEmission, o2DataModifiers, ambiantPartialPressureO2, backgroundOn);
        }

        /// <summary>
        /// With background wells: ambient + WellFO·(reference − emission)/emission/reference/kSv.
        /// Ambient 150, WellFO 30000, reference 10000, emission 9000 and kSv 0.02 give 150 + 16.67
        /// = 166.67. An emission equal to the reference returns the ambient value.
        /// </summary>
        private static double CalculateO2LevelKsvCalculation(
            int wellIndex,
            double correctedEmission,
            double avgTempEmission,
            O2DataModifiers o2DataModifiers,
            double ambiantPartialPressureO2,
            bool backgroundOn)
        {
            double kSv = o2DataModifiers.Ksv;
            if (o2DataModifiers.DoKsvTempCorrection)
            {
                kSv = o2DataModifiers.CorrectedKsv;
            }

            if (backgroundOn)
            {
                double value = ambiantPartialPressureO2
                    + ((o2DataModifiers.WellFO[wellIndex]
                     * (avgTempEmission - correctedEmission))
                         / correctedEmission
                         / avgTempEmission
                         / kSv);

                return value;
            }
            else
            {
                return O2LevelFromO2CountKsv(wellIndex, correctedEmission, o2DataModifiers, kSv);
            }
        }

        /// <summary>
        /// Stern-Volmer form (WellFO/emission − 1)/Ksv: WellFO 30000, emission 10000 and Ksv 0.02
        /// give (3 − 1)/0.02 = 100. A zero emission returns 0 instead of dividing.
        /// </summary>
        private static double O2LevelFromO2CountKsv(int wellIndex, double correctEmissionValue, O2DataModifiers o2DataModifiers, double Ksv)
        {
            double result = 0;
            if (Math.Abs(correctEmissionValue - 0) < double.Epsilon)
                return result;

            result = (((o2DataModifiers.WellFO[wellIndex] / correctEmissionValue) - 1) / Ksv);

            return result;
        }

        /// <summary>
        /// Averages corrected emissions over wells that are both listed as background and flagged
        /// valid, and returns 0 when none qualify. validCalibration must have wellCount entries,
        /// indexed by well.
        /// </summary>
        private static double CalcAvgTempEmission(AnalyteDataSet analyteDataSet, int wellCount, List<int> backgroundWells, List<bool> validCalibration)
        {
            double avgTempEmission = 0;
            double tempCount = 0;
            for (int index = 0; index < wellCount; index++)
            {
                if (!backgroundWells.Contains(index))
                    continue;
                if (validCalibration[index] == false)
                    continue;

                avgTempEmission += analyteDataSet.CorrectedEmissionValues[index];
                tempCount++;
            }

            if (tempCount > 0)
                avgTempEmission /= tempCount;
            return avgTempEmission;
        }
    }
}
