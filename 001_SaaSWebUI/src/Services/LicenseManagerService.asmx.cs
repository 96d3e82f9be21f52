/*
 * Web service methods behind license manager quick actions. They load invoice wizard lookup data,
 * import objects from the Global Software Catalog and link them, and queue background work for
 * catalog graph verification and purchase-data import. Catalog calls first map a table reference
 * to a catalog object type, and that type selects the search to run or the stub result to build.
 * Direct writes go through an object transaction that commits only when the execute response has
 * no errors. Search, queueing and status-lookup failures are wrapped in
 * LicenseManagerQuickActionException, logged with the session's logging context and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Web;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Data.SqlClient;
using Metadata = DataLayer.Metadata;
using ODBC;
using DataLayer;
using DataLayer.Catalog;
using DataLayer.MetadataServices;
using ServiceManager.Logging;
using SaaS.WebUI.src;
using JSObject = System.Collections.Generic.Dictionary<string, object>;
using ServiceManager.CatalogServiceBroker.Contract;
using SaaS.WebUI.LicenseManager;
using DataLayer.CatalogServiceBroker;
using SaaS.WebUI.LicenseManagerErrorHandling;

namespace SaaS.WebUI.Services
{
    [ScriptService]
    public partial class LicenseManagerService : AppWebService
    {
        /// <summary>
        /// Used by every method of this instance to log the wrapped exceptions before they are
        /// rethrown.
        /// </summary>
        LogAccess _logger = new LogAccess();

        public LicenseManagerService() : base()
        {
        }

        public LicenseManagerService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
        }

        [WebMethod(Description = "Returns invoice wizard datasets")]
        public JSObject GetInvoiceWizardData()
        {
            // The session is asserted before the five lookups, each of which uses its context.
            SessionAssert(500);

            JSObject jsonObject = new JSObject();

            jsonObject["vendors"] = LicenseManagerController.GetInvoiceVendors(this.SessionContext);
            jsonObject["owners"] = LicenseManagerController.GetUserOwners(this.SessionContext);
            jsonObject["agreements"] = LicenseManagerController.GetAgreements(this.SessionContext);
            jsonObject["currencies"] = LicenseManagerController.GetCurrencies(this.SessionContext);
            jsonObject["orgunits"] = LicenseManagerController.GetOrgUnits(this.SessionContext);

            return jsonObject;
        }

        [WebMethod(Description = "Import catalog object from GSC and return RecId")]
        public string ImportCatalogObject(string gscId, string tableRef)
        {
            // The table reference sets the catalog type, which picks both the search call and
            // whether a manufacturer link follows.
            var type = CatalogObject.GetTypeFromTableRef(tableRef);

            CatalogSearchResult searchResult = SearchGscById(type, gscId);
            // Exactly one match is required. Zero matches, several matches or a failed search is
            // logged and thrown, with the search error in the message.
            if (!searchResult.IsSuccess || searchResult.ResultSet.Count != 1)
            {
                var e = new LicenseManagerQuickActionException(S._E("Importing catalog object type {0} by gscId {1} failed: {2}.", type, gscId, searchResult.Error));
                _logger.LogError(SubSystemID.UI, LoggingContext.FromSessionContext(this.SessionContext), e);
                throw e;
            }

            var obj = searchResult.ResultSet.First();

            // The catalog object's CMDB values become the field values of the new record.
            // InsertObject returns the id the transaction actually stored.
            string recId = InsertObject(this.SessionContext, tableRef, obj.CmdbValues);

            // Every type except Manufacturer is linked to its manufacturer after the insert; the
            // result carries the new RecId into LinkManufacturer.
            if(type != CatalogObject.Type.Manufacturer)
            {
                obj.RecId = recId;
                LinkManufacturer(tableRef, type, obj, this.SessionContext);
            }

            return recId;
        }

        [WebMethod(Description = "Asynchronously verify that catalog object and its object graph is up-to-date")]
        public void VerifyCatalogObjectGraph(string gscId, string tableRef)
        {
            var type = CatalogObject.GetTypeFromTableRef(tableRef);

            // Only a stub carrying the GSC id is built and sent; verification is requested from
            // the queued service, and this method returns once the broker call completes.
            var result = CreateCatalogSearchResult(type, gscId);
            
            try
            {
                // The broker client is disposed after the call. Any failure, including one while
                // creating the client, is wrapped, logged and rethrown.
                using (var broker = new QueuedActionServiceClient())
                {
                    broker.VerifySearchResultObjectGraph(new CatalogSearchResult[] { result }, this.SessionContext.ApplicationID(), this.SessionContext.LoginID(), this.SessionContext.CurrentRole());
                }
            }
            catch (Exception ex)
            {
                var e = new LicenseManagerQuickActionException(S._E("Unable to search the Global Software Catalog to verify that object graph is up-to-date: {0}, [GscId={1}].", tableRef, gscId), ex);
                _logger.LogError(SubSystemID.UI, LoggingContext.FromSessionContext(this.SessionContext), e);
                throw e;
            }
        }

        [WebMethod(Description = "Asynchronously search matching object from catalog service. If found, verify object graph.")]
        public void SetCatalogObjectGscId(string recId, string tableRef)
        {
            var type = CatalogObject.GetTypeFromTableRef(tableRef);

            // A record that already has a GSC id skips the search and goes straight to graph
            // verification.
            var gscId = GetGscId(type, tableRef, recId, this.SessionContext);
            if (!string.IsNullOrEmpty(gscId))
            {
                VerifyCatalogObjectGraph(gscId, tableRef);
                return;
            }

            // Without a stored id, search conditions are built from the record. A null result is
            // logged and thrown before anything is queued.
            var uniqueSearchConditions = BuildUniqueSearchConditions(type, tableRef, recId, this.SessionContext);
            if (uniqueSearchConditions == null) 
            {
                var e = new LicenseManagerQuickActionException(S._E("Failed to create unique catalog object search conditions for {0} [RecID={1}].", type, recId));
                _logger.LogError(SubSystemID.UI, LoggingContext.FromSessionContext(this.SessionContext), e);
                throw e;
            }

            try
            {
                using (var broker = new QueuedActionServiceClient())
                {
                    // Passes the local type and RecId with the conditions and the session's
                    // identity; searching and verifying happen in the queued service.
                    broker.FindMatchingCatalogObjectAndVerifyObjectGraph(type, recId, uniqueSearchConditions, this.SessionContext.ApplicationID(), this.SessionContext.LoginID(), this.SessionContext.CurrentRole());
                }
            }
            catch (Exception ex)
            {
                var e = new LicenseManagerQuickActionException(S._E("Unable to search the Global Software Catalog to verify that object graph is up-to-date: {0}, [GscId={1}].", tableRef, gscId), ex);
                _logger.LogError(SubSystemID.UI, LoggingContext.FromSessionContext(this.SessionContext), e);
                throw e;
            }
        }

        [WebMethod(Description = "Asynchronously starts import of purchase data from PurchaseDataImport BO.")]
        public void ImportPurchaseData(string dataImportRecId)
        {
            // A file that was already imported is refused up front. This exception is thrown
            // without being logged.
            if (ImportPurchaseDataHelper.PurchaseDataImportFileExists(dataImportRecId, this.SessionContext) == true)
            {
                throw new LicenseManagerQuickActionException(S._E("This file is already imported [RecID={0}]. To override, delete records with same file name and try again.", dataImportRecId));
            }

            try
            {
                using (var broker = new QueuedActionServiceClient())
                {
                    // Only the import record's RecId and the session's application, login and role
                    // are sent.
                    broker.ImportPurchaseData(this.SessionContext.ApplicationID(), this.SessionContext.LoginID(),
                    this.SessionContext.CurrentRole(), dataImportRecId);
                }
            }
            catch (Exception ex)
            {
                var e = new LicenseManagerQuickActionException(S._E("Import purchase data failed: [RecID={0}].", dataImportRecId), ex);
                _logger.LogError(SubSystemID.UI, LoggingContext.FromSessionContext(this.SessionContext), e);
                throw e;
            }
        }

        [WebMethod(Description = "Returns 'Success', 'Failed' or empty string if data is not imported yet.")]
        public string GetPurchaseDataImportStatus(string dataImportRecId)
        {
            try
            {
                // Any lookup failure is wrapped with the RecId, logged and rethrown.
                return GetPurchaseImportStatus(this.SessionContext, dataImportRecId);
            }
            catch (Exception ex)
            {
                LicenseManagerQuickActionException e = new LicenseManagerQuickActionException(S._E("Getting purchase data import status failed: [RecID={0}].", dataImportRecId), ex);
                _logger.LogError(SubSystemID.UI, LoggingContext.FromSessionContext(this.SessionContext), e);
                throw e;
            }
        }

        /// <summary>
        /// Maps a catalog type to its lookup by id. Types without a case return an unsuccessful
        /// result instead of throwing, and ImportCatalogObject then reports that result's error.
        /// </summary>
        private CatalogSearchResult SearchGscById(CatalogObject.Type type, string gscId)
        {
            // Manufacturer is looked up with the single id; every other type takes this
            // one-element array.
            var gscIdArray = new string[] { gscId };

            using (var broker = new SoftwareCatalogServiceClient())
            {
                switch (type)
                {
                    case CatalogObject.Type.Sku:
                        return broker.GetSkusById(gscIdArray, CatalogObject.Type.None);

                    case CatalogObject.Type.ProductFamily:
                        return broker.GetProductFamiliesById(gscIdArray, CatalogObject.Type.None);

                    case CatalogObject.Type.SoftwareProduct:
                        return broker.GetSoftwareProductsById(gscIdArray, CatalogObject.Type.None);

                    case CatalogObject.Type.Manufacturer:
                        return broker.GetManufacturerById(gscId);

                    case CatalogObject.Type.InstRule:
                        return broker.GetRecognitionRulesById(gscIdArray);

                    case CatalogObject.Type.LicenseModel:
                        return broker.GetLicenseModelsById(gscIdArray);

                    case CatalogObject.Type.SoftwareLanguage:
                        return broker.GetSoftwareLanguageById(gscIdArray);
                }
            }

            return new CatalogSearchResult { IsSuccess = false, Error = "Unhandled catalog object type " + type.ToString() };
        }

        /// <summary>
        /// Inserts under a newly generated id and returns the id the transaction assigned, read
        /// from its operation list after commit.
        /// </summary>
        private string InsertObject(ISessionContext context, string tableRef, IEnumerable<KeyValuePair<string, object>> values)
        {
            using (var trans = new ObjectTransaction(context))
            {
                var response = new SaveAndActionResponse();

                // This guid keys the operation in trans.Ops; the RealId read back later may differ
                // from it.
                string recId = ODB.NewGuid(context.ApplicationID());

                trans.AddInsert(true, tableRef, recId, values, response.errors);
                trans.Execute(response.errors, new global::DataLayer.ExecuteAction(), response);

                // Commit happens only when both the response and its error list are clean.
                // Otherwise the collected messages are thrown and the transaction is disposed
                // without commit.
                if (response.OK() && !response.errors.HasErrors())
                {
                    trans.Commit();
                    return trans.Ops[recId].RealId;
                }

                throw new System.Exception(response.errors.GetMessageText());
            }
        }

        /// <summary>
        /// Same transaction pattern as InsertObject, applied as an update to an existing RecId.
        /// </summary>
        private void UpdateObject(ISessionContext context, string tableRef, string recId, IEnumerable<KeyValuePair<string, object>> values)
        {
            using (var trans = new ObjectTransaction(context))
            {
                var response = new SaveAndActionResponse();
                trans.AddUpdate(tableRef, recId, values, response.errors);
                trans.Execute(response.errors, new global::DataLayer.ExecuteAction(), response);

                if (response.OK() && !response.errors.HasErrors())
                {
                    trans.Commit();
                    return;
                }

                throw new System.Exception(response.errors.GetMessageText());
            }
        }

        /// <summary>
        /// Same transaction pattern, used to add a link between the two records through the named
        /// relationship.
        /// </summary>
        private void LinkObjects(ISessionContext context, string tableRef, string id, string parentTableRef, string parentId, string relationship)
        {
            using (var trans = new ObjectTransaction(context))
            {
                var response = new SaveAndActionResponse();
                trans.AddLink(true, tableRef, id, parentTableRef, parentId, relationship);
                trans.Execute(response.errors, new global::DataLayer.ExecuteAction(), response);

                if (response.OK() && !response.errors.HasErrors())
                {
                    trans.Commit();
                    return;
                }

                throw new System.Exception(response.errors.GetMessageText());
            }
        }

        /// <summary>
        /// Builds a successful result whose only content is one object of the requested type
        /// carrying the GSC id, which is all VerifyCatalogObjectGraph sends.
        /// </summary>
        private CatalogSearchResult CreateCatalogSearchResult(CatalogObject.Type type, string gscId)
        {
            var result = new CatalogSearchResult { IsSuccess = true, Type = type };

            switch (type)
            {
                case CatalogObject.Type.Sku:
                    {
                        result.Skus = new Sku[] { new Sku { GscId = gscId } }.ToList<Sku>();
                        break;
                    }
                case CatalogObject.Type.Manufacturer:
                    {
                        result.Manufacturers = new Publisher[] { new Publisher { GscId = gscId } }.ToList<Publisher>();
                        break;
                    }
                case CatalogObject.Type.ProductFamily:
                    {
                        result.Families = new ProductFamily[] { new ProductFamily { GscId = gscId } }.ToList<ProductFamily>();
                        break;
                    }
                case CatalogObject.Type.SoftwareProduct:
                    {
                        result.Products = new SoftwareProduct[] { new SoftwareProduct { GscId = gscId } }.ToList<SoftwareProduct>();
                        break;
                    }
                case CatalogObject.Type.InstRule:
                    {
                        result.Rules = new SoftwareRecognitionRule[] { new SoftwareRecognitionRule { GscId = gscId } }.ToList<SoftwareRecognitionRule>();
                        break;
                    }
                case CatalogObject.Type.LicenseModel:
                    {
                        result.LicenseModels = new LicenseModel[] { new LicenseModel { GscId = gscId } }.ToList<LicenseModel>();
                        break;
                    }
                case CatalogObject.Type.SoftwareLanguage:
                    {
                        result.SoftwareLanguages = new SoftwareLanguage[] { new SoftwareLanguage { GscId = gscId } }.ToList<SoftwareLanguage>();
                        break;
                    }
                // Types with no case, such as None, throw here, before any broker call is made.
                default:
                    throw new Exception(String.Format("Unknown catalog object type '{0}'", type));
            }

            return result;
        }
    }
}
