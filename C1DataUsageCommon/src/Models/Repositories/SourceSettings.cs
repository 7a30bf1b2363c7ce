namespace C1DataUsageCommon.Models.Repositories
{
    //This is to store the Source telemetry location on server.
    public class SourceSettings
    {
        /// <summary>
        /// Used as both the container address and the base for per-blob URLs, so it must point at
        /// the container.
        /// </summary>
        public string SasUrl { get; set; }
        public string ContainerName { get; set; }
        /// <summary>
        /// Folder prefix for monthly reads, joined as BlobPath/YYYY/MM/.
        /// </summary>
        public string BlobPath { get; set; }
    }
}
