using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using C1DataUsageCommon.Models.Repositories;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace C1DataUsageCommon.Infrastructure.DataStorage
{
    public class BlobContainerManager
    {
        SourceSettings _settings;
        public BlobContainerManager(SourceSettings settings)
        {
            _settings = settings;
        }
        /// <summary>
        /// Overwrites any blob with the same path. All errors, including bad SasUrl, are replaced
        /// by one generic exception and the cause is lost.
        /// </summary>
        public async Task<bool> PushAsync(string payload, string blobPath)
        {
            try
            {
                var builder = new UriBuilder(_settings.SasUrl);
                // Joins with exactly one slash, e.g. ".../c" + "/a/b.json" becomes
                // ".../c/a/b.json"; the SAS query string is kept.
                builder.Path = builder.Path.TrimEnd('/') + "/" + blobPath.TrimStart('/');

                BlobClient blobClient = new BlobClient(builder.Uri);
                // Upload raw data. Telemetry is usually already JSON/Log formatted.
                await blobClient.UploadAsync(BinaryData.FromString(payload), overwrite: true).ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                throw new Exception("Failed to upload data to Azure Blob Storage.");
            }
        }

        /// <summary>
        /// Returns null on any failure, including one failed download, but an empty list when
        /// nothing matches.
        /// </summary>
        public async Task<List<string>> FetchMonthlyDataAsync(int month, int year)
        {
            try
            {
                var containerClient = new BlobContainerClient(new Uri(_settings.SasUrl));

                //ConcurrentBag to safely collect results from multiple threads
                var allData = new ConcurrentBag<string>();

                // Two-digit month so prefixes match, e.g. 3 becomes "03".
                string monthStr = month.ToString("D2");

                // Prefix: Batches/YYYY/MM/
                string prefix = $"{_settings.BlobPath}/{year}/{monthStr}/";

                var blobPages = containerClient.GetBlobsAsync(new GetBlobsOptions { Prefix = prefix }).AsPages();

                //List to hold all our parallel download tasks
                var blobTasks = new List<Task>();

                await foreach (var page in blobPages)
                {
                    // Downloads start while paging continues; nothing limits how many run at once.
                    foreach (var blobItem in page.Values)
                    {
                        //create a task for each blob download
                        blobTasks.Add(Task.Run(async () =>
                        {
                            var blobClient = containerClient.GetBlobClient(blobItem.Name);
                            Console.WriteLine($"Downloading data from: {blobItem.Name}");
                            //No log file or user detail maintained.
                            var downloadResponse = await blobClient.DownloadContentAsync();

                            //Add result to the thread-safe collection
                            allData.Add(downloadResponse.Value.Content.ToString());
                        }));
                    }
                }

                await Task.WhenAll(blobTasks);
                // Order is not preserved; ConcurrentBag gives items in any order.
                return allData.ToList();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Listing errors are logged and null is returned, so a partial list never looks like
        /// success; an empty list means nothing matches.
        /// </summary>
        public async Task<List<string>> FetchBlobsByPrefixAsync(string prefix)
        {
            var blobNames = new List<string>();
            try
            {
                var containerClient = new BlobContainerClient(new Uri(_settings.SasUrl));

                // Use the provided prefix
                var blobPages = containerClient.GetBlobsAsync(new GetBlobsOptions { Prefix = prefix }).AsPages();

                await foreach (var page in blobPages)
                {
                    foreach (var blobItem in page.Values)
                    {
                        blobNames.Add(blobItem.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error listing blobs with prefix {prefix}: {ex.Message}");
                return null;
            }
            return blobNames;
        }

        /// <summary>
        /// Copy then delete is not atomic; a failure after the copy leaves the blob in both places
        /// and returns false.
        /// </summary>
        public async Task<bool> RelocateBlobAsync(string sourceBlobName, string destinationBlobName)
        {
            try
            {
                var containerClient = new BlobContainerClient(new Uri(_settings.SasUrl));
                var sourceClient = containerClient.GetBlobClient(sourceBlobName);
                var destClient = containerClient.GetBlobClient(destinationBlobName);

                // 1. Start the copy operation
                var copyOperation = await destClient.StartCopyFromUriAsync(sourceClient.Uri);

                // 2. Wait for copy to complete (Required before deleting source)
                await copyOperation.WaitForCompletionAsync();

                // 3. Delete Source
                // deleteIfExists is safe to call even if already handled by another thread
                await sourceClient.DeleteIfExistsAsync();

                return true;
            }
            catch (Exception ex)
            {
                // Log: Move failed (e.g., 404 if already moved by another task, or 409 conflict)
                Console.WriteLine($"Failed to relocate blob: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// False covers both a missing blob and an error.
        /// </summary>
        public async Task<bool> DeleteBlobAsync(string blobName)
        {
            try
            {
                var containerClient = new BlobContainerClient(new Uri(_settings.SasUrl));
                var blobClient = containerClient.GetBlobClient(blobName);

                // DeleteIfExists returns false if the file wasn't there
                return await blobClient.DeleteIfExistsAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting blob {blobName}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Any exception becomes a throw, while non-200/403 replies return false.
        /// </summary>
        public async Task<bool> IsStorageReachableAsync()
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                try
                {
                    // Lightweight HEAD request on the root container URL
                    var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Head, _settings.SasUrl);
                    var response = await client.SendAsync(request).ConfigureAwait(false);

                    // Any status code is cast even if it is not defined in the enum; those fall to
                    // default.
                    RepoHealthStatus status = (RepoHealthStatus)response.StatusCode;

                    return IsValidForUpload(status);
                }
                catch
                {
                    throw new Exception("Unable to reach Azure Blob Storage endpoint.");
                }
            }
        }

        /// <summary>
        /// 403 counts as usable, so this proves reachability, not permission.
        /// </summary>
        private bool IsValidForUpload(RepoHealthStatus status)
        {
            switch (status)
            {
                case RepoHealthStatus.Ready:
                    return true;
                case RepoHealthStatus.Restricted:
                    // It exists and responds, but the request is forbidden.
                    // In many SAS setups, this is fine for PUT/POST.
                    return true;
                case RepoHealthStatus.Offline:
                case RepoHealthStatus.NotFound:
                    return false;
                default:
                    return false;
            }
        }
    }
}
