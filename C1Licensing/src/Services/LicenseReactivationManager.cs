/*
 * Finds SA2 license files that could be reactivated under SA3 and publishes them to a
 * LicenseReactivationStore. For each known product GUID it looks for a .license file under the SA2
 * directory and decodes the file's comma-separated Base64 fields. A license is kept only when its
 * version is at least 2024.2 and it is not marked expired. It is also dropped when a matching SA3
 * license file already exists, which is checked by passing an SA3Config to LicenseService and
 * calling IsLicenseInstalled. Each run replaces the store's whole list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using C1.Licensing.Configurations;
using C1.Licensing.LicensingSystems.SA3;
using C1.Licensing.Models;

namespace C1.Licensing.Services
{
    public class LicenseReactivationManager
    {
        private readonly LicenseReactivationStore _store;
        private readonly ObservableCollection<SerialKeyType> _licenseGuids;
        private readonly string _sa3LicenseDirectoryPath;
        private readonly string _sa2LicenseDirectoryPath;
        private readonly string _sa3TrialLicenseFileName;
        private readonly List<string> _productTypes;

        public LicenseReactivationManager(
            LicenseReactivationStore store,
            ObservableCollection<SerialKeyType> licenseGuids,
            List<string> productTypes,
            string sa3LicenseDirectoryPath,
            string sa2LicenseDirectoryPath,
            string sa3TrialLicenseFileName
            )
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _licenseGuids = licenseGuids ?? throw new ArgumentNullException(nameof(licenseGuids));
            _sa3LicenseDirectoryPath = sa3LicenseDirectoryPath ?? throw new ArgumentNullException(nameof(sa3LicenseDirectoryPath));
            _sa2LicenseDirectoryPath = sa2LicenseDirectoryPath ?? throw new ArgumentNullException(nameof(sa2LicenseDirectoryPath));
            _sa3TrialLicenseFileName = sa3TrialLicenseFileName ?? throw new ArgumentNullException(nameof(sa3TrialLicenseFileName));
            _productTypes = productTypes ?? throw new ArgumentNullException(nameof(productTypes));
        }

        /// <summary>
        /// Returns nothing itself; the scanned list replaces the store's contents, so an empty scan
        /// empties the store.
        /// </summary>
        public void CanReactivateLicense()
        {
            var reactivableTypes = ScanAndValidate();
            _store.SetProducts(reactivableTypes);
        }

        private List<ReactivableProductType> ScanAndValidate()
        {
            var products = new List<ReactivableProductType>();

            // For example, 2024.1.9 is skipped while 2024.2 and 2024.2.1 pass.
            var minValidVersion = new Version(2024, 2);

            foreach ((var filePath, var productName) in ScanLicenseFiles())
            {
                if (!File.Exists(filePath))
                {
                    continue;
                }

                var rawText = File.ReadAllText(filePath)?.Trim();

                var data = DecodeLicenseData(rawText);

                if (data.Count == 0)
                {
                    continue;
                }

                // All nine keys exist after decoding because missing fields become empty strings.
                // A leading v, as in "v2024.2.1", is dropped, and an empty version fails TryParse
                // so the file is skipped.
                var licenseVersion = data["Version"].TrimStart('v', 'V');

                if (!Version.TryParse(licenseVersion, out var parsedVersion))
                {
                    continue;
                }

                // Only text that parses as true marks the license expired; empty or unparsable
                // text counts as not expired.
                var isExpiredInvalid = bool.TryParse(data["IsExpired"], out var isExpired) && isExpired;
                var isVersionInvalid = parsedVersion < minValidVersion;

                if (isExpiredInvalid || isVersionInvalid)
                {
                    continue;
                }

                // Only the fields the SA3 file-existence check reads are filled; Executable stays
                // empty because nothing is run.
                var sa3Options = new SA3Config
                {
                    Executable = "",
                    Key = FormatSerialKey(data["SerialKey"]),
                    LicenseTypes = _productTypes,
                    SA3LicenseDirectoryPath = _sa3LicenseDirectoryPath,
                    SA3TrialLicenseFileName = _sa3TrialLicenseFileName
                };

                var sa3Service = new LicenseService(sa3Options);

                // An SA3 license file for this key already exists, so there is nothing to
                // reactivate.
                if (sa3Service.IsLicenseInstalled())
                {
                    continue;
                }

                // IsExpired is false for every added entry because expired licenses were skipped
                // above.
                products.Add(new ReactivableProductType
                {
                    FilePath = filePath,
                    ProductName = productName,
                    SerialKey = data["SerialKey"],
                    Version = data["Version"],
                    IsExpired = isExpiredInvalid
                });
            }

            return products;
        }

        /// <summary>
        /// Expects the layout sa2-dir/product-GUID/.license, a file literally named .license. GUIDs
        /// without that file are left out of the result.
        /// </summary>
        private List<(string filePath, string productName)> ScanLicenseFiles()
        {
            if (_licenseGuids == null)
            {
                throw new ArgumentNullException(nameof(_licenseGuids));
            }

            if (_sa2LicenseDirectoryPath == null)
            {
                throw new ArgumentNullException(nameof(_sa2LicenseDirectoryPath));
            }

            var files = new List<(string filePath, string productName)>();

            foreach (var keyType in _licenseGuids)
            {
                var folderPath = Path.Combine(_sa2LicenseDirectoryPath, keyType.ProductGuid);
                var licensePath = Path.Combine(folderPath, ".license");

                if (Directory.Exists(folderPath) && File.Exists(licensePath))
                {
                    files.Add((licensePath, keyType.ProductName));
                }
            }

            return files;
        }

        /// <summary>
        /// Only the text before the first semicolon is read. Its comma-separated fields map by
        /// position to the nine names in keyOrder; extra fields are ignored and missing ones become
        /// empty. For example, "QUJD,MTIz" gives LicenseId "ABC" and SerialKey "123", and the other
        /// seven fields are empty. Blank input gives an empty dictionary, which the caller treats
        /// as a skip.
        /// </summary>
        private Dictionary<string, string> DecodeLicenseData(string input)
        {
            var result = new Dictionary<string, string>();

            if (string.IsNullOrWhiteSpace(input))
                return result;

            var payload = input.Split(';');

            if (payload.Length == 0)
                return result;

            var values = payload[0].Split(',');
            string[] keyOrder = ["LicenseId", "SerialKey", "Owner", "IsTrial", "ProductCode", "IsExpired", "Seats", "UsageCount", "Version"];

            for (int i = 0; i < keyOrder.Length; i++)
            {
                result[keyOrder[i]] = i < values.Length ? DecodeBase64(values[i]) : string.Empty;
            }

            return result;
        }

        private string DecodeBase64(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            try
            {
                // Restores stripped padding, so a value of length 6 gets 2 '=' to reach 8. Text
                // that is still not valid Base64 yields an empty string instead of an exception.
                var padding = (4 - value.Length % 4) % 4;
                value += new string('=', padding);

                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch (FormatException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Turns every x or X into 0, so "AB1X-xx" becomes "AB10-00"; a null key becomes an empty
        /// string.
        /// </summary>
        private string FormatSerialKey(string key)
        {
            return key?.Replace('x', '0').Replace('X', '0') ?? string.Empty;
        }
    }
}
