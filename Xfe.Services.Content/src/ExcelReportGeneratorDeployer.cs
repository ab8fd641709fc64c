/*
 * Downloads a report-generator package and installs its files. DeployContent acts only on
 * ReportGeneratorContentPackage. BuildRequest posts the package id to the content server, and the
 * response is saved as an archive in a folder named after the id under the configured
 * report-generator folder. The archive is then unpacked into a tmp subfolder, from which the macro
 * template, the macro workbook and top-level PNG images are copied up. Temporary files are removed
 * last, and every failure is logged rather than thrown.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;
using System.IO.Compression;

namespace Xfe.Services.Content
{
    public class ExcelReportGeneratorDeployer : IDeployContent
    {
        #region IDeployContent

        public bool Overwrite { get; set; }

        public void DeployContent(IPackageContent pkg)
        {
            ReportGeneratorContentPackage rgcp = pkg as ReportGeneratorContentPackage;
            if (rgcp == null)
            {
                return;
            }

            // Each package gets its own folder; e.g. id Pkg1 with filename Rg.zip is saved as
            // ReportGeneratorFolder\Pkg1\Rg.zip.
            string targetFolder = Path.Combine(ConfigurationService.Get<string>(ConfigurationSetting.ReportGeneratorFolder), pkg.Id);
            string localArchivePath = Path.Combine(targetFolder, rgcp.Filename);

            // A null request means building or sending the POST failed; the download is skipped
            // and the steps below work on whatever archive is already on disk.
            HttpWebRequest request = BuildRequest(pkg);

            if (request != null)
            {
                HttpWebResponse response = null;

                try
                {
                    using (response = (HttpWebResponse)request.GetResponse())
                    {
                        using (BinaryReader reader = new BinaryReader(response.GetResponseStream()))
                        {
                            if (!Directory.Exists(targetFolder))
                            {
                                Directory.CreateDirectory(targetFolder);
                            }
                            // FileMode.Create truncates any earlier archive, and the response is
                            // copied in 8 KB chunks until Read returns 0 at the end of the stream.
                            using (FileStream fs = new FileStream(localArchivePath, FileMode.Create, FileAccess.Write))
                            {
                                int bytesRead;
                                Byte[] buffer = new Byte[8192];
                                while ((bytesRead = reader.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    fs.Write(buffer, 0, bytesRead);
                                }
                                fs.Close();
                                reader.Close();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Download failures are logged with the exception type and package name, and
                    // deployment still goes on to the extraction step.
                    TraceHelper.WriteError("DeployContent; Exception {0} while deploying Report Generator {1}:{2}", ex.GetType().Name, pkg.Name, ex.Message);
                    if (response != null)
                    {
                        response.Close();
                    }
                }
            }

            try
            {
                string tempPath = Path.Combine(targetFolder, "tmp");
                string baseName = Path.GetFileNameWithoutExtension(localArchivePath);
                // The file names follow the archive's base name; e.g. Rg.zip leads to Rg.xltm and
                // Rg.xlsm being looked for inside it.
                string templateFileName = string.Format("{0}.{1}", baseName, "xltm");
                string workbookFileName = string.Format("{0}.{1}", baseName, "xlsm");
                
                // The tmp folder is cleared first because ExtractToDirectory throws if a file it
                // would write already exists.
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath, recursive: true);
                }

                // If the archive is missing or is not a valid zip, this throws and the outer catch
                // logs it; the copy and cleanup steps are then skipped.
                ZipFile.ExtractToDirectory(localArchivePath, tempPath);

                string tmpTemplatePath = Path.Combine(tempPath, templateFileName);
                string targetTemplatePath = Path.Combine(targetFolder, templateFileName);
                if (File.Exists(tmpTemplatePath))
                {
                    // Each copy has its own try, so one locked or failing target does not stop the
                    // other files from being installed.
                    try
                    {
                        File.Copy(tmpTemplatePath, targetTemplatePath, overwrite:true);
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.WriteError("DeployContent; Exception {0} while attempting to copy Excel template to {1}:{2}", ex.GetType().Name, targetFolder,ex.Message);
                    }
                }
                else
                {
                    TraceHelper.WriteWarning("DeployContent; Report Generator Distribution archive {0} did not contain an Excel template!", rgcp.Filename);
                }

                string tmpWorkbookPath = Path.Combine(tempPath, workbookFileName);
                string targetWorkbookPath = Path.Combine(targetFolder, workbookFileName);
                if (File.Exists(tmpWorkbookPath))
                {
                    try
                    {
                        File.Copy(tmpWorkbookPath, targetWorkbookPath, overwrite:true);
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.WriteError("DeployContent; Exception {0} while attempting to copy Excel template to {1}:{2}", ex.GetType().Name, targetFolder,ex.Message);
                    }
                }
                else
                {
                    TraceHelper.WriteWarning("DeployContent; Report Generator Distribution archive {0} did not contain an Excel workbook!", rgcp.Filename);
                }

                // Only PNG files at the top of the extracted folder are copied; subfolders are
                // ignored.
                string[] images = Directory.GetFiles(tempPath, "*.png", SearchOption.TopDirectoryOnly);
                foreach (string file in images)
                {
                    try
                    {
                        File.Copy(file,Path.Combine(targetFolder,Path.GetFileName(file)),overwrite:true);
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.WriteError("DeployContent; Exception {0} while attempting to copy Excel template to {1}:{2}", ex.GetType().Name, targetFolder,ex.Message);
                    }
                }

                // Cleanup failures are only warnings, because the deployed files are already in
                // place.
                try
                {
                    if (Directory.Exists(tempPath))
                    {
                        Directory.Delete(tempPath, recursive: true);
                    }
                }
                catch (Exception ex)
                {
                    TraceHelper.WriteWarning("DeployContent; Exception {0} while attempting to delete the temporary content download folder {1}: {2}",ex.GetType().Name,tempPath, ex.Message);
                }

                // The downloaded archive is deleted once its contents are copied, so the next
                // deployment downloads it again.
                try
                {
                    if (File.Exists(localArchivePath))
                    {
                        File.Delete(localArchivePath);
                    }
                }
                catch (Exception ex)
                {
                    TraceHelper.WriteWarning("DeployContent; Exception {0} while attempting to delete the Report Generator distribution archive {1}: {2}", ex.GetType().Name, localArchivePath, ex.Message);
                }
            }
            catch (Exception ex)
            {
                TraceHelper.WriteError("DeployContent; Exception {0} while attemping to deploy the Report Generator files: {1}", ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// Built once when the type initializes, from the configured web content address.
        /// </summary>
        private static readonly string ContentScriptUrl = string.Format("{0}/{1}",XfeSettings.WebContentURL,"wavecontent.php");

        private HttpWebRequest BuildRequest(IPackageContent cp)
        {
            StringBuilder rq = new StringBuilder();

            // The form body is the single field g holding the URL-encoded package id; URL encoding
            // leaves only ASCII, so the ASCIIEncoding byte count matches the text.
            string toSend = System.Web.HttpUtility.UrlEncode(cp.Id);
            rq.Append(string.Format("g={0}", toSend));

            ASCIIEncoding encoding = new ASCIIEncoding();

            byte[] bytes = encoding.GetBytes(rq.ToString());

            try
            {
                var req = (HttpWebRequest)WebRequest.Create(ContentScriptUrl);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                // ContentLength must be set before GetRequestStream and must equal the number of
                // bytes written, or the request fails.
                req.ContentLength = bytes.Length;
                req.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; SV1; .NET4.0C; .NET4.0E)";
                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                    stream.Close();
                }
                // Only the body is sent here; the caller gets the response with GetResponse.
                return req;
            }
            catch (Exception)
            {
                // Any failure while creating or writing the request gives null instead of an
                // exception.
                return null;
            }
        }

        #endregion
        #region properties

        /// <summary>
        /// Read-only, so every access resolves the service from ServiceLocator.Current instead of
        /// storing it.
        /// </summary>
        [Import]
        public IConfigurationService ConfigurationService
        {
            get
            {
                return ServiceLocator.Current.GetInstance<IConfigurationService>();
            }
        }

        #endregion

    }
}
