/*
 * Holds injection settings: a double targetPressure and two integer millisecond values, all
 * starting at 0. Each setter calls AddEntryToAuditTrail with the old and new value, which queues a
 * "Configuration Data" entry to AuditTrailManager when they differ.
 */
using System;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  public class InjectionSettings
  {
    private double _targetPressure;
    private int _openTimeInMilliseconds;
    private int _timeoutInMilliseconds;

    public InjectionSettings()
    {
    }

    public double targetPressure
    {
      get => this._targetPressure;
      set
      {
        // The audit entry is written before the store so it shows the value being replaced.
        this.AddEntryToAuditTrail(nameof (targetPressure), this._targetPressure, value);
        this._targetPressure = value;
      }
    }

    public int openTimeInMilliseconds
    {
      get => this._openTimeInMilliseconds;
      set
      {
        this.AddEntryToAuditTrail(nameof (openTimeInMilliseconds), this._openTimeInMilliseconds, value);
        this._openTimeInMilliseconds = value;
      }
    }

    public int timeoutInMilliseconds
    {
      get => this._timeoutInMilliseconds;
      set
      {
        this.AddEntryToAuditTrail(nameof (timeoutInMilliseconds), this._timeoutInMilliseconds, value);
        this._timeoutInMilliseconds = value;
      }
    }

    /// <summary>
    /// Boxed Double.Equals treats NaN as equal to NaN, so setting NaN twice logs only the first
    /// change. The double prints in the current culture, so 1.5 appears as "1,5" where the comma is
    /// the decimal separator.
    /// </summary>
    public void AddEntryToAuditTrail(string property, object existingValue, object newValue)
    {
      if (existingValue.Equals(newValue))
        return;
      AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
      {
        TimeStamp = DateTime.Now,
        Component = "Configuration Data",
        Description = "Property " + property + " changed from " + existingValue.ToString() + "  to " + newValue.ToString(),
        Queue = true
      });
    }
  }
}
