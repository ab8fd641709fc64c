/*
 * Holds three integer agitator settings. Each setter passes the old and new value to
 * AddEntryToAuditTrail before storing, so every real change is queued to AuditTrailManager as a
 * "Configuration Data" entry.
 */
using System;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  public class Agitator
  {
    private int _DwellTime;
    private int _StrokeLength;
    private int _Speed;

    public Agitator()
    {
    }

    public int DwellTime
    {
      get => this._DwellTime;
      set
      {
        this.AddEntryToAuditTrail(nameof (DwellTime), this._DwellTime, value);
        this._DwellTime = value;
      }
    }

    public int StrokeLength
    {
      get => this._StrokeLength;
      set
      {
        this.AddEntryToAuditTrail(nameof (StrokeLength), this._StrokeLength, value);
        this._StrokeLength = value;
      }
    }

    public int Speed
    {
      get => this._Speed;
      set
      {
        this.AddEntryToAuditTrail(nameof (Speed), this._Speed, value);
        this._Speed = value;
      }
    }

    /// <summary>
    /// Returns without logging when the value is unchanged. The fields start at 0, so a first
    /// assignment of 5 to Speed records "Property Speed changed from 0  to 5" (two spaces before
    /// "to"), stamped with local time.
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
