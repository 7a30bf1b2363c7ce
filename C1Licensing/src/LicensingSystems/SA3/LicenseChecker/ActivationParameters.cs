/*
 * Holds the activation options carried inside a license: four on/off switches, an optional expiry
 * instant and an optional refresh period. They are built either directly through the constructor
 * or by Parse from a short hex-encoded text field.
 */
using System;
using System.Globalization;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal class ActivationParameters
    {
        public readonly bool Trial;

        public readonly bool SkipInstanceCheck;

        public readonly bool AllowDeactivation;

        public readonly bool AllowOffline;

        public readonly DateTimeOffset? ExpiredDate;

        public readonly int? RefreshPeriod;

        public ActivationParameters(bool trial, bool skipInstanceCheck, bool allowDeactivation, bool allowOffline, DateTimeOffset? expiredDate, int? refreshPeriod)
        {
            Trial = trial;
            SkipInstanceCheck = skipInstanceCheck;
            AllowDeactivation = allowDeactivation;
            AllowOffline = allowOffline;
            ExpiredDate = expiredDate;
            RefreshPeriod = refreshPeriod;
        }

        /// <summary>
        /// Expects exactly three comma-separated hex fields: flag bits, expiry in Unix seconds, and
        /// refresh period. An empty second or third field yields null. Null or empty input throws
        /// ArgumentNullException, and any parse failure, including overflow, is rethrown as a bare
        /// ArgumentException.
        /// </summary>
        public static ActivationParameters Parse(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException();
            }

            var parts = value.Split(',');
            if (parts.Length != 3)
            {
                throw new ArgumentException();
            }

            try
            {
                var flag = int.Parse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                var a = parts[1].Length == 0 ? (long?)null : long.Parse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                var b = parts[2].Length == 0 ? (int?)null : int.Parse(parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                // Bit 0 is Trial, bit 1 SkipInstanceCheck, bit 2 AllowDeactivation and bit 3
                // AllowOffline. For example, flag text "D" (13 = 8 + 4 + 1) sets Trial,
                // AllowDeactivation and AllowOffline.
                var trial = (flag & 1) > 0;
                var skipInstanceCheck = (flag & 2) > 0;
                var allowDeactivation = (flag & 4) > 0;
                var allowOffline = (flag & 8) > 0;
                // The hex value counts seconds since the Unix epoch, so "3C" means 60 seconds
                // after it.
                DateTimeOffset? expiredDate = a == null ? (DateTimeOffset?)null : DateTimeOffset.FromUnixTimeSeconds((long)a);
                var refreshPeriod = b;
                var result = new ActivationParameters(trial, skipInstanceCheck, allowDeactivation, allowOffline, expiredDate, refreshPeriod);
                return result;
            }
            catch
            {
                throw new ArgumentException();
            }
        }
    }
}
