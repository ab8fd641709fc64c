/*
 * Sets up this application's records and storage in Shared Services through the connection
 * manager's shared connection. RegisterApp creates the application entry under ApplicationKey if
 * it is missing. RegisterWithSharedServices creates the instrument project, uploads local template
 * files into its Templates folder through an "Initialization" work area, and makes sure a fixed
 * set of project folders exists. CreateInstrumentStuff replaces the driver and this machine's
 * controller, then creates an instrument named after the serial number in the local configuration
 * XML and stores that XML on it. The other two methods look up the application by the same key
 * that RegisterApp creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using System.Xml.XPath;
using Xfe.Services.Compliance.Storage;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using Agilent.OpenLab.SharedServices;
using Agilent.OpenLab.Storage;
using Agilent.OpenLab.Storage.WorkArea;
using Application = Agilent.OpenLab.SharedServices.Application;
using NetworkLocation = Agilent.OpenLab.SharedServices.NetworkLocation;
using Role = Agilent.OpenLab.SharedServices.Role;

namespace Xfe.Services.Compliance.OLSS
{

    public class OpenLabSharedServicesInitializer
    {
        /// <summary>
        /// The same key is used to find the application here, to create it in RegisterApp, and as
        /// the owner of the driver and controller records.
        /// </summary>
        private static string ApplicationKey = "Wave";

        #region public methods
        /// <summary>
        /// Method to register the application with SS if application doesn't exist
        /// </summary>
        public static bool RegisterApp()
        {
            // Returns true only when it created the application, and false when one with the key
            // already exists.
            var connection = OpenLabConnectionManager.Instance.GetConnection();

            // Check if the application is registered
            if (connection.Applications.Find(ApplicationKey) == null)
            {
                Console.WriteLine("Missing");
                Console.Write("Creating application... ");
                // The new application supports projects and is created as a controlling
                // application.
                var application = new Application(ApplicationKey)
                {
                    Name = @"Wave",
                    AreProjectsSupported = true, 
                    Controlling = true
                };
                application.Create(connection);
                return true;
            }
            TraceHelper.WriteInfo("RegisterApp; Found Wave Application");
            return false;
        }

        public static void RegisterWithSharedServices()
        {
            // Any exception from the whole sequence goes to ExceptionHelper.HandleException and is
            // not rethrown. Callers cannot tell a failed run from a successful one, and steps
            // finished before the failure stay done.
            try
            {
                var mgr = OpenLabConnectionManager.Instance;
                var connection = mgr.GetConnection();


                // The project's root path is the base for the Templates folder and for each folder
                // created below.
                var project = mgr.CreateInstrumentProject();
                if (project == null)
                {
                    Console.WriteLine(AppDomain.CurrentDomain.IsFullyTrusted);
                }
                    

                // Check if the application is registered
                var app = connection.Applications.Find(ApplicationKey);
                using (var api = new StorageConnection(connection.Storage.ConnectionParameters))
                {
                    // Without a repository, no existence checks can be made, so the run stops with
                    // an exception that the catch below handles.
                    if (!api.TryGet(out IRepository repo)) throw new ApplicationException("oops");

                    IWorkArea wa;
                    // An existing "Initialization" work area is reused, so repeated runs do not
                    // create a second one.
                    if (WorkAreas.GetWorkAreaNames().Contains("Initialization"))
                    {
                        wa = WorkAreas.Open("Initialization", connection);
                    }
                    else
                    {
                        wa = WorkAreas.Create("Initialization", connection);
                    }
                    var pathHelper = api.Get<IPathHelper>();
                    var templatespath = pathHelper.Append(project.RootPath, "Templates");
                    // The Templates folder is created in the repository first, so the uploads
                    // below have a folder to go into.
                    if (!repo.DoesPathExist(templatespath))
                    {
                        repo.CreateFolder(templatespath);
                    }
                    var wap = templatespath.ToWorkAreaPath(repo);
                    // Directory.GetFiles throws if the fixed local Templates folder is missing,
                    // which ends the whole run through the catch.
                    foreach (var t in
                                    Directory.GetFiles(
                                        @"C:\ProgramData\Agilent Technologies, Inc\Seahorse Wave Controller\Templates"))
                    {
                        // The check is made against the repository, so a template uploaded on an
                        // earlier run is skipped rather than replaced. This makes rerunning the
                        // method safe for templates.
                        if (repo.DoesPathExist(pathHelper.Append(templatespath,Path.GetFileName(t))) )
                        {
                            TraceHelper.WriteInfo($"RegisterWithSharedServices; Template file { Path.GetFileName(t) } already exists. Skipping.");
                        }
                        else
                        {
                            TraceHelper.WriteInfo($"RegisterWithSharedServices; Writing {t}");
                            var awp = wap.Append(Path.GetFileName(t));
                            // The local file is copied into a freshly created work-area file, and
                            // both streams are closed before the upload reads it.
                            using (var f2 = wa.OpenWrite(awp, WriteMode.AlwaysCreate))
                            {
                                using (var fs = File.Open(t, FileMode.Open, FileAccess.Read))
                                {
                                    fs.CopyTo(f2);
                                }
                            }


                            // Waiting on each upload finishes one file before the next starts; a
                            // failed upload surfaces as an AggregateException and is handled by
                            // the catch.
                            wa.UploadAsync(awp, "First upload of " + awp.FileName).Wait(); //If in doubt, just block
                        }
                    }
                    // Each of the five project folders is created only if absent, so reruns leave
                    // existing folders and their contents alone.
                    var cdp = pathHelper.Append(project.RootPath, "Calibration Data");
                    if (!repo.DoesPathExist(cdp))
                    {
                        repo.CreateFolder(cdp);
                    }
                    var rsp = pathHelper.Append(project.RootPath, "Runtime");
                    if (!repo.DoesPathExist(rsp))
                    {
                        repo.CreateFolder(rsp);
                    }
                    var asp = pathHelper.Append(project.RootPath, "Assays");
                    if (!repo.DoesPathExist(asp))
                    {
                        repo.CreateFolder(asp);
                    }
                    var qcp = pathHelper.Append(project.RootPath, "QCAssays");
                    if (!repo.DoesPathExist(qcp))
                    {
                        repo.CreateFolder(qcp);
                    }
                    var auditp = pathHelper.Append(project.RootPath, "Audit");
                    if (!repo.DoesPathExist(auditp))
                    {
                        repo.CreateFolder(auditp);
                    }

                    // The work area is closed only when every earlier step succeeds; an exception
                    // skips this line.
                    wa.Close();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// There is no exception handling here, so any failure reaches the caller, possibly after
        /// the old driver or controller has already been deleted.
        /// </summary>
        public static void CreateInstrumentStuff()
        {
            var conn = OpenLabConnectionManager.Instance.GetConnection();

            var app = conn.Applications.Find(ApplicationKey);

            // Deleting a driver that has the same unique key first means each run replaces it
            // rather than colliding with it.
            var oldX = conn.Drivers.GetAllDrivers().FirstOrDefault(x => x.UniqueKey == "Wave_XFe96P");
            if (oldX != null) oldX.Delete();
            var driver = new InstrumentDriver(app, "Wave_XFe96P", "XFe96P");
            driver.Create(conn);

            driver.Update();

            // The controller name is the upper-cased host name, while the network location keeps
            // the host name as returned. For a host "lab-pc", the name is "LAB-PC" and the
            // location is "lab-pc:8080".
            var strAICName = Dns.GetHostName().ToUpper();
            var strAICHostName = Dns.GetHostName();
            var aicPortNum = 8080;
            var strDescriptionWriteDefinedVal = "XFe96P";
            var nwLoc = new NetworkLocation(strAICHostName);
            nwLoc.Port = aicPortNum;
            // The exact, case-sensitive name comparison matches the upper-cased name that an
            // earlier run stored, so that controller is deleted and recreated.
            var oldController =
                conn.Controllers.GetAllControllers().FirstOrDefault(x => x.Name == strAICName);
            if (oldController != null) oldController.Delete();
            var localAIC = new InstrumentController
            {
                Name = strAICName,
                NetworkLocation = nwLoc
            };
            localAIC.Location = nwLoc.MachineName + ":" + nwLoc.Port.ToString();
            localAIC.Description = strDescriptionWriteDefinedVal;
            localAIC.Comment = strDescriptionWriteDefinedVal;
            localAIC.CanBeControlledRemotely = true;
            // Listing the application as installed ties this controller to it.
            localAIC.InstalledApplications.Add(app);

            localAIC.Create(conn);
            localAIC.Update();
            // Reading the configuration file throws if it is missing; its full text is parsed here
            // and is also stored on the instrument later.
            var config = File.ReadAllText(Path.Combine(XfeSettings.DataDirectory, "InstrumentConfiguration.xml"));
            var doc = XDocument.Parse(config);
            // The value comes from the first serialNumber element under any InstrumentManifest
            // element, and is null when no such element exists.
            var serial = doc.XPathSelectElement("//InstrumentManifest/serialNumber")?.Value;
            var x2p = new Instrument
            {
                Application = app,
                Controller = conn.Controllers.GetAllControllers().FirstOrDefault(x => x.NetworkLocation == nwLoc),
                Description = "Simulated XFe96",
                Driver = conn.Drivers.GetAllDrivers().FirstOrDefault(x => x.UniqueKey == "Wave_XFe96P")
            };
            x2p.Name = doc.XPathSelectElement("//InstrumentManifest/serialNumber")?.Value;
            var loc = conn.Instruments.GetLocation(25);

            x2p.Create(conn, (InstrumentLocationCollection)loc);
            // The new instrument is found again by a name equal to the serial to get its Id. If
            // nothing matches, for example when the serial is null, iinfo is null and the Id
            // access throws.
            var iinfo = conn.Instruments.GetAllInstrumentsInfo().FirstOrDefault(x => x.Name.Equals(serial));
            var instrument =
                conn.Instruments.GetInstrument(iinfo.Id);
            // The whole configuration XML is stored as an attribute, then read back and logged to
            // show what was saved.
            instrument.Attributes.Set("InstrumentConfiguration", config);
            instrument.Update();
            var y = instrument.Attributes.Get<string>("InstrumentConfiguration");
            TraceHelper.WriteInfo($"CreateInstrumentStuff; {y}");

        }



        #endregion
    }
}
