/*
 * TestParameter holds a named test setting that is limited either by a min/max range or by a list
 * of allowed values. It keeps a default that Reset restores and a lock flag that makes Modify
 * refuse changes. TestLogEntry records a test's name, start and end times, and result.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace MIRONO.Infrastructure.Diagnostics
{
    /// <summary>
    /// Generic parameter to be embedded to a test.
    /// </summary>
    public class TestParameter 
    {
        string _name;
        object _current;
        object _default;
        object _min;
        object _max;
        bool _locked;
        /// <summary>
        /// A non-empty list means selection mode. The range constructor leaves it empty, so Modify
        /// checks min and max instead.
        /// </summary>
        List<object> _list;
        string _unitString;

        public string Name { get { return _name; } }
        public string UnitName { get { return _unitString; } }
        public object Value { get { return _current; } }
        public List<object> SelectionList { get { return _list; } }
        public object Minimum { get { return _min; } }
        public object Maximum { get { return _max; } }
        public object Default { get { return _default; } }
        public bool Editable { get { return !_locked; } }

        //range constructor
        public TestParameter(string Name, object Current, object Default, object Min, object Max, string unitString="", bool Locked = false)
        {
            _name = Name;
            _current = Current;
            _default = Default;
            _min = Min;
            _max = Max;
            _locked = Locked;
            // Starting with an empty list is what puts Modify into range mode for this parameter.
            _list = new List<object>();
            _unitString = unitString;
        }
        //selection constructor
        public TestParameter(string Name, object Current, object Default, List<object> List, bool Locked = false)
        {
            _name = Name;
            _current = Current;
            _default = Default;
            _locked = Locked;
            // The caller's items are copied into a new list, so later edits to the caller's list
            // do not change the allowed values. Min and Max stay null here.
            _list = new List<object>();
            _list.AddRange(List);
            _unitString="";
        }

        /// <summary>
        /// Returns true only when the value is stored. In selection mode, Contains uses Equals, so
        /// a boxed 5 does not match a stored 5L. In range mode, the runtime type of NewValue picks
        /// the comparison, bounds are inclusive, and min and max must be boxed as that same type.
        /// For example, with Int32 bounds 0 to 100, 50 is accepted and 150 is rejected. Any other
        /// type returns false.
        /// </summary>
        public bool Modify(object NewValue)
        {
            if (_locked==true)
                return false;
            if (_list.Count > 0)
            {
                if (_list.Contains(NewValue) == true)
                {
                    _current = NewValue;
                    return true;
                }
            }
            else
            {
                if (NewValue is Int32)
                {
                    Int32 min = (Int32)_min;
                    Int32 max = (Int32)_max;
                    Int32 val = (Int32)NewValue;
                    if (val >= min && val <= max)
                    {
                        _current = NewValue;
                        return true;
                    }
                }
                if (NewValue is Int64)
                {
                    Int64 min = (Int64)_min;
                    Int64 max = (Int64)_max;
                    Int64 val = (Int64)NewValue;
                    if (val >= min && val <= max)
                    {
                        _current = NewValue;
                        return true;
                    }
                }
                if (NewValue is Double)
                {
                    Double min = (Double)_min;
                    Double max = (Double)_max;
                    Double val = (Double)NewValue;
                    if (val >= min && val <= max)
                    {
                        _current = NewValue;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Restores the default without checking the range, and works even when the parameter is
        /// locked.
        /// </summary>
        public void Reset()
        {
            _current = _default;
        }
    }


    public class TestLogEntry 
    {
        public DateTime TimeStamp { get; set; }

        public DateTime EndTime { get; set; }

        public string TestName { get; set; }

        public TestResult Result { get; set; }

        public string ResultDescription { get; set; }
    }
}
