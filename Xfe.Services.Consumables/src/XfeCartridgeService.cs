/*
 * Keeps a catalog of cartridge definitions, read from XML into XfeCartridge objects, and answers
 * queries about each type's layout and instrument compatibility. Once imports are satisfied, Load
 * runs on a background task. It first parses cartridge resources embedded in the assembly, then
 * scans the configured cartridge folder and maps each file to a type by one character of its name.
 * _cartridgesData records where each type's XML lives, and _cartridges caches the parsed
 * definitions. File-based types are parsed on first query. Each query uppercases the type, checks
 * that it is available, fills the cache if needed and reads one property, all under the shared
 * LoadLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;
using System.Xml;

using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Consumables;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.Services.Consumables
{
    /// <summary>
    /// The Shared creation policy makes MEF give every importer the same instance, so all callers
    /// see one catalog.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IXfeCartridgeService))]
    public class XfeCartridgeService : IXfeCartridgeService, IPartImportsSatisfiedNotification
    {
        private static readonly XmlSerializer XfeCartridgeSerializer = new XmlSerializer(typeof(XfeCartridge));

        /// <summary>
        /// Holds parsed cartridges keyed by the Name in their XML. Load drops an entry when a
        /// folder file takes over its type, and DeserializeCartridge adds it back on first query.
        /// </summary>
        private readonly Dictionary<string, XfeCartridge> _cartridges;
        private const string CartridgeExtenstion = ".cartridge";

        /// <summary>
        /// Maps a type key to the place its XML lives: a file path from the folder scan or a
        /// manifest resource name from LoadFromResource. The keys here decide which types count as
        /// available.
        /// </summary>
        private readonly Dictionary<string, string> _cartridgesData;

        /// <summary>
        /// Supplies the cartridge folder path that Load reads, so it must be set before
        /// OnImportsSatisfied starts Load.
        /// </summary>
        [Import]
        protected IConfigurationService ConfigurationService { get; set; }

        /// <summary>
        /// Takes the ninth character (index 8) of a name at least ten characters long as the type,
        /// and returns an empty string otherwise. For example, "abcdefghQ.cartridge" gives "Q",
        /// while null or a nine-character name gives "" and Load skips it. The character keeps its
        /// case.
        /// </summary>
        private string TypeFomFileName(string FileName) {
            String CType = "";
            if ((FileName != null) && (FileName.Length >= 10)) {
                CType = FileName.Substring(8,1);
            }
            return CType;            
        }

        public XfeCartridgeService()
        {
            _cartridges = new Dictionary<string, XfeCartridge>();
            _cartridgesData = new Dictionary<string, string>();
        }

        /// <summary>
        /// Copies the keys under the lock, so callers get a snapshot that later changes by Load do
        /// not touch. Before the background Load has run, the list is empty.
        /// </summary>
        public List<string> AvailableTypes
        {
            get
            {
                var retval = new List<string>();
                lock (LoadLock) {
                    foreach (var key in _cartridgesData.Keys.AsEnumerable())
                        retval.Add(key);
                }
                return retval;
            }
        }

        /// <summary>
        /// Uppercases the argument before the lookup, so "q" and "Q" look up the same key. A null
        /// argument throws NullReferenceException from ToUpper.
        /// </summary>
        public bool IsCartridgeTypeAvailable(string cartridgeType)
        {
            bool retval = false;
            lock (LoadLock) {
                string CT = cartridgeType.ToUpper();
                retval = _cartridgesData.ContainsKey(CT);
            }
            return retval;
        }

        /// <summary>
        /// Reports only whether a parsed definition is already cached, not whether the type's XML
        /// could be parsed.
        /// </summary>
        public bool IsCartridgeTypeDeserialized(string cartridgeType)
        {
            bool retval = false;
            lock (LoadLock) {
                string CT = cartridgeType.ToUpper();
                retval = _cartridges.ContainsKey(CT);
            }
            return retval;
        }

        /// <summary>
        /// Sets the pattern for the property lookups below: throw XfeCartridgeNotAvailable for an
        /// unknown type, parse on a cache miss, then read one field. Calling
        /// IsCartridgeTypeAvailable while LoadLock is held works because a C# lock is re-entrant on
        /// the same thread.
        /// </summary>
        public double DefaultKsvFromCartridgeType(string cartridgeType)
        {
            lock (LoadLock) {
                string CT = cartridgeType.ToUpper();
                if (IsCartridgeTypeAvailable(CT) == false) 
                    throw new XfeCartridgeNotAvailable(CT);
                // DeserializeCartridge returns true on failure, so this throws only when the cache
                // had no entry and parsing failed. A cached type skips parsing entirely.
                if ((_cartridges.ContainsKey(CT) == false) && DeserializeCartridge(CT)) 
                    throw new XfeCartridgeNotAvailable(CT);
                return _cartridges[CT].DefaultKsv;
            }
        }

        /// <summary>
        /// Uses the same check-and-parse sequence as DefaultKsvFromCartridgeType and returns the
        /// row count.
        /// </summary>
        public int NumRowFromCartridgeType(string cartridgeType)
        {
            lock (LoadLock) {
                string CT = cartridgeType.ToUpper();
                if (IsCartridgeTypeAvailable(CT) == false)
                    throw new XfeCartridgeNotAvailable(CT);
                if ((_cartridges.ContainsKey(CT) == false) && DeserializeCartridge(CT)) 
                    throw new XfeCartridgeNotAvailable(CT);
                return _cartridges[CT].Rows;
            }
        }

        public int NumColumsFromCartridgeType(string cartridgeType)
        {
            lock (LoadLock) {
                string CT = cartridgeType.ToUpper();
                if (IsCartridgeTypeAvailable(CT) == false)
                    throw new XfeCartridgeNotAvailable(CT);
                if ((_cartridges.ContainsKey(CT) == false) && DeserializeCartridge(CT)) 
                    throw new XfeCartridgeNotAvailable(CT);
                return _cartridges[CT].Columns;
            }
        }

        public int OffsetFromCartridgeType(string cartridgeType)
        {
            lock (LoadLock) {
                string CT = cartridgeType.ToUpper();
                if (IsCartridgeTypeAvailable(CT) == false)
                    throw new XfeCartridgeNotAvailable(CT);
                if ((_cartridges.ContainsKey(CT) == false) && DeserializeCartridge(CT)) 
                    throw new XfeCartridgeNotAvailable(CT);
                return _cartridges[CT].Offset;
            }
        }

        public int NumPortsFromCartridgeType(string cartridgeType)
        {
            lock (LoadLock) {
                string CT = cartridgeType.ToUpper();
                if (IsCartridgeTypeAvailable(CT) == false)
                    throw new XfeCartridgeNotAvailable(CT);
                if ((_cartridges.ContainsKey(CT) == false) && DeserializeCartridge(CT)) 
                    throw new XfeCartridgeNotAvailable(CT);
                return _cartridges[CT].NumPorts;
            }
        }

        public int NumAnalytesFromCartridgeType(string cartridgeType)
        {
            lock (LoadLock) {
                string CT = cartridgeType.ToUpper();
                if (IsCartridgeTypeAvailable(CT) == false)
                    throw new XfeCartridgeNotAvailable(CT);
                if ((_cartridges.ContainsKey(CT) == false) && DeserializeCartridge(CT)) 
                    throw new XfeCartridgeNotAvailable(CT);
                return _cartridges[CT].NumAnalytes;
            }
        }

        public int NumProbesFromCartridgeType(string cartridgeType)
        {
            lock (LoadLock) {
                string CT = cartridgeType.ToUpper();                
                if (IsCartridgeTypeAvailable(CT) == false)
                    throw new XfeCartridgeNotAvailable(CT);
                if ((_cartridges.ContainsKey(CT) == false) && DeserializeCartridge(CT)) 
                    throw new XfeCartridgeNotAvailable(CT);
                // The probe count is the grid size: for example, 8 rows and 12 columns give 96.
                return _cartridges[CT].Columns * _cartridges[CT].Rows;
            }
        }

        public bool PerAvailability(string cartridgeType)
        {
            lock (LoadLock) {
                string CT = cartridgeType.ToUpper();                
                if (IsCartridgeTypeAvailable(CT) == false)                
                    throw new XfeCartridgeNotAvailable(CT);
                if ((_cartridges.ContainsKey(CT) == false) && DeserializeCartridge(CT)) 
                    throw new XfeCartridgeNotAvailable(CT);
                return _cartridges[CT].PerAvailability;
            }
        }

        /// <summary>
        /// Being static, the lock is shared by every instance. It guards both dictionaries during
        /// loading and lookups.
        /// </summary>
        private static readonly object LoadLock = new object();
        
        /// <summary>
        /// Any exception here, including a missing or unreadable folder, goes to ExceptionHelper.
        /// The catalog can then hold only the embedded types.
        /// </summary>
        private void Load()
        {
            try {                
                TraceHelper.WriteInfo("Load; Load is called");
                lock (LoadLock) {
                    // Resources are loaded first so that folder files found below can override
                    // them.
                    LoadFromResource();
                    // Only files with the cartridge extension in the folder itself are listed,
                    // because GetFiles does not search subfolders by default.
                    var allcartfiles = Directory.GetFiles(ConfigurationService.Get<string>(ConfigurationSetting.PathCartridge), "*" + CartridgeExtenstion);                    
                    foreach (var file in allcartfiles) {
                        // A failure on one file is reported and the scan goes on with the next
                        // file.
                        try {
                            var FileCartridgeType = TypeFomFileName(Path.GetFileName(file));
                            // Names too short to carry a type character are ignored.
                            if (FileCartridgeType.Length > 0)
                            {
                                // When two files share a type character, the later file in
                                // Directory.GetFiles order wins. That order is not guaranteed.
                                // A file replaces the built-in definition of its type.
                                _cartridges.Remove(FileCartridgeType);
                                if (_cartridgesData.ContainsKey(FileCartridgeType)) {
                                    _cartridgesData[FileCartridgeType] = file;
                                } else {
                                    _cartridgesData.Add(FileCartridgeType, file);
                                }
                            }
                        }
                        catch (Exception ex) {
                            ExceptionHelper.HandleException(ex);
                        }
                    }
                }
            }
            catch (Exception ex) {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Parses the XML mapped to the type and caches the result under the cartridge's Name.
        /// Returns false on success, and true when the type is unmapped or parsing throws, which is
        /// why callers throw on true.
        /// </summary>
        private bool DeserializeCartridge(string cartridgeType) {
            try {
                var CT = cartridgeType.ToUpper();                
                if (_cartridgesData.ContainsKey(CT) == false)
                    return true;
                TraceHelper.WriteInfo("DeserializeCartridge; DeserializeCartridge is called");
                lock (LoadLock) {
                    try {
                        // Treats the mapped entry as a disk path. Deserialize reports its own
                        // errors and returns null.
                        var Cartridge = Deserialize(_cartridgesData[CT]);
                        // A Version of 0.0 is stored as 1.0.
                        if (Cartridge.Version == 0.0)
                            Cartridge.Version = 1.0;
                        if (Cartridge != null) {
                            // Stores the cartridge under the Name from its XML, not under CT,
                            // while the lookups read _cartridges[CT]. The two must agree.
                            if (_cartridges.ContainsKey(Cartridge.Name))
                                _cartridges[Cartridge.Name] = Cartridge;
                            else
                                _cartridges.Add(Cartridge.Name, Cartridge);
                        }
                    }
                    catch (Exception ex) {
                        ExceptionHelper.HandleException(ex);
                        return true;
                    }
                }
            }
            catch (Exception ex) {
                ExceptionHelper.HandleException(ex);
                return true;
            }          
            return false;
        }

        /// <summary>
        /// This fills _cartridges from embedded ".Cartridge" resources, matched case-insensitively.
        /// Load calls it before the folder scan; a type no file names yet is made available under
        /// the resource's name, and a file of the same type found later replaces it.
        /// </summary>
        private void LoadFromResource()
        {
            try
            {
                TraceHelper.WriteInfo("LoadFromResource; LoadFromResource is called");
                lock (LoadLock)
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    foreach (var sname in assembly.GetManifestResourceNames())
                    {
                        // With ignoreCase set to true, any casing of the extension matches, such
                        // as ".cartridge" or ".CARTRIDGE".
                        if (String.Compare(Path.GetExtension(sname), ".Cartridge", true) == 0)
                        {                           
                            using (Stream stream = assembly.GetManifestResourceStream(sname)) {
                                if (stream != null) {
                                    using (StreamReader reader = new StreamReader(stream)) {
                                        string val = reader.ReadToEnd();
                                        try
                                        {                                            
                                            // A resource that fails to parse is reported and
                                            // skipped, and the loop goes on to the next resource.
                                            var Cartridge = DeserializeString(val);
                                            if (Cartridge != null)
                                            {
                                                if (_cartridges.ContainsKey(Cartridge.Name))
                                                    _cartridges[Cartridge.Name] = Cartridge;
                                                else
                                                    _cartridges.Add(Cartridge.Name, Cartridge);
                                                // Records the resource name only when the key is
                                                // new, so an existing mapping under that name is
                                                // kept.
                                                if (!_cartridgesData.ContainsKey(Cartridge.Name))
                                                    _cartridgesData.Add(Cartridge.Name, sname);
                                            }
                                            TraceHelper.WriteInfo("LoadFromResource; Loaded Cartridge From Resource {0} from {1}", Cartridge.Name, sname);
                                        }
                                        catch (Exception ex)
                                        {
                                            ExceptionHelper.HandleException(ex);
                                        }
                                    }
                                }
                                else {
                                    TraceHelper.WriteError("LoadFromResource; Cannot load resouce cartridge file " + sname);
                                }
                            }                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the file can't be read or parsed. The path is
        /// passed to the error handler for context.
        /// </summary>
        private static XfeCartridge Deserialize(String fileName)
        {
            XfeCartridge Cartridge = null;
            try
            {
                Cartridge = DeserializeString(File.ReadAllText(fileName));
                TraceHelper.WriteInfo("Deserialize; Loaded Cartridge {0} from {1}", Cartridge.Name, fileName);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex, fileName);
            }
            return Cartridge;
        }

        /// <summary>
        /// Parses XML supplied by the caller without touching the catalog. Parse errors reach the
        /// caller.
        /// </summary>
        public IXfeCartridge CartridgeFromString(String xml)
        {
            return DeserializeString(xml);
        }

        private static XfeCartridge DeserializeString(string xml)
        {
            var Serializer = new XmlSerializer(typeof(XfeCartridge));            
            var SR = new StringReader(xml);
            var XMLR = new XmlTextReader(SR);
            // Clearing the resolver stops the reader from fetching external DTDs or entities that
            // the XML refers to.
            XMLR.XmlResolver = null;
            return (XfeCartridge)Serializer.Deserialize(XMLR);
        }

        #region IPartImportSatisfiedNotification

        /// <summary>
        /// MEF calls this after ConfigurationService is imported. StartNew returns at once, so
        /// queries that arrive before Load takes the lock can find no types and throw
        /// XfeCartridgeNotAvailable. Exceptions inside Load are caught there; this catch covers
        /// only starting the task.
        /// </summary>
        public void OnImportsSatisfied()
        {
            try {
                Task.Factory.StartNew(Load);
            }
            catch (Exception ex) {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        /// <summary>
        /// Unlike the lookups above, this runs without LoadLock and parses the mapped entry on
        /// every call instead of using the cache. It returns the configuration file only when the
        /// parsed Name equals the argument as given. Otherwise, or on any error, it returns null.
        /// </summary>
        public IConfigurationFile GetConfigurationFileForCartridgeType(String cartridgeType)
        {            
            string CT = cartridgeType.ToUpper();
            if (IsCartridgeTypeAvailable(CT) == false)
                throw new XfeCartridgeNotAvailable(CT);
            try {
                var fullName = _cartridgesData[CT];
                try {
                    var Cartridge = Deserialize(fullName);
                    if ((Cartridge != null) && (Cartridge.Name == cartridgeType))
                        return ConfigurationFile.LoadFromDisk(fullName);
                }
                catch (Exception ex) {
                    ExceptionHelper.HandleException(ex);
                }
            }
            catch (Exception ex) {
                ExceptionHelper.HandleException(ex);
            }
            return null;
        }

        /// <summary>
        /// Returns a null InstrumentsCompatibility unchanged. IsCartridgeCompatibleWithInstrument
        /// treats null as compatible with every instrument.
        /// </summary>
        public string InstrumentsCompatibility(string cartridgeType)
        {
            lock (LoadLock)
            {
                string CT = cartridgeType.ToUpper();
                if (IsCartridgeTypeAvailable(CT) == false)
                    throw new XfeCartridgeNotAvailable(CT);
                if ((_cartridges.ContainsKey(CT) == false) && DeserializeCartridge(CT))
                    throw new XfeCartridgeNotAvailable(CT);
                return _cartridges[CT].InstrumentsCompatibility;

            }
        }

        public bool IsCartridgeCompatibleWithInstrument(string cartridgeType, IInstrumentType instrumentType)
        {
            bool retval = false;
            string InstrumentsList = InstrumentsCompatibility(cartridgeType);
            // A missing list means no restriction.
            if (InstrumentsList == null)
                return true;
            char[] sep = { ';' };
            // Splits into at most 12 parts: for example, "XFe24;XFe96" gives ["XFe24", "XFe96"].
            // Names are compared exactly and case-sensitively, so whitespace around a name
            // prevents a match.
            var instruments = InstrumentsList.Split(sep, 12).ToList();

            // A device without a case here leaves the result false.
            switch (instrumentType.Device)
            {
                case InstrumentTypeID.XFe24:
                    if (instruments.Contains("XFe24"))
                        retval = true;
                    break;
                case InstrumentTypeID.XFe24H:
                    if (instruments.Contains("XFe24H"))
                        retval = true;
                    break;
                // XFp and XFeP share one check and accept either spelling in the list. XFpH
                // likewise accepts XFePH or XFpH.
                case InstrumentTypeID.XFp:
                case InstrumentTypeID.XFeP:
                    if (instruments.Contains("XFeP") || instruments.Contains("XFp"))
                        retval = true;
                    break;
                case InstrumentTypeID.XFpH:
                    if (instruments.Contains("XFePH") || instruments.Contains("XFpH"))
                        retval = true;
                    break;
                case InstrumentTypeID.XFe96:
                    if (instruments.Contains("XFe96"))
                        retval = true;
                    break;
                case InstrumentTypeID.XFe96H:
                    if (instruments.Contains("XFe96H"))
                        retval = true;
                    break;
                case InstrumentTypeID.XFe96P:
                    if (instruments.Contains("XFe96P"))
                        retval = true;
                    break;
                case InstrumentTypeID.RalriVik:
                    if (instruments.Contains("RalriVik"))
                        retval = true;
                    break;
                case InstrumentTypeID.XFe24P:
                    if (instruments.Contains("XFe24P"))
                        retval = true;
                    break;
                case InstrumentTypeID.XFe24PH:
                    if (instruments.Contains("XFe24PH"))
                        retval = true;
                    break;
            }
            return retval;
        }
    }
}
