using System.Collections.Generic;

namespace C1.Licensing.Configurations
{
    /// <summary>
    /// SA2 settings: the product to activate and the files, relative to BasePath, that a valid
    /// license needs.
    /// </summary>
    public class SA2Config : LicenseManagerConfig
    {
        public string ProductGuid { get; set; }

        public string BasePath { get; set; }

        public List<string> RequiredFiles { get; set; }
    }
}
