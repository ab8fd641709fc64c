/*
 * Result categories for system and consumable tests, plus cancel, abort and summary outcomes; each
 * member has its own value from 0 to 34.
 */
namespace MIRONO.Infrastructure.Events
{
    public enum TestResultType
    {
        SystemSuccess,
        SystemFailure,
        SystemWarning,
        ConsumableSuccess,
        ConsumableFailure,
        ConsumableWarning,
        SystemConsumableWarning,
        CancelAllTests,
        CancelCurrentTest,
        ConfirmInjections,
        Unknown,
        AbortTestsCompleted = 11,
        AbortTestsFailed = 12,
        Cancelled = 13,
        CombinedResults = 14,
        Completed = 15,
        ConsumablesTestOnly = 16,
        Error = 17,
        /// <summary>
        /// FAILED and Failed are different values, 18 and 19, as are PASSED and Passed, 24 and 25.
        /// A comparison against one spelling never matches the other.
        /// </summary>
        FAILED = 18,
        Failed = 19,
        Info = 20,
        NoFailures = 21,
        NothingRun = 22,
        OpticsWarning = 23,
        PASSED = 24,
        Passed = 25,
        QCTestPassed = 26,
        QCTestWarning = 27,
        Question = 28,
        Success = 29,
        SystemConfiguration = 30,
        SystemTestOnly = 31,
        SystemTests = 32,
        TestsNoHardware = 33,
        UpdateFailed = 34
    }
}
