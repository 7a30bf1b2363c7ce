/*
 * Supplies a folder of tool files unpacked from an archive that is carried in memory, reusing an
 * earlier unpack when one is found. ExtractSA3Resources first looks in the temp directory for a
 * non-empty "SA3tempE_" folder and returns the newest one. Otherwise it writes the archive into a
 * new "SA3tempF_" folder and calls Unzip. Unzip gets a path from Extract7ZipExe, which writes the
 * extractor bytes into another "SA3tempF_" folder, runs that program with its output pointed at a
 * new "SA3tempE_" folder, and deletes the program's folder afterwards. Only the "SA3tempE_" folder
 * survives a successful call.
 */
using C1.Licensing.Configurations;
using System;
using System.IO;
using System.Linq;

namespace C1.Licensing.Services
{
    /// <summary>
    /// Specialized extractor for License Manager resources.
    /// Handles extraction of tools and resources required for license management operations.
    /// </summary>
    internal class LicenseManagerExtractor
    {
        /// <summary>
        /// Archive bytes, written to disk under _fileName before they are unpacked.
        /// </summary>
        private readonly byte[] _fileToExtract;
        private readonly string _fileName;
        /// <summary>
        /// Bytes of the executable that Unzip runs to unpack the archive.
        /// </summary>
        private readonly byte[] _extractor;

        /// <summary>
        /// Each required option throws ArgumentNullException when null. The parameter name passed
        /// is the member name only, for example "FileToExtract".
        /// </summary>
        public LicenseManagerExtractor(LicenseExtractionConfig options)
        {
            _fileToExtract = options.FileToExtract ?? throw new ArgumentNullException(nameof(options.FileToExtract));
            _fileName = options.FileName ?? throw new ArgumentNullException(nameof(options.FileName));
            _extractor = options.Extractor ?? throw new ArgumentNullException(nameof(options.Extractor));
        }

        public string ExtractSA3Resources()
        {
            // Empty folders are skipped, so a destination that was created but never filled is not
            // reused. With one empty newer folder and one filled older folder, the older one is
            // returned.
            var reusableDirOnTempPath = Directory.EnumerateDirectories(Path.GetTempPath(), "SA3tempE_*") // all leftovers
                .Select(d => new DirectoryInfo(d))              // wrap
                .Where(d => d.EnumerateFileSystemInfos().Any()) // non-empty only
                .OrderByDescending(d => d.CreationTimeUtc)
                .FirstOrDefault();

            if (reusableDirOnTempPath is not null)
            {
                return reusableDirOnTempPath.FullName; // already extracted - reuse
            }

            // 1. Create temp storage for your payload
            var tempZipDir = Path.Combine(Path.GetTempPath(), $"SA3tempF_{Guid.NewGuid()}");
            // The "SA3tempF_" prefix marks short-lived folders, and "SA3tempE_" marks kept
            // results. The installer deletes folders with either prefix after a successful tool
            // install.
            Directory.CreateDirectory(tempZipDir);

            // 2. Final destination. Where the DLLs will live
            var dllTempPath = Path.Combine(Path.GetTempPath(), $"SA3tempE_{Guid.NewGuid()}");
            Directory.CreateDirectory(dllTempPath);

            // 3. Write the embedded zip into temp
            var zipPath = Path.Combine(tempZipDir, _fileName);
            if (!File.Exists(zipPath))
                File.WriteAllBytes(zipPath, _fileToExtract);

            // 4. Use 7-Zip to extract directly into the DLL folder
            try
            {
                // Unzip throws if the archive is missing or the extractor exits with a non-zero
                // code.
                Unzip(zipPath, dllTempPath);
            }
            catch
            {
                // A failed extraction may leave part of the files; drop them so no later call reuses them
                try
                {
                    Directory.Delete(dllTempPath, true);
                }
                catch
                {
                    /* ignore */
                }
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
            finally
            {
                // 5. Clean up the *payload* folder, keep dllTempPath once extracted
                try
                {
                    // This runs on success and on failure, so the written archive copy never
                    // outlives the call.
                    Directory.Delete(tempZipDir, true);
                }
                catch
                {
                    /* ignore */
                }
            }

            return dllTempPath;
        }

        // Extracts the embedded 7z.exe, then calls it to unpack.
        private void Unzip(string zipPath, string extractPath)
        {
            // Checked before the extractor is written to disk, so a missing archive leaves nothing
            // behind.
            if (!File.Exists(zipPath))
                throw new FileNotFoundException("Zip file not found", zipPath);

            // Each call writes a fresh copy of the extractor into its own folder, and the finally
            // block removes it.
            var exe = Extract7ZipExe();
            try
            {
                // The "x" command extracts with full paths, "-o" sets the output folder with no
                // space after it, and "-y" answers yes to any prompt, so nothing waits for input.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = $"x \"{zipPath}\" -o\"{extractPath}\" -y",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                using (var process = System.Diagnostics.Process.Start(psi))
                {
                    // Read output streams
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();

                    process.WaitForExit();
                    // A non-zero exit code becomes an exception, and ExtractSA3Resources then
                    // deletes the partial destination folder.
                    if (process.ExitCode != 0)
                        throw new Exception($"7za failed: {error} with output: {output}");
                }
            }
            finally
            {
                try
                {
                    // Removes the whole folder that holds the extractor, not just the executable.
                    Directory.Delete(Path.GetDirectoryName(exe), true);
                }
                catch
                {
                    /* ignore */
                }
            }
        }

        // Drops 7z.exe into a temp folder and returns its path.
        private string Extract7ZipExe()
        {
            var extractorDir = Path.Combine(Path.GetTempPath(), $"SA3tempF_{Guid.NewGuid()}");
            Directory.CreateDirectory(extractorDir);
            var base7zPath = Path.Combine(extractorDir, "7za_temp.exe");
            // FileMode.CreateNew throws if the file exists. The folder has a new GUID name, so the
            // file is always new.
            using (var stream = new FileStream(base7zPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(_extractor, 0, _extractor.Length);
            }

            return base7zPath;
        }
    }
}
