using System;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  /// <summary>
  /// LED drive power per colour. Each starts at 112.
  /// </summary>
  public class PowerSettings
  {
    private int _blueLEDPower = 112;
    private int _amberLEDPower = 112;
    private int _redLEDPower = 112;

    public PowerSettings()
    {
    }

    public int blueLEDPower
    {
      get => this._blueLEDPower;
      set
      {
        this.AddEntryToAuditTrail(nameof (blueLEDPower), this._blueLEDPower, value);
        this._blueLEDPower = value;
      }
    }

    public int amberLEDPower
    {
      get => this._amberLEDPower;
      set
      {
        this.AddEntryToAuditTrail(nameof (amberLEDPower), this._amberLEDPower, value);
        this._amberLEDPower = value;
      }
    }

    public int redLEDPower
    {
      get => this._redLEDPower;
      set
      {
        this.AddEntryToAuditTrail(nameof (redLEDPower), this._redLEDPower, value);
        this._redLEDPower = value;
      }
    }

    public void AddEntryToAuditTrail(string property, int existingValue, int newValue)
    {
      // Reassigning the same power writes nothing to the audit trail.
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
