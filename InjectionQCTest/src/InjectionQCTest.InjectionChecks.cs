using System;
using System.Collections.Generic;
using System.Linq;
using DataQCTestBase;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Helpers;

namespace InjectionQCTest
{
    /// <summary>
    /// The two checks DoTest runs around each injection of the protocol: the injection failure
    /// (the response after the injection) and the injection problem (a change before it).
    /// </summary>
    public partial class InjectionQCTest
    {
        // Status of a well at a measurement cycle, as the report's group data colours it.
        private const int STATUS_GOOD = 0;
        private const int STATUS_FAILURE = 1;
        private const int STATUS_CAUTION = 2;

        /// <summary>
        /// The first measurement cycle (1-based) after each injection that measures, when a cycle
        /// was measured before it.
        /// </summary>
        private List<int> GetInjectionRates()
        {
            var injectionRates = new List<int>();
            XfeAssay xfeAssay = Assay as XfeAssay;
            int numRates = AssayHelper.GetNumValidRate(xfeAssay);
            for (int i = 1; i < xfeAssay.Protocol.Instructions.Count; i++)
            {
                var injection = xfeAssay.Protocol.Instructions[i] as InjectionInstruction;
                if (injection == null || !injection.MeasureAfterInjection)
                    continue;
                int rate = AssayHelper.FindNumExpectedRates(xfeAssay, i - 1) + 1;
                if (rate > 1 && rate <= numRates)
                    injectionRates.Add(rate);
            }
            return injectionRates;
        }

        /// <summary>
        /// The groups tested, with their wells: background wells and wells not valid for the
        /// normalization are left out, and a group needs three wells to be compared with itself.
        /// </summary>
        private List<KeyValuePair<WellGroup, List<int>>> GetGroupsToTest()
        {
            XfeAssay xfeAssay = Assay as XfeAssay;
            var groups = new List<KeyValuePair<WellGroup, List<int>>>();
            foreach (var groupWells in AssayHelper.GetWellsByGroup(xfeAssay, _backgroundWells))
            {
                WellGroup group = xfeAssay.Groups.First(g => g.Ordinal == groupWells.Key);
                List<int> wells = groupWells.Value.Where(IsWellValidForNormalization).ToList();
                if (!group.IsBackground && wells.Count >= 3)
                    groups.Add(new KeyValuePair<WellGroup, List<int>>(group, wells));
            }
            return groups;
        }

        private List<string> KeysToTest()
        {
            var keys = new List<string>();
            if (AnalytesToTest.Contains(O2Key))
                keys.Add(OCRKey);
            if (AnalytesToTest.Contains(pHKey))
                keys.Add(ECARKey);
            return keys;
        }

        private static double RateValue(WellData data, string key)
        {
            return key == ECARKey ? data.ECAR : data.OCR;
        }

        /// <summary>
        /// Injection Failure: at the first cycle after each injection, each well's response (its
        /// change from the cycle before, as a part of that cycle's rate) is compared with the median
        /// response of the other wells of its group. A difference past HighPostInjection is a
        /// failure (confidence 0), past LowPostInjection a possible one (0.5).
        /// Fills, per well and cycle, the status of both analytes (postInjectionData, the worse of
        /// the two), of OCR (book 1) and of ECAR (book 2); returns per analyte key and well the
        /// lowest confidence found, in percent.
        /// </summary>
        private Dictionary<string, Dictionary<int, int>> DoPostInjectionTest4(Dictionary<int, List<int>> postInjectionData,
            Dictionary<int, List<int>> earlyInjectionDataBook1, Dictionary<int, List<int>> earlyInjectionDataBook2)
        {
            _lowPostInjection = (double)TestParameters[2].Value;
            _highPostInjection = (double)TestParameters[3].Value;
            var confidences = new Dictionary<string, Dictionary<int, int>>();
            List<string> keys = KeysToTest();
            foreach (string key in keys)
                confidences.Add(key, new Dictionary<int, int>());

            List<int> injectionRates = GetInjectionRates();
            var measureChunks = NormalizedTestCalculator.WellData.GroupBy(mrate => mrate.MeasurementPeriod, (ratebuckets) => ratebuckets).ToList();
            Dictionary<int, IList<WellData>> rates = measureChunks.ToDictionary(chunk => chunk.Key, chunk => (IList<WellData>)chunk.ToList());

            foreach (var groupWells in GetGroupsToTest())
            {
                List<int> wells = groupWells.Value;
                string sheet = AddReportSheet(groupWells.Key, "Failure ", INJECTIONFAILURE_SUBTEST);
                if (sheet != "")
                {
                    WriteInjections(sheet, injectionRates);
                    WriteDo(sheet, keys.Contains(ECARKey), keys.Contains(OCRKey), _highPostInjection, _highPostInjection);
                }
                foreach (int well in wells)
                {
                    postInjectionData[well] = Enumerable.Repeat(STATUS_GOOD, measureChunks.Count).ToList();
                    earlyInjectionDataBook1[well] = Enumerable.Repeat(STATUS_GOOD, measureChunks.Count).ToList();
                    earlyInjectionDataBook2[well] = Enumerable.Repeat(STATUS_GOOD, measureChunks.Count).ToList();
                    foreach (string key in keys)
                        confidences[key][well] = 100;
                }

                foreach (int rate in injectionRates)
                {
                    if (!rates.ContainsKey(rate) || !rates.ContainsKey(rate - 1))
                        continue;
                    if (sheet != "")
                        WriteRate(sheet, rate);
                    var confidenceLists = new Dictionary<string, Dictionary<int, double>> { { OCRKey, new Dictionary<int, double>() }, { ECARKey, new Dictionary<int, double>() } };
                    foreach (string key in keys)
                    {
                        List<double> before = wells.Select(well => RateValue(rates[rate - 1][well], key)).ToList();
                        List<double> response = wells.Select((well, i) => RateValue(rates[rate][well], key) - before[i]).ToList();
                        List<double> responsePrct = response.Select((diff, i) => before[i] == 0.0 ? 0.0 : diff / Math.Abs(before[i])).ToList();
                        List<double> othersMedian = responsePrct.Medians();
                        if (sheet != "")
                            WriteInjectionDifferences(sheet, key, before.Average(), response, responsePrct, wells);

                        Dictionary<int, List<int>> book = key == OCRKey ? earlyInjectionDataBook1 : earlyInjectionDataBook2;
                        for (int i = 0; i < wells.Count; i++)
                        {
                            double difference = Math.Abs(responsePrct[i] - othersMedian[i]);
                            double confidence = 1.0;
                            if (difference > _highPostInjection)
                                confidence = 0.0;
                            else if (difference > _lowPostInjection)
                                confidence = 0.5;
                            SetTestValue(INJECTIONFAILURE_SUBTEST, key, wells[i], rate, difference, confidence);
                            confidenceLists[key][wells[i]] = confidence;
                            confidences[key][wells[i]] = Math.Min(confidences[key][wells[i]], (int)(confidence * 100));
                            if (confidence < 1.0)
                            {
                                int status = confidence == 0.0 ? STATUS_FAILURE : STATUS_CAUTION;
                                book[wells[i]][rate - 1] = status;
                                if (postInjectionData[wells[i]][rate - 1] != STATUS_FAILURE)
                                    postInjectionData[wells[i]][rate - 1] = status;
                            }
                        }
                    }
                    if (sheet != "")
                        WriteInjectionFailureList(sheet, confidenceLists[ECARKey], confidenceLists[OCRKey]);
                }
                if (sheet != "")
                {
                    WriteGroupData(sheet, measureChunks, wells, CalculationType.Ocr, earlyInjectionDataBook1);
                    WriteGroupData(sheet, measureChunks, wells, CalculationType.Ecar, earlyInjectionDataBook2);
                }
            }
            return confidences;
        }

        /// <summary>
        /// Injection Problem: a port that empties early changes a well in the cycle before its
        /// injection. Each well's z-score in its group at that cycle is compared with its average
        /// z-score over the cycles since the previous injection (at least one); a shift past
        /// HighPreInjection is a problem (confidence 0), past LowPreInjection a possible one (0.5).
        /// Wells whose injection failed for the analyte (confidence 0) are left out, as the failure
        /// already tells of them.
        /// </summary>
        private void DoEarlyInjectionTest2C(Dictionary<int, List<int>> postInjectionData, Dictionary<string, Dictionary<int, int>> confidences)
        {
            _lowPreInjection = (double)TestParameters[0].Value;
            _highPreInjection = (double)TestParameters[1].Value;
            List<int> injectionRates = GetInjectionRates();
            var measureChunks = NormalizedTestCalculator.WellData.GroupBy(mrate => mrate.MeasurementPeriod, (ratebuckets) => ratebuckets).ToList();
            Dictionary<int, IList<WellData>> rates = measureChunks.ToDictionary(chunk => chunk.Key, chunk => (IList<WellData>)chunk.ToList());

            foreach (var groupWells in GetGroupsToTest())
            {
                string sheet = AddReportSheet(groupWells.Key, "Problem ", INJECTIONPROBLEM_SUBTEST);
                if (sheet != "")
                    WriteInjections(sheet, injectionRates);
                for (int n = 0; n < injectionRates.Count; n++)
                {
                    int firstRate = n == 0 ? 1 : injectionRates[n - 1];
                    int lastRate = injectionRates[n] - 1;
                    if (lastRate - firstRate < 1 || !rates.ContainsKey(lastRate))
                        continue;
                    if (sheet != "")
                        WriteRate(sheet, lastRate);
                    foreach (var keyConfidences in confidences)
                    {
                        string key = keyConfidences.Key;
                        List<int> wells = groupWells.Value.Where(well => keyConfidences.Value[well] > 0).ToList();
                        if (wells.Count < 3)
                            continue;
                        List<double> lastZScores = GetCombinedZScores(wells, lastRate, lastRate + 1, key == ECARKey);
                        List<double> earlierZScores = GetCombinedZScores(wells, firstRate, lastRate, key == ECARKey);
                        List<double> shifts = lastZScores.Select((z, i) => Math.Abs(z - earlierZScores[i] / (lastRate - firstRate))).ToList();
                        for (int i = 0; i < wells.Count; i++)
                        {
                            double confidence = 1.0;
                            if (shifts[i] > _highPreInjection)
                                confidence = 0.0;
                            else if (shifts[i] > _lowPreInjection)
                                confidence = 0.5;
                            SetTestValue(INJECTIONPROBLEM_SUBTEST, key, wells[i], lastRate, shifts[i], confidence);
                        }
                        if (sheet != "")
                        {
                            List<double> rateData = wells.Select(well => RateValue(rates[lastRate][well], key)).ToList();
                            List<double> minusBase = wells.Select((well, i) => rateData[i] -
                                Enumerable.Range(firstRate, lastRate - firstRate).Where(rates.ContainsKey).Select(rate => RateValue(rates[rate][well], key)).DefaultIfEmpty(0).Average()).ToList();
                            WriteInjectionProblemData(sheet, wells, rateData, rateData.Averages(), rateData.Medians(), rateData.StdDevs(), shifts, minusBase);
                        }
                    }
                }
                if (sheet != "")
                    WriteGroupData(sheet, measureChunks, groupWells.Value, CalculationType.Both, postInjectionData);
            }
        }
    }
}
