/*
 * Backs a dialog in which the user supplies a sensor cartridge's serial number, lot number and
 * calibration values, then either continues or cancels the assay. MEF creates a separate instance
 * per import and calls OnImportsSatisfied, which builds the commands and subscribes to device
 * status events; every setter that calls UpdateCommands depends on that having happened first.
 * Setting LotNumber looks the lot up in the barcode cache and, on a hit, fills the type letter,
 * the user-entered flag and the analyte values from it. CanAcceptInput gates the Accept command on
 * matching type letters, the lot and serial formats and a set of required values.
 * ExecuteAcceptInputCommand then encodes everything into one string with EncodeBarcode and hands
 * it to ServiceProxy.SetBarcodeAndContinue, while device status events decide which tray command
 * is enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Text.RegularExpressions;
using CommonServiceLocator;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using IConfigurationService = MIRONO.Infrastructure.Interfaces.Services.IConfigurationService;

namespace MIRONO.Widgets.StatusWidget.ViewModel
{
    /// <summary>
    /// NonShared gives every importer its own instance, so the entered values and the event
    /// subscription belong to a single dialog.
    /// </summary>
    [Export(typeof(RequestCartridgeBarcodeInfoViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RequestCartridgeBarcodeInfoViewModel : WidgetViewModelBase<IRequestCartridgeBarcodeInfoWindow>, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Serial part after the type letter must be exactly five ASCII letters or digits, so
        /// "A1B2C" matches and "A1B2" does not. The patterns are compile-time constants, so
        /// declaring them below these static fields is fine.
        /// </summary>
        static readonly Regex _serialNumberRegex = new Regex(SerialNumRegex);
        /// <summary>
        /// Plain lot part after the type letter: exactly five digits, as in "12345".
        /// </summary>
        private static readonly Regex _lotNumberRegex = new Regex(LotNumberRegex);
        /// <summary>
        /// Applied only to the four characters after a leading 'e' or 'E' in the lot part, so
        /// "E1234" is accepted through this pattern.
        /// </summary>
        private static readonly Regex _ePrefixLotNumberRegex = new Regex(EPrefixLotNumberRegex);
        private IConfigurationService _configurationService;
        private Boolean _displayWarningMessage;
        private bool _enableEntry;
        private bool _userEntered;
        private String _warningMessage;
        private bool _lotEntryError;
        private bool _lotEntryWarning;
        private bool _validLotNumber;
        private String _lotErrorMessage = string.Empty;
        /// <summary>
        /// _cartridgeType holds the type letter split off the front of SerialNumber, and
        /// _cartridgeType2 the one split off LotNumber; CanAcceptInput requires the two to be
        /// equal.
        /// </summary>
        private String _cartridgeType = string.Empty;
        private String _cartridgeType2 = string.Empty;
        private bool _serialEntryError;
        private bool _serialEntryWarning;
        private bool _validSerialNumber;
        private String _serialErrorMessage = string.Empty;
        /// <summary>
        /// _lotNumber and _serialNumber hold only the text after the type letter.
        /// </summary>
        private String _lotNumber = string.Empty;
        private ObservableCollection<string> _lotNumbers = new ObservableCollection<string>();
        private String _serialNumber = string.Empty;
        /// <summary>
        /// Calibration values stay null until loaded from the cache or entered; a null encodes as
        /// "*" for a coefficient or "%" for a target.
        /// </summary>
        private Double? _pHCoefficient0;
        private Double? _pHCoefficient1;
        private Double? _pHCoefficient2;
        private Double? _pHCoefficient3;
        private Double? _pHTarget;
        private Double? _o2Coefficient0;
        private Double? _o2Coefficient1;
        private Double? _o2Coefficient2;
        private Double? _o2Coefficient3;
        private Double? _o2Target;
        private Double? _bufferFactor;
        private Double? _cO2Coefficient0;
        private Double? _cO2Coefficient1;
        private Double? _cO2Coefficient2;
        private Double? _cO2Coefficient3;
        private Double? _cO2Target;
        /// <summary>
        /// Set from ServiceProxy during Initialize and afterwards from device status events.
        /// </summary>
        private Boolean _isTrayOpen;

        private const string SerialNumRegex        = "^[a-zA-Z0-9]{5}$";
        private const string LotNumberRegex        = "^[0-9]{5}$";
        private const string EPrefixLotNumberRegex = "^[0-9]{4}$";
        /// <summary>
        /// Custom format with one section per sign, three mantissa digits and a signed exponent.
        /// For 12345 it yields "+123E+2", which ConvertDoubleToCoefficientString turns into
        /// "+123+2"; for -0.0125 it yields "-125E-4".
        /// </summary>
        private const string CoefficientFormat     = "+000E+0;-000E+0";

        /// <summary>
        /// A DeviceStatusChange whose status equals this value means the tray is open; any other
        /// status is taken as closed.
        /// </summary>
        private const int TrayOpenStatusId = 1005;

        /// <summary>
        /// These bounds are only read through the O2 and pH min/max properties below, for the view;
        /// CanAcceptInput does not compare values against them.
        /// </summary>
        private const int  o2AMin   = 10000;
        private const int  o2AMax   = 50000;
        private const Double  o2BMin   = 0.01;
        private const Double  o2BMax   = 0.05;

        private const int  pHAMin   = 15000;
        private const int  pHAMax   = 50000;
        private const Double  pHBMin   = 0.0001;
        private const Double  pHBMax   = 10.00;
        private const Double  pHCMin   = -50;
        private const Double  pHCMax   = 50;


        /// <summary>
        /// Falls back to the service locator when MEF has not set the property, and keeps the
        /// result in the backing field for later calls.
        /// </summary>
        [Import]
        protected IConfigurationService ConfigurationService
        {
            get { return _configurationService ?? (_configurationService = ServiceLocator.Current.GetInstance<IConfigurationService>()); }

            set { _configurationService = value; }
        }

        public override String Name
        {
            get
            {
                return String.Empty;
            }
        }



        public Boolean DisplayWarningMessage
        {
            get { return _displayWarningMessage; }
            set
            {
                _displayWarningMessage = value;
                RaisePropertyChanged(() => DisplayWarningMessage);
            }
        }

        /// <summary>
        /// Set only by a cache hit in OnLotNumberChanged: true for a manually entered lot, false
        /// for an automatic one; a miss leaves it as it was.
        /// </summary>
        public Boolean EnableEntry
        {
            get { return _enableEntry; }
            set
            {
                _enableEntry = value;
                RaisePropertyChanged(() => EnableEntry);
            }
        }

        /// <summary>
        /// Copied from a cached barcode on a hit, set true on a miss, and carried into the
        /// CartridgeBarcodeInfo built on Accept.
        /// </summary>
        public Boolean IsUserEntered
        {
            get
            {
                return _userEntered;
            }
            set
            {
                _userEntered = value;
                RaisePropertyChanged(() => IsUserEntered);
            }
        }

        public String WarningMessage
        {
            get { return _warningMessage; }
            set
            {
                _warningMessage = value;
                RaisePropertyChanged(() => WarningMessage);
            }
        }

        public Boolean LotEntryError
        {
            get { return _lotEntryError; }
            set
            {
                _lotEntryError = value;
                RaisePropertyChanged(() => LotEntryError);
            }
        }

        public Boolean LotEntryWarning
        {
            get { return _lotEntryWarning; }
            set
            {
                _lotEntryWarning = value;
                RaisePropertyChanged(() => LotEntryWarning);
            }
        }
        public String LotErrorMessage
        {
            get { return _lotErrorMessage; }
            set
            {
                _lotErrorMessage = value;
                RaisePropertyChanged(() => LotErrorMessage);
            }
        }

        public Boolean ValidLotNumber
        {
            get { return _validLotNumber; }
            set
            {
                _validLotNumber = value;
                RaisePropertyChanged(() => ValidLotNumber);
            }
        }

        /// <summary>
        /// Changing the type letter re-evaluates the commands because CanAcceptInput requires it to
        /// be non-blank and equal to CartridgeType2. A cache hit in OnLotNumberChanged also writes
        /// this, replacing the serial's type letter with the cached one.
        /// </summary>
        public String CartridgeType
        {
            get { return _cartridgeType; }
            set
            {
                _cartridgeType = value;
                RaisePropertyChanged(() => CartridgeType);
                UpdateCommands();
            }
        }

        /// <summary>
        /// The LotNumber setter writes this backing field directly and raises the notification for
        /// this property itself.
        /// </summary>
        public String CartridgeType2
        {
            get { return _cartridgeType2; }
            set
            {
                _cartridgeType2 = value;
                RaisePropertyChanged(() => CartridgeType2);
                UpdateCommands();
            }
        }

        public Boolean SerialEntryError
        {
            get { return _serialEntryError; }
            set
            {
                _serialEntryError = value;
                RaisePropertyChanged(() => SerialEntryError);
            }
        }

        public Boolean SerialEntryWarning
        {
            get { return _serialEntryWarning; }
            set
            {
                _serialEntryWarning = value;
                RaisePropertyChanged(() => SerialEntryWarning);
            }
        }

        public Boolean ValidSerialNumber
        {
            get { return _validSerialNumber; }
            set
            {
                _validSerialNumber = value;
                RaisePropertyChanged(() => ValidSerialNumber);
            }
        }

        public String SerialErrorMessage
        {
            get { return _serialErrorMessage; }
            set
            {
                _serialErrorMessage = value;
                RaisePropertyChanged(() => SerialErrorMessage);
            }
        }

        /// <summary>
        /// Filled from CartridgeService.AvailableTypes in Initialize; as an auto-property it raises
        /// no change notification.
        /// </summary>
        public List<String> CartridgeTypes
        {
            get;
            set;
        }

        /// <summary>
        /// Reads back as type letter plus lot part. The setter splits the input after the first
        /// character and uppercases only that letter: "c12345" gives CartridgeType2 "C" and lot
        /// part "12345", "c" gives an empty lot part, and "" clears both. It then looks up the lot
        /// part through OnLotNumberChanged, which may overwrite CartridgeType and the analyte
        /// values, before re-evaluating the commands. The value must not be null.
        /// </summary>
        public String LotNumber
        {
            get { return _cartridgeType2 + _lotNumber; }
            set
            {
                if (value.Length > 0)
                {
                    _cartridgeType2 = value.Substring(0, 1).ToUpper();
                    if (value.Length > 1)
                    {
                        _lotNumber = value.Substring(1, value.Length - 1);
                    }
                    else
                    {
                        _lotNumber = "";
                    }
                }
                else
                {
                    _cartridgeType2 = "";
                    _lotNumber = "";
                }

                RaisePropertyChanged(() => LotNumber);
                RaisePropertyChanged(() => CartridgeType2);

                OnLotNumberChanged();
                UpdateCommands();
            }
        }

        /// <summary>
        /// Initialize fills the backing collection from the barcode cache provider when one is
        /// present.
        /// </summary>
        public ObservableCollection<String> LotNumbers
        {
            get
            {
                return _lotNumbers;
            }
        }

        /// <summary>
        /// Splits like LotNumber but without a cache lookup: the first character, uppercased,
        /// becomes CartridgeType and the rest stays as typed, so "a1b2c3" reads back as "A1b2c3".
        /// The value must not be null.
        /// </summary>
        public String SerialNumber
        {
            get { return _cartridgeType + _serialNumber; }
            set
            {
                value.ToUpper();
                if (value.Length > 0)
                {
                    _cartridgeType = value.Substring(0, 1).ToUpper();
                    if (value.Length > 1)
                    {
                        _serialNumber = value.Substring(1, value.Length - 1);
                    }
                    else
                    {
                        _serialNumber = "";
                    }
                }
                else
                {
                    _cartridgeType = "";
                    _serialNumber = "";
                }
                RaisePropertyChanged(() => CartridgeType);
                RaisePropertyChanged(() => SerialNumber);
                UpdateCommands();
            }
        }

        /// <summary>
        /// Each calibration setter re-evaluates the commands, since CanAcceptInput checks several
        /// of these values for null.
        /// </summary>
        public Double? PHCoefficient0
        {
            get { return _pHCoefficient0; }
            set
            {
                _pHCoefficient0 = value;
                RaisePropertyChanged(()=>PHCoefficient0);
                UpdateCommands();
            }
        }

        public Double? PHCoefficient1
        {
            get { return _pHCoefficient1; }
            set
            {
                _pHCoefficient1 = value;
                RaisePropertyChanged(()=>PHCoefficient1);
                UpdateCommands();
            }
        }

        public Double? PHCoefficient2
        {
            get { return _pHCoefficient2; }
            set
            {
                _pHCoefficient2 = value;
                RaisePropertyChanged(()=>PHCoefficient2);
                UpdateCommands();
            }
        }

        public Double? PHCoefficient3
        {
            get { return _pHCoefficient3; }
            set
            {
                _pHCoefficient3 = value;
                RaisePropertyChanged(()=>PHCoefficient3);
                UpdateCommands();
            }
        }

        public Double? PHTarget
        {
            get { return _pHTarget; }
            set
            {
                _pHTarget = value;
                RaisePropertyChanged(()=>PHTarget);
                UpdateCommands();
            }
        }

        /// <summary>
        /// Read-only limits taken from the constants above, exposed for binding.
        /// </summary>
        public int PHAMin
        {
            get
            {
                return pHAMin;
            }
        }

        public int PHAMax
        {
            get
            {
                return pHAMax;
            }
        }

        public Double PHBMin
        {
            get
            {
                return pHBMin;
            }
        }

        public Double PHBMax
        {
            get
            {
                return pHBMax;
            }
        }

        public Double PHCMin
        {
            get
            {
                return pHCMin;
            }
        }

        public Double PHCMax
        {
            get
            {
                return pHCMax;
            }
        }

        public Double? O2Coefficient0
        {
            get { return _o2Coefficient0; }
            set
            {
                _o2Coefficient0 = value;
                RaisePropertyChanged(()=>O2Coefficient0);
                UpdateCommands();
            }
        }
        public Double? O2Coefficient1
        {
            get { return _o2Coefficient1; }
            set
            {
                _o2Coefficient1 = value;
                RaisePropertyChanged(()=>O2Coefficient1);
                UpdateCommands();
            }
        }
        public Double? O2Coefficient2
        {
            get { return _o2Coefficient2; }
            set
            {
                _o2Coefficient2 = value;
                RaisePropertyChanged(()=>O2Coefficient2);
                UpdateCommands();
            }
        }
        public Double? O2Coefficient3
        {
            get { return _o2Coefficient3; }
            set
            {
                _o2Coefficient3 = value;
                RaisePropertyChanged(()=>O2Coefficient3);
                UpdateCommands();
            }
        }
        public Double? O2Target
        {
            get { return _o2Target; }
            set
            {
                _o2Target = value;
                RaisePropertyChanged(()=>O2Target);
                UpdateCommands();
            }
        }

        public int O2AMin
        {
            get
            {
                return o2AMin;
            }
        }

        public int O2AMax
        {
            get
            {
                return o2AMax;
            }
        }

        public Double O2BMin
        {
            get
            {
                return o2BMin;
            }
        }

        public Double O2BMax
        {
            get
            {
                return o2BMax;
            }
        }

        /// <summary>
        /// Buffer factor limits come from configuration; 0 and 10 apply only when
        /// ConfigurationService yields null.
        /// </summary>
        public decimal BufferFactorMin
        {
            get
            {
                return ConfigurationService != null ? ConfigurationService.Get<decimal>(ConfigurationSetting.BufferFactorMin) : decimal.Zero;
            }
        }

        public decimal BufferFactorMax
        {
            get
            {
                return ConfigurationService != null ? ConfigurationService.Get<decimal>(ConfigurationSetting.BufferFactorMax) : 10.0M;
            }
        }

        /// <summary>
        /// Required by CanAcceptInput; encoded as the single coefficient of the BufferFactor
        /// section, with a target of 0.
        /// </summary>
        public Double? BufferFactor
        {
            get { return _bufferFactor; }
            set
            {
                _bufferFactor = value;
                RaisePropertyChanged(() => BufferFactor);
                UpdateCommands();
            }
        }

        /// <summary>
        /// CO2 values can be loaded from a cached barcode, but EncodeBarcode writes only "&amp;"
        /// for the CO2 section, so they never reach the encoded string.
        /// </summary>
        public Double? CO2Coefficient0
        {
            get { return _cO2Coefficient0; }
            set
            {
                _cO2Coefficient0 = value;
                RaisePropertyChanged(()=>CO2Coefficient0);
                UpdateCommands();
            }
        }
        public Double? CO2Coefficient1
        {
            get { return _cO2Coefficient1; }
            set
            {
                _cO2Coefficient1 = value;
                RaisePropertyChanged(()=>CO2Coefficient1);
                UpdateCommands();
            }
        }
        public Double? CO2Coefficient2
        {
            get { return _cO2Coefficient2; }
            set
            {
                _cO2Coefficient2 = value;
                RaisePropertyChanged(()=>CO2Coefficient2);
                UpdateCommands();
            }
        }
        public Double? CO2Coefficient3
        {
            get { return _cO2Coefficient3; }
            set
            {
                _cO2Coefficient3 = value;
                RaisePropertyChanged(()=>CO2Coefficient3);
                UpdateCommands();
            }
        }
        public Double? CO2Target
        {
            get { return _cO2Target; }
            set
            {
                _cO2Target = value;
                RaisePropertyChanged(()=>CO2Target);
                UpdateCommands();
            }
        }
        /// <summary>
        /// Private setter: only Initialize and device status events change it, so the tray commands
        /// take effect here only once the resulting event arrives.
        /// </summary>
        public Boolean IsTrayOpen
        {
            get
            {
                return _isTrayOpen;
            }
            private set
            {
                _isTrayOpen = value;
                RaisePropertyChanged(()=>IsTrayOpen);
                UpdateCommands();
            }
        }
        #region Commands
        /// <summary>
        /// Supplies cached barcodes keyed by lot part and the list of known lot numbers.
        /// </summary>
        [Import]
        protected ICartridgeBarcodeCacheProvider CartridgeBarcodeCacheProvider { get; set; }

        [Import]
        protected IXfeCartridgeService CartridgeService { get; set; }

        public RelayCommand SearchCacheCommand {get;private set;}
        /// <summary>
        /// Enabled only for a five-digit lot part; E-prefixed lots that CanAcceptInput accepts do
        /// not enable it.
        /// </summary>
        public Boolean CanSearchCache(Object arg)
        {
           return _lotNumberRegex.IsMatch(_lotNumber);
        }
        public void ExecuteSearchCommand(Object arg)
        {
        }

        public RelayCommand CancelCommand { get; private set; }
        public Boolean CanCancel(Object arg)
        {
            return true;
        }
        /// <summary>
        /// Asks for confirmation first; answering No leaves the dialog open and the assay running.
        /// On Yes it records an audit entry when an audit provider is available, cancels the assay
        /// through ServiceProxy and closes the dialog.
        /// </summary>
        public void ExecuteCancelCommand(Object arg)
        {
            Boolean cancelAssay = DialogService.Question("Cancel Assay",
                                                             "Are you sure you want to cancel the Assay?",
                                                             "Cancel Assay",
                                                             "No");

            if (cancelAssay)
            {
                ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User has elected to cancel the assay from the Cartridge Barcode Info dialog.", "");
                ServiceProxy.CancelAssay();
                ExecuteCloseWidgetDialog(null);
            }
        }

        public RelayCommand AcceptInputCommand { get; private set; }
        /// <summary>
        /// Checks run in order and each failure returns false. Lot "C12345" with serial "C1A2B3"
        /// passes the letter and format checks; lot "CE1234" passes through the E-prefix branch;
        /// lot "D12345" with that serial fails because the type letters differ. The length check
        /// comes first so the Substring calls below always have five characters to read.
        /// </summary>
        public Boolean CanAcceptInput(Object arg)
        {
            if (_lotNumber.Length != 5)
            {
                return false;
            }
            if (_cartridgeType != _cartridgeType2)
            {
                return false;
            }

            if (!_lotNumberRegex.IsMatch(_lotNumber))
            {
                if (_lotNumber.Substring(0, 1).ToLower() == "e")
                {
                    if (!_ePrefixLotNumberRegex.IsMatch(_lotNumber.Substring(1, 4)))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

                // Only these values are required; PHCoefficient0 and 1, O2Coefficient1 to 3 and
                // all CO2 values may stay null, and null pH or O2 values are encoded as "*".
                if (O2Coefficient0 == null
                 || O2Target == null
                 || PHCoefficient2 == null
                 || PHCoefficient3 == null
                 || PHTarget == null
                 || BufferFactor == null
                 || String.IsNullOrWhiteSpace(CartridgeType)
                 || !_serialNumberRegex.IsMatch(_serialNumber))
                {
                    return false;
                }

                return true;

        }
        public void ExecuteAcceptInputCommand(Object arg)
        {
            // Groups the entered values per analyte in the same coefficient and target string
            // formats EncodeBarcode uses; no CO2 entry is added.
            CartridgeBarcodeInfo barcodeInfo = new CartridgeBarcodeInfo
            {
                                            IsUserEntered = IsUserEntered,
                                            LotNumber = LotNumber,
                                            Type = _cartridgeType
                                        };

            AnalyteInfo analyte = new AnalyteInfo
            {
                Type = AnalyteType.pH,
                Variable0 = ConvertDoubleToCoefficientString(PHCoefficient0),
                Variable1 = ConvertDoubleToCoefficientString(PHCoefficient1),
                Variable2 = ConvertDoubleToCoefficientString(PHCoefficient2),
                Variable3 = ConvertDoubleToCoefficientString(PHCoefficient3),
                Target = ConvertDoubleToTargetString(PHTarget)
            };
            barcodeInfo.Analytes.Add(analyte);

            analyte = new AnalyteInfo
            {
                Type = AnalyteType.O2,
                Variable0 = ConvertDoubleToCoefficientString(O2Coefficient0),
                Variable1 = ConvertDoubleToCoefficientString(O2Coefficient1),
                Variable2 = ConvertDoubleToCoefficientString(O2Coefficient2),
                Variable3 = ConvertDoubleToCoefficientString(O2Coefficient3),
                Target = ConvertDoubleToTargetString(O2Target)
            };
            barcodeInfo.Analytes.Add(analyte);

            analyte = new AnalyteInfo
            {
                Type = AnalyteType.BufferFactor,
                Variable0 = ConvertDoubleToCoefficientString(BufferFactor),
                Variable1 = null,
                Variable2 = null,
                Variable3 = null,
                Target = ConvertDoubleToTargetString(0)
            };
            
            barcodeInfo.Analytes.Add(analyte);

            // Reminds the user about cartridge placement only when the tray is open at the moment
            // of acceptance.
            if (IsTrayOpen)
            {
                DialogService.ShowMessage(
                    "Please make sure that the Sensor Cartridge is put back on the Calibrant Utility Plate with no lid on it.",
                    "OK");
            }
            ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User has acknowledged Sensor Cartridge placement dialog", GetType().Name);
            
            // EncodeBarcode reads LotNumber.Substring(1, 5), which needs the six-character lot
            // (type letter plus five) that CanAcceptInput checks for.
            ServiceProxy.SetBarcodeAndContinue(EncodeBarcode());

            ExecuteCloseWidgetDialog(null);
        }

        public RelayCommand OpenTrayCommand { get; private set; }
        /// <summary>
        /// Both tray checks depend on IsTrayOpen alone, so exactly one of the open and close
        /// commands is enabled at any time.
        /// </summary>
        public Boolean CanOpenTray(Object arg)
        {
            return !_isTrayOpen;
        }
        /// <summary>
        /// Requests the tray move through ServiceProxy; IsTrayOpen changes only when the matching
        /// device status event arrives, and any exception goes to ExceptionHelper instead of
        /// reaching the caller.
        /// </summary>
        public void ExecuteOpenTrayCommand(Object arg)
        {
            try
            {
                ServiceProxy.OpenTrayForBarcode(true);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand CloseTrayCommand { get; private set; }
        public Boolean CanCloseTray(Object arg)
        {
            return _isTrayOpen;
        }
        /// <summary>
        /// Same call as opening, with false; failures are handled the same way.
        /// </summary>
        public void ExecuteCloseTrayCommand(Object arg)
        {
            try
            {
                ServiceProxy.OpenTrayForBarcode(false);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

        }

        #endregion
        #region IPartImportsSatisfiedNotification Implementation
        /// <summary>
        /// Runs from OnImportsSatisfied once MEF has set the imports. The commands must exist
        /// before IsTrayOpen is assigned, because its setter calls UpdateCommands, which touches
        /// every command.
        /// </summary>
        private void Initialize()
        {
            // Without a cache provider the lot list keeps its initial empty collection.
            if (CartridgeBarcodeCacheProvider != null)
            {
                _lotNumbers = new ObservableCollection<string>(CartridgeBarcodeCacheProvider.GetLotNumbers());
            }

            CartridgeTypes = CartridgeService.AvailableTypes;

            SearchCacheCommand = new RelayCommand(ExecuteSearchCommand, CanSearchCache);
            AcceptInputCommand = new RelayCommand(ExecuteAcceptInputCommand, CanAcceptInput);
            CancelCommand = new RelayCommand(ExecuteCancelCommand, CanCancel);
            OpenTrayCommand = new RelayCommand(ExecuteOpenTrayCommand, CanOpenTray);
            CloseTrayCommand = new RelayCommand(ExecuteCloseTrayCommand, CanCloseTray);


            // From here on tray state arrives through this subscription; the current state is read
            // once right after so the tray commands start out correct.
            EventAggregator.GetEvent<DeviceStatusChangeEvent_BG>().Subscribe(OnDeviceStatusChangeEvent);
            IsTrayOpen = ServiceProxy.IsTrayOpen;
            DisplayWarningMessage = false;
        }

        /// <summary>
        /// Maps every status change to the tray flag by comparing the status code with
        /// TrayOpenStatusId.
        /// </summary>
        private void OnDeviceStatusChangeEvent(DeviceStatusChange statusChange)
        {
           IsTrayOpen = (int)statusChange.Status == TrayOpenStatusId;
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Builds the string in a fixed order: SerialNumber (type letter plus five), the five lot
        /// characters after LotNumber's type letter, then one section each for pH, BufferFactor, O2
        /// and CO2. Example: a pH section with all coefficients null and target 7400 contributes
        /// "pH****074". LotNumber must be at least six characters long.
        /// </summary>
        public String EncodeBarcode()
        {
           String barcode = String.Empty;
           barcode = barcode + (SerialNumber);
           barcode = barcode + (LotNumber.Substring(1,5));

            AddAnalyteInfo(AnalyteType.pH, ref barcode);
            AddAnalyteInfo(AnalyteType.BufferFactor, ref barcode);
            AddAnalyteInfo(AnalyteType.O2, ref barcode);
            AddAnalyteInfo(AnalyteType.CO2, ref barcode);
            return barcode;
        }

        /// <summary>
        /// Only pH, O2 and BufferFactor are written in full; every other type, CO2 among them,
        /// becomes the "&amp;" placeholder.
        /// </summary>
        private Boolean HasAnalyteInfo(AnalyteType type)
        {
            return type == AnalyteType.O2 || type == AnalyteType.pH || type == AnalyteType.BufferFactor;
        }

        /// <summary>
        /// Appends to the caller's string through ref. BufferFactor uses only variable0 with a
        /// target of 0, so its section is the name, one coefficient, three "*" and "000".
        /// </summary>
        private void AddAnalyteInfo(AnalyteType analyte, ref String barcode)
        {
            if (HasAnalyteInfo(analyte))
            {
                Double? variable0 = null;
                Double? variable1 = null;
                Double? variable2 = null;
                Double? variable3 = null;
                Double? target = null;
                // The analyte's enum name starts the section, for example "O2".
                barcode = barcode + (analyte.ToString());

                switch (analyte)
                {
                    case AnalyteType.pH:
                        variable0 = PHCoefficient0;
                        variable1 = PHCoefficient1;
                        variable2 = PHCoefficient2;
                        variable3 = PHCoefficient3;
                        target = PHTarget;
                        break;
                    case AnalyteType.CO2:
                        variable0 = CO2Coefficient0;
                        variable1 = CO2Coefficient1;
                        variable2 = CO2Coefficient2;
                        variable3 = CO2Coefficient3;
                        target = CO2Target;
                        break;
                    case AnalyteType.O2:
                        variable0 = O2Coefficient0;
                        variable1 = O2Coefficient1;
                        variable2 = O2Coefficient2;
                        variable3 = O2Coefficient3;
                        target = O2Target;
                        break;
                    case AnalyteType.BufferFactor:
                        variable0 = BufferFactor;
                        variable1 = null;
                        variable2 = null;
                        variable3 = null;
                        target = 0;
                        break;
                }

                barcode = barcode + (ConvertDoubleToCoefficientString(variable0));
                barcode = barcode + (ConvertDoubleToCoefficientString(variable1));
                barcode = barcode + (ConvertDoubleToCoefficientString(variable2));
                barcode = barcode + (ConvertDoubleToCoefficientString(variable3));
                barcode = barcode + (ConvertDoubleToTargetString(target));
            }
            else
            {
                barcode = barcode + "&";
            }
        }
#endregion

        /// <summary>
        /// Runs on every LotNumber set and looks up the lot part without its type letter. The
        /// warning is cleared first, so after a miss no earlier lot's message remains. On a hit it
        /// returns true, and every value it loads goes through a property setter, so the commands
        /// are re-evaluated each time.
        /// </summary>
        public Boolean OnLotNumberChanged()
        {
            var barcode = CartridgeBarcodeCacheProvider.GetBarcode(_lotNumber);
            DisplayWarningMessage = false;
            if (barcode != null)
            {
                CartridgeType = barcode.Type;
                IsUserEntered = barcode.IsUserEntered;
                if (IsUserEntered)
                {
                    DisplayWarningMessage = true;
                    WarningMessage = "This Lot Number was found in the database as a manual entry. Please review the cartridge info that was previously entered before pressing the Accept button.";
                    EnableEntry = true;
                }
                else
                {
                   EnableEntry = false;
                    DisplayWarningMessage = true;
                    WarningMessage = "This Lot Number was found in the database as an automatic entry.";
                }
                // Each cached analyte is routed by type; other types are ignored, and an analyte
                // missing from the cache leaves the current values in place.
                foreach (var analyteInfo in barcode.Analytes)
                {
                    if (analyteInfo.Type == AnalyteType.pH) LoadPHvalues(analyteInfo);
                    else if (analyteInfo.Type == AnalyteType.CO2) LoadCO2Values(analyteInfo);
                    else if (analyteInfo.Type == AnalyteType.O2) LoadO2Values(analyteInfo);
                    else if (analyteInfo.Type == AnalyteType.BufferFactor) LoadBufferFactor(analyteInfo);
                }
                return true;
            }
            else
            {
                // On a miss, clears the fields CanAcceptInput requires, except the serial's type
                // letter, so Accept stays disabled until the user fills them in. It also marks the
                // entry as user-entered. The other coefficients keep their previous values.
                CartridgeType = _cartridgeType ?? string.Empty;
                O2Coefficient0 = null;
                O2Target = null;
                PHCoefficient2 = null;
                PHCoefficient3 = null;
                PHTarget = null;
                BufferFactor = null;
                IsUserEntered = true;
                return false;
            }
        }

        /// <summary>
        /// The target comes back in hundreds from its three-digit string, so "074" becomes 7400.
        /// </summary>
        private void LoadPHvalues(AnalyteInfo analyte)
        {
                PHCoefficient0 = ConvertCoefficientStringToDouble(analyte.Variable0);
                PHCoefficient1 = ConvertCoefficientStringToDouble(analyte.Variable1);
                PHCoefficient2 = ConvertCoefficientStringToDouble(analyte.Variable2);
                PHCoefficient3 = ConvertCoefficientStringToDouble(analyte.Variable3);
                PHTarget = ConvertTargetStringToInt(analyte.Target);
        }

        private void LoadCO2Values(AnalyteInfo analyte)
        {
            CO2Coefficient0 = ConvertCoefficientStringToDouble(analyte.Variable0);
            CO2Coefficient1 = ConvertCoefficientStringToDouble(analyte.Variable1);
            CO2Coefficient2 = ConvertCoefficientStringToDouble(analyte.Variable2);
            CO2Coefficient3 = ConvertCoefficientStringToDouble(analyte.Variable3);
            CO2Target = ConvertTargetStringToInt(analyte.Target);
        }

        /// <summary>
        /// Works like the pH loader, except that a missing first coefficient is replaced by the
        /// cartridge service's default for the type letter, with CartridgeType taking precedence
        /// over CartridgeType2.
        /// </summary>
        private void LoadO2Values(AnalyteInfo analyte)
        {
            O2Coefficient0 = ConvertCoefficientStringToDouble(analyte.Variable0);
            if (O2Coefficient0 == null)
            {
                // This method only runs after a cache hit has assigned barcode.Type.
                if (CartridgeType.Length != 0)
                {
                    O2Coefficient0 = CartridgeService.DefaultKsvFromCartridgeType(CartridgeType);
                }
                else if (CartridgeType2.Length != 0)
                {
                    O2Coefficient0 = CartridgeService.DefaultKsvFromCartridgeType(CartridgeType2);
                }
            }
            O2Coefficient1 = ConvertCoefficientStringToDouble(analyte.Variable1);
            O2Coefficient2 = ConvertCoefficientStringToDouble(analyte.Variable2);
            O2Coefficient3 = ConvertCoefficientStringToDouble(analyte.Variable3);
            O2Target = ConvertTargetStringToInt(analyte.Target);
        }

        private void LoadBufferFactor(AnalyteInfo analyte)
        {
            BufferFactor = ConvertCoefficientStringToDouble(analyte.Variable0);
        }

        /// <summary>
        /// Null becomes "*". Any other value is rounded to three significant digits with a signed
        /// exponent and the E removed: 0.0125 gives "+125-4" and 50000 gives "+500+2".
        /// </summary>
        private string ConvertDoubleToCoefficientString(Double? coefficient)
        {
            if (coefficient == null)
            {
                return "*";
            }
            return coefficient.Value.ToString(CoefficientFormat).Replace("E", string.Empty);
        }

        /// <summary>
        /// Null becomes "%". Any other value is divided by 100, truncated toward zero and
        /// zero-padded to three digits, so 7450 gives "074" and the 50 is lost.
        /// </summary>
        private string ConvertDoubleToTargetString(Double? target)
        {
            if (target == null)
            {
                return "%";
            }
            return ((int) (target/100)).ToString("D3");
        }

        /// <summary>
        /// Reverses ConvertDoubleToCoefficientString for its six-character output: "+125-4" splits
        /// into mantissa "+125" and exponent "-4", giving 125 × 10^-4 = 0.0125. Blank or "*" gives
        /// null. Values survive the round trip only to three significant digits, so 12345 returns
        /// as 12300.
        /// </summary>
        private Double? ConvertCoefficientStringToDouble(string coefficient)
        {
            if (string.IsNullOrWhiteSpace(coefficient) || coefficient == "*")
            {
                return null;
            }
            int mantissa = Convert.ToInt32(coefficient.Substring(0, 4));
            int exponent = Convert.ToInt32(coefficient.Substring(4, 2));
            return mantissa*Math.Pow(10, exponent);
        }

        /// <summary>
        /// Blank or "%" gives null; otherwise the digits are multiplied by 100, so "074" gives
        /// 7400.
        /// </summary>
        private int? ConvertTargetStringToInt(string target)
        {
            if (string.IsNullOrWhiteSpace(target) || target == "%")
            {
                return null;
            }
            return Convert.ToInt32(target)*100;
        }

        /// <summary>
        /// Raises CanExecuteChanged on all five commands so the view queries them again; Initialize
        /// must have created them before this runs.
        /// </summary>
        protected override void UpdateCommands()
        {
            base.UpdateCommands();
            SearchCacheCommand.OnCanExecuteChanged();
            AcceptInputCommand.OnCanExecuteChanged();
            OpenTrayCommand.OnCanExecuteChanged();
            CloseTrayCommand.OnCanExecuteChanged();
            CancelCommand.OnCanExecuteChanged();
        }
       
        #region IPartImportsSatisfiedNotification Members

        /// <summary>
        /// MEF calls this once it has set the [Import] properties, which Initialize reads.
        /// </summary>
        public void OnImportsSatisfied()
        {
            Initialize();
        }

        #endregion
    }
}
