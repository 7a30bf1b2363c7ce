using C1.Licensing.Models;

namespace C1.Licensing.LicensingSystems
{
    /// <summary>
    /// Activates the configured serial key.
    /// </summary>
    internal interface ILicenseActivator
    {
        LicenseResult Activate();
    }
}
