/*
 * Pairs a product GUID, which names a license folder, with its product name.
 */
namespace C1.Licensing.Models
{
    public sealed record SerialKeyType
    {
        public required string ProductGuid { get; set; }

        public required string ProductName { get; set; }
    }
}
