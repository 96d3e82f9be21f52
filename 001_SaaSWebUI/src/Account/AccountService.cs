/*
 * Manages sign-in state for the web UI across three stores: a per-request items dictionary, the
 * request's cookies and a list of cookies to send back. User preferences are kept in one settings
 * cookie encoded as a URL query string, and each update rewrites the whole cookie. A tenant is
 * resolved from the context items, then from the session, then from the request's host matched
 * against the known tenants. InitializeLoginContext fills in the application path, server URL,
 * outgoing cookie list and by-URL flag that the later lookups read, so it is meant to run before
 * them. Logout ends the session, removes the SID cookie and returns the URL to redirect to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using DataLayer;
using CentralConfig.Contract;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;
using SaaS.WebUI.Services;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.Account
{
    public class AccountService : HEAT.WebUI.IAccountService
    {
        /// <summary>
        /// Context-items key for the outgoing cookie list: InitializeLoginContext creates the list
        /// and AssignRoleToCurrentSession puts the updated settings cookie into it.
        /// </summary>
        private const string SendCookiesItem = "_SEND_COOKIES_";
        private const string RequestUrlItem = "RequestURL";
        /// <summary>
        /// Keys inside the frame-login cookie, which uses the same query-string format as the
        /// settings cookie.
        /// </summary>
        private const string FrameSetting = "frame";
        private const string BackgroundSetting = "bg";

        /// <summary>
        /// The settings cookie expires this long after its latest update, so each write pushes the
        /// expiry forward.
        /// </summary>
        private static readonly TimeSpan UserSettingsLifetime = TimeSpan.FromDays(365);

        /// <summary>
        /// Returns null when there is no settings cookie, when it is empty, or when the key is
        /// missing. For a cookie value "a=1&amp;b=2", key "b" gives "2" and key "c" gives null.
        /// </summary>
        public static string GetUserSettings(IRequestCookieCollection cookies, string key)
        {
            var value = cookies?[ContextConst.UserSettingsCookie];
            return string.IsNullOrEmpty(value) ? null : ParseSettings(value)[key];
        }

        /// <summary>
        /// Does nothing when there is no outgoing list or the key is empty. An empty value is
        /// stored as an empty entry, and the key itself stays in the cookie.
        /// </summary>
        public static void UpdateUserSettings(string key, string value, List<DataLayer.HttpCookie> sendCookies, IRequestCookieCollection requestCookies = null, string appPath = null)
        {
            if (sendCookies == null || string.IsNullOrEmpty(key))
            {
                return;
            }

            // The cookie already queued for sending is read before the request's copy, so several
            // updates in one response build on each other and none is lost.
            var current = CookieController.GetCookie(sendCookies, ContextConst.UserSettingsCookie)?.Value ?? requestCookies?[ContextConst.UserSettingsCookie];
            var settings = ParseSettings(current);
            settings[key] = value;
            // The cookie is rewritten with every key it holds; its expiry is computed from local
            // time.
            CookieController.UpdateCookie(sendCookies, ContextConst.UserSettingsCookie, SerializeSettings(settings), appPath, DateTime.Now.Add(UserSettingsLifetime));
        }

        /// <summary>
        /// A tenant ID set directly in the context items wins over the session's application ID;
        /// the result is null when neither is present.
        /// </summary>
        public static string ResolveTenantId(IDictionary contextItems)
        {
            return contextItems?[ContextConst.ApplicationId] as string
                ?? (contextItems?[ContextConst.SessionContext] as ISessionContext)?.ApplicationID();
        }

        public static ISessionContext GetCurrentSessionContext(IDictionary contextItems)
        {
            return contextItems?[ContextConst.SessionContext] as ISessionContext;
        }

        /// <summary>
        /// Reads the SID cookie of the classic HttpContext. The result is null when there is no
        /// cookie or when ValidateSession returns nothing.
        /// </summary>
        public static ISessionContext CreateSessionFromSID(System.Web.HttpContext httpContext)
        {
            var sid = httpContext?.Request.Cookies[ContextConst.SidCookie]?.Value;
            if (string.IsNullOrEmpty(sid))
            {
                return null;
            }

            var sessionInfo = ManagementInstance.ValidateSession(sid, false, null);
            return sessionInfo == null ? null : new SessionContext(sessionInfo, httpContext.Convert());
        }

        /// <summary>
        /// The licence agreement is asked of users who can run the administration tool, where the tenant requires it
        /// and no DocuSign service takes it instead.
        /// </summary>
        public static bool IsEulaAcceptanceRequired(string tenantId, ISessionContext sessionContext)
        {
            if (!string.IsNullOrEmpty(System.Web.Configuration.WebConfigurationManager.AppSettings["DocuSignServiceURL"])
                || !DataLayer.Security.Authorization.CanRunAdminTool(sessionContext))
            {
                return false;
            }

            // A tenant with no configuration found counts as not requiring acceptance.
            var tenantConfig = ManagementInstance.GetApplicationConfigurationById(tenantId);
            return tenantConfig != null && tenantConfig.RequireEulaAcceptance;
        }

        /// <summary>
        /// Static entry point that takes the session from the context items; the instance overload
        /// below is given the session directly, and both share LogoutInternal.
        /// </summary>
        public static string Logout(IDictionary contextItems, List<DataLayer.HttpCookie> cookies, string appPath, bool keepRole)
        {
            return LogoutInternal(GetCurrentSessionContext(contextItems), cookies, appPath, keepRole);
        }

        public string Logout(ISessionContext sessionContext, List<DataLayer.HttpCookie> cookies, string appPath, bool keepRole)
        {
            return LogoutInternal(sessionContext, cookies, appPath, keepRole);
        }

        /// <summary>
        /// Order of steps: the server-side logout first, then the cookie changes, then the choice
        /// of redirect target. The external URL, when there is one, takes precedence over the
        /// application path.
        /// </summary>
        private static string LogoutInternal(ISessionContext sessionContext, List<DataLayer.HttpCookie> cookies, string appPath, bool keepRole)
        {
            string externalLogoutUrl = null;
            // Without a session ID there is no server-side logout, and only the cookies are
            // cleared.
            if (sessionContext != null && !string.IsNullOrEmpty(sessionContext.SessionId()))
            {
                // logon history, the farm's session record and the cached session go; after an SSO sign-in the
                // answer is the identity provider's logout URL, which the client is sent to
                externalLogoutUrl = Services.Session.Logout(sessionContext, true);
            }

            if (cookies != null)
            {
                CookieController.RemoveCookie(cookies, ContextConst.SidCookie);
                // Unless keepRole is set, the remembered role in the settings cookie is blanked to
                // an empty string; the other settings are kept.
                if (!keepRole)
                {
                    UpdateUserSettings(ContextConst.RoleName, string.Empty, cookies, null, appPath);
                }
            }

            if (!string.IsNullOrEmpty(externalLogoutUrl))
            {
                return externalLogoutUrl;
            }

            // An empty application path sends the client to the site root "/".
            return string.IsNullOrEmpty(appPath) ? "/" : appPath;
        }

        /// <summary>
        /// Explicit interface members forward to the static methods, so interface callers and
        /// static callers get the same behaviour.
        /// </summary>
        ISessionContext HEAT.WebUI.IAccountService.GetCurrentSessionContext(IDictionary contextItems)
        {
            return GetCurrentSessionContext(contextItems);
        }

        string HEAT.WebUI.IAccountService.Logout(IDictionary contextItems, List<DataLayer.HttpCookie> sendCookies, string appPath, bool keepRole)
        {
            return Logout(contextItems, sendCookies, appPath, keepRole);
        }

        /// <summary>
        /// Path first, because the server URL is built from it; each value already set in the
        /// context is kept.
        /// </summary>
        public void InitializeLoginContext(IDictionary contextItems, Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            if (contextItems == null)
            {
                return;
            }

            var appPath = ResolveApplicationPath(contextItems, httpContext);
            contextItems[ContextConst.ApplicationPath] = appPath;
            // The server URL is computed only once per context and only when there is a request to
            // compute it from.
            if (contextItems[ContextConst.ServerURL] == null && httpContext != null)
            {
                contextItems[ContextConst.ServerURL] = UrlResolver.ResolveServerUrl(httpContext.Request, appPath);
            }

            // The outgoing list is created once per context and holds System.Web cookies;
            // AssignRoleToCurrentSession converts it when it updates settings.
            if (contextItems[SendCookiesItem] == null)
            {
                contextItems[SendCookiesItem] = new List<System.Web.HttpCookie>();
            }

            var tenantByUrl = GetTenantIdByUrl(httpContext);
            var tenantId = contextItems[ContextConst.ApplicationId] as string;
            // With no tenant in the context, the tenant from the URL is taken (possibly null), and
            // the flag is true only when the URL matched a known tenant.
            if (string.IsNullOrEmpty(tenantId))
            {
                contextItems[ContextConst.ApplicationId] = tenantByUrl;
                contextItems[ContextConst.AppIdByPath] = tenantByUrl != null;
            }
            else if (!(contextItems[ContextConst.AppIdByPath] is bool))
            {
                // A tenant already in the context is compared with the URL's tenant only when the
                // flag has not been set yet. For example, "acme" against "ACME" gives true; an
                // existing bool flag is left as it is.
                contextItems[ContextConst.AppIdByPath] = string.Equals(tenantId, tenantByUrl, StringComparison.OrdinalIgnoreCase);
            }
        }

        public string ResolveTenantId(IDictionary contextItems, Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            var tenantId = ResolveTenantId(contextItems);
            return string.IsNullOrEmpty(tenantId) ? GetTenantIdByUrl(httpContext) : tenantId;
        }

        /// <summary>
        /// Fallback chain: the context's stored path, then "~/" resolved against the request, then
        /// "/".
        /// </summary>
        public string ResolveApplicationPath(IDictionary contextItems, Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            var appPath = contextItems?[ContextConst.ApplicationPath] as string;
            if (string.IsNullOrEmpty(appPath) && httpContext != null)
            {
                appPath = UrlResolver.ResolveUrl(httpContext.Request, "~/");
            }

            return string.IsNullOrEmpty(appPath) ? "/" : appPath;
        }

        public string GetApplicationUrl(IDictionary contextItems)
        {
            var serverUrl = contextItems?[ContextConst.ServerURL] as string;
            if (!string.IsNullOrEmpty(serverUrl))
            {
                return serverUrl;
            }

            var requestUrl = contextItems?[RequestUrlItem] as Uri;
            return requestUrl == null ? null : new Uri(requestUrl, contextItems[ContextConst.ApplicationPath] as string ?? "/").ToString();
        }

        /// <summary>
        /// The tenant of the signed-in session takes precedence over the tenant in the context
        /// items and the one from the URL.
        /// </summary>
        public string GetContextTenantId(IDictionary contextItems, Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            var tenantId = GetCurrentSessionContext(contextItems)?.ApplicationID();
            return string.IsNullOrEmpty(tenantId) ? ResolveTenantId(contextItems, httpContext) : tenantId;
        }

        /// <summary>
        /// The URL tenant comes first, then the AppId remembered in the settings cookie, then the
        /// ApplicationId item of the HTTP context. Each candidate must match a known tenant, and
        /// the tenant's name is returned as the list spells it.
        /// </summary>
        public string GetDefaultTenantId(IRequestCookieCollection requestCookies, Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            var tenantByUrl = GetTenantIdByUrl(httpContext);
            if (tenantByUrl != null)
            {
                return tenantByUrl;
            }

            var tenants = GetAllTenants();
            return FindTenant(tenants, GetUserSettings(requestCookies, ContextConst.AppId))
                ?? FindTenant(tenants, GetItem(httpContext, ContextConst.ApplicationId) as string);
        }

        /// <summary>
        /// True only when the flag set by InitializeLoginContext is true and the tenant in the
        /// context is still among the known tenants.
        /// </summary>
        public bool IsTenantIdResolvedByUrl(IDictionary contextItems, Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            if (!(contextItems?[ContextConst.AppIdByPath] as bool? ?? false))
            {
                return false;
            }

            return FindTenant(GetAllTenants(), contextItems[ContextConst.ApplicationId] as string) != null;
        }

        /// <summary>
        /// The URL is shared when the settings do not require a tenant ID in the URL and the tenant
        /// was not recognised from the URL.
        /// </summary>
        public bool IsUrlSharedByTenants(IDictionary contextItems, Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            return !GlobalSettings.RequireTenantIdInURL && !IsTenantIdResolvedByUrl(contextItems, httpContext);
        }

        /// <summary>
        /// Never returns null, so callers can enumerate the result without a check.
        /// </summary>
        public List<NameDisplayPair> GetAllTenants()
        {
            return ManagementInstance.GetAllApplicationNames() ?? new List<NameDisplayPair>();
        }

        /// <summary>
        /// Provider names are compared without regard to case; an empty name or tenant gives false.
        /// </summary>
        public bool TenantHasProvider(string tenantId, string providerName)
        {
            return !string.IsNullOrEmpty(providerName)
                && GetIdentityProviders(tenantId).Any(p => string.Equals(p.Key, providerName, StringComparison.OrdinalIgnoreCase));
        }

        public string GetDefaultProviderName(string tenantId)
        {
            // Takes the first provider whose flag is true; with none, the default pair's key is
            // returned, which is null.
            return GetIdentityProviders(tenantId).FirstOrDefault(p => p.Value).Key;
        }

        /// <summary>
        /// Order: the user name in the settings cookie, then the SessionUser context item, then the
        /// session's login ID.
        /// </summary>
        public string GetDefaultLoginId(IRequestCookieCollection requestCookies, IDictionary contextItems)
        {
            var loginId = GetUserSettings(requestCookies, ContextConst.UserName);
            if (!string.IsNullOrEmpty(loginId))
            {
                return loginId;
            }

            loginId = contextItems?[ContextConst.SessionUser] as string;
            return string.IsNullOrEmpty(loginId) ? GetCurrentSessionContext(contextItems)?.LoginID() : loginId;
        }

        /// <summary>
        /// On a shared URL the link is offered when any tenant allows it; otherwise only the
        /// resolved tenant's setting counts, and no tenant means false.
        /// </summary>
        public bool IsForgotPasswordAllowed(IDictionary contextItems, Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            if (IsUrlSharedByTenants(contextItems, httpContext))
            {
                return GetAllTenants().Any(t => SecurityController.IsForgotPasswordAllowed(t.Name));
            }

            var tenantId = ResolveTenantId(contextItems, httpContext);
            return !string.IsNullOrEmpty(tenantId) && SecurityController.IsForgotPasswordAllowed(tenantId);
        }

        /// <summary>
        /// Only the presence of a session token is checked, not its value.
        /// </summary>
        public bool IsAuthorized(IDictionary contextItems)
        {
            return contextItems?[ContextConst.SessionToken] != null;
        }

        public bool IsRoleApplied(IDictionary contextItems)
        {
            return !string.IsNullOrEmpty(contextItems?[ContextConst.SessionRole] as string);
        }

        /// <summary>
        /// The role must match one of the user's roles by exact, case-sensitive name.
        /// </summary>
        public bool CanRoleBeAssigned(IDictionary contextItems, string role)
        {
            return !string.IsNullOrEmpty(role) && IsAuthorized(contextItems) && GetUserRoles(contextItems).Any(r => r.Name == role);
        }

        /// <summary>
        /// Throws when there is no session or the session has no login ID; the role is then
        /// selected, and remembered in the settings cookie only on request.
        /// </summary>
        public void AssignRoleToCurrentSession(IDictionary contextItems, string role, Microsoft.AspNetCore.Http.HttpContext httpContext, bool rememberRole)
        {
            var sessionContext = GetCurrentSessionContext(contextItems);
            if (sessionContext == null || string.IsNullOrEmpty(sessionContext.LoginID()))
            {
                throw new InvalidOperationException(S._S("User session is not found!"));
            }

            var sendCookies = contextItems[SendCookiesItem] as List<System.Web.HttpCookie>;
            // True when a SID cookie is already queued for sending; SelectRole receives this as
            // its last argument.
            var preserveServerGeneratedCookies = sendCookies != null
                && sendCookies.Any(c => string.Equals(c.Name, ContextConst.SidCookie, StringComparison.OrdinalIgnoreCase));
            // When the converted context is null, the current classic HttpContext is used instead.
            SessionController.SelectRole(role, sessionContext, httpContext.Convert() ?? System.Web.HttpContext.Current, preserveServerGeneratedCookies);

            // Nothing is remembered when the outgoing list is missing, even if rememberRole is
            // set.
            if (rememberRole && sendCookies != null)
            {
                var appPath = ResolveApplicationPath(contextItems, httpContext);
                // Both settings are written to the converted list. The outgoing list's settings
                // cookie is then replaced: every entry with that name is removed before the
                // updated cookie is added, so one remains.
                var cookies = sendCookies.Convert();
                UpdateUserSettings(ContextConst.UserName, sessionContext.LoginID(), cookies, httpContext?.Request.Cookies, appPath);
                UpdateUserSettings(ContextConst.RoleName, role, cookies, httpContext?.Request.Cookies, appPath);
                sendCookies.RemoveAll(c => string.Equals(c.Name, ContextConst.UserSettingsCookie, StringComparison.OrdinalIgnoreCase));
                sendCookies.Add(CookieController.GetCookie(cookies, ContextConst.UserSettingsCookie).Convert());
            }
        }

        /// <summary>
        /// Returns an empty sequence, not null, when there is no session or login ID.
        /// </summary>
        public IEnumerable<RoleDataNameDisplayPair> GetUserRoles(IDictionary contextItems)
        {
            var sessionContext = GetCurrentSessionContext(contextItems);
            if (sessionContext == null || string.IsNullOrEmpty(sessionContext.LoginID()))
            {
                return Enumerable.Empty<RoleDataNameDisplayPair>();
            }

            return DataLayer.Security.Authorization.GetCurrentUserRolewithURL(sessionContext);
        }

        /// <summary>
        /// An empty frame clears the frame-login cookie and skips the referrer. Otherwise the frame
        /// and an optional background are stored together, and the referrer gets its own cookie
        /// only when one is given.
        /// </summary>
        public void SetupFrameLoginState(List<DataLayer.HttpCookie> sendCookies, string frame, string refererUrl, string background)
        {
            if (sendCookies == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(frame))
            {
                CookieController.ClearCookie(ContextConst.FrameLoginCookie, null, sendCookies);
                return;
            }

            var state = new NameValueCollection { { FrameSetting, frame } };
            if (!string.IsNullOrEmpty(background))
            {
                state[BackgroundSetting] = background;
            }

            CookieController.AddCookie(sendCookies, ContextConst.FrameLoginCookie, SerializeSettings(state));
            if (!string.IsNullOrEmpty(refererUrl))
            {
                CookieController.AddCookie(sendCookies, ContextConst.ReferrerUrlCookie, refererUrl);
            }
        }

        public bool IsFrameLogin(IRequestCookieCollection requestCookies, List<DataLayer.HttpCookie> sendCookies)
        {
            return !string.IsNullOrEmpty(GetFrameLoginState(requestCookies, sendCookies)[FrameSetting]);
        }

        public string GetStoredBackground(IRequestCookieCollection requestCookies, List<DataLayer.HttpCookie> sendCookies)
        {
            var background = GetFrameLoginState(requestCookies, sendCookies)[BackgroundSetting];
            return string.IsNullOrEmpty(background) ? null : background;
        }

        /// <summary>
        /// The cookie queued for sending wins over the request's cookie. A queued cookie whose
        /// expiry is set and already past (compared with UTC now) reads as empty state, and the
        /// request's copy is then not consulted.
        /// </summary>
        private static NameValueCollection GetFrameLoginState(IRequestCookieCollection requestCookies, List<DataLayer.HttpCookie> sendCookies)
        {
            var sent = CookieController.GetCookie(sendCookies, ContextConst.FrameLoginCookie);
            if (sent != null)
            {
                return sent.Expires != DateTime.MinValue && sent.Expires < DateTime.UtcNow ? new NameValueCollection() : ParseSettings(sent.Value);
            }

            return ParseSettings(requestCookies?[ContextConst.FrameLoginCookie]);
        }

        /// <summary>
        /// Empty for a missing tenant or a null answer from the configuration service; otherwise
        /// the pairs are copied into a list.
        /// </summary>
        private IEnumerable<KeyValuePair<string, bool>> GetIdentityProviders(string tenantId)
        {
            if (string.IsNullOrEmpty(tenantId))
            {
                return Enumerable.Empty<KeyValuePair<string, bool>>();
            }

            var providers = ServiceFactory.GetService<IConfigServiceAPI>().GetIdentityInitiatedProviderNames(tenantId);
            return providers == null
                ? Enumerable.Empty<KeyValuePair<string, bool>>()
                : providers.Select(p => new KeyValuePair<string, bool>(p.Key, p.Value)).ToList();
        }

        /// <summary>
        /// The ID derived from the client's request URL counts only when it matches a known tenant,
        /// and the tenant list's spelling is returned.
        /// </summary>
        private string GetTenantIdByUrl(Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            if (httpContext == null)
            {
                return null;
            }

            var hostTenant = ManagementInstance.GetId(UrlResolver.GetClientRequestUrl(httpContext.Request));
            return string.IsNullOrEmpty(hostTenant) ? null : FindTenant(GetAllTenants(), hostTenant);
        }

        /// <summary>
        /// Case-insensitive match that returns the list's spelling: "acme" against a list holding
        /// "ACME" gives "ACME". An empty ID or no match gives null.
        /// </summary>
        private static string FindTenant(IEnumerable<NameDisplayPair> tenants, string tenantId)
        {
            return string.IsNullOrEmpty(tenantId)
                ? null
                : tenants.FirstOrDefault(t => string.Equals(t.Name, tenantId, StringComparison.OrdinalIgnoreCase))?.Name;
        }

        /// <summary>
        /// Returns null when there is no context or the key is absent.
        /// </summary>
        private static object GetItem(Microsoft.AspNetCore.Http.HttpContext httpContext, string key)
        {
            object value = null;
            httpContext?.Items.TryGetValue(key, out value);
            return value;
        }

        private static NameValueCollection ParseSettings(string value)
        {
            return string.IsNullOrEmpty(value) ? new NameValueCollection() : HttpUtility.ParseQueryString(value);
        }

        /// <summary>
        /// Entries with a null key are dropped, null values are written as empty, and keys and
        /// values are URL-encoded, so {a: "x y"} becomes "a=x+y".
        /// </summary>
        private static string SerializeSettings(NameValueCollection settings)
        {
            return string.Join("&", settings.AllKeys.Where(k => k != null).Select(k => HttpUtility.UrlEncode(k) + "=" + HttpUtility.UrlEncode(settings[k] ?? string.Empty)));
        }
    }
}
