/*
 * Builds an ILicenseManager by matching the runtime type of the options: SA3Config yields an
 * SA3LicenseManager and SA2Config an SA2LicenseManager, each given the runner held since
 * construction.
 */
using System;
using C1.Licensing.Configurations;
using C1.Licensing.Infrastructure;
using C1.Licensing.LicensingSystems.SA2;
using C1.Licensing.LicensingSystems.SA3;

namespace C1.Licensing.LicensingSystems.Factories
{
    /// <summary>
    /// Chooses the license manager from the runtime type of the options; both share one runner.
    /// </summary>
    internal sealed class LicenseManagerFactory
    {
        private readonly IProcessRunner _runner;

        public LicenseManagerFactory(IProcessRunner runner)
        {
            _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        }

        public ILicenseManager Create(LicenseManagerConfig options)
        {
            // Null matches no type pattern and falls to the last arm, where options?.GetType()
            // leaves the type name empty in the message.
            return options switch
            {
                SA3Config sa3Options => new SA3LicenseManager(sa3Options, _runner),
                SA2Config sa2Options => new SA2LicenseManager(sa2Options, _runner),
                _ => throw new ArgumentException($"Unsupported license configuration: {options?.GetType().Name}", nameof(options))
            };
        }
    }
}
