/*
 * Finds SA3 licenses for a product in design-time and run-time scenarios and keeps the results in
 * process-wide caches. At design time, product data is loaded through ProductManager and cached
 * under the upper-cased product code. At run time, licenses are collected from saved keys in the
 * .NET LicenseContext and from ".sa3licx" resources embedded in loaded assemblies. These are
 * cached under a type name built from feature, code and version. Both paths filter the cached list
 * per call by product GUID, non-invalid state, feature and the descriptor's Accepts check, then
 * wrap the survivors in an SA3License. WriteLicenseContext produces the four-field saved-key text
 * that ReadLicenseContextCore parses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal static class SA3LicenseChecker
    {
        /// <summary>
        /// Design-time cache keyed by upper-cased product code. A null product is cached too, and
        /// the filter later turns it into an empty result.
        /// </summary>
        private static Dictionary<string, Product> productDict = new Dictionary<string, Product>();
        /// <summary>
        /// Run-time cache keyed by ProductType.AssemblyQualifiedName. An empty list is cached as
        /// well, so an assembly loaded later is not scanned again for the same key.
        /// </summary>
        private static Dictionary<string, List<SA3ComponentLicense>> runtimeDict = new Dictionary<string, List<SA3ComponentLicense>>();
        /// <summary>
        /// Lower-cased entry-assembly simple names that VerifyDesignTimeEnvironment treats as
        /// design hosts.
        /// </summary>
        private static HashSet<string> designTimeAppSet = new HashSet<string>();

        /// <summary>
        /// Seeds the host names before any member runs. AddDesignTimeApp can add more names later.
        /// </summary>
        static SA3LicenseChecker()
        {
            AddDesignTimeApp("UserControlTestContainer");
            AddDesignTimeApp("WpfSurface");
            AddDesignTimeApp("DesignToolsServer");
            AddDesignTimeApp("testhost");
        }

        // SA3.<Product>[.<Feature>]
        private static string BuildTypeIndicator(string feature, string code, Version version)
        {
            // Example with code "abc" and version 1.2: no feature gives "SA3.ABC, 1.2", and
            // feature "grid" gives "SA3.ABC.GRID, 1.2".
            if (string.IsNullOrEmpty(feature))
                return string.Format("SA3.{0}, {1}", code.ToUpperInvariant(), version);
            else
                return string.Format("SA3.{0}.{1}, {2}", code.ToUpperInvariant(), feature.ToUpperInvariant(), version);
        }

        private static IEnumerable<SA3ComponentLicense> GetDesignTimeLicenseWithCache(string feature,
            ProductDescriptor productDescriptor)
        {
            var code = productDescriptor.Code.ToUpperInvariant();

            // The first lookup takes no lock. The second, under the lock, keeps two threads from
            // both calling Add for the same code, which would throw on a duplicate key.
            if (!productDict.TryGetValue(code, out var product))
            {
                lock (productDict)
                {
                    if (!productDict.TryGetValue(code, out product))
                    {
                        product = GetDesignTimeLicenseCore(code);
                        productDict.Add(code, product);
                    }
                }
            }
            
            // Logging failures are swallowed so they cannot change the lookup result.
            try
            {
                if (SA3Log.IsEnabled())
                {
                    SA3Log.WriteDesignTimeLog(feature, productDescriptor, product);
                }
            }
            catch
            {
            }

            // Only the cached list is filtered, so different features and descriptors can share
            // one cache entry.
            return (product != null) ? product.Licenses.Where(license => 
                (license.ProductId == productDescriptor.Guid) &&
                (license.State != ActivationState.Invalid) && 
                (string.IsNullOrEmpty(feature) || license.Features.Contains(feature)) && 
                productDescriptor.Accepts(license)) : Enumerable.Empty<SA3ComponentLicense>();
        }

        /// <summary>
        /// Build-only licenses are removed unless the process is the license compiler. Because the
        /// result is cached, they stay removed for the whole process.
        /// </summary>
        private static Product GetDesignTimeLicenseCore(string code)
        {
            var product = ProductManager.LoadProduct(code);

            if ((product != null) && !IsLicenseCompiling())
            {
                product.Licenses.RemoveAll(lic =>
                    string.Compare(lic.LocalUsage, "build-only", StringComparison.OrdinalIgnoreCase) == 0);
            }

            return product;
        }

        private static bool IsLicenseCompiling()
        {
            // A process counts as the license compiler when the entry assembly's full name starts
            // with "lc" and ends with a fixed public key token. Without an entry assembly the
            // answer is false.
            var entryAsm = Assembly.GetEntryAssembly();
            if (entryAsm != null)
            {
                var name = entryAsm.FullName;
                if ((name != null) && name.StartsWith("lc", StringComparison.OrdinalIgnoreCase) &&
                    name.EndsWith("PublicKeyToken=b03f5f7f11d50a3a", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        internal static SA3License GetDesignTimeLicense(string feature, ProductDescriptor productDescriptor)
        {
            // The first constructor argument is false in both design-time overloads and true in
            // the run-time ones.
            var sa3License = new SA3License(false, feature, productDescriptor);
            sa3License.AddComponentLicenses(GetDesignTimeLicenseWithCache(feature, productDescriptor), productDescriptor);
            return sa3License;
        }

        internal static SA3License GetDesignTimeLicense(string feature, params ProductDescriptor[] productDescriptors)
        {
            // The first descriptor seeds the license, and First throws InvalidOperationException
            // on an empty array. Licenses from every descriptor are then added in turn.
            var sa3License = new SA3License(false, feature, productDescriptors.First());
            foreach (var productDescriptor in productDescriptors)
            {
                sa3License.AddComponentLicenses(GetDesignTimeLicenseWithCache(feature, productDescriptor), productDescriptor);
            }
            return sa3License;
        }

        private static IEnumerable<SA3ComponentLicense> GetRunTimeLicenseWithCache(string feature,
            ProductDescriptor productDescriptor)
        {
            // The ProductType serves both as the cache key source and as the type passed to
            // LicenseContext.
            var productType = new ProductType(feature, productDescriptor.Code, productDescriptor.Version);
            var typename = productType.AssemblyQualifiedName;

            if (!runtimeDict.TryGetValue(typename, out var licenses))
            {
                lock (runtimeDict)
                {
                    if (!runtimeDict.TryGetValue(typename, out licenses))
                    {
                        licenses = GetRunTimeLicenseCore(productType);
                        runtimeDict.Add(typename, licenses);
                    }
                }
            }

            return (licenses != null) ? licenses.Where(lic => 
                (lic.ProductId == productDescriptor.Guid) &&
                (lic.State != ActivationState.Invalid) &&
                (string.IsNullOrEmpty(feature) || lic.Features.Contains(feature)) && 
                productDescriptor.Accepts(lic)) : Enumerable.Empty<SA3ComponentLicense>();
        }
        internal static SA3License GetRunTimeLicense(string feature, ProductDescriptor productDescriptor)
        {
            var sa3License = new SA3License(true, feature, productDescriptor);
            sa3License.AddComponentLicenses(GetRunTimeLicenseWithCache(feature, productDescriptor), productDescriptor);
            return sa3License;
        }

        internal static SA3License GetRunTimeLicense(string feature, params ProductDescriptor[] productDescriptors)
        {
            var sa3License = new SA3License(true, feature, productDescriptors.First());
            foreach (var productDescriptor in productDescriptors)
            {
                sa3License.AddComponentLicenses(GetRunTimeLicenseWithCache(feature, productDescriptor), productDescriptor);
            }
            return sa3License;
        }

        /// <summary>
        /// Merges two sources: the .NET license context first, then embedded native resources. The
        /// merged list is sorted before it is cached.
        /// </summary>
        private static List<SA3ComponentLicense> GetRunTimeLicenseCore(ProductType productType)
        {
            var licenses = new List<SA3ComponentLicense>();

            // 1.NetFX license
            try
            {
                // The current context is swapped to null so the getter supplies its default. The
                // finally block restores the saved context even if reading throws. Any exception,
                // including a malformed saved key, is swallowed here so the native lookup still
                // runs.
                var saved = LicenseManager.CurrentContext;
                LicenseManager.CurrentContext = null;
                try
                {
                    ReadLicenseContext(licenses, LicenseManager.CurrentContext, productType); // default LicenseManager.CurrentContext
                }
                finally
                {
                    LicenseManager.CurrentContext = saved;
                }
            }
            catch
            {
            }

            // 2.native license
            GetRunTimeLicenseNative(licenses, productType);

            // Sorting with SA3ComponentLicense.Compare gives a stable order regardless of which
            // source or assembly supplied each license.
            licenses.Sort(SA3ComponentLicense.Compare);

            try
            {
                if (SA3Log.IsEnabled())
                {
                    SA3Log.WriteRunTimeLog(productType.Code, productType.Feature, licenses);
                }
            }
            catch
            {
            }

            return licenses;
        }

        /// <summary>
        /// Nothing is written when the license or its NativeData is null. Otherwise the saved text
        /// is: Unix milliseconds; the instance GUID as 32 hex digits ("N"); the Base64 instance
        /// name; and the Base64 native data. These four fields are exactly what
        /// ReadLicenseContextCore requires.
        /// </summary>
        internal static void WriteLicenseContext(LicenseContext context, string feature, ProductDescriptor product, SA3DesignTimeLicense license)
        {
            if ((license == null) || (license.NativeData == null))
            {
            }
            else
            {
                // 1.create instance id
                var instance = ProductManager.CreateInstanceData();

                // 2.timestamp + instance id + instance + data
                var list = new List<string>()
                {
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
                    instance.InstanceID.ToString("N"),
                    Crypto.ToBase64(instance.InstanceName),
                    Crypto.ToBase64(license.NativeData),
                };
                // Joined with ';', which cannot clash with the fields: the digits, hex and Base64
                // text never contain a semicolon.
                var saveText = string.Join(";", list);

                // 3.activate
                context.SetSavedLicenseKey(
                    new ProductType(feature, product.Code, product.Version), saveText);
            }
        }

        /// <summary>
        /// Tries the key saved for the entry assembly first. Only when that yields no license, and
        /// an entry assembly exists, does it scan the loaded assemblies. The scan stops at the
        /// first assembly with any saved text, whether or not that text produces a license.
        /// </summary>
        private static void ReadLicenseContext(List<SA3ComponentLicense> licenses, LicenseContext context, ProductType productType)
        {
            var saveText = context.GetSavedLicenseKey(productType, null); // null = use entry assembly
            var license = ReadLicenseContextCore(saveText, productType, false);

            if (license != null)
            {
                licenses.Add(license);
            }
            else
            {
                var entryAsm = Assembly.GetEntryAssembly();
                if (entryAsm == null)
                    return;

                var asms = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var asm in asms)
                {
                    // plugin case
                    saveText = context.GetSavedLicenseKey(productType, asm);
                    if (string.IsNullOrEmpty(saveText))
                        continue;

                    // An assembly counts as a plugin when its token differs from the entry
                    // assembly's. An unsigned assembly also counts, because HasSamePublicKeyToken
                    // returns false for an empty token.
                    var isPlugin = false;
                    if (!HasSamePublicKeyToken(asm, entryAsm))
                        isPlugin = true;

                    license = ReadLicenseContextCore(saveText, productType, isPlugin);
                    if (license != null)
                        licenses.Add(license);
                    break;
                }
            }
        }

        /// <summary>
        /// Parse failures in the timestamp or GUID throw and are caught by GetRunTimeLicenseCore.
        /// Unlike the native path, this path passes the product code to Unpack.
        /// </summary>
        private static SA3RunTimeLicense ReadLicenseContextCore(string data, ProductType productType, bool isPlugin)
        {
            if (string.IsNullOrEmpty(data))
                return null;

            var items = data.Split(';');
            if (items.Length != 4)
                return null;

            var timestamp = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(items[0], CultureInfo.InvariantCulture));
            var instanceId = Guid.Parse(items[1]);
            var instanceName = Crypto.TextFromBase64(items[2]);
            var nativeData = Crypto.TextFromBase64(items[3]);

            var unpacked = LicensePacker.Unpack(nativeData, instanceId, instanceName, productType.Code);
            if (unpacked == null)
                return null;

            var license = new SA3RunTimeLicense(unpacked, nativeData, timestamp, instanceName);
            // A plugin license is accepted only when it allows plug-in use.
            if (isPlugin)
            {
                // a pure plugin case only
                if (license.AllowPlugIn)
                    return license;
                else
                    return null;
            }
            else
            {
                return license;
            }
        }

        /// <summary>
        /// Returns false when the first assembly has no token, even if the second also has none.
        /// The comparison is case-insensitive.
        /// </summary>
        private static bool HasSamePublicKeyToken(Assembly asm1, Assembly asm2)
        {
            var pt1 = GetAssemblyPublicKeyToken(asm1);
            if (!string.IsNullOrEmpty(pt1))
            {
                var pt2 = GetAssemblyPublicKeyToken(asm2);
                if (string.Compare(pt1, pt2, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static string GetAssemblyPublicKeyToken(Assembly asm)
        {
            try
            {
                var pt = asm.GetName().GetPublicKeyToken();
                if ((pt != null) && pt.Length > 0)
                {
                    // BitConverter gives hyphen-separated hex, so bytes 0x0A,0xFF become "0A-FF"
                    // and then "0AFF".
                    return BitConverter.ToString(pt).Replace("-", string.Empty);
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        private static void GetRunTimeLicenseNative(List<SA3ComponentLicense> licenses, ProductType product)
        {
            var entAsm = Assembly.GetEntryAssembly();
            if (entAsm != null)
            {
                // The entry assembly is passed as both target and entry, so VerifyTargetName takes
                // its file-name-only branch for it.
                GetRunTimeLicenseNativeCore(licenses, product, entAsm, entAsm);
            }

            var asms = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var asm in asms)
            {
                if (asm != entAsm)
                {
                    GetRunTimeLicenseNativeCore(licenses, product, asm, entAsm);
                }
            }
        }

        private static void GetRunTimeLicenseNativeCore(List<SA3ComponentLicense> licenses, ProductType product, Assembly target, Assembly entry)
        {
            // Dynamic assemblies are skipped because reading their manifest resources is not
            // supported.
            if (target.IsDynamic)
                return;
            var names = target.GetManifestResourceNames();
            foreach (var name in names)
            {
                if (!name.EndsWith(".sa3licx", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A failure in one resource is swallowed so the remaining resources are still
                // scanned.
                try
                {
                    var sm = target.GetManifestResourceStream(name);
                    if (sm != null)
                    {
                        GetRunTimeLicenseNativeFromStream(licenses, product, target, entry, sm);
                    }
                }
                catch
                {
                }
            }
        }

        private static void GetRunTimeLicenseNativeFromStream(List<SA3ComponentLicense> licenses, ProductType product, Assembly target, Assembly entry, Stream stream)
        {
            // Disposing the reader also closes the resource stream.
            using (var sr = new StreamReader(stream))
            {
                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    if (string.IsNullOrEmpty(line))
                        continue;

                    // This is only a case-insensitive prefix test. A shorter code also matches
                    // lines of longer codes, and parsing and Unpack decide the rest.
                    if (!line.StartsWith(product.Code, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var license = ParseNativeLicenseData(product, line, target, entry);
                    if (license != null)
                        licenses.Add(license);
                }
            }
        }

        private static SA3RunTimeLicense ParseNativeLicenseData(ProductType product, string licenseLine, Assembly target, Assembly entry)
        {
            // Fields are: [0] starting with the code and otherwise unused; [1] the Base64 target
            // name; [2] the instance GUID; [3] the Base64 instance name; [4] Unix seconds (not
            // milliseconds, as in saved keys); and [5] the Base64 data. Fields beyond six are
            // ignored.
            var items = licenseLine.Split(';');
            if (items.Length < 6)
                return null;

            try
            {
                var targetName = Crypto.TextFromBase64(items[1]);
                var instanceId = Guid.Parse(items[2]);
                var instanceName = Crypto.TextFromBase64(items[3]);
                var timestamp = DateTimeOffset.FromUnixTimeSeconds(long.Parse(items[4], CultureInfo.InvariantCulture));
                var data = Crypto.TextFromBase64(items[5]);

                var unpacked = LicensePacker.Unpack(data, instanceId, instanceName, null);
                if (unpacked == null)
                    return null;

                var license = new SA3RunTimeLicense(unpacked, data, timestamp, instanceName);

                // A license is accepted in three ways, checked in order: the target name matches
                // directly; the bare target name matches and the target shares the entry's token;
                // or the license allows plug-in use.
                if (VerifyTargetName(target, entry, targetName))
                    return license;

                // entry assembly using plugin
                if ((entry != null) && VerifyTargetName(target, null, targetName))
                {
                    if (HasSamePublicKeyToken(target, entry))
                        return license;
                }
                
                // a pure plugin case only
                if (license.AllowPlugIn)
                    return license;

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// When the target is the entry, only the file name is compared. Otherwise, with an entry
        /// present, the name must begin with the entry's token or simple name plus ".", and that
        /// prefix is removed. Example: entry token "0011AABB" with target name
        /// "0011AABB.Plugin.dll" leaves "Plugin.dll". The remainder must then equal the target's
        /// token or match its module file name. With a null entry, no prefix is required.
        /// </summary>
        private static bool VerifyTargetName(Assembly target, Assembly entry, string targetName)
        {
            if (target == entry)
            {
                return VerifyTargetNameByFileName(target, true, targetName);
            }
            else
            {
                if (entry != null)
                {
                    var hasPrefix = false;

                    var entryToken = GetAssemblyPublicKeyToken(entry);
                    if (!string.IsNullOrEmpty(entryToken))
                    {
                        // The entry name is tried only when the token prefix did not match.
                        hasPrefix = RemoveTargetPrefix(ref targetName, entryToken);
                    }

                    if (!hasPrefix)
                    {
                        var entryName = entry.GetName().Name;
                        if (!string.IsNullOrEmpty(entryName))
                        {
                            hasPrefix = RemoveTargetPrefix(ref targetName, entryName);
                        }
                    }

                    if (!hasPrefix)
                        return false;
                }

                var token = GetAssemblyPublicKeyToken(target);
                if (!string.IsNullOrEmpty(token) && targetName.Equals(token, StringComparison.OrdinalIgnoreCase))
                    return true;

                return VerifyTargetNameByFileName(target, false, targetName);
            }
        }

        private static bool VerifyTargetNameByFileName(Assembly target, bool isEntryAssembly, string targetName)
        {
            targetName = RemoveFileSuffix(targetName);

            // 1.entry assembly (.exe) only and single file executable case
            if (string.IsNullOrEmpty(target.Location) && isEntryAssembly)
            {
                if (target == Assembly.GetEntryAssembly())
                {
                    var commandLine = Environment.GetCommandLineArgs()[0];
                    var fileInfo = new FileInfo(commandLine);

                    if (string.Compare(RemoveFileSuffix(fileInfo.Name), targetName, StringComparison.OrdinalIgnoreCase) == 0)
                        return true;
                }
            }

            // 2.compare assembly name with filename of the target or its belonged modules
            foreach (var module in target.GetLoadedModules())
            {
                var name = RemoveFileSuffix(module.Name);
                // Modules with bracketed names such as "<...>" have no file name, so their
                // ScopeName is compared instead.
                if (name.StartsWith("<") && name.EndsWith(">"))
                    name = RemoveFileSuffix(module.ScopeName);

                if (string.Compare(name, targetName, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Removes "prefix." from the front in place and reports whether it was present. For
        /// example, "MyApp.Lib" with prefix "MyApp" becomes "Lib". An empty prefix counts as
        /// present and leaves the name unchanged.
        /// </summary>
        private static bool RemoveTargetPrefix(ref string targetName, string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
                return true;

            // <assembly>.target
            // <publickeytoken>.target
            var expected = prefix + ".";
            if (targetName.StartsWith(expected, StringComparison.OrdinalIgnoreCase))
            {
                targetName = targetName.Substring(expected.Length);
                return true;
            }

            return false;
        }

        private static string RemoveFileSuffix(string filename)
        {
            // Only one .exe or .dll suffix is removed, case-insensitively: "App.EXE" becomes
            // "App", while "App.config" is unchanged.
            if (filename.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                filename.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            return filename;
        }
        
        internal static void AddDesignTimeApp(string app)
        {
            // Both stored names and looked-up names use ToLower, so matching ignores case
            // consistently.
            app = app.ToLower();
            designTimeAppSet.Add(app);
        }

        /// <summary>
        /// Design mode is detected when the SA3LicenseMode environment variable equals "Design"
        /// (ignoring case). Otherwise the entry assembly's simple name must be in the host set.
        /// </summary>
        internal static bool VerifyDesignTimeEnvironment()
        {
            if (string.Compare(Environment.GetEnvironmentVariable("SA3LicenseMode"), "Design", StringComparison.OrdinalIgnoreCase) == 0)
                return true;

            // detect via entry assembly
            var entry = Assembly.GetEntryAssembly();
            var name = entry?.GetName().Name;
            if (!string.IsNullOrEmpty(name) && designTimeAppSet.Contains(name.ToLower()))
                return true;

            return false;
        }

        internal static void RunActivateTool()
        {
            // Four locations are tried in order: global WinUI folder, global root, local WinUI
            // folder, then local root. The first existing file is started through the shell.
            // Nothing happens when none exist, and start failures are swallowed.
            var license = Path.Combine(FileHelper.RootPathGlobal, FileHelper.WinUIFolder, FileHelper.SA3_TOOL_UI);
            if (!File.Exists(license))
                license = Path.Combine(FileHelper.RootPathGlobal, FileHelper.SA3_TOOL_UI);
            if (!File.Exists(license))
                license = Path.Combine(FileHelper.RootPathLocal, FileHelper.WinUIFolder, FileHelper.SA3_TOOL_UI);
            if (!File.Exists(license))
                license = Path.Combine(FileHelper.RootPathLocal, FileHelper.SA3_TOOL_UI);
            if (File.Exists(license))
            {
                var psi = new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = license,
                    UseShellExecute = true
                };
                try
                {
                    System.Diagnostics.Process.Start(psi);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Acts as the Type handed to LicenseContext saved-key calls. Only AssemblyQualifiedName is
        /// overridden, so the key string is the SA3 indicator built from feature, code and version.
        /// </summary>
        private class ProductType : TypeDelegator
        {
            private string _feature;
            private string _code;
            private Version _version;

            public ProductType(string feature, string code, Version version)
            {
                _feature = feature;
                _code = code;
                _version = version;
            }

            public string Feature
            {
                get { return _feature; }
            }

            public string Code
            {
                get { return _code; }
            }

            public Version Version
            {
                get { return _version; }
            }

            public override string AssemblyQualifiedName
            {
                // This value is also the key of the run-time cache, so equal feature, code and
                // version share one entry.
                get { return BuildTypeIndicator(_feature, _code, _version); }
            }
        }
    }
}
