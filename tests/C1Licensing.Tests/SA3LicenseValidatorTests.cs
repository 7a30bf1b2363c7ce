/*
 * Checks which key shapes SA3LicenseValidator treats as SA3 serial keys: 22 characters, or 27
 * characters whether plain or hyphen-grouped, pass, while the 13-character hyphenated key and a
 * null key do not.
 */
extern alias Licensing;

using Licensing::C1.Licensing.LicensingSystems.SA3;
using Xunit;

namespace C1Licensing.Tests
{
    public class SA3LicenseValidatorTests
    {
        [Fact]
        public void IsSa3SerialKey_TakesThe22And27CharacterForms_AndRefusesShortKeys()
        {
            Assert.True(new SA3LicenseValidator("C1S1234567890123456789").IsSa3SerialKey());
            Assert.True(new SA3LicenseValidator("abcdefghijklmnopqrstuvwxy12").IsSa3SerialKey());
            Assert.True(new SA3LicenseValidator("C1S-1234-5678-9012-3456-789").IsSa3SerialKey());
            Assert.False(new SA3LicenseValidator("C1S-1234-5678").IsSa3SerialKey());
            Assert.False(new SA3LicenseValidator(null).IsSa3SerialKey());
        }
    }
}
