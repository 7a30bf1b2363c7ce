using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace C1DataUsageCommon.Infrastructure.DataTransformer
{
    public class ZipManager
    {
        /// <summary>
        /// Compresses data from memory (byte array) into a zip file on disk.
        /// </summary>
        /// <param name="fileData">The byte array from either Excel or CSV generation.</param>
        /// <param name="fileName">The name of the file inside the zip (e.g., "Report.xlsx").</param>
        /// <param name="destinationZipPath">Where to save the final zip.</param>
        public async Task CompressFromMemoryAsync(byte[] fileData, string fileName, string destinationZipPath)
        {
            try
            {
                // Ensure directory exists using the static Path class
                string directory = Path.GetDirectoryName(destinationZipPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    // Missing parent folders are created; a bare file name writes to the current
                    // directory.
                    Directory.CreateDirectory(directory);
                }

                // FileMode.Create truncates any existing zip, so each call makes an archive with a
                // single entry.
                using (FileStream zipToOpen = new FileStream(destinationZipPath, FileMode.Create))
                using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                {
                    ZipArchiveEntry reportEntry = archive.CreateEntry(fileName);

                    using (Stream entryStream = reportEntry.Open())
                    {
                        await entryStream.WriteAsync(fileData, 0, fileData.Length);
                    }
                }

                Console.WriteLine($"[Success] Zipping complete: {destinationZipPath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Error] Failed to create zip: {ex.Message}");
                // Rethrown after logging so callers still see the failure.
                throw;
            }
        }
    }
}
