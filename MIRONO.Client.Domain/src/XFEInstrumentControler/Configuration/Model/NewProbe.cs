/*
 * Holds fifteen long probe positions and offsets, mostly mirroring Probe, and each setter reports
 * the old and new value to AddEntryToAuditTrail before storing. Update copies values from a Probe
 * straight into the backing fields. That bulk copy therefore creates no audit entries, unlike
 * assigning the properties one by one.
 */
using System;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  public class NewProbe
  {
    public const string ComponentName = "Probes Settings";
    /// <summary>
    /// All fields start at 0, so the first nonzero assignment of any property is logged as a change
    /// from 0.
    /// </summary>
    private long _home;
    private long _stallDetect;
    private long _measure;
    private long _load_Unload;
    private long _inject;
    private long _wait;
    private long _bottomMix;
    private long _main;
    private long _homeOffset;
    private long _stallDetectOffset;
    private long _measureOffset;
    private long _load_UnloadOffset;
    private long _injectOffset;
    private long _waitOffset;
    private long _bottomMixOffset;

    public NewProbe()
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
    /// Update fills this value from Probe.Load, so a value set here is overwritten by the next
    /// Update without any audit entry.
    /// </summary>
    public long StallDetect
    {
      get => this._stallDetect;
      set
      {
        this.AddEntryToAuditTrail(nameof (StallDetect), this._stallDetect, value);
        this._stallDetect = value;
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

    public long Load_Unload
    {
      get => this._load_Unload;
      set
      {
        this.AddEntryToAuditTrail(nameof (Load_Unload), this._load_Unload, value);
        this._load_Unload = value;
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
    /// Audit entries for this property are written under the name "LoadOffset", matching the Probe
    /// property that Update copies into its field.
    /// </summary>
    public long StallDetectOffset
    {
      get => this._stallDetectOffset;
      set
      {
        this.AddEntryToAuditTrail("LoadOffset", this._stallDetectOffset, value);
        this._stallDetectOffset = value;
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

    public long Load_UnloadOffset
    {
      get => this._load_UnloadOffset;
      set
      {
        this.AddEntryToAuditTrail(nameof (Load_UnloadOffset), this._load_UnloadOffset, value);
        this._load_UnloadOffset = value;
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
    /// Returns before building an entry when the values match. For example, Inject going from 0 to
    /// 1200 queues "Property Inject changed from 0  to 1200" under the component "Configuration
    /// Data".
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

    /// <summary>
    /// Writes the fields directly, skipping the setters and therefore AddEntryToAuditTrail, so no
    /// entries are queued however many values change. Home and HomeOffset are not copied and keep
    /// their current values. A null probe throws a NullReferenceException on the first read.
    /// </summary>
    public void Update(Probe probe)
    {
      // Probe.Load maps to StallDetect and Probe.Strip to Load_Unload. The offsets below follow
      // the same pairing: LoadOffset to StallDetectOffset and StripOffset to Load_UnloadOffset.
      this._stallDetect = probe.Load;
      this._measure = probe.Measure;
      this._load_Unload = probe.Strip;
      this._inject = probe.Inject;
      this._wait = probe.Wait;
      this._bottomMix = probe.BottomMix;
      this._main = probe.Main;
      this._stallDetectOffset = probe.LoadOffset;
      this._measureOffset = probe.MeasureOffset;
      this._load_UnloadOffset = probe.StripOffset;
      this._injectOffset = probe.InjectOffset;
      this._waitOffset = probe.WaitOffset;
      this._bottomMixOffset = probe.BottomMixOffset;
    }
  }
}
