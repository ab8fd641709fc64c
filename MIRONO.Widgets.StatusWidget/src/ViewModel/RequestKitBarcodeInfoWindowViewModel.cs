/*
 * Collects an assay kit's part number, lot number and SW ID, from a wand scan, a "guid:barcode"
 * string passed to Fill, or typed entry, and checks them before the assay continues. Each setter
 * of those three fields refreshes the commands, and CanApplyCommand enables Apply on their format
 * alone. ExecuteApplyCommand then asks KitBarcodeService.CanUseKit and either publishes a
 * KitBarcodeApplyEvent and continues the assay or shows an error state; Fill runs the same check
 * but only shows errors. Error states set HasError, the Valid* flags and the messages, which Clear
 * and the scan handler read. MEF must call OnImportsSatisfied, which builds the commands, before
 * anything refreshes them.
 */
using System;
using System.ComponentModel.Composition;
using System.Text.RegularExpressions;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Widgets.StatusWidget.ViewModel
{
    /// <summary>
    /// NonShared gives every importer a fresh instance, so the entered fields, the error state and
    /// the barcode subscription belong to one dialog.
    /// </summary>
    [Export(typeof (RequestKitBarcodeInfoWindowViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RequestKitBarcodeInfoWindowViewModel :
        WidgetViewModelBase<IRequestKitBarcodeInfoWindow>,
        IPartImportsSatisfiedNotification
    {

        /// <summary>
        /// Source of CanUseKit, which Apply, Apply2 and Fill call; as an MEF import it stays null
        /// until composition sets it.
        /// </summary>
        [Import]
        public IKitBarcodeCacheProvider KitBarcodeService { get; private set; }

        private const string SWIDRegex = "^[0-9]$";   
        /// <summary>
        /// Exactly eight digits, such as "12345678".
        /// </summary>
        private const string LotNumberRegex = "^[0-9]{8}$";
        /// <summary>
        /// Exactly one uppercase letter: "B" matches, "b" and "BC" do not.
        /// </summary>
        private const string LotLetterRegex = "^[A-Z]{1}$";
        /// <summary>
        /// Exactly six digits, the catalog prefix that must come before the "-100" suffix.
        /// </summary>
        private const string PartNumberRegex = "^[0-9]{6}$";            

        private readonly Regex _SWIDRegex = new Regex(SWIDRegex); 
        private readonly Regex _lotNumberRegex = new Regex(LotNumberRegex);
        private readonly Regex _lotLetterRegex = new Regex(LotLetterRegex);
        private readonly Regex _partNumberRegex = new Regex(PartNumberRegex);

        /// <summary>
        /// True while a barcode wand is known to be connected; it chooses between the "Using the
        /// wand" and "Connect the barcode wand" wording in Clear and in the SW # error text.
        /// </summary>
        bool _barcodeConnected = false;

        /// <summary>
        /// Clear puts this default back after an error title such as "Invalid SW #".
        /// </summary>
        private string _title = "Scan Barcode";
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                RaisePropertyChanged(() => Title);
            }
        }

        /// <summary>
        /// Set by each error branch in ExecuteApplyCommand and Fill and reset only by Clear; while
        /// true, scanned kit barcodes are ignored.
        /// </summary>
        bool _hasError = false;
        public bool HasError
        {
            get
            {
                return _hasError;
            }

            set
            {
                _hasError = value;
                RaisePropertyChanged(() => HasError);
            }
        }

        /// <summary>
        /// Only the UnknownKit branches set this true; Initialize, Clear and the other error
        /// branches set it false.
        /// </summary>
        bool _applyVisible = false;
        public bool ApplyVisible
        {
            get
            {
                return _applyVisible;
            }

            set
            {
                _applyVisible = value;
                RaisePropertyChanged(() => ApplyVisible);
            }
        }

        string _scanMessage = string.Empty;
        public string ScanMessage
        {
            get
            {
                return _scanMessage;
            }

            set
            {
                _scanMessage = value;
                RaisePropertyChanged(() => ScanMessage);
            }
        }

        string _scanMessage2 = string.Empty;
        public string ScanMessage2
        {
            get
            {
                return _scanMessage2;
            }

            set
            {
                _scanMessage2 = value;
                RaisePropertyChanged(() => ScanMessage2);
            }
        }

        public override string Name
        {
            get { return string.Empty; }
        }

        // Data entry error states 
        bool _enableEntry = false;
        public bool EnableEntry
        {
            get
            {
                return _enableEntry;
            }
            set
            {
                _enableEntry = value;
                RaisePropertyChanged(() => EnableEntry);
            }
        }

        bool _SWIDEntryError = false;
        public bool SWIDEntryError
        {
            get
            {
                return _SWIDEntryError;
            }
            set
            {
                _SWIDEntryError = value;
                RaisePropertyChanged(() => SWIDEntryError);
            }
        }

        bool _SWIDEntryWarning = false;
        public bool SWIDEntryWarning
        {
            get
            {
                return _SWIDEntryWarning;
            }
            set
            {
                _SWIDEntryWarning = value;
                RaisePropertyChanged(() => SWIDEntryWarning);
            }
        }

        string _SWIDErrorMessage = string.Empty;
        public string SWIDErrorMessage
        {
            get
            {
                return _SWIDErrorMessage;
            }

            set
            {
                _SWIDErrorMessage = value;
                RaisePropertyChanged(() => SWIDErrorMessage);
            }
        }

        /// <summary>
        /// Error branches set it false; Clear tests ValidPartNumber, then ValidLotNumber, then this
        /// flag to pick which field gets the "?" marker.
        /// </summary>
        bool _validSWID = false;
        public bool ValidSWID
        {
            get
            {
                return _validSWID;
            }
            set
            {
                _validSWID = value;
                RaisePropertyChanged(() => ValidSWID);
            }
        }

        bool _partNumberEntryError = false;
        public bool PartNumberEntryError
        {
            get
            {
                return _partNumberEntryError;
            }
            set
            {
                _partNumberEntryError = value;
                RaisePropertyChanged(() => PartNumberEntryError);
            }
        }

        bool _partNumberEntryWarning = false;
        public bool PartNumberEntryWarning
        {
            get
            {
                return _partNumberEntryWarning;
            }
            set
            {
                _partNumberEntryWarning = value;
                RaisePropertyChanged(() => PartNumberEntryWarning);
            }
        }
        string _partNumberErrorMessage = string.Empty;
        public string PartNumberErrorMessage
        {
            get
            {
                return _partNumberErrorMessage;
            }

            set
            {
                _partNumberErrorMessage = value;
                RaisePropertyChanged(() => PartNumberErrorMessage);
            }
        }
        bool _validPartNumber = false;
        public bool ValidPartNumber
        {
            get
            {
                return _validPartNumber;
            }
            set
            {
                _validPartNumber = value;
                RaisePropertyChanged(() => ValidPartNumber);
            }
        }

        bool _lotEntryError = false;
        public bool LotEntryError
        {
            get
            {
                return _lotEntryError;
            }
            set
            {
                _lotEntryError = value;
                RaisePropertyChanged(() => LotEntryError);
            }
        }
        bool _lotEntryWarning = false;
        public bool LotEntryWarning
        {
            get
            {
                return _lotEntryWarning;
            }
            set
            {
                _lotEntryWarning = value;
                RaisePropertyChanged(() => LotEntryWarning);
            }
        }

        bool _validLotNumber = false;
        public bool ValidLotNumber
        {
            get
            {
                return _validLotNumber;
            }
            set
            {
                _validLotNumber = value;
                RaisePropertyChanged(() => ValidLotNumber);
            }
        }
        string _lotErrorMessage = string.Empty;
        public string LotErrorMessage
        {
            get
            {
                return _lotErrorMessage;
            }

            set
            {
                _lotErrorMessage = value;
                RaisePropertyChanged(() => LotErrorMessage);
            }
        }

        /// <summary>
        /// Like PartNumber and SWID, every assignment refreshes the commands, so Apply re-evaluates
        /// CanApplyCommand after each edit or scan.
        /// </summary>
        string _lotNumber = string.Empty;
        public string LotNumber
        {
            get
            {
                return _lotNumber;
            }

            set
            {
                _lotNumber = value;
                RaisePropertyChanged(() => LotNumber);
                UpdateCommands();
            }
        }
        
        string _partNumber = string.Empty;
        public string PartNumber
        {
            get
            {
                return _partNumber;
            }

            set
            {
                _partNumber = value;
                RaisePropertyChanged(() => PartNumber);
                UpdateCommands();
            }
        }

        string _SWID = string.Empty;
        public string SWID
        {
            get
            {
                return _SWID;
            }

            set
            {
                _SWID = value;
                RaisePropertyChanged(() => SWID);
                UpdateCommands();
            }
        }

        /// <summary>
        /// Set from the part before ':' in Fill and sent with every KitBarcodeApplyEvent this class
        /// publishes, including Cancel's.
        /// </summary>
        string _assayGuid = string.Empty;
        public string AssayGuid
        {
            get
            {
                return _assayGuid;
            }

            set
            {
                _assayGuid = value;
                RaisePropertyChanged(() => AssayGuid);
            }
        }

        /// <summary>
        /// Starts with the no-wand wording; Initialize swaps in the wand wording if ServiceProxy
        /// reports a connected wand.
        /// </summary>
        public RequestKitBarcodeInfoWindowViewModel()
        {
            ScanMessage = "Connect the barcode wand to the XF Controller and scan the barcode on the outside of the Assay Kit Box to auto - fill the Catalog Number and Lot Number or manually enter them below. Then manually type the SW ID from the Assay Kit Box below.";
        }

        /// <summary>
        /// MEF calls this once this part's imports are set, so Initialize runs with
        /// KitBarcodeService available.
        /// </summary>
        public void OnImportsSatisfied()
        {
            Initialize();
        }

        /// <summary>
        /// Called from the PartNumber, LotNumber and SWID setters; it dereferences the commands
        /// built in Initialize, so those setters must not run before OnImportsSatisfied.
        /// Apply2Command is not refreshed here because CanApply2Command always returns true.
        /// </summary>
        protected override void UpdateCommands()
        {
            base.UpdateCommands();
            ApplyCommand.OnCanExecuteChanged();
            CancelCommand.OnCanExecuteChanged();
            ClearCommand.OnCanExecuteChanged();
        }

        /// <summary>
        /// Builds the four commands, then subscribes to barcode events on the UI thread so
        /// OnBarcodeEvent can change bound properties directly; reading ServiceProxy covers a wand
        /// connected before the dialog opened, and later connect or disconnect events keep the
        /// state current.
        /// </summary>
        private void Initialize()
        {
            ApplyCommand = new RelayCommand(ExecuteApplyCommand, CanApplyCommand);
            Apply2Command = new RelayCommand(ExecuteApply2Command, CanApply2Command);
            CancelCommand = new RelayCommand(ExecuteCancelCommand, CanCancel);
            ClearCommand = new RelayCommand(ExecuteClearCommand, CanClear);

            // Subscribe to the Barcode event so that the client is notified when a barcode is scanned. 
            EventAggregator.GetEvent<BarcodeEvent>().Subscribe(OnBarcodeEvent, Microsoft.Practices.Prism.Events.ThreadOption.UIThread);

            if(ServiceProxy.BarcodeWandConnected)
            {
                _barcodeConnected = true;
                ScanMessage = "Using the wand, scan the barcode on the outside of the Assay Kit Box to auto - fill the Catalog Number and Lot Number or manually enter them below. Then manually type the SW ID from the Assay Kit Box below.";
            }
            ApplyVisible = false;
        }
        public override void Dispose()
        {
            base.Dispose();
        }
        /// <summary>
        /// Joins part and lot with one space, so "123456-100" and "12345678" give "123456-100
        /// 12345678", and returns an empty string when BarcodeDecoder rejects the result.
        /// </summary>
        public string EncodeBarcode()
        {
            string barcode = string.Empty;
            barcode = PartNumber + " " + LotNumber;
            if (!BarcodeDecoder.IsValidKitBarcode(barcode))
                barcode = "";
            return barcode;
        }
        #region "Apply Button"
        public RelayCommand ApplyCommand { get; private set; }
        /// <summary>
        /// Enables Apply on format alone, before any cache lookup: SWID must be non-empty, the part
        /// number ten characters of six digits plus "-100", and a lot of eight or fewer characters
        /// must be exactly eight digits. The "?" that a scan puts in SWID is non-empty, so it
        /// passes the first test.
        /// </summary>
        public bool CanApplyCommand(object arg)
        {

            if (_SWID.Length == 0)
                return false;

            // Part number
            if (_partNumber.Length != 10)
                return false; 

            // Lot number
            if (_lotNumber.Length <= 8 && !_lotNumberRegex.IsMatch(_lotNumber))
                return false;

            // A nine-character lot never matches the one-letter pattern as a whole, so for that
            // length this block always runs and only the ninth character, uppercased, is tested:
            // "12345678b" yields "B" and passes, "123456789" yields "9" and fails.
            if (_lotNumber.Length == 9 && !_lotLetterRegex.IsMatch(_lotNumber))
            {
                // upper case the last letter. If that fails it is invalid. 
                string lotLetter = _lotNumber.Substring(8, 1).ToUpper();
                if (!_lotLetterRegex.IsMatch(lotLetter))
                    return false; 
            }

            // The ten-character check above keeps both Substring calls in range: "123456-100"
            // splits into "123456" and "-100" and passes, while "123456-200" fails on the suffix.
            string catalogDigits = _partNumber.Substring(0, 6);
            string catalogSuffix = _partNumber.Substring(6, 4);
            if (!_partNumberRegex.IsMatch(catalogDigits))
                return false;
            if (catalogSuffix != "-100")
                return false;

            return true; 
        }
        /// <summary>
        /// Runs the cache check on the entered values and handles four outcomes; only Success
        /// leaves the dialog, and each error branch keeps it open with HasError set.
        /// </summary>
        public void ExecuteApplyCommand(object arg)
        {
            KitUsageResult result = KitBarcodeService.CanUseKit(_partNumber, _lotNumber, _SWID); 
            if(result == KitUsageResult.Success)
            {
                // Build the applied entered or scanned barcode message
                KitBarcodeApplyArgs eventArgs = new KitBarcodeApplyArgs(AssayGuid, _partNumber + " " + _lotNumber, _SWID, true);

                // Publish the message
                EventAggregator.GetEvent<KitBarcodeApplyEvent>().Publish(eventArgs);

                // The event above carries true only from this path, while Apply2 and Cancel send
                // false; the dialog is closed before ContinueAssay(1) resumes the assay, the same
                // order those two commands use.
                ExecuteCloseWidgetDialog(null);
                ServiceProxy.ContinueAssay(1);

                TraceHelper.WriteInfo("ExecuteApplyCommand; Kit Validation successful. ", (_partNumber + " " + _lotNumber + " " + _SWID));
                // Written only on success; the failure branches write trace lines but no audit
                // entry.
                ServiceProxy.AddEntryToAuditLog(Infrastructure.Diagnostics.AuditLogEntryType.KitBarcode, ("KitBarcodeService Validating kit: " + _partNumber + " " + _lotNumber + " " + _SWID));
            }
            else if(result == KitUsageResult.UsageLimitExceeded)
            {
                // All three Valid* flags go false, so a following Clear sets the part number to
                // "?" and empties the lot and SW ID.
                HasError = true;
                ValidLotNumber = false;
                ValidPartNumber = false;
                ValidSWID = false;
                Title = "Max Usage Limit Reached";
                ScanMessage = "This kit has reached it's maximum usage limit. Please re-enter a barcode from a new qualifying kit box.";
                ApplyVisible = false;

                TraceHelper.WriteInfo("ExecuteApplyCommand; Kit Validation failed. ", (_partNumber + " " + _lotNumber + " " + _SWID));
            }
            else if(result == KitUsageResult.UnknownKit)
            {
                HasError = true;
                Title = "Assay Kit Not Found"; 
                ValidLotNumber = false;
                ValidPartNumber = false;
                ValidSWID = false;

                // Only the product name in the message changes: XFp24 and XFp8 get the Pro
                // wording, FlexA and FlexMini the Flex wording, and any other instrument type the
                // XFe wording.
                if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XFp24 || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.XFp8)
                {
                    ScanMessage = "We do not recognize the kit information entered. It is possible that you are entering a newer assay kit type that is not recognized in this version of XF Pro Controller software.";
                }
                else if (ServiceProxy.CurrentInstrumentType == InstrumentTypeID.FlexA || ServiceProxy.CurrentInstrumentType == InstrumentTypeID.FlexMini)
                {
                    ScanMessage = "We do not recognize the kit information entered. It is possible that you are entering a newer assay kit type that is not recognized in this version of XF Flex Controller software.";
                }
                else
                {
                   ScanMessage = "We do not recognize the kit information entered. It is possible that you are entering a newer assay kit type that is not recognized in this version of XFe Controller software.";
                }
                ScanMessage2 = "If you want to apply this assay kit information to your result file, press Apply.";

                // The one Apply outcome that sets ApplyVisible true, with ScanMessage2 pointing
                // the user to Apply for a kit the cache does not recognise.
                ApplyVisible = true;

                TraceHelper.WriteInfo("ExecuteApplyCommand; Kit Validation Unknown kit. ", (_partNumber + " " + _lotNumber + " " + _SWID));
            }
            else if(result == KitUsageResult.InvalidSWID)
            {
                // Only ValidSWID is cleared here; which field Clear resets still depends on the
                // part and lot flags, which it tests first.
                HasError = true;                
                Title = "Invalid SW #";
                ValidSWID = false;
                ScanMessage = "The SW # that was entered does not match what was previously recorded for this kit barcode.";
                if (_barcodeConnected)
                    ScanMessage2 = "Please use the barcode wand to scan the barcode again or re-enter the SW # from the kit box.";
                else
                    ScanMessage2 = "Please re-enter the SW # from the kit box.";

                ApplyVisible = false;

                TraceHelper.WriteInfo("ExecuteApplyCommand; Kit Validation Failed. Invalid SW # ", (_partNumber + " " + _lotNumber + " " + _SWID));
            }
        }
        #endregion
        #region "Apply2 Button"
        public RelayCommand Apply2Command { get; private set; }
        /// <summary>
        /// Always true, so this command can run whatever the field contents are.
        /// </summary>
        public bool CanApply2Command(object arg)
        {           
           return true; 
        }
        /// <summary>
        /// Publishes the current part, lot and SW ID with the flag false, closes the dialog and
        /// continues the assay; nothing here depends on validation.
        /// </summary>
        public void ExecuteApply2Command(object arg)
        {
            KitUsageResult result = KitBarcodeService.CanUseKit(_partNumber, _lotNumber, _SWID); 

            KitBarcodeApplyArgs eventArgs = new KitBarcodeApplyArgs(AssayGuid, _partNumber + " " + _lotNumber, _SWID, false);
            EventAggregator.GetEvent<KitBarcodeApplyEvent>().Publish(eventArgs);

            ExecuteCloseWidgetDialog(null);
            ServiceProxy.ContinueAssay(1);
        }
        #endregion
        #region "Cancel Button"
        public RelayCommand CancelCommand { get; private set; }
        public bool CanCancel(object arg)
        {
            return true;
        }
        /// <summary>
        /// Publishes an event for AssayGuid with an empty barcode and SW ID and the flag false,
        /// then closes the dialog and continues the assay; it does not stop the assay.
        /// </summary>
        public void ExecuteCancelCommand(object arg)
        {
            KitBarcodeApplyArgs eventArgs = new KitBarcodeApplyArgs(AssayGuid, "", "", false);
            EventAggregator.GetEvent<KitBarcodeApplyEvent>().Publish(eventArgs);
            
            ExecuteCloseWidgetDialog(null);
            ServiceProxy.ContinueAssay(1); 
        }
        #endregion
        #region "Clear Button"
        public RelayCommand ClearCommand { get; private set; }
        public bool CanClear(object arg)
        {
            return true;
        }
        /// <summary>
        /// Resets only the first invalid field in the order part, lot, SW ID, setting it to "?" and
        /// emptying the other two; when all three flags are true no field changes. Example: with
        /// ValidPartNumber and ValidLotNumber true and ValidSWID false, SWID becomes "?" and the
        /// part and lot are emptied.
        /// </summary>
        public void ExecuteClearCommand(object arg)
        {
            if(!ValidPartNumber)
            {
                PartNumber = "?";
                LotNumber = string.Empty;
                SWID = string.Empty;
                
            }
            else if(!ValidLotNumber)
            {                
                PartNumber = string.Empty; 
                LotNumber = "?";
                SWID = string.Empty; 
            }       
            else if(!ValidSWID)
            {                
                PartNumber = string.Empty;
                LotNumber = string.Empty; 
                SWID = "?";
            }
            // Whichever branch ran, the error state and title are reset here, so the scan handler
            // accepts barcodes again.
            HasError = false; 
            Title = "Scan Barcode";
            if (_barcodeConnected)
                ScanMessage = "Using the wand, scan the barcode on the outside of the Assay Kit Box to auto - fill the Catalog Number and Lot Number or manually enter them below. Then manually type the SW ID from the Assay Kit Box below.";
            else
                ScanMessage = "Connect the barcode wand to the XF Controller and scan the barcode on the outside of the Assay Kit Box to auto - fill the Catalog Number and Lot Number or manually enter them below. Then manually type the SW ID from the Assay Kit Box below.";
            ApplyVisible = false; 
        }
        #endregion

        /// <summary>
        /// Runs on the UI thread as subscribed in Initialize; connect and disconnect events only
        /// update the wand flag and the instructions.
        /// </summary>
        private void OnBarcodeEvent(BarcodeEventArgs barcodeEventArgs)
        {
            switch (barcodeEventArgs.EventType)
            {
                case BarcodeEventType.BarcodeScannerConnected:
                    _barcodeConnected = true;
                    ScanMessage = "Using the wand, scan the barcode on the outside of the Assay Kit Box to auto - fill the Catalog Number and Lot Number or manually enter them below." +
                        "Then manually type the SW ID from the Assay Kit Box below.";
                    break;
                case BarcodeEventType.BarcodeScannerDisconnected:
                    _barcodeConnected = false;
                    ScanMessage = "Connect the barcode wand to the XF Controller and scan the barcode on the outside of the Assay Kit Box to auto - fill the Catalog Number and Lot Number or manually enter them below." +
                        "Then manually type the SW ID from the Assay Kit Box below.";
                    break; 
                case BarcodeEventType.KitBarcodeScanned:
                    // A scan is dropped while an error is shown, so the user must press Clear
                    // before the next scan fills the fields.
                    if (HasError) return; 
                    string barcode = barcodeEventArgs.Barcode;
                    
                    PartNumber = BarcodeDecoder.KitPartNumberFromKitBarcode(barcode);
                    LotNumber = BarcodeDecoder.KitLotNumberFromKitBarcode(barcode);
                    // swid is always empty here, so every scan sets SWID to the "?" placeholder
                    // for the user to type over.
                    string swid = "";  // swid removed from back of kit box.

                    if(swid.Length == 0)
                        SWID = "?";
                    else
                        SWID = swid;
                    break; 
            }
        }

        /// <summary>
        /// Pre-fills the dialog from a "guid:barcode" string and runs the cache check at once,
        /// showing the same error states as Apply but never publishing or continuing; on Success
        /// the filled fields are left for the user to apply. Input without ':' is ignored, and an
        /// empty barcode part stops right after AssayGuid is set.
        /// </summary>
        public void Fill(string info)
        {
            if (!info.Contains(":"))
                return;
            // Only the first two ':'-separated parts are used: "abc:KIT:X" gives AssayGuid "abc"
            // and barcode "KIT".
            AssayGuid = (info.Split(':'))[0];
            string barcode = (info.Split(':'))[1]; 
            if (barcode.Length == 0)
                return;
            string str;
            // The kit barcode part is 19 or 20 characters long, and the SW # follows after the "@"
            // separator. If position 19 is "@", the kit part is characters 0-18; otherwise it is
            // 0-19 and the separator is at position 20. A barcode shorter than 20 characters is
            // all kit part, with no SW #.
            if (barcode.Length < 20)
                str = barcode;
            else if (barcode.Substring(19, 1) == "@")
            {
                // With a 24-character barcode and '@' at index 19, the kit part is the first 19
                // characters and SWID the last four. A barcode under 20 characters leaves SWID at
                // its previous value.
                str = barcode.Substring(0, 19);
                SWID = barcode.Substring(20, barcode.Length - 20);
            }
            else
            {
                str = barcode.Substring(0, 20);
                // A 20- or 21-character barcode yields an empty SWID; a 23-character one yields
                // the two characters at indexes 21 and 22.
                SWID = barcode.Length > 21 ? barcode.Substring(21, barcode.Length - 21) : string.Empty;
            } 
            PartNumber = BarcodeDecoder.KitPartNumberFromKitBarcode(str);
            LotNumber = BarcodeDecoder.KitLotNumberFromKitBarcode(str);
            // Checks the decoded part and lot with the current SWID; unlike ExecuteApplyCommand,
            // no trace lines are written and Success changes nothing further.
            KitUsageResult result = KitBarcodeService.CanUseKit(_partNumber, _lotNumber, _SWID); 
            if(result == KitUsageResult.UsageLimitExceeded)
            {
                HasError = true;
                ValidLotNumber = false;
                ValidPartNumber = false;
                ValidSWID = false;
                Title = "Max Usage Limit Reached";
                ScanMessage = "This kit has reached it's maximum usage limit. Please re-enter a barcode from a new qualifying kit box.";
                ApplyVisible = false;
            }
            else if(result == KitUsageResult.UnknownKit)
            {
                HasError = true;
                Title = "Assay Kit Not Found"; 
                ValidLotNumber = false;
                ValidPartNumber = false;
                ValidSWID = false;
                // This wording does not vary with the instrument type, unlike the Apply path.
                ScanMessage = "We don't recognize the kit information you have entered. It is possible that you are entering a newer assay type that is not recognized by this version of XF Pro.";
                ScanMessage2 = "If you want to apply it to the assay anyway, it may be validated in the Seahorse Analytics web application. do you want to apply it to the assay anyway or use a different number?";

                ApplyVisible = true;
            }
            else if(result == KitUsageResult.InvalidSWID)
            {
                HasError = true;                
                Title = "Invalid SW #";
                ValidSWID = false;
                ScanMessage = "The SW # that was entered does not match what was previously recorded for this kit barcode.";
                if (_barcodeConnected)
                    ScanMessage2 = "Please use the barcode wand to scan the barcode again or re-enter the SWID from the kit box.";
                else
                    ScanMessage2 = "Please re-enter the SWID from the kit box.";

                ApplyVisible = false;
            }
        }
    }

}
