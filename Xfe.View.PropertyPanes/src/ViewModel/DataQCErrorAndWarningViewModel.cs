/*
 * Holds the display state for one QC test entry: its kind, name, identifier, well index and ignore
 * flag, plus per-subtest error and warning results kept in two nested dictionaries. Every settable
 * property raises a Prism change notification only when its value actually changes. Setting
 * EntryType also derives HasErrors and HasWarnings from it. Callers fill the two result
 * dictionaries in place through read-only properties. SubTestNames merges their keys on each read,
 * and Dispose empties both.
 */
namespace Xfe.View.PropertyPanes.ViewModel
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Practices.Prism.ViewModel;
    using MIRONO.Infrastructure.Diagnostics;
    using MIRONO.Infrastructure.Interfaces;

    public class DataQCErrorAndWarningViewModel : NotificationObject, IDataQCErrorAndWarningViewModel
    {
        #region Backing Fields

        private List<string> _subTests;
        private DataQCEntryType _entryType;
        private string _testName;
        private bool _isExpanded;
        private bool _isIgnored;
        private int _wellIndex;
        private Guid _testGuid;
        private bool _hasErrors;
        private bool _hasWarnings;
        private bool _testNameVisible;
        /// <summary>
        /// Outer keys are the subtest names that SubTestNames merges with the keys of the warning
        /// dictionary below.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>> _subtestsErrorList;
        private Dictionary<string, Dictionary<string, List<string>>> _subtestsWarningList;
        /// <summary>
        /// The selection pair starts as a null name and an index of -1, and the two are set
        /// independently of each other.
        /// </summary>
        private string _currentSubTest;
        private int _currentIndex;
        #endregion

        #region Constructors
        /// <summary>
        /// EntryType is assigned first so that its setter derives HasErrors and HasWarnings. If
        /// entryType equals the enum's default value, the setter sees no change and both flags stay
        /// false.
        /// </summary>
        public DataQCErrorAndWarningViewModel(DataQCEntryType entryType, Guid testGuid, string testName, int wellIndex, bool isIgnored)
        {
            // Set the properties
            EntryType = entryType;
            TestName = testName;
            TestGuid = testGuid;
            WellIndex = wellIndex;
            // The dictionaries are created after the setters above have run; none of those setters
            // reads them.
            _subtestsErrorList = new Dictionary<string, Dictionary<string, List<string>>>();
            _subtestsWarningList = new Dictionary<string, Dictionary<string, List<string>>>();
            IsExpanded = false;
            TestNameVisible = true;
            _subTests = new List<string>();
            // Starting at -1 means a first assignment of 0 counts as a change and raises a
            // notification.
            CurrentIndex = -1;

            IsIgnored = isIgnored;
        }
        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Empties both result dictionaries through their properties. Any exception is written to
        /// the trace and handed to ExceptionHelper rather than left to escape Dispose.
        /// </summary>
        public void Dispose()
        {
            try
            {
                SubTestErrorResults.Clear();
                SubTestWarningResults.Clear();
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("Dispose; Exception when trying to run Dispose " + e.Message);
                ExceptionHelper.HandleException(e);
            }
        }

        #endregion

        #region Properties

        public DataQCEntryType EntryType
        {
            get
            {
                return _entryType;
            }

            set
            {
                // When the value is unchanged, the setter skips both the flag derivation and the
                // notification.
                if (_entryType != value)
                {
                    _entryType = value;

                    // Info is grouped with Warning, so an Info entry shows as a warning, and any
                    // value not listed leaves both flags as they were. Example: Error gives
                    // HasErrors true and HasWarnings false; a later change to ErrorWarning alters
                    // only HasWarnings, so only that flag raises a notification.
                    switch (_entryType)
                    {
                        case DataQCEntryType.Error:
                            HasErrors = true;
                            HasWarnings = false;
                            break;
                        case DataQCEntryType.Info:
                        case DataQCEntryType.Warning:
                            HasErrors = false;
                            HasWarnings = true;
                            break;
                        case DataQCEntryType.ErrorWarning:
                            HasErrors = true;
                            HasWarnings = true;
                            break;
                    }

                    // EntryType's own notification comes after any notifications from the flags.
                    RaisePropertyChanged(() => EntryType);
                }
            }
        }

        public string TestName
        {
            get
            {
                return _testName;
            }

            set
            {
                // The string != operator compares by value, so assigning an equal string raises
                // nothing.
                if (_testName != value)
                {
                    _testName = value;
                    RaisePropertyChanged(() => TestName);
                }
            }
        }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }

            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    RaisePropertyChanged(() => IsExpanded);
                }
            }
        }

        public bool IsIgnored
        {
            get
            {
                return _isIgnored;
            }

            set
            {
                if (_isIgnored != value)
                {
                    _isIgnored = value;
                    RaisePropertyChanged(() => IsIgnored);
                }
            }
        }

        public int WellIndex
        {
            get
            {
                return _wellIndex;
            }

            set
            {
                if (_wellIndex != value)
                {
                    _wellIndex = value;
                    RaisePropertyChanged(() => WellIndex);
                }
            }
        }

        public Guid TestGuid
        {
            get
            {
                return _testGuid;
            }

            set
            {
                if (_testGuid != value)
                {
                    _testGuid = value;
                    RaisePropertyChanged(() => TestGuid);
                }
            }
        }

        /// <summary>
        /// The setter is public, so callers can set this apart from EntryType. The two then differ
        /// until EntryType next changes.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return _hasErrors;
            }

            set
            {
                if (_hasErrors != value)
                {
                    _hasErrors = value;
                    RaisePropertyChanged(() => HasErrors);
                }
            }
        }

        public bool HasWarnings
        {
            get
            {
                return _hasWarnings;
            }

            set
            {
                if (_hasWarnings != value)
                {
                    _hasWarnings = value;
                    RaisePropertyChanged(() => HasWarnings);
                }
            }
        }

        public bool TestNameVisible
        {
            get
            {
                return _testNameVisible;
            }

            set
            {
                if (_testNameVisible != value)
                {
                    _testNameVisible = value;
                    RaisePropertyChanged(() => TestNameVisible);
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy. There is no setter, and changes to its
        /// contents raise no notification.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<string>>> SubTestErrorResults
        {
            get
            {
                return _subtestsErrorList;
            }
        }

        public Dictionary<string, Dictionary<string, List<string>>> SubTestWarningResults
        {
            get
            {
                return _subtestsWarningList;
            }
        }

        /// <summary>
        /// Rebuilt on every read: all error keys in the dictionary's enumeration order, then any
        /// warning keys not already present. Example: error keys A, B and warning keys B, C give A,
        /// B, C. Contains is a linear scan, so the cost grows with both key counts, and edits to
        /// the returned list leave the dictionaries untouched.
        /// </summary>
        public List<string> SubTestNames
        {
            get
            {
                List<string> subtestNames = new List<string>();
                foreach (string key in _subtestsErrorList.Keys)
                {
                    subtestNames.Add(key);
                }
                foreach (string key in _subtestsWarningList.Keys)
                {
                    if (!subtestNames.Contains(key))
                    {
                        subtestNames.Add(key);
                    }
                }

                return subtestNames;
            }
        }

        public string CurrentSubTest
        {
            get { return _currentSubTest; }
            set
            {
                if (_currentSubTest != value)
                {
                    _currentSubTest = value;
                    RaisePropertyChanged(() => CurrentSubTest);
                }
            }
        }

        /// <summary>
        /// Compared and notified like the other setters; no range check is made, so -1 or any other
        /// integer is accepted.
        /// </summary>
        public int CurrentIndex
        {
            get { return _currentIndex; }
            set
            {
                if (_currentIndex != value)
                {
                    _currentIndex = value;
                    RaisePropertyChanged(() => CurrentIndex);
                }
            }
        }

        #endregion
    }
}
