/*
 * Plain holder for a product's Guid, code and display name, with no checks on any of them.
 */
using System;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal class ProductInfo
    {
        public Guid Guid { get; set; }

        public string Code { get; set; }

        public string Name { get; set; }
    }
}
