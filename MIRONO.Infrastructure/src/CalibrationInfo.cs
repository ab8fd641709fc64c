/*
 * Bundles the options for one calibration run into public fields that are set by the constructor.
 * The analyte names are copied into a new list, so later edits to the caller's list do not change
 * AnalytesToCalibrate.
 */
using System.Collections.Generic;

public class CalibrationInfo
{
   public List<string> AnalytesToCalibrate;
   public bool ManualOffsetCalibration;
   public bool ManualLEDCalibration;
   public bool DoOffset;
   public bool DoLed;
   public bool LoadCartridge;
   public bool ReadBarcode;
   public bool AddToCurrentAssay;
   public bool AcceptSaturation;
   public bool UseNewCalibration;
   public bool DoPreCalibration;
   public int CalibrationCommandIndex;
   public bool ThrowError;

   /// <summary>
   /// Only the first seven arguments are required. Passing just those gives AddToCurrentAssay,
   /// AcceptSaturation, UseNewCalibration and ThrowError true, DoPreCalibration false and
   /// CalibrationCommandIndex 1.
   /// </summary>
   public CalibrationInfo(IList<string> analytesToCalibrate, bool manualOffsetCalibration, bool manualLEDCalibration,
   bool doOffset, bool doLed, bool loadCartridge, bool readBarcode, bool addToCurrentAssay = true, 
   bool acceptSaturation = true, bool useNewCalibration = true, bool doPreCalibration = false, 
   int calibrationCommandIndex = 1, bool throwError = true)
   {
      AnalytesToCalibrate = new List<string>();
      // AddRange throws ArgumentNullException when analytesToCalibrate is null, so callers must
      // pass a list, even an empty one.
      AnalytesToCalibrate.AddRange(analytesToCalibrate);
      ManualOffsetCalibration = manualOffsetCalibration;
      ManualLEDCalibration = manualLEDCalibration;
      DoOffset = doOffset;
      DoLed = doLed;
      LoadCartridge = loadCartridge;
      ReadBarcode = readBarcode;
      AddToCurrentAssay = addToCurrentAssay;
      AcceptSaturation = acceptSaturation;
      UseNewCalibration = useNewCalibration;
      DoPreCalibration = doPreCalibration;
      CalibrationCommandIndex = calibrationCommandIndex;
      ThrowError = throwError;
   }
}
