/*
 * Reads cartridge and plate barcodes and captures images through the MotoSnapi scanner wrapper,
 * and answers questions about barcode content, mostly by passing a given or last-read string to
 * BarcodeDecoder. Each scan claims a fresh scanner through CreateScanner, which attaches handlers
 * that store decoded text in the last-barcode fields and clear the shared _reading flag. The
 * caller then pulls the trigger, polls in WaitForCompletion until the flag drops, and disposes the
 * scanner. Reads return an empty string until Init, ResetConnection or CheckConnection has set
 * _connected, and Init also starts the static message interceptor task. Connection changes are
 * published as BarcodeEvent on the Prism aggregator, and timeouts and image settings are read from
 * and saved to the instrument configuration.
 */
using System;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using MotoSnapi;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using System.Threading.Tasks;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;

namespace ControllerBase
{
    public abstract class ControllerBarcodeBase : IControllerBarcode, IDisposable
    {
        #region Variables
        /// <summary>
        /// Source of the error publisher; when the constructor receives null it also turns off
        /// _UseTraceHelper, so no error path dereferences it.
        /// </summary>
        private IControllerMonitoring _controllerMonitoring;
        /// <summary>
        /// Set only by Init, ResetConnection and CheckConnection; read and image methods refuse to
        /// scan while it is false.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Chosen by SetBarcodeType before a trigger; the scanner's Decoded and TimedOut handlers
        /// use it to decide which last-barcode field to write.
        /// </summary>
        private BarcodeType _currentBarcodeType;
        /// <summary>
        /// Last decoded barcodes, each filled or cleared by the scanner handlers; the public
        /// getter/setter pairs upper-case assigned values, but handler writes keep the scanner's
        /// casing.
        /// </summary>
        private string _lastCartridgeBarcode;
        private string _lastPlateBarcode;
        /// <summary>
        /// Not assigned in the constructor, so it stays null until CurrentKitBarcode is set.
        /// </summary>
        private string _lastKitBarcode;
        /// <summary>
        /// Shared flag between a scan method and the scanner handlers: the method sets it before
        /// triggering and WaitForCompletion spins until Decoded, HaveImage or TimedOut clears it.
        /// </summary>
        private bool _reading;
        /// <summary>
        /// Manual-reset handle used only as a 200 ms sleep inside WaitForCompletion.
        /// </summary>
        private EventWaitHandle _waitHandle;
        /// <summary>
        /// Target file for SnapBarcodeImage; an empty path skips saving.
        /// </summary>
        private string _ImagePath;
        /// <summary>
        /// Last image delivered by the HaveImage handler; null until the first one arrives.
        /// </summary>
        private ImageData _CurrentImage;
        /// <summary>
        /// Gates both trace output and error publishing through _controllerMonitoring; false
        /// whenever the constructor got no monitoring object.
        /// </summary>
        private bool _UseTraceHelper;
        private SnapiScanner _barcodeScanner;
        /// <summary>
        /// Milliseconds from trigger to the end of the last read, including any retry.
        /// </summary>
        private double _captureTime;
        /// <summary>
        /// True when the last read finished with an empty barcode.
        /// </summary>
        private bool _captureTimeout;
        private bool _simulationMode;
        private bool m_AIMStatus;

        private IEventAggregator EventAggregator;
        private readonly IConfigurationService _configurationService;

        /// <summary>
        /// Task running SnapiScanner.MessageInterceptorThread; created once by Init and coordinated
        /// through the static MessageInterceptorThreadActive and KillMessageThread flags.
        /// </summary>
        Task BarcodeThread;

        /// <summary>
        /// The as-cast yields null when the configuration object is another type, so the barcode
        /// setting properties need XfeConfigurationData.
        /// </summary>
        private XfeConfigurationData InstrumentConfigurationData => _configurationService.InstrumentConfigurationData as XfeConfigurationData;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public ControllerBarcodeBase(IControllerMonitoring InstMonitoring, IConfigurationService configurationService, IEventAggregator eventAggregator)
        {
            _controllerMonitoring = InstMonitoring;
            EventAggregator = eventAggregator;
            _UseTraceHelper = true;
            _simulationMode = false;
            // A later assignment through the ControllerMonitoring setter does not turn tracing
            // back on.
            if (InstMonitoring == null)
            {
                _UseTraceHelper = false;
            }
                
            _ImagePath = "";
            _CurrentImage = null;
            _connected = false;
            // Created unsignalled and reset before every wait, so each wait in WaitForCompletion
            // lasts the full 200 ms unless something signals it.
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            _lastCartridgeBarcode = "";
            _lastPlateBarcode = "";
            _barcodeScanner = null;
            _captureTime = 0;
            _captureTimeout = false;
            BarcodeThread = null;
            _configurationService = configurationService;
            m_AIMStatus = false;
        }
        #endregion

        #region IControllerBarcodeBase methods

        /// <summary>
        /// Dispose method
        /// </summary>
        public void Dispose()
        {
            // Set first so the static interceptor loop can see it and finish; the wait below
            // relies on that loop clearing MessageInterceptorThreadActive.
            SnapiScanner.KillMessageThread = true;
            // The wait for the interceptor and the task disposal run only while a scanner is held;
            // the scan methods set _barcodeScanner back to null after each use.
            if (_barcodeScanner != null)
            {
                _barcodeScanner.Dispose();
                while (SnapiScanner.MessageInterceptorThreadActive)
                    Thread.Sleep(100);
                if (BarcodeThread != null)
                    BarcodeThread.Dispose();
            }
        }

        /// <summary>
        /// Intitialize controller
        /// </summary>
        public void Init()
        {
            // Kept so the connection change can be compared at the end and only a real transition
            // publishes Connected or Disconnected.
            bool _oldconnection = _connected;

            // Without the native library nothing else can run, so the method returns with
            // _connected unchanged and no event.
            if (!SnapiDLL.Load())
            {
                if (_UseTraceHelper)
                {
                    _controllerMonitoring.XFECommunication.PublishError("ControllerBarcodeBase.Init; Failed to load snapiload dll.");
                    TraceHelper.WriteInfo("Init;  Initialization Done. Connected = {0}", _connected.ToString());
                }
                return;
            }
            // The interceptor task is started once per instance; later Init calls reuse it.
            if (BarcodeThread == null)
            {
                // Cleared before starting so the loop below waits for this task to report itself
                // active instead of seeing a stale true.
                SnapiScanner.MessageInterceptorThreadActive = false;
                SnapiScanner.KillMessageThread = false;
                BarcodeThread = new Task(new Action<object>(SnapiScanner.MessageInterceptorThread), null);
                BarcodeThread.Start();
                // Blocks in 100 ms steps until the interceptor reports active; scanners are only
                // claimed after that.
                while (!SnapiScanner.MessageInterceptorThreadActive)
                    Thread.Sleep(100);
            }
            // On a first call _connected is still false, so the Init that CreateScanner runs on
            // the scanner returns early; the configuring pass is the one below, which does not
            // apply the image settings.
            _barcodeScanner = CreateScanner(true, true);
            // No claimable scanner leaves _connected as it was and publishes nothing.
            if (_barcodeScanner == null)
            {
                if (_UseTraceHelper)
                {
                    _controllerMonitoring.XFECommunication.PublishError("ControllerBarcodeBase.Init; No Scanner found.");
                    TraceHelper.WriteInfo("Init; Initialization Done. Connected = {0}", _connected.ToString());
                }
                return;
            }
            // A claimed but invalid scanner also leaves _connected unchanged.
            if (_barcodeScanner != null && _barcodeScanner.IsValid)
            {
                _connected = true;
                Init(_barcodeScanner);
            }

            if (_UseTraceHelper)
                TraceHelper.WriteInfo("Init; Initialization Done. Connected = {0}", _connected.ToString());
            // The scanner is only a probe here; each scan method claims and configures its own.
            _barcodeScanner.Dispose();
            _barcodeScanner = null;

            // Publishes only on a change: false to true gives Connected, true to false gives
            // Disconnected, and no change publishes nothing.
            if (_connected && !_oldconnection)
            {
                BarcodeEventArgs ev = new BarcodeEventArgs()
                {
                    Barcode = "",
                    EventType = BarcodeEventType.Connected,
                    Model = "",
                    Source = BarcodeSourceType.ExplorerModel
                };
                EventAggregator.GetEvent<BarcodeEvent>().Publish(ev);
            }
            else if (!_connected && _oldconnection)
            {
                BarcodeEventArgs ev = new BarcodeEventArgs()
                {
                    Barcode = "",
                    EventType = BarcodeEventType.Disconnected,
                    Model = "",
                    Source = BarcodeSourceType.ExplorerModel
                };
                EventAggregator.GetEvent<BarcodeEvent>().Publish(ev);
            }
        }

        /// <summary>
        /// Reset Conection
        /// </summary>
        public void ResetConnection()
        {
            // Same transition logic as Init, but without loading the library or starting the
            // interceptor.
            bool _oldconnection = _connected;
            // Claimed without capture setup, so no handlers are attached and no parameters are
            // written; only validity is tested.
            _barcodeScanner = CreateScanner(false);
            // Unlike Init, a missing or invalid scanner here does set _connected to false.
            if (_barcodeScanner != null && _barcodeScanner.IsValid)
                _connected = true;
            else
            {
                if (_UseTraceHelper) _controllerMonitoring.XFECommunication.PublishError("ControllerBarcodeBase.ResetConnection; No Scanner found.");
                _connected = false;
            }
            if (_barcodeScanner != null)
                _barcodeScanner.Dispose();
            _barcodeScanner = null;

            if (_connected && !_oldconnection)
            {
                BarcodeEventArgs ev = new BarcodeEventArgs()
                {
                    Barcode = "",
                    EventType = BarcodeEventType.Connected,
                    Model = "",
                    Source = BarcodeSourceType.ExplorerModel
                };
                EventAggregator.GetEvent<BarcodeEvent>().Publish(ev);
            }
            else if (!_connected && _oldconnection)
            {
                BarcodeEventArgs ev = new BarcodeEventArgs()
                {
                    Barcode = "",
                    EventType = BarcodeEventType.Disconnected,
                    Model = "",
                    Source = BarcodeSourceType.ExplorerModel
                };
                EventAggregator.GetEvent<BarcodeEvent>().Publish(ev);
            }
        }

        /// <summary>
        /// Valid only after a HaveImage event has set _CurrentImage.
        /// </summary>
        public object CurrentImage
        {
            get
            {
                return _CurrentImage.Image;
            }
        }
        /// <summary>
        /// The setter calls ToUpper on the value, so it needs a non-null string; the same holds for
        /// the plate and kit setters.
        /// </summary>
        public string CurrentCartridgeBarcode
        {
            get
            {
                return _lastCartridgeBarcode;
            }
            set
            {
                _lastCartridgeBarcode = value.ToUpper();
            }
        }
        public string CurrentPlateBarcode
        {
            get
            {
                return _lastPlateBarcode;
            }
            set
            {
                _lastPlateBarcode = value.ToUpper();
            }
        }

        public string CurrentKitBarcode
        {
            get
            {
                return _lastKitBarcode;
            }
            set
            {
                _lastKitBarcode = value.ToUpper();
            }
        }

        /// <summary>
        /// Reflects the last connection test, not a live check; use CheckConnection to probe the
        /// device.
        /// </summary>
        public bool Connected
        {
            get
            {
                return _connected;
            }
        }

        public bool CaptureTimeout
        {
            get
            {
                return _captureTimeout;
            }
        }

        public double CaptureTime
        {
            get
            {
                return _captureTime;
            }
        }

        /// <summary>
        /// Replaces the error publisher but leaves _UseTraceHelper as the constructor set it.
        /// </summary>
        public IControllerMonitoring ControllerMonitoring
        {
            set
            {
                _controllerMonitoring = value;
            }
        }

        public bool SimulationMode
        {
            get
            {
                return _simulationMode;
            }
        }
        #endregion
        #region Interface IControllerBarcode

        /// <summary>
        /// A null, empty or blank name does nothing; otherwise an image must already have been
        /// captured.
        /// </summary>
        public void SaveCurrentImage(string FileName)
        {
            if (string.IsNullOrWhiteSpace(FileName))
                return;
            _CurrentImage.Image.Save(FileName);
        }

        /// <summary>
        /// Returns the connection state after probing and publishes Connected or Disconnected when
        /// it changed.
        /// </summary>
        public bool CheckConnection()
        {
            bool _oldconnection = _connected;
            if (_connected)
            {
                // While connected, the probe claims a scanner without capture setup; a valid one
                // is released and the method returns true at once, with no event since nothing
                // changed.
                _barcodeScanner = CreateScanner(false);
                if (_barcodeScanner != null && _barcodeScanner.IsValid)
                {
                    _barcodeScanner.Release();
                    _barcodeScanner = null;
                    return true;
                }
                // A failed probe marks the link down; the check below then publishes Disconnected.
                _connected = false;
            }
            else
            {
                // When not connected, ResetConnection does the probing and sets _connected itself.
                ResetConnection();
            }
            if (_connected && !_oldconnection)
            {
                BarcodeEventArgs ev = new BarcodeEventArgs()
                {
                    Barcode = "",
                    EventType = BarcodeEventType.Connected,
                    Model = "",
                    Source = BarcodeSourceType.ExplorerModel
                };
                EventAggregator.GetEvent<BarcodeEvent>().Publish(ev);
            }
            else if (!_connected && _oldconnection)
            {
                BarcodeEventArgs ev = new BarcodeEventArgs()
                {
                    Barcode = "",
                    EventType = BarcodeEventType.Disconnected,
                    Model = "",
                    Source = BarcodeSourceType.ExplorerModel
                };
                EventAggregator.GetEvent<BarcodeEvent>().Publish(ev);
            }
            return _connected;
        }

        /// <summary>
        /// Each of these settings reads from and writes to the shared instrument configuration; a
        /// setter saves the whole configuration only when the value actually changes.
        /// </summary>
        public int BarcodeImageResolution
        {
            get
            {
                return InstrumentConfigurationData.BarcodeSettings.imageResolution;
            }
            set
            {
                if (value == InstrumentConfigurationData.BarcodeSettings.imageResolution)
                    return;
                InstrumentConfigurationData.BarcodeSettings.imageResolution = value;
                _configurationService.SaveInstrumentConfigurationData();
            }
        }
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
        /// <summary>
        /// Base read timeout; the scan code multiplies it by 10 for the scanner parameter, so 3
        /// becomes 30.
        /// </summary>
        public int BarcodeTimeout
        {
            get
            {
                return (InstrumentConfigurationData.BarcodeSettings.barcodeTimeout);
            }
            set
            {
                if (value == InstrumentConfigurationData.BarcodeSettings.barcodeTimeout)
                    return;
                InstrumentConfigurationData.BarcodeSettings.barcodeTimeout = value;
                _configurationService.SaveInstrumentConfigurationData();

            }
        }
        /// <summary>
        /// Longer timeout used for the single retry after an empty first read; 6 becomes parameter
        /// 60.
        /// </summary>
        public int BarcodeRetryTimeout
        {
            get
            {
                return (InstrumentConfigurationData.BarcodeSettings.barcodeRetryTimeout);
            }
            set
            {
                if (value == InstrumentConfigurationData.BarcodeSettings.barcodeRetryTimeout)
                    return;
                InstrumentConfigurationData.BarcodeSettings.barcodeRetryTimeout = value;
                _configurationService.SaveInstrumentConfigurationData();
            }
        }

        /// <summary>
        /// The getter returns m_AIMStatus, which only the constructor assigns; the setter body is
        /// empty.
        /// </summary>
        public bool AIMStatus
        {
            get
            {
                return m_AIMStatus;
            }
            set
            {
            }
        }

        /// <summary>
        /// Clears cartridge and plate only; the kit barcode keeps its value.
        /// </summary>
        public void ResetBarcodes()
        {
            _lastCartridgeBarcode = "";
            _lastPlateBarcode = "";
        }

        /// <summary>
        /// Returns 0 when no cartridge has been read; otherwise the O2 sensor's SensorOther, so a
        /// stored 0 also comes back as 0.
        /// </summary>
        public double KSVFromSensorInfo()
        {
            if (_lastCartridgeBarcode.Length == 0)
                return 0;
            var info = GetO2SensorInfo();
            if (info.SensorOther != 0)
                return info.SensorOther;
            return 0;
        }

        /// <summary>
        /// FileName must not be null, since its Length is read before any check.
        /// </summary>
        public void SnapBarcodeImage(string FileName)
        {
            if (FileName.Length > 0)
                TraceHelper.WriteInfo("SnapBarcodeImage; Snapping barcode image to : ", FileName);
            // Claims with image settings requested; those are only written to the scanner when
            // _connected is already true.
            _barcodeScanner = CreateScanner(true, true);
            
            if (_barcodeScanner == null)
            {
                if (_UseTraceHelper) _controllerMonitoring.XFECommunication.PublishError("ControllerBarcodeBase.SnapBarcodeImage; No Scanner found.");
                return;
            }
            // A scanner found while the controller is marked disconnected is released without
            // snapping.
            if (!_connected || !_barcodeScanner.IsValid)
            {
                _barcodeScanner.Dispose();
                _barcodeScanner = null;
                return;
            }
            // Set before triggering; the save below uses it after the HaveImage handler stores the
            // new image.
            _ImagePath = FileName;
            _reading = true;
            // Snapshot mode makes this trigger deliver an image, and the HaveImage handler clears
            // _reading to end the wait.
            _barcodeScanner.Snapshot();
            _barcodeScanner.Trigger = true;
            WaitForCompletion();
            // Saves whatever is in _CurrentImage when the wait ends; a timeout leaves any earlier
            // image there.
            if (_ImagePath.Length > 0 && _CurrentImage != null)
                _CurrentImage.Image.Save(_ImagePath);

            _barcodeScanner.Dispose();
            _barcodeScanner = null;
        }

        /// <summary>
        /// KeepPreviousBarcode returns the new read but puts the old value back in
        /// _lastCartridgeBarcode; justChecking uses a short first attempt and no retry.
        /// </summary>
        public string ReadCartridgeBarcode(bool KeepPreviousBarcode = false, bool justChecking = false)
        {
            string previousbarcode = _lastCartridgeBarcode;
            // Cleared so an empty field after the wait means nothing was decoded; the Decoded
            // handler fills it.
            _lastCartridgeBarcode = "";
            string returnString = "";
            _barcodeScanner = CreateScanner(true);
            if (_barcodeScanner == null)
            {
                if (_UseTraceHelper) _controllerMonitoring.XFECommunication.PublishError("ControllerBarcodeBase.ReadCartridgeBarcode; No Scanner found.");
                // The early returns restore the previous value only when asked; otherwise the
                // field stays empty.
                if (KeepPreviousBarcode)
                    _lastCartridgeBarcode = previousbarcode;
                return returnString;
            }
            if (!_connected || !_barcodeScanner.IsValid)
            {
                if (_UseTraceHelper) _controllerMonitoring.XFECommunication.PublishError("ControllerBarcodeBase.ReadCartridgeBarcode; Scanner Not connected.");
                _barcodeScanner.Dispose();
                _barcodeScanner = null;
                if (KeepPreviousBarcode)
                    _lastCartridgeBarcode = previousbarcode;
                return returnString;
            }
            // Enables only the symbology that SetBarcodeType assigns to cartridges and points the
            // Decoded handler at _lastCartridgeBarcode.
            SetBarcodeType(_barcodeScanner, BarcodeType.Cartridge);
            _reading = true;
            _captureTimeout = false;
            _captureTime = 0;
            DateTime startTime = DateTime.Now;
            if (_UseTraceHelper)
                TraceHelper.WriteInfo("ReadCartridgeBarcode; Firing trigger");

            // Per the 10 = 1 second scale noted in Init, value 10 gives a one-second first attempt
            // for a quick presence check.
            if (justChecking)
                if (!_barcodeScanner.SetParam(136, 10))
                    TraceHelper.WriteInfo("ReadCartridgeBarcode; set Timout to 1sec failed");

            _barcodeScanner.Trigger = true;
            WaitForCompletion();

            // Restores the normal timeout so the next scan is not left at one second;
            // BarcodeTimeout 3 sends 30.
            if (justChecking)
                if (!_barcodeScanner.SetParam(136, BarcodeTimeout * 10))
                    TraceHelper.WriteInfo("ReadCartridgeBarcode; Set Timout to 3sec failed");

            // Empty after the first attempt in a normal read: retry once with the longer timeout,
            // then restore the base one so later scans use it.
            if (_lastCartridgeBarcode.Length == 0 && !justChecking)
            {
                if (!_barcodeScanner.SetParam(136, BarcodeRetryTimeout * 10))
                    TraceHelper.WriteInfo("ReadCartridgeBarcode; Set Timout to 6sec failed");
                // Must be set again because the first attempt's TimedOut handler cleared it;
                // without it the wait would return at once.
                _reading = true;
                _barcodeScanner.Trigger = true;
                WaitForCompletion();
                if (!_barcodeScanner.SetParam(136, BarcodeTimeout * 10))
                    TraceHelper.WriteInfo("ReadCartridgeBarcode; Set Timout to 3sec failed");
            }

            // Disposed before timing is taken, so CaptureTime includes disposal as well as both
            // attempts.
            _barcodeScanner.Dispose();
            _barcodeScanner = null;
            TimeSpan Delta;
            Delta = DateTime.Now - startTime;
            // For example, a 3 s timeout followed by a 6 s retry gives a CaptureTime around 9000
            // ms with CaptureTimeout true.
            _captureTime = Delta.TotalMilliseconds;
            if (_lastCartridgeBarcode.Length == 0)
                _captureTimeout = true;

            // Raises BarcodeReadEvent with the new read, before any restore of the previous
            // barcode.
            doBarcode(BarcodeType.Cartridge, _lastCartridgeBarcode);
            returnString = _lastCartridgeBarcode;
            // The caller still receives the new read through returnString.
            if (KeepPreviousBarcode)
                _lastCartridgeBarcode = previousbarcode;
            if (_UseTraceHelper)
                TraceHelper.WriteInfo("ReadCartridgeBarcode; Decoded string: {0}", returnString);
            return returnString;
        }

        /// <summary>
        /// A null argument means the last cartridge read; an empty barcode gives an empty type,
        /// otherwise its first character, for example "X" from "X…".
        /// </summary>
        public string GetCartridgeType(string CartridgeBarcode = null)
        {
            if (CartridgeBarcode == null)
                CartridgeBarcode = _lastCartridgeBarcode;
            if (CartridgeBarcode == "")
                return "";
            // Only the empty string is guarded, so a null last barcode reaches Substring.
            return CartridgeBarcode.Substring(0, 1);
        }

        public string GetCartridgeSerial(string CartridgeBarcode = null)
        {
            if (CartridgeBarcode == null)
                CartridgeBarcode = _lastCartridgeBarcode;
            return BarcodeDecoder.GetCartridgeSerial(CartridgeBarcode);
        }
        public string GetCartridgeLot(string CartridgeBarcode = null)
        {
            if (CartridgeBarcode == null)
                CartridgeBarcode = _lastCartridgeBarcode;
            return BarcodeDecoder.GetCartridgeLot(CartridgeBarcode);
        }
        /// <summary>
        /// A null barcode selects the last cartridge or last plate read according to IsCartridge,
        /// and the same flag is passed on to the decoder.
        /// </summary>
        public DateTime GetExpirationDate(string Barcode = null, bool IsCartridge=true)
        {
            if (Barcode == null)
            {
                if( IsCartridge)
                    Barcode = _lastCartridgeBarcode;
                else
                    Barcode = _lastPlateBarcode;
            }
            return BarcodeDecoder.GetExpirationDate(Barcode , IsCartridge);
        }

        public bool IsCartridgeExpired(string CartridgeBarcode = null)
        {
            if (CartridgeBarcode == null)
                CartridgeBarcode = _lastCartridgeBarcode;
            return BarcodeDecoder.IsExpired(CartridgeBarcode, true);
        }
        public bool IsPlateExpired(string PlateBarcode = null)
        {
            if (PlateBarcode == null)
                PlateBarcode = _lastPlateBarcode;
            return BarcodeDecoder.IsExpired(PlateBarcode,false);
        }
        /// <summary>
        /// The sensor accessors differ only in the position handed to BarcodeDecoder.GetSensorInfo:
        /// pH 0, CO2 1, O2 2 and extra 3.
        /// </summary>
        public BarcodeSensorInfo GetO2SensorInfo(string CartridgeBarcode = null)
        {
            if (CartridgeBarcode == null)
                CartridgeBarcode = _lastCartridgeBarcode;
            return BarcodeDecoder.GetSensorInfo(CartridgeBarcode, 2);
        }

        public BarcodeSensorInfo GetPHSensorInfo(string CartridgeBarcode = null)
        {
            if (CartridgeBarcode == null)
                CartridgeBarcode = _lastCartridgeBarcode;
            return BarcodeDecoder.GetSensorInfo(CartridgeBarcode, 0);
        }

        public BarcodeSensorInfo GetExtraSensorInfo(string CartridgeBarcode = null)
        {
            if (CartridgeBarcode == null)
                CartridgeBarcode = _lastCartridgeBarcode;
            return BarcodeDecoder.GetSensorInfo(CartridgeBarcode, 3);
        }
        public BarcodeSensorInfo GetCO2SensorInfo(string CartridgeBarcode = null)
        {
            if (CartridgeBarcode == null)
                CartridgeBarcode = _lastCartridgeBarcode;
            return BarcodeDecoder.GetSensorInfo(CartridgeBarcode, 1);
        }

        /// <summary>
        /// Same two-attempt pattern as the cartridge read, without a short checking mode.
        /// </summary>
        public string ReadPlateBarcode(bool KeepPreviousBarcode = false)
        {
            _barcodeScanner = CreateScanner(true);
            string previousbarcode = _lastPlateBarcode;
            string returnString = "";
            // The early returns below leave _lastPlateBarcode empty even when KeepPreviousBarcode
            // is set; only a completed read restores the previous value.
            _lastPlateBarcode = "";
            if (_barcodeScanner == null)
            {
                if (_UseTraceHelper) _controllerMonitoring.XFECommunication.PublishError("ControllerBarcodeBase.ReadPlateBarcode; No Scanner found.");
                return returnString;
            }
            if (!_connected || !_barcodeScanner.IsValid)
            {
                if (_UseTraceHelper) _controllerMonitoring.XFECommunication.PublishError("ControllerBarcodeBase.ReadPlateBarcode; Scanner Not connected.");
                _barcodeScanner.Dispose();
                _barcodeScanner = null;
                return returnString;
            }
            // Enables only the plate symbology and points the Decoded handler at
            // _lastPlateBarcode.
            SetBarcodeType(_barcodeScanner, BarcodeType.Plate);
            _reading = true;
            _captureTimeout = false;
            _captureTime = 0;
            DateTime startTime = DateTime.Now;
            _barcodeScanner.Trigger = true;
            WaitForCompletion();

            // An empty first attempt gets one retry at BarcodeRetryTimeout × 10, after which the
            // base timeout is written back.
            if (_lastPlateBarcode.Length == 0)
            {
                if (!_barcodeScanner.SetParam(136, BarcodeRetryTimeout * 10))
                    TraceHelper.WriteInfo("ReadPlateBarcode; Set Timout to 6sec failed");
                // Re-armed because the first attempt's TimedOut handler cleared it.
                _reading = true;
                _barcodeScanner.Trigger = true;
                WaitForCompletion();
                if (!_barcodeScanner.SetParam(136, BarcodeTimeout * 10))
                    TraceHelper.WriteInfo("ReadPlateBarcode; Set Timout to 3sec failed");
            }
            // Measured before disposal here, unlike the cartridge read, and covers both attempts.
            TimeSpan Delta;
            Delta = DateTime.Now - startTime;
            _captureTime = Delta.TotalMilliseconds;

            if (_lastPlateBarcode.Length == 0)
                _captureTimeout = true;

            // Raised with the new read before the previous value may be restored.
            doBarcode(BarcodeType.Plate, _lastPlateBarcode);
            _barcodeScanner.Dispose();
            _barcodeScanner = null;
            returnString = _lastPlateBarcode;
            if (KeepPreviousBarcode)
                _lastPlateBarcode = previousbarcode;
            // Logs the field after any restore, so with KeepPreviousBarcode the logged text is the
            // previous barcode.
            if (_UseTraceHelper)
                TraceHelper.WriteInfo("ReadPlateBarcode; Decoded string: {0}",_lastPlateBarcode );
            return returnString;
        }

        public string GetPlateType(string PlateBarcode = null)
        {
            if (PlateBarcode == null)
                PlateBarcode = _lastPlateBarcode;
            return BarcodeDecoder.GetPlateType(PlateBarcode);

        }

        public string GetPlateSerial(string PlateBarcode = null)
        {
            if (PlateBarcode == null)
                PlateBarcode = _lastPlateBarcode;
            return BarcodeDecoder.GetPlateSerial(PlateBarcode);
        }
        public string GetPlateLot(string PlateBarcode = null)
        {
            if (PlateBarcode == null)
                PlateBarcode = _lastPlateBarcode;
            return BarcodeDecoder.GetPlateLot(PlateBarcode);
        }

        public string GetPlateOrientation(string PlateBarcode = null)
        {
            if (PlateBarcode == null)
                PlateBarcode = _lastPlateBarcode;
            return BarcodeDecoder.GetPlateOrientation(PlateBarcode);
        }

        public string GetPlateMoldID(string PlateBarcode = null)
        {
            if (PlateBarcode == null)
                PlateBarcode = _lastPlateBarcode;
            return BarcodeDecoder.GetPlateMoldID(PlateBarcode);
        }

        public bool IsPlateBarcodeValid(string PlateBarcode = null)
        {
            if (PlateBarcode == null)
                PlateBarcode = _lastPlateBarcode;
            return BarcodeDecoder.IsValidPlateBarcode(PlateBarcode);
        }

        public bool IsCartridgeBarcodeValid(string CartridgeBarcode = null)
        {
            if (CartridgeBarcode == null)
                CartridgeBarcode = _lastCartridgeBarcode;
            return BarcodeDecoder.IsValidCartridgeBarcode(CartridgeBarcode);
        }

        public double GetPlateChamberVolume(string PlateBarcode = null)
        {
            if (PlateBarcode == null)
                PlateBarcode = _lastPlateBarcode;
            return BarcodeDecoder.GetPlateChamberVolume(PlateBarcode);
        }
        public double GetPlateKVolume(string PlateBarcode = null)
        {
            if (PlateBarcode == null)
                PlateBarcode = _lastPlateBarcode;
            return BarcodeDecoder.GetPlateKVolume(PlateBarcode);
        }

        /// <summary>
        /// Empty input gives VERTICAL; otherwise only the last character counts: "…V" gives
        /// VERTICAL, and "…K" or any other letter gives KINETIC.
        /// </summary>
        public PlateOrientation GetCurrentOrientation(string PlateBarcode = null)
        {
            if (PlateBarcode == null)
                PlateBarcode = _lastPlateBarcode;
            if (PlateBarcode == "")
                return PlateOrientation.VERTICAL;
            // A one-character barcode uses its only character.
            string lastletter = PlateBarcode.Substring(PlateBarcode.Length-1, 1);
            switch (lastletter)
            {
                case "V":
                    return PlateOrientation.VERTICAL;
                case "K":
                    return PlateOrientation.KINETIC;
                default:
                    return PlateOrientation.KINETIC;
            }

        }

        #endregion
        #region private
        #region private methods

        /// <summary>
        /// Writes the base timeout, illumination and aiming settings, and with NeedImage the image
        /// format, resolution and enhancement; each failed write is only logged.
        /// </summary>
        private void Init(SnapiScanner scanner, bool NeedImage = false)
        {
            // Does nothing while disconnected, which is why CreateScanner's call during the first
            // Init leaves the scanner unconfigured.
            if (!_connected || !scanner.IsValid)
            {
                TraceHelper.WriteInfo("Init; Initialization Done - No Connection");
                return;
            }
            // BarcodeTimeout 3 is sent as 30, which the scale here makes three seconds.
            if (!scanner.SetParam(136, BarcodeTimeout * 10))//10 = 1 second
                TraceHelper.WriteInfo("Init; Set Timout to 3sec failed");

            if (!scanner.SetParam(298, 1))
                TraceHelper.WriteInfo("Init; Set illumination ON failed");

            if (!scanner.SetParam(306, 0))
                TraceHelper.WriteInfo("Init; Set aiming pattern OFF failed");

            if (NeedImage)
            {
                if (!scanner.SetParam(304, 1))
                    TraceHelper.WriteInfo("Init; Set jpg failed");
                if (!scanner.SetParam(302, BarcodeImageResolution))
                    TraceHelper.WriteInfo("Init; Set BarcodeImageResolution failed");
                if (!scanner.SetParam(564, BarcodeImageEnhancement))
                    TraceHelper.WriteInfo("Init; Set BarcodeImageEnhancement medium failed");
            }

            if (_UseTraceHelper)
                TraceHelper.WriteInfo("Init; Initialization Done");
        }

        /// <summary>
        /// Disposes any held scanner, claims the first attached scanner that accepts Claim and,
        /// with InitCapture, configures it and wires the Decoded, HaveImage and TimedOut handlers;
        /// returns null when none can be claimed.
        /// </summary>
        private SnapiScanner CreateScanner(bool InitCapture = false, bool NeedImages = false)
        {
            SnapiScanner result = null;


            try
            {
                #region Kill off and clean up all scanners
                // Frees a previously held scanner so a new claim is possible and _barcodeScanner
                // never points at two live devices.
                if (_barcodeScanner != null)
                {
                    _barcodeScanner.Dispose();
                    _barcodeScanner = null;
                }

                // Find a valid scanner and claim it.

                foreach (SnapiScanner scanner in SnapiScanner.AttachedScanners)
                {
                    // Once one scanner is claimed, the rest of the list is skipped, so only the
                    // first successful claim counts.
                    if (result == null)
                    {
                        if (scanner.Claim())
                            result = scanner;
                    }

                }
                if (result == null)
                {
                    return null;
                }
                #endregion


                // Initialize the claimed scanner.
                if (InitCapture)
                {
                    // Configuration is attempted before the handlers attach, so a trigger can only
                    // come later.
                    Init(result, NeedImages);
                    // Handlers are attached to each newly claimed scanner; since every scan
                    // disposes its scanner, each scan gets a fresh set.
                    result.Decoded += new EventHandler((sender, e) =>
                    {
                        BarcodeEventType Type=BarcodeEventType.BarcodeCartridgeRead;
                        // Text is stored by the type last set by SetBarcodeType; Kit or any other
                        // type stores nothing and the event still reports BarcodeCartridgeRead.
                        switch (_currentBarcodeType)
                        {
                            case BarcodeType.Plate:
                                _lastPlateBarcode = ((MotoSnapi.DecodeData)e).Text;
                                Type = BarcodeEventType.BarcodePlateRead;
                                break;
                            case BarcodeType.Cartridge:
                                _lastCartridgeBarcode = ((MotoSnapi.DecodeData)e).Text;
                                Type = BarcodeEventType.BarcodeCartridgeRead;
                                break;
                            default:
                                break;
                        }
                        // Clearing the flag ends the caller's WaitForCompletion loop within one
                        // 200 ms pass.
                        _reading = false;
                        BarcodeEventArgs ev = new BarcodeEventArgs()
                        {
                            Barcode = ((MotoSnapi.DecodeData)e).Text,
                            EventType = Type,
                            Model = "",
                            Source = BarcodeSourceType.Driver
                        };
                        EventAggregator.GetEvent<BarcodeEvent>().Publish(ev);
                    }
                    );
                    // Keeps the delivered image for CurrentImage, SaveCurrentImage and
                    // SnapBarcodeImage and ends the wait.
                    result.HaveImage += new EventHandler((sender, e) =>
                    {
                        _CurrentImage = ((MotoSnapi.ImageData)e);

                        _reading = false;
                        BarcodeEventArgs ev = new BarcodeEventArgs()
                        {
                            Barcode = "",
                            EventType = BarcodeEventType.HaveImage,
                            Model = "",
                            Source = BarcodeSourceType.Driver
                        };
                        EventAggregator.GetEvent<BarcodeEvent>().Publish(ev);
                    }
                    );
                    // A timeout clears the matching last barcode, which the read methods take as a
                    // miss and either retry or report through CaptureTimeout.
                    result.TimedOut += new EventHandler((sender, e) =>
                    {
                        if (_UseTraceHelper)
                            TraceHelper.WriteInfo("CreateScanner; Timeout while reading barcode {0}", _currentBarcodeType);
                        switch (_currentBarcodeType)
                        {
                            case BarcodeType.Plate:
                                _lastPlateBarcode = "";
                                break;
                            case BarcodeType.Cartridge:
                                _lastCartridgeBarcode = "";
                                break;
                            default:
                                break;
                        }
                        _reading = false;
                        BarcodeEventArgs ev = new BarcodeEventArgs()
                        {
                            Barcode = "",
                            EventType = BarcodeEventType.TimedOut,
                            Model = "",
                            Source = BarcodeSourceType.Driver
                        };
                        EventAggregator.GetEvent<BarcodeEvent>().Publish(ev);
                    }
                    );
                }
            }
            catch (Exception ex)
            {
                // Reports the failure when monitoring is available and rethrows, so callers see
                // the original exception.
                if (_UseTraceHelper) _controllerMonitoring.XFECommunication.PublishError("ControllerBarcodeBase.CreateScanner; Exception\n{0}\n{1}", ex.Message,ex.InnerException);
                throw;
            }
            return result;
        }

        /// <summary>
        /// Selects one symbology per type (Code128 for plate, PDF417 for cartridge, DataMatrix for
        /// kit, as the inline comments say) and records the type for the handlers.
        /// </summary>
        private void SetBarcodeType(SnapiScanner scanner, BarcodeType type)
        {
            // Returns before recording the type, so a disconnected call leaves _currentBarcodeType
            // unchanged.
            if (!_connected || !scanner.IsValid)
                return;
            if (_UseTraceHelper)
                TraceHelper.WriteInfo("SetBarcodeType; Type = {0}", type);
            _currentBarcodeType = type;
            switch (type)
            {
                case BarcodeType.Plate:
                    if (!scanner.SetParam(292, 0))//datamatrix
                        TraceHelper.WriteInfo("SetBarcodeType;Set DataMAtrix OFF failed");
                    if (!scanner.SetParam(8, 1))//Code128
                        TraceHelper.WriteInfo("SetBarcodeType;Set Code128 ON failed");
                    if (!scanner.SetParam(15, 0))//PDF417
                        TraceHelper.WriteInfo("SetBarcodeType;Set PDF417 off failed");
                    break;
                case BarcodeType.Cartridge:
                    if (!scanner.SetParam(292, 0))//datamatrix
                        TraceHelper.WriteInfo("SetBarcodeType;Set Datamatrix OFf failed");
                    if (!scanner.SetParam(8, 0))//Code128
                        TraceHelper.WriteInfo("SetBarcodeType;Set code128 off failed");
                    if (!scanner.SetParam(15, 1))//PDF417
                        TraceHelper.WriteInfo("SetBarcodeType;Set PDF417 ON failed");
                    break;
                case BarcodeType.Kit:
                    if (!scanner.SetParam(292, 1))//datamatrix
                        TraceHelper.WriteInfo("SetBarcodeType;Set DataMatrix ON failed");
                    if (!scanner.SetParam(8, 0))//Code128
                        TraceHelper.WriteInfo("SetBarcodeType;Set code128 off failed");
                    if (!scanner.SetParam(15, 0))//PDF417
                        TraceHelper.WriteInfo("SetBarcodeType;Set PDF417 Off failed");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns only after a scanner handler clears _reading; each pass resets the handle and
        /// waits up to 200 ms before checking again.
        /// </summary>
        private void WaitForCompletion()
        {
            while (_reading)
            {
                _waitHandle.Reset();
                _waitHandle.WaitOne(200); 
            }
        }

        /// <summary>
        /// Parses one sensor's fields from a cartridge barcode: for each sensor up to Position it
        /// reads a type character, four numeric variables and a target, skipping absent parts by
        /// their marker characters.
        /// </summary>
        private BarcodeSensorInfo CurrentSensorInfo(string CartridgeBarcode, int Position)
        {
            BarcodeSensorInfo result = new BarcodeSensorInfo();

            if (CartridgeBarcode == null)
                CartridgeBarcode = _lastCartridgeBarcode;
            result.SensorType = "";

            result.SensorVariable0 = 0;
            result.SensorVariable1 = 0;

            // Positions outside 0 to 2 return the zeroed result with SensorOther left at its
            // default.
            if (Position < 0 || Position > 2)
                return result;
            result.SensorOther = 0;

            if (CartridgeBarcode == "")
                return result;
            // Parsing starts at index 11; a barcode too short for the layout throws from the
            // indexer or Substring, since only the number conversions are inside try.
            int tracker = 11;
            string barcode = CartridgeBarcode;
            Double[] variable = new Double[4];
            // Sensors before Position are walked only to advance tracker; values are kept for the
            // chosen one.
            for (int sensor = 0; sensor <= Position; sensor++)
            {
                // An "&" stands for an absent sensor and takes one character, so the next sensor
                // starts right after it.
                if (barcode[tracker] == '&')
                    tracker++;
                else
                {
                    if (sensor == Position)
                    {
                        result.SensorType = barcode.Substring(tracker, 1);
                    }
                    tracker++;
                    // Each of the four variables is either "*" (absent, one character, value stays
                    // 0) or six characters: four for the mantissa and two for the exponent.
                    for (int index = 0; index < 4; index++)
                    {
                        if (barcode[tracker] == '*')
                            tracker++;
                        else
                        {
                            if (sensor == Position)
                            {
                                string strVariable = barcode.Substring(tracker, 6);
                                try
                                {
                                    // The two exponent characters may hold a sign, for example
                                    // "-2", which Convert.ToInt32 accepts.
                                    int iK = System.Convert.ToInt32(strVariable.Substring(0, 4));

                                    int iExponent = System.Convert.ToInt32(strVariable.Substring(4, 2));
                                    // The power is built by repeated multiplication, so a negative
                                    // exponent divides by the same power. An exponent of zero
                                    // gives the mantissa.
                                    double power = 1;
                                    for (int i = 0; i < Math.Abs(iExponent); i++)
                                        power *= 10;

                                    // Example: "1234-2" gives 1234 / 100 = 12.34, and "120002"
                                    // gives 1200 × 100 = 120000.
                                    if (iExponent > 0)
                                        variable[index] = iK * power;
                                    else
                                        variable[index] = iK / power;
                                }
                                catch
                                {
                                    // A non-numeric field becomes 0 instead of stopping the parse.
                                    variable[index] = 0;
                                }

                            }
                            tracker += 6;
                        }
                    }
                    // The target is either "%" (absent, one character) or three digits.
                    if (barcode[tracker] == '%')
                        tracker++;
                    else
                    {
                        if (sensor == Position)
                        {
                            string strTarget = barcode.Substring(tracker, 3);
                            try
                            {
                                int iK = System.Convert.ToInt32(strTarget);
                                // Stored scaled by 100, so "123" becomes 12300; a non-numeric
                                // target leaves SensorTarget unset.
                                result.SensorTarget = iK * 100;
                            }
                            catch
                            {
                            }
                        }
                        tracker += 3;
                    }
                    if (sensor == Position)
                    {
                        result.SensorVariable1 = variable[1];
                        result.SensorVariable2 = variable[2];
                        result.SensorVariable3 = variable[3];
                        // At position 2 the first variable goes to SensorOther, which
                        // KSVFromSensorInfo reads from the O2 info; other positions put it in
                        // SensorVariable0.
                        if(Position==2)
                            result.SensorOther = variable[0];
                        else
                            result.SensorVariable0 = variable[0];
                    }
                }
            }
            return result;
        }
        #endregion
        #endregion
        #region Events

        #region Event for scanned barcodes
        /**
        * Delegate for method to invoke when event occurs.
        */
        public delegate void BarcodeReadEventHandler(object sender, BarcodeReadEventArgs args);

        /**
         * Declaration of the event.  Event type is a
         * delegate that declares the signature of all
         * methods that will handle the event.
         */

        /// <summary>
        /// Event that gets called in case of barcode dection
        /// </summary>
        public event BarcodeReadEventHandler BarcodeReadEvent;


        /// <summary>
        /// Invokes BarcodeReadEvent synchronously when it has subscribers; with none, the read
        /// result is only returned to the caller.
        /// </summary>
        public void doBarcode(BarcodeType Type, string String)
        {
            if (BarcodeReadEvent != null)
            {
                BarcodeReadEventArgs args = new BarcodeReadEventArgs(Type, String);
                BarcodeReadEvent(this, args);

            }
        }
        #endregion

        #region IController
        /// <summary>
        /// Base version returns 0 for any name and index; subclasses override it to expose their
        /// own properties.
        /// </summary>
        public virtual object GetSpecialProperty(string PropertyName, int Index = 0)
        {
            return 0;
        }

        /// <summary>
        /// Base version ignores the name and value; subclasses override it to handle their own
        /// properties.
        /// </summary>
        public virtual void SetSpecialProperty(string PropertyName, object Value)
        {
            return;
        }

        #endregion
        #endregion
    }
}
