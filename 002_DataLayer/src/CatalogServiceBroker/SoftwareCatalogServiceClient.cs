/*
 * Offers one lookup per catalog kind, each fetching objects by GscId through the broker and
 * returning a CatalogSearchResult. Only SKUs, product families and software products pass the
 * caller's includeRelated kind through. Manufacturers, recognition rules, license models and
 * languages always ask for no related objects (None). The client holds no state, and Dispose does
 * nothing, so it can be created per call.
 */
using System;
using DataLayer.Catalog;
using Broker = SoftwareCatalogBroker.SoftwareCatalogBrokerStandIn;

namespace DataLayer.CatalogServiceBroker
{
    public class SoftwareCatalogServiceClient : IDisposable
    {
        public CatalogSearchResult GetSkusById(string[] gscIds, CatalogObject.Type includeRelated)
        {
            return Broker.GetById<Sku>(CatalogObject.Type.Sku, gscIds, includeRelated);
        }

        public CatalogSearchResult GetProductFamiliesById(string[] gscIds, CatalogObject.Type includeRelated)
        {
            return Broker.GetById<ProductFamily>(CatalogObject.Type.ProductFamily, gscIds, includeRelated);
        }

        public CatalogSearchResult GetSoftwareProductsById(string[] gscIds, CatalogObject.Type includeRelated)
        {
            return Broker.GetById<SoftwareProduct>(CatalogObject.Type.SoftwareProduct, gscIds, includeRelated);
        }

        /// <summary>
        /// Takes a single id and wraps it in a one-element array, because the broker accepts only
        /// arrays.
        /// </summary>
        public CatalogSearchResult GetManufacturerById(string gscId)
        {
            return Broker.GetById<Publisher>(CatalogObject.Type.Manufacturer, new[] { gscId }, CatalogObject.Type.None);
        }

        public CatalogSearchResult GetRecognitionRulesById(string[] gscIds)
        {
            // InstRule has the same value as RecognitionRule, so this reads the
            // FRS_LM_RecognitionRule# table.
            return Broker.GetById<SoftwareRecognitionRule>(CatalogObject.Type.InstRule, gscIds, CatalogObject.Type.None);
        }

        public CatalogSearchResult GetLicenseModelsById(string[] gscIds)
        {
            return Broker.GetById<LicenseModel>(CatalogObject.Type.LicenseModel, gscIds, CatalogObject.Type.None);
        }

        public CatalogSearchResult GetSoftwareLanguageById(string[] gscIds)
        {
            return Broker.GetById<SoftwareLanguage>(CatalogObject.Type.SoftwareLanguage, gscIds, CatalogObject.Type.None);
        }

        public void Dispose()
        {
        }
    }
}
