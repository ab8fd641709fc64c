using System;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Infrastructure.Instrument.Controller
{
    /// <summary>
    /// Contract for the barcode reader that identifies cartridges, plates and kits. Most Get
    /// methods take an optional barcode; passing null is meant to select the current one held by
    /// the reader.
    /// </summary>
    public interface IControllerBarcode
    {
        bool Connected { get; }                     // Return whether or not the instruments bar code reader is connected to the PC or not
        /// <summary>
        /// Reading this property may trigger a new capture after a change, so it can be slow and
        /// can fail when the plate sits on the stage and blocks the camera.
        /// </summary>
        string CurrentCartridgeBarcode { get; set; }// Always returns current cartridge barcode, or reads it in after a modification. Legacy version did not reread.
        // The problem with rereading it is that the plate might be on the stage and preventing the barcode camera from looking
        string CurrentPlateBarcode { get; set; }    // Always returns current plate barcode, or reads it in after a modification. Legacy version did not reread.
        string CurrentKitBarcode { get; set; }   // Always returns current kit barcode, or reads it in after a modification. Legacy version did not reread.
        object CurrentImage { get; }                // Return the current bar code image either captured or loaded from file
        bool CaptureTimeout { get; }                // Was there a timeout during the barcode capture process or not?
        double CaptureTime { get; }                 // Time spent while capturing the bar code
        bool SimulationMode { get; }                // Is the reader in simulation mode or not?
        /// <summary>
        /// Value is in milliseconds, so 5000 allows five seconds before CaptureTimeout is reported.
        /// </summary>
        int BarcodeTimeout { get; set; }            // Barcode timeout in milliseconds
        int BarcodeRetryTimeout { get; set; }
        int BarcodeImageResolution { get; set; }
        int BarcodeImageEnhancement { get; set; }
        bool AIMStatus { get; set; }
        IControllerMonitoring ControllerMonitoring { set; }
        void Init();
        void ResetBarcodes();
        double KSVFromSensorInfo();
        void SnapBarcodeImage(string FileName); // Capture and save the current image (used to calibrate the barcode reader camera)
        /// <summary>
        /// KeepPreviousBarcode and justChecking default to false, so a plain call replaces the
        /// stored cartridge barcode with the newly read value.
        /// </summary>
        string ReadCartridgeBarcode(bool KeepPreviousBarcode = false, bool justChecking=false);//Read cartridge barcode
        string GetCartridgeType(string CartridgeBarcode = null);
        string GetCartridgeSerial(string CartridgeBarcode = null);
        string GetCartridgeLot(string CartridgeBarcode = null);
        BarcodeSensorInfo GetO2SensorInfo(string CartridgeBarcode = null);
        BarcodeSensorInfo GetPHSensorInfo(string CartridgeBarcode = null);
        BarcodeSensorInfo GetCO2SensorInfo(string CartridgeBarcode = null);
        BarcodeSensorInfo GetExtraSensorInfo(string CartridgeBarcode = null);
        string ReadPlateBarcode(bool KeepPreviousBarcode = false);//Read plate barcode
        string GetPlateType(string PlateBarcode = null);
        string GetPlateSerial(string PlateBarcode = null);
        string GetPlateLot(string PlateBarcode = null);
        string GetPlateOrientation(string PlateBarcode = null);
        string GetPlateMoldID(string PlateBarcode = null);
        bool IsPlateBarcodeValid(string PlateBarcode = null);
        bool IsCartridgeBarcodeValid(string CartridgeBarcode = null);
        double GetPlateChamberVolume(string PlateBarcode = null);
        double GetPlateKVolume(string PlateBarcode = null);
        /// <summary>
        /// IsCartridge chooses whether the barcode is parsed as a cartridge or as a plate code; a
        /// plate barcode passed with the default true is parsed as a cartridge.
        /// </summary>
        DateTime GetExpirationDate(string Barcode = null, bool IsCartridge = true);
        bool IsCartridgeExpired(string CartridgeBarcode = null);
        bool IsPlateExpired(string PlateBarcode = null);
        PlateOrientation GetCurrentOrientation(string PlateBarcode = null);
        bool CheckConnection(); //Ping the barcode reader
        void SaveCurrentImage(string FileName); // Save the current image to a file. Do not capture the image again, use the image on record.
        /// <summary>
        /// Declared on the interface instead of through IDisposable, so a using block cannot call
        /// it; callers must invoke it themselves.
        /// </summary>
        void Dispose();
        /// <summary>
        /// Untyped escape hatch for reader-specific settings; callers must know the property name
        /// and cast the returned object.
        /// </summary>
        object GetSpecialProperty(string PropertyName, int Index = 0);
        void SetSpecialProperty(string PropertyName, object Value);
    }
}
