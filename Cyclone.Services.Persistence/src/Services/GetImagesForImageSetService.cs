/*
 * Reads the images of an image set through a DBReader on the GetImagesForImageSet action, with no
 * Context given.
 */
using System.Collections.Generic;
using Cyclone.Services.Persistence.Runners;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Database.Db;
using MIRONO.Infrastructure.Interfaces;

namespace Cyclone.Services.Persistence.Services
{
    /// <summary>
    /// Bootstrap class for returning all images for an image set
    /// </summary>
    public class GetImagesForImageSetService
    {
       readonly DBReader<ICycloneImageSet, IEnumerable<ICycloneImage>> _reader;
       public GetImagesForImageSetService()
        {
            _reader = new DBReader<ICycloneImageSet, IEnumerable<ICycloneImage>>(new GetImagesForImageSet(new GetImagesForImageSetDB()));
        }
        /// <summary>
        /// Takes the whole ICycloneImageSet, not a barcode and a name, as the reader's argument.
        /// </summary>
        public IEnumerable<ICycloneImage> GetImagesForImage(ICycloneImageSet imset)
        {
            return _reader.RunAction(imset);
        }
    }
}
