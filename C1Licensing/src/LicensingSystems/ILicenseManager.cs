using C1.Licensing.Models;

namespace C1.Licensing.LicensingSystems
{
    /// <summary>
    /// Combines activation, registration and detection for one license system.
    /// </summary>
    internal interface ILicenseManager
    {
        LicenseResult ActivateLicense();

        LicenseResult RegisterProduct();

        bool IsLicenseInstalled();

        bool IsLicenseValid();
    }
}
