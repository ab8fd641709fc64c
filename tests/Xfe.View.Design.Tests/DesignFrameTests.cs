/*
 * Drives the standard design frame as the shell opens it for a new assay of a kit, through a
 * DesignFrameProgram that is disposed after each test. The mocked dialog service plays the user:
 * its LaunchDialog callback fills in the save template view model and runs its commands. Templates
 * land under the program's Folder and are read back through its file service. Edits to the frame's
 * design parts go through OnUi, while saves and the close event run on the test thread. The tests
 * cover saving as a template, refusing a taken template name, keeping the assay after a failed
 * save on close, the summary's validation gate on running, and removing all groups.
 */
using System.IO;
using System.Linq;
using System.Windows;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using Moq;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate;
using Xfe.View.Base.ViewModel.Protocol;
using Xfe.View.Design.ViewModel;
using Xfe.View.Design.ViewModel.AssayDesign.Summary;
using Xunit;

namespace Xfe.View.Design.Tests
{
    /// <summary>The jobs of the standard design frame, opened as the shell opens it for a new assay of a kit.</summary>
    public class DesignFrameTests : System.IDisposable
    {
        /// <summary>
        /// xUnit calls Dispose after every fact, so each test's program and folder are released
        /// before the next test.
        /// </summary>
        private readonly DesignFrameProgram _program = new DesignFrameProgram();

        public void Dispose() => _program.Dispose();

        [Fact]
        public void AnAssayDesignedInTheFrameIsSavedAsATemplate()
        {
            // The frame has to be open before its design parts are taken, and the dialog answer
            // has to be set up before the command that launches the dialog.
            var frame = OpenNewAssay();
            DesignGroupAndProtocol();
            SaveTemplateAs("Glycolysis");

            // Off the UI thread: the file service's wait cursor needs WPF's dispatcher, which Mono does not have.
            frame.SaveAssayAsTemplateCommand.Execute(null);

            // A template is written as Templates/<name>.asyt under the program's folder.
            var file = _program.Folder + "Templates/Glycolysis.asyt";
            Assert.True(File.Exists(file));
            // The assay is now the template's: saving it again writes that file.
            Assert.Equal("Glycolysis", _program.Assay.Name);
            Assert.Equal(file, _program.Assay.AssayTemplate);
            _program.Files.Close(file);
            // The saved file is read back to confirm that the groups, the Group 1 column and the
            // protocol steps went into it.
            var saved = (MIRONO.Client.Domain.Assay.XfeAssay)_program.Files.Open(file, FileAccess.Read);
            Assert.True(saved.IsUserTemplate);
            Assert.Equal(new[] { "Background", "Group 1" }, saved.Groups.Select(g => g.GroupName));
            // Wells outside any group have a null ParentGroup, so the null check has to come
            // first.
            Assert.Equal(8, saved.Plate.Wells.Count(w => w.ParentGroup != null && w.ParentGroup.GroupName == "Group 1"));
            Assert.Equal(new[] { "Initialization", "Baseline", "Injection", "Measurement" }, saved.Protocol.Instructions.Select(i => i.InstructionName));
        }

        [Fact]
        public void SavingANewAssayAsksForATemplateNameAndATakenNameIsRefusedAndAskedAgain()
        {
            var templates = _program.Folder + "Templates/";
            // An empty file is enough to take the name Existing.
            File.WriteAllText(templates + "Existing.asyt", string.Empty);
            var frame = OpenNewAssay();
            var offered = new System.Collections.Generic.List<string>();
            // On its first launch the dialog tries Existing and is refused with a warning; the
            // frame then launches it again.
            _program.Dialogs.Setup(d => d.LaunchDialog<ISaveTemplateView>(It.IsAny<object>(), It.IsAny<Window>()))
                .Callback<object, Window>((model, owner) =>
                {
                    var dialog = (SaveTemplateViewModel)model;
                    offered.Add(dialog.Name);
                    // Cancelling on the second launch ends the exchange, so nothing is written.
                    if (offered.Count > 1)
                    {
                        dialog.CancelCommand.Execute(null);
                        return;
                    }

                    dialog.Name = "Existing";
                    dialog.SaveCommand.Execute(null);
                })
                .Returns(true);

            frame.SaveAssayCommand.Execute(null);

            _program.Dialogs.Verify(d => d.ShowWarning("Save Assay Template", It.Is<string>(m => m.StartsWith("A template already exists")), "Ok"), Times.Once);
            // Both launches offered the default name Design, not the refused one.
            Assert.Equal(new[] { "Design", "Design" }, offered);
            // Only the file that was already there remains in the folder.
            Assert.Equal(new[] { "Existing.asyt" }, Directory.GetFiles(templates).Select(Path.GetFileName));
            // The assay keeps its New template marker because no save completed.
            Assert.Equal("New", _program.Assay.AssayTemplate);
        }

        [Fact]
        public void ClosingWithASaveThatFailsKeepsTheAssayInTheFrame()
        {
            OpenNewAssay();
            // A folder where the template file would go: the file cannot be written.
            Directory.CreateDirectory(_program.Folder + "Templates/Glycolysis.asyt");
            // The close asks whether to save, and the stub answers yes, so the close attempts the
            // save.
            _program.Dialogs.Setup(d => d.WarningQuestion("Save Assay", It.IsAny<string>(), "Yes", "No", true)).Returns(true);
            SaveTemplateAs("Glycolysis");

            // Off the UI thread, as the save above.
            _program.Events.GetEvent<AssayCloseEvent>().Publish(new AssayCloseArgs(System.Guid.Empty, "Design.asyt", RibbonTabType.Design));

            // The failed write is reported once as an invalid path, and the assay stays open.
            _program.Dialogs.Verify(d => d.Show("Invalid Path", It.IsAny<string>(), MessageBoxButton.OK, MessageBoxImage.Exclamation), Times.Once);
            // The frame still holds the assay: once the folder is out of the way, the ribbon's Save saves it.
            Directory.Delete(_program.Folder + "Templates/Glycolysis.asyt");
            // The ribbon's Save finds the frame by the same file name that the close event used.
            _program.Events.GetEvent<DesignTabButtonClickEvent>().Publish(new DesignTabButtonClick(0, "Design.asyt", DesignTabButtonEventType.Save));
            Assert.True(File.Exists(_program.Folder + "Templates/Glycolysis.asyt"));
        }

        [Fact]
        public void TheReviewRefusesToRunAProtocolThatFailsValidation()
        {
            // A connected instrument is reported so that the first CanExecute check can come out
            // true.
            _program.Proxy.SetupGet(p => p.IsConnectedToInstrument).Returns(true);
            OpenNewAssay();
            var protocol = DesignGroupAndProtocol();
            var summary = _program.DesignPart<AssayDesignSummaryViewModel>();
            Assert.True(_program.OnUi(() => summary.RunAssayCommand.CanExecute(null)));

            // Without its measurements the protocol measures nothing.
            _program.OnUi(() =>
            {
                // ToList takes a copy, because the removals change ProtocolDesignItems while it is
                // being walked. Position 1, the calibration, is kept.
                foreach (var step in protocol.ProtocolDesignItems.Where(i => i.Position > 1).ToList())
                {
                    protocol.ExecuteRemoveProtocolItem(step);
                }
            });

            Assert.False(_program.OnUi(() => summary.RunAssayCommand.CanExecute(null)));
            // ErrorMessages names the rule that failed.
            Assert.Contains("No measurements in protocol instructions", summary.ErrorMessages);
            Assert.False(summary.IsAllSet);
        }

        [Fact]
        public void RemovingAllGroupsKeepsTheBackgroundAndEmptiesTheGroupList()
        {
            OpenNewAssay();
            var editor = _program.DesignPart<PlateMapViewModel>().GroupEditor;
            // Removing all groups asks this question first; the stub answers yes.
            _program.Dialogs.Setup(d => d.Question("Are you sure?", It.IsAny<string>(), "Yes", "No")).Returns(true);

            // The names are copied into a list inside the UI call, so they are read before
            // returning to the test thread.
            var groups = _program.OnUi(() =>
            {
                editor.AddGroupCommand.Execute(null);
                editor.AddGroupCommand.Execute(null);
                editor.RemoveAllGroupsCommand.Execute(null);
                return editor.Groups.Select(g => g.GroupName).ToList();
            });

            Assert.Equal(new[] { "Background" }, groups);
            Assert.Equal(new[] { "Background" }, _program.Assay.Groups.Select(g => g.GroupName));
        }

        /// <summary>The save template dialog answered with the name and Save.</summary>
        private void SaveTemplateAs(string name)
        {
            _program.Dialogs.Setup(d => d.LaunchDialog<ISaveTemplateView>(It.IsAny<object>(), It.IsAny<Window>()))
                .Callback<object, Window>((model, owner) =>
                {
                    // The dialog's view model is passed to the callback as the model argument.
                    var dialog = (SaveTemplateViewModel)model;
                    dialog.Name = name;
                    dialog.SaveCommand.Execute(null);
                })
                .Returns(true);
        }

        /// <summary>
        /// The standard frame view is opened in the workspace region with a creation request for
        /// the kit's Id, which makes it a new assay of that kit.
        /// </summary>
        private DesignFrameViewModelBase OpenNewAssay() =>
            _program.Open<IDesignFrameViewModel, DesignFrameViewModelBase>(typeof(IStandardDesignFrameView), Regions.WorkspaceRegion,
                _program.CreateRequest(_program.Kit.Object.Id));

        /// <summary>Through the frame's design parts: a group on the plate's second column, and an injection followed by a measurement.</summary>
        private AssayDesignProtocolViewModel DesignGroupAndProtocol()
        {
            // The parts come from the frame that is already open, so this only works after
            // OpenNewAssay.
            var plate = _program.DesignPart<PlateMapViewModel>();
            var protocol = _program.DesignPart<AssayDesignProtocolViewModel>();
            _program.OnUi(() =>
            {
                // Group 1 gets the plate's second column. The injection and measurement then
                // follow the new protocol's initialization and baseline.
                plate.GroupEditor.AddGroupCommand.Execute(null);
                plate.GroupEditor.SelectedGroup = plate.GroupEditor.Groups.Single(g => g.GroupName == "Group 1");
                plate.GroupEditor.PlateMap.SelectColumnCommand.Execute(2);
                protocol.AddInjectionCommand.Execute(null);
                protocol.AddMeasurementCommand.Execute(null);
            });
            return protocol;
        }
    }
}
