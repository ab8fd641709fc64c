/*
 * Exercises the file service end to end through FileProgram. Each test makes its own program in a
 * using block and saves assays built by FileProgram.MakeAssay under program.Folder. It then checks
 * listing, opening, closing and run-file recovery against what is on disk. Listing calls deliver
 * their result through a callback, and FileProgram.Await turns that into a value the asserts can
 * use directly. Refusals show up as error dialogs, which are checked on the mocked program.Dialogs
 * with their exact caption and message.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using Moq;
using Xunit;

namespace Xfe.Services.File.Tests
{
    public class FileServiceTests
    {
        [Fact]
        public void AnAssaySavedIsListedAndOpened()
        {
            using (var program = new FileProgram())
            {
                // The later assert compares the listed FileName with this exact string, forward
                // slashes included.
                var file = program.Folder + "Assays/Run 1.xflr";
                var assay = FileProgram.MakeAssay("Mito");

                // With autoclose the saved file is not left open. The Open below needs that,
                // because opening a file that is already open is refused.
                Assert.True(program.Files.Save(assay, file, autoclose: true));

                // Restricts the listing to the Assays folder, so the one file saved there must be
                // the only entry.
                var listed = FileProgram.Await(callback => program.Files.GetRecentAnalysis(program.Folder + "Assays/", true, 10, callback));
                var info = Assert.Single(listed);
                Assert.Equal(file, info.FileName);
                Assert.Equal("Mito", info.ProjectName);
                // An assay from MakeAssay counts as run. The last test shows that clearing its
                // rate spans keeps such a file out of the recent analyses.
                Assert.True(info.HasRun);

                var opened = (XfeAssay)program.Files.Open(file);
                // The opened assay's Name comes from the file name without its extension, not from
                // the project name given to MakeAssay. Its Guid survives the round trip.
                Assert.Equal("Run 1", opened.Name);
                Assert.Equal(assay.Guid, opened.Guid);
                Assert.True(program.Files.IsAssayFileOpen(file));
                // Closing releases the file, so IsAssayFileOpen turns false again.
                program.Files.Close(opened, false);
                Assert.False(program.Files.IsAssayFileOpen(file));
            }
        }

        [Fact]
        public void RecentAnalysesComeFromTheCacheOfSavedAssays()
        {
            using (var program = new FileProgram())
            {
                var file = program.Folder + "Assays/Recent.xflr";
                program.Files.Save(FileProgram.MakeAssay("Recent"), file, autoclose: true);

                // An empty folder with no upper limit reads the cache of saved assays, so the file
                // is found without naming its folder. Contains rather than Single leaves room for
                // other cached entries.
                var recent = FileProgram.Await(callback => program.Files.GetRecentAnalysis("", true, int.MaxValue, callback));

                Assert.Contains(recent, info => info.FileName == file);
            }
        }

        [Fact]
        public void RecentDirectoriesComeNewestFirst()
        {
            using (var program = new FileProgram())
            {
                program.Files.Save(FileProgram.MakeAssay("First"), program.Folder + "Assays/First.xflr", autoclose: true);
                program.Files.Save(FileProgram.MakeAssay("Last"), program.Folder + "Templates/Last.xflr", autoclose: true);

                // Templates was saved last, so with a limit of one it is the only directory
                // returned. Its path ends in a backslash, unlike the forward-slash paths that were
                // saved.
                Assert.Equal(program.Folder + "Templates\\", program.Files.GetRecentDirectories(1).Single().Directory);
            }
        }

        [Fact]
        public void ATemplateIsListed()
        {
            using (var program = new FileProgram())
            {
                // The .asyt extension marks a template, and the listed Name is the file name
                // without folder or extension.
                var template = program.Folder + "Templates/Mito Stress.asyt";
                Assert.True(program.Files.Save(FileProgram.MakeAssay("Template"), template, autoclose: true));

                var templates = FileProgram.Await(callback => program.Files.GetTemplates(int.MaxValue, callback));

                var info = Assert.Single(templates);
                Assert.Equal(template, info.FileName);
                Assert.True(info.IsTemplate);
                Assert.Equal("Mito Stress", info.Name);
            }
        }

        [Fact]
        public void ANewTemplateSavedReportsSuccess()
        {
            using (var program = new FileProgram())
            {
                // Only a name is given, and the template lands as New.asyt in the Templates folder
                // under program.Folder.
                Assert.True(program.Files.SaveNewTemplate(FileProgram.MakeAssay("Design"), "New", "Tester", "", false));
                Assert.True(System.IO.File.Exists(program.Folder + "Templates/New.asyt"));
            }
        }

        [Fact]
        public void AnAbandonedRunFileIsRecovered()
        {
            using (var program = new FileProgram())
            {
                // Run files sit in XfeSettings.RuntimeDataDirectory rather than under
                // program.Folder. SaveRuntimeFile writes to the assay's FileName, set just below.
                var runFile = XfeSettings.RuntimeDataDirectory + "Run 2.asyx";
                var assay = FileProgram.MakeAssay("Abandoned");
                assay.FileName = runFile;
                Assert.True(program.Files.SaveRuntimeFile(assay));
                var refreshed = false;
                // Subscribes before recovery so that the RefreshFileEvent published during it sets
                // the flag checked at the end.
                program.Events.GetEvent<RefreshFileEvent>().Subscribe(value => refreshed = value);

                List<string> files;
                Assert.True(program.Files.CheckForAbandonedRunFiles(out files));
                Assert.Contains(runFile, files);
                // Recovery moves the run file into the Assays folder as an .xflr with (RECOVERED)
                // added to its name, and deletes the original.
                Assert.True(program.Files.RecoverRunfiles(new List<string> { runFile }));

                var recovered = program.Folder + "Assays/Run 2(RECOVERED).xflr";
                Assert.True(System.IO.File.Exists(recovered));
                Assert.False(System.IO.File.Exists(runFile));
                Assert.True(refreshed);
                var opened = (XfeAssay)program.Files.ReadAssay(recovered);
                Assert.Equal("Abandoned", opened.ProjectName);
                Assert.False(opened.AssayKitValidated);
            }
        }

        [Fact]
        public void ADamagedRunFileIsSetAsideAsFailed()
        {
            using (var program = new FileProgram())
            {
                var runFile = XfeSettings.RuntimeDataDirectory + "Damaged.asyx";
                // Four arbitrary bytes are not a readable run file, so recovery fails. The file is
                // renamed with .fail appended instead of being left in place.
                System.IO.File.WriteAllBytes(runFile, new byte[] { 1, 2, 3, 4 });

                Assert.False(program.Files.RecoverRunfiles(new List<string> { runFile }));

                Assert.False(System.IO.File.Exists(runFile));
                Assert.True(System.IO.File.Exists(runFile + ".fail"));
            }
        }

        [Fact]
        public void ADamagedFileIsRefusedAndNotListed()
        {
            using (var program = new FileProgram())
            {
                // Plain text under an .xflr name plays a corrupted file saved next to a good one.
                var damaged = program.Folder + "Assays/Damaged.xflr";
                System.IO.File.WriteAllText(damaged, "not an assay");
                program.Files.Save(FileProgram.MakeAssay("Good"), program.Folder + "Assays/Good.xflr", autoclose: true);

                Assert.Null(program.Files.Open(damaged));
                // Verify matches the exact caption and message passed to the mocked dialog
                // service.
                program.Dialogs.Verify(d => d.ShowError("Files Open", "This file cannot be opened. The file may be corrupted."));
                Assert.False(program.Files.IsAssayFileOpen(damaged));

                var listed = FileProgram.Await(callback => program.Files.GetRecentAnalysis(program.Folder + "Assays/", true, 10, callback));
                // The damaged file is left out of the listing while the good one stays, compared
                // by Name.
                Assert.Equal(new[] { "Good" }, listed.Select(info => info.Name));
            }
        }

        [Fact]
        public void AnAssayWithoutInstructionsIsRefusedAsCorrupted()
        {
            using (var program = new FileProgram())
            {
                var file = program.Folder + "Assays/Empty.xflr";
                var assay = FileProgram.MakeAssay("Empty");
                // Clearing the protocol's instructions is enough for Open to treat an otherwise
                // valid saved file as corrupted.
                assay.Protocol.Instructions.Clear();
                program.Files.Save(assay, file, autoclose: true);

                Assert.Null(program.Files.Open(file));
                program.Dialogs.Verify(d => d.ShowError("Files Open", "This file cannot be opened. The file may be corrupted."));
            }
        }

        [Fact]
        public void OpenRefusesMissingFilesResultsOfTheOldKindAndAFileAlreadyOpen()
        {
            using (var program = new FileProgram())
            {
                Assert.Null(program.Files.Open(program.Folder + "Assays/Missing.xflr"));
                // Only the ending of the missing-file message is matched, since the text before it
                // varies.
                program.Dialogs.Verify(d => d.ShowError("Files Open", It.Is<string>(m => m.EndsWith("cannot be found."))));

                var old = program.Folder + "Assays/Old.asyr";
                // The file is empty, yet the message is about its type rather than corruption, so
                // the .asyr extension decides the refusal.
                System.IO.File.WriteAllText(old, "");
                Assert.Null(program.Files.Open(old));
                program.Dialogs.Verify(d => d.ShowError("Files Open", "Invalid file type."));

                var file = program.Folder + "Assays/Twice.xflr";
                program.Files.Save(FileProgram.MakeAssay("Twice"), file, autoclose: true);
                Assert.NotNull(program.Files.Open(file));
                // The first Open keeps the file open, so a second Open of the same path returns
                // null under its own caption.
                Assert.Null(program.Files.Open(file));
                program.Dialogs.Verify(d => d.ShowError("Cannot open file", "File is already open."));
            }
        }

        [Fact]
        public void AnAssayThatHasNotRunIsNotCachedAsAnAnalysis()
        {
            using (var program = new FileProgram())
            {
                var file = program.Folder + "Assays/Design.xflr";
                var assay = FileProgram.MakeAssay("Design");
                // With no rate spans the assay counts as not run, so saving it adds nothing to the
                // recent analyses.
                assay.AssayDataSet.RateSpans.Clear();
                program.Files.Save(assay, file, autoclose: true);

                var recent = FileProgram.Await(callback => program.Files.GetRecentAnalysis("", true, int.MaxValue, callback));

                Assert.DoesNotContain(recent, info => info.FileName == file);
            }
        }
    }
}
