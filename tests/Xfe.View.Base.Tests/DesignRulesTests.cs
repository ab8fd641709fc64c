/*
 * Each test runs on a new assay from DesignProgram and checks a rule of the assay design: how
 * plate map selections assign wells among groups and spare locked ones, how group generation
 * combines conditions, how duplicate condition names, the instrument's time limit and the four
 * ports restrict edits, and how protocol steps and cycle commands are reordered, duplicated,
 * removed and renumbered. Refusals are checked through the warnings on the mocked dialog service
 * and through the assay being left as it was.
 */
using System;
using System.Linq;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Events;
using Moq;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.BioMaterial;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups;
using Xfe.View.Base.ViewModel.Protocol;
using Xfe.View.Design.ViewModel.AssayDesign.Protocol;
using Xunit;

namespace Xfe.View.Base.Tests
{
    /// <summary>The rules the assay design rests on: which wells a group takes, which groups conditions make, which protocols pass.</summary>
    public class DesignRulesTests
    {
        private readonly DesignProgram _program = new DesignProgram();

        [Fact]
        public void APlateMapSelectionJoinsTheActiveGroupLeavesItWhenAlreadyInAndSparesLockedWells()
        {
            var assay = _program.NewAssay();
            var editor = _program.DesignPart<PlateMapViewModel>(assay).GroupEditor;
            editor.AddGroupCommand.Execute(null);
            editor.AddGroupCommand.Execute(null);
            var group1 = editor.Groups.Single(g => g.GroupName == "Group 1");
            var group2 = editor.Groups.Single(g => g.GroupName == "Group 2");
            var map = editor.PlateMap;

            // B01 is put in Group 2 first and Group 2 is then locked, so the column selection
            // below must leave B01 alone.
            editor.SelectedGroup = group2;
            map.SelectWellCommand.Execute(map.Wells.Single(w => w.WellText == "B01"));
            assay.Groups.Single(g => g.GroupName == "Group 2").IsLocked = true;

            editor.SelectedGroup = group1;
            // Column 1 holds wells A01 to H01. Every one of them except the locked B01 goes to
            // Group 1, including the corners A01 and H01 that NewAssay set as background.
            map.SelectColumnCommand.Execute(1);
            Assert.Equal(new[] { "A01", "C01", "D01", "E01", "F01", "G01", "H01" },
                map.Wells.Where(w => w.Group == group1.WellGroup).Select(w => w.WellText));
            Assert.Same(group2.WellGroup, map.Wells.Single(w => w.WellText == "B01").Group);

            // Selecting the same column again, when its unlocked wells already belong to Group 1,
            // takes them all out of it. Plate.Wells[12] is B01 (row 1 × 12 columns + column 0),
            // and it stays in Group 2.
            map.SelectColumnCommand.Execute(1);
            Assert.DoesNotContain(assay.Plate.Wells, w => w.ParentGroup == group1.WellGroup);
            Assert.Same(group2.WellGroup, assay.Plate.Wells[12].ParentGroup);
        }

        [Fact]
        public void GeneratingGroupsMakesOneGroupForEachCombinationOfConditionsAndKeepsTheBackground()
        {
            var assay = _program.NewAssay();
            // 2 cell types × 3 media give the 6 combinations expected below.
            assay.AssayStrategies.BioMaterialStrategy.Conditions.Add(new BioMaterialCondition { ConditionName = "HeLa" });
            assay.AssayStrategies.BioMaterialStrategy.Conditions.Add(new BioMaterialCondition { ConditionName = "A549" });
            foreach (var medium in new[] { "DMEM", "RPMI", "XF" })
            {
                assay.AssayStrategies.RunningMediaStrategy.Conditions.Add(new RunningMediaCondition { ConditionName = medium });
            }
            // The group editor of the group definitions step, as that step makes it.
            var editor = new AssayGroupsViewModel(assay) { IsUsedInConditions = true };

            // Generation is requested by event, keyed by the assay's Guid.
            _program.Events.GetEvent<RequestGenerateGroupsEvent>().Publish(assay.Guid);

            var generated = assay.Groups.Where(g => !g.IsBackground).Select(g => g.BioMaterialCondition.ConditionName + "/" + g.RunningMediaCondition.ConditionName);
            // Groups come out cell type first, each with every medium in the order the conditions
            // were added. The four background wells remain, and the editor lists the 6 generated
            // groups plus Background, which makes 7.
            Assert.Equal(new[] { "HeLa/DMEM", "HeLa/RPMI", "HeLa/XF", "A549/DMEM", "A549/RPMI", "A549/XF" }, generated);
            Assert.Equal(4, assay.Plate.Wells.Count(w => w.IsBackground));
            Assert.Equal(7, editor.Groups.Count);
        }

        [Fact]
        public void AGroupImportedLockedStaysLockedWhenGroupsAreGenerated()
        {
            var assay = _program.NewAssay();
            // CreateImportedGroup with isLocked set adds a locked group, as an import would.
            new AssayGroupsViewModel(assay) { IsUsedInConditions = true }.CreateImportedGroup("Dose 1", null, null, null, null, null, isLocked: true);

            _program.Events.GetEvent<RequestGenerateGroupsEvent>().Publish(assay.Guid);

            Assert.True(assay.Groups.Single(g => g.GroupName == "Dose 1").IsLocked);
        }

        [Fact]
        public void RenamingAConditionToANameInUseIsRefused()
        {
            var assay = _program.NewAssay();
            var cells = new BioMaterialStrategyViewModel(assay, assay.AssayStrategies.BioMaterialStrategy);
            // AddCondition names the new conditions Cell Type 1 and Cell Type 2.
            cells.AddCondition();
            cells.AddCondition();

            // The second condition is given the first one's name; the rename is refused with one
            // Name in Use warning, and both names stay as they were.
            cells.Conditions[1].ConditionName = "Cell Type 1";

            Assert.Equal(new[] { "Cell Type 1", "Cell Type 2" }, assay.AssayStrategies.BioMaterialStrategy.Conditions.Select(c => c.ConditionName));
            _program.Dialogs.Verify(d => d.ShowWarning("Name in Use", It.IsAny<string>(), "Ok"), Times.Once);
        }

        [Fact]
        public void AStepThatTakesTheProtocolPastTheInstrumentsTimeLimitIsRefused()
        {
            // The limit is lowered to 1 hour, that is 60 minutes, before the assay and the
            // protocol part are made.
            _program.Instrument.SetupGet(i => i.AssayDurationLimitInHours).Returns(1);
            // 9 minutes of calibration and 18 of baseline: each measurement adds 18 more.
            var assay = _program.NewAssay();
            var protocol = _program.DesignPart<AssayDesignProtocolViewModel>(assay);

            // The first measurement makes 27 + 18 = 45 minutes, within 60. The second would make
            // 63, so it is refused with one warning and the protocol keeps three instructions.
            protocol.AddMeasurementCommand.Execute(null);
            protocol.AddMeasurementCommand.Execute(null);
            Assert.Equal(3, assay.Protocol.Instructions.Count);
            _program.Dialogs.Verify(d => d.ShowWarning("Assay Error", It.IsAny<string>(), "Ok"), Times.Once);

            var added = Assert.IsType<MeasureInstructionViewModel>(protocol.ProtocolDesignItems[2]);
            // Each cycle takes 6 minutes (3 mix, 0 wait, 3 measure), so 5 cycles make 9 + 18 + 30
            // = 57 minutes. 6 cycles would make 63, so that change is refused, the count stays at
            // 5 and a second warning is shown.
            added.MeasurementCycleCount = 5;
            added.MeasurementCycleCount = 6;
            Assert.Equal(5, added.MeasurementCycleCount);
            Assert.Equal(TimeSpan.FromMinutes(57), protocol.TotalProtocolTime);
            _program.Dialogs.Verify(d => d.ShowWarning("Assay Error", It.IsAny<string>(), "Ok"), Times.Exactly(2));
        }

        [Fact]
        public void AnInjectionTakesAFreePortAndIsRefusedWhenEveryPortIsInjected()
        {
            var assay = _program.NewAssay();
            var protocol = _program.DesignPart<AssayDesignProtocolViewModel>(assay);

            // The four injections take ports A to D in order. The fifth finds no free port, adds
            // nothing and raises the one warning.
            for (var i = 0; i < 5; i++)
            {
                protocol.AddInjectionCommand.Execute(null);
            }

            Assert.True(new[] { PortLocations.A, PortLocations.B, PortLocations.C, PortLocations.D }
                .SequenceEqual(assay.Protocol.Instructions.OfType<InjectionInstruction>().Select(i => i.AssociatedPorts.Single())));
            _program.Dialogs.Verify(d => d.ShowWarning("Assay Error", "Every port is already injected by a step of the protocol.", "Ok"), Times.Once);
        }

        [Fact]
        public void StepsAreMovedDuplicatedAndRemovedWhileTheCalibrationStaysFirst()
        {
            var assay = _program.NewAssay();
            var protocol = _program.DesignPart<AssayDesignProtocolViewModel>(assay);
            protocol.AddInjectionCommand.Execute(null);

            // Counting positions from 1, the first call moves the injection from 3 to 2. The
            // second call would put it before the calibration and leaves the order as it was.
            protocol.Reorder(3, 2);
            protocol.Reorder(2, 1);
            Assert.Equal(new[] { "Initialization", "Injection", "Baseline" }, assay.Protocol.Instructions.Select(i => i.InstructionName));

            // The duplicate is inserted right after the injection, at index 2, with the same name
            // but no port.
            protocol.ExecuteDuplicateInstruction(protocol.ProtocolDesignItems[1]);
            var copy = (InjectionInstruction)assay.Protocol.Instructions[2];
            Assert.Equal("Injection", copy.InstructionName);
            Assert.Empty(copy.AssociatedPorts);

            // Removing item 0, the calibration, is refused. Removing item 1 takes out the original
            // injection and leaves the port-less copy, and positions are renumbered 1 to 3.
            protocol.ExecuteRemoveProtocolItem(protocol.ProtocolDesignItems[0]);
            protocol.ExecuteRemoveProtocolItem(protocol.ProtocolDesignItems[1]);
            Assert.Equal(new[] { "Initialization", "Injection", "Baseline" }, assay.Protocol.Instructions.Select(i => i.InstructionName));
            Assert.Equal(new[] { 1, 2, 3 }, assay.Protocol.Instructions.Select(i => i.Position));
            Assert.Empty(((InjectionInstruction)assay.Protocol.Instructions[1]).AssociatedPorts);
        }

        [Fact]
        public void RemovingAMiddleCommandOfACycleNumbersTheRestWithoutAGap()
        {
            var assay = _program.NewAssay();
            AssayHelper.AddCustomCycleInstruction(assay, "Cycle", false);
            var cycle = _program.DesignPart<AssayDesignProtocolViewModel>(assay).ProtocolDesignItems.OfType<CustomInstructionViewModel>().Single();
            // The cycle gets Mix, Wait, Mix and Wait at index positions 1 to 4, and the removal
            // question is answered yes.
            cycle.AddMixCommand.Execute(null);
            cycle.AddWaitCommand.Execute(null);
            cycle.AddMixCommand.Execute(null);
            cycle.AddWaitCommand.Execute(null);
            _program.Dialogs.Setup(d => d.Question("Are you sure?", It.IsAny<string>(), "Yes", "No")).Returns(true);

            // Commands[1] is the first Wait. Removing it leaves Mix, Mix, Wait renumbered 1, 2, 3
            // with no gap.
            cycle.SelectedCommand = cycle.Commands[1];
            cycle.RemoveItemCommand.Execute(null);

            // The commands are ordered by IndexPosition because both assertions read them in that
            // order.
            var commands = ((CustomCycleInstruction)cycle.Instruction).InstrumentCommands.OrderBy(c => c.IndexPosition);
            Assert.Equal(new[] { 1, 2, 3 }, commands.Select(c => c.IndexPosition));
            Assert.Equal(new[] { "MixCommand", "MixCommand", "WaitCommand" }, commands.Select(c => c.GetType().Name));
        }

        [Fact]
        public void ACopiedCycleRemovesTheCommandThatIsSelected()
        {
            var assay = _program.NewAssay();
            AssayHelper.AddCustomCycleInstruction(assay, "Cycle", false);
            var protocol = _program.DesignPart<AssayDesignProtocolViewModel>(assay);
            var cycle = protocol.ProtocolDesignItems.OfType<CustomInstructionViewModel>().Single();
            cycle.AddMixCommand.Execute(null);
            cycle.AddWaitCommand.Execute(null);
            // The duplicate is taken as the last cycle item, and the removal question is answered
            // yes.
            protocol.ExecuteDuplicateInstruction(cycle);
            var copy = protocol.ProtocolDesignItems.OfType<CustomInstructionViewModel>().Last();
            _program.Dialogs.Setup(d => d.Question("Are you sure?", It.IsAny<string>(), "Yes", "No")).Returns(true);

            // Removing the copy's selected Wait acts on the copy's own instruction, which is left
            // with only its Mix.
            copy.SelectedCommand = copy.Commands[1];
            copy.RemoveItemCommand.Execute(null);

            Assert.Equal(new[] { "MixCommand" }, ((CustomCycleInstruction)copy.Instruction).InstrumentCommands.Select(c => c.GetType().Name));
        }
    }
}
