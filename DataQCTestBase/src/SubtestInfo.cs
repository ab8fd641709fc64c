/*
 * Describes one subtest by name, type, group flag and result keys, and keeps per-key error and
 * warning texts. The constructor fills both text dictionaries with "Not defined" for every key in
 * the list it is given, and callers then read or overwrite entries through the getters. Assigning
 * ResultKeys later leaves both dictionaries unchanged.
 */
using MIRONO.Infrastructure.Interfaces.Services;
using System.Collections.Generic;


namespace DataQCTestBase
{
    public class SubtestInfo
    {
        private string _subTestName;
        private SubTestType _type;
        private bool _isGroupSubTest;//if it is a Group_SubTest

        private List<string> _resultKeys; //ex 8.1 or 8.2
        private Dictionary<string,string> _subTestsErrorText;
        private Dictionary<string, string> _subTestsWarningText;

        public SubtestInfo(string name, SubTestType type, List<string> keys, bool isGroupSubTest = false)
        {
            _subTestName = name;
            _type = type;
            _resultKeys = keys;
            _isGroupSubTest = isGroupSubTest;
          
                _subTestsErrorText = new Dictionary<string, string>();
                _subTestsWarningText = new Dictionary<string, string>();
                // Dictionary.Add throws ArgumentException on a repeated key, so the keys must be
                // distinct, and a null list throws NullReferenceException here.
                foreach (var item in _resultKeys)
                {
                    _subTestsErrorText.Add(item,"Not defined");
                    _subTestsWarningText.Add(item,"Not defined");
                    }
            }
        public string Name
        {
            get { return _subTestName; }
            set { _subTestName = value; }
        }

        public SubTestType Type
        {
            get { return _type; }
            set { _type = value; }
        }
        public List<string> ResultKeys
        {
            get { return _resultKeys; }
            set { _resultKeys = value; }
        }

        /// <summary>
        /// There is no setter, but the returned dictionary can still be changed, so entries set by
        /// callers are stored in this instance.
        /// </summary>
        public Dictionary<string, string> SubTestsErrorText
        {
            get { return _subTestsErrorText; }
        }

        public Dictionary<string, string> SubTestsWarningText
        {
            get { return _subTestsWarningText; }
        }

        public bool IsGroupSubTest
        {
            get { return _isGroupSubTest; }
        }
    }
}
