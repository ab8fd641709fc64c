/*
 * Static extension methods over List<double>, double, int, double arrays and WPF Point that
 * compute descriptive statistics, leave-one-out variants of them, chart axis bounds, baseline
 * percentages and polynomial values. The leave-one-out methods rebuild a list without the current
 * element for each index and feed it to the basic statistics, so their cost grows with the square
 * of the count. The Best* methods also drop the element with the largest absolute z-score, found
 * through AbsoluteZScores and MaxIndex, once more than five values remain. Median sorts the list
 * it is given in place, which TopAverage relies on to order its copy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MIRONO.Infrastructure.Helpers
{
    public static class MathExtensions
    {
        #region Statistics

        /// <summary>
        /// Sample standard deviation, dividing the summed squared deviations by count minus one;
        /// null or fewer than two values give 0. Example {2,4,6}: mean 4, squares 4+0+4 = 8, 8/2 =
        /// 4, result 2.
        /// </summary>
        public static double StandardDeviation(this List<double> sourceNumbers)
        {
            if (sourceNumbers == null || sourceNumbers.Count < 2) return 0.0;

            //Compute the Average      
            double mean = sourceNumbers.Average();
            double v = sourceNumbers.Aggregate(0.0, (current, d) => current + Math.Pow((d - mean), 2));
            return Math.Sqrt(v / (sourceNumbers.Count - 1));
        }

        /// <summary>
        /// Sorts the caller's list in place before picking the middle, so the list's order changes
        /// after the call. An odd count takes the middle element and an even count averages the two
        /// middle ones, e.g. {5,1,3,2} sorts to {1,2,3,5}, mid 2, result (3+2)/2 = 2.5.
        /// </summary>
        public static double Median(this List<double> sourceNumbers)
        {
            if (sourceNumbers == null || sourceNumbers.Count == 0) return 0.0;
            sourceNumbers.Sort();

            int size = sourceNumbers.Count;
            int mid = size / 2;
            return (size % 2 != 0) ? sourceNumbers[mid] : ((sourceNumbers[mid] + sourceNumbers[mid - 1]) / 2);
        }

        /// <summary>
        /// Population variance, dividing by the count rather than count minus one, so it is not the
        /// square of StandardDeviation: {2,4,6} gives 8/3 ≈ 2.667 here but a standard deviation of
        /// 2.
        /// </summary>
        public static double Variance(this List<double> sourceNumbers)
        {
            //Compute the Average
            if (sourceNumbers == null || sourceNumbers.Count == 0) return 0.0;
            double mean = sourceNumbers.Average();
            // Perform the Sum of (value-avg)_2_2      
            return sourceNumbers.Select(item => Math.Pow(item - mean, 2)).ToList().Average();
        }

        /// <summary>
        /// Sample standard deviation as an absolute percentage of the mean, e.g. {2,4,6} gives
        /// 2/4*100 = 50. A mean within double.Epsilon of zero returns 0 instead of dividing.
        /// </summary>
        public static double CoefficientOfVariation(this List<double> sourceNumbers)
        {
            if (sourceNumbers == null || sourceNumbers.Count == 0) return 0.0;
            //Compute the Average
            double avg = sourceNumbers.Average();
            //Perform the Standard Deviation (sd).
            double sd = sourceNumbers.StandardDeviation();
            //Compute the CoefficientOfVariation
            if (Math.Abs(avg - 0.0) < double.Epsilon) return 0.0;
            return Math.Abs(sd / avg * 100.0);
        }

        /// <summary>
        /// Sample standard deviation over the square root of the count, e.g. {2,4,6} gives 2/√3 ≈
        /// 1.155. A zero deviation, which includes every list of fewer than two values, returns 0.
        /// </summary>
        public static double StandardErrorOfMean(this List<double> sourceNumbers)
        {
            //Perform the Standard Deviation (sd).
            double sd = sourceNumbers.StandardDeviation();
            int size = sourceNumbers.Count;

            //Compute the StandardError
            if (Math.Abs(sd - 0.0) < double.Epsilon) return 0.0;
            return sd / Math.Sqrt(size);
        }

        /// <summary>
        /// Returns 0 for null or empty input where Enumerable.Average would throw. Because this
        /// namespace is searched before System.Linq, sourceNumbers.Average() calls on a
        /// List&lt;double&gt; in this class bind here, so the body names Enumerable.Average
        /// directly to avoid calling itself.
        /// </summary>
        public static double Average(this List<double> sourceNumbers)
        {
            if (sourceNumbers == null || sourceNumbers.Count == 0) return 0.0;
            //Compute the Average
            return Enumerable.Average(sourceNumbers);
        }
        #endregion

        #region Extension methods for BaselineCorrect
        /// <summary>
        /// Expresses sourceValue as a percentage where the baseline maps to 100, dividing by the
        /// baseline's magnitude so a negative baseline keeps the direction of change: 120 on 100
        /// gives 120, and -25 on -50 gives 25/50*100+100 = 150. A zero baseline returns 100.
        /// </summary>
        public static double BaselineCorrection(this double sourceValue, double baselineValue)
        {
            if (Math.Abs(baselineValue - 0.0) < double.Epsilon) return 100;
            return (sourceValue - baselineValue) / Math.Abs(baselineValue) * 100 + 100;
        }
        #endregion
        
        #region Extension methods for Get a Round Bottom
        /// <summary>
        /// Picks a lower axis bound below min on a step grid sized from the max-min span by
        /// RountToStep, after shifting min down by 2.5% of the span. Example min 12, max 87: span
        /// 75, step 10, shift 1.875, round(10.125/10) = 1, bound 10.
        /// </summary>
        public static double RoundFloor(this double min, double max)
        {
            // A zero min, or a max strictly between -1 and 1, returns min unchanged.
            if (Math.Abs(min - 0.0) < double.Epsilon || (max < 1 && max > -1)) return min;
            var diff = Math.Abs(max - min);
            var step = RountToStep(diff);
            var hb = 0.025 * diff;           //Half bar
            double? rounded = (max < 1 && max > -1) ? (max - hb) : Math.Round((min - hb) / step, MidpointRounding.AwayFromZero);
            // A grid index of zero becomes one step below zero; otherwise the index is scaled back
            // by step. Example min 3, max 87: round(1.125/10) = 0 gives -10.
            rounded = (Math.Abs((double)rounded - 0.0) < double.Epsilon) ? -step : step * (double)rounded;
            // Keeps the bound strictly below min: min 10, max 87 rounds to 10, which equals min,
            // so the result drops one step to 0.
            rounded = (min <= rounded) ? rounded - step : rounded;
            return (double)rounded;
        }
        #endregion

        #region Extension methods for Get a Round Top
        /// <summary>
        /// Picks an upper axis bound above max on the same step grid, after raising max by 2.5% of
        /// the span. Example max 87, min 12: step 10, round(88.875/10) = 9, bound 90.
        /// </summary>
        public static double RoundCeiling(this double max, double min)
        {
            if (Math.Abs(max - 0.0) < double.Epsilon) return max;
            var diff = Math.Abs(max - min);
            var step = RountToStep(diff);
            var hb = 0.025 * diff;           //Half bar
            // For max between -1 and 1 the raised value is used without dividing by step, e.g. max
            // 0.5, min 0 gives 0.5125, which the clamp below turns into 1.
            double? rounded = (max < 1 && max > -1) ? (max + hb) : Math.Round((max + hb) / step, MidpointRounding.AwayFromZero);
            rounded = (Math.Abs((double)rounded - 0.0) < double.Epsilon) ? step : step * (double)rounded;
            // Adds one step when rounding landed on or below max, keeping the bound strictly above
            // it.
            rounded = (max >= rounded) ? rounded + step : rounded;
            // Bounds strictly between 0 and 1 become 1 and those strictly between -1 and 0 become
            // 0, so small spans get whole-number limits.
            if (rounded > 0 && rounded < 1) rounded = 1;
            if (rounded < 0 && rounded > -1) rounded = 0;
            return (double)rounded;
        }
        #endregion

        #region Extension methods for Get a convenient step
        /// <summary>
        /// Maps a span to an axis step by thresholds: under 10 gives 1, under 50 gives 5, under 100
        /// gives 10, under 250 gives 25, under 500 gives 50, under 1000 gives 100, under 10000
        /// gives 500, else 1000; e.g. 75 gives 10.
        /// </summary>
        public static double RountToStep(this double size)
        {
            return (size < 10) ? 1 : (size < 50) ? 5 : (size < 100) ? 10 : (size < 250) ? 25 : (size < 500) ? 50 : (size < 1000) ? 100 : (size < 10000) ? 500 : 1000;
        }
        #endregion

        #region Extension methods for Get Distance Between two points
        /// <summary>
        /// Euclidean distance, e.g. (0,0) to (3,4) is 5.
        /// </summary>
        public static double DistanceBetweenPoints(this Point primary, Point p2)
        {
            var x = primary.X - p2.X;
            var y = primary.Y - p2.Y;
            return Math.Sqrt(Math.Pow(x, 2) + Math.Pow(y, 2));
        }
        #endregion


        #region Extension methods for Factorial and Polynomials
        /// <summary>
        /// Recursive n!; negatives return -1 and both 0! and 1! are 1. Anything above 12! no longer
        /// fits in an int.
        /// </summary>
        public static int Factorial(this int n)
        {
            //If n less than 0, return -1
            if (n < 0) return -1;
            //If n equals 1 or 0, n is already factored, so return 1 as result
            if (n == 1 || n == 0)
                return 1;
            //Recursion: return result of n * (n - 1)!
            return n * Factorial(n - 1);
        }
        /// <summary>
        /// Evaluates a polynomial whose coefficients run from the highest power down to the
        /// constant: {2,3,1} at x=2 gives 2·4 + 3·2 + 1 = 15. An empty array gives 0.
        /// </summary>
        public static double Polyval(this double[] p, int x)
        {
            //Determine size of 'p'
            int size = p.Length - 1;
            double sum = 0;//To store the sum of polynomial

            //Loop 'p' number of times
            for (var i = 0; i < p.Length; i++)
            {

                //Solve the polynomial mathematically
                sum = sum + (p[i] * Math.Pow(x, size));

                //Decrement size by 1
                size -= 1;

            }

            //Return sum from polynomial
            return sum;

        }
        /// <summary>
        /// Evaluates the same highest-power-first polynomial at every x by Horner's rule,
        /// multiplying each running value by its x and adding the next coefficient: {2,3,1} at x=2
        /// goes 0 → 2 → 7 → 15, matching the scalar overload. An empty coefficient array leaves
        /// every entry 0.
        /// </summary>
        public static double[] Polyval(this double[] p, int[] xVals)
        {

            //Set array 'y' to length of 'xVals'
            double[] y = new double[xVals.Length];
            int i = 0;
            //Loop number of times to do calculations
            while (i < p.Length)
            {

                //Solve polynomial mathematically
                y = y.Zip(xVals, (x, xVal) => x * xVal).ToArray().Select(x => x + p[i]).ToArray();
                i += 1;

            }

            //Return array 'y'

            return y;

        }
        #endregion

        #region List sorting extensions
        /// <summary>
        /// Signed z-score of each value in original order, against the mean and sample standard
        /// deviation of the whole list. A zero deviation, as with one value, gives NaN or an
        /// infinity rather than an exception.
        /// </summary>
        public static List<double> ZScores(this List<double> sourceNumbers) //List, no sort
        {
            var zs = new List<double>();
            if (sourceNumbers == null || sourceNumbers.Count == 0) return zs;
            //Compute the mean and SD of the array
            double mean = sourceNumbers.Average();
            double sd = sourceNumbers.StandardDeviation();

            //Run a forrach to get the z score for each value
            foreach (double value in sourceNumbers)
            {
                double z = ((value - mean) / sd);
                zs.Add(z);
            }
            return zs;
        }
        /// <summary>
        /// Absolute z-scores; BestAverages, BestMedians and BestStdDevs pass these to MaxIndex to
        /// locate the most extreme value.
        /// </summary>
        public static List<double> AbsoluteZScores(this List<double> sourceNumbers) //List, no sort
        {
            var zs = new List<double>();
            if (sourceNumbers == null || sourceNumbers.Count == 0) return zs;
            //Compute the mean and SD of the array
            double mean = sourceNumbers.Average();
            double sd = sourceNumbers.StandardDeviation();

            //Run a forrach to get the z score for each value
            foreach (double value in sourceNumbers)
            {
                double z = Math.Abs((value - mean) / sd);
                zs.Add(z);
            }
            return zs;
        }
        /// <summary>
        /// Absolute z-score of each value against the mean and sample standard deviation of the
        /// other values only, so an outlier does not inflate its own reference: in {1,2,3,10}, the
        /// others of 10 have mean 2 and deviation 1, giving 8.
        /// </summary>
        public static List<double> AbsoluteZScores2(this List<double> sourceNumbers) //List, no sort
        {
            var zs = new List<double>();
            if (sourceNumbers == null || sourceNumbers.Count == 0) return zs;
            var means = new List<double>();
            var stddevs = new List<double>();
            for (var ind = 0; ind < sourceNumbers.Count; ind++)
            {
                var lst = new List<double>();
                for (int i = 0; i < sourceNumbers.Count; i++)
                    if (ind != i) lst.Add(sourceNumbers[i]);
                means.Add(lst.Average());
                stddevs.Add(lst.StandardDeviation());
            }

            //Run a forrach to get the z score for each value
            int j = 0;
            foreach (double value in sourceNumbers)
            {
                double z = Math.Abs((value - means[j]) / stddevs[j]);
                j++;
                zs.Add(z);
            }
            return zs;
        }
        /// <summary>
        /// Leave-one-out means in original order: entry i averages all values except index i, e.g.
        /// {1,2,3,10} gives {5, 4.67, 4.33, 2}. A single value yields 0 through the empty-list
        /// Average.
        /// </summary>
        public static List<double> Averages(this List<double> sourceNumbers) //List, no sort
        {
            var avgs = new List<double>();
            if (sourceNumbers == null || sourceNumbers.Count == 0) return avgs;
            for (var ind = 0; ind < sourceNumbers.Count; ind++)
            {
                var lst = new List<double>();
                for (int i = 0; i < sourceNumbers.Count; i++)
                    if (ind != i) lst.Add(sourceNumbers[i]);
                avgs.Add(lst.Average());
            }

            return avgs;
        }
        public static List<double> BestAverages(this List<double> sourceNumbers) //List, sort
        {
            var avgs = new List<double>();
            if (sourceNumbers == null || sourceNumbers.Count == 0) return avgs;
            for (var ind = 0; ind < sourceNumbers.Count; ind++)
            {
                var lst = new List<double>();
                for (int i = 0; i < sourceNumbers.Count; i++)
                    if (ind != i) lst.Add(sourceNumbers[i]);
                // Only when more than five values remain after leaving one out, that is with seven
                // or more inputs, is the value with the largest absolute z-score also removed;
                // MaxIndex takes the first one on ties.
                if (lst.Count > 5)
                {
                    int index = MaxIndex(lst.AbsoluteZScores());
                    lst.RemoveAt(index);
                }
                avgs.Add(lst.Average());
            }
            return avgs;
        }
        /// <summary>
        /// Same as BestAverages but takes the median of each reduced list; Median sorts only that
        /// temporary list.
        /// </summary>
        public static List<double> BestMedians(this List<double> sourceNumbers) //List, sort
        {
            var meds = new List<double>();
            if (sourceNumbers == null || sourceNumbers.Count == 0) return meds;
            for (var ind = 0; ind < sourceNumbers.Count; ind++)
            {
                var lst = new List<double>();
                for (int i = 0; i < sourceNumbers.Count; i++)
                    if (ind != i) lst.Add(sourceNumbers[i]);
                if (lst.Count > 5)
                {
                    int index = MaxIndex(lst.AbsoluteZScores());
                    lst.RemoveAt(index);
                }
                meds.Add(lst.Median());
            }
            return meds;
        }
        /// <summary>
        /// Same as BestAverages but takes the sample standard deviation of each reduced list.
        /// </summary>
        public static List<double> BestStdDevs(this List<double> sourceNumbers) //List, sort
        {
            var stddevs = new List<double>();
            if (sourceNumbers == null || sourceNumbers.Count == 0) return stddevs;
            for (var ind = 0; ind < sourceNumbers.Count; ind++)
            {
                var lst = new List<double>();
                for (int i = 0; i < sourceNumbers.Count; i++)
                    if (ind != i) lst.Add(sourceNumbers[i]);
                if (lst.Count > 5)
                {
                    int index = MaxIndex(lst.AbsoluteZScores());
                    lst.RemoveAt(index);
                }
                stddevs.Add(lst.StandardDeviation());
            }
            return stddevs;
        }
        /// <summary>
        /// Mean of the numFromTop largest values, e.g. {4,1,9,7} with 2 sorts to {1,4,7,9} and
        /// averages 9 and 7 to 8. Null, empty or a request above the count gives 0, and numFromTop
        /// of 0 or less leaves nothing to average, which also gives 0.
        /// </summary>
        public static double TopAverage(this List<double> sourceNumbers, int numFromTop)
        {
            if (sourceNumbers == null || sourceNumbers.Count == 0) return 0.0;
            if (numFromTop > sourceNumbers.Count) return 0.0;
            var copySrc = new List<double>(sourceNumbers);
            // Called only to sort the copy ascending in place; its result is ignored and the
            // caller's list keeps its order.
            copySrc.Median();
            var lst = new List<double>();
            int size = copySrc.Count;
            for (int ind = size - 1; ind >= size - numFromTop; ind--)
                    lst.Add(copySrc[ind]);
            return lst.Average();
        }
        /// <summary>
        /// For each value, its difference from the median of the other values; the out Median is
        /// the mean of those leave-one-out medians. {1,2,3,10} gives {-2,-1,1,8} and Median 2.5.
        /// </summary>
        public static List<double> DifferencesFromMedian(this List<double> sourceNumbers, out double Median) //List, no sort
        {
            var diffs = new List<double>();
            Median = 0.0;
            if (sourceNumbers == null || sourceNumbers.Count == 0) return diffs;
            var lst = new List<double>();
            for (var ind = 0; ind < sourceNumbers.Count; ind++)
            {
                // The one buffer is reused, so it is cleared before refilling; Median sorting it
                // does no harm since it is rebuilt each pass.
                lst.Clear();
                for (int i = 0; i < sourceNumbers.Count; i++)
                    if (ind != i) lst.Add(sourceNumbers[i]);
                double med = MathExtensions.Median(lst);
                diffs.Add(sourceNumbers[ind] - med);
                Median += med;
            }
            Median /= sourceNumbers.Count;
            return diffs;
        }
        /// <summary>
        /// Leave-one-out sample standard deviations; with two or fewer inputs each reduced list has
        /// under two values, so every entry is 0.
        /// </summary>
        public static List<double> StdDevs(this List<double> sourceNumbers) //List, no sort
        {
            var stddevs = new List<double>();
            if (sourceNumbers == null || sourceNumbers.Count == 0) return stddevs;
            for (var ind = 0; ind < sourceNumbers.Count; ind++)
            {
                var lst = new List<double>();
                for (int i = 0; i < sourceNumbers.Count; i++)
                    if (ind != i) lst.Add(sourceNumbers[i]);
                stddevs.Add(lst.StandardDeviation());
            }
            return stddevs;
        }
        /// <summary>
        /// Leave-one-out medians in original order, e.g. {1,2,3,10} gives {3,3,2,2}.
        /// </summary>
        public static List<double> Medians(this List<double> sourceNumbers) //List, no sort
        {
            var meds = new List<double>();
            if (sourceNumbers == null || sourceNumbers.Count == 0) return meds;
            var lst = new List<double>();
            for (var ind = 0; ind < sourceNumbers.Count; ind++)
            {
                lst.Clear();
                for (int i = 0; i < sourceNumbers.Count; i++)
                    if (ind != i) lst.Add(sourceNumbers[i]);
                meds.Add(lst.Median());
            }
            return meds;
        }
        /// <summary>
        /// Index of the smallest value; the strict comparison keeps the first one on ties. Null or
        /// empty returns -1.
        /// </summary>
        public static int MinIndex(this List<double> sourceNumbers)//Finding min in list
        {
            if (sourceNumbers == null || sourceNumbers.Count == 0) return -1;
            int minIndex = 0;
            double minValue = sourceNumbers[0];
            int i = 0;
            foreach (var value in sourceNumbers)
            {
                if (value < minValue)
                {
                    minIndex = i;
                    minValue = value;
                }
                i++;
            }
            return minIndex;
        }
        /// <summary>
        /// Index of the largest value, first one on ties; null or empty returns -1.
        /// </summary>
        public static int MaxIndex(this List<double> sourceNumbers)//Finding max in list
        {
            if (sourceNumbers == null || sourceNumbers.Count == 0) return -1;
            int maxIndex = 0;
            double maxValue = sourceNumbers[0];
            int i = 0;
            foreach (var value in sourceNumbers)
            {
                if (value > maxValue)
                {
                    maxIndex = i;
                    maxValue = value;
                }
                i++;
            }
            return maxIndex;
        }
        #endregion
        /// <summary>
        /// Zero counts with the non-negatives: (0, 5) and (0, 0) are true, (0, -1) is false.
        /// </summary>
        public static bool SameSign(this double Value1, double Value2) //They both have 0.0s or postives or negatives
        {
            if (Value1 >= 0 && Value2 >= 0) return true;
            if (Value1 < 0 && Value2 < 0) return true;
            return false;
        }
    }

}
