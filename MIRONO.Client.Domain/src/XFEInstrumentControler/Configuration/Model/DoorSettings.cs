/*
 * Holds the maximum time the door may stay open, and writes a queued configuration audit entry
 * whenever a set changes that value.
 */
using System;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  /// <summary>
  /// Door limit. The default allows the door 180 seconds open, which is three minutes.
  /// </summary>
  public class DoorSettings
  {
    private int _maximumDoorOpenTimeInSeconds = 180;

    public DoorSettings()
    {
    }

    public int maximumDoorOpenTimeInSeconds
    {
      get => this._maximumDoorOpenTimeInSeconds;
      set
      {
        // Logging before the store keeps the replaced value in the description, so setting 180 to
        // 240 records "changed from 180  to 240".
        this.AddEntryToAuditTrail(nameof (maximumDoorOpenTimeInSeconds), this._maximumDoorOpenTimeInSeconds, value);
        this._maximumDoorOpenTimeInSeconds = value;
      }
    }

    /// <summary>
    /// Each int widens to long exactly, so the comparison matches int equality.
    /// </summary>
    public void AddEntryToAuditTrail(string property, long existingValue, long newValue)
    {
      // Equal values produce no audit entry.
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
