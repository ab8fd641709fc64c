/*
 * A WPF ResourceDictionary that loads each Source URI once per process. The first instance given a
 * URI loads it and registers itself in a static cache, and later instances merge that cached
 * instance instead of loading the source again.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Xfe.Mini.Style
{
    public class SharedResourceDictionary : ResourceDictionary
    {
        /// <summary>
        /// This cache is static and never cleared, and it is keyed by the assigned Uri value.
        /// </summary>
        public static Dictionary<Uri, ResourceDictionary> _sharedDictionaries =
            new Dictionary<Uri, ResourceDictionary>();

        private Uri _sourceUri;

        /// <summary>
        /// The new keyword hides ResourceDictionary.Source. Code that reaches this object through a
        /// ResourceDictionary reference calls the base property and bypasses the cache.
        /// </summary>
        public new Uri Source
        {
            get
            {
                return _sourceUri;
            }

            set
            {
                _sourceUri = value;
                // A null value makes ContainsKey throw ArgumentNullException.
                if (!_sharedDictionaries.ContainsKey(value))
                {
                    base.Source = value;
                    _sharedDictionaries.Add(value, this);
                }
                else
                {
                    // Merging shares the first dictionary's resources, and base.Source is never
                    // set on this instance.
                    MergedDictionaries.Add(_sharedDictionaries[value]);
                }
            }
        }
    }
}
