/*
 * Keeps a catalogue of plate definitions and answers per-type questions about them.
 * OnImportsSatisfied starts Load on a background task. Load first parses the embedded ".plate"
 * resources and then maps each ".plate" file in the definitions folder to a type letter. The
 * type-to-source map decides which types are available, and a second map caches parsed XfePlate
 * objects. Almost every query uppercases its argument, throws XfePlateNotAvailable for an unknown
 * type, parses the file on first use through DeserializePlate, and then reads one cached field.
 * Both maps are guarded by one static lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Consumables;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Model;

namespace Xfe.Services.Consumables
{
    /// <summary>
    /// CreationPolicy.Shared makes the MEF container give the same instance to every importer, so
    /// both dictionaries act as a process-wide catalogue for that container.
    /// </summary>
    [Export(typeof(IXfePlateService))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class XfePlateService : IXfePlateService, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Static, so every instance shares one lock. C# lock is re-entrant on the same thread,
        /// which lets the query methods call IsPlateTypeAvailable, IsPlateTypeDeserialized and
        /// DeserializePlate while already holding it.
        /// </summary>
        private static readonly object LoadLock = new object();
        /// <summary>
        /// Cache of parsed plates, keyed by each plate's own Type value. An entry exists only after
        /// LoadFromResource or DeserializePlate has parsed that plate.
        /// </summary>
        private readonly Dictionary<string, XfePlate> _plates;
        /// <summary>
        /// Serves both as the file search pattern in Load and as the extension compared against
        /// embedded resource names.
        /// </summary>
        private const string PlateExtenstion = ".plate";


        /// <summary>
        /// Type key to source: a file path from the folder scan or a manifest resource name.
        /// Presence of a key is what makes a type available, whether or not it has been parsed yet.
        /// </summary>
        private readonly Dictionary<string, string> _platesData;

        public XfePlateService()
        {
            _plates = new Dictionary<string, XfePlate>();

            _platesData = new Dictionary<string, string>();
        }

        /// <summary>
        /// Filled by MEF. SetConfigurationService can also replace it. DefinitionsPath reads the
        /// folder setting through it.
        /// </summary>
        [Import]
        protected IConfigurationService ConfigurationService { get; set; }

        #region IXfePlateService Members

        /// <summary>
        /// ToList copies the keys while the lock is held, so callers get a snapshot that later
        /// loads do not change. It lists types that are known but not yet parsed.
        /// </summary>
        public List<string> AvailableTypes
        {
            get
            {
                List<string> ret;
                lock (LoadLock)
                {
                    ret = _platesData.Keys.ToList();
                }
                return ret;
            }
        }

        private string _path = "";
        /// <summary>
        /// A non-empty assigned path always wins. While the path is empty and a configuration
        /// service is present, the PlateDefinitionsFolder setting is read on every get. Assigning
        /// an empty string therefore falls back to configuration again.
        /// </summary>
        public string DefinitionsPath
        {
            get
            {
                if (ConfigurationService != null)
                {
                    if (_path.Length == 0)
                    {
                        return (ConfigurationService.Get<string>(ConfigurationSetting.PlateDefinitionsFolder));
                    }
                }
                return (_path);
            }
            set { _path = value; }
        }

        /// <summary>
        /// Case-insensitive for the caller because the argument is uppercased before the lookup. A
        /// null argument throws from ToUpper. It answers only whether a source is known, not
        /// whether the source parses.
        /// </summary>
        public bool IsPlateTypeAvailable(string plateType)
        {
            bool ret;
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                ret = _platesData.ContainsKey(_plateType);
            }
            return (ret);
        }

        /// <summary>
        /// True only once the plate sits in the parsed cache, either from a resource or from an
        /// earlier DeserializePlate call.
        /// </summary>
        public bool IsPlateTypeDeserialized(string plateType)
        {
            bool ret = false;
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                ret = _plates.ContainsKey(_plateType);
            }
            return (ret);
        }

        /// <summary>
        /// This is the query pattern used throughout the class. It uppercases the type, throws
        /// XfePlateNotAvailable for an unknown type, parses on first use, then reads the cached
        /// plate. An empty type returns an empty name.
        /// </summary>
        public string PlateName(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();

                if (plateType.Length == 0)
                    return "";
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                // DeserializePlate returns true on failure, so a true result is turned into the
                // same not-available exception.
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                // A definition without a name yields an empty string, never null.
                if (_plates[_plateType].Name == null)
                    return "";
                return _plates[_plateType].Name;
            }

        }

        /// <summary>
        /// An empty type returns 0. Plates parsed by DeserializePlate report 1.0 in place of a
        /// stored 0, while plates parsed from resources keep whatever value was stored.
        /// </summary>
        public double PlateFileVersion(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (plateType.Length == 0)
                    return 0;
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return _plates[_plateType].Version;
            }

        }

        /// <summary>
        /// Unlike PlateName, an empty type gets no shortcut and goes through the availability check
        /// like any other key.
        /// </summary>
        public int NumRowFromPlateType(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return _plates[_plateType].Rows;
            }

        }

        /// <summary>
        /// Same lookup-and-parse path as NumRowFromPlateType, returning the stored column count.
        /// </summary>
        public int NumColumnsFromPlateType(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return _plates[_plateType].Columns;
            }

        }

        /// <summary>
        /// Returns the stored Offset value unchanged; no default is applied.
        /// </summary>
        public int OffsetFromPlateType(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return _plates[_plateType].Offset;
            }

        }

        /// <summary>
        /// Returns the stored BottomMixOffset value unchanged.
        /// </summary>
        public int BottomMixOffsetFromPlateType(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return _plates[_plateType].BottomMixOffset;
            }

        }

        /// <summary>
        /// Reads the same PerAvailability field as PerAvailabilityFromPlateType.
        /// </summary>
        public bool PerAvailability(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return _plates[_plateType].PerAvailability;
            }

        }

        /// <summary>
        /// Returns the plate's ValidForDataQC flag after the usual availability and parse checks.
        /// </summary>
        public bool ValidForDataQC(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return _plates[_plateType].ValidForDataQC;
            }

        }

        /// <summary>
        /// Returns the raw semicolon-separated string that IsPlateCompatibleWithInstrument splits
        /// and matches.
        /// </summary>
        public string InstrumentsCompatibility(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return _plates[_plateType].InstrumentsCompatibility;
            }

        }

        /// <summary>
        /// Returns the stored Volume value as is.
        /// </summary>
        public double VolumeFromPlateType(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return _plates[_plateType].Volume;
            }

        }

        /// <summary>
        /// Returns KVolume as stored, including zero or negative values. KVolume(string) clamps
        /// negative values to 0.
        /// </summary>
        public double KVolumeFromPlateType(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();

                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return _plates[_plateType].KVolume;
            }

        }

        /// <summary>
        /// Builds a new correction object on every call from three cached fields, so callers never
        /// receive the cached plate itself.
        /// </summary>
        public IpHPlateCorrectionData pHPlateInfoFromPlateType(string plateType)
        {

            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }

                // The pH tick fields StartTickspH and StopTickspH are read here, not the
                // StartTicks and StopTicks used by the LEAP data.
                var ret = new pHPlateCorrectionData
                {
                    KVolume = _plates[_plateType].KVolume,
                    StartTicks = _plates[_plateType].StartTickspH,
                    StopTicks = _plates[_plateType].StopTickspH
                };

                return ret;
            }

        }

        /// <summary>
        /// Returns the stored StrokeLength for the type.
        /// </summary>
        public int StrokeLengthFromPlateType(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return _plates[_plateType].StrokeLength;
            }

        }

        /// <summary>
        /// Returns the stored DwellTime for the type.
        /// </summary>
        public int DwellTimeFromPlateType(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return _plates[_plateType].DwellTime;
            }

        }

        /// <summary>
        /// Returns the stored AgitateSpeed for the type.
        /// </summary>
        public int AgitateSpeedFromPlateType(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return (_plates[_plateType].AgitateSpeed);
            }
        }

        /// <summary>
        /// The well count is derived, not stored: a plate with 8 rows and 12 columns gives 8 * 12 =
        /// 96.
        /// </summary>
        public int NumberOfWellFromPlateType(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return _plates[_plateType].Rows * _plates[_plateType].Columns;
            }

        }

        /// <summary>
        /// Returns true only when every LEAP input is present. aLams must be non-empty, Residues
        /// must hold exactly four entries, and each residue must have non-empty arrI, peeI and
        /// rPwrI arrays.
        /// </summary>
        public bool HasLeapParameters(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }

                if (_plates[_plateType].aLams == null) return false;
                if (_plates[_plateType].aLams.Length == 0) return false;

                if (_plates[_plateType].Residues == null) return false;
                // Three or five residues fail this check just like none.
                if (_plates[_plateType].Residues.Count != 4) return false;


                // Any residue with an empty array rejects the whole plate.
                foreach (var res in _plates[_plateType].Residues)
                {
                    if (res.arrI.Length == 0)
                        return false;
                    if (res.peeI.Length == 0)
                        return false;
                    if (res.rPwrI.Length == 0)
                        return false;
                }


                return true;
            }


        }

        /// <summary>
        /// Copies the oxygen correction constants into a new O2PlateCorrectionData. No field is
        /// validated or defaulted here.
        /// </summary>
        public IO2PlateCorrectionData AKOSPlateInfoFromPlateType(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }

                var ret = new O2PlateCorrectionData
                {
                    ChamberVolume = _plates[_plateType].ChamberVolume,
                    CO = _plates[_plateType].CO,
                    COb = _plates[_plateType].COb,
                    TauAC = _plates[_plateType].TauAC,
                    TauAW = _plates[_plateType].TauAW,
                    TauC = _plates[_plateType].TauC,
                    TauP = _plates[_plateType].TauP,
                    TauW = _plates[_plateType].TauW
                };

                return ret;
            }

        }


        /// <summary>
        /// Returns LEAP correction data, or an empty data object when HasLeapParameters rejects the
        /// plate.
        /// </summary>
        public IO2LEAPPlateCorrectionData LEAPPlateInfoFromPlateType(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                // Re-enters LoadLock, which is allowed because the same thread already holds it.
                if (!HasLeapParameters(_plateType))
                {
                    TraceHelper.WriteInfo("LEAPPlateInfoFromPlateType; " +
                                                        "No LEAP Parameter found for plate Type " + _plateType);
                    // A default-constructed object stands in for missing parameters, so callers
                    // receive a non-null result and no exception.
                    return new O2LEAPPlateCorrectionData();
                }
                // This check and the following ones only write trace messages; the data is still
                // built and returned.
                if (_plates[_plateType].CalFactor == 0)
                {
                    TraceHelper.WriteInfo("LEAPPlateInfoFromPlateType; " +
                                                         "LEAP Parameter Bad Cal Factor");
                }
                // Tests the ALams member, while the returned data takes aLams.
                if (string.IsNullOrEmpty(_plates[_plateType].ALams))
                {
                    TraceHelper.WriteInfo("LEAPPlateInfoFromPlateType; " +
                                                         "LEAP Parameter Bad ALams");
                }

                if (_plates[_plateType].Residues == null
                    || (_plates[_plateType].Residues.Count == 0))
                {
                    TraceHelper.WriteInfo("LEAPPlateInfoFromPlateType; " +
                                                         "LEAP Parameter Bad Residues");
                }
                // aLams is an array, so the returned data refers to the same array instance as the
                // cached plate.
                var ret = new O2LEAPPlateCorrectionData
                {
                    ALams = _plates[_plateType].aLams,
                    CalFactor = _plates[_plateType].CalFactor,
                    DeltaT = _plates[_plateType].DeltaT,
                    StartTicks = _plates[_plateType].StartTicks,
                    StopTicks = _plates[_plateType].StopTicks,
                    Residues = _plates[_plateType].Residues
                };
                return ret;
            }

        }

        /// <summary>
        /// Same result as PerAvailability.
        /// </summary>
        public bool PerAvailabilityFromPlateType(string plateType)
        {
            lock (LoadLock)
            {
                string _plateType = plateType.ToUpper();
                if (!IsPlateTypeAvailable(_plateType))
                    throw new XfePlateNotAvailable(_plateType);
                if (!IsPlateTypeDeserialized(_plateType))
                    if (DeserializePlate(_plateType))
                    {
                        throw new XfePlateNotAvailable(_plateType);
                    }
                return _plates[_plateType].PerAvailability;
            }

        }

        /// <summary>
        /// Does not lock directly; InstrumentsCompatibility performs the locked lookup and throws
        /// for unknown types.
        /// </summary>
        public bool IsPlateCompatibleWithInstrument(string plateType, IInstrumentType instrumentType)
        {
            bool bRet = false;

            //get the plate compatibilties
            string strCompat = InstrumentsCompatibility(plateType);
            // Splits into at most 12 pieces, and the twelfth piece keeps any remaining separators.
            // Tokens are not trimmed, so "XFe24; XFe96" yields " XFe96", which does not match
            // "XFe96".
            List<string> lstCompat = strCompat.Split(new[] { ';' }, 12).ToList();
            // Each device needs an exact, case-sensitive token. For example, "XFe24;XFe96" makes
            // XFE96 compatible but not XFE96H.
            switch (instrumentType.Device)
            {
                case InstrumentTypeID.XF24:
                    if (lstCompat.Contains("XFe24"))
                        bRet = true;
                    break;
                case InstrumentTypeID.XF24H:
                    if (lstCompat.Contains("XFe24H"))
                        bRet = true;
                    break;
                // XFE and XF share one branch and accept either the "XFeP" or the "XFP" token.
                case InstrumentTypeID.XFE:
                case InstrumentTypeID.XF:
                    if ((lstCompat.Contains("XFeP")) ||
                        (lstCompat.Contains("XFP")))
                        bRet = true;
                    break;
                // Mirrors the branch above using the "XFePH" and "XFPH" tokens.
                case InstrumentTypeID.XFEH:
                    if ((lstCompat.Contains("XFePH")) ||
                        (lstCompat.Contains("XFPH")))
                        bRet = true;
                    break;
                case InstrumentTypeID.XFE96:
                    if (lstCompat.Contains("XFe96"))
                        bRet = true;
                    break;
                case InstrumentTypeID.XFE96H:
                    if (lstCompat.Contains("XFe96H"))
                        bRet = true;
                    break;
                case InstrumentTypeID.XFE96P:
                    if (lstCompat.Contains("XFe96P"))
                        bRet = true;
                    break;
                case InstrumentTypeID.RALRIVIK:
                    if (lstCompat.Contains("RalriVik"))
                        bRet = true;
                    break;
                case InstrumentTypeID.XFe24P:
                    if ((lstCompat.Contains("XFe24P")))
                        bRet = true;
                    break;
                case InstrumentTypeID.XFe24PH:
                    if ((lstCompat.Contains("XFe24PH")))
                        bRet = true;
                    break;

            }
            // Devices without a case, and lists without a matching token, give false.
            return (bRet);
        }

        /// <summary>
        /// Takes no lock of its own; the availability check and first-use parse each lock
        /// internally.
        /// </summary>
        public double OcrTargetMin(string plateType)
        {
            double ret = 0;
            string _plateType = plateType.ToUpper();
            if (!IsPlateTypeAvailable(_plateType))
                throw new XfePlateNotAvailable(_plateType);
            if (!IsPlateTypeDeserialized(_plateType))
                if (DeserializePlate(_plateType))
                {
                    throw new XfePlateNotAvailable(_plateType);
                }
            ret = _plates[_plateType].OcrMin;
            // A stored value of zero or less counts as unset and is replaced by 20. For example,
            // OcrMin = 0 returns 20, and OcrMin = 35 returns 35.
            if (ret <= 0)
            {
                ret = 20;
            }
            return (ret);
        }

        public double OcrTargetMax(string plateType)
        {
            double ret = 0;
            string _plateType = plateType.ToUpper();
            if (!IsPlateTypeAvailable(_plateType))
                throw new XfePlateNotAvailable(_plateType);
            if (!IsPlateTypeDeserialized(_plateType))
                if (DeserializePlate(_plateType))
                {
                    throw new XfePlateNotAvailable(_plateType);
                }
            // Same rule as OcrTargetMin, with 160 as the replacement for a stored value of zero or
            // less.
            ret = _plates[_plateType].OcrMax;
            if (ret <= 0)
            {
                ret = 160;
            }
            return (ret);
        }

        public double EcarTargetMin(string plateType)
        {
            double ret = 0;
            string _plateType = plateType.ToUpper();
            if (!IsPlateTypeAvailable(_plateType))
                throw new XfePlateNotAvailable(_plateType);
            if (!IsPlateTypeDeserialized(_plateType))
                if (DeserializePlate(_plateType))
                {
                    throw new XfePlateNotAvailable(_plateType);
                }
            // Zero or negative values stored as EcarMin come back as 20.
            ret = _plates[_plateType].EcarMin;
            if (ret <= 0)
            {
                ret = 20;
            }
            return (ret);
        }

        public double EcarTargetMax(string plateType)
        {
            double ret = 0;
            string _plateType = plateType.ToUpper();
            if (!IsPlateTypeAvailable(_plateType))
                throw new XfePlateNotAvailable(_plateType);
            if (!IsPlateTypeDeserialized(_plateType))
                if (DeserializePlate(_plateType))
                {
                    throw new XfePlateNotAvailable(_plateType);
                }
            // Zero or negative values stored as EcarMax come back as 90.
            ret = _plates[_plateType].EcarMax;
            if (ret <= 0)
            {
                ret = 90;
            }
            return (ret);
        }

        /// <summary>
        /// Clamps rather than defaults: a stored -3 returns 0, and a stored 45 returns 45.
        /// </summary>
        public double KVolume(string plateType)
        {
            double ret = 0;
            string _plateType = plateType.ToUpper();
            if (!IsPlateTypeAvailable(_plateType))
                throw new XfePlateNotAvailable(_plateType);
            if (!IsPlateTypeDeserialized(_plateType))
                if (DeserializePlate(_plateType))
                {
                    throw new XfePlateNotAvailable(_plateType);
                }
            ret = _plates[_plateType].KVolume;
            if (ret <= 0)
            {
                ret = 0;
            }
            return (ret);
        }

        /// <summary>
        /// An empty type returns false before the availability check, so it never throws.
        /// </summary>
        public bool NeedToPushRing(string plateType)
        {
            bool ret = false;
            string _plateType = plateType.ToUpper();
            if (plateType.Length == 0)
                return (ret);
            if (!IsPlateTypeAvailable(_plateType))
                throw new XfePlateNotAvailable(_plateType);
            if (!IsPlateTypeDeserialized(_plateType))
                if (DeserializePlate(_plateType))
                {
                    throw new XfePlateNotAvailable(_plateType);
                }
            ret = _plates[_plateType].PushRing;
            return (ret);
        }

        /// <summary>
        /// Same shape as NeedToPushRing, but reads the SiliconInsert flag.
        /// </summary>
        public bool RemoveSiliconeInsert(string plateType)
        {
            bool ret = false;
            string _plateType = plateType.ToUpper();
            if (plateType.Length == 0)
                return (ret);
            if (!IsPlateTypeAvailable(_plateType))
                throw new XfePlateNotAvailable(_plateType);
            if (!IsPlateTypeDeserialized(_plateType))
                if (DeserializePlate(_plateType))
                {
                    throw new XfePlateNotAvailable(_plateType);
                }
            ret = _plates[_plateType].SiliconInsert;
            return (ret);
        }

        /// <summary>
        /// Sets the folder and reloads synchronously on the calling thread. Passing an empty string
        /// makes Load scan the configured folder.
        /// </summary>
        public void LoadDefinitions(string path)
        {
            DefinitionsPath = path;
            Load();
        }

        /// <summary>
        /// Gets the plate type from the file name: the ninth character, if the name has at least ten characters
        /// </summary>
        /// <returns></returns>
        private string TypeFomFileName(string FileName)
        {
            // Example: "abcdefghC.plate" has length 15, and Substring(8, 1) gives "C". A name
            // shorter than ten characters, or a null name, gives an empty type, which Load skips.
            string strType = "";

            if (FileName != null)
                if (FileName.Length >= 10)
                    strType = FileName.Substring(8, 1);
            return (strType);
        }
        /// <summary>
        /// Runs both phases under LoadLock so that queries block until resources and folder entries
        /// are in place. Resources come first so that folder files can override them.
        /// </summary>
        private void Load()
        {
            try
            {
                TraceHelper.WriteInfo("Load; Load is called");
                lock (LoadLock)
                {
                    LoadFromResource();
                    // A missing or unreadable folder throws here, and the outer catch handles it.
                    // The plates loaded from resources stay available.
                    var files = Directory.GetFiles(DefinitionsPath, @"*" + PlateExtenstion);

                    foreach (string fileName in files)
                    {
                        // Each file is handled inside its own try block, so one bad name does not
                        // stop the scan.
                        try
                        {
                            // Path.GetFileName strips the directory, so the type letter is counted
                            // from the start of the bare file name.
                            string platetype = TypeFomFileName(Path.GetFileName(fileName));
                            if (platetype.Length > 0)
                            {
                                // If two files carry the same type letter, the one enumerated last
                                // wins, and Directory.GetFiles gives no ordering guarantee.
                                // A file replaces the built-in definition of its type; it is read on first use.
                                _plates.Remove(platetype);
                                if (_platesData.ContainsKey(platetype))
                                {
                                    _platesData[platetype] = fileName;
                                }
                                else
                                {
                                    _platesData.Add(platetype, fileName);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ExceptionHelper.HandleException(ex);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }
        /// <summary>
        /// Inverted result: true means failure, false means the plate was parsed and cached. Every
        /// caller throws XfePlateNotAvailable on true.
        /// </summary>
        private bool DeserializePlate(string plateType)
        {
            try
            {
                string _plateType = plateType.ToUpper();
                // An unknown type fails right away, before the lock is taken or any file is read.
                if (!_platesData.ContainsKey(_plateType)) return true;
                TraceHelper.WriteInfo("DeserializePlate;");
                lock (LoadLock)
                {
                    try
                    {
                        string fileName = _platesData[_plateType];
                        // Deserialize returns null after a read or parse error. The Version access
                        // that follows then throws, and the catch below turns that into a true
                        // result.
                        var p = Deserialize(fileName);
                        // A stored version of 0 is recorded as 1.0 for plates parsed here.
                        if (p.Version == 0)
                            p.Version = 1.0;
                        if (p != null)
                        {
                            // The plate is cached under its own Type. The caller's later read by
                            // the requested key finds it only when the file's Type equals that
                            // key.
                            if (_plates.ContainsKey(p.Type))
                            {
                                _plates[p.Type] = p;
                            }
                            else
                            {
                                _plates.Add(p.Type, p);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        ExceptionHelper.HandleException(exception);
                        // Failures are reported to ExceptionHelper and surface to callers only as
                        // the true result.
                        return true;
                    }
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loads every embedded resource ending in ".plate" (the extension is compared
        /// case-insensitively) straight into the parsed cache, replacing same-Type entries. Load
        /// calls it before the folder scan; a type no file names yet is made available under the
        /// resource's name, and a file of the same type found later replaces it.
        /// </summary>
        private void LoadFromResource()
        {
            try
            {
                TraceHelper.WriteInfo("LoadFromResource; LoadFromResource is called");
                lock (LoadLock)
                {
                    Assembly asm = Assembly.GetExecutingAssembly();
                    foreach (string resourceName in asm.GetManifestResourceNames())
                    {
                        // Case-insensitive, so "X.PLATE" and "x.plate" both qualify.
                        if (string.Compare(Path.GetExtension(resourceName), PlateExtenstion, true) == 0)
                        {

                            using (Stream s = asm.GetManifestResourceStream(resourceName))
                            {
                                if (s != null)
                                {
                                    using (StreamReader sr = new StreamReader(s))
                                    {
                                        string xml = sr.ReadToEnd();
                                        try
                                        {
                                            var p = DeserializeString(xml);
                                            if (p != null)
                                            {
                                                // The parsed copy always replaces any cached plate
                                                // with the same Type, including one parsed from a
                                                // file before a reload.
                                                if (_plates.ContainsKey(p.Type))
                                                {
                                                    _plates[p.Type] = p;
                                                }
                                                else
                                                {
                                                    _plates.Add(p.Type, p);
                                                }
                                                // An existing source mapping is kept, so on a reload
                                                // a type that the folder maps to a file keeps its
                                                // file path; the folder scan then drops the cached
                                                // copy again.
                                                if (!_platesData.ContainsKey(p.Type))
                                                    _platesData.Add(p.Type, resourceName);
                                            }
                                            TraceHelper.WriteInfo(
                                                "LoadFromResource; " +
                                                "Loaded Plate From Resource {0} from {1}", p.Type, resourceName);
                                        }
                                        catch (Exception exp)
                                        {
                                            // A resource that fails to parse is logged and
                                            // skipped; the loop continues with the next resource.
                                            TraceHelper.WriteError(
                                                "LoadFromResource; " +
                                                "Exception " + exp.Message);
                                        }
                                    }
                                }
                                else
                                {
                                    // Reached when the manifest returns no stream for a listed
                                    // name; the resource is only logged.
                                    TraceHelper.WriteError(
                                        "LoadFromResource; " +
                                        "Cannot load resouce plate file " + resourceName);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        /// <summary>
        /// Never throws. Read or parse errors go to ExceptionHelper together with the file name,
        /// and null is returned.
        /// </summary>
        public XfePlate Deserialize(string fileName)
        {
            XfePlate ret = null;
            try
            {
                string xml = File.ReadAllText(fileName);
                ret = DeserializeString(xml);
                TraceHelper.WriteInfo("Deserialize; " +
                                                    "Deserialize {0}", fileName);
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception, fileName);
            }
            return ret;
        }

        public XfePlate DeserializeString(string xml)
        {
            // Throws on malformed XML. Deserialize and LoadFromResource catch this, but
            // PlateFromString passes it on to its caller.
            XmlSerializer dcs = new XmlSerializer(typeof(XfePlate));
            StringReader sr = new StringReader(xml);
            XmlTextReader xtr = new XmlTextReader(sr);
            // With no resolver, the reader does not fetch external resources such as DTDs or
            // entities that the XML refers to.
            xtr.XmlResolver = null;
            var ret = (XfePlate)dcs.Deserialize(xtr);
            return ret;
        }

        /// <summary>
        /// Parses without touching either dictionary, so the result is neither cached nor made
        /// available by type.
        /// </summary>
        public IXfePlate PlateFromString(string xml)
        {
            return DeserializeString(xml);
        }

        #endregion

        #region IPartImportsSatisfiedNotification Members

        /// <summary>
        /// MEF calls this once all imports are set. Load runs on a thread-pool task, so queries
        /// made before that task takes LoadLock may find no types.
        /// </summary>
        public void OnImportsSatisfied()
        {
            try
            {
                // Load handles its own exceptions. This catch only sees failures to schedule the
                // task.
                Task.Factory.StartNew(Load);
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        #endregion IPartImportsSatisfiedNotification Members

        /// <summary>
        /// Replaces the imported service; DefinitionsPath reads through it whenever no explicit
        /// path is set.
        /// </summary>
        public void SetConfigurationService(IConfigurationService configurationService)
        {
            ConfigurationService = configurationService;
        }

        /// <summary>
        /// Re-reads the source file on every call and bypasses the parsed cache. It returns a
        /// ConfigurationFile only when the file parses and its Type matches the uppercased key.
        /// </summary>
        public IConfigurationFile GetConfigurationFileForPlateType(string plateType)
        {
            var _plateType = plateType.ToUpper();
            if (!IsPlateTypeAvailable(_plateType))
                throw new XfePlateNotAvailable(_plateType);


            try
            {
               // For a type that is still mapped to a resource name, the disk read fails,
               // Deserialize returns null, and the method returns null.
               string fileName = _platesData[_plateType];
                try
                {
                    var p = Deserialize(fileName);
                    if (p != null)
                    {
                        // A file whose Type differs from the requested key also ends in null.
                        if (p.Type == _plateType)
                            return ConfigurationFile.LoadFromDisk(fileName);                      
                    }
                }
                catch (Exception exception)
                {
                    ExceptionHelper.HandleException(exception);                    
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);                
            }

            // Reached on any mismatch or error; the errors have already been passed to
            // ExceptionHelper.
            return null;
        }
    }
}
