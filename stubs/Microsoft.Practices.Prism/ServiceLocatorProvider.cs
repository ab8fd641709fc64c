// Part of the Prism 4 stand-in: looks a view up through CommonServiceLocator when one is set.
using System;
using CommonServiceLocator;

namespace Microsoft.Practices.Prism.Regions
{
    internal static class ServiceLocatorProvider
    {
        internal static object TryGetInstance(Type type)
        {
            try { return ServiceLocator.IsLocationProviderSet ? ServiceLocator.Current.GetInstance(type) : null; }
            catch (ActivationException) { return null; }
        }

        internal static object TryGetInstance(string name)
        {
            try { return ServiceLocator.IsLocationProviderSet ? ServiceLocator.Current.GetInstance(typeof(object), name) : null; }
            catch (ActivationException) { return null; }
        }
    }
}
