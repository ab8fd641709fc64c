/*
 * Holds temperature targets and offsets as doubles. The defaults are 37.0 for the tray and
 * manifold targets, -1.0 for the environmental offset and 0 for the manifold offset. Each setter
 * passes the old and new value to AddEntryToAuditTrail, which queues a "Configuration Data" entry
 * to AuditTrailManager when they differ.
 */
using System;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  public class TemperatureSettings
  {
    private double _manifoldTargetOffset;
    private double _environmentalTargetOffset = -1.0;
    private double _trayTargetTemperature = 37.0;
    private double _manifoldTargetTemperature = 37.0;

    public TemperatureSettings()
    {
    }

    public double trayTargetTemperature
    {
      get => this._trayTargetTemperature;
      set
      {
        // Old and new are boxed as doubles, so the check compares values exactly.
        this.AddEntryToAuditTrail(nameof (trayTargetTemperature), this._trayTargetTemperature, value);
        this._trayTargetTemperature = value;
      }
    }

    public double manifoldTargetTemperature
    {
      get => this._manifoldTargetTemperature;
      set
      {
        this.AddEntryToAuditTrail(nameof (manifoldTargetTemperature), this._manifoldTargetTemperature, value);
        this._manifoldTargetTemperature = value;
      }
    }

    public double environmentalTargetOffset
    {
      get => this._environmentalTargetOffset;
      set
      {
        this.AddEntryToAuditTrail(nameof (environmentalTargetOffset), this._environmentalTargetOffset, value);
        this._environmentalTargetOffset = value;
      }
    }

    public double manifoldTargetOffset
    {
      get => this._manifoldTargetOffset;
      set
      {
        this.AddEntryToAuditTrail(nameof (manifoldTargetOffset), this._manifoldTargetOffset, value);
        this._manifoldTargetOffset = value;
      }
    }

    public void AddEntryToAuditTrail(string property, object existingValue, object newValue)
    {
      // Boxed Double.Equals also counts NaN as equal to NaN. Values print in the current culture
      // without trailing zeros, so trayTargetTemperature going from 37.0 to 37.5 reads "changed
      // from 37  to 37.5", or "37,5" where the comma is the decimal separator.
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
