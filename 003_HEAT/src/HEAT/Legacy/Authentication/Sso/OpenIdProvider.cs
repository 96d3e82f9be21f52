#pragma warning disable 618
using System;
using Microsoft.AspNetCore.Http;
using HEAT.Legacy.Authentication.Sso.Utils;
using HEAT.Legacy.Authentication.Sso.Logging;

namespace HEAT.Legacy.Authentication.Sso
{
    public class OpenIdProvider : ISsoAuthenticationProvider
    {
        public static readonly OpenIdProvider Instance = new OpenIdProvider();

        private OpenIdProvider()
        {
        }

        public string RedirectToProviderPage(SsoProviderRecord providerInfo,
            SsoLoginParameters p, string relayState, ISsoLogger logger, HttpContext context)
        {
            var loginId = p.IdpInitiatedLogin ? providerInfo.Url : p.AuthInfo.LoginId;

            var fullReturnUrl = p.ReturnUrl;
            if (!string.IsNullOrEmpty(fullReturnUrl))
            {
                p.ReturnUrl = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(fullReturnUrl));
            }

            throw new NotImplementedException("OpenIdRelyingParty is not supported");
        }

        public string GetLogoutUrl(string ssoLoginId, string providerName, SsoProviderRecord providerInfo, string sessionIndex, string appId, HttpContext context)
        {
            return providerInfo.LogoutUrl;
        }
    }
}
