/*
 * Flags wells whose oxygen level curves disagree with the rest of their well group in a
 * measurement cycle, and marks their OCR for that cycle as an outlier. MEF builds the test and
 * calls OnImportsSatisfied to register the one subtest. InitializeTest rejects unsupported assays
 * and seeds the two tunable parameters, and DoTest then runs the check per group and per rate.
 * Groups smaller than the well threshold use pairwise curve-shape comparison
 * (QCTool/GroupCompare); larger groups score each well against the group's mean curve
 * (ScaledComparison) and apply interquartile fences (RobustStats). The remaining overrides read
 * the stored results back for error text, heatmap cycles and graph series.
 */
using DataQCTestBase;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using static DataQCTestBase.DataQCTestBaseClass;

namespace OCRQCTest
{
    /// <summary>
    /// MEF exports the class under this interface so the host can discover it, and because of
    /// IPartImportsSatisfiedNotification it calls OnImportsSatisfied once composition is done.
    /// </summary>
    [Export(typeof(IDataQCTestInterface))]

    public class OCRQCTest : DataQCTestBaseClass, IDataQCTestInterface, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Subtest name registered with the base class; results are later looked up as "OCR:" plus
        /// this name, which is the "OCR:Outlier" case in GetWellSubTestErrorDetails.
        /// </summary>
        public static readonly string OUTLIER_SUBTEST = "Outlier";

        /// <summary>
        /// Groups with fewer good wells than this use the pairwise QCTool path, and groups with
        /// this many or more use the robust statistics path; it is refreshed from TestParameters[0]
        /// on each DoTest.
        /// </summary>
        private int _numWellsThreshold;
        /// <summary>
        /// Multiplier on the interquartile range in RobustStats that sets how far outside the
        /// quartiles a score may lie; it is refreshed from TestParameters[1] on each DoTest.
        /// </summary>
        private double _IQRCoeff;

        /// <summary>
        /// Sets the fixed identity, version and priority of the test and registers one parameter
        /// subtest on the OCR key with its error description; it must run before the subtest is
        /// used.
        /// </summary>
        public void OnImportsSatisfied()
        {
            Id = new Guid("{E1582502-897C-41FC-B062-B8AF61CB8F54}");
            Version = 1.9;
            TestAssayVersion = 1.0;
            Priority = 5.5;
            Name = "OCR Test";
            Description = "This test will make sure the OCR rates do not have outlier wells based on their oxygen level curves";

            SubTestsNames.Add(OUTLIER_SUBTEST);
            this.AddSubTest(OUTLIER_SUBTEST, SubTestType.ParameterTest, new List<string> { OCRKey }, false);
            SetSubTestErrorDescription(OUTLIER_SUBTEST, OCRKey, "OCR data in one or more measurement cycle is considered an outlier.");
        }
        public override void ResetTest()
        {
            base.ResetTest();
        }

        /// <summary>
        /// Returns false and sets InitError on the first unsupported condition: calibrant assay,
        /// OMEGA O2 calculation, hypoxia assay, atmospheric pressure other than exactly 760.0,
        /// plate type "B" from the barcode, or, for version stamps of 5.0 and above, a temperature
        /// more than 0.1 away from 37. The base initialization must succeed first.
        /// </summary>
        public override bool InitializeTest(IXfeAssay Assay, bool reset = true, bool doExport = false)
        {
            if (!base.InitializeTest(Assay, reset, doExport))
                return false;

            if (Assay.AssayType == AssayType.AFL_CALIBRANT)
            {
                InitError = INVALID_ASSAY_TYPE;
                return false;
            }

            if (((XfeAssay) Assay).AssayDataSet.O2DataModifiers.O2CalculationMethod == O2CalculationMethod.OMEGA)
            {
                InitError = INVALID_CALCULATION_TYPE;
                return false;
            }

            if (AssayHelper.IsHypoxiaAssay((XfeAssay) Assay))
            {
                InitError = HYPOXIA_ASSAY;
                return false;
            }

            if (((XfeAssay) Assay).AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure != 760.0)
            {
                InitError = INVALID_PRESSURE;
                return false;
            }

            if (BarcodeDecoder.GetPlateType(Assay.PlateBarcode) == "B")
            {
                InitError = INVALID_PLATE_TYPE;
                return false;
            }

            var assayVersionStamp = GetAssayVersionStamp();
            var thisAss = (XfeAssay) Assay;
            // For example, a stamp of 5.0 with a temperature of 37.2 fails, while a stamp of 4.9
            // skips the temperature check entirely.
            if (assayVersionStamp >= 5.0 && Math.Abs(thisAss.AssayDataSet.EnvironmentDataModifiers.Temperature - 37) > 0.1)
            {
                InitError = INVALID_TEMPERATURE;
                return false;
            }

            // Parameters are rebuilt with their defaults only while the test is not yet
            // initialized, so values a user has edited survive later initializations.
            if (!Initialized)
            {
                _numWellsThreshold = 9;
                _IQRCoeff = 5.5;
                TestParameters.Clear();

                // Default 9 wells, allowed range 1 to 96; the add order matters because
                // UpdateParameters reads the parameters by position.
                TestParameter parm1 = new TestParameter("NumWellsThreshold", _numWellsThreshold, 9, 1, 96, "", false);
                // Default 5.5, allowed range 1.0 to 20.0.
                TestParameter parm2 = new TestParameter("IQRCoefficient", _IQRCoeff, 5.5, 1.0, 20.0, "", false);
                TestParameters.Add(parm1);
                TestParameters.Add(parm2);
            }
                
            return true;
        }

        /// <summary>
        /// Copies parameter values by index, so index 0 must stay the well threshold and index 1
        /// the IQR coefficient.
        /// </summary>
        private void UpdateParameters()
        {
            _numWellsThreshold = (int)TestParameters[0].Value;
            _IQRCoeff = ((double)TestParameters[1].Value);
        }

        /// <summary>
        /// Runs the outlier check over every non-background group and every valid rate, recording
        /// one outlier value per flagged well and rate, and finishes Passed only when no
        /// non-ignored error wells remain.
        /// </summary>
        public override void DoTest(object Data)
        {
            // Check for unresolved dependencies.
            if (BeginTest(Data))
            {
                CompleteTest(TestResult.Invalid, "");
                return;
            }
            // Parameters are read here so that edits made after initialization take effect on this
            // run.
            UpdateParameters(); 
            
            List<WellGroup> orderedGroups = AssayHelper.OrderGroup(((XfeAssay)Assay).Groups);
            var beginAssay = AssayHelper.IsHypoxiaAssay((XfeAssay)Assay);
            int rangeStart = 0; 
            // Index of the last valid rate; with it, firstTick and lastTick bound the level
            // readings that are considered for any rate.
            int maxRange = AssayHelper.GetNumValidRate((XfeAssay) Assay) - 1; 
            int firstTick = ((XfeAssay) Assay).AssayDataSet.RateSpans[rangeStart].StartTickIndex;
            int lastTick = ((XfeAssay) Assay).AssayDataSet.RateSpans[maxRange].EndTickIndex;

            DataQCCalculator activeCalc = TestCalculator;
            if (UseNormalization)
                activeCalc = NormalizedTestCalculator;

            // One bucket of WellData per measurement period; each bucket is later indexed by plate
            // well index, so it must hold one entry per plate well in that order.
            IEnumerable<IGrouping<int, WellData>> ordered_data = activeCalc.WellData.GroupBy(mrate => mrate.MeasurementPeriod).Select(ratebuckets => ratebuckets);

            // For example, 8 rows by 12 columns gives 96 entries, and well (row 2, column 5) maps
            // to index 2*12+5 = 29.
            int numWells = ((XfeAssay)Assay).Plate.RowCount * ((XfeAssay)Assay).Plate.ColumnCount; // Could be 96, 384, or other size

            foreach (WellGroup group in orderedGroups)
            {
                if (group.IsBackground) continue;
                if ((beginAssay && (String.Equals(group.GroupName, "Hypoxia")))) continue;

                List<Well> groupWells = AssayHelper.GetWellsForGroup((XfeAssay) Assay, group.Ordinal);

                // Only wells that are valid for normalization are tested
                List<Well> goodWells = new List<Well>();

                foreach (Well thisWell in groupWells)
                {
                    int thisWellId = thisWell.RowIndex * ((XfeAssay)Assay).Plate.ColumnCount + thisWell.ColumnIndex; // Converts from row/col to well index
                    if (IsWellValidForNormalization(thisWellId))
                        goodWells.Add(thisWell);
                }

                // A group with no well valid for normalization produces no results at all.
                if (goodWells.Count == 0)
                    continue;

                // Outer list is per measurement period, inner list is per plate well; wells
                // outside goodWells stay 0. It supplies the OCR value stored for a flagged well,
                // looked up as groupOCRData[rate], which assumes the buckets come in rate order
                // starting at period 1.
                List<List<double>> groupOCRData = new List<List<double>>();
                foreach (IList<WellData> wellGroupBucket in ordered_data)
                {
                    double[] nextMeasurementCycleArray = new double[numWells]; // One entry per well on the plate
                    foreach (Well goodWell in goodWells)
                    {
                        int thisWellId = goodWell.RowIndex * ((XfeAssay)Assay).Plate.ColumnCount + goodWell.ColumnIndex; // Converts from row/col to well index
                        nextMeasurementCycleArray[thisWellId] = wellGroupBucket[thisWellId].OCR;
                    }
                    groupOCRData.Add(nextMeasurementCycleArray.ToList());
                }

                int numWellsInGroup = goodWells.Count;
                for (var rate = 0; rate < AssayHelper.GetNumValidRate((XfeAssay) Assay); rate++)
                {
                    int beginTick = ((XfeAssay)Assay).AssayDataSet.RateSpans[rate].StartTickIndex;
                    int numTicks = ((XfeAssay)Assay).AssayDataSet.RateSpans[rate].EndTickIndex - beginTick;
                    // Span end indices are inclusive, so ticks 10 to 14 give 5 rows.
                    numTicks = numTicks + 1;

                    // One column per good well, in goodWells order, and one row per tick of this
                    // rate; wellIds keeps the same column order so the results can be mapped back
                    // to plate wells.
                    Matrix<double> idxRate = Matrix<double>.Build.Dense(numTicks, numWellsInGroup);
                    List<int> wellIds = new List<int>();

                    int countWellsInGroup = 0;
                    foreach (Well wellInGroup in goodWells)
                    {
                        int wellId = wellInGroup.RowIndex * ((XfeAssay)Assay).Plate.ColumnCount + wellInGroup.ColumnIndex; // Converts from row/col to well index
                        wellIds.Add(wellId);

                        int ticksPerWell = 0;
                        // Readings are taken in the order Leveldata yields them, and only those
                        // whose tick falls in the current rate are written. If a well has fewer
                        // readings than numTicks, the remaining rows stay 0.
                        foreach (var lvlDat in activeCalc.Leveldata.Where(ld => ld.Well == wellId && ld.Tick >= firstTick && ld.Tick <= lastTick))
                        {
                            if (lvlDat.Well == wellId)
                            {
                                ((XfeAssay) Assay).AssayDataSet.GetRateSpanIndexByTickIndex(lvlDat.Tick, out int tickRate);
                                if (tickRate == rate)
                                {
                                    idxRate[ticksPerWell, countWellsInGroup] = lvlDat.O2;
                                    ticksPerWell++; 
                                }
                                // Stops once the column is full, so extra readings for the rate
                                // are never written past the last row.
                                if (ticksPerWell == numTicks)
                                    break;
                            }
                        }
                            
                        countWellsInGroup++;
                    }

                    List<bool> keeps; 
                    // Example with the default threshold of 9: a group of 4 wells goes through
                    // QCTool, and a group of 12 goes through ScaledComparison and RobustStats.
                    if (numWellsInGroup < _numWellsThreshold)
                    {   
                        keeps = QCTool(idxRate, numWellsInGroup);
                    }
                    else
                    {   
                        var changeWellData = ScaledComparison(idxRate);
                        keeps = RobustStats(changeWellData, _IQRCoeff);
                    }

                    int idxWells = 0;
                    foreach (var wellOfIndex in wellIds)
                    {
                        if (!keeps[idxWells])
                        {
                            // Flags the well at measurement cycle rate+1 (cycles are 1-based) with
                            // its OCR for that rate and a confidence of 0, which the error-detail
                            // and heatmap methods look for. A true return ends the whole test as
                            // Invalid at once.
                            if (SetTestValue(OUTLIER_SUBTEST,
                                    OCRKey,
                                    wellOfIndex,
                                    rate + 1,
                                    groupOCRData[rate][wellOfIndex],
                                    0,
                                    "", false))
                            {
                                CompleteTest(TestResult.Invalid, "");
                                return;
                            }
                        }
                        idxWells++;
                    }
                } // end loop for rates
            } // end loop for groups
            // Passes only when no flagged well remains un-ignored; otherwise the result is
            // Invalid.
            CompleteTest(NumErrorWellsNotIgnored == 0 ? TestResult.Passed : TestResult.Invalid, "OCR QC");
        } // end DoTest


        /// <summary>
        /// Returns one keep flag per column; when GroupCompare returns an empty list (fewer than 3
        /// wells), every well is kept.
        /// </summary>
        private List<bool> QCTool(Matrix<double> wellData, int numWells)
        {
            List<bool> allGood = Enumerable.Repeat(true, numWells).ToList();
            // Uses a floor of 0.1 on the reference error and a tolerance ratio of 1.25.
            List<bool> goodGroup = GroupCompare(wellData, numWells, 0.1, 1.25);
            if (goodGroup.Count != 0)
                allGood = goodGroup;
                    
            return allGood;
        }

        
        /// <summary>
        /// Scores each well by the best shape match it has with any other well in the group and
        /// flags wells whose best match is much worse than the group's typical best match. It
        /// returns an empty list when there are fewer than 3 wells, because then the median of best
        /// matches says nothing.
        /// </summary>
        private List<bool> GroupCompare(Matrix<double> thisDat, int numWells, double goodEnough, double allowedRatio)
        {
            List<bool> keep = new List<bool>(numWells);
            if (numWells < 3)
                return keep;

            int[] perm = new int[numWells];
            for (int n = 0; n < numWells; n++)
            {
                perm[n] = n;
            }
            // Symmetric matrix of pairwise curve-shape errors; the diagonal starts at 0 and is
            // overwritten below.
            var mse = Matrix<double>.Build.Dense(numWells, numWells);

            for (int i = 0; i < numWells - 1; i++)
            {
                for (int j = 1; j < numWells; j++)
                {
                    var yVarX = PairWiseVectorCompare(thisDat.Column(perm[i]), thisDat.Column(perm[j]));
                    mse[i, j] = yVarX;
                    mse[j, i] = yVarX;
                }
            }

            // The maximum of each column is placed on the diagonal
            double[] maxOfColumn = new double[mse.ColumnCount];
            for (int i = 0; i < mse.ColumnCount; i++)
            {
                maxOfColumn[i] = mse.Column(i).Maximum();
            }
            // Putting each column's maximum on the diagonal keeps a well's zero self-comparison
            // from becoming its minimum, so the minimum below is the error against its closest
            // other well.
            mse.SetDiagonal(maxOfColumn);
                
            double[] minOfColumn = new double[mse.ColumnCount];
            for (int i = 0; i < mse.ColumnCount; i++)
            {
                minOfColumn[i] = mse.Column(i).Minimum();
            }
            // The median of all best-match errors serves as the group's typical level.
            var medianBestError = minOfColumn.Median();

            // A well is kept when its best-match error is at most allowedRatio times the larger of
            // goodEnough and that median. Example: median 0.2 gives a limit of 1.25*0.2 = 0.25, so
            // a well at 0.3 is flagged; with median 0.05 the 0.1 floor gives a limit of 0.125.
            keep = minOfColumn.Select(x => x > allowedRatio * Math.Max(goodEnough, medianBestError)).ToList().Select(x => !x).ToList();

            return keep;
        }

        /// <summary>
        /// Measures how far two curves differ in shape, ignoring offset and scale: both are
        /// mean-centered and scaled to unit length, then vec1 is compared with its projection onto
        /// vec2.
        /// </summary>
        private double PairWiseVectorCompare(Vector<double> vec1, Vector<double> vec2)
        {
            vec1 = Vector<double>.Build.DenseOfArray(vec1.Select(x => x - vec1.Mean()).ToArray());
            vec2 = Vector<double>.Build.DenseOfArray(vec2.Select(x => x - vec2.Mean()).ToArray());
            vec1 = vec1.Normalize(2);
            vec2 = vec2.Normalize(2);

            // Returns the root mean square of the residual from projecting vec1 onto vec2. For
            // unit vectors with cosine c over n points this is sqrt((1-c^2)/n), which is 0 when
            // the curves are proportional, whatever the sign.
            return Math.Sqrt((vec2.Multiply(vec1.DotProduct(vec2)) - vec1).PointwisePower(2).Mean());
        }

        /// <summary>
        /// Gives each well a percentage score for how much of its centered O2 curve is not
        /// explained by the group's average curve shape: 0 for a well shaped exactly like the group
        /// mean, and larger as the well departs from it.
        /// </summary>
        private double[] ScaledComparison(Matrix<double> rawWellData)
        {
            var dataMatrix = rawWellData;
            // the first ticks of the measurement are skipped
            int ticksToRemove = 2;
            // Drops the first two tick rows of the rate, so each rate must have more than two
            // ticks.
            for (var i = 0; i < ticksToRemove; i++)
            {
                dataMatrix = dataMatrix.RemoveRow(0);
            }

            // Centering each column removes each well's O2 offset, so only the shape over time is
            // compared.
            for (var column = 0; column < dataMatrix.ColumnCount; column++)
            {
                var thisColumn = dataMatrix.Column(column);
                // For the vector thisColumn, subtract the mean of the vector array thisColumn from this element
                thisColumn = Vector<double>.Build.DenseOfArray(thisColumn.Select(x => x - thisColumn.Mean()).ToArray());
                dataMatrix.SetColumn(column, thisColumn);
            }
            
            // The reciprocal of each column's RMS; for example, a centered column with RMS 2 gets
            // 0.5.
            var normalizer = new double[dataMatrix.ColumnCount];
            for (var column = 0; column < dataMatrix.ColumnCount; column++)
            {
                var thisColumnValues = dataMatrix.Column(column);
                var thisMag = Math.Pow(thisColumnValues.ToArray().Select(x => Math.Pow(x, 2.0)).ToArray().Mean(), .5);
                var thisNormalize = Math.Pow(thisMag, -1.0);
                normalizer[column] = thisNormalize;
            }

            
            // A holds every well scaled to unit RMS, so each well weighs the same in the mean
            // curve.
            var A = dataMatrix.Clone(); // making a copy of our input data before we change it
            for (var row = 0; row < A.RowCount; row++)
            {
                var thisRow = A.Row(row);
                thisRow = thisRow.PointwiseMultiply(Vector<double>.Build.DenseOfArray(normalizer));
                A.SetRow(row, thisRow);
            }
            var len = A.ColumnCount;
            var sum = A.RowSums();
            // v is the row-wise mean of the scaled wells, the group's average curve.
            var v = sum.Divide(len);
            var normFix = Math.Pow(v.Clone().PointwisePower(2).Mean(), .5);
            // After rescaling, v has a mean square of 1, so mean(col·v) below is the least-squares
            // coefficient of col on v.
            v = v / normFix;
           
            
            var column_normed = dataMatrix.ColumnCount;
            var centeredY = Matrix<double>.Build.Dense(dataMatrix.RowCount, column_normed);
            var devs = new double[column_normed];
            var wells_precision = new double[column_normed];

            for (var column = 0; column < column_normed; column++)
            {
                var thisCol = dataMatrix.Column(column);
                // Projection of the well's centered curve onto the average shape; what is left
                // over goes into centeredY.
                var thisScore = v * thisCol.PointwiseMultiply(v).Mean();
                centeredY.SetColumn(column, thisCol - thisScore);
                devs[column] = Math.Pow(thisCol.PointwisePower(2).Mean(), .5);
                // The score is 100 times the RMS of the residual divided by the RMS of the
                // centered curve. Example: a residual RMS of 0.3 against a curve RMS of 3 gives
                // 10.
                wells_precision[column] = 100.0 * 
                                          Math.Pow(centeredY.Column(column).Divide(devs[column]).PointwisePower(2).Mean(), .5);
            }
            
            return wells_precision;
        }
        

        /// <summary>
        /// Keeps a score only when it lies strictly between Q1 - dev*IQR and Q3 + dev*IQR. Example:
        /// Q1 2, Q3 4 and dev 5.5 give fences of -9 and 15, so a score of 16 is flagged.
        /// </summary>
        private List<bool> RobustStats(double[] dats, double dev)
        {
            var std = dats.StandardDeviation();
            var quants = SimpleQuantile(dats);
            var percentDiff = quants.Item2; // median, not used
            var IQR = quants.Item3 - quants.Item1;

            return dats.Select(x => (x - (quants.Item3 + (IQR * dev))) < 0 && (x - (quants.Item1 - (IQR * dev))) > 0).ToList();
        }

        
        /// <summary>
        /// Returns (lower quartile, median, upper quartile) of the scores in that order, which is
        /// how RobustStats reads Item1 and Item3.
        /// </summary>
        private Tuple<double, double, double> SimpleQuantile(double[] dats)
        {
            List<double> sortedResult = dats.ToList().OrderBy(d => d).ToList();
            double quantileTwo25 = sortedResult.Median();
            double quantileTwo50 = sortedResult.LowerQuartile();
            double quantileTwo75 = quantileTwo25;
            double quantileTwo100 = sortedResult.UpperQuartile();
            return new Tuple<double,double,double>(quantileTwo50,quantileTwo75, quantileTwo100);
        }


        // This function populates the Test Error Message. testResults object used for display of "Recalculate QC" (which should NOT re-initialize the violation lists).
        public override List<string> GetWellSubTestErrorDetails(String SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            // One message per result of this well whose confidence is 0, which is how DoTest marks
            // a flagged cycle. The text is built only for the full name "OCR:Outlier"; for any
            // other name the list entries carry the last value of error. A caller-supplied result
            // set is read instead of the test's own, so the stored results are left as they are.
            List<string> violations = new List<string>();
            String error = "";

            List<IQCWellResult> wellResults;
            if (testResults == null)
            {
                wellResults = Results.GetWellsResults(SubTestName);
            }
            else
            {
                wellResults = testResults.GetWellsResults(SubTestName);
            }

            DataQCCalculator activeCalc = TestCalculator;
            if (UseNormalization)
                activeCalc = NormalizedTestCalculator;
            
            // RateOrTick holds the 1-based measurement cycle that DoTest stored as rate+1.
            foreach(var value in wellResults[WellIndex].QCResults)
            {
                double OCR = value.Value.TestValue; // just for readability
                int meas_cycle = value.Value.RateOrTick;       

                if (value.Value.Confidence == 0.0)
                {
                    switch(SubTestName)
                    {
                        case "OCR:Outlier":
                            error = "Based on the oxygen level curves, the OCR of " + OCR.ToString("0.##") + 
                                    " pmol/min at measurement cycle " + meas_cycle.ToString() + 
                                    " is considered an outlier and should be unassigned.";
                            break;
                    }  
                    violations.Add(error);
                }

            } // end for 
            return violations;
        }

        // Returns the list of rates for the well with this TestResult, used for Heatmapping in QC Result Details window
        public override List<int> GetWellSubTestMeasErrorList(String SubTestName, int WellIndex, IDataQCTestResult testResults = null)
        {
            // Lists the stored 1-based measurement cycles of every zero-confidence result for the
            // well; the values are cycles, not tick indices, despite the variable name.
            List<int> qcErrorMeasCycleList = new List<int>();

            List<IQCWellResult> wellResults;
            if (testResults == null)
            {
                wellResults = Results.GetWellsResults(SubTestName);
            }
            else
            {
                wellResults = testResults.GetWellsResults(SubTestName);
            }

            DataQCCalculator activeCalc = TestCalculator;
            if (UseNormalization)
                activeCalc = NormalizedTestCalculator;

            var tickStart = activeCalc.Assay.AssayDataSet.RateSpans[0].StartTickIndex;
            foreach (var value in wellResults[WellIndex].QCResults)
            {
                var tick = value.Value.RateOrTick;
                
                if (value.Value.Confidence == 0.0)
                {
                    qcErrorMeasCycleList.Add(tick);
                }

            } // end for 
            return qcErrorMeasCycleList;
        }
        
        /// <summary>
        /// Builds the graph series for one group: one list per plate well keyed by plate well
        /// index, plus a pooled average of the other wells under key -1. Rate data (OCR, ECAR, PER)
        /// gives one point per measurement period, and O2 and pH give one point per level reading
        /// inside the valid tick range.
        /// </summary>
        public override Dictionary<int, List<DataPoint>> GetDataFromTest(int GroupID, int SelectedWellIndex, string dataType, string subTestName, IDataQCTestResult results = null)
        {
            // This produces the data for the graph.

            // dataType is [O2, pH, OCR, ECAR, PER].
            // subTestName references specific parameter list, such as OCR outlier. 
            // results might be a TestResult object. It then has several subtests. It has a OCR subtest which contains list of wells. etc. 
            // For some of these we need a rate bucket. For OCR, PER, ECAR we go by rates. For O2 and pH we use ticks.
            
            DataQCCalculator activeCalc = TestCalculator;
            if (UseNormalization)
                activeCalc = NormalizedTestCalculator;
            
            Dictionary<int, List<DataPoint>> lds = new Dictionary<int, List<DataPoint>>();
            IEnumerable<IGrouping<int, WellData>> ordered_data = activeCalc.WellData.GroupBy(mrate => mrate.MeasurementPeriod).Select(ratebuckets => ratebuckets);
            List<Well> wells = AssayHelper.GetWellsForGroup((XfeAssay)Assay, GroupID);
            int rangeStart = 0; 
            int maxRange = AssayHelper.GetNumValidRate((XfeAssay) Assay) - 1;
            int firstTick = (activeCalc.Assay).AssayDataSet.RateSpans[rangeStart].StartTickIndex;
            int lastTick = (activeCalc.Assay).AssayDataSet.RateSpans[maxRange].EndTickIndex;
            TimeSpan t0 = AssayHelper.GetT0((XfeAssay)Assay); 
            int maxNumPoints = 0;

            // (1) OCR data
            if (dataType == OCRKey || dataType == ECARKey || dataType == PERKey)
            {
                foreach (Well well in wells)
                {
                    List<DataPoint> ld = new List<DataPoint>();
                    int wellIndex = well.RowIndex * (activeCalc.Assay).Plate.ColumnCount + well.ColumnIndex;
                    foreach (IList<WellData> wellGroupBucket in ordered_data)
                    {
                        double data1 = 0.0;

                        // Measurement periods are 1-based, so period 3 reads RateSpans[2]; with
                        // rangeStart 0 the offset has no effect.
                        int theRate = wellGroupBucket[wellIndex].MeasurementPeriod - 1 + rangeStart;
                        var groupTickStart = ((XfeAssay)Assay).AssayDataSet.RateSpans[theRate].StartTickIndex;
                        var groupTickEnd = ((XfeAssay)Assay).AssayDataSet.RateSpans[theRate].EndTickIndex;
                        
                        // The x position of a rate point is the time of the span's middle tick, in
                        // minutes after T0; ticks 10 to 14 use tick 12.
                        TimeSpan fstamp_mid = ((XfeAssay) Assay).AssayDataSet.PlateTickDataSets[(groupTickStart + groupTickEnd)/2].TimeStamp - t0;
                        double confidence = 1.0;
                        string subTestNameFull = dataType + ":" + subTestName;
                        switch(dataType)
                        {
                            case "OCR":
                                data1 = wellGroupBucket[wellIndex].OCR;
                                // Only OCR looks up a stored confidence, from the caller's results
                                // when given; ECAR and PER keep 1.0.
                                if (results == null)
                                    confidence = Results.GetWellConfidence(subTestNameFull, wellIndex, wellGroupBucket[wellIndex].MeasurementPeriod);
                                else
                                    confidence = results.GetWellConfidence(subTestNameFull, wellIndex, wellGroupBucket[wellIndex].MeasurementPeriod);
                                break;
                            case "ECAR":
                                data1 = wellGroupBucket[wellIndex].ECAR;
                                break;
                            case "PER":
                                data1 = wellGroupBucket[wellIndex].Per;
                                break;
                        }

                        // Every well other than the selected one gets confidence 20 here, whatever
                        // its stored result is.
                        if (SelectedWellIndex != wellIndex)
                            confidence = 20;
                        
                        var dataPoint =  new DataPoint(wellIndex, wellGroupBucket[wellIndex].MeasurementPeriod, fstamp_mid.TotalMinutes, 
                            data1, 0, 0, confidence, "", true, false);
                        ld.Add(dataPoint);
                    }

                    if ( wellIndex == SelectedWellIndex)
                    {
                        // The pooled series below has the same length as the selected well's
                        // series.
                        maxNumPoints = ld.Count; 
                    }
                    lds.Add(wellIndex, ld);
                }
            } // end OCRKey, ECARKey, PERKey

            // (2) O2 and pH data
            if (dataType == "O2" || dataType == "pH")
            {
                foreach (Well well in wells)
                {
                    List<DataPoint> lds0 = new List<DataPoint>();
                    int rateIndex = -1; 
                    int wellIndex = well.ColumnIndex + well.RowIndex * ((XfeAssay)Assay).Plate.ColumnCount;
                    // Each reading records its rate span index, and for O2 the confidence comes
                    // from the OCR subtest at cycle tickRate+1, which matches what DoTest stored.
                    foreach (var lvlDat in activeCalc.Leveldata.Where(ld => ld.Well == wellIndex && ld.Tick >= firstTick && ld.Tick <= lastTick))
                    {
                        ((XfeAssay) Assay).AssayDataSet.GetRateSpanIndexByTickIndex(lvlDat.Tick, out int tickRate);
                        rateIndex = tickRate;
                        double data1 = 0;
                        string subTestForConfidence = "";
                        double confidence = 1.0;
                        switch (dataType)
                        {
                            case "O2":
                                data1 = lvlDat.O2;
                                subTestForConfidence = "OCR:" + subTestName;
                                if (results == null)
                                    confidence = Results.GetWellConfidence(subTestForConfidence, lvlDat.Well, tickRate + 1);
                                else
                                    confidence = results.GetWellConfidence(subTestForConfidence, lvlDat.Well, tickRate + 1);
                                break;
                            case "pH":
                                data1 = lvlDat.Ph;
                                break;
                        }

                        TimeSpan fstamp_mid = lvlDat.TimeStamp - t0;
                        if (SelectedWellIndex != wellIndex)
                            confidence = 20;
                            
                        var lp1 = new DataPoint(lvlDat.Well, rateIndex, fstamp_mid.TotalMinutes, 
                            data1, 0, 0, confidence, "", true, false);
                        lds0.Add(lp1);
                    }
                    
                    if (wellIndex == SelectedWellIndex)
                        maxNumPoints = lds0.Count;
                    
                    lds.Add(wellIndex, lds0);
                }
            } // end O2, pH

            // (3) Average of the pooled data which are in the same group. 
            // This makes the subtest for "other wells" for a particular group. 
            List<DataPoint> lds1 = new List<DataPoint>();
            // The pooled series is built only when the selected well is in the group and the data
            // type is handled; otherwise maxNumPoints stays 0 and key -1 gets an empty list. Every
            // other well must have at least maxNumPoints points.
            for (int ind = 0; ind < maxNumPoints; ind++)
            {
                double averageO2 = 0.0;
                double averageSD1 = 0.0;
                double tester5 = lds[SelectedWellIndex][ind].Data2;
                double tester1 = lds[SelectedWellIndex][ind].Data1;
                double tester7 = 10.0;
                int measurement_cycle = lds[SelectedWellIndex][ind].MeasurementPeriod;
                
                List<double> filteredResults = new List<double>();
                foreach (var kvp in lds.Where(kvp => kvp.Key != SelectedWellIndex))
                {
                    // Other wells always carry confidence 20 from above, so in practice this
                    // filter includes every one of them.
                    if (kvp.Value[ind].DataConfidence != 0.0)
                    {
                        filteredResults.Add(kvp.Value[ind].Data2);
                        averageO2 += kvp.Value[ind].Data2;
                    }
                }

                // With no other wells, the pooled point repeats the selected well's Data2 with no
                // spread, and 0.5 is passed instead of 10.0.
                if (filteredResults.Count == 0)
                {
                    averageO2 = tester5;
                    tester7 = 0.5;
                }
                else
                {
                    averageO2 = filteredResults.Average();
                    averageSD1 = filteredResults.StandardDeviation();
                }

                // Takes the selected point's Data1 as the third argument, the pooled mean and its
                // standard deviation, tagged with the selected point's measurement period.
                var temp1 = new DataPoint(-1, measurement_cycle, tester1, averageO2, 0, averageSD1, tester7, "", true, false);
               
                lds1.Add(temp1);
            }
            lds.Add(-1, lds1); // Add the pooled data at index -1

           return lds;
        }
        
    }
}
