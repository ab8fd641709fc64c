using System.Linq;
using MIRONO.Client.Domain.Assay.Protocol;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate;
using Xfe.View.Base.ViewModel.Protocol;
using Xunit;

namespace Xfe.View.Base.Tests
{
    public class AssayDesignTests
    {
        private readonly DesignProgram _program = new DesignProgram();

        [Fact]
        public void AnAssayIsDesignedWithGroupsAPlateMapAndAProtocol()
        {
            var assay = _program.NewAssay();
            var groups = _program.DesignPart<GroupsConditionsViewModel>(assay);
            var plate = _program.DesignPart<PlateMapViewModel>(assay);
            var protocol = _program.DesignPart<AssayDesignProtocolViewModel>(assay);

            groups.GroupEditor.AddGroupCommand.Execute(null);
            groups.GroupEditor.AddGroupCommand.Execute(null);
            Assert.Equal(new[] { "Group", "Group 1" }, assay.Groups.Select(g => g.GroupName));

            var map = plate.GroupEditor.PlateMap;
            plate.GroupEditor.SelectedGroup = plate.GroupEditor.Groups[1];
            map.SelectColumnCommand.Execute(1);
            Assert.Equal(8, assay.Plate.Wells.Count(w => w.ParentGroup == assay.Groups[1]));

            protocol.AddMeasurementCommand.Execute(null);
            protocol.AddInjectionCommand.Execute(null);
            Assert.Equal(new[] { typeof(CalibrationInstruction), typeof(MeasurementInstruction), typeof(InjectionInstruction) },
                assay.Protocol.Instructions.Select(i => i.GetType()));
            Assert.Equal(3, protocol.ProtocolDesignItems.Count);
        }
    }
}
