/*
 * Presents one ILicenseManager facade over the SA2 activator, registrar and detector. All three
 * share the same config, and both the activator and the registrar share the same process runner.
 * Each interface method forwards directly to one component.
 */
using C1.Licensing.Configurations;
using C1.Licensing.Infrastructure;
using C1.Licensing.Models;

namespace C1.Licensing.LicensingSystems.SA2
{
    /// <summary>
    /// Combines Activator, Registrar and Detector (3 in 1) API.
    /// </summary>
    internal sealed class SA2LicenseManager : ILicenseManager
    {
        private readonly SA2Activator _activator;
        private readonly SA2Registrar _registrar;
        private readonly SA2Detector _detector;

        /// <param name="options">SA2 settings.</param>
        /// <param name="runner">Process runner</param>
        public SA2LicenseManager(SA2Config options, IProcessRunner runner)
        {
            _activator = new SA2Activator(options, runner);
            _registrar = new SA2Registrar(options, runner);
            _detector = new SA2Detector(options);
        }

        /// <summary>
        /// Activation validates configuration and runs the external program; see
        /// SA2Activator.Activate.
        /// </summary>
        public LicenseResult ActivateLicense() => _activator.Activate();

        public LicenseResult RegisterProduct() => _registrar.Register();

        /// <summary>
        /// The detector reports installed without any check, so this always returns true.
        /// </summary>
        public bool IsLicenseInstalled() => _detector.IsLicenseInstalled();

        public bool IsLicenseValid() => _detector.IsLicenseValid();
    }
}
