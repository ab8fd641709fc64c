/*
 * Gathers QC results for one well, keyed by an integer, keeping the lowest-confidence result per
 * key and tracking the lowest confidence across all keys along with its key. Results enter through
 * AddResult, callers read them through QCResults, and Dispose empties the dictionary.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces.Services;

namespace DataQCTestBase
{
    public class QCWellResult : IQCWellResult, IDisposable
    {
        private string _wellID;
        private double _minimumConfidence;
        private int _minimumConfidenceKey;
        private int _wellIndex;
        private int _groupIndex;
        private Dictionary<int, QCResult> _results;

        public string WellID
        {
            get
            {
                return _wellID;
            }
        }

        public int WellIndex
        {
            get
            {
                return _wellIndex;
            }
        }

        public int GroupIndex
        {
            get
            {
                return _groupIndex;
            }
        }

        public double MinimumConfidence
        {
            get
            {
                return _minimumConfidence;
            }
        }

        public int MinimumConfidenceKey
        {
            get
            {
                return _minimumConfidenceKey;
            }
        }

        /// <summary>
        /// Returns the live dictionary, so entries changed through it skip the minimum tracking
        /// done in AddResult.
        /// </summary>
        public Dictionary<int, QCResult> QCResults
        {
            get
            {
                return _results;
            }
        }

        public QCWellResult(string wellID, int wellIndex, int groupIndex)
        {
            _wellID = wellID;
            _wellIndex = wellIndex;
            _groupIndex = groupIndex;
            _results = new Dictionary<int, QCResult>();
            // Starting at 1.0 means only a result below 1.0 becomes the minimum; the key stays -1
            // if every result is 1.0 or above.
            _minimumConfidence = 1.0;
            _minimumConfidenceKey = -1;
        }

        public void Dispose()
        {
            _results.Clear();
        }

        public void AddResult(int key, QCResult res)
        {
            if(QCResults.ContainsKey(key))
            {
                // A repeated key is replaced only by a lower confidence: with 0.8 stored, a new
                // 0.6 replaces it, while 0.9 or 0.8 is dropped.
                if(res.Confidence < QCResults[key].Confidence)
                {
                    QCResults[key] = res;
                    // The running minimum only ever moves down, since a key's result is only
                    // replaced by a lower one.
                    if (res.Confidence < _minimumConfidence)
                    {
                        _minimumConfidence = res.Confidence;
                        _minimumConfidenceKey = key;
                    }
                }
            }
            else
            {
                QCResults.Add(key, res);
                if (res.Confidence < _minimumConfidence)
                {
                    _minimumConfidence = res.Confidence;
                    _minimumConfidenceKey = key;
                }
            }
        }
    }
}
