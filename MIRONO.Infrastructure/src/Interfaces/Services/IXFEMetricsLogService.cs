/*
 * Disposable metrics log for an instrument. StartService begins logging and CloseService ends it.
 * While running, it records run start and end, idle time, errors, test results, reboot warnings
 * and service entries. Service entries can be read back and exported to a file. Elapsed times
 * since the last boot, service and start-up are exposed, along with whether the service has
 * started.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using System.Runtime.Remoting;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface	IXfeMetricsLogService : IDisposable
    {
        /// <summary>
        /// Only the first three arguments are required. FromUtility defaults to false, the serial
        /// to empty, the version info to null and the instrument type to Xf24.
        /// </summary>
        void StartService(bool BarcodeConnection, bool	InitialAutozero, DateTime BootTime, bool FromUtility = false, string InstrumentSerial = "", IXFeVersionInfo VersionInfo = null, InstrumentTypeID CurrentInstrumentTypeId = InstrumentTypeID.Xf24);
		void CloseService();
        void StartRun( string AssayName);
		/// <summary>
		/// The O2 and pH calibrations are passed as object, so their runtime types must match what
		/// the implementation expects.
		/// </summary>
		void EndRun( string AssayName, bool Status, string PlateBarcode, string CartridgeBarcode,
            object O2Calibration, object pHCalibration, double SetTemperature, double CalibStartTemperature, double CalibEndTemperature,
            string KitBarcode, AssayType assayType );
        void WriteIdleTime(double idleTime);
		void WriteError( DateTime TimeStamp, string ErrorDetails);
		void WriteTest( string TestName, DateTime Date, Infrastructure.Diagnostics.TestResult Result, string OutputFile);
		void WriteFSEEntry(ServiceLogEntry Entry);
		List<ServiceLogEntry> ReadAllServiceEntries();

		DateTime LastServiceDate
		{
			get;
			set;
		}
		void WriteRebootWarning( DateTime TimeStamp, string RebootWhen);
		TimeSpan TimeSinceLastBoot{get;}
		TimeSpan TimeSinceLastService{get;}
		TimeSpan TimeSinceLastStartUp{get;}
		bool ServiceStarted{get;}

        void ExportServiceLog(string fileName, List<ServiceLogEntry> listOfServiceEntries);
    }
}
