/*
 * Tests that drive the shell's view models (login, the open and new file dashboards, audit trail
 * review, favourite places, What's New and About) against a composed program rather than against
 * mocks of its services. Each [Fact] passes a private job to ComposedProgram.RunInstalled through
 * Installed. The job builds a ShellProgram with the shell parts it needs, drives the view models
 * as their views would, and checks the result through the container's services or by reopening the
 * files written. RunAssay, Saved, Review and AssertKept prepare and check assay files, and Await
 * polls for results that the dashboards load in the background.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Shell.Kits;
using MIRONO.Presentation.Shell.ViewModel;
using Moq;
using Xfe.Services.Configuration.Tests;
using Xunit;

namespace MIRONO.Presentation.Shell.Tests
{
    /// <summary>
    /// Each job runs in an application domain of its own (ComposedProgram.RunInstalled), where the
    /// tests' WPF helper types are registered before the job's code is compiled.
    /// </summary>
    public class ShellTests
    {
        /// <summary>
        /// The registration sits inside the lambda that RunInstalled runs, so it happens in the
        /// job's own domain and before job() touches any view model type.
        /// </summary>
        private static void Installed(Action job)
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            job();
        }

        [Fact]
        public void AUserLogsInThroughTheLoginViewModel() => ComposedProgram.RunInstalled(() => Installed(LogsIn));

        private static void LogsIn()
        {
            using (var program = new ShellProgram())
            {
                var events = new List<LoginEvent>();
                // Passing true keeps Prism from holding the subscriber weakly, so the delegate to
                // the local list's Add stays alive until the asserts run.
                program.Events.GetEvent<LoginPresentationEvent>().Subscribe(events.Add, true);
                // As the login view makes its view model.
                var login = new LoginViewModel { UserName = "admin" };
                // The login command takes the password box as its parameter and reads its Text;
                // the assert further down shows that the command clears that text after a
                // successful login.
                var password = new TextBox { Text = "Secret-1" };

                Assert.True(login.LoginCommand.CanExecute(password));
                login.LoginCommand.Execute(password);

                Assert.True(program.Get<IUserManager>().IsLoggedIn);
                Assert.Equal("admin", program.Get<IUserManager>().CurrentUser);
                Assert.False(login.LoginFailed);
                Assert.Equal(string.Empty, login.UserName);
                Assert.Equal(string.Empty, password.Text);
                Assert.Contains(LoginEvent.LoggedOn, events);
            }
        }

        [Fact]
        public void WithCompliantSoftware_AWrongPasswordIsRefusedAndCounted() => ComposedProgram.RunInstalled(() => Installed(IsRefused));

        private static void IsRefused()
        {
            // This first program only writes the setting. The test relies on the setting outliving
            // this container, so that the second program reads it at its start.
            using (var program = new ShellProgram())
            {
                program.Get<IConfigurationService>().Set(ConfigurationSetting.UseCompliantSoftware, "True");
            }

            // The compliance providers are chosen when the program starts.
            using (var program = new ShellProgram())
            {
                var events = new List<LoginEvent>();
                program.Events.GetEvent<LoginPresentationEvent>().Subscribe(events.Add, true);
                var login = new LoginViewModel { UserName = "scientist" };
                var password = new TextBox { Text = "wrong" };

                // The command is executed twice on the same view model, so the failure message
                // ending in "Attempt 2" shows that the count carries across calls. The user name
                // is kept and no login event is published.
                login.LoginCommand.Execute(password);
                login.LoginCommand.Execute(password);

                Assert.False(program.Get<IUserManager>().IsLoggedIn);
                Assert.True(login.LoginFailed);
                Assert.EndsWith("Attempt 2", login.FailedLoginAttempt);
                Assert.Equal("scientist", login.UserName);
                Assert.Empty(events);
            }
        }

        [Fact]
        public void TheOpenFileDashboardListsTheAssaysSavedInAFolder() => ComposedProgram.RunInstalled(() => Installed(ListsAFolder));

        private static void ListsAFolder()
        {
            using (var program = new ShellProgram(typeof(Xfe.Instruments.Xfe96.Xfe96).Assembly, typeof(FileOpenViewModel), typeof(StandardKit)))
            {
                // The folder is made under the current directory of the installed run; its full
                // path is what the recent places are compared against below.
                var folder = Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "My Assays")).FullName;
                var files = program.Get<IXfeFileManager>();
                var xfe96 = program.Get<IAppAndInstrumentLocator>().GetInstrument(AppAndInstrumentLocator.Xfe96Guid);
                Assert.True(files.Save(RunAssay(xfe96), Path.Combine(folder, "Run 1.xflr"), autoclose: true));
                // An assay of an instrument type that is not installed here.
                var other = RunAssay(xfe96);
                other.Instrument = AppAndInstrumentLocator.Xfe24Guid;
                Assert.True(files.Save(other, Path.Combine(folder, "Run 2.xflr"), autoclose: true));
                File.WriteAllText(Path.Combine(folder, "notes.txt"), "not an assay");

                // The dashboard is taken only after the saves, which its recent places and recent
                // assays are expected to reflect.
                var fileOpen = program.Get<FileOpenViewModel>();

                // The folder is among the recent places, and the recent assays list its assay.
                // (Choosing the folder itself lists nothing under Mono: its place ends in a
                // Windows separator that the dashboard compares with the platform's.)
                Assert.Contains(fileOpen.RecentDirectories, d => d.Directory.TrimEnd('/', '\\') == folder);
                Assert.True(fileOpen.IsRecentAssaysSelected);
                // The lambda returns null while the list is still empty, which keeps Await polling
                // until the background load fills it.
                Func<List<IXfeAssayFileInfo>> recent = () => fileOpen.RecentAssayItems.Count > 0 ? fileOpen.RecentAssayItems : null;
                List<IXfeAssayFileInfo> listed;
                // The first wait gives up after about 30 seconds. Reassigning the same recent
                // place reloads the list, and a second timeout fails the test.
                try { listed = Await(recent); }
                catch (TimeoutException)
                {
                    // The lookup's files came before the dashboard cleared its list (README): picking the place again reloads it.
                    fileOpen.SelectedRecentPlaceItem = fileOpen.SelectedRecentPlaceItem;
                    listed = Await(recent);
                }
                // Only Run 1 may be listed: the assay saved for the Xfe24 type and notes.txt must
                // both be left out.
                var item = Assert.Single(listed);
                Assert.Equal(Path.Combine(folder, "Run 1.xflr"), item.FileName);
                Assert.Equal(xfe96.Name, item.InsturmentName);
            }
        }

        [Fact]
        public void ReviewingAnAuditTrailKeepsTheEntriesTheViewerHides() => ComposedProgram.RunInstalled(() => Installed(KeepsHiddenEntries));

        /// <summary>
        /// The results page hides a result's Create entries and the templates page a template's File
        /// entries. Each page shows the trail, its viewer marks what it showed as reviewed, and
        /// closing it writes the review to the file, each entry under the type it had.
        /// </summary>
        private static void KeepsHiddenEntries()
        {
            using (var program = new ShellProgram(typeof(Xfe.Instruments.Xfe96.Xfe96).Assembly, typeof(FileOpenViewModel), typeof(FileNewViewModel), typeof(StandardKit)))
            {
                var folder = Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "Reviewed")).FullName;
                var files = program.Get<IXfeFileManager>();
                var xfe96 = program.Get<IAppAndInstrumentLocator>().GetInstrument(AppAndInstrumentLocator.Xfe96Guid);

                var fileOpen = program.Get<FileOpenViewModel>();
                string result = Saved(files, RunAssay(xfe96), Path.Combine(folder, "Run 1.xflr"), EventType.Create);
                // Only FileName is set on the mocked selection, and its other members return Moq's
                // defaults; the page needs only the path to read the trail.
                fileOpen.SelectedResultFile = Mock.Of<IXfeAssayFileInfo>(i => i.FileName == result);
                fileOpen.ViewAuditTrailCommand.Execute(null);
                Review(fileOpen.AuditTrail);
                fileOpen.AuditTrailReviewed = true;
                fileOpen.CloseAuditTrailViewCommand.Execute(null);
                AssertKept(files, result);

                var fileNew = program.Get<FileNewViewModel>();
                // A template is made with CreateAssay and has no rates. Its hidden entry type is
                // File, where the result above used Create.
                string template = Saved(files, (XfeAssay)xfe96.CreateAssay(), Path.Combine(folder, "Template 1.asyt"), EventType.File);
                fileNew.SelectedTemplate = Mock.Of<IXfeAssayFileInfo>(i => i.FileName == template);
                fileNew.ViewAuditTrailCommand.Execute(null);
                Review(fileNew.AuditTrail);
                fileNew.AuditTrailReviewed = true;
                fileNew.CloseAuditTrailViewCommand.Execute(null);
                AssertKept(files, template);
            }
        }

        /// <summary>Saves the assay with an entry "1" of the type the page hides and an entry "2" that it shows.</summary>
        private static string Saved(IXfeFileManager files, XfeAssay assay, string file, EventType hidden)
        {
            // Fixed IDs let AssertKept find each entry after reopening, whatever order the file
            // keeps them in. IsNew starts true so that the review's change to it can be seen.
            assay.AuditTrail.Add(new AuditTrailEntry { ID = "1", AuditTrailType = hidden, Category = "General", Description = "Assay created", IsNew = true });
            assay.AuditTrail.Add(new AuditTrailEntry { ID = "2", AuditTrailType = EventType.DataCollect, Category = "General", Description = "Assay data recorded", IsNew = true });
            Assert.True(files.Save(assay, file, autoclose: true));
            return file;
        }

        /// <summary>What the viewer's review does to the one entry the page showed.</summary>
        private static void Review(Agilent.MassSpectrometry.Compliance.AuditTrail shown)
        {
            // Single fails if the hidden entry "1" leaks into what the page shows.
            var entry = Assert.Single(shown.AuditTrailEntries);
            entry.IsNew = false;
            entry.ReviewedBy = "admin";
            entry.ReviewTime = DateTimeOffset.Now;
        }

        private static void AssertKept(IXfeFileManager files, string file)
        {
            var saved = (XfeAssay)files.Open(file, FileAccess.Read, true);
            // The IDs are sorted before comparing, so only their presence counts: the hidden entry
            // "1" must survive the review's write.
            Assert.Equal(new[] { "1", "2" }, saved.AuditTrail.Select(e => e.ID).OrderBy(id => id));
            // Entry 2 must come back reviewed and still under DataCollect, its original type.
            Assert.False(saved.AuditTrail.Single(e => e.ID == "2").IsNew);
            Assert.Equal(EventType.DataCollect, saved.AuditTrail.Single(e => e.ID == "2").AuditTrailType);
        }

        [Fact]
        public void BrowsingFromAFavouritePlacePutsTheChosenFolderInItsPlace() => ComposedProgram.RunInstalled(() => Installed(BrowsesAFavourite));

        private static void BrowsesAFavourite()
        {
            using (var program = new ShellProgram(typeof(FileOpenOptionsViewModel)))
            {
                var first = Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "First")).FullName;
                var second = Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "Second")).FullName;
                // The container holds the Mock.Of instance added by ShellProgram; Mock.Get
                // recovers its Mock so that GetFolder can be set up here.
                var dialogs = Mock.Get(program.Get<IDialogService>());
                var options = program.Get<FileOpenOptionsViewModel>();
                dialogs.Setup(d => d.GetFolder(true)).Returns(first);
                options.AddFolderCommand.Execute(null);
                var before = options.FavoritePlaces.Count;

                // This later Setup replaces the earlier one, so browsing from first now picks
                // second.
                dialogs.Setup(d => d.GetFolder(true)).Returns(second);
                options.BrowseFolderCommand.Execute(first);

                // The count is unchanged and first is gone, so the chosen folder took first's
                // place instead of being appended.
                Assert.Equal(before, options.FavoritePlaces.Count);
                Assert.DoesNotContain(first, options.FavoritePlaces);
                Assert.Contains(second, options.FavoritePlaces);
            }
        }

        [Fact]
        public void TheNewFileDashboardOffersTheInstrumentTypesAndTheKitMakesTheirAssays() => ComposedProgram.RunInstalled(() => Installed(CreatesAnAssay));

        private static void CreatesAnAssay()
        {
            using (var program = new ShellProgram(typeof(Xfe.Instruments.Xfe96.Xfe96).Assembly, typeof(FileNewViewModel), typeof(StandardKit)))
            {
                var fileNew = program.Get<FileNewViewModel>();
                var offered = fileNew.AvailableInstruments.Single(i => i.Id == InstrumentInfo.Xfe96Id);
                Assert.Equal("XFe96", offered.InstrumentName);

                // What the kit's design frame does with the dashboard's choice: the kit makes the
                // assay for the instrument type chosen.
                var kit = fileNew.Kits.Single(k => k.Id == Guid.Empty);
                // The kit whose Id is Guid.Empty is expected to design with
                // IStandardDesignFrameView for design mode 0.
                Assert.Equal(typeof(IStandardDesignFrameView), kit.GetDesignView(0));
                var assay = (XfeAssay)kit.CreateAssay(fileNew.Devices.Single(d => d.Id == offered.Id), 0);

                Assert.Equal(AppAndInstrumentLocator.Xfe96Guid, assay.Instrument);
                // The assay is made for the device matching the offered XFe96 type; 96 wells is
                // that plate's size.
                Assert.Equal(96, assay.Plate.Wells.Count);
            }
        }

        [Fact]
        public void HidingWhatsNewIsStoredWhereTheShellReadsIt() => ComposedProgram.RunInstalled(() => Installed(HidesWhatsNew));

        private static void HidesWhatsNew()
        {
            using (var program = new ShellProgram())
            {
                var configuration = program.Get<IConfigurationService>();
                var whatsNew = new WhatsNewViewModel();

                // Setting true before false gives a change to false whatever the view model's
                // starting value is, so the stored false comes from this view model.
                Assert.True(configuration.Get<bool>(ConfigurationSetting.HideWhatsNew));
                whatsNew.HideWhatsNew = true;
                whatsNew.HideWhatsNew = false;
                Assert.False(configuration.Get<bool>(ConfigurationSetting.HideWhatsNew));
            }
        }

        [Fact]
        public void WithoutLicencesTheAboutPageShowsComplianceAndDiscoveryNotEnabled() => ComposedProgram.RunInstalled(() => Installed(ShowsLicences));

        private static void ShowsLicences()
        {
            using (var program = new ShellProgram(typeof(HomeAboutViewModel)))
            {
                var about = program.Get<HomeAboutViewModel>();

                // No licences are installed in this run, so both statuses are expected to read
                // "Not Enabled".
                Assert.Equal("Not Enabled", about.ComplianceLicenseStatus);
                Assert.Equal("Not Enabled", about.DiscoveryLicenseStatus);
            }
        }

        /// <summary>An assay of the instrument type with one valid rate, so it counts as run.</summary>
        private static XfeAssay RunAssay(IInstrumentType instrument)
        {
            var assay = (XfeAssay)instrument.CreateAssay();
            // The span runs from 0 to 2, with its false flag as the constructor takes it.
            assay.AssayDataSet.RateSpans.Add(new RateSpan(0, 2, false));
            return assay;
        }

        private static T Await<T>(Func<T> read) where T : class
        {
            // 300 tries with a 100 ms sleep between them give about 30 seconds. The first non-null
            // value returns at once, and the class constraint lets null mean "not ready yet".
            for (int i = 0; i < 300; i++)
            {
                T value = read();
                if (value != null) return value;
                Thread.Sleep(100);
            }
            throw new TimeoutException();
        }
    }
}
