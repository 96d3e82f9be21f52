/*
 * SessionStore builds the store once when the OIDC branch is set up; OnIdentityCreated runs on
 * cookie sign-in and for bearer identities.
 */
using System;
using System.Security.Claims;
using Microsoft.Owin;
using Microsoft.Owin.Security.Cookies;
using Owin;

namespace Uno.Authentication.Middleware.Cookies
{
    public class InitCookieSessionOptions
    {
        public Func<IAppBuilder, InitCookieSessionOptions, IAuthenticationSessionStore> SessionStore { get; set; }

        public Action<IOwinContext, ClaimsIdentity> OnIdentityCreated { get; set; }
    }
}
