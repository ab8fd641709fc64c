/*
 * Immutable event data for one completed injection: the experiment port and the injection time in
 * minutes, both fixed at construction and exposed read-only through IControllerNewInjectionEvent.
 */
using System;

namespace ControllerBase
{
  public  class ControllerNewInjectionEventArgs : EventArgs,IControllerNewInjectionEvent
    {
        private double _InjectionTime;
        private int _Port;

        public ControllerNewInjectionEventArgs(double InjectionTime, int Port)
        {
            _InjectionTime = InjectionTime;
            _Port = Port;
        }


        #region IControllerNewInjectionEvent Members

        public double InjectionTime
        {
            get { return _InjectionTime; }
        }

        public int Port
        {
            get { return _Port; }
        }

        #endregion
    }
}
