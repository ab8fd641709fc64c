// Test helper: under Mono, which has no PresentationCore, loads the tests' own copy of the few WPF media types
// that the domain's fields hold (tests/PresentationCore). On Windows the real assembly is found first.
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
                if (new AssemblyName(args.Name).Name != "PresentationCore") return null;
                string here = Path.GetDirectoryName(new Uri(typeof(MonoWpfTypes).Assembly.CodeBase).LocalPath);
                for (DirectoryInfo dir = new DirectoryInfo(here); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, "tests", "PresentationCore", "bin", "Release", "PresentationCore.dll");
                    if (File.Exists(candidate)) return Assembly.LoadFrom(candidate);
                }
                return null;
            };
        }
    }
}
