using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Practices.Prism.ViewModel;

namespace MIRONO.Presentation.Controls.TestResult
{
    /// <summary>
    /// A group of diagnostic tests shown under one header (for example "Overall System"). The
    /// page that owns it sets _parent, so that skipping the current test goes through that page.
    /// </summary>
    public class MiroNoTestHeader : INotifyPropertyChanged
    {
        public DiagnosticViewModelBase _parent;

        /// <summary>
        /// While true, the page itself is setting the check state of the header and its tests, so
        /// a test does not ask the header to re-evaluate its own check state.
        /// </summary>
        public bool InternalCheck;

        string _testName;
        bool _isExpanded;
        bool _isChecked;
        bool _isCurrent;
        bool _isComplete;
        bool _hasRun;
        bool _testsAreNotRunning = true;
        int _currentTestIndex;
        int _selectedTestCount;
        TimeSpan _estimatedTime;
        TestStatus _status = TestStatus.Idle;
        ObservableCollection<MironoTest> _tests = new ObservableCollection<MironoTest>();

        public string TestName
        {
            get { return _testName; }
            set { _testName = value; RaisePropertyChanged(() => TestName); }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { _isExpanded = value; RaisePropertyChanged(() => IsExpanded); }
        }

        public ObservableCollection<MironoTest> Tests
        {
            get { return _tests; }
            set { _tests = value; RaisePropertyChanged(() => Tests); }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set { _isChecked = value; RaisePropertyChanged(() => IsChecked); }
        }

        /// <summary>
        /// The sum of the durations of the checked tests.
        /// </summary>
        public TimeSpan EstimatedTime
        {
            get { return _estimatedTime; }
            set { _estimatedTime = value; RaisePropertyChanged(() => EstimatedTime); }
        }

        public bool IsCurrent
        {
            get { return _isCurrent; }
            set { _isCurrent = value; RaisePropertyChanged(() => IsCurrent); }
        }

        public TestStatus Status
        {
            get { return _status; }
            set { _status = value; RaisePropertyChanged(() => Status); }
        }

        public bool IsComplete
        {
            get { return _isComplete; }
            set { _isComplete = value; RaisePropertyChanged(() => IsComplete); }
        }

        public bool HasRun
        {
            get { return _hasRun; }
            set { _hasRun = value; RaisePropertyChanged(() => HasRun); }
        }

        public bool TestsAreNotRunning
        {
            get { return _testsAreNotRunning; }
            set { _testsAreNotRunning = value; RaisePropertyChanged(() => TestsAreNotRunning); }
        }

        /// <summary>
        /// How many of the checked tests have finished in the current run.
        /// </summary>
        public int CurrentTestIndex
        {
            get { return _currentTestIndex; }
            set { _currentTestIndex = value; RaisePropertyChanged(() => CurrentTestIndex); }
        }

        /// <summary>
        /// How many tests of this header were queued for the current run.
        /// </summary>
        public int SelectedTestCount
        {
            get { return _selectedTestCount; }
            set { _selectedTestCount = value; RaisePropertyChanged(() => SelectedTestCount); }
        }

        /// <summary>
        /// The header is checked when every one of its tests is.
        /// </summary>
        public void CheckIsChecked()
        {
            IsChecked = Tests.All(t => t.IsChecked);
        }

        /// <summary>
        /// Clears the results of the previous run, of the header and of its tests, before the
        /// checked tests are queued again. Selection and HasRun keep their values.
        /// </summary>
        public void Reset()
        {
            CurrentTestIndex = 0;
            SelectedTestCount = 0;
            IsComplete = false;
            IsCurrent = false;
            Status = TestStatus.Idle;
            foreach (var test in Tests)
            {
                test.Reset();
            }
        }

        /// <summary>
        /// Tells the bindings to read the run state again once a result dialog has closed.
        /// </summary>
        public void RefreshStatus()
        {
            RaisePropertyChanged("Status", "IsComplete", "CurrentTestIndex", "IsCurrent", "TestsAreNotRunning");
        }

        /// <summary>
        /// Asks the owning page to skip the test that is running now.
        /// </summary>
        public void AbortCurrentTest()
        {
            _parent.AbortCurrentTest();
        }

        #region INotifyPropertyChanged Members

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        protected void RaisePropertyChanged(params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                RaisePropertyChanged(propertyName);
            }
        }
        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            RaisePropertyChanged(PropertySupport.ExtractPropertyName(propertyExpression));
        }

        #endregion
    }
}
