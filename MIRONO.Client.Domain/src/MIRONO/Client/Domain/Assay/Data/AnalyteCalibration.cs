/*
 * Holds one analyte's calibration record: its name, when it was calibrated, a gain equation, a
 * target emission value, and seven lists of offset, dark, LED, gain, LED status, emission and
 * initial reference delta values. The constructor gives each list an empty instance so callers can
 * add to them at once. Dispose then empties them, inner lists included where it loops, and hands
 * any exception to ExceptionHelper rather than throwing. Every setter stores the given reference
 * as is, so a list assigned from outside is shared, and Dispose empties it for the other holder
 * too.
 */
using System;
using System.Collections.Generic;

using MIRONO.Infrastructure.Diagnostics;


namespace MIRONO.Client.Domain.Assay.Data
{
    public class AnalyteCalibration : IDisposable
    {
        string _analyteName;
        /// <summary>
        /// Stays DateTime.MinValue until set, because the constructor leaves it alone.
        /// </summary>
        DateTime _whenCalibrated;
        /// <summary>
        /// Stays null until assigned, since the constructor creates none, so a read of its
        /// coefficients before assignment throws.
        /// </summary>
        GainEquation _gainEquation;
        /// <summary>
        /// Stays 0 until set.
        /// </summary>
        double _targetEmissionValue;
        List<int> _offsetValues;
        List<int> _darkValues;
        List<List<int>> _ledValues;
        List<List<int>> _gainValues;
        List<List<CalibrationQuality>> _ledStatusValues;
        List<List<double>> _calibrationEmissionValues;
        List<List<int>> _intialReferenceDeltaValues;

        /// <summary>
        /// Only the list properties are set here; the name, timestamp, equation and target keep
        /// their defaults.
        /// </summary>
        public AnalyteCalibration()
        {
            OffsetValues = new List<int>();
            DarkValues = new List<int>();
            LedValues = new List<List<int>>();
            LedStatusValues = new List<List<CalibrationQuality>>();
            CalibrationEmissionValues = new List<List<double>>();
            IntialReferenceDeltaValues = new List<List<int>>();
            GainValues = new List<List<int>>();
        }

        /// <summary>
        /// Clears contents but keeps every list reference, so the object stays usable with empty
        /// lists afterwards. If a setter stored null, the first Clear on it throws, the catch takes
        /// over, and every list after it in this order is left untouched.
        /// </summary>
        public void Dispose()
        {
            try
            {
                OffsetValues.Clear();
                DarkValues.Clear();

                // Inner lists are cleared first so that any other holder of one sees it empty, not
                // only this object.
                foreach (List<int> li in LedValues)
                {
                    li.Clear();
                }
                LedValues.Clear();

                // Unlike the other nested lists, only the outer list is cleared here, so inner
                // gain lists held elsewhere keep their values.
                GainValues.Clear();

                foreach (List<CalibrationQuality> ls in LedStatusValues)
                {
                    ls.Clear();
                }
                LedStatusValues.Clear();

                foreach (List<double> ye in CalibrationEmissionValues)
                {
                    ye.Clear();
                }
                CalibrationEmissionValues.Clear();

                foreach (List<int> yd in IntialReferenceDeltaValues)
                {
                    yd.Clear();
                }
                IntialReferenceDeltaValues.Clear();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public string AnalyteName
        {
            get
            {
                return _analyteName;
            }
            set
            {
                _analyteName = value;
            }
        }

        public DateTime WhenCalibrated
        {
            get
            {
                return _whenCalibrated;
            }
            set
            {
                _whenCalibrated = value;
            }
        }

        public GainEquation GainEquation
        {
            get
            {
                return _gainEquation;
            }
            set
            {
                _gainEquation = value;
            }
        }

        public double TargetEmissionValue
        {
            get
            {
                return _targetEmissionValue;
            }
            set
            {
                _targetEmissionValue = value;
            }
        }

        /// <summary>
        /// Assigning replaces the reference, so the empty list from the constructor is dropped and
        /// the caller's list is the one that Dispose clears.
        /// </summary>
        public List<int> OffsetValues
        {
            get
            {
                return _offsetValues;
            }
            set
            {
                _offsetValues = value;
            }
        }

        public List<int> DarkValues
        {
            get
            {
                return _darkValues;
            }
            set
            {
                _darkValues = value;
            }
        }

        public List<List<int>> LedValues
        {
            get
            {
                return _ledValues;
            }
            set
            {
                _ledValues = value;
            }
        }

        public List<List<int>> GainValues
        {
            get
            {
                return _gainValues;
            }
            set
            {
                _gainValues = value;
            }
        }

        public List<List<CalibrationQuality>> LedStatusValues
        {
            get
            {
                return _ledStatusValues;
            }
            set
            {
                _ledStatusValues = value;
            }
        }

        public List<List<double>> CalibrationEmissionValues
        {
            get
            {
                return _calibrationEmissionValues;
            }
            set
            {
                _calibrationEmissionValues = value;
            }
        }

        public List<List<int>> IntialReferenceDeltaValues
        {
            get
            {
                return _intialReferenceDeltaValues;
            }
            set
            {
                _intialReferenceDeltaValues = value;
            }
        }
    }
}
