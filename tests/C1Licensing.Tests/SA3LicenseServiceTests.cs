extern alias Licensing;

using Licensing::C1.Licensing.Configurations;
using Licensing::C1.Licensing.LicensingSystems.SA3.LicenseChecker;
using Licensing::C1.Licensing.Models;
using Licensing::C1.Licensing.Services;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace C1Licensing.Tests
{
    public class SA3LicenseServiceTests
    {
        /// <summary>
        /// Executable is left empty because these options only serve the file lookups, which
        /// succeed without one.
        /// </summary>
        private static SA3Config Options(string directory, string key) => new SA3Config
        {
            Executable = "",
            Key = key,
            LicenseTypes = new List<string> { "Charts" },
            SA3LicenseDirectoryPath = directory,
            SA3TrialLicenseFileName = "trial.license"
        };

        private static ProductType Product(string code, string guid) => new ProductType { Name = $"Charts Suite \"{code}\"", Guid = guid, Code = code };

        [Fact]
        public void Activate_IsRefusedByTheTool()
        {
            var result = new LicenseService(new SA3Config { Executable = StandIns.Sa3Client, Key = "C1S1234567890123456789" }).Activate();

            Assert.False(result.Success);
            Assert.Contains("Activation of key C1S1234567890123456789 failed", result.Output);
        }

        [Fact]
        public void Activate_WithABlankKeyOrExecutable_FailsWithoutStartingATool()
        {
            // Neither case names a runnable tool: a blank key is reported even when an executable
            // is given, and a valid key with an empty executable reports the executable instead.
            Assert.Equal("License key not specified", new LicenseService(new SA3Config { Executable = "/no/such/tool", Key = " " }).Activate().Error);
            Assert.Equal("Executable not specified", new LicenseService(new SA3Config { Executable = "", Key = "C1S1234567890123456789" }).Activate().Error);
        }

        [Fact]
        public void Register_AddsEveryProduct_AndReturnsTheFirstFailure()
        {
            var products = new Dictionary<string, ProductType>
            {
                ["C1S"] = Product("C1S", Guid.NewGuid().ToString()),
                ["CHS"] = Product("CHS", Guid.NewGuid().ToString())
            };
            var options = new SA3Config { Executable = StandIns.Sa3Client, EvalKey = "EVAL-KEY", Products = products };

            Assert.True(new LicenseService(options).Register().Success);
            // Two bad GUIDs are added after the good ones, and the error is expected to name BAD,
            // the first bad product inserted.
            products["BAD"] = Product("BAD", "not-a-guid");
            products["BAD2"] = Product("BAD2", "also-not-a-guid");
            var failure = new LicenseService(options).Register();
            Assert.False(failure.Success);
            Assert.Contains("Product BAD: 'not-a-guid' is not a valid guid.", failure.Error);
        }

        [Fact]
        public void Register_WithoutProductsOrEvalKey_FailsWithItsMessage()
        {
            var products = new Dictionary<string, ProductType> { ["C1S"] = Product("C1S", Guid.NewGuid().ToString()) };

            // Each check is isolated by supplying the other input: first the products are missing
            // while an eval key is set, then the eval key is missing while a product is set.
            Assert.Equal("Products must be provided", new LicenseService(new SA3Config { Executable = "/no/such/tool", EvalKey = "EVAL-KEY" }).Register().Error);
            Assert.Equal("Evaluation key not specified", new LicenseService(new SA3Config { Executable = "/no/such/tool", Products = products }).Register().Error);
        }

        [Fact]
        public void IsLicenseInstalled_FindsTheKeyFileOrTheTypePrefixedOne_InAnyCase_AndSkipsTheTrialFile()
        {
            var directory = Sa3LicenseStore.NewTempFolder();
            Directory.CreateDirectory(Path.Combine(directory, "Charts"));
            // One type folder holds trial.license, a bare key file, and a file prefixed with the
            // licence type "Charts" in lower case.
            foreach (var name in new[] { "trial.license", "abc123.license", "chartsXYZ789.license" })
                File.WriteAllText(Path.Combine(directory, "Charts", name), "");

            // ABC123 finds abc123.license and xyz789 finds chartsXYZ789.license, so matching
            // ignores case and allows the type prefix. TRIAL matches only the trial file name,
            // which is skipped, and OTHER has no file.
            Assert.True(new LicenseService(Options(directory, "ABC123")).IsLicenseInstalled());
            Assert.True(new LicenseService(Options(directory, "xyz789")).IsLicenseInstalled());
            Assert.False(new LicenseService(Options(directory, "TRIAL")).IsLicenseInstalled());
            Assert.False(new LicenseService(Options(directory, "OTHER")).IsLicenseInstalled());
        }

        [Fact]
        public void IsLicenseInstalled_ThrowsForABlankKey()
        {
            Assert.Throws<ArgumentException>(() => new LicenseService(Options(Sa3LicenseStore.Root, " ")).IsLicenseInstalled());
        }

        [Fact]
        public void IsLicenseValid_RefusesALicenseThatNoVendorKeySigned()
        {
            const string code = "TSV";
            var guid = Guid.NewGuid();
            var folder = Path.Combine(Sa3LicenseStore.Root, "products", code);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, ".info"), $"<?xml version=\"1.0\" encoding=\"utf-8\"?><Product Name=\"Charts Suite\" Code=\"{code}\" Guid=\"{guid:N}\" />");
            // A fixed seed makes the two 256-byte blocks identical on every run, so any failure
            // reproduces.
            var random = new Random(7);
            byte[] Bytes() { var bytes = new byte[256]; random.NextBytes(bytes); return bytes; }
            // An A2 licence for the built-in instance, so the signature check is reached and fails.
            File.WriteAllText(Path.Combine(folder, "TSV1234567890123456789.license"), $"A2;{code};7ae31a64;{Base32.ToBase32(Bytes())};{Base32.ToBase32(Bytes())}");
            var product = new ProductType { Name = "Charts Suite", Guid = guid.ToString(), Code = code, Version = "2024,2", LicenseFeature = new ProductLicenseDescriptor { Feature = "", Edition = "Enterprise" } };
            var options = new SA3Config { Products = new Dictionary<string, ProductType> { [code] = product }, VendorCode = "1F" };

            // The service, the design-time checker given an empty argument, and ProductManager all
            // see this licence. The service refuses it, the checker reports no activation, and the
            // loaded product keeps its .info name but marks its single licence Invalid.
            Assert.False(new LicenseService(options).IsLicenseValid());
            Assert.Equal(ActivationState.None, SA3LicenseChecker.GetDesignTimeLicense("", new Descriptor(code, guid)).State);
            var loaded = ProductManager.LoadProduct(code);
            Assert.Equal("Charts Suite", loaded.Name);
            Assert.Equal(ActivationState.Invalid, Assert.Single(loaded.Licenses).State);
        }

        /// <summary>
        /// A minimal ProductDescriptor whose code and GUID match the .info file, so
        /// GetDesignTimeLicense looks up the product written above.
        /// </summary>
        private sealed class Descriptor : ProductDescriptor
        {
            public Descriptor(string code, Guid guid)
            {
                Code = code;
                Guid = guid;
            }

            public override string ProductName => "Charts Suite";

            public override string Code { get; }

            public override Guid Guid { get; }

            public override Version Version => new Version(2024, 2);
        }
    }
}
