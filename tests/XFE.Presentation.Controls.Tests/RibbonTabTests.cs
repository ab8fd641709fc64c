/*
 * Verifies that an analysis ribbon tab keeps Export and Send to Summary disabled when the mocked
 * security service denies those two permissions while granting every other.
 */
using System;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Events;
using MIRONO.Presentation.Controls.RibbonComponents;
using Moq;
using Xunit;

namespace XFE.Presentation.Controls.Tests
{
    public class RibbonTabTests
    {
        private readonly ControlsProgram _program = new ControlsProgram();

        [Fact]
        public void AnAnalysisViewKeepsExportAndSendToSummaryOffForAUserWithoutThoseRights()
        {
            // The catch-all grant comes first, because Moq uses the latest matching setup, which
            // lets the two specific denials override it.
            _program.Security.Setup(s => s.CanDo(It.IsAny<Permission>())).Returns(true);
            _program.Security.Setup(s => s.CanDo(Permission.ExportAssay)).Returns(false);
            _program.Security.Setup(s => s.CanDo(Permission.SendAssayToSummary)).Returns(false);
            var tab = new RibbonTabItemViewModel("Assay", Guid.NewGuid(), RibbonTabType.Analysis, DateTime.Now, "", false);

            // The enabled states are computed on this call, made here with a fresh id.
            tab.UpdateRibbonButtonEnabledState(Guid.NewGuid());

            Assert.False(tab.IsExportEnabled);
            Assert.False(tab.IsSendToSummaryEnabled);
        }
    }
}
