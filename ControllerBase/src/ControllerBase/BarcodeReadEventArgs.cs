/*
 * Carries a barcode's type and text as event data, set once by the constructor and only readable
 * afterward through get-only properties.
 */
using System;

using MIRONO.Client.Domain;


namespace ControllerBase

{
  public class BarcodeReadEventArgs : EventArgs, IBarcodeReadEvent
  //	===============  INTERNAL EVENT	- Barcode //
  {
    #region public member fields
    private BarcodeType _Type;
    private string _String;

    /// <summary>
    /// A null or empty string is stored and returned unchanged, since nothing here checks it.
    /// </summary>
    public BarcodeReadEventArgs(BarcodeType Type, string String)
    {
      _String = String;
      _Type = Type;
    }

    public string String
    {
      get
      {
        return _String;
      }
    }

    public BarcodeType Type
    {
      get
      {
        return _Type;
      }
    }
    #endregion
  }

}
