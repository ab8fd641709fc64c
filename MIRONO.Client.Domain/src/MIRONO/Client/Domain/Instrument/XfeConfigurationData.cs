/*
 * Collects the instrument's configuration into one object: a group of settings sub-objects plus a
 * few scalar limits and flags. Each sub-object field starts as a new instance, so every one is
 * non-null after construction unless a caller sets it to null. Those sub-object properties replace
 * their values without any audit; VersionsSettings logs its own changes internally. The scalar
 * properties each check for a real change, write an audit entry with the old and new values, then
 * store the new value. The XmlIgnore mark shows the type is meant for XML serialization; if
 * XmlSerializer loads it, each scalar that differs from its field default is logged as a change.
 */
using System;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using XFEInstrumentControler.Configuration.Model;
using System.Xml.Serialization;

namespace MIRONO.Client.Domain.Instrument
{
    public class XfeConfigurationData : IXfeConfigurationData
    {
        /// <summary>
        /// Used as the Component of every audit entry written by this class. VersionsSettings
        /// writes the same text as a literal, so entries from both classes show one component name.
        /// </summary>
        public const string ComponentName = "Configuration Data";

        /// <summary>
        /// Filled by composition import and left out of XML serialization. The audit method below
        /// writes through the static AuditTrailManager, not through this property.
        /// </summary>
        [Import]
        [XmlIgnore]
        public IAuditLogFileManager AuditLogManager { get; set; }

        public XfeConfigurationData()
        {
        }

        private Calibration _calibration = new Calibration();
        public Calibration Calibration
        {
            get { return _calibration; }
            set { _calibration = value; }
        }

        private CurrentSettings _currentSettings = new CurrentSettings();
        public CurrentSettings CurrentSettings
        {
            get { return _currentSettings; }
            set { _currentSettings = value; }
        }

        /// <summary>
        /// Backs DoorSettings; the field name is used as it stands.
        /// </summary>
        private DoorSettings _doorSettingsoorSettings = new DoorSettings();
        public DoorSettings DoorSettings
        {
            get { return _doorSettingsoorSettings; }
            set { _doorSettingsoorSettings = value; }
        }

        private InjectionSettings _injectionSettings = new InjectionSettings();

        public InjectionSettings InjectionSettings
        {
            get { return _injectionSettings; }
            set { _injectionSettings = value; }
        }

        private InstrumentManifest _instrumentManifest = new InstrumentManifest();
        
        public InstrumentManifest InstrumentManifest
        {
            get { return _instrumentManifest; }
            set { _instrumentManifest = value; }
        }

        private LedSettings _ledSettings = new LedSettings();
        
        public LedSettings LedSettings
        {
            get { return _ledSettings; }
            set { _ledSettings = value; }
        }

        private Tray _motorPositionsX = new Tray();
        public Tray MotorPositionsX
        {
            get { return _motorPositionsX; }
            set
            {
               
                _motorPositionsX = value;
            }
        }

        private Probe _motorPositionsZ = new Probe();
        public Probe MotorPositionsZ
        {
            get { return _motorPositionsZ; }
            set
            {
             
                _motorPositionsZ = value;
            }
        }

        private NewProbe _motorPositionsZ2 = new NewProbe();
        public NewProbe MotorPositionsZ2
        {
            get { return _motorPositionsZ2; }
            set
            {
             
                _motorPositionsZ2 = value;
            }
        }

        private Agitator _agitator = new Agitator();
       
        public Agitator Agitator
        {
            get { return _agitator; }
            set { _agitator = value; }
        }

        private ReferenceGains _referenceGains = new ReferenceGains();
       
        public ReferenceGains ReferenceGains
        {
            get { return _referenceGains; }
            set
            {
                _referenceGains = value;
            }
        }

        private TemperatureSettings _temperatureSettings = new TemperatureSettings();

        public TemperatureSettings TemperatureSettings
        {
            get { return _temperatureSettings; }
            set { _temperatureSettings = value; }
        }

        private PowerSettings _powerSettings = new PowerSettings();

        public PowerSettings PowerSettings
        {
            get { return _powerSettings; }
            set { _powerSettings = value; }
        }

        private bool _createDebugFile = false;
        public bool CreateDebugFile
        {
            get { return _createDebugFile; }
            set
            {
                // The equality check lives in each setter because AddEntryToAuditTrail here,
                // unlike the one in VersionsSettings, logs whatever it is given.
                if (_createDebugFile == value)
                    return;
                AddEntryToAuditTrail("CreateDebugFile", _createDebugFile, value);
                _createDebugFile = value;
            }
        }

        private bool _recordCommandsToFile = false;
        public bool RecordCommandsToFile
        {
            get { return _recordCommandsToFile; }
            set
            {
                if (_recordCommandsToFile == value)
                    return;
                AddEntryToAuditTrail("RecordCommandsToFile", _recordCommandsToFile, value);
                _recordCommandsToFile = value;
            }
        }

        /// <summary>
        /// Defaults to 24. Like the other scalar defaults, it applies only until a setter stores
        /// something different.
        /// </summary>
        private int _assayDurationLimit = 24;
        public int AssayDurationLimit
        {
            get { return _assayDurationLimit; }
            set
            {
                if (_assayDurationLimit == value)
                    return;
                AddEntryToAuditTrail("AssayDurationLimit", _assayDurationLimit, value);
                _assayDurationLimit = value;
            }
        }
        private int _maximumStartUpIntervalDurationHours = 240;
        public int MaximumStartUpIntervalDurationHours
        {
            get { return _maximumStartUpIntervalDurationHours; }
            set
            {
                if (_maximumStartUpIntervalDurationHours == value)
                    return;
                AddEntryToAuditTrail("MaximumStartUpIntervalDurationHours", _maximumStartUpIntervalDurationHours, value);
                _maximumStartUpIntervalDurationHours = value;
            }
        }

        /// <summary>
        /// Has no initializer, so it starts at 0.
        /// </summary>
        private int _rebootWarningDelayMinutes;
        public int RebootWarningDelayMinutes
        {
            get
            {
                return _rebootWarningDelayMinutes;
            }
            set
            {
                if (_rebootWarningDelayMinutes == value)
                    return;
                AddEntryToAuditTrail("RebootWarningDelayMinutes", _rebootWarningDelayMinutes, value);
                _rebootWarningDelayMinutes = value;
            }
        }


        private int _maximumBootIntervalDurationHours = 120;

        public int MaximumBootIntervalDurationHours
        {
            get { return _maximumBootIntervalDurationHours; }

            set
            {
                if (_maximumBootIntervalDurationHours == value)
                    return;

                // When the current value is 120 and 168 is requested, the value is changed back to
                // 120. An entry reading "from 120  to 120" is still written and 120 is stored. Any
                // other pair, such as 100 to 168, passes through unchanged.
                if (_maximumBootIntervalDurationHours == 120 && value == 168)
                {
                    value = 120;
                }
                AddEntryToAuditTrail("MaximumBootIntervalDurationHours", _maximumBootIntervalDurationHours, value);
                _maximumBootIntervalDurationHours = value;
            }
        }

        private VersionsSettings _versionsSettings = new VersionsSettings();
        public VersionsSettings VersionsSettings
        {
            get { return _versionsSettings; }
            set
            {
              
                _versionsSettings = value;
            }
        }

       

        private BarcodeSettings _barcodeSettings = new BarcodeSettings();
        public BarcodeSettings BarcodeSettings
        {
            get { return _barcodeSettings; }
            set
            {              
                _barcodeSettings = value;
            }
        }

        
        /// <summary>
        /// Called by each scalar setter only after that setter has checked for a change. A direct
        /// call with equal values still writes an entry.
        /// </summary>
        public void AddEntryToAuditTrail(string property, object existingValue, object newValue)
        {
            var entry = new AuditTrailEntry
            {
                TimeStamp = DateTime.Now,
                Component = ComponentName,
                Description = string.Format("Property {0} changed from {1}  to {2}", property, existingValue, newValue),
                Queue = true
            };

            // Queued entry  
            AuditTrailManager.AddAuditTrailEntry(entry);
        }
    }
}
