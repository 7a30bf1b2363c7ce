/*
 * Builds the in-memory Products list from the product folders under both FileHelper roots, merging
 * folder names case-insensitively. Each product reads its XML info file, its raw data file and
 * every license file. Each license is unpacked with the cached instance identity and checked
 * against its file name and that instance. A license that fails these checks is still kept, but
 * with no data. InitProduct writes the info and data files back through FileHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal static class ProductManager
    {
        /// <summary>
        /// Set on the first CreateInstanceData call and never reset, so later changes to the
        /// instance file are not seen in this process.
        /// </summary>
        private static InstanceData instanceData;

        static ProductManager()
        {
            Products = new List<Product>();
        }

        public static List<Product> Products { get; private set; }

        /// <summary>
        /// Assigns a new list rather than clearing the old one, so callers holding the previous
        /// list keep its contents.
        /// </summary>
        public static void ReloadProducts()
        {
            Products = new List<Product>();

            // A folder present under both roots, even with different casing, yields a single code
            // and is loaded once.
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var productsRootLocal = Path.Combine(FileHelper.RootPathLocal, FileHelper.ProductsFolder);

            if (Directory.Exists(productsRootLocal))
            {
                var dirs = Directory.GetDirectories(productsRootLocal);
                foreach (var dir in dirs)
                    codes.Add(Path.GetFileName(dir));
            }

            var productsRootGlobal = Path.Combine(FileHelper.RootPathGlobal, FileHelper.ProductsFolder);

            if (productsRootGlobal != productsRootLocal && Directory.Exists(productsRootGlobal))
            {
                var dirs = Directory.GetDirectories(productsRootGlobal);
                foreach (var dir in dirs)
                    codes.Add(Path.GetFileName(dir));
            }

            // Products whose loading throws come back null from LoadProductCore and are left out.
            var instance = CreateInstanceData();

            foreach (var dir in codes)
            {
                var product = LoadProductCore(dir, instance);
                if (product != null)
                    Products.Add(product);
            }

            // Ordinal order by Code: uppercase letters sort before lowercase, so "ABC" comes
            // before "abc".
            Products.Sort(delegate (Product p1, Product p2)
                {
                    return string.CompareOrdinal(p1.Code, p2.Code);
                });
        }

        /// <summary>
        /// Only the last path segment is used as the code, so the product is loaded through the
        /// FileHelper roots and not from the path given.
        /// </summary>
        public static Product LoadProduct(string folder)
        {
            var code = Path.GetFileName(folder);
            var instance = CreateInstanceData();
            return LoadProductCore(code, instance);
        }

        public static InstanceData CreateInstanceData()
        {
            if (instanceData != null)
                return instanceData;

            var text = FileHelper.ReadFile(FileHelper.ConfigFolder, FileHelper.InstanceFile);
            // If the file is missing or not in "N" format (32 hex digits, no hyphens),
            // TryParseExact fails and the default Guid becomes the instance id.
            Guid.TryParseExact(text, "N", out var instanceId);
            instanceData = new InstanceData(
                    Environment.MachineName,
                    instanceId,
                    Environment.UserName,
                    Environment.UserDomainName,
                    Environment.OSVersion.ToString(),
                    string.Empty
                );
            return instanceData;
        }

        private static Product LoadProductCore(string code, InstanceData instance)
        {
            try
            {
                // Any exception from the three loaders is written to the console and the product
                // is skipped.
                var product = new Product(code);
                LoadProductInfo(product);
                LoadProductData(product);
                LoadProductLicenses(product, instance);
                return product;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The info is accepted only when the root element's Code equals the folder code, ignoring
        /// case. If the Guid attribute is missing or malformed, Guid.Parse throws after Code and
        /// Name are already set, and the empty catch keeps them.
        /// </summary>
        private static void LoadProductInfo(Product product)
        {
            var content = FileHelper.ReadFile(product.Folder, FileHelper.ProductInfoFile);
            if (string.IsNullOrEmpty(content))
                return;

            try
            {
                var doc = XDocument.Parse(content);
                var elm = doc.Element("Product");
                if (elm == null)
                    return;

                var code = (elm.Attribute("Code")?.Value ?? string.Empty).Trim();
                var name = (elm.Attribute("Name")?.Value ?? string.Empty).Trim();
                var guid = (elm.Attribute("Guid")?.Value ?? string.Empty).Trim();

                if (string.Compare(code, product.Code, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    product.Info.Code = code;
                    product.Info.Name = name;
                    product.Info.Guid = Guid.Parse(guid);
                }
            }
            catch { }
        }

        private static void LoadProductData(Product product)
        {
            var content = FileHelper.ReadFile(product.Folder, FileHelper.ProductDataFile);
            if (string.IsNullOrEmpty(content))
                return;

            // Stored unparsed; Product.Data interprets it.
            product.Data.NativeData = content;
        }

        private static void LoadProductLicenses(Product product, InstanceData instance)
        {
            // Uses the default comparer, so file names collected here are matched
            // case-sensitively, unlike the product codes.
            var filenames = new HashSet<string>();
            var folder = Path.Combine(FileHelper.RootPathLocal, product.Folder);

            if (Directory.Exists(folder))
            {
                var files = Directory.GetFiles(folder, "*" + FileHelper.LicenseDataFileSuffix);
                if (files != null && files.Length > 0)
                {
                    foreach (var filepath in files)
                    {
                        var name = Path.GetFileNameWithoutExtension(filepath);
                        filenames.Add(name);
                    }
                }
            }

            var globalFolder = Path.Combine(FileHelper.RootPathGlobal, product.Folder);

            if (globalFolder != folder && Directory.Exists(globalFolder))
            {
                var files = Directory.GetFiles(globalFolder, "*" + FileHelper.LicenseDataFileSuffix);
                if (files != null && files.Length > 0)
                {
                    foreach (var filepath in files)
                    {
                        var name = Path.GetFileNameWithoutExtension(filepath);
                        filenames.Add(name);
                    }
                }
            }

            foreach (var filename in filenames)
            {
                try
                {
                    // ReadFile prefers the global root, so when both roots hold the same file name
                    // only the global copy is unpacked.
                    var nativeData = FileHelper.ReadFile(product.Folder, filename + FileHelper.LicenseDataFileSuffix);
                    var licenseData = LicensePacker.Unpack(nativeData, instance.InstanceID, instance.InstanceName, product.Code);
                    // A license that fails to unpack or validate is still listed, with null data,
                    // so its State reports Invalid; a thrown exception instead skips the file
                    // silently.
                    if (licenseData == null || !ValidateLicenseData(filename, instance, licenseData))
                    {
                        // invalid format
                        product.Licenses.Add(new SA3DesignTimeLicense(product, filename, null, null));
                        continue;
                    }

                    product.Licenses.Add(new SA3DesignTimeLicense(product, filename, licenseData, nativeData));
                }
                catch { }
            }

            // Compare puts the best license first.
            product.Licenses.Sort(SA3ComponentLicense.Compare);
        }

        /// <summary>
        /// The file name must equal the license's base key, or its masked serial key when there is
        /// no base key, after formatting and replacing each '*' with '0'; the instance must then
        /// pass ValidateLicenseInstance.
        /// </summary>
        private static bool ValidateLicenseData(string filename, InstanceData instance, LicenseData license)
        {
            // check filename
            var key = SA3ComponentLicense.GetBaseKey(license);
            if (string.IsNullOrEmpty(key))
                key = license.MaskedSerialKey;

            SerialKeyHelper.TryFormatSerialKey(ref key, false, true, string.Empty);
            key = key.Replace('*', '0');

            // validate file name with "Base" license key
            if (string.Compare(filename, key, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            // validate instance
            if (!ValidateLicenseInstance(instance, license))
                return false;

            return true;
        }

        /// <summary>
        /// Accepts a license bound to this instance (same id and name, name compared ignoring
        /// case). A license carrying the built-in instance id is accepted when its name is the
        /// built-in name and SkipInstanceCheck is set, or when its name is "*" followed by this
        /// instance's token.
        /// </summary>
        private static bool ValidateLicenseInstance(InstanceData instance, LicenseData license)
        {
             if (license.InstanceId == instance.InstanceID &&
                string.Compare(license.InstanceName, instance.InstanceName, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            if (license.InstanceId == LicensePacker.BuiltInInstanceData.InstanceID)
            {
                if (string.Compare(license.InstanceName, LicensePacker.BuiltInInstanceData.InstanceName, StringComparison.OrdinalIgnoreCase) == 0)
                    return license.ActivationParameters.SkipInstanceCheck;

                if (string.Compare(license.InstanceName, string.Format("*{0}", InstanceDataHelper.GetInstanceToken(instance)), StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// Writes the info XML with the Guid in "N" format, which Guid.Parse in LoadProductInfo
        /// accepts. It then loads any stored data, has Data install the product and optionally the
        /// license's activation code, and writes the data back.
        /// </summary>
        public static void InitProduct(Product product, LicenseData lic)
        {
            FileHelper.WriteFile(product.Folder, FileHelper.ProductInfoFile, string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><Product Name=\"{0}\" Code=\"{1}\" Guid=\"{2:N}\" />", product.Info.Name, product.Info.Code, product.Info.Guid));

            // Loading the stored data first makes InstallProduct and InstallLicense act on what is
            // saved on disk, not only on what is already in memory.
            if (FileHelper.HasFile(product.Folder, FileHelper.ProductDataFile))
                product.Data.NativeData = FileHelper.ReadFile(product.Folder, FileHelper.ProductDataFile);

            product.Data.InstallProduct();

            if (lic != null)
                product.Data.InstallLicense(lic.ActivationCode);

            // Null data is written as an empty string; WriteFile trims it and removes any local
            // copy.
            FileHelper.WriteFile(product.Folder, FileHelper.ProductDataFile, product.Data.NativeData ?? string.Empty);
        }
    }
}
