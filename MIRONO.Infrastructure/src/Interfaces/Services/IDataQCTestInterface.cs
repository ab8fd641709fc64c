/*
 * Defines a data QC test run against an assay. It exposes identity, priority, version,
 * description, editable parameters, three IDataQCCalculator slots, run state and the current
 * result. Tests are initialized with an assay, started fully or quickly, then aborted, reset or
 * completed, and they report error summaries.
 */
using System.Collections.Generic;
using System.Xml;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IDataQCTestInterface
    {
        IXfeAssay Assay { get; }
        string TestName { get; }
        System.Guid TestId { get; }
        double Priority { get; }
        string TestDescription { get; }
        bool TestIsRunning { get; }
        IDataQCTestResult CurrentTestResult { get; }
        double TestVersion { get; }
        List<TestParameter> TestParameters { get; }
        string TestInfo { get; }
        bool UseNormalization { get; set; }
        bool TestUseBackgroundCorrection { get; }
        IDataQCCalculator Calculator { get; set; }
        IDataQCCalculator CalculatorNorm { get; set; }
        IDataQCCalculator CalculatorNoCorr { get; set; }
        string InitError { get; set; }

        bool CanStartNextTest();
        bool CanStartTest();
        /// <summary>
        /// AnalytesToTest defaults to null in both StartTest and StartQuickTest.
        /// </summary>
        bool StartTest(List<string> AnalytesToTest = null);
        bool StartQuickTest(List<string> AnalytesToTest = null);
        void AbortTest();
        bool ModifyParameter(string Name, object NewValue);
        void ResetTest();
        /// <summary>
        /// By default reset is true and doExport is false.
        /// </summary>
        bool InitializeTest(IXfeAssay Assay, bool reset = true, bool doExport = false);
        TestParameter GetParameter(string name);
        void CompleteTest(TestResult TResult, string RDescription);
        /// <summary>
        /// Configuration loads from a list of XML nodes and saves into a given XmlDocument under a
        /// root node.
        /// </summary>
        void LoadConfiguration(XmlNodeList testNodes);
        void SaveConfiguration(XmlDocument xmlDoc, XmlNode RootNode);
        List<ErrorSummary> GetTestErrorsSummary();
    }
}
