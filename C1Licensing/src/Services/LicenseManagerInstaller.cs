/*
 * Resolves the path of a tool executable. It prefers a global dotnet tool install that it keeps
 * current against the highest stable version listed on nuget.org. InstallSA3ClientTool compares
 * the installed store version with the NuGet version, and when an update is needed it removes the
 * old install and runs "dotnet tool install". After a successful install it deletes every
 * "SA3tempE_" and "SA3tempF_" temp folder. If anything in that path throws, ExtractSA3Resources
 * falls back to LicenseManagerExtractor and searches the unpacked files for the requested name.
 */
using C1.Licensing.Configurations;
using C1.Licensing.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace C1.Licensing.Services
{
    /// <summary>
    /// Public entry point. All configuration comes from the LicenseInstallationConfig given to the
    /// constructor.
    /// </summary>
    public class LicenseManagerInstaller
    {
        private readonly LicenseInstallationConfig _options;
        public LicenseManagerInstaller(LicenseInstallationConfig options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public string GetSA3ExecutablePath(string executableName)
        {
            var extractedPath = ExtractSA3Resources(executableName);
            // Null means the fallback search found no file with that name.
            return extractedPath ?? throw new FileNotFoundException("Executable could not be extracted");
        }

        /// <summary>
        /// Installs or updates the tool and returns the requested executable path; if that fails,
        /// extracts the embedded payload and searches it for the executable.
        /// </summary>
        private string ExtractSA3Resources(string executableName)
        {
            // The installed branch does not check that the chosen path exists.
            string extractedPath;
            // Names other than _options.ExecutableName all map to the UI path.
            try
            {
                // install or update the tool if needed
                InstallSA3ClientTool();
                //get tool exe path
                extractedPath = executableName == _options.ExecutableName ? _options.Sa3ClientPath : _options.Sa3ClientUiPath;
            }
            catch
            {
                // extract the payload manually if the tool is not installed / failed to install
                var extractor = new LicenseManagerExtractor(_options.ExtractionOptions);
                // Runs only after the install path threw, for example when dotnet failed or a temp
                // folder could not be removed.
                extractedPath = extractor.ExtractSA3Resources();
                // The search is recursive and returns the first match, or null when there is none.
                extractedPath = Directory.GetFiles(extractedPath, executableName, SearchOption.AllDirectories).FirstOrDefault();
            }
            return extractedPath;
        }

        private void InstallSA3ClientTool()
        {
            // check if the tool is already installed
            if (File.Exists(_options.Sa3ClientPath) && File.Exists(_options.Sa3ClientUiPath))
            {
                // check if an update is available
                var latestVersion = GetLatestNuGetVersion(_options.ToolName);

                // if the latest version is the newest, don't update
                var installedVersion = GetInstalledVersionFromStore(_options.ToolName);
                // Skips the update only when both versions are known and the installed one is not
                // older. For example, installed 1.2.0 with latest 1.2.0 returns early, while
                // latest 1.3.0 leads to cleanup and reinstall. If either lookup returned null, the
                // tool is reinstalled.
                if (installedVersion is not null
                    && latestVersion is not null
                    && new Version(latestVersion) <= new Version(installedVersion))
                {
                    return;
                }

                // updating. cleanup and reinstall.
                CleanupOldInstallation(_options.ToolName, _options.Sa3ClientPath);
            }

            string command = $"tool install --global {_options.ToolName}";
            // Throws when dotnet exits with a non-zero code, which sends the caller to the
            // extraction fallback.
            StartExecutableProcess("dotnet", command, out string installOutput, out string installError);
            // ReadToEnd returns a string, so in practice this fails only when standard output was
            // empty.
            if (string.IsNullOrEmpty(installOutput) && installError is not null)
                throw new Exception($"SA3 Client installation failed: {installOutput}. Error: {installError}");

            // Removes leftovers from earlier extractions, including any folder the extractor could
            // otherwise reuse.
            var dirPatterns = new[] { "SA3tempE_*", "SA3tempF_*" };
            foreach (var pattern in dirPatterns)
            {
                var allPaths = Directory.EnumerateDirectories(Path.GetTempPath(), pattern);
                foreach (var path in allPaths)
                {
                    try
                    {
                        Directory.Delete(path, recursive: true);
                    }
                    catch (IOException ex)
                    {
                        // Only IOException is caught here. Any other exception ends the loop and
                        // reaches the caller's catch.
                        Console.WriteLine($"Could not delete {path}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the highest folder name under the tool's store that parses as a Version, or
        /// null. For example, folders "1.2.0" and "1.10.0" give "1.10.0". A name such as
        /// "2.0.0-beta" is skipped.
        /// </summary>
        private string GetInstalledVersionFromStore(string toolName)
        {
            // Path format: ~/.dotnet/tools/.store/<toolname_lowercase>/<version>/
            try
            {
                string storePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".dotnet", "tools", ".store", toolName.ToLower());

                if (!Directory.Exists(storePath))
                    return null;

                var allVersions = Directory.GetDirectories(storePath)
                    .Select(d => Path.GetFileName(d))
                    .Where(name => Version.TryParse(name, out _))
                    .Select(name => new Version(name))
                    .OrderByDescending(v => v)
                    .ToList();

                // Version.ToString keeps only the components that were parsed, so "1.2" stays
                // "1.2".
                return allVersions.FirstOrDefault()?.ToString();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the highest stable version from the NuGet flat-container index, or null on any
        /// network or parse error. Prerelease strings fail Version.TryParse and are excluded.
        /// </summary>
        private string GetLatestNuGetVersion(string toolName)
        {
            // grab the latest version from nuget.org
            try
            {
                string url = $"https://api.nuget.org/v3-flatcontainer/{toolName.ToLower()}/index.json";
                using (var httpClient = new HttpClient())
                {
                    // Blocks on the asynchronous request, so the caller waits for the HTTP
                    // response.
                    var json = httpClient.GetStringAsync(url).GetAwaiter().GetResult();
                    var doc = JsonDocument.Parse(json);
                    var versions = doc.RootElement.GetProperty("versions");
                    var allVersions = versions.EnumerateArray()
                        .Select(v => v.GetString())
                        .Where(v => !string.IsNullOrEmpty(v) && Version.TryParse(v, out _))
                        .Select(v => new Version(v))
                        .OrderByDescending(v => v)
                        .ToList();

                    return allVersions.FirstOrDefault()?.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes the tool's store folder and its command file, ignoring any failure so the
        /// reinstall still runs.
        /// </summary>
        private void CleanupOldInstallation(string toolName, string exePath)
        {
            string storePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".dotnet", "tools", ".store", toolName.ToLower());

            if (Directory.Exists(storePath))
            {
                try
                {
                    Directory.Delete(storePath, recursive: true);
                }
                catch
                {
                    // ignore errors
                }
            }

            // delete the exe if it exists
            if (File.Exists(exePath))
            {
                try
                {
                    File.Delete(exePath);
                }
                catch
                {
                    //ignore errors
                }
            }
        }

        /// <summary>
        /// Runs a program without a window and captures both output streams.
        /// </summary>
        private void StartExecutableProcess(string fileName, string arguments, out string output, out string error)
        {
            var process = new Process();

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    Arguments = arguments,
                };

                process.StartInfo = startInfo;
                process.Start();

                output = process.StandardOutput.ReadToEnd();
                error = process.StandardError.ReadToEnd();

                process.WaitForExit();

                // On a non-zero exit the captured text goes into the exception, and the out values
                // are not seen by the caller.
                if (process.ExitCode != 0)
                    throw new Exception($"Process {fileName} failed. Output: {output}, Error: {error}");
            }
            finally
            {
                // Disposes the process whether it succeeded or threw.
                process.Dispose();
            }
        }
    }
}
