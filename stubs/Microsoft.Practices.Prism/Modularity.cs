// Stand-in for Prism 4's modularity (Microsoft.Practices.Prism.Modularity and .MefExtensions.Modularity)
// and logging (Microsoft.Practices.Prism.Logging).
using System;
using System.ComponentModel.Composition;

namespace Microsoft.Practices.Prism.Modularity
{
    public interface IModule
    {
        void Initialize();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(string moduleName) { ModuleName = moduleName; }

        public string ModuleName { get; }
    }
}

namespace Microsoft.Practices.Prism.MefExtensions.Modularity
{
    using Microsoft.Practices.Prism.Modularity;

    /// <summary>Exports a module class as an <see cref="IModule"/> so that the composition container finds it.</summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ModuleExportAttribute : ExportAttribute
    {
        public ModuleExportAttribute(Type moduleType) : base(typeof(IModule))
        {
            // A null moduleType fails here with a NullReferenceException in this stub, unlike
            // Prism, whose constructor checks it first and throws ArgumentNullException.
            ModuleName = moduleType.Name;
            ModuleType = moduleType;
        }

        public ModuleExportAttribute(string moduleName, Type moduleType) : base(typeof(IModule))
        {
            ModuleName = moduleName;
            ModuleType = moduleType;
        }

        public string ModuleName { get; private set; }

        public Type ModuleType { get; private set; }

        public string[] DependsOnModuleNames { get; set; }
    }
}

namespace Microsoft.Practices.Prism.Logging
{
    public enum Category { Debug, Exception, Info, Warn }

    public enum Priority { None, High, Medium, Low }

    public interface ILoggerFacade
    {
        void Log(string message, Category category, Priority priority);
    }
}
