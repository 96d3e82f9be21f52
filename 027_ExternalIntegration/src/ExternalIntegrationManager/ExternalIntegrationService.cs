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
            if (channelCredentials == null)
            {
                throw new ArgumentNullException("channelCredentials");
            }

            throw new NotImplementedException();
        }
    }
}
