/*
 * Holds the current reactivable products in one observable collection. SetProducts clears it and
 * adds items one by one, so observers see a reset followed by one add per product. A null argument
 * throws before anything is cleared. GetReactivableProducts wraps that same collection read-only,
 * so callers see later changes but cannot edit it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using C1.Licensing.Models;

namespace C1.Licensing.Services
{
    public class LicenseReactivationStore
    {
        private readonly ObservableCollection<ReactivableProductType> _reactivableProducts
            = new();

        public void SetProducts(IEnumerable<ReactivableProductType> products)
        {
            if (products == null) throw new ArgumentNullException(nameof(products));

            _reactivableProducts.Clear();

            foreach (var product in products)
                _reactivableProducts.Add(product);
        }

        public ReadOnlyObservableCollection<ReactivableProductType> GetReactivableProducts()
        {
            return new ReadOnlyObservableCollection<ReactivableProductType>(_reactivableProducts);
        }

        public void Clear() => _reactivableProducts.Clear();
    }
}
