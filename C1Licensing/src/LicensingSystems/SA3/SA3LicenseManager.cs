/*
 * Bundles an SA3 activator, registrar and detector built from one shared config and forwards each
 * ILicenseManager call to the matching one. The activator and registrar share the same process
 * runner. The detector gets only the config because it reads files and the license checker instead
 * of running a process.
 */
using C1.Licensing.Configurations;
using C1.Licensing.Infrastructure;
using C1.Licensing.Models;

namespace C1.Licensing.LicensingSystems.SA3
{
    internal sealed class SA3LicenseManager : ILicenseManager
    {
        private readonly SA3Activator _activator;
        private readonly SA3Registrar _registrar;
        private readonly SA3Detector _detector;

        public SA3LicenseManager(SA3Config options, IProcessRunner runner)
        {
            _activator = new SA3Activator(options, runner);
            _registrar = new SA3Registrar(options, runner);
            _detector = new SA3Detector(options);
        }

        public LicenseResult ActivateLicense() => _activator.Activate();

        public LicenseResult RegisterProduct() => _registrar.Register();

        public bool IsLicenseInstalled() => _detector.IsLicenseInstalled();

        public bool IsLicenseValid() => _detector.IsLicenseValid();
    }
}
