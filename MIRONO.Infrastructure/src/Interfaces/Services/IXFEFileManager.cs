/*
 * Opens, saves, closes, exports, imports and deletes assay files and templates, and also tracks
 * recent directories and recovers run files. It reads and writes the images and configuration
 * files stored with an assay. Open returns an IXfeAssay, and Close releases it, saving by default.
 * OpenAssays exposes the open streams keyed by string. Save and Export take normalization values
 * and unit, baseline rates, excluded wells, an ErrorType and a normalization factor.
 * GetRecentAnalysis and GetTemplates deliver results through a callback that receives a list and
 * an exception, apart from their bool return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MIRONO.Client.Domain;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IXfeFileManager
    {
        bool FromUtility { get; set; }
        /// <summary>
        /// Access defaults to read-write, and autoClose and allowAsyr both default to false.
        /// </summary>
        IXfeAssay Open(string fileName, FileAccess access = FileAccess.ReadWrite, bool autoClose = false, bool allowAsyr = false);
        IXfeAssayFileInfo GetAssayInfo(string fileName);
        IList<IXfeAssayFileInfo> GetAssayInfos(string path);
        /// <summary>
        /// With only the assay passed, fileName is empty, overwrite is allowed, NormalizationFactor
        /// is 1.0 and ErrorType is None. A template is added, checking is on, and a new file is
        /// asked for on error.
        /// </summary>
        bool Save(IXfeAssay assay, string fileName = "", bool allowOverwrite = true, bool saveAs = false, bool autoclose = false, bool autoName = false, bool updateCache = true, List<double> NormalizationValues = null, string NormalizationUnit = "", List<int> BaselineRates = null, List<int> WellsToExluce = null, ErrorType ErrorType = ErrorType.None, double NormalizationFactor = 1.0, IEnumerable<ICycloneImageSet> imgset = null, string sourceFile = null, bool addTemplate = true, bool doCheck = true, bool askForNewFileOnError = true);
        /// <summary>
        /// Unlike Save, the normalization values and unit, baseline rates and excluded wells have
        /// no defaults here and must always be passed.
        /// </summary>
        bool SaveAssayAsCopy(IXfeAssay xfeAssay, List<double> NormalizationValues, string NormalizationUnit, List<int> BaselineRates, List<int> WellsToExclude, ErrorType ErrorType = ErrorType.None, double NormalizationFactor = 1.0, bool addTemplate = true);
        bool SaveAssayAsTemplate(IXfeAssay xfeAssay, string name, string author, string description, bool isSeahorse, bool isSave);
        bool SaveNewTemplate(IXfeAssay xfeAssay, string name, string author, string description, bool isSeahorse);
        bool SaveRuntimeFile(IXfeAssay assay);
        string ConvertRuntimeFileToAnalysisFileAndSaveToAssaysDirectory(IXfeAssay assay);
        void FixImageSetNamesInAssay(IXfeAssay assay);
        void Delete(string fileName);
        void Close(IXfeAssay assay, bool saveOnClose = true);
        void Close(string fileName);
        /// <summary>
        /// BaselineMode defaults to Rate, while BackgroundCorrection has no default and must be
        /// given on every call.
        /// </summary>
        void Export(IXfeAssay assay, string xlfFileName, bool BackgroundCorrection, bool allowOverwrite = true, List<double> NormalizationValues = null, string NormalizationUnit = "", BaselineMode BaselineMode = BaselineMode.Rate, List<int> BaselineRates = null, List<int> WellsToExclude = null, ErrorType ErrorType = ErrorType.None, double NormalizationFactor = 1.0);
        IXfeAssay Import(string xfdFileName);
        bool GetRecentAnalysis(string path, bool force, int count, Action<List<IXfeAssayFileInfo>, Exception> callback);
        List<IXfeAssayFileInfo> GetCurrentlyExecuting();
        List<IXfeDirectoryInfo> GetRecentDirectories(int count);
        bool RemoveADirectoryFromRecentDirectories(IXfeDirectoryInfo dir);
        bool GetTemplates(int count, Action<List<IXfeAssayFileInfo>, Exception> callback, string dir = "");
        /// <summary>
        /// The names of files found are returned through the out parameter alongside the bool
        /// result.
        /// </summary>
        bool CheckForAbandonedRunFiles(out List<string> files);
        /// <summary>
        /// autoNameFiles defaults to false.
        /// </summary>
        bool RecoverRunfiles(List<string> files, bool autoNameFiles = false);
        bool ExportAssayTemplate(string assayTemplate, string fileName);
        bool RemoveAssayTemplate(string assayTemplate);
        bool RemoveAssayFile(string assayTemplate);
        bool ImportAssayTemplate(string fileName);
        void ConvertAssayTemplateToUserTemplate(string fileName);
        void ConvertAssayTemplateToInstrument(string filename, Guid instrument);
        bool IsAssayFileOpen(string fileName);
        bool IsTemplateFileOpen(string fileName);
        /// <summary>
        /// path defaults to an empty string.
        /// </summary>
        bool FileExists(string filename, string path = "");
        bool Exists(string fileName);
        void RemoveFromCache(string fileName);
        IXfeAssay CreateAssayFromTemplate(string fileName);
        void SetLastRunDateOnTemplate(IXfeAssay assay);
        bool IsAssayFileReadOnly(string filePath);
        StreamReader GetStream(string fileName);
        Dictionary<string, Stream> OpenAssays { get; }
        bool HasImages(IXfeAssay assay);
        bool HasConfigurationFiles(IXfeAssay assay);
        IEnumerable<ICycloneImageSet> GetImageSetsFromAssay(IXfeAssay assay);
        /// <summary>
        /// Returns a WPF BitmapImage, so this interface depends on System.Windows.Media.Imaging.
        /// </summary>
        System.Windows.Media.Imaging.BitmapImage GetImageFromAssay(IXfeAssay assay, string imagesetname, ImageSetType settype, string label);
        IEnumerable<Stream> GetImagesFromAssay(IXfeAssay assay, string imagesetname);
        void RemoveImageFromAssay(IXfeAssay assay, string imagesetname, ImageSetType settype, string label);
        void AddImagesToAssay(IXfeAssay assay, ICyclonePlate plate, ICycloneImageSet imgset);
        void AddConfigurationFilesToAssay(IXfeAssay assay);
        Infrastructure.Interfaces.Services.Cyclone.IVortexAssayManifest GetAssayImageManifest(IXfeAssay assay);
        string ExtractImageToTempFolder(IXfeAssay assay, string imagesetname, ImageSetType settype, string label);
        /// <summary>
        /// CheckOpen defaults to true.
        /// </summary>
        IXfeAssay ReadAssay(string file, bool CheckOpen = true);
        IXfePlate GetPlateFileFromAssay(IXfeAssay assay);
        IXfeCartridge GetCartridgeFileFromAssay(IXfeAssay assay);
    }
}
