/*
 * Holds one assay's settings, hardware and run metadata together with its child objects: protocol,
 * plate, cartridge, groups, strategies and data set. The constructor creates empty children and
 * gives FileName a GUID, which IsNew and Name read to tell an unsaved assay. After a run,
 * SetLicensedFeatures encrypts the used features into LicensedFeatures with an AES key built from
 * InstrumentSerialNumber and LastRunOn, and GetLicensedFeatures reverses this, so both need the
 * same two values. DeepClone copies some children deeply and shares the rest; Dispose releases the
 * children.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Practices.Prism.ViewModel;

using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Diagnostics;
using System.Windows.Forms;
using System.Text;
using System.Collections.ObjectModel;
using MIRONO.Client.Domain.Assay.Titration;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Helpers;

namespace MIRONO.Client.Domain.Assay
{
    public class XfeAssay : IXfeAssay, IDisposable
    {
        private string _name;
        private Guid _instrument;
        private Guid _appId;
        private int _templateId;
        private double? _ksv;
        private AssayDataSet _assayDataSet;
        private string _sessionData;
        private Cartridge _cartridge;
        private Plate _plate;
        private List<WellGroup> _groups;
        private List<ExtraParameterInfo> _extraParameters;
        private InstrumentProtocol _protocol;
        private AssayStrategies _assayStrategies;
        private AssayType _assayType;
        private TitrateSource _titrateSource;
        private string _titratePort;
        private string _fileName;
        private string _resultFileName;
        private string _projectName;
        private string _projectNumber;
        private string _lastRunBy;
        private DateTime? _lastRunOn;
        private DateTimeOffset? _lastRunOnOffset;
        private double _atmosphericPressure;
        private double _defaultBufferCapacity;
        private string _notes;
        private string _analyticalNotes;
        private string _dataQCNotes;
        private string _principalInvestigator;
        private decimal? _wellVolume;
        private string _createdBy;
        private DateTime? _createdOn;
        private DateTimeOffset? _createdOnOffset;
        private string _versionStamp;
        private string _swVersion;
        private int _currentVersion;
        private string _mainBoardFirmware;
        private string _EO1Firmware;
        private string _EO2Firmware;
        private string _pic24Firmware;
        private string _platedBy;
        private DateTime? _platedOn;
        private DateTimeOffset? _platedOnOffset;
        private string _instrumentSerialNumber;
        private string _templateNotes;
        private bool _isTemplate;
        private bool _isUserTemplate;
        private bool _isSeahorseTemplate;
        private bool _isLocked;
        private bool _useHeatMapRuntime;
        private object _tag;
        private string _plateBarcode;
        private string _cartridgeBarcode;
        private string _notificationList;
        private string _assayTemplate;
        /// <summary>
        /// Public and mutable: the constructor copies whatever it holds at that moment into
        /// VersionStamp.
        /// </summary>
        public static string CurrentVersionStamp = "12";
        private int _runCount;
        private double _defaultCalibrationPh;
        private string _instructions;
        private string _modifiedBy;
        private DateTime? _modifiedOn;
        private DateTimeOffset? _modifiedOnOffset;
        private double _defaultBufferFactor;
        public static string AssayTemplateDefaultName = "New";
        private double _setTemperature;
        private string _assayKitBarcode;
        private string _assayKitSWID;
        private bool _assayKitValidated;
        private bool _doO2Qc;
        private bool _dopHQc;
        private bool _kVolumeChanged;

        /// <summary>
        /// FileName starts as a new GUID string, so IsNew is true and Name returns the stored name
        /// until a real file name is assigned. TitrateCompounds is left null. The
        /// AtmosphericPressure setter is never called here, so its field stays 0 rather than the
        /// 740 that setter applies.
        /// </summary>
        public XfeAssay()
        {
            Instrument = System.Guid.Empty;
            AppId = System.Guid.Empty; 
            FileName = System.Guid.NewGuid().ToString();  
            Groups = new List<WellGroup>();
            Protocol = new InstrumentProtocol();
            AssayStrategies = new AssayStrategies();
            Plate = new Plate();
            Cartridge = new Cartridge();
            AssayDataSet = new AssayDataSet();            
            // CreatedOn is local time. ModifiedOn, ModifiedOnOffset and ModifiedBy fall back to
            // the created values until they are set.
            CreatedOn = DateTime.Now;
            CreatedOnOffset = DateTimeOffset.Now;
            TemplateId = -1;
            // Records the version of the running application; SetSoftwareVersion refreshes it
            // later.
            SWVersion = Application.ProductVersion;
            VersionStamp = CurrentVersionStamp;
            AssayTemplate = XfeAssay.AssayTemplateDefaultName;
            RunCount = 0;
            ExtraParameters = new List<ExtraParameterInfo>();
            AuditTrail = new List<AuditTrailEntry>();
            SetTemperature = 0;
            AssayKitBarcode = string.Empty;
            AssayKitSWID = string.Empty;
            AssayKitValidated = false;
            DoO2QC = true;
            DopHQC = true;
        }

        #region Methods

        /// <summary>
        /// Only AssayDataSet is null-checked, so Protocol, AssayStrategies, Plate, Cartridge,
        /// Groups and ExtraParameters must be non-null here. Afterwards the object still holds the
        /// disposed children, with empty lists and empty text fields.
        /// </summary>
        public void Dispose()
        {
            Groups.Clear();
            Protocol.Dispose();
            AssayStrategies.Dispose();
            Plate.Dispose();
            Cartridge.Dispose();
            if (AssayDataSet != null)
            {
                AssayDataSet.Dispose();
            }
            SessionData = String.Empty;
            AnalyticalNotes = String.Empty;
            DataQCNotes = String.Empty;
            Notes = String.Empty; 
            TemplateNotes = String.Empty;
            Instructions = String.Empty;
            ExtraParameters.Clear();
        }

        /// <summary>
        /// Returns FileName, so it is a GUID string only while the assay is new.
        /// </summary>
        public string Guid
        {
            get { return FileName; }
        }

        public Guid Instrument
        {
            get { return _instrument; }
            set { _instrument = value; }
        }

        public Guid AppId
        {
            get { return _appId; }
            set { _appId = value; }
        }

        public string AssayKitBarcode
        {
            get { return _assayKitBarcode; }
            set { _assayKitBarcode = value; }
        }

        public bool AssayKitValidated
        {
            get { return _assayKitValidated; }
            set { _assayKitValidated = value; }
        }

        public string AssayKitSWID
        {
            get { return _assayKitSWID; }
            set { _assayKitSWID = value; }
        }

        public int TemplateId
        {
            get { return _templateId; }
            set { _templateId = value; }
        }

        public double? Ksv
        {
            get { return _ksv; }
            set { _ksv = value; }
        }

        public AssayDataSet AssayDataSet
        {
            get { return _assayDataSet; }
            set { _assayDataSet = value; }
        }

        public string SessionData
        {
            get { return _sessionData; }
            set { _sessionData = value; }
        }

        public Cartridge Cartridge
        {
            get { return _cartridge; }
            set { _cartridge = value; }
        }

        public Plate Plate
        {
            get { return _plate; }
            set { _plate = value; }
        }

        public List<WellGroup> Groups
        {
            get { return _groups; }
            set { _groups = value; }
        }

        /// <summary>
        /// Excluded from XmlSerializer output, so a deserialized assay starts with false.
        /// </summary>
        [XmlIgnore]
        public bool KVolumeChanged
        {
            get { return _kVolumeChanged; }
            set { _kVolumeChanged = value; }
        }

        public List<ExtraParameterInfo> ExtraParameters
        {
            get { return _extraParameters; }
            set { _extraParameters = value; }
        }

        public InstrumentProtocol Protocol
        {
            get { return _protocol; }
            set { _protocol = value; }
        }

        public AssayStrategies AssayStrategies
        {
            get { return _assayStrategies; }
            set { _assayStrategies = value; }
        }

        public AssayType AssayType
        {
            get { return _assayType; }
            set { _assayType = value; }
        }

        public TitrateSource TitrateSource
        {
            get { return _titrateSource; }
            set { _titrateSource = value; }
        }

        public string TitratePort
        {
            get { return _titratePort; }
            set { _titratePort = value; }
        }

        public ObservableCollection<TitrateCompound> TitrateCompounds { get; set; }

        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        public string ResultFileName
        {
            get { return _resultFileName; }
            set { _resultFileName = value; }
        }

        public string ProjectName
        {
            get { return _projectName; }
            set { _projectName = value; }
        }

        public string ProjectNumber
        {
            get { return _projectNumber; }
            set { _projectNumber = value; }
        }

        public string LastRunBy
        {
            get { return _lastRunBy; }
            set { _lastRunBy = value; }
        }

        public DateTime? LastRunOn
        {
            get { return _lastRunOn; }
            set { _lastRunOn = value; }
        }

        public DateTimeOffset? LastRunOnOffset
        {
            get { return _lastRunOnOffset; }
            set { _lastRunOnOffset = value; }
        }

        public string Name
        {
            
            get
            {
                // A new assay returns the name given through the setter. Otherwise the name is the
                // file name without folder and extension, e.g. "Runs\Test 1.xml" gives "Test 1".
                // If the path call throws, the exception goes to ExceptionHelper.HandleException
                // and the stored name is returned.
                string name = _name;
                try
                {
                    if (!IsNew())
                    {
                        name = System.IO.Path.GetFileNameWithoutExtension(FileName);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
                return name;
            }
            set
            { _name = value; }
        }

        public double AtmosphericPressure
        {
            get { return _atmosphericPressure; }
            set 
            {
                // 0 is treated as unset and replaced by 740; any other value, including a negative
                // one, is stored as given.
                if (value != 0)
                {
                    _atmosphericPressure = value; 
                }
                else
                {
                    _atmosphericPressure = 740; 
                }
            }
        }

        public double DefaultBufferCapacity
        {
            get { return _defaultBufferCapacity; }
            set { _defaultBufferCapacity = value; }
        }

        public double DefaultBufferFactor
        {
            get { return _defaultBufferFactor; }
            set { _defaultBufferFactor = value; }
        }

        public string Notes
        {
            get { return _notes; }
            set { _notes = value; }
        }

        public string AnalyticalNotes
        {
            get { return _analyticalNotes; }
            set { _analyticalNotes = value; }
        }

        public string DataQCNotes
        {
            get { return _dataQCNotes; }
            set { _dataQCNotes = value; }
        }
        /// <summary>
        /// To Disabled DoO2QC & DopHQC both are same time
        /// </summary>
        public bool DoO2QC
        {
            get { return _doO2Qc; }
            set
            {
                // Setting this false while pH QC is already off turns DopHQC back on, so the
                // setters never leave both false. For example, DopHQC = false followed by DoO2QC =
                // false ends with DopHQC true. The inner set passes true, so it does not recurse.
                _doO2Qc = value;
                if (!value && !_dopHQc)
                {
                    DopHQC = true;
                }
            }
        }

        /// <summary>
        /// To Disabled DoO2QC & DopHQC both are same time
        /// </summary>
        public bool DopHQC
        {
            get { return _dopHQc; }
            set
            {
                // Mirrors DoO2QC: turning this off while O2 QC is off turns DoO2QC back on.
                _dopHQc = value;
                if (!value && !_doO2Qc)
                {
                    DoO2QC = true;
                }
            }
        }
        
        public string PrincipalInvestigator
        {
            get { return _principalInvestigator; }
            set { _principalInvestigator = value; }
        }

        public decimal? WellVolume
        {
            get { return _wellVolume; }
            set { _wellVolume = value; }
        }

        public string CreatedBy
        {
            get { return _createdBy; }
            set { _createdBy = value; }
        }

        public DateTime? CreatedOn
        {
            get { return _createdOn; }
            set { _createdOn = value; }
        }
        public DateTimeOffset? CreatedOnOffset
        {
            get { return _createdOnOffset; }
            set { _createdOnOffset = value; }
        }

        public string VersionStamp
        {
            get { return _versionStamp; }
            set { _versionStamp = value; }
        }

        public string SWVersion
        {
            get { return _swVersion; }
            set { _swVersion = value; }
        }

        public int CurrentVersion
        {
            get { return _currentVersion; }
            set { _currentVersion = value; }
        }

        public string MainBoardFirmware
        {
            get { return _mainBoardFirmware; }
            set { _mainBoardFirmware = value; }
        }

        public string EO1Firmware
        {
            get { return _EO1Firmware; }
            set { _EO1Firmware = value; }
        }

        public string EO2Firmware
        {
            get { return _EO2Firmware; }
            set { _EO2Firmware = value; }
        }

        public string Pic24Firmware
        {
            get { return _pic24Firmware; }
            set { _pic24Firmware = value; }
        }

        public double SetTemperature
        {
            get { return _setTemperature; }
            set { _setTemperature = value; }
        }

        public string PlatedBy
        {
            get { return _platedBy; }
            set { _platedBy = value; }
        }

        public DateTime? PlatedOn
        {
            get { return _platedOn; }
            set { _platedOn = value; }
        }

        public DateTimeOffset? PlatedOnOffset
        {
            get { return _platedOnOffset; }
            set { _platedOnOffset = value; }
        }

        public string InstrumentSerialNumber
        {
            get { return _instrumentSerialNumber; }
            set { _instrumentSerialNumber = value; }
        }

        public string TemplateNotes
        {
            get { return _templateNotes; }
            set { _templateNotes = value; }
        }

        public bool IsTemplate
        {
            get { return _isTemplate; }
            set { _isTemplate = value; }
        }

        public bool IsUserTemplate
        {
            get { return _isUserTemplate; }
            set { _isUserTemplate = value; }
        }

        public bool IsSeahorseTemplate
        {
            get { return _isSeahorseTemplate; }
            set { _isSeahorseTemplate = value; }
        }

        public bool IsLocked
        {
            get { return _isLocked; }
            set { _isLocked = value; }
        }

        public bool UseHeatMapRuntime
        {
            get { return _useHeatMapRuntime; }
            set { _useHeatMapRuntime = value; }
        }

        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        public string PlateBarcode
        {
            get { return _plateBarcode; }
            set { _plateBarcode = value; }
        }

        public string CartridgeBarcode
        {
            get { return _cartridgeBarcode; }
            set { _cartridgeBarcode = value; }
        }

        public string NotificationList
        {
            get { return _notificationList; }
            set { _notificationList = value; }
        }

        public string AssayTemplate
        {
            get { return _assayTemplate; }
            set { _assayTemplate = value; }
        }

        public int RunCount
        {
            get { return _runCount; }
            set { _runCount = value; }
        }

        public double DefaultCalibrationPH
        {
            get { return _defaultCalibrationPh; }
            set { _defaultCalibrationPh = value; }
        }

        public string Instructions
        {
            get { return _instructions; }
            set { _instructions = value; }
        }

        public DateTime? ModifiedOn
        {
            get 
            {
                // Falls back to CreatedOn until a modification time is stored.
                if (_modifiedOn.HasValue)
                {
                    return _modifiedOn;
                }
                else
                {
                    return CreatedOn;
                }
            }
            set { _modifiedOn = value; }
        }

        public DateTimeOffset? ModifiedOnOffset
        {
            get
            {
                // The test reads _modifiedOn, not _modifiedOnOffset. Once ModifiedOn has a value,
                // the stored offset is returned even if it is null; CreatedOnOffset is used only
                // while ModifiedOn is unset.
                if (_modifiedOn.HasValue)
                {
                    return _modifiedOnOffset;
                }
                else
                {
                    return CreatedOnOffset;
                }
            }
            set { _modifiedOnOffset = value; }
        }

        public string ModifiedBy
        {
            // A null or empty value falls back to CreatedBy.
            get { if (!string.IsNullOrEmpty (_modifiedBy)) 
            { return _modifiedBy;}
            else
            { return CreatedBy;} }
            set { _modifiedBy = value; }
        }

        public string LicensedFeatures { get; set; }

        /// <summary>
        /// Excluded from XmlSerializer output; the constructor starts it as an empty list.
        /// </summary>
        [XmlIgnore]
        public List<AuditTrailEntry> AuditTrail { get; set; }

        public bool HasRun()
        {
            int i = 0;
            // True only when the data set exists, holds at least one rate span, and the first span
            // is valid. The Count test comes before the index, so an empty list gives false
            // instead of throwing.
            return AssayDataSet != null && AssayDataSet.RateSpans != null && AssayDataSet.RateSpans.Count > 0 && i >= 0 && AssayDataSet.RateSpans[i].ValideRate;
        }

        public bool IsNew()
        {
            Guid assay;
            // An assay counts as new while FileName parses as a GUID, as the constructor sets it;
            // a saved file named with a GUID string also counts.
            return System.Guid.TryParse(FileName, out assay);
        }

        /// <summary>
        /// set assay Sw version
        /// </summary>
        public void SetSoftwareVersion()
        {
            SWVersion = Application.ProductVersion;
        }

        #region Licensing

        public void SetLicensedFeatures(IEnumerable<ILicenseUsage> LicensedProducts)
        {
            // Nothing is written without a valid run and a LastRunOn value, because ComputeKey
            // reads LastRunOn.Value. In that case any earlier LicensedFeatures string is kept.
            if (!HasRun() || !LastRunOn.HasValue)
            {
                return;
            }

            string data = LicenseHelper.GetAssayFeatureListString(LicensedProducts);
            using (var aesAlg = new AesCryptoServiceProvider())
            {
                // A new random IV is made on every call, so the same features give different text
                // each time. The IV is stored unencrypted in front of the ciphertext, and the
                // reader takes it from there.
                aesAlg.GenerateIV();
                string iv = Convert.ToBase64String(aesAlg.IV);
                
                // ComputeKey returns 32 bytes, so this is AES-256 in CBC mode with PKCS7 padding;
                // GetLicensedFeatures must use the same settings.
                aesAlg.Key = ComputeKey();
                aesAlg.Padding = PaddingMode.PKCS7;
                aesAlg.Mode = CipherMode.CBC;

                // Create encryptor object
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);


                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer flushes it and closes the CryptoStream, which
                        // writes the final padded block. That is why ToArray is read only after
                        // these using blocks end; ToArray still works on the closed MemoryStream.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(data);
                        }
                    }
                    data = Convert.ToBase64String(msEncrypt.ToArray());
                }

                // Stored as base64 IV, '@', base64 ciphertext; '@' never appears in base64, so the
                // reader's split on it is unambiguous.
                LicensedFeatures = iv + "@" + data;
            }
        }

        /// <summary>
        /// Reads the LicensedFeatures property and returns a name/license type pair containing the features used in the assay.
        /// </summary>
        /// <returns></returns>
        public IDictionary<string, LicenseType> GetLicensedFeatures()
        {
            IDictionary<string, LicenseType> features = new Dictionary<string, LicenseType>();
            try
            {
                // Has the same preconditions as the writer. Because the key depends on
                // InstrumentSerialNumber and LastRunOn, a change to either since
                // SetLicensedFeatures makes decryption fail or produce text that does not parse.
                if (!HasRun() || !LastRunOn.HasValue || string.IsNullOrEmpty(LicensedFeatures))
                {
                    return features;
                }

                string[] tmp = LicensedFeatures.Split(new char[] { '@' });

                // Fewer than two parts means there is no '@', so the string is not in the writer's
                // form.
                if (tmp.Length < 2)
                {
                    return features;
                }
                string data = string.Empty;

                using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
                {
                    byte[] iv = Convert.FromBase64String(tmp[0]);
                    byte[] encryptedData = Convert.FromBase64String(tmp[1]);
                    aesAlg.IV = iv;
                    aesAlg.Key = ComputeKey();
                    aesAlg.Padding = PaddingMode.PKCS7;
                    aesAlg.Mode = CipherMode.CBC;

                    // Create a decrytor to perform the stream transform.
                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                    // Create the streams used for decryption.
                    using (MemoryStream msDecrypt = new MemoryStream(encryptedData))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                data = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }

                // Each entry must be "name|type", with a type that Enum.TryParse accepts as
                // LicenseType; other entries, such as an empty one after a trailing ';', are
                // skipped. A repeated name makes Dictionary.Add throw, and the catch below then
                // returns the entries added before it.
                foreach (string feature in data.Split(new char[] { ';' }))
                {
                    string[] split = feature.Split(new char[] { '|' });

                    LicenseType type;
                    if ((split.Length >= 2) && Enum.TryParse(split[1], out type))
                    {
                        features.Add(split[0], type);
                    }
                }
            }
            catch (Exception ex)
            {
                // Base64, padding, decryption and duplicate-name errors end here: they are traced,
                // and whatever was collected is returned.
                TraceHelper.WriteError("GetLicensedFeatures; While unpacking Licensed Features string: " + ex.Message);
            }

            return features;
        }

        private byte[] ComputeKey()
        {
            // The key text is the serial number followed by LastRunOn as a UTC file-time number,
            // cut or padded with 'X' to exactly 32 characters and taken as ASCII bytes. For
            // example, a 6-character serial plus an 18-digit file time gives 24 characters and 8
            // Xs. LastRunOn must have a value, which both callers check first.
            string key = InstrumentSerialNumber + LastRunOn.Value.ToFileTimeUtc().ToString();

            string truncatedKey = key.Length > 32 ? key.Substring(0, 32) : key.PadRight(32, 'X');
            return Encoding.ASCII.GetBytes(truncatedKey);
        }
        #endregion

        /// <summary>
        /// Clear assay data for timing with run again
        /// </summary>
        public void ClearData()
        {
            // Clears run results and their notes; LastRunOn is reset only when a data set exists.
            // Once LastRunOn is null, GetLicensedFeatures returns nothing, even though
            // LicensedFeatures still holds its text.
            SessionData = null;
            AnalyticalNotes = null;
            DataQCNotes = null;
            if (AssayDataSet != null)
            {
                AssayDataSet.Clear();
                LastRunOn = null;
            }
        }

        /// <summary>
        /// to get cartridge buffer factor using barcode
        /// </summary>
        /// <returns></returns>
        public double GetBufferFactor()
        {
            // The assay's own CartridgeBarcode comes first, with Cartridge.Barcode as the
            // fallback. A positive SensorVariable0 from the decoded barcode becomes the factor;
            // otherwise the factor is looked up from cartridge type plus lot. The result is 0 when
            // there is no barcode or when decoding or lookup throws.
            double ret = 0;
            string barcode = this.CartridgeBarcode; 
            if (string.IsNullOrEmpty(barcode))
            {
                barcode = Cartridge.Barcode;
            }
            try
            {
                if (!string.IsNullOrEmpty(barcode))
                {
                    BarcodeSensorInfo sensorInfo = BarcodeDecoder.GetSensorInfo(barcode, 1);
                    if (sensorInfo.SensorVariable0 > 0)
                    {
                        ret = sensorInfo.SensorVariable0;
                    }
                    else
                    {
                        ret = BarcodeDecoder.GetBufferFactorFromLot(Cartridge.Type + Cartridge.Lot);
                    }
                }
            }
            catch (Exception)
            {
                ret = 0;
            }
            return ret;
        }


        public Guid AuditGuid  { get; set; }

        public object DeepClone()
        {
            // MemberwiseClone copies every field, so all references start shared. The lines below
            // then give AssayStrategies, Groups, Plate and Protocol their own clones and give
            // ExtraParameters a new list. AssayDataSet, Cartridge, TitrateCompounds and AuditTrail
            // still point at the original's objects, so Dispose on either copy disposes the shared
            // AssayDataSet and Cartridge.
            var clone = (XfeAssay)MemberwiseClone();
            clone.AssayStrategies = (AssayStrategies)AssayStrategies.DeepClone();

            // Call DeepClone on each group in List
            clone.Groups = new List<WellGroup>();
            // A fresh list, so adding or removing parameters on the clone leaves the original's
            // list unchanged; its elements are added as they are.
            clone.ExtraParameters = new List<ExtraParameterInfo>();
            foreach (var group in Groups)
            {
                // Each group goes through its own DeepClone before it is added to the clone's
                // list.
                clone.Groups.Add((WellGroup)group.DeepClone());
            }
            foreach (var extraParameter in ExtraParameters)
            {
                clone.ExtraParameters.Add(extraParameter);
            }

            // Call DeepClone on each plate in the assay
            clone.Plate = (Plate)Plate.DeepClone();
            clone.Protocol = (InstrumentProtocol)Protocol.DeepClone();

            return clone;
        }

        #endregion
    }
}
