/*
 * Simulated LCD controller that adds nothing to its simulation base.
 */
using System.ComponentModel.Composition;
using ControllerBase;

namespace Controller.XFe_24Sim
{
    public class ControllerLCDXFe_24Sim: ControllerLCDSimulationBase
    {
        public ControllerLCDXFe_24Sim() : base() { }
    }
}
