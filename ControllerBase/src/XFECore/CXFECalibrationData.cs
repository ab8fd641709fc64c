/*
 * Holds one analyte's calibration state: per-channel offsets and dark emissions, per-well LED
 * values, gains, emissions, slopes, quality flags and reference deltas, plus targets, completion
 * flags and a gain equation. The first constructor creates every list at its starting length and
 * fills it with starting values. The copy constructor takes each list through ListCloner and
 * rebuilds the gain curve from any IXFECalibrationData. The list properties hand out the stored
 * list itself, and on assignment they check the length and copy the new values into that same
 * list, so earlier references stay live.
 */
using System;
using System.Collections.Generic;

using XFECore;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Helpers;

namespace XFECore
{
    public class CXFECalibrationData : IXFECalibrationData
    {
        string _AnalyteName;
        DateTime _CalibrationDate;
        double _Temperature;
        bool _DarkCalibrationDone;
        bool _LEDCalibrationDone;
        int _DarkEmissionTarget;
        int _EmissionTarget;
        int _NumWells;
        int _NumChannels;
        /// <summary>
        /// _Offsets and _DarkEmissions hold one entry per channel; the other lists below hold one
        /// entry per well.
        /// </summary>
        List<int> _Offsets;
        List<int> _DarkEmissions;
        List<int> _LEDValues;
        List<int> _GainValues;
        List<int> _Emissions;
        List<CalibrationQuality> _LEDCalibrationQuality;
        List<bool> _ValidOffsetCalibrations;
        List<int> _InitialReferenceDeltas;
        // This stores the gain equation
        IXFE_MasterCurve _GainEquation;
        List<Double> _Slopes;
        List<Double> _SlopeOffsets;

        // Constructor
        public CXFECalibrationData(string AnalyteName, int NumWells, int NumChannels, int DarkEmissionTarget = 0, int EmissionTarget = 0)
        {
            _AnalyteName = AnalyteName;
            _NumWells = NumWells;
            _NumChannels = NumChannels;
            _DarkEmissionTarget = DarkEmissionTarget;
            _EmissionTarget = EmissionTarget;

            // TempIntList is a template: it first holds NumChannels zeros for the channel lists,
            // then is cleared and refilled with NumWells zeros for the well lists.
            List<int> TempIntList = new List<int>();
            List<bool> TempBoolList;

            for(int i=0; i < _NumChannels; ++i)
            {
                TempIntList.Add(0);
            }
            TempBoolList = new List<bool>();
            for(int i=0; i < _NumChannels; ++i)
            {
                TempBoolList.Add(false);
            }

            // AddRange copies the template's zeros into the new list, which is why clearing and
            // refilling TempIntList afterwards leaves these lists untouched.
            _Offsets = new List<int>(_NumChannels); 
            _Offsets.AddRange(TempIntList);
            _DarkEmissions = new List<int>(_NumChannels); 
            _DarkEmissions.AddRange(TempIntList);

            TempIntList.Clear();
            for(int i=0; i < _NumWells; ++i)
            {
                TempIntList.Add(0);
            }
            TempBoolList.Clear();
            for(int i=0; i < _NumWells; ++i)
            {
                TempBoolList.Add(false);
            }

            List<Double> TempDoubleList = new List<double>();
            for(int i=0; i < _NumWells; ++i)
            {
                TempDoubleList.Add(0.0);
            }

            _LEDValues = new List<int>(_NumWells); 
            _LEDValues.AddRange(TempIntList);
            _GainValues = new List<int>(_NumWells);
            _GainValues.AddRange(TempIntList);
            // Gains are then overwritten with -1, so a fresh object reports -1 for every well; for
            // example NumWells 96 gives 96 entries of -1.
            for(int i=0; i < _NumWells; i++)
            {
                _GainValues[i] = -1;
            }
            _Emissions = new List<int>(_NumWells); 
            _Emissions.AddRange(TempIntList);

            _InitialReferenceDeltas = new List<int>(_NumWells);
            _InitialReferenceDeltas.AddRange(TempIntList);
            _ValidOffsetCalibrations = new List<bool>(_NumWells);
            _ValidOffsetCalibrations.AddRange(TempBoolList);

            _Slopes = new List<double>(_NumWells);
            _Slopes.AddRange(TempDoubleList);
            _SlopeOffsets = new List<double>(_NumWells);
            _SlopeOffsets.AddRange(TempDoubleList);

            // Every well's LED calibration quality starts as CAL_VALID.
            List<CalibrationQuality> TempCalibrationQualityList = new List<CalibrationQuality>();
            for(int i=0; i < _NumWells; ++i)
            {
                TempCalibrationQualityList.Add(CalibrationQuality.CAL_VALID);
            }
            _LEDCalibrationQuality = new List<CalibrationQuality>(_NumWells);
            _LEDCalibrationQuality.AddRange(TempCalibrationQualityList);

            // Both completion flags start false, while CalibrationDate and Temperature keep their
            // defaults of DateTime.MinValue and 0.0.
            _DarkCalibrationDone = false;
            _LEDCalibrationDone = false;

            // The gain equation starts from whatever coefficient set the master-curve constructor
            // picks for this analyte name.
            _GainEquation = new CXFEMasterCurve(AnalyteName);
        }

        // Copy constructor
        public CXFECalibrationData(IXFECalibrationData CalibrationData)
        {
            // Scalars are copied directly, and each list comes from ListCloner<T>.Clone rather
            // than being assigned from the source property.
            _AnalyteName = CalibrationData.AnalyteName;
            _CalibrationDate = CalibrationData.CalibrationDate;
            _Temperature = CalibrationData.Temperature;
            _DarkCalibrationDone = CalibrationData.DarkCalibrationDone;
            _LEDCalibrationDone = CalibrationData.LEDCalibrationDone;
            _DarkEmissionTarget = CalibrationData.DarkEmissionTarget;
            _EmissionTarget = CalibrationData.EmissionTarget;
            _NumWells = CalibrationData.NumWells;
            _NumChannels = CalibrationData.NumChannels;
            _Offsets = ListCloner<int>.Clone(CalibrationData.Offsets);
            _DarkEmissions = ListCloner<int>.Clone(CalibrationData.DarkEmissions);
            _LEDValues = ListCloner<int>.Clone(CalibrationData.LEDValues);
            _Emissions = ListCloner<int>.Clone(CalibrationData.Emissions);
            _LEDCalibrationQuality = ListCloner<CalibrationQuality>.Clone(CalibrationData.LEDCalibrationQuality);
            _ValidOffsetCalibrations = ListCloner<Boolean>.Clone(CalibrationData.ValidOffsetCalibrations);
            _InitialReferenceDeltas = ListCloner<int>.Clone(CalibrationData.InitialReferenceDeltas);
            // The master-curve copy constructor copies the four coefficients into a new object, so
            // later edits to this copy's C1 to C4 do not reach the source.
            _GainEquation = new CXFEMasterCurve(CalibrationData.GainEquation);
            _Slopes = ListCloner<double>.Clone(CalibrationData.Slopes);
            _SlopeOffsets = ListCloner<double>.Clone(CalibrationData.SlopeOffsets);
            _GainValues = ListCloner<int>.Clone(CalibrationData.GainValues);
        }

        /// <summary>
        /// Read-only reference to the stored curve, so callers change coefficients through it
        /// rather than replacing it.
        /// </summary>
        public IXFE_MasterCurve GainEquation
        {
            get { return _GainEquation; }
        }

        public DateTime CalibrationDate
        {
            get { return _CalibrationDate; }
            set { _CalibrationDate = value; }
        }

        public double Temperature
        {
            get { return _Temperature; }
            set { _Temperature = value; }
        }

        public string AnalyteName
        {
            get { return _AnalyteName; }
        }

        /// <summary>
        /// NumWells and NumChannels are fixed at construction; they set the starting list lengths,
        /// which the setters then hold.
        /// </summary>
        public int NumWells
        {
            get { return _NumWells; }
        }
        public int NumChannels
        {
            get { return _NumChannels; }
        }

        public bool DarkCalibrationDone
        {
            get { return _DarkCalibrationDone; }
            set { _DarkCalibrationDone = value; }
        }

        public bool LEDCalibrationDone
        {
            get { return _LEDCalibrationDone; }
            set { _LEDCalibrationDone = value; }
        }

        public int DarkEmissionTarget
        {
            get { return _DarkEmissionTarget; }
            set { _DarkEmissionTarget = value; }
        }

        public int EmissionTarget
        {
            get { return _EmissionTarget; }
            set { _EmissionTarget = value; }
        }

        /// <summary>
        /// The getter returns the stored list, so element writes by callers change this object
        /// directly. The setter throws InvalidListSize unless the new list has exactly the current
        /// count (NumChannels for a fresh object). It then copies the values in place, so the
        /// caller's list is not kept and earlier references see the new values. A null value fails
        /// on value.Count with NullReferenceException.
        /// </summary>
        public List<int> Offsets
        {
            get { return _Offsets; }
            set 
            {
                if (value.Count != _Offsets.Count)
                {
                    throw new InvalidListSize();
                }
                _Offsets.Clear();
                _Offsets.AddRange(value);
            }
        }

        public List<int> DarkEmissions
        {
            get { return _DarkEmissions; }
            set
            {
                if (value.Count != _DarkEmissions.Count)
                {
                    throw new InvalidListSize();
                }
                _DarkEmissions.Clear();
                _DarkEmissions.AddRange(value);
            }
        }

        public List<int> LEDValues
        {
            get { return _LEDValues; }
            set
            {
                if (value.Count != _LEDValues.Count)
                {
                    throw new InvalidListSize();
                }
                _LEDValues.Clear();
                _LEDValues.AddRange(value);
            }
        }

        /// <summary>
        /// Same length-checked, in-place copy as Offsets; assigning NumWells gains replaces the -1
        /// starting values.
        /// </summary>
        public List<int> GainValues
        {
            get { return _GainValues; }
            set
            {
                if (value.Count != _GainValues.Count)
                {
                    throw new InvalidListSize();
                }
                _GainValues.Clear();
                _GainValues.AddRange(value);
            }
        }

        /// <summary>
        /// Slopes and SlopeOffsets are per-well doubles that stay 0.0 until assigned, and both
        /// follow the same setter rule.
        /// </summary>
        public List<double> Slopes
        {
            get { return _Slopes; }
            set
            {
                if (value.Count != _Slopes.Count)
                {
                    throw new InvalidListSize();
                }
                _Slopes.Clear();
                _Slopes.AddRange(value);
            }
        }
        
        public List<double> SlopeOffsets
        {
            get { return _SlopeOffsets; }
            set
            {
                if (value.Count != _SlopeOffsets.Count)
                {
                    throw new InvalidListSize();
                }
                _SlopeOffsets.Clear();
                _SlopeOffsets.AddRange(value);
            }
        }

        public List<int> Emissions
        {
            get { return _Emissions; }
            set
            {
                if (value.Count != _Emissions.Count)
                {
                    throw new InvalidListSize();
                }
                _Emissions.Clear();
                _Emissions.AddRange(value);
            }
        }

        /// <summary>
        /// Per-well quality list, assigned under the same count check and in-place copy.
        /// </summary>
        public List<CalibrationQuality> LEDCalibrationQuality
        {
            get { return _LEDCalibrationQuality; }
            set
            {
                if (value.Count != _LEDCalibrationQuality.Count)
                {
                    throw new InvalidListSize();
                }
                _LEDCalibrationQuality.Clear();
                _LEDCalibrationQuality.AddRange(value);
            }
        }

        /// <summary>
        /// Per-well flags that start false, replaced only by a list of matching length.
        /// </summary>
        public List<bool> ValidOffsetCalibrations
        {
            get { return _ValidOffsetCalibrations; }
            set
            {
                if (value.Count != _ValidOffsetCalibrations.Count)
                {
                    throw new InvalidListSize();
                }
                _ValidOffsetCalibrations.Clear();
                _ValidOffsetCalibrations.AddRange(value);
            }
        }

        public List<int> InitialReferenceDeltas
        {
            get { return _InitialReferenceDeltas; }
            set
            {
                if (value.Count != _InitialReferenceDeltas.Count)
                {
                    throw new InvalidListSize();
                }
                _InitialReferenceDeltas.Clear();
                _InitialReferenceDeltas.AddRange(value);
            }
        }
    }
}
