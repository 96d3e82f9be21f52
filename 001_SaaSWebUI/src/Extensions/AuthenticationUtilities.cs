/*
 * Authenticates web-service callers by username and password, by API key or by session key, and
 * turns each outcome into an HttpAuthStatus. ParseAuthHeaderRaw parses a raw Authorization header
 * into an HttpAuthRawData. The ParseAuthHeader, AuthenticateAPIKey and AuthenticateSessionKey
 * extensions turn that into HttpAuthData, and AuthenticateUser on HttpAuthData then runs the
 * password path. The password path first asks the central config service, passing the tenant's
 * account-locking data. It can then re-authenticate through the tenant's first SSO login,
 * validates the resulting session key and records a login event. Most methods read
 * HttpContext.Current, so they need a live ASP.NET request.
 */
using ServiceManager.Service.Common;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;
using DataLayer.Security.SecurityHistory;
using HEAT.Legacy.Authentication.Sso;
using ServiceManager.Logging;
using SaaS.Shared;
using SaaS.Shared.Extensions;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;
using System;
using System.Collections.Generic;
using System.ServiceModel.Web;
using System.Text;
using System.Linq;
using SaaS.WebUI.Context;
using System.Web;
using EnumExtensions = global::SaaS.Shared.Extensions.EnumExtensions;

namespace SaaS.WebUI.Extensions
{
    public static class AuthenticationUtilities
    {
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Maps each supported scheme to its parser. Only Basic has an entry, so ParseAuthHeaderRaw
        /// can reach only ParseBasicAuthHeader, and a parsed scheme with no entry here makes the
        /// dictionary indexer throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<HttpAuthSchemeType, Func<string, HttpAuthRawData>> ParseAuthHeaderMethods = new Dictionary<HttpAuthSchemeType, Func<string, HttpAuthRawData>>
        {
            { HttpAuthSchemeType.Basic, ParseBasicAuthHeader }
        };

        /// <summary>
        /// This overload and the two below discard the out values they don't return and all end in
        /// the seven-parameter overload.
        /// </summary>
        public static HttpAuthStatus AuthenticateUser(string username, string password, string tenantID)
        {
            Roles roles; return AuthenticateUser(username, password, tenantID, out roles);
        }

        /// <summary>
        /// Decodes the Base64 value as UTF-8 and splits it at the first colon only, so the second
        /// part may itself contain colons: "jdoe:a:b" gives ["jdoe", "a:b"]. Text with no colon
        /// yields one credential and InvalidAuthHeader, and Credentials is filled either way.
        /// </summary>
        private static HttpAuthRawData ParseBasicAuthHeader(string authValue)
        {
            try
            {
                authValue = Encoding.UTF8.GetString(System.Convert.FromBase64String(authValue));
            }
            catch (FormatException)
            {
                // Bad Base64 is reported as a status instead of letting the FormatException escape
                // to the header-parsing callers.
                return new HttpAuthRawData { Status = HttpAuthRawStatus.InvalidAuthHeader };
            }
            var splittedAuthValue = authValue.Split(new[] { ':' }, 2);

            return new HttpAuthRawData
            {
                Credentials = new List<string>(splittedAuthValue),
                SchemeType = HttpAuthSchemeType.Basic,
                Status = splittedAuthValue.Length == 2 ? HttpAuthRawStatus.Ok : HttpAuthRawStatus.InvalidAuthHeader
            };
        }

        public static HttpAuthStatus AuthenticateUser(string username, string password, string tenantID, out Roles roles)
        {
            SessionInfo si; return AuthenticateUser(username, password, tenantID, out roles, out si);
        }

        public static HttpAuthStatus AuthenticateUser(string username, string password, string tenantID, out Roles roles, out SessionInfo si)
        {
            ISessionContext sessionContext; string connectionstring; return AuthenticateUser(username, password, tenantID, out roles, out si, out sessionContext, out connectionstring);
        }

        /// <summary>
        /// Runs the password path without a role choice. The config service authenticates first. A
        /// non-empty SsoLoginList then sends the same credentials through
        /// FarmServer.AuthenticateExternalOrLDAP with its first entry, and that result replaces the
        /// config result. On success the session key is validated to fill roles, session info and
        /// context; on failure all three are null. Only ValidateSessionException is caught, so an
        /// AccountLockingConfigurationException from AuthenticateUserInternal reaches the caller.
        /// </summary>
        public static HttpAuthStatus AuthenticateUser(string username, string password, string tenantID, out Roles roles, out SessionInfo si, out ISessionContext sessionContext, out string connectionstring)
        {
            var tenantDbAuth = AuthenticateUserInternal(username, password, tenantID);
            // The connection string comes from the config-service result, taken before any SSO
            // call replaces tenantDbAuth.
            connectionstring = tenantDbAuth.ConnectionString;
            HttpAuthStatus status;
            try
            {
                //If you add new Authentication method you should check here
                if (tenantDbAuth.SsoLoginList != null && tenantDbAuth.SsoLoginList.Length > 0)
                {
                    var externalLogin = new SsoLogin(tenantDbAuth.SsoLoginList[0].LoginId, tenantDbAuth.SsoLoginList[0].ProviderName);
                    tenantDbAuth = FarmServer.AuthenticateExternalOrLDAP(tenantID, username, password, externalLogin, "0", null, string.Empty, tenantDbAuth);
                }
                status = tenantDbAuth.AuthenticationStatus.Convert();
            }
            catch (ValidateSessionException ex)
            {
                // The exception's reason is converted to an HttpAuthStatus and logged as a warning
                // instead of being rethrown.
                status = ex.ExceptionReason.Convert();
                _logger.LogWarn(SubSystemID.SAAS_WEB_SERVICES, LoggingContext.FromParameters(tenantID, username, null, null), ex, $"LDAP authentication failed for user {username}; reason={status}.", null);
            }

            bool loginIsOk = status == HttpAuthStatus.Ok;

            // Check if maintenaince mode was active
            if ((!loginIsOk) && (status == HttpAuthStatus.MaintenanceModeActive) && FarmServer.UserCanLoginInMaintenance(username))
            {
                loginIsOk = true;
            }

            if (loginIsOk)
            {
                status = SessionKeyStringExtensions.ValidateSession(tenantDbAuth.SessionKey, out roles, out si, out sessionContext);
                // ValidateSession may leave sessionContext null, so a context built from the
                // current request is used for the login record instead.
                LogLogin(sessionContext ?? new SessionContext(SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current)), status == HttpAuthStatus.Ok);
            }
            else
            {
                LogLogin(new SessionContext(SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current)), false);
                // Out parameters must be assigned on every path; null tells callers that no
                // session was established.
                roles = null; si = null; sessionContext = null;
            }
            return status;
        }

        public static HttpAuthStatus AuthenticateUser(string username, string password, string tenantID, string role)
        {
            Roles roles; return AuthenticateUser(username, password, tenantID, role, out roles);
        }
        public static HttpAuthStatus AuthenticateUser(string username, string password, string tenantID, string role, out Roles roles)
        {
            SessionInfo si; return AuthenticateUser(username, password, tenantID, role, out roles, out si);
        }

        public static HttpAuthStatus AuthenticateUser(string username, string password, string tenantID, string role, out Roles roles, out SessionInfo si)
        {
            ISessionContext sessionContext; string connectionstring; return AuthenticateUser(username, password, tenantID, role, out roles, out si, out sessionContext, out connectionstring);
        }

        /// <summary>
        /// Same flow as the role-less overload, plus a role check. After the session validates, the
        /// requested role must equal a role name exactly, because string == is case-sensitive;
        /// otherwise the status becomes InvalidRole. With role "Admin" and roles {Admin, Analyst}
        /// the session switches to Admin, while "admin" fails.
        /// </summary>
        public static HttpAuthStatus AuthenticateUser(string username, string password, string tenantId, string role, out Roles roles, out SessionInfo si, out ISessionContext sessionContext, out string connectionstring)
        {
            var tenantDbAuth = AuthenticateUserInternal(username, password, tenantId);

            // Captured once so every SessionContext built below wraps the same request context.
            var context = ContextConverter.Convert(HttpContext.Current);
            connectionstring = tenantDbAuth.ConnectionString;

            HttpAuthStatus status;
            try
            {
                //If you add new Authentication method you should check here
                if (tenantDbAuth.SsoLoginList != null && tenantDbAuth.SsoLoginList.Length > 0)
                {
                    var externalLogin = new SsoLogin(tenantDbAuth.SsoLoginList[0].LoginId, tenantDbAuth.SsoLoginList[0].ProviderName);
                    tenantDbAuth = FarmServer.AuthenticateExternalOrLDAP(tenantId, username, password, externalLogin, "0", null, string.Empty, tenantDbAuth);
                }

                status = tenantDbAuth.AuthenticationStatus.Convert();
            }
            catch (ValidateSessionException ex)
            {
                status = ex.ExceptionReason.Convert();
                _logger.LogWarn(SubSystemID.SAAS_WEB_SERVICES, LoggingContext.FromParameters(tenantId, username, role, null), ex, $"LDAP authentication failed for user {username}; reason is {status}.", null);
            }

            bool loginIsOk = status == HttpAuthStatus.Ok;

            // Check if maintenaince mode was active
            if ((!loginIsOk) & (status == HttpAuthStatus.MaintenanceModeActive) && FarmServer.UserCanLoginInMaintenance(username))
            {
                loginIsOk = true;
            }

            if (loginIsOk)
            {
                status = SessionKeyStringExtensions.ValidateSession(tenantDbAuth.SessionKey, out roles, out si, out sessionContext);

                if (status != HttpAuthStatus.Ok)
                {
                    loginIsOk = false;
                }
                else
                {
                    // If role is not found - no option to login
                    if (roles.Any(role1 => role1.Name == role))
                    {
                        // ChangeRole updates the session info before a fresh SessionContext is
                        // built from it. The success record and the role-selected history entry
                        // are therefore made from the session after the role change.
                        si.ChangeRole(role, false);
                        sessionContext = new SessionContext(si, context);
                        LogLogin(sessionContext, true);
                        SecurityHistoryController.OnRoleSelected(role, sessionContext);
                    }
                    else
                    {
                        // On InvalidRole, roles, si and sessionContext keep the values
                        // ValidateSession gave them and are not nulled.
                        status = HttpAuthStatus.InvalidRole;
                    }
                }
                // Covers both a ValidateSession failure and InvalidRole, so each failed attempt
                // here is logged once; a success was already logged above.
                if (status != HttpAuthStatus.Ok)
                {
                    LogLogin(sessionContext ?? new SessionContext(context), false);
                }
            }
            else
            {
                LogLogin(new SessionContext(context), false);
                roles = null; si = null; sessionContext = null;
            }

            return status;
        }

        /// <summary>
        /// Uses "0" as the build version and an empty user IP.
        /// </summary>
        public static TenantDbAuth AuthenticateUserInternal(string username, string password, string tenantId)
        {
            return AuthenticateUserInternal(username, password, tenantId, "0", string.Empty);
        }


        /// <summary>
        /// Loads the tenant's account-locking data and passes it to the config service along with
        /// the credentials. Null data means locking could not be initialised, and the method aborts
        /// with AccountLockingConfigurationException before any credential check.
        /// </summary>
        internal static TenantDbAuth AuthenticateUserInternal(string username, string password, string tenantId, string buildVersion, string userIpAddress)
        {
            var configServiceApi = ServiceManager.Service.Common.ServiceFactory.GetService<IConfigServiceAPI>();
            var userHostAddress = HttpContext.Current.Request.UserHostAddress;
            var userAgent = HttpContext.Current.Request.UserAgent;
            var accountLockingProvider = new SaaS.WebUI.AccountLockingProvider(configServiceApi, tenantId);
            var accountLockingTenantData = AccountLockingController.GetTenantData(tenantId, accountLockingProvider);

            if (accountLockingTenantData == null)
            {
                // Error with locking data initialization.
                throw new AccountLockingConfigurationException(S._E("Error during account locking initialization."));
            }

            return configServiceApi.AuthenticateUserWithBuildVersion(username, password, tenantId, buildVersion, accountLockingTenantData);
        }

        /// <summary>
        /// Biometric counterpart of the method above. It has the same account-locking precondition
        /// and exception, but authenticates by device id and biometric token instead of a password.
        /// </summary>
        internal static TenantDbAuth AuthenticateBioMetricUserInternal(string deviceId, string username, string bioMetricToken, string tenantId, string buildVersion, string userIpAddress)
        {
            var configServiceApi = ServiceManager.Service.Common.ServiceFactory.GetService<IConfigServiceAPI>();
            var userHostAddress = HttpContext.Current.Request.UserHostAddress;
            var userAgent = HttpContext.Current.Request.UserAgent;
            var accountLockingProvider = new SaaS.WebUI.AccountLockingProvider(configServiceApi, tenantId);
            var accountLockingTenantData = AccountLockingController.GetTenantData(tenantId, accountLockingProvider);

            if (accountLockingTenantData == null)
            {
                // Error with locking data initialization.
                throw new AccountLockingConfigurationException(S._E("Error during account locking initialization."));
            }

            return configServiceApi.AuthenticateBioMetricUserWithBuildVersion(deviceId, username, bioMetricToken, tenantId, buildVersion, accountLockingTenantData);
        }

        /// <summary>
        /// Asks the config service for the login id tied to a device in a tenant; no
        /// account-locking data is involved.
        /// </summary>
        internal static string GetLoginIdInternal(string deviceId, string tenantId)
        {
            var configServiceApi = ServiceManager.Service.Common.ServiceFactory.GetService<IConfigServiceAPI>();
            return configServiceApi.GetLoginId(deviceId, tenantId);
        }

        /// <summary>
        /// Builds the locking data from the lock configuration and the per-account lock info
        /// directly, not through GetTenantData. It forwards the caller's IP address, and no
        /// password is passed.
        /// </summary>
        internal static TenantDbAuth AuthenticateUserExternal(string username, string tenantId, string buildVersion, string userIpAddress)
        {
            var configServiceApi = ServiceManager.Service.Common.ServiceFactory.GetService<IConfigServiceAPI>();
            var accountLockingProvider = new SaaS.WebUI.AccountLockingProvider(configServiceApi, tenantId);
            var accountLockingTenantData = new AccountLockingTenantData
            {
                Configuration = AccountLockingController.GetAccountLockingConfiguration(tenantId, accountLockingProvider),
                AccountsLockInfo = AccountLockingController.GetTenantAccountsLockInfo(tenantId, accountLockingProvider),
            };

            return configServiceApi.AuthenticateUserExternal(username, tenantId, buildVersion, userIpAddress, accountLockingTenantData);
        }
        /// <summary>
        /// Despite its narrower signature, this delegates to the roles-returning overload, which
        /// validates the session key, not to the overload below that builds SessionInfo directly.
        /// </summary>
        public static HttpAuthStatus AuthenticateAPIKey(string apiKey, out SessionInfo si)
        {
            Roles roles;
            ISessionContext sessionContext;
            return AuthenticateAPIKey(apiKey, out roles, out si, out sessionContext);
        }

        /// <summary>
        /// Authenticates the key against the management instance identified by the client request
        /// URL, sending the caller's address and user agent. On Ok it builds ConnectionParams from
        /// the result and gets SessionInfo straight from the tenant id and session id instead of
        /// validating the session key, so no roles are produced.
        /// </summary>
        public static HttpAuthStatus AuthenticateAPIKey(string apiKey, out SessionInfo si, out ISessionContext sessionContext)
        {
            var userAgent = HttpContext.Current.Request.UserAgent;
            var userHostAddress = HttpContext.Current.Request.UserHostAddress;
            var context = ContextConverter.Convert(HttpContext.Current);
            var requestUri = UrlResolver.GetClientRequestUrl(context?.Request);
            var mngInstanceTenantId = ManagementInstance.GetId(requestUri);
            var tenantDbAuth = ServiceFactory.GetService<IConfigServiceAPI>().AuthenticateWithTenantAPIKey(apiKey, userHostAddress, userAgent, mngInstanceTenantId);
            var status = tenantDbAuth.AuthenticationStatus.Convert();

            if (status == HttpAuthStatus.Ok)
            {
                var connspec = new ConnectionParams(tenantDbAuth.ProviderName, tenantDbAuth.ConnectionString,
                    tenantDbAuth.UseServerTimeZone, tenantDbAuth.TenantId);
                si = SessionInfo.Get(tenantDbAuth.TenantId, tenantDbAuth.SessionId, connspec, true);
                sessionContext = new SessionContext(si, context);
                LogLogin(sessionContext, true);
                return status;
            }
            LogLogin(new SessionContext(context), false);
            si = null; sessionContext = null;
            return status;
        }

        public static HttpAuthStatus AuthenticateAPIKey(string apiKey, out Roles roles, out SessionInfo si)
        {
            ISessionContext sessionContext; return AuthenticateAPIKey(apiKey, out roles, out si, out sessionContext);
        }

        /// <summary>
        /// Same key authentication as above, but the returned session key is then validated. That
        /// step yields roles and can itself fail, in which case the failure is logged and its
        /// status returned.
        /// </summary>
        public static HttpAuthStatus AuthenticateAPIKey(string apiKey, out Roles roles, out SessionInfo si, out ISessionContext sessionContext)
        {
            var userHostAddress = HttpContext.Current.Request.UserHostAddress;
            var userAgent = HttpContext.Current.Request.UserAgent;
            var context = ContextConverter.Convert(HttpContext.Current);
            var requestUri = UrlResolver.GetClientRequestUrl(context?.Request);
            var mngInstanceTenantId = ManagementInstance.GetId(requestUri);
            var tenantDbAuth = ServiceFactory.GetService<IConfigServiceAPI>().AuthenticateWithTenantAPIKey(apiKey, userHostAddress, userAgent, mngInstanceTenantId);
            var status = tenantDbAuth.AuthenticationStatus.Convert();

            if (status == HttpAuthStatus.Ok)
            {
                status = SessionKeyStringExtensions.ValidateSession(tenantDbAuth.SessionKey, out roles, out si, out sessionContext);
                LogLogin(sessionContext ?? new SessionContext(context), status == HttpAuthStatus.Ok);
            }
            else
            {
                LogLogin(new SessionContext(context), false);
                roles = null; si = null; sessionContext = null;
            }
            return status;
        }

        /// <summary>
        /// Maps the current user's assigned name/display pairs into Role objects with the same Name
        /// and DisplayName.
        /// </summary>
        public static Roles GetRoles(ISessionContext sessionContext)
        {
            IEnumerable<NameDisplayPair> assignedRoles = Authorization.GetCurrentUserRoleNames(sessionContext);
            return new Roles(assignedRoles.Select(assignedRole => new Role { Name = assignedRole.Name, DisplayName = assignedRole.DisplayName }));
        }

        /// <summary>
        /// Same mapping, over every role name Authorization returns for the session, with "" as its
        /// second argument.
        /// </summary>
        public static Roles GetAllRoles(ISessionContext sessionContext)
        {
            IEnumerable<NameDisplayPair> roles = Authorization.GetAllRoleNames(sessionContext, "");
            return new Roles(roles.Select(assignedRole => new Role { Name = assignedRole.Name, DisplayName = assignedRole.DisplayName }));
        }

        /// <summary>
        /// Maps config-service statuses to HTTP statuses one to one, except ExceedsFailureAttempt,
        /// which becomes MaximumFailedAttempts. Any value not listed becomes Unknown.
        /// </summary>
        private static HttpAuthStatus Convert(this AuthenticationStatus authStatus)
        {
            switch (authStatus)
            {
                case AuthenticationStatus.Ok: 
                    return HttpAuthStatus.Ok;
                case AuthenticationStatus.Failed: 
                    return HttpAuthStatus.Failed;
                case AuthenticationStatus.LicenseExpired: 
                    return HttpAuthStatus.LicenseExpired;
                case AuthenticationStatus.MaintenanceModeActive: 
                    return HttpAuthStatus.MaintenanceModeActive;
                case AuthenticationStatus.RequestedLoginIsNotAllowed: 
                    return HttpAuthStatus.RequestedLoginIsNotAllowed;
                case AuthenticationStatus.ExportOrTransferInProgress: 
                    return HttpAuthStatus.ExportOrTransferInProgress;
                case AuthenticationStatus.AccountLocked: 
                    return HttpAuthStatus.AccountLocked;
                case AuthenticationStatus.AccountClosed: 
                    return HttpAuthStatus.AccountClosed;
                case AuthenticationStatus.ExceedsFailureAttempt: 
                    return HttpAuthStatus.MaximumFailedAttempts;
                case AuthenticationStatus.PasswordExpired: 
                    return HttpAuthStatus.PasswordExpired;
                default: 
                    return HttpAuthStatus.Unknown;
            }
        }

        /// <summary>
        /// Writes a login security event and a security-history login row, but only when the
        /// context carries a session id; a context without one produces no record. The event is
        /// disposed by the using block after the history call. The login type is always
        /// Interactive. The row carries the context's role and application id, the client address
        /// and user agent of the current request, and the instance's secondary key expiration
        /// timeout.
        /// </summary>
        private static void LogLogin(ISessionContext sessionContext, bool successfullLogin)
        {
            if (sessionContext.SessionId() != null)
            {
                var connspec = DataLayer.ODB.GetConnectionParams(sessionContext);
                var config = ManagementInstance.GetConfiguration(sessionContext.ApplicationID());
                using (var loginEvent = new AuthorizedSecurityEvent(sessionContext, SecurityEventType.login))
                {
                    SecurityTrace.Instance.TraceEvent(loginEvent);
                    SecurityHistoryController.OnLogin(connspec, sessionContext.SessionId(), sessionContext.LoginID(),
                        HttpContext.Current.Request.UserHostAddress, LoginType.Interactive, sessionContext.CurrentRole(), config.SecondaryKeyExpirationTimeoutMinutes,
                        (SsoLogin)null, sessionContext.ApplicationID(), successfullLogin, HttpContext.Current.Request.UserAgent, (SsoProviderRecord)null);
                }
            }
        }

        /// <summary>
        /// Runs only when header parsing succeeded, so a parse-failure status passes through
        /// unchanged. A role parsed from "user#role" selects the role-checking overload. On success
        /// an empty role is filled from the session key's role, or else from the context's current
        /// role. Username is replaced by the stored login id, whose case may differ from what was
        /// typed.
        /// </summary>
        internal static HttpAuthData AuthenticateUser(this HttpAuthData authData)
        {
            if (authData.Status == HttpAuthStatus.Ok)
            {
                SessionInfo si;
                String connectionstring;
                if (authData.Role.IsNullOrEmpty())
                {
                    authData.Status = AuthenticateUser(authData.Username, authData.Password, authData.TenantID, out authData.Roles, out si, out authData.SessionContext, out connectionstring);
                }
                else
                {
                    authData.Status = AuthenticateUser(authData.Username, authData.Password, authData.TenantID, authData.Role, out authData.Roles, out si, out authData.SessionContext, out connectionstring);
                }
                if (authData.Status == HttpAuthStatus.Ok)
                {
                    if (authData.Role.IsNullOrEmpty()) //In case no role were selected/provided, si & sessionContext.CurrentRole are different representations of (probably) the same role
                    {
                        authData.Role = !String.IsNullOrEmpty(si.KeyInfo.Role) ? si.KeyInfo.Role : authData.SessionContext.CurrentRole();
                    }
                    authData.SessionKey = si.GetSessionKey();
                    authData.Username = si.LoginId; //after autentication username may case insensitive
                }
            }
            return authData;
        }

        /// <summary>
        /// Treats the second Basic credential, the text after the first colon, as the API key; the
        /// first part is not used. Credentials[1] exists because Ok is set only when the split gave
        /// two parts. On success TenantID comes from the session key, with an empty value turned
        /// into null.
        /// </summary>
        internal static HttpAuthData AuthenticateAPIKey(this HttpAuthRawData authRawData)
        {
            var authData = new HttpAuthData { Status = authRawData.Status.Convert<HttpAuthStatus>() };
            if (authRawData.Status == HttpAuthRawStatus.Ok)
            {
                SessionInfo si;
                var apikey = authRawData.Credentials[1];
                authData.Status = AuthenticateAPIKey(apikey, out authData.Roles, out si, out authData.SessionContext);
                if (authData.Status == HttpAuthStatus.Ok)
                {
                    authData.SessionKey = si.GetSessionKey();
                    authData.TenantID = authData.SessionKey.TenantID.GetValueOrNullIfEmpty();
                    authData.Role = !string.IsNullOrEmpty(si.KeyInfo.Role) ? si.KeyInfo.Role : authData.SessionContext.CurrentRole();
                    authData.Username = si.LoginId;
                }
            }
            return authData;
        }

        /// <summary>
        /// Same shape as AuthenticateAPIKey, but the second Basic credential is a session key
        /// string that is validated directly, with no config-service login.
        /// </summary>
        internal static HttpAuthData AuthenticateSessionKey(this HttpAuthRawData authRawData)
        {
            var authData = new HttpAuthData { Status = authRawData.Status.Convert<HttpAuthStatus>() };
            if (authRawData.Status == HttpAuthRawStatus.Ok)
            {
                SessionInfo si;
                var skey = authRawData.Credentials[1];
                authData.Status = SessionKeyStringExtensions.ValidateSession(skey, out authData.Roles, out si, out authData.SessionContext);
                if (authData.Status == HttpAuthStatus.Ok)
                {
                    authData.SessionKey = si.GetSessionKey();
                    authData.TenantID = authData.SessionKey.TenantID.GetValueOrNullIfEmpty();
                    authData.Role = !String.IsNullOrEmpty(si.KeyInfo.Role) ? si.KeyInfo.Role : authData.SessionContext.CurrentRole();
                    authData.Username = si.LoginId;
                }
            }
            return authData;
        }

        /// <summary>
        /// Splits the first Basic credential into an optional tenant, a username and an optional
        /// role. "acme\jdoe#Admin" gives tenant acme, user jdoe and role Admin. "jdoe#Admin" takes
        /// the tenant from the client request URL host. The password is the second credential, with
        /// an empty value turned into null.
        /// </summary>
        internal static HttpAuthData ParseAuthHeader(this HttpAuthRawData authRawData)
        {
            var authData = new HttpAuthData { Status = authRawData.Status.Convert<HttpAuthStatus>() };
            if (authRawData.Status == HttpAuthRawStatus.Ok)
            {
                authData.Password = authRawData.Credentials[1].GetValueOrNullIfEmpty();
                var usernameParts = authRawData.Credentials[0].Split('\\');
                if (usernameParts.Length == 2) // tenant and username were provided by rest caller
                {
                    authData.TenantID = usernameParts[0].GetValueOrNullIfEmpty();
                    authData.Username = usernameParts[1].GetValueOrNullIfEmpty();
                }
                else if (usernameParts.Length > 2) // invalid; multiple \ used within username
                {
                    authData.Status = HttpAuthStatus.InvalidUserName_MultipleSeparators;
                }
                else // optional tenant omitted from multipart username
                {
                    var context = ContextConverter.Convert(HttpContext.Current);
                    authData.TenantID = UrlResolver.GetClientRequestUrl(context?.Request).Host;
                }
                // The first delegate splits the username found after a backslash. The second
                // splits the raw first credential and serves the branches above that set no
                // username.
                usernameParts = authData.Username.WithNotNullOrEmpty(username => username.Split('#'), 
                    () => authRawData.Credentials[0].Split('#'));
                // A single '#'-part means no role was given; empty text becomes null.
                if (usernameParts.Length == 1) // no optional role provided
                {
                    authData.Username = usernameParts[0].GetValueOrNullIfEmpty();
                }
                else if (usernameParts.Length == 2) // optional role was provided
                {
                    authData.Username = usernameParts[0].GetValueOrNullIfEmpty();
                    authData.Role = usernameParts[1].GetValueOrNullIfEmpty();
                }
                else if (usernameParts.Length > 2) // invalid; multiple # used within username or role was not URL-enabled
                {
                    authData.Status = HttpAuthStatus.InvalidUserName_MultionalOptionsNotEncoded;
                }
            }
            return authData;
        }

        /// <summary>
        /// Splits the header at whitespace into scheme and value, so "Basic &lt;base64&gt;" gives
        /// two parts. A missing value or an extra space gives InvalidAuthHeader. A null header, for
        /// example when the Authorization header is absent, is reported as NullAuthHeader instead
        /// of throwing.
        /// </summary>
        public static HttpAuthRawData ParseAuthHeaderRaw(this string authHeader)
        {
            if (authHeader == null)
            {
                return new HttpAuthRawData { Status = HttpAuthRawStatus.NullAuthHeader };
            }

            var splitAuthHeader = authHeader.Split();          
            if (splitAuthHeader.Length != 2)
            {
                return new HttpAuthRawData { Status = HttpAuthRawStatus.InvalidAuthHeader };
            }

            HttpAuthSchemeType schemeType;
            if (EnumExtensions.TryParse(splitAuthHeader[0], out schemeType))
            {
                // Parse whole authHeader; throws exception if control reaches not a proper Enum value
                return ParseAuthHeaderMethods[schemeType](splitAuthHeader[1]);
            }
            // Reached when the first word does not parse as an HttpAuthSchemeType.
            return new HttpAuthRawData { Status = HttpAuthRawStatus.UnknownScheme };
        }
    }
}
