using System.IO;

namespace C1DataUsageCommon.Models.Repositories
{
    //This is to store the export telemetry location on client.
    public class ExportSettings
    {
        public string FolderPath { get; set; }
        public string FileName { get; set; }
        public string Extension { get; set; }
        /// <summary>
        /// Path.Combine throws if FolderPath is null; Extension should include its leading dot,
        /// e.g. "report" + ".zip".
        /// </summary>
        public string FullPath => Path.Combine(FolderPath, $"{FileName}{Extension}");
    }
}
