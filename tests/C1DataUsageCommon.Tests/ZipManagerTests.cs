/*
 * Checks that ZipManager creates missing parent folders, stores the bytes under the given entry
 * name, and that a second call to the same path replaces the archive rather than adding an entry.
 */
using C1DataUsageCommon.Infrastructure.DataTransformer;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

namespace C1DataUsageCommon.Tests
{
    public class ZipManagerTests
    {
        [Fact]
        public async Task Bytes_GoIntoAZipUnderTheEntryName_AndASecondCallReplacesTheArchive()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Neither root nor missing exists yet, so the first call must create both.
            var zipPath = Path.Combine(root, "missing", "report.zip");
            var zip = new ZipManager();

            await zip.CompressFromMemoryAsync(new byte[] { 1, 2, 3 }, "first.xlsx", zipPath);
            await zip.CompressFromMemoryAsync(new byte[] { 4, 5 }, "second.xlsx", zipPath);

            using (var archive = ZipFile.OpenRead(zipPath))
            using (var content = new MemoryStream())
            {
                var entry = Assert.Single(archive.Entries);
                Assert.Equal("second.xlsx", entry.FullName);
                entry.Open().CopyTo(content);
                Assert.Equal(new byte[] { 4, 5 }, content.ToArray());
            }
            Directory.Delete(root, true);
        }
    }
}
