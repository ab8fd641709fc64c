/*
 * Deletes a plate by barcode through a DBWriter on the DeletePlate action, with both sharing one
 * Context.
 */
using Cyclone.Database.Db;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Services.Persistence.Runners;


namespace Cyclone.Services.Persistence.Services
{
    public class DeletePlateService : WriterService
    {
        readonly DBWriter<string> _writer;
        public DeletePlateService()
        {
            _writer = new DBWriter<string>(new DeletePlate(new DeletePlateDB(Context)), Context);
        }

        public void DeletePlate(string barcode)
        {
            // The barcode alone is the writer's argument, and no template is built.
            _writer.RunAction(barcode);
        }
    }
}
