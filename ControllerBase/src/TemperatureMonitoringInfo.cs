/*
 * Watches a temperature against the band TemperatureTarget plus or minus TemperatureDrift and
 * records alarm transitions. CheckTemperature reports OutOfRange once when a reading leaves the
 * band, then Iddle while the warning stands, logging and adding an AlarmData entry on each
 * transition. ResetAlarm clears the warning so a later excursion raises a new alarm, and the
 * SimulateWarning flags each force one transition.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Diagnostics;

public class TemperatureMonitoringInfo
{
    public TemperatureMonitoringInfo(bool heaterStatus, bool active, double temperatureDrift, double temperatureTarget )
    {
        HeaterStatus = heaterStatus;
        TemperatureTarget = temperatureTarget;
        TemperatureDrift = temperatureDrift;
        Active = active;
        Acknowledged = true;
        Warning = false;

        Alarms = new List<AlarmData>();
    }

    public TemperatureStatus CheckTemperature(double currentTemperature)
    {
        if (!Active)
            return TemperatureStatus.Normal;

        // Rounding to one decimal decides edge readings: with target 37 and drift 0.5, 36.44
        // becomes 36.4 and is out of range, while 36.46 becomes 36.5 and counts as inside, since
        // the band limits are inclusive.
        currentTemperature = Math.Round(currentTemperature, 1);
        if ((currentTemperature < TemperatureTarget - TemperatureDrift || currentTemperature > TemperatureTarget + TemperatureDrift)
            || SimulateWarningON)
        {
            // When not acknowledged, an out-of-range reading falls through to the check below and
            // returns Normal unless SimulateWarningOFF is set.
            if (Acknowledged)
            {
                if (Warning == false)
                {
                    // Out of specified range
                    TraceHelper.WriteWarning("CheckTemperature; Temperature out of specified range. Temp = {0} Time = {1}", new string[] { currentTemperature.ToString(), DateTime.Now.ToShortDateString() });
                    SimulateWarningON = false;
                    Acknowledged = false;
                    Warning = true;

                    AlarmData alarmData = new AlarmData();
                    alarmData.AlarmTime = DateTime.Now;
                    alarmData.Status = TemperatureStatus.OutOfRange;
                    Alarms.Add(alarmData);

                    return TemperatureStatus.OutOfRange;
                }
                else
                    return TemperatureStatus.Iddle;
            }
        }

        // Warning is cleared here only when SimulateWarningOFF is set; a real reading back inside
        // the band does not by itself produce BackInRange.
        if (Warning && SimulateWarningOFF)
        {
            // Normal
            TraceHelper.WriteWarning("CheckTemperature; Temperature back in specified range. Time = {0}", new string[] { DateTime.Now.ToShortDateString() });
            SimulateWarningOFF = false;
            Warning = false;

            AlarmData alarmData = new AlarmData();
            alarmData.AlarmTime = DateTime.Now;
            alarmData.Status = TemperatureStatus.BackInRange;
            Alarms.Add(alarmData);

            return TemperatureStatus.BackInRange;
        }

        return TemperatureStatus.Normal;
    }

    /// <summary>
    /// Unlike CheckTemperature, this neither rounds nor looks at Active or the simulate flags, and
    /// it returns false only while the reading is outside the band and Acknowledged is still true.
    /// </summary>
    public bool IsTemperatureInRange(double currentTemperature)
    {
        if (currentTemperature < TemperatureTarget - TemperatureDrift || currentTemperature > TemperatureTarget + TemperatureDrift)
        {
            if (Acknowledged)
            {
                return false;
            }
        }

        return true;
    }

    public void ResetAlarm()
    {
         Warning  = false;
         Acknowledged = true;
    }

    public double TemperatureDrift;
    public double TemperatureTarget;
    public bool Active;

    public bool HeaterStatus;
    public bool Warning;
    public bool Acknowledged;

    public List<AlarmData> Alarms;

    public bool SimulateWarningON;
    public bool SimulateWarningOFF;
}
