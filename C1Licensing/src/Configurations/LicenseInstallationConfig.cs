namespace C1.Licensing.Configurations
{
    /// <summary>
    /// The SA3 client tool package, the paths of its two executables once installed, and the
    /// payload to extract when the install fails.
    /// </summary>
    public class LicenseInstallationConfig
    {
        public string ToolName { get; set; }

        public string ExecutableName { get; set; }

        public string Sa3ClientPath { get; set; }

        public string Sa3ClientUiPath { get; set; }

        public LicenseExtractionConfig ExtractionOptions { get; set; }
    }
}
