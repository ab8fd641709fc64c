/*
 * A single contract through which the program reads and replaces the instrument's setting groups
 * and its run limits. Every member is a read-write property, so callers can replace a whole
 * settings object at once. Changes are recorded through AddEntryToAuditTrail as a property name
 * with its old and new values, and the audit log manager the implementation writes to is exchanged
 * through AuditLogManager.
 */
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Client.Domain.Instrument;
using XFEInstrumentControler.Configuration.Model;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>The instrument's configuration: its setting groups and the limits the program enforces.</summary>
    public interface IXfeConfigurationData
    {
        IAuditLogFileManager AuditLogManager { get; set; }

        Calibration Calibration { get; set; }

        CurrentSettings CurrentSettings { get; set; }

        DoorSettings DoorSettings { get; set; }

        InjectionSettings InjectionSettings { get; set; }

        InstrumentManifest InstrumentManifest { get; set; }

        LedSettings LedSettings { get; set; }

        Tray MotorPositionsX { get; set; }

        Probe MotorPositionsZ { get; set; }

        NewProbe MotorPositionsZ2 { get; set; }

        Agitator Agitator { get; set; }

        ReferenceGains ReferenceGains { get; set; }

        TemperatureSettings TemperatureSettings { get; set; }

        PowerSettings PowerSettings { get; set; }

        bool CreateDebugFile { get; set; }

        bool RecordCommandsToFile { get; set; }

        int AssayDurationLimit { get; set; }

        int MaximumStartUpIntervalDurationHours { get; set; }

        int RebootWarningDelayMinutes { get; set; }

        int MaximumBootIntervalDurationHours { get; set; }

        VersionsSettings VersionsSettings { get; set; }

        BarcodeSettings BarcodeSettings { get; set; }

        /// <summary>
        /// Both values are plain objects, so a setting of any type, or null, can be logged as its
        /// old or new value.
        /// </summary>
        void AddEntryToAuditTrail(string property, object existingValue, object newValue);
    }
}
