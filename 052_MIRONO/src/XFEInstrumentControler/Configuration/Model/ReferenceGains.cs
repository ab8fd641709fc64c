using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  /// <summary>
  /// Reference gain list. The list is audited as a comma-joined string, for example [10,20,30]
  /// becomes "10,20,30".
  /// </summary>
  public class ReferenceGains
  {
    private List<int> _referenceGains;

    public ReferenceGains() => this._referenceGains = new List<int>();

    public List<int> referenceGains
    {
      get => this._referenceGains;
      set
      {
        string str1 = string.Empty;
        string str2 = string.Empty;
        // Null and empty lists are both recorded as an empty string, so null to empty is never
        // audited.
        if (this._referenceGains != null && this._referenceGains.Count > 0)
          str1 = string.Join(",", System.Linq.Enumerable.Select<int, string>((IEnumerable<int>) this._referenceGains, (Func<int, string>) (n => n.ToString())).ToArray<string>());
        // The list reference is stored, not copied, so changes made through it later bypass the
        // audit trail.
        this._referenceGains = value;
        if (this._referenceGains != null && this._referenceGains.Count > 0)
          str2 = string.Join(",", System.Linq.Enumerable.Select<int, string>((IEnumerable<int>) this._referenceGains, (Func<int, string>) (n => n.ToString())).ToArray<string>());
        this.AddEntryToAuditTrail(nameof (referenceGains), (object) str1, (object) str2);
      }
    }

    public void AddEntryToAuditTrail(string property, object existingValue, object newValue)
    {
      // Both sides are always strings here, so Equals compares text and cannot meet a null.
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
