// Barcode reader on the Windows 10 point-of-service scanner API; that API is not part of this build, so no scanner ever claims and the reader stays disconnected.
using System;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace ControllerBase
{
    /// <summary>
    /// Barcode reader of the instruments with a Windows 10 scanner, fixed on the instrument or as
    /// a hand-held wand. The barcodes are decoded as with the other readers.
    /// </summary>
    public abstract class ControllerBarcodeBaseWin10 : IControllerBarcode, IDisposable
    {
        #region Variables
        private IControllerMonitoring _controllerMonitoring;
        private readonly IConfigurationService _configurationService;
        private readonly IEventAggregator _eventAggregator;
        private readonly IXfePlateService _plateService;
        private readonly bool _isWand;
        private bool _connected;
        /// <summary>
        /// The last cartridge, plate and kit barcodes, kept uppercased. The Get and Is methods fall
        /// back to them when given null. They start as "", and a null passed to a setter throws at
        /// ToUpper before anything is stored.
        /// </summary>
        private string _lastCartridgeBarcode;
        private string _lastPlateBarcode;
        private string _lastKitBarcode;
        /// <summary>
        /// Filled by every Read: the milliseconds spent in both scan attempts, and whether the
        /// reading came back empty.
        /// </summary>
        private double _captureTime;
        private bool _captureTimeout;
        /// <summary>
        /// Fallback values, used only while no XfeConfigurationData is available. They start at 0,
        /// so without a configuration every connected Read scans with zero timeouts.
        /// </summary>
        private int _barcodeTimeout;
        private int _barcodeRetryTimeout;
        private int _barcodeImageResolution;
        private int _barcodeImageEnhancement;

        /// <summary>
        /// The model name given to the constructor; Init traces it and every connection event
        /// carries it as Model.
        /// </summary>
        protected string m_currentModel;

        /// <summary>
        /// Looked up again on every access. It is null when there is no configuration service or
        /// its data is not XfeConfigurationData, and each barcode setting property then uses its
        /// private field instead.
        /// </summary>
        private XfeConfigurationData InstrumentConfigurationData =>
            _configurationService == null ? null : _configurationService.InstrumentConfigurationData as XfeConfigurationData;
        #endregion

        #region Constructors
        /// <summary>
        /// Model names the scanner to claim; IsWand marks a hand-held wand, whose scans are
        /// taken only while ListenToWand is set.
        /// </summary>
        protected ControllerBarcodeBaseWin10(IControllerMonitoring InstMonitoring, IConfigurationService configurationService,
            IEventAggregator eventAggregator, IXfePlateService plateService, string Model, bool IsWand, bool ListenToWand)
        {
            _controllerMonitoring = InstMonitoring;
            _configurationService = configurationService;
            _eventAggregator = eventAggregator;
            _plateService = plateService;
            _isWand = IsWand;
            m_currentModel = Model;
            this.ListenToWand = ListenToWand;
            _lastCartridgeBarcode = "";
            _lastPlateBarcode = "";
            _lastKitBarcode = "";
        }
        #endregion

        #region Win10 reader
        public string Model
        {
            get { return m_currentModel; }
        }

        public bool IsWand
        {
            get { return _isWand; }
        }

        public bool ListenToWand { get; set; }

        /// <summary>
        /// Claims the scanner of the configured model; without the scanner API none is found.
        /// </summary>
        protected virtual bool ClaimScanner()
        {
            // Init stores whatever this returns as the connection state, and Read scans only while
            // connected, so an override should return true only once the scanner can scan.
            return false;
        }

        /// <summary>
        /// Scans one barcode with the claimed scanner within the timeout; "" when nothing is read.
        /// </summary>
        protected virtual string Scan(int TimeoutInMilliseconds)
        {
            // Read calls this at most twice per reading, and only while connected. An override
            // must return a non-null string, because Read takes its Length at once.
            return "";
        }

        /// <summary>
        /// Scans with BarcodeTimeout and, if that gives "", once more with BarcodeRetryTimeout.
        /// With 2000 and 1000, an unreadable label costs about 3000 ms and leaves CaptureTimeout
        /// true. When disconnected, no scan runs: CaptureTime is near 0, CaptureTimeout is true,
        /// and the read event still fires with "".
        /// </summary>
        private string Read(BarcodeType Type)
        {
            _captureTimeout = false;
            DateTime start = DateTime.Now;
            string barcode = _connected ? Scan(BarcodeTimeout) : "";
            if (_connected && barcode.Length == 0)
            {
                barcode = Scan(BarcodeRetryTimeout);
            }
            // Timed with DateTime.Now around both attempts, so CaptureTime includes the retry.
            _captureTime = (DateTime.Now - start).TotalMilliseconds;
            _captureTimeout = barcode.Length == 0;
            // The event carries the text exactly as Scan gave it; only the returned value, and so
            // the stored last barcodes, are uppercased.
            doBarcode(Type, barcode);
            return barcode.ToUpper();
        }

        private void PublishConnection(bool Connected)
        {
            // Without an event aggregator, connection changes are only traced by Init and never
            // published.
            if (_eventAggregator == null)
            {
                return;
            }
            // Connection events carry an empty Barcode, the model name and Driver as source.
            // EventType follows the new state, Connected or Disconnected.
            _eventAggregator.GetEvent<BarcodeEvent>().Publish(new BarcodeEventArgs()
            {
                Barcode = "",
                EventType = Connected ? BarcodeEventType.Connected : BarcodeEventType.Disconnected,
                Model = m_currentModel,
                Source = BarcodeSourceType.Driver
            });
        }
        #endregion

        #region IControllerBarcode
        public void Dispose()
        {
            // Only clears the flag. No Disconnected event is published here, and a later Init can
            // connect again.
            _connected = false;
        }

        /// <summary>
        /// Asks ClaimScanner again on every call and publishes only when the state flips. False to
        /// true publishes Connected, true to false publishes Disconnected, and a repeated false
        /// publishes nothing.
        /// </summary>
        public void Init()
        {
            bool old = _connected;
            _connected = ClaimScanner();
            TraceHelper.WriteInfo("Init; Win10 barcode reader {0} connected = {1}", m_currentModel, _connected);
            if (old != _connected)
            {
                PublishConnection(_connected);
            }
        }

        public bool CheckConnection()
        {
            // Re-runs the whole claim, so each check may publish a connection event if the state
            // changed since the last one.
            Init();
            return _connected;
        }

        public object CurrentImage
        {
            // The scanner gives no image, so this is always null.
            get { return null; }
        }

        public string CurrentCartridgeBarcode
        {
            get { return _lastCartridgeBarcode; }
            // Stored uppercased so that a barcode set here compares equal to one returned by Read;
            // the plate and kit setters below follow the same rule.
            set { _lastCartridgeBarcode = value.ToUpper(); }
        }

        public string CurrentPlateBarcode
        {
            get { return _lastPlateBarcode; }
            set { _lastPlateBarcode = value.ToUpper(); }
        }

        public string CurrentKitBarcode
        {
            get { return _lastKitBarcode; }
            set { _lastKitBarcode = value.ToUpper(); }
        }

        public bool Connected
        {
            get { return _connected; }
        }

        public bool CaptureTimeout
        {
            get { return _captureTimeout; }
        }

        public double CaptureTime
        {
            get { return _captureTime; }
        }

        public bool SimulationMode
        {
            get { return false; }
        }

        public IControllerMonitoring ControllerMonitoring
        {
            set { _controllerMonitoring = value; }
        }

        public int BarcodeTimeout
        {
            // Prefers the configuration value; the private field answers only when no
            // XfeConfigurationData is available.
            get { return InstrumentConfigurationData == null ? _barcodeTimeout : InstrumentConfigurationData.BarcodeSettings.barcodeTimeout; }
            set
            {
                _barcodeTimeout = value;
                // The private field always takes the value, but the configuration is written and
                // saved only when the value differs from the stored one, so setting 2000 while
                // 2000 is stored causes no save. The three settings below follow the same pattern.
                if (InstrumentConfigurationData != null && value != InstrumentConfigurationData.BarcodeSettings.barcodeTimeout)
                {
                    InstrumentConfigurationData.BarcodeSettings.barcodeTimeout = value;
                    _configurationService.SaveInstrumentConfigurationData();
                }
            }
        }

        public int BarcodeRetryTimeout
        {
            // Read uses this length for the second scan, the one that follows an empty first scan.
            get { return InstrumentConfigurationData == null ? _barcodeRetryTimeout : InstrumentConfigurationData.BarcodeSettings.barcodeRetryTimeout; }
            set
            {
                _barcodeRetryTimeout = value;
                if (InstrumentConfigurationData != null && value != InstrumentConfigurationData.BarcodeSettings.barcodeRetryTimeout)
                {
                    InstrumentConfigurationData.BarcodeSettings.barcodeRetryTimeout = value;
                    _configurationService.SaveInstrumentConfigurationData();
                }
            }
        }

        public int BarcodeImageResolution
        {
            get { return InstrumentConfigurationData == null ? _barcodeImageResolution : InstrumentConfigurationData.BarcodeSettings.imageResolution; }
            set
            {
                _barcodeImageResolution = value;
                if (InstrumentConfigurationData != null && value != InstrumentConfigurationData.BarcodeSettings.imageResolution)
                {
                    InstrumentConfigurationData.BarcodeSettings.imageResolution = value;
                    _configurationService.SaveInstrumentConfigurationData();
                }
            }
        }

        public int BarcodeImageEnhancement
        {
            get { return InstrumentConfigurationData == null ? _barcodeImageEnhancement : InstrumentConfigurationData.BarcodeSettings.imageEnhancement; }
            set
            {
                _barcodeImageEnhancement = value;
                if (InstrumentConfigurationData != null && value != InstrumentConfigurationData.BarcodeSettings.imageEnhancement)
                {
                    InstrumentConfigurationData.BarcodeSettings.imageEnhancement = value;
                    _configurationService.SaveInstrumentConfigurationData();
                }
            }
        }

        public bool AIMStatus { get; set; }

        public void ResetBarcodes()
        {
            // Clears the cartridge and plate barcodes, so the Get methods called without an
            // argument work on "" until the next read. The kit barcode is left as it is.
            _lastCartridgeBarcode = "";
            _lastPlateBarcode = "";
        }

        public double KSVFromSensorInfo()
        {
            // With no cartridge barcode the answer is 0, without asking BarcodeDecoder. Otherwise
            // it is SensorOther of the O2 sensor entry decoded from the stored cartridge barcode.
            if (_lastCartridgeBarcode.Length == 0)
                return 0;
            return GetO2SensorInfo().SensorOther;
        }

        /// <summary>
        /// The scanner API gives no images, so there is nothing to snap or save.
        /// </summary>
        public void SnapBarcodeImage(string FileName)
        {
        }

        public void SaveCurrentImage(string FileName)
        {
        }

        public string ReadCartridgeBarcode(bool KeepPreviousBarcode = false, bool justChecking = false)
        {
            // Keeps the old value so that KeepPreviousBarcode can restore it. With "A1" stored and
            // "B2" scanned, the call returns "B2" while "A1" stays current. The read event fires
            // either way.
            string previous = _lastCartridgeBarcode;
            _lastCartridgeBarcode = Read(BarcodeType.Cartridge);
            string result = _lastCartridgeBarcode;
            if (KeepPreviousBarcode)
                _lastCartridgeBarcode = previous;
            return result;
        }

        public string ReadPlateBarcode(bool KeepPreviousBarcode = false)
        {
            // Same restore rule for the plate: ReadPlateBarcode(true) reads a plate without
            // changing CurrentPlateBarcode.
            string previous = _lastPlateBarcode;
            _lastPlateBarcode = Read(BarcodeType.Plate);
            string result = _lastPlateBarcode;
            if (KeepPreviousBarcode)
                _lastPlateBarcode = previous;
            return result;
        }

        public string GetCartridgeType(string CartridgeBarcode = null)
        {
            if (CartridgeBarcode == null)
                CartridgeBarcode = _lastCartridgeBarcode;
            // Works on the text itself rather than through BarcodeDecoder. "" gives "", and any
            // other barcode gives its first character, so "C4711" gives "C".
            if (CartridgeBarcode == "")
                return "";
            return CartridgeBarcode.Substring(0, 1);
        }

        public string GetCartridgeSerial(string CartridgeBarcode = null)
        {
            // Only null falls back to the stored barcode; an explicit "" goes to BarcodeDecoder as
            // it is. The same holds for every decoder call below.
            return BarcodeDecoder.GetCartridgeSerial(CartridgeBarcode ?? _lastCartridgeBarcode);
        }

        public string GetCartridgeLot(string CartridgeBarcode = null)
        {
            return BarcodeDecoder.GetCartridgeLot(CartridgeBarcode ?? _lastCartridgeBarcode);
        }

        public BarcodeSensorInfo GetO2SensorInfo(string CartridgeBarcode = null)
        {
            // The second argument picks the sensor entry: 2 here for O2, 0 for pH, 1 for CO2 and 3
            // for the extra sensor.
            return BarcodeDecoder.GetSensorInfo(CartridgeBarcode ?? _lastCartridgeBarcode, 2);
        }

        public BarcodeSensorInfo GetPHSensorInfo(string CartridgeBarcode = null)
        {
            return BarcodeDecoder.GetSensorInfo(CartridgeBarcode ?? _lastCartridgeBarcode, 0);
        }

        public BarcodeSensorInfo GetCO2SensorInfo(string CartridgeBarcode = null)
        {
            return BarcodeDecoder.GetSensorInfo(CartridgeBarcode ?? _lastCartridgeBarcode, 1);
        }

        public BarcodeSensorInfo GetExtraSensorInfo(string CartridgeBarcode = null)
        {
            return BarcodeDecoder.GetSensorInfo(CartridgeBarcode ?? _lastCartridgeBarcode, 3);
        }

        public string GetPlateType(string PlateBarcode = null)
        {
            return BarcodeDecoder.GetPlateType(PlateBarcode ?? _lastPlateBarcode);
        }

        public string GetPlateSerial(string PlateBarcode = null)
        {
            return BarcodeDecoder.GetPlateSerial(PlateBarcode ?? _lastPlateBarcode);
        }

        public string GetPlateLot(string PlateBarcode = null)
        {
            return BarcodeDecoder.GetPlateLot(PlateBarcode ?? _lastPlateBarcode);
        }

        public string GetPlateOrientation(string PlateBarcode = null)
        {
            return BarcodeDecoder.GetPlateOrientation(PlateBarcode ?? _lastPlateBarcode);
        }

        public string GetPlateMoldID(string PlateBarcode = null)
        {
            return BarcodeDecoder.GetPlateMoldID(PlateBarcode ?? _lastPlateBarcode);
        }

        public bool IsPlateBarcodeValid(string PlateBarcode = null)
        {
            return BarcodeDecoder.IsValidPlateBarcode(PlateBarcode ?? _lastPlateBarcode);
        }

        public bool IsCartridgeBarcodeValid(string CartridgeBarcode = null)
        {
            return BarcodeDecoder.IsValidCartridgeBarcode(CartridgeBarcode ?? _lastCartridgeBarcode);
        }

        public double GetPlateChamberVolume(string PlateBarcode = null)
        {
            return BarcodeDecoder.GetPlateChamberVolume(PlateBarcode ?? _lastPlateBarcode);
        }

        public double GetPlateKVolume(string PlateBarcode = null)
        {
            return BarcodeDecoder.GetPlateKVolume(PlateBarcode ?? _lastPlateBarcode);
        }

        public DateTime GetExpirationDate(string Barcode = null, bool IsCartridge = true)
        {
            // IsCartridge decides both which stored barcode stands in for a null argument and how
            // BarcodeDecoder reads the date.
            if (Barcode == null)
                Barcode = IsCartridge ? _lastCartridgeBarcode : _lastPlateBarcode;
            return BarcodeDecoder.GetExpirationDate(Barcode, IsCartridge);
        }

        public bool IsCartridgeExpired(string CartridgeBarcode = null)
        {
            // true makes BarcodeDecoder treat the text as a cartridge barcode; the plate check
            // below passes false.
            return BarcodeDecoder.IsExpired(CartridgeBarcode ?? _lastCartridgeBarcode, true);
        }

        public bool IsPlateExpired(string PlateBarcode = null)
        {
            return BarcodeDecoder.IsExpired(PlateBarcode ?? _lastPlateBarcode, false);
        }

        /// <summary>
        /// A plate barcode ending in 'V' is vertical, any other is kinetic; no barcode is vertical.
        /// </summary>
        public PlateOrientation GetCurrentOrientation(string PlateBarcode = null)
        {
            if (PlateBarcode == null)
                PlateBarcode = _lastPlateBarcode;
            if (PlateBarcode == "")
                return PlateOrientation.VERTICAL;
            // The test is case-sensitive. Stored barcodes are uppercased, but a passed "p12v" ends
            // in 'v' and counts as kinetic.
            return PlateBarcode.EndsWith("V") ? PlateOrientation.VERTICAL : PlateOrientation.KINETIC;
        }

        public virtual object GetSpecialProperty(string PropertyName, int Index = 0)
        {
            // Any name and any index give a boxed int 0.
            return 0;
        }

        public virtual void SetSpecialProperty(string PropertyName, object Value)
        {
        }
        #endregion

        #region Events
        /// <summary>
        /// Raised by every Read with the raw scanned text, including "" when nothing was read.
        /// </summary>
        public event ControllerBarcodeBase.BarcodeReadEventHandler BarcodeReadEvent;

        public void doBarcode(BarcodeType Type, string String)
        {
            // With no subscriber the reading is simply dropped. doBarcode is public, so code
            // outside the class can raise the event too.
            if (BarcodeReadEvent != null)
            {
                BarcodeReadEvent(this, new BarcodeReadEventArgs(Type, String));
            }
        }
        #endregion
    }
}
