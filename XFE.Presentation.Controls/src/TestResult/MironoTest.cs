/*
 * A bindable view-model for one test in a group: it wraps an ITestInterface and exposes its
 * selection, run state and progress as properties that raise PropertyChanged. Checking or
 * unchecking adds or subtracts the test's duration from the header's EstimatedTime and asks the
 * header to re-evaluate its own check state. IsCurrent is also pushed up to the header. Reset
 * returns the run-state properties to their defaults, and the abort command hands the request to
 * the header.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Interfaces.Services;
using Microsoft.Practices.Prism.ViewModel;

namespace MIRONO.Presentation.Controls.TestResult
{
    public class MironoTest : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared parent header; IsChecked, IsCurrent and the abort command all call into it, so it
        /// must be non-null before any of them are used.
        /// </summary>
        public MiroNoTestHeader Header;
        /// <summary>
        /// Must be assigned before EstimatedTime is read or IsChecked changes, since both read
        /// Test.TestDuration.
        /// </summary>
        public ITestInterface Test { get; set; }

        bool _isChecked;
        TestStatus _status;
        bool _testsAreNotRunning;
        bool _isComplete;
        bool _hasRun;
        bool _testRunning;
        int _progressBarCurrentValue;
        int _progressBarMaximum = 1000000; //just to have a default value
        private bool _isCurrent;
        private bool _isWait;

        public MironoTest(MiroNoTestHeader xmth)
        {
            Header = xmth;
            TestRunning = false;
            TestsAreNotRunning = true;
            AbortTestCommand = new RelayCommand(ExecuteAbortTest, CanAbortTest);
            Status = TestStatus.Idle;
            HasRun = false;
        }

        public TimeSpan EstimatedTime { get { return Test.TestDuration; } }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // The equality guard keeps the header total balanced: with a header at 5 min and a
                // 2 min test, checking gives 7, a repeated true does nothing, and unchecking
                // returns it to 5.
                if (value != _isChecked)
                {
                    _isChecked = value;
                    RaisePropertyChanged(() => IsChecked);
                    // update Header EstimatedTime
                    if (_isChecked) Header.EstimatedTime = Header.EstimatedTime.Add(Test.TestDuration);
                    else Header.EstimatedTime = Header.EstimatedTime.Subtract(Test.TestDuration);
                    // The header's check state is not re-evaluated while Header.InternalCheck is
                    // true.
                    if (!Header.InternalCheck) Header.CheckIsChecked();
                }
            }
        }

        public TestStatus Status
        {
            get { return _status; }
            set
            {
                _status = value;
                RaisePropertyChanged(() => Status);
            }
        }

        public bool TestsAreNotRunning
        {
            get { return _testsAreNotRunning; }
            set
            {
                _testsAreNotRunning = value;
                RaisePropertyChanged(() => TestsAreNotRunning);
            }
        }

        public bool IsComplete
        {
            get { return _isComplete; }
            set
            {
                _isComplete = value;
                RaisePropertyChanged(() => IsComplete);
                // Only completion zeroes the progress value; setting false leaves the bar as it
                // was.
                if (_isComplete)
                {
                    ProgressBarCurrentValue = 0;
                }
            }
        }

        public bool HasRun
        {
            get { return _hasRun; }
            set
            {
                _hasRun = value;
                RaisePropertyChanged(() => HasRun);
            }
        }

        public bool TestRunning
        {
            get { return _testRunning; }
            set
            {
                _testRunning = value;
                RaisePropertyChanged(() => TestRunning);
            }
        }

        public int ProgressBarCurrentValue
        {
            get { return _progressBarCurrentValue; }
            set
            {
                _progressBarCurrentValue = value;
                RaisePropertyChanged(() => ProgressBarCurrentValue);
            }
        }

        public int ProgressBarMaximum
        {
            get { return _progressBarMaximum; }
            set
            {
                _progressBarMaximum = value;
                RaisePropertyChanged(() => ProgressBarMaximum);
            }
        }

        public bool IsCurrent
        {
            get { return _isCurrent; }
            set
            {
                // Header.IsCurrent is written only on an actual change, mirroring this test's
                // value.
                if (_isCurrent != value)
                {
                    _isCurrent = value;
                    RaisePropertyChanged(() => IsCurrent);
                    Header.IsCurrent = _isCurrent;
                }
            }
        }

        public bool IsWait
        {
            get { return _isWait; }
            set
            {
                if (_isWait != value)
                {
                    _isWait = value;
                    RaisePropertyChanged(() => IsWait);
                }
            }
        }

        /// <summary>
        /// IsChecked, HasRun, IsCurrent, IsWait and TestsAreNotRunning are left unchanged; the
        /// maximum returns to the same default as its field initializer.
        /// </summary>
        public void Reset()
        {
            IsComplete = false;
            TestRunning = false;
            ProgressBarCurrentValue = 0;
            ProgressBarMaximum = 1000000;
            Status = TestStatus.Idle;
        }

        #region INotifyPropertyChanged Members

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            // Copying the delegate to a local means a subscriber removed between the null check
            // and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        protected void RaisePropertyChanged(params string[] propertyNames)
        {
            // A null array throws, while an empty array simply raises nothing.
            if (propertyNames == null)
            {
                throw new ArgumentNullException("propertyNames");
            }
            foreach (var propertyName in propertyNames)
            {
                RaisePropertyChanged(propertyName);
            }
        }
        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            // Prism's helper turns an expression such as () => IsChecked into the string
            // "IsChecked", so property names are checked when the code is built rather than typed
            // as literals.
            var propertyName = PropertySupport.ExtractPropertyName(propertyExpression);
            RaisePropertyChanged(propertyName);
        }

        #endregion

        #region Commands

        public RelayCommand AbortTestCommand { get; private set; }

        /// <summary>
        /// Returns true, so the abort command is always enabled unless a subclass overrides this.
        /// </summary>
        protected virtual bool CanAbortTest(object arg)
        {
            return true;
        }

        /// <summary>
        /// Aborting goes through Header.AbortCurrentTest rather than through Test, so it acts on
        /// whatever the header treats as the current test.
        /// </summary>
        protected virtual void ExecuteAbortTest(object arg)
        {
            Header.AbortCurrentTest();
        }
        #endregion
    }
}
