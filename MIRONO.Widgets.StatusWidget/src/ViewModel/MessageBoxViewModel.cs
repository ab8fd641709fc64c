/*
 * Runs a modal client-attention dialog with up to three answer buttons, an optional countdown and
 * an optional auto-accept delay, and passes each answer on to ServiceProxy. The caller sets the
 * texts, images, button flags and one of DisplayTimer, DisplayTimer2 or DisplayMaxTime, which
 * starts a System.Timers.Timer whose Elapsed handlers run on pool threads. Those handlers update
 * Description every second and, when time runs out, call the negative or positive answer method
 * themselves. Each answer stops the timer, sets IsConfirmed, either calls ContinueAssay or
 * CancelAssay (assay dialogs) or just resets IsAssayDialog to true, and closes the dialog. All
 * three countdowns share the single _timer field, and TimerId records which handler is attached to
 * it.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq.Expressions;
using System.Windows;
using System.Timers;

using Microsoft.Practices.Prism.Events;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Widgets.StatusWidget.Properties;

namespace MIRONO.Widgets.StatusWidget.ViewModel
{
	public class MessageBoxViewModel : WidgetViewModelBase<IMessageBoxWindow>
	{
		/// <summary>
		/// Stores the status before building the commands, then sets the defaults the view binds
		/// to: one visible OK button, both countdown flags off, a 15 and a 10 minute countdown
		/// length, and the auto-accept delay at -1.
		/// </summary>
		public MessageBoxViewModel(ClientAttentionRequest status)
			: base()
		{
            this.Status = status;

			this.PositiveResponseCommand = new RelayCommand(this.ExecutePositiveResponse, this.CanPositiveResponse);
            this.Positive2ResponseCommand = new RelayCommand(this.ExecutePositive2Response, this.CanPositive2Response);
            this.NegativeResponseCommand = new RelayCommand(this.ExecuteNegativeResponse, this.CanNegativeResponse);
            this.PositiveButtonLabel = Resources.OkButtonLabel;
            this.Positive2ButtonLabel = Resources.OkButtonLabel;
            this.NegativeButtonLabel = Resources.CancelAssayButtonLabel;
            this.IsNegativeButtonVisible = false;
            this.IsPositiveButtonVisible = true;
            this.IsPositive2ButtonVisible = false;
            // These are written to the fields, so the DisplayTimer and DisplayTimer2 setters and
            // their timer start-up code are bypassed during construction.
            this._displayTimer = false;
            this._displayTimer2 = false;

			base.IsModal = true;
            this._creationTime = DateTime.Now;
            // _displayTime is the time elapsed since creation, so it starts at about zero. The
            // tick handlers recompute it each second and use its minute part to publish
            // ProtocolIsInterruptedEvent.
            this._displayTime = DateTime.Now - _creationTime;

            // OnTimer counts _displayTime1 down from 15 minutes and reloads it with 10 minutes for
            // its warning phase. OnTimer2 counts _displayTime2 down from 10 minutes.
            this._displayTime1 = TimeSpan.FromMinutes(15);
            this._displayTime2 = TimeSpan.FromMinutes(10);
            this._timer = null;
            this._descriptionWarning = false;
            this._forceCancel = false;
            // This goes to the field because the DisplayMaxTime setter creates a timer, and
            // System.Timers.Timer rejects an interval of zero or less, such as -1.
            this._displayMaxTime = -1;

            this.DisplayTechSupport = false;
            this.DisplayTechSupportLink = false;
            
            // Clears the proxy flag that every cancelling negative answer sets to true, so after
            // this dialog the flag shows only whether this one was declined.
            this.ServiceProxy.NegativeResponseToActionMessage = false;
		}

		public override string Name
		{
			get { return string.Empty; }
		}

        /// <summary>
        /// The field is static, so all instances share one value. Because each constructor resets
        /// it to false, a value set on one dialog is lost once another dialog is created.
        /// </summary>
        private static bool _displayTechSupport;
        public bool DisplayTechSupport
        {
            get { return _displayTechSupport; }
            set
            {
                _displayTechSupport = value;
                this.RaisePropertyChanged(() => this.DisplayTechSupport);
            }
        }
        private static bool _displayTechSupportLink;
        public bool DisplayTechSupportLink
        {
            get { return _displayTechSupportLink; }
            set
            {
                _displayTechSupportLink = value;
                this.RaisePropertyChanged(() => this.DisplayTechSupportLink);
            }
        }

        /// <summary>
        /// Starts as true. When both this and DisplayTechSupportLink are true, a negative answer
        /// that cancels also publishes DisplayHelpEvent.
        /// </summary>
        private bool _displayHelpOnCancel = true;
		public bool DisplayHelpOnCancel
		{
			get { return _displayHelpOnCancel; }
			set
			{
				_displayHelpOnCancel = value;
				this.RaisePropertyChanged(() => this.DisplayHelpOnCancel);
			}
		}

        private ClientAttentionRequest _status;
        public ClientAttentionRequest Status
        {
            get { return _status; }
            set
            {
                if (_status != value)
                {
                    _status = value;
                    this.RaisePropertyChanged(() => this.Status);
                }
            }
        }

        private long _displayMaxTime;
        /// <summary>
        /// The value is an interval in milliseconds and must be above zero. Setting it starts an
        /// auto-accept: after that delay OnTimer3 calls ExecutePositiveResponse, which stops the
        /// timer. For example, 30000 answers the dialog positively after 30 seconds unless the user
        /// answers first. The setter replaces _timer and TimerId.
        /// </summary>
        public long DisplayMaxTime
        {
            get { return this._displayMaxTime; }
            set
            {
                _displayMaxTime = value;
                this.TimerId = 3;
                _timer = new Timer(_displayMaxTime);
                _timer.Elapsed += new ElapsedEventHandler(OnTimer3);
                _timer.Start();
            }
        }

        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                if (_title != value)
                {
                    _title = value;
                    this.RaisePropertyChanged(() => this.Title);
                }
            }
        }

        private string _icon;
        public string Icon
        {
            get { return _icon; }
            set
            {
                if (_icon != value)
                {
                    _icon = value;
                    this.RaisePropertyChanged(() => this.Icon);
                }
            }
        }

        private string _description;
        public string Description
        {
            get { return _description; }
            set
            {
                if (_description != value)
                {
                    _description = value;
                    this.RaisePropertyChanged(() => this.Description);
                }
            }
        }

        private string _description1;
        public string Description1
        {
            get { return _description1; }
            set
            {
                if (_description1 != value)
                {
                    _description1 = value;
                    this.RaisePropertyChanged(() => this.Description1);
                }
            }
        }
   
        private bool _displayTimer;

        public bool DisplayTimer
        {
            get
            {
                return _displayTimer;
            }
            set
            {
                // Assigning the current value again does nothing, so the same countdown is not
                // started twice.
                if (value == _displayTimer)
                    return;

                _displayTimer = value;

                // Setting this to false after it was true stops the running countdown instead of
                // starting another one.
                if (!value)
                {
                    if (TimerId == 1) StopTimer();
                    return;
                }

                // TimerId has to be set here so that StopTimer can later detach OnTimer, the
                // handler attached below.
                TimerId = 1;
                _timer = new Timer(1000);
                _timer.Elapsed += new ElapsedEventHandler(OnTimer);
                _timer.Start();
                // This text is shown until the first tick, which replaces it with the remaining
                // time as HH:mm:ss.
                Description = _displayTime.ToString();
                // The Description setter only raises when the text changes, so this extra raise
                // refreshes the view even when the text is unchanged.
                this.RaisePropertyChanged(() => this.Description);
            }
        }
      
        private bool _displayTimer2;

        public bool DisplayTimer2
        {
            get
            {
                return _displayTimer2;
            }
            set
            {
                if (value == _displayTimer2) return;
                _displayTimer2 = value;
                // As with DisplayTimer, setting this back to false stops the running countdown.
                if (!value)
                {
                    if (TimerId == 2) StopTimer();
                    return;
                }
                // Same start-up as DisplayTimer, but with TimerId 2 and the single-phase OnTimer2
                // countdown.
                TimerId = 2;
                _timer = new Timer(1000);
                _timer.Elapsed += new ElapsedEventHandler(OnTimer2);
                _timer.Start();
                // _displayTime2 still holds its full 10 minutes here, so the first text is
                // 00:10:00 until the first tick.
                Description = _displayTime2.ToString();
                this.RaisePropertyChanged(() => this.Description);
            }
        }

        private bool _descriptionWarning;
        public bool DescriptionWarning
        {
            get { return _descriptionWarning; }
            set
            {
                if (_descriptionWarning != value)
                {
                    _descriptionWarning = value;
                    this.RaisePropertyChanged(() => this.DescriptionWarning);
                }
            }
        }

        private string _extraDescription;
        public string ExtraDescription
        {
            get { return _extraDescription; }
            set
            {
                if (_extraDescription != value)
                {
                    _extraDescription = value;
                    this.RaisePropertyChanged(() => this.ExtraDescription);
                }
            }
        }

        private string _positiveButtonLabel;
        public string PositiveButtonLabel
        {
            get { return _positiveButtonLabel; }
            set
            {
                if (_positiveButtonLabel != value)
                {
                    _positiveButtonLabel = value;
                    this.RaisePropertyChanged(() => this.PositiveButtonLabel);
                }
            }
        }

        private string _positive2ButtonLabel;
        public string Positive2ButtonLabel
        {
            get { return _positive2ButtonLabel; }
            set
            {
                if (_positive2ButtonLabel != value)
                {
                    _positive2ButtonLabel = value;
                    this.RaisePropertyChanged(() => this.Positive2ButtonLabel);
                }
            }
        }

        private string _negativeButtonLabel;
        public string NegativeButtonLabel
        {
            get { return _negativeButtonLabel; }
            set
            {
                if (_negativeButtonLabel != value)
                {
                    _negativeButtonLabel = value;
                    this.RaisePropertyChanged(() => this.NegativeButtonLabel);
                }
            }
        }

        private bool _isNegativeButtonVisible;
        public bool IsNegativeButtonVisible
        {
            get { return _isNegativeButtonVisible; }
            set
            {
                if (_isNegativeButtonVisible != value)
                {
                    _isNegativeButtonVisible = value;
                    this.RaisePropertyChanged(() => this.IsNegativeButtonVisible);
                }
            }
        }

        private bool _isPositiveButtonVisible;
        public bool IsPositiveButtonVisible
        {
            get { return _isPositiveButtonVisible; }
            set
            {
                if (_isPositiveButtonVisible != value)
                {
                    _isPositiveButtonVisible = value;
                    this.RaisePropertyChanged(() => this.IsPositiveButtonVisible);
                }
            }
        }

        private bool _isPositive2ButtonVisible;
        public bool IsPositive2ButtonVisible
        {
            get { return _isPositive2ButtonVisible; }
            set
            {
                if (_isPositive2ButtonVisible != value)
                {
                    _isPositive2ButtonVisible = value;
                    this.RaisePropertyChanged(() => this.IsPositive2ButtonVisible);
                }
            }
        }

        /// <summary>
        /// Stays null until an answer is given. Both positive answers set it to true. A negative
        /// answer sets it to false before any confirmation question, so it stays false even if the
        /// user then declines to cancel.
        /// </summary>
        private bool? _isConfirmed;
        public bool? IsConfirmed
        {
            get { return _isConfirmed; }
            set
            {
                if (_isConfirmed != value)
                {
                    _isConfirmed = value;
                    this.RaisePropertyChanged(() => this.IsConfirmed);
                }
            }
        }

        /// <summary>
        /// When true, answers are sent to ServiceProxy. When false, an answer only closes the
        /// dialog and sets this back to true. The setter raises no change notification.
        /// </summary>
        private bool _isAssayDialog = true;
        public bool IsAssayDialog
        {
            get
            {
                return _isAssayDialog;
            }
            set
            {
                _isAssayDialog = value;
            }
        }

        private string _image1Name;
        public string Image1Name
        {
            get { return _image1Name; }
            set
            {
                if (_image1Name != value)
                {
                    _image1Name = value;
                    this.RaisePropertyChanged(() => this.Image1Name);
                }
            }
        }
        
        private string _image2Name;
        public string Image2Name
        {
            get { return _image2Name; }
            set
            {
                if (_image2Name != value)
                {
                    _image2Name = value;
                    this.RaisePropertyChanged(() => this.Image2Name);
                }
            }
        }

        /// <summary>
        /// Re-queries CanExecute on all three answer commands after the base class updates its own
        /// commands.
        /// </summary>
        protected override void UpdateCommands()
        {
            base.UpdateCommands();
            this.PositiveResponseCommand.OnCanExecuteChanged();
            this.Positive2ResponseCommand.OnCanExecuteChanged();
            this.NegativeResponseCommand.OnCanExecuteChanged();
        }

        #region Positive2 Command

        /// <summary>
        /// Gets the Positive2ResponseCommand.
        /// </summary>
        public RelayCommand Positive2ResponseCommand { get; private set; }

        /// <summary>
        /// Method to check whether the Positive2ResponseCommand command may execute.
        /// </summary>
        /// <returns></returns>
        public virtual bool CanPositive2Response(object arg)
        {
            bool result = false;
            try
            {
                // Nothing in the try block can throw, so this method always returns true.
                result = true;
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }

            return result;
        }

        /// <summary>
        /// Stops and disposes the countdown, detaching the handler that matches TimerId, so that a
        /// tick still queued cannot answer the dialog a second time.
        /// </summary>
        private void StopTimer()
        {
            // Does nothing when no countdown has been started yet.
            if (_timer == null) return;
            switch (TimerId)
            {
                // Removing a new delegate built from the same method works, because delegate
                // removal matches on target and method.
                case 1: _timer.Elapsed -= new ElapsedEventHandler(OnTimer); break;
                case 2: _timer.Elapsed -= new ElapsedEventHandler(OnTimer2); break;
                case 3: _timer.Elapsed -= new ElapsedEventHandler(OnTimer3); break;
            }
            _timer.Stop();
            _timer.Dispose();
        }

        /// <summary>
        /// Handler to execute the second positive response with regards to the client attention message.
        /// </summary>
        /// <param name="arg"></param>
        public virtual void ExecutePositive2Response(object arg)
        {
            try
            {
                // The timer is stopped first so that a countdown tick cannot force a negative
                // answer after this positive one.
                StopTimer();

                TraceHelper.WriteInfo("ExecutePositive2Response;");
                this.IsConfirmed = true;

                if (IsAssayDialog)
                {
                    // The only difference between the two positive answers is the argument: this
                    // one passes 1 and ExecutePositiveResponse passes 0.
                    this.ServiceProxy.ContinueAssay(1);
                }
                else
                {
                    IsAssayDialog = true;
                }

                ExecuteCloseWidgetDialog(null);
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        #endregion

        #region Positive Command

        /// <summary>
        /// Gets the PositiveResponseCommand.
        /// </summary>
        public RelayCommand PositiveResponseCommand { get; private set; }

        /// <summary>
        /// Method to check whether the PositiveResponseCommand command may execute.
        /// </summary>
        /// <returns></returns>
        public virtual bool CanPositiveResponse(object arg)
        {
            bool result = false;
            try
            {
                result = true;
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }

            return result;
        }

        /// <summary>
        /// Handler to execute the Positive response with regards to the client attention message.
        /// </summary>
        /// <param name="arg"></param>
        public virtual void ExecutePositiveResponse(object arg)
        {
            try
            {
                // OnTimer3 calls this method from a pool thread. In that case the call is
                // re-posted to the WPF dispatcher and this pass returns, and the re-posted call
                // gets past this check on the UI thread.
                if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => { ExecutePositiveResponse(arg); }));
                    return;
                }

                // Stops and disposes whatever timer is current, but unlike StopTimer it leaves the
                // handler attached.
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Dispose();
                }

                TraceHelper.WriteInfo("ExecutePositiveResponse;");
                this.IsConfirmed = true;

                if (IsAssayDialog)
                {
                    this.ServiceProxy.ContinueAssay(0);
                }
                else
                {
                    IsAssayDialog = true;
                }

                ExecuteCloseWidgetDialog(null);
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        #endregion

        #region Negative Command

        /// <summary>
        /// Gets the NegativeResponseCommand.
        /// </summary>
        public RelayCommand NegativeResponseCommand { get; private set; }

        /// <summary>
        /// Method to check whether the NegativeResponseCommand command may execute.
        /// </summary>
        /// <returns></returns>
        public virtual bool CanNegativeResponse(object arg)
        {
            bool result = false;
            try
            {
                result = true;
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }

            return result;
        }

        /// <summary>
        /// Handler to execute the negative response with regards to the client attention message.
        /// </summary>
        /// <param name="arg"></param>
        public virtual void ExecuteNegativeResponse(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteNegativeResponse;");
                this.IsConfirmed = false;
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Dispose();
                    
                }
                bool cancelled = false;

                if (IsAssayDialog)
                {
                    // Asks for confirmation only when the positive button is visible, a protocol
                    // is running and the call was not forced by a countdown. A forced call or a
                    // single-button dialog cancels at once.
                    if (this.IsPositiveButtonVisible == true && ServiceProxy.IsProtocolRunning && !_forceCancel)
                    {
                        // Question returns a nullable bool, so a dismissed question counts as No.
                        // On No, cancelled stays false and the dialog stays open, with its timer
                        // already stopped.
                        if (this.DialogService.Question("Cancel Assay", "Are you sure you want to cancel the Assay?", "Cancel Assay", "No") == true)
                        {
                            this.ServiceProxy.CancelAssay();
                            cancelled = true;
                            this.ServiceProxy.NegativeResponseToActionMessage = true;
                        }
                    }
                    else
                    {
                        this.ServiceProxy.CancelAssay();
                        cancelled = true;
                        this.ServiceProxy.NegativeResponseToActionMessage = true;
                    }
                }
                else
                {
                    // A non-assay dialog does not contact the assay, but still counts as
                    // cancelled, so it closes and may still raise the help event below.
                    IsAssayDialog = true;
                    cancelled = true;
                    this.ServiceProxy.NegativeResponseToActionMessage = true;
                }

                
                if (cancelled)
                {
                    // Help is shown only if it was asked for on this dialog and the tech support
                    // link flag, shared by all instances, is on.
                    if (DisplayHelpOnCancel && DisplayTechSupportLink)
                    {
                        this.EventAggregator.GetEvent<DisplayHelpEvent>().Publish(0);
                    }

                    ExecuteCloseWidgetDialog(null);
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        #endregion

        #region Timer
        
        /// <summary>
        /// 1 means OnTimer, 2 means OnTimer2, 3 means OnTimer3 and -1 means no countdown. StopTimer
        /// uses it to pick which handler to detach.
        /// </summary>
        private int TimerId = -1;

        /// <summary>
        /// Runs a two-phase countdown once a second. Each tick takes one second off _displayTime1
        /// and shows the rest, so 15:00 becomes 00:14:59 after the first tick. The first time it
        /// reaches zero, it turns on the warning, sets Status to ERR_PROTOCOLABORT and reloads 10
        /// minutes. The second time it reaches zero, it forces a negative answer, about 25 minutes
        /// after the start.
        /// </summary>
        private void OnTimer(object sender, EventArgs e)
        {
            try
            {
                // The minute part is read before _displayTime is recomputed. For example, if
                // elapsed time goes from 0:59.6 to 1:00.6, the minute part goes from 0 to 1 and
                // the event below is published. This happens about once per elapsed minute.
                int previousMinutes = this._displayTime.Minutes;

                _displayTime1 -= TimeSpan.FromSeconds(1);
                _displayTime = DateTime.Now - _creationTime;

                // Building a DateTime from the span's ticks formats it like a clock time, which
                // works for spans from zero up to less than a day, such as these 15 or 10 minute
                // spans.
                Description = new DateTime(_displayTime1.Ticks).ToString("HH:mm:ss");
                // Whole seconds are taken off whole minutes, so the span reaches exactly zero and
                // the test fires on that tick.
                if (_displayTime1.TotalMinutes <= 0 && !DescriptionWarning)
                {
                    DescriptionWarning = true;
                    Status = ClientAttentionRequest.ERR_PROTOCOLABORT;
                    _displayTime1 = TimeSpan.FromMinutes(10);
                }
                else if (_displayTime1.TotalMinutes <= 0 && DescriptionWarning)
                {
                    // _forceCancel makes ExecuteNegativeResponse cancel without asking for
                    // confirmation. The return skips the minute check once the dialog is answered.
                    this._forceCancel = true;
                    ExecuteNegativeResponse(null);
                    return;
                }

                if (_displayTime.Minutes > previousMinutes)
                {
                    this.EventAggregator.GetEvent<ProtocolIsInterruptedEvent>().Publish(new ProtocolIsInterruptedEventArgs { TimeDelta = 1 });
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        private TimeSpan _displayTime1;

        /// <summary>
        /// A single-phase version of OnTimer: it counts _displayTime2 down from 10 minutes,
        /// publishes the same per-minute event, and forces a negative answer when the count reaches
        /// zero.
        /// </summary>
        private void OnTimer2(object sender, EventArgs e)
        {
            try
            {
                int previousMinutes = this._displayTime.Minutes;

                _displayTime = DateTime.Now - _creationTime;
                _displayTime2 -= TimeSpan.FromSeconds(1);

                Description = new DateTime(_displayTime2.Ticks).ToString("HH:mm:ss");
                
                if (_displayTime2.TotalMinutes <= 0)
                {
                    this._forceCancel = true;
                    ExecuteNegativeResponse(null);
                    return;
                }

                if (_displayTime.Minutes > previousMinutes)
                {
                    this.EventAggregator.GetEvent<ProtocolIsInterruptedEvent>().Publish(new ProtocolIsInterruptedEventArgs { TimeDelta = 1 });
                }
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        private TimeSpan _displayTime2;
        /// <summary>
        /// Raised once DisplayMaxTime milliseconds have passed. It answers positively, and that
        /// answer marshals itself onto the UI thread.
        /// </summary>
        private void OnTimer3(object sender, EventArgs e)
        {
            try
            {
                ExecutePositiveResponse(null);
            }
            catch (Exception exception)
            {
                ExceptionHelper.HandleException(exception);
            }
        }

        private DateTime _creationTime;
        private TimeSpan _displayTime;
        /// <summary>
        /// One timer is shared by all three countdowns. Starting a new one overwrites this
        /// reference, and TimerId shows which handler is attached to it.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Set only by the countdown handlers just before they force a negative answer, so the
        /// confirmation question is skipped.
        /// </summary>
        private bool _forceCancel;    
        #endregion
    }
}
