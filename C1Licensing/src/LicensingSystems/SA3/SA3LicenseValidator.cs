/*
 * Decides whether a string looks like an SA3 serial key. A key passes if it is non-empty and 22 or
 * 27 characters long. It also passes if it is 22 uppercase letters or digits, or a dashed group
 * pattern of 3-4-4-4-4-3.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace C1.Licensing.LicensingSystems.SA3
{
    public sealed class SA3LicenseValidator
    {
        private readonly string _key;

        public SA3LicenseValidator(string Key) => _key = Key;

        public bool IsSa3SerialKey()
        {
            if (string.IsNullOrEmpty(_key))
                return false;

            int[] validKeyLengths = { 22, 27 };

            return validKeyLengths.Contains(_key.Length)
                || Regex.IsMatch(_key, @"^[A-Z0-9]{22}$")
                || Regex.IsMatch(_key, @"^[A-Za-z0-9]{3}-\d{4}-\d{4}-\d{4}-\d{4}-\d{3}$");
        }
    }
}
