using MIRONO.Infrastructure.Interfaces.Services;
using XFE.Common.Domain.Plates;
using Microsoft.Practices.Prism.Events;
using Xfe.Client.Service;
using MIRONO.Client.Events;
using MIRONO.Client.ViewModel;
using Xfe.Client.ViewModel;
using MIRONO.Client.Interface;
using MIRONO.Client.Service;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Commands;
using XFE.Common.Domain;
using Xfe.Client.Domain;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Common;
using LIS.Infrastructure.Services;
using Xfe.Client.Common;
using XFE.Sound.Domain;
using XFE.Sound.View;
using Xfe.Sound.View;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.NativeInterop;
using System.IO.Ports;
using MIRONO.Infrastructure.Services.PluginService;
using XFE.Sound.Domain.AudioEvents;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services.DataServices;
using MIRONO.Infrastructure.Common.ScriptCommands;
using MIRONO.Infrastructure.Common.Interfaces;
using MIRONO.Infrastructure.Services.Processes;
using MIRONO.Infrastructure.Common.MethodScript;
using MIRONO.Infrastructure.Common.Results;
using MIRONO.Infrastructure.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;
using System.Security.Cryptography;
using Xfe.Infrastructure.Interfaces.Services;
using ControllerBase;
using ControllerBase.TraceAndDiagnostics;
using MIRONO.Infrastructure.Details;

namespace Controller.XFe_96Sim
{
    /// <summary>
    /// Barcode simulator for this model. It hands the base two fixed reply strings, which must stay
    /// exactly as written.
    /// </summary>
    public class ControllerBarcodeXFe_96Sim : ControllerBarcodeSimulationBase
    {
        /// <summary>
        /// Both literals go to the base unchanged. Edit them only together with whatever parses
        /// them there.
        /// </summary>
        public ControllerBarcodeXFe_96Sim(IConfigurationService configurationService, IEventAggregator eventAggregator)
            : base("V0101123120141915V", "W5018925420B**+473-6-980-4300F+231-2***000A***+450-1150V***+450-1150", configurationService, eventAggregator)
        {

        }
    }
}
