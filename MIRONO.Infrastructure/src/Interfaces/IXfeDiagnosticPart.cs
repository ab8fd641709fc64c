/*
 * Two contracts for diagnostic screens. One is a test list view with selection state, progress
 * counts, and start, cancel and help actions. The other is a diagnostic part with headers, enable
 * and QC flags, and abort calls.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public interface IXFpInitializationCheckView
    {
        bool HasRun { get; set; }

        int NumTestsSelected { get; }

        string ViewTitle { get; }

        bool SelectAll { get; set; }

        bool TestsFailed { get; }

        bool DisplaySelectAll { get; }

        bool AreTestsRunning { get; }

        bool IsSelectable { get; set; }

        /// <summary>
        /// Settable, whereas NumTestsSelected is read-only.
        /// </summary>
        int NumTestsCompleted { get; set; }

        bool IsAborting { get; set; }

        bool HasHelp { get; }

        void StartTests();

        void CancelTests();

        void DoSelectAll();

        void ShowHelp();

        void CheckSelectAll();

    }

    public interface IXfeDiagnosticPart
    {
        bool IsHidden { get; }
        string Header { get; }
        string Header2 { get; }
        bool Enabled { get; set; }
        bool AreTestsRunning { get;}
        void AbortAllTests();
        void CompleteAbortCurrentTest();
        bool QCEnabled { get; set; }
    }
}
