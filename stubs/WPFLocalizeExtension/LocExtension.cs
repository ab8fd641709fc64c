// Stand-in for WPFLocalizeExtension.Extensions.LocExtension: looks a key up in the named assembly's .resources through a ResourceManager.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows.Markup;

namespace WPFLocalizeExtension.Extensions
{
    /// <summary>
    /// Resolves a localized resource. The key is "assembly:dictionary:key" or, for the entry
    /// assembly, "dictionary:key". The dictionary is the resource file's name (for example
    /// "Strings" for Strings.resx); the lookup uses the current UI culture with the usual
    /// ResourceManager fallback.
    /// </summary>
    public class LocExtension : MarkupExtension
    {
        private static readonly ConcurrentDictionary<string, ResourceManager> Managers =
            new ConcurrentDictionary<string, ResourceManager>(StringComparer.OrdinalIgnoreCase);

        public LocExtension()
        {
        }

        public LocExtension(string key)
        {
            this.Key = key;
        }

        public string Key { get; set; }

        /// <summary>
        /// True when the key names an existing resource of type TValue; resolvedValue is then that
        /// resource, otherwise default(TValue).
        /// </summary>
        public bool ResolveLocalizedValue<TValue>(out TValue resolvedValue)
        {
            resolvedValue = default(TValue);
            string assemblyName;
            string dictionary;
            string resourceKey;
            if (!SplitKey(this.Key, out assemblyName, out dictionary, out resourceKey))
            {
                return false;
            }
            ResourceManager manager = GetResourceManager(assemblyName, dictionary);
            if (manager == null)
            {
                return false;
            }
            object value;
            try
            {
                value = manager.GetObject(resourceKey, CultureInfo.CurrentUICulture);
            }
            catch (MissingManifestResourceException)
            {
                return false;
            }
            if (value is TValue)
            {
                resolvedValue = (TValue)value;
                return true;
            }
            return false;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            object value;
            return this.ResolveLocalizedValue(out value) ? value : "Key:" + this.Key;
        }

        private static bool SplitKey(string key, out string assemblyName, out string dictionary, out string resourceKey)
        {
            assemblyName = null;
            dictionary = null;
            resourceKey = null;
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            string[] parts = key.Split(':');
            if (parts.Length == 3)
            {
                assemblyName = parts[0];
                dictionary = parts[1];
                resourceKey = parts[2];
            }
            else if (parts.Length == 2)
            {
                Assembly entry = Assembly.GetEntryAssembly();
                assemblyName = entry != null ? entry.GetName().Name : null;
                dictionary = parts[0];
                resourceKey = parts[1];
            }
            return !string.IsNullOrEmpty(assemblyName) && !string.IsNullOrEmpty(dictionary) && !string.IsNullOrEmpty(resourceKey);
        }

        private static ResourceManager GetResourceManager(string assemblyName, string dictionary)
        {
            string cacheKey = assemblyName + ":" + dictionary;
            ResourceManager manager;
            if (Managers.TryGetValue(cacheKey, out manager))
            {
                return manager;
            }
            Assembly assembly = FindAssembly(assemblyName);
            if (assembly == null)
            {
                return null;
            }
            // The neutral resources are named "<namespace>.<dictionary>.resources"; the namespace is
            // not part of the key, so the name is matched on its ending.
            string suffix = "." + dictionary + ".resources";
            string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(
                n => n.Equals(dictionary + ".resources", StringComparison.OrdinalIgnoreCase)
                  || n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                return null;
            }
            manager = new ResourceManager(resourceName.Substring(0, resourceName.Length - ".resources".Length), assembly);
            return Managers.GetOrAdd(cacheKey, manager);
        }

        private static Assembly FindAssembly(string assemblyName)
        {
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(
                a => string.Equals(a.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase));
            if (loaded != null)
            {
                return loaded;
            }
            try
            {
                return Assembly.Load(new AssemblyName(assemblyName));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
