/*
 * Groups what the checker keeps for one product: its code, a folder under
 * FileHelper.ProductsFolder, descriptive info, install-date data and its component licenses. Code
 * is stored upper-cased, while Folder is combined from the code exactly as passed in.
 */
using System.Collections.Generic;
using System.IO;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal sealed class Product
    {
        #region FIELDS
        private string folder;
        private string code;
        #endregion

        #region CTOR
        public Product(string code)
        {
            this.code = code.ToUpperInvariant();
            folder = Path.Combine(FileHelper.ProductsFolder, code);
            Info = new ProductInfo();
            Data = new ProductData();
            Licenses = new List<SA3ComponentLicense>();
        }
        #endregion

        #region Public properties
        public string Code
        {
            get { return code; }
        }

        public string Folder
        {
            get { return folder; }
        }

        public ProductInfo Info { get; private set; }

        public ProductData Data { get; private set; }

        public List<SA3ComponentLicense> Licenses { get; private set; }

        /// <summary>
        /// Falls back to an empty string when Info or its Name is null.
        /// </summary>
        public string Name
        {
            get { return Info?.Name ?? string.Empty; }
        }
        #endregion
    }
}
