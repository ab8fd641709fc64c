/*
 * Polls a web update service. StartListening reads a manifest at a fixed URL once at once and then
 * every hour. It finds the entry whose name matches the first product and passes that entry's
 * latest version to OnFoundUpdate, and load or parse errors go the same way. SaveUpdate posts the
 * product name, the version and optional user details as a form to the update script. It streams
 * the response body into the target file on a background thread. SaveUpdate reports the version
 * found by the last manifest check, and the busy flag covers both checks and downloads.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Timers;
using System.Xml.Linq;
using Xfe.Infrastructure.Update;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using System.IO;
using System.Web;
using MIRONO.Infrastructure.Interfaces.Services;
using System.ComponentModel.Composition;

namespace Mirono.Services.Update
{
    [Export]
    public class WebUpdateListener : UpdateListener, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// 3,600,000 ms equals 60 × 60 × 1000 ms, which is one hour.
        /// </summary>
        private const int PollingInterval = 3600000; // 1 hour in milliseconds

        /// <summary>
        /// Both URLs are built once when the type is first used, so a later change to the base URL
        /// setting is not picked up.
        /// </summary>
        private static readonly string UpdateScriptURL = string.Format("{0}/{1}", XfeSettings.WebUpdateURL, "waveupdate.php");
        private static readonly string UpdateManifestURL = string.Format("{0}/{1}", XfeSettings.WebUpdateURL, "waveupdates.xml");

        private readonly System.Timers.Timer _updateCheckTimer;
        private Version _updateCandidateVersion;
        private bool _busy;

        /// <summary>
        /// The request data is read through the service on every use, so BuildRequest always sees
        /// the current user details.
        /// </summary>
        private UpdateRequestData RequestData { get { return UpdateService.RequestData; } }
        /// <summary>
        /// This is set only in StartListening, and BuildRequest and CheckForUpdate both use it, so
        /// they depend on StartListening having run with a configured URL.
        /// </summary>
        private IUpdateProduct _mainapp;

        [ImportingConstructor,]
        public WebUpdateListener(IXfeUpdateService service) : base(service)
        {
            _updateCheckTimer = new System.Timers.Timer(PollingInterval);
        }

        public override void StartListening()
        {
            // With no base URL nothing is set up: the timer never starts and _mainapp stays unset.
            if (string.IsNullOrEmpty(XfeSettings.WebUpdateURL))
            {
                return; // No Web update URL specified so don't initiate polling
            }
            // First throws InvalidOperationException when there are no products.
            _mainapp = MyProducts.First();
            _updateCheckTimer.AutoReset = true;
            // Elapsed is raised on thread-pool threads, so a timed check can overlap a download
            // started by SaveUpdate.
            _updateCheckTimer.Elapsed += UpdateCheckTimerOnElapsed;
            _updateCheckTimer.Start();
            // Always check for update once when the app initiates
            CheckForUpdate();
        }

        public override void StopListening()
        {
            // Calling StartListening again after this adds the handler back, restarts the timer
            // and runs an immediate check.
            _updateCheckTimer.Elapsed -= UpdateCheckTimerOnElapsed;
            _updateCheckTimer.Stop();
        }

        public override bool Busy { get { return _busy; } }
        public override void SaveUpdate(string targetfile)
        {
            var t = new Thread(() =>
            {
                try
                {
                    _busy = true;
                    var dir = Path.GetDirectoryName(targetfile);
                    // BuildRequest has already written the form body, so GetResponse below only
                    // sends the request and reads the response.
                    var request = BuildRequest();
                    if (request != null)
                    {
                        HttpWebResponse response = null;
                        try
                        {
                            using (response = (HttpWebResponse)request.GetResponse())
                            using (var br = new BinaryReader(response.GetResponseStream()))
                            {
                                if (!Directory.Exists(dir))
                                {
                                    Directory.CreateDirectory(dir);
                                }
                                using (var output = new FileStream(targetfile, FileMode.Create, FileAccess.Write))
                                {
                                    int bytesRead;
                                    var buffer = new byte[8192];
                                    // The body is copied in 8192-byte chunks until Read returns 0
                                    // at the end of the stream. FileMode.Create truncates any
                                    // earlier file at the target.
                                    while ((bytesRead = br.Read(buffer, 0, buffer.Length)) != 0)
                                    {
                                        output.Write(buffer, 0, bytesRead);
                                    }
                                    output.Close();
                                    br.Close();
                                }
                            }
                        }
                        catch (Exception)
                        {
                            if (response != null) { response.Close(); }
                            // The rethrown exception reaches the outer catch, which reports it
                            // through OnSavedUpdate in place of the success call below.
                            throw;
                        }
                        // This is reached only after the whole body has been written and the
                        // streams disposed.
                        OnSavedUpdate(_updateCandidateVersion, targetfile);
                    }
                }
                catch (Exception e)
                {
                    OnSavedUpdate(_updateCandidateVersion, targetfile, e);
                }
                finally
                {
                    _busy = false;
                }
            });
            t.Start();
        }

        private HttpWebRequest BuildRequest()
        {
            // append request properties to current URL
            var postData = new StringBuilder();
            var appname = HttpUtility.UrlEncode(_mainapp.Name);
            var appver = HttpUtility.UrlEncode(_mainapp.CurrentVersion.ToString());
            postData.Append(string.Format("n={0}&v={1}", appname, appver));
            if (!string.IsNullOrEmpty(RequestData.Email))
            {
                var emailaddress = HttpUtility.UrlEncode(RequestData.Email);
                postData.Append(string.Format("&e={0}", emailaddress));
            }
            if (!string.IsNullOrEmpty(RequestData.Serial))
            {
                postData.Append(string.Format("&s={0}", RequestData.Serial));
            }
            // The offset is written as hours, followed by a colon and the minutes when the minutes
            // are not zero. For example, +5:30 gives 5:30, which is encoded as 5%3a30, and +2:00
            // gives just 2.
            var timezonestr = new StringBuilder(RequestData.UTCOffset.Hours.ToString());
            var min = RequestData.UTCOffset.Minutes;
            if (min != 0)
            {
                timezonestr.Append(":");
                timezonestr.Append(min.ToString());
            }
            postData.Append(string.Format("&z={0}", HttpUtility.UrlEncode(timezonestr.ToString())));
            if (!string.IsNullOrEmpty(RequestData.UserFirstName))
            {
                postData.Append(string.Format("&f={0}", HttpUtility.UrlEncode(RequestData.UserFirstName)));
            }
            if (!string.IsNullOrEmpty(RequestData.UserLastName))
            {
                postData.Append(string.Format("&l={0}", HttpUtility.UrlEncode(RequestData.UserLastName)));
            }
            if (!string.IsNullOrEmpty(RequestData.CompanyName))
            {
                postData.Append(string.Format("&c={0}", HttpUtility.UrlEncode(RequestData.CompanyName)));
            }
            // The byte count of this encoded form sets ContentLength, so it has to match exactly
            // what is written to the request stream below.
            var data = new ASCIIEncoding().GetBytes(postData.ToString());

            HttpWebRequest httprequest = null;

            try
            {
                httprequest = (HttpWebRequest)WebRequest.Create(UpdateScriptURL);
                httprequest.Method = "POST";
                httprequest.ContentType = "application/x-www-form-urlencoded";
                httprequest.ContentLength = data.Length;
                httprequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; SV1; .NET4.0C; .NET4.0E)";

                // Writing the body here means any network failure surfaces at this point and
                // propagates to SaveUpdate's catch.
                using (var stream = httprequest.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    stream.Close();
                }
                return httprequest;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void UpdateCheckTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            CheckForUpdate();
        }

        /// <summary>
        /// This runs on the caller's thread at start and on timer threads afterwards, and it always
        /// finishes by calling OnFoundUpdate.
        /// </summary>
        private void CheckForUpdate()
        {
            Version version = null;
            try
            {
                _busy = true;
                // load the update manifest
                var d = XDocument.Load(UpdateManifestURL);

                // fetch the specific element for this product/workbench
                var element = d.Root.Elements("product").FirstOrDefault(x => string.Compare(x.Attribute("name").Value, _mainapp.Name, StringComparison.Ordinal) == 0);

                // get the version from the element
                version = new Version(element.Attribute("latest").Value);
                _updateCandidateVersion = version;
                // compare versions and go get the real update if there is one
                OnFoundUpdate(version, UpdateManifestURL, null, false, _mainapp);
            }
            catch (Exception e)
            {
                // The version is still null here when the failure happened before parsing, for
                // example when the manifest could not be loaded.
                OnFoundUpdate(version, UpdateManifestURL, e, false, _mainapp);
            }
            finally
            {
                _busy = false;
            }
        }

        public void OnImportsSatisfied()
        {
        }
    }
}
