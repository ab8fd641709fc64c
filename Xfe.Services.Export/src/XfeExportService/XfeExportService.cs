/*
 * Turns a run assay into export files and keeps the registry of export packages that drives them.
 * On composition it registers two built-in packages, adds one package for each workbook with a
 * Version sheet found under the content root, and rewrites the manifest after each change. An
 * export looks up its package by id and stores the caller's options in fields. ConfigureService
 * then creates one calculator per measurement and source, requests each result in turn and blocks
 * until a reply handler signals or the wait times out. The handlers fill the well, group and level
 * rows and the availability flags that the package's exporter reads through this instance;
 * afterwards everything is disposed and cleared.
 */
namespace XfeExportService
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml;

    using ClosedXML.Excel;

    using MIRONO.Client.Domain;
    using MIRONO.Client.Domain.Assay;
    using MIRONO.Client.Domain.Assay.Data;
    using MIRONO.Client.Domain.Assay.Groups;
    using MIRONO.Infrastructure;
    using MIRONO.Infrastructure.Diagnostics;
    using MIRONO.Infrastructure.Helpers;
    using MIRONO.Infrastructure.Interfaces;
    using MIRONO.Infrastructure.Interfaces.Services;
    using MIRONO.Infrastructure.Update;

    using Xfe.Services.Export.Exporters;

    /// <summary>
    /// Shared creation policy gives one instance per composition container. The options and result
    /// lists are instance state, so each export overwrites what the previous one left, and an
    /// exporter only sees the latest call's values.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IXfeExportService))]
    public class XfeExportService : IXfeExportService, IDisposable, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Milliseconds each calculator request may take before its availability flag is set false:
        /// 30000 ms is 30 seconds. The well PER request in ConfigureService waits fifty times this,
        /// 1,500,000 ms or 25 minutes.
        /// </summary>
        private int CALCULATOR_SERVICE_TIMEOUT_MS = 30000;

        /// <summary>
        /// Static, so one plate service is shared by every instance. The getter resolves it from
        /// the service locator on first use, and the setter replaces it for all instances.
        /// </summary>
        private static IXfePlateService _plateService;

        /// <summary>
        /// Imported. WriteReportGeneratorManifest reads the content root from it, so the manifest
        /// can only be written once imports are satisfied.
        /// </summary>
        [Import]
        public IConfigurationService ConfigurationService { get; set; }

        public IXfePlateService PlateService
        {
            get { return _plateService ?? (_plateService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IXfePlateService>()); }
            set { _plateService = value; }
        }

        [Import]
        public IXfeFileManager FileManager { get; set; }

        /// <summary>
        /// Set by ConfigureService from the assay passed to the export through an "as" cast, so it
        /// is null when that assay is not an XfeAssay.
        /// </summary>
        private XfeAssay _assay;
        public XfeAssay Assay
        {
            get { return _assay; }
            set { _assay = value; }
        }

        /// <summary>
        /// Resolved from the service locator in ConfigureService only when the assay has run. It
        /// loads the assay and hands out the calculators below, and ExportAssayStream disposes it
        /// after the export.
        /// </summary>
        public IAssayCalculationService CalculationService { get; set; }

        /// <summary>
        /// ConfigureService fills the OCR, ECAR, PER, O2 and pH calculator fields from
        /// CalculationService, and Dispose disposes and nulls every one of them. The two Per fields
        /// stay null when the plate rules skip PER, and all of them stay null for an assay that has
        /// not run.
        /// </summary>
        private ICalculationParameter _ocrcalcservice;
        public ICalculationParameter Ocrcalcservice
        {
            get { return _ocrcalcservice; }
            set { _ocrcalcservice = value; }
        }

        private ICalculationParameter _ecarcalcservice;
        public ICalculationParameter Ecarcalcservice
        {
            get { return _ecarcalcservice; }
            set { _ecarcalcservice = value; }
        }

        private ICalculationParameter _pprcalcservice;
        public ICalculationParameter Pprcalcservice
        {
            get { return _pprcalcservice; }
            set { _pprcalcservice = value; }
        }

        private ICalculationParameter _percalcservice;
        public ICalculationParameter Percalcservice
        {
            get { return _percalcservice; }
            set { _percalcservice = value; }
        }

        private ICalculationParameter _o2calcservice;
        public ICalculationParameter O2calcservice
        {
            get { return _o2calcservice; }
            set { _o2calcservice = value; }
        }

        private ICalculationParameter _phcalcservice;
        public ICalculationParameter Phcalcservice
        {
            get { return _phcalcservice; }
            set { _phcalcservice = value; }
        }

        private ICalculationParameter _ocrgroupcalcservice;
        public ICalculationParameter Ocrgroupcalcservice
        {
            get { return _ocrgroupcalcservice; }
            set { _ocrgroupcalcservice = value; }
        }

        private ICalculationParameter _ecargroupcalcservice;
        public ICalculationParameter Ecargroupcalcservice
        {
            get { return _ecargroupcalcservice; }
            set { _ecargroupcalcservice = value; }
        }

        private ICalculationParameter _pprgroupcalcservice;
        public ICalculationParameter Pprgroupcalcservice
        {
            get { return _pprgroupcalcservice; }
            set { _pprgroupcalcservice = value; }
        }

        private ICalculationParameter _pergroupcalcservice;
        public ICalculationParameter Pergroupcalcservice
        {
            get { return _pergroupcalcservice; }
            set { _pergroupcalcservice = value; }
        }

        #region WellData and LevelData
        /// <summary>
        /// Per-well calibration rows built by LoadCalibrationData, one for each LED entry in the O2
        /// calibration, in the order the entries are stored.
        /// </summary>
        private IList<CalibrationData> _calibrationdata;
        internal IList<CalibrationData> Calibrationdata
        {
            get { return _calibrationdata; }
            set { _calibrationdata = value; }
        }

        /// <summary>
        /// Level rows from LoadLevelData, one per well per tick from the first rate span onward.
        /// GetLevelData writes O2 and pH values into them by position, so the list must be filled
        /// before those requests are made.
        /// </summary>
        private IList<LevelData> _leveldata;
        internal IList<LevelData> Leveldata
        {
            get { return _leveldata; }
            set { _leveldata = value; }
        }

        /// <summary>
        /// Rate rows keyed by their running position in a calculator reply. The OCR, ECAR and PER
        /// replies all write into the same rows by that key.
        /// </summary>
        private IList<WellData> _wellData;
        internal IList<WellData> WellData
        {
            get { return _wellData; }
            set { _wellData = value; }
        }

        /// <summary>
        /// Group rows, keyed like WellData but by position in a group calculator reply. Their names
        /// come from _groupNames.
        /// </summary>
        private IList<WellData> _groupData;
        internal IList<WellData> GroupData
        {
            get { return _groupData; }
            set { _groupData = value; }
        }

        /// <summary>
        /// Issues the per-request reply callbacks and waits used by both configuration methods. It
        /// is given a getter and a setter for CalculationSynchronizer, so it can read and replace
        /// the event that the handlers signal.
        /// </summary>
        private readonly CalculatorReplies replies;

        public XfeExportService()
        {
            replies = new CalculatorReplies(() => CalculationSynchronizer, synchronizer => CalculationSynchronizer = synchronizer);
        }

        /// <summary>
        /// The handlers set this event directly when no data came back. The Get*Data methods set it
        /// in their finally blocks, even when filling the rows failed.
        /// </summary>
        private AutoResetEvent _calculationSynchronizer;
        public AutoResetEvent CalculationSynchronizer
        {
            get { return _calculationSynchronizer; }
            set { _calculationSynchronizer = value; }
        }

        private WellConfiguration _wellconfig;
        public WellConfiguration Wellconfig
        {
            get { return _wellconfig; }
            set { _wellconfig = value; }
        }

        /// <summary>
        /// Each Wehave flag records whether the matching calculator's reply signalled within the
        /// timeout. It does not record whether the rows were filled without error, because the
        /// handlers signal even after a failure.
        /// </summary>
        private bool _wehaveOCRratedata;
        public bool WehaveOCRratedata
        {
            get { return _wehaveOCRratedata; }
            set { _wehaveOCRratedata = value; }
        }

        private bool _wehaveECARratedata;
        public bool WehaveECARratedata
        {
            get { return _wehaveECARratedata; }
            set { _wehaveECARratedata = value; }
        }

        private bool _wehavePPRratedata;
        public bool WehavePPRratedata
        {
            get { return _wehavePPRratedata; }
            set { _wehavePPRratedata = value; }
        }

        private bool _wehavePERratedata;
        public bool WehavePERratedata
        {
            get { return _wehavePERratedata; }
            set { _wehavePERratedata = value; }
        }

        private bool _wehaveOCRgroupratedata;
        public bool WehaveOCRgroupratedata
        {
            get { return _wehaveOCRgroupratedata; }
            set { _wehaveOCRgroupratedata = value; }
        }

        private bool _wehaveECARgroupratedata;
        public bool WehaveECARgroupratedata
        {
            get { return _wehaveECARgroupratedata; }
            set { _wehaveECARgroupratedata = value; }
        }

        private bool _wehavePPRgroupratedata;
        public bool WehavePPRgroupratedata
        {
            get { return _wehavePPRgroupratedata; }
            set { _wehavePPRgroupratedata = value; }
        }

        private bool _wehavePERgroupratedata;
        public bool WehavePERgroupratedata
        {
            get { return _wehavePERgroupratedata; }
            set { _wehavePERgroupratedata = value; }
        }

        private bool _wehaveo2leveldata;
        public bool Wehaveo2leveldata
        {
            get { return _wehaveo2leveldata; }
            set { _wehaveo2leveldata = value; }
        }

        private bool _wehavepHleveldata;
        public bool WehavepHleveldata
        {
            get { return _wehavepHleveldata; }
            set { _wehavepHleveldata = value; }
        }

        /// <summary>
        /// Options copied in by ExportAssayStream, for the exporter and
        /// ConfigureServiceForNormalizationAndBaseline to read. Dispose does not reset them, so
        /// they keep the last export's values.
        /// </summary>
        private bool _doBackgroundCorrection;
        public bool DoBackgroundCorrection
        {
            get { return _doBackgroundCorrection; }
            set { _doBackgroundCorrection = value; }
        }

        /// <summary>
        /// Per-well normalization values. ConfigureServiceForNormalizationAndBaseline treats a list
        /// holding only 0s and 1s as no normalization.
        /// </summary>
        private List<double> _normalizationValues;
        public List<double> NormalizationValues
        {
            get { return _normalizationValues; }
            set { _normalizationValues = value; }
        }

        /// <summary>
        /// Passed to every normalization call together with the values, including the resets that
        /// pass null values. ExportAssayStream defaults it to 1.
        /// </summary>
        private double _normalizationFactor;
        public double NormalizationFactor
        {
            get { return _normalizationFactor; }
            set { _normalizationFactor = value; }
        }
        private List<int> _baselineRates;
        public List<int> BaselineRates
        {
            get { return _baselineRates; }
            set { _baselineRates = value; }
        }

        private BaselineMode _baselineMode;
        public BaselineMode BaselineMode
        {
            get { return _baselineMode; }
            set { _baselineMode = value; }
        }

        /// <summary>
        /// Linear well indices (row times column count, plus column) to leave out of both the rate
        /// calculations and background correction.
        /// </summary>
        private List<int> _wellsToExclude;
        public List<int> WellsToExclude
        {
            get { return _wellsToExclude; }
            set { _wellsToExclude = value; }
        }

        private string _normalizationUnit;
        public string NormalizationUnit
        {
            get { return _normalizationUnit; }
            set { _normalizationUnit = value; }
        }

        private ErrorType _errorType;
        public ErrorType ErrorType
        {
            get { return _errorType; }
            set { _errorType = value; }
        }
        #endregion WellData and LevelData

        /// <summary>
        /// Registered export packages. AddExport keeps their ids unique without regard to case, and
        /// the manifest lists them in this order.
        /// </summary>
        private IList<ReportGeneratorContentPackage> _currentContent = new List<ReportGeneratorContentPackage>();
        public IList<ReportGeneratorContentPackage> CurrentContent
        {
            get { return _currentContent; }
            set { _currentContent = value; }
        }
        /// <summary>
        /// Maps each group ordinal to its group name, for the groups the OCR group calculator
        /// reports. AddGroup looks names up by a point's SeriesID.
        /// </summary>
        private Dictionary<int, string> _groupNames;

        /// <summary>
        /// Resets everything one export built, so the next export starts empty: each calculator is
        /// disposed and nulled, and the name map and result lists are cleared and nulled. It runs
        /// through CleanService both before configuring and after exporting. The first exception
        /// stops the remaining steps and goes to HandleException. CalculationService, the event and
        /// the option fields are left as they are.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (Ocrcalcservice != null)
                {
                    Ocrcalcservice.Dispose();
                }
                Ocrcalcservice = null;

                if (Ecarcalcservice != null)
                {
                    Ecarcalcservice.Dispose();
                }
                Ecarcalcservice = null;

                if (Pprcalcservice != null)
                {
                    Pprcalcservice.Dispose();
                }
                Pprcalcservice = null;

                if (Percalcservice != null)
                {
                    Percalcservice.Dispose();
                }
                Percalcservice = null;

                if (Ocrgroupcalcservice != null)
                {
                    Ocrgroupcalcservice.Dispose();
                }
                Ocrgroupcalcservice = null;

                if (Ecargroupcalcservice != null)
                {
                    Ecargroupcalcservice.Dispose();
                }
                Ecargroupcalcservice = null;

                if (Pprgroupcalcservice != null)
                {
                    Pprgroupcalcservice.Dispose();
                }
                Pprgroupcalcservice = null;

                if (Pergroupcalcservice != null)
                {
                    Pergroupcalcservice.Dispose();
                }
                Pergroupcalcservice = null;

                if (O2calcservice != null)
                {
                    O2calcservice.Dispose();
                }
                O2calcservice = null;

                if (Phcalcservice != null)
                {
                    Phcalcservice.Dispose();
                }
                Phcalcservice = null;

                if (_groupNames != null)
                {
                    _groupNames.Clear();
                }
                _groupNames = null;

                if (WellData != null)
                {
                    WellData.Clear();
                }
                WellData = null;

                if (GroupData != null)
                {
                    GroupData.Clear();
                }
                GroupData = null;

                if (Calibrationdata != null)
                {
                    Calibrationdata.Clear();
                }
                Calibrationdata = null;

                if (Leveldata != null)
                {
                    Leveldata.Clear();
                }
                Leveldata = null;
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }
        }

        /// <summary>
        /// Serializes manifest writes, so two writers on this instance cannot interleave their
        /// output in the same file.
        /// </summary>
        private object manifestwritelock = new object();

        /// <summary>
        /// A package with the same id, compared without regard to case, is removed first, so the
        /// new one goes to the end of the list. A replacement therefore writes the manifest twice:
        /// once in DeleteExport and once here.
        /// </summary>
        public void AddExport(ReportGeneratorContentPackage p)
        {
            if (CurrentContent.Any(n => string.Equals(n.Id, p.Id, StringComparison.OrdinalIgnoreCase)))
            {
                DeleteExport(p.Id);
            }

            CurrentContent.Add(p);
            WriteReportGeneratorManifest();
        }

        /// <summary>
        /// Registers the two built-in packages first and then each workbook found, so a workbook
        /// whose RG_GUID matches a built-in id replaces that package. Each AddExport rewrites the
        /// manifest, so the manifest is written once per package.
        /// </summary>
        public void LoadExports()
        {
            // Content root from the service locator's configuration service. Each package keeps
            // its files in a folder named after its id under this root.
            var appRoot = CommonServiceLocator.ServiceLocator.Current.GetInstance<IConfigurationService>().Get<string>(ConfigurationSetting.ContentRootAbsolutePath);

            string guid = "06e5a124-926b-468f-ba89-aa954b6f8a58";
            string folder = Path.Combine(appRoot, guid);
            // Shipped templates are copied before the package is registered, so its exporter finds
            // them in the package folder. The icon path is set whether or not the icon file
            // exists.
            DeployShippedTemplates(folder);
            ReportGeneratorContentPackage excel = new ReportGeneratorContentPackage()
            {
                Id = guid,
                Name = "Microsoft Excel",
                ContentVersion = new SerializableVersion(2, 0, 0, 0),
                Type = ExportType.Excel,
                Icon = Path.Combine(folder, "Excel_icon.png"),
                FileFilter = "Excel|*.xlsx"
            };

            AddExport(excel);

            guid = "251ea119-9c95-49b5-84e1-f9e6be5f4528";
            folder = Path.Combine(appRoot, guid);
            DeployShippedTemplates(folder);
            ReportGeneratorContentPackage graphPad = new ReportGeneratorContentPackage()
            {
                Id = guid,
                Name = "GraphPad Prism",
                ContentVersion = new SerializableVersion(2, 0, 0, 0),
                Type = ExportType.GraphPad,
                Icon = Path.Combine(folder, "Prism.png"),
                FileFilter = "GraphPad | *.pzfx"

            };

            AddExport(graphPad);

            // Searches every folder under the content root, so a workbook may sit in any package
            // folder, including files that DeployShippedTemplates copied in.
            foreach (var exportFile in Directory.GetFiles(appRoot, "*.xlsm", SearchOption.AllDirectories))
            {
                try
                {
                    // Any exception while opening or reading a workbook is logged with the file's
                    // path, and only that file is skipped.
                    using (var wb = new XLWorkbook(exportFile))
                    {
                        IXLWorksheet ws;
                        // Version information is located on the Version worksheet in the file, so if we
                        // don't have it, skip the file
                        if (!wb.TryGetWorksheet("Version", out ws))
                        {
                            continue;
                        }

                        // Named cells on the Version sheet supply the package id, the display name
                        // and the version text.
                        string id = ws.Cell("RG_GUID").Value.ToString();
                        string name = ws.Cell("RG_NAME").Value.ToString();
                        var version = new Version(ws.Cell("RG_VERSION").Value.ToString());
                        // The first PNG in the workbook's folder becomes the icon. With none, the
                        // icon is an empty string.
                        string iconPath = Directory.GetFiles(Path.GetDirectoryName(exportFile), "*.png").FirstOrDefault() ?? string.Empty;

                        var customExport = new ReportGeneratorContentPackage
                        {
                            Id = id,
                            Name = name,
                            ContentVersion = new SerializableVersion(version.Major, version.Minor, version.Build, version.Revision),
                            Filename = exportFile,
                            FileFilter = "Excel | *.xlsm",
                            Type = ExportType.ExcelReportGenerator,
                            Icon = iconPath
                        };


                        AddExport(customExport);

                    }
                }
                catch (Exception ex)
                {
                    TraceHelper.WriteError(
                        "LoadExports; {0} while reading {1}: {2}",
                        ex.GetType().Name,
                        exportFile,
                        ex.Message);
                }
            }
        }

        /// <summary>
        /// The Excel and GraphPad templates ship in the program's folder, under Content in a folder named after the
        /// package id; each one missing from the package's folder under the content root is copied there, where the
        /// exporters read it. A template already there (deployed by a content package) is kept.
        /// </summary>
        private static void DeployShippedTemplates(string folder)
        {
            string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", Path.GetFileName(folder));
            // With no shipped folder nothing is created, and the package folder may stay absent.
            if (!Directory.Exists(shipped))
            {
                return;
            }

            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(shipped))
            {
                string target = Path.Combine(folder, Path.GetFileName(file));
                if (!File.Exists(target))
                {
                    File.Copy(file, target);
                }
            }
        }

        /// <summary>
        /// Removes the first package whose id matches without regard to case. The manifest is
        /// rewritten only when something was removed, so an unknown id changes nothing.
        /// </summary>
        public void DeleteExport(string id)
        {
            var toDelete = CurrentContent
                .Where(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();

            if (toDelete != null)
            {
                CurrentContent.Remove(toDelete);
                WriteReportGeneratorManifest();
            }
        }

        /// <summary>
        /// FileMode.Create truncates any existing manifest, so the file holds exactly the current
        /// list. Only icon, name, guid and filefilter are written, not the workbook file name, type
        /// or version.
        /// </summary>
        private void WriteReportGeneratorManifest()
        {
            string manifestPathFile = Path.Combine(ConfigurationService.Get<string>(ConfigurationSetting.ContentRootAbsolutePath), "ReportGeneratorManifest.xml");
            lock (manifestwritelock)
            {
                using (var stream = new FileStream(manifestPathFile, FileMode.Create))
                using (var xml = XmlWriter.Create(stream))
                {
                    xml.WriteStartElement("ReportGenerators");
                    // Elements follow CurrentContent order, with one ReportGenerator element per
                    // registered package.
                    foreach (var export in CurrentContent)
                    {
                        xml.WriteStartElement("ReportGenerator");
                        xml.WriteAttributeString("icon", export.Icon);
                        xml.WriteAttributeString("name", export.Name);
                        xml.WriteAttributeString("guid", export.Id);
                        xml.WriteAttributeString("filefilter", export.FileFilter);
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Builds the export in memory and only then creates outfile. A failure during
        /// ExportAssayStream therefore leaves no new file and leaves any existing file at that path
        /// untouched.
        /// </summary>
        public void ExportAssay(
            IXfeAssay assay,
            string outfile,
            bool BackgroundCorrection,
            bool DoNormalization,
            List<double> NormalizationValues = null,
            string NormalizationUnit = "",
            BaselineMode BaselineMode = BaselineMode.Rate,
            List<int> BaselineRates = null,
            List<int> WellsToExclude = null,
            ErrorType ErrorType = ErrorType.MinMax,
            string ExportId = "",
            double NormalizationFactor = 1)
        {
            if (outfile == null)
            {
                throw new ArgumentNullException("Export output file");
            }

            var ms = new MemoryStream();

            ExportAssayStream(
            assay,
            ms,
            BackgroundCorrection,
            DoNormalization,
            NormalizationValues,
            NormalizationUnit,
            BaselineMode,
            BaselineRates,
            WellsToExclude,
            ErrorType,
            ExportId,
            NormalizationFactor);
            
            if (ms == null)
            {
                return;
            }
            
            // File.Create overwrites an existing file. The memory stream is rewound so the copy
            // starts from the first byte, wherever the exporter left the position.
            using (var outfilestream = File.Create(outfile))
            {
                ms.Seek(0, SeekOrigin.Begin);
                ms.CopyTo(outfilestream);
                ms.Flush();
            }

            ms.Dispose();
        }

        /// <summary>
        /// Order matters here. The package is looked up before any state changes, so an unknown id
        /// throws with the previous options still in place. The options are stored in fields before
        /// ConfigureService, which reads WellsToExclude and ErrorType while building calculators.
        /// The exporter then reads the results during Export, and CleanService drops the
        /// calculators and rows.
        /// </summary>
        public void ExportAssayStream(
            IXfeAssay assay,
            MemoryStream ms,
            bool BackgroundCorrection,
            bool DoNormalization,
            List<double> NormalizationValues = null,
            string NormalizationUnit = "",
            BaselineMode BaselineMode = BaselineMode.Rate,
            List<int> BaselineRates = null,
            List<int> WellsToExclude = null,
            ErrorType ErrorType = ErrorType.MinMax,
            string ExportId = "",
            double NormalizationFactor = 1)
        {
            var export = CurrentContent.FirstOrDefault(n => string.Equals(n.Id, ExportId, StringComparison.OrdinalIgnoreCase));
            if (export == null)
            {
                throw new ArgumentException("Unknown Export ID: {0}", ExportId);
            }

            // ExporterFactory picks the exporter by the package's Type and receives this service,
            // which is how the exporter reaches the rows, flags and calculators filled below.
            var exporter = ExporterFactory.GetExporter(this, export.Type);

            DoBackgroundCorrection = BackgroundCorrection;
            this.NormalizationUnit = NormalizationUnit;
            this.NormalizationFactor = NormalizationFactor;

            if (assay == null)
            {
                throw new ArgumentNullException("Assay");
            }

            this.WellsToExclude = WellsToExclude;
            this.NormalizationValues = NormalizationValues;
            this.BaselineRates = BaselineRates;
            this.BaselineMode = BaselineMode;
            this.ErrorType = ErrorType;

            // For an assay that has not run, no calculators are made and only the calibration rows
            // are loaded.
            ConfigureService(assay, BackgroundCorrection);

            exporter.Export(ms, export);

            CleanService();

            // CalculationService is created only for a run assay, so it is disposed only then;
            // Dispose leaves it alone.
            if (Assay.HasRun())
            {
                CalculationService.Dispose();
            }
        }

        /// <summary>
        /// Called by a calculator with its result. A null result still sets the event, so the
        /// waiting request is released at once instead of timing out. A result is copied into a new
        /// dictionary before GetRateData walks it.
        /// </summary>
        public void OnRateData(ICalculatedData calcedData, Exception ex)
        {
            if (calcedData != null)
            {
                var cd = calcedData as CalculatedData;
                GetRateData(new Dictionary<int, List<IDataPoint>>(cd), calcedData.CalculationType);
            }
            else
            {
                CalculationSynchronizer.Set();
            }
        }

        /// <summary>
        /// Protected and virtual, unlike the other two handlers. It handles a null result the same
        /// way and routes group results to GetGroupData.
        /// </summary>
        protected virtual void OnGroupData(ICalculatedData calcedData, Exception ex)
        {
            if (calcedData != null)
            {
                var cd = calcedData as CalculatedData;
                GetGroupData(new Dictionary<int, List<IDataPoint>>(cd), calcedData.CalculationType);
            }
            else
            {
                CalculationSynchronizer.Set();
            }
        }

        /// <summary>
        /// Same pattern for O2 and pH level results, which GetLevelData writes into the existing
        /// Leveldata rows.
        /// </summary>
        public void OnLevelData(ICalculatedData calcedData, Exception ex)
        {
            if (calcedData != null)
            {
                var cd = calcedData as CalculatedData;
                GetLevelData(new Dictionary<int, List<IDataPoint>>(cd), calcedData.CalculationType);
            }
            else
            {
                CalculationSynchronizer.Set();
            }
        }

        /// <summary>
        /// Dispose serves as the reset between exports and is called through this method at the
        /// start and end of each export.
        /// </summary>
        private void CleanService()
        {
            Dispose();
        }

        /// <summary>
        /// Builds and runs every calculator for a run assay. CleanService must come before
        /// LoadCalibrationData, because Dispose clears Calibrationdata. Leveldata must exist before
        /// the O2 and pH requests, because GetLevelData indexes into it. WellData and GroupData are
        /// created before any rate request is made.
        /// </summary>
        private void ConfigureService(IXfeAssay assay, bool BackgroundCorrection)
        {
            Assay = assay as XfeAssay;
            CleanService();

            LoadCalibrationData();

            if (Assay.HasRun())
            {
                _groupNames = new Dictionary<int, string>();

                // A new unsignalled event for this configuration.
                CalculationSynchronizer = new AutoResetEvent(false);

                CalculationService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IAssayCalculationService>();
                // Calculators are taken from this service only after the assay is loaded into it.
                CalculationService.LoadAssay(Assay);
                
                Ocrcalcservice = CalculationService.GetCalculator();
                // Well calculators are configured with SourceType.Well, and the group calculators
                // below with SourceType.Group. All of them start with ErrorType.Sem from
                // ConfigureCalculator.
                ConfigureCalculator(Ocrcalcservice, CalculationType.Ocr, SourceType.Well, BackgroundCorrection);

                Ecarcalcservice = CalculationService.GetCalculator();
                ConfigureCalculator(Ecarcalcservice, CalculationType.Ecar, SourceType.Well, BackgroundCorrection);

                // Plate and cartridge type codes from the barcodes drive useper. When useper is
                // true, the PER calculators are not created, their fields stay null and the PER
                // flags end up false.
                string barcode = BarcodeDecoder.GetPlateType(assay.PlateBarcode);
                string cBarcode = BarcodeDecoder.GetCartridgeType(assay.CartridgeBarcode);

                bool useper = false;
                // Without configuration files the rules apply in order, each later rule overriding
                // earlier ones: plate service availability, cartridge types T and Q, any plate
                // type outside the eight listed, type S on the two listed instruments, then type
                // J. For example, type S on one of those instruments first gets true from the list
                // check and then false, so PER is computed.
                if (!FileManager.HasConfigurationFiles(assay))
                {
                    // For a known plate type, useper is the negation of PerAvailability; an
                    // unknown plate type sets it true.
                    if (PlateService.IsPlateTypeAvailable(barcode))
                    {
                        PlateService.PerAvailability(barcode);
                        useper = !PlateService.PerAvailability(barcode);
                    }
                    else
                    {
                        useper = true;
                    }

                    if (cBarcode == "T" || cBarcode == "Q")
                    {
                        useper = true;
                    }

                    if (barcode != "F" && barcode != "J" && barcode != "R" && barcode != "M" && barcode != "V" && barcode != "N" && barcode != "O" && barcode != "Q")
                    {
                        useper = true;
                    }

                    if (barcode == "S")
                    {
                        if (assay.Instrument == AppAndInstrumentLocator.Xfe24PHGuid || assay.Instrument == AppAndInstrumentLocator.Xfe24PGuid)
                        {
                            useper = false;
                        }
                    }

                    // J is among the listed types, so only this rule sets useper for it.
                    if (barcode == "J")
                        useper = true;
                }
                else
                {
                    // With configuration files the plate file decides: useper is the negation of
                    // its PerAvailability, then version limits override that. For example, type L
                    // at version 3.0 gives true, type S at 3.1 on a listed instrument gives false,
                    // and type J at 2.0 gives true.
                    IXfePlate plate = FileManager.GetPlateFileFromAssay(assay);
                    useper = !plate.PerAvailability;

                    if (barcode == "L" && plate.Version < 3.1)
                    {
                        useper = true;
                    }

                    if (barcode == "S" && plate.Version <= 3.1)
                    {
                        if (assay.Instrument == AppAndInstrumentLocator.Xfe24PHGuid || assay.Instrument == AppAndInstrumentLocator.Xfe24PGuid)
                        {
                            useper = false;
                        }
                    }

                    if (barcode == "J" && plate.Version < 2.1)
                    {
                        useper = true;
                    }
                }

                if (!useper)
                {
                    Percalcservice = CalculationService.GetCalculator();
                    ConfigureCalculator(Percalcservice, CalculationType.Per, SourceType.Well, BackgroundCorrection);
                }

                Phcalcservice = CalculationService.GetCalculator();
                ConfigureCalculator(Phcalcservice, CalculationType.pH, SourceType.Well, BackgroundCorrection);

                O2calcservice = CalculationService.GetCalculator();
                ConfigureCalculator(O2calcservice, CalculationType.O2, SourceType.Well, BackgroundCorrection);

                Ocrgroupcalcservice = CalculationService.GetCalculator();
                ConfigureCalculator(Ocrgroupcalcservice, CalculationType.Ocr, SourceType.Group, BackgroundCorrection);

                Ecargroupcalcservice = CalculationService.GetCalculator();
                ConfigureCalculator(Ecargroupcalcservice, CalculationType.Ecar, SourceType.Group, BackgroundCorrection);

                if (!useper)
                {
                    Pergroupcalcservice = CalculationService.GetCalculator();
                    ConfigureCalculator(Pergroupcalcservice, CalculationType.Per, SourceType.Group, BackgroundCorrection);
                    // Group calculators use the requested error type, set after
                    // ConfigureCalculator so it replaces the Sem default. Well calculators keep
                    // Sem.
                    Pergroupcalcservice.ErrorType = ErrorType;
                }

                Ecargroupcalcservice.ErrorType = ErrorType;
                Ocrgroupcalcservice.ErrorType = ErrorType;

                // Excluded wells are toggled off in every rate calculator, well and group, for
                // each non-background group; the O2 and pH calculators are not toggled. Background
                // wells are instead left out of the background list in ConfigureCalculator. On a
                // 12-column plate, row 1 column 3 has linear index 15.
                foreach (var group in Assay.Groups)
                {
                    if (!group.IsBackground)
                    {
                        foreach (var well in AssayHelper.GetWellsForGroup(Assay, group.Ordinal))
                        {
                            int linearindex = (well.RowIndex * Assay.Plate.ColumnCount) + well.ColumnIndex;
                            if (this.WellsToExclude != null)
                            {
                                if (this.WellsToExclude.Contains(linearindex))
                                {
                                    Ocrcalcservice.ToggleWell(group.Ordinal, well.RowIndex, well.ColumnIndex, false);
                                    Ecarcalcservice.ToggleWell(group.Ordinal, well.RowIndex, well.ColumnIndex, false);
                                    if (Percalcservice != null)
                                    {
                                        Percalcservice.ToggleWell(group.Ordinal, well.RowIndex, well.ColumnIndex, false);
                                    }
                                    Ocrgroupcalcservice.ToggleWell(group.Ordinal, well.RowIndex, well.ColumnIndex, false);
                                    Ecargroupcalcservice.ToggleWell(group.Ordinal, well.RowIndex, well.ColumnIndex, false);
                                    if (Pergroupcalcservice != null)
                                    {
                                        Pergroupcalcservice.ToggleWell(group.Ordinal, well.RowIndex, well.ColumnIndex, false);
                                    }
                                }
                            }
                        }
                    }
                }

                this.WellData = new List<WellData>();
                this.GroupData = new List<WellData>();

                // Names every group the OCR group calculator reports by matching its ordinal. A
                // key with no matching group gets no name, so a group point with that SeriesID
                // later throws in AddGroup, and GetGroupData catches it.
                foreach (int gi in Ocrgroupcalcservice.WellsByGroup.Keys)
                {
                    foreach (WellGroup g in Assay.Groups)
                    {
                        if (g.Ordinal == gi)
                        {
                            _groupNames.Add(gi, g.GroupName);
                            break;
                        }
                    }
                }

                // Must run before the level requests. GetLevelData writes into Leveldata by index,
                // and an index past the end throws, is caught, and still signals.
                LoadLevelData();

                // Requests run one at a time in a fixed order. Each flag is true when its reply
                // signalled within the timeout.
                O2calcservice.GetData(replies.Awaited(OnLevelData));
                // Each request gets an event of its own through replies.Awaited; a reply that comes
                // after its wait timed out is dropped, so it cannot release the next wait early.
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    Wehaveo2leveldata = false;
                }
                else
                {
                    Wehaveo2leveldata = true;
                }

                Phcalcservice.GetData(replies.Awaited(OnLevelData));
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehavepHleveldata = false;
                }
                else
                {
                    WehavepHleveldata = true;
                }

                Ocrcalcservice.GetData(replies.Awaited(OnRateData));
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveOCRratedata = false;
                }
                else
                {
                    WehaveOCRratedata = true;
                }

                Ecarcalcservice.GetData(replies.Awaited(OnRateData));
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveECARratedata = false;
                }
                else
                {
                    WehaveECARratedata = true;
                }

                // PPR rate data is never requested here; its flag is cleared before the PER
                // request.
                WehavePPRratedata = false;
                if (Percalcservice != null)
                {
                    Percalcservice.GetData(replies.Awaited(OnRateData));
                    // The well PER request alone waits fifty times the usual timeout, 1,500,000
                    // ms.
                    if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS * 50))
                    {
                        WehavePERratedata = false;
                    }
                    else
                    {
                        if (WehavePPRratedata)
                        {
                            WehavePERratedata = false; //dont export ppr/per tab
                        }
                        else
                        {
                            WehavePERratedata = true;
                        }
                    }
                }
                else
                {
                    WehavePERratedata = false;
                    WehavePPRratedata = false;
                }

                Ocrgroupcalcservice.GetData(replies.Awaited(OnGroupData));

                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveOCRgroupratedata = false;
                }
                else
                {
                    WehaveOCRgroupratedata = true;
                }

                Ecargroupcalcservice.GetData(replies.Awaited(OnGroupData));
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveECARgroupratedata = false;
                }
                else
                {
                    WehaveECARgroupratedata = true;
                }

                WehavePPRgroupratedata = false;
                if (Pergroupcalcservice != null)
                {
                    Pergroupcalcservice.GetData(replies.Awaited(OnGroupData));
                    if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                    {
                        WehavePERgroupratedata = false;
                    }
                    else
                    {
                        WehavePERgroupratedata = true;
                    }
                }
                else
                {
                    WehavePERgroupratedata = false;
                }
            }
        }

        /// <summary>
        /// Recomputes rate data after the normalization or baseline options change, and expects
        /// ConfigureService to have built the calculators for the same assay. It first clears
        /// normalization values and baselines on every rate calculator and sets all rate flags
        /// false. An early return below therefore leaves the calculators unnormalized and every
        /// flag false; otherwise the options are applied and each calculator is requested in turn.
        /// </summary>
        internal void ConfigureServiceForNormalizationAndBaseline(bool Normalization, bool Baseline)
        {
            if (Assay.HasRun())
            {
                //Reset the calculation services
                Ocrcalcservice.SetNormalizationRates(NormalizationFactor, null);
                Ecarcalcservice.SetNormalizationRates(NormalizationFactor, null);
                if (Percalcservice != null)
                {
                    Percalcservice.SetNormalizationRates(NormalizationFactor, null);
                }

                Ocrcalcservice.SetBaseLineRates(null);
                Ecarcalcservice.SetBaseLineRates(null);
                if (Percalcservice != null)
                {
                    Percalcservice.SetBaseLineRates(null);
                }

                Ocrgroupcalcservice.SetNormalizationRates(NormalizationFactor, null);
                Ecargroupcalcservice.SetNormalizationRates(NormalizationFactor, null);
                if (Pergroupcalcservice != null)
                {
                    Pergroupcalcservice.SetNormalizationRates(NormalizationFactor, null);
                }

                Ocrgroupcalcservice.SetBaseLineRates(null);
                Ecargroupcalcservice.SetBaseLineRates(null);
                if (Pergroupcalcservice != null)
                {
                    Pergroupcalcservice.SetBaseLineRates(null);
                }

                WehaveOCRratedata = false;
                WehaveECARratedata = false;
                WehavePPRratedata = false;
                WehavePERratedata = false;

                WehaveOCRgroupratedata = false;
                WehaveECARgroupratedata = false;
                WehavePPRgroupratedata = false;
                WehavePERgroupratedata = false;

                // Normalization alone is skipped when there are no values or every value is 0 or
                // 1; for example, [1, 0, 1] returns here.
                if (Normalization == true && Baseline == false)
                {
                    if (NormalizationValues == null || NormalizationValues.Count == 0)
                    {
                        return;
                    }
                    else
                    {
                        bool allzero = true;
                        for (int ln = 0; ln < NormalizationValues.Count; ln++)
                        {
                            if (NormalizationValues[ln] != 1 && NormalizationValues[ln] != 0)
                            {
                                allzero = false;
                                break;
                            }
                        }
                        if (allzero == true)
                        {
                            return;
                        }

                    }
                }

                // Baseline alone is skipped when there are no baseline rates.
                if (Normalization == false && Baseline == true)
                {
                    if (BaselineRates == null || BaselineRates.Count == 0)
                    {
                        return;
                    }
                }

                // With both options on, the method returns only when the normalization values are
                // missing or all 0 or 1 and there are also no baseline rates. Otherwise it goes
                // on, even when one of the two has nothing to apply.
                if (Normalization == true && Baseline == true)
                {
                    if (NormalizationValues == null || NormalizationValues.Count == 0)
                    {
                        if (BaselineRates == null || BaselineRates.Count == 0)
                        {
                            return;
                        }

                    }
                    else
                    {
                        bool allzero = true;
                        for (int ln = 0; ln < NormalizationValues.Count; ln++)
                        {
                            if (NormalizationValues[ln] != 1 && NormalizationValues[ln] != 0)
                            {
                                allzero = false;
                                break;
                            }
                        }
                        if (allzero == true)
                        {
                            if (BaselineRates == null || BaselineRates.Count == 0)
                            {
                                return;
                            }
                        }
                    }


                }

                // A new unsignalled event for this round of requests.
                CalculationSynchronizer = new AutoResetEvent(false);

                // Normalization and baseline are applied to each calculator right before its
                // request; the baseline mode is set together with the baseline rates.
                if (Normalization == true)
                {
                    Ocrcalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                }
                if (Baseline == true)
                {
                    Ocrcalcservice.SetBaseLineRates(BaselineRates);
                    Ocrcalcservice.BaselineMode = BaselineMode;
                }

                Ocrcalcservice.GetData(replies.Awaited(OnRateData));

                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveOCRratedata = false;
                }
                else
                {
                    WehaveOCRratedata = true;
                }

                // A baseline requested with no rates forces the well flag false, even when the
                // reply arrived. This is reachable only when normalization is also on and has
                // values other than 0 or 1.
                if ((BaselineRates == null || BaselineRates.Count() == 0) & Baseline)
                {
                    WehaveOCRratedata = false;
                }

                if (Normalization == true)
                {
                    Ecarcalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                }
                if (Baseline == true)
                {
                    Ecarcalcservice.SetBaseLineRates(BaselineRates);
                    Ecarcalcservice.BaselineMode = BaselineMode;
                }

                Ecarcalcservice.GetData(replies.Awaited(OnRateData));
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveECARratedata = false;
                }
                else
                {
                    WehaveECARratedata = true;
                }

                if ((BaselineRates == null || BaselineRates.Count() == 0) & Baseline)
                {
                    WehaveECARratedata = false;
                }

                if (Normalization == true && Percalcservice != null)
                {
                    Percalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                }
                if (Baseline == true && Percalcservice != null)
                {
                    Percalcservice.SetBaseLineRates(BaselineRates);
                    Percalcservice.BaselineMode = BaselineMode;
                }

                // The PPR flag stays false on every path.
                WehavePPRratedata = false;
                if ((BaselineRates == null || BaselineRates.Count() == 0) & Baseline)
                {
                    WehavePPRratedata = false;
                }
                if (Percalcservice != null)
                {
                    // Here the well PER request waits the normal timeout, not the fifty-fold wait
                    // used in ConfigureService.
                    Percalcservice.GetData(replies.Awaited(OnRateData));
                    if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                    {
                        WehavePERratedata = false;
                    }
                    else
                    {
                        WehavePERratedata = true;
                    }

                    if ((BaselineRates == null || BaselineRates.Count() == 0) & Baseline)
                    {
                        WehavePERratedata = false;
                    }
                }
                else
                {
                    WehavePERratedata = false;
                    WehavePPRratedata = false;
                }

                // Group calculators get the same options, but unlike the well calculators their
                // flags are not forced false when baseline rates are missing.
                if (Normalization == true)
                {
                    Ocrgroupcalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                }
                if (Baseline == true)
                {
                    Ocrgroupcalcservice.SetBaseLineRates(BaselineRates);
                    Ocrgroupcalcservice.BaselineMode = BaselineMode;
                }

                Ocrgroupcalcservice.GetData(replies.Awaited(OnGroupData));
               
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveOCRgroupratedata = false;
                }
                else
                {
                    WehaveOCRgroupratedata = true;
                }

                if (Normalization == true)
                {
                    Ecargroupcalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                }
                if (Baseline == true)
                {
                    Ecargroupcalcservice.SetBaseLineRates(BaselineRates);
                    Ecargroupcalcservice.BaselineMode = BaselineMode;
                }

                Ecargroupcalcservice.GetData(replies.Awaited(OnGroupData));
                if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                {
                    WehaveECARgroupratedata = false;
                }
                else
                {
                    WehaveECARgroupratedata = true;
                }

                if (Normalization == true && Pergroupcalcservice != null)
                {
                    Pergroupcalcservice.SetNormalizationRates(NormalizationFactor, NormalizationValues);
                }
                if (Baseline == true && Pergroupcalcservice != null)
                {
                    Pergroupcalcservice.SetBaseLineRates(BaselineRates);
                    Pergroupcalcservice.BaselineMode = BaselineMode;
                }


                WehavePPRgroupratedata = false;
                if (Pergroupcalcservice != null)
                {
                    Pergroupcalcservice.GetData(replies.Awaited(OnGroupData));
                    if (!replies.WaitForReply(CALCULATOR_SERVICE_TIMEOUT_MS))
                    {
                        WehavePERgroupratedata = false;
                    }
                    else
                    {
                        WehavePERgroupratedata = true;
                    }
                }
                else
                {
                    WehavePERgroupratedata = false;
                }
            }
        }

        /// <summary>
        /// Builds one calibration row per LED entry of the O2 calibration. The index counts entries
        /// across LED rows, so two rows of 12 entries give wells 0 to 23. Without an O2 calibration
        /// the list stays empty. A missing or shorter pH calibration throws, which is logged and
        /// keeps the rows added so far.
        /// </summary>
        private void LoadCalibrationData()
        {
            if (Assay.AssayDataSet == null)
            {
                return;
            }

            try
            {
                // Created inside the try before the O2 check, so Calibrationdata is an empty list
                // rather than null whenever a data set exists.
                Calibrationdata = new List<CalibrationData>();
                int index = 0;
                if (Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName.ContainsKey("O2"))
                {
                    AnalyteCalibration o2Calibration = Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"];

                    for (int i = 0; i < o2Calibration.LedValues.Count; ++i)
                    {
                        for (int j = 0; j < o2Calibration.LedStatusValues[i].Count; ++j)
                        {
                            CalibrationData data = new CalibrationData
                            {
                                Well = GetWellText(index++),
                                O2Status = Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[i][j].ToString(),
                                O2LedValue = Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedValues[i][j],
                                O2CalibrationEmissionValue = (int)Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].CalibrationEmissionValues[i][j],
                                O2InitialReferenceDeltaValue = Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].IntialReferenceDeltaValues[i][j],
                                O2Gain = Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].GainValues[i][j],

                                PhStatus = Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[i][j].ToString(),
                                PhLedValue = Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedValues[i][j],
                                PhCalibrationEmissionValue = (int)Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].CalibrationEmissionValues[i][j],
                                PhInitialReferenceDeltaValue = Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].IntialReferenceDeltaValues[i][j],
                                pHGain = Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].GainValues[i][j],
                            };

                            Calibrationdata.Add(data);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError("LoadCalibrationData; " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds one level row per well per tick, starting at the first rate span's
        /// StartTickIndex; RateSpans must have at least one entry. The index counts every tick,
        /// including skipped ones, so Tick is the tick's position in PlateTickDataSets. With
        /// StartTickIndex 3, the first rows have Tick 3.
        /// </summary>
        private void LoadLevelData()
        {
            if (Assay.AssayDataSet == null)
            {
                return;
            }

            int index = 0;
            Leveldata = new List<LevelData>();

            var rateSpan = Assay.AssayDataSet.RateSpans[0];
            int startTick = rateSpan.StartTickIndex;
            foreach (PlateTickDataSet plateTickDataSet in Assay.AssayDataSet.PlateTickDataSets)
            {
                if (index < startTick)
                {
                    index++;
                    continue;
                }

                AnalyteDataSet o2DataSet = null;
                AnalyteDataSet phDataSet = null;
                bool hasO2 = false;
                bool hasPh = false;

                if (plateTickDataSet.AnalyteDataSetsByAnalyteName.ContainsKey("O2"))
                {
                    o2DataSet = plateTickDataSet.AnalyteDataSetsByAnalyteName["O2"];
                    hasO2 = true;
                }

                if (plateTickDataSet.AnalyteDataSetsByAnalyteName.ContainsKey("pH"))
                {
                    phDataSet = plateTickDataSet.AnalyteDataSetsByAnalyteName["pH"];
                    hasPh = true;
                }

                // A tick with neither analyte ends the whole load, so later ticks get no rows.
                if (!hasO2 && !hasPh)
                {
                    return;
                }

                // The well count comes from the O2 emission values when present, otherwise from
                // pH. The other analyte's arrays and the plate's well list must be at least that
                // long.
                int count = (hasO2 ? o2DataSet : phDataSet).LedOnEmissionValues.Count();

                for (int i = 0; i < count; i++)
                {
                    // GroupName falls back to "Unassigned" for a well with no parent group.
                    LevelData data = new LevelData
                    {
                        Tick = index,
                        Well = i,
                        GroupName = Assay.Plate.Wells[i].ParentGroup == null ? "Unassigned" : Assay.Plate.Wells[i].ParentGroup.GroupName,
                        WellText = GetWellText(i),
                        TimeStamp = plateTickDataSet.TimeStamp,
                        EnvironmentalTemperature = plateTickDataSet.EnvironmentalTemperature,
                        WellTemperature = plateTickDataSet.TrayTemperature,
                    };
                    if (hasO2)
                    {
                        data.O2LedOffReferenceValue = o2DataSet.LedOffReferenceValues[i];
                        data.O2LedOnReferenceValue = o2DataSet.LedOnReferenceValues[i];
                        data.O2LedOnEmissionValue = o2DataSet.LedOnEmissionValues[i];
                        data.O2LedOffEmissionValue = o2DataSet.LedOffEmissionValues[i];
                        data.O2CorrectedEmissionValue = o2DataSet.CorrectedEmissionValues[i];
                        data.O2IsValid = o2DataSet.IsValid;
                        data.O2TimeStamp = o2DataSet.TimeStamps[i];
                    }
                    if (hasPh)
                    {
                        data.PhLedOffReferenceValue = phDataSet.LedOffReferenceValues[i];
                        data.PhLedOnReferenceValue = phDataSet.LedOnReferenceValues[i];
                        data.PhLedOnEmissionValue = phDataSet.LedOnEmissionValues[i];
                        data.PhLedOffEmissionValue = phDataSet.LedOffEmissionValues[i];
                        data.PhCorrectedEmissionValue = phDataSet.CorrectedEmissionValues[i];
                        data.PhIsValid = phDataSet.IsValid;
                        data.PhTimeStamp = phDataSet.TimeStamps[i];
                    }
                    Leveldata.Add(data);
                }
                index++;
            }
        }

        private void ConfigureCalculator(ICalculationParameter service, CalculationType dataType, bool BackgroundCorrection)
        {
            service.Source = SourceType.Well;
            service.DataType = dataType;
            service.ErrorType = ErrorType.Sem;

            List<int> bkgWellIndices = new List<int>();

            if (BackgroundCorrection == true)
            {
                foreach (var well in Assay.Plate.Wells)
                {
                    int linearindex = well.ColumnIndex + (well.RowIndex * Assay.Plate.ColumnCount);
                    if (well.ParentGroup != null && well.ParentGroup.IsBackground && !WellsToExclude.Contains(linearindex))
                        bkgWellIndices.Add(linearindex);
                }
            }

            service.SetBackgroundWells(true, bkgWellIndices);
            service.SetBaseLineRates(new List<int>() { });
            service.MeasurementPeriod = 0;
        }

        /// <summary>
        /// Sets source, data type and the Sem error type, clears the baseline rates and the
        /// measurement period, and passes the background wells. With correction on, the background
        /// wells are every well of a background group that is not in WellsToExclude. With it off,
        /// an empty list is passed, still with true.
        /// </summary>
        private void ConfigureCalculator(ICalculationParameter service, CalculationType dataType, SourceType SType, bool BackgroundCorrection)
        {
            service.Source = SType;
            service.DataType = dataType;
            service.ErrorType = ErrorType.Sem;

            List<int> bkgWellIndices = new List<int>();

            if (BackgroundCorrection == true)
            {
                foreach (var well in Assay.Plate.Wells)
                {
                    int linearindex = well.ColumnIndex + (well.RowIndex * Assay.Plate.ColumnCount);
                    if (WellsToExclude != null)
                    {
                        if (well.ParentGroup != null && well.ParentGroup.IsBackground && !WellsToExclude.Contains(linearindex))
                        {
                            bkgWellIndices.Add(linearindex);
                        }
                    }
                    else
                    {
                        if (well.ParentGroup != null && well.ParentGroup.IsBackground)
                        {
                            bkgWellIndices.Add(linearindex);
                        }
                    }
                }
            }

            service.SetBackgroundWells(true, bkgWellIndices);
            service.SetBaseLineRates(new List<int>() { });
            service.MeasurementPeriod = 0;
        }

        #region Calculation Synchronization Handlers

        /// <summary>
        /// Walks the reply's groups in the order the dictionary yields them and numbers points with
        /// one running index across all groups. A group with 3 points followed by one with 2 gives
        /// keys 0 to 2, then 3 to 4. The first reply creates each key's row through AddWell; later
        /// replies update the row with the same key, so OCR, ECAR and PER must list points in the
        /// same order.
        /// </summary>
        private void GetRateData(Dictionary<int, List<IDataPoint>> data, CalculationType calculationType)
        {
            try
            {
                var index = 0;
                foreach (var group in data.Keys)
                {
                    var points = data[group];
                    foreach (var p in points)
                    {
                        // A linear search for each point, so filling n rows costs on the order of
                        // n squared comparisons.
                        var wd = WellData.FirstOrDefault(w => w.Key == index) ?? AddWell(p, index);
                        switch (calculationType)
                        {
                            case CalculationType.Ocr:
                                wd.OCR = p.Data2;
                                break;
                            case CalculationType.Ecar:
                                wd.ECAR = p.Data2;
                                break;
                            case CalculationType.Per:
                                wd.Per = p.Data2;
                                break;
                            case CalculationType.NA:
                                break;
                            default:
                                // An unexpected calculation type throws. The catch hands it to
                                // HandleException, and the finally still sets the event, so the
                                // waiting request is released.
                                throw new ArgumentOutOfRangeException("calculationType");
                        }

                        index++;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }
            finally
            {
                CalculationSynchronizer.Set();
            }
        }

        /// <summary>
        /// Numbers group rows the same way as GetRateData and also stores each rate's error value.
        /// OCR error goes to O2Error, ECAR error to PhError and PER error to PerError.
        /// </summary>
        private void GetGroupData(Dictionary<int, List<IDataPoint>> data, CalculationType calculationType)
        {
            try
            {
                var index = 0;
                foreach (var group in data.Keys)
                {
                    var points = data[group];
                    foreach (var p in points)
                    {
                        var wd = GroupData.FirstOrDefault(w => w.Key == index) ?? AddGroup(p, index);
                        switch (calculationType)
                        {
                            case CalculationType.Ocr:
                                wd.OCR = p.Data2;
                                wd.O2Error = p.DataError2;
                                break;
                            case CalculationType.Ecar:
                                wd.ECAR = p.Data2;
                                wd.PhError = p.DataError2;
                                break;
                            case CalculationType.Per:
                                wd.Per = p.Data2;
                                wd.PerError = p.DataError2;
                                break;
                            case CalculationType.NA:
                                break;
                            default:
                                throw new ArgumentOutOfRangeException("calculationType");
                        }

                        index++;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }
            finally
            {
                CalculationSynchronizer.Set();
            }
        }

        /// <summary>
        /// Writes each point's value into the level row at the same running position; rows are
        /// matched by position only. An index past the end throws and is handled, and the rows
        /// written before it are kept.
        /// </summary>
        private void GetLevelData(Dictionary<int, List<IDataPoint>> data, CalculationType calculationType)
        {
            try
            {
                var index = 0;
                foreach (KeyValuePair<int, List<IDataPoint>> kvp in data)
                {
                    var points = kvp.Value;
                    foreach (var p in points)
                    {
                        var ld = Leveldata[index];
                        switch (calculationType)
                        {
                            case CalculationType.NA:
                                break;
                            case CalculationType.O2:
                                ld.O2 = p.Data2;
                                break;
                            case CalculationType.pH:
                                ld.Ph = p.Data2;
                                break;
                            default:
                                throw new ArgumentOutOfRangeException("calculationType");
                        }
                        index++;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }
            finally
            {
                CalculationSynchronizer.Set();
            }
        }

        #endregion Calculation Synchronization Handlers

        /// <summary>
        /// Creates the row for a reply position, using the point's SeriesID as a well index for the
        /// text, index and group name. MeasurementPeriod is shifted by one, so a point with period
        /// 0 shows as 1.
        /// </summary>
        private WellData AddWell(IDataPoint point, int key)
        {
            var result = new WellData { Key = key, WellText = GetWellText(point.SeriesID), WellIndex = point.SeriesID, MeasurementPeriod = point.MeasurementPeriod + 1, GroupName = Assay.Plate.Wells[point.SeriesID].ParentGroup == null ? "Unassigned" : Assay.Plate.Wells[point.SeriesID].ParentGroup.GroupName, X = point.Data1 };
            WellData.Add(result);
            return result;
        }

        /// <summary>
        /// Group rows have empty well text and take their name from _groupNames by SeriesID. An
        /// unknown id throws KeyNotFoundException, which GetGroupData handles.
        /// </summary>
        private WellData AddGroup(IDataPoint point, int key)
        {
            string groupname = _groupNames[point.SeriesID];
            var result = new WellData { Key = key, WellText = "", MeasurementPeriod = point.MeasurementPeriod + 1, GroupName = groupname, X = point.Data1 };
            GroupData.Add(result);
            return result;
        }

        /// <summary>
        /// Gives the row letter plus a two-digit, 1-based column: row 1, column 2 gives "B03", and
        /// row 0, column 11 gives "A12". An out-of-range id or a missing plate gives an empty
        /// string.
        /// </summary>
        private string GetWellText(int wellId)
        {
            if (Assay == null || Assay.Plate == null || Assay.Plate.Wells.Count <= wellId)
                return "";
            var well = Assay.Plate.Wells[wellId];
            string result = string.Format(
                "{0}{1}{2}",
                Convert.ToChar(((int)'A') + well.RowIndex),
                (well.ColumnIndex + 1 < 10) ? "0" : string.Empty,
                (well.ColumnIndex + 1));
            return result;
        }

        /// <summary>
        /// Dates a cartridge lot. The first three characters are a day of year and the next two a
        /// year after 2000, and the lot counts as valid for 365 days after that date, compared with
        /// the last run date. A lot starting 04521 gives February 14 2021, so a run at or before
        /// midnight starting February 14 2022 is Valid.
        /// </summary>
        public string GetCartridgeValidity()
        {
            if (string.IsNullOrWhiteSpace(Assay.Cartridge.Lot))
            {
                return "???";
            }

            // An E anywhere in the lot marks it Valid without dating it.
            if (Assay.Cartridge.Lot.Contains("E"))
            {
                return "Valid";
            }
            DateTime valid;
            // A lot shorter than five characters, or whose first five characters are not numbers,
            // cannot be dated and gives "???".
            if (Assay.Cartridge.Lot.Length < 5)
            {
                return "???";
            }
            string date = Assay.Cartridge.Lot.Substring(0, 3);
            string year = Assay.Cartridge.Lot.Substring(3, 2);
            int day, cyear;
            if (!int.TryParse(date, out day) || !int.TryParse(year, out cyear))
            {
                return "???";
            }
            // A day of 0 or above 366 cannot be a day of year and is reported as Valid rather than
            // "???".
            if (day < 1 || day > 366)
            {
                return "Valid";
            }

            cyear += 2000;
            int month;
            // Converts the day of year to a month and day by subtracting each month's length. Day
            // 60 in 2021 leaves 1 after January and February, giving March 1.
            for (month = 0; month < 12; month++)
            {
                int daysinmonth = DateTime.DaysInMonth(cyear, month + 1);
                if (daysinmonth >= day)
                {
                    month += 1;
                    break;
                }

                day -= daysinmonth;
            }

            valid = new DateTime(cyear, month, day);
            valid = valid.AddDays(365);
            // An assay with no run date compares as DateTime.MinValue, which always reads as
            // Valid.
            var rundate = Assay.LastRunOn.GetValueOrDefault();
            if (DateTime.Compare(valid, rundate) >= 0)
            {
                return "Valid";
            }
            return "Expired";
        }

        /// <summary>
        /// Applies the same dating rules as GetCartridgeValidity to the plate lot.
        /// </summary>
        public string GetPlateValidity()
        {
            if (string.IsNullOrWhiteSpace(Assay.Plate.Lot))
            {
                return "???";
            }

            if (Assay.Plate.Lot.Contains("E"))
            {
                return "Valid";
            }
            DateTime valid;
            if (Assay.Plate.Lot.Length < 5)
            {
                return "???";
            }
            string date = Assay.Plate.Lot.Substring(0, 3);
            string year = Assay.Plate.Lot.Substring(3, 2);
            int day, cyear;
            if (!int.TryParse(date, out day) || !int.TryParse(year, out cyear))
            {
                return "???";
            }
            if (day < 1 || day > 366)
            {
                return "Valid";
            }

            cyear += 2000;
            int month;
            for (month = 0; month < 12; month++)
            {
                int daysinmonth = DateTime.DaysInMonth(cyear, month + 1);
                if (daysinmonth >= day)
                {
                    month += 1;
                    break;
                }

                day -= daysinmonth;
            }

            valid = new DateTime(cyear, month, day);
            valid = valid.AddDays(365);
            var rundate = Assay.LastRunOn.GetValueOrDefault();
            if (DateTime.Compare(valid, rundate) >= 0)
            {
                return "Valid";
            }
            return "Expired";
        }

        /// <summary>
        /// MEF calls this once the imports are set, so LoadExports can write the manifest through
        /// the imported ConfigurationService.
        /// </summary>
        public void OnImportsSatisfied()
        {
            this.LoadExports();
        }


        /// <summary>
        /// Chooses the format by the destination's exact extension. Only lower-case .tif, .bmp,
        /// .png and .jpg are handled; anything else, such as .TIF or .jpeg, writes nothing and
        /// raises no error. Compression is used only for JPEG.
        /// </summary>
        public void ExportTiffImage(string sourceFile, string destFile, int compression, bool overwrite)
        {
            TiffExporter tiff = new TiffExporter();

            var ext = Path.GetExtension(destFile);
            switch (ext)
            {
                case ".tif":
                    tiff.ExportToTiff(sourceFile, destFile, overwrite);
                    break;
                case ".bmp":
                    tiff.ExportToBmp(sourceFile, destFile, overwrite);
                    break;
                case ".png":
                    tiff.ExportToPng(sourceFile, destFile, overwrite);
                    break;
                case ".jpg":
                    tiff.ExportToJpeg(sourceFile, destFile, compression, overwrite);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Writes the JPEG to the caller's stream instead of to a file, with the given compression.
        /// </summary>
        public void ExportTiffImageToJpeg(string sourceFile, Stream dest, int compression)
        {
            TiffExporter tiff = new TiffExporter();
            tiff.ExportToJpeg(sourceFile, dest, compression);
        }
    }
}
