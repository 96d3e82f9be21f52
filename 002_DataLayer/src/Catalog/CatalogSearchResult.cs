/*
 * A serializable result of a catalog search. It carries a success flag, an error text, the object
 * kind, and one typed list per kind of catalog object. ResultSet joins all those lists into one
 * list of IGscCatalogObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.Catalog
{
    [Serializable]
    public class CatalogSearchResult
    {
        public bool IsSuccess { get; set; }

        public string Error { get; set; }

        public CatalogObject.Type Type { get; set; }

        public List<Sku> Skus { get; set; }

        public List<Publisher> Manufacturers { get; set; }

        public List<ProductFamily> Families { get; set; }

        public List<SoftwareProduct> Products { get; set; }

        public List<SoftwareRecognitionRule> Rules { get; set; }

        public List<LicenseModel> LicenseModels { get; set; }

        public List<SoftwareLanguage> SoftwareLanguages { get; set; }

        /// <summary>
        /// Builds a new list on every read, in this order: SKUs, manufacturers, families, products,
        /// rules, license models, languages. A null list counts as empty, so this never returns
        /// null. Adding to or removing from the returned list does not change the typed lists.
        /// </summary>
        public List<IGscCatalogObject> ResultSet
        {
            get
            {
                return Enumerable.Empty<IGscCatalogObject>()
                    .Concat(Skus ?? Enumerable.Empty<Sku>())
                    .Concat(Manufacturers ?? Enumerable.Empty<Publisher>())
                    .Concat(Families ?? Enumerable.Empty<ProductFamily>())
                    .Concat(Products ?? Enumerable.Empty<SoftwareProduct>())
                    .Concat(Rules ?? Enumerable.Empty<SoftwareRecognitionRule>())
                    .Concat(LicenseModels ?? Enumerable.Empty<LicenseModel>())
                    .Concat(SoftwareLanguages ?? Enumerable.Empty<SoftwareLanguage>())
                    .ToList();
            }
        }
    }
}
