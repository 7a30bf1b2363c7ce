namespace C1DataUsageCommon.Models.DataUsage
{
    //To get usage of each installation
    public class SkuInstallationCount
    {
        /// <summary>
        /// Plain row shape for spreadsheet export; no logic attached.
        /// </summary>
        public string ProductName {  get; set; }
        public string SkuCode { get; set; }
        public int InstallationCount { get; set; }
    }
}
