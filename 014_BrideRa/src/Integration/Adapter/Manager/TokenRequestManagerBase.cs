using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using BrideRa.Integration.Adapter.UnoServiceAccessToken;

namespace BrideRa.Integration.Adapter.Manager
{
    /// <summary>
    /// Obtains and stores the access tokens of a tenant's service account at the identity provider; one manager per tenant.
    /// </summary>
    public class TokenRequestManagerBase : ITokenRequestManager
    {
        private static readonly ConcurrentDictionary<string, TokenRequestManagerBase> Instances = new ConcurrentDictionary<string, TokenRequestManagerBase>(StringComparer.OrdinalIgnoreCase);

        protected TokenRequestManagerBase(string tenantId)
        {
            TenantId = tenantId;
        }

        public string TenantId { get; }

        public static TokenRequestManagerBase GetInstance(string tenantId, object settings = null)
        {
            if (string.IsNullOrEmpty(tenantId))
            {
                throw new ArgumentNullException(nameof(tenantId));
            }
            return Instances.GetOrAdd(tenantId, t => new TokenRequestManagerBase(t));
        }

        public virtual Task<NeuronsAccessTokenResponse> GetAccessTokenAsync(string tenantId, bool getRefreshToken, bool forceRenew)
        {
            throw new NotImplementedException();
        }

        public virtual void UpdateTokenDataToEncrypted(NeuronsAccessTokenResponse tokenResponse, string clientRegistrationId)
        {
            throw new NotImplementedException();
        }
    }
}
