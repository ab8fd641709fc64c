/*
 * Pairs a port location with a nullable volume; ShallowClone returns a member-by-member copy of
 * both.
 */
using MIRONO.Client.Domain.Assay.Protocol;


namespace MIRONO.Client.Domain.Assay.Protocol
{
    public class PortInfo
    {

        public PortLocations PortLocation { get; set; }
        public decimal? PortVolume { get; set; }

        public PortInfo ShallowClone()
        {
            return (PortInfo)MemberwiseClone();
        }
    }
}
