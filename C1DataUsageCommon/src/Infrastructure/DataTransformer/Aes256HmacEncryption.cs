/*
 * Encrypts and decrypts text with AES under a key derived from a password and salt, and guards the
 * result with an HMAC-SHA256 tag. Both methods derive the same two keys through PBKDF2 and share
 * one layout: Base64 of a 32-byte tag, then a 16-byte IV, then the ciphertext. Decrypt checks the
 * tag before any decryption runs.
 */
using C1DataUsageCommon.Models.DataUsage;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace C1DataUsageCommon.Infrastructure.DataTransformer
{
    /*
        It is to encrypt and decrypt manifest data.
        AES-256 + HMAC-SHA256 
        returns in base64 format for a text based representation.
     */
    public class Aes256HmacEncryption
    {
        private readonly string _password;
        private readonly byte[] _salt;

        private const int KeySize = 32; // 256 bits
        private const int DerivationIterations = 100000;

        /// <summary>
        /// Rfc2898DeriveBytes rejects salts shorter than 8 bytes, so the UTF-8 form of the salt
        /// must be at least that long; the error surfaces on the first Encrypt or Decrypt call.
        /// </summary>
        public Aes256HmacEncryption(EncryptionCredentials credentials)
        {
            _password = credentials.Password;

            // Convert salt string to byte[]
            _salt = Encoding.UTF8.GetBytes(credentials.Salt); 
        }

        public string Encrypt(string plaintext)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(_password, _salt, DerivationIterations))
            {
                var key = pbkdf2.GetBytes(KeySize);
                // The next 32 bytes of the same derivation stream become the HMAC key, so Decrypt
                // must read them in this same order.
                var hmacKey = pbkdf2.GetBytes(KeySize);

                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    // A fresh random IV per call makes the same plaintext encrypt differently each
                    // time; it is written first so Decrypt can read it back.
                    aes.GenerateIV();
                    var iv = aes.IV;

                    using (var ms = new MemoryStream())
                    {
                        ms.Write(iv, 0, iv.Length);

                        using (var encryptor = aes.CreateEncryptor())
                        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        using (var writer = new StreamWriter(cs))
                        {
                            writer.Write(plaintext);
                        }

                        // The bytes are read only after the writer block closes, which flushes the
                        // final padded block. For example, 2 characters pad to one 16-byte block:
                        // 16 IV plus 16 cipher bytes, plus the 32-byte tag, make 64 bytes, or 88
                        // Base64 characters.
                        var cipherBytes = ms.ToArray();

                        // Compute HMAC
                        using (var hmac = new HMACSHA256(hmacKey))
                        {
                            var hmacBytes = hmac.ComputeHash(cipherBytes);

                            // Combine: HMAC + CipherText
                            var combined = new byte[hmacBytes.Length + cipherBytes.Length];
                            Buffer.BlockCopy(hmacBytes, 0, combined, 0, hmacBytes.Length);
                            Buffer.BlockCopy(cipherBytes, 0, combined, hmacBytes.Length, cipherBytes.Length);

                            return Convert.ToBase64String(combined);
                        }
                    }
                }
            }
        }

        public string Decrypt(string base64Text)
        {
            // Decode Base64
            var combinedBytes = Convert.FromBase64String(base64Text);

            using (var pbkdf2 = new Rfc2898DeriveBytes(_password, _salt, DerivationIterations))
            {
                var key = pbkdf2.GetBytes(KeySize);
                var hmacKey = pbkdf2.GetBytes(KeySize);

                var hmacStored = new byte[KeySize];
                // Input shorter than 32 bytes gives a negative size here and throws before the tag
                // check.
                var cipherBytes = new byte[combinedBytes.Length - KeySize];

                Buffer.BlockCopy(combinedBytes, 0, hmacStored, 0, KeySize);
                Buffer.BlockCopy(combinedBytes, KeySize, cipherBytes, 0, cipherBytes.Length);

                // Verify HMAC
                using (var hmac = new HMACSHA256(hmacKey))
                {
                    var computedHmac = hmac.ComputeHash(cipherBytes);

                    // A mismatch in any of the 32 tag bytes, from a wrong password, salt or
                    // altered data, stops here before decryption.
                    for (int i = 0; i < KeySize; i++)
                        if (hmacStored[i] != computedHmac[i])
                            throw new CryptographicException("Data has been tampered with or wrong password!");
                }

                // Decrypt
                using (var aes = Aes.Create())
                {
                    var iv = new byte[16];
                    var cipher = new byte[cipherBytes.Length - 16];

                    Buffer.BlockCopy(cipherBytes, 0, iv, 0, 16);
                    Buffer.BlockCopy(cipherBytes, 16, cipher, 0, cipher.Length);

                    aes.Key = key;
                    aes.IV = iv;

                    using (var ms = new MemoryStream(cipher))
                    using (var decryptor = aes.CreateDecryptor())
                    using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (var reader = new StreamReader(cs))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
    }
}
