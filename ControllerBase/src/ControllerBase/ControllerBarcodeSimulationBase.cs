/*
 * Simulates a barcode reader controller. Each read swaps the stored last code for a preset
 * simulation code and raises BarcodeReadEvent through doBarcode. If asked, the read then puts the
 * previous code back. The decoding getters fall back to the stored last cartridge or plate code
 * when given null and pass the work to BarcodeDecoder. Sensor data is the exception:
 * CurrentSensorInfo parses it here by walking the cartridge code. The barcode setting properties
 * go through the configuration service, and some setters persist on every write. The reads do not
 * check the connected flag, so they work before Init.
 */
using System;

using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;


namespace ControllerBase
{
  /// <summary>
  /// Simulated reader: every read returns the preset codes given to the constructor, and decoding
  /// is left to BarcodeDecoder. Barcode settings are read from and written straight to the
  /// instrument configuration.
  /// </summary>
  public abstract class ControllerBarcodeSimulationBase : IControllerBarcode, IDisposable
  {
    #region public member fields
    /// <summary>
    /// Handlers receive the sender and the barcode type and code that doBarcode passes in.
    /// </summary>
    public delegate void BarcodeReadEventHandler(object sender, BarcodeReadEventArgs args);
    /// <summary>
    /// Raised from doBarcode, which both read methods call once per read.
    /// </summary>
    public event BarcodeReadEventHandler BarcodeReadEvent;
    #endregion

    #region private member fields
    /// <summary>
    /// Only Init sets this, to true. Nothing in this class sets it back to false, and
    /// ResetConnection leaves it as it is.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Cartridge getters use this code when they get a null argument. ReadCartridgeBarcode
    /// overwrites it, and ResetBarcodes empties it.
    /// </summary>
    private string _lastCartridgeBarcode;
    /// <summary>
    /// Plate getters use this code when they get a null argument. ReadPlateBarcode overwrites it,
    /// and ResetBarcodes empties it.
    /// </summary>
    private string _lastPlateBarcode;
    /// <summary>
    /// ResetBarcodes leaves this field alone, so a kit code survives a reset.
    /// </summary>
    private string _currentKitBarcode;
    /// <summary>
    /// The constructor sets this to true and nothing else here changes it, so both reads always
    /// trace their result.
    /// </summary>
    private bool _UseTraceHelper;
    /// <summary>
    /// Reads assign this preset as given, so it is not upper-cased the way values passed to the
    /// public setters are.
    /// </summary>
    private string _simulationCartridgeBarcode;
    private string _simulationPlateBarcode;
    private double _captureTime;
    private bool _captureTimeout;
    private bool _simulationMode;
    private IEventAggregator EventAggregator;
    /// <summary>
    /// Supplies the configuration object behind the barcode settings and persists changes to it.
    /// </summary>
    private readonly IConfigurationService _configurationService;
    private XfeConfigurationData InstrumentConfigurationData
    {
      get
      {
        // The service's current data is read again on every access. If it is not
        // XfeConfigurationData, the cast gives null and the settings properties throw.
        return _configurationService.InstrumentConfigurationData as XfeConfigurationData;
      }
    }
    #endregion

    #region public member methods
    /// <summary>
    /// The reader starts disconnected until Init is called. Last codes start empty, so sensor
    /// decoding returns default values before the first read.
    /// </summary>
    public ControllerBarcodeSimulationBase(string SimulationPlate, string SimulationCartridge, IConfigurationService configurationService, IEventAggregator eventAggregator)
    {
      // The constructor takes the plate preset before the cartridge preset, which is the reverse
      // of the field order here.
      _simulationCartridgeBarcode = SimulationCartridge;
      _simulationPlateBarcode = SimulationPlate;
      _UseTraceHelper = true;

      _connected = false;
      _lastCartridgeBarcode = "";
      _lastPlateBarcode = "";
      _currentKitBarcode = "";
      // The capture time is fixed at 1.0 and CaptureTime reports it, and no member here changes
      // it.
      _captureTime = 1.0;
      _captureTimeout = false;
      // Nothing here writes this flag again, so SimulationMode always reports true for this class.
      _simulationMode = true;
      _configurationService = configurationService;
      EventAggregator = eventAggregator;
    }

    /// <summary>
    /// Nothing here needs releasing, so Dispose does no work.
    /// </summary>
    public void Dispose()
    {
    }

    //****************************************************************
    public void Init()
    {
      // Init has no hardware to reach, so it only marks the reader connected and logs the fact.
      _connected = true;

      TraceHelper.WriteInfo("Init; Initialization Done. Connected = {0}", _connected.ToString());
    }
    //************************************************************************
    public void ResetConnection()
    {
    }
    //****************************************************************
    public object CurrentImage
    {
      get
      {
        // A simulated read has no image behind it, so this is always null.
        return null;
      }
    }
    //**************************************************************
    public string CurrentCartridgeBarcode
    {
      get
      {
        // Returns the field that each ReadCartridgeBarcode call overwrites with the preset.
        return _lastCartridgeBarcode;
      }
      set
      {
        // ToUpper throws on null, so a null assignment fails here rather than storing null.
        _lastCartridgeBarcode = value.ToUpper();
      }
    }
    //*************************************************************
    public string CurrentPlateBarcode
    {
      get
      {
        return _lastPlateBarcode;
      }
      set
      {
        // Upper-cases the value the same way the cartridge setter does, so a null value throws
        // here too.
        _lastPlateBarcode = value.ToUpper();
      }
    }
    //*************************************************************
    public string CurrentKitBarcode
    {
      // This reads and writes _currentKitBarcode, kept apart from the current plate code.
      get
      {
        return _currentKitBarcode;
      }
      set
      {
        // Upper-cases the value, so a null value throws, as the other setters do.
        _currentKitBarcode = value.ToUpper();
      }
    }

    //***************************************************************
    public bool Connected
    {
      get
      {
        return _connected;
      }
    }
    //****************************************************************
    public bool CaptureTimeout
    {
      get
      {
        // Nothing in this class sets the timeout flag, so it stays false.
        return _captureTimeout;
      }
    }
    //***************************************************************
    public double CaptureTime
    {
      get
      {
        // Always 1.0, the value set in the constructor.
        return _captureTime;
      }
    }

    public IControllerMonitoring ControllerMonitoring
    {
      // The value assigned is ignored and not stored.
      set
      {
      }
    }

    public bool SimulationMode
    {
      get
      {
        return _simulationMode;
      }
    }
    /// <summary>
    /// Error status of AIM Barcode reader
    /// </summary>
    bool m_AIMStatus;
    /// <summary>
    /// A plain stored flag that starts false. Nothing in this class changes it apart from its own
    /// setter.
    /// </summary>
    public bool AIMStatus
    {
      get { return m_AIMStatus; }
      set { m_AIMStatus = value;}
    }
    #region Barcode Parameters
    //*************************************************************
    public int BarcodeImageResolution
    {
      get
      {
        // Reads the setting straight from the configuration data, with no cached copy.
        return InstrumentConfigurationData.BarcodeSettings.imageResolution;
      }
      set
      {
        // An unchanged value returns early, so no save is triggered.
        if (value == InstrumentConfigurationData.BarcodeSettings.imageResolution)
          return;
        // This changes the shared configuration object in place, and the next line persists it.
        InstrumentConfigurationData.BarcodeSettings.imageResolution = value;
        _configurationService.SaveInstrumentConfigurationData();
      }
    }
    //**************************************************************
    public int BarcodeImageEnhancement
    {
      get
      {
        return InstrumentConfigurationData.BarcodeSettings.imageEnhancement;
      }
      set
      {
        if (value == InstrumentConfigurationData.BarcodeSettings.imageEnhancement)
          return;
        InstrumentConfigurationData.BarcodeSettings.imageEnhancement = value;
        _configurationService.SaveInstrumentConfigurationData();
      }
    }
    //***********************************************************
    public int BarcodeTimeout
    {
      get
      {
        return InstrumentConfigurationData.BarcodeSettings.barcodeTimeout;
      }
      set
      {
        // Unlike resolution and enhancement, this saves even when the value has not changed.
        InstrumentConfigurationData.BarcodeSettings.barcodeTimeout = value;
        _configurationService.SaveInstrumentConfigurationData();
      }
    }
    public int BarcodeRetryTimeout
    {
      get
      {
        return InstrumentConfigurationData.BarcodeSettings.barcodeRetryTimeout;
      }
      set
      {
        // Like BarcodeTimeout, this saves on every assignment, including one that sets the same
        // value.
        InstrumentConfigurationData.BarcodeSettings.barcodeRetryTimeout = value;
        _configurationService.SaveInstrumentConfigurationData();
      }
    }

    #endregion Barcode Parameters
    //**************************************************************
    public void SaveCurrentImage(string FileName)
    {
    }

    //**************************************************************
    public bool CheckConnection()
    {
      // The result is always the same as the connected flag.
      if (_connected)
      {
        return true;
      }
      return false;
    }
    //****************************************************************
    public void ResetBarcodes()
    {
      // Only the last-read codes are cleared. The presets stay, so the next read returns the same
      // simulated codes again.
      _lastCartridgeBarcode = "";
      _lastPlateBarcode = "";
    }
    //*********************************************************************
    public double KSVFromSensorInfo()
    {
      // With no cartridge read, 0.0 is returned without decoding. O2 is the only position whose
      // first number goes to SensorOther, which is the value used here.
      if (_lastCartridgeBarcode.Length == 0)
        return 0.0;
      // Passing no argument makes the O2 decode use the last cartridge code.
      var sensorInfo = GetO2SensorInfo();
      // A decoded value of exactly 0.0 cannot be told apart from the no-cartridge result.
      if (sensorInfo.SensorOther != 0.0)
        return sensorInfo.SensorOther;
      return 0.0;
    }

    //****************************************************************
    public void SnapBarcodeImage(string FileName)
    {
      // Simulation has no image to save, so the file name is ignored.
      return;
    }
    //****************************************************************
    //**************************************************************
    public string ReadCartridgeBarcode(bool KeepPreviousBarcode = false, bool justChecking=false)
    {
      // The event is raised with the new code before the previous one is restored. Handlers
      // therefore see the simulated code even when KeepPreviousBarcode is true.
      var previousBarcode = _lastCartridgeBarcode;
      // For example, with preset "ABC" stored and "XYZ" read before, a call with
      // KeepPreviousBarcode true returns "ABC" and leaves "XYZ" stored.
      _lastCartridgeBarcode = _simulationCartridgeBarcode;
      doBarcode(BarcodeType.XFE_BARCODE_CARTRIDGE, _lastCartridgeBarcode);
      // The return value is captured here, before any restore, which is how the simulated code is
      // still returned when the previous one is put back.
      var returnString = _lastCartridgeBarcode;

      if (KeepPreviousBarcode)
      {
        _lastCartridgeBarcode = previousBarcode;
      }

      // When KeepPreviousBarcode is set, the trace logs the restored code, not the returned one.
      if (_UseTraceHelper)
        TraceHelper.WriteInfo("ReadCartridgeBarcode; Decoded string: {0}", _lastCartridgeBarcode);

      return returnString;
    }
    //****************************************************************
    public string GetCartridgeType(string CartridgeBarcode = null)
    {
      // Only null falls back to the last code. An empty string is passed to the decoder as it is.
      if(CartridgeBarcode==null)
        CartridgeBarcode = _lastCartridgeBarcode;
      return BarcodeDecoder.GetCartridgeType(CartridgeBarcode);
    }
    //****************************************************************
    public string GetCartridgeSerial(string CartridgeBarcode = null)
    {
      if (CartridgeBarcode == null)
        CartridgeBarcode = _lastCartridgeBarcode;
      return BarcodeDecoder.GetCartridgeSerial(CartridgeBarcode);
    }

    //****************************************************************
    public string GetCartridgeLot(string CartridgeBarcode = null)
    {
      if (CartridgeBarcode == null)
        CartridgeBarcode = _lastCartridgeBarcode;
      return BarcodeDecoder.GetCartridgeLot(CartridgeBarcode);
    }
    //****************************************************************
    public DateTime GetExpirationDate(string Barcode = null, bool IsCartridge = true)
    {
      // Without an explicit code, IsCartridge chooses which last-read code is decoded.
      if (Barcode == null)
      {
        if (IsCartridge)
          Barcode = _lastCartridgeBarcode;
        else
          Barcode = _lastPlateBarcode;
      }

      // IsCartridge is also passed to the decoder, so it controls both which stored code is used
      // and how that code is read.
      DateTime cret = BarcodeDecoder.GetExpirationDate(Barcode, IsCartridge);

      return cret;
    }
    //****************************************************************
    public bool IsCartridgeExpired(string CartridgeBarcode = null)
    {
      if (CartridgeBarcode == null)
        CartridgeBarcode = _lastCartridgeBarcode;
      // The true argument tells IsExpired that the code is a cartridge code.
      bool cret = BarcodeDecoder.IsExpired(CartridgeBarcode, true);
      return cret;
    }
    //****************************************************************
    public bool IsPlateExpired(string PlateBarcode = null)
    {
      if (PlateBarcode == null)
        PlateBarcode = _lastPlateBarcode;
      // False marks the code as a plate code for the expiry check.
      bool cret = BarcodeDecoder.IsExpired(PlateBarcode, false);
      return cret;
    }
    //****************************************************************
    public BarcodeSensorInfo GetO2SensorInfo(string CartridgeBarcode = null)
    {
      // Positions in the cartridge code: 0 pH, 1 CO2, 2 O2, 3 extra.
      return CurrentSensorInfo(CartridgeBarcode, 2);
    }
    //****************************************************************
    public BarcodeSensorInfo GetPHSensorInfo(string CartridgeBarcode = null)
    {
      // The first number of the pH block ends up in SensorVariable0.
      return CurrentSensorInfo(CartridgeBarcode, 0);
    }
    //****************************************************************
    public BarcodeSensorInfo GetCO2SensorInfo(string CartridgeBarcode = null)
    {
      return CurrentSensorInfo(CartridgeBarcode, 1);
    }
    //****************************************************************
    public BarcodeSensorInfo GetExtraSensorInfo(string CartridgeBarcode = null)
    {
      // Position 3 is the last block the parser accepts. Any higher position returns the default
      // info.
      return CurrentSensorInfo(CartridgeBarcode, 3);
    }
    //****************************************************************
    public string ReadPlateBarcode(bool KeepPreviousBarcode = false)
    {
      // Same read, event and restore order as ReadCartridgeBarcode.
      var PrevPlate = _lastPlateBarcode;
      // The plate preset replaces the stored plate code for the length of the event.
      _lastPlateBarcode = _simulationPlateBarcode;
      doBarcode(BarcodeType.XFE_BARCODE_PLATE, _lastPlateBarcode);
      var returnString = _lastPlateBarcode;

      if (KeepPreviousBarcode)
      {
        _lastPlateBarcode = PrevPlate;
      }

      if (_UseTraceHelper)
        TraceHelper.WriteInfo("ReadPlateBarcode; Decoded string: {0}", _lastPlateBarcode);

      return returnString;
    }
    //****************************************************************
    public string GetPlateType(string PlateBarcode = null)
    {
      // Every plate getter from here down uses this same pattern: a null argument is replaced by
      // the last plate code before it is passed to BarcodeDecoder.
      if (PlateBarcode == null)
        PlateBarcode = _lastPlateBarcode;
      return BarcodeDecoder.GetPlateType(PlateBarcode);
    }
    //****************************************************************
    public string GetPlateSerial(string PlateBarcode = null)
    {
      if (PlateBarcode == null)
        PlateBarcode = _lastPlateBarcode;
      return BarcodeDecoder.GetPlateSerial(PlateBarcode);
    }
    //****************************************************************
    public string GetPlateLot(string PlateBarcode = null)
    {
      if (PlateBarcode == null)
        PlateBarcode = _lastPlateBarcode;
      return BarcodeDecoder.GetPlateLot(PlateBarcode);
    }
    //**************************************************************
    public double GetPlateChamberVolume(string PlateBarcode = null)
    {
      if (PlateBarcode == null)
        PlateBarcode = _lastPlateBarcode;
      return BarcodeDecoder.GetPlateChamberVolume(PlateBarcode);
    }
    //****************************************************************
    public double GetPlateKVolume(string PlateBarcode = null)
    {
      if (PlateBarcode == null)
        PlateBarcode = _lastPlateBarcode;
      return BarcodeDecoder.GetPlateKVolume(PlateBarcode);
    }

    //****************************************************************
    public string GetPlateOrientation(string PlateBarcode = null)
    {
      if (PlateBarcode == null)
        PlateBarcode = _lastPlateBarcode;
      return BarcodeDecoder.GetPlateOrientation(PlateBarcode);
    }

    //****************************************************************
    public bool IsPlateBarcodeValid(string PlateBarcode = null)
    {
      if (PlateBarcode == null)
        PlateBarcode = _lastPlateBarcode;
      return BarcodeDecoder.IsValidPlateBarcode(PlateBarcode);
    }
    //****************************************************************
    public bool IsCartridgeBarcodeValid(string CartridgeBarcode = null)
    {
      if (CartridgeBarcode == null)
        CartridgeBarcode = _lastCartridgeBarcode;
      return BarcodeDecoder.IsValidCartridgeBarcode(CartridgeBarcode);
    }


    //****************************************************************
    public string GetPlateMoldID(string PlateBarcode = null)
    {
      if (PlateBarcode == null)
        PlateBarcode = _lastPlateBarcode;
      return BarcodeDecoder.GetPlateMoldID(PlateBarcode);
    }
    //****************************************************************
    public PlateOrientation GetCurrentOrientation(string PlateBarcode = null)
    {
      if (PlateBarcode == null)
        PlateBarcode = _lastPlateBarcode;
      return BarcodeDecoder.GetCurrentOrientation(PlateBarcode);
    }

    #endregion public member methods

    #region protected member methods
    /******************************************************/
    BarcodeSensorInfo CurrentSensorInfo(string CartridgeBarcode, int Position)
    {
      // SensorVariable2, SensorVariable3 and SensorTarget are not reset below, so they keep the
      // object's defaults unless the target block fills them.
      BarcodeSensorInfo bf = new BarcodeSensorInfo();
      if (CartridgeBarcode == null)
        CartridgeBarcode = _lastCartridgeBarcode;
      bf.SensorType = "";
      bf.SensorVariable0 = 0.0;
      bf.SensorVariable1 = 0.0;
      // An out-of-range position returns before SensorOther is reset.
      if ((Position < 0) || (Position > 3))
        return bf;
      bf.SensorOther = 0.0;
      // Only an empty string is short-circuited. A null last code reaches the indexer and throws.
      if (CartridgeBarcode == "")
        return bf;

      // The sensor blocks start at index 11, and the first 11 characters are skipped without being
      // read.
      int offset = 11;
      string barcode = CartridgeBarcode;
      // Number slots marked as absent are not written, so they stay 0.0 in the result.
      double[] nums = new double[4];
      // Earlier blocks must still be stepped over, because fields can be absent and have no fixed
      // width.
      for (int j = 0; j <= Position; j++)
      {
        // '&' marks a whole block as absent. It takes up one character and adds no data. For
        // example, if index 11 is '&', the CO2 block starts at index 12.
        if (barcode[offset] == '&')
          offset++;
        else
        {
          if (j == Position)
          {
            // The sensor type is the single character at the start of a present block.
            bf.SensorType = barcode.Substring(offset, 1);

          }
          // Moves past the type character to the first of the block's four number slots.
          offset++;
          /****************/
          int i = 0;
          // Each block has exactly four number slots. A slot is either '*', one character long, or
          // a six-character number. A present block therefore takes between 6 and 28 characters,
          // counting the target field.
          for (i = 0; i < 4; i++)
          {
            if (barcode[offset] == '*')
              offset++;
            else
            {
              if (j == Position)
              {
                // The first four digits are the mantissa and the last two a signed power of ten.
                // For example, "012302" gives 123 * 100 = 12300, and "1234-2" gives 1234 / 100 =
                // 12.34. With an exponent of zero, nums[i] is the mantissa.
                string numStr = barcode.Substring(offset, 6);
                try
                {
                  int mantissa = Convert.ToInt32(numStr.Substring(0, 4));
                  int exponent = Convert.ToInt32(numStr.Substring(4, 2));
                  double scale = 1.0;
                  // Builds 10 to the power of the absolute exponent. A two-digit exponent is at
                  // most 99, and 1e99 is still within double range.
                  for (int k = 0; k < Math.Abs(exponent); k++)
                  {
                    scale *= 10.0;
                  }
                  if (exponent > 0)
                  {
                    nums[i] = mantissa * scale;
                  }
                  else
                  {
                    nums[i] = mantissa / scale;
                  }
                }
                catch
                {
                  // A non-numeric field yields 0 instead of failing the whole decode.
                  nums[i] = 0.0;
                }
              }
              // The offset is advanced for every present slot, even in blocks that are not
              // decoded. This keeps later blocks in line.
              offset += 6;
            }
          }
          /*****************/
          if (barcode[offset] == '%')
            offset++;
          else
          {
            if (j == Position)
            {
              string targetText = barcode.Substring(offset, 3);
              try
              {
                int target = Convert.ToInt32(targetText);
                // Three digits are scaled by 100, for example "045" gives 4500. On a parse
                // failure, SensorTarget keeps its default.
                bf.SensorTarget = target * 100.0;
              }
              catch
              {
              }
            }
            // The target is skipped by its three characters whether or not this block is the one
            // being decoded.
            offset += 3;
          }
          if (j == Position)
          {
            // The last three slots go to the numbered variables, in order.
            bf.SensorVariable1 = nums[1];
            bf.SensorVariable2 = nums[2];
            bf.SensorVariable3 = nums[3];
            // For O2 the first number is stored in SensorOther, and SensorVariable0 stays 0.0.
            if (Position == 2)
              bf.SensorOther = nums[0];
            else
              bf.SensorVariable0 = nums[0];
          }
        }
      }
      // The walk stops after the requested block, so any characters after it are never looked at.
      return bf;
    }
    #endregion protected member methods
    /******************************************************/
    public void doBarcode(BarcodeType Type, string String)
    {
      // Handlers run synchronously on the reading thread, before the read method returns.
      if (BarcodeReadEvent != null)
      {
        // The arguments object is built only when at least one handler is subscribed.
        var args = new BarcodeReadEventArgs(Type, String);
        // If a handler throws, the exception leaves the read method before the previous code can
        // be restored. The preset is then left stored.
        BarcodeReadEvent(this, args);
      }
    }

    /// <summary>
    /// Base default is 0 for any name. Subclasses override this for reader-specific properties.
    /// </summary>
    public virtual object GetSpecialProperty(string PropertyName, int Index = 0)
    {
      // Returns a boxed integer 0, not null, so a caller that casts to int gets 0 for any name.
      return (0);
    }

    /// <summary>
    /// The base class ignores both the name and the value.
    /// </summary>
    public virtual void SetSpecialProperty(string PropertyName, object Value)
    {
    }
  }

}
