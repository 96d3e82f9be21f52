/*
 * Authenticates users into tenants and validates their sessions. Logins by password, domain,
 * anonymous, API key, internal API and biometric token all go to the configuration service, which
 * returns a TenantDbAuth. Each success becomes a SessionInfo through SessionInfo.Get with
 * connection parameters built from that result. Password logins can fall back to the user's
 * SSO/LDAP logins, and account locking is checked before and after the credential check.
 * ValidateSession parses a session key, then checks the tenant, the stored session, expiry, hash,
 * versions and maintenance mode, and renews the session when asked. Tenant configurations are
 * cached in HeatCacheController, with a sentinel for tenants that were looked up and not found.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;
using DataLayer.Security.SecurityHistory;
using HEAT.Legacy.Authentication.Sso;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using HEAT.Cache.InMemory.Configuration;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.Services;
using SaaS.WebUI.Context;
using ServiceManager.Service.Common;
using ServiceManager.Logging;
using ServiceManager.Configuration.Model;
using System.Data;
using Microsoft.Rest;
using SaaS.WebUI.RestAPI.Interfaces;
using Constants = SaaS.WebUI.RestAPI.Base.Constants;
using SaaS.WebUI.RestAPI.Base;
using SaaS.WebUI.Extensions.Utils;
using DataLayer.ConnectionSettings;

namespace SaaS.WebUI.Management
{
    /// <summary>
    /// Instance methods share the per-tenant sync dictionary and go through GetTenantConfig. Most
    /// of the authentication work is in static helpers that reach the configuration service through
    /// the ConfigServiceApi property.
    /// </summary>
    sealed internal class FarmServer : IManagement
    {
        /// <summary>
        /// Short aliases for ErrorCode values. ValidateSession passes them with its warning
        /// messages when a session fails a check.
        /// </summary>
        const ErrorCode GET_BUILD_VERSION = ErrorCode.CannotAccessSM32Dll;
        const ErrorCode INVALID_SESSION_KEY = ErrorCode.InvalidSessionKey;
        const ErrorCode INCORRECT_SESSION_KEY_HASH_VALUE = ErrorCode.IncorrectSessionKeyHashValue;
        const ErrorCode INCORRECT_DATABASE_VERSION = ErrorCode.InvalidDatabaseVersion;
        const ErrorCode INCORRECT_BUILD_VERSION = ErrorCode.InvalidBuildVersion;
        const ErrorCode EXPIRED_SESSION = ErrorCode.ExpiredSession;
        const ErrorCode TENANT_IN_MAINTENANCE_MODE = ErrorCode.TenantInMaintenanceMode;

        /// <summary>
        /// Holds one object per tenant id. GetTenantConfig adds the entry the first time that
        /// tenant is looked up; entries are never removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();

        public FarmServer()
        {
        }

        /// <summary>
        /// Lazy with the default thread-safety mode builds the storage once, on first access to
        /// SmtpConfigStorage, and every FarmServer instance shares it.
        /// </summary>
        private static readonly Lazy<SmtpConfigStorage> _smtpConfigStorage = new Lazy<SmtpConfigStorage>(() => new SmtpConfigStorage());
        public SmtpConfigStorage SmtpConfigStorage { get { return _smtpConfigStorage.Value; } }
        /// <summary>
        /// Static, so every instance and every static helper below writes through the same
        /// LogAccess.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Queries the configuration service on every call, with no caching here, and returns only
        /// the tenant URLs of the active tenants.
        /// </summary>
        public List<string> GetAllApplicationIds()
        {
            return GetActiveTenantDisplayNames().Select(cfg => cfg.TenantUrl).ToList();
        }

        /// <summary>
        /// Pairs each active tenant's display name with its URL. The URL is the value the other
        /// methods take as appId.
        /// </summary>
        public List<NameDisplayPair> GetAllApplicationNames()
        {
            return GetActiveTenantDisplayNames().Select(cfg => new NameDisplayPair
            {
                DisplayName = cfg.DisplayName,
                Name = cfg.TenantUrl
            }).ToList();
        }


        /// <summary>
        /// The helper builds a dictionary keyed by TenantUrl, so a duplicate URL from the service
        /// makes ToDictionary throw ArgumentException before any pair is returned.
        /// </summary>
        public List<NameDisplayPair> GetAllApplicationNamesWithSelfRegistration()
        {
            return GetActiveTenantsWithSelfRegistration().Values.Select(cfg => new NameDisplayPair
            {
                DisplayName = cfg.DisplayName,
                Name = cfg.TenantUrl
            }).ToList();
        }

        /// <summary>
        /// A null id returns null without touching the cache. Any other id goes through the cached
        /// lookup, which also yields null for unknown tenants and while the configuration service
        /// is unreachable.
        /// </summary>
        public TenantConfig GetConfiguration(string sId)
        {
            if (sId == null)
                return null;
            return GetTenantConfig(sId);
        }

        /// <summary>
        /// Password login using the current ASP.NET request for the client IP and user agent.
        /// ssoAuthInfo is left null on success and on most failures; it is only meaningful when the
        /// caller catches an SSO-required exception.
        /// </summary>
        public SessionInfo AuthenticateUser(string appId, string userName, string password, out SsoLogin ssoAuthInfo)
        {
            return AuthenticateUserInternal(appId, userName, password, true,
                                    new HttpContextWrapper(HttpContext.Current), out ssoAuthInfo);
        }
        /// <summary>
        /// Completes a login through an external provider whose SaaS part has already produced
        /// auth. When the tenant has a database provider and the named provider is LDAP, the
        /// password is checked against LDAP and auth is replaced. If the final status is not
        /// Success, the caller gets SsoAuthRequiredException carrying ssoLogin. A wrong LDAP
        /// password surfaces earlier as ValidateSessionException from AuthenticateLDAPInternal.
        /// </summary>
        public static TenantDbAuth AuthenticateExternalOrLDAP(string appId, string userName, string password, SsoLogin ssoLogin, string buildVersion, string userIpAddress, string userAgent, TenantDbAuth auth)
        {
            var cps = new ConnectionParams(auth.ProviderName, auth.ConnectionString, auth.UseServerTimeZone, appId);
            if (!String.IsNullOrEmpty(cps.Provider))
            {
                using (var connection = new Connection(cps))
                {
                    var loginProvider = ProviderRecord.GetProviderRecord(ssoLogin.ProviderName, new DatabaseProviderSource(connection), true);
                    if (loginProvider.ProviderType == ExternalAuthenticationType.LDAP)
                    {
                        // Trusted-agent mode is on only when the global constant exists and its
                        // value is "True", compared case-insensitively. A missing constant or any
                        // other value selects direct LDAP binding.
                        GlobalConstant globalConstant = GlobalConstants.getGlobalConstantByName(ENABlE_TRUSTED_AGENT, connection);
                        bool isTrustedAgentEnabled = globalConstant != null && globalConstant.Value.Equals("True", StringComparison.OrdinalIgnoreCase);
                        auth = AuthenticateLDAPInternal((LdapProviderRecord)loginProvider, ssoLogin.LoginId, password, appId, cps, userName,
                          buildVersion, userIpAddress, auth.SessionId, isTrustedAgentEnabled);
                    }
                }
            }
            // Non-LDAP providers and tenants without a provider reach this check with the original
            // status, so a non-successful auth sends the user to the provider's SSO flow.
            if (auth.AuthenticationStatus != AuthenticationStatus.Success)
            {
                throw new SsoAuthRequiredException(ssoLogin);
            }

            return auth;
        }

        /// <summary>
        /// Two fixed login names, compared case-insensitively, are still allowed while their tenant
        /// is in maintenance. ValidateSession, GetCredentials and both interactive login paths rely
        /// on this check.
        /// </summary>
        public static bool UserCanLoginInMaintenance(string userName)
        {
            //exception for bradalin.admin and InternalServices users
            return String.Equals(userName, "bradalin.admin",
                                 StringComparison.OrdinalIgnoreCase) || String.Equals(userName, "InternalServices",
                                                                                      StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// No password is checked here; the configuration service authenticates the name for the
        /// tenant and build version. A null result from the service returns null rather than
        /// throwing.
        /// </summary>
        public SessionInfo AuthenticateDomainUser(string appId, string userName)
        {
            SessionInfo retVal = null;
            string buildVersion = ManagementUtils.GetBuildVersion();

            TenantDbAuth auth = ConfigServiceApi.AuthenticateDomainUserWithBuildVersion(appId, userName, buildVersion);
            if (auth != null)
            {
                ConnectionParams cps = new ConnectionParams(auth.ProviderName, auth.ConnectionString, auth.UseServerTimeZone, auth.TenantId);
                // The final true is the same argument that AuthenticateAPI fills from its
                // checkDbVersion parameter.
                retVal = SessionInfo.Get(auth.TenantId, auth.SessionId, cps, true);
            }
            return retVal;
        }

        /// <summary>
        /// Logs in with the tenant's configured anonymous login id against the tenant URL.
        /// tenantConfig must not be null, because its properties are read before any check.
        /// </summary>
        public SessionInfo AuthenticateAnonymousUser(TenantConfig tenantConfig)
        {
            SessionInfo retVal = null;
            string buildVersion = ManagementUtils.GetBuildVersion();

            string loginID = tenantConfig.AnonymousLoginID;
            string tenantUrl = tenantConfig.TenantUrl;

            TenantDbAuth auth = ConfigServiceApi.AuthenticateAnonymousUserWithBuildVersion(tenantUrl, loginID, buildVersion);
            if (auth != null)
            {
                ConnectionParams cps = new ConnectionParams(auth.ProviderName, auth.ConnectionString, auth.UseServerTimeZone, auth.TenantId);
                retVal = SessionInfo.Get(auth.TenantId, auth.SessionId, cps, true);
            }
            return retVal;
        }
        /// <summary>
        /// Goes through the non-password branch of AuthenticateUserInternal, so the SSO fallback
        /// loop never runs. The SSO output is discarded.
        /// </summary>
        public SessionInfo AuthenticateUserById(string appId, string userName, bool checkDbVersion, ISessionContext context)
        {
            return AuthenticateUserInternal(appId, userName, null, false, new HttpContextWrapper(HttpContext.Current), out _);
        }

        /// <summary>
        /// Always authenticates as the fixed internal services login for the tenant. Unlike the
        /// domain and anonymous paths, a null result throws instead of returning null.
        /// </summary>
        public SessionInfo AuthenticateAPI(string appId, bool checkDbVersion)
        {
            var buildVersion = ManagementUtils.GetBuildVersion();
            var auth = ServiceFactory.GetService<IConfigServiceAPI>().AuthenticateAPIWithBuildVersion("InternalServices", appId, buildVersion);
            if (auth == null)
                throw new Exception(S._S("Cannot authenticate user"));
            var cps = new ConnectionParams(auth.ProviderName, auth.ConnectionString, auth.UseServerTimeZone, auth.TenantId);
            return SessionInfo.Get(auth.TenantId, auth.SessionId, cps, checkDbVersion);
        }

        /// <summary>
        /// The key is checked together with a tenant, login id and role, using the raw
        /// UserHostAddress of the request. Any non-success status is rethrown as
        /// ValidateSessionException; Enum.ToObject with the same enum type keeps the value
        /// unchanged.
        /// </summary>
        public SessionInfo AuthenticateAPIKey(string key, string tenant, string loginId, string role)
        {
            // Generate a SessionInfo;
            HttpRequest currentRequest = HttpContext.Current.Request;
            string userHostAddress = currentRequest.UserHostAddress;
            string userAgent = currentRequest.UserAgent;

            var auth = ServiceFactory.GetService<IConfigServiceAPI>().AuthenticateWithAPIKeyAndUser(key, userHostAddress, userAgent, tenant, loginId, role);

            if (auth.AuthenticationStatus != AuthenticationStatus.Success)
            {
                throw new ValidateSessionException((AuthenticationStatus)Enum.ToObject(typeof(AuthenticationStatus), auth.AuthenticationStatus));
            }
            Microsoft.AspNetCore.Http.HttpContext context = ContextConverter.Convert(HttpContext.Current);
            // The informational log entry carries its message inside an Exception object, as the
            // other login logs in this class do.
            _logger.LogInfo(SubSystemID.WEBUI_FARMSERVER, LoggingContext.FromHttpContext(context), new Exception($"Login with API key to appID '{auth.TenantId}'"));

            var cps = new ConnectionParams(auth.ProviderName, auth.ConnectionString, auth.UseServerTimeZone, auth.TenantId);
            return SessionInfo.Get(auth.TenantId, auth.SessionId, cps, true);
        }

        /// <summary>
        /// Biometric login for a registered device. It shares the account-locking and maintenance
        /// rules of password login but has no SSO fallback loop.
        /// </summary>
        public SessionInfo AuthenticateBioMetricUser(string appId, string deviceId, string userName, string bioMetricToken, out SsoLogin ssoAuthInfo)
        {
            return AuthenticateBioMetricUserInternal(deviceId, appId, userName, bioMetricToken,
                                    new HttpContextWrapper(HttpContext.Current), out ssoAuthInfo);
        }

        /// <summary>
        /// Resolves the login id tied to a device within a tenant by delegating to
        /// AuthenticationUtilities.
        /// </summary>
        public string GetLoginId(string deviceId, string tenantId)
        {
            return GetLoginIdInternal(deviceId, tenantId);
        }
        /// <summary>
        /// Tenant-level API key login where the tenant comes from the request URL rather than a
        /// parameter. The client IP is read through ServiceAPICommon.GetIpValue, unlike the
        /// UserHostAddress used by the other overload.
        /// </summary>
        public SessionInfo AuthenticateAPIKey(string key)
        {
            // Generate a SessionInfo;
            string userHostAddress = ServiceAPICommon.GetIpValue(HttpContext.Current.Request);
            string userAgent = HttpContext.Current.Request.UserAgent;
            Microsoft.AspNetCore.Http.HttpContext context = ContextConverter.Convert(HttpContext.Current);

            var fullReqUri = UrlResolver.GetClientRequestUrl(context.Request);
            string tenantId = ManagementInstance.GetId(fullReqUri);
            var auth = ConfigServiceApi.AuthenticateWithTenantAPIKey(key, userHostAddress, userAgent, tenantId);

            if (auth.AuthenticationStatus != AuthenticationStatus.Success)
            {
                throw new ValidateSessionException((AuthenticationStatus)Enum.ToObject(typeof(AuthenticationStatus), auth.AuthenticationStatus));
            }

            _logger.LogInfo(SubSystemID.WEBUI_FARMSERVER, LoggingContext.FromHttpContext(context), new Exception($"Login with API key to appID '{auth.TenantId}'"));

            var cps = new ConnectionParams(auth.ProviderName, auth.ConnectionString, auth.UseServerTimeZone, auth.TenantId);
            return SessionInfo.Get(auth.TenantId, auth.SessionId, cps, true);

        }

        /// <summary>
        /// Light lookup that skips the hash, version, maintenance and user checks of
        /// ValidateSession. It returns null for a key that does not parse, for an unknown tenant,
        /// for a missing session, and for an expired one unless allowExpired is true.
        /// </summary>
        public SessionInfo GetUnsafeSession(string sessionKeyString, bool allowExpired)
        {
            var sessionKey = SessionKey.Parse(sessionKeyString);
            if (sessionKey == null)
                return null;

            if (GetTenantConfig(sessionKey.TenantID) == null)
                return null;


            SessionInfo sessionInfo = GetSessionFromCache(sessionKey);
            if (!allowExpired && sessionInfo != null)
            {
                if (sessionInfo.IsExpired)
                    return null;
            }

            return sessionInfo;
        }


        /// <summary>
        /// Returns the session key of an internal login, or null if that login fails or the service
        /// throws. Exceptions are logged as warnings and not rethrown. Empty arguments are the only
        /// case that throws.
        /// </summary>
        private static string AuthenticateInternalUser(string tenantId, string loginId = "InternalServices")
        {
            // Don't authenticate for empty login ids
            if (String.IsNullOrEmpty(loginId) || String.IsNullOrEmpty(tenantId))
            {
                // The message concatenates both values, so both being empty yields "Empty
                // parameter or ".
                throw new ArgumentNullException("Empty parameter" + loginId + " or " + tenantId);
            }
            TenantDbAuth auth;
            try
            {
                auth = ConfigServiceApi.AuthenticateAPI(loginId, tenantId);
            }
            catch (Exception ex)
            {
                _logger.LogWarn(SubSystemID.WEBUI_FARMSERVER,
                    LoggingContext.FromParameters(tenantId, loginId, string.Empty, string.Empty), ex);
                return null;
            }

            return auth != null && auth.AuthenticationStatus == AuthenticationStatus.Success
                       ? auth.SessionKey
                       : null;
        }

        /// <summary>
        /// Finds connection parameters in three steps: the per-session ODB entry, then a cache
        /// entry per tenant, then the tenant record from the configuration service. The fetched
        /// record is cached with the default configuration. For tenant "t1" the cache key is
        /// "t1_EnsureConnectionParamsForSessioncache", shared by all sessions of that tenant.
        /// </summary>
        private ConnectionParams EnsureConnectionParamsForSession(SessionInfo sessionInfo, string tenantId, string sessionId)
        {
            var cps = ODB.GetConnectionParams(tenantId, sessionId);
            if (cps == null)
            {
                cps = HeatCacheController.Cache.GetValue<ConnectionParams>(tenantId + "_EnsureConnectionParamsForSessioncache");
                if (cps == null)
                {
                    TenantSetting ldr = ConfigServiceApi.GetTenant(tenantId);
                    cps = new ConnectionParams(ldr.TenantRecord.ProviderName, ldr.TenantRecord.DBConnectionString,
                        ldr.TenantRecord.UseServerTimeZone, ldr.TenantRecord.TenantId);

                    ICacheConfiguration cacheConfig = new DefaultCacheConfiguration();

                    HeatCacheController.Cache.Insert(tenantId + "_EnsureConnectionParamsForSessioncache", cps, cacheConfig);
                }
            }

            return cps;
        }

        /// <summary>
        /// Runs the checks in a fixed order, each failure throwing ValidateSessionException with
        /// its own status. The order is: key format, tenant exists, session found, not expired,
        /// hash valid, versions valid (only when no renewal is due), maintenance exemption,
        /// renewal, and the expected user. Renewal comes after all rejections, so an invalid
        /// session is never renewed.
        /// </summary>
        public SessionInfo ValidateSession(string sessionKeyStr, bool prolongateSession, string expectedUser)
        {
            var sessionKey = SessionKey.Parse(sessionKeyStr);
            LoggingContext loggingContext = null;
            Microsoft.AspNetCore.Http.HttpContext context = ContextConverter.Convert(HttpContext.Current);
            if (sessionKey == null)
            {
                loggingContext = LoggingContext.FromHttpContext(context);
                _logger.LogDebug(SubSystemID.WEBUI_FARMSERVER, loggingContext, $"Invalid session key format: {sessionKeyStr}");
                throw new ValidateSessionException(AuthenticationStatus.InvalidSessionKeyFormat);
            }

            TenantConfig tenantConfig = GetTenantConfig(sessionKey.TenantID);
            if (tenantConfig == null)
            {
                throw new ValidateSessionException(AuthenticationStatus.InvalidTenant);
            }

            SessionInfo sessionInfo = GetSessionFromCache(sessionKey);
            if (sessionInfo == null)
            {
                throw new ValidateSessionException(AuthenticationStatus.TokenNotFound);
            }

            // From here on, log entries carry the session's tenant, login, role and id rather than
            // only the HTTP context.
            loggingContext = LoggingContext.FromParameters(sessionInfo.TenantId, sessionInfo.LoginId, sessionInfo.KeyInfo.Role, sessionInfo.SessionId);

            // The delegate captures loggingContext and logs every failure as a warning. The error
            // code argument travels with the call but only the message is written.
            Action<string, ErrorCode> loggingFunc = delegate (string message, ErrorCode errorCode)
            {
                _logger.LogWarn(SubSystemID.WEBUI_FARMSERVER, loggingContext, new Exception(message));
            };

            // Expiry is checked before the hash, so an expired session is reported as
            // ExpiredSession even if its hash would also fail.
            if (sessionInfo.IsExpired)
            {
                _logger.LogInfo(SubSystemID.WEBUI_FARMSERVER, loggingContext, $"Expired session {sessionKey.SessionID}; expiration is {sessionInfo.KeyInfo.Expiration}.");
                throw new ValidateSessionException(AuthenticationStatus.ExpiredSession);
            }

            if (!sessionInfo.IsHashValid())
            {
                loggingFunc(
                    "Invalid secondary key hash value " + sessionInfo.KeyInfo.Value + ".", INCORRECT_SESSION_KEY_HASH_VALUE);
                throw new ValidateSessionException(AuthenticationStatus.InvalidSessionKeyFormat);
            }

            // Database and build versions are checked only for sessions that are not due for
            // renewal. A session due for renewal skips these checks. When prolongateSession is
            // true it is reissued with the current build version below; otherwise it is returned
            // as it is.
            if (!sessionInfo.NeedRenew)
            {
                if (!sessionInfo.IsDbVersionValid())
                {
                    loggingFunc(
                        "Invalid database version: got " + sessionInfo.KeyInfo.DBRevision + ", expected " + MetaDBMaintain.ExpectedDBRevision() + ".",
                        INCORRECT_DATABASE_VERSION);
                    throw new ValidateSessionException(AuthenticationStatus.InvalidVersion);
                }

                // GetBuildVersion is called again for the message, so the expected value logged is
                // the one current at failure time.
                if (!sessionInfo.IsBuildVersionValid(ManagementUtils.GetBuildVersion()))
                {
                    loggingFunc(
                        "Invalid build version: got " + sessionInfo.KeyInfo.BuildVersion + ", expected " + ManagementUtils.GetBuildVersion() + ".",
                        INCORRECT_BUILD_VERSION);
                    throw new ValidateSessionException(AuthenticationStatus.InvalidVersion);
                }
            }

            if (tenantConfig.IsInMaintenanceMode)
            {
                //exception for bradalin.admin and InternalServices users
                if (!UserCanLoginInMaintenance(sessionInfo.LoginId))
                {
                    loggingFunc(
                        "Tenant " + sessionKey.TenantID + " is in maintenance mode.",
                        TENANT_IN_MAINTENANCE_MODE);

                    throw new ValidateSessionException(AuthenticationStatus.TenantMaintenance);
                }
            }

            // GetCredentials throws on any failure except the maintenance exemption. The renewed
            // SessionInfo replaces the old one, so callers get the new expiration and renew start.
            if (sessionInfo.NeedRenew && prolongateSession)
            {
                TenantDbAuth db = GetCredentials(sessionKeyStr, ManagementUtils.GetBuildVersion());
                ConnectionParams cps = new ConnectionParams(db.ProviderName, db.ConnectionString, db.UseServerTimeZone, db.TenantId);
                sessionInfo = SessionInfo.Get(db.TenantId, db.SessionId, cps, true);

                _logger.LogDebug(SubSystemID.WEBUI_FARMSERVER, loggingContext, $"Session {sessionKey.SessionID} has been renewed; expiration is now {sessionInfo.KeyInfo.Expiration}, renew start is now {sessionInfo.KeyInfo.RenewStart}.");
            }

            // A null expectedUser skips this check. Otherwise the login id stored with the session
            // must match the caller's value, ignoring case, or validation fails after any renewal
            // already done.
            if (expectedUser != null && !string.Equals(expectedUser, sessionInfo.LoginId, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError(SubSystemID.WEBUI_FARMSERVER, loggingContext, $"LoginId in session cookie for session {sessionKey.SessionID} was changed; should be {sessionInfo.LoginId}, cookie specifies {expectedUser}.");
                throw new ValidateSessionException(AuthenticationStatus.SsoHijackAttack);
            }

            return sessionInfo;
        }

        /// <summary>
        /// Reads the stored session, reloading it through fresh connection parameters when it is
        /// missing or the key carries a newer version. For example, key version 3 against a stored
        /// version 2 forces the reload; version 2 against 2 keeps the stored object.
        /// </summary>
        private SessionInfo GetSessionFromCache(SessionKey sessionKey)
        {
            var sessionInfo = SessionInfo.Get(sessionKey.TenantID, sessionKey.SessionID);

            // Renew the connect params on stale session info.
            if (sessionInfo == null || sessionKey.Version > sessionInfo.KeyInfo.Version)
            {
                var cps = EnsureConnectionParamsForSession(sessionInfo, sessionKey.TenantID, sessionKey.SessionID);
                sessionInfo = SessionInfo.Get(sessionKey.TenantID, sessionKey.SessionID, cps, true);
            }

            return sessionInfo;
        }

        public string GetSurveyURL()
        {
            return ConfigServiceApi.GetSurveyURL();
        }

        /// <summary>
        /// Converts each external login record of the user for the given provider type into an
        /// SsoLogin of login id and provider name.
        /// </summary>
        public SsoLogin[] GetUserExternalLogins(string appId, string userName, ExternalAuthenticationType providerType)
        {
            var logins = ConfigServiceApi.GetUserExternalLogins(appId, userName, providerType);

            return logins.Select(info => new SsoLogin(info.LoginId, info.ProviderName)).ToArray();
        }

        /// <summary>
        /// The service returns a string array: index 0 becomes the pair's key (the SaaS login), and
        /// indexes 1 and 2 build the SsoLogin in the same login-id, provider-name order as
        /// GetUserExternalLogins. A null result gives a default pair whose key and value are both
        /// null.
        /// </summary>
        public KeyValuePair<string, SsoLogin> GetSaaSLoginFromExternalLogin(string appId, string externalLoginId, ExternalAuthenticationType providerType, string emailForExistingProfile, string providerName)
        {
            var loginInfo = ConfigServiceApi.GetSaaSLoginFromExternalLogin(appId, externalLoginId, providerType, emailForExistingProfile, providerName);
            if (loginInfo == null)
                return default(KeyValuePair<string, SsoLogin>);

            return new KeyValuePair<string, SsoLogin>(loginInfo[0], new SsoLogin(loginInfo[1], loginInfo[2]));
        }

        public bool IsSelfRegistrationEnabled(string tenantId)
        {
            return ConfigServiceApi.GetTenantSelfRegistration(tenantId);
        }

        public string GetAnonymousInfo(string tenantId)
        {
            return ConfigServiceApi.GetAnonymousInfo(tenantId);
        }

        /// <summary>
        /// Resolved from ServiceFactory on every access rather than stored, so each static helper
        /// sees whatever service is currently registered.
        /// </summary>
        static IConfigServiceAPI ConfigServiceApi
        {
            get
            {
                return ServiceFactory.GetService<IConfigServiceAPI>();
            }
        }

        #region helper methods

        /// <summary>
        /// Asks the service to reissue credentials for an existing session key at the given build
        /// version. ValidateSessionException from the service is logged at debug level and
        /// rethrown. A returned non-success status is turned into the same exception, except
        /// maintenance for the exempt logins, which is rewritten to Success on the returned object.
        /// </summary>
        static TenantDbAuth GetCredentials(string sessionKeyStr, string buildVersion)
        {
            // The key was already parsed by ValidateSession before this call; a key that does not
            // parse here would fail on sk.TenantID.
            var sk = SessionKey.Parse(sessionKeyStr);
            var context = LoggingContext.FromParameters(sk.TenantID, "", "", sk.SessionID);
            _logger.LogDebug(SubSystemID.WEBUI_FARMSERVER, context, new Exception("Getting build version in FarmServer."));
            var dbAuth = default(TenantDbAuth);

            try
            {
                dbAuth = ConfigServiceApi.GetCredentialsWithBuildVersion(sessionKeyStr, buildVersion);
            }
            catch (ValidateSessionException ex)
            {
                _logger.LogDebug(SubSystemID.WEBUI_FARMSERVER, context, ex
                    , $"GetCredentialsWithBuildVersion failed with ValidateSessionException {ex.ExceptionReason.ToString()};");
                throw;
            }

            if (dbAuth.AuthenticationStatus != AuthenticationStatus.Success)
            {
                //exception for bradalin.admin and InternalServices users
                if (dbAuth.AuthenticationStatus == AuthenticationStatus.TenantMaintenance && UserCanLoginInMaintenance(dbAuth.LoginId))
                {
                    dbAuth.AuthenticationStatus = AuthenticationStatus.Success;
                    return dbAuth;
                }
                throw new ValidateSessionException((AuthenticationStatus)Enum.ToObject(typeof(AuthenticationStatus), dbAuth.AuthenticationStatus));
            }

            return dbAuth;
        }

        /// <summary>
        /// Thin pass-through so the public list methods share one service query.
        /// </summary>
        static IEnumerable<TenantDisplayName> GetActiveTenantDisplayNames()
        {
            return ConfigServiceApi.GetActiveTenantDisplayNames();
        }

        /// <summary>
        /// Keys the result by TenantUrl for callers that look tenants up by URL;
        /// GetAllApplicationNamesWithSelfRegistration reads only the values.
        /// </summary>
        static Dictionary<string, TenantConfig> GetActiveTenantsWithSelfRegistration()
        {
            return ConfigServiceApi.GetActiveTenantsWithSelfRegistration().ToDictionary(t => t.TenantUrl, t => t);
        }

        /// <summary>
        /// Cached tenant lookup with three outcomes. A hit returns the cached config. The sentinel
        /// means the tenant is known to be absent and returns null. A miss asks the service and
        /// caches either the config or the sentinel with the default cache configuration. When the
        /// service throws, null is cached for 60 seconds and null is returned.
        /// </summary>
        internal TenantConfig GetTenantConfig(string tenantId)
        {
            string key = SecurityController.GetTenantCofigurationCacheKey(tenantId).ToString();
            _tenantSyncObject.GetOrAdd(tenantId, k => new object());
            // A cached null from the failure branch reads back as null too, so for the next 60
            // seconds each call re-enters the miss path.
            TenantConfig config = HeatCacheController.Cache.GetValue<TenantConfig>(key);
            if (config == null)
            {
                try
                {
                    TenantConfig config2 = ServiceFactory.GetService<IConfigServiceAPI>().GetActiveTenantById(tenantId);
                    if (config2 == null)
                        HeatCacheController.Cache.Insert(key, s_NotFoundTenantConfig, new DefaultCacheConfiguration());
                    else
                        HeatCacheController.Cache.Insert(key, config2, new DefaultCacheConfiguration());
                    config = config2;
                }
                catch (Exception)
                {
                    //if centralconfig is not accessible, cache null for 1 minute
                    //so we try to read later again and can repair after a while if centralconfig is online again
                    ICacheConfiguration cacheConfig = new global::HEAT.Cache.InMemory.Configuration.InMemoryCacheConfiguration();
                    cacheConfig.Expiration = TimeSpan.FromSeconds(60);
                    HeatCacheController.Cache.Insert<TenantConfig>(key, null, cacheConfig);
                    config = null;
                }
            }
            else if (config == s_NotFoundTenantConfig)
            {
                config = null;
            }
            return config;
        }
        /// <summary>
        /// Stored in the cache in place of a missing tenant, because a cached null cannot be told
        /// apart from a cache miss.
        /// </summary>
        private static readonly TenantConfig s_NotFoundTenantConfig = new TenantConfig();

        /// <summary>
        /// Name of the global constant that switches LDAP checks to the trusted agent.
        /// </summary>
        const string ENABlE_TRUSTED_AGENT = "EnableTrustedAgent";

        /// <summary>
        /// Checks an LDAP password and, on success, starts a SaaS session for userName, which may
        /// differ from ldapLoginId. An empty password is rejected before any LDAP traffic. Each
        /// rejection traces a password error, records a failed website login in the security
        /// history and throws InvalidSCCredentials. The SSO loop in AuthenticateUserInternal
        /// catches that status to try the next record.
        /// </summary>
        static private TenantDbAuth AuthenticateLDAPInternal(LdapProviderRecord ldapProviderInfo, string ldapLoginId, string password, string appId,
            ConnectionParams cp, string userName, string buildVersion, string userIpAddress, string sessionId, bool isTrustedAgentEnabled)
        {
            var context = HttpContext.Current;
            if (string.IsNullOrEmpty(password))
            {
                SecurityTrace.Instance.TraceEvent(new SecurityEvent(appId, SecurityEventType.PasswordError));
                SecurityHistoryController.OnLogin(cp, null, userName, userIpAddress,
                         LoginType.Website, string.Empty, 0, null, null, false, context.Request.UserAgent, ldapProviderInfo);

                var exc = new ValidateSessionException(AuthenticationStatus.InvalidSCCredentials);
                _logger.LogWarn(SubSystemID.WEBUI_FARMSERVER,
                    LoggingContext.FromParameters(appId, userName, string.Empty, sessionId), exc, $"Access denied in AuthenticateLDAP (1) for user '{userName}'", context.Request.UserHostAddress);

                throw exc;
            }

            // With SSL on and no colon anywhere in the URL, the standard LDAPS port is appended;
            // for example "dc01" becomes "dc01:636". A URL that already contains a colon is left
            // unchanged.
            var ldapConnectionString = ldapProviderInfo.Url;
            var useSsl = ldapProviderInfo.UseSsl;
            if (useSsl && ldapConnectionString.IndexOf(':') < 0)
            {
                ldapConnectionString += ":" + 636.ToString();
            }

            // Trusted-agent mode sends the credentials through the agent helper. Otherwise the
            // code binds directly with the provider's URL, basic-auth flag, SSL flag and, when the
            // record has one, its certificate loaded as an X509Certificate2.
            if (!(isTrustedAgentEnabled ? AuthenticateTrustedAgentLDAP(ldapLoginId, password, appId) : AuthenticationCommon.AuthenticateLDAP(ldapLoginId, password, ldapConnectionString, ldapProviderInfo.LdapBasicAuth, useSsl,
                                    ldapProviderInfo.Certificate == null ? null : new X509Certificate2(ldapProviderInfo.Certificate), appId)))
            {
                SecurityTrace.Instance.TraceEvent(appId, SecurityEventType.PasswordError, "Authentication unsuccessful!");
                SecurityHistoryController.OnLogin(cp, null, userName, userIpAddress,
                         LoginType.Website, string.Empty, 0, null, null, false, context.Request.UserAgent, ldapProviderInfo);

                var exc = new ValidateSessionException(AuthenticationStatus.InvalidSCCredentials);

                _logger.LogWarn(SubSystemID.WEBUI_FARMSERVER,
                    LoggingContext.FromParameters(appId, userName, string.Empty, sessionId), exc, $"Access denied in AuthenticateLDAP (2) for user '{userName}'", context.Request.UserHostAddress);

                throw exc;
            }

            // The LDAP check already proved the password, so the SaaS login uses the external,
            // password-less path for the SaaS user name.
            return AuthenticationUtilities.AuthenticateUserExternal(userName, appId, buildVersion, userIpAddress);
        }



        /// <summary>
        /// Authenticate the WS call with Trusted Agent.
        /// </summary>
        private static bool AuthenticateTrustedAgentLDAP(string ldapLoginId, string password, string appId)
        {
            // Sends the LDAP credentials and tenant id to the trusted agent. It first needs a
            // session key from an internal login to the same tenant.
            AuthRequestDto AuthRequest = new AuthRequestDto
            {
                Username = ldapLoginId,
                Password = password,
                IsmTenantId = appId
            };
            //Get internal auth key : TrustedAgentLdapHelper
            string userKeyId = AuthenticateInternalUser(appId);
            ////To check if internal auth key is not null
            if (string.IsNullOrWhiteSpace(userKeyId))
            {
                return false;
            }
            ITALdapAuthenticationHelper ALdapAuthHelper = new TALdapAuthenticationHelper();
            return ALdapAuthHelper.PostTALdapAuthRequest(AuthRequest, userKeyId);
        }

        /// <summary>
        /// Main interactive login. It rejects locked accounts, then authenticates by password or
        /// externally. For failed password logins with SSO records it tries LDAP records or demands
        /// SSO. It then feeds the outcome to account locking and throws on any non-success status
        /// except the maintenance exemption. Only after all of that does it build the SessionInfo.
        /// </summary>
        static private SessionInfo AuthenticateUserInternal(string appId, string userName, string password, bool isInternalAuthentication,
            HttpContextBase context, out SsoLogin ssoAuthInfo)
        {
            string buildVersion = ManagementUtils.GetBuildVersion();
            var userIpAddress = context.Request.UserHostAddress;
            TenantDbAuth auth = null;
            ssoAuthInfo = null;
            // Locking rules are per tenant. When they are disabled, both the pre- and
            // post-authentication steps are skipped.
            var accountLockingProvider = new AccountLockingProvider(ConfigServiceApi, appId);
            var configuration = accountLockingProvider.GetConfiguration();
            if (configuration.Enabled)
            {
                var sessionContext = accountLockingProvider.GetSessionContext(userIpAddress, context.Request.UserAgent);
                var accountLockInfo = AccountLockingController.GetAccountLockInfoById(userName, sessionContext, accountLockingProvider);
                var accountStatus = AccountLockingController.PreAuthenticate(accountLockInfo);
                if (accountStatus == AuthenticationStatus.UserLocked)
                    throw new ValidateSessionException(AuthenticationStatus.UserLocked);
            }

            // isInternalAuthentication selects password checking; the external path trusts that
            // the user was proved elsewhere and ignores password.
            auth = isInternalAuthentication
                    ? AuthenticationUtilities.AuthenticateUserInternal(userName, password, appId, buildVersion, userIpAddress)
                    : AuthenticationUtilities.AuthenticateUserExternal(userName, appId, buildVersion, userIpAddress);

            if (auth == null)
            {
                _logger.LogInfo(SubSystemID.WEBUI_FARMSERVER,
                    LoggingContext.FromParameters(appId, userName, string.Empty, string.Empty), new Exception($"Login '{userName}' to appID '{appId}'"));

                throw new Exception(S._S("Cannot authenticate user"));
            }

            // Rejected before the post-authentication locking step, so a refused extra session
            // does not count as a failed login.
            if (auth.AuthenticationStatus == AuthenticationStatus.NoMultipleSessions)
            {
                throw new ValidateSessionException(AuthenticationStatus.NoMultipleSessions);
            }

            ssoAuthInfo = null;

            ConnectionParams cps = new ConnectionParams(auth.ProviderName, auth.ConnectionString, auth.UseServerTimeZone, auth.TenantId);

            // SSO fallback runs only for failed password logins whose auth lists SSO logins. A
            // tenant without a database provider leaves c null, so every record's LdapInfo is
            // null.
            if (auth.AuthenticationStatus != AuthenticationStatus.Success && isInternalAuthentication
                    && auth.SsoLoginList != null)
            {
                IConnection c = null;
                try
                {
                    if (!String.IsNullOrEmpty(cps.Provider))
                    {
                        c = new Connection(cps);
                    }

                    // Deferred LINQ: the provider lookups run during ToArray below, while c is
                    // still open. The finally block disposes c only after the array is built. The
                    // as-cast makes LdapInfo null for providers that are not LDAP records, and
                    // SortOrder keeps the list position.
                    var connectionstring = auth.SsoLoginList.Select((lp, i) => new
                    {
                        lp.LoginId,
                        lp.ProviderName,
                        // Ssoprovider should not be null as all records purchased from our instances
                        // will be LDAP records.
                        LdapInfo = c != null ? ProviderRecord.GetProviderRecord(lp.ProviderName, new DatabaseProviderSource(c), true) as LdapProviderRecord : null,
                        SortOrder = i
                    });

                    if (!String.IsNullOrEmpty(password))
                    {
                        // With a password, disabled LDAP records are dropped, enabled LDAP records
                        // come first, and each group keeps its original order. For example
                        // [non-LDAP A, LDAP B, disabled LDAP C] becomes [B, A].
                        connectionstring = connectionstring.Where(p => p.LdapInfo == null || !p.LdapInfo.Disabled).OrderBy(p => p.LdapInfo != null ? 0 : 1).ThenBy(p => p.SortOrder);
                    }

                    var ssoLoginRecords = connectionstring.ToArray();
                    for (int i = 0; i < ssoLoginRecords.Length; i++)
                    {
                        var loginRecord = ssoLoginRecords[i];
                        // After SSO login success, let SSOLoginAuth.aspx determine the LDAP record info.
                        // This also enables handling of the scenario where the LDAP loginid is
                        // not the saasloginid.
                        ssoAuthInfo = new SsoLogin { ProviderName = loginRecord.ProviderName, LoginId = loginRecord.LoginId };
                        try
                        {
                            if (loginRecord.LdapInfo != null)
                            {
                                // Without a password, LDAP records are skipped unless last. A
                                // final LDAP record reaches AuthenticateLDAPInternal, which
                                // rejects the empty password with InvalidSCCredentials, and the
                                // loop ends. A non-LDAP record throws SSO-required at once; for
                                // example [LDAP A, non-LDAP B] skips A and stops at B.
                                if (String.IsNullOrEmpty(password) && i != (ssoLoginRecords.Length - 1))
                                {
                                    continue;
                                }

                                GlobalConstant globalConstant = GlobalConstants.getGlobalConstantByName(ENABlE_TRUSTED_AGENT, c);
                                bool isTrustedAgentEnabled = globalConstant != null && globalConstant.Value.Equals("True", StringComparison.OrdinalIgnoreCase);
                                // auth.SessionId is still from the failed password attempt here
                                // and is used only in log context; a successful call replaces auth
                                // with the new login result.
                                auth = AuthenticateLDAPInternal(loginRecord.LdapInfo, loginRecord.LoginId, password, appId, cps, userName,
                                                        buildVersion, userIpAddress, auth.SessionId, isTrustedAgentEnabled);
                                break;
                            }
                            else
                            {
                                throw new SsoAuthRequiredException(ssoAuthInfo);
                            }
                        }
                        catch (SsoAuthRequiredException)
                        {
                            throw;
                        }
                        catch (ValidateSessionException ex)
                        {
                            // Wrong LDAP credentials move on to the next record. Every other
                            // failure stops the whole login. If all records fail this way, auth
                            // keeps its failed status and is rejected below.
                            if (ex.ExceptionReason == AuthenticationStatus.InvalidSCCredentials)
                                continue;
                            //Migrate timeouts and no records to DB from LDAP is considered an error, 
                            // and this prevent user login   
                            throw;
                        }
                    }
                }
                finally
                {
                    if (c != null)
                        c.Dispose();
                }
            }
            // Post-authentication sees the final status, including a successful LDAP fallback, and
            // can replace it.
            if (configuration.Enabled)
            {
                var sessionContext = accountLockingProvider.GetSessionContext(context.Request.UserHostAddress, context.Request.UserAgent);
                var accountLockInfo = AccountLockingController.GetAccountLockInfoById(userName, sessionContext, accountLockingProvider);
                auth.AuthenticationStatus = AccountLockingController.PostAuthenticate(auth.AuthenticationStatus, accountLockInfo, configuration, sessionContext);
            }

            // Tracing needs a user name. ssoAuthInfo is cleared before throwing, so callers
            // catching ValidateSessionException never see a stale SSO record.
            if (auth.AuthenticationStatus != AuthenticationStatus.Success)
            {
                if (userName != null)
                    SecurityTrace.Instance.TraceEvent(appId, SecurityEventType.PasswordError, "Authentication Unsuccessful!", userName);


                ssoAuthInfo = null;

                //exception for bradalin.admin and InternalServices users
                if (auth.AuthenticationStatus != AuthenticationStatus.TenantMaintenance || !UserCanLoginInMaintenance(userName))
                {
                    throw new ValidateSessionException((AuthenticationStatus)Enum.ToObject(typeof(AuthenticationStatus), auth.AuthenticationStatus));
                }
            }

            _logger.LogInfo(SubSystemID.WEBUI_FARMSERVER,
                    LoggingContext.FromParameters(appId, userName, string.Empty, auth.SessionId), new Exception($"Login '{userName}' to appID '{appId}'"));

            // The connection parameters come from the first authentication result, even when an
            // LDAP fallback replaced auth, so tenant data access uses that tenant's parameters.
            return SessionInfo.Get(auth.TenantId, auth.SessionId, cps, true);

        }

        /// <summary>
        /// Biometric counterpart of AuthenticateUserInternal. It checks the token for the device
        /// and user and applies the same locking, multi-session and maintenance rules before
        /// returning a session.
        /// </summary>
        static private SessionInfo AuthenticateBioMetricUserInternal(string deviceId, string appId, string userName, string bioMetricToken,
        HttpContextBase context, out SsoLogin ssoAuthInfo)
        {
            string buildVersion = ManagementUtils.GetBuildVersion();
            var userIpAddress = context.Request.UserHostAddress;
            TenantDbAuth auth = null;
            ssoAuthInfo = null;
            var accountLockingProvider = new AccountLockingProvider(ConfigServiceApi, appId);
            var configuration = accountLockingProvider.GetConfiguration();
            if (configuration.Enabled)
            {
                var sessionContext = accountLockingProvider.GetSessionContext(userIpAddress, context.Request.UserAgent);
                var accountLockInfo = AccountLockingController.GetAccountLockInfoById(userName, sessionContext, accountLockingProvider);
                var accountStatus = AccountLockingController.PreAuthenticate(accountLockInfo);
                if (accountStatus == AuthenticationStatus.UserLocked)
                    throw new ValidateSessionException(AuthenticationStatus.UserLocked);
            }

            auth = AuthenticationUtilities.AuthenticateBioMetricUserInternal(deviceId, userName, bioMetricToken, appId, buildVersion, userIpAddress);

            if (auth == null)
            {
                _logger.LogInfo(SubSystemID.WEBUI_FARMSERVER,
                    LoggingContext.FromParameters(appId, userName, string.Empty, string.Empty), new Exception($"Login '{userName}' to appID '{appId}'"));

                throw new Exception(S._S("Cannot authenticate user"));
            }

            if (auth.AuthenticationStatus == AuthenticationStatus.NoMultipleSessions)
            {
                throw new ValidateSessionException(AuthenticationStatus.NoMultipleSessions);
            }

            ssoAuthInfo = null;

            ConnectionParams cps = new ConnectionParams(auth.ProviderName, auth.ConnectionString, auth.UseServerTimeZone, auth.TenantId);

            // With a failed status and an SSO list, provider records for the list are read through
            // a connection that the finally block disposes. ToArray runs the lookups before
            // disposal.
            if (auth.AuthenticationStatus != AuthenticationStatus.Success && auth.SsoLoginList != null)
            {
                IConnection c = null;
                try
                {
                    if (!String.IsNullOrEmpty(cps.Provider))
                    {
                        c = new Connection(cps);
                    }

                    var ssoLoginRecords = auth.SsoLoginList.Select((lp, i) => new
                    {
                        lp.LoginId,
                        lp.ProviderName,
                        // Ssoprovider should not be null as all records purchased from our instances
                        // will be LDAP records.
                        LdapInfo = c != null ? ProviderRecord.GetProviderRecord(lp.ProviderName, new DatabaseProviderSource(c), true) as LdapProviderRecord : null,
                        SortOrder = i
                    }).ToArray();
                }
                finally
                {
                    if (c != null)
                        c.Dispose();
                }
            }
            // Same post-authentication step as password login, so failed biometric attempts feed
            // the same lock state.
            if (configuration.Enabled)
            {
                var sessionContext = accountLockingProvider.GetSessionContext(context.Request.UserHostAddress, context.Request.UserAgent);
                var accountLockInfo = AccountLockingController.GetAccountLockInfoById(userName, sessionContext, accountLockingProvider);
                auth.AuthenticationStatus = AccountLockingController.PostAuthenticate(auth.AuthenticationStatus, accountLockInfo, configuration, sessionContext);
            }

            if (auth.AuthenticationStatus != AuthenticationStatus.Success)
            {
                ssoAuthInfo = null;

                //exception for bradalin.admin and InternalServices users
                if (auth.AuthenticationStatus != AuthenticationStatus.TenantMaintenance || !UserCanLoginInMaintenance(userName))
                {
                    throw new ValidateSessionException((AuthenticationStatus)Enum.ToObject(typeof(AuthenticationStatus), auth.AuthenticationStatus));
                }
            }

            _logger.LogInfo(SubSystemID.WEBUI_FARMSERVER,
                   LoggingContext.FromParameters(appId, userName, string.Empty, auth.SessionId), new Exception($"Login '{userName}' to appID '{appId}'"));

            return SessionInfo.Get(auth.TenantId, auth.SessionId, cps, true);
        }

        /// <summary>
        /// Direct delegate to AuthenticationUtilities, kept with the other static helpers.
        /// </summary>
        static private string GetLoginIdInternal(string deviceId, string tenantId)
        {
            return AuthenticationUtilities.GetLoginIdInternal(deviceId, tenantId);
        }
        #endregion
    }
}
