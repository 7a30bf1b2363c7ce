using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace C1Licensing.Tests
{
    /// <summary>
    /// Points SA3_LIC_PATH at a temp folder before FileHelper reads it, so the SA3 store the
    /// tests write to is their own.
    /// </summary>
    internal static class Sa3LicenseStore
    {
        public static readonly string Root = NewTempFolder();

        [ModuleInitializer]
        internal static void PointSa3LicPathAtRoot()
        {
            Environment.SetEnvironmentVariable("SA3_LIC_PATH", Root);
        }

        public static string NewTempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "c1lic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
