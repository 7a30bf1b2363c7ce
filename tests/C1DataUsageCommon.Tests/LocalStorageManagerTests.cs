/*
 * Checks LocalStorageManager on a fresh folder under the temp path: IsAvailable creates the
 * missing folder, PushAsync writes the payload verbatim to the full path, and DeleteFile removes
 * it.
 */
using C1DataUsageCommon.Infrastructure.DataStorage;
using C1DataUsageCommon.Models.Repositories;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace C1DataUsageCommon.Tests
{
    public class LocalStorageManagerTests
    {
        /// <summary>
        /// Each test instance gets a new GUID parent folder; xUnit builds one instance per test, so
        /// the two tests never share a folder.
        /// </summary>
        private readonly ExportSettings _settings = new ExportSettings
        {
            FolderPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "export"),
            FileName = "usage",
            Extension = ".json"
        };

        [Fact]
        public async Task Export_CreatesTheFolder_WritesThePayload_AndDeletesIt()
        {
            var storage = new LocalStorageManager(_settings);

            Assert.True(await storage.IsAvailable());
            Assert.True(Directory.Exists(_settings.FolderPath));
            Assert.True(await storage.PushAsync("{\"Mode\":1}", _settings.FullPath));
            Assert.Equal("{\"Mode\":1}", File.ReadAllText(_settings.FullPath));
            Assert.True(storage.DeleteFile(_settings.FullPath));
            Assert.False(File.Exists(_settings.FullPath));
            // Removes the GUID parent, along with the export folder that IsAvailable created.
            Directory.Delete(Path.GetDirectoryName(_settings.FolderPath), true);
        }

        [Fact]
        public void DeleteFile_IsTrueForAMissingFile_AndFalseForABlankPath()
        {
            var storage = new LocalStorageManager(_settings);

            // The file was never written, so a missing file still counts as deleted; the blank
            // path is the false case.
            Assert.True(storage.DeleteFile(_settings.FullPath));
            Assert.False(storage.DeleteFile(" "));
        }
    }
}
