/*
 * Gives callers one entry point for plate, scan, image set, image, flag and count data. Each
 * method resolves the matching database interface from the service locator, wraps it in the action
 * class of the same purpose, and runs that action through a runner. Writes go through DBWriter,
 * which commits when the action recorded no errors, and otherwise rolls back and throws a
 * CycloneDBException joining the messages. Reads go through DBReader. Every action sits in a using
 * block, so the database object is disposed when the method returns or throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Cyclone.Services.Persistence.Actions;
using Cyclone.Services.Persistence.DTO;
using Cyclone.Services.Persistence.Runners;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using CommonServiceLocator;

namespace Cyclone.Services.Persistence
{
    /// <summary>
    /// Exported through MEF as ICycloneDataService, so composition hands out this class for that
    /// contract.
    /// </summary>
    [Export(typeof(ICycloneDataService))]
    public class CycloneDataService:ICycloneDataService
    {
        /// <summary>
        /// An empty barcode is reported only after Scan has run; DBWriter then rolls back and
        /// throws.
        /// </summary>
        public void ScanPlate(ICyclonePlate plt)
        {
            using (var act = new ScanPlate(ServiceLocator.Current.GetInstance<IScanPlateDB>()))
            {
                var dbw = new DBWriter<ICyclonePlate>(act);
                dbw.RunAction(plt);
            }
        }

        /// <summary>
        /// Returns the stored set from IAddImageSetDB after commit. A missing plate ID or name, or
        /// a duplicate name on the plate, ends in a CycloneDBException instead.
        /// </summary>
        public ICycloneImageSet AddImageSet(ICycloneImageSet imset)
        {
            using (var act = new AddImageSet(ServiceLocator.Current.GetInstance<IAddImageSetDB>()))
            {
                var dbw = new DBWriter<ICycloneImageSet, ICycloneImageSet>(act);
                return dbw.RunAction(imset);
            }
        }

        public IEnumerable<ICyclonePlate> GetPlates()
        {
            using (var act = new GetPlates(ServiceLocator.Current.GetInstance<IGetPlatesDB>()))
            {
                var dbr = new DBReader<IEnumerable<ICyclonePlate>>(act);
                return dbr.RunAction();
            }
        }

        /// <summary>
        /// Loads every plate and keeps the first whose Barcode equals the argument by ordinal,
        /// case-sensitive comparison. Returns null when no plate matches.
        /// </summary>
        public ICyclonePlate GetPlate(string barcode)
        {
            using (var act = new GetPlates(ServiceLocator.Current.GetInstance<IGetPlatesDB>()))
            {
                var dbr = new DBReader<IEnumerable<ICyclonePlate>>(act);
                return
                    dbr.RunAction()
                        .FirstOrDefault(x => x.Barcode.Equals(barcode));
            }
        }

        /// <summary>
        /// The barcode is passed through unchecked; an unknown plate gives whatever
        /// IGetCountsForPlateDB returns.
        /// </summary>
        public IDictionary<string, long> GetCountsForPlate(string barcode)
        {
            using (var act = new GetCountsForPlate(ServiceLocator.Current.GetInstance<IGetCountsForPlateDB>()))
            {
                var dbr = new DBReader<string, IDictionary<string, long>>(act);
                return dbr.RunAction(barcode);
            }
        }

        public IEnumerable<ICycloneImageSet> GetImageSetsForPlate(string barcode)
        {
            using (var act = new GetImageSetsForPlate(ServiceLocator.Current.GetInstance<IGetImageSetsForPlateDB>()))
            {
                var dbr = new DBReader<string, IEnumerable<ICycloneImageSet>>(act);
                return dbr.RunAction(barcode);
            }
        }

        /// <summary>
        /// The result lists the set's in-memory images before those loaded from the database, and
        /// is evaluated only when enumerated.
        /// </summary>
        public IEnumerable<ICycloneImage> GetImagesForImageSet(ICycloneImageSet imset)
        {
            using (var act = new GetImagesForImageSet(ServiceLocator.Current.GetInstance<IGetImagesForImageSetDB>()))
            {
                var dbr = new DBReader<ICycloneImageSet, IEnumerable<ICycloneImage>>(act);
                return dbr.RunAction(imset);
            }
        }

        /// <summary>
        /// An empty barcode throws CycloneDBException from the action before any query is made.
        /// </summary>
        public IEnumerable<ICyclonePlateScan> GetScansForPlate(string barcode)
        {
            using (var act = new GetScansForPlate(ServiceLocator.Current.GetInstance<IGetScansForPlateDB>()))
            {
                var dbr = new DBReader<string, IEnumerable<ICyclonePlateScan>>(act);
                return dbr.RunAction(barcode);
            }
        }

        /// <summary>
        /// Uses the single-argument DBWriter; since DeletePlates records no errors, it always
        /// commits unless the database call throws.
        /// </summary>
        public void DeletePlates(DateTime cutoff)
        {
            using (var act = new DeletePlates(ServiceLocator.Current.GetInstance<IDeletePlatesDB>()))
            {
                var dbw = new DBWriter<DateTime>(act);
                dbw.RunAction(cutoff);
            }
        }

        /// <summary>
        /// An empty barcode throws inside the action, so neither Commit nor Rollback is called.
        /// </summary>
        public void DeletePlate(string barcode)
        {
            using (var act = new DeletePlate(ServiceLocator.Current.GetInstance<IDeletePlateDB>()))
            {
                var dbw = new DBWriter<string>(act);
                dbw.RunAction(barcode);
            }
        }

        public IEnumerable<ICycloneImageSet> GetImageSets()
        {
            using (var act = new GetImageSets(ServiceLocator.Current.GetInstance<IGetImageSetsDB>()))
            {
                var dbr = new DBReader<IEnumerable<ICycloneImageSet>>(act);
                return dbr.RunAction();
            }
        }

        /// <summary>
        /// Wraps the two strings in an ImageSetSearchTemplate because GetImageSet takes a single
        /// template argument.
        /// </summary>
        public ICycloneImageSet GetImageSet(string barcode,string name)
        {
            using (var act = new GetImageSet(ServiceLocator.Current.GetInstance<IGetImageSetDB>()))
            {
                var dbr = new DBReader<ImageSetSearchTemplate,ICycloneImageSet>(act);
                return dbr.RunAction(new ImageSetSearchTemplate{Name = name,PlateID = barcode});
            }
        }

        /// <summary>
        /// Missing barcode or label makes DBWriter roll back and throw with one or both messages.
        /// </summary>
        public void FlagWell(string barcode, string label, ImageFlags flags)
        {
            using (var act = new FlagWell(ServiceLocator.Current.GetInstance<IFlagWellDB>()))
            {
                var dbw = new DBWriter<WellFlagDTO>(act);
                dbw.RunAction(new WellFlagDTO{PlateID = barcode, Label = label, Flags = flags});
            }
        }

        public IDictionary<string, ImageFlags> GetFlags(string barcode)
        {
            using (var act = new GetFlags(ServiceLocator.Current.GetInstance<IGetFlagsDB>()))
            {
                var dbr = new DBReader<string, IDictionary<string, ImageFlags>>(act);
                return dbr.RunAction(barcode);
            }
        }

        /// <summary>
        /// Unvalidated update; the commit follows directly after IUpdateImageSetDB.UpdateImageSet.
        /// </summary>
        public void UpdateImageSet(ICycloneImageSet imset)
        {
            using (var act = new UpdateImageSet(ServiceLocator.Current.GetInstance<IUpdateImageSetDB>()))
            {
                var dbw = new DBWriter<ICycloneImageSet>(act);
                dbw.RunAction(imset);
            }
        }

        /// <summary>
        /// Both fields are checked in the action; either one missing ends in rollback and an
        /// exception instead of a delete.
        /// </summary>
        public void DeleteImageSet(string barcode, string name)
        {
            using (var act = new DeleteImageSet(ServiceLocator.Current.GetInstance<IDeleteImageSetDB>()))
            {
                var dbw = new DBWriter<ImageSetSearchTemplate>(act);
                dbw.RunAction(new ImageSetSearchTemplate{PlateID = barcode,Name = name});
            }
        }

        public void UpdatePlate(ICyclonePlate plt)
        {
            using (var act = new UpdatePlate(ServiceLocator.Current.GetInstance<IUpdatePlateDB>()))
            {
                var dbw = new DBWriter<ICyclonePlate>(act);
                dbw.RunAction(plt);
            }
        }

        public void DeleteImage(string barcode, string name, string label)
        {
            using (var act = new DeleteImage(ServiceLocator.Current.GetInstance<IDeleteImageDB>()))
            {
                var dbw = new DBWriter<ImageSearchTemplate>(act);
                // The nested initializer sets PlateID and Name on the instance that the
                // ImageSetSearchTemplate property already holds; it does not create one.
                dbw.RunAction(new ImageSearchTemplate{Label = label,ImageSetSearchTemplate = { PlateID = barcode,Name = name}});
            }
        }

        public void AddImage(ICycloneImageSet set, ICycloneImage img)
        {
            using (var act = new AddImage(ServiceLocator.Current.GetInstance<IAddImageDB>()))
            {
                var dbw = new DBWriter<Tuple<ICycloneImageSet,ICycloneImage>>(act);
                // The two arguments travel as one tuple because each action takes a single input.
                dbw.RunAction(new Tuple<ICycloneImageSet, ICycloneImage>(set,img));
            }
        }

        /// <summary>
        /// Barcode, label and count are packed into one tuple in the order that AddCount.Action
        /// unpacks them: Item1, Item2, Item3.
        /// </summary>
        public void AddCount(string barcode, string label, long count)
        {
            using (var ac = new AddCount(ServiceLocator.Current.GetInstance<IAddCountDB>()))
            {
                var dbw = new DBWriter<Tuple<string,string,long>>(ac);
                dbw.RunAction(new Tuple<string, string, long>(barcode,label,count));
            }
        }
    }

}
