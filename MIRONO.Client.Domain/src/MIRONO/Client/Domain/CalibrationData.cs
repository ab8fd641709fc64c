/*
 * Turns a calibration record into XML bytes. CalibrationDataSerializer writes a CalibrationData
 * through XmlSerializer into an in-memory stream. CalibrationData carries the cartridge serial and
 * lot, plus one AnalyteCalibration each for O2, pH and CO2.
 */
using System.Xml.Serialization;
using System.IO;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Client.Domain
{

    public class CalibrationDataSerializer
    {
        /// <summary>
        /// The serializer is built for CalibrationData, so XmlSerializer throws an
        /// InvalidOperationException for an argument whose runtime type is not CalibrationData.
        /// </summary>
        public static byte[] Serialize(ICalibrationData calibrationData)
        {

            XmlSerializer formatter = new XmlSerializer(typeof(CalibrationData));
            using (var ms = new MemoryStream())
            {
                formatter.Serialize(ms, calibrationData);
                // ToArray copies the finished buffer, so the bytes are taken out before the using
                // block disposes the stream.
                return ms.ToArray();
            }
        }
    }

    public class CalibrationData : ICalibrationData
    {
        public string CartridgeSerial { get; set; }
        public string CartridgeLot { get; set; }
        public AnalyteCalibration O2Data { get; set; }
        public AnalyteCalibration PHData { get; set; }
        public AnalyteCalibration CO2Data { get; set; }
    }
}
