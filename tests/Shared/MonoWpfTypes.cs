// Test helper: under Mono, which has no PresentationCore or PresentationFramework, loads the tests' own copy of the
// few WPF types that the domain's fields and the services' signatures hold (tests/PresentationCore, tests/PresentationFramework). On Windows the real assembly is found first.
using System;
using System.IO;
using System.Reflection;

namespace Xfe.Tests.Shared
{
    public static class MonoWpfTypes
    {
        private static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string name = new AssemblyName(args.Name).Name;
                if (name != "PresentationCore" && name != "PresentationFramework") return null;
                string here = Path.GetDirectoryName(new Uri(typeof(MonoWpfTypes).Assembly.CodeBase).LocalPath);
                for (DirectoryInfo dir = new DirectoryInfo(here); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, "tests", name, "bin", "Release", name + ".dll");
                    if (File.Exists(candidate)) return Assembly.LoadFrom(candidate);
                }
                return null;
            };
        }
    }
}
