/*
 * IdentityServer3 user service that hands sign-in, profile data, session reuse and sign-out to the
 * application's own account, config and authorization services. Local login reads the posted form
 * and picks a tenant. It then authorizes the user and maps the outcome to an AuthenticateResult: a
 * full login, a partial login that redirects first, or an error message. The subject built by
 * OIDCHelper carries tenant, user and session, and GetProfileDataAsync parses it back to load user
 * fields as OIDC claims. PreAuthenticateAsync reuses an existing session when its tenant matches
 * the client's. SignOutAsync ends that session and pushes cookies into the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityServer3.Core.Extensions;
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using IdentityServer3.Core.Services.Default;
using CentralConfig.Contract;
using HEAT.WebUI.Security.Session;
using DataLayer;
using System.Web;
using System.Configuration;
using DataLayer.Security;
using System.Web.Http;
using System.Web.Configuration;
using Microsoft.Owin;
using AppServer.Common;
using Ninject;

namespace SaaS.WebUI.IdentityServer
{
    public class OIDCUserService : UserServiceBase
    {
        private IOIDCAccountService AccountService;
        private IOwinContext ctx;
        private IOIDCConfigService ConfigService;
        private IOIDCAuthorize Authorize;
        private IOIDCUrlResolver Resolver;
        private IContextConverterInstance ContextConverterInstance;

        /// <summary>
        /// Only the OWIN environment is injected; the other services come from the shared Ninject
        /// kernel, and the environment is wrapped so the form and query string can be read.
        /// </summary>
        public OIDCUserService(OwinEnvironmentService env)
        {
            AccountService = NinjectUtils.Kernel.Get<IOIDCAccountService>();
            ConfigService = NinjectUtils.Kernel.Get<IOIDCConfigService>();
            Authorize = NinjectUtils.Kernel.Get<IOIDCAuthorize>();
            Resolver = NinjectUtils.Kernel.Get<IOIDCUrlResolver>();
            ctx = new OwinContext(env.Environment);
            ContextConverterInstance = NinjectUtils.Kernel.Get<IContextConverterInstance>();
        }

        public override async Task AuthenticateLocalAsync(LocalAuthenticationContext context)
        {
            AuthStatus authStatus = null;
            try
            {
                IFormCollection form = await ctx.Request.ReadFormAsync();

                int timeZoneOffset = 0;
                // A missing or non-numeric offset leaves 0, and a missing zone name falls back to
                // "UTC".
                int.TryParse(form["timezoneOffset"], out timeZoneOffset);
                string timeZoneName = form["timezoneName"] ?? "UTC";
                List<DataLayer.HttpCookie> recvCookies = OIDCHelper.GetSendCookies(HttpContext.Current, ContextConverterInstance);

                // Tenant order: the tenant mapped to the OpenID client, then one resolved from
                // request items, then the first active tenant that is not the config database.
                // Only a null client mapping triggers the fallback. If no such tenant exists,
                // First throws and the generic catch reports it.
                string tenantId = ConfigService.GetISMTenantForOpenIDClient(context.SignInMessage.ClientId);
                if (tenantId == null)
                {
                    tenantId = AccountService.ResolveTenantId(HttpContext.Current.Items);
                    if (String.IsNullOrEmpty(tenantId))
                    {
                        tenantId = ConfigService.GetActiveTenants().Where(t => !t.IsConfigDB).First().TenantUrl;
                    }
                }

                bool isTokenRefresh = false;
                // The application path stored in request items is preferred, otherwise the
                // resolved site root is used; isTokenRefresh comes back as an out flag.
                authStatus = Authorize.AuthorizeForUI(context.UserName, context.Password, tenantId, timeZoneOffset, timeZoneName,
                    HttpContext.Current, recvCookies,
                    (string)HttpContext.Current.Items[ContextConst.ApplicationPath] ?? Resolver.ResolveUrl("~/"),
                    out isTokenRefresh);
                // A token refresh for an authenticated user gives a partial login to the reset
                // password page, with return URL, login id and tenant URL-encoded. If the user is
                // also authorized, the block below replaces this result.
                if (isTokenRefresh && authStatus.Authenticated)
                {
                    string forgotPasswordUrl = Resolver.ResolveUrl(string.Format("~/{0}/ResetPassword?returnUrl={1}&loginId={2}&tenantId={3}", OIDCConfig.OIDC_RootPath,
                        HttpUtility.UrlEncode(context.SignInMessage.ReturnUrl), HttpUtility.UrlEncode(context.UserName), HttpUtility.UrlEncode(tenantId)));
                    context.AuthenticateResult = new AuthenticateResult(forgotPasswordUrl, new List<Claim>());
                }

                // When not authorized, the context result is left as it was.
                if (authStatus.Authorized)
                {
                    OIDCHelper.UpdateResponseCookies(HttpContext.Current, ContextConverterInstance);
                    // The subject joins tenant, user name and session id, and GetProfileDataAsync
                    // reads tenant and user back from it.
                    string subject = OIDCHelper.BuildSubjectString(tenantId, authStatus.UserName, authStatus.SessionId);

                    string docuSignUrl = ConfigurationManager.AppSettings["DocuSignServiceURL"];
                    Microsoft.AspNetCore.Http.HttpContext owinHttpCtx = ContextConverterInstance.Convert(HttpContext.Current);
                    // The login page detour happens only when a EULA is required for the session
                    // of the converted request and the DocuSignServiceURL app setting is empty or
                    // absent; otherwise this is a full login with identity provider "idsrv".
                    if (AccountService.IsEulaAcceptanceRequired(tenantId, new CurrentRequest(owinHttpCtx.Request).SessionContext) && String.IsNullOrEmpty(docuSignUrl))
                    {
                        string url = Resolver.ResolveUrl("~/Account/Login?returnUrl=" + HttpUtility.UrlEncode(context.SignInMessage.ReturnUrl));
                        // This overload is a partial login: the user already carries the subject
                        // but is sent to the given URL first.
                        context.AuthenticateResult = new AuthenticateResult(url, subject, authStatus.UserName, null, "idsrv", null);
                    }
                    else
                    {
                        context.AuthenticateResult = new AuthenticateResult(subject, authStatus.UserName, null, "idsrv", null);
                    }
                }
                return;
            }
            catch (ValidateSessionException e)
            {
                // The session validation message is shown as the login error.
                context.AuthenticateResult = new AuthenticateResult(e.Message);
                return;
            }
            catch (PasswordExpiredException)
            {
                // An expired password sends the user to the forgot password page with the signin
                // request id from the query string and a localized message.
                string requestId = ctx.Request.Query.Get("signin");
                string url = Resolver.ResolveUrl(string.Format("~/{0}/ForgotPassword?signin={1}&message={2}", OIDCConfig.OIDC_RootPath,
                    HttpUtility.UrlEncode(requestId), HttpUtility.UrlEncode(S._S("Your password has expired. Please go through the Password Recovery dialog."))));
                context.AuthenticateResult = new AuthenticateResult(url, new List<Claim>());
                return;
            }
            catch (Exception e)
            {
                // Repeats the expired-password redirect for exceptions of any other type whose
                // message contains that text.
                if (e.Message.Contains("Password is expired"))
                {
                    string requestId = ctx.Request.Query.Get("signin");
                    string url = Resolver.ResolveUrl(string.Format("~/{0}/ForgotPassword?signin={1}&message={2}", OIDCConfig.OIDC_RootPath,
                        HttpUtility.UrlEncode(requestId), HttpUtility.UrlEncode(S._S("Your password has expired. Please go through the Password Recovery dialog."))));
                    context.AuthenticateResult = new AuthenticateResult(url, new List<Claim>());
                    return;
                }
                // Any other failure becomes a login error that shows the exception message.
                context.AuthenticateResult = new AuthenticateResult(S._S("Unexpected Error: {0}", e.Message));
            }
            return;
        }

        /// <summary>
        /// Parses tenant and user from the subject and fetches a fixed set of user fields.
        /// TenantID, email and sub are always issued; the other claims are added only when the
        /// requested claim types name them and the field was returned.
        /// </summary>
        public override Task GetProfileDataAsync(ProfileDataRequestContext context)
        {
            string subject = context.Subject.GetSubjectId();

            string tenantId = OIDCHelper.GetTenantIdFromSubject(subject);
            string userId = OIDCHelper.GetUserIdFromSubject(subject);
            string[] requestedClaims = new string[] { "RecId", "FirstName", "LastName", "PrimaryEmail", "MiddleName", "LoginID", "DisplayName",
                "Address1", "Address1Line2", "Address1City", "Address1State", "Address1Zip", "Address1Country" };
            // ToDictionary throws if the config service returns the same key twice.
            Dictionary<string, string> claimsDict = ConfigService.GetUserClaims(tenantId, userId, requestedClaims).ToDictionary(k => k.Key, v => v.Value);

            List<Claim> claims = new List<Claim>();
            claims.Add(new Claim("TenantID", tenantId));
            // PrimaryEmail is indexed directly, unlike the other fields, so a result without it
            // throws KeyNotFoundException.
            claims.Add(new Claim("email", claimsDict["PrimaryEmail"]));
            claims.Add(new Claim("sub", subject));

            //Manually filter claims.
            if (context.RequestedClaimTypes.Contains("given_name") && claimsDict.ContainsKey("FirstName"))
            {
                claims.Add(new Claim("given_name", claimsDict["FirstName"]));
            }
            if (context.RequestedClaimTypes.Contains("middle_name") && claimsDict.ContainsKey("MiddleName"))
            {
                claims.Add(new Claim("middle_name", claimsDict["MiddleName"]));
            }
            if (context.RequestedClaimTypes.Contains("family_name") && claimsDict.ContainsKey("LastName"))
            {
                claims.Add(new Claim("family_name", claimsDict["LastName"]));
            }
            if (context.RequestedClaimTypes.Contains("name") && claimsDict.ContainsKey("DisplayName"))
            {
                claims.Add(new Claim("name", claimsDict["DisplayName"]));
            }
            if (context.RequestedClaimTypes.Contains("preferred_username") && claimsDict.ContainsKey("LoginID"))
            {
                claims.Add(new Claim("preferred_username", claimsDict["LoginID"]));
            }
            // Address parts are joined with ", " in a fixed order and missing parts are skipped.
            // For example, Address1 "1 Main St", City "Springfield" and Zip "12345" give "1 Main
            // St, Springfield, 12345, ", and the trailing separator is then trimmed. With no parts
            // at all, no address claim is issued.
            if (context.RequestedClaimTypes.Contains("address"))
            {
                string address = "";
                if (claimsDict.ContainsKey("Address1"))
                {
                    address += claimsDict["Address1"] + ", ";
                }
                if (claimsDict.ContainsKey("Address1Line2"))
                {
                    address += claimsDict["Address1Line2"] + ", ";
                }
                if (claimsDict.ContainsKey("Address1City"))
                {
                    address += claimsDict["Address1City"] + ", ";
                }
                if (claimsDict.ContainsKey("Address1State"))
                {
                    address += claimsDict["Address1State"] + ", ";
                }
                if (claimsDict.ContainsKey("Address1Zip"))
                {
                    address += claimsDict["Address1Zip"] + ", ";
                }
                if (claimsDict.ContainsKey("Address1Country"))
                {
                    address += claimsDict["Address1Country"];
                }
                address = address.TrimEnd(',', ' ');
                if (!string.IsNullOrEmpty(address))
                {
                    claims.Add(new Claim("address", address));
                }
            }
            context.IssuedClaims = claims;
            // All work is synchronous, so a completed task is returned.
            return Task.FromResult(0);
        }

        public override Task PreAuthenticateAsync(PreAuthenticationContext context)
        {
            // Looks for an existing application session in the current request. Its tenant must
            // equal the client's tenant for the login page to be skipped; otherwise the context is
            // untouched and normal login continues.
            ISessionContext sessionCtx = AccountService.CreateSessionFromSID(HttpContext.Current);
            if (sessionCtx!=null)
            {
                string tenantId = sessionCtx.ApplicationID();
                string userId = sessionCtx.LoginID();
                string requestedTenantId = ConfigService.GetISMTenantForOpenIDClient(context.SignInMessage.ClientId);
                if (tenantId == requestedTenantId)
                {
                    // Same subject format as local login, so GetProfileDataAsync can parse it.
                    string subject = OIDCHelper.BuildSubjectString(tenantId, userId, sessionCtx.SessionId());

                    context.AuthenticateResult = new AuthenticateResult(subject, userId, null, "idsrv", null);
                    return Task.FromResult(0);
                }
            }

            return Task.FromResult(0);
        }

        public override Task SignOutAsync(SignOutContext context)
        {
            // Cookies are gathered before logout and passed in so the account service can act on
            // the current session cookies.
            List<DataLayer.HttpCookie> cookies = OIDCHelper.GetSendCookies(HttpContext.Current, ContextConverterInstance);
            ISessionContext sessionCtx = AccountService.CreateSessionFromSID(HttpContext.Current);
            if (sessionCtx!=null)
            {
                AccountService.Logout(HttpContext.Current.Items, cookies, (string)HttpContext.Current.Items[ContextConst.ApplicationPath] ?? Resolver.ResolveUrl("~/"), true);
                (HttpContext.Current.Items["_SEND_COOKIES_"] as List<System.Web.HttpCookie>).AddRange(ContextConverterInstance.Convert(cookies));
                OIDCHelper.UpdateResponseCookies(HttpContext.Current, ContextConverterInstance);
            }
            return Task.FromResult(0);
        }
    }
}
