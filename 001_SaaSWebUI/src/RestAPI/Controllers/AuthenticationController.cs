/*
 * Exposes REST endpoints to log a user into a tenant, report the current session and log out.
 * Login first tries an OpenID Connect password grant against the tenant's own issuer when OIDC is
 * enabled and a client for that flow exists, then checks the requested role against the session
 * built from the returned token. Otherwise it uses a session-key login that also sets a session-id
 * cookie. ValidateSession and Logout do not authenticate anything themselves; they read the
 * session context already stored in Request.Properties under ContextConst.SessionContext. Failures
 * come back either as BadRequest text or as CustomExceptionHandler responses with ISM codes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Remoting.Contexts;
using System.Security.Claims;
using System.Web;
using System.Web.Http;
using DataLayer;
using DataLayer.Security;
using HEAT.ServiceHelpers.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Internal;
using SaaS.WebUI.Context;
using SaaS.WebUI.IdentityServer;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using SessionContext = SaaS.WebUI.SessionContext;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public class AuthenticationController : ApiController
    {
        [HttpPost]
        [Route("api/rest/authentication/login")]
        public IHttpActionResult Login(AuthReqLoginModel authReqModel)
        {
            // Only username, tenant and role must be non-empty; the password is passed on
            // unchecked, and the message uses null-conditional access because authReqModel itself
            // may be null.
            if (authReqModel == null || string.IsNullOrEmpty(authReqModel.Username) || string.IsNullOrEmpty(authReqModel.Tenant) || string.IsNullOrEmpty(authReqModel.Role))
            {
                return new CustomExceptionHandler("ISM_4000", $"Missing Auth information: Username {authReqModel?.Username}, Tenant {authReqModel?.Tenant}, Role {authReqModel?.Role}").response;
            }
            Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
            string host = System.Web.HttpContext.Current.Request.Url.Host;
            string issuer = "https://" + authReqModel.Tenant + "/OIDC";
            var endSessionEndpoint = $"{issuer}/connect/endsession";
            var tokenEndpoint = $"{issuer}/connect/token";
            ICenternalConfig config = new CentralConfigHelper();
            IAuthenticationContext authContext;
            if (OIDCConfig.IsOpenIDConnectEnabled())
            {
                try
                {
                    authContext = new AuthenticationHelper();
                    var clientIds = config.GetOpenIDClientsForISMTenant(authReqModel.Tenant);
                    // Only the first client whose Flow equals "ResourceOwner" is used, because
                    // every path inside that branch returns. If no client matches, control falls
                    // through to the session-key login below.
                    foreach (var clientId in clientIds)
                    {
                        var oidcConfig = config.GetOpenIDClient(clientId);
                        if (oidcConfig.Flow == "ResourceOwner")
                        {
                            // get a valid token
                            var token = authContext.RequestToken(authReqModel.Username, authReqModel.Password, "openid",
                                oidcConfig.ClientId, "password", oidcConfig.ClientSecrets[0].Value, issuer,
                                tokenEndpoint);
                            if (!String.IsNullOrEmpty(token))
                            {
                                SessionInfo sessionInfo;
                                ClaimsPrincipal user;
                                // The bearer token is validated against the request host and
                                // turned into a SessionInfo, whose roles are then read through a
                                // SessionContext wrapping it.
                                sessionInfo = OIDCHelper.ValidateBearerToken($"Bearer {token}", host, out user);
                                var userRoles = DataLayer.Security.Authorization.GetCurrentUserRoleNames(new SessionContext(sessionInfo, httpContext)).ToList();
                                if (userRoles.Any())
                                {
                                    // Role names are matched with ordinal string equality. On a
                                    // match, ChangeRole switches the session to that role and the
                                    // raw token is returned as the result.
                                    var roleName = userRoles.FirstOrDefault(r => r.Name == authReqModel.Role)?.Name;
                                    if (!String.IsNullOrEmpty(roleName))
                                    {
                                        sessionInfo.ChangeRole(roleName, false);
                                        return Ok(token);
                                    }

                                }
                                // Reached when the user has no roles or none equals the requested
                                // one. The session just created from the token is logged out
                                // before replying "Invalid Role", so a rejected login leaves no
                                // session open.
                                var sessionContext = new SessionContext(sessionInfo, httpContext);
                                authContext = new AuthenticationHelper();
                                authContext.SessLogoutEndPoint(sessionContext, sessionContext.SessionKey(),
                                    authReqModel.Tenant);
                                return BadRequest("Invalid Role");
                            }
                            // An empty token means the password grant failed. Other clients are
                            // not tried and the session-key login is skipped.
                            return BadRequest("Invalid Parameters");
                        }
                    }

                    // Reached when OIDC is enabled but the tenant has no ResourceOwner client.
                    // This uses the same session-key login as the non-OIDC path, but reports
                    // failure with BadRequest.
                    authContext = new AuthenticationHelper();
                    var sessionKey = authContext.SessLoginEndPoint(authReqModel.Username, authReqModel.Password, authReqModel.Tenant, authReqModel.Role);
                    if (!String.IsNullOrEmpty(sessionKey))
                    {
                        // The cookie path is resolved from the application root, so the sid cookie
                        // covers the whole web application. The session key is also returned in
                        // the body.
                        var webDir = UrlResolver.ResolveUrl(httpContext.Request, "~/");
                        DataLayer.HttpCookie cookie = SecurityHelper.CreateSidCookie(sessionKey, webDir, null);
                        System.Web.HttpContext.Current.Response.Cookies.Add(ContextConverter.Convert(cookie));
                        return Ok(sessionKey);
                    }

                    return BadRequest("Invalid TanentID or Username or Password");
                }
                catch (Exception e)
                {
                    // Every exception in the OIDC path maps to this one message, whether it comes
                    // from config lookup, the token request or validation.
                    return BadRequest(
                        "Tenant Not Found or wrong Password or OpenID not Configured Properly");
                }
            }
            // Reached only when OIDC is disabled. Failures here use ISM_4000 for a rejected login
            // and ISM_4003 for any exception.
            try
            {
                authContext = new AuthenticationHelper();
                var sessionKey = authContext.SessLoginEndPoint(authReqModel.Username, authReqModel.Password, authReqModel.Tenant, authReqModel.Role);
                if (!String.IsNullOrEmpty(sessionKey))
                {
                    var webDir = UrlResolver.ResolveUrl(httpContext.Request, "~/");
                    DataLayer.HttpCookie cookie = SecurityHelper.CreateSidCookie(sessionKey, webDir, null);
                    System.Web.HttpContext.Current.Response.Cookies.Add(ContextConverter.Convert(cookie));
                    return Ok(sessionKey);
                }

                return new CustomExceptionHandler("ISM_4000", "Invalid TenantID or Username or Password").response;
            }
            catch (Exception e)
            {
                return new CustomExceptionHandler("ISM_4003", "Access denied").response;
            }
        }

        [HttpGet]
        [Route("api/rest/authentication/ValidateSession")]
        public IHttpActionResult ValidateSession()
        {
            // The cast assumes the request pipeline has already stored an ISessionContext under
            // this key; the values returned describe that existing session.
            var sessionContext = (ISessionContext) Request.Properties[ContextConst.SessionContext];
            TenantAuthResult tenantAuthResult = new TenantAuthResult()
            {
                LoginId = sessionContext.LoginID(),
                TenantId = sessionContext.ApplicationID(),
                SessionKey = sessionContext.SessionKey(),
                Role = sessionContext.CurrentRole(),
                AuthenticationStatus = AuthenticationStatus.Success
            };

            return Ok(tenantAuthResult);
        }

        [HttpDelete]
        [Route("api/rest/authentication/logout")]
        public IHttpActionResult Logout(AuthReqLogoutModel authLogoutModel)
        {
            var sessionContext = (ISessionContext)Request.Properties[ContextConst.SessionContext];
            // A tenant that is null, empty or whitespace skips the logout and falls through to the
            // ISM_4000 response.
            if (!String.IsNullOrWhiteSpace(authLogoutModel?.Tenant))
            {
                string host = System.Web.HttpContext.Current.Request.Url.Host;
                string issuer = "https://" + host + "/OIDC";
                var endSessionEndpoint = $"{issuer}/connect/endsession";
                var tokenEndpoint = $"{issuer}/connect/token";
                var revocationEndpoint = $"{issuer}/connect/revocation";
                ICenternalConfig config = new CentralConfigHelper();
                try
                {
                    IAuthenticationContext authContext = new AuthenticationHelper();
                    // Whatever string the logout call returns is passed back unchanged in the OK
                    // response, and any exception becomes ISM_5000.
                    string result = authContext.SessLogoutEndPoint(sessionContext, sessionContext.SessionKey(), authLogoutModel.Tenant);
                    return Ok(result);
                }
                catch (Exception e)
                {
                    return new CustomExceptionHandler("ISM_5000").response;
                }
            }
            return new CustomExceptionHandler("ISM_4000", "Invalid TenantID").response;
        }
    }
}
