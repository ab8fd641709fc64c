/*
 * Stores an image under an image set through a DBWriter wrapped around the AddImage action. That
 * action's AddImageDB shares the writer's Context.
 */
using Cyclone.Database.Db;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Services.Persistence.Runners;
using MIRONO.Infrastructure.Interfaces;

namespace Cyclone.Services.Persistence.Services
{
    public class AddImageService : WriterService
    {
        readonly DBWriter<System.Tuple<ICycloneImageSet, ICycloneImage>> _writer;
        public AddImageService()
        {
            this._writer = new DBWriter<System.Tuple<ICycloneImageSet, ICycloneImage>>(new AddImage(new AddImageDB(Context)), Context);
        }

        public void AddImage(ICycloneImageSet s, ICycloneImage i)
        {
            // Both values travel in one tuple because the writer takes a single argument. The
            // image set comes first and the image second.
            this._writer.RunAction(new System.Tuple<ICycloneImageSet, ICycloneImage>(s, i));
        }
    }
}
