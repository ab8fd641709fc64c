/*
 * Tracks the probe carousel's status, error flag, cartridge-loaded flag and description, and
 * publishes a DeviceStatusChange for the ProbeCarousel axis on DeviceStatusChangeEvent_BG whenever
 * a setter actually changes something. SetStatus and SetCartridgeStatus compare incoming values
 * against the stored ones and both route through doProbesStateChange, which is the only place that
 * publishes. The getters only expose the last stored values and read nothing from hardware.
 */
using System;
using System.Text;
using System.Threading;

using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Events;
namespace ControllerBase
{
    public class CXFEProbesMonitor
    {
        // Member variables
        private DeviceStatusChangeEventType _Status;
        private bool                        _Error;
        private bool                        _CartridgeLoaded;
        private string                      _Description;
        IEventAggregator EventAggregator;
        public CXFEProbesMonitor(IEventAggregator eventAggregator)
        {
            EventAggregator = eventAggregator;

            // Starts as not-ready with no error, no cartridge and an empty description, so the
            // first SetStatus call with any differing value publishes.
            _Status = DeviceStatusChangeEventType.PROBESNOTREADY;
            _Error = false;
            _CartridgeLoaded = false;
            _Description = "";
        }

        // Gets status
        public DeviceStatusChangeEventType Status
        {
            get { return(_Status); }
        }
        // Gets the error flag
        public bool Error
        {
            get { return (_Error); }
        }
        // Gets cartridge loaded flag
        public bool CartridgeLoaded
        {
            get { return (_CartridgeLoaded); }
        }
        // Gets description
        public string Description
        {
            get { return(_Description); }
        }
        // Sets probes status
        public void SetStatus(DeviceStatusChangeEventType Status, bool Error, bool CartridgeLoaded, string Description)
        {
            // Each field is compared and updated on its own, then at most one event is published
            // per call; for example, repeating the same four arguments publishes nothing, while
            // changing only Description still publishes the unchanged Status.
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
            if (_CartridgeLoaded != CartridgeLoaded)
            {
                _CartridgeLoaded = CartridgeLoaded;
                bChanged = true;
            }
            // The static string.Equals treats two nulls as equal, so a null description is
            // accepted without throwing.
            if( string.Equals(_Description, Description) == false)
            {
                _Description = Description;
                bChanged = true;
            }
            // Any change 
            if (bChanged == true)
            {
                doProbesStateChange(Status);
            }
        }
        // Sets cartridge status
        public void SetCartridgeStatus(bool CartridgeLoaded)
        {
            bool bChanged = false;
            if (_CartridgeLoaded != CartridgeLoaded)
            {
                _CartridgeLoaded = CartridgeLoaded;
                bChanged = true;
            }
            // Any change 
            if (bChanged == true)
            {
                // Only the cartridge flag is updated here; _Status keeps its previous value, so
                // the published CARTRIDGELOADED or CARTRIDGENOTLOADED code is not visible through
                // the Status property.
                if (_CartridgeLoaded == true)
                {
                    doProbesStateChange(DeviceStatusChangeEventType.CARTRIDGELOADED);
                }
                else
                {
                    doProbesStateChange(DeviceStatusChangeEventType.CARTRIDGENOTLOADED);
                }
                
            }
        }
        // doProbesStateChange
        public void doProbesStateChange(DeviceStatusChangeEventType Status)
        {
            // Debug code
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("XFECoreInternal.myControllerStateChangedHandler " + DateTime.Now.ToString() + @" " + (Thread.CurrentThread.Name == null ? "<null>" : Thread.CurrentThread.Name.ToString()) + @" " + Thread.CurrentThread.ManagedThreadId.ToString());
            builder.AppendLine(@" State " + Status.ToString());
            DeviceStatusChangeEventType NewStatus = Status;
            // Publishes with the caller's status every time it is called and touches no stored
            // field, so a direct call raises an event without changing state.
            EventAggregator.GetEvent<DeviceStatusChangeEvent_BG>().Publish(new DeviceStatusChange(MotorAxis.ProbeCarousel, NewStatus));
        }

    }
}
