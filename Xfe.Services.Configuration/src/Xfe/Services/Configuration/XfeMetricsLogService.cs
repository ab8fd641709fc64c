/*
 * Records instrument activity in two files in the data folder. Every event method goes through
 * Write, which appends one timestamped, tab-separated line to the metrics text file, while service
 * entries are kept as a single XML list that is read, extended and rewritten. One lock guards both
 * files, so calls from different threads don't interleave. StartService sets the boot and start-up
 * times that the elapsed-time properties count from, and CloseService writes the matching
 * shut-down once. The last service date is worked out lazily from the XML entries and then cached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.Configuration
{
    /// <summary>
    /// The instrument's metrics log: start-ups and shut-downs, runs, idle time, errors, tests and reboot
    /// warnings as tab-separated lines in MetricsLog.txt, and the field service entries in ServiceLog.xml,
    /// both in the data folder. The last service date is the newest service entry's, else the first
    /// start-up's.
    /// </summary>
    [Export(typeof(IXfeMetricsLogService))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class XfeMetricsLogService : IXfeMetricsLogService
    {
        private const string MetricsFileName = "MetricsLog.txt";
        private const string ServiceFileName = "ServiceLog.xml";
        /// <summary>
        /// Created once on first use and shared by every instance.
        /// </summary>
        private static readonly Lazy<XmlSerializer> ServiceSerializer = new Lazy<XmlSerializer>(() => new XmlSerializer(typeof(List<ServiceLogEntry>)));
        private readonly object _sync = new object();
        /// <summary>
        /// Both times start at construction and are replaced by StartService, so until then the
        /// elapsed-time properties count from when this object was created.
        /// </summary>
        private DateTime _bootTime = DateTime.Now;
        private DateTime _startUpTime = DateTime.Now;
        /// <summary>
        /// Null until first read or set; entries written later through WriteFSEEntry do not refresh
        /// this cache.
        /// </summary>
        private DateTime? _lastServiceDate;

        private static string MetricsFile => Path.Combine(XfeSettings.DataDirectory, MetricsFileName);

        private static string ServiceFile => Path.Combine(XfeSettings.DataDirectory, ServiceFileName);

        public bool ServiceStarted { get; private set; }

        public TimeSpan TimeSinceLastBoot => DateTime.Now - _bootTime;

        public TimeSpan TimeSinceLastService => DateTime.Now - LastServiceDate;

        public TimeSpan TimeSinceLastStartUp => DateTime.Now - _startUpTime;

        public DateTime LastServiceDate
        {
            get
            {
                if (!_lastServiceDate.HasValue)
                {
                    List<ServiceLogEntry> entries = ReadAllServiceEntries();
                    // With no entries the start-up time is used, so a fresh instrument measures
                    // TimeSinceLastService from its current start-up.
                    _lastServiceDate = entries.Count > 0 ? entries.Max(e => e.CreationDate) : _startUpTime;
                }
                return _lastServiceDate.Value;
            }
            set
            {
                _lastServiceDate = value;
                // Setting the date also logs a Service line carrying the date in round-trip ISO
                // 8601 form.
                Write("Service", value.ToString("o", CultureInfo.InvariantCulture));
            }
        }

        public void StartService(bool BarcodeConnection, bool InitialAutozero, DateTime BootTime, bool FromUtility = false, string InstrumentSerial = "", IXFeVersionInfo VersionInfo = null, InstrumentTypeID CurrentInstrumentTypeId = InstrumentTypeID.Xf24)
        {
            _bootTime = BootTime;
            _startUpTime = DateTime.Now;
            ServiceStarted = true;
            Write("StartUp", InstrumentSerial, CurrentInstrumentTypeId, "Barcode=" + BarcodeConnection, "Autozero=" + InitialAutozero, "Utility=" + FromUtility,
                "Boot=" + BootTime.ToString("o", CultureInfo.InvariantCulture));
        }

        public void CloseService()
        {
            // The flag keeps ShutDown to at most one line per StartService, even though Dispose
            // calls this method as well.
            if (ServiceStarted)
            {
                Write("ShutDown", TimeSinceLastStartUp);
                ServiceStarted = false;
            }
        }

        public void StartRun(string AssayName) => Write("RunStart", AssayName);

        public void EndRun(string AssayName, bool Status, string PlateBarcode, string CartridgeBarcode, object O2Calibration, object pHCalibration, double SetTemperature,
            double CalibStartTemperature, double CalibEndTemperature, string KitBarcode, AssayType assayType)
        {
            Write("RunEnd", AssayName, Status, PlateBarcode, CartridgeBarcode, O2Calibration, pHCalibration, SetTemperature, CalibStartTemperature, CalibEndTemperature, KitBarcode, assayType);
        }

        public void WriteIdleTime(double idleTime) => Write("Idle", idleTime);

        public void WriteError(DateTime TimeStamp, string ErrorDetails) => Write("Error", TimeStamp.ToString("o", CultureInfo.InvariantCulture), ErrorDetails);

        public void WriteTest(string TestName, DateTime Date, TestResult Result, string OutputFile) =>
            Write("Test", TestName, Date.ToString("o", CultureInfo.InvariantCulture), Result, OutputFile);

        public void WriteRebootWarning(DateTime TimeStamp, string RebootWhen) => Write("RebootWarning", TimeStamp.ToString("o", CultureInfo.InvariantCulture), RebootWhen);

        public void WriteFSEEntry(ServiceLogEntry Entry)
        {
            // ReadAllServiceEntries takes the same lock; Monitor locks are re-entrant, so the
            // nested call does not block.
            lock (_sync)
            {
                // The whole list is rewritten: entries are read, the new one is appended and the
                // file is recreated. If the existing file fails to parse, it reads as empty and
                // only the new entry remains.
                List<ServiceLogEntry> entries = ReadAllServiceEntries();
                entries.Add(Entry);
                Directory.CreateDirectory(Path.GetDirectoryName(ServiceFile));
                using (FileStream stream = File.Create(ServiceFile))
                {
                    ServiceSerializer.Value.Serialize(stream, entries);
                }
            }
        }

        public List<ServiceLogEntry> ReadAllServiceEntries()
        {
            lock (_sync)
            {
                if (!File.Exists(ServiceFile))
                {
                    return new List<ServiceLogEntry>();
                }
                try
                {
                    using (FileStream stream = File.OpenRead(ServiceFile))
                    {
                        return (List<ServiceLogEntry>)ServiceSerializer.Value.Deserialize(stream);
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // A malformed file makes the serializer throw InvalidOperationException; it is
                    // reported and treated as holding no entries.
                    ExceptionHelper.HandleException(ex, ServiceFile);
                    return new List<ServiceLogEntry>();
                }
            }
        }

        public void ExportServiceLog(string fileName, List<ServiceLogEntry> listOfServiceEntries)
        {
            // Writes a header row and then one tab-separated Date, FSE, Service row per entry,
            // replacing any existing file.
            File.WriteAllLines(fileName, new[] { "Date\tFSE\tService" }.Concat(listOfServiceEntries.Select(e => string.Join("\t", e.Date, e.FSE, e.Service))));
        }

        public void Dispose() => CloseService();

        private void Write(string kind, params object[] values)
        {
            try
            {
                lock (_sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(MetricsFile));
                    // Line layout is local time in round-trip form, then the event kind, then each
                    // value's string form, all tab-separated; null values become empty fields.
                    File.AppendAllText(MetricsFile, string.Join("\t", new object[] { DateTime.Now.ToString("o", CultureInfo.InvariantCulture), kind }.Concat(values)) + Environment.NewLine);
                }
            }
            catch (IOException ex)
            {
                // Only IOException is caught, so a failed log write is reported without stopping
                // the caller.
                ExceptionHelper.HandleException(ex, MetricsFile);
            }
        }
    }
}
