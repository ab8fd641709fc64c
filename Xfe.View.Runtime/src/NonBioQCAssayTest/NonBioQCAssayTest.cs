using System.IO;
using DataQCTest.Database;
using MIRONO.Infrastructure.Diagnostics;

namespace NonBioQCAssayTest
{
    /// <summary>
    /// The non-biological QC assay test whose results the run monitor stores once the QC assay's
    /// data-QC tests end. Only the part the monitor reads is here: the record of a finished run.
    /// The test's own sub-tests and limits are not in this repository.
    /// </summary>
    public class NonBioQCAssayTest : DataQCTestBase.DataQCTestBaseClass
    {
        /// <summary>
        /// The database record of the last run: the assay's file, when the test started and
        /// whether it passed as a whole.
        /// </summary>
        public AssayTestResults GetAssayTestResults()
        {
            return new AssayTestResults
            {
                ResultFileName = Assay == null ? string.Empty : Path.GetFileName(Assay.FileName),
                Created = TestStartTime,
                GlobalPass = GlobalTestResult == TestResult.Passed
            };
        }
    }
}
