/*
 * Deletes one image, found by plate barcode, image set name and image label. These are packed into
 * an ImageSearchTemplate and run through a DBWriter on the DeleteImage action, sharing one
 * Context.
 */
using Cyclone.Services.Persistence.Runners;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Services.Persistence.DTO;
using Cyclone.Database.Db;

namespace Cyclone.Services.Persistence.Services
{
    public class DeleteImageService : WriterService
    {
        readonly DBWriter<ImageSearchTemplate> _writer;
        public DeleteImageService()
        {
            _writer = new DBWriter<ImageSearchTemplate>(new DeleteImage(new DeleteImageDB(Context)), Context);
        }

        public void DeleteImage(string barcode, string name, string label)
        {
            var template = new ImageSearchTemplate() { Label = label };
            // Writing the barcode and name onto template.ImageSetSearchTemplate needs that
            // property to be non-null once the template is built, because no new one is assigned
            // here.
            template.ImageSetSearchTemplate.PlateID = barcode;
            template.ImageSetSearchTemplate.Name = name;
            _writer.RunAction(template);
        }
    }
}
