/*
 * Exposes a shared what's-new application part whose hide flag is raised to bindings and written
 * to a configuration setting chosen by whether the app runs on the device.
 */
using System.ComponentModel.Composition;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;

namespace MIRONO.Presentation.Shell.ViewModel
{
    [Export(typeof(IWhatsNewApplication))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [ExportOrderMap("0")]
    public class WhatsNewViewModel : ViewModelBase, IWhatsNewApplication
    {
        public WhatsNewViewModel()
        {
            this.Name = "Whats New";
        }
        private bool _hideWhatsNew;

        /// <summary>
        /// Gets or sets whether the what's new view is hidden; the choice is stored in the configuration.
        /// </summary>
        public bool HideWhatsNew
        {
            get => this._hideWhatsNew;

            set
            {
                // Returning on an unchanged value skips both the change notification and the
                // configuration write.
                if (this._hideWhatsNew == value) return;
                this._hideWhatsNew = value;
                this.RaisePropertyChanged(() => this.HideWhatsNew);
                // Device and desktop runs use separate settings, so hiding the view on one leaves
                // the other's stored choice alone.
                var setting = XfeSettings.IsRunningOnDevice ? ConfigurationSetting.HideWhatsNewOnDevice : ConfigurationSetting.HideWhatsNew;
                this.ConfigurationService.Set(setting, this._hideWhatsNew.ToString(), "");
            }
        }
    }
}
