using System.Collections.Generic;
using C1.Licensing.Models;

namespace C1.Licensing.Configurations
{
    /// <summary>
    /// SA3 settings: where installed licenses are looked for, and the products to register and
    /// validate.
    /// </summary>
    public class SA3Config : LicenseManagerConfig
    {
        public List<string> LicenseTypes { get; set; }

        public string SA3LicenseDirectoryPath { get; set; }

        public string SA3TrialLicenseFileName { get; set; }

        public Dictionary<string, ProductType> Products { get; set; }

        public string VendorCode { get; set; }

        public string EvalKey { get; set; }
    }
}
