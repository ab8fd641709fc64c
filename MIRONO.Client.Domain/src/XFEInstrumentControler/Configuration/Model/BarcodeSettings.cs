/*
 * Keeps barcode reader settings, with defaults of 3 and 6 for the two timeouts, an empty model
 * string, resolution 3 and enhancement 0. Each setter hands the old and new value to
 * AddEntryToAuditTrail first. That method queues a "Configuration Data" entry through
 * AuditTrailManager only when the two differ.
 */
using System;
using MIRONO.Infrastructure.Diagnostics;

namespace XFEInstrumentControler.Configuration.Model
{
  public class BarcodeSettings
  {
    private int _imageEnhancement;
    private int _barcodeTimeout = 3;
    private int _barcodeRetryTimeout = 6;
    /// <summary>
    /// Because the model starts as an empty string rather than null, a first assignment of "" is
    /// not logged, while a first assignment of null is.
    /// </summary>
    private string _barcodeModel = "";
    private int _imageResolution = 3;

    public BarcodeSettings()
    {
    }

    public int barcodeTimeout
    {
      get => this._barcodeTimeout;
      set
      {
        this.AddEntryToAuditTrail(nameof (barcodeTimeout), this._barcodeTimeout, value);
        this._barcodeTimeout = value;
      }
    }

    public int barcodeRetryTimeout
    {
      get => this._barcodeRetryTimeout;
      set
      {
        this.AddEntryToAuditTrail(nameof (barcodeRetryTimeout), this._barcodeRetryTimeout, value);
        this._barcodeRetryTimeout = value;
      }
    }

    public string barcodeModel
    {
      get => this._barcodeModel;
      set
      {
        this.AddEntryToAuditTrail(nameof (barcodeModel), this._barcodeModel, value);
        this._barcodeModel = value;
      }
    }

    public int imageResolution
    {
      get => this._imageResolution;
      set
      {
        this.AddEntryToAuditTrail(nameof (imageResolution), this._imageResolution, value);
        this._imageResolution = value;
      }
    }

    public int imageEnhancement
    {
      get => this._imageEnhancement;
      set
      {
        this.AddEntryToAuditTrail(nameof (imageEnhancement), this._imageEnhancement, value);
        this._imageEnhancement = value;
      }
    }

    /// <summary>
    /// object.Equals returns true for two nulls and otherwise calls the first value's Equals. Boxed
    /// ints therefore compare by value and strings by content, and a null model never throws here.
    /// For example, barcodeTimeout going from 3 to 5 logs "Property barcodeTimeout changed from 3
    /// to 5".
    /// </summary>
    public void AddEntryToAuditTrail(string property, object existingValue, object newValue)
    {
      if (object.Equals(existingValue, newValue))
        return;
      // A null old or new value is written as an empty string in the description.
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
