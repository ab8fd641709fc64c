/*
 * Collects an experiment's per-tick plate readings in order and groups them into rate ranges of
 * consecutive tick indexes. It also records injections and a final cell count per well, alongside
 * barcodes, serial number and start time. AddTick appends a reading and either opens a new range
 * or stretches the last one to cover it. AddTickOnly and AddRateRange let a caller build ticks and
 * ranges separately. RateIndexFromTick maps a tick back to the range that holds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using XFECore;

namespace XFECore
{
    public class CXFERawData: IXFE_RawData
    {
        string                          _InstrumentSerialNumber;
        DateTime                        _ExperimentStartTime;
        string                          _PlateBarcode;
        string                          _CartridgeBarcode;
        List<CXFE_PlateTickData>        _RawData;
        List<CXFERateRange>             _RateRange;
        List<CXFEInjectionInfo>         _InjectionList;
        // final cell count per well
        List<long> _FinalCellCount; 

        public string InstrumentSerialNumber
        {
            get; set;
        }

        public string PlateBarcode
        {
            get { return _PlateBarcode; }
            set { _PlateBarcode = value; }
        }

        public string CartridgeBarcode
        {
            get { return _CartridgeBarcode; }
            set { _CartridgeBarcode = value; }
        }

        public DateTime ExperimentStartTime
        {
            get { return _ExperimentStartTime; }
            set { _ExperimentStartTime = value; }
        }

        public long NumTicks
        {
            get { return _RawData.Count; }
        }

        public long NumRates
        {
            get { return _RateRange.Count; }
        }

        public long NumInjections
        {
            get { return _InjectionList.Count; }
        }

        public List<CXFERateRange> RateRange
        {
            get { return _RateRange; }
        }

        public List<CXFEInjectionInfo> InjectionList
        {
            get { return _InjectionList; }
        }

        public List<CXFE_PlateTickData> RawData
        {
            get { return _RawData; }
        }
        public List<long> FinalCellCount
        {
            get { return _FinalCellCount; }
        }
        
        //Constructor
        public CXFERawData(int NumberOfWells)
        {
            _RawData = new List<CXFE_PlateTickData>();
            _RateRange = new List<CXFERateRange>();
            _InjectionList = new List<CXFEInjectionInfo>();
            _FinalCellCount = new List<long>(NumberOfWells); // initializing to 1 to prevent Div by 0
            for (int i = 0; i < NumberOfWells; ++i)
            {
                _FinalCellCount.Add((long)1);
            }
        }

        /// <summary>
        /// Clears ticks, ranges and injections, but keeps FinalCellCount, the barcodes, the serial
        /// number and the start time.
        /// </summary>
        public void Reset()
        {
            _RawData.Clear();
            _RateRange.Clear();
            _InjectionList.Clear();
        }

        /// <summary>
        /// Returns the new tick count. Trace: the first call (count 1) forces a new range 0..0, a
        /// second call with false stretches it to 0..1, and a third with true opens range 2..2. A
        /// call with false when ticks exist but no range does, for example after only AddTickOnly,
        /// indexes _RateRange[-1] and throws ArgumentOutOfRangeException.
        /// </summary>
        public long AddTick(CXFE_PlateTickData TickData, bool  BeginningOfNewRate = false)
        {
            _RawData.Add(TickData);

            // The first tick always begins a new rate
            if(_RawData.Count == 1)
            {
                BeginningOfNewRate = true;
            }
            if(BeginningOfNewRate)
            {
                CXFERateRange NewRateRange = new CXFERateRange();
                NewRateRange.FirstTick = _RawData.Count - 1;
                NewRateRange.LastTick = _RawData.Count - 1;
                _RateRange.Add(NewRateRange);
            }
            else
            {
                _RateRange[_RateRange.Count - 1].LastTick = _RawData.Count - 1;
            }
            return _RawData.Count;
        }

        /// <summary>
        /// Appends without touching the rate ranges, so a range covering this tick must come from
        /// AddRateRange or from a later AddTick.
        /// </summary>
        public long AddTickOnly(CXFE_PlateTickData TickData)
        {
            _RawData.Add(TickData);
            return _RawData.Count;
        }

        public long AddRateRange(CXFERateRange RateRange)
        {
            _RateRange.Add(RateRange);
            return _RateRange.Count;
        }

        public long AddInjection(CXFEInjectionInfo InjectionInfo)
        {
            _InjectionList.Add(InjectionInfo);
            return _InjectionList.Count;
        }

        /// <summary>
        /// Linear scan that returns the first range whose inclusive span holds the tick. If ranges
        /// added through AddRateRange overlap, the earliest one wins, and a tick in no range throws
        /// DataDoesNotExistException.
        /// </summary>
        public int RateIndexFromTick(int TickIndex)
        {
            for(int i = 0; i < _RateRange.Count(); ++i)
            {
                if (TickIndex >= _RateRange[i].FirstTick  && TickIndex <= _RateRange[i].LastTick)
                {
                    return i;
                }
            }
            throw new DataDoesNotExistException();
        }

    }
}
