using System;
using DataLayer.Catalog;

namespace DataLayer.CatalogServiceBroker
{
    public class SoftwareCatalogServiceClient : IDisposable
    {
        public CatalogSearchResult GetSkusById(string[] gscIds, CatalogObject.Type includeRelated)
        {
            throw new NotImplementedException();
        }

        public CatalogSearchResult GetProductFamiliesById(string[] gscIds, CatalogObject.Type includeRelated)
        {
            throw new NotImplementedException();
        }

        public CatalogSearchResult GetSoftwareProductsById(string[] gscIds, CatalogObject.Type includeRelated)
        {
            throw new NotImplementedException();
        }

        public CatalogSearchResult GetManufacturerById(string gscId)
        {
            throw new NotImplementedException();
        }

        public CatalogSearchResult GetRecognitionRulesById(string[] gscIds)
        {
            throw new NotImplementedException();
        }

        public CatalogSearchResult GetLicenseModelsById(string[] gscIds)
        {
            throw new NotImplementedException();
        }

        public CatalogSearchResult GetSoftwareLanguageById(string[] gscIds)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }
    }
}
