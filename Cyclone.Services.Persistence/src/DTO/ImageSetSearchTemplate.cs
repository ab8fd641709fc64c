/*
 * Holds the plate ID and name used as image-set search criteria.
 */
namespace Cyclone.Services.Persistence.DTO
{
    public class ImageSetSearchTemplate
    {
        public string PlateID { get; set; }
        public string Name { get; set; }
    }
}
