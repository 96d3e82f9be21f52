/*
 * Passes queued catalog actions to QueuedCatalogActionsStandIn: verifying search results, matching
 * a record by its unique conditions, and importing purchase data. It holds no state, and Dispose
 * does nothing.
 */
using System;
using DataLayer.Catalog;
using SoftwareCatalogBroker;

namespace DataLayer.CatalogServiceBroker
{
    public class QueuedActionServiceClient : IDisposable
    {
        /// <summary>
        /// loginId and role are accepted but not forwarded, so only the results and applicationId
        /// reach the verifier.
        /// </summary>
        public void VerifySearchResultObjectGraph(CatalogSearchResult[] searchResults, string applicationId, string loginId, string role)
        {
            QueuedCatalogActionsStandIn.VerifyObjectGraph(searchResults, applicationId);
        }

        public void FindMatchingCatalogObjectAndVerifyObjectGraph(CatalogObject.Type type, string recId, GscSearchCondition[] uniqueSearchConditions,
            string applicationId, string loginId, string role)
        {
            QueuedCatalogActionsStandIn.MatchRecord(type, recId, uniqueSearchConditions, applicationId);
        }

        /// <summary>
        /// Forwards loginId but drops role.
        /// </summary>
        public void ImportPurchaseData(string applicationId, string loginId, string role, string dataImportRecId)
        {
            QueuedCatalogActionsStandIn.ImportPurchaseData(applicationId, loginId, dataImportRecId);
        }

        public void Dispose()
        {
        }
    }
}
