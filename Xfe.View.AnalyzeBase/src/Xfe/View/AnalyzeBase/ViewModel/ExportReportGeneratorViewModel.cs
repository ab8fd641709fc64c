/*
 * Builds a list of report generators from an XML manifest and, when the user picks one, exports
 * the current assay in that generator's format. The constructor stores the analysis view model and
 * reads the manifest. Each entry is marked compatible or not from the plate barcode's plate type
 * and from the number of injections run in the protocol. Assigning a new SelectedReportGenerator
 * calls LaunchReportExport. That method asks for a save path and runs the export service on a
 * background task. IsExportInProgress and WaitMessage drive a busy display through
 * PropertyChanged, and ClosingRequest is raised once the export attempt has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Protocol;
using System.IO;
using Xfe.View.AnalyzeBase.Data;
using System.Xml;

namespace Xfe.View.AnalyzeBase.ViewModel
{
    /// <summary>
    /// Exported to MEF as a non-shared part, so each import gets a fresh instance with its own
    /// generator list and selection.
    /// </summary>
    [Export(typeof(ExportReportGeneratorViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ExportReportGeneratorViewModel : INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// Supplies the assay and every correction, normalization, baseline and exclusion setting
        /// that is handed to the export service.
        /// </summary>
        public AnalyzeBaseViewModel AnalyzeBaseVM
        {
            get { return _analyzeBaseVM; }
            set { _analyzeBaseVM = value; }
        }

        public bool IsExportInProgress
        {
            get { return _isExportInProgress; }
            set
            {
                // The equality guard makes bindings see a notification only when the flag actually
                // changes.
                if (_isExportInProgress == value)
                    return;

                _isExportInProgress = value;
                this.NotifyPropertyChanged("IsExportInProgress");
            }
        }

        public string WaitMessage
        {
            get { return _waitMessage; }
            set
            {
                if (_waitMessage == value)
                    return;

                _waitMessage = value;
                this.NotifyPropertyChanged("WaitMessage");
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// The hosting view listens to this to close itself after an export attempt, whether the
        /// save dialog was accepted or cancelled.
        /// </summary>
        public event EventHandler ClosingRequest;

        #endregion

        /// <summary>
        /// The base view model has to be assigned before LoadReportGenerators runs, because
        /// manifest loading reads its Assay for the plate barcode and the protocol.
        /// </summary>
        [ImportingConstructor]
        public ExportReportGeneratorViewModel(AnalyzeBaseViewModel baseVM)
        {
            this.AnalyzeBaseVM = baseVM;
            this.LoadReportGenerators();
        }

        protected void OnClosingRequest()
        {
            if (this.ClosingRequest != null)
                this.ClosingRequest(this, EventArgs.Empty);
        }

        [Import]
        protected IXFEServiceProxy ServiceProxy
        {
            get
            {
                // If MEF left the import unset, the proxy is resolved from the service locator on
                // first use and cached in the field.
                if (this._serviceProxy == null)
                {
                    this._serviceProxy = CommonServiceLocator.ServiceLocator.Current.GetInstance<IXFEServiceProxy>();
                }
                return this._serviceProxy;
            }
            set { this._serviceProxy = value; }
        }

        /// <summary>
        /// Does nothing when there is no proxy or no instrument connection, so exporting also works
        /// offline.
        /// </summary>
        private void InstrumentStatusAmberLED_ON()
        {
            if (ServiceProxy == null)
                return;
            if (!ServiceProxy.IsConnectedToInstrument)
                return;

            ServiceProxy.SetInstrumentStatusLEDToAmber(true);
        }

        private void RestoresInstrumentStatusLED()
        {
            if (ServiceProxy == null)
                return;
            if (!ServiceProxy.IsConnectedToInstrument)
                return;

            ServiceProxy.RestoreInstrumentStatusLED(true);
        }

        /// <summary>
        /// The getter ignores any imported value and resolves the service from the locator on every
        /// access.
        /// </summary>
        [Import]
        public IConfigurationService ConfigurationService
        {
            get
            {
                return CommonServiceLocator.ServiceLocator.Current.GetInstance<IConfigurationService>();
            }
        }

        public IDialogService DialogService
        {
            get
            {
                return CommonServiceLocator.ServiceLocator.Current.GetInstance<IDialogService>();
            }
        }

        /// <summary>
        /// This async void method starts from the selection setter and cannot be awaited by its
        /// caller. Its steps are: dialog, data check and background export, then ClosingRequest.
        /// </summary>
        private async void LaunchReportExport()
        {
            // Launch the Open File/save As Dialog box to choose output directory and filename
            Microsoft.Win32.SaveFileDialog saveFD = new Microsoft.Win32.SaveFileDialog();
            // The save dialog shows only the file types named in the selected generator's
            // filefilter manifest attribute.
            saveFD.Filter = this.SelectedReportGenerator.FileFilter;


            // Default path to documents folder
            string destDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string assayFilename = "";
            string assayName = "";
            XfeAssay currentAssay = null;
            currentAssay = AnalyzeBaseVM.Assay;
            assayName = AnalyzeBaseVM.Assay.Name;

            // With no assay there is nothing to export, and the method returns without raising
            // ClosingRequest.
            if (currentAssay == null) { return; }

            assayFilename = currentAssay.FileName;
            // The folder of the assay's own file becomes the starting folder only when it exists.
            // Any exception while parsing that path keeps the Documents default.
            if (!string.IsNullOrEmpty(assayFilename))
            {
                try
                {
                    string folderPath = Path.GetDirectoryName(assayFilename);
                    // Set as initial directory if folder exists
                    if (Directory.Exists(folderPath))
                    {
                        destDir = folderPath;
                    }
                }
                catch (Exception) { }


            }

            saveFD.InitialDirectory = destDir;
            saveFD.FileName = assayName;

            saveFD.OverwritePrompt = true;

            // The status LED is amber only while the dialog waits for the user, and it is restored
            // right after, whatever the result.
            this.InstrumentStatusAmberLED_ON();
            Nullable<bool> result = saveFD.ShowDialog();
            this.RestoresInstrumentStatusLED();

            // Only an accepted dialog returns true. Cancel (false) or null skips the export and
            // goes straight to ClosingRequest.
            if (result == true)
            {
                this.IsExportInProgress = true;
                this.WaitMessage = "Creating export...";
                // The work runs on the thread pool. Awaiting the ContinueWith task means
                // ClosingRequest fires only after the export has ended and the busy flag has been
                // cleared.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    int numberOfWellsInGroup = 0;
                    // first, clear the normalization values of the background wells
                    foreach (int wellIndex in AssayHelper.GetBackgroundWells(currentAssay))
                    {
                        // Background wells get a normalization value of zero, but only when a
                        // non-empty normalization list exists to write into.
                        if (AnalyzeBaseVM.NormalizationValues != null && AnalyzeBaseVM.NormalizationValues.Count > 0)
                            AnalyzeBaseVM.NormalizationValues[wellIndex] = 0;
                    }
                    // numberOfWellsInGroup ends as the largest count of non-excluded wells in any
                    // non-background group. For example, groups of 8 wells with 2 excluded and 6
                    // wells with none excluded give max(6, 6) = 6.
                    foreach (MIRONO.Client.Domain.Assay.Groups.WellGroup wellGroup in currentAssay.Groups)
                    {
                        if (!wellGroup.IsBackground)
                        {
                            List<MIRONO.Client.Domain.Assay.Well> wellList = AssayHelper.GetWellsForGroup(currentAssay, wellGroup.Ordinal);
                            int numberOfValidWells = wellList.Count;
                            foreach (MIRONO.Client.Domain.Assay.Well well in wellList)
                            {
                                // linear index
                                int index = well.RowIndex * currentAssay.Plate.ColumnCount + well.ColumnIndex;
                                if (AnalyzeBaseVM != null && AnalyzeBaseVM.WellsToExclude.Contains(index))
                                    numberOfValidWells--;
                            }
                            if (numberOfValidWells > numberOfWellsInGroup)
                                numberOfWellsInGroup = numberOfValidWells;

                            
                        }
                    }

                    // The export is refused only when no group has a valid well and the data set
                    // has no analyte calibrations. The return leaves only the lambda, so the
                    // continuation still clears the busy flag and ClosingRequest still follows.
                    if (numberOfWellsInGroup == 0 && currentAssay.AssayDataSet.AnalyteCalibrationsByAnalyteName.Count ==0)
                    {
                        this.DialogService.ShowWarning("Export Error", "No data is selected. No export will be done.", "Ok");
                        return;
                    }
                    try {
                        // The generator GUID from the manifest tells the export service which
                        // output format to produce from the same assay settings.
                        var exportService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IXfeExportService>();
                        exportService.ExportAssay(currentAssay, saveFD.FileName, AnalyzeBaseVM.IsBackgroundCorrectionOn, AnalyzeBaseVM.IsNormalized,
                        AnalyzeBaseVM.NormalizationValues, AnalyzeBaseVM.NormalizationLabel, AnalyzeBaseVM.BaselineMode, AnalyzeBaseVM.BaselineRates,
                        AnalyzeBaseVM.WellsToExclude, AnalyzeBaseVM.SelectedErrorCorrection, this.SelectedReportGenerator.GeneratorGUID, AnalyzeBaseVM.NormalizationFactor);
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        // A missing template file and an unreadable one get the same message. Any
                        // other exception is shown as a warning carrying its own message.
                        this.DialogService.ShowMessage("The Excel export file cannot be created, the Excel export template file is missing or corrupt. Please contact Agilent Cell Analysis Technical Support.", "OK");
                    }
                    catch (System.IO.FileFormatException)
                    {
                        this.DialogService.ShowMessage("The Excel export file cannot be created, the Excel export template file is missing or corrupt. Please contact Agilent Cell Analysis Technical Support.", "OK");
                    }
                    catch (Exception ex)
                    {
                        this.DialogService.ShowWarning("Export Error", ex.Message, "Ok");
                    }
                }).ContinueWith((task) =>
                {
                    // A plain continuation runs however the task ends, so the busy state is
                    // cleared even if the work throws.
                    this.IsExportInProgress = false;
                });

            }
            this.OnClosingRequest();
        }
        /// <summary>
        /// Appends one line per entry to a file named by joining dir, a backslash, the assay name
        /// and "timeStamps.csv". For example, dir C:\Out and assay A1 give C:\Out\A1timeStamps.csv.
        /// Write errors are traced, not thrown.
        /// </summary>
        private void FileDump(List<string> dataList, string assayName, string dir)
        {
            string DumpFileName = dir + "\\" + assayName + "timeStamps.csv";
            try
            {

                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(DumpFileName, true))
                {
                    foreach (string dataValue in dataList)
                    {
                        sw.WriteLine(dataValue);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError("FileDump; Error exporting timestamps csv file: " + ex.Message);
            }
        }
        private void LoadReportGenerators()
        {
            // A new collection is created on each load, so manifest entries are never duplicated
            // within one instance.
            this.ReportGenerators = new Collection<ReportGenerator>();

            string reportGenPath = this.ConfigurationService.Get<string>(ConfigurationSetting.Client_Config_ReportGenerator_Directory);
            string manifestFilename = "ReportGeneratorManifest.xml";
            string manifestPath = Path.Combine(reportGenPath, manifestFilename);
            // The injection count is computed once and reused for every manifest entry's
            // compatibility check.
            int numInjections = FindNumValidInjectioninAssay(AnalyzeBaseVM.Assay);            
            try
            {
                // Only a missing manifest and XML parse errors are caught and traced. Entries read
                // before a parse error stay in the list.
                XmlReader xmlReader = XmlReader.Create(manifestPath);

                while (xmlReader.Read())
                {
                    if ((xmlReader.NodeType == XmlNodeType.Element) && (xmlReader.Name == "ReportGenerator"))
                    {
                        // A ReportGenerator element with no attributes is skipped entirely.
                        if (xmlReader.HasAttributes)
                        {
                            ReportGenerator reportGenerator = new ReportGenerator();
                            // The display name gets a line break inserted. The compatibility check
                            // below uses the raw attribute, because its case labels match the
                            // unbroken names.
                            reportGenerator.GeneratorName = ProcessGeneratorName( xmlReader.GetAttribute("name"));
                            reportGenerator.GeneratorGUID = xmlReader.GetAttribute("guid");
                            reportGenerator.IconPath = xmlReader.GetAttribute("icon");
                            reportGenerator.FileFilter = xmlReader.GetAttribute("filefilter");
                            reportGenerator.Compatible = CheckIfReportIsCompatible(xmlReader.GetAttribute("name"), AnalyzeBaseVM.Assay.PlateBarcode, numInjections);
                            if (AnalyzeBaseVM != null || (reportGenerator.GeneratorName == "Microsoft Excel"))
                            {
                                // Only the Excel and GraphPad Prism entries are added. Neither
                                // name contains the phrases that ProcessGeneratorName splits, so
                                // these comparisons see the names unchanged.
                                if (((reportGenerator.GeneratorName == "Microsoft Excel")) || (reportGenerator.GeneratorName == "GraphPad Prism"))
                                    this.ReportGenerators.Add(reportGenerator);
                            }

                        }
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                TraceHelper.WriteError("LoadReportGenerators; {0} while attempting to open Report Generator manifest file {1}", new object[] { ex.GetType().Name, ex.Message });
            }
            catch (XmlException ex)
            {
                TraceHelper.WriteError("LoadReportGenerators; {0} while attempting to parse Report Generator manifest file {1}, line number:{2}", new object[] { ex.GetType().Name, ex.Message, ex.LineNumber });
            }
        }

        /// <summary>
        /// Counts how many injection steps of the protocol have actually run, walking instructions
        /// in order with three pending flags.
        /// </summary>
        private int FindNumValidInjectioninAssay(XfeAssay assay)
        {
            int numInjections = 0;
            bool hasMeasurement = false;
            bool hasLoops = false;
            bool hasInjection = false;

            // The loop stops at the first instruction not found in the run history, so only the
            // executed prefix of the protocol is counted.
            foreach (var cmd in assay.Protocol.Instructions)
            {
                // if any protocol command does not exist in history, break
                if (!AssayHelper.IsCommandInHistory(assay, cmd))
                    break;
                if (cmd is MeasurementInstruction)
                {
                    // treat mix + measure as a single injection
                    if (hasInjection)
                    {
                        if (hasMeasurement) numInjections++;
                        hasInjection = false;
                    }
                    if (!hasMeasurement) hasMeasurement = true;
                }
                if (cmd is InjectionInstruction)
                {
                    hasInjection = true;
                    // only count injects with loops
                    if ((cmd as InjectionInstruction).MeasureAfterInjection && ((cmd as InjectionInstruction).LoopCount > 0)) 
                        hasLoops = true;
                    // An injection counts immediately when a measurement is pending and a looped,
                    // measure-after injection has been seen. For example, Measure followed by
                    // three looped injections counts 3, because each one re-arms hasMeasurement.
                    if ((hasMeasurement) && (hasLoops))
                    {
                        numInjections++;
                        hasMeasurement = false;
                        hasLoops = false;
                        hasInjection = false;
                    }
                    if ((cmd as InjectionInstruction).MeasureAfterInjection && ((cmd as InjectionInstruction).LoopCount > 0))
                        hasMeasurement = true;
                }
            }
            return numInjections;
        }

        /// <summary>
        /// Returns whether a named generator can handle this assay. Names not listed in the switch
        /// are always compatible.
        /// </summary>
        private bool CheckIfReportIsCompatible(string reportName, string plateBarcode, int numInjections)
        {
            bool compatible = false;

            string plateType = MIRONO.Infrastructure.BarcodeDecoder.GetPlateType(plateBarcode);
            switch (reportName)
            {

                case "Seahorse XF Real-Time ATP Rate Assay Report Generator":
                    // The two rate-assay generators require at least 2 counted injections and a
                    // plate type outside the eight listed codes.
                    if (((plateType != "B") && (plateType != "M") && (plateType != "N") &&(plateType != "Q")
                        && (plateType != "H") && (plateType != "O") && (plateType != "S")  
                        &&(plateType != "Z")) && (numInjections >= 2))
                        compatible = true;
                    else
                        compatible = false;
                    break;
                case "Seahorse XF Glycolytic Rate Assay Report Generator":
                    if (((plateType != "B") && (plateType != "M") && (plateType != "N") && (plateType != "Q")
                        && (plateType != "H") && (plateType != "O") && (plateType != "S")
                        && (plateType != "Z")) && (numInjections >= 2))
                        compatible = true;
                    else
                        compatible = false;
                    break;
                case "Seahorse XF Glycolysis Stress Test Report Generator":
                    // The stress-test generators need 3 or more injections and the phenotype test
                    // needs at least 1. Plate type Q rules out all three.
                    if ((numInjections < 3) || (plateType == "Q"))
                        compatible = false;
                    else
                        compatible = true;
                    break;
                case "Seahorse XF Cell Mito Stress Test Report Generator":
                    if ((numInjections < 3) || (plateType == "Q"))
                        compatible = false;
                    else
                        compatible = true;
                    break;
                case "Seahorse XF Cell Energy Phenotype Test Report Generator":
                    if ((numInjections < 1) || (plateType == "Q"))
                        compatible = false;
                    else
                        compatible = true;
                    break;
                default:
                    compatible = true;
                    break;
            }
            return compatible;
        }

        /// <summary>
        /// Splits a long generator name onto two lines for display. A missing name attribute
        /// arrives as null, and Contains then throws, which the caller's catch clauses do not
        /// handle.
        /// </summary>
        private string ProcessGeneratorName(string rgName)
        {
            string rpGenName;

            // Only the first matching phrase is used, and Replace changes every occurrence of it.
            // For example, "X Report Generator" becomes "X \nReport Generator".
            if (rgName.Contains("Report Generator"))
            {
                rpGenName = rgName.Replace("Report Generator", "\nReport Generator");
            }
            else if (rgName.Contains("Summary Report"))
            {
                rpGenName = rgName.Replace("Summary Report", "\nSummary Report");
            }
            else
            {
                rpGenName = rgName;
            }

            return rpGenName;
            

        }


        /// <summary>
        /// Filled by LoadReportGenerators during construction. The property itself raises no change
        /// notification.
        /// </summary>
        public Collection<ReportGenerator> ReportGenerators { get; set; }
        public ReportGenerator SelectedReportGenerator
        {
            get { return _selectedReportGenerator; }
            set
            {
                 // Choosing a generator is what starts an export. Re-assigning the generator that
                 // is already selected starts nothing.
                 if (value != _selectedReportGenerator)
                {
                    _selectedReportGenerator = value;
                    this.NotifyPropertyChanged("SelectedReportGenerator");
                    LaunchReportExport();
                }
            }
        }


        private void NotifyPropertyChanged(String propertyName)
        {
            // The handler check skips raising the event when no binding is subscribed.
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;



        private AnalyzeBaseViewModel _analyzeBaseVM;
        private bool _isExportInProgress;
        private string _waitMessage;
        private IXFEServiceProxy _serviceProxy;
        private ReportGenerator _selectedReportGenerator;
    }
}
