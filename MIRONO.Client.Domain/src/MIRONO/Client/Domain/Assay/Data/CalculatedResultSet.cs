/*
 * Keeps CalculatedResult objects by string key and changes their data matrices through that key.
 * Append adds a row, Replace swaps one row, Reset empties all rows, Remove resets and drops the
 * entry, and Clear removes every key. Every editing method except Remove throws ArgumentException
 * naming the parameter when the key is absent. Dispose disposes each stored result and then
 * empties the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Client.Domain.Assay.Data
{
    public class CalculatedResultSet : ICalculatedResultSet, IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Holds one entry per key, because Add refuses duplicates. A null key makes the dictionary
        /// calls throw ArgumentNullException.
        /// </summary>
        readonly Dictionary<string, CalculatedResult> _resultDataByResultDataKey;
        
        #endregion

        #region Constructors

        public CalculatedResultSet()
        {
            _resultDataByResultDataKey = new Dictionary<string, CalculatedResult>();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Only calls Dispose on the values and clears the dictionary afterwards, so looping over
        /// the live key collection here is allowed. Null values stored through Add are skipped.
        /// </summary>
        public void Dispose()
        {
            try
            {
                foreach (string key in _resultDataByResultDataKey.Keys)
                {
                    if (_resultDataByResultDataKey[key] != null)
                    {
                        _resultDataByResultDataKey[key].Dispose();
                        
                    }
                }
                _resultDataByResultDataKey.Clear();
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }


        #endregion

        #region Public Properties and Methods

        /// <summary>
        /// Returns a new list on each call, so Clear can remove entries while looping over it
        /// without invalidating the enumerator.
        /// </summary>
        public List<string> Keys
        {
            get { return new List<string>(new List<string>(_resultDataByResultDataKey.Keys)); }
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException from the dictionary instead of returning null.
        /// </summary>
        public CalculatedResult this[string resultDataKey]
        {
            get { return _resultDataByResultDataKey[resultDataKey]; }
        }

        /// <summary>
        /// Rejects an existing key instead of overwriting it; Replace or Reset is the way to change
        /// stored data.
        /// </summary>
        public void Add(string resultDataKey, CalculatedResult resultData)
        {
            if (_resultDataByResultDataKey.ContainsKey(resultDataKey))
            {
                throw new ArgumentException("resultDataKey");
            }

            _resultDataByResultDataKey.Add(resultDataKey, resultData);
        }

        /// <summary>
        /// Adds the list as the new last row of the stored result's matrix.
        /// </summary>
        public void Append(string resultDataKey, List<DataPoint> dataPoints)
        {
            if (!_resultDataByResultDataKey.ContainsKey(resultDataKey))
            {
                throw new ArgumentException("resultDataKey");
            }
            if (_resultDataByResultDataKey.ContainsKey(resultDataKey))
            {
                _resultDataByResultDataKey[resultDataKey].AddData(dataPoints);
            }
        }

        public bool Contains(string resultDataKey)
        {
            return _resultDataByResultDataKey.ContainsKey(resultDataKey);
        }

        /// <summary>
        /// For example, with three rows, index 2 replaces the last row and index 3 throws
        /// ArgumentException. A negative index passes this check and then fails in the list indexer
        /// with ArgumentOutOfRangeException.
        /// </summary>
        public void Replace(string resultDataKey, int index, List<DataPoint> dataPoints)
        {
            if (!_resultDataByResultDataKey.ContainsKey(resultDataKey))
            {
                throw new ArgumentException("resultDataKey");
            }

            if (index >= _resultDataByResultDataKey[resultDataKey].DataMatrix.Count())
            {
                throw new ArgumentException("index");
            }

            if (_resultDataByResultDataKey.ContainsKey(resultDataKey))
            {
                _resultDataByResultDataKey[resultDataKey].DataMatrix[index] = dataPoints;
            }
        }

        /// <summary>
        /// Clears each row list before clearing the outer list, so row lists shared with callers
        /// through AddData are emptied as well. The entry stays under its key with an empty matrix.
        /// </summary>
        public void Reset(string resultDataKey)
        {
            if (!_resultDataByResultDataKey.ContainsKey(resultDataKey))
            {
                throw new ArgumentException("resultDataKey");
            }

            for (int iWell = 0; iWell < _resultDataByResultDataKey[resultDataKey].DataMatrix.Count(); iWell++)
            {
                _resultDataByResultDataKey[resultDataKey].DataMatrix[iWell].Clear();
            }

            if (_resultDataByResultDataKey.ContainsKey(resultDataKey))
            {
                _resultDataByResultDataKey[resultDataKey].DataMatrix.Clear();
            }
        }

        /// <summary>
        /// A missing key is ignored here, unlike in the other editing methods.
        /// </summary>
        public void Remove(string resultDataKey)
        {
            if (_resultDataByResultDataKey.ContainsKey(resultDataKey))
            {
                Reset(resultDataKey);
                _resultDataByResultDataKey.Remove(resultDataKey);
            }
        }

        /// <summary>
        /// Removes each key through Remove, so every row is reset before its entry is dropped. The
        /// results are not disposed.
        /// </summary>
        public void Clear()
        {
            foreach (string key in Keys)
            {
                Remove(key);
            }
        }

        #endregion
    }
}
