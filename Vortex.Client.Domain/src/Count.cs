/*
 * Holds a cell count for a plate as an ICycloneCount, with a label and notes.
 */
using MIRONO.Infrastructure.Interfaces;

namespace Vortex.Client.Domain
{
    public class Count : CycloneObjectBase, ICycloneCount
    {
        public string PlateID { get; set; }
        public string Label { get; set; }
        public long CellCount { get; set; }
        public string Notes { get; set; }
    }
}
