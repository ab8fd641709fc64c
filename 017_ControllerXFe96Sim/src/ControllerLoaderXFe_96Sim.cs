using LIS.Anglus.Instruments.Models;
using LIS.Infrastructure.Constants;
using Microsoft.Practices.Prism.Events;
using System.IO.Ports;

using XFE.Anglus.Infrastructure.Services.ControllerService;
using MIRONO.Infrastructure.Common;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Client.Interface;
using Xfe.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;

namespace Controller.XFe_96Sim
{
    public class ControllerLoaderXFe_96Sim : ControllerBase.ControllerLoaderSimulationBase
        {
        public ControllerLoaderXFe_96Sim(IControllerMonitoring InstrMon, IEventAggregator eventAggregator)
            : base(InstrMon, eventAggregator)
            {
                
            }
        }
}
