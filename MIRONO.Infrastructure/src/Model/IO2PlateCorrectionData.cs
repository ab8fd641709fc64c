/*
 * O2 correction constants for a plate type, as returned by
 * IXfePlateService.AKOSPlateInfoFromPlateType.
 */
namespace MIRONO.Infrastructure.Model
{
    public interface IO2PlateCorrectionData
    {
        double CO { get; set; }
        double COb { get; set; }
        double TauAC { get; set; }
        double TauAW { get; set; }
        double TauW { get; set; }
        double TauC { get; set; }
        double TauP { get; set; }
        double ChamberVolume { get; set; }
    }
}
