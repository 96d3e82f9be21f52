/*
 * Contract for an SSO provider, given the provider record and HTTP context: one member returns a
 * string for sending a login to the provider's page, the other returns a logout URL.
 */
using HEAT.Legacy.Authentication.Sso.Logging;
using Microsoft.AspNetCore.Http;

namespace HEAT.Legacy.Authentication.Sso
{
    public interface ISsoAuthenticationProvider
    {
        string RedirectToProviderPage(SsoProviderRecord providerInfo, SsoLoginParameters parameters, string relayState, ISsoLogger logger, HttpContext context);
        string GetLogoutUrl(string ssoLoginId, string providerName, SsoProviderRecord providerInfo, string sessionIndex, string appId, HttpContext context);
    }
}
