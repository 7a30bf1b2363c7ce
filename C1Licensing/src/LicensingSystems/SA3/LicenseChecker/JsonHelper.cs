/*
 * Extracts one value by name from a flat JSON string with a regular expression and converts it to
 * T; on empty input, no match or a failed conversion, it returns default(T).
 */
using System;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal static class JsonHelper
    {
        internal static T GetLicenseValue<T>(string json, string name)
        {
            if (string.IsNullOrEmpty(json))
                return default(T);

            // Matches "name": followed by a quoted string without inner quotes or by unsigned
            // digits; for example {"GP":14} yields "14", which converts to 14 for int.
            var pattern = "\"" + name + "\"\\s*:\\s*(\"[^\"]*\"|\\d+)";
            var matchResult = System.Text.RegularExpressions.Regex.Match(json, pattern);

            string value = string.Empty;
            if (matchResult.Success)
            {
                value = matchResult.Groups[1].Value;
                value = value.Trim('"');
            }
            else
                return default(T);


            try
            {
                value = System.Text.RegularExpressions.Regex.Unescape(value);
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch { return default(T); }
        }
    }
}
