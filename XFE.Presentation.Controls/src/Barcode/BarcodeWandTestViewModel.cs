/*
 * Drives a modal dialog that checks a barcode wand. The constructor enables the wand through
 * ServiceProxy, subscribes to BarcodeEvent and picks an opening message from the current
 * connection state. Each event first clears the decode flags, then sets Connected, Decoded or
 * DecodedNoMatch and the message text; a read counts as a match only if it equals one fixed
 * expected string. The icon flags are computed from those three values, so each setter also raises
 * change notices for the icons that depend on it. Closing the dialog disables the wand again.
 */
using System;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Diagnostics;
using Microsoft.Practices.Prism.Events;

namespace MIRONO.Presentation.Controls.Barcode
{
    public class BarcodeWandTestViewModel : WidgetViewModelBase<IBarcodeWandTest>
    {
        /// <summary>
        /// The three flags are the only state the icon properties read; the two strings are the
        /// dialog's displayed text.
        /// </summary>
        private bool _connected;
        private bool _decodedNoMatch;
        private bool _decoded;
        private string _messageTitle;
        private string _message;

        public BarcodeWandTestViewModel()
        {
             ResetCommand = new RelayCommand(ExecuteReset, CanReset);
             IsModal = true;
             Decoded = false;
             DecodedNoMatch = false;
             Connected = false;
             if (ServiceProxy.BarcodeWandConnected == true)
             {
                 Connected = true;
             }
             
             // The handler runs on a background thread, not the UI thread, so its property changes
             // and notifications are raised from that thread.
             this.EventAggregator.GetEvent<MIRONO.Infrastructure.Events.BarcodeEvent>().Subscribe(this.OnBarcodeEvent, ThreadOption.BackgroundThread);
             // The wand stays enabled for the dialog's lifetime; ExecuteCloseWidgetDialog turns it
             // off.
             ServiceProxy.BarcodeWandEnabled = true;
             this.MessageTitle = "Barcode Wand Test";
             // These texts match the connect and disconnect events, but the title stays "Barcode
             // Wand Test" here even when not connected, unlike the disconnect event.
             if (this.Connected == true)
             {
                 this.Message = "Use the Barcode wand to scan the barcode displayed below. If you do not receive a decode confirmation, please contact Agilent Cell Analysis Technical Support.";
             }
             else
             {
                 this.Message = "The barcode wand is not connected. Please check the physical connection. If the wand is connected and you are still seeing this message, please contact Agilent Cell Analysis Technical Support.";
             }
             
        }

        public override string Name
        {
            get { return string.Empty; }
        }

        public bool Connected
        {
            get
            {
                return _connected;
            }

            // ErrorIcon and ScanIcon both read Connected, so they are raised here to keep bound
            // views current.
            set
            {
                _connected = value;
                RaisePropertyChanged(() => Connected);
                RaisePropertyChanged(() => ErrorIcon);
                RaisePropertyChanged(() => ScanIcon);
            }
        }

        public bool DecodedNoMatch
        {
            get
            {
                return _decodedNoMatch;
            }

            set
            {
                _decodedNoMatch = value;
                RaisePropertyChanged(() => DecodedNoMatch);
                RaisePropertyChanged(() => ErrorIcon);
                RaisePropertyChanged(() => ScanIcon);
            }
        }

        public bool Decoded
        {
            get
            {
                return _decoded;
            }

            // Decoded drives OKIcon, and ScanIcon through it.
            set
            {
                _decoded = value;
                RaisePropertyChanged(() => Decoded);
                RaisePropertyChanged(() => OKIcon);
                RaisePropertyChanged(() => ScanIcon);
            }
        }

        public bool ErrorIcon
        {
            get
            {
                // True after a mismatched read or whenever the wand is not connected.
                if (DecodedNoMatch || Connected == false)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool OKIcon
        {
            get
            {
                if (Decoded)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool ScanIcon
        {
            get
            {
                // True only when neither other icon shows. For example, Connected true with both
                // decode flags false gives OKIcon false and ErrorIcon false, so ScanIcon is true.
                if (!OKIcon && !ErrorIcon)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public string MessageTitle
        {
            get { return _messageTitle; }
            set
            {
                _messageTitle = value;
                RaisePropertyChanged(() => MessageTitle);
            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                RaisePropertyChanged(() => Message);
            }
        }

        /// <summary>
        /// Adds ResetCommand to the commands refreshed here, so its enabled state is re-queried
        /// along with the base commands.
        /// </summary>
        protected override void UpdateCommands()
        {
            base.UpdateCommands();
            this.ResetCommand.OnCanExecuteChanged();
        }

        public RelayCommand ResetCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Reset is allowed only while the wand is connected; any exception is passed to
        /// ExceptionHelper and the command reports false.
        /// </summary>
        public virtual bool CanReset(object arg)
        {
            bool canExecute = false;
            try
            {
                if (this.Connected == true)
                {
                    canExecute = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return canExecute;
        }
        public virtual void ExecuteReset(object arg)
        {
            try
            {
               // Clearing both flags returns the icons to the scan state when connected; the title
               // and message are left as they were.
               Decoded = false;
               DecodedNoMatch = false;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

        }

        private void OnBarcodeEvent(BarcodeEventArgs barcodeEventArgs)
        {
            // Clearing both flags first means every event, including connect and disconnect,
            // discards the previous result; an event type not listed below leaves them cleared and
            // changes nothing else.
            this.Decoded = false;
            this.DecodedNoMatch = false;

            switch (barcodeEventArgs.EventType)
            {
                case BarcodeEventType.BarcodeWandConnected:
                    this.Connected = true;
                    this.MessageTitle = "Barcode Wand Test";
                    this.Message = "Use the Barcode wand to scan the barcode displayed below. If you do not receive a decode confirmation, please contact Agilent Cell Analysis Technical Support.";
                    break;
                case BarcodeEventType.BarcodeWandDisconnected:
                    this.Connected = false;
                    this.MessageTitle = "Barcode Wand Not Connected";
                    this.Message = "The barcode wand is not connected. Please check the physical connection. If the wand is connected and you are still seeing this message, please contact Agilent Cell Analysis Technical Support.";
                    break;
                case BarcodeEventType.BarcodeRead:
                    // String == compares ordinally and is case-sensitive, so any read not exactly
                    // equal to this value, including one that differs only in spacing or case, is
                    // treated as no match.
                    if (barcodeEventArgs.Barcode == "103015-100 16885650B")
                    {
                        this.Decoded = true;
                        this.MessageTitle = "Barcode Decoded and Matched";
                        this.Message = "The barcode wand test was successful. To perform another barcode wand test press reset, or press done to exit";
                    }
                    else
                    {                     
                        this.DecodedNoMatch = true;
                        this.MessageTitle = "Barcode Not Matched";
                        this.Message = "The barcode was decoded but does not match the on-screen barcode required for this test. Please reset the test and try again.If you still see this message after scanning the on-screen barcode, please contact Agilent Cell Analysis Technical Support.";
                    }
                    break;
            }
        }

        public override void ExecuteCloseWidgetDialog(object arg)
        {
            // The wand is disabled before the base close logic runs.
            ServiceProxy.BarcodeWandEnabled = false;
            base.ExecuteCloseWidgetDialog(arg);
        }
    }
}
