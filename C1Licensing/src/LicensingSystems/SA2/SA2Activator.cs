/*
 * Launches an external activation program for an SA2 license. Activate checks that the executable,
 * key and product GUID are all set and returns a failed LicenseResult naming the first one that is
 * blank. It then builds a quoted argument string and returns whatever LicenseResult the injected
 * runner produces.
 */
using C1.Licensing.Configurations;
using C1.Licensing.Infrastructure;
using C1.Licensing.Models;

namespace C1.Licensing.LicensingSystems.SA2
{
    internal sealed class SA2Activator : ILicenseActivator
    {
        private readonly SA2Config _options;
        private readonly IProcessRunner _runner;

        public SA2Activator(SA2Config options, IProcessRunner runner)
        {
            _options = options ?? throw new System.ArgumentNullException(nameof(options));
            _runner = runner ?? throw new System.ArgumentNullException(nameof(runner));
        }

        /// <summary>
        /// The checks run in a fixed order (executable, key, GUID), so when several values are
        /// blank only the executable's message is reported.
        /// </summary>
        public LicenseResult Activate()
        {
            if (string.IsNullOrWhiteSpace(_options.Executable))
                return LicenseResult.Failed("Executable not specified");
            if (string.IsNullOrWhiteSpace(_options.Key))
                return LicenseResult.Failed("License key not specified");
            if (string.IsNullOrWhiteSpace(_options.ProductGuid))
                return LicenseResult.Failed("Product Guid not specified");

            // Format: {PRODUCTGUID} -a {KEY}
            var args = $"{QuoteArgument(_options.ProductGuid)} -a {QuoteArgument(_options.Key)}";
            // The runner decides how the process is started and how its outcome maps to a
            // LicenseResult; this method adds nothing to that result.
            return _runner.Execute(_options.Executable, args);
        }

        /// <summary>
        /// Every double quote is stripped before the value is wrapped, so a value cannot close the
        /// quoting early. For example, ab"c becomes "abc". A null value would throw
        /// NullReferenceException, but Activate's blank checks keep null from reaching here.
        /// </summary>
        internal static string QuoteArgument(string value) => "\"" + value.Replace("\"", string.Empty) + "\"";
    }
}
