/*
 * Holds one reading cycle of the plate. CXFENewTickData keeps one analyte's per-well emission and
 * reference values with the LED on and off, the LED used, the corrected emission and the creation
 * times. CXFE_PlateTickData groups one such record per analyte under a shared creation time and
 * temperatures. Setting the plate's CreationTime, Temperature or EnvTemperature pushes the value
 * to every record it holds, and records are looked up and replaced by analyte name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Helpers;

namespace XFECore
{    
    public class CXFENewTickData: IXFE_NewTickData
    {
        DateTime            _CreationTime;
        List<DateTime>      _CreationTimes;
        string              _AnalyteName;
        int                 _NumWells;

        /// <summary>
        /// The six per-well lists are created NumWells long and zero-filled, and their setters keep
        /// that length.
        /// </summary>
        List<int>           _Emission_ON;
        List<int>           _Emission_OFF;
        List<int>           _Reference_ON;
        List<int>           _Reference_OFF;
        List<int>           _LEDUsed;
        List<double>        _CorrectedEmission;
        double              _Temperature;
        double              _EnvTemperature;
        bool                _Valid;

        public CXFENewTickData(string AnalyteName, int NumWells)
        {
            _AnalyteName = AnalyteName;
            _NumWells = NumWells;

            List<int> TempList = new List<int>();
            List<Double> DoubleTempList = new List<double>();
            List<DateTime> DateTempList = new List<DateTime>();
            // One loop builds three templates; DateTime.Now is read once per well, so the creation
            // times can differ slightly from each other and from _CreationTime.
            for (int i = 0; i < NumWells; ++i)
            {
                TempList.Add(0);
                DoubleTempList.Add(0.0);
                DateTempList.Add(DateTime.Now);
            }

            _Emission_ON = new List<int>(NumWells);
            _Emission_ON.AddRange(TempList);

            _Emission_OFF = new List<int>(NumWells);
            _Emission_OFF.AddRange(TempList);

            _Reference_ON = new List<int>(NumWells);
            _Reference_ON.AddRange(TempList);

            _Reference_OFF = new List<int>(NumWells);
            _Reference_OFF.AddRange(TempList);

            _LEDUsed = new List<int>(NumWells);
            _LEDUsed.AddRange(TempList);

            _CorrectedEmission = new List<double>(NumWells);
            _CorrectedEmission.AddRange(DoubleTempList);

            _CreationTime = DateTime.Now;
            // Each well has its own creation time
            _CreationTimes = new List<DateTime>(NumWells);
            _CreationTimes.AddRange(DateTempList);
            // Valid starts false and the class has no setter for it; only the copy constructor
            // carries a different value over.
            _Valid = false;
        }

        /// <summary>
        /// Copy Constructor
        /// This constructor does a deep clone
        /// </summary>
        /// <param name="NewTickData"></param>
        public CXFENewTickData(CXFENewTickData NewTickData)
        {
            // Reads the source's private fields directly, which C# allows within the same class;
            // each list comes from ListCloner<T>.Clone rather than being assigned from the source
            // field.
            _AnalyteName = NewTickData._AnalyteName;
            _NumWells = NewTickData._NumWells;
            _Emission_ON = ListCloner<int>.Clone(NewTickData._Emission_ON);
            _Emission_OFF = ListCloner<int>.Clone(NewTickData._Emission_OFF);
            _Reference_ON = ListCloner<int>.Clone(NewTickData._Reference_ON);
            _Reference_OFF = ListCloner<int>.Clone(NewTickData._Reference_OFF);
            _LEDUsed = ListCloner<int>.Clone(NewTickData._LEDUsed);
            _CorrectedEmission = ListCloner<double>.Clone(NewTickData._CorrectedEmission);
            _CreationTime = NewTickData._CreationTime;
            _CreationTimes = ListCloner<DateTime>.Clone(NewTickData._CreationTimes);
            _Temperature = NewTickData._Temperature;
            _EnvTemperature = NewTickData._EnvTemperature;
            _Valid = NewTickData._Valid;
        }

        public DateTime CreationTime
        {
            get { return _CreationTime; }
            set { _CreationTime = value; }
        }

        public List<DateTime> CreationTimes
        {
            get { return _CreationTimes; }
            // Like every list setter here, it throws InvalidListSize unless the count matches the
            // current one, then copies the values into the existing list, so references taken from
            // the getter keep seeing current data.
            set
            {
                if (value.Count != _CreationTimes.Count)
                {
                    throw new InvalidListSize();
                }
                _CreationTimes.Clear();
                _CreationTimes.AddRange(value);
            }
        }

        public string AnalyteName
        {
            get { return _AnalyteName; }
        }

        public int NumWells
        {
            get { return _NumWells; }
        }

        public double Temperature
        {
            get { return _Temperature; }
            set { _Temperature = value; }
        }

        public double EnvTemperature
        {
            get { return _EnvTemperature; }
            set { _EnvTemperature = value; }
        }

        public List<int> LEDUsed
        {
            get { return _LEDUsed; }
            set
            {
                if (value.Count != _LEDUsed.Count)
                {
                    throw new InvalidListSize();
                }
                _LEDUsed.Clear();
                _LEDUsed.AddRange(value);
            }
        }

        public List<int> Emission_ON
        {
            get { return _Emission_ON; }
            set
            {
                if (value.Count != _Emission_ON.Count)
                {
                    throw new InvalidListSize();
                }
                _Emission_ON.Clear();
                _Emission_ON.AddRange(value);
            }
        }

        public List<int> Emission_OFF
        {
            get { return _Emission_OFF; }
            set
            {
                if (value.Count != _Emission_OFF.Count)
                {
                    throw new InvalidListSize();
                }
                _Emission_OFF.Clear();
                _Emission_OFF.AddRange(value);
            }
        }

        public List<int> Reference_ON
        {
            get { return _Reference_ON; }
            set
            {
                if (value.Count != _Reference_ON.Count)
                {
                    throw new InvalidListSize();
                }
                _Reference_ON.Clear();
                _Reference_ON.AddRange(value);
            }
        }

        public List<int> Reference_OFF
        {
            get { return _Reference_OFF; }
            set
            {
                if (value.Count != _Reference_OFF.Count)
                {
                    throw new InvalidListSize();
                }
                _Reference_OFF.Clear();
                _Reference_OFF.AddRange(value);
            }
        }

        public List<double> CorrectedEmission
        {
            get { return _CorrectedEmission; }
            set
            {
                if (value.Count != _CorrectedEmission.Count)
                {
                    throw new InvalidListSize();
                }
                _CorrectedEmission.Clear();
                _CorrectedEmission.AddRange(value);
            }
        }

        public bool Valid
        {
            get { return _Valid; }
        }

        /// <summary>
        /// Returns ON minus OFF for one well, so Emission_ON 1200 and Emission_OFF 200 give 1000.
        /// Only the upper bound is checked, so a negative index reaches the List indexer and throws
        /// ArgumentOutOfRangeException instead.
        /// </summary>
        public int EmissionDelta(int Index)
        {
            if (Index >= Emission_ON.Count)
            {
                throw new InvalidWellIndexException();
            }
            return Emission_ON[Index] - Emission_OFF[Index];
        }

        /// <summary>
        /// Checks the index against Emission_ON's count, which equals Reference_ON's while all
        /// lists stay NumWells long; Reference_ON 900 and Reference_OFF 850 give 50.
        /// </summary>
        public int ReferenceDelta(int Index)
        {
            if (Index >= Emission_ON.Count)
            {
                throw new InvalidWellIndexException();
            }
            return Reference_ON[Index] - Reference_OFF[Index];
        }
    }

    public class CXFE_PlateTickData : IXFE_PlateTickData
    {
        /// <summary>
        /// One record per analyte, in construction order; SetTickData moves a replaced analyte to
        /// the end.
        /// </summary>
        List<CXFENewTickData> _TickData;
        IInstrumentType _InstrumentType;
        DateTime _CreationTime;
        double _Temperature;
        double _EnvTemperature;
        int _numWells;
        List<string> _Analytes;

        public CXFE_PlateTickData(int NumWells, List<string> Analytes)
        {
            _numWells = NumWells;

            // Copies the caller's analyte names, so later changes to that list do not affect this
            // object. Duplicate names each get a record, but lookups by name find only the first.
            _Analytes = new List<string>();
            _Analytes.AddRange(Analytes);

            _TickData = new List<CXFENewTickData>();

            foreach (string analyte in Analytes)
            {
                CXFENewTickData TickData = new CXFENewTickData(analyte, _numWells);
                _TickData.Add(TickData);
            }

            // Each record read its own CreationTime in its constructor, before this one was read;
            // the CreationTime setter brings them into line.
            _CreationTime = DateTime.Now;
        }

        public List<string> Analytes
        {
            get { return _Analytes; }
        }

        public int NumberOfWells
        {
            get { return _numWells; }
        }
        
        public IInstrumentType InstrumentType
        {
            get { return _InstrumentType; }
        }

        public DateTime CreationTime
        {
            get { return _CreationTime; }
            // Overwrites CreationTime on every record held now, but not their per-well
            // CreationTimes.
            set
            {
                _CreationTime = value;

                foreach(var tickdata in _TickData)
                {
                    tickdata.CreationTime = _CreationTime;
                }
            }
        }

        public double Temperature
        {
            get { return _Temperature; }
            // Temperature and EnvTemperature start at 0.0 and reach the records only when set
            // here.
            set 
            { 
                _Temperature = value;
                foreach (var tickdata in _TickData)
                {
                    tickdata.Temperature = _Temperature;
                }
            }
        }

        public double EnvTemperature
        {
            get { return _EnvTemperature; }
            set
            {
                _EnvTemperature = value; 
                foreach (var tickdata in _TickData)
                {
                    tickdata.EnvTemperature = _EnvTemperature;
                }
            }
        }

        /// <summary>
        /// Replaces by analyte name: removes the first record with that name, if any, and appends
        /// the caller's object itself. The plate's time and temperatures are not pushed into it,
        /// and Analytes is not updated when the name is new.
        /// </summary>
        public void SetTickData(CXFENewTickData TickData)
        {
            int index = _TickData.FindIndex(Tick => Tick.AnalyteName == TickData.AnalyteName);
            if (index >= 0)
            {
                _TickData.RemoveAt(index);
            }

            _TickData.Add(TickData);
        }

        /// <summary>
        /// Returns the stored record for the name, or else a fresh zero-filled record that is not
        /// added to the plate, so writes to that fallback are lost. Use DataExist to tell the two
        /// cases apart.
        /// </summary>
        public IXFE_NewTickData GetTickData(string AnalyteName)
        {
            int index = _TickData.FindIndex(Tick => Tick.AnalyteName == AnalyteName);
            if (index >= 0)
            {
                return _TickData[index];
            }

            return new CXFENewTickData(AnalyteName, _numWells);
        }

        public bool DataExist(string AnalyteName)
        {
            if (_TickData.FindIndex(Tick => Tick.AnalyteName == AnalyteName) >= 0)
            {
                return true;
            }
            return false;
        }
    }
}
