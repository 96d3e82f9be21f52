/*
 * Hooks the application's Error event to write unhandled request errors into the tenant's
 * exception table, and tracks the last request of each session in a static dictionary. LogRequest
 * records that request unless it has no session token, is not a service, page, handler or WCF
 * call, or is the logout call. WriteImplicitLogoutCacheEntries later drains the dictionary and
 * writes each session's last request time into the security history. DoBulkInsert swaps out the
 * static request queue under its lock and writes the entries, grouped by tenant database, to the
 * request history table, and Dispose runs it once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Web;
using DataLayer;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using SaaS.Exceptions;
using SaaS.WebUI.Context;
using ServiceManager.Logging;
using CentralConfig.Contract;
using DataLayer.Security.SecurityHistory;

namespace SaaS.WebUI.Security
{
    public class RequestLoggingModule : IHttpModule
    {
        private class RequestData : ExceptionData
        {
            public string DatabaseId;
            public string UserId;
            public string SessionId;
            public System.DateTime UtcStartTime;
            public System.DateTime UtcEndTime;
            public UrlParser UrlParser;
            public string IPAddress;
        }

        /// <summary>
        /// Keyed by session token. Each new request for a session overwrites the previous one, so
        /// only the latest is kept until the dictionary is drained.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RequestData> _implicitLogoutCache = new ConcurrentDictionary<string, RequestData>();
        /// <summary>
        /// The queue is created with capacity for twice this number, 200 entries, and is recreated
        /// with the same capacity each time it is swapped.
        /// </summary>
        private const int QueueSize = 100;
        private static List<RequestData> _requestQueue = new List<RequestData>(QueueSize * 2);
        /// <summary>
        /// Stored as its number in the RequestType column of the exception table, so changing a
        /// value changes what gets logged.
        /// </summary>
        private enum RequestType
        {
            // ReSharper disable once InconsistentNaming
            WebServiceCall = 1,
            HandlerCall = 2,
            PageCall = 3,
            // ReSharper disable once InconsistentNaming
            WCFServiceCall = 4
        }

        #region Interface IHTTPModule
        public void Init(HttpApplication application)
        {
            // The sender is the application whose Context holds the failing request.
            application.Error += (sender, e) => LogException(((HttpApplication)sender).Context);
        }

        // an unhandled error of a tenant's request goes to the tenant's exception log, which EventLogService reads
        public static void LogException(HttpContext context)
        {
            // Nothing is logged without an error, a tenant id in the request items and a tracked
            // URL type. The URL check also guarantees that GetLoggedRequestType below finds a
            // type.
            var ex = context.Server.GetLastError();
            var databaseId = context.Items[ContextConst.ApplicationId] as string;
            var parser = new UrlParser(context.Request.Url.AbsolutePath);
            if (ex == null || string.IsNullOrEmpty(databaseId) || !ShouldAddToLog(parser))
            {
                return;
            }

            // ASP.NET wraps page errors in HttpUnhandledException. Unwrapping logs the real
            // exception's type, message and stack trace.
            ex = ex is HttpUnhandledException && ex.InnerException != null ? ex.InnerException : ex;
            try
            {
                string methodName;
                string resourceName = parser.GetResourceInfo(out methodName);
                using (var connection = new Connection(ODB.GetConnectionParams(databaseId)))
                using (var insert = new Insert("Frs_ops_exceptions") { Connection = connection })
                {
                    insert.SetValue("UserId", (string)context.Items[ContextConst.SessionUser] ?? "unknown");
                    insert.SetValue("EntryDateTime", DateTime.UtcNow);
                    insert.SetValue("RequestType", (int)GetLoggedRequestType(parser));
                    insert.SetValue("ResourceName", resourceName);
                    insert.SetValue("MethodName", methodName);
                    insert.SetValue("MessageText", ex.Message);
                    insert.SetValue("ExceptionType", ex.GetType().FullName);
                    insert.SetValue("StackTrace", ex.StackTrace);
                    insert.Execute();
                }
            }
            catch (Exception logEx)
            {
                // A failure inside the try, such as connecting to the tenant database, goes to the
                // general log instead of escaping the Error handler.
                new LogAccess().LogError(SubSystemID.ADMIN_WEBINTERFACE, LoggingContext.FromParameters(databaseId, null, null, null), logEx);
            }
        }

        public static void LogRequest(HttpContext context)
        {
            var httpContextCore = Context.ContextConverter.Convert(HttpContext.Current);

            // Requests without a session token are not tracked.
            var sessionId = (string)context.Items[ContextConst.SessionToken];
            if (String.IsNullOrEmpty(sessionId))
            {
                return;
            }

            // The path comes from the client request URL resolved from the converted context, not
            // from the raw request URL.
            var url = UrlResolver.GetClientRequestUrl(httpContextCore.Request);

            var parser = new UrlParser(url.AbsolutePath);
            //Should implicit logout solution be removed (using cache to deal with open sessions),
            //implicitly written history sessions could be closed that way
            if (!ShouldAddToLog(parser))
            {
                return;
            }

            // The info log is best effort: any exception is swallowed, so a logging failure does
            // not affect the request.
            try
            {
                LogAccess _logger = new LogAccess();
                _logger.LogInfo("ASHttpRequest", SubSystemID.ADMIN_WEBINTERFACE, LoggingContext.FromHttpContext(httpContextCore),
                    "request url: " + url.AbsolutePath, context.Request.UserHostAddress);
            }
            catch
            {
            }

            var requestData = new RequestData
            {
                DatabaseId = (string)context.Items[ContextConst.ApplicationId],
                UserId = (string)context.Items[ContextConst.SessionUser],
                SessionId = sessionId,
                UtcStartTime = context.Timestamp.ToUniversalTime(), // header received time
                UtcEndTime = DateTime.UtcNow, // response created time
                UrlParser = parser,
                IPAddress = context.Request.UserHostAddress
            };

            // The logout call itself is not cached, so it never becomes an implicit logout entry.
            if (parser.SessionLogoutCall)
            {
                return;
            }

            // Inserts or replaces. The update delegate ignores the old value.
            _implicitLogoutCache.AddOrUpdate(sessionId, requestData, (k, v) => requestData);
            LogAccess _logger1 = new LogAccess();
            _logger1.LogDebug("LogoutCacheInsert", SubSystemID.ADMIN_WEBINTERFACE, LoggingContext.FromHttpContext(httpContextCore), "Inserted logout cache item for session " + sessionId, context.Request.UserHostAddress);
        }

        /// <summary>
        /// Keys is a snapshot, and TryRemove claims each entry. A key removed elsewhere in between
        /// is skipped, and a session that makes a new request after removal gets a fresh entry for
        /// the next run.
        /// </summary>
        public static void WriteImplicitLogoutCacheEntries()
        {
            foreach (var sessionId in _implicitLogoutCache.Keys)
            {
                RequestData requestData;
                if (_implicitLogoutCache.TryRemove(sessionId, out requestData))
                {
                    var connParam = ODB.GetConnectionParams(requestData.DatabaseId);
                    // Entries whose tenant has no connection parameters are dropped without a log.
                    if (connParam != null)
                    {
                        LoggingContext logContext = LoggingContext.FromParameters(requestData.DatabaseId, requestData.UserId, null, requestData.SessionId);
                        connParam.TenantId = requestData.DatabaseId;
                        var sessionDetails = SessionInfo.Get(requestData.DatabaseId, requestData.SessionId, connParam, true);

                        if (sessionDetails == null)
                        {
                            new LogAccess().LogWarn("SessionNotFoundError", SubSystemID.ADMIN_WEBINTERFACE, logContext, "Session does not exist: " + requestData.SessionId, requestData.IPAddress);
                            continue;
                        }

                        // Drops sessions whose expiration is more than five minutes past. With
                        // expiration at 10:00, a run at 10:04 still updates the session, but a run
                        // at 10:06 logs an error and drops the entry.
                        if (sessionDetails.KeyInfo.Expiration.AddMinutes(5) < DateTime.UtcNow)
                        {
                            new LogAccess().LogError("SessionExpiredError", SubSystemID.ADMIN_WEBINTERFACE, logContext, "Expired session " + requestData.SessionId, requestData.IPAddress);
                            continue;
                        }

                        TenantConfig config;
                        var configCacheKey = HeatCacheKeyFactory.GetTenantSettingsKey(requestData.DatabaseId);

                        // Tenant configuration is read from the cache, or on a miss loaded from
                        // management and cached. Only its secondary key timeout is used here.
                        config = HeatCacheController.Cache.GetValue<TenantConfig>(configCacheKey);
                        if (config == null)
                        {
                            config = Management.ManagementInstance.GetConfiguration(requestData.DatabaseId);
                            HeatCacheController.Cache.Insert(configCacheKey, config, new DefaultCacheConfiguration());
                        }

                        using (var connection = new Connection(connParam))
                        {
                            // An exception here leaves the loop, and entries not yet removed stay
                            // for the next run.
                            SecurityHistoryController.UpdateSession(connection, requestData.SessionId, requestData.UtcEndTime, config.SecondaryKeyExpirationTimeoutMinutes);
                        }

                        new LogAccess().LogDebug("LogoutInformationUpdated", SubSystemID.ADMIN_WEBINTERFACE, logContext, "Updated logout history information for session " + requestData.SessionId, requestData.IPAddress);
                    }
                }
            }
        }

        public void Dispose()
        {
            // Writes whatever is queued when the module is disposed. The argument is not read.
            DoBulkInsert(null);
        }

        /// <summary>
        /// Callers check this first, because GetLoggedRequestType and GetResourceInfo throw for any
        /// URL that is not one of these four types.
        /// </summary>
        private static bool ShouldAddToLog(UrlParser urlParser)
        {
            return urlParser.ServiceCall || urlParser.PageCall || urlParser.HandlerCall || urlParser.WcfCall;
        }

        /// <summary>
        /// Checks in a fixed order, so a URL that matches more than one type is reported by the
        /// first match.
        /// </summary>
        private static RequestType GetLoggedRequestType(UrlParser urlParser)
        {
            if (urlParser.ServiceCall)
            {
                return RequestType.WebServiceCall;
            }

            if (urlParser.HandlerCall)
            {
                return RequestType.HandlerCall;
            }

            if (urlParser.PageCall)
            {
                return RequestType.PageCall;
            }

            if (urlParser.WcfCall)
            {
                return RequestType.WCFServiceCall;
            }

            throw new ApplicationException(S._S("UrlParser::GetLoggedRequestType - incorrect request type"));
        }

        /// <summary>
        /// Keeps only items whose runtime type is exactly T, so subclasses are skipped, and groups
        /// them by DatabaseId. A null DatabaseId makes the dictionary throw ArgumentNullException.
        /// </summary>
        private static Dictionary<string, List<T>> GroupQueueByDatabase<T>(IEnumerable<RequestData> arrQueue) where T : RequestData
        {
            var groupDictionary = new Dictionary<string, List<T>>();
            foreach (var r in arrQueue)
            {
                if (typeof(T) != r.GetType())
                {
                    continue;
                }
                List<T> records;
                if (!groupDictionary.TryGetValue(r.DatabaseId, out records))
                {
                    records = new List<T>();
                    groupDictionary.Add(r.DatabaseId, records);
                }
                records.Add(r as T);
            }
            return groupDictionary;
        }

        /// <summary>
        /// Resource name is the lower-cased path before the extension. For /Services/Foo.asmx/Bar
        /// it is "services/foo" with method "Bar", and the method column is set only for web
        /// service calls.
        /// </summary>
        private static void FillRequestDataRow(BulkInsert.Row row, RequestData requestData)
        {
            row.SetValue("UserId", requestData.UserId);
            row.SetValue("SessionId", requestData.SessionId);
            row.SetValue("StartTime", requestData.UtcStartTime);
            row.SetValue("EndTime", requestData.UtcEndTime);
            row.SetValue("RequestType", GetLoggedRequestType(requestData.UrlParser));
            string methodName;
            string resourceName = requestData.UrlParser.GetResourceInfo(out methodName);
            row.SetValue("ResourceName", resourceName);
            if (requestData.UrlParser.ServiceCall)
            {
                row.SetValue("MethodName", methodName);
            }
        }

        private static void DoBulkInsert(object stateInfo)
        {
            List<RequestData> savedRequests;

            // Swapping the list under the lock lets other threads add to the new list while the
            // old one is written outside the lock.
            lock (_requestQueue)
            {
                savedRequests = _requestQueue;
                _requestQueue = new List<RequestData>(QueueSize * 2);
            }

            var requestLogs = new Dictionary<string, Dictionary<string, RequestData>>();

            //request items together
            var requestsByDatabase = GroupQueueByDatabase<RequestData>(savedRequests);

            foreach (var dbRequests in requestsByDatabase)
            {
                var databaseId = dbRequests.Key;
                var requestData = new Dictionary<string, RequestData>();
                requestLogs[databaseId] = requestData;
                // One bulk insert per tenant database. Rows are cached and then written by the
                // single Insert call.
                using (var bulkInsert = new BulkInsert(databaseId, "Bradalin_ops_request_history"))
                {
                    foreach (var request in dbRequests.Value)
                    {
                        // A missing user id is stored as "unknown" and is also written back into
                        // the request item.
                        if (request.UserId == null)
                        {
                            request.UserId = "unknown";
                        }

                        BulkInsert.Row row = bulkInsert.CreateNewRow();
                        FillRequestDataRow(row, request);
                        bulkInsert.InsertRowIntoCache(row);
                        requestData[request.SessionId] = request;
                    }

                    bulkInsert.Insert();
                }
            }
        }
        #endregion
    }
}
