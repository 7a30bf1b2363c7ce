/*
 * Collects component licenses for one feature from one or more products and keeps the best one as
 * current, exposing its key, edition and state through the License API. Each AddComponentLicenses
 * call compares only the first license of its batch with the current one, so each batch is
 * expected to be sorted best-first, as ProductManager sorts them. Until a license is added, the
 * product given to the constructor stays current and State is None.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace C1.Licensing.LicensingSystems.SA3.LicenseChecker
{
    internal sealed class SA3License : License
    {
        private bool isRuntime;
        private string feature;
        private ProductDescriptor currentProduct;
        private SA3ComponentLicense currentLicense = null;
        /// <summary>
        /// Every added license, in the order added, including ones that were not chosen as current.
        /// </summary>
        List<SA3ComponentLicense> licenses = new List<SA3ComponentLicense>();

        internal SA3License(bool isRuntime, string feature, ProductDescriptor product)
        {
            this.isRuntime = isRuntime;
            this.feature = feature;
            this.currentProduct = product;
        }

        internal void AddComponentLicenses(IEnumerable<SA3ComponentLicense> licenses, ProductDescriptor product)
        {
            // The sequence is enumerated by Any, AddRange and First, so up to three times.
            if (!licenses.Any())
                return;

            this.licenses.AddRange(licenses);

            var first = licenses.First();
            // A strict comparison: on a tie, the earlier license and its product stay current.
            if (currentLicense == null || SA3ComponentLicense.Compare(first, currentLicense) < 0)
            {
                currentLicense = first;
                currentProduct = product;
            }
        }

        #region properties

        internal bool IsRuntime
        {
            get
            {
                return isRuntime;
            }
        }

        internal string Feature
        {
            get
            {
                return feature;
            }
        }

        internal ProductDescriptor Product
        {
            get
            {
                return currentProduct;
            }
        }

        internal string ProductName
        {
            get
            {
                return this.Product.ProductName ?? string.Empty;
            }
        }

        internal SA3ComponentLicense CurrentInnerLicense
        {
            get
            {
                return currentLicense;
            }
        }

        internal string Edition
        {
            get
            {
                return currentLicense == null ? string.Empty : currentLicense.Edition;
            }
        }

        /// <summary>
        /// The current license's display name, or an empty string when none has been added.
        /// </summary>
        public override string LicenseKey
        {
            get
            {
                return currentLicense == null ? string.Empty : currentLicense.DisplayName;
            }
        }

        internal ActivationState State
        {
            get
            {
                return currentLicense == null ?
                    ActivationState.None :
                    currentLicense.State;
            }
        }

        internal bool Trial
        {
            get
            {
                return currentLicense != null && currentLicense.Trial;
            }
        }

        internal IEnumerable<SA3ComponentLicense> AllInnerLicenses
        {
            get
            {
                return licenses;
            }
        }

        #endregion

        #region overridden methods

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public override void Dispose()
        {
        }

        #endregion
    }
}
