/*
 * Holds a list of integer reference gains. Replacements of the whole list are audited by comparing
 * the comma-joined text of the old and new contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  public class ReferenceGains
  {
    private List<int> _referenceGains;

    public ReferenceGains() => this._referenceGains = new List<int>();

    /// <summary>
    /// The getter returns the stored list itself, so Add or Remove calls on it change the gains
    /// without the setter and queue no entry. Replacing [1,2] with [1,2,3] logs "changed from 1,2
    /// to 1,2,3", while a new list with equal contents logs nothing.
    /// </summary>
    public List<int> referenceGains
    {
      get => this._referenceGains;
      set
      {
        string oldGains = string.Empty;
        string newGains = string.Empty;
        // Null and empty lists are both recorded as an empty string, so null to empty is never
        // audited.
        if (this._referenceGains != null && this._referenceGains.Count > 0)
          oldGains = string.Join(",", this._referenceGains.Select(n => n.ToString()).ToArray());
        this._referenceGains = value;
        if (this._referenceGains != null && this._referenceGains.Count > 0)
          newGains = string.Join(",", this._referenceGains.Select(n => n.ToString()).ToArray());
        this.AddEntryToAuditTrail(nameof (referenceGains), oldGains, newGains);
      }
    }

    /// <summary>
    /// From the setter both arguments are joined strings, never null, so Equals is a plain content
    /// comparison.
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
