/*
 * Merges a resource dictionary loaded from a pack URI into the application's resources as one
 * shared MEF export, passing any load failure to ExceptionHelper instead of throwing it.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Presentation.Abstraction;

namespace MIRONO.Presentation.Controls
{
    [Export(typeof(IResourceDictionaryManager)), PartCreationPolicy(CreationPolicy.Shared)]
    public class ResourceDictionaryManager : IResourceDictionaryManager
    {
        public void AddDictionary(Uri packUri)
        {
            try
            {
                MIRONO.Infrastructure.Diagnostics.TraceHelper.WriteDebug("AddDictionary; Adding resource dictionary {0}", packUri); 
              
                // Entries in this later merged dictionary take precedence over earlier ones with
                // the same key.
                Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary(){ Source = packUri });
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

    }
}
