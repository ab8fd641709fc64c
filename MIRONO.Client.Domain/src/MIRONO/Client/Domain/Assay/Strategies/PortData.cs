/*
 * Pairs a port location with an association flag; a default instance is unassociated, with
 * PortLocation set to None.
 */
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using Instrument = MIRONO.Client.Domain.Assay.Protocol;

namespace MIRONO.Client.Domain.Assay.Strategies
{
    public struct PortData
    {
        public bool IsAssociated;
        public Protocol.PortLocations PortLocation;
    }    
}
