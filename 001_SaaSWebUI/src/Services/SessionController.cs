/*
 * Authenticates web users and builds their sessions. The public entry points cover passwords,
 * biometric tokens, API keys, external or SSO logins, anonymous tenants and domain users. Each
 * obtains a SessionInfo from ManagementInstance and then funnels into InitializeAuthData, or into
 * InitializeTempAuthData when the password is temporary. InitializeAuthData fills an AuthStatus,
 * assigns a default role when it can, queues session and CSRF cookies and records login history.
 * SelectRole later completes a role choice that was not made automatically, moving the license and
 * refreshing cookies or the identity-server role claim. Per-request state travels through
 * HttpContext.Items, and the cookie paths expect a List<System.Web.HttpCookie> to already be
 * stored there under "_SEND_COOKIES_".
 */
using DataLayer;
using DataLayer.Database.Results;
using DataLayer.Features;
using Microsoft.Web.Administration;
using SaaS.Shared;
using ServiceManager.Service.ProxyWrapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;
using HEAT.WebUI.Security.Session;
using Session = HEAT.WebUI.Security.Session;
using DataLayer.Security;
using DataLayer.Security.SecurityHistory;
using SaaS.WebUI.Account;
using System.Configuration;
using System.Collections.Specialized;
using System.IO;
using System.Net.Http;
using SaaS.WebUI.Management;
using ServiceManager.Logging;
using System.ServiceModel;
using static SaaS.WebUI.Licensing.License;
using AppServer;
using System.Web.Services.Protocols;
using System.Text;
using System.Timers;
using System.Web.SessionState;
using SaaS.WebUI.Forms;
using HEAT.BrandingSettings.BrandingSettings;
using System.Runtime.Remoting.Contexts;
using System.Security.Claims;
using SaaS.WebUI.Context;
using ContextConst = SaaS.WebUI.ContextConst;
using HttpCookie = DataLayer.HttpCookie;
using ServiceManager.Service.Common;
using CentralConfig.Contract;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// SessionController is keeping the information on logged application sessions.
    /// </summary>
    public static partial class SessionController
    {
        private const string BRADALINAdminPublicKey = "<RSAKeyValue><Modulus>PUBLIC_KEY_MODULUS_PLACEHOLDER</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Shared by every method in the class; authentication failures are written here as info or
        /// warning entries under the WebAuthentication subsystem.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        #region Public controller interface

        /// <summary>
        /// Authorize the user for specific application
        /// </summary>
        /// <param name="username">User name.</param>
        /// <param name="password">Password.</param>
        /// <param name="appId">Application Id</param>
        /// <param name="tzoffset">Login browser timezone offset</param>
        /// <param name="timezoneName">Browser timezone. Example: "America/New_York"</param>
        /// <param name="httpContext">Asp.Net http context</param>
        /// <param name="sendCookies">Container for send cookies</param>
        /// <param name="appPath">Web application path</param>
        public static HEAT.WebUI.Security.Session.AuthStatus Authorize(string username, string password, string appId, int tzoffset, string timezoneName,
       HttpContext httpContext, List<HttpCookie> sendCookies, string appPath)
        {
            // Receives the temporary-password flag, which this overload then discards.
            bool temppassword;
            // A null ssoAuthInfo sends AuthorizeInternal down the password path, and a null role
            // means InitializeAuthData assigns a role only when the session has none and the user
            // has exactly one.
            return AuthorizeInternal(username, password, appId, tzoffset, timezoneName, new HttpContextWrapper(httpContext), sendCookies, appPath, null, null, out temppassword,null);
        }

        /// <summary>
        /// Authorize the user for specific application
        /// </summary>
        /// <param name="username">User name.</param>
        /// <param name="password">Password.</param>
        /// <param name="appId">Application Id</param>
        /// <param name="tzoffset">Login browser timezone offset</param>
        /// <param name="timezoneName">Browser timezone. Example: "America/New_York"</param>
        /// <param name="httpContext">Asp.Net http context.</param>
        /// <param name="sendCookies">Container for send cookies</param>
        /// <param name="appPath">Web application path</param>
        public static HEAT.WebUI.Security.Session.AuthStatus Authorize(string username, string password, string appId, int tzoffset, string timezoneName,
            HttpContext httpContext, List<HttpCookie> sendCookies, string appPath, out bool tempPassword, string role)
        {
            // Same as the overload above, but the caller receives the temporary-password flag and
            // can name a preferred role, which InitializeAuthData uses when the user has several
            // roles.
            return AuthorizeInternal(username, password, appId, tzoffset, timezoneName, new HttpContextWrapper(httpContext), sendCookies, appPath, null, null, out tempPassword, role);
        }

        /// <summary>
        /// BRADALIN VER ONLY: Authorize the user for UI specific application
        /// </summary>
        /// <param name="username">User name.</param>
        /// <param name="password">Password.</param>
        /// <param name="appId">Application Id</param>
        /// <param name="tzoffset">Login browser timezone offset</param>
        /// <param name="timezoneName">Browser timezone. Example: "America/New_York"</param>
        /// <param name="httpContext">Asp.Net http context</param>
        /// <param name="sendCookies">Container for send cookies</param>
        /// <param name="appPath">Web application path</param>
        public static HEAT.WebUI.Security.Session.AuthStatus AuthorizeForUI(string username, string password, string appId,
            int tzoffset, string timezoneName, HttpContext httpContext, List<HttpCookie> sendCookies,
            string appPath, out bool tempPassword)
        {
            // While the tenant is in maintenance mode, every login except one hard-coded
            // administrator login is rejected with a MaintenanceMode status before any credential
            // check runs.
            if (ManagementInstance.GetConfiguration(appId).IsInMaintenanceMode) //BRADALIN VER ONLY
            {
                // The login name is compared ignoring case, so any capitalisation of the
                // administrator login passes.
                if (!string.Equals(username, "bradalin.admin", StringComparison.OrdinalIgnoreCase))
                    throw new ValidateSessionException(AuthenticationStatus.MaintenanceMode);
            }
            var httpContextBase = new HttpContextWrapper(httpContext);
            // The preferred role is resolved before authentication, from the URL "role" parameter
            // or else from the settings cookie, so that InitializeAuthData can pick it when the
            // user holds more than one role.
            var role = GetUserRole(username, httpContextBase);
            return AuthorizeInternal(username, password, appId, tzoffset, timezoneName, httpContextBase,
                sendCookies, appPath, null, null, out tempPassword, role);
        }

        /// <summary>
        /// BRADALIN VER ONLY: Authorize the user using biometric token for appropriate application
        /// </summary>
        /// <param name="username">User name.</param>
        /// <param name="bioMetricToken">Biometric token.</param>
        /// <param name="appId">Application Id</param>
        /// <param name="tzoffset">Login browser timezone offset</param>
        /// <param name="timezoneName">Browser timezone. Example: "America/New_York"</param>
        /// <param name="httpContext">Asp.Net http context</param>
        /// <param name="sendCookies">Container for send cookies</param>
        /// <param name="appPath">Web application path</param>
        public static HEAT.WebUI.Security.Session.AuthStatus AuthorizeWithBioMetric(string deviceId, string username, string bioMetricToken, string appId, int tzoffset, string timezoneName,
            HttpContext httpContext, List<HttpCookie> sendCookies, string appPath, out bool tempPassword)
        {
            // Same maintenance-mode gate as AuthorizeForUI: only the hard-coded administrator
            // login may continue while the tenant is in maintenance.
            if (ManagementInstance.GetConfiguration(appId).IsInMaintenanceMode)
            {
                if (!string.Equals(username, "bradalin.admin", StringComparison.OrdinalIgnoreCase))
                    throw new ValidateSessionException(AuthenticationStatus.MaintenanceMode);
            }
            var httpContextBase = new HttpContextWrapper(httpContext);
            var role = GetUserRole(username, httpContextBase);
            // The device id and biometric token replace the password; the role preference and
            // temporary-password handling work as in the password flow.
            return AuthorizeInternalWithBioMetric(deviceId, username, bioMetricToken, appId, tzoffset, timezoneName, httpContextBase,
                sendCookies, appPath, null, null, out tempPassword, role);
        }

        /// <summary>
        /// Shortcut method that tries to get roleName included in URL.
        /// </summary>
        /// <param name="context">A missing roleName will be assumed signifying
        /// the current role.</param>
        /// <returns>
        /// Returns true if roleName found in url, otherwise returns false.
        /// </returns>
        public static bool TryGetRoleFromUrl(HttpContextBase context, out string role)
        {
            // Request.Url.Query includes the leading '?', and HttpUtility.ParseQueryString drops
            // it before splitting the pairs.
            return TryGetRoleFromUrl(context.Request.Url.Query, out role);
        }

        /// <summary>
        /// Tries to get role name from query string.
        /// </summary>
        /// <param name="url">The query string.</param>
        /// <returns>Returns true and role name if url has role parameter, otherwise returns false. </returns>
        private static bool TryGetRoleFromUrl(string url, out string role)
        {
            // Example: "?role=Analyst&x=1" yields true with "Analyst"; "?x=1", "?role=" or an
            // empty query yields false with null.
            if (!string.IsNullOrEmpty(url))
            {
                NameValueCollection query = HttpUtility.ParseQueryString(url);
                role = query.Get("role");
                if (!string.IsNullOrEmpty(role))
                    return true;
            }

            // Also overwrites an empty string read from the query, so callers get null rather than
            // "" whenever false is returned.
            role = null;
            return false;
        }

        /// <summary>
        /// Authorizes the API key to get the session key.
        /// </summary>
        /// <param name="key">The API key.</param>
        /// <returns></returns>
        public static DataLayer.SessionInfo AuthorizeAPIKey(string key)
        {
            // Returns the SessionInfo exactly as the management service produces it; no cookies or
            // request items are set here.
            return ManagementInstance.AutheticateByAPIKey(key);
        }


        /// <summary>
        /// Authorizes the API key to get the session key.
        /// </summary>
        /// <param name="key">The API key.</param>
        /// <returns></returns>
        public static DataLayer.SessionInfo AuthorizeAPIKey(string key, string tenant, string loginId, string role)
        {
            // Delegates to the tenant-specific overload, which also receives the login id and role
            // to authenticate as.
            return ManagementInstance.AutheticateByAPIKey(key, tenant, loginId, role);
        }

        /// <summary>
        /// Authorizes the API key.
        /// </summary>
        /// <param name="key">The API key.</param>
        /// <param name="httpContext">The HTTP context.</param>
        /// <param name="sendCookies">The send cookies.</param>
        /// <param name="appPath">The application path.</param>
        /// <returns></returns>
        public static HEAT.WebUI.Security.Session.AuthStatus AuthorizeAPIKey(string key, HttpContext httpContext,
            List<HttpCookie> sendCookies, string appPath, string tenant = null, string loginId = null, string role = null)
        {
            try
            {
                // When no tenant is given, only the key is sent, and loginId and role are ignored
                // even if they were supplied.
                DataLayer.SessionInfo si = string.IsNullOrEmpty(tenant) ? ManagementInstance.AutheticateByAPIKey(key) :
                               ManagementInstance.AutheticateByAPIKey(key, tenant, loginId, role);
                var httpContextBase = new HttpContextWrapper(httpContext);
                // API-key sessions always start with offset 0 and "Etc/UTC", no SSO data and no
                // preferred role, so a role is assigned only if the user has exactly one.
                return InitializeAuthData(si, 0, "Etc/UTC", httpContextBase, sendCookies, appPath, null, null, null);
            }
            catch (FaultException ex)
            {
                // Empty wrongly parsed error message from database.
                if (ex.Message.Contains(AuthentificationUserDisabledException.IS_CURRENTLY_DISABLED))
                    AppWebService.SendError(403, " " + AuthentificationUserDisabledException.USER_IS_CURRENTLY_DISABLED, null);
                else
                    AppWebService.SendError(403, ex.Message, null);
            }
            catch (ValidateSessionException ex)
            {
                // Uses HttpContext.Current rather than the httpContext parameter to build the
                // logging context.
                var context = ContextConverter.Convert(System.Web.HttpContext.Current);
                // Logged at info level only, then rethrown unchanged so the caller still sees the
                // original authentication status.
                _logger.LogInfo(SubSystemID.WebAuthentication, LoggingContext.FromHttpContext(context), ex,
                    $"Authentication failure when authorizing API key; reason is {ex.ExceptionReason}.");
                throw;
            }
            catch (HEAT.Legacy.Authentication.Sso.SsoAuthRequiredException)
            {
                // The SSO-required signal passes through untouched instead of being turned into a
                // 403, so the caller can handle it.
                throw;
            }
            catch (SoapException ex)
            {
                // Example: a Detail holding exactly <Message>Locked</Message><Type>T</Type>
                // becomes SendError(403, "Locked", "T"); any other non-empty Detail is sent as its
                // whole inner text; an empty Detail falls back to ex.Message.
                if (ex.Detail != null && !string.IsNullOrEmpty(ex.Detail.InnerText))
                {
                    if (ex.Detail.ChildNodes.Count == 2 &&
                        ex.Detail.ChildNodes[0].Name == "Message" && ex.Detail.ChildNodes[1].Name == "Type")
                        AppWebService.SendError(403, ex.Detail.ChildNodes[0].InnerText, ex.Detail.ChildNodes[1].InnerText);
                    else
                        AppWebService.SendError(403, ex.Detail.InnerText, null);
                }
                else
                    AppWebService.SendError(403, ex.Message, null);
            }
            catch (Exception ex)
            {
                // Every other failure becomes a 403 carrying the exception's own message.
                AppWebService.SendError(403, ex.Message, null);
            }

            // Reached only through an error branch above whose SendError call returns normally.
            return null;
        }

        /// <summary>
        /// Authorizes an authenticated external user by username only;
        /// password not checked at this point.
        /// </summary>
        public static HEAT.WebUI.Security.Session.AuthStatus AuthorizeExternal(
            string username
            , string appId
            , int tzoffset
            , string timezoneName
            , HttpContextBase httpContext
            , List<HttpCookie> sendCookies
            , string appPath
            , HEAT.Legacy.Authentication.Sso.SsoLogin ssoAuthInfo
            , string ssoSessionIndex
            , string role)
        {
            // A role passed by the caller wins; otherwise the URL "role" parameter, then the
            // settings cookie, supplies one.
            role = role ?? GetUserRole(username, httpContext);
            bool tempPassword;
            // The password is always empty. When ssoAuthInfo is non-null, AuthorizeInternal
            // authenticates by user id without checking a password. When it is null, the empty
            // password goes down the password path.
            HEAT.WebUI.Security.Session.AuthStatus authStatus = AuthorizeInternal(
                username, string.Empty, appId, tzoffset, timezoneName
                , httpContext, sendCookies, appPath, ssoAuthInfo, ssoSessionIndex, out tempPassword
                , role);

            // If a role was assigned automatically, record the role selection in the history.
            if (authStatus.RoleAssigned)
            {
                // Builds the session context through HttpContext.Current, after InitializeAuthData
                // has set it for this request, so the history entry carries the new session.
                var request = new CurrentRequest(ContextConverter.Convert(HttpContext.Current).Request);
                DataLayer.Security.SecurityHistory.SecurityHistoryController.OnRoleSelected(role, request.SessionContext);
            }

            return authStatus;
        }

        /// <summary>
        /// Checks if anonymous login is possible and creates background session thread.
        /// </summary>
        /// <param name="tenantConfig">Tenant configuration.</param>
        /// <param name="tzoffset">Browser timezone offset.</param>
        /// <param name="httpContext">Asp.Net HTTP context.</param>
        /// <param name="sendCookies">Container for send cookies.</param>
        /// <param name="appPath">Web application path.</param>
        public static HEAT.WebUI.Security.Session.AuthStatus AuthorizeAnonymousUser( TenantConfig tenantConfig
                                                                , int tzoffset
                                                                , HttpContext httpContext
                                                                , List<HttpCookie> sendCookies
                                                                , string appPath)
        {
            // Both the login name and the application id come from the tenant configuration, not
            // from the request.
            string username = tenantConfig.AnonymousLoginID;
            string appId = tenantConfig.TenantUrl;
            // The timezone name is fixed to UTC while the offset still comes from the browser.
            string timezoneName = "Etc/UTC";

            // These checks only report errors; whether processing stops depends on SendError.
            if (string.IsNullOrEmpty(username))
            {
                AppWebService.SendError(403, S._S("Authorize: Username is empty!"), null);
            }
            if (string.IsNullOrEmpty(appId))
            {
                AppWebService.SendError(403, S._S("Authorize: Invalid Application!"), null);
            }
            SessionInfo si = null;
            try
            {
                var context = ContextConverter.Convert(httpContext);
                // A null session means anonymous login is not possible, and null is returned
                // without reporting any error.
                si = ManagementInstance.AuthenticateAnonymousUser(tenantConfig, new SessionContext(context));
                if (si == null)
                    return null;
            }
            catch (ValidateSessionException)
            {
                // Session-validation failures keep their status for the caller; all other failures
                // are reported as 500, not as the 403 used by the password paths.
                throw;
            }
            catch (Exception ex)
            {
                AppWebService.SendError(500, ex.Message, null);
                return null;
            }
            var httpContextBase = new HttpContextWrapper(httpContext);
            // No SSO data and no preferred role, so the anonymous user's single role is assigned
            // inside InitializeAuthData.
            return InitializeAuthData(si, tzoffset, timezoneName, httpContextBase, sendCookies, appPath, null, null, null);
        }

        /// <summary>
        /// Checks if domain login is possible
        /// </summary>
        /// <param name="username">User name.</param>
        /// <param name="appId">Application Id</param>
        /// <param name="tzoffset">Login browser timezone offset</param>
        /// <param name="timezoneName">Browser timezone. Example: "America/New_York"</param>
        /// <param name="httpContext">Asp.Net http context</param>
        /// <param name="sendCookies">Container for send cookies</param>
        /// <param name="appPath">Web application path</param>
        public static HEAT.WebUI.Security.Session.AuthStatus AuthorizeDomainUser(string username, string appId, int tzoffset, string timezoneName,
            HttpContext httpContext, List<HttpCookie> sendCookies, string appPath)
        {
            // Same input checks as the anonymous path: an empty username or application id is
            // reported as 403.
            if (string.IsNullOrEmpty(username)) { AppWebService.SendError(403, S._S("Authorize: Username is empty!"), null); }
            if (string.IsNullOrEmpty(appId)) { AppWebService.SendError(403, S._S("Authorize: Invalid Application!"), null); }
            SessionInfo si = null;
            try
            {
                var appRecord = ContextConverter.Convert(httpContext);
                // The domain user is authenticated by name alone, with no password.
                si = ManagementInstance.AuthenticateDomainUser(appId, username, new SessionContext(appRecord));
                // A null session ends the call with null and no error.
                if (si == null) return null;
            }
            catch (ValidateSessionException) { throw; }
            catch (Exception ex)
            {
                // Unexpected failures become 500, while ValidateSessionException is rethrown
                // above.
                AppWebService.SendError(500, ex.Message, null);
                return null;
            }
            var httpContextBase = new HttpContextWrapper(httpContext);
            // Uses the caller's timezone offset and name, with no SSO data and no preferred role.
            return InitializeAuthData(si, tzoffset, timezoneName, httpContextBase, sendCookies, appPath, null, null, null);
        }

        /// <summary>
        /// Mark that the user has selected a role.
        /// </summary>
        /// <param name="selectedRole">User selected role name</param>
        public static SessionStatus SelectRole(string selectedRole, ISessionContext sessionContext, HttpContext httpContext, bool preserveServerGeneratedCookies = false)
        {
            // The timer is written only by the last call before return, so a call that throws
            // leaves no timing entry.
            var taskCurSelectRole = new LogHelper.LogHelperBlockTimer(sessionContext, "Session:SelectRole");
            // A license is released only when another role is already active. Example: "Analyst"
            // active and "Admin" selected releases, then takes a license for "Admin". Selecting
            // the active role again skips the release but still takes a license.
            if (!string.IsNullOrEmpty(sessionContext.CurrentRole()) && sessionContext.CurrentRole() != selectedRole)
            {
                Licensing.License.Controller.ReleaseLicense(sessionContext);
            }
            Licensing.License.Controller.VerifyAndTakeLicense(selectedRole, sessionContext);
            var context = ContextConverter.Convert(HttpContext.Current);
            // The outgoing cookie list must already be in Items; the application path comes from
            // Items, or else is resolved from "~/".
            var sendCookieList = (List<System.Web.HttpCookie>)httpContext.Items["_SEND_COOKIES_"];
            var appPath = (string)httpContext.Items[ContextConst.ApplicationPath] ??
                          UrlResolver.ResolveUrl(context.Request, "~/");
            // Throws before any session or cookie change if the user does not hold the role.
            var selectedRoleRecord = EnsureRoleIsAvailable(selectedRole, sessionContext);
            var result = new SessionStatus
            {
                SessionKey = sessionContext.SessionKey()
            };

            // Identity-server browser authentication carries the role in a claim instead of a
            // cookie, so it takes the update branch below even without an SID cookie.
            var isAuthBrowser = HEAT.ServiceHelpers.Security.OwinStartupHelper.IsIdentityServerBrowserAuthEnabled(context);
            var httpCookies = ContextConverter.Convert(sendCookieList);
            // With preserveServerGeneratedCookies, the SID cookie is taken out of the cookies
            // already queued for this response; otherwise it is read from the incoming request.
            var httpCookie = preserveServerGeneratedCookies
                ? ContextConverter.Convert(DataLayer.CookieController.RemoveCookie(httpCookies, ContextConst.SidCookie))
                : ContextConverter.Convert(HEAT.ServiceHelpers.Security.SecurityHelper.GetSidCookie(context));
            if (httpCookie != null || isAuthBrowser)
            {
                // When login page 1st ajax call returns either no HttpCookie 
                // or no cookie expiration meaning we switched over to anonymous login,
                // it is now time to generate a new session key.
                var session = ManagementInstance.ValidateSession(sessionContext.SessionKey());
                // Changes the role on the validated server session. The session context is then
                // either updated in place, if it supports IChangeRoleSessionContext, or rebuilt
                // from the changed session.
                session.ChangeRole(selectedRoleRecord.Name, selectedRoleRecord.SelfServiceRole);
                IChangeRoleSessionContext changeRoleSessionContext = sessionContext as IChangeRoleSessionContext;
                if (changeRoleSessionContext != null)
                {
                    changeRoleSessionContext.ChangeRole(session.KeyInfo.Role);
                }
                else
                {
                    sessionContext = new SessionContext(session, context);
                }

                // Both values are read after ChangeRole, so the result carries the CSRF token and
                // session key of the session with the new role.
                result.SessionCsrfToken = SecurityController.GetSessionCsrfTokenString(session);
                result.SessionKey = session.GetSessionKey().ToString();

                // Update cookie value specific to IdentityServer when setting is enabled for the tenant
                if (isAuthBrowser)
                {
                    // Only the first "role" claim is removed before the new one is added, so the
                    // identity ends with exactly one only if it had at most one before.
                    var identity = (ClaimsIdentity) httpContext.GetOwinContext().Authentication.User.Identity;
                    var claim = identity.FindFirst("role");
                    if (claim != null)
                        identity.RemoveClaim(claim);
                    identity.AddClaim(new Claim("role", session.KeyInfo.Role));
                }
                else if (httpCookie != null) // update auth token cookie and related cookies set to plain-text strings
                {
                    // The SID cookie is rewritten with the application path and the session key as
                    // it stands after the role change.
                    httpCookie.Path = appPath;
                    httpCookie.Value = session.GetSessionKey().ToString();

                    var configClient = ServiceFactory.GetService<IConfigServiceAPI>();

                    var tenantConfig = GetTenantConfig(sessionContext.ApplicationID());
                    var cookieExpirationBasedOnSSO = new DateTime?();
                    // The session-active cookie gets the session expiration only for tenants
                    // flagged IsFedRamp or when account locking logs out on session expiry;
                    // otherwise its expiration stays null.
                    if ((tenantConfig?.IsFedRamp ?? false) || AccountLockingController.LogoutOnSessionExpiry(sessionContext))
                        cookieExpirationBasedOnSSO = session.KeyInfo.Expiration;

                    var cookie = ContextConverter.Convert(httpCookie);
                    // Queues the SID cookie, a CSRF renewal cookie with no expiration and the
                    // session-active cookie set to "1", then merges them into the response list.
                    DataLayer.CookieController.AddCookie(httpCookies, cookie);
                    DataLayer.CookieController.AddCookie(httpCookies, ContextConst.RenewalCsrfTokenCookie, SecurityController.GetSessionCsrfTokenString(session), appPath, new DateTime?());
                    DataLayer.CookieController.UpdateCookie(httpCookies, ContextConst.SessionActiveCookie, "1", appPath, cookieExpirationBasedOnSSO);
                    AddHttpCookies(sendCookieList, httpCookies);
                }
            }

            // for backward compatibility - if prefLoginName cookie exists, update it with role
            AccountService.UpdateUserSettings(ContextConst.RoleName, selectedRole, httpCookies, context.Request.Cookies, appPath);
            // Merged again because the settings update above may have added or changed cookies; on
            // the identity-server branch this is the only merge.
            AddHttpCookies(sendCookieList, httpCookies);

            // Reaching this point means the role was verified and licensed, so RoleAssigned is
            // always true in a returned result.
            result.RoleAssigned = true;
            result.ActiveRole = selectedRole;
            result.ActiveRoleDisplayName = selectedRoleRecord != null ? selectedRoleRecord.DisplayName : selectedRole;
            result.SessionStarted = DateTime.UtcNow;
            result.BuildVersion = ManagementUtils.GetBuildVersion();
            // The mobile-UI flag is taken from the role's EnableNewUI option.
            result.IsMobileUI = selectedRoleRecord.EnableNewUI;

            // Later code in the same request reads the active role from Items.
            httpContext.Items[ContextConst.SessionRole] = selectedRole;
            // Applies the employee's stored language only when the request carries no culture
            // cookie.
            SetEmployeeDefaultLanguage(new HttpContextWrapper(httpContext), sessionContext);
            DataLayer.Security.SecurityHistory.SecurityHistoryController.OnRoleSelected(selectedRole, sessionContext);
            taskCurSelectRole.EndTimingAndWriteLog();
            return result;
        }

        /// <summary>
        /// Ensures that selected role is allowed for user session.
        /// </summary>
        /// <param name="selectedRole">Name of selected role.</param>
        /// <param name="sessionContext">Current session context.</param>
        public static RoleDataNameDisplayPair EnsureRoleIsAvailable(string selectedRole, ISessionContext sessionContext)
        {
            // The roles are the ones assigned to the current user, each with its display name and
            // UI options.
            IEnumerable<RoleDataNameDisplayPair> roles = Authorization.GetCurrentUserRolewithURL(sessionContext);

            // In maintenance mode, everyone except the hard-coded administrator login gets an
            // empty role list, so the lookup below fails and throws.
            if (ManagementInstance.GetConfiguration(sessionContext.ApplicationID()).IsInMaintenanceMode) //BRADALIN VER ONLY
            {
                if (!string.Equals(sessionContext.LoginID(), "bradalin.admin", StringComparison.OrdinalIgnoreCase))
                    roles = new RoleDataNameDisplayPair[0];
            }

            // The match is exact and case-sensitive: "admin" does not select a role named "Admin".
            var selectedRoleRecord = roles.FirstOrDefault(role => role.Name == selectedRole);
            if (selectedRoleRecord == null)
                throw new Exception(S._S("User {0} selected a role {1} which is not assigned to that user", sessionContext.LoginID(), selectedRole));

            return selectedRoleRecord;
        }

        /// <summary>
        /// Builds a session context and application path from the given request and delegates to
        /// the overload that takes them.
        /// </summary>
        public static UserData GetUserDataInternal(HttpContext httpContext = null)
        {
            var context = ContextConverter.Convert(httpContext);
            var request = new CurrentRequest(context.Request);
            return GetUserDataInternal(new SessionContext(context), request.AppPath, httpContext);
        }

        /// <summary>
        /// Returns login status information for specified application for current session.
        /// </summary>
        public static SessionStatus GetSessionStatus()
        {
            var data = new SessionStatus();
            var request = new CurrentRequest(ContextConverter.Convert(HttpContext.Current)?.Request);
            // AppName falls back to "", while ConnectionName keeps null when the request has no
            // application id.
            data.AppName = request.ApplicationId ?? "";
            data.ConnectionName = request.ApplicationId;
            data.Authorized = request.IsAuthorized;
            data.RoleAssigned = request.AppRoleApplied;
            data.UserName = request.AppUser;
            data.ActiveRole = request.AppRole;
            data.IsSuperAdmin = SaaS.WebUI.AdminUI.Controllers.AppDesignCtrl.IsSuperAdmin(request.SessionContext);
            // The bitwise AND leaves the named perk bit only if it is set, so the comparison is
            // true exactly when that bit is present in the session perks.
            data.IsBRADALINAdmin = (request.SessionPerks & DataLayer.Security.LoginPerks.BRADALINAdmin) == DataLayer.Security.LoginPerks.BRADALINAdmin;
            data.BuildVersion = ManagementUtils.GetBuildVersion();
            RoleDataNameDisplayPair selectedRole = null;
            // Role-dependent data (CSRF token, role list, languages) is filled only once the user
            // is both authorized and holds a role.
            if (data.Authorized && data.RoleAssigned)
            {
                var session = DataLayer.SessionInfo.Get(data.AppName, request.SessionContext.SessionId());
                data.SessionCsrfToken = SecurityController.GetSessionCsrfTokenString(session);
                var roles = Authorization.GetCurrentUserRolewithURL(request.SessionContext);
                // HasMultipleRoles lets the client offer role switching; the active role's display
                // name is localized only when the role is found in the list.
                data.HasMultipleRoles = roles.Count > 1;
                selectedRole = roles.Find(r => r.Name == data.ActiveRole);
                if (selectedRole != null)
                {
                    data.ActiveRoleDisplayName = S._S(selectedRole.DisplayName);
                }
                IEnumerable<DataLayer.Localization.CultureRecord> cultures = LocalizationController.GetEnabledCultures(request.SessionContext);
                // Users whose role is not self-service do not see cultures marked
                // self-service-only.
                if (!request.SelfServiceRole)
                    cultures = cultures.Where(l => !l.SelfServiceOnly);
                data.AvailableLanguages = cultures
                    .Select(l => new NameDisplayPair { Name = l.CultureId, DisplayName = S._S(l.DisplayName) }).ToArray();
                // The connection is opened only for reading language packs and is disposed right
                // after; each pack row gives the name at index 0 and the display text at index 1.
                using (var conn = new Connection(request.SessionContext))
                {
                    var supportedLanguages = LocalizationController.GetSupportedLanguagePacks(conn, request.ApplicationId);
                    data.AvailableLanguagePacks = supportedLanguages
                        .Select(l => new NameDisplayPair { Name = l[0], DisplayName = S._S(l[1]) })
                        .ToArray();
                }
            }

            bool flag;
            // A missing or unparseable ImageManagerUseDB setting leaves the property at its
            // default.
            if (bool.TryParse(System.Web.Configuration.WebConfigurationManager.AppSettings["ImageManagerUseDB"], out flag))
            {
                data.ImageManagerUseDB = flag;
            }

            // IPCM keys are loaded whenever a session id exists, even when no role has been
            // selected yet.
            if (request.SessionContext.SessionId() != null)
            {
                var sessionInfo = DataLayer.SessionInfo.Select(request.SessionContext.ApplicationID(),
                    request.SessionContext.SessionId(), DataLayer.ODB.GetConnectionParams(request.SessionContext));
                if (sessionInfo != null)
                {
                    data.IPCMKey1 = sessionInfo.KeyInfo.IPCMKey1;
                    data.IPCMKey2 = sessionInfo.KeyInfo.IPCMKey2;
                }
            }

            data.IsOnPremise = AppLoaderConfig.OnPremiseView;
            // Each Items flag counts as false when it is absent or is not a bool.
            data.IsAnonymous = HttpContext.Current.Items[ContextConst.Anonymous] as bool? ?? false;
            data.IsMetaReadOnly = HttpContext.Current.Items[ContextConst.IsMetaReadOnly] as bool? ?? false;
            // The timezone name is an empty string when the request never stored one.
            data.TimezoneName = HttpContext.Current.Items.Contains(ContextConst.SessionTimezoneName)
                ? HttpContext.Current.Items[ContextConst.SessionTimezoneName].ToString()
                : string.Empty;
            return data;
        }

        /// <summary>
        /// Returns other information valid for login page to allow login as someone else on this machine.
        /// </summary>
        public static LoginInfo GetLoginInfo(string user, string appId, HttpContext httpContext)
        {
            // ByPath means the application id came from the URL path; it defaults to false.
            var isByPath = (bool?) httpContext.Items[ContextConst.AppIdByPath] ?? false;

            var context = ContextConverter.Convert(httpContext);
            // A user name saved in the settings cookie overrides the user argument.
            var preferedLogin = AccountService.GetUserSettings(context.Request.Cookies, ContextConst.UserName);
            if (!string.IsNullOrEmpty(preferedLogin))
            {
                user = preferedLogin;
            }
            var applicationsList = GetAllApplicationsList();
            // Compares appId, ignoring case, with the first element of each pair. Example:
            // "Tenant1" matches ["tenant1", "Tenant One"]; an unknown id is cleared to null and
            // ByPath is reset.
            if (!applicationsList.Cast<string[]>().Any(tenantPair => String.Compare(tenantPair[0], appId, true) == 0))
            {
                appId = null;
                isByPath = false;
            }

            // Windows login is never offered; the anonymous flags come from request Items.
            return new LoginInfo
            {
                Login = user,
                ApplicationId = appId,
                Applications = applicationsList,
                Windows = false,
                ByPath = isByPath,
                IsAnonimous = httpContext.Items[ContextConst.Anonymous] as bool? ?? false,
                AnonymousLogin = httpContext.Items[ContextConst.AnonymousLogin] as string
            };
        }

        /// <summary>
        /// Returns list of applications registered in system. It's used in choise of application in login page.
        /// </summary>
        public static System.Collections.ArrayList GetAllApplicationsList()
        {
            System.Collections.ArrayList applications = new System.Collections.ArrayList();

            // Get list of applications from the management server
            foreach (NameDisplayPair applicationInfo in ManagementInstance.GetAllApplicationNames())
            {
                // Each entry is a two-element string array, name then display name, and
                // GetLoginInfo relies on that layout.
                applications.Add(new[] { applicationInfo.Name, applicationInfo.DisplayName });
            }

            return applications;
        }

        #endregion Public controller interface

        #region Authorization

        /// <summary>
        /// BRADALIN VER ONLY:  Returns information on user logon attempt.
        /// </summary>
        /// <param name="username">User name.</param>
        /// <param name="password">Password.</param>
        /// <param name="appId">Application Id</param>
        /// <param name="tzoffset">Login browser timezone offset</param>
        /// <param name="timezoneName">Browser timezone. Example: "America/New_York"</param>
        /// <param name="httpContext">Asp.Net http context</param>
        /// <param name="sendCookies">Container for send cookies</param>
        /// <param name="appPath">Web application path</param>
        /// <param name="ssoAuthInfo">SSO provider specific login data collected through SAML ws-federation data or such.</param>
        /// <param name="ssoSessionIndex">Single Login will provide session index for the original authentication request</param>
        /// <returns>Status information structure.</returns>
        private static HEAT.WebUI.Security.Session.AuthStatus AuthorizeInternal(string username, string password, string appId, int tzoffset, string timezoneName,
   HttpContextBase httpContext, List<HttpCookie> sendCookies, string appPath, HEAT.Legacy.Authentication.Sso.SsoLogin ssoAuthInfo, string ssoSessionIndex, out bool tempPassword, string role)
        {
            // Whether an empty username or application id stops the method depends on SendError
            // returning or not.
            if (string.IsNullOrEmpty(username))
                AppWebService.SendError(S._S("Username is empty"));
            if (string.IsNullOrEmpty(appId)) { AppWebService.SendError(403, S._S("Authorize: Invalid Application!"), null); }
            // Works on the underlying HttpContext, reached through ApplicationInstance, converted
            // to the data layer's context type.
            var context = ContextConverter.Convert(GetHttpContextFromHttpContextBase(httpContext));

            // When ssoAuthInfo is null, the user is authenticated by password, and that call may
            // hand back SSO data through its out parameter. When it is not null, the login is
            // already proven externally and the user is authenticated by id alone.
            bool ssoAuth = ssoAuthInfo == null;
            SessionInfo si = null;
            try
            {
                if (ssoAuth)
                {
                    si = ManagementInstance.AuthenticateUser(appId, username, password, new SessionContext(context),
                        out ssoAuthInfo);
                }
                else
                {
                    si = ManagementInstance.AuthenticateUserById(appId, username, true, new SessionContext(context));
                    // A null session on the id path becomes AccessDenied. It is logged here at
                    // info level, then caught by the handler below, which logs it again at warning
                    // level and rethrows.
                    if (si == null)
                    {
                        var ex = new ValidateSessionException(AuthenticationStatus.AccessDenied);
                        _logger.LogInfo(SubSystemID.WebAuthentication, LoggingContext.FromHttpContext(context), ex,
                            $"Access denied in AuthorizeInternal for user {username}: no session key.");
                        throw ex;
                    }
                }
            }
            catch (FaultException ex)
            {
                // If authentication fails, then throw an exception.
                AppWebService.SendError(403, S._S(ex.Message), null);
            }
            catch (ValidateSessionException ex)
            {
                // These three statuses are expected login refusals and are logged at info level;
                // any other status is a warning. Both kinds are rethrown to the caller.
                if (ex.ExceptionReason == AuthenticationStatus.UserNotActive ||
                    ex.ExceptionReason == AuthenticationStatus.UserAlreadyLoggedIn ||
                    ex.ExceptionReason == AuthenticationStatus.UserAccountLocked)
                {
                    // Suppress Warn logging for these cases - they are expected login outcomes
                    // not errors, even if we don't let them continue with login.
                    _logger.LogInfo(SubSystemID.WebAuthentication, LoggingContext.FromHttpContext(context, username, role),
                        $"Authentication failure for user {username}: {ex.ExceptionReason}.");
                }
                else
                {
                    _logger.LogWarn(SubSystemID.WebAuthentication, LoggingContext.FromHttpContext(context, username, role), ex,
                        $"Authentication failure for user {username}: {ex.ExceptionReason}.");
                }
                throw;
            }
            catch (HEAT.Legacy.Authentication.Sso.SsoAuthRequiredException)
            {
                // The SSO-required signal is passed up untouched so the caller can start the
                // external login.
                throw;
            }
            catch (SoapException ex)
            {
                // Same Detail handling as AuthorizeAPIKey, except the message texts are localized
                // through S._S.
                if (ex.Detail != null && !string.IsNullOrEmpty(ex.Detail.InnerText))
                {
                    if (ex.Detail.ChildNodes.Count == 2 &&
                        ex.Detail.ChildNodes[0].Name == "Message" && ex.Detail.ChildNodes[1].Name == "Type")
                    {
                        AppWebService.SendError(403, S._S(ex.Detail.ChildNodes[0].InnerText),
                            ex.Detail.ChildNodes[1].InnerText);
                    }
                    else
                    {
                        AppWebService.SendError(403, S._S(ex.Detail.InnerText), null);
                    }
                }
                else
                {
                    AppWebService.SendError(403, S._S(ex.Message), null);
                }
            }
            catch (Exception ex)
            {
                // Any other failure becomes a localized 403 carrying the exception message.
                AppWebService.SendError(403, S._S(ex.Message), null);
            }

            {
                //Decouple temppassword initialization
                tempPassword = si.KeyInfo.IsTempPassword;

                // A temporary password gets a restricted session with no role assignment or login
                // history; any other login goes through full initialisation.
                if (!tempPassword)
                {
                    return InitializeAuthData(si, tzoffset, timezoneName, httpContext, sendCookies, appPath, ssoAuthInfo, ssoSessionIndex, role);
                }
                return InitializeTempAuthData(si, tzoffset, timezoneName, httpContext, sendCookies, appPath);
            }
        }

        /// <summary>
        /// Returns information on user logon attempt.
        /// </summary>
        /// <param name="username">User name.</param>
        /// <param name="appId">Application Id</param>
        /// <param name="tzoffset">Login browser timezone offset</param>
        /// <param name="timezoneName">Browser timezone. Example: "America/New_York"</param>
        /// <param name="httpContext">Asp.Net http context</param>
        /// <param name="sendCookies">Container for send cookies</param>
        /// <param name="appPath">Web application path</param>
        /// <param name="ssoAuthInfo">SSO provider specific login data collected through SAML ws-federation data or such.</param>
        /// <param name="ssoSessionIndex">Single Login will provide session index for the original authentication request</param>
        /// <returns>Status information structure.</returns>
        private static HEAT.WebUI.Security.Session.AuthStatus AuthorizeInternalWithBioMetric(string deviceId, string username, string bioMetricToken, string appId, int tzoffset, string timezoneName,
            HttpContextBase httpContext, List<HttpCookie> sendCookies, string appPath, HEAT.Legacy.Authentication.Sso.SsoLogin ssoAuthInfo, string ssoSessionIndex, out bool tempPassword, string role)
        {
            // Validation and error handling mirror AuthorizeInternal; only the authentication call
            // differs.
            if (string.IsNullOrEmpty(username))
                AppWebService.SendError(S._S("Username is empty"));
            if (string.IsNullOrEmpty(appId)) { AppWebService.SendError(403, S._S("Authorize: Invalid Application!"), null); }

            var context = ContextConverter.Convert(GetHttpContextFromHttpContextBase(httpContext));
            SessionInfo si = null;
            try
            {
                // ssoAuthInfo goes in as null by ref and may come back filled, and
                // InitializeAuthData then receives it and records it.
                si = ManagementInstance.AuthenticateBioMetricUser(appId, deviceId, username, bioMetricToken, new SessionContext(context),
                    ref ssoAuthInfo);
            }
            catch (FaultException ex)
            {
                // If authentication fails, then throw an exception.
                AppWebService.SendError(403, S._S(ex.Message), null);
            }
            catch (ValidateSessionException ex)
            {
                // Expected refusals are logged at info level, all other statuses as warnings, and
                // both are rethrown.
                if (ex.ExceptionReason == AuthenticationStatus.UserNotActive ||
                    ex.ExceptionReason == AuthenticationStatus.UserAlreadyLoggedIn ||
                    ex.ExceptionReason == AuthenticationStatus.UserAccountLocked)
                {
                    // Suppress Warn logging for these cases - they are expected login outcomes
                    // not errors, even if we don't let them continue with login.
                    _logger.LogInfo(SubSystemID.WebAuthentication, LoggingContext.FromHttpContext(context, username, role),
                        $"Authentication failure for user {username}: {ex.ExceptionReason}.");
                }
                else
                {
                    _logger.LogWarn(SubSystemID.WebAuthentication, LoggingContext.FromHttpContext(context, username, role), ex,
                        $"Authentication failure for user {username}: {ex.ExceptionReason}.");
                }
                throw;
            }
            catch (HEAT.Legacy.Authentication.Sso.SsoAuthRequiredException)
            {
                throw;
            }
            catch (SoapException ex)
            {
                if (ex.Detail != null && !string.IsNullOrEmpty(ex.Detail.InnerText))
                {
                    if (ex.Detail.ChildNodes.Count == 2 &&
                        ex.Detail.ChildNodes[0].Name == "Message" && ex.Detail.ChildNodes[1].Name == "Type")
                    {
                        AppWebService.SendError(403, S._S(ex.Detail.ChildNodes[0].InnerText),
                            ex.Detail.ChildNodes[1].InnerText);
                    }
                    else
                    {
                        AppWebService.SendError(403, S._S(ex.Detail.InnerText), null);
                    }
                }
                else
                {
                    AppWebService.SendError(403, S._S(ex.Message), null);
                }
            }
            catch (Exception ex)
            {
                AppWebService.SendError(403, S._S(ex.Message), null);
            }

            {
                // A temporary password gets the restricted session, as in the password flow.
                tempPassword = si.KeyInfo.IsTempPassword;
                if (!tempPassword)
                {
                    return InitializeAuthData(si, tzoffset, timezoneName, httpContext, sendCookies, appPath, ssoAuthInfo, ssoSessionIndex, role);
                }
                return InitializeTempAuthData(si, tzoffset, timezoneName, httpContext, sendCookies, appPath);
            }
        }

        /// <summary>
        /// Resolves a preferred role: the URL "role" parameter first, then the settings cookie;
        /// otherwise null.
        /// </summary>
        private static string GetUserRole(string userName, HttpContextBase context)
        {
            string roleName;

            // See if the role was specified in the URL as a parameter.
            if (TryGetRoleFromUrl(context, out roleName))
            {
                // If it is specified, then we don't have to do anything else.
                return roleName;
            }

            // Otherwise, we need to check cookies for a user settings value.
            var httpContext = ContextConverter.Convert(GetHttpContextFromHttpContextBase(context));
            // The cookie role is used only when the cookie's saved user name equals userName
            // ignoring case. Example: a cookie for "jdoe" is ignored when "asmith" logs in, so
            // that user's role preference is not reused.
            if (!string.IsNullOrEmpty(userName) && StringComparer.InvariantCultureIgnoreCase.Compare(userName, AccountService.GetUserSettings(httpContext.Request.Cookies, ContextConst.UserName)) == 0)
            {
                roleName = AccountService.GetUserSettings(httpContext.Request.Cookies, ContextConst.RoleName);
            }

            return roleName;
        }

        private static HEAT.WebUI.Security.Session.AuthStatus InitializeTempAuthData(SessionInfo si, int tzoffset, string timezoneName,
     HttpContextBase httpContext, List<HttpCookie> sendCookies, string appPath)
        {
            // Only Authenticated is set: the session gets no role, no user data and no login
            // history until the password is changed.
            HEAT.WebUI.Security.Session.AuthStatus result = new HEAT.WebUI.Security.Session.AuthStatus { Authenticated = true };
            // These Items entries let the rest of the request act on the temporary session without
            // a role.
            httpContext.Items[ContextConst.SessionUserLogin] = si.LoginId;
            httpContext.Items[ContextConst.ApplicationId] = si.TenantId;
            httpContext.Items[ContextConst.SessionToken] = si.SessionId;
            httpContext.Items[ContextConst.SessionVersion] = si.KeyInfo.Version;
            httpContext.Items[ContextConst.SessionTZOffset] = tzoffset;
            httpContext.Items[ContextConst.SessionTimezoneName] = timezoneName;

            result.UserName = si.LoginId;
            result.AppName = si.TenantId;
            result.ConnectionName = si.TenantId;
            result.SessionId = si.SessionId;

            // Update the timezone in case a different timezone was configured
            // for this employee on a previous visit.
            var appIdItem = httpContext.Items[ContextConst.AppIdByPath];
            bool byPath = appIdItem != null && (bool)appIdItem;
            // Stores the browser's timezone on the session, replacing any timezone saved from an
            // earlier visit.
            si.UpdateTimezone(timezoneName, tzoffset);
            var record = ContextConverter.Convert(GetHttpContextFromHttpContextBase(httpContext));
            var sessionContext = new SessionContext(si, record);
            // Later code in this request reads the session context from Items.
            httpContext.Items[ContextConst.SessionContext] = sessionContext;

            DataLayer.CookieController.AddCookie(sendCookies, ContextConst.RenewalCsrfTokenCookie, SecurityController.GetSessionCsrfTokenString(si), appPath, (DateTime?)null);
            // The SID cookie expires one hour after the server's local time, which limits the
            // temporary session's cookie.
            DataLayer.CookieController.UpdateCookie(sendCookies, ContextConst.SidCookie, si.GetSessionKey().ToString(), appPath, DateTime.Now.AddHours(1));

            var sendCookieList = httpContext.Items["_SEND_COOKIES_"] as List<System.Web.HttpCookie>;
            // The converted cookies are appended to the list in Items, which must already exist
            // there.
            sendCookieList.AddRange(ContextConverter.Convert(sendCookies));

            return result;
        }

        /// <summary>
        /// Completes a successful authentication: updates the session, sets the request's session
        /// context, picks a default role when possible, queues cookies and records history. An
        /// authorized result without a role leaves the client to call SelectRole.
        /// </summary>
        internal static HEAT.WebUI.Security.Session.AuthStatus InitializeAuthData(SessionInfo si, int tzoffset, string timezoneName, HttpContextBase httpContext, List<HttpCookie> sendCookies,
            string appPath, HEAT.Legacy.Authentication.Sso.SsoLogin ssoAuthInfo, string ssoSessionIndex, string role)
        {
            HEAT.WebUI.Security.Session.AuthStatus result = new HEAT.WebUI.Security.Session.AuthStatus { Authenticated = true };
            // Null ssoAuthInfo passes null SSO login and provider names, so non-SSO sessions
            // record no provider.
            si.Update(timezoneName, tzoffset, false, ssoAuthInfo?.LoginId, ssoAuthInfo?.ProviderName, ssoSessionIndex);
            // Authorization depends only on the session carrying a login id; an empty login id
            // leads to the 403 below.
            result.Authorized = !string.IsNullOrEmpty(si.LoginId);
            // The user's cached table-name entry is dropped before the role and field lookups
            // below.
            DataLayer.IdentityStore.DeleteUserTableNameCache(si.LoginId, si.TenantId);
            // The request's session context must be set before the role lookups that follow.
            SecurityController.SetSessionContextForRequest(httpContext, si, result.Authorized, null, null);

            if (!result.Authorized)
                AppWebService.SendError(403, S._S("Username/Password not found!"), null);

            var record = ContextConverter.Convert(GetHttpContextFromHttpContextBase(httpContext));
            // Built from the session before any role change; it is rebuilt after ChangeRole below.
            var sessionContext = new SessionContext(si, record);

            if (result.Authorized)
            {
                // Read from ManagementInstance here, while cookie expiry below uses the cached
                // GetTenantConfig.
                var tenantConfig = ManagementInstance.GetConfiguration(si.TenantId);

                result.UserName = si.LoginId;
                result.AppName = si.TenantId;
                result.ConnectionName = si.TenantId;
                result.SessionId = si.SessionId;
                result.ActiveRole = si.KeyInfo.Role;
                result.RoleAssigned = !string.IsNullOrWhiteSpace(result.ActiveRole);

                // A default role is chosen only when the session came back without one.
                if (string.IsNullOrEmpty(si.KeyInfo.Role))
                {
                    List<RoleDataNameDisplayPair> roles = new List<RoleDataNameDisplayPair>();

                    // The tenant's anonymous login may hold exactly one role. Two or more roles
                    // are reported as 403, and none leaves the list empty.
                    if (tenantConfig.AnonymousAccess && si.LoginId == tenantConfig.AnonymousLoginID)
                    {
                        // Better not get confused by user assigned to Anonymous role and having other roles assigned.
                        // Plus current design allows only one default role.
                        var possibleRoles = Authorization.GetCurrentUserRoleNames(sessionContext);
                        if (possibleRoles.Count > 1)
                        {
                            AppWebService.SendError(403, S._S("Anonymous user must have only one role!"), null);
                        }
                        else if (possibleRoles.Count == 1)
                        {
                            // The single role's window options give a branding id, and that
                            // branding supplies the new-UI and self-service flags; the display
                            // name is simply the role name.
                            var o = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IRoleWindowOptions>(possibleRoles[0].Name, sessionContext);
                            var readonlyBrandingOption = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IBrandingOptions>(o.BrandingID, sessionContext);
                            roles = (new List<RoleDataNameDisplayPair> {new RoleDataNameDisplayPair
                            {
                                Name = possibleRoles[0].Name, DisplayName = possibleRoles[0].Name, EnableNewUI = readonlyBrandingOption.EnableNewUI, SelfServiceRole = readonlyBrandingOption.SelfServiceRole
                            }});
                            si.KeyInfo.IsAnonymous = true;
                        }
                    }
                    else
                    {
                        roles = Authorization.GetCurrentUserRolewithURL(sessionContext); ;
                    }

                    // A missing role is reported only for non-SSO logins; an SSO login continues
                    // with an authorized session and no role.
                    if (roles.Count == 0 && ssoAuthInfo == null)
                        AppWebService.SendError(403, S._S("No role found for the user!"), null);

                    RoleDataNameDisplayPair defaultRole = null;
                    // With exactly one role it is always used. With several, only the requested
                    // role qualifies. Example: roles [Analyst, Admin] and role "Admin" pick Admin;
                    // role null leaves RoleAssigned false.
                    if (roles.Count == 1)
                    {
                        defaultRole = roles[0];
                    }
                    else if (!string.IsNullOrEmpty(role))
                    {
                        defaultRole = roles.FirstOrDefault(r => r.Name == role);
                    }

                    if (defaultRole != null)
                    {
                        si.ChangeRole(defaultRole.Name, defaultRole.SelfServiceRole);
                        // Rebuilt so the language, user-data and admin checks below run against
                        // the session with its new role.
                        sessionContext = new SessionContext(si, record);
                        result.RoleAssigned = true;
                        result.ActiveRole = defaultRole.Name;
                        result.HasMultipleRoles = false;
                        result.ActiveRoleDisplayName = S._S(defaultRole.DisplayName);

                        SetEmployeeDefaultLanguage(httpContext, sessionContext);

                        // User data, flags and culture lists are filled only when a role was
                        // assigned here; a session that already had a role gets none of them.
                        result.UserData = GetUserDataInternal(sessionContext, appPath);
                        result.IsSelfServiceRole = si.KeyInfo.IsSelfService;
                        result.IsNewUI = defaultRole.EnableNewUI;
                        result.IsSuperAdmin = SaaS.WebUI.AdminUI.Controllers.AppDesignCtrl.IsSuperAdmin(sessionContext);
                        // True only when the named perk bit is set in the session perks.
                        result.IsBRADALINAdmin = (si.KeyInfo.Perks & DataLayer.Security.LoginPerks.BRADALINAdmin) == DataLayer.Security.LoginPerks.BRADALINAdmin;
                        IEnumerable<DataLayer.Localization.CultureRecord> cultures = LocalizationController.GetEnabledCultures(sessionContext);
                        // Non-self-service sessions do not see self-service-only cultures.
                        if (!si.KeyInfo.IsSelfService)
                            cultures = cultures.Where(l => !l.SelfServiceOnly);
                        result.AvailableLanguages = cultures
                            .Select(l => new NameDisplayPair { Name = l.CultureId, DisplayName = S._S(l.DisplayName) }).ToArray();
                        bool flag;
                        if (bool.TryParse(System.Web.Configuration.WebConfigurationManager.AppSettings["ImageManagerUseDB"], out flag))
                        {
                            result.ImageManagerUseDB = flag;
                        }
                        result.IPCMKey1 = si.KeyInfo.IPCMKey1;
                        result.IPCMKey2 = si.KeyInfo.IPCMKey2;
                        result.IsAnonymous = si.KeyInfo.IsAnonymous;
                        result.IsMetaReadOnly = httpContext.Items[ContextConst.IsMetaReadOnly] as bool? ?? false;
                    }
                }

                // The CSRF token and build version are returned for every authorized login, with
                // or without a role.
                result.SessionCsrfToken = SecurityController.GetSessionCsrfTokenString(si);
                result.BuildVersion = ManagementUtils.GetBuildVersion();
                // for backward compatibility - if prefLoginName cookie exists, update it with name
                AccountService.UpdateUserSettings(ContextConst.UserName, si.LoginId, sendCookies, record.Request.Cookies, appPath);
                // for backward compatibility - if prefLoginName cookie exists, update it with role
                AccountService.UpdateUserSettings(ContextConst.RoleName, si.KeyInfo.Role, sendCookies, record.Request.Cookies, appPath);

                //store deviceType value in cookie.
                UpdateUserSettingsWithDvcType(httpContext, sendCookies, appPath);

                if (httpContext != null)
                {
                    // The application id is saved in the settings cookie only when the tenant id
                    // does not begin with the request host name, compared ignoring case.
                    if (!si.TenantId.StartsWith(UrlResolver.GetClientRequestUrl(record.Request).Host ?? "", StringComparison.InvariantCultureIgnoreCase))
                        AccountService.UpdateUserSettings(ContextConst.AppId, si.TenantId, sendCookies, record.Request.Cookies, appPath);
                }

                var configClient = ServiceFactory.GetService<IConfigServiceAPI>();

                var cookieExpirationBasedOnSSO = new DateTime?();
                // The session-active cookie expires with the session only for tenants flagged
                // IsFedRamp or when account locking logs out on session expiry; otherwise its
                // expiration is null.
                if ((GetTenantConfig(sessionContext.ApplicationID())?.IsFedRamp ?? false) || AccountLockingController.LogoutOnSessionExpiry(sessionContext))
                    cookieExpirationBasedOnSSO = si.KeyInfo.Expiration;

                // The SID cookie carries the session key with no expiration; the CSRF renewal
                // cookie and the session-active flag "1" are queued with it.
                DataLayer.CookieController.AddCookie(sendCookies, HEAT.ServiceHelpers.Security.SecurityHelper.CreateSidCookie(si.GetSessionKey().ToString(), appPath, new DateTime?()));
                DataLayer.CookieController.AddCookie(sendCookies, ContextConst.RenewalCsrfTokenCookie, SecurityController.GetSessionCsrfTokenString(si), appPath, new DateTime?());
                DataLayer.CookieController.UpdateCookie(sendCookies, ContextConst.SessionActiveCookie, "1", appPath, cookieExpirationBasedOnSSO);
                // The queued cookies are merged into the list stored in Items under
                // "_SEND_COOKIES_".
                AddHttpCookies(httpContext.Items["_SEND_COOKIES_"] as List<System.Web.HttpCookie>, sendCookies);

                // The context is set again so that the history calls below see the final role and
                // state of the session.
                sessionContext = SecurityController.SetSessionContextForRequest(httpContext, si, true, null, null);

                var cp = DataLayer.ODB.GetConnectionParams(si.TenantId, si.SessionId);
                // The tenant id is copied onto the connection parameters explicitly before they
                // are used for provider lookup and history.
                cp.TenantId = si.TenantId;

                var providerSource = GetAuthProviderInfo(ssoAuthInfo, cp);


                // Emits an Authorize trace event, then stores a login record with the
                // secondary-key timeout and a success flag of true.
                DataLayer.Security.SecurityHistory.SecurityTrace.Instance.TraceEvent(
                    new AuthorizedSecurityEvent(sessionContext, SecurityEventType.Authorize));
                DataLayer.Security.SecurityHistory.SecurityHistoryController.OnLogin(
                    cp,
                    si.SessionId,
                    si.LoginId,
                    httpContext.Request.UserHostAddress,
                    LoginType.LogIn,
                    sessionContext.CurrentRole(),
                    tenantConfig.SecondaryKeyExpirationTimeoutMinutes,
                    ssoAuthInfo,
                    si.TenantId,
                    true,
                    httpContext.Request.UserAgent,
                    providerSource);
            }
            else
            {
                // Runs only when the login id was empty and SendError returned. It traces a
                // tenant-level event and stores a login record with timeout 0 and a success flag
                // of false.
                var cp = DataLayer.ODB.GetConnectionParams(si.TenantId, si.SessionId);
                cp.TenantId = si.TenantId;

                var providerSource = GetAuthProviderInfo(ssoAuthInfo, cp);

                DataLayer.Security.SecurityHistory.SecurityTrace.Instance.TraceEvent(
                    new SecurityEvent(si.TenantId, SecurityEventType.Authorize));
                DataLayer.Security.SecurityHistory.SecurityHistoryController.OnLogin(
                    cp,
                    si.SessionId,
                    si.LoginId,
                    httpContext.Request.UserHostAddress,
                    LoginType.LogIn,
                    sessionContext.CurrentRole(),
                    0,
                    ssoAuthInfo,
                    si.TenantId,
                    false,
                    httpContext.Request.UserAgent,
                    providerSource);
            }

            return result;
        }

        /// <summary>
        /// Updates user setting with device type value based on view.
        /// </summary>
        /// <param name="httpContext">Http context.</param>
        /// <param name="sendCookies">Cookies to be sent to user.</param>
        /// <param name="appPath">Application path.</param>
        private static void UpdateUserSettingsWithDvcType(HttpContextBase httpContext, List<HttpCookie> sendCookies, string appPath)
        {
            // Reads the device type from the posted returnUrl when one is present.
            string returnUrl = " ";
            var context = ContextConverter.Convert(GetHttpContextFromHttpContextBase(httpContext));
            if (!string.IsNullOrEmpty(httpContext.Request.Form["returnUrl"]))
            {
                returnUrl = httpContext.Request.Form["returnUrl"];
                Uri uriResult = null;
                // The absolute URI is built only to check that the request URL plus returnUrl
                // parses; the query is then parsed from returnUrl alone.
                var createUrl = Uri.TryCreate(httpContext.Request.Url?.ToString() + returnUrl, UriKind.Absolute, out uriResult);
                if (createUrl)
                {
                    // Example: returnUrl "?deviceType=mobile" stores "mobile"; a returnUrl without
                    // that key stores a null value.
                    var queryParams = HttpUtility.ParseQueryString(returnUrl);
                    if (queryParams != null)
                    {
                        AccountService.UpdateUserSettings("deviceType", queryParams["deviceType"], sendCookies, context.Request.Cookies, appPath);
                    }
                }
            }
            else
            {
                //In case of on premise: return URL will blank so deviceType needs to re-stamp from existing cookie.
                var existingDvcType = AccountService.GetUserSettings(context.Request.Cookies, "deviceType");
                if (!string.IsNullOrEmpty(existingDvcType))
                {
                    AccountService.UpdateUserSettings("deviceType", existingDvcType, sendCookies, context.Request.Cookies, appPath);
                }
            }
        }

        /// <summary>
        /// Sets the UI language from the employee record only when the request has no culture
        /// cookie.
        /// </summary>
        private static void SetEmployeeDefaultLanguage(HttpContextBase httpContext, ISessionContext sessionContext)
        {
            var context = ContextConverter.Convert(GetHttpContextFromHttpContextBase(httpContext));
            var cultureInCookie =
                DataLayer.CookieController.GetCookie(context.Request.Cookies, ContextConst.CultureCookie);
            if (cultureInCookie != null)
                return;
            var cultures = LocalizationController.GetSupportedCultures(true, sessionContext);
            // Nothing to map when the tenant supports no cultures.
            if (cultures.Count == 0)
                return;
            string lang;
            try
            {
                // A failure to read the employee's Language field leaves the language unchanged
                // and is not reported.
                lang = (string)Authorization.GetCurrentUserObjectField(sessionContext, "Language", null);
            }
            catch (Exception)
            {
                return;
            }
            if (lang == null)
                return;
            // The employee's language is matched against culture display names, not ids. Example:
            // "Deutsch" matches the culture displayed as "Deutsch" and applies its id.
            var cultureid = cultures.Where(culture => lang == culture.DisplayName)
                .Select(culture => culture.CultureId)
                .FirstOrDefault();
            if (cultureid != null)
                LocalizationController.CheckNChangeLanguage(cultureid, httpContext, sessionContext);
        }

        /// <summary>
        /// Returns the SSO provider to record in login history, or null for logins without SSO
        /// data.
        /// </summary>
        private static HEAT.Legacy.Authentication.Sso.SsoProviderRecord GetAuthProviderInfo(HEAT.Legacy.Authentication.Sso.SsoLogin ssoAuthInfo, DataLayer.ConnectionParams cp)
        {
            if (ssoAuthInfo == null)
                return null;
            HEAT.Legacy.Authentication.Sso.SsoProviderRecord providerSource;
            // A named provider is looked up in the tenant database through a short-lived
            // connection.
            if (!string.IsNullOrEmpty(ssoAuthInfo.ProviderName))
            {
                using (var conn = new DataLayer.Connection(cp))
                {
                    providerSource = HEAT.Legacy.Authentication.Sso.ProviderRecord.GetProviderRecord(ssoAuthInfo.ProviderName, new HEAT.Legacy.Authentication.Sso.DatabaseProviderSource(conn));
                }
            }
            else
            {
                // SSO data without a provider name is recorded as an Identity Server provider.
                providerSource = new HEAT.Legacy.Authentication.Sso.SsoProviderRecord { ProviderType = HEAT.Legacy.Authentication.Sso.ExternalAuthenticationType.IDENTITYSERVER, Name = "Identity Server", Url = "Identity Server" };
            }
            return providerSource;
        }

        private static HttpContext GetHttpContextFromHttpContextBase(HttpContextBase contextBase)
        {
            // Requires a context whose ApplicationInstance is set, as with an HttpContextWrapper
            // around a live request.
            return contextBase.ApplicationInstance.Context;
        }

        /// <summary>
        /// Get tenant config from cache
        /// </summary>
        /// <param name="tenantId">Tenant ID</param>
        /// <returns></returns>
        static TenantConfig GetTenantConfig(string tenantId)
        {
            // Tenant configurations are cached under a key derived from the tenant id.
            var cacheKey = SecurityController.GetTenantCofigurationCacheKey(tenantId).ToString();
            var tenantConfig = HEAT.Cache.HeatCacheController.Cache.GetValue<CentralConfig.Contract.TenantConfig>(cacheKey);
            if (tenantConfig == null)
            {
                try
                {
                    HEAT.Cache.Configuration.ICacheConfiguration config;
                    var serviceAPI = ServiceFactory.GetService<IConfigServiceAPI>();
                    // On a cache miss, the active tenant is fetched from the configuration service
                    // and cached with the default cache configuration.
                    var response = serviceAPI.GetActiveTenantById(tenantId);

                    config = new HEAT.Cache.Configuration.DefaultCacheConfiguration();

                    HEAT.Cache.HeatCacheController.Cache.Insert(cacheKey, response, config);
                    tenantConfig = response;
                }
                catch (Exception)
                {
                    // If the fetch fails, a null entry is cached in memory with a 60-second
                    // expiration and null is returned.
                    HEAT.Cache.Configuration.ICacheConfiguration config = new HEAT.Cache.InMemory.Configuration.InMemoryCacheConfiguration();

                    config.Expiration = TimeSpan.FromSeconds(60);
                    HEAT.Cache.HeatCacheController.Cache.Insert<CentralConfig.Contract.TenantConfig>(cacheKey, null, config);
                }
            }
            else if (tenantConfig == new CentralConfig.Contract.TenantConfig())
            {
                tenantConfig = null;
            }

            return tenantConfig;
        }

        /// <summary>
        /// Merges data-layer cookies into the response list so that each merged name ends up with
        /// its newest value.
        /// </summary>
        private static void AddHttpCookies(List<System.Web.HttpCookie> httpCookies, List<DataLayer.HttpCookie> datalayerCookies)
        {
            // The new cookies are appended first, so a name can briefly appear twice.
            httpCookies.AddRange(ContextConverter.Convert(datalayerCookies));
            // Iterates over a snapshot, because entries are removed from the list during the loop.
            foreach (var httpCookie in httpCookies.ToList())
            {
                var datalayerCookie = datalayerCookies.Find(x => x.Name == httpCookie.Name);
                // Removes entries whose value differs from the data-layer cookie of the same name.
                // Example: [sid=old] plus new sid=new gives [sid=old, sid=new], and then sid=old
                // is removed.
                if (datalayerCookie != null && httpCookie.Value != datalayerCookie.Value)
                {
                    httpCookies.Remove(httpCookie);
                }
            }
        }

        #endregion
    }
}
