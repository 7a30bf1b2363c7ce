// Example: a usage manifest goes to JSON, is encrypted, stored in a local folder and in Azure Blob
// Storage (Azurite, named by AZURITE_BLOB_ENDPOINT), fetched back for its month, and counted per
// SKU into an Excel workbook zipped into the export folder. Run from the repository's root:
// bash .ci/with-services dotnet run --project examples/DataUsageExample -- <export folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using C1DataUsageCommon.Infrastructure.DataStorage;
using C1DataUsageCommon.Infrastructure.DataTransformer;
using C1DataUsageCommon.Models.DataUsage;
using C1DataUsageCommon.Models.Repositories;

namespace DataUsageExample
{
    internal static class Program
    {
        // Azurite's documented development account.
        private const string AccountName = "devstoreaccount1";
        /// <summary>
        /// Used only to build the shared-key credential that creates the container and signs its
        /// SAS URL; the manager below works through that URL alone.
        /// </summary>
        private const string AccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        /// <summary>
        /// The count step indexes this map directly, so an installed SKU missing here throws
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> ProductNames = new Dictionary<string, string>
        {
            ["C1S-ENT"] = "Charts Suite",
            ["GRD-PRO"] = "Grid Pro"
        };

        private static async Task Main(string[] args)
        {
            // Throws IndexOutOfRangeException when no export folder is passed.
            var exportFolder = args[0];
            // Year and Month, used for the blob path and the monthly fetch, come from Timestamp,
            // as the JSON round-trip test checks, so this run lands in the current UTC month.
            var manifest = new UsageManifest
            {
                ManifestGUID = Guid.NewGuid().ToString(),
                MachineID = Environment.MachineName,
                OS = Environment.OSVersion.ToString(),
                Source = "Installer",
                SourceVersion = "2025.1",
                Timestamp = DateTime.UtcNow.Ticks,
                Activities = new List<ActivitySchema>
                {
                    new ActivitySchema { Action = "Installed", ProductSKU = "C1S-ENT", ProductVersion = "2025.1", Framework = "net8.0", Status = "Success" },
                    new ActivitySchema { Action = "Installed", ProductSKU = "GRD-PRO", ProductVersion = "2025.1", Framework = "net48", Status = "Success" },
                    new ActivitySchema { Action = "Installed", ProductSKU = "C1S-ENT", ProductVersion = "2025.1", Framework = "net9.0", Status = "Success" },
                    new ActivitySchema { Action = "Repaired", ProductSKU = "C1S-ENT", ProductVersion = "2025.1", Framework = "net8.0", Status = "Success" }
                }
            };

            var json = new JsonOperator();
            var manifestJson = json.ToJson(manifest);
            Console.WriteLine($"JSON: {manifestJson}");
            // Every manifest fetched below must decrypt under these same credentials; a blob
            // written under others makes Decrypt throw CryptographicException and stops the count.
            var encryption = new Aes256HmacEncryption(new EncryptionCredentials { Password = "example-password", Salt = "example-salt" });
            var encrypted = encryption.Encrypt(manifestJson);
            Console.WriteLine($"Encrypted: {encrypted.Length} Base64 characters");

            // The local file is named after the new manifest GUID, so each run writes its own
            // file.
            var export = new ExportSettings { FolderPath = exportFolder, FileName = manifest.ManifestGUID, Extension = ".txt" };
            var local = new LocalStorageManager(export);
            // IsAvailable creates a missing folder, as the storage tests show, so it runs before
            // PushAsync.
            Console.WriteLine($"Local folder available: {await local.IsAvailable()}");
            Console.WriteLine($"Stored at {export.FullPath}: {await local.PushAsync(encrypted, export.FullPath)}");

            var container = new BlobContainerClient(new Uri($"{Environment.GetEnvironmentVariable("AZURITE_BLOB_ENDPOINT")}/usage"), new StorageSharedKeyCredential(AccountName, AccountKey));
            // The container name is fixed, so blobs from earlier runs stay in it.
            await container.CreateIfNotExistsAsync();
            var source = new SourceSettings
            {
                SasUrl = container.GenerateSasUri(BlobContainerSasPermissions.All, DateTimeOffset.UtcNow.AddHours(1)).ToString(),
                ContainerName = container.Name,
                BlobPath = "Batches"
            };
            var blobs = new BlobContainerManager(source);
            // Built as BlobPath/year/two-digit month/GUID.txt, so month 3 becomes 03, matching the
            // prefix FetchMonthlyDataAsync reads.
            var blobPath = $"{source.BlobPath}/{manifest.Year}/{manifest.Month:D2}/{manifest.ManifestGUID}.txt";
            Console.WriteLine($"Uploaded {blobPath}: {await blobs.PushAsync(encrypted, blobPath)}");
            // Returns every blob under this month's prefix, earlier runs' manifests included, so
            // counts can exceed this manifest's own.
            var monthly = await blobs.FetchMonthlyDataAsync(manifest.Month, manifest.Year);
            Console.WriteLine($"Fetched {monthly.Count} manifest(s) for {manifest.Year}-{manifest.Month:D2}");

            // Each blob is decrypted and read as one manifest or a list, then only Installed
            // activities are grouped by SKU. This manifest alone gives C1S-ENT 2 and GRD-PRO 1,
            // its Repaired row dropped; broken JSON gives an empty list and adds nothing.
            var counts = monthly
                .SelectMany(data => json.FromPossibleList<UsageManifest>(encryption.Decrypt(data)))
                .SelectMany(read => read.Activities)
                .Where(activity => activity.Action == "Installed")
                .GroupBy(activity => activity.ProductSKU)
                .Select(sku => new SkuInstallationCount { ProductName = ProductNames[sku.Key], SkuCode = sku.Key, InstallationCount = sku.Count() })
                .ToList();
            foreach (var count in counts)
            {
                Console.WriteLine($"  {count.SkuCode} ({count.ProductName}): {count.InstallationCount} installation(s)");
            }

            // The workbook exists only in memory and becomes the zip entry usage.xlsx; a second
            // run in the same month replaces this zip, as the zip tests show.
            var workbook = await new ExcelWriter().WriteToMemoryAsync(counts);
            var zipPath = Path.Combine(exportFolder, $"usage-{manifest.Year}-{manifest.Month:D2}.zip");
            await new ZipManager().CompressFromMemoryAsync(workbook, "usage.xlsx", zipPath);
            Console.WriteLine($"Workbook of {workbook.Length} bytes zipped into {zipPath}");
        }
    }
}
