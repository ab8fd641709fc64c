/*
 * Adds the environmental heater to the tray temperature control of the base class. The
 * EnvHeaterStatus setter sends a four-byte message to the temperature control board and caches the
 * last state it sent, so setting the same value again sends nothing.
 */
using Microsoft.Practices.Prism.Events;
using ControllerBase;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;

namespace Controller.XFe_96
{
    /// <summary>
    /// Temperature control board of the XFe96: the tray heater of the base class plus the
    /// environmental heater, switched on the temperature control board.
    /// </summary>
    public class ControllerTemperatureXFe_96 : ControllerTemperatureBase
    {
        /// <summary>
        /// Last state sent to the board. It starts off, so a first set to false sends nothing.
        /// </summary>
        private bool _EnvHeaterStatus;

        public ControllerTemperatureXFe_96(IControllerMonitoring InstrMon, IConfigurationService configurationService, IEventAggregator eventAggregator)
            : base(InstrMon, configurationService, eventAggregator)
        {
            _EnvHeaterStatus = false;
        }

        public bool EnvHeaterStatus
        {
            get
            {
                return _EnvHeaterStatus;
            }
            set
            {
                // The connection is checked before the no-change test, so even a repeated value
                // throws once communication is lost.
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    throw new XFEInstrumentControllerException("Lost communication (Set EnvHeaterStatus)",
                        XFEInstrumentControllerExceptionType.CommunicationError);
                }
                if (_EnvHeaterStatus == value) return; // already set

                // Only the second byte depends on the value: 0x01 when switching on, 0x00 when
                // switching off.
                byte[] BytesToWrite = { 0xB6, 0x00, 0x00, 0x00 };
                if (value)
                    BytesToWrite[1] = 0x01;

                try
                {
                    ControllerMonitoring.XFECommunication.Send(BoardAddress.TempControl, BytesToWrite);
                }
                catch
                {
                    throw new XFEApplicationException("Communication Error (Set EnvHeaterStatus)",
                        XFEApplicationExceptionType.XFECommunicationError);
                }
                // Stored only after Send returns, so a failed send leaves the cached state as it
                // was and the next set sends again.
                _EnvHeaterStatus = value;
            }
        }
    }
}
