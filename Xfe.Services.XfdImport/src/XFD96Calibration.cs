/*
 * Reads the calibration section of an XFD binary stream into three CalibrationInfo96 records, then
 * turns each record marked done into an AnalyteCalibration keyed by analyte name. Import must run
 * first. It reads the header, parses each calibration block through LoadCalibrationInfo, and skips
 * the trailing settings, keeping only two validity factors. When the stream holds a single O2 or
 * pH block, it builds the other of those two records with LoadDummyCalibrationInfo. Both loaders
 * overwrite the shared row and column counts, and GetDictionary later uses these to fold each flat
 * per-well list into rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;

namespace Xfe.Services.XfdImport
{
    /// <summary>
    /// Holds all calibration information and has functions to import this from XFD.
    /// </summary>
    public class XFD96Calibration
    {
        #region fields

        /// <summary>
        /// Xfe file version.
        /// </summary>
        public double _VersionNumber;

        /// <summary>
        /// Key to evaluate whether this is a Fx Nano plate.
        /// </summary>
        public int _InstrumentType;

        /// <summary>
        /// Currently Loaded O2 calibration information
        /// </summary>
        public CalibrationInfo96 m_currentCalibrationO2;
        /// <summary>
        /// Currently Loaded PH calibration information
        /// </summary>
        public CalibrationInfo96 m_currentCalibrationPH;
        /// <summary>
        /// Currently loaded CO2 calibration infomation
        /// </summary>
        public CalibrationInfo96 m_currentCalibrationCO2;

        /// <summary>
        /// Indicator that Calibration is loaded into signal detector.
        /// </summary>
        public int _MagicNumber;

        // private fields
        /// <summary>
        /// Number of rows in a 96 well plate.
        /// </summary>
        private int _NumRows;
        /// <summary>
        /// Number of columns in a 96 well plate.
        /// </summary>
        private int _NumColumns;

        /// <summary>
        /// intital factor for validation
        /// variance from target must be <= this to be a valid data.
        /// </summary>
        private double validity1;

        /// <summary>
        /// Read by Import immediately after validity1 from the trailing settings block.
        /// </summary>
        private double validity2;


        #endregion

        #region public functions

        /// <summary>
        /// Reads calibration information from XFD file.
        /// </summary>
        /// <param name="_Reader">Stream with data.</param>
        /// <returns>Always false.</returns>
        public bool Import(XFDBinaryReader _Reader)
        {
            // The stream order is fixed: magic number, version, an instrument type for some
            // versions, then the block count. Each read advances the reader, so reordering these
            // shifts every later field.
            _MagicNumber = _Reader.ReadInt32();

            // The version must be set before any block is parsed, because LoadCalibrationInfo
            // tests it to decide which optional fields exist.
            _VersionNumber = _Reader.ReadDouble();

            // A stored version of exactly 1.2 skips this read and leaves _InstrumentType
            // unchanged, which is 0 on a new instance; 1.3 reads it.
            if (_VersionNumber > 1.2)
            {
                _InstrumentType = _Reader.ReadInt32();
            }

            // Number of calibration blocks that follow; zero or a negative count skips the loop
            // entirely.
            int NumCalibration = _Reader.ReadInt32();


            // Each block opens with its type code: 0 fills O2, 1 fills pH and 3 fills CO2, and any
            // other code assigns no record.
            for (int i = 0; i < NumCalibration; i++)
            {
                int type = _Reader.ReadInt32();

                if (type == 0)
                {
                    // A later block with the same code replaces the earlier record.
                    m_currentCalibrationO2 = LoadCalibrationInfo(_Reader, type);

                    // With a single block the pH record is built from this O2 record, which is why
                    // it runs after the assignment above. LoadDummyCalibrationInfo copies the well
                    // count, channel count and date from O2 and never reads from the stream.
                    if (NumCalibration == 1)
                    {
                        m_currentCalibrationPH = LoadDummyCalibrationInfo(_Reader, 1L);
                    }
                }
                else if (type == 1)
                {
                    m_currentCalibrationPH = LoadCalibrationInfo(_Reader, type);

                    // Mirror of the O2 case: the O2 record is built from the pH record just
                    // assigned.
                    if (NumCalibration == 1)
                    {
                        m_currentCalibrationO2 = LoadDummyCalibrationInfo(_Reader, 0L);
                    }
                }
                else if (type == 3)
                {
                    // CO2 has no placeholder counterpart; with no type-3 block this field keeps
                    // whatever it held before Import.
                    m_currentCalibrationCO2 = LoadCalibrationInfo(_Reader, type);
                }
            }


            // Trailing settings follow the blocks. These values are read only to advance the
            // stream, so each read must keep its type or validity1 and validity2 come from the
            // wrong bytes.
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();

            _ = _Reader.ReadInt32();
            _ = _Reader.ReadInt32();
            _ = _Reader.ReadInt32();

            // GetDictionary scales the target emission by validity1 to get the allowed absolute
            // deviation for CO2 and pH. For example, target 1000 and validity1 0.1 accept
            // emissions from 900 to 1100.
            validity1 = _Reader.ReadDouble();
            validity2 = _Reader.ReadDouble();

            _ = _Reader.ReadInt32();


            // The remaining settings are discarded in order. Each call's type sets how far the
            // stream advances, so the sequence must match the stored layout field for field.
            _ = _Reader.ReadInt32();
            _ = _Reader.ReadSingle();
            _ = _Reader.ReadInt32();
            _ = _Reader.ReadBOOL();
            _ = _Reader.ReadSingle();
            _ = _Reader.ReadBOOL();
            _ = _Reader.ReadSingle();
            _ = _Reader.ReadBOOL();
            _ = _Reader.ReadSingle();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadBOOL();
            _ = _Reader.ReadSingle();
            _ = _Reader.ReadBOOL();
            _ = _Reader.ReadBOOL();
            _ = _Reader.ReadSingle();

            _ = _Reader.ReadInt32();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadBOOL();

            _ = _Reader.ReadSingle();
            _ = _Reader.ReadBOOL();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();

            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();
            _ = _Reader.ReadDouble();

            _ = _Reader.ReadBOOL();

            // Callers learn of a malformed stream only through exceptions raised while reading,
            // such as the InvalidDataException from LoadCalibrationInfo.
            return false;
        }

        /// <summary>
        /// Builds one entry for each record whose CalibrationDone is set, under the keys "O2",
        /// "CO2" and "pH". It must run after Import, because it reads the three records and the row
        /// and column counts left by the last loader call. Per-well lists are read in row-major
        /// order, so counter equals row times columns plus column; on an 8 by 12 grid, row 1 column
        /// 0 is index 12.
        /// </summary>
        public Dictionary<string, AnalyteCalibration> GetDictionary()
        {
            Dictionary<string, AnalyteCalibration> ret = new Dictionary<string, AnalyteCalibration>();

            // O2 status comes only from the stored flag, which LoadCalibrationInfo already cleared
            // for zero emissions and for deviations over 2 percent. Unlike CO2 and pH, no
            // validity1 test is applied here.
            if (m_currentCalibrationO2.CalibrationDone)
            {
                // Offsets come from the auto-zero values, which loading pads with zeros up to the
                // well count. Each value is narrowed from long to int.
                List<int> OffSetInt = new List<int>();
                foreach (long o in m_currentCalibrationO2.CalibrationAutoZero)
                {
                    OffSetInt.Add((int)o);
                }

                List<List<int>> LedList = new List<List<int>>();
                List<List<CalibrationQuality>> LedStatusList = new List<List<CalibrationQuality>>();
                List<List<double>> EmissionList = new List<List<double>>();
                List<List<int>> InitialReferenceList = new List<List<int>>();

                int counter = 0;
                for (int row = 0; row < this._NumRows; row++)
                {
                    List<int> LedRow = new List<int>();
                    List<CalibrationQuality> LedStatusRow = new List<CalibrationQuality>();
                    List<double> EmissionRow = new List<double>();
                    List<int> InitialRow = new List<int>();

                    for (int column = 0; column < this._NumColumns; column++)
                    {
                        // Narrowing casts from long to int run unchecked by default, so
                        // out-of-range values wrap instead of throwing.
                        LedRow.Add((int)m_currentCalibrationO2.CalibrationLedLevels[counter]);
                        EmissionRow.Add(m_currentCalibrationO2.CalibEmissions[counter]);
                        InitialRow.Add((int)m_currentCalibrationO2.InitialReferenceDelta[counter]);

                        // The status grid has the same shape as the value grids, one entry per
                        // well.
                        if (m_currentCalibrationO2.ValidCalibration[counter])
                            LedStatusRow.Add(CalibrationQuality.GOOD);
                        else
                            LedStatusRow.Add(CalibrationQuality.OUTSIDE_CALIBRATION_RANGE);

                        counter++;
                    }
                    LedList.Add(LedRow);
                    LedStatusList.Add(LedStatusRow);
                    EmissionList.Add(EmissionRow);
                    InitialReferenceList.Add(InitialRow);
                }

                // Only the four gain-curve coefficients are carried over; the other curves parsed
                // by LoadCalibrationInfo are not copied into the result.
                GainEquation GainEq = new GainEquation { C1 = m_currentCalibrationO2.m_curve_Gain.mc_C1, C2 = m_currentCalibrationO2.m_curve_Gain.mc_C2, C3 = m_currentCalibrationO2.m_curve_Gain.mc_C3, C4 = m_currentCalibrationO2.m_curve_Gain.mc_C4 };

                // CalibrationDate is stored as an OLE Automation double, which DateTime.FromOADate
                // converts.
                AnalyteCalibration AnalyteCal = new AnalyteCalibration
                {
                    AnalyteName = "O2",
                    WhenCalibrated = DateTime.FromOADate(m_currentCalibrationO2.CalibrationDate),
                    GainEquation = GainEq,
                    OffsetValues = OffSetInt,
                    TargetEmissionValue = m_currentCalibrationO2.TargetEmission,
                    LedValues = LedList,
                    LedStatusValues = LedStatusList,
                    CalibrationEmissionValues = EmissionList,
                    IntialReferenceDeltaValues = InitialReferenceList,
                };

                // Dictionary.Add throws on a duplicate key, but each analyte name is added at most
                // once per call.
                ret.Add(AnalyteCal.AnalyteName, AnalyteCal);
            }

            // CO2 uses the same grid walk as O2 plus a tolerance test against validity1.
            if (m_currentCalibrationCO2.CalibrationDone)
            {
                List<int> OffSetInt = new List<int>();
                foreach (long o in m_currentCalibrationCO2.CalibrationAutoZero)
                {
                    OffSetInt.Add((int)o);
                }

                List<List<int>> LedList = new List<List<int>>();
                List<List<CalibrationQuality>> LedStatusList = new List<List<CalibrationQuality>>();
                List<List<double>> EmissionList = new List<List<double>>();
                List<List<int>> InitialReferenceList = new List<List<int>>();

                int counter = 0;
                for (int row = 0; row < this._NumRows; row++)
                {
                    List<int> LedRow = new List<int>();
                    List<CalibrationQuality> LedStatusRow = new List<CalibrationQuality>();
                    List<double> EmissionRow = new List<double>();
                    List<int> InitialRow = new List<int>();

                    for (int column = 0; column < this._NumColumns; column++)
                    {
                        LedRow.Add((int)m_currentCalibrationCO2.CalibrationLedLevels[counter]);
                        EmissionRow.Add(m_currentCalibrationCO2.CalibEmissions[counter]);
                        InitialRow.Add((int)m_currentCalibrationCO2.InitialReferenceDelta[counter]);

                        // percent holds the raw difference in emission units, not a ratio. For
                        // example, emission 1050 against target 1000 gives 50.
                        double percent = m_currentCalibrationCO2.CalibEmissions[counter] - m_currentCalibrationCO2.TargetEmission;
                        // With validity1 0.04 and target 1000, dp is 40, so the 50 above fails
                        // even when the stored flag is true. A negative target or validity1 makes
                        // dp negative, and no well can pass.
                        double dp = m_currentCalibrationCO2.TargetEmission * validity1;

                        // Both the tolerance and the stored flag must hold for GOOD; either
                        // failing gives OUTSIDE_CALIBRATION_RANGE.
                        if (Math.Abs(percent) <= dp && m_currentCalibrationCO2.ValidCalibration[counter])
                            LedStatusRow.Add(CalibrationQuality.GOOD);
                        else
                            LedStatusRow.Add(CalibrationQuality.OUTSIDE_CALIBRATION_RANGE);

                        counter++;
                    }
                    LedList.Add(LedRow);
                    LedStatusList.Add(LedStatusRow);
                    EmissionList.Add(EmissionRow);
                    InitialReferenceList.Add(InitialRow);
                }

                GainEquation GainEq = new GainEquation { C1 = m_currentCalibrationCO2.m_curve_Gain.mc_C1, C2 = m_currentCalibrationCO2.m_curve_Gain.mc_C2, C3 = m_currentCalibrationCO2.m_curve_Gain.mc_C3, C4 = m_currentCalibrationCO2.m_curve_Gain.mc_C4 };

                AnalyteCalibration AnalyteCal = new AnalyteCalibration
                {
                    AnalyteName = "CO2",
                    WhenCalibrated = DateTime.FromOADate(m_currentCalibrationO2.CalibrationDate),
                    GainEquation = GainEq,
                    OffsetValues = OffSetInt,
                    TargetEmissionValue = m_currentCalibrationCO2.TargetEmission,
                    LedValues = LedList,
                    LedStatusValues = LedStatusList,
                    CalibrationEmissionValues = EmissionList,
                    IntialReferenceDeltaValues = InitialReferenceList
                };

                ret.Add(AnalyteCal.AnalyteName, AnalyteCal);
            }

            // For a pH record built by LoadDummyCalibrationInfo, every well has emission 1.0,
            // target 1 and a false flag. Each well therefore comes out OUTSIDE_CALIBRATION_RANGE,
            // yet the entry is still added because CalibrationDone is true.
            if (m_currentCalibrationPH.CalibrationDone)
            {
                List<int> OffSetInt = new List<int>();
                foreach (long o in m_currentCalibrationPH.CalibrationAutoZero)
                {
                    OffSetInt.Add((int)o);
                }

                List<List<int>> LedList = new List<List<int>>();
                List<List<CalibrationQuality>> LedStatusList = new List<List<CalibrationQuality>>();
                List<List<double>> EmissionList = new List<List<double>>();
                List<List<int>> InitialReferenceList = new List<List<int>>();

                int counter = 0;
                for (int row = 0; row < this._NumRows; row++)
                {
                    List<int> LedRow = new List<int>();
                    List<CalibrationQuality> LedStatusRow = new List<CalibrationQuality>();
                    List<double> EmissionRow = new List<double>();
                    List<int> InitialRow = new List<int>();

                    for (int column = 0; column < this._NumColumns; column++)
                    {
                        LedRow.Add((int)m_currentCalibrationPH.CalibrationLedLevels[counter]);
                        EmissionRow.Add(m_currentCalibrationPH.CalibEmissions[counter]);
                        InitialRow.Add((int)m_currentCalibrationPH.InitialReferenceDelta[counter]);

                        // Same test as CO2: the absolute difference from the target must not
                        // exceed target times validity1.
                        double percent = m_currentCalibrationPH.CalibEmissions[counter] - m_currentCalibrationPH.TargetEmission;
                        double dp = m_currentCalibrationPH.TargetEmission * validity1;

                        if (Math.Abs(percent) <= dp && m_currentCalibrationPH.ValidCalibration[counter])
                            LedStatusRow.Add(CalibrationQuality.GOOD);
                        else
                            LedStatusRow.Add(CalibrationQuality.OUTSIDE_CALIBRATION_RANGE);

                        counter++;
                    }
                    LedList.Add(LedRow);
                    LedStatusList.Add(LedStatusRow);
                    EmissionList.Add(EmissionRow);
                    InitialReferenceList.Add(InitialRow);
                }

                GainEquation GainEq = new GainEquation { C1 = m_currentCalibrationPH.m_curve_Gain.mc_C1, C2 = m_currentCalibrationPH.m_curve_Gain.mc_C2, C3 = m_currentCalibrationPH.m_curve_Gain.mc_C3, C4 = m_currentCalibrationPH.m_curve_Gain.mc_C4 };

                AnalyteCalibration AnalyteCal = new AnalyteCalibration
                {
                    AnalyteName = "pH",
                    WhenCalibrated = DateTime.FromOADate(m_currentCalibrationO2.CalibrationDate),
                    GainEquation = GainEq,
                    OffsetValues = OffSetInt,
                    TargetEmissionValue = m_currentCalibrationPH.TargetEmission,
                    LedValues = LedList,
                    LedStatusValues = LedStatusList,
                    CalibrationEmissionValues = EmissionList,
                    IntialReferenceDeltaValues = InitialReferenceList
                };

                ret.Add(AnalyteCal.AnalyteName, AnalyteCal);
            }
            // Returns an empty dictionary when no record is marked done.
            return ret;
        }

        /// <summary>
        /// Parses one block that follows its type code and returns a new record. Type is used only
        /// to choose the O2 default for CalibrationValue. Parsing also overwrites _NumRows and
        /// _NumColumns, so the grid shape follows the most recently parsed block.
        /// </summary>
        private CalibrationInfo96 LoadCalibrationInfo(XFDBinaryReader _Reader, long Type)
        {
            CalibrationInfo96 SaveType = new CalibrationInfo96();

            // Versions above 1.1 store the well and channel counts; older streams imply 96 wells
            // and 12 channels.
            if(_VersionNumber > 1.1)
            {
                SaveType.NumWells = (long)_Reader.ReadInt32();
                SaveType.NumChannels = (long)_Reader.ReadInt32();
            }
            else
            {
                SaveType.NumWells = 96;
                SaveType.NumChannels = 12;
            }

            // Zero counts pass this check and produce empty per-well lists; only negative counts
            // are rejected.
            if (SaveType.NumWells < 0 || SaveType.NumChannels < 0)
            {
                throw new InvalidDataException("Invalid well or channel count in calibration data.");
            }

            // Only a count of exactly 24 selects a 4 by 6 grid. Every other count, 96 included,
            // selects 8 by 12, and GetDictionary walks rows times columns entries of each list.
            if (SaveType.NumWells == 24)
            {
                this._NumRows = 4;
                this._NumColumns = 6;
            }
            else
            {
                this._NumRows = 8;
                this._NumColumns = 12;
            }

            //Initialize Lists
            SaveType.InitialReferenceDelta = new List<long>();
            SaveType.CalibrationLedLevels = new List<long>();
            SaveType.ValidCalibration = new List<bool>();
            SaveType.CalibEmissions = new List<double>();
            SaveType.CalibGains = new List<double>();
            SaveType.Offset = new List<long>();
            SaveType.CalibrationAutoZero = new List<long>();

            // Per well, the reference delta and LED level are interleaved in the stream rather
            // than stored as two separate runs.
            for (int i = 0; i < SaveType.NumWells; i++)
            {
                SaveType.InitialReferenceDelta.Add((long)_Reader.ReadInt32());
                SaveType.CalibrationLedLevels.Add((long)_Reader.ReadInt32());
            }

            // One auto-zero value per channel, not per well.
            for (int i = 0; i < SaveType.NumChannels; i++)
            {
                SaveType.CalibrationAutoZero.Add((long)_Reader.ReadInt32());
            }

            // Each well's record is read as flag, emission, offset, gain, in that order.
            for (int i = 0; i < SaveType.NumWells; i++)
            {
                bool valid = _Reader.ReadBoolean();
                double emission = _Reader.ReadDouble();
                // An emission of exactly zero marks the well invalid whatever its stored flag
                // says.
                if (emission == 0.0)
                {
                    valid = false;
                }
                SaveType.ValidCalibration.Add(valid);
                SaveType.CalibEmissions.Add(emission);
                SaveType.Offset.Add(_Reader.ReadInt32());
                SaveType.CalibGains.Add(_Reader.ReadDouble());
            }

            // Pads auto-zero with zeros to the well count so it can be indexed per well; 12
            // channels and 96 wells adds 84 zeros. When channels outnumber wells, nothing is
            // removed.
            while (SaveType.CalibrationAutoZero.Count < SaveType.NumWells)
            {
                SaveType.CalibrationAutoZero.Add(0L);
            }

            SaveType.CalibrationDate = _Reader.ReadDouble();

            // InitDone is set only when the block is marked done; otherwise it keeps the value
            // CalibrationInfo96 gives it.
            SaveType.CalibrationDone = _Reader.ReadBoolean();
            if (SaveType.CalibrationDone)
            {
                SaveType.InitDone = true;
            }

            SaveType.TargetEmission = _Reader.ReadDouble();
            SaveType.TargetDarkCurrent = _Reader.ReadInt32();


            // This second validity pass needs TargetEmission, so it runs after that value is read.
            // A well more than 2 percent off target is marked invalid; target 1000 accepts 980 to
            // 1020. With a zero target every well ends invalid, since nonzero emissions give an
            // infinite ratio and zero emissions were already cleared.
            for (int i = 0; i < SaveType.NumWells; i++)
            {
                if (Math.Abs((SaveType.CalibEmissions[i] - SaveType.TargetEmission) / SaveType.TargetEmission * 100.0) > 2.0)
                {
                    SaveType.ValidCalibration[i] = false;
                }
            }

            // Two fixed-length 256-character fields are read and discarded to reach the gain
            // curve.
            _ = _Reader.ReadChars(256);
            _ = _Reader.ReadChars(256);

            // Four gain-curve coefficients, always present regardless of version.
            SaveType.m_curve_Gain.mc_C1 = _Reader.ReadDouble();
            SaveType.m_curve_Gain.mc_C2 = _Reader.ReadDouble();
            SaveType.m_curve_Gain.mc_C3 = _Reader.ReadDouble();
            SaveType.m_curve_Gain.mc_C4 = _Reader.ReadDouble();

            SaveType.CalibrationValue = _Reader.ReadDouble();

            // Only O2 blocks with a stored zero receive the fixed 153.4; other types keep zero.
            if ((Type == 0L) && (SaveType.CalibrationValue == 0.0))
            {
                SaveType.CalibrationValue = 153.4;
            }

            // Versions above 1.0 add the direct and leak curves, and versions above 1.3 also add
            // the gain Ksv curve. On older streams these curves stay as CalibrationInfo96
            // initialises them.
            if (_VersionNumber > 1.0)
            {
                SaveType.m_curve_DirectKsv.mc_C1 = _Reader.ReadDouble();
                SaveType.m_curve_DirectKsv.mc_C2 = _Reader.ReadDouble();
                SaveType.m_curve_DirectKsv.mc_C3 = _Reader.ReadDouble();
                SaveType.m_curve_DirectKsv.mc_C4 = _Reader.ReadDouble();

                SaveType.m_leak_Correction.mc_C1 = _Reader.ReadDouble();
                SaveType.m_leak_Correction.mc_C2 = _Reader.ReadDouble();
                SaveType.m_leak_Correction.mc_C3 = _Reader.ReadDouble();
                SaveType.m_leak_Correction.mc_C4 = _Reader.ReadDouble();
            }

            if (_VersionNumber > 1.3)
            {
                SaveType.m_curve_GainKsv.mc_C1 = _Reader.ReadDouble();
                SaveType.m_curve_GainKsv.mc_C2 = _Reader.ReadDouble();
                SaveType.m_curve_GainKsv.mc_C3 = _Reader.ReadDouble();
                SaveType.m_curve_GainKsv.mc_C4 = _Reader.ReadDouble();
            }

            return SaveType;
        }

        /// <summary>
        /// Builds a placeholder record without reading the stream. Type 1, pH, copies its counts
        /// and date from the O2 record; Type 0, O2, copies them from the pH record. The source
        /// record must already be assigned, so Import calls this only after loading the other type.
        /// </summary>
        private CalibrationInfo96 LoadDummyCalibrationInfo(XFDBinaryReader _Reader, long Type)
        {
            CalibrationInfo96 SaveType = new CalibrationInfo96();

            if (Type == 1L)
            {
                SaveType.NumWells = this.m_currentCalibrationO2.NumWells;
                SaveType.NumChannels = this.m_currentCalibrationO2.NumChannels;
            }
            else if (Type == 0L)
            {
                SaveType.NumWells = this.m_currentCalibrationPH.NumWells;
                SaveType.NumChannels = this.m_currentCalibrationPH.NumWells;
            }

            // The grid shape is overwritten again, here from the source record's well count.
            if (SaveType.NumWells == 24)
            {
                this._NumRows = 4;
                this._NumColumns = 6;
            }
            else
            {
                this._NumRows = 8;
                this._NumColumns = 12;
            }

            //Initialize Lists
            List<long> temp1 = new List<long>();
            // temp1, temp2 and temp3 are well-count templates of zeros, zero doubles and false
            // flags. AddRange copies their elements, so the target lists do not share storage with
            // them.
            for (int i = 0; i < SaveType.NumWells; i++)
            {
                temp1.Add(0L);
            }

            List<double> temp2 = new List<double>();
            for (int i = 0; i < SaveType.NumWells; i++)
            {
                temp2.Add(0.0);
            }

            List<bool> temp3 = new List<bool>();
            for (int i = 0; i < SaveType.NumWells; i++)
            {
                temp3.Add(false);
            }



            // The constructor argument only reserves capacity; AddRange supplies the entries that
            // the index setters below rely on.
            SaveType.InitialReferenceDelta = new List<long>((int)SaveType.NumWells);
            SaveType.InitialReferenceDelta.AddRange(temp1);

            SaveType.CalibrationLedLevels = new List<long>((int)SaveType.NumWells);
            SaveType.CalibrationLedLevels.AddRange(temp1);

            SaveType.ValidCalibration = new List<bool>((int)SaveType.NumWells);
            SaveType.ValidCalibration.AddRange(temp3);

            SaveType.CalibEmissions = new List<double>((int)SaveType.NumWells);
            SaveType.CalibEmissions.AddRange(temp2);

            SaveType.CalibGains = new List<double>((int)SaveType.NumWells);
            SaveType.CalibGains.AddRange(temp2);

            SaveType.Offset = new List<long>((int)SaveType.NumWells);
            SaveType.Offset.AddRange(temp1);

            // Auto-zero also receives well-count entries from temp1, not channel-count entries.
            SaveType.CalibrationAutoZero = new List<long>((int)SaveType.NumChannels);
            SaveType.CalibrationAutoZero.AddRange(temp1);

            // List index setters only replace existing entries, so these loops depend on the
            // AddRange calls above.
            for (int i = 0; i < SaveType.NumWells; i++)
            {
                SaveType.InitialReferenceDelta[i] = 0;
                SaveType.CalibrationLedLevels[i] = 0;
            }

            for (int i = 0; i < SaveType.NumChannels; i++)
            {
                SaveType.CalibrationAutoZero[i] = 0;
            }

            // Emissions and gains become 1.0 while every valid flag stays false.
            for (int i = 0; i < SaveType.NumWells; i++)
            {
                SaveType.ValidCalibration[i] = false;
                SaveType.CalibEmissions[i] = 1.0;
                SaveType.Offset[i] = 0;
                SaveType.CalibGains[i] = 1.0;
            }

            // The date is copied from the same source record as the counts.
            if (Type == 1L)
            {
                SaveType.CalibrationDate = this.m_currentCalibrationO2.CalibrationDate;
            }
            else if (Type == 0L)
            {
                SaveType.CalibrationDate = this.m_currentCalibrationPH.CalibrationDate;
            }

            // Marked done so that GetDictionary emits an entry for the placeholder.
            SaveType.CalibrationDone = true;
            SaveType.InitDone = true;


            // A target of 1 paired with emissions of 1.0 gives a zero difference in the tolerance
            // test, but the false flags still fail every well.
            SaveType.TargetEmission = 1;
            SaveType.TargetDarkCurrent = 1;


            SaveType.m_curve_Gain.mc_C1 = 0;
            SaveType.m_curve_Gain.mc_C2 = 0;
            SaveType.m_curve_Gain.mc_C3 = 0;
            SaveType.m_curve_Gain.mc_C4 = 0;

            // Each placeholder type gets its own fixed CalibrationValue.
            if (Type == 1L)
            {
                SaveType.CalibrationValue = 7.4;
            }
            else if (Type == 0L)            {
                SaveType.CalibrationValue = 153.4;
            }

            // All remaining curves are zeroed whatever the stream version.
            SaveType.m_curve_DirectKsv.mc_C1 = 0;
            SaveType.m_curve_DirectKsv.mc_C2 = 0;
            SaveType.m_curve_DirectKsv.mc_C3 = 0;
            SaveType.m_curve_DirectKsv.mc_C4 = 0;

            SaveType.m_leak_Correction.mc_C1 = 0;
            SaveType.m_leak_Correction.mc_C2 = 0;
            SaveType.m_leak_Correction.mc_C3 = 0;
            SaveType.m_leak_Correction.mc_C4 = 0;

            SaveType.m_curve_GainKsv.mc_C1 = 0;
            SaveType.m_curve_GainKsv.mc_C2 = 0;
            SaveType.m_curve_GainKsv.mc_C3 = 0;
            SaveType.m_curve_GainKsv.mc_C4 = 0;

            // The caller stores the result in the field for the type that was passed in.
            return SaveType;
        }
        #endregion
    }
}
