/*
 * Feature name used to look up a product's license, and the edition the license must match.
 */
namespace C1.Licensing.Models
{
    public sealed record ProductLicenseDescriptor
    {
        public string Feature { get; set; }

        public string Edition { get; set; }
    }
}
