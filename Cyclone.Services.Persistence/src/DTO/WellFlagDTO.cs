/*
 * Carries a plate ID, a label and a set of image flags as one plain data record.
 */
using MIRONO.Infrastructure.Interfaces;
namespace Cyclone.Services.Persistence.DTO
{
    public class WellFlagDTO
    {
        public string PlateID { get; set; }
        public string Label { get; set; }
        public ImageFlags Flags { get; set; }
    }
}
