// Test helper: the program's catalog as its start reads it, part by part, for Mono runs where WPF does not load.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MIRONO.Infrastructure.Helpers;
using Mono.Cecil;

namespace MIRONO.Presentation.Shell.Tests
{
    /// <summary>One part of the catalog: its type, the contracts it exports and those it imports exactly once.</summary>
    internal sealed class CatalogPart
    {
        public string Assembly;
        public string Type;
        public bool ReadByMef;
        public List<string> Exports = new List<string>();
        public List<string> Imports = new List<string>();
    }

    /// <summary>
    /// The files of the start's catalog (CompositionInitializer.GetCatalog: the program's folder, *.dll and *.exe),
    /// read as MEF reads them, one type at a time: under Mono a type that names a WPF type the tests' copies lack does
    /// not load, and MEF's reading of its assembly stops there. The parts MEF can't read are read from the metadata
    /// (their exports and imports as MEF would make them), and why they don't load is kept.
    /// </summary>
    internal sealed class ProgramCatalog
    {
        public readonly List<CatalogPart> Parts = new List<CatalogPart>();

        /// <summary>Per assembly file, the WPF types (or the errors) that keep some of its parts from loading under Mono.</summary>
        public readonly SortedDictionary<string, SortedSet<string>> NotLoaded = new SortedDictionary<string, SortedSet<string>>();

        /// <summary>The assembly files the catalog holds.</summary>
        public readonly List<string> Files = new List<string>();

        public ProgramCatalog()
        {
            Xfe.Tests.Shared.MonoWpfTypes.Register();
            foreach (DirectoryCatalog directory in CompositionInitializer.GetCatalog().Catalogs.OfType<DirectoryCatalog>())
            {
                foreach (string file in directory.LoadedFiles)
                {
                    Read(file);
                }
            }
        }

        private void Read(string file)
        {
            string name = Path.GetFileName(file);
            Files.Add(name);
            Assembly assembly = Assembly.LoadFrom(file);
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
                foreach (Exception loader in ex.LoaderExceptions) NotLoad(name, loader);
            }

            var read = new HashSet<string>();
            foreach (Type type in types)
            {
                try
                {
                    foreach (ComposablePartDefinition definition in new TypeCatalog(type).Parts)
                    {
                        var part = new CatalogPart { Assembly = name, Type = type.FullName, ReadByMef = true };
                        part.Exports.AddRange(definition.ExportDefinitions.Select(e => e.ContractName));
                        part.Imports.AddRange(definition.ImportDefinitions.OfType<ContractBasedImportDefinition>()
                            .Where(i => i.Cardinality == ImportCardinality.ExactlyOne).Select(i => i.ContractName));
                        Parts.Add(part);
                    }
                    read.Add(type.FullName);
                }
                catch (TypeLoadException ex)
                {
                    NotLoad(name, ex);
                }
            }

            using (ModuleDefinition module = ModuleDefinition.ReadModule(file))
            {
                foreach (TypeDefinition type in module.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !read.Contains(t.FullName.Replace('/', '+'))))
                {
                    var part = new CatalogPart { Assembly = name, Type = type.FullName };
                    part.Exports.AddRange(type.CustomAttributes.Select(a => ExportOf(type, a)).Where(c => c != null));
                    if (part.Exports.Count == 0) continue;
                    part.Imports.AddRange(type.Properties.Select(p => ImportOf(p.PropertyType, p.CustomAttributes, false))
                        .Concat(type.Fields.Select(f => ImportOf(f.FieldType, f.CustomAttributes, false)))
                        .Concat(type.Methods.Where(m => m.IsConstructor && m.CustomAttributes.Any(a => a.AttributeType.Name == "ImportingConstructorAttribute"))
                            .SelectMany(c => c.Parameters).Select(p => ImportOf(p.ParameterType, p.CustomAttributes, true)))
                        .Where(c => c != null));
                    Parts.Add(part);
                }
            }
        }

        private void NotLoad(string file, Exception ex)
        {
            if (!NotLoaded.TryGetValue(file, out SortedSet<string> reasons)) NotLoaded[file] = reasons = new SortedSet<string>();
            Match missing = Regex.Match(ex.Message, @"expected class '([^']+)' in assembly '([^,]+)");
            reasons.Add(missing.Success ? missing.Groups[2].Value + ": " + missing.Groups[1].Value : Regex.Replace(ex.Message.Split('\n')[0], " assembly:.*", string.Empty));
        }

        /// <summary>MEF's contract name of a type: its full name with nested types joined by '.' and generic arguments in parentheses.</summary>
        private static string ContractOf(TypeReference type)
        {
            string name = Regex.Replace(type.GetElementType().FullName, "`[0-9]+", string.Empty).Replace('/', '.');
            return type is GenericInstanceType generic ? name + "(" + string.Join(",", generic.GenericArguments.Select(ContractOf)) + ")" : name;
        }

        /// <summary>The contract an attribute of the type exports; the export attributes the parts derive (module, region, ...) are made as MEF makes them.</summary>
        private static string ExportOf(TypeDefinition type, CustomAttribute attribute)
        {
            string name = attribute.AttributeType.Name;
            if (name == "ExportAttribute" || name == "InheritedExportAttribute")
            {
                object first = attribute.ConstructorArguments.Select(a => a.Value).FirstOrDefault();
                return first as string ?? (first is TypeReference contract ? ContractOf(contract) : ContractOf(type));
            }

            Type attributeType = ReflectionType(attribute.AttributeType);
            if (attributeType == null || !typeof(ExportAttribute).IsAssignableFrom(attributeType)) return null;
            ConstructorInfo constructor = attributeType.GetConstructors().First(c => c.GetParameters().Length == attribute.ConstructorArguments.Count);
            object[] values = attribute.ConstructorArguments.Zip(constructor.GetParameters(), (a, p) =>
                a.Value is TypeReference t ? ReflectionType(t) : p.ParameterType.IsEnum ? Enum.ToObject(p.ParameterType, a.Value) : a.Value).ToArray();
            var export = (ExportAttribute)constructor.Invoke(values);
            return export.ContractName ?? AttributedModelServices.GetContractName(export.ContractType);
        }

        private static Type ReflectionType(TypeReference type)
        {
            string assembly = type.Scope is AssemblyNameReference reference ? reference.Name : type.Module.Assembly.Name.Name;
            try
            {
                return Type.GetType(type.FullName.Replace('/', '+') + ", " + assembly, false);
            }
            catch (TypeLoadException)
            {
                return null;
            }
        }

        /// <summary>The contract an [Import] (or an importing constructor's parameter) takes exactly once; null for none, a many or a default-allowed import.</summary>
        private static string ImportOf(TypeReference type, IEnumerable<CustomAttribute> attributes, bool parameter)
        {
            CustomAttribute import = attributes.FirstOrDefault(a => a.AttributeType.Name == "ImportAttribute");
            if (attributes.Any(a => a.AttributeType.Name == "ImportManyAttribute") || (import == null && !parameter)) return null;
            if (import != null && import.Properties.Any(p => p.Name == "AllowDefault" && (bool)p.Argument.Value)) return null;
            object first = import?.ConstructorArguments.Select(a => a.Value).FirstOrDefault();
            if (first is string contractName) return contractName;
            if (first is TypeReference contractType) return ContractOf(contractType);
            if (type is GenericInstanceType lazy && (lazy.ElementType.Name.StartsWith("Lazy`") || lazy.ElementType.Name.StartsWith("ExportFactory`")))
                type = lazy.GenericArguments[0];
            return ContractOf(type);
        }
    }
}
