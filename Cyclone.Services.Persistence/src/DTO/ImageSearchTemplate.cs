/*
 * Pairs a label with a nested image-set search template holding a plate ID and a name.
 */
namespace Cyclone.Services.Persistence.DTO
{
    public class ImageSearchTemplate
    {
        public ImageSetSearchTemplate ImageSetSearchTemplate { get; set; }
        public string Label { get; set; }

        public ImageSearchTemplate() 
        {
            // Creating the nested template here lets callers set its fields straight after
            // construction without a null check, unless the property is later reassigned to null.
            ImageSetSearchTemplate = new ImageSetSearchTemplate();
        }
    }
}
