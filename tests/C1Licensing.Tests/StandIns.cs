using System;
using System.IO;
using System.Reflection;

namespace C1Licensing.Tests
{
    /// <summary>
    /// Paths of the licence tool stand-ins in stubs/, as the solution builds them.
    /// </summary>
    internal static class StandIns
    {
        public static readonly string Root = FindRoot();

        public static readonly string Sa3Client = Path.Combine(Root, "stubs", "sa3client", "bin",
            typeof(StandIns).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration, "net10.0", "sa3client");

        public static readonly string Sa2Tool = Path.Combine(Root, "stubs", "sa2", "sa2tool");

        private static string FindRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // If no ancestor holds Security.slnx, Parent eventually returns null and reading
            // FullName throws.
            while (!File.Exists(Path.Combine(directory.FullName, "Security.slnx")))
            {
                directory = directory.Parent;
            }
            return directory.FullName;
        }
    }
}
