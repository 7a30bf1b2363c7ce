using C1.Licensing.Models;

namespace C1.Licensing.LicensingSystems
{
    /// <summary>
    /// Registers the configured products with the license tool.
    /// </summary>
    internal interface ILicenseRegistrar
    {
        LicenseResult Register();
    }
}
