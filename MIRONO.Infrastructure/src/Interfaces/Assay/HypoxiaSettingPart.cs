/*
 * Holds no state of its own and only inherits Prism's property-change notification from
 * NotificationObject.
 */
namespace MIRONO.Infrastructure.Interfaces.Assay
{
    using Microsoft.Practices.Prism.ViewModel;
    
    public class HypoxiaSettingPart : NotificationObject
    {
        public HypoxiaSettingPart()
        {
        }
    }
}
