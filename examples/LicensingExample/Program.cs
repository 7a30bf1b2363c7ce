// Example: installs the SA3 client tool (the stand-in, from stubs/feed), registers a product and
// tries to activate a key through SA3 and through the SA2 stand-in, then scans an SA2 licence
// folder for older licences to reactivate. Run from the repository's root:
// bash .ci/with-services dotnet run --project examples/LicensingExample -- <serial key> <SA2 licence folder>
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using C1.Licensing.Configurations;
using C1.Licensing.LicensingSystems.SA2;
using C1.Licensing.LicensingSystems.SA3;
using C1.Licensing.Models;
using C1.Licensing.Services;

namespace LicensingExample
{
    internal static class Program
    {
        /// <summary>
        /// Runs the SA3 steps, then SA2, then the reactivation scan; results are printed, never
        /// checked, so a failed step does not stop the next.
        /// </summary>
        private static void Main(string[] args)
        {
            // Both arguments are required; a missing one throws IndexOutOfRangeException.
            var key = args[0];
            var sa2Directory = args[1];
            // The SA3 licence folder under local application data; the SA3 config and the
            // reactivation scan both read it, along with the trial file name trial.license.
            var sa3Directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SA3");
            var licenseTypes = new List<string> { "Charts" };
            var product = new ProductType
            {
                Name = "Charts Suite",
                Guid = "6f1c2e4a-0b7d-4b1e-9a53-2c4f5e6d7a8b",
                Code = "C1S",
                Version = "2024,2",
                LicenseFeature = new ProductLicenseDescriptor { Feature = "", Edition = "Enterprise" }
            };

            // Where the installed tool lands; it serves as both client and UI path, and
            // GetSA3ExecutablePath returns it once the install succeeds, as the installer tests
            // check.
            var toolPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools", "sa3client");
            var installer = new LicenseManagerInstaller(new LicenseInstallationConfig
            {
                ToolName = "SecurityStandIns.Sa3Client",
                ExecutableName = "sa3client",
                Sa3ClientPath = toolPath,
                Sa3ClientUiPath = toolPath
            });
            var sa3Client = installer.GetSA3ExecutablePath("sa3client");
            Console.WriteLine($"SA3 client tool: {sa3Client}");

            // Products is keyed by product code; licenseTypes is the same list later passed to the
            // reactivation manager.
            var sa3 = new LicenseService(new SA3Config
            {
                Executable = sa3Client,
                Key = key,
                EvalKey = "EVAL-KEY",
                VendorCode = "1F",
                Products = new Dictionary<string, ProductType> { [product.Code] = product },
                LicenseTypes = licenseTypes,
                SA3LicenseDirectoryPath = sa3Directory,
                SA3TrialLicenseFileName = "trial.license"
            });
            // Register runs before Activate, and each result is printed as it comes back.
            Print("SA3 register", sa3.Register());
            Print("SA3 activate", sa3.Activate());
            Console.WriteLine($"SA3 license installed: {sa3.IsLicenseInstalled()}");
            Console.WriteLine($"SA3 license valid: {sa3.IsLicenseValid()}");

            // The relative tool path is resolved against the current working directory.
            var sa2 = new LicenseService(new SA2Config
            {
                Executable = Path.GetFullPath(Path.Combine("stubs", "sa2", "sa2tool")),
                Key = key,
                ProductGuid = product.Guid,
                BasePath = sa2Directory,
                RequiredFiles = new List<string>()
            });
            Print("SA2 register", sa2.Register());
            Print("SA2 activate", sa2.Activate());

            // CanReactivateLicense fills this store, which is then read twice and passed to the
            // SA2 validator, so the scan must run first; its return value is not used.
            var store = new LicenseReactivationStore();
            var productGuids = new ObservableCollection<SerialKeyType> { new SerialKeyType { ProductGuid = product.Guid, ProductName = product.Name } };
            new LicenseReactivationManager(store, productGuids, licenseTypes, sa3Directory, sa2Directory, "trial.license").CanReactivateLicense();
            Console.WriteLine($"Reactivable products: {store.GetReactivableProducts().Count}");
            foreach (var reactivable in store.GetReactivableProducts())
            {
                Console.WriteLine($"  {reactivable.ProductName}: {reactivable.SerialKey} ({reactivable.Version})");
            }

            // IsSA2Activated reads the store filled by the scan, so the answer depends on what the
            // SA2 folder held.
            Console.WriteLine($"Key matches an older license: {new SA2LicenseValidator(key, store).IsSA2Activated()}");
            Console.WriteLine($"Key is in SA3 form: {new SA3LicenseValidator(key).IsSa3SerialKey()}");
        }

        private static void Print(string step, LicenseResult result)
        {
            // Output and Error are joined with no separator; TrimEnd drops the trailing space when
            // both are empty.
            Console.WriteLine($"{step}: {(result.Success ? "succeeded" : "failed")}. {result.Output}{result.Error}".TrimEnd());
        }
    }
}
