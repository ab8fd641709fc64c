/*
 * Reads one binary calibration block from an XFDBinaryReader into per-sensor records (O2, pH and
 * CO2) and turns the O2 and pH records into AnalyteCalibration entries keyed by analyte name.
 * Import reads a magic number and a format version, and every later field is read or skipped
 * according to that version, so the stream position depends on each version threshold matching the
 * file exactly. LoadCalibrationInfo fills each sensor record from the stream. For an O2-only file,
 * LoadDummyCalibrationInfo then builds a placeholder pH record that copies shared settings from
 * the O2 record already loaded. GetDictionary must run after Import, because it reads those
 * records, the gain curves and the validity thresholds that Import sets.
 */
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain;
using System;
using System.Collections.Generic;
using System.IO;

namespace Xfe.Services.XfdImport
{
    /// <summary>
    /// Holds all decoded state in public fields, and one instance carries one import. A second
    /// Import overwrites only the records and curves that the new file's calibration type and
    /// version reach; all others keep their earlier values.
    /// </summary>
    public class XFD24Calibration
    {
        public XFD24Calibration()
        { }

        /// <summary>
        /// Set from the first Int32 of the block. Import stores it as read and does not branch on
        /// it.
        /// </summary>
        public int _MagicNumber = 0;
        /// <summary>
        /// Every conditional read in Import and LoadCalibrationInfo compares against this value, so
        /// a wrong version misaligns every later read.
        /// </summary>
        public double _VersionNumber = 0;
        /// <summary>
        /// The records are created here, so GetDictionary can test CalibrationDone on them even
        /// when Import returned before loading any of them.
        /// </summary>
        public CalibrationInfo24 m_currentCalibrationO2 = new CalibrationInfo24();
        public CalibrationInfo24 m_currentCalibrationPH = new CalibrationInfo24();
        public CalibrationInfo24 m_currentCalibrationCO2 = new CalibrationInfo24();

        /// <summary>
        /// Each sensor has a ratio, a value and a gain curve. LoadCalibrationInfo replaces these
        /// fields with new instances at its end, so a reference taken before an import does not
        /// follow the new values.
        /// </summary>
        public MasterCurve m_masterPH_Ratio = new MasterCurve();
        public MasterCurve m_masterPH_PH = new MasterCurve();
        public MasterCurve m_masterPH_Gain = new MasterCurve();

        public MasterCurve m_masterO2_Ratio = new MasterCurve();
        public MasterCurve m_masterO2_O2 = new MasterCurve();
        public MasterCurve m_masterO2_Gain = new MasterCurve();

        public MasterCurve m_masterCO2_Ratio = new MasterCurve();
        public MasterCurve m_masterCO2_CO2 = new MasterCurve();
        public MasterCurve m_masterCO2_Gain = new MasterCurve();  
        /// <summary>
        /// LoadCalibrationInfo fills these extra curves in place, member by member, and only for
        /// newer versions. They are not replaced, so values from an earlier import remain when a
        /// later file is older.
        /// </summary>
        public MasterCurve m_masterO2_Gain_Power = new MasterCurve();
        public MasterCurve m_masterO2_Gain_Ksv = new MasterCurve();
        public MasterCurve m_masterO2_Gain_CFit = new MasterCurve();
        public MasterCurve m_masterO2_Level_Ksv = new MasterCurve();
        public MasterCurve m_masterCO2_Level_Log = new MasterCurve();
        public MasterCurve m_masterO2_Leak_Correction = new MasterCurve();
        /// <summary>
        /// Emission tolerance fractions. Import resets them to 0.20 and 0.30 and overwrites them
        /// from version 1.9, and GetDictionary grades wells with validity1 only.
        /// </summary>
        public double validity1;
        public double validity2;

        /// <summary>
        /// Consumes the calibration block from the reader's current position and returns false on
        /// both the early and the full path. A well count outside 0..24 in any sensor record ends
        /// the read with InvalidDataException, and records loaded before that point stay loaded.
        /// </summary>
        public bool Import(XFDBinaryReader _Reader)
        {
            // The magic number and the version take the first 12 bytes, an Int32 followed by a
            // double.
            _MagicNumber = _Reader.ReadInt32();
            _VersionNumber = _Reader.ReadDouble();
            // Files below 1.3 have only a legacy header. The method reads the 1.1 and 1.2 blocks
            // and returns before any sensor record, so every record keeps its earlier state. For
            // example, a 1.25 file reads both blocks and a 1.15 file reads only the first.
            if (_VersionNumber < 1.3)
            {
                if (_VersionNumber >= 1.1)
                {
                    // Each key point takes an Int32 and two Singles. The count from the file sets
                    // how many are consumed, and a zero or negative count consumes none.
                    long lCalibKeyCombination =  _Reader.ReadInt32(); // lCalibKeyCombination
                    long nbKeyPoints = _Reader.ReadInt32();
                    for (int j = 0; j < nbKeyPoints; j++)
                    {
                        int keyPointRow = _Reader.ReadInt32(); // m_KeyPointSalt[j].row
                        float keyPointX = _Reader.ReadSingle(); // m_KeyPointSalt[j].x
                        float keyPointY = _Reader.ReadSingle(); // m_KeyPointSalt[j].y
                    }
                    // A fixed 256-byte field and a double close the 1.1 block, so the reader ends
                    // exactly after it.
                    _Reader.ReadBytes(256); // m_PlateName[256] 
                    double plateOffset = _Reader.ReadDouble();
                }

                // Three Int32 values and two Singles are consumed in this order.
                if (_VersionNumber >= 1.2)
                {
                    
                    int nbFrequencies= _Reader.ReadInt32();  //m_NumFrequencies
                    int nbReps= _Reader.ReadInt32(); //m.Numreps
                    int nbRefPlanes= _Reader.ReadInt32();
                    float stdDev= _Reader.ReadSingle();
                    float ampFlux= _Reader.ReadSingle();
                }

                // Legacy files stop here, because none of the calibration type or sensor data
                // below exists in them.
                return false;
            }

            

            // Selects which sensor records follow and in what order. Type 0 gives O2 then a
            // placeholder pH, 1 gives pH, 2 gives O2 then pH, 3 gives CO2, and 4 gives O2, pH and
            // CO2; CO2 is read only from version 3.6. Any other value loads no record, and the
            // reader moves straight on to the trailing settings.
            long CalibrationType_1_is_O2 = _Reader.ReadInt32();
            if (CalibrationType_1_is_O2 == 0 || CalibrationType_1_is_O2 == 2 || CalibrationType_1_is_O2 == 4) //O2 or O2_and_CO2 or O2_PH_and_CO2
            {
                // The O2 record comes first in the stream, so it has to be read before the pH
                // record.
                LoadCalibrationInfo(ref m_currentCalibrationO2, 0, _Reader, _VersionNumber);
            }

            // The placeholder has to be built after the O2 record is loaded, because with type 1
            // it copies the O2 date, temperatures, chamber volume, plate name and cartridge lot.
            if (CalibrationType_1_is_O2 == 0) // +O2
            {
                LoadDummyCalibrationInfo(ref m_currentCalibrationPH, 1,  24);
            }

            // For types 2 and 4 the pH record follows the O2 record directly in the stream.
            if (CalibrationType_1_is_O2 == 1 || CalibrationType_1_is_O2 == 2 || CalibrationType_1_is_O2 == 4) //PH or O2_and_CO2 or O2_PH_and_CO2
            {
                LoadCalibrationInfo(ref m_currentCalibrationPH, 1, _Reader, _VersionNumber);
            }

            // Stream order is O2, pH, CO2, and reading out of that order would misalign all three
            // records. A file at exactly 3.6 reads the CO2 record here, but it skips the CO2 heat
            // fields further down, which need a version above 3.6.
            if (_VersionNumber >= 3.6)
            {
                if (CalibrationType_1_is_O2 == 3 || CalibrationType_1_is_O2 == 4) //CO2 or o2_PH_and_CO2
                {
                    LoadCalibrationInfo(ref m_currentCalibrationCO2, 3, _Reader, _VersionNumber);
                }
            }
            // These reference values are consumed to advance the reader and are not stored in any
            // field.
            if (_VersionNumber >= 1.8)
            {
                double dFirstReferenceValue =  _Reader.ReadDouble();
                double dFirstReferencedE2PO2Value =  _Reader.ReadDouble(); // in m_currentCalibrationPH
                double dFirstReferenceSalt =  _Reader.ReadDouble();
                long firstRefRow = _Reader.ReadInt32();
                long firstRefCol = _Reader.ReadInt32();
                bool bUseLevelForCalib =  _Reader.ReadBOOL();
            }

            // validity check
            validity1 = 0.20; // default values
            validity2 = 0.30;
            // From 1.9 the file values replace the defaults. For example, with validity1 read as
            // 0.15 and a target emission of 1000, GetDictionary accepts wells within 150 of the
            // target.
            if (_VersionNumber >= 1.9)
            {
                validity1 = _Reader.ReadDouble(); // m_validity1 in m_currentCalibrationO2
                validity2 = _Reader.ReadDouble(); // m_validity2 in m_currentCalibrationO2
                // The thresholds mix > and >=. A 2.5 file carries this normalisation field but not
                // the cell type, which needs a version above 2.5.
                if (_VersionNumber > 2.4)
                {
                    long iNormMeth =  _Reader.ReadInt32(); // calibration has been normalized m_iSalt
                }
            }

            if (_VersionNumber > 2.5)
            {
                long cellType =  _Reader.ReadInt32();
            }

            // Fourteen fixed-width values in exactly this order. ReadBOOL is a method of the
            // reader itself, so its width is whatever XFDBinaryReader defines, and any change here
            // must keep the file's order.
            if (_VersionNumber > 2.6)
            {
                float c_o2_gain_threshold =  _Reader.ReadSingle();
                long proporityIsGasThreshold =  _Reader.ReadInt32();
                bool c_o2_gain_applyThreshold =  _Reader.ReadBOOL();
                float c_co2_gain_threshold =  _Reader.ReadSingle();
                bool c_co2_gain_applyThreshold =  _Reader.ReadBOOL();
                float c_co2_gain_ph_threshold =  _Reader.ReadSingle();
                bool c_co2_gain_ph_applyThreshold =  _Reader.ReadBOOL();
                float c_pH_gain_threshold =  _Reader.ReadSingle();
                double mc_pH_matrixHigh_C1 =  _Reader.ReadDouble();
                double mc_pH_matrixHigh_C2 =  _Reader.ReadDouble();
                double mc_pH_matrixHigh_C3 =  _Reader.ReadDouble();
                double mc_pH_matrixHigh_C4 =  _Reader.ReadDouble();
                bool c_pH_matrixHigh_applyThreshold =  _Reader.ReadBOOL();
                float c_pH_matrixHigh_threshold =  _Reader.ReadSingle();
            }

            if (_VersionNumber > 2.7)
            {
                bool c_o2_handlingAbnormalCalib =  _Reader.ReadBOOL();
            }

            if (_VersionNumber > 2.8)
            {
                bool extractLinFit =  _Reader.ReadBOOL();
            }

            if (_VersionNumber > 2.9)
            {
                float co2GainTemperatureThreshold =  _Reader.ReadSingle();
            }

            // Each step from here on only appends fields after the earlier ones. A newer file
            // therefore still passes every older block first, in order.
            if (_VersionNumber > 3.1)
            {
                long miniCalibType =  _Reader.ReadInt32();
            }

            if (_VersionNumber > 3.2)
            {
                double dQueryTemperature =  _Reader.ReadDouble();
                double dNormFactor =  _Reader.ReadDouble();
            }

            if (_VersionNumber > 3.6)
            {
                double dCO2HeatShoot =  _Reader.ReadDouble();
                double dCO2HeatRatio =  _Reader.ReadDouble();
                double dCO2Ampl =  _Reader.ReadDouble();
            }

            if (_VersionNumber > 3.8)
            {
                double dTargetCO2HeatRatio =  _Reader.ReadDouble();
            }

            if (_VersionNumber > 3.9)
            {
                bool bPH_Check4B =  _Reader.ReadBOOL();
                float fPhEmissionThreshold =  _Reader.ReadSingle();
            }

            if (_VersionNumber > 4.0)
            {
                bool bRecalib =  _Reader.ReadBOOL();
            }

            // Five scale doubles are consumed here, then the steps above 4.2 and 4.3 add their
            // fields after them.
            if (_VersionNumber > 4.1)
            {
                
                double mc_ScaleSaltlevP = _Reader.ReadDouble(); //m_ScaleSaltlevP in m_currentCalibrationO2
                double mc_ScaleTargetEmission = _Reader.ReadDouble(); //m_ScaleTargetEmission
                double mc_ScaleFixedDye = _Reader.ReadDouble(); //m_ScaleFixedDye                
                double mc_ScaleCo2GainP = _Reader.ReadDouble(); //m_ScaleCo2GainP
                double mc_ScaleO2GainP = _Reader.ReadDouble(); //m_ScaleO2GainP
            }

            if (_VersionNumber > 4.2)
            {
                double mc_ScaleCo2GainPH = _Reader.ReadDouble();
                double mc_ScaleCo2CO2Threshold = _Reader.ReadDouble();
            }

            if (_VersionNumber > 4.3)
            {
                bool bPH_ignoreFailEmission =  _Reader.ReadBOOL();                
            }

            // At this point the reader sits just past the whole block, and the sensor records and
            // curves hold the decoded data.
            return false;
        }

        /// <summary>
        /// Reads one sensor record into CurrentCalibration, and its three main curves into the
        /// fields that calibType selects (0, 1 or 3, as mapped by the switch at the end). The
        /// record is passed by ref, so the assignments reach the caller's field. Layout in the
        /// stream: well count, per-well delta and LED pairs, eight auto-zero values, a per-well
        /// calibration block, record-wide values, curves, then version-dependent extras. Widths are
        /// Single below 1.6 and double from 1.6.
        /// </summary>
        private void LoadCalibrationInfo(ref CalibrationInfo24 CurrentCalibration, int calibType, XFDBinaryReader _Reader, double dVersionNumber)
        {
            // The count is bounded to 0..24 before any list is sized from it. A count of 0 is
            // accepted and gives empty per-well lists. GetDictionary, however, indexes 24 wells of
            // any done record, and fewer entries make it throw ArgumentOutOfRangeException.
            int iNum = _Reader.ReadInt32();
            if (iNum < 0 || iNum > 24)
            {
                throw new InvalidDataException("Invalid number of calibration wells: " + iNum);
            }

            // Zero-filled templates let each list below be indexed by well. AddRange copies the
            // elements, so clearing and reusing tempArray later leaves the lists already filled
            // unchanged.
            List<long> tempArray = new List<long>();
            for (int i = 0; i < iNum; i++)
            {
                tempArray.Add(0);
            }

            List<double> tempArrayDouble = new List<double>();
            for (int i = 0; i < iNum; i++)
            {
                tempArrayDouble.Add(.0);
            }

            CurrentCalibration.InitialReferenceDelta = new List<long>(iNum);
            CurrentCalibration.InitialReferenceDelta.AddRange(tempArray);

            CurrentCalibration.CalibrationLedLevels = new List<long>(iNum);
            CurrentCalibration.CalibrationLedLevels.AddRange(tempArray);

            CurrentCalibration.FactoryGain = new List<double>(iNum);
            CurrentCalibration.FactoryGain.AddRange(tempArrayDouble);

            // Auto-zero always has eight entries, whatever the well count.
            tempArray.Clear();
            for (int i = 0; i < 8; i++)
            {
                tempArray.Add(0);
            }

            CurrentCalibration.CalibrationAutoZero = new List<long>(8);
            CurrentCalibration.CalibrationAutoZero.AddRange(tempArray);

            // Delta and LED level alternate per well in the stream: well 0's delta, well 0's LED,
            // then well 1's delta, and so on. Reading all deltas first would pair the wrong
            // values.
            for (int i = 0; i < iNum; i++)
            {
                CurrentCalibration.InitialReferenceDelta[i] = _Reader.ReadInt32();
                CurrentCalibration.CalibrationLedLevels[i] = _Reader.ReadInt32();
            }

            for (int i = 0; i < 8; i++)
            {
                CurrentCalibration.CalibrationAutoZero[i] = _Reader.ReadInt32();
            }

            // Refilled to iNum zeros for the Offset list, because the auto-zero fill left it with
            // eight entries.
            tempArray.Clear();
            for (int i = 0; i < iNum; i++)
            {
                tempArray.Add(0);
            }

            List<bool> tempArrayBool = new List<bool>();
            for (int i = 0; i < iNum; i++)
            {
                tempArrayBool.Add(false);
            }

            // Every per-well list is given exactly iNum zeros first, so the indexed writes in the
            // loop below stay in range.
            CurrentCalibration.CALCON1 = new List<double>(iNum);
            CurrentCalibration.CALCON1.AddRange(tempArrayDouble);

            CurrentCalibration.CALCON2 = new List<double>(iNum);
            CurrentCalibration.CALCON2.AddRange(tempArrayDouble);

            CurrentCalibration.FirstRatio = new List<double>(iNum);
            CurrentCalibration.FirstRatio.AddRange(tempArrayDouble);

            CurrentCalibration.SecondRatio = new List<double>(iNum);
            CurrentCalibration.SecondRatio.AddRange(tempArrayDouble);

            CurrentCalibration.ValidCalibration = new List<bool>(iNum);
            CurrentCalibration.ValidCalibration.AddRange(tempArrayBool);

            CurrentCalibration.CalibEmissions2 = new List<double>(iNum);
            CurrentCalibration.CalibEmissions2.AddRange(tempArrayDouble);

            CurrentCalibration.CalibEmissions1 = new List<double>(iNum);
            CurrentCalibration.CalibEmissions1.AddRange(tempArrayDouble);

            CurrentCalibration.Offset = new List<Int64>(iNum);
            CurrentCalibration.Offset.AddRange(tempArray);

            // The per-well block grows with the version. Below 1.6 it holds four Singles. From 1.6
            // it holds four doubles, plus a validity flag from 1.7, the second emission from 1.9,
            // the first emission from 3.1 and an Int32 offset from 3.4. For example, a 3.2 file
            // reads four doubles, one Boolean and two more doubles per well.
            for (int i = 0; i < iNum; i++)
            {
                if (dVersionNumber < 1.6)
                {
                    float fCalCon = _Reader.ReadSingle();
                    CurrentCalibration.CALCON1[i] = fCalCon;
                    fCalCon = _Reader.ReadSingle();
                    CurrentCalibration.CALCON2[i] = fCalCon;
                    fCalCon = _Reader.ReadSingle();
                    CurrentCalibration.FirstRatio[i] = fCalCon;
                    fCalCon = _Reader.ReadSingle();
                    CurrentCalibration.SecondRatio[i] = fCalCon;
                    // Older files have no per-well flag, so every well counts as valid and no
                    // offset applies.
                    CurrentCalibration.ValidCalibration[i] = true;
                    CurrentCalibration.Offset[i] = 0;
                }
                else
                {
                    CurrentCalibration.CALCON1[i] = _Reader.ReadDouble();
                    CurrentCalibration.CALCON2[i] = _Reader.ReadDouble();
                    CurrentCalibration.FirstRatio[i] = _Reader.ReadDouble();
                    CurrentCalibration.SecondRatio[i] = _Reader.ReadDouble();
                    CurrentCalibration.ValidCalibration[i] = true;
                    CurrentCalibration.Offset[i] = 0;
                    if (dVersionNumber >= 1.7)
                    {
                        // Replaces the default of true set just above. Files below 1.7 keep the
                        // default.
                        CurrentCalibration.ValidCalibration[i] = _Reader.ReadBoolean();
                    }

                    if (dVersionNumber >= 1.9)
                    {
                        CurrentCalibration.CalibEmissions2[i] = _Reader.ReadDouble();
                    }

                    if (dVersionNumber >= 3.1)
                    {
                        CurrentCalibration.CalibEmissions1[i] = _Reader.ReadDouble();
                    }

                    if (dVersionNumber >= 3.4)
                    {
                        CurrentCalibration.Offset[i] = _Reader.ReadInt32();
                    }
                }
            }

            // The record-wide calibration and master values follow all wells, with the same
            // Single-or-double switch at 1.6.
            if (dVersionNumber < 1.6)
            {
                float fCalVal = _Reader.ReadSingle();
                
                CurrentCalibration.CalibrationValue1 = fCalVal;
                fCalVal = _Reader.ReadSingle();
                CurrentCalibration.CalibrationValue2 = fCalVal;


                fCalVal = _Reader.ReadSingle();
                
                CurrentCalibration.MasterValue1 = fCalVal;
                fCalVal = _Reader.ReadSingle();
                CurrentCalibration.MasterValue2 = fCalVal;
            }
            else
            {        
                CurrentCalibration.CalibrationValue1 = _Reader.ReadDouble();
                CurrentCalibration.CalibrationValue2 = _Reader.ReadDouble();

                
                CurrentCalibration.MasterValue1 = _Reader.ReadDouble();
                CurrentCalibration.MasterValue2 = _Reader.ReadDouble();
            }

            // Stored as read. GetDictionary converts it with DateTime.FromOADate, which throws
            // ArgumentException for values outside the OLE Automation date range.
            CurrentCalibration.CalibrationDate = _Reader.ReadDouble();
            // InitDone follows only a true flag; a false flag leaves InitDone as it was.
            CurrentCalibration.CalibrationDone = _Reader.ReadBoolean();
            if (CurrentCalibration.CalibrationDone)
            {
                CurrentCalibration.InitDone = true;
            }

            // Three new curves are built on each call, so the assignments at the end never share
            // instances between sensors.
            MasterCurve matrix1 = new MasterCurve();
            matrix1.mc_C1 = 0;
            matrix1.mc_C2 = 0;
            matrix1.mc_C3 = 0;
            matrix1.mc_C4 = 0;
            MasterCurve matrix2 = new MasterCurve();
            MasterCurve matrix3 = new MasterCurve();

            // Below 1.6 only two curves are stored, as Singles, and matrix3 keeps whatever values
            // MasterCurve's constructor gives it.
            if (dVersionNumber < 1.6)
            {
                float ff;
                ff = _Reader.ReadSingle();
                matrix1.mc_C1 = ff;
                ff = _Reader.ReadSingle();
                matrix1.mc_C2 = ff;
                ff = _Reader.ReadSingle();
                matrix1.mc_C3 = ff;
                ff = _Reader.ReadSingle();
                matrix1.mc_C4 = ff;
                ff = _Reader.ReadSingle();
                matrix2.mc_C1 = ff;
                ff = _Reader.ReadSingle();
                matrix2.mc_C2 = ff;
                ff = _Reader.ReadSingle();
                matrix2.mc_C3 = ff;
                ff = _Reader.ReadSingle();
                matrix2.mc_C4 = ff;
            }
            else
            {
                matrix1.mc_C1 = _Reader.ReadDouble();
                matrix1.mc_C2 = _Reader.ReadDouble();
                matrix1.mc_C3 = _Reader.ReadDouble();
                matrix1.mc_C4 = _Reader.ReadDouble();
                matrix2.mc_C1 = _Reader.ReadDouble();
                matrix2.mc_C2 = _Reader.ReadDouble();
                matrix2.mc_C3 = _Reader.ReadDouble();
                matrix2.mc_C4 = _Reader.ReadDouble();
                // The gain curve is present from 2.1. Older double-format files get an all-zero
                // gain curve.
                if (dVersionNumber >= 2.1)
                {
                    matrix3.mc_C1 = _Reader.ReadDouble();
                    matrix3.mc_C2 = _Reader.ReadDouble();
                    matrix3.mc_C3 = _Reader.ReadDouble();
                    matrix3.mc_C4 = _Reader.ReadDouble();
                    // For O2 records from 2.1 up to below 2.4, fixed coefficients replace the gain
                    // curve read from the file. The file values are still consumed first, so the
                    // reader stays aligned.
                    if (dVersionNumber < 2.4 && calibType == 0)
                    {
                        matrix3.mc_C1 = 0.0;
                        matrix3.mc_C2 = 0.0;
                        matrix3.mc_C3 = 0.0025;
                        matrix3.mc_C4 = -10.0;
                    }
                }
                else
                {
                    matrix3.mc_C1 = 0;
                    matrix3.mc_C2 = 0;
                    matrix3.mc_C3 = 0;
                    matrix3.mc_C4 = 0;
                }
            }
            // Temperature values exist from 1.5: Singles within the 1.5 range and doubles from
            // 1.6. Below 1.5 nothing is read here, and the record keeps its earlier values.
            if (dVersionNumber >= 1.5 && dVersionNumber < 1.6)
            {
                float fCalTemp = _Reader.ReadSingle();
                CurrentCalibration.CalibrationTemperature = fCalTemp;
                fCalTemp = _Reader.ReadSingle();
                CurrentCalibration.S1TempCoefficient = fCalTemp;
                fCalTemp = _Reader.ReadSingle();
                CurrentCalibration.S2TempCoefficient = fCalTemp;
            }

            if (dVersionNumber >= 1.6)
            {
                CurrentCalibration.CalibrationTemperature = _Reader.ReadDouble();
                CurrentCalibration.S1TempCoefficient = _Reader.ReadDouble();
                CurrentCalibration.S2TempCoefficient = _Reader.ReadDouble();
            }

            // Holds the single factory gain that files from 1.7 up to below 2.0 store once. It
            // stays 0 for files below 1.7.
            double tempDouble = .0;
            if (dVersionNumber >= 1.7)
            {
                CurrentCalibration.ChamberVolume = _Reader.ReadDouble();
                if (dVersionNumber < 2.0)
                {
                    tempDouble = _Reader.ReadDouble();
                }

                // TargetEmission is read only from 1.7. For older files, the emission copy further
                // down takes whatever value the record already held.
                CurrentCalibration.TargetEmission = _Reader.ReadDouble();
                CurrentCalibration.TargetDarkCurrent = _Reader.ReadInt32();
                CurrentCalibration.NumDataPoint = _Reader.ReadInt32();
                CurrentCalibration.StabilizationTime = _Reader.ReadInt32();
            }

            // From 2.0 each well has its own factory gain. Before that, one value applies to all
            // wells; for example, a 1.8 file that stores 2.5 gives 2.5 to every well.
            if (dVersionNumber >= 2.0)
            {
                for (int i = 0; i < iNum; i++)
                {
                    CurrentCalibration.FactoryGain[i] = _Reader.ReadDouble();
                }
            }
            else
            {
                for (int i = 0; i < iNum; i++)
                {
                    CurrentCalibration.FactoryGain[i] = tempDouble;
                }
            }

            // Files without per-well second emissions treat each well as exactly on target. With a
            // non-negative target, GetDictionary then grades each valid well Good, because the
            // difference is 0.
            if (dVersionNumber < 1.9)
            {
                for (int i = 0; i < iNum; i++)
                {
                    CurrentCalibration.CalibEmissions2[i] = CurrentCalibration.TargetEmission;
                }
            }

            // The first emission is absent before 3.1, so it is zeroed rather than left over from
            // a previous import.
            if (dVersionNumber < 3.1)
            {
                for (int i = 0; i < iNum; i++)
                {
                    CurrentCalibration.CalibEmissions1[i] = 0;
                }
            }

            // The method is 0 where the file has no such field.
            if (dVersionNumber >= 2.2)
            {
                CurrentCalibration.CalibrationMethod = _Reader.ReadInt32();
            }
            else
            {
                CurrentCalibration.CalibrationMethod = 0;
            }

            // Plate name and cartridge lot are fixed 256-character fields from 3.5, and
            // NullTrimmed turns each character array into the stored string. Below 3.5 the record
            // keeps its earlier strings.
            if (dVersionNumber >= 3.5)
            {
                char[] tempChar = new char[256];
                tempChar.Initialize();
                tempChar = _Reader.ReadChars(256);
                CurrentCalibration.PlateName = XFDBinaryReader.NullTrimmed(tempChar);
                
                tempChar.Initialize();
                tempChar = _Reader.ReadChars(256);
                CurrentCalibration.CartridgeLot = XFDBinaryReader.NullTrimmed(tempChar);
            }
            
            // Extra curves follow the plate fields, and only O2 (type 0) or CO2 (type 3) records
            // carry them. Each threshold is strict, so a 4.5 file has the Gain_Power and Gain_Ksv
            // curves but not Gain_CFit.
            if (dVersionNumber > 4.4 && calibType == 0)
            {
                m_masterO2_Gain_Power.mc_C1 = _Reader.ReadDouble();
                m_masterO2_Gain_Power.mc_C2 = _Reader.ReadDouble();
                m_masterO2_Gain_Power.mc_C3 = _Reader.ReadDouble();
                m_masterO2_Gain_Power.mc_C4 = _Reader.ReadDouble();
                m_masterO2_Gain_Ksv.mc_C1 = _Reader.ReadDouble();
                m_masterO2_Gain_Ksv.mc_C2 = _Reader.ReadDouble();
                m_masterO2_Gain_Ksv.mc_C3 = _Reader.ReadDouble();
                m_masterO2_Gain_Ksv.mc_C4 = _Reader.ReadDouble();
            }

            if (dVersionNumber > 4.5 && calibType == 0)
            {
                m_masterO2_Gain_CFit.mc_C1 = _Reader.ReadDouble();
                m_masterO2_Gain_CFit.mc_C2 = _Reader.ReadDouble();
                m_masterO2_Gain_CFit.mc_C3 = _Reader.ReadDouble();
                m_masterO2_Gain_CFit.mc_C4 = _Reader.ReadDouble();
            }

            if (dVersionNumber > 4.6 && calibType == 0)
            {
                m_masterO2_Level_Ksv.mc_C1 = _Reader.ReadDouble();
                m_masterO2_Level_Ksv.mc_C2 = _Reader.ReadDouble();
                m_masterO2_Level_Ksv.mc_C3 = _Reader.ReadDouble();
                m_masterO2_Level_Ksv.mc_C4 = _Reader.ReadDouble();
            }

            // Only a CO2 record above 4.7 carries this curve. An O2 record of the same version
            // skips it and goes on to the leak correction.
            if (dVersionNumber > 4.7 && calibType == 3)
            {
                m_masterCO2_Level_Log.mc_C1 = _Reader.ReadDouble();
                m_masterCO2_Level_Log.mc_C2 = _Reader.ReadDouble();
                m_masterCO2_Level_Log.mc_C3 = _Reader.ReadDouble();
                m_masterCO2_Level_Log.mc_C4 = _Reader.ReadDouble();
            }

            if (dVersionNumber > 4.8 && calibType == 0)
            {
                m_masterO2_Leak_Correction.mc_C1 = _Reader.ReadDouble();
                m_masterO2_Leak_Correction.mc_C2 = _Reader.ReadDouble();
                m_masterO2_Leak_Correction.mc_C3 = _Reader.ReadDouble();
                m_masterO2_Leak_Correction.mc_C4 = _Reader.ReadDouble();
            }

            // Publishes the three new curves to the sensor's fields. Any other calibType leaves
            // every curve field unchanged.
            switch (calibType)
            {
                case 0:
                    m_masterO2_Ratio = matrix1;
                    m_masterO2_O2 = matrix2;
                    m_masterO2_Gain = matrix3;
                    break;
                case 3:
                    m_masterCO2_Ratio = matrix1;
                    m_masterCO2_CO2 = matrix2;
                    m_masterCO2_Gain = matrix3;
                    break;
                case 1:
                    m_masterPH_Ratio = matrix1;
                    m_masterPH_PH = matrix2;
                    m_masterPH_Gain = matrix3;
                    break;
            }
        }

        /// <summary>
        /// Builds one entry for each of the O2 and pH records whose CalibrationDone is set, keyed
        /// by AnalyteName, and returns an empty dictionary when neither is done. Each record's
        /// first 24 wells are laid out as 4 rows of 6 in row-major order, so the well index is
        /// row*6+column; for example, row 2, column 3 is well 15.
        /// </summary>
        public Dictionary<string, AnalyteCalibration> GetDictionary()
        {
            Dictionary<string, AnalyteCalibration> dictionary = new Dictionary<string, AnalyteCalibration>();

            if (m_currentCalibrationO2.CalibrationDone)
            {
                // The auto-zero values become the entry's offsets. They were read as Int32, so the
                // cast to int keeps them intact.
                List<int> offsets = new List<int>();
                foreach (var curent in m_currentCalibrationO2.CalibrationAutoZero)
                {
                    offsets.Add((int)curent);
                }
                
                List<List<int>> outputLedVals = new List<List<int>>();
                List<List<MIRONO.Client.Domain.CalibrationQuality>> calibQual = new List<List<MIRONO.Client.Domain.CalibrationQuality>>();
                List<List<double>> calValues = new List<List<double>>();
                List<List<int>> initDelta = new List<List<int>>();

                // Running well index across both loops, advanced once per cell.
                int ledValueMatrixRow = 0;
                for (int u = 0; u < 4; u++)
                {
                    List<int> outputLedValsRow = new List<int>();
                    List<MIRONO.Client.Domain.CalibrationQuality> calibQualRow = new List<MIRONO.Client.Domain.CalibrationQuality>();
                    List<double> calValuesRow = new List<double>();
                    List<int> initDeltaRow = new List<int>();

                    for (int v = 0; v < 6; v++)
                    {
                        outputLedValsRow.Add((int)m_currentCalibrationO2.CalibrationLedLevels[ledValueMatrixRow]);
                        calValuesRow.Add(m_currentCalibrationO2.CalibEmissions2[ledValueMatrixRow]);
                        initDeltaRow.Add((int)m_currentCalibrationO2.InitialReferenceDelta[ledValueMatrixRow]);

                        // Grading uses only the absolute distance from the target and validity1.
                        // With a target of 1000 and validity1 of 0.20 the limit is 200, so an
                        // emission of 1150 (difference 150) is Good and one of 1250 (difference
                        // 250) is Bad.
                        var dDifferenceE2 =  (m_currentCalibrationO2.CalibEmissions2[ledValueMatrixRow] - m_currentCalibrationO2.TargetEmission);
                        var dDifferenceE2Min = m_currentCalibrationO2.TargetEmission * validity1;
                        var dDifferenceE2Max = m_currentCalibrationO2.TargetEmission * validity2;
                        var dRelativeDifferenceE2 = dDifferenceE2 / m_currentCalibrationO2.TargetEmission;


                        // A well whose ValidCalibration flag is false is graded Bad whatever its
                        // emission.
                        if ((Math.Abs(dDifferenceE2) <= dDifferenceE2Min) && m_currentCalibrationO2.ValidCalibration[ledValueMatrixRow])
                        {
                            calibQualRow.Add(MIRONO.Client.Domain.CalibrationQuality.Good);
                        }
                        else
                        {
                            calibQualRow.Add( MIRONO.Client.Domain.CalibrationQuality.Bad);
                        }
                        ledValueMatrixRow++;
                    }

                    outputLedVals.Add(outputLedValsRow);
                    calibQual.Add(calibQualRow);
                    calValues.Add(calValuesRow);
                    initDelta.Add(initDeltaRow);
                }

                // Built from the gain curve that LoadCalibrationInfo assigned for type 0,
                // including the fixed coefficients applied to older O2 files.
                var O2GainEquation = new GainEquation()
                {
                    C1 = m_masterO2_Gain.mc_C1,
                    C2 = m_masterO2_Gain.mc_C2,
                    C3 = m_masterO2_Gain.mc_C3,
                    C4 = m_masterO2_Gain.mc_C4
                };

                // Every list here is created by this call, so the entry does not alias the
                // record's own lists.
                AnalyteCalibration O2Analyte = new AnalyteCalibration()
                {
                    AnalyteName = "O2",
                    WhenCalibrated = DateTime.FromOADate(m_currentCalibrationO2.CalibrationDate),
                    GainEquation = O2GainEquation,
                    OffsetValues = offsets,
                    TargetEmissionValue = m_currentCalibrationO2.TargetEmission,
                    LedValues = outputLedVals,
                    LedStatusValues = calibQual,
                    CalibrationEmissionValues = calValues,
                    IntialReferenceDeltaValues = initDelta
                };
                
                // Add throws on a duplicate key, but each of the two keys is added at most once
                // per call.
                dictionary.Add(O2Analyte.AnalyteName, O2Analyte);
            }

            // The placeholder pH record built for O2-only files has CalibrationDone set, so a pH
            // entry with zero values is produced for such files as well. Its wells are all marked
            // invalid, so every well grades Bad.
            if (m_currentCalibrationPH.CalibrationDone)
            {
                // The pH entry repeats the O2 steps against the pH record and the pH gain curve;
                // the nested braces only scope the locals.
                List<int> offsets = new List<int>();
                foreach (var curent in m_currentCalibrationPH.CalibrationAutoZero)
                {
                    offsets.Add((int)curent);
                }

                {
                    List<List<int>> outputLedVals = new List<List<int>>();
                    {
                        List<List<MIRONO.Client.Domain.CalibrationQuality>> calibQual =
                            new List<List<MIRONO.Client.Domain.CalibrationQuality>>();
                        {
                            List<List<double>> calValues = new List<List<double>>();
                            {
                                List<List<int>> initDelta = new List<List<int>>();
                                {
                                    int ledValueMatrixRow = 0;
                                    for (int u = 0; u < 4; u++)
                                    {
                                        List<int> outputLedValsRow = new List<int>();
                                        List<MIRONO.Client.Domain.CalibrationQuality> calibQualRow = new List<MIRONO.Client.Domain.CalibrationQuality>();
                                        List<double> calValuesRow = new List<double>();
                                        List<int> initDeltaRow = new List<int>();

                                        for (int v = 0; v < 6; v++)
                                        {
                                            outputLedValsRow.Add((int)m_currentCalibrationPH.CalibrationLedLevels[ledValueMatrixRow]);
                                            calValuesRow.Add(m_currentCalibrationPH.CalibEmissions2[ledValueMatrixRow]);
                                            initDeltaRow.Add((int)m_currentCalibrationPH.InitialReferenceDelta[ledValueMatrixRow]);


                                            var dDifferenceE2 = (m_currentCalibrationPH.CalibEmissions2[ledValueMatrixRow] -
                                                                 m_currentCalibrationPH.TargetEmission);
                                            var dDifferenceE2Min = m_currentCalibrationPH.TargetEmission * validity1;
                                            var dDifferenceE2Max = m_currentCalibrationPH.TargetEmission * validity2;
                                            var dRelativeDifferenceE2 = dDifferenceE2 / m_currentCalibrationPH.TargetEmission;


                                            // Same rule as for O2, sharing validity1. A change to
                                            // the O2 grading needs the same change here to keep
                                            // the two entries consistent.
                                            if ((Math.Abs(dDifferenceE2) <= dDifferenceE2Min) && m_currentCalibrationPH.ValidCalibration[ledValueMatrixRow])
                                            {
                                                calibQualRow.Add(MIRONO.Client.Domain.CalibrationQuality.Good);
                                            }
                                            else
                                            {
                                                calibQualRow.Add(MIRONO.Client.Domain.CalibrationQuality.Bad);
                                            }
                                            ledValueMatrixRow++;
                                        }

                                        outputLedVals.Add(outputLedValsRow);
                                        calibQual.Add(calibQualRow);
                                        calValues.Add(calValuesRow);
                                        initDelta.Add(initDeltaRow);
                                    }

                                    {
                                        // For an O2-only file, this is the all-zero curve that
                                        // LoadDummyCalibrationInfo assigned.
                                        var pHGainEquation = new GainEquation()
                                        {
                                            C1 = m_masterPH_Gain.mc_C1,
                                            C2 = m_masterPH_Gain.mc_C2,
                                            C3 = m_masterPH_Gain.mc_C3,
                                            C4 = m_masterPH_Gain.mc_C4
                                        };

                                        {
                                            // For a placeholder pH entry, the date is the O2 date
                                            // that LoadDummyCalibrationInfo copied.
                                            AnalyteCalibration pl = new AnalyteCalibration()
                                            {
                                                AnalyteName = "pH",
                                                WhenCalibrated =
                                                    DateTime.FromOADate(m_currentCalibrationPH.CalibrationDate),
                                                GainEquation = pHGainEquation,
                                                OffsetValues = offsets,
                                                TargetEmissionValue = m_currentCalibrationPH.TargetEmission,
                                                LedValues = outputLedVals,
                                                LedStatusValues = calibQual,
                                                CalibrationEmissionValues = calValues,
                                                IntialReferenceDeltaValues = initDelta
                                            };

                                            dictionary.Add(pl.AnalyteName, pl);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Fills a record with NumWells zero-valued, invalid wells and sets CalibrationDone,
        /// reading nothing from the stream. Date, temperatures, chamber volume, plate name and
        /// cartridge lot are copied from the pH record for calibType 0 and from the O2 record for 1
        /// or 2. It installs zeroed main curves for 0, 1 or 3, and for 0 or 3 it also zeroes the
        /// extra curves in place. Import calls it with type 1 and 24 wells, after the O2 record is
        /// loaded.
        /// </summary>
        private void LoadDummyCalibrationInfo(ref CalibrationInfo24 CurrentCalibration, int calibType, int NumWells)
        {
            int iNum = NumWells;
            List<long> tempArray = new List<long>();
            for (int i = 0; i < iNum; i++)
            {
                tempArray.Add(0);
            }

            List<double> tempArrayDouble = new List<double>();
            for (int i = 0; i < iNum; i++)
            {
                tempArrayDouble.Add(.0);
            }

            // List setup mirrors LoadCalibrationInfo, with NumWells entries per well list and
            // eight auto-zero entries, so GetDictionary can index this record like a loaded one.
            CurrentCalibration.InitialReferenceDelta = new List<long>(iNum);
            CurrentCalibration.InitialReferenceDelta.AddRange(tempArray);

            CurrentCalibration.CalibrationLedLevels = new List<long>(iNum);
            CurrentCalibration.CalibrationLedLevels.AddRange(tempArray);

            CurrentCalibration.FactoryGain = new List<double>(iNum);
            CurrentCalibration.FactoryGain.AddRange(tempArrayDouble);

            tempArray.Clear();
            for (int i = 0; i < 8; i++)
            {
                tempArray.Add(0);
            }

            CurrentCalibration.CalibrationAutoZero = new List<long>(8);
            CurrentCalibration.CalibrationAutoZero.AddRange(tempArray);

            for (int i = 0; i < iNum; i++)
            {
                CurrentCalibration.InitialReferenceDelta[i] = 0;
                CurrentCalibration.CalibrationLedLevels[i] = 0;
            }

            for (int i = 0; i < 8; i++)
            {
                CurrentCalibration.CalibrationAutoZero[i] = 0;
            }

            tempArray.Clear();
            for (int i = 0; i < iNum; i++)
            {
                tempArray.Add(0);
            }

            List<bool> tempArrayBool = new List<bool>();
            for (int i = 0; i < iNum; i++)
            {
                tempArrayBool.Add(false);
            }

            CurrentCalibration.CALCON1 = new List<double>(iNum);
            CurrentCalibration.CALCON1.AddRange(tempArrayDouble);

            CurrentCalibration.CALCON2 = new List<double>(iNum);
            CurrentCalibration.CALCON2.AddRange(tempArrayDouble);

            CurrentCalibration.FirstRatio = new List<double>(iNum);
            CurrentCalibration.FirstRatio.AddRange(tempArrayDouble);

            CurrentCalibration.SecondRatio = new List<double>(iNum);
            CurrentCalibration.SecondRatio.AddRange(tempArrayDouble);

            CurrentCalibration.ValidCalibration = new List<bool>(iNum);
            CurrentCalibration.ValidCalibration.AddRange(tempArrayBool);

            CurrentCalibration.CalibEmissions2 = new List<double>(iNum);
            CurrentCalibration.CalibEmissions2.AddRange(tempArrayDouble);

            CurrentCalibration.CalibEmissions1 = new List<double>(iNum);
            CurrentCalibration.CalibEmissions1.AddRange(tempArrayDouble);

            CurrentCalibration.Offset = new List<Int64>(iNum);
            CurrentCalibration.Offset.AddRange(tempArray);

            // Each per-well value is set to zero, and each well is flagged invalid.
            for (int i = 0; i < iNum; i++)
            {
                
                CurrentCalibration.CALCON1[i] = .0;
                CurrentCalibration.CALCON2[i] = .0;
                CurrentCalibration.FirstRatio[i] = .0;
                CurrentCalibration.SecondRatio[i] = .0;
                // Placeholder wells are marked invalid, which GetDictionary grades as Bad.
                CurrentCalibration.ValidCalibration[i] = false;
                CurrentCalibration.Offset[i] = 0;
                CurrentCalibration.CalibEmissions2[i] = .0;
                CurrentCalibration.CalibEmissions1[i] = .0;
                CurrentCalibration.Offset[i] = 0;
            }

            CurrentCalibration.CalibrationValue1 = .0;
            CurrentCalibration.CalibrationValue2 = .0;

            CurrentCalibration.MasterValue1 = .0;
            CurrentCalibration.MasterValue2 = .0;

            // The source record has to be loaded before this runs, or the copied date is whatever
            // that record held earlier. For calibType 3 no date is copied.
            if (calibType == 0)
            {
                CurrentCalibration.CalibrationDate = m_currentCalibrationPH.CalibrationDate;
            }
            else if (calibType == 1)
            {
                CurrentCalibration.CalibrationDate = m_currentCalibrationO2.CalibrationDate;
            }
            else if (calibType == 2)
            {
                CurrentCalibration.CalibrationDate = m_currentCalibrationO2.CalibrationDate;
            }

            // Marking the placeholder done is what makes GetDictionary emit a pH entry for O2-only
            // files.
            CurrentCalibration.CalibrationDone = true;
            if (CurrentCalibration.CalibrationDone)
            {
                CurrentCalibration.InitDone = true;
            }

            MasterCurve matrix1 = new MasterCurve();
            matrix1.mc_C1 = 0;
            matrix1.mc_C2 = 0;
            matrix1.mc_C3 = 0;
            matrix1.mc_C4 = 0;
            MasterCurve matrix2 = new MasterCurve();
            MasterCurve matrix3 = new MasterCurve();
            matrix2.mc_C1 = 0;
            matrix2.mc_C2 = 0;
            matrix2.mc_C3 = 0;
            matrix2.mc_C4 = 0;

            matrix3.mc_C1 = 0;
            matrix3.mc_C2 = 0;
            matrix3.mc_C3 = 0;
            matrix3.mc_C4 = 0;

            // Uses the same source as the date above: the pH record for type 0 and the O2 record
            // for types 1 and 2.
            if (calibType == 0)
            {
                CurrentCalibration.CalibrationTemperature = m_currentCalibrationPH.CalibrationTemperature;
                CurrentCalibration.S1TempCoefficient = m_currentCalibrationPH.S1TempCoefficient;
                CurrentCalibration.S2TempCoefficient = m_currentCalibrationPH.S2TempCoefficient;
                CurrentCalibration.ChamberVolume = m_currentCalibrationPH.ChamberVolume;
                CurrentCalibration.PlateName = m_currentCalibrationPH.PlateName;
                CurrentCalibration.CartridgeLot = m_currentCalibrationPH.CartridgeLot;
            }
                        
            else if (calibType == 1)
            {
                CurrentCalibration.CalibrationTemperature = m_currentCalibrationO2.CalibrationTemperature;
                CurrentCalibration.S1TempCoefficient = m_currentCalibrationO2.S1TempCoefficient;
                CurrentCalibration.S2TempCoefficient = m_currentCalibrationO2.S2TempCoefficient;
                CurrentCalibration.ChamberVolume = m_currentCalibrationO2.ChamberVolume;
                CurrentCalibration.PlateName = m_currentCalibrationO2.PlateName;
                CurrentCalibration.CartridgeLot = m_currentCalibrationO2.CartridgeLot;
                
            }
            else if (calibType == 2)
            {
                CurrentCalibration.CalibrationTemperature = m_currentCalibrationO2.CalibrationTemperature;
                CurrentCalibration.S1TempCoefficient = m_currentCalibrationO2.S1TempCoefficient;
                CurrentCalibration.S2TempCoefficient = m_currentCalibrationO2.S2TempCoefficient;
                CurrentCalibration.ChamberVolume = m_currentCalibrationO2.ChamberVolume;
                CurrentCalibration.PlateName = m_currentCalibrationO2.PlateName;
                CurrentCalibration.CartridgeLot = m_currentCalibrationO2.CartridgeLot;
            }

            // The target emission is zero, so the second-emission loop below also writes zeros and
            // GetDictionary's tolerance for this record is zero.
            double tempDouble = .0;
            CurrentCalibration.TargetEmission = .0;
            CurrentCalibration.TargetDarkCurrent = 0;
            CurrentCalibration.NumDataPoint = 0;
            CurrentCalibration.StabilizationTime = 0;

            for (int i = 0; i < iNum; i++)
            {
                CurrentCalibration.FactoryGain[i] = tempDouble;
            }

            for (int i = 0; i < iNum; i++)
            {
                CurrentCalibration.CalibEmissions2[i] = CurrentCalibration.TargetEmission;
            }

            for (int i = 0; i < iNum; i++)
            {
                CurrentCalibration.CalibEmissions1[i] = 0;
            }

            CurrentCalibration.CalibrationMethod = 0;

            // The extra curves are reset only for O2 or CO2 placeholders. With Import's type 1
            // call, they keep what the O2 record loaded.
            if (calibType == 0)
            {
                m_masterO2_Gain_Power.mc_C1 = 0;
                m_masterO2_Gain_Power.mc_C2 = 0;
                m_masterO2_Gain_Power.mc_C3 = 0;
                m_masterO2_Gain_Power.mc_C4 = 0;
                m_masterO2_Gain_Ksv.mc_C1 = 0;
                m_masterO2_Gain_Ksv.mc_C2 = 0;
                m_masterO2_Gain_Ksv.mc_C3 = 0;
                m_masterO2_Gain_Ksv.mc_C4 = 0;
                m_masterO2_Gain_CFit.mc_C1 = 0;
                m_masterO2_Gain_CFit.mc_C2 = 0;
                m_masterO2_Gain_CFit.mc_C3 = 0;
                m_masterO2_Gain_CFit.mc_C4 = 0;
                m_masterO2_Level_Ksv.mc_C1 = 0;
                m_masterO2_Level_Ksv.mc_C2 = 0;
                m_masterO2_Level_Ksv.mc_C3 = 0;
                m_masterO2_Level_Ksv.mc_C4 = 0;
                m_masterO2_Leak_Correction.mc_C1 = 0;
                m_masterO2_Leak_Correction.mc_C2 = 0;
                m_masterO2_Leak_Correction.mc_C3 = 0;
                m_masterO2_Leak_Correction.mc_C4 = 0;
            }

            if (calibType == 3)
            {
                m_masterCO2_Level_Log.mc_C1 = 0;
                m_masterCO2_Level_Log.mc_C2 = 0;
                m_masterCO2_Level_Log.mc_C3 = 0;
                m_masterCO2_Level_Log.mc_C4 = 0;
            }

            // Same mapping as in LoadCalibrationInfo: type 1 installs three zero curves for pH,
            // and type 2 installs none.
            switch (calibType)
            {
                case 0:
                    m_masterO2_Ratio = matrix1;
                    m_masterO2_O2 = matrix2;
                    m_masterO2_Gain = matrix3;
                    break;
                case 3:
                    m_masterCO2_Ratio = matrix1;
                    m_masterCO2_CO2 = matrix2;
                    m_masterCO2_Gain = matrix3;
                    break;
                case 1:
                    m_masterPH_Ratio = matrix1;
                    m_masterPH_PH = matrix2;
                    m_masterPH_Gain = matrix3;
                    break;
            }

        }
    }
}
