/*
 * Records install dates for a product and each of its licenses in a Guid-to-Guid map. The key
 * Guid.Empty stands for the product and other keys are activation codes. Each value is a random
 * Guid with the current Unix time hidden in its odd bytes, so the date can be read back later.
 * NativeData exposes the map as text, one "key:value" line per entry in "N" Guid format, and
 * setting it replaces the whole map.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal class ProductData
    {
        #region FIELDS

        private Dictionary<Guid, Guid> dict = new Dictionary<Guid, Guid>();

        #endregion

        #region Public property

        public string NativeData
        {
            get { return Pack(); }
            set { Unpack(value); }
        }
        #endregion

        #region Public method

        /// <summary>
        /// Only the first call stores a date; later calls keep the original install time.
        /// </summary>
        public void InstallProduct()
        {
            if (dict.ContainsKey(Guid.Empty))
            {
                return;
            }

            dict[Guid.Empty] = CreateDateGuid();
        }

        public DateTimeOffset? GetProductInstallDate()
        {
            if (dict.TryGetValue(Guid.Empty, out Guid guid))
            {
                return ReadDateGuid(guid);
            }

            return null;
        }

        /// <summary>
        /// As with the product, an existing entry is never overwritten, so reinstalling keeps the
        /// first date.
        /// </summary>
        public void InstallLicense(Guid activationCode)
        {
            if (dict.ContainsKey(activationCode))
            {
                return;
            }

            dict[activationCode] = CreateDateGuid();
        }

        public DateTimeOffset? GetLicenseInstallDate(Guid activationCode)
        {
            if (dict.TryGetValue(activationCode, out Guid guid))
            {
                return ReadDateGuid(guid);
            }

            return null;
        }

        public string Pack()
        {
            using (var sw = new StringWriter())
            {
                foreach (var pairs in dict)
                {
                    sw.WriteLine($"{pairs.Key:N}:{pairs.Value:N}");
                }

                return sw.ToString();
            }
        }

        /// <summary>
        /// Clears the map first, so null or empty text leaves it empty. Lines that do not start
        /// with two valid "N" Guids are skipped, and a repeated key keeps its last value.
        /// </summary>
        public void Unpack(string value)
        {
            dict.Clear();
            using (var sr = new StringReader(value ?? string.Empty))
            {
                var line = sr.ReadLine();
                while (line != null)
                {
                    line = line.Trim();
                    var splitedLine = line.Split(new[]
                    {
                        ':'
                    }, StringSplitOptions.RemoveEmptyEntries);

                    if (splitedLine.Length >= 2 &&
                        Guid.TryParseExact(splitedLine[0], "N", out Guid guid1) &&
                        Guid.TryParseExact(splitedLine[1], "N", out Guid guid2))
                    {
                        dict[guid1] = guid2;
                    }

                    line = sr.ReadLine();
                }
            }
        }
        #endregion

        #region Help functions.

        /// <summary>
        /// The Unix time is split into 8 little-endian bytes. Each byte is XOR-ed with the random
        /// even byte data[2i], rotated left by i bits, inverted with 255 and stored in the odd byte
        /// data[2i+1]. The even bytes stay random and serve as the mask. For example, with i=1,
        /// data[2]=0x10 and time byte 0x05: 0x15 rotates to 0x2A and inverts to 0xD5.
        /// </summary>
        private static Guid CreateDateGuid()
        {
            var guid = Guid.NewGuid();
            var data = guid.ToByteArray();
            var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var numArray = BitConverter.GetBytes(time);
            for (var i = 0; i < 8; ++i)
            {
                var n = data[i * 2];
                n ^= numArray[i];
                n = (byte)((n << i) | (n >> (8 - i)));
                data[i * 2 + 1] = n;
                data[i * 2 + 1] ^= 255;
            }

            var result = new Guid(data);
            return result;
        }

        /// <summary>
        /// Reverses CreateDateGuid step by step: invert, rotate right by i bits, then XOR with the
        /// even byte. A Guid not produced by CreateDateGuid yields an arbitrary number, and
        /// FromUnixTimeSeconds throws if that number is out of range.
        /// </summary>
        private static DateTimeOffset? ReadDateGuid(Guid guid)
        {
            var data = guid.ToByteArray();
            var numArray = new byte[8];
            for (var i = 0; i < 8; ++i)
            {
                byte n = (byte)(data[i * 2 + 1] ^ 255);
                n = (byte)((n >> i) | (n << (8 - i)));
                numArray[i] = (byte)(n ^ data[i * 2]);
            }

            var time = BitConverter.ToInt64(numArray, 0);
            return DateTimeOffset.FromUnixTimeSeconds(time);
        }

        #endregion
    }
}
