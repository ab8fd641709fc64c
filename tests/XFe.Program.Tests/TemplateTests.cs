using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Shell.ViewModel;
using Xunit;

namespace XFe.Program.Tests
{
    /// <summary>Templates saved, listed, opened and brought in from a drive, from the program's start.</summary>
    public class TemplateTests
    {
        [Fact]
        public void ASavedTemplateIsListedOnTheHomeScreenAndMakesAssaysWithItsGroupsAndATemplateOnADriveJoinsIt() => TheProgram.Run(SavesListsMakesAndDeploys);

        private static void SavesListsMakesAndDeploys()
        {
            TheProgram.Start();
            IXfeFileManager files = TheProgram.Get<IXfeFileManager>();

            // A new XFe96 assay from the kit, with three groups of eight wells, as the design screen numbers them.
            XfeAssay assay = PreferenceTests.NewAssay();
            for (int g = 0; g < 3; g++)
            {
                var group = new WellGroup { GroupName = "Group " + g, Ordinal = assay.Groups.Max(x => x.Ordinal) + 1 };
                assay.Groups.Add(group);
                foreach (var well in assay.Plate.Wells.Skip(1 + g * 8).Take(8)) well.ParentGroup = group;
            }

            files.SaveNewTemplate(assay, "Three Groups", "Tester", "Three groups", false);
            Assert.Empty(TheProgram.Dialogs.Where(d => d.Contains("Template")));
            IXfeAssayFileInfo template = Assert.Single(Templates(files), t => t.Name == "Three Groups");

            // The home screen's templates dashboard, on the XFe96.
            var dashboard = TheProgram.Get<FileNewViewModel>();
            dashboard.SelectedInstrument = dashboard.AvailableInstruments.Single(i => i.Id == AppAndInstrumentLocator.Xfe96Guid);
            Assert.True(WhileTheUiRuns(() => dashboard.AvailableTemplates.Any(t => t.FileName == template.FileName)), string.Join(", ", dashboard.AvailableTemplates.Select(t => t.Name)));

            var made = (XfeAssay)files.CreateAssayFromTemplate(template.FileName);
            Assert.Equal(assay.Groups.Select(g => g.GroupName), made.Groups.Select(g => g.GroupName));
            Assert.Equal(assay.Plate.Wells.Select(w => w.ParentGroup?.GroupName), made.Plate.Wells.Select(w => w.ParentGroup?.GroupName));

            // A template on a drive goes into the same folder.
            string drive = ContentTests.Drive();
            File.Copy(template.FileName, Path.Combine(drive, "From Drive.asyt"));
            ContentTests.InsertDrive(drive, () => Templates(files).Any(t => t.Name == "From Drive"));
        }

        private static List<IXfeAssayFileInfo> Templates(IXfeFileManager files)
        {
            List<IXfeAssayFileInfo> listed = null;
            using (var done = new ManualResetEventSlim())
            {
                Assert.True(files.GetTemplates(int.MaxValue, (list, error) => { listed = list; done.Set(); }));
                Assert.True(done.Wait(30000));
            }

            return listed;
        }

        /// <summary>Runs what the program handed to the UI thread (this thread) until the condition holds, for up to 30 s.</summary>
        internal static bool WhileTheUiRuns(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
            {
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
                Thread.Sleep(100);
            }

            return condition();
        }
    }
}
