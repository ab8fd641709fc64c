/*
 * Holds the tray's last known status, error flag, door-open flag and description, and publishes a
 * DeviceStatusChange for the Tray axis on DeviceStatusChangeEvent_BG when SetStatus sees any of
 * them change. All four values are compared separately, each changed one is stored, and
 * doTrayStateChange is then called once with the new status. The getters expose stored values
 * only.
 */
using System;
using System.Text;
using System.Threading;

using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Events;
namespace ControllerBase
{
    public class CXFETrayMonitor
    {
        // Member variables
        private DeviceStatusChangeEventType _Status;
        private bool                        _Error;
        private bool                        _DoorOpen;
        private string                      _Description;
        IEventAggregator EventAggregator;
        public CXFETrayMonitor(IEventAggregator eventAggregator)
        {
            // The initial state is TRAYERROR with no error flag and description "OK", so a first
            // SetStatus reporting anything else publishes.
            _Status = DeviceStatusChangeEventType.TRAYERROR;
            _Error = false;
            _DoorOpen = false;
            _Description = "OK";
            EventAggregator = eventAggregator;

        }

        // Gets status
        public DeviceStatusChangeEventType Status
        {
            get { return (_Status); }
        }
        // Gets the error flag
        public bool Error
        {
            get { return (_Error); }
        }
        // Gets door open flag
        public bool DoorOpen
        {
            get { return (_DoorOpen); }
        }
        // Gets description
        public string Description
        {
            get { return (_Description); }
        }
        // Sets tray status
        public void SetStatus(DeviceStatusChangeEventType Status, bool Error, bool DoorOpen, string Description)
        {
            bool bChanged = false;
            if (_Status != Status)
            {
                _Status = Status;
                bChanged = true;
            }
            if (_Error != Error)
            {
                _Error = Error;
                bChanged = true;
            }
            if (_DoorOpen != DoorOpen)
            {
                _DoorOpen = DoorOpen;
                bChanged = true;
            }
            // Static string.Equals compares by value and treats null as equal to null, so null
            // descriptions do not throw.
            if (string.Equals(_Description, Description) == false)
            {
                _Description = Description;
                bChanged = true;
            }
            // Any change 
            if (bChanged == true)
            {
                // One event per call however many fields changed; a call that only toggles
                // DoorOpen still publishes the status value passed in.
                doTrayStateChange(Status);
            }
        }
        // doTrayStateChange
        public void doTrayStateChange(DeviceStatusChangeEventType Status)
        {
            // Debug code
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("XFECoreInternal.myControllerStateChangedHandler " + DateTime.Now.ToString() + @" " + (Thread.CurrentThread.Name == null ? "<null>" : Thread.CurrentThread.Name.ToString()) + @" " + Thread.CurrentThread.ManagedThreadId.ToString());
            builder.AppendLine(@" State " + Status.ToString());
            DeviceStatusChangeEventType NewStatus = Status;
            // Publishes every time it is called, without reading or updating the stored fields.
            EventAggregator.GetEvent<DeviceStatusChangeEvent_BG>().Publish(new DeviceStatusChange(MotorAxis.Tray, NewStatus));

        }

    }
}
