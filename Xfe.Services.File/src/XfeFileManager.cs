using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
#pragma warning disable 1591
using System.ComponentModel.Composition;
#pragma warning restore 1591
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable 1591
using System.Windows;
#pragma warning restore 1591
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.FileCache;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using Vortex.Client.Domain;
using RegexHelper = MIRONO.Infrastructure.Helpers.RegexHelper;

namespace Xfe.Services.File
{
    using CommonServiceLocator;
    using RegexHelper = MIRONO.Infrastructure.Helpers.RegexHelper;

    /// <summary>
    ///     This class is used to manage the input, output and access of assay desgin (.xfd),
    ///     assay template/workup (.asyt), and assay analysis (.xfr) files.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IXfeFileManager))]
    public class XfeFileManager : IXfeFileManager
    {
        /// <summary>
        /// Shared by every instance because it is static. Maps each open assay's full path to the
        /// stream this class keeps open on it. Entries are added by Open, HasConfigurationFiles and
        /// ConvertToArchiveAssayFile, and removed by Close, which also disposes the stream.
        /// </summary>
        private static readonly Dictionary<string, Stream> OpenFiles = new Dictionary<string, Stream>();
        /// <summary>
        /// Template paths marked open by CreateAssayFromTemplate and SaveNewTemplate. It is a List,
        /// so one path can appear more than once, and each CloseTemplateFile call removes only one
        /// occurrence.
        /// </summary>
        private static readonly List<string> OpenTemplateFiles = new List<string>();
        /// <summary>
        /// This is a list of assays taken before performing a save. This will allow the audit
        /// to look for what values were changed.
        /// </summary>
        private static readonly Dictionary<string, IXfeAssay> AuditAssays = new Dictionary<string, IXfeAssay>();

        /// <summary>
        /// List of active Task/DriveName pairs that are getting template files.
        /// </summary>
        private List<TaskManager> _templatesTasks;
        /// <summary>
        /// Template lookups are started with this token; nothing in this class cancels it.
        /// </summary>
        private CancellationTokenSource _recentDesgignsCancellationToken = new CancellationTokenSource();
        private CancellationTokenSource _templatesCancellationToken = new CancellationTokenSource();
        /// <summary>
        /// Replaced with a fresh source whenever GetRecentAnalysis cancels a running lookup with
        /// force set.
        /// </summary>
        private CancellationTokenSource _recentResultsCancellationToken = new CancellationTokenSource();
        private Task _recentResultsTask;
        private bool _FromUtility;
        /// <summary>
        /// Path the assay had before SaveAssayAsCopy renamed it. GetSaveFileName reads its
        /// extension to pick the dialog filter, and UpdateCache sends it as the old name.
        /// </summary>
        private string _originalName;

        /// <summary>
        /// Used to enforce operations which access the Files with to be lock & hence be thread safe
        /// </summary>
        private static readonly object[] Lock = new object[1];

        /// <summary>
        /// Export services to handle writing files
        /// </summary>
        private IXfeExportService _exportService;

        private IXfeExportService ExportService
        {
            // Resolved lazily through the service locator on first use, then reused.
            get { return _exportService ?? (_exportService = ServiceLocator.Current.GetInstance<IXfeExportService>()); }
        }

        /// <summary>
        /// Defines the ConfigurationFilesDirectory
        /// </summary>
        private const string ConfigurationFilesDirectory = "conf";

        /// <summary>
        /// Defines the plate service
        /// </summary>
        private IXfePlateService _plateService;

        /// <summary>
        /// Defines the plate service
        /// </summary>
        [Import]
        protected IXfePlateService PlateService
        {
            // Uses the injected instance when MEF set one; otherwise resolves it once from the
            // service locator.
            get { return _plateService ?? (_plateService = ServiceLocator.Current.GetInstance<IXfePlateService>()); }

            set { _plateService = value; }
        }

        /// <summary>
        /// Defines the cartridge service
        /// </summary>
        private IXfeCartridgeService _cartridgeService;

        /// <summary>
        /// Defines the cartridge service
        /// </summary>
        [Import]
        protected IXfeCartridgeService CartridgeService
        {
            get
            {
                // Same lazy fallback as PlateService: an injected value wins, otherwise it is
                // resolved once and cached.
                return _cartridgeService ?? (_cartridgeService = ServiceLocator.Current.GetInstance<IXfeCartridgeService>());
            }

            set { _cartridgeService = value; }
        }

        /// <summary>
        /// Returns a collection of all the open Assay paths vs name.
        /// </summary>
        public Dictionary<string, Stream> OpenAssays
        {
            get
            {
                // Returns the live static dictionary itself. Callers that change it change the
                // open-file bookkeeping for the whole process.
                return OpenFiles;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the file manager is called from Universal Data Utility to open a file where alerts and warnings are not needed.
        /// </summary>
        public bool FromUtility
        {
            get
            {
                return _FromUtility;
            }

            set
            {
                _FromUtility = value;
            }
        }

        /// <summary>
        /// Defines the _automationService
        /// </summary>
        private IXfeAutomationService _automationService;

        /// <summary>
        /// Defines the automation service
        /// </summary>
        [Import]
        protected IXfeAutomationService AutomationService
        {
            get
            {
                return _automationService ?? (_automationService = ServiceLocator.Current.GetInstance<IXfeAutomationService>());
            }

            set { _automationService = value; }
        }

        #region public method

        /// <summary>
        ///     Default CTOR
        /// </summary>
        public XfeFileManager()
        {
            FromUtility = false;
        }

        /// <summary>
        /// Opens an assay.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <param name="access"></param>
        /// <param name="autoClose">if set to <c>true</c> [automatic close].</param>
        /// <param name="allowAsyr"></param>
        /// <returns>Assay object</returns>
        public IXfeAssay Open(string fileName, FileAccess access = FileAccess.ReadWrite, bool autoClose = false, bool allowAsyr = false)
        {
            // Each of these early exits shows a dialog and returns null instead of throwing, so
            // callers must check for null.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                DialogService.ShowError("Files Open", "This file name is not valid.");
                return null;
            }

            if (!ComplianceService.Get<IProvideStorage>().Exists(fileName))
            {
                DialogService.ShowError("Files Open", "File " + fileName + " cannot be found.");
                return null;
            }

            // Results with the .asyr extension are refused unless the caller opts in with
            // allowAsyr.
            if (!allowAsyr && ".asyr".Equals(Path.GetExtension(fileName)))
            {
                DialogService.ShowError("Files Open", "Invalid file type.");
                return null;
            }

            // Check for a new file
            IXfeAssay assay = CheckForImport(fileName);

            if (assay == null)
            {
                // The stream is opened and then registered under the shared lock, so two threads
                // cannot both register the same path.
                lock (Lock)
                {
                    Stream stream = null;
                    try
                    {
                        // First tries the caller's access mode. If write access is denied, the
                        // file is reopened read-only; such an assay can still be viewed, but every
                        // image or configuration write will throw "cannot be written to".
                        stream = ComplianceService.Get<IProvideStorage>().Open(fileName, FileMode.Open, access, FileShare.ReadWrite);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        stream = ComplianceService.Get<IProvideStorage>().Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    }

                    assay = XfeAssaySerializer.Deserialize(stream);
                    if (assay == null)
                    {
                        DialogService.ShowError("Files Open", "This file cannot be opened. The file may be corrupted.");
                        return null;
                    }

                    if (assay.IsTemplate)
                    {
                        assay.AssayTemplate = fileName;

                        // A note of four or more characters that starts with "{\" and ends with
                        // "}" is treated as legacy RTF and blanked for templates.
                        if (assay.Notes != null && assay.Notes.Length > 3 && assay.Notes[0] == '{' && assay.Notes[1] == '\\' && assay.Notes[assay.Notes.Length - 1] == '}')
                        {
                            // Do not allow notes to display the rtf... that is legacy rtf
                            assay.Notes = string.Empty;
                        }
                    }

                    var assayImp = assay as XfeAssay;
                    if (!string.IsNullOrWhiteSpace(assayImp.CartridgeBarcode))
                    {
                        assayImp.Cartridge.SetBarcode(assayImp.CartridgeBarcode);
                    }

                    if (!string.IsNullOrWhiteSpace(assayImp.PlateBarcode))
                    {
                        assayImp.Plate.SetBarcode(assayImp.PlateBarcode);
                    }

                    if (assayImp.Protocol.Instructions.Count == 0)
                    {
                        DialogService.ShowError("Files Open", "This file cannot be opened. The file may be corrupted.");
                        return null;
                    }

                    // A leading calibration step is always set to take targets from the barcode.
                    // QC assays are the one case that does not load the plate after calibration.
                    if (assayImp.Protocol.Instructions[0] is CalibrationInstruction)
                    {
                        if (assayImp.AssayType != AssayType.QCAssay)
                        {
                            (assayImp.Protocol.Instructions[0] as CalibrationInstruction).LoadPlateAfterCalibration = true;
                        }

                        (assayImp.Protocol.Instructions[0] as CalibrationInstruction).GetTargetsFromBarcode = true;
                    }

                    //There was a design defect in data model/persistence where position was not a necessary field
                    //therefore it was not always set.  This caused UDU to be incompatible.
                    //Removing this field has been vetted as Tech Change with high risk/high priority.
                    //Instead, regenerate the position after each read, just in case we missed a vector somewhere
                    List<int> injectionPositionList = new List<int>();
                    // Positions are rewritten 1-based in list order. For example, [Calibrate, Mix,
                    // Inject, Measure, Inject] gives injection positions [3, 5].
                    for (int i = 0; i < assayImp.Protocol.Instructions.Count; i++)
                    {
                        assayImp.Protocol.Instructions[i].Position = i + 1;
                        if (assayImp.Protocol.Instructions[i] is InjectionInstruction)
                        {
                            injectionPositionList.Add(assayImp.Protocol.Instructions[i].Position);
                        }
                    }

                    //There was a defect where the CommandHistoryList was getting out of sync from the protocol.
                    //This resulted in only the first port getting the proper Command history.  All other ports were 0
                    //In FileManager this happened because the command history generated from the Protocol always had a unique
                    //Port index (i.e. 4,5,6,....) instead of 1,2,3,...)
                    int injectionOrdinal = 0;
                    // Command history entries whose name contains "Inject" take the injection
                    // positions in order: the first gets 3, the second gets 5. There must be no
                    // more such entries than injection instructions, or the index throws.
                    foreach (CommandHistory commandHistory in assayImp.AssayDataSet.CommandHistory)
                    {
                        if (commandHistory.CommandName == "XF - PC_Inject" || commandHistory.CommandName.Contains("Inject"))
                        {
                            commandHistory.CommandIndex = injectionPositionList[injectionOrdinal];
                            injectionOrdinal += 1;
                        }
                    }

                    // The repairs in DoErrorCheck run before the name and path are assigned. A
                    // true result means the check failed and the open is abandoned.
                    if (DoErrorCheck(assay, fileName))
                    {
                        DialogService.ShowError("Files Open", "This file cannot be opened due to one or more values being corrupted.");
                        return null;
                    }

                    assay.FileName = fileName;
                    assay.Name = Path.GetFileNameWithoutExtension(fileName);

                    // Only assays that stay open are registered. Opening a path that is already
                    // registered is refused, so each path has at most one live stream.
                    if (!autoClose)
                    {
                        if (!OpenFiles.ContainsKey(assay.FileName))
                        {
                            OpenFiles.Add(assay.FileName, stream);
                        }
                        else
                        {
                            DialogService.ShowError("Cannot open file", "File is already open.");
                            return null;
                        }
                    }

                    if (AssayHelper.IsAssayCancelled(assay as XfeAssay))
                    {
                        DialogService.ShowWarning("Please note the information below:", "This file is the result of a cancelled Assay. Data may be incomplete.",  "Ok");
                    }

                    // With autoClose set, the stream is released at once and the path is never
                    // added to OpenFiles. The image, manifest and configuration methods will then
                    // report the file as not open.
                    if (autoClose)
                    {
                        // close the stream
                        stream.Close();
                        stream.Dispose();
                    }
                }

                // add to a file cache only if the assay was read from the file system
                if (!assay.IsTemplate && assay.TemplateId != XfeSettings.TestAssayTemplateID && DirectoryCacheProvider != null)
                {
                    AnalysisFileCacheProvider.Add(assay, false);
                    DirectoryCacheProvider.Add(assay.FileName, false);
                }
            }

            // Titration data is loaded for every path, including assays built by an import
            // service.
            if (assay.AssayType == AssayType.Titration)
            {
                var assayImp = assay as XfeAssay;
                AssayHelper.ReadTitrationData(assayImp);
            }

            // Snapshot of the assay as loaded, keyed by a new AuditGuid. SaveFile diffs against it
            // when auditing and replaces it after each successful save.
            IXfeAssay auditCopy = (IXfeAssay)assay.DeepClone();
            assay.AuditGuid = Guid.NewGuid();
            AuditAssays.Add(assay.AuditGuid.ToString(), auditCopy);

            return assay;
        }

        /// <summary>
        /// Reads an assay from a memory stream.
        /// </summary>
        /// <param name="ms">
        /// The memory stream.
        /// </param>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <returns>
        /// An Assay object.
        /// </returns>
        public IXfeAssay ReadFromStream(MemoryStream ms, string fileName)
        {
            // Unlike Open, this method reports failures by throwing rather than by showing
            // dialogs.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            // Rewinds so the same buffer can be read again after an earlier read.
            if (ms.CanSeek)
            {
                ms.Seek(0, SeekOrigin.Begin);
            }

            var assay = XfeAssaySerializer.Deserialize(ms);
            if (assay == null)
            {
                throw new XfeFileCorruptException();
            }

            var assayImp = assay as XfeAssay;
            if (!string.IsNullOrWhiteSpace(assayImp.CartridgeBarcode))
            {
                assayImp.Cartridge.SetBarcode(assayImp.CartridgeBarcode);
            }

            if (!string.IsNullOrWhiteSpace(assayImp.PlateBarcode))
            {
                assayImp.Plate.SetBarcode(assayImp.PlateBarcode);
            }

            if (assayImp.Protocol.Instructions.Count == 0)
            {
                throw new XfeFileCorruptException();
            }

            // Unlike Open, both calibration flags are set here even for QC assays.
            if (assayImp.Protocol.Instructions[0] is CalibrationInstruction)
            {
                (assayImp.Protocol.Instructions[0] as CalibrationInstruction).LoadPlateAfterCalibration = true;
                (assayImp.Protocol.Instructions[0] as CalibrationInstruction).GetTargetsFromBarcode = true;
            }

            //There was a design defect in data model/persistence where position was not a necessary field
            //therefore it was not always set.  This caused UDU to be incompatible.
            //Removing this field has been vetted as Tech Change with high risk/high priority.
            //Instead, regenerate the position after each read, just in case we missed a vector somewhere
            List<int> injectionPositionList = new List<int>();
            for (int i = 0; i < assayImp.Protocol.Instructions.Count; i++)
            {
                assayImp.Protocol.Instructions[i].Position = i + 1;
                if (assayImp.Protocol.Instructions[i] is InjectionInstruction)
                {
                    injectionPositionList.Add(assayImp.Protocol.Instructions[i].Position);
                }
            }
            //There was a defect where the CommandHistoryList was getting out of sync from the protocol.
            //This resulted in only the first port getting the proper Command history.  All other ports were 0
            //In FileManager this happened because the command history generated from the Protocol always had a unique
            //Port index (i.e. 4,5,6,....) instead of 1,2,3,...)
            int injectionOrdinal = 0;
            foreach (CommandHistory commandHistory in assayImp.AssayDataSet.CommandHistory)
            {
                if (commandHistory.CommandName == "XF - PC_Inject" || commandHistory.CommandName.Contains("Inject"))
                {
                    commandHistory.CommandIndex = injectionPositionList[injectionOrdinal];
                    injectionOrdinal += 1;
                }
            }
            // The assay is named but never added to OpenFiles, so stream-based image access does
            // not work on it.
            assay.FileName = fileName;
            assay.Name = Path.GetFileNameWithoutExtension(fileName);

            // add to a file cache only if the assay was read from the file system
            if (!assay.IsTemplate && assay.TemplateId != XfeSettings.TestAssayTemplateID && this.DirectoryCacheProvider != null)
            {
                this.AnalysisFileCacheProvider.Add(assay, false);
                this.DirectoryCacheProvider.Add(assay.FileName, false);
            }

            // The repairs are applied to the assay, but a true result does not stop the return
            // here.
            DoErrorCheck(assay, fileName);
            return assay;
        }

        /// <summary>
        /// Create assay using an xfd template.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <returns>An assay object.</returns>
        public IXfeAssay CreateAssayFromTemplate(string fileName)
        {
            // Opened read-only with autoClose, so the template file is not held open or registered
            // while it is cloned.
            var template = Open(fileName, FileAccess.Read, true);
            if (template == null)
            {
                return null;
            }

            var newAssay = XfeAssaySerializer.Clone(template) as XfeAssay;

            // The autoClose open left nothing registered, so this close does no stream work;
            // saveOnClose must stay false so the template is not rewritten.
            Close(template, false);        // avoid auto save on close always false here

            template.Dispose();

            // A GUID file name marks the copy as not yet saved anywhere, which makes the next Save
            // ask for a real path.
            newAssay.FileName = Guid.NewGuid().ToString();

            if (".asyt".Equals(Path.GetExtension(fileName)))
            {
                newAssay.IsTemplate = true;
            }
            else
            {
                newAssay.IsTemplate = false;
            }

            // Records the template as in use; CloseTemplateFile removes one mark for it.
            this.OpenTemplateFile(fileName);

            return newAssay;
        }

        /// <summary>
        /// Called when an assay is run and we need to update the LastRunOn field on a template.
        /// </summary>
        /// <param name="assay"></param>
        public void SetLastRunDateOnTemplate(IXfeAssay assay)
        {
            try
            {
                var assayImp = assay as XfeAssay;

                //NOTE: This was added to stop exceptions thrown when we are trying to save a seahorse template.
                if (assay.IsTemplate && assay.IsSeahorseTemplate)
                {
                    return;
                }

                // Only an existing, writable template is updated. Seahorse templates are skipped
                // both before and after the existence check.
                if (ComplianceService.Get<IProvideStorage>().Exists(assayImp.AssayTemplate))
                {
                    var fileInfo = new FileInfo(assayImp.AssayTemplate);
                    if (fileInfo.IsReadOnly)
                    {
                        return;
                    }

                    if (assay.IsTemplate && assay.IsSeahorseTemplate)
                    {
                        return;
                    }

                    // Reopens the template from disk rather than editing the run assay, so only
                    // LastRunOn, its offset and RunCount change in the template.
                    XfeAssay templateToSave = Open(assayImp.AssayTemplate) as XfeAssay;
                    templateToSave.LastRunOn = DateTime.Now;
                    templateToSave.LastRunOnOffset = DateTimeOffset.Now;
                    templateToSave.RunCount++;
                    SaveAssayAsTemplate(templateToSave, templateToSave.Name, templateToSave.CreatedBy, templateToSave.TemplateNotes, templateToSave.IsSeahorseTemplate, true);
                    // Closing with saveOnClose true runs Save again after SaveAssayAsTemplate has
                    // already written the file.
                    Close(templateToSave, true);
                }
            }
            catch (Exception ex)
            {
                // Any failure is handled and swallowed, so a problem updating the template never
                // stops the caller's run flow.
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Saves the a XFE Assay file.  This is for creating a copy of the currently open assay.
        ///   1) Open the original file
        ///   2) Serialize the open file to a new file under a random name.
        ///   3) Leave the original file open, so that if they later open the original again we won't reload it from the file system.
        /// </summary>
        /// <param name="assay">The assay to save</param>
        /// <param name="NormalizationValues"></param>
        /// <param name="NormalizationUnit"></param>
        /// <param name="BaselineRates"></param>
        /// <param name="WellsToExclude"></param>
        /// <param name="EType"></param>
        /// <param name="NormalizationFactor"></param>
        /// <param name="addTemplate"></param>
        /// <returns>true if saved successfully</returns>
        public bool SaveAssayAsCopy(IXfeAssay assay, List<double> NormalizationValues, string NormalizationUnit, List<int> BaselineRates, List<int> WellsToExclude, ErrorType EType = ErrorType.StdDev, double NormalizationFactor = 1, bool addTemplate = true)
        {
            _originalName = assay.FileName;

            // Records whether the kept stream holds a zip archive rather than a plain assay file.
            // Only archives can carry an image manifest or configuration entries.
            bool stillOpen = OpenFiles.ContainsKey(_originalName) && OpenFiles[_originalName].CanRead && !XfeAssaySerializer.IsAssayFile(OpenFiles[_originalName]);
            bool hasManifest = stillOpen && GetAssayImageManifest(assay) != null;
            bool hasConfigurations = stillOpen && HasConfigurationFiles(assay);

            // The original stream must be released before the assay is renamed, because the
            // open-file map is keyed by the old path.
            Close(assay, false);
            assay.FileName = Guid.NewGuid().ToString();
            // If the archive has images or configuration files, the original path is passed as
            // sourceFile. Save then copies the whole zip first and writes the assay into that
            // copy, so those entries are kept.
            bool saved = Save(assay, string.Empty, true, true, false, false, true, NormalizationValues, NormalizationUnit, BaselineRates, WellsToExclude, EType, NormalizationFactor, null, hasManifest || hasConfigurations ? _originalName : null, addTemplate, true);
            // On failure the old name is restored and the original is reopened, putting the
            // open-file state back as it was.
            if (!saved)
            {
                assay.FileName = _originalName;
                Open(_originalName);
            }

            return saved;
        }

        /// <summary>
        /// Upload the assay to the vault.
        /// </summary>
        /// <param name="filepath">
        /// The file path.
        /// </param>
        /// <param name="comment">
        /// The comment.
        /// </param>
        public void UploadAssayToVault(string filepath, string comment = null)
        {
            // Only publishes the event; the actual upload is done by whoever subscribes to
            // CommitReadyEvent.
            this.eventAggregator.GetEvent<CommitReadyEvent>().Publish(new CommitReadyEventArgs(filepath, comment));
        }

        /// <summary>
        /// Saves the a XFE Assay file.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="allowOverwrite">if set to <c>true</c> [allow overwrite].</param>
        /// <param name="saveAs"></param>
        /// <param name="autoclose">if set to <c>true</c> [autoclose].</param>
        /// <param name="autoName"></param>
        /// <param name="updateCache"></param>
        /// <param name="NormalizationValues"></param>
        /// <param name="NormalizationUnit"></param>
        /// <param name="BaselineRates"></param>
        /// <param name="WellsToExclude"></param>
        /// <param name="EType"></param>
        /// <param name="NormalizationFactor"></param>
        /// <param name="images"></param>
        /// <param name="sourceFile"></param>
        /// <param name="addTemplate"></param>
        /// <param name="doCheck"></param>
        /// <param name="askForNewFileOnError"></param>
        /// <returns>
        /// True if saved
        /// </returns>
        public bool Save(IXfeAssay assay, string fileName = "", bool allowOverwrite = true, bool saveAs = false, bool autoclose = false,
            bool autoName = false, bool updateCache = true, List<double> NormalizationValues = null, string NormalizationUnit = "", List<int> BaselineRates = null, List<int> WellsToExclude = null,
            ErrorType EType = ErrorType.StdDev, double NormalizationFactor = 1, IEnumerable<ICycloneImageSet> images = null, string sourceFile = null, bool addTemplate = true, bool doCheck = true,
            bool askForNewFileOnError = true)
        {
            // Despite its name, this flag ends up holding "saved" (true) or "not saved" (false),
            // and it is what the method returns.
            bool cancelled = false;
            bool saveNote = false;
            bool isSavingAs = saveAs;
            bool nameGiven = !string.IsNullOrWhiteSpace(fileName);

            TraceHelper.WriteInfo("Save; Saving assay file " + fileName);
            if (assay == null)
            {
                throw new ArgumentNullException("assay");
            }
            // Every save stamps the current format version, so DoErrorCheck's version-based fixes
            // do not run again on files written here.
            assay.VersionStamp = XfeAssay.CurrentVersionStamp;
            // Seahorse templates cannot be saved in place. The dialog explains why, and true is
            // returned so callers do not treat this as a failure.
            if (assay.IsTemplate && assay.IsSeahorseTemplate && !saveAs)
            {
                DialogService.Show("Save Error", "This template cannot be changed. Please use Duplicate and edit the new template.", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return true;
            }

            assay.ModifiedOn = DateTime.Now;
            assay.ModifiedOnOffset = DateTimeOffset.Now;
            assay.ModifiedBy = Environment.UserName;

            var saveFileExt = Path.GetExtension(fileName);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                if (autoName)
                {
                    // Uses the sortable "s" format, which contains colons. SaveFile passes the
                    // name through GetSafeFileName before any file is created.
                    fileName = "Assay_" + DateTime.Now.ToString("s") + ".xflr";
                }
                else
                {
                    // GetSaveFileName returns true when a usable name was chosen and false when
                    // the operator cancelled.
                    cancelled = GetSaveFileName(assay, saveAs, saveFileExt, out fileName, out isSavingAs, addTemplate);
                    if (!cancelled)
                    {
                        return false;
                    }
                }

                assay.FileName = fileName;
                assay.Tag = fileName;
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                TraceHelper.WriteError("Save; Operator did not select a file save path");
                return false;
            }

            WaitCursor.Show();

            // Only for final save after assay has run
            if (assay.HasRun())
            {
                ServiceLocator.Current.GetInstance<IEventAggregator>().GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.AssaySaveDisabled));
            }

            try
            {
                saveFileExt = Path.GetExtension(fileName);
                if (!String.IsNullOrWhiteSpace(saveFileExt))
                {
                    // Only these four extensions are written as assay files; every other extension
                    // is sent to Export.
                    if (".xflr".Equals(saveFileExt) || ".asyr".Equals(saveFileExt) || ".asyd".Equals(saveFileExt) || ".asyt".Equals(saveFileExt))
                    {
                        TraceHelper.WriteInfo("Save; Saving {0} file {1}", saveFileExt, fileName);
                        if (".asyt".Equals(saveFileExt))
                        {
                            assay.IsTemplate = true;
                            saveNote = true;
                        }
                        else
                        {
                            assay.IsTemplate = false;
                        }

                        // Creation fields are refreshed only for assays that have not run, so run
                        // results keep their original creator and creation time.
                        if (!assay.HasRun())
                        {
                            assay.CreatedBy = string.IsNullOrWhiteSpace(assay.CreatedBy) ? Environment.UserName : assay.CreatedBy;
                            assay.CreatedOn = DateTime.Now;
                            assay.CreatedOnOffset = DateTimeOffset.Now;
                        }

                        lock (Lock)
                        {
                            // An in-place template save writes a data-free clone, so the caller's
                            // assay keeps its data. A template save-as goes through
                            // SaveAsTemplateFile instead.
                            if (saveNote)
                            {
                                if (!saveAs)
                                {
                                    var assayImp = XfeAssaySerializer.Clone(assay) as XfeAssay;
                                    assayImp.ClearData();    //to avoid serialization of all data when template is saved
                                    cancelled = SaveFile(assayImp, fileName, allowOverwrite, autoclose, autoName, updateCache, isSavingAs, true, doCheck, true);
                                    Close(assayImp, false);
                                }
                                else
                                {
                                    cancelled = SaveAsTemplateFile(assay, fileName);
                                }
                            }
                            else
                            {
                                // Without a source file the target is fully rewritten. With one,
                                // the target already holds the copied zip, so truncation is
                                // switched off and overwriting is forced.
                                bool truncate = true;
                                if (!string.IsNullOrEmpty(sourceFile))
                                {
                                    allowOverwrite = true;
                                    truncate = false;
                                    // Paths are compared case-insensitively. When the source and
                                    // target are the same file, the copy is skipped so the file is
                                    // not truncated into itself.
                                    if (!Path.GetFullPath(fileName).Equals(Path.GetFullPath(sourceFile), StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        using (Stream stream = ComplianceService.Get<IProvideStorage>().Open(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                                        {
                                            using (Stream saving = ComplianceService.Get<IProvideStorage>().Open(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                                            {
                                                stream.CopyTo(saving);
                                            }
                                        }
                                    }
                                }

                                cancelled = SaveFile(assay, fileName, allowOverwrite, autoclose, autoName, updateCache, isSavingAs, truncate, doCheck, askForNewFileOnError);
                            }
                        }
                    }
                    else
                    {
                        TraceHelper.WriteWarning("Save; Not a design or runtime file, treating as an export");
                        Export(assay as IXfeAssay, fileName, true, true, NormalizationValues, NormalizationUnit, BaselineMode.Off, BaselineRates, WellsToExclude, EType, NormalizationFactor);
                        cancelled = false;
                    }
                }

                // A template reached through a real save-as (its name got from GetSaveFileName)
                // reports false even after SaveAsTemplateFile has run, so SaveAssayAsCopy puts the
                // assay back on its own file; a name the caller gives (SaveNewTemplate) reports
                // the write.
                if (saveAs && isSavingAs && !nameGiven)
                {
                    if (saveNote)
                    {
                        cancelled = false;
                    }
                }

                // Only for final save after assay has run
                if (assay.HasRun())
                {
                    ServiceLocator.Current.GetInstance<IEventAggregator>().GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.AssaySaveEnabled));
                }
            }
            catch (Exception)
            {
                // Only for final save after assay has run
                if (assay.HasRun())
                {
                    ServiceLocator.Current.GetInstance<IEventAggregator>().GetEvent<SystemStatusChangeEvent>().Publish(new SystemStatusChange(SystemStatusChangeEventType.AssaySaveEnabled));
                }

                throw;
            }

            return cancelled;
        }

        /// <summary>
        /// Gets the save file name.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="saveAs"></param>
        /// <param name="ext">The ext.</param>
        /// <param name="newFileName">if set to <c>true</c> [save as].</param>
        /// <param name="isSaveAs"></param>
        /// <param name="addTemplate"></param>
        /// <returns>True if operation cancelled; false if save file is good.</returns>
        private bool GetSaveFileName(IXfeAssay assay, bool saveAs, string ext, out string newFileName, out bool isSaveAs, bool addTemplate = true)
        {
            // Starts from the current file name; a new assay is recognised by IsNew, not by this
            // value.
            newFileName = assay.FileName;
            isSaveAs = false;

            if (!assay.IsNew())
            {
                ext = Path.GetExtension(newFileName);
            }

            var assayImp = assay as XfeAssay;
            // The first assignment is overwritten at once, so the results extension offered is
            // always .xflr.
            var fileExt = assayImp.AssayDataSet.O2DataModifiers.O2CalculationMethod == O2CalculationMethod.IsotropicPrecise ? ".xflr" : ".asyr";
            fileExt = ".xflr";

            // Legacy design extensions are renamed in place: to the results extension when the
            // assay has run, otherwise to .asyt. The dialog is then always shown.
            if (".xfd".Equals(ext) || ".asy".Equals(ext))
            {
                saveAs = true;
                assay.FileName = assay.FileName.Replace(ext, assay.HasRun() ? fileExt : ".asyt");
            }

            string saveAsFileName = assay.IsNew() ? assay.Name : assay.FileName;
            if (".ast".Equals(ext))
            {
                saveAs = true;
                assay.FileName = assay.FileName.Replace(ext, ".asyt");
            }

            bool saveAsConversion = false;
            // An .asyd design is always re-saved under the results extension. Both the filter and
            // the suggested name are forced to it below.
            if (!string.IsNullOrEmpty(assay.FileName) && Path.GetExtension(assay.FileName).ToLower() == ".asyd")
            {
                saveAsConversion = true;
            }

            if (saveAsConversion || assay.IsNew() || string.IsNullOrWhiteSpace(newFileName) || saveAs)
            {
                // The aggregate returns its seed unchanged, so the export services have no effect
                // on this filter.
                var filter = ExportServices.Aggregate(assay.HasRun() ? "Assay Analyze|*" + fileExt + "|Assay Template|*.asyt" : "Assay Template|*.asyt", (current, xfeExportService) => current);
                string originalExtension = "";

                if (saveAs)
                {
                    originalExtension = Path.GetExtension(_originalName);
                }
                
                if (!assay.HasRun())
                {
                    filter = assay.IsNew() ? "Assay Analyze|*" + fileExt : "Assay Template|*.asyt";
                }
                else if (saveAs && originalExtension == ".xflr")
                {
                    if (addTemplate)
                    {
                        filter = "Assay Analyze|*.xflr|Assay Template|*.asyt";
                    }
                    else
                    {
                        filter = "Assay Analyze|*.xflr";
                    }
                }
                else if (saveAs && originalExtension == ".asyr")
                {
                    if (addTemplate)
                    {
                        filter = "Assay Analyze| *.asyr|Assay Template|*.asyt";
                    }
                    else
                    {
                        filter = "Assay Analyze| *.asyr";
                    }
                }

                if (saveAsConversion)
                {
                    filter = "Assay Analyze|*" + fileExt;
                    saveAsFileName = Path.ChangeExtension(saveAsFileName, fileExt);
                }

                try
                {
                    // In automation runs or named-window mode, no dialog is shown and a
                    // timestamped name is generated.
                    bool autofilename = ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames);

                    if (AutomationService.IsRunning || autofilename)
                    {
                        newFileName = SaveAutoFileName(assay, filter, saveAsFileName, fileExt);
                    }
                    else if (saveAs)
                    {
                        // For QC save-as, the suggested name is cut down to drive root plus file
                        // name, so the dialog opens at the root.
                        if (assay.AssayType == AssayType.QCAssay)
                        {
                            var pathRoot = Path.GetPathRoot(saveAsFileName);
                            var fileName = Path.GetFileName(saveAsFileName);
                            saveAsFileName = pathRoot + fileName;
                        }

                        newFileName = DialogService.GetSaveFileName("Save Assay As", filter, saveAsFileName, true);
                    }
                    else if (assay.AssayType == AssayType.QCAssay)
                    {
                        var dateTime = DateTime.Now;
                        string month = dateTime.Month.ToString();
                        string day = dateTime.Day.ToString();
                        string hour = dateTime.Hour.ToString();
                        string minute = dateTime.Minute.ToString();
                        // Each field is zero-padded to two digits. For example, month 3, day 7 at
                        // 9:05 gives "0307" and "0905" in QCAssay_<serial>_<year>0307_0905.xflr.
                        if (month.Length == 1)
                        {
                            month = "0" + month;
                        }
                        if (day.Length == 1)
                        {
                            day = "0" + day;
                        }
                        if (hour.Length == 1)
                        {
                            hour = "0" + hour;
                        }
                        if (minute.Length == 1)
                        {
                            minute = "0" + minute;
                        }
                        String savename = "QCAssay_" + assay.InstrumentSerialNumber + "_" + dateTime.Year.ToString() + month + day + "_" + hour + minute;
                        // The configured QC directory is joined directly, so it must end with a
                        // path separator.
                        newFileName = ConfigurationService.Get<string>(ConfigurationSetting.QCAssaysDirectory) + savename  + ".xflr";
                    }
                    else
                    {
                        newFileName = DialogService.GetSaveFileName("Save Assay", filter, saveAsFileName, true);
                    }
                }
                catch (PathTooLongException)
                {
                    DialogService.ShowMessage("The file name and path are too long, please try a new directory or file name.", "OK");
                    newFileName = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(newFileName))
                {
                    TraceHelper.WriteInfo("GetSaveFileName; User cancelled as the file save name");
                    return false;
                }

                // Reports that a new path was chosen. Callers then treat the write as a save-as,
                // which closes the write stream and reopens the file through Open.
                isSaveAs = true;

                TraceHelper.WriteInfo("GetSaveFileName; User selected {0} as the file save name", newFileName);
            }

            return true;
        }

        /// <summary>
        /// The save file.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="fileName">The file name.</param>
        /// <param name="allowOverwrite">if set to <c>true</c> [allow overwrite].</param>
        /// <param name="autoclose">if set to <c>true</c> [autoclose].</param>
        /// <param name="autoName"></param>
        /// <param name="updateCache">if set to <c>true</c> [update cache].</param>
        /// <param name="isSaveAs"></param>
        /// <param name="truncate"></param>
        /// <param name="doCheck"></param>
        /// <param name="askForNewFileOnError"></param>
        /// <returns>
        /// True if the save operation was successful.
        /// </returns>
        private bool SaveFile(IXfeAssay assay, string fileName, bool allowOverwrite, bool autoclose, bool autoName, bool updateCache, bool isSaveAs, bool truncate = true, bool doCheck = true, bool askForNewFileOnError = true)
        {
            try
            {
                if (doCheck)
                {
                    // The check's result is ignored here; only its in-place repairs matter before
                    // writing.
                    DoErrorCheck(assay, "");
                }

                //Replace any offending characters in the file name.
                fileName = RegexHelper.GetSafeFileName(fileName);
                assay.Name = Path.GetFileNameWithoutExtension(fileName);
                assay.FileName = fileName;                
                // The stored version counter goes up once per call to SaveFile, including calls
                // that later fail.
                assay.CurrentVersion = ++assay.CurrentVersion;

                var filExtension = Path.GetExtension(assay.FileName).ToLower();
                if (filExtension == ".xflr")
                {
                    var calculationMethod = (assay as XfeAssay).AssayDataSet.O2DataModifiers.O2CalculationMethod;
                }

                // Auditing runs only in named-window mode and needs the snapshot taken at open
                // time. Assays without one are not audited.
                if (ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames))
                {
                    IXfeAssay pastAssay;
                    AuditAssays.TryGetValue(assay.AuditGuid.ToString(), out pastAssay);
                    if (pastAssay != null)
                    {
                        XfeAssayAuditHelper.Audit(pastAssay as XfeAssay, assay as XfeAssay);
                    }
                }

                // An already-open file is written back into its kept stream. A plain-format file
                // is first rebuilt as a zip archive so it can hold images and configuration
                // entries.
                if (OpenFiles.ContainsKey(assay.FileName) && !isSaveAs)
                {
                    TraceHelper.WriteInfo("SaveFile; Opening existing file");
                    if (XfeAssaySerializer.IsAssayFile(OpenFiles[assay.FileName]))
                    {
                        ConvertToArchiveAssayFile(assay);
                    }

                    XfeAssaySerializer.Serialize(OpenFiles[assay.FileName], assay);
                }
                else
                {
                    TraceHelper.WriteInfo("SaveFile; Creating a new file");
                    // Named-window mode always overwrites, and it moves run results and templates
                    // into the instrument directories, keeping only the file name.
                    if (ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames))
                    {
                        allowOverwrite = true;
                        if (assay.HasRun() &&
                            (string.Equals(Path.GetExtension(fileName), ".asyr", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(Path.GetExtension(fileName), ".xflr")))
                        {
                            fileName = ConfigurationService.Get<string>(ConfigurationSetting.InstAssaysDirectory) + Path.GetFileName(fileName);
                        }
                        else if (assay.IsTemplate)
                        {
                            fileName = ConfigurationService.Get<string>(ConfigurationSetting.InstTemplatesDirectory) + Path.GetFileName(fileName);
                        }
                    }

                    if (ComplianceService.Get<IProvideStorage>().Exists(fileName))
                    {
                        if (ComplianceService.Get<IProvideStorage>().IsReadOnly(fileName))
                        {
                            DialogService.Show("Save Error", "Unable to save this file, it is set to Read-only.", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return false;
                        }
                        else
                        {
                            // With autoName, a clash picks the next free "@n" name instead of
                            // asking the operator.
                            if (autoName)
                            {
                                TraceHelper.WriteWarning("SaveFile; A file with the same name already exists in the target directory");
                                assay.FileName = (!ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames)) ? GetNextFileName(fileName) : (ConfigurationService.Get<string>(ConfigurationSetting.InstAssaysDirectory) + Path.GetFileName(GetNextFileName(fileName)));
                            }
                            else if (!allowOverwrite)
                            {
                                while (ComplianceService.Get<IProvideStorage>().Exists(fileName))
                                {
                                    TraceHelper.WriteWarning("SaveFile; A file with the same name already exists in the target directory");
                                    // A clashing template is renamed "Name - Copy 2", then "- Copy
                                    // 3" and so on until free. For example, "Mito.asyt" becomes
                                    // "Mito - Copy 2.asyt" if that name is unused.
                                    if (".asyt".Equals(Path.GetExtension(fileName)))
                                    {
                                        bool newFileFound = false;
                                        int copyNumber = 2;
                                        string path = Path.GetDirectoryName(fileName);
                                        string nameOnly = Path.GetFileNameWithoutExtension(fileName);
                                        string extension = Path.GetExtension(fileName);
                                        while (!newFileFound)
                                        {
                                            string newNameOnly = nameOnly + " - Copy " + copyNumber.ToString();
                                            string testName = path + "\\" + newNameOnly + extension;
                                            if (!ComplianceService.Get<IProvideStorage>().Exists(testName))
                                            {
                                                newFileFound = true;
                                                fileName = testName;
                                                assay.Name = newNameOnly;
                                                assay.FileName = testName;
                                            }

                                            copyNumber++;
                                        }
                                    }
                                    else
                                    {
                                        DialogService.ShowMessage("A file with the same name already exists in the target directory, please select a new directory or file name.", "OK");
                                        // Other file types ask for a new name and keep looping
                                        // while it clashes; clearing the dialog cancels the save.
                                        fileName = DialogService.GetSaveFileName("Results File", !assay.HasRun() ? "Assay Template|*.asyt" : "Assay Analyze|*.xflr", Path.GetFileName(fileName), false);
                                        if (string.IsNullOrWhiteSpace(fileName))
                                        {
                                            TraceHelper.WriteError("SaveFile; Operator cancelled save new assay command");
                                            return false;
                                        }
                                    } // end if not a template
                                }     // end while

                                // The path chosen above decides the type: a .asyt name is saved as
                                // a template, and any other name clears the template flag.
                                if (Path.GetExtension(fileName) == ".asyt")
                                {
                                    SaveAssayAsTemplate(assay, assay.Name, assay.CreatedBy, assay.TemplateNotes, false, false);
                                }
                                else
                                {
                                    assay.IsTemplate = false;
                                }
                                
                                assay.FileName = fileName;
                            }     // end if (!allowOverwrite)
                        }         // end if (ComplianceService.Get<IProvideStorage>().IsReadOnly(fileName))
                    }             // end if (ComplianceService.Get<IProvideStorage>().Exists(fileName))

                    // OpenOrCreate does not truncate. A shorter serialisation over a longer old
                    // file relies on the serializer to handle the leftover bytes.
                    Stream stream = ComplianceService.Get<IProvideStorage>().Open(assay.FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                    try
                    {
                        XfeAssaySerializer.Serialize(stream, assay);

                        // The stream is always disposed in finally, so after this point no stream
                        // is kept for this path in the new-file branch.
                        if (autoclose)
                        {
                            stream.Close();
                        }
                        else
                        {
                            if (isSaveAs)
                            {
                                stream.Close();
                            }
                        }
                    }

                    finally
                    {
                        if (stream != null)
                        {
                            stream.Dispose();
                        }
                    }

                    // A save-as reopens the new file through Open. That registers its stream in
                    // OpenFiles and takes a fresh audit snapshot.
                    if (isSaveAs)
                    {
                        Open(assay.FileName);
                    }

                }

                if (!FromUtility && !string.IsNullOrEmpty(fileName) && System.IO.Path.GetExtension(fileName) == ".asyd")
                {
                    // Only the XFp instrument types get this notice after a design file is saved.
                    if (AppAndInstrumentLocator.XfpGuid == assay.Instrument || AppAndInstrumentLocator.XfpHGuid == assay.Instrument)
                    {
                        //Per MOPS-1661 Wave can only run TF not Design files.
                        DialogService.Show("Save as design", "Save was successful.  Please note design files cannot be used on XFp. Only Template files can be used and brought into XFp", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                }

                // After a results save, an empty or missing file is reported to the operator. The
                // size check is skipped in named-window mode.
                if (System.IO.Path.GetExtension(fileName) == ".asyr" || System.IO.Path.GetExtension(fileName) == ".xflr")
                {
                    if (!ComplianceService.Get<IProvideStorage>().Exists(fileName))
                    {
                        DialogService.Show("Save error", "The file was not saved. Please try again at a different location.", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                    else if (!ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames) && new FileInfo(fileName).Length == 0)
                    {
                        DialogService.Show("Save error", "The file was not properly saved. Please try again at a different location.", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                }

                if (assay.TemplateId != XfeSettings.TestAssayTemplateID && updateCache)
                {
                    UpdateCache(assay);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
                string fileExt = Path.GetExtension(fileName);
                // A failed template save clears its audit trail and rethrows, so the caller
                // restarts the whole save.
                if (".asyt".Equals(fileExt))
                {
                    AuditTrailManager.AuditTrailClear(assay.FileName);
                    throw;    //no method to have a separate file so throw to restart save operation.
                }
                else
                {
                    // Other file types may offer a new location. The result of that retry becomes
                    // this method's result, and the audit snapshot below is not refreshed.
                    bool result = askForNewFileOnError &&
                                  WriteNewFile(assay.FileName, assay, allowOverwrite, autoclose, autoName, updateCache,
                                      isSaveAs, truncate, doCheck);
                    return result;
                }
            }

            //Once changes have been successfully saved, update the assay in the dictionary.
            AuditAssays.Remove(assay.AuditGuid.ToString());
            AuditAssays.Add(assay.AuditGuid.ToString(), (IXfeAssay)assay.DeepClone());
            TraceHelper.WriteInfo("SaveFile; File saved as " + assay.FileName);

            return true;
        }


        /// <summary>
        /// The save auto file name.
        /// </summary>
        /// <param name="assay">
        /// The assay.
        /// </param>
        /// <param name="filter">
        /// The filter.
        /// </param>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <param name="saveFileExt"></param>
        /// <returns>
        /// The save auto file name.
        /// </returns>
        private string SaveAutoFileName(IXfeAssay assay, string filter, string fileName, string saveFileExt)
        {
            // Picks the target directory. The filter argument and the assay's template path do not
            // affect the name.
            var path = ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames) ? ConfigurationService.Get<string>(ConfigurationSetting.InstAssaysDirectory) : ConfigurationService.Get<string>(ConfigurationSetting.PathToAssaySaveFolder);
            string templatePart = assay.AssayTemplate;                          // example: \custom kit\Test Seahorse Template.asyt
            string fileNamePart = assay.Name;                                   // NOTE: does not include the extension
            string directoryOnly = Path.GetFullPath(fileNamePart);              // example: \custom kit\    -or- C:\dir\*.*
            // hh is the 12-hour clock. For example, a name "Run" with ".xflr" gives
            // "<dir>Run-<yyyyMMdd>_<hhmmss>.xflr".
            string partToAdd = string.Format("-{0}", DateTime.Now.ToString("yyyyMMdd_hhmmss"));
            string fileNameAndPartToAdd = fileNamePart + partToAdd;
            string fileOnly = fileNameAndPartToAdd;                             // .\Test Seahorse Template-20130619_051114
            // The directory is joined directly, so the configured path must end with a separator.
            string finalFileName = path + fileNameAndPartToAdd + saveFileExt;   // \custom kit\Test Seahorse Template-20130619_051114.xflr 
            return finalFileName;
        }

        /// <summary>
        /// Gets a list of configuration files associated with the assay
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <returns>
        /// A list of configuration files.
        /// </returns>
        /// <exception cref="XfeFileException">Assay file  + fileName +  is not currently open.</exception>
        /// <exception cref="XfeFileException">Assay file  + fileName +  cannot be read.</exception>
        /// <exception cref="XfeFileWrongTypeException"></exception>
        public IVortexAssayManifest GetAssayImageManifest(IXfeAssay assay)
        {
            // .xfd files never have a manifest, and they are not required to be open.
            if (string.Equals(Path.GetExtension(assay.FileName), ".xfd", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var fileName = assay.FileName;
            if (OpenFiles.ContainsKey(fileName) == false)
            {
                throw new XfeFileException("Assay file " + fileName + " is not currently open.");
            }

            Stream fileStream = OpenFiles[fileName];
            if (!fileStream.CanRead)
            {
                throw new XfeFileException("Assay file " + fileName + " cannot be read.");
            }

            // A plain, non-zip assay file has no manifest; that gives null, not an exception.
            if (XfeAssaySerializer.IsAssayFile(fileStream))
            {
                return null;
            }

            try
            {
                // leaveOpen is true, so disposing the archive keeps the shared stream usable for
                // later calls.
                using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Read, true))
                {
                    var boundaryEntry = zipArchive.GetEntry(VortexAssayManifest.ManifestFileName);
                    if (boundaryEntry == null)
                    {
                        return null;
                    }

                    using (var strm = boundaryEntry.Open())
                    {
                        return (Vortex.Client.Domain.VortexAssayManifest)VortexAssayManifest.SerializerObj.Deserialize(strm);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError("GetAssayImageManifest; Exception while retrieving Assay Image Manifest: " + ex.Message);
            }

            return null;
        }

        // extract a specified image from a archive format assay into the temp directory in individual .jpg files.
        /// <summary>
        /// The extract image to temp folder.
        /// </summary>
        /// <param name="assay">
        /// The assay.
        /// </param>
        /// <param name="imagesetname">
        /// The imagesetname.
        /// </param>
        /// <param name="settype">
        /// The settype.
        /// </param>
        /// <param name="label">
        /// The label.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        /// <exception cref="XfeFileException"></exception>
        /// <exception cref="XfeFileException">
        /// </exception>
        /// <exception cref="XfeFileWrongTypeException"></exception>
        public string ExtractImageToTempFolder(IXfeAssay assay, string imagesetname, ImageSetType settype, string label)
        {
            var fileName = assay.FileName;
            if (OpenFiles.ContainsKey(fileName) == false)
            {
                throw new XfeFileException("Assay file " + fileName + " is not currently open.");
            }

            Stream fileStream = OpenFiles[fileName];
            if (!fileStream.CanRead)
            {
                throw new XfeFileException("Assay file " + fileName + " cannot be read.");
            }

            if (XfeAssaySerializer.IsAssayFile(fileStream))
            {
                throw new XfeFileWrongTypeException(fileName, "Assay Results");
            }

            // Characters not allowed in a folder name are replaced with "-". Only the temp folder
            // name uses this form; the zip lookup uses the original name.
            string validfilter = imagesetname;
            string invalidFileNameChars = "\\/:*?<>|";
            foreach (var c in invalidFileNameChars)
            {
                validfilter = validfilter.Replace(c.ToString(), "-");
            }

            var tempfolder = Path.GetTempPath();

            // create a directory for our mess
            var folder = assay.PlateBarcode;
            // Without a plate barcode, a random seven-digit folder is used. The same image set can
            // therefore land in different folders on different calls.
            if (folder == null)
            {
                folder = new Random().Next(1000000, 9999999).ToString();
            }

            tempfolder = Path.Combine(tempfolder, "Vortex", folder, validfilter);

            string outputFileName = null;
            using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Read, true))
            {
                // Entries may have been stored with either slash. The backslash form is tried
                // first, then the forward-slash form.
                var zipImageEntry = zipArchive.GetEntry(string.Format(@"images\{0}\{1}\{2}.jpg", settype, imagesetname, label)) ??
                                    zipArchive.GetEntry(string.Format("images/{0}/{1}/{2}.jpg", settype, imagesetname, label));

                // If the name is still not found, ":" is swapped to "_" and then "_" back to ":".
                // For example, "Set:1" is tried as "Set:1", then "Set_1", then "Set:1" again.
                if (zipImageEntry == null && imagesetname.Contains(":"))
                {
                    imagesetname = imagesetname.Replace(":", "_"); // backward comp
                    zipImageEntry = zipArchive.GetEntry(string.Format(@"images\{0}\{1}\{2}.jpg", settype, imagesetname, label)) ??
                                    zipArchive.GetEntry(string.Format("images/{0}/{1}/{2}.jpg", settype, imagesetname, label));
                }

                if (zipImageEntry == null && imagesetname.Contains("_"))
                {
                    imagesetname = imagesetname.Replace("_", ":"); // forward comp
                    zipImageEntry = zipArchive.GetEntry(string.Format(@"images\{0}\{1}\{2}.jpg", settype, imagesetname, label)) ??
                                    zipArchive.GetEntry(string.Format("images/{0}/{1}/{2}.jpg", settype, imagesetname, label));
                }

                // A missing image returns null after a warning rather than throwing.
                if (zipImageEntry == null)
                {
                    TraceHelper.WriteWarning("ExtractImageToTempFolder; Image not found for " + label + " in " + imagesetname + " in " + fileName);
                    return outputFileName;
                }

                if (!Directory.Exists(tempfolder))
                {
                    Directory.CreateDirectory(tempfolder);
                }

                outputFileName = Path.Combine(tempfolder, label + ".jpg");

                // An earlier extract of the same label in this folder is overwritten.
                zipImageEntry.ExtractToFile(outputFileName, true);
            }

            return outputFileName;
        }

        /// <summary>
        /// Updates image set names in assays that were affected by a substitution bug in the blending module.
        /// </summary>
        /// <param name="assay">The assay.</param>
        public void FixImageSetNamesInAssay(IXfeAssay assay)
        {
            var fileName = assay.FileName;
            if (OpenFiles.ContainsKey(fileName) == false)
            {
                throw new XfeFileException("Assay file " + fileName + " is not currently open.");
            }

            Stream fileStream = OpenFiles[fileName];
            if (!fileStream.CanWrite)
            {
                throw new XfeFileException("Assay file " + fileName + " cannot be written to.");
            }

            if (string.IsNullOrEmpty(assay.PlateBarcode))
            {
                throw new XfeFileException("Assay data does not include a plate barcode.");
            }

            // A plain-format file is converted first, because only a zip archive can be updated.
            if (XfeAssaySerializer.IsAssayFile(fileStream))
            {
                ConvertToArchiveAssayFile(assay);
            }

            // The stream is fetched again because the conversion replaced the map entry with a new
            // stream.
            fileStream = OpenFiles[fileName];
            if (!fileStream.CanWrite)
            {
                throw new XfeFileException("Assay file " + fileName + " cannot be written to.");
            }

            using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Update, true))
            {
                var manifest = zipArchive.GetEntry(VortexAssayManifest.ManifestFileName);
                // Without a manifest there is nothing to rename, and the archive is left
                // untouched.
                if (manifest == null)
                {
                    return;
                }

                if (manifest != null)
                {
                    Vortex.Client.Domain.VortexAssayManifest manifestData;
                    var serializer = VortexAssayManifest.SerializerObj;
                    using (var stream = manifest.Open())
                    {
                        manifestData = (Vortex.Client.Domain.VortexAssayManifest)serializer.Deserialize(stream);
                    }

                    // Original code suports backward compatibility of anly : to support the break in back comp at version 5 both need support.
                    // Instead of rewriting the entire compatibility approach just reverse the old wrongness and apply it.
                    // First, the ones that need to forward transform the : to _.
                    foreach (var imageSet in manifestData.ImageSets)
                    {
                        // Every ":" in image set names becomes "_", to match the entry names
                        // looked up by the "backward comp" step.
                        imageSet.Name = imageSet.Name.Replace(":", "_");  
                    }

                    using (var stream = new StreamWriter(manifest.Open()))
                    {
                        VortexAssayManifest.SerializerObj.Serialize(stream, manifestData);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a specific image from the assay.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="imagesetname">Name of the imageset.</param>
        /// <param name="settype">The type of the imageset.</param>
        /// <param name="label">The label=well position.</param>
        /// <returns>
        /// The bitmapimage.
        /// </returns>
        /// <exception cref="XfeFileException">Assay file  + fileName +  is not currently open.</exception>
        /// <exception cref="XfeFileException">Assay file  + fileName +  cannot be read.</exception>
        /// <exception cref="XfeFileWrongTypeException"></exception>
        public BitmapImage GetImageFromAssay(IXfeAssay assay, string imagesetname, ImageSetType settype, string label)
        {
            var fileName = assay.FileName;
            if (OpenFiles.ContainsKey(fileName) == false)
            {
                throw new XfeFileException("Assay file " + fileName + " is not currently open.");
            }

            Stream fileStream = OpenFiles[fileName];

            if (!fileStream.CanRead)
            {
                throw new XfeFileException("Assay file " + fileName + " cannot be read.");
            }

            if (XfeAssaySerializer.IsAssayFile(fileStream))
            {
                throw new XfeFileWrongTypeException(fileName, "Assay Results");
            }

            try
            {
                BitmapImage image = null;

                using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Read, true))
                {
                    // The same three-step name lookup as ExtractImageToTempFolder: both slash
                    // forms, then ":" to "_", then "_" to ":".
                    var zipImageEntry = zipArchive.GetEntry(string.Format(@"images\{0}\{1}\{2}.jpg", settype, imagesetname, label)) ??
                                        zipArchive.GetEntry(string.Format("images/{0}/{1}/{2}.jpg", settype, imagesetname, label));
                    if (zipImageEntry == null && imagesetname.Contains(":"))
                    {
                        imagesetname = imagesetname.Replace(":", "_"); // backward comp
                        zipImageEntry = zipArchive.GetEntry(string.Format(@"images\{0}\{1}\{2}.jpg", settype, imagesetname, label)) ??
                                        zipArchive.GetEntry(string.Format("images/{0}/{1}/{2}.jpg", settype, imagesetname, label));
                    }

                    if (zipImageEntry == null && imagesetname.Contains("_"))
                    {
                        imagesetname = imagesetname.Replace("_", ":");  // forward comp
                        zipImageEntry = zipArchive.GetEntry(string.Format(@"images\{0}\{1}\{2}.jpg", settype, imagesetname, label)) ??
                                        zipArchive.GetEntry(string.Format("images/{0}/{1}/{2}.jpg", settype, imagesetname, label));
                    }

                    if (zipImageEntry == null)
                    {
                        return null;
                    }

                    using (var strm = zipImageEntry.Open())
                    {
                        var buffer = new byte[zipImageEntry.Length];
                        // The buffer is sized from the entry's uncompressed length, so the whole
                        // JPEG is read into memory before decoding.
                        strm.Read(buffer, 0, (int)zipImageEntry.Length);

                        using (var jpgStream = new MemoryStream(buffer))
                        {
                            image = new BitmapImage();
                            image.BeginInit();
                            image.StreamSource = jpgStream;
                            // OnLoad decodes during EndInit, so the image stays valid after the
                            // MemoryStream is disposed.
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.UriCachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                            // The image is decoded at 4000 pixels wide, and the height follows the
                            // aspect ratio.
                            image.DecodePixelWidth = 4000;
                            image.EndInit();
                        }
                    }
                }

                return image;
            }
            catch (InvalidDataException)
            {
                TraceHelper.WriteError("GetImageFromAssay; Exception File " + fileName + " is corrupt.");
                throw new XfeFileCorruptException();
            }
        }

        /// <summary>
        /// Gets the image streams from assay.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="imagesetname">Name of the imageset.</param>
        /// <returns>List of streams for images in the image set.</returns>
        /// <exception cref="XfeFileException">Assay file  + fileName +  is not currently open.</exception>
        /// <exception cref="XfeFileException">Assay file  + fileName +  cannot be read.</exception>
        /// <exception cref="XfeFileWrongTypeException"></exception>
        public IEnumerable<Stream> GetImagesFromAssay(IXfeAssay assay, string imagesetname)
        {
            var fileName = assay.FileName;
            if (OpenFiles.ContainsKey(fileName) == false)
            {
                throw new XfeFileException("Assay file " + fileName + " is not currently open.");
            }

            Stream fileStream = OpenFiles[fileName];
            if (!fileStream.CanRead)
            {
                throw new XfeFileException("Assay file " + fileName + " cannot be read.");
            }

            if (XfeAssaySerializer.IsAssayFile(fileStream))
            {
                throw new XfeFileWrongTypeException(fileName, "Assay Results");
            }

            var images = new List<Stream>();

            try
            {
                using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Read, true))
                {
                    foreach (var entry in zipArchive.Entries)
                    {
                        // Matches forward-slash entry paths that contain the set name as a whole
                        // segment, so "Set1" does not match "Set10".
                        if (entry.FullName.Contains("/" + imagesetname + "/"))
                        {
                            // The entry streams are opened inside the archive's using block.
                            images.Add(entry.Open());
                        }
                    }
                }
            }
            catch (InvalidDataException)
            {
                TraceHelper.WriteError("GetImagesFromAssay; Exception File " + fileName + " is corrupt.");
                throw new XfeFileCorruptException();
            }

            return images.AsEnumerable();
        }

        /// <summary>
        /// Returns collection of ImageSets from an assay. Used through compliance service interface in the assay editor and merge
        /// program to determine if assay has images.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <returns>Returns list of image sets.</returns>
        /// <exception cref="XfeFileException">Assay file  + fileName +  is not currently open.</exception>
        /// <exception cref="XfeFileException">Assay file  + fileName +  cannot be read.</exception>
        /// <exception cref="XfeFileWrongTypeException"></exception>
        public IEnumerable<ICycloneImageSet> GetImageSetsFromAssay(IXfeAssay assay)
        {
            var fileName = assay.FileName;
            if (OpenFiles.ContainsKey(fileName) == false)
            {
                throw new XfeFileException("Assay file " + fileName + " is not currently open.");
            }

            Stream fileStream = OpenFiles[fileName];
            if (!fileStream.CanRead)
            {
                throw new XfeFileException("Assay file " + fileName + " cannot be read.");
            }

            if (XfeAssaySerializer.IsAssayFile(fileStream))
            {
                throw new XfeFileWrongTypeException(fileName, "Assay Results");
            }

            var returnImagesets = new List<ImageSet>();

            try
            {
                using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Read, true))
                {
                    var manifest = zipArchive.GetEntry(VortexAssayManifest.ManifestFileName);
                    if (manifest == null)
                    {
                        // No manifest yields null, not an empty list, so callers must check for
                        // null.
                        return null;
                    }

                    using (var strm = manifest.Open())
                    {
                        foreach (var imsetd in ((Vortex.Client.Domain.VortexAssayManifest)VortexAssayManifest.SerializerObj.Deserialize(strm)).ImageSets)
                        {
                            returnImagesets.Add(new ImageSet { Name = imsetd.Name, Type = imsetd.Type });
                        }

                        return returnImagesets;
                    }
                }
            }
            catch (InvalidDataException)
            {
                TraceHelper.WriteError("GetImageSetsFromAssay; ExceptionFile " + fileName + " is corrupt.");
                throw new XfeFileCorruptException();
            }
        }

        /// <summary>
        /// Removes an images from an assay.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="imagesetname">Name of the imageset.</param>
        /// <param name="settype">Type of the imageset.</param>
        /// <param name="label">well position label.</param>
        /// <exception cref="XfeFileException">Assay file  + fileName +  is not currently open.</exception>
        /// <exception cref="XfeFileException">Assay file  + fileName +  cannot be written to.</exception>
        /// <exception cref="XfeFileWrongTypeException"></exception>
        public void RemoveImageFromAssay(IXfeAssay assay, string imagesetname, ImageSetType settype, string label)
        {
            var fileName = assay.FileName;
            if (OpenFiles.ContainsKey(fileName) == false)
            {
                throw new XfeFileException("Assay file " + fileName + " is not currently open.");
            }

            Stream fileStream = OpenFiles[fileName];
            if (!fileStream.CanWrite)
            {
                throw new XfeFileException("Assay file " + fileName + " cannot be written to.");
            }

            if (XfeAssaySerializer.IsAssayFile(fileStream))
            {
                throw new XfeFileWrongTypeException(fileName, "Assay Results");
            }

            // Update mode writes changes back into the kept stream when the archive is disposed at
            // the end of this block.
            using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Update, true))
            {
                var manifest = zipArchive.GetEntry(VortexAssayManifest.ManifestFileName);
                if (manifest == null)
                {
                    return;
                }

                var jpgEntry = zipArchive.GetEntry(string.Format(@"images\{0}\{1}\{2}.jpg", settype, imagesetname, label)) ??
                                  zipArchive.GetEntry(string.Format("images/{0}/{1}/{2}.jpg", settype, imagesetname, label));

                if (jpgEntry == null && imagesetname.Contains(":"))
                {
                    imagesetname = imagesetname.Replace(":", "_"); // backward comp
                    jpgEntry = zipArchive.GetEntry(string.Format(@"images\{0}\{1}\{2}.jpg", settype, imagesetname, label)) ??
                                  zipArchive.GetEntry(string.Format("images/{0}/{1}/{2}.jpg", settype, imagesetname, label));
                }

                if (jpgEntry == null && imagesetname.Contains("_"))
                {
                    imagesetname = imagesetname.Replace("_", ":"); // forward comp
                    jpgEntry = zipArchive.GetEntry(string.Format(@"images\{0}\{1}\{2}.jpg", settype, imagesetname, label)) ??
                                  zipArchive.GetEntry(string.Format("images/{0}/{1}/{2}.jpg", settype, imagesetname, label));
                }

                if (jpgEntry == null)
                {
                    TraceHelper.WriteWarning("RemoveImageFromAssay; Image for well " + label + " not found for image set " + imagesetname + " in " + fileName);
                    return;
                }

                // The image entry is deleted before the manifest is rewritten, so the manifest
                // never lists a label whose image is gone.
                jpgEntry.Delete();

                using (var strm = manifest.Open())
                {
                    var manifestData = (Vortex.Client.Domain.VortexAssayManifest)VortexAssayManifest.SerializerObj.Deserialize(strm);

                    // Find the image entry for the imageset; if it's present, remove the well from it
                    manifestData.ImageSets.FirstOrDefault(x => x.Name == imagesetname)?.Labels.Remove(label);

                    // The entry stream is truncated before writing, so a shorter manifest leaves
                    // no trailing bytes from the old one.
                    strm.Seek(0, SeekOrigin.Begin);
                    strm.SetLength(0);
                    VortexAssayManifest.SerializerObj.Serialize(strm, manifestData);
                }
            }
        }

        /// <summary>
        /// Add images from a cyclone plate to an assay.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="plate">The plate.</param>
        /// <param name="imgset">The imageset.</param>
        /// <exception cref="XfeFileException">Assay file  + fileName +  is not currently open.</exception>
        /// <exception cref="XfeFileException">Assay file  + fileName +  cannot be written to.</exception>
        /// <exception cref="XfeFileWrongTypeException"></exception>
        public void AddImagesToAssay(IXfeAssay assay, ICyclonePlate plate, ICycloneImageSet imgset)
        {
            var fileName = assay.FileName;
            if (OpenFiles.ContainsKey(fileName) == false)
            {
                throw new XfeFileException("Assay file " + fileName + " is not currently open.");
            }

            Stream fileStream = OpenFiles[fileName];
            if (!fileStream.CanWrite)
            {
                throw new XfeFileException("Assay file " + fileName + " cannot be written to.");
            }

            // A plate barcode is required before any image is added.
            if (string.IsNullOrEmpty(assay.PlateBarcode))
            {
                throw new XfeFileException("Assay data does not include a plate barcode.");
            }

            if (XfeAssaySerializer.IsAssayFile(fileStream))
            {
                ConvertToArchiveAssayFile(assay);
            }

            // The stream is fetched again because ConvertToArchiveAssayFile may have replaced it.
            fileStream = OpenFiles[fileName];
            if (!fileStream.CanWrite)
            {
                throw new XfeFileException("Assay file " + fileName + " cannot be written to.");
            }
            // Prepare the image set description
            
            using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Update, true))
            {
                var manifest = zipArchive.GetEntry(VortexAssayManifest.ManifestFileName);
                Vortex.Client.Domain.VortexAssayManifest manifestData;

                // A manifest is created the first time images are added to an archive that has
                // none.
                if (manifest == null)
                {
                    manifest = zipArchive.CreateEntry(VortexAssayManifest.ManifestFileName);
                    manifestData = new Vortex.Client.Domain.VortexAssayManifest();
                }
                else
                {
                    var serializer = VortexAssayManifest.SerializerObj;
                    using (var stream = manifest.Open())
                    {
                        manifestData = (Vortex.Client.Domain.VortexAssayManifest)serializer.Deserialize(stream);
                    }
                }

                // Each call overwrites the plate name with this plate's name.
                manifestData.PlateName = plate.Name;

                var imsetd = manifestData.ImageSets.FirstOrDefault(x => x.Name == imgset.Name) ??
                             new ImageSetDescriptor
                             {
                                 Name = imgset.Name,
                                 Type = imgset.Type
                             };

                foreach (var img in imgset.Images)
                {
                    // Missing source files are skipped with an error log, and their labels are not
                    // added to the manifest.
                    if (!System.IO.File.Exists(img.Path))
                    {
                        TraceHelper.WriteError("AddImagesToAssay; File " + img.Path + " not found for well " + img.Label);
                        continue;
                    }

                    // Looks for an existing entry by forward-slash path, so adding the same well
                    // twice rewrites one entry.
                    var entry = zipArchive.Entries.FirstOrDefault(x => x.FullName.Contains(string.Format("images/{0}/{1}/{2}.jpg", imgset.Type, imgset.Name, img.Label)));
                    if (entry == null)
                    {
                        entry = zipArchive.CreateEntry(string.Format("images/{0}/{1}/{2}.jpg", imgset.Type, imgset.Name, img.Label));
                    }

                    // converting to jpeg
                    TraceHelper.WriteInfo("AddImagesToAssay; Writing " + img.Path + " to " + fileName);
                    using (var strm = entry.Open())
                    {
                        // A failed conversion is logged only. The entry can remain empty or
                        // partial, and its label is still added below.
                        try
                        {
                            ExportService.ExportTiffImageToJpeg(img.Path, strm, 1);
                        }
                        catch (Exception ex)
                        {
                            TraceHelper.WriteError("AddImagesToAssay; Exception While attempting to convert source image to JPEG: " + ex.Message);
                        }
                    }

                    // write the position label into the manifest
                    if (imsetd.Labels.All(x => x != img.Label))
                    {
                        imsetd.Labels.Add(img.Label);
                    }
                }

                if (manifestData.ImageSets.All(x => x.Name != imsetd.Name))
                {
                    manifestData.ImageSets.Add(imsetd);
                }

                // Write the image set description to the manifest
                using (var stream = new StreamWriter(manifest.Open()))
                {
                    VortexAssayManifest.SerializerObj.Serialize(stream, manifestData);
                }
            }
        }

        /// <summary>
        /// Determines whether the assay has any configuration files.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <returns>
        ///   <c>true</c> if [has configuration files] [the specified assay]; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="XfeFileException">Assay file  + fileName +  cannot be read.</exception>
        public bool HasConfigurationFiles(IXfeAssay assay)
        {
            bool hasConfigFile = false;
            if (string.Equals(Path.GetExtension(assay.FileName), ".xfd", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var fileName = assay.FileName;
            bool openResult = false;
            // A file that is not open is opened read-only just for this check. It is registered so
            // that Close can release it at the end.
            if (!OpenFiles.ContainsKey(fileName))
            {
                Stream outname = null;
                try
                {
                    outname = ComplianceService.Get<IProvideStorage>().Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                catch (UnauthorizedAccessException)
                {
                    outname = ComplianceService.Get<IProvideStorage>().Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }

                openResult = true;
                OpenFiles.Add(assay.FileName, outname);
            }

            var fileStream = OpenFiles[fileName];
            if (!fileStream.CanRead)
            {
                throw new XfeFileException("Assay file " + fileName + " cannot be read.");
            }

            // Plain-format files are older than the archive format and never hold configuration
            // entries.
            if (!XfeAssaySerializer.IsAssayFile(fileStream))
            {
                // no configuration files if pre-archive format
                try
                {
                    using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Read, true))
                    {
                        // find all the images of this type
                        foreach (var entry in zipArchive.Entries)
                        {
                            // Any entry whose path starts with the "conf" directory name counts as
                            // a configuration file.
                            if (entry.FullName.StartsWith(ConfigurationFilesDirectory))
                            {
                                hasConfigFile = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    TraceHelper.WriteError("HasConfigurationFiles; Exception while looking for configuration files: " + ex.Message);
                }
            }

            // Only a stream this call opened itself is closed; an assay the caller already had
            // open stays open.
            if (openResult)
            {
                Close(assay, false);
            }

            return hasConfigFile;
        }

        /// <summary>
        /// Adds configuration files to the target assay.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="files">The files.</param>
        /// <exception cref="XfeFileException">Assay file  + fileName +  cannot be written to.</exception>
        private void AddConfigurationFilesToAssay(IXfeAssay assay, List<IConfigurationFile> files)
        {
            Stream fileStream = null;

            string fileName = assay.FileName;
            // Writes into the kept stream when the file is open; otherwise it opens its own
            // read-write stream.
            if (OpenFiles.ContainsKey(fileName))
            {
                fileStream = OpenFiles[fileName];
            }
            else
            {
                fileStream = ComplianceService.Get<IProvideStorage>().Open(assay.FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            }

            if (!fileStream.CanWrite)
            {
                throw new XfeFileException("Assay file " + fileName + " cannot be written to.");
            }

            // The file is opened as an archive for update, so it must already be in zip form.
            using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Update, true))
            {
                foreach (var confFile in files)
                {
                    // Existing entries with the same name are rewritten rather than duplicated.
                    var configEntry = zipArchive.Entries.FirstOrDefault(x => x.FullName.Contains(ConfigurationFilesDirectory + "/" + confFile.FileName));
                    if (configEntry == null)
                    {
                        configEntry = zipArchive.CreateEntry(ConfigurationFilesDirectory + "/" + confFile.FileName);
                    }

                    TraceHelper.WriteInfo("AddConfigurationFilesToAssay; Writing " + confFile.FileName + " to " + fileName);
                    using (var strm = configEntry.Open())
                    {
                        strm.Write(confFile.Contents, 0, confFile.Contents.Length);
                    }
                }
            }

            // Only the stream this method opened itself is closed, so the caller's open assay
            // keeps its stream.
            if (!OpenFiles.ContainsKey(fileName))
            {
                fileStream.Close();
            }
        }

        /// <summary>
        /// Adds configuration files to the target assay.
        /// </summary>
        /// <param name="assay">The assay.</param>
        public void AddConfigurationFilesToAssay(IXfeAssay assay)
        {
            var files = new List<IConfigurationFile>();

            if (!string.IsNullOrEmpty(assay.PlateBarcode))
            {
                // The first barcode character is passed to the service as the plate type key.
                var strPlateType = assay.PlateBarcode[0].ToString();
                var file = PlateService.GetConfigurationFileForPlateType(strPlateType);
                if (file != null)
                {
                    files.Add(file);
                }
            }

            if (!string.IsNullOrEmpty(assay.CartridgeBarcode))
            {
                // The first barcode character is passed to the service as the cartridge type key.
                var strCartridgeType = assay.CartridgeBarcode[0].ToString();
                var file = CartridgeService.GetConfigurationFileForCartridgeType(strCartridgeType);
                if (file != null)
                {
                    files.Add(file);
                }
            }

            // Nothing is written when neither service supplies a file.
            if (files.Count > 0)
            {
                AddConfigurationFilesToAssay(assay, files);
            }
        }

        /// <summary>
        /// Retrieves the plate file from an XFE assay, if present.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <returns>The plate instance or null if not present.</returns>
        /// <exception cref="XfeFileException">Assay file  + fileName +  is not currently open.</exception>
        /// <exception cref="XfeFileException">Assay file  + fileName +  cannot be read.</exception>
        /// <exception cref="XfeFileWrongTypeException"></exception>
        public IXfePlate GetPlateFileFromAssay(IXfeAssay assay)
        {
            var fileName = assay.FileName;
            if (OpenFiles.ContainsKey(fileName) == false)
            {
                throw new XfeFileException("Assay file " + fileName + " is not currently open.");
            }

            Stream fileStream = OpenFiles[fileName];
            if (!fileStream.CanRead)
            {
                throw new XfeFileException("Assay file " + fileName + " cannot be read.");
            }

            if (XfeAssaySerializer.IsAssayFile(fileStream))
            {
                throw new XfeFileWrongTypeException(fileName, "Assay Results");
            }

            try
            {
                using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Read, true))
                {
                    // Takes the first entry whose path contains ".Plate"; the match is
                    // case-sensitive.
                    var zipPlateEntry = zipArchive.Entries.FirstOrDefault(x => x.FullName.Contains(".Plate"));
                    if (zipPlateEntry != null)
                    {
                        using (var stream = new StreamReader(zipPlateEntry.Open(), Encoding.UTF8, true))
                        {
                            var plateString = stream.ReadToEnd();
                            return PlateService.PlateFromString(plateString);
                        }
                    }
                }

                return null;
            }
            catch (InvalidDataException)
            {
                TraceHelper.WriteError("GetPlateFileFromAssay; Exception File " + fileName + " is corrupt.");
                throw new XfeFileCorruptException();
            }
        }

        /// <summary>
        /// Retrieves the cartridge from an XFE assay if present.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <returns>The cartridge file or null if not present.</returns>
        /// <exception cref="XfeFileException">Assay file  + fileName +  is not currently open.</exception>
        /// <exception cref="XfeFileException">Assay file  + fileName +  cannot be read.</exception>
        /// <exception cref="XfeFileWrongTypeException"></exception>
        public IXfeCartridge GetCartridgeFileFromAssay(IXfeAssay assay)
        {
            var fileName = assay.FileName;
            if (OpenFiles.ContainsKey(fileName) == false)
            {
                throw new XfeFileException("Assay file " + fileName + " is not currently open.");
            }

            Stream fileStream = OpenFiles[fileName];
            if (!fileStream.CanRead)
            {
                throw new XfeFileException("Assay file " + fileName + " cannot be read.");
            }

            if (XfeAssaySerializer.IsAssayFile(fileStream))
            {
                throw new XfeFileWrongTypeException(fileName, "Assay Results");
            }

            try
            {
                using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Read, true))
                {
                    // Takes the first entry whose path contains ".Cartridge".
                    var zipPlateEntry = zipArchive.Entries.FirstOrDefault(x => x.FullName.Contains(".Cartridge"));
                    if (zipPlateEntry != null)
                    {
                        using (var stream = new StreamReader(zipPlateEntry.Open(), Encoding.UTF8, true))
                        {
                            var cartridgeString = stream.ReadToEnd();
                            return CartridgeService.CartridgeFromString(cartridgeString);
                        }
                    }
                }

                return null;
            }
            catch (InvalidDataException)
            {
                TraceHelper.WriteError("GetCartridgeFileFromAssay; File " + fileName + " is corrupt.");
                throw new XfeFileCorruptException();
            }
        }

        /// <summary>
        /// Converts to archive assay file.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <exception cref="XfeFileException">Assay file  + fileName +  is not currently open.</exception>
        private void ConvertToArchiveAssayFile(IXfeAssay assay)
        {
            string fileName = assay.FileName;
            if (OpenFiles.ContainsKey(fileName) == false)
            {
                throw new XfeFileException("Assay file " + fileName + " is not currently open.");
            }

            // now convert it to a zip file
            OpenFiles[fileName].Close();
            OpenFiles.Remove(fileName);

            // Truncate requires the file to exist, and this FileStream bypasses the storage
            // service.
            using (var fileStreamTemp = new FileStream(fileName, FileMode.Truncate, FileAccess.Write))
            {
                using (var zipArchiveTemp = new ZipArchive(fileStreamTemp, ZipArchiveMode.Create, false))
                {
                    // The serialised assay becomes the single entry "__ASSAYDATA__" in the new
                    // archive.
                    using (var strm = zipArchiveTemp.CreateEntry("__ASSAYDATA__").Open())
                    {
                        using (var mstrm = new MemoryStream())
                        {
                            XfeAssaySerializer.SerializerObj.Serialize(mstrm, assay);
                            var byteBuffer = mstrm.ToArray();
                            strm.Write(byteBuffer, 0, byteBuffer.Length);
                        }
                    }
                }
            }

            try
            {
                // The path is re-registered with read-write access, or read-only if writing is
                // denied. Callers that write check CanWrite again afterwards.
                OpenFiles.Add(fileName, ComplianceService.Get<IProvideStorage>().Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
            }
            catch (UnauthorizedAccessException)
            {
                OpenFiles.Add(fileName, ComplianceService.Get<IProvideStorage>().Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            }
        }

        /// <summary>
        /// Get the next file name using a known file name.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <returns>The next file name.</returns>
        public string GetNextFileName(string fileName)
        {
            string fileNameExtra = fileName;
            var info = new FileInfo(fileNameExtra);
            while (ComplianceService.Get<IProvideStorage>().Exists(fileNameExtra))
            {
                char pathSeparator = ComplianceService.Get<IProvideStorage>().PathSeparator;
                var dir = ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames) ? Path.GetDirectoryName(fileName) : info.DirectoryName;
                if (fileNameExtra.Contains("@"))
                {
                    var nameOnly = Path.GetFileNameWithoutExtension(fileNameExtra);
                    int atPos;
                    // The number after the last "@" is incremented. If that text is not a number,
                    // the last character is replaced by a timestamp and the loop stops without
                    // checking whether the new name exists.
                    if (int.TryParse(nameOnly.Substring(nameOnly.LastIndexOf("@") + 1), out atPos))
                    {
                        atPos++;
                        fileNameExtra = dir + pathSeparator + nameOnly.Substring(0, nameOnly.LastIndexOf("@") + 1) + atPos + info.Extension;
                    }
                    else
                    {
                        fileNameExtra = dir + pathSeparator + nameOnly.Substring(0, nameOnly.Length - 1) + DateTime.Now.ToString("s") + info.Extension;
                        break;
                    }
                }
                else
                {
                    fileNameExtra = dir + pathSeparator + Path.GetFileNameWithoutExtension(fileNameExtra) + "@1" + info.Extension;
                }
            }

            // The result is sanitised, so it can differ from the candidate whose existence was
            // checked.
            return RegexHelper.GetSafeFileName(fileNameExtra);
        }

        /// <summary>
        /// Determines if an instruction name (command name) is already being used in an assay.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="name">name of the command checking against.</param>
        /// <param name="maxPosition">max position in the assay to check.</param>
        /// <returns>true if a command has the same name.</returns>
        private bool IsCommandNameUsed(IXfeAssay assay, string name, int maxPosition = -1)
        {
            // Instructions are assumed to be in position order, because the loop stops at the
            // first position that reaches maxPosition.
            foreach(var instruction in ((XfeAssay)assay).Protocol.Instructions)
            {
                // A negative maxPosition, the default -1, checks every instruction.
                if(instruction.Position >= maxPosition && maxPosition >= 0)
                {
                    //we've got to the instruction we're cking about, so ignore anything after it.
                    break; 
                }
                // Names are compared case-insensitively.
                if(instruction.InstructionName.ToLower() == name.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds an unused instruction name given the name path.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="name">The path of the command name to check.</param>
        /// <returns>An unused instruction name.</returns>
        private string FindUnusedName(IXfeAssay assay, string name)
        {
            // Appends "*" until the name is free. For example, with "Mix" and "Mix*" both used,
            // the result is "Mix**".
            string commandName = name = name + "*";
            while(IsCommandNameUsed(assay, commandName))
            {
                commandName = commandName + "*";
            }
            return commandName;
        }

        /// <summary>
        /// Changes the command name for an instruction in the command history if the history has already 
        /// been generated.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="oldName">The old name.</param>
        /// <param name="newName">The new name.</param>
        private void ChangeNameInCommandHistory(IXfeAssay assay, string oldName, string newName)
        {
            bool foundOldName = false;
            foreach(var history in  ((XfeAssay)assay).AssayDataSet.CommandHistory)
            {
                // The first matching history entry is left for the earlier instruction; only the
                // second match takes the new name.
                if(!foundOldName && history.InstructionName.ToLower() == oldName.ToLower())
                {
                    foundOldName = true;
                }
                else if(foundOldName && history.InstructionName.ToLower() == oldName.ToLower())
                {
                    history.InstructionName = newName;
                    return;
                }
            }
        }

        /// <summary>
        /// Detect errors in loaded data and fixes them.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>True if errors were found and we should cancel the open.</returns>
        private bool DoErrorCheck(IXfeAssay assay, string fileName = "")
        {
            try
            {
                bool cancelLoad = false;
                XfeAssay assayImp = assay as XfeAssay;
                int tickIndex = 0;

                // A null or non-concrete assay counts as a failed check.
                if (assay == null)
                {
                    return true;
                }

                //Error Check:
                //1) We found during flow BC data that some seahorse files have duplicate command name
                //      If the command name already exists duplicate it and add an '*'
                //      FS-601
                bool first = true;
                // The first instruction has nothing before it to clash with. Every later one is
                // renamed if an earlier position already uses its name.
                foreach (var priorInstruction in ((XfeAssay)assay).Protocol.Instructions)
                {
                    if(first)
                    {
                        first = false;
                    }
                    else
                    {
                        var priorName = priorInstruction.InstructionName;
                        if(IsCommandNameUsed(assay, priorName, priorInstruction.Position))
                        {
                            var newName = FindUnusedName(assay, priorName);
                            priorInstruction.InstructionName = newName;
                            ChangeNameInCommandHistory(assay, priorName, newName);
                        }
                    }
                }

                //Fix Ucal where we tried to switch method to Isotropic Precise but failed to correct assay data
                //UCAL_FIX_PRECISION fix
                bool ucalDutyCycleFix = false;

                int currentVersion;
                int.TryParse((assay as XfeAssay).VersionStamp, out currentVersion);
                // A missing or non-numeric version stamp parses as 0, so those files also get the
                // note rewrite.
                if (currentVersion < 11)
                {
                    // Older files used 'Warning' to mean what now means 'Caution', and 'Error' to mean what now means 'Warning'
                    string oldNotes = (assay as XfeAssay).DataQCNotes;
                    if (oldNotes != null)
                    {
                        // The order matters. Renaming Warnings first stops the Warnings produced
                        // by the second replace from turning into Cautions.
                        oldNotes = oldNotes.Replace("Warnings", "Cautions");
                        oldNotes = oldNotes.Replace("Errors", "Warnings");
                    }

                    (assay as XfeAssay).DataQCNotes = oldNotes;
                }

                foreach (var plateTick in assayImp.AssayDataSet.PlateTickDataSets)
                {
                    foreach (var analyte in plateTick.AnalyteDataSetsByAnalyteName)
                    {
                        var analyteSet = analyte.Value;
                        var precision = 0;
                        string emissionValue = "";
                        // Only the first corrected value of each analyte is checked. An empty list
                        // throws here, and the catch below turns that into a failed check.
                        emissionValue = analyteSet.CorrectedEmissionValues[0].ToString(CultureInfo.InvariantCulture);
                        if (emissionValue.IndexOf(".") < 0)
                        {
                            precision = 0;
                        }
                        else
                        {
                            precision = emissionValue.Substring(emissionValue.IndexOf(".") + 1).Length;
                        }

                        // For IP, ensure that we're always rounding to 5 places.
                        if ((precision > 5 || analyteSet.HashCode == null))
                        {
                            ucalDutyCycleFix = true;
                        }
                    }

                    tickIndex++;
                }

                tickIndex = 0;
                foreach (var plateTick in assayImp.AssayDataSet.PlateTickDataSets)
                {
                    foreach (var analyte in plateTick.AnalyteDataSetsByAnalyteName)
                    {
                        var analyteSet = analyte.Value;

                        if (ucalDutyCycleFix)
                        {
                            // round to 5 places.  We round only if we've switched.
                            var rounded = new List<double>();
                            foreach (var corrected in analyteSet.CorrectedEmissionValues)
                            {
                                rounded.Add(Math.Round(corrected, 5));
                            }

                            analyteSet.CorrectedEmissionValues.Clear();

                            // Values are replaced in place, so the hash must be rebuilt afterwards
                            // to match them.
                            analyteSet.CorrectedEmissionValues.AddRange(rounded);

                            // recreate the hash.
                            analyteSet.SetHash();
                        }

                        // Report when a hash does not exist or is invalid.  This used to occur when an assay method
                        // switched from Isotropic to Blended.  We no longer allow it to switch.
                        if (string.IsNullOrEmpty(analyteSet.HashCode) || !analyteSet.IsHashValid())
                        {
                            TraceHelper.WriteError($"DoErrorCheck; Analyte {analyteSet.AnalyteName} at time index {analyteSet.TimeStamp} incorrect hashcode [{analyteSet.HashCode}]");
                        }
                    }

                    tickIndex++;
                }

                //Error Check :  FS-582:
                //The background control well group was not being removed correctly from the .
                FixDuplicateBackground(assay);

                //Error Check : MOPS-651 UnIntentional resorting of instructions
                //Check that the instructions follow the expected sequence
                if (assayImp != null)
                {
                    if (assayImp.Protocol.Instructions.Count > 0)
                    {
                        List<int> used = assayImp.Protocol.Instructions.Select(instructionBase => instructionBase.Position).ToList();
                        // Looks for gaps between the lowest and highest position. If any are
                        // found, the instructions are sorted and renumbered from 1.
                        if (Enumerable.Range(assayImp.Protocol.Instructions.Min(i => i.Position), assayImp.Protocol.Instructions.Max(i => i.Position)).Except(used).Any())
                        {
                            List<InstructionBase> instructions = new List<InstructionBase>(assayImp.Protocol.Instructions);
                            assayImp.Protocol.Instructions.Clear();

                            int fixer = 1;

                            foreach (InstructionBase instructionBase in instructions.OrderBy(i => i.Position))
                            {
                                instructionBase.Position = fixer;
                                assayImp.Protocol.Instructions.Add(instructionBase);
                                fixer++;
                            }
                        }
                    }

                    // FS-1589: Check that the well group ordinals are ordered so that within a plate, the first group listed is the first group executed in the script 
                    // Fix any cases where this is not the case
                    List<WellGroup> wellGroupsCopy = new List<WellGroup>(assayImp.Groups);
                    assayImp.Groups.Clear();

                    // Rebuilds the group list in order of ordinal and renumbers it 1..n. For
                    // example, ordinals 2, 5, 2 become 1, 2, 3 in that order.
                    int current = 1;
                    int ordinalCounter = 1;
                    int wellGroupInitialCount = wellGroupsCopy.Count;

                    while (assayImp.Groups.Count != wellGroupInitialCount)
                    {
                        bool wasFound = false;

                        foreach (WellGroup wellGroup in wellGroupsCopy)
                        {
                            if (wellGroup.Ordinal == current)
                            {
                                wellGroup.Ordinal = ordinalCounter;
                                assayImp.Groups.Add(wellGroup);
                                ordinalCounter++;

                                wasFound = true;
                                wellGroupsCopy.Remove(wellGroup);
                                break;
                            }
                        }

                        if (!wasFound)
                        {
                            current++;
                        }
                    }

                    // A stored value of exactly 0.21 is replaced by 1.
                    if(assayImp.AssayDataSet.EnvironmentDataModifiers.O2Percentage == 0.21)
                    {
                        assayImp.AssayDataSet.EnvironmentDataModifiers.O2Percentage = 1;
                    }

                    // A non-zero KVolume found on the O2 modifiers is moved to the pH plate
                    // modifiers, and the O2 value is cleared.
                    if (assayImp.AssayDataSet.O2DataModifiers.KVolume != 0)
                    {
                        assayImp.AssayDataSet.pHDataModifiers.Plate.KVolume = assayImp.AssayDataSet.O2DataModifiers.KVolume;
                        assayImp.AssayDataSet.O2DataModifiers.KVolume = 0;
                    }

                    // Off the device, the atmospheric-pressure fix option is hidden when the
                    // pressure is already 760.
                    if (!XfeSettings.IsRunningOnDevice &&
                        assayImp.AssayDataSet.EnvironmentDataModifiers.DisplayAtmPressureFixOption &&
                        assayImp.AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure == 760.0)
                    {
                        assayImp.AssayDataSet.EnvironmentDataModifiers.DisplayAtmPressureFixOption = false;
                    }

                    // N-type plates with a KVolume other than 1.41 are flagged for a change only
                    // when last run and last modified fall inside the fixed date window and the
                    // format version is below 12.
                    if (BarcodeDecoder.GetPlateType(assayImp.PlateBarcode) == "N" && assayImp.AssayDataSet.pHDataModifiers.Plate.KVolume != 1.41)
                    {
                        if (assayImp.LastRunOn != null)
                        {
                            if (assayImp.ModifiedOn != null)
                            {
                                DateTime dateOnly = new DateTime(2026, 3, 29);
                                DateTime simpleKModifiedOn = new DateTime(2025, 5, 1);
                                int result1 = DateTime.Compare(assayImp.LastRunOn.Value, dateOnly);
                                int result2 = DateTime.Compare(assayImp.ModifiedOn.Value, simpleKModifiedOn);
                                if (result1 <= 0 && result2 >= 0 && int.Parse(assayImp.VersionStamp) < 12)
                                {
                                    assayImp.KVolumeChanged = true;
                                }
                            }
                        }
                    }
                }

                // Stays false unless an exception occurs, so the repairs above never cancel an
                // open on their own.
                return cancelLoad;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
                return true;
            }
        }

        /// <summary>
        /// The fix duplicate background.
        /// </summary>
        /// <param name="assay">
        /// The assay.
        /// </param>
        private void FixDuplicateBackground(IXfeAssay assay)
        {
            // FS-582: 
            // The background control well group was being saved twice in at least some cases. Virtually certain 
            // this is why Module Merge was giving an exception about not being able to check Plate Tick Analyte components.

            // This should happen during deserializtion but it's possible that the wrong object is being updated so just 
            // double check here.

            XfeAssay assayimp = assay as XfeAssay;
            if (assayimp == null)
            {
                return;
            }

            if (assayimp.Groups == null || !assayimp.Groups.Any())
            {
                return;
            }

            // With more than one background group, one that has no wells is removed, and the
            // remaining background group is moved to index 0.
            if (assayimp.Groups.Count(x => x.IsBackground) > 1)
            {
                WellGroup wellGroupToDelete = assayimp.Groups.Find(x => (x.IsBackground && assayimp.Plate.Wells.Count(w => w.ParentGroup == x) == 0));
                assayimp.Groups.Remove(wellGroupToDelete);

                WellGroup wellGroupBG = assayimp.Groups.Find(x => x.IsBackground);
                assayimp.Groups.Remove(wellGroupBG);
                assayimp.Groups.Insert(0, wellGroupBG);
            }
        }

        /// <summary>
        /// The update cache.
        /// </summary>
        /// <param name="assay">
        /// The assay.
        /// </param>
        private void UpdateCache(IXfeAssay assay)
        {
            try
            {
                // Templates never go into the analysis or directory caches.
                if (!assay.IsTemplate)
                {
                    TraceHelper.WriteInfo("UpdateCache; Updating the cache");
                    var assayExt = Path.GetExtension(assay.FileName);
                    AnalysisFileCacheProvider.Add(assay, false);
                    AnalysisFileCacheProvider.Add(assay, true);

                    // For results files, the name-change events are published with the new path,
                    // and the old path comes from _originalName.
                    if (assayExt == ".asyr" || assayExt == ".xflr")
                    {
                        var assayName = Path.GetFileNameWithoutExtension(assay.FileName);
                        var args = new AssayNameChangeEventArgs { NewName = assayName };
                        this.eventAggregator.GetEvent<AssayNameChangeEvent>().Publish(args);
                        var args2 = new AssayNameChangeEventArgs { NewName = assay.FileName, OldName = _originalName };
                        this.eventAggregator.GetEvent<AssayFileNameChangeEvent>().Publish(args2);
                        DirectoryCacheProvider.Add(assay.FileName, false);
                        DirectoryCacheProvider.Add(assay.FileName, true);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// The save as template file.
        /// </summary>
        /// <param name="assay">
        /// The assay.
        /// </param>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <returns>
        /// True if save is succes.
        /// </returns>
        private bool SaveAsTemplateFile(IXfeAssay assay, string fileName)
        {
            assay.ModifiedOn = DateTime.Now;

            TraceHelper.WriteInfo("SaveAsTemplateFile; Saving runtime file as a template");
            // A missing or "New" template reference is pointed at the file being written.
            if (string.IsNullOrEmpty(assay.AssayTemplate) || assay.AssayTemplate == "New")
            {
                assay.AssayTemplate = fileName;
            }

            string originalFileName = "";
            if (assay.IsTemplate)
            {
                originalFileName = assay.FileName;
            }

            // The clone keeps the protocol and the O2 and environment modifiers but drops all run
            // data and notes. The modifier objects are assigned, not rebuilt.
            var newAssay = XfeAssaySerializer.Clone(assay) as XfeAssay;
            if (newAssay != null)
            {
                newAssay.FileName = Guid.NewGuid().ToString();
                newAssay.AnalyticalNotes = string.Empty;
                newAssay.DataQCNotes = string.Empty;
                newAssay.SessionData = string.Empty;
                newAssay.AssayDataSet = new AssayDataSet();
                newAssay.AssayDataSet.O2DataModifiers = ((XfeAssay)assay).AssayDataSet.O2DataModifiers;
                newAssay.AssayDataSet.EnvironmentDataModifiers = ((XfeAssay)assay).AssayDataSet.EnvironmentDataModifiers;
                newAssay.CreatedOn = DateTime.Now;
                newAssay.CreatedOnOffset = DateTimeOffset.Now;
                newAssay.SetSoftwareVersion();
                newAssay.IsTemplate = true;
                newAssay.IsSeahorseTemplate = false;
                newAssay.IsUserTemplate = true;
                newAssay.AssayTemplate = fileName;

                //Reset the validation to false because this is a new template
                newAssay.AssayKitBarcode = string.Empty;
                newAssay.AssayKitSWID = string.Empty;
                newAssay.AssayKitValidated = false;
            }

            // The clone is written with overwrite and autoclose set and the cache not updated. The
            // caller's assay keeps its own file name.
            if (SaveFile(newAssay, fileName, true, true, false, true, false))
            {
                if (originalFileName.Length > 0)
                {
                    assay.FileName = originalFileName;
                }
                return true;
            }

            if (originalFileName.Length > 0)
            {
                assay.FileName = originalFileName;
            }

            return false;
        }

        /// <summary>
        /// Gets the stream.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <returns>
        /// The <see cref="StreamReader"/>.
        /// </returns>
        public StreamReader GetStream(string key)
        {
            StreamReader sr = null;
            if (OpenFiles.ContainsKey(key))
            {
                // The reader wraps the kept stream. Disposing the reader closes that stream, and
                // the path stays registered in OpenFiles.
                sr = new StreamReader(OpenFiles[key]);
            }

            return sr;
        }

        /// <summary>
        /// Closes the specified assay.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="saveOnClose">
        /// If true the currently open assay will be saved before being closed.
        /// </param>
        public void Close(IXfeAssay assay, bool saveOnClose = true)
        {
            if (assay == null)
            {
                return;
            }

            if (saveOnClose)
            {
                // Seahorse templates are never saved on close; every other assay is saved in place
                // first.
                if (!assay.IsTemplate || !assay.IsSeahorseTemplate)
                {
                    Save(assay, "", true, false, false, false);
                }
            }

            // Template closes release the template mark, keyed by the template path rather than by
            // the file name.
            if (assay.IsTemplate)
            {
                
                CloseTemplateFile(assay.AssayTemplate);
            }

            lock (Lock)
            {
                // The stream is disposed and unregistered under the lock, so image methods later
                // report the file as not open.
                if (!string.IsNullOrWhiteSpace(assay.FileName) && OpenFiles.ContainsKey(assay.FileName))
                {
                    Stream str = OpenFiles[assay.FileName];
                    str.Close();
                    str.Dispose();
                    OpenFiles.Remove(assay.FileName);
                }
            }
        }

        /// <summary>
        /// Closes the specified file name.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public void Close(string fileName)
        {
            lock (Lock)
            {
                if (OpenFiles.ContainsKey(fileName))
                {
                    Stream str = OpenFiles[fileName];
                    // Flushes before closing so buffered writes reach the file.
                    str.Flush();
                    str.Close();
                    str.Dispose();
                    OpenFiles.Remove(fileName);
                }
            }
        }

        /// <summary>
        /// Determines whether the specified file name exists.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        ///   <c>true</c> if the specified file name exists; otherwise, <c>false</c>.
        /// </returns>
        public bool Exists(string fileName)
        {
            return ComplianceService.Get<IProvideStorage>().Exists(fileName);
        }

        /// <summary>
        /// Exports the specified assay.
        /// </summary>
        /// <param name="assay">The assay.</param>
        /// <param name="xlfFileName">Name of the XLF file.</param>
        /// <param name="BackgroundCorrection">If false will not use the background correction function in curve fitting.</param>
        /// <param name="allowOverwrite">if set to <c>true</c> [allow overwrite].</param>
        /// <param name="NormalizationValues"></param>
        /// <param name="NormalizationUnit"></param>
        /// <param name="BaselineMode"></param>
        /// <param name="BaselineRates"></param>
        /// <param name="WellsToExclude"></param>
        /// <param name="ErrorType"></param>
        /// <param name="NormalizationFactor"></param>
        public void Export(IXfeAssay assay, string xlfFileName, bool BackgroundCorrection, bool allowOverwrite = true, List<double> NormalizationValues = null, string NormalizationUnit = "", BaselineMode BaselineMode = BaselineMode.Off, List<int> BaselineRates = null, List<int> WellsToExclude = null, ErrorType ErrorType = ErrorType.StdDev, double NormalizationFactor = 1)
        {
            TraceHelper.WriteInfo("Export; Exporting assay to " + xlfFileName);
            if (string.IsNullOrWhiteSpace(xlfFileName))
            {
                throw new XfeFileNotSpecifiedException(assay.Name);
            }

            var fileExtension = Path.GetExtension(xlfFileName);

            if (fileExtension != null)
            {
                var availableServices = ExportServices.Select(exportService => exportService);
                // Only the first export service is used, and with no services the export is
                // skipped silently.
                if (availableServices.Count() > 0)
                {
                    string extension = "";
                    // The service gets a fixed identifier string for .xlsx or .pzfx; any other
                    // extension passes an empty string.
                    if (fileExtension.Equals(".xlsx"))
                    {
                        extension = "06e5a124-926b-468f-ba89-aa954b6f8a58";
                    }
                    else if (fileExtension.Equals(".pzfx"))
                    {
                        extension = "251ea119-9c95-49b5-84e1-f9e6be5f4528";
                    }

                    bool normalizeResults = false;
                    // Results are normalised only when at least one normalisation value is
                    // supplied.
                    if (NormalizationValues != null)
                    {
                        if (NormalizationValues.Count > 0)
                        {
                            normalizeResults = true;
                        }
                    }
                    availableServices.First().ExportAssay(assay, xlfFileName, BackgroundCorrection, normalizeResults, NormalizationValues, NormalizationUnit, BaselineMode, BaselineRates, WellsToExclude, ErrorType, extension, NormalizationFactor);
                }
            }
        }

        /// <summary>
        /// Gets the assay information for file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        /// The assay information.
        /// </returns>
        public IXfeAssayFileInfo GetAssayInfo(string fileName)
        {
            var ext = Path.GetExtension(fileName);

            // Legacy design files have no info and give null.
            if (".xfd".Equals(ext) || ".asy".Equals(ext))
            {
                return null;
            }

            return new XfeAssayFileInfo(this.appAndInstrumentLocator, this.ReadAssay(fileName)); 
        }

        /// <summary>
        /// Gets the assay information.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <returns>
        /// The list of assay info.
        /// </returns>
        public IList<IXfeAssayFileInfo> GetAssayInfos(string path)
        {
            var files = ComplianceService.Get<IProvideStorage>().GetFiles(path, "*.*", SearchOption.TopDirectoryOnly);

            var info = new List<IXfeAssayFileInfo>();
            
            foreach (var file in files)
            {
                try
                {
                    // Legacy files add null entries, and files that fail to read are skipped after
                    // the exception is handled.
                    info.Add(GetAssayInfo(file));
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
            }

            return info;
        }

        /// <summary>
        /// Gets the template asynchronous.
        /// </summary>
        /// <param name="count">The count.</param>
        /// <param name="callback">The task callback to get the result.</param>
        /// <param name="dir"></param>
        /// <returns>True if there wasn't an existing task that needed to complete.
        /// False if this call would start a new task while the other one was active, and the caller needs to try again later.</returns>
        public bool GetTemplates(int count, Action<List<IXfeAssayFileInfo>, Exception> callback, string dir = "")
        {
            var retVal = true;

            if (this._templatesTasks == null)
            {
                this._templatesTasks = new List<TaskManager>();
            }

            //Add the drive to the list to get templates if they requested one.
            var TopFolderOnly = true;
            // With no directory given, the configured template directory is searched with
            // subfolders; a supplied directory is searched at the top level only.
            if (string.IsNullOrEmpty(dir))
            {
                dir = ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames) ? ConfigurationService.Get<string>(ConfigurationSetting.InstTemplatesDirectory) : ConfigurationService.Get<string>(ConfigurationSetting.TemplatesDirectory);
                TopFolderOnly = false;
            }

            var task = this._templatesTasks.FirstOrDefault(i => i.DriveName.Equals(dir));

            // If we already have a task for the drive and we're inside it, wait for it to complete up to the timeout
            if (task != null && !task.Task.IsCompleted)
            {
                // Waits up to 10 seconds for an earlier lookup on the same directory before
                // deciding whether to start another.
                task.Task.Wait(10000);
            }

            if (task == null || task.Task.IsCompleted)
            {
                if (task == null)
                {
                    task = new TaskManager { DriveName = dir };
                    this._templatesTasks.Add(task);
                }

                task.Task = Task.Factory.StartNew(() => ComplianceService.Get<IProvideFileCache>().GetFileInfo(dir, count, callback, TopFolderOnly), this._templatesCancellationToken.Token, TaskCreationOptions.None, PriorityScheduler.BelowNormal);
            }
            else
            {
                // False tells the caller the lookup is still running and it should retry later.
                retVal = false;
                TraceHelper.WriteWarning("GetTemplates; Already getting templates from {0}", dir);
            }

            return retVal;
        }

        /// <summary>
        /// Gets the recent analysis.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <param name="force">
        /// The force.
        /// </param>
        /// <param name="count">
        /// The count.
        /// </param>
        /// <param name="callback">
        /// The callback.
        /// </param>
        /// <returns>
        /// The False if this call would start a new task while the other one is getting results, and the caller needs to try again later.
        /// </returns>
        public bool GetRecentAnalysis(string path, bool force, int count, Action<List<IXfeAssayFileInfo>, Exception> callback)
        {
            var retVal = true;

            if (force)
            {
                // With force set, a running lookup is cancelled and waited on. The token source is
                // then replaced so the new task is not started already cancelled.
                if (this._recentResultsTask != null && !this._recentResultsTask.IsCompleted)
                {
                    this._recentResultsCancellationToken.Cancel(false);

                    try
                    {
                        while (!this._recentResultsTask.IsCompleted)
                        {
                            Thread.Sleep(10);
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.WriteError("GetRecentAnalysis; " + ex.Message);
                    }
                    finally
                    {
                        this._recentResultsCancellationToken.Dispose();
                        this._recentResultsCancellationToken = new CancellationTokenSource();
                    }
                }
            }

            if (this._recentResultsTask == null || this._recentResultsTask.IsCompleted)
            {
                List<string> extList = new List<string>();
                extList.Add(".xflr");

                // Only .xflr files are listed as recent analyses.
                this._recentResultsTask = Task.Factory.StartNew(() => AnalysisFileCacheProvider.GetFileInfo(path, extList, count, this._recentResultsCancellationToken.Token, callback), this._recentResultsCancellationToken.Token, TaskCreationOptions.None, PriorityScheduler.BelowNormal);
            }
            else
            {
                retVal = false;
                TraceHelper.WriteDebug("GetRecentAnalysis; Already getting results");
            }

            return retVal;
        }

        /// <summary>
        /// Gets the recent directories.
        /// </summary>
        /// <param name="count">
        /// The count.
        /// </param>
        /// <returns>
        /// The <see cref="List{T}"/>.
        /// </returns>
        public List<IXfeDirectoryInfo> GetRecentDirectories(int count)
        {
            return this.DirectoryCacheProvider.GetDirectoryInfo(count);
        }

        /// <summary>
        /// The remove a directory from recent directories.
        /// </summary>
        /// <param name="dir">
        /// The dir.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool RemoveADirectoryFromRecentDirectories(IXfeDirectoryInfo dir)
        {
            return DirectoryCacheProvider.Remove(dir, false);
        }

        /// <summary>
        /// Exports an assay file to the specified file.
        /// </summary>
        /// <param name="assayTemplate">
        /// Assay template object.
        /// </param>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <returns>
        /// True, if the file copy success.
        /// </returns>
        public bool ExportAssayTemplate(string assayTemplate, string fileName)
        {
            try
            {
                // Clears read-only on an existing destination so the overwriting copy can replace
                // it.
                if (System.IO.File.Exists(fileName))
                {
                    this.MakeFileWriteable(fileName);
                }

                ComplianceService.Get<IProvideStorage>().Copy(assayTemplate, fileName, true);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return false;
        }

        /// <summary>
        /// Checks to see if attribute is readonly and if so, removes the readonly attribute.
        /// </summary>
        /// <param name="assayTemplate">
        /// Template file to make writeable.
        /// </param>
        public void MakeFileWriteable(string assayTemplate)
        {
            try
            {
                FileAttributes attributes = System.IO.File.GetAttributes(assayTemplate);
                if ((attributes & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
                {
                    return;
                }

                System.IO.File.SetAttributes(assayTemplate, attributes & ~FileAttributes.ReadOnly);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Removes an assay template.
        /// </summary>
        /// <param name="assayTemplate">
        /// The assay template file path.
        /// </param>
        /// <returns>
        /// True, if the assay removed successfully. False, if an unhandled exception encountered.
        /// </returns>
        public bool RemoveAssayTemplate(string assayTemplate)
        {
            try
            {
                // In named-window mode the read-only flag is left as is before the delete.
                if (!ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames))
                {
                    MakeFileWriteable(assayTemplate);
                }

                ComplianceService.Get<IProvideStorage>().Delete(assayTemplate);
                // Tells the file cache that the template list changed.
                ComplianceService.Get<IProvideFileCache>().Notify();
                return true;
            }
            catch (Exception ex)
            {
                DialogService.Show("Remove Error", "Unable to remove the template. Please make sure the template is not open.", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                ExceptionHelper.HandleException(ex);
                return false;
            }
        }

        /// <summary>
        /// Removes an assay results file.
        /// </summary>
        /// <param name="assayFile">The assay results file path.</param>
        /// <returns>True, if the assay result removed successfully. False, if an unhandled exception is encountered.</returns>
        public bool RemoveAssayFile(string assayFile)
        {
            try
            {
                this.MakeFileWriteable(assayFile);
                // Deleted straight through System.IO, bypassing the storage service.
                System.IO.File.Delete(assayFile);
                return true;
            }
            catch (Exception ex)
            {
                DialogService.Show("Remove Error", "Unable to remove the assay file. Please make sure the file is not open.", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                ExceptionHelper.HandleException(ex);
            }

            return false;
        }

        /// <summary>
        /// File exists check.
        /// </summary>
        /// <param name="filename">File name to be checked.</param>
        /// <param name="path">Location.</param>
        /// <returns>True, if the file exists. False, if file doesn't exists exception is encountered.</returns>
        public bool FileExists(string filename, string path = "")
        {
            if (string.IsNullOrEmpty(path))
            {
                path = ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames) ? ConfigurationService.Get<string>(ConfigurationSetting.InstTemplatesDirectory) : ConfigurationService.Get<string>(ConfigurationSetting.TemplatesDirectory);
            }

            try
            {
                // The path and file name are joined directly, so a supplied path must end with a
                // separator.
                return ComplianceService.Get<IProvideStorage>().Exists(path + filename);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return false;
        }

        /// <summary>
        /// Determines if the file is open.
        /// </summary>
        /// <param name="fileName">
        /// File name.
        /// </param>
        /// <returns>
        /// True, if the file is open. False, if file is not open.
        /// </returns>
        public bool IsAssayFileOpen(string fileName)
        {
            return OpenFiles.ContainsKey(fileName);
        }

        /// <summary>
        /// Determines if the template is open.
        /// </summary>
        /// <param name="fileName">
        /// File path.
        /// </param>
        /// <returns>
        /// True, if the template is open. False, if the template is not open.
        /// </returns>
        public bool IsTemplateFileOpen(string fileName)
        {
            return OpenTemplateFiles.Contains(fileName);
        }

        /// <summary>
        /// Closes the template file.
        /// </summary>
        /// <param name="fileName">Template file path to be closed.</param>
        public void CloseTemplateFile(string fileName)
        {
            OpenTemplateFiles.Remove(fileName);
        }

        /// <summary>
        /// Opens the template file.
        /// </summary>
        /// <param name="fileName">
        /// Template file path to be opened.
        /// </param>
        public void OpenTemplateFile(string fileName)
        {
            OpenTemplateFiles.Add(fileName);
        }

        /// <summary>
        /// Import an assay template.
        /// </summary>
        /// <param name="fileName">
        /// Assay template file path.
        /// </param>
        /// <returns>
        /// True, if imported. False, if not imported.
        /// </returns>
        public bool ImportAssayTemplate(string fileName)
        {
            try
            {
                // Make file writeable only if it exists
                if (System.IO.File.Exists(fileName))
                {
                    this.MakeFileWriteable(fileName);
                }
                else
                {
                    DialogService.Show("Invalid Path", "Unable to import the template. This file does not exist.", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    // A missing source file returns true after the dialog, so callers cannot tell
                    // it apart from a successful import.
                    return true;
                }
                var path = (ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames) ? ConfigurationService.Get<string>(ConfigurationSetting.InstTemplatesDirectory) : ConfigurationService.Get<string>(ConfigurationSetting.TemplatesDirectory)) + Path.GetFileName(fileName);

                // An existing template with the same name is never overwritten here.
                if (ComplianceService.Get<IProvideStorage>().Exists(path))
                {
                    var name = Path.GetFileName(path);
                    var message = $"A template already exists with the name '{name}' in the template folder.";

                    DialogService.Show("Import Assay Template Error", message, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                ComplianceService.Get<IProvideStorage>().Copy(fileName, path, true);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
                DialogService.Show("Invalid Path", "Unable to import the template. Please check the access to Templates folder.", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            return false;
        }

        /// <summary>
        /// Converts an assay template to a user template.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        public void ConvertAssayTemplateToUserTemplate(string fileName)
        {
            string fileToConvert = null;
            var fileNameString = Path.GetFileName(fileName);
            fileToConvert = (ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames) ? ConfigurationService.Get<string>(ConfigurationSetting.InstTemplatesDirectory) : ConfigurationService.Get<string>(ConfigurationSetting.TemplatesDirectory)) + fileNameString;

            // Template will be opened. No need to save it.
            using (IXfeAssay assay = this.Open(fileToConvert, FileAccess.ReadWrite))
            {
                assay.IsSeahorseTemplate = false;
                assay.IsUserTemplate = true;
                // Saves in place, so the converted flags are written back to the same template
                // file.
                this.SaveAssayAsTemplate(assay, assay.Name, assay.CreatedBy, assay.TemplateNotes, false, true);
            }
        }

        /// <summary>
        /// Converts an assay template to an instrument template.
        /// </summary>
        /// <param name="fileName">
        /// File path.
        /// </param>
        /// <param name="instrument">
        /// Instrument type.
        /// </param>
        public void ConvertAssayTemplateToInstrument(string fileName, Guid instrument)
        {
            string fileToConvert = null;
            var fileNameString = Path.GetFileName(fileName);            // instrument template has to copy the file name.
            fileToConvert = (ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames) ? ConfigurationService.Get<string>(ConfigurationSetting.InstTemplatesDirectory) : ConfigurationService.Get<string>(ConfigurationSetting.TemplatesDirectory)) + fileNameString;

            // Template will be opened. No need to save it.
            using (IXfeAssay assay = this.Open(fileToConvert, FileAccess.ReadWrite))
            {
                assay.Instrument = instrument;

                this.SaveAssayAsTemplate(assay, assay.Name, assay.CreatedBy, assay.TemplateNotes, false, true);
            }
        }

        /// <summary>
        /// Saves an assay template.
        /// </summary>
        /// <param name="assay">
        /// The assay.
        /// </param>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="author">
        /// The author.
        /// </param>
        /// <param name="description">
        /// The description.
        /// </param>
        /// <param name="isSeahorse">
        /// True, if its a Seahorse. else false when it is user.
        /// </param>
        /// <param name="isSave">
        /// True, if saving a new Template. False, if its an overwrite.
        /// </param>
        /// <returns>
        /// True, if successfully saved. True, if part of save steps succeeds. False, if canceled or unhandled exception.
        /// </returns>
        public bool SaveAssayAsTemplate(IXfeAssay assay, string name, string author, string description, bool isSeahorse, bool isSave)
        {
            var bRetVal = false;
            if (assay == null)
            {
                throw new ArgumentNullException("assay");
            }

            assay.VersionStamp = XfeAssay.CurrentVersionStamp;
            if (isSave)
            {
                // An in-place save of a Seahorse template returns false without writing.
                if (assay.IsSeahorseTemplate && assay.IsTemplate)
                {
                    return bRetVal;
                }

                // With allowOverwrite false, an existing file at this path can trigger the
                // collision handling in SaveFile.
                bRetVal = Save(assay, assay.FileName, false, false, true, false);
                if (ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames))
                {
                    this.UploadAssayToVault(assay.FileName, "Assay saved as template [SaveAssayAsTemplate, isSave == false]");
                }
            }
            else
            {
                var nameEqual = name == assay.Name;
                var assayImp = XfeAssaySerializer.Clone(assay) as XfeAssay;
                var templateFileName = assayImp.FileName;

                assayImp.CreatedBy = Environment.UserName;
                assayImp.CreatedOn = DateTime.Now;
                assayImp.CreatedOnOffset = DateTimeOffset.Now;
                assayImp.FileName = Guid.NewGuid().ToString();

                // The new template always goes to the configured templates directory, even in
                // named-window mode.
                var templatesPath = ConfigurationService.Get<string>(ConfigurationSetting.TemplatesDirectory);
                if (!Directory.Exists(templatesPath))
                {
                    DialogService.ShowWarning("Save Assay Template", "The template location you are trying to save to does not exist.", "Ok");
                    return bRetVal;
                }

                templateFileName = ConfigurationService.Get<string>(ConfigurationSetting.TemplatesDirectory) + name + ".asyt";

                // A name that matches an existing template is refused unless it is the assay's own
                // name. True is returned after the warning.
                if (ComplianceService.Get<IProvideStorage>().Exists(templateFileName) && !nameEqual)
                {
                    DialogService.ShowWarning("Save Assay Template", "A template already exists with the same name. Please choose a new name or delete the existing template before saving.", "Ok");
                    return true;
                }

                assayImp.FileName = templateFileName;
                assayImp.AssayTemplate = templateFileName;
                assayImp.Name = name;
                assayImp.CreatedBy = author;
                assayImp.TemplateNotes = description;
                assayImp.IsTemplate = true;

                if (isSeahorse)
                {
                    assayImp.IsSeahorseTemplate = true;
                    assayImp.IsUserTemplate = false;
                }
                else
                {
                    assayImp.IsSeahorseTemplate = false;
                    assayImp.IsUserTemplate = true;
                }

                assayImp.FileName = templateFileName;
                bRetVal = Save(assayImp, templateFileName, false, false, true, false);
                this.UploadAssayToVault(templateFileName, "Assay saved as template [SaveAssayAsTemplate, isSave == true]");
            }

            ComplianceService.Get<IProvideFileCache>().Notify();
            return bRetVal;
        }

        /// <summary>
        /// Saves a new template.
        /// </summary>
        /// <param name="xfeAssay">
        /// The assay.
        /// </param>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="author">
        /// The author.
        /// </param>
        /// <param name="description">
        /// The description.
        /// </param>
        /// <param name="isSeahorse">
        /// True, if its a Seahorse. else false when it is user.
        /// </param>
        /// <returns>
        /// True, if successfully saved. False, if canceled, or unhandled exception.
        /// </returns>
        public bool SaveNewTemplate(IXfeAssay xfeAssay, string name, string author, string description, bool isSeahorse)
        {
            var retVal = false;
            if (xfeAssay == null)
            {
                throw new ArgumentNullException("xfeAssay");
            }

            xfeAssay.VersionStamp = XfeAssay.CurrentVersionStamp;

            // Templates go to the instrument directory in named-window mode, otherwise to the
            // configured templates directory.
            var templateFileName = (ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames) ? ConfigurationService.Get<string>(ConfigurationSetting.InstTemplatesDirectory) : ConfigurationService.Get<string>(ConfigurationSetting.TemplatesDirectory)) + name + ".asyt";
            
            if (!ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames))
            {
                if (!Directory.Exists(ConfigurationService.Get<string>(ConfigurationSetting.TemplatesDirectory)))
                {
                    DialogService.ShowWarning("Save Assay Template", "The template location you are trying to save to does not exist.", "Ok");
                    return retVal;
                }
            }

            // An existing template is never overwritten; the caller gets an exception naming the
            // path.
            if (ComplianceService.Get<IProvideStorage>().Exists(templateFileName))
            {
                throw new XfeTemplateFileExistsException(templateFileName);
            }

            var saveName = xfeAssay.Name;
            xfeAssay.IsSeahorseTemplate = false;
            xfeAssay.IsUserTemplate = true;
            xfeAssay.TemplateNotes = description;
            xfeAssay.CreatedBy = author;
            retVal = Save(xfeAssay, templateFileName, false, true, false, false);

            // The assay is now tied to the new template file, so the old template mark is released
            // and the new one is recorded.
            CloseTemplateFile(xfeAssay.AssayTemplate);
            OpenTemplateFile(templateFileName);

            xfeAssay.AssayTemplate = templateFileName;
            xfeAssay.Name = name;
            var tcni = new AssayNameChangeEventArgs { OldName = saveName, NewName = Path.GetFileNameWithoutExtension(templateFileName) };
            this.eventAggregator.GetEvent<AssayNameChangeEvent>().Publish(tcni);
            ComplianceService.Get<IProvideFileCache>().Notify();
            return retVal;
        }

        /// <summary>
        /// Saves a run file.
        /// </summary>
        /// <param name="assay">
        /// The assay.
        /// </param>
        /// <returns>
        /// True, if saved successfully. False, if canceled, or unhandled exception.
        /// </returns>
        public bool SaveRuntimeFile(IXfeAssay assay)
        {
            if (assay == null)
            {
                throw new ArgumentNullException("assay");
            }

            if (string.IsNullOrWhiteSpace(assay.FileName))
            {
                throw new XfeFileNotSpecifiedException(assay.Name);
            }

            var originalDesignFile = string.Empty;
            // An .asyd design is converted by saving under a new name, and the design path is kept
            // so its stream can be released.
            if (Path.GetExtension(assay.FileName).ToLower() == ".asyd")
            {
                originalDesignFile = assay.FileName;
            }

            if (Path.GetExtension(assay.FileName).ToLower() == ".asyd" || assay.IsNew())
            {
                TraceHelper.WriteInfo("SaveRuntimeFile; Converting a design file, or a new assay file, to a runtime file");
                bool saveNote;
                string newFileName;
                if (!GetSaveFileName(assay, false, "", out newFileName, out saveNote))
                {
                    return false;
                }

                assay.IsTemplate = false;
                // The operator's chosen name is stored in Tag. The live file goes to the runtime
                // directory as .asyx until the run finishes.
                assay.Tag = newFileName;
                assay.SetSoftwareVersion();

                var runtimeDataDirectory = ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames) ? ConfigurationService.Get<string>(ConfigurationSetting.InstRuntimeData) : XfeSettings.RuntimeDataDirectory;
                // A fresh installation has no runtime folder yet, as the report folder is made when missing.
                Directory.CreateDirectory(runtimeDataDirectory);
                assay.FileName = runtimeDataDirectory + Path.GetFileNameWithoutExtension(newFileName) + ".asyx";
                // Runtime files start with the configured default atmospheric pressure, copied
                // into the environment modifiers.
                assay.AtmosphericPressure = ConfigurationService.Get<double>(ConfigurationSetting.AtmosphericPressure);
                (assay as XfeAssay).AssayDataSet.EnvironmentDataModifiers.AtmosphericPressure = assay.AtmosphericPressure;
            }

            if (!string.IsNullOrWhiteSpace(originalDesignFile))
            {
                if (System.IO.File.Exists(originalDesignFile))
                {
                    TraceHelper.WriteInfo("SaveRuntimeFile; Deleting design file");
                    // The design file's stream is closed; the file itself stays on disk.
                    Close(originalDesignFile);
                }
            }

            TraceHelper.WriteInfo("SaveRuntimeFile; Writing runtime data to " + assay.FileName);
            // Written without the error check or a cache update. Configuration files are then
            // added through a separate stream.
            SaveFile(assay, assay.FileName, true, true, false, true, false, true, false);
            AddConfigurationFilesToAssay(assay);
            return true;
        }

        /// <summary>
        /// Removes the specified file name.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public void Delete(string fileName)
        {
            System.IO.File.Delete(fileName);
            RemoveFromCache(fileName);
        }

        /// <summary>
        /// Creates a new file name and tries to save it again.
        /// </summary>
        /// <param name="fileName">The original file name.</param>
        /// <param name="assay">The assay.</param>
        /// <param name="allowOverwrite">if set to <c>true</c> [allow overwrite].</param>
        /// <param name="autoclose">if set to <c>true</c> [autoclose].</param>
        /// <param name="autoName"></param>
        /// <param name="updateCache"></param>
        /// <param name="isSaveAs"></param>
        /// <param name="truncate"></param>
        /// <param name="doCheck"></param>
        /// <returns>True if file saved.</returns>
        private bool WriteNewFile(string fileName, IXfeAssay assay, bool allowOverwrite, bool autoclose, bool autoName, bool updateCache, bool isSaveAs, bool truncate = true, bool doCheck = true)
        {
            var err = new List<string> { string.Format("Unable to save file {0}. Please choose a new location to save this file.", fileName) };
            TraceHelper.WriteError("WriteNewFile; Unable to save file {0}.Please choose a new location to save this file.", fileName);
            DialogService.ShowErrors("Save Error", err);
            // A random name makes the retried Save ask the operator for a new path.
            assay.FileName = Guid.NewGuid().ToString();     // create some random file name so when we re-attempt to save the old path is not still there.
            return Save(assay, string.Empty, allowOverwrite, isSaveAs, autoclose, autoName, updateCache, null, "", null, null, ErrorType.StdDev, 1, null, null, true, doCheck);
        }

        public string ConvertRuntimeFileToAnalysisFileAndSaveToAssaysDirectory(IXfeAssay assay)
        {
            bool saveSucceeded = false;
            bool autoNameFiles = ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames);

            TraceHelper.WriteInfo("ConvertRuntimeFileToAnalysisFileAndSaveToAssaysDirectory; Converting Runtime file to an Analysis File " + assay.FileName);
            if (assay == null)
            {
                throw new ArgumentNullException("assay");
            }

            if (string.IsNullOrWhiteSpace(assay.FileName))
            {
                throw new XfeFileNotSpecifiedException(assay.Name);
            }

            // Only .asyx runtime files are converted; any other path is returned unchanged.
            if (Path.GetExtension(assay.FileName).ToLower() != ".asyx")
            {
                return assay.FileName;
            }

            // The runtime stream must be released so the file can be deleted at the end.
            Close(assay, false);
            string path;
            string oldName = assay.FileName;
            if (assay.HasRun() || assay.TemplateId == XfeSettings.TestAssayTemplateID)
            {
                assay.LastRunBy = Environment.UserName;
                assay.LastRunOn = DateTime.Now;
                assay.LastRunOnOffset = DateTimeOffset.Now;
                assay.SetLicensedFeatures(LicensedProducts);

                string extension;
                if (BarcodeDecoder.GetPlateType(assay.PlateBarcode) == "B")
                {
                    extension = ".xflr";
                }
                else
                {
                    extension = (assay as XfeAssay).AssayDataSet.O2DataModifiers.O2CalculationMethod != O2CalculationMethod.IsotropicPrecise ? ".asyr" : ".xflr";
                }

                // Overrides the choice above, so results are always saved as .xflr.
                extension = ".xflr";
                path = autoNameFiles ? ConfigurationService.Get<string>(ConfigurationSetting.InstAssaysDirectory) + Path.GetFileNameWithoutExtension(assay.FileName) + extension : Path.ChangeExtension(assay.Tag.ToString(), extension);

                // The utility path saves an extra copy beside the chosen name before the main
                // save.
                if (FromUtility == true)
                {
                    Save(assay, path, false, false, true, true, false);
                }

                path = ConfigurationService.Get<string>(autoNameFiles ? ConfigurationSetting.InstAssaysDirectory : ConfigurationSetting.PathToAssaySaveFolder) + Path.GetFileName(path);

                //Determine the name of a QC Assay
                if (assay.AssayType == AssayType.QCAssay)
                {
                    var dateTime = DateTime.Now;
                    var insLotPathPart = ConfigurationService.Get<string>(autoNameFiles ? ConfigurationSetting.InstQcAssaysDirectory : ConfigurationSetting.QCAssaysDirectory);
                    // Unlike GetSaveFileName, the date parts here are not zero-padded. For
                    // example, month 3, day 7 gives "37" in place of "0307".
                    path = insLotPathPart + "QCAssay_" + assay.InstrumentSerialNumber + "_" + dateTime.Year.ToString() + dateTime.Month.ToString() + dateTime.Day.ToString() + "_" + dateTime.Hour.ToString() + dateTime.Minute.ToString() + "_" + BarcodeDecoder.GetCartridgeLot(assay.CartridgeBarcode) + "_" + assay.PlateBarcode + ".xflr";
                    assay.FileName = path;
                    saveSucceeded = Save(assay, path, false, false, true, true, false);
                }
                else
                {
                    saveSucceeded = Save(assay, path, false, false, true, true, false);
                }

                AddConfigurationFilesToAssay(assay);
            }
            else
            {
                // Runs that did not complete are kept as a template named
                // "<name>_(cancelled).asyt".
                path = (autoNameFiles ? ConfigurationService.Get<string>(ConfigurationSetting.InstTemplatesDirectory) : ConfigurationService.Get<string>(ConfigurationSetting.TemplatesDirectory)) + Path.GetFileNameWithoutExtension(assay.Tag.ToString()) + "_(cancelled).asyt";
                assay.FileName = path;
                SaveAsTemplateFile(assay, path);
            }

            if (Path.GetExtension(oldName).ToLower() == ".asyx")
            {
                // The runtime file is kept for recovery when a completed run failed to save.
                // Otherwise it is deleted, and the returned name is derived from Tag as .xflr.
                if (!saveSucceeded && (assay.HasRun() || assay.TemplateId == XfeSettings.TestAssayTemplateID))
                {
                    DialogService.ShowMessage("Unable to save the results, please restart the application to recover the results.", "OK");
                }
                else
                {
                    XfeAssay assayImp = assay as XfeAssay;
                    if (assayImp.AssayDataSet.O2DataModifiers.O2CalculationMethod != O2CalculationMethod.IsotropicPrecise)
                    {
                        assay.FileName = Path.ChangeExtension(assay.Tag.ToString(), ".xflr");
                    }
                    else if (assay.AssayType != AssayType.QCAssay)
                    {
                        // If the folder in Tag no longer exists, the operator is asked for a new
                        // location before the final name is set.
                        if (!Directory.Exists(Path.GetDirectoryName((string)assay.Tag)))
                        {
                            DialogService.Show("Save Error", "The specified folder does not exists. Please Select a new one.", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            assay.FileName = "";
                            string newFileName;
                            bool isSaveAs;
                            GetSaveFileName(assay, false, ".xflr", out newFileName, out isSaveAs);
                            assay.Tag = newFileName;
                        }

                        assay.FileName = Path.ChangeExtension(assay.Tag.ToString(), ".xflr");
                    }

                    TraceHelper.WriteInfo("ConvertRuntimeFileToAnalysisFileAndSaveToAssaysDirectory; Deleting runtime file " + oldName);
                    ComplianceService.Get<IProvideStorage>().Delete(oldName);
                }
            }

            UploadAssayToVault(path, "Assay completed");

            return assay.FileName;
        }

        /// <summary>
        /// Checks for abandoned run files, which occurs if the application crashes during a run.
        /// </summary>
        /// <param name="files">list of files found.</param>
        /// <returns>True if we found any.</returns>
        public bool CheckForAbandonedRunFiles(out List<string> files)
        {
            bool autoNameFiles = ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames);
            var path = autoNameFiles ? ConfigurationService.Get<string>(ConfigurationSetting.InstRuntimeData) : XfeSettings.RuntimeDataDirectory;
            // Only top-level .asyx files in the runtime directory count as abandoned runs.
            files = ComplianceService.Get<IProvideStorage>().GetFiles(path, "*.asyx", SearchOption.TopDirectoryOnly).ToList();
            return files.Count > 0;
        }

        /// <summary>
        /// Recovers run files in the list.
        /// </summary>
        /// <param name="files">a list of run files to recover.</param>
        /// <param name="autoNameFiles"></param>
        /// <returns>True if all files were recovered.</returns>
        public bool RecoverRunfiles(List<string> files, bool autoNameFiles = false)
        {
            bool result = false;
            bool autofilename = ConfigurationService.Get<bool>(ConfigurationSetting.UseWindowNameFilenames);

            foreach (var file in files)
            {
                try
                {
                    // Files that cannot be read are renamed to ".fail" so they are not offered for
                    // recovery again.
                    var assay = ReadAssay(file) as XfeAssay;
                    if (assay == null)
                    {
                        result = false;
                        RenameRecoveryFile(file);
                        continue;
                    }

                    // Recovered copies lose kit validation and are marked "(RECOVERED)" in both
                    // the name and the file name.
                    assay.AssayKitValidated = false;
                    assay.AssayKitBarcode = string.Empty;
                    assay.AssayKitSWID = string.Empty;
                    assay.Name = assay.Name + " (RECOVERED)";
                    string path;
                    if (assay.HasRun())
                    {
                        string adjustedPath;
                        if (assay.AssayType == AssayType.QCAssay)
                        {
                            adjustedPath = ConfigurationService.Get<string>(autofilename ? ConfigurationSetting.InstQcAssaysDirectory : ConfigurationSetting.QCAssaysDirectory);
                        }
                        else
                        {
                            adjustedPath = ConfigurationService.Get<string>(autofilename ? ConfigurationSetting.InstAssaysDirectory : ConfigurationSetting.PathToAssaySaveFolder);
                        }

                        // Both branches build the same .xflr path.
                        if (assay.AssayDataSet.O2DataModifiers.O2CalculationMethod != O2CalculationMethod.IsotropicPrecise)
                        {
                            path = adjustedPath + Path.GetFileNameWithoutExtension(assay.FileName) + "(RECOVERED).xflr";
                        }
                        else
                        {
                            path = adjustedPath + Path.GetFileNameWithoutExtension(assay.FileName) + "(RECOVERED).xflr";
                        }
                    }
                    else
                    {
                        path = ConfigurationService.Get<string>(autofilename ? ConfigurationSetting.InstTemplatesDirectory : ConfigurationSetting.TemplatesDirectory) + Path.GetFileNameWithoutExtension(assay.FileName) + "(RECOVERED).asyt";
                    }

                    TraceHelper.WriteInfo("RecoverRunfiles; Saving recovered file as {0}", path);
                    // The result reflects only the last file processed, not all of them.
                    result = Save(assay, path, false, false, true, autoNameFiles, true);
                    UploadAssayToVault(path, "Recovered by Wave");
                    if (result)
                    {
                        // The runtime file is deleted only after its recovered copy was saved;
                        // otherwise it is renamed to ".fail".
                        ComplianceService.Get<IProvideStorage>().Delete(file);
                    }
                    else
                    {
                        RenameRecoveryFile(file);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                    RenameRecoveryFile(file);
                    result = false;
                }
            }

            // The file views are told to refresh once, after all files are processed.
            ServiceLocator.Current.GetInstance<IEventAggregator>().GetEvent<RefreshFileEvent>().Publish(true);
            return result;
        }

        /// <summary>
        /// Read an assay from the file system and return a valid IXfeAssay instance.
        /// The assay will NOT be fully deserialized if the import utility is enabled. It is assumed that it will only be used to retrieve metadata.
        /// </summary>
        /// <param name="file">
        /// The file.
        /// </param>
        /// <param name="CheckOpen"></param>
        /// <returns>
        /// The <see cref="IXfeAssay"/>.
        /// </returns>
        public IXfeAssay ReadAssay(string file, bool CheckOpen = true)
        {
            XfeAssay assay;

            // An open file is read from its kept stream, and its FileName is not set on that path.
            if (OpenFiles.ContainsKey(file) && CheckOpen)
            {
                assay = XfeAssaySerializer.Deserialize(OpenFiles[file]);
                return assay;
            }

            using (Stream incoming = ComplianceService.Get<IProvideStorage>().Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                assay = XfeAssaySerializer.Deserialize(incoming);
                if (assay != null)
                {
                    assay.FileName = file;
                }

                incoming.Close();
            }

            return assay;
        }
        /// <summary>
        /// The remove from cache.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        public void RemoveFromCache(string fileName)
        {
            if (Path.GetExtension(fileName) == ".asyr" || Path.GetExtension(fileName) == ".xflr")
            {
                AnalysisFileCacheProvider.Remove(fileName);
                AnalysisFileCacheProvider.Refresh();
            }
        }

        /// <summary>
        /// Renames the a recovery file when it fails to recover.
        /// </summary>
        /// <param name="file">
        /// The file to rename.
        /// </param>
        private void RenameRecoveryFile(string file)
        {
            try
            {
                TraceHelper.WriteError("RenameRecoveryFile; Unable to recover file, saving under new name " + file + ".fail");
                // The copy comes before the delete, so the data is not lost if the copy fails.
                ComplianceService.Get<IProvideStorage>().Copy(file, file + ".fail", true);
                ComplianceService.Get<IProvideStorage>().Delete(file);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Converts an older data file into an assay through the import services.
        /// </summary>
        public IXfeAssay Import(string xfdFileName)
        {
            return CheckForImport(xfdFileName);
        }

        /// <summary>
        /// The file info of the run files being written, as found by CheckForAbandonedRunFiles.
        /// </summary>
        public List<IXfeAssayFileInfo> GetCurrentlyExecuting()
        {
            List<string> files;
            CheckForAbandonedRunFiles(out files);
            return files.Select(GetAssayInfo).ToList();
        }

        /// <summary>
        /// Determines if the target is an EnVision Multimode assay or EnVision Xcite Turbo Xfp assay
        /// </summary>
        /// <param name="fileName">The target assay.</param>
        /// <returns>The newly created assay if the result will be a new file</returns>
        /// <exception cref="XfdImportCo2Data">The assay is a CO2 inc assay requires special handling to obtained imported values.</exception>
        private IXfeAssay CheckForImport(string fileName)
        {
            // Null when no import services were composed; in that case the file is read normally.
            if (ImportServices == null)
            {
                return null;
            }

            string ext = Path.GetExtension(fileName);
            if (string.IsNullOrWhiteSpace(ext))
            {
                return null;
            }

            IXfeAssay result = null;

            try
            {
                // Uses the first import service whose legacy extension matches, compared
                // case-insensitively.
                result = ImportServices.Where(importService => importService.LegacyExtension.ToLower() == ext.ToLower()).Select(importService => importService.Convert(fileName)).FirstOrDefault();
                if (result != null)
                {
                    result.FileName = fileName;
                }
            }
            catch (XfdImportCo2Data)
            {
                TraceHelper.WriteError("CheckForImport; Exception {0} is a CO2 file", fileName);
                DialogService.ShowMessage(string.Format("{0} is not a supported file type.", fileName), "OK");
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return result;
        }

        #endregion

        #region dependencies

        /// <summary>
        /// Gets or sets an instance of the configuraton service.
        /// </summary>
        [Import]
        private IXfeComplianceService ComplianceService
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets an instance of the cache provider.
        /// </summary>
        [Import]
        private Xfe.Services.File.FileCache.AnalysisFileCacheProvider AnalysisFileCacheProvider
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets an instance of the cache provider.
        /// </summary>
        [Import]
        private IDirectoryCacheProvider DirectoryCacheProvider
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets an instance of dialog service.
        /// </summary>
        [Import]
        private IDialogService DialogService
        {
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets an instance of the ConfigurationService which holds configuration settings.
        /// </summary>
        [Import]
        private IConfigurationService ConfigurationService
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the event aggregator.
        /// </summary>
        [Import]
        private IEventAggregator eventAggregator
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the AppAndInstrument locater.
        /// </summary>
        [Import]
        protected IAppAndInstrumentLocator appAndInstrumentLocator
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the file import services.
        /// </summary>
        /// <value>The import services.</value>
        [ImportMany(typeof(IXfeImportService))]
        protected List<Lazy<IXfeImportService>> LazyImportServices
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the file import services.
        /// </summary>
        /// <value>The import services.</value>
        private IEnumerable<IXfeImportService> ImportServices
        {
            get
            {
                // Forces every lazy import service to load each time the property is read.
                return this.LazyImportServices != null
                           ? this.LazyImportServices.Select(lazy => lazy.Value).ToList()
                           : null;
            }
        }

        /// <summary>
        /// Gets or sets the export services.
        /// </summary>
        /// <value>The export services.</value>
        [ImportMany(typeof(IXfeExportService))]
        protected List<Lazy<IXfeExportService>> LazyExportServices
        {
            get;
            set;
        }

        private IEnumerable<IXfeExportService> ExportServices
        {
            get
            {
                // Throws if no export services were composed, since the list is not checked for
                // null.
                return this.LazyExportServices.Select(lazy => lazy.Value).ToList();
            }
        }

        /// <summary>
        /// Gets or sets the licensed products.
        /// </summary>
        [ImportMany(typeof(ILicenseUsage))]
        protected IEnumerable<ILicenseUsage> LicensedProducts
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a value indicating whether an assay is read only.
        /// </summary>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <returns>
        /// True, if the file is Read Only. False, if file can write.
        /// </returns>
        public bool IsAssayFileReadOnly(string filePath)
        {
            var readOnlyFile = true;

            Stream checkStream = null;
            // Paths that are not open count as read-only.
            OpenFiles.TryGetValue(filePath, out checkStream);

            if (checkStream != null && checkStream.CanWrite)
            {
                readOnlyFile = false;
            }

            return readOnlyFile;
        }

        [Import(typeof(ICycloneDataService))]
        public ICycloneDataService CycloneDataService
        {
            get;
            set;
        }

        /// <summary>
        /// Determine if the results have imageset/manifest data
        /// </summary>
        /// <param name="assay">The assay</param>
        /// <returns>boolean flag</returns>
        public bool HasImages(IXfeAssay assay)
        {
            TraceHelper.WriteInfo("HasImages;");
            bool imagesFromDatabase = false;
            var plateBarcode = assay.PlateBarcode;
            if (this.CycloneDataService == null)
            {
                return false;
            }

            // check for any image sets first, before we check for manifest
            try
            {
                // Database image sets are checked first; database errors are logged and counted as
                // no images.
                if (CycloneDataService.GetPlate(plateBarcode) != null)
                {
                    var imagesets = CycloneDataService.GetImageSetsForPlate(plateBarcode);

                    if (imagesets != null && imagesets.Count() > 0)
                    {
                        imagesFromDatabase = true;
                    }
                }
            }
            catch (CycloneMissingDBException ex)
            {
                TraceHelper.WriteInfo("HasImages; Exception No imaging database available. " + ex.Message);
                imagesFromDatabase = false;
            }
            catch (Exception ex)
            {
                TraceHelper.WriteInfo("HasImages; Exception Problem with Database. {0}", ex.Message);
                imagesFromDatabase = false;
            }

            TraceHelper.WriteInfo("HasImages; GetAssayImageManifest");
            bool imagesFromManifest = false;
            // Throws when the assay is not open, unless it is an .xfd file.
            IVortexAssayManifest manifest = this.GetAssayImageManifest(assay);
            if (manifest != null)
            {
                if (manifest.ImageSets.Count > 0)
                {
                    imagesFromManifest = true;
                }
            }

            return (imagesFromDatabase || imagesFromManifest) ? true : false;

        }

        #endregion dependencies
    }
}
