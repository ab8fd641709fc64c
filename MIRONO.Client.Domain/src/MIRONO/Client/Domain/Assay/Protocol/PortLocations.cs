/*
 * Port positions A to D, with None as 0, the default value.
 */
namespace MIRONO.Client.Domain.Assay.Protocol
{
    public enum PortLocations
    {
        None,
        A,
        B,
        C,
        D
    }
}
