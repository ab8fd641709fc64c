/*
 * Relays the progress of one controller action to an optional LCD and an optional monitoring sink,
 * skipping whichever is null. Callers start with StartActionProgressMode, report steps through
 * either SetActionProgress overload, and finish with EndActionProgressMode, which sends monitoring
 * a Finished status.
 */
using System;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Diagnostics;
using System.Windows.Forms;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Instrument.Controller;


namespace ControllerBase
{
    public class ActionEngine
    {
        private IControllerMonitoring _ControllerMonitoring = null;
        private IControllerLCD _ControllerLCD = null;
        private string _name;
        private bool _active; 

        public ActionEngine(string name, IControllerMonitoring ControllerMonitoring, IControllerLCD ControllerLCD)
        {
            _ControllerMonitoring = ControllerMonitoring;
            _ControllerLCD = ControllerLCD;
            _name = name;
            _active = false;
        }
                
        public IControllerMonitoring ControllerMonitoring
        {
            get { return _ControllerMonitoring; }
        } 
        /// <summary>
        /// Range is passed unchanged to both the LCD progress mode and the Started event.
        /// </summary>
        public void StartActionProgressMode(string Action, int Range)
        {
            TraceHelper.WriteInfo("StartActionProgressMode; Starting: {0}", Action);
            if (_ControllerLCD != null)
                _ControllerLCD.StartProgressMode(Action, Range);
            if (_ControllerMonitoring != null)
                _ControllerMonitoring.doControllerActionActionChange(ControllerActionStatusType.Started, Action, Range, "");
            _active = true; 
        }

        public void SetActionProgress(string Progress, string message)
        {            
            if (_ControllerLCD != null)
                _ControllerLCD.LCDWrite(1, Progress, false); 
            if (_ControllerMonitoring != null)
                _ControllerMonitoring.doControllerActionActionChange(ControllerActionStatusType.Progress, Progress,0, message);
        }

        /// <summary>
        /// The LCD counter is advanced first, so monitoring receives the new position: from 3, the
        /// event carries 4. Without an LCD the position sent is 0.
        /// </summary>
        public void SetActionProgress(string message)
        {
            if (_ControllerLCD != null)
                _ControllerLCD.ProgressPosition++;
            if (_ControllerMonitoring != null)
                _ControllerMonitoring.doControllerActionActionChange(ControllerActionStatusType.Progress, "", _ControllerLCD != null ? _ControllerLCD.ProgressPosition : 0, message);
        }

        public void EndActionProgressMode(bool Success, int errornumber=-1, bool FireEvent = true)
        {
            if (_ControllerLCD!=null)
                _ControllerLCD.EndProgressMode();
            // A failure with error number 26 is traced with the success-style message.
            if (!Success && errornumber != 26 )
                TraceHelper.WriteInfo("EndActionProgressMode; Ending {0} with Error {1}", Success, errornumber); //naar info zetten nu blijkt dat er soms inspecties doorlopen terwijlt dat ere zijn aangestopt. 
            else
                TraceHelper.WriteInfo("EndActionProgressMode; Endin with success {0} {1}",Success, FireEvent);

            // Monitoring receives 1 for success and 0 for failure, paired with the engine name
            // instead of an action text.
            int result = 0; 
            if (Success)
                result = 1;

            // A false FireEvent suppresses only this event; the LCD is still closed and the trace
            // still written.
            if ((_ControllerMonitoring != null) & FireEvent)
                _ControllerMonitoring.doControllerActionActionChange(ControllerActionStatusType.Finished, _name, result, "");
        }
    }
}
