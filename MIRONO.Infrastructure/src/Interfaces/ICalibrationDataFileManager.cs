/*
 * Declares a one-method contract that receives calibration data records, one record per call.
 */
using MIRONO.Client.Domain;
using System.Windows;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Sink for calibration data records.
    /// </summary>
    public interface ICalibrationDataFileManager
    {
        /// <summary>
        /// Accepts any ICalibrationData implementation, not one concrete record type.
        /// </summary>
        void AddCalibrationDataEntry(ICalibrationData calibrationData);
    }
}
