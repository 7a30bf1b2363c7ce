/*
 * Checks that Aes256HmacEncryption round-trips text and gives different ciphertext for the same
 * input each time, and that Decrypt throws CryptographicException both for a ciphertext with one
 * flipped bit and for a reader with another password.
 */
using C1DataUsageCommon.Infrastructure.DataTransformer;
using C1DataUsageCommon.Models.DataUsage;
using System;
using System.Security.Cryptography;
using Xunit;

namespace C1DataUsageCommon.Tests
{
    public class Aes256HmacEncryptionTests
    {
        private static readonly EncryptionCredentials Credentials = new EncryptionCredentials { Password = "p@ssw0rd", Salt = "usage-salt" };

        [Fact]
        public void Decrypt_GivesBackTheText_AndTheSameTextEncryptsDifferentlyTwice()
        {
            var encryption = new Aes256HmacEncryption(Credentials);

            var first = encryption.Encrypt("{\"MachineID\":\"M1\"}");
            var second = encryption.Encrypt("{\"MachineID\":\"M1\"}");

            Assert.NotEqual(first, second);
            Assert.Equal("{\"MachineID\":\"M1\"}", encryption.Decrypt(first));
        }

        [Fact]
        public void Decrypt_RefusesAChangedByteAndOtherCredentials()
        {
            var encryption = new Aes256HmacEncryption(Credentials);
            var encrypted = encryption.Encrypt("usage");
            var changed = Convert.FromBase64String(encrypted);
            // Flipping the lowest bit of the last byte must fail the integrity check rather than
            // yield altered text.
            changed[^1] ^= 1;
            // Same salt, other password, so only the password differs.
            var other = new Aes256HmacEncryption(new EncryptionCredentials { Password = "other", Salt = "usage-salt" });

            Assert.Throws<CryptographicException>(() => encryption.Decrypt(Convert.ToBase64String(changed)));
            Assert.Throws<CryptographicException>(() => other.Decrypt(encrypted));
        }
    }
}
