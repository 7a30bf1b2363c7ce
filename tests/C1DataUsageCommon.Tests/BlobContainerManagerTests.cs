/*
 * Exercises BlobContainerManager through a SAS URL: push, monthly fetch, prefix listing,
 * relocation and deletion on a fresh container, then what each call does when no server answers.
 * Every test creates a container with a random name, so runs never see each other's blobs.
 */
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using C1DataUsageCommon.Infrastructure.DataStorage;
using C1DataUsageCommon.Models.Repositories;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace C1DataUsageCommon.Tests
{
    /// <summary>
    /// Runs against Azurite, which .ci/with-services starts and names in AZURITE_BLOB_ENDPOINT.
    /// </summary>
    public class BlobContainerManagerTests
    {
        // Azurite's documented development account.
        private const string AccountName = "devstoreaccount1";
        private const string AccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        /// <summary>
        /// Creates the container with the shared key, then gives the manager only a one-hour SAS
        /// URL with every permission.
        /// </summary>
        private static SourceSettings NewContainer()
        {
            var endpoint = Environment.GetEnvironmentVariable("AZURITE_BLOB_ENDPOINT")
                ?? throw new InvalidOperationException("AZURITE_BLOB_ENDPOINT is not set: run the tests through bash .ci/with-services.");
            var container = new BlobContainerClient(new Uri($"{endpoint}/usage{Guid.NewGuid():N}"), new StorageSharedKeyCredential(AccountName, AccountKey));
            container.Create();
            var sasUrl = container.GenerateSasUri(BlobContainerSasPermissions.All, DateTimeOffset.UtcNow.AddHours(1));
            return new SourceSettings { SasUrl = sasUrl.ToString(), ContainerName = container.Name, BlobPath = "Batches" };
        }

        [Fact]
        public async Task Blobs_ArePushedFetchedByMonthListedMovedAndDeleted()
        {
            var blobs = new BlobContainerManager(NewContainer());

            Assert.True(await blobs.PushAsync("{\"n\":1}", "Batches/2025/03/a.json"));
            Assert.True(await blobs.PushAsync("{\"n\":2}", "/Batches/2025/03/b.json"));

            // Fetch order is not asserted, hence the sort; month 3 reads the 03 folder and month 4
            // finds nothing.
            Assert.Equal(new[] { "{\"n\":1}", "{\"n\":2}" }, (await blobs.FetchMonthlyDataAsync(3, 2025)).OrderBy(data => data));
            Assert.Empty(await blobs.FetchMonthlyDataAsync(4, 2025));
            Assert.Equal(new[] { "Batches/2025/03/a.json", "Batches/2025/03/b.json" }, await blobs.FetchBlobsByPrefixAsync("Batches/2025/03/"));
            Assert.True(await blobs.RelocateBlobAsync("Batches/2025/03/a.json", "Processed/2025/03/a.json"));
            // After the move the source is gone from Batches and the copy appears under Processed.
            Assert.Equal(new[] { "Batches/2025/03/b.json" }, await blobs.FetchBlobsByPrefixAsync("Batches/"));
            Assert.Equal(new[] { "Processed/2025/03/a.json" }, await blobs.FetchBlobsByPrefixAsync("Processed/"));
            Assert.True(await blobs.DeleteBlobAsync("Batches/2025/03/b.json"));
            // Deleting a blob that no longer exists returns false rather than throwing.
            Assert.False(await blobs.DeleteBlobAsync("Batches/2025/03/b.json"));
        }

        [Fact]
        public async Task WhereNothingListens_PushAndReachabilityThrow_AndFetchesReturnNull()
        {
            // Nothing listens on loopback port 1, so every call fails to connect.
            var blobs = new BlobContainerManager(new SourceSettings { SasUrl = "http://127.0.0.1:1/devstoreaccount1/usage?sv=2025-01-05&sig=none", BlobPath = "Batches" });

            // Started together, as the storage client retries each call for a while.
            var push = Assert.ThrowsAsync<Exception>(() => blobs.PushAsync("{}", "Batches/2025/03/a.json"));
            var reach = Assert.ThrowsAsync<Exception>(() => blobs.IsStorageReachableAsync());
            var monthly = blobs.FetchMonthlyDataAsync(3, 2025);
            var listed = blobs.FetchBlobsByPrefixAsync("Batches/");

            // Push and reachability raise exceptions with fixed messages, while the two fetches
            // swallow the failure and return null rather than an empty list.
            Assert.Equal("Failed to upload data to Azure Blob Storage.", (await push).Message);
            Assert.Equal("Unable to reach Azure Blob Storage endpoint.", (await reach).Message);
            Assert.Null(await monthly);
            Assert.Null(await listed);
        }
    }
}
