/*
 * Contract for the configuration lookups behind the OpenID Connect server. It maps a client id to
 * its tenant and reads active tenants, user claims and per-tenant settings. It also stores OpenID
 * tokens, either by key or by subject, client and token type, with read, delete and upsert members
 * for them.
 */
using CentralConfig.Contract;

namespace SaaS.WebUI.IdentityServer
{
    public interface IOIDCConfigService
    {
        string GetISMTenantForOpenIDClient(string clientId);

        TenantConfig[] GetActiveTenants();

        SerializablePairOfStringString<string, string>[] GetUserClaims(string tenantId, string userName, string[] fieldList);

        bool IsForgotPasswordAllowed(string tenantId);

        SerializablePairOfStringBoolean<string, bool>[] GetIdentityInitiatedProviderNames(string appId);

        OpenIDClient GetOpenIDClient(string clientId);

        TenantConfig GetActiveTenantById(string tenantId);

        OpenIDToken GetOpenIDToken(string key);

        void DeleteOpenIDToken(string key);

        OpenIDToken[] GetOpenIDTokens(string subjectId, string clientId, short tokenType);

        void DeleteOpenIDTokens(string subjectId, string clientId, short tokenType);

        void UpsertOpenIDToken(OpenIDToken token);
    }
}
