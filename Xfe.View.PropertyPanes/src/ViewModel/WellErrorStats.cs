using System.Collections.Generic;

namespace Xfe.View.PropertyPanes.ViewModel
{
    /// <summary>
    /// The data QC errors and warnings counted for one well: how many tests and sub-tests flag it,
    /// how many errors and warnings in all, per test, and each test's worst sub-test.
    /// </summary>
    public class WellErrorStats
    {
        public int NumTestErrorWarning;
        public int NumSubTestErrorWarning;
        public int NumErrorWarning;
        public Dictionary<string, int> numErrorPerTest = new Dictionary<string, int>();
        public Dictionary<string, int> numWarningPerTest = new Dictionary<string, int>();
        public Dictionary<string, string> worstSubTestPerTest = new Dictionary<string, string>();
    }
}
