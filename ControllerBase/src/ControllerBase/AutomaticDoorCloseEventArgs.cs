/*
 * Carries the remaining time of an automatic door close as an event payload, set once by the
 * constructor and readable only through TimeLeft.
 */
using System;
using MIRONO.Client.Domain;

namespace ControllerBase
{
    public class AutomaticDoorCloseEventArgs : EventArgs, IAutomaticDoorCloseEvent
    {
        private int _TimeLeft;

        public AutomaticDoorCloseEventArgs(int TimeLeft)
        {
            _TimeLeft = TimeLeft;
        }

        public int TimeLeft
        {
            get
            {
                return _TimeLeft;
            }
        }
    }
}
