/*
 * Settings read by HeatOwinAuthBuilder and the middleware. The authority URL factory gives both
 * the token endpoint base and the expected bearer issuer, Cookies and BearerAuth configure each
 * flow, and the two Register callbacks add middleware to the OIDC and OAuth branches. Client
 * starts with a default instance, and the other properties start null.
 */
using System;
using CentralConfig.Contract.Model;
using Microsoft.Owin;
using Owin;
using Uno.Authentication.Middleware.Cookies;
using Uno.Authentication.Middleware.RoleSelection;

namespace Uno.Authentication.Middleware
{
    public class HeatOwinOptions
    {
        public Func<IOwinRequest, string> AuthorityUrlFactory { get; set; }

        public InitClientOptions Client { get; set; } = new InitClientOptions();

        public InitAccessTokenRetrieveOptions AccessToken { get; set; }

        public InitSsoBrowserAuthOptions SsoBrowserAuth { get; set; }

        public InitTimezoneDetectionOptions TimezoneDetection { get; set; }

        public InitCookieSessionOptions Cookies { get; set; }

        public Action<IAppBuilder> RegisterForOidcFlow { get; set; }

        public InitSecurityControllerOptions SecurityController { get; set; }

        public RoleSelectionOptions RoleSelection { get; set; }

        public InitBearerSessionOptions BearerAuth { get; set; }

        public Action<IAppBuilder> RegisterForOAuthFlow { get; set; }
    }
}
