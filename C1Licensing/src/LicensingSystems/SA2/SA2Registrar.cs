/*
 * Registers a product with the SA2 executable by running it with the quoted product GUID and the
 * -r flag, returning the runner's result, or a failure when either setting is blank.
 */
using C1.Licensing.Configurations;
using C1.Licensing.Infrastructure;
using C1.Licensing.Models;

namespace C1.Licensing.LicensingSystems.SA2
{
    internal sealed class SA2Registrar : ILicenseRegistrar
    {
        private readonly SA2Config _options;
        private readonly IProcessRunner _runner;

        public SA2Registrar(SA2Config options, IProcessRunner runner)
        {
            _options = options ?? throw new System.ArgumentNullException(nameof(options));
            _runner = runner ?? throw new System.ArgumentNullException(nameof(runner));
        }

        public LicenseResult Register()
        {
            // Registration needs no key; a blank setting fails without starting a process.
            if (string.IsNullOrWhiteSpace(_options.Executable))
                return LicenseResult.Failed("Executable not specified");
            // Checked after the executable, so when both settings are blank the result reports the
            // missing executable.
            if (string.IsNullOrWhiteSpace(_options.ProductGuid))
                return LicenseResult.Failed("Product Guid not specified");

            // Format: {PRODUCTGUID} -r
            var args = $"{SA2Activator.QuoteArgument(_options.ProductGuid)} -r";
            // Both settings are non-blank here, and the runner's LicenseResult is passed back
            // unchanged.
            return _runner.Execute(_options.Executable, args);
        }
    }
}
