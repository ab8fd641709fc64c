/*
 * Declares the service that lists the data QC tests for an assay, runs a chosen set against it,
 * and reports on, exports and configures those tests. Each run or check takes the assay, three
 * IDataQCCalculator instances and a normalization flag. Tests can be given either as test objects
 * or as Guids. RunningTests and AbortMultipleTest let callers follow and stop a run.
 */
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IDataQCTestServiceProviderInterface
    {
        List<IDataQCTestInterface> GetAvailableTests(IXfeAssay Assay);

        /// <summary>
        /// The two StartMultipleTest overloads return bool and differ only in whether tests are
        /// passed as objects or as Guids.
        /// </summary>
        bool StartMultipleTest(IXfeAssay Assay, IDataQCCalculator Calculator, IDataQCCalculator CalculatorNormalized, IDataQCCalculator CalculatorNOBckgrndCorr, List<IDataQCTestInterface> Tests, bool UseNormalization);

        bool StartMultipleTest(IXfeAssay Assay, IDataQCCalculator Calculator, IDataQCCalculator CalculatorNormalized, IDataQCCalculator CalculatorNOBckgrndCorr, List<System.Guid> TestGuids, bool UseNormalization);

        /// <summary>
        /// Takes the same argument list as StartMultipleTest, again in a test-object form and a
        /// Guid form.
        /// </summary>
        bool CheckIfAssayHasErrorsOrWarnings(IXfeAssay Assay, IDataQCCalculator Calculator, IDataQCCalculator CalculatorNormalized, IDataQCCalculator CalculatorNOBckgrndCorr, List<IDataQCTestInterface> Tests, bool UseNormalization);

        bool CheckIfAssayHasErrorsOrWarnings(IXfeAssay Assay, IDataQCCalculator Calculator, IDataQCCalculator CalculatorNormalized, IDataQCCalculator CalculatorNOBckgrndCorr, List<System.Guid> TestGuids, bool UseNormalization);

        /// <summary>
        /// AllTests defaults to true.
        /// </summary>
        void AbortMultipleTest(bool AllTests = true);

        bool RunningTests { get; }

        string CurrentAssayName { get; set; }

        bool NormalizationIsAvailable { get; set; }

        void LoadTestsConfiguration();

        void SaveTestsConfiguration();

        List<string> GetSubTestResultDescription(string TestName, string SubTextName, int WellIndex);

        void RunAllTest(IXfeAssay Assay, IDataQCCalculator Calculator, IDataQCCalculator CalculatorNormalized, IDataQCCalculator CalculatorNOBckgrndCorr, bool UseNormalization);

        void ExportDataQC(string fileName, IXfeAssay Assay, Dictionary<string, IDataQCTestResult> testResults, bool UseNormalization);

        bool ModifyTestParameter(string TestName, string ParameterName, object Value);

        List<ErrorSummary> GetTestErrorsSummary(string TestName);

        void SetAnalytesToTest(List<string> analytesToTest);

        void Dispose();
    }
}
