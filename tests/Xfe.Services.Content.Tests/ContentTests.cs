/*
 * Exercises the content service through a ContentProgram harness along two paths: templates copied
 * from an inserted drive into the template folder, and report generators offered by a local web
 * server. On the web path the server serves a manifest as wavecontent.xml and a zip archive as
 * wavecontent.php. Each test waits for the single prompt the listener raises, then answers through
 * the prompt's YesCommand with the candidates. The tests show that only candidates whose Updating
 * flag is set are downloaded. A deployed package ends UpToDate and is passed to the export service
 * exactly once. Each harness is disposed before the server that feeds it, because the usings are
 * nested.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Update;
using Moq;
using Xunit;

namespace Xfe.Services.Content.Tests
{
    public class ContentTests
    {
        /// <summary>
        /// Id of a generator the listener has not installed, so it is offered as Available; the
        /// same id is the folder name under ReportGenerators and the g value of the download query.
        /// </summary>
        private const string ReportGuid = "6f1e2b7c-3d44-4a55-9c66-7d8e9fa0b1c2";
        // The built-in generators the listener always registers.
        private const string ExcelGuid = "06e5a124-926b-468f-ba89-aa954b6f8a58", PrismGuid = "251ea119-9c95-49b5-84e1-f9e6be5f4528";

        /// <summary>
        /// Wraps the entries in one wavecontent root; with no entries the root is empty and the
        /// manifest offers nothing.
        /// </summary>
        private static byte[] Manifest(params string[] entries) =>
            Encoding.UTF8.GetBytes("<wavecontent>" + string.Concat(entries) + "</wavecontent>");

        private static string Entry(string type, string guid, string latest) =>
            $"<content type=\"{type}\" guid=\"{guid}\" name=\"Report {guid.Substring(0, 4)}\" file=\"MitoReport.zip\" latest=\"{latest}\" />";

        /// <summary>A report generator archive as the site serves it: template, workbook and icon.</summary>
        private static byte[] Archive()
        {
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
                {
                    foreach (var name in new[] { "MitoReport.xltm", "MitoReport.xlsm", "MitoReport.png" })
                    {
                        using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        {
                            // Each entry's content is its own name, so reading a deployed file
                            // back shows which archive entry landed there.
                            writer.Write(name);
                        }
                    }
                }
                // Read only after the zip's using has closed, because ZipArchive writes its
                // central directory on dispose; ToArray still works on the MemoryStream the
                // archive closed.
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Waits up to ten seconds for the listener's prompt so a missing prompt fails with "no
        /// prompt" instead of hanging, then requires exactly one prompt of the expected kind and
        /// casts its Data to the mass-update package.
        /// </summary>
        private static ReportGeneratorMassUpdatePackage Offer(ContentProgram program, ClientAttentionRequest expected = ClientAttentionRequest.ShowReportGeneratorUpdateDialog)
        {
            Assert.True(program.Prompted.Wait(10000), "no prompt");
            var prompt = program.Prompts.Single();
            Assert.Equal(expected, prompt.ClientAttentionRequest);
            return (ReportGeneratorMassUpdatePackage)prompt.Data;
        }

        [Fact]
        public void AssayTemplatesOnAnInsertedDriveAreDeployedIntoTheTemplateFolder()
        {
            using (var program = new ContentProgram(webEnabled: false))
            {
                // A template and a text file side by side: only the .asyt file is expected in the
                // template folder.
                File.WriteAllText(Path.Combine(program.Drive, "Mito.asyt"), "<template />");
                File.WriteAllText(Path.Combine(program.Drive, "notes.txt"), "not a template");

                program.InsertDrive();

                Assert.Equal("<template />", File.ReadAllText(Path.Combine(program.Templates, "Mito.asyt")));
                Assert.False(File.Exists(Path.Combine(program.Templates, "notes.txt")));
            }
        }

        [Fact]
        public void TheWebListenerOffersANewReportGeneratorAndDeploysItWhenTheUserKeepsIt()
        {
            using (var web = new LocalWebServer())
            {
                web.Files["wavecontent.xml"] = Manifest(Entry("ExcelReportGenerator", ReportGuid, "1.2.0.0"));
                web.Files["wavecontent.php"] = Archive();
                using (var program = new ContentProgram())
                {
                    var generator = Assert.Single(Offer(program).Updates);
                    Assert.Equal(ContentState.Available, generator.State);

                    // The status widget's dialog hands back the candidates the user left selected.
                    generator.Updating = true;
                    // The listener downloads only candidates with Updating set, so this answer
                    // triggers the download of this one.
                    program.Prompts.Single().YesCommand(new[] { generator });

                    // The download is asked for by the generator's guid in the query string.
                    Assert.Contains("wavecontent.php?g=" + ReportGuid, web.Requests);
                    var folder = Path.Combine(program.ReportGenerators, ReportGuid);
                    Assert.Equal("MitoReport.xltm", File.ReadAllText(Path.Combine(folder, "MitoReport.xltm")));
                    Assert.True(File.Exists(Path.Combine(folder, "MitoReport.xlsm")));
                    Assert.True(File.Exists(Path.Combine(folder, "MitoReport.png")));
                    // The archive and its unpacking folder are cleared away.
                    Assert.Equal(new[] { "MitoReport.png", "MitoReport.xlsm", "MitoReport.xltm" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n));
                    // After unpacking, the package moves from Available to UpToDate and is
                    // registered with the export service exactly once.
                    Assert.Equal(ContentState.UpToDate, generator.State);
                    program.Exports.Verify(x => x.AddExport(generator), Times.Once());
                }
            }
        }

        [Fact]
        public void ATemplateAlreadyInTheFolderIsLeftAsItIs()
        {
            using (var program = new ContentProgram(webEnabled: false))
            {
                File.WriteAllText(Path.Combine(program.Drive, "Mito.asyt"), "new");
                // The destination already holds a file of the same name, and the copy must not
                // overwrite it.
                File.WriteAllText(Path.Combine(program.Templates, "Mito.asyt"), "old");

                program.InsertDrive();

                Assert.Equal("old", File.ReadAllText(Path.Combine(program.Templates, "Mito.asyt")));
            }
        }

        [Fact]
        public void ContentFoundWhileAProtocolRunsIsNotDeployed()
        {
            using (var program = new ContentProgram(webEnabled: false))
            {
                // With a protocol running, nothing is deployed, even a valid template.
                program.Instrument.Setup(i => i.IsProtocolRunning).Returns(true);
                File.WriteAllText(Path.Combine(program.Drive, "Mito.asyt"), "<template />");

                program.InsertDrive();

                Assert.False(File.Exists(Path.Combine(program.Templates, "Mito.asyt")));
            }
        }

        [Fact]
        public void OnlyReportGeneratorsMissingOrOlderAreOfferedAndOnlyThoseKeptAreFetched()
        {
            using (var web = new LocalWebServer())
            {
                // Of the three entries, only the PrismGuid one survives the filters, as the
                // assertions below require.
                web.Files["wavecontent.xml"] = Manifest(
                    Entry("ExcelReportGenerator", ExcelGuid, "2.0.0.0"),  // the built-in one, same version
                    Entry("ExcelReportGenerator", PrismGuid, "3.0.0.0"),  // the built-in one, newer
                    Entry("Firmware", ReportGuid, "9.0.0.0"));            // not a report generator
                using (var program = new ContentProgram())
                {
                    var generator = Assert.Single(Offer(program).Updates);
                    Assert.Equal(PrismGuid, generator.Id);
                    Assert.Equal(ContentState.CanUpdate, generator.State);
                    // LatestVersion is the manifest's latest attribute parsed into a four-part
                    // SerializableVersion.
                    Assert.Equal(new SerializableVersion(3, 0, 0, 0), generator.LatestVersion);

                    // The user unselects it and answers Yes: nothing is fetched.
                    program.Prompts.Single().YesCommand(new[] { generator });

                    // Updating stayed false, so no download request reaches the server and the
                    // state stays CanUpdate.
                    Assert.DoesNotContain(web.Requests, r => r.StartsWith("wavecontent.php"));
                    Assert.Equal(ContentState.CanUpdate, generator.State);
                }
            }
        }

        [Fact]
        public void AnArchiveThatIsNotAZipInstallsNothing()
        {
            using (var web = new LocalWebServer())
            {
                web.Files["wavecontent.xml"] = Manifest(Entry("ExcelReportGenerator", ReportGuid, "1.0.0.0"));
                // The download endpoint answers with an HTML page instead of zip bytes.
                web.Files["wavecontent.php"] = Encoding.UTF8.GetBytes("<html>Not found</html>");
                using (var program = new ContentProgram())
                {
                    var generator = Offer(program).Updates.Single();
                    generator.Updating = true;

                    program.Prompts.Single().YesCommand(new[] { generator });

                    var folder = Path.Combine(program.ReportGenerators, ReportGuid);
                    // Nothing is unpacked into the generator folder; the test does not require the
                    // folder itself to be absent.
                    Assert.False(File.Exists(Path.Combine(folder, "MitoReport.xltm")));
                    Assert.False(File.Exists(Path.Combine(folder, "MitoReport.xlsm")));
                }
            }
        }

        [Fact]
        public void ADeployThatFailsIsReportedAndLeavesTheGeneratorUninstalled()
        {
            using (var web = new LocalWebServer())
            {
                web.Files["wavecontent.xml"] = Manifest(Entry("ExcelReportGenerator", ReportGuid, "1.0.0.0"));
                web.Files["wavecontent.php"] = Archive();
                // No report generator folder is configured, so the deployer has nowhere to put it.
                using (var program = new ContentProgram(reportGeneratorFolder: false))
                {
                    var generator = Offer(program).Updates.Single();
                    generator.Updating = true;
                    ContentEventArgs deployed = null;
                    // The handler is attached before answering so it catches the DeployedContent
                    // raised during YesCommand; exactly one listener of this type must be among
                    // the service's ContentListeners. Reading deployed right after the call relies
                    // on the deploy finishing within it.
                    program.Service.ContentListeners.OfType<WebReportGeneratorListener>().Single().DeployedContent += (s, e) => deployed = e;

                    program.Prompts.Single().YesCommand(new[] { generator });

                    // A failed deploy still raises DeployedContent with the package and a non-null
                    // Error; the state falls back to Available and the export service is never
                    // told.
                    Assert.Same(generator, deployed.ContentPackage);
                    Assert.NotNull(deployed.Error);
                    Assert.Equal(ContentState.Available, generator.State);
                    program.Exports.Verify(x => x.AddExport(generator), Times.Never());
                }
            }
        }
    }
}
