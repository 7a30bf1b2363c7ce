/*
 * One older license found eligible for reactivation: its file path, product name, serial key,
 * version and expired flag.
 */
using System;

namespace C1.Licensing.Models
{
    public class ReactivableProductType
    {
        public string FilePath { get; set; }

        public string ProductName { get; set; }

        public string SerialKey { get; set; }

        public string Version { get; set; }

        public bool IsExpired { get; set; }
    }
}
