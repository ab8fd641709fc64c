/*
 * Each test builds an assay from a fresh DesignProgram and drives the design view models that the
 * program's container composes: the plate map and protocol parts, the settings parts the general
 * summary imports, the summary itself and the kit module's resource loading. Results are read back
 * from the assay or from the mocks, so the assertions check what the commands wrote to the domain
 * model.
 */
using System;
using System.Linq;
using System.ComponentModel.Composition;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Abstraction;
using Moq;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate;
using Xfe.View.Base.ViewModel.Protocol;
using Xfe.View.Base.ViewModel.Summary;
using Xunit;

namespace Xfe.View.Base.Tests
{
    /// <summary>The jobs of the assay design pieces, through the parts the program composes.</summary>
    public class AssayDesignTests
    {
        /// <summary>
        /// xunit constructs the class once for each fact, so every test gets its own container,
        /// mocks and service locator setting.
        /// </summary>
        private readonly DesignProgram _program = new DesignProgram();

        [Fact]
        public void AnAssayIsDesignedWithGroupsAPlateMapAndAProtocol()
        {
            var assay = _program.NewAssay();
            var plate = _program.DesignPart<PlateMapViewModel>(assay);
            var protocol = _program.DesignPart<AssayDesignProtocolViewModel>(assay);

            // NewAssay already holds the Background group, and each AddGroupCommand appends the
            // next numbered group, which gives the three names in order.
            plate.GroupEditor.AddGroupCommand.Execute(null);
            plate.GroupEditor.AddGroupCommand.Execute(null);
            Assert.Equal(new[] { "Background", "Group 1", "Group 2" }, assay.Groups.Select(g => g.GroupName));

            var control = plate.GroupEditor.Groups.Single(g => g.GroupName == "Group 1");
            plate.GroupEditor.SelectedGroup = control;
            // With Group 1 selected, column 2 is assigned to it; columns count from 1 (see the
            // column 1 test), and with 8 rows that is 8 wells, none of them a background corner.
            plate.GroupEditor.PlateMap.SelectColumnCommand.Execute(2);
            Assert.Equal(8, assay.Plate.Wells.Count(w => w.ParentGroup == control.WellGroup));

            // NewAssay's protocol starts with the calibration and the baseline; the injection and
            // the measurement are appended after them, numbered from 1, and the first injection
            // takes port A.
            protocol.AddInjectionCommand.Execute(null);
            protocol.AddMeasurementCommand.Execute(null);
            Assert.Equal(new[] { typeof(CalibrationInstruction), typeof(MeasurementInstruction), typeof(InjectionInstruction), typeof(MeasurementInstruction) },
                assay.Protocol.Instructions.Select(i => i.GetType()));
            Assert.Equal(new[] { 1, 2, 3, 4 }, protocol.ProtocolDesignItems.Select(i => i.Position));
            Assert.Equal(PortLocations.A, ((InjectionInstruction)assay.Protocol.Instructions[2]).AssociatedPorts.Single());
        }

        [Fact]
        public void TheSummaryFindsTheNotificationAndAdvancedSettingsOfTheAssay()
        {
            var assay = _program.NewAssay();
            // The middle entry is not an address, and the assertion below shows that it is
            // dropped.
            assay.NotificationList = "lab@example.org;not an address;pi@example.org";

            // The settings parts as the general summary imports them, in their export order.
            var parts = _program.Container.GetExports<IAssaySettingPart, IExportOrderMap>().OrderBy(p => p.Metadata.ID).Select(p => p.Value).ToList();
            Assert.Equal(new[] { "Email Notification", "Advanced" }, parts.Select(p => p.Header));
            // Ordering by the ID metadata puts the notification part first, which the cast of
            // parts[0] relies on.
            parts.ForEach(p => p.Initialize(assay));

            var notifications = (NotificationSettingsViewModel)parts[0];
            Assert.Equal(new[] { "lab@example.org", "pi@example.org" }, notifications.NotificationListItems);
            Assert.True(notifications.CanModify);

            // Removing an item writes the list back to the assay, each entry followed by ';'; the
            // rejected entry is not restored.
            notifications.NotificationListItems.Remove("lab@example.org");
            Assert.Equal("pi@example.org;", assay.NotificationList);
        }

        [Fact]
        public void DisposingTheSummaryReleasesTheCommandsOfItsBase()
        {
            // The summary is not in the catalog, so it is made directly and its imports are filled
            // with SatisfyImportsOnce before Initialize.
            var summary = new AssayGeneralSummaryViewModel();
            _program.Container.SatisfyImportsOnce(summary);
            summary.Initialize(_program.NewAssay());

            summary.Dispose();
            Assert.Null(summary.PrintCommand);
        }

        [Fact]
        public void TheModuleLoadsItsViewTemplatesWhenTheShellLoadsTheResources()
        {
            // The mock is added to the container before the module is requested, so the module's
            // import finds it.
            var dictionaries = new Mock<IResourceDictionaryManager>();
            _program.Container.ComposeExportedValue(dictionaries.Object);

            // The kit module is the only IXfeResource in the catalog; LoadResources must pass the
            // view templates' pack URI to the dictionary manager.
            var module = Assert.IsType<KitModule>(_program.Container.GetExportedValues<IXfeResource>().Single());
            module.LoadResources();

            dictionaries.Verify(d => d.AddDictionary(It.Is<Uri>(u => u.OriginalString == "pack://application:,,,/Xfe.View.Base;component/ViewModelTemplates.xaml")));
        }
    }
}
