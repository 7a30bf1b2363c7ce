namespace C1.Licensing.Configurations
{
    /// <summary>
    /// The embedded payload with the name it is written under, and the extractor that unpacks it.
    /// </summary>
    public class LicenseExtractionConfig
    {
        public byte[] FileToExtract { get; set; }

        public string FileName { get; set; }

        public byte[] Extractor { get; set; }
    }
}
