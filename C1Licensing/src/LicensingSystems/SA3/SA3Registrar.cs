/*
 * Registers each configured product with the SA3 executable by running one add command per
 * product. It stops at the first failing run and returns that runner result unchanged. A missing
 * executable, a null products map, any null product or a blank evaluation key fails before any
 * process runs.
 */
using System;
using System.Linq;
using C1.Licensing.Configurations;
using C1.Licensing.Infrastructure;
using C1.Licensing.Models;

namespace C1.Licensing.LicensingSystems.SA3
{
    internal sealed class SA3Registrar : ILicenseRegistrar
    {
        private readonly SA3Config _options;
        private readonly IProcessRunner _runner;

        public SA3Registrar(SA3Config options, IProcessRunner runner)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        }

        public LicenseResult Register()
        {
            if (string.IsNullOrWhiteSpace(_options.Executable))
            {
                return LicenseResult.Failed("Executable not specified");
            }

            if (_options.Products == null || _options.Products.Values.Any(p => p == null))
            {
                return LicenseResult.Failed("Products must be provided");
            }

            if (string.IsNullOrWhiteSpace(_options.EvalKey))
            {
                return LicenseResult.Failed("Evaluation key not specified");
            }

            foreach (var product in _options.Products.Values)
            {
                // Backslashes are doubled before quotes are escaped, since the reverse order would
                // double the backslashes added for quotes. For example, Say "Hi" becomes Say
                // \"Hi\" inside the quoted --name argument.
                var safeName = product.Name?.Replace("\\", "\\\\").Replace("\"", "\\\"");
                var args = $"add --code {product.Code} --guid {product.Guid} --name \"{safeName}\"";

                // Only the product with code C1S gets the evaluation key appended.
                if (product.Code == "C1S" && !string.IsNullOrWhiteSpace(_options.EvalKey))
                {
                    args += $" --lic {_options.EvalKey}";
                }

                LicenseResult result = _runner.Execute(_options.Executable, args);

                if (!result.Success)
                {
                    return result;
                }
            }

            // Every product was added, so the result is success with empty output.
            return LicenseResult.Ok("");
        }
    }
}
