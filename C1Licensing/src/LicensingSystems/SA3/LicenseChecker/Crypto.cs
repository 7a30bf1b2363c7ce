/*
 * Gathers the cryptographic helpers the license checker uses: SHA-256 hashing rendered as Base32,
 * RSA encryption and signature checks against a public modulus chosen by VendorCode, and AES
 * decryption whose key and IV come from a hand-written PBKDF2 over HMAC-SHA256. It also packs
 * Version values into a ulong and provides Base64 helpers that drop and restore '=' padding.
 * VendorCode is static state shared by all callers, and each RSA operation reads the modulus for
 * whatever code is set at the time of the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal static class Crypto
    {
        #region Hash/Encrypt/Decrypt

        /// <summary>
        /// Decides which public modulus rsaKey returns; changing it affects every later Encrypt and
        /// VerifySign call.
        /// </summary>
        public static string VendorCode
        {
            get { return vendorCode; }
            set { vendorCode = value; }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256 and Base32-encodes the digest. When limit is given,
        /// only that many leading characters are kept; InstanceData uses 8. A limit longer than the
        /// encoded text makes Substring throw.
        /// </summary>
        public static string Hash(string data, int? limit = default(int?))
        {
            var data2 = Encoding.UTF8.GetBytes(data);
            var sha256 = SHA256.Create();
            var hashData = sha256.ComputeHash(data2);
            var hash = Base32.ToBase32(hashData);
            if (limit.HasValue)
            {
                hash = hash.Substring(0, limit.Value);
            }
            return hash;
        }

        /// <summary>
        /// Builds a new RSA instance holding only the public key; callers dispose it with using.
        /// </summary>
        private static RSA CreateRSA()
        {
            var rsa = RSA.Create();
            rsa.ImportParameters(rsaKey);
            return rsa;
        }

        /// <summary>
        /// Rebuilt on every read from the case matching VendorCode, with a fixed exponent. A code
        /// matching no case leaves the Base64 text empty.
        /// </summary>
        private static RSAParameters rsaKey
        {
            get
            {
                var base64 = "";
                switch (VendorCode)
                {
                    case "PZ":
                        base64 = "pzTu1xbdHs+RMhR9C/nQ7d/zXJa5abChsPNkDouPqG7UOJVDP135rDNfKetvH6Bm+w4qxx3FqfSUJad3PQoAv+VJiih/9d85WCBURsvW0qJ1liz9P5pnHa7oZJ4WBKXIzl+Q75TJCaiYp9GlZQR9ZossMeTQjS04JlCcEOVmr/wZ0v2r4A1RxUvX24itwfbc+mOsXsqTomfVGj0dlUcl7wT0X9Ylosp9Ew7iwyzGt+ptqBr3WdSM+pkK9ZyQz9tdMIsGyh0H21TEEREUPSMMqpmjwynuweWQMws7nFOjJaS/FF/6cRQyzZzH66xyHoNIHekO01i68PpGRFdXxo36TQ==";
                        break;
                    case "UU":
                        base64 = "uuoVwN/8j+dc5zrn1W/c/ywBQ72bqh7DsOE+wUGQdoZ8PRXmBmE7VWlkys19R7syVi+sgsR/0hK8junTu7HLPZNS3CD6z5L6ozWuWlxUIlUlQTJ+vt7YFwtChf7cEk2jUeVWbNzTyoiCdC27ehKYFayoGMWhMFaFXC4FpdYqZK1C4nPlZbRrTbFIaf8oBvs79NvlqLruz+5pQ6CGr2MG3ZLd/D6OU1gdCTKhw/0DSpd1OXa/Bze6KsGwYr1y8yT7fRM6gDhTIEYjhT3W8GTfyYYv1mNerWFjgR7VWjxR0HTbYc+QnNvmLm4EW+pBiw/AIkS4eRZUOBPJ7APwseqQLQ==";
                        break;
                    case "1F":
                        base64 = "1FiknBAPBiCx6/iWySjA/YVC565sZxLeKpnNy+mabeYdCOgN8aMh3F00FKV03XgO/vcnV7I74EFsDbkJ40+KYhNIBLGO5mCBk8nyBI/DVc2tfBzUXSwBMa7Jlh9evNM8aFRqIFOexSEybs5fNNhcftZI2bvAskRrOaUm/PVvlOVNUZc2DUdBYAW+MzNYjZoLLwnRCEFdzI2ISpqL0NCtlWAD7MaU7Q02IrGs32iravM4xRBRmaIqQtgh+JL3UnBbjIA93WfE+1j8xmoKcBFUsDacFS7oEOeuhq+isDfQrF8gMIgvthNb/CTABgWllfrL93jf0dNLLHO6Rp9HFgYEOQ==";
                        break;
                    case "47":
                        base64 = "47Fr66YXGB1jARfIR7SfKlbJr92AZwZ+7sKpI5eEDkGpEuY5Xxy30wgsOOCfNbgUbdQcukvKPLAsVGgl9iobQEWBG1haAFaAN5slVz3tLReocFvtOAd2ngQUSLFmmmD5PXGpO5V+DMlwBFfZE1AVyolasEg6dbrg3yASHGrLvxv43MpMf3K/hjxiAbk/V37g1SJD5RMe3N48W60CfjzJ7HeV2fXQz2pwscj4v2t4Mg6G9DpqQ8ScR+rzuVrzjK9lxs4yMzh7XA9oxbtXKOpjgxzuqPHg00/WtlIaVbcR+RpwliLOdB0bwcNz/Uzoq1EBQJVz06tETmIFSCMru6ekSQ==";
                        break;
                }
                var data = Convert.FromBase64String(base64);
                var rsaKey = new RSAParameters() { Modulus = data, Exponent = Convert.FromBase64String("AQAB") };
                return rsaKey;
            }
        }

        private static string vendorCode = "";

        /// <summary>
        /// PBKDF2 (RFC 2898) with HMAC-SHA256 as the pseudorandom function. Each instance yields
        /// one continuous stream of derived bytes across successive GetBytes calls.
        /// </summary>
        internal class Rfc2898DeriveBytesWithSha256
        {
            private readonly byte[] _password;

            private readonly byte[] _salt;

            private readonly int _iterations;

            /// <summary>
            /// One-based index of the next PBKDF2 block, appended big-endian after the salt.
            /// </summary>
            private uint _block;

            /// <summary>
            /// Holds the last computed 32-byte block; _bufferPos counts how much of it has already
            /// been handed out.
            /// </summary>
            private byte[] _buffer;

            private int _bufferPos;

            private HashAlgorithm _hash = SHA256.Create();

            public Rfc2898DeriveBytesWithSha256(string password, byte[] salt, int iterations)
            {
                _password = Encoding.UTF8.GetBytes(password);
                _salt = salt ?? throw new ArgumentNullException("salt");
                _iterations = iterations;
                _block = 1U;
                _buffer = new byte[0];
                _bufferPos = 0;
            }

            /// <summary>
            /// Drains the buffer and computes a new block whenever it runs empty. For example,
            /// GetBytes(16) followed by GetBytes(32) returns bytes 0-15 of block 1, then bytes
            /// 16-31 of block 1 plus bytes 0-15 of block 2.
            /// </summary>
            public byte[] GetBytes(int count)
            {
                if (count <= 0)
                {
                    throw new ArgumentException("Count must be positive");
                }
                var result = new byte[count];
                var num = 0;
                while (num < count)
                {
                    if (_bufferPos == _buffer.Length)
                    {
                        _buffer = ComputeBlock();
                        _bufferPos = 0;
                    }
                    var count2 = Math.Min(_buffer.Length - _bufferPos, count - num);
                    Array.Copy(_buffer, _bufferPos, result, num, count2);
                    _bufferPos += count2;
                    num += count2;
                }
                return result;
            }

            /// <summary>
            /// Computes U1 = HMAC(password, salt || INT(block)). Each further Ui = HMAC(password,
            /// Ui-1) is XOR-ed into the result, for _iterations rounds in total. An iteration count
            /// of 1 or less returns U1 alone.
            /// </summary>
            private byte[] ComputeBlock()
            {
                var array = new byte[_salt.Length + 4];
                Array.Copy(_salt, 0, array, 0, _salt.Length);
                array[_salt.Length] = (byte)(_block >> 24);
                array[_salt.Length + 1] = (byte)(_block >> 16);
                array[_salt.Length + 2] = (byte)(_block >> 8);
                array[_salt.Length + 3] = (byte)_block;
                _block += 1U;
                var array2 = Hmac(_password, array);
                var array3 = new byte[array2.Length];
                Array.Copy(array2, array3, array2.Length);
                for (int i = 1; i < _iterations; i++)
                {
                    array2 = Hmac(_password, array2);
                    for (int j = 0; j < array2.Length; j++)
                    {
                        array3[j] ^= array2[j];
                    }
                }
                return array3;
            }

            /// <summary>
            /// Standard HMAC using SHA-256's 64-byte block size. Keys longer than 64 bytes are
            /// hashed first, then zero-padded. 54 (0x36) and 92 (0x5C) are the inner and outer pad
            /// bytes, giving H(K^opad || H(K^ipad || message)).
            /// </summary>
            private byte[] Hmac(byte[] key, byte[] message)
            {
                byte[] array;
                if (key.Length > 64)
                {
                    var hashedKey = _hash.ComputeHash(key);
                    array = new byte[64];
                    Array.Copy(hashedKey, array, hashedKey.Length);
                }
                else
                {
                    array = new byte[64];
                    Array.Copy(key, array, key.Length);
                }
                var array2 = new byte[64];
                for (var index = 0; index < 64; index += 1)
                {
                    array2[index] = (byte) (array[index] ^ 54);
                }
                var array3 = new byte[array2.Length + message.Length];
                Array.Copy(array2, 0, array3, 0, array2.Length);
                Array.Copy(message, 0, array3, array2.Length, message.Length);
                var array4 = _hash.ComputeHash(array3);
                var array5 = new byte[64];
                for (int i = 0; i < 64; i++)
                {
                    array5[i] = (byte) (array[i] ^ 92);
                }
                var array6 = new byte[array5.Length + array4.Length];
                Array.Copy(array5, 0, array6, 0, array5.Length);
                Array.Copy(array4, 0, array6, array5.Length, array4.Length);
                return _hash.ComputeHash(array6);
            }
        }

        #endregion
        #region Miscellaneous

        /// <summary>
        /// Splits the UTF-8 bytes into chunks of groupSize, RSA-encrypts each chunk separately and
        /// joins their Base32 forms with ';'. For example, 250 bytes with groupSize 100 give chunks
        /// of 100, 100 and 50 bytes. Empty data yields an empty string. A chunk too large for the
        /// key and padding makes rsa.Encrypt throw.
        /// </summary>
        public static string Encrypt(string data, int groupSize, RSAEncryptionPadding padding)
        {
            var list = new List<string>();

            using (var rsa = CreateRSA())
            {
                var buffer = Encoding.UTF8.GetBytes(data).ToList();

                for (var i = 0; i * groupSize < buffer.Count; i++)
                {
                    var n = Math.Min(groupSize, buffer.Count - i * groupSize);
                    var temp = rsa.Encrypt(buffer.GetRange(i * groupSize, n).ToArray(), padding);
                    list.Add(Base32.ToBase32(temp));
                }
            }

            return string.Join(";", list);
        }

        /// <summary>
        /// Checks a PKCS#1 v1.5 signature over the SHA-256 hash of data, using the public key
        /// selected by VendorCode.
        /// </summary>
        public static bool VerifySign(byte[] data, byte[] sign)
        {
            using (RSA rsaCryptSvc = CreateRSA())
            {
                return rsaCryptSvc.VerifyData(data, sign, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>
        /// Derives a 16-byte IV from iv and a 32-byte key from key as two separate PBKDF2 streams,
        /// both salted with the Guid's bytes. Any hash name other than SHA256 throws
        /// NotSupportedException.
        /// </summary>
        private static Aes CreateAes(string iv, string key, Guid salt, int iterations, HashAlgorithmName hashMethod)
        {
            var aes = Aes.Create();
            if (hashMethod != HashAlgorithmName.SHA256)
            {
                throw new NotSupportedException();
            }
            var rfc2898DeriveBytes = new Rfc2898DeriveBytesWithSha256(iv, salt.ToByteArray(), iterations);
            var rfc2898DeriveBytes2 = new Rfc2898DeriveBytesWithSha256(key, salt.ToByteArray(), iterations);
            aes.IV = rfc2898DeriveBytes.GetBytes(16);
            aes.Key = rfc2898DeriveBytes2.GetBytes(32);
            return aes;
        }

        /// <summary>
        /// Aes.Create defaults to CBC mode with PKCS7 padding, so a wrong key or IV usually
        /// surfaces as a CryptographicException at the padding check. Otherwise the plaintext is
        /// read back as text.
        /// </summary>
        public static string Decrypt(byte[] data, string iv, string key, Guid salt, int iterations, HashAlgorithmName hashAlgorithmName)
        {
            string result;
            using (var aes = CreateAes(iv, key, salt, iterations, hashAlgorithmName))
            {
                using (var transform = aes.CreateDecryptor())
                {
                    using (var stream = new MemoryStream(data))
                    {
                        using (var stream2 = new CryptoStream(stream, transform, CryptoStreamMode.Read))
                        {
                            using (var streamReader = new StreamReader(stream2))
                            {
                                result = streamReader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            return result;
        }

        public static ulong VersionToNumber(Version version)
        {
            if (version == null)
            {
                return 0;
            }
            var num = (ulong)(version.Major < 0 ? 0 : version.Major);
            var num2 = (ulong)(version.Minor < 0 ? 0 : version.Minor);
            var num3 = (ulong)(version.Build < 0 ? 0 : version.Build);
            var num4 = (ulong)(version.Revision < 0 ? 0 : version.Revision);
            var result = (num & 65535UL) | ((num2 & 65535UL) << 16) | ((num3 & 65535UL) << 32) | ((num4 & 65535UL) << 48);
            return result;
        }

        /// <summary>
        /// Inverse of VersionToNumber; it always yields four parts, so 1.2 comes back as 1.2.0.0.
        /// </summary>
        public static Version NumberToVersion(ulong value)
        {
            return new Version((int)(value & 65535UL), (int)((value >> 16) & 65535UL), (int)((value >> 32) & 65535UL), (int)((value >> 48) & 65535UL));
        }

        /// <summary>
        /// Null or empty text returns an empty string instead of being encoded.
        /// </summary>
        public static string ToBase64(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var bytes = Encoding.UTF8.GetBytes(text);
            return ToBase64(bytes);
        }

        public static string TextFromBase64(string base64)
        {
            if (string.IsNullOrEmpty(base64))
            {
                return string.Empty;
            }
            var bytes = FromBase64(base64);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Strips the '=' padding; FromBase64 adds it back.
        /// </summary>
        public static string ToBase64(byte[] bytes)
        {
            var base2 = Convert.ToBase64String(bytes);
            return base2.TrimEnd('=');
        }

        /// <summary>
        /// Pads the length up to a multiple of four. For example, 6 characters get "==" appended,
        /// while 8 stay as they are. A length leaving remainder 1 still fails in
        /// Convert.FromBase64String.
        /// </summary>
        public static byte[] FromBase64(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return new byte[0];
            }
            if ((data.Length % 4) != 0)
            {
                int count = 4 - (data.Length % 4);
                data = data + new string('=', count);
            }
            return Convert.FromBase64String(data);
        }

        #endregion
    }
}
