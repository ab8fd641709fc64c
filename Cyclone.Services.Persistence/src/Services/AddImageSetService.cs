/*
 * Adds an image set and returns the ICycloneImageSet the writer hands back. Unlike the other
 * writer services, its database object comes from the service locator rather than being built
 * here.
 */
using CommonServiceLocator;

using Cyclone.Database.Db;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Services.Persistence.Runners;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using MIRONO.Infrastructure.Interfaces;

namespace Cyclone.Services.Persistence.Services
{
    public class AddImageSetService : WriterService
    {
        readonly DBWriter<ICycloneImageSet, ICycloneImageSet> _writer;
        public AddImageSetService()
        {
            // The located IAddImageSetDB is then cast to CycloneDBQueryObject to set its Context,
            // so an implementation of any other type throws InvalidCastException.
            var imdb = ServiceLocator.Current.GetInstance<IAddImageSetDB>();
            ((CycloneDBQueryObject)imdb).Context = Context;
            this._writer = new DBWriter<ICycloneImageSet, ICycloneImageSet>(new AddImageSet(imdb), Context);
        }

        public ICycloneImageSet AddImageSet(ICycloneImageSet imset)
        {
            return this._writer.RunAction(imset);
        }
    }
}
