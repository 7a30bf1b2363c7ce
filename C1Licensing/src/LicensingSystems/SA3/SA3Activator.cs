/*
 * Activates a license by running the configured executable with the configured key. The outcome is
 * judged from the process's text and not from the runner's own success flag. The output is
 * lowercased and searched for a fixed set of failure phrases, and any non-blank error text also
 * counts as failure.
 */
using System;
using System.Linq;
using C1.Licensing.Configurations;
using C1.Licensing.Infrastructure;
using C1.Licensing.Models;

namespace C1.Licensing.LicensingSystems.SA3
{
    internal sealed class SA3Activator : ILicenseActivator
    {
        private readonly SA3Config _options;
        private readonly IProcessRunner _runner;

        /// <summary>
        /// Each phrase is matched as a substring of the lowercased output, so "error" alone already
        /// catches "migration error" and "network error".
        /// </summary>
        private readonly string[] FailureIndicators = { "failed", "error", "migration error", "cannot find the product", "serial key is invalid", "network error", "license activation failed" };

        public SA3Activator(SA3Config options, IProcessRunner runner)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        }

        public LicenseResult Activate()
        {
            if (string.IsNullOrWhiteSpace(_options.Executable))
                return LicenseResult.Failed("Executable not specified");

            if (string.IsNullOrWhiteSpace(_options.Key))
                return LicenseResult.Failed("License key not specified");

            var args = $"a {_options.Key} --legacy";

            LicenseResult result = _runner.Execute(_options.Executable, args);

            string normalizedOutput = result?.Output?.ToLowerInvariant();

            bool failed =
                FailureIndicators.Any(word => normalizedOutput.Contains(word)) ||
                !string.IsNullOrWhiteSpace(result.Error);

            // The runner's Success value is not consulted; only the phrase and error checks decide
            // the result.
            return new()
            {
                Success = !failed,
                Output = result?.Output,
                Error = result?.Error
            };
        }
    }
}
