/*
 * Runs per-well and per-group O2, OCR, pH and ECAR calculations on an assay, and recalibrates the
 * O2 Ksv constant from a hypoxia well group. Calculate picks background wells whose O2 or pH
 * calibration status is Good, then passes the matching list to one of four static routines. Each
 * routine builds well results with WellCalculator and, when group output is requested, aggregates
 * the wells it just produced with GroupCalculator. DoHypoxiaCommand returns no numbers; it writes
 * the new Ksv, the saved original Ksv and the environment O2 fraction into the assay's data
 * modifiers.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MathNet.Numerics;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;

using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Services.Calculation;

#endregion


namespace ElvaVex
{
    using System.ComponentModel.Composition;

    /// <summary>
    /// MEF creates a new instance for each import because of the NonShared policy, so state that
    /// must be shared across instances, such as the lock below, is static.
    /// </summary>
    [Export(typeof(IRunTimeCalculator))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RuntimeCalculator : IRunTimeCalculator
    {
        #region Constructors and Destructors

        #endregion

        #region Public Methods
        /// <summary>
        /// Shared by every instance; only Calculate takes it, so DoHypoxiaCommand can change the O2
        /// modifiers while a calculation is running.
        /// </summary>
        private static readonly object O2DataLock = new object();
        public RuntimeCalculator()
        {
            
        }        

        /// <summary>
        /// wellData and groupData act as requests and outputs: a null argument skips that output,
        /// and a non-null one is replaced with the new result. With no plate tick data the method
        /// returns before taking the lock and leaves both untouched.
        /// </summary>
        public void Calculate(IXfeAssay assay, CalculationType calculationType, ref ICalculatedResult wellData, ref ICalculatedResult groupData, bool doBackgroundCorrection = true, List<int> wellExclusionList = null)
        {
            var xfeAssay = assay as XfeAssay;
            if (xfeAssay.AssayDataSet.PlateTickDataSets.Count <= 0)
            {
                return;
            }
            lock (O2DataLock)
            {
                TraceHelper.WriteDebug("Calculate; {0}", calculationType.ToString());                

                // With background correction off, these stay empty and the routines receive empty
                // background lists.
                var backgroundWells = new List<int>();
                var backgroundO2Wells = new List<int>();
                var backgroundPhWells = new List<int>();
                if (doBackgroundCorrection)
                {
                    // Candidate background wells come from AssayHelper, which is also given the
                    // exclusion list.
                    backgroundWells = AssayHelper.GetBackgroundWells(xfeAssay, wellExclusionList);
                    foreach (int well in backgroundWells)
                    {
                        // Each flat well index is split into row and column to read the LED
                        // status. A well is kept per analyte, so it may land in the O2 list, the
                        // pH list, both or neither.
                        if (xfeAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(xfeAssay, well)][AssayHelper.ColumnIndexFromWellIndex(xfeAssay, well)] == CalibrationQuality.Good)
                        {
                            backgroundO2Wells.Add(well);
                        }
                        if (xfeAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[AssayHelper.RowIndexFromWellIndex(xfeAssay, well)][AssayHelper.ColumnIndexFromWellIndex(xfeAssay, well)] == CalibrationQuality.Good)
                        {
                            backgroundPhWells.Add(well);
                        }
                    }
                }

                // O2 and OCR use the O2 background wells, while pH and ECAR use the pH ones. Any
                // other calculation type falls to default and leaves both results as passed in.
                switch (calculationType)
                {
                    case CalculationType.O2:
                        CalculateO2(xfeAssay, backgroundO2Wells, ref wellData, ref groupData, wellExclusionList);
                        break;
                    case CalculationType.Ocr:
                        CalculateOcr(xfeAssay, backgroundO2Wells, ref wellData, ref groupData, wellExclusionList);
                        break;
                    case CalculationType.pH:
                        CalculatePh(xfeAssay, backgroundPhWells, ref wellData, ref groupData, wellExclusionList);
                        break;
                    case CalculationType.Ecar:
                        CalculateEcar(xfeAssay, backgroundPhWells, ref wellData, ref groupData, wellExclusionList);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Performs the Hypoxia Command. This will calculate the Ksv to achieve the target O2
        /// value provided. The wells to be used during the calculations should be provided by
        /// the first parameter.  
        /// 
        /// The values calculated will be set in the 'assay' O2 dataModifiers.
        /// </summary>
        /// <param name="wells">A dictionary with well index as the key and a boolean to indicate
        /// if the well should be used in the calculations</param>
        public bool DoHypoxiaCommand(IXfeAssay assay, Dictionary<int, bool> wells, out string errorMessage)
        {
            // An empty message does not by itself mean success: the newKsv check below can set a
            // message while the method still returns true.
            errorMessage = "";
            var xfeAssay = assay as XfeAssay;            
            if (xfeAssay == null)
            {
                errorMessage = "DoHypoxiaCommand; Assay is not valid";
                TraceHelper.WriteError(errorMessage);                
                return false;
            }

            // A null hypoxia group returns false with an empty message and before any modifier is
            // changed.
            var hypoxiaGroup = AssayHelper.GetWellsForGroupByTag(xfeAssay, AssayHelper.GroupId.Hypoxia);
            if (hypoxiaGroup == null)
            {                
                return false;
            }
            // Get the target o2 
            double targetO2 = xfeAssay.AssayDataSet.O2DataModifiers.TargetO2;

            //set environment o2 to target o2
            xfeAssay.AssayDataSet.EnvironmentDataModifiers.O2Percentage = targetO2 / 100.0;

            // Determine if we need to run the calculations
            if (xfeAssay.AssayDataSet.PlateTickDataSets.Count <= 0 || xfeAssay.AssayDataSet.RateSpans.Count <= 0)
            {
                // By this point the environment O2 fraction has already been set to the target, so
                // this failure leaves that change in place.
                errorMessage = "DoHypoxiaCommand; Measurement data not found";
                TraceHelper.WriteError(errorMessage);                
                return false;
            }
            TraceHelper.WriteInfo("DoHypoxiaCommand; In DoHypoxia");
            //we'll use O2 for this...            
            int startTickIndex = xfeAssay.AssayDataSet.RateSpans.Last().StartTickIndex;
            // Only the last rate span is used, and its tick range is inclusive at both ends.
            int endTickIndex = xfeAssay.AssayDataSet.RateSpans.Last().EndTickIndex;
            double ambientCalibrationEmissionAvg = 0.0;
            double ambientO2 = 0.0;
            // Expected O2 level at the target: for a target of 5 and an atmospheric pressure of
            // 760 this is 0.05 × 760 = 38.
            double ambientSs2PerO2Level = ((targetO2 / 100.0) * xfeAssay.AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure);
            var goodO2Wells = new List<Well>();
            
            //find all the good o2 wells in the hypoxia group and average their calibration emission
            foreach (var well in hypoxiaGroup)
            {
                // Row-major flat index, the same form used as keys in wells: with 12 columns, row
                // 1 and column 3 give 1 × 12 + 3 = 15.
                int wellIndex = well.RowIndex * xfeAssay.Plate.ColumnCount + well.ColumnIndex;
                // A well counts only if wells holds its index with true and its O2 calibration is
                // Good; wells missing from the dictionary are skipped without error.
                if (wells.ContainsKey(wellIndex) && wells[wellIndex]
                    &&
                    xfeAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[well.RowIndex][
                        well.ColumnIndex] == CalibrationQuality.Good)
                {
                    ambientCalibrationEmissionAvg +=
                        xfeAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].CalibrationEmissionValues[
                            well.RowIndex][well.ColumnIndex];
                    goodO2Wells.Add(well);
                }
            }
            TraceHelper.WriteInfo("DoHypoxiaCommand; HYPOXIA - Number of good Hypoxia wells {0}", goodO2Wells.Count.ToString(CultureInfo.InvariantCulture) );
            if (goodO2Wells.Count == 0)
            {
                // With no usable wells, Ksv is restored to the saved original, or to 0.021 if none
                // was ever saved, and the method reports failure.
                errorMessage = "DoHypoxiaCommand; No valid wells in the Hypoxia group, using standard KSV";
                xfeAssay.AssayDataSet.O2DataModifiers.Ksv =
                    xfeAssay.AssayDataSet.O2DataModifiers.OrginalKsv.GetValueOrDefault(0.021);
                TraceHelper.WriteError(errorMessage);
                return false;
            }
            // Mean calibration emission over the good wells, e.g. totals of 3000 over 3 wells give
            // 1000.
            ambientCalibrationEmissionAvg = ambientCalibrationEmissionAvg/goodO2Wells.Count;
            int hypoxiaCount = 0;
            //find all the good o2 wells in the hypoxia group and average their emission for the last rate span cycle/s
            foreach (var well in goodO2Wells)
            {
                // The flat index addresses CorrectedEmissionValues, which is stored per well
                // rather than by row and column.
                int wellIndex = well.RowIndex * xfeAssay.Plate.ColumnCount + well.ColumnIndex;
                // Every good well adds one sample per tick, so hypoxiaCount is wells × ticks: 3
                // wells over ticks 10 to 12 give 9 samples.
                for (int cycle = startTickIndex; cycle <= endTickIndex; cycle++)
                {
                    ambientO2 +=
                        xfeAssay.AssayDataSet.PlateTickDataSets[cycle].AnalyteDataSetsByAnalyteName["O2"].
                            CorrectedEmissionValues[wellIndex];
                    hypoxiaCount++;
                    
                }
            }
            // Mean corrected emission across all good wells and all ticks of the last rate span.
            ambientO2 = ambientO2/hypoxiaCount;
            // Solve for new ksv                                                                                         
            var newKsv = (1.0/ambientSs2PerO2Level)*((ambientO2/ambientCalibrationEmissionAvg) - 1);
            // The new Ksv is (ambientO2 / ambientCalibrationEmissionAvg − 1) /
            // ambientSs2PerO2Level; averages of 1200 and 1000 at level 38 give 0.2 / 38 ≈ 0.00526.
            // If the measured emission is not above the calibration emission, the result is zero
            // or negative; this is logged and the message set, but the value is still stored and
            // true is returned.
            if (newKsv <= 0)
            {
                errorMessage = "DoHypoxiaCommand; Error in measurement data, results may not be valid";
                TraceHelper.WriteError(errorMessage);
            }
            //update the data modifiers
            if (xfeAssay.AssayDataSet.O2DataModifiers.OrginalKsv.HasValue == false)
            {
                // The original Ksv is saved only on the first run, so repeated hypoxia commands
                // keep the pre-hypoxia value that the no-good-wells path restores.
                xfeAssay.AssayDataSet.O2DataModifiers.OrginalKsv = xfeAssay.AssayDataSet.O2DataModifiers.Ksv;                
            }
            xfeAssay.AssayDataSet.O2DataModifiers.Ksv = newKsv;
            // The trace lines record the inputs and output of the Ksv solve.
            TraceHelper.WriteInfo("DoHypoxiaCommand; HYPOXIA - Ambient calibration count = {0}", ambientCalibrationEmissionAvg);
            TraceHelper.WriteInfo("DoHypoxiaCommand; HYPOXIA - Sodium Sulfite count = {0}", ambientO2);
            TraceHelper.WriteInfo("DoHypoxiaCommand; HYPOXIA - Target O2 = {0}", xfeAssay.AssayDataSet.O2DataModifiers.TargetO2);
            TraceHelper.WriteInfo("DoHypoxiaCommand; HYPOXIA - Ambient O2 = {0}", ambientSs2PerO2Level);
            TraceHelper.WriteInfo("DoHypoxiaCommand; HYPOXIA - Orginal KSV = {0}", xfeAssay.AssayDataSet.O2DataModifiers.OrginalKsv);
            TraceHelper.WriteInfo("DoHypoxiaCommand; HYPOXIA - New KSV = {0}", newKsv);
            return true;
        }

     
        /// <summary>
        /// Reports the O2 levels as acceptable; no check is performed.
        /// </summary>
        /// <param name="assay"></param>
        /// <returns></returns>
        public bool CheckO2Levels(IXfeAssay assay, out string errorMessage)
        {
            // The assay is not read; the result is always true with an empty message.
            errorMessage = "";
            return true;
        }
       
        #endregion

        #region Methods

        #endregion

        #region Internal methods
        /// <summary>
        /// The O2 method selects the calculator: Diffusionless uses O2DiffusionCalculator and every
        /// other method uses O2Calculator with that method. If the calculator returns null,
        /// wellData keeps the caller's object.
        /// </summary>
        internal static void CalculateO2(XfeAssay xfeAssay, List<int> backgroundWells, ref ICalculatedResult wellData, ref ICalculatedResult groupData, List<int> wellExclusionList = null)
        {
            if (wellData != null)
            {
                int rowCount = xfeAssay.Plate.RowCount;
                int colCount = xfeAssay.Plate.ColumnCount;
                int wellCount = rowCount*colCount;

                if (xfeAssay.AssayDataSet.O2DataModifiers.O2CalculationMethod != O2CalculationMethod.Diffusionless)
                {
                    CalculatedResult newCalcData = O2Calculator.GetO2(xfeAssay, xfeAssay.AssayDataSet.O2DataModifiers.O2CalculationMethod, backgroundWells);
                    if (newCalcData != null)
                    {
                        // wellCount is rows × columns, e.g. 8 × 12 = 96 for the plate's flat well
                        // range.
                        wellData = WellCalculator.Calculate(newCalcData, wellCount, new List<double>(), 1, backgroundWells);
                    }
                }
                else // We are doing Diffusionless O2
                {
                    CalculatedResult oxDiflCalc = O2DiffusionCalculator.GetO2(xfeAssay, xfeAssay.AssayDataSet.O2DataModifiers.O2CalculationMethod, backgroundWells);
                    if (oxDiflCalc != null)
                    {
                        wellData = WellCalculator.Calculate(oxDiflCalc, wellCount, new List<double>(), 1, backgroundWells);
                    }
                }
            }
            if (groupData != null)
            {
                // Wells are grouped with the exclusion list applied, then narrowed to the wells
                // that count for O2.
                Dictionary<int, List<int>> wellsByGroup = AssayHelper.GetWellsByGroup(xfeAssay, wellExclusionList);
                Dictionary<int, List<int>> wellList = AssayHelper.GetWellsByGroupForCalculation(xfeAssay, CalculationType.O2,
                             wellsByGroup); // We do not use the injection list when calculating for OCR
                // Groups are built from wellData as it stands after the step above; the cast gives
                // null when wellData was null or is not a CalculatedResult.
                groupData = GroupCalculator.Calculate(wellData as CalculatedResult, wellList, ErrorType.StandardDeviation);
            }
        }

        /// <summary>
        /// Same flow as CalculateO2 but for OCR, with every exception caught and logged at info
        /// level. A failure leaves the affected result as the caller passed it, and the inner try
        /// blocks let a failed Diffusionless well step still run the group step.
        /// </summary>
        internal static void CalculateOcr(XfeAssay xfeAssay, List<int> backgroundWells, ref ICalculatedResult wellData, ref ICalculatedResult groupData, List<int> wellExclusionList = null)
        {
            try
            {
                if (wellData != null)
                {
                    int rowCount = xfeAssay.Plate.RowCount;
                    int colCount = xfeAssay.Plate.ColumnCount;
                    int wellCount = rowCount * colCount;

                    if (xfeAssay.AssayDataSet.O2DataModifiers.O2CalculationMethod != O2CalculationMethod.Diffusionless)
                    {
                        CalculatedResult newCalcData = O2Calculator.GetOcr(xfeAssay,
                            xfeAssay.AssayDataSet.O2DataModifiers.O2CalculationMethod, backgroundWells);
                        if (newCalcData != null)
                        {
                            wellData = WellCalculator.Calculate(newCalcData, wellCount, new List<double>(), 1,
                                backgroundWells);
                        }
                    }
                    else // We are doing Diffusionless O2
                    {
                        try
                        {
                            CalculatedResult oxDiflCalc = O2DiffusionCalculator.GetOcr(xfeAssay,
                                xfeAssay.AssayDataSet.O2DataModifiers.O2CalculationMethod, backgroundWells);
                            if (oxDiflCalc != null)
                            {
                                wellData = WellCalculator.Calculate(oxDiflCalc, wellCount, new List<double>(), 1,
                                    backgroundWells);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only the message is traced; the stack trace is dropped.
                            TraceHelper.WriteInfo("CalculateOcr; Exception {0}", ex.Message);
                        }
                    }
                }
                if (groupData != null)
                {
                    try
                    {
                        Dictionary<int, List<int>> wellsByGroup = AssayHelper.GetWellsByGroup(xfeAssay, wellExclusionList);
                        Dictionary<int, List<int>> wellList = AssayHelper.GetWellsByGroupForCalculation(xfeAssay,
                            CalculationType.Ocr,
                            wellsByGroup); // We do not use the injection list when calculating for OCR
                        groupData = GroupCalculator.Calculate(wellData as CalculatedResult, wellList,
                            ErrorType.StandardDeviation);
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.WriteInfo("CalculateOcr; Exception {0}", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceHelper.WriteInfo("CalculateOcr; Exception {0}", ex.Message);
            }
        }

        internal static void CalculatePh(XfeAssay xfeAssay, List<int> backgroundWells, ref ICalculatedResult wellData, ref ICalculatedResult groupData, List<int> wellExclusionList = null)
        {
            // The pH data is computed even when wellData is null, but it is used only for the well
            // result.
            CalculatedResult pHData = PhCalculator.GetpH(xfeAssay);
            if (wellData != null && pHData != null)
            {
                int rowCount = xfeAssay.Plate.RowCount;
                int colCount = xfeAssay.Plate.ColumnCount;
                int wellCount = rowCount * colCount;
                // The background list passed in comes from the wells with Good pH calibration when
                // Calculate is the caller.
                wellData = WellCalculator.Calculate(pHData, wellCount, new List<double>(), 1, backgroundWells);
            }
            if (groupData != null)
            {
                Dictionary<int, List<int>> wellsByGroup = AssayHelper.GetWellsByGroup(xfeAssay, wellExclusionList);
                Dictionary<int, List<int>> wellList = AssayHelper.GetWellsByGroupForCalculation(xfeAssay, CalculationType.pH, wellsByGroup);
                // Group results depend on wellData: if pHData was null, the caller's wellData
                // object is what gets cast and aggregated.
                groupData = GroupCalculator.Calculate(wellData as CalculatedResult, wellList, ErrorType.StandardDeviation);
            }
        }

        /// <summary>
        /// Same pattern as CalculatePh, drawing its well data from PhCalculator.GetEcar. It has no
        /// method switch and no exception handling, so a failure propagates to Calculate and out
        /// through its lock.
        /// </summary>
        internal static void CalculateEcar(XfeAssay xfeAssay, List<int> backgroundWells, ref ICalculatedResult wellData, ref ICalculatedResult groupData, List<int> wellExclusionList = null)
        {
            CalculatedResult ecarData = ElvaVex.PhCalculator.GetEcar(xfeAssay);
            if (wellData != null && ecarData != null)
            {
                var rowCount = xfeAssay.Plate.RowCount;
                var colCount = xfeAssay.Plate.ColumnCount;
                var wellCount = rowCount * colCount;
                wellData = WellCalculator.Calculate(ecarData, wellCount, new List<double>(), 1, backgroundWells);
            }
            if (groupData != null)
            {
                Dictionary<int, List<int>> wellsByGroup = AssayHelper.GetWellsByGroup(xfeAssay, wellExclusionList);
                Dictionary<int, List<int>> wellList = AssayHelper.GetWellsByGroupForCalculation(xfeAssay, CalculationType.Ecar, wellsByGroup);
                // Groups come from the ECAR-specific selection of the grouped wells, with the
                // exclusion list already applied.
                groupData = GroupCalculator.Calculate(wellData as CalculatedResult, wellList, ErrorType.StandardDeviation);
            }
        }

        internal static void CalculatePpr(XfeAssay xfeAssay, List<int> backgroundWells, ref ICalculatedResult wellData, ref ICalculatedResult groupData, List<int> wellExclusionList = null)
        {
        }
        #endregion

        #region calc method internal for testing

        /// <summary>
        /// Returns one flag per well in row-major order, so list position equals row × ColumnCount
        /// + column, the same indexing used elsewhere. An 8 × 12 plate yields 96 entries, with true
        /// only for Good calibration status.
        /// </summary>
        protected static List<bool> ValidateCalibration(XfeAssay assay, string analyte)
        {
            List<bool> goodWells = new List<bool>();
            // The analyte name must be a key in the calibration dictionary, such as the "O2" and
            // "pH" names used above.
            AnalyteCalibration calibration = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[analyte];
            for (int row = 0; row < assay.Plate.RowCount; row++)
            {
                for (int col = 0; col < assay.Plate.ColumnCount; col++)
                {
                    if (calibration.LedStatusValues[row][col] != CalibrationQuality.Good)
                    {
                        goodWells.Add(false);
                    }
                    else
                    {
                        goodWells.Add(true);
                    }
                }
            }
            return goodWells;
        }        

        #endregion
    }

    public enum BaselineSource
    {
        Injection,
        Rate
    }

    public enum RateCalculationTechnique
    {
        TwoPoints,
        LineFit,
        FixDelta,
        BcVariable,
        BcFix,
        BcTable,
        BcMedia
    }
}
