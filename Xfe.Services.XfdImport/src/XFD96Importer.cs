/*
 * Parses a version 9.6 XFD binary stream into an AssayDataSet. The leading format version decides,
 * field by field, which values are present, and every read must follow the file's exact byte order
 * because nothing is found by offset. Import first fills private fields and base-class members
 * with header data, calibration, data ticks, rate ranges, experiment configuration, time events
 * and oxygen correction constants, skipping the blocks it does not keep. It then builds the domain
 * model from that state: metadata, rate spans, calibrations, one PlateTickDataSet per data tick
 * with pH and O2 well signals, and a command history built from the time events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Helpers;

namespace Xfe.Services.XfdImport
{
    /// <summary>
    /// Several members this importer fills, such as _ExperimentConfig, _TimeEvents,
    /// _vTemperatureCorrectionWells and the metadata values, are not declared here and come from
    /// the XFDImporter base.
    /// </summary>
    internal class XFD96Importer : XFDImporter
    {

        /// <summary>
        /// Format version, read first. Nearly every later read is gated by comparing it with a
        /// threshold, so the byte layout of the rest of the file depends on it. Some gates are
        /// strict and some inclusive, for example &gt; 2.3 together with &lt;= 2.8.
        /// </summary>
        private double dVersionNumber;
        /// <summary>
        /// Only read when the version exceeds 3.0. It is later used to override the data set kind
        /// read from the file.
        /// </summary>
        private long _SoftwareMode;
        private long _ExportMode;
        private long _ProfileType;
        /// <summary>
        /// OLE Automation date of the experiment. Tick timestamps are stored relative to it as
        /// TimeSpans.
        /// </summary>
        public double _ExperimentDate;
        private double _AtmPressure;
        /// <summary>
        /// One entry per stored measurement cycle, in file order. Each entry becomes one
        /// PlateTickDataSet.
        /// </summary>
        private XFDDataTick[] _DataTicks;
        private XFD96Calibration _Calibration96;
        /// <summary>
        /// Stays null when the file holds no rate ranges, and the rate span loop checks for that.
        /// </summary>
        private XFDRateInfo[] _RateInfo;
        private long _DataSet;
        private long _o2CalcMethod;
        private long _o2OriginalCalcMethod;
        private bool _bDoO2LeakCorrection;
        private bool _bVisible;
        private bool _bAverage;
        private long _activeProfile;
        private long _rateCalcMode;
        private bool _bDoNormalization;
        private bool _bDoBaseLine;
        private bool _bDoTempCorrection;
        /// <summary>
        /// Built in one of two branches: from constants stored in the file when the version is
        /// above 2.3, or from built-in defaults otherwise.
        /// </summary>
        private O2DataModifiers _O2CorrectionData;
        private double[] _exportParameter;
        private long _numPorts;
        /// <summary>
        /// Set only after the final read. The early returns for an unsupported profile, or for a
        /// calibration import that returns true, leave it false.
        /// </summary>
        public bool ImportCompleted;

        public XFD96Importer()
        {
            ImportCompleted = false;
            _RateInfo = null;
        }

        /// <summary>
        /// Guards an item count read from the file before an array is allocated for it. Negative
        /// counts are rejected. On a seekable stream the count also may not exceed the remaining
        /// bytes divided by the smallest possible item size, using integer division. For example,
        /// with 100 bytes left and minBytesPerItem 4, up to 25 items pass and 26 throws
        /// EndOfStreamException. On a non-seekable stream only the sign is checked.
        /// </summary>
        private static void CheckCount(XFDBinaryReader reader, long count, long minBytesPerItem)
        {
            if (count < 0)
                throw new InvalidDataException("Negative item count in XFD file.");
            var stream = reader.BaseStream;
            if (stream.CanSeek && count > (stream.Length - stream.Position) / minBytesPerItem)
                throw new EndOfStreamException("Item count exceeds the remaining XFD file data.");
        }

        /// <summary>
        /// Import Version 9.6 XFD File
        /// </summary>
        /// <param name="Reader"></param>
        /// <returns></returns>
        public override AssayDataSet Import(XFDBinaryReader Reader)
        {
            // Stays null for the early exits below, so callers get null rather than a partly
            // filled data set.
            AssayDataSet assayDataSet = null;

            // Header order: a version double, then, depending on the version, a recalculation
            // flag, the software and export modes, and a profile type.
            dVersionNumber = Reader.ReadDouble();
            if (dVersionNumber > 2.6)
            {
                // m_bRecalculatingData
                Reader.ReadInt32();
            }
            if (dVersionNumber > 3.0)
            {
                _SoftwareMode = Reader.ReadInt32();
                _ExportMode = Reader.ReadInt32();

            }
            if (dVersionNumber > 1.5)
            {
                _ProfileType = Reader.ReadInt32();
                // Only the OCR/ECAR profile is imported. Any other profile ends parsing here with
                // null.
                if (_ProfileType != (long)XFDProfileType.ptOCR_ECAR) return assayDataSet;
            }

            _Calibration96 = new XFD96Calibration();
            // A true result from the calibration import stops parsing, and null is returned.
            if (_Calibration96.Import(Reader)) return assayDataSet;

            _ExperimentDate = Reader.ReadDouble();
            // Each tick counts as at least one byte, which is the bound passed to CheckCount.
            var numDataTicks = Reader.ReadInt32();
            CheckCount(Reader, numDataTicks, 1);
            _DataTicks = new XFDDataTick[numDataTicks];
            for (var i = 0; i < numDataTicks; i++)
            {
                _DataTicks[i] = new XFDDataTick();
                _DataTicks[i].Import(Reader);
            }
            // A second tick list is present above version 1.4. Its ticks are parsed only to move
            // the stream past them and are not kept.
            if (dVersionNumber > 1.4)
            {
                numDataTicks = Reader.ReadInt32();
                if (numDataTicks > 0)
                {
                    for (var i = 0; i < numDataTicks; i++)
                    {
                        var m = new XFDDataTick();
                        m.Import(Reader);
                    }
                }
            }
            _AtmPressure = Reader.ReadDouble();

            // A zero or negative count means no rate ranges, and _RateInfo then stays null.
            var numRateInfoRanges = Reader.ReadInt32();
            if (numRateInfoRanges > 0)
            {
                CheckCount(Reader, numRateInfoRanges, 1);
                _RateInfo = new XFDRateInfo[numRateInfoRanges];
                for (var i = 0; i < numRateInfoRanges; i++)
                {
                    _RateInfo[i] = new XFDRateInfo();
                    // Each range import receives the file version along with the reader.
                    _RateInfo[i].Import(Reader, dVersionNumber, true);
                }
            }
            // Configuration and time events must be read at this point in the stream. Later code
            // uses them for the plate type, rate volumes, metadata and the command history.
            _ExperimentConfig = new XFDExperimentConfiguration();
            _ExperimentConfig.Import(Reader);
            _TimeEvents = new XFDTimeEvent();
            _TimeEvents.Import(Reader);

            // Temperature correction data, the data set kind and its override exist only above
            // version 1.
            if (dVersionNumber > 1)
            {
                // Temperature correction well indices are 4-byte integers, hence the per-item
                // bound of 4. ReadLongArray widens each one to long.
                var numTempCorrectionWells = Reader.ReadInt32();
                CheckCount(Reader, numTempCorrectionWells, 4);
                _vTemperatureCorrectionWells = new long[numTempCorrectionWells];
                _vTemperatureCorrectionWells = Reader.ReadLongArray(numTempCorrectionWells);

                // Each stat record is a double, two ints and 256 characters. All of it is read and
                // discarded so that the stream stays aligned.
                var numTempCorrectionStats = Reader.ReadInt32();
                if (numTempCorrectionStats > 0)
                {
                    for (var i = 0; i < numTempCorrectionStats; i++)
                    {
                        Reader.ReadDouble();
                        Reader.ReadInt32();
                        Reader.ReadInt32();
                        Reader.ReadChars(256);
                    }
                }
                // The data set kind read from the file is overridden by the software mode. Normal,
                // demo and EDA modes force full-cycle oxygen, INCELL mode forces full cycle, and
                // any other mode keeps the value from the file.
                _DataSet = Reader.ReadInt32();
                if (_SoftwareMode == (long)XFDSoftwareMode.smNormalMode ||
                    _SoftwareMode == (long)XFDSoftwareMode.smDemoMode ||
                    _SoftwareMode == (long)XFDSoftwareMode.smEdaMode)
                {
                    _DataSet = (long)XFDDataSet.dsFullCycleOxygen;
                }
                if (_SoftwareMode == (long)XFDSoftwareMode.smINCELLMode)
                {
                    _DataSet = (long)XFDDataSet.dsFullCycle;
                }
            }
            // The calculation method is read above 1.1. On a new importer it otherwise stays 0,
            // which maps to Noah below.
            if (dVersionNumber > 1.1)
            {
                _o2CalcMethod = Reader.ReadInt32();
            }
            // Files at or below 3.3 carry no original method, so the current method is copied into
            // it.
            if (dVersionNumber > 3.3)
            {
                _o2OriginalCalcMethod = Reader.ReadInt32();
            }
            else
            {
                _o2OriginalCalcMethod = _o2CalcMethod;
            }
            if (dVersionNumber > 1.3)
            {
                // ReadBoolean consumes one byte, while the ReadBOOL calls below consume a
                // four-byte integer. Swapping the two would shift every later field.
                _bDoO2LeakCorrection = Reader.ReadBoolean();
            }
            if (dVersionNumber > 1.5)
            {
                _bVisible = Reader.ReadBOOL();
                _bAverage = Reader.ReadBOOL();
                _activeProfile = Reader.ReadInt32();
            }
            if (dVersionNumber > 1.6)
            {
                _rateCalcMode = Reader.ReadInt32();
            }
            if (dVersionNumber > 1.7)
            {
                // Display configurations are parsed and discarded, only to advance the stream.
                var numDisplayConfig = Reader.ReadInt32();
                if (numDisplayConfig > 0)
                {
                    for (var i = 0; i < numDisplayConfig; i++)
                    {
                        var d = new XFDDisplay();
                        d.Import(Reader);
                    }
                }
            }
            // Three one-byte flags follow, also gated on a version above 1.7.
            if (dVersionNumber > 1.7)
            {
                _bDoNormalization = Reader.ReadBoolean();
                _bDoBaseLine = Reader.ReadBoolean();
                _bDoTempCorrection = Reader.ReadBoolean();
            }
            // The rate volume for all four analytes is chosen from the plate type string. "A" sets
            // 3.34, while "V", "X" and any other value set 2.28.
            switch (_ExperimentConfig.m_ConsumableInfo.m_ciPlateType)
            {
                case "V":
                case "X":
                    _ExperimentConfig.m_O2RateCalculationInfo.RateVolume = 2.28f;
                    _ExperimentConfig.m_CO2RateCalculationInfo.RateVolume = 2.28f;
                    _ExperimentConfig.m_PHRateCalculationInfo.RateVolume = 2.28f;
                    _ExperimentConfig.m_PPRRateCalculationInfo.RateVolume = 2.28f;
                    break;
                case "A":
                    _ExperimentConfig.m_O2RateCalculationInfo.RateVolume = 3.34f;
                    _ExperimentConfig.m_CO2RateCalculationInfo.RateVolume = 3.34f;
                    _ExperimentConfig.m_PHRateCalculationInfo.RateVolume = 3.34f;
                    _ExperimentConfig.m_PPRRateCalculationInfo.RateVolume = 3.34f;
                    break;
                default:
                    _ExperimentConfig.m_O2RateCalculationInfo.RateVolume = 2.28f;
                    _ExperimentConfig.m_CO2RateCalculationInfo.RateVolume = 2.28f;
                    _ExperimentConfig.m_PHRateCalculationInfo.RateVolume = 2.28f;
                    _ExperimentConfig.m_PPRRateCalculationInfo.RateVolume = 2.28f;
                    break;
            }
            // Versions above 2.3 store oxygen correction constants in the file. Older versions go
            // to the else branch, which builds defaults.
            if (dVersionNumber > 2.3)
            {
                // For 2.3 < version <= 2.8, a list of option records comes before the constants
                // and is skipped. Each record starts with its own version, a double, three ints
                // and a double (36 bytes), followed by per-well blocks of 96 entries whose
                // presence depends on that record version. A record of version 1.2 takes 36 + 3072
                // + 8 + 2304 + 768 + 768 + 768 = 7724 bytes. A record of version 1.35 skips the
                // three blocks gated by "version <= 1.3 || > 1.4" and takes 36 + 8 + 768 + 768 =
                // 1580 bytes.
                if (dVersionNumber <= 2.8)
                {
                    var numberOptions = Reader.ReadInt32();
                    if (numberOptions > 0)
                    {
                        for (var i = 0; i < numberOptions; i++)
                        {
                            var version = Reader.ReadDouble();
                            Reader.ReadDouble();
                            Reader.ReadInt32();
                            Reader.ReadInt32();
                            Reader.ReadInt32();
                            Reader.ReadDouble();

                            if (version <= 1.3 || version > 1.4)
                            {
                                for (var k = 0; k < 96; k++)
                                {
                                    Reader.ReadDouble();
                                    Reader.ReadDouble();
                                    Reader.ReadDouble();
                                    Reader.ReadDouble();
                                }
                            }
                            if (version > 1.0)
                            {
                                Reader.ReadDouble();
                                if (version <= 1.3 || version > 1.4)
                                {
                                    for (var k = 0; k < 96; k++)
                                    {
                                        Reader.ReadDouble();
                                        Reader.ReadDouble();
                                        Reader.ReadDouble();
                                    }
                                }
                                for (var k = 0; k < 96; k++)
                                {
                                    Reader.ReadDouble();
                                }
                            }
                            if (version > 1.1)
                            {
                                if (version <= 1.3 || version > 1.4)
                                {
                                    for (var k = 0; k < 96; k++)
                                    {
                                        Reader.ReadDouble();
                                    }
                                }
                                for (var k = 0; k < 96; k++)
                                {
                                    Reader.ReadDouble();
                                }
                            }
                        }
                    }
                }
                double c01;
                double fo1;
                double targetem1;
                double ksv1;
                var smootha1 = new List<double>();
                var smooth_a1 = new List<double>();
                var smoothb1 = new List<double>();
                var smooth_b1 = new List<double>();
                var smoothsg1 = new List<double>();
                double chambertau1;
                double activechambertau1;
                double welltau1;
                double chambertaucoeff1;
                double pipettingtau1;
                double chambervol;
                // The constants are read in a fixed order: four scalars, then seven rows that each
                // hold one value for each of the five coefficient lists (interleaved, not list by
                // list), then six tau and volume values. That is 45 doubles, or 360 bytes.
                c01 = Reader.ReadDouble();
                fo1 = Reader.ReadDouble();
                targetem1 = Reader.ReadDouble();
                ksv1 = Reader.ReadDouble();
                for (var i = 0; i < 7; i++)
                {
                    smootha1.Add(Reader.ReadDouble());
                    smoothb1.Add(Reader.ReadDouble());
                    smooth_a1.Add(Reader.ReadDouble());
                    smooth_b1.Add(Reader.ReadDouble());
                    smoothsg1.Add(Reader.ReadDouble());
                }
                chambertau1 = Reader.ReadDouble();
                activechambertau1 = Reader.ReadDouble();
                welltau1 = Reader.ReadDouble();
                chambertaucoeff1 = Reader.ReadDouble();
                pipettingtau1 = Reader.ReadDouble();
                chambervol = Reader.ReadDouble();

                if (dVersionNumber <= 2.2)
                {
                    chambertau1 = 746;
                    activechambertau1 = 0;
                    welltau1 = 296;
                    chambertaucoeff1 = 246;
                    pipettingtau1 = 43;
                    chambervol = 22.7;
                }
                // File method codes map to enum values as follows: 0 to Noah, 7 to Fluidics, and 8
                // and every other code to Alpha.
                O2CalculationMethod ox;
                switch (_o2CalcMethod)
                {
                    case 0:
                        ox = O2CalculationMethod.Noah;
                        break;
                    case 7:
                        ox = O2CalculationMethod.Fluidics;
                        break;
                    case 8:
                        ox = O2CalculationMethod.Alpha;
                        break;
                    default:
                        ox = O2CalculationMethod.Alpha;
                        break;
                }
                // For method 7, the first and fourth scalars read from the file are replaced by
                // the C1 and C2 coefficients of the current O2 calibration's DirectKsv curve.
                if (_o2CalcMethod == 7)
                {
                    c01 = _Calibration96.m_currentCalibrationO2.m_curve_DirectKsv.mc_C1;
                    ksv1 = _Calibration96.m_currentCalibrationO2.m_curve_DirectKsv.mc_C2;
                }


                // The mapping from read values to properties is positional. The second value read
                // (fo1) feeds CO, the third (targetem1) feeds COb, and below, the first (c01)
                // feeds FO.
                var plateDataMod = new O2PlateDataModifiers
                {
                    CO = fo1,
                    COb = targetem1,
                    TauAC = chambertau1,
                    TauAW = activechambertau1,
                    TauW = welltau1,
                    TauC = chambertaucoeff1,
                    TauP = pipettingtau1,
                    ChamberVolume = chambervol

                };
                // PlateVolume comes from the rate volume set by the plate-type switch above, so
                // that switch must run first.
                _O2CorrectionData = new O2DataModifiers
                {
                    PlateVolume = (double)_ExperimentConfig.m_O2RateCalculationInfo.RateVolume,
                    O2CalculationMethod = ox,
                    FO = c01,
                    Ksv = ksv1,
                    Plate = plateDataMod,
                    SGA1 = smootha1,
                    SGB1 = smoothb1,
                    SGA2 = smooth_a1,
                    SGB2 = smooth_b1,
                    Smoothing = smoothsg1
                };
                // The same option record list, with the same layout, appears a second time after
                // the constants for versions up to 2.8, and it is skipped the same way.
                if (dVersionNumber <= 2.8)
                {
                    var numberOptions = Reader.ReadInt32();
                    if (numberOptions > 0)
                    {
                        for (var i = 0; i < numberOptions; i++)
                        {
                            var version = Reader.ReadDouble();
                            Reader.ReadDouble();
                            Reader.ReadInt32();
                            Reader.ReadInt32();
                            Reader.ReadInt32();
                            Reader.ReadDouble();

                            if (version <= 1.3 || version > 1.4)
                            {
                                for (var k = 0; k < 96; k++)
                                {
                                    Reader.ReadDouble();
                                    Reader.ReadDouble();
                                    Reader.ReadDouble();
                                    Reader.ReadDouble();
                                }
                            }
                            if (version > 1.0)
                            {
                                Reader.ReadDouble();
                                if (version <= 1.3 || version > 1.4)
                                {
                                    for (var k = 0; k < 96; k++)
                                    {
                                        Reader.ReadDouble();
                                        Reader.ReadDouble();
                                        Reader.ReadDouble();
                                    }
                                }
                                for (var k = 0; k < 96; k++)
                                {
                                    Reader.ReadDouble();
                                }
                            }
                            if (version > 1.1)
                            {
                                if (version <= 1.3 || version > 1.4)
                                {
                                    for (var k = 0; k < 96; k++)
                                    {
                                        Reader.ReadDouble();
                                    }
                                }
                                for (var k = 0; k < 96; k++)
                                {
                                    Reader.ReadDouble();
                                }
                            }
                        }
                    }
                }
            }
            else
            {

                // Defaults for files at or below version 2.3, which carry no constants. The
                // initial targetEm value is overwritten straight away.
                var targetEm = 54000.0;
                var calpresure = 151.690017;
                var fo = 0.214;
                var ksv = 0.017;
                var smootha = new List<double>();
                var smooth_a = new List<double>();
                var smoothb = new List<double>();
                var smooth_b = new List<double>();
                var smoothsg = new List<double>();
                var chambertau = 0.0;
                var activechambertau = 0.0;
                var welltau = 0.0;
                var chambertaucoeff = 0.0;
                var pipettingtau = 0.0;
                var chambervol = 0.0;
                // Target emission is scaled by 1 + ksv * calpresure = 1 + 0.017 * 151.690017 ≈
                // 3.579. A calibration TargetEmission of 1000 therefore gives about 3579.
                targetEm = _Calibration96.m_currentCalibrationO2.TargetEmission * (1 + ksv * calpresure);
                chambertau = 746;
                activechambertau = 0;
                welltau = 296;
                chambertaucoeff = 246;
                pipettingtau = 43;
                chambervol = 22.7;
                O2CalculationMethod ox;
                switch (_o2CalcMethod)
                {
                    case 0:
                        ox = O2CalculationMethod.Noah;
                        break;
                    case 7:
                        ox = O2CalculationMethod.Fluidics;
                        break;
                    case 8:
                        ox = O2CalculationMethod.Alpha;
                        break;
                    default:
                        ox = O2CalculationMethod.Alpha;
                        break;
                }
                // Each default coefficient list holds seven values, the same count the newer
                // format reads per list. The seven smoothing weights in smoothsg sum to 1.
                smootha = new List<double>();
                smootha.Add(0.1071428571428570);
                smootha.Add(0.07142857142857140);
                smootha.Add(0.0357142857142857);
                smootha.Add(0.000000000000000);
                smootha.Add(-0.03571428571428570);
                smootha.Add(-0.07142857142857140);
                smootha.Add(-0.1071428571428570);

                smooth_a = new List<double>();
                smooth_a.Add(0.1071428571428570);
                smooth_a.Add(0.07142857142857140);
                smooth_a.Add(0.0357142857142857);
                smooth_a.Add(0.000000000000000);
                smooth_a.Add(-0.0357142857142857);
                smooth_a.Add(-0.07142857142857140);
                smooth_a.Add(-0.1071428571428570);

                smoothb = new List<double>();
                smoothb.Add(0.0595238095238095);
                smoothb.Add(0.0000000000000000);
                smoothb.Add(-0.0357142857142857);
                smoothb.Add(-0.0476190476190476);
                smoothb.Add(-0.0357142857142857);
                smoothb.Add(0.0000000000000000);
                smoothb.Add(0.0595238095238095);

                smooth_b = new List<double>();
                smooth_b.Add(0.1071428571428570);
                smooth_b.Add(0.07142857142857140);
                smooth_b.Add(0.0357142857142857);
                smooth_b.Add(0.0000000000000000);
                smooth_b.Add(-0.0357142857142857);
                smooth_b.Add(-0.07142857142857140);
                smooth_b.Add(-0.1071428571428570);

                smoothsg = new List<double>();
                smoothsg.Add(-0.0952380952380952);
                smoothsg.Add(0.1428571428571420);
                smoothsg.Add(0.2857142857142850);
                smoothsg.Add(0.3333333333333330);
                smoothsg.Add(0.2857142857142850);
                smoothsg.Add(0.1428571428571420);
                smoothsg.Add(-0.0952380952380952);

                var plateDataMod = new O2PlateDataModifiers
                {
                    CO = calpresure,
                    COb = fo,
                    TauAC = chambertau,
                    TauAW = activechambertau,
                    TauW = welltau,
                    TauC = chambertaucoeff,
                    TauP = pipettingtau,
                    ChamberVolume = chambervol

                };
                _O2CorrectionData = new O2DataModifiers
                {
                    PlateVolume = (double)_ExperimentConfig.m_O2RateCalculationInfo.RateVolume,
                    O2CalculationMethod = ox,
                    FO = targetEm,
                    Ksv = ksv,
                    Plate = plateDataMod,
                    SGA1 = smootha,
                    SGB1 = smooth_a,
                    SGA2 = smoothb,
                    SGB2 = smooth_b,
                    Smoothing = smoothsg
                };
            }
            // Files above 2.7 hold 64 more bytes here, which are skipped unread.
            if (dVersionNumber > 2.7)
            {
                Reader.ReadBytes(64);
            }
            if (dVersionNumber > 3.1)
            {
                // Export parameters are 8-byte doubles, hence the per-item bound of 8.
                var numberParameter = Reader.ReadInt32();
                CheckCount(Reader, numberParameter, 8);
                _exportParameter = new double[numberParameter];
                for (var i = 0; i < numberParameter; i++)
                {
                    _exportParameter[i] = Reader.ReadDouble();
                }
            }
            if (dVersionNumber > 3.2)
            {
                _numPorts = Reader.ReadInt32();
            }
            // All reads are finished at this point. The rest of the method builds the domain model
            // from the parsed state.
            ImportCompleted = true;
            // Each import gets a fresh assay id, so importing the same file twice yields two
            // different ids.
            assayId = Guid.NewGuid();
            // FromOADate converts the stored OLE Automation day count into a DateTime.
            whenInitiated = DateTime.FromOADate(_ExperimentDate);
            instrumentSerialNumber = _ExperimentConfig.m_ExpDescription.m_szInstrumentId;
            // Empty identifiers are replaced by placeholder text rather than left empty.
            if (instrumentSerialNumber.Length == 0) instrumentSerialNumber = "No Serial";
            cartridgeBarcode = _ExperimentConfig.m_ConsumableInfo.m_ciCartridgeBarcode;
            if (cartridgeBarcode.Length == 0) cartridgeBarcode = "Not Recorded";
            plateBarcode = _ExperimentConfig.m_ConsumableInfo.m_ciPlateBarcode;
            if (plateBarcode.Length == 0) plateBarcode = "Not Recorded";

            atmosphericPressure = _AtmPressure;
            // The plate grid defaults to 8 × 12 wells, and only the 24-well plate type switches to
            // 4 × 6. Every per-well loop below relies on these bounds fitting the tick arrays.
            var rows = 8;
            var columns = 12;
            if (_ExperimentConfig.m_plateType == (long)XFDPlateType.ptPlate24) { rows = 4; columns = 6; }

            // The correction data handed to the data set is built from _O2CorrectionData through
            // the O2DataModifiers constructor that takes an instance.
            var correctionData = new O2DataModifiers(_O2CorrectionData);
            var rateSpans = new List<RateSpan>();
            if (_RateInfo != null)
            {
                foreach (var rateInfo in _RateInfo)
                {
                    // Tick indices are narrowed to int, and every span is marked as user-defined.
                    var rateSpan = new RateSpan((int)rateInfo.FirstTick, (int)rateInfo.LastTick, isUserDefined: true);
                    rateSpans.Add(rateSpan);
                }
            }

            var calibrations = _Calibration96.GetDictionary();

            var plateTickData = new List<PlateTickDataSet>();
            var numTicks = _DataTicks.Length;
            // Each data tick becomes one plate tick, in file order.
            for (var t = 0; t < numTicks; ++t)
            {
                // The timestamp is the tick's creation time minus the experiment date. For
                // example, a tick created 0.01 days after the start gives 14 minutes 24 seconds.
                var tick = DateTime.FromOADate(_DataTicks[t].m_creationTime) - DateTime.FromOADate(_ExperimentDate);
                var trayTemp = _DataTicks[t].m_TrayTemperature;
                // The environmental temperature goes only to the plate tick. The analyte data sets
                // take the tray temperature.
                var ignoredEnvTemp = _DataTicks[t].m_Temperature;
                var analyteDataSetsByAnalyteName = new SerializableDictionary<string, AnalyteDataSet>();
                // Which analytes a tick carries depends on its own data set kind. pH is added only
                // for both and full cycle. O2 is added for both, oxygen only, full cycle and
                // full-cycle oxygen. Each key is added at most once per tick, so Add never meets a
                // duplicate.
                if (_DataTicks[t].m_dataSet == (long)XFDDataSet.dsBoth || _DataTicks[t].m_dataSet == (long)XFDDataSet.dsFullCycle)
                {
                    var phLightSignals = new List<int>();
                    var phDarkSignals = new List<int>();
                    var phLightRefSignals = new List<int>();
                    var phDarkRefSignals = new List<int>();
                    var internalIntensities = new List<double>();
                    var externalIntensities = new List<double>();
                    var wellIntervals = new List<TimeSpan>();
                    // Wells are flattened row by row, so well (i, j) lands at index i * columns +
                    // j; on a 96-well plate, row 1 column 2 is index 14. Signals are cast to int,
                    // internal intensities are always 0, and every well shares the tick's
                    // timestamp.
                    for (var i = 0; i < rows; ++i)
                    {
                        for (var j = 0; j < columns; ++j)
                        {
                            phLightSignals.Add((int)_DataTicks[t].m_vvS2_PH_Light[i][j]);
                            phDarkSignals.Add((int)_DataTicks[t].m_vvS2_PH_Dark[i][j]);
                            phLightRefSignals.Add((int)_DataTicks[t].m_vvRefPH_ON[i][j]);
                            phDarkRefSignals.Add((int)_DataTicks[t].m_vvRefPH_OFF[i][j]);
                            internalIntensities.Add(0);
                            externalIntensities.Add(_DataTicks[t].m_vvS2_PH[i][j]);
                            wellIntervals.Add(tick);
                        }
                    }
                    var phDataSet = new AnalyteDataSet(
                        analyteName: "pH",
                        timeStamp: tick,
                        wellIntervals: wellIntervals,
                        numWells: columns * rows,
                        temperature: trayTemp,
                        isValid: true,
                        signal_LightWell: phLightSignals,
                        signal_DarkWell: phDarkSignals,
                        signal_LightRef: phLightRefSignals,
                        signal_DarkRef: phDarkRefSignals,
                        signal_Internal: internalIntensities,
                        signal_External: externalIntensities);
                    analyteDataSetsByAnalyteName.Add("pH", phDataSet);
                }

                if (_DataTicks[t].m_dataSet == (long)XFDDataSet.dsBoth || 
                    _DataTicks[t].m_dataSet == (long)XFDDataSet.dsOxygenOnly ||
                    _DataTicks[t].m_dataSet == (long)XFDDataSet.dsFullCycle ||
                    _DataTicks[t].m_dataSet == (long)XFDDataSet.dsFullCycleOxygen)
                {
                    var o2LightSignals = new List<int>();
                    var o2DarkSignals = new List<int>();
                    var o2LightRefSignals = new List<int>();
                    var o2DarkRefSignals = new List<int>();
                    var internalIntensities = new List<double>();
                    var externalIntensities = new List<double>();
                    var wellIntervals = new List<TimeSpan>();
                    // The O2 signal arrays use the same row-major flattening as the pH block.
                    for (var i = 0; i < rows; ++i)
                    {
                        for (var j = 0; j < columns; ++j)
                        {
                            o2LightSignals.Add((int)_DataTicks[t].m_vvS2_O2_Light[i][j]);
                            o2DarkSignals.Add((int)_DataTicks[t].m_vvS2_O2_Dark[i][j]);
                            o2LightRefSignals.Add((int)_DataTicks[t].m_vvRefO2_ON[i][j]);
                            o2DarkRefSignals.Add((int)_DataTicks[t].m_vvRefO2_OFF[i][j]);
                            internalIntensities.Add(0);
                            externalIntensities.Add(_DataTicks[t].m_vvS2_O2[i][j]);
                            wellIntervals.Add(tick);
                        }
                    }
                    var o2DataSet = new AnalyteDataSet(
                        analyteName: "O2",
                        timeStamp: tick,
                        wellIntervals: wellIntervals,
                        numWells: columns * rows,
                        temperature: trayTemp,
                        isValid: true,
                        signal_LightWell: o2LightSignals,
                        signal_DarkWell: o2DarkSignals,
                        signal_LightRef: o2LightRefSignals,
                        signal_DarkRef: o2DarkRefSignals,
                        signal_Internal: internalIntensities,
                        signal_External: externalIntensities);
                    analyteDataSetsByAnalyteName.Add("O2", o2DataSet);
                }

                var plateTick = new PlateTickDataSet()
                {
                    TimeStamp = tick,
                    TrayTemperature = trayTemp,
                    EnvironmentalTemperature = ignoredEnvTemp,
                    AnalyteDataSetsByAnalyteName = analyteDataSetsByAnalyteName
                };
                plateTickData.Add(plateTick);
            }

            // The data set must be created before the command history is filled, because history
            // entries are appended to its CommandHistory collection.
            assayDataSet = new AssayDataSet(correctionData, calibrations, rateSpans, plateTickData);

            // Each time event becomes a zero-length command entry. Start and end are both the
            // event time, names get an "XF - " prefix, the index is 0 and the status is always
            // "Success".
            var numTimeEvents = _TimeEvents.NumEvents;
            for (int i = 0; i < numTimeEvents; ++i)
            {
                var commandHistory = new MIRONO.Client.Domain.Assay.Data.CommandHistory();
                commandHistory.StartTime = DateTime.FromOADate(_TimeEvents.m_vTime[i]);
                commandHistory.EndTime = DateTime.FromOADate(_TimeEvents.m_vTime[i]);
                commandHistory.InstructionName = "XF - " + _TimeEvents.m_vCommands[i].ToString();
                commandHistory.CommandName = "XF - " + _TimeEvents.m_vCommands[i].ToString();
                commandHistory.CommandIndex = 0;
                commandHistory.CompletionStatus = "Success";
                assayDataSet.CommandHistory.Add(commandHistory);

            }

            return assayDataSet;
        }

    }
}
