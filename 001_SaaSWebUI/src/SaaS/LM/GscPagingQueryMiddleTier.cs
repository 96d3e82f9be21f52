/*
 * Runs paged searches of the Global Software Catalog through a WCF entitlement client.
 * GetMergedRows casts the search conditions, rejects unsupported field names, and builds a request
 * carrying both CMDB and GSC paging cursors. It reports through the result or error callback.
 * Connect contacts the catalog service at most once every 20 minutes for all instances, guarded by
 * a static lock and timestamp. The file also defines an extension that flattens exception messages
 * and the exception type used when logging failures.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;
using DataLayer;
using DataLayer.Catalog;
using DataLayer.Extensions;
using MetaDataDefinition.Revisions.R1;
using Microsoft.Xml.Serialization.GeneratedAssembly;
using SaaS.Exceptions;
using SaaS.Security;
using SaaS.Shared;
using SaaS.WebUI.Handlers;
using ServiceManager.Logging;
using ServiceManager.Shared;

namespace SaaS.LM
{
    public class GscPagingQuery
    {
        /// <summary>
        /// Starts at MinValue so the first Connect call always contacts the service.
        /// </summary>
        private static DateTime m_lastConnectTime = DateTime.MinValue;
        private static readonly TimeSpan m_recycleTime = TimeSpan.FromMinutes(20);
        private static object m_lock = new object();

        public void GetMergedRows(GridParams gridParams, PagingQueryResultAction resultAction, PagingQueryErrorAction errorAction, DataLayer.ISessionContext session)
        {
            EntitlementServiceClient entitlementClient = null;
            var searchInfo = gridParams.SearchInfo;
            // The cast runs outside the try, so a condition of another type throws to the caller
            // instead of reaching errorAction. Only conditions valid on both flags are kept.
            var gscSearchConditions = searchInfo.Query.Select(sc => (GscSearchCondition)sc).Where(sc => sc.IsValidGscCondition && sc.IsValidGscFieldName).ToList();
            // If conditions were dropped only for being invalid conditions with valid names,
            // nothing is thrown and the search continues without them. For example, 3 conditions
            // with one such drop give 2 ≠ 3, an empty name list, and a search on 2.
            if (gscSearchConditions.Count != searchInfo.Query.Count)
            {
                var invalidFieldNames = searchInfo.Query.Select(sc => (GscSearchCondition)sc).Where(sc => !sc.IsValidGscFieldName).Select(sc => sc.FieldName).ToArray();
                if (invalidFieldNames.Length > 0)
                {
                    // Thrown outside the try, so the caller gets this exception and errorAction is
                    // not called.
                    throw new Exception(string.Format("Following field(s) cannot be used to search the Global Software Catalog: {0}. Please modify your search.", string.Join(", ", invalidFieldNames)));
                }
            }

            try
            {
                var pagingSearchParams = searchInfo.GscPagingSearchParams;
                var catalogPagingQueryRequest = new CatalogPagingQueryRequest
                {
                    Type = CatalogObject.GetTypeFromTableRef(searchInfo.ObjectName), Pagination = new Pagination { PageSize = gridParams.PageSize },
                    GscSearchConditions = gscSearchConditions, CmdbStartRecord = pagingSearchParams.CmdbStartRecord, GscStartRecord = pagingSearchParams.GscStartRecord,
                    CmdbLastRow = pagingSearchParams.CmdbLastRow, GscLastRow = pagingSearchParams.GscLastRow,
                    HasMoreCmdbRecords = pagingSearchParams.HasMoreCmdbRecords, HasMoreGscRecords = pagingSearchParams.HasMoreGscRecords,
                    CmdbSearchCount = pagingSearchParams.CmdbSearchCount, GscSearchCount = pagingSearchParams.GscSearchCount
                };
                entitlementClient = new EntitlementServiceClient();
                // After a successful call and Close the client is set to null, so the finally
                // block aborts it only when the call or Close threw.
                var catalogPagingQueryResult = entitlementClient.GetCatalogPagingQueryResult(session.ApplicationID(), "InternalServices", null, catalogPagingQueryRequest); entitlementClient.Close(); entitlementClient = null;

                if (catalogPagingQueryResult.IsSuccess)
                {
                    resultAction.Invoke(catalogPagingQueryResult);
                }
                else
                {
                    errorAction.Invoke(catalogPagingQueryResult.Error);
                }
            }
            catch (Exception exception)
            {
                // Any exception in the try is logged as a warning and turned into a generic
                // message. This includes exceptions thrown by resultAction or errorAction
                // themselves, so errorAction can run twice.
                var realException = new GscPagingQueryException("Unable to search the Global Software Catalog.".S2(), exception);
                new LogAccess().LogWarn(SubSystemID.SoftwareCatalog, LoggingContext.FromSessionContext(session), realException);
                errorAction.Invoke("Unable to search the Global Software Catalog. Please try again later.");
            }
            finally
            {
                if (entitlementClient != null)
                    entitlementClient.Abort();
            }
        }

        /// <summary>
        /// The context is cast with as, so a non-session object gives a null logging session.
        /// </summary>
        public static void Connect(object context)
        {
            lock (m_lock)
            {
                // For example, after a success at 10:00 a call at 10:15 skips, and a call at 10:21
                // reconnects.
                if (DateTime.Now - m_lastConnectTime > m_recycleTime)
                {
                    SoftwareCatalogServiceClient middletierClient = null;
                    try
                    {
                        middletierClient = new SoftwareCatalogServiceClient();
                        middletierClient.Connect(); middletierClient.Close(); middletierClient = null;
                        // The timestamp moves only on success, so after a failure the next call
                        // tries again at once.
                        m_lastConnectTime = DateTime.Now;
                    }
                    catch (Exception e)
                    {
                        var exception = new GscPagingQueryException("Unable to connect to Local Software Catalog Service.".S2(), e);
                        new LogAccess().LogFatal(SubSystemID.SoftwareCatalog, LoggingContext.FromSessionContext(context as DataLayer.ISessionContext), exception, "");
                    }
                    finally
                    {
                        if (middletierClient != null)
                            middletierClient.Abort();
                    }
                }
            }
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// Appends messages from outermost to innermost with no separator, so "A" wrapping "B"
        /// gives "AB".
        /// </summary>
        public static string NestedMessages(this Exception ex)
        {
            if (ex.InnerException == null)
                return ex.Message;
            var sb = new StringBuilder(ex.Message);
            for (var e = ex.InnerException; e != null; e = e.InnerException)
                sb.Append(e.Message);
            return sb.ToString();
        }
    }

    /// <summary>
    /// The protected constructor lets the exception round-trip through .NET serialization by
    /// passing the data to the base.
    /// </summary>
    [Serializable]
    public class GscPagingQueryException : ExceptionBase
    {
        public GscPagingQueryException() { }
        public GscPagingQueryException(ExceptionMessage message)
            : base(message)
        { }
        public GscPagingQueryException(ExceptionMessage message, Exception inner)
            : base(message, inner)
        { }
        protected GscPagingQueryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
