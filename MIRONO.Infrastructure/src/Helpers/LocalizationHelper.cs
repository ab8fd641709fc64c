/*
 * Resolves a UI string through the localization extension using the configured resource file as a
 * key prefix, or returns the caller's default when none is set.
 */
using WPFLocalizeExtension.Extensions;

namespace MIRONO.Infrastructure.Helpers
{
    public class LocalizationHelper
    {
        public static string GetUIString(string key, string defaultValue)
        {
            string resourceFile = XfeSettings.StringResourceFile;
            if (!string.IsNullOrWhiteSpace(resourceFile))
            {
                string value;
                // An unresolved key yields Key: plus the key, not the default.
                if (!new LocExtension(resourceFile + key).ResolveLocalizedValue(out value))
                {
                    value = "Key:" + key;
                }
                return value;
            }
            else
            {
                return defaultValue;
            }
        }
    }
}
