/*
 * Builds a temporary SA2 folder per product and an SA3 folder, then runs the reactivation scan
 * once. Each SA2 folder holds a `.license` file of comma-separated, unpadded Base64 fields. The
 * scan fills a LicenseReactivationStore, which the test reads both directly and through
 * SA2LicenseValidator, so the validator's answers depend on what the scan kept.
 */
extern alias Licensing;

using Licensing::C1.Licensing.LicensingSystems.SA2;
using Licensing::C1.Licensing.Models;
using Licensing::C1.Licensing.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace C1Licensing.Tests
{
    public class LicenseReactivationTests
    {
        // Fields in the order DecodeLicenseData reads them, each unpadded Base64.
        private static string Sa2License(string serialKey, string isExpired, string version) =>
            string.Join(",", new[] { "L-1", serialKey, "Owner", "false", "C1S", isExpired, "1", "0", version }
                .Select(value => Convert.ToBase64String(Encoding.UTF8.GetBytes(value)).TrimEnd('=')));

        [Fact]
        public void CanReactivateLicense_KeepsOnlyRecentUnexpiredLicensesWithoutAnSA3License_AndTheValidatorMatchesTheKey()
        {
            var sa2Directory = Sa3LicenseStore.NewTempFolder();
            var sa3Directory = Sa3LicenseStore.NewTempFolder();
            var files = new Dictionary<string, string>
            {
                ["Kept"] = Sa2License("12XXXX-XXXXXX-XXXX-XXXXXX", "false", "v2024.2"),
                ["Old"] = Sa2License("13XXXX-XXXXXX-XXXX-XXXXXX", "false", "v2024.1"),
                ["Expired"] = Sa2License("14XXXX-XXXXXX-XXXX-XXXXXX", "true", "v2024.2"),
                ["HasSA3"] = Sa2License("15XXXX-XXXXXX-XXXX-XXXXXX", "false", "v2024.3"),
                ["Blank"] = "  "
            };
            // Each file gets its own product entry whose GUID names its folder, so the scan can
            // pair a folder with its ProductName.
            var guids = new ObservableCollection<SerialKeyType>();
            foreach (var file in files)
            {
                var guid = Guid.NewGuid().ToString();
                guids.Add(new SerialKeyType { ProductGuid = guid, ProductName = file.Key });
                Directory.CreateDirectory(Path.Combine(sa2Directory, guid));
                File.WriteAllText(Path.Combine(sa2Directory, guid, ".license"), file.Value);
            }
            // This product has no folder at all, and the test expects the scan to skip it rather
            // than fail.
            guids.Add(new SerialKeyType { ProductGuid = Guid.NewGuid().ToString(), ProductName = "NoFolder" });
            Directory.CreateDirectory(Path.Combine(sa3Directory, "Charts"));
            // An empty SA3 licence whose name shares the leading "15" of the HasSA3 key; with it
            // present, that SA2 licence is expected to be dropped even though its version is the
            // highest.
            File.WriteAllText(Path.Combine(sa3Directory, "Charts", "150000-000000-0000-000000.license"), "");
            var store = new LicenseReactivationStore();

            new LicenseReactivationManager(store, guids, new List<string> { "Charts" }, sa3Directory, sa2Directory, "trial.license").CanReactivateLicense();

            var product = Assert.Single(store.GetReactivableProducts());
            Assert.Equal(("Kept", "12XXXX-XXXXXX-XXXX-XXXXXX", "v2024.2", false), (product.ProductName, product.SerialKey, product.Version, product.IsExpired));
            // Only the kept "12" key is stored: a full-length key with the same "12" start is
            // accepted, while a "13" start or a key one character short is refused.
            Assert.True(new SA2LicenseValidator("123456-000000-0000-ABCDEF", store).IsSA2Activated());
            Assert.False(new SA2LicenseValidator("133456-000000-0000-ABCDEF", store).IsSA2Activated());
            Assert.False(new SA2LicenseValidator("123456-000000-0000-ABCDE", store).IsSA2Activated());
        }
    }
}
