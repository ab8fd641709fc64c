/*
 * LCD controller for this instrument model. It only forwards the monitoring service to the base
 * class, which provides all display behaviour.
 */
using ControllerBase;
using System.ComponentModel.Composition;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Controller.XFe_96
{
    public class ControllerLCDXFe_96 :ControllerLCDBase
    {
        public ControllerLCDXFe_96(IControllerMonitoring InstrMon) 
            : base(InstrMon)
        {
        }     
    }
}
