/*
 * Pairs a temperature with the time it was taken.
 */
using System;

namespace MIRONO.Widgets.TemperatureWidget.ViewModel
{
   public class TemperatureReading
   {
      public double Temp { get; set; }
      public double TimeValueInHours
      {
         // Gives the time of day in fractional hours and ignores the date, so 14:30:36 gives 14 +
         // 0.5 + 0.01 = 14.51.
         get { return TimeStamp.Hour + TimeStamp.Minute / 60.0 + TimeStamp.Second / 3600.0; }
      }

      public DateTime TimeStamp { get; set; }
   }
}
