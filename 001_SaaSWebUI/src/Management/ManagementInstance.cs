/*
 * A static facade over one IManagement implementation that the host installs through SetImpl.
 * Every forwarding member reads it through Impl, so SetImpl must run before any of them; until
 * then they throw. GetId and GetIdByHostName are the only members that work without an
 * implementation. They turn a request's host into a lowercase tenant id, and that id is the appId
 * or applicationId the other members take. Several members add overloads or defaults on top of the
 * interface, such as the three ValidateSession forms and the ref parameter of the biometric login.
 */
using System;
using System.Collections.Generic;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;
using HEAT.Email;
using DALSATIA.Email;
using HEAT.Legacy.Authentication.Sso;

namespace SaaS.WebUI.Management
{
    public static class ManagementInstance
    {
        /// <summary>
        /// A single static slot shared by every caller in the process. Each SetImpl call replaces
        /// it for all of them.
        /// </summary>
        private static IManagement _impl;

        /// <summary>
        /// Throws InvalidOperationException while no implementation is installed, so a missing
        /// SetImpl shows up at the first call instead of as a null reference.
        /// </summary>
        private static IManagement Impl
        {
            get
            {
                if (_impl == null)
                {
                    throw new InvalidOperationException("Management implementation is not set.");
                }

                return _impl;
            }
        }

        /// <summary>
        /// Passing null puts the facade back into the state where every forwarding member throws.
        /// </summary>
        public static void SetImpl(IManagement impl)
        {
            _impl = impl;
        }

        /// <summary>
        /// A null Uri gives a null id. Otherwise the host without its port goes through
        /// GetIdByHostName.
        /// </summary>
        public static string GetId(Uri requestUri)
        {
            return requestUri == null ? null : GetIdByHostName(requestUri.DnsSafeHost);
        }

        /// <summary>The tenant of a host name; a port that the request's Host carries names none.</summary>
        public static string GetIdByHostName(string hostName)
        {
            // Null or empty gives null. Otherwise everything before the first colon is lowercased
            // with invariant rules, so "ABC:8080" becomes "abc".
            return string.IsNullOrEmpty(hostName) ? null : hostName.Split(':')[0].ToLowerInvariant();
        }

        public static List<string> GetAllApplicationIds()
        {
            return Impl.GetAllApplicationIds();
        }

        public static List<NameDisplayPair> GetAllApplicationNames()
        {
            return Impl.GetAllApplicationNames();
        }

        public static List<NameDisplayPair> GetAllApplicationNamesWithSelfRegistration()
        {
            return Impl.GetAllApplicationNamesWithSelfRegistration();
        }

        public static TenantConfig GetConfiguration(string applicationId)
        {
            return Impl.GetConfiguration(applicationId);
        }

        /// <summary>
        /// Makes the same call as GetConfiguration.
        /// </summary>
        public static TenantConfig GetApplicationConfigurationById(string applicationId)
        {
            return Impl.GetConfiguration(applicationId);
        }

        /// <summary>
        /// Read through the implementation's SmtpConfigStorage, which caches one result per
        /// application id.
        /// </summary>
        public static SmtpConfig GetSmtpConfig(string applicationId)
        {
            return Impl.SmtpConfigStorage.Get(applicationId);
        }

        public static SessionInfo AuthenticateUser(string appId, string userName, string password, ISessionContext context, out SsoLogin ssoLogin)
        {
            return Impl.AuthenticateUser(appId, userName, password, out ssoLogin);
        }

        public static SessionInfo AuthenticateDomainUser(string appId, string userName, ISessionContext context)
        {
            return Impl.AuthenticateDomainUser(appId, userName);
        }

        public static SessionInfo AuthenticateAnonymousUser(TenantConfig tenantConfig, ISessionContext context)
        {
            return Impl.AuthenticateAnonymousUser(tenantConfig);
        }

        public static SessionInfo AuthenticateUserById(string appId, string userName, bool checkDbVersion, ISessionContext context)
        {
            return Impl.AuthenticateUserById(appId, userName, checkDbVersion, context);
        }

        /// <summary>
        /// The implementation's out value always replaces whatever ssoLogin held on entry,
        /// including with null.
        /// </summary>
        public static SessionInfo AuthenticateBioMetricUser(string appId, string deviceId, string userName, string bioMetricToken, ISessionContext context, ref SsoLogin ssoLogin)
        {
            var result = Impl.AuthenticateBioMetricUser(appId, deviceId, userName, bioMetricToken, out var login);
            ssoLogin = login;
            return result;
        }

        public static SessionInfo AuthenticateAPI(string appId, bool checkDbVersion)
        {
            return Impl.AuthenticateAPI(appId, checkDbVersion);
        }

        public static SessionInfo AutheticateByAPIKey(string key)
        {
            return Impl.AuthenticateAPIKey(key);
        }

        public static SessionInfo AutheticateByAPIKey(string key, string tenant, string loginId, string role)
        {
            return Impl.AuthenticateAPIKey(key, tenant, loginId, role);
        }

        public static string GetLoginId(string deviceId, string tenantId)
        {
            return Impl.GetLoginId(deviceId, tenantId);
        }

        public static SessionInfo GetUnsafeSession(string sessionKey, bool allowExpired)
        {
            return Impl.GetUnsafeSession(sessionKey, allowExpired);
        }

        /// <summary>
        /// Prolongs the session and checks no expected user.
        /// </summary>
        public static SessionInfo ValidateSession(string sessionKey)
        {
            return ValidateSession(sessionKey, true, null);
        }

        /// <summary>
        /// Checks no expected user.
        /// </summary>
        public static SessionInfo ValidateSession(string sessionKey, bool prolongateSession)
        {
            return ValidateSession(sessionKey, prolongateSession, null);
        }

        public static SessionInfo ValidateSession(string sessionKey, bool prolongateSession, string expectedUser)
        {
            return Impl.ValidateSession(sessionKey, prolongateSession, expectedUser);
        }

        public static SsoLogin[] GetUserExternalLogins(string appId, string userName, ExternalAuthenticationType providerType)
        {
            return Impl.GetUserExternalLogins(appId, userName, providerType);
        }

        public static KeyValuePair<string, SsoLogin> GetSaaSLoginFromExternalLogin(string appId, string externalLoginId, ExternalAuthenticationType providerType, string emailForExistingProfile, string providerName)
        {
            return Impl.GetSaaSLoginFromExternalLogin(appId, externalLoginId, providerType, emailForExistingProfile, providerName);
        }
    }
}
