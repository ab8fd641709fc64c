/*
 * LCD simulator with no additions; all behaviour comes from its base.
 */
using ControllerBase;
namespace Controller.XFe_96Sim
{
    public class ControllerLCDXFe_96Sim:ControllerLCDSimulationBase
    {
        public ControllerLCDXFe_96Sim():base()
        {

        }
       
    }
}
