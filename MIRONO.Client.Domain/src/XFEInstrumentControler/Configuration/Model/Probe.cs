/*
 * Holds fifteen long probe positions and their offsets, all starting at 0, with setters that pass
 * the old and new value to AddEntryToAuditTrail before storing. MotorPositions creates one Probe
 * per instance. NewProbe.Update reads every value from it except Home and HomeOffset.
 */
using System;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  public class Probe
  {
    public const string ComponentName = "Probes Settings";
    private long _home;
    /// <summary>
    /// Zero is the starting value for every position. A first assignment of 0 therefore records
    /// nothing, and any other first value is logged as a change from 0.
    /// </summary>
    private long _load;
    private long _measure;
    private long _strip;
    private long _inject;
    private long _wait;
    private long _bottomMix;
    private long _main;
    private long _homeOffset;
    private long _loadOffset;
    private long _measureOffset;
    private long _stripOffset;
    private long _injectOffset;
    private long _waitOffset;
    private long _bottomMixOffset;

    public Probe()
    {
    }

    public long Home
    {
      get => this._home;
      set
      {
        this.AddEntryToAuditTrail(nameof (Home), this._home, value);
        this._home = value;
      }
    }

    /// <summary>
    /// NewProbe.Update copies this value into NewProbe.StallDetect.
    /// </summary>
    public long Load
    {
      get => this._load;
      set
      {
        this.AddEntryToAuditTrail(nameof (Load), this._load, value);
        this._load = value;
      }
    }

    public long Measure
    {
      get => this._measure;
      set
      {
        this.AddEntryToAuditTrail(nameof (Measure), this._measure, value);
        this._measure = value;
      }
    }

    /// <summary>
    /// NewProbe.Update copies this value into NewProbe.Load_Unload.
    /// </summary>
    public long Strip
    {
      get => this._strip;
      set
      {
        this.AddEntryToAuditTrail(nameof (Strip), this._strip, value);
        this._strip = value;
      }
    }

    public long Inject
    {
      get => this._inject;
      set
      {
        this.AddEntryToAuditTrail(nameof (Inject), this._inject, value);
        this._inject = value;
      }
    }

    public long Wait
    {
      get => this._wait;
      set
      {
        this.AddEntryToAuditTrail(nameof (Wait), this._wait, value);
        this._wait = value;
      }
    }

    /// <summary>
    /// NewProbe.Update copies this value into NewProbe.Main under the same name. It does the same
    /// for Measure, Inject, Wait, BottomMix and their matching offsets.
    /// </summary>
    public long Main
    {
      get => this._main;
      set
      {
        this.AddEntryToAuditTrail(nameof (Main), this._main, value);
        this._main = value;
      }
    }

    public long BottomMix
    {
      get => this._bottomMix;
      set
      {
        this.AddEntryToAuditTrail(nameof (BottomMix), this._bottomMix, value);
        this._bottomMix = value;
      }
    }

    public long HomeOffset
    {
      get => this._homeOffset;
      set
      {
        this.AddEntryToAuditTrail(nameof (HomeOffset), this._homeOffset, value);
        this._homeOffset = value;
      }
    }

    /// <summary>
    /// NewProbe.Update copies this value into NewProbe.StallDetectOffset, whose audit entries also
    /// use the name LoadOffset.
    /// </summary>
    public long LoadOffset
    {
      get => this._loadOffset;
      set
      {
        this.AddEntryToAuditTrail(nameof (LoadOffset), this._loadOffset, value);
        this._loadOffset = value;
      }
    }

    public long MeasureOffset
    {
      get => this._measureOffset;
      set
      {
        this.AddEntryToAuditTrail(nameof (MeasureOffset), this._measureOffset, value);
        this._measureOffset = value;
      }
    }

    /// <summary>
    /// NewProbe.Update copies this value into NewProbe.Load_UnloadOffset.
    /// </summary>
    public long StripOffset
    {
      get => this._stripOffset;
      set
      {
        this.AddEntryToAuditTrail(nameof (StripOffset), this._stripOffset, value);
        this._stripOffset = value;
      }
    }

    public long InjectOffset
    {
      get => this._injectOffset;
      set
      {
        this.AddEntryToAuditTrail(nameof (InjectOffset), this._injectOffset, value);
        this._injectOffset = value;
      }
    }

    public long WaitOffset
    {
      get => this._waitOffset;
      set
      {
        this.AddEntryToAuditTrail(nameof (WaitOffset), this._waitOffset, value);
        this._waitOffset = value;
      }
    }

    public long BottomMixOffset
    {
      get => this._bottomMixOffset;
      set
      {
        this.AddEntryToAuditTrail(nameof (BottomMixOffset), this._bottomMixOffset, value);
        this._bottomMixOffset = value;
      }
    }

    /// <summary>
    /// Only a differing pair produces an entry. For example, Measure going from 0 to 5400 queues
    /// "Property Measure changed from 0  to 5400" with a local timestamp and Queue set to true.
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
