/*
 * Tests the SA3 license checker helpers: Base32 coding of bytes and text, serial key formatting
 * and masking, install dates kept in ProductData, the PBKDF2 key derivation, parsing of
 * comma-separated Base64 license fields and activation parameters, and how component licenses rank
 * by state. The extern alias names the licensing assembly so its namespaces are imported under
 * Licensing::.
 */
extern alias Licensing;

using Licensing::C1.Licensing.LicensingSystems.SA3.LicenseChecker;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace C1Licensing.Tests
{
    public class LicenseCheckerTests
    {
        [Fact]
        public void Base32_RoundTrips_AndReadsTheLookAlikeLetters()
        {
            var bytes = new byte[] { 0, 1, 2, 127, 250, 255 };

            // A single byte encodes to two characters, with no padding.
            Assert.Equal("Z7", Base32.ToBase32(new byte[] { 255 }));
            Assert.Equal(bytes, Base32.FromBase32(Base32.ToBase32(bytes)));
            // Non-ASCII text such as ü survives the trip, so the text form goes through a byte
            // encoding that keeps it.
            Assert.Equal("Lizenz ü", Base32.TextFromBase32(Base32.TextToBase32("Lizenz ü")));
            Assert.Equal(Base32.FromBase32("110V"), Base32.FromBase32("ILOU"));
        }

        [Fact]
        public void SerialKeyHelper_FormatsWithHyphenAndMask_AndLeavesOtherKeysAlone()
        {
            // A lower-case key of three letters and 19 digits.
            var key = "c1s1234567890123456789";
            var otherProduct = "C1X-1234-5678-9012-3456-789";
            var letters = "1234-5678-9012-3456-78A";

            // Formatting upper-cases the product code and splits the digits into four groups of
            // four and a final three, so 22 characters become C1S-1234-5678-9012-3456-789.
            Assert.True(SerialKeyHelper.TryFormatSerialKey(ref key, withHyphen: true));
            Assert.Equal("C1S-1234-5678-9012-3456-789", key);
            // The mask replaces the third and fourth digit groups with asterisks, and the product
            // code matches regardless of case.
            Assert.True(SerialKeyHelper.TryFormatSerialKey(ref key, withHyphen: true, withMask: true, productCode: "c1s"));
            Assert.Equal("C1S-1234-5678-****-****-789", key);
            // A key for another product code is refused and left unchanged.
            Assert.False(SerialKeyHelper.TryFormatSerialKey(ref otherProduct, productCode: "C1S"));
            Assert.Equal("C1X-1234-5678-9012-3456-789", otherProduct);
            // A letter where digits belong makes formatting fail.
            Assert.False(SerialKeyHelper.TryFormatSerialKey(ref letters));
            Assert.Equal("C1X", SerialKeyHelper.GetProductCode(otherProduct));
            Assert.Equal((SerialKeyKind)7, "1234567890123456789".GetKeyKind());
            Assert.Equal(SerialKeyKind.Error, "12345".GetKeyKind());
        }

        [Fact]
        public void ProductData_PacksAndUnpacksTheInstallDates()
        {
            var data = new ProductData();
            var activationCode = Guid.NewGuid();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            data.InstallProduct();
            data.InstallLicense(activationCode);

            // The appended line is not a GUID pair, so parsing must skip it; calling
            // InstallProduct again on the copy keeps the earlier product date instead of resetting
            // it.
            var copy = new ProductData { NativeData = data.NativeData + "not:a guid pair\n" };
            copy.InstallProduct();

            Assert.InRange(copy.GetProductInstallDate().Value.ToUnixTimeSeconds(), now, now + 5);
            Assert.Equal(data.GetProductInstallDate(), copy.GetProductInstallDate());
            Assert.Equal(data.GetLicenseInstallDate(activationCode), copy.GetLicenseInstallDate(activationCode));
            // A GUID that was never installed gives null.
            Assert.Null(copy.GetLicenseInstallDate(Guid.NewGuid()));
        }

        [Fact]
        public void Crypto_DerivesTheKeyAsPbkdf2WithSha256()
        {
            var salt = Guid.NewGuid().ToByteArray();
            // Two GetBytes calls continue one stream, so 16 then 32 bytes must equal the first 48
            // bytes of a single PBKDF2-SHA256 derivation.
            var derived = new Crypto.Rfc2898DeriveBytesWithSha256("C1S", salt, 1000);

            var bytes = derived.GetBytes(16).Concat(derived.GetBytes(32)).ToArray();

            Assert.Equal(Rfc2898DeriveBytes.Pbkdf2("C1S", salt, 1000, HashAlgorithmName.SHA256, 48), bytes);
        }

        [Fact]
        public void LicenseData_ParsesItsFields_AndGivesNullForBrokenText()
        {
            var productId = Guid.NewGuid();
            // Each field is Base64 of its text or of a GUID's bytes, and the fields are joined
            // with commas.
            string Text(string value) => Crypto.ToBase64(value);
            string Id(Guid value) => Crypto.ToBase64(value.ToByteArray());
            // Hex 1F reads as token 31 and 5F5E1000 as 1600000000 Unix seconds; the version goes
            // through VersionToNumber and comes back as 2024.2.0.0, and the last JSON field holds
            // BK, the unmasked key.
            var fields = new List<string>
            {
                Text("1F"), Text("5F5E1000"), Id(productId), Text(Crypto.VersionToNumber(new Version(2024, 2)).ToString("X")),
                Text("C1S-1234-5678-****-****-789"), Id(Guid.Empty), Text("**"), Id(Guid.Empty), Text("5F5E1000"),
                Text("1,5F5E1000,1E"), Text("{\"E\":\"Enterprise\"}"), Text("{\"BK\":\"C1S1234567890123456789\"}")
            };

            var data = LicenseData.Parse(string.Join(",", fields));

            Assert.Equal((31, productId, new Version(2024, 2, 0, 0), "**"), (data.Token, data.ProductId, data.Version, data.InstanceName));
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1600000000), data.ActivationDate);
            // GetBaseKey takes the masked display key without hyphens, asterisks kept, not the BK
            // value.
            Assert.Equal("C1S12345678********789", SA3ComponentLicense.GetBaseKey(data));
            // Eleven of the twelve fields give null, as does a product field that is not a GUID.
            Assert.Null(LicenseData.Parse(string.Join(",", fields.Take(11))));
            fields[2] = Text("not a guid");
            Assert.Null(LicenseData.Parse(string.Join(",", fields)));
        }

        [Fact]
        public void ActivationParameters_ReadsFlagsExpiryAndRefresh_AndRefusesBrokenText()
        {
            // The flags field is one hex digit, F setting all four flags and 0 none; expiry is hex
            // Unix seconds, and the refresh field 1E reads as 30.
            var all = ActivationParameters.Parse("F,5F5E1000,1E");
            var none = ActivationParameters.Parse("0,,");

            Assert.Equal((true, true, true, true), (all.Trial, all.SkipInstanceCheck, all.AllowDeactivation, all.AllowOffline));
            Assert.Equal((DateTimeOffset.FromUnixTimeSeconds(1600000000), 30), (all.ExpiredDate.Value, all.RefreshPeriod.Value));
            // Empty expiry and refresh fields give null.
            Assert.Equal((false, false, null, null), (none.Trial, none.AllowOffline, none.ExpiredDate, none.RefreshPeriod));
            // Empty text throws ArgumentNullException, while two fields or a non-hex flag throw
            // ArgumentException.
            Assert.Throws<ArgumentNullException>(() => ActivationParameters.Parse(""));
            Assert.Throws<ArgumentException>(() => ActivationParameters.Parse("1,2"));
            Assert.Throws<ArgumentException>(() => ActivationParameters.Parse("G,,"));
        }

        /// <summary>
        /// Builds a license expiring daysLeft from now, or never when null; with GP at 10, five
        /// days past expiry is still grace and twenty days is expired, as the test below asserts.
        /// </summary>
        private static SA3DesignTimeLicense License(string name, int? daysLeft, bool trial = false)
        {
            var expiry = daysLeft.HasValue ? DateTimeOffset.Now.AddDays(daysLeft.Value) : (DateTimeOffset?)null;
            var data = new LicenseData
            {
                ActivationParameters = new ActivationParameters(trial, false, false, false, expiry, null),
                Features = "{\"E\":\"Enterprise\",\"GP\":10}"
            };
            return new SA3DesignTimeLicense(new Product("C1S"), name, data, null);
        }

        [Fact]
        public void ComponentLicense_StateFollowsExpiryAndGracePeriod_AndCompareSortsTheBestFirst()
        {
            var valid = License("valid", 5);
            var grace = License("grace", -5);
            var expired = License("expired", -20);
            // Null license data gives Invalid.
            var invalid = new SA3DesignTimeLicense(new Product("C1S"), "invalid", null, null);
            var trial = License("trial", null, trial: true);
            // No expiry and not a trial reads as Valid.
            var perpetual = License("perpetual", null);

            Assert.Equal(new[] { ActivationState.Valid, ActivationState.GracePeriod, ActivationState.Expired, ActivationState.Invalid },
                new[] { valid.State, grace.State, expired.State, invalid.State });
            Assert.Equal(ActivationState.Valid, perpetual.State);

            var licenses = new List<SA3ComponentLicense> { invalid, expired, trial, grace, valid, perpetual };
            // Compare puts the license without expiry before the dated valid one, then the trial,
            // then grace, expired and invalid.
            licenses.Sort(SA3ComponentLicense.Compare);

            Assert.Equal(new[] { "perpetual", "valid", "trial", "grace", "expired", "invalid" }, licenses.Select(l => l.DisplayName));
        }
    }
}
