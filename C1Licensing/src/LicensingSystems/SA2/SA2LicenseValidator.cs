using C1.Licensing.Models;
using C1.Licensing.Services;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace C1.Licensing.LicensingSystems.SA2
{
    /// <summary>
    /// Validation for SA2-activated license.
    /// </summary>
    public sealed class SA2LicenseValidator
    {
        /// <summary>
        /// Removes everything except ASCII letters and digits, so dashes and spaces never affect
        /// the comparison.
        /// </summary>
        private readonly Regex CleanRegex = new Regex("[^0-9A-Za-z]", RegexOptions.Compiled);
        private readonly string _key;
        private readonly LicenseReactivationStore _store;

        public SA2LicenseValidator(string Key, LicenseReactivationStore store)
        {
            _key = Key ?? throw new ArgumentNullException(nameof(Key));
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>
        /// Determines if the SA2 license is activated or not.
        /// </summary>
        public bool IsSA2Activated()
        {
            if (string.IsNullOrWhiteSpace(_key))
                return false;

            string cleanInput = Clean(_key);
            // Matches if any stored product's masked serial fits the key; an empty store gives
            // false.
            return _store.GetReactivableProducts().Any(product =>
            {
                string cleanMasked = Clean(product.SerialKey);
                return MatchesMaskedKey(cleanInput, cleanMasked);
            });
        }

        private string Clean(string value) => CleanRegex.Replace(value, "");

        /// <summary>
        /// Compares the input key with the existing license key (masked key) with same characters
        /// Example: input = 123456-000000-0000-ABCDEF and masked = 12XXXX-XXXXXX-XXXX-XXXXXX
        /// => they are matched.
        /// </summary>
        private bool MatchesMaskedKey(string input, string masked)
        {
            // Example: "123456000000ABCD" matches "12XXXXXXXXXXXXXX" because only the first two
            // characters are compared. Non-mask characters compare case-sensitively, and the
            // lengths must be equal.
            if (input.Length != masked.Length)
                return false;
            for (int i = 0; i < input.Length; i++)
            {
                char mc = masked[i];
                if (mc == 'X' || mc == 'x') continue;
                if (input[i] != mc) return false;
            }
            return true;
        }
    }
}
