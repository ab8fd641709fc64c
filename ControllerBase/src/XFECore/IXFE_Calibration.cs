/*
 * Declares a calibration container holding cartridge and instrument identity strings, a date and a
 * temperature. Calibration data goes in through SetCalibrationData and is looked up by analyte
 * name with DataExist, GetCalibrationData and GetCalibrationDone.
 */
using System.Collections.Generic;
using System;
using MIRONO.Infrastructure.Interfaces;

namespace XFECore
{
	public interface IXFE_Calibration
	{
		System.DateTime CalibrationDate { get; set; }
		string CartridgeBarcode { get; set; }
		string CartridgeType { get; set; }
		string CartridgeSerial { get; set; }
		string CartridgeLot { get; set; }
		string InstrumentSerial { get; set; }
		
		void SetCalibrationData(CXFECalibrationData CalibrationData);
		void Reset();
		/// <summary>
		/// These defaults apply only when the call goes through this interface type. A call with no
		/// arguments passes Boards null, AutoZero and LED true, and Quality false.
		/// </summary>
		void ResetFlags(IList<string> Boards = null, bool AutoZero = true, bool LED = true, bool Quality = false);
		bool DataExist(string AnalyteName);
		IXFECalibrationData GetCalibrationData(string AnalyteName);
		bool GetCalibrationDone(string AnalyteName);
		double Temperature { get; set; }
	}
}
