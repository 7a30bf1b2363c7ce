/*
 * Public entry point for license operations. Given a configuration, it creates a process runner,
 * lets LicenseManagerFactory build the matching manager, then forwards each call to that manager.
 * The manager is fixed at construction, so a different configuration needs a new LicenseService.
 */
using C1.Licensing.Configurations;
using C1.Licensing.Models;
using C1.Licensing.LicensingSystems.Factories;
using C1.Licensing.Infrastructure;
using System;
using C1.Licensing.LicensingSystems;

namespace C1.Licensing.Services
{
    public class LicenseService
    {
        private readonly ILicenseManager _manager;

        public LicenseService(LicenseManagerConfig options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            IProcessRunner processRunner = new ProcessRunner();

            LicenseManagerFactory factory = new(processRunner);
            _manager = factory.Create(options);
        }

        public LicenseResult Activate() => _manager.ActivateLicense();

        public LicenseResult Register() => _manager.RegisterProduct();

        public bool IsLicenseInstalled() => _manager.IsLicenseInstalled();

        public bool IsLicenseValid() => _manager.IsLicenseValid();
    }
}
