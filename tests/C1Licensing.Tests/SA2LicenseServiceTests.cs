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
        [Fact]
        public void IsLicenseValid_NeedsEveryRequiredFileUnderBasePath()
        {
            var basePath = Sa3LicenseStore.NewTempFolder();
            File.WriteAllText(Path.Combine(basePath, "C1.Win.dll"), "");
            var service = new LicenseService(new SA2Config { BasePath = basePath, RequiredFiles = new List<string> { "C1.Win.dll", "sa2.lic" } });

            Assert.True(service.IsLicenseInstalled());
            Assert.False(service.IsLicenseValid());
            File.WriteAllText(Path.Combine(basePath, "sa2.lic"), "");
            Assert.True(service.IsLicenseValid());
        }

        [Fact]
        public void LicenseService_RefusesAConfigurationOfNeitherSystem()
        {
            Assert.Throws<ArgumentException>(() => new LicenseService(new LicenseManagerConfig()));
        }
    }
}
