/*
 * Holds Z motor current settings and a RefreshMotorCurrents flag, defaulting to 0 for the four
 * currents and true for the flag. Every setter boxes the old and new value into
 * AddEntryToAuditTrail before storing. That method queues a "Configuration Data" entry to
 * AuditTrailManager when the two differ.
 */
using System;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  public class CurrentSettings
  {
    private int _zOperationCurrent;
    private int _zStallCurrent;
    private int _zNewOperationCurrent;
    private int _zNewStallCurrent;
    /// <summary>
    /// The flag starts true, so a first assignment of false is logged while a first assignment of
    /// true is not.
    /// </summary>
    private bool _RefreshMotorCurrents = true;

    public CurrentSettings()
    {
    }

    public int zStallCurrent
    {
      get => this._zStallCurrent;
      set
      {
        this.AddEntryToAuditTrail(nameof (zStallCurrent), this._zStallCurrent, value);
        this._zStallCurrent = value;
      }
    }

    public int zOperationCurrent
    {
      get => this._zOperationCurrent;
      set
      {
        this.AddEntryToAuditTrail(nameof (zOperationCurrent), this._zOperationCurrent, value);
        this._zOperationCurrent = value;
      }
    }

    public int zNewStallCurrent
    {
      get => this._zNewStallCurrent;
      set
      {
        this.AddEntryToAuditTrail(nameof (zNewStallCurrent), this._zNewStallCurrent, value);
        this._zNewStallCurrent = value;
      }
    }

    public int zNewOperationCurrent
    {
      get => this._zNewOperationCurrent;
      set
      {
        this.AddEntryToAuditTrail(nameof (zNewOperationCurrent), this._zNewOperationCurrent, value);
        this._zNewOperationCurrent = value;
      }
    }

    public bool RefreshMotorCurrents
    {
      get => this._RefreshMotorCurrents;
      set
      {
        this.AddEntryToAuditTrail(nameof (RefreshMotorCurrents), this._RefreshMotorCurrents, value);
        this._RefreshMotorCurrents = value;
      }
    }

    /// <summary>
    /// From this class's setters the values are boxed ints or bools, so existingValue is never null
    /// there and Equals compares by value. A flag change prints as "changed from True  to False".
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
