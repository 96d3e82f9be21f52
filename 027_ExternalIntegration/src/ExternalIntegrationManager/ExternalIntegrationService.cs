/*
 * Answers whether a repository, named by owner and name, has a stored external integration
 * configuration for the tenant. The channel cache is checked first. On a miss the configuration
 * table is queried, and any id found is cached. The result is a dynamic object with
 * connectionStatus and configId.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using SaaS.WebUI.RestAPI.Interfaces;
using ServiceManager.ServiceManagerCache.ManagerCacheProvider;

namespace ExternalIntegrationManager
{
    public class ExternalIntegrationService : IExternalIntegrationService
    {
        private readonly ISessionContext _sessionContext;
        private readonly IExternalChannelCacheProvider _cacheProvider;
        private readonly IApiTelemetry _apiTelemetry;

        public ExternalIntegrationService(ISessionContext sessionContext, IExternalChannelCacheProvider cacheProvider, IApiTelemetry apiTelemetry)
        {
            _sessionContext = sessionContext ?? throw new ArgumentNullException("sessionContext");
            _cacheProvider = cacheProvider ?? throw new ArgumentNullException("cacheProvider");
            _apiTelemetry = apiTelemetry;
        }

        public dynamic GetExternalAccountConfigurationData(Dictionary<string, string> channelCredentials)
        {
            // The dictionary must also hold repositoryOwner and repositoryName; the indexer throws
            // KeyNotFoundException when either is missing.
            if (channelCredentials == null)
            {
                throw new ArgumentNullException("channelCredentials");
            }

            // a repository is connected when the tenant has a configuration for it (kept in the tenant's channel cache)
            string owner = channelCredentials["repositoryOwner"], name = channelCredentials["repositoryName"];
            // Owner "team" and name "site" give the cache key "GitHub/team/site".
            string key = "GitHub/" + owner + "/" + name, configId;
            if (!_cacheProvider.TryGetValue(key, out configId))
            {
                using (var connection = new Connection(_sessionContext))
                {
                    var query = new Query { Connection = connection };
                    query.AddTable(new DataLayer.QuerySyntax.Table("dallelix_ExternalIntegrationConfiguration", "c"));
                    query.AddFields("c.ConfigId");
                    query.AddWhere(r => r.tf["c.RepositoryOwner"] == owner && r.tf["c.RepositoryName"] == name);
                    // If several rows match, the loop keeps the last id read.
                    foreach (var r in query)
                        configId = r.tf["c.ConfigId"].FetchString();
                }
                // Only found ids are cached, so each call for an unconfigured repository queries
                // the table again.
                if (configId != null)
                    _cacheProvider.SetValue(key, configId);
            }
            dynamic result = new System.Dynamic.ExpandoObject();
            // The status is Connected exactly when a config id was found, in the cache or the
            // table.
            result.connectionStatus = configId == null ? ExternalIntegrationConstants.ConnectionStatus.NotConnected : ExternalIntegrationConstants.ConnectionStatus.Connected;
            result.configId = configId;
            return result;
        }
    }
}
