/*
 * Unpacks a license string of ';'-separated fields: an optional schema, the product code, an
 * 8-character instance-id prefix, the Base32 encrypted payload and its Base32 RSA signature.
 * Unpack checks the product code, tries the caller's own instance first, then falls back to a
 * fixed built-in instance. The AES passwords and salt come from the product code and instance id.
 * Failures end in null rather than exceptions.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal static class LicensePacker
    {
        /// <summary>
        /// Fixed instance for licenses issued to this built-in id rather than to one machine;
        /// Unpack compares the first eight hex digits of its id.
        /// </summary>
        public static readonly InstanceData BuiltInInstanceData = new InstanceData("**", Guid.Parse("7AE31A64-9A6B-4AA6-A0D4-D7C4E1DFF977"), "*", "*", "");

        /// <summary>
        /// Maps a product code to the product Guid used as the AES key password for A1 licenses.
        /// While it is null, UnpackA1 throws and UnpackCore returns null.
        /// </summary>
        public static Func<string, Guid> A1ProductIDSelector = null;

        /// <summary>
        /// PBKDF2 iteration counts for the A1 and A2 schemas; these must equal the counts used to
        /// encrypt the license, or decryption fails.
        /// </summary>
        private const int Const_CreateAESIterationsA1 = 100;
        private const int Const_CreateAESIterationsA2 = 1000;


        /// <summary>
        /// Four fields mean the implicit A1 schema, and five put the schema first. Any other count
        /// leaves every part empty, so neither prefix check passes and null is returned. A supplied
        /// productCode must match the embedded one, ignoring case; without one, the embedded code
        /// is used.
        /// </summary>
        public static LicenseData Unpack(string licenseData, Guid instanceId, string instanceName, string productCode = null)
        {
            if (string.IsNullOrEmpty(licenseData))
            {
                return null;
            }
            var array = licenseData.Split(';');
            var schema = string.Empty;
            var pCode = string.Empty;
            var instanceIdPart = string.Empty;
            var encText = string.Empty;
            var signText = string.Empty;
            if (array.Length == 4)
            {
                schema = "A1";
                pCode = array[0];
                instanceIdPart = array[1];
                encText = array[2];
                signText = array[3];
            }
            else if (array.Length == 5)
            {
                schema = array[0];
                pCode = array[1];
                instanceIdPart = array[2];
                encText = array[3];
                signText = array[4];
            }

            if (string.IsNullOrEmpty(productCode))
            {
                productCode = pCode;
            }
            else if (string.Compare(productCode, pCode, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return null;
            }

            LicenseData license = null;
            // Uses the first 8 hex digits of the "N" form; for the built-in id this is "7ae31a64".
            var platfourmInstanceName = instanceId.ToString("N").Substring(0, 8);
            var prodInstanceName = BuiltInInstanceData.InstanceID.ToString("N").Substring(0, 8);
            var pass1 = string.Compare(platfourmInstanceName, instanceIdPart, StringComparison.OrdinalIgnoreCase) == 0;
            var pass2 = string.Compare(prodInstanceName, instanceIdPart, StringComparison.OrdinalIgnoreCase) == 0;
            if (pass1)
            {
                license = UnpackCore(encText, signText, schema, instanceId, instanceName, productCode);
            }
            // The built-in instance is tried only when the machine-specific attempt returned null
            // or its prefix did not match.
            if (license == null && pass2)
            {
                license = UnpackCore(encText, signText, schema, BuiltInInstanceData.InstanceID, BuiltInInstanceData.InstanceName, productCode);
            }
            return license;
        }

        /// <summary>
        /// Base32 decoding errors, exceptions from signature checks or decryption, and unknown
        /// schema names all end in null.
        /// </summary>
        private static LicenseData UnpackCore(string ecryptedText, string signText, string schema, Guid instanceId, string instanceName, string productCode)
        {
            try
            {
                var ecryptedData = Base32.FromBase32(ecryptedText);
                var signData = Base32.FromBase32(signText);
                var licenseData = schema switch
                {
                    "A1" => UnpackA1(ecryptedData, signData, instanceId, instanceName, productCode),
                    "A2" => UnpackA2(ecryptedData, signData, instanceId, instanceName, productCode),
                    "L2" => UnpackL2(ecryptedData, signData, instanceId, instanceName, productCode),
                    _ => null
                };

                return licenseData;
            }
            catch
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// The signature covers the encrypted bytes, so it is checked before any decryption. The
        /// product code is the IV password, the product Guid in "N" form is the key password, and
        /// the instance id is the salt.
        /// </summary>
        private static LicenseData UnpackA1(byte[] ecryptedData, byte[] signData, Guid instanceId, string instanceName, string productCode)
        {
            if (A1ProductIDSelector == null)
            {
                throw new InvalidOperationException();
            }

            var productId = A1ProductIDSelector(productCode);
            if (Crypto.VerifySign(ecryptedData, signData))
            {
                var licenseData = LicenseData.Parse(Crypto.Decrypt(ecryptedData, productCode, productId.ToString("N"), instanceId, Const_CreateAESIterationsA1, HashAlgorithmName.SHA1));
                return licenseData;
            }
            return null;
        }

        /// <summary>
        /// Differs from A1 in using the instance id itself, in "N" form, as the key password, and
        /// in using the A2 iteration count.
        /// </summary>
        private static LicenseData UnpackA2(byte[] ecryptedData, byte[] signData, Guid instanceId, string instanceName, string productCode)
        {
            if (Crypto.VerifySign(ecryptedData, signData))
            {
                var licenseData = LicenseData.Parse(Crypto.Decrypt(ecryptedData, productCode, instanceId.ToString("N"), instanceId, Const_CreateAESIterationsA2, HashAlgorithmName.SHA256));
                return licenseData;
            }
            return null;
        }

        private static LicenseData UnpackL2(byte[] ecryptedData, byte[] signData, Guid instanceId, string instanceName, string productCode)
        {
            var json = Encoding.UTF8.GetString(ecryptedData);
            var sign = Encoding.UTF8.GetString(signData);
            LicenseData result = null;
            return result;
        }

    }
}
