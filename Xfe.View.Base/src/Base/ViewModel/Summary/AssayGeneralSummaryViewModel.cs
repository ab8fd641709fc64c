/*
 * Fills an assay's blank notification list with the configured default and reports whether the
 * audit trail is on. Both values are read from the configuration service each time they are used.
 */
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.View.Base.ViewModel.Summary
{
    [Export(typeof(AssayGeneralSummaryViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class AssayGeneralSummaryViewModel : AssayGeneralSummaryViewModelBase
    {
        public AssayGeneralSummaryViewModel()
        {
            Name = "Assay General Summary";
        }

        /// <summary>
        /// Only a null, empty or whitespace-only list is replaced. A list that is already set is
        /// kept, and xfeAssay itself must not be null.
        /// </summary>
        public void FixNotificationList(IXfeAssay xfeAssay)
        {
            if (string.IsNullOrWhiteSpace(xfeAssay.NotificationList))
            {
                xfeAssay.NotificationList = ConfigurationService.Get<string>(ConfigurationSetting.DefaultNotificationList);
            }
        }

        public bool UseAuditTrail
        {
            get { return ConfigurationService.Get<bool>(ConfigurationSetting.UseAuditTrail); }
        }

    }
}
