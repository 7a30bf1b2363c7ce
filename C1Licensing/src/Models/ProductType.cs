/*
 * Configured product: name, GUID and code are required, while version and license feature may be
 * left unset.
 */
using System;

namespace C1.Licensing.Models
{
    public sealed record ProductType
    {
        public required string Name { get; set; }
        public required string Guid { get; set; }
        public required string Code { get; set; }
        public string Version { get; set; }

        public ProductLicenseDescriptor LicenseFeature { get; set; }
    }
}
