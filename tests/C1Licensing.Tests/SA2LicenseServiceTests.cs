extern alias Licensing;

using Licensing::C1.Licensing.Configurations;
using Licensing::C1.Licensing.Services;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace C1Licensing.Tests
{
    public class SA2LicenseServiceTests
    {
        /// <summary>
        /// Every case shares one fixed key, so the tool's output can be matched against it.
        /// </summary>
        private static SA2Config Options(string executable, string productGuid) =>
            new SA2Config { Executable = executable, Key = "123456-000000-0000-ABCDEF", ProductGuid = productGuid };

        [Fact]
        public void Activate_IsRefusedByTheTool_AndNeedsAProductGuid()
        {
            var result = new LicenseService(Options(StandIns.Sa2Tool, Guid.NewGuid().ToString())).Activate();

            Assert.False(result.Success);
            Assert.Contains("Activation of key 123456-000000-0000-ABCDEF", result.Output);
            // The path names no tool, so this error can only come from the blank GUID being caught
            // before any process starts.
            Assert.Equal("Product Guid not specified", new LicenseService(Options("/no/such/tool", " ")).Activate().Error);
        }

        [Fact]
        public void Register_SucceedsForAGoodGuid_AndFailsForABadOneOrABlankExecutable()
        {
            var guid = Guid.NewGuid().ToString();

            Assert.Contains($"Product {guid} was registered.", new LicenseService(Options(StandIns.Sa2Tool, guid)).Register().Output);
            Assert.False(new LicenseService(Options(StandIns.Sa2Tool, "not-a-guid")).Register().Success);
            // A whitespace-only executable counts as missing, just as the blank GUID does in
            // Activate.
            Assert.Equal("Executable not specified", new LicenseService(Options(" ", guid)).Register().Error);
        }

        [Fact]
        public void IsLicenseValid_NeedsEveryRequiredFileUnderBasePath()
        {
            var basePath = Sa3LicenseStore.NewTempFolder();
            File.WriteAllText(Path.Combine(basePath, "charts.dll"), "");
            var service = new LicenseService(new SA2Config { BasePath = basePath, RequiredFiles = new List<string> { "charts.dll", "sa2.lic" } });

            // One of the two required files is enough for the licence to count as installed, but
            // validity needs both; writing sa2.lic then makes the second check pass.
            Assert.True(service.IsLicenseInstalled());
            Assert.False(service.IsLicenseValid());
            File.WriteAllText(Path.Combine(basePath, "sa2.lic"), "");
            Assert.True(service.IsLicenseValid());
        }

        [Fact]
        public void LicenseService_RefusesAConfigurationOfNeitherSystem()
        {
            // The base config type belongs to neither system, and the constructor throws rather
            // than pick one.
            Assert.Throws<ArgumentException>(() => new LicenseService(new LicenseManagerConfig()));
        }
    }
}
