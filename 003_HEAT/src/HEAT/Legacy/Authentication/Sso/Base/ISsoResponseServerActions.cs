/*
 * Server-side operations that SSO response handling relies on. They resolve a tenant from a URL,
 * map an external login to a SaaS login id and SsoLogin pair, and look up providers by name along
 * with the identity-initiated provider names. They also provision users automatically and
 * authenticate a user to create a session. On the external-login lookup, the email and provider
 * name parameters default to null.
 */
using System;
using System.Collections.Generic;
using HEAT.Legacy.Authentication.Sso.Logging;
using Microsoft.AspNetCore.Http;

namespace HEAT.Legacy.Authentication.Sso.Base
{
    public interface ISsoResponseServerActions
    {
        string GetTenantIdByUrl(Uri url);

        KeyValuePair<string, SsoLogin> GetSaaSLoginFromExternalLogin(string appId, string externalLoginId, ExternalAuthenticationType providerType,
            string emailForExistingProfile = null, string providerName = null);

        HeatAuthStatus AuthenticateAndCreateSession(string saasLoginId, SsoLogin ssoLogin, string ssoSessionIndex, SsoLoginParameters p, HttpContext context);

        SsoProviderRecord GetAuthProviderByName(string tenantId, string providerName);

        string[] GetIdentityInitiatedProviderNames(string tenantId);

        HeatUserLookupResult AutoProvisionUser(string tenantId, string externalLoginId, AutoProvisioningInfo provisioningInfo, SsoProviderRecord providerInfo, ISsoLogger logger);
    }
}
