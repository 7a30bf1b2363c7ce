/*
 * Base for a product's identity; Accepts admits a license whose version number from
 * Crypto.VersionToNumber is 0 or at least this product's version number.
 */
using System;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal abstract class ProductDescriptor
    {
        public abstract string ProductName { get; }

        public abstract string Code { get; }

        public abstract Guid Guid { get; }

        public abstract Version Version { get; }

        public virtual bool Accepts(SA3ComponentLicense license)
        {
            if (Crypto.VersionToNumber(license.Version) == 0 ||
                Crypto.VersionToNumber(license.Version) >= Crypto.VersionToNumber(Version))
                return true;

            return false;
        }
    }
}
