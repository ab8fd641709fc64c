/*
 * Manages Excel report generator content on installs that are not running on the device. On start,
 * when enabled by configuration and a web content URL is set, it registers the built-in Excel and
 * Prism exports and every .xlsm workbook under the configured root path. It then compares them
 * with a web manifest and offers new or newer generators to the user through a single mass-update
 * package. Once the user confirms, DeployContentCallback deploys the selected packages through the
 * base listener, rescans the folder and refreshes the .xltm templates. _currentContent is shared
 * state: FindLocalContent refills it, CheckForUpdates annotates it and appends web-only entries,
 * and UpdateExcelTemplates walks it, so the calls run in that order.
 */
using ClosedXML.Excel;
using Microsoft.Practices.Prism.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;

namespace Xfe.Services.Content
{
    public class WebReportGeneratorListener : ContentListener
    {
        /// <summary>
        /// Static, so the URL is built once when the type initialises; a later change to
        /// WebContentURL is not picked up.
        /// </summary>
        private static readonly string ContentManifestUrl = $"{XfeSettings.WebContentURL}/{"wavecontent.xml"}";

        /// <summary>
        /// Holds both locally installed packages and, after CheckForUpdates, web-only packages that
        /// are not yet installed.
        /// </summary>
        private IList<ReportGeneratorContentPackage> _currentContent = new List<ReportGeneratorContentPackage>();

        public WebReportGeneratorListener(IXfeContentService parentService)
            : base(parentService)
        {
        }

        public override void StartListening()
        {
            var autoDownload = ConfigurationService.Get<bool>(ConfigurationSetting.ReportGeneratorContentServiceEnabled);
            if (!autoDownload)
            {
                TraceHelper.WriteInfo("StartListening; Downloading of content updates is disabled.");
                return;
            }

            if (string.IsNullOrEmpty(XfeSettings.WebContentURL))
            {
                return;
            }

            // On the device, none of this runs and no deployer is assigned here.
            if (!XfeSettings.IsRunningOnDevice)
            {
                // FindLocalContent must run first so that CheckForUpdates can compare against
                // local versions, and UpdateExcelTemplates can iterate the packages it found.
                Deployer = new ExcelReportGeneratorDeployer();
                FindLocalContent();
                CheckForUpdates();
                UpdateExcelTemplates();
            }
        }

        private void FindLocalContent()
        {
            var rootpath = ConfigurationService.Get<string>(ConfigurationSetting.ReportGeneratorContentRootPath);
            if (System.IO.Directory.Exists(rootpath))
            {
                _currentContent.Clear();
                const string excelGuid = "06e5a124-926b-468f-ba89-aa954b6f8a58";
                var excelpath = Path.Combine(rootpath, excelGuid);
                var excelContentPackage = new ReportGeneratorContentPackage
                {
                    Id = excelGuid,
                    Name = "Microsoft Excel",
                    ContentVersion          = new SerializableVersion(2, 0, 0, 0),
                    Type                    = ExportType.Excel,
                    Icon                    = Path.Combine(excelpath, "Excel_icon.png"),
                    FileFilter              = "Excel|*.xlsx"
                };

                _currentContent.Add(excelContentPackage);

                ((XfeContentService)ContentService).ExportService.AddExport(excelContentPackage);

                // These reports are consistent across all versions and should always be present
                const string prismGuid = "251ea119-9c95-49b5-84e1-f9e6be5f4528";
                var prismFolderPath = Path.Combine(rootpath, prismGuid);
                var prismContentPackage = new ReportGeneratorContentPackage
                {
                    Id = prismGuid,
                    Name = "GraphPad Prism",
                    ContentVersion = new SerializableVersion(2, 0, 0, 0),
                    Type = ExportType.Prism,
                    Icon = Path.Combine(prismFolderPath, @"Prism.png"),
                    FileFilter = "GraphPad | *.pzfx"

                };

                _currentContent.Add(prismContentPackage);
                ((XfeContentService)ContentService).ExportService.AddExport(prismContentPackage);

                // Searches recursively. A workbook counts only if it has a "Version" sheet with
                // cells named RG_GUID, RG_NAME and RG_VERSION; workbooks without that sheet are
                // skipped.
                foreach (var file in Directory.GetFiles(rootpath, "*.xlsm", SearchOption.AllDirectories))
                {
                    try
                    {
                        using (var book = new XLWorkbook(file))
                        {
                            if (book.TryGetWorksheet("Version", out var version) == false)
                            {
                                continue;
                            }

                            var guid     = version.Cell("RG_GUID").Value.ToString();
                            var name     = version.Cell("RG_NAME").Value.ToString();
                            // A malformed version string throws, which skips this workbook through
                            // the catch below. A two-part value such as "1.2" parses with Build
                            // and Revision of -1, and those values are passed on as they are.
                            var ver      = new Version(version.Cell("RG_VERSION").Value.ToString());
                            // Uses the first PNG file found next to the workbook as the icon, or
                            // an empty string if there is none.
                            var icon     = Directory.GetFiles(Path.GetDirectoryName(file), "*.png").FirstOrDefault() ?? string.Empty;

                            var contentPackage = new ReportGeneratorContentPackage
                            {
                                Id              = guid,
                                Name            = name,
                                ContentVersion  = new SerializableVersion(ver.Major, ver.Minor, ver.Build, ver.Revision),
                                Filename = file,
                                FileFilter = "Excel | *.xlsm",
                                Type            = ExportType.ReportGenerator,
                                Icon            = icon,
                            };

                            _currentContent.Add(contentPackage);
                            ((XfeContentService)ContentService).ExportService.AddExport(contentPackage);

                        }
                    }
                    catch (Exception e)
                    {
                        // A failure affects only this workbook; the loop continues with the next
                        // file.
                        TraceHelper.WriteError("DeployContent; {0} while reading {1}: {2}", e.GetType().Name, file, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// For each known package, copies its .xltm files from the folder named after its id into
        /// the Excel template folder. A file is copied when it is missing there, or when the
        /// package version is higher than the version read from the installed template.
        /// </summary>
        private void UpdateExcelTemplates()
        {
            var templateFolder = ExcelExportHelper.GetExcelTemplateFolder();
            if (string.IsNullOrEmpty(templateFolder))
            {
                return;
            }

            var rootpath = ConfigurationService.Get<string>(ConfigurationSetting.ReportGeneratorContentRootPath);
            if (System.IO.Directory.Exists(rootpath))
            {
                foreach (var pkg in _currentContent)
                {
                    // This exits the whole method rather than skipping to the next package. Every
                    // package after the first one without a folder, including web-only entries
                    // added by CheckForUpdates, is left unprocessed.
                    if (!Directory.Exists(Path.Combine(rootpath, pkg.Id)))
                    {
                        return;
                    }

                    foreach (var file in Directory.GetFiles(Path.Combine(rootpath, pkg.Id), "*.xltm"))
                    {
                        try
                        {
                            var filename = Path.GetFileName(file);
                            if (filename == null)
                            {
                                continue;
                            }

                            var template = Path.Combine(templateFolder, filename);
                            var xlsm = Path.ChangeExtension(template, ".xlsm");

                            var needsUpdating = false;

                            // A template that is not yet installed is copied without any version
                            // check.
                            if (!File.Exists(template))
                            {
                                File.Copy(file, template);
                            }
                            else
                            {
                                // Clears attributes such as read-only before deleting, so a
                                // leftover copy can be replaced.
                                if (File.Exists(xlsm))
                                {
                                    File.SetAttributes(xlsm, FileAttributes.Normal);
                                    File.Delete(xlsm);
                                }

                                // The installed template's version is read through a temporary
                                // .xlsm copy, which is opened with ClosedXML in place of the
                                // template itself.
                                File.Copy(template, xlsm, true);

                                using (var book = new XLWorkbook(xlsm))
                                {
                                    if (book.TryGetWorksheet("Version", out var version))
                                    {
                                        var v = new Version(version.Cell("RG_VERSION").Value.ToString());
                                        var deployedVersion = new SerializableVersion(v.Major, v.Minor, v.Build, v.Revision);
                                        needsUpdating = pkg.ContentVersion > deployedVersion;
                                    }
                                    else
                                    {
                                        // An installed template with no Version sheet is treated
                                        // as outdated and is overwritten.
                                        needsUpdating = true; // missing version...
                                    }

                                }

                                if (needsUpdating)
                                {
                                    File.Copy(file, template, true);
                                }
                            }

                            // Removes the temporary copy in both branches, so only the .xltm
                            // remains in the template folder.
                            if (File.Exists(xlsm))
                            {
                                File.SetAttributes(xlsm, FileAttributes.Normal);
                                File.Delete(xlsm);
                            }

                        }
                        catch (Exception e)
                        {
                            // A failure on one template is logged, and the remaining files and
                            // packages still run.
                            TraceHelper.WriteError("DeployContent; {0} while deploying Report Generator file {1}: {2}", e.GetType().Name, Path.GetFileName(file), e.Message);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Fetches the manifest and keeps the "content" elements whose type is
        /// ExcelReportGenerator, compared case-insensitively. A missing "latest" attribute counts
        /// as 0.0.0.0. The query is lazy, so a missing guid, name or file attribute, or an
        /// unparsable type or version, throws during the foreach below and aborts the whole check.
        /// </summary>
        private void CheckForUpdates()
        {
            try
            {
                var doc = XDocument.Load(ContentManifestUrl);
                if (doc.Root == null)
                {
                    return;
                }

                var content = doc.Root.Elements("content")
                    .Where(el => "ExcelReportGenerator".Equals(el.Attribute("type")?.Value, StringComparison.OrdinalIgnoreCase))
                    .Select(el => new { el, vtemp = new Version(el.Attribute("latest")?.Value ?? "0.0.0.0") })
                    .Select(e => new ReportGeneratorContentPackage
                    {
                        Id = e.el.Attribute("guid").Value,
                        Name = e.el.Attribute("name").Value,
                        Filename = e.el.Attribute("file").Value,
                        Type = (ExportType)Enum.Parse(typeof(ExportType), e.el.Attribute("type").Value),
                        ContentVersion = new SerializableVersion(e.vtemp.Major, e.vtemp.Minor, e.vtemp.Build, e.vtemp.Revision)
                    });

                var notifyPackage = new ReportGeneratorMassUpdatePackage
                {
                    Message =
                        "Updates are available for the following Wave Report Generators.\r\nUnselect any that you do not wish to update at this time, then click Yes to start the download."
                };

                foreach (var rgPkg in content)
                {
                    // Ids are matched with an ordinal, case-sensitive Equals.
                    var p = _currentContent.FirstOrDefault(x => x.Id.Equals(rgPkg.Id));
                    if (p != null)
                    {
                        // A known package becomes CanUpdate when its local version is lower than
                        // the manifest's latest, and UpToDate otherwise. Either way the latest
                        // version is recorded.
                        p.State = p.ContentVersion < rgPkg.ContentVersion ? ContentState.CanUpdate : ContentState.UpToDate;
                        p.LatestVersion = rgPkg.ContentVersion;
                    }
                    else
                    {
                        rgPkg.State = ContentState.Available;
                        rgPkg.LatestVersion = rgPkg.ContentVersion;
                        rgPkg.ContentVersion = new SerializableVersion(0, 0, 0, 0);
                        _currentContent.Add(rgPkg);
                    }
                }

                _currentContent.Where(x => x.State == ContentState.CanUpdate ||
                                           x.State == ContentState.New ||
                                           x.State == ContentState.Available)
                               .ForEach(y => notifyPackage.Updates.Add(y));

                // Content is raised only when there is something to offer. The non-empty Message
                // makes the content service show the selection dialog instead of deploying
                // straight away.
                if (notifyPackage.Updates.Count > 0)
                {
                    OnFoundContent(notifyPackage, null);
                }
            }
            catch (Exception e)
            {
                // Logged as info, not error, so an unreachable website just means no update offer.
                TraceHelper.WriteInfo(
                    "CheckForUpdates; {0} while checking website for Report Generator updates: {1}", e.GetType().Name, e.Message);
            }
        }

        /// <summary>
        /// Deploys through the base listener, then marks the package UpToDate and registers it as
        /// an export. If deployment throws, the failure is logged and the package's State is left
        /// as it was.
        /// </summary>
        public override void DeployContent(IPackageContent pkg)
        {
            ReportGeneratorContentPackage rgPkg = pkg as ReportGeneratorContentPackage;

            try
            {
                base.DeployContent(rgPkg);
                rgPkg.State = ContentState.UpToDate;
                
                // Add this export type
                ((XfeContentService)ContentService).ExportService.AddExport(rgPkg);
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("DeployContent; {0} while attempting to deploy content for {1}:{2}",  e.GetType().Name, rgPkg.Id, e.Message);
            }
        }

        /// <summary>
        /// Receives the selection from the update dialog as a sequence of report generator
        /// packages. Only the packages flagged Updating are deployed. The folder is then rescanned
        /// and templates refreshed, so newly installed workbooks become exports and their templates
        /// are installed.
        /// </summary>
        public override void DeployContentCallback(object obj)
        {
            if (obj == null)
            {
                return;
            }

            var packages = (obj as IEnumerable<ReportGeneratorContentPackage>).ToList();

            foreach (var pkg in packages)
            {
                if (pkg.Updating)
                {
                    base.DeployContentCallback(pkg);
                }
            }

            FindLocalContent();
            UpdateExcelTemplates();
        }

        /// <summary>
        /// Both shortcuts cast ContentService, so this listener only works under an
        /// XfeContentService.
        /// </summary>
        private IConfigurationService ConfigurationService => ((XfeContentService)ContentService).ConfigurationService;
        private IEventAggregator EventAggregator => ((XfeContentService)ContentService).EventAggregator;
    }
}
