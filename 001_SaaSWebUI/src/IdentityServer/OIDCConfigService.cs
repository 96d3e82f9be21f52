using CentralConfig.Contract;
using ServiceManager.Service.Common;
using System.Diagnostics.CodeAnalysis;

namespace SaaS.WebUI.IdentityServer
{
    [ExcludeFromCodeCoverage]
    public class OIDCConfigService : IOIDCConfigService
    {
        private IConfigServiceAPI ConfigService;

        /// <summary>
        /// Initializes a new instance of the <see cref="OIDCConfigService" /> class.
        /// </summary>
        public OIDCConfigService()
        {
            this.ConfigService = ServiceFactory.GetService<IConfigServiceAPI>();
        }

        /// <summary>
        /// Gets the ism tenant for open ID client.
        /// </summary>
        /// <param name="clientId">The client id.</param>
        /// <returns>The ism tenant of the client.</returns>
        public string GetISMTenantForOpenIDClient(string clientId)
        {
            return this.ConfigService.GetISMTenantForOpenIDClient(clientId);
        }

        /// <summary>
        /// Gets the active tenants.
        /// </summary>
        /// <returns>The active tenants.</returns>
        public TenantConfig[] GetActiveTenants()
        {
            return this.ConfigService.GetActiveTenants();
        }

        public SerializablePairOfStringString<string, string>[] GetUserClaims(string tenantId, string userName, string[] fieldList)
        {
            return this.ConfigService.GetUserClaims(tenantId, userName, fieldList);
        }

        public bool IsForgotPasswordAllowed(string tenantId)
        {
            return this.ConfigService.IsForgotPasswordAllowed(tenantId);
        }

        public SerializablePairOfStringBoolean<string, bool>[] GetIdentityInitiatedProviderNames(string appId)
        {
            return this.ConfigService.GetIdentityInitiatedProviderNames(appId);
        }

        public OpenIDClient GetOpenIDClient(string clientId)
        {
            return this.ConfigService.GetOpenIDClient(clientId);
        }

        public TenantConfig GetActiveTenantById(string tenantId)
        {
            return this.ConfigService.GetActiveTenantById(tenantId);
        }

        /// <summary>
        /// Gets the token.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>The OpenID Token.</returns>
        public OpenIDToken GetOpenIDToken(string key)
        {
            return this.ConfigService.GetOpenIDToken(key);
        }

        /// <summary>
        /// Deletes the token.
        /// </summary>
        /// <param name="key">The key.</param>
        public void DeleteOpenIDToken(string key)
        {
            this.ConfigService.DeleteOpenIDToken(key);
        }

        /// <summary>
        /// Gets the tokens.
        /// </summary>
        /// <param name="subjectId">The subject id.</param>
        /// <param name="clientId">The client id.</param>
        /// <param name="tokenType">Type of the token.</param>
        /// <returns>The OpenID Tokens.</returns>
        public OpenIDToken[] GetOpenIDTokens(string subjectId, string clientId, short tokenType)
        {
            return this.ConfigService.GetOpenIDTokens(subjectId, clientId, tokenType);
        }

        /// <summary>
        /// Deletes the tokens.
        /// </summary>
        /// <param name="subjectId">The subject id.</param>
        /// <param name="clientId">The client id.</param>
        /// <param name="tokenType">Type of the token.</param>
        public void DeleteOpenIDTokens(string subjectId, string clientId, short tokenType)
        {
            this.ConfigService.DeleteOpenIDTokens(subjectId, clientId, tokenType);
        }

        /// <summary>
        /// Upserts the token.
        /// </summary>
        /// <param name="token">The token.</param>
        public void UpsertOpenIDToken(OpenIDToken token)
        {
            this.ConfigService.UpsertOpenIDToken(token);
        }
    }
}
