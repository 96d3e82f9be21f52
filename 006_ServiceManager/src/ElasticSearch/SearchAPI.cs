using System;
using System.Collections.Generic;
using System.Configuration;
using DataLayer;

namespace ServiceManager.ElasticSearch
{
    public static class SearchAPI
    {
        public const string ServerUrlSetting = "ElasticSearchUrl";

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

            throw new NotImplementedException();
        }

        public static void UpdateRecentResults(string query, ISessionContext sessionContext, string tenantId, string role)
        {
            if (!IsEnabled(tenantId))
            {
                return;
            }

            throw new NotImplementedException();
        }

        public static ElasticSearchOperationResult CreateIndex<TSource>(ISessionContext sessionContext, string tenantId, string role, List<string> fields, IDictionary<string, TSource> searchSources)
        {
            if (!IsEnabled(tenantId))
            {
                return new ElasticSearchOperationResult { Status = ElasticSearchOperationResult.Failed, Message = "Search server is not configured." };
            }

            throw new NotImplementedException();
        }

        public static ElasticSearchOperationResult UpdateIndex(List<ElasticSearchSearchItem> items, string tenantId, string role)
        {
            if (!IsEnabled(tenantId))
            {
                return new ElasticSearchOperationResult { Status = ElasticSearchOperationResult.Failed, Message = "Search server is not configured." };
            }

            throw new NotImplementedException();
        }

        public static void ClearCache()
        {
        }
    }
}
