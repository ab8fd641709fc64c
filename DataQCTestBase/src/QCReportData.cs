/*
 * Collects error and warning messages, with their measurement numbers, for one test and well,
 * grouped by sub-test name. Both add methods record each sub-test name once, in first-seen order,
 * and merge new entries into lists keyed by that name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataQCTestBase
{
    public class QCReportData
    {
        public string TestName;
        public int WellIndex;
        public List<string> SubTestList;
        /// <summary>
        /// Keyed by sub-test name; the matching measurement tables use the same keys.
        /// </summary>
        public Dictionary<string, List<string>> ErrorList;
        public Dictionary<string, List<string>> WarningList;
        public Dictionary<string, List<int>> ErrorMeasList;
        public Dictionary<string, List<int>> WarningMeasList;


        public QCReportData(string testName, int wellIndex)
        {
            this.TestName = testName;
            this.WellIndex = wellIndex;
            this.SubTestList = new List<string>();
            this.ErrorList = new Dictionary<string, List<string>>();
            this.WarningList = new Dictionary<string, List<string>>();
            this.ErrorMeasList = new Dictionary<string, List<int>>();
            this.WarningMeasList = new Dictionary<string, List<int>>();
        }

        /// <summary>
        /// The first call for a sub-test stores the caller's lists themselves, so later calls
        /// append into those same list objects. Messages and measurements are merged separately,
        /// with no check that their counts match.
        /// </summary>
        public void AddErrors(string subTestName, List<string> errors, List<int> measurements)
        {
            if (!this.SubTestList.Contains(subTestName))
            {
                this.SubTestList.Add(subTestName);
            }
            if (this.ErrorList.ContainsKey(subTestName))
            {
                this.ErrorList[subTestName].AddRange(errors);
            }
            else
            {
                this.ErrorList.Add(subTestName, errors);
            }
            if (this.ErrorMeasList.ContainsKey(subTestName))
            {
                this.ErrorMeasList[subTestName].AddRange(measurements);
            }
            else
            {
                this.ErrorMeasList.Add(subTestName, measurements);
            }
        }

        /// <summary>
        /// Works like AddErrors on the warning tables; a sub-test first seen here still joins
        /// SubTestList, which errors and warnings share.
        /// </summary>
        public void AddWarnings(string subTestName, List<string> warnings, List<int> measurements)
        {
            if (!this.SubTestList.Contains(subTestName))
            {
                this.SubTestList.Add(subTestName);
            }
            if (this.WarningList.ContainsKey(subTestName))
            {
                this.WarningList[subTestName].AddRange(warnings);
            }
            else
            {
                this.WarningList.Add(subTestName, warnings);
            }
            if (this.WarningMeasList.ContainsKey(subTestName))
            {
                this.WarningMeasList[subTestName].AddRange(measurements);
            }
            else
            {
                this.WarningMeasList.Add(subTestName, measurements);
            }
        }
    }
}
