/*
 * Holds calibration timing and starting LED values with fixed defaults: 600 and 1800 for the two
 * post-loading waits, 1 mix/wait cycle, 60 for mix time, 120 for wait time, 1000 for O2 and 8000
 * for pH. Each setter reports the old and new value to AddEntryToAuditTrail before storing it.
 * That method queues a "Configuration Data" entry to AuditTrailManager only on an actual change.
 */
using System;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  public class Calibration
  {
    private int _waitAfterLoadingInMilliseconds = 600;
    private int _waitAfterLoadingTempAdjustmentInMilliseconds = 1800;
    private int _numberOfMixWaitCycles = 1;
    private int _mixTimeInSeconds = 60;
    private int _waitTimeInSeconds = 120;
    private int _O2StartLEDValue = 1000;
    private int _pHStartLEDValue = 8000;

    public Calibration()
    {
    }

    /// <summary>
    /// The unit is carried only by the property name. The setter neither converts nor range-checks,
    /// so any int, including a negative one, is stored as given.
    /// </summary>
    public int waitAfterLoadingInMilliseconds
    {
      get => this._waitAfterLoadingInMilliseconds;
      set
      {
        this.AddEntryToAuditTrail(nameof (waitAfterLoadingInMilliseconds), this._waitAfterLoadingInMilliseconds, value);
        this._waitAfterLoadingInMilliseconds = value;
      }
    }

    public int waitAfterLoadingTempAdjustmentInMilliseconds
    {
      get => this._waitAfterLoadingTempAdjustmentInMilliseconds;
      set
      {
        this.AddEntryToAuditTrail(nameof (waitAfterLoadingTempAdjustmentInMilliseconds), this._waitAfterLoadingTempAdjustmentInMilliseconds, value);
        this._waitAfterLoadingTempAdjustmentInMilliseconds = value;
      }
    }

    public int numberOfMixWaitCycles
    {
      get => this._numberOfMixWaitCycles;
      set
      {
        this.AddEntryToAuditTrail(nameof (numberOfMixWaitCycles), this._numberOfMixWaitCycles, value);
        this._numberOfMixWaitCycles = value;
      }
    }

    public int mixTimeInSeconds
    {
      get => this._mixTimeInSeconds;
      set
      {
        this.AddEntryToAuditTrail(nameof (mixTimeInSeconds), this._mixTimeInSeconds, value);
        this._mixTimeInSeconds = value;
      }
    }

    public int waitTimeInSeconds
    {
      get => this._waitTimeInSeconds;
      set
      {
        this.AddEntryToAuditTrail(nameof (waitTimeInSeconds), this._waitTimeInSeconds, value);
        this._waitTimeInSeconds = value;
      }
    }

    public int O2StartLEDValue
    {
      get => this._O2StartLEDValue;
      set
      {
        this.AddEntryToAuditTrail(nameof (O2StartLEDValue), this._O2StartLEDValue, value);
        this._O2StartLEDValue = value;
      }
    }

    public int pHStartLEDValue
    {
      get => this._pHStartLEDValue;
      set
      {
        this.AddEntryToAuditTrail(nameof (pHStartLEDValue), this._pHStartLEDValue, value);
        this._pHStartLEDValue = value;
      }
    }

    /// <summary>
    /// The int property values widen to long without loss, so the equality test is exact. For
    /// example, mixTimeInSeconds going from 60 to 90 queues "Property mixTimeInSeconds changed from
    /// 60  to 90", while 60 to 60 returns before any entry is built.
    /// </summary>
    public void AddEntryToAuditTrail(string property, long existingValue, long newValue)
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
