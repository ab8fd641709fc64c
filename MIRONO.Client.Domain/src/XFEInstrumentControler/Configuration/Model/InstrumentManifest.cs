/*
 * Holds the instrument serial number, which starts as "----". A "Configuration Data" entry is
 * queued to AuditTrailManager whenever the setter receives a different string.
 */
using System;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  public class InstrumentManifest
  {
    private string _serialNumber = "----";

    /// <summary>
    /// The constructor assigns through the setter, but the field already holds "----", so
    /// constructing an instance creates no audit entry.
    /// </summary>
    public InstrumentManifest() => this.serialNumber = "----";

    public string serialNumber
    {
      get => this._serialNumber;
      set
      {
        this.AddEntryToAuditTrail(nameof (serialNumber), this._serialNumber, value);
        this._serialNumber = value;
      }
    }

    public void AddEntryToAuditTrail(string property, string existingValue, string newValue)
    {
      // String == compares contents; a null old or new value is written as an empty string in
      // the description.
      if (existingValue == newValue)
        return;
      AuditTrailManager.AddAuditTrailEntry(new AuditTrailEntry()
      {
        TimeStamp = DateTime.Now,
        Component = "Configuration Data",
        Description = "Property " + property + " changed from " + existingValue?.ToString() + "  to " + newValue?.ToString(),
        Queue = true
      });
    }
  }
}
