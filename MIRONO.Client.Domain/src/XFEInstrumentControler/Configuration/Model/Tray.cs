/*
 * Holds eight long tray positions and offsets, each starting at -1, with setters that pass the old
 * and new value to AddEntryToAuditTrail before storing. MotorPositions creates one Tray per
 * instance.
 */
using System;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  public class Tray
  {
    /// <summary>
    /// Every field starts at -1. A first assignment of -1 therefore records nothing, while a first
    /// assignment of 250 to Home logs "changed from -1  to 250".
    /// </summary>
    private long _Home = -1;
    private long _Load = -1;
    private long _Measure = -1;
    private long _Barcode = -1;
    private long _HomeOffset = -1;
    private long _LoadOffset = -1;
    private long _MeasureOffset = -1;
    private long _BarcodeOffset = -1;

    public Tray()
    {
    }

    public long Home
    {
      get => this._Home;
      set
      {
        this.AddEntryToAuditTrail(nameof (Home), this._Home, value);
        this._Home = value;
      }
    }

    public long Load
    {
      get => this._Load;
      set
      {
        this.AddEntryToAuditTrail(nameof (Load), this._Load, value);
        this._Load = value;
      }
    }

    public long Measure
    {
      get => this._Measure;
      set
      {
        this.AddEntryToAuditTrail(nameof (Measure), this._Measure, value);
        this._Measure = value;
      }
    }

    public long Barcode
    {
      get => this._Barcode;
      set
      {
        this.AddEntryToAuditTrail(nameof (Barcode), this._Barcode, value);
        this._Barcode = value;
      }
    }

    /// <summary>
    /// Offsets are stored apart from their positions: setting HomeOffset leaves Home unchanged, and
    /// each is audited under its own name.
    /// </summary>
    public long HomeOffset
    {
      get => this._HomeOffset;
      set
      {
        this.AddEntryToAuditTrail(nameof (HomeOffset), this._HomeOffset, value);
        this._HomeOffset = value;
      }
    }

    public long LoadOffset
    {
      get => this._LoadOffset;
      set
      {
        this.AddEntryToAuditTrail(nameof (LoadOffset), this._LoadOffset, value);
        this._LoadOffset = value;
      }
    }

    public long MeasureOffset
    {
      get => this._MeasureOffset;
      set
      {
        this.AddEntryToAuditTrail(nameof (MeasureOffset), this._MeasureOffset, value);
        this._MeasureOffset = value;
      }
    }

    public long BarcodeOffset
    {
      get => this._BarcodeOffset;
      set
      {
        this.AddEntryToAuditTrail(nameof (BarcodeOffset), this._BarcodeOffset, value);
        this._BarcodeOffset = value;
      }
    }

    /// <summary>
    /// The long comparison is exact, and equal values return before an entry is built. Otherwise
    /// the entry gets the component "Configuration Data" and a DateTime.Now local timestamp.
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
