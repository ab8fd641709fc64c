/*
 * Packages one motor axis's state (the moving, stalled and agitating flags, position and status)
 * as an event payload for the client-domain interface. The constructor copies all six arguments
 * into private fields, and each property only returns its field, so no field is reassigned after
 * construction.
 */
using System;
using MIRONO.Client.Domain;

namespace ControllerBase
{
    public class MotorStateChangeEventArgs : EventArgs, IMotorStateChangeEvent
    {
        private MotorAxis _Axis;

        /// <summary>
        /// No argument is checked, and each flag is stored on its own, so a combination such as
        /// Moving and Stalled both true is kept exactly as passed.
        /// </summary>
        public MotorStateChangeEventArgs(MotorAxis Axis, bool Moving, bool Stalled, MotorPosition Position, MotorStatus Status, bool Agitating)
        {
            _Axis = Axis;
            _Moving = Moving;
            _Stalled = Stalled;
            _Position = Position;
            _Status = Status;
            _Agitating = Agitating;
        }

        public MotorAxis Axis
        {
            get
            {
                return _Axis;
            }
        }
        private bool _Moving;
        public bool Moving
        {
            get
            {
                return _Moving;
            }
        }
        private bool _Stalled;
        public bool Stalled
        {
            get
            {
                return _Stalled;
            }
        }
        private bool _Agitating;
        public bool Agitating
        {
            get
            {
                return _Agitating;
            }
        }
        private MotorPosition _Position;
        public MotorPosition Position
        {
            get
            {
                return _Position;
            }
        }
        private MotorStatus _Status;
        public MotorStatus Status
        {
            get
            {
                return _Status;
            }
        }
    }
}
