/*
 * Tests LicenseManagerInstaller.GetSA3ExecutablePath with a tool install: the first test installs
 * into the user's .dotnet/tools, runs a failing activation through the tool, and checks that a
 * second call installs again; the second makes the install fail, checks the fallback to an
 * extracted SA3tempE_ folder, then that a failed extraction leaves no new folder behind.
 */
extern alias Licensing;

using Licensing::C1.Licensing.Configurations;
using Licensing::C1.Licensing.Services;
using System;
using System.IO;
using Xunit;

namespace C1Licensing.Tests
{
    /// <summary>
    /// One class, so these run one after another: an install deletes every SA3tempE_* and
    /// SA3tempF_* folder in the temp folder. The stand-in's package comes from stubs/feed.
    /// </summary>
    public class LicenseManagerInstallerTests
    {
        /// <summary>
        /// Where a global tool named sa3client lands; the installer must return exactly this path.
        /// </summary>
        private static readonly string InstalledTool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools", "sa3client");

        /// <summary>
        /// Each extraction input is a single byte, so an extraction attempt throws, as the second
        /// test expects.
        /// </summary>
        private static LicenseInstallationConfig Options(string toolName, string clientPath) => new LicenseInstallationConfig
        {
            ToolName = toolName,
            ExecutableName = "sa3client",
            Sa3ClientPath = clientPath,
            Sa3ClientUiPath = clientPath,
            ExtractionOptions = new LicenseExtractionConfig { FileToExtract = new byte[1], FileName = "sa3client.zip", Extractor = new byte[1] }
        };

        [Fact]
        public void GetSA3ExecutablePath_InstallsTheTool_AndReinstallsItWhenNoNewerVersionIsKnown()
        {
            var installer = new LicenseManagerInstaller(Options("SecurityStandIns.Sa3Client", InstalledTool));

            var path = installer.GetSA3ExecutablePath("sa3client");
            var firstWrite = File.GetLastWriteTimeUtc(path);
            // The key does not activate, so the result fails, but its output names the key, which
            // shows the installed tool ran.
            var result = new LicenseService(new SA3Config { Executable = path, Key = "C1S1234567890123456789" }).Activate();

            Assert.Equal(InstalledTool, path);
            Assert.False(result.Success);
            Assert.Contains("Activation of key C1S1234567890123456789 failed", result.Output);
            Assert.Equal(InstalledTool, installer.GetSA3ExecutablePath("sa3client"));
            // A later write time shows the second call installed again rather than reusing the
            // file.
            Assert.True(File.GetLastWriteTimeUtc(InstalledTool) > firstWrite);
        }

        [Fact]
        public void GetSA3ExecutablePath_FallsBackToAnEarlierExtraction_WhenTheInstallFails_AndAFailedExtractionLeavesNoFolder()
        {
            // The SA3tempE_ prefix is the one the installer searches after a failed install.
            var extracted = Path.Combine(Path.GetTempPath(), "SA3tempE_" + Guid.NewGuid().ToString("N"));
            var executable = Path.Combine(extracted, "tools", "sa3client");
            Directory.CreateDirectory(Path.GetDirectoryName(executable));
            File.WriteAllText(executable, "");
            // An unknown tool name makes the install fail, and the missing client path leaves the
            // earlier extraction as the one candidate.
            var installer = new LicenseManagerInstaller(Options("SecurityStandIns.NoSuchTool", Path.Combine(extracted, "missing")));

            Assert.Equal(executable, installer.GetSA3ExecutablePath("sa3client"));
            Directory.Delete(extracted, true);

            // Taken after the earlier folder is deleted, so the failed call must leave the set of
            // SA3tempE_ folders unchanged.
            var leftovers = Directory.GetDirectories(Path.GetTempPath(), "SA3tempE_*");
            Assert.ThrowsAny<Exception>(() => installer.GetSA3ExecutablePath("sa3client"));
            Assert.Equal(leftovers, Directory.GetDirectories(Path.GetTempPath(), "SA3tempE_*"));
        }
    }
}
