/*
 * Saves changes to an image set by passing it to a DBWriter on the UpdateImageSet action, with the
 * DB object and the writer sharing one Context.
 */
using Cyclone.Services.Persistence.Runners;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Database.Db;
using MIRONO.Infrastructure.Interfaces;

namespace Cyclone.Services.Persistence.Services
{
    public class UpdateImageSetService : WriterService
    {
        readonly DBWriter<ICycloneImageSet> _writer;
        public UpdateImageSetService()
        {
            _writer = new DBWriter<ICycloneImageSet>(new UpdateImageSet(new UpdateImageSetDB(Context)), Context);
        }

        public void UpdateImageSet(ICycloneImageSet imset)
        {
            // The whole image set goes to the writer, so this method sends no partial or
            // field-level update.
            _writer.RunAction(imset);
        }
    }
}
