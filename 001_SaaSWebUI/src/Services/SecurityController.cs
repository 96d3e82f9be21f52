/*
 * An ASP.NET HTTP module that authenticates and authorizes each request and shapes its response,
 * together with static helpers for sessions, CSRF tokens, password reset, framing and CORS. Init
 * hooks BeginRequest, PostAuthenticateRequest and EndRequest. BeginRequest works out the tenant id
 * and session cookie and tries Basic or Bearer headers; for requests matching the Authorize
 * patterns it calls AuthorizeRequest, which runs DoAuth and turns a failure into status codes,
 * expired cookies and a rethrown exception. The stages share state only through HttpContext.Items,
 * notably the "_SEND_COOKIES_" queue, ApplicationId, RequestURL, ErrorStatusCode and
 * AuthorizeRequest. EndRequest then applies framing and CORS headers and the final error status,
 * and merges the queued cookies into the response; all three hooks return early when
 * identity-server browser authentication is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

using CentralConfig.Contract;

using DataLayer;
using DataLayer.Extensions;
using DataLayer.Security;
using DataLayer.Security.Password;

using HEAT.Legacy.Authentication.Sso.Utils;
using HEAT.ServiceHelpers.Security;
using HEAT.ServiceHelpers.WebService;

using ServiceManager.Logging;

using SaaS.Shared;

using SaaS.WebUI.Account;
using SaaS.WebUI.ConfigSections;
using SaaS.WebUI.Security;

namespace SaaS.WebUI.Services
{
    using System.IO;
    using System.Net.Http;
    using System.Security.Claims;
    using Ext.Direct.Mvc;
    using System.Text;
    using JsonReadWrite;

    using HEAT.Cache;

    using SaaS.WebUI.IdentityServer;
    using SaaS.WebUI.Context;

    using HttpCookie = System.Web.HttpCookie;
    using HttpContext = System.Web.HttpContext;
    using ILogAccess = ServiceManager.Logging.LogAccess;


    public partial class SecurityController : IHttpModule
    {
        public string ModuleName => "SecurityController";
        /// <summary>
        /// Outcomes of a password change that clears a temporary password.
        /// ChangePasswordAndClearTempOneMessage maps each value to text, and for BadComplexity and
        /// PasswordHistoryRepeated it reads the tenant's password policy.
        /// </summary>
        public enum ChangePasswordAndClearTempOneResult
        {
            Success,
            WrongTempPassword,
            EmptyPassword,
            DoNotMatch,
            BadComplexity,
            PasswordHistoryRepeated,
            InvalidAccessToken
        }

        /// <summary>
        /// IsFramingAllowed lets these extensions be framed, but only for localhost or SOAP
        /// requests. They are compared exactly with Path.GetExtension through Array.IndexOf, so
        /// ".JS" does not match ".js".
        /// </summary>
        private static readonly string[] ExtensionsAllowedForFraming = new[] { ".asmx", ".svc", ".js", ".css" };
        public const int GeneralSessionSuccessCode = 200;
        /// <summary>
        /// HandleErrorResponse uses this status for AuthenticationStatus.UnknownError. EndRequest
        /// checks Items[ErrorStatusCode] for this same value when it decides whether to answer with
        /// a Basic authentication challenge.
        /// </summary>
        public const int GeneralSessionErrorCode = 500;
        /// <summary>
        /// This constant is used in client side ajax and non-ajax scripts to detect session fault. When changing this constant also change in other places.
        /// </summary>
        public const int SessionErrorCode = 551;
        /// <summary>
        /// HandleErrorResponse sends this status when the failure reason is
        /// IdentityServerInactiveSessionTimeout.
        /// </summary>
        public const int SessionTerminateErrorCode = 553;
        /// <summary>
        /// HandleErrorResponse sends this status when the failure reason is
        /// IncompatibleDatabaseRevision, which DoAuth produces from an
        /// IncorrectDatabaseRevisionException.
        /// </summary>
        public const int IncompatibleVersionErrorCode = 552;
        private static readonly ILogAccess _logger = new LogAccess();
        /// <summary>
        /// ValidateJsonCsrfToken reads the CSRF token under this name from a JSON body, form
        /// fields, headers and, for uploads, the query string. In each of those places it falls
        /// back to SessionCsrfTokenNameOld.
        /// </summary>
        internal const string SessionCsrfTokenName = "_csrfToken";
        internal const string SessionCsrfTokenNameOld = "_authToken";
        /// <summary>
        /// DoAuth writes this value into the session-active cookie whenever it issues a renewed sid
        /// cookie.
        /// </summary>
        internal const string SessionActiveCookie_Active = "1";
        internal const string SessionActiveCookie_LoggedOut = "2";
        /// <summary>
        /// Configuration service client, resolved once when the class is first used. It serves
        /// tenant records, the framing setting, expired-password changes and the forgot-password
        /// flag.
        /// </summary>
        private static CentralConfig.Contract.IConfigServiceAPI _configurationService =
    ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();

        /// <summary>
        /// BeginRequest fills the Items entries that PostAuthEvent (through DoNTLM) and EndRequest
        /// read later, so these handlers rely on running in that order within one request.
        /// </summary>
        public void Init(System.Web.HttpApplication application)
        {
            application.BeginRequest += Application_BeginRequest;
            application.EndRequest += new EventHandler(Application_EndRequest);
            application.PostAuthenticateRequest += new EventHandler(PostAuthEvent);
        }

        /// <summary>
        /// Under Windows authentication this passes the request to DoNTLM once IIS has set the user
        /// identity. In identity-server browser mode it does nothing.
        /// </summary>
        private static void PostAuthEvent(object application, EventArgs e)
        {
            if (OwinStartupHelper.IsIdentityServerEnabled() && OwinStartupHelper.IsIdentityServerBrowserAuthEnabled(ContextConverter.Convert(HttpContext.Current))) return;
            if (Global.WindowsAuthentication)
                DoNTLM(((System.Web.HttpApplication)application).Context);
        }

        /// <summary>For global application won't capture all errors not in the BeginRequest.</summary>
        private static void Application_EndRequest(object application, EventArgs e)
        {
            var context = ((System.Web.HttpApplication)application).Context;
            
            // OpenID Connect endpoints and identity-server browser mode leave the response
            // untouched here: no framing, CORS, status or cookie handling is applied.
            if (OIDCConfig.IsOpenIDConnectUrl(context))
                return;
            
            if (OwinStartupHelper.IsIdentityServerEnabled() && OwinStartupHelper.IsIdentityServerBrowserAuthEnabled(context.Convert()))
                return;
            
            // X-Frame-Options SAMEORIGIN is added only when IsFramingAllowed returns false. The
            // Server header is stripped on every response that reaches this point.
            if (!IsFramingAllowed(context))
                context.Response.AddHeader("X-Frame-Options", "SAMEORIGIN");
            context.Response.Headers.Remove("Server");
            
            var corsOrigin = context.Request.Headers.GetValues("Origin")?.FirstOrDefault();
            var appId = context.Items[ContextConst.ApplicationId] as string;
            var reqUri = context.Items["RequestURL"] as Uri;
            var rqAuth = (reqUri != null) ? reqUri.Scheme + "://" + reqUri.Authority : null;
            if (!String.IsNullOrEmpty(corsOrigin) && !String.IsNullOrEmpty(rqAuth) && (String.Compare(corsOrigin, rqAuth, true) != 0))
            {
                var isOriginAllowed = IsOriginAllowed(appId, corsOrigin, context);
                if(isOriginAllowed)
                {
                    // Each header is removed before it is added so that a value set earlier in the
                    // pipeline is replaced rather than sent twice.
                    context.Response.Headers.Remove("Access-Control-Allow-Credentials");
                    context.Response.AddHeader("Access-Control-Allow-Credentials", "true");
                    context.Response.Headers.Remove("Access-Control-Allow-Origin");
                    context.Response.AddHeader("Access-Control-Allow-Origin", corsOrigin);

                    // For a preflight only, this allows the Authorization, Content-Type and
                    // _csrfToken request headers and lets the browser cache the preflight for
                    // 1728000 seconds, which is 20 days.
                    if (context.Request.HttpMethod == HttpMethod.Options.Method)
                    {
                        context.Response.Headers.Remove("Access-Control-Allow-Headers");
                        context.Response.AddHeader("Access-Control-Allow-Headers", "Authorization,Content-Type,_csrfToken");
                        context.Response.Headers.Remove("Access-Control-Max-Age");
                        context.Response.AddHeader("Access-Control-Max-Age", "1728000");
                        context.Response.Headers.Remove("Access-Control-Allow-Methods");
                        context.Response.AddHeader("Access-Control-Allow-Methods", "GET,POST,PUT,DELETE,OPTIONS");
                    }
                }
            }

            // A request marked with error 500 becomes a 401 Basic challenge when its raw URL
            // contains one of the AllowBasicAuth fragments and it sent no Authorization header.
            // The realm is the tenant id, or "SaaS" when no tenant was resolved.
            if (IsErrorCodeDefined(SecurityController.GeneralSessionErrorCode, context))
            {
                var ignoreBasicAuth = Global.ConfigEditor.SecurityControllerConfiguration.AllowBasicAuth.Any(
                    s => (context.Request.RawUrl.IndexOf(s, StringComparison.OrdinalIgnoreCase) > -1)
                    );

                if (ignoreBasicAuth && context.Request.Headers["Authorization"] == null)
                {
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"" + ((context.Items[ContextConst.ApplicationId] ?? "SaaS")) + "\"");
                    // Storing 401 in Items makes the status block below keep 401 instead of
                    // putting back the 500.
                    context.Items[ContextConst.ErrorStatusCode] = 401;
                    context.Response.StatusCode = 401;
                    ((System.Web.HttpApplication)application).CompleteRequest();
                }
            }

            //Make sure the status code from context is the last status code because ASP.NET Mvc Anti Forgery sets the 
            //status code to 500 and ASP.NET IIS maps this 500 to their html content page and just shows 500 internal server error.
            //If we pass the custom session 'error status code/Session Page' we will see the proper message from our session page
            if (context.Items[ContextConst.ErrorStatusCode] != null)
            {
                // The Items value is cast to int. A 403 also throws away whatever body was written
                // and puts the fixed permission text in its place.
                context.Response.StatusCode = (int)context.Items[ContextConst.ErrorStatusCode];
                if (context.Response.StatusCode == 403)
                {
                    context.Response.Clear();
                    context.Response.Write("You do not have permission to view this directory or page.");
                }
                ((System.Web.HttpApplication)application).CompleteRequest();
            }
            //Sets the Secure flag on all response cookies
            if (Global.SecureCookies)
            {
                // This sets the flag on the cookies that are in Response.Cookies at this point.
                foreach(var key in context.Response.Cookies.AllKeys)
                {
                    context.Response.Cookies[key].Secure = true;
                }
            }

            // BeginRequest and DoAuth fill this queue. Nothing is merged when the queue is missing
            // or empty, when the client has disconnected, or when the response is an image.
            var cookies = (List<System.Web.HttpCookie>)context.Items["_SEND_COOKIES_"];
            if (cookies == null || cookies.Count == 0 || context.Response.IsClientConnected == false || (context.Response.ContentType != null && context.Response.ContentType.StartsWith("image/")))
            {
                //appears to be denoting that request is redirecting to the other pages.
                //everything seem ok
                return;
            }
            bool? tenantHasCors = null;
            // For each queued cookie: a same-named response cookie with an empty value is left
            // alone, and so is one whose value matches ignoring case. Any other same-named
            // response cookie is removed and the queued cookie is added. A queued cookie with a
            // blank value is added with an expiry one month back so the browser deletes it.
            foreach (var lcookie in cookies)
            {
                try
                {
                    var responseCookie = GetResponseCookie(context.Response.Cookies, lcookie.Name);

                    if (responseCookie != null)
                    {
                        if (string.IsNullOrEmpty(responseCookie.Value))
                        {
                            continue;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(lcookie.Value))
                            {
                                context.Response.Cookies.Remove(responseCookie.Name);
                            }
                            else if (!responseCookie.Value.Equals(lcookie.Value, StringComparison.InvariantCultureIgnoreCase))
                            {
                                context.Response.Cookies.Remove(responseCookie.Name);
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }

                    if (tenantHasCors == null)
                    {
                        var config = !string.IsNullOrEmpty(appId)
                                        ? Management.ManagementInstance.GetConfiguration(appId)
                                        : null;
                        tenantHasCors = (config != null && config.CorsUrls != null && config.CorsUrls.Length > 0);
                    }

                    if (string.IsNullOrWhiteSpace(lcookie.Value))
                    {
                        lcookie.Expires = DateTime.Now.AddMonths(-1);
                    }
                    context.Response.Cookies.Add(lcookie);
                }
                catch
                {
                    // An exception ends the whole method, so the queued cookies after the failing
                    // one are not written.
                    return;
                }

            }
        }

        /// <summary>
        /// Gets the cookie from response.
        /// </summary>
        /// <param name="cookies">The current response's cookies container </param>
        /// <param name="name">The name of the cookie being searched for</param>
        /// <returns>Current cookie from the current response's cookies</returns>
        private static DataLayer.HttpCookie GetResponseCookie(System.Web.HttpCookieCollection cookies, string name)
        {
            // Builds a separate DataLayer cookie that carries only the name and value of the
            // response cookie. It returns null for an empty name, a null collection or a name the
            // collection lacks. Values is set to an empty header dictionary when the constructor
            // leaves it null.
            if (!string.IsNullOrEmpty(name) && cookies != null
                && cookies.AllKeys.Contains(name))
            {
                var result = new DataLayer.HttpCookie(name, cookies[name].Value);
                if (result.Values == null)
                {
                    result.Values = new Microsoft.AspNetCore.Http.HeaderDictionary(new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>());
                }

                return result;
            }

            return null;
        }

        /// <summary>Checks http context for termination code.</summary>
        private static bool IsErrorCodeDefined(int code, HttpContext context)
        {
            // True only when Items holds an int under ErrorStatusCode that equals code. A value of
            // another type gives false rather than a cast error.
            return context.Items.Contains(ContextConst.ErrorStatusCode) && context.Items[ContextConst.ErrorStatusCode] is int
                   && (int)context.Items[ContextConst.ErrorStatusCode] == code;
        }


        /// <summary>
        /// This handler runs first for each request. It records the application path, server URL
        /// and client URL in Items, creates the cookie queue, works out the tenant id and whether
        /// it came from the URL, and tries Basic or Bearer credentials. For requests that need
        /// authorization it then either demands a tenant subdomain or calls AuthorizeRequest; other
        /// requests stop after the tenant and cookie set-up.
        /// </summary>
        private static void Application_BeginRequest(object application, EventArgs e)
        {
            HttpContext httpContext = ((System.Web.HttpApplication)application).Context;
            if (OIDCConfig.IsOpenIDConnectUrl(httpContext))
                return;
            
            if (OwinStartupHelper.IsIdentityServerEnabled() && OwinStartupHelper.IsIdentityServerBrowserAuthEnabled(httpContext.Convert()))
                return;
            
            string url = httpContext.Request.RawUrl;
            // AuthType starts as "Internal". DoNTLM replaces it with "WindowsIntegrated", and
            // DoAuth checks for that value before signing in a domain user.
            httpContext.Items[ContextConst.SecurityControllerTrace] = "Application_BeginRequest";
            httpContext.Items[ContextConst.AuthType] = "Internal";
            var appPath = UrlResolver.ResolveUrl(httpContext.Convert().Request, "~/");
            var appPathStr = appPath.TrimEnd('/');
            // AssertRequest runs before any authentication and may already have sent a 403 for
            // direct browsing of .asmx or .svc files.
            AssertRequest(httpContext);

            // When the raw URL starts with the application path in a different letter case, the
            // browser is sent to the URL with the configured case. A POST is replayed as a form
            // carrying the same fields; other methods get a redirect. Regex.Replace treats
            // appPathStr as a pattern and replaces every case-insensitive match, so /saas/x.aspx
            // with app path /SaaS becomes /SaaS/x.aspx.
            if (!url.StartsWith(appPathStr))
            {
                url = Regex.Replace(url, appPathStr, appPathStr, RegexOptions.IgnoreCase);
                if (url.StartsWith(appPathStr))
                {
                    if (httpContext.Request.HttpMethod == "POST")
                    {
                        HttpPostForm httpPostForm = new HttpPostForm(url);
                        foreach (string key in httpContext.Request.Form.Keys)
                            httpPostForm.AddValue(key, httpContext.Request.Form[key]);
                        httpPostForm.Write(httpContext.Convert(), true);
                    }
                    else
                        httpContext.Response.Redirect(url, true);
                }
            }

            httpContext.Items[ContextConst.ApplicationPath] = appPath;
            httpContext.Items[ContextConst.ServerURL] = UrlResolver.ResolveServerUrl(httpContext.Convert().Request, appPath);

            // The list is created only when absent, so a queue placed earlier in the same request
            // is kept.
            if (httpContext.Items["_SEND_COOKIES_"] == null) httpContext.Items["_SEND_COOKIES_"] = new List<HttpCookie>();

            //anonymous, html
            var isHtmlHelpCall = (url.IndexOf(".html", StringComparison.OrdinalIgnoreCase) > -1 ||
                                  url.IndexOf(".htm", StringComparison.OrdinalIgnoreCase) > -1) &&
                                 (url.IndexOf("help/user", StringComparison.OrdinalIgnoreCase) > -1);

            // Login pages do not need a session; this flag only allows the tenant id to be looked
            // up from the URL below.
            var isLogin = (url.IndexOf("/saaslogin.aspx", StringComparison.OrdinalIgnoreCase) > -1 ||
                           url.IndexOf("/login.aspx", StringComparison.OrdinalIgnoreCase) > -1);

            //only require session for objects under this control
            bool isAuthorizedRequest = isHtmlHelpCall;
            // TakeWhile stops at the first Authorize fragment found in the URL, so the flag ends
            // up true if any fragment matches. A help call skips the loop entirely.
            foreach (var pattern in Global.ConfigEditor.SecurityControllerConfiguration.Authorize.TakeWhile(
                                pattern => !isAuthorizedRequest))
            {
                isAuthorizedRequest = url.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) > -1;
            }

            // [STS-4912], [STS-4533] set isAuthorizedRequest to true if the force authentication cookie exists
            isAuthorizedRequest |= DataLayer.CookieController.GetCookie(httpContext.Convert().Request.Cookies, ContextConst.ForceAuthCookie) != null;
            // DoNTLM does nothing unless this Items value is true. DoAuth may later set it to
            // false for Windows-authenticated uploads.
            httpContext.Items[ContextConst.AuthorizeRequest] = isAuthorizedRequest;

            // Marks web service method calls (a path segment after .asmx/) but not requests for
            // the .asmx/js proxy script.
            httpContext.Items["ServiceCall"] = url.IndexOf(".asmx/", StringComparison.OrdinalIgnoreCase) > -1 &&
                                               url.IndexOf(".asmx/js", StringComparison.OrdinalIgnoreCase) == -1;

            string tenantId = null;
            bool appIdByPath = false;

            // The session cookie is the sid cookie or, failing that, the SaaS_API cookie copied
            // under the sid name. With neither, a new sid cookie with a null key is created and
            // flagged as new.
            var authCookie = ContextConverter.Convert(SecurityHelper.GetSidCookie(httpContext.Convert())) ?? GetSidCookieFromMobileCookie(httpContext.Request.Cookies);
            var newAuthCookie = (authCookie == null);

            //did not get a session cookie
            if (newAuthCookie)
            {
                authCookie = SecurityHelper.CreateSidCookie(null, appPath).Convert();
            }
            else
            {
                // A parseable session key gives the tenant id directly. appIdByPath is then true
                // when the key has both a tenant id and a session id, and such a key is treated as
                // if the tenant had come from the URL. A value that does not parse is still passed
                // to SessionKey.GetTenantId.
                var sessionKey = SessionKey.Parse(authCookie.Value);

                if (sessionKey != null)
                {
                    tenantId = sessionKey.TenantID;
                    appIdByPath = !string.IsNullOrEmpty(sessionKey.TenantID) && !string.IsNullOrEmpty(sessionKey.SessionID);
                }
                else
                {
                    tenantId = SessionKey.GetTenantId(authCookie.Value);
                }
            }

            // This is the URL as the client requested it. It is used for tenant lookup and for the
            // CORS checks here and in EndRequest.
            Uri requestServerUrl = UrlResolver.GetClientRequestUrl(httpContext.Convert().Request);

            httpContext.Items["RequestURL"] = requestServerUrl;

            // These are case-sensitive prefix checks on "Basic " and "Bearer ", each with a
            // trailing space. A header such as "basic abc" counts as neither.
            string authHeader = httpContext.Request.Headers["Authorization"];
            bool authHeaderIsBasic = false;
            bool authHeaderIsBearer = false;
            if (!string.IsNullOrEmpty(authHeader))
            {
                authHeaderIsBasic = authHeader.StartsWith("Basic ");
                authHeaderIsBearer = authHeader.StartsWith("Bearer ");
            }

            // URLs matching an AuthorizeExclusions fragment never try header authentication here,
            // and DoAuth also passes them without checks.
            bool isSkipAuthorization = Global.ConfigEditor.SecurityControllerConfiguration.AuthorizeExclusions.Any(
                su => (httpContext.Request.Path.IndexOf(su, StringComparison.CurrentCultureIgnoreCase) > -1));

            bool UseBasicAuthentication = authHeaderIsBasic && !isSkipAuthorization;
            bool UseBearerAuthentication = authHeaderIsBearer && !isSkipAuthorization;

            var corsOrigin = httpContext.Request.Headers.GetValues("Origin")?.FirstOrDefault();
            // A cross-origin preflight that IsOriginAllowed accepts is one more case that allows
            // the tenant to be looked up from the URL.
            var isCorsOptions = httpContext.Request.HttpMethod == HttpMethod.Options.Method &&
            !String.IsNullOrEmpty(corsOrigin) && !corsOrigin.Equals(requestServerUrl.Authority) && IsOriginAllowed(requestServerUrl.Authority, corsOrigin);

            //if appId is empty and it is one of these then we can calculate it ourselves based on the URL
            if (string.IsNullOrEmpty(tenantId) && (isAuthorizedRequest || isLogin || UseBasicAuthentication || UseBearerAuthentication || isCorsOptions))
            {
                // The URL lookup runs only when the cookie gave no tenant and the request needs
                // one. A non-empty result counts as a tenant found by path.
                tenantId = Management.ManagementInstance.GetId(requestServerUrl);//STS-4477
                appIdByPath = !string.IsNullOrEmpty(tenantId);
            }
            //To requireTenantIdInURL in web.config set to True and make true WindowsAuthentication 
            //user may enter to Application by AD login. 
            //if use DC on the same machine - url pathBase will be different then in configuration and appIdByPath will be false 
            //isserved by Control Center. Control center does not know settings and assume setting 'false' and return
            //cookie. So if request comes from that URL (which is wrong URL for windowsAuthentication) security pass over
            //this exception and shows not working Application.
            else if (!string.IsNullOrEmpty(tenantId) && !appIdByPath)
            {
                appIdByPath =
                    (String.Compare(requestServerUrl.Host, tenantId, true) == 0) ||
                    (requestServerUrl.Segments.Length > 1 && String.Compare(requestServerUrl.Host + "/" + requestServerUrl.Segments[1].TrimEnd('/'), tenantId, true) == 0) ? true :
                    (requestServerUrl.Segments.Length > 1 && String.Compare(requestServerUrl.Host + "/" + requestServerUrl.Segments[1], tenantId, true) == 0);
            }
            // see SaaS config "RequireTenantIdInURL" they said: Controls if subsequent requests for an application require the subdomain to be in the URL.
            // Not specifying this for a SaaS environment will allow access via hard to link cookies
            // as well as the employees URL for DC(s)

            bool IsTenantIdRequired = !GlobalSettings.RequireTenantIdInURL && !appIdByPath;

            // IsTenantIdRequired is true only when RequireTenantIdInURL is off and the tenant was
            // not found by path; while it is true, the sid cookie is neither removed from nor
            // queued into the response. A successful Basic login replaces the request's session
            // cookie and forces the request through authorization.
            if (UseBasicAuthentication)
            {
                //do basic authentication
                var basicAuthCookie = AuthenticateWithBasicAuth(httpContext, tenantId, appPath)?.Convert();
                if (basicAuthCookie != null)
                {
                    authCookie = basicAuthCookie;
                    isAuthorizedRequest = true;
                    newAuthCookie = true;

                    //when user credential is verified in Basic authentication, remove the cookies and set a new fresh one
                    if (!IsTenantIdRequired)
                    {
                        var cookies = httpContext.Items["_SEND_COOKIES_"] as List<HttpCookie>;
                        DataLayer.CookieController.RemoveCookie(cookies.Convert(), ContextConst.SidCookie);
                    }
                }
            }

            // A valid bearer token gives a sid cookie for its session, and setting
            // IsTenantIdRequired keeps that cookie out of the response queue. In this method it
            // serves only this request's authorization.
            if (UseBearerAuthentication)
            {
                //do bearer authentication
                var cookie = AuthenticateWithBearerAuth(httpContext, tenantId, appPath);
                if (cookie != null)
                {
                    authCookie = cookie;
                    isAuthorizedRequest = true;
                    newAuthCookie = true;
                    IsTenantIdRequired = true;
                }
            }
            // A new cookie, whether fresh or from Basic login, is queued so that EndRequest writes
            // it. The queue is converted to the DataLayer type, the cookie is added there, and the
            // converted list is appended back onto the Items list.
            if (newAuthCookie && !IsTenantIdRequired)
            {
                
                //need to emit cookie since it's been "used"
                List<DataLayer.HttpCookie> responseCookies = (httpContext.Items["_SEND_COOKIES_"] as List<HttpCookie>).Convert();
                var httpAuthCookie = authCookie.Convert();
                if (responseCookies != null)
                {
                    CookieController.AddCookie(responseCookies, httpAuthCookie);
                    (httpContext.Items["_SEND_COOKIES_"] as List<HttpCookie>).AddRange(responseCookies.Convert());
                }
            }

            // DoAuth, EndRequest and IsOriginAllowed read these values in the later stages.
            httpContext.Items[ContextConst.ApplicationId] = tenantId;
            httpContext.Items[ContextConst.AppIdByPath] = appIdByPath;

            // This applies only to a new cookie whose value cannot be parsed as a session key, for
            // example the fresh cookie created when the request had none.
            if (newAuthCookie && SessionKey.Parse(authCookie.Value) == null)
            {
                //this is a new cookie that is not using the SessionKey format
                authCookie.Value = SessionKey.DonotUseToSessionKeyString(tenantId);
            }

            // Login page should not require to have session - account service will check if login is allowed and session is not required.
            if (!isAuthorizedRequest)
            {
                return;
            }


            // If appId is not specified
            if (GlobalSettings.RequireTenantIdInURL && !appIdByPath)
            {
                // If ASPX then redirect. Do not redirect if this is a request to a WebService
                if (url.IndexOf(".aspx/", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    string redirectPath = UrlResolver.ResolveUrl(httpContext.Convert().Request, "~/SaaSIntro.aspx");
                    httpContext.Response.Redirect(redirectPath, true);
                }
                else
                {
                    throw new ValidateSessionException(AuthenticationStatus.AppSelectionRequired,
                                                       S._E("Please use your subdomain when accessing the application, for example https://yourname.service.example."));
                }
            }
            else
            {
                // The request is logged only after AuthorizeRequest has returned without throwing.
                AuthorizeRequest(httpContext.ApplicationInstance, httpContext, url, isHtmlHelpCall, authCookie);
                RequestLoggingModule.LogRequest(httpContext);
            }
        }

        /// <summary>
        /// A null context is ignored. A request for an .asmx or .svc file gets a 403 when all of
        /// these hold: it names no op in the query or form, it does not ask for wsdl (or singleWsdl
        /// for .svc), its body counts as invalid, and it is not from localhost. A URL whose last
        /// segment has an extension is also refused when its parent folder ends in .asmx or .svc,
        /// as in /a.asmx/b.js.
        /// </summary>
        private static void AssertRequest(HttpContext context)
        {
            if (context == null)
            {
                return;
            }

            var uri = UrlResolver.GetClientRequestUrl(context.Convert().Request);
            string extension = System.IO.Path.GetExtension(uri.AbsolutePath);

            // The leading "?" is removed and the rest trimmed, so a query of "?wsdl" compares
            // equal to "wsdl".
            string query = uri.Query ?? "";

            if (query.Length > 0 && '?' == query[0])
            {
                query = query.Substring(1);
            }
            query = query.Trim();

            var isAsmx = String.Compare(extension, ".asmx", true) == 0;
            var isSvc = String.Compare(extension, ".svc", true) == 0;
            // Do not allow direct browse of ASMX or SVC files
            if (isAsmx || isSvc)
            {
                // if this is a request to a webservice WITHOUT an op, then
                if (String.IsNullOrWhiteSpace(context.Request.QueryString["op"] ?? context.Request.Form["op"]) &&
                    String.Compare(query, "wsdl", true) != 0  && !(isSvc && String.Compare(query, "singleWsdl", true) == 0)
                    )
                {
                    // RequestBodyInvalid is true for any method other than POST and for a POST
                    // with an empty body. A GET of /x.asmx from a remote host is therefore
                    // refused.
                    if (RequestBodyInvalid(context.Request) && !WebServiceHelper.IsLocalHost(uri.Host))
                    {
                        // Setting 403 in Items makes EndRequest restore the 403 and replace the
                        // body with its fixed text.
                        context.Items[ContextConst.ErrorStatusCode] = 403;
                        AppWebService.SendError(403, S._S("Browsing of ASMX files are prohibited."), context);
                        return;
                    }
                }
            }

            // A path with no extension in its last segment skips this check, so /a.asmx/Method is
            // not refused here.
            var parentFolderPath = String.IsNullOrEmpty(extension) ? null : System.IO.Path.GetDirectoryName(uri.AbsolutePath);
            bool hasParentFolder = !String.IsNullOrEmpty(parentFolderPath);
            if (hasParentFolder)
            {
                var parentFolderExtension = System.IO.Path.GetExtension(parentFolderPath);
                extension = parentFolderExtension;
                if (String.Compare(parentFolderExtension, ".asmx", true) == 0
                    || String.Compare(extension, ".svc", true) == 0)
                {
                    AppWebService.SendError(403, S._S("You do not have rights to complete the operation!"), null);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns true for every method other than POST, and for a POST whose body is empty.
        /// Transfer-Encoding must equal "chunked" in any letter case; a list value such as "gzip,
        /// chunked" is judged by ContentLength.
        /// </summary>
        private static bool RequestBodyInvalid(HttpRequest request)
        {
            if(request.HttpMethod != "POST")  return true;

            var transferEncodingChunked = request.Headers.Get("Transfer-Encoding")
                             ?.Equals("Chunked", StringComparison.OrdinalIgnoreCase)
                        ?? false;
            
            //Chunked encoding requests does not contain a content length header. The default value here of -1
            //indicates chunked encoding requests. For such requests, total bytes should be used.
            if(transferEncodingChunked) return request.TotalBytes == 0;
            else return request.ContentLength == 0;
        }

        /// <summary>
        /// Both a returned and a thrown ValidateSessionException count as failure. A cross-origin
        /// preflight from an allowed origin is completed without error. For reasons other than
        /// database revision, app not available and unknown error, a URL matching
        /// AuthorizeAllowPass has its failure ignored and a URL matching AuthorizeRedirectPage is
        /// redirected to the first matching page. Every other failure goes to HandleErrorResponse,
        /// which throws.
        /// </summary>
        private static void AuthorizeRequest(
            HttpApplication httpApp, HttpContext context, string url, bool isHTMLHelpContent, HttpCookie authCookie)
        {
            ValidateSessionException authException = null;
            try
            {
                authException = DoAuth(context, isHTMLHelpContent, authCookie);
            }
            catch (ValidateSessionException e)
            {
                var currentContext = ContextConverter.Convert(HttpContext.Current);
                // A thrown failure is logged at debug level only, and is then handled the same way
                // as a returned one.
                _logger.LogDebug(SubSystemID._98, LoggingContext.FromHttpContext(currentContext), e,
                    String.Format("Authentication failure when in AuthorizeRequest; reason is {0}.", e.ExceptionReason.ToString()));
                authException = e;
            }

            if (authException == null)
            {
                return;
            }
            string corsOrigin = context.Request.Headers.GetValues("Origin")?.FirstOrDefault();
            if (!String.IsNullOrEmpty(corsOrigin) && context.Request.HttpMethod == HttpMethod.Options.Method)
            {
                var appId = context.Items[ContextConst.ApplicationId] as string;
                var reqUri = context.Items["RequestURL"] as Uri;
                var rqAuth = (reqUri != null) ? reqUri.Scheme + "://" + reqUri.Authority : null;
                if (!String.IsNullOrEmpty(corsOrigin) && !String.IsNullOrEmpty(rqAuth) && (String.Compare(corsOrigin, rqAuth, true) != 0))
                {
                    // CORS options based request has session validation failure HEAT1-44448
                    var isOriginAllowed = IsOriginAllowed(appId, corsOrigin);
                    if (isOriginAllowed)
                    {
                        // CompleteRequest jumps to EndRequest, which adds the CORS headers, so the
                        // browser gets a successful preflight even without a valid session.
                        httpApp.CompleteRequest();
                        return;
                    }
                }
            }
            bool exceptAuthRe = false;

            // Several exceptions mean we cannot use the redirect
            if (authException.ExceptionReason != AuthenticationStatus.IncompatibleDatabaseRevision
             && authException.ExceptionReason != AuthenticationStatus.AppNotAvailable
             && authException.ExceptionReason != AuthenticationStatus.UnknownError)
            {
                exceptAuthRe = Global.ConfigEditor.SecurityControllerConfiguration.AuthorizeAllowPass.Any(s => url.IndexOf(s, StringComparison.OrdinalIgnoreCase) > -1);

                foreach (var kvp in Global.ConfigEditor.SecurityControllerConfiguration.AuthorizeRedirectPage.Where(
                    kvp => url.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) > -1))
                {
                    // Response.Redirect with one argument ends the response, so a matching
                    // redirect page means HandleErrorResponse is never reached.
                    context.Response.Redirect(kvp.Value);
                    break;
                }
            }
            if (!exceptAuthRe)
            {
                HandleErrorResponse(httpApp, context, authException);
            }
        }

        /// <summary>
        /// Stores the failure message in Items under SessionAuthFailedReason and maps the reason to
        /// a status: 552 for incompatible database revision, 500 for unknown error, 553 for
        /// identity-server inactive timeout and 551 otherwise. It then expires the sid and
        /// session-active cookies and rethrows the exception.
        /// </summary>
        private static void HandleErrorResponse(
            HttpApplication httpApp, HttpContext context, ValidateSessionException authException)
        {
            var httpContext = ContextConverter.Convert(HttpContext.Current);
            var appPath = context.Items[ContextConst.ApplicationPath] as string;

            context.Items[ContextConst.SessionAuthFailedReason] = authException.Message;

            //SEC-177 when the authentication has erred it could have happened because we are switching tenants so blank the cookies out
            switch (authException.ExceptionReason)
            {
                case AuthenticationStatus.IncompatibleDatabaseRevision:
                    context.Response.StatusCode = IncompatibleVersionErrorCode;
                    break;
                case AuthenticationStatus.UnknownError:
                    context.Response.StatusCode = GeneralSessionErrorCode;
                    break;
                case DataLayer.Security.AuthenticationStatus.IdentityServerInactiveSessionTimeout:
                    context.Response.StatusCode = SecurityController.SessionTerminateErrorCode;
                    break;
                default:
                    context.Response.StatusCode = SecurityController.SessionErrorCode;
                    break;
            }

            //STS-95 - there was so much variation in how we handled the paths passed in, that we are normalizing it here.
            if (string.IsNullOrEmpty(appPath)) appPath = UrlResolver.ResolveUrl(httpContext.Request, "~/");
            // An expiry two days in the past makes the browser drop both cookies. They are added
            // straight to Response.Cookies, not to the _SEND_COOKIES_ queue.
            var sidCookie = SecurityHelper.CreateSidCookie(null, appPath, DateTime.Now.AddDays(-2)).Convert();
            var activeCookie = CookieController.CreateCookie(ContextConst.SessionActiveCookie, null, appPath, DateTime.Now.AddDays(-2)).Convert();
            context.Response.Cookies.Add(sidCookie);
            context.Response.Cookies.Add(activeCookie);

            throw authException;
        }

        /// <summary>
        /// Sets SessionContext object to be used in subsequent requests to obtain SessionInfo object.
        /// </summary>
        public static SessionContext SetSessionContextForRequest(HttpContext httpContext, SessionInfo si, bool isAuthorized = true)
        {
            
            // Takes the language and language pack from Items and forwards them to the
            // HttpContextBase overload.
            string language = httpContext.Items[ContextConst.SessionLanguageId] as string;
            string languagePack = httpContext.Items[ContextConst.SessionLanguagePack] as string;
            var httpContextBase = new HttpContextWrapper(httpContext);
            var result = SetSessionContextForRequest(httpContextBase, si, isAuthorized, language, languagePack);
             return result;
            
             }
        /// <summary>
        /// Builds a SessionContext from the session info and the language values in Items, copies
        /// it into Items, and then sets the language from the arguments, falling back to the
        /// configured defaults when they are empty. Only when isAuthorized is true does it mark the
        /// session valid and publish the context under SessionContext.
        /// </summary>
        public static SessionContext SetSessionContextForRequest(HttpContextBase httpContextBase, SessionInfo si, bool isAuthorized = true, string languageId = null, string languagePack = null)
                {
            var currentContext = httpContextBase.ApplicationInstance.Context;
            var contextAbstraction = currentContext.Convert();
            SessionContext sessionContext = new SessionContext(si, currentContext.Items[ContextConst.SessionLanguageId] as string,
                                                               currentContext.Items[ContextConst.SessionLanguagePack] as string,
                                                               contextAbstraction);
            SessionContext.CopyToDictionary(sessionContext, currentContext.Items);

            if (String.IsNullOrEmpty(languageId))
            {
                languageId = Localization.Infrastructure.LocalizationInstance.LanguageConfiguration.DefaultLanguage;
            }
            if (String.IsNullOrEmpty(languagePack))
            {
                languagePack = Localization.Infrastructure.LocalizationInstance.LanguageConfiguration.DefaultLanguagePack;
            }

            sessionContext.SetLanguage(languageId, languagePack);

            if (isAuthorized)
            {
                currentContext.Items[ContextConst.SessionValid] = true;
                currentContext.Items[ContextConst.SessionContext] = sessionContext;
            }

            return sessionContext;

        }

        /// <summary>
        /// Returns null when the request has no sid cookie, otherwise the result of
        /// SessionKey.Parse on its value, which is null for a value that is not a session key.
        /// </summary>
        public static SessionKey GetSessionKey(HttpContext context)
        {
            var cookie = CookieController.GetCookie(context.Convert().Request.Cookies, ContextConst.SidCookie).Convert();

            if (cookie == null)
            {
                return null;
            }

            return SessionKey.Parse(cookie.Value);
        }

        /// <summary>
        /// Returns null when the sid cookie is missing or empty; otherwise it calls the string
        /// overload with the cookie value.
        /// </summary>
        public static SessionContext CreateUnsafeSessionContext(HttpContext context)
        {
            HttpCookie cookie = SecurityHelper.GetSidCookie(context.Convert()).Convert();

            if (cookie == null || string.IsNullOrEmpty(cookie.Value))
            {
                return null;
            }

            return CreateUnsafeSessionContext(cookie.Value);

        }

        /// <summary>
        /// Wraps the session that GetUnsafeSession returns, or returns null when none is found.
        /// This path does not run the ValidateSession, role or CSRF checks that DoAuth applies.
        /// </summary>
        public static SessionContext CreateUnsafeSessionContext(string sessionKey)
        {
            var currentContext = ContextConverter.Convert(HttpContext.Current);
            var si = Management.ManagementInstance.GetUnsafeSession(sessionKey, true);
            var sessionContext = si == null ? null : new SessionContext(si, currentContext);

            return sessionContext;
        }

        /// <summary>
        /// Does authorization "round trip" to manager and returns the failure as ValidateSessionException, or null on success
        /// </summary>
        public static ValidateSessionException DoAuth(HttpContext context, bool isHTMLHelpContent, System.Web.HttpCookie authCookie=null)
        {
            // Identity-server browser mode skips every check and reports success.
            if (OwinStartupHelper.IsIdentityServerEnabled() && OwinStartupHelper.IsIdentityServerBrowserAuthEnabled(context.Convert())) return null;
            
            // When no tenant id was resolved, the "ConfigDB" tenant is used instead.
            string appId = context.Items[ContextConst.ApplicationId] as string;
            if (string.IsNullOrEmpty(appId))
            {
                appId = "ConfigDB"; // use for control center
            }

            var secController = Global.ConfigEditor.SecurityControllerConfiguration;
            var url = context.Request.Path;

            // Excluded URLs return success and set SkipAuthorization in Items. The match is a
            // substring test that follows current-culture case rules.
            var isSkipAuthorization = secController.AuthorizeExclusions.Any(
                su => (url.IndexOf(su, StringComparison.CurrentCultureIgnoreCase) > -1));

            context.Items[ContextConst.SkipAuthorization] = isSkipAuthorization;
            if (isSkipAuthorization)
            {
                return null;
            }

            // Anonymous login is requested only by the exact query value AnonymousRequest=yes.
            bool isAnonymousRequest = (context.Request.QueryString["AnonymousRequest"] == "yes");
            //STS-37 removing application specific cookie (SaaS_GateOne) fix
            HttpCookie authCookieLocal = authCookie ?? SecurityHelper.GetSidCookie(context.Convert()).Convert();
            var appHasUploadedFile = context.Request.Form[ContextConst.UploadTicket] != null;

            // Client Timezone
            var clientTZ = InitializeClientTimezoneName(context);

            // When a posted upload ticket yields a cookie, its session key is used instead of the
            // request's cookie.
            var auc = appHasUploadedFile ? GetAucFromUploadTicket(context) : null;
            if (auc != null)
            {
                authCookieLocal = auc;
            }

            TenantConfig tenantConfig = null;
            // Errors while loading the tenant configuration are swallowed and tenantConfig stays
            // null. That turns off anonymous login and the FedRamp expiry rule below.
            try
            {
                tenantConfig = Management.ManagementInstance.GetApplicationConfigurationById(appId);
            }
            catch
            {
            }

            if (tenantConfig != null)
            {
                if (isAnonymousRequest)
                {
                    context.Items[ContextConst.AnonymousLogin] = tenantConfig.AnonymousLoginID;
                }
                context.Items[ContextConst.IsMetaReadOnly] = tenantConfig.IsMetaReadOnly;
                context.Items[ContextConst.MetaReadOnlyExclusionList] = tenantConfig.MetaReadOnlyExclusionList;
                context.Items[ContextConst.AppSupportsAnonymous] = tenantConfig.AnonymousAccess;
            }

            // The cookie queue in the DataLayer type. Cookies added to it are later appended back
            // onto the Items list.
            var sendCookies = (context.Items["_SEND_COOKIES_"] as List<HttpCookie>).Convert();

            string authType = context.Items[ContextConst.AuthType] as string;
            bool authComplete = false;
            // Only when there is no parseable session key and DoNTLM set AuthType to
            // WindowsIntegrated is the domain user signed in, with the cookie queue passed along.
            // If that fails, the local cookie is cleared and, for anonymous requests, anonymous
            // login is tried. In both cases authComplete prevents the second anonymous attempt
            // below.
            if (authCookieLocal == null || SessionKey.Parse(authCookieLocal.Value) == null)
            {
                if (authType == "WindowsIntegrated")
                {
                    //basically CAC login...
                    HEAT.WebUI.Security.Session.AuthStatus status =
                        SessionController.AuthorizeDomainUser(context.Items[ContextConst.ExternalUser] as string, "Default", 0, clientTZ, context, sendCookies, context.Items[ContextConst.ApplicationPath] as string);
                    if (status == null || !status.Authorized)
                    {
                        authCookieLocal = null;
                        if (isAnonymousRequest)
                        {
                            AuthorizeAnonymousUser(context, tenantConfig, authCookieLocal);
                        }
                    }
                    authComplete = true;
                }
            }

            // Anonymous login is attempted here only outside Windows authentication.
            if (!authComplete && ( !Global.WindowsAuthentication) 
                && isAnonymousRequest)
            {
                AuthorizeAnonymousUser(context, tenantConfig, authCookieLocal);
            }
             
            // A parseable session key leads to validation on the server. Anything else ends in
            // LoginRequired, or in the help-page redirect at the bottom.
            if (authCookieLocal != null && SessionKey.Parse(authCookieLocal.Value) != null)
            {
                SessionKey sessionKey = SessionKey.Parse(authCookieLocal.Value);
                if (string.IsNullOrEmpty(appId))
                {
                    appId = sessionKey.TenantID;
                    context.Items[ContextConst.ApplicationId] = appId;
                }

                string key = authCookieLocal.Value;

                // The session timeout is renewed unless the URL contains a DoNotRefreshSession
                // fragment. Router calls ending in /DirectRouter/Index decide instead from the
                // actions and methods in their body.
                bool isResetSessionTimeout = url.EndsWith("/DirectRouter/Index") ?
                    ProlongateSessionForDirectAPICall(context) :
                    Global.ConfigEditor.SecurityControllerConfiguration.DoNotRefreshSession.All(
                        p => url.IndexOf(p, StringComparison.OrdinalIgnoreCase) <= -1
                        );
                SessionInfo si;
                string remoteAddress = null;

                try
                {
                    si = Management.ManagementInstance.ValidateSession(key, isResetSessionTimeout, remoteAddress);
                }
                catch (ValidateSessionException es)
                {
                    // Validation failures are returned, not thrown. Only reasons other than the
                    // three quiet ones (non-employee user, LDAP user not found, identity-server
                    // inactive timeout) are logged as warnings.
                    if (es.ExceptionReason != AuthenticationStatus.NonEmployeeIdentifiedUser
                     && es.ExceptionReason != AuthenticationStatus.LdapUserNotFound
                     && es.ExceptionReason != AuthenticationStatus.IdentityServerInactiveSessionTimeout)
                    {
                        // basically anything other than "silent" authentication should be logged. 
                        _logger.LogWarn(SubSystemID._98, LoggingContext.FromHttpContext(context.Convert()),
                        es, String.Format("Authentication failure in DoAuth when validating session; reason is {0}.", es.ExceptionReason));
                    }
                    return es;
                }
                catch (IncorrectDatabaseRevisionException e)
                {
                    _logger.LogError(SubSystemID._98, string.IsNullOrEmpty(e.TenantId) ?
                        LoggingContext.FromHttpContext(context.Convert()) :
                        LoggingContext.FromParameters(e.TenantId, HttpContext.Current.Items["SessionUserLogin"] as string, HttpContext.Current.Items["SessionRole"] as string),
                        e, String.Format("Incorrect database revision {0} in DoAuth; {1} is expected.", e.DatabaseRevision, e.ExpectedRevision));
                    // A database revision mismatch is logged as an error and returned as
                    // IncompatibleDatabaseRevision, which HandleErrorResponse maps to 552.
                    return new ValidateSessionException(AuthenticationStatus.IncompatibleDatabaseRevision, e);
                }
                // A session that belongs to another tenant than the one this request resolved is
                // rejected with LdapUserNotFound; the tenant ids are compared ignoring case.
                if (String.Compare(appId, si.TenantId, true) != 0)
                {
                    return new ValidateSessionException(AuthenticationStatus.LdapUserNotFound);
                }

                //our session has been updated! update the sid cookie.
                string sessionKeyString = si.GetSessionKey().ToString();
                // When validation produced a new key string, the local cookie takes the new value,
                // and a new sid cookie plus the session-active cookie with value "1" are queued.
                // The active cookie expires with the session key for FedRamp tenants or when
                // LogoutOnSessionExpiry is true; otherwise it is given no expiry.
                if (key != sessionKeyString)
                {
                    authCookieLocal.Value = sessionKeyString;
                    if (sendCookies != null)
                    {
                        string appPath = context.Items[ContextConst.ApplicationPath] as string ?? UrlResolver.ResolveUrl(context.Convert().Request, "~/");
                        var sidCoookie = SecurityHelper.CreateSidCookie(sessionKeyString, appPath);
                        DateTime? expires = (tenantConfig != null && tenantConfig.IsFedRamp) || AccountLockingController.LogoutOnSessionExpiry(new SessionContext(context.Convert()))
                            ? si.KeyInfo.Expiration
                            : (DateTime?)null;
                        sendCookies.Add(sidCoookie);
                        CookieController.UpdateCookie(sendCookies, ContextConst.SessionActiveCookie, SessionActiveCookie_Active, appPath, expires);
                        (context.Items["_SEND_COOKIES_"] as List<HttpCookie>).AddRange(sendCookies.Convert());

                    }
                }

                // The session context is published before the role and CSRF checks, so it is in
                // Items even when those checks fail.
                SetSessionContextForRequest(context, si, true);
                //simple validation to inform caller that role wasn't assigned
                if (
                    !secController.AuthorizeAllowPass.Any(
                        strUrl => context.Request.Path.IndexOf(strUrl, StringComparison.OrdinalIgnoreCase) >= 0)
                    &&
                    !secController.AuthorizeAllowNoRole.Any(
                        strUrl => context.Request.Path.IndexOf(strUrl, StringComparison.OrdinalIgnoreCase) >= 0)
                    && String.IsNullOrEmpty(si.KeyInfo.Role)
                    && si.LoginId != "InternalServices")
                {
                    return new ValidateSessionException(AuthenticationStatus.RoleNoLongerAssigned,
                                                        S._E("Role not assigned."));
                }
                // SkipAuthorization tells ASP.NET URL authorization to bypass this request,
                // because the session has already been checked here.
                context.SkipAuthorization = true;


                //CSRF checks
                if (!secController.DisableCsrfValidation.Any(p => url.IndexOf(p, StringComparison.OrdinalIgnoreCase) > -1))
                {
                    var renewalTokenCookie = CookieController.GetCookie(context.Convert().Request.Cookies, ContextConst.RenewalCsrfTokenCookie);
                    if (renewalTokenCookie != null)
                        context.Items[ContextConst.RenewalCsrfTokenCookie] = renewalTokenCookie.Value;

                    var csrfException = ValidateJsonCsrfToken(context, si);
                    // Under Windows authentication, a valid upload to UploadAttachmentHandler.ashx
                    // clears AuthorizeRequest in Items. DoNTLM then returns at once in
                    // PostAuthenticateRequest.
                    if (Global.WindowsAuthentication && csrfException == null && appHasUploadedFile
                        && url.Contains("/SelfService/handlers/UploadAttachmentHandler.ashx"))
                    {
                        context.Items[ContextConst.AuthorizeRequest] = false;
                    }
                    return csrfException;
                }
                return null;
            }

            // Without a usable session key, ordinary requests get LoginRequired. Help pages
            // instead clear the response and redirect to Default.aspx under the application path,
            // which ends the response.
            if (isHTMLHelpContent == false)
            {
                var ex = new ValidateSessionException(AuthenticationStatus.LoginRequired);
                _logger.LogDebug(SubSystemID._98, LoggingContext.FromHttpContext(context.Convert()),
                new Exception("Access denied; no authorization cookie"));
                return ex;
            }
            else
            {
                string appPath = context.Items[ContextConst.ApplicationPath] as string ?? UrlResolver.ResolveUrl(context.Convert().Request, "~/");
                context.Response.Clear();
                context.Response.Redirect(appPath + "Default.aspx");
                return null;
            }
        }

        /// <summary>
        /// Reads the router request to get each call's action and method. The body is used as a
        /// batch when it is a JSON array, or as one object otherwise; when form fields exist, the
        /// posted form is used instead. Each call becomes
        /// /DirectRouter/Index?action=A&amp;method=M, and the result is true when that text occurs
        /// inside no DoNotRefreshSession entry (for a batch, when this holds for at least one
        /// call). An entry of /DirectRouter/Index?action=Search&amp;method=Poll gives false for
        /// action Search, method Poll.
        /// </summary>
        private static bool ProlongateSessionForDirectAPICall(HttpContext context)
        {
            bool disableSessionRenewal = false;
            if (context.Request.Form.Count == 0)
            {
                var requestPayload = new StreamReader(context.Request.InputStream, new UTF8Encoding()).ReadToEnd();
                // Rewinding the input stream lets the router read the body again after this check.
                context.Request.InputStream.Position = 0;
                if (requestPayload.StartsWith("[") && requestPayload.EndsWith("]"))
                {
                    var directRequests = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DirectRequest>>(requestPayload);
                    foreach (var directRequest in directRequests)
                    {
                        var directApiUrl = string.Format("/DirectRouter/Index?action={0}&method={1}", directRequest.Action, directRequest.Method);
                        disableSessionRenewal = disableSessionRenewal || Global.ConfigEditor.SecurityControllerConfiguration.DoNotRefreshSession.All(
                                p => p.IndexOf(directApiUrl, StringComparison.OrdinalIgnoreCase) <= -1
                                );
                    }
                }
                else
                {
                    // An empty body deserializes to null, so the request is then built from the
                    // query string by GetDirectRequestForGet.
                    DirectRequest request = Newtonsoft.Json.JsonConvert.DeserializeObject<DirectRequest>(requestPayload) ?? DirectRequest.GetDirectRequestForGet(new HttpRequestWrapper(context.Request));
                    var directApiUrl = string.Format("/DirectRouter/Index?action={0}&method={1}", request.Action, request.Method);

                    disableSessionRenewal = Global.ConfigEditor.SecurityControllerConfiguration.DoNotRefreshSession.All(
                                p => p.IndexOf(directApiUrl, StringComparison.OrdinalIgnoreCase) <= -1
                                );
                }

            }
            else
            {
                DirectRequest request = DirectRequest.GetDirectRequestForPostForm(new HttpRequestWrapper(context.Request));
                var directApiUrl = string.Format("/DirectRouter/Index?action={0}&method={1}", request.Action, request.Method);
                disableSessionRenewal = Global.ConfigEditor.SecurityControllerConfiguration.DoNotRefreshSession.All(
                                p => p.IndexOf(directApiUrl, StringComparison.OrdinalIgnoreCase) <= -1
                                );
            }

            return disableSessionRenewal;
        }

        /// <summary>
        /// Copies a non-empty timezone cookie into Items and falls back to "Etc/UTC" when Items
        /// holds no value yet. It returns whatever Items then holds. The cookie is read from
        /// HttpContext.Current, not from the context argument.
        /// </summary>
        private static string InitializeClientTimezoneName(HttpContext context)
        {
            //getting value of session Timezone name from the cookie
            DataLayer.HttpCookie cookie = DataLayer.CookieController.GetCookie(ContextConverter.Convert(HttpContext.Current).Request.Cookies, ContextConst.SessionTimezoneName);
            if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
            {
                context.Items[ContextConst.SessionTimezoneName] = cookie.Value;
            }

            if (!context.Items.Contains(ContextConst.SessionTimezoneName))
            {
                context.Items.Add(ContextConst.SessionTimezoneName, "Etc/UTC");
            }

            return context.Items[ContextConst.SessionTimezoneName].ToString();
        }

        // authenticate users which allows anonymous login
        private static void AuthorizeAnonymousUser(HttpContext context, TenantConfig tenantConfig, HttpCookie auc)
        {
            // Nothing happens unless the tenant configuration exists, names an anonymous login id
            // and allows anonymous access. A failure from SessionController becomes UnknownError,
            // which AuthorizeRequest catches and HandleErrorResponse maps to 500.
            if (tenantConfig != null && tenantConfig.AnonymousLoginID != null && tenantConfig.AnonymousAccess)
            {
                var sendCookies = context.Items["_SEND_COOKIES_"] as List<HttpCookie>;
                try
                {
                    SessionController.AuthorizeAnonymousUser(tenantConfig, 0, context,
                                                                sendCookies.Convert(),
                                                                context.Items[ContextConst.ApplicationPath] as string);
                }
                catch (Exception e)
                {
                    throw new ValidateSessionException(AuthenticationStatus.UnknownError, e);
                }
            }
        }

        /// <summary>
        /// Tries to create auc cookie from upload ticket form field (where its value is delimited plus ticket generation date)
        /// </summary>
        private static HttpCookie GetAucFromUploadTicket(HttpContext context)
        {
            // The decrypted ticket is split on "|". The second-last field must occur in the
            // request path, compared ignoring case by current culture, and the last field must
            // parse as a time later than ten minutes ago and earlier than now. For a ticket
            // K|/x.ashx|T that passes, the result is a sid cookie on path "/" with value K: the
            // text before the path field, minus its separator.
            string ticket = context.Request.Form[ContextConst.UploadTicket];
            ticket = ticket.Decrypt();
            string[] splitTicket = ticket.Split('|');
            int ticketLength = splitTicket.Length;
            DateTime ticketTime;
            if (ticketLength > 2 && context.Request.Path.IndexOf(splitTicket[ticketLength - 2], StringComparison.CurrentCultureIgnoreCase) > -1
                && DateTime.TryParse(splitTicket[ticketLength - 1], out ticketTime))
            {
                var curTime = DateTime.Now;
                if (curTime > ticketTime && (curTime - ticketTime).TotalMinutes < 10)
                {
                    return SecurityHelper.CreateSidCookie(ticket.Substring(0, ticket.IndexOf(splitTicket[ticketLength - 2]) - 1), "/").Convert();
                }
            }

            return null;
        }



        private static ExceptionMessage CsrfMessage(string detailedMessage, HttpRequest request)
        {
            // The internal message holds the detail and raw URL for logging, while the user-facing
            // text stays fixed.
            string msg = string.Format("CSRF validation failed: {0} for request '{1}'.", detailedMessage, request.RawUrl);
            return new ExceptionMessage() { InternalMessage = msg, LocalizedMessage = "CSRF validation failed." };
        }

        // Get the csrf token value from the parameter
        private static ValidateSessionException ValidateJsonCsrfToken(HttpContext context, SessionInfo si)
        {
            // Suppress validation for Bearer authenticated requests (e.g. Desktop client), should remove
            // when moving to standards compliant implementation that rejects basic headers through options pattern.
            if (context.User?.Identity?.AuthenticationType == "Bearer")
            {
                return null;
            }

            // Returns null when the request passes, or an AntiForge exception. GET requests and
            // Bearer-authenticated users are not checked. Other methods must supply a token that
            // equals GetSessionCsrfTokenString for the session, either as sent or URL-encoded.
            // Methods outside POST, PUT, DELETE and PATCH skip the body lookup and can supply the
            // token only through the .ashx header path below.
            HttpRequest request = context.Request;
            string url = request.RawUrl.ToLowerInvariant();
            string contentType = request.Headers["Content-Type"];

            // default to mime type used by ajax clients posting form data.
            if (string.IsNullOrEmpty(contentType))
            {
                contentType = "application/x-www-form-urlencoded";
            }
            else
            {
                contentType = contentType.ToLowerInvariant();
            }

            string jsonCsrfString = null;
            if (request.RequestType.Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                //skip validation for the GET method
                return null;
            }

            if (new List<string> { "POST", "PUT", "DELETE", "PATCH" }.Contains(request.RequestType, StringComparer.OrdinalIgnoreCase))
            {
                // The whole body is parsed as a dictionary, and the finally block rewinds the
                // stream so the handler can still read it after a parse failure. The token is
                // looked up under _csrfToken, then _authToken, then the _csrfToken header; finding
                // none returns AntiForge at once. A token that is not a JSON string becomes null
                // and fails below.
                if (contentType.Contains("application/json"))
                {
                    //rewind stream after reading 
                    long pos = request.InputStream.Position;
                    Dictionary<string, object> jsonDictionary;
                    try
                    {
                        jsonDictionary = JsonObject.JsonToDictionary((new StreamReader(request.InputStream).ReadToEnd()));
                    }
                    catch
                    {
                        jsonDictionary = null;
                    }
                    finally
                    {
                        context.Request.InputStream.Position = pos;
                    }

                    object reqObject = null;
                    if ((jsonDictionary == null || !(jsonDictionary.TryGetValue(SessionCsrfTokenName, out reqObject) || jsonDictionary.TryGetValue(SessionCsrfTokenNameOld, out reqObject))))
                    {
                        if(request.Headers[SessionCsrfTokenName] != null)
                        {
                            reqObject = request.Headers[SessionCsrfTokenName]; 
                        }
                        if (reqObject == null)
                        {
                            return new ValidateSessionException(AuthenticationStatus.AntiForge,
                                                                CsrfMessage(string.Format(
                                                                    "No authentication token '{0}'",
                                                                    SessionCsrfTokenName), context.Request));
                        }

                    }

                    jsonCsrfString = reqObject as string;
                }
                else if (contentType.Contains("application/x-www-form-urlencoded") || contentType.Contains("multipart/form-data"))
                {
                    jsonCsrfString = request.Form[SessionCsrfTokenName];
                    if (string.IsNullOrEmpty(jsonCsrfString))
                    {
                        jsonCsrfString = request.Form[SessionCsrfTokenNameOld];
                    }
                    if (url.Contains("chartimage.ashx"))
                    {
                        return null;
                    }
                }
                else
                {
                    // With any other content type, such as SOAP XML, .asmx URLs are accepted
                    // without a token.
                    if(url.Contains(".asmx"))
                    {
                        return null;
                    }
                } 
            }

            // An .ashx request without a token so far may send it in the _csrfToken or _authToken
            // header. UploadAttachmentHandler.ashx may also pass it in the query string.
            if (string.IsNullOrEmpty(jsonCsrfString) && url.Contains(".ashx"))
            {
                //ashx request, post, etc... put it in the request headers then query string...
                jsonCsrfString = request.Headers[SessionCsrfTokenName];
                if (string.IsNullOrEmpty(jsonCsrfString))
                {
                    jsonCsrfString = request.Headers[SessionCsrfTokenNameOld];
                }
                if (string.IsNullOrEmpty(jsonCsrfString) && url.Contains("uploadattachmenthandler.ashx"))
                {
                    jsonCsrfString = request.QueryString[SessionCsrfTokenName]; //handles the case of file download
                }
                if (string.IsNullOrEmpty(jsonCsrfString) && url.Contains("uploadattachmenthandler.ashx"))
                {
                    jsonCsrfString = request.QueryString[SessionCsrfTokenNameOld]; //handles the case of file download
                }
            }

            // An empty string is not null, so an empty form token continues to the comparison
            // below and fails there.
            if (jsonCsrfString == null)
            {
                return new ValidateSessionException(AuthenticationStatus.AntiForge,
                                   CsrfMessage(string.Format("Authentication token '{0}' is null", SessionCsrfTokenName), context.Request));
            }

            // A null session gives a null expected token. That never equals the non-null request
            // value or its encoding, so the check fails.
            var originalCsrfToken = (si == null) ? null : GetSessionCsrfTokenString(si);

            // Starting from IIS 8.0 Form[SessionCsrfTokenName] returns URLDecoded value.
            if (originalCsrfToken != jsonCsrfString && originalCsrfToken != context.Server.UrlEncode(jsonCsrfString))
            {
                // Either the raw or the URL-encoded request value must equal the session token
                // exactly, by ordinal case-sensitive comparison.
                return new ValidateSessionException(AuthenticationStatus.AntiForge,
                    CsrfMessage(string.Format("Authentication token '{0}' value '{1}' does not match session CSRF token '{2}'", SessionCsrfTokenName, jsonCsrfString, originalCsrfToken), context.Request));
            }
            try
            {
                // The JsonCsrfTokenValidated server variable records the pass for any code that
                // reads it; where server variables are read-only, the marker is skipped.
                request.ServerVariables["JsonCsrfTokenValidated"] = "yes";
            }
            catch (NotSupportedException)
            {
                // Mono's System.Web keeps the server variables read-only
            }
            return null;
        }

        /// <summary>
        /// Turns the session's static hash into a URL-friendly token the way base64url does:
        /// trailing "=" padding is dropped, "+" becomes "-" and "/" becomes "_". For example,
        /// ab+c/d== becomes ab-c_d.
        /// </summary>
        internal static string GetSessionCsrfTokenString(SessionInfo si)
        {
            StringBuilder sb = new System.Text.StringBuilder(si.GetStaticHash().TrimEnd('='));
            sb.Replace('+', '-');
            sb.Replace('/', '_');
            return sb.ToString();
        }

        /// <summary>
        /// False for a missing token or user id. Otherwise the token is checked against the tenant
        /// database, taken from the session context when one is given and else from
        /// TenantConnectionParams, which may first attach the tenant database.
        /// </summary>
        public static bool isAccessTokenValid(string accessToken, string userId, string tenantId, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(userId))
            {
                return false;
            }
            
            var pc = sessionContext != null ? ODB.GetConnectionParams(sessionContext)
                : TenantConnectionParams(tenantId);
            return DataLayer.Security.Password.PasswordPolicy.isAccessTokenValid(accessToken, userId, pc);
        }

        /// <summary>
        /// Same as the overload above, without a user id.
        /// </summary>
        public static bool isAccessTokenValid(
            string accessToken, string tenantId, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                return false;
            }

            var pc = sessionContext != null ? ODB.GetConnectionParams(sessionContext)
                : TenantConnectionParams(tenantId);
            return DataLayer.Security.Password.PasswordPolicy.isAccessTokenValid(accessToken, pc);  
        }

        /// <summary>The tenant database before sign-in: the attached one, else the tenant record's (as OneTimePasswordRequest), attached.</summary>
        internal static ConnectionParams TenantConnectionParams(string tenantId)
        {
            // The configuration service is asked only when no connection is attached for the
            // tenant and the id is non-empty. The attached parameters are then read back, so an
            // unknown tenant gives null.
            var tenantInfo = ODB.GetConnectionParams(tenantId) == null && !string.IsNullOrEmpty(tenantId) ? _configurationService.GetTenant(tenantId) : null;
            if (tenantInfo != null)
            {
                ODB.AttachDatabase(tenantId, new ConnectionParams()
                {
                    ConnectionString = tenantInfo.TenantRecord.DBConnectionString,
                    Provider = tenantInfo.TenantRecord.ProviderName,
                    UseServerTimeZone = tenantInfo.TenantRecord.UseServerTimeZone,
                    TenantId = tenantInfo.TenantRecord.TenantId
                }, false);
            }
            return ODB.GetConnectionParams(tenantId);
        }

        /// <summary>
        /// Returns TenantNotFound for an empty id or an unknown tenant, and TenantInMaintenance
        /// when maintenance mode is on. Both are checked in the tenant configuration and, when no
        /// connection is attached, again in the configuration service's tenant record. Fallback
        /// connection parameters are built here without attaching them, and the tenant's password
        /// hash algorithm is passed on to PasswordPolicy.
        /// </summary>
        public static OneTimePasswordRequestStatus OneTimePasswordRequest(
            string userName, string email, string tenantId, ISessionContext sessionContext)
        {
            if (String.IsNullOrEmpty(tenantId))
            {
                return OneTimePasswordRequestStatus.TenantNotFound;
            }

            var tenantConfig = Management.ManagementInstance.GetApplicationConfigurationById(tenantId);
            if (tenantConfig == null)
            {
                return OneTimePasswordRequestStatus.TenantNotFound;
            }
            if (tenantConfig.IsInMaintenanceMode)
            {
                return OneTimePasswordRequestStatus.TenantInMaintenance;
            }

            //generate a temp password and mail it to the user - implies that it didn't 
            //fail to log in as well
            var pc = (sessionContext != null) ? ODB.GetConnectionParams(sessionContext) : ODB.GetConnectionParams(tenantId);
            if (pc == null)
            {
                var tenantInfo = _configurationService.GetTenant(tenantId);
                if (tenantInfo == null)
                {
                    return OneTimePasswordRequestStatus.TenantNotFound;
                }
                if (tenantInfo.TenantRecord.IsInMaintenanceMode)
                {
                    return OneTimePasswordRequestStatus.TenantInMaintenance;
                }
                pc = new ConnectionParams()
                {
                    ConnectionString = tenantInfo.TenantRecord.DBConnectionString,
                    Provider = tenantInfo.TenantRecord.ProviderName,
                    UseServerTimeZone = tenantInfo.TenantRecord.UseServerTimeZone,
                    TenantId = tenantInfo.TenantRecord.TenantId
                };
            }
        
            return DataLayer.Security.Password.PasswordPolicy.OneTimePasswordRequest(sessionContext, userName, email, tenantId,
                PasswordField.GetPasswordHashAlgorithm(tenantConfig.PasswordHashAlgorithm), pc);
            }

        /// <summary>
        /// Maps each status to English text, passed through S._S unless localizeString is false.
        /// UserWasNotFound returns the same text as MinimumPasswordAgeErrorMessage.
        /// </summary>
        public static string OneTimePasswordRequestMessage(OneTimePasswordRequestStatus status, bool localizeString = true)
        {
            string result;
            switch (status)
            {
                case OneTimePasswordRequestStatus.Success:
                    result = "Check your email for further instructions";
                    break;

                case OneTimePasswordRequestStatus.NoPassword:
                    result = "User above doesn't have internal password to restore. Contact the system administrator to get help";
                    break;

                case OneTimePasswordRequestStatus.MultipleUsers:
                    result = "There is more than one user meet criteria above";
                    break;

                case OneTimePasswordRequestStatus.TenantInMaintenance:
                    result = "Tenant is in maintenance mode try later";
                    break;

                case OneTimePasswordRequestStatus.TenantNotFound:
                    result = "Tenant doesn't exist";
                    break;

                case OneTimePasswordRequestStatus.UserWasNotFound:
                    result = "Password Reset Process Failed. The username or password is incorrect. Please retype the details and try again.";
                    break;

                case OneTimePasswordRequestStatus.ForgotPasswordDisabled:
                    result = "'Forgot password' feature is disabled by administrator. Please, contact the system administrator to get help.";
                    break;

                case OneTimePasswordRequestStatus.UserInactive:
                    result = "User is not active";
                    break;

                case OneTimePasswordRequestStatus.PasswordLinkGenerationFailed:
                    result = "Unable to generate reset password link, please try after sometime.";
                    break;

                default:
                    result = "Operation hasn't been processed because of unknown failure";
                    break;
            }

            return localizeString ? S._S(result) : result;
        }

        /// <summary>
        /// Expired-password changes need no session; the configuration service receives the user,
        /// old and new passwords, the confirmation and the tenant.
        /// </summary>
        public static ChangePasswordResult ChangePasswordWithoutAuthentification(
            string userName, string oldPassword, string newPassword, string confirmPassword, string tenantId)
        {
            return _configurationService.ChangeExpiredPassword(userName, oldPassword, newPassword, confirmPassword, tenantId);
        }
        public static bool IsForgotPasswordAllowed(string tenantId)
        {
            return _configurationService.IsForgotPasswordAllowed(tenantId);
        }
        /// <summary>
        /// BadComplexity and PasswordHistoryRepeated open a tenant connection to read the password
        /// policy, and use generic text when no policy is found. BadComplexity asks the policy to
        /// describe what newPassword lacks. PasswordHistoryRepeated reports HistoryDepth, so a
        /// depth of 5 gives "at least 5 times".
        /// </summary>
        public static string ChangePasswordAndClearTempOneMessage(
            ChangePasswordAndClearTempOneResult result, string tenantId, string newPassword, bool localizeString = true)
        {
            string resultMessage;
            switch (result)
            {
                case ChangePasswordAndClearTempOneResult.Success:
                    resultMessage = "Success";
                    break;
                case ChangePasswordAndClearTempOneResult.DoNotMatch:
                    resultMessage = "Passwords do not match";
                    break;
                case ChangePasswordAndClearTempOneResult.EmptyPassword:
                    resultMessage = "Password can not be empty";
                    break;
                case ChangePasswordAndClearTempOneResult.WrongTempPassword:
                    resultMessage = "Temp password is wrong. Access denied";
                    break;
                case ChangePasswordAndClearTempOneResult.InvalidAccessToken:
                    resultMessage = "Invalid Access token specified.";
                    break;
                case ChangePasswordAndClearTempOneResult.BadComplexity:
                    PasswordPolicy pp;
                    using (DataLayer.Connection conn = new Connection(tenantId))
                    {
                        pp = PasswordPolicy.ReadFromDB(conn);
                    }
                    resultMessage = (pp != null) ?
                        pp.GetErrorMessage(newPassword) :
                        "Password complexity is incorrect. Unable to read password policy details.";
                    break;
                case ChangePasswordAndClearTempOneResult.PasswordHistoryRepeated:
                    PasswordPolicy pp1;
                    using (DataLayer.Connection conn = new Connection(tenantId))
                    {
                        pp1 = PasswordPolicy.ReadFromDB(conn);
                    }
                    resultMessage = (pp1 != null) ?
                        string.Format("Password is invalid: Password cannot be repeated for at least {0} times.", (pp1).HistoryDepth) :
                        "Password is invalid: Password cannot be repeated. Unable to read password policy details.";
                    break;
                default:
                    resultMessage = "Unknown Error";
                    break;
            }

            return (localizeString) ? S._S(resultMessage) : resultMessage;
        }

        [ObsoleteAttribute("Use GetTenantCofigUserAccessPolicyCacheKey.")]
        public static string GetTenantCofigCacheKey(string tenantId)
        {
            // Gives the string form of the key that GetTenantCofigurationCacheKey builds.
            return GetTenantCofigurationCacheKey(tenantId).ToString();
        }

        public static HeatCacheKey GetTenantCofigurationCacheKey(string tenantId)
        {
            return HeatCacheKeyFactory.GetTenantSettingsKey(tenantId, HeatCacheKeyFactory.TenantSettingsType.Config);
        }

        private static void DoNTLM(HttpContext context)
        {
            if ((bool)(context.Items[ContextConst.AuthorizeRequest] ?? false) == false)
            {
                return;
            }
            string url = context.Request.RawUrl;
            bool isAuth = context.User.Identity.IsAuthenticated;
            if (isAuth == false)
            {
                //special fix for breaking Visual Studios runtime debugger (js)
                if (url.IndexOf(".asmx/js") > -1)
                {
                    return;
                }

                context.Response.StatusCode = 401;
                context.Response.StatusDescription = "Unauthorized";
                // Response.End stops the request, so the lines below run only for authenticated
                // users.
                context.Response.End();
            }

            string Name = context.User.Identity.Name;
            string[] NtUserName = Name.Split('\\');

            context.Items[ContextConst.AuthType] = "WindowsIntegrated";
            context.Items[ContextConst.AuthDomain] = NtUserName[0];
            context.Items[ContextConst.AuthUser] = NtUserName[1];
            context.Items[ContextConst.ExternalUser] = Name;

            DoAuth(context, false);
        }




        public void Dispose()
        {
        }

        /// <summary>
        /// Decodes the Basic header as ASCII "user:password", split at the first colon so passwords
        /// may contain colons, logs the attempt with the user name, and signs in through
        /// SessionController.Authorize with timezone Etc/UTC into a local cookie list. It returns
        /// the sid cookie from that list. Bad base64, a header without a colon, or a failed sign-in
        /// is logged as a warning and gives null.
        /// </summary>
        private static DataLayer.HttpCookie AuthenticateWithBasicAuth(HttpContext context, string appId, string appPath)
        {
            string authHeader = context.Request.Headers["Authorization"];
            authHeader = authHeader.Substring("Basic ".Length);

            var cookies = new List<DataLayer.HttpCookie>();

            try
            {
                var credentials = Encoding.ASCII.GetString(Convert.FromBase64String(authHeader)).Split(new[] { ':' }, 2);

                _logger.LogInfo(SubSystemID._98, LoggingContext.FromParameters(appId, credentials[0], ""), new Exception(String.Format("Basic auth requested at {0} for {1}", appId, credentials[0])));

                SessionController.Authorize(
                                credentials[0],
                                credentials[1],
                                appId,
                                0,
                                "Etc/UTC",
                                context,
                                cookies,
                                appPath);

                return CookieController.GetCookie(cookies, ContextConst.SidCookie);
            }
            catch (Exception e)
            {
                _logger.LogWarn(SubSystemID._98, LoggingContext.FromParameters(appId, "", ""),
                    e, String.Format("Authentication failure for Basic Authentication: {0}.", e.ToString()));
            }

            return null;
        }

        /// <summary>
        /// Passes the full Authorization header to OIDCHelper for the tenant. On success it
        /// replaces context.User with the token's claims and returns a sid cookie for the token's
        /// session. ValidateJsonCsrfToken skips CSRF when that identity's authentication type is
        /// "Bearer". Failures are logged and give null.
        /// </summary>
        private static HttpCookie AuthenticateWithBearerAuth(HttpContext context, string appId, string appPath)
        {
            try
            {
                ClaimsPrincipal claimsUser;
                var sessionInfo = OIDCHelper.ValidateBearerToken(context.Request.Headers["Authorization"], appId, out claimsUser);
                if (sessionInfo != null)
                {
                    context.User = claimsUser;
                    return SecurityHelper.CreateSidCookie(sessionInfo.GetSessionKey().ToString(), appPath).Convert();
                }
            }
            catch(Exception e)
            {
                _logger.LogWarn(SubSystemID._98, LoggingContext.FromParameters(appId, "", ""),
                    e, String.Format("Authentication failure for Bearer Authentication: {0}.", e.ToString()));
            }

            return null;
        }


        public static HttpCookie GetSidCookieFromMobileCookie(System.Web.HttpCookieCollection coll)
        {

            // Returns null when the request has no SaaS_API cookie. Otherwise its value, domain
            // and path are copied into a cookie under the sid cookie name.
            System.Web.HttpCookie mobileCookie = CookieController.GetCookie(ContextConverter.Convert(HttpContext.Current).Request.Cookies, "SaaS_API").Convert();
            if (mobileCookie == null)
            {
                return null;
            }
            return new System.Web.HttpCookie(ContextConst.SidCookie, mobileCookie.Value)
            {
                Domain = mobileCookie.Domain,
                Path = mobileCookie.Path
            };
        }
        // Reads the tenant framing setting from cache, falling back to the configuration service
        private static bool GetFramingConfigurationUsingConfigService(string appId)
        {
            var key = new HeatCacheKey(HeatCacheItemType.OtherConfigValue, appId, new[] { "_FramingConfiguration" });
            // A cached value that is missing or does not parse as a bool causes a service call and
            // a cache insert with default settings. A cached false is used without calling the
            // service.
            if (!bool.TryParse(HeatCacheController.Cache.GetValue<object>(key)?.ToString(), out bool result))
            {
                result = _configurationService.GetFramingConfiguration(appId);
                HeatCacheController.Cache.Insert<object>(key, result, new HEAT.Cache.Configuration.DefaultCacheConfiguration());
            }

            return result;
        }
        private static bool IsFramingAllowed(HttpContext context)
        {
            // Localhost or SOAP requests for .asmx, .svc, .js or .css files can be framed. Other
            // requests fall through to the tenant checks below.
            if (
                //If request is from localhost then allow framing
                WebServiceHelper.IsLocalHost(UrlResolver.GetClientRequestUrl(context.Convert().Request).Host)
                //Alow framing for Soap calls - STS-4622
                || SecurityController.IsSoapCall(context)
            )
            {
                //additionally check for particular applications
                if (SecurityController.IsCallWithExtension(context, ExtensionsAllowedForFraming))
                {
                    return true;
                }
            }

            // For a resolved tenant, framing is allowed when the tenant's framing setting is on or
            // the URL is not listed in BlockFraming. Errors are logged and give false, and so does
            // an unresolved tenant.
            var appId = GetApplicationId();
            if (!String.IsNullOrEmpty(appId))
            {
                try
                {
                    var tenantConfigProvider = new Func<Ref<bool>>(
                        () =>
                        {
                            return new Ref<bool>(GetFramingConfigurationUsingConfigService(appId));
                        }
                        );
                    return SecurityAdministration.GetFramingConfiguration(appId, tenantConfigProvider) || SecurityController.IsFramingAllowedForRequest(context.Request);
                }
                catch (Exception e)
                {
                    //think this is expected when we are switching between tenants
                    _logger.LogError(SubSystemID._98, new LoggingContext(appId), e,
                        String.Format("Error retreiving FramingConfiguration for {0}.", appId));
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the tenant id for the current request by trying, in order, the sid cookie's
        /// session key, a lookup by client URL, the AppId user setting in the cookies, and
        /// Items[ApplicationId]. Each step runs only while the id is still empty, and the result
        /// can be null.
        /// </summary>
        public static string GetApplicationId()
        {
            var context = ContextConverter.Convert(HttpContext.Current);
            var _ownerHttpContext = HttpContext.Current;
            string appId = null;

            var sidCookie = SecurityHelper.GetSidCookie(context);

            if (String.IsNullOrEmpty(appId) && sidCookie != null)
            {
                var sessionKey = SessionKey.Parse(sidCookie.Value);
                if (sessionKey != null)
                {
                    appId = sessionKey.TenantID;
                }
            }

            if (string.IsNullOrEmpty(appId))
            {
                //this will route the request to the appropriate tenant regardless of it has been issued as SaaS subdomain url or not
                appId = Management.ManagementInstance.GetId(UrlResolver.GetClientRequestUrl(context.Request));
            }

            if (string.IsNullOrEmpty(appId))
            {
                //if it wasn't a "direct" request like this <server>/index.aspx then the id is resolced with the site (and webservices) from the cookie
                appId = AccountService.GetUserSettings(context.Request.Cookies, ContextConst.AppId);
            }
            if (string.IsNullOrEmpty(appId))
            {
                //use what the page that constructed this urlResource thinks
                appId = _ownerHttpContext.Items[ContextConst.ApplicationId] as string;
            }

            return appId;
        }

        public static bool IsSoapCall(HttpContext context)
        {
            // Any Content-Type that contains "text/xml", ignoring case, counts as SOAP; a missing
            // header gives false.
            return (context.Request.Headers["Content-Type"] ?? "").IndexOf("text/xml", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsCallWithExtension(HttpContext context, string[] extensions)
        {
            // Matches the URL path's extension exactly and case-sensitively against the list. A
            // path without an extension gives an empty string, which matches only an empty entry.
            return (Array.IndexOf(extensions, System.IO.Path.GetExtension(context.Request.Url.AbsolutePath)) >= 0);
        }

        /// <summary>
        /// False when the URL path, without its trailing slash, equals the application path plus a
        /// BlockFraming entry, ignoring case. With app path /SaaS/ and entry /Login.aspx,
        /// /saas/login.aspx is blocked but /SaaS/Login.aspx/x is not.
        /// </summary>
        public static bool IsFramingAllowedForRequest(HttpRequest request)
        {
            string[] blocksFrames = Global.ConfigEditor.SecurityControllerConfiguration.BlockFraming;

            string appPath = request.ApplicationPath.TrimEnd('/');
            string url = request.Url.AbsolutePath.TrimEnd('/');

            return !blocksFrames.Select(s => appPath + s).Any(s => string.Equals(url, s, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks to see if the user needs to have their EULA accepted
        /// </summary>
        public static void CheckForEulaAcceptance(HttpContext context, string loginPath)
        {
            // Only sessions allowed to run the admin tool are checked. When their tenant requires
            // EULA acceptance, the response redirects to loginPath, which ends it.
            string appId = (string)context.Items[ContextConst.ApplicationId];
            var httpContext = ContextConverter.Convert(HttpContext.Current);
            var currentRequest = new CurrentRequest(httpContext.Request);
            if (Authorization.CanRunAdminTool(currentRequest.SessionContext))
            {
                TenantConfig tenantConfig = Management.ManagementInstance.GetApplicationConfigurationById(appId);

                if (tenantConfig != null && tenantConfig.RequireEulaAcceptance == true)
                    context.Response.Redirect(loginPath);
            }
        }

        /// <summary>
        /// Checks for Minimum Password Age Condition - If the minimum password age condition not met the 
        /// display error message and ask to retype the details
        /// </summary>
        public static bool CheckForMinimumPasswordAgeCondition(string userName, string email, string tenantId, ISessionContext sessionContext)
        {
            // Makes the same tenant and maintenance checks as OneTimePasswordRequest but reports
            // them as exceptions with localized text. It then passes the user, the connection
            // parameters and the email to Authentication.CheckForMinimumPasswordAgeCondition.
            if (String.IsNullOrEmpty(tenantId))
            {
                throw new Exception(S._S("Tenant Not Found"));
            }

            var tenantConfig = Management.ManagementInstance.GetApplicationConfigurationById(tenantId);
            if (tenantConfig == null)
            {
                throw new Exception(S._S("Tenant Not Found"));
            }
            if (tenantConfig.IsInMaintenanceMode)
            {
                throw new Exception(S._S("Tenant In Maintenance"));
            }

            // get tenant DB connection parameters. session context not available in pre-login Forgot Password scenario
            var pc = (sessionContext != null) ? ODB.GetConnectionParams(sessionContext)
                : ODB.GetConnectionParams(tenantId);
            if (pc == null)
            {
                var tenantInfo = _configurationService.GetTenant(tenantId);
                if (tenantInfo == null)
                {
                    throw new Exception(S._S("Tenant Not Found"));
                }
                if (tenantInfo.TenantRecord.IsInMaintenanceMode)
                {
                    throw new Exception(S._S("Tenant In Maintenance"));
                }
                pc = new ConnectionParams()
                {
                    ConnectionString = tenantInfo.TenantRecord.DBConnectionString,
                    Provider = tenantInfo.TenantRecord.ProviderName,
                    UseServerTimeZone = tenantInfo.TenantRecord.UseServerTimeZone
                };
            }
            return Authentication.CheckForMinimumPasswordAgeCondition(userName, pc, email);
        }

        public static string MinimumPasswordAgeErrorMessage(bool localizeString = true)
        {
            //send common message and say user doesn't exists. Don't let malicious attempts to look for user exists.
            string result = "Password Reset Process Failed. The username or password is incorrect. Please retype the details and try again.";
            return localizeString ? S._S(result) : result;
        }

        public static bool IsOriginAllowed(string tenantId, string corsOrigin, HttpContext context = null)
        {
            if (string.IsNullOrEmpty(tenantId) && context != null)
            {
                tenantId = Management.ManagementInstance.GetId(UrlResolver.GetClientRequestUrl(context.Convert().Request));
            }
            var config = !string.IsNullOrEmpty(tenantId)
                            ? Management.ManagementInstance.GetConfiguration(tenantId)
                            : null;

            if (config == null || ((config.CorsUrls == null || config.CorsUrls.Length <= 0) && (config.AlternateUrls == null || config.AlternateUrls.Length <= 0)))

            {
                return false;
            }

            if (config.CorsUrls != null)
            {
                foreach (var url in config.CorsUrls)
                {
                    if (String.Compare(url, corsOrigin, true) == 0)
                    {
                        return true;
                    }
                }
            }

            if (config.AlternateUrls != null)
            {
                var uri = new UriBuilder(corsOrigin);
                foreach (var url in config.AlternateUrls)
                {
                    if (String.Compare(url, uri.Host, true) == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
