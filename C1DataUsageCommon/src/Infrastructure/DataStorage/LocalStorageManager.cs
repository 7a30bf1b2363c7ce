/*
 * Writes and deletes telemetry files on local disk, with the root folder taken from the settings.
 * IsAvailable makes sure that folder exists, PushAsync writes a payload to a given path, and
 * DeleteFile removes one. The two async methods run synchronously and return completed tasks; they
 * return true or throw, while DeleteFile reports failures as false.
 */
using C1DataUsageCommon.Models.Repositories;
using System;
using System.IO;
using System.Threading.Tasks;

namespace C1DataUsageCommon.Infrastructure.DataStorage
{
    public class LocalStorageManager
    {
        ExportSettings _settings;
        public LocalStorageManager(ExportSettings settings)
        {
            _settings = settings;
        }

        public bool DeleteFile(string filePath)
        {
            // Blank or null paths are rejected before the file system is touched.
            if (string.IsNullOrWhiteSpace(filePath)) return false;

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                // A file that is already gone still counts as success, so repeated deletes return
                // true.
                return true;
            }
            catch (IOException ex)
            {
                // File might be locked by a process
                Console.WriteLine($"Error deleting telemetry file: {ex.Message}");
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine($"Access denied to path: {ex.Message}");
                return false;
            }
        }
        public Task<bool> IsAvailable()
        {
            try
            {
                // Check if the root directory exists, create it if not
                if (!Directory.Exists(_settings.FolderPath))
                {
                    Directory.CreateDirectory(_settings.FolderPath);
                }

                return Task.FromResult(true);
            }
            catch (Exception)
            {
                // The original error is replaced by this message, so callers see only that setup
                // failed.
                throw new Exception("Unable to access or create the local directory for telemetry storage.");
            }
        }
        /// <summary>
        /// An existing file is replaced.
        /// </summary>
        public Task<bool> PushAsync(string payload, string filePath)
        {
            try
            {
                // 1. Define path and ensure directory exists
                string directory = Path.GetDirectoryName(filePath);
                // A bare file name has no directory part, so nothing is created and the file is
                // written relative to the working directory.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(filePath, payload);

                return Task.FromResult(true);
            }
            catch (Exception)
            {
                throw new Exception("Failed to write telemetry data to local storage.");
            }
        }
    }
}
