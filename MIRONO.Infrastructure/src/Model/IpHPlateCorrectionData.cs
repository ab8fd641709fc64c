/*
 * pH correction values returned by pHPlateInfoFromPlateType; IXfePlate names these ticks
 * StartTickspH and StopTickspH.
 */
namespace MIRONO.Infrastructure.Model
{
    public interface IpHPlateCorrectionData
    {
        double KVolume { get; set; }
        int StartTicks { get; set; }
        int StopTicks { get; set; }
    }
}
