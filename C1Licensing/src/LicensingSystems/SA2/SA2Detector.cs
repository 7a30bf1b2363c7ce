/*
 * Answers SA2 license questions from configuration and the file system. Installation is reported
 * unconditionally. Validity means every configured required file exists under the base path.
 */
using C1.Licensing.Configurations;
using System.Linq;
using System.IO;
using C1.Licensing.Infrastructure;

namespace C1.Licensing.LicensingSystems.SA2
{
    /// <summary>
    /// Check for existing of SA2 license.
    /// </summary>
    internal sealed class SA2Detector : ILicenseDetector
    {
        private readonly SA2Config _options;

        public SA2Detector(SA2Config options) => _options = options ?? throw new System.ArgumentNullException(nameof(options));

        /// <summary>
        /// Returns true without looking at configuration or disk.
        /// </summary>
        public bool IsLicenseInstalled()
        {
            return true;
        }

        public bool IsLicenseValid()
        {
            return IsSA2LicenseValid();
        }

        /// <summary>
        /// Verifies that all required files exist.
        /// </summary>
        private bool IsSA2LicenseValid()
        {
            bool result;
            try
            {
                // All is true for an empty RequiredFiles list. Each name is joined to BasePath, so
                // "C:\App" with "a.dat" checks "C:\App\a.dat". A rooted entry replaces the base
                // path entirely.
                result = _options.RequiredFiles.All(f => File.Exists(Path.Combine(_options.BasePath, f)));
            }
            catch
            {
                result = false;
            }

            return result;
        }
    }
}
