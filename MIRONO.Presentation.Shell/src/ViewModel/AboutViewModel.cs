using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Windows;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using MIRONO.Infrastructure.Helpers;
using Ionic.Zip;
using System.Linq;
using System.IO;
using CommonServiceLocator;

namespace MIRONO.Presentation.Shell.ViewModel
{
    /// <summary>
    /// Exported as one shared IAboutApplication part, so every importer in the container gets the
    /// same view model and the same command objects.
    /// </summary>
    [Export(typeof(IAboutApplication))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [ExportOrderMap("0")]   //Ordering the menu items by requester.
    public class AboutViewModel : ViewModelBase, IAboutApplication
    {
        #region members
        /// <summary>
        /// Backing field for ServiceProxy; it stays null until MEF sets the import or the getter
        /// resolves a proxy from the service locator.
        /// </summary>
        IXFEServiceProxy _serviceProxy;
        private readonly RelayCommand saveZipCommand;
        private readonly RelayCommand mailZipCommand;
        #endregion members

        #region  constructor
        /// <summary>
        /// default constructor
        /// </summary>
        public AboutViewModel()
        {
            // The navigation command is enabled only when CanRequestNavigation finds the
            // RequestNavigation permission.
            RequestNavigationCommand = new RelayCommand(ExecuteRequestNavigation, CanRequestNavigation);

            // Both report commands can always execute; they differ only in the flag passed to
            // CreateZip, false for saving and true for mailing.
            saveZipCommand = new RelayCommand(OnSaveZip, CanSaveZip);
            mailZipCommand = new RelayCommand(OnMailZip, CanMailZip);
            Name = "About XFe";
        }
        #endregion constructor

        #region Imports

        /// <summary>
        /// Imports the XFEServiceProxy interface, Use MEF to inforce constructor creation.
        /// </summary>
        [Import]
        protected IXFEServiceProxy ServiceProxy
        {
            // If MEF has not injected a proxy yet, the first access resolves one from the global
            // service locator and caches it in the field, so later reads reuse that instance.
            get { return _serviceProxy ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>()); }
            set { _serviceProxy = value; }
        }

       
        [Import]
        private IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }
        #endregion IMport

        #region Properties
        /// <summary>
        /// Re-read on every property access rather than cached. It prefers the entry assembly and
        /// uses the calling assembly when there is none; on any failure the exception goes to
        /// ExceptionHelper and null is returned.
        /// </summary>
        private FileVersionInfo VersionInfo
        {
            get
            {
                FileVersionInfo versionInfo = null;
                try
                {
                    var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
                    versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
                return versionInfo;
            }
        }
        /// <summary>
        /// ProductTitle and Product both return the same product name from the version resource.
        /// </summary>
        public string ProductTitle
        {
            get
            {
                return VersionInfo.ProductName;
            }
        }
        public string Version
        {
            get
            {
                return VersionInfo.ProductVersion;
            }
        }
        public string Description
        {
            get
            {
                // Rebuilt on each read; the same module list also forms the last section of the
                // diagnostic text file.
                return ExceptionHelper.GetModules();
            }
        }
        public string Product
        {
            get
            {
                return VersionInfo.ProductName;
            }
        }
        public string Copyright
        {
            get
            {
                return VersionInfo.LegalCopyright;
            }
        }
        public string Company
        {
            get
            {
                return VersionInfo.CompanyName;
            }
        }
        public string LinkText
        {
            get
            {
                return "www.Agilent.com";
            }
        }
        /// <summary>
        /// ExecuteRequestNavigation passes this value to Process.Start, so the system's default
        /// handler for the scheme opens it.
        /// </summary>
        public string LinkUri
        {
            get
            {
                return "http://www.agilent.com";
            }
        }

        public RelayCommand SaveZipCommand
        {
            get
            {
                return this.saveZipCommand;
            }
        }

        private bool CanSaveZip(object arg)
        {
           return true;
        }

        /// <summary>
        /// Builds the combined archive for saving, then closes the About window; an exception from
        /// CreateZip skips the close.
        /// </summary>
        private void OnSaveZip(object arg)
        {
            CreateZip(false);
            CloseWindow();
        }
        public RelayCommand MailZipCommand
        {
            get
            {
                return this.mailZipCommand;
            }
        }
        private bool CanMailZip(object arg)
        {
            return true;
        }

        /// <summary>
        /// Builds the archives for mailing, then closes the window; a failed Send only shows a
        /// dialog inside CreateZip, so the window still closes afterwards.
        /// </summary>
        private void OnMailZip(object arg)
        {
            CreateZip(true);
            CloseWindow();
        }

        public RelayCommand RequestNavigationCommand { get; private set; }
        #endregion Properties

        #region private methods

        /// <summary>
        /// Closes the first window owned by the main window that is active. If exactly one owned
        /// window exists it is closed even when inactive, so the dialog still closes after losing
        /// focus. The loop stops after that single close.
        /// </summary>
        private void CloseWindow()
        {
            foreach (var item in Application.Current.MainWindow.OwnedWindows)
            {
                if (((Window)item).IsActive || Application.Current.MainWindow.OwnedWindows.Count == 1)
                {
                    ((Window)item).Close();
                    break;
                }
            }
        }
        /// <summary>
        /// Writes PROCESSES, CATALOG and MODULES sections to a new text file and returns its path.
        /// If a write throws, the exception is handled and the path of the possibly partial file is
        /// still returned.
        /// </summary>
        private string GetSystemInformation()
        {
            // Path.GetTempFileName creates an empty file; appending .txt gives a different path,
            // and WriteAllText creates that second file.
            string textpath = Path.GetTempFileName() + ".txt";
            try
            {
                File.WriteAllText(textpath, "PROCESSES:\r\n");
                File.AppendAllText(textpath, ExceptionHelper.GetRunningProcesses());
                File.AppendAllText(textpath, "\r\n\r\nCATALOG:\r\n");
                File.AppendAllText(textpath, GetCatalog());
                File.AppendAllText(textpath, "\r\n\r\nMODULES:\r\n");
                File.AppendAllText(textpath, ExceptionHelper.GetModules());
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return textpath;
        }
        /// <summary>
        /// Reads the catalog through the running App's Booty. If the current application is not an
        /// App, or the call throws, the error is handled and an empty string is returned so the
        /// report is still written.
        /// </summary>
        private string GetCatalog()
        {
            try
            {
                var app = System.Windows.Application.Current as App;
                return app.Booty.GetCatalog();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
                return "";
            }
        }

        /// <summary>
        /// Mail chooses between emailing the per-directory archives and combining them into one
        /// saved ZIP. Each archive is first saved in the fixed temp folder under a name built from
        /// the time, the host name or instrument serial, and a Controller or Desktop suffix.
        /// </summary>
        private void CreateZip(bool Mail)
        {
            // A failure to pause must not stop the report, so any exception here is swallowed.
            WaitCursor.Show();
            try
            {
                ServiceProxy.PauseMonitoring = true;
            }
            catch (Exception)
            { }

            try
            {
            var hostname = Environment.MachineName;
            string textPath = GetSystemInformation();


            //Logic to handle both Seahorse Wave Desktop and Seahorse Wave controller coexisting on the same PC.
            //if AppDirectory has "Seahorse Wave Controller" also add "Seahorse Wave Desktop"
            string appdirectory = XfeSettings.AppDirectory;
            string desktopAppDirectory = "";

            List<String> appdirs = new List<string>();
            List<String> zipFileNames = new List<string>();

            appdirs.Add(appdirectory);
            // If the application directory path contains the controller folder name, the same path
            // with the desktop folder name swapped in is packed as well. That second directory is
            // used only when it exists; otherwise one archive is produced.
            if (appdirectory.Contains("Seahorse Wave Controller"))
            {
                desktopAppDirectory = appdirectory;
                desktopAppDirectory = desktopAppDirectory.Replace("Seahorse Wave Controller", "Seahorse Wave Desktop");


                if (!Directory.Exists(desktopAppDirectory))
                {
                    desktopAppDirectory = "";
                }
            }
            if (desktopAppDirectory.Length > 0)
            {
                appdirs.Add(desktopAppDirectory);
            }

            // Every archive is saved here and later read back or attached from here, so the folder
            // must exist before the loop.
            if (!Directory.Exists(@"C:\Temp\"))
            {
                Directory.CreateDirectory(@"C:\Temp\");
            }
            foreach (var appdir in appdirs)
            {
                using (var zip = new ZipFile())
                {

                    // Taken once per archive, so two archives can carry different timestamps.
                    DateTime timenow = DateTime.Now;

                    #region Testdirectory
                    string testDirectory = XfeSettings.TestDirectory;

                    // The test directory comes from global settings, not from appdir. Each archive
                    // therefore repeats the same test, barcode image and top-level test files;
                    // only calibration data, logs and the XML and configuration files vary with
                    // appdir.
                    var testsFolder = Path.Combine(testDirectory, "Tests");

                    if (Directory.Exists(testsFolder))
                    {
                        var Files = Directory.GetFiles(testsFolder, "*.*"); //Getting Test files

                        // The path is lowered before matching, so .XLSX or .JPG also pass; no
                        // other extension does.
                        var xfeAndImageFiles = (from file in Files
                                                where (file.ToLower().EndsWith(".xlsx") || (file.ToLower().EndsWith(".jpg")))
                                                select file).ToList();
                        // Keeps the NumFileToZip newest by last write time. For example, with a
                        // limit of 5 and 12 matches, the 5 most recent go into the archive's Tests
                        // folder; with fewer matches than the limit, all are kept.
                        var latestTestFiles = (from x in xfeAndImageFiles
                                            orderby File.GetLastWriteTimeUtc(x) descending
                                            select x).Take(XfeSettings.NumFileToZip);

                        foreach (var item in latestTestFiles)
                        {
                            zip.AddItem(item, "Tests");
                        }
                    }
                    #endregion


                    #region CapturedBarcodeImagesDirectory

                    var barcodeImageFolder = Path.Combine(testDirectory, "CapturedBarcodeImages");

                    // Created if missing, so the check below always passes and a tray picture is
                    // captured once per archive.
                    if (!Directory.Exists(barcodeImageFolder))
                    {
                        Directory.CreateDirectory(barcodeImageFolder);
                    }
                    if (Directory.Exists(barcodeImageFolder))
                    {
                        //Capture Tray best picture
                        ServiceProxy.CaptureTrayPicture();

                        var Files = Directory.GetFiles(barcodeImageFolder, "*.*"); //Getting image files

                        var imageFiles = (from file in Files
                                          where (file.ToLower().EndsWith(".jpg"))
                                          select file).ToList();
                        // Applies the same newest-first limit as the test files, to .jpg images
                        // only.
                        var latestImageFiles = (from x in imageFiles
                                             orderby File.GetLastWriteTimeUtc(x) descending
                                             select x).Take(XfeSettings.NumFileToZip);


                        foreach (var item in latestImageFiles)
                        {
                            zip.AddItem(item, "CapturedBarcodeImages");
                        }
                    }

                    #endregion

                    #region Test files
                    if (Directory.Exists(testDirectory))
                    {
                        // Only files directly in the test directory are added, at the archive
                        // root; subfolders such as Tests are handled above.
                        foreach (var file in Directory.GetFiles(testDirectory, "*.*", SearchOption.TopDirectoryOnly))
                        {

                            zip.AddItem(file, "");

                        }
                    }
                    #endregion Testdirectory

                    string dataFolder = appdir + @"\Data\";
                    string calibrationFilePath = Path.Combine(dataFolder, "Calibration Data");
                    // Calibration data is added only when it exists under appdir's Data folder.
                    if (Directory.Exists(calibrationFilePath))
                    {
                        zip.AddDirectory(calibrationFilePath);
                    }

                    #region Logs files
                    // Flushes pending trace output so the current log file is complete before the
                    // Logs folder is packed.
                    TraceHelper.FlushLog();

                    var logFilesPath = appdir + @"\Logs";

                    //Delete windows eventlog file before putting it there.
                    var windowsEventLogPathFileName = logFilesPath + @"\WindowsEventLog.log";
                    // The previous event log dump is deleted before the Logs folder is packed, so
                    // a stale copy is not included; a fresh dump is written and added at the
                    // archive root further down.
                    if (File.Exists(windowsEventLogPathFileName))
                    {
                        File.Delete(windowsEventLogPathFileName);
                    }

                    if (Directory.Exists(logFilesPath))
                    {
                        zip.AddDirectory(logFilesPath);                        
                    }
                    #endregion Logs files

                    #region Adding Catridge and Plate Barcodes
                    // Each barcode, configuration and kit file is optional and is added at the
                    // archive root only if it is present.
                    string cartridgeBarcodesPath = appdir + @"\Data\Cartridges\CartridgeBarcodes.xml";
                    if (File.Exists(cartridgeBarcodesPath))
                      zip.AddFile(cartridgeBarcodesPath, "");

                    string plateBarcodesPath = appdir + @"\Data\Plates\PlateBarcodes.xml";
                    if (File.Exists(plateBarcodesPath))
                        zip.AddFile(plateBarcodesPath, "");

					
					string configuration = dataFolder + "configuration.dat";
					
					if (File.Exists(configuration))
						zip.AddFile(configuration, "");

					string InstrumentConfiguration = dataFolder + "InstrumentConfiguration.xml";
							
					if (File.Exists(InstrumentConfiguration))
						zip.AddFile(InstrumentConfiguration, "");
					#endregion

					#region KitBarcodes
					string kitBarcodesPath = appdir + @"\Data\Kits\KitBarcodes.xml";
                    if (File.Exists(kitBarcodesPath))
                        zip.AddFile(kitBarcodesPath, "");
                    #endregion

                    #region get eventviewer logs with base method
                    // Writes to appdir\Logs; if that folder does not exist the StreamWriter throws
                    // and report creation stops; the finally block below resumes monitoring.
                    StreamWriter sr = new StreamWriter(windowsEventLogPathFileName);
                    StringBuilder sb = new StringBuilder();
                    string sEventLog = "Application";

                    // Reads every entry of the local Application event log and writes its message
                    // after a tab and "Entry:", with a blank line after each entry.
                    EventLog eventLog = new EventLog();
                    eventLog.Log = sEventLog;
                    eventLog.MachineName = Environment.MachineName;

                    foreach (EventLogEntry entry in eventLog.Entries)
                    {
                        // The builder is cleared per entry, so each written line holds only one
                        // message.
                        sb.Clear();
                        sb.Append("\tEntry: " + entry.Message);
                        sr.WriteLine(sb.ToString());
                        sr.WriteLine();
                    }
                    sr.Close();
                    sr.Dispose();
                    zip.AddFile(windowsEventLogPathFileName, "");
                    #endregion

                    #region Get Serial number for naming of zip file.
                    // On an instrument, the serial number replaces the machine name in every
                    // archive name and later in the mail subject.
                    if (XfeSettings.IsRunningOnDevice)
                    {
                        hostname = ServiceProxy.InstrumentSerial;
                    }
                 
                    // For host LAB1 in a desktop directory this yields "Diagnostic
                    // Report_<yyyy_MM_dd_HH_mm_ss>_LAB1_Desktop.zip"; a directory containing the
                    // controller folder name gets _Controller instead.
                    string systemDiagFileName = @"Diagnostic Report_" + timenow.ToString("yyyy_MM_dd_HH_mm_ss_")
                                                + hostname;
                    if (appdir.Contains("Seahorse Wave Controller"))
                    {
                        systemDiagFileName += "_Controller";                        
                    }
                    else
                    {
                        systemDiagFileName += "_Desktop";
                    }

                    systemDiagFileName += ".zip";

                    zip.Save(@"C:\Temp\" + systemDiagFileName);
                    // Only the file name is recorded; both later branches prefix the temp folder
                    // again.
                    zipFileNames.Add(systemDiagFileName);

                    #endregion
                }
            }

			// Save path: each per-directory archive is read back into memory and stored as a
			// nested entry of one new ZIP.
			if (!Mail)
			{
                //look for both zip files and add them together
				using (var zip = new ZipFile())
				{
                    foreach (var f in zipFileNames)
                    {
                        // A file name containing Controller is stored as SystemController.zip; any
                        // other name is stored as DesktopController.zip.
                        if (f.Contains("Controller"))
                        {
                            zip.AddEntry("SystemController.zip", File.ReadAllBytes(@"C:\Temp\" + f));
                        }
                        else
                        {
                            zip.AddEntry("DesktopController.zip", File.ReadAllBytes(@"C:\Temp\" + f));
                        }
                    }
                   

                    // A new timestamp is taken here, so the suggested outer name can differ from
                    // the inner archives' names.
                    DateTime timenow = DateTime.Now;
                    string zipname = @"Diagnostic Report_" + timenow.ToString("yyyy_MM_dd_HH_mm_ss_") + hostname + ".zip";
					string fileloc = DialogService.GetSaveFileName("Diagnostic Report", "Zip|*.zip", zipname, true);
                    
					// An empty choice counts as a cancel only once the user confirms it. Answering
					// No reopens the dialog once with no suggested name; a second empty choice
					// saves nothing.
					if (string.IsNullOrWhiteSpace(fileloc) && !DialogService.Question("Save", "Are you sure you want to cancel?", "Yes", "No"))
					{
						fileloc = DialogService.GetSaveFileName("Diagnostic Report", "Zip|*.zip", "", true);
					}
					if (!string.IsNullOrWhiteSpace(fileloc))
					{
						zip.Save(fileloc); 
					}


				}
			}
			else 
			{
				// When mail sending is not configured, the default mail client is opened through a
				// mailto URI, and the user attaches the files from the temp folder by hand.
				if (!MIRONO.Infrastructure.SendMail.IsConfigured)
				{
					string mailTo = ProgramSettings.GetSetting("SupportEmail");
                    string subject = "System Files from " + hostname;
                    // Indexes zipFileNames[0]; the loop always runs at least once, so one entry
                    // exists unless an exception ended it earlier.
                    string emailBody = "Please attach this ZIP file (" + zipFileNames[0] + ") that is in the Temp folder (C:\\Temp\\) to this email before sending it. Feel free to add any information that could be helpful to Agilent Cell Analysis Technical Support. ";
                    if (zipFileNames.Count > 1)
                    {
                        emailBody = "Please attach these ZIP files (" + zipFileNames[0] + "; " + zipFileNames[1] + ") that are in the Temp Folder (C:\\Temp\\) to this email before sending it. Feel free to add any information that could be helpful to Agilent Cell Analysis Technical Support. ";
                    }
					// Only spaces are percent-encoded; any other character goes into the URI
					// unchanged.
					subject = subject.Replace(" ", "%20");
					emailBody = emailBody.Replace(" ", "%20");
					Process.Start("mailto:" + mailTo + "?subject=" + subject + "&body=" + emailBody);
					try
					{
						ServiceProxy.PauseMonitoring = false;
					}
					catch (Exception)
					{ }
					// Early return; monitoring is resumed here and again by the finally block below.
					return;
				}

				// Configured path: the support address comes from program settings and the sender
				// address from the configuration service.
				string supportMailTo = ProgramSettings.GetSetting("SupportEmail");
                string fromMail = this.ConfigurationService.Get<string>(ConfigurationSetting.ApplicationEmailAddress);
                

				TraceHelper.WriteInfo("CreateZip; Sending message {0} to: {1} from: {2}", "Diagnostic files", supportMailTo, fromMail);
				// Initialize a new instance of the MailMessage class  
				using (var mailMessage = new System.Net.Mail.MailMessage())
				{
					// The display name is fixed; only the sender address comes from configuration.
					mailMessage.From = new System.Net.Mail.MailAddress(fromMail, "XFpSupport");
					mailMessage.To.Add(supportMailTo);
					mailMessage.Subject = "Diagnostic Reports " + hostname;
					mailMessage.IsBodyHtml = true;

                    // Every per-directory archive in the temp folder is attached, one attachment
                    // per recorded name.
                    foreach (var f in zipFileNames)
                    {
                        System.Net.Mail.Attachment attachment;
                        attachment = new System.Net.Mail.Attachment(@"C:\Temp\" + f);
                        mailMessage.Attachments.Add(attachment);
                    }
						
					// A false result only shows a dialog; the archives stay in the temp folder
					// either way.
					if (!MIRONO.Infrastructure.SendMail.Send(mailMessage))
					{

						DialogService.Show("Invalid Email Setting", "Unable to send email. Please check you email settings.", MessageBoxButton.OK, MessageBoxImage.None);
					}
				}

			}

			
            }
            finally
            {
            // Runs on every exit from the report, including exceptions and the early mailto
            // return; a failure to resume is swallowed.
            try
            {
                ServiceProxy.PauseMonitoring = false;
            }
            catch (Exception)
            { }
           

            }
		}
		#endregion private methods

		#region EventHandlers
		/// <summary>
		/// Disables the RequestNavigation Command
		/// </summary>
		/// <returns>True if command is allowed.</returns>
		public bool CanRequestNavigation(object arg)
        {
            // Starts false, so a missing security service, a denied permission or any exception
            // leaves navigation disabled.
            var canexecute = false;
            try
            {
                if ((SecurityService != null) && SecurityService.CanDo(Permission.RequestNavigation))
                    canexecute = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return canexecute;
        }

        /// <summary>
        /// Executes Http request to go to web site.
        /// </summary>
        /// <param name="arg">event argument</param>
        public void ExecuteRequestNavigation(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteRequestNavigation;");

                // Opens LinkUri through the shell; failures are handled here and not rethrown.
                Process.Start(LinkUri);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion EventHandlers
    }
}
