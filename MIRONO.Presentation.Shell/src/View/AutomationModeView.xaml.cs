/*
 * Exports a shared automation-mode view to MEF as a root navigation entry for the startup region,
 * ordered by the "7" map; it only loads its markup.
 */
using System.ComponentModel.Composition;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using MIRONO.Infrastructure.Helpers;

namespace MIRONO.Presentation.Shell.View
{
    [Export(typeof(AutomationModeView))]
    [ExportOrderMap("7")]
    [Region(Regions.STARTUP)]
    [Export(typeof(IRootNavigation))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class AutomationModeView : IRootNavigation
    {
        public AutomationModeView()
        {
            InitializeComponent();
        }
    }
}
