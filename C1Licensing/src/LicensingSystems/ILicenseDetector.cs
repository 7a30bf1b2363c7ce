namespace C1.Licensing.LicensingSystems
{
    /// <summary>
    /// Tells whether a license is installed and whether it is valid.
    /// </summary>
    internal interface ILicenseDetector
    {
        bool IsLicenseInstalled();

        bool IsLicenseValid();
    }
}
