/*
 * Answers two questions from an SA3 configuration. The first is whether a license file matching
 * the key exists on disk, searched in one subdirectory per configured license type with the trial
 * license file skipped. The second is whether the license checker reports a valid, non-trial
 * license of the expected edition for any configured product. For that check a descriptor is built
 * for each product and handed to SA3LicenseChecker with the product's feature name.
 */
using C1.Licensing.Configurations;
using C1.Licensing.LicensingSystems.SA3.LicenseChecker;
using C1.Licensing.Models;
using System;
using System.IO;

namespace C1.Licensing.LicensingSystems.SA3
{
    internal sealed class SA3Detector : ILicenseDetector
    {
        private readonly SA3Config _options;

        public SA3Detector(SA3Config options) => _options = options ?? throw new ArgumentNullException(nameof(options));

        public bool IsLicenseInstalled()
        {
            return SA3LicenseExists();
        }

        public bool IsLicenseValid()
        {
            return ValidateSa3License();
        }

        /// <summary>
        /// Returns true at the first product whose license edition equals the configured edition,
        /// whose state text is "Valid" and which is not a trial. A null license leaves the state
        /// null, so that product never passes, and a null products map gives false.
        /// </summary>
        private bool ValidateSa3License()
        {
            if (_options.Products == null)
            {
                return false;
            }

            foreach (var product in _options.Products.Values)
            {
                var productDesc = new DynamicProductDescriptor(product, _options.VendorCode ?? "1F");
                var license = SA3LicenseChecker.GetDesignTimeLicense(product.LicenseFeature.Feature, productDesc);

                var licenseEdition = license?.Edition;
                var licenseState = license?.State.ToString();
                var licenseTrial = license?.Trial ?? false;

                if (licenseEdition == product.LicenseFeature.Edition
                    && licenseState == "Valid"
                    && licenseTrial == false)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Throws rather than returning false when the key, the license types, the directory or the
        /// trial file name is missing. For example, with key ABC and type WinForms, a file named
        /// ABC.license or WinFormsABC.license in any letter case inside dir/WinForms counts. A file
        /// matching the trial name is skipped even if it would match.
        /// </summary>
        private bool SA3LicenseExists()
        {
            if (string.IsNullOrWhiteSpace(_options.Key))
            {
                throw new ArgumentException("License key not specified", nameof(_options.Key));
            }

            if (_options.LicenseTypes == null)
            {
                throw new ArgumentNullException(nameof(_options.LicenseTypes));
            }

            if (string.IsNullOrWhiteSpace(_options.SA3LicenseDirectoryPath))
            {
                throw new ArgumentException("License directory not specified");
            }

            if (string.IsNullOrWhiteSpace(_options.SA3TrialLicenseFileName))
            {
                throw new ArgumentException("Trial license filename not specified");
            }

            foreach (var productType in _options.LicenseTypes)
            {
                var directory = Path.Combine(_options.SA3LicenseDirectoryPath, productType);

                if (!Directory.Exists(directory))
                {
                    continue;
                }

                // Only files ending in .license are listed; license types whose folder does not
                // exist were already skipped.
                var files = Directory.EnumerateFiles(directory, "*.license");

                foreach (var file in files)
                {
                    var name = Path.GetFileName(file);

                    if (string.Equals(name, _options.SA3TrialLicenseFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var matchesKey = string.Equals(name, _options.Key + ".license", StringComparison.OrdinalIgnoreCase);
                    var matchesPrefixed = string.Equals(name, productType + _options.Key + ".license", StringComparison.OrdinalIgnoreCase);

                    if (matchesKey || matchesPrefixed)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Adapts a configured ProductType to the ProductDescriptor members the license checker
        /// reads.
        /// </summary>
        private class DynamicProductDescriptor : ProductDescriptor
        {
            private readonly ProductType _productType;

            public DynamicProductDescriptor(ProductType productType, string vendorCode)
            {
                _productType = productType ?? throw new ArgumentNullException(nameof(productType));
                Crypto.VendorCode = vendorCode;
            }

            public override string ProductName => _productType.Name;

            public override string Code => _productType.Code;

            public override Guid Guid => new Guid(_productType.Guid);

            /// <summary>
            /// Commas in the configured version become dots, so "2024,2,1" parses as 2024.2.1. A
            /// malformed version throws when this property is read.
            /// </summary>
            public override Version Version => Version.Parse(_productType.Version.Replace(",", "."));
        }
    }
}
