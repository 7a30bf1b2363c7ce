/*
 * Validates and formats serial keys made of an optional product-code prefix followed by 19
 * characters, each a digit or the '*' mask. Hyphens are ignored on input. Formatting splits the
 * tail 4-4-4-4-3 and can mask the middle two groups. The key kind is read from the first of the
 * last three characters.
 */
using System;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal static class SerialKeyHelper
    {
        #region Fields

        public static readonly char MASK = '*';
        public static readonly char HYPHEN = '-';

        #endregion

        #region Static methods

        /// <summary>
        /// Returns false, leaving serialKey untouched, when fewer than 19 characters remain, when a
        /// given product code is not a case-insensitive prefix of exactly the right length, or when
        /// any of the last 19 is neither a digit nor '*'. Otherwise serialKey becomes the
        /// hyphen-free key, formatted only on request. For example, "AB1234567890123456789" with
        /// both flags gives "AB-1234-5678-****-****-789".
        /// </summary>
        public static bool TryFormatSerialKey(ref string serialKey, bool withHyphen = false, bool withMask = false, string productCode = "")
        {
            // remove '-'
            var key = serialKey.Replace("-", "");

            var len = key.Length;
            if (len < 19)
            {
                return false;
            }

            // Check Product Code, if necessary.
            if (!string.IsNullOrEmpty(productCode))
            {
                if (key.Length != 19 + productCode.Length)
                {
                    return false;
                }

                if (!key.StartsWith(productCode, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // Check digital
            for (var i = len - 19; i < len; i++)
            {
                var digital = char.IsDigit(key[i]) || key[i] == MASK;
                if (!digital)
                {
                    return false;
                }
            }

            // Format
            if (withMask || withHyphen)
            {
                var s1 = withHyphen ? new string(HYPHEN, 1) : "";
                var s2 = key.Substring(0, len - 19).ToUpperInvariant();
                var s3 = key.Substring(len - 19, 4);
                var s4 = key.Substring(len - 15, 4);
                var s5 = withMask ? new string(MASK, 4) : key.Substring(len - 11, 4);
                var s6 = withMask ? new string(MASK, 4) : key.Substring(len - 7, 4);
                var s7 = key.Substring(len - 3);
                if (string.IsNullOrEmpty(s2))
                {
                    key = s3 + s1 + s4 + s1 + s5 + s1 + s6 + s1 + s7;
                }
                else
                {
                    key = s2 + s1 + s3 + s1 + s4 + s1 + s5 + s1 + s6 + s1 + s7;
                }
            }

            serialKey = key;
            return true;
        }

        /// <summary>
        /// Takes the character third from the end and subtracts '0'; "...789" gives 7 cast to
        /// SerialKeyKind. A formatted key ends in a hyphen plus three characters, so the same
        /// position still holds that character.
        /// </summary>
        public static SerialKeyKind GetKeyKind(this string serialKey)
        {
            if (serialKey.Length < 19)
            {
                return SerialKeyKind.Error;
            }

            var kind = (SerialKeyKind)(serialKey[serialKey.Length - 3] - '0');
            return kind;
        }

        /// <summary>
        /// Strips hyphens if the key is valid and returns everything before the last 19 characters.
        /// An invalid key is used as given, and one shorter than 19 characters makes Substring
        /// throw.
        /// </summary>
        public static string GetProductCode(string serialKey)
        {
            TryFormatSerialKey(ref serialKey);
            return serialKey.Substring(0, serialKey.Length - 19);
        }
        #endregion Static methods
    }
}
