/*
 * Carries the settings for one measurement: the analyte names, a duration, a dwell time that
 * defaults to 800, and flags for calibration and visibility.
 */
using System.Collections.Generic;

public class MeasureInfo 
{
   public List<string> AnalytesToMeasure;
   public long Duration;
   public int DwellTime;
   public bool ManualCalibration;
   public bool Calibration;
   public bool UseNewCalibration;
   public bool VisibleMeasure;

   public MeasureInfo( IList<string> Analytes, long duration, int dwellTime = 800, bool manualCalibration = false, 
      bool calibration = false, bool useNewCalibration = false, bool visibleMeasure = true)
   {
      // Because the names are copied, later edits to the caller's list leave AnalytesToMeasure
      // unchanged. A null Analytes makes AddRange throw.
      AnalytesToMeasure = new List<string>();
      AnalytesToMeasure.AddRange(Analytes);
      Duration = duration;
      DwellTime = dwellTime;
      ManualCalibration = manualCalibration;
      Calibration = calibration;
      UseNewCalibration = useNewCalibration;
      VisibleMeasure = visibleMeasure;
   }
}
