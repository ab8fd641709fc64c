/*
 * Holds two LED limits, defaulting to 50000 and 200. The setters call AddEntryToAuditTrail before
 * storing, so each real change is queued to AuditTrailManager as a "Configuration Data" entry.
 */
using System;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  public class LedSettings
  {
    private int _maximumLedExcitation = 50000;
    private int _calibrationTolerance = 200;

    public LedSettings()
    {
    }

    public int maximumLedExcitation
    {
      get => this._maximumLedExcitation;
      set
      {
        this.AddEntryToAuditTrail(nameof (maximumLedExcitation), this._maximumLedExcitation, value);
        this._maximumLedExcitation = value;
      }
    }

    public int calibrationTolerance
    {
      get => this._calibrationTolerance;
      set
      {
        this.AddEntryToAuditTrail(nameof (calibrationTolerance), this._calibrationTolerance, value);
        this._calibrationTolerance = value;
      }
    }

    /// <summary>
    /// Equal values return early. Otherwise, for example, calibrationTolerance going from 200 to
    /// 250 queues "Property calibrationTolerance changed from 200  to 250" with the current local
    /// time.
    /// </summary>
    public void AddEntryToAuditTrail(string property, int existingValue, int newValue)
    {
      if (existingValue == newValue)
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
