using System;
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Interface of the Cyclone Data APIs
    /// </summary>
    public interface ICycloneDataService
    {
        /// <summary>
        /// Describes a scan of a Cyclone Plate, Most of the code that took a Barcode in the past
        /// will now use the Plate Barcode as part of this structure.
        /// </summary>
        void ScanPlate(ICyclonePlate plt);

        /// <summary>
        /// Create an ImageSet
        /// </summary>
        /// <param name="imset">ImageSetDescriptor</param>
        /// <returns>Created ImageSetDescriptor</returns>
        ICycloneImageSet AddImageSet(ICycloneImageSet imset);

        /// <summary>
        /// Add an Image
        /// </summary>
        /// <param name="set">ImageSetDescriptor</param>
        /// <param name="img">ImageDescriptor</param>
        void AddImage(ICycloneImageSet set, ICycloneImage img);

        /// <summary>
        /// Add Cell Counts
        /// </summary>
        void AddCount(string barcode, string label, long count);

        /// <summary>
        /// Add Well Flags
        /// </summary>
        /// <param name="flags">One ore more ISX_FLAGBITS</param>
        void FlagWell(string barcode, string label, ImageFlags flags);

        /// <summary>
        /// Update an ImageSet
        /// </summary>
        void UpdateImageSet(ICycloneImageSet imset);

        /// <summary>
        /// Updatea Plate Scan
        /// </summary>
        void UpdatePlate(ICyclonePlate plt);

        /// <summary>
        /// Get All Scanned Plates.
        /// </summary>
        IEnumerable<ICyclonePlate> GetPlates();

        /// <summary>
        /// Get a Plate by Barcode
        /// </summary>
        ICyclonePlate GetPlate(string barcode);

        /// <summary>
        /// Get All Image Sets
        /// </summary>
        IEnumerable<ICycloneImageSet> GetImageSets();

        /// <summary>
        /// Get a specific Image Set by plate barcode and name
        /// </summary>
        ICycloneImageSet GetImageSet(string barcode, string name);

        /// <summary>
        /// Get all Scans for a Given Plate
        /// </summary>
        /// <param name="barcode">barcode</param>
        /// <returns>Array of PLATE_SCAN objects</returns>
        IEnumerable<ICyclonePlateScan> GetScansForPlate(string barcode);

        /// <summary>
        /// Get Counts for a Plate
        /// </summary>
        /// <param name="barcode">barcode</param>
        /// <returns>Count data by well</returns>
        IDictionary<string, long> GetCountsForPlate(string barcode);

        /// <summary>
        /// Get all Image Sets for a Given Plate
        /// </summary>
        /// <param name="barcode">barcode</param>
        /// <returns>Array of ISX_IMAGESET objects</returns>
        IEnumerable<ICycloneImageSet> GetImageSetsForPlate(string barcode);

        /// <summary>
        /// Get all Image Filenames for a Given Image SET
        /// </summary>
        /// <param name="imset">ImageSetDescriptor</param>
        /// <returns>Array of filenames</returns>
        IEnumerable<ICycloneImage> GetImagesForImageSet(ICycloneImageSet imset);

        /// <summary>
        /// Returns flags keyed by string for one plate.
        /// </summary>
        IDictionary<string, ImageFlags> GetFlags(string barcode);

        /// <summary>
        /// Deletes by a date cutoff rather than by barcode.
        /// </summary>
        void DeletePlates(DateTime cutoff);

        void DeletePlate(string barcode);

        /// <summary>
        /// An image set is identified by plate barcode plus set name.
        /// </summary>
        void DeleteImageSet(string barcode, string name);

        /// <summary>
        /// An image is identified by barcode, set name and label together.
        /// </summary>
        void DeleteImage(string barcode, string name, string label);
    }
}
