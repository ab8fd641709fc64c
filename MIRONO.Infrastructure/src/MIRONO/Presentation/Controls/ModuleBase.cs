using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Modularity;
using MIRONO.Presentation.Abstraction;

namespace MIRONO.Presentation.Controls
{
    /// <summary>
    /// Base of the view and widget modules: the shell calls LoadResources on each exported
    /// resource; a module started by Prism loads them from Initialize.
    /// </summary>
    public abstract class ModuleBase : IModule, IXfeResource
    {
        [Import(AllowDefault = true)]
        public IResourceDictionaryManager ResourceDictionaryManager { get; set; }

        public abstract void LoadResources();

        public virtual void Initialize()
        {
            LoadResources();
        }
    }
}
