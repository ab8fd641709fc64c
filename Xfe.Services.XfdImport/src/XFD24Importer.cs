/*
 * Reads one version-tagged binary experiment record from an XFDBinaryReader and turns it into an
 * AssayDataSet. The leading version number decides which later fields exist, so every read is
 * positional and gated, and many fields are read only to move the stream past them. The experiment
 * configuration, calibration and time events are parsed first by their own types, in the order the
 * file stores them. The parsed state is then held in instance fields and adjusted: old files have
 * their ticks trimmed, the O2 method is remapped, rate volumes are set from the plate type, and O2
 * correction values fall back to defaults when missing. That state finally feeds the per-tick pH
 * and O2 analyte sets, the rate spans, the calibration dictionary and the command history.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Helpers;

#endregion

namespace Xfe.Services.XfdImport
{
    /// <summary>
    /// Version-aware importer for this record layout; all parse results live in instance fields set
    /// during Import, so one instance holds the state of the last file it read.
    /// </summary>
    internal class XFD24Importer : XFDImporter
    {
        /// <summary>
        /// File format version read first; every later gate compares against it with a mix of &gt;
        /// and &gt;=, so for example 6.6 skips the mode fields while 6.7 reads them.
        /// </summary>
        private double dVersionNumber;
        /// <summary>
        /// Read only for versions above 6.6; otherwise it keeps its prior value, zero on a fresh
        /// instance, and then forces no dataset override.
        /// </summary>
        private Int64 _SoftwareMode;
        private Int64 _ExportMode;
        private Int64 _ProfileType;
        /// <summary>
        /// Owns the calibration block; its TargetEmission feeds the fallback FO value and
        /// GetDictionary supplies the assay's calibration map.
        /// </summary>
        private XFD24Calibration _Calibration24;
        /// <summary>
        /// Experiment start as an OLE Automation date; every tick's elapsed time is measured from
        /// it.
        /// </summary>
        public double _ExperimentDate;
        /// <summary>
        /// Ticks from the first tick block, possibly trimmed for files of version 5.4 or lower so
        /// they line up with the rate spans.
        /// </summary>
        private List<XFDDataTick> _DataTicks;
        /// <summary>
        /// Stays null when the file has no rate records; later code checks for null before use.
        /// </summary>
        private XFDRateInfo[] _RateInfo;
        private bool _bDoNormalization;
        private bool _bDoBaseLine;
        private double _AtmPressure;
        private bool _bDoO2Offset;
        private bool _bDoTempCorrection;
        /// <summary>
        /// Normalized O2 method code: values 1 and 3 through 6 are folded to 0 on read, and the
        /// code then selects the O2CalculationMethod enum value.
        /// </summary>
        private Int64 _o2CalcMethod;
        private Int64 _o2OriginalCalcMethod;
        private Int64 _co2CalcMethod;
        /// <summary>
        /// Dataset selector, possibly overridden by software mode after it is read.
        /// </summary>
        private Int64 _DataSet;
        /// <summary>
        /// Filled from the file for versions 6.1 and later; otherwise built from hard-coded
        /// defaults before the assay is assembled.
        /// </summary>
        private O2DataModifiers _O2CorrectionData;
        private double[] _exportParameter;

        /// <summary>
        /// Consumes the reader strictly in file order and returns the assay, or null when
        /// calibration import reports true; skipping or reordering any gated read shifts every
        /// later field.
        /// </summary>
        public override AssayDataSet Import(XFDBinaryReader Reader)
        {
            AssayDataSet assay = null;
            // Must be the first read, since every later branch depends on it.
            dVersionNumber = Reader.ReadDouble();

            // Example: a version 5.0 file skips both mode fields but still reads the profile type,
            // because 5.0 > 4.6.
            if (dVersionNumber > 6.6)
            {
                _SoftwareMode = Reader.ReadInt32();
                _ExportMode = Reader.ReadInt32();
            }
            if (dVersionNumber > 4.6)
            {
                _ProfileType = Reader.ReadInt32();
            }

            _ExperimentConfig = new XFDExperimentConfiguration();
            _ExperimentConfig.Import(Reader);

            _Calibration24 = new XFD24Calibration();
            // A true result from calibration import ends parsing here and returns the still-null
            // assay.
            if(_Calibration24.Import(Reader))
            {
                return assay;
            }

            _TimeEvents = new XFDTimeEvent();
            _TimeEvents.Import(Reader);

            // Files older than 1.10 carry no date or ticks, leaving _DataTicks unassigned.
            if (dVersionNumber >= (double)1.10)
            {
                _ExperimentDate = Reader.ReadDouble();

                // Each count is stored as a 32-bit integer and widened into a 64-bit local; the
                // loop then reads exactly that many records.
                Int64 nDataCount = Reader.ReadInt32();
                _DataTicks = new List<XFDDataTick>();
                for (int i = 0; i < nDataCount; i++)
                {
                    XFDDataTick tick = new XFDDataTick();
                    tick.Import(Reader);
                    _DataTicks.Add(tick);
                }
            }
            if (dVersionNumber >= (double)1.20)
            {
                // Rate records are read with the file version passed in, so XFDRateInfo can apply
                // its own version gates.
                long nRateInfoCount = Reader.ReadInt32();
                if (nRateInfoCount > 0)
                {
                    List<XFDRateInfo> rateInfo = new List<XFDRateInfo>();
                    for (int i = 0; i < nRateInfoCount; i++)
                    {
                        XFDRateInfo info = new XFDRateInfo();
                        info.Import(Reader, dVersionNumber, false);
                        rateInfo.Add(info);
                    }
                    _RateInfo = rateInfo.ToArray();
                }
            }
            if (dVersionNumber >= 1.4)
            {
                _bDoNormalization = Reader.ReadBoolean();
            }
            if (dVersionNumber >= 1.5)
            {
                _bDoBaseLine = Reader.ReadBoolean();
            }
            if (dVersionNumber >= 1.7)
            {
                _AtmPressure = Reader.ReadDouble();
            }
            if (dVersionNumber >= 1.8)
            {
                _bDoO2Offset = Reader.ReadBoolean();
            }
            if (dVersionNumber >= 1.9)
            {
                _bDoTempCorrection = Reader.ReadBoolean();

                // A count followed by that many 32-bit well numbers, stored into the inherited
                // temperature correction well array.
                Int64 nTempCorrectionWells = Reader.ReadInt32();
                List<Int64> temperatureCorrectionWells = new List<Int64>();
                for (int i = 0; i < nTempCorrectionWells; i++)
                {
                    temperatureCorrectionWells.Add(Reader.ReadInt32());
                }
                _vTemperatureCorrectionWells = temperatureCorrectionWells.ToArray();
            }
            if (dVersionNumber >= 2.1)
            {
                // This second tick block is parsed in full so that the reader ends up positioned
                // past it.
                Int64 nNumTicks = Reader.ReadInt32();
                List<XFDDataTick> vDataTicks = new List<XFDDataTick>();
                for (int i = 0; i < nNumTicks; i++)
                {
                    XFDDataTick tick = new XFDDataTick();
                    tick.Import(Reader);
                    vDataTicks.Add(tick);
                }
            }
            if (dVersionNumber >= 2.2)
            {
                // Each span record has three 32-bit values, plus a fourth for versions above 5.5;
                // all are consumed without being stored.
                Int64 nSpans = Reader.ReadInt32();

                if (nSpans > 0)
                {
                    for (int i = 0; i < nSpans; i++)
                    {
                        Reader.ReadInt32();
                        Reader.ReadInt32();
                        Reader.ReadInt32();

                        if (dVersionNumber > 5.5)
                        {
                            Reader.ReadInt32();
                        }
                    }
                }
            }
            if (dVersionNumber >= 2.3)
            {
                Reader.ReadInt32();
            }
            if (dVersionNumber >= 2.4)
            {
                // Example: a stored value of 4 becomes 0 and later maps to USER_DEFAULT_ZCORRECT,
                // while 7 and 8 pass through unchanged.
                _o2CalcMethod = Reader.ReadInt32();
                if (_o2CalcMethod == 1 || (_o2CalcMethod >= 3 && _o2CalcMethod <= 6))
                {
                    _o2CalcMethod = 0;
                }
            }
            // Older files have no separate original method, so the remapped current method is
            // copied instead.
            if (dVersionNumber >= 6.9)
            {
                _o2OriginalCalcMethod = Reader.ReadInt32();
            }
            else
            {
                _o2OriginalCalcMethod = _o2CalcMethod;
            }
            if (dVersionNumber > 4.9)
            {
                _co2CalcMethod = Reader.ReadInt32();
            }
            if (dVersionNumber >= 2.7)
            {
                // Each regression span is one double, two 32-bit values and 256 characters, all
                // skipped.
                Int64 nRegressSpans = Reader.ReadInt32();
                if (nRegressSpans > 0)
                {
                    for (int i = 0; i < nRegressSpans; i++)
                    {
                        Reader.ReadDouble();
                        Reader.ReadInt32();
                        Reader.ReadInt32();
                        Reader.ReadChars(256);
                    }
                }
            }
            if (dVersionNumber >= 2.8)
            {
                Reader.ReadBoolean();
            }
            if (dVersionNumber >= 2.9)
            {
                _DataSet = Reader.ReadInt32();
            }
            // When the software mode is 1, 2 or 4, the mode overrides whatever dataset the file
            // stored, giving 3; when it is 5, the result is 0.
            if (_SoftwareMode == 2 || _SoftwareMode == 1 || _SoftwareMode == 4)
            {
                _DataSet = 3;
            }
            if (_SoftwareMode == 5)
            {
                _DataSet = 0;
            }
            if (_DataSet == 1)
            {
                _DataSet = 0;
            }

            if (_DataSet == 1)
            {
                throw new XfdImportCo2Data();
            }
            // Exactly version 3 reads one boolean here, and anything above 3 also reads the group
            // that follows, so both gates apply to later files.
            if (dVersionNumber >= 3)
            {
                Reader.ReadBoolean();
            }
            if (dVersionNumber > 3)
            {
                Reader.ReadBOOL();
                Reader.ReadInt32();
                Reader.ReadInt32();
            }
            if (dVersionNumber >= 3.5)
            {
                Reader.ReadBOOL();
            }
            if (dVersionNumber >= 3.6)
            {
                Reader.ReadBOOL();
            }
            if (dVersionNumber >= 3.7)
            {
                Reader.ReadInt32();
            }
            if (dVersionNumber > 5)
            {
                Reader.ReadBoolean();
            }
            if (dVersionNumber > 5.1)
            {
                Reader.ReadInt32();
            }
            if (dVersionNumber > 5.2)
            {
                // Each display record is parsed by XFDDisplay.Import only so that the reader moves
                // past it.
                Int64 nNumDisplays = Reader.ReadInt32();
                if (nNumDisplays > 0)
                {
                    for (int i = 0; i < nNumDisplays; i++)
                    {
                        XFDDisplay display = new XFDDisplay();
                        display.Import(Reader);
                    }
                }
            }
            // For files of version 5.4 or lower, ticks outside the rate records are removed so
            // that each rate starts right after the previous one. Example: rates 0..4 and 7..10
            // with 14 ticks first drop ticks 11..13, then drop 5..6 and shift the second rate to
            // 5..8, leaving 9 ticks.
            if (dVersionNumber <= 5.4)
            {
                // Count() on the array gives its length; no rate records means no trimming.
                int nRates = _RateInfo != null ? _RateInfo.Count() : 0;

                if (nRates != 0)
                {
                    XFDRateInfo Info = _RateInfo[nRates - 1];
                    Int64 nTicks = _DataTicks.Count();

                    //Remove Extra Ticks from End of Data
                    if (Info.LastTick != nTicks - 1)
                    {
                        // Removes everything after the last rate's final tick; the casts assume
                        // tick indices fit in an int.
                        _DataTicks.RemoveRange((int)Info.LastTick + 1, (int)(nTicks - Info.LastTick - 1));
                    }

                    // Walks from the last rate backwards, so each removal only shifts the current
                    // rate and the ones after it, and the earlier indices still to be checked stay
                    // valid.
                    for (int index = nRates - 1; index >= 0; --index)
                    {

                        Info = _RateInfo[index];

                        XFDRateInfo prevRateInfo = new XFDRateInfo();
                        if (index > 0)
                        {
                            prevRateInfo = _RateInfo[index - 1];
                        }
                        else
                        {
                            // A sentinel of -1 makes the first rate's expected start tick 0, so
                            // any ticks before it are removed as a gap.
                            prevRateInfo.LastTick = -1;
                        }
                        //make sure current rate starts at the end of the previous rate.
                        if (Info.FirstTick != prevRateInfo.LastTick + 1)
                        {
                            // remove the points between the rates. 
                            int tickDif = (int)(Info.FirstTick - prevRateInfo.LastTick - 1L);
                            nTicks = _DataTicks.Count();
                            _DataTicks.RemoveRange((int)prevRateInfo.LastTick + 1, tickDif);
                            // The current rate and every later rate shift down by the same amount
                            // to keep pointing at the same ticks after removal.
                            _RateInfo[index].FirstTick -= tickDif;
                            _RateInfo[index].LastTick -= tickDif;
                            for (int ii = index + 1; ii < nRates; ++ii)
                            {
                                _RateInfo[ii].FirstTick -= tickDif;
                                _RateInfo[ii].LastTick -= tickDif;
                            }

                        }
                    }
                }
            }

            string sPlateType = _ExperimentConfig.m_ConsumableInfo.m_ciPlateType;
            // Sets the same rate volume on all four analytes by plate type letter: R and T give
            // 5.65, Z gives 16.6, S gives 22.0, and any other value, including null, also gives
            // 5.65.
            if (sPlateType == "R" || sPlateType == "T")
            {
                _ExperimentConfig.m_O2RateCalculationInfo.RateVolume = (float)5.65;
                _ExperimentConfig.m_CO2RateCalculationInfo.RateVolume = (float)5.65;
                _ExperimentConfig.m_PHRateCalculationInfo.RateVolume = (float)5.65;
                _ExperimentConfig.m_PPRRateCalculationInfo.RateVolume = (float)5.65;
            }
            else if (sPlateType == "Z")
            {
                _ExperimentConfig.m_O2RateCalculationInfo.RateVolume = (float)16.6;
                _ExperimentConfig.m_CO2RateCalculationInfo.RateVolume = (float)16.6;
                _ExperimentConfig.m_PHRateCalculationInfo.RateVolume = (float)16.6;
                _ExperimentConfig.m_PPRRateCalculationInfo.RateVolume = (float)16.6;
            }
            else if (sPlateType == "S")
            {
                _ExperimentConfig.m_O2RateCalculationInfo.RateVolume = (float)22.0;
                _ExperimentConfig.m_CO2RateCalculationInfo.RateVolume = (float)22.0;
                _ExperimentConfig.m_PHRateCalculationInfo.RateVolume = (float)22.0;
                _ExperimentConfig.m_PPRRateCalculationInfo.RateVolume = (float)22.0;
            }
            else
            {
                _ExperimentConfig.m_O2RateCalculationInfo.RateVolume = (float)5.65;
                _ExperimentConfig.m_CO2RateCalculationInfo.RateVolume = (float)5.65;
                _ExperimentConfig.m_PHRateCalculationInfo.RateVolume = (float)5.65;
                _ExperimentConfig.m_PPRRateCalculationInfo.RateVolume = (float)5.65;
            }

            if (dVersionNumber >= 6.1)
            {
                if (dVersionNumber > 5.5)
                {
                    if (dVersionNumber <= 6.4)
                    {
                        // Span records present only in files of version 6.1 through 6.4 are read
                        // and discarded; the size of each one depends on its own minor version.
                        Int64 spanCount = Reader.ReadInt32();
                        if (spanCount > 0)
                        {
                            for (int i = 0; i < spanCount; ++i)
                            {
                                double MinorVersion = Reader.ReadDouble();
                                Reader.ReadDouble();
                                Reader.ReadInt32();
                                Reader.ReadInt32();
                                Reader.ReadInt32();
                                Reader.ReadDouble();
                                // Minor versions above 1.3 and up to 1.4 omit the per-entry
                                // groups. Example: minor version 1.2 reads 96 + 97 + 48 doubles
                                // after the header, while 1.4 reads only 1 + 24 + 24.
                                if (MinorVersion <= 1.3 || MinorVersion > 1.4)
                                {
                                    for (int j = 0; j < 24; ++j)
                                    {
                                        Reader.ReadDouble();
                                        Reader.ReadDouble();
                                        Reader.ReadDouble();
                                        Reader.ReadDouble();
                                    }
                                }
                                if (MinorVersion > 1)
                                {
                                    Reader.ReadDouble();
                                    if (MinorVersion <= 1.3 || MinorVersion > 1.4)
                                    {
                                        for (int j = 0; j < 24; ++j)
                                        {
                                            Reader.ReadDouble();
                                            Reader.ReadDouble();
                                            Reader.ReadDouble();
                                        }
                                    }
                                    for (int j = 0; j < 24; ++j)
                                    {
                                        Reader.ReadDouble();
                                    }
                                }
                                if (MinorVersion > 1.1)
                                {
                                    if (MinorVersion <= 1.3 || MinorVersion > 1.4)
                                    {
                                        for (int j = 0; j < 24; ++j)
                                        {
                                            Reader.ReadDouble();
                                        }
                                    }
                                    for (int j = 0; j < 24; ++j)
                                    {
                                        Reader.ReadDouble();
                                    }
                                }
                            }

                        }
                    }
                    List<double> sga1 = new List<double>();
                    List<double> sga2 = new List<double>();
                    List<double> sgb1 = new List<double>();
                    List<double> sgb2 = new List<double>();
                    List<double> smoothing = new List<double>();

                    // The O2 correction block read here holds FO, CO, an optional COb (defaulting
                    // to 0.214 for versions up to 5.6), Ksv, seven interleaved rows, time
                    // constants and a chamber volume.
                    double FO = Reader.ReadDouble();
                    double co = Reader.ReadDouble();
                    double cob = 0.214;
                    if (dVersionNumber > 5.6)
                    {
                        cob = Reader.ReadDouble();
                    }
                    double ksv = Reader.ReadDouble();
                    // Values are interleaved by row, in the order sga1, sgb1, sga2, sgb2,
                    // smoothing, so each of the five lists ends up with 7 entries.
                    for (int i = 0; i < 7; ++i)
                    {
                        sga1.Add(Reader.ReadDouble());
                        sgb1.Add(Reader.ReadDouble());
                        sga2.Add(Reader.ReadDouble());
                        sgb2.Add(Reader.ReadDouble());
                        smoothing.Add(Reader.ReadDouble());
                    }
                    double tauAC = Reader.ReadDouble();
                    double tauAW = Reader.ReadDouble();
                    double tauW = Reader.ReadDouble();
                    double tauC = Reader.ReadDouble();
                    double tauP = Reader.ReadDouble();
                    double chamberVolume = Reader.ReadDouble();

                    if (dVersionNumber <= 5.8)
                    {
                        tauAC = 746;
                        tauAW = 0;
                        tauW = 296;
                        tauC = 246;
                        tauP = 43;
                        chamberVolume = 22.7;
                    }
                    O2CalculationMethod ocm;
                    // Code 0 selects USER_DEFAULT_ZCORRECT, 7 selects WELL_MEASURED_USER_DEFAULT,
                    // and 8 or any other code selects WELL_MEASURED_USER_MODIFIED.
                    if (_o2CalcMethod == 0)
                    {
                        ocm = O2CalculationMethod.USER_DEFAULT_ZCORRECT;
                    }
                    else if (_o2CalcMethod == 7)
                    {
                        ocm = O2CalculationMethod.WELL_MEASURED_USER_DEFAULT;
                    }
                    else if (_o2CalcMethod == 8)
                    {
                        ocm = O2CalculationMethod.WELL_MEASURED_USER_MODIFIED;
                    }
                    else
                    {
                        ocm = O2CalculationMethod.WELL_MEASURED_USER_MODIFIED;
                    }

                    O2PlateDataModifiers PlateModifers = new O2PlateDataModifiers
                    {
                        CO = co,
                        COb = cob,
                        TauAC = tauAC,
                        TauAW = tauAW,
                        TauW = tauW,
                        TauC = tauC,
                        TauP = tauP,
                        ChamberVolume = chamberVolume
                    };

                    // The plate volume comes from the O2 rate volume chosen by plate type above,
                    // so that plate-type step must run before this one.
                    _O2CorrectionData = new O2DataModifiers()
                    {
                        PlateVolume = (double)_ExperimentConfig.m_O2RateCalculationInfo.RateVolume,
                        O2CalculationMethod = ocm,
                        FO = FO,
                        Ksv = ksv,
                        Plate = PlateModifers,
                        SGA1 = sga1,
                        SGB1 = sgb1,
                        SGA2 = sga2,
                        SGB2 = sgb2,
                        Smoothing = smoothing
                    };
                }
                // A second span block, with the same record layout as above, is read and discarded
                // for versions above 5.7 and below 6.4.
                if (dVersionNumber > 5.7 && dVersionNumber < 6.4)
                {
                    long spanCount = Reader.ReadInt32();
                    if (spanCount > 0)
                    {
                        for (int i = 0; i < spanCount; ++i)
                        {
                            double MinorVersion = Reader.ReadDouble();
                            Reader.ReadDouble();
                            Reader.ReadInt32();
                            Reader.ReadInt32();
                            Reader.ReadInt32();
                            Reader.ReadDouble();
                            if (MinorVersion <= 1.3 || MinorVersion > 1.4)
                            {
                                for (int j = 0; j < 24; ++j)
                                {
                                    Reader.ReadDouble();
                                    Reader.ReadDouble();
                                    Reader.ReadDouble();
                                    Reader.ReadDouble();
                                }
                            }
                            if (MinorVersion > 1)
                            {
                                Reader.ReadDouble();
                                if (MinorVersion <= 1.3 || MinorVersion > 1.4)
                                {
                                    for (int j = 0; j < 24; ++j)
                                    {
                                        Reader.ReadDouble();
                                        Reader.ReadDouble();
                                        Reader.ReadDouble();
                                    }
                                }
                                for (int j = 0; j < 24; ++j)
                                {
                                    Reader.ReadDouble();
                                }
                            }
                            if (MinorVersion > 1.1)
                            {
                                if (MinorVersion <= 1.3 || MinorVersion > 1.4)
                                {
                                    for (int j = 0; j < 24; ++j)
                                    {
                                        Reader.ReadDouble();
                                    }
                                }
                                for (int j = 0; j < 24; ++j)
                                {
                                    Reader.ReadDouble();
                                }
                            }
                        }
                    }
                }
            }
            // Reached for files whose version gates did not produce correction data, such as files
            // below 6.1; builds default O2 modifiers instead.
            if (_O2CorrectionData == null)
            {
                O2CalculationMethod ocm;
                // Uses the same code-to-enum mapping as the file-read branch above.
                if (_o2CalcMethod == 0)
                {
                    ocm = O2CalculationMethod.USER_DEFAULT_ZCORRECT;
                }
                else if (_o2CalcMethod == 7)
                {
                    ocm = O2CalculationMethod.WELL_MEASURED_USER_DEFAULT;
                }
                else if (_o2CalcMethod == 8)
                {
                    ocm = O2CalculationMethod.WELL_MEASURED_USER_MODIFIED;
                }
                else
                {
                    ocm = O2CalculationMethod.WELL_MEASURED_USER_MODIFIED;
                }
                double tauAC = 746;
                double tauAW = 0;
                double tauW = 296;
                double tauC = 246;
                double tauP = 43;
                double chamberVolume = 22.7;
                double fo = 44000;
                double p = 151.690017;          // pressure that we have gone through everything for;
                double ksv = .214;
                double beta = 0.022;
                // FO scales the calibration target emission by 1 + beta × p. Example: 0.022 ×
                // 151.690017 ≈ 3.3372, so a target emission of 10000 gives FO ≈ 43371.8.
                fo = _Calibration24.m_currentCalibrationO2.TargetEmission * (1.0 + beta * p);

                List<double> sga1 = new List<double>();
                // Hard-coded seven-entry tables matching the length of the tables read from newer
                // files; sga1, sgb1 and sgb2 hold identical values, and the smoothing entries are
                // symmetric and sum to one.
                sga1.Add(0.107142857142857);
                sga1.Add(0.0714285714285714);
                sga1.Add(0.0357142857142857);
                sga1.Add(0);
                sga1.Add(-0.0357142857142857);
                sga1.Add(-0.0714285714285714);
                sga1.Add(-0.107142857142857);
                List<double> sgb1 = new List<double>();
                sgb1.Add(0.107142857142857);
                sgb1.Add(0.0714285714285714);
                sgb1.Add(0.0357142857142857);
                sgb1.Add(0);
                sgb1.Add(-0.0357142857142857);
                sgb1.Add(-0.0714285714285714);
                sgb1.Add(-0.107142857142857);
                List<double> sga2 = new List<double>();
                sga2.Add(0.0595238095238095);
                sga2.Add(0);
                sga2.Add(-0.0357142857142857);
                sga2.Add(-0.0476190476190476);
                sga2.Add(-0.0357142857142857);
                sga2.Add(0);
                sga2.Add(0.0595238095238095);
                List<double> sgb2 = new List<double>();
                sgb2.Add(0.107142857142857);
                sgb2.Add(0.0714285714285714);
                sgb2.Add(0.0357142857142857);
                sgb2.Add(0);
                sgb2.Add(-0.0357142857142857);
                sgb2.Add(-0.0714285714285714);
                sgb2.Add(-0.107142857142857);
                List<double> smoothing = new List<double>();
                smoothing.Add(-0.0952380952380952);
                smoothing.Add(0.142857142857142);
                smoothing.Add(0.285714285714285);
                smoothing.Add(0.333333333333333);
                smoothing.Add(0.285714285714285);
                smoothing.Add(0.142857142857142);
                smoothing.Add(-0.0952380952380952);

                O2PlateDataModifiers PlateModifers = new O2PlateDataModifiers
                {
                    CO = p,
                    COb = ksv,
                    TauAC = tauAC,
                    TauAW = tauAW,
                    TauW = tauW,
                    TauC = tauC,
                    TauP = tauP,
                    ChamberVolume = chamberVolume
                };

                // Uses the same plate-volume source as the file-read branch, so it also depends on
                // the plate-type step having already run.
                _O2CorrectionData = new O2DataModifiers()
                {
                    PlateVolume = (double)_ExperimentConfig.m_O2RateCalculationInfo.RateVolume,
                    O2CalculationMethod = ocm,
                    FO = fo,
                    Ksv = beta,
                    Plate = PlateModifers,
                    SGA1 = sga1,
                    SGB1 = sgb1,
                    SGA2 = sga2,
                    SGB2 = sgb2,
                    Smoothing = smoothing
                };
            }
            // Eight doubles present in files above version 6.3 are consumed without being stored.
            if (dVersionNumber > 6.3)
            {
                Reader.ReadDouble();
                Reader.ReadDouble();
                Reader.ReadDouble();
                Reader.ReadDouble();
                Reader.ReadDouble();
                Reader.ReadDouble();
                Reader.ReadDouble();
                Reader.ReadDouble();
            }
            if (dVersionNumber > 6.7)
            {
                // A count followed by that many doubles, kept as the export parameter array.
                Int64 nadditionalDataCount = Reader.ReadInt32();
                List<double> exportParameter = new List<double>();
                for (int i = 0; i < nadditionalDataCount; ++i)
                {
                    exportParameter.Add(Reader.ReadDouble());
                }
                _exportParameter = exportParameter.ToArray();
            }
            // A new identifier is generated on every import, so importing the same file twice
            // yields two different assay ids.
            assayId = Guid.NewGuid();
            // Converted from an OLE Automation date; the value stays zero when the file version
            // did not include a date.
            whenInitiated = DateTime.FromOADate(_ExperimentDate);
            instrumentSerialNumber = _ExperimentConfig.m_ExpDescription.m_szInstrumentId;
            // Empty text fields are replaced by fixed placeholder strings so the assay never
            // carries a blank serial number or barcode.
            if (instrumentSerialNumber.Length == 0)
            {
                instrumentSerialNumber = "No Serial";
            }
            cartridgeBarcode = _ExperimentConfig.m_ConsumableInfo.m_ciCartridgeBarcode;
            if (cartridgeBarcode.Length == 0)
            {
                cartridgeBarcode = "Not Recorded";
            }
            plateBarcode = _ExperimentConfig.m_ConsumableInfo.m_ciPlateBarcode;
            if (plateBarcode.Length == 0)
            {
                plateBarcode = "Not Recorded";
            }
            atmosphericPressure = _AtmPressure;

            //########################################################
            //## Get all of the OxygenChamberDataModifiers Data here.
            //########################################################//

            O2DataModifiers all_data_modifiers = new O2DataModifiers(_O2CorrectionData);

            //#########################################
            //## Collect the Rate Spans here.
            //#########################################

            List<RateSpan> rate_spans = new List<RateSpan>();

            // Each rate record becomes a RateSpan over its first and last tick, using indices
            // already shifted by any trimming for old files.
            if (_RateInfo != null)
            {
                foreach (XFDRateInfo info in _RateInfo)
                {
                    RateSpan span = new RateSpan((int)info.FirstTick, (int)info.LastTick, true);
                    rate_spans.Add(span);
                }
            }

            //#########################################
            //## Collect the Calibration Data here
            //#########################################
            Dictionary<string, AnalyteCalibration> calibration_Dictionary = _Calibration24.GetDictionary();
            //#########################################
            //## Collect the Expermint DataSets here.
            //#########################################

            List<PlateTickDataSet> tick_data_set_list = new List<PlateTickDataSet>();

            {
                // One PlateTickDataSet is added for every tick, even when its dataset code
                // produces no analytes.
                int DataTickCount = _DataTicks.Count();
                for (int z = 0; z < DataTickCount; ++z)
                {
                    // Elapsed time is the tick's creation date minus the experiment date. Example:
                    // a tick one minute after start gives a one-minute span, and every well in
                    // that tick gets the same timestamp.
                    TimeSpan claculated_length = (DateTime.FromOADate(_DataTicks[z].m_creationTime) - DateTime.FromOADate(_ExperimentDate));
                    double dtrayTemperature = _DataTicks[z].m_TrayTemperature;
                    double denvironmentalTemperature = _DataTicks[z].m_Temperature;
                    //#####################################
                    //## Collect the Dta Set in Each Tick.
                    //#####################################
                    SerializableDictionary<string, AnalyteDataSet> dic = new SerializableDictionary<string, AnalyteDataSet>();

                    // Dataset codes 0 and 1 include pH; codes 0 through 3 include O2; so codes 2
                    // and 3 give O2 only, and any other code leaves the dictionary empty.
                    if (_DataTicks[z].m_dataSet == 0 || _DataTicks[z].m_dataSet == 1)
                    {
                        List<int> light = new List<int>();
                        List<int> dark = new List<int>();
                        List<int> refOn = new List<int>();
                        List<int> refOff = new List<int>();
                        List<double> so = new List<double>();
                        List<double> conc = new List<double>();
                        List<TimeSpan> timeStamps = new List<TimeSpan>();
                        // Flattens the 4-by-6 grid in row-major order, so row 2, column 3 lands at
                        // index 15; the 24 passed to the constructor matches this length.
                        for (int wellRow = 0; wellRow < 4; ++wellRow)
                        {
                            for (int wellCol = 0; wellCol < 6; ++wellCol)
                            {
                                // Raw signal values are cast to int, dropping any fractional part,
                                // while the concentration keeps double precision.
                                light.Add((int)_DataTicks[z].m_vvS2_PH_Light[wellRow][wellCol]);
                                dark.Add((int)_DataTicks[z].m_vvS2_PH_Dark[wellRow][wellCol]);
                                refOn.Add((int)_DataTicks[z].m_vvRefPH_ON[wellRow][wellCol]);
                                refOff.Add((int)_DataTicks[z].m_vvRefPH_OFF[wellRow][wellCol]);
                                // The so list is always filled with zeros, one entry per well.
                                so.Add(0);
                                conc.Add((double)_DataTicks[z].m_vvS2_PH[wellRow][wellCol]);
                                timeStamps.Add(claculated_length);

                            }
                        }
                        AnalyteDataSet ans = new AnalyteDataSet("pH", claculated_length, timeStamps, 24, dtrayTemperature, true, light, dark, refOn, refOff, so, conc);
                        dic.Add("pH", ans);
                    }
                    if (_DataTicks[z].m_dataSet == 0 || _DataTicks[z].m_dataSet == 1 || _DataTicks[z].m_dataSet == 2 || _DataTicks[z].m_dataSet == 3)
                    {
                        List<int> light = new List<int>();
                        List<int> dark = new List<int>();
                        List<int> refOn = new List<int>();
                        List<int> refOff = new List<int>();
                        List<double> so = new List<double>();
                        List<double> conc = new List<double>();
                        List<TimeSpan> timeStamps = new List<TimeSpan>();

                        // Builds the O2 set with the same grid order and shapes as pH, but from
                        // the O2 signal and reference arrays.
                        for (int wellRow = 0; wellRow < 4; ++wellRow)
                        {
                            for (int wellCol = 0; wellCol < 6; ++wellCol)
                            {
                                light.Add((int)_DataTicks[z].m_vvS2_O2_Light[wellRow][wellCol]);
                                dark.Add((int)_DataTicks[z].m_vvS2_O2_Dark[wellRow][wellCol]);
                                refOn.Add((int)_DataTicks[z].m_vvRefO2_ON[wellRow][wellCol]);
                                refOff.Add((int)_DataTicks[z].m_vvRefO2_OFF[wellRow][wellCol]);
                                so.Add(0);
                                conc.Add((double)_DataTicks[z].m_vvS2_O2[wellRow][wellCol]);
                                timeStamps.Add(claculated_length);

                            }
                        }
                        AnalyteDataSet ans = new AnalyteDataSet("O2", claculated_length, timeStamps, 24, dtrayTemperature, true, light, dark, refOn, refOff, so, conc);
                        dic.Add("O2", ans);
                    }


                    //####################################
                    //## Save the PlateData.
                    //####################################
                    PlateTickDataSet plateData = new PlateTickDataSet
                    {
                        TimeStamp = claculated_length,
                        TrayTemperature = dtrayTemperature,
                        EnvironmentalTemperature = denvironmentalTemperature,
                        AnalyteDataSetsByAnalyteName = dic
                    };

                    tick_data_set_list.Add(plateData);
                }
            }
            // The assay is built before command history is added, since the history list belongs
            // to the assay.
            assay = new AssayDataSet(all_data_modifiers, calibration_Dictionary, rate_spans, tick_data_set_list);
            {
                // Each time event becomes a zero-length command whose start and end are the same
                // moment, with index 0, status "Success" and an "XF - " prefixed name.
                Int32 EventCount = _TimeEvents.NumEvents;
                for (int i = 0; i < EventCount; i++)
                {
                    CommandHistory command = new CommandHistory();
                    command.StartTime = DateTime.FromOADate(_TimeEvents.m_vTime[i]);
                    command.EndTime = DateTime.FromOADate(_TimeEvents.m_vTime[i]);
                    command.InstructionName = "XF - " + _TimeEvents.m_vCommands[i].ToString();
                    command.CommandName = "XF - " + _TimeEvents.m_vCommands[i].ToString();
                    command.CommandIndex = 0;
                    command.CompletionStatus = "Success";
                    assay.CommandHistory.Add(command);
                }
            }
            // Reached only after a full parse; the early calibration exit is the only path that
            // returns null.
            return assay;

        }

    }
}
