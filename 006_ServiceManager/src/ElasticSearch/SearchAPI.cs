/*
 * Front end to the search server for per-tenant, per-role indexes. Each call that talks to the
 * server first checks that the ElasticSearchUrl app setting is non-empty, then lowercases tenant
 * and role into an index name and forwards to the ElasticSearchServer for that URL. Recent queries
 * are stored and read per login. UpdateIndex flattens each item's grouped values into one document
 * with a space-joined text field. While search is disabled, calls return an empty list, a Failed
 * result or nothing rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using DataLayer;
using ElasticSearchStandIn;

namespace ServiceManager.ElasticSearch
{
    public static class SearchAPI
    {
        public const string ServerUrlSetting = "ElasticSearchUrl";

        /// <summary>
        /// Enabled exactly when the setting holds a non-empty value; configuration is read again on
        /// every call.
        /// </summary>
        public static bool IsEnabled(string tenantId)
        {
            return !string.IsNullOrEmpty(ConfigurationManager.AppSettings[ServerUrlSetting]);
        }

        public static List<ElasticSearchRecentItem> GetRecentResults(ISessionContext sessionContext, string tenantId, string role)
        {
            if (!IsEnabled(tenantId))
            {
                return new List<ElasticSearchRecentItem>();
            }

            // Each key/value pair from the server becomes one item, with the key as the query text
            // and the value as its time.
            return Server.GetRecentQueries(IndexName(tenantId, role), sessionContext.LoginID())
                .Select(q => new ElasticSearchRecentItem { Query = q.Key, SearchDateTime = q.Value })
                .ToList();
        }

        public static void UpdateRecentResults(string query, ISessionContext sessionContext, string tenantId, string role)
        {
            if (!IsEnabled(tenantId))
            {
                return;
            }

            // The enabled check comes first, so a blank query is ignored while search is off and
            // throws only once it is on.
            if (string.IsNullOrWhiteSpace(query))
            {
                throw new ArgumentException("The search text is empty.", nameof(query));
            }

            Server.AddRecentQuery(IndexName(tenantId, role), sessionContext.LoginID(), query.Trim());
        }

        public static ElasticSearchOperationResult CreateIndex<TSource>(ISessionContext sessionContext, string tenantId, string role, List<string> fields, IDictionary<string, TSource> searchSources)
        {
            if (!IsEnabled(tenantId))
            {
                return new ElasticSearchOperationResult { Status = ElasticSearchOperationResult.Failed, Message = "Search server is not configured." };
            }

            // A null or empty field list fails before any index is created; on success Message
            // lists the fields, for example Title,Body.
            if (fields == null || fields.Count == 0)
            {
                return new ElasticSearchOperationResult { Status = ElasticSearchOperationResult.Failed, Message = "No search sources to index." };
            }

            Server.CreateIndex(IndexName(tenantId, role));
            return new ElasticSearchOperationResult { Status = ElasticSearchOperationResult.Succeeded, Message = string.Join(",", fields) };
        }

        public static ElasticSearchOperationResult UpdateIndex(List<ElasticSearchSearchItem> items, string tenantId, string role)
        {
            if (!IsEnabled(tenantId))
            {
                return new ElasticSearchOperationResult { Status = ElasticSearchOperationResult.Failed, Message = "Search server is not configured." };
            }

            var index = IndexName(tenantId, role);
            // A missing index is refused rather than created, so CreateIndex has to run first for
            // the same tenant and role.
            if (!Server.IndexExists(index))
            {
                return new ElasticSearchOperationResult { Status = ElasticSearchOperationResult.Failed, Message = "Search index " + index + " does not exist." };
            }

            foreach (var item in items ?? new List<ElasticSearchSearchItem>())
            {
                // All groups merge into one flat map; the same field name in two groups makes
                // ToDictionary throw ArgumentException.
                var values = (item.Data ?? new Dictionary<string, Dictionary<string, object>>()).SelectMany(d => d.Value).ToDictionary(v => v.Key, v => v.Value);
                // Text joins the non-null values with spaces via ToString, so Pump, 3 and null
                // give "Pump 3".
                Server.Index(index, new ElasticSearchDocument
                {
                    TableRef = item.TableRef,
                    ObjectId = item.ObjectId,
                    Values = values,
                    Text = string.Join(" ", values.Values.Where(v => v != null)),
                    LastModDateTime = item.LastModDateTime
                });
            }

            // Message is the item count, or 0 for a null list.
            return new ElasticSearchOperationResult { Status = ElasticSearchOperationResult.Succeeded, Message = (items?.Count ?? 0).ToString() };
        }

        /// <summary>
        /// Tenant T1 and role Agent give t1_agent; a null tenant gives _agent.
        /// </summary>
        private static string IndexName(string tenantId, string role)
        {
            return (tenantId + "_" + role).ToLowerInvariant();
        }

        /// <summary>
        /// Resolved again from the current setting on each access.
        /// </summary>
        private static ElasticSearchServer Server
        {
            get { return ElasticSearchServer.At(ConfigurationManager.AppSettings[ServerUrlSetting]); }
        }

        public static void ClearCache()
        {
        }
    }
}
