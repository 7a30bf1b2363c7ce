using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    /// <summary>
    /// Store functionality for working with Base32 encoding.
    /// </summary>
    internal static class Base32
    {
        #region Private static fields

        /// <summary>
        /// Map of 32 symbols without I, L, O and U; a symbol's index is its 5-bit value.
        /// </summary>
        private static readonly char[] Base32Map =
        {
            '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F', 'G',
            'H', 'J', 'K', 'M', 'N', 'P', 'Q', 'R', 'S', 'T', 'V', 'W', 'X', 'Y', 'Z'
        };

        /// <summary>
        /// Bit index 0 is the least significant bit, so bits are packed low-first in both
        /// directions.
        /// </summary>
        private static readonly byte[] BitsMask = { 1, 2, 4, 8, 16, 32, 64, 128 };

        /// <summary>
        /// Decoding accepts the look-alike characters I, L, O and U in place of the digits and
        /// letter they stand for. Lowercase input is not mapped and throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<char, char> _base32Replacements =
            new()
            {
                { 'I', '1' },
                { 'L', '1' },
                { 'O', '0' },
                { 'U', 'V' }
            };

        private static readonly Dictionary<char, byte> _base32ReverseMap =
            Base32Map
                .Select((value, i) => (value, i))
                .ToDictionary(item => item.value, item => (byte)item.i);
        #endregion

        #region Private static properties
        private static Dictionary<char, char> Base32Replacements
        {
            get { return _base32Replacements; }
        }

        private static Dictionary<char, byte> Base32ReverseMap
        {
            get { return _base32ReverseMap; }
        }

        #endregion

        #region Public static methods

        /// <summary>
        /// Converts array of bytes to Base32 encoding string.
        /// </summary>
        /// <param name="bit8Array">
        /// The source array of bytes.
        /// </param>
        /// <returns>
        /// A string with Base32 encoding.
        /// </returns>
        public static string ToBase32(byte[] bit8Array)
        {
            // Calc number of representing bits
            int numBits = bit8Array.Length * 8;

            // Calc remainder by module to 5
            int remainder = numBits % 5;

            // Create array of bytes with Base32 bits
            byte[] bit5Array = new byte[numBits / 5 + (remainder > 0 ? 1 : 0)];

            // Fill the array
            for (int i = 0; i < numBits; i++)
            {
                // Bits are taken in a continuous stream: bit i of the input lands in symbol i/5 at
                // position i%5.
                bool bitIsSet = GetBit(bit8Array[i / 8], i % 8);
                // A zero value needs no write because the new array starts at zero.
                bit5Array[i / 5] = SetBit(bit5Array[i / 5], i % 5, bitIsSet);
            }

            // Make and return readable text
            var strBuilder = new StringBuilder();
            // The final symbol is zero-padded; for 2 bytes, 16 bits make 4 symbols and the last
            // one holds 1 bit.
            for (int i = 0; i < bit5Array.Length; i++)
            {
                strBuilder.Append(Base32Map[bit5Array[i]]);
            }
            return strBuilder.ToString();
        }

        /// <summary>
        /// Converts string in base 32 encoding to byte array.
        /// </summary>
        /// <param name="text">
        /// The source string in base 32 encoding.
        /// </param>
        /// <returns>
        /// An array of bytes.
        /// </returns>
        public static byte[] FromBase32(string text)
        {
            // Calc number of 8-bit bytes
            int len8Bits = text.Length * 5 / 8;

            // Create array of bytes
            byte[] bit8Array = new byte[len8Bits];

            // Calc number of bits
            int numBits = len8Bits * 8;

            // Fill the array
            for (int i = 0; i < numBits; i++)
            {
                // Output length rounds down, so leftover bits are dropped: 4 symbols give 20 bits
                // and decode to 2 bytes.
                char charCode = text[i / 5];
                if (Base32Replacements.ContainsKey(charCode))
                {
                    charCode = Base32Replacements[charCode];
                }
                // Any character outside the map or the replacements throws KeyNotFoundException.
                byte bytCode = Base32ReverseMap[charCode];
                bool bitIsSet = GetBit(bytCode, i % 5);
                bit8Array[i / 8] = SetBit(bit8Array[i / 8], i % 8, bitIsSet);
            }
            return bit8Array;
        }

        /// <summary>
        /// Converts text string to Base32 encoding string.
        /// </summary>
        /// <param name="text">
        /// The source text string.
        /// </param>
        /// <returns>
        /// A string with Base32 encoding.
        /// </returns>
        public static string TextToBase32(string text)
        {
            return string.IsNullOrEmpty(text)
                ? string.Empty
                : ToBase32(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Converts Base32 encoding string to text string.
        /// </summary>
        /// <param name="base32">
        /// The source string with Base32 encoding.
        /// </param>
        /// <returns>
        /// A string with text.
        /// </returns>
        public static string TextFromBase32(string base32)
        {
            return string.IsNullOrEmpty(base32)
                ? string.Empty
                : Encoding.UTF8.GetString(FromBase32(base32));
        }
        #endregion

        #region Private static methods

        /// <summary>
        /// Extracts one bit on index position from data byte.
        /// </summary>
        /// <param name="data">
        /// The data byte.
        /// </param>
        /// <param name="index">
        /// The zero-based index to read.
        /// </param>
        /// <returns>
        /// The value of the bit position.
        /// </returns>
        private static bool GetBit(byte data, int index)
        {
            return (data & BitsMask[index]) != 0;
        }

        /// <summary>
        /// Updates one bit on index position in data byte.
        /// </summary>
        /// <param name="data">
        /// The data byte.
        /// </param>
        /// <param name="index">
        /// The zero-based index to write.
        /// </param>
        /// <param name="value">
        /// The new value.
        /// </param>
        /// <returns>
        /// The updated data byte.
        /// </returns>
        private static byte SetBit(byte data, int index, bool value)
        {
            if (value)
            {
                // Bits are only ever set, never cleared, which is correct only because callers
                // start from zeroed bytes.
                data |= BitsMask[index];
            }
            return data;
        }
        #endregion
    }
}
