/*
 * Records an outgassing run for a plate; Duration is stored on its own, not computed from Started
 * and Ended.
 */
using System;
using MIRONO.Infrastructure.Interfaces;

namespace Vortex.Client.Domain
{
    public class Outgassing : CycloneObjectBase, ICycloneOutgassing
    {
        public string PlateID { get; set; }
        public DateTime Started { get; set; }
        public DateTime Ended { get; set; }
        public TimeSpan Duration { get; set; }
    }
}
