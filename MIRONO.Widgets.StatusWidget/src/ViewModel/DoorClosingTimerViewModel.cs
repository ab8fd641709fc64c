using System;
using System.Timers;

using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;
using MIRONO.Widgets.StatusWidget.Properties;

namespace MIRONO.Widgets.StatusWidget.ViewModel
{
    /// <summary>
    /// The door is about to close: shows the seconds left and closes itself when they run out.
    /// </summary>
    public class DoorClosingTimerViewModel : WidgetViewModelBase<IDoorClosingTimerWindow>
    {
        /// <summary>
        /// The door closes within 15 seconds (see DoorClosingWaitMessage).
        /// </summary>
        private const int DoorClosingSeconds = 15;

        private readonly Timer _timer;
        private int _secondsLeft;

        public DoorClosingTimerViewModel()
        {
            this.IsModal = true;
            this.Title = Resources.DoorClosingTitle;
            this.Message = Resources.DoorClosingMessage;
            this._secondsLeft = DoorClosingSeconds;
            this._timer = new Timer(1000);
            this._timer.Elapsed += this.OnTimer;
            this._timer.Start();
        }

        public override string Name
        {
            get { return string.Empty; }
        }

        public string Title { get; private set; }

        public string Message { get; private set; }

        public int SecondsLeft
        {
            get { return this._secondsLeft; }
        }

        /// <summary>
        /// Counts one second down; at zero the timer stops and the window is closed. The tick
        /// arrives on a timer thread and is re-posted to the UI thread, which owns the window.
        /// </summary>
        private void OnTimer(object sender, ElapsedEventArgs e)
        {
            if (ViewModelBase.NeedInvoke)
            {
                ViewModelBase.BeginInvoke(new Action(() => this.OnTimer(sender, e)));
                return;
            }
            if (this._secondsLeft > 0)
            {
                this._secondsLeft--;
                this.RaisePropertyChanged(() => this.SecondsLeft);
            }
            if (this._secondsLeft == 0)
            {
                this._timer.Stop();
                this.ExecuteCloseWidgetDialog(null);
            }
        }

        public override void Dispose()
        {
            this._timer.Stop();
            this._timer.Dispose();
            base.Dispose();
        }
    }
}
