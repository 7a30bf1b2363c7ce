/*
 * Writes diagnostic license logs as timestamped text files in a folder looked up once through
 * FileHelper.GetLogFolder. IsEnabled must run before either writer, because both writers read the
 * cached logFolder directly and do nothing while it is still null or empty. The design-time writer
 * records the product, the feature and the product's licenses. The run-time writer records the
 * loaded licenses, a Base32-encoded stack trace, and every assembly in the current AppDomain with
 * its modules and license-related resources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal static class SA3Log
    {
        /// <summary>
        /// Null means not looked up yet and empty means logging is off. Only IsEnabled assigns it
        /// here, and the writers only read it.
        /// </summary>
        internal static string logFolder;

        /// <summary>
        /// The folder is looked up once and cached. An empty result is cached too, so logging stays
        /// off without a second lookup.
        /// </summary>
        internal static bool IsEnabled()
        {
            if (logFolder == null)
            {
                logFolder = FileHelper.GetLogFolder();
            }

            return !string.IsNullOrEmpty(logFolder);
        }

        /// <summary>
        /// productDescriptor is dereferenced without a null check, so callers must pass one. The
        /// file holds machine, product, feature and, when present, the product data and its
        /// licenses.
        /// </summary>
        internal static void WriteDesignTimeLog(string feature, ProductDescriptor productDescriptor, Product product)
        {
            if (string.IsNullOrEmpty(logFolder))
                return;

            // The file name has ten-thousandths of a second precision; two logs within the same
            // tick overwrite each other because CreateText truncates.
            var path = Path.Combine(logFolder, string.Format("{0:yyMMddHHmmssffff}.log", DateTime.Now));
            using (var sw = File.CreateText(path))
            {
                sw.WriteLine(string.Format("Machine: {0}", Environment.MachineName));

                sw.WriteLine(string.Format("Product: {0}, {1}, {2}", productDescriptor.Code, productDescriptor.Guid, productDescriptor.Version));

                sw.WriteLine(string.Format("Feature: {0}", feature));

                // With a null product the log ends after the three header lines.
                if (product != null)
                {
                    sw.WriteLine("Data:");
                    sw.WriteLine(product.Data.NativeData);

                    // Each license takes one line. A null NativeData becomes an empty string
                    // before it goes to Crypto.ToBase64, so that call never gets null.
                    foreach (var license in product.Licenses)
                    {
                        sw.WriteLine(string.Format("{0}, State={1}, Trial={2}, Expired={3}, Native={4}",
                            license.DisplayName, license.State, license.Trial, license.ExpiredDate, Crypto.ToBase64(license.NativeData ?? string.Empty)));
                    }
                }
            }
        }

        /// <summary>
        /// licenses is enumerated directly and must not be null. Sections are split by 80-dash
        /// lines in a fixed order: header, loaded licenses, stack trace, then assemblies.
        /// </summary>
        internal static void WriteRunTimeLog(string code, string feature, List<SA3ComponentLicense> licenses)
        {
            if (string.IsNullOrEmpty(logFolder))
                return;

            var path = Path.Combine(logFolder, string.Format("{0:yyMMddHHmmssffff}.log", DateTime.Now));
            using (var sw = File.CreateText(path))
            {
                sw.WriteLine(string.Format("Product: {0}, {1}", code, feature));
                // GetEntryAssembly can return null, for example under unmanaged hosts, and
                // GetAssemblyName turns that into "[null]".
                sw.WriteLine(string.Format("Entry Assembly: {0}", GetAssemblyName(Assembly.GetEntryAssembly())));
                // These names are taken from inside the logger, so they may show logging frames
                // rather than the licensing caller.
                sw.WriteLine(string.Format("Calling Assembly: {0}", GetAssemblyName(Assembly.GetCallingAssembly())));
                sw.WriteLine(string.Format("Executing Assembly: {0}", GetAssemblyName(Assembly.GetExecutingAssembly())));

                sw.WriteLine(new string('-', 80));
                sw.WriteLine("Loaded Licenses");
                foreach (var license in licenses)
                {
                    sw.WriteLine(string.Format("{0}, State={1}, Trial={2}, Expired={3}, Native={4}",
                        license.DisplayName, license.State, license.Trial, license.ExpiredDate, Crypto.ToBase64(license.NativeData ?? string.Empty)));
                }

                sw.WriteLine(new string('-', 80));
                WriteStackTrace(sw);

                sw.WriteLine(new string('-', 80));
                // Each assembly is written inside its own try block, so an assembly that throws
                // halfway leaves a partial entry and the loop moves on to the next one.
                var asms = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var asm in asms)
                {
                    WriteAssembly(sw, asm);
                }
            }
        }

        private static void WriteStackTrace(StreamWriter sw)
        {
            try
            {
                // Skips the first 7 frames so the trace starts near the code that asked for the
                // license.
                var st = new StackTrace(7);
                // Any exception while walking frames is caught below and written into the same
                // file, so the log is still completed and closed.
                foreach (var frame in st.GetFrames())
                {
                    var method = frame.GetMethod();
                    if (method != null)
                    {
                        // Frames are written Base32-encoded rather than as plain text.
                        sw.WriteLine(Base32.TextToBase32(string.Format("  at {0}.{1}", method.DeclaringType?.FullName, method.Name)));
                    }
                    else
                    {
                        sw.WriteLine(Base32.TextToBase32("  at ?"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Exception details go into the log instead of propagating, so a logging failure
                // never reaches the licensing caller.
                sw.WriteLine("- Exception:" + ex.GetType()?.ToString());
                sw.WriteLine(ex.Message);
                sw.WriteLine(ex.StackTrace);
            }
        }

        private static void WriteAssembly(StreamWriter sw, Assembly asm)
        {
            try
            {
                sw.WriteLine("- " + asm.GetName()?.ToString());
                // Dynamic assemblies are marked and skip the module and resource listing.
                if (asm.IsDynamic)
                {
                    sw.WriteLine("  - [Dynamic]");
                    return;
                }

                sw.WriteLine("  - Modules");
                foreach (var module in asm.Modules)
                {
                    sw.WriteLine(string.Format("    - {0}({1})", module.Name, module.ScopeName));
                }

                sw.WriteLine("  - Resources");
                var resNames = asm.GetManifestResourceNames();
                foreach (var resName in resNames)
                {
                    // Only license-related resources are dumped, as base64 of their full bytes.
                    if (!resName.EndsWith(".sa3licx", StringComparison.OrdinalIgnoreCase) &&
                        !resName.EndsWith(".gclicx", StringComparison.OrdinalIgnoreCase) &&
                        !resName.EndsWith(".licenses", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The value is the resource's base64 bytes, or "[null]" when no stream is
                    // returned.
                    sw.WriteLine(string.Format("    - {0}= {1}", resName, GetResource(asm, resName)));
                }
            }
            catch (Exception ex)
            {
                sw.WriteLine("- Exception:" + ex.GetType()?.ToString());
                sw.WriteLine(ex.Message);
                sw.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns "[null]" for a null assembly and "[exception]" if GetName throws, so the header
        /// lines always get written.
        /// </summary>
        private static string GetAssemblyName(Assembly asm)
        {
            if (asm == null)
                return "[null]";

            try
            {
                return asm.GetName().ToString();
            }
            catch
            {
                return "[exception]";
            }
        }

        private static string GetResource(Assembly asm, string resName)
        {
            // Disposing the BinaryReader also closes the resource stream.
            var sm = asm.GetManifestResourceStream(resName);
            if (sm == null)
                return "[null]";
            using (var br = new BinaryReader(sm))
            {
                // Assumes the resource stream is seekable and smaller than 2 GB, since Length is
                // cast to int.
                var data = br.ReadBytes((int)sm.Length);
                return Convert.ToBase64String(data);
            }
        }
    }
}
