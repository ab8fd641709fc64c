/*
 * Declares the contract for a store of per-well QC test outcomes, keyed by test name and well
 * index, together with the per-well record it returns. SetTestValue writes results. The GetWell*
 * queries and GetWellsResults read them back. Counts and bad or warning well collections summarize
 * them. Clear, CopyResults, AddEntry and Dispose act on the store as a whole.
 */
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IDataQCTestResult
    {
        int NumberOfTests { get; }        
        int NumberOfWells { get; }
        string TestName { get; set; }
        int NumBadWells { get; }
        int NumWarningWells { get; }
        System.Collections.Generic.List<int> WarningWellsList { get; }
        System.Collections.Generic.List<int> ErrorWellsList { get; }
        string QCPlateBarcode { get; set; }
        /// <summary>
        /// Each of these six maps goes from an int key to a list of ints, split into general, O2
        /// and pH variants.
        /// </summary>
        Dictionary<int, List<int>> BadWells { get; }
        Dictionary<int, List<int>> WarningWells { get; }
        Dictionary<int, List<int>> BadWellsO2 { get; }
        Dictionary<int, List<int>> WarningWellsO2 { get; }
        Dictionary<int, List<int>> BadWellspH { get; }
        Dictionary<int, List<int>> WarningWellspH { get; }
        List<IQCWellResult> GetWellsResults(string TestName);
        double GetWellConfidence(string TestName, int WellIndex);
        /// <summary>
        /// This overload adds a third int argument, tickOrRate, to pick one entry of the well's
        /// results.
        /// </summary>
        double GetWellConfidence(string TestName, int WellIndex, int tickOrRate);
        double GetWellValue(string TestName, int WellIndex);
        int GetWellRateOrTick(string TestName, int WellIndex);
        string GetWellText(string TestName, int WellIndex);
        List<string> GetTestsNames();
        /// <summary>
        /// Text and isGroupTest have defaults, so five arguments are enough. The overload below
        /// adds a string Key before the well index.
        /// </summary>
        void SetTestValue(string TestName, int WellIndex, int RateOrTick, double TestValue, double Confidence, string Text = "", bool isGroupTest = false);
        void SetTestValue(string TestName, string Key, int WellIndex, int RateOrTick, double TestValue, double Confidence, string Text = "", bool isGroupTest = false);
        void Clear();

        /// <summary>
        /// The key argument is optional in both count queries.
        /// </summary>
        int GetWellNumErrors(int WellIndex, string key = "");
        int GetWellNumWarnings(int WellIndex, string key = "");
        void CopyResults(IDataQCTestResult newResults);
        void AddEntry(string testName, List<IQCWellResult> wellResults);
        void Dispose();


    }

    public interface IQCWellResult
    {
        string WellID { get; }
        int WellIndex { get; }
        int GroupIndex { get; }
        double MinimumConfidence { get; }
        int MinimumConfidenceKey { get; }
        /// <summary>
        /// QCResults is keyed by int, and AddResult takes that same key type with a QCResult.
        /// </summary>
        Dictionary<int, QCResult> QCResults { get; }
        void AddResult(int key, QCResult res);
        void Dispose();
    }
}
