namespace C1DataUsageCommon.Models.DataUsage
{
    //This is schema of each installation action recorded on client.
    //Actions can be : Installed,Modified, Repaired, Uninstalled, Restored
    public class ActivitySchema
    {
        /// <summary>
        /// Free text; nothing here limits it to the listed action names.
        /// </summary>
        public string Action { get; set; }
        public string ProductSKU { get; set; }
        public string ProductVersion { get; set; }
        public string Framework { get; set; }
        public string Status { get; set; }
    }
}
