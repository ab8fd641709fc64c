using System;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Base.ViewModel.Summary
{
    /// <summary>
    /// The "Advanced" settings panel of an assay (the summary finds it by that header); the assay
    /// media screen shows it too.
    /// </summary>
    [ExportOrderMap("2")]
    [Export(typeof(IAssaySettingPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class AdvancedSettingsViewModel : AssayBaseViewModel, IAssaySettingPart
    {
        public string Header => "Advanced";

        public bool IsAvailable(Guid instrument, Guid appId) => true;
    }
}
