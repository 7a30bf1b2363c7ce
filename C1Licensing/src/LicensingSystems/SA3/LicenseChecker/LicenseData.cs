/*
 * Holds the fields of a decrypted license and parses them from comma-separated text in which every
 * field is unpadded Base64. Numbers inside the fields are hex strings, dates are hex Unix seconds,
 * and Guids are raw 16-byte arrays.
 */
using System;
using System.Globalization;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal class LicenseData
    {
        #region Fields

        public int Token { get; set; }

        public DateTimeOffset Date { get; set; }

        public Guid ProductId { get; set; }

        /// <summary>
        /// Parse fills this through Crypto.NumberToVersion, so it always has four parts.
        /// </summary>
        public Version Version { get; set; } = null;

        public string MaskedSerialKey { get; set; } = null;

        public Guid InstanceId { get; set; }

        public string InstanceName { get; set; } = null;

        public Guid ActivationCode { get; set; }

        public DateTimeOffset ActivationDate { get; set; }

        /// <summary>
        /// Parse sets this from the tenth field; ActivationParameters.Parse throws on an empty or
        /// malformed value, and the catch below turns that into null for the whole license.
        /// </summary>
        public ActivationParameters ActivationParameters { get; set; } = null;

        public string Features { get; set; } = null;

        public string ExtraData { get; set; } = null;

        /// <summary>
        /// Returns null instead of throwing for null, empty, too short or malformed input, so
        /// callers only need a null check. Field order: token, date, product id, version, masked
        /// serial key, instance id, instance name, activation code, activation date, activation
        /// parameters, features, extra data.
        /// </summary>
        public static LicenseData Parse(string licenseData)
        {
            if (string.IsNullOrEmpty(licenseData))
            {
                return null;
            }

            var splitedText = licenseData.Split(',');
            if (splitedText.Length < 11)
            {
                return null;
            }

            try
            {
                var result = new LicenseData
                {
                    Token = int.Parse(ConvertString(splitedText[0]), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    Date = DateTimeOffset.FromUnixTimeSeconds(long.Parse(ConvertString(splitedText[1]), NumberStyles.HexNumber, CultureInfo.InvariantCulture)),
                    ProductId = ConvertGuid(splitedText[2]),
                    Version = Crypto.NumberToVersion(ulong.Parse(ConvertString(splitedText[3]), NumberStyles.HexNumber, CultureInfo.InvariantCulture)),
                    MaskedSerialKey = ConvertString(splitedText[4]),
                    InstanceId = ConvertGuid(splitedText[5]),
                    InstanceName = ConvertString(splitedText[6]),
                    ActivationCode = ConvertGuid(splitedText[7]),
                    ActivationDate = DateTimeOffset.FromUnixTimeSeconds(long.Parse(ConvertString(splitedText[8]), NumberStyles.HexNumber, CultureInfo.InvariantCulture)),
                    ActivationParameters = C1.Licensing.LicensingSystems.SA3.LicenseChecker.ActivationParameters.Parse(ConvertString(splitedText[9])),
                    Features = ConvertString(splitedText[10]),
                    ExtraData = ConvertString(splitedText[11])
                };
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null or empty text becomes an empty string instead of failing.
        /// </summary>
        private static string ConvertString(string value)
        {
            return Crypto.TextFromBase64(value);
        }

        /// <summary>
        /// The decoded bytes must number exactly 16 or the Guid constructor throws, which Parse
        /// turns into null.
        /// </summary>
        private static Guid ConvertGuid(string value)
        {
            return new Guid(Crypto.FromBase64(value));
        }
        #endregion
    }
}
