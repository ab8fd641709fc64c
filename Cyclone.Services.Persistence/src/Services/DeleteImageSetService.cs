/*
 * Deletes an image set, found by plate barcode and set name, by sending an ImageSetSearchTemplate
 * through a DBWriter on the DeleteImageSet action.
 */
using Cyclone.Services.Persistence.Runners;
using Cyclone.Services.Persistence.DTO;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Database.Db;


namespace Cyclone.Services.Persistence.Services
{
    public class DeleteImageSetService : WriterService
    {
        readonly DBWriter<ImageSetSearchTemplate> _writer;
        public DeleteImageSetService()
        {
            _writer = new DBWriter<ImageSetSearchTemplate>(new DeleteImageSet(new DeleteImageSetDB(Context)), Context);
        }

        public void DeleteImageSet(string barcode, string name)
        {
            // The barcode becomes PlateID, the same mapping the other services use for search
            // templates.
            _writer.RunAction(new ImageSetSearchTemplate() { PlateID = barcode, Name = name});
        }
    }
}
