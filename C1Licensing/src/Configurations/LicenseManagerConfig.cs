namespace C1.Licensing.Configurations
{
    /// <summary>
    /// Settings both license tools share: the tool to run and the serial key. LicenseService picks
    /// the license system from the runtime type, SA3Config or SA2Config.
    /// </summary>
    public class LicenseManagerConfig
    {
        public string Executable { get; set; }

        public string Key { get; set; }
    }
}
